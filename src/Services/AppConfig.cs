/*
 * Holds every program setting as a flat set of public properties and keeps them in one indented
 * JSON file under the roaming application-data folder, read and written with Newtonsoft.Json. Load
 * reads the file with settings that replace default lists and ignore nulls and unknown keys, gives
 * the machine a DeviceId on first run, and falls back to defaults when the file is missing or
 * unreadable; Save writes through a temp file under a static lock and then raises LocalSaved.
 * Export, import, cloud merge and reset all walk the same reflected list of settings and differ
 * only in which names they skip and whether they count changes. The remaining helpers interpret
 * text typed by the user: group identifiers that may be openids, paired group numbers or remarks,
 * per-group override lines, percentages, time ranges and trigger-word lists.
 */
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelreRix.Services
{
    /// <summary>问一问题库条目：群内消息命中关键词时回复问题与答案。</summary>
    public class WenYiWenItem
    {
        /// <summary>
        /// Item strings start empty; since ReadSettings ignores nulls, an item whose JSON gives
        /// null for a field keeps the empty default instead of null.
        /// </summary>
        public string Question { get; set; } = "";
        public string Answer { get; set; } = "";
        /// <summary>多个关键词用逗号分隔</summary>
        public string Keywords { get; set; } = "";
        /// <summary>限定的群（逗号分隔）；空 = 所有群</summary>
        public string GroupIds { get; set; } = "";
    }

    /// <summary>入群答题题库条目。</summary>
    public class JoinQuizItem
    {
        public string Question { get; set; } = "";
        public string Answer { get; set; } = "";
        /// <summary>限定的群（逗号分隔）；空 = 所有群</summary>
        public string GroupIds { get; set; } = "";
    }

    /// <summary>分群精华关键词规则。</summary>
    public class EssenceKeywordItem
    {
        /// <summary>多个关键词用逗号分隔</summary>
        public string Keywords { get; set; } = "";
        /// <summary>限定的群（逗号分隔）；空 = 所有群</summary>
        public string GroupIds { get; set; } = "";
    }

    /// <summary>定时消息条目：每天 Time（HH:mm）向目标群发送 Content。</summary>
    public class TimerMessageItem
    {
        /// <summary>
        /// Kept as free text meant to be HH:mm; nothing in this class parses or validates it.
        /// </summary>
        public string Time { get; set; } = "";
        public string Content { get; set; } = "";
        /// <summary>目标群（逗号分隔）；空 = 沿用全局目标群</summary>
        public string GroupIds { get; set; } = "";
    }

    /// <summary>功能设置弹窗里的一行：标签、编辑方式、绑定的 AppConfig 属性名及可选的提示、选项、范围与测试动作。</summary>
    public record SettingField(
        string Label,
        SettingFieldType Type,
        string Prop,
        string? Hint = null,
        string[]? Options = null,
        double? Min = null,
        double? Max = null,
        double? Step = null,
        string? Unit = null,
        string? ButtonText = null,
        Func<AppConfig, Task<string>>? TestAction = null);

    /// <summary>一套主题色（十六进制颜色串）：浅色三色、背景、深色三色与名称。</summary>
    public record ThemeColors(
        string Primary,
        string PrimaryLight,
        string PrimaryDark,
        string Background,
        string DarkPrimary,
        string DarkPrimaryLight,
        string DarkPrimaryDark,
        string Name);

    /// <summary>
    /// 程序设置：%AppData%\MelreRix\config.json（与 coins.json 同目录），Newtonsoft 读写。
    /// 读不到或损坏时给出默认值；保存后触发 LocalSaved（云同步据此推送）。
    /// </summary>
    public partial class AppConfig
    {
        /// <summary>存储路径：%AppData%\MelreRix\config.json。</summary>
        private static string ConfigPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MelreRix", "config.json");

        /// <summary>
        /// Static, so every AppConfig instance shares it; it serializes the snapshot and the
        /// temp-file swap of concurrent saves, whichever instance they come from.
        /// </summary>
        private static readonly object _saveLock = new();

        // Replace keeps a saved list from being appended to the default items; missing members
        // keep their defaults, so files from older versions still load.
        private static readonly JsonSerializerSettings ReadSettings = new()
        {
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
        };

        /// <summary>本地保存完成（云同步在此之后延时推送）。</summary>
        public static event Action? LocalSaved;
        /// <summary>云端配置已合并到本地。</summary>
        public static event Action? RemoteConfigApplied;
        /// <summary>控件透明度变化（各窗口跟随）。</summary>
        public static event Action<double>? OnControlOpacityChanged;
        /// <summary>配置被整体改动（如清空重置）。</summary>
        public static event Action? OnConfigChanged;
        /// <summary>色调已应用 / 已恢复默认。</summary>
        public static event Action? OnColorTintApplied, OnColorTintReset;
        /// <summary>通知配置被整体改动。</summary>
        public static void NotifyConfigChanged() => OnConfigChanged?.Invoke();
        /// <summary>通知色调已应用。</summary>
        public static void NotifyColorTintApplied() => OnColorTintApplied?.Invoke();
        /// <summary>通知色调已恢复默认。</summary>
        public static void NotifyColorTintReset() => OnColorTintReset?.Invoke();
        /// <summary>
        /// The event is static, so subscribers hear about an opacity change no matter which
        /// AppConfig instance the caller holds.
        /// </summary>
        public static void NotifyControlOpacityChanged(double opacity) => OnControlOpacityChanged?.Invoke(opacity);

        #region 设置项

        // —— 账号 / 云同步 / 服务地址 ——
        /// <summary>账号与云同步服务地址</summary>
        public string AccountApiBaseUrl { get; set; } = DefaultAccountApiBaseUrl;
        /// <summary>
        /// Also the fallback used by AccountApiBase when AccountApiBaseUrl is blank, so clearing
        /// the setting points back at the default server instead of at nothing.
        /// </summary>
        private const string DefaultAccountApiBaseUrl = "https://www.cloud-service.example/api";
        /// <summary>云端配置修订号</summary>
        public int CloudRevision { get; set; }
        /// <summary>本机设备 ID（云同步识别本机）</summary>
        public string DeviceId { get; set; } = "";
        /// <summary>主人 QQ 列表</summary>
        public List<string> MasterQQList { get; set; } = new();
        /// <summary>总开关（关闭后跳过全部检测）</summary>
        public bool MasterSwitch { get; set; } = true;
        /// <summary>登录 Token</summary>
        public string UserToken { get; set; } = "";
        /// <summary>登录账号</summary>
        public string Username { get; set; } = "";

        // —— QQ 官方机器人 ——
        /// <summary>QQ 官方机器人 OpenAPI 地址</summary>
        public string QQOfficialApiBaseUrl { get; set; } = "https://api.sgroup.qq.com";
        /// <summary>QQ 官方机器人 AppID</summary>
        public string QQOfficialAppId { get; set; } = "";
        /// <summary>QQ 官方机器人 AppSecret</summary>
        public string QQOfficialAppSecret { get; set; } = "";
        /// <summary>发送前敏感词过滤</summary>
        public bool QQOfficialContentFilterEnabled { get; set; } = true;
        /// <summary>QQ 官方机器人通道开关</summary>
        public bool QQOfficialEnabled { get; set; } = true;
        /// <summary>自定义敏感词（每行一个；非空时取代内置词库）</summary>
        public string QQOfficialFilterWords { get; set; } = "";
        /// <summary>QQ 官方机器人取 AccessToken 的地址</summary>
        public string QQOfficialTokenUrl { get; set; } = "https://bots.qq.com/app/getAppAccessToken";
        /// <summary>已报备的链接域名（发送内容里的链接必须命中）</summary>
        public List<string> QQOfficialUrlWhitelist { get; set; } = new();

        // —— 群 ——
        /// <summary>群缓存列表（每行：群 openid|群名或备注）</summary>
        public string CachedGroupList { get; set; } = "";
        /// <summary>群 openid → 配对的 QQ 群号（「配群号」填写）</summary>
        public Dictionary<string, string> GroupNumberMap { get; set; } = new();
        /// <summary>监控群白名单（群 openid 或已配对的 QQ 群号；空 = 全部）</summary>
        public List<string> MonitoredGroups { get; set; } = new();

        // —— 转发内监控 ——
        /// <summary>转发所有二维码监控：发现后踢出群聊</summary>
        public bool ForwardAllQrCodeKick { get; set; }
        /// <summary>转发所有二维码监控：踢出提示文案（留空不提示）</summary>
        public string ForwardAllQrCodeKickText { get; set; } = "";
        /// <summary>转发所有二维码监控：发现后禁言（累计达阈值后执行）</summary>
        public bool ForwardAllQrCodeMute { get; set; }
        /// <summary>转发所有二维码监控：禁言提示文案（留空不提示）</summary>
        public string ForwardAllQrCodeMuteText { get; set; } = "";
        /// <summary>转发所有二维码监控：发现后撤回</summary>
        public bool ForwardAllQrCodeRecall { get; set; } = true;
        /// <summary>监控所有转发二维码</summary>
        public bool ForwardAllQrCodeRecallEnabled { get; set; }
        /// <summary>转发所有二维码监控：撤回提示文案（留空不提示）</summary>
        public string ForwardAllQrCodeRecallText { get; set; } = "";
        /// <summary>转发所有二维码监控：发现后提醒</summary>
        public bool ForwardAllQrCodeRemind { get; set; } = true;
        /// <summary>转发所有二维码视频监控：总抽帧次数</summary>
        public int ForwardAllQrCodeVideoExtractCount { get; set; } = 5;
        /// <summary>转发所有二维码视频监控：抽帧间隔（秒）</summary>
        public int ForwardAllQrCodeVideoExtractIntervalSeconds { get; set; } = 5;
        /// <summary>转发所有二维码视频监控：抽帧方式（count / seconds）</summary>
        public string ForwardAllQrCodeVideoExtractMode { get; set; } = "count";
        /// <summary>转发所有二维码监控：提醒文案</summary>
        public string ForwardAllQrCodeWarningText { get; set; } = "请勿转发含二维码的内容";
        /// <summary>转发群卡片监控：发现后踢出群聊</summary>
        public bool ForwardGroupCardKick { get; set; }
        /// <summary>转发群卡片监控：踢出提示文案（留空不提示）</summary>
        public string ForwardGroupCardKickText { get; set; } = "";
        /// <summary>转发群卡片监控：发现后禁言（累计达阈值后执行）</summary>
        public bool ForwardGroupCardMute { get; set; }
        /// <summary>转发群卡片监控：禁言提示文案（留空不提示）</summary>
        public string ForwardGroupCardMuteText { get; set; } = "";
        /// <summary>转发群卡片监控：发现后撤回</summary>
        public bool ForwardGroupCardRecall { get; set; } = true;
        /// <summary>转发群卡片监控</summary>
        public bool ForwardGroupCardRecallEnabled { get; set; }
        /// <summary>转发群卡片监控：撤回提示文案（留空不提示）</summary>
        public string ForwardGroupCardRecallText { get; set; } = "";
        /// <summary>转发群卡片监控：发现后提醒</summary>
        public bool ForwardGroupCardRemind { get; set; } = true;
        /// <summary>转发群卡片监控：提醒文案</summary>
        public string ForwardGroupCardWarningText { get; set; } = "请勿转发含群卡片的内容";
        /// <summary>转发图片监控：发现后踢出群聊</summary>
        public bool ForwardImageKick { get; set; }
        /// <summary>转发图片监控：踢出提示文案（留空不提示）</summary>
        public string ForwardImageKickText { get; set; } = "";
        /// <summary>转发图片监控</summary>
        public bool ForwardImageMonitorEnabled { get; set; }
        /// <summary>转发图片监控：AI 审核文本中的 URL</summary>
        public bool ForwardImageMonitorUrlEnabled { get; set; }
        /// <summary>转发图片监控：发现后禁言（累计达阈值后执行）</summary>
        public bool ForwardImageMute { get; set; }
        /// <summary>转发图片监控：禁言提示文案（留空不提示）</summary>
        public string ForwardImageMuteText { get; set; } = "";
        /// <summary>转发图片监控：发现后撤回</summary>
        public bool ForwardImageRecall { get; set; } = true;
        /// <summary>转发图片撤回阈值（违规概率达到此值则处理）</summary>
        public float ForwardImageRecallFactor { get; set; } = 0.6f;
        /// <summary>转发图片监控：撤回提示文案（留空不提示）</summary>
        public string ForwardImageRecallText { get; set; } = "";
        /// <summary>转发图片监控：发现后提醒</summary>
        public bool ForwardImageRemind { get; set; } = true;
        /// <summary>转发图片文字监控：发现后踢出群聊</summary>
        public bool ForwardImageTextKick { get; set; }
        /// <summary>转发图片文字监控：踢出提示文案（留空不提示）</summary>
        public string ForwardImageTextKickText { get; set; } = "";
        /// <summary>转发图片文字监控</summary>
        public bool ForwardImageTextMonitorEnabled { get; set; }
        /// <summary>转发图片文字监控：发现后禁言（累计达阈值后执行）</summary>
        public bool ForwardImageTextMute { get; set; }
        /// <summary>转发图片文字监控：禁言提示文案（留空不提示）</summary>
        public string ForwardImageTextMuteText { get; set; } = "";
        /// <summary>转发图片文字监控：发现后撤回</summary>
        public bool ForwardImageTextRecall { get; set; } = true;
        /// <summary>转发图片文字监控：撤回提示文案（留空不提示）</summary>
        public string ForwardImageTextRecallText { get; set; } = "";
        /// <summary>转发图片文字监控：发现后提醒</summary>
        public bool ForwardImageTextRemind { get; set; } = true;
        /// <summary>转发图片文字监控：提醒文案</summary>
        public string ForwardImageTextWarningText { get; set; } = "请勿转发含违规图片文字的内容";
        /// <summary>转发图片监控：提醒文案</summary>
        public string ForwardImageWarningText { get; set; } = "请勿转发含违规图片的内容";
        /// <summary>转发嵌套最大检查层数</summary>
        public int ForwardMonitorMaxDepth { get; set; } = 5;
        /// <summary>转发群二维码监控：发现后踢出群聊</summary>
        public bool ForwardQrCodeKick { get; set; }
        /// <summary>转发群二维码监控：踢出提示文案（留空不提示）</summary>
        public string ForwardQrCodeKickText { get; set; } = "";
        /// <summary>转发群二维码监控：发现后禁言（累计达阈值后执行）</summary>
        public bool ForwardQrCodeMute { get; set; }
        /// <summary>转发群二维码监控：禁言提示文案（留空不提示）</summary>
        public string ForwardQrCodeMuteText { get; set; } = "";
        /// <summary>转发群二维码监控：发现后撤回</summary>
        public bool ForwardQrCodeRecall { get; set; } = true;
        /// <summary>转发群二维码监控</summary>
        public bool ForwardQrCodeRecallEnabled { get; set; }
        /// <summary>转发群二维码监控：撤回提示文案（留空不提示）</summary>
        public string ForwardQrCodeRecallText { get; set; } = "";
        /// <summary>转发群二维码监控：发现后提醒</summary>
        public bool ForwardQrCodeRemind { get; set; } = true;
        /// <summary>转发群二维码视频监控：总抽帧次数</summary>
        public int ForwardQrCodeVideoExtractCount { get; set; } = 5;
        /// <summary>转发群二维码视频监控：抽帧间隔（秒）</summary>
        public int ForwardQrCodeVideoExtractIntervalSeconds { get; set; } = 5;
        /// <summary>转发群二维码视频监控：抽帧方式（count / seconds）</summary>
        public string ForwardQrCodeVideoExtractMode { get; set; } = "count";
        /// <summary>转发群二维码监控：提醒文案</summary>
        public string ForwardQrCodeWarningText { get; set; } = "请勿转发含群推广二维码的内容";
        /// <summary>转发词库关键词（空格分隔，匹配后触发）</summary>
        public string ForwardRecallKeywords { get; set; } = "";
        /// <summary>转发文字监控：发现后踢出群聊</summary>
        public bool ForwardTextKick { get; set; }
        /// <summary>转发文字监控：踢出提示文案（留空不提示）</summary>
        public string ForwardTextKickText { get; set; } = "";
        /// <summary>转发文字监控</summary>
        public bool ForwardTextMonitorEnabled { get; set; }
        /// <summary>转发文字监控：发现后禁言（累计达阈值后执行）</summary>
        public bool ForwardTextMute { get; set; }
        /// <summary>转发文字监控：禁言提示文案（留空不提示）</summary>
        public string ForwardTextMuteText { get; set; } = "";
        /// <summary>转发文字监控：发现后撤回</summary>
        public bool ForwardTextRecall { get; set; } = true;
        /// <summary>转发文字撤回阈值（违规概率达到此值则处理）</summary>
        public float ForwardTextRecallFactor { get; set; } = 0.7f;
        /// <summary>转发文字监控：撤回提示文案（留空不提示）</summary>
        public string ForwardTextRecallText { get; set; } = "";
        /// <summary>转发文字监控：发现后提醒</summary>
        public bool ForwardTextRemind { get; set; } = true;
        /// <summary>转发文字监控：提醒文案</summary>
        public string ForwardTextWarningText { get; set; } = "请勿转发含违规文字的内容";
        /// <summary>转发视频监控：总抽帧次数</summary>
        public int ForwardVideoExtractCount { get; set; } = 5;
        /// <summary>转发视频监控：抽帧间隔（秒）</summary>
        public int ForwardVideoExtractIntervalSeconds { get; set; } = 5;
        /// <summary>转发视频监控：抽帧方式（count / seconds）</summary>
        public string ForwardVideoExtractMode { get; set; } = "count";
        /// <summary>转发视频监控：发现后踢出群聊</summary>
        public bool ForwardVideoKick { get; set; }
        /// <summary>转发视频监控：踢出提示文案（留空不提示）</summary>
        public string ForwardVideoKickText { get; set; } = "";
        /// <summary>转发视频监控</summary>
        public bool ForwardVideoMonitorEnabled { get; set; }
        /// <summary>转发视频监控：AI 审核文本中的 URL</summary>
        public bool ForwardVideoMonitorUrlEnabled { get; set; }
        /// <summary>转发视频监控：发现后禁言（累计达阈值后执行）</summary>
        public bool ForwardVideoMute { get; set; }
        /// <summary>转发视频监控：禁言提示文案（留空不提示）</summary>
        public string ForwardVideoMuteText { get; set; } = "";
        /// <summary>转发视频监控：发现后撤回</summary>
        public bool ForwardVideoRecall { get; set; } = true;
        /// <summary>转发视频撤回阈值（违规概率达到此值则处理）</summary>
        public float ForwardVideoRecallFactor { get; set; } = 0.6f;
        /// <summary>转发视频监控：撤回提示文案（留空不提示）</summary>
        public string ForwardVideoRecallText { get; set; } = "";
        /// <summary>转发视频监控：发现后提醒</summary>
        public bool ForwardVideoRemind { get; set; } = true;
        /// <summary>转发视频监控：提醒文案</summary>
        public string ForwardVideoWarningText { get; set; } = "请勿转发含违规视频的内容";
        /// <summary>转发语音监控：发现后踢出群聊</summary>
        public bool ForwardVoiceKick { get; set; }
        /// <summary>转发语音监控：踢出提示文案（留空不提示）</summary>
        public string ForwardVoiceKickText { get; set; } = "";
        /// <summary>转发语音监控</summary>
        public bool ForwardVoiceMonitorEnabled { get; set; }
        /// <summary>转发语音监控：发现后禁言（累计达阈值后执行）</summary>
        public bool ForwardVoiceMute { get; set; }
        /// <summary>转发语音监控：禁言提示文案（留空不提示）</summary>
        public string ForwardVoiceMuteText { get; set; } = "";
        /// <summary>转发语音监控：发现后撤回</summary>
        public bool ForwardVoiceRecall { get; set; } = true;
        /// <summary>转发语音撤回阈值（违规概率达到此值则处理）</summary>
        public float ForwardVoiceRecallFactor { get; set; } = 0.6f;
        /// <summary>转发语音监控：撤回提示文案（留空不提示）</summary>
        public string ForwardVoiceRecallText { get; set; } = "";
        /// <summary>转发语音监控：发现后提醒</summary>
        public bool ForwardVoiceRemind { get; set; } = true;
        /// <summary>转发语音监控：提醒文案</summary>
        public string ForwardVoiceWarningText { get; set; } = "请勿转发含违规语音的内容";
        /// <summary>转发词库监控</summary>
        public bool ForwardWordLibraryEnabled { get; set; }
        /// <summary>转发词库监控：发现后踢出群聊</summary>
        public bool ForwardWordLibraryKick { get; set; }
        /// <summary>转发词库监控：踢出提示文案（留空不提示）</summary>
        public string ForwardWordLibraryKickText { get; set; } = "";
        /// <summary>转发词库监控：发现后禁言（累计达阈值后执行）</summary>
        public bool ForwardWordLibraryMute { get; set; }
        /// <summary>转发词库监控：禁言提示文案（留空不提示）</summary>
        public string ForwardWordLibraryMuteText { get; set; } = "";
        /// <summary>转发词库监控：发现后撤回</summary>
        public bool ForwardWordLibraryRecall { get; set; } = true;
        /// <summary>转发词库监控：撤回提示文案（留空不提示）</summary>
        public string ForwardWordLibraryRecallText { get; set; } = "";
        /// <summary>转发词库监控：发现后提醒</summary>
        public bool ForwardWordLibraryRemind { get; set; } = true;
        /// <summary>转发词库监控：提醒文案</summary>
        public string ForwardWordLibraryWarningText { get; set; } = "请勿转发含违规词的内容";

        // —— 监控与审核 ——
        /// <summary>所有二维码监控：发现后踢出群聊</summary>
        public bool AllQrCodeKick { get; set; }
        /// <summary>所有二维码监控：踢出提示文案（留空不提示）</summary>
        public string AllQrCodeKickText { get; set; } = "";
        /// <summary>所有二维码监控：发现后禁言（累计达阈值后执行）</summary>
        public bool AllQrCodeMute { get; set; }
        /// <summary>所有二维码监控：禁言提示文案（留空不提示）</summary>
        public string AllQrCodeMuteText { get; set; } = "";
        /// <summary>所有二维码监控：发现后撤回</summary>
        public bool AllQrCodeRecall { get; set; } = true;
        /// <summary>监控所有二维码</summary>
        public bool AllQrCodeRecallEnabled { get; set; }
        /// <summary>所有二维码监控：撤回提示文案（留空不提示）</summary>
        public string AllQrCodeRecallText { get; set; } = "";
        /// <summary>所有二维码监控：发现后提醒</summary>
        public bool AllQrCodeRemind { get; set; } = true;
        /// <summary>所有二维码视频监控：总抽帧次数</summary>
        public int AllQrCodeVideoExtractCount { get; set; } = 5;
        /// <summary>所有二维码视频监控：抽帧间隔（秒）</summary>
        public int AllQrCodeVideoExtractIntervalSeconds { get; set; } = 5;
        /// <summary>所有二维码视频监控：抽帧方式（count / seconds）</summary>
        public string AllQrCodeVideoExtractMode { get; set; } = "count";
        /// <summary>所有二维码监控：提醒文案</summary>
        public string AllQrCodeWarningText { get; set; } = "请勿发送二维码";
        /// <summary>腾讯云音频审核 BizType</summary>
        public string AudioModBizType { get; set; } = "melrerix";
        /// <summary>腾讯云音频审核地域</summary>
        public string AudioModRegion { get; set; } = "ap-guangzhou";
        /// <summary>腾讯云音频审核 SecretId</summary>
        public string AudioModSecretId { get; set; } = "";
        /// <summary>腾讯云音频审核 SecretKey</summary>
        public string AudioModSecretKey { get; set; } = "";
        /// <summary>自定义审核模型 API Key</summary>
        public string CustomModerationApiKey { get; set; } = "";
        /// <summary>自定义审核模型 ID</summary>
        public string CustomModerationModelId { get; set; } = "";
        /// <summary>群卡片监控：发现后踢出群聊</summary>
        public bool GroupCardKick { get; set; }
        /// <summary>群卡片监控：踢出提示文案（留空不提示）</summary>
        public string GroupCardKickText { get; set; } = "";
        /// <summary>群卡片监控：发现后禁言（累计达阈值后执行）</summary>
        public bool GroupCardMute { get; set; }
        /// <summary>群卡片监控：禁言提示文案（留空不提示）</summary>
        public string GroupCardMuteText { get; set; } = "";
        /// <summary>群卡片监控：发现后撤回</summary>
        public bool GroupCardRecall { get; set; } = true;
        /// <summary>群卡片监控</summary>
        public bool GroupCardRecallEnabled { get; set; }
        /// <summary>群卡片监控：撤回提示文案（留空不提示）</summary>
        public string GroupCardRecallText { get; set; } = "";
        /// <summary>群卡片监控：发现后提醒</summary>
        public bool GroupCardRemind { get; set; } = true;
        /// <summary>群卡片监控：提醒文案</summary>
        public string GroupCardWarningText { get; set; } = "请勿发送群卡片";
        /// <summary>图片监控：发现后踢出群聊</summary>
        public bool ImageKick { get; set; }
        /// <summary>图片监控：踢出提示文案（留空不提示）</summary>
        public string ImageKickText { get; set; } = "";
        /// <summary>图片监控</summary>
        public bool ImageMonitorEnabled { get; set; }
        /// <summary>图片监控：AI 审核文本中的 URL</summary>
        public bool ImageMonitorUrlEnabled { get; set; }
        /// <summary>图片监控：发现后禁言（累计达阈值后执行）</summary>
        public bool ImageMute { get; set; }
        /// <summary>图片监控：禁言提示文案（留空不提示）</summary>
        public string ImageMuteText { get; set; } = "";
        /// <summary>图片监控：发现后撤回</summary>
        public bool ImageRecall { get; set; } = true;
        /// <summary>图片撤回阈值（违规概率达到此值则撤回）</summary>
        public float ImageRecallFactor { get; set; } = 0.6f;
        /// <summary>图片监控：撤回提示文案（留空不提示）</summary>
        public string ImageRecallText { get; set; } = "";
        /// <summary>图片监控：发现后提醒</summary>
        public bool ImageRemind { get; set; } = true;
        /// <summary>图片文字监控：发现后踢出群聊</summary>
        public bool ImageTextKick { get; set; }
        /// <summary>图片文字监控：踢出提示文案（留空不提示）</summary>
        public string ImageTextKickText { get; set; } = "";
        /// <summary>图片文字监控</summary>
        public bool ImageTextMonitorEnabled { get; set; }
        /// <summary>图片文字监控：发现后禁言（累计达阈值后执行）</summary>
        public bool ImageTextMute { get; set; }
        /// <summary>图片文字监控：禁言提示文案（留空不提示）</summary>
        public string ImageTextMuteText { get; set; } = "";
        /// <summary>图片文字监控：发现后撤回</summary>
        public bool ImageTextRecall { get; set; } = true;
        /// <summary>图片文字监控：撤回提示文案（留空不提示）</summary>
        public string ImageTextRecallText { get; set; } = "";
        /// <summary>图片文字监控：发现后提醒</summary>
        public bool ImageTextRemind { get; set; } = true;
        /// <summary>图片文字监控：提醒文案</summary>
        public string ImageTextWarningText { get; set; } = "请勿发送违规图片文字";
        /// <summary>图片监控：提醒文案</summary>
        public string ImageWarningText { get; set; } = "请勿发送违规图片";
        /// <summary>审核接口 API Key</summary>
        public string ModerationApiKey { get; set; } = "";
        /// <summary>审核接口地址（留空用文字 AI 接口地址）</summary>
        public string ModerationBaseUrl { get; set; } = "";
        /// <summary>审核服务商：openai / custom / tencent_cms</summary>
        public string ModerationProvider { get; set; } = "openai";
        /// <summary>撤回失败提示文案（所有监控共用，留空不提示）</summary>
        public string MonitorRecallFailureText { get; set; } = "消息撤回失败（{原因}），请管理员手动处理";
        /// <summary>禁言时长（分钟）</summary>
        public int MuteDurationMinutes { get; set; } = 10;
        /// <summary>触发禁言次数</summary>
        public int MuteThreshold { get; set; } = 3;
        /// <summary>OpenAI 审核 API Key</summary>
        public string OpenAiModerationApiKey { get; set; } = "";
        /// <summary>OpenAI 审核接口地址</summary>
        public string OpenAiModerationBaseUrl { get; set; } = "";
        /// <summary>OpenAI 审核备用地址</summary>
        public string OpenAiModerationExtraBaseUrls { get; set; } = "";
        /// <summary>OpenAI 审核模型</summary>
        public string OpenAiModerationModel { get; set; } = "omni-moderation-latest";
        /// <summary>群二维码监控：发现后踢出群聊</summary>
        public bool QrCodeKick { get; set; }
        /// <summary>群二维码监控：踢出提示文案（留空不提示）</summary>
        public string QrCodeKickText { get; set; } = "";
        /// <summary>群二维码监控：发现后禁言（累计达阈值后执行）</summary>
        public bool QrCodeMute { get; set; }
        /// <summary>群二维码监控：禁言提示文案（留空不提示）</summary>
        public string QrCodeMuteText { get; set; } = "";
        /// <summary>群二维码监控：发现后撤回</summary>
        public bool QrCodeRecall { get; set; } = true;
        /// <summary>群二维码监控</summary>
        public bool QrCodeRecallEnabled { get; set; }
        /// <summary>群二维码监控：撤回提示文案（留空不提示）</summary>
        public string QrCodeRecallText { get; set; } = "";
        /// <summary>群二维码监控：发现后提醒</summary>
        public bool QrCodeRemind { get; set; } = true;
        /// <summary>群二维码视频监控：总抽帧次数</summary>
        public int QrCodeVideoExtractCount { get; set; } = 5;
        /// <summary>群二维码视频监控：抽帧间隔（秒）</summary>
        public int QrCodeVideoExtractIntervalSeconds { get; set; } = 5;
        /// <summary>群二维码视频监控：抽帧方式（count / seconds）</summary>
        public string QrCodeVideoExtractMode { get; set; } = "count";
        /// <summary>群二维码监控：提醒文案</summary>
        public string QrCodeWarningText { get; set; } = "请勿发送群推广二维码";
        /// <summary>词库关键词（空格分隔，匹配后触发）</summary>
        public string RecallKeywords { get; set; } = "";
        /// <summary>腾讯云内容审核地域</summary>
        public string TencentCmsRegion { get; set; } = "ap-guangzhou";
        /// <summary>腾讯云内容审核 SecretId</summary>
        public string TencentCmsSecretId { get; set; } = "";
        /// <summary>腾讯云内容审核 SecretKey</summary>
        public string TencentCmsSecretKey { get; set; } = "";
        /// <summary>文字监控：发现后踢出群聊</summary>
        public bool TextKick { get; set; }
        /// <summary>文字监控：踢出提示文案（留空不提示）</summary>
        public string TextKickText { get; set; } = "";
        /// <summary>文字审核模型</summary>
        public string TextModerationModel { get; set; } = "glm-4v-flash";
        /// <summary>文字监控</summary>
        public bool TextMonitorEnabled { get; set; }
        /// <summary>文字监控：发现后禁言（累计达阈值后执行）</summary>
        public bool TextMute { get; set; }
        /// <summary>文字监控：禁言提示文案（留空不提示）</summary>
        public string TextMuteText { get; set; } = "";
        /// <summary>文字监控：发现后撤回</summary>
        public bool TextRecall { get; set; } = true;
        /// <summary>文字撤回阈值（违规概率达到此值则撤回）</summary>
        public float TextRecallFactor { get; set; } = 0.7f;
        /// <summary>文字监控：撤回提示文案（留空不提示）</summary>
        public string TextRecallText { get; set; } = "";
        /// <summary>文字监控：发现后提醒</summary>
        public bool TextRemind { get; set; } = true;
        /// <summary>文字监控：提醒文案</summary>
        public string TextWarningText { get; set; } = "请勿发送违规文字";
        /// <summary>旧开关：使用自定义审核模型</summary>
        public bool UseCustomModerationModelId { get; set; }
        /// <summary>旧开关：使用 OpenAI 审核（与默认审核商 openai 一致）</summary>
        public bool UseOpenAiModeration { get; set; } = true;
        /// <summary>视频监控：总抽帧次数</summary>
        public int VideoExtractCount { get; set; } = 5;
        /// <summary>视频监控：抽帧间隔（秒）</summary>
        public int VideoExtractIntervalSeconds { get; set; } = 5;
        /// <summary>视频监控：抽帧方式（count / seconds）</summary>
        public string VideoExtractMode { get; set; } = "count";
        /// <summary>视频监控：发现后踢出群聊</summary>
        public bool VideoKick { get; set; }
        /// <summary>视频监控：踢出提示文案（留空不提示）</summary>
        public string VideoKickText { get; set; } = "";
        /// <summary>视频监控</summary>
        public bool VideoMonitorEnabled { get; set; }
        /// <summary>视频监控：AI 审核文本中的 URL</summary>
        public bool VideoMonitorUrlEnabled { get; set; }
        /// <summary>视频监控：发现后禁言（累计达阈值后执行）</summary>
        public bool VideoMute { get; set; }
        /// <summary>视频监控：禁言提示文案（留空不提示）</summary>
        public string VideoMuteText { get; set; } = "";
        /// <summary>视频监控：发现后撤回</summary>
        public bool VideoRecall { get; set; } = true;
        /// <summary>视频撤回阈值（违规概率达到此值则撤回）</summary>
        public float VideoRecallFactor { get; set; } = 0.6f;
        /// <summary>视频监控：撤回提示文案（留空不提示）</summary>
        public string VideoRecallText { get; set; } = "";
        /// <summary>视频监控：发现后提醒</summary>
        public bool VideoRemind { get; set; } = true;
        /// <summary>视频监控：提醒文案</summary>
        public string VideoWarningText { get; set; } = "请勿发送违规视频";
        /// <summary>语音监控：发现后踢出群聊</summary>
        public bool VoiceKick { get; set; }
        /// <summary>语音监控：踢出提示文案（留空不提示）</summary>
        public string VoiceKickText { get; set; } = "";
        /// <summary>语音监控</summary>
        public bool VoiceMonitorEnabled { get; set; }
        /// <summary>语音监控：发现后禁言（累计达阈值后执行）</summary>
        public bool VoiceMute { get; set; }
        /// <summary>语音监控：禁言提示文案（留空不提示）</summary>
        public string VoiceMuteText { get; set; } = "";
        /// <summary>语音监控：发现后撤回</summary>
        public bool VoiceRecall { get; set; } = true;
        /// <summary>语音撤回阈值（违规概率达到此值则处理）</summary>
        public float VoiceRecallFactor { get; set; } = 0.6f;
        /// <summary>语音监控：撤回提示文案（留空不提示）</summary>
        public string VoiceRecallText { get; set; } = "";
        /// <summary>语音监控：发现后提醒</summary>
        public bool VoiceRemind { get; set; } = true;
        /// <summary>语音监控：提醒文案</summary>
        public string VoiceWarningText { get; set; } = "请勿发送违规语音";
        /// <summary>词库监控</summary>
        public bool WordLibraryEnabled { get; set; }
        /// <summary>词库监控：发现后踢出群聊</summary>
        public bool WordLibraryKick { get; set; }
        /// <summary>词库监控：踢出提示文案（留空不提示）</summary>
        public string WordLibraryKickText { get; set; } = "";
        /// <summary>词库监控：发现后禁言（累计达阈值后执行）</summary>
        public bool WordLibraryMute { get; set; }
        /// <summary>词库监控：禁言提示文案（留空不提示）</summary>
        public string WordLibraryMuteText { get; set; } = "";
        /// <summary>词库监控：发现后撤回</summary>
        public bool WordLibraryRecall { get; set; } = true;
        /// <summary>词库监控：撤回提示文案（留空不提示）</summary>
        public string WordLibraryRecallText { get; set; } = "";
        /// <summary>词库监控：发现后提醒</summary>
        public bool WordLibraryRemind { get; set; } = true;
        /// <summary>词库监控：提醒文案</summary>
        public string WordLibraryWarningText { get; set; } = "请勿发送违规词";

        // —— AI 文生图 ——
        /// <summary>【硅基流动】Base URL</summary>
        public string AIImageApiBaseUrl { get; set; } = "https://api.siliconflow.cn/v1";
        /// <summary>【硅基流动】API Key</summary>
        public string AIImageApiKey { get; set; } = "";
        /// <summary>默认张数（1~4）</summary>
        public int AIImageDefaultCount { get; set; } = 1;
        /// <summary>默认尺寸（统一 宽x高，各家自动映射档位）</summary>
        public string AIImageDefaultSize { get; set; } = "1024x1024";
        /// <summary>【Gemini】API Key</summary>
        public string AIImageGeminiApiKey { get; set; } = "";
        /// <summary>【Gemini】宽高比</summary>
        public string AIImageGeminiAspectRatio { get; set; } = "auto";
        /// <summary>【Gemini】Base URL</summary>
        public string AIImageGeminiBaseUrl { get; set; } = "https://generativelanguage.googleapis.com/v1beta";
        /// <summary>【Gemini】图像尺寸档</summary>
        public string AIImageGeminiImageSize { get; set; } = "auto";
        /// <summary>【Gemini】模型 ID</summary>
        public string AIImageGeminiModelId { get; set; } = "gemini-2.5-flash-image";
        /// <summary>分群覆盖（每行：群号|开关|尺寸|张数，留空跟随全局）</summary>
        public string AIImageGroupSettings { get; set; } = "";
        /// <summary>引导系数（仅硅基流动，越高越贴合描述词）</summary>
        public double AIImageGuidanceScale { get; set; } = 7.5;
        /// <summary>【硅基流动】模型 ID</summary>
        public string AIImageModelId { get; set; } = "Kwai-Kolors/Kolors";
        /// <summary>负面提示词（不想出现的元素，仅硅基流动支持）</summary>
        public string AIImageNegativePrompt { get; set; } = "";
        /// <summary>【OpenAI】API Key</summary>
        public string AIImageOpenaiApiKey { get; set; } = "";
        /// <summary>【OpenAI】背景</summary>
        public string AIImageOpenaiBackground { get; set; } = "auto";
        /// <summary>【OpenAI】Base URL</summary>
        public string AIImageOpenaiBaseUrl { get; set; } = "https://api.openai.com/v1";
        /// <summary>【OpenAI】模型 ID</summary>
        public string AIImageOpenaiModelId { get; set; } = "gpt-image-2.5-sunburst";
        /// <summary>【OpenAI】输出格式</summary>
        public string AIImageOpenaiOutputFormat { get; set; } = "png";
        /// <summary>【OpenAI】质量</summary>
        public string AIImageOpenaiQuality { get; set; } = "high";
        /// <summary>【OpenAI】尺寸</summary>
        public string AIImageOpenaiSize { get; set; } = "auto";
        /// <summary>润色指令（留空用内置默认）</summary>
        public string AIImagePolishPrompt { get; set; } = "";
        /// <summary>生成中状态提示</summary>
        public bool AIImageProgressHintEnabled { get; set; } = true;
        /// <summary>生成中提示文案（留空用内置默认）</summary>
        public string AIImageProgressHintText { get; set; } = "";
        /// <summary>AI 提示词润色</summary>
        public bool AIImagePromptPolishEnabled { get; set; }
        /// <summary>生图服务商</summary>
        public string AIImageProvider { get; set; } = "siliconflow";
        /// <summary>参考图（图生图）</summary>
        public bool AIImageRefEnabled { get; set; }
        /// <summary>参考图重绘强度（%，仅硅基流动）</summary>
        public int AIImageRefStrengthPercent { get; set; } = 70;
        /// <summary>文生图总开关（分群覆盖可单独开关）</summary>
        public bool AIImageReplyEnabled { get; set; }
        /// <summary>推理步数（仅硅基流动，越大越精细越慢）</summary>
        public int AIImageSteps { get; set; } = 20;
        /// <summary>风格后缀（每行一条，随机选用拼接）</summary>
        public string AIImageStyleSuffixes { get; set; } = "";
        /// <summary>硅基流动 API Key（与文生图 Key 同步）</summary>
        public string SiliconFlowApiKey { get; set; } = "";
        /// <summary>取消生图指令（留空禁用）</summary>
        public string TextToImageCancelCommand { get; set; } = "取消生图";
        /// <summary>文生图引导语（群内发送'文生图'后回复的提示文字）</summary>
        public string TextToImageGuideText { get; set; } = "请发送你要生成的图片描述词，例如：一只可爱的猫咪~";

        // —— AI 回复 / 上下文 / 记忆 / 语音 / 工具 ——
        /// <summary>文字 AI 接口地址（留空用服务默认）</summary>
        public string AIApiBaseUrl { get; set; } = "";
        /// <summary>被@时的语音策略：follow / text / voice</summary>
        public string AIAtVoicePolicy { get; set; } = "follow";
        /// <summary>上下文携带图片</summary>
        public bool AIContextIncludeImages { get; set; }
        /// <summary>上下文携带文本</summary>
        public bool AIContextIncludeText { get; set; } = true;
        /// <summary>上下文携带视频</summary>
        public bool AIContextIncludeVideos { get; set; }
        /// <summary>上下文记忆条数（按条数模式生效）</summary>
        public int AIContextMaxEntries { get; set; } = 20;
        /// <summary>记忆轮数（按轮数模式生效）</summary>
        public int AIContextMaxRounds { get; set; } = 10;
        /// <summary>上下文记忆开关</summary>
        public bool AIContextMemoryEnabled { get; set; }
        /// <summary>记忆模式</summary>
        public string AIContextMemoryMode { get; set; } = "rounds";
        /// <summary>上下文视频总抽帧次数</summary>
        public int AIContextVideoExtractCount { get; set; } = 3;
        /// <summary>上下文视频抽帧间隔（秒）</summary>
        public int AIContextVideoExtractIntervalSeconds { get; set; } = 5;
        /// <summary>上下文视频抽帧方式</summary>
        public string AIContextVideoExtractMode { get; set; } = "count";
        /// <summary>分群附加提示词（每行：群号|提示词）</summary>
        public string AIGroupExtraPrompts { get; set; } = "";
        /// <summary>AI 长期记忆开关</summary>
        public bool AIMemoryEnabled { get; set; }
        /// <summary>记忆事实前缀（留空用内置默认）</summary>
        public string AIMemoryFactPrefix { get; set; } = "";
        /// <summary>记忆标题（留空用内置默认）</summary>
        public string AIMemoryHeaderText { get; set; } = "";
        /// <summary>每多少条消息总结一次记忆</summary>
        public int AIMemorySummarizeEvery { get; set; } = 30;
        /// <summary>记忆摘要前缀（留空用内置默认）</summary>
        public string AIMemorySummaryPrefix { get; set; } = "";
        /// <summary>情绪衰减时间（分钟）</summary>
        public int AIMoodDecayMinutes { get; set; } = 30;
        /// <summary>情绪引擎开关</summary>
        public bool AIMoodEngineEnabled { get; set; }
        /// <summary>情绪模式：auto / happy / calm / sad / angry</summary>
        public string AIMoodManualMode { get; set; } = "auto";
        /// <summary>云端人设列表缓存（JSON）</summary>
        public string AIPersonaCache { get; set; } = "";
        /// <summary>人设跟随云端</summary>
        public bool AIPersonaFollowCloud { get; set; }
        /// <summary>人设防护（拒绝改人设的指令）</summary>
        public bool AIPersonaGuardEnabled { get; set; }
        /// <summary>选中的云端人设 ID</summary>
        public string AIPersonaId { get; set; } = "";
        /// <summary>主动聊天冷却（分钟）</summary>
        public int AIProactiveChatCooldownMinutes { get; set; } = 120;
        /// <summary>群内冷场时主动发起话题</summary>
        public bool AIProactiveChatEnabled { get; set; }
        /// <summary>主动聊天概率（%）</summary>
        public int AIProactiveChatProbability { get; set; } = 20;
        /// <summary>冷场判定时长（分钟）</summary>
        public int AIProactiveChatQuietMinutes { get; set; } = 30;
        /// <summary>回复时@对方的概率：未被@时（%）</summary>
        public int AIReplyAtProbOthers { get; set; } = 0;
        /// <summary>回复时@对方的概率：被@时（%）</summary>
        public int AIReplyAtProbWhenAtMentioned { get; set; } = 100;
        /// <summary>不回复的用户（每行一个 QQ 号或昵称）</summary>
        public string AIReplyBlockedUsers { get; set; } = "";
        /// <summary>AI 回复总开关</summary>
        public bool AIReplyEnabled { get; set; }
        /// <summary>过滤回复里的链接</summary>
        public bool AIReplyLinkFilterEnabled { get; set; } = true;
        /// <summary>回复含链接时的重试次数</summary>
        public int AIReplyLinkRetryCount { get; set; } = 1;
        /// <summary>回复含链接时重新生成</summary>
        public bool AIReplyLinkRetryEnabled { get; set; }
        /// <summary>被@时回复概率（%）</summary>
        public int AIReplyProbAtMentioned { get; set; } = 100;
        /// <summary>分群回复概率（每行：群号|被@概率|非@概率）</summary>
        public string AIReplyProbGroupSettings { get; set; } = "";
        /// <summary>未被@时回复概率（%）</summary>
        public int AIReplyProbNotMentioned { get; set; } = 100;
        /// <summary>免打扰时段（如 23-7 或 23:00-07:00）</summary>
        public string AIReplyQuietHours { get; set; } = "";
        /// <summary>概率平滑：连续跳过若干条后必回一次</summary>
        public bool AIReplySmoothingEnabled { get; set; }
        /// <summary>概率平滑的连续跳过条数</summary>
        public int AIReplySmoothingSkipCount { get; set; } = 5;
        /// <summary>文字回复开关</summary>
        public bool AITextReplyEnabled { get; set; } = true;
        /// <summary>工具调用模型的 API Key</summary>
        public string AIToolApiKey { get; set; } = "";
        /// <summary>工具调用模型的接口地址</summary>
        public string AIToolBaseUrl { get; set; } = "";
        /// <summary>工具调用模型（留空用文字回复模型）</summary>
        public string AIToolModel { get; set; } = "";
        /// <summary>触发联网搜索的关键词（留空用内置）</summary>
        public string AIToolSearchKeywords { get; set; } = "";
        /// <summary>时间工具</summary>
        public bool AIToolTime { get; set; }
        /// <summary>触发时间工具的关键词（留空用内置）</summary>
        public string AIToolTimeKeywords { get; set; } = "";
        /// <summary>天气工具</summary>
        public bool AIToolWeather { get; set; }
        /// <summary>自定义天气接口 Key</summary>
        public string AIToolWeatherApiKey { get; set; } = "";
        /// <summary>使用自定义天气接口</summary>
        public bool AIToolWeatherCustom { get; set; }
        /// <summary>天气接口格式：wttr / openweather / qweather</summary>
        public string AIToolWeatherFormat { get; set; } = "wttr";
        /// <summary>触发天气工具的关键词（留空用内置）</summary>
        public string AIToolWeatherKeywords { get; set; } = "";
        /// <summary>自定义天气接口地址</summary>
        public string AIToolWeatherUrl { get; set; } = "";
        /// <summary>联网搜索工具</summary>
        public bool AIToolWebSearch { get; set; }
        /// <summary>联网搜索 API Key</summary>
        public string AIToolWebSearchApiKey { get; set; } = "";
        /// <summary>联网搜索模型</summary>
        public string AIToolWebSearchModel { get; set; } = "";
        /// <summary>联网搜索接口地址</summary>
        public string AIToolWebSearchUrl { get; set; } = "";
        /// <summary>AI 工具调用总开关</summary>
        public bool AIToolsEnabled { get; set; }
        /// <summary>语音消息自动转文字</summary>
        public bool AIVoiceAsrEnabled { get; set; }
        /// <summary>最多连续语音条数（0 不限）</summary>
        public int AIVoiceMaxStreak { get; set; } = 0;
        /// <summary>语音最大字数（0 不限）</summary>
        public int AIVoiceMaxTextLength { get; set; } = 100;
        /// <summary>夜间只发文字的时段（如 23-7）</summary>
        public string AIVoiceNightHours { get; set; } = "";
        /// <summary>夜间只发文字</summary>
        public bool AIVoiceNightTextEnabled { get; set; }
        /// <summary>分群语音概率（每行：群号|概率）</summary>
        public string AIVoiceProbGroupSettings { get; set; } = "";
        /// <summary>语音回复概率（%）</summary>
        public int AIVoiceProbPercent { get; set; } = 0;
        /// <summary>语音概率智能优先</summary>
        public bool AIVoiceProbSmartPriority { get; set; }
        /// <summary>语音回复开关</summary>
        public bool AIVoiceReplyEnabled { get; set; }
        /// <summary>短消息最大字数（0 关闭短消息规则）</summary>
        public int AIVoiceShortMsgMaxLength { get; set; } = 0;
        /// <summary>短消息语音概率（%）</summary>
        public int AIVoiceShortMsgProbPercent { get; set; } = 50;
        /// <summary>允许群成员发送「清空记忆」</summary>
        public bool AmnesiaEnabled { get; set; }
        /// <summary>语音转文字模型</summary>
        public string AsrModel { get; set; } = "FunAudioLLM/SenseVoiceSmall";
        /// <summary>语速调节</summary>
        public int BridavexTTSRate { get; set; } = 0;
        /// <summary>音色</summary>
        public string BridavexTTSVoiceName { get; set; } = "zh-CN-YunxiNeural";
        /// <summary>自定义文字模型 API Key</summary>
        public string CustomModelApiKey { get; set; } = "";
        /// <summary>自定义文字模型 ID</summary>
        public string CustomModelId { get; set; } = "";
        /// <summary>朗读语音合成 WebSocket 地址（留空用微软官方地址）</summary>
        public string EdgeTtsUrl { get; set; } = "";
        /// <summary>最大回复延迟（秒）</summary>
        public int ReplyDelayMaxSec { get; set; } = 3;
        /// <summary>最小回复延迟（秒）</summary>
        public int ReplyDelayMinSec { get; set; } = 1;
        /// <summary>AI 人设提示词</summary>
        public string SystemPrompt { get; set; } = "";
        /// <summary>文字回复模型</summary>
        public string TextReplyModel { get; set; } = "glm-4v-flash";
        /// <summary>使用自定义文字模型</summary>
        public bool UseCustomModelId { get; set; }
        /// <summary>语音回复延迟上限（秒）</summary>
        public int VoiceReplyDelayMaxSec { get; set; } = 0;
        /// <summary>语音回复延迟下限（秒）</summary>
        public int VoiceReplyDelayMinSec { get; set; } = 0;
        /// <summary>智谱 AI API Key</summary>
        public string ZhipuAIApiKey { get; set; } = "";

        // —— 图库表情 ——
        /// <summary>避免重复发同一张表情</summary>
        public bool StickerAvoidRepeat { get; set; } = true;
        /// <summary>避免重复的最近张数</summary>
        public int StickerAvoidRepeatCount { get; set; } = 5;
        /// <summary>表情冷却（秒）</summary>
        public int StickerCooldownSeconds { get; set; } = 0;
        /// <summary>表情匹配调试日志</summary>
        public bool StickerDebugLog { get; set; }
        /// <summary>表情随机延迟上限（秒）</summary>
        public int StickerDelayMaxSeconds { get; set; } = 3;
        /// <summary>表情随机延迟下限（秒）</summary>
        public int StickerDelayMinSeconds { get; set; } = 1;
        /// <summary>表情包图片文件夹</summary>
        public string StickerFolder { get; set; } = "";
        /// <summary>自动学习表情</summary>
        public bool StickerLearnEnabled { get; set; }
        /// <summary>学习的表情上限</summary>
        public int StickerLearnMax { get; set; } = 200;
        /// <summary>同一表情出现多少次后学习</summary>
        public int StickerLearnThreshold { get; set; } = 3;
        /// <summary>按 AI 回复匹配表情</summary>
        public bool StickerMatchAiReply { get; set; } = true;
        /// <summary>按用户消息匹配表情</summary>
        public bool StickerMatchUserMessage { get; set; } = true;
        /// <summary>只发动图</summary>
        public bool StickerOnlyGif { get; set; }
        /// <summary>发表情概率（%）</summary>
        public int StickerProbabilityPercent { get; set; } = 100;
        /// <summary>表情随机延迟</summary>
        public bool StickerRandomDelay { get; set; }
        /// <summary>图库回复开关</summary>
        public bool StickerReplyEnabled { get; set; }

        // —— 问一问 / 精华 / 发言排行 / 整点报时 / 定时消息 / 菜单 ——
        /// <summary>自动发送日报</summary>
        public bool EssenceDailyReportEnabled { get; set; }
        /// <summary>分群关键词（每行一条：[群号|]关键词）</summary>
        public List<EssenceKeywordItem> EssenceGroupKeywords { get; set; } = new();
        /// <summary>收藏触发关键词（全局默认，多个用逗号分隔）</summary>
        public string EssenceKeywords { get; set; } = "";
        /// <summary>精华消息开关</summary>
        public bool EssenceManagerEnabled { get; set; }
        /// <summary>日报触发指令</summary>
        public string EssenceReportCommand { get; set; } = "精华日报";
        /// <summary>日报最多展示条数</summary>
        public int EssenceReportMaxCount { get; set; } = 10;
        /// <summary>日报目标群（多个用逗号分隔；留空→所有监控群）</summary>
        public string EssenceReportTargetGroups { get; set; } = "";
        /// <summary>日报发送时间（HH:mm）</summary>
        public string EssenceReportTime { get; set; } = "21:00";
        /// <summary>整点报时开关</summary>
        public bool HourlyChimeEnabled { get; set; }
        /// <summary>目标群（多个用逗号分隔；留空→所有监控群）</summary>
        public string HourlyChimeTargetGroups { get; set; } = "";
        /// <summary>报时文案（每行一条，报时图片随机选用）</summary>
        public List<string> HourlyChimeTexts { get; set; } = new() { "布谷布谷~" };
        /// <summary>菜单开关</summary>
        public bool MenuEnabled { get; set; }
        /// <summary>分群覆盖（每行一条：群号|on 或 群号|off）</summary>
        public string MenuGroupSettings { get; set; } = "";
        /// <summary>自动发送到群</summary>
        public bool MessageStatsAutoSendEnabled { get; set; }
        /// <summary>发言排行榜开关</summary>
        public bool MessageStatsEnabled { get; set; }
        /// <summary>自动发送目标群（多个用逗号分隔；留空→所有监控群）</summary>
        public string MessageStatsReportTargetGroups { get; set; } = "";
        /// <summary>自动发送时间（HH:mm）</summary>
        public string MessageStatsReportTime { get; set; } = "22:00";
        /// <summary>默认展示条数</summary>
        public int MessageStatsTopN { get; set; } = 10;
        /// <summary>触发指令</summary>
        public string MessageStatsTriggerCommand { get; set; } = "发言排行";
        /// <summary>定时消息条目（每行：HH:mm|||群号|||内容）</summary>
        public List<TimerMessageItem> TimerMessages { get; set; } = new();
        /// <summary>定时消息开关</summary>
        public bool TimerSystemEnabled { get; set; }
        /// <summary>全局目标群（多个用逗号分隔；留空→所有监控群；旧版兼容）</summary>
        public string TimerTargetGroups { get; set; } = "";
        /// <summary>定时文字内容（旧版兼容，留空即可）</summary>
        public string TimerTextContent { get; set; } = "";
        /// <summary>排行榜里没有昵称时显示的文字</summary>
        public string UnregisteredNickText { get; set; } = "（未登记昵称）";
        /// <summary>答案标签文案</summary>
        public string WenYiWenAnswerText { get; set; } = "答案";
        /// <summary>问一问开关</summary>
        public bool WenYiWenEnabled { get; set; }
        /// <summary>题库（每行一条：[群号|]问题|关键词|答案）</summary>
        public List<WenYiWenItem> WenYiWenQuestions { get; set; } = new();
        /// <summary>标题文案（回复开头的标识文字）</summary>
        public string WenYiWenTitleText { get; set; } = "Q&A问一问";

        // —— 入群 ——
        /// <summary>入群卡片开关</summary>
        public bool JoinCardEnabled { get; set; }
        /// <summary>显示加入方式</summary>
        public bool JoinCardShowJoinMethod { get; set; } = true;
        /// <summary>显示入群时间</summary>
        public bool JoinCardShowJoinTime { get; set; } = true;
        /// <summary>显示昵称</summary>
        public bool JoinCardShowNickname { get; set; } = true;
        /// <summary>显示QQ号</summary>
        public bool JoinCardShowQQ { get; set; } = true;
        /// <summary>显示分隔线</summary>
        public bool JoinCardShowSeparator { get; set; } = true;
        /// <summary>显示标题行（新成员入群资料）</summary>
        public bool JoinCardShowTitle { get; set; } = true;
        /// <summary>加群提示开关</summary>
        public bool JoinNotifyEnabled { get; set; }
        /// <summary>回答正确提示</summary>
        public string JoinQuizCorrectText { get; set; } = "回答正确，欢迎加入本群！";
        /// <summary>入群答题开关</summary>
        public bool JoinQuizEnabled { get; set; }
        /// <summary>答题期间退群提示（留空不提示）</summary>
        public string JoinQuizLeaveText { get; set; } = "";
        /// <summary>最大重试次数</summary>
        public int JoinQuizMaxAttempts { get; set; } = 3;
        /// <summary>超过最大重试次数后踢出提示</summary>
        public string JoinQuizMaxAttemptsText { get; set; } = "连续多次验证失败，已被移出群聊。";
        /// <summary>禁言时长（分钟）</summary>
        public int JoinQuizMuteDurationMinutes { get; set; } = 5;
        /// <summary>禁言中收到答案提示（高级）</summary>
        public string JoinQuizMutedHintText { get; set; } = "你还在禁言中，请等禁言结束后再回答~";
        /// <summary>答题提示语（{0} 表示超时秒数）</summary>
        public string JoinQuizPromptText { get; set; } = "欢迎入群！请回答以下验证问题，超过 {0} 秒或答错会被禁言。";
        /// <summary>题库（每行一条：[群号|]问题|答案）</summary>
        public List<JoinQuizItem> JoinQuizQuestions { get; set; } = new();
        /// <summary>剩余次数提示（{0} 表示剩余次数）</summary>
        public string JoinQuizRemainingAttemptsText { get; set; } = "（剩余 {0} 次机会，用完后将被移出群聊）";
        /// <summary>答题超时时间（秒）</summary>
        public int JoinQuizTimeoutSeconds { get; set; } = 120;
        /// <summary>答题超时提示</summary>
        public string JoinQuizTimeoutText { get; set; } = "答题超时。";
        /// <summary>答错或超时处理方式</summary>
        public string JoinQuizWrongAction { get; set; } = "mute";
        /// <summary>回答错误提示</summary>
        public string JoinQuizWrongText { get; set; } = "回答错误。";
        /// <summary>入群欢迎开关</summary>
        public bool WelcomeEnabled { get; set; }
        /// <summary>欢迎语（支持 {nickname}=昵称, {group}=群名称）</summary>
        public string WelcomeMessage { get; set; } = "欢迎 {nickname} 加入{group}！";

        // —— 表情包配文 ——
        /// <summary>表情包配文开关</summary>
        public bool MemeCaptionEnabled { get; set; }
        /// <summary>失败提示</summary>
        public string MemeCaptionErrorText { get; set; } = "配文失败了，请稍后再试~";
        /// <summary>字体名称</summary>
        public string MemeCaptionFontName { get; set; } = "Microsoft YaHei";
        /// <summary>字体大小（像素）</summary>
        public int MemeCaptionFontSize { get; set; } = 48;
        /// <summary>文字位置</summary>
        public string MemeCaptionPosition { get; set; } = "bottom";
        /// <summary>触发后引导语</summary>
        public string MemeCaptionPromptText { get; set; } = "请发送一张图片~";
        /// <summary>描边颜色（如 #000000）</summary>
        public string MemeCaptionStrokeColor { get; set; } = "#000000";
        /// <summary>描边大小（像素，0 表示不描边）</summary>
        public float MemeCaptionStrokeWidth { get; set; } = 2.0f;
        /// <summary>文字颜色（如 #FFFFFF）</summary>
        public string MemeCaptionTextColor { get; set; } = "#FFFFFF";
        /// <summary>流程超时时间（分钟）</summary>
        public int MemeCaptionTimeoutMinutes { get; set; } = 3;
        /// <summary>超时提示</summary>
        public string MemeCaptionTimeoutText { get; set; } = "等待超时，配文已取消~";
        /// <summary>触发词（群内发送该词进入配文流程）</summary>
        public string MemeCaptionTriggerWord { get; set; } = "配文";
        /// <summary>收到图片后提示输入文字</summary>
        public string MemeCaptionWaitingTextText { get; set; } = "收到图片啦，请发送要加上的文字~";

        // —— 积分与小游戏 ——
        /// <summary>存入成功文案（{amount}=积分, {total}=总额）</summary>
        public string BankDepositText { get; set; } = "已存入 {amount} 积分，小金库共 {total} 积分";
        /// <summary>存入触发词（对外可见）</summary>
        public string BankDepositTriggerWord { get; set; } = "存积分";
        /// <summary>小金库开关</summary>
        public bool BankEnabled { get; set; }
        /// <summary>没有积分可存时的文案</summary>
        public string BankNoMoneyText { get; set; } = "你没有可存入的积分~";
        /// <summary>查询触发词（对外可见）</summary>
        public string BankQueryTriggerWord { get; set; } = "小金库";
        /// <summary>金额输入错误时文案</summary>
        public string BankWithdrawInvalidText { get; set; } = "金额输入有误，例如：取积分1000";
        /// <summary>小金库余额不足文案（{amount}=积分）</summary>
        public string BankWithdrawNoMoneyText { get; set; } = "小金库余额不足 {amount} 积分~";
        /// <summary>取出成功文案（{amount}=积分, {total}=总额）</summary>
        public string BankWithdrawText { get; set; } = "已取出 {amount} 积分，小金库剩余 {total} 积分";
        /// <summary>取出触发词（对外可见，后接金额）</summary>
        public string BankWithdrawTriggerWord { get; set; } = "取积分";
        /// <summary>活跃时间阈值（分钟）</summary>
        public int ChatPointsActiveMinutes { get; set; } = 30;
        /// <summary>聊天得积分开关</summary>
        public bool ChatPointsEnabled { get; set; }
        /// <summary>奖励积分数</summary>
        public long ChatPointsReward { get; set; } = 10;
        /// <summary>发放积分提示语（{user}=用户QQ, {threshold}=阈值分钟, {reward}=积分数, {balance}=当前积分）</summary>
        public string ChatPointsRewardText { get; set; } = "";
        /// <summary>签到开关</summary>
        public bool CheckInEnabled { get; set; }
        /// <summary>触发词（对外可见，默认低风险说法）</summary>
        public string CheckInTriggerWord { get; set; } = "签到";
        /// <summary>人机对战难度</summary>
        public int GomokuAiDifficulty { get; set; } = 1;
        /// <summary>对局积分</summary>
        public long GomokuBet { get; set; } = 500;
        /// <summary>棋盘路数（5~10）</summary>
        public int GomokuBoardSize { get; set; } = 10;
        /// <summary>对战进行中提示语</summary>
        public string GomokuBusyText { get; set; } = "本群已有对局进行中，请等待结束~";
        /// <summary>平局提示语</summary>
        public string GomokuDrawText { get; set; } = "棋盘已满，平局！";
        /// <summary>五子棋开关</summary>
        public bool GomokuEnabled { get; set; }
        /// <summary>用法提示语</summary>
        public string GomokuHintText { get; set; } = "用法：发送「五子棋 @对手」开始对战；只@机器人则与机器人对战";
        /// <summary>无效坐标提示语</summary>
        public string GomokuInvalidMoveText { get; set; } = "坐标无效或该位置已有棋子~";
        /// <summary>积分不足提示语（{bet}=对局积分）</summary>
        public string GomokuNoMoneyText { get; set; } = "对局积分不足 {bet}，无法开局";
        /// <summary>未找到目标提示语</summary>
        public string GomokuNoTargetText { get; set; } = "没有找到对手，请@一位群友~";
        /// <summary>不能自己对战提示语</summary>
        public string GomokuSelfText { get; set; } = "不能和自己下棋哦~";
        /// <summary>游戏开始提示语（{black},{white},{bet},{current}）</summary>
        public string GomokuStartText { get; set; } = "五子棋开局！黑方 [CQ:at,qq={black}] vs 白方 [CQ:at,qq={white}]，对局积分 {bet}\n请 [CQ:at,qq={current}] 落子（如 H8）";
        /// <summary>非当前回合提示语（{current}=当前回合QQ）</summary>
        public string GomokuWaitTurnText { get; set; } = "还没轮到你，当前请 [CQ:at,qq={current}] 落子";
        /// <summary>获胜提示语（{winner},{loser},{bet}）</summary>
        public string GomokuWinText { get; set; } = "🎉 [CQ:at,qq={winner}] 获胜！赢得 {bet} 对局积分";
        /// <summary>每次消耗积分（0=免费，官方版强制0）</summary>
        public long GroupHandsomeCost { get; set; } = 0;
        /// <summary>今日男神开关</summary>
        public bool GroupHandsomeEnabled { get; set; }
        /// <summary>图片库文件夹</summary>
        public string GroupHandsomeImageFolder { get; set; } = "";
        /// <summary>结果提示消息</summary>
        public string GroupHandsomeMessage { get; set; } = "";
        /// <summary>积分不足文案（{cost}=消耗）</summary>
        public string GroupHandsomeNoMoneyText { get; set; } = "";
        /// <summary>成功附加文案</summary>
        public string GroupHandsomeSuccessText { get; set; } = "";
        /// <summary>触发词（对外可见，默认低风险说法）</summary>
        public string GroupHandsomeTriggerWord { get; set; } = "今日男神";
        /// <summary>每次消耗积分（0=免费，官方版强制0）</summary>
        public long GroupWifeCost { get; set; } = 0;
        /// <summary>今日缘分开关</summary>
        public bool GroupWifeEnabled { get; set; }
        /// <summary>图片库文件夹</summary>
        public string GroupWifeImageFolder { get; set; } = "";
        /// <summary>结果提示消息</summary>
        public string GroupWifeMessage { get; set; } = "";
        /// <summary>积分不足文案（{cost}=消耗）</summary>
        public string GroupWifeNoMoneyText { get; set; } = "";
        /// <summary>成功附加文案</summary>
        public string GroupWifeSuccessText { get; set; } = "";
        /// <summary>触发词（对外可见，默认低风险说法）</summary>
        public string GroupWifeTriggerWord { get; set; } = "今日缘分";
        /// <summary>疑似风控/接口异常时的兜底消息</summary>
        public string LikeMeFailText { get; set; } = "点赞暂时不可用，请稍后再试~";
        /// <summary>点赞失败时发送的提示（对方赞满/非好友受限）</summary>
        public string LikeMeLimitText { get; set; } = "点赞失败了，可能你今天的赞已经满啦~";
        /// <summary>今日已赞过时发送的提示（机器人自己记录）</summary>
        public string LikeMeReplyText { get; set; } = "今天已经赞过你啦，明天再来吧~";
        /// <summary>点赞成功后发送的庆祝消息</summary>
        public string LikeMeSuccessText { get; set; } = "已为你点赞啦~";
        /// <summary>触发词（多个用逗号或换行分隔）</summary>
        public string LikeMeTriggers { get; set; } = "赞我";
        /// <summary>积分奖品数量</summary>
        public long LotteryCoinPrize { get; set; } = 1000;
        /// <summary>每次消耗积分</summary>
        public long LotteryCost { get; set; } = 100;
        /// <summary>积分不足文案（{cost}=消耗, {balance}=当前余额）</summary>
        public string LotteryNoMoneyText { get; set; } = "积分不足 {cost}，当前余额 {balance}";
        /// <summary>未中奖时文案</summary>
        public string LotteryNoPrizeText { get; set; } = "很遗憾，没有中奖~";
        /// <summary>中奖文案（{prize}=奖品, {cost}=消耗）</summary>
        public string LotteryPrizeText { get; set; } = "恭喜获得 {prize}！（消耗 {cost} 积分）";
        /// <summary>自定义 Meting 接口地址（选「自定义 Meting 接口」时必填）</summary>
        public string MusicApiBaseUrl { get; set; } = "";
        /// <summary>Token / Cookie（需要鉴权的接口填写，一般留空）</summary>
        public string MusicApiToken { get; set; } = "";
        /// <summary>音乐接口</summary>
        public string MusicProvider { get; set; } = "czcn";
        /// <summary>目标身上没有可赢积分时的提示</summary>
        public string RobberyBrokeText { get; set; } = "对方身上没有可赢的积分~";
        /// <summary>切磋开关</summary>
        public bool RobberyEnabled { get; set; }
        /// <summary>只发送触发词时的用法提示</summary>
        public string RobberyHintText { get; set; } = "用法：@目标 切磋";
        /// <summary>消息包含触发词但没有@目标时的提示</summary>
        public string RobberyNoTargetText { get; set; } = "请@一位要切磋的群友~";
        /// <summary>@自己时文案</summary>
        public string RobberySelfText { get; set; } = "不能和自己切磋哦~";
        /// <summary>切磋胜利文案（{target}=目标, {amount}=积分）</summary>
        public string RobberySuccessText { get; set; } = "切磋胜利！从 {target} 那里赢得 {amount} 积分";
        /// <summary>触发词（对外可见，默认低风险说法）</summary>
        public string RobberyTriggerWord { get; set; } = "切磋";

        // —— 界面 ——
        /// <summary>背景亮度调节（-100~100）</summary>
        public double BackgroundBrightness { get; set; }
        /// <summary>背景图片路径</summary>
        public string BackgroundImagePath { get; set; } = "";
        /// <summary>背景色相（度）</summary>
        public double BgHue { get; set; }
        /// <summary>背景饱和度调节</summary>
        public double BgSaturation { get; set; }
        /// <summary>控件色调开关</summary>
        public bool ColorTintEnabled { get; set; }
        /// <summary>控件色相（度）</summary>
        public double ControlHue { get; set; }
        /// <summary>控件明度调节</summary>
        public double ControlLightness { get; set; }
        /// <summary>控件不透明度（0~1）</summary>
        public double ControlOpacity { get; set; } = 1.0;
        /// <summary>控件饱和度调节</summary>
        public double ControlSaturation { get; set; }
        /// <summary>启用自动切换</summary>
        public bool DarkModeAutoEnabled { get; set; }
        /// <summary>深色结束时间（HH:mm）</summary>
        public string DarkModeAutoEnd { get; set; } = "07:00";
        /// <summary>深色开始时间（HH:mm）</summary>
        public string DarkModeAutoStart { get; set; } = "22:00";
        /// <summary>当前深浅色状态（dark / light，同步到控制台）</summary>
        public string DarkModeState { get; set; } = "light";
        /// <summary>主题色：pink / blue / green / purple / orange</summary>
        public string ThemeColor { get; set; } = "pink";
        /// <summary>当前主题色（同步到控制台）</summary>
        public string ThemeColorState { get; set; } = "pink";
        /// <summary>深色模式</summary>
        public bool UiDarkMode { get; set; }

        // Trigger words as the handlers use them: a blank setting falls back to the default word.
        /// <summary>存入小金库的触发词（留空回退「存积分」）</summary>
        [JsonIgnore] public string TriggerBankDeposit => Word(BankDepositTriggerWord, "存积分");
        /// <summary>取出小金库的触发词（留空回退「取积分」）</summary>
        [JsonIgnore] public string TriggerBankWithdraw => Word(BankWithdrawTriggerWord, "取积分");
        /// <summary>查询小金库的触发词（留空回退「小金库」）</summary>
        [JsonIgnore] public string TriggerBankQuery => Word(BankQueryTriggerWord, "小金库");
        /// <summary>切磋的触发词（留空回退「切磋」）</summary>
        [JsonIgnore] public string TriggerRobbery => Word(RobberyTriggerWord, "切磋");
        /// <summary>签到的触发词（留空回退「签到」）</summary>
        [JsonIgnore] public string TriggerCheckIn => Word(CheckInTriggerWord, "签到");
        /// <summary>今日缘分的触发词（留空回退「缘分」）</summary>
        [JsonIgnore] public string TriggerGroupWife => Word(GroupWifeTriggerWord, "缘分");
        /// <summary>今日男神的触发词（留空回退「男神」）</summary>
        [JsonIgnore] public string TriggerGroupHandsome => Word(GroupHandsomeTriggerWord, "男神");
        /// <summary>精华日报的触发指令（留空回退「精华日报」）</summary>
        [JsonIgnore] public string TriggerEssenceReport => Word(EssenceReportCommand, "精华日报");
        /// <summary>发言排行的触发指令（留空回退「发言排行」）</summary>
        [JsonIgnore] public string TriggerMessageStats => Word(MessageStatsTriggerCommand, "发言排行");
        /// <summary>账号服务器地址（去掉末尾「/」；留空回退默认地址），ApiService 与 PersonaService 共用</summary>
        [JsonIgnore] public string AccountApiBase => Word(AccountApiBaseUrl, DefaultAccountApiBaseUrl).TrimEnd('/');

        /// <summary>
        /// Whitespace-only counts as unset; a configured word is trimmed, which matters because the
        /// dispatcher compares it against the trimmed message. The fallback is not always the
        /// property's initial value: a blank GroupWifeTriggerWord gives 缘分 although the property
        /// starts as 今日缘分, and the same holds for GroupHandsomeTriggerWord.
        /// </summary>
        private static string Word(string? configured, string fallback) =>
            string.IsNullOrWhiteSpace(configured) ? fallback : configured.Trim();

        #endregion

        #region 读写

        /// <summary>读取配置；文件缺失或损坏时返回默认配置（损坏文件另存为 .corrupt-时间戳）。</summary>
        public static AppConfig Load()
        {
            // Read once so the existence check, the read and the corrupt-copy all use the same
            // path.
            var path = ConfigPath;
            AppConfig? cfg = null;
            // A missing file goes straight to defaults; the DeviceId step below then writes a new
            // file, because a fresh AppConfig always has a blank DeviceId, so the first run
            // creates config.json.
            if (File.Exists(path))
            {
                try
                {
                    // ReadSettings makes saved lists replace the defaults instead of being
                    // appended to them (a saved HourlyChimeTexts of ["a"] stays ["a"] rather than
                    // the default entry plus "a"), treats nulls as absent so the property default
                    // stays, and ignores keys with no matching property. Read errors as well as
                    // parse errors land in the catch below. An empty file or a file holding just
                    // null deserializes to null, which the fallback below handles.
                    cfg = JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(path), ReadSettings);
                }
                catch
                {
                    // Keep the broken file so a later Save does not silently destroy what the user had.
                    try { File.Copy(path, path + ".corrupt-" + DateTime.Now.ToString("yyyyMMddHHmmss"), true); } catch { }
                }
            }
            // Null here after a missing file, a failed read or parse, or JSON that deserialized to
            // null; all of these continue with a fresh default config.
            cfg ??= new AppConfig();
            // Cloud sync identifies this machine by DeviceId; nothing else creates one.
            if (string.IsNullOrWhiteSpace(cfg.DeviceId))
            {
                // Thirty-two hex digits without dashes ("N" format). After a corrupt read this
                // path runs as well, so the broken file is overwritten with defaults right away
                // and the timestamped .corrupt copy is then what holds the old content.
                cfg.DeviceId = Guid.NewGuid().ToString("N");
                // Written with WriteFile rather than Save, so loading never raises LocalSaved. A
                // failed write is ignored: the ID lives in memory and reaches disk with the next
                // successful Save, and if none happens the next start generates a different ID.
                try { cfg.WriteFile(); } catch { }
            }
            return cfg;
        }

        /// <summary>保存到磁盘并触发 LocalSaved。</summary>
        public void Save()
        {
            // Disk write first; if it throws, the exception reaches the caller and LocalSaved is
            // not raised, so listeners only hear about saves that reached the file.
            WriteFile();
            // Raised after the lock is released, synchronously on the calling thread, so every
            // handler has run before Save returns.
            LocalSaved?.Invoke();
        }

        private void WriteFile()
        {
            var path = ConfigPath;
            string json;
            // The lock covers both serialization and the swap, so two saves never interleave their
            // temp files onto config.json and the file always ends up holding one complete
            // snapshot.
            lock (_saveLock)
            {
                // Serializes every public property except the JsonIgnore ones, so the Trigger* and
                // AccountApiBase computed values never reach the file. Nulls are written out as
                // null, and Load reads them back as "keep the default".
                json = JsonConvert.SerializeObject(this, Formatting.Indented);
                // Creates the MelreRix folder on the first save; does nothing when it already
                // exists.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Write to a temp file first, so a crash mid-write leaves the old complete file.
                var tempPath = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
                try
                {
                    // The temp file sits beside the target, so the Replace or Move that follows
                    // stays on one volume. Its name carries a random 8-hex suffix (for example
                    // config.json.1a2b3c4d.tmp), so concurrent writers do not share a temp file.
                    File.WriteAllText(tempPath, json);
                    // File.Replace needs an existing destination, hence the Move on the very first
                    // save. The null backup argument keeps no copy of the previous file.
                    if (File.Exists(path))
                        File.Replace(tempPath, path, null);
                    else
                        File.Move(tempPath, path);
                }
                finally
                {
                    // The temp file only still exists when the write or the swap threw; after a
                    // successful Replace or Move it is gone. Cleanup errors are swallowed so that
                    // the original exception, if any, is the one that propagates.
                    try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                }
            }
        }

        #endregion

        #region 导出 / 导入 / 云同步

        // Machine identity and sync bookkeeping: never taken from a backup file or the cloud.
        private static readonly string[] MachineLocalProps = { nameof(DeviceId), nameof(CloudRevision) };

        // Login state and the addresses this machine talks to: not pushed to or taken from the cloud.
        private static readonly string[] NotSyncedProps =
        {
            nameof(DeviceId), nameof(CloudRevision), nameof(UserToken), nameof(Username),
            nameof(AccountApiBaseUrl), nameof(QQOfficialTokenUrl), nameof(QQOfficialApiBaseUrl), nameof(EdgeTtsUrl),
        };

        /// <summary>
        /// Defines what counts as a setting: public instance properties with a getter and a setter,
        /// no indexer parameters and no JsonIgnore. The computed Trigger* and AccountApiBase
        /// properties are left out by both rules. Export, import, cloud merge and reset all walk
        /// this same list, so a new property with a public setter automatically takes part in all
        /// four.
        /// </summary>
        private static IEnumerable<PropertyInfo> SettingProps() =>
            typeof(AppConfig).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0
                            && p.GetCustomAttribute<JsonIgnoreAttribute>() == null);

        private JObject Snapshot(IEnumerable<string> skip)
        {
            // Serializes the whole config with Newtonsoft's default serializer: JsonIgnore
            // properties are absent, and every setting appears under its C# property name, which
            // is the name ApplyJson later looks up.
            var all = JObject.FromObject(this);
            // Removing a name that is not present just returns false, so the skip lists can name
            // properties without checking for them.
            foreach (var name in skip) all.Remove(name);
            return all;
        }

        /// <summary>导出全部设置（含账号凭据与 API Key；不含设备 ID 与云端修订号）。</summary>
        public JObject ExportToJson() => Snapshot(MachineLocalProps);

        /// <summary>导入导出文件：应用文件里能识别的设置并保存，返回应用的项数。设备 ID 与修订号保持本机值。</summary>
        public int ApplyExportJson(JObject root)
        {
            // With countOnlyChanges false, every recognised, non-null, well-formed value in the
            // file is assigned and counted even when it equals the current value. For example, a
            // file with 300 settings of which 5 differ returns 300. Only DeviceId and
            // CloudRevision are skipped, so a token and account stored in the file replace the
            // local login, unlike a cloud merge.
            int applied = ApplyJson(root, MachineLocalProps, countOnlyChanges: false);
            // Saved unconditionally, which also raises LocalSaved.
            Save();
            return applied;
        }

        /// <summary>云端同步用的配置快照（不含登录态、设备 ID、修订号和本机服务地址）。</summary>
        public JObject ToSyncableSnapshot() => Snapshot(NotSyncedProps);

        /// <summary>合并云端配置：本机登录态、设备 ID、修订号与服务地址不变；保存并返回实际改动的项数。</summary>
        public int ApplyRemoteJson(JObject remote)
        {
            // Skips NotSyncedProps, so the local login, DeviceId, CloudRevision and service
            // addresses survive even when the remote snapshot contains them. Only values that
            // differ from the current ones are assigned and counted.
            int changed = ApplyJson(remote, NotSyncedProps, countOnlyChanges: true);
            // Saved even without changes: the caller has just stored the server's revision.
            Save();
            // RemoteConfigApplied fires only when something actually changed, while the LocalSaved
            // raised by Save above fires either way.
            if (changed > 0) RemoteConfigApplied?.Invoke();
            return changed;
        }

        private int ApplyJson(JObject source, IEnumerable<string> skip, bool countOnlyChanges)
        {
            // A null source applies nothing and returns 0; both callers still save afterwards.
            if (source == null) return 0;
            // Ordinal comparison: a skipped name must match the property name exactly, case
            // included.
            var skipSet = new HashSet<string>(skip, StringComparer.Ordinal);
            // Built from ReadSettings, so incoming values convert the same way Load converts the
            // file: nulls are ignored and unknown members inside nested items are skipped.
            var serializer = JsonSerializer.Create(ReadSettings);
            int count = 0;
            // Walks this class's settings rather than the source's keys, so extra keys in the
            // source are ignored and a setting missing from the source keeps its current value.
            foreach (var p in SettingProps())
            {
                if (skipSet.Contains(p.Name)) continue;
                // The JObject indexer looks names up case-sensitively, so a key spelled with
                // different casing counts as absent.
                var token = source[p.Name];
                // An explicit null counts the same as a missing key, so neither a backup file nor
                // the cloud can set a setting to null.
                if (token == null || token.Type == JTokenType.Null) continue;
                object? value;
                // A value of the wrong shape is skipped alone; the rest of the file still applies.
                try { value = token.ToObject(p.PropertyType, serializer); }
                catch { continue; }
                // In merge mode the value is compared before it is assigned, so the count reports
                // real changes only.
                if (countOnlyChanges)
                {
                    // Both sides are turned into JTokens and compared structurally with
                    // DeepEquals, which works for lists, dictionaries and item objects where
                    // reference equality would always differ. A null current value is compared as
                    // an empty string. For example, a current MonitoredGroups ["a"] and an
                    // incoming ["a"] are equal and skipped; an incoming ["a","b"] is assigned and
                    // counted.
                    var before = JToken.FromObject(p.GetValue(this) ?? "");
                    if (JToken.DeepEquals(before, JToken.FromObject(value ?? ""))) continue;
                }
                // Assigns the freshly converted object, so an incoming list replaces the current
                // list object instead of being merged into it.
                p.SetValue(this, value);
                count++;
            }
            return count;
        }

        /// <summary>恢复全部默认值，只保留账号登录态（账号、Token、设备 ID）与云端修订号。</summary>
        public void ResetToDefaultsPreservingCredentials()
        {
            // Kept values: login account, token, DeviceId and CloudRevision. Unlike
            // NotSyncedProps, the service addresses (AccountApiBaseUrl, the official bot token and
            // API URLs, EdgeTtsUrl) are reset to their defaults as well.
            var keep = new[] { nameof(Username), nameof(UserToken), nameof(DeviceId), nameof(CloudRevision) };
            // A fresh instance supplies the initializer defaults; its blank DeviceId does not
            // matter because DeviceId is kept from this instance.
            var defaults = new AppConfig();
            foreach (var p in SettingProps())
            {
                if (keep.Contains(p.Name)) continue;
                // Takes the default instance's objects directly; that instance is thrown away, so
                // no list ends up shared with another config. Nothing is saved and no event is
                // raised here.
                p.SetValue(this, p.GetValue(defaults));
            }
        }

        #endregion

        #region 群 ID：QQ 群号 / 备注 / 群 openid

        /// <summary>
        /// Whole-string test for a group openid: exactly 32 hex characters, either case.
        /// </summary>
        private static readonly Regex OpenIdRegex = new(@"^[0-9A-Fa-f]{32}$", RegexOptions.Compiled);
        /// <summary>
        /// Finds the same 32-hex form inside longer text. The lookarounds reject 32 characters
        /// taken from a longer hex run, so a 40-hex string is left untouched instead of being
        /// partly replaced.
        /// </summary>
        private static readonly Regex OpenIdInTextRegex = new(@"(?<![0-9A-Fa-f])[0-9A-Fa-f]{32}(?![0-9A-Fa-f])", RegexOptions.Compiled);
        /// <summary>
        /// Whole-string test for a QQ group number of 5 to 12 digits.
        /// </summary>
        private static readonly Regex QqGroupNumberRegex = new(@"^\d{5,12}$", RegexOptions.Compiled);
        /// <summary>
        /// Older "number/remark" alias with an ASCII or full-width slash; group 1 is the number, so
        /// 123456/闲聊 yields 123456.
        /// </summary>
        private static readonly Regex NumberAliasRegex = new(@"^(\d{5,12})[/／](.*)$", RegexOptions.Compiled);

        /// <summary>群 openid（官方通道的群 ID）：恰好 32 位十六进制。</summary>
        public static bool LooksLikeGroupOpenId(string? s) => !string.IsNullOrEmpty(s) && OpenIdRegex.IsMatch(s.Trim());

        /// <summary>QQ 群号：5~12 位数字。</summary>
        public static bool LooksLikeQqGroupNumber(string? s) => !string.IsNullOrEmpty(s) && QqGroupNumberRegex.IsMatch(s.Trim());

        /// <summary>规范化用户填写的群标识：去空白、全角数字转半角，旧的「群号/备注」别名只取群号。</summary>
        public static string NormalizeGroupId(string? s)
        {
            // Blank or null becomes empty, which the callers in this class treat as "no group".
            if (string.IsNullOrWhiteSpace(s)) return "";
            // Full-width digits ０ to ９ are shifted to 0 to 9 by their code-point offset; every
            // other character, full-width letters included, is kept. For example １２３４５６ becomes
            // 123456.
            var t = new string(s.Trim().Select(c => c >= '０' && c <= '９' ? (char)(c - '０' + '0') : c).ToArray());
            // Only a 5 to 12 digit prefix followed by a slash is cut down to the number; 12/abc or
            // abc/def come back unchanged.
            var m = NumberAliasRegex.Match(t);
            return m.Success ? m.Groups[1].Value : t;
        }

        /// <summary>分群设置行（「群号|…」）里的群标识；没有分隔符时整行即群标识。</summary>
        public static string GetGroupSettingId(string? line)
        {
            if (string.IsNullOrWhiteSpace(line)) return "";
            // The first ASCII or full-width bar ends the id: "１２３４５６｜on" yields 123456, and a line
            // with no bar is normalised as a whole.
            int sep = line.IndexOfAny(new[] { '|', '｜' });
            return NormalizeGroupId(sep >= 0 ? line[..sep] : line);
        }

        /// <summary>群备注（群选择器里起的名字，存在 CachedGroupList 的「openid|备注」行里）。</summary>
        private Dictionary<string, string> GroupAliases()
        {
            // Keys compare without case, so an openid is found whether it was stored or asked for
            // in upper or lower case.
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Rebuilt from CachedGroupList on every call; splitting on both CR and LF handles
            // Windows line endings and drops blank lines.
            foreach (var raw in (CachedGroupList ?? "").Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Only the first bar separates, so a remark may itself contain "|": "<openid>|A|B"
                // gives the remark "A|B".
                int sep = raw.IndexOf('|');
                // A bar at position 0 means an empty id and -1 means no bar; both kinds of line
                // are skipped.
                if (sep <= 0) continue;
                var id = raw[..sep].Trim();
                var name = raw[(sep + 1)..].Trim();
                // Lines whose id is not a 32-hex openid, or whose remark is blank, are dropped;
                // when an openid appears twice, the later line's remark wins.
                if (LooksLikeGroupOpenId(id) && name.Length > 0) dict[id] = name;
            }
            return dict;
        }

        /// <summary>这个 QQ 群号是否已配对到某个群 openid。</summary>
        public bool IsMappedGroupNumber(string? number)
        {
            var n = NormalizeGroupId(number);
            // A linear scan over the pairing values; the input is normalised first, so １２３４５ finds
            // a pairing stored as 12345. A null map counts as no pairing.
            return n.Length > 0 && (GroupNumberMap?.Values.Any(v => v == n) ?? false);
        }

        /// <summary>取群 openid 已配对的 QQ 群号。</summary>
        public bool TryGetPairedNumber(string? groupOpenId, out string number)
        {
            // Set before any return, so the out value is empty on every failure path.
            number = "";
            if (string.IsNullOrWhiteSpace(groupOpenId) || GroupNumberMap == null) return false;
            // Searched without case because the dictionary itself compares keys ordinally; this
            // lets a lower-case openid find a pairing stored in upper case.
            var key = GroupNumberMap.Keys.FirstOrDefault(k => string.Equals(k, groupOpenId.Trim(), StringComparison.OrdinalIgnoreCase));
            // A pairing stored with an empty number counts as unpaired.
            if (key == null || string.IsNullOrEmpty(GroupNumberMap[key])) return false;
            number = GroupNumberMap[key];
            return true;
        }

        /// <summary>给群 openid 配对 QQ 群号；空串清除配对。一个群号只属于一个群，旧的配对随之解除。</summary>
        public void SetGroupNumber(string groupOpenId, string? number)
        {
            if (string.IsNullOrWhiteSpace(groupOpenId)) return;
            // Recreated if something set the map to null, so the removals below always have a map
            // to work on.
            GroupNumberMap ??= new Dictionary<string, string>();
            var id = groupOpenId.Trim();
            // Removes every key that differs from the openid only by case, so the map never holds
            // two spellings of one group. ToList copies the keys first because a dictionary cannot
            // be changed while it is being enumerated.
            foreach (var k in GroupNumberMap.Keys.Where(k => string.Equals(k, id, StringComparison.OrdinalIgnoreCase)).ToList())
                GroupNumberMap.Remove(k);
            var n = NormalizeGroupId(number);
            // An empty number after normalising leaves the group unpaired, which is how a pairing
            // is cleared.
            if (n.Length == 0) return;
            // Unpairs any other group that already holds this number, keeping numbers unique so
            // ResolveGroupId's lookup has a single answer. For example, with A paired to 12345,
            // setting B to 12345 removes A's entry and adds B's.
            foreach (var k in GroupNumberMap.Where(kv => kv.Value == n).Select(kv => kv.Key).ToList())
                GroupNumberMap.Remove(k);
            // Stored under the trimmed openid as given, keeping its case; the number is stored
            // normalised.
            GroupNumberMap[id] = n;
        }

        /// <summary>群备注；没有时返回 null。</summary>
        public string? TryGetGroupAlias(string? groupOpenId)
        {
            if (string.IsNullOrWhiteSpace(groupOpenId)) return null;
            // CachedGroupList is parsed anew on each call, and the lookup ignores case.
            return GroupAliases().TryGetValue(groupOpenId.Trim(), out var name) ? name : null;
        }

        /// <summary>
        /// 把设置里填的群标识（openid / 已配对的 QQ 群号 / 群备注）解析成群 openid；解析不了时原样返回。
        /// 给了 validOpenIds 时只解析到其中的群（不把号码或备注映射到已失效的群）。
        /// </summary>
        public string ResolveGroupId(string? configured, IEnumerable<string>? validOpenIds = null)
        {
            // The trimmed text is kept apart because remark matching needs it as typed;
            // normalising would cut an old "number/remark" alias down to the number.
            var raw = (configured ?? "").Trim();
            var id = NormalizeGroupId(raw);
            // Empty input and anything already shaped like an openid come back as they are,
            // without checking validOpenIds or whether such a group exists.
            if (id.Length == 0 || LooksLikeGroupOpenId(id)) return id;
            // A null validOpenIds accepts any mapped openid; otherwise a candidate must appear in
            // the given set, compared without case.
            var valid = validOpenIds == null ? null : new HashSet<string>(validOpenIds, StringComparer.OrdinalIgnoreCase);
            bool Usable(string openId) => valid == null || valid.Contains(openId);
            // Input of 5 to 12 digits is always treated as a group number and never as a remark,
            // so a remark made only of digits cannot be resolved by name.
            if (LooksLikeQqGroupNumber(id))
            {
                // Finds the openid paired with this number; SetGroupNumber keeps numbers unique,
                // so at most one key matches.
                var hit = GroupNumberMap?.FirstOrDefault(kv => kv.Value == id).Key;
                // An unpaired number, or one paired to an openid outside validOpenIds, comes back
                // as the bare number.
                return hit != null && Usable(hit) ? hit : id;
            }
            // Remarks are compared exactly with the trimmed text as typed (case and full-width
            // characters included), and only groups that pass validOpenIds are candidates. For
            // example, a remark 闲聊 held by a single group resolves to that group's openid.
            var byAlias = GroupAliases().Where(kv => kv.Value == raw && Usable(kv.Key)).Select(kv => kv.Key).ToList();
            // Two groups with the same remark are ambiguous, so neither is picked.
            return byAlias.Count == 1 ? byAlias[0] : raw;
        }

        /// <summary>设置里填的群标识是否指向这个群（openid 不分大小写；QQ 群号走配对；备注走群选择器里的备注）。</summary>
        public bool GroupMatches(string? configured, string? groupId)
        {
            // A blank value on either side never matches.
            if (string.IsNullOrWhiteSpace(configured) || string.IsNullOrWhiteSpace(groupId)) return false;
            var target = groupId.Trim();
            // Direct comparison first, ignoring case after normalising both sides: １２３４５ matches a
            // group id 12345, and an openid matches in either case.
            if (string.Equals(NormalizeGroupId(configured), NormalizeGroupId(target), StringComparison.OrdinalIgnoreCase)) return true;
            // Otherwise the configured value is resolved to an openid through a number pairing or
            // a unique remark and compared with the group id. No validOpenIds is passed, so any
            // pairing or remark on record counts.
            return string.Equals(ResolveGroupId(configured), target, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 群是否在监控白名单里。条目可以是已配对的 QQ 群号或 32 位群 openid；白名单为空或没有任何可识别的条目时
        /// 监控全部群，后一种情况 whitelistIgnored 为 true（供调用方提醒）。
        /// </summary>
        public bool IsGroupMonitored(string groupId, out bool whitelistIgnored)
        {
            // A null list behaves like an empty one: every group is monitored.
            var list = MonitoredGroups ?? new List<string>();
            // The whitelist counts as ignored when it has entries but none is an openid or a
            // paired number, for example only remarks or unpaired numbers; then every group is
            // monitored rather than none. A list that mixes a remark with an openid is honoured,
            // and the remark still matches its group through GroupMatches.
            whitelistIgnored = list.Count > 0 && !list.Any(g => LooksLikeGroupOpenId(g) || IsMappedGroupNumber(g));
            // For example, with the list ["12345"] paired to openid X, a message from X is
            // monitored and one from another group is not.
            return list.Count == 0 || whitelistIgnored || list.Any(g => GroupMatches(g, groupId));
        }

        /// <summary>把文本里的群 openid 换成群备注（没有备注时换成已配对的群号），用于日志显示与上传。</summary>
        public string ReplaceGroupIdsWithAlias(string? text)
        {
            // Called for every log entry: the group list is parsed only when the text holds an openid.
            if (string.IsNullOrEmpty(text) || !OpenIdInTextRegex.IsMatch(text)) return text ?? "";
            // Parsed once per call and reused for every openid found in the text.
            var aliases = GroupAliases();
            // Only standalone 32-hex runs are replaced; the surrounding text is kept as it is.
            return OpenIdInTextRegex.Replace(text, m =>
            {
                // A remark takes precedence over the paired number; an openid with neither stays
                // as it was.
                if (aliases.TryGetValue(m.Value, out var alias)) return alias;
                return TryGetPairedNumber(m.Value, out var n) ? n : m.Value;
            });
        }

        #endregion

        #region 分群概率 / 时段 / 其他规则

        /// <summary>分群设置里第一条指向该群的行，拆成「|」分隔的字段（不含群标识）。</summary>
        private string[]? FindGroupLine(string? settings, string? groupId, Func<string[], bool> valid)
        {
            // Null when the settings or the group id are blank, which the callers read as "use the
            // global value".
            if (string.IsNullOrWhiteSpace(settings) || string.IsNullOrWhiteSpace(groupId)) return null;
            // Lines are tried in order and the first valid line for the group wins; later lines
            // for the same group are never read.
            foreach (var raw in settings.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Splits on every ASCII or full-width bar and trims each piece, so "123456 | 50 ｜
                // 20" gives three clean fields.
                var parts = raw.Split(new[] { '|', '｜' }).Select(p => p.Trim()).ToArray();
                // A line needs a group part plus at least one field; the group part goes through
                // GroupMatches, so it may be an openid, a paired number or a remark.
                if (parts.Length < 2 || !GroupMatches(parts[0], groupId)) continue;
                // The fields exclude the group part: "123456|80|20" yields ["80", "20"].
                var fields = parts.Skip(1).ToArray();
                // A malformed line is passed over, so a typo falls back to the next line or the global value.
                if (valid(fields)) return fields;
            }
            return null;
        }

        private static bool TryPercent(string s, out int v)
        {
            // A trailing % or ％ is stripped first. Integer style under the invariant culture
            // allows surrounding spaces and a sign but no decimals or thousands separators, so
            // "50.5" and "1,000" fail.
            var ok = int.TryParse(s.TrimEnd('%', '％'), NumberStyles.Integer, CultureInfo.InvariantCulture, out v);
            // The clamp runs even on failure, when v is 0. For example, "150%" parses and becomes
            // 100, and "-5" becomes 0 while still reporting success.
            v = Math.Clamp(v, 0, 100);
            return ok;
        }

        /// <summary>该群的 AI 回复概率（被@，未被@）：分群行「群号|被@概率|非@概率」，否则取全局。</summary>
        public (int at, int unat) GetAIReplyProb(string? groupId)
        {
            // A line counts only when both of its first two fields are valid percentages, so
            // "123456|80" is passed over and a later line or the global values apply.
            var f = FindGroupLine(AIReplyProbGroupSettings, groupId, x => x.Length >= 2 && TryPercent(x[0], out _) && TryPercent(x[1], out _));
            // The fields are parsed again to get the clamped numbers; the validity check above
            // guarantees that this succeeds.
            if (f != null && TryPercent(f[0], out var at) && TryPercent(f[1], out var unat)) return (at, unat);
            // The global values are clamped as well, so a stored 150 acts as 100.
            return (Math.Clamp(AIReplyProbAtMentioned, 0, 100), Math.Clamp(AIReplyProbNotMentioned, 0, 100));
        }

        /// <summary>该群的语音回复概率：分群行「群号|概率」，否则取全局。</summary>
        public int GetVoiceReplyProb(string? groupId)
        {
            // One percentage field is enough and extra fields are ignored: "123456|30%|x" gives
            // 30.
            var f = FindGroupLine(AIVoiceProbGroupSettings, groupId, x => x.Length >= 1 && TryPercent(x[0], out _));
            if (f != null && TryPercent(f[0], out var p)) return p;
            // The global value is clamped to 0 to 100 like the per-group value.
            return Math.Clamp(AIVoiceProbPercent, 0, 100);
        }

        /// <summary>文生图分群覆盖「群号|开关|尺寸|张数」：该群是否允许文生图，以及是否来自分群行。</summary>
        public (bool enabled, bool overridden) GetAIImageGroupOverride(string? groupId)
        {
            // Only lines whose first field is exactly "1" or "0" count; "on" or a blank switch
            // field makes a line invalid here, so the next line or the global switch decides.
            var f = FindGroupLine(AIImageGroupSettings, groupId, x => x.Length >= 1 && (x[0] == "1" || x[0] == "0"));
            // The second value is true whenever a group line decided, whether that line enables or
            // disables the feature.
            return f != null ? (f[0] == "1", true) : (AIImageReplyEnabled, false);
        }

        /// <summary>该群文生图的默认尺寸与张数（分群覆盖里留空的项跟随全局）。</summary>
        public (string size, int count) GetAIImageDefaults(string? groupId)
        {
            // The global size falls back to 1024x1024 when blank; it is not otherwise checked.
            var size = string.IsNullOrWhiteSpace(AIImageDefaultSize) ? "1024x1024" : AIImageDefaultSize.Trim();
            // The global count is clamped to 1 to 4, so a stored 0 becomes 1.
            var count = Math.Clamp(AIImageDefaultCount, 1, 4);
            // Any line for the group is accepted here, unlike in GetAIImageGroupOverride, so when
            // a group's first line has an unrecognised switch this method can read a different
            // line from the override check.
            var f = FindGroupLine(AIImageGroupSettings, groupId, _ => true);
            if (f != null)
            {
                // The size must be digits, an x, X or ×, then digits, and is normalised to a
                // lower-case x: "123456|1|768×1024|2" gives 768x1024, while "123456|1||2" keeps
                // the global size.
                if (f.Length >= 2 && Regex.IsMatch(f[1], @"^\d+[xX×]\d+$")) size = f[1].Replace('X', 'x').Replace('×', 'x');
                // The count must parse and be positive and is then clamped: "9" becomes 4, while
                // "0" or text keeps the global count.
                if (f.Length >= 3 && int.TryParse(f[2], out var c) && c > 0) count = Math.Clamp(c, 1, 4);
            }
            return (size, count);
        }

        /// <summary>
        /// 时段是否包含 t：「23-7」或「23:00-07:30」，多个用逗号分隔；开始晚于结束即跨零点，开始=结束视为无效。
        /// </summary>
        private static bool InTimeRanges(string? ranges, DateTime t)
        {
            // No configured ranges means the time is never inside.
            if (string.IsNullOrWhiteSpace(ranges)) return false;
            // Only the time of day is used; the date is ignored.
            var now = t.TimeOfDay;
            // Ranges are separated by ASCII or full-width commas or semicolons; t inside any one
            // of them is enough.
            foreach (var part in ranges.Split(new[] { ',', '，', ';', '；' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // A hyphen, tildes and several dash forms all separate the two ends; empty pieces
                // are dropped, so "23-" has one end and is skipped.
                var ends = part.Split(new[] { '-', '~', '～', '－', '—' }, StringSplitOptions.RemoveEmptyEntries);
                // A part that does not give exactly two parseable clock values is ignored rather
                // than treated as an error: "23-7" gives 23:00 and 07:00, while "23-7-8" has three
                // ends and is skipped.
                if (ends.Length != 2 || !TryParseClock(ends[0], out var start) || !TryParseClock(ends[1], out var end)) continue;
                // For example, "23-7" at 01:30: start is later than end, so t >= 23:00 fails but t
                // < 07:00 holds, and the time is inside.
                if (InWindow(now, start, end)) return true;
            }
            return false;
        }

        /// <summary>
        /// 时刻 t 是否在 [start, end) 内：开始=结束视为无时段；开始早于结束为当天时段（08:00-18:00 不含 18:00），
        /// 否则跨零点（22:00-06:00 含 23:30 与 05:59，不含 06:00）。
        /// </summary>
        public static bool InWindow(TimeSpan t, TimeSpan start, TimeSpan end) =>
            start != end && (start < end ? t >= start && t < end : t >= start || t < end);

        private static bool TryParseClock(string s, out TimeSpan v)
        {
            // A full-width colon is accepted as well as the ASCII one.
            s = s.Trim().Replace('：', ':');
            v = default;
            // A bare hour from 0 to 24; 24 wraps to 0, so "22-24" means from 22:00 until midnight.
            // "7" gives 07:00.
            if (int.TryParse(s, out var h)) { if (h < 0 || h > 24) return false; v = TimeSpan.FromHours(h % 24); return true; }
            // Otherwise h:mm or hh:mm: "7:30" and "07:30" parse, while "7.30" and "07:30:00" do
            // not.
            return TimeSpan.TryParseExact(s, new[] { @"h\:mm", @"hh\:mm" }, CultureInfo.InvariantCulture, out v) && v < TimeSpan.FromDays(1);
        }

        /// <summary>当前是否在 AI 回复免打扰时段（AIReplyQuietHours）。</summary>
        public bool IsInAIReplyQuietHours(DateTime t) => InTimeRanges(AIReplyQuietHours, t);

        /// <summary>当前是否在语音夜间时段（AIVoiceNightHours）。</summary>
        public bool IsInVoiceNightHours(DateTime t) => InTimeRanges(AIVoiceNightHours, t);

        /// <summary>发送语音回复前的随机延迟（VoiceReplyDelayMinSec~VoiceReplyDelayMaxSec 秒）。</summary>
        public Task ApplyVoiceReplyDelayAsync() => RandomDelayAsync(VoiceReplyDelayMinSec, VoiceReplyDelayMaxSec);

        /// <summary>发送 AI 文字回复前的随机延迟（ReplyDelayMinSec~ReplyDelayMaxSec 秒），模拟打字节奏。</summary>
        public Task ApplyReplyDelayAsync() => RandomDelayAsync(ReplyDelayMinSec, ReplyDelayMaxSec);

        /// <summary>在 min~max 秒之间随机取整数秒等待；max 不大于 0 时不等待。</summary>
        private static Task RandomDelayAsync(int minSec, int maxSec)
        {
            // A negative minimum counts as 0.
            int min = Math.Max(0, minSec);
            // The maximum is raised to at least the minimum, so reversed settings such as min 5
            // and max 2 always wait exactly 5 seconds.
            int max = Math.Max(min, maxSec);
            // When both bounds are 0 or below, no delay is scheduled at all.
            if (max <= 0) return Task.CompletedTask;
            // The upper bound of Next is exclusive, hence the +1: min 1 and max 3 wait 1, 2 or 3
            // whole seconds.
            return Task.Delay(TimeSpan.FromSeconds(Random.Shared.Next(min, max + 1)));
        }

        /// <summary>监控动作开关：{key}{action}，如 ImageRecall。</summary>
        public bool GetMonitorAction(string key, string action) =>
            typeof(AppConfig).GetProperty(key + action)?.GetValue(this) as bool? ?? false;

        /// <summary>监控动作文案：提醒取 {key}WarningText，其余取 {key}{kind}Text。</summary>
        public string GetMonitorText(string key, string kind)
        {
            // Remind reads the warning text and every other kind its own text: key Image with kind
            // Remind reads ImageWarningText, kind Recall reads ImageRecallText, and ForwardVideo
            // with Kick reads ForwardVideoKickText.
            var prop = kind == "Remind" ? key + "WarningText" : key + kind + "Text";
            // The name lookup is case-sensitive; a misspelt key or kind, or a property that is not
            // a string, gives empty text, which the settings describe as "no message".
            return typeof(AppConfig).GetProperty(prop)?.GetValue(this) as string ?? "";
        }

        /// <summary>消息是否包含任一「赞我」触发词（逗号或换行分隔）。</summary>
        public bool IsLikeMeTrigger(string? message)
        {
            // A blank message never triggers.
            if (string.IsNullOrWhiteSpace(message)) return false;
            // Triggers are split on ASCII or full-width commas and on line breaks, trimmed, and
            // blanks are dropped.
            var triggers = (LikeMeTriggers ?? "").Split(new[] { ',', '，', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
            // An empty or all-blank setting falls back to the default word instead of turning the
            // trigger off.
            if (triggers.Count == 0) triggers.Add("赞我");
            // An ordinal substring test: the message only has to contain a trigger, so with
            // triggers 赞我 and 点赞 the message 快给我点赞吧 triggers.
            return triggers.Any(t => message.Contains(t, StringComparison.Ordinal));
        }

        /// <summary>当前审核服务商：openai / custom / tencent_cms；ModerationProvider 为空或无法识别时按旧开关推断。</summary>
        public string ResolveModerationProvider()
        {
            // Trimmed and lower-cased invariantly, so " OpenAI " counts as openai.
            var p = (ModerationProvider ?? "").Trim().ToLowerInvariant();
            // Only these three names are accepted; anything else, blank included, falls through to
            // the older switch below.
            if (p is "openai" or "custom" or "tencent_cms") return p;
            // As MonitorService's own older branch reads the switch: OpenAI when on, otherwise the custom (Zhipu-style) model.
            return UseOpenAiModeration ? "openai" : "custom";
        }

        /// <summary>从风格后缀（每行一条）里随机取一条；没有时返回空串。</summary>
        public string GetRandomAIImageStyleSuffix()
        {
            // Parsed anew on each call, with blank lines dropped.
            var list = (AIImageStyleSuffixes ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            // Every non-blank line is equally likely: with three lines, each has a one-in-three
            // chance.
            return list.Count == 0 ? "" : list[Random.Shared.Next(list.Count)];
        }

        #endregion
    }
}
