/*
 * Loads an assembly file from the integration data storage directory at run time and invokes one
 * of its methods through reflection to decode scanned values. Initialization is lazy and is
 * retried on each TryInitialize until the method is resolved, after which it stays set.
 * DecodeValue works only after TryInitialize has returned true.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Extensions.Logging;
using WaiterServer.Infrastructure.Logging;
using static Brarovo.Front.Api.PluginContext;

namespace WaiterServer.Application.LoyaltySystems.TrustedGuest
{
    [Singleton(typeof(ITrustedGuestAssembly))]
    public class TrustedGuestAssembly : ITrustedGuestAssembly
    {
        private const string _fileName = "TrustedGuest.dll";
        private const string _className = "TrustedGuest.StringEncoder";
        private const string _methodName = "DecodeValue";

        private readonly ILogger<TrustedGuestAssembly> _logger = LogHost.GetLogger<TrustedGuestAssembly>();

        private MethodInfo? _method;
        private Object? _trustedGuestDllClass;

        /// <summary>
        /// Initialization counts as done only once the method is resolved, which is the last step
        /// of Initialize.
        /// </summary>
        private bool IsInitialized => _method != null;

        /// <summary>
        /// Returns false without error while the file is absent, so each later call checks again. A
        /// load failure or a missing class or method throws out of here instead.
        /// </summary>
        public bool TryInitialize()
        {
            if (IsInitialized)
                return true;

            var trustedGuestPath = Path.Combine(Integration.GetDataStorageDirectoryPath(), _fileName);
            if (File.Exists(trustedGuestPath))
                Initialize(trustedGuestPath);

            return IsInitialized;
        }

        /// <summary>
        /// The class is instantiated with the configs directory path before the method is looked
        /// up. If the method is missing, an instance has already been created but _method stays
        /// null and IsInitialized stays false.
        /// </summary>
        private void Initialize(string trustedGuestPath)
        {
            var assembly = Assembly.LoadFrom(trustedGuestPath);
            _logger.LogInformation("Successfully loaded TrustedGuest assembly from {AssemblyPath}", trustedGuestPath);

            var classType = assembly.GetType(_className) ??
                throw new AssemblyInitializationException($"Assembly does not contain '{_className}' class");
            _trustedGuestDllClass = Activator.CreateInstance(classType, new object[] { Integration.GetConfigsDirectoryPath() });

            _method = classType.GetMethod(_methodName) ??
                throw new AssemblyInitializationException($"Assembly does not contain '{_methodName}' method.");

            _logger.LogInformation($"Successfully initialized TrustedGuestLoyaltySystem");
        }

        /// <summary>
        /// The invoked method must return a Tuple of a status name and a value. The name is parsed
        /// into the enum, and Enum.Parse throws for a name the enum lacks.
        /// </summary>
        public (TrustedGuestAssemblyDecodeStatus status, string? decodedValue) DecodeValue(string encodedValue)
        {
            if (!IsInitialized)
                throw new AssemblyInitializationException("Assembly not initialized.");

            var invokeResult = (Tuple<string, string?>?)(_method ?? throw new InvalidOperationException()).Invoke(_trustedGuestDllClass, new object[] {encodedValue});
            unchecked
            {
                return ((TrustedGuestAssemblyDecodeStatus)Enum.Parse(typeof(TrustedGuestAssemblyDecodeStatus), invokeResult.Item1), invokeResult.Item2);
            }
        }

        private class AssemblyInitializationException : Exception
        {
            public AssemblyInitializationException(string message) : base(message) { }
        }
    }
}
