using System;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Exceptions;
using WaiterServer.Infrastructure;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Application.Licensing.WaiterProfessionalLicensing
{
    /// <summary>
    /// The terminal's "Waiter Professional" licence (food pairings, out-of-stock editing from the app).
    /// </summary>
    public interface IWaiterProfessionalLicenseService
    {
        /// <summary>Takes the licence slot for the terminal; false when the front refuses it.</summary>
        bool TryAcquireLicense(Guid terminalId);
        bool HasLicense();
    }

    /// <summary>Holds the front's licence slot of the Waiter Professional module for the plug-in's life.</summary>
    [Singleton(typeof(IWaiterProfessionalLicenseService))]
    public class WaiterProfessionalLicenseService : IWaiterProfessionalLicenseService, IDisposable
    {
        private readonly ILicensingService _licensing;
        private readonly ILogger<WaiterProfessionalLicenseService> _logger;
        private IDisposable _slot;

        public WaiterProfessionalLicenseService(ILicensingService licensing)
        {
            _licensing = licensing;
            _logger = LogHost.GetLogger<WaiterProfessionalLicenseService>();
        }

        public bool TryAcquireLicense(Guid terminalId)
        {
            try
            {
                _slot ??= _licensing.AcquireSlot(Constants.WaiterProfessionalSlotModuleId, terminalId);
                _logger.LogInformation("Waiter Professional licence acquired.");
                return true;
            }
            catch (InsufficientLicenseException e)
            {
                _logger.LogWarning("Waiter Professional licence is not available: {Message}", e.Message);
                return false;
            }
        }

        public bool HasLicense() => _slot != null;

        public void Dispose() => _slot?.Dispose();
    }
}
