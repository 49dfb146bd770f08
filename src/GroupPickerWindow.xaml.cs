/*
 * Shows a WPF window that lists groups whose id is a 32-hex-digit openid, lets the user pair each
 * with a numeric group number and remark, and copies or hands back the chosen ids. On load it
 * merges groups from the runtime registry, the identity cache, the cached text list and
 * MonitoredGroups, migrates legacy name-based data into pairings, renders, and rewrites
 * CachedGroupList before fetching missing names in the background. Refresh reloads without that
 * fetch, checks bot permission per group, then refetches names. The _inlineEditOpen flag is shared
 * between the inline editor and the background tasks so a re-render does not wipe a box being
 * typed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelreRix.Models;
using MelreRix.Services;
using WpfButton = System.Windows.Controls.Button;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using Brush = System.Windows.Media.Brush;
using CheckBox = System.Windows.Controls.CheckBox;
using Clipboard = System.Windows.Clipboard;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;

namespace MelreRix
{
    /// <summary>
    /// 群ID选择窗口
    /// <para>
    /// 官方通道没有 "群列表" 接口，群ID只能自动登记：
    /// 1. 客户端在线时把机器人拉进群；
    /// 2. 群里有人 @ 机器人一次。
    /// </para>
    /// <para>
    /// 群名称由机器人通过官方接口获取：打开窗口时补取缺名的群，点「刷新」时校验权限并重新获取群名。
    /// </para>
    /// 列表合并所有账号登记过的群。
    /// </summary>
    public partial class GroupPickerWindow : Window
    {
        /// <summary>
        /// One row of the list: the openid key and a display name that may be empty, in which case
        /// rendering falls back to the paired number or the openid; migration, fetches and
        /// SaveAlias overwrite the name in place.
        /// </summary>
        public class GroupInfo
        {
            public string GroupId { get; set; } = "";
            public string GroupName { get; set; } = "";
        }

        private readonly AppConfig _config;
        /// <summary>
        /// Receives the joined output text from Insert_Click; when no callback is given the insert
        /// button is hidden.
        /// </summary>
        private readonly Action<string> _onInsert;
        /// <summary>
        /// Appended to each output id only in BuildText, so it affects inserted text but not the
        /// clipboard copy.
        /// </summary>
        private readonly string _lineSuffix;
        /// <summary>
        /// The full, unfiltered list; the name fetchers and the permission refresh remove entries
        /// from it in place, and FilteredGroups may return this same instance.
        /// </summary>
        private List<GroupInfo> _groups = new();
        /// <summary>是否正在编辑群备注（内联输入框），此时跳过 RenderList，避免又刷新掉正在输入的框。</summary>
        private bool _inlineEditOpen;
        /// <summary>是否正在校验群权限（串行跑，避免重复点刷新）。</summary>
        private bool _permissionRefreshRunning;

        /// <summary>
        /// A non-empty intro replaces the XAML intro text; the fixed usage paragraphs are always
        /// appended after whichever text is there.
        /// </summary>
        public GroupPickerWindow(AppConfig config, Action<string>? onInsert = null, string lineSuffix = "", string? intro = null)
        {
            InitializeComponent();

            _config = config;
            _onInsert = onInsert;
            _lineSuffix = lineSuffix;

            if (!string.IsNullOrEmpty(intro)) IntroText.Text = intro;
            IntroText.Text = IntroText.Text.TrimEnd()
                + "\n每个群下方显示最近一条群消息，方便辨认（重启不丢）。"
                + "\n官方通道没有群列表接口：客户端在线时把机器人拉进群、或群里有人 @ 机器人，都会自动登记该群；若加群时客户端没开，需在群里 @ 机器人一次才会出现。点「刷新」可重新加载已登记的群并校验权限。"
                + "\n群名称由机器人通过官方接口自动获取（需在 q.qq.com 开放平台后台申请「获取群基本信息」接口，未申请前显示 openid，机器人收到消息后也会自动重试）；群主改了群名后点「刷新」立即更新。"
                + "\n点「✏️ 群号」填 QQ 群号完成配对（支持「群号/备注」一次填两个），之后全程序（日志、分群设置）都按群号显示，分群设置也能直接填群号。";

            if (_onInsert == null) InsertButton.Visibility = Visibility.Collapsed;

            Loaded += (_, _) => LoadGroups();
            // 远程配置应用后刷新列表
            AppConfig.RemoteConfigApplied += OnRemoteConfigApplied;
            // The handler is detached on Closed so the static event stops calling RenderList on a
            // closed window.
            Closed += (_, _) => AppConfig.RemoteConfigApplied -= OnRemoteConfigApplied;
        }

        private void OnRemoteConfigApplied()
        {
            // The static event may fire off the UI thread, so rendering goes through the
            // Dispatcher; it only re-renders the current _groups and does not reload them.
            if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(RenderList); return; }
            RenderList();
        }

        #region 窗口基础
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DragGuard.ShouldDrag(e))
                DragMove();
        }
        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void SearchBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            SearchBox.SelectAll();
        }
        #endregion

        #region 数据加载 / 渲染

        /// <summary>
        /// Rebuilds _groups from scratch, migrates, renders, then normalizes CachedGroupList to the
        /// union of the cached list and the runtime registry. skipNameFetch is true when called
        /// from Refresh, which fetches names itself after the permission pass.
        /// </summary>
        private void LoadGroups(bool skipNameFetch = false)
        {
            GroupActivityStore.ReloadFromDisk();   // 多窗口共享最后消息
            // 合并所有账号的群登记（运行时登记 + 身份缓存 + 缓存列表 + 全部账号的 MonitoredGroups）。
            // 若不合并其他账号的群，切账号后会像「群被清空」；只合并不删除缓存里的群。
            _groups = BuildMergedGroupList(_config);
            // 把列表里的历史数据迁移成群号配对（`群号/备注` 别名条目也会被修复进去）。
            MigrateLegacyEntries(_config, _groups);
            RenderList();

            // id|name 取「缓存列表 ∪ 运行时登记」的并集，运行时登记里有名字的优先；
            // 两份都没有名字的只登记ID，显示 openid。
            var cachedById = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var g in ParseCached(_config.CachedGroupList))
                cachedById[g.GroupId] = g.GroupName;
            foreach (var kv in RuntimeGroupRegistry.All())
            {
                // A registry entry without a name never overwrites a cached name; it only adds the
                // id with an empty name when no name exists yet.
                if (!string.IsNullOrWhiteSpace(kv.Value))
                    cachedById[kv.Key] = kv.Value;
                else if (string.IsNullOrWhiteSpace(cachedById.TryGetValue(kv.Key, out var c) ? c : null))
                    cachedById[kv.Key] = "";   // 只登记ID没名字 → 显示 openid
            }
            // 已判定失效的群不写回缓存
            var survivors = cachedById.Where(kv => QQOfficialService.ActiveInstance?.IsGroupInvalid(kv.Key) != true);
            var newCached = string.Join("\n", survivors.Select(kv => kv.Key + "|" + kv.Value));
            // Save is called only when the rebuilt text actually differs from the stored one.
            if (_config.CachedGroupList != newCached)
            {
                _config.CachedGroupList = newCached;
                _config.Save();
            }

            // Fire-and-forget: the fetch completes later and re-renders through the Dispatcher
            // unless an inline edit is open.
            if (!skipNameFetch)
                _ = FetchMissingGroupNamesAsync();
        }

        /// <summary>若有权限则重新拉取群名（解决群里改群名后本地缓存仍为旧名的问题）。</summary>
        private async Task RefreshGroupNamesAsync()
        {
            // Forces a name refetch for at most the first 25 groups in list order, awaiting one
            // call at a time; without an active service it does nothing.
            var officialForNames = QQOfficialService.ActiveInstance;
            if (officialForNames == null) return;

            var idsToFetch = _groups
                .Select(g => g.GroupId)
                .Take(25)
                .ToList();
            if (idsToFetch.Count == 0) return;

            bool fetchedAny = false;
            foreach (var id in idsToFetch)
            {
                var name = await officialForNames.FetchGroupNameAsync(id, forceRefresh: true);
                if (!string.IsNullOrEmpty(name)) fetchedAny = true;
            }

            bool removedAny = _groups.RemoveAll(g => officialForNames.IsGroupInvalid(g.GroupId)) > 0;
            // When nothing was fetched and nothing removed, the rows are left as they are and no
            // re-render happens.
            if (!fetchedAny && !removedAny) return;

            foreach (var g in _groups)
            {
                // Names are read back from RuntimeGroupRegistry and, unlike
                // FetchMissingGroupNamesAsync, replace any differing existing name, which is how a
                // changed group name reaches the list.
                if (RuntimeGroupRegistry.TryGetName(g.GroupId, out var n) && n.Length > 0 && g.GroupName != n)
                    g.GroupName = n;
            }
            // While an inline editor is open the re-render is skipped; the updated names show at
            // the next RenderList, for instance when the editor closes.
            if (_inlineEditOpen) return;
            if (!Dispatcher.CheckAccess()) Dispatcher.Invoke(RenderList);
            else RenderList();
        }

        /// <summary>
        /// Same flow as RefreshGroupNamesAsync, but only for up to 15 groups with a blank name, and
        /// afterwards it fills blanks only, never replacing an existing name.
        /// </summary>
        private async Task FetchMissingGroupNamesAsync()
        {
            var officialForNames = QQOfficialService.ActiveInstance;
            if (officialForNames == null) return;

            var missing = _groups
                .Where(g => string.IsNullOrWhiteSpace(g.GroupName))
                .Select(g => g.GroupId)
                .Take(15)
                .ToList();
            if (missing.Count == 0) return;

            bool fetchedAny = false;
            foreach (var id in missing)
            {
                var name = await officialForNames.FetchGroupNameAsync(id, forceRefresh: true);
                if (!string.IsNullOrEmpty(name)) fetchedAny = true;
            }

            bool removedAny = _groups.RemoveAll(g => officialForNames.IsGroupInvalid(g.GroupId)) > 0;
            if (!fetchedAny && !removedAny) return;

            foreach (var g in _groups)
                if (string.IsNullOrWhiteSpace(g.GroupName) &&
                    RuntimeGroupRegistry.TryGetName(g.GroupId, out var n) && n.Length > 0)
                    g.GroupName = n;
            if (_inlineEditOpen) return;
            if (!Dispatcher.CheckAccess()) Dispatcher.Invoke(RenderList);
            else RenderList();
        }

        /// <summary>
        /// Only ids of exactly 32 hex digits match, so a 6-digit group number or a 'number/remark'
        /// alias is rejected.
        /// </summary>
        private static readonly Regex OpenIdRegex = new(@"^[0-9A-Fa-f]{32}$", RegexOptions.Compiled);

        /// <summary>
        /// 合并群列表（只合并不删）：
        ///   1. 此次运行的运行时登记（每条带名称）
        ///   2. 身份缓存里登记过的群（名称取运行时登记）
        ///   3. 缓存列表（群ID|群名）
        ///   4. AppConfig.MonitoredGroups（**全部账号合并**，不依赖当前账号）
        /// 这样换账号不会让另一个号的群从列表消失；只收 32 位 openid，已判定失效的群不上列表。
        /// </summary>
        private static List<GroupInfo> BuildMergedGroupList(AppConfig config)
        {
            // Source order matters: the first source to give a non-empty name for an id wins,
            // because Add only fills a name that is still empty.
            var merged = new List<GroupInfo>();

            // 1. 此次运行的运行时登记
            foreach (var kv in RuntimeGroupRegistry.All())
                Add(kv.Key, kv.Value);

            // 2. 身份缓存里的群：群名取运行时登记，没有则留空（显示 openid）
            foreach (var key in IdentityCacheService.Instance.GetAllGroupKeys())
            {
                // The literal key '_c2c_' from the identity cache is excluded before Add.
                if (key == "_c2c_") continue;
                string name = RuntimeGroupRegistry.TryGetName(key, out var snapName) ? snapName : "";
                Add(key, name);
            }

            // 3. 缓存列表（群ID|群名）
            foreach (var g in ParseCached(config.CachedGroupList))
                Add(g.GroupId, g.GroupName);

            // 4. 全部账号的 MonitoredGroups
            foreach (var id in config.MonitoredGroups)
                Add(id, "");

            return merged;

            void Add(string id, string name)
            {
                id = id.Trim();
                name = (name ?? "").Trim();
                if (id.Length == 0) return;

                // 不是群 openid（32 位十六进制）的条目——`群号/备注` 别名、群号文本等，绝不上列表
                if (!OpenIdRegex.IsMatch(id)) return;
                // 已判定失效的群：任何途径再次登记都不出现在列表里
                if (QQOfficialService.ActiveInstance?.IsGroupInvalid(id) == true) return;

                // Duplicates match case-insensitively, so ids differing only in letter case
                // collapse into the first-seen row.
                int idx = merged.FindIndex(m => string.Equals(m.GroupId, id, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0)
                {
                    if (merged[idx].GroupName.Length == 0 && name.Length > 0) merged[idx].GroupName = name;
                    return;
                }
                merged.Add(new GroupInfo { GroupId = id, GroupName = name });
            }
        }

        /// <summary>启动后台迁移入口：把历史别名条目迁成群号配对（可能写盘）。</summary>
        internal static void RunStartupMigration(AppConfig config)
        {
            // Builds the merged list only to drive the migration and then discards it; any
            // exception is swallowed so the caller continues.
            try { MigrateLegacyEntries(config, BuildMergedGroupList(config)); } catch { }
        }

        /// <summary>
        /// One entry per line, split on the first '|': 'abc|My group' → (abc, My group); 'abc' →
        /// (abc, empty name); '|x' has the separator at index 0, so the whole line becomes the id.
        /// Blank lines and empty ids are dropped.
        /// </summary>
        private static List<GroupInfo> ParseCached(string text)
        {
            return (text ?? "").Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim()).Where(l => l.Length > 0)
                .Select(l =>
                {
                    int sep = l.IndexOf('|');
                    if (sep <= 0) return new GroupInfo { GroupId = l, GroupName = "" };
                    return new GroupInfo { GroupId = l[..sep].Trim(), GroupName = l[(sep + 1)..].Trim() };
                })
                .Where(g => g.GroupId.Length > 0)
                .ToList();
        }

        /// <summary>
        /// 把未配群号的群里的历史数据迁成群号配对：
        ///   1. 名字里带 `群号/备注` 别名 → 群号存入配对，备注是剩余部分
        ///   2. 名字是纯数字 → 当作群号迁移，名字清空
        ///   3. 名字等于缓存里某条以群号为键的旧条目的备注（且唯一、未被占用）→ 认领该群号
        /// 有变化就回写缓存列表。
        /// </summary>
        private static bool MigrateLegacyEntries(AppConfig config, List<GroupInfo> groups)
        {
            bool changed = false;
            // Numbers assigned in this pass, by any rule, so the remark rule never hands one of
            // them to another group.
            var takenNumbers = new HashSet<string>(StringComparer.Ordinal);
            // Mirror of CachedGroupList that is written back at the end; only the alias and
            // pure-number rules change it.
            var rows = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var g in ParseCached(config.CachedGroupList))
                rows[g.GroupId] = g.GroupName;

            // 以群号为键的旧条目：备注 → 群号列表
            var numbersByRemark = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            // Indexes rows keyed by a group number rather than an openid and having a remark; e.g.
            // '123456|Team' adds Team → [123456].
            foreach (var (id, remark) in rows)
            {
                if (AppConfig.LooksLikeGroupOpenId(id)) continue;
                if (!AppConfig.LooksLikeQqGroupNumber(id)) continue;
                if (remark.Length == 0) continue;
                if (!numbersByRemark.TryGetValue(remark, out var list))
                    numbersByRemark[remark] = list = new List<string>();
                list.Add(id);
            }

            foreach (var g in groups)
            {
                if (config.TryGetPairedNumber(g.GroupId, out var existingNum) && existingNum.Length > 0)
                    continue;   // 已有群号：绝不再拿名字当群号

                // 名字自带 "群号/备注" 别名结构 → 取群号+备注（分隔符 / 或 ／）
                var aliasMatch = NumberAliasRegex.Match(g.GroupName);
                // Example: name '123456/我的群' pairs 123456 and leaves '我的群' as the row name; the
                // full-width slash works the same way. The number needs 5 to 12 digits, so
                // '1234/x' does not match.
                if (aliasMatch.Success)
                {
                    config.SetGroupNumber(g.GroupId, aliasMatch.Groups[1].Value);
                    takenNumbers.Add(aliasMatch.Groups[1].Value);
                    g.GroupName = aliasMatch.Groups[2].Value.Trim();   // 剩余部分当备注
                    rows[g.GroupId] = g.GroupName;
                    changed = true;
                }
                // 名字字段是纯数字 → 当作群号迁走，名字清空，之后显示群真名
                else if (AppConfig.LooksLikeQqGroupNumber(g.GroupName))
                {
                    config.SetGroupNumber(g.GroupId, g.GroupName);
                    takenNumbers.Add(g.GroupName);
                    g.GroupName = "";
                    rows[g.GroupId] = g.GroupName;
                    changed = true;
                }
                // 名字等于某条旧群号条目的备注 → 认领该群号（同名多个群或号已被占用则不迁）
                else if (g.GroupName.Length > 0
                    && numbersByRemark.TryGetValue(g.GroupName, out var numbersForRemark)
                    && numbersForRemark.Count == 1
                    && !takenNumbers.Contains(numbersForRemark[0]))
                {
                    // Reached only when exactly one number carries this remark and it is not yet
                    // taken, so an ambiguous remark is ignored; this branch leaves the row name
                    // and rows unchanged and stores only the pairing.
                    config.SetGroupNumber(g.GroupId, numbersForRemark[0]);
                    takenNumbers.Add(numbersForRemark[0]);
                    changed = true;
                }
            }

            if (!changed) return false;

            // Rows with an empty name are written as a bare id, which ParseCached reads back as an
            // id with an empty name.
            var newText = string.Join("\n", rows.Select(kv => kv.Value.Length > 0 ? (kv.Key + "|" + kv.Value) : kv.Key));
            config.CachedGroupList = newText;

            config.Save();
            return true;
        }
        #endregion

        #region 渲染列表

        /// <summary>
        /// With a blank search the unfiltered list itself is returned; otherwise id and name match
        /// case-insensitively and the paired number by ordinal substring.
        /// </summary>
        private List<GroupInfo> FilteredGroups()
        {
            var kw = SearchBox.Text.Trim();
            if (kw.Length == 0) return _groups;
            // 搜索同时匹配已配对的 QQ 群号
            return _groups.Where(g =>
                g.GroupId.Contains(kw, StringComparison.OrdinalIgnoreCase) ||
                g.GroupName.Contains(kw, StringComparison.OrdinalIgnoreCase) ||
                (_config.TryGetPairedNumber(g.GroupId, out var pn) && pn.Contains(kw, StringComparison.Ordinal))
            ).ToList();
        }

        /// <summary>
        /// Rebuilds every row, so tick states and any open inline editor are discarded; the
        /// background name fetchers skip calling it while _inlineEditOpen is set.
        /// </summary>
        private void RenderList()
        {
            GroupListPanel.Children.Clear();
            var filtered = FilteredGroups();

            // The empty message depends on the unfiltered count; a search matching nothing still
            // shows the count header with no rows.
            if (_groups.Count == 0)
            {
                GroupListPanel.Children.Add(new TextBlock
                {
                    Text = "暂无已发现的群：官方通道没有群列表接口。请确认客户端在线时把机器人拉进群，或在群里 @ 机器人一次，即可自动登记该群",
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = (Brush)FindResource("TextMutedBrush"),
                    Margin = new Thickness(0, 20, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center
                });
                return;
            }

            GroupListPanel.Children.Add(new TextBlock
            {
                Text = $"共 {_groups.Count} 个群" + (filtered.Count != _groups.Count ? $"，匹配 {filtered.Count} 个" : ""),
                FontSize = 11,
                Foreground = (Brush)FindResource("TextMutedBrush"),
                Margin = new Thickness(0, 2, 0, 6)
            });

            foreach (var g in filtered)
            {
                // The GroupInfo in Tag is how SelectedGroups maps a ticked box back to its group.
                var check = new CheckBox
                {
                    FontSize = 12,
                    Margin = new Thickness(0, 3, 0, 3),
                    Tag = g,
                    VerticalContentAlignment = VerticalAlignment.Center
                };

                var inner = new StackPanel();
                var titleLine = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                bool hasPair = _config.TryGetPairedNumber(g.GroupId, out var pairedNumber) && pairedNumber.Length > 0;
                // Example: paired 123456 with name 'Team' → 'Team(123456)'; paired with no name →
                // '官方群(123456)'; unpaired with no name → '官方群 ' followed by the openid.
                var titleText = hasPair
                    ? (string.IsNullOrEmpty(g.GroupName) ? $"官方群({pairedNumber})" : $"{g.GroupName}({pairedNumber})")
                    : (string.IsNullOrEmpty(g.GroupName) ? $"官方群 {g.GroupId}" : $"{g.GroupName}({g.GroupId})");
                titleLine.Children.Add(new TextBlock
                {
                    Text = titleText,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center
                });
                var editBtn = new WpfButton
                {
                    Content = hasPair ? "✏️ 改群号" : "✏️ 群号",
                    Tag = g,
                    FontSize = 11,
                    Style = (Style)FindResource("AnimeButtonSecondary"),
                    Padding = new Thickness(8, 2, 8, 2),
                    Margin = new Thickness(8, 0, 0, 0),
                    // 让备注文字自然贴着按钮，按钮垂直居中对齐
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = "填 QQ 群号（全数字）建立配对；也可「群号/备注」一次填两个（如 123456/我的群）；留空=清除配对"
                };
                editBtn.Click += EditNumber_Click;
                titleLine.Children.Add(editBtn);
                inner.Children.Add(titleLine);

                AddLastMessageLine(inner, g.GroupId);
                // Rows without a name get a hint line: the identity-cache summary when present,
                // plus a pairing reminder for unpaired rows.
                if (string.IsNullOrEmpty(g.GroupName))
                {
                    IdentityCacheService.Instance.TryGetGroupSummary(g.GroupId, out var cachedSummary);
                    string hint = string.IsNullOrEmpty(cachedSummary)
                        ? (hasPair
                            ? "（已配对群号；群名称会在机器人收到消息后自动获取，未显示说明未申请「获取群基本信息」接口权限）"
                            : "（未配群号：点右侧「✏️ 群号」填写后，设置里可直接填群号）")
                        : (hasPair ? cachedSummary : cachedSummary + "\n未配群号：点右侧「✏️ 群号」填写");
                    inner.Children.Add(new TextBlock
                    {
                        Text = hint,
                        FontSize = 11,
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = (Brush)FindResource("TextMutedBrush"),
                        Margin = new Thickness(16, 0, 0, 0)
                    });
                }

                check.Content = inner;
                GroupListPanel.Children.Add(check);
            }
        }

        /// <summary>在群备注/ID 下方显示该群最后一条消息（用于辨认群）。优先用 GroupActivityStore
        /// （重启不丢），其次才是聊天上下文里最后一句 user 消息。</summary>
        private void AddLastMessageLine(WpfStackPanel outer, string groupId)
        {
            // The activity store entry is shown as is; the chat-context fallback is cut to 60
            // characters plus '…' (a 75-character message shows its first 60), and with neither
            // source no line is added.
            string nick, content;
            DateTime time;
            if (GroupActivityStore.TryGet(groupId, out var act) && !string.IsNullOrWhiteSpace(act.Content))
            {
                nick = string.IsNullOrWhiteSpace(act.Nick) ? "" : act.Nick + "：";
                content = act.Content;
                time = act.Time;
            }
            else
            {
                var m = ChatContextManager.GetContext(groupId).LastOrDefault(x => x.Role == "user" && !string.IsNullOrWhiteSpace(x.Content));
                if (m == null) return;
                nick = "";
                content = m.Content.Length > 60 ? m.Content[..60] + "…" : m.Content;
                time = m.Time;
            }

            // Messages from today show only the time, e.g. 14:05; older ones are prefixed with
            // month-day; the tooltip always has the full timestamp.
            string ts = time.Date == DateTime.Today ? time.ToString("HH:mm") : time.ToString("MM-dd HH:mm");

            outer.Children.Add(new TextBlock
            {
                Text = $"最后一条：{nick}{content}（{ts}）",
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("TextSecondaryBrush"),
                Margin = new Thickness(16, 2, 0, 0),
                ToolTip = $"{nick}{content}\n{time:yyyy-MM-dd HH:mm:ss}"
            });
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Select-all is cleared because the visible rows change, so it cannot appear ticked
            // over freshly rendered unticked rows.
            if (SelectAllCheck.IsChecked == true)
                SelectAllCheck.IsChecked = false;
            RenderList();
        }
        #endregion

        #region 刷新 / 编辑（别名）
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            LoadGroups(skipNameFetch: true);   // 先展示缓存，避免丢失离线登记的群
            // Fire-and-forget; the permission pass guards against overlapping clicks and disables
            // the button while it runs.
            _ = RefreshWithPermissionAsync();
        }

        private void SetRefreshStatus(string text)
        {
            // Re-enters itself through the Dispatcher when called from a non-UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => SetRefreshStatus(text));
                return;
            }
            RefreshStatusText.Text = text;
            RefreshStatusText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>逐个校验机器人在各群的权限，移除机器人已不在的群，再刷新群名。
        /// 未在线时只刷新群名。</summary>
        private async Task RefreshWithPermissionAsync()
        {
            // Without an active service, only names are refreshed and the running guard and button
            // state are not touched.
            var official = QQOfficialService.ActiveInstance;
            if (official == null)
            {
                // 未在线：仅刷新群名
                await RefreshGroupNamesAsync();
                return;
            }

            if (_permissionRefreshRunning) return;   // 上一轮校验还没跑完，别叠加
            _permissionRefreshRunning = true;
            RefreshButton.IsEnabled = false;
            try
            {
                // Iterates a snapshot so removals from _groups by the name fetchers during the
                // awaits do not disturb the loop.
                var snapshot = _groups.ToList();
                var noPermissionIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int checkedCount = 0;

                for (int i = 0; i < snapshot.Count; i++)
                {
                    var g = snapshot[i];
                    SetRefreshStatus($"正在校验群权限 {i + 1}/{snapshot.Count}：{g.GroupName}（约 2 秒/群，官方限频 30 QPM）");
                    var perm = await official.CheckGroupPermissionAsync(g.GroupId);
                    checkedCount++;
                    // 只有明确拒绝才算没权限；
                    // 其它结果多半是限频/接口故障，不能因此删掉有权限的群
                    if (perm == QQOfficialService.BotGroupPermission.NotAllowed)
                        noPermissionIds.Add(g.GroupId);
                }

                // 机器人已不在的群，直接从列表与缓存里去掉
                int removed = 0;
                if (noPermissionIds.Count > 0)
                {
                    // Removes the NotAllowed groups from the list, then from the runtime registry,
                    // identity cache and cached list so later loads do not bring them back.
                    removed = _groups.RemoveAll(g => noPermissionIds.Contains(g.GroupId));
                    RemoveInvalidFromCache(noPermissionIds);
                }

                // The status text is chosen by BotStateUnavailable as read after the loop.
                if (official.BotStateUnavailable)
                {
                    SetRefreshStatus("当前机器人无 bot_state 接口权限(11253)，无法按权限过滤，已保留全部群");
                }
                else
                {
                    SetRefreshStatus($"权限校验完成：{checkedCount} 个群已校验，移除 {removed} 个机器人已不在的群，正在刷新群名…");
                }

                await RefreshGroupNamesAsync();
                SetRefreshStatus(official.BotStateUnavailable
                    ? "校验结束：无接口权限，已保留全部群"
                    : $"刷新完成：共 {_groups.Count} 个有权限的群（已移除 {removed} 个）");
            }
            finally
            {
                // Runs even if a check throws, so the guard and button are always reset and the
                // list re-rendered.
                _permissionRefreshRunning = false;
                RefreshButton.IsEnabled = true;
                if (!Dispatcher.CheckAccess()) Dispatcher.Invoke(RenderList);
                else RenderList();
            }
        }

        private void RemoveInvalidFromCache(HashSet<string> ids)
        {
            // 运行时登记 + 身份缓存都剔除，否则失效群会在之后每次加载里悄悄回归
            foreach (var id in ids) RuntimeGroupRegistry.Remove(id);
            foreach (var id in ids) IdentityCacheService.Instance.RemoveGroup(id);
            // Unlike SaveAlias, rows without a name are written back as a bare id here.
            var kept = ParseCached(_config.CachedGroupList).Where(g => !ids.Contains(g.GroupId));
            var newCached = string.Join("\n", kept.Select(g => string.IsNullOrEmpty(g.GroupName) ? g.GroupId : (g.GroupId + "|" + g.GroupName)));
            if (_config.CachedGroupList != newCached)
            {
                _config.CachedGroupList = newCached;
                _config.Save();
            }
        }

        /// <summary>
        /// Walks from the button to its title line and the row's outer panel, matching the layout
        /// built in RenderList; any other layout makes the click do nothing.
        /// </summary>
        private void EditNumber_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not WpfButton b || b.Tag is not GroupInfo g) return;
            if (b.Parent is not WpfStackPanel line) return;
            if (line.Parent is not WpfStackPanel outer) return;

            _config.TryGetPairedNumber(g.GroupId, out var currentNumber);
            ShowInlineEditor(line, outer, currentNumber,
                "填 QQ 群号（全数字）；也可「群号/备注」一次填两个（如 123456/我的群）；留空=清除配对。按回车保存。",
                typed =>
                {
                    // Empty input clears the pairing by storing an empty number.
                    if (typed.Length == 0)
                    {
                        _config.SetGroupNumber(g.GroupId, "");
                        _config.Save();
                        return;
                    }
                    // 纯数字 → 填群号
                    if (AppConfig.LooksLikeQqGroupNumber(typed))
                    {
                        // The bare-number check runs before the alias pattern, so '123456' pairs
                        // without touching the remark.
                        _config.SetGroupNumber(g.GroupId, typed);
                        _config.Save();
                        return;
                    }
                    // 「群号/备注」→ 一次完成配对与备注
                    var aliasMatch = NumberAliasRegex.Match(typed);
                    // Example: '123456/我的群' pairs 123456 and stores the remark through SaveAlias,
                    // which also updates the row; '123456/' pairs and removes the remark.
                    if (aliasMatch != null && aliasMatch.Success)
                    {
                        _config.SetGroupNumber(g.GroupId, aliasMatch.Groups[1].Value);
                        SaveAlias(g.GroupId, aliasMatch.Groups[2].Value.Trim());
                        _config.Save();
                        return;
                    }
                    // Input matching no form only shows a warning; the pairing stays as it was and
                    // the editor's Done still re-renders.
                    ToastService.Show("群号应为 5~12 位数字", ToastType.Warning, ToastContainer);
                });
        }

        /// <summary>
        /// 在指定的 StackPanel `line` 里直接放一个 TextBox，用户就地编辑，省去弹窗。
        /// 触发时机：失焦 / 按回车 / Esc 取消。
        /// </summary>
        private void ShowInlineEditor(StackPanel line, StackPanel outer, string prefill, string hint, Action<string> commit)
        {
            var input = new WpfTextBox
            {
                Style = (Style)FindResource("AnimeTextBox"),
                Text = prefill,
                FontSize = 12,
                MinHeight = 26,
                Width = 300,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // Lets Done run at most once, so Enter followed by a focus loss commits only once.
            bool closed = false;
            // 打开期间后台刷新群名时跳过 RenderList，避免刷新掉正在输入的框
            _inlineEditOpen = true;
            void Done()
            {
                if (closed) return;
                closed = true;
                _inlineEditOpen = false;
                commit((input.Text ?? "").Trim());
                RenderList();
            }
            input.KeyDown += (_, args) =>
            {
                if (args.Key == Key.Enter) { Done(); }
                else if (args.Key == Key.Escape)
                {
                    // Escape sets closed before re-rendering, so a LostFocus raised when the box
                    // is removed does not commit the typed text.
                    closed = true;
                    _inlineEditOpen = false;
                    RenderList();
                }
            };
            input.LostFocus += (_, _) => Done();

            // 把 line 清空并放入 editor（hint 文字附在 editor 下方）
            line.Children.Clear();
            line.Children.Add(input);
            // The hint goes into the outer row panel under the title line and disappears at the
            // next RenderList.
            outer.Children.Add(new TextBlock
            {
                Text = hint,
                FontSize = 11,
                Foreground = (Brush)FindResource("TextMutedBrush"),
                Margin = new Thickness(0, 4, 0, 0)
            });
            input.Focus();
            input.SelectAll();
        }

        // 把群备注写入缓存列表（ID|备注），备注留空则删除该条
        private void SaveAlias(string groupId, string alias)
        {
            // Rewrites CachedGroupList through a dictionary, so duplicate ids collapse to the last
            // value, and every remaining row is written as 'id|name'.
            alias = (alias ?? "").Trim();
            var dict = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var g in ParseCached(_config.CachedGroupList))
                dict[g.GroupId] = g.GroupName;

            if (alias.Length > 0)
                dict[groupId] = alias;
            else
                dict.Remove(groupId);

            var newCached = string.Join("\n", dict.Select(kv => kv.Key + "|" + kv.Value));
            // When the text is unchanged, the row's name is also left untouched.
            if (_config.CachedGroupList == newCached) return;

            _config.CachedGroupList = newCached;
            _config.Save();
            var group = _groups.FirstOrDefault(x => x.GroupId == groupId);
            if (group != null) group.GroupName = alias;
        }
        #endregion

        #region 勾选 / 复制 / 插入
        private void SelectAll_Changed(object sender, RoutedEventArgs e)
        {
            bool selected = SelectAllCheck.IsChecked == true;
            // Only the currently rendered, filtered rows are ticked or cleared.
            foreach (var child in GroupListPanel.Children.OfType<CheckBox>())
                child.IsChecked = selected;
        }

        private List<GroupInfo> SelectedGroups()
        {
            var selected = GroupListPanel.Children.OfType<CheckBox>()
                .Where(c => c.IsChecked == true)
                .Select(c => (GroupInfo)c.Tag)
                .ToList();
            // With nothing ticked, the whole filtered list is used, so Copy and Insert act on
            // every visible group.
            return selected.Count > 0 ? selected : FilteredGroups();
        }

        /// <summary>输出用的群标识：已配对群号优先，没有则退回原始 openid。</summary>
        private string OutputId(GroupInfo g)
        {
            if (_config.TryGetPairedNumber(g.GroupId, out var paired) && paired.Length > 0) return paired;
            return g.GroupId;
        }

        /// <summary>该群是否填了群号（OutputId 不会回退 32 位原始ID）</summary>
        private bool HasPairedNumber(GroupInfo g)
        {
            return _config.TryGetPairedNumber(g.GroupId, out var s) && s.Length > 0;
        }

        private string BuildText(List<GroupInfo> groups)
        {
            // Example: suffix ',' with one paired group 123456 and one unpaired group yields
            // '123456,' and the openid followed by ',' on two lines.
            return string.Join("\n", groups.Select(g => OutputId(g) + _lineSuffix));
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            // Counted only to choose the toast wording between ticked rows and the fallback to all
            // visible rows.
            int checkedCount = GroupListPanel.Children.OfType<CheckBox>().Count(c => c.IsChecked == true);
            var selected = SelectedGroups();
            if (selected.Count == 0)
            {
                ToastService.Show("暂无可复制的群", ToastType.Warning, ToastContainer);
                return;
            }
            // 没填群号的群会复制 32 位原始ID（不是 QQ 群号）
            int unpaired = selected.Count(g => !HasPairedNumber(g));
            try
            {
                // Copy joins OutputId values without _lineSuffix; clipboard exceptions are caught
                // and shown as an error toast.
                Clipboard.SetText(string.Join("\n", selected.Select(OutputId)));
                string tip = unpaired > 0 ? $"（其中 {unpaired} 个未配群号，复制的是 32 位原始群ID）" : "";
                ToastService.Show(checkedCount > 0
                    ? $"已复制勾选的 {selected.Count} 个群号{tip}"
                    : $"未勾选，已复制全部 {selected.Count} 个群号（搜索过滤后的结果）{tip}",
                    unpaired > 0 ? ToastType.Warning : ToastType.Success, ToastContainer);
            }
            catch (Exception ex)
            {
                ToastService.Show("复制失败: " + ex.Message, ToastType.Error, ToastContainer);
            }
        }

        private void Insert_Click(object sender, RoutedEventArgs e)
        {
            var selected = SelectedGroups();
            if (selected.Count == 0)
            {
                ToastService.Show("暂无可插入的群", ToastType.Warning, ToastContainer);
                return;
            }
            // 没填群号的群会插入 32 位原始ID
            int unpaired = selected.Count(g => !HasPairedNumber(g));
            // Any unpaired group requires a Yes before inserting; any other answer leaves the
            // window open and inserts nothing.
            if (unpaired > 0)
            {
                var confirm = MessageBox.Show(
                    $"选中的 {selected.Count} 个群里有 {unpaired} 个还没配群号，插入的是 32 位原始群ID（仍能生效，但不是 QQ 群号）。\n\n建议先点每行右侧「✏️ 群号」配好群号再插入。\n\n仍然插入吗？",
                    "有群未配群号", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (confirm != MessageBoxResult.Yes) return;
            }
            // The window closes after handing the text to the callback.
            _onInsert?.Invoke(BuildText(selected));
            Close();
        }
        #endregion

        /// <summary>「群号/备注」别名结构：5~12 位数字 + / 或 ／，分隔符后面是备注</summary>
        private static readonly Regex NumberAliasRegex = new(@"^(\d{5,12})[/／](.*)$", RegexOptions.Compiled);
    }
}
