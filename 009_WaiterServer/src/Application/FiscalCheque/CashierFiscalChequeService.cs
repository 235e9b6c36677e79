/*
 * Cashier-mode fiscal cheque service: once the base class confirms that an order needs a cheque,
 * it prints it on behalf of the reserved cashier instead of the requesting user.
 */
namespace WaiterServer.Application.FiscalCheque
{
    using System;
    using Cashier;
    using Microsoft.Extensions.Logging;
    using PreviewFeatures;
    using WaiterServer.Infrastructure.Logging;

    public class CashierFiscalChequeService : FiscalChequeService
    {
        private ICashierService _cashierService;
        private readonly IPreviewFeatures _previewFeatures;

        public CashierFiscalChequeService(ICashierService cashierService, IPreviewFeatures previewFeatures)
            : base(previewFeatures)
        {
            _cashierService = cashierService;
            _previewFeatures = previewFeatures;
        }

        protected override ILogger Logger => LogHost.GetLogger<CashierFiscalChequeService>();

        protected override void OnFiscalChequeRequiredForOrder(Guid orderId, Guid userId)
        {
            // Reserves a cashier if none is held; any failure is swallowed inside the call.
            _cashierService.TryReserveCashier();

            // Because reservation errors are not rethrown, an empty cashier id is the only sign
            // that reservation failed.
            if (_cashierService.CurrentCashierId is null)
            {
                throw new InvalidOperationException("Cashier not set yet");
            }

            // The caller's userId is not used; the cheque goes out under the cashier's id.
            _previewFeatures.TryPrintFiscalChequeIfNeeded(
                orderId: orderId,
                userId: _cashierService.CurrentCashierId.GetValueOrDefault());
        }
    }
}
