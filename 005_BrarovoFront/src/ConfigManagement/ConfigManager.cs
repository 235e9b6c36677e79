/*
 * Keeps plugin configurations in sync with a remote configuration service through a client that is
 * created lazily, once, by a factory. ConfigurePluginsAsync subscribes to the client's
 * OnUpdateSettings event and queries settings for each installed plugin that has a cached provider
 * and is not on the suppressed list. It then waits until its token is cancelled. Each update is
 * handled by OnClientUpdateSettings, which compares schema hashes and then reports a pending
 * update, pushes the local schema, uploads local settings or applies remote ones. Every state is
 * reported to the service and to the caller. Dispose cancels client creation if it is still
 * running and disposes the created client.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NJsonSchema;
using Brarovo.Front.Api.Updater;
using Brarovo.Front.ConfigManagement.Common;
using Brarovo.Front.ConfigManagement.Extensions;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Brarovo.Front.ConfigManagement
{
    /// <summary>
    /// Менеджер конфигурации плагинов.
    /// </summary>
    public sealed class ConfigManager : IDisposable
    {
        /// <summary>
        /// Ленивое создание клиента.
        /// </summary>
        private readonly AsyncLazy<IConfigurationServiceClient> asyncClient;

        /// <summary>
        /// Providers are cached under "schema-cache" in the work directory; the same cache resets
        /// and checks the fingerprints used for conflict detection.
        /// </summary>
        private readonly ConfigProviderCache providerCache;

        /// <summary>
        /// Cancelled in Dispose so that a client creation still in progress is stopped.
        /// </summary>
        private readonly CancellationTokenSource ctsClientCreation = new CancellationTokenSource();
        /// <summary>
        /// Plugins with these module ids are never queried for remote settings by
        /// ConfigurePluginsAsync.
        /// </summary>
        private readonly int[] suppressRemoteConfigPluginModules = new[]
        {
            21005108, // REBUG-14223.
            21023201,
            21005918,
            21023101,
            10000,
            21016318
        };

        /// <inheritdoc />
        public ConfigManager(string workDirPath)
            : this(workDirPath, GetConfigurationServiceClient())
        {
        }

        /// <inheritdoc />
        public ConfigManager(string workDirPath, IConfigurationServiceClientFactory clientFactory)
        {
            if (workDirPath == null)
            {
                throw new ArgumentNullException(nameof(workDirPath));
            }

            if (clientFactory == null)
            {
                throw new ArgumentNullException(nameof(clientFactory));
            }

            providerCache = new ConfigProviderCache(Path.Combine(workDirPath, "schema-cache"));
            // The factory is not called until asyncClient.Value is first read; every later read
            // shares the same task.
            asyncClient = new AsyncLazy<IConfigurationServiceClient>(() => clientFactory.CreateClientAsync(ctsClientCreation.Token));
        }

        /// <summary>
        /// Проводит конфигурацию плагинов.
        /// </summary>
        /// <param name="reporter">Сборщик прогресса.</param>
        /// <param name="token">Токен отмены задачи.</param>
        /// <returns>Отслеживаемая задача выполнения.</returns>
        public async Task ConfigurePluginsAsync(IProgress<(PluginConfigurationState, PluginDeploymentInfo)> reporter = null, CancellationToken token = default)
        {
            // The caller's token is applied to this wait through WithCancellation, while creation
            // itself is tied to ctsClientCreation.
            var client = await asyncClient.Value.WithCancellation(token);
            Trace.TraceInformation("Connection with configuration service is established.");

            // Each state change is first sent back to the service together with its context, then
            // passed to the caller without the context.
            var internalReporter = new Progress<(PluginConfigurationState State, PluginDeploymentInfo Info, UpdateStateContext Context)>(
                args =>
                {
                    client.SettingsUpdateStateChanged(args.Info.ModuleId, args.State.ToString(), args.Context);
                    reporter?.Report((args.State, args.Info));
                });

            // A named local function gives one delegate instance, so the same handler can be
            // removed in finally.
            void ClientUpdateSettings(
                int id,
                string hash,
                string version,
                bool restart,
                JObject config,
                string overwriteToken)
            {
                OnClientUpdateSettings(id, hash, version, restart, config, internalReporter, overwriteToken);
            }

            client.OnUpdateSettings += ClientUpdateSettings;
            try
            {
                // The method completes only when the token is cancelled and keeps handling update
                // events until then; with the default token it never completes.
                var tcs = new TaskCompletionSource<bool>();
                using (token.Register(() => tcs.SetResult(true)))
                {
                    // Configure plugins in parallel.
                    PluginManagementService.GetPlugins()
                        .Where(info => !suppressRemoteConfigPluginModules.Contains(info.ModuleId))
                        .AsParallel()
                        .ForAll(
                            info =>
                            {
                                // The query result is not used here; settings are handled in
                                // OnClientUpdateSettings when the client raises OnUpdateSettings.
                                if (providerCache.TryGetProvider(info, out var provider))
                                {
                                    client.QuerySettings(info.ModuleId);
                                }
                            });

                    await tcs.Task.ConfigureAwait(false);
                }
            }
            finally
            {
                // Runs on cancellation or failure, so later updates no longer reach this call's
                // reporters.
                client.OnUpdateSettings -= ClientUpdateSettings;
            }
        }

        /// <summary>
        /// Освобождает ресурсы менеджера конфигурации.
        /// </summary>
        public void Dispose()
        {
            // Nothing to release if creation never started; a cancelled creation surfaces as
            // TaskCanceledException, which is swallowed.
            if (asyncClient.IsValueCreated)
            {
                try
                {
                    ctsClientCreation.Cancel();
                    (asyncClient.Value.GetAwaiter().GetResult() as IDisposable)?.Dispose();
                }
                catch (TaskCanceledException)
                {
                }
            }

            ctsClientCreation.Dispose();
        }

        private static IConfigurationServiceClientFactory GetConfigurationServiceClient()
        {
            // When both variables are set, the factory type is loaded from the given assembly; if
            // the type cannot be resolved, the default transport factory is used.
            var asmPath = Environment.GetEnvironmentVariable("_CONFIGURATOR_ALT_CONF_SVC_CLIENT_FACTORY_ASM_PATH");
            var typeName = Environment.GetEnvironmentVariable("_CONFIGURATOR_ALT_CONF_SVC_CLIENT_FACTORY_TYPE");

            if (!string.IsNullOrWhiteSpace(asmPath) && !string.IsNullOrWhiteSpace(typeName))
            {
                var asm = Assembly.LoadFile(asmPath);

                var factoryType = Type.GetType($"{typeName}, {asm.FullName}");
                if (factoryType != null)
                {
                    return (IConfigurationServiceClientFactory)Activator.CreateInstance(factoryType);
                }
            }

            return new TransportConfigurationServiceClientFactory();
        }

        private void OnClientUpdateSettings(int id, string hash, string version, bool restart, JObject config, IProgress<(PluginConfigurationState, PluginDeploymentInfo, UpdateStateContext)> reporter, string overwriteToken)
        {
            // Null when no installed plugin has this module id.
            var pluginInfo = GetPluginInfoByModuleId(id);

            try
            {
                if (!providerCache.TryGetProvider(pluginInfo, out var provider))
                {
                    Trace.TraceError($"Remote configuration is not supported for plugin with ModuleId = {id}");
                    return;
                }

                // The client already exists here because this handler is only invoked through its
                // event, so this wait does not start creation.
                var client = asyncClient.GetAwaiter().GetResult();

                var schema = provider.GetSchema();
                var localVersion = GetSchemaHash(schema);

                // A non-null hash that is not a valid NuGet version is reported as
                // PendingEngineUpdate; a null hash leaves remoteVersion null, and IsHashChanged
                // then treats it as changed.
                if (!NuGet.Versioning.NuGetVersion.TryParse(hash, out var remoteVersion) && hash != null)
                {
                    reporter?.Report((PluginConfigurationState.PendingEngineUpdate, pluginInfo, null));
                    return;
                }

                // On a schema mismatch, a newer remote version means the engine must update. A
                // newer remote plugin version means the plugin must update. A plugin under
                // development is left alone, and otherwise the local schema is pushed. Example:
                // local 2.1.33+AB vs remote 2.1.40+CD gives PendingEngineUpdate.
                if (IsHashChanged(localVersion, remoteVersion))
                {
                    if (remoteVersion > localVersion)
                    {
                        reporter?.Report((PluginConfigurationState.PendingEngineUpdate, pluginInfo, null));
                    }
                    else if (FullPluginVersion.TryParse(version, out var remoteFullPluginVersion) && remoteFullPluginVersion > pluginInfo.Version)
                    {
                        reporter?.Report((PluginConfigurationState.PendingPluginUpdate, pluginInfo, null));
                    }
                    else if (pluginInfo.IsDevelopment)
                    {
                        Trace.TraceWarning($"Configuration schema update is disabled for '{pluginInfo.DisplayName}'. Plugin is under development.");
                    }
                    else
                    {
                        client.UpdateSchema(pluginInfo.ModuleId, pluginInfo.DisplayName, pluginInfo.Version.ToString(), schema, localVersion.ToFullString());
                    }
                }
                else if (config == null)
                {
                    // With the schemas equal and no remote config, the local configuration is
                    // uploaded and its fingerprint reset.
                    client.UploadSettings(pluginInfo.ModuleId, hash, provider.GetConfiguration());
                    providerCache.ResetFingerprint(pluginInfo);
                }
                else
                {
                    // On a conflict, nothing is applied; the current local configuration and
                    // fingerprint are reported so the conflict can be resolved.
                    if (providerCache.HasManualConfigChanges(pluginInfo, overwriteToken))
                    {
                        reporter?.Report((PluginConfigurationState.Error, pluginInfo, UpdateStateContext.Conflict(provider.GetConfiguration(), provider.GetFingerprint())));
                        return;
                    }

                    var requiresRestart = provider.Apply(config);
                    providerCache.ResetFingerprint(pluginInfo);

                    // The service's restart flag wins; otherwise Apply's result chooses between
                    // pending restart and not changed.
                    var state = restart ? PluginConfigurationState.SuccessForceRestart : requiresRestart ? PluginConfigurationState.SuccessPendingRestart : PluginConfigurationState.SuccessNotChanged;
                    reporter?.Report((state, pluginInfo, null));
                }
            }
            catch (Exception ex)
            {
                // A failure is logged and reported per plugin, so it never escapes the event
                // handler.
                Trace.TraceError(ex.ToString());
                reporter?.Report((PluginConfigurationState.Error, pluginInfo, UpdateStateContext.FromException(ex)));
            }
        }

        private PluginDeploymentInfo GetPluginInfoByModuleId(int moduleId)
        {
            return PluginManagementService.GetPlugins().FirstOrDefault(info => info.ModuleId == moduleId);
        }

        /// <summary>
        /// Keeps the executing assembly's version and release label and replaces the build metadata
        /// with the MD5 of the serialized schema. Example: 2.1.33 becomes 2.1.33+ followed by 32
        /// uppercase hex digits.
        /// </summary>
        private static NuGet.Versioning.NuGetVersion GetSchemaHash(object schema)
        {
            var schemaStr = JsonConvert.SerializeObject(schema);
            using (var md5 = MD5.Create()) // slightly faster and shorter, but NOT secure.
            {
                var hash = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(schemaStr))).Replace("-", string.Empty);
                var currentVersion = NuGet.Versioning.NuGetVersion.Parse(
                    Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion);
                return new NuGet.Versioning.NuGetVersion(
                    currentVersion.Version,
                    currentVersion.Release,
                    hash);
            }
        }

        private static bool IsHashChanged(NuGet.Versioning.NuGetVersion first, NuGet.Versioning.NuGetVersion second)
        {
            // Only build metadata is compared, case-insensitively, so equal schema hashes count as
            // unchanged even when version numbers differ.
            return !string.Equals(first?.Metadata, second?.Metadata, StringComparison.OrdinalIgnoreCase);
        }
    }
}
