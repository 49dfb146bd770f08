/*
 * Screens outgoing text before it is sent. Each http or https URL's host must match a configured
 * whitelist entry, and only when the filter switch is on, no filter word may appear,
 * case-insensitively. The first offending host or word ends the check and is named in the returned
 * reason. The URL check runs whether or not the word filter is enabled. CheckAsync wraps the
 * synchronous check in an already completed task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MelreRix.Models;

namespace MelreRix.Services
{
    /// <summary>
    /// QQ 官方群对外内容的敏感词 / 域名校验（rule_qq_sensitive_content.md）。
    /// 只在官方渠道的外发口调用（串行发送 + 主动消息），不动旧会话 / 定时 / 测试链路。
    /// 词库来自 rule.md §十二黑样本精选。
    /// </summary>
    public class ContentSafetyFilter
    {
        private readonly AppConfig _config;

        public ContentSafetyFilter(AppConfig config)
        {
            _config = config;
        }

        /// <summary>校验正文 / keyboard label / markdown 文本。</summary>
        public Task<(bool Pass, string Reason)> CheckAsync(string text)
        {
            return Task.FromResult(CheckCore(text));
        }

        private (bool Pass, string Reason) CheckCore(string text)
        {
            // Null, empty or whitespace-only text always passes.
            if (string.IsNullOrWhiteSpace(text))
                return (true, "");

            // 1) 域名白名单：文本里的每个 URL 的 host 必须命中白名单（本域名/子域名），否则拦截
            foreach (Match m in UrlRegex.Matches(text))
            {
                var host = ExtractHost(m.Value);
                // Matches from which no host can be extracted are skipped rather than blocked.
                if (host.Length == 0) continue;
                if (!IsWhitelisted(host))
                    return (false, "未报备域名:" + host);
            }

            // 2) 敏感词（自定义词库非空时替换默认词库）
            if (_config.QQOfficialContentFilterEnabled)
            {
                // Words are re-parsed from config on every check, so edits take effect on the next
                // message.
                foreach (var w in ParseWords(_config.QQOfficialFilterWords))
                {
                    if (text.Contains(w, StringComparison.OrdinalIgnoreCase))
                        return (false, "命中敏感词:" + w);
                }
            }

            return (true, "");
        }

        /// <summary>敏感词解析（可被测试验证）：custom 非空且移除空白行后非空则**仅**使用自定义
        /// （一行一个、去空白行；不与默认词库混合），否则返回默认词库。</summary>
        internal static IReadOnlyList<string> ParseWords(string? custom)
        {
            var customList = new List<string>();
            if (!string.IsNullOrWhiteSpace(custom))
            {
                // Splitting on '\n' and trimming also removes '\r', so "a\r\n\r\nb" yields ["a",
                // "b"].
                foreach (var raw in custom.Split('\n'))
                {
                    var t = raw.Trim();
                    if (t.Length > 0) customList.Add(t);
                }
            }
            // With no usable custom words the shared static default array is returned, exposed
            // read-only.
            return customList.Count > 0 ? customList : (IReadOnlyList<string>)DefaultWords;
        }

        private bool IsWhitelisted(string host)
        {
            var whitelist = _config.QQOfficialUrlWhitelist;
            // A null or empty whitelist blocks every URL.
            if (whitelist == null || whitelist.Count == 0) return false;
            foreach (var raw in whitelist)
            {
                var d = raw?.Trim().ToLowerInvariant() ?? "";
                if (d.Length == 0) continue;
                // Example: entry " .Example.com " becomes "example.com"; host "img.example.com"
                // matches, but "badexample.com" does not, because a dot is required before the
                // entry.
                d = d.TrimStart('.');
                if (host == d || host.EndsWith("." + d, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private static string ExtractHost(string url)
        {
            var schemeIdx = url.IndexOf("://", StringComparison.Ordinal);
            if (schemeIdx < 0) return "";
            var rest = url.Substring(schemeIdx + 3);
            var cutIdx = rest.IndexOfAny(new[] { '/', '?', '#' });
            var host = cutIdx < 0 ? rest : rest.Substring(0, cutIdx);
            var atIdx = host.LastIndexOf('@');
            if (atIdx >= 0) host = host.Substring(atIdx + 1);
            var portIdx = host.IndexOf(':');
            if (portIdx >= 0) host = host.Substring(0, portIdx);
            return host.ToLowerInvariant();
        }

        /// <summary>
        /// A match ends at whitespace, angle brackets, quotes, or the listed full-width
        /// punctuation, so trailing Chinese punctuation is not taken as part of the host.
        /// </summary>
        private static readonly Regex UrlRegex =
            new Regex(@"https?://[^\s<>""'，。【】]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // 内置敏感词库（rule.md §十二黑样本精选）
        private static readonly string[] DefaultWords = new[]
        {
            "裸聊", "援交", "约炮", "一夜情", "嫖娼", "卖淫", "招妓", "淫秽", "情色", "性服务",
            "赌博", "赌场", "博彩", "百家乐", "六合彩", "时时彩", "网络赌球", "押注平台", "赌资",
            "冰毒", "摇头丸", "K粉", "大麻", "吸毒", "贩毒", "迷药", "迷魂水",
            "刷单返利", "刷信誉", "电信诈骗", "钓鱼网站", "木马程序", "套现", "代办信用卡",
            "解冻费", "安全账户转账", "代开发票", "假发票", "办证刻章", "假钞", "洗钱",
            "传销", "资金盘", "庞氏骗局", "买枪", "枪支弹药", "军火", "爆炸装置",
            "管制刀具代购", "代孕", "卖肾", "器官买卖", "人口贩卖",
        };
    }
}
