/*
 * Handles each tick of the scheduled-message timer: it sends the markdown messages due at the
 * armed time to their target groups. Overlapping ticks are blocked by an interlocked in-flight
 * flag. A generation number is read at the start and passed to IsTimerSystemScheduleCurrent at
 * each checkpoint, so a run stops once that check fails. The timer is re-armed for the next slot
 * before any sending starts. Each group send is recorded in _timerSystemSent under a date, time,
 * group and content key, so the same slot is not sent twice to one group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using MelreRix.Models;
using MelreRix.Services;

namespace MelreRix
{
    public partial class MainWindow : Window, IComponentConnector
    {
        private async void TimerSystemTimer_Tick(object? sender, EventArgs e)
        {
            // Ticks from a timer other than the one currently stored are ignored.
            if (!object.ReferenceEquals(sender, this._timerSystemTimer))
            {
                return;
            }
            // Exchange sets the flag to 1 and returns the old value, so a 1 means an earlier tick
            // is still awaiting its sends; this tick then sets a one-second interval so the timer
            // fires again soon, and it exits.
            if (Interlocked.Exchange(ref this._timerSystemTickInFlight, 1) == 1)
            {
                DispatcherTimer busyTimer = this._timerSystemTimer;
                if (busyTimer != null)
                {
                    busyTimer.Interval = TimeSpan.FromSeconds(1);
                }
                return;
            }
            // Snapshot taken before any await; later checkpoints compare against it rather than
            // re-reading the field.
            int generation = Volatile.Read(ref this._timerSystemGeneration);
            try
            {
                DateTime? timerSystemArmedFor = this._timerSystemArmedFor;
                DispatcherTimer timer = this._timerSystemTimer;
                // With no armed target or no timer there is nothing to send, so the schedule is
                // rebuilt instead.
                if (timerSystemArmedFor == null || timer == null)
                {
                    this.RefreshTimerSystemSchedule(null);
                    return;
                }
                DateTime now = DateTime.Now;
                // A tick that arrives before the target only re-arms for the remainder, e.g. armed
                // for 09:00:00 and fired at 08:59:58.5 gives a 1.5 s interval; the armed time
                // stays unchanged.
                if (now < timerSystemArmedFor.Value)
                {
                    timer.Interval = timerSystemArmedFor.Value - now;
                    this._timerSystemArmedFor = timerSystemArmedFor;
                    this.AddLogEntry(new MonitorLog
                    {
                        Type = LogType.Info,
                        Message = string.Format("定时消息 Tick 提前触发（目标 {0:HH:mm:ss}），已跳过本次发送", timerSystemArmedFor.Value)
                    });
                    return;
                }
                // If the configured times were cleared since arming, no next trigger exists and
                // the whole timer is stopped.
                List<TimeSpan> scheduledTimes = this.ParseTimerSendTimes();
                DateTime? nextTrigger = MainWindow.GetNextTimerSystemTrigger(DateTime.Now, scheduledTimes, false);
                if (nextTrigger == null)
                {
                    this.StopTimerSystem();
                    this.AddLogEntry(new MonitorLog
                    {
                        Type = LogType.Warning,
                        Message = "定时消息触发但没有有效发送时间（配置可能已被清空），定时器已暂停"
                    });
                    return;
                }
                // Re-arming happens before sending so slow sends cannot push back the next slot;
                // if the next trigger has already passed, the interval is clamped to 1 ms because
                // it must be positive.
                TimeSpan interval = nextTrigger.Value - DateTime.Now;
                timer.Interval = ((interval > TimeSpan.Zero) ? interval : TimeSpan.FromMilliseconds(1));
                this._timerSystemArmedFor = nextTrigger;
                if (!this.IsTimerSystemScheduleCurrent(generation))
                {
                    return;
                }
                // A target from an earlier day is dropped, not sent late, e.g. armed for 23:30
                // yesterday but ticking at 00:05 today.
                if (timerSystemArmedFor.Value.Date != now.Date)
                {
                    this.AddLogEntry(new MonitorLog
                    {
                        Type = LogType.Warning,
                        Message = string.Format("定时消息触发时间 {0:yyyy-MM-dd HH:mm:ss} 已跨天，跳过补发", timerSystemArmedFor.Value)
                    });
                    return;
                }
                this.AddLogEntry(new MonitorLog
                {
                    Type = LogType.Info,
                    Message = "定时消息触发检查..."
                });
                (List<TimerMessageItem> resolvedMessages, List<string> resolveWarnings, _) = TimerMessageParser.Resolve(this._config);
                foreach (string warn in resolveWarnings)
                {
                    this.AddLogEntry(new MonitorLog
                    {
                        Type = LogType.Warning,
                        Message = "定时消息配置: " + warn
                    });
                }
                // Items are matched on the HH:mm of the armed target; grouping by (Time, Content,
                // GroupIds) keeps only the first of identical entries.
                string dueTime = timerSystemArmedFor.Value.ToString("HH:mm");
                List<TimerMessageItem> allDue = resolvedMessages
                    .Where(i => i.Time == dueTime && !string.IsNullOrWhiteSpace(i.Content))
                    .GroupBy(i => (i.Time, i.Content, i.GroupIds))
                    .Select(g => g.First())
                    .ToList();
                if (allDue.Count == 0)
                {
                    this.AddLogEntry(new MonitorLog
                    {
                        Type = LogType.Warning,
                        Message = "定时消息在 " + dueTime + " 没有对应条目，跳过发送"
                    });
                    return;
                }
                foreach (TimerMessageItem item in allDue)
                {
                    if (!this.IsTimerSystemScheduleCurrent(generation))
                    {
                        return;
                    }
                    // Items with disallowed image syntax are skipped individually; the other due
                    // items are still sent.
                    if (TimerMessageParser.ContainsForbiddenImageSyntax(item.Content))
                    {
                        this.AddLogEntry(new MonitorLog
                        {
                            Type = LogType.Warning,
                            Message = string.Concat(new string[]
                            {
                                "定时消息「",
                                item.Time,
                                "」含禁用图片语法（CQ 码/<img>/本地路径），已跳过该条目；请改用 ![说明](https://公网图片URL)"
                            })
                        });
                        continue;
                    }
                    List<string> resolvedTargetGroups;
                    // An item with no group list goes to the default timer targets; otherwise its
                    // own list is resolved.
                    if (string.IsNullOrWhiteSpace(item.GroupIds))
                    {
                        resolvedTargetGroups = await this.GetTimerTargetGroupsAsync();
                    }
                    else
                    {
                        resolvedTargetGroups = await this.ResolveScheduledTargetGroupsAsync(item.GroupIds, "定时消息");
                    }
                    List<string> targetGroups = resolvedTargetGroups;
                    // The awaits above may overlap a reschedule, so the generation is checked
                    // again before any send.
                    if (!this.IsTimerSystemScheduleCurrent(generation))
                    {
                        return;
                    }
                    // Ordinal de-duplication keeps a group listed twice from getting the same item
                    // twice.
                    targetGroups = targetGroups.Distinct(StringComparer.Ordinal).ToList();
                    if (targetGroups.Count == 0)
                    {
                        this.AddLogEntry(new MonitorLog
                        {
                            Type = LogType.Warning,
                            Message = "定时消息「" + item.Time + "」没有目标群，跳过发送"
                        });
                        continue;
                    }
                    foreach (string groupId in targetGroups)
                    {
                        if (!this.IsTimerSystemScheduleCurrent(generation))
                        {
                            return;
                        }
                        // Groups already marked as gone are skipped without trying a send.
                        if (MainWindow.ScheduledGoneGroups.ContainsKey(groupId))
                        {
                            continue;
                        }
                        // TryAdd fails when this date, time, group and content were already
                        // claimed, which is what blocks duplicate sends.
                        string sendKey = timerSystemArmedFor.Value.ToString("yyyy-MM-dd") + "|" + item.Time + "|" + groupId + "|" + item.Content;
                        if (!this._timerSystemSent.TryAdd(sendKey, timerSystemArmedFor.Value))
                        {
                            continue;
                        }
                        try
                        {
                            this.AddLogEntry(new MonitorLog
                            {
                                Type = LogType.Info,
                                Message = "定时消息「" + item.Time + "」正在向群 " + groupId + " 发送（markdown 内嵌图）",
                                GroupId = groupId
                            });
                            var (ok, reason) = await this._sender.SendMarkdownWithImagesAsync(new SendContext
                            {
                                GroupId = groupId
                            }, item.Content);
                            if (!ok)
                            {
                                // On failure the claim is released so the slot does not stay
                                // recorded as sent; a gone-group error also flags the group for
                                // later runs.
                                this._timerSystemSent.TryRemove(sendKey, out _);
                                if (MainWindow.IsGroupGoneError(reason))
                                {
                                    this.MarkScheduledGroupGone(groupId, "定时消息");
                                }
                            }
                            this.AddLogEntry(new MonitorLog
                            {
                                Type = (ok ? LogType.Success : LogType.Error),
                                Message = "定时消息「" + item.Time + "」向群 " + groupId + " 发送" + (ok ? "成功" : ("失败: " + reason)),
                                GroupId = groupId,
                                Timestamp = DateTime.Now
                            });
                        }
                        catch (Exception exSend)
                        {
                            // Exceptions are logged per group and not rethrown, so the remaining
                            // groups and items still get their sends.
                            this._timerSystemSent.TryRemove(sendKey, out _);
                            this.AddLogEntry(new MonitorLog
                            {
                                Type = LogType.Error,
                                Message = "定时消息发送异常: " + exSend.Message,
                                GroupId = groupId,
                                Timestamp = DateTime.Now
                            });
                        }
                    }
                }
            }
            finally
            {
                // Cleared in finally so every return path and any exception releases the in-flight
                // flag.
                Interlocked.Exchange(ref this._timerSystemTickInFlight, 0);
            }
        }

        [StructLayout(LayoutKind.Auto)]
        private struct LengthPrefixedBuffer
        {
            public int len;

            public byte[] buf;
        }
    }
}
