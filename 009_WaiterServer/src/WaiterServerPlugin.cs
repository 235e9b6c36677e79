/*
 * Ties the plug-in's lifetime to the host: construction starts it synchronously, and Dispose stops
 * it once, clearing the field so later calls return at once.
 */
using System;
using Microsoft.Extensions.Hosting;
using Brarovo.Front.Api;
using WaiterServer.Infrastructure;

namespace WaiterServer
{
    /// <summary>
    /// The class the front creates: the constructor starts the plug-in's host, Dispose stops it.
    /// </summary>
    public sealed class WaiterServerPlugin : IFrontPlugin, IDisposable
    {
        private IHost _host;

        public WaiterServerPlugin()
        {
            PluginContext.Log.Info($"{PluginInfo.PluginName} {PluginInfo.Version} starting");
            // If Start throws, it has already stopped the host, and the exception leaves the
            // constructor with _host unset.
            _host = Program.Start();
            PluginContext.Log.Info($"{PluginInfo.PluginName} started");
        }

        public void Dispose()
        {
            if (_host == null)
                return;
            PluginContext.Log.Info($"{PluginInfo.PluginName} stopping");
            Program.Stop(_host);
            _host = null;
            PluginContext.Log.Info($"{PluginInfo.PluginName} stopped");
        }
    }
}
