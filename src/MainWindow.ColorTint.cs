/*
 * Drives the main window's color-tint settings and a few log and test-send actions. Each slider
 * handler writes its value into the shared _config, saves it, and reruns control tinting or
 * background tinting. Control tinting passes every entry of _originalColors through an HSL shift
 * and republishes it as an application-wide Color resource plus a matching Brush resource.
 * Background tinting sets the fills of two overlay rectangles, BgDarkenRect and BgHueRect, and the
 * opacity of BackgroundImage. The _isInitializing flag makes the slider handlers return early
 * while values are set from code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MelreRix.Services;
using MelreRix.Models;

namespace MelreRix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The hue value is read as degrees, because ApplyHslToColor divides it by 360; Save runs
        /// on every value change, not only when the drag ends.
        /// </summary>
        private void ControlHueSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Returning early here keeps code that sets slider values (see ResetTint_Click) from
            // saving and retinting once per slider.
            if (_isInitializing) return;
            _config.ControlHue = e.NewValue;
            _config.Save();
            UpdateControlColorTint();
        }

        private void BgHueSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isInitializing) return;
            _config.BgHue = e.NewValue;
            _config.Save();
            UpdateBgColorTint();
        }

        private void ControlSaturationSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isInitializing) return;
            _config.ControlSaturation = e.NewValue;
            _config.Save();
            UpdateControlColorTint();
        }

        private void BgSaturationSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isInitializing) return;
            _config.BgSaturation = e.NewValue;
            _config.Save();
            UpdateBgColorTint();
        }

        private void ControlLightnessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isInitializing) return;
            _config.ControlLightness = e.NewValue;
            _config.Save();
            UpdateControlColorTint();
        }

        /// <summary>
        /// Stored opacity and both tints are reapplied here, because turning tinting off forced
        /// opacity to 1 and restored the original colors.
        /// </summary>
        private void ColorTintToggle_Checked(object sender, RoutedEventArgs e)
        {
            _config.ColorTintEnabled = true;
            _config.Save();
            ApplyControlOpacity(_config.ControlOpacity);
            UpdateControlColorTint();
            UpdateBgColorTint();
        }

        private void ColorTintToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            _config.ColorTintEnabled = false;
            _config.Save();
            ResetColorsToOriginal();
            ApplyControlOpacity(1.0); // 关闭调色时强制恢复不透明
        }

        /// <summary>
        /// Each original color goes back under its key, and a new brush is stored under the key
        /// with "Color" replaced by "Brush", so a key "AccentColor" also resets "AccentBrush".
        /// BackgroundImage returns to 0.35 opacity, the untinted baseline, while UpdateBgColorTint
        /// only ever sets it to 0 or 1.
        /// </summary>
        private void ResetColorsToOriginal()
        {
            var res = Application.Current.Resources;
            foreach (var kv in _originalColors)
            {
                res[kv.Key] = kv.Value;
                res[kv.Key.Replace("Color", "Brush")] = new SolidColorBrush(kv.Value);
            }
            BgDarkenRect.Fill = Brushes.Transparent;
            BgHueRect.Fill = Brushes.Transparent;
            BackgroundImage.Opacity = 0.35;

            AppConfig.NotifyColorTintReset();
        }

        /// <summary>
        /// The flag is raised before the sliders are moved, so their handlers return early and the
        /// config is saved once. The opacity slider is in percent (100) while the config holds a
        /// fraction (1.0).
        /// </summary>
        private void ResetTint_Click(object sender, RoutedEventArgs e)
        {
            _isInitializing = true;
            ControlOpacitySlider.Value = 100;
            ControlHueSlider.Value = 0;
            ControlSaturationSlider.Value = 0;
            ControlLightnessSlider.Value = 0;
            BgHueSlider.Value = 0;
            BgSaturationSlider.Value = 0;
            BgBrightnessSlider.Value = 0;

            _config.ControlOpacity = 1.0;
            _config.ControlHue = 0;
            _config.ControlSaturation = 0;
            _config.ControlLightness = 0;
            _config.BgHue = 0;
            _config.BgSaturation = 0;
            _config.BackgroundBrightness = 0;
            _config.Save();
            _isInitializing = false;

            ApplyControlOpacity(1.0);
            // With tinting on, the zeroed values are run through the normal tint paths; with it
            // off, the original colors are restored directly.
            if (_config.ColorTintEnabled)
            {
                UpdateControlColorTint();
                UpdateBgColorTint();
            }
            else
            {
                ResetColorsToOriginal();
            }
            ToastService.Show("已归零所有调色参数", ToastType.Info);
        }

        /// <summary>
        /// Two layouts of the window content are handled: a Grid, or a Border wrapping a Grid. For
        /// any other content, only the notification is sent. Only direct children of that grid are
        /// changed.
        /// </summary>
        private void ApplyControlOpacity(double opacity)
        {
            var content = this.Content;
            if (content is Grid rootGrid)
            {
                SetChildrenOpacity(rootGrid, opacity);
            }
            else if (content is Border border && border.Child is Grid grid)
            {
                SetChildrenOpacity(grid, opacity);
            }

            AppConfig.NotifyControlOpacityChanged(opacity);
        }

        private void SetChildrenOpacity(Grid grid, double opacity)
        {
            foreach (object child in grid.Children)
            {
                // BackgroundImage is skipped by name so that its opacity stays under the control
                // of the background-tint code.
                if (child is System.Windows.FrameworkElement element && element.Name != "BackgroundImage")
                {
                    element.Opacity = opacity;
                }
            }
        }

        /// <summary>
        /// Each pass starts from _originalColors rather than the current resources, so repeated
        /// slider moves do not pile shifts on top of each other.
        /// </summary>
        private void UpdateControlColorTint()
        {
            if (!_config.ColorTintEnabled) return;

            double hue = _config.ControlHue;
            double sat = _config.ControlSaturation;
            double lightness = _config.ControlLightness;

            var res = Application.Current.Resources;
            foreach (var kv in _originalColors)
            {
                Color tinted = ApplyHslToColor(kv.Value, hue, sat, lightness);
                res[kv.Key] = tinted;
                res[kv.Key.Replace("Color", "Brush")] = new SolidColorBrush(tinted);
            }

            AppConfig.NotifyColorTintApplied();
        }

        /// <summary>
        /// Shifts whose magnitude is under 0.5 are ignored as a dead zone. The hue shift in degrees
        /// becomes a fraction and wraps with % 1.0: h = 0.9 with a shift of 72 gives 1.1, which
        /// wraps to 0.1. Color.FromRgb returns a fully opaque color, so any alpha on the source is
        /// not carried over.
        /// </summary>
        private static Color ApplyHslToColor(Color color, double hueShift, double satShift, double lightShift)
        {
            var (h, s, l) = RgbToHsl(color.R, color.G, color.B);

            // 调整色相
            if (Math.Abs(hueShift) >= 0.5)
                h = (h + hueShift / 360.0) % 1.0;

            // 调整饱和度
            if (Math.Abs(satShift) >= 0.5)
            {
                // A negative shift scales s toward 0 (-50 halves it, -100 gives gray). A positive
                // shift closes that fraction of the gap to 1: s = 0.4 with +50 gives 0.4 + 0.5 ×
                // 0.6 = 0.7.
                if (satShift < 0)
                    s = s * (1.0 + satShift / 100.0);
                else
                    s = Math.Min(1.0, s + satShift / 100.0 * (1.0 - s));
            }

            // 调整亮度
            if (Math.Abs(lightShift) >= 0.5)
            {
                // This uses the same scheme as saturation, so -100 gives black and +100 gives
                // white.
                if (lightShift < 0)
                    l = l * (1.0 + lightShift / 100.0);
                else
                    l = Math.Min(1.0, l + lightShift / 100.0 * (1.0 - l));
            }

            var (r, g, b) = HslToRgb(h, s, l);
            return Color.FromRgb(r, g, b);
        }

        /// <summary>
        /// This returns h, s and l, each in the range 0 to 1. Colors whose channel spread is at
        /// most 0.001 count as gray, with h = s = 0. For pure red (255, 0, 0): l = 0.5, d = 1, s =
        /// 1, h = 0.
        /// </summary>
        private static (double h, double s, double l) RgbToHsl(byte r, byte g, byte b)
        {
            double rd = r / 255.0, gd = g / 255.0, bd = b / 255.0;
            double max = Math.Max(rd, Math.Max(gd, bd)), min = Math.Min(rd, Math.Min(gd, bd));
            double h = 0, s = 0, l = (max + min) / 2.0;
            if (Math.Abs(max - min) > 0.001)
            {
                double d = max - min;
                s = l > 0.5 ? d / (2.0 - max - min) : d / (max + min);
                // When the green channel is below blue, adding 6 keeps the hue positive. For (255,
                // 0, 128), h = -0.502 + 6, which divides by 6 to about 0.916.
                if (Math.Abs(max - rd) < 0.001) h = (gd - bd) / d + (gd < bd ? 6 : 0);
                else if (Math.Abs(max - gd) < 0.001) h = (bd - rd) / d + 2;
                else h = (rd - gd) / d + 4;
                h /= 6;
            }
            return (h, s, l);
        }

        /// <summary>
        /// This sets a clip with 20-pixel rounded corners. The rectangle uses the grid's size at
        /// the moment of the call, so it must be rebuilt after a resize.
        /// </summary>
        private void UpdateRootClip()
        {
            RootGrid.Clip = new System.Windows.Media.RectangleGeometry(
                new Rect(0, 0, RootGrid.ActualWidth, RootGrid.ActualHeight),
                20, 20);
        }

        /// <summary>
        /// BgDarkenRect carries brightness and BgHueRect carries hue or saturation. Values beyond
        /// ±99.5 take shortcuts: at the bottom the image is hidden behind black, and at the top the
        /// white fill is fully opaque. In both cases no hue overlay is drawn.
        /// </summary>
        private void UpdateBgColorTint()
        {
            if (!_config.ColorTintEnabled) return;

            double hue = _config.BgHue;
            double sat = _config.BgSaturation;
            double brightness = _config.BackgroundBrightness;

            if (brightness < -99.5)
            {
                // 降到最低 → 隐藏原图，纯黑
                BackgroundImage.Opacity = 0;
                BgDarkenRect.Fill = new SolidColorBrush(Colors.Black);
                BgHueRect.Fill = Brushes.Transparent;
                return;
            }
            if (brightness > 99.5)
            {
                // 提到最高 → 加白提亮
                BackgroundImage.Opacity = 1.0;
                BgDarkenRect.Fill = new SolidColorBrush(Colors.White);
                BgHueRect.Fill = Brushes.Transparent;
                return;
            }

            if (brightness < 0)
            {
                BackgroundImage.Opacity = 1.0;
                double darkAlpha = -brightness / 100.0;
                // Alpha grows with the magnitude: brightness -40 gives alpha 0.4 × 255 = 102 of
                // black, and +40 gives the same alpha of white.
                BgDarkenRect.Fill = new SolidColorBrush(Color.FromArgb((byte)(darkAlpha * 255), 0, 0, 0));
            }
            else
            {
                BackgroundImage.Opacity = 1.0;
                double lightAlpha = brightness / 100.0;
                BgDarkenRect.Fill = new SolidColorBrush(Color.FromArgb((byte)(lightAlpha * 255), 255, 255, 255));
            }

            bool hasHue = Math.Abs(hue) >= 0.5;
            bool hasSat = Math.Abs(sat) >= 0.5;

            if (!hasHue && !hasSat)
            {
                BgHueRect.Fill = Brushes.Transparent;
                return;
            }

            // Only one overlay effect is drawn. Saturation wins unless hue is also set and has the
            // larger magnitude: hue 120 with sat 30 takes the hue branch, and hue 10 with sat 30
            // takes the saturation branch. A tie goes to saturation.
            if (hasSat && !(hasHue && Math.Abs(sat) < Math.Abs(hue)))
            {
                if (sat < 0)
                {
                    // 背景饱和度滑杆向左 → 背景去饱和变灰
                    double desatAlpha = -sat / 100.0 * 65;
                    // A gray wash is used, with alpha capped at 65: sat -50 gives 32.5, which
                    // truncates to 32.
                    BgHueRect.Fill = new SolidColorBrush(Color.FromArgb((byte)desatAlpha, 128, 128, 128));
                }
                else
                {
                    // 背景饱和度滑杆向右 → 背景变浓艳
                    var (r, g, b) = HslToRgb(hue / 360.0, 1.0, 0.5);
                    double intenseAlpha = (sat / 100.0) * 70;
                    // This overlays the fully saturated hue at mid lightness, with alpha up to 70.
                    // Hue 0 gives (255, 0, 0), so sat +100 lays red at alpha 70.
                    BgHueRect.Fill = new SolidColorBrush(Color.FromArgb((byte)intenseAlpha, r, g, b));
                }
            }
            else
            {
                var (r, g, b) = HslToRgb(hue / 360.0, 1.0, 0.5);
                // Alpha scales with saturation up to 50. With no saturation set, it stays at a
                // fixed 25: hue 200 with sat 0 gives alpha 25.
                double pureAlpha = hasSat
                    ? Math.Min((Math.Abs(sat) / 100.0) * 50, 50)
                    : 25;
                BgHueRect.Fill = new SolidColorBrush(Color.FromArgb((byte)pureAlpha, r, g, b));
            }
        }

        /// <summary>
        /// Gray input (s == 0) copies l into all channels; otherwise the usual q and p bounds feed
        /// HueToRgb, with the three channels offset by a third of a turn. Channels are truncated,
        /// not rounded, to bytes.
        /// </summary>
        private static (byte r, byte g, byte b) HslToRgb(double h, double s, double l)
        {
            double r, g, b;
            if (s == 0)
            {
                r = g = b = l;
            }
            else
            {
                double q = l < 0.5 ? l * (1 + s) : l + s - l * s;
                double p = 2 * l - q;
                r = HueToRgb(p, q, h + 1.0 / 3.0);
                g = HueToRgb(p, q, h);
                b = HueToRgb(p, q, h - 1.0 / 3.0);
            }
            return ((byte)(r * 255), (byte)(g * 255), (byte)(b * 255));
        }

        /// <summary>
        /// t is wrapped by at most one turn, then mapped piecewise: a rising ramp below 1/6, q up
        /// to 1/2, a falling ramp up to 2/3, and p after that.
        /// </summary>
        private static double HueToRgb(double p, double q, double t)
        {
            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            if (t < 1.0 / 6.0) return p + (q - p) * 6 * t;
            if (t < 1.0 / 2.0) return q;
            if (t < 2.0 / 3.0) return p + (q - p) * (2.0 / 3.0 - t) * 6;
            return p;
        }

        /// <summary>
        /// The match on the theme name is exact. The active ellipse gets a white 2.5 stroke and a
        /// 1.15 scale about point (9, 9), the rest are reset, and an unknown name leaves none
        /// highlighted.
        /// </summary>
        private void UpdateThemeIndicators(string activeTheme)
        {
            var indicators = new[] {
                (ThemePink, "pink"),
                (ThemeBlue, "blue"),
                (ThemeGreen, "green"),
                (ThemePurple, "purple"),
                (ThemeOrange, "orange")
            };

            foreach (var (ellipse, name) in indicators)
            {
                bool isActive = name == activeTheme;
                ellipse.StrokeThickness = isActive ? 2.5 : 0;
                ellipse.Stroke = isActive ? Brushes.White : null;
                double scale = isActive ? 1.15 : 1.0;
                ellipse.RenderTransform = new System.Windows.Media.ScaleTransform(scale, scale, 9, 9);
            }
        }

        private async void TestSend_Click(object sender, RoutedEventArgs e)
        {
            if (!_botRunning)
            {
                ToastService.Show("Please start Bot first", ToastType.Warning);
                return;
            }
            // A null group list counts as empty. The target is the first monitored entry whose
            // resolved ID passes LooksLikeGroupOpenId, and an empty string means none did.
            var target = (_config.MonitoredGroups ?? new List<string>())
                .Select(g => _config.ResolveGroupId(g))
                .FirstOrDefault(g => AppConfig.LooksLikeGroupOpenId(g)) ?? "";
            if (string.IsNullOrEmpty(target))
            {
                ToastService.Show("监控群白名单为空或群号尚未配对，请先在「配群号」里配对", ToastType.Warning);
                return;
            }
            var (success, message) = await _sender.SendAsync(new SendContext { GroupId = target }, "【泡芙Bot】测试消息 - 如果你看到这条说明发送成功！");
            if (success)
            {
                ToastService.Show("Test message sent!", ToastType.Success);
            }
            else
            {
                ToastService.Show($"Test message failed: {message}", ToastType.Error);
            }
        }

        /// <summary>
        /// The in-memory entries, the selection, the panel children and the monitor's logs are all
        /// cleared, and the four AI reply counters are zeroed before the stats are refreshed.
        /// </summary>
        private void ClearLogs_Click(object sender, RoutedEventArgs e)
        {
            _logEntries.Clear();
            _selectedLogBorders.Clear();
            LogPanel.Children.Clear();
            _monitor.ClearLogs();
            _aiTextReplyCount = 0;
            _aiImageReplyCount = 0;
            _aiStickerReplyCount = 0;
            _aiVoiceReplyCount = 0;
            UpdateAIStats();
            ToastService.Show("Logs cleared", ToastType.Info);
        }

        private void ExportLogs_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Text Files|*.txt",
                FileName = $"MelreRix_Logs_{DateTime.Now:yyyyMMdd_HHmmss}.txt"
            };
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // Three header lines come before the entries and record the panel filter, the
                    // search keyword and the entry count.
                    var lines = new List<string>
                    {
                        $"# 泡芙Bot 日志导出  {DateTime.Now:yyyy-MM-dd HH:mm:ss}",
                        $"# 面板过滤条件: {_logFilter}  关键词: {LogSearchBox?.Text?.Trim() ?? "(无)"}",
                        $"# 条数: {_logEntries.Count}",
                    };
                    lines.AddRange(_logEntries.Select(entry => entry.Log.ToExportString()));
                    File.WriteAllLines(dialog.FileName, lines, System.Text.Encoding.UTF8);
                    // The three header lines are subtracted from the count, so 120 entries write
                    // 123 lines and the toast reports 120.
                    ToastService.Show($"已导出 {lines.Count - 3} 条日志", ToastType.Success);
                }
                catch (Exception ex)
                {
                    // Any exception from writing the file ends up here and only shows an error
                    // toast; no partial state is rolled back.
                    ToastService.Show($"Export failed: {ex.Message}", ToastType.Error);
                }
            }
        }
    }
}
