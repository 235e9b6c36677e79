using Waiter.Shared.Domain.MenuAggregate;
using Waiter.Shared.Domain.OrderAggregate;

namespace Waiter.Shared.Marking
{
    /// <summary>Checks a marking code the waiter scanned before it is put on an order item.</summary>
    public class MarkingCodeValidator
    {
        /// <summary>The code holds a GTIN with a right check digit and a serial number.</summary>
        public bool IsValidMarkingCodeFormat(string markingCode) =>
            ChestnyZnakDataMatrixParser.Parse(markingCode) is not null;

        /// <summary>
        /// No other line of the order (deleted lines aside) carries the same item: the same GTIN
        /// and serial, however the scanner framed the code.
        /// </summary>
        public bool IsUniqueMarkingCode(string markingCode, Order order)
        {
            var code = ChestnyZnakDataMatrixParser.Parse(markingCode);
            if (code is null)
                return false;

            return !order.Guests
                .SelectMany(x => x.Items)
                .OfType<OrderProduct>()
                .Where(x => !x.Deleted && x.MarkingCode is not null)
                .Select(x => ChestnyZnakDataMatrixParser.Parse(x.MarkingCode))
                .Any(x => x is not null && x.Gtin == code.Gtin && x.Serial == code.Serial);
        }

        /// <summary>
        /// The code's GTIN is one of the product's barcodes (leading zeros aside). A product with
        /// no barcodes cannot be matched, so any well-formed code is taken for it.
        /// </summary>
        public bool IsMarkingCodeBelongsToProduct(string markingCode, Product product)
        {
            var code = ChestnyZnakDataMatrixParser.Parse(markingCode);
            if (code is null)
                return false;

            var barcodes = product.Barcodes?.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            if (barcodes is null || barcodes.Count == 0)
                return true;

            var gtin = code.Gtin.TrimStart('0');
            return barcodes.Any(x => x.Trim().TrimStart('0') == gtin);
        }
    }
}
