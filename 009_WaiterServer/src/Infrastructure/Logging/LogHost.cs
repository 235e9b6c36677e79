using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace WaiterServer.Infrastructure.Logging
{
    /// <summary>
    /// Хоста для логгера
    /// </summary>
    public static class LogHost
    {
        /// <summary>
        /// Сервис провайдер для логгера
        /// </summary>
        public static IServiceProvider Services { get; set; }

        /// <summary>
        /// Получить логгер через хост
        /// </summary>
        public static ILogger<T> GetLogger<T>() =>
            Services?.GetRequiredService<ILogger<T>>() ?? new NullLogger<T>();
    }
}
