/*
 * Persists the main window's feature switches and runs the scheduled senders that some of them
 * control. Each toggle handler writes one flag into the shared _config, saves it and shows a
 * toast, unless _isUpdatingToggles is set, in which case it changes nothing. A few handlers also
 * start or stop a timer. The timed-message schedule is rebuilt from parsed HH:mm send times into a
 * single DispatcherTimer aimed at the nearest slot, and the hourly chime re-aims itself at the
 * next top of the hour on each tick. Chime ticks resolve the target groups, build a card and send
 * it group by group, recording groups reported as gone so later scheduled pushes skip them.
 */
using MelreRix.Models;
using MelreRix.Services;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace MelreRix
{
    public partial class MainWindow : Window
    {
        // ========== 转发监控开关事件 ==========
        private void VideoMonitorToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            // Setting IsChecked from code also fires this handler. While _isUpdatingToggles is
            // raised, returning here keeps that change from rewriting the config, saving it and
            // showing a toast. Every toggle handler in this file starts with the same check.
            if (_isUpdatingToggles) return;
            _config.VideoMonitorEnabled = false;
            _config.Save();
            ToastService.Show("❌ 视频监控已关闭", ToastType.Warning);
        }

        private void VoiceMonitorToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.VoiceMonitorEnabled = true;
            _config.Save();
            ToastService.Show("✅ 语音监控已开启", ToastType.Success);
        }

        private void VoiceMonitorToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.VoiceMonitorEnabled = false;
            _config.Save();
            ToastService.Show("❌ 语音监控已关闭", ToastType.Warning);
        }

        /// <summary>
        /// One handler serves all the forwarding sub-switches and tells them apart by the control's
        /// Name. The names in the switch below must match the names the controls carry in markup
        /// exactly.
        /// </summary>
        private void ForwardSubToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            // A sender that is not a ToggleButton is ignored, with no save and no toast.
            if (sender is not ToggleButton tb) return;
            // IsChecked is a nullable bool, so comparing it with true treats both false and the
            // indeterminate null as off.
            bool on = tb.IsChecked == true;
            switch (tb.Name)
            {
                case "ForwardTextMonitorToggle": _config.ForwardTextMonitorEnabled = on; break;
                case "ForwardImageMonitorToggle": _config.ForwardImageMonitorEnabled = on; break;
                case "ForwardVideoMonitorToggle": _config.ForwardVideoMonitorEnabled = on; break;
                case "ForwardVoiceMonitorToggle": _config.ForwardVoiceMonitorEnabled = on; break;
                case "ForwardImageTextMonitorToggle": _config.ForwardImageTextMonitorEnabled = on; break;
                case "ForwardWordLibraryToggle": _config.ForwardWordLibraryEnabled = on; break;
                case "ForwardQrCodeRecallToggle": _config.ForwardQrCodeRecallEnabled = on; break;
                case "ForwardAllQrCodeRecallToggle": _config.ForwardAllQrCodeRecallEnabled = on; break;
                case "ForwardGroupCardRecallToggle": _config.ForwardGroupCardRecallEnabled = on; break;
                // An unlisted name returns before Save, so a new or renamed sub-toggle is silently
                // ignored until it gets a case here.
                default: return;
            }
            _config.Save();
            // The toast text is generic and does not name the feature, since this one handler
            // covers all nine sub-switches.
            ToastService.Show(on ? "✅ 已开启" : "❌ 已关闭", on ? ToastType.Success : ToastType.Warning);
        }

        // ========== 娱乐开关事件 ==========
        private void GroupWifeToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.GroupWifeEnabled = true;
            _config.Save();
            ToastService.Show("✅ 抽老婆已开启", ToastType.Success);
        }

        private void GroupWifeToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.GroupWifeEnabled = false;
            _config.Save();
            ToastService.Show("❌ 抽老婆已关闭", ToastType.Warning);
        }

        private void GroupHandsomeToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.GroupHandsomeEnabled = true;
            _config.Save();
            ToastService.Show("✅ 抽帅哥已开启", ToastType.Success);
        }

        private void GroupHandsomeToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.GroupHandsomeEnabled = false;
            _config.Save();
            ToastService.Show("❌ 抽帅哥已关闭", ToastType.Warning);
        }

        private void GomokuToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.GomokuEnabled = true;
            _config.Save();
            ToastService.Show("✅ 五子棋已开启", ToastType.Success);
        }

        private void GomokuToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.GomokuEnabled = false;
            _config.Save();
            ToastService.Show("❌ 五子棋已关闭", ToastType.Warning);
        }

        // ========== 自动化开关事件 ==========
        private void WelcomeToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.WelcomeEnabled = true;
            _config.Save();
            ToastService.Show("✅ 入群欢迎已开启", ToastType.Success);
        }

        private void WelcomeToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.WelcomeEnabled = false;
            _config.Save();
            ToastService.Show("❌ 入群欢迎已关闭", ToastType.Warning);
        }

        private void JoinCardToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.JoinCardEnabled = true;
            _config.Save();
            ToastService.Show("✅ 入群卡片已开启", ToastType.Success);
        }

        private void JoinCardToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.JoinCardEnabled = false;
            _config.Save();
            ToastService.Show("❌ 入群卡片已关闭", ToastType.Warning);
        }

        private void JoinNotifyToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.JoinNotifyEnabled = true;
            _config.Save();
            ToastService.Show("✅ 加群提示已开启", ToastType.Success);
        }

        private void JoinNotifyToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.JoinNotifyEnabled = false;
            _config.Save();
            ToastService.Show("❌ 加群提示已关闭", ToastType.Warning);
        }

        private void MessageStatsToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.MessageStatsEnabled = true;
            _config.Save();
            // Turning the leaderboard on starts the report timer only when automatic sending is
            // also configured. With auto-send off, the feature is enabled but nothing is
            // scheduled.
            if (_config.MessageStatsAutoSendEnabled) StartStatsReportTimer();
            ToastService.Show("✅ 发言排行榜已开启", ToastType.Success);
        }

        private void MessageStatsToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.MessageStatsEnabled = false;
            _config.Save();
            // Turning it off stops the report timer whatever the auto-send setting is.
            StopStatsReportTimer();
            ToastService.Show("❌ 发言排行榜已关闭", ToastType.Warning);
        }

        private void JoinQuizToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.JoinQuizEnabled = true;
            _config.Save();
            ToastService.Show("✅ 入群答题已开启", ToastType.Success);
        }

        private void JoinQuizToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.JoinQuizEnabled = false;
            _config.Save();
            ToastService.Show("❌ 入群答题已关闭", ToastType.Warning);
        }

        private void EssenceManagerToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.EssenceManagerEnabled = true;
            _config.Save();
            // StartEssenceReportTimer returns without arming anything when the daily report
            // setting is off, so enabling this switch alone does not guarantee a daily report.
            StartEssenceReportTimer();
            ToastService.Show("✅ 精华消息已开启", ToastType.Success);
        }

        private void EssenceManagerToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.EssenceManagerEnabled = false;
            _config.Save();
            StopEssenceReportTimer();
            ToastService.Show("❌ 精华消息已关闭", ToastType.Warning);
        }

        // ========== 表情包配文开关事件（v5.1.57）==========
        private void MemeCaptionToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.MemeCaptionEnabled = true;
            _config.Save();
            ToastService.Show("✅ 表情包配文已开启", ToastType.Success);
        }

        private void MemeCaptionToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.MemeCaptionEnabled = false;
            _config.Save();
            ToastService.Show("❌ 表情包配文已关闭", ToastType.Warning);
        }

        // ========== 失忆开关事件（v5.1.82） ==========
        private void AmnesiaToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.AmnesiaEnabled = true;
            _config.Save();
            ToastService.Show("✅ 失忆开关已开启，群成员可发送“清空记忆”", ToastType.Success);
        }

        private void AmnesiaToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.AmnesiaEnabled = false;
            _config.Save();
            ToastService.Show("❌ 失忆开关已关闭，仅主人可清空记忆", ToastType.Warning);
        }

        // ========== 定时消息系统事件 ==========
        private void TimerSystemToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.TimerSystemEnabled = true;
            _config.Save();
            // Rebuilds the schedule from the current send times. The unchecked handler takes the
            // same path.
            RefreshTimerSystemSchedule();
            ToastService.Show("✅ 定时消息已开启", ToastType.Success);
        }

        private void TimerSystemToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.TimerSystemEnabled = false;
            _config.Save();
            RefreshTimerSystemSchedule();
            ToastService.Show("❌ 定时消息已关闭", ToastType.Warning);
        }

        /// <summary>
        /// Callers may be on any thread, but DispatcherTimer and the schedule fields belong to the
        /// UI thread. A call from another thread is queued onto the dispatcher, and this call
        /// returns before the reschedule has happened.
        /// </summary>
        private void RefreshTimerSystemSchedule(string updateSource = null)
        {
            if (!Dispatcher.CheckAccess())
            {
                // BeginInvoke is asynchronous. The updateSource label is captured so that the log
                // line written later still names what triggered the change.
                Dispatcher.BeginInvoke(() => RefreshTimerSystemSchedule(updateSource));
                return;
            }

            StartTimerSystem(updateSource);
        }

        /// <summary>
        /// Rearms the timed-message system from scratch. It retires any existing timer, recomputes
        /// the sorted send times and arms one DispatcherTimer for the single nearest slot, so at
        /// most one timer exists at a time. includeRecent lets a slot that passed less than a
        /// minute ago count as due now.
        /// </summary>
        private void StartTimerSystem(string updateSource = null, bool includeRecent = false)
        {
            // The generation counter is bumped atomically before the old timer is dropped, here
            // and in StopTimerSystem, so every rearm or stop produces a new generation value.
            Interlocked.Increment(ref _timerSystemGeneration);
            var oldTimer = _timerSystemTimer;
            // The fields are cleared before the old timer is stopped, so from here on the window
            // no longer refers to the old timer or to its armed time.
            _timerSystemTimer = null;
            _timerSystemArmedFor = null;
            if (oldTimer != null)
            {
                oldTimer.Stop();
                // Removing the Tick subscription as well as stopping means the discarded timer
                // keeps no path back into this window's handler.
                oldTimer.Tick -= TimerSystemTimer_Tick;
            }

            var times = ParseTimerSendTimes();
            var nextTrigger = GetNextTimerSystemTrigger(DateTime.Now, times, includeRecent);
            // With no time that parses, the system stays unarmed: no timer exists and
            // _timerSystemArmedFor stays null until the next rearm.
            if (nextTrigger == null)
            {
                AddLogEntry(new MonitorLog
                {
                    Type = LogType.Warning,
                    Message = "定时消息已启动，但没有有效的发送时间（格式 HH:mm，多个用逗号分隔，如 09:00,12:30,20:00），暂不发送"
                });
                return;
            }

            // DispatcherTimer rejects a negative Interval, so a trigger at or before the current
            // time, such as the includeRecent grace produces, is clamped to one millisecond.
            // Example: at 12:30:20 with a 12:30 slot and includeRecent, the trigger is 12:30:00,
            // so the timer fires almost at once.
            _timerSystemTimer = new DispatcherTimer
            {
                Interval = nextTrigger.Value > DateTime.Now
                    ? nextTrigger.Value - DateTime.Now
                    : TimeSpan.FromMilliseconds(1)
            };
            // Records which slot the timer is aimed at. StopTimerSystem and each rearm reset it to
            // null.
            _timerSystemArmedFor = nextTrigger;
            _timerSystemTimer.Tick += TimerSystemTimer_Tick;
            _timerSystemTimer.Start();

            // A caller that passes updateSource gets a log line saying the timer was re-planned
            // for that reason, instead of the plain start message.
            var prefix = string.IsNullOrWhiteSpace(updateSource) ? "定时消息已启动" : $"{updateSource}，定时器已按新发送时间重排";
            AddLogEntry(new MonitorLog
            {
                Type = LogType.Info,
                Message = $"{prefix}；发送时间 {FormatTimerSendTimes(times)}，下次触发：{nextTrigger.Value:yyyy-MM-dd HH:mm:ss}"
            });
        }

        /// <summary>
        /// Reads the configured timed messages through TimerMessageParser and keeps only the times
        /// that parse as a TimeSpan within one day. TimeSpan.TryParse reads a bare number as days,
        /// so "2" becomes two days and the 24-hour bound drops it. A negative value such as
        /// "-01:00" is dropped the same way.
        /// </summary>
        private List<TimeSpan> ParseTimerSendTimes()
        {
            var items = TimerMessageParser.Resolve(_config).Item1;
            var times = new List<TimeSpan>();
            foreach (var item in items)
            {
                if (TimeSpan.TryParse(item.Time, out var time) &&
                    time >= TimeSpan.Zero &&
                    time < TimeSpan.FromHours(24))
                {
                    times.Add(time);
                }
            }
            // Distinct folds repeated entries such as "9:00" and "09:00" into one slot. Sorting
            // gives the ascending order that the log message prints.
            return times.Distinct().OrderBy(t => t).ToList();
        }

        /// <summary>
        /// Returns the earliest upcoming occurrence among the given times of day, or null for an
        /// empty list. Each time is placed on today's date. A slot at or before now moves to
        /// tomorrow, unless includeRecent is set and the slot passed no more than one minute ago.
        /// Example: at 20:15 with 09:00 and 20:00, both slots move to tomorrow and 09:00 tomorrow
        /// wins. At 10:00 the result is 20:00 today.
        /// </summary>
        private static DateTime? GetNextTimerSystemTrigger(DateTime now, List<TimeSpan> times, bool includeRecent = false)
        {
            DateTime? next = null;
            foreach (var time in times)
            {
                var slot = now.Date + time;
                // A slot exactly equal to now counts as passed, so without includeRecent a time
                // that is due this instant is scheduled for tomorrow.
                bool nowOrRecentPassed = slot <= now && includeRecent && now - slot <= TimeSpan.FromMinutes(1);
                if (slot <= now && !nowOrRecentPassed)
                    slot = slot.AddDays(1);

                // The minimum is taken over the shifted slots, so the order of the list does not
                // matter here.
                if (next == null || slot < next.Value)
                    next = slot;
            }
            return next;
        }

        private static string FormatTimerSendTimes(List<TimeSpan> times)
        {
            // The hh\:mm custom format needs the colon escaped. It prints two-digit hours and
            // minutes, so 9:05 shows as 09:05.
            return times.Count == 0
                ? "（未配置）"
                : string.Join("、", times.Select(t => t.ToString(@"hh\:mm")));
        }

        /// <summary>
        /// Performs the same teardown as the start of StartTimerSystem but arms nothing. The
        /// generation still advances even when no timer was armed.
        /// </summary>
        private void StopTimerSystem()
        {
            Interlocked.Increment(ref _timerSystemGeneration);
            var oldTimer = _timerSystemTimer;
            _timerSystemTimer = null;
            _timerSystemArmedFor = null;
            if (oldTimer == null)
                return;
            oldTimer.Stop();
            oldTimer.Tick -= TimerSystemTimer_Tick;
        }

        // ========== 整点报时系统 ==========
        private void HourlyChimeToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.HourlyChimeEnabled = true;
            _config.Save();
            // Enabling arms the hourly chime at once. StartHourlyChime replaces any timer already
            // running.
            StartHourlyChime();
            ToastService.Show("✅ 整点报时已开启", ToastType.Success);
        }

        private void HourlyChimeToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggles) return;
            _config.HourlyChimeEnabled = false;
            _config.Save();
            StopHourlyChime();
            ToastService.Show("❌ 整点报时已关闭", ToastType.Warning);
        }

        /// <summary>
        /// The old timer is unhooked and a new one is created, rather than reused, so a repeated
        /// start cannot leave two timers that would each send the chime.
        /// </summary>
        private void StartHourlyChime()
        {
            if (_hourlyChimeTimer != null)
            {
                _hourlyChimeTimer.Stop();
                _hourlyChimeTimer.Tick -= HourlyChimeTimer_Tick;
            }
            _hourlyChimeTimer = new DispatcherTimer();
            _hourlyChimeTimer.Tick += HourlyChimeTimer_Tick;
            // The first interval runs only to the next top of the hour. Later intervals are
            // recalibrated inside the tick handler.
            _hourlyChimeTimer.Interval = GetNextHourInterval();
            _hourlyChimeTimer.Start();
            AddLogEntry(new MonitorLog
            {
                Type = LogType.Info,
                Message = $"整点报时已启动，下次报时：{DateTime.Now + _hourlyChimeTimer.Interval:HH:mm:ss}"
            });
        }

        private void StopHourlyChime()
        {
            // With no timer armed this just returns. Setting the field to null lets a later
            // StartHourlyChime create a fresh timer.
            if (_hourlyChimeTimer == null) return;
            _hourlyChimeTimer.Stop();
            _hourlyChimeTimer.Tick -= HourlyChimeTimer_Tick;
            _hourlyChimeTimer = null;
        }

        /// <summary>
        /// Computes the time until the next top of the hour by adding an hour and subtracting the
        /// current minutes, seconds and milliseconds. Example: at 14:37:12.500 the target is
        /// 15:00:00 and the result is 22 minutes 47.5 seconds; at exactly 14:00:00.000 the result
        /// is a full hour. Ticks finer than a millisecond are not subtracted, so the target can
        /// land a fraction of a millisecond after the hour.
        /// </summary>
        private TimeSpan GetNextHourInterval()
        {
            var now = DateTime.Now;
            var next = now.AddHours(1);
            next = next.AddMinutes(-now.Minute);
            next = next.AddSeconds(-now.Second);
            next = next.AddMilliseconds(-now.Millisecond);
            return next - now;
        }

        /// <summary>
        /// 识别 QQ 群接口返回的「群不存在 / 机器人已不在群」错误。
        /// 命中后整点报时会把这个目标群当作已失效群静默跳过。
        /// </summary>
        private static bool IsGroupGoneError(string err)
            => QQOfficialService.IsGroupGoneError(err);

        /// <summary>
        /// 把 QQ 群的"机器人不在群"错误登记到失效群名单，
        /// 后续定时推送会跳过该群。
        /// </summary>
        private void MarkScheduledGroupGone(string groupId, string featureLabel)
        {
            // TryAdd fails for a group already on the list, so the warning is logged once per
            // group, however many sends report that group gone.
            if (!ScheduledGoneGroups.TryAdd(groupId, 1))
                return;
            AddLogEntry(new MonitorLog
            {
                Type = LogType.Warning,
                Message = $"[{featureLabel}] 机器人已不在群 {groupId}（被踢出或群已解散），后续定时推送将自动跳过该群；重新拉机器人入群并重启 Bot 可恢复",
                GroupId = groupId,
                Timestamp = DateTime.Now
            });
        }

        /// <summary>
        /// 解析「整点报时 / 定时消息」的目标群：
        ///   1. 优先使用显式设置（QQ 群号或 OpenID，均可）；
        ///   2. 为空时回落到监控群（QQ 群号或 OpenID，均可）；
        ///   3. 再回落到 RuntimeGroupRegistry 登记的群。
        /// 返回值统一为已解析好的 OpenID，直接可交给 SendText/SendCard。
        /// </summary>
        private async Task<List<string>> ResolveScheduledTargetGroupsAsync(string groupsSetting, string featureLabel)
        {
            // This parse of the raw setting only feeds the unmapped-number warning. The actual
            // targets come from the resolver call below.
            var groups = ScheduledTargetGroupResolver.ParseGroupsSetting(groupsSetting);

            // Entries that look like group numbers but have no mapping in the config are
            // collected, de-duplicated and reported, so the user can see why those groups receive
            // nothing.
            var unmappedNumbers = groups
                .Where(g => AppConfig.LooksLikeQqGroupNumber(g) && !_config.IsMappedGroupNumber(g))
                .Distinct()
                .ToList();
            if (unmappedNumbers.Count > 0)
            {
                AddLogEntry(new MonitorLog
                {
                    Type = LogType.Warning,
                    Message = $"[{featureLabel}] 群号 {string.Join("、", unmappedNumbers)} 尚未配对，无法发送；请打开「配群号」给对应群填上群号",
                    Timestamp = DateTime.Now
                });
            }

            // The resolver receives the setting, the group keys currently in RuntimeGroupRegistry,
            // and ContainsKey on the gone list as a predicate.
            var resolution = ScheduledTargetGroupResolver.Resolve(
                _config, groupsSetting, RuntimeGroupRegistry.All().Select(kv => kv.Key), ScheduledGoneGroups.ContainsKey);
            if (resolution.RejectedLegacyGroupNumbers.Count > 0)
            {
                AddLogEntry(new MonitorLog
                {
                    Type = LogType.Warning,
                    Message = $"[{featureLabel}] 目标群 {string.Join("、", resolution.RejectedLegacyGroupNumbers)} 未配对群号，已自动跳过；请在「配群号」里配对后重试",
                    Timestamp = DateTime.Now
                });
            }
            // The Source label is compared as a literal string, so it must match exactly what
            // ScheduledTargetGroupResolver reports for the runtime-registry fallback.
            if (resolution.Source == "运行时登记群" && resolution.Groups.Count > 0)
            {
                AddLogEntry(new MonitorLog
                {
                    Type = LogType.Info,
                    Message = $"{featureLabel}未设目标群，自动向运行时登记的 {resolution.Groups.Count} 个群发送"
                });
            }
            // Nothing in this method is awaited, so the returned task is already complete when it
            // comes back to the caller.
            return resolution.Groups;
        }

        private async Task<List<string>> GetHourlyChimeTargetGroupsAsync()
            => await ResolveScheduledTargetGroupsAsync(_config.HourlyChimeTargetGroups, "整点报时");

        /// <summary>
        /// This is async void because it is a timer event handler. The in-flight flag is swapped to
        /// 1 atomically, and if it was already 1 this tick returns at once, so overlapping ticks do
        /// not send twice.
        /// </summary>
        private async void HourlyChimeTimer_Tick(object? sender, EventArgs e)
        {
            // 防重入：某次发送疑似卡顿时，下一次 Tick 不应再叠一遍（否则会重复发送）
            if (Interlocked.Exchange(ref _hourlyChimeTickInFlight, 1) == 1)
                return;
            try
            {
                await HourlyChimeTimer_TickCoreAsync();
            }
            finally
            {
                // Resetting the flag in finally clears it even when the core method throws, so one
                // failed tick cannot block every later chime.
                Interlocked.Exchange(ref _hourlyChimeTickInFlight, 0);
            }
        }

        private async Task HourlyChimeTimer_TickCoreAsync()
        {
            // 每小时校准间隔
            var nextInterval = GetNextHourInterval();
            if (_hourlyChimeTimer != null)
                _hourlyChimeTimer.Interval = nextInterval;

            // 仅当 nextInterval >= 1 分钟时才发送
            if (nextInterval.TotalMinutes < 1)
                return;

            // With the bot stopped the chime is skipped, but the timer keeps running with its
            // interval already recalibrated, so chimes resume at the next hour once the bot runs.
            if (!_botRunning) return;

            var now = DateTime.Now;
            AddLogEntry(new MonitorLog { Type = LogType.Info, Message = $"[整点报时] Tick 触发: {now:HH:mm:ss}", Timestamp = now });

            var targetGroups = await GetHourlyChimeTargetGroupsAsync();
            if (targetGroups.Count == 0)
            {
                AddLogEntry(new MonitorLog
                {
                    Type = LogType.Warning,
                    Message = "整点报时目标群为空，跳过发送（请设置整点报时目标群、监控群，或确认机器人已加入群）",
                    Timestamp = now
                });
                return;
            }

            var texts = _config.HourlyChimeTexts;
            // One text is picked at random per tick. With no texts configured, chime is empty, and
            // both the quote block and the fallback suffix are left out.
            string chime = texts.Count > 0 ? texts[System.Random.Shared.Next(texts.Count)] : "";

            // The share of the day elapsed, in percent, is minutes since midnight over 1440. At
            // 18:00 that is 1080 / 1440 = 75.
            float dayProgress = (now.Hour * 60 + now.Minute) / 1440f * 100;
            // DayOfWeek numbers Sunday as 0 through Saturday as 6, matching the order of the seven
            // characters indexed here.
            char weekChar = "日一二三四五六"[(int)now.DayOfWeek];

            var page = new CardPage
            {
                Icon = "bell",
                Title = "整点报时",
                HeadRight = now.ToString("MM-dd HH:mm")
            };
            // The greeting follows the hour in bands: before 6, 6 to 8, 9 to 11, 12 and 13, 14 to
            // 17, and 18 onwards.
            page.Blocks.Add(new BigBlock(now.ToString("HH:mm"), null, now.Hour switch
            {
                < 6 => "凌晨好",
                < 9 => "早上好",
                < 12 => "上午好",
                < 14 => "中午好",
                < 18 => "下午好",
                _ => "晚上好"
            }));
            if (chime.Length > 0)
                page.Blocks.Add(new QuoteBlock(chime));
            page.Blocks.Add(new ProgressBlock(dayProgress));
            page.Blocks.Add(new MutedBlock($"今日已过 {dayProgress:F0}% · {now:yyyy年M月d日} 星期{weekChar}"));

            var kb = CardKeyboard.Of(
                new CardButton("签到", "签到"),
                new CardButton("打开菜单", "菜单"));

            AddLogEntry(new MonitorLog { Type = LogType.Info, Message = $"整点报时卡片已生成，准备向 {targetGroups.Count} 个群发送", Timestamp = now });
            // Every group gets the same card and keyboard built above; only the send itself is
            // done per group.
            foreach (var groupId in targetGroups)
            {
                // Re-checks the gone list at send time, so a group marked gone after the target
                // list was built is skipped.
                if (ScheduledGoneGroups.ContainsKey(groupId)) continue;
                // Each group has its own try, so an exception for one group is logged and the loop
                // goes on to the rest.
                try
                {
                    // A plain-text version of the chime is built here and handed to the sender
                    // together with the card and keyboard.
                    string fallback = chime.Length > 0
                        ? $"【整点报时 {now:HH:mm}】{chime}"
                        : $"【整点报时 {now:HH:mm}】";
                    var (ok, err) = await _sender.SendCardAsync(new SendContext { GroupId = groupId }, page, "chime", kb, fallback);
                    // Only a failed send whose error matches the group-gone check puts the group
                    // on the gone list. Other failures are just logged, and the group is tried
                    // again at the next hour.
                    if (!ok && IsGroupGoneError(err))
                        MarkScheduledGroupGone(groupId, "整点报时");
                    AddLogEntry(new MonitorLog
                    {
                        Type = ok ? LogType.ForwardSuccess : LogType.ForwardFailed,
                        Message = $"整点报时向群 {groupId} 发送{(ok ? "成功" : $"失败: {err}")}",
                        GroupId = groupId,
                        Timestamp = DateTime.Now
                    });
                }
                catch (Exception ex)
                {
                    AddLogEntry(new MonitorLog { Type = LogType.Error, Message = $"整点报时发送异常: {ex.Message}", GroupId = groupId, Timestamp = DateTime.Now });
                }
            }
        }

        // ========== 精华消息日报 ==========
        private void StartEssenceReportTimer()
        {
            // With the daily report setting off, this returns at once and arms nothing.
            if (!_config.EssenceDailyReportEnabled) return;
            // Any existing timer is stopped and unhooked before a new one replaces it, so a
            // restart does not leave two report timers.
            if (_essenceReportTimer != null)
            {
                _essenceReportTimer.Stop();
                _essenceReportTimer.Tick -= EssenceReportTimer_Tick;
            }
            _essenceReportTimer = new DispatcherTimer();
            _essenceReportTimer.Tick += EssenceReportTimer_Tick;
            // The first wait comes from GetNextEssenceReportInterval. The log line below adds it
            // to the current time to show when the report is due.
            _essenceReportTimer.Interval = GetNextEssenceReportInterval();
            _essenceReportTimer.Start();
            AddLogEntry(new MonitorLog
            {
                Type = LogType.Info,
                Message = $"精华消息日报已启动，下次发送：{DateTime.Now + _essenceReportTimer.Interval:yyyy-MM-dd HH:mm:ss}"
            });
        }

        private void StopEssenceReportTimer()
        {
            // With no timer armed this does nothing. Setting the field to null lets
            // StartEssenceReportTimer build a fresh timer later.
            if (_essenceReportTimer == null) return;
            _essenceReportTimer.Stop();
            _essenceReportTimer.Tick -= EssenceReportTimer_Tick;
            _essenceReportTimer = null;
        }
    }
}
