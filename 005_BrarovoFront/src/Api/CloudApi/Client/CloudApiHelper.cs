/*
 * Forwards a REST request to the host's "CloudApiCall" external operation in "CloudApiOut" on the
 * main terminal and returns its response. The call is tried under a fixed licence module first and
 * then under module 0. If the response names an exception type, that error is rebuilt as an
 * exception and thrown to the caller. DeserializeException picks the exception in this order: the
 * HTTP exception the response carries, then the type named in the response, then an
 * InvalidOperationException.
 */
using Brarovo.Front.Api.CloudApi.Client.Contracts;
using Brarovo.Front.Api.CloudApi.Client.Contracts.Exceptions;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.CloudApi.Client.Extensions;
using System;

namespace Brarovo.Front.Api.CloudApi.Client
{
    /// <summary>
    /// Утилита для вызова методов CloudConnector.
    /// </summary>
    // ReSharper disable once CheckNamespace
    public static class CloudApiHelper
    {
        /// <summary>
        /// Licence module tried first; the call falls back to module 0 when the operation is not
        /// found under it.
        /// </summary>
        private const int CloudApiConnectorLicense = 21035801;

        /// <summary>
        /// Вызвать метод CloudConnector с поддержкой OrganizationHub.
        /// </summary>
        /// <param name="request">REST-запрос.</param>
        /// <returns>REST-ответ.</returns>
        /// <exception cref="ArgumentNullException">Параметр <paramref name="request"/> равен null.</exception>
        /// <exception cref="NotSupportedException">Метод CloudConnector не поддерживается.</exception>
        /// <exception cref="ConnectionNotInitializedException">Соединение не инициализировано.</exception>
        /// <exception cref="ExchangeDisabledException">Соединение не активно на стороне CloudConnector.</exception>
        /// <exception cref="HttpUnsuccessfulStatusCodeException">HTTP-сервер вернул ошибку.</exception>
        public static Response CallCloudConnector(Request request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            var mainTerminal = PluginContext.Operations.GetHostTerminalsGroup().MainTerminal;

            // Returns null only when the host reports OperationNotFound for this module; any other
            // calling failure propagates unchanged.
            Response Call(int licenceModuleId)
            {
                try
                {
                    return PluginContext.Operations.CallExternalOperation<Request, Response>(licenceModuleId, "CloudApiOut", "CloudApiCall", request, mainTerminal);
                }
                catch (ExternalOperationCallingException ex)
                    when (ex.Reason == ExternalOperationCallingExceptionReason.OperationNotFound)
                {
                    // NOP.
                }

                return null;
            }

            // Throws OperationNotFound only when both attempts returned null, so a result from
            // either module is enough.
            var response = Call(CloudApiConnectorLicense) ??
                           Call(0) ??
                           throw new ExternalOperationCallingException(ExternalOperationCallingExceptionReason.OperationNotFound, $"Unable to call CloudConnector with both 0 and {CloudApiConnectorLicense} license modules.");

            // A non-empty ExceptionType marks a failure on the remote side, with the serialized
            // exception in Body.
            if (!string.IsNullOrEmpty(response.ExceptionType))
            {
                throw DeserializeException(response);
            }

            return response;
        }

        private static Exception DeserializeException(Response response)
        {
            if (response == null)
            {
                throw new ArgumentNullException(nameof(response));
            }

            if (response.ExceptionType == null)
            {
                throw new ArgumentNullException(nameof(response.ExceptionType));
            }

            // An HTTP error carried by the response takes precedence over the type-name lookup
            // below.
            var httpException = response.GetHttpException();

            if (httpException != null)
            {
                return httpException;
            }

            var targetExceptionType = Type.GetType(response.ExceptionType);

            // A resolved type whose short name matches one of the two documented exceptions is
            // replaced by the local type, whatever its namespace. A null from Type.GetType matches
            // neither pattern and stays null.
            targetExceptionType = targetExceptionType switch
            {
                { Name: nameof(ConnectionNotInitializedException) } => typeof(ConnectionNotInitializedException),
                { Name: nameof(ExchangeDisabledException) } => typeof(ExchangeDisabledException),
                _ => targetExceptionType
            };

            // Body is deserialized only into a resolved Exception type. Any other case falls back
            // to InvalidOperationException carrying the raw type name and body.
            if (targetExceptionType != null &&
                typeof(Exception).IsAssignableFrom(targetExceptionType) &&
                response.Body.FromJson(targetExceptionType) is Exception exception)
            {
                return exception;
            }

            return new InvalidOperationException($"Invalid target exception type name: [ExceptionType: \"{response.ExceptionType}\", ExceptionBody: \"{response.Body}\"]");
        }
    }
}
