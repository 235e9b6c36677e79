using System;
using Brarovo.Front.Api.CloudApi.Client.Contracts;
using Brarovo.Front.Api.CloudApi.Client.Contracts.Exceptions;
using Transport.Utils;

namespace Brarovo.Front.Api.CloudApi.Client.Extensions
{
	/// <summary>
	/// Reads the errors a CloudConnector response carries.
	/// </summary>
	public static class ResponseExtensions
	{
		/// <summary>
		/// The HTTP error the response carries, or null when its exception type is another one.
		/// </summary>
		public static HttpUnsuccessfulStatusCodeException GetHttpException(this Response response) =>
			response.ExceptionType == HttpUnsuccessfulStatusCodeException.ServerClassName
				? JsonExtensions.FromJson<HttpUnsuccessfulStatusCodeException>(response.Body)
				: null;

		/// <summary>
		/// Deserializes JSON into the given type.
		/// </summary>
		public static object FromJson(this string json, Type type) => JsonExtensions.FromJson(json, type);
	}
}
