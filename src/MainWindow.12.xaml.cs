using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;

namespace MelreRix
{
    public partial class MainWindow : Window, System.Windows.Markup.IComponentConnector
        {
                [System.Diagnostics.DebuggerNonUserCodeAttribute()]
            [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "8.0.30.0")]
            [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
            void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
            {
                switch (connectionId)
                {
                case 1:
                    ((MainWindow)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.Window_MouseLeftButtonDown);
                    break;
                case 2:
                    this.RootGrid = ((System.Windows.Controls.Grid)(target));
                    break;
                case 3:
                    this.BackgroundImage = ((System.Windows.Controls.Image)(target));
                    break;
                case 4:
                    this.BgDarkenRect = ((System.Windows.Shapes.Rectangle)(target));
                    break;
                case 5:
                    this.OverlayColorRect = ((System.Windows.Shapes.Rectangle)(target));
                    break;
                case 6:
                    this.BgHueRect = ((System.Windows.Shapes.Rectangle)(target));
                    break;
                case 7:
                    this.MainAnnouncementBorder = ((System.Windows.Controls.Border)(target));
                    break;
                case 8:
                    this.MainAnnouncementText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 9:
                    this.OpacityPopup = ((System.Windows.Controls.Primitives.Popup)(target));
                    break;
                case 10:
                    ((System.Windows.Controls.TextBlock)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.CloseOpacityPopup_Click);
                    break;
                case 11:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ResetTint_Click);
                    break;
                case 12:
                    this.ColorTintToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    this.ColorTintToggle.Checked += new System.Windows.RoutedEventHandler(this.ColorTintToggle_Checked);
                    this.ColorTintToggle.Unchecked += new System.Windows.RoutedEventHandler(this.ColorTintToggle_Unchecked);
                    break;
                case 13:
                    this.ControlOpacitySlider = ((System.Windows.Controls.Slider)(target));
                    this.ControlOpacitySlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.ControlOpacitySlider_ValueChanged);
                    break;
                case 14:
                    this.ControlOpacityValue = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 15:
                    this.ControlHueSlider = ((System.Windows.Controls.Slider)(target));
                    this.ControlHueSlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.ControlHueSlider_ValueChanged);
                    break;
                case 16:
                    this.ControlHueValue = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 17:
                    this.ControlSaturationSlider = ((System.Windows.Controls.Slider)(target));
                    this.ControlSaturationSlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.ControlSaturationSlider_ValueChanged);
                    break;
                case 18:
                    this.ControlSaturationValue = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 19:
                    this.ControlLightnessSlider = ((System.Windows.Controls.Slider)(target));
                    this.ControlLightnessSlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.ControlLightnessSlider_ValueChanged);
                    break;
                case 20:
                    this.ControlLightnessValue = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 21:
                    this.BgHueSlider = ((System.Windows.Controls.Slider)(target));
                    this.BgHueSlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.BgHueSlider_ValueChanged);
                    break;
                case 22:
                    this.BgHueValue = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 23:
                    this.BgSaturationSlider = ((System.Windows.Controls.Slider)(target));
                    this.BgSaturationSlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.BgSaturationSlider_ValueChanged);
                    break;
                case 24:
                    this.BgSaturationValue = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 25:
                    this.BgBrightnessSlider = ((System.Windows.Controls.Slider)(target));
                    this.BgBrightnessSlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.BgBrightnessSlider_ValueChanged);
                    break;
                case 26:
                    this.BgBrightnessValue = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 27:
                    this.ThemePink = ((System.Windows.Shapes.Ellipse)(target));
                    this.ThemePink.PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.ThemeColor_Click);
                    break;
                case 28:
                    this.ThemeBlue = ((System.Windows.Shapes.Ellipse)(target));
                    this.ThemeBlue.PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.ThemeColor_Click);
                    break;
                case 29:
                    this.ThemeGreen = ((System.Windows.Shapes.Ellipse)(target));
                    this.ThemeGreen.PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.ThemeColor_Click);
                    break;
                case 30:
                    this.ThemePurple = ((System.Windows.Shapes.Ellipse)(target));
                    this.ThemePurple.PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.ThemeColor_Click);
                    break;
                case 31:
                    this.ThemeOrange = ((System.Windows.Shapes.Ellipse)(target));
                    this.ThemeOrange.PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.ThemeColor_Click);
                    break;
                case 32:
                    this.BgButton = ((System.Windows.Shapes.Ellipse)(target));
                    this.BgButton.PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.BgButton_Click);
                    break;
                case 33:
                    this.OpacityButton = ((System.Windows.Shapes.Ellipse)(target));
                    this.OpacityButton.PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.OpacityButton_Click);
                    break;
                case 34:
                    this.ClearBgButton = ((System.Windows.Controls.Button)(target));
                    this.ClearBgButton.Click += new System.Windows.RoutedEventHandler(this.ClearBgButton_Click);
                    break;
                case 35:
                    this.DarkModeToggle = ((System.Windows.Controls.Button)(target));
                    this.DarkModeToggle.Click += new System.Windows.RoutedEventHandler(this.DarkModeToggle_Click);
                    break;
                case 36:
                    this.DarkModeAutoSettings = ((System.Windows.Controls.Button)(target));
                    this.DarkModeAutoSettings.Click += new System.Windows.RoutedEventHandler(this.DarkModeAutoSettings_Click);
                    break;
                case 37:
                    this.UpdateButton = ((System.Windows.Controls.Button)(target));
                    this.UpdateButton.Click += new System.Windows.RoutedEventHandler(this.UpdateButton_Click);
                    break;
                case 38:
                    this.UpdateProgressPanel = ((System.Windows.Controls.StackPanel)(target));
                    break;
                case 39:
                    this.UpdateProgressBar = ((System.Windows.Controls.ProgressBar)(target));
                    break;
                case 40:
                    this.UpdateProgressText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 41:
                    this.BotStatusDot = ((System.Windows.Shapes.Ellipse)(target));
                    break;
                case 42:
                    this.BotStatusText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 43:
                    this.UserText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 44:
                    this.VipBadge = ((System.Windows.Controls.Border)(target));
                    break;
                case 45:
                    this.VipDaysText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 46:
                    this.AvatarButton = ((System.Windows.Controls.Button)(target));
                    this.AvatarButton.Click += new System.Windows.RoutedEventHandler(this.AvatarButton_Click);
                    break;
                case 47:
                    this.AvatarEllipse = ((System.Windows.Shapes.Ellipse)(target));
                    break;
                case 48:
                    this.AvatarInitial = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 49:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Minimize_Click);
                    break;
                case 50:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Close_Click);
                    break;
                case 51:
                    this.ControlsContainer = ((System.Windows.Controls.Grid)(target));
                    break;
                case 52:
                    this.StatTotal = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 53:
                    this.StatImage = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 54:
                    this.StatText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 55:
                    this.StatRecall = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 56:
                    this.StatMute = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 57:
                    this.StatResource = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 58:
                    this.StatAIReplyTotal = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 59:
                    this.StatTextReply = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 60:
                    this.StatImageReply = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 61:
                    this.StatVoiceReply = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 62:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.AiModerationSetting_Click);
                    break;
                case 63:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 64:
                    this.ImageToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    break;
                case 65:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 66:
                    this.VideoMonitorToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    break;
                case 67:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 68:
                    this.TextToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    break;
                case 69:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 70:
                    this.ImageTextMonitorToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    break;
                case 71:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 72:
                    this.VoiceMonitorToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    break;
                case 73:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 74:
                    this.WordLibraryToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    break;
                case 75:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 76:
                    this.QrCodeRecallToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    break;
                case 77:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 78:
                    this.AllQrCodeRecallToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    break;
                case 79:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 80:
                    this.GroupCardRecallToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    break;
                case 81:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 82:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ForwardMonitorSetting_Click);
                    break;
                case 83:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 84:
                    this.ForwardTextMonitorToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    break;
                case 85:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 86:
                    this.ForwardImageMonitorToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    break;
                case 87:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 88:
                    this.ForwardVideoMonitorToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    break;
                case 89:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 90:
                    this.ForwardImageTextMonitorToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    break;
                case 91:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 92:
                    this.ForwardVoiceMonitorToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    break;
                case 93:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 94:
                    this.ForwardWordLibraryToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    break;
                case 95:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 96:
                    this.ForwardQrCodeRecallToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    break;
                case 97:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 98:
                    this.ForwardAllQrCodeRecallToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    break;
                case 99:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 100:
                    this.ForwardGroupCardRecallToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    break;
                case 101:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 102:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.AiReplySetting_Click);
                    break;
                case 103:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 104:
                    this.AITextReplyToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    break;
                case 105:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 106:
                    this.AIVoiceReplyToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    break;
                case 107:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 108:
                    this.AIContextMemoryToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    break;
                case 109:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 110:
                    this.AmnesiaToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    this.AmnesiaToggle.Checked += new System.Windows.RoutedEventHandler(this.AmnesiaToggle_Checked);
                    this.AmnesiaToggle.Unchecked += new System.Windows.RoutedEventHandler(this.AmnesiaToggle_Unchecked);
                    break;
                case 111:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 112:
                    this.WenYiWenToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    break;
                case 113:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 114:
                    this.MenuToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    break;
                case 115:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 116:
                    this.CheckInToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    break;
                case 117:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 118:
                    this.RobberyToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    break;
                case 119:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 120:
                    this.BankToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    break;
                case 121:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 122:
                    this.GroupWifeToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    break;
                case 123:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 124:
                    this.GroupHandsomeToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    break;
                case 125:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 126:
                    this.GomokuToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    break;
                case 127:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 128:
                    this.TimerSystemToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    this.TimerSystemToggle.Checked += new System.Windows.RoutedEventHandler(this.TimerSystemToggle_Checked);
                    this.TimerSystemToggle.Unchecked += new System.Windows.RoutedEventHandler(this.TimerSystemToggle_Unchecked);
                    break;
                case 129:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 130:
                    this.HourlyChimeToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    this.HourlyChimeToggle.Checked += new System.Windows.RoutedEventHandler(this.HourlyChimeToggle_Checked);
                    this.HourlyChimeToggle.Unchecked += new System.Windows.RoutedEventHandler(this.HourlyChimeToggle_Unchecked);
                    break;
                case 131:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 132:
                    this.MessageStatsToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    break;
                case 133:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 134:
                    this.JoinQuizToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    break;
                case 135:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 136:
                    this.EssenceManagerToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    break;
                case 137:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 138:
                    this.MemeCaptionToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    break;
                case 139:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 140:
                    this.WelcomeToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    break;
                case 141:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 142:
                    this.JoinCardToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    break;
                case 143:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 144:
                    this.JoinNotifyToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    break;
                case 145:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 146:
                    this.AIImageReplyToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    break;
                case 147:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FeatureSetting_Click);
                    break;
                case 148:
                    this.ChatPointsToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    break;
                case 149:
                    this.LogCopyButton = ((System.Windows.Controls.Button)(target));
                    this.LogCopyButton.Click += new System.Windows.RoutedEventHandler(this.CopyLogs_Click);
                    break;
                case 150:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ClearLogs_Click);
                    break;
                case 151:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ExportLogs_Click);
                    break;
                case 152:
                    this.LogFilterAll = ((System.Windows.Controls.Button)(target));
                    this.LogFilterAll.Click += new System.Windows.RoutedEventHandler(this.LogFilter_Click);
                    break;
                case 153:
                    this.LogFilterNormal = ((System.Windows.Controls.Button)(target));
                    this.LogFilterNormal.Click += new System.Windows.RoutedEventHandler(this.LogFilter_Click);
                    break;
                case 154:
                    this.LogFilterWarn = ((System.Windows.Controls.Button)(target));
                    this.LogFilterWarn.Click += new System.Windows.RoutedEventHandler(this.LogFilter_Click);
                    break;
                case 155:
                    this.LogFilterError = ((System.Windows.Controls.Button)(target));
                    this.LogFilterError.Click += new System.Windows.RoutedEventHandler(this.LogFilter_Click);
                    break;
                case 156:
                    this.LogSearchBox = ((System.Windows.Controls.TextBox)(target));
                    this.LogSearchBox.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.LogSearchBox_TextChanged);
                    break;
                case 157:
                    this.LogScrollViewer = ((System.Windows.Controls.ScrollViewer)(target));
                    break;
                case 158:
                    this.LogPanel = ((System.Windows.Controls.StackPanel)(target));
                    break;
                case 159:
                    this.BotButton = ((System.Windows.Controls.Button)(target));
                    this.BotButton.Click += new System.Windows.RoutedEventHandler(this.BotButton_Click);
                    break;
                case 160:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Settings_Click);
                    break;
                case 161:
                    this.ToastContainer = ((System.Windows.Controls.Canvas)(target));
                    break;
                default:
                    this._contentLoaded = true;
                    break;
                }
            }

            private static readonly HttpClient MediaSniffHttp = CreateMediaSniffHttp();

            private static readonly ConcurrentDictionary<string, byte> ScheduledGoneGroups = new ConcurrentDictionary<string, byte>();

            private static readonly Regex InlineTokenAll = new Regex(
                "(?:^|(?<=[\\s\u3000，,、。；;！!？?（(「『【]))(不透明背景|透明背景|横屏|横图|竖屏|竖图|方图|(?:品质|质量|quality|背景|background|步数|steps|引导|guidance|重绘|强度|strength)\\s*[=＝:：][^\\s\u3000，,、。；;！!？?）)」』】]+|[1-4一二三四]张|(?:16|9|4|3|1)[:：](?:9|16|3|4|1)|[1-4][Kk])(?=$|[\\s\u3000，,、。；;！!？?）)」』】])[\\s\u3000，,、。；;！!？?]*",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

            private static readonly Dictionary<string, Color> _originalColors = new Dictionary<string, Color>
            {
                ["SurfaceColor"] = Color.FromRgb(255, 255, 255),
                ["TextPrimaryColor"] = Color.FromRgb(28, 23, 18),
                ["TextSecondaryColor"] = Color.FromRgb(110, 99, 87),
                ["TextMutedColor"] = Color.FromRgb(154, 141, 128),
                ["PrimaryColor"] = Color.FromRgb(224, 68, 124),
                ["PrimaryLightColor"] = Color.FromRgb(236, 108, 155),
                ["PrimaryDarkColor"] = Color.FromRgb(194, 56, 103),
                ["SuccessColor"] = Color.FromRgb(22, 163, 74),
                ["WarningColor"] = Color.FromRgb(217, 119, 6),
                ["DangerColor"] = Color.FromRgb(220, 38, 38),
                ["InfoColor"] = Color.FromRgb(78, 127, 176),
                ["CardTintPinkColor"] = Color.FromRgb(251, 243, 241),
                ["CardTintBlueColor"] = Color.FromRgb(240, 242, 244),
                ["CardTintColor"] = Color.FromRgb(246, 241, 233),
                ["CardTintGreenColor"] = Color.FromRgb(239, 243, 236),
                ["CardTintPurpleColor"] = Color.FromRgb(243, 240, 248),
                ["CardTintLavenderColor"] = Color.FromRgb(245, 240, 248),
                ["CardTintOrangeColor"] = Color.FromRgb(248, 241, 233),
                ["CardTintMintColor"] = Color.FromRgb(237, 243, 239),
                ["SurfaceSecondaryColor"] = Color.FromRgb(250, 247, 242),
                ["BorderColor"] = Color.FromRgb(233, 225, 215),
                ["BorderColorLight"] = Color.FromRgb(240, 234, 225),
                ["LogEntryBgColor"] = Color.FromRgb(244, 239, 232),
                ["TextChromeColor"] = Color.FromRgb(138, 126, 113),
                ["TextChromeMutedColor"] = Color.FromRgb(168, 155, 140),
                ["TextCloseColor"] = Color.FromRgb(154, 141, 128)
            };
        }
}
