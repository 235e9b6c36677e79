/*
 * Hands out one FrontLogger per category name and reuses the cached instance when the same name is
 * asked for again. Each logger gets its own scope provider, and Dispose only empties the cache.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace WaiterServer.Infrastructure.Logging
{
    /// <inheritdoc />
    public class FrontLoggerProvider : ILoggerProvider
    {
        private readonly ConcurrentDictionary<string, FrontLogger> _loggers =
            new ConcurrentDictionary<string, FrontLogger>();

        /// <inheritdoc />
        public ILogger CreateLogger(string categoryName) => _loggers.GetOrAdd(categoryName, name => new FrontLogger(name));

        /// <inheritdoc cref="CreateLogger"/>
        public void Dispose() => _loggers.Clear();
    }
}
