/*
 * Decorates another loyalty system so that scanned values are decoded before check-in, while all
 * other calls are forwarded unchanged. An external assembly loaded at run time through reflection
 * does the decoding. The nested Assembly class finds it in the plugin's data storage directory,
 * creates its encoder and caches the decode method. DecodeValue returns a status and a value, and
 * only the SUCCESS status lets check-in go on with the decoded value.
 */
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Security;
using System.Reflection;
using Waiter.Shared.Dto;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Application.LoyaltySystems
{
    public class TrustedGuestLoyaltySystem : ILoyaltySystem
    {
        private readonly ILoyaltySystem _nextLoyaltySystem;
        private readonly IAssembly _assembly;
        private readonly ILogger<TrustedGuestLoyaltySystem> _logger = LogHost.GetLogger<TrustedGuestLoyaltySystem>();

        public TrustedGuestLoyaltySystem(ILoyaltySystem nextLoyaltySystem, IAssembly assembly)
        {
            _nextLoyaltySystem = nextLoyaltySystem;
            _assembly = assembly;
        }

        public Task Checkin(Guid orderId, string scannedValue, ICredentials credentials)
        {
            var (decodeStatus, decodeValue) = _assembly.DecodeValue(scannedValue);

            if (decodeStatus != Assembly.DecodeStatus.SUCCESS)
            {
                _logger.LogWarning(decodeValue);
                // On failure the returned value becomes the exception message, with a fixed text
                // used when it is null; the inner system is never called.
                throw new Exception(decodeValue ?? "DecodeGuestDllErrorDecodeGuestDllError");
            }

            _logger.LogInformation("Decoded value: {value}", decodeValue);
            return _nextLoyaltySystem.Checkin(orderId, decodeValue!, credentials);
        }

        public Task<WaiterLoyaltyResult> GetLoyalty(Guid orderId) =>
            _nextLoyaltySystem.GetLoyalty(orderId);

        public Task Uncheckin(Guid orderId, ICredentials credentials) =>
            _nextLoyaltySystem.Uncheckin(orderId, credentials);

        public Task<PaymentLimitsResponseDto> GetPaymentLimits(Guid orderId) =>
            _nextLoyaltySystem.GetPaymentLimits(orderId);

        public Task<LoyaltyResult?> GetLoyaltyForOrder(Guid orderId) => _nextLoyaltySystem.GetLoyaltyForOrder(orderId);

        [Infrastructure.DependencyInjection.Singletone(typeof(IAssembly))]
        public class Assembly : IAssembly
        {
            public class AssemblyInitializationException : Exception
            {
                public AssemblyInitializationException(string message) : base(message)
                {
                }
            }

            public enum DecodeStatus
            {
                INVALID_INVALID,
                CODE_EXPIRED,
                INCORRECT_TIME,
                SUCCESS
            }

            private MethodInfo? _method;
            private object? _trustedGuestDll;

            private bool IsInitialized => _method is not null;

            public bool TryInitialize()
            {
                // Initialization is cached: once the method is found, later calls return true
                // without touching the file system.
                if (IsInitialized) return true;

                var path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "TrustedGuest.dll");
                // A missing file is not an error: the method returns false, and a later call can
                // try again.
                if (File.Exists(path))
                {
                    var assembly = System.Reflection.Assembly.LoadFrom(path);
                    var type = assembly.GetType("TrustedGuest.StringEncoder");
                    // The encoder is constructed with the plugin's configs directory path as its
                    // only argument.
                    _trustedGuestDll = Activator.CreateInstance(type!, PluginContext.Integration.GetConfigsDirectoryPath());
                    _method = type!.GetMethod("DecodeValue");
                    if (_method == null)
                    {
                        throw new AssemblyInitializationException("Assembly does not contain 'DecodeValue' method.");
                    }
                }

                return IsInitialized;
            }

            public (DecodeStatus status, string? value) DecodeValue(string encodedValue)
            {
                if (!IsInitialized)
                {
                    throw new AssemblyInitializationException("Assembly not initialized.");
                }

                // The method must return a Tuple of two strings, status name first and value
                // second; any other shape makes the cast throw.
                var (decodeStatus, decodeValue) = ((Tuple<string, string>)_method!.Invoke(_trustedGuestDll, new object[] { encodedValue })!);
                // The status text must match a DecodeStatus name exactly, since Enum.Parse is
                // called without ignoring case; an unknown name throws.
                return ((DecodeStatus)Enum.Parse(typeof(DecodeStatus), decodeStatus), decodeValue);
            }
        }

        public interface IAssembly
        {
            bool TryInitialize();
            (Assembly.DecodeStatus status, string? value) DecodeValue(string encodedValue);
        }
    }
}
