/*
 * Wraps the inherited transport web call and rethrows its failures as this API's exception types.
 * Connection and exchange errors are rewrapped with the same message. An unsuccessful HTTP status
 * arrives as an InvalidOperationException whose message embeds JSON, which is parsed back into a
 * typed exception.
 */
using System;
using Transport.Utils;
using Brarovo.Front.Api.Transport.Client;
using Brarovo.Front.Api.Transport.Contracts.Exceptions;

namespace Brarovo.Front.Api.CloudApi.Client
{
	public class CloudApiClient : TransportClient
	{
		/// <summary>
		/// Ctor.
		/// </summary>
		public CloudApiClient(ICloudApiClientLog log, ICloudApiExternalOperations operations) : base(log, operations)
		{
		}

		/// <summary>
		/// Performs call of a web service method.
		/// </summary>
		/// <typeparam name="TRequest">Type of the request data.</typeparam>
		/// <param name="apiRoute">Web service method to call.</param>
		/// <param name="request">Request data.</param>
		/// <param name="callSettings">Call settings.</param>
		public void CallWeb<TRequest>(
			string apiRoute,
			TRequest request,
			Contracts.CallSettings callSettings = null) where TRequest : class
		{
			try
			{
				CallTransportWeb(apiRoute, request, callSettings);
			}
			catch (InvalidOperationException ex) when (ex.Message.Contains("ExceptionType: \"Transport.ServiceClient.HttpUnsuccessfulStatusCodeException"))
			{
				var messageBeginMarker = "ExceptionBody: \"";
				var markerIndex = ex.Message.IndexOf(messageBeginMarker, StringComparison.Ordinal);
				if (markerIndex < 0)
				{
					// Without the body marker there is nothing to parse, so the original exception
					// is rethrown with its stack intact.
					throw;
				}

				// The JSON runs from just after the marker to two characters before the end,
				// dropping a closing quote and bracket. For a message ending ExceptionBody:
				// "{...}"] the text parsed is {...}.
				var innerBeginIndex = markerIndex + messageBeginMarker.Length;
				throw JsonExtensions.FromJson<Contracts.Exceptions.HttpUnsuccessfulStatusCodeException>(
					ex.Message.Substring(innerBeginIndex, ex.Message.Length - innerBeginIndex - "\"]".Length));
			}
			catch (Transport.Contracts.Exceptions.ConnectionNotInitializedException ex)
			{
				throw new Contracts.Exceptions.ConnectionNotInitializedException(ex.Message);
			}
			catch (Transport.Contracts.Exceptions.ExchangeDisabledException ex)
			{
				throw new Contracts.Exceptions.ExchangeDisabledException(ex.Message);
			}
		}
	}
}
