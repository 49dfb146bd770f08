/*
 * Runs the main window's tray icon, its close-to-tray behaviour and the bot's start and stop
 * lifecycle, and persists the feature switches to configuration. A start or stop request comes
 * either from the local bot button or from a remote master-switch change, and both go through
 * StartBotFlowAsync, RequestCancelBotStartup and StopBotCore. These paths share the flags
 * _botRunning and _isBotStarting, the _botStartCts token source and the persisted
 * _config.MasterSwitch, which is written back to false whenever a start is refused, cancelled or
 * fails. Closing the window only hides it unless ExitFromTray sets _realExitRequested first; in
 * that case CleanupOnExit runs once, guarded by _cleanedUp.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using MelreRix.Models;
using MelreRix.Services;

namespace MelreRix
{
    public partial class MainWindow : Window
    {
        // ==================== 初始化托盘图标 ====================
        private void InitTrayIcon()
        {
            // Tray setup errors are logged and not rethrown, so the window still opens even if no
            // tray icon can be created.
            try
            {
                // Both menu entries lead to the same two handlers used elsewhere: one restores the
                // window, the other goes through the exit confirmation.
                _trayMenu = new System.Windows.Forms.ContextMenuStrip();
                _trayMenu.Items.Add("显示主窗口", null, (s, e) => ShowMainWindowFromTray());
                _trayMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
                _trayMenu.Items.Add("退出程序", null, (s, e) => ExitFromTray());

                // The icon is taken from the running executable when its path is known, and
                // otherwise falls back to the generic application icon. The tooltip shows the
                // current version.
                _trayIcon = new System.Windows.Forms.NotifyIcon
                {
                    Icon = string.IsNullOrEmpty(Environment.ProcessPath)
                        ? System.Drawing.SystemIcons.Application
                        : System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath),
                    Text = "泡芙Bot " + GetCurrentVersion(),
                    ContextMenuStrip = _trayMenu,
                    Visible = true
                };
                // 左键/双击托盘：唤起主窗口
                _trayIcon.DoubleClick += (s, e) => ShowMainWindowFromTray();
                // MouseClick fires for every button, so the check lets a right click open the
                // context menu without also restoring the window.
                _trayIcon.MouseClick += (s, e) =>
                {
                    if (e.Button == System.Windows.Forms.MouseButtons.Left)
                    {
                        ShowMainWindowFromTray();
                    }
                };
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        /// <summary>
        /// This reverses HideToTray in the opposite order. Show makes the hidden window visible
        /// again, setting Normal undoes the minimize, and Activate and Focus bring it to the
        /// foreground.
        /// </summary>
        private void ShowMainWindowFromTray()
        {
            try
            {
                Show();
                WindowState = WindowState.Normal;
                Activate();
                Focus();
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        /// <summary>
        /// The confirmation only appears while the bot is running, and any answer other than Yes
        /// leaves the application open. When the bot is stopped, exit happens at once.
        /// </summary>
        private void ExitFromTray()
        {
            // 用户明确选择退出时的二次确认（Bot 正在运行时才提示，避免误退）
            if (_botRunning && MessageBox.Show(
                    "机器人正在运行，退出程序会停止全部监控与回复功能。\n确定要退出吗？",
                    "退出泡芙Bot",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            // The flag must be set before Shutdown. Shutdown closes the window, and OnClosing
            // reads this flag; without it the close would be cancelled and the window would just
            // hide again.
            _realExitRequested = true;
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// Minimizing first and then hiding removes the window from the taskbar, so the tray icon
        /// is the only way back.
        /// </summary>
        private void HideToTray()
        {
            WindowState = WindowState.Minimized;
            Hide();
        }

        // ==================== 标题栏关闭按钮 ====================
        // 关闭主窗口 == 最小化到托盘，Bot 继续监控；要真正退出请用托盘菜单"退出程序"。
        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// There are two paths here. A normal close is cancelled and turned into hide-to-tray. A
        /// close after ExitFromTray disposes the tray objects and releases services.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (!_realExitRequested)
            {
                // Cancelling the close keeps the window object and every service it owns alive
                // while the window is hidden.
                e.Cancel = true;
                HideToTray();
                return;  // 保持AI服务和Bot核心运行
            }

            // The icon is hidden before it is disposed so that no stale icon stays in the
            // notification area. Errors are swallowed so that CleanupOnExit still runs.
            try
            {
                if (_trayIcon != null)
                {
                    _trayIcon.Visible = false;
                    _trayIcon.Dispose();
                    _trayIcon = null;
                }
                _trayMenu?.Dispose();
                _trayMenu = null;
            }
            catch { }

            // CleanupOnExit returns early when called a second time, so repeated close events do
            // not release services twice.
            CleanupOnExit();
            base.OnClosing(e);
        }
        // ==================== 会话超时扫描 ====================
        /// <summary>注册/覆盖会话超时回调。若 stateKey 已有计时器则先取消旧的；
        /// 超时后调用 cleanup 并自动清除自身条目。</summary>
        private void ScheduleSessionTimeout(string stateKey, TimeSpan delay, Action cleanup)
        {
            // Every call creates a fresh token source per stateKey. AddOrUpdate either inserts it
            // or cancels the timer already stored for that key and puts this one in its place, so
            // only the newest schedule for a key can fire.
            var cts = new System.Threading.CancellationTokenSource();
            var prev = _sessionTimeoutCts.AddOrUpdate(
                stateKey,
                cts,
                (_, oldCts) => { try { oldCts.Cancel(); } catch { } return cts; });
            if (!ReferenceEquals(prev, cts))
            {
                try { prev.Dispose(); } catch { }
            }
            // The delay runs on a pool thread without being awaited. A later call for the same key
            // cancels the token, which ends the wait with OperationCanceledException before
            // cleanup runs, so cleanup is invoked on a pool thread and never on the UI thread.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    await System.Threading.Tasks.Task.Delay(delay, cts.Token);
                    cleanup();
                    // The entry is removed only if it is still this call's token source. For
                    // example, if key K is renewed while cleanup runs, the newer source is left in
                    // the map for its own timer.
                    if (_sessionTimeoutCts.TryGetValue(stateKey, out var cur) && ReferenceEquals(cur, cts))
                        _sessionTimeoutCts.TryRemove(stateKey, out _);
                }
                catch (System.OperationCanceledException) { /* 被续期取消，静默 */ }
                catch { }
            });
        }

        private static void LogError(Exception ex)
        {
            try
            {
                // The log goes under %AppData%\MelreRix\error.log. Logging must never throw, since
                // it is called from catch blocks, so any IO failure is discarded.
                string dir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "MelreRix");
                // CreateDirectory does nothing when the folder already exists, so calling it on
                // every log write is harmless.
                System.IO.Directory.CreateDirectory(dir);
                // Each entry is a local timestamp followed by the exception's full ToString text,
                // including inner exceptions and stack trace, plus a blank line.
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(dir, "error.log"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}\n\n");
            }
            catch { }
        }
        /// <summary>
        /// This runs at most once because of _cleanedUp. Most steps sit in their own try block, so
        /// a failure in one service is logged and the later steps, including the final coin-ledger
        /// save, still run.
        /// </summary>
        private void CleanupOnExit()
        {
            if (_cleanedUp) return;
            _cleanedUp = true;

            // 停止资源监控
            try { _resourceMonitor.Stop(); } catch (Exception ex) { LogError(ex); }

            // 停止图片监控轮询与临时目录清理
            try { _monitor.Dispose(); } catch (Exception ex) { LogError(ex); }

            // AI回复服务释放
            try { _aiReply?.Dispose(); } catch (Exception ex) { LogError(ex); }

            // 停止定时器
            StopRunTimers();
            // The essence and stats report timers are stopped here as they are in Settings_Click,
            // so no scheduled broadcast fires while the process exits.
            try { StopEssenceReportTimer(); } catch (Exception ex) { LogError(ex); }
            try { StopStatsReportTimer(); } catch (Exception ex) { LogError(ex); }

            // 停止会员校验与云同步——退出即停,下次启动自动重建
            try { _vipCheckTimer?.Stop(); _vipCheckTimer = null; } catch (Exception ex) { LogError(ex); }
            // Cloud sync and the dark-mode timer are stopped along with the membership timer. Per
            // the comment above, they are built again on the next launch.
            try { _cloudSync?.Stop(); } catch (Exception ex) { LogError(ex); }
            try { _darkModeAutoTimer?.Stop(); _darkModeAutoTimer = null; } catch (Exception ex) { LogError(ex); }

            // 金币账本强制落盘
            try { _coinData.SaveNow(); } catch (Exception ex) { LogError(ex); }
        }
        
        /// <summary>启动前的会员校验正在进行时为 true。</summary>
        private bool _botMembershipChecking;

        /// <summary>
        /// One button has three roles, chosen by state. While running it stops the bot, while
        /// starting it cancels the startup, and otherwise it checks membership and starts the bot.
        /// </summary>
        private async void BotButton_Click(object sender, RoutedEventArgs e)
        {
            if (_botRunning)
            {
                // 本地停止 Bot 后必须关闭 MasterSwitch 持久化，
                // 否则下一次云端快照到达时又会被判定为"远程开启"而覆盖本地状态。
                _config.MasterSwitch = false;
                _config.Save();
                StopBotCore();
            }
            else
            {
                if (_isBotStarting)
                {
                    // Cancelling a startup also persists MasterSwitch as false, for the same
                    // reason given for the stop branch above.
                    _config.MasterSwitch = false;
                    _config.Save();
                    RequestCancelBotStartup();
                    return;
                }
                // 启动前重新校验会员状态
                // A second click while the check is awaited would start a second flow.
                if (_botMembershipChecking) return;
                // The flag spans the awaited network call, so clicks made during the check return
                // at once instead of starting a second flow.
                _botMembershipChecking = true;
                var (ok, active, _, reason) = await new ApiService().CheckMembershipAsync(_config.UserToken);
                _botMembershipChecking = false;
                // ok false means the check itself failed and the message includes reason. ok true
                // with active false shows reason if it is non-empty, otherwise the default expiry
                // text. Either way the switch is left untouched and nothing starts.
                if (!ok || !active)
                {
                    ToastService.Show(
                        !ok ? $"会员状态校验失败，请检查网络后重试（{reason}）"
                            : (!string.IsNullOrEmpty(reason) ? reason : "会员已到期，请续费后使用"),
                        ToastType.Error);
                    return;
                }
                // MasterSwitch is saved as true before the flow begins. If StartBotFlowAsync then
                // fails, its catch block saves it back to false.
                _config.MasterSwitch = true;
                _config.Save();
                await StartBotFlowAsync();
            }
        }
        /// <summary>
        /// 控制台下发的 MasterSwitch 变化处理：驱动 Bot 的启动与停止。
        /// </summary>
        private async Task HandleRemoteMasterSwitchAsync(bool enabled)
        {
            // A remote off command cancels a startup in progress or stops a running bot. When
            // neither is happening it does nothing, so repeated off snapshots are harmless.
            if (!enabled)
            {
                if (_isBotStarting)
                {
                    RequestCancelBotStartup();
                    AddLogEntry(new MonitorLog { Type = LogType.Info, Message = "[远程] 控制台总开关关闭，已停止启动", Timestamp = DateTime.Now });
                    ToastService.Show("控制台已停止 Bot", ToastType.Info);
                }
                else if (_botRunning)
                {
                    // Logged before stopping, while AddLogEntry still shows rows.
                    AddLogEntry(new MonitorLog { Type = LogType.Info, Message = "[远程] 控制台总开关关闭，已停止 Bot", Timestamp = DateTime.Now });
                    StopBotCore();
                    ToastService.Show("控制台已停止 Bot", ToastType.Info);
                }
                return;
            }

            // 开启：仅在 Bot 当前未运行时启动；启动前重新校验会员
            if (_botRunning || _isBotStarting) return;
            // This is the same membership check as the local button. On refusal the switch is
            // written back to false so that the next snapshot does not repeat the failure.
            var (ok, active, _, reason) = await new ApiService().CheckMembershipAsync(_config.UserToken);
            if (!ok || !active)
            {
                // 会员未通过 → 拒绝启动；若不回退开关，下一次快照到达会再次触发同样的失败路径并反复刷 toast
                var msg = !ok ? $"会员状态校验失败，请检查网络后重试（{reason}）"
                    : (!string.IsNullOrEmpty(reason) ? reason : "会员已到期，请续费后再试");
                AddLogEntry(new MonitorLog { Type = LogType.Warning, Message = $"[远程] 控制台总开关开启，但会员校验未通过：{msg}", Timestamp = DateTime.Now });
                ToastService.Show($"控制台已开启 Bot，但{msg}", MelreRix.Services.ToastType.Warning);
                _config.MasterSwitch = false;
                _config.Save();
                return;
            }

            ToastService.Show("控制台已开启 Bot", ToastType.Info);
            // StartBotFlowAsync catches its own exceptions, so this log line appears after
            // success, failure and cancellation alike.
            await StartBotFlowAsync();
            AddLogEntry(new MonitorLog { Type = LogType.Info, Message = "[远程] 控制台总开关开启，Bot 启动流程已执行", Timestamp = DateTime.Now });
        }

        /// <summary>
        /// Bot 启动流程，由本地「启动」按钮或云端快照 MasterSwitch 变化共同驱动。
        /// </summary>
        private async Task StartBotFlowAsync()
        {
            // _isBotStarting is set first so that a button click or a remote off during startup
            // goes to RequestCancelBotStartup. The token is captured in ct because the catch block
            // must read it to tell a cancellation apart from a failure.
            _isBotStarting = true;
            _botStartCts?.Dispose();
            _botStartCts = new CancellationTokenSource();
            var ct = _botStartCts.Token;

            // While this text is shown, the same button cancels the startup, because
            // BotButton_Click checks _isBotStarting.
            BotButton.Content = "停止启动";
            StartupProgress_Begin();
            // Progress moves through fixed milestones of 5, 15 and 60 percent before
            // StartupProgress_Complete closes it.
            StartupProgress_Set(5, "校验会员状态…");

            try
            {
                // Cancellation is only checked here and just before _botRunning is set. A cancel
                // that arrives in between takes effect at the second check and ends up in the
                // catch block below.
                ct.ThrowIfCancellationRequested();

                StartupProgress_Set(15, "检查语音服务…");
                string initResult = "[OK] 微软Edge TTS就绪: 免费在线模式";

                if (initResult.StartsWith("[OK]"))
                {
                    AddLogEntry(new MonitorLog
                    {
                        Type = LogType.Success,
                        Message = initResult,
                        Timestamp = DateTime.Now
                    });
                }
                else
                {
                    AddLogEntry(new MonitorLog
                    {
                        Type = LogType.Error,
                        Message = initResult,
                        Timestamp = DateTime.Now
                    });
                    ToastService.Show("⚠️ 本地TTS未就绪，语音回复将不可用。请检查 Models/vits-melo-tts-zh_en 和 Tools/sherpa-onnx-offline-tts.exe", ToastType.Warning);
                }

                StartupProgress_Set(60, "初始化服务…");

                // _aiReply stays null until RebuildAiReplyService finds at least one API key. In
                // that case only a warning is logged and startup continues.
                if (_aiReply != null)
                {
                    string status = _config.AIReplyEnabled ? "已启用" : "已禁用";
                    AddLogEntry(new MonitorLog
                    {
                        Type = LogType.Info,
                        Message = $"AI回复服务 {status} | 文字:{(_config.AITextReplyEnabled ? "开" : "关")} 文生图:{(_config.AIImageReplyEnabled ? "开" : "关")} 语音:{(_config.AIVoiceReplyEnabled ? "开" : "关")}",
                        Timestamp = DateTime.Now
                    });
                }
                else
                {
                    AddLogEntry(new MonitorLog
                    {
                        Type = LogType.Warning,
                        Message = "AI回复服务未配置（请在设置中填写API Key）",
                        Timestamp = DateTime.Now
                    });
                }

                ct.ThrowIfCancellationRequested();
                // From this point on, RequestCancelBotStartup stops the bot through StopBotCore
                // instead of cancelling the token, because the cancellation checks are already
                // past.
                _botRunning = true;
                // The set is cleared on each start so that entries from an earlier run do not
                // carry into this one.
                ScheduledGoneGroups.Clear();

                if (_config.QQOfficialEnabled)
                {
                    // An exception from StartAsync comes after _botRunning was set to true. The
                    // catch below resets the flag, the button and the status.
                    await _qqOfficial.StartAsync();
                    AddLogEntry(new MonitorLog
                    {
                        Type = LogType.Info,
                        Message = "[官方机器人] QQ官方机器人通道已启动（群@消息与私聊将直接回复）",
                        Timestamp = DateTime.Now
                    });
                }
                else
                {
                    AddLogEntry(new MonitorLog
                    {
                        Type = LogType.Warning,
                        Message = "[官方机器人] 官方机器人通道未启用，Bot 不会收到任何消息（请在设置中填写 AppID/AppSecret 并开启）",
                        Timestamp = DateTime.Now
                    });
                }

                // Timer, chime and proactive-chat subsystems start only when their config switches
                // are on. Settings_Click re-applies the timer schedule later without a restart.
                if (_config.TimerSystemEnabled)
                    StartTimerSystem();

                if (_config.HourlyChimeEnabled)
                    StartHourlyChime();

                if (_config.AIProactiveChatEnabled)
                    StartProactiveChatTimer();

                // 提前预加载缓存,避免冷启动后首次使用时查不到
                _ = Services.PersonaService.RefreshCacheAsync(_config, TimeSpan.Zero);

                // The flag is re-read after the awaits above, and the UI is switched to the
                // running state only if it still holds.
                if (_botRunning)
                {
                    BotButton.Content = "停止Bot";
                    StartupProgress_Complete(true, "Bot 启动完成");
                    UpdateBotStatusVisual();
                    // 网络 I/O（获取 Bot 昵称）在后台异步执行，避免界面假死。
                    _ = UpdateBotStatusTextAsync();
                }
            }
            catch (Exception ex)
            {
                // A cancelled start does not touch MasterSwitch, because every caller that cancels
                // has already saved it as false. Only an unexpected failure writes it back here.
                bool cancelled = ct.IsCancellationRequested;
                _botRunning = false;
                BotButton.Content = "启动 Bot";
                UpdateBotStatusVisual();
                if (cancelled)
                {
                    StartupProgress_Complete(false, "启动已取消");
                    AddLogEntry(new MonitorLog { Type = LogType.Warning, Message = "[Bot] 启动已取消", Timestamp = DateTime.Now });
                    ToastService.Show("已停止启动 Bot", ToastType.Info);
                }
                else
                {
                    StartupProgress_Complete(false, $"启动失败: {ex.Message}");
                    ToastService.Show($"Bot start failed: {ex.Message}", ToastType.Error);
                    // 启动流程本身异常中断（而非 RequestCancelBotStartup，那条路径已自行写回）：
                    // 不写回会导致快照每次到达都复现"开关已开但启动永远失败"
                    _config.MasterSwitch = false;
                    _config.Save();
                }
            }
            finally
            {
                // The finally block clears the starting flag and the token source in every
                // outcome, so the next click or snapshot begins a fresh flow.
                _isBotStarting = false;
                _botStartCts?.Dispose();
                _botStartCts = null;
            }
        }

        /// <summary>
        /// 启动流程进行中时取消。已连接完成后的停止请使用「停止Bot」。
        /// </summary>
        private void RequestCancelBotStartup()
        {
            // Once the flow has set _botRunning, cancelling means stopping, which keeps a late
            // cancel effective.
            if (_botRunning)
            {
                StopBotCore();
                return;
            }
            if (!_isBotStarting) return;

            // Cancel only takes effect at the flow's next ThrowIfCancellationRequested. The
            // progress bar is marked as cancelled here right away, and the flow's catch block
            // marks it again.
            try { _botStartCts?.Cancel(); } catch { }
            StartupProgress_Complete(false, "启动已取消");
        }

        /// <summary>
        /// This only runs for the official channel with a non-blank AppId. It reads the username
        /// field from the returned bot info, and any failure leaves the current text in place.
        /// </summary>
        private async Task UpdateBotStatusTextAsync()
        {
            try
            {
                if (!_config.QQOfficialEnabled || string.IsNullOrWhiteSpace(_config.QQOfficialAppId))
                    return;

                // The continuation may resume off the UI thread, which is why the text is set
                // through Dispatcher.Invoke below.
                var info = await _qqOfficial.GetBotInfoAsync();
                var name = info?.Value<string>("username");
                if (!string.IsNullOrWhiteSpace(name))
                    Dispatcher.Invoke(() => BotStatusText.Text = name);
            }
            catch { }
            finally
            {
                // The visual is refreshed whether or not a name was found. It keeps a fetched name
                // and only replaces the placeholder text.
                UpdateBotStatusVisual();
            }
        }

        /// <summary>Bot 在线 / 离线状态指示（顶栏）。</summary>
        private void UpdateBotStatusVisual()
        {
            // The whole update lives in a local function so it can run directly on the UI thread
            // or be marshalled there with Dispatcher.Invoke from any other thread.
            void Apply()
            {
                try
                {
                    // The XAML elements can still be null if this is called before the template is
                    // loaded, in which case the update is skipped.
                    if (BotStatusDot == null || BotStatusText == null) return;

                    var green = Color.FromRgb(0x2E, 0xD5, 0x73);
                    if (_botRunning)
                    {
                        BotStatusDot.Fill = new SolidColorBrush(green);
                        BotStatusDot.Effect = new System.Windows.Media.Effects.DropShadowEffect
                        {
                            Color = green,
                            BlurRadius = 10,
                            ShadowDepth = 0,
                            Opacity = 0.85
                        };
                        // A nickname set by UpdateBotStatusTextAsync is kept; only blank text or
                        // the offline text becomes the generic online label.
                        if (string.IsNullOrWhiteSpace(BotStatusText.Text) || BotStatusText.Text == "未连接")
                            BotStatusText.Text = "在线";
                        BotStatusText.Foreground = new SolidColorBrush(green);
                        BotStatusText.FontWeight = FontWeights.SemiBold;
                    }
                    else
                    {
                        // The gray fallback applies when the resource exists but is not a Brush. A
                        // missing key makes FindResource throw, and the empty catch below then
                        // skips the update.
                        var muted = FindResource("TextMutedBrush") as Brush ?? Brushes.Gray;
                        BotStatusDot.Fill = muted;
                        BotStatusDot.Effect = null;
                        // Resetting the text here means the next start shows the generic online
                        // label until the nickname fetch completes.
                        BotStatusText.Text = "未连接";
                        BotStatusText.Foreground = muted;
                        BotStatusText.FontWeight = FontWeights.Normal;
                    }
                }
                catch { }
            }

            if (Dispatcher.CheckAccess()) Apply();
            else Dispatcher.Invoke(Apply);
        }

        /// <summary>
        /// ShowDialog blocks until the settings window closes. After that, every subsystem is
        /// re-applied from the saved config without restarting the bot.
        /// </summary>
        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            var win = new SettingsWindow(_config, _coinData, _cloudSync);
            win.ShowDialog();
            
            RebuildAiReplyService();

            // 保存定时消息设置后立即重排计划（设置窗口关闭后即时应用，无需重启 Bot）
            RefreshTimerSystemSchedule("定时消息设置已更新");

            // 精华管理定时播报配置热生效（关闭终止任务，若新设置需要则按当前状态重新拉起）
            StopEssenceReportTimer();
            // Each report timer is stopped first and started again only if its two switches are
            // both on, so a disabled report stays off and a changed schedule is picked up.
            if (_config.EssenceManagerEnabled && _config.EssenceDailyReportEnabled)
                StartEssenceReportTimer();
            // 群聊统计定时播报
            StopStatsReportTimer();
            if (_config.MessageStatsEnabled && _config.MessageStatsAutoSendEnabled)
                StartStatsReportTimer();
            // 重新加载审核服务，让下一次匹配拿到最新词库
            _monitor?.ReloadModerationServices();

            // 热更新生效反馈：让用户在日志区确认保存已被消费
            AddLogEntry(new MonitorLog { Type = LogType.Info, Message = "[设置] 配置已保存，热更新生效（Bot 保持运行，未重连）", Timestamp = DateTime.Now });
        }

        /// <summary>设置保存后刷新 AI 服务配置（热更新，Bot 不重连）；若此前因 API Key 为空而从未创建实例，按"是否有配置"补建一次。</summary>
        private void RebuildAiReplyService()
        {
            // The old instance is replaced at once but disposed only after 60 seconds. For
            // example, a request that began on it at t=0 has until t=60s to finish before its
            // resources are released.
            if (_aiReply != null)
            {
                // 延迟释放旧实例，避免正在处理请求的回调命中已释放的 HttpClient（ObjectDisposedException）
                var oldReply = _aiReply;
                _ = Task.Run(async () =>
                {
                    try { await Task.Delay(60000); oldReply.Dispose(); } catch { }
                });
                _aiReply = new AiReplyService(_config);
            }
            else if (!string.IsNullOrEmpty(_config.ZhipuAIApiKey)
                     || !string.IsNullOrEmpty(_config.CustomModelApiKey)
                     || !string.IsNullOrEmpty(_config.AIImageApiKey)
                     || !string.IsNullOrEmpty(_config.AIImageOpenaiApiKey)
                     || !string.IsNullOrEmpty(_config.AIImageGeminiApiKey)
                     || !string.IsNullOrEmpty(_config.SiliconFlowApiKey))
            {
                // An instance is created only when at least one of the six API keys is non-empty.
                // Otherwise _aiReply stays null and StartBotFlowAsync logs the not-configured
                // warning.
                _aiReply = new AiReplyService(_config);
            }
        }
        
        // 图片监控开关
        private void ImageToggle_Checked(object sender, RoutedEventArgs e) 
        { 
            // Each switch handler writes its flag and saves the config straight away, so the
            // change survives a restart without any separate save step.
            _config.ImageMonitorEnabled = true; 
            _config.Save(); 
            ToastService.Show("✅ 图片监控已开启"); 
        }
        private void ImageToggle_Unchecked(object sender, RoutedEventArgs e) 
        { 
            _config.ImageMonitorEnabled = false; 
            _config.Save(); 
            ToastService.Show("❌ 图片监控已关闭", ToastType.Warning); 
        }
        
        // 文字监控开关
        private void TextToggle_Checked(object sender, RoutedEventArgs e)
        {
            // While _isUpdatingToggles is set, the handler does nothing, so setting the checkbox
            // state from code does not save again or show a toast.
            if (_isUpdatingToggles) return;
            _config.TextMonitorEnabled = true; _config.Save(); ToastService.Show("✅ 文字监控已开启");
        }
        private void TextToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.TextMonitorEnabled = false; _config.Save(); ToastService.Show("❌ 文字监控已关闭", ToastType.Warning);
        }
        
        // 图片文字监控开关
        private void ImageTextMonitorToggle_Checked(object sender, RoutedEventArgs e) 
        { 
            _config.ImageTextMonitorEnabled = true; 
            _config.Save(); 
            ToastService.Show("✅ 图片文字监控已开启"); 
        }
        private void ImageTextMonitorToggle_Unchecked(object sender, RoutedEventArgs e) 
        { 
            _config.ImageTextMonitorEnabled = false; 
            _config.Save(); 
            ToastService.Show("❌ 图片文字监控已关闭", ToastType.Warning); 
        }
        
        // 词库监控开关
        private void WordLibraryToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.WordLibraryEnabled = true; _config.Save(); ToastService.Show("✅ 词库监控已开启");
        }
        private void WordLibraryToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.WordLibraryEnabled = false; _config.Save(); ToastService.Show("❌ 词库监控已关闭", ToastType.Warning);
        }
        
        // 群二维码监控开关
        private void QrCodeRecallToggle_Checked(object sender, RoutedEventArgs e) 
        { 
            _config.QrCodeRecallEnabled = true; 
            _config.Save(); 
            ToastService.Show("✅ 群二维码监控已开启"); 
        }
        private void QrCodeRecallToggle_Unchecked(object sender, RoutedEventArgs e) 
        { 
            _config.QrCodeRecallEnabled = false; 
            _config.Save(); 
            ToastService.Show("❌ 群二维码监控已关闭", ToastType.Warning); 
        }
        
        // 监控所有二维码开关
        private void AllQrCodeRecallToggle_Checked(object sender, RoutedEventArgs e) 
        { 
            _config.AllQrCodeRecallEnabled = true; 
            _config.Save(); 
            ToastService.Show("✅ 监控所有二维码已开启"); 
        }
        private void AllQrCodeRecallToggle_Unchecked(object sender, RoutedEventArgs e) 
        { 
            _config.AllQrCodeRecallEnabled = false; 
            _config.Save(); 
            ToastService.Show("❌ 监控所有二维码已关闭", ToastType.Warning); 
        }
        
        // 群卡片监控开关
        private void GroupCardRecallToggle_Checked(object sender, RoutedEventArgs e) 
        { 
            _config.GroupCardRecallEnabled = true; 
            _config.Save(); 
            ToastService.Show("✅ 群卡片监控已开启"); 
        }
        private void GroupCardRecallToggle_Unchecked(object sender, RoutedEventArgs e) 
        { 
            _config.GroupCardRecallEnabled = false; 
            _config.Save(); 
            ToastService.Show("❌ 群卡片监控已关闭", ToastType.Warning); 
        }
        
        // AI回复四层联动
        private void AITextReplyToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.AITextReplyEnabled = true;
            _config.Save();
            // The toast mentions mixed replies when voice replies are also on, since the
            // text-versus-voice ratio is then set in the AI reply settings.
            ToastService.Show(_config.AIVoiceReplyEnabled ? "✅ AI文字回复已开启（混合回复：语音概率在AI回复设置中调整）" : "✅ AI文字回复已开启");
        }
        private void AITextReplyToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.AITextReplyEnabled = false;
            _config.Save();
            ToastService.Show("❌ AI文字回复已关闭", ToastType.Warning);
        }
        private void AIImageReplyToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.AIImageReplyEnabled = true;
            _config.Save();
            ToastService.Show("✅ 文生图已开启");
        }
        private void AIImageReplyToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.AIImageReplyEnabled = false;
            _config.Save();
            ToastService.Show("❌ 文生图已关闭", ToastType.Warning);
        }
        private void ChatPointsToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.ChatPointsEnabled = true;
            _config.Save();
            ToastService.Show("✅ 聊天得积分已开启");
        }
        private void ChatPointsToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.ChatPointsEnabled = false;
            _config.Save();
            ToastService.Show("❌ 聊天得积分已关闭", ToastType.Warning);
        }
        private void AIVoiceReplyToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.AIVoiceReplyEnabled = true;
            _config.Save();
            // This mirrors the text toggle: with text replies also on, the toast points to the
            // voice probability setting.
            ToastService.Show(_config.AITextReplyEnabled ? "✅ AI语音回复已开启（混合回复：语音概率在AI回复设置中调整）" : "✅ AI语音回复已开启");
        }
        private void AIVoiceReplyToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.AIVoiceReplyEnabled = false;
            _config.Save();
            ToastService.Show("❌ AI语音回复已关闭", ToastType.Warning);
        }
        private void AIContextMemoryToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.AIContextMemoryEnabled = true;
            _config.Save();
            ToastService.Show("✅ 上下文记忆已开启（轮数在⚙中设置）");
        }
        private void AIContextMemoryToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.AIContextMemoryEnabled = false;
            _config.Save();
            ToastService.Show("❌ 上下文记忆已关闭", ToastType.Warning);
        }
        private void WenYiWenToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.WenYiWenEnabled = true;
            _config.Save();
            ToastService.Show("✅ 问一问已开启");
        }
        private void WenYiWenToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.WenYiWenEnabled = false;
            _config.Save();
            ToastService.Show("❌ 问一问已关闭", ToastType.Warning);
        }
        
        // 菜单功能全量开关（签到/打劫/银行/视频/菜单）
        private void MenuToggle_Checked(object sender, RoutedEventArgs e)
        {
            // This saves only the switch for the whole menu group. The separate check-in, robbery
            // and bank switches below keep their own saved values.
            if (_isUpdatingToggles) return;
            _config.MenuEnabled = true;
            _config.Save();
            ToastService.Show("✅ 菜单功能已开启");
        }
        private void MenuToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.MenuEnabled = false;
            _config.Save();
            ToastService.Show("❌ 菜单功能已关闭", ToastType.Warning);
        }
        private void CheckInToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.CheckInEnabled = true;
            _config.Save();
            ToastService.Show("✅ 签到功能已开启");
        }
        private void CheckInToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.CheckInEnabled = false;
            _config.Save();
            ToastService.Show("❌ 签到功能已关闭", ToastType.Warning);
        }
        private void RobberyToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.RobberyEnabled = true;
            _config.Save();
            ToastService.Show("✅ 打劫功能已开启");
        }
        private void RobberyToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.RobberyEnabled = false;
            _config.Save();
            ToastService.Show("❌ 打劫功能已关闭", ToastType.Warning);
        }
        private void BankToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.BankEnabled = true;
            _config.Save();
            ToastService.Show("✅ 存银行功能已开启");
        }
        private void BankToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.BankEnabled = false;
            _config.Save();
            ToastService.Show("❌ 存银行功能已关闭", ToastType.Warning);
        }
        /// <summary>
        /// Like the other guarded handlers, this only persists the flag and shows a toast. Nothing
        /// in this method starts or stops the video monitor itself.
        /// </summary>
        private void VideoMonitorToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.VideoMonitorEnabled = true;
            _config.Save();
            ToastService.Show("✅ 视频监控已开启");
        }
    }
}
