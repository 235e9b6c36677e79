/*
 * Holds one process-wide context built from a dependency-injection provider and gives static
 * access to the database and Sentry services it resolves. Initialize must run before any static
 * accessor is used; a second call throws until Uninitialize clears the instance. Each service is
 * looked up from the provider on first access and then cached for that context.
 */
using System;
using System.Threading;
using JetBrains.Annotations;
using Microsoft.Extensions.DependencyInjection;
using Service.Sdk.Interface;

namespace Service.Sdk
{
    public sealed class ModuleContext
    {
        private readonly IServiceProvider services;

        private readonly Lazy<IDatabaseService> database;
        private readonly Lazy<ISentryService> sentryService;

        private static ModuleContext instance;

        private ModuleContext(IServiceProvider services)
        {
            this.services = services ?? throw new ArgumentNullException(nameof(services));

            database = CreateLazyFor<IDatabaseService>();
            sentryService = CreateLazyFor<ISentryService>();
        }

        private Lazy<T> CreateLazyFor<T>() where T : class
        {
            return new Lazy<T>(() => (T)services.GetService(typeof(T)), LazyThreadSafetyMode.None);
        }

        [PublicAPI]
        public static void Initialize(IServiceProvider services)
        {
            var context = new ModuleContext(services);

            // The swap succeeds only while no instance is stored; the new context is built first,
            // so a null provider throws ArgumentNullException even when a context already exists.
            if (Interlocked.CompareExchange(ref instance, context, null) != null)
            {
                throw new InvalidOperationException("ModuleContext is already initialized.");
            }
        }

        [PublicAPI]
        public static void Uninitialize()
        {
            instance = null;
        }

        [PublicAPI]
        internal static IDatabaseService Database => Instance.database.Value;

        [PublicAPI]
        public static ISentryService SentryService => Instance.sentryService.Value;

        private static ModuleContext Instance => instance ?? throw new InvalidOperationException("ModuleContext is not initialized.");
    }
}
