/*
 * Sends plugin settings traffic to the cloud and passes pushed configuration back to subscribers.
 * Each outgoing method wraps its arguments in a message object and posts it to a fixed route
 * through CloudApiClient. Incoming pushes go from PluginConfigManagement.SetConfiguration, through
 * its static OnSetConfiguration event, to this instance's SetConfiguration, which unpacks them
 * into OnUpdateSettings. The constructor subscribes to that static event and Dispose unsubscribes,
 * so an instance stays reachable from the static event until it is disposed.
 */
using System;
using Brarovo.Front.Api;
using Brarovo.Front.Api.CloudApi.Client;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.ConfigManagement.Common;
#pragma warning disable CS0067

namespace Brarovo.Front.ConfigManagement
{
    /// <summary>Клиент сервиса конфигурации плагинов через каналы транспорта.</summary>
    public sealed class TransportConfigurationServiceClient : IConfigurationServiceClient
    {
        private readonly CloudApiClient client;
        private readonly CloudContext cloudCtx;

        /// <inheritdoc />
        public TransportConfigurationServiceClient()
        {
            // One adapter and one logger are shared by the API client and the cloud context, so
            // both log through PluginContext.Log and reach the host through the same
            // external-operation bridge.
            var optionsProvider = new ExternalOperationsAdapter();
            var log = new LogAdapter();
            this.client = new CloudApiClient(log, optionsProvider);
            this.cloudCtx = new CloudContext(log, optionsProvider);
            this.cloudCtx.Register(new ServiceFactory());

            // The event is static, so every live instance receives each pushed configuration.
            PluginConfigManagement.OnSetConfiguration += SetConfiguration;
        }

        /// <inheritdoc />
        public void QuerySettings(int moduleId)
        {
            CallCloudClientSafe(
                "/api/v1/front-plugins/get-settings",
                new GetPluginConfigurationMessage
                {
                    ModuleId = moduleId
                });
        }

        /// <inheritdoc />
        public void UpdateSchema(int moduleId, string name, string version, object schema, string hash)
        {
            CallCloudClientSafe(
                "/api/v1/front-plugins/update-settings-schema",
                new UpdatePluginSettingsSchemaMessage
                {
                    ModuleId = moduleId,
                    PluginName = name,
                    Version = version,
                    Schema = schema,
                    SchemaHash = hash
                });
        }

        /// <inheritdoc />
        public void UploadSettings(int moduleId, string hash, object settings)
        {
            CallCloudClientSafe(
                "/api/v1/front-plugins/update-settings",
                new UpdatePluginSettingsMessage
                {
                    ModuleId = moduleId,
                    SchemaHash = hash,
                    Config = settings
                });
        }

        /// <inheritdoc />
        public void SettingsUpdateStateChanged(int moduleId, string stateName, UpdateStateContext context = null)
        {
            CallCloudClientSafe(
                "/api/v1/front-plugins/settings-update-state",
                new SettingsUpdateStateMessage
                {
                    ModuleId = moduleId,
                    State = stateName,
                    Details = context
                });
        }

        /// <summary>Обработчик входящего сообщения клиента сервиса <see cref="PluginConfigManagement.OnSetConfiguration"/>.</summary>
        /// <param name="data">Сырое сообщение.</param>
        public void SetConfiguration(PushPluginConfigurationMessage data)
        {
            // When nothing is subscribed to OnUpdateSettings, the push is dropped. The message
            // fields are passed by position, so their order must match
            // SetPluginConfigurationHandler.
            this.OnUpdateSettings?.Invoke(
                data.ModuleId,
                data.SchemaHash,
                data.Version,
                data.ForceRestart,
                data.Configuration,
                data.OverwriteToken);
        }

        /// <inheritdoc />
        public event SetPluginConfigurationHandler OnUpdateSettings;

        /// <inheritdoc />
        public void Dispose()
        {
            // Unsubscribing before disposing the context stops pushes from reaching this instance
            // once teardown has begun.
            PluginConfigManagement.OnSetConfiguration -= SetConfiguration;
            this.cloudCtx.Dispose();
        }

        /// <summary>
        /// Every outgoing call goes through here. Any exception from CallWeb is caught and
        /// discarded, so QuerySettings, UpdateSchema, UploadSettings and SettingsUpdateStateChanged
        /// return normally even when the request failed, and the caller is told nothing.
        /// </summary>
        private void CallCloudClientSafe<TRequest>(string apiRoute, TRequest request) where TRequest : class
        {
            try
            {
                this.client.CallWeb(apiRoute, request);
            }
            #pragma warning disable CA1031
            catch (Exception)
            #pragma warning restore CA1031
            {
            }
        }

        private sealed class ServiceFactory : ICloudServiceFactory { }

        private sealed class LogAdapter : ICloudApiClientLog
        {
            public void Info(string message)
            {
                PluginContext.Log.Info(message);
            }

            public void Warn(string message)
            {
                PluginContext.Log.Warn(message);
            }

            public void Error(string message)
            {
                PluginContext.Log.Error(message);
            }

            public void Error(string message, Exception exception)
            {
                PluginContext.Log.Error(message, exception);
            }
        }

        private sealed class ExternalOperationsAdapter : ICloudApiExternalOperations
        {
            public TResponse CallExternalOperation<TRequest, TResponse>(
                int pluginModuleId,
                string serviceName,
                string operationName,
                TRequest request,
                System.Runtime.Serialization.SerializationBinder binder = null)
            {
                // The main terminal of the host group is looked up on every call rather than
                // stored.
                var host = PluginContext.Operations.GetHostTerminalsGroup().MainTerminal;

                try
                {
                    return PluginContext.Operations.CallExternalOperation<TRequest, TResponse>(pluginModuleId, serviceName, operationName, request, host, binder);
                }
                catch (Api.Exceptions.ExternalOperationCallingException e)
                {
                    // The host's exception is rewrapped into the cloud client's type of the same
                    // name. Reason and message are kept and the original is chained as the inner
                    // exception, so the cloud client can catch its own type.
                    throw new Api.CloudApi.Client.ExternalOperationCallingException(e.Reason, e.Message, e);
                }
            }

            public IDisposable RegisterExternalOperation<TRequest, TResponse>(
                string serviceName,
                string operationName,
                Func<TRequest, TResponse> callback)
            {
                // The host hands the request over inside a tuple. Only Item1 is forwarded to
                // callback, and the other tuple items are ignored.
                return PluginContext.Operations.RegisterExternalOperation<TRequest, TResponse>(serviceName, operationName, tuple => callback(tuple.Item1));
            }
        }

        /// <summary>
        /// Target for the incoming cloud operation. The private constructor leaves Instance as the
        /// only object, and its attributed SetConfiguration forwards every pushed message to the
        /// static OnSetConfiguration event.
        /// </summary>
        private sealed class PluginConfigManagement
        {
            private PluginConfigManagement()
            {
            }

            [CloudOperation]
            public void SetConfiguration(PushPluginConfigurationMessage data) => OnSetConfiguration?.Invoke(data);

            public static event Action<PushPluginConfigurationMessage> OnSetConfiguration;

            public static readonly PluginConfigManagement Instance = new PluginConfigManagement();
        }
    }
}
