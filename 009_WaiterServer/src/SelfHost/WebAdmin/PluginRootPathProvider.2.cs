/*
 * Nancy root path provider that points Nancy at the plugin's directory.
 */
using Nancy;
using Nancy.Bootstrapper;

namespace WaiterServer.SelfHost.WebAdmin
{
    public class PluginRootPathProvider : IRootPathProvider
    {
        public string GetRootPath()
        {
            return Infrastructure.PluginInfo.Directory;
        }
    }
}
