/*
 * Converts timer-message entries between line-based editor text and TimerMessageItem lists, and
 * decides which entries apply. Parse checks each line for three fields, a clock time, non-empty
 * content and no banned image syntax. It collects one error per bad line and keeps going. ToText
 * writes items back in the same format, escaping newlines as \n so Parse can read them again.
 * Resolve runs stored entries through ToText and then Parse to recheck them; with no entries it
 * falls back to parsing the legacy text setting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace MelreRix.Services
{
    /// <summary>
    /// 定时消息条目的文本格式：每行 HH:mm|||群号|||内容（群号可留空，内容里 \n 表示换行）。
    /// </summary>
    public static class TimerMessageParser
    {
        private const string Sep = "|||";

        /// <summary>禁用的图片写法：CQ 码、&lt;img&gt; 标签、file:// 地址、指向非公网 URL（本地路径）的 markdown 图片。</summary>
        private static readonly Regex ForbiddenImageRegex = new(
            @"\[CQ:|<img\b|file://|!\[[^\]]*\]\((?!\s*https?://)[^)]*\)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>解析编辑框文本：返回有效条目与逐行错误说明（空行和 # 开头的注释行跳过）。</summary>
        public static (List<TimerMessageItem> items, List<string> errors) Parse(string text)
        {
            var items = new List<TimerMessageItem>();
            var errors = new List<string>();
            // Normalising CRLF first keeps a trailing \r out of the content. Error line numbers
            // count every raw line, including skipped blank and comment lines.
            var lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                string where = $"第 {i + 1} 行";
                // Content may itself contain "|||", so only the first two separators split.
                var parts = line.Split(Sep, 3);
                if (parts.Length < 3)
                {
                    errors.Add($"{where}：格式应为 HH:mm|||群号|||内容");
                    continue;
                }
                // A full-width colon is accepted, and "9:05" parses through "H:mm" and is stored
                // as "09:05".
                if (!DateTime.TryParseExact(parts[0].Trim().Replace('：', ':'), new[] { "H:mm", "HH:mm" },
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
                {
                    errors.Add($"{where}：时间「{parts[0].Trim()}」无效，应为 HH:mm（00:00~23:59）");
                    continue;
                }
                // A literal backslash-n typed in the editor becomes a real newline, reversing what
                // ToText writes.
                var content = parts[2].Trim().Replace("\\n", "\n");
                if (string.IsNullOrWhiteSpace(content))
                {
                    errors.Add($"{where}：内容为空");
                    continue;
                }
                if (ContainsForbiddenImageSyntax(content))
                {
                    errors.Add($"{where}：含禁用图片语法（CQ 码/<img>/本地路径），请改用 ![说明](https://公网图片URL)");
                    continue;
                }
                // Group ids are not validated; full-width commas become ASCII commas, and an empty
                // field stays empty.
                items.Add(new TimerMessageItem
                {
                    // MainWindow matches entries against the armed time formatted as HH:mm.
                    Time = time.ToString("HH:mm"),
                    GroupIds = parts[1].Trim().Replace('，', ','),
                    Content = content
                });
            }
            return (items, errors);
        }

        /// <summary>把条目写回编辑框文本（与 Parse 互逆：换行写成 \n）。</summary>
        public static string ToText(List<TimerMessageItem>? items)
        {
            return string.Join("\n", (items ?? new List<TimerMessageItem>()).Select(i =>
                $"{i.Time}{Sep}{i.GroupIds}{Sep}{(i.Content ?? "").Replace("\r\n", "\n").Replace("\n", "\\n")}"));
        }

        /// <summary>
        /// 取实际生效的定时条目：优先 TimerMessages（按编辑框规则重新校验，坏条目进警告）；
        /// 条目为空时用旧版「定时文字内容」（同样按行格式解析，群号留空→全局目标群）。
        /// 第三项表示是否用了旧版文案。
        /// </summary>
        public static (List<TimerMessageItem> items, List<string> warnings, bool usedLegacy) Resolve(AppConfig config)
        {
            // Entries may arrive from cloud sync or a hand-edited config file, so they are checked
            // again with the same rules as the editor.
            if (config.TimerMessages != null && config.TimerMessages.Count > 0)
            {
                // Each stored item becomes one line, so a line number equals the entry's position.
                // Replacing 行 with 条 turns "第 3 行" into "第 3 条". Invalid entries are dropped from
                // the returned list.
                var (items, errors) = Parse(ToText(config.TimerMessages));
                return (items, errors.Select(e => e.Replace("行", "条")).ToList(), false);
            }
            // An empty legacy setting yields no items, and usedLegacy is false.
            if (string.IsNullOrWhiteSpace(config.TimerTextContent))
                return (new List<TimerMessageItem>(), new List<string>(), false);
            var (legacy, legacyErrors) = Parse(config.TimerTextContent);
            // usedLegacy is true even when every legacy line fails and no items come back.
            return (legacy, legacyErrors.Select(e => "旧版定时文字内容" + e).ToList(), true);
        }

        /// <summary>内容是否含禁用的图片写法（CQ 码 / &lt;img&gt; / 本地路径）。</summary>
        public static bool ContainsForbiddenImageSyntax(string? content)
        {
            return !string.IsNullOrEmpty(content) && ForbiddenImageRegex.IsMatch(content);
        }
    }
}
