/*
 * Routes Microsoft.Extensions.Logging calls into the host's PluginContext.Log. Code written
 * against ILogger, such as the REST client, the binding client and the menu initializer that
 * receive StaticLogger.Logger, therefore ends up in the plugin log. Scopes are accepted but
 * ignored.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Brarovo.Front.Api.Fenvera
{
    class Logger : ILogger
    {
        public IDisposable BeginScope<TState>(TState state)
        {
            return NullScope.Instance;
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            // Every level except None counts as enabled, so filtering by level is left to the host
            // log.
            return logLevel != LogLevel.None;
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            if (formatter == null)
            {
                throw new ArgumentNullException(nameof(formatter));
            }
            var message = formatter(state, exception);
            // A blank message with no exception is dropped, but a blank message that has an
            // exception is still written.
            if (string.IsNullOrWhiteSpace(message) && exception == null) return;

            // Nonzero event ids become a prefix; for example, id 42 with "Saved" gives "[42]
            // Saved".
            if (eventId.Id != 0) message = $"[{eventId.Id}] {message}";
            switch (logLevel)
            {
                case LogLevel.Trace:
                case LogLevel.Debug:
                case LogLevel.Information:
                    // Trace and Debug are written as Info. Info and Warn are only called with a
                    // string here, so the exception is appended as text on a new line.
                    if (exception == null) PluginContext.Log.Info(message); else PluginContext.Log.Info($"{message}{Environment.NewLine}{exception}");
                    break;
                case LogLevel.Warning:
                    if (exception == null) PluginContext.Log.Warn(message); else PluginContext.Log.Warn($"{message}{Environment.NewLine}{exception}");
                    break;
                case LogLevel.Error:
                case LogLevel.Critical:
                    // Error and Critical pass the exception as a separate argument instead of
                    // appending it.
                    if (exception == null) PluginContext.Log.Error(message); else PluginContext.Log.Error(message, exception);
                    break;
            }
        }

        /// <summary>
        /// One shared do-nothing disposable is returned for every scope.
        /// </summary>
        private sealed class NullScope : IDisposable
        {
            public static readonly NullScope Instance = new NullScope();
            public void Dispose() { }
        }
    }
}
