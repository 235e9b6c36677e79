using System;
using System.Net;

namespace Brarovo.Front.Api.CloudApi.Client.Contracts.Exceptions
{
	/// <summary>
	/// Represents an exception with detailed information of web request unsuccessful status code it has been thrown for.
	/// </summary>
	public class HttpUnsuccessfulStatusCodeException : Exception
	{
		/// <summary>
		/// Name of class in a server domain.
		/// </summary>
		public const string ServerClassName = "Transport.ServiceClient.HttpUnsuccessfulStatusCodeException, Transport.ServiceClient";

		/// <summary>
		/// Initializes a new instance of the <see cref="HttpUnsuccessfulStatusCodeException"/> class.
		/// </summary>
		/// <param name="responseBody">Body of the web response.</param>
		/// <param name="statusCode">Unsuccessful status code of the web response.</param>
		public HttpUnsuccessfulStatusCodeException(string responseBody, HttpStatusCode statusCode)
		{
			// Keeps the server's response body as received, even if empty or null.
			ResponseBody = responseBody;
			StatusCode = statusCode;
		}

		/// <summary>
		/// Body of the web response.
		/// </summary>
		public string ResponseBody { get; }

		/// <summary>
		/// Unsuccessful status code of the web response.
		/// </summary>
		public HttpStatusCode StatusCode { get; }

		/// <inheritdoc />
		public override string ToString()
		{
			// Prints the numeric code before its name, for example "404 NotFound" followed by the
			// body.
			return $"{(int) StatusCode} {StatusCode} {ResponseBody}";
		}
	}
}
