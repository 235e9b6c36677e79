/*
 * Carries route, body and call settings, handing all three unchanged to the transport request
 * base.
 */
namespace Brarovo.Front.Api.CloudApi.Client.Contracts
{
	public class Request : Brarovo.Front.Api.Transport.Contracts.Request
	{
		/// <summary>
		/// Ctor.
		/// </summary>
		public Request(CallSettings callSettings, string route, string body) : base(callSettings, route, body)
		{
		}
	}
}
