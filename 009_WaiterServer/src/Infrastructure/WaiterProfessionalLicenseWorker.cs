/*
 * Tries once, at host start, to acquire the waiter professional license for the host terminal's
 * id.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Brarovo.Front.Api;
using WaiterServer.Application.Licensing.WaiterProfessionalLicensing;

namespace WaiterServer.Infrastructure
{
    public partial class WaiterProfessionalLicenseWorker : IHostedService
    {
        private readonly IWaiterProfessionalLicenseService waiterProfessionalLicenseService;

        public WaiterProfessionalLicenseWorker(IOperationService operationService,
            IWaiterProfessionalLicenseService waiterProfessionalLicenseService)
        {
            this.operationService = operationService;
            this.waiterProfessionalLicenseService = waiterProfessionalLicenseService;
        }

        /// <summary>
        /// The result of TryAcquireLicense is not used, and StopAsync does nothing, so nothing here
        /// retries or releases the license.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            waiterProfessionalLicenseService.TryAcquireLicense(operationService.GetHostTerminal().Id);
            return Task.CompletedTask;
        }
        
        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
