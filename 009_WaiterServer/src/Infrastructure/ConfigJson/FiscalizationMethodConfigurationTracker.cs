/*
 * Keeps the cashier reservation in step with the fiscalization method each time the configuration
 * is reloaded. MediatR hands the reloaded configuration to this handler, which calls the cashier
 * service synchronously and returns an already completed task.
 */
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using WaiterServer.Application.FiscalCheque.Cashier;

namespace WaiterServer.Infrastructure.ConfigJson
{
    public class FiscalizationMethodConfigurationTracker : INotificationHandler<ConfigurationReloadedNotification>
    {
        #region Fields

        private readonly ICashierService _cashierService;

        #endregion

        #region .ctor

        public FiscalizationMethodConfigurationTracker(ICashierService cashierService)
        {
            _cashierService = cashierService;
        }

        #endregion

        #region INotificationHandler<ConfigurationReloadedNotification>

        public Task Handle(ConfigurationReloadedNotification notification, CancellationToken cancellationToken)
        {
            // Only ByWaiter releases the cashier. Every other FiscalizationMethod value takes the
            // reserve attempt, whose outcome is not checked here.
            if (notification.Configuration.PrintFiscalChequeBy == FiscalizationMethod.ByWaiter)
            {
                _cashierService.ReleaseCashier();
            }
            else
            {
                _cashierService.TryReserveCashier();
            }

            return Task.CompletedTask;
        }

        #endregion
    }
}
