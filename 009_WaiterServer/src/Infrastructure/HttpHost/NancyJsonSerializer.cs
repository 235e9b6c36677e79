/*
 * Writes response models as JSON through the shared serializer for any content type that contains
 * "json" in any letter case. The contentType argument is not used, and the registered extension is
 * "json".
 */
using System.Collections.Generic;
using System.IO;
using Arbus.Network.ContentSerializers;
using Nancy;

namespace WaiterServer.Infrastructure.HttpHost
{
    public class NancyJsonSerializer : ISerializer
    {
        public IEnumerable<string> Extensions
        {
            get { yield return "json"; }
        }

        public bool CanSerialize(string contentType)
        {
            return contentType.ToLowerInvariant().Contains("json");
        }

        public void Serialize<TModel>(string contentType, TModel model, Stream outputStream)
        {
            DefaultJsonSerializer.Serialize(outputStream, model);
        }
    }
}
