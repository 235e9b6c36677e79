/*
 * Configures waiter cloud requests from app settings, falling back to built-in values when a key
 * is missing.
 */
using System;
using System.Configuration;
using System.Net.Http.Headers;
using Arbus.Network;

namespace WaiterCloudClient.Network.HttpContexts
{
	/// <summary>
	/// Supplies the base address (appSetting WaiterCloudUrl) and Authorization header for waiter cloud endpoints.
	/// </summary>
	internal class WaiterCloudHttpClientContext : HttpClientContext
	{
		/// <summary>
		/// Both values are read once, in the static initializer, so a changed config value takes
		/// effect only after the process restarts.
		/// </summary>
		private static readonly string _waiterCloudUrl = ConfigurationManager.AppSettings["WaiterCloudUrl"] ?? "https://cloud.orderservice.example/";
		private static readonly string _waiterCloudApiKey = ConfigurationManager.AppSettings["WaiterCloudApiKey"] ?? "<api-key>";
		
		public WaiterCloudHttpClientContext(INativeHttpClient httpClientHandler) : base(httpClientHandler)
		{
		}

		public override Uri GetBaseUri()
		{
			return new Uri(_waiterCloudUrl);
		}

		protected override void AddHeaders(HttpRequestHeaders headers)
		{
			// The key is sent as the whole header value, with no scheme such as Bearer in front.
			headers.Add("Authorization", _waiterCloudApiKey);
		}
	}
}
