// Stands in for the external TrustedGuest.dll (the guests' code decoder) that 009 loads by reflection
// from the front's data-storage directory (Application/LoyaltySystems/TrustedGuest), which cannot be
// had. A code is base64 of "<issued, unix seconds>:<guest's card or phone>"; it is good for five
// minutes from issue. DecodeValue answers (status name, decoded value or message) as 009 reads it.
using System;
using System.Text;

namespace TrustedGuest
{
    public class StringEncoder
    {
        private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(1);

        private readonly string _configsDirectory;

        public StringEncoder(string configsDirectory)
        {
            _configsDirectory = configsDirectory;
        }

        public Tuple<string, string> DecodeValue(string encodedValue)
        {
            string text;
            try
            {
                text = Encoding.UTF8.GetString(Convert.FromBase64String(encodedValue ?? string.Empty));
            }
            catch (FormatException)
            {
                return Tuple.Create("INVALID_INVALID", "The code is not a guest code.");
            }
            var parts = text.Split(new[] { ':' }, 2);
            if (parts.Length != 2 || !long.TryParse(parts[0], out var seconds) || parts[1].Length == 0)
                return Tuple.Create("INVALID_INVALID", "The code is not a guest code.");

            var age = DateTime.UtcNow - DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
            if (age < -ClockSkew)
                return Tuple.Create("INCORRECT_TIME", "The code was issued in the future: check the clock.");
            if (age > Lifetime)
                return Tuple.Create("CODE_EXPIRED", "The code has expired.");
            return Tuple.Create("SUCCESS", parts[1]);
        }
    }
}
