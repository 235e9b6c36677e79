/*
 * Reads request bodies with the shared JSON serializer, accepting any content type that contains
 * "json" in any letter case, such as "application/problem+json".
 */
using System.IO;
using Arbus.Network.ContentSerializers;

namespace WaiterServer.Infrastructure.HttpHost
{
    public class JsonBodyDeserializer : IBodyDeserializer
    {
        public bool CanDeserialize(string contentType)
        {
            return contentType.ToLowerInvariant().Contains("json");
        }

        public T Deserialize<T>(Stream bodyStream)
        {
            return DefaultJsonSerializer.Deserialize<T>(bodyStream);
        }
    }
}
