using Brarovo.Front.Api.iikoTransport.Client;

namespace Brarovo.Front.Api.CloudApi.Client
{
	/// <summary>
	/// Exposes the transport context under this API's namespace without changing it.
	/// </summary>
	internal class CloudContext : Brarovo.Front.Api.iikoTransport.Client.CloudContext
	{
	}
}
