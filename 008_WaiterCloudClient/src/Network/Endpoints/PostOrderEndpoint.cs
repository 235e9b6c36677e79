/*
 * Posts an OrderDto to the orders path as UTF-8 JSON. It overrides the base serializer so that
 * Newtonsoft.Json skips reference loops.
 */
using System.Net.Http;
using System.Text;
using Arbus.Network;
using Newtonsoft.Json;
using WaiterCloudClient.Models;

namespace WaiterCloudClient.Network.Endpoints
{
	internal class PostOrderEndpoint : ApiEndpoint<object>
	{
		private readonly OrderDto _order;

		public PostOrderEndpoint(OrderDto order) : base(HttpMethod.Post, "orders")
		{
			_order = order;
		}

		public override HttpContent CreateContent()
		{
			return ToJson(_order);
		}
		
		protected override StringContent ToJson(object value)
		{
			// With Ignore, a property that points back to an object already being written is left
			// out. By default Newtonsoft.Json throws on such a cycle instead.
			var settings = new JsonSerializerSettings {ReferenceLoopHandling = ReferenceLoopHandling.Ignore};
			return new StringContent(JsonConvert.SerializeObject(value, settings), Encoding.UTF8, "application/json");
		}
	}
}
