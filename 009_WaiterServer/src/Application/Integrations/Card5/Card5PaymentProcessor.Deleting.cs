using System;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.UI;

namespace WaiterServer.Application.Integrations.Card5;

public partial class Card5PaymentProcessor
{
    /// <summary>
    /// Nothing is charged before PaySilently, so a deleted payment item needs nothing on the POS server.
    /// </summary>
    public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
    {
    }

    /// <summary>
    /// Returns are not made through the POS server, as in <see cref="ReturnPayment"/>.
    /// </summary>
    public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
    {
        _logger.LogInformation("Return {sum} payment (transaction {id}) for order {id}", sum, transactionId, orderId);
    }
}
