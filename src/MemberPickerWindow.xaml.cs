/*
 * Shows a dialog of recently seen members, taken from IdentityCacheService and capped at 200,
 * which can be narrowed by a search box. Checking members and pressing Add passes their ids to the
 * caller's callback as one newline-separated string, then closes the window. The list is rebuilt
 * in code on load and on every search change, and each checkbox's Tag carries the member tuple
 * that Add_Click reads back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelreRix.Services;
using CodeDom = System.CodeDom.Compiler;
using ComponentModel = System.ComponentModel;
using Diag = System.Diagnostics;

namespace MelreRix
{
    public partial class MemberPickerWindow : Window
    {
        /// <summary>
        /// May be null, in which case Add only closes the window.
        /// </summary>
        private readonly Action<string>? _onInsert;
        private List<(string id, string name, DateTime lastSeen)> _members = new();

        public MemberPickerWindow(Action<string>? onInsert = null, string? intro = null)
        {
            InitializeComponent();
            _onInsert = onInsert;
            if (!string.IsNullOrEmpty(intro))
                IntroText.Text = intro;

            // Members are loaded on the Loaded event, not in the constructor.
            Loaded += delegate(object s, RoutedEventArgs e) { LoadMembers(); };
        }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (DragGuard.ShouldDrag(e))
                DragMove();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void SearchBox_GotKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            // Selecting the text on focus lets new typing replace the old query.
            SearchBox.SelectAll();
        }

        private void LoadMembers()
        {
            _members = IdentityCacheService.Instance.GetRecentMembers(200);
            RenderList();
        }

        private List<(string id, string name, DateTime lastSeen)> FilteredMembers()
        {
            // An empty query returns the full list itself; otherwise the id or the name matches
            // case-insensitively, e.g. "ab" matches the name "ABC".
            var keyword = SearchBox.Text.Trim();
            if (keyword.Length == 0)
                return _members;
            return _members.Where(m =>
                m.id.Contains(keyword, StringComparison.OrdinalIgnoreCase)
                || m.name.Contains(keyword, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        private void RenderList()
        {
            // Each call creates fresh, unchecked boxes, so any earlier ticks are not carried over
            // after a filter change.
            MemberListPanel.Children.Clear();
            var filtered = FilteredMembers();

            // This tests the full list, not the filtered one: an empty cache shows a hint, while a
            // filter with no matches shows only the header with a match count of 0.
            if (_members.Count == 0)
            {
                MemberListPanel.Children.Add(new TextBlock
                {
                    Text = "暂无成员档案：成员发第一条消息后会自动建档（重启不丢），稍后再来",
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = (Brush)FindResource("TextMutedBrush"),
                    Margin = new Thickness(0, 20, 0, 0),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                });
                return;
            }

            var header = new TextBlock
            {
                Text = "共 " + _members.Count + " 位成员" + (filtered.Count != _members.Count ? "，匹配 " + filtered.Count + " 位" : ""),
                FontSize = 11,
                Foreground = (Brush)FindResource("TextMutedBrush"),
                Margin = new Thickness(0, 2, 0, 6)
            };
            MemberListPanel.Children.Add(header);

            foreach (var m in filtered)
            {
                // Tag holds the member tuple that Add_Click casts back to get the id.
                var check = new CheckBox
                {
                    FontSize = 12,
                    Margin = new Thickness(0, 3, 0, 3),
                    Tag = m,
                    VerticalContentAlignment = VerticalAlignment.Center
                };

                var nick = new TextBlock
                {
                    Text = string.IsNullOrEmpty(m.name) ? m.id : m.name,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                // Today's activity shows only the time; older activity also shows month and day.
                var lastSeenText = m.lastSeen.Date == DateTime.Today
                    ? m.lastSeen.ToString("HH:mm")
                    : m.lastSeen.ToString("MM-dd HH:mm");
                var idText = new TextBlock
                {
                    Text = m.id + "（最近活跃 " + lastSeenText + "）",
                    FontSize = 11,
                    Foreground = (Brush)FindResource("TextMutedBrush"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 1, 0, 0)
                };

                var row = new StackPanel();
                row.Children.Add(nick);
                row.Children.Add(idText);

                check.Content = row;
                MemberListPanel.Children.Add(check);
            }
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // TextChanged can fire while XAML is still loading, before MemberListPanel is
            // assigned.
            if (MemberListPanel == null) return;
            RenderList();
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            // OfType skips the header TextBlock; only boxes in the current filtered view count,
            // and blank or repeated ids are dropped.
            var ids = MemberListPanel.Children.OfType<CheckBox>()
                .Where(c => c.IsChecked == true)
                .Select(c => ((string id, string name, DateTime lastSeen))c.Tag)
                .Select(m => m.id)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct()
                .ToList();

            if (ids.Count == 0)
            {
                ToastService.Show("请先勾选要添加的成员", ToastType.Warning, ToastContainer);
                return;
            }

            _onInsert?.Invoke(string.Join("\n", ids));
            Close();
        }

    }
}
