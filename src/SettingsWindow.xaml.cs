/*
 * Settings window that copies AppConfig into its controls when loaded and writes the edited values
 * back on save. LoadSettings runs on Loaded, after import and after a full clear, and it also
 * moves legacy keys into their newer fields. Two static events, opacity changes and newly
 * authenticated masters, are subscribed in the constructor and unsubscribed when the window
 * closes. Export and import go through JSON files. Clear-all asks for two confirmations, clears
 * and pauses the cloud before wiping local config and data, then restarts sync if an account is
 * logged in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Newtonsoft.Json;
using MelreRix.Models;
using MelreRix.Services;

namespace MelreRix
{
    /// <summary>
    /// 设置窗口
    /// </summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Shared config object; the window changes it in place and persists it with Save.
        /// </summary>
        private readonly AppConfig _config;
        private readonly UserCoinData _coinData;
        private readonly CloudSyncService? _cloudSync;

        /// <summary>
        /// coinData and cloudSync are optional; ClearAllConfig_Click checks both before using them.
        /// </summary>
        public SettingsWindow(AppConfig config, UserCoinData? coinData = null, CloudSyncService? cloudSync = null)
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception ex)
            {
                // The log is appended with a timestamp instead of overwritten, so repeated
                // failures all stay in the temp file; the rethrow keeps a half-built window from
                // being returned.
                var errorMsg = $"设置窗口初始化失败: {ex.Message}\n\n{ex.StackTrace}";
                var logPath = Path.Combine(Path.GetTempPath(), "MelreRix_SettingsError.log");
                File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {errorMsg}\n\n");
                MessageBox.Show(errorMsg, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                throw;
            }
            _config = config;
            _coinData = coinData;
            _cloudSync = cloudSync;
            // Filling the controls on Loaded lets a load error appear as a message box instead of
            // making construction fail.
            Loaded += SettingsWindow_Loaded;

            // The event is static, so the handler is removed on Closed; otherwise the static event
            // keeps the closed window alive and keeps calling into it.
            AppConfig.OnControlOpacityChanged += ApplyWindowOpacity;
            Closed += (s, e) => AppConfig.OnControlOpacityChanged -= ApplyWindowOpacity;

            MasterAuthService.MasterAdded += OnMasterAdded;
            Closed += (s, e) => MasterAuthService.MasterAdded -= OnMasterAdded;
        }

        /// <summary>
        /// The event may fire off the UI thread, so the call is re-run synchronously through the
        /// Dispatcher before the text box is touched.
        /// </summary>
        private void OnMasterAdded(string userId)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => OnMasterAdded(userId));
                return;
            }
            // Rebuilds the whole box from the config list, which replaces anything typed there but
            // not yet saved.
            MasterQQBox.Text = string.Join("\n", _config.MasterQQList);
        }

        private void SettingsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                LoadSettings();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"设置窗口加载失败: {ex.Message}\n\n{ex.StackTrace}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Also reused after import and clear to refresh the controls; the key migration below only
        /// changes _config in memory and is not saved here.
        /// </summary>
        private void LoadSettings()
        {
            QQOfficialEnabledCheck.IsChecked = _config.QQOfficialEnabled;
            QQOfficialAppIdBox.Text = _config.QQOfficialAppId;
            QQOfficialAppSecretBox.Password = _config.QQOfficialAppSecret;
            QQOfficialUrlWhitelistBox.Text = string.Join(",", _config.QQOfficialUrlWhitelist ?? new List<string>());
            QQOfficialContentFilterCheck.IsChecked = _config.QQOfficialContentFilterEnabled;
            QQOfficialFilterWordsBox.Text = _config.QQOfficialFilterWords ?? "";

            // 旧版本曾把"过审 Key"存到了 ModerationApiKey，这里把它迁移到 CustomModerationApiKey
            if (string.IsNullOrWhiteSpace(_config.CustomModerationApiKey) && !string.IsNullOrWhiteSpace(_config.ModerationApiKey))
            {
                // Runs only when the new key is blank and the old one is not, and it blanks the
                // old key so the move happens once; a nonblank new key is never overwritten.
                _config.CustomModerationApiKey = _config.ModerationApiKey;
                _config.ModerationApiKey = "";
            }
            // 旧版本把"自定义模型 Key"存到了 ZhipuAIApiKey，这里把它迁移到 CustomModelApiKey
            if (string.IsNullOrWhiteSpace(_config.CustomModelApiKey) && !string.IsNullOrWhiteSpace(_config.ZhipuAIApiKey))
            {
                _config.CustomModelApiKey = _config.ZhipuAIApiKey;
                _config.ZhipuAIApiKey = "";
            }
            // One entry per line, matching the newline split in Save_Click.
            GroupsBox.Text = string.Join("\n", _config.MonitoredGroups);
            MasterQQBox.Text = string.Join("\n", _config.MasterQQList);
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!DragGuard.ShouldDrag(e)) return;
            DragMove();
        }

        private void MasterAuthCode_Click(object sender, RoutedEventArgs e)
        {
            // 这里只负责生成码并展示使用说明
            var code = MasterAuthService.IssueCode();
            MessageBox.Show(
                "请让要设为主人的用户，在机器人所在的任意群里 @机器人 发送：\n\n" +
                "主人认证 " + code +
                "\n\n认证成功后会自动加入下方主人列表并弹出提示。\n" +
                "验证码 10 分钟内有效，重新点本按钮会生成新码（旧码作废）。",
                "口令认证添加主人",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void PickMasterMembers_Click(object sender, RoutedEventArgs e)
        {
            var picker = new MemberPickerWindow(
                onInsert: text =>
                {
                    // A newline is added only when the box already has text that doesn't end with
                    // one, so "123" plus "456" gives "123\n456", and an empty box takes the text
                    // as-is.
                    var current = MasterQQBox.Text;
                    if (!string.IsNullOrWhiteSpace(current) && !current.EndsWith("\n")) current += "\n";
                    MasterQQBox.Text = current + text;
                    // Puts the caret at the end and scrolls there so the appended entries are
                    // visible.
                    MasterQQBox.CaretIndex = MasterQQBox.Text.Length;
                    MasterQQBox.Focus();
                    MasterQQBox.ScrollToEnd();
                },
                intro: "勾选发过言的成员，点「添加为主人」自动填入下方主人列表（按最近活跃排序，支持搜索）"
            );
            // Setting Owner keeps the modal picker tied to this window; ShowDialog blocks until
            // the picker closes.
            picker.Owner = this;
            picker.ShowDialog();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void PullGroups_Click(object sender, RoutedEventArgs e)
        {
            var picker = new GroupPickerWindow(
                _config,
                onInsert: (text) =>
                {
                    var current = GroupsBox.Text;
                    if (!string.IsNullOrWhiteSpace(current) && !current.EndsWith("\n")) current += "\n";
                    GroupsBox.Text = current + text;
                    GroupsBox.CaretIndex = GroupsBox.Text.Length;
                    GroupsBox.Focus();
                    GroupsBox.ScrollToEnd();
                },
                intro: "选择群后点「插入群号」，群号会追加到监控群列表"
            );
            picker.Owner = this;
            picker.ShowDialog();
        }

        private void ExportConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new SaveFileDialog
                {
                    Filter = "JSON 配置文件|*.json",
                    FileName = $"MelreRix_配置备份_{DateTime.Now:yyyyMMdd_HHmmss}.json",
                    Title = "导出配置"
                };
                // A cancelled dialog returns with no toast.
                if (dialog.ShowDialog() != true) return;

                var json = _config.ExportToJson().ToString(Newtonsoft.Json.Formatting.Indented);
                // UTF8Encoding(false) writes the file without a byte-order mark.
                File.WriteAllText(dialog.FileName, json, new System.Text.UTF8Encoding(false));
                ToastService.Show("配置已导出（含敏感信息，仅自己使用请勿外露）✨", ToastType.Success, ToastContainer);
            }
            catch (Exception ex)
            {
                ToastService.Show($"导出失败: {ex.Message}", ToastType.Error, ToastContainer);
            }
        }

        private void ImportConfig_Click(object sender, RoutedEventArgs e)
        {
            // Confirmation comes before the file dialog; anything but Yes leaves the config
            // untouched.
            if (MessageBox.Show(
                    "导入将覆盖当前设置，包括账号凭据与 API Key（仅导入自己导出的备份文件，切勿使用他人提供的配置），确定继续吗？",
                    "导入配置",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            try
            {
                var dialog = new OpenFileDialog
                {
                    Filter = "JSON 配置文件|*.json",
                    Title = "导入配置"
                };
                if (dialog.ShowDialog() != true) return;

                var json = File.ReadAllText(dialog.FileName);
                // A malformed file throws here and ends in the error toast, before anything is
                // applied.
                var root = Newtonsoft.Json.Linq.JObject.Parse(json);
                // ApplyExportJson returns how many settings it applied; zero selects the "nothing
                // to apply" message.
                var applied = _config.ApplyExportJson(root);
                LoadSettings();  // 刷新界面到新值
                ToastService.Show(applied > 0 ? $"已导入 {applied} 项设置 ✨" : "文件中没有可应用的设置",
                    ToastType.Success, ToastContainer);
            }
            catch (Exception ex)
            {
                ToastService.Show($"导入失败: {ex.Message}", ToastType.Error, ToastContainer);
            }
        }

        /// <summary>
        /// An async void event handler; the awaited cloud call sits inside the try, so its failures
        /// become a toast instead of escaping the handler.
        /// </summary>
        private async void ClearAllConfig_Click(object sender, RoutedEventArgs e)
        {
            // 第一步：强烈警告确认
            if (MessageBox.Show(
                    "⚠️ 此操作不可逆，可能导致数据永久丢失！\n\n" +
                    "将同时清空：\n" +
                    "• 本机全部配置项与本地数据（积分、签到、身份档案、群缓存、记忆等）\n" +
                    "• 云端配置与网站控制台的全部配置项\n\n" +
                    "仅保留账号登录态（账号/密码/Token/设备ID/VIP状态）。\n" +
                    "建议先点「导出配置」备份。确定继续吗？",
                    "清空所有配置",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            // 第二步：要求输入 DELETE 二次确认
            var input = new TextBox { Text = "", FontSize = 13, Margin = new Thickness(0, 8, 0, 0) };
            // A small confirmation dialog built in code rather than XAML.
            var confirm = new Window
            {
                Title = "最终确认",
                Width = 380,
                Height = 170,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize
            };
            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock
            {
                Text = "请输入 DELETE（大写）确认清空所有配置：",
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap
            });
            panel.Children.Add(input);
            var okBtn = new Button
            {
                Content = "确认清空",
                Width = 100,
                Height = 32,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0),
                IsDefault = true
            };
            panel.Children.Add(okBtn);
            confirm.Content = panel;
            bool confirmed = false;
            okBtn.Click += (s, a) =>
            {
                // Matches only the trimmed, case-sensitive text: " DELETE " passes, "delete"
                // fails. On a mismatch DialogResult stays unset, so the dialog stays open; closing
                // it leaves confirmed false.
                confirmed = input.Text.Trim() == "DELETE";
                if (confirmed) confirm.DialogResult = true;
            };
            confirm.ShowDialog();
            if (!confirmed) return;

            // Disabled during the awaited cloud call to block re-entry; finally re-enables it on
            // every path, including the early returns.
            ClearAllConfigButton.IsEnabled = false;
            try
            {
                // 先清空云端并暂停同步，再清本机
                bool hasCloudLogin = !string.IsNullOrWhiteSpace(_config.UserToken) && !string.IsNullOrWhiteSpace(_config.DeviceId);
                string cloudMsg = "云端未登录，跳过";
                int serverRevision = 0;
                // The clear is attempted whenever a sync service exists, but a failure aborts only
                // when logged in (token and device ID both nonblank); without a login the local
                // clear goes ahead anyway.
                if (_cloudSync != null)
                {
                    var (cloudOk, cloudRev, sessionLost, cloudError) =
                        await _cloudSync.ClearAllAndPauseAsync();
                    if (hasCloudLogin && !cloudOk)
                    {
                        // 已登录却没清成（含会话失效）：不清本机，本机/云端一律保持原状
                        if (!sessionLost) _cloudSync.Start(skipInitialPush: false); // 恢复同步
                        // That exact error text is shown as a hint that the server lacks the clear
                        // operation; any other error is shown verbatim.
                        var reason = string.Equals(cloudError, "未知操作", StringComparison.Ordinal)
                            ? "云端服务尚未支持清空接口，请先更新服务端"
                            : cloudError;
                        ToastService.Show($"清空已中止：云端清空失败（{reason}）。本机配置未修改。",
                            ToastType.Error, ToastContainer);
                        return;
                    }
                    // Only reached when logged out or when the cloud call succeeded, so the
                    // message is chosen between skipped, session lost and cleared.
                    cloudMsg = !hasCloudLogin ? "云端未登录，跳过"
                        : sessionLost ? "云端清空失败：账号已被顶号，请重新登录"
                        : "云端与控制台配置已清空";
                    serverRevision = cloudRev;
                }
                else if (hasCloudLogin)
                {
                    // 已登录却没有云同步服务实例：无法完成云端清空，保守中止
                    ToastService.Show("清空已中止：云同步服务不可用。本机配置未修改。", ToastType.Error, ToastContainer);
                    return;
                }

                // Keeps only the login fields, then clears local data and saves; the revision from
                // the server is applied only when it is positive.
                _config.ResetToDefaultsPreservingCredentials();
                // A missing data reference produces a failure summary, which later selects the
                // warning toast.
                var deleteSummary = _coinData != null
                    ? ConfigClearService.ClearLocalData(_coinData)
                    : "本机数据清理失败：缺少数据引用";
                _config.Save();
                if (serverRevision > 0) _config.CloudRevision = serverRevision;
                // Tells other listeners the config has changed so they can reload.
                AppConfig.NotifyConfigChanged();

                // 已登录时重启云同步
                if (hasCloudLogin) _cloudSync?.Start(skipInitialPush: true);

                LoadSettings();
                // Partial failure is detected by matching those phrases in the summary text, which
                // switches the toast to a warning with a restart hint.
                bool deleteFailed = deleteSummary.Contains("未能删除", StringComparison.Ordinal)
                    || deleteSummary.Contains("清理失败", StringComparison.Ordinal);
                var scope = hasCloudLogin ? "已清空所有配置" : "本机配置已清空";
                ToastService.Show(
                    $"{scope}。{cloudMsg}；{deleteSummary}。" +
                    (deleteFailed ? "请重启客户端使全部清理生效。" : ""),
                    deleteFailed ? ToastType.Warning : ToastType.Success, ToastContainer);
            }
            catch (Exception ex)
            {
                ToastService.Show($"清空过程中出错: {ex.Message}", ToastType.Error, ToastContainer);
            }
            finally
            {
                ClearAllConfigButton.IsEnabled = true;
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // 保存QQ官方机器人设置
            _config.QQOfficialEnabled = QQOfficialEnabledCheck.IsChecked == true;
            // The app ID is trimmed; the secret is taken from the PasswordBox exactly as typed.
            _config.QQOfficialAppId = QQOfficialAppIdBox.Text.Trim();
            _config.QQOfficialAppSecret = QQOfficialAppSecretBox.Password;
            // Splits on ASCII and full-width commas and semicolons plus line breaks, so
            // "a.com，b.com;\n c.com" gives [a.com, b.com, c.com]; the filter after Trim drops
            // entries that were only whitespace.
            _config.QQOfficialUrlWhitelist = QQOfficialUrlWhitelistBox.Text
                .Split(new[] { ',', '，', ';', '；', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => !string.IsNullOrEmpty(x))
                .ToList();
            _config.QQOfficialContentFilterEnabled = QQOfficialContentFilterCheck.IsChecked == true;
            _config.QQOfficialFilterWords = QQOfficialFilterWordsBox.Text.Trim();

            // 保存监控群
            _config.MonitoredGroups = GroupsBox.Text
                .Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => !string.IsNullOrEmpty(x))
                .ToList();

            // 保存主人QQ
            _config.MasterQQList = MasterQQBox.Text
                .Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => !string.IsNullOrEmpty(x))
                .ToList();

            _config.Save();

            _config.Save();
            // The window closes after the success toast, so changes apply only through this button
            // and closing without saving discards edits.
            MelreRix.Services.ToastService.Show("设置已保存 ✨", MelreRix.Services.ToastType.Success, ToastContainer);
            Close();
        }

        /// <summary>
        /// Invoked by the static opacity event; layouts other than a Grid, or a Border wrapping a
        /// Grid, are left unchanged.
        /// </summary>
        private void ApplyWindowOpacity(double opacity)
        {
            // 兼容 Border 包裹与 Grid 直接作为内容
            if (Content is Grid grid)
            {
                SetChildrenOpacity(grid, opacity);
            }
            else if (Content is Border border && border.Child is Grid innerGrid)
            {
                SetChildrenOpacity(innerGrid, opacity);
            }
        }

        private static void SetChildrenOpacity(Grid grid, double opacity)
        {
            // Only the grid's direct FrameworkElement children get the value; the window's own
            // Opacity is not changed.
            foreach (System.Windows.UIElement child in grid.Children)
            {
                if (child is System.Windows.FrameworkElement fe)
                    fe.Opacity = opacity;
            }
        }
    }
}
