namespace Brarovo.Front.Api.CloudApi.Client.Contracts.Exceptions
{
	/// <summary>
	/// Derives from the transport exception so callers can catch either type.
	/// </summary>
	public class ExchangeDisabledException : Transport.Contracts.Exceptions.ExchangeDisabledException
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ExchangeDisabledException" /> class.
		/// </summary>
		/// <param name="message">The message.</param>
		public ExchangeDisabledException(string message) : base(message)
		{
		}
	}
}
