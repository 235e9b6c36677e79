using System;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;

namespace WaiterServer.Infrastructure.Logging
{
    public partial class FrontLogger
    {
        /// <summary>The front's log writer for the level.</summary>
        private static Action<string> GetLogLevelLogger(LogLevel logLevel) => logLevel switch
        {
            LogLevel.Trace or LogLevel.Debug => PluginContext.Log.Debug,
            LogLevel.Information => PluginContext.Log.Info,
            LogLevel.Warning => PluginContext.Log.Warn,
            LogLevel.Error or LogLevel.Critical => PluginContext.Log.Error,
            _ => _ => { }
        };
    }
}
