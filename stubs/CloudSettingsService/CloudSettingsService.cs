// Stands in for the cloud settings service of the front's plug-ins. It is reached the way the front
// reaches the cloud: it registers the cloud connector's external operation CloudApiOut.CloudApiCall
// (module 21035801) with the host, keeps each plug-in's schema and settings, answers get-settings,
// update-settings-schema, update-settings and settings-update-state from what it holds, and pushes a
// configuration to the front's cloud operation PluginConfigManagement.SetConfiguration (module 0).
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Host;
using Brarovo.Front.Api.Transport.Client;
using Brarovo.Front.Api.Transport.Contracts;
using Newtonsoft.Json.Linq;

namespace CloudSettings
{
    public sealed class CloudSettingsService : IDisposable
    {
        private const string Routes = "/api/v1/front-plugins/";
        private const string HttpErrorType = "Transport.ServiceClient.HttpUnsuccessfulStatusCodeException, Transport.ServiceClient";

        public sealed class PluginEntry
        {
            public string PluginName, Version, SchemaHash, State;
            public JToken Schema;
            public JObject Settings, StateDetails;
        }

        private readonly ConcurrentDictionary<int, PluginEntry> plugins = new ConcurrentDictionary<int, PluginEntry>();
        private readonly IDisposable registration;

        public CloudSettingsService()
        {
            registration = InMemoryHost.AsPlugin(TransportClient.CloudConnectorModuleId, () => new[]
            {
                PluginContext.Operations.RegisterExternalOperation<Request, Response>("CloudApiOut", "CloudApiCall", call => Handle(call.request))
            });
        }

        /// <summary>What the service holds for the plug-in, or null.</summary>
        public PluginEntry Get(int moduleId) => plugins.TryGetValue(moduleId, out var entry) ? entry : null;

        /// <summary>Stores the settings and sends them to the front; returns after the front handled them.</summary>
        public void Push(int moduleId, JObject settings, bool forceRestart = false, string overwriteToken = null)
        {
            var entry = plugins.GetOrAdd(moduleId, _ => new PluginEntry());
            lock (entry) entry.Settings = settings;
            Send(moduleId, forceRestart, overwriteToken);
        }

        public void Dispose() => registration.Dispose();

        private Response Handle(Request request)
        {
            var body = JObject.Parse(request.Body ?? "{}");
            var moduleId = (int?)body["ModuleId"] ?? 0;
            var entry = plugins.GetOrAdd(moduleId, _ => new PluginEntry());
            lock (entry)
            {
                switch (request.Route)
                {
                    case Routes + "get-settings":
                        // The answer comes later, as a push of what the service holds.
                        SendLater(moduleId);
                        break;
                    case Routes + "update-settings-schema":
                        entry.PluginName = (string)body["PluginName"];
                        entry.Version = (string)body["Version"];
                        entry.Schema = body["Schema"];
                        entry.SchemaHash = (string)body["SchemaHash"];
                        // A new schema: the service sends what it holds for it.
                        SendLater(moduleId);
                        break;
                    case Routes + "update-settings":
                        if ((string)body["SchemaHash"] != entry.SchemaHash)
                            return HttpError(409, $"Settings are for schema {body["SchemaHash"]}, the service holds {entry.SchemaHash}");
                        entry.Settings = body["Config"] as JObject;
                        break;
                    case Routes + "settings-update-state":
                        entry.State = (string)body["State"];
                        entry.StateDetails = body["Details"] as JObject;
                        break;
                    default:
                        return HttpError(404, $"No route {request.Route}");
                }
            }
            return new Response(null);
        }

        private static Response HttpError(int status, string message) =>
            new Response(new JObject { ["ResponseBody"] = message, ["StatusCode"] = status }.ToString(), HttpErrorType);

        private void SendLater(int moduleId) => Task.Run(() =>
        {
            try
            {
                Send(moduleId, false, null);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"Cloud settings service: push to module {moduleId} failed", e);
            }
        });

        private void Send(int moduleId, bool forceRestart, string overwriteToken)
        {
            var entry = plugins[moduleId];
            JObject message;
            lock (entry)
            {
                message = new JObject
                {
                    ["ModuleId"] = moduleId,
                    ["SchemaHash"] = entry.SchemaHash,
                    ["Version"] = entry.Version,
                    ["ForceRestart"] = forceRestart,
                    ["Configuration"] = entry.Settings?.DeepClone(),
                    ["OverwriteToken"] = overwriteToken,
                };
            }
            PluginContext.Operations.CallExternalOperation<Request, Response>(0, "PluginConfigManagement", "SetConfiguration",
                new Request(new CallSettings(), "PluginConfigManagement.SetConfiguration", message.ToString()),
                PluginContext.Operations.GetHostTerminalsGroup().MainTerminal);
        }
    }
}
