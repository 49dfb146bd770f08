/*
 * Defines the fixed menu catalog: four categories holding 6, 11, 6 and 20 features, 43 in all,
 * each with a one-line description, usage lines and an optional note. The menu renderer reads
 * these arrays to build home, category and feature cards. Feature names also serve as keys into
 * the status map, so renaming a feature changes which status entry it reads. Lookups scan
 * categories, then features, in declaration order, compare names exactly, and return the first
 * match or null.
 */
namespace MelreRix.Services;

/// <summary>一个功能的介绍</summary>
public sealed class MenuFeature
{
    /// <summary>
    /// Public mutable fields; the defaults are always replaced by the constructor.
    /// </summary>
    public string Name = "";
    /// <summary>一句话功能说明（卡片引用块）</summary>
    public string Quote = "";
    /// <summary>用法条目</summary>
    public string[] Usage = Array.Empty<string>();
    /// <summary>附加说明（可为空）</summary>
    public string Note = "";

    /// <summary>
    /// The note defaults to "" so the feature page can test its Length; passing null would break
    /// that check.
    /// </summary>
    public MenuFeature(string name, string quote, string[] usage, string note = "")
    {
        Name = name;
        Quote = quote;
        Usage = usage;
        Note = note;
    }
}

/// <summary>一个功能分类</summary>
public sealed class MenuCategory
{
    public string Name;
    /// <summary>
    /// A short key ("fun", "tool", "ai", "adm") copied into CardPage.Icon.
    /// </summary>
    public string Icon;
    public MenuFeature[] Features;

    public MenuCategory(string name, string icon, MenuFeature[] features)
    {
        Name = name;
        Icon = icon;
        Features = features;
    }
}

/// <summary>菜单数据目录：分类、功能、介绍与用法</summary>
public static class MenuCatalog
{
    /// <summary>
    /// Array order sets the row order on the home page and the search order of every lookup. Names
    /// must be unique across categories and features, because lookups stop at the first match.
    /// HomeKeyboard lists the four category names literally, so renaming a category here also means
    /// updating those buttons.
    /// </summary>
    public static readonly MenuCategory[] Categories =
    {
        new("娱乐功能", "fun", new[]
        {
            new MenuFeature("签到", "每日发送触发词签到领取积分，连续签到还有额外加成。",
                new[] { "发送「签到」：领取当日随机积分" }),
            new MenuFeature("切磋", "@一位成员并发送「切磋」，用战力一决高下，胜方赢得对方部分积分。",
                new[] { "发送「切磋 @对方」发起切磋" }, "胜负与战力相关，积分随胜负转移"),
            new MenuFeature("小金库", "把积分存进群小金库，随存随取，防止切磋输光。",
                new[] { "发送「存积分」：全部积分存入小金库", "发送「取积分+金额」：按数取出，如 取积分1000" }),
            new MenuFeature("今日缘分", "发送触发词随机与群内一位成员配对，看看今日缘分。",
                new[] { "发送「今日缘分」随机配对" }),
            new MenuFeature("今日男神", "每日随机选出群内一位男神，看看花落谁家。",
                new[] { "发送「今日男神」随机选人" }, "每天 0 点按昨日活跃随机刷新"),
            new MenuFeature("五子棋", "与群友或机器人黑白对弈，落子对战赢取对局积分。",
                new[] { "发送「五子棋 @对方」发起对战，@机器人 则人机对战", "发送坐标落子，如 B8" },
                "发送「五子棋结束」可提前结束对战"),
        }),
        new("实用功能", "tool", new[]
        {
            new MenuFeature("定时消息", "每天在设定时间点自动向目标群发送 markdown 文案，每个时间可配不同内容与群号。",
                new[] { "时间与内容在机器人后台「定时消息设置」配置" }),
            new MenuFeature("整点报时", "每天每个整点自动向群里发送报时消息，报时文案随机抽取。",
                new[] { "报时文案与目标群在后台「整点报时设置」配置" }),
            new MenuFeature("发言排行榜", "统计群成员当日发言条数，可随时查看，也能定时自动播报。",
                new[] { "发送「发言排行榜」：查看今日发言 Top10", "自动播报时间在后台「发言排行榜」设置" },
                "统计每日 0 点清空重新累计"),
            new MenuFeature("入群答题", "新成员入群触发防人机验证，答对才能正常发言。",
                new[] { "题库与答错处理在后台「入群答题设置」配置" }),
            new MenuFeature("精华消息", "命中关键词的群消息自动收藏为精华，可定时或用指令发精华日报。",
                new[] { "收录关键词与日报时间在后台「精华消息设置」配置" }),
            new MenuFeature("表情包配文", "发送触发词发一张图，机器人自动把你的文字配到图上。",
                new[] { "发送触发词进入配文流程，按引导发图与文字" }),
            new MenuFeature("入群欢迎", "新成员入群时自动发送欢迎语。",
                new[] { "欢迎语支持 {nickname} {group} 变量，在后台「入群欢迎设置」配置" }),
            new MenuFeature("入群卡片", "新成员入群自动发送资料卡片，头像、昵称、入群时间一目了然。",
                new[] { "卡片显示项在后台「入群卡片设置」勾选" }),
            new MenuFeature("加群提示", "开启后向管理群发送加群审核提示。",
                new[] { "在后台「加群提示设置」开启" }),
            new MenuFeature("文生图", "接入 AI 文生图：描述想要的画面，机器人自动生成图片发到群里。",
                new[] { "发送「文生图 描述词」直接生成，如 文生图 月光下的猫", "回复一张图片再发同指令，可图生图" },
                "生成约需 10~60 秒，期间发送「取消生图」可中止"),
            new MenuFeature("聊天得积分", "群成员活跃聊天累计满时长自动获得积分。",
                new[] { "活跃时长阈值与积分在后台「聊天得积分设置」配置" }),
        }),
        new("AI回复", "ai", new[]
        {
            new MenuFeature("失忆开关", "开启后群成员可发送「清空记忆」，让机器人忘掉本群最近的对话。",
                new[] { "发送「清空记忆」清空本群 AI 对话记忆" }),
            new MenuFeature("文字回复", "AI 以文字形式自动回复群消息，可模拟真人打字节奏。",
                new[] { "回复延迟在后台「文字回复设置」配置" }, "与语音回复同开 = 混合回复，按概率随机"),
            new MenuFeature("语音回复", "AI 以语音形式回复（微软 Edge TTS，16 种中文音色）。",
                new[] { "音色与语速在后台「语音回复设置」配置" }, "与文字回复同开 = 混合回复，按概率随机"),
            new MenuFeature("上下文记忆", "AI 回复携带本群最近的聊天记录作为上下文，回复更连贯。",
                new[] { "记忆模式与条数在后台「上下文记忆设置」配置" }),
            new MenuFeature("图库表情", "命中关键词随机发送图库中的图片。",
                new[] { "图片文件夹与关键词在后台「图库回复设置」配置" }),
            new MenuFeature("问一问", "消息命中题库关键词后，机器人直接发送对应的问题与答案。",
                new[] { "题库在后台「问一问功能设置」维护" }),
        }),
        new("群管功能", "adm", new[]
        {
            new MenuFeature("图片监控", "图片 AI 审核，命中规则自动撤回并警告，支持白名单。",
                new[] { "阈值与处理动作在后台「图片监控设置」配置" }, "仅管理员可调整监控规则"),
            new MenuFeature("图片文字监控", "识别图片中的文字并审核，命中规则自动处理。",
                new[] { "处理动作在后台「图片文字监控设置」配置" }),
            new MenuFeature("文字监控", "消息文字 AI 审核，命中规则自动撤回并警告。",
                new[] { "阈值与处理动作在后台「文字监控设置」配置" }, "与词库监控可同时开启"),
            new MenuFeature("词库监控", "消息命中关键词即触发处理，本地即时判定。",
                new[] { "关键词（空格分隔）在后台「词库监控设置」配置" }, "与文字监控可同时开启"),
            new MenuFeature("群名片词库监控", "群名片包含关键词即触发处理，本地即时判定。",
                new[] { "监控关键词在后台「群名片词库监控设置」配置" }, "官方通道无法修改他人名片，仅支持提醒/禁言/踢出"),
            new MenuFeature("群二维码监控", "检测图片/视频中的二维码并自动撤回。",
                new[] { "抽帧方式在后台「群二维码监控设置」配置" }),
            new MenuFeature("监控所有二维码", "覆盖所有消息类型，图片/视频内二维码均检测。",
                new[] { "在后台「监控所有二维码设置」配置" }),
            new MenuFeature("群卡片监控", "检测群卡片消息，命中规则自动撤回并警告。",
                new[] { "处理动作在后台「群卡片监控设置」配置" }),
            new MenuFeature("群名片监控", "检测群成员名片是否违规。",
                new[] { "处理动作在后台「群名片监控设置」配置" }, "官方通道无法修改他人名片，仅支持提醒/禁言/踢出"),
            new MenuFeature("视频监控", "视频抽帧 AI 审核，命中规则自动撤回并警告。",
                new[] { "抽帧与处理动作在后台「视频监控设置」配置" }),
            new MenuFeature("语音监控", "语音消息腾讯云音频审核，命中规则自动撤回并警告。",
                new[] { "处理动作在后台「语音监控设置」配置" }, "密钥在后台「AI审核模型设置 → 语音审核」填写"),
            new MenuFeature("转发文字监控", "转发消息中的文字审核，命中规则自动处理。",
                new[] { "处理动作在后台「转发文字监控设置」配置" }),
            new MenuFeature("转发图片监控", "转发消息中的图片审核，命中规则自动处理。",
                new[] { "处理动作在后台「转发图片监控设置」配置" }),
            new MenuFeature("转发视频监控", "转发视频抽帧审核，命中规则自动处理。",
                new[] { "处理动作在后台「转发视频监控设置」配置" }),
            new MenuFeature("转发语音监控", "转发消息中的语音审核，命中规则自动处理。",
                new[] { "处理动作在后台「转发语音监控设置」配置" }),
            new MenuFeature("转发图片文字监控", "转发图片中的文字按转发文字监控的阈值审核。",
                new[] { "处理动作在后台「转发图片文字监控设置」配置" }),
            new MenuFeature("转发词库监控", "转发消息文字命中关键词触发处理。",
                new[] { "关键词在后台「转发词库监控设置」配置" }),
            new MenuFeature("转发群二维码监控", "转发图片/视频中的二维码检测并处理。",
                new[] { "在后台「转发群二维码监控设置」配置" }),
            new MenuFeature("监控所有转发二维码", "转发消息全类型二维码检测，视频抽帧逐帧识别。",
                new[] { "在后台「监控所有转发二维码设置」配置" }),
            new MenuFeature("转发群卡片监控", "检测转发的群卡片消息，命中规则自动处理。",
                new[] { "处理动作在后台「转发群卡片监控设置」配置" }),
        }),
    };

    /// <summary>功能总数（菜单卡片分母）</summary>
    public static int TotalCount => Categories.Sum(c => c.Features.Length);

    /// <summary>
    /// Exact, case-sensitive match on the category name; returns null when none matches, and ForArg
    /// relies on that null to try features next.
    /// </summary>
    public static MenuCategory FindCategory(string name)
    {
        foreach (var c in Categories)
            if (c.Name == name) return c;
        return null;
    }

    /// <summary>
    /// Searches every category in order and returns the first feature with this exact name, or
    /// null.
    /// </summary>
    public static MenuFeature FindFeature(string name)
    {
        foreach (var cat in Categories)
            foreach (var f in cat.Features)
                if (f.Name == name) return f;
        return null;
    }

    /// <summary>
    /// Uses the same scan as FindFeature, so for any name it finds, this returns the category that
    /// holds it; for unknown names it returns null.
    /// </summary>
    public static MenuCategory CategoryOf(string featureName)
    {
        foreach (var cat in Categories)
            foreach (var f in cat.Features)
                if (f.Name == featureName) return cat;
        return null;
    }
}
