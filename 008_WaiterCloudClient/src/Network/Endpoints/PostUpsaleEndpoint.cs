/*
 * Posts an UpsaleDto to the upsales path. The inherited ToJson serializes its body with the base
 * class's settings.
 */
using System.Net.Http;
using Arbus.Network;
using WaiterCloudClient.Models;

namespace WaiterCloudClient.Network.Endpoints
{
	internal class PostUpsaleEndpoint : ApiEndpoint
	{
		private readonly UpsaleDto _upsale;

		public PostUpsaleEndpoint(UpsaleDto upsale) : base(HttpMethod.Post, "upsales")
		{
			_upsale = upsale;
		}

		public override HttpContent CreateContent()
		{
			return ToJson(_upsale);
		}
	}
}
