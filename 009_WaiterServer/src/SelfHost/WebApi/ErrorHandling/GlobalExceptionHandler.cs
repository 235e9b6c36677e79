/*
 * Turns an exception that escaped Web API processing into an HTTP response whose body is a
 * ProblemDetails object. Handle asks the private helpers for the status code, title, detail, type
 * name and extension data, and adds the request's path and query. Each helper depends only on the
 * exception's runtime type and properties, so the handler keeps no state between requests.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http.ExceptionHandling;
using System.Web.Http.Results;
using Arbus.Network;
using Arbus.Network.Exceptions;
using WaiterServer.Application.Marking;
using Brarovo.Front.Api.Exceptions;
using Waiter.Shared.Domain.Exceptions;

namespace WaiterServer.SelfHost.WebApi.ErrorHandling
{
    public class GlobalExceptionHandler : ExceptionHandler
    {
        public override void Handle(ExceptionHandlerContext context)
        {
            var exception = context.Exception;
            var response = context.Request.CreateResponse(
                GetHttpStatusCode(exception),
                new ProblemDetails
                {
                    Title = GetTitle(exception),
                    Detail = GetDetail(exception),
                    Type = GetExceptionType(exception),
                    Instance = context.Request.RequestUri.PathAndQuery,
                    Extensions = GetExtensionsDataForException(exception)
                }
            );

            // Content-Type holds a single value, so the JSON type set by the negotiated formatter
            // is removed before the problem+json media type is added.
            response.Content.Headers.Remove("Content-Type");
            response.Content.Headers.Add("Content-Type", "application/problem+json");
            context.Result = new ResponseMessageResult(response);
        }

        private static HttpStatusCode GetHttpStatusCode(Exception exception)
        {
            // Arms are tried top to bottom and the first type match wins, so a subtype must stay
            // above any base type it derives from, such as DomainException. 423 has no
            // HttpStatusCode member, hence the cast.
            return exception switch
            {
                PermissionDeniedException _ => HttpStatusCode.Forbidden,
                EntityAlreadyInUseException _ => (HttpStatusCode) 423,
                HttpTimeoutException _ => HttpStatusCode.GatewayTimeout,
                AuthenticationException _ => HttpStatusCode.Unauthorized,
                DomainException _ => HttpStatusCode.BadRequest,
                _ => HttpStatusCode.InternalServerError
            };
        }

        private static string GetDetail(Exception exception)
        {
            // A payment failure prefers Details and falls back to Message when Details is null or
            // empty, so Details "" with Message "Declined" gives "Declined".
            return exception switch
            {
                HttpTimeoutException _ => "504 Gateway Timeout",
                PaymentActionFailedException e => String.IsNullOrEmpty(e.Details) ? e.Message : e.Details,
                _ => exception.Message
            };
        }

        private static string GetTitle(Exception exception)
        {
            // Only five types get their own title; AuthenticationException and other
            // DomainException types fall to "Unknown error." even with a 401 or 400 status.
            return exception switch
            {
                PermissionDeniedException _ => "Access denied.",
                EntityAlreadyInUseException _ => "Object is in use.",
                PaymentActionFailedException _ => "Payment failed.",
                HttpTimeoutException _ => "Gateway Timeout",
                FailedToVerifyMarkingCodeException _ => "Marking verification error",
                _ => "Unknown error."
            };
        }

        private static string GetExceptionType(Exception exception)
        {
            // PermissionDeniedException is reported under a different name; other types give their
            // short class name without the namespace.
            switch (exception)
            {
                case PermissionDeniedException _:
                    return "NotEnoughPermissionsException";
                default:
                    return exception.GetType().Name;
            }
        }

        private static Dictionary<string, object> GetExtensionsDataForException(Exception exception)
        {
            var extensions = new Dictionary<string, object>();

            if (exception is DomainException domainException)
            {
                SetDomainExceptionData(extensions, domainException);
            }
            else if (exception is PermissionDeniedException permissionDeniedException)
            {
                // Codes become one comma-separated string, so ["A", "B"] gives "A, B", and a null
                // array gives an empty string.
                extensions.Add("Codes", string.Join(", ", permissionDeniedException.Codes ?? Array.Empty<string>()));
            }

            return extensions;
        }

        private static void SetDomainExceptionData(Dictionary<string, object> extensions, DomainException domainException)
        {
            // Only these two types add a key. Add cannot meet a duplicate here because the
            // dictionary arrives empty.
            switch (domainException)
            {
                case ClientNotFoundException clientNotFoundException:
                    extensions.Add("ClientIdentifier", clientNotFoundException.ClientIdentifier);
                    break;
                case OrderForGuestNotFoundException orderForGuestNotFoundException:
                    extensions.Add("ClientCard", orderForGuestNotFoundException.ClientCard);
                    break;
            }
        }
    }
}
