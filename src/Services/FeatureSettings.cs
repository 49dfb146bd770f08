/*
 * Maps each feature key to the contents of its settings dialog: a title, an optional intro, and an
 * ordered list of SettingField entries whose property strings name config fields. Two private
 * helpers build the field groups that many features repeat, the monitor action block and the video
 * frame-extraction block, by adding fixed suffixes to a prefix the caller supplies. The Registry
 * initializer assembles entries from these with Prepend, Concat or collection spreads. The static
 * constructor then inserts URL-audit checkboxes into four monitor entries, so those lists reach
 * their final order only after type initialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelreRix.Models;

namespace MelreRix.Services;

/// <summary>
/// 功能弹窗「⚙ 设置」的业务注册表。
/// 每个功能对应 config 里的若干开关/文案字段（SettingField.Prop）。
/// </summary>
public static class FeatureSettings
{
    /// <summary>
    /// One dialog's definition. Several Registry entries pass null for Intro, and some pass an
    /// empty list for Fields. Fields is a mutable List, which lets the static constructor insert
    /// into an entry after Registry is built. Every reader of the property gets that same list
    /// object, so a change made through one reader is seen by all of them.
    /// </summary>
    public record FeatureDef(string Title, string Intro, List<SettingField> Fields);

    /// <summary>监控类功能共用的处理动作设置（提醒 / 撤回 / 禁言 / 踢出及其文案），key = 配置字段前缀。</summary>
    private static List<SettingField> MonitorActionFields(string key, string remindTextProp, bool includeRecall = true)
    {
        // Every action group starts with the remind checkbox and its text field. The text field's
        // property is remindTextProp exactly as passed, not built from key, because callers use
        // names such as "ImageWarningText" that do not follow the key + "Remind" pattern. For key
        // "Image" the first two properties are "ImageRemind" and "ImageWarningText".
        var list = new List<SettingField>
        {
            new("发现后提醒（@并发送提醒文案）", SettingFieldType.Check, key + "Remind"),
            new("提醒文案", SettingFieldType.Text, remindTextProp, "勾选「发现后提醒」时发送；留空则不发送提醒"),
        };
        // With includeRecall true the method returns nine fields. With false it skips the three
        // recall fields, leaving six: remind, remind text, mute, mute text, kick and kick text. In
        // both cases the order stays remind, recall, mute, kick.
        if (includeRecall)
        {
            // Recall properties are key + "Recall" and key + "RecallText"; for key "Video" these
            // are "VideoRecall" and "VideoRecallText".
            list.Add(new("发现后撤回", SettingFieldType.Check, key + "Recall"));
            list.Add(new("撤回提示文案（留空不提示）", SettingFieldType.Text, key + "RecallText"));
            // This property name is a constant, not built from key. So every list that includes
            // recall carries a field bound to the same "MonitorRecallFailureText" value. Editing
            // it in any one monitor dialog changes it for all of them, as the hint tells the user.
            // Renaming this string would unbind that field in every dialog at once.
            list.Add(new("撤回失败提示文案（所有监控共用，留空不提示）", SettingFieldType.Text, "MonitorRecallFailureText",
                "支持 {原因} 自动替换为失败原因；自动@当事人；保存后对所有监控生效"));
        }
        // The mute checkbox only opts this monitor into counting. The threshold and duration its
        // hint points to are the "MuteThreshold" and "MuteDurationMinutes" fields of the "Mute"
        // entry, which all monitors share.
        list.Add(new("发现后禁言（累计达阈值后执行）", SettingFieldType.Check, key + "Mute",
            "阈值/时长在主面板「禁言参数」⚙ 中设置"));
        list.Add(new("禁言提示文案（留空不提示）", SettingFieldType.Text, key + "MuteText"));
        // Unlike mute, the kick hint describes an immediate action with no counter, so there is no
        // shared threshold field for it.
        list.Add(new("发现后踢出群聊", SettingFieldType.Check, key + "Kick", "命中即踢出群聊（立即执行，无计数）"));
        list.Add(new("踢出提示文案（留空不提示）", SettingFieldType.Text, key + "KickText"));
        // A new list is created on every call, so each Registry entry owns a separate list even
        // where several entries use the same helper. That is why the static constructor's Insert
        // on one entry cannot show up in another.
        return list;
    }

    /// <summary>视频类共用的抽帧方式/总次数/间隔三件套设置，propPrefix = 配置字段前缀。forQrVideo 控制文案带「视频二维码」前缀。</summary>
    private static List<SettingField> VideoExtractFields(string propPrefix, bool forQrVideo)
    {
        // forQrVideo changes only the three visible labels; the property names come from
        // propPrefix alone. For example, VideoExtractFields("QrCodeVideo", true) labels the mode
        // field "视频二维码抽帧方式" and binds it to "QrCodeVideoExtractMode".
        var modeLabel = forQrVideo ? "视频二维码抽帧方式" : "抽帧方式";
        var countLabel = forQrVideo ? "视频二维码总抽帧次数" : "总抽帧次数";
        var secLabel = forQrVideo ? "视频二维码抽帧间隔（秒）" : "抽帧间隔（秒）";
        // The combo's options are "label|value" strings, so the stored mode is "count" or
        // "seconds". Both integer fields are always listed, but their hints say only the one
        // matching the chosen mode takes effect. The numbers after null (1, 60 and 1, 300) sit in
        // the same positions as the Mute entry's 1, 999, whose hint states a 1~999 range.
        return new List<SettingField>
        {
            new(modeLabel, SettingFieldType.Combo, propPrefix + "ExtractMode",
                "按总次数：整段视频均匀抽取N帧；按时间间隔：每N秒抽取一帧", new[] { "按总次数|count", "按时间间隔（每N秒一帧）|seconds" }),
            new(countLabel, SettingFieldType.Int, propPrefix + "ExtractCount", "「按总次数」时生效；抽帧越多识别越全，资源消耗越大", null, 1, 60),
            new(secLabel, SettingFieldType.Int, propPrefix + "ExtractIntervalSeconds", "「按时间间隔」时生效；每N秒抽取一帧", null, 1, 300),
        };
    }

    /// <summary>
    /// Each value is built once here. A threshold field added with Prepend lands before the action
    /// block, and extraction fields joined with Concat come first. For example, VideoMonitor ends
    /// up as ExtractMode, ExtractCount, ExtractIntervalSeconds, VideoRecallFactor, then nine action
    /// fields. The helper prefix need not equal the key: "QrCodeRecall" uses "QrCodeVideo" and
    /// "QrCode", giving "QrCodeVideoExtractMode" and "QrCodeRemind". readonly only stops the field
    /// being reassigned; the dictionary and its lists stay mutable. Entries such as ForwardMonitor,
    /// Amnesia, JoinNotify and EmojiReact have empty field lists.
    /// </summary>
    public static readonly Dictionary<string, FeatureDef> Registry = new()
    {
        ["ImageMonitor"] = new("图片监控设置", "图片 AI 审核；违规处理动作可自由组合",
            MonitorActionFields("Image", "ImageWarningText")
                .Prepend(new SettingField("图片撤回阈值（违规概率达到此值则撤回）", SettingFieldType.Float, "ImageRecallFactor",
                    "AI 返回 0~100 违规概率与此值(0~1)比对；0.1（严格）~ 1.0（宽松），常用 0.6", null, 0.1, 1.0)).ToList()),

        ["VideoMonitor"] = new("视频监控设置", "视频抽帧 AI 审核；违规处理动作可自由组合",
            VideoExtractFields("Video", false).Concat(
                MonitorActionFields("Video", "VideoWarningText")
                    .Prepend(new SettingField("视频撤回阈值（违规概率达到此值则撤回）", SettingFieldType.Float, "VideoRecallFactor",
                        "逐帧检测，任一帧违规概率达到此值(0~1)即撤回；0.1（严格）~ 1.0（宽松），常用 0.6", null, 0.1, 1.0))
            ).ToList()),

        ["VoiceMonitor"] = new("语音监控设置", "腾讯云短音频同步审核（AMS）审核语音消息（60 秒以内）；需在「AI审核模型设置 → 语音审核」填写密钥并开通音频内容安全；违规处理动作可自由组合",
            MonitorActionFields("Voice", "VoiceWarningText")
                    .Prepend(new SettingField("语音撤回阈值（违规概率达到此值则处理）", SettingFieldType.Float, "VoiceRecallFactor",
                        "音频审核 Block→0.95、Review→0.6、Pass→0.02 与此值(0~1)比对；0.1（严格）~ 1.0（宽松），常用 0.6", null, 0.1, 1.0)).ToList()),

        ["TextMonitor"] = new("文字监控设置", "文字 AI 审核（与词库监控可同时开启）；违规处理动作可自由组合",
            MonitorActionFields("Text", "TextWarningText")
                .Prepend(new SettingField("文字撤回阈值（违规概率达到此值则撤回）", SettingFieldType.Float, "TextRecallFactor",
                    "AI 返回 0~100 违规概率与此值(0~1)比对；0.1（严格）~ 1.0（宽松），常用 0.7", null, 0.1, 1.0)).ToList()),

        ["AllQrCode"] = new("监控所有二维码设置", "图片/视频内二维码均检测；视频抽帧后逐帧识别",
            VideoExtractFields("AllQrCodeVideo", true)
                .Concat(MonitorActionFields("AllQrCode", "AllQrCodeWarningText"))
                .ToList()),

        ["ImageTextMonitor"] = new("图片文字监控设置", null,
            MonitorActionFields("ImageText", "ImageTextWarningText")),

        // —— 转发内监控 ——
        ["ForwardMonitor"] = new("转发监控设置", "各项审查方式（动作与文案）请在下方转发子项监控的 ⚙ 中分别设置", []),

        ["ForwardTextMonitor"] = new("转发文字监控设置", null,
            MonitorActionFields("ForwardText", "ForwardTextWarningText")
                .Prepend(new SettingField("转发文字撤回阈值（违规概率达到此值则处理）", SettingFieldType.Float, "ForwardTextRecallFactor",
                    "独立于文字监控的阈值；AI 返回 0~100 违规概率与此值(0~1)比对；0.1（严格）~ 1.0（宽松），常用 0.7", null, 0.1, 1.0)).ToList()),

        ["ForwardImageMonitor"] = new("转发图片监控设置", null,
            MonitorActionFields("ForwardImage", "ForwardImageWarningText")
                .Prepend(new SettingField("转发图片撤回阈值（违规概率达到此值则处理）", SettingFieldType.Float, "ForwardImageRecallFactor",
                    "独立于图片监控的阈值；AI 返回 0~100 违规概率与此值(0~1)比对；0.1（严格）~ 1.0（宽松），常用 0.6", null, 0.1, 1.0)).ToList()),

        ["ForwardVideoMonitor"] = new("转发视频监控设置", null,
            VideoExtractFields("ForwardVideo", false)
                .Concat(
                    MonitorActionFields("ForwardVideo", "ForwardVideoWarningText")
                        .Prepend(new SettingField("转发视频撤回阈值（违规概率达到此值则处理）", SettingFieldType.Float, "ForwardVideoRecallFactor",
                            "逐帧检测，任一帧违规概率达到此值(0~1)即处理；0.1（严格）~ 1.0（宽松），常用 0.6", null, 0.1, 1.0))
                ).ToList()),

        ["ForwardVoiceMonitor"] = new("转发语音监控设置", "转发内容中的语音按腾讯云短音频同步审核（AMS，60 秒以内）；需在「AI审核模型设置 → 语音审核」填写密钥；违规处理动作可自由组合",
            MonitorActionFields("ForwardVoice", "ForwardVoiceWarningText")
                    .Prepend(new SettingField("转发语音撤回阈值（违规概率达到此值则处理）", SettingFieldType.Float, "ForwardVoiceRecallFactor",
                        "音频审核 Block→0.95、Review→0.6、Pass→0.02 与此值(0~1)比对；0.1（严格）~ 1.0（宽松），常用 0.6", null, 0.1, 1.0)).ToList()),
        ["ForwardImageTextMonitor"] = new("转发图片文字监控设置", "图中文字按「转发文字监控」的阈值审核",
            MonitorActionFields("ForwardImageText", "ForwardImageTextWarningText")),

        // —— 词库监控 ——
        ["ForwardWordLibrary"] = new("转发词库监控设置", "转发内文字命中关键词触发处理",
            [
                new("转发词库关键词（空格分隔，匹配后触发）", SettingFieldType.Text, "ForwardRecallKeywords",
                    "示例：脏话 广告 违法词1 违法词2"),
                ..MonitorActionFields("ForwardWordLibrary", "ForwardWordLibraryWarningText"),
            ]),

        ["ForwardQrCodeRecall"] = new("转发群二维码监控设置", "图片/视频内二维码均检测；视频抽帧后逐帧识别",
            VideoExtractFields("ForwardQrCodeVideo", true)
                .Concat(MonitorActionFields("ForwardQrCode", "ForwardQrCodeWarningText"))
                .ToList()),

        ["ForwardAllQrCode"] = new("监控所有转发二维码设置", "图片/视频内二维码均检测；视频抽帧后逐帧识别",
            VideoExtractFields("ForwardAllQrCodeVideo", true)
                .Concat(MonitorActionFields("ForwardAllQrCode", "ForwardAllQrCodeWarningText"))
                .ToList()),

        ["ForwardGroupCardRecall"] = new("转发群卡片监控设置", null,
            MonitorActionFields("ForwardGroupCard", "ForwardGroupCardWarningText")),

        ["WordLibrary"] = new("词库监控设置", "命中关键词触发处理（与文字监控可同时开启）",
            [
                new("词库关键词（空格分隔，匹配后触发）", SettingFieldType.Text, "RecallKeywords",
                    "示例：脏话 广告 违法词1 违法词2"),
                ..MonitorActionFields("WordLibrary", "WordLibraryWarningText"),
            ]),

        ["QrCodeRecall"] = new("群二维码监控设置", "图片/视频内二维码均检测；视频抽帧后逐帧识别",
            VideoExtractFields("QrCodeVideo", true)
                .Concat(MonitorActionFields("QrCode", "QrCodeWarningText"))
                .ToList()),

        ["GroupCardRecall"] = new("群卡片监控设置", null,
            MonitorActionFields("GroupCard", "GroupCardWarningText")),

        ["Mute"] = new("禁言参数设置", "勾选了「发现后禁言」的监控共用：同一群内违规累计达到次数后自动禁言。触发次数范围 1~999（默认 3）；禁言时长范围 1~43200 分钟，即最长 30 天（默认 10）。保存时超出范围的值会自动修正。注意：需先在对应监控的设置弹窗中勾选「发现后禁言」，才会参与禁言计数；计数按群+成员独立累计，禁言成功后清零重新累计",
            [
                new("触发禁言次数", SettingFieldType.Int, "MuteThreshold", "同一群内违规累计达到此次数后自动禁言（范围 1~999）", null, 1, 999),
                new("禁言时长（分钟）", SettingFieldType.Int, "MuteDurationMinutes", "禁言持续时长，到期自动解除（范围 1~43200，即最长 30 天）", null, 1, 43200),
            ]),

        // —— AI 回复 ——
        ["AITextReply"] = new("文字回复设置", "回复延迟可模拟真人打字节奏；与语音回复同时开启=混合回复，按概率随机选一种（AI回复设置中调整）",
            [
                new("最小回复延迟（秒）", SettingFieldType.Int, "ReplyDelayMinSec", "0 = 即时回复", null, 0, 10),
                new("最大回复延迟（秒）", SettingFieldType.Int, "ReplyDelayMaxSec", "实际延迟在最小与最大之间随机取值，模拟打字节奏", null, 1, 30),
            ]),

        ["AIVoiceReply"] = new("语音回复设置",
            "微软 Edge TTS · 免费在线 · 16种中文音色；与文字回复同时开启=混合回复，按「语音回复概率」随机选一种（AI回复设置中调整）",
            [
                new("音色", SettingFieldType.Combo, "BridavexTTSVoiceName", null,
                    BridavexTTSService.AvailableVoices.Select(v => $"{v.Value} ({v.Key})|{v.Key}").ToArray()),
                new("语速调节", SettingFieldType.Slider, "BridavexTTSRate", "-50% ~ +100%，0 = 正常语速", null, -50, 100, 10, "%"),
            ]),

        // —— 上下文记忆 ——
        ["AIContextMemory"] = new("上下文记忆设置", "开启后AI回复会携带本群最近的聊天记录作为上下文，让回复更连贯；记忆越久越连贯，Token 消耗也越多",
            [
                new("记忆模式", SettingFieldType.Combo, "AIContextMemoryMode", "按轮数：一轮=一问一答；按条数：直接按聊天记录条数截取", new[] { "按轮数|rounds", "按条数|entries" }),
                new("记忆轮数（按轮数模式生效）", SettingFieldType.Int, "AIContextMaxRounds", "建议 5~20；修改后立即生效，也可发送「清空记忆」重置某群的记忆", null, 1, 100),
                new("上下文记忆条数（按条数模式生效）", SettingFieldType.Int, "AIContextMaxEntries", "取聊天记录中最近N条消息作为上下文（含图片/视频消息）；建议 10~50", null, 1, 500),
                new("上下文携带文本", SettingFieldType.Check, "AIContextIncludeText", "勾选后历史消息中的文字随上下文发送给AI，不勾选不发送"),
                new("上下文携带图片", SettingFieldType.Check, "AIContextIncludeImages", "勾选后历史消息中的图片会一并传给AI（需视觉模型，Token消耗较大）；图片在收到时下载到本地缓存，未勾选时以[图片]占位"),
                new("上下文携带视频", SettingFieldType.Check, "AIContextIncludeVideos", "勾选后历史消息中的视频会按下方抽帧频率抽帧后传给AI（需视觉模型，Token消耗大）；视频在收到时下载到本地缓存，未勾选时以[视频]占位"),
                new("上下文视频抽帧方式", SettingFieldType.Combo, "AIContextVideoExtractMode", "按总次数：整段视频均匀抽取N帧；按时间间隔：每N秒抽取一帧", new[] { "按总次数|count", "按时间间隔（每N秒一帧）|seconds" }),
                new("上下文视频总抽帧次数", SettingFieldType.Int, "AIContextVideoExtractCount", "「按总次数」时生效；抽帧越多AI看得越全，Token消耗越大", null, 1, 20),
                new("上下文视频抽帧间隔（秒）", SettingFieldType.Int, "AIContextVideoExtractIntervalSeconds", "「按时间间隔」时生效；每N秒抽取一帧", null, 1, 60),
            ]),

        ["Amnesia"] = new("失忆开关", "开启后允许群成员发送「清空记忆」来清空 AI 上下文", []),

        ["StickerReply"] = new("图库回复设置", "命中关键词随机发送图库中的图片",
            new()
            {
                new("表情包图片文件夹", SettingFieldType.Folder, "StickerFolder", "文件夹内的图片将作为图库，命中关键词时随机发送一张"),
            }),

        // —— 问一问（FAQ）——
        ["WenYiWen"] = new("问一问功能设置", "群成员发送的消息命中题库关键词后，机器人直接发送对应问题与答案",
            [
                new("题库（每行一条：[群号|]问题|关键词|答案）", SettingFieldType.WenYiWenQuestions, "WenYiWenQuestions",
                    "群内消息包含关键词即触发，直接回复该问题的答案；关键词支持多个用逗号分隔；答案支持多行以 \\n 分隔。行首加「群号|」只对该群生效，群号需先在「配群号」里填一次；留空表示所有群通用"),
                new("标题文案（回复开头的标识文字）", SettingFieldType.Text, "WenYiWenTitleText", "回复格式：{标题文案}：问题 答案：xxx；留空使用默认「Q&A问一问」"),
                new("答案标签文案", SettingFieldType.Text, "WenYiWenAnswerText", "答案前的标签文字，留空使用默认「答案」"),
            ]),

        // —— 深色模式自动切换 ——
        ["DarkModeAuto"] = new("深色模式自动切换设置", "在设定时间段内自动切换为深色模式，其余时间恢复浅色（设置会同步到网站控制台）",
            [
                new("启用自动切换", SettingFieldType.Check, "DarkModeAutoEnabled", "启用后每分钟检查一次；时间段内自动切深色，时间外自动切浅色"),
                new("深色开始时间（HH:mm）", SettingFieldType.Text, "DarkModeAutoStart", "如 22:00；支持跨零点区间（如 22:00 ~ 07:00）；开始=结束视为无效不切换"),
                new("深色结束时间（HH:mm）", SettingFieldType.Text, "DarkModeAutoEnd", "如 07:00"),
            ]),

        // —— 定时消息 ——
        ["TimerSystem"] = new("定时消息设置", "每个时间点独立配置内容、目标群，支持 markdown 文本与内嵌图，可点「预览」查看解析结果与渲染效果",
            [
                new("定时消息条目（每行：HH:mm|||群号|||内容）", SettingFieldType.TimerMessages, "TimerMessages",
                    "群号留空=沿用下方全局目标群；内容用 \\n 表示换行，支持 markdown；图片写 ![说明](https://公网图片URL)，发送时自动转内嵌素材，与文字合并为同一条消息；同一时间可配多条各发各的"),
                new("定时文字内容（旧版兼容，留空即可）", SettingFieldType.Multiline, "TimerTextContent", "仅当上面条目为空时，才会用旧版「发送时间 + 此文案 + 目标群」发送"),
                new("全局目标群（多个用逗号分隔；留空→所有监控群；旧版兼容）", SettingFieldType.Text, "TimerTargetGroups", "条目里没填群号时，使用这里的群；填 QQ 群号需先在「配群号」里填一次"),
            ]),

        // —— 整点报时 ——
        ["HourlyChime"] = new("整点报时设置", "每天每个整点自动向目标群发送报时消息",
            [
                new("报时文案（每行一条，报时图片随机选用）", SettingFieldType.HourlyChimeTexts, "HourlyChimeTexts", "每次报时从文案列表中随机抽取一条生成到图片；留空使用默认「布谷布谷~」"),
                new("目标群（多个用逗号分隔；留空→所有监控群）", SettingFieldType.Text, "HourlyChimeTargetGroups", "填 QQ 群号（需先在「配群号」里填一次）；未配对的群号会被跳过"),
            ]),

        // —— 发言排行榜 ——
        ["MessageStats"] = new("发言排行榜", "群成员发送触发指令可查看当日发言排行榜；也可定时自动把排行榜发到群里",
            [
                new("触发指令", SettingFieldType.Text, "MessageStatsTriggerCommand", "群内发送该指令查看当日排行榜；指令后跟数字可指定前 N 名（如 发言排行+5）"),
                new("默认展示条数", SettingFieldType.Int, "MessageStatsTopN", "指令未指定条数时展示的名次数量", null, 1),
                new("自动发送到群", SettingFieldType.Check, "MessageStatsAutoSendEnabled", "每天到达发送时间时，自动把当日排行榜发到目标群（当日无发言记录的群静默跳过）"),
                new("自动发送时间（HH:mm）", SettingFieldType.Text, "MessageStatsReportTime", "每天该时间自动发送当日排行榜（需开启「自动发送到群」）"),
                new("自动发送目标群（多个用逗号分隔；留空→所有监控群）", SettingFieldType.Text, "MessageStatsReportTargetGroups", "填 QQ 群号（需先在「配群号」里填一次）；未配对的群号会被跳过"),
            ]),

        // —— 入群答题 ——
        ["JoinQuiz"] = new("入群答题设置", "新成员入群触发防人机验证",
            [
                new("题库（每行一条：[群号|]问题|答案）", SettingFieldType.JoinQuizQuestions, "JoinQuizQuestions", "群号需先在「配群号」里填一次；留空表示所有群通用。支持随机模板：{code}=5位随机数字验证码（写法：请输入数字验证码：{code}|{code}）；{a}/{b}=随机两位数，{a+b}/{a-b}/{a*b}=算术结果（写法：请计算 {a} + {b} = ？|{a+b}）。模板题每次出题重新生成、精确匹配，防人机背题库"),
                new("答题超时时间（秒）", SettingFieldType.Int, "JoinQuizTimeoutSeconds", "超过该时间未作答按答错处理", null, 1),
                new("答错或超时处理方式", SettingFieldType.Combo, "JoinQuizWrongAction", null, new[] { "禁言后重试|mute", "直接踢出|kick", "仅提示后重试|prompt" }),
                new("禁言时长（分钟）", SettingFieldType.Int, "JoinQuizMuteDurationMinutes", "仅当处理方式为「禁言后重试」时生效（最小 1）", null, 1),
                new("最大重试次数", SettingFieldType.Int, "JoinQuizMaxAttempts", "超过此次数后将成员踢出群聊"),
                new("答题提示语（{0} 表示超时秒数）", SettingFieldType.Text, "JoinQuizPromptText"),
                new("回答正确提示", SettingFieldType.Text, "JoinQuizCorrectText"),
                new("回答错误提示", SettingFieldType.Text, "JoinQuizWrongText"),
                new("答题超时提示", SettingFieldType.Text, "JoinQuizTimeoutText"),
                new("超过最大重试次数后踢出提示", SettingFieldType.Text, "JoinQuizMaxAttemptsText"),
                new("剩余次数提示（{0} 表示剩余次数）", SettingFieldType.Text, "JoinQuizRemainingAttemptsText"),
                new("禁言中收到答案提示（高级）", SettingFieldType.Text, "JoinQuizMutedHintText", "入群答题禁言期间收到答案时的提示"),
                new("答题期间退群提示（留空不提示）", SettingFieldType.Text, "JoinQuizLeaveText", "刚入群正在答题的成员退出群聊时，向群内发送该提示；留空则不提示。退群后不再向其继续出题和发送其他提示。支持占位符 {nickname}=成员昵称，{group}=群名"),
            ]),

        // —— 精华消息 ——
        ["EssenceManager"] = new("精华消息设置", "群消息命中关键词自动收藏为精华，可定时或用指令把精华日报发到群里",
            [
                new("收藏触发关键词（全局默认，多个用逗号分隔）", SettingFieldType.Text, "EssenceKeywords"),
                new("分群关键词（每行一条：[群号|]关键词）", SettingFieldType.EssenceGroupKeywords, "EssenceGroupKeywords", "群号需先在「配群号」里填一次；群号留空表示所有群通用；配置了分群关键词的群不再使用全局默认"),
                new("日报触发指令", SettingFieldType.Text, "EssenceReportCommand", "群内发送该指令可立即获取精华日报"),
                new("日报发送时间（HH:mm）", SettingFieldType.Text, "EssenceReportTime", "每天该时间自动发送日报（需开启「自动发送日报」）"),
                new("日报最多展示条数", SettingFieldType.Int, "EssenceReportMaxCount", "日报中最多展示的精华消息条数", null, 1),
                new("日报目标群（多个用逗号分隔；留空→所有监控群）", SettingFieldType.Text, "EssenceReportTargetGroups", "填 QQ 群号（需先在「配群号」里填一次）；未配对的群号会被跳过"),
                new("自动发送日报", SettingFieldType.Check, "EssenceDailyReportEnabled"),
            ]),

        // —— 表情包配文 ——
        ["MemeCaption"] = new("表情包配文设置", "发送触发词后发一张图片，机器人自动把文字加到图片上",
            [
                new("触发词（群内发送该词进入配文流程）", SettingFieldType.Text, "MemeCaptionTriggerWord"),
                new("触发后引导语", SettingFieldType.Text, "MemeCaptionPromptText"),
                new("收到图片后提示输入文字", SettingFieldType.Text, "MemeCaptionWaitingTextText"),
                new("字体名称", SettingFieldType.Text, "MemeCaptionFontName", "如 SimHei、Microsoft YaHei"),
                new("字体大小（像素）", SettingFieldType.Int, "MemeCaptionFontSize", null, null, 1),
                new("文字位置", SettingFieldType.Combo, "MemeCaptionPosition", null, new[] { "底部|bottom", "顶部|top", "居中|center" }),
                new("文字颜色（如 #FFFFFF）", SettingFieldType.Text, "MemeCaptionTextColor"),
                new("描边颜色（如 #000000）", SettingFieldType.Text, "MemeCaptionStrokeColor"),
                new("描边大小（像素，0 表示不描边）", SettingFieldType.Float, "MemeCaptionStrokeWidth", null, null, 0),
                new("流程超时时间（分钟）", SettingFieldType.Int, "MemeCaptionTimeoutMinutes", null, null, 1),
                new("失败提示", SettingFieldType.Text, "MemeCaptionErrorText"),
                new("超时提示", SettingFieldType.Text, "MemeCaptionTimeoutText"),
            ]),

        // —— 入群欢迎 ——
        ["Welcome"] = new("入群欢迎设置", "新成员入群时自动发送欢迎语", [new("欢迎语（支持 {nickname}=昵称, {group}=群名称）", SettingFieldType.Multiline, "WelcomeMessage", "每行一条，「群号:欢迎语」为该群专属（群号需先在「配群号」里填一次），无前缀行为默认欢迎语。{group} 取官方接口自动获取的群名称（需申请「获取群基本信息」接口权限；旧版本在群选择器起过的备注名仍生效），获取不到时显示「本群」")]),

        // —— 入群卡片（群名片，不是贴纸）——
        ["JoinCard"] = new("入群卡片设置", "开启后新成员入群自动发放群卡片（名片），勾选显示项则卡片显示对应内容",
            [
                new("显示标题行（新成员入群资料）", SettingFieldType.Check, "JoinCardShowTitle"),
                new("显示QQ号", SettingFieldType.Check, "JoinCardShowQQ"),
                new("显示昵称", SettingFieldType.Check, "JoinCardShowNickname"),
                new("显示入群时间", SettingFieldType.Check, "JoinCardShowJoinTime"),
                new("显示加入方式", SettingFieldType.Check, "JoinCardShowJoinMethod", "官方入群事件不携带邀请人信息：近期收到过加群申请显示「申请入群」，事件带操作人时显示邀请入群/自行入群，无法判定时中性显示「加入群聊」"),
                new("显示分隔线", SettingFieldType.Check, "JoinCardShowSeparator", "卡片底部的收尾分隔线"),
            ]),

        ["JoinNotify"] = new("加群提示设置", "开启后向管理群发送加群审核提示", []),

        // —— 文生图 ——
        ["AIImageReply"] = new("文生图设置", "多家生图服务商备选（硅基流动 / OpenAI image 系列 / Gemini nano-banana 系列），支持参考图（图生图）、AI提示词润色、群内内联参数与分群覆盖",
            [
                new("生图服务商", SettingFieldType.Combo, "AIImageProvider", "切换后使用对应组参数；群内可用内联参数临时覆盖（如「文生图 品质=high 16:9 2张 一只猫」）",
                    new[] { "硅基流动（Kolors 系列）|siliconflow", "OpenAI（gpt-image / dall-e 系列）|openai", "Gemini（nano-banana 系列）|gemini" }),
                new("文生图引导语（群内发送'文生图'后回复的提示文字）", SettingFieldType.Multiline, "TextToImageGuideText"),
                new("【硅基流动】Base URL", SettingFieldType.Text, "AIImageApiBaseUrl", "如 https://api.siliconflow.cn/v1"),
                new("【硅基流动】模型 ID", SettingFieldType.Text, "AIImageModelId", "如 Kwai-Kolors/Kolors"),
                new("【硅基流动】API Key", SettingFieldType.Password, "AIImageApiKey"),
                new("【硅基流动】连通测试", SettingFieldType.Button, "", "用 10 步真实生成一张测试图，验证 Key/模型/参数是否可用（消耗一次最小规格费用）", null, null, null, null, null, "🔍 测试生图", async cfg =>
                {
                    // Prefers the image-specific key. If it is null, empty or whitespace, the test
                    // falls back to cfg.SiliconFlowApiKey, so a general key already configured is
                    // enough to run it.
                    var key = !string.IsNullOrWhiteSpace(cfg.AIImageApiKey) ? cfg.AIImageApiKey : cfg.SiliconFlowApiKey;
                    // Only when both keys are blank does the test stop here, returning a message
                    // instead of making a request that would be charged.
                    if (string.IsNullOrWhiteSpace(key)) return "❌ 未填写硅基流动 API Key";
                    // using var disposes the service when the lambda finishes, whether it returns
                    // the success string or the error string.
                    using var svc = new SiliconFlowService(key, cfg.AIImageApiBaseUrl);
                    // The stopwatch starts after the service is constructed, so the reported time
                    // covers only the generation request and the await on it.
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    // Sends a fixed short prompt for one 1024x1024 image, with null in the three
                    // slots after the prompt. A blank model ID falls back to the example given in
                    // the model field's hint. The 10 and 7.5 match the ten-step test the button
                    // hint describes and the 7.5 default named in the guidance field's hint.
                    var (ok, urls, b64s, err) = await svc.GenerateImagesFullAsync("a cute cat, simple sketch", null, null, null,
                        string.IsNullOrWhiteSpace(cfg.AIImageModelId) ? "Kwai-Kolors/Kolors" : cfg.AIImageModelId, "1024x1024", 10, 7.5, 1);
                    sw.Stop();
                    // F0 rounds the seconds to a whole number, so 12.6 s shows as 13. The image
                    // count adds URL results and base64 results, because the call returns them in
                    // two separate lists. On failure only err follows the cross mark.
                    return ok ? $"✅ 硅基流动生图正常（{sw.Elapsed.TotalSeconds:F0}秒，返回{urls.Count + b64s.Count}张）" : $"❌ {err}";
                }),
                new("【OpenAI】Base URL", SettingFieldType.Text, "AIImageOpenaiBaseUrl", "官方 https://api.openai.com/v1，或任意 OpenAI 兼容中转"),
                new("【OpenAI】模型 ID", SettingFieldType.Text, "AIImageOpenaiModelId", "gpt-image-2.5-sunburst（质量优先）/ gpt-image-2.5-flare（速度优先）；兼容旧 gpt-image-2 / dall-e-3"),
                new("【OpenAI】API Key", SettingFieldType.Password, "AIImageOpenaiApiKey"),
                new("【OpenAI】质量", SettingFieldType.Combo, "AIImageOpenaiQuality", "2.5 支持 xhigh/max 两档旗舰画质（更贵更慢）；群内可用「品质=max」临时指定",
                    new[] { "high（高画质）|high", "xhigh（超清）|xhigh", "max（旗舰）|max", "medium（均衡）|medium", "low（快与省）|low", "auto（模型自定）|auto" }),
                new("【OpenAI】尺寸", SettingFieldType.Combo, "AIImageOpenaiSize", "2.5 支持任意 16 倍数分辨率（边≤3840、比例≤3:1）；选 auto 时按群里指令的比例/横竖屏自动适配",
                    new[] { "auto（按指令比例适配）|auto", "方图 1024x1024|1024x1024", "横屏 1536x1024|1536x1024", "竖屏 1024x1536|1024x1536", "2K横 2048x1152|2048x1152", "2K方 2048x2048|2048x2048", "4K横 3840x2160|3840x2160", "4K竖 2160x3840|2160x3840" }),
                new("【OpenAI】背景", SettingFieldType.Combo, "AIImageOpenaiBackground", "透明背景需配 png/webp 格式", new[] { "auto|auto", "透明 transparent|transparent", "不透明 opaque|opaque" }),
                new("【OpenAI】输出格式", SettingFieldType.Combo, "AIImageOpenaiOutputFormat", null, new[] { "png|png", "jpeg（体积小）|jpeg", "webp|webp" }),
                new("【OpenAI】连通测试", SettingFieldType.Button, "", "用 low 质量真实生成一张测试图，验证 Key/中转/参数是否可用（消耗一次最小规格费用）", null, null, null, null, null, "🔍 测试生图", async cfg =>
                {
                    // Unlike the first test, this one has no fallback key: a blank
                    // AIImageOpenaiApiKey ends it here.
                    if (string.IsNullOrWhiteSpace(cfg.AIImageOpenaiApiKey)) return "❌ 未填写 OpenAI API Key";
                    using var svc = new OpenAIImageService(cfg.AIImageOpenaiApiKey, cfg.AIImageOpenaiBaseUrl);
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    // Asks for a single 1024x1024 image at "low" quality, the cheap setting the
                    // button hint promises. A blank model ID falls back to the first model named
                    // in the model field's hint.
                    var (ok, urls, b64s, err) = await svc.GenerateAsync("a cute cat, simple sketch", string.IsNullOrWhiteSpace(cfg.AIImageOpenaiModelId) ? "gpt-image-2.5-sunburst" : cfg.AIImageOpenaiModelId, "low", "1024x1024", null, null, null, 1);
                    sw.Stop();
                    // Uses the same result format as the first test: whole seconds, and a count
                    // that adds the URL list to the base64 list.
                    return ok ? $"✅ OpenAI 生图正常（{sw.Elapsed.TotalSeconds:F0}秒，返回{urls.Count + b64s.Count}张）" : $"❌ {err}";
                }),
                new("【Gemini】Base URL", SettingFieldType.Text, "AIImageGeminiBaseUrl", "默认官方 https://generativelanguage.googleapis.com/v1beta"),
                new("【Gemini】模型 ID", SettingFieldType.Text, "AIImageGeminiModelId", "如 gemini-2.5-flash-image（nano-banana）/ gemini-3-pro-image-preview（nano-banana pro）"),
                new("【Gemini】API Key", SettingFieldType.Password, "AIImageGeminiApiKey"),
                new("【Gemini】宽高比", SettingFieldType.Combo, "AIImageGeminiAspectRatio", "选 auto 时按群里指令的比例自动映射",
                    new[] { "auto（按指令比例映射）|auto", "1:1|1:1", "16:9|16:9", "9:16|9:16", "4:3|4:3", "3:4|3:4" }),
                new("【Gemini】图像尺寸档", SettingFieldType.Combo, "AIImageGeminiImageSize", "nano-banana pro 支持 2K/4K 档位",
                    new[] { "auto（跟随模型）|auto", "1K|1K", "2K|2K", "4K（最清晰最慢）|4K" }),
                new("【Gemini】连通测试", SettingFieldType.Button, "", "真实生成一张测试图，验证 Key/模型是否可用（消耗一次最小规格费用）", null, null, null, null, null, "🔍 测试生图", async cfg =>
                {
                    // Like the OpenAI test, this one reads only its own key field and stops
                    // without any request when that field is blank.
                    if (string.IsNullOrWhiteSpace(cfg.AIImageGeminiApiKey)) return "❌ 未填写 Gemini API Key";
                    using var svc = new GeminiImageService(cfg.AIImageGeminiApiKey, cfg.AIImageGeminiBaseUrl);
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    // Passes no size or aspect arguments, only the prompt, a model ID (defaulting
                    // when blank) and a count of 1. The configured aspect-ratio and size options
                    // therefore do not affect this test.
                    var (ok, urls, b64s, err) = await svc.GenerateAsync("一只可爱的猫咪，简笔画", string.IsNullOrWhiteSpace(cfg.AIImageGeminiModelId) ? "gemini-2.5-flash-image" : cfg.AIImageGeminiModelId, null, null, null, 1);
                    sw.Stop();
                    return ok ? $"✅ Gemini 生图正常（{sw.Elapsed.TotalSeconds:F0}秒，返回{urls.Count + b64s.Count}张）" : $"❌ {err}";
                }),
                new("默认尺寸（统一 宽x高，各家自动映射档位）", SettingFieldType.Combo, "AIImageDefaultSize", "群内可在描述词前加「横屏/竖屏/方图」或「16:9」临时覆盖",
                    new[] { "方图 1024x1024|1024x1024", "竖屏 1024x1792|1024x1792", "横屏 1792x1024|1792x1024" }),
                new("默认张数（1~4）", SettingFieldType.Int, "AIImageDefaultCount", "张数越多耗时与费用越高，群内可用「3张」临时覆盖", null, 1, 4),
                new("负面提示词（不想出现的元素，仅硅基流动支持）", SettingFieldType.Multiline, "AIImageNegativePrompt", "如：低画质，变形，水印"),
                new("推理步数（仅硅基流动，越大越精细越慢）", SettingFieldType.Int, "AIImageSteps", null, null, 1, 50),
                new("引导系数（仅硅基流动，越高越贴合描述词）", SettingFieldType.Float, "AIImageGuidanceScale", "常规 5~10，默认 7.5", null, 1, 20),
                new("风格后缀（每行一条，随机选用拼接）", SettingFieldType.Multiline, "AIImageStyleSuffixes", "如：高清8k，细节丰富,电影感光影"),
                new("AI 提示词润色", SettingFieldType.Check, "AIImagePromptPolishEnabled", "生成前先用文字AI把简短描述扩写为专业提示词（多一次文字AI调用）"),
                new("润色指令（留空用内置默认）", SettingFieldType.Multiline, "AIImagePolishPrompt", "发送给文字AI的扩写规则，用户描述词会作为用户消息单独发送"),
                new("生成中状态提示", SettingFieldType.Check, "AIImageProgressHintEnabled", "收到生图指令后先回一条「正在生成中」，让群友知道在排队出图（约10~60秒）"),
                new("生成中提示文案（留空用内置默认）", SettingFieldType.Multiline, "AIImageProgressHintText", "如：🎨 提示词已收到，正在生成中…（约需10~60秒，请稍候）"),
                new("参考图（图生图）", SettingFieldType.Check, "AIImageRefEnabled", "回复一张图片+发「文生图 描述词」以该图为底重绘（三家服务商均支持）"),
                new("参考图重绘强度（%，仅硅基流动）", SettingFieldType.Slider, "AIImageRefStrengthPercent", "越大越偏离参考图，越小越像原图", null, 5, 100, 5, "%"),
                new("取消生图指令（留空禁用）", SettingFieldType.Text, "TextToImageCancelCommand", "生图等待/生成期间群内发送该指令（默认「取消生图」）可中止本次生成，结果不再下发群聊"),
                new("分群覆盖（每行：群号|开关|尺寸|张数，留空跟随全局）", SettingFieldType.Multiline, "AIImageGroupSettings", "如：12345678|1|1792x1024|2；开关 1=允许 0=禁用；群号需先在「配群号」里填一次"),
            ]),

        // —— 积分 ——
        ["ChatPoints"] = new("聊天得积分设置", "群成员活跃聊天累计满时长自动获得积分", [new("活跃时间阈值（分钟）", SettingFieldType.Int, "ChatPointsActiveMinutes", null, null, 1), new("奖励积分数", SettingFieldType.Long, "ChatPointsReward", null, null, 1), new("发放积分提示语（{user}=用户QQ, {threshold}=阈值分钟, {reward}=积分数, {balance}=当前积分）", SettingFieldType.Multiline, "ChatPointsRewardText")]),

        // —— 菜单 ——
        ["Menu"] = new("菜单设置", "群内发送「菜单」显示功能列表", [new("分群覆盖（每行一条：群号|on 或 群号|off）", SettingFieldType.Multiline, "MenuGroupSettings", "按群单独覆盖全局开关：全局开+群off=该群不响应菜单；全局关+群on=该群仍可查看菜单；未配置的群跟随全局开关。示例：12345678|on；群号需先在「配群号」里填一次")]),

        // —— 赞我 ——
        ["LikeMe"] = new("赞我功能设置", "群内消息包含任一触发词即触发点赞",
            [
                new("触发词（多个用逗号或换行分隔）", SettingFieldType.Multiline, "LikeMeTriggers", "消息包含任一触发词即触发点赞，默认\"赞我\""),
                new("点赞成功后发送的庆祝消息", SettingFieldType.Text, "LikeMeSuccessText", "点赞成功后回复该文案"),
                new("今日已赞过时发送的提示（机器人自己记录）", SettingFieldType.Text, "LikeMeReplyText", "机器人当天已给该用户点过赞、再次触发时回复"),
                new("点赞失败时发送的提示（对方赞满/非好友受限）", SettingFieldType.Text, "LikeMeLimitText", "点赞接口失败但未判定为风控时回复（最常见：对方今日已被赞满）"),
                new("疑似风控/接口异常时的兜底消息", SettingFieldType.Text, "LikeMeFailText", "连续3次点赞失败或返回原因含风控字样时改用此文案，并弹窗提醒主人"),
            ]),

        // —— 点歌 ——
        ["SongRequest"] = new("点歌功能设置", "支持多种音乐接口：QQ音乐 / 网易云 / 自定义 Meting 接口，一个接口失效时可随时切换", [
            new("音乐接口", SettingFieldType.Combo, "MusicProvider", null,
                new[] { "QQ音乐（api.czcn.xyz）|czcn", "网易云（api.qijieya.cn · Meting格式）|meting", "自定义 Meting 接口|custom" }),
            new("自定义 Meting 接口地址（选「自定义 Meting 接口」时必填）", SettingFieldType.Text, "MusicApiBaseUrl", "Meting 标准格式地址，示例：https://api.qijieya.cn/meting/ ；选「网易云」时填写则覆盖默认地址"),
            new("Token / Cookie（需要鉴权的接口填写，一般留空）", SettingFieldType.Text, "MusicApiToken"),
        ]),

        // —— 签到 ——
        ["CheckIn"] = new("签到功能", "开启后群成员发送触发词完成每日签到领取积分", [new("触发词（对外可见，默认低风险说法）", SettingFieldType.Text, "CheckInTriggerWord", "群成员发送该词触发签到；留空回退「签到」")]),

        // —— 文案类 ——
        ["Lottery"] = new("抽奖功能设置（官方版已下线，仅保留历史配置）", "官方平台明令禁止抽奖类玩法（封号红线），触发仅回复下线提示",
            [
                new("每次消耗积分", SettingFieldType.Long, "LotteryCost", null, null, 1),
                new("积分奖品数量", SettingFieldType.Long, "LotteryCoinPrize", "中奖后获得的积分数", null, 1),
                new("积分不足文案（{cost}=消耗, {balance}=当前余额）", SettingFieldType.Text, "LotteryNoMoneyText"),
                new("未中奖时文案", SettingFieldType.Text, "LotteryNoPrizeText"),
                new("中奖文案（{prize}=奖品, {cost}=消耗）", SettingFieldType.Text, "LotteryPrizeText"),
            ]),

        ["Robbery"] = new("切磋功能文案设置（原打劫）", "对外文案已全面去「打劫/抢」字样：@目标+切磋 赢得对方部分积分",
            [
                new("触发词（对外可见，默认低风险说法）", SettingFieldType.Text, "RobberyTriggerWord", "消息包含该词即触发切磋；留空回退「切磋」"),
                new("只发送触发词时的用法提示", SettingFieldType.Text, "RobberyHintText"),
                new("消息包含触发词但没有@目标时的提示", SettingFieldType.Text, "RobberyNoTargetText"),
                new("@自己时文案", SettingFieldType.Text, "RobberySelfText"),
                new("目标身上没有可赢积分时的提示", SettingFieldType.Text, "RobberyBrokeText"),
                new("切磋胜利文案（{target}=目标, {amount}=积分）", SettingFieldType.Text, "RobberySuccessText"),
            ]),

        ["Bank"] = new("小金库功能文案设置（原存银行）", "对外文案已全面去「银行/存款/取款」字样，避免被误判为金融服务",
            [
                new("存入触发词（对外可见）", SettingFieldType.Text, "BankDepositTriggerWord", "发送该词将全部积分存入小金库；留空回退「存积分」"),
                new("取出触发词（对外可见，后接金额）", SettingFieldType.Text, "BankWithdrawTriggerWord", "发送「触发词+金额」取出，如 取积分1000；留空回退「取积分」"),
                new("查询触发词（对外可见）", SettingFieldType.Text, "BankQueryTriggerWord", "发送该词查看随身积分与小金库余额；留空回退「小金库」"),
                new("没有积分可存时的文案", SettingFieldType.Text, "BankNoMoneyText"),
                new("存入成功文案（{amount}=积分, {total}=总额）", SettingFieldType.Text, "BankDepositText"),
                new("取出成功文案（{amount}=积分, {total}=总额）", SettingFieldType.Text, "BankWithdrawText"),
                new("小金库余额不足文案（{amount}=积分）", SettingFieldType.Text, "BankWithdrawNoMoneyText"),
                new("金额输入错误时文案", SettingFieldType.Text, "BankWithdrawInvalidText"),
            ]),

        // —— 无配置项的开关类 ——
        ["EmojiReact"] = new("表情回应", "开启后机器人对消息随机添加表情回应", []),

        ["GroupWife"] = new("今日缘分功能设置（原抽老婆）", "发送触发词随机发送一张图片；官方合规版强制免费（付费随机=抽奖实质红线）",
            [
                new("触发词（对外可见，默认低风险说法）", SettingFieldType.Text, "GroupWifeTriggerWord", "群成员发送该词触发；留空回退「缘分」"),
                new("图片库文件夹", SettingFieldType.Folder, "GroupWifeImageFolder"),
                new("结果提示消息", SettingFieldType.Text, "GroupWifeMessage"),
                new("每次消耗积分（0=免费，官方版强制0）", SettingFieldType.Long, "GroupWifeCost", null, null, 0),
                new("积分不足文案（{cost}=消耗）", SettingFieldType.Text, "GroupWifeNoMoneyText"),
                new("成功附加文案", SettingFieldType.Text, "GroupWifeSuccessText"),
            ]),

        ["GroupHandsome"] = new("今日男神功能设置（原抽帅哥）", "发送触发词随机发送一张图片；官方合规版强制免费（付费随机=抽奖实质红线）",
            [
                new("触发词（对外可见，默认低风险说法）", SettingFieldType.Text, "GroupHandsomeTriggerWord", "群成员发送该词触发；留空回退「男神」"),
                new("图片库文件夹", SettingFieldType.Folder, "GroupHandsomeImageFolder"),
                new("结果提示消息", SettingFieldType.Text, "GroupHandsomeMessage"),
                new("每次消耗积分（0=免费，官方版强制0）", SettingFieldType.Long, "GroupHandsomeCost", null, null, 0),
                new("积分不足文案（{cost}=消耗）", SettingFieldType.Text, "GroupHandsomeNoMoneyText"),
                new("成功附加文案", SettingFieldType.Text, "GroupHandsomeSuccessText"),
            ]),

        ["Gomoku"] = new("五子棋功能设置", "棋类对战零风险；对外文案统一叫「对局积分」",
            [
                new("对局积分", SettingFieldType.Long, "GomokuBet", null, null, 1),
                new("棋盘路数（5~10）", SettingFieldType.Int, "GomokuBoardSize", null, null, 5, 10),
                new("人机对战难度", SettingFieldType.Combo, "GomokuAiDifficulty", null, new[] { "简单|0", "中等|1", "困难|2" }),
                new("用法提示语", SettingFieldType.Text, "GomokuHintText"),
                new("未找到目标提示语", SettingFieldType.Text, "GomokuNoTargetText"),
                new("不能自己对战提示语", SettingFieldType.Text, "GomokuSelfText"),
                new("积分不足提示语（{bet}=对局积分）", SettingFieldType.Text, "GomokuNoMoneyText"),
                new("对战进行中提示语", SettingFieldType.Text, "GomokuBusyText"),
                new("游戏开始提示语（{black},{white},{bet},{current}）", SettingFieldType.Text, "GomokuStartText"),
                new("非当前回合提示语（{current}=当前回合QQ）", SettingFieldType.Text, "GomokuWaitTurnText"),
                new("无效坐标提示语", SettingFieldType.Text, "GomokuInvalidMoveText"),
                new("获胜提示语（{winner},{loser},{bet}）", SettingFieldType.Text, "GomokuWinText"),
                new("平局提示语", SettingFieldType.Text, "GomokuDrawText"),
            ]),
    };

    /// <summary>
    /// Static field initializers run before the static constructor body, so Registry is already
    /// fully built here. This constructor then adds fields the initializer does not create, once
    /// per type initialization.
    /// </summary>
    static FeatureSettings()
    {
        // Makes two passes. The "" prefix targets ImageMonitor and VideoMonitor, and "Forward"
        // targets ForwardImageMonitor and ForwardVideoMonitor. The prefix also builds the property
        // names, giving for example "ImageMonitorUrlEnabled" and "ForwardImageMonitorUrlEnabled".
        foreach (var prefix in new[] { "", "Forward" })
        {
            // A pair is changed only if both keys exist. If either is missing, neither entry gets
            // its checkbox, which keeps image and video in step. The initializer above defines all
            // four keys, so both passes insert.
            if (!Registry.TryGetValue(prefix + "ImageMonitor", out var imageDef) || !Registry.TryGetValue(prefix + "VideoMonitor", out var videoDef))
            {
                continue;
            }
            // Insert(0) puts the checkbox ahead of everything, including the threshold that
            // Prepend placed first, so ImageMonitor goes from ten fields to eleven. The change is
            // made on the list object the Registry value already holds, so no dictionary entry
            // needs replacing.
            imageDef.Fields.Insert(0, new SettingField("AI 审核文本中的图片 URL（默认关闭）", SettingFieldType.Check, prefix + "ImageMonitorUrlEnabled"));
            // For VideoMonitor the checkbox lands before the three extraction fields. The entry
            // grows from thirteen fields to fourteen: URL checkbox, extraction trio, threshold,
            // then the nine action fields.
            videoDef.Fields.Insert(0, new SettingField("AI 审核文本中的视频 URL（默认关闭）", SettingFieldType.Check, prefix + "VideoMonitorUrlEnabled"));
        }
    }
}
