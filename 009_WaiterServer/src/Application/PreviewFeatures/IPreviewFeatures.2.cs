/*
 * Declares order operations for fiscal cheques before payment, skipping marking-code scans and
 * paying orders, all addressed by ids; only the two payment methods return a bool telling whether
 * they ran.
 */
using System;
using Waiter.Shared.Domain.OrderPaymentAggregate;

namespace WaiterServer.Application.PreviewFeatures;

public interface IPreviewFeatures
{
	void TryPrintFiscalChequeIfNeeded(Guid orderId, Guid userId);

	bool FiscalChequeRequired(Guid orderId);

	bool IsFiscalChequeBeforePaymentEnabled(Guid sectionId);

	bool IsFiscalizedBeforePayment(Guid orderId);

	void TrySkipScanningMarkingCodes(Guid orderId);

	bool TryPayOrder(Guid orderId, Guid userId, EReceipt? eReceipt);

	bool TryPayOutOnUser(Guid orderId, Guid userId, Guid paymentTypeId, decimal sum, EReceipt? eReceipt);
}
