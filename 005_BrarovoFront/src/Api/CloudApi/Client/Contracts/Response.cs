/*
 * Carries a response body and optional exception type, both passed unchanged to the transport
 * base.
 */
namespace Brarovo.Front.Api.CloudApi.Client.Contracts
{
	public class Response : Brarovo.Front.Api.Transport.Contracts.Response
	{
		/// <summary>
		/// Ctor.
		/// </summary>
		public Response(string body, string exceptionType = null) :base(body, exceptionType)
		{
		}
	}
}
