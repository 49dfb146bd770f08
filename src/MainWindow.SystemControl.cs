/*
 * Carries out dark mode, theme colour and account-switch commands that arrive from the remote
 * console. The colour and dark mode paths reuse the config fields and helpers of the local
 * controls, then add a log entry tagged [控制台]. The account-switch command only logs that it is
 * unsupported.
 */
using System;
using System.Windows;
using MelreRix.Models;
using MelreRix.Services;

namespace MelreRix;

public partial class MainWindow : Window
{
    private void ApplyRemoteDarkMode(bool dark)
    {
        // Nothing is logged when the requested mode is already applied. When automatic switching
        // is on, the log warns that the mode outside the time window will be switched back.
        if (ThemeManager.DarkMode == dark) return;
        SetDarkMode(dark);
        AddLogEntry(new MonitorLog
        {
            Type = Models.LogType.Info,
            Message = $"[控制台] 已远程切换到{(dark ? "深色" : "浅色")}模式" + (_config.DarkModeAutoEnabled ? "（注意：自动切换开启时，时间窗外的状态会被自动纠正）" : ""),
            Timestamp = DateTime.Now
        });
    }

    private void ApplyRemoteThemeColor(string themeKey)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(themeKey)) return;
            if (!ThemeManager.Themes.ContainsKey(themeKey)) return;
            // Blank or unknown keys are ignored. A key equal to the current colour, ignoring case,
            // only resyncs ThemeColorState and skips the apply, log and toast.
            if (string.Equals(_config.ThemeColor, themeKey, StringComparison.OrdinalIgnoreCase))
            {
                if (_config.ThemeColorState != themeKey)
                {
                    _config.ThemeColorState = themeKey;
                    _config.Save();
                }
                return;
            }
            ThemeManager.ApplyTheme(themeKey, _config.UiDarkMode);
            _config.ThemeColor = themeKey;
            _config.ThemeColorState = themeKey;
            _config.Save();
            UpdateThemeIndicators(themeKey);
            string name = ThemeManager.Themes.TryGetValue(themeKey, out var t) ? t.Name : themeKey;
            AddLogEntry(new MonitorLog
            {
                Type = Models.LogType.Info,
                Message = $"[控制台] 已远程切换主题色：{name}",
                Timestamp = DateTime.Now
            });
            Services.ToastService.Show("主题已远程切换: " + name);
        }
        catch { }
    }

    private async Task HandleQqSwitchAsync(string cmd)
    {
        AddLogEntry(new Models.MonitorLog
        {
            Type = Models.LogType.Warning,
            Message = "[控制台] 收到换号命令：官方机器人通道不支持运行时换号，请在 QQ 开放平台调整机器人配置后重启",
            Timestamp = DateTime.Now
        });
        await System.Threading.Tasks.Task.CompletedTask;
    }
}
