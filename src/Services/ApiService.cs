/*
 * Wraps the account server's HTTP endpoints: login, registration, password reset, verification
 * codes, membership and payments, cloud config, memory archives, heartbeat, log upload,
 * announcements, agreement, avatar and update check. Every instance shares one static HttpClient,
 * and every URL is built from the single BaseUrl read at startup. Most calls send a JSON body,
 * parse the reply as a JObject with code, msg and data fields, and turn it into a tuple.
 * Exceptions are caught and returned as failure tuples rather than thrown. The config, heartbeat
 * and log actions all go through CloudPostAsync to one endpoint, where code 409 marks a kicked or
 * invalid account. DownloadUpdateAsync is static and uses its own client so that a long download
 * is not bound by the shared 30-second timeout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelreRix.Services
{
    public class ApiService
    {
        /// <summary>
        /// Always points at SharedClient, so creating many ApiService instances does not create
        /// extra clients or connection pools.
        /// </summary>
        private readonly HttpClient _httpClient;
        // Read once per process from the AccountApiBaseUrl setting, so a run can point every account
        // call at another server (e.g. the local stand-in); blank keeps the real address.
        private static readonly string BaseUrl = AppConfig.Load().AccountApiBase;

        // ========== 共享单例 HttpClient ==========
        // HttpClient 本身是线程安全的，进程内复用同一实例，避免每次调用都新建连接池。
        private static readonly HttpClient SharedClient = CreateSharedClient();

        /// <summary>
        /// Runs once, during static initialization, to build the process-wide client.
        /// </summary>
        private static HttpClient CreateSharedClient()
        {
            // The 30-second timeout applies to every request made through _httpClient, including
            // the avatar download. An expired timeout throws, and each method's catch turns that
            // into a failure tuple.
            return new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        }

        /// <summary>
        /// Holds no per-instance state beyond the shared client, so instances can be created freely
        /// and used at the same time.
        /// </summary>
        public ApiService()
        {
            _httpClient = SharedClient;
        }

        /// <summary>
        /// 登录：返回 (success, msg, data)。
        /// </summary>
        public async Task<(bool success, string message, JObject data)> LoginAsync(string account, string password, string deviceId = null)
        {
            try
            {
                // A null deviceId is sent as an empty string, so the server always receives a
                // device_id field.
                var payload = new { account, password, device_id = deviceId ?? "" };
                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                // A non-2xx status does not stop the flow. The body is still read and parsed, so
                // an error page that is not JSON makes JObject.Parse throw, and that lands in the
                // catch below.
                var response = await _httpClient.PostAsync($"{BaseUrl}/login.php", content);

                string result = await response.Content.ReadAsStringAsync();
                var json = JObject.Parse(result);

                // A missing code gives null, and null == 0 is false, so a reply without a code
                // counts as failure. data is null whenever the field is absent or is not a JSON
                // object.
                return (json["code"]?.Value<int>() == 0, json["msg"]?.Value<string>() ?? "", json["data"] as JObject);
            }
            catch (Exception ex)
            {
                // The catch also receives JSON parse failures, so this network-error prefix covers
                // malformed server replies as well as connection problems.
                return (false, "网络错误: " + ex.Message, null);
            }
        }

        /// <summary>
        /// 云端通用 POST：返回 (code, msg, data)。
        /// </summary>
        private async Task<(int code, string msg, JObject data)> CloudPostAsync(object payload)
        {
            try
            {
                // Every action-based call funnels through here. Callers put action, token and
                // device_id into the payload, and this method only handles transport and the
                // code/msg/data envelope.
                string json = JsonConvert.SerializeObject(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(
                    $"{BaseUrl}/config.php",
                    content);
                string result = await response.Content.ReadAsStringAsync();

                // A missing code defaults to 1, which callers treat as a generic failure. Only the
                // 0 and 409 codes get special handling from callers.
                return (JObject.Parse(result)["code"]?.Value<int>() ?? 1, JObject.Parse(result)["msg"]?.Value<string>() ?? "", JObject.Parse(result)["data"] as JObject);
            }
            catch (Exception ex)
            {
                // -1 is reserved for transport and parse errors. It never matches 0 or 409 in
                // callers, so it always takes their plain-failure branch.
                return (-1, "网络错误: " + ex.Message, null);
            }
        }

        // ========== 配置中心（云存档） API ==========

        /// <summary>
        /// 拉取云端配置。code 409 表示账号无效。
        /// 返回 (ok, revision, config, 账号无效)。
        /// </summary>
        public async Task<(bool ok, int revision, JObject config, bool accountInvalid)> GetCloudConfigAsync(string token, string deviceId)
        {
            // Sends action "get". The reply's data must hold revision and config for the call to
            // count as a success.
            var payload = new { action = "get", token = token, device_id = deviceId };
            var (code, msg, data) = await CloudPostAsync(payload);
            // 409 is checked before the generic failure test, so an invalid account is reported
            // through accountInvalid rather than as an ordinary error.
            if (code == 409) return (false, 0, null, true);
            if (code != 0 || data == null) return (false, 0, null, false);
            int revision = data["revision"]?.Value<int>() ?? 0;
            return (true, revision, data["config"] as JObject, false);
        }

        /// <summary>
        /// 保存配置。基于 base_revision 的乐观并发：冲突时返回云端 revision 与 config。
        /// 返回 (ok, revision, conflict, config, kicked)。
        /// </summary>
        public async Task<(bool ok, int revision, bool conflict, JObject config, bool kicked)> SaveCloudConfigAsync(string token, string deviceId, JObject config, int baseRevision)
        {
            // base_revision is the revision the caller last saw. The server compares it with its
            // own copy to detect a concurrent write.
            var payload = new { action = "save", token = token, device_id = deviceId, config = config, base_revision = baseRevision };
            var (code, msg, data) = await CloudPostAsync(payload);
            // A 409 here means one of two things, told apart by data.kicked: the session was
            // displaced, or the save lost a revision race.
            if (code == 409)
            {
                // Without a data object, kicked defaults to false, so a bare 409 is reported as a
                // conflict with revision 0 and a null config.
                bool kicked = data?["kicked"]?.Value<bool>() ?? false;
                int revision = data?["revision"]?.Value<int>() ?? 0;
                // conflict is always the inverse of kicked. For example, kicked=false gives
                // (false, serverRevision, true, serverConfig, false), and the caller can merge
                // with the server's copy and retry using serverRevision as the new base.
                return (false, revision, !kicked, data?["config"] as JObject, kicked);
            }
            // On success only the new revision is returned and config is null. The caller keeps
            // the config it just sent.
            if (code != 0 || data == null) return (false, 0, false, null, false);
            int savedRevision = data["revision"]?.Value<int>() ?? 0;
            return (true, savedRevision, false, null, false);
        }

        /// <summary>
        /// 清空云端配置（恢复初始状态）。
        /// 与保存共用同一 config.php，差别是 action=clear。
        /// 返回 (ok, revision, 账号无效, msg)。
        /// </summary>
        public async Task<(bool ok, int revision, bool accountInvalid, string msg)> ClearCloudConfigAsync(string token, string deviceId)
        {
            // Uses the same envelope as save, but with no config or base_revision, so the clear is
            // not checked against the caller's revision.
            var payload = new { action = "clear", token = token, device_id = deviceId };
            var (code, msg, data) = await CloudPostAsync(payload);
            // msg is passed through on every branch so the caller can show the server's text even
            // on success.
            if (code == 409) return (false, 0, true, msg);
            if (code != 0 || data == null) return (false, 0, false, msg);
            int revision = data["revision"]?.Value<int>() ?? 0;
            return (true, revision, false, msg);
        }

        // ========== 长期记忆云端镜像（memory.php） ==========
        // 按 token 归属，按显式 action 区分写入与读取。

        /// <summary>上传/更新一个历史档的摘要卡片。</summary>
        public async Task SaveMemoryArchiveAsync(string token, string sessionKey, string summary)
        {
            try
            {
                // session_key identifies one archive, so sending the same key again updates its
                // summary rather than adding a second card.
                var payload = new { action = "put", token, session_key = sessionKey, summary };
                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                // The response is neither read nor checked. A server-side rejection is therefore
                // indistinguishable from success, and only exceptions are swallowed below.
                await _httpClient.PostAsync($"{BaseUrl}/memory.php", content);
            }
            catch { /* 云端同步失败不影响本地功能 */ }
        }

        /// <summary>拉取该 token 下全部历史档摘要，返回 (ok, [(session_key, summary)])。</summary>
        public async Task<(bool ok, List<(string sessionKey, string summary)> items)> GetMemoryArchivesAsync(string token)
        {
            try
            {
                // Sends only the token, because the server scopes the archives by account, not by
                // device.
                var payload = new { action = "get_all", token };
                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync($"{BaseUrl}/memory.php", content);
                var result = JObject.Parse(await response.Content.ReadAsStringAsync());
                // A missing code compares null != 0 as true, so the call fails and returns a null
                // list rather than an empty one.
                if (result["code"]?.Value<int>() != 0) return (false, null);
                var list = new List<(string, string)>();
                // If data is absent or is not an array, the method still returns ok with an empty
                // list.
                if (result["data"] is JArray arr)
                    foreach (var item in arr)
                    {
                        string sessionKey = item["session_key"]?.ToString() ?? "";
                        string summary = item["summary"]?.ToString() ?? "";
                        // Entries with a blank session_key are dropped, so every returned pair has
                        // a usable key. Summaries may be empty.
                        if (!string.IsNullOrWhiteSpace(sessionKey)) list.Add((sessionKey, summary));
                    }
                return (true, list);
            }
            catch { return (false, null); }
        }

        /// <summary>
        /// 会话心跳：查询是否被顶号/被踢下线，间隔由调用方控制。
        /// 返回 (ok, revision, 被踢/账号无效, msg)。
        /// </summary>
        public async Task<(bool ok, int revision, bool kicked, string msg)> CloudHeartbeatAsync(string token, string deviceId)
        {
            // Reuses the config endpoint. The revision in a successful reply lets the caller see
            // whether another device saved since its last read.
            var payload = new { action = "heartbeat", token = token, device_id = deviceId };
            var (code, msg, data) = await CloudPostAsync(payload);
            // 409 is reported as kicked, which covers both a displaced session and an invalid
            // account. The caller cannot tell the two apart from this tuple.
            if (code == 409) return (false, 0, true, msg);
            if (code != 0 || data == null) return (false, 0, false, msg);
            int revision = data["revision"]?.Value<int>() ?? 0;
            return (true, revision, false, msg);
        }

        // ========== 诊断日志上报（push_log） ==========
        // 与配置存档共用同一个 config.php，由服务端 push_log 路由处理。

        public async Task<(bool ok, bool accountInvalid)> CloudPushLogAsync(string token, string deviceId, string logTail)
        {
            // log_tail is sent as given, with no trimming or size cap on this side.
            var payload = new { action = "push_log", token = token, device_id = deviceId, log_tail = logTail };
            var (code, msg, _) = await CloudPostAsync(payload);
            if (code == 409) return (false, true);
            // Any code other than 0 and 409, including -1 for network errors, gives (false,
            // false).
            return (code == 0, false);
        }

        // ========== 账号系统API ==========

        /// <summary>
        /// 用户注册。
        /// </summary>
        public async Task<(bool success, string message)> RegisterAsync(string username, string email, string password, string verifyCode)
        {
            try
            {
                // Unlike the login call, no device id is sent. verify_code is the emailed code
                // obtained through SendVerifyCodeAsync with type "register".
                var payload = new
                {
                    username,
                    email,
                    password,
                    verify_code = verifyCode
                };
                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(
                    $"{BaseUrl}/register.php",
                    content);
                
                string result = await response.Content.ReadAsStringAsync();
                var json = JObject.Parse(result);
                
                // A missing code defaults to 1, so a reply without one counts as failure.
                int code = json["code"]?.Value<int>() ?? 1;
                string msg = json["msg"]?.Value<string>() ?? "";
                
                return (code == 0, msg);
            }
            catch (Exception ex)
            {
                return (false, "网络错误: " + ex.Message);
            }
        }
        
        /// <summary>
        /// 重置密码（邮箱验证码）
        /// </summary>
        public async Task<(bool success, string message)> ResetPasswordAsync(string email, string code, string newPassword)
        {
            try
            {
                // code is the emailed verification code, presumably requested beforehand through
                // SendVerifyCodeAsync with a reset-related type.
                var payload = new 
                { 
                    email, 
                    code, 
                    new_password = newPassword 
                };
                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(
                    $"{BaseUrl}/reset_password.php",
                    content);
                
                string result = await response.Content.ReadAsStringAsync();
                var json = JObject.Parse(result);
                
                // As in login, a null code fails the == 0 test, so only an explicit 0 counts as
                // success.
                return (json["code"]?.Value<int>() == 0, json["msg"]?.Value<string>() ?? "");
            }
            catch (Exception ex)
            {
                return (false, "网络错误: " + ex.Message);
            }
        }
        
        /// <summary>
        /// 发送验证码
        /// </summary>
        public async Task<(bool success, string message)> SendVerifyCodeAsync(string email, string type = "register")
        {
            try
            {
                // type defaults to "register". The server's reply msg is returned as-is for
                // display.
                var payload = new { email, type };
                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(
                    $"{BaseUrl}/send_verify.php",
                    content);
                
                string result = await response.Content.ReadAsStringAsync();
                var json = JObject.Parse(result);
                
                return (json["code"]?.Value<int>() == 0, json["msg"]?.Value<string>() ?? "");
            }
            catch (Exception ex)
            {
                return (false, "网络错误: " + ex.Message);
            }
        }
        
        // ========== 会员系统API ==========
        
        /// <summary>检查会员状态（兼容旧代码，token 鉴权模式）</summary>
        public async Task<(bool success, bool isVip, double remainingDays, string message)> CheckMembershipAsync(string token)
        {
            // Drops the errorCode. Callers that need to tell an expired token apart from a
            // non-member should call the detailed version instead.
            var (s, v, d, m, _) = await CheckMembershipDetailedAsync(token);
            return (s, v, d, m);
        }

        /// <summary>
        /// Whole days or more are shown as days with up to two decimals, otherwise as hours with up
        /// to one decimal. For example, 1.234 gives "1.23天", 0.5 gives "12小时", and 0.04 gives 0.96
        /// hours, which rounds to "1小时".
        /// </summary>
        public static string FormatRemaining(double days) => days >= 1
            ? $"{days:0.##}天"
            : $"{days * 24:0.#}小时";
        
        /// <summary>
        /// 检查会员状态（完整版）
        /// 返回：(success, isVip, remainingDays, message, errorCode) — errorCode 为服务端 code，-1=网络错误
        /// </summary>
        public async Task<(bool success, bool isVip, double remainingDays, string message, int errorCode)> CheckMembershipDetailedAsync(string token)
        {
            try
            {
                // Only the token is sent, so membership is tied to the logged-in identity.
                var payload = new { token = token };
                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(
                    $"{BaseUrl}/check_membership.php", content);

                string result = await response.Content.ReadAsStringAsync();
                var json = JObject.Parse(result);
                
                // Unlike the other endpoints, a missing code defaults to 0 here, so a reply
                // without a code takes the member-data path and yields isVip false and 0 days
                // unless data says otherwise.
                int code = json["code"]?.Value<int>() ?? 0;
                
                if (code == 0)
                {
                    var data = json["data"] as JObject;
                    bool isVip = (data?["is_vip"]?.Value<int>() ?? 0) == 1;
                    double remainingDays = data?["remaining_days"]?.Value<double>() ?? 0;
                    
                    return (true, isVip, remainingDays, null, 0);
                }
                else
                {
                    // success stays true because the server did answer. The nonzero code is passed
                    // out as errorCode, and isVip is forced to false.
                    return (true, false, 0, json["msg"]?.Value<string>() ?? "未开通会员", code);
                }
            }
            catch (Exception ex)
            {
                // success=false together with errorCode -1 is the only combination that means the
                // request itself failed.
                return (false, false, 0, "网络错误: " + ex.Message, -1);
            }
        }
        
        /// <summary>
        /// 创建会员订阅（Token 模式）
        /// </summary>
        public async Task<(bool success, string message, string paymentUrl, string orderNo)> CreatePaymentAsync(string token, string plan)
        {
            try
            {
                // plan is a key from GetPricesAsync. The same payment.php endpoint also serves the
                // username-based order below.
                var payload = new { token = token, plan = plan };
                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(
                    $"{BaseUrl}/payment.php", content);
                
                string result = await response.Content.ReadAsStringAsync();
                var json = JObject.Parse(result);
                
                int code = json["code"]?.Value<int>() ?? 1;
                
                // On success, payUrl and orderNo may still be null if data lacks them. orderNo is
                // the value later passed to QueryPaymentAsync.
                if (code == 0)
                {
                    var data = json["data"] as JObject;
                    string payUrl = data?["pay_url"]?.Value<string>();
                    string orderNo = data?["order_no"]?.Value<string>();
                    return (true, "订单创建成功", payUrl, orderNo);
                }
                else
                {
                    return (false, json["msg"]?.Value<string>() ?? "创建订单失败", null, null);
                }
            }
            catch (Exception ex)
            {
                return (false, "网络错误: " + ex.Message, null, null);
            }
        }
        
        /// <summary>
        /// 创建会员订阅（按用户名，无需 token）
        /// </summary>
        public async Task<(bool success, string message, string paymentUrl, string orderNo, string token)> CreatePaymentByUserAsync(string username, string email, string plan, string verifyCode = "")
        {
            try
            {
                // No token is sent, so the server identifies the buyer by username and email, with
                // verify_code optional and defaulting to empty.
                var payload = new { username, email, plan, verify_code = verifyCode };
                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(
                    $"{BaseUrl}/payment.php", content);

                string result = await response.Content.ReadAsStringAsync();
                var json = JObject.Parse(result);
                
                int code = json["code"]?.Value<int>() ?? 1;
                
                if (code == 0)
                {
                    var data = json["data"] as JObject;
                    string payUrl = data?["pay_url"]?.Value<string>();
                    string orderNo = data?["order_no"]?.Value<string>();
                    // This path also returns a token issued by the server, which the caller can
                    // use for later token-based calls such as order queries.
                    string issuedToken = data?["token"]?.Value<string>();
                    return (true, "订单创建成功", payUrl, orderNo, issuedToken);
                }
                else
                {
                    return (false, json["msg"]?.Value<string>() ?? "创建订单失败", null, null, null);
                }
            }
            catch (Exception ex)
            {
                return (false, "网络错误: " + ex.Message, null, null, null);
            }
        }
        
        /// <summary>
        /// 验证用户名与邮箱是否匹配。
        /// </summary>
        public async Task<(bool success, string message)> VerifyUserAsync(string username, string email)
        {
            try
            {
                // Sends only the username and email. A success reply means the server accepted the
                // pair, and failure text defaults to "验证失败".
                var payload = new { username, email };
                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync($"{BaseUrl}/verify_user.php", content);
                
                string result = await response.Content.ReadAsStringAsync();
                var json = JObject.Parse(result);
                
                // A missing code fails the == 0 comparison, and a missing msg falls back to the
                // default failure text.
                return (json["code"]?.Value<int>() == 0, json["msg"]?.Value<string>() ?? "验证失败");
            }
            catch (Exception ex)
            {
                return (false, "网络错误: " + ex.Message);
            }
        }
        
        /// <summary>获取价格列表</summary>
        public async Task<(bool success, Dictionary<string, (string name, int days, double price)> prices)> GetPricesAsync()
        {
            try
            {
                // A plain GET with no token, so prices can be loaded before login.
                var response = await _httpClient.GetAsync($"{BaseUrl}/prices.php");
                
                string result = await response.Content.ReadAsStringAsync();
                var json = JObject.Parse(result);
                
                int code = json["code"]?.Value<int>() ?? 1;
                
                if (code == 0)
                {
                    var prices = new Dictionary<string, (string, int, double)>();
                    var data = json["data"] as JObject;
                    if (data != null)
                    {
                        // Each property name in data becomes a plan key. For example, data
                        // {"month":{"name":"…","days":30,"price":9.9}} gives prices["month"] =
                        // (name, 30, 9.9).
                        foreach (var prop in data.Properties())
                        {
                            // A plan value that is not an object, or lacks a field, still produces
                            // an entry with an empty name, 0 days or a 0 price.
                            var plan = prop.Value as JObject;
                            prices[prop.Name] = (
                                plan?["name"]?.Value<string>() ?? "",
                                plan?["days"]?.Value<int>() ?? 0,
                                plan?["price"]?.Value<double>() ?? 0
                            );
                        }
                    }
                    return (true, prices);
                }
                else
                {
                    return (false, null);
                }
            }
            catch (Exception)
            {
                return (false, null);
            }
        }
        
        /// <summary>查询订单状态</summary>
        public async Task<(bool success, string status)> QueryPaymentAsync(string token, string orderNo)
        {
            try
            {
                // Requires both the token and the order number from one of the CreatePayment
                // calls.
                var payload = new { token = token, order_no = orderNo };
                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(
                    $"{BaseUrl}/payment_query.php", content);

                string result = await response.Content.ReadAsStringAsync();
                var json = JObject.Parse(result);
                
                int code = json["code"]?.Value<int>() ?? 1;
                
                if (code == 0)
                {
                    // status is read from the top level of the reply, not from data. A missing
                    // status defaults to "pending".
                    string status = json["status"]?.Value<string>() ?? "pending";
                    return (true, status);
                }
                else
                {
                    // Every failure also reports "pending", so a polling caller keeps waiting
                    // rather than treating an error as a final state.
                    return (false, "pending");
                }
            }
            catch (Exception)
            {
                return (false, "pending");
            }
        }
        
        /// <summary>
        /// 获取最新公告（从服务器动态获取）
        /// </summary>
        public async Task<(bool success, string content)> GetAnnouncementAsync(string type = "login")
        {
            try
            {
                // type is placed directly into the query string, with "login" as the default.
                var response = await _httpClient.GetAsync($"{BaseUrl}/announcement.php?type={type}");
                
                string result = await response.Content.ReadAsStringAsync();
                var json = JObject.Parse(result);
                
                int code = json["code"]?.Value<int>() ?? 1;
                
                if (code == 0)
                {
                    var data = json["data"] as JObject;
                    string content = data?["content"]?.Value<string>() ?? "";
                    return (true, content);
                }
                else
                {
                    return (false, "");
                }
            }
            catch (Exception)
            {
                return (false, "");
            }
        }

        /// <summary>用户协议（公开读取）</summary>
        public async Task<(bool success, string content)> GetAgreementAsync()
        {
            try
            {
                    // A public GET with no token, so the agreement can be shown before
                    // registration.
                    var response = await _httpClient.GetAsync($"{BaseUrl}/agreement.php");
                    string result = await response.Content.ReadAsStringAsync();
                    var json = JObject.Parse(result);
                    // Only an explicit code 0 yields the content, and a missing content field
                    // becomes an empty string.
                    if (json["code"]?.Value<int>() == 0)
                    {
                        var data = json["data"] as JObject;
                        return (true, data?["content"]?.Value<string>() ?? "");
                    }
                    return (false, "");
                }
                catch (Exception)
                {
                    return (false, "");
            }
        }

        /// <summary>
        /// 下载云端头像（Token 鉴权，按登录身份取头像）。
        /// 返回 (ok, imageBytes, notModified)：304 时 ok=true 且 notModified=true。
        /// </summary>
        public async Task<(bool ok, byte[] data, bool notModified)> GetAvatarAsync(string token, string etag = null)
        {
            try
            {
                // The token is URL-escaped because it goes into the query string rather than the
                // body. The using block disposes the request message after the send.
                using (var request = new HttpRequestMessage(HttpMethod.Get,
                           $"{BaseUrl}/avatar.php?token={Uri.EscapeDataString(token)}"))
                {
                    // The stored ETag is wrapped in quotes to form a valid entity tag, so the
                    // server can answer 304 when the avatar has not changed.
                    if (!string.IsNullOrWhiteSpace(etag))
                        request.Headers.IfNoneMatch.Add(new System.Net.Http.Headers.EntityTagHeaderValue("\"" + etag + "\""));
                    var response = await _httpClient.SendAsync(request);
                    // 304 is checked first because it is not a success status, and
                    // IsSuccessStatusCode would otherwise turn it into a failure.
                    if (response.StatusCode == System.Net.HttpStatusCode.NotModified)
                        return (true, null, true);
                    if (!response.IsSuccessStatusCode)
                        return (false, null, false);
                    var contentType = response.Content.Headers.ContentType?.MediaType ?? "";
                    // A successful status is not enough. The body must also be an image type
                    // before its bytes are accepted as an avatar.
                    if (!contentType.StartsWith("image/"))
                        return (false, null, false); // 认证失败时后端返回文本而非图像
                    var data = await response.Content.ReadAsByteArrayAsync();
                    // An empty image body is reported as not ok, but the empty array is still
                    // returned.
                    return (data.Length > 0, data, false);
                }
            }
            catch { return (false, null, false); }
        }

        /// <summary>
        /// 检查更新
        /// <para>
        /// 返回元组：(success, entryEnabled, version, url, notes, sha256)
        /// <list type="bullet">
        /// <item><description><b>success=false</b>   → 请求/解析失败（网络异常、服务器返回 code!=0 等）</description></item>
        /// <item><description><b>success=true, entryEnabled=false</b> → 更新入口已关闭</description></item>
        /// <item><description><b>success=true, entryEnabled=true, version==""</b> → 当前无可用版本</description></item>
        /// <item><description><b>success=true, entryEnabled=true, version!=""</b> → 有可用更新</description></item>
        /// </list>
        /// </para>
        /// </summary>
        public async Task<(bool success, bool entryEnabled, string version, string url, string notes, string sha256)> CheckUpdateAsync()
        {
            try
            {
                // A public GET. The code defaults to -1, so a reply without one takes the failure
                // branch.
                var response = await _httpClient.GetAsync($"{BaseUrl}/check_update.php");
                
                string result = await response.Content.ReadAsStringAsync();
                var json = JObject.Parse(result);
                
                int code = json["code"]?.Value<int>() ?? -1;
                
                if (code == 0)
                {
                    var data = json["data"] as JObject;
                    // entry_enabled is read as an integer, where any nonzero value means enabled
                    // and a missing value means disabled.
                    bool entryEnabled = (data?["entry_enabled"]?.Value<int>() ?? 0) != 0;
                    string version = data?["version"]?.Value<string>() ?? "";
                    string updateUrl = data?["url"]?.Value<string>() ?? "";
                    string notes = data?["notes"]?.Value<string>() ?? "";
                    string sha256 = data?["sha256"]?.Value<string>() ?? "";
                    return (true, entryEnabled, version, updateUrl, notes, sha256);
                }
                else
                {
                    // On failure entryEnabled is reported as true with an empty version, so the
                    // caller sees no update rather than a closed update entry.
                    return (false, true, "", "", "", ""); // 请求失败，保留软件可用
                }
            }
            catch (Exception)
            {
                return (false, true, "", "", "", ""); // 网络错误，保留软件可用
            }
        }
        
        /// <summary>
        /// 下载更新文件
        /// <para>
        /// 用 HttpClient 下载，支持进度回调与取消
        /// </para>
        /// </summary>
        public static async Task<string> DownloadUpdateAsync(string url, string destPath, IProgress<double> progress, System.Threading.CancellationToken token)
        {
            // A separate client with a 30-minute timeout, so large files are not cut off by the
            // shared client's 30 seconds. It is disposed when the method returns.
            using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
            
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // to disk rather than buffered in memory. Non-success statuses throw out of this
            // method, because nothing here catches.
            using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            
            // When the server sends no Content-Length, total is -1 and no intermediate progress is
            // reported.
            long total = response.Content.Headers.ContentLength ?? -1;
            await using var stream = await response.Content.ReadAsStreamAsync(token);
            // FileMode.Create overwrites any existing file at destPath. FileShare.None blocks
            // other access while writing, and the final true enables asynchronous I/O.
            await using var file = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
            
            var buffer = new byte[81920];
            long read = 0;
            int n;
            // The token is passed to both the read and the write, so cancelling throws out of the
            // loop. The file is disposed and may be left partly written.
            while ((n = await stream.ReadAsync(buffer, token)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, n), token);
                read += n;
                if (total > 0)
                {
                    // The percentage is computed in double to avoid integer truncation. For
                    // example, 81,920 bytes of a 1,000,000-byte file reports 8.192.
                    progress?.Report((read * 100.0) / total);
                }
            }
            // 100 is always reported after the loop, even when the length was unknown, so the
            // caller gets a completion signal.
            progress?.Report(100);
            return destPath;
        }
    }
}
