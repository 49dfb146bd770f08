/*
 * Keeps a per-session rolling memory of a group chat. Messages evicted from the chat context are
 * appended to a log, and a five-minute timer feeds new log entries plus the previous summary to
 * the AI, which returns a JSON summary and a list of facts. Those are stored together with a
 * cursor (the last summarized log Id), so each run only picks up entries after that cursor. Before
 * a reply is sent, the stored summary and facts are formatted into a prompt block. Summaries are
 * also pushed to a server and pulled back at startup to fill sessions that have no local summary.
 */
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using MelreRix.Models;

namespace MelreRix.Services;

/// <summary>
/// 记忆编排：监听聊天上下文的挤出事件 → 写「群聊记录」；
/// 定时把新记录 + 旧摘要送给 AI 压缩成摘要 + 关于群友的事实条目；
/// 发消息前把「摘要 + 事实」作为记忆注入 system prompt。
/// </summary>
public static class MemoryService
{
    private static AppConfig? _config;
    private static Func<AiReplyService?> _aiProvider = () => null;
    private static System.Timers.Timer? _timer;
    /// <summary>
    /// Set of sessions currently being summarized, so overlapping timer ticks never summarize the
    /// same session twice at once.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> _busy = new();
    /// <summary>
    /// Starts at MinValue so the first summarization pass always runs the log trim.
    /// </summary>
    private static DateTime _lastTrimDate = DateTime.MinValue;

    public static void Init(AppConfig config, Func<AiReplyService?> aiProvider)
    {
        _config = config;
        _aiProvider = aiProvider;
        ChatContextManager.MessageEvicted += OnMessageEvicted;
        // Stops any previous timer before replacing it, so a repeated Init does not leave two
        // timers ticking.
        _timer?.Stop();
        _timer = new System.Timers.Timer(TimeSpan.FromMinutes(5)) { AutoReset = true };
        // The returned task is discarded; SummarizePendingAsync swallows its own exceptions, so
        // nothing escapes into the timer thread.
        _timer.Elapsed += (_, _) => { _ = SummarizePendingAsync(); };
        _timer.Start();
    }

    private static void OnMessageEvicted(string sessionKey, string role, string content)
    {
        MemoryStore.AppendLog(sessionKey, role, content);
    }

    public static async Task SummarizePendingAsync()
    {
        try
        {
            if (_config is null || !_config.AIMemoryEnabled)
                return;
            var ai = _aiProvider();
            if (ai is null)
                return;

            // 每天清理一次过老的聊天记录
            if (_lastTrimDate.Date != DateTime.Today)
            {
                _lastTrimDate = DateTime.Now;
                MemoryStore.TrimLogs(30);
            }

            // Keeps the configured interval within 10–200; for example, 5 becomes 10 and 500
            // becomes 200.
            int threshold = Math.Clamp(_config.AIMemorySummarizeEvery, 10, 200);
            var sessions = MemoryStore.GetSessionsPendingSummary(threshold);
            foreach (string session in sessions)
            {
                // A failed TryAdd means another tick is already working on this session, so it is
                // skipped until a later tick.
                if (!_busy.TryAdd(session, 1))
                    continue;
                try { await SummarizeSessionAsync(ai, session, threshold); }
                finally { _busy.TryRemove(session, out _); }
            }
        }
        catch { }
    }

    // 摘要失败计数：连续 3 次总结为空（模型解析失败/返回空）则强制推进游标，
    // 防止整段群聊记录永远卡住既不总结也不推进。
    private static readonly ConcurrentDictionary<string, int> _summaryFailCounts = new();

    private static async Task SummarizeSessionAsync(AiReplyService ai, string session, int threshold)
    {
        var (oldSummary, lastLogId) = MemoryStore.GetSummaryState(session);
        // Reads at most 150 entries after the stored cursor.
        var logs = MemoryStore.GetLogsSince(session, lastLogId, 150);
        // The threshold is clamped to at least 10, so this Min is always 10 and a session with
        // fewer new entries is left for later.
        if (logs.Count < Math.Min(threshold, 10))
            return;

        var sb = new System.Text.StringBuilder();
        if (!string.IsNullOrWhiteSpace(oldSummary))
            sb.AppendLine($"【此前的旧摘要】\n{oldSummary}\n");
        sb.AppendLine("【新的聊天记录】");
        foreach (var log in logs)
            sb.AppendLine($"{(log.Role == "assistant" ? "机器人" : "群友")}：{log.Content}");

        const string systemPrompt =
            "你是记忆压缩器。请阅读上面的群聊记录，输出严格的 JSON（不要 markdown 代码块），格式：\n" +
            "{\"summary\":\"150字以内的连贯摘要：聊过的话题、约定、重要事件、有意思的梗\",\"facts\":[\"关于具体群友的事实，每条一句话，要带昵称，如：老王喜欢被叫王哥；小林是程序员常加班\"]}\n" +
            "facts 列 1~8 条，没有值得记的就给空数组；summary 保留旧摘要中仍然重要的信息。";

        var (ok, reply, _) = await ai.ChatPlainAsync(sb.ToString(), systemPrompt);
        if (!ok || string.IsNullOrWhiteSpace(reply))
        {
            NoteSummaryFailure(session, oldSummary, logs);
            return;
        }

        try
        {
            string text = reply.Trim();
            // Cuts from the first '{' to the last '}' so wrapping text or code fences are dropped;
            // "ok {…} bye" parses only "{…}".
            int jsonStart = text.IndexOf('{');
            int jsonEnd = text.LastIndexOf('}');
            if (jsonStart < 0 || jsonEnd <= jsonStart)
            {
                NoteSummaryFailure(session, oldSummary, logs);
                return;
            }
            text = text[jsonStart..(jsonEnd + 1)];
            var obj = JObject.Parse(text);
            string newSummary = obj["summary"]?.ToString()?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(newSummary))
            {
                NoteSummaryFailure(session, oldSummary, logs);
                return;
            }

            // 解析成功：清掉失败计数
            _summaryFailCounts.TryRemove(session, out _);

            // The last fetched entry becomes the new cursor, so the next run starts after the
            // entries just summarized.
            long newLastId = logs[^1].Id;
            MemoryStore.SaveSummaryState(session, newSummary, newLastId);

            if (obj["facts"] is JArray facts)
            {
                foreach (var f in facts)
                {
                    string? line = f?.ToString()?.Trim();
                    // Skips facts shorter than four characters as too short to be useful.
                    if (!string.IsNullOrWhiteSpace(line) && line.Length >= 4)
                        MemoryStore.AddFact(session, "", line);
                }
            }

            // 把更新后的摘要按 session 异步备份到服务器（失败也不影响本地）。
            _ = PushArchiveToServerAsync(session, newSummary);
        }
        catch { NoteSummaryFailure(session, oldSummary, logs); }
    }

    /// <summary>记录一次总结失败；连续 3 次则强制推进游标，防止游标永卡。</summary>
    private static void NoteSummaryFailure(string session, string oldSummary, List<MelreRix.Services.MemoryStore.LogEntry> logs)
    {
        int n = _summaryFailCounts.AddOrUpdate(session, 1, (_, v) => v + 1);
        if (n < 3)
            return;
        // On the third failure the old summary is kept but the cursor moves past these logs, and
        // the count is then reset.
        if (logs.Count > 0)
            MemoryStore.SaveSummaryState(session, oldSummary, logs[^1].Id);
        _summaryFailCounts.TryRemove(session, out _);
    }

    // ===== 记忆注入 / 会话复原 =====

    public const string DefaultMemoryHeaderText = "【你的记忆】（下面是你亲身经历过、自然记住的聊天沉淀，是你自己的经历而非外部资料。聊天时像想起往事一样自然运用，不要逐字复述，更不要声明你在查看记忆或档案）";
    public const string DefaultMemorySummaryPrefix = "你记得最近你们聊过这些事：";
    public const string DefaultMemoryFactPrefix = "关于这些群友你还记得：";

    /// <summary>
    /// A non-blank configured text, trimmed, overrides the default; blank or missing falls back to
    /// the constant.
    /// </summary>
    private static string HeaderText => string.IsNullOrWhiteSpace(_config?.AIMemoryHeaderText) ? DefaultMemoryHeaderText : _config!.AIMemoryHeaderText.Trim();
    private static string SummaryPrefix => string.IsNullOrWhiteSpace(_config?.AIMemorySummaryPrefix) ? DefaultMemorySummaryPrefix : _config!.AIMemorySummaryPrefix.Trim();
    private static string FactPrefix => string.IsNullOrWhiteSpace(_config?.AIMemoryFactPrefix) ? DefaultMemoryFactPrefix : _config!.AIMemoryFactPrefix.Trim();

    /// <summary>生成注入 system prompt 的记忆段落；没有记忆返回 null。</summary>
    public static string? BuildMemoryInjection(string sessionKey)
    {
        if (string.IsNullOrWhiteSpace(sessionKey) || !_config!.AIMemoryEnabled)
            return null;
        try
        {
            var (summary, _) = MemoryStore.GetSummaryState(sessionKey);
            // Uses at most 15 facts, joined with the full-width "；" separator.
            var facts = MemoryStore.GetFacts(sessionKey, 15);
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(summary))
                parts.Add($"{SummaryPrefix}{summary}");
            if (facts.Count > 0)
                parts.Add($"{FactPrefix}{string.Join("；", facts.Select(f => f.Fact))}");
            if (parts.Count == 0) return null;
            // Output is the header line followed by the summary line and/or the facts line, each
            // on its own line.
            return HeaderText + "\n" + string.Join("\n", parts);
        }
        catch { return null; }
    }

    /// <summary>
    /// 启动时从服务器拉取记忆档案，本地还没有摘要的会话用它复原。
    /// 仅填空缺，不会覆盖本地已有摘要。失败静默忽略。
    /// </summary>
    public static async Task RestoreFromServerAsync()
    {
        try
        {
            if (_config is null || !_config.AIMemoryEnabled || string.IsNullOrWhiteSpace(_config.UserToken))
                return;
            var api = new ApiService();
            var (ok, items) = await api.GetMemoryArchivesAsync(_config.UserToken);
            if (!ok || items is null) return;
            foreach (var (sessionKey, summary) in items)
            {
                // Restores only where the local summary is blank and the server copy is not.
                if (string.IsNullOrWhiteSpace(MemoryStore.GetSummaryState(sessionKey).Summary)
                    && !string.IsNullOrWhiteSpace(summary))
                {
                    // Sets the cursor to the current highest log Id, so logs already stored
                    // locally are not summarized again on top of the restored summary.
                    MemoryStore.SaveSummaryState(sessionKey, summary, MemoryStore.GetMaxLogId(sessionKey));
                }
            }
        }
        catch { }
    }

    /// <summary>把本地最新摘要推送到服务器备份。后台 fire-and-forget 调用，失败静默忽略。</summary>
    private static async Task PushArchiveToServerAsync(string sessionKey, string summary)
    {
        try
        {
            if (_config is null || string.IsNullOrWhiteSpace(_config.UserToken))
                return;
            // Needs a user token; without one the push is skipped silently.
            var api = new ApiService();
            await api.SaveMemoryArchiveAsync(_config.UserToken, sessionKey, summary);
        }
        catch { }
    }
}
