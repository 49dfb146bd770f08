/*
 * Builds a settings form at run time from the field list registered for one feature key, reading
 * each current value out of the shared AppConfig by reflection on property names and writing
 * edited values back the same way on save. BuildFields creates one editor per field and records it
 * in _editors under the field's property name; CollectValues later walks the same field list,
 * looks each editor up by that key and converts its content to the property's type. Table-like
 * lists are shown as one line per entry with bar-separated columns and parsed back into item lists
 * on save. Saving first warns about group numbers that are not yet mapped, then collects, persists
 * and closes. For the JoinCard feature a card preview is re-rendered to a temporary image whenever
 * a checkbox changes.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MelreRix.Models;
using MelreRix.Services;
using MessageBox = System.Windows.MessageBox;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBox = System.Windows.Controls.TextBox;
using CheckBox = System.Windows.Controls.CheckBox;
using Control = System.Windows.Controls.Control;

namespace MelreRix;

/// <summary>
/// 功能独立设置窗口（动态生成）
/// </summary>
public partial class FeatureSettingWindow
{
    /// <summary>
    /// The configuration object shared with the caller; CollectValues writes into it directly, so
    /// edited values reach the caller's object even without a save to disk, for example after a
    /// test button has run.
    /// </summary>
    private readonly AppConfig _config;
    /// <summary>
    /// Field definitions in display order; BuildFields and CollectValues both iterate this same
    /// list, which is what keeps each editor paired with the property it writes.
    /// </summary>
    private readonly List<SettingField> _fields;
    /// <summary>
    /// Decides whether the group-picker button is shown (HideGroupPickerKeys) and whether the
    /// JoinCard preview section is appended.
    /// </summary>
    private readonly string _featureKey;
    /// <summary>
    /// Maps a property name, or a synthetic __field_N key when a field has no Prop, to the control
    /// holding its value: the WrapPanel for Combo, the Slider for Slider, the inner TextBox for
    /// Folder and File. Button fields never get an entry.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _editors = new();
    /// <summary>
    /// TextBox that last received keyboard focus; InsertGroupText appends picked group numbers
    /// here.
    /// </summary>
    private TextBox? _lastTextBox;

    // 这些功能没有群名一致性布尔配置，只暴露可复用的 QQ 群号作用域列表。
    private static readonly HashSet<string> HideGroupPickerKeys = new()
    {
        "ImageMonitor", "VideoMonitor", "TextMonitor", "ImageTextMonitor", "VoiceMonitor",
        "WordLibrary", "QrCodeRecall", "AllQrCode", "GroupCardRecall", "Mute",
        "ForwardTextMonitor", "ForwardImageMonitor", "ForwardVideoMonitor", "ForwardImageTextMonitor",
        "ForwardVoiceMonitor", "ForwardWordLibrary", "ForwardQrCodeRecall", "ForwardAllQrCode", "ForwardGroupCardRecall"
    };
    /// <summary>
    /// Incremented by each JoinCard preview request; a request whose number no longer equals this
    /// field treats its own render as stale.
    /// </summary>
    private int _previewSeq;

    // 当前这一轮预览生成的图片文件，下一次刷新/关窗时才释放。
    private string? _lastPreviewPath;

    // 填群号辅助，字段名（指向 AppConfig）、字段标签、以及期望的行内字段数(non-trimmed line.Split('|')).Length
    private static readonly (string Prop, string Label, int MinFields, bool CommaSeparated)[] GroupIdFields =
    {
        ("AIImageGroupSettings", "文生图分群覆盖", 1, false),
        ("MenuGroupSettings", "菜单分群覆盖", 1, false),
        ("TimerTargetGroups", "定时消息目标群", 0, true), // CommaSeparated=true 表示用 ,;\n 分隔的纯群号
        ("HourlyChimeTargetGroups", "整点报时目标群", 0, true),
        ("EssenceReportTargetGroups", "精华日报目标群", 0, true),
        ("WenYiWenQuestions", "问一问题库", 4, false),
        ("JoinQuizQuestions", "入群答题题库", 3, false),
        ("EssenceGroupKeywords", "分群精华关键词", 2, false),
    };

    /// <summary>
    /// Becomes true only after validation, collection and the write to disk have all succeeded, so
    /// a caller can check it once the window has closed.
    /// </summary>
    public bool Saved { get; private set; }

    /// <summary>
    /// An unknown feature key falls back to a definition with a generic title and no fields, so the
    /// window then shows only the "nothing to configure" message.
    /// </summary>
    public FeatureSettingWindow(AppConfig config, string featureKey)
    {
        // Must run first: TitleText, IntroText, FieldsPanel and ToastContainer are created by the
        // XAML.
        InitializeComponent();
        _config = config;
        _featureKey = featureKey;

        var def = FeatureSettings.Registry.TryGetValue(featureKey, out var found)
            ? found
            : new FeatureSettings.FeatureDef("功能设置", null, new List<SettingField>());
        // _fields has to be set before BuildFields, which reads it.
        _fields = def.Fields;
        Title = def.Title;
        TitleText.Text = def.Title;
        IntroText.Text = def.Intro ?? "";

        BuildFields();

        // 监听不透明度变化
        AppConfig.OnControlOpacityChanged += ApplyWindowOpacity;
        // Unsubscribing on close stops the static event from keeping a reference to this window
        // and setting Opacity on it after it has closed.
        Closed += (_, _) => AppConfig.OnControlOpacityChanged -= ApplyWindowOpacity;
    }

    // 功能设置窗口跟随主界面当前不透明度
    private void ApplyWindowOpacity(double opacity)
    {
        // Any exception from setting Opacity is swallowed, so a failure here never reaches the
        // event raiser.
        try { Opacity = opacity; }
        catch { /* ignore */ }
    }

    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The window is dragged only when DragGuard.ShouldDrag approves this mouse event.
        if (DragGuard.ShouldDrag(e))
            DragMove();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    // ----------- 动态生成 -----------

    private void BuildFields()
    {
        // Clearing first leaves the panel holding only the rows generated below.
        FieldsPanel.Children.Clear();

        // 辅助按钮：让用户从机器人已有的 QQ 群列表里选群号，避免手填出错。
        // 分组功能只需要可复用的 QQ 群号作用域列表；已有群名组布尔字段由功能自身的 HideGroupPickerKeys 排除。
        if (!HideGroupPickerKeys.Contains(_featureKey))
        {
            // The picker row comes first for every feature not listed in HideGroupPickerKeys, even
            // one with no fields; the Grid lets the button sit at the right edge.
            var pickerRow = new System.Windows.Controls.Grid { Margin = new Thickness(0, 0, 0, 4) };
            var pickBtn = new System.Windows.Controls.Button
            {
                Content = "📋 配群号",
                Style = (System.Windows.Style)FindResource("AnimeButtonSecondary"),
                FontSize = 12,
                Padding = new Thickness(12, 5, 12, 5),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            // InsertGroupText is passed as the callback, so each insertion lands in the text box
            // focused most recently; ShowDialog blocks until the picker closes.
            pickBtn.Click += (_, _) =>
            {
                var picker = new GroupPickerWindow(_config, InsertGroupText, "",
                    "选择群后点「插入群号」，群号会追加到最近点过的设置框") { Owner = this };
                picker.ShowDialog();
            };
            pickerRow.Children.Add(pickBtn);
            FieldsPanel.Children.Add(pickerRow);
        }

        // With no fields the method returns early, so the JoinCard preview is also skipped and
        // CollectValues will have nothing to write.
        if (_fields.Count == 0)
        {
            FieldsPanel.Children.Add(new TextBlock
            {
                Text = "该功能暂无可配置项，直接开启开关即可使用。",
                FontSize = 12,
                Foreground = (System.Windows.Media.Brush)FindResource("TextMutedBrush"),
                Margin = new Thickness(0, 10, 0, 0)
            });
            return;
        }

        foreach (var f in _fields)
        {
            // Prop-less fields get a distinct key built from the panel's current child count, e.g.
            // "__field_3" when three children already exist.
            var editorKey = string.IsNullOrEmpty(f.Prop)
                ? $"__field_{FieldsPanel.Children.Count}"
                : f.Prop;
            // The label is added before the switch, so a field whose case adds nothing still
            // leaves its label on screen.
            FieldsPanel.Children.Add(new TextBlock
            {
                Text = f.Label,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush"),
                Margin = new Thickness(0, 12, 0, 4)
            });

            // Cases that break fall through to the shared registration, add and hint code after
            // the switch; Slider, Folder/File and Button add their own composite layout and hint,
            // then continue.
            FrameworkElement editor;

            switch (f.Type)
            {
                case SettingFieldType.Check:
                    {
                        var cb = new CheckBox
                        {
                            IsChecked = GetBool(f.Prop),
                            VerticalContentAlignment = System.Windows.VerticalAlignment.Center
                        };
                        editor = cb;
                        break;
                    }

                // Each option is written "label|value": the checkbox shows the text before the
                // first bar and keeps the value in Tag, so "高|2" shows 高 and stores "2", while an
                // option without a bar uses the same text for both.
                case SettingFieldType.Combo:
                    {
                        // 用 CheckBox 模拟单选：每个Option一个CheckBox(Tag=值)
                        var comboPanel = new WrapPanel();
                        var comboBoxes = new List<CheckBox>();
                        CheckBox? current = null;
                        // The config value is compared as text, so an int property holding 2
                        // matches the option whose Tag is "2".
                        var currentValue = GetComboValueText(f.Prop);
                        if (f.Options != null)
                        {
                            foreach (var option in f.Options)
                            {
                                var value = GetValueText(option);
                                var cb = new CheckBox
                                {
                                    Content = option.Split('|')[0],
                                    Tag = value,
                                    FontSize = 12,
                                    VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                                    Margin = new Thickness(0, 2, 20, 2)
                                };
                                comboBoxes.Add(cb);
                                comboPanel.Children.Add(cb);
                                if (value == currentValue)
                                    current = cb;
                            }
                        }
                        // When no option matches the stored value the first option is selected, so
                        // a combo with options always has exactly one box checked.
                        var toSelect = current ?? comboBoxes.FirstOrDefault();
                        foreach (var cb in comboBoxes)
                        {
                            // Checking one box unchecks every other box in the same group, making
                            // the checkboxes behave like radio buttons.
                            cb.Checked += (_, _) =>
                            {
                                foreach (var x in comboBoxes)
                                    if (x != cb) x.IsChecked = false;
                            };
                            // Unchecking the only checked box re-checks it. When another box is
                            // picked, its Checked handler unchecks the old box first; the old
                            // box's Unchecked handler then sees the new box checked and does
                            // nothing.
                            cb.Unchecked += (_, _) =>
                            {
                                if (!comboBoxes.Any(b => b.IsChecked == true))
                                    cb.IsChecked = true;
                            };
                        }
                        // The initial selection is made after the handlers are wired, so it
                        // follows the same one-checked rule.
                        if (toSelect != null) toSelect.IsChecked = true;
                        editor = comboPanel;
                        break;
                    }

                case SettingFieldType.Slider:
                    {
                        var sliderPanel = new StackPanel();
                        var valueHeader = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
                        valueHeader.Children.Add(new TextBlock
                        {
                            Text = "当前值",
                            FontSize = 12,
                            Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush")
                        });
                        var valueText = new TextBlock
                        {
                            Text = "",
                            FontSize = 12,
                            FontWeight = System.Windows.FontWeights.SemiBold,
                            Foreground = (System.Windows.Media.Brush)FindResource("PrimaryBrush"),
                            Margin = new Thickness(8, 0, 0, 0)
                        };
                        valueHeader.Children.Add(valueText);
                        sliderPanel.Children.Add(valueHeader);
                        // Range defaults to 0–100 with step 1 when the field gives none; snapping
                        // keeps the value on step multiples, and WPF coerces a stored value
                        // outside the range to the nearest limit.
                        var slider = new Slider
                        {
                            Minimum = f.Min ?? 0,
                            Maximum = f.Max ?? 100,
                            TickFrequency = f.Step ?? 1,
                            IsSnapToTickEnabled = true,
                            Value = GetNumber(f.Prop),
                            VerticalAlignment = System.Windows.VerticalAlignment.Center
                        };
                        // Shows the rounded value plus the unit, and adds a plus sign only for a
                        // "%" unit: 15 with "%" shows "+15%", -5 shows "-5%", and 3 with an empty
                        // unit shows "3".
                        void UpdateValueText(double v)
                        {
                            int iv = (int)System.Math.Round(v);
                            string sign = (f.Unit == "%" && iv >= 0) ? $"+{iv}" : iv.ToString();
                            valueText.Text = $"{sign}{f.Unit}";
                        }
                        UpdateValueText(slider.Value);
                        slider.ValueChanged += (_, e) => UpdateValueText(e.NewValue);
                        sliderPanel.Children.Add(slider);
                        // The Slider itself is registered, not its panel, because CollectValues
                        // casts the editor to Slider.
                        _editors[editorKey] = slider;
                        FieldsPanel.Children.Add(sliderPanel);
                        if (!string.IsNullOrEmpty(f.Hint))
                            AddHint(f.Hint);
                        // continue skips the shared add, since the slider panel and its hint are
                        // already in place.
                        continue;
                    }

                case SettingFieldType.Password:
                    {
                        // A null stored string shows as an empty password.
                        var pb = new PasswordBox { Password = GetString(f.Prop) ?? "" };
                        ApplyBoxStyle(pb);
                        editor = pb;
                        break;
                    }

                case SettingFieldType.Multiline:
                case SettingFieldType.WenYiWenQuestions:
                case SettingFieldType.JoinQuizQuestions:
                case SettingFieldType.EssenceGroupKeywords:
                case SettingFieldType.HourlyChimeTexts:
                case SettingFieldType.TimerMessages:
                    {
                        // 问一问、入群答题和精华日报关键词需要在配置文件里编辑的"表格式数据"全部在这里可视化编辑
                        var tb = new TextBox
                        {
                            AcceptsReturn = true,
                            TextWrapping = TextWrapping.Wrap,
                            Height = f.Type == SettingFieldType.TimerMessages ? 160 : 90,
                            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                            FontSize = 12,
                            Text = LoadMultiline(f)
                        };
                        ApplyBoxStyle(tb);
                        editor = tb;
                        break;
                    }

                case SettingFieldType.Folder:
                case SettingFieldType.File:
                    {
                        // Grid 保证 TextBox 撑满、「浏览」按钮紧贴文本框右侧；StackPanel 默认按内容宽度排布会导致按钮飘在很远的地方
                        var grid = new Grid();
                        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        var box = new TextBox { Text = GetString(f.Prop) ?? "", FontSize = 12, Margin = new Thickness(0, 0, 8, 0) };
                        ApplyBoxStyle(box);
                        Grid.SetColumn(box, 0);
                        var btn = new System.Windows.Controls.Button
                        {
                            Content = "浏览",
                            Style = (System.Windows.Style)FindResource("AnimeButtonSecondary"),
                            Padding = new Thickness(10, 4, 10, 4),
                            FontSize = 12
                        };
                        // The click handler passes the field on so BrowseFolderOrFile can choose
                        // between a folder dialog and a file dialog.
                        var capturedField = f;
                        btn.Click += (_, _) => BrowseFolderOrFile(capturedField, box);
                        Grid.SetColumn(btn, 1);
                        grid.Children.Add(box);
                        grid.Children.Add(btn);
                        // The TextBox is registered rather than the Grid, because CollectValues
                        // reads and trims its Text.
                        _editors[editorKey] = box;
                        FieldsPanel.Children.Add(grid);
                        if (!string.IsNullOrEmpty(f.Hint))
                            AddHint(f.Hint);
                        continue;
                    }

                case SettingFieldType.Button:
                    {
                        // A Button field without a TestAction produces no control; only its label
                        // remains.
                        if (f.TestAction == null) continue;
                        var btn = new System.Windows.Controls.Button
                        {
                            Content = f.ButtonText ?? "测试",
                            Style = (System.Windows.Style)FindResource("AnimeButtonSecondary"),
                            FontSize = 12,
                            Padding = new Thickness(12, 5, 12, 5),
                            HorizontalAlignment = System.Windows.HorizontalAlignment.Left
                        };
                        var capturedField = f;
                        var capturedBtn = btn;
                        // The handler writes every editor into _config (memory only, nothing
                        // saved), disables the button and awaits the test; a result beginning with
                        // "✅" gives a success toast, anything else a warning. Exceptions,
                        // including conversion errors raised by CollectValues, become an error
                        // toast, and the finally block always restores the button's state and
                        // text.
                        btn.Click += async (_, _) =>
                        {
                            try
                            {
                                // 测试函数里读取可视化设置时，先把编辑框内容回写，避免未保存文本无法参与测试。
                                CollectValues();
                                capturedBtn.IsEnabled = false;
                                capturedBtn.Content = "测试中…";
                                // The test receives the same shared _config that was just filled
                                // from the editors.
                                var result = await capturedField.TestAction(_config);
                                ToastService.Show(result, result.StartsWith("✅") ? ToastType.Success : ToastType.Warning,
                                    ToastContainer);
                            }
                            catch (Exception ex)
                            {
                                ToastService.Show($"❌ 测试失败：{ex.Message}", ToastType.Error, ToastContainer);
                            }
                            finally
                            {
                                capturedBtn.IsEnabled = true;
                                capturedBtn.Content = capturedField.ButtonText ?? "测试";
                            }
                        };
                        FieldsPanel.Children.Add(btn);
                        if (!string.IsNullOrEmpty(f.Hint))
                            AddHint(f.Hint);
                        continue;
                    }

                default:
                    {
                        // Numbers are shown as text: Int and Long as whole numbers (12.0 shows
                        // "12"), Float with two decimals in invariant culture (0.5 shows "0.50");
                        // any other type shows the string value, or empty when it is null.
                        var tb = new TextBox { FontSize = 12 };
                        tb.Text = f.Type switch
                        {
                            SettingFieldType.Int => GetNumber(f.Prop).ToString("0"),
                            SettingFieldType.Long => GetNumber(f.Prop).ToString("0"),
                            SettingFieldType.Float => ((float)GetNumber(f.Prop)).ToString("0.00",
                                CultureInfo.InvariantCulture),
                            _ => GetString(f.Prop) ?? ""
                        };
                        ApplyBoxStyle(tb);
                        editor = tb;
                        break;
                    }
            }

            // Shared path for every case that breaks: register the editor under its key, then
            // place it below its label.
            _editors[editorKey] = editor;
            FieldsPanel.Children.Add(editor);

            // Timer messages get a preview button beneath the editor; the cast is sound because
            // this type always creates a TextBox.
            if (f.Type == SettingFieldType.TimerMessages)
            {
                var preview = new System.Windows.Controls.Button
                {
                    Content = "👀 预览定时消息",
                    Style = (System.Windows.Style)FindResource("AnimeButtonSecondary"),
                    FontSize = 12,
                    Padding = new Thickness(12, 5, 12, 5),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    Margin = new Thickness(0, 8, 0, 0)
                };
                preview.Click += (_, _) => PreviewTimerMessages((TextBox)editor);
                FieldsPanel.Children.Add(preview);
            }

            if (!string.IsNullOrEmpty(f.Hint))
                AddHint(f.Hint);
        }

        // The preview is built after every field, so the checkbox editors it subscribes to already
        // exist in _editors.
        if (_featureKey == "JoinCard")
            BuildJoinCardPreviewSection();
    }

    /// <summary>在入群欢迎卡设置窗底部挂载实时预览面板。绑定到 _editors 中各卡片勾选项，变动即刷新。</summary>
    private void BuildJoinCardPreviewSection()
    {
        // Adds a heading, an image/message area and a hint below the fields, and re-renders the
        // preview whenever a checkbox editor of this window changes.
        FieldsPanel.Children.Add(new TextBlock
        {
            Text = "卡片实时预览",
            FontSize = 12,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush"),
            Margin = new Thickness(0, 16, 0, 4)
        });

        // Hidden until a render succeeds; DownOnly shrinks a wide card to fit but never enlarges a
        // small one.
        var previewImage = new System.Windows.Controls.Image
        {
            MaxWidth = 420,
            Stretch = System.Windows.Media.Stretch.Uniform,
            StretchDirection = System.Windows.Controls.StretchDirection.DownOnly,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Visibility = Visibility.Collapsed
        };
        var previewNote = new TextBlock
        {
            Text = "正在生成预览…",
            FontSize = 12,
            Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush")
        };

        // The Grid stacks image and status text in one cell; the refresh code keeps exactly one of
        // them visible.
        var previewBorder = new System.Windows.Controls.Border
        {
            Background = (System.Windows.Media.Brush)FindResource("SurfaceSecondaryBrush"),
            BorderBrush = (System.Windows.Media.Brush)FindResource("PrimaryBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 10),
            Child = new System.Windows.Controls.Grid
            {
                Children = { previewImage, previewNote }
            }
        };
        FieldsPanel.Children.Add(previewBorder);

        AddHint("预览为真实卡片渲染效果；头像圈显示昵称首字（官方通道不展示真实头像图）；官方入群事件不含邀请人信息，加入方式按申请记录显示「申请入群」，无法判定时中性显示「加入群聊」；「显示分隔线」仅对卡片发送失败时的文本降级生效");

        // The task is discarded rather than awaited; staleness is handled inside
        // RefreshJoinCardPreviewAsync through _previewSeq.
        void Refresh() => _ = RefreshJoinCardPreviewAsync(previewImage, previewNote);

        // Only checkbox editors trigger a refresh; text or combo changes don't update the preview.
        foreach (var f in _fields)
        {
            if (!_editors.TryGetValue(f.Prop, out var ed)) continue;
            if (ed is System.Windows.Controls.CheckBox chk)
            {
                chk.Checked += (_, _) => Refresh();
                chk.Unchecked += (_, _) => Refresh();
            }
        }

        // The kept preview file is deleted when the window closes.
        Closed += (_, _) => DeleteLastPreviewFile();
        Refresh();
    }

    /// <summary>读取指定属性的当前勾选值（复用已落地的 AppConfig，新勾选会在 CollectValues 前即时读取）。</summary>
    private bool GetPreviewBool(string prop)
    {
        // Prefers the live checkbox state, so unsaved ticks show up in the preview; falls back to
        // the stored config value when the property has no checkbox in this window.
        if (_editors.TryGetValue(prop, out var ed) && ed is System.Windows.Controls.CheckBox chk)
            return chk.IsChecked == true;
        return GetBool(prop);
    }

    private async Task RefreshJoinCardPreviewAsync(System.Windows.Controls.Image previewImage, TextBlock previewNote)
    {
        // Takes a sequence number and shows the "generating" text while the image is hidden, ahead
        // of the render.
        var seq = ++_previewSeq;
        previewNote.Text = "正在生成预览…";
        previewNote.Visibility = Visibility.Visible;
        previewImage.Visibility = Visibility.Collapsed;

        var joinTimeOn = GetPreviewBool(nameof(AppConfig.JoinCardShowJoinTime));
        // The header's right side shows the current time in year-month-day hour:minute form when
        // join time is enabled, otherwise it is empty.
        var sampleTime = joinTimeOn ? DateTime.Now.ToString("yyyy-MM-dd HH:mm") : "";
        var page = new CardPage
        {
            Icon = "users",
            Title = GetPreviewBool(nameof(AppConfig.JoinCardShowTitle)) ? "新成员入群资料" : "入群资料",
            HeadRight = sampleTime
        };

        // The nickname pair block carries the join method as a badge; when nicknames are off, the
        // join method appears as its own row further down, so it is shown once either way.
        if (GetPreviewBool(nameof(AppConfig.JoinCardShowNickname)))
        {
            page.Blocks.Add(new PairBlock
            {
                LeftAva = "示",
                LeftK = "新成员",
                LeftN = "示例昵称",
                Badge = GetPreviewBool(nameof(AppConfig.JoinCardShowJoinMethod))
                    ? "申请入群" : null
            });
        }
        if (GetPreviewBool(nameof(AppConfig.JoinCardShowQQ)))
            page.Blocks.Add(new KvBlock("成员 ID", "QQ 10001"));
        if (joinTimeOn)
            page.Blocks.Add(new KvBlock("入群时间", sampleTime));
        if (!GetPreviewBool(nameof(AppConfig.JoinCardShowNickname)) && GetPreviewBool(nameof(AppConfig.JoinCardShowJoinMethod)))
            page.Blocks.Add(new KvBlock("加入方式", "申请入群"));
        // The closing note block is added on every render, whatever is ticked.
        page.Blocks.Add(new NoteBlock("发送「菜单」可查看本群全部功能", "info"));

        string? path = null;
        // Render exceptions are swallowed; path stays null and the failure branch below reports
        // it.
        try { path = CardCanvas.Render(page, "joincard_preview"); }
        catch { /* 渲染失败静默处理，由下方空路径分支提示 */ }

        // 先确认这一次请求仍然是最新；快速修改开关时会立即释放已生成的过期文件。
        if (seq != _previewSeq)
        {
            TryDeleteTempFile(path);
            return;
        }

        // Reports failure when rendering gave no path or the file isn't on disk.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            previewNote.Text = "预览生成失败";
            return;
        }

        // BitmapCacheOption.OnLoad 把像素全部读入内存，解码后冻结整张位图，不再占用文件。
        try
        {
            // OnLoad reads the whole file during EndInit, and IgnoreImageCache stops WPF from
            // returning an earlier bitmap cached for the same URI, so each refresh shows the new
            // render.
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bitmap.UriSource = new Uri(path);
            bitmap.EndInit();
            bitmap.Freeze();
            previewImage.Source = bitmap;
            previewImage.Visibility = Visibility.Visible;
            previewNote.Visibility = Visibility.Collapsed;
            // The previous file is deleted only after the new image is on screen, and then the new
            // path becomes the one deleted next time or at close.
            DeleteLastPreviewFile();
            _lastPreviewPath = path;
        }
        catch
        {
            // A decode failure shows the failure text and deletes the file that couldn't be
            // loaded.
            previewNote.Text = "预览生成失败";
            TryDeleteTempFile(path);
        }
    }

    private void DeleteLastPreviewFile()
    {
        TryDeleteTempFile(_lastPreviewPath);
    }

    // 只删除位于系统临时目录下的预览文件
    private static void TryDeleteTempFile(string? path)
    {
        try
        {
            // Deletes only an existing file whose path starts with the system temp folder
            // (case-insensitive); null, empty or missing paths are ignored and any delete error is
            // swallowed.
            if (!string.IsNullOrEmpty(path) && File.Exists(path)
                && path.StartsWith(System.IO.Path.GetTempPath(), StringComparison.OrdinalIgnoreCase))
                File.Delete(path);
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Hints use a smaller muted font and are placed right after the control they belong to.
    /// </summary>
    private void AddHint(string hint)
    {
        FieldsPanel.Children.Add(new TextBlock
        {
            Text = hint,
            FontSize = 10,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (System.Windows.Media.Brush)FindResource("TextMutedBrush"),
            Margin = new Thickness(0, 2, 0, 0)
        });
    }

    /// <summary>
    /// Parses the editor's current, unsaved text and shows the entries in a modal window built in
    /// code, with a card for each parsed item.
    /// </summary>
    private void PreviewTimerMessages(TextBox editor)
    {
        var (items, errors) = TimerMessageParser.Parse(editor.Text);
        var win = new Window
        {
            Title = "定时消息预览",
            Owner = this,
            Width = 560,
            Height = 640,
            MinWidth = 400,
            MinHeight = 300,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = (System.Windows.Media.Brush)FindResource("BackgroundBrush"),
            Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush")
        };

        var scroll = new System.Windows.Controls.ScrollViewer
        {
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            Padding = new Thickness(16)
        };
        var panel = new StackPanel();
        scroll.Content = panel;
        win.Content = scroll;

        // Header counts, e.g. 3 items and 1 error read "共 3 条定时消息，1 处错误"; with no errors the error
        // part is left out.
        panel.Children.Add(new TextBlock
        {
            Text = $"共 {items.Count} 条定时消息{(errors.Count > 0 ? $"，{errors.Count} 处错误" : "")}",
            FontSize = 15,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = (System.Windows.Media.Brush)FindResource("PrimaryBrush"),
            Margin = new Thickness(0, 0, 0, 12)
        });
        panel.Children.Add(new TextBlock
        {
            Text = "图片用 ![说明](https://图片URL) 填写，发送时自动转成官方内嵌素材，与文字合成同一条消息",
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush"),
            Margin = new Thickness(0, 0, 0, 10)
        });

        // Each parse error gets an orange warning line above the entry cards.
        foreach (var err in errors)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "⚠ " + err,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Foreground = System.Windows.Media.Brushes.Orange,
                Margin = new Thickness(0, 0, 0, 6)
            });
        }

        // With nothing parsed, the expected line format is shown instead of cards.
        if (items.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "没有可预览的条目。请按格式填写：HH:mm|||群号|||内容",
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush")
            });
        }

        foreach (var item in items)
        {
            var card = new System.Windows.Controls.Border
            {
                Background = (System.Windows.Media.Brush)FindResource("LogEntryBgBrush"),
                BorderBrush = (System.Windows.Media.Brush)FindResource("BorderBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 12)
            };
            var stack = new StackPanel();
            // An item with blank GroupIds is labelled as going to the global target groups.
            stack.Children.Add(new TextBlock
            {
                Text = $"⏰ {item.Time}    📍 {(string.IsNullOrWhiteSpace(item.GroupIds) ? "全局目标群" : item.GroupIds)}",
                FontSize = 12,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush"),
                Margin = new Thickness(0, 0, 0, 8)
            });
            stack.Children.Add(RenderMarkdownPreview(item.Content));
            card.Child = stack;
            panel.Children.Add(card);
        }

        var closeBtn = new System.Windows.Controls.Button
        {
            Content = "关闭",
            Style = (System.Windows.Style)FindResource("AnimeButtonSecondary"),
            FontSize = 12,
            Padding = new Thickness(16, 5, 16, 5),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0)
        };
        closeBtn.Click += (_, _) => win.Close();
        panel.Children.Add(closeBtn);

        // Modal: the settings window stays blocked until this preview closes.
        win.ShowDialog();
    }

    /// <summary>
    /// 解析消息正文里的基础 Markdown，渲染成带格式的 WPF TextBlock 作为「发送效果预览」。
    /// 支持：# 标题、## 副标题、- 列表(• 显示)、1. 有序列表、> 引用、**粗体**、*斜体*、`行内代码`。
    /// 图片语法 ![alt](url) 显示成「[图片: alt]」占位提示。不做完整CommonMark解析，满足常见定时/推送消息格式即可。
    /// </summary>
    private static TextBlock RenderMarkdownPreview(string markdown)
    {
        // Static, so theme brushes come from Application.Current rather than from this window.
        var block = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("TextPrimaryBrush")
        };

        // Line endings are normalised to LF; each source line becomes one visual line, with a
        // LineBreak inserted before every line after the first.
        var lines = (markdown ?? "").Replace("\r\n", "\n").Split('\n');
        var codeRegex = new Regex(@"`([^`]+)`");
        var boldRegex = new Regex(@"\*\*(.+?)\*\*");
        var italicRegex = new Regex(@"\*(.+?)\*");
        var imgRegex = new Regex(@"!\[(?<alt>[^\]]*)\]\((?<url>[^)\s]+)\)", RegexOptions.IgnoreCase);

        for (var li = 0; li < lines.Length; li++)
        {
            if (li > 0)
                block.Inlines.Add(new LineBreak());

            var raw = lines[li];

            // "# " is tested before "## ", which is safe because "## x" has '#' as its second
            // character and never matches "# ". Headings and quotes are emitted as one plain run,
            // so inline formatting inside them isn't applied.
            if (raw.StartsWith("# "))
            {
                block.Inlines.Add(new Run(raw.Substring(2)) { FontWeight = System.Windows.FontWeights.Bold, FontSize = 16 });
                continue;
            }
            if (raw.StartsWith("## "))
            {
                block.Inlines.Add(new Run(raw.Substring(3)) { FontWeight = System.Windows.FontWeights.Bold, FontSize = 14 });
                continue;
            }
            if (raw.StartsWith("> "))
            {
                block.Inlines.Add(new Run("▎ " + raw.Substring(2)) { Foreground = System.Windows.Media.Brushes.Gray, FontStyle = System.Windows.FontStyles.Italic });
                continue;
            }

            var line = raw;
            // A "- " or "* " prefix becomes a bullet run, then the rest of the line continues
            // through the numbered-list and inline processing.
            if (line.StartsWith("- ") || line.StartsWith("* "))
            {
                block.Inlines.Add(new Run("• "));
                line = line.Substring(2);
            }
            // A line such as "12. text" emits "12. " as its own run and continues with "text".
            if (Regex.IsMatch(line, @"^\d+\.\s"))
            {
                var dotIndex = line.IndexOf('.');
                block.Inlines.Add(new Run(line.Substring(0, dotIndex + 1) + " "));
                line = line.Substring(dotIndex + 1).TrimStart();
            }

            // 先提取图片成占位符，避免后面的粗体/斜体正则把它弄坏
            var imageTokens = new List<(string Alt, string Url)>();
            // Each image becomes a token of its list index wrapped in U+0001, so "a![x](u)b"
            // becomes "a", token 0, "b" while the alt and URL are kept in imageTokens.
            line = imgRegex.Replace(line, m =>
            {
                imageTokens.Add((m.Groups["alt"].Value, m.Groups["url"].Value));
                return $"\u0001{imageTokens.Count - 1}\u0001";
            });

            // 按位置顺序逐段应用行内格式(粗体/斜体/行内代码)，而不是把不同格式的正则结果各自拼接
            var segments = new List<(string Text, bool Bold, bool Italic, bool Code)>();
            int pos = 0;
            // Matches from the three patterns are merged and sorted by start index, and any match
            // starting before pos is skipped. For "x **b** `c`": bold at 2 emits "x " plain and
            // "b" bold with pos set to 7, the italic match also at 2 is skipped, then code at 8
            // emits " " plain and "c" as code.
            foreach (Match m in codeRegex.Matches(line).Cast<Match>()
                         .Concat(boldRegex.Matches(line).Cast<Match>())
                         .Concat(italicRegex.Matches(line).Cast<Match>())
                         .OrderBy(m => m.Index))
            {
                // 跳过被前一个匹配部分重叠包含的情况(比如**粗体**里又能匹配到*斜体*)
                if (m.Index < pos) continue;
                if (m.Index > pos) segments.Add((line.Substring(pos, m.Index - pos), false, false, false));
                var content = m.Result("$1");
                var isBold = m.Value.StartsWith("**");
                var isItalic = m.Value.StartsWith("*") && !m.Value.StartsWith("**");
                var isCode = !content.Contains("`") && m.Value.StartsWith("`");
                segments.Add((m.Groups[1].Value, isBold, isItalic, isCode));
                pos = m.Index + m.Length;
            }
            // Text after the last match is added as a plain segment.
            if (pos < line.Length) segments.Add((line.Substring(pos), false, false, false));

            foreach (var segment in segments)
            {
                // Splitting with a capturing group keeps each image token as its own part, so
                // placeholders also appear inside bold or italic segments.
                foreach (var part in Regex.Split(segment.Text, @"(\u0001\d+\u0001)"))
                {
                    if (part.Length == 0) continue;
                    var tokenMatch = Regex.Match(part, @"\u0001(\d+)\u0001");
                    // Only a token whose index exists in imageTokens becomes a "[图片: …]" run with
                    // the URL as tooltip; a blank alt shows "未命名".
                    if (tokenMatch.Success && int.TryParse(tokenMatch.Groups[1].Value, out var tokenIndex) && tokenIndex < imageTokens.Count)
                    {
                        var (alt, url) = imageTokens[tokenIndex];
                        block.Inlines.Add(new Run($"[图片: {(string.IsNullOrWhiteSpace(alt) ? "未命名" : alt)}]")
                        {
                            Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("PrimaryBrush"),
                            ToolTip = url
                        });
                        continue;
                    }
                    var run = new Run(part);
                    if (segment.Bold) run.FontWeight = System.Windows.FontWeights.Bold;
                    if (segment.Italic) run.FontStyle = System.Windows.FontStyles.Italic;
                    if (segment.Code)
                    {
                        run.FontFamily = new System.Windows.Media.FontFamily("Consolas");
                        run.Background = System.Windows.Media.Brushes.LightGray;
                    }
                    block.Inlines.Add(run);
                }
            }
        }

        return block;
    }

    /// <summary>
    /// TextBoxes get the AnimeTextBox style and PasswordBoxes the AnimePasswordBox style.
    /// </summary>
    private void ApplyBoxStyle(Control control)
    {
        if (FindResource("AnimeTextBox") is System.Windows.Style s && control is not System.Windows.Controls.PasswordBox)
        {
            control.Style = s;
        }
        else if (control is System.Windows.Controls.PasswordBox)
        {
            if (FindResource("AnimePasswordBox") is System.Windows.Style pwStyle)
                control.Style = pwStyle;
        }
        if (control is TextBox tb)
        {
            // Only TextBoxes record focus, so group numbers are never inserted into a password
            // box.
            tb.GotKeyboardFocus += (_, _) => _lastTextBox = tb;
        }
    }

    private void InsertGroupText(string text)
    {
        // Falls back to the first TextBox among the editors when none has had focus yet; with no
        // TextBox at all the user is warned and nothing changes.
        var target = _lastTextBox
            ?? _editors.Values.OfType<System.Windows.Controls.TextBox>().FirstOrDefault();
        if (target == null)
        {
            ToastService.Show("当前功能没有可填写的文本设置项", ToastType.Warning, ToastContainer);
            return;
        }
        var current = target.Text;
        // New text goes on its own line: "111" plus "222" gives "111\n222", an empty box receives
        // the text as is, and a box already ending in a newline gets none added.
        if (!string.IsNullOrEmpty(current) && !current.EndsWith("\n"))
            current += "\n";
        target.Text = current + text;
        // The caret moves to the end, focus returns and the box scrolls, so the inserted number is
        // visible.
        target.CaretIndex = target.Text.Length;
        target.Focus();
        target.ScrollToEnd();
    }

    private void BrowseFolderOrFile(SettingField f, TextBox box)
    {
        // Folder fields open a folder browser and other fields an image-filtered file dialog; the
        // text box changes only when a dialog returns OK.
        if (f.Type == SettingFieldType.Folder)
        {
            var dlg = new System.Windows.Forms.FolderBrowserDialog { ShowNewFolderButton = true };
            if (System.IO.Directory.Exists(box.Text) && dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                box.Text = dlg.SelectedPath;
            else if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                box.Text = dlg.SelectedPath;
        }
        else
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "选择文件",
                Filter = "图片文件|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp|所有文件|*.*"
            };
            if (dlg.ShowDialog() == true) box.Text = dlg.FileName;
        }
    }

    // ----------- 读取配置值 -----------

    private string? GetString(string prop) =>
        typeof(AppConfig).GetProperty(prop)?.GetValue(_config) as string;

    private string? GetComboValueText(string prop)
    {
        // Returns null for a missing property or a null value, in which case no option matches and
        // the combo selects its first option.
        var value = typeof(AppConfig).GetProperty(prop)?.GetValue(_config);
        if (value == null) return null;
        return value.ToString();
    }

    private double GetNumber(string prop)
    {
        // A missing property or null value reads as 0; numeric types and invariant-culture numeric
        // strings convert to double.
        var v = typeof(AppConfig).GetProperty(prop)?.GetValue(_config);
        return Convert.ToDouble(v ?? 0, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A missing property, a null value or a non-bool value all read as false.
    /// </summary>
    private bool GetBool(string prop) =>
        typeof(AppConfig).GetProperty(prop)?.GetValue(_config) as bool? ?? false;

    /// <summary>
    /// Takes the text after the first bar, trimmed: "显示|v" gives "v", "a|b|c" gives "b", and an
    /// option with no bar returns its whole trimmed text.
    /// </summary>
    private static string GetValueText(string option)
    {
        var parts = option.Split('|');
        if (parts.Length < 2)
            return parts[0].Trim();
        return parts[1].Trim();
    }

    // ----------- 保存 -----------

    /// <summary>把 _config 里的表格式数据（问一问题库/入群答题题库/分群精华关键词/整点报时文案/定时消息）转成编辑框文本</summary>
    private string LoadMultiline(SettingField f)
    {
        // Writes one line per entry, with the group-id prefix only when GroupIds is non-empty:
        // Question "Q", Keywords "k", Answer "A" and GroupIds "g" give "g|Q|k|A". Null lists read
        // as empty, blank chime texts are dropped, and the Save* methods below parse these same
        // line shapes back.
        return f.Type switch
        {
            SettingFieldType.WenYiWenQuestions =>
                string.Join("\n", (_config.WenYiWenQuestions ?? new List<WenYiWenItem>()).Select(q =>
                {
                    var core = $"{q.Question}|{q.Keywords}|{q.Answer}";
                    return string.IsNullOrEmpty(q.GroupIds) ? core : $"{q.GroupIds}|{core}";
                })),
            SettingFieldType.JoinQuizQuestions =>
                string.Join("\n", (_config.JoinQuizQuestions ?? new List<JoinQuizItem>()).Select(q =>
                {
                    var core = $"{q.Question}|{q.Answer}";
                    return string.IsNullOrEmpty(q.GroupIds) ? core : $"{q.GroupIds}|{core}";
                })),
            SettingFieldType.EssenceGroupKeywords =>
                string.Join("\n", (_config.EssenceGroupKeywords ?? new List<EssenceKeywordItem>()).Select(k =>
                    string.IsNullOrEmpty(k.GroupIds) ? k.Keywords : $"{k.GroupIds}|{k.Keywords}")),
            SettingFieldType.HourlyChimeTexts =>
                string.Join("\n", (_config.HourlyChimeTexts ?? new List<string>()).Where(t => !string.IsNullOrWhiteSpace(t))),
            SettingFieldType.TimerMessages => TimerMessageParser.ToText(_config.TimerMessages),
            _ => GetString(f.Prop) ?? ""
        };
    }

    /// <summary>
    /// Order: warn about unmapped group numbers (the user can cancel and leave _config untouched),
    /// collect editor values, write to disk, then flag Saved and close. Any exception shows an
    /// error box and leaves the window open with Saved still false.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!ConfirmNoLegacyGroupNumbers()) return;
            CollectValues();
            _config.Save();
            Saved = true;
            ToastService.Show("设置已保存 ✨", ToastType.Success, ToastContainer);
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show("保存失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>填群号辅助按钮只能产出内部键；这里防止人工输入的真实群号被静默保存成失效配置。</summary>
    private List<(string Label, string Id)> FindLegacyGroupNumbers()
    {
        // Add normalises the id and records it only when it looks like a group number, isn't
        // already mapped and isn't yet listed for the same label.
        var hits = new List<(string Label, string Id)>();
        void Add(string label, string id)
        {
            id = AppConfig.NormalizeGroupId(id);
            if (!AppConfig.LooksLikeQqGroupNumber(id) || _config.IsMappedGroupNumber(id))
                return;
            if (!hits.Any(h => h.Label == label && h.Id == id))
                hits.Add((label, id));
        }

        foreach (var (prop, label, minFields, commaSeparated) in GroupIdFields)
        {
            // Only group-id fields that exist as TextBox editors in this window are checked.
            if (!_editors.TryGetValue(prop, out var ed) || ed is not System.Windows.Controls.TextBox tb)
                continue;
            if (commaSeparated)
            {
                // Plain group lists are split on ASCII and full-width commas and semicolons as
                // well as line breaks, and each piece is checked.
                foreach (var part in (tb.Text ?? "").Split(new[] { ',', '，', ';', '；', '\n', '\r' },
                             StringSplitOptions.RemoveEmptyEntries))
                    Add(label, part);
            }
            else
            {
                foreach (var line in (tb.Text ?? "").Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // A line counts only when splitting on ASCII or full-width bars gives at least
                    // MinFields parts; MinFields 0 admits every line. For example "a|b" splits
                    // into 2 parts, so it is checked for 分群精华关键词 (2) but skipped for 入群答题题库 (3).
                    if (line.Split(new[] { '|', '｜' }, StringSplitOptions.None).Length >= minFields)
                        Add(label, AppConfig.GetGroupSettingId(line));
                }
            }
        }
        return hits;
    }

    private bool ConfirmNoLegacyGroupNumbers()
    {
        var hits = FindLegacyGroupNumbers();
        if (hits.Count == 0) return true;
        // At most eight hits are listed; with 11 hits the dialog shows eight lines plus a note
        // giving the total of 11.
        var detail = string.Join("\n", hits.Take(8).Select(h => $"· {h.Label}：{h.Id}"));
        var more = hits.Count > 8 ? $"\n（共 {hits.Count} 处，仅列出前 8 处）" : "";
        var result = MessageBox.Show(
            "以下分群设置填的是尚未配对的 QQ 群号：\n" + detail + more +
            "\n\n这些群号还没有对应到机器人发现的群，不会生效。\n请点「配群号」给对应群填上群号后再保存。" +
            "\n\n仍然保存吗（无效配置会原样保留）？",
            "分群设置有误", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        // Answering Yes saves anyway, with the unmapped numbers kept exactly as typed.
        return result == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Writes each editor's value into _config by field type; it changes memory only, and the
    /// caller persists the result.
    /// </summary>
    private void CollectValues()
    {
        foreach (var f in _fields)
        {
            // Fields without a registered editor, such as Button fields, are skipped.
            if (!_editors.TryGetValue(f.Prop, out var ed)) continue;
            switch (f.Type)
            {
                case SettingFieldType.Check:
                    SetProp(f.Prop, ((System.Windows.Controls.CheckBox)ed).IsChecked == true);
                    break;
                case SettingFieldType.Slider:
                    // Slider values are rounded, e.g. 2.6 is stored as 3; SetProp then converts to
                    // the property's own type.
                    SetProp(f.Prop, (int)Math.Round(((System.Windows.Controls.Slider)ed).Value));
                    break;
                case SettingFieldType.Combo:
                    {
                        var comboPanel = ed as WrapPanel;
                        if (comboPanel == null || f.Options == null) break;
                        var checkedBox = comboPanel.Children.OfType<CheckBox>().FirstOrDefault(c => c.IsChecked == true);
                        if (checkedBox == null) break;
                        var valText = checkedBox.Tag?.ToString() ?? "";
                        // An int property takes the parsed Tag, with 0 when it isn't a number; any
                        // other property gets the Tag text, converted by SetProp.
                        if (typeof(AppConfig).GetProperty(f.Prop)?.PropertyType == typeof(int))
                        {
                            SetProp(f.Prop, int.TryParse(valText, out var intValue) ? intValue : 0);
                        }
                        else
                        {
                            SetProp(f.Prop, valText);
                        }
                        break;
                    }
                case SettingFieldType.Password:
                    // Passwords, folder and file paths are trimmed; Text and Multiline values are
                    // stored exactly as typed.
                    SetProp(f.Prop, ((System.Windows.Controls.PasswordBox)ed).Password.Trim());
                    break;
                case SettingFieldType.Text:
                case SettingFieldType.Multiline:
                    SetProp(f.Prop, ((System.Windows.Controls.TextBox)ed).Text);
                    break;
                case SettingFieldType.Folder:
                case SettingFieldType.File:
                    SetProp(f.Prop, ((System.Windows.Controls.TextBox)ed).Text.Trim());
                    break;
                case SettingFieldType.Int:
                    {
                        // Unparseable input leaves the property unchanged; otherwise the value is
                        // clamped, so with Min 1 and Max 10 an entry of "25" is stored as 10.
                        if (!int.TryParse(((System.Windows.Controls.TextBox)ed).Text.Trim(), out var v)) continue;
                        if (f.Min.HasValue) v = Math.Max((int)f.Min.Value, v);
                        if (f.Max.HasValue) v = Math.Min((int)f.Max.Value, v);
                        SetProp(f.Prop, v);
                        break;
                    }
                case SettingFieldType.Long:
                    {
                        if (!long.TryParse(((System.Windows.Controls.TextBox)ed).Text.Trim(), out var v)) continue;
                        if (f.Min.HasValue) v = Math.Max((long)f.Min.Value, v);
                        if (f.Max.HasValue) v = Math.Min((long)f.Max.Value, v);
                        SetProp(f.Prop, v);
                        break;
                    }
                case SettingFieldType.Float:
                    {
                        // Floats are parsed in invariant culture, so "1.5" is accepted while "1,5"
                        // fails and leaves the property unchanged.
                        if (!float.TryParse(((System.Windows.Controls.TextBox)ed).Text.Trim(),
                            NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) continue;
                        if (f.Min.HasValue) v = Math.Max((float)f.Min.Value, v);
                        if (f.Max.HasValue) v = Math.Min((float)f.Max.Value, v);
                        SetProp(f.Prop, v);
                        break;
                    }
                case SettingFieldType.WenYiWenQuestions:
                    // 可视化编辑器里每行: [群号|]题目|关键词|回答
                    SaveWenYiWenQuestions(((System.Windows.Controls.TextBox)ed).Text);
                    break;
                case SettingFieldType.JoinQuizQuestions:
                    // 可视化编辑器里每行: 问题|回答 或 群号|问题|回答
                    SaveJoinQuizQuestions(((System.Windows.Controls.TextBox)ed).Text);
                    break;
                case SettingFieldType.EssenceGroupKeywords:
                    // 可视化编辑器里每行: 关键词 或 群号|关键词
                    SaveEssenceKeywords(((System.Windows.Controls.TextBox)ed).Text);
                    break;
                case SettingFieldType.HourlyChimeTexts:
                    SaveStringList(((System.Windows.Controls.TextBox)ed).Text, v => _config.HourlyChimeTexts = v);
                    break;
                case SettingFieldType.TimerMessages:
                    {
                        // The valid items replace the stored list even when errors exist; the
                        // editor text is left as typed and the problems are listed in a warning
                        // box.
                        var (items, errors) = TimerMessageParser.Parse(((TextBox)ed).Text);
                        _config.TimerMessages = items;
                        // 解析器会明确列出所有问题；这里不会自动写回格式化文本，不覆盖用户手写内容。
                        if (errors.Count > 0)
                            MessageBox.Show("定时消息配置有以下问题（已保留其余有效条目）：\n\n" +
                                            string.Join("\n", errors), "配置校验",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                        break;
                    }
            }
        }

        // After every collection, whatever this window's fields are, SiliconFlowApiKey is set to
        // the value of AIImageApiKey.
        _config.SiliconFlowApiKey = _config.AIImageApiKey;
    }

    /// <summary>
    /// A missing or read-only property is ignored; nullable types are unwrapped so an int? accepts
    /// an int, and values convert in invariant culture (the string "3" becomes 3 for an int). A
    /// failed conversion throws to the caller.
    /// </summary>
    private void SetProp(string prop, object value)
    {
        var p = typeof(AppConfig).GetProperty(prop);
        if (p == null || !p.CanWrite) return;
        var target = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
        p.SetValue(_config, Convert.ChangeType(value, target, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Splits on CR and LF, trims each line and drops blank ones: "a\r\n\r\n b " gives "a" and "b".
    /// </summary>
    private static string[] SplitLines(string text) =>
        text.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim()).Where(x => !string.IsNullOrEmpty(x)).ToArray();

    private void SaveWenYiWenQuestions(string text)
    {
        // 可视化编辑器里: [群号|]题目|关键词|回答，群号可选；兼容旧的「题目|关键词|回答」格式
        _config.WenYiWenQuestions = SplitLines(text)
            .Select(line =>
            {
                // Four or more bar-separated parts take the first as group ids (parts after the
                // fourth are ignored); fewer parts mean no group and missing columns stay empty.
                // Entries without both a question and an answer are dropped, so "Q|k" is
                // discarded.
                var parts = line.Split('|');
                if (parts.Length >= 4)
                    return new WenYiWenItem { GroupIds = parts[0].Trim(), Question = parts[1].Trim(), Keywords = parts[2].Trim(), Answer = parts[3].Trim() };
                return new WenYiWenItem { GroupIds = "", Question = parts.Length >= 1 ? parts[0].Trim() : "", Keywords = parts.Length >= 2 ? parts[1].Trim() : "", Answer = parts.Length >= 3 ? parts[2].Trim() : "" };
            })
            .Where(q => !string.IsNullOrEmpty(q.Question) && !string.IsNullOrEmpty(q.Answer)).ToList();
    }

    private void SaveJoinQuizQuestions(string text)
    {
        // 可视化编辑器里: [群号|]问题|回答
        _config.JoinQuizQuestions = SplitLines(text)
            .Select(line =>
            {
                // Three or more parts read as group|question|answer; "Q|A" has no group, and a
                // line with only a question is dropped for lacking an answer.
                var parts = line.Split('|');
                if (parts.Length >= 3)
                    return new JoinQuizItem { GroupIds = parts[0].Trim(), Question = parts[1].Trim(), Answer = parts[2].Trim() };
                return new JoinQuizItem { GroupIds = "", Question = parts.Length >= 1 ? parts[0].Trim() : "", Answer = parts.Length >= 2 ? parts[1].Trim() : "" };
            })
            .Where(q => !string.IsNullOrEmpty(q.Question) && !string.IsNullOrEmpty(q.Answer)).ToList();
    }

    private void SaveEssenceKeywords(string text)
    {
        _config.EssenceGroupKeywords = SplitLines(text)
            .Select(line =>
            {
                // Any line with two or more parts treats the first as group ids, so "g|k" stores
                // group g with keywords k; a single part becomes keywords with no group, and empty
                // keywords are dropped.
                var parts = line.Split('|');
                if (parts.Length >= 2)
                    return new EssenceKeywordItem { GroupIds = parts[0].Trim(), Keywords = parts[1].Trim() };
                return new EssenceKeywordItem { GroupIds = "", Keywords = parts[0].Trim() };
            })
            .Where(k => !string.IsNullOrEmpty(k.Keywords)).ToList();
    }

    /// <summary>
    /// Stores the trimmed non-blank lines through the given setter, replacing the whole list.
    /// </summary>
    private void SaveStringList(string text, Action<List<string>> setter) => setter(SplitLines(text).ToList());
}
