/*
 * Internal cloud context that hands its log and operations unchanged to the transport base.
 */
using Brarovo.Front.Api.Transport.Client;

namespace Brarovo.Front.Api.CloudApi.Client
{
	internal class CloudContext : Brarovo.Front.Api.Transport.Client.CloudContext
	{
		public CloudContext(ICloudApiClientLog log, ICloudApiExternalOperations operations) : base(log, operations)
		{
		}
	}
}
