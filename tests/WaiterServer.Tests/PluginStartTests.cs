/*
 * Checks that starting and disposing the plug-in in an in-memory host leaves a valid JSON config:
 * defaults when none exists, missing keys added to a partial file, and a corrupt file moved aside.
 * Each test writes its input, then calls StartAndStop and inspects the parsed result.
 */
using System;
using System.IO;
using System.Linq;
using Brarovo.Front.Api.Host;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WaiterServer.Tests
{
    /// <summary>The plug-in started by the in-memory front as the front does it, and its config file.</summary>
    public class PluginStartTests : IDisposable
    {
        /// <summary>
        /// Unique per test instance, as xUnit creates one for each test, so config files never
        /// carry over between tests.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "ws-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string _configs;

        public PluginStartTests()
        {
            var host = InMemoryHost.Install(rootDirectory: _root);
            host.Integration.PluginName = "WaiterServer";
            _configs = host.Integration.GetConfigsDirectoryPath();
        }

        /// <summary>
        /// The recursive delete removes the host root and every config written under it.
        /// </summary>
        public void Dispose() => Directory.Delete(_root, true);

        private string ConfigFile => Path.Combine(_configs, "WaiterServerConfig.json");

        private JObject StartAndStop()
        {
            // SafeServices must be set while the plug-in lives and cleared once it is disposed;
            // the file is read only after disposal.
            using (new WaiterServerPlugin())
                Assert.NotNull(Program.SafeServices);
            Assert.Null(Program.SafeServices);
            return JObject.Parse(File.ReadAllText(ConfigFile));
        }

        [Fact]
        public void Starts_and_stops_writing_default_config_when_missing()
        {
            var config = StartAndStop();

            Assert.Equal(8105, (int)config["Qr"]["Port"]);
        }

        [Fact]
        public void Resaves_present_config_with_missing_keys_keeping_values()
        {
            File.WriteAllText(ConfigFile, "{ \"DefaultDishArticul\": \"101\" }");

            var config = StartAndStop();

            Assert.Equal("101", (string)config["DefaultDishArticul"]);
            Assert.NotNull(config["Qr"]);
        }

        [Fact]
        public void Moves_corrupt_config_aside_and_writes_defaults()
        {
            File.WriteAllText(ConfigFile, "{ not json");

            var config = StartAndStop();

            // Single fails unless exactly one renamed copy exists.
            var corrupted = Directory.GetFiles(_configs, "WaiterServerConfig-corrupted-*.json").Single();
            Assert.Equal("{ not json", File.ReadAllText(corrupted));
            Assert.Equal(8105, (int)config["Qr"]["Port"]);
        }
    }
}
