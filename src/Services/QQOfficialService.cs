/*
 * Connects a bot to the QQ platform. It obtains and caches an app access token, keeps a WebSocket
 * gateway session alive with heartbeats and reconnects, and turns dispatch frames into .NET
 * events. StartAsync fetches the gateway URL, starts RunAsync in the background and waits up to 30
 * seconds for READY or RESUMED. RunAsync then runs RunSocketAsync once per connection, and
 * `_sessionId` and `_lastSeq` decide whether the next Hello resumes or identifies. REST calls go
 * through CallAsync, which attaches the token, retries once on 401 and marks a group invalid when
 * the error text says the bot is gone. Static caches map groups to the bot's own openid (persisted
 * as JSON under AppData) and members to nicknames.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelreRix.Services
{
    /// <summary>
    /// QQ 官方机器人 API v2 客户端（唯一消息通道）：AppAccessToken 鉴权、WebSocket 网关收事件
    /// （Hello → Identify/Resume → 心跳 → 事件分发，断线自动恢复/重连）、REST 发消息、上传富媒体与群管理。
    /// 令牌地址与 API 地址取自配置 QQOfficialTokenUrl / QQOfficialApiBaseUrl。
    /// </summary>
    public class QQOfficialService
    {
        /// <summary>机器人在某群的状态校验结果。</summary>
        public enum BotGroupPermission { Unknown, Allowed, NotAllowed }

        // GROUP_AND_C2C_EVENT: group @ / group messages, C2C messages and the group robot and member events.
        private const int Intents = 1 << 25;

        /// <summary>
        /// One static client serves token and REST calls for all instances; its 30-second timeout
        /// surfaces in CallAsync as an exception message.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private static readonly string DataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelreRix");
        /// <summary>
        /// The file lives in the MelreRix folder under the roaming application data directory.
        /// </summary>
        private static readonly string BotOpenIdFile = Path.Combine(DataDir, "bot_openid_cache.json");
        /// <summary>
        /// Serializes writes and deletion of the cache file; the dictionary itself is already
        /// concurrent.
        /// </summary>
        private static readonly object BotOpenIdIo = new object();
        // Group openid → the bot's member openid in that group (learnt from @ mentions, kept across runs).
        private static readonly ConcurrentDictionary<string, string> BotOpenIds = LoadBotOpenIds();
        // Member openid → nickname seen on events or member lookups.
        private static readonly ConcurrentDictionary<string, string> MemberNicks = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// IsGroupGoneError matches these as case-insensitive substrings of error text, in both
        /// Chinese and English.
        /// </summary>
        private static readonly string[] GroupGoneMarkers =
            { "群不存在", "不在群", "已被移出", "group not exist", "group not found", "not in group", "not in the group" };

        /// <summary>当前运行的实例（群选择窗口等无引用处使用）。</summary>
        public static QQOfficialService? ActiveInstance { get; set; }

        /// <summary>收到群 @ / 群消息 / 私聊消息。</summary>
        public event EventHandler<QQOfficialMessageEventArgs>? OnMessage;
        /// <summary>成员入群（GROUP_MEMBER_ADD）。</summary>
        public event EventHandler<QQOfficialMemberEventArgs>? OnGroupMemberJoin;
        /// <summary>成员退群（GROUP_MEMBER_REMOVE）。</summary>
        public event EventHandler<QQOfficialMemberEventArgs>? OnGroupMemberLeave;
        /// <summary>机器人被邀请入群（GROUP_ADD_ROBOT）。</summary>
        public event EventHandler<QQOfficialGroupRequestEventArgs>? OnGroupJoinRequest;
        /// <summary>连接状态变化。</summary>
        public event EventHandler<string>? OnStatusChanged;
        /// <summary>错误。</summary>
        public event EventHandler<string>? OnError;
        /// <summary>接口调用日志。</summary>
        public event EventHandler<string>? OnApiLog;

        private readonly AppConfig _config;
        /// <summary>
        /// Serializes token renewal so that concurrent callers near expiry trigger a single
        /// request.
        /// </summary>
        private readonly SemaphoreSlim _tokenLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The reader loop and the heartbeat loop both send on the same ClientWebSocket, and only
        /// one send may be in progress at a time, so every frame goes through this lock.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Used as a set of group ids judged gone; the byte value is never read. It is in memory
        /// only, and MarkGroupAlive removes entries.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _invalidGroups = new ConcurrentDictionary<string, byte>();
        /// <summary>
        /// Empty until the first fetch; an empty token always forces a fetch.
        /// </summary>
        private string _token = "";
        private DateTime _tokenExpiresUtc = DateTime.MinValue;
        /// <summary>
        /// Replaced on every StartAsync; each connection loop keeps the token it was started with.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Empty means the next Hello sends Identify (op 2); otherwise it sends Resume (op 6).
        /// </summary>
        private string _sessionId = "";
        /// <summary>
        /// The sequence of the last dispatch. It is sent on Resume and in heartbeats; before any
        /// dispatch the heartbeat carries null.
        /// </summary>
        private long? _lastSeq;
        /// <summary>
        /// Volatile because the reader sets it on op 11 while the heartbeat loop reads it on
        /// another thread.
        /// </summary>
        private volatile bool _heartbeatAcked = true;
        /// <summary>
        /// Time of the last bot_state call, used to space calls two seconds apart.
        /// </summary>
        private DateTime _lastBotStateCall = DateTime.MinValue;

        /// <summary>bot_state 接口无权限（11253）时为 true，此时无法按权限过滤群。</summary>
        public bool BotStateUnavailable { get; private set; }

        /// <summary>
        /// Keeps the config reference, so the app id, secret and URLs are read on each use rather
        /// than copied.
        /// </summary>
        public QQOfficialService(AppConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// Trailing slashes are trimmed so a base ending in "/" plus "/gateway" gives a single
        /// slash.
        /// </summary>
        private string ApiBase => (_config.QQOfficialApiBaseUrl ?? "").TrimEnd('/');

        #region 静态缓存

        /// <summary>取机器人在该群的 openid（从 @ 事件学到）。</summary>
        public static bool TryGetBotOpenId(string groupId, out string botOpenId)
        {
            botOpenId = "";
            // An empty group id returns false without a lookup; a null key would make the
            // dictionary throw.
            return !string.IsNullOrEmpty(groupId) && BotOpenIds.TryGetValue(groupId, out botOpenId!);
        }

        /// <summary>取事件或成员查询中见过的成员昵称。</summary>
        public static bool TryGetMemberNick(string userId, out string nick)
        {
            nick = "";
            return !string.IsNullOrEmpty(userId) && MemberNicks.TryGetValue(userId, out nick!);
        }

        /// <summary>清空机器人 openid 缓存（内存与 bot_openid_cache.json）。</summary>
        public static void ClearBotOpenIdCache()
        {
            // Clears memory first, then deletes the file under the same lock used for writes.
            BotOpenIds.Clear();
            lock (BotOpenIdIo)
            {
                if (File.Exists(BotOpenIdFile)) File.Delete(BotOpenIdFile);
            }
        }

        /// <summary>错误文本是否表示「群不存在 / 机器人已不在群」。</summary>
        public static bool IsGroupGoneError(string err)
            => !string.IsNullOrWhiteSpace(err)
               && GroupGoneMarkers.Any(m => err.Contains(m, StringComparison.OrdinalIgnoreCase));

        /// <summary>该群是否已被判定失效（机器人已不在群）。</summary>
        public bool IsGroupInvalid(string groupId)
            => !string.IsNullOrEmpty(groupId) && _invalidGroups.ContainsKey(groupId);

        /// <summary>
        /// Runs once as the static field initializer. A missing, unreadable or malformed file
        /// yields an empty map instead of failing type initialization.
        /// </summary>
        private static ConcurrentDictionary<string, string> LoadBotOpenIds()
        {
            try
            {
                if (File.Exists(BotOpenIdFile))
                {
                    var map = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(BotOpenIdFile));
                    if (map != null) return new ConcurrentDictionary<string, string>(map);
                }
            }
            catch { }
            return new ConcurrentDictionary<string, string>();
        }

        private static void LearnBotOpenId(string groupId, string botOpenId)
        {
            if (string.IsNullOrEmpty(groupId) || string.IsNullOrEmpty(botOpenId)) return;
            // Skips the write when the mapping is unchanged, so repeated @ mentions in a group do
            // not rewrite the file.
            if (BotOpenIds.TryGetValue(groupId, out var known) && known == botOpenId) return;
            // Memory is updated before the file, and write failures are swallowed, so the value
            // still holds for this run if saving fails.
            BotOpenIds[groupId] = botOpenId;
            lock (BotOpenIdIo)
            {
                try
                {
                    Directory.CreateDirectory(DataDir);
                    // Each change rewrites the whole map as an indented JSON object of group
                    // openid to bot openid.
                    File.WriteAllText(BotOpenIdFile, JsonConvert.SerializeObject(
                        BotOpenIds.ToDictionary(kv => kv.Key, kv => kv.Value), Formatting.Indented));
                }
                catch { }
            }
        }

        private void MarkIfGroupGone(string? groupId, string err)
        {
            // Only acts when a group id was given, so calls such as user messages never mark
            // anything.
            if (groupId != null && IsGroupGoneError(err)) _invalidGroups[groupId] = 0;
        }

        /// <summary>群内又有动静（消息、邀请入群）：撤销失效标记并登记该群。</summary>
        private void MarkGroupAlive(string groupId)
        {
            _invalidGroups.TryRemove(groupId, out _);
            // Registers the group with an empty name; FetchGroupNameAsync can fill in the name
            // later.
            RuntimeGroupRegistry.Register(groupId, "");
        }

        #endregion

        #region 鉴权

        /// <summary>取 AccessToken（POST getAppAccessToken），到期前 60 秒内自动续期。</summary>
        public async Task<string> GetAccessTokenAsync()
        {
            // Example: with expires_in of 7200 the token is reused until 7140 seconds have passed,
            // and the next caller after that fetches a new one.
            await _tokenLock.WaitAsync();
            try
            {
                // The platform hands out a new token only in the last 60 s of the old one, so that is when it is renewed.
                if (_token.Length > 0 && DateTime.UtcNow < _tokenExpiresUtc.AddSeconds(-60))
                    return _token;
                // Credentials are checked only when a fetch is needed, so missing values surface
                // on the first call or on renewal.
                if (string.IsNullOrWhiteSpace(_config.QQOfficialAppId) || string.IsNullOrWhiteSpace(_config.QQOfficialAppSecret))
                    throw new InvalidOperationException("未填写 QQ 官方机器人 AppID / AppSecret");

                var body = new JObject { ["appId"] = _config.QQOfficialAppId, ["clientSecret"] = _config.QQOfficialAppSecret };
                using var resp = await Http.PostAsync(_config.QQOfficialTokenUrl,
                    new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json"));
                var text = await resp.Content.ReadAsStringAsync();
                // TryParse gives null for a non-JSON body; the token is then null, and the error
                // text falls back to the raw body.
                var json = TryParse(text);
                var token = json?.Value<string>("access_token");
                if (!resp.IsSuccessStatusCode || string.IsNullOrEmpty(token))
                    throw new InvalidOperationException("获取 AccessToken 失败: " + ErrorText(resp.StatusCode, json, text));

                // expires_in arrives as a string of seconds.
                long.TryParse(json!["expires_in"]?.ToString(), out var seconds);
                _token = token;
                // A missing, zero or non-numeric expires_in falls back to 7200 seconds.
                _tokenExpiresUtc = DateTime.UtcNow.AddSeconds(seconds > 0 ? seconds : 7200);
                OnApiLog?.Invoke(this, $"[官方API] AccessToken 已更新（{(seconds > 0 ? seconds : 7200)} 秒有效）");
                return _token;
            }
            finally
            {
                // Released in finally so that a failed fetch does not block later callers.
                _tokenLock.Release();
            }
        }

        /// <summary>QQ 富媒体域名（multimedia.nt.qq.com）的下载请求另带机器人令牌；其他域名不动。</summary>
        public async Task AuthorizeMediaRequestAsync(HttpRequestMessage request)
        {
            // A null or relative URI gives an empty host, and no header is added.
            var host = request.RequestUri?.IsAbsoluteUri == true ? request.RequestUri.Host : "";
            // Matches the exact host or any subdomain. A host such as "xmultimedia.nt.qq.com"
            // matches neither test, because the suffix test requires the leading dot.
            if (host.Equals("multimedia.nt.qq.com", StringComparison.OrdinalIgnoreCase)
                || host.EndsWith(".multimedia.nt.qq.com", StringComparison.OrdinalIgnoreCase))
                request.Headers.TryAddWithoutValidation("Authorization", "QQBot " + await GetAccessTokenAsync());
        }

        #endregion

        #region 网关

        /// <summary>取网关地址并建立 WebSocket 会话，等到 READY 才返回；失败时触发 OnError 并抛出。</summary>
        public async Task StartAsync()
        {
            // A new start replaces a session still running, so two sockets never deliver the same events.
            _cts?.Cancel();
            var cts = new CancellationTokenSource();
            _cts = cts;
            // A fresh start clears session state, so the first Hello identifies instead of
            // resuming.
            _sessionId = "";
            _lastSeq = null;
            // RunContinuationsAsynchronously keeps StartAsync's continuation off the reader thread
            // that completes this source, so frame handling is not stalled.
            var ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                OnStatusChanged?.Invoke(this, "正在连接 QQ 官方网关…");
                var ws = await OpenSocketAsync(cts.Token);
                // The receive loop runs in the background, and StartAsync only waits for the ready
                // signal.
                _ = Task.Run(() => RunAsync(ws, ready, cts.Token));
                // Completes on READY or RESUMED and faults if the first connection ends before
                // that. It throws TimeoutException after 30 seconds and is cancelled if this
                // session's token is cancelled by Stop or a later StartAsync.
                await ready.Task.WaitAsync(TimeSpan.FromSeconds(30), cts.Token);
            }
            catch (Exception ex)
            {
                // Cancels this attempt's token so a background loop that is still running stops as
                // well.
                cts.Cancel();
                var msg = ex is TimeoutException ? "等待网关 READY 超时" : ex.Message;
                OnError?.Invoke(this, "[官方机器人] 启动失败: " + msg);
                OnStatusChanged?.Invoke(this, "未连接");
                // Callers always get InvalidOperationException, whose message is either the
                // timeout text or the original message.
                throw new InvalidOperationException(msg, ex);
            }
        }

        /// <summary>断开网关会话并停止重连（停止 Bot 时调用）。</summary>
        public void Stop()
        {
            // Cancelling the session token ends the receive loop, which disposes the socket.
            _cts?.Cancel();
            // After this, a later Stop or StartAsync has nothing to cancel; RunAsync still holds
            // its own token, which is already cancelled.
            _cts = null;
            OnStatusChanged?.Invoke(this, "已断开");
        }

        private async Task<ClientWebSocket> OpenSocketAsync(CancellationToken ct)
        {
            // The gateway URL is fetched over REST on each connect, so reconnects also pick up a
            // new URL and renew the token if needed.
            var (ok, json, err) = await CallAsync(HttpMethod.Get, "/gateway");
            var url = (json as JObject)?.Value<string>("url");
            if (!ok || string.IsNullOrEmpty(url))
                throw new InvalidOperationException("获取网关地址失败: " + (ok ? "响应缺少 url" : err));

            var ws = new ClientWebSocket();
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The connect attempt is abandoned after 15 seconds or when the session is cancelled.
            connectCts.CancelAfter(TimeSpan.FromSeconds(15));
            try
            {
                await ws.ConnectAsync(new Uri(url), connectCts.Token);
                return ws;
            }
            catch
            {
                // The socket is disposed here because it is never returned to a caller.
                ws.Dispose();
                throw;
            }
        }

        /// <summary>会话主循环：一条连接结束后按退避重连（有会话则 Resume，否则重新 Identify）。</summary>
        private async Task RunAsync(ClientWebSocket ws, TaskCompletionSource<bool> ready, CancellationToken ct)
        {
            // The reconnect backoff starts at one second.
            var delay = TimeSpan.FromSeconds(1);
            while (!ct.IsCancellationRequested)
            {
                string reason;
                // A close, op 7 or op 9 returns a reason, and any exception, including a heartbeat
                // abort, becomes the reason. The socket is disposed after every connection.
                try { reason = await RunSocketAsync(ws, ready, ct); }
                catch (Exception ex) { reason = ex.Message; }
                finally { ws.Dispose(); }

                if (ct.IsCancellationRequested) return;
                // Before the first READY a failure belongs to StartAsync, which reports it.
                if (!ready.Task.IsCompleted)
                {
                    // The first connection failed: ready is faulted and the loop exits without
                    // reconnecting, leaving StartAsync to throw.
                    ready.TrySetException(new InvalidOperationException(reason));
                    return;
                }

                OnStatusChanged?.Invoke(this, $"网关连接断开（{reason}），正在重连…");
                // Retries until a socket opens; the next RunSocketAsync decides between Resume and
                // Identify when Hello arrives.
                while (true)
                {
                    try
                    {
                        await Task.Delay(delay, ct);
                        ws = await OpenSocketAsync(ct);
                        // The delay resets only after a successful connect.
                        delay = TimeSpan.FromSeconds(1);
                        break;
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (Exception ex)
                    {
                        OnError?.Invoke(this, "[官方机器人] 重连失败: " + ex.Message);
                        // Example: failed attempts wait 1, 2, 4, 8, 16, 32, then 60 seconds, and
                        // every wait after that stays at 60.
                        delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, 60));
                    }
                }
            }
        }

        /// <summary>处理一条连接上的全部帧，返回连接结束的原因。</summary>
        private async Task<string> RunSocketAsync(ClientWebSocket ws, TaskCompletionSource<bool> ready, CancellationToken ct)
        {
            // Linked to the session token, so the heartbeat stops both when this connection ends
            // and on Stop.
            using var hbCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            try
            {
                while (true)
                {
                    // Null means a Close frame arrived. A frame that is not a JSON object arrives
                    // as an empty object with no op and is ignored by the switch.
                    var frame = await ReceiveAsync(ws, ct);
                    if (frame == null)
                        return $"网关关闭连接 {(int?)ws.CloseStatus} {ws.CloseStatusDescription}".TrimEnd();

                    switch (frame.Value<int?>("op"))
                    {
                        case 10: // Hello
                            // The interval is in milliseconds; 41250 is used when Hello omits it.
                            int interval = frame["d"]?.Value<int?>("heartbeat_interval") ?? 41250;
                            var token = "QQBot " + await GetAccessTokenAsync();
                            // Resume sends seq 0 when no dispatch has been seen. Identify asks for
                            // the intents above with shard [0, 1], a single shard.
                            var identifyOrResume = _sessionId.Length > 0
                                ? new JObject
                                {
                                    ["op"] = 6,
                                    ["d"] = new JObject { ["token"] = token, ["session_id"] = _sessionId, ["seq"] = _lastSeq ?? 0 }
                                }
                                : new JObject
                                {
                                    ["op"] = 2,
                                    ["d"] = new JObject
                                    {
                                        ["token"] = token,
                                        ["intents"] = Intents,
                                        ["shard"] = new JArray(0, 1),
                                        ["properties"] = new JObject()
                                    }
                                };
                            await SendFrameAsync(ws, identifyOrResume, ct);
                            // Reset so that the first beat on this connection is not treated as a
                            // missed ACK from the previous one.
                            _heartbeatAcked = true;
                            // Not awaited; the loop ends when hbCts is cancelled on exit or after
                            // it aborts the socket.
                            _ = HeartbeatLoopAsync(ws, interval, hbCts.Token);
                            break;
                        case 0: // Dispatch
                            // Only an integer `s` updates the sequence; dispatches without one
                            // keep the previous value.
                            if (frame["s"]?.Type == JTokenType.Integer) _lastSeq = frame.Value<long>("s");
                            HandleDispatch(frame, ready);
                            break;
                        case 11: // Heartbeat ACK
                            _heartbeatAcked = true;
                            break;
                        case 1: // the server asks for a heartbeat now
                            // Sent at once and outside the heartbeat loop; it does not clear the
                            // ACK flag.
                            await SendFrameAsync(ws, HeartbeatFrame(), ct);
                            break;
                        case 7: // Reconnect: the next connection resumes this session
                            // `_sessionId` and `_lastSeq` are kept, so RunAsync's next connection
                            // sends Resume.
                            return "服务端要求重连";
                        case 9: // Invalid Session: resuming is no longer possible, so the next connection identifies anew
                            // Clearing the session makes the next Hello send Identify.
                            _sessionId = "";
                            _lastSeq = null;
                            return "会话无效（鉴权失败或会话已过期）";
                    }
                }
            }
            finally
            {
                // Cancelled on every exit, whether by return or exception, so this socket's
                // heartbeat loop stops before a reconnect.
                hbCts.Cancel();
            }
        }

        private async Task HeartbeatLoopAsync(ClientWebSocket ws, int intervalMs, CancellationToken ct)
        {
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // The first beat goes out one interval after Hello, not immediately.
                    await Task.Delay(intervalMs, ct);
                    // No ACK since the last beat: the link is dead without a close, so abort and let the reader reconnect.
                    if (!_heartbeatAcked)
                    {
                        // Abort makes the pending ReceiveAsync throw, and RunAsync records that
                        // exception as the reason.
                        ws.Abort();
                        return;
                    }
                    // Cleared before sending; an op 11 from the server sets it back.
                    _heartbeatAcked = false;
                    await SendFrameAsync(ws, HeartbeatFrame(), ct);
                }
            }
            catch { }
        }

        /// <summary>
        /// Example: after a dispatch with s = 42 the frame is {"op":1,"d":42}; before any dispatch
        /// d is null.
        /// </summary>
        private JObject HeartbeatFrame()
            => new JObject { ["op"] = 1, ["d"] = _lastSeq.HasValue ? new JValue(_lastSeq.Value) : JValue.CreateNull() };

        private async Task SendFrameAsync(ClientWebSocket ws, JObject frame, CancellationToken ct)
        {
            // The text is encoded before taking the lock so that the lock is held only for the
            // send.
            var bytes = Encoding.UTF8.GetBytes(frame.ToString(Formatting.None));
            await _sendLock.WaitAsync(ct);
            try { await ws.SendAsync(bytes, WebSocketMessageType.Text, true, ct); }
            finally { _sendLock.Release(); }
        }

        private static async Task<JObject?> ReceiveAsync(ClientWebSocket ws, CancellationToken ct)
        {
            // Reads in 16 KB chunks and joins the chunks in memory until EndOfMessage, so larger
            // frames arrive whole.
            var buffer = new byte[16 * 1024];
            using var ms = new MemoryStream();
            while (true)
            {
                var r = await ws.ReceiveAsync(buffer, ct);
                // A Close frame returns null even if partial data was buffered; the caller then
                // reads CloseStatus.
                if (r.MessageType == WebSocketMessageType.Close) return null;
                ms.Write(buffer, 0, r.Count);
                if (r.EndOfMessage) break;
            }
            // JSON that is not an object, or invalid text, becomes an empty object.
            return TryParse(Encoding.UTF8.GetString(ms.ToArray())) as JObject ?? new JObject();
        }

        private void HandleDispatch(JObject frame, TaskCompletionSource<bool> ready)
        {
            string t = frame.Value<string>("t") ?? "";
            var d = frame["d"] as JObject ?? new JObject();
            switch (t)
            {
                case "READY":
                    _sessionId = d.Value<string>("session_id") ?? "";
                    OnStatusChanged?.Invoke(this, "已连接，机器人: " + (d["user"]?.Value<string>("username") ?? ""));
                    // TrySetResult does nothing after the first time, so a READY or RESUMED on a
                    // reconnect only updates the status.
                    ready.TrySetResult(true);
                    break;
                case "RESUMED":
                    OnStatusChanged?.Invoke(this, "会话已恢复");
                    ready.TrySetResult(true);
                    break;
                case "GROUP_AT_MESSAGE_CREATE":
                case "GROUP_MESSAGE_CREATE":
                case "C2C_MESSAGE_CREATE":
                    // Raise catches subscriber exceptions, so a failing handler does not end the
                    // receive loop.
                    Raise(OnMessage, ParseMessage(t, d));
                    break;
                case "GROUP_MEMBER_ADD":
                case "GROUP_MEMBER_REMOVE":
                    // Str takes the first non-empty key in the order given; for example,
                    // group_openid wins over group_id.
                    var member = new QQOfficialMemberEventArgs
                    {
                        GroupId = Str(d, "group_openid", "group_id"),
                        UserId = Str(d, "member_openid", "user_openid", "openid"),
                        OpUserId = Str(d, "op_member_openid"),
                        Timestamp = Num(d, "timestamp") ?? 0
                    };
                    Raise(t == "GROUP_MEMBER_ADD" ? OnGroupMemberJoin : OnGroupMemberLeave, member);
                    break;
                case "GROUP_ADD_ROBOT":
                    var groupId = Str(d, "group_openid", "group_id");
                    // An invitation clears any invalid mark the group had.
                    MarkGroupAlive(groupId);
                    // RequestId prefers d.request_id and otherwise uses the event id. MsgSeq
                    // prefers d.msg_seq and otherwise uses the frame's sequence.
                    Raise(OnGroupJoinRequest, new QQOfficialGroupRequestEventArgs
                    {
                        GroupId = groupId,
                        UserId = Str(d, "op_member_openid"),
                        // The event id names the invitation for a later approval.
                        RequestId = Str(d, "request_id") is { Length: > 0 } rid ? rid : frame.Value<string>("id") ?? "",
                        Description = Str(d, "description", "reason"),
                        MsgSeq = Str(d, "msg_seq") is { Length: > 0 } seq ? seq : frame["s"]?.ToString() ?? ""
                    });
                    break;
                case "GROUP_DEL_ROBOT":
                    var gone = Str(d, "group_openid", "group_id");
                    // Removal only marks the group invalid and reports status; no event is raised.
                    _invalidGroups[gone] = 0;
                    OnStatusChanged?.Invoke(this, "机器人已被移出群 " + gone);
                    break;
                default:
                    // Event types not listed above are only logged.
                    OnApiLog?.Invoke(this, "[官方网关] 未处理的事件: " + t);
                    break;
            }
        }

        private QQOfficialMessageEventArgs ParseMessage(string t, JObject d)
        {
            var author = d["author"] as JObject ?? new JObject();
            bool isPrivate = t == "C2C_MESSAGE_CREATE";
            // IsAtMessage is true for group @ messages and also for private messages. UserId
            // prefers user_openid in private chats and member_openid in groups, falling back to
            // id; a role such as "admin" becomes "ADMIN".
            var args = new QQOfficialMessageEventArgs
            {
                IsPrivate = isPrivate,
                IsAtMessage = t != "GROUP_MESSAGE_CREATE",
                MessageId = Str(d, "id"),
                GroupId = isPrivate ? "" : Str(d, "group_openid", "group_id"),
                UserId = isPrivate ? Str(author, "user_openid", "id") : Str(author, "member_openid", "id"),
                NickName = Str(author, "username", "nickname", "member_nick"),
                MemberRole = Str(author, "member_role", "role").ToUpperInvariant(),
                Content = Str(d, "content"),
                // Mentions carry the structured @ targets (member_openid / user_openid) the handlers collect.
                Elements = d["mentions"] ?? d["message_elements"]
            };
            // A missing or non-array `attachments` adds nothing. For each attachment, URLs get a
            // scheme added, numbers that are absent or non-numeric are null, and FileUuid falls
            // back to ext_info.file_uuid.
            if (d["attachments"] is JArray atts)
            {
                foreach (var a in atts.OfType<JObject>())
                {
                    args.Attachments.Add(new QQOfficialAttachment
                    {
                        ContentType = Str(a, "content_type"),
                        Url = WithScheme(Str(a, "url")),
                        FileInfo = Str(a, "file_info"),
                        VoiceWavUrl = WithScheme(Str(a, "voice_wav_url")),
                        AsrReferText = Str(a, "asr_refer_text"),
                        Width = Num(a, "width"),
                        Height = Num(a, "height"),
                        Size = Num(a, "size"),
                        FileUuid = Str(a, "file_uuid") is { Length: > 0 } u ? u : Str(a["ext_info"] as JObject ?? new JObject(), "file_uuid")
                    });
                }
            }

            if (!isPrivate && args.GroupId.Length > 0)
            {
                // A message from the group proves the bot is still in it.
                MarkGroupAlive(args.GroupId);
                // Only mentions flagged is_you carry the bot's own openid in this group, which
                // LearnBotOpenId stores and saves to disk.
                if (d["mentions"] is JArray mentions)
                    foreach (var m in mentions.OfType<JObject>().Where(m => m.Value<bool?>("is_you") == true))
                        LearnBotOpenId(args.GroupId, Str(m, "member_openid", "id"));
            }
            if (args.UserId.Length > 0)
            {
                // The latest non-empty nickname wins, and an empty one never erases a known one.
                if (args.NickName.Length > 0) MemberNicks[args.UserId] = args.NickName;
                // Private senders are filed under C2CGroupKey instead of a group id.
                IdentityCacheService.Instance.Upsert(isPrivate ? IdentityCacheService.C2CGroupKey : args.GroupId,
                    args.UserId, args.NickName, args.MemberRole);
            }
            return args;
        }

        private void Raise<T>(EventHandler<T>? handler, T args)
        {
            // Exceptions from subscribers are reported through OnError instead of reaching the
            // caller.
            try { handler?.Invoke(this, args); }
            catch (Exception ex) { OnError?.Invoke(this, "[官方机器人] 事件处理异常: " + ex.Message); }
        }

        #endregion

        #region REST

        /// <summary>发群消息（POST /v2/groups/{group_openid}/messages）。</summary>
        public async Task<(bool ok, string err)> PostGroupMessageAsync(string groupOpenid, JObject body)
        {
            // Passing the group id lets a "group gone" error mark the group invalid; user messages
            // pass none.
            var (ok, _, err) = await CallAsync(HttpMethod.Post, $"/v2/groups/{Esc(groupOpenid)}/messages", body, groupOpenid);
            return (ok, err);
        }

        /// <summary>发私聊消息（POST /v2/users/{openid}/messages）。</summary>
        public async Task<(bool ok, string err)> PostUserMessageAsync(string userOpenid, JObject body)
        {
            var (ok, _, err) = await CallAsync(HttpMethod.Post, $"/v2/users/{Esc(userOpenid)}/messages", body);
            return (ok, err);
        }

        /// <summary>上传群富媒体（1 图片 2 视频 3 语音），返回 file_info。</summary>
        public Task<(bool ok, string fileInfo, string err)> UploadGroupMediaAsync(string groupId, int fileType, string? url, string? fileDataBase64)
            => UploadMediaAsync($"/v2/groups/{Esc(groupId)}/files", fileType, url, fileDataBase64, groupId);

        /// <summary>上传私聊富媒体（1 图片 2 视频 3 语音），返回 file_info。</summary>
        public Task<(bool ok, string fileInfo, string err)> UploadUserMediaAsync(string userOpenid, int fileType, string? url, string? fileDataBase64)
            => UploadMediaAsync($"/v2/users/{Esc(userOpenid)}/files", fileType, url, fileDataBase64);

        private async Task<(bool ok, string fileInfo, string err)> UploadMediaAsync(string path, int fileType, string? url, string? fileDataBase64, string? groupId = null)
        {
            // srv_send_msg=false: upload only; the caller sends the file_info as msg_type 7.
            var body = new JObject { ["file_type"] = fileType, ["srv_send_msg"] = false };
            // Exactly one source is sent; base64 data wins when both are given.
            if (!string.IsNullOrEmpty(fileDataBase64)) body["file_data"] = fileDataBase64;
            else if (!string.IsNullOrEmpty(url)) body["url"] = url;
            else return (false, "", "缺少 url 或 file_data");

            var (ok, json, err) = await CallAsync(HttpMethod.Post, path, body, groupId);
            if (!ok) return (false, "", err);
            var fileInfo = (json as JObject)?.Value<string>("file_info") ?? "";
            // A successful reply without file_info still counts as a failure.
            return fileInfo.Length > 0 ? (true, fileInfo, "") : (false, "", "上传结果缺少 file_info");
        }

        /// <summary>
        /// 上传 Markdown 引用图，返回平台图片引用 qqbot-media://{图片 id}（用于 ![img #Wpx #Hpx](引用)）。
        /// </summary>
        public async Task<(bool ok, string fileInfo, string err)> UploadMarkdownImageAsync(byte[] bytes, string mime, string fileName)
        {
            // The public API documents no endpoint for markdown image material; this uses the plainest
            // one in line with the files endpoints: POST /v2/markdown/images {file_data, content_type, file_name}
            // → {url: "qqbot-media://<id>"}, the reference SendOrchestrator embeds and its bare-link scan skips.
            var body = new JObject
            {
                ["file_data"] = Convert.ToBase64String(bytes),
                ["content_type"] = mime,
                ["file_name"] = fileName
            };
            var (ok, json, err) = await CallAsync(HttpMethod.Post, "/v2/markdown/images", body);
            if (!ok) return (false, "", err);
            var url = (json as JObject)?.Value<string>("url") ?? "";
            // A successful reply without url still counts as a failure.
            return url.Length > 0 ? (true, url, "") : (false, "", "上传结果缺少 url");
        }

        /// <summary>撤回群消息（DELETE /v2/groups/{group_openid}/messages/{message_id}）。</summary>
        public Task<(bool ok, string err)> RecallGroupMessageAsync(string groupId, string messageId)
            => ActAsync(HttpMethod.Delete, $"/v2/groups/{Esc(groupId)}/messages/{Esc(messageId)}", null, groupId);

        /// <summary>禁言群成员（秒）。</summary>
        public Task<(bool ok, string err)> SetGroupBanAsync(string groupId, string userId, int seconds)
            // No public v2 endpoint is documented; this mirrors the guild mute API on the group member path.
            => ActAsync(HttpMethod.Patch, $"/v2/groups/{Esc(groupId)}/members/{Esc(userId)}/mute",
                new JObject { ["mute_seconds"] = seconds.ToString() }, groupId);

        /// <summary>将成员移出群。</summary>
        public Task<(bool ok, string err)> KickGroupMemberAsync(string groupId, string userId)
            // No public v2 endpoint is documented; DELETE on the group member resource is the plainest.
            => ActAsync(HttpMethod.Delete, $"/v2/groups/{Esc(groupId)}/members/{Esc(userId)}", null, groupId);

        /// <summary>同意或拒绝入群邀请（requestId 来自 OnGroupJoinRequest）。</summary>
        public Task<(bool ok, string err)> ApproveGroupJoinRequestAsync(string groupId, string requestId, bool approve)
            // No public v2 endpoint is documented; this answers the request resource with {approve}.
            => ActAsync(HttpMethod.Post, $"/v2/groups/{Esc(groupId)}/join_requests/{Esc(requestId)}",
                new JObject { ["approve"] = approve }, groupId);

        /// <summary>
        /// Keeps only success and error text, dropping the reply body.
        /// </summary>
        private async Task<(bool ok, string err)> ActAsync(HttpMethod method, string path, JObject? body, string groupId)
        {
            var (ok, _, err) = await CallAsync(method, path, body, groupId);
            return (ok, err);
        }

        /// <summary>机器人资料（GET /users/@me，含 username）；失败返回 null。</summary>
        public async Task<JObject?> GetBotInfoAsync()
        {
            var (ok, json, _) = await CallAsync(HttpMethod.Get, "/users/@me");
            return ok ? json as JObject : null;
        }

        /// <summary>群成员资料（nickname、member_role）；失败返回 null。</summary>
        public async Task<JObject?> GetGroupMemberInfoAsync(string groupId, string userId)
        {
            // No public v2 endpoint is documented; GET on the group member resource is the plainest.
            var (ok, json, _) = await CallAsync(HttpMethod.Get, $"/v2/groups/{Esc(groupId)}/members/{Esc(userId)}", null, groupId);
            if (!ok) return null;
            var info = json as JObject;
            var nick = info?.Value<string>("nickname");
            // A non-blank nickname from the lookup also updates the nickname cache used by
            // TryGetMemberNick.
            if (!string.IsNullOrWhiteSpace(nick)) MemberNicks[userId] = nick;
            return info;
        }

        /// <summary>取群名（写入 RuntimeGroupRegistry）；群已不存在时标记失效并返回 null。</summary>
        public async Task<string?> FetchGroupNameAsync(string groupId, bool forceRefresh = false)
        {
            // A cached name is returned without a request unless forceRefresh is set; an empty
            // cached name counts as unknown.
            if (!forceRefresh && RuntimeGroupRegistry.TryGetName(groupId, out var known) && known.Length > 0)
                return known;
            // No public v2 endpoint is documented; GET on the group resource → {name}.
            var (ok, json, _) = await CallAsync(HttpMethod.Get, $"/v2/groups/{Esc(groupId)}", null, groupId);
            if (!ok) return null;
            var name = (json as JObject)?.Value<string>("name") ?? "";
            // A reply without a name returns null and registers nothing.
            if (name.Length == 0) return null;
            RuntimeGroupRegistry.Register(groupId, name);
            return name;
        }

        /// <summary>查机器人在群内的状态（bot_state）；11253 表示本机器人无此接口权限。</summary>
        public async Task<BotGroupPermission> CheckGroupPermissionAsync(string groupId)
        {
            // The platform allows 30 calls a minute here, so calls are spaced two seconds apart.
            var wait = _lastBotStateCall.AddSeconds(2) - DateTime.UtcNow;
            // Example: a call 0.5 seconds after the previous one waits 1.5 seconds.
            if (wait > TimeSpan.Zero) await Task.Delay(wait);
            _lastBotStateCall = DateTime.UtcNow;

            // No public v2 endpoint is documented; GET /v2/groups/{group_openid}/bot_state → {allowed}.
            var (ok, json, err) = await CallAsync(HttpMethod.Get, $"/v2/groups/{Esc(groupId)}/bot_state");
            // No group id was passed to CallAsync, so group-gone marking happens explicitly below.
            if (ok)
            {
                // A success clears the flag set by an earlier 11253 reply.
                BotStateUnavailable = false;
                var allowed = (json as JObject)?.Value<bool?>("allowed");
                if (allowed == false) _invalidGroups[groupId] = 0;
                // A missing or non-boolean `allowed` maps to Unknown.
                return allowed switch { true => BotGroupPermission.Allowed, false => BotGroupPermission.NotAllowed, _ => BotGroupPermission.Unknown };
            }
            // 11253 is matched anywhere in the error text, which ErrorText starts with the
            // response code.
            if (err.Contains("11253"))
            {
                BotStateUnavailable = true;
                return BotGroupPermission.Unknown;
            }
            if (IsGroupGoneError(err))
            {
                _invalidGroups[groupId] = 0;
                return BotGroupPermission.NotAllowed;
            }
            return BotGroupPermission.Unknown;
        }

        /// <summary>调用 OpenAPI（Authorization: QQBot token）；401 时换新令牌重试一次。给了 groupId 时，失败表明群已不在则标记该群失效。</summary>
        private async Task<(bool ok, JToken? json, string err)> CallAsync(HttpMethod method, string path, JObject? body = null, string? groupId = null)
        {
            // Runs at most twice; the second pass happens only after a 401 on the first.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    // Token errors, such as missing credentials, land in the catch below and come
                    // back as a failed result.
                    var token = await GetAccessTokenAsync();
                    using var req = new HttpRequestMessage(method, ApiBase + path);
                    req.Headers.TryAddWithoutValidation("Authorization", "QQBot " + token);
                    req.Headers.TryAddWithoutValidation("X-Union-Appid", _config.QQOfficialAppId);
                    if (body != null)
                        req.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
                    using var resp = await Http.SendAsync(req);
                    var text = await resp.Content.ReadAsStringAsync();
                    var json = TryParse(text);
                    if (resp.IsSuccessStatusCode) return (true, json, "");

                    // A 401 means the token was revoked or expired early: take a fresh one and retry once.
                    if (resp.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
                    {
                        // Forcing expiry makes the next GetAccessTokenAsync fetch a new token,
                        // because its 60-second check then fails.
                        _tokenExpiresUtc = DateTime.MinValue;
                        continue;
                    }
                    var err = ErrorText(resp.StatusCode, json, text);
                    OnApiLog?.Invoke(this, $"[官方API] {method} {path} 失败: {err}");
                    // A non-success reply is logged and checked for group-gone text before
                    // returning, and its parsed body is still returned.
                    MarkIfGroupGone(groupId, err);
                    return (false, json, err);
                }
                catch (Exception ex)
                {
                    OnApiLog?.Invoke(this, $"[官方API] {method} {path} 异常: {ex.Message}");
                    // Exception messages are checked for group-gone markers as well.
                    MarkIfGroupGone(groupId, ex.Message);
                    return (false, null, ex.Message);
                }
            }
        }

        #endregion

        #region 辅助

        private static string ErrorText(HttpStatusCode status, JToken? json, string text)
        {
            // Example: a 403 reply with {"code":11253,"message":"x"} gives "11253 x (HTTP 403)".
            if (json is JObject o && (o["code"] != null || o["message"] != null))
                return $"{o["code"]} {o.Value<string>("message")} (HTTP {(int)status})".Trim();
            // Otherwise the text is the status and at most the first 200 characters of the body; a
            // 500 with an empty body gives "HTTP 500".
            return $"HTTP {(int)status} {(text.Length > 200 ? text[..200] : text)}".Trim();
        }

        private static JToken? TryParse(string text)
        {
            // Blank or invalid text gives null instead of throwing.
            if (string.IsNullOrWhiteSpace(text)) return null;
            try { return JToken.Parse(text); }
            catch { return null; }
        }

        /// <summary>
        /// Null becomes "", and "a/b" becomes "a%2Fb", so each id stays a single path segment.
        /// </summary>
        private static string Esc(string s) => Uri.EscapeDataString(s ?? "");

        private static string Str(JObject o, params string[] keys)
        {
            foreach (var k in keys)
            {
                var v = o[k];
                // Only scalar values count, and objects, arrays and null are skipped; numbers and
                // booleans become text, for example true becomes "True".
                if (v != null && v.Type != JTokenType.Null && v.Type != JTokenType.Object && v.Type != JTokenType.Array)
                {
                    var s = v.ToString();
                    if (s.Length > 0) return s;
                }
            }
            return "";
        }

        /// <summary>
        /// Accepts numbers or numeric strings, so "1024" gives 1024; "1.5", absent keys and other
        /// text give null.
        /// </summary>
        private static long? Num(JObject o, string key)
            => long.TryParse(o[key]?.ToString(), out var v) ? v : null;

        // Attachment URLs sometimes arrive without a scheme.
        private static string WithScheme(string url)
            => url.Length == 0 || url.Contains("://") ? url : "https://" + url;

        #endregion
    }
}
