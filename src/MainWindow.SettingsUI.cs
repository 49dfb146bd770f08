/*
 * Keeps the window's theme colour and dark mode in step with _config, and opens the per-feature
 * settings dialogs. ApplySavedTheme restores the stored look. SetDarkMode is the shared way to
 * change dark mode, used by the toggle button and by EvaluateDarkModeAuto, which switches
 * according to a configured H:mm window. After a settings dialog closes, its handler reloads the
 * services or timers that depend on the edited settings.
 */
using System.Windows;

namespace MelreRix;

public partial class MainWindow : Window
{
    private void ApplySavedTheme()
    {
        // A null ThemeColor falls back to pink. The *State strings mirror the applied values and
        // are saved only when they have drifted, so an unchanged start-up writes nothing.
        var theme = _config.ThemeColor ?? "pink";
        Services.ThemeManager.ApplyTheme(theme, _config.UiDarkMode);
        UpdateThemeIndicators(theme);
        UpdateDarkModeButton();
        var normalized = _config.UiDarkMode ? "dark" : "light";
        bool changed = false;
        if (_config.DarkModeState != normalized) { _config.DarkModeState = normalized; changed = true; }
        if (_config.ThemeColorState != theme) { _config.ThemeColorState = theme; changed = true; }
        if (changed) _config.Save();
    }

    private void SetDarkMode(bool dark)
    {
        _config.UiDarkMode = dark;
        // DarkModeState keeps a "dark" or "light" string copy of UiDarkMode, and both are saved
        // together.
        _config.DarkModeState = dark ? "dark" : "light";
        _config.Save();
        Services.ThemeManager.ApplyTheme(_config.ThemeColor ?? "pink", dark);
        UpdateDarkModeButton();
    }

    private void DarkModeToggle_Click(object sender, RoutedEventArgs e)
    {
        SetDarkMode(!_config.UiDarkMode);
        Services.ToastService.Show(_config.UiDarkMode ? "已切换到深色模式 🌙" : "已切换到浅色模式 ☀️");
    }

    private void DarkModeAutoSettings_Click(object sender, RoutedEventArgs e)
    {
        var window = new FeatureSettingWindow(_config, "DarkModeAuto") { Owner = this };
        window.ShowDialog();
        // The setting is checked again as soon as the dialog closes, whether or not it was saved,
        // so a new window takes effect immediately.
        EvaluateDarkModeAuto();
    }

    /// <summary>
    /// Parses H:mm in 24-hour time. "7:05" gives 07:05, while "24:00", "7", "7:05:00" or a blank
    /// string give null.
    /// </summary>
    private static TimeSpan? ParseHm(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var parts = s.Trim().Split(':');
        if (parts.Length != 2) return null;
        if (!int.TryParse(parts[0], out int h)) return null;
        if (!int.TryParse(parts[1], out int m)) return null;
        if (h < 0 || h > 23 || m < 0 || m > 59) return null;
        return new TimeSpan(h, m, 0);
    }

    private static bool IsInDarkWindow(DateTime now, string? startStr, string? endStr)
    {
        var start = ParseHm(startStr);
        var end = ParseHm(endStr);
        // If either bound is missing or invalid, the result is false, so a bad setting means light
        // mode.
        return start != null && end != null && Services.AppConfig.InWindow(now.TimeOfDay, start.Value, end.Value);
    }

    private void EvaluateDarkModeAuto()
    {
        try
        {
            if (!_config.DarkModeAutoEnabled) return;
            bool wantDark = IsInDarkWindow(DateTime.Now, _config.DarkModeAutoStart, _config.DarkModeAutoEnd);
            // The check compares against the mode ThemeManager has applied, not against _config.
            // When the two already agree nothing happens, so repeated checks log only real
            // switches.
            var current = Services.ThemeManager.DarkMode;
            if (current == wantDark) return;
            SetDarkMode(wantDark);
            AddLogEntry(new Models.MonitorLog
            {
                Type = Models.LogType.Info,
                Message = $"[深色自动切换] 已自动切换到{(wantDark ? "深色" : "浅色")}模式",
                Timestamp = DateTime.Now
            });
        }
        catch { }
    }

    private void UpdateDarkModeButton()
    {
        if (DarkModeToggle != null)
            DarkModeToggle.Content = _config.UiDarkMode ? "☀️" : "🌙";
    }

    private void FeatureSetting_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button btn) return;
        var featureTag = btn.Tag as string;
        if (featureTag == null) return;
        var window = new FeatureSettingWindow(_config, featureTag) { Owner = this };
        window.ShowDialog();
        // Only a saved dialog reschedules; cancelling leaves the existing schedule alone.
        if (!window.Saved) return;
        if (featureTag == "TimerSystem")
            RefreshTimerSystemSchedule("定时消息设置已保存");
        else if (featureTag == "EssenceManager")
        {
            // Each timer is stopped first and restarted only when both the feature and its
            // automatic report are enabled, so turning either one off leaves it stopped.
            StopEssenceReportTimer();
            if (_config.EssenceManagerEnabled && _config.EssenceDailyReportEnabled)
                StartEssenceReportTimer();
        }
        else if (featureTag == "MessageStats")
        {
            StopStatsReportTimer();
            if (_config.MessageStatsEnabled && _config.MessageStatsAutoSendEnabled)
                StartStatsReportTimer();
        }
        // The 文生图 window holds image provider keys, which AiReplyService reads when it is built.
        RebuildAiReplyService();
    }

    private void AiModerationSetting_Click(object sender, RoutedEventArgs e)
    {
        var window = new AiModerationSettingWindow(_config) { Owner = this };
        window.ShowDialog();
        // The moderation services are reloaded whether or not the dialog saved anything.
        _monitor.ReloadModerationServices();
    }

    private void ForwardMonitorSetting_Click(object sender, RoutedEventArgs e)
    {
        var window = new AiModerationSettingWindow(_config) { Owner = this };
        window.ShowDialog();
        _monitor.ReloadModerationServices();
    }

    private void AiReplySetting_Click(object sender, RoutedEventArgs e)
    {
        var window = new AiReplySettingWindow(_config) { Owner = this };
        window.ShowDialog();
        RefreshTogglesFromConfig();
        // An empty StickerFolder leaves _stickerReply's folder untouched.
        if (!string.IsNullOrEmpty(_config.StickerFolder))
            _stickerReply.SetFolder(_config.StickerFolder);
        // 重建 AI 回复服务（未曾创建时按已填的 Key 补建），旧实例延迟 60 秒后释放
        RebuildAiReplyService();
        // The proactive chat timer is restarted so the new settings apply, and it stays stopped
        // when the feature is off.
        StopProactiveChatTimer();
        if (_config.AIProactiveChatEnabled)
            StartProactiveChatTimer();
    }
}
