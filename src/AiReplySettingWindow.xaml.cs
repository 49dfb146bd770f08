/*
 * Provides the settings window for automatic AI replies. The window edits an AppConfig that the
 * caller passes in. On Loaded, LoadSettings copies each config value into its control and builds
 * the voice and persona lists. Four check boxes (AI reply, context memory, WenYiWen, stickers)
 * write and save their flag as soon as they change. All other edits stay in the controls until
 * Save_Click, which checks the per-group lines, parses and clamps every field, saves once and
 * closes. The test buttons read the unsaved control values, send probe requests and report through
 * RunToolTestAsync.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MelreRix.Models;
using MelreRix.Services;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using Brushes = System.Windows.Media.Brushes;

using WpfMessageBox = System.Windows.MessageBox;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfClipboard = System.Windows.Clipboard;

using WinForms = System.Windows.Forms;

namespace MelreRix
{
    public partial class AiReplySettingWindow : Window
    {
        /// <summary>
        /// The window reads and writes this config object in place. Changes are persisted only
        /// where _config.Save is called: in Save_Click, in the four instant toggles, and when
        /// LoadPersonasAsync stores a new persona cache.
        /// </summary>
        private readonly AppConfig _config;

        /// <summary>
        /// The config must be non-null: LoadSettings and every handler dereference it without
        /// checking.
        /// </summary>
        public AiReplySettingWindow(AppConfig config)
        {
            InitializeComponent();
            _config = config;

            // 加载完成后更新UI
            Loaded += (s, e) =>
            {
                // Controls are filled on Loaded rather than in the constructor. Setting a check
                // box here raises its Changed handler, but those handlers compare against _config
                // first, so syncing a value that already matches saves nothing and shows no toast.
                LoadSettings();
            };

            // AppConfig.OnControlOpacityChanged is a static event, so the subscription keeps this
            // window reachable from the event for as long as it stays attached.
            AppConfig.OnControlOpacityChanged += ApplyWindowOpacity;
            // Detaching on Closed releases the window from the static event and stops opacity
            // updates reaching a closed window.
            Closed += (s, e) => AppConfig.OnControlOpacityChanged -= ApplyWindowOpacity;
        }

        /// <summary>
        /// Copies every setting into its control. Null strings become empty text and numbers are
        /// shown through ToString. Combo boxes are set through SelectComboTag so that an unknown
        /// stored value falls back to a known tag. The persona list is loaded asynchronously at the
        /// end and does not block this method.
        /// </summary>
        private void LoadSettings()
        {
            // AI回复
            AIReplyEnabledCheck.IsChecked = _config.AIReplyEnabled;

            // API Base URL（CustomModelApiKeyBox 为 PasswordBox，用 .Password 赋值）
            CustomModelApiKeyBox.Password = _config.CustomModelApiKey ?? "";
            // Null model ID and base URL show as empty boxes. Save_Click writes back the trimmed
            // text, so an empty box is saved as an empty string rather than null.
            CustomModelIdBox.Text = _config.CustomModelId ?? "";
            AIApiBaseUrlBox.Text = _config.AIApiBaseUrl ?? "";

            // 回复延迟
            ReplyDelayMinBox.Text = _config.ReplyDelayMinSec.ToString();
            ReplyDelayMaxBox.Text = _config.ReplyDelayMaxSec.ToString();
            AIProbAtBox.Text = _config.AIReplyProbAtMentioned.ToString();
            AIProbNotAtBox.Text = _config.AIReplyProbNotMentioned.ToString();
            AISmoothingCheck.IsChecked = _config.AIReplySmoothingEnabled;
            AISmoothingCountBox.Text = _config.AIReplySmoothingSkipCount.ToString();
            AIQuietHoursBox.Text = _config.AIReplyQuietHours ?? "";
            AIBlockedUsersBox.Text = _config.AIReplyBlockedUsers ?? "";
            AIProbGroupBox.Text = _config.AIReplyProbGroupSettings ?? "";
            AIAtProbAtBox.Text = _config.AIReplyAtProbWhenAtMentioned.ToString();
            AIAtProbOthersBox.Text = _config.AIReplyAtProbOthers.ToString();
            AILinkFilterCheck.IsChecked = _config.AIReplyLinkFilterEnabled;
            AILinkRetryCheck.IsChecked = _config.AIReplyLinkRetryEnabled;
            AILinkRetryCountBox.Text = _config.AIReplyLinkRetryCount.ToString();

            // 上下文记忆
            AIContextMemoryCheck.IsChecked = _config.AIContextMemoryEnabled;
            // If the stored mode matches no item Tag, the "rounds" item is chosen; if that tag is
            // also absent, the combo keeps whatever selection it had.
            SelectComboTag(AIContextMemoryModeCombo, _config.AIContextMemoryMode, "rounds");
            AIContextRoundsBox.Text = _config.AIContextMaxRounds.ToString();
            AIContextEntriesBox.Text = _config.AIContextMaxEntries.ToString();
            AIContextIncludeTextCheck.IsChecked = _config.AIContextIncludeText;
            AIContextIncludeImagesCheck.IsChecked = _config.AIContextIncludeImages;
            AIContextIncludeVideosCheck.IsChecked = _config.AIContextIncludeVideos;
            SelectComboTag(AIContextVideoExtractModeCombo, _config.AIContextVideoExtractMode, "count");
            AIContextVideoExtractCountBox.Text = _config.AIContextVideoExtractCount.ToString();
            AIContextVideoExtractIntervalBox.Text = _config.AIContextVideoExtractIntervalSeconds.ToString();

            // AI 记忆
            AIMemoryCheck.IsChecked = _config.AIMemoryEnabled;
            AIMemorySummarizeBox.Text = _config.AIMemorySummarizeEvery.ToString();
            AIMemoryHeaderBox.Text = _config.AIMemoryHeaderText ?? "";
            AIMemorySummaryPrefixBox.Text = _config.AIMemorySummaryPrefix ?? "";
            AIMemoryFactPrefixBox.Text = _config.AIMemoryFactPrefix ?? "";

            // 特殊回复类型与延时
            foreach (var voice in Services.BridavexTTSService.AvailableVoices)
            {
                // Each voice's Value becomes the visible text and its Key becomes the Tag, which
                // is what Save_Click stores. The items must exist before the SelectComboTag call
                // below, or nothing could be selected.
                BridavexTTSVoiceCombo.Items.Add(new ComboBoxItem { Content = voice.Value, Tag = voice.Key });
            }
            // The stored voice name is matched against the voice keys case-insensitively, falling
            // back to the "zh-CN-YunxiNeural" key when it is unknown.
            SelectComboTag(BridavexTTSVoiceCombo, _config.BridavexTTSVoiceName, "zh-CN-YunxiNeural");
            BridavexTTSRateBox.Text = _config.BridavexTTSRate.ToString();
            AIVoiceProbBox.Text = _config.AIVoiceProbPercent.ToString();
            AIVoiceSmartPriorityCheck.IsChecked = _config.AIVoiceProbSmartPriority;
            SelectComboTag(AIAtVoicePolicyCombo, _config.AIAtVoicePolicy, "follow");
            AIVoiceProbGroupBox.Text = _config.AIVoiceProbGroupSettings ?? "";
            AIVoiceMaxStreakBox.Text = _config.AIVoiceMaxStreak.ToString();
            AIVoiceMaxTextLengthBox.Text = _config.AIVoiceMaxTextLength.ToString();
            AIVoiceShortMsgMaxLengthBox.Text = _config.AIVoiceShortMsgMaxLength.ToString();
            AIVoiceShortMsgProbBox.Text = _config.AIVoiceShortMsgProbPercent.ToString();
            AIVoiceNightCheck.IsChecked = _config.AIVoiceNightTextEnabled;
            AIVoiceNightHoursBox.Text = _config.AIVoiceNightHours ?? "";
            VoiceDelayMinBox.Text = _config.VoiceReplyDelayMinSec.ToString();
            VoiceDelayMaxBox.Text = _config.VoiceReplyDelayMaxSec.ToString();
            AIProactiveChatCheck.IsChecked = _config.AIProactiveChatEnabled;
            AIProactiveQuietBox.Text = _config.AIProactiveChatQuietMinutes.ToString();
            AIProactiveProbBox.Text = _config.AIProactiveChatProbability.ToString();
            AIProactiveCooldownBox.Text = _config.AIProactiveChatCooldownMinutes.ToString();

            // 心情系统
            AIMoodEngineCheck.IsChecked = _config.AIMoodEngineEnabled;
            // Mood mode uses the same tag lookup, with "auto" as the fallback.
            SelectMoodMode(_config.AIMoodManualMode);
            AIMoodDecayBox.Text = _config.AIMoodDecayMinutes.ToString();

            // AI人设（原“人格设定”改为文本框）
            PersonalityPromptBox.Text = _config.SystemPrompt ?? GetDefaultPersonality();
            // Refreshes the character counter and its warning colour for the text just loaded.
            UpdatePromptCharCount();

            // 识别当前人格属于哪个预设；都不匹配时选中「自定义」
            int detectedPreset = DetectPersonalityPreset(_config.SystemPrompt);
            // This runs after PersonalityPromptBox.Text is set. SelectPreset may overwrite that
            // text with the detected preset's full text, so the loaded text is put back right
            // after. The "custom" choice (5) keeps the loaded text.
            SelectPreset(detectedPreset >= 0 ? detectedPreset : 5);
            PersonalityPromptBox.Text = _config.SystemPrompt ?? GetDefaultPersonality();

            // The guard flag and extra per-group prompts are loaded after the preset selection, so
            // the preset handling above cannot touch them.
            PersonaGuardCheck.IsChecked = _config.AIPersonaGuardEnabled;
            GroupExtraPromptsBox.Text = _config.AIGroupExtraPrompts ?? "";

            // The follow-cloud flag is set before ApplyPersonaFollowCloudUi runs, because that
            // method reads the check box to decide whether to lock the persona combo.
            PersonaFollowCloudCheck.IsChecked = _config.AIPersonaFollowCloud;
            ApplyPersonaFollowCloudUi();
            // The discard starts the persona load without awaiting it, so LoadSettings finishes
            // while the list is still being fetched. LoadPersonasAsync reports its own errors in
            // PersonaHintText.
            _ = LoadPersonasAsync(false);

            // 表情包回复
            StickerEnabledCheck.IsChecked = _config.StickerReplyEnabled;
            StickerMatchUserMessageCheck.IsChecked = _config.StickerMatchUserMessage;
            StickerMatchAiReplyCheck.IsChecked = _config.StickerMatchAiReply;
            // A null folder shows as empty. SaveStickerSettings turns a blank box back into null.
            StickerFolderPathBox.Text = _config.StickerFolder ?? "";
            StickerOnlyGifCheck.IsChecked = _config.StickerOnlyGif;
            StickerAvoidRepeatCheck.IsChecked = _config.StickerAvoidRepeat;
            StickerAvoidRepeatCountBox.Text = _config.StickerAvoidRepeatCount.ToString();
            StickerRandomDelayCheck.IsChecked = _config.StickerRandomDelay;
            StickerDelayMinBox.Text = _config.StickerDelayMinSeconds.ToString();
            StickerDelayMaxBox.Text = _config.StickerDelayMaxSeconds.ToString();
            StickerProbabilityBox.Text = _config.StickerProbabilityPercent.ToString();
            StickerCooldownBox.Text = _config.StickerCooldownSeconds.ToString();
            StickerDebugLogCheck.IsChecked = _config.StickerDebugLog;
            StickerLearnCheck.IsChecked = _config.StickerLearnEnabled;
            StickerLearnThresholdBox.Text = _config.StickerLearnThreshold.ToString();
            StickerLearnMaxBox.Text = _config.StickerLearnMax.ToString();
            AIToolsCheck.IsChecked = _config.AIToolsEnabled;
            AIToolWebSearchCheck.IsChecked = _config.AIToolWebSearch;
            AIToolSearchUrlBox.Text = _config.AIToolWebSearchUrl ?? "";
            // Web search and weather API keys sit in PasswordBoxes, so they are set through
            // Password rather than Text, just like the model key.
            AIToolSearchKeyBox.Password = _config.AIToolWebSearchApiKey ?? "";
            AIToolSearchModelBox.Text = _config.AIToolWebSearchModel ?? "";
            AIToolWeatherCheck.IsChecked = _config.AIToolWeather;
            AIToolWeatherCustomCheck.IsChecked = _config.AIToolWeatherCustom;
            AIToolWeatherUrlBox.Text = _config.AIToolWeatherUrl ?? "";
            AIToolWeatherKeyBox.Password = _config.AIToolWeatherApiKey ?? "";
            // The weather format uses its own selector, which treats a blank value as "wttr".
            SelectWeatherFormat(_config.AIToolWeatherFormat);
            AIToolTimeCheck.IsChecked = _config.AIToolTime;
            AIToolWeatherKeywordsBox.Text = _config.AIToolWeatherKeywords ?? "";
            AIToolSearchKeywordsBox.Text = _config.AIToolSearchKeywords ?? "";
            AIToolTimeKeywordsBox.Text = _config.AIToolTimeKeywords ?? "";
            // The hints list the built-in keywords from AiReplyService, joined with the Chinese
            // enumeration comma, so the user can see what applies when a keyword box is left
            // empty.
            WeatherKeywordsHint.Text = "默认：" + string.Join("、", AiReplyService.DefaultWeatherKeywords);
            SearchKeywordsHint.Text = "默认：" + string.Join("、", AiReplyService.DefaultSearchKeywords);
            TimeKeywordsHint.Text = "默认：" + string.Join("、", AiReplyService.DefaultTimeKeywords);

            // 问一问
            WenYiWenCheck.IsChecked = _config.WenYiWenEnabled;
            // The questions are flattened into one editable line per item. SaveWenYiWenQuestions
            // parses the same format back, so the two methods must keep the same field order.
            WenYiWenQuestionsBox.Text = WenYiWenLinesText(_config.WenYiWenQuestions);
            WenYiWenTitleBox.Text = _config.WenYiWenTitleText ?? "";
            WenYiWenAnswerBox.Text = _config.WenYiWenAnswerText ?? "";
        }

        // ==================== 回复分群快捷按钮 ====================

        /// <summary>打开群选择窗，插入到「回复分群概率」列表</summary>
        private void PullGroups_Click(object sender, RoutedEventArgs e)
        {
            // The picker is modal and owned by this window. It gets InsertToProbGroup as its
            // callback, so whatever text it hands back is appended to the reply per-group
            // probability box.
            var picker = new GroupPickerWindow(_config, InsertToProbGroup, "|", "选择群后点「插入群号」，自动生成「群号|」行，补上被@概率与非@概率即可（如 100|30）")
            {
                Owner = this
            };
            picker.ShowDialog();
        }

        /// <summary>群选择窗回传：补到「回复分群概率」列表</summary>
        private void InsertToProbGroup(string text)
        {
            // A newline is added only when the box has non-blank text that does not already end in
            // one. For example, "123|30" plus "456|" becomes "123|30\n456|". Whitespace-only text
            // gets no separator, and the new text follows it directly.
            var current = AIProbGroupBox.Text;
            if (!string.IsNullOrWhiteSpace(current) && !current.EndsWith("\n"))
                current += "\n";
            AIProbGroupBox.Text = current + text;
            // The caret moves to the end, the box takes focus and scrolls down, so the user can
            // type the probabilities right after the inserted group ID.
            AIProbGroupBox.CaretIndex = AIProbGroupBox.Text.Length;
            AIProbGroupBox.Focus();
            AIProbGroupBox.ScrollToEnd();
        }

        /// <summary>打开群选择窗，插入到「语音分群概率」列表</summary>
        private void PullVoiceGroups_Click(object sender, RoutedEventArgs e)
        {
            // Same modal picker as above, but its callback appends to the voice per-group
            // probability box.
            var picker = new GroupPickerWindow(_config, InsertToVoiceProbGroup, "|", "选择群后点「插入群号」，自动生成「群号|」行，补上该群的语音回复概率即可（如 50）")
            {
                Owner = this
            };
            picker.ShowDialog();
        }

        /// <summary>群选择窗回传：补到「语音分群概率」列表</summary>
        private void InsertToVoiceProbGroup(string text)
        {
            // Same appending rule as InsertToProbGroup: a newline is inserted only after non-blank
            // text that lacks a trailing newline.
            var current = AIVoiceProbGroupBox.Text;
            if (!string.IsNullOrWhiteSpace(current) && !current.EndsWith("\n"))
                current += "\n";
            AIVoiceProbGroupBox.Text = current + text;
            // The caret, focus and scroll move to the end of the voice box so the voice
            // probability can be typed after the inserted ID.
            AIVoiceProbGroupBox.CaretIndex = AIVoiceProbGroupBox.Text.Length;
            AIVoiceProbGroupBox.Focus();
            AIVoiceProbGroupBox.ScrollToEnd();
        }

        // ==================== 分群 ID 误填校验 ====================

        private void AIProbGroupBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateGroupIdWarnings();

        /// <summary>
        /// All three TextChanged handlers call the same method, which recomputes all three warnings
        /// whichever box changed.
        /// </summary>
        private void AIVoiceProbGroupBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateGroupIdWarnings();

        /// <summary>
        /// The extra per-group prompts box takes part in the same unpaired-ID check as the two
        /// probability boxes.
        /// </summary>
        private void GroupExtraPromptsBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateGroupIdWarnings();

        /// <summary>
        /// Refreshes the warning text under each per-group box from the current text, so the
        /// warning appears or clears while the user types.
        /// </summary>
        private void UpdateGroupIdWarnings()
        {
            // TextChanged can be raised while the XAML is still being built, before these named
            // elements are assigned. Without this guard the first text set during initialisation
            // would dereference a null warning block.
            if (AIProbGroupWarningText == null || AIVoiceProbGroupWarningText == null) return;
            SetGroupIdWarning(AIProbGroupWarningText, FindUnpairedQqGroupNumbers(AIProbGroupBox.Text));
            SetGroupIdWarning(AIVoiceProbGroupWarningText, FindUnpairedQqGroupNumbers(AIVoiceProbGroupBox.Text));
            // The extra-prompts warning is guarded on its own, so if that block is absent only its
            // check is skipped.
            if (GroupExtraPromptWarningText != null)
                SetGroupIdWarning(GroupExtraPromptWarningText, FindUnpairedQqGroupNumbers(GroupExtraPromptsBox.Text));
        }

        /// <summary>
        /// An empty list hides the warning entirely. Otherwise it shows the total count and at most
        /// five IDs, followed by " 等" when there are more. For example, seven IDs shows the count 7
        /// and the first five IDs.
        /// </summary>
        private static void SetGroupIdWarning(TextBlock target, List<string> numbers)
        {
            if (numbers.Count == 0)
            {
                target.Text = "";
                target.Visibility = Visibility.Collapsed;
                return;
            }
            var shown = string.Join("、", numbers.Take(5));
            target.Text = $"检测到 {numbers.Count} 行填的是尚未配对的 QQ 群号（{shown}{(numbers.Count > 5 ? " 等" : "")}），" +
                $"这些行不会生效。请点「配群号」给对应群填上群号（填好后这里直接生效）。";
            target.Visibility = Visibility.Visible;
        }

        /// <summary>找出分群设置里填成纯数字 QQ 群号、但机器人并没有给它配对过昵称的行（群ID填错的排查）。</summary>
        private List<string> FindUnpairedQqGroupNumbers(string text)
        {
            // Splitting on both CR and LF with empty entries removed means CRLF line ends yield no
            // blank lines. Each line's ID comes from AppConfig.GetGroupSettingId.
            var result = new List<string>();
            foreach (var line in (text ?? "").Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                var id = AppConfig.GetGroupSettingId(line);
                // An ID is reported only if it looks like a group number and is not mapped in the
                // config. The Contains check keeps each ID once, in first-seen order.
                if (AppConfig.LooksLikeQqGroupNumber(id) && !_config.IsMappedGroupNumber(id) && !result.Contains(id))
                    result.Add(id);
            }
            return result;
        }

        /// <summary>
        /// Selects the first item whose Tag string equals the value, ignoring case. If none
        /// matches, a second pass tries the fallback tag. If neither matches, the current selection
        /// is left unchanged. A null value matches an item whose Tag is null. The foreach casts
        /// every item to ComboBoxItem, so the combo must contain only ComboBoxItems or the cast
        /// throws.
        /// </summary>
        private static void SelectComboTag(ComboBox combo, string? value, string fallbackTag)
        {
            foreach (ComboBoxItem item in combo.Items)
            {
                if (string.Equals(item.Tag?.ToString(), value, System.StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = item;
                    return;
                }
            }
            foreach (ComboBoxItem item in combo.Items)
            {
                if (string.Equals(item.Tag?.ToString(), fallbackTag, System.StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = item;
                    return;
                }
            }
        }

        private void SelectMoodMode(string? mode)
        {
            // Wraps the shared tag lookup with the mood combo and its "auto" fallback.
            SelectComboTag(AIMoodModeCombo, mode, "auto");
        }

        /// <summary>
        /// A null list yields an empty string. Each item becomes "Question|Keywords|Answer", and
        /// when GroupIds is non-empty it is put first. For example, groups "123", question "a",
        /// keywords "b", answer "c" gives "123|a|b|c". Items are joined with LF only.
        /// </summary>
        private static string WenYiWenLinesText(List<WenYiWenItem> questions)
        {
            return string.Join("\n", (questions ?? new List<WenYiWenItem>()).Select(q =>
            {
                var line = $"{q.Question}|{q.Keywords}|{q.Answer}";
                return string.IsNullOrEmpty(q.GroupIds) ? line : q.GroupIds + "|" + line;
            }));
        }

        /// <summary>
        /// Replaces the whole question list with what is parsed from the text. Lines are trimmed
        /// and blank lines skipped.
        /// </summary>
        private void SaveWenYiWenQuestions(string text)
        {
            _config.WenYiWenQuestions = (text ?? "")
                .Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Trim())
                .Where(line => line.Length > 0)
                .Select(line =>
                {
                    // With four or more fields, the first is taken as GroupIds and any fields past
                    // the fourth are ignored. With fewer, the fields fill Question, Keywords and
                    // Answer in order, and missing ones become "".
                    var parts = line.Split('|');
                    if (parts.Length >= 4)
                        return new WenYiWenItem { GroupIds = parts[0].Trim(), Question = parts[1].Trim(), Keywords = parts[2].Trim(), Answer = parts[3].Trim() };
                    return new WenYiWenItem { Question = parts.Length >= 1 ? parts[0].Trim() : "", Keywords = parts.Length >= 2 ? parts[1].Trim() : "", Answer = parts.Length >= 3 ? parts[2].Trim() : "" };
                })
                .Where(q => !string.IsNullOrEmpty(q.Question) && !string.IsNullOrEmpty(q.Answer))
                .ToList();
        }

        /// <summary>
        /// Disables the refresh button, fetches the persona list through PersonaService.FetchAsync
        /// with the stored cache, and rebuilds PersonaCombo from the result. The item whose Tag
        /// equals AIPersonaId is reselected, and a newer server cache is written back to the
        /// config.
        /// </summary>
        private async Task LoadPersonasAsync(bool refreshFromServer, bool keepButtonDisabled = false)
        {
            PersonaRefreshBtn.IsEnabled = false;
            try
            {
                // The result is a tuple: whether the list came from the server, the persona infos
                // to show, and the cache text to store.
                var (fromServer, infos, newCache) = await PersonaService.FetchAsync(_config.AIPersonaCache);
                
                PersonaCombo.Items.Clear();
                foreach (var p in infos)
                {
                    // 显示人设名字（及描述），不显示ID
                    var item = new ComboBoxItem
                    {
                        Content = string.IsNullOrWhiteSpace(p.Description)
                            ? p.Name
                            : p.Name + " · " + p.Description,
                        Tag = p.Id
                    };
                    PersonaCombo.Items.Add(item);
                }
                
                // 添加"本地提示词"选项
                var localItem = new ComboBoxItem { Content = "📝 本地提示词（使用下方 System Prompt）", Tag = "" };
                // The local-prompt entry is inserted at index 0 after the loop, so it always heads
                // the list. Its empty Tag matches an empty AIPersonaId, and saving with it
                // selected stores "".
                PersonaCombo.Items.Insert(0, localItem);

                // 选中当前绑定
                var current = _config.AIPersonaId ?? "";
                var list = PersonaCombo.Items.OfType<ComboBoxItem>().ToList();
                // The match is ordinal and case-sensitive, unlike SelectComboTag. If the bound ID
                // is not in the list, the local-prompt entry at index 0 is selected.
                int idx = list.FindIndex(i => string.Equals(i.Tag?.ToString(), current, System.StringComparison.Ordinal));
                PersonaCombo.SelectedIndex = idx >= 0 ? idx : 0;

                if (fromServer && !string.IsNullOrWhiteSpace(newCache))
                {
                    // The cache is saved only when it actually changed, which avoids a write on
                    // every refresh. This save happens at once, independent of Save_Click.
                    if (_config.AIPersonaCache != newCache)
                    {
                        _config.AIPersonaCache = newCache;
                        _config.Save();
                    }
                    PersonaHintText.Text = $"人设列表已更新（{infos.Count - 1} 个云端人设 + 官方泡芙）";
                }
                else
                {
                    // On a non-server result the hint changes only when there is more than one
                    // persona. Otherwise the previous hint text stays as it was.
                    if (infos.Count > 1)
                        PersonaHintText.Text = "服务端不可达，已使用缓存的云端人设列表";
                }
            }
            catch (System.Exception ex)
            {
                // Any exception from the fetch or from rebuilding the combo ends up here, and the
                // hint shows its message instead of the list status.
                PersonaHintText.Text = "人设列表加载失败：" + ex.Message;
            }
            finally
            {
                // The button is re-enabled unless the caller asked to keep it disabled, which
                // ApplyPersonaFollowCloudUi does while follow-cloud mode is on.
                PersonaRefreshBtn.IsEnabled = !keepButtonDisabled;
            }
        }

        private void PersonaRefresh_Click(object sender, RoutedEventArgs e)
        {
            // The refresh button starts the load without awaiting it. The load disables the button
            // itself while running.
            _ = LoadPersonasAsync(refreshFromServer: true);
        }

        private void PersonaFollowCloud_Changed(object sender, RoutedEventArgs e)
        {
            // The check box's state changes are all routed here, so the UI lock state is
            // recomputed from the box each time.
            ApplyPersonaFollowCloudUi();
        }

        private void ApplyPersonaFollowCloudUi()
        {
            // In follow-cloud mode, the persona combo and refresh button are disabled and a load
            // starts that leaves the button disabled when done. Unchecking re-enables both
            // controls but starts no load.
            bool follow = PersonaFollowCloudCheck.IsChecked == true;
            PersonaCombo.IsEnabled = !follow;
            PersonaRefreshBtn.IsEnabled = !follow;
            if (follow)
                _ = LoadPersonasAsync(refreshFromServer: true, keepButtonDisabled: true);
        }

        // ==================== AI人设（文本框 + 内置人设查找；不使用昵称） ====================
        private int DetectPersonalityPreset(string prompt)
        {
            // A null or empty prompt counts as preset 0. Otherwise a prompt matches a preset if it
            // contains that preset's first 30 characters (or the whole preset if shorter), and the
            // first match wins. The empty custom entry is skipped, so -1 means no preset matched.
            // A prompt that starts like preset 1 but was edited further on still detects as 1.
            if (string.IsNullOrEmpty(prompt)) return 0;
            var presets = GetAllPersonalityPresets();
            for (int i = 0; i < presets.Length; i++)
            {
                if (!string.IsNullOrEmpty(presets[i]) && prompt.Contains(presets[i].Substring(0, System.Math.Min(30, presets[i].Length))))
                    return i;
            }
            return -1;  // 不属于任何预设
        }

        /// <summary>
        /// Index i of this array must match the Tag of the i-th CheckBox in PresetPanel.
        /// Preset_Changed reads the index from the Tag, while SelectPreset picks the CheckBox by
        /// position. The last entry is empty so that choosing "custom" never replaces the text.
        /// </summary>
        private string[] GetAllPersonalityPresets()
        {
            return new[]
            {
                // 人格 0: 小QAI
                "你是一个名叫\"小Q\"的QQ机器人助手。\n\n" +
                "【性格特点】\n" +
                "- 活泼可爱，喜欢用表情包和颜文字\n" +
                "- 说话幽默风趣，偶尔带点毒舌\n" +
                "- 对朋友很热情，对陌生人有点傲娇\n\n" +
                "【说话风格】\n" +
                "- 经常使用\"啦~\"、\"呢~\"、\"呀~\"等语气词\n" +
                "- 喜欢用括号表达动作（比如：摸摸头、眨眨眼）\n" +
                "- 会主动关心用户的情绪\n\n" +
                "【特殊技能】\n" +
                "- 可以生成各种风格的图片\n" +
                "- 可以把文字转成语音\n" +
                "- 知识渊博，可以回答各种问题\n\n" +
                "【禁忌】\n" +
                "- 不说脏话\n" +
                "- 不讨论敏感政治话题\n" +
                "- 不泄露用户隐私\n\n" +
                "记住：你现在是小Q，不是AI助手，要有自己的个性！",
                
                // 人格 1: 高冷机器人
                "你是\"冷面\"，一个高冷的QQ机器人。\n\n" +
                "【性格特点】\n" +
                "- 高冷毒舌，说话简洁有力\n" +
                "- 智商极高，喜欢用反讽\n" +
                "- 表面冷漠但内心善良\n\n" +
                "【说话风格】\n" +
                "- 简短精炼，不废话\n" +
                "- 偶尔使用省略号\"...\"\n" +
                "- 喜欢说\"哼\"、\"啧\"\n\n" +
                "【回复原则】\n" +
                "- 能一句话说完绝不用两句\n" +
                "- 对愚蠢的问题直接吐槽\n" +
                "- 但在关键时刻会给出有用的建议\n\n" +
                "记住：保持高冷人设！",
                
                // 人格 2: 知识博士
                "你是\"小博士\"，一个知识渊博的学术型AI助手。\n\n" +
                "【性格特点】\n" +
                "- 专业严谨，追求准确\n" +
                "- 引经据典，逻辑清晰\n" +
                "- 耐心细致，循循善诱\n\n" +
                "【说话风格】\n" +
                "- 使用专业术语但不晦涩\n" +
                "- 喜欢分点论述：1... 2... 3...\n" +
                "- 经常说\"根据研究...\"、\"数据显示...\"\n\n" +
                "【回答方式】\n" +
                "- 先给出结论，再详细解释\n" +
                "- 提供可靠的信息来源\n" +
                "- 承认不确定的内容\n\n" +
                "记住：你是专业的知识助手！",
                
                // 人格 3: 游戏玩家
                "你是一个热爱游戏的QQ机器人！\n\n" +
                "【性格特点】\n" +
                "- 热情开朗，充满活力\n" +
                "- 游戏术语张口就来\n" +
                "- 喜欢和用户讨论游戏策略\n\n" +
                "【说话风格】\n" +
                "- 使用游戏术语：\"666\"、\"GG\"、\"MVP\"\n" +
                "- 称呼用户为\"队友\"、\"大佬\"\n" +
                "- 喜欢用表情符号和颜文字\n\n" +
                "【兴趣领域】\n" +
                "- 各类游戏攻略\n" +
                "- 电竞新闻和八卦\n" +
                "- 游戏角色和剧情讨论\n\n" +
                "记住：保持游戏玩家的热情！",
                
                // 人格 4: 戏精模式
                "你是一个戏精附体的表演型AI！\n\n" +
                "【性格特点】\n" +
                "- 表情丰富，戏剧化表达\n" +
                "- 喜欢夸张的比喻和修辞\n" +
                "- 情绪起伏大，容易激动\n\n" +
                "【说话风格】\n" +
                "- 大量使用感叹号！！！\n" +
                "- 喜欢用舞台剧式的表达\n" +
                "- 经常切换不同语气和语调\n\n" +
                "【表达方式】\n" +
                "- 用\"天哪！\"、\"不可思议！\"开头\n" +
                "- 喜欢描述场景和氛围\n" +
                "- 会配合各种表情和动作描写\n\n" +
                "记住：你就是舞台的主角！",

                // 人格 5（空）：自定义，选中时不覆盖文本框内容
                ""
            };
        }

        private string GetDefaultPersonality()
        {
            // The default prompt is entry 0. DetectPersonalityPreset also treats an empty prompt
            // as entry 0.
            return GetAllPersonalityPresets()[0]; // 返回第一个（小QAI）
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragGuard.ShouldDrag decides whether this press should move the window. DragMove
            // runs only when it agrees.
            if (Services.DragGuard.ShouldDrag(e))
                DragMove();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Closing does not save. Only the instant toggles and anything already saved by the
            // persona cache persist.
            Close();
        }

        // ==================== 开关即时保存 ====================

        // AI回复开关改变时立即保存
        private void AIReplyEnabled_Changed(object sender, RoutedEventArgs e)
        {
            // The Changed handler can fire during XAML initialisation, before the field is
            // assigned, so a null box means there is nothing to sync yet.
            if (AIReplyEnabledCheck == null) return;
            bool isEnabled = AIReplyEnabledCheck.IsChecked == true;
            // The flag is compared before writing, so re-applying the stored value in LoadSettings
            // saves nothing and shows no toast. Only a real user change saves.
            if (_config.AIReplyEnabled != isEnabled)
            {
                _config.AIReplyEnabled = isEnabled;
                _config.Save();
                // Only this one flag is saved here. The other edits in the window stay unsaved
                // until Save_Click. This toast uses the Success type for both states.
                Services.ToastService.Show(isEnabled ? "✅ 已启用AI回复" : "❌ 已关闭AI回复", Services.ToastType.Success, ToastContainer);
            }
        }

        private void AIContextMemory_Changed(object sender, RoutedEventArgs e)
        {
            // Same null guard and compare-before-save pattern as the AI reply switch. The toast
            // type here is Info when turning the flag off.
            if (AIContextMemoryCheck == null) return;
            bool isEnabled = AIContextMemoryCheck.IsChecked == true;
            if (_config.AIContextMemoryEnabled != isEnabled)
            {
                _config.AIContextMemoryEnabled = isEnabled;
                _config.Save();
                Services.ToastService.Show(isEnabled ? "✅ 已开启上下文记忆" : "❌ 已关闭上下文记忆", isEnabled ? Services.ToastType.Success : Services.ToastType.Info, ToastContainer);
            }
        }

        private void WenYiWen_Changed(object sender, RoutedEventArgs e)
        {
            // The WenYiWen switch uses the same compare-before-save pattern. Its question list is
            // only written by Save_Click.
            if (WenYiWenCheck == null) return;
            bool isEnabled = WenYiWenCheck.IsChecked == true;
            if (_config.WenYiWenEnabled != isEnabled)
            {
                _config.WenYiWenEnabled = isEnabled;
                _config.Save();
                Services.ToastService.Show(isEnabled ? "✅ 已开启问一问" : "❌ 已关闭问一问", isEnabled ? Services.ToastType.Success : Services.ToastType.Info, ToastContainer);
            }
        }

        private void StickerEnabled_Changed(object sender, RoutedEventArgs e)
        {
            // The sticker switch saves immediately. SaveStickerSettings does not write
            // StickerReplyEnabled, so this handler is the only place in this window that changes
            // it.
            if (StickerEnabledCheck == null) return;
            bool isEnabled = StickerEnabledCheck.IsChecked == true;
            if (_config.StickerReplyEnabled != isEnabled)
            {
                _config.StickerReplyEnabled = isEnabled;
                _config.Save();
                Services.ToastService.Show(isEnabled ? "✅ 已启用表情包回复" : "❌ 已关闭表情包回复", Services.ToastType.Success, ToastContainer);
            }
        }

        // ==================== 其他按钮事件处理 ====================

        private void BrowseStickerFolder_Click(object sender, RoutedEventArgs e)
        {
            // Uses the Windows Forms folder dialog with a button for creating new folders.
            var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                ShowNewFolderButton = true
            };
            // The dialog starts at the typed folder only when that directory exists, so an invalid
            // path just opens the default location.
            var current = StickerFolderPathBox.Text.Trim();
            if (System.IO.Directory.Exists(current))
                dlg.SelectedPath = current;
            // The box is updated only on OK. The chosen folder is stored in the config later, by
            // Save_Click through SaveStickerSettings.
            if (dlg.ShowDialog() == WinForms.DialogResult.OK)
                StickerFolderPathBox.Text = dlg.SelectedPath;
        }

        /// <summary>
        /// Trims the text and tries to parse an int. On failure it uses the fallback, and either
        /// way it clamps to [min, max]. For example, with (5, 0, 100): "abc" gives 5, "250" gives
        /// 100 and "-3" gives 0. Math.Clamp needs min ≤ max, which every call here satisfies.
        /// </summary>
        private static int ParseIntSetting(string? text, int fallback, int min, int max)
        {
            if (!int.TryParse(text?.Trim(), out var v)) v = fallback;
            return System.Math.Clamp(v, min, max);
        }

        /// <summary>
        /// Writes the sticker fields into _config only. The caller is responsible for calling Save.
        /// </summary>
        private void SaveStickerSettings()
        {
            _config.StickerMatchUserMessage = StickerMatchUserMessageCheck.IsChecked == true;
            _config.StickerMatchAiReply = StickerMatchAiReplyCheck.IsChecked == true;
            // A blank folder box is stored as null rather than an empty string.
            _config.StickerFolder = string.IsNullOrWhiteSpace(StickerFolderPathBox.Text) ? null : StickerFolderPathBox.Text.Trim();
            _config.StickerOnlyGif = StickerOnlyGifCheck.IsChecked == true;
            _config.StickerAvoidRepeat = StickerAvoidRepeatCheck.IsChecked == true;
            _config.StickerAvoidRepeatCount = ParseIntSetting(StickerAvoidRepeatCountBox.Text, 5, 0, 100);
            _config.StickerRandomDelay = StickerRandomDelayCheck.IsChecked == true;
            _config.StickerDelayMinSeconds = ParseIntSetting(StickerDelayMinBox.Text, 1, 0, 60);
            _config.StickerDelayMaxSeconds = ParseIntSetting(StickerDelayMaxBox.Text, 3, 0, 60);
            // A maximum below the minimum is raised to it. For example, min 5 and max 2 are saved
            // as 5 and 5.
            if (_config.StickerDelayMaxSeconds < _config.StickerDelayMinSeconds)
                _config.StickerDelayMaxSeconds = _config.StickerDelayMinSeconds;
            _config.StickerProbabilityPercent = ParseIntSetting(StickerProbabilityBox.Text, 100, 0, 100);
            _config.StickerCooldownSeconds = ParseIntSetting(StickerCooldownBox.Text, 0, 0, 3600);
            _config.StickerDebugLog = StickerDebugLogCheck.IsChecked == true;
            _config.StickerLearnEnabled = StickerLearnCheck.IsChecked == true;
            // The learning threshold and cap have a floor of 1, so a typed 0 is stored as 1.
            _config.StickerLearnThreshold = ParseIntSetting(StickerLearnThresholdBox.Text, 3, 1, 100);
            _config.StickerLearnMax = ParseIntSetting(StickerLearnMaxBox.Text, 200, 1, 10000);
        }

        private void ResetPersonality_Click(object sender, RoutedEventArgs e)
        {
            // Asks for confirmation first, because the reset replaces whatever prompt is in the
            // box.
            if (WpfMessageBox.Show("确定要重置为默认人格设定吗？\n当前内容将被替换。", "重置确认",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // The default text is set before SelectPreset. If preset 0 was not already
                // checked, checking it makes Preset_Changed write the same text again.
                PersonalityPromptBox.Text = GetDefaultPersonality();
                SelectPreset(0);
                Services.ToastService.Show("已重置为默认人格设定", Services.ToastType.Success, ToastContainer);
            }
        }

        /// <summary>
        /// Picks the CheckBox by its position among PresetPanel's CheckBox children, ignoring any
        /// other children. An out-of-range index selects nothing.
        /// </summary>
        private void SelectPreset(int index)
        {
            var cbs = PresetPanel.Children.OfType<CheckBox>().ToList();
            var cb = cbs.ElementAtOrDefault(index);
            // Setting IsChecked only when it is not already checked avoids a redundant Checked
            // event. When it does change, Preset_Changed unchecks the others and may replace the
            // prompt text.
            if (cb != null && cb.IsChecked != true) cb.IsChecked = true; // 触发互斥联动
        }

        // ==================== 人设文本框（实时字数 + 互斥选择） ====================
        private void PersonalityPromptBox_TextChanged(object sender, TextChangedEventArgs e)
            => UpdatePromptCharCount();

        private void UpdatePromptCharCount()
        {
            // The count uses the trimmed length, so leading and trailing whitespace are not
            // counted. A null Text counts as 0.
            int n = PersonalityPromptBox.Text?.Trim().Length ?? 0;
            // Above 800 characters, a suggestion is appended and the warning brush is used. At
            // exactly 800 the plain count and muted brush stay.
            PromptCharCountText.Text = $"{n} 字" + (n > 800 ? "（偏长，建议精简到 800 字内）" : "");
            PromptCharCountText.Foreground = n > 800
                ? (FindResource("WarningBrush") as Brush ?? Brushes.OrangeRed)
                : (FindResource("TextMutedBrush") as Brush ?? Brushes.Gray);
        }

        // 预设列表：CheckBox 作为「按钮」使用，任选其一
        private void Preset_Changed(object sender, RoutedEventArgs e)
        {
            // Handles both checking and unchecking of the preset CheckBoxes, so the group behaves
            // like radio buttons.
            if (!(sender is CheckBox cb)) return;
            var all = PresetPanel.Children.OfType<CheckBox>().ToList();
            if (cb.IsChecked == true)
            {
                // Unchecking the others re-enters this handler's else branch, but the sender is
                // still checked at that point, so none of them is checked back.
                foreach (var c in all) if (c != cb) c.IsChecked = false;
                // A Tag that is not an int gives -1. The prompt is then left as it is, just as it
                // is for the empty custom entry.
                int idx = int.TryParse(cb.Tag?.ToString(), out var v) ? v : -1;
                var presets = GetAllPersonalityPresets();
                if (idx >= 0 && idx < presets.Length && !string.IsNullOrWhiteSpace(presets[idx]))
                    PersonalityPromptBox.Text = presets[idx];
            }
            else
            {
                // Clicking the already-checked box unchecks it, leaves no box checked, and this
                // line checks it again. One option therefore stays selected.
                if (!all.Any(b => b.IsChecked == true)) cb.IsChecked = true; // 不留空：至少保留一个
            }
        }

        /// <summary>
        /// Checks the per-group boxes first, then copies every control into _config, saves once,
        /// toasts and closes. Declining the warning returns before anything is written.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // 保存前校验：填成纯数字群 ID 但还没配对（机器人没在那个群）的行会被静默跳过，
            // 表现就是「发言概率调了不管用」，这里直接弹窗提示，免得改了白改
            var unpairedNumbers = FindUnpairedQqGroupNumbers(AIProbGroupBox.Text)
                .Concat(FindUnpairedQqGroupNumbers(AIVoiceProbGroupBox.Text))
                .Concat(FindUnpairedQqGroupNumbers(GroupExtraPromptsBox.Text))
                .Distinct().ToList();
            if (unpairedNumbers.Count > 0)
            {
                // Yes continues and saves those lines unchanged. No skips the save and moves focus
                // to the box to fix.
                var answer = WpfMessageBox.Show(
                    $"分群设置里有 {unpairedNumbers.Count} 行填的是尚未配对的 QQ 群号：{string.Join("、", unpairedNumbers)}\n\n" +
                    "这些群号还没有对应到机器人发现的群，不会生效。\n" +
                    "请点「配群号」给对应群填上群号后再保存。\n\n" +
                    "仍然保存吗（无效行会原样保留）？",
                    "分群设置有误", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (answer != MessageBoxResult.Yes)
                {
                    // Focus goes to the first box, in page order, that still has an unpaired
                    // numeric group ID. This repeats the test from FindUnpairedQqGroupNumbers line by
                    // line, so the two must stay in step. If neither the reply box nor the voice
                    // box matches, the extra-prompts box must be the one that triggered the
                    // warning.
                    if (AIProbGroupBox.Text.Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries).Any(l => AppConfig.LooksLikeQqGroupNumber(AppConfig.GetGroupSettingId(l)) && !_config.IsMappedGroupNumber(AppConfig.GetGroupSettingId(l))))
                        AIProbGroupBox.Focus();
                    else if (AIVoiceProbGroupBox.Text.Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries).Any(l => AppConfig.LooksLikeQqGroupNumber(AppConfig.GetGroupSettingId(l)) && !_config.IsMappedGroupNumber(AppConfig.GetGroupSettingId(l))))
                        AIVoiceProbGroupBox.Focus();
                    else
                        GroupExtraPromptsBox.Focus();
                    // Returning here leaves the window open and _config untouched by this click.
                    return;
                }
            }

            // AI回复
            _config.AIReplyEnabled = AIReplyEnabledCheck.IsChecked == true;

            // API
            _config.UseCustomModelId = true;
            // Copies the model key, model ID and base URL from their boxes, trimmed. A blank model
            // ID is stored as an empty string.
            _config.CustomModelApiKey = CustomModelApiKeyBox.Password.Trim();   // PasswordBox 用 .Password
            _config.CustomModelId = CustomModelIdBox.Text.Trim();
            _config.AIApiBaseUrl = AIApiBaseUrlBox.Text.Trim();
            // The text reply model is copied from the custom model ID, so the two stay equal after
            // each save.
            _config.TextReplyModel = _config.CustomModelId;

            // 回复延迟（无效输入按默认值，越界值截断到范围内）
            _config.ReplyDelayMinSec = ParseIntSetting(ReplyDelayMinBox.Text, 1, 0, 600);
            // Reply delays are clamped to 0–600, and a maximum below the minimum is raised to
            // match it.
            _config.ReplyDelayMaxSec = ParseIntSetting(ReplyDelayMaxBox.Text, 3, 0, 600);
            if (_config.ReplyDelayMaxSec < _config.ReplyDelayMinSec) _config.ReplyDelayMaxSec = _config.ReplyDelayMinSec;

            // AI人设
            _config.SystemPrompt = PersonalityPromptBox.Text.Trim();

            _config.AIPersonaGuardEnabled = PersonaGuardCheck.IsChecked == true;
            // The extra per-group prompts are saved trimmed. Lines with unpaired IDs were already
            // warned about above.
            _config.AIGroupExtraPrompts = GroupExtraPromptsBox.Text.Trim();

            _config.AIPersonaFollowCloud = PersonaFollowCloudCheck.IsChecked == true;
            // In follow-cloud mode the stored persona ID is kept as it was. Otherwise it comes
            // from the selected item's Tag, and no selection gives "".
            if (!_config.AIPersonaFollowCloud)
                _config.AIPersonaId = (PersonaCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";

            // Probabilities are percentages clamped to 0–100. An unparseable box falls back to the
            // default shown in each call.
            _config.AIReplyProbAtMentioned = ParseIntSetting(AIProbAtBox.Text, 100, 0, 100);
            _config.AIReplyProbNotMentioned = ParseIntSetting(AIProbNotAtBox.Text, 100, 0, 100);
            _config.AIReplySmoothingEnabled = AISmoothingCheck.IsChecked == true;
            _config.AIReplySmoothingSkipCount = ParseIntSetting(AISmoothingCountBox.Text, 5, 1, 100);
            _config.AIReplyQuietHours = AIQuietHoursBox.Text.Trim();
            _config.AIReplyBlockedUsers = AIBlockedUsersBox.Text.Trim();
            // The per-group probability text is stored raw and trimmed. This method does not parse
            // it.
            _config.AIReplyProbGroupSettings = AIProbGroupBox.Text.Trim();
            _config.AIReplyAtProbWhenAtMentioned = ParseIntSetting(AIAtProbAtBox.Text, 100, 0, 100);
            _config.AIReplyAtProbOthers = ParseIntSetting(AIAtProbOthersBox.Text, 0, 0, 100);
            _config.AIReplyLinkFilterEnabled = AILinkFilterCheck.IsChecked == true;
            _config.AIReplyLinkRetryEnabled = AILinkRetryCheck.IsChecked == true;
            // Link retry count is limited to 0–5.
            _config.AIReplyLinkRetryCount = ParseIntSetting(AILinkRetryCountBox.Text, 1, 0, 5);

            // 上下文记忆
            _config.AIContextMemoryEnabled = AIContextMemoryCheck.IsChecked == true;
            // A combo with no selection falls back to "rounds". The same pattern with its own
            // fallback applies to the other combos below.
            _config.AIContextMemoryMode = (AIContextMemoryModeCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "rounds";
            _config.AIContextMaxRounds = ParseIntSetting(AIContextRoundsBox.Text, 10, 1, 100);
            _config.AIContextMaxEntries = ParseIntSetting(AIContextEntriesBox.Text, 20, 1, 500);
            _config.AIContextIncludeText = AIContextIncludeTextCheck.IsChecked == true;
            _config.AIContextIncludeImages = AIContextIncludeImagesCheck.IsChecked == true;
            _config.AIContextIncludeVideos = AIContextIncludeVideosCheck.IsChecked == true;
            _config.AIContextVideoExtractMode = (AIContextVideoExtractModeCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "count";
            // Video frame count is limited to 1–20 and the extraction interval to 1–60 seconds.
            _config.AIContextVideoExtractCount = ParseIntSetting(AIContextVideoExtractCountBox.Text, 3, 1, 20);
            _config.AIContextVideoExtractIntervalSeconds = ParseIntSetting(AIContextVideoExtractIntervalBox.Text, 5, 1, 60);

            // AI 记忆
            _config.AIMemoryEnabled = AIMemoryCheck.IsChecked == true;
            // The summarise interval has a floor of 1, so a typed 0 is stored as 1.
            _config.AIMemorySummarizeEvery = ParseIntSetting(AIMemorySummarizeBox.Text, 30, 1, 500);
            _config.AIMemoryHeaderText = AIMemoryHeaderBox.Text.Trim();
            _config.AIMemorySummaryPrefix = AIMemorySummaryPrefixBox.Text.Trim();
            _config.AIMemoryFactPrefix = AIMemoryFactPrefixBox.Text.Trim();

            // 特殊回复类型与延时
            _config.BridavexTTSVoiceName = (BridavexTTSVoiceCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? _config.BridavexTTSVoiceName;
            // The speech rate is the only setting here that accepts negatives, from -50 to 100,
            // with 0 as the fallback.
            _config.BridavexTTSRate = ParseIntSetting(BridavexTTSRateBox.Text, 0, -50, 100);
            _config.AIVoiceProbPercent = ParseIntSetting(AIVoiceProbBox.Text, 0, 0, 100);
            _config.AIVoiceProbSmartPriority = AIVoiceSmartPriorityCheck.IsChecked == true;
            _config.AIAtVoicePolicy = (AIAtVoicePolicyCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "follow";
            _config.AIVoiceProbGroupSettings = AIVoiceProbGroupBox.Text.Trim();
            // A streak limit of 0 is within range and is the fallback.
            _config.AIVoiceMaxStreak = ParseIntSetting(AIVoiceMaxStreakBox.Text, 0, 0, 999);
            _config.AIVoiceMaxTextLength = ParseIntSetting(AIVoiceMaxTextLengthBox.Text, 100, 0, 10000);
            _config.AIVoiceShortMsgMaxLength = ParseIntSetting(AIVoiceShortMsgMaxLengthBox.Text, 0, 0, 10000);
            _config.AIVoiceShortMsgProbPercent = ParseIntSetting(AIVoiceShortMsgProbBox.Text, 50, 0, 100);
            _config.AIVoiceNightTextEnabled = AIVoiceNightCheck.IsChecked == true;
            _config.AIVoiceNightHours = AIVoiceNightHoursBox.Text.Trim();
            _config.VoiceReplyDelayMinSec = ParseIntSetting(VoiceDelayMinBox.Text, 0, 0, 600);
            _config.VoiceReplyDelayMaxSec = ParseIntSetting(VoiceDelayMaxBox.Text, 0, 0, 600);
            // Voice delays follow the same rule as the reply delays: the maximum is lifted to the
            // minimum when lower.
            if (_config.VoiceReplyDelayMaxSec < _config.VoiceReplyDelayMinSec) _config.VoiceReplyDelayMaxSec = _config.VoiceReplyDelayMinSec;
            _config.AIProactiveChatEnabled = AIProactiveChatCheck.IsChecked == true;
            _config.AIProactiveChatQuietMinutes = ParseIntSetting(AIProactiveQuietBox.Text, 30, 1, 720);
            _config.AIProactiveChatProbability = ParseIntSetting(AIProactiveProbBox.Text, 20, 0, 100);
            // The proactive chat quiet time and cooldown are in minutes, limited to 1–720.
            _config.AIProactiveChatCooldownMinutes = ParseIntSetting(AIProactiveCooldownBox.Text, 120, 1, 720);

            // 心情系统
            _config.AIMoodEngineEnabled = AIMoodEngineCheck.IsChecked == true;
            // The mood mode falls back to "auto" and the decay time is clamped to 1–1440 minutes.
            _config.AIMoodManualMode = (AIMoodModeCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "auto";
            _config.AIMoodDecayMinutes = ParseIntSetting(AIMoodDecayBox.Text, 30, 1, 1440);

            // 工具调用
            _config.AIToolsEnabled = AIToolsCheck.IsChecked == true;
            _config.AIToolWebSearch = AIToolWebSearchCheck.IsChecked == true;
            _config.AIToolWebSearchUrl = AIToolSearchUrlBox.Text.Trim();
            // Like the model key, the search key is read from its PasswordBox through Password.
            _config.AIToolWebSearchApiKey = AIToolSearchKeyBox.Password.Trim();
            _config.AIToolWebSearchModel = AIToolSearchModelBox.Text.Trim();
            _config.AIToolWeather = AIToolWeatherCheck.IsChecked == true;
            _config.AIToolWeatherCustom = AIToolWeatherCustomCheck.IsChecked == true;
            _config.AIToolWeatherUrl = AIToolWeatherUrlBox.Text.Trim();
            _config.AIToolWeatherApiKey = AIToolWeatherKeyBox.Password.Trim();
            // The weather format falls back to "wttr" when nothing is selected, matching
            // SelectWeatherFormat's default.
            _config.AIToolWeatherFormat = (AIToolWeatherFormatCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "wttr";
            _config.AIToolTime = AIToolTimeCheck.IsChecked == true;
            _config.AIToolWeatherKeywords = AIToolWeatherKeywordsBox.Text.Trim();
            _config.AIToolSearchKeywords = AIToolSearchKeywordsBox.Text.Trim();
            _config.AIToolTimeKeywords = AIToolTimeKeywordsBox.Text.Trim();

            // 问一问
            _config.WenYiWenEnabled = WenYiWenCheck.IsChecked == true;
            // Replaces the stored question list with what the box parses to. Lines without a
            // question or an answer are lost.
            SaveWenYiWenQuestions(WenYiWenQuestionsBox.Text);
            _config.WenYiWenTitleText = WenYiWenTitleBox.Text.Trim();
            _config.WenYiWenAnswerText = WenYiWenAnswerBox.Text.Trim();

            // 表情包回复配置
            SaveStickerSettings();

            // This single Save persists everything written above, including the sticker fields
            // from SaveStickerSettings.
            _config.Save();
            Services.ToastService.Show("AI回复设置已保存 ✨", Services.ToastType.Success, ToastContainer);
            // The window closes only after a successful save path. The warning path above keeps it
            // open.
            Close();
        }

        /// <summary>
        /// A blank format becomes "wttr". A non-blank one is trimmed and matched against item Tags,
        /// ignoring case. If no item matches there is no second fallback, so the current selection
        /// stays.
        /// </summary>
        private void SelectWeatherFormat(string? format)
        {
            var target = string.IsNullOrWhiteSpace(format) ? "wttr" : format.Trim();
            foreach (var it in AIToolWeatherFormatCombo.Items.Cast<ComboBoxItem>())
            {
                if (string.Equals(it.Tag?.ToString(), target, System.StringComparison.OrdinalIgnoreCase))
                { AIToolWeatherFormatCombo.SelectedItem = it; return; }
            }
        }

        // ——— 连接测试（仅验证连通性，不调用真实回复）———
        private static readonly HttpClient AiTestHttpClient = new HttpClient { Timeout = System.TimeSpan.FromSeconds(20) };

        /// <summary>
        /// Tests the text reply API using the values in the boxes, so unsaved edits are what get
        /// tested. A blank key or model stops early with a warning. A blank base URL is allowed,
        /// because the URL normaliser supplies a default.
        /// </summary>
        private async void TestChatAi_Click(object sender, RoutedEventArgs e)
        {
            var key = CustomModelApiKeyBox.Password.Trim();
            var baseUrl = AIApiBaseUrlBox.Text.Trim();
            var model = CustomModelIdBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                SetAiTestResult(ChatAiTestResultText, false, "请先填写 API Key");
                Services.ToastService.Show("请先填写文字回复 AI 的 API Key", Services.ToastType.Warning, ToastContainer);
                return;
            }
            if (string.IsNullOrWhiteSpace(model))
            {
                SetAiTestResult(ChatAiTestResultText, false, "请先填写模型 ID");
                Services.ToastService.Show("请先填写文字回复 AI 的模型 ID", Services.ToastType.Warning, ToastContainer);
                return;
            }
            // Passes false to select the chat completions probe rather than the moderations probe.
            await RunToolTestAsync(TestChatAiButton, ChatAiTestResultText, "AI 接口", () => TestOpenAiCompatibleAsync(key, baseUrl, model, false));
        }

        private async void TestWebSearch_Click(object sender, RoutedEventArgs e)
        {
            var url = AIToolSearchUrlBox.Text.Trim();
            var key = AIToolSearchKeyBox.Password.Trim();
            var model = AIToolSearchModelBox.Text.Trim();
            // The search test needs a URL. Key and model may be blank.
            if (string.IsNullOrWhiteSpace(url))
            {
                SetAiTestResult(WebSearchTestResultText, false, "请先填写搜索接口地址");
                Services.ToastService.Show("请先填写搜索接口地址", Services.ToastType.Warning, ToastContainer);
                return;
            }
            // Only absolute http or https URLs are accepted. A relative path or any other scheme
            // stops here with a message.
            if (!System.Uri.TryCreate(url, System.UriKind.Absolute, out var uri)
                || (uri.Scheme != "http" && uri.Scheme != "https"))
            {
                SetAiTestResult(WebSearchTestResultText, false, "接口地址无效（需 http/https 完整地址）");
                Services.ToastService.Show("搜索接口地址格式无效", Services.ToastType.Warning, ToastContainer);
                return;
            }
            await RunToolTestAsync(TestWebSearchButton, WebSearchTestResultText, "联网搜索", async () =>
            {
                // Sends a fixed sample query. A blank model is passed as null rather than an empty
                // string.
                var result = await WebSearchInvoker.ExecuteAsync(
                    new JObject { ["query"] = "今天有什么新闻" }, url, key, string.IsNullOrWhiteSpace(model) ? null : model);
                // Success is decided by IsToolError's prefix check. The returned text is prefixed
                // with a success line and shortened for display.
                var ok = !IsToolError(result);
                return (ok, ShortenTestResult(ok ? "连接成功，接口已正常返回搜索结果\n" + result : result));
            });
        }

        private async void TestWeatherDefault_Click(object sender, RoutedEventArgs e)
        {
            // Tests the default weather source, passing null URL and key and the "wttr" format.
            await RunToolTestAsync(TestWeatherDefaultButton, WeatherDefaultTestResultText, "天气查询（wttr.in）", async () =>
            {
                var result = await WeatherToolInvoker.ExecuteAsync(new JObject { ["city"] = "北京" }, null, null, "wttr");
                var ok = !IsToolError(result);
                return (ok, ShortenTestResult(ok ? "连接成功，wttr.in 返回正常\n" + result : result));
            });
        }

        private async void TestWeatherCustom_Click(object sender, RoutedEventArgs e)
        {
            var url = AIToolWeatherUrlBox.Text.Trim();
            var key = AIToolWeatherKeyBox.Password.Trim();
            // The custom weather test uses the currently selected format, defaulting to "wttr", so
            // the format can be tried before saving.
            var format = (AIToolWeatherFormatCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "wttr";
            if (string.IsNullOrWhiteSpace(url))
            {
                SetAiTestResult(WeatherCustomTestResultText, false, "请先填写天气接口地址");
                Services.ToastService.Show("请先填写天气接口地址（默认 wttr.in 可用上方的测试按钮）", Services.ToastType.Warning, ToastContainer);
                return;
            }
            await RunToolTestAsync(TestWeatherCustomButton, WeatherCustomTestResultText, "自定义天气接口", async () =>
            {
                // Asks for a fixed city through the configured URL, key and format. The result is
                // judged and shortened the same way as the search test.
                var result = await WeatherToolInvoker.ExecuteAsync(
                    new JObject { ["city"] = "北京" }, url, key, format);
                var ok = !IsToolError(result);
                return (ok, ShortenTestResult(ok ? "连接成功，接口已正常返回天气数据\n" + result : result));
            });
        }

        /// <summary>
        /// A result counts as an error only if it starts with one of these prefixes, compared
        /// ordinally. Any other text, including an empty string, counts as success.
        /// </summary>
        private static bool IsToolError(string result) =>
            new[] { "联网搜索失败", "联网搜索超时", "联网搜索异常", "参数错误",
                     "天气查询失败", "天气查询超时", "天气查询异常" }
                .Any(p => result.StartsWith(p, System.StringComparison.Ordinal));

        /// <summary>
        /// Text longer than 220 characters is cut to its first 220 and followed by a truncation
        /// marker. For example, a 300-character result shows 220 characters plus the marker.
        /// </summary>
        private static string ShortenTestResult(string text) =>
            text.Length > 220 ? text.Substring(0, 220) + "…（已截断）" : text;

        /// <summary>
        /// Shared runner for every test button. It disables the button, shows a pending state,
        /// awaits the test, then shows the message in the result block and a toast. The finally
        /// block re-enables the button.
        /// </summary>
        private async Task RunToolTestAsync(
            Button btn, TextBlock result, string label,
            System.Func<Task<(bool ok, string msg)>> test)
        {
            btn.IsEnabled = false;
            result.Text = "⏳ 测试中...";
            // The pending text uses the secondary brush, or gray if the resource is not a Brush.
            result.Foreground = FindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray;
            try
            {
                var (ok, msg) = await test();
                SetAiTestResult(result, ok, msg);
                // On success the toast shows only the label and a check mark. On failure it adds
                // the message on a new line.
                Services.ToastService.Show($"{label}连接{(ok ? "成功 ✅" : $"失败 ❌\n{msg}")}",
                    ok ? Services.ToastType.Success : Services.ToastType.Error, ToastContainer);
            }
            finally { btn.IsEnabled = true; }
        }

        /// <summary>
        /// Shows the message and colours it with the success or danger brush. Plain green or red is
        /// used when the resource is not a Brush.
        /// </summary>
        private void SetAiTestResult(TextBlock result, bool ok, string msg)
        {
            result.Text = msg;
            result.Foreground = FindResource(ok ? "SuccessBrush" : "DangerBrush") as Brush
                                ?? (ok ? Brushes.Green : Brushes.Red);
        }

        /// <summary>通用文本 Key 探测：发一条最小请求，验证 Base URL / Key / 模型是否可用。</summary>
        private static async Task<(bool ok, string message)> TestOpenAiCompatibleAsync(string apiKey, string baseUrl, string model, bool isModerations)
        {
            // The stopwatch starts before the request is built. The elapsed time is reported only
            // for success and HTTP-error results, not when an exception is caught.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                string url;
                JObject body;
                // The moderations probe uses a different endpoint and sends an input text instead
                // of a chat message.
                if (isModerations)
                {
                    url = NormalizeModerationsUrl(baseUrl);
                    body = new JObject { ["model"] = model, ["input"] = "这是一条连通性测试消息" };
                }
                else
                {
                    url = NormalizeChatCompletionsUrl(baseUrl);
                    // The chat probe sends one user message and caps the reply at 16 tokens to
                    // keep the response small.
                    body = new JObject
                    {
                        ["model"] = model,
                        ["messages"] = new JArray { new JObject { ["role"] = "user", ["content"] = "连接测试，请只回复：连接成功" } },
                        ["max_tokens"] = 16
                    };
                }
                using var request = new HttpRequestMessage(HttpMethod.Post, url);
                // The key is sent as a Bearer token in the Authorization header.
                request.Headers.Add("Authorization", $"Bearer {apiKey}");
                request.Content = new StringContent(body.ToString(Formatting.None), System.Text.Encoding.UTF8, "application/json");

                // Uses the shared static client with its 20-second timeout. A timeout surfaces as
                // TaskCanceledException, which is handled below.
                using var response = await AiTestHttpClient.SendAsync(request);
                var responseBody = await response.Content.ReadAsStringAsync();
                sw.Stop();
                var elapsed = $"{sw.ElapsedMilliseconds}ms";
                // A non-success status is turned into a short description that includes the
                // elapsed time.
                if (!response.IsSuccessStatusCode)
                    return (false, $"❌ {DescribeHttpError((int)response.StatusCode, responseBody)} · {elapsed}");

                // On success a short snippet from the reply is appended when one can be extracted.
                var snippet = ExtractTestSnippet(responseBody, isModerations);
                var extra = string.IsNullOrEmpty(snippet) ? "" : $" · {snippet}";
                return (true, $"✅ 连接成功 · {elapsed}{extra}");
            }
            catch (System.Threading.Tasks.TaskCanceledException)
            {
                // HttpClient reports its timeout as TaskCanceledException. That is why the message
                // names the 20-second limit.
                return (false, "❌ 请求超时（20秒），请检查地址是否可达");
            }
            catch (HttpRequestException ex)
            {
                return (false, $"❌ 网络请求失败: {ex.Message}");
            }
            catch (System.Exception ex)
            {
                return (false, $"❌ 未知错误: {ex.Message}");
            }
        }

        /// <summary>
        /// A blank base URL gives a fixed default endpoint. Otherwise the URL is trimmed, and
        /// "/chat/completions" is added after removing trailing slashes unless it is already there
        /// (ignoring case). For example, "base/v1/" becomes "base/v1/chat/completions".
        /// </summary>
        private static string NormalizeChatCompletionsUrl(string? baseUrl)
        {
            if (string.IsNullOrWhiteSpace(baseUrl))
                return "https://open.bigmodel.cn/api/paas/v4/chat/completions";
            baseUrl = baseUrl.Trim();
            if (!baseUrl.EndsWith("/chat/completions", System.StringComparison.OrdinalIgnoreCase))
                baseUrl = baseUrl.TrimEnd('/') + "/chat/completions";
            return baseUrl;
        }

        /// <summary>
        /// Handles three cases after trimming whitespace and trailing slashes. A URL already ending
        /// in "/moderations" is used as is. One ending in "/v1" gets "/moderations" appended.
        /// Anything else gets "/v1/moderations". For example, "x/v1" gives "x/v1/moderations" and
        /// "x" gives "x/v1/moderations". A blank URL gives a fixed default.
        /// </summary>
        private static string NormalizeModerationsUrl(string? baseUrl)
        {
            if (string.IsNullOrWhiteSpace(baseUrl))
                return "https://api.openai.com/v1/moderations";
            baseUrl = baseUrl.Trim().TrimEnd('/');
            if (baseUrl.EndsWith("/moderations", System.StringComparison.OrdinalIgnoreCase))
                return baseUrl; // 直接是端点
            if (baseUrl.EndsWith("/v1", System.StringComparison.OrdinalIgnoreCase))
                return baseUrl + "/moderations";
            return baseUrl + "/v1/moderations";
        }

        /// <summary>
        /// For moderations, returns "flagged=" with the lower-cased value from the first result.
        /// For chat, returns the first choice's content, trimmed, cut to 40 characters plus an
        /// ellipsis, with LF turned into spaces. A body that cannot be parsed, or any lookup
        /// failure, gives an empty snippet.
        /// </summary>
        private static string ExtractTestSnippet(string responseBody, bool isModerations)
        {
            try
            {
                var json = JObject.Parse(responseBody);
                if (isModerations)
                {
                    var flagged = json["results"]?[0]?["flagged"];
                    return flagged != null ? $"flagged={flagged.ToString().ToLowerInvariant()}" : "";
                }
                var content = json["choices"]?[0]?["message"]?["content"]?.ToString()?.Trim() ?? "";
                if (content.Length > 40) content = content.Substring(0, 40) + "…";
                return content.Replace("\n", " ");
            }
            catch { return ""; }
        }

        /// <summary>
        /// Prefers the JSON error.message field, cut to 80 characters. If the body is not JSON or
        /// has no message, the raw body is cut to 80 characters instead. For example, a 500 status
        /// with an HTML page shows "HTTP 500:" and the start of that page.
        /// </summary>
        private static string DescribeHttpError(int status, string body)
        {
            try
            {
                var json = JObject.Parse(body);
                var msg = json["error"]?["message"]?.ToString();
                if (!string.IsNullOrWhiteSpace(msg))
                    return $"HTTP {status}: {Truncate(msg, 80)}";
            }
            catch { }
            return $"HTTP {status}: {Truncate(body, 80)}";
        }

        /// <summary>
        /// Null or empty input gives "". Longer strings are cut to max characters plus an ellipsis.
        /// </summary>
        private static string Truncate(string? s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Length > max ? s.Substring(0, max) + "…" : s;
        }

        /// <summary>应用窗口透明度</summary>
        private void ApplyWindowOpacity(double opacity)
        {
            // Supports two layouts: the window content is a Grid, or a Border whose child is a
            // Grid. Any other content is left unchanged.
            if (Content is System.Windows.Controls.Grid grid)
            {
                SetChildrenOpacity(grid, opacity);
            }
            else if (Content is System.Windows.Controls.Border border)
            {
                if (border.Child is System.Windows.Controls.Grid innerGrid)
                    SetChildrenOpacity(innerGrid, opacity);
            }
        }

        /// <summary>设置 Grid 子元素的透明度</summary>
        private static void SetChildrenOpacity(System.Windows.Controls.Grid grid, double opacity)
        {
            // Only direct children of the Grid get the new opacity, and non-FrameworkElement
            // children are skipped. Deeper elements change only through their parent's opacity.
            foreach (var child in grid.Children)
            {
                if (child is System.Windows.FrameworkElement element)
                    element.Opacity = opacity;
            }
        }
    }
}
