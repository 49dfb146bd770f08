/*
 * Handles the window's appearance controls: theme swatches, picking and clearing a background
 * image, and the opacity popup with its two sliders. Each handler writes the new value into
 * _config and saves it at once, then refreshes what the window shows. ApplyBackgroundImage turns
 * the saved path into the visible background, so both choosing and clearing an image go through
 * it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace MelreRix;

public partial class MainWindow : Window
{
    private void ThemeColor_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The swatch's Tag carries the theme key, so a click on anything other than an Ellipse
        // with a string Tag does nothing.
        if (sender is Ellipse ellipse && ellipse.Tag is string themeKey)
        {
            Services.ThemeManager.ApplyTheme(themeKey, _config.UiDarkMode);
            // ThemeColor and ThemeColorState get the same key, so the stored state matches the
            // theme just applied.
            _config.ThemeColor = themeKey;
            _config.ThemeColorState = themeKey;
            _config.Save();
            UpdateThemeIndicators(themeKey);
            // When the key has no entry in Themes, the toast shows the raw key instead of a name.
            string themeName = Services.ThemeManager.Themes.TryGetValue(themeKey, out var t) ? t.Name : themeKey;
            Services.ToastService.Show("主题切换: " + themeName);
        }
    }

    private void BgButton_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择背景图片",
            Filter = "图片文件|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp",
            CheckFileExists = true
        };
        if (dialog.ShowDialog() == true)
        {
            _config.BackgroundImagePath = dialog.FileName;
            _config.Save();
            ApplyBackgroundImage();
            Services.ToastService.Show("背景已更换");
        }
    }

    private void ApplyBackgroundImage()
    {
        // An empty path or a file that no longer exists hides the image and the clear button, and
        // ClearBgButton_Click relies on this branch to take effect.
        if (!string.IsNullOrEmpty(_config.BackgroundImagePath) && System.IO.File.Exists(_config.BackgroundImagePath))
        {
            try
            {
                var bitmap = new System.Windows.Media.Imaging.BitmapImage(new Uri(_config.BackgroundImagePath));
                BackgroundImage.Source = bitmap;
                BackgroundImage.Visibility = Visibility.Visible;
                // A fixed colour is used when the PrimaryBrush resource is not a Brush.
                BgButton.Fill = FindResource("PrimaryBrush") as System.Windows.Media.Brush
                    ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0x6B, 0x9D));
                ClearBgButton.Visibility = Visibility.Visible;
            }
            catch { }
        }
        else
        {
            BackgroundImage.Visibility = Visibility.Collapsed;
            BackgroundImage.Source = null;
            ClearBgButton.Visibility = Visibility.Collapsed;
        }
    }

    private void ClearBgButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_config.BackgroundImagePath))
        {
            Services.ToastService.Show("当前没有设置背景图片", Services.ToastType.Info);
            return;
        }

        _config.BackgroundImagePath = "";
        _config.Save();
        ApplyBackgroundImage();
        Services.ToastService.Show("背景图片已清空");
    }

    private void OpacityButton_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        OpacityPopup.IsOpen = !OpacityPopup.IsOpen;
    }

    private void CloseOpacityPopup_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        OpacityPopup.IsOpen = false;
    }

    private void ControlOpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // While _isInitializing is set, slider changes are neither saved nor applied.
        if (_isInitializing) return;
        // The slider works in percent, so 80 becomes 0.8. The value is saved even when tint is
        // off, but it is applied only when ColorTintEnabled is true.
        double opacity = e.NewValue / 100.0;
        _config.ControlOpacity = opacity;
        _config.Save();
        if (_config.ColorTintEnabled)
            ApplyControlOpacity(opacity);
    }

    private void BgBrightnessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_isInitializing) return;
        _config.BackgroundBrightness = e.NewValue;
        _config.Save();
        UpdateBgColorTint();
    }
}
