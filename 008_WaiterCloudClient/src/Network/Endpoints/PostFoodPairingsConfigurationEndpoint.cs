/*
 * Describes a POST to the relative path food-pairings/configuration. Its body is the given
 * configuration turned into JSON by the inherited ToJson.
 */
using System.Net.Http;
using Arbus.Network;
using WaiterCloudClient.Models;

namespace WaiterCloudClient.Network.Endpoints
{
	internal class PostFoodPairingsConfigurationEndpoint : ApiEndpoint
	{
		private readonly FoodPairingsConfigurationDto _foodPairingsConfigurationDto;

		public PostFoodPairingsConfigurationEndpoint(FoodPairingsConfigurationDto foodPairingsConfigurationDto) : base(HttpMethod.Post, "food-pairings/configuration")
		{
			_foodPairingsConfigurationDto = foodPairingsConfigurationDto;
		}

		/// <summary>
		/// Builds the request body from the DTO held since construction.
		/// </summary>
		public override HttpContent CreateContent()
		{
			return ToJson(_foodPairingsConfigurationDto);
		}
	}
}
