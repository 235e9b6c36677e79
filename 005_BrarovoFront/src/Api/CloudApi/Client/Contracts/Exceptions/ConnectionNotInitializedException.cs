namespace Brarovo.Front.Api.CloudApi.Client.Contracts.Exceptions
{
	/// <summary>
	/// Derives from the transport exception so callers can catch either type.
	/// </summary>
	public class ConnectionNotInitializedException : Transport.Contracts.Exceptions.ConnectionNotInitializedException
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ConnectionNotInitializedException" /> class.
		/// </summary>
		/// <param name="message">The message.</param>
		public ConnectionNotInitializedException(string message) : base(message)
		{
		}
	}
}
