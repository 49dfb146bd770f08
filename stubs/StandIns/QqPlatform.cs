// Stands in for the QQ official bot platform: the token service (bots.qq.com/app/getAppAccessToken) and
// the OpenAPI v2 host (api.sgroup.qq.com) with its WebSocket gateway. It issues access tokens to
// registered apps, runs the gateway (Hello, Identify, Resume, heartbeat, dispatch), accepts the REST
// calls the program makes and keeps the platform's bookkeeping: message ids, the passive-reply rules
// (msg_id within 5 minutes, msg_seq unique, at most 5 replies), uploaded files and their file_info,
// groups and members. Apps come from configuration (--QqPlatform:Apps:<appId>=<secret>), from
// POST /_test/qq/apps or from RegisterApp; tests push events to the connected bot with PushAsync,
// read what the bot sent with Sent and drop its connection with Drop.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIns
{
    public static class QqPlatform
    {
        private const int GroupAndC2CIntent = 1 << 25;
        private const int TokenSeconds = 7200;
        private const int FileTtlSeconds = 3600;
        private const int HeartbeatMs = 41250;

        private static readonly object Gate = new();
        private static readonly Dictionary<string, BotApp> Apps = new();
        private static readonly Dictionary<string, (string AppId, DateTime Expires)> Tokens = new();
        private static readonly Dictionary<string, Session> Sessions = new();
        private static readonly Dictionary<string, MessageRecord> Messages = new();
        private static readonly Dictionary<string, StoredFile> Files = new();
        private static readonly List<JObject> SentLog = new();
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
        // Markdown material images are referenced as qqbot-media://<file_uuid>.
        private const string MediaScheme = "qqbot-media://";
        private static readonly Regex MdImage = new(@"!\[[^\]]*\]\((?<url>[^)\s]+)\)");

        private sealed class BotApp
        {
            public string Id = "", Secret = "", Name = "", BotId = "";
            public readonly Dictionary<string, Group> Groups = new();
            public readonly HashSet<string> Users = new();
        }

        private sealed class Group
        {
            public string Name = "";
            public bool BotInGroup = true;
            public string BotRole = "member";
            public readonly Dictionary<string, (string Nick, string Role)> Members = new();
            public readonly Dictionary<string, string> Invites = new();   // request id → inviter
        }

        private sealed class Session
        {
            public string Id = "", AppId = "";
            public long Seq;
            public WebSocket? Socket;
            public readonly List<JObject> Log = new();
            public readonly SemaphoreSlim SendLock = new(1, 1);
        }

        // Inbound messages (from members) and the bot's own messages; Scope is "group:<openid>" or "user:<openid>".
        private sealed class MessageRecord
        {
            public string AppId = "", Scope = "";
            public bool FromBot;
            public DateTime At;
            public readonly HashSet<long> Seqs = new();
        }

        private sealed class StoredFile
        {
            public string Uuid = "", AppId = "", Scope = "", Mime = "";
            public byte[] Data = Array.Empty<byte>();
            public DateTime Expires;
        }

        /// <summary>映射令牌、网关、OpenAPI 与测试钩子。</summary>
        public static void Map(WebApplication app)
        {
            foreach (var a in app.Configuration.GetSection("QqPlatform:Apps").GetChildren())
                RegisterApp(a.Key, a.Value ?? "");

            app.MapPost("/app/getAppAccessToken", (Delegate)IssueToken);
            app.MapGet("/gateway", (HttpContext c) => Authed(c, _ =>
                Json(new JObject { ["url"] = $"{(c.Request.IsHttps ? "wss" : "ws")}://{c.Request.Host}/websocket" })));
            app.Map("/websocket", RunGatewayAsync);
            app.MapGet("/users/@me", (HttpContext c) => Authed(c, a =>
                Json(new JObject { ["id"] = a.BotId, ["username"] = a.Name, ["avatar"] = "", ["union_openid"] = "" })));

            app.MapPost("/v2/groups/{id}/messages", (HttpContext c, string id) => PostMessageAsync(c, "group:" + id));
            app.MapPost("/v2/users/{id}/messages", (HttpContext c, string id) => PostMessageAsync(c, "user:" + id));
            app.MapPost("/v2/groups/{id}/files", (HttpContext c, string id) => UploadAsync(c, "group:" + id));
            app.MapPost("/v2/users/{id}/files", (HttpContext c, string id) => UploadAsync(c, "user:" + id));
            app.MapPost("/v2/markdown/images", (Delegate)((HttpContext c) => UploadAsync(c, "markdown")));
            app.MapGet("/download", Download);

            app.MapDelete("/v2/groups/{g}/messages/{m}", (HttpContext c, string g, string m) => Recall(c, g, m));
            app.MapGet("/v2/groups/{g}", (HttpContext c, string g) => WithGroup(c, g, false, (a, grp) =>
                Json(new JObject { ["group_openid"] = g, ["name"] = grp.Name })));
            app.MapGet("/v2/groups/{g}/bot_state", (HttpContext c, string g) => WithGroup(c, g, true, (a, grp) =>
                Json(new JObject { ["allowed"] = grp.BotInGroup })));
            app.MapGet("/v2/groups/{g}/members/{u}", (HttpContext c, string g, string u) => WithGroup(c, g, false, (a, grp) =>
                grp.Members.TryGetValue(u, out var m)
                    ? Json(new JObject { ["member_openid"] = u, ["nickname"] = m.Nick, ["member_role"] = m.Role.ToLowerInvariant() })
                    : Error(404, 40440001, "成员不存在")));
            app.MapDelete("/v2/groups/{g}/members/{u}", (HttpContext c, string g, string u) => ManageMemberAsync(c, g, u, "kick"));
            app.MapPatch("/v2/groups/{g}/members/{u}/mute", (HttpContext c, string g, string u) => ManageMemberAsync(c, g, u, "mute"));
            app.MapPost("/v2/groups/{g}/join_requests/{r}", AnswerInviteAsync);

            app.MapPost("/_test/qq/apps", async (HttpContext c) =>
            {
                var b = await StandInHost.ReadJsonAsync(c.Request) ?? new JObject();
                RegisterApp(b.Value<string>("appId") ?? "", b.Value<string>("clientSecret") ?? "", b.Value<string>("name") ?? "");
                return Results.Ok();
            });
        }

        #region Test API

        /// <summary>登记一个机器人应用（appId、clientSecret、机器人名）。</summary>
        public static void RegisterApp(string appId, string secret, string name = "")
        {
            if (appId.Length == 0 || secret.Length == 0) throw new ArgumentException("appId and clientSecret are required");
            lock (Gate)
            {
                if (Apps.TryGetValue(appId, out var known)) { known.Secret = secret; return; }
                Apps[appId] = new BotApp
                {
                    Id = appId, Secret = secret,
                    Name = name.Length > 0 ? name : "Bot" + appId,
                    BotId = Hash("bot|" + appId)[..20]
                };
            }
        }

        /// <summary>机器人发出的全部消息与操作（按时间顺序的副本）。</summary>
        public static List<JObject> Sent(string appId)
        {
            lock (Gate)
                return SentLog.Where(e => e.Value<string>("app_id") == appId).Select(e => (JObject)e.DeepClone()).ToList();
        }

        /// <summary>断开该应用的全部网关连接；会话保留，机器人可 Resume 并收到断开期间的事件。</summary>
        public static void Drop(string appId)
        {
            lock (Gate)
                foreach (var s in Sessions.Values.Where(s => s.AppId == appId))
                {
                    s.Socket?.Abort();
                    s.Socket = null;
                }
        }

        /// <summary>
        /// 向该应用已连接的机器人推送事件。spec: app_id, type (group_at | group | c2c | member_add | member_remove | robot_invite),
        /// group_openid, user_openid, nick, role, content, attachments, description, bot_role。返回 {id, event_id, delivered}。
        /// </summary>
        public static async Task<JObject> PushAsync(JObject spec)
        {
            string appId = spec.Value<string>("app_id") ?? "", type = spec.Value<string>("type") ?? "";
            string g = spec.Value<string>("group_openid") ?? "", u = spec.Value<string>("user_openid") ?? "";
            string nick = spec.Value<string>("nick") ?? "", role = spec.Value<string>("role") ?? "member";
            string now = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
            string eventType, msgId = "";
            JObject d;
            lock (Gate)
            {
                if (!Apps.TryGetValue(appId, out var app)) throw new ArgumentException("unknown app " + appId);
                if (u.Length == 0) throw new ArgumentException("user_openid is required");
                Group? grp = null;
                if (type != "c2c")
                {
                    if (g.Length == 0) throw new ArgumentException("group_openid is required");
                    if (!app.Groups.TryGetValue(g, out grp)) app.Groups[g] = grp = new Group { Name = "群" + g[..Math.Min(6, g.Length)] };
                    if (spec.Value<string>("bot_role") is { Length: > 0 } botRole) grp.BotRole = botRole;
                }
                var attachments = spec["attachments"] as JArray ?? new JArray();
                switch (type)
                {
                    case "group_at":
                    case "group":
                        grp!.BotInGroup = true;
                        grp.Members[u] = (nick, role);
                        msgId = NewMessageId(appId, "group:" + g, false);
                        eventType = type == "group_at" ? "GROUP_AT_MESSAGE_CREATE" : "GROUP_MESSAGE_CREATE";
                        d = new JObject
                        {
                            ["id"] = msgId, ["content"] = spec.Value<string>("content") ?? "", ["timestamp"] = now,
                            ["group_id"] = g, ["group_openid"] = g,
                            ["author"] = new JObject { ["id"] = u, ["member_openid"] = u, ["username"] = nick, ["member_role"] = role.ToUpperInvariant() },
                            ["attachments"] = attachments
                        };
                        if (type == "group_at")
                            d["mentions"] = new JArray(new JObject
                            {
                                ["id"] = BotOpenId(appId, g), ["member_openid"] = BotOpenId(appId, g),
                                ["nickname"] = app.Name, ["bot"] = true, ["is_you"] = true
                            });
                        break;
                    case "c2c":
                        app.Users.Add(u);
                        msgId = NewMessageId(appId, "user:" + u, false);
                        eventType = "C2C_MESSAGE_CREATE";
                        d = new JObject
                        {
                            ["id"] = msgId, ["content"] = spec.Value<string>("content") ?? "", ["timestamp"] = now,
                            ["author"] = new JObject { ["id"] = u, ["user_openid"] = u, ["username"] = nick },
                            ["attachments"] = attachments
                        };
                        break;
                    case "member_add":
                    case "member_remove":
                        if (type == "member_add") grp!.Members[u] = (nick, role);
                        else grp!.Members.Remove(u);
                        eventType = type == "member_add" ? "GROUP_MEMBER_ADD" : "GROUP_MEMBER_REMOVE";
                        d = new JObject
                        {
                            ["group_openid"] = g, ["member_openid"] = u,
                            ["op_member_openid"] = spec.Value<string>("op_user_openid") ?? u,
                            ["timestamp"] = DateTimeOffset.Now.ToUnixTimeSeconds()
                        };
                        break;
                    case "robot_invite":
                        // The bot is in the group once invited; declining the invitation takes it out again.
                        grp!.BotInGroup = true;
                        var requestId = "REQ_" + Guid.NewGuid().ToString("N")[..16];
                        grp.Invites[requestId] = u;
                        eventType = "GROUP_ADD_ROBOT";
                        d = new JObject
                        {
                            ["group_openid"] = g, ["op_member_openid"] = u, ["request_id"] = requestId,
                            ["description"] = spec.Value<string>("description") ?? "",
                            ["timestamp"] = DateTimeOffset.Now.ToUnixTimeSeconds()
                        };
                        msgId = requestId;
                        break;
                    default:
                        throw new ArgumentException("unknown event type " + type);
                }
            }
            var (eventId, delivered) = await DispatchAsync(appId, eventType, d);
            return new JObject { ["id"] = msgId, ["event_id"] = eventId, ["delivered"] = delivered };
        }

        #endregion

        #region Token and gateway

        private static async Task<IResult> IssueToken(HttpContext c)
        {
            var b = await StandInHost.ReadJsonAsync(c.Request);
            string appId = b?.Value<string>("appId") ?? "", secret = b?.Value<string>("clientSecret") ?? "";
            lock (Gate)
            {
                if (!Apps.TryGetValue(appId, out var app) || app.Secret != secret)
                    return Error(401, 100016, "invalid appid or secret");
                // A token is reused until its last 60 seconds, as the platform does; older tokens stay valid until they expire.
                var current = Tokens.Where(t => t.Value.AppId == appId).OrderByDescending(t => t.Value.Expires).FirstOrDefault();
                if (current.Key != null && current.Value.Expires > DateTime.UtcNow.AddSeconds(60))
                    return Json(new JObject
                    {
                        ["access_token"] = current.Key,
                        ["expires_in"] = ((int)(current.Value.Expires - DateTime.UtcNow).TotalSeconds).ToString()
                    });
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
                Tokens[token] = (appId, DateTime.UtcNow.AddSeconds(TokenSeconds));
                return Json(new JObject { ["access_token"] = token, ["expires_in"] = TokenSeconds.ToString() });
            }
        }

        private static string? AppOfToken(string? header)
        {
            if (header == null || !header.StartsWith("QQBot ", StringComparison.Ordinal)) return null;
            lock (Gate)
                return Tokens.TryGetValue(header[6..].Trim(), out var t) && t.Expires > DateTime.UtcNow ? t.AppId : null;
        }

        private static async Task RunGatewayAsync(HttpContext c)
        {
            if (!c.WebSockets.IsWebSocketRequest) { c.Response.StatusCode = 400; return; }
            using var ws = await c.WebSockets.AcceptWebSocketAsync();
            var sendLock = new SemaphoreSlim(1, 1);
            Session? session = null;
            await SendAsync(ws, sendLock, new JObject { ["op"] = 10, ["d"] = new JObject { ["heartbeat_interval"] = HeartbeatMs } });
            try
            {
                // The connection is never closed for missed heartbeats. Op 1 only gets an op 11
                // reply, and no timer runs after Hello. The real gateway drops a bot that stops
                // sending heartbeats within the announced interval.
                while (ws.State == WebSocketState.Open)
                {
                    var frame = await ReceiveAsync(ws);
                    if (frame == null) break;
                    var d = frame["d"] as JObject ?? new JObject();
                    switch (frame.Value<int?>("op"))
                    {
                        case 1:
                            await SendAsync(ws, session?.SendLock ?? sendLock, new JObject { ["op"] = 11 });
                            break;
                        case 2:
                            var appId = AppOfToken(d.Value<string>("token"));
                            if (appId == null) { await RefuseAsync(ws, sendLock, 4004, "invalid token"); return; }
                            if ((d.Value<long?>("intents") ?? 0) == 0) { await RefuseAsync(ws, sendLock, 4013, "invalid intents"); return; }
                            if (((d.Value<long?>("intents") ?? 0) & GroupAndC2CIntent) == 0) { await RefuseAsync(ws, sendLock, 4014, "disallowed intents"); return; }
                            session = new Session { Id = Guid.NewGuid().ToString(), AppId = appId, Socket = ws };
                            lock (Gate) Sessions[session.Id] = session;
                            BotApp app;
                            lock (Gate) app = Apps[appId];
                            await SendDispatchAsync(session, "READY", new JObject
                            {
                                ["version"] = 1, ["session_id"] = session.Id,
                                ["user"] = new JObject { ["id"] = app.BotId, ["username"] = app.Name, ["bot"] = true },
                                ["shard"] = new JArray(0, 1)
                            });
                            break;
                        case 6:
                            Session? old;
                            var resumeApp = AppOfToken(d.Value<string>("token"));
                            // Sessions are never removed from Sessions, so any earlier session id
                            // can be resumed however long afterwards. Replay covers only the
                            // frames still in the 500-frame log. The real platform allows a resume
                            // only for a limited time after the connection is lost.
                            lock (Gate) Sessions.TryGetValue(d.Value<string>("session_id") ?? "", out old);
                            if (old == null || resumeApp != old.AppId)
                            {
                                await RefuseAsync(ws, sendLock, 4009, "session cannot be resumed");
                                return;
                            }
                            session = old;
                            long after = d.Value<long?>("seq") ?? 0;
                            await session.SendLock.WaitAsync();
                            try
                            {
                                session.Socket = ws;
                                // Events dispatched while the bot was away are replayed before RESUMED.
                                foreach (var missed in session.Log.Where(f => f.Value<long>("s") > after).ToList())
                                    await ws.SendAsync(Encoding.UTF8.GetBytes(missed.ToString(Formatting.None)), WebSocketMessageType.Text, true, default);
                            }
                            finally { session.SendLock.Release(); }
                            await SendDispatchAsync(session, "RESUMED", new JObject());
                            break;
                    }
                }
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException) { }
            finally
            {
                if (session != null && session.Socket == ws) session.Socket = null;
            }
        }

        private static async Task RefuseAsync(WebSocket ws, SemaphoreSlim sendLock, int code, string reason)
        {
            await SendAsync(ws, sendLock, new JObject { ["op"] = 9, ["d"] = false });
            await ws.CloseAsync((WebSocketCloseStatus)code, reason, default);
        }

        /// <summary>按会话序号发一条 op 0 事件并记入会话日志（供 Resume 补发）；返回事件 id 与送达的连接数。</summary>
        private static async Task<(string eventId, int delivered)> DispatchAsync(string appId, string t, JObject d)
        {
            List<Session> sessions;
            lock (Gate) sessions = Sessions.Values.Where(s => s.AppId == appId).ToList();
            var eventId = t + ":" + Guid.NewGuid().ToString("N");
            int delivered = 0;
            foreach (var s in sessions)
                if (await SendDispatchAsync(s, t, d, eventId)) delivered++;
            return (eventId, delivered);
        }

        private static async Task<bool> SendDispatchAsync(Session s, string t, JObject d, string? eventId = null)
        {
            await s.SendLock.WaitAsync();
            try
            {
                var frame = new JObject { ["op"] = 0, ["s"] = ++s.Seq, ["t"] = t, ["id"] = eventId ?? t + ":" + s.Seq, ["d"] = d.DeepClone() };
                s.Log.Add(frame);
                if (s.Log.Count > 500) s.Log.RemoveAt(0);
                if (s.Socket is not { State: WebSocketState.Open } ws) return false;
                try { await ws.SendAsync(Encoding.UTF8.GetBytes(frame.ToString(Formatting.None)), WebSocketMessageType.Text, true, default); }
                catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException) { return false; }
                return true;
            }
            finally { s.SendLock.Release(); }
        }

        private static async Task SendAsync(WebSocket ws, SemaphoreSlim sendLock, JObject frame)
        {
            await sendLock.WaitAsync();
            try { await ws.SendAsync(Encoding.UTF8.GetBytes(frame.ToString(Formatting.None)), WebSocketMessageType.Text, true, default); }
            finally { sendLock.Release(); }
        }

        private static async Task<JObject?> ReceiveAsync(WebSocket ws)
        {
            var buffer = new byte[16 * 1024];
            using var ms = new MemoryStream();
            WebSocketReceiveResult r;
            do
            {
                r = await ws.ReceiveAsync(buffer, default);
                if (r.MessageType == WebSocketMessageType.Close) return null;
                ms.Write(buffer, 0, r.Count);
            } while (!r.EndOfMessage);
            try { return JObject.Parse(Encoding.UTF8.GetString(ms.ToArray())); }
            catch (JsonException) { return new JObject(); }
        }

        #endregion

        #region OpenAPI

        private static async Task<IResult> PostMessageAsync(HttpContext c, string scope)
        {
            if (TokenRefusal(c, out var appId) is { } denied) return denied;
            var b = await StandInHost.ReadJsonAsync(c.Request);
            if (b == null) return Error(400, 40000000, "请求体不是有效的 JSON");
            lock (Gate)
            {
                var refusal = CheckTarget(appId, scope);
                if (refusal != null) return refusal;

                // Only msg_type 0 (text), 2 (markdown) and 7 (media) are accepted. The real
                // platform also accepts 3 (ark) and 4 (embed), which this stub refuses with
                // 40034004.
                switch (b.Value<int?>("msg_type") ?? 0)
                {
                    case 0:
                        if (string.IsNullOrWhiteSpace(b.Value<string>("content"))) return Error(400, 40034001, "content 不能为空");
                        break;
                    case 2:
                        var md = b["markdown"]?.Value<string>("content") ?? "";
                        if (md.Trim().Length == 0) return Error(400, 40034002, "markdown.content 不能为空");
                        // Markdown may only show images uploaded as markdown material, by their qqbot-media:// reference.
                        if (MdImage.Matches(md).Any(m => !Files.Values.Any(f => m.Groups["url"].Value == MediaScheme + f.Uuid && f.AppId == appId && f.Scope == "markdown")))
                            return Error(400, 50015911, "markdown 图片必须为平台图片");
                        break;
                    case 7:
                        var info = b["media"]?.Value<string>("file_info") ?? "";
                        if (!Files.TryGetValue(info, out var file) || file.AppId != appId || file.Scope != scope || file.Expires < DateTime.UtcNow)
                            return Error(400, 40034003, "file_info 无效或已过期");
                        break;
                    default:
                        return Error(400, 40034004, "不支持的 msg_type");
                }
                if (b["keyboard"] is { } kb)
                {
                    // Custom keyboards: at most 5 rows of at most 5 buttons, each with a label and an action.
                    if (kb["content"]?["rows"] is not JArray rows || rows.Count is 0 or > 5
                        || rows.Any(r => r["buttons"] is not JArray bs || bs.Count is 0 or > 5
                                         || bs.Any(x => string.IsNullOrEmpty(x["render_data"]?.Value<string>("label")) || x["action"] is not JObject)))
                        return Error(400, 40034005, "keyboard 格式错误（1-5 行，每行 1-5 个带 label 与 action 的按钮）");
                }

                var msgId = b.Value<string>("msg_id");
                if (!string.IsNullOrEmpty(msgId))
                {
                    if (!Messages.TryGetValue(msgId, out var src) || src.FromBot || src.AppId != appId || src.Scope != scope)
                        return Error(400, 40034006, "msg_id 无效或越权");
                    if (DateTime.UtcNow - src.At > TimeSpan.FromMinutes(5))
                        return Error(400, 40034007, "被动回复已超过 5 分钟时限");
                    long seq = b.Value<long?>("msg_seq") ?? 1;
                    if (src.Seqs.Contains(seq)) return Error(400, 40054005, "消息被去重，请检查请求msgseq");
                    if (src.Seqs.Count >= 5) return Error(400, 22009, "被动回复次数已达上限");
                    src.Seqs.Add(seq);
                }
                var id = NewMessageId(appId, scope, true);
                Record(appId, scope, "message", b, id);
                return Json(new JObject { ["id"] = id, ["timestamp"] = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz") });
            }
        }

        private static async Task<IResult> UploadAsync(HttpContext c, string scope)
        {
            if (TokenRefusal(c, out var appId) is { } denied) return denied;
            var b = await StandInHost.ReadJsonAsync(c.Request);
            if (b == null) return Error(400, 40000000, "请求体不是有效的 JSON");
            lock (Gate)
                if (scope != "markdown" && CheckTarget(appId, scope) is { } refusal) return refusal;
            int type = scope == "markdown" ? 1 : b.Value<int?>("file_type") ?? 0;
            if (type is < 1 or > 3) return Error(400, 850001, "file_type 不支持");

            byte[] data;
            var b64 = b.Value<string>("file_data");
            var url = b.Value<string>("url");
            try
            {
                if (!string.IsNullOrEmpty(b64)) data = Convert.FromBase64String(b64);
                else if (!string.IsNullOrEmpty(url)) data = await Http.GetByteArrayAsync(url);
                else return Error(400, 850002, "缺少 url 或 file_data");
            }
            catch (FormatException) { return Error(400, 850003, "file_data 不是有效的 base64"); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException or InvalidOperationException)
            {
                return Error(400, 850027, "下载远程文件失败: " + ex.Message);
            }
            var mime = SniffImage(data);
            if (data.Length == 0) return Error(400, 850004, "文件为空");
            if (type == 1 && mime == null) return Error(400, 850005, "图片格式不支持（仅 png/jpg/gif/webp）");

            var file = new StoredFile
            {
                Uuid = Guid.NewGuid().ToString("N"), AppId = appId, Scope = scope, Data = data,
                Mime = mime ?? (type == 2 ? "video/mp4" : "audio/silk"),
                Expires = DateTime.UtcNow.AddSeconds(FileTtlSeconds)
            };
            var fileInfo = Convert.ToBase64String(RandomNumberGenerator.GetBytes(30));
            var upload = new JObject { ["file_type"] = type, ["bytes"] = data.Length, ["file_uuid"] = file.Uuid, ["file_info"] = fileInfo };
            lock (Gate)
            {
                Files[fileInfo] = file;
                if (scope == "markdown")
                {
                    Record(appId, scope, "markdown_image", upload, file.Uuid);
                    return Json(new JObject { ["url"] = MediaScheme + file.Uuid });
                }
                var reply = new JObject { ["file_uuid"] = file.Uuid, ["file_info"] = fileInfo, ["ttl"] = FileTtlSeconds };
                Record(appId, scope, "upload", upload, file.Uuid);
                // srv_send_msg=true sends the file at once as a proactive media message.
                if (b.Value<bool?>("srv_send_msg") == true)
                {
                    var id = NewMessageId(appId, scope, true);
                    Record(appId, scope, "message", new JObject { ["msg_type"] = 7, ["media"] = new JObject { ["file_info"] = fileInfo } }, id);
                    reply["id"] = id;
                }
                return Json(reply);
            }
        }

        private static IResult Download(string? file_uuid, string? file_info)
        {
            StoredFile? file;
            lock (Gate)
                file = file_info != null && Files.TryGetValue(file_info, out var byInfo) ? byInfo
                    : Files.Values.FirstOrDefault(f => f.Uuid == file_uuid);
            return file == null ? Results.NotFound() : Results.Bytes(file.Data, file.Mime);
        }

        private static IResult Recall(HttpContext c, string g, string m) => WithGroup(c, g, false, (appId, grp) =>
        {
            if (!Messages.TryGetValue(m, out var rec) || rec.AppId != appId || rec.Scope != "group:" + g)
                return Error(404, 40062004, "消息不存在");
            if (rec.FromBot && DateTime.UtcNow - rec.At > TimeSpan.FromMinutes(2))
                return Error(400, 40062005, "超过撤回时限");
            // Members' messages need the bot to be a group admin.
            if (!rec.FromBot && !IsAdmin(grp.BotRole))
                return Error(403, 40062003, "无操作权限");
            Messages.Remove(m);
            Record(appId, "group:" + g, "recall", new JObject { ["message_id"] = m }, m);
            return Json(new JObject());
        });

        private static async Task<IResult> ManageMemberAsync(HttpContext c, string g, string u, string action)
        {
            var b = action == "mute" ? await StandInHost.ReadJsonAsync(c.Request) : null;
            return WithGroup(c, g, false, (appId, grp) =>
            {
                if (!IsAdmin(grp.BotRole)) return Error(403, 40062003, "无操作权限");
                if (!grp.Members.TryGetValue(u, out var member)) return Error(404, 40440001, "成员不存在");
                if (IsAdmin(member.Role)) return Error(403, 40062003, "无操作权限：不能处置管理员");
                if (action == "kick")
                {
                    grp.Members.Remove(u);
                    Record(appId, "group:" + g, "kick", new JObject { ["member_openid"] = u }, u);
                    return Json(new JObject());
                }
                if (!long.TryParse(b?["mute_seconds"]?.ToString(), out var seconds) || seconds < 0)
                    return Error(400, 40034008, "mute_seconds 无效");
                Record(appId, "group:" + g, "mute", new JObject { ["member_openid"] = u, ["mute_seconds"] = seconds }, u);
                return Json(new JObject());
            });
        }

        private static async Task<IResult> AnswerInviteAsync(HttpContext c, string g, string r)
        {
            var b = await StandInHost.ReadJsonAsync(c.Request);
            return WithGroup(c, g, true, (appId, grp) =>
            {
                if (!grp.Invites.Remove(r, out var inviter)) return Error(404, 40440002, "申请不存在或已处理");
                bool approve = b?.Value<bool?>("approve") == true;
                if (!approve) grp.BotInGroup = false;
                Record(appId, "group:" + g, "join_request", new JObject { ["request_id"] = r, ["inviter"] = inviter, ["approve"] = approve }, r);
                return Json(new JObject());
            });
        }

        #endregion

        #region Helpers

        /// <summary>按 Authorization 头认出应用；令牌无效或过期时给 401。</summary>
        private static IResult? TokenRefusal(HttpContext c, out string appId)
        {
            // App ids are never empty (RegisterApp refuses them), so "" stands for "no app".
            appId = AppOfToken(c.Request.Headers.Authorization) ?? "";
            return appId.Length == 0 ? Error(401, 11244, "token not exist or expire") : null;
        }

        private static IResult Authed(HttpContext c, Func<BotApp, IResult> then)
        {
            if (TokenRefusal(c, out var appId) is { } denied) return denied;
            lock (Gate) return then(Apps[appId]);
        }

        /// <summary>鉴权并取群；evenIfBotGone 为 false 时机器人已不在的群按「不在群」拒绝。</summary>
        private static IResult WithGroup(HttpContext c, string g, bool evenIfBotGone, Func<string, Group, IResult> then)
            => Authed(c, app => GroupRefusal(app, g, evenIfBotGone, out var grp) ?? then(app.Id, grp!));

        /// <summary>取群；群不存在，或机器人已不在群而 evenIfBotGone 为 false 时给出拒绝。</summary>
        private static IResult? GroupRefusal(BotApp app, string g, bool evenIfBotGone, out Group? grp)
        {
            if (!app.Groups.TryGetValue(g, out grp)) return Error(404, 11255, "群不存在");
            return grp.BotInGroup || evenIfBotGone ? null : Error(403, 11256, "机器人不在群中");
        }

        private static IResult? CheckTarget(string appId, string scope)
        {
            var app = Apps[appId];
            var id = scope[(scope.IndexOf(':') + 1)..];
            if (scope.StartsWith("group:")) return GroupRefusal(app, id, false, out _);
            return app.Users.Contains(id) ? null : Error(404, 11257, "用户未与机器人建立会话");
        }

        private static string NewMessageId(string appId, string scope, bool fromBot)
        {
            var id = "ROBOT1.0_" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).Replace('+', '-').Replace('/', '_');
            Messages[id] = new MessageRecord { AppId = appId, Scope = scope, FromBot = fromBot, At = DateTime.UtcNow };
            return id;
        }

        private static void Record(string appId, string scope, string kind, JObject body, string id)
        {
            SentLog.Add(new JObject
            {
                ["app_id"] = appId, ["kind"] = kind, ["scope"] = scope, ["id"] = id,
                ["at"] = DateTimeOffset.Now.ToString("O"), ["body"] = body.DeepClone()
            });
        }

        private static string BotOpenId(string appId, string group) => Hash(appId + "|" + group)[..32];

        private static string Hash(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)));

        private static bool IsAdmin(string role) => role.Equals("admin", StringComparison.OrdinalIgnoreCase) || role.Equals("owner", StringComparison.OrdinalIgnoreCase);

        private static string? SniffImage(byte[] b)
        {
            if (b.Length >= 4 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return "image/png";
            if (b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return "image/jpeg";
            if (b.Length >= 3 && b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46) return "image/gif";
            if (b.Length >= 12 && b[0] == 0x52 && b[1] == 0x49 && b[8] == 0x57 && b[9] == 0x45 && b[10] == 0x42 && b[11] == 0x50) return "image/webp";
            return null;
        }

        private static IResult Json(JToken body, int status = 200)
            => Results.Content(body.ToString(Formatting.None), "application/json", Encoding.UTF8, status);

        private static IResult Error(int status, int code, string message)
            => Json(new JObject { ["code"] = code, ["err_code"] = code, ["message"] = message, ["trace_id"] = Guid.NewGuid().ToString("N") }, status);

        #endregion
    }
}
