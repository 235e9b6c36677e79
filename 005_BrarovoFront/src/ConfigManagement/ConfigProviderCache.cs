using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brarovo.Front.Api.Updater;
using Brarovo.Front.ConfigManagement.ConfigurationFormat.AppConfig;
using static Brarovo.Front.ConfigManagement.ConfigurationFormat.AppConfig.PluginAppConfigProvider;
using Brarovo.Front.ConfigManagement.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using NJsonSchema;
using JsonSchemaProperty = NJsonSchema.JsonSchemaProperty;

namespace Brarovo.Front.ConfigManagement
{
    /// <summary>
    /// Проверяет схему конфигурации плагинов и возвращает соответствующие провайдеры.
    /// </summary>
    internal sealed class ConfigProviderCache
    {
        /// <summary>
        /// Создаёт кэш провайдеров конфигурации с хранилищем в указанной папке.
        /// </summary>
        /// <param name="cacheRootPath">Путь к папке с кэшированными схемами.</param>
        public ConfigProviderCache(string cacheRootPath)
        {
            // The folder is created up front so later cache writes into it do not fail on a
            // missing directory.
            this.dataRoot = cacheRootPath ?? throw new System.ArgumentNullException(nameof(cacheRootPath));
            if (!Directory.Exists(this.dataRoot))
            {
                Directory.CreateDirectory(this.dataRoot);
            }
        }

        /// <summary>
        /// Пытается получить провайдер конфигурации согласно реестру загружаемых плагинов.
        /// </summary>
        /// <param name="info">Информация о загружаемом плагине.</param>
        /// <param name="provider">Провайдер конфигураций, если его удалось получить.</param>
        /// <returns><c>true</c>, если провайдер успешно найден, иначе, <c>false</c>.</returns>
        public bool TryGetProvider(PluginDeploymentInfo info, out IPluginConfigurationProvider provider)
        {
            provider = null;
            if (info == null) return false;

            var timer = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // Locks are per module id, so different plugins resolve in parallel while one
                // plugin is resolved at most once at a time.
                lock (GetLockObject(info))
                {
                    var mvid = info.GetMVID();
                    // A missing entry falls back to Empty, whose null provider forces a reload
                    // below.
                    var (id, internalProvider, _) = this.internalCache.TryGetValue(info.ModuleId, out var e) && e != null ? e : InternalCacheEntry.Empty;
                    provider = internalProvider;
                    // The in-memory provider is reused only while the assembly MVID still matches;
                    // a rebuilt plugin gets a new MVID and is resolved again.
                    if (provider != null && id == mvid) return true;

                    // The disk cache is tried first; scanning the plugin through every factory
                    // happens only when the cache is absent, stale or names no factory.
                    var entry = LoadProviderFromCache(mvid, info) ?? CreateProvider(mvid, info);
                    provider = entry?.Provider;
                    // A null entry is stored too when nothing could be resolved, so the next call
                    // tries again from the start.
                    this.internalCache[info.ModuleId] = entry;
                }
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.TraceError($"Configuration provider resolution failed with error: {e}");
            }
            finally
            {
                timer.Stop();
                var diagnostics = $"Time taken to resolve - {timer.ElapsedMilliseconds} ms";
                // The finally block always logs once per call, with the elapsed time, whether
                // resolution succeeded or threw.
                if (provider == null)
                {
                    System.Diagnostics.Trace.TraceWarning(
                        $"Plugin '{info.DisplayName}' can not be configured. {diagnostics}");
                }
                else
                {
                    System.Diagnostics.Trace.TraceInformation(
                        $"Configuration provider for plugin '{info.DisplayName}' is found. {diagnostics}");
                }
            }

            return provider != null;
        }

        /// <summary>Проверяет наличие ручных изменений конфигурации в плагине.</summary>
        /// <param name="plugin">Плагин.</param>
        /// <param name="fingerprint">Конкретный отпечаток.</param>
        /// <returns>Флаг наличия конфигурации.</returns>
        public bool HasManualConfigChanges(PluginDeploymentInfo plugin, string fingerprint = null)
        {
            // Locks are reentrant per thread, so taking the same module lock again inside
            // TryGetProvider does not deadlock.
            lock (GetLockObject(plugin))
            {
                // Without an explicit fingerprint the one stored when the provider was cached is
                // compared, so any difference from the current settings counts as a manual edit.
                return TryGetProvider(plugin, out var provider) &&
                       this.internalCache.TryGetValue(plugin.ModuleId, out var entry) &&
                       (fingerprint ?? entry.Fingerprint) != provider.GetFingerprint();
            }
        }

        /// <summary>
        /// Сбрасывает последний отпечаток кэша до текущего состояния создаваемого провайдера.
        /// </summary>
        /// <param name="info">Плагин, для которого производится операция.</param>
        public void ResetFingerprint(PluginDeploymentInfo info)
        {
            lock (GetLockObject(info))
            {
                // TryGetProvider writes the cache file when it creates a provider, so the file
                // read below exists at that point.
                if (TryGetProvider(info, out var provider) && provider != null)
                {
                    var entry = LoadOfflineCacheEntry(info);
                    // Only the fingerprint is replaced; id, factory name and schema data are kept,
                    // so later checks treat the current settings as the baseline.
                    var updated = new CacheEntry(entry.Id, entry.Factory, provider.GetFingerprint(), entry.Data);
                    SaveOfflineCacheEntry(updated, info);
                    this.internalCache[info.ModuleId] = new InternalCacheEntry(entry.Id, provider, updated.Fingerprint);
                }
            }
        }

        /// <summary>Пытается загрузить провайдер из папки с кэшем.</summary>
        /// <param name="cacheId">Идентификатор провайдера кэша.</param>
        /// <param name="info"><see cref="PluginDeploymentInfo"/>.</param>
        /// <returns>Новая запись кэша или <c>null</c>, если кэш отсутствует или устарел.</returns>
        private InternalCacheEntry LoadProviderFromCache(System.Guid cacheId, PluginDeploymentInfo info)
        {
            var cache = LoadOfflineCacheEntry(info);
            if (cache != null)
            {
                System.Diagnostics.Trace.TraceInformation($"Loading configuration schema for '{info.DisplayName}' from cache...");
                // A cache file written for another MVID is ignored, and CreateProvider then
                // overwrites it.
                if (cache.Id == cacheId && cache.Factory != null)
                {
                    // The factory name must be a key of FactoryTypeRegistry; an unknown name
                    // throws here and is logged by TryGetProvider.
                    var factoryType = FactoryTypeRegistry[cache.Factory];
                    // Schema properties are read as PluginConfigJsonSchemaProperty instead of the
                    // base JsonSchemaProperty, so the plugin-specific subtype is rebuilt from the
                    // cache.
                    var factory = (IPluginConfigurationProviderFactory)cache.Data.ToObject(factoryType,
                    JsonSerializer.Create(
                        new JsonSerializerSettings
                        {
                            ContractResolver = new ConverterOverrideContractResolver()
                            {
                                Converters =
                                {
                                    new DelegatedCreationConverter<JsonSchemaProperty>(() => new PluginConfigJsonSchemaProperty()),
                                }
                            }
                        }));

                    // The fingerprint comes from the file, not from the new provider, so edits
                    // made while the terminal was down still show as manual changes.
                    return new InternalCacheEntry(cacheId, factory?.CreateProvider(info), cache.Fingerprint);
                }
            }

            return null;
        }

        /// <summary>Пытается создать кэшированный провайдер конфигурации.</summary>
        /// <param name="cacheId">Идентификатор провайдера кэша.</param>
        /// <param name="info"><see cref="PluginDeploymentInfo"/>.</param>
        /// <returns>Новая запись кэша.</returns>
        private InternalCacheEntry CreateProvider(System.Guid cacheId, PluginDeploymentInfo info)
        {
            System.Diagnostics.Trace.TraceInformation($"Trying to load configuration schema metadata from plugin '{info.DisplayName}' ...");
            // Factories are tried in registry order and the first one that yields a provider wins;
            // if none does, null is returned and nothing is written.
            foreach (var factoryType in FactoryTypeRegistry)
            {
                var factory = (IPluginConfigurationProviderFactory)System.Activator.CreateInstance(factoryType.Value);
                var provider = factory.CreateProvider(info);
                if (provider != null)
                {
                    // The factory itself is serialized as the cache data, so the same factory can
                    // be restored without scanning the plugin again.
                    var entry = new CacheEntry(cacheId, factoryType.Key, provider.GetFingerprint(), JToken.FromObject(factory));
                    SaveOfflineCacheEntry(entry, info);
                    return new InternalCacheEntry(cacheId, provider, entry.Fingerprint);
                }
            }

            return null;
        }

        /// <summary>Сохраняет запись кэша в файл.</summary>
        /// <param name="entry">Кэшированная запись.</param>
        /// <param name="info"><see cref="PluginDeploymentInfo"/>.</param>
        private void SaveOfflineCacheEntry(CacheEntry entry, PluginDeploymentInfo info)
        {
            File.WriteAllText(GetCachedEntryFileName(info), JsonConvert.SerializeObject(entry, Formatting.Indented));
        }

        /// <summary>Загружает кэш из файла.</summary>
        /// <param name="info"><see cref="PluginDeploymentInfo"/>.</param>
        /// <returns>Запись кэша, если она есть. <c>null</c> в противном случае.</returns>
        private CacheEntry LoadOfflineCacheEntry(PluginDeploymentInfo info)
        {
            var fileName = GetCachedEntryFileName(info);
            return File.Exists(fileName) ? JsonConvert.DeserializeObject<CacheEntry>(File.ReadAllText(fileName)) : null;
        }

        /// <summary>Возвращает имя файла кэша для плагина.</summary>
        /// <param name="info"><see cref="PluginDeploymentInfo"/>.</param>
        /// <returns>Имя файла.</returns>
        private string GetCachedEntryFileName(PluginDeploymentInfo info)
        {
            // The module id is padded to twelve digits, e.g. 42 gives cache-000000000042.json.
            return $"{dataRoot}{Path.DirectorySeparatorChar}cache-{info.ModuleId:D12}.json";
        }

        /// <summary>Возвращает объект синхронизации для каждого модуля.</summary>
        /// <param name="info"><see cref="PluginDeploymentInfo"/>.</param>
        /// <returns>Объект синхронизации.</returns>
        private object GetLockObject(PluginDeploymentInfo info) => locks.GetOrAdd(info.ModuleId, _ => new object());

        /// <summary>Реестр провайдеров конфигураций.</summary>
        private static readonly IDictionary<string, System.Type> FactoryTypeRegistry =
            new Dictionary<string, System.Type>
            {
                ["appConfig"] = typeof(AppConfigConfigurationProviderFactory)
            };

        private readonly string dataRoot;
        private readonly ConcurrentDictionary<int, object> locks = new ConcurrentDictionary<int, object>();
        private readonly ConcurrentDictionary<int, InternalCacheEntry> internalCache = new ConcurrentDictionary<int, InternalCacheEntry>();

        /// <summary>Внутренняя потокобезопасная запись кэша.</summary>
        /// <param name="Id">Уникальный (кэш) идентификатор плагина.</param>
        /// <param name="Provider">Провайдер конфигурации.</param>
        /// <param name="Fingerprint">Последний отпечаток конфигурации.</param>
        private sealed record InternalCacheEntry(System.Guid Id, IPluginConfigurationProvider Provider, string Fingerprint)
        {
            /// <summary>Пустая запись кэша.</summary>
            public static readonly InternalCacheEntry Empty = new InternalCacheEntry(default, null, null);
        }

        /// <summary>
        /// Запись кэша провайдера конфигурации.
        /// </summary>
        /// <param name="Id">Идентификатор провайдера кэша.</param>
        /// <param name="Factory">Имя фабрики конфигурации.</param>
        /// <param name="Fingerprint">Отпечаток текущей версии конфигурации.</param>
        /// <param name="Data">Соответствующие данные схемы.</param>
        private sealed record CacheEntry(System.Guid Id, string Factory, string Fingerprint, JToken Data)
        {
            /// <summary>Имя фабрики конфигурации.</summary>
            public string Factory { get; } = Factory ?? throw new System.ArgumentNullException(nameof(Factory));

            /// <summary>Соответствующие данные схемы.</summary>
            public JToken Data { get; } = Data ?? throw new System.ArgumentNullException(nameof(Data));
        }
    }
}
