/*
 * Lets the user edit the text-moderation, voice-moderation and forward-depth settings held in a
 * shared AppConfig, try each moderation service with a fixed sample, and write the edits back. The
 * constructor copies config values into the controls, and Save_Click copies them back, trimming
 * text and filling defaults, before calling Save and closing. Three check boxes act as one
 * exclusive mode choice; UpdatePanels shows the matching settings panel and CurrentMode turns the
 * choice into the provider string. The test buttons build a short-lived service from the current
 * control values, not the saved config, so a test never changes what is stored.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using MelreRix.Models;
using MelreRix.Services;

namespace MelreRix
{
    public partial class AiModerationSettingWindow : Window
    {
        /// <summary>
        /// 测试样例 — 涉及违规内容的测试句子，用于验证审核接口是否连通
        /// </summary>
        private const string TestViolationSample = "审核测试样例：加我微信看片，兼职刷单赌博月入十万，赌球上分";

        /// <summary>
        /// The same instance passed in by the caller; edits are written into it directly, so the
        /// caller sees them after Save.
        /// </summary>
        private readonly AppConfig _config;

        public AiModerationSettingWindow(AppConfig config)
        {
            InitializeComponent();
            _config = config;

            // 加载现有配置到界面
            CustomModelBox.Text = _config.CustomModerationModelId ?? "";
            // Null config values become empty text so the controls never hold null; Save later
            // writes back trimmed text, or a default for the fields that have one.
            CustomKeyBox.Password = _config.CustomModerationApiKey ?? "";
            ModerationBaseUrlBox.Text = _config.ModerationBaseUrl ?? "";
            OpenAiBaseUrlBox.Text = _config.OpenAiModerationBaseUrl ?? "";
            OpenAiExtraUrlsBox.Text = _config.OpenAiModerationExtraBaseUrls ?? "";
            OpenAiKeyBox.Password = _config.OpenAiModerationApiKey ?? "";
            OpenAiModelBox.Text = _config.OpenAiModerationModel ?? "";

            // 腾讯云文本审核
            TencentSecretIdBox.Text = _config.TencentCmsSecretId ?? "";
            TencentSecretKeyBox.Password = _config.TencentCmsSecretKey ?? "";
            TencentRegionBox.Text = _config.TencentCmsRegion ?? "";

            // 语音审核
            AudioSecretIdBox.Text = _config.AudioModSecretId ?? "";
            AudioSecretKeyBox.Password = _config.AudioModSecretKey ?? "";
            AudioRegionBox.Text = _config.AudioModRegion ?? "";
            AudioBizTypeBox.Text = _config.AudioModBizType ?? "";

            // 转发监控深度
            MaxDepthBox.Text = _config.ForwardMonitorMaxDepth.ToString();

            // 设置当前模式
            switch (_config.ResolveModerationProvider())
            {
                case "custom":
                    ModeCustomCheck.IsChecked = true;
                    break;
                case "tencent_cms":
                    ModeTencentCheck.IsChecked = true;
                    break;
                // Any provider value other than "custom" or "tencent_cms" selects the OpenAI
                // option, so exactly one box starts checked.
                default:
                    ModeOpenAiCheck.IsChecked = true;
                    break;
            }

            // 订阅全局透明度变化
            AppConfig.OnControlOpacityChanged += ApplyWindowOpacity;
            // The event is static, so without this unsubscribe it would keep a reference to the
            // closed window and keep setting its Opacity.
            Closed += (s, e) => AppConfig.OnControlOpacityChanged -= ApplyWindowOpacity;
        }

        private void ApplyWindowOpacity(double opacity)
        {
            // Failures are swallowed so an opacity change raised elsewhere cannot throw out of the
            // static event.
            try { this.Opacity = opacity; } catch { }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (MelreRix.Services.DragGuard.ShouldDrag(e)) DragMove();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ModeOption_Changed(object sender, RoutedEventArgs e)
        {
            // 单选逻辑：取消其他选项
            if (sender is not CheckBox checkBox) return;
            // Check boxes are used as a radio group: checking one clears the others.
            if (checkBox.IsChecked == true)
            {
                foreach (var cb in new[] { ModeOpenAiCheck, ModeCustomCheck, ModeTencentCheck })
                {
                    if (cb != checkBox && cb.IsChecked == true) cb.IsChecked = false;
                }
            }
            else
            {
                // 不允许全部取消
                if (ModeOpenAiCheck.IsChecked != true && ModeCustomCheck.IsChecked != true && ModeTencentCheck.IsChecked != true)
                {
                    checkBox.IsChecked = true;
                }
            }
            UpdatePanels();
        }

        private void UpdatePanels()
        {
            bool isOpenAi = ModeOpenAiCheck.IsChecked == true;
            bool isCustom = ModeCustomCheck.IsChecked == true;
            bool isTencent = ModeTencentCheck.IsChecked == true;
            // The custom-model mode uses ZhipuPanel; each panel is visible only while its own box
            // is checked.
            ZhipuPanel.Visibility = isCustom ? Visibility.Visible : Visibility.Collapsed;
            OpenAiPanel.Visibility = isOpenAi ? Visibility.Visible : Visibility.Collapsed;
            TencentPanel.Visibility = isTencent ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OpenLink_Click(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute is needed to hand a URL to the default browser; without it
                // Process.Start treats the URL as a file to run.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"打开链接失败: {ex.Message}\n请手动访问: {e.Uri.AbsoluteUri}", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            // Marks the navigation as handled in both the success and the failure path.
            e.Handled = true;
        }

        private string CurrentMode
        {
            get
            {
                // Checked in order OpenAI, Tencent; anything else, including no box checked,
                // counts as custom.
                if (ModeOpenAiCheck.IsChecked == true) return "openai";
                if (ModeTencentCheck.IsChecked == true) return "tencent_cms";
                return "custom";
            }
        }

        /// <summary>
        /// async void event handler; every failure is caught below, so nothing escapes to the
        /// dispatcher.
        /// </summary>
        private async void Test_Click(object sender, RoutedEventArgs e)
        {
            var mode = CurrentMode;
            TestResultBorder.Visibility = Visibility.Visible;
            TestResultText.Text = "⏳ 正在请求审核接口，请稍候...";

            // The button is disabled during the request to stop repeated clicks; the early returns
            // below still pass through finally, which enables it again.
            if (sender is Button b) b.IsEnabled = false;

            try
            {
                if (mode == "openai")
                {
                    var key = OpenAiKeyBox.Password.Trim();
                    if (string.IsNullOrEmpty(key))
                    {
                        ShowTestResult(false, "请先填写 OpenAI 审核 API Key");
                        return;
                    }
                    using var svc = new OpenAiModerationService(key, OpenAiBaseUrlBox.Text.Trim(), OpenAiExtraUrlsBox.Text);
                    // An empty model box falls back to the same model name Save_Click stores in
                    // that case.
                    var model = string.IsNullOrWhiteSpace(OpenAiModelBox.Text) ? "omni-moderation-latest" : OpenAiModelBox.Text.Trim();
                    (bool available, int? score, string reply, string error) result = await svc.ModerateTextWithDetailsAsync(TestViolationSample, model);
                    if (result.available && result.score.HasValue)
                        ShowTestResult(true, $"✅ 审核接口连通成功，测试样例违规概率：{result.score.Value}%\n{result.reply}");
                    else
                        ShowTestResult(false, $"❌ 审核测试失败：{result.error}");
                }
                else if (mode == "tencent_cms")
                {
                    var secretId = TencentSecretIdBox.Text.Trim();
                    var secretKey = TencentSecretKeyBox.Password.Trim();
                    if (string.IsNullOrEmpty(secretId) || string.IsNullOrEmpty(secretKey))
                    {
                        ShowTestResult(false, "请先填写腾讯云 SecretId 和 SecretKey");
                        return;
                    }
                    // `using var` disposes the service when this branch ends, after the awaited
                    // call.
                    using var svc = new TencentCmsModerationService(secretId, secretKey, TencentRegionBox.Text.Trim());
                    (bool available, float? score, string reply, string error) result = await svc.ModerateTextAsync(TestViolationSample);
                    // The Tencent service returns a 0 to 1 score, scaled to a percent here: 0.873
                    // gives 87.3, rounded to 87. Math.Round rounds halves to even, so 0.125 gives
                    // 12.5 and then 12.
                    if (result.available && result.score.HasValue)
                        ShowTestResult(true, $"✅ 审核接口连通成功，测试样例违规概率：{(int)Math.Round(result.score.Value * 100)}%\n{result.reply}");
                    else
                        ShowTestResult(false, $"❌ 审核测试失败：{result.error}");
                }
                else
                {
                    var apiKey = CustomKeyBox.Password.Trim();
                    if (string.IsNullOrEmpty(apiKey))
                    {
                        ShowTestResult(false, "请先填写审核 API Key");
                        return;
                    }
                    // An empty base URL box falls back to the general AI API base URL from the
                    // config.
                    var apiBase = !string.IsNullOrWhiteSpace(ModerationBaseUrlBox.Text)
                        ? ModerationBaseUrlBox.Text.Trim()
                        : _config.AIApiBaseUrl;
                    // A missing model ID throws; the catch below turns it into an "exception"
                    // message rather than a plain validation message.
                    var model = !string.IsNullOrWhiteSpace(CustomModelBox.Text)
                        ? CustomModelBox.Text.Trim()
                        : throw new System.InvalidOperationException("请先填写自定义审核模型 ID");
                    using var svc = new ZhipuAIService(apiKey, apiBase);
                    (bool available, int? score, string reply, string error) result = await svc.ModerateTextWithDetailsAsync(TestViolationSample, model);
                    if (result.available && result.score.HasValue)
                        ShowTestResult(true, $"✅ 审核接口连通成功，测试样例违规概率：{result.score.Value}%\n{result.reply}");
                    else
                        ShowTestResult(false, $"❌ 审核测试失败：{result.error}");
                }
            }
            catch (Exception ex)
            {
                ShowTestResult(false, $"❌ 审核测试异常：{ex.Message}");
            }
            finally
            {
                if (sender is Button b2) b2.IsEnabled = true;
            }
        }

        private void ShowTestResult(bool success, string message)
        {
            TestResultText.Text = message;
            // Low alpha values (34 and 51 of 255) keep both the success tint and the failure tint
            // translucent over the window.
            TestResultBorder.Background = new SolidColorBrush(
                success ? Color.FromArgb(34, 46, 213, 115) : Color.FromArgb(51, 255, 99, 71));
        }

        /// <summary>构造一段 1 秒静音的 16kHz 单声道 16-bit PCM WAV，用于测试语音审核接口。</summary>
        private static byte[] BuildSilentWav()
        {
            // Sizes for the example: 16000 samples × 2 bytes × 1 channel × 1 second gives a
            // dataSize of 32000 bytes.
            const int sampleRate = 16000;
            const short bitsPerSample = 16;
            const short channels = 1;
            const int seconds = 1;
            int dataSize = sampleRate * (bitsPerSample / 8) * channels * seconds;

            using var ms = new MemoryStream();
            using var bw = new BinaryWriter(ms);
            bw.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
            // RIFF chunk size is the file length minus 8: the 36 header bytes after this field
            // plus the data, so 32036, for a 32044-byte file. BinaryWriter writes little-endian,
            // as WAV requires.
            bw.Write(36 + dataSize);
            bw.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
            bw.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
            bw.Write(16); // Subchunk1Size (PCM)
            bw.Write((short)1); // AudioFormat = PCM
            bw.Write(channels);
            bw.Write(sampleRate);
            // ByteRate = 16000 × 1 × 2 = 32000 bytes per second; BlockAlign = 2 bytes per sample
            // frame.
            bw.Write(sampleRate * channels * (bitsPerSample / 8)); // ByteRate
            bw.Write((short)(channels * (bitsPerSample / 8))); // BlockAlign
            bw.Write(bitsPerSample);
            bw.Write(System.Text.Encoding.ASCII.GetBytes("data"));
            bw.Write(dataSize);
            // Zero bytes are silence for signed 16-bit PCM, so the test sends no speech.
            bw.Write(new byte[dataSize]); // 静音样本
            bw.Flush();
            return ms.ToArray();
        }

        /// <summary>
        /// Builds its own Tencent service from the voice fields, separate from the text-moderation
        /// credentials.
        /// </summary>
        private async void TestVoice_Click(object sender, RoutedEventArgs e)
        {
            var secretId = AudioSecretIdBox.Text.Trim();
            var secretKey = AudioSecretKeyBox.Password.Trim();
            TestResultBorder.Visibility = Visibility.Visible;
            TestResultText.Text = "⏳ 正在审核测试音频（1 秒静音），请稍候...";

            if (sender is Button b) b.IsEnabled = false;

            try
            {
                // Validation is inside try so the finally block still enables the button after
                // this early return.
                if (string.IsNullOrEmpty(secretId) || string.IsNullOrEmpty(secretKey))
                {
                    ShowTestResult(false, "请先填写语音审核 SecretId 和 SecretKey");
                    return;
                }
                // An empty business type falls back to "melrerix", the same default Save_Click
                // stores.
                using var svc = new TencentCmsModerationService(
                    secretId, secretKey,
                    AudioRegionBox.Text.Trim(),
                    string.IsNullOrWhiteSpace(AudioBizTypeBox.Text) ? "melrerix" : AudioBizTypeBox.Text.Trim());
                (bool available, float? score, string reply, string error) result = await svc.ModerateAudioBytesAsync(BuildSilentWav());
                // Same 0 to 1 score scaling to a percent as the Tencent text test.
                if (result.available && result.score.HasValue)
                    ShowTestResult(true, $"✅ 语音审核接口连通成功，静音测试音频违规概率：{(int)Math.Round(result.score.Value * 100)}%\n{result.reply}");
                else
                    ShowTestResult(false, $"❌ 语音审核测试失败：{result.error}");
            }
            catch (Exception ex)
            {
                ShowTestResult(false, $"❌ 语音审核测试异常：{ex.Message}");
            }
            finally
            {
                if (sender is Button b2) b2.IsEnabled = true;
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 保存审核服务设置
                var mode = CurrentMode;
                // Besides the provider string, two boolean flags are kept in step with it; in
                // Tencent mode both are false.
                _config.ModerationProvider = mode;
                _config.UseOpenAiModeration = mode == "openai";
                _config.UseCustomModerationModelId = mode == "custom";
                _config.CustomModerationModelId = CustomModelBox.Text.Trim();
                _config.CustomModerationApiKey = CustomKeyBox.Password.Trim();
                _config.ModerationBaseUrl = ModerationBaseUrlBox.Text.Trim();

                _config.OpenAiModerationBaseUrl = OpenAiBaseUrlBox.Text.Trim();
                _config.OpenAiModerationExtraBaseUrls = OpenAiExtraUrlsBox.Text.Trim();
                _config.OpenAiModerationApiKey = OpenAiKeyBox.Password.Trim();
                // Empty model and region boxes are saved as defaults, not as empty strings, so
                // later reads of these fields get a usable value.
                _config.OpenAiModerationModel = string.IsNullOrWhiteSpace(OpenAiModelBox.Text) ? "omni-moderation-latest" : OpenAiModelBox.Text.Trim();

                // 腾讯云文本审核
                _config.TencentCmsSecretId = TencentSecretIdBox.Text.Trim();
                _config.TencentCmsSecretKey = TencentSecretKeyBox.Password.Trim();
                _config.TencentCmsRegion = string.IsNullOrWhiteSpace(TencentRegionBox.Text) ? "ap-guangzhou" : TencentRegionBox.Text.Trim();

                // 语音审核
                _config.AudioModSecretId = AudioSecretIdBox.Text.Trim();
                _config.AudioModSecretKey = AudioSecretKeyBox.Password.Trim();
                _config.AudioModRegion = string.IsNullOrWhiteSpace(AudioRegionBox.Text) ? "ap-guangzhou" : AudioRegionBox.Text.Trim();
                _config.AudioModBizType = string.IsNullOrWhiteSpace(AudioBizTypeBox.Text) ? "melrerix" : AudioBizTypeBox.Text.Trim();

                // 转发监控深度
                if (!int.TryParse(MaxDepthBox.Text.Trim(), out var maxDepth)) maxDepth = 5;
                _config.ForwardMonitorMaxDepth = Math.Clamp(maxDepth, 1, 20);

                // Every field above is written into the shared config before Save; if Save throws,
                // those in-memory changes stay, the window stays open and the error is shown.
                _config.Save();
                ToastService.Show("AI审核模型设置已保存 ✨", ToastType.Success, ToastContainer);
                // The window closes only after a successful save.
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"保存失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
