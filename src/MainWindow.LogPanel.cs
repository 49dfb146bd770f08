/*
 * Renders monitor logs in MainWindow's log panel and handles the panel's filtering, multi-select
 * and copying, a text-drawn startup progress bar, stats, window dragging and the avatar. Each
 * displayed log is kept in _logEntries as a record of the log, its Border and its unselected
 * background. _selectedLogBorders holds Border references into that list, so any code that
 * replaces or drops borders must also clear or prune the selection. The progress bar is one extra
 * Border in the same panel. StartupProgress_Begin creates it and starts a 100 ms timer.
 * StartupProgress_Set updates it, StartupProgress_Complete freezes it, and
 * RemoveStartupProgressEntry discards it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MelreRix.Models;
using MelreRix.Services;

namespace MelreRix
{
    /// <summary>
    /// 主窗口 - MelreRix
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The clicked button's Tag is the filter key, and a missing Tag means "all". Exactly one
        /// of the four filter buttons gets the accent style.
        /// </summary>
        private void LogFilter_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button b)) return;
            _logFilter = b.Tag?.ToString() ?? "all";
            LogFilterAll.Style = (Style)FindResource(_logFilter == "all" ? "AnimeTextButtonAccent" : "AnimeTextButton");
            LogFilterNormal.Style = (Style)FindResource(_logFilter == "normal" ? "AnimeTextButtonAccent" : "AnimeTextButton");
            LogFilterWarn.Style = (Style)FindResource(_logFilter == "warn" ? "AnimeTextButtonAccent" : "AnimeTextButton");
            LogFilterError.Style = (Style)FindResource(_logFilter == "error" ? "AnimeTextButtonAccent" : "AnimeTextButton");
            ApplyLogFilter();
        }

        /// <summary>
        /// Every keystroke re-runs the filter over all retained entries.
        /// </summary>
        private void LogSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyLogFilter();
        }

        /// <summary>
        /// Copying goes in list order, which is chronological, not the order the entries were
        /// clicked.
        /// </summary>
        private void CopyLogs_Click(object sender, RoutedEventArgs e)
        {
            // 有选中则复制选中，否则复制当前可见
            List<MonitorLog> toCopy;
            if (_selectedLogBorders.Count > 0)
                toCopy = _logEntries.Where(x => _selectedLogBorders.Contains(x.Border)).Select(x => x.Log).ToList();
            else
                toCopy = _logEntries.Where(x => x.Border.Visibility == Visibility.Visible).Select(x => x.Log).ToList();

            // With nothing selected and every entry filtered out, the list is empty and only a
            // warning is shown.
            if (toCopy.Count == 0) { ToastService.Show("没有可复制的日志", ToastType.Warning); return; }
            try
            {
                System.Windows.Clipboard.SetText(string.Join(Environment.NewLine, toCopy.Select(l => l.ToDisplayString())));
                ToastService.Show($"已复制 {toCopy.Count} 条日志", ToastType.Success);
            }
            catch (Exception ex) { ToastService.Show("复制失败: " + ex.Message, ToastType.Error); return; }
            // Only a successful copy clears the selection. Remove returns true just for selected
            // borders, so only their backgrounds are restored. A failed copy returns earlier and
            // keeps the selection.
            foreach (var en in _logEntries) if (_selectedLogBorders.Remove(en.Border)) en.Border.Background = en.NormalBg;
        }

        // 向带状日志区追加一条日志（颜色区分类型）。spam 上限 500 条防止卡顿。
        private void AddLogEntry(MonitorLog log)
        {
            // Invoke runs the call on the UI thread and blocks the caller until the entry has been
            // added.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => AddLogEntry(log));
                return;
            }
            // The alias replacement overwrites the log object's own Message, so cloud sync,
            // display and later copies all see the aliased text.
            log.Message = _config.ReplaceGroupIdsWithAlias(log.Message);
            var typeStr = log.Type == LogType.Warning ? "警告" : log.Type == LogType.Error ? "错误" : log.Type == LogType.Success ? "成功" : log.Type == LogType.Recall ? "撤回" : log.Type == LogType.Mute ? "禁言" : "信息";
            // Logs are forwarded to cloud sync before the running check, so they are observed even
            // when the panel discards them.
            CloudSyncService.ObserveLog(log.Timestamp, typeStr, log.Message);
            if (!_botRunning && !_isBotStarting) return; // 仅监控启动后保留日志
            var border = BuildLogBorder(log);
            // NormalBg is recorded so that deselecting after a copy can restore the original
            // background.
            _logEntries.Add(new LogEntry { Log = log, Border = border, NormalBg = border.Background });
            border.Visibility = MatchesLogFilter(log) ? Visibility.Visible : Visibility.Collapsed;
            LogPanel.Children.Add(border);
            // The list is capped at 500 entries by trimming from the front. For example, adding
            // the 501st entry removes entry 0 from the list, from the panel and from the
            // selection, so no stale border stays selected.
            while (_logEntries.Count > 500)
            {
                var oldest = _logEntries[0];
                _selectedLogBorders.Remove(oldest.Border);
                LogPanel.Children.Remove(oldest.Border);
                _logEntries.RemoveAt(0);
            }
            // 进度条保持在最底部，不被新日志顶走
            if (_startupProgressBorder != null && !_startupProgressFinished)
            {
                // Removing and re-adding moves the unfinished bar back to the bottom. Once the bar
                // is finished it stays where it is, and new logs appear below it.
                LogPanel.Children.Remove(_startupProgressBorder);
                LogPanel.Children.Add(_startupProgressBorder);
            }
            LogScrollViewer.ScrollToEnd();
        }

        // 构建带 Border + click 处理的日志条目。单击选中/复制文本，双击复制原始内容。
        private Border BuildLogBorder(MonitorLog log)
        {
            Color? typeColor;
            switch (log.Type)
            {
                // FindResource throws when a key is missing. The `as Color?` only yields null when
                // the resource exists but is not a Color, which is the case the gray fallback
                // below covers.
                case LogType.Warning: typeColor = FindResource("WarningColor") as Color?; break;
                case LogType.Error:   typeColor = FindResource("DangerColor") as Color?; break;
                case LogType.Success: typeColor = FindResource("SuccessColor") as Color?; break;
                case LogType.Recall:  typeColor = FindResource("PrimaryColor") as Color?; break;
                case LogType.Mute:    typeColor = FindResource("SecondaryColor") as Color?; break;
                default:              typeColor = FindResource("TextSecondaryColor") as Color?; break;
            }
            var baseColor = typeColor ?? Color.FromRgb(102, 102, 102);
            var typeBrush = new SolidColorBrush(baseColor);
            // The handler below captures this brush and uses it to restore the background on
            // deselect.
            var logEntryBg = (FindResource("LogEntryBgBrush") as Brush) ?? new SolidColorBrush(Color.FromRgb(245, 245, 245));
            var entryBorder = new Border
            {
                Background = logEntryBg,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(6, 3, 6, 3),
                Margin = new Thickness(0, 1, 0, 1),
                ToolTip = "单击选中/取消（可多选）；双击复制该条"
            };
            // In a double click, WPF first delivers ClickCount 1, which selects the entry.
            // ClickCount 2 then deselects it and copies, so the net effect is one copy with no
            // selection left.
            entryBorder.MouseLeftButtonDown += (s, e) =>
            {
                if (e.ClickCount == 1)
                {
                    // HashSet.Add returns false when the border is already selected, so the same
                    // branch either selects or unselects it.
                    if (_selectedLogBorders.Add(entryBorder)) entryBorder.Background = SelectedBgBrush;
                    else { _selectedLogBorders.Remove(entryBorder); entryBorder.Background = logEntryBg; }
                    e.Handled = true;
                }
                else if (e.ClickCount == 2)
                {
                    if (_selectedLogBorders.Remove(entryBorder)) entryBorder.Background = logEntryBg;
                    // Clipboard errors are swallowed here, unlike in CopyLogs_Click.
                    try { System.Windows.Clipboard.SetText(log.ToDisplayString()); ToastService.Show("日志已复制", ToastType.Info); }
                    catch { }
                    e.Handled = true;
                }
            };
            var stack = new StackPanel();
            var head = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 10 };
            head.Inlines.Add(new Run($"[{log.TimeString}] {log.TypeString}") { Foreground = typeBrush, FontWeight = FontWeights.SemiBold });
            var cat = string.IsNullOrEmpty(log.Category) ? "监控" : log.Category;
            // The category tag reuses the type color at alpha 153 of 255, and the detail line
            // below uses alpha 136, so both read as fainter variants.
            head.Inlines.Add(new Run($" [{cat}]") { Foreground = new SolidColorBrush(Color.FromArgb(153, baseColor.R, baseColor.G, baseColor.B)), FontSize = 9 });
            head.Inlines.Add(new Run($" {log.Message}") { Foreground = typeBrush });
            stack.Children.Add(head);
            // The detail line is added only when at least one of group, user or content is
            // non-empty.
            var parts = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrEmpty(log.GroupId)) parts.Add($"群:{log.GroupId}");
            if (!string.IsNullOrEmpty(log.UserId)) parts.Add($"用户:{log.UserId}");
            if (!string.IsNullOrEmpty(log.Content)) parts.Add($"内容:{log.Content}");
            if (parts.Count > 0) stack.Children.Add(new TextBlock { Text = string.Join("  ", parts), FontSize = 9, Margin = new Thickness(0, 1, 0, 0), TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromArgb(136, baseColor.R, baseColor.G, baseColor.B)) });
            entryBorder.Child = stack;
            return entryBorder;
        }

        // 重建日志区视觉。进度条依赖主题颜色，主题变更时必须重建，
        // 否则它会保留旧主题的硬编码暗色，与卡片背景的主题切换脱节。
        private void RefreshLogVisuals()
        {
            if (LogPanel == null) return;
            // All borders are rebuilt below, so old selections would point at discarded objects.
            _selectedLogBorders.Clear();
            // The bar's index is captured before Clear. Because entries precede it in the
            // children, index k means it sat before entry k. For example, children [e0, e1, bar,
            // e2] give progIdx 2, and the bar is re-inserted just before e2.
            int progIdx = _startupProgressBorder != null ? LogPanel.Children.IndexOf(_startupProgressBorder) : -1;
            LogPanel.Children.Clear();
            for (int i = 0; i < _logEntries.Count; i++)
            {
                var en = _logEntries[i];
                // 在原进度条位置重插进度条，使其继续停留在该历史记录之前
                if (i == progIdx && _startupProgressBorder != null)
                {
                    ApplyStartupProgressTheme();
                    LogPanel.Children.Add(_startupProgressBorder);
                }
                // Each border is rebuilt so that it resolves the current theme's resources, and
                // NormalBg is refreshed to match.
                en.Border = BuildLogBorder(en.Log);
                en.NormalBg = en.Border.Background;
                en.Border.Visibility = MatchesLogFilter(en.Log) ? Visibility.Visible : Visibility.Collapsed;
                LogPanel.Children.Add(en.Border);
            }
            // If the bar was the last child, its index equals the entry count and the loop never
            // reaches it, so it is appended here.
            if (_startupProgressBorder != null && progIdx >= _logEntries.Count)
            {
                ApplyStartupProgressTheme();
                LogPanel.Children.Add(_startupProgressBorder);
            }
            // An unfinished bar is forced to the end whatever its earlier position. If it was
            // absent from the panel (progIdx -1), this also re-adds it.
            if (_startupProgressBorder != null && !_startupProgressFinished)
            {
                LogPanel.Children.Remove(_startupProgressBorder);
                LogPanel.Children.Add(_startupProgressBorder);
            }
            LogScrollViewer.ScrollToEnd();
        }

        // ---- 启动进度条：在监控日志流末尾渲染一条带状进度（非 GUI 弹窗） ----
        private void StartupProgress_Render()
        {
            if (_startupProgressBorder == null) return;
            if (_startupIndeterminate)
            {
                // The position wraps modulo bar length plus slider length. The filled count is the
                // overlap of [pos, pos+slider) with [0, bar), and it is drawn from the left, so
                // only its length pulses, falling to 0 while pos is past the bar.
                _startupSlidePos = (_startupSlidePos + 1) % (StartupBarChars + StartupSliderChars);
                int filled = Math.Max(0, Math.Min(_startupSlidePos + StartupSliderChars, StartupBarChars) - Math.Max(_startupSlidePos, 0));
                _startupFilledRun.Text = new string('█', filled);
                _startupEmptyRun.Text = new string('░', StartupBarChars - filled);
            }
            else
            {
                // Integer division rounds down. For example, a 20-char bar at 33% gets 6 filled
                // chars.
                int filled = StartupBarChars * _startupPercent / 100;
                _startupFilledRun.Text = new string('█', filled);
                _startupEmptyRun.Text = new string('░', StartupBarChars - filled);
            }
            _startupPercentRun.Text = $" {_startupPercent}%";
            _startupLabelRun.Text = " " + _startupLabel;
            var elapsed = DateTime.Now - _startupStartTime;
            // Elapsed time appears only after one full second and is truncated to whole seconds.
            _startupTimeRun.Text = elapsed.TotalSeconds >= 1 ? $" · {(int)elapsed.TotalSeconds}s" : "";
        }

        // 进度条配色：按当前主题给出亮色/暗色两套颜色。
        private (Brush filled, Brush empty, Brush percent, Brush time) StartupProgressThemeBrushes()
        {
            Brush B(string hex) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            // Each theme returns a fixed tuple of filled, empty, percent and time brushes. The
            // label uses the percent brush.
            var dark = MelreRix.Services.ThemeManager.DarkMode;
            if (!dark)
                return (B("#2B2B2B"), B("#E3E3E3"), B("#333333"), B("#999999"));
            return (B("#EAEAF2"), B("#3A3A50"), B("#EAEAF2"), B("#80809A"));
        }

        private void ApplyStartupProgressTheme()
        {
            if (_startupProgressBorder == null) return;
            try
            {
                var (filled, empty, percent, time) = StartupProgressThemeBrushes();
                // The background is re-read from the current resources, and the old brush is kept
                // if the resource is not a Brush.
                _startupProgressBorder.Background = (FindResource("LogEntryBgBrush") as Brush) ?? _startupProgressBorder.Background;
                if (_startupFilledRun != null) _startupFilledRun.Foreground = filled;
                if (_startupEmptyRun != null) _startupEmptyRun.Foreground = empty;
                if (_startupPercentRun != null) _startupPercentRun.Foreground = percent;
                // After completion the label keeps the success or danger color set by
                // StartupProgress_Complete.
                if (_startupLabelRun != null && !_startupProgressFinished) _startupLabelRun.Foreground = percent;
                if (_startupTimeRun != null) _startupTimeRun.Foreground = time;
            }
            catch { }
        }

        // 开始显示启动进度条（作为监控日志的第一条，之后的日志追加在其下方）
        private void StartupProgress_Begin()
        {
            // 兜底：确保之前残留的进度条已移除
            RemoveStartupProgressEntry();
            // The state is reset so that the first timer tick measures time and slides from a
            // fresh start.
            _startupProgressFinished = false;
            _startupStartTime = DateTime.Now;
            _startupSlidePos = 0;
            // 主题驱动配色（同时处理深浅色）
            var (filled, empty, percent, time) = StartupProgressThemeBrushes();
            var logEntryBg = (FindResource("LogEntryBgBrush") as Brush) ?? new SolidColorBrush(Color.FromRgb(245, 245, 245));
            _startupProgressBorder = new Border
            {
                Background = logEntryBg,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 5, 8, 5),
                Margin = new Thickness(0, 2, 0, 2)
            };
            // 进度条本体行（等宽字体 + 带状）
            var barText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontFamily = new FontFamily("Consolas, Courier New, monospace"), FontSize = 12 };
            // The bar starts fully empty, and the status runs stay blank until StartupProgress_Set
            // renders them.
            _startupFilledRun = new Run(new string('█', 0)) { Foreground = filled };
            _startupEmptyRun = new Run(new string('░', StartupBarChars)) { Foreground = empty };
            // The brackets use the empty-cell brush. They are not stored fields, so
            // ApplyStartupProgressTheme does not recolor them.
            barText.Inlines.Add(new Run("[") { Foreground = empty });
            barText.Inlines.Add(_startupFilledRun);
            barText.Inlines.Add(_startupEmptyRun);
            barText.Inlines.Add(new Run("]") { Foreground = empty });
            // 状态行（百分比 + 阶段文本 + 计时）
            var statusText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
            _startupPercentRun = new Run("") { Foreground = percent, FontWeight = FontWeights.SemiBold };
            _startupLabelRun = new Run("") { Foreground = percent };
            _startupTimeRun = new Run("") { Foreground = time, FontSize = 10 };
            statusText.Inlines.Add(_startupPercentRun);
            statusText.Inlines.Add(_startupLabelRun);
            statusText.Inlines.Add(_startupTimeRun);
            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            panel.Children.Add(barText);
            panel.Children.Add(statusText);
            _startupProgressBorder.Child = panel;
            // 作为最新一条插到日志末尾；后续 AddLogEntry 会在其下方追加
            LogPanel.Children.Add(_startupProgressBorder);
            LogScrollViewer.ScrollToEnd();
            // A DispatcherTimer ticks on the UI thread, so Render can touch the runs directly. It
            // animates the indeterminate mode and advances the elapsed time.
            _startupProgressTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            _startupProgressTimer.Tick += (s, e) => StartupProgress_Render();
            _startupProgressTimer.Start();
            StartupProgress_Set(0, "准备启动…");
        }

        // 更新进度；indeterminate 模式下带状滑动（无确定百分比）
        private void StartupProgress_Set(int percent, string label, bool indeterminate = false)
        {
            // Calls before Begin, after Complete or after removal are ignored, so late progress
            // reports cannot overwrite the final state.
            if (_startupProgressBorder == null || _startupProgressFinished) return;
            // Out-of-range values are clamped, so 150 becomes 100 and -5 becomes 0.
            _startupPercent = Math.Clamp(percent, 0, 100);
            _startupLabel = label;
            _startupIndeterminate = indeterminate;
            StartupProgress_Render();
        }

        // 完成/失败收尾：停止滑动动画，显示 100%（成功）或终止（失败）
        private void StartupProgress_Complete(bool success, string message)
        {
            // Only the first Complete call takes effect.
            if (_startupProgressBorder == null || _startupProgressFinished) return;
            _startupProgressFinished = true;
            // The timer is stopped before the final state is written, so no tick can redraw over
            // it.
            _startupProgressTimer?.Stop();
            _startupProgressTimer = null;
            _startupIndeterminate = false;
            // A failure keeps the last reached percent, so a run that failed at 40% still shows
            // 40%.
            _startupPercent = success ? 100 : _startupPercent;
            _startupLabel = message;
            // These fallback colors apply only when the resource exists but is not a Color.
            var labelColor = (FindResource(success ? "SuccessColor" : "DangerColor") as Color?) ??
                         (success ? Color.FromRgb(46, 139, 87) : Color.FromRgb(220, 20, 60));
            _startupLabelRun.Foreground = new SolidColorBrush(labelColor);
            // The final bar uses the same floor-division formula as determinate rendering.
            _startupFilledRun.Text = new string('█', StartupBarChars * _startupPercent / 100);
            _startupEmptyRun.Text = new string('░', StartupBarChars - StartupBarChars * _startupPercent / 100);
            _startupPercentRun.Text = $" {_startupPercent}%";
            _startupLabelRun.Text = " " + message;
            var elapsed = (int)(DateTime.Now - _startupStartTime).TotalSeconds;
            _startupTimeRun.Text = elapsed >= 1 ? $" · {elapsed}s" : "";
        }

        // 把进度条从日志列表移除（机器人已停止时调用，防止残留）
        private void RemoveStartupProgressEntry()
        {
            // Nulling the border makes Set and Complete no-ops until the next Begin.
            try { _startupProgressTimer?.Stop(); } catch { }
            _startupProgressTimer = null;
            if (_startupProgressBorder != null)
            {
                LogPanel.Children.Remove(_startupProgressBorder);
                _startupProgressBorder = null;
            }
        }

        // 更新统计
        private void UpdateStats(MonitorStats stats)
        {
            StatTotal.Text = stats.TotalMessages.ToString();
            StatImage.Text = stats.ImageChecked.ToString();
            StatText.Text = stats.TextChecked.ToString();
            StatRecall.Text = stats.RecalledCount.ToString();
            StatMute.Text = stats.MuteCount.ToString();
        }

        // 窗口拖动
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragGuard decides whether this press should start a window drag. DragMove is called
            // only then, while the left button is down.
            if (MelreRix.Services.DragGuard.ShouldDrag(e))
                DragMove();
        }

        // 最小化
        private void Minimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        // 加载头像
        private async Task LoadAvatarAsync()
        {
            try
            {
                // A placeholder is shown first: the uppercased first character of the trimmed
                // username, or "?" when it is empty.
                var name = (_config.Username ?? "").Trim();
                AvatarInitial.Text = string.IsNullOrEmpty(name) ? "?" : char.ToUpper(name[0]).ToString();
                AvatarEllipse.Fill = FindResource("PrimaryBrush") as Brush ?? Brushes.Pink;
                AvatarInitial.Visibility = Visibility.Visible;
                // Without a token the placeholder stays and no request is made.
                if (string.IsNullOrEmpty(_config.UserToken)) return;
                var api = new ApiService();
                // The previous hash is sent along. The third value is ignored here because any
                // non-empty bytes are applied.
                var (ok, bytes, _) = await api.GetAvatarAsync(_config.UserToken, _lastAvatarHash);
                if (!ok || bytes == null || bytes.Length == 0) return;
                // Storing the hash lets RefreshAvatarIfChangedAsync skip identical images.
                _lastAvatarHash = ComputeSha256(bytes);
                var image = new System.Windows.Media.Imaging.BitmapImage();
                using (var ms = new MemoryStream(bytes))
                {
                    image.BeginInit();
                    // OnLoad decodes the whole stream during EndInit, so the image stays valid
                    // after the MemoryStream is disposed. Freeze makes it shareable across
                    // threads.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = ms;
                    image.EndInit();
                    image.Freeze();
                    AvatarEllipse.Fill = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
                    AvatarInitial.Visibility = Visibility.Collapsed;
                }
            }
            catch { }
        }

        // 计算字节数组的 SHA-256 哈希
        private static string ComputeSha256(byte[] data)
        {
            using var sha = System.Security.Cryptography.SHA256.Create();
            // The hash is an uppercase hex string, which is compared as plain text against
            // _lastAvatarHash.
            return Convert.ToHexString(sha.ComputeHash(data));
        }

        // 检查头像是否有变化
        private async Task RefreshAvatarIfChangedAsync()
        {
            try
            {
                if (string.IsNullOrEmpty(_config.UserToken)) return;
                var api = new ApiService();
                var (ok, bytes, unchanged) = await api.GetAvatarAsync(_config.UserToken, _lastAvatarHash);
                // A server "unchanged" answer returns first. The local hash comparison below is a
                // second check for identical bytes.
                if (unchanged) return;
                if (!ok || bytes == null || bytes.Length == 0) return;

                string newHash = ComputeSha256(bytes);
                if (newHash != _lastAvatarHash)
                {
                    _lastAvatarHash = newHash;
                    var image = new System.Windows.Media.Imaging.BitmapImage();
                    using (var ms = new System.IO.MemoryStream(bytes))
                    {
                        image.BeginInit();
                        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        image.StreamSource = ms;
                        image.EndInit();
                        image.Freeze();
                        // Invoke puts the brush assignment on the UI thread. The frozen image can
                        // cross threads.
                        Dispatcher.Invoke(() =>
                        {
                            AvatarEllipse.Fill = new System.Windows.Media.ImageBrush(image) { Stretch = System.Windows.Media.Stretch.UniformToFill };
                            AvatarInitial.Visibility = System.Windows.Visibility.Collapsed;
                        });
                    }
                }
            }
            catch { }
        }

        // 点击头像跳转
        private void AvatarButton_Click(object sender, RoutedEventArgs e)
        {
            // The page opens through the shell's default handler. Any failure is shown as an error
            // toast rather than thrown.
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://www.botportal.example/user/",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                ToastService.Show("无法打开浏览器: " + ex.Message, ToastType.Error);
            }
        }
    }
}
