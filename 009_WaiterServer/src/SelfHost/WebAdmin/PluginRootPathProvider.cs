/*
 * Points Nancy's root path, used to locate views and static content, at the plugin's directory.
 */
using Nancy;
using WaiterServer.Infrastructure;

namespace WaiterServer.SelfHost.WebAdmin
{
    public class PluginRootPathProvider : IRootPathProvider
    {
        public string GetRootPath()
        {
            return PluginInfo.Directory;
        }
    }
}
