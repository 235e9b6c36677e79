/*
 * Handles fiscal cheque printing in two steps. The base class first asks preview features whether
 * an order needs a fiscal cheque and only then calls an overridable hook, which by default prints
 * as the given user. The DI registration builds a cashier-based or waiter-based implementation
 * from the configured fiscalization method each time the service is resolved.
 */
namespace WaiterServer.Application.FiscalCheque
{
    using System;
    using Cashier;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Options;
    using PreviewFeatures;
    using WaiterServer.Infrastructure.ConfigJson;

    public interface IFiscalChequeService
    {
        void TryPrintFiscalChequeIfNeeded(Guid orderId, Guid userId);
    }

    public abstract class FiscalChequeService : IFiscalChequeService
    {
        private IPreviewFeatures _previewFeatures;

        /// <summary>
        /// Each subclass supplies its own logger, so the "not required" message is logged under
        /// that subclass's category.
        /// </summary>
        protected abstract ILogger Logger { get; }

        protected FiscalChequeService(IPreviewFeatures previewFeatures)
        {
            _previewFeatures = previewFeatures;
        }

        public void TryPrintFiscalChequeIfNeeded(Guid orderId, Guid userId)
        {
            EnsureFiscalChequeRequiredForOrder(orderId, () => OnFiscalChequeRequiredForOrder(orderId, userId));
        }

        private void EnsureFiscalChequeRequiredForOrder(Guid orderId, Action onRequired)
        {
            // Only a false answer skips printing; any other answer runs the hook.
            if (_previewFeatures.FiscalChequeRequired(orderId) == false)
            {
                Logger.LogInformation("Fiscal cheque is not required for order {OrderId}", orderId);
                return;
            }
            onRequired.Invoke();
        }

        /// <summary>
        /// Subclasses override this to change whose id the cheque is printed under.
        /// </summary>
        protected virtual void OnFiscalChequeRequiredForOrder(Guid orderId, Guid userId)
        {
            _previewFeatures.TryPrintFiscalChequeIfNeeded(orderId, userId);
        }
    }

    public static class FiscalChequeServiceProvider
    {
        public static IServiceCollection AddFiscalCheque(this IServiceCollection services)
        {
            // Registered as transient, so the factory runs on every resolve and reads the config's
            // current value; a change of method takes effect at the next resolution.
            return services.AddTransient<IFiscalChequeService>(GetFiscalChequeService);
        }

        private static IFiscalChequeService GetFiscalChequeService(IServiceProvider provider)
        {
            var baseConfigMonitor = provider.GetRequiredService<IOptionsMonitor<WaiterServerConfig>>();
            var previewFeatures = provider.GetRequiredService<IPreviewFeatures>();
            var cashierService = provider.GetRequiredService<ICashierService>();

            switch (baseConfigMonitor.CurrentValue.PrintFiscalChequeBy)
            {
                case FiscalizationMethod.ByCashier:
                    return new CashierFiscalChequeService(cashierService, previewFeatures);
                case FiscalizationMethod.ByWaiter:
                // Any value other than ByCashier falls back to waiter mode.
                default:
                    // Each waiter-mode resolution releases the shared cashier reservation and its
                    // licensing slot, so no slot stays held while waiters print for themselves.
                    cashierService.ReleaseCashier();
                    return new WaiterFiscalChequeService(previewFeatures);
            }
        }
    }
}
