namespace Waiter.Shared.Marking
{
    /// <summary>GTIN and serial number read from a marking code.</summary>
    public sealed class MarkingCode
    {
        internal MarkingCode(string gtin, string serial)
        {
            Gtin = gtin;
            Serial = serial;
        }

        /// <summary>GTIN-14 of the product, application identifier (01).</summary>
        public string Gtin { get; }

        /// <summary>Serial number of the item, application identifier (21).</summary>
        public string Serial { get; }

        /// <summary>The product's EAN-13 when the GTIN-14 starts with 0, else the GTIN itself.</summary>
        public string Ean => Gtin[0] == '0' ? Gtin.Substring(1) : Gtin;
    }

    /// <summary>
    /// Reads GS1 DataMatrix marking codes: (01) GTIN-14, (21) serial number, then other elements
    /// (91, 92, 93, 8005...) that are separated by the group separator (GS, char 29).
    /// </summary>
    public static class ChestnyZnakDataMatrixParser
    {
        public const char GroupSeparator = '\u001d';

        private const string GtinId = "01";
        private const string SerialId = "21";
        private const int GtinLength = 14;
        private const int MaxSerialLength = 20;

        // Prefixes scanners put before the data: symbology identifiers and FNC1 as a character.
        private static readonly string[] ScannerPrefixes = { "]d2", "]C1", "]Q3", "\u00e8", GroupSeparator.ToString() };

        /// <summary>
        /// True when <paramref name="code"/> is a marking code: then <paramref name="code"/> is
        /// rewritten without the scanner's prefix and line ending, and <paramref name="productEanCode"/>
        /// is the product's EAN. Otherwise both are left as they were (the EAN is null).
        /// </summary>
        public static bool TryParse(ref string code, out string productEanCode)
        {
            productEanCode = null;
            var normalized = Normalize(code);
            var parsed = Parse(normalized);
            if (parsed is null)
                return false;

            code = normalized;
            productEanCode = parsed.Ean;
            return true;
        }

        /// <summary>The GTIN and serial of a marking code, or null when it is not one.</summary>
        public static MarkingCode Parse(string code)
        {
            code = Normalize(code);
            if (code is null || code.Length < GtinId.Length + GtinLength + SerialId.Length + 1)
                return null;
            if (!code.StartsWith(GtinId, StringComparison.Ordinal))
                return null;

            var gtin = code.Substring(GtinId.Length, GtinLength);
            if (!IsValidGtin(gtin))
                return null;

            var rest = code.Substring(GtinId.Length + GtinLength);
            if (!rest.StartsWith(SerialId, StringComparison.Ordinal))
                return null;

            var serial = ReadSerial(rest.Substring(SerialId.Length));
            if (serial is null)
                return null;

            return new MarkingCode(gtin, serial);
        }

        /// <summary>GTIN-14 made of digits whose last digit is the GS1 mod-10 check digit.</summary>
        public static bool IsValidGtin(string gtin)
        {
            if (gtin is null || gtin.Length != GtinLength || !gtin.All(char.IsDigit))
                return false;

            // From the right, leaving out the check digit: weights 3, 1, 3, 1...
            var sum = 0;
            for (int i = gtin.Length - 2, weight = 3; i >= 0; i--, weight = 4 - weight)
                sum += (gtin[i] - '0') * weight;

            return (10 - sum % 10) % 10 == gtin[gtin.Length - 1] - '0';
        }

        private static string Normalize(string code)
        {
            if (code is null)
                return null;

            code = code.TrimEnd('\r', '\n', ' ');
            foreach (var prefix in ScannerPrefixes)
            {
                if (code.StartsWith(prefix, StringComparison.Ordinal))
                    code = code.Substring(prefix.Length);
            }

            return code;
        }

        private static string ReadSerial(string data)
        {
            int length;
            var separator = data.IndexOf(GroupSeparator);
            if (separator >= 0)
                length = separator;
            else if (data.Length <= MaxSerialLength)
                length = data.Length;
            // Without separators the serial has the length fixed for the product group: 13 before
            // the verification key (91) or the crypto tail (93), 7 before the price (8005).
            else if (HasElementAt(data, 13, "91", "93"))
                length = 13;
            else if (HasElementAt(data, 7, "8005", "93"))
                length = 7;
            else
                return null;

            if (length == 0 || length > MaxSerialLength)
                return null;

            var serial = data.Substring(0, length);
            return serial.All(IsGs1Character) ? serial : null;
        }

        private static bool HasElementAt(string data, int index, params string[] ids) =>
            ids.Any(id => data.Length > index + id.Length && string.CompareOrdinal(data, index, id, 0, id.Length) == 0);

        // GS1 character set 82: printable ASCII but space, #, $, @, [, \, ], ^, `, {, |, }, ~.
        private static bool IsGs1Character(char c) =>
            c > ' ' && c < '\u007f' && "#$@[\\]^`{|}~".IndexOf(c) < 0;
    }
}
