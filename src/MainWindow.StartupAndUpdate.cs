/*
 * Builds the main window at startup and runs the program's self-update flow. The constructor
 * creates the bot, sending, monitoring, AI, sticker and memory services in dependency order,
 * restores theme and appearance from the config, starts timers and background loads, and
 * subscribes to cloud-sync commands. An update starts from the update button or from a remote
 * trigger raised by the cloud sync service. Both paths share one flow: a version check, a
 * process-wide single-run guard, download or cache reuse, SHA256 check, a detached installer
 * launch, a polling wait, and a version comparison that decides between shutting down and
 * resuming. The fields at the end hold per-chat, per-group and per-user state used across the
 * class.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Management;
using System.Net.Http;
using System.Runtime;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MelreRix.Models;
using MelreRix.Services;
using Forms = System.Windows.Forms;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using FlowDirection = System.Windows.FlowDirection;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using SysColor = System.Drawing.Color;
using FontFamily = System.Windows.Media.FontFamily;
using Image = System.Windows.Controls.Image;

namespace MelreRix;

public partial class MainWindow : Window
{
    /// <summary>启动自检结果的 label（空字符串表示没有自检结果要显示）。</summary>
    private string _startupLabel = "";

    /// <summary>
    /// Services are built in dependency order: the official bot service first, then the send
    /// orchestrator that takes it, then the monitor that takes both. Any exception during setup is
    /// shown in a message box with its stack trace and then rethrown to the caller.
    /// </summary>
    public MainWindow(AppConfig config)
    {
        try
        {
            InitializeComponent();
            // Everything below reads _config, so it is assigned right after the XAML controls
            // exist and before any service is created.
            _config = config;

            // 根 Grid 尺寸变化时重新计算圆角裁剪
            RootGrid.SizeChanged += (_, _) => UpdateRootClip();

            ToastService.Initialize(ToastContainer);
            InitTrayIcon();

            // QQ官方 Bot（唯一通道）
            _qqOfficial = new QQOfficialService(_config);
            // Publishes this instance through a static property, so it is reachable without a
            // reference to the window.
            QQOfficialService.ActiveInstance = _qqOfficial;

            _sender = new SendOrchestrator(_config, _qqOfficial);
            // Orchestrator events become log entries: send messages are logged as Info and block
            // reasons as Error, each stamped with local time.
            _sender.OnSendLog += (_, msg) => AddLogEntry(new MonitorLog { Type = LogType.Info, Message = msg, Timestamp = DateTime.Now });
            _sender.OnBlocked += (_, reason) => AddLogEntry(new MonitorLog { Type = LogType.Error, Message = reason, Timestamp = DateTime.Now });

            SetupOfficialBotHandlers();

            _monitor = new MonitorService(_config, _qqOfficial, _sender);
            _resourceMonitor = new ResourceMonitorService();

            // 远程下发配置应用后刷新气泡样式与资料卡人设文字
            AppConfig.RemoteConfigApplied += OnRemoteConfigAppliedRefreshPersona;
            // 远程配置应用后重启定时系统
            AppConfig.RemoteConfigApplied += OnRemoteConfigAppliedRestartTimerSystem;

            // 初始化按钮状态
            UpdateBotStatusTextAsync();
            UpdateBotStatusVisual();

            // AI回复服务
            if (!string.IsNullOrEmpty(_config.ZhipuAIApiKey) ||
                !string.IsNullOrEmpty(_config.CustomModelApiKey) ||
                !string.IsNullOrEmpty(_config.AIImageApiKey) ||
                !string.IsNullOrEmpty(_config.AIImageOpenaiApiKey) ||
                !string.IsNullOrEmpty(_config.AIImageGeminiApiKey) ||
                !string.IsNullOrEmpty(_config.SiliconFlowApiKey))
            {
                // The AI reply service is created only when at least one of the six API keys is
                // non-empty. Otherwise it is not assigned here, so code using it must cope with it
                // being absent.
                _aiReply = new AiReplyService(_config);
            }

            // 表情包服务
            _stickerReply = new StickerReplyService();
            // A folder is passed to the sticker service only when one is configured.
            if (!string.IsNullOrEmpty(_config.StickerFolder))
                _stickerReply.SetFolder(_config.StickerFolder);

            // 表情包配文服务
            _memeCaption = new MemeCaptionService(_config);

            // 表情包学习服务
            MelreRix.Services.StickerLearningService.Init(_config);

            // 服务器记忆系统（用于保存/读取对话上下文摘要）
            MelreRix.Services.MemoryService.Init(_config, () => _aiReply);
            // The memory service was given a delegate rather than the current value, so it reads
            // _aiReply when it needs it. The restore task is discarded: it runs in the background
            // while the constructor continues, and nothing here awaits it or observes its errors.
            _ = MelreRix.Services.MemoryService.RestoreFromServerAsync();

            SetupEventHandlers();
            LoadConfigToUI();
            GroupPickerWindow.RunStartupMigration(_config);

            // 定时播报系统
            if (_config.EssenceManagerEnabled && _config.EssenceDailyReportEnabled)
                StartEssenceReportTimer();

            // Like the essence report above, the stats timer needs two flags: the feature itself
            // and its auto-send option.
            if (_config.MessageStatsEnabled && _config.MessageStatsAutoSendEnabled)
                StartStatsReportTimer();

            // 上下文记忆策略同步到 ChatContextManager
            MelreRix.Services.ChatContextManager.MaxRounds = Math.Max(1, _config.AIContextMaxRounds);
            // Math.Max clamps both limits to at least 1. For example, AIContextMaxRounds = 0 or -3
            // gives MaxRounds = 1.
            MelreRix.Services.ChatContextManager.MaxEntries = Math.Max(1, _config.AIContextMaxEntries);
            // Mode becomes "entries" only on a case-insensitive match such as "Entries". Any other
            // value, including null or empty, falls back to "rounds".
            MelreRix.Services.ChatContextManager.Mode = string.Equals(_config.AIContextMemoryMode, "entries", StringComparison.OrdinalIgnoreCase) ? "entries" : "rounds";

            // 从配置还原主题
            ApplySavedTheme();
            // 主题切换后刷新日志条目配色
            MelreRix.Services.ThemeManager.ThemeChanged += RefreshLogVisuals;
            // 从配置还原背景图
            ApplyBackgroundImage();


            // 还原外观自定义参数
            _isInitializing = true;
            // _isInitializing is raised around these assignments so slider and toggle handlers
            // that check it can tell restored values from user changes. Opacity is stored as a
            // fraction and shown as a percent, so 0.8 sets the slider to 80.
            ControlOpacitySlider.Value = _config.ControlOpacity * 100;
            ControlHueSlider.Value = _config.ControlHue;
            ControlSaturationSlider.Value = _config.ControlSaturation;
            ControlLightnessSlider.Value = _config.ControlLightness;
            BgHueSlider.Value = _config.BgHue;
            BgSaturationSlider.Value = _config.BgSaturation;
            BgBrightnessSlider.Value = _config.BackgroundBrightness;
            ColorTintToggle.IsChecked = _config.ColorTintEnabled;
            _isInitializing = false;

            // 启动时统一处理控件颜色colortint，抑或透明度opacity
            if (_config.ColorTintEnabled)
                ApplyControlOpacity(_config.ControlOpacity);
            // Opacity is applied only when tinting is on, but both tint updates always run.
            UpdateControlColorTint();
            UpdateBgColorTint();

            // 启动资源监控
            _resourceMonitor.Start();

            // 加载会员状态和头像
            LoadVipStatusAsync();
            // The avatar and announcement loads run concurrently as discarded tasks.
            // LoadVipStatusAsync is async void and catches its own failures.
            _ = LoadAvatarAsync();
            StartVipCheckTimer();

            // 加载主页公告
            _ = LoadMainAnnouncementAsync();

            // 检查"更新"入口开关，根据远程配置决定显示/隐藏
            _ = ApplyUpdateEntryVisibilityAsync();

            // 云同步/心跳服务
            _cloudSync = new CloudSyncService(_config);
            // Cloud sync events are marshalled to the UI thread with Dispatcher.Invoke before they
            // touch controls. A kick stops the bot core first and then shows the message as an
            // error toast.
            _cloudSync.Kicked += msg => Dispatcher.Invoke(() =>
            {
                StopBotCore();
                ToastService.Show(msg, ToastType.Error);
            });
            _cloudSync.RemoteApplied += () => Dispatcher.Invoke(() =>
            {
                RefreshTogglesFromConfig();
            });
            // The async handlers' tasks are discarded inside Invoke, so Invoke returns once they
            // start, not when they finish.
            _cloudSync.MasterSwitchChanged += enabled => Dispatcher.Invoke(() => _ = HandleRemoteMasterSwitchAsync(enabled));
            // 远程主控台「一键更新」下发 → 以非交互模式检查并安装更新
            _cloudSync.UpdateTriggered += revision => Dispatcher.Invoke(() => _ = CheckAndInstallUpdateAsync(interactive: false));
            // 远程主控台「暗色模式」下发 → 同步应用到本地界面 + 按钮文字
            _cloudSync.DarkModeCommandReceived += dark => Dispatcher.Invoke(() => ApplyRemoteDarkMode(dark));
            // 远程主控台「主题配色」下发 → 同步应用到本地界面
            _cloudSync.ThemeColorCommandReceived += key => Dispatcher.Invoke(() => ApplyRemoteThemeColor(key));
            // 远程主控台「换号」下发
            _cloudSync.QqSwitchCommandReceived += cmd => Dispatcher.Invoke(() => _ = HandleQqSwitchAsync(cmd));
            // Start is called only after every handler is attached, so events raised once syncing
            // begins reach their handlers.
            _cloudSync.Start(false);

            // 暗色模式自动切换：每30秒评估一次
            _darkModeAutoTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            _darkModeAutoTimer.Tick += (_, _) => EvaluateDarkModeAuto();
            _darkModeAutoTimer.Start();
            // Evaluated once immediately, so the mode is set at startup instead of after the first
            // 30-second tick.
            EvaluateDarkModeAuto();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"MainWindow init error:\n{ex.Message}\n\n{ex.StackTrace}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            throw;
        }
    }

    /// <summary>
    /// async void, so the constructor does not wait for it. With no user token the badge is left as
    /// it is. If the check throws, the badge is collapsed.
    /// </summary>
    private async void LoadVipStatusAsync()
    {
        if (string.IsNullOrEmpty(_config.UserToken)) return;
        try
        {
            var api = new ApiService();
            // The fourth value in the result is ignored. The remaining duration is passed straight
            // to the badge formatter.
            var (ok, isUser, remaining, _) = await api.CheckMembershipAsync(_config.UserToken);
            // The badge shows member styling only when the call succeeded and the user is a
            // member. A failed check therefore shows the non-VIP badge.
            ShowVipBadge(ok && isUser, remaining);
        }
        catch { VipBadge.Visibility = Visibility.Collapsed; }
    }

    /// <summary>VIP 徽章：会员显示剩余时长（主题色），否则显示「未开通VIP」（灰色）。</summary>
    private void ShowVipBadge(bool isUser, double remaining)
    {
        VipDaysText.Text = isUser ? "VIP " + ApiService.FormatRemaining(remaining) : "未开通VIP";
        VipBadge.Visibility = Visibility.Visible;
        VipBadge.Background = FindResource(isUser ? "PrimaryBrush" : "TextMutedBrush") as Brush;
    }

    /// <summary>
    /// The announcement is shown only when the call succeeds with non-whitespace content. Failure,
    /// blank text or an exception collapses the panel.
    /// </summary>
    private async Task LoadMainAnnouncementAsync()
    {
        try
        {
            var api = new ApiService();
            var (ok, content) = await api.GetAnnouncementAsync("main");
            if (ok && !string.IsNullOrWhiteSpace(content))
            {
                MainAnnouncementText.Text = content;
                MainAnnouncementBorder.Visibility = Visibility.Visible;
            }
            else
            {
                MainAnnouncementBorder.Visibility = Visibility.Collapsed;
            }
        }
        catch
        {
            MainAnnouncementBorder.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// _updateRunning and the disabled button stop repeated clicks. The finally block restores
    /// both, so a failed update can be retried. Any exception from the flow becomes a generic error
    /// toast.
    /// </summary>
    private async void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        if (_updateRunning) return;
        _updateRunning = true;
        UpdateButton.IsEnabled = false;
        try
        {
            await CheckAndInstallUpdateAsync(interactive: true);
        }
        catch (Exception)
        {
            ToastService.Show("更新失败，请稍后重试", ToastType.Error);
        }
        finally
        {
            _updateRunning = false;
            UpdateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// 版本对比 → 调 API 拿下载链接 → 下载 → 安装。
    /// interactive=true（点击更新按钮）：各种结果都以提示告知用户。
    /// interactive=false（控制台 UpdateTriggered 远程触发）：无新版本时静默返回，有新版本时记录日志并提示。
    /// </summary>
    private async Task CheckAndInstallUpdateAsync(bool interactive)
    {
        var api = new ApiService();
        // The title value is not used in this method.
        var (ok, enabled, latestVersion, downloadUrl, title, sha256) = await api.CheckUpdateAsync();

        // The enabled check comes before the ok check, so a disabled entry ends the flow even when
        // a version and URL were returned. In non-interactive mode every early return is silent.
        if (!enabled) { if (interactive) ToastService.Show("更新入口已在后台关闭", ToastType.Info); return; }
        // A failed or incomplete response is reported to a clicking user as already up to date.
        if (!ok || string.IsNullOrWhiteSpace(latestVersion) || string.IsNullOrWhiteSpace(downloadUrl))
        {
            if (interactive) ToastService.Show("当前已是最新版本", ToastType.Info);
            return;
        }

        var current = GetCurrentVersion();
        if (CompareVersion(latestVersion, current) <= 0)
        {
            if (interactive) ToastService.Show("已是最新版本 v" + current, ToastType.Info);
            return;
        }

        if (interactive)
        {
            // 用户自己点击「一键更新」= 明确授意，直接静默后台安装，无需弹窗确认
            ToastService.Show($"发现新版本 v{latestVersion}，开始自动下载安装", ToastType.Info);
        }

        if (!interactive)
        {
            // 远程触发：记录日志并提示
            AddLogEntry(new MonitorLog { Type = LogType.Info, Message = $"[控制台触发更新] 发现新版本 v{latestVersion}，开始自动下载安装", Timestamp = DateTime.Now });
            ToastService.Show($"控制台已触发更新：v{latestVersion} 📦", ToastType.Info);
        }

        // Both the button path and the remote path end here. The guard against concurrent runs
        // lives inside this call, not in the button flag.
        await DownloadAndInstallUpdateAsync(downloadUrl, sha256);
    }

    /// <summary>
    /// 进程级串行守卫：全程任意时刻只允许一个更新流程（防止远程触发+本地按钮并发打架）。
    /// </summary>
    private async Task DownloadAndInstallUpdateAsync(string url, string expectedSha256)
    {
        // CompareExchange sets the flag to 1 only if it was 0, in one atomic step. A second
        // caller, such as a remote trigger arriving while a button update runs, sees 1 and gets a
        // toast instead.
        if (Interlocked.CompareExchange(ref _updateInProgress, 1, 0) != 0)
        {
            ToastService.Show("更新已在进行中，请勿重复触发", ToastType.Info);
            return;
        }
        try
        {
            await DownloadAndInstallUpdateCoreAsync(url, expectedSha256);
        }
        finally
        {
            // Resetting in finally means an exception or early return in the core flow still lets
            // later updates start.
            Interlocked.Exchange(ref _updateInProgress, 0);
        }
    }

    /// <summary>计算文件 SHA256（用于校验安装包）。</summary>
    private static string ComputeSha256(string path)
    {
        using var fs = File.OpenRead(path);
        using var sha = System.Security.Cryptography.SHA256.Create();
        // BitConverter yields pairs like "AB-CD-…". Removing the dashes and lowercasing gives 64
        // lowercase hex characters, the same form the expected hash takes after Trim and
        // ToLowerInvariant.
        return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// 用 WMI(Win32_Process.Create) 启动安装器：脱离当前进程的 Job 对象，
    /// 确保关闭当前程序时安装器不会被连带终止。
    /// 返回：已启动的安装器进程（拿不到 PID 或句柄时为 null）；
    /// wmiLaunched=是否已经由 WMI 发起（为 false 时由调用方退回到 Process.Start）；note=备注原因。
    /// </summary>
    private static Process? TryStartDetachedViaWmi(string exePath, string arguments, out bool wmiLaunched, out string note)
    {
        // Both out values are set first, so every return path, including the outer catch, leaves
        // them assigned.
        note = "";
        wmiLaunched = false;
        try
        {
            using var classInstance = new ManagementClass(new ManagementScope(@"\\.\root\cimv2"), new ManagementPath("Win32_Process"), null);
            using var method = classInstance.GetMethodParameters("Create");
            // The path is quoted so spaces in the temp path do not split the command line.
            method["CommandLine"] = $"\"{exePath}\" {arguments}";
            using var result = classInstance.InvokeMethod("Create", method, null);
            // A missing result or returnValue is treated as -1, i.e. failure. Only 0 counts as
            // success.
            var returnValue = Convert.ToInt32(result?["returnValue"] ?? -1);
            if (returnValue != 0) { note = $"Win32_Create 返回码 {returnValue}"; return null; }
            // Set before the PID checks: once Create has succeeded the installer is running, so
            // the caller must not start it again even when no Process object comes back.
            wmiLaunched = true;
            var pid = Convert.ToInt32(result?["processId"] ?? 0);
            if (pid <= 0) { note = "已启动但未返回进程ID"; return null; }
            // GetProcessById throws if the process has already exited or cannot be opened. That
            // case still reports wmiLaunched = true.
            try { return Process.GetProcessById(pid); }
            catch (Exception ex2) { note = $"已启动(PID={pid})但打开句柄失败: {ex2.Message}"; return null; }
        }
        catch (Exception ex) { note = ex.Message; return null; }
    }

    /// <summary>核心流程：下载 → 校验 → 执行 Inno Setup 静默安装 → 版本确认 →（成功则退出，否则恢复运行）。</summary>
    private async Task DownloadAndInstallUpdateCoreAsync(string url, string expectedSha256)
    {
        // Progress UI is reset before any work, so the panel is visible during the hash check and
        // download.
        UpdateProgressPanel.Visibility = Visibility.Visible;
        UpdateProgressBar.IsIndeterminate = false;
        UpdateProgressBar.Value = 0;
        UpdateProgressText.Text = "0%";

        // LocalPath excludes the query string, so ".../files/Setup_2.exe?t=1" gives "Setup_2.exe".
        // A URL ending in "/" yields an empty name and falls back to the default.
        var fileName = Path.GetFileName(new Uri(url).LocalPath);
        if (string.IsNullOrWhiteSpace(fileName)) fileName = "MelreRix_Setup.exe";
        // A fixed temp folder lets a previously downloaded package be found and reused on the next
        // attempt.
        var tempDir = Path.Combine(Path.GetTempPath(), "MelreRix_Update");
        Directory.CreateDirectory(tempDir);
        var destPath = Path.Combine(tempDir, fileName);

        var reuseCached = false;
        // A cached file is reused only when an expected hash is given and the local file matches
        // it. Without a hash, the package is always downloaded again.
        if (!string.IsNullOrWhiteSpace(expectedSha256) && File.Exists(destPath))
        {
            var expectedHash = expectedSha256.Trim().ToLowerInvariant();
            var localHash = await Task.Run(() => ComputeSha256(destPath));
            reuseCached = string.Equals(localHash, expectedHash, StringComparison.Ordinal);
        }

        if (!reuseCached)
        {
            // Progress<T> created on the UI thread posts callbacks back to it, so this lambda can
            // update controls while the download runs inside Task.Run. With F0, a value of 42.6
            // shows as "43%".
            var progress = new Progress<double>(v =>
            {
                UpdateProgressBar.Value = v;
                UpdateProgressText.Text = $"{v:F0}%";
            });

            await Task.Run(() => MelreRix.Services.ApiService.DownloadUpdateAsync(url, destPath, progress, CancellationToken.None));

            var fi = new FileInfo(destPath);
            // A zero-length file after download stops the flow before hashing or installing.
            if (fi.Length <= 0)
            {
                UpdateProgressPanel.Visibility = Visibility.Collapsed;
                ToastService.Show("下载失败，安装包无效", ToastType.Error);
                return;
            }
        }

        // The hash is recomputed even for a reused cache file. On a mismatch nothing is installed,
        // and the next attempt downloads again because the cache check also fails.
        if (!string.IsNullOrWhiteSpace(expectedSha256))
        {
            var actualHash = await Task.Run(() => ComputeSha256(destPath));
            var expectedHash = expectedSha256.Trim().ToLowerInvariant();
            if (!string.Equals(actualHash, expectedHash, StringComparison.Ordinal))
            {
                UpdateProgressPanel.Visibility = Visibility.Collapsed;
                AddLogEntry(new MonitorLog { Type = LogType.Error, Message = $"[更新] 安装包校验失败，已拒绝安装。期望 SHA256={expectedSha256}，实际={actualHash}", Timestamp = DateTime.Now });
                ToastService.Show("安装包校验失败，已取消更新（可能被篡改）", ToastType.Error);
                return;
            }
        }

        UpdateProgressBar.IsIndeterminate = true;
        UpdateProgressText.Text = "安装中...";

        // Deletes the Zone.Identifier alternate data stream that marks the file as downloaded, so
        // Windows does not treat it as an internet download when it is launched. Any error is
        // ignored.
        try { File.Delete(destPath + ":Zone.Identifier"); } catch { }

        // 写入更新后自动登录标记
        try
        {
            // The flag holds the local time the update started. A failure to write it is ignored
            // so the install still goes ahead.
            var flagPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelreRix", "auto_login_after_update.flag");
            Directory.CreateDirectory(Path.GetDirectoryName(flagPath)!);
            File.WriteAllText(flagPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }
        catch { }

        // 启动安装器
        // /CLOSEAPPLICATIONS : 安装前优雅关闭本程序
        // /FORCECLOSE...      : 优雅关闭不生效时强制关闭本程序, 确保文件解锁可覆盖
        // /NORESTART: 避免装完自动重启机器
        var setupArgs = $"/SILENT /SUPPRESSMSGBOXES /CLOSEAPPLICATIONS /FORCECLOSEAPPLICATIONS /NORESTART /LOG=\"{Path.Combine(tempDir, "install.log")}\"";

        // 安装前先清理上次残留的安装器进程，防止冲突。
        try
        {
            // Any process whose name starts with the versioned prefix and ends in _Setup or
            // _Setup.tmp is killed along with its child processes. Errors for a single process are
            // swallowed, and each Process object is disposed in finally.
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    var pn = p.ProcessName;
                    if (pn.StartsWith("MelreRix_v", StringComparison.OrdinalIgnoreCase)
                        && (pn.EndsWith("_Setup", StringComparison.OrdinalIgnoreCase)
                            || pn.EndsWith("_Setup.tmp", StringComparison.OrdinalIgnoreCase)))
                    {
                        p.Kill(true);
                        AddLogEntry(new MonitorLog { Type = LogType.Info, Message = $"[更新] 已清理残留安装器进程 {pn}(PID={p.Id})", Timestamp = DateTime.Now });
                    }
                }
                catch { } finally { p.Dispose(); }
            }
        }
        catch { }

        // 用 WMI(Win32_Process.Create) 启动安装器，它会脱离当前进程的 Job 对象，
        // 确保当前程序即将退出时不会被 Windows 连带终止。
        var setup = TryStartDetachedViaWmi(destPath, setupArgs, out var wmiLaunched, out var wmiNote);
        // Falls back to Process.Start only when WMI did not launch the installer. If WMI launched
        // it but returned no handle, setup stays null and the wait below probes by process name
        // instead.
        if (!wmiLaunched)
        {
            // WMI 没发起成功才回退（拿不到PID句柄也算发起成功，不会重复运行）
            if (!string.IsNullOrEmpty(wmiNote))
                AddLogEntry(new MonitorLog { Type = LogType.Info, Message = $"[更新] WMI 启动安装器未成功（{wmiNote}），回退常规方式", Timestamp = DateTime.Now });
            var psi = new ProcessStartInfo { FileName = destPath, Arguments = setupArgs, UseShellExecute = true };
            try { setup = Process.Start(psi); }
            catch (Exception ex)
            {
                UpdateProgressPanel.Visibility = Visibility.Collapsed;
                AddLogEntry(new MonitorLog { Type = LogType.Error, Message = $"[更新] 安装程序启动失败: {ex.Message}", Timestamp = DateTime.Now });
                ToastService.Show("自动安装启动失败，请手动运行安装包", ToastType.Error);
                return;
            }
        }

        // 等待安装器进程退出；拿不到进程句柄时按进程名探测。
        var oldExe = Environment.ProcessPath ?? "";
        // When ProcessPath is null, oldExe, installDir and installedExe are all "".
        // File.Exists("") is false, so upgraded stays false and the app resumes.
        var installDir = Path.GetDirectoryName(oldExe) ?? "";
        var installedExe = Path.Combine(installDir, Path.GetFileName(oldExe));
        // The installer's process name is its file name without extension, e.g. "Setup_2". The
        // probe also checks that name plus ".tmp".
        var installerName = Path.GetFileNameWithoutExtension(destPath);
        bool installExited;
        do
        {
            // Polls every 2 seconds with no time limit. The loop ends only when the handle reports
            // exit or no process with the installer's name remains.
            await Task.Delay(2000);
            installExited = setup != null ? setup.HasExited : !IsInstallerProcessRunning(installerName);
        } while (!installExited);

        // 检查安装后版本是否确实变化，只有升级成功才退出。
        var upgraded = false;
        try
        {
            // upgraded is true only when the installed exe's FileVersion string differs from the
            // running version string. A missing file or a read error leaves it false.
            if (File.Exists(installedExe))
            {
                var installedVer = System.Diagnostics.FileVersionInfo.GetVersionInfo(installedExe).FileVersion;
                upgraded = !string.Equals(installedVer, GetCurrentVersion(), StringComparison.Ordinal);
            }
        }
        catch { }

        if (upgraded)
        {
            // Set before Shutdown so it is already true while the application closes.
            _realExitRequested = true;
            Application.Current.Shutdown();
            return;
        }

        // Reached when the installer exited but the version did not change. The UI is restored and
        // the app keeps running.
        UpdateProgressPanel.Visibility = Visibility.Collapsed;
        AddLogEntry(new MonitorLog { Type = LogType.Error, Message = "[更新] 安装程序已退出但版本未变化（大概率 UAC 提权无人确认被取消），已恢复运行", Timestamp = DateTime.Now });
        ToastService.Show("自动安装未完成（可能需要确认 UAC 弹窗），已恢复运行", ToastType.Error);
    }

    /// <summary>
    /// 应用「更新」入口的显示/隐藏：仅当接口成功返回且明确关闭更新入口时隐藏，否则显示。
    /// </summary>
    private async Task ApplyUpdateEntryVisibilityAsync()
    {
        try
        {
            var api = new ApiService();
            var (ok, enabled, _, _, _, _) = await api.CheckUpdateAsync();
            // The button is hidden only when the call succeeds and reports the entry as disabled.
            // A failed call shows it, and an exception leaves it unchanged.
            var vis = ok && !enabled ? Visibility.Collapsed : Visibility.Visible;
            if (UpdateButton.Visibility != vis) UpdateButton.Visibility = vis;
        }
        catch { }
    }

    private static string GetCurrentVersion()
    {
        var v = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
        return v != null ? $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}" : "0.0.0";
    }

    // 检查安装器进程（含同名 .tmp 进程）是否仍在运行
    private static bool IsInstallerProcessRunning(string installerName)
    {
        try
        {
            // Returns true when the lookup throws, so a failed probe keeps the wait loop polling
            // instead of treating the installer as finished.
            return Process.GetProcessesByName(installerName).Length > 0
                || Process.GetProcessesByName(installerName + ".tmp").Length > 0;
        }
        catch { return true; }
    }

    private static int CompareVersion(string a, string b)
    {
        var parts1 = a.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var parts2 = b.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var count = Math.Max(parts1.Length, parts2.Length);
        for (int i = 0; i < count; i++)
        {
            var n1 = i < parts1.Length && int.TryParse(parts1[i], out var v1) ? v1 : 0;
            var n2 = i < parts2.Length && int.TryParse(parts2[i], out var v2) ? v2 : 0;
            if (n1 != n2) return n1.CompareTo(n2);
        }
        return 0;
    }

    private readonly ConcurrentDictionary<string, ChatActivityState> _chatActivity = new();

    /// <summary>
    /// Starts true, so it is already set while InitializeComponent runs. The constructor lowers it
    /// after restoring the appearance sliders.
    /// </summary>
    private bool _isInitializing = true;

    // 文生图会话
    private readonly ConcurrentDictionary<string, TextToImageSessionState> _textToImageSessions = new();
    // 生图进行中的请求取消源
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _imageGenCancels = new();
    // 定时系统发送记录
    private readonly ConcurrentDictionary<string, DateTime> _timerSystemSent = new();

    // 小游戏会话超时管理
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _sessionTimeoutCts = new();
    // 正在进行操作的用户（仅作锁）
    private readonly ConcurrentDictionary<string, byte> _userOpsInFlight = new();

    // 各用户的金币锁
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _coinUserLocks = new();
    private readonly object _essenceLock = new();
    private readonly ConcurrentDictionary<string, List<(string UserId, string MsgId, string Content, DateTime At)>> _dailyEssences = new();
    /// <summary>
    /// Uses the local date as "yyyy-MM-dd", taken when the window is constructed.
    /// </summary>
    private string _essenceDay = DateTime.Now.ToString("yyyy-MM-dd");

    /// <summary>
    /// 五子棋状态
    /// </summary>
    private readonly ConcurrentDictionary<string, GomokuState> _gomokuStates = new();

    /// <summary>
    /// 用户金币数据
    /// </summary>
    private readonly UserCoinData _coinData = UserCoinData.Load();

    /// <summary>
    /// DateTime.MinValue means the first comparison against it sees a very long gap.
    /// </summary>
    private DateTime _lastAiSkipLogTime = DateTime.MinValue;

    // 记录连续跳过回复的次数
    private readonly ConcurrentDictionary<string, int> _aiReplyConsecutiveSkips = new();
    // 语音回复连续次数
    private readonly ConcurrentDictionary<string, int> _voiceReplyStreak = new();

    // 记录每群最后收到消息的时间
    private readonly ConcurrentDictionary<string, DateTime> _lastGroupMessageTime = new();
    // 已提示过未配对的群
    private readonly HashSet<string> _unpairedGroupNoticeShown = new();
    // 记录每群最后一次 AI 主动发言的时间
    private readonly ConcurrentDictionary<string, DateTime> _lastProactiveChatTime = new();
    // 进群验证：记录待审批的进群申请
    private readonly ConcurrentDictionary<string, (string userId, string flag)> _pendingJoinRequests = new();

    // 已记录到 AI 对话历史的消息 id，防止重复记录
    private readonly ConcurrentDictionary<string, byte> _aiContextRecordedMsgIds = new();

    // 表情包回复节流（全局冷却）
    private DateTime _lastStickerSentTime = DateTime.MinValue;
    private readonly Random _stickerRandom = new();
    private readonly List<LogEntry> _logEntries = new();
    private readonly HashSet<Border> _selectedLogBorders = new();
    /// <summary>
    /// "all" is the initial log filter value.
    /// </summary>
    private string _logFilter = "all";
    // 问一问：已警告过的未配对群
    private readonly HashSet<string> _wenYiWenUnpairedWarned = new(StringComparer.Ordinal);
    private string _lastStatsDate = "";

    // 进群选择题：群号 → 待答题状态
    private readonly ConcurrentDictionary<string, JoinQuizPendingState> _joinQuizPending = new();
    /// <summary>
    /// Each value records when the entry was added, the operator's user id and a join timestamp as
    /// a long.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTime At, string OpUserId, long JoinTimestamp)> _joinCardPending = new();
    private readonly ConcurrentDictionary<string, DateTime> _recentJoinRequests = new();

    // 边框 → 颜色
    private readonly Dictionary<Border, Color> _hardcodedBorders = new();
}
