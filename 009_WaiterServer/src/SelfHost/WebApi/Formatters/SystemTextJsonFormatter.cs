/*
 * Makes System.Text.Json the reader and writer for Web API bodies. Both directions use the shared
 * GlobalJsonSerializerOptions, so requests and responses are handled with the same settings.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Arbus.Network;

namespace WaiterServer.SelfHost.WebApi.Formatters
{
    public class SystemTextJsonFormatter : MediaTypeFormatter
    {
        /// <summary>
        /// application/json is the only media type declared as supported.
        /// </summary>
        public SystemTextJsonFormatter() => SupportedMediaTypes.Add(new MediaTypeHeaderValue("application/json"));

        /// <summary>
        /// Accepting every type lets this formatter handle any body whose media type matches.
        /// </summary>
        public override bool CanReadType(Type type) => true;

        public override bool CanWriteType(Type type) => true;

        public override Task WriteToStreamAsync(
            Type type,
            object value,
            Stream writeStream,
            HttpContent content,
            TransportContext transportContext,
            CancellationToken cancellationToken) =>
            JsonSerializer.SerializeAsync(writeStream, value, GlobalJsonSerializerOptions.Options, cancellationToken);

        public override Task<object?> ReadFromStreamAsync(
            Type type,
            Stream readStream,
            HttpContent content,
            IFormatterLogger formatterLogger,
            CancellationToken cancellationToken) =>
            JsonSerializer.DeserializeAsync(readStream, type, GlobalJsonSerializerOptions.Options, cancellationToken).AsTask();
    }
}
