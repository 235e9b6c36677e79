/*
 * Checks that the plug-in refuses to start when its .config lacks the IsCertificatePlugin key. The
 * test config is copied without that key into a temp file, and a new AppDomain is created with it,
 * since a domain's configuration file is set when the domain is made. Starter runs inside that
 * domain through a by-reference proxy. It returns the exception's type name as a plain string, so
 * only a string crosses the domain boundary.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Brarovo.Front.Api.Host;
using Xunit;

namespace Brarovo.Front.Api.Fenvera.Tests
{
    public class PluginStartTests
    {
        /// <summary>Starts the plug-in in an application domain of its own whose .config lacks a key.</summary>
        public sealed class Starter : MarshalByRefObject
        {
            public string Start()
            {
                InMemoryHost.Install();
                try
                {
                    new Plugin().Dispose();
                    return "started";
                }
                catch (Exception e)
                {
                    return e.GetType().Name;
                }
            }
        }

        [Fact]
        public void MissingRequiredKeyStopsTheStart()
        {
            var config = XDocument.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            // Single throws if the key is absent or repeated in the source config, which stops the
            // test before any domain is made.
            config.Root.Element("appSettings").Elements("add").Single(e => (string)e.Attribute("key") == "IsCertificatePlugin").Remove();
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".config");
            config.Save(path);
            var domain = AppDomain.CreateDomain("missing-key", null, new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationFile = path
            });
            try
            {
                var starter = (Starter)domain.CreateInstanceAndUnwrap(typeof(Starter).Assembly.FullName, typeof(Starter).FullName);
                // bool.Parse(null) throws and the constructor rethrows it after logging.
                Assert.Equal(nameof(ArgumentNullException), starter.Start());
            }
            finally
            {
                // The domain is unloaded and the temp config deleted even when the assertion
                // fails.
                AppDomain.Unload(domain);
                File.Delete(path);
            }
        }
    }
}
