/*
 * Checks AppConfig's save and load, the pairing of group open ids with numbers, per-group settings
 * parsing, quiet-hour ranges, the choice of moderation provider, and the export, import and
 * remote-sync paths. Saves go to the config file under TestEnv.ConfigHome. The two group ids are
 * 32-character hex open ids, which SetGroupNumber pairs with plain numbers such as 123456.
 */
using MelreRix.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MelreRix.Tests
{
    // Every test here writes %AppData%\MelreRix\config.json (Save is called by the imports too),
    // so they stay in one class and xunit runs them one after another.
    public class AppConfigTests
    {
        /// <summary>
        /// Mixed case on purpose, since GroupMatches is shown below to ignore case.
        /// </summary>
        private const string GroupA = "0123456789abcdef0123456789ABCDEF";
        private const string GroupB = "fedcba9876543210fedcba9876543210";
        private static string ConfigFile => Path.Combine(TestEnv.ConfigHome, "MelreRix", "config.json");

        [Fact]
        public void SaveLoad_RoundTrips_AndBrokenFileLoadsDefaults()
        {
            // The values are chosen to catch lossy round trips: a float fraction, a long above the
            // int range (5,000,000,000 > 2,147,483,647) and two list types.
            var cfg = new AppConfig
            {
                WelcomeMessage = "123456:欢迎",
                TextRecallFactor = 0.35f,
                ChatPointsReward = 5_000_000_000L,
                HourlyChimeTexts = new List<string> { "整点啦" },
                WenYiWenQuestions = new List<WenYiWenItem> { new() { Question = "Q", Keywords = "k1,k2", Answer = "A", GroupIds = "123456" } },
            };
            cfg.SetGroupNumber(GroupA, "123456");
            // LocalSaved must fire exactly once per Save; the handler is removed in finally so
            // later saves are not counted.
            int saved = 0;
            Action onSaved = () => saved++;
            AppConfig.LocalSaved += onSaved;
            try { cfg.Save(); } finally { AppConfig.LocalSaved -= onSaved; }
            Assert.Equal(1, saved);

            var back = AppConfig.Load();
            Assert.Equal("123456:欢迎", back.WelcomeMessage);
            Assert.Equal(0.35f, back.TextRecallFactor);
            Assert.Equal(5_000_000_000L, back.ChatPointsReward);
            // A saved list replaces the default items instead of being appended to them.
            Assert.Equal(new[] { "整点啦" }, back.HourlyChimeTexts);
            Assert.Equal("k1,k2", Assert.Single(back.WenYiWenQuestions).Keywords);
            Assert.True(back.TryGetPairedNumber(GroupA, out var n) && n == "123456");

            // With truncated JSON, Load must fall back to every default (MuteThreshold 3, not the
            // 9 in the file) and keep the broken file under a config.json.corrupt-* name.
            File.WriteAllText(ConfigFile, "{ \"MuteThreshold\": 9, broken");
            var fallback = AppConfig.Load();
            Assert.Equal(3, fallback.MuteThreshold);
            Assert.Equal("https://api.sgroup.qq.com", fallback.QQOfficialApiBaseUrl);
            // Even on fallback, a device id is generated.
            Assert.False(string.IsNullOrEmpty(fallback.DeviceId));
            Assert.NotEmpty(Directory.GetFiles(Path.GetDirectoryName(ConfigFile)!, "config.json.corrupt-*"));
        }

        [Fact]
        public void GroupIds_PairNumbersAliasesAndOpenIds()
        {
            // Each cached line is id|alias, and GroupB's alias is empty.
            var cfg = new AppConfig { CachedGroupList = GroupA + "|我的群\n" + GroupB + "|" };
            cfg.SetGroupNumber(GroupA, "１２３４５６/旧备注");   // full-width digits and a legacy remark
            // The stored number is normalized: the full-width digits become 123456 and the remark
            // after / is dropped.
            Assert.True(cfg.IsMappedGroupNumber("123456"));
            Assert.True(cfg.GroupMatches("123456", GroupA));
            Assert.True(cfg.GroupMatches("我的群", GroupA));
            Assert.True(cfg.GroupMatches(GroupA.ToLowerInvariant(), GroupA));
            Assert.False(cfg.GroupMatches("123456", GroupB));
            Assert.False(cfg.GroupMatches("654321", GroupA));
            // Only the key before the first | counts, with any /remark cut off.
            Assert.Equal("123456", AppConfig.GetGroupSettingId("123456/旧备注|80|20"));
            // Thirty-two hex characters read as an open id, never as a group number.
            Assert.True(AppConfig.LooksLikeGroupOpenId(GroupB) && !AppConfig.LooksLikeQqGroupNumber(GroupB));

            Assert.Equal(GroupA, cfg.ResolveGroupId("123456"));
            // A number is never resolved onto a group outside the valid set.
            Assert.Equal("123456", cfg.ResolveGroupId("123456", new[] { GroupB }));
            // An open id becomes its alias, while a bare number is left as typed.
            Assert.Equal("我的群 发言 / 123456 停用", cfg.ReplaceGroupIdsWithAlias(GroupA + " 发言 / 123456 停用"));
            cfg.SetGroupNumber(GroupB, "777777");
            Assert.Equal("本群是 777777", cfg.ReplaceGroupIdsWithAlias("本群是 " + GroupB));   // no remark: the number

            // One number belongs to one group: pairing it elsewhere unpairs the old group.
            cfg.SetGroupNumber(GroupB, "123456");
            Assert.False(cfg.TryGetPairedNumber(GroupA, out _));
            Assert.True(cfg.GroupMatches("123456", GroupB));
            // Re-pairing GroupB moved it off 777777, so that number is free again; an empty number
            // then removes the pairing altogether.
            Assert.False(cfg.IsMappedGroupNumber("777777"));
            cfg.SetGroupNumber(GroupB, "");
            Assert.False(cfg.IsMappedGroupNumber("123456"));
        }

        [Fact]
        public void PerGroupProbabilities_SkipBadLines()
        {
            var cfg = new AppConfig
            {
                AIReplyProbAtMentioned = 90,
                AIReplyProbNotMentioned = 40,
                AIReplyProbGroupSettings = "123456|abc|20\n123456|70|150\n" + GroupB + "|x",
                AIVoiceProbPercent = 10,
                AIVoiceProbGroupSettings = "123456｜35%\n" + GroupB + "|",
            };
            cfg.SetGroupNumber(GroupA, "123456");
            Assert.Equal((70, 100), cfg.GetAIReplyProb(GroupA));   // bad first line skipped, 150 capped
            Assert.Equal((90, 40), cfg.GetAIReplyProb(GroupB));    // only a bad line: global values
            Assert.Equal(35, cfg.GetVoiceReplyProb(GroupA));
            Assert.Equal(10, cfg.GetVoiceReplyProb(GroupB));

            cfg.AIImageReplyEnabled = true;
            // After the key come a flag, a size and a count. A 0 flag and a blank flag give
            // different override pairs, the count 9 comes back as 4, and a blank count comes back
            // as 1.
            cfg.AIImageGroupSettings = "123456|0|1792x1024|9\n" + GroupB + "||1024x1792|";
            Assert.Equal((false, true), cfg.GetAIImageGroupOverride(GroupA));
            Assert.Equal((true, false), cfg.GetAIImageGroupOverride(GroupB));
            Assert.Equal(("1792x1024", 4), cfg.GetAIImageDefaults(GroupA));
            Assert.Equal(("1024x1792", 1), cfg.GetAIImageDefaults(GroupB));
        }

        [Fact]
        public void QuietHours_CrossMidnight()
        {
            // Hour-only 23-7 wraps past midnight with its end hour excluded; the voice setting
            // mixes a full-width tilde, minutes and a comma-separated second range.
            var cfg = new AppConfig { AIReplyQuietHours = "23-7", AIVoiceNightHours = "22:30～01:15, 12:00-12:00" };
            DateTime At(int h, int m) => new(2024, 5, 1, h, m, 0);
            Assert.True(cfg.IsInAIReplyQuietHours(At(23, 30)));
            Assert.True(cfg.IsInAIReplyQuietHours(At(6, 59)));
            Assert.False(cfg.IsInAIReplyQuietHours(At(7, 0)));
            Assert.False(cfg.IsInAIReplyQuietHours(At(22, 59)));
            Assert.True(cfg.IsInVoiceNightHours(At(0, 0)));
            Assert.False(cfg.IsInVoiceNightHours(At(1, 15)));
            Assert.False(cfg.IsInVoiceNightHours(At(12, 0)));   // start = end is no range
        }

        [Fact]
        public void ModerationProvider_BlankFollowsTheLegacyOpenAiSwitch()
        {
            var cfg = new AppConfig { ModerationProvider = "" };
            Assert.Equal("openai", cfg.ResolveModerationProvider());
            cfg.UseOpenAiModeration = false;   // the old non-OpenAI branch is the custom model
            Assert.Equal("custom", cfg.ResolveModerationProvider());
        }

        [Fact]
        public void ExportImport_AndRemoteApply_KeepWhatIsLocal()
        {
            var src = new AppConfig { UserToken = "tok", DeviceId = "dev-src", CloudRevision = 7, MuteThreshold = 6, SystemPrompt = "你好" };
            var exported = src.ExportToJson();
            Assert.Equal("tok", (string?)exported["UserToken"]);
            // Export carries the login token but not the device id, and it leaves out
            // TriggerRobbery.
            Assert.Null(exported["DeviceId"]);
            Assert.Null(exported["TriggerRobbery"]);

            var dst = new AppConfig { DeviceId = "dev-dst", CloudRevision = 3 };
            // Import applies well over 100 fields, yet the next line shows that the device id and
            // cloud revision stay local.
            Assert.True(dst.ApplyExportJson(JObject.Parse(exported.ToString())) > 100);
            Assert.Equal(("tok", 6, "你好"), (dst.UserToken, dst.MuteThreshold, dst.SystemPrompt));
            Assert.Equal(("dev-dst", 3), (dst.DeviceId, dst.CloudRevision));

            var snapshot = dst.ToSyncableSnapshot();
            // None of these account, machine or endpoint fields may enter the synced snapshot.
            foreach (var local in new[] { "UserToken", "Username", "DeviceId", "CloudRevision", "AccountApiBaseUrl", "QQOfficialTokenUrl", "EdgeTtsUrl" })
                Assert.Null(snapshot[local]);
            Assert.Equal(6, (int?)snapshot["MuteThreshold"]);

            var remote = JObject.Parse(snapshot.ToString());
            remote["MuteThreshold"] = 9;
            remote["UserToken"] = "other";
            remote["DeviceId"] = "other";
            remote["AccountApiBaseUrl"] = "http://127.0.0.1:9";
            // A value of the wrong type is skipped, so MuteDurationMinutes keeps its 10.
            remote["MuteDurationMinutes"] = "not a number";
            remote["UpdateTrigger"] = 123;   // a command field, not a setting
            int applied = 0;
            Action onApplied = () => applied++;
            AppConfig.RemoteConfigApplied += onApplied;
            // Only MuteThreshold takes effect, giving 1, because local fields, the bad value and
            // the command field are all ignored; RemoteConfigApplied fires once.
            try { Assert.Equal(1, dst.ApplyRemoteJson(remote)); }
            finally { AppConfig.RemoteConfigApplied -= onApplied; }
            Assert.Equal(1, applied);
            Assert.Equal((9, 10, "tok", "dev-dst"), (dst.MuteThreshold, dst.MuteDurationMinutes, dst.UserToken, dst.DeviceId));
            Assert.Equal("https://www.cloud-service.example/api", dst.AccountApiBaseUrl);

            // Reset restores defaults (MuteThreshold 3 and an empty SystemPrompt) but keeps the
            // token, device id and cloud revision.
            dst.ResetToDefaultsPreservingCredentials();
            Assert.Equal((3, "", "tok", "dev-dst", 3), (dst.MuteThreshold, dst.SystemPrompt, dst.UserToken, dst.DeviceId, dst.CloudRevision));
        }
    }
}
