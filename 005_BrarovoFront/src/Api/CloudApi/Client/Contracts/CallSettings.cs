namespace Brarovo.Front.Api.CloudApi.Client.Contracts
{
	/// <summary>
	/// Call settings.
	/// </summary>
	public class CallSettings : Brarovo.Front.Api.Transport.Contracts.CallSettings
	{
		/// <summary>
		/// Ctor.
		/// </summary>
		public CallSettings(
			System.Guid? correlationId = null,
			System.TimeSpan? timeout = null)
			: base(correlationId, timeout)
		{
		}
	}
}
