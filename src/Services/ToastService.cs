/*
 * Shows short-lived notification toasts in a WPF panel. Initialize stores a default host panel,
 * and Show uses either the panel passed in or that default. Show builds a coloured Border through
 * CreateToast on the UI dispatcher, slides it in from the right while fading it in, and starts a
 * three-second DispatcherTimer. When the timer fires, RemoveToast plays the reverse animations and
 * takes the element out of its panel once the fade-out completes. If neither panel is available,
 * Show returns without doing anything.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace MelreRix.Services
{
    /// <summary>
    /// Toast 提示服务
    /// </summary>
    public static class ToastService
    {
        /// <summary>
        /// Default host used when Show gets no panel; while it is null and no panel is passed,
        /// every Show call does nothing.
        /// </summary>
        private static Panel? _container;

        /// <summary>
        /// 初始化 Toast 容器
        /// </summary>
        public static void Initialize(Panel container)
        {
            _container = container;
        }

        /// <summary>
        /// 显示 Toast 提示
        /// </summary>
        public static void Show(string message, ToastType type = ToastType.Info, Panel? container = null)
        {
            var toastContainer = container ?? _container;
            if (toastContainer == null) return;

            // Invoke runs the work on the UI thread, so Show may be called from background
            // threads; the caller waits until the toast is added and its animations started. With
            // no current Application, nothing is shown.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                var toast = CreateToast(message, type);
                toastContainer.Children.Add(toast);

                // 滑入动画
                var slideIn = new ThicknessAnimation
                {
                    From = new Thickness(0, 0, -300, 10),
                    To = new Thickness(0, 0, 10, 10),
                    Duration = TimeSpan.FromMilliseconds(300),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };

                // The From values of both animations match the starting Margin and Opacity set in
                // CreateToast, so the toast starts 300 units past the right edge and invisible,
                // with no jump when the animation begins.
                var fadeIn = new DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    Duration = TimeSpan.FromMilliseconds(300)
                };

                toast.BeginAnimation(FrameworkElement.MarginProperty, slideIn);
                toast.BeginAnimation(UIElement.OpacityProperty, fadeIn);

                // 3秒后自动消失
                var timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(3)
                };
                // Stopping the timer inside its own Tick makes it fire only once per toast; the
                // handler's closure keeps the timer and the toast alive until then.
                timer.Tick += (s, e) =>
                {
                    timer.Stop();
                    RemoveToast(toast);
                };
                timer.Start();
            });
        }

        /// <summary>
        /// The type picks the background colour, and Info plus any unlisted value fall to the last
        /// colour; the shadow reuses that colour with zero depth, so it glows evenly on all sides.
        /// </summary>
        private static Border CreateToast(string message, ToastType type)
        {
            // 背景色
            var bgColor = type switch
            {
                ToastType.Success => "#2ED573",
                ToastType.Error => "#FF4757",
                ToastType.Warning => "#FFA502",
                _ => "#FF6B9D"
            };

            var toast = new Border
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(bgColor)),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16, 12, 16, 12),
                Margin = new Thickness(0, 0, -300, 10),
                Opacity = 0,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Effect = new DropShadowEffect
                {
                    ShadowDepth = 0,
                    BlurRadius = 15,
                    Opacity = 0.3,
                    Color = (Color)ColorConverter.ConvertFromString(bgColor)
                }
            };

            // Text wraps at 300 units, so a long message makes the toast taller rather than wider.
            var text = new TextBlock
            {
                Text = message,
                Foreground = Brushes.White,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 300
            };

            toast.Child = text;

            return toast;
        }

        private static void RemoveToast(Border toast)
        {
            // The parent is read before the animations start, because the completion handler needs
            // it; if the parent is not a Panel, removal falls back to the default container.
            var host = toast.Parent as Panel;
            // Starting from toast.Margin makes the slide-out begin at the toast's current
            // position, which after the slide-in is the right margin of 10.
            var slideOut = new ThicknessAnimation
            {
                From = toast.Margin,
                To = new Thickness(0, 0, -300, 10),
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };

            var fadeOut = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(300)
            };

            // Removal waits for the fade-out to complete, so the toast stays visible for the whole
            // 300 ms exit; the slide-out runs for the same length of time.
            fadeOut.Completed += (s, e) =>
            {
                var panel = host ?? _container;
                panel?.Children.Remove(toast);
            };

            toast.BeginAnimation(FrameworkElement.MarginProperty, slideOut);
            toast.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        }
    }
}
