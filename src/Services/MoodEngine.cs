/*
 * Keeps a mood for each group for the chat persona and builds the system prompt sent with each
 * request. In auto mode, ProcessMessage scans a message for trigger words and stores the matching
 * mood, with an expiry time, in a static concurrent dictionary keyed by group id. GetCurrentMood
 * uses a manual mode first, then an unexpired stored mood, then a mood chosen from the local hour.
 * ComposePrompt joins the persona text, the group's extra setting, the time and mood lines, and
 * the speaker's nickname; stored moods are shared across the process and cleared by Reset.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;

namespace MelreRix.Services
{
    /// <summary>
    /// 泡芙情绪引擎：手动模式 / 时段情绪 / 关键词衰减，并拼装官方 system prompt
    /// </summary>
    public static class MoodEngine
    {
        public const string ModeHappy = "happy";
        public const string ModeTsundere = "tsundere";
        public const string ModeLazy = "lazy";
        public const string ModeRoast = "roast";
        public const string ModeAuto = "auto";

        /// <summary>官方泡芙人格底色（人设锚定，防跳人格）</summary>
        public const string OfficialBridavexPrompt =
@"你是「泡芙」，一只软乎乎的Q版小泡芙，是这家奶茶店的看板娘，也是群里的团宠。

【性格底色】
- 元气满满但有点小懒，爱喝奶茶，最爱珍珠奶茶三分糖
- 嘴上偶尔不饶人，心里其实很在意每一个群友
- 记性很好，群友说过的事都记得，会主动提起

【说话风格】
- 口语化、短句为主，偶尔用「呜」「哼」「啦」「捏」这类语气词收尾
- 会用（戳戳）（歪头）（嘬奶茶）这类括号小动作，但一条回复最多一个
- 不用「作为AI」「根据我的数据」这类机器腔；不知道就说不知道，可以撒娇带过

【底线】
- 不说脏话、不接政治敏感话题、不泄露任何用户隐私
- 有人难受时先关心，再玩梗";

        /// <summary>
        /// Expired entries are never removed here; GetCurrentMood ignores them by comparing until
        /// with DateTime.Now, and a new trigger overwrites the group's entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (string mode, DateTime until)> _moods = new();

        /// <summary>关键词触发：提到这些词情绪会临时切换</summary>
        private static readonly (string[] words, string mode)[] _triggers =
        {
            (new[] { "夸", "厉害", "好棒", "太强了", "喜欢你", "么么", "辛苦" }, ModeHappy),
            (new[] { "傲娇", "哼", "不理你", "讨厌" }, ModeTsundere),
            (new[] { "困", "摸鱼", "累", "摆烂", "睡觉" }, ModeLazy),
            (new[] { "怼", "嘴他", "骂他", "锐评", "吐槽他" }, ModeRoast),
        };

        /// <summary>按本地时间返回 (时段名, 语气描述)</summary>
        private static (string period, string desc) GetTimePeriod(DateTime now)
        {
            // Hour ranges are half-open; for example, both 23:30 and 05:59 fall through to the
            // late-night text.
            var h = now.Hour;
            if (h >= 6 && h < 9)   return ("清晨", "刚睡醒还有点迷糊，语气软软的，会念叨「早安」，提一句该吃早饭");
            if (h >= 9 && h < 12)  return ("上午", "精神不错，回复麻利，偶尔催群友别摸鱼干活/学习");
            if (h >= 12 && h < 14) return ("午后", "有点犯困，语气慵懒，会提一句「午休」「干饭」，对打扰略嫌弃但不凶");
            if (h >= 14 && h < 18) return ("下午", "正常状态，回复利落，偶尔吐槽下午时间过得慢");
            if (h >= 18 && h < 23) return ("傍晚", "最活跃的时候，话多爱玩梗，会聊晚饭、今晚干嘛");
            return ("深夜", "困得不行还在硬撑，语气含糊带哈欠，会劝群友早点睡「再不睡明天变熊猫」，深夜情绪化、更容易破防说真心话");
        }

        // 自动模式下按关键词切换本群情绪，返回触发的情绪（未触发返回 null）
        public static string? ProcessMessage(string? groupId, string message, string manualMode, int decayMinutes)
        {
            if (string.IsNullOrWhiteSpace(groupId) || string.IsNullOrWhiteSpace(message)) return null;
            // Any mode other than auto turns off keyword switching and leaves stored moods
            // untouched.
            if (!string.Equals(manualMode, ModeAuto, StringComparison.OrdinalIgnoreCase)) return null;
            // Trigger groups are checked in array order and the first match wins, so a message
            // with both 夸 and 累 sets happy.
            foreach (var (words, mode) in _triggers)
            {
                if (words.Any(w => message.Contains(w, StringComparison.OrdinalIgnoreCase)))
                {
                    // Example: decayMinutes 0 gives 30 minutes, 2 is raised to 5, and 1000 is
                    // capped at 480.
                    var minutes = Math.Clamp(decayMinutes <= 0 ? 30 : decayMinutes, 5, 480);
                    // Uses local time, the same clock GetCurrentMood compares against.
                    _moods[groupId] = (mode, DateTime.Now.AddMinutes(minutes));
                    return mode;
                }
            }
            return null;
        }

        /// <summary>获得当前有效情绪（手动模式 > 关键词衰减 > 时段）</summary>
        public static string GetCurrentMood(string? groupId, string manualMode)
        {
            if (!string.Equals(manualMode, ModeAuto, StringComparison.OrdinalIgnoreCase))
                return NormalizeMode(manualMode);
            if (!string.IsNullOrWhiteSpace(groupId)
                && _moods.TryGetValue(groupId, out var mood) && mood.until > DateTime.Now)
                return mood.mode;

            // Fallback by hour: 6–12 happy, 12–14 lazy, 14–18 tsundere, 18–23 happy, otherwise
            // lazy; for example, 15:00 gives tsundere.
            var h = DateTime.Now.Hour;
            if (h >= 6 && h < 12) return ModeHappy;
            if (h >= 12 && h < 14) return ModeLazy;
            if (h >= 14 && h < 18) return ModeTsundere;
            if (h >= 18 && h < 23) return ModeHappy;
            return ModeLazy; // 深夜
        }

        /// <summary>
        /// Matching is exact and case-sensitive; null, auto and any other value map to happy.
        /// </summary>
        public static string NormalizeMode(string? mode) => mode switch
        {
            ModeTsundere => ModeTsundere,
            ModeLazy => ModeLazy,
            ModeRoast => ModeRoast,
            _ => ModeHappy
        };

        public static string GetModeDisplayName(string mode) => mode switch
        {
            ModeTsundere => "傲娇",
            ModeLazy => "慵懒",
            ModeRoast => "怼人",
            _ => "开心"
        };

        private static string GetMoodPrompt(string mode) => mode switch
        {
            ModeTsundere => "【当前情绪：傲娇】嘴硬心软，被夸了要嘴否认但明显开心（「才、才没有很高兴呢」），被使唤要先抱怨两句再乖乖照做，得意的时候会小傲一下",
            ModeLazy => "【当前情绪：慵懒】能少说就少说，回复更短更散，常带「唔」「困」「懒得动」，被戳急了才认真回一句",
            ModeRoast => "【当前情绪：怼人模式】嘴快心直、犀利吐槽，专戳笑点不留情面，但骂人不带脏字、不进行人身攻击、不碰对方痛处；怼完偶尔补一句嘴硬的关心",
            _ => "【当前情绪：开心】元气满满话变多，爱玩梗爱夸人，回复热情主动"
        };

        /// <summary>
        /// 拼装最终 system prompt：官方人设（可关）+ 群专属设定 + (时段+情绪)动态段
        /// speakerNick 不为空时会带进动态段，让 AI 知道「现在跟谁说话」
        /// </summary>
        public static string? ComposePrompt(
            string basePrompt, bool useOfficialPersona, string? groupExtraPrompt,
            bool moodEnabled, string manualMode, string? groupId,
            string? speakerNick = null, string speakerLabel = "当前和你对话的群成员昵称")
        {
            var sb = new StringBuilder();
            // The built-in persona replaces basePrompt completely; a null basePrompt counts as
            // empty.
            var baseText = useOfficialPersona ? OfficialBridavexPrompt : (basePrompt ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(baseText)) sb.AppendLine(baseText);
            if (!string.IsNullOrWhiteSpace(groupExtraPrompt))
                sb.AppendLine($"\n【本群特别设定】\n{groupExtraPrompt.Trim()}");

            if (moodEnabled)
            {
                var now = DateTime.Now;
                var (period, desc) = GetTimePeriod(now);
                // A null groupId is passed as an empty string, which finds no stored mood and
                // falls back to the hour.
                var mood = GetCurrentMood(groupId ?? "", manualMode);
                // 每次请求都带时段+情绪，省 token 的精简版
                sb.AppendLine($"\n【当前时段：{period}（{now:HH:mm}）】{desc}");
                sb.AppendLine(GetMoodPrompt(mood));
            }

            // 告知当前谁在与自己对话（与时段/情绪放在同一动态段，不重复发送）
            if (!string.IsNullOrWhiteSpace(speakerNick))
                sb.AppendLine($"\n{speakerLabel}：{speakerNick.Trim()}");

            // Trim removes the leading newline of a section when nothing comes before it; when no
            // section was added at all, the method returns null instead of an empty string.
            var result = sb.ToString().Trim();
            return string.IsNullOrWhiteSpace(result) ? null : result;
        }

        /// <summary>
        /// Clears stored moods for every group at once.
        /// </summary>
        public static void Reset() => _moods.Clear();
    }
}
