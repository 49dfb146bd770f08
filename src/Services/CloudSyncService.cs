/*
 * Keeps an AppConfig in step with a per-user cloud copy for one device. Start hooks
 * AppConfig.LocalSaved and starts a timer. Each tick sends a heartbeat, retries a failed push or
 * makes the first push, pulls when the server revision differs from CloudRevision, and uploads a
 * tail of recent log lines. Local saves are debounced into a push. A push ends in a revision
 * update or, on conflict, in ApplyRemote, which merges server data and raises events for
 * server-issued commands guarded by per-command timestamps. The shared _applyingRemote flag keeps
 * saves caused by syncing from scheduling more pushes, and any kicked reply stops the service and
 * raises Kicked.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MelreRix.Models;

namespace MelreRix.Services
{
    /// <summary>
    /// 轻量云端配置同步：登录后用户 token 绑定用户账号，本机仅保留设备 ID。
    /// 心跳发现云端修订号变化时拉取；本地保存时推送。
    /// </summary>
    public class CloudSyncService : IDisposable
    {
        /// <summary>
        /// Read for snapshots and credentials, and written by ApplyRemote, so remote merges land
        /// directly in the live configuration object.
        /// </summary>
        private readonly AppConfig _config;
        private readonly ApiService _api = new ApiService();
        /// <summary>
        /// Created by Start and disposed by Stop; null while stopped.
        /// </summary>
        private Timer? _timer;
        /// <summary>
        /// Holds 0 or 1 and is claimed with CompareExchange in TickAsync, so a timer callback that
        /// fires while an earlier tick is still awaiting the network returns at once instead of
        /// overlapping.
        /// </summary>
        private int _tickInFlight;
        /// <summary>
        /// Set while remote data is being applied or a push takes its snapshot or handles the
        /// reply. Saves made then do not schedule another push, which would echo the same data
        /// back.
        /// </summary>
        private bool _applyingRemote;
        /// <summary>
        /// Each local save increments this, and a successful clear does too; a delayed push
        /// compares the value it captured and gives up if it has moved.
        /// </summary>
        private int _localSaveGeneration;
        /// <summary>
        /// Set when a push fails or throws, so the next tick pushes again before its heartbeat.
        /// </summary>
        private bool _pushRetryPending;
        /// <summary>
        /// Set by Start unless skipped, cleared by the first successful heartbeat or by
        /// ClearAllAndPauseAsync.
        /// </summary>
        private bool _initialPushPending;
        private bool _started;
        /// <summary>
        /// Null until a MasterSwitch value is first seen, so the first value is only recorded and
        /// raises no event; a successful push also records the local value here.
        /// </summary>
        private bool? _lastMasterSwitch;
        /// <summary>
        /// This and the next three hold the newest command stamps seen, in Unix seconds; they start
        /// at 0, so the first stamp within the last 24 hours fires.
        /// </summary>
        private long _lastUpdateTrigger;
        private long _lastUiModeCmdAt;
        private long _lastThemeColorCmdAt;
        private long _lastQqSwitchCmdAt;

        public event Action<string>? Kicked;
        public event Action? RemoteApplied;
        public event Action<bool>? MasterSwitchChanged;
        /// <summary>服务器下发的"升级触发"戳记变化（UpdateTrigger）。</summary>
        public event Action<long>? UpdateTriggered;
        /// <summary>后台管理端下发的深色模式开关命令（UiDarkModeCmd）。</summary>
        public event Action<bool>? DarkModeCommandReceived;
        /// <summary>后台管理端下发的主题色命令（UiThemeColorCmd）。</summary>
        public event Action<string>? ThemeColorCommandReceived;
        /// <summary>后台管理端下发的 QQ 换号指令（QqSwitchCmd）。</summary>
        public event Action<string>? QqSwitchCommandReceived;

        // 最近 60 条运行日志的环形缓冲，随心跳推送给服务器
        private static readonly object _logLock = new object();
        /// <summary>
        /// Static, so the ring and both version counters are shared by every instance in the
        /// process.
        /// </summary>
        private static readonly Queue<string> _logRing = new Queue<string>();
        private const int LogRingCapacity = 60;
        // 日志版本（每次 ObserveLog 自增）与已推送版本（推送成功后同步）：
        // 两者不同时才推送日志尾巴。
        private static long _logVersion;
        /// <summary>
        /// A tick compares this with _logVersion; equal values mean nothing new to upload.
        /// </summary>
        private static long _lastPushedLogVersion;

        public CloudSyncService(AppConfig config)
        {
            _config = config;
        }

        /// <summary>由 App.Log 钩子喂入；环形保留最近 60 条，去隐私只留时间戳 + 级别 + 处理后的原文</summary>
        public static void ObserveLog(DateTime timestamp, string level, string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return;
            // Sanitizing runs first: a message that starts with a marker comes back empty and is
            // dropped by the next check.
            message = SanitizeForCloud(message);
            if (string.IsNullOrWhiteSpace(message)) return;
            // Line breaks are flattened so each entry stays one line when TakeLogTail joins
            // entries with "\n".
            message = message.Replace("\r", " ").Replace("\n", " ");
            // Messages over 400 characters keep their first 400 plus an ellipsis.
            if (message.Length > 400) message = message.Substring(0, 400) + "…";
            lock (_logLock)
            {
                _logRing.Enqueue($"{timestamp:HH:mm:ss} [{level}] {message}");
                while (_logRing.Count > LogRingCapacity) _logRing.Dequeue();
                // Bumped under the same lock as the enqueue, so a tick never sees a new version
                // without the new line.
                _logVersion++;
            }
        }

        /// <summary>
        /// 按群消息隐私规则脱敏（rule_sync_debug.md）：
        /// 群消息内容一律不得跟随系统日志出群。
        /// 日志中标记词之后的内容一律截断丢弃；以标记词开头的整行丢弃。
        /// </summary>
        public static string SanitizeForCloud(string message)
        {
            // Ordinal search is case-sensitive, so "ocr" in lower case does not match "OCR".
            // All markers are checked, and the one found earliest in the text decides the result.
            var markers = new[]
            {
                "原文: ", "原文：", "识别文字", "OCR", "识别结果",
                "card=", "名片：", "名片: ", "消息内容", "回复内容", "发言内容"
            };
            // idx is the smallest match position across all markers, or -1 when none match.
            var idx = -1;
            foreach (var m in markers)
            {
                var i = message.IndexOf(m, StringComparison.Ordinal);
                if (i >= 0 && (idx < 0 || i < idx)) idx = i;
            }
            // Example: "发送成功 OCR abc" matches "OCR" at 5, giving "发送成功 [内容已隐藏]".
            if (idx > 0) return message.Substring(0, idx).TrimEnd() + " [内容已隐藏]";
            // A marker at position 0 blanks the whole message, which ObserveLog then discards.
            if (idx == 0) return "";
            return message;
        }

        /// <summary>
        /// Joins a snapshot of the ring under the lock without emptying it, so every upload resends
        /// up to the last 60 lines.
        /// </summary>
        private static string TakeLogTail()
        {
            lock (_logLock) return string.Join("\n", _logRing);
        }

        /// <summary>启动同步：2 秒后首次心跳，此后每 5 秒一次。</summary>
        /// <param name="skipInitialPush">
        /// 是否跳过启动后的首次配置推送：设为 true 时首次心跳成功后不自动推送本地配置。
        /// </param>
        public void Start(bool skipInitialPush = false)
        {
            // A second Start while running is ignored, so the handler is never subscribed twice.
            if (_started)
                return;
            _started = true;
            _initialPushPending = !skipInitialPush;
            // LocalSaved is static; this instance stays referenced by it until Stop unsubscribes.
            AppConfig.LocalSaved += OnLocalSaved;
            // TickAsync catches its own exceptions, so the async timer callback does not throw.
            _timer = new Timer(async _ => await TickAsync(), null,
                TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5));
        }

        public void Stop()
        {
            if (!_started)
                return;
            // Clearing _started also makes any delayed push task waiting in OnLocalSaved or
            // ApplyRemote quit when it wakes.
            _started = false;
            AppConfig.LocalSaved -= OnLocalSaved;
            _timer?.Dispose();
            _timer = null;
        }

        /// <summary>
        /// 本地保存后注册一次延时推送。
        /// </summary>
        private void OnLocalSaved()
        {
            // Saves made while sync itself writes the config are ignored here, which prevents an
            // echo push.
            if (_applyingRemote)
                return;

            // 任何本地保存都自增生成号；正在等待的推送感知到生成号变化就会放弃，只推送最后一次保存。
            var gen = ++_localSaveGeneration;
            // Example: saves at 0 s and 1 s capture generations 1 and 2; the first task wakes at
            // 1.5 s, sees 2 and quits, and only the second pushes at 2.5 s.
            _ = Task.Run(async () =>
            {
                await Task.Delay(1500);
                if (gen != _localSaveGeneration || !_started)
                    return;
                await PushAsync();
            });
        }

        private async Task TickAsync()
        {
            if (!_started)
                return;
            // Ticks keep firing but do nothing until both a token and a device ID exist.
            if (string.IsNullOrEmpty(_config.UserToken) || string.IsNullOrEmpty(_config.DeviceId))
                return;
            if (Interlocked.CompareExchange(ref _tickInFlight, 1, 0) != 0)
                return;
            try
            {
                // The retry happens before the heartbeat, so a pull in the same tick works against
                // the revision that push produced.
                if (_pushRetryPending)
                    await PushAsync();

                var (success, revision, kicked, message) = await _api.CloudHeartbeatAsync(_config.UserToken, _config.DeviceId);
                if (kicked)
                {
                    Stop();
                    Kicked?.Invoke(message);
                    return;
                }
                if (!success)
                    return;

                // 启动后首次心跳成功时推送一份本地配置
                if (_initialPushPending)
                {
                    _initialPushPending = false;
                    await PushAsync();
                }

                // Any difference, not only a higher number, triggers a pull.
                if (revision != _config.CloudRevision)
                    await PullAsync();
                // 日志有变化就推送运行日志尾巴，供超管界面查看
                if (Interlocked.Read(ref _logVersion) != Interlocked.Read(ref _lastPushedLogVersion))
                    await PushLogTailAsync();
            }
            catch
            {
                // 静默失败
            }
            finally
            {
                // Released in finally so an exception cannot leave ticks locked out for good.
                Interlocked.Exchange(ref _tickInFlight, 0);
            }
        }

        /// <summary>
        /// Public and not guarded by _tickInFlight, so a caller can run it alongside a tick.
        /// </summary>
        public async Task PullAsync()
        {
            var (success, revision, data, kicked) = await _api.GetCloudConfigAsync(_config.UserToken, _config.DeviceId);
            if (kicked)
            {
                Stop();
                Kicked?.Invoke("账号已在其他设备登录");
                return;
            }
            // On failure CloudRevision is left as it was, so the next heartbeat sees the
            // difference again and retries the pull.
            if (!success || data == null)
                return;

            ApplyRemote(revision, data);
        }

        private async Task PushAsync()
        {
            if (string.IsNullOrEmpty(_config.UserToken) || string.IsNullOrEmpty(_config.DeviceId))
                return;

            // Per the field's rule, saves triggered while taking the snapshot are not treated as
            // user edits.
            _applyingRemote = true;
            try
            {
                var config = _config.ToSyncableSnapshot();
                // Cleared during the network call, so a user save made while the request is in
                // flight still schedules its own push.
                _applyingRemote = false;
                // CloudRevision is sent as the base revision, which lets the server report a
                // conflict and return its own data.
                var (success, revision, conflict, remoteData, kicked) = await _api.SaveCloudConfigAsync(
                    _config.UserToken,
                    _config.DeviceId,
                    config,
                    _config.CloudRevision);
                // Set again so that writing the returned revision or merging conflict data does
                // not schedule a push.
                _applyingRemote = true;

                if (kicked)
                {
                    Stop();
                    Kicked?.Invoke("账号已在其他设备登录");
                    return;
                }

                // On conflict the server copy is merged; if the merge changed local fields,
                // ApplyRemote schedules a follow-up push of the merged result.
                if (conflict && remoteData != null)
                {
                    ApplyRemote(revision, remoteData);
                    _pushRetryPending = false;
                }
                else if (success)
                {
                    _config.CloudRevision = revision;
                    _lastMasterSwitch = _config.MasterSwitch;
                    _pushRetryPending = false;
                }
                else
                {
                    // Covers a plain failure and a conflict without data; both retry on the next
                    // tick.
                    _pushRetryPending = true;
                }
            }
            catch
            {
                _pushRetryPending = true;
            }
            finally
            {
                _applyingRemote = false;
            }
        }

        /// <summary>
        /// Returns how many local fields ApplyRemoteJson reported as changed; callers that ignore
        /// it still get the follow-up push below.
        /// </summary>
        private int ApplyRemote(int revision, JObject remote)
        {
            var changed = 0;
            _applyingRemote = true;
            try
            {
                // The revision is stored before merging, so a later push builds on the server copy
                // just applied.
                _config.CloudRevision = revision;
                changed = _config.ApplyRemoteJson(remote);

                var masterSwitch = remote["MasterSwitch"];
                if (masterSwitch != null && masterSwitch.Type != JTokenType.Null)
                {
                    var v = masterSwitch.Value<bool>();
                    var initial = _lastMasterSwitch == null;
                    _lastMasterSwitch = v;
                    if (!initial)
                        MasterSwitchChanged?.Invoke(v);
                }

                // 升级触发戳记：时间戳增大即视为"后台触发了一次升级"。
                // 超过 24 小时的陈旧戳记只记录不触发（防止戳记在云端留存期间被反复误判）。
                var updateTrigger = remote["UpdateTrigger"];
                if (updateTrigger != null && updateTrigger.Type != JTokenType.Null)
                {
                    // Example with now = T: a stamp of T−3600 above the last one is stored and
                    // fires; T−90000 is stored but stale and silent; the same stamp again is not
                    // greater and does nothing.
                    var v = updateTrigger.Value<long>();
                    if (v > _lastUpdateTrigger)
                    {
                        var stale = v < DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 86400;
                        // Stale stamps still advance the stored value, so that stamp can never
                        // fire later.
                        _lastUpdateTrigger = v;
                        if (!stale)
                            UpdateTriggered?.Invoke(v);
                    }
                }

                // 后台深色模式开关命令：UiDarkModeCmdAt 单调递增戳触发，dark/light 转 bool。
                // _lastUiModeCmdAt 初值 0 → 第一次拉到 24 小时内的戳就会触发，更早的视为陈旧丢弃。
                var uiCmdAt = remote["UiDarkModeCmdAt"];
                var uiMode = remote["UiDarkModeCmd"];
                if ((uiCmdAt != null) && (uiCmdAt.Type != JTokenType.Null) &&
                    (uiMode != null) && (uiMode.Type != JTokenType.Null))
                {
                    var cmdAt = uiCmdAt.Value<long>();
                    if (cmdAt > _lastUiModeCmdAt)
                    {
                        var stale = cmdAt < DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 86400;
                        _lastUiModeCmdAt = cmdAt;
                        if (!stale)
                        {
                            var modeStr = uiMode.Value<string>()?.Trim();
                            // Anything other than "dark", ignoring case and spaces and including a
                            // null string, means light mode.
                            var dark = string.Equals(modeStr, "dark", StringComparison.OrdinalIgnoreCase);
                            DarkModeCommandReceived?.Invoke(dark);
                        }
                    }
                }

                // 后台主题色命令：UiThemeColorCmd（#RRGGBB HEX）。空串=恢复默认品牌色。
                var themeCmdAt = remote["UiThemeColorCmdAt"];
                var themeCmd = remote["UiThemeColorCmd"];
                if ((themeCmdAt != null) && (themeCmdAt.Type != JTokenType.Null) &&
                    (themeCmd != null) && (themeCmd.Type != JTokenType.Null))
                {
                    var cmdAt = themeCmdAt.Value<long>();
                    if (cmdAt > _lastThemeColorCmdAt)
                    {
                        var stale = cmdAt < DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 86400;
                        _lastThemeColorCmdAt = cmdAt;
                        if (!stale)
                            ThemeColorCommandReceived?.Invoke(themeCmd.Value<string>()?.Trim() ?? "");
                    }
                }

                // QQ 换号指令：QqSwitchCmd（"help" | 换号码 | "rescan"），QqSwitchCmdAt 单调递增戳
                var qqCmdAt = remote["QqSwitchCmdAt"];
                var qqCmd = remote["QqSwitchCmd"];
                if ((qqCmdAt != null) && (qqCmdAt.Type != JTokenType.Null) &&
                    (qqCmd != null) && (qqCmd.Type != JTokenType.Null))
                {
                    var cmdAt = qqCmdAt.Value<long>();
                    if (cmdAt > _lastQqSwitchCmdAt)
                    {
                        var stale = cmdAt < DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 86400;
                        _lastQqSwitchCmdAt = cmdAt;
                        if (!stale)
                            QqSwitchCommandReceived?.Invoke(qqCmd.Value<string>()?.Trim() ?? "rescan");
                    }
                }

                // Raised while _applyingRemote is still true, so handlers that save the config do
                // not schedule pushes.
                RemoteApplied?.Invoke();
            }
            finally
            {
                _applyingRemote = false;
            }

            // 合并时有本地字段被改动，延时推送一次合并结果，让云端与本地一致。
            if (changed > 0 && _started)
                _ = Task.Run(async () =>
                {
                    // This follow-up is not tied to _localSaveGeneration; it only checks that the
                    // service is still running.
                    await Task.Delay(500);
                    if (_started)
                        await PushAsync();
                });

            return changed;
        }

        private async Task PushLogTailAsync()
        {
            if (string.IsNullOrEmpty(_config.UserToken) || string.IsNullOrEmpty(_config.DeviceId))
                return;
            try
            {
                var tail = TakeLogTail();
                var (pushed, kicked) = await _api.CloudPushLogAsync(_config.UserToken, _config.DeviceId, tail);
                if (kicked)
                {
                    Stop();
                    Kicked?.Invoke("账号已在其他设备登录");
                    return;
                }
                if (pushed)
                    Interlocked.Exchange(ref _lastPushedLogVersion, Interlocked.Read(ref _logVersion));
            }
            catch { }
        }

        /// <summary>
        /// 清空云端配置 —— 用户点"退出登录并清空云端配置"时调用。
        /// 由服务端删除本用户的云端配置，并暂停本机同步；调用方检查返回值后再做本地账号态登出。
        /// </summary>
        public async Task<(bool Success, int Revision, bool Kicked, string Message)> ClearAllAndPauseAsync()
        {
            // Stops first so no tick or delayed push re-uploads the config while it is being
            // cleared.
            Stop();
            _initialPushPending = false;

            if (string.IsNullOrEmpty(_config.UserToken) || string.IsNullOrEmpty(_config.DeviceId))
                return (false, 0, false, "未登录，无法清空云端配置");

            var (success, revision, kicked, msg) = await _api.ClearCloudConfigAsync(_config.UserToken, _config.DeviceId);
            if (success)
            {
                _pushRetryPending = false;
                // Moving the generation makes any delayed push that is still waiting give up.
                _localSaveGeneration++;
            }

            // The server reply is passed through unchanged; on failure sync stays stopped and the
            // retry flag is kept.
            return (success, revision, kicked, msg);
        }

        public void Dispose()
        {
            // Dispose only stops syncing, which also detaches the static LocalSaved handler.
            Stop();
        }
    }
}
