/*
 * Checks ScheduledTargetGroupResolver.Resolve, which picks the groups a scheduled message goes to
 * and names the source it took them from. In official mode, plain numbers are mapped to group ids
 * through SetGroupNumber pairings, and numbers with no live pairing are listed as rejected.
 */
using MelreRix.Services;
using Xunit;

namespace MelreRix.Tests
{
    public class ScheduledTargetGroupResolverTests
    {
        private const string GroupA = "0123456789abcdef0123456789ABCDEF";
        private const string GroupB = "fedcba9876543210fedcba9876543210";

        /// <summary>
        /// gone.Contains is the predicate telling the resolver which group ids are no longer
        /// present.
        /// </summary>
        private static TargetGroupResolution Targets(AppConfig cfg, string setting, string[] runtime, string[] gone) =>
            ScheduledTargetGroupResolver.Resolve(cfg, setting, runtime, gone.Contains);

        [Fact]
        public void TargetsFallFromSettingToMonitoredToRuntimeAndSkipUnpairedNumbers()
        {
            var cfg = new AppConfig { QQOfficialEnabled = true, MonitoredGroups = { "888888" } };
            cfg.SetGroupNumber(GroupA, "123456");
            var runtime = new[] { GroupA, GroupB };

            // The setting mixes a paired number, the unpaired 999999, stray whitespace and a
            // newline, and GroupB twice; the result keeps order, drops the duplicate and rejects
            // only 999999.
            var r = Targets(cfg, "123456,\n 999999," + GroupB + "," + GroupB, runtime, gone: Array.Empty<string>());
            Assert.Equal(new[] { GroupA, GroupB }, r.Groups);
            Assert.Equal("配置目标群", r.Source);
            Assert.Equal(new[] { "999999" }, r.RejectedLegacyGroupNumbers);

            // A gone group's number no longer resolves; with only unpaired numbers in the setting
            // and the monitored list, the registered groups are the last resort.
            r = Targets(cfg, "123456", runtime, gone: new[] { GroupA });
            Assert.Equal(runtime, r.Groups);
            Assert.Equal("运行时登记群", r.Source);
            Assert.Equal(new[] { "123456", "888888" }, r.RejectedLegacyGroupNumbers);

            cfg.MonitoredGroups.Add("123456");
            // A blank setting falls to MonitoredGroups, where 123456 now pairs with GroupA and
            // 888888 stays unpaired; with no setting and no runtime groups the source is 无.
            r = Targets(cfg, " ", runtime, Array.Empty<string>());
            Assert.Equal(new[] { GroupA }, r.Groups);
            Assert.Equal("监控群", r.Source);
            Assert.Equal("无", Targets(cfg, "", Array.Empty<string>(), Array.Empty<string>()).Source);

            // Outside official mode numbers are sent as written.
            cfg.QQOfficialEnabled = false;
            Assert.Equal(new[] { "999999" }, Targets(cfg, "999999", runtime, Array.Empty<string>()).Groups);
        }
    }
}
