// Stand-in for the external loyalty server that 009 calls (Infrastructure/Servers/ExternalLoyalty),
// which cannot be had. Listens on loopback; 009's base URL is {Loyalty:ExternalLoyalty:Url}. Guests
// (identifiers, visits, wallets, photo) come from external-loyalty-data.json; check-ins bind them to
// orders and count visits, and the loyalty and payment limits of an order are computed from them.
// Refusals are answered 200 with a waiterMessage, as 009's endpoints read them.
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StandIns;

namespace ExternalLoyaltyServer
{
    public sealed class ExternalLoyaltyServer : LoopbackServer
    {
        private sealed class Wallet { public Guid Id; public string Name; public string Kind; public decimal Balance; }
        private sealed class Guest { public string Name; public List<string> Identifiers = new(); public int Visits; public List<string> Suggestions = new(); public string Photo; public List<Wallet> Wallets = new(); }
        private sealed class Data { public int VisitsForGift; public string GiftSku; public Guid? BonusPaymentTypeId; public Guid? DepositPaymentTypeId; public List<Guest> Guests = new(); }
        private sealed class CheckIn { public Guest Guest; public int Visit; }

        private readonly Data _data;
        private readonly Dictionary<Guid, CheckIn> _orders = new();
        private readonly object _lock = new();

        /// <summary>Requests and their answers, newest last: "POST orders/{id}/checkin 200", and the waiter pin when one is sent.</summary>
        public List<string> Log { get; } = new();

        public ExternalLoyaltyServer(string prefix, string dataFile) : base(prefix)
        {
            _data = JsonConvert.DeserializeObject<Data>(File.ReadAllText(dataFile));
            Start();
        }

        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8141/";
            var data = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "external-loyalty-data.json");
            using (new ExternalLoyaltyServer(prefix, data))
                PrintAndWait($"External loyalty server stand-in on {prefix}");
        }

        protected override void Handle(HttpListenerContext ctx)
        {
            var path = ctx.Request.Url.AbsolutePath.Trim('/');
            var parts = path.Split('/');
            var status = 200;
            string pin = null;
            var contentType = "application/json; charset=utf-8";
            byte[] bytes;
            try
            {
                var text = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                var body = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
                pin = (string)body.GetValue("waiterPin", StringComparison.OrdinalIgnoreCase);
                if (parts.Length != 3 || parts[0] != "orders" || !Guid.TryParse(parts[1], out var orderId))
                    throw new KeyNotFoundException("No such method: " + path);
                JObject answer;
                Guest photoOf = null;
                lock (_lock)
                {
                    switch (ctx.Request.HttpMethod + " " + parts[2])
                    {
                        case "POST checkin": answer = Checkin(orderId, (string)body.GetValue("value", StringComparison.OrdinalIgnoreCase)); break;
                        case "DELETE checkin": answer = Uncheckin(orderId); break;
                        case "GET loyalty": answer = Loyalty(orderId, out photoOf); break;
                        case "GET paymentLimits": answer = PaymentLimits(orderId); break;
                        default: throw new KeyNotFoundException("No such method: " + path);
                    }
                }
                bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
                if (!string.IsNullOrEmpty(photoOf?.Photo))
                    bytes = Multipart(bytes, Convert.FromBase64String(photoOf.Photo), out contentType);
            }
            catch (Exception e)
            {
                status = e is KeyNotFoundException ? 404 : e is JsonException or ArgumentException ? 400 : 500;
                bytes = Encoding.UTF8.GetBytes(new JObject { ["waiterMessage"] = e.Message }.ToString(Formatting.None));
            }
            lock (_lock) Log.Add($"{ctx.Request.HttpMethod} {path} {status}" + (pin == null ? "" : $" pin {pin}"));
            Respond(ctx, status, bytes, contentType);
        }

        private static JObject Refuse(string message) => new() { ["waiterMessage"] = message };

        private static string Digits(string s) => new((s ?? "").Where(char.IsDigit).ToArray());

        /// <summary>Binds the guest with the scanned value (QR, tag or phone) to the order and counts the visit.</summary>
        private JObject Checkin(Guid orderId, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("No value sent");
            var guest = _data.Guests.FirstOrDefault(g => g.Identifiers.Any(i => i == value || (Digits(value).Length > 0 && Digits(i) == Digits(value))));
            if (guest == null)
                return Refuse($"Guest '{value}' not found");
            if (_orders.TryGetValue(orderId, out var current))
                return current.Guest == guest ? new JObject() : Refuse($"Guest {current.Guest.Name} is already checked in to this order");
            _orders[orderId] = new CheckIn { Guest = guest, Visit = ++guest.Visits };
            return new JObject();
        }

        private JObject Uncheckin(Guid orderId)
        {
            if (!_orders.TryGetValue(orderId, out var current))
                return Refuse("No guest is checked in to this order");
            _orders.Remove(orderId);
            current.Guest.Visits--;
            return new JObject();
        }

        /// <summary>
        /// The guest's wallets, the gift on every visitsForGift-th visit, the guest's suggestions and
        /// how many visits are left to the next gift; the guest's photo goes with it when there is one.
        /// </summary>
        private JObject Loyalty(Guid orderId, out Guest photoOf)
        {
            photoOf = null;
            if (!_orders.TryGetValue(orderId, out var checkIn))
                return Refuse("No guest is checked in to this order");
            var guest = photoOf = checkIn.Guest;
            var left = _data.VisitsForGift - checkIn.Visit % _data.VisitsForGift;
            var gift = left == _data.VisitsForGift;
            return new JObject
            {
                ["waiterMessage"] = null,
                ["productSKUs"] = gift ? new JArray(_data.GiftSku) : new JArray(),
                ["userWallets"] = new JArray(guest.Wallets.Select(w => new JObject { ["id"] = w.Id, ["name"] = w.Name, ["balance"] = w.Balance })),
                ["suggestions"] = new JArray(guest.Suggestions.Concat(gift ? new string[0] : new[] { $"{guest.Name}: {left} more visit(s) to {_data.GiftSku}" }))
            };
        }

        /// <summary>Bonus and deposit sums are the balances of the checked-in guest's wallets of each kind.</summary>
        private JObject PaymentLimits(Guid orderId)
        {
            var wallets = _orders.TryGetValue(orderId, out var checkIn) ? checkIn.Guest.Wallets : new List<Wallet>();
            var bonus = wallets.Where(w => w.Kind == "bonus").Sum(w => w.Balance);
            var deposit = wallets.Where(w => w.Kind == "deposit").Sum(w => w.Balance);
            var limits = new JObject();
            if (_data.BonusPaymentTypeId is { } bonusType) limits[bonusType.ToString()] = bonus;
            if (_data.DepositPaymentTypeId is { } depositType) limits[depositType.ToString()] = deposit;
            return new JObject { ["paymentLimits"] = limits, ["bonusSum"] = bonus, ["depositSum"] = deposit };
        }

        /// <summary>
        /// multipart/form-data with a "loyalty" JSON part and a "photo" part. The part names go
        /// unquoted: 009 compares ContentDisposition.Name with "loyalty" and "photo" as they are.
        /// </summary>
        private static byte[] Multipart(byte[] loyalty, byte[] photo, out string contentType)
        {
            var boundary = "loyalty-" + Guid.NewGuid().ToString("N");
            contentType = "multipart/form-data; boundary=" + boundary;
            using var stream = new MemoryStream();
            void Write(string s) { var b = Encoding.UTF8.GetBytes(s); stream.Write(b, 0, b.Length); }
            Write($"--{boundary}\r\nContent-Disposition: form-data; name=loyalty\r\nContent-Type: application/json; charset=utf-8\r\n\r\n");
            stream.Write(loyalty, 0, loyalty.Length);
            Write($"\r\n--{boundary}\r\nContent-Disposition: form-data; name=photo; filename=photo.png\r\nContent-Type: image/png\r\n\r\n");
            stream.Write(photo, 0, photo.Length);
            Write($"\r\n--{boundary}--\r\n");
            return stream.ToArray();
        }
    }
}
