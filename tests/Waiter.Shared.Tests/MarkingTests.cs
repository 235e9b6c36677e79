/*
 * Checks the marking-code handling: parsing a scanned DataMatrix string into its GTIN-derived EAN
 * and serial, rejecting malformed codes, matching a code to a product's barcodes, and checking a
 * code's uniqueness within an order. The parser works by ref, rewriting the caller's string only
 * on success.
 */
using Waiter.Shared.Domain.MenuAggregate;
using Waiter.Shared.Domain.OrderAggregate;
using Waiter.Shared.Marking;
using Xunit;

namespace Waiter.Shared.Tests
{
    public class MarkingTests
    {
        // (01) GTIN 04601234567893 (check digit 3), (21) serial, GS, (91) key, GS, (92) crypto.
        private const string Code = "0104601234567893215Ab!c-d_eFgHi\u001d91EE06\u001d92abcdefghijklmnopqrstuvwxyz0123456789ABCDEFGH";

        /// <summary>
        /// The scanner's "]d2" prefix and the trailing CR LF are both removed from the ref string.
        /// The EAN is the 14-digit GTIN "04601234567893" without its leading zero, giving
        /// "4601234567893".
        /// </summary>
        [Fact]
        public void Scanned_code_gives_the_product_ean_and_loses_the_scanner_prefix()
        {
            var code = "]d2" + Code + "\r\n";

            Assert.True(ChestnyZnakDataMatrixParser.TryParse(ref code, out var ean));
            Assert.Equal("4601234567893", ean);
            Assert.Equal(Code, code);
        }

        /// <summary>
        /// With no GS after field 21, the serial is cut at 13 characters, "1234567890123". Fields
        /// 91 ("00A1") and 93 ("abcd") follow directly.
        /// </summary>
        [Fact]
        public void Serial_without_group_separators_takes_the_fixed_length()
        {
            var code = ChestnyZnakDataMatrixParser.Parse("01046012345678932112345678901239100A193abcd");

            Assert.Equal("1234567890123", code.Serial);
        }

        [Theory]
        [InlineData("0104601234567894215Ab!c-d_eFgHi\u001d91EE06")] // wrong GTIN check digit
        [InlineData("010460123456789321")]                           // truncated: no serial
        [InlineData("01046012345678")]                               // truncated GTIN
        [InlineData("4601234567893")]                                // a plain EAN-13
        public void Not_a_marking_code(string value)
        {
            // A copy is passed by ref, so the next asserts can show that a failed parse leaves the
            // string untouched and the EAN null.
            var code = value;

            Assert.False(new MarkingCodeValidator().IsValidMarkingCodeFormat(value));
            Assert.False(ChestnyZnakDataMatrixParser.TryParse(ref code, out var ean));
            Assert.Equal(value, code);
            Assert.Null(ean);
        }

        [Fact]
        public void Code_belongs_only_to_a_product_with_its_gtin()
        {
            var validator = new MarkingCodeValidator();

            // The product's 13-digit barcode matches the code's 14-digit GTIN once the leading
            // zero is dropped; a barcode differing in its last digits does not.
            Assert.True(validator.IsMarkingCodeBelongsToProduct(Code, Product("4601234567893")));
            Assert.False(validator.IsMarkingCodeBelongsToProduct(Code, Product("4601234567800")));
        }

        [Fact]
        public void Code_already_on_a_line_of_the_order_is_not_unique()
        {
            // The stored code keeps the "]d2" scanner prefix while the checked code is bare, so
            // the uniqueness check still finds the match without that prefix.
            var line = new OrderProduct(Guid.NewGuid(), Product("4601234567893")) { MarkingCode = "]d2" + Code };
            var order = new Order { Guests = { new Guest(Guid.NewGuid(), "Guest 1", new List<OrderItem> { line }) } };
            var validator = new MarkingCodeValidator();

            Assert.False(validator.IsUniqueMarkingCode(Code, order));
            // A deleted line no longer holds its code, so the same code becomes unique again.
            line.Deleted = true;
            Assert.True(validator.IsUniqueMarkingCode(Code, order));
        }

        private static Product Product(string barcode) =>
            new(Guid.NewGuid(), "Water", 1m, 0, "100") { Barcodes = new List<string> { barcode } };
    }
}
