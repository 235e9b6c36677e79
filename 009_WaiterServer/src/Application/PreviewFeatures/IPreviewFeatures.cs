/*
 * Groups fiscal-cheque, marking-code and payment operations, with user ids for acting calls. Every
 * member is keyed by order id except IsFiscalChequeBeforePaymentEnabled, which takes a section id.
 */
using System;
using Waiter.Shared.Domain.OrderPaymentAggregate;

namespace WaiterServer.Application.PreviewFeatures
{
    public interface IPreviewFeatures
    {
        void TryPrintFiscalChequeIfNeeded(Guid orderId, Guid userId);
        bool FiscalChequeRequired(Guid orderId);
        void TrySkipScanningMarkingCodes(Guid orderId);

        bool IsFiscalChequeBeforePaymentEnabled(Guid sectionId);
        bool TryPayOrder(Guid orderId, Guid userId, EReceipt eReceipt);
        bool TryPayOutOnUser(Guid orderId, Guid userId, Guid paymentTypeId, decimal sum, EReceipt eReceipt);
        bool IsFiscalizedBeforePayment(Guid orderId);
    }
}
