/*
 * Builds a temp work folder in which this test assembly, with its .config, is the only deployed
 * plug-in. It then seeds the schema cache and starts ConfigManager.ConfigurePluginsAsync in the
 * background against CloudSettingsService. The constructor returns only once the plug-in's
 * settings have reached the cloud entry. Each test pushes settings and polls the entry's state
 * through Wait, then reads the config copy. Dispose cancels the run and waits for it before
 * disposing the manager and the cloud service.
 */
using System.Configuration;
using System.Reflection;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Host;
using Brarovo.Front.Api.Updater;
using Brarovo.Front.ConfigManagement.ConfigurationFormat.AppConfig;
using CloudSettings;
using SettingsMetadataLoader = Brarovo.Front.ConfigManagement.ConfigurationFormat.AppConfig.MetadataLoader;
using Newtonsoft.Json.Linq;
using NJsonSchema;
using Xunit;

namespace Brarovo.Front.ConfigManagement.Tests
{
    /// <summary>
    /// The module id links SampleSettings to cloud entry 7007 and to the schema cache file name.
    /// </summary>
    [PluginLicenseModuleId(ModuleId)]
    public sealed class SampleSettings : ApplicationSettingsBase
    {
        public const int ModuleId = 7007;

        /// <summary>
        /// These defaults are what the cloud receives when it holds no settings, as the upload test
        /// checks.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("Welcome")]
        public string Greeting => (string)this[nameof(Greeting)];

        [ApplicationScopedSetting, DefaultSettingValue("3")]
        public int RetryCount => (int)this[nameof(RetryCount)];
    }

    // Runs ConfigManager against the cloud settings service stand-in, with this test assembly
    // deployed as a plug-in. The schema step's sandbox parent needs WindowsIdentity.User (Mono lacks
    // it): its loader runs in this process and the schema-cache entry is written as the cache writes it.
    public sealed class ConfigManagerTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder under the
        /// temp path.
        /// </summary>
        private readonly string work = Path.Combine(Path.GetTempPath(), "config-manager-tests", Guid.NewGuid().ToString("N"));
        private readonly PluginDeploymentInfo plugin;
        private readonly CloudSettingsService cloud;
        private readonly ConfigManager manager;
        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        private readonly Task run;

        public ConfigManagerTests()
        {
            InMemoryHost.Install(rootDirectory: Path.Combine(work, "FrontData"));
            PluginManagementService.PluginsFolderPath = Path.Combine(work, "Plugins");
            PluginManagementService.ConfigsFolderPath = Path.Combine(work, "PluginConfigs");
            var assembly = typeof(SampleSettings).Assembly.Location;
            // The plug-in folder is named after the assembly file without its extension; both the
            // dll and its .config are copied there.
            var dir = Directory.CreateDirectory(Path.Combine(work, "Plugins", Path.GetFileNameWithoutExtension(assembly))).FullName;
            File.Copy(assembly, Path.Combine(dir, Path.GetFileName(assembly)));
            File.Copy(assembly + ".config", Path.Combine(dir, Path.GetFileName(assembly) + ".config"));
            // Single requires the copied assembly to be the only plug-in found.
            plugin = PluginManagementService.GetPlugins().Single();
            // The cache entry is written before ConfigManager starts, so the schema step can find
            // it already cached.
            SeedSchemaCache();
            cloud = new CloudSettingsService();
            manager = new ConfigManager(work);
            run = manager.ConfigurePluginsAsync(token: cts.Token);
            // Cloud may be null until the manager first registers the module, hence the
            // null-conditional check.
            Wait(() => Cloud?.Settings != null);
        }

        /// <summary>
        /// The entry is fetched again on every access, so polling sees new state.
        /// </summary>
        private CloudSettingsService.PluginEntry Cloud => cloud.Get(SampleSettings.ModuleId);
        /// <summary>
        /// The config copy sits in the configs folder and is distinct from the plug-in's own
        /// .config, which the push test shows keeps the value Welcome.
        /// </summary>
        private string ConfigCopy => Path.Combine(plugin.ConfigsFolderPath, Path.GetFileName(plugin.FilePath) + ".config");

        [Fact]
        public void SchemaIsMadeFromTheSettingsTypeCachedAndUploaded()
        {
            // D12 pads the id to twelve digits, giving cache-000000007007.json.
            var cached = JObject.Parse(File.ReadAllText(Path.Combine(work, "schema-cache", $"cache-{SampleSettings.ModuleId:D12}.json")));
            Assert.Equal("System.Int32", (string)cached["Data"]["Schema"]["properties"]["RetryCount"]["x-type"]);
            Assert.StartsWith("2.1.33+", Cloud.SchemaHash);
            // The schema properties are compared in order: Greeting, then RetryCount.
            Assert.Equal(new[] { "Greeting", "RetryCount" }, ((JObject)Cloud.Schema["properties"]).Properties().Select(p => p.Name));
        }

        [Fact]
        public void LocalSettingsAreUploadedWhenTheCloudHasNone()
        {
            Assert.Equal("Welcome", (string)Cloud.Settings["Greeting"]);
            Assert.Equal(3, (int)Cloud.Settings["RetryCount"]);
        }

        [Fact]
        public void PushedSettingsAreWrittenIntoTheConfigCopy()
        {
            cloud.Push(SampleSettings.ModuleId, new JObject { ["Greeting"] = "Pushed", ["RetryCount"] = 5 });

            Wait(() => Cloud.State == nameof(PluginConfigurationState.SuccessPendingRestart));
            Assert.Contains("<value>Pushed</value>", File.ReadAllText(ConfigCopy));
            Assert.Contains("<value>Welcome</value>", File.ReadAllText(plugin.FilePath + ".config"));
        }

        [Fact]
        public void HandEditedConfigCopyIsReportedAsConflictUntilPushedWithItsToken()
        {
            cloud.Push(SampleSettings.ModuleId, new JObject { ["Greeting"] = "Pushed", ["RetryCount"] = 5 });
            Wait(() => Cloud.State == nameof(PluginConfigurationState.SuccessPendingRestart));
            Thread.Sleep(1100); // the fingerprint is the write time, to the second
            // Editing the copy by hand changes its write-time fingerprint away from the one
            // recorded at the last push.
            File.WriteAllText(ConfigCopy, File.ReadAllText(ConfigCopy).Replace("Pushed", "By hand"));

            cloud.Push(SampleSettings.ModuleId, new JObject { ["Greeting"] = "Again", ["RetryCount"] = 6 });
            // The next push is refused: the state becomes Error, the details report the
            // hand-edited value, and the file keeps it.
            Wait(() => Cloud.State == nameof(PluginConfigurationState.Error));
            Assert.Equal("By hand", (string)Cloud.StateDetails["Configuration"]["Greeting"]);
            Assert.Contains("By hand", File.ReadAllText(ConfigCopy));

            // Pushing again with the OverwriteToken from those details lets the write replace the
            // hand edit.
            cloud.Push(SampleSettings.ModuleId, new JObject { ["Greeting"] = "Again", ["RetryCount"] = 6 }, overwriteToken: (string)Cloud.StateDetails["OverwriteToken"]);
            Wait(() => Cloud.State == nameof(PluginConfigurationState.SuccessPendingRestart));
            Assert.Contains("<value>Again</value>", File.ReadAllText(ConfigCopy));
        }

        [Fact]
        public void NewerSchemaInTheCloudWaitsForAnEngineUpdate()
        {
            // A cloud schema hash with a higher version than the uploaded 2.1.33+ one keeps the
            // push from being applied.
            Cloud.SchemaHash = "9.0.0+0123456789ABCDEF";
            cloud.Push(SampleSettings.ModuleId, new JObject { ["Greeting"] = "Pushed", ["RetryCount"] = 5 });

            Wait(() => Cloud.State == nameof(PluginConfigurationState.PendingEngineUpdate));
            // No config copy is written while an engine update is awaited.
            Assert.False(File.Exists(ConfigCopy));
        }

        public void Dispose()
        {
            cts.Cancel();
            // Waiting for the run after cancelling means it has ended before the manager and cloud
            // service it uses are disposed.
            run.GetAwaiter().GetResult();
            manager.Dispose();
            cloud.Dispose();
        }

        /// <summary>
        /// Builds the schema with the same metadata loader and the non-public
        /// AppConfigSchemaLoader.CreateSchema, reached by reflection. It writes the cache entry
        /// with the assembly MVID as Id, appConfig as factory, the .config's UTC write time in "u"
        /// format as fingerprint, and the schema as data.
        /// </summary>
        private void SeedSchemaCache()
        {
            var section = typeof(SampleSettings).FullName;
            var metadata = (AppConfigSettingsMetadata)new SettingsMetadataLoader().LoadInfo(SettingsMetadataLoader.Context.GetSerializedContext(section, plugin.FilePath));
            var schema = (JsonSchema)typeof(SettingsMetadataLoader).Assembly.GetType(typeof(SettingsMetadataLoader).Namespace + ".AppConfigSchemaLoader")
                .GetMethod("CreateSchema", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { section, metadata.Settings });
            Directory.CreateDirectory(Path.Combine(work, "schema-cache"));
            File.WriteAllText(Path.Combine(work, "schema-cache", $"cache-{plugin.ModuleId:D12}.json"), new JObject
            {
                ["Id"] = plugin.GetMVID(),
                ["Factory"] = "appConfig",
                ["Fingerprint"] = File.GetLastWriteTimeUtc(plugin.FilePath + ".config").ToString("u"),
                ["Data"] = new JObject { ["Schema"] = JToken.FromObject(schema) },
            }.ToString());
        }

        /// <summary>
        /// Polls every 50 ms and fails through Assert once 30 seconds have passed without the
        /// condition holding.
        /// </summary>
        private static void Wait(Func<bool> condition)
        {
            var stop = DateTime.UtcNow.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < stop, "no answer in time");
                Thread.Sleep(50);
            }
        }
    }
}
