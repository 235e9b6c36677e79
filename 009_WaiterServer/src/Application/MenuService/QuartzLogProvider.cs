/*
 * Routes Quartz's internal logging into the application logger, passing on only messages above
 * Info level and ignoring Quartz's context scopes.
 */
using Microsoft.Extensions.Logging;
using Quartz.Logging;
using System;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Application.MenuService
{
    public partial class QuartzLogProvider : ILogProvider
    {
        private readonly ILogger<QuartzLogProvider> _logger = LogHost.GetLogger<QuartzLogProvider>();

        public Logger GetLogger(string name)
        {
            return (level, func, exception, parameters) =>
            {
                // Only levels above Info are forwarded, and only when a message factory is given.
                // The delegate returns true in every case, so Quartz treats each level as enabled.
                if (level > Quartz.Logging.LogLevel.Info && func != null)
                {
                    GetLogMethod(level)(func(), parameters);
                }
                return true;
            };
        }

        private delegate void Log(string template, params object[] data);

        public IDisposable OpenMappedContext(string key, object value, bool destructure = false)
        {
            // Returning null gives Quartz no scope to dispose, so mapped and nested contexts add
            // nothing to log output.
            return null;
        }

        public IDisposable OpenNestedContext(string message)
        {
            return null;
        }
    }
}
