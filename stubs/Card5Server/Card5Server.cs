// Stand-in for the Card5 loyalty POS server (and its "Advanced" guest server) that 009 calls
// (Infrastructure/Servers/Card5, Application/Integrations/Card5), which cannot be had. Listens on
// loopback; 009's base URL is {Loyalty:CardLoyalty:Url}/api/. Guests, wallets and the POS
// configuration come from card5-data.json; orders arrive through updateOrder, and limits, payments,
// gifts and upsales are computed from them and from the wallets it holds.
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StandIns;

namespace Card5Server
{
    public sealed class Card5Server : LoopbackServer
    {
        private static readonly string[] ProgramTypes = { "Money", "Bonus", "Product", "Discount" };

        private sealed class Wallet { public Guid Id; public Guid ProgramId; public string Name; public string ProgramType; public decimal Balance; }
        private sealed class Guest { public string Name; public string LastName; public string Phone; public string CardNumber; public string CardTrack; public string AdvancedToken; public List<Wallet> Wallets = new(); }
        private sealed class Gift { public string ProductCode; public decimal Amount; public string GiftSku; }
        private sealed class Data { public string UserName; public string Password; public string AdvancedAuthorization; public decimal BonusPaymentPercent; public decimal BonusAccrualPercent; public List<Gift> Gifts = new(); public List<Guest> Guests = new(); }
        private sealed class Order { public JArray Items = new(); public decimal Sum; public decimal Paid; public decimal BonusPaid; public Guest Guest; public bool Closed; }
        private sealed class Session { public DateTime Expires; public Guest LastGuest; }
        private sealed class Refusal : Exception { public readonly int Status; public Refusal(int status, string message) : base(message) => Status = status; }

        private readonly string _dataFile;
        private readonly Data _data;
        private readonly Dictionary<string, Session> _sessions = new();
        private readonly Dictionary<Guid, Order> _orders = new();
        private readonly HashSet<Guid> _transactions = new();
        private readonly object _lock = new();

        /// <summary>Requests and their answers, newest last: "POST api/v1/pay 200".</summary>
        public List<string> Log { get; } = new();

        public Card5Server(string prefix, string dataFile) : base(prefix)
        {
            _dataFile = dataFile;
            _data = JsonConvert.DeserializeObject<Data>(File.ReadAllText(dataFile));
            Start();
        }

        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:7001/";
            var data = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "card5-data.json");
            using (new Card5Server(prefix, data))
                PrintAndWait($"Card5 POS server stand-in on {prefix}");
        }

        public decimal Balance(Guid walletId)
        {
            lock (_lock) return _data.Guests.SelectMany(g => g.Wallets).First(w => w.Id == walletId).Balance;
        }

        protected override void Handle(HttpListenerContext ctx)
        {
            var request = ctx.Request;
            var path = request.Url.AbsolutePath.Trim('/');
            int status = 200;
            JToken answer;
            try
            {
                var text = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                var body = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
                lock (_lock) answer = Route(request, path, body);
            }
            catch (Exception e)
            {
                // A malformed request is a 400 like the server's own refusals.
                status = e is Refusal r ? r.Status : e is JsonException or FormatException or InvalidCastException or ArgumentException ? 400 : 500;
                answer = new JObject { ["errorMessage"] = e.Message };
            }
            lock (_lock) Log.Add($"{request.HttpMethod} {path} {status}");
            Respond(ctx, status, Encoding.UTF8.GetBytes(answer.ToString(Formatting.None)));
        }

        private JToken Route(HttpListenerRequest request, string path, JObject body)
        {
            var route = request.HttpMethod + " " + path.ToLowerInvariant();
            if (route == "GET api/v2/getaccesstoken")
                return AccessToken(request.QueryString["userName"], request.QueryString["password"]);
            if (route.StartsWith("GET advanced/guest/"))
                return Advanced(request.Headers["Authorization"], Uri.UnescapeDataString(path.Substring("advanced/guest/".Length)));

            var session = request.Headers["AccessToken"] is { } token && _sessions.TryGetValue(token, out var s) && s.Expires > DateTime.UtcNow
                ? s : throw new Refusal(401, "Access token is missing or expired");
            var dto = Unwrap(body);
            switch (route)
            {
                case "POST api/v1/posconfiguration/forcesynchronize": return Synchronize();
                case "POST api/org/finduser": return FindGuest(session, dto);
                case "POST api/v1/getuserwallets": return Wallets(session, dto);
                case "POST api/v1/getpayments": return Payments(session, dto);
                case "POST api/v1/pay": return Pay(dto);
                case "POST api/v1/updateorder": return UpdateOrder(session, P(dto, "order") as JObject ?? throw new Refusal(400, "No order sent"));
                default: throw new Refusal(404, "No such method: " + route);
            }
        }

        /// <summary>Card requests come as {request: ...}, the wallet request as {request: {request: ...}}.</summary>
        private static JObject Unwrap(JObject body)
        {
            while (body.Count == 1 && P(body, "request") is JObject inner)
                body = inner;
            return body;
        }

        private static JToken P(JToken o, string name) => (o as JObject)?.GetValue(name, StringComparison.OrdinalIgnoreCase);

        private static string Digits(string s) => new((s ?? "").Where(char.IsDigit).ToArray());

        private JToken AccessToken(string userName, string password)
        {
            if (userName != _data.UserName || password != _data.Password)
                throw new Refusal(401, "Wrong user name or password");
            var token = Guid.NewGuid().ToString("N");
            _sessions[token] = new Session { Expires = DateTime.UtcNow.AddMinutes(15) };
            return token;
        }

        /// <summary>Takes in guests, wallets and configuration added to the data file since the start.</summary>
        private JToken Synchronize()
        {
            var fresh = JsonConvert.DeserializeObject<Data>(File.ReadAllText(_dataFile));
            int guests = 0, wallets = 0;
            foreach (var guest in fresh.Guests)
            {
                var known = _data.Guests.FirstOrDefault(g => g.CardNumber == guest.CardNumber);
                if (known == null)
                {
                    _data.Guests.Add(guest);
                    guests++;
                    continue;
                }
                foreach (var wallet in guest.Wallets.Where(w => known.Wallets.All(k => k.Id != w.Id)))
                {
                    known.Wallets.Add(wallet);
                    wallets++;
                }
            }
            _data.Gifts = fresh.Gifts;
            _data.BonusPaymentPercent = fresh.BonusPaymentPercent;
            _data.BonusAccrualPercent = fresh.BonusAccrualPercent;
            return new JObject { ["guestsAdded"] = guests, ["walletsAdded"] = wallets };
        }

        private Guest Find(JObject authData)
        {
            var credential = (string)P(authData, "credential");
            var scope = P(authData, "searchScope");
            var flags = scope == null ? 7
                : scope.Type == JTokenType.Integer ? (int)scope
                : (((string)scope).Contains("Phone") ? 1 : 0) | (((string)scope).Contains("CardNumber") ? 2 : 0) | (((string)scope).Contains("CardTrack") ? 4 : 0);
            if (string.IsNullOrWhiteSpace(credential))
                throw new Refusal(400, "No credential sent");
            return _data.Guests.FirstOrDefault(g => ((flags & 1) != 0 && Digits(credential).Length > 0 && Digits(g.Phone) == Digits(credential))
                                                    || ((flags & 2) != 0 && g.CardNumber == credential)
                                                    || ((flags & 4) != 0 && g.CardTrack == credential))
                   ?? throw new Refusal(400, $"Guest '{credential}' not found");
        }

        private JToken FindGuest(Session session, JObject authData)
        {
            var guest = session.LastGuest = Find(authData);
            return new JObject
            {
                ["userData"] = new JObject { ["name"] = guest.Name, ["lastName"] = guest.LastName, ["phone"] = guest.Phone },
                ["cardNumber"] = guest.CardNumber
            };
        }

        private JToken Wallets(Session session, JObject authData)
        {
            var guest = session.LastGuest = Find(authData);
            return new JObject
            {
                ["userWallets"] = new JArray(guest.Wallets.Select(w => new JObject { ["id"] = w.Id, ["name"] = w.Name, ["balance"] = w.Balance }))
            };
        }

        private JToken Advanced(string authorization, string value)
        {
            if (string.IsNullOrEmpty(authorization) || authorization != _data.AdvancedAuthorization)
                throw new Refusal(401, "Wrong authorization");
            var guest = _data.Guests.FirstOrDefault(g => g.AdvancedToken == value || g.CardNumber == value || (Digits(value).Length > 0 && Digits(g.Phone) == Digits(value)))
                        ?? throw new Refusal(404, $"Guest '{value}' not found");
            return new JObject { ["firstName"] = guest.Name, ["lastName"] = guest.LastName, ["phone"] = guest.Phone };
        }

        /// <summary>
        /// The order as the front last sent it. The real server learns which guest is on an order
        /// through the front itself, which a stand-in cannot see: an order takes the guest last found
        /// (find guest or wallets) with the same access token, in place of one found before.
        /// </summary>
        private Order GetOrder(Session session, JToken id)
        {
            var orderId = (Guid)id;
            if (!_orders.TryGetValue(orderId, out var order))
                throw new Refusal(400, $"Order {orderId} is unknown: send it with updateOrder first");
            order.Guest = session?.LastGuest ?? order.Guest;
            return order;
        }

        /// <summary>
        /// Most a wallet may pay on the order: what is left unpaid, for a bonus wallet also at most
        /// bonusPaymentPercent of the order less bonuses already paid; a money wallet only when its
        /// program is named, else 0.
        /// </summary>
        private decimal Limit(Order order, Wallet wallet, ICollection<Guid> namedPrograms)
        {
            var left = Math.Max(0, order.Sum - order.Paid);
            if (wallet.ProgramType == "Bonus")
                left = Math.Min(left, Math.Max(0, Math.Round(order.Sum * _data.BonusPaymentPercent / 100, 2) - order.BonusPaid));
            else if (!namedPrograms.Contains(wallet.ProgramId))
                return 0;
            return Math.Min(left, Math.Max(0, wallet.Balance));
        }

        private JToken Payments(Session session, JObject dto)
        {
            var order = GetOrder(session, P(dto, "orderId"));
            var named = (P(dto, "paymentMarketingCampaigns") as JArray)?.Select(x => (Guid)x).ToList() ?? new List<Guid>();
            var infos = (order.Guest?.Wallets ?? new List<Wallet>()).Where(w => w.ProgramType is "Bonus" or "Money").Select(w => new JObject
            {
                ["id"] = w.ProgramId,
                ["walletId"] = w.Id,
                ["programType"] = Array.IndexOf(ProgramTypes, w.ProgramType),
                ["paymentLimit"] = new JObject { ["minSum"] = 0m, ["maxSum"] = Limit(order, w, named) }
            });
            return new JObject { ["applicableMarketingCampaignInfos"] = new JArray(infos) };
        }

        private JToken Pay(JObject dto)
        {
            var order = GetOrder(null, P(dto, "orderId"));
            var transactionId = (Guid)P(dto, "transactionId");
            // A repeated transaction is answered as done and charges nothing again.
            if (_transactions.Contains(transactionId))
                return new JObject();
            if (order.Guest == null)
                throw new Refusal(400, "No guest on the order");
            var payments = ((JArray)P(dto, "payments") ?? new JArray())
                .GroupBy(p => (Guid)P(p, "walletId"), p => (decimal)P(p, "sum"))
                .Select(g => (wallet: order.Guest.Wallets.FirstOrDefault(w => w.Id == g.Key) ?? throw new Refusal(400, $"Wallet {g.Key} is not the guest's"), sum: g.Sum()))
                .ToList();
            var allPrograms = order.Guest.Wallets.Select(w => w.ProgramId).ToList();
            foreach (var (wallet, sum) in payments)
            {
                if (sum <= 0 || sum > Limit(order, wallet, allPrograms))
                    throw new Refusal(400, $"Not sufficient funds: {sum} from {wallet.Name} (limit {Limit(order, wallet, allPrograms)})");
            }
            if (payments.Sum(p => p.sum) > order.Sum - order.Paid)
                throw new Refusal(400, "The payments exceed the sum left to pay");
            foreach (var (wallet, sum) in payments)
            {
                wallet.Balance -= sum;
                order.Paid += sum;
                if (wallet.ProgramType == "Bonus") order.BonusPaid += sum;
            }
            _transactions.Add(transactionId);
            return new JObject();
        }

        /// <summary>
        /// Keeps the order's lines and sum. Gifts: one giftSku per full "amount" of the product on the
        /// order, with an upsale for the rest; the guest's bonus accrual (bonusAccrualPercent of what
        /// was not paid by bonuses) is offered as an upsale and credited once, when the order arrives
        /// closed.
        /// </summary>
        private JToken UpdateOrder(Session session, JObject sent)
        {
            var id = (Guid)P(sent, "id");
            if (!_orders.TryGetValue(id, out var order))
                _orders[id] = order = new Order();
            order.Guest = session.LastGuest ?? order.Guest;
            order.Items = P(sent, "items") as JArray ?? new JArray();
            order.Sum = order.Items.Sum(i => (decimal?)P(i, "sumAfterDiscount") ?? (decimal?)P(i, "sum") ?? 0);

            var gifts = new JArray();
            var upsales = new JArray();
            foreach (var gift in _data.Gifts)
            {
                var lines = order.Items.Where(i => (string)P(i, "productCode") == gift.ProductCode).ToList();
                var amount = lines.Sum(i => (decimal?)P(i, "amount") ?? 0);
                for (var n = 0; n < Math.Floor(amount / gift.Amount); n++) gifts.Add(gift.GiftSku);
                if (amount % gift.Amount != 0)
                    upsales.Add(Upsale($"Add {gift.Amount - amount % gift.Amount} x {P(lines[0], "productName")} to get {gift.GiftSku}"));
            }

            var bonusWallet = order.Guest?.Wallets.FirstOrDefault(w => w.ProgramType == "Bonus");
            if (bonusWallet != null)
            {
                var accrual = Math.Round((order.Sum - order.BonusPaid) * _data.BonusAccrualPercent / 100, 2);
                upsales.Add(Upsale($"{order.Guest.Name} earns {accrual} bonus points for this order"));
                var closed = !string.IsNullOrEmpty((string)(P(sent, "closeTimeString") ?? P(sent, "closeTime")));
                if (closed && !order.Closed)
                    bonusWallet.Balance += accrual;
                order.Closed |= closed;
            }

            var programResults = upsales.Count == 0 ? new JArray() : new JArray(new JObject { ["upsales"] = upsales });
            return new JObject { ["loyatyResult"] = new JObject { ["productGiftsSKU"] = gifts, ["programResults"] = programResults } };
        }

        private static JObject Upsale(string text) => new() { ["suggestionText"] = text };
    }
}
