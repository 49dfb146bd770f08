namespace MelreRix.Services;

/// <summary>
/// 定时任务「未指定群」时的目标群解析结果（按优先级：配置目标群 → 监控群 → 运行时登记群）。
/// </summary>
public sealed class TargetGroupResolution
{
    public List<string> Groups { get; } = new();

    /// <summary>本次采用的来源说明（如「配置目标群」）</summary>
    public string Source { get; set; } = "无";

    /// <summary>被过滤掉的真实群号（不会作为官方 openid 发送）</summary>
    public List<string> RejectedLegacyGroupNumbers { get; } = new();
}

/// <summary>定时任务目标群的解析与清洗（纯逻辑，便于离线单元测试同步）。</summary>
public static partial class ScheduledTargetGroupResolver
{
    /// <summary>
    /// Splits on commas and line breaks, e.g. "a, b\nc" gives [a, b, c]; null or blank input gives
    /// an empty list.
    /// </summary>
    public static List<string> ParseGroupsSetting(string? groupsSetting)
    {
        if (string.IsNullOrWhiteSpace(groupsSetting))
            return new List<string>();
        return groupsSetting.Split(new[] { ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(g => g.Trim())
            .Where(g => !string.IsNullOrEmpty(g))
            .ToList();
    }

    /// <summary>
    /// 按配置解析目标群：设置里的群与监控群先经 AppConfig.ResolveGroupId 解析为 openid（只解析到未失效的群），
    /// 再按来源优先级挑选；运行时登记群（含已失效的）作为最后的回落。
    /// </summary>
    public static TargetGroupResolution Resolve(AppConfig config, string? groupsSetting, IEnumerable<string> runtimeGroups, Func<string, bool> isGone)
    {
        var runtime = runtimeGroups.ToList();
        // Groups already marked gone are kept out of the set used for resolving ids, so a name
        // or number is not mapped onto a dead group.
        var valid = runtime.Where(g => !isGone(g)).ToList();
        // Resolved ids are joined with commas because Resolve takes the explicit setting as a
        // single string.
        var explicitValue = string.Join(",", ParseGroupsSetting(groupsSetting).Select(g => config.ResolveGroupId(g, valid)));
        var monitored = config.MonitoredGroups?.Select(g => config.ResolveGroupId(g, valid)).ToList();
        return Resolve(explicitValue, monitored, runtime, config.QQOfficialEnabled);
    }

    /// <summary>
    /// Tries each source in order and returns at the first that yields any group; in official mode
    /// a source whose entries are all rejected falls through to the next.
    /// </summary>
    public static TargetGroupResolution Resolve(
        string? groupsSetting,
        IEnumerable<string>? monitoredGroups,
        IEnumerable<string>? runtimeGroups,
        bool officialMode)
    {
        var result = new TargetGroupResolution();

        var explicitTargets = ParseGroupsSetting(groupsSetting);
        if (TryAccept(result, explicitTargets, officialMode, "配置目标群"))
            return result;

        var monitored = (monitoredGroups ?? Array.Empty<string>()).ToList();
        if (monitored.Count > 0 && TryAccept(result, monitored, officialMode, "监控群"))
            return result;

        // Runtime groups are the last fallback and skip the real-number filter, so they are used
        // even in official mode.
        var runtime = (runtimeGroups ?? Array.Empty<string>())
            .Where(g => !string.IsNullOrWhiteSpace(g))
            .ToList();
        if (runtime.Count > 0)
        {
            result.Groups.AddRange(runtime);
            result.Source = "运行时登记群";
        }

        // If nothing matched, Groups is empty and Source stays "无".
        return result;
    }

    private static bool TryAccept(
        TargetGroupResolution result,
        List<string> candidates,
        bool officialMode,
        string source)
    {
        if (candidates.Count == 0)
            return false;

        if (officialMode)
        {
            foreach (var group in candidates)
            {
                // In official mode, entries recognised as real group numbers go into the rejected
                // list, without duplicates, instead of the targets. Same test as the caller's
                // "not paired" warning, so a warned number is never sent to as an openid.
                if (AppConfig.LooksLikeQqGroupNumber(group))
                {
                    if (!result.RejectedLegacyGroupNumbers.Contains(group))
                        result.RejectedLegacyGroupNumbers.Add(group);
                    continue;
                }

                if (!result.Groups.Contains(group))
                    result.Groups.Add(group);
            }

            if (result.Groups.Count == 0)
                return false;
        }
        else
        {
            // Outside official mode candidates are taken as given, duplicates included.
            result.Groups.AddRange(candidates);
        }

        result.Source = source;
        return true;
    }
}
