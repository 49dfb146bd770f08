using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace MelreRix.Services;

/// <summary>
/// 无边框窗口的拖动判断：按下点落在可输入/可点击的控件上时不拖动。
/// </summary>
public static class DragGuard
{
    /// <summary>左键按下且按下点不在按钮、输入框、下拉框、滑块、滚动条或超链接内时返回 true。</summary>
    public static bool ShouldDrag(MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is still down.
        if (e.ChangedButton != MouseButton.Left || e.ButtonState != MouseButtonState.Pressed) return false;

        for (var d = e.OriginalSource as DependencyObject; d != null; d = ParentOf(d))
        {
            if (d is ButtonBase || d is TextBoxBase || d is PasswordBox || d is Selector
                || d is Slider || d is ScrollBar || d is Thumb || d is Hyperlink)
                return false;
        }
        return true;
    }

    // Text elements such as Run and Hyperlink are not visuals, so they are walked through the
    // logical tree.
    private static DependencyObject? ParentOf(DependencyObject d) =>
        d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
}
