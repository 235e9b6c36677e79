// Runs ConfigManager.ConfigurePluginsAsync for the plug-ins the host stand-in lists, against the cloud
// settings service stand-in: this example deploys itself as a plug-in (its SampleSettings and its
// .config), and each plug-in assembly named on the command line with the files beside it.
using System.Configuration;
using System.Diagnostics;
using System.Reflection;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Host;
using Brarovo.Front.Api.Updater;
using Brarovo.Front.ConfigManagement;
using Brarovo.Front.ConfigManagement.ConfigurationFormat.AppConfig;
using CloudSettings;
using Newtonsoft.Json.Linq;
using NJsonSchema;

namespace ConfigManagementExample
{
    /// <summary>The settings of this example when it is deployed as a plug-in.</summary>
    [PluginLicenseModuleId(SampleModuleId)]
    public sealed class SampleSettings : ApplicationSettingsBase
    {
        /// <summary>
        /// The module id the attribute gives this plug-in. Main finds the deployed plug-in by it,
        /// and its cloud entry is keyed by it.
        /// </summary>
        public const int SampleModuleId = 5005;

        /// <summary>
        /// Values come from these defaults unless the deployed .config overrides them. The cloud
        /// pushes in Main rewrite Greeting and RetryCount in the config copy.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("Welcome")]
        public string Greeting => (string)this[nameof(Greeting)];

        [ApplicationScopedSetting, DefaultSettingValue("3")]
        public int RetryCount => (int)this[nameof(RetryCount)];
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            var work = Path.Combine(Path.GetTempPath(), "config-management-example");
            // Starting from an empty folder matters because File.Copy in Deploy does not overwrite
            // existing files.
            if (Directory.Exists(work)) Directory.Delete(work, true);
            InMemoryHost.Install(rootDirectory: Path.Combine(work, "FrontData"));
            Trace.Listeners.Add(new ConsoleTraceListener { Filter = new EventTypeFilter(SourceLevels.Warning) });
            // Set before any Deploy call, since Deploy builds its target folders from
            // PluginsFolderPath.
            PluginManagementService.PluginsFolderPath = Path.Combine(work, "Plugins");
            PluginManagementService.ConfigsFolderPath = Path.Combine(work, "PluginConfigs");
            foreach (var assembly in new[] { typeof(Program).Assembly.Location }.Concat(args))
                Deploy(assembly);
            foreach (var p in PluginManagementService.GetPlugins())
                Console.WriteLine($"Deployed: {p.DisplayName} {p.Version}, module {p.ModuleId}");
            // First throws if no deployed plug-in carries the sample module id.
            var plugin = PluginManagementService.GetPlugins().First(p => p.ModuleId == SampleSettings.SampleModuleId);
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                SeedSchemaCache(work, plugin);

            using var cloud = new CloudSettingsService();
            using var manager = new ConfigManager(work);
            using var cts = new CancellationTokenSource();
            // Runs in the background until cts is cancelled, and each state change is printed
            // through Progress.
            var run = manager.ConfigurePluginsAsync(new Progress<(PluginConfigurationState, PluginDeploymentInfo)>(
                r => Console.WriteLine($"State of {r.Item2.DisplayName}: {r.Item1}")), cts.Token);

            // The first wait ends once the configuration run has uploaded this plug-in's local
            // settings to the cloud.
            Wait(() => cloud.Get(plugin.ModuleId)?.Settings != null);
            var entry = cloud.Get(plugin.ModuleId);
            Console.WriteLine($"schema-cache: {string.Join(", ", Directory.GetFiles(Path.Combine(work, "schema-cache")).Select(Path.GetFileName))}");
            Console.WriteLine($"Cloud holds schema {entry.SchemaHash} of {entry.PluginName} {entry.Version}: properties {string.Join(", ", ((JObject)entry.Schema["properties"]).Properties().Select(p => p.Name))}");
            Console.WriteLine($"Cloud holds the local settings: {entry.Settings.ToString(Newtonsoft.Json.Formatting.None)}");

            cloud.Push(plugin.ModuleId, new JObject { ["Greeting"] = "Pushed from the cloud", ["RetryCount"] = 5 });
            // A push the manager applies reaches SuccessPendingRestart and is written into the
            // config copy under ConfigsFolderPath, named after the plug-in file plus .config.
            Wait(() => cloud.Get(plugin.ModuleId).State == nameof(PluginConfigurationState.SuccessPendingRestart));
            var copy = Path.Combine(plugin.ConfigsFolderPath, Path.GetFileName(plugin.FilePath) + ".config");
            Console.WriteLine($"Pushed settings written into {copy}:{Environment.NewLine}{File.ReadAllText(copy)}");

            Thread.Sleep(1100); // the fingerprint is the file's write time, to the second
            File.WriteAllText(copy, File.ReadAllText(copy).Replace("Pushed from the cloud", "Edited by hand"));
            cloud.Push(plugin.ModuleId, new JObject { ["Greeting"] = "Pushed again", ["RetryCount"] = 6 });
            // After the hand edit, the next push ends in the Error state and the copy keeps the
            // edited text.
            Wait(() => cloud.Get(plugin.ModuleId).State == nameof(PluginConfigurationState.Error));
            Console.WriteLine($"Hand-edited file reported as a conflict: {cloud.Get(plugin.ModuleId).StateDetails.ToString(Newtonsoft.Json.Formatting.None)}");
            Console.WriteLine($"Config copy keeps the hand edit: {File.ReadAllText(copy).Contains("Edited by hand")}");

            cts.Cancel();
            // Waits for the background run to end after cancellation; a fault in that run is
            // rethrown here.
            run.GetAwaiter().GetResult();
            return 0;
        }

        private static void Deploy(string assembly)
        {
            // Each assembly gets a folder named after its file without the extension, so Foo.dll
            // goes to Plugins/Foo. That folder receives every top-level file of the assembly's own
            // directory.
            var dir = Directory.CreateDirectory(Path.Combine(PluginManagementService.PluginsFolderPath, Path.GetFileNameWithoutExtension(assembly))).FullName;
            foreach (var file in Directory.GetFiles(Path.GetDirectoryName(Path.GetFullPath(assembly))))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        }

        /// <summary>
        /// The schema step runs MetadataLoader in the 006 sandbox, whose parent side needs
        /// WindowsIdentity.User (Mono lacks it). Here the loader runs in this process, the schema is made
        /// by AppConfigSchemaLoader's own CreateSchema, and the entry is written to schema-cache as
        /// ConfigProviderCache writes it, so ConfigManager takes the schema from its cache.
        /// </summary>
        private static void SeedSchemaCache(string work, PluginDeploymentInfo plugin)
        {
            var section = typeof(SampleSettings).FullName;
            // The section is the settings class's full type name, and the same name is passed to
            // CreateSchema.
            var metadata = (AppConfigSettingsMetadata)new MetadataLoader().LoadInfo(MetadataLoader.Context.GetSerializedContext(section, plugin.FilePath));
            // CreateSchema is non-public, so it is reached by reflection. If the type or the
            // method is not found, the chained call throws.
            var schema = (JsonSchema)typeof(MetadataLoader).Assembly.GetType(typeof(MetadataLoader).Namespace + ".AppConfigSchemaLoader")
                .GetMethod("CreateSchema", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { section, metadata.Settings });
            // The Fingerprint is the UTC write time of the .config beside the plug-in, in the "u"
            // format, which keeps whole seconds only.
            var entry = new JObject
            {
                ["Id"] = plugin.GetMVID(),
                ["Factory"] = "appConfig",
                ["Fingerprint"] = File.GetLastWriteTimeUtc(plugin.FilePath + ".config").ToString("u"),
                ["Data"] = new JObject { ["Schema"] = JToken.FromObject(schema) },
            };
            Directory.CreateDirectory(Path.Combine(work, "schema-cache"));
            // The module id is padded to twelve digits, so 5005 gives cache-000000005005.json.
            File.WriteAllText(Path.Combine(work, "schema-cache", $"cache-{plugin.ModuleId:D12}.json"), entry.ToString());
        }

        private static void Wait(Func<bool> condition)
        {
            // Polls every 100 ms for up to 30 seconds, about 300 checks. The condition is tested
            // before the deadline, so a condition that turns true late still passes.
            var stop = DateTime.UtcNow.AddSeconds(30);
            while (!condition())
            {
                if (DateTime.UtcNow > stop) throw new TimeoutException("The cloud settings service got no answer");
                Thread.Sleep(100);
            }
        }
    }
}
