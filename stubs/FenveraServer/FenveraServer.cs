// Stand-in for the Fenvera loyalty API (the outside service the plug-in 002 calls through RestApi).
// Keeps users, codes and loyalty operations in memory (users, rules and the registration form come
// from fenvera-data.json) and computes discounts, bonuses, write-offs and returns from each request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using StandIns;

namespace FenveraServer
{
    public sealed class FenveraServer : LoopbackServer
    {
        private sealed class Operation
        {
            public int Id;
            public string UserId;
            public decimal Base;
            public decimal Allowed;
            public decimal WrittenOff;
            public decimal Accrued;
            public string Status = "open";
        }

        private readonly string _url;
        private readonly string _authorization;
        private readonly JObject _data;
        private readonly Dictionary<string, JObject> _users;
        private readonly Dictionary<int, Operation> _operations = new Dictionary<int, Operation>();
        private readonly Dictionary<string, string> _codes = new Dictionary<string, string>();
        private readonly Random _random = new Random();
        private readonly object _lock = new object();

        public FenveraServer(string url, string authorization, string dataFile) : base(url)
        {
            _url = url.EndsWith("/") ? url : url + "/";
            _authorization = authorization;
            _data = JObject.Parse(File.ReadAllText(dataFile));
            _users = _data["users"].Cast<JObject>().ToDictionary(u => (string)u["user_id"]);
            Start();
        }

        public static void Main(string[] args)
        {
            var url = args.Length > 0 ? args[0] : "http://127.0.0.1:8911/";
            var key = args.Length > 1 ? args[1] : "local-key";
            var data = args.Length > 2 ? args[2] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fenvera-data.json");
            using (new FenveraServer(url, key, data))
                PrintAndWait($"Fenvera stand-in on {url}");
        }

        public decimal Balance(string userId)
        {
            lock (_lock) return (decimal)_users[userId]["balance"];
        }

        protected override void Handle(HttpListenerContext ctx)
        {
            var path = ctx.Request.Url.AbsolutePath.Trim('/');
            int status;
            JToken answer;
            try
            {
                if (ctx.Request.Headers["Authorization"] != _authorization)
                {
                    status = 401;
                    answer = Message(401, "Неверный ключ авторизации");
                }
                else
                {
                    var body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    var request = string.IsNullOrEmpty(body) ? new JObject() : JObject.Parse(body);
                    lock (_lock)
                    {
                        answer = Route(ctx.Request.HttpMethod + " " + path, request);
                    }
                    status = answer is JObject o && o["status"]?.Type == JTokenType.Integer ? (int)o["status"] : 200;
                }
            }
            catch (Exception ex)
            {
                status = 500;
                answer = Message(500, ex.Message);
            }

            Respond(ctx, status, Encoding.UTF8.GetBytes(answer.ToString()));
        }

        private JToken Route(string route, JObject r)
        {
            switch (route)
            {
                case "POST user/search": return Search(r);
                case "POST operation": return Open(r);
                case "POST precheck": return Precheck(r);
                case "POST user/verify": return Verify(r);
                case "POST operation/write-off": return WriteOff(r);
                case "POST operation/submit": return Submit(r);
                case "POST operation/return": return Return(r);
                case "POST sms": return Sms(r);
                case "GET qr-form": return QrForm();
                case "GET registration/form": return _data["registrationForm"];
                case "POST user/create": return Create(r);
                case "POST user/send-card": return SendCard(r);
                default: return Message(404, "Нет такого метода: " + route);
            }
        }

        private static JObject Message(int status, string message) => new JObject { ["status"] = status, ["message"] = message };

        private static string Digits(string s) => new string((s ?? "").Where(char.IsDigit).ToArray());

        /// <summary>The user as the wire sends it, with its balance and the given operation id.</summary>
        private JObject Wire(JObject account, int? operationId = null)
        {
            var user = new JObject();
            foreach (var name in new[] { "user_id", "first_name", "last_name", "phone", "barcode", "birthday", "loyalty_level" })
                user[name] = account[name];
            user["bonus"] = ((decimal)account["balance"]).ToString("0.##");
            user["discount"] = ((decimal)account["discountPercent"]).ToString("0.##");
            if (operationId != null) user["operation_id"] = operationId;
            return user;
        }

        private JObject FindAccount(JObject r)
        {
            var id = (string)r["user_id"] ?? (string)r["user"]?["user_id"];
            if (!string.IsNullOrEmpty(id) && _users.TryGetValue(id, out var byId)) return byId;
            var barcode = (string)r["barcode"];
            return string.IsNullOrEmpty(barcode) ? null : _users.Values.FirstOrDefault(u => (string)u["barcode"] == barcode);
        }

        private Operation FindOperation(JObject r)
        {
            var id = (int?)r["user"]?["operation_id"];
            return id != null && _operations.TryGetValue(id.Value, out var op) ? op : null;
        }

        private JToken Search(JObject r)
        {
            var phone = Digits((string)r["phone"]);
            var barcode = (string)r["barcode"];
            var found = _users.Values.Where(u => (phone.Length > 0 && Digits((string)u["phone"]) == phone)
                                                 || (!string.IsNullOrEmpty(barcode) && (string)u["barcode"] == barcode)).ToList();
            if (found.Count == 0) return Message(404, "Клиент не найден");
            return new JObject { ["status"] = 200, ["user"] = new JArray(found.Select(u => Wire(u))) };
        }

        /// <summary>
        /// Opens an operation for the order: the user's discount percent off summ_with_discount, and
        /// on the rest (gift_certificate_summ minus that discount) a cashback of cashbackPercent and a
        /// write-off of at most maxWriteOffPercent, within the balance.
        /// </summary>
        private JToken Open(JObject r)
        {
            var account = FindAccount(r);
            if (account == null) return Message(404, "Клиент не найден");

            var discountPercent = (decimal)account["discountPercent"];
            var discount = Math.Round((decimal)r["summ_with_discount"] * discountPercent / 100, 2);
            var payBase = (decimal)r["gift_certificate_summ"] - discount;
            var balance = (decimal)account["balance"];
            var allowed = Math.Min(balance, Math.Floor(payBase * (decimal)_data["maxWriteOffPercent"] / 100));
            var op = new Operation { Id = _operations.Count + 1, UserId = (string)account["user_id"], Base = payBase, Allowed = allowed };
            _operations.Add(op.Id, op);

            var answer = new JObject
            {
                ["status"] = 200,
                ["need_verify"] = (bool)account["needVerify"] && allowed > 0,
                ["user"] = Wire(account, op.Id)
            };
            if (discount > 0)
                answer["discount"] = new JObject { ["type"] = "Скидка", ["value"] = $"{discountPercent:0.##}%", ["summ"] = discount };
            else
                answer["cashback"] = new JObject
                {
                    ["type"] = "Бонусы",
                    ["existed_summ"] = balance,
                    ["allowed_summ"] = allowed,
                    ["will_add"] = Math.Round(payBase * (decimal)_data["cashbackPercent"] / 100, 2),
                    ["not_enough"] = allowed > 0 ? null : "Недостаточно баллов для списания"
                };
            return answer;
        }

        private JToken Precheck(JObject r)
        {
            var account = FindAccount(r);
            if (account == null) return Message(404, "Клиент не найден");
            var willAdd = Math.Round((decimal)r["gift_certificate_summ"] * (decimal)_data["cashbackPercent"] / 100, 2);
            return new JObject
            {
                ["status"] = 200,
                ["user"] = Wire(account),
                ["link"] = _url + "card/" + account["user_id"],
                ["message"] = "Ваша карта " + account["barcode"],
                ["xml"] =
                    $"<doc><center>Баланс: {(decimal)account["balance"]:0.##}</center><center>Будет начислено: {willAdd:0.##}</center></doc>"
            };
        }

        private JToken Verify(JObject r)
        {
            var account = FindAccount(r);
            if (account == null) return Message(404, "Клиент не найден");
            var code = _random.Next(1000, 10000).ToString();
            _codes[(string)account["user_id"]] = code;
            // The code is written to the console here in place of a text message to the user's
            // phone, while the answer still reports it as sent by SMS.
            Console.WriteLine($"SMS to {account["phone"]}: код {code}");
            return new JObject { ["status"] = 200, ["user"] = Wire(account), ["number"] = int.Parse(code), ["send_by"] = "sms" };
        }

        private JToken WriteOff(JObject r)
        {
            var op = FindOperation(r);
            if (op == null || op.Status != "open") return Message(400, "Операция не найдена или закрыта");
            var amount = (decimal)r["bonus_write_off"];
            var account = _users[op.UserId];
            if (amount < 0 || amount > op.Allowed || amount > (decimal)account["balance"] + op.WrittenOff)
                return Message(400, $"Можно списать не более {op.Allowed:0.##} баллов");

            account["balance"] = (decimal)account["balance"] + op.WrittenOff - amount;
            op.WrittenOff = amount;
            return new JObject
            {
                ["status"] = 200,
                ["user"] = Wire(account, op.Id),
                ["message"] = $"Списано {amount:0.##} баллов. Остаток {(decimal)account["balance"]:0.##}"
            };
        }

        /// <summary>Closes the operation: the cashback is counted on what was paid beyond the write-off.</summary>
        private JToken Submit(JObject r)
        {
            var op = FindOperation(r);
            if (op == null) return Message(404, "Операция не найдена");
            if (op.Status != "open") return Message(400, "Операция уже закрыта");
            var account = _users[op.UserId];
            op.Accrued = Math.Round((op.Base - op.WrittenOff) * (decimal)_data["cashbackPercent"] / 100, 2);
            account["balance"] = (decimal)account["balance"] + op.Accrued;
            op.Status = "submitted";
            return new JObject { ["status"] = 200, ["user"] = Wire(account, op.Id), ["message"] = $"Начислено {op.Accrued:0.##} баллов" };
        }

        /// <summary>
        /// Returns summ_return of the operation (0 or more than its base returns all of it): the share
        /// of the write-off goes back to the balance and the share of the cashback is taken away.
        /// </summary>
        private JToken Return(JObject r)
        {
            var op = FindOperation(r);
            if (op == null || op.Status == "returned") return Message(400, "Операция не найдена");
            var sum = (decimal?)r["summ_return"] ?? 0;
            var share = sum <= 0 || sum >= op.Base || op.Base == 0 ? 1 : sum / op.Base;
            var account = _users[op.UserId];
            var restored = Math.Round(op.WrittenOff * share, 2);
            var revoked = Math.Round(op.Accrued * share, 2);
            account["balance"] = (decimal)account["balance"] + restored - revoked;
            op.WrittenOff -= restored;
            op.Accrued -= revoked;
            op.Base -= Math.Round(op.Base * share, 2);
            if (share == 1) op.Status = "returned";
            return new JObject { ["status"] = 200, ["user"] = Wire(account, op.Id), ["message"] = $"Возвращено {restored:0.##}, списано начисленных {revoked:0.##}" };
        }

        private JToken Sms(JObject r)
        {
            var ids = ((string)r["user_ids"] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList();
            if (ids.Count == 0 || ids.Any(id => !_users.ContainsKey(id))) return Message(404, "Клиент не найден");
            // Each message is only written to the console here; nothing is sent to the phones,
            // although the answer reports it as sent.
            foreach (var id in ids) Console.WriteLine($"SMS to {_users[id]["phone"]}: {r["sms_message"]}");
            return Message(200, "Отправлено");
        }

        private JToken QrForm()
        {
            var qr = (JObject)_data["qr"].DeepClone();
            qr["link"] = _url + "join";
            return qr;
        }

        /// <summary>Registers a user from the form fields; each field the form validates must match its regExp.</summary>
        private JToken Create(JObject r)
        {
            foreach (var field in _data["registrationForm"].Where(f => (bool)f["NeedValidate"]))
            {
                if (!Regex.IsMatch((string)r[(string)field["Key"]] ?? "", (string)field["regExp"]))
                    return Message(400, "Неверно заполнено поле " + field["Label"]);
            }
            var phone = Digits((string)r["cdf_phone"]);
            if (_users.Values.Any(u => Digits((string)u["phone"]) == phone)) return Message(400, "Клиент с таким телефоном уже есть");

            var id = (_users.Keys.Select(int.Parse).DefaultIfEmpty(1000).Max() + 1).ToString();
            var barcode = 100000 + _users.Count + 1;
            var account = new JObject
            {
                ["user_id"] = id, ["first_name"] = r["cdf_first_name"], ["last_name"] = r["cdf_last_name"], ["phone"] = phone,
                ["barcode"] = barcode.ToString(), ["birthday"] = r["cdf_birthday"], ["loyalty_level"] = "Базовый",
                ["balance"] = 0m, ["discountPercent"] = 0m, ["needVerify"] = false
            };
            _users.Add(id, account);
            var link = _url + "card/" + id;
            return new JObject
            {
                ["status"] = 200,
                ["user"] = Wire(account),
                ["link"] = link,
                ["qr_check"] = new JObject { ["title"] = "Ваша карта " + barcode, ["qr"] = link, ["description"] = "Покажите код на кассе" }
            };
        }

        private JToken SendCard(JObject r)
        {
            var account = FindAccount(r);
            if (account == null) return Message(404, "Клиент не найден");
            var by = (string)r["send_by"];
            if (by != "sms" && by != "email") return Message(400, "Неизвестный способ выдачи: " + by);
            // The card is only written to the console here, for SMS and email alike; nothing
            // reaches the user, although the answer reports it as sent.
            Console.WriteLine($"Card {account["barcode"]} sent by {by} to {account["phone"]}");
            return Message(200, $"Карта отправлена ({by})");
        }
    }
}
