// Stands in for the account server ApiService calls (https://www.cloud-service.example/api, setting
// AccountApiBaseUrl; point it at http://127.0.0.1:5080/api): sign-in, cloud config sync with revisions,
// heartbeat and one device per account, log tail, memory archive, announcement, avatar, update check,
// prices, verification codes, orders and the membership check.
// Licence and billing stay shut: check_membership always refuses and no order is ever paid by a
// request; only MarkPaid, called from a test's own code, can change an order's status.
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using static StandIns.StandInHost;

namespace StandIns
{
    public static class AccountServer
    {
        private sealed class Account
        {
            public string Password = "";
            public string? ActiveDevice;
            public int Revision;
            public JObject? Config;
            public readonly SortedDictionary<string, string> Memory = new();
        }

        private sealed record Order(string No, string User, string Plan, double Amount)
        {
            public string Status { get; set; } = "pending";
        }

        private static readonly object Gate = new();
        private static readonly Dictionary<string, Account> Accounts = new();
        private static readonly Dictionary<string, string> Tokens = new();
        private static readonly Dictionary<string, Order> Orders = new();
        private static readonly Dictionary<string, (string Code, DateTime Sent)> VerifyCodes = new();
        private static int _orderSeq;

        private static readonly Dictionary<string, (string Name, int Days, double Price)> Plans = new()
        {
            ["1month"] = ("月度会员", 30, 19.9),
            ["3month"] = ("季度会员", 90, 53.9),
            ["6month"] = ("半年会员", 180, 99.9),
            ["12month"] = ("年度会员", 365, 179.9),
        };

        /// <summary>映射账号服务器替身路由（/api/*.php）。</summary>
        public static void Map(WebApplication app)
        {
            app.MapPost("/api/login.php", Login);
            app.MapPost("/api/config.php", Config);
            app.MapPost("/api/memory.php", Memory);
            app.MapPost("/api/check_membership.php", CheckMembership);
            app.MapPost("/api/send_verify.php", SendVerify);
            app.MapPost("/api/payment.php", Payment);
            app.MapPost("/api/payment_query.php", PaymentQuery);
            app.MapGet("/api/pay.php", PayPage);
            app.MapGet("/api/prices.php", () => Reply(0, "ok", new JObject(Plans.Select(p =>
                new JProperty(p.Key, new JObject { ["name"] = p.Value.Name, ["days"] = p.Value.Days, ["price"] = p.Value.Price })))));
            app.MapGet("/api/announcement.php", Announcement);
            app.MapGet("/api/avatar.php", Avatar);
            app.MapGet("/api/check_update.php", CheckUpdate);
        }

        /// <summary>仅供测试代码调用：把一笔订单标为已支付。程序能发出的任何请求都不会让订单变成已支付。</summary>
        public static bool MarkPaid(string orderNo)
        {
            lock (Gate)
            {
                if (!Orders.TryGetValue(orderNo, out var order)) return false;
                order.Status = "paid";
                return true;
            }
        }

        private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

        private static Account? ByToken(string? token, out string user)
        {
            user = "";
            return token != null && Tokens.TryGetValue(token, out user!) ? Accounts[user] : null;
        }

        /// <summary>登录：首次登录即注册（记下密码），此后密码必须一致；登录的设备接管账号，旧设备下次心跳被顶下线。</summary>
        private static async Task<IResult> Login(HttpRequest request)
        {
            var body = await ReadJsonAsync(request) ?? new JObject();
            string user = body["account"]?.ToString().Trim() ?? "", password = body["password"]?.ToString() ?? "";
            string device = body["device_id"]?.ToString() ?? "";
            if (user.Length == 0 || password.Length == 0) return Reply(1, "账号和密码不能为空");
            lock (Gate)
            {
                if (!Accounts.TryGetValue(user, out var acc))
                    Accounts[user] = acc = new Account { Password = password };
                else if (acc.Password != password)
                    return Reply(2, "账号或密码错误");
                if (device.Length > 0) acc.ActiveDevice = device;
                string token = NewToken();
                Tokens[token] = user;
                return Reply(0, "登录成功", new JObject { ["token"] = token, ["username"] = user, ["device_id"] = device });
            }
        }

        /// <summary>云端配置：get / save / clear / heartbeat / push_log。409 = 账号无效、被其他设备顶下线或保存时的修订号过期。</summary>
        private static async Task<IResult> Config(HttpRequest request)
        {
            var body = await ReadJsonAsync(request) ?? new JObject();
            string device = body["device_id"]?.ToString() ?? "";
            lock (Gate)
            {
                var acc = ByToken(body["token"]?.ToString(), out _);
                if (acc == null) return Reply(409, "账号无效，请重新登录");
                if (device.Length == 0) return Reply(1, "缺少设备ID");
                // The first device to show up holds the account until another device signs in.
                acc.ActiveDevice ??= device;
                if (acc.ActiveDevice != device)
                    return Reply(409, "账号已在其他设备登录", new JObject { ["kicked"] = true });
                switch (body["action"]?.ToString())
                {
                    case "get":
                        return Reply(0, "ok", new JObject { ["revision"] = acc.Revision, ["config"] = acc.Config?.DeepClone() });
                    case "save":
                        if (body["config"] is not JObject config) return Reply(1, "config 必须是对象");
                        // Optimistic concurrency: a save based on an older revision gets the cloud copy back
                        // to merge. With nothing stored (new or cleared) there is nothing to lose, so it is taken.
                        int baseRevision = body["base_revision"]?.Value<int>() ?? -1;
                        if (acc.Config != null && baseRevision != acc.Revision)
                            return Reply(409, "配置已被更新，请合并后重试", new JObject { ["kicked"] = false, ["revision"] = acc.Revision, ["config"] = acc.Config.DeepClone() });
                        acc.Config = config;
                        return Reply(0, "已保存", new JObject { ["revision"] = ++acc.Revision });
                    case "clear":
                        acc.Config = null;
                        return Reply(0, "云端配置已清空", new JObject { ["revision"] = ++acc.Revision });
                    case "heartbeat":
                        return Reply(0, "ok", new JObject { ["revision"] = acc.Revision, ["kicked"] = false });
                    case "push_log":
                        string tail = body["log_tail"]?.ToString() ?? "";
                        return Reply(0, "ok", new JObject { ["lines"] = tail.Length == 0 ? 0 : tail.Split('\n').Length });
                    default:
                        return Reply(400, "未知操作");
                }
            }
        }

        /// <summary>长期记忆档案：put 按 session_key 覆盖写入，get_all 列出该账号全部档案。</summary>
        private static async Task<IResult> Memory(HttpRequest request)
        {
            var body = await ReadJsonAsync(request) ?? new JObject();
            lock (Gate)
            {
                var acc = ByToken(body["token"]?.ToString(), out _);
                if (acc == null) return Reply(401, "登录已失效");
                switch (body["action"]?.ToString())
                {
                    case "put":
                        string key = body["session_key"]?.ToString() ?? "";
                        if (key.Trim().Length == 0) return Reply(1, "缺少 session_key");
                        acc.Memory[key] = body["summary"]?.ToString() ?? "";
                        return Reply(0, "ok", new JObject { ["count"] = acc.Memory.Count });
                    case "get_all":
                        return Reply(0, "ok", new JArray(acc.Memory.Select(m => new JObject { ["session_key"] = m.Key, ["summary"] = m.Value })));
                    default:
                        return Reply(400, "未知操作");
                }
            }
        }

        /// <summary>会员校验：替身不发放会员，始终拒绝（显式非零 code 且 is_vip=0）。</summary>
        private static async Task<IResult> CheckMembership(HttpRequest request)
        {
            var body = await ReadJsonAsync(request) ?? new JObject();
            lock (Gate)
            {
                if (ByToken(body["token"]?.ToString(), out _) == null) return Reply(401, "登录已失效，请重新登录");
                return Reply(403, "未开通会员", new JObject { ["is_vip"] = 0, ["remaining_days"] = 0 });
            }
        }

        /// <summary>发送邮箱验证码：同一邮箱 60 秒内只发一次，10 分钟内有效。没有邮件服务，验证码写到控制台。</summary>
        private static async Task<IResult> SendVerify(HttpRequest request)
        {
            var body = await ReadJsonAsync(request) ?? new JObject();
            string email = body["email"]?.ToString().Trim() ?? "", type = body["type"]?.ToString() ?? "register";
            if (!System.Text.RegularExpressions.Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) return Reply(1, "邮箱格式不正确");
            lock (Gate)
            {
                string key = type + ":" + email.ToLowerInvariant();
                if (VerifyCodes.TryGetValue(key, out var sent) && DateTime.UtcNow - sent.Sent < TimeSpan.FromSeconds(60))
                    return Reply(429, $"发送过于频繁，请 {60 - (int)(DateTime.UtcNow - sent.Sent).TotalSeconds} 秒后再试");
                string code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
                VerifyCodes[key] = (code, DateTime.UtcNow);
                Console.WriteLine($"[account stand-in] verify code for {email} ({type}): {code}");
                return Reply(0, "验证码已发送");
            }
        }

        /// <summary>创建订单（token 模式或 用户名+邮箱+验证码 模式）。订单一律待支付。</summary>
        private static async Task<IResult> Payment(HttpRequest request)
        {
            var body = await ReadJsonAsync(request) ?? new JObject();
            string plan = body["plan"]?.ToString() ?? "";
            lock (Gate)
            {
                string user;
                string? issued = null;
                if (body["token"] != null)
                {
                    if (ByToken(body["token"]!.ToString(), out user) == null) return Reply(401, "登录已失效，请重新登录");
                }
                else
                {
                    user = body["username"]?.ToString().Trim() ?? "";
                    string key = "recharge:" + (body["email"]?.ToString().Trim().ToLowerInvariant() ?? "");
                    if (!Accounts.ContainsKey(user)) return Reply(404, "用户不存在");
                    if (!VerifyCodes.TryGetValue(key, out var sent) || sent.Code != body["verify_code"]?.ToString()
                        || DateTime.UtcNow - sent.Sent > TimeSpan.FromMinutes(10))
                        return Reply(1, "验证码错误或已过期");
                    VerifyCodes.Remove(key);
                    issued = NewToken();
                    Tokens[issued] = user;
                }
                if (!Plans.TryGetValue(plan, out var p)) return Reply(1, "套餐不存在");
                var order = new Order($"SO{DateTime.Now:yyyyMMddHHmmss}{++_orderSeq:D4}", user, plan, p.Price);
                Orders[order.No] = order;
                string payUrl = $"{request.Scheme}://{request.Host}/api/pay.php?order_no={order.No}";
                return Reply(0, "订单创建成功", new JObject { ["pay_url"] = payUrl, ["order_no"] = order.No, ["token"] = issued, ["amount"] = p.Price });
            }
        }

        /// <summary>支付页：替身不收款，只显示订单。</summary>
        private static IResult PayPage(string? order_no)
        {
            lock (Gate)
            {
                if (order_no == null || !Orders.TryGetValue(order_no, out var o)) return Results.NotFound("订单不存在");
                return Results.Text($"订单 {o.No}\n套餐 {Plans[o.Plan].Name}，金额 ¥{o.Amount:F2}\n状态 {o.Status}\n本地替身服务器不收款，订单不会变为已支付。\n", "text/plain; charset=utf-8");
            }
        }

        /// <summary>查询订单：状态放在顶层 status。</summary>
        private static async Task<IResult> PaymentQuery(HttpRequest request)
        {
            var body = await ReadJsonAsync(request) ?? new JObject();
            lock (Gate)
            {
                if (ByToken(body["token"]?.ToString(), out var user) == null) return Reply(401, "登录已失效，请重新登录");
                if (!Orders.TryGetValue(body["order_no"]?.ToString() ?? "", out var o) || o.User != user) return Reply(404, "订单不存在");
                return Reply(0, "ok", new JObject { ["order_no"] = o.No, ["amount"] = o.Amount }, new JObject { ["status"] = o.Status });
            }
        }

        private static IResult Announcement(string? type)
        {
            lock (Gate)
            {
                int pending = Orders.Values.Count(o => o.Status == "pending");
                string content = $"本地替身账号服务器（{type ?? "login"}）：{Accounts.Count} 个账号，{Accounts.Values.Count(a => a.ActiveDevice != null)} 台在线设备，{pending} 笔订单待支付。会员与支付在此不可用。";
                return Reply(0, "ok", new JObject { ["content"] = content });
            }
        }

        /// <summary>头像：按用户名生成的 PNG，ETag 为其 SHA-256（大写十六进制，与程序记下的哈希一致），匹配时回 304。</summary>
        private static IResult Avatar(HttpContext ctx, string? token)
        {
            string user;
            lock (Gate)
                if (ByToken(token, out user) == null) return Results.Text("token invalid", "text/plain", statusCode: 401);
            var png = AiProviders.PromptPicture("avatar:" + user, 48, 48);
            string etag = Convert.ToHexString(SHA256.HashData(png));
            if (ctx.Request.Headers.IfNoneMatch.Any(v => v != null && v.Trim('"').Equals(etag, StringComparison.OrdinalIgnoreCase)))
                return Results.StatusCode(304);
            ctx.Response.Headers.ETag = "\"" + etag + "\"";
            return Results.Bytes(png, "image/png");
        }

        /// <summary>检查更新：替身没有更新包可发，更新入口开着、版本为空（程序读作已是最新版本）。</summary>
        private static IResult CheckUpdate()
            => Reply(0, "ok", new JObject { ["entry_enabled"] = 1, ["version"] = "", ["url"] = "", ["notes"] = "", ["sha256"] = "" });
    }
}
