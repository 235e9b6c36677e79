// Stand-in for the LoyaltyPlant server that 009's older QR path calls
// (SelfHost/WebApi/Controllers/NoVersion/LoyaltyPlantController -> LoyaltyPlantIntegration.Execute),
// which cannot be had. Listens on loopback; 009's base URL is {Loyalty:LoyaltyPlant:Url}.
// POST quickresponsecode {orderId, qrCode} is answered {success, message} (LoyaltyPlantResponseDto):
// the QR codes come from loyaltyplant-data.json; a single-use code is kept for the first order it
// is applied to and refused for any other.
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StandIns;

namespace LoyaltyPlantServer
{
    public sealed class LoyaltyPlantServer : LoopbackServer
    {
        private sealed class Code { public string QrCode; public string Guest; public string Reward; public bool SingleUse; }
        private sealed class Data { public List<Code> Codes = new(); }

        private readonly Data _data;
        private readonly Dictionary<string, Guid> _used = new();
        private readonly object _lock = new();

        public LoyaltyPlantServer(string prefix, string dataFile) : base(prefix)
        {
            _data = JsonConvert.DeserializeObject<Data>(File.ReadAllText(dataFile));
            Start();
        }

        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8151/";
            var data = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "loyaltyplant-data.json");
            using (new LoyaltyPlantServer(prefix, data))
                PrintAndWait($"LoyaltyPlant server stand-in on {prefix}");
        }

        protected override void Handle(HttpListenerContext ctx)
        {
            var path = ctx.Request.Url.AbsolutePath.Trim('/');
            var status = 200;
            JObject answer;
            try
            {
                if (ctx.Request.HttpMethod != "POST" || !path.Equals("quickresponsecode", StringComparison.OrdinalIgnoreCase))
                    throw new KeyNotFoundException("No such method: " + ctx.Request.HttpMethod + " " + path);
                var body = JObject.Parse(new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd());
                var orderId = (Guid?)body.GetValue("orderId", StringComparison.OrdinalIgnoreCase) ?? Guid.Empty;
                var qrCode = (string)body.GetValue("qrCode", StringComparison.OrdinalIgnoreCase);
                if (orderId == Guid.Empty || string.IsNullOrWhiteSpace(qrCode))
                    throw new ArgumentException("orderId and qrCode are required");
                lock (_lock) answer = Apply(orderId, qrCode.Trim());
            }
            catch (Exception e)
            {
                status = e is KeyNotFoundException ? 404 : e is JsonException or ArgumentException or FormatException ? 400 : 500;
                answer = Answer(false, e.Message);
            }
            Respond(ctx, status, Encoding.UTF8.GetBytes(answer.ToString(Formatting.None)));
        }

        private static JObject Answer(bool success, string message) => new() { ["success"] = success, ["message"] = message };

        private JObject Apply(Guid orderId, string qrCode)
        {
            var code = _data.Codes.FirstOrDefault(c => c.QrCode == qrCode);
            if (code == null)
                return Answer(false, $"Unknown QR code '{qrCode}'");
            if (_used.TryGetValue(qrCode, out var usedBy) && usedBy != orderId)
                return Answer(false, $"QR code '{qrCode}' was already used for order {usedBy}");
            if (code.SingleUse)
                _used[qrCode] = orderId;
            return Answer(true, $"{code.Guest}: {code.Reward} applied to order {orderId}");
        }
    }
}
