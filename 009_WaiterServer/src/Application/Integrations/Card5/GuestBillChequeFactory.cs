/*
 * Builds an extra block for a guest bill that shows the client's name, the Card5 bonus and deposit
 * amounts and the remaining total. The block is added only when the payments include one of those
 * Card5 kinds.
 */
namespace WaiterServer.Application.Integrations.Card5
{
    using Brarovo.Framework.Common.Print.Tags.Xml;
    using Brarovo.Front.Api.Data.Cheques;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using WaiterServer.Domain.Models;
    using Waiter.Shared.Domain.OrderPaymentAggregate;
    using Waiter.Shared.Resources;

    public static class GuestBillChequeFactory
    {
        public static BillCheque Create(PluginOrder order, IReadOnlyList<PaymentItem> paymentItems)
        {
            try
            {
                var client = order.GetClient();
                // Returns null when the order has no client or no Card5 bonus or deposit payment,
                // and then no block is added.
                if(client is null || !paymentItems.Where(x => x.PaymentType.Kind == PaymentTypeKind.Card5Bonus || x.PaymentType.Kind == PaymentTypeKind.Card5Deposit).Any())
                {
                    return null;
                }
                var cells = new List<Cell>
                {
                    new LineCell(" "),
                    new LineCell("~"),
                    new Cell(client.Name),
                    new Cell(""),
                    new LineCell(" ")
                };

                // Starts from the order's result sum minus its prepayments. For example, 1000
                // minus a 200 prepay gives 800; a bonus of 150 and a deposit of 100 then leave a
                // printed total of 550.
                var resultSumAfterDiscountAndPrepay = order.FrontOrder.ResultSum - order.FrontOrder.Payments
                    .Where(x => x.IsPrepay)
                    .Sum(x => x.Sum);

                // SingleOrDefault throws when there is more than one bonus item, and that lands in
                // the catch block below.
                var bonus = paymentItems.SingleOrDefault(x => x.PaymentType.Kind == PaymentTypeKind.Card5Bonus);

                if (bonus != null)
                {
                    cells.Add(new TextCell(Translate.rewards));
                    // Amounts are printed negated in fixed-point "F" format, so a 150 bonus shows
                    // as -150.00 under the current culture.
                    cells.Add(new TextCell($"{-bonus.Sum:F}"));
                    resultSumAfterDiscountAndPrepay -= bonus.Sum;
                }

                var deposit = paymentItems.SingleOrDefault(x => x.PaymentType.Kind == PaymentTypeKind.Card5Deposit);

                if (deposit != null)
                {
                    cells.Add(new TextCell(Translate.deposit));
                    cells.Add(new TextCell($"{-deposit.Sum:F}"));
                    resultSumAfterDiscountAndPrepay -= deposit.Sum;
                }

                cells.Add(new LineCell("-"));
                cells.Add(new TextCell(Translate.Total.ToUpper()));
                cells.Add(new TextCell(resultSumAfterDiscountAndPrepay.ToString("F")));
                cells.Add(new LineCell(" "));
                var cheque = new BillCheque();

                // The first column is 30 wide and the second is right-aligned.
                cheque.BeforeFooter = new Table(
                    columns: new Columns(
                        new Column(new WidthAttr(30)),
                        new Column(AlignAttr.Right)),
                    cells: new Cells(cells.ToArray()));

                return cheque;
            }
            catch (Exception ex)
            {
                var cheque = new BillCheque();
                cheque.BeforeFooter = new Table(
                    columns: new Columns(
                        new Column(AlignAttr.Center)
                        ),
                    cells: new Cells(
                        new LineCell(" "),
                        new Cell("Waiter"),
                        new Cell(ex.Message),
                        new LineCell(" ")
                        )
                    );

                return cheque;
            }
        }
    }
}
