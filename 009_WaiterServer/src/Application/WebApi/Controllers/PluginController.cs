/*
 * Provides the base for the API controllers: a Nancy context assigned from outside and static
 * helpers that build Nancy responses. Context must be set before Request or Context is read,
 * otherwise an InvalidOperationException is thrown. The helpers cover JSON, plain text, 204, 400
 * and problem-details responses, and NotFound goes through the problem-details path.
 */
using System;
using Arbus.Network;
using Nancy;
using Nancy.Security;

namespace WaiterServer.Application.WebApi.Controllers
{
    public abstract class PluginController
    {
        NancyContext _nancyContext;

        public Request Request => Context.Request;
        public NancyContext Context
        {
            get => _nancyContext ?? throw new InvalidOperationException($"{nameof(NancyContext)} does not exist.");
            set => _nancyContext = value;
        }

        /// <summary>
        /// The body is written lazily: the Contents delegate serializes value to the response
        /// stream with the default JSON serializer only when Nancy sends the response.
        /// </summary>
        public static Response AsJson(object value, HttpStatusCode statusCode = HttpStatusCode.OK)
        {
            return new Response
            {
                ContentType = "application/json",
                StatusCode = statusCode,
                Contents = s =>
                {
                    ContentSerializers.DefaultJsonSerializer.Serialize(s, value);
                }
            };
        }

        public static Response AsText(string body, HttpStatusCode statusCode = HttpStatusCode.OK)
        {
            // Nancy's implicit string-to-Response conversion sets the body, then status and
            // content type are overwritten.
            Response response = body;
            response.StatusCode = statusCode;
            response.ContentType = "text/plain";
            return response;
        }

        public static Response NoContent()
        {
            return new Response
            {
                StatusCode = HttpStatusCode.NoContent
            };
        }

        public static Response BadRequest(string message)
        {
            // A null message is replaced by an empty string before the conversion, so the 400 is
            // sent with an empty body.
            Response response = message ?? "";
            response.StatusCode = HttpStatusCode.BadRequest;
            response.ContentType = "application/text";
            return response;
        }

        public static Response AsProblemDetails(HttpStatusCode httpStatusCode, string title, string detail, string instance = null)
        {
            return AsProblemDetails(new ProblemDetails { Title = title, Detail = detail, Instance = instance }, httpStatusCode);
        }

        /// <summary>
        /// Reuses AsJson for body and status, then swaps the content type so the JSON is marked as
        /// a problem-details document.
        /// </summary>
        public static Response AsProblemDetails(ProblemDetails problemDetails, HttpStatusCode httpStatusCode)
        {
            Response response = AsJson(problemDetails, httpStatusCode);
            response.ContentType = "application/problem+json";
            return response;
        }

        /// <summary>
        /// Builds a 404 problem-details response from the title, the detail and an optional
        /// instance.
        /// </summary>
        public static Response NotFound(string title, string detail, string instance = null)
        {
            return AsProblemDetails(HttpStatusCode.NotFound, title, detail, instance);
        }
    }
}
