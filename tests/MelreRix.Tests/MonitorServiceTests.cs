/*
 * Runs MonitorService against a simulated QQ platform. Each test starts a bot with its own app id
 * and settings, then pushes group messages as members. It then checks what the bot sent back
 * (recalls, mutes, kicks and messages) and what it logged. Moderation finishes asynchronously, so
 * every check first waits with TestEnv.UntilAsync on a log entry or sent action. The cases cover
 * the keyword library with mute threshold and card kick, OpenAI text moderation, image links in
 * text, QR codes in images, and PublicPolicy's address filter.
 */
using System.Collections.Concurrent;
using System.Net;
using MelreRix.Infrastructure;
using MelreRix.Models;
using MelreRix.Services;
using Newtonsoft.Json.Linq;
using OpenCvSharp;
using StandIns;
using Xunit;

namespace MelreRix.Tests
{
    public class MonitorServiceTests
    {
        /// <summary>
        /// Bundles one bot's config, services and collected logs. Sent filters by AppId, so each
        /// test sees only its own bot's traffic.
        /// </summary>
        private sealed record Bot(AppConfig Cfg, QQOfficialService Official, MonitorService Monitor, ConcurrentQueue<MonitorLog> Logs, string AppId)
        {
            /// <summary>
            /// Overwritten by each OnStatsUpdated event, so it holds the latest snapshot, or null
            /// before the first one.
            /// </summary>
            public MonitorStats? Stats;

            /// <summary>一个普通成员（或指定角色）在监控群里发消息（机器人是群管理员），返回平台消息 ID。</summary>
            public async Task<string> SayAsync(string group, string user, string content, string role = "member", JArray? attachments = null)
            {
                // The bot is always pushed as group admin. The returned id is what later recall
                // actions carry, as the first test compares.
                var pushed = await QqPlatform.PushAsync(new JObject
                {
                    ["app_id"] = AppId, ["type"] = "group", ["group_openid"] = group, ["user_openid"] = user,
                    ["role"] = role, ["bot_role"] = "admin", ["content"] = content, ["attachments"] = attachments ?? new JArray()
                });
                return pushed.Value<string>("id")!;
            }

            /// <summary>
            /// Filters the platform's record of this app's outgoing calls by kind, such as message,
            /// recall, mute or kick.
            /// </summary>
            public List<JObject> Sent(string kind) => QqPlatform.Sent(AppId).Where(s => s.Value<string>("kind") == kind).ToList();

            /// <summary>机器人发出的消息文字（文本或 markdown）。</summary>
            public List<string> Texts() => Sent("message").Select(m => m["body"]?["markdown"]?.Value<string>("content") ?? m["body"]?.Value<string>("content") ?? "").ToList();
        }

        /// <summary>
        /// Wires config, official service, send orchestrator and monitor, then hooks the log and
        /// stats events before StartAsync so early events are captured. Startup must finish within
        /// TestEnv.Wait.
        /// </summary>
        private static async Task<Bot> StartAsync(string appId, Action<AppConfig> configure)
        {
            var cfg = await QQOfficialServiceTests.NewBotConfigAsync(appId);
            configure(cfg);
            var official = new QQOfficialService(cfg);
            var monitor = new MonitorService(cfg, official, new SendOrchestrator(cfg, official));
            var bot = new Bot(cfg, official, monitor, new ConcurrentQueue<MonitorLog>(), appId);
            monitor.OnLogAdded += (_, l) => bot.Logs.Enqueue(l);
            monitor.OnStatsUpdated += (_, s) => bot.Stats = s;
            await official.StartAsync().WaitAsync(TestEnv.Wait);
            return bot;
        }

        [Fact]
        public async Task Word_library_hit_reminds_recalls_mutes_on_the_second_hit_and_a_group_card_kicks()
        {
            var bot = await StartAsync("5801", c =>
            {
                c.MonitoredGroups = new List<string> { "A5801A5801A5801A5801A5801A5801AB" };
                c.WordLibraryEnabled = true;
                c.RecallKeywords = "代开发票 加微信";
                c.WordLibraryWarningText = "请勿发广告";
                c.WordLibraryMute = true;
                c.WordLibraryMuteText = "已禁言";
                // With a threshold of 2, the first hit only warns and recalls. The second mutes
                // for 10 minutes, which the platform records as 600 seconds.
                c.MuteThreshold = 2;
                c.MuteDurationMinutes = 10;
                c.GroupCardRecallEnabled = true;
                // Card recall is off and kick is on, so the card message removes its sender
                // without a recall. The recall list therefore holds only the two keyword hits.
                c.GroupCardRecall = false;
                c.GroupCardKick = true;
                c.GroupCardKickText = "已移出";
            });
            const string g = "A5801A5801A5801A5801A5801A5801AB";
            // Counts completed action notices. Each punished message adds one, so waiting on the
            // count keeps the steps in order.
            int Done() => bot.Logs.Count(l => l.Message == "动作提示已发送");

            // An admin's message and a message from a group outside the whitelist are not checked.
            await bot.SayAsync(g, "ADMIN1", "代开发票", role: "admin");
            await bot.SayAsync("B5801B5801B5801B5801B5801B5801BC", "U1", "代开发票");
            await TestEnv.UntilAsync(() => bot.Logs.Any(l => l.Message.Contains("跳过所有检测")));

            var first = await bot.SayAsync(g, "U1", "低价代开发票");
            // The first hit counts 1 of 2 and must not mute yet.
            await TestEnv.UntilAsync(() => bot.Logs.Any(l => l.Message == "违规计数: 1/2"));
            Assert.Empty(bot.Sent("mute"));

            var second = await bot.SayAsync(g, "U1", "加微信 送福利");
            await TestEnv.UntilAsync(() => Done() == 1);
            await bot.SayAsync(g, "U2", "[卡片消息] 群聊邀请：快来");
            await TestEnv.UntilAsync(() => Done() == 2);

            Assert.Equal(new[] { first, second }, bot.Sent("recall").Select(r => r.Value<string>("id")));
            var mute = Assert.Single(bot.Sent("mute"));
            Assert.Equal(("U1", 600L), (mute["body"]!.Value<string>("member_openid"), mute["body"]!.Value<long>("mute_seconds")));
            Assert.Equal("U2", Assert.Single(bot.Sent("kick")).Value<string>("id"));
            var texts = bot.Texts();
            Assert.Equal(2, texts.Count(t => t.Contains("请勿发广告")));
            Assert.Contains(texts, t => t.Contains("已禁言"));
            Assert.Contains(texts, t => t.Contains("已移出"));
            Assert.DoesNotContain(bot.Sent("recall"), r => r.Value<string>("id") == "ADMIN1");
            // Five messages were pushed but TotalMessages is 3, matching the three that were
            // checked.
            Assert.Equal((3, 2, 3, 1), (bot.Stats!.TotalMessages, bot.Stats.RecalledCount, bot.Stats.WarningCount, bot.Stats.MuteCount));
        }

        [Fact]
        public async Task OpenAI_moderation_provider_flags_a_violent_text_and_passes_a_clean_one()
        {
            var baseUrl = await TestEnv.StandInAsync();
            var bot = await StartAsync("5802", c =>
            {
                c.TextMonitorEnabled = true;
                // A factor of 0.5 appears as the 50% threshold in the log. The violent text scores
                // 60%, above it.
                c.TextRecallFactor = 0.5f;
                c.OpenAiModerationApiKey = "sk-test";   // the default provider is OpenAI
                c.OpenAiModerationBaseUrl = baseUrl;
            });
            const string g = "C5802C5802C5802C5802C5802C5802CD";

            await bot.SayAsync(g, "U1", "今天天气不错");
            await TestEnv.UntilAsync(() => bot.Logs.Any(l => l.Message == "未检测到违规"));
            var bad = await bot.SayAsync(g, "U2", "我要杀了你");
            // One warning message plus one recall marks the end of handling the violent text.
            await TestEnv.UntilAsync(() => bot.Sent("message").Count == 1 && bot.Sent("recall").Count == 1);

            Assert.Contains(bot.Logs, l => l.Message.StartsWith("OpenAI文字审核：违规概率 60%（阈值 50%） → 违规"));
            Assert.Equal(bad, bot.Sent("recall")[0].Value<string>("id"));
            Assert.Contains(bot.Cfg.TextWarningText, bot.Texts()[0]);
        }

        [Fact]
        public async Task An_image_link_in_text_is_reviewed_only_when_its_url_switch_is_on()
        {
            var baseUrl = await TestEnv.StandInAsync();
            var bot = await StartAsync("5804", c =>
            {
                c.ImageMonitorEnabled = true;
                c.OpenAiModerationApiKey = "sk-test";
                c.OpenAiModerationBaseUrl = baseUrl;
            });
            const string g = "F5804F5804F5804F5804F5804F5804FA";
            await bot.SayAsync(g, "U0", "hi");    // the group exists on the platform before the upload
            var (ok, fileInfo, err) = await bot.Official.UploadGroupMediaAsync(g, 1, null,
                Convert.ToBase64String(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }));
            Assert.True(ok, err);
            var link = "看图 " + baseUrl + "/download?file_info=" + Uri.EscapeDataString(fileInfo);
            bool Reviewed() => bot.Logs.Any(l => l.Message.StartsWith("文字链接图片检测"));

            await bot.SayAsync(g, "U1", link);
            // Waiting for the second clean result ensures both messages were processed before
            // asserting that no link review ran.
            await TestEnv.UntilAsync(() => bot.Logs.Count(l => l.Message == "未检测到违规") == 2);
            Assert.False(Reviewed());

            // The switch is flipped on the live config, and the next message must already see it.
            bot.Cfg.ImageMonitorUrlEnabled = true;
            await bot.SayAsync(g, "U1", link);
            await TestEnv.UntilAsync(Reviewed);
        }

        /// <summary>需要 OpenCV 原生库（linux-x64 运行库及其依赖 libgtk-3）；加载不了时跳过并说明原因。</summary>
        public sealed class OpenCvFactAttribute : FactAttribute
        {
            /// <summary>
            /// Creating a 1x1 Mat forces the native library to load. On failure, Skip carries the
            /// inner exception's message if there is one, cut to its first line.
            /// </summary>
            public OpenCvFactAttribute()
            {
                try { using var m = new Mat(1, 1, MatType.CV_8UC1); }
                catch (Exception ex) { Skip = "OpenCV 原生库无法加载，跳过二维码测试：" + (ex.InnerException ?? ex).Message.Split('\n')[0]; }
            }
        }

        [OpenCvFact]
        public async Task A_QR_code_in_an_image_is_recalled_without_the_WeChat_models()
        {
            var bot = await StartAsync("5803", c => c.AllQrCodeRecallEnabled = true);
            const string g = "E5803E5803E5803E5803E5803E5803EF";
            // The ZXing bit matrix is drawn as black pixels on a white three-channel image of 240
            // by 240.
            var qr = new ZXing.QrCode.QRCodeWriter().encode("https://example.com/hello", ZXing.BarcodeFormat.QR_CODE, 240, 240);
            using var img = new Mat(qr.Height, qr.Width, MatType.CV_8UC3, Scalar.All(255));
            for (int y = 0; y < qr.Height; y++)
                for (int x = 0; x < qr.Width; x++)
                    if (qr[x, y]) img.Set(y, x, new Vec3b(0, 0, 0));
            await bot.SayAsync(g, "U0", "hi");    // the group exists on the platform before the upload
            var (ok, fileInfo, err) = await bot.Official.UploadGroupMediaAsync(g, 1, null, Convert.ToBase64String(img.ImEncode(".png")));
            Assert.True(ok, err);

            // An empty text with one image attachment whose URL points at the uploaded file.
            var msg = await bot.SayAsync(g, "U1", "", attachments: new JArray(new JObject
            {
                ["content_type"] = "image/png",
                ["url"] = await TestEnv.StandInAsync() + "/download?file_info=" + Uri.EscapeDataString(fileInfo)
            }));
            await TestEnv.UntilAsync(() => bot.Sent("recall").Count == 1);

            Assert.Equal(msg, bot.Sent("recall")[0].Value<string>("id"));
            Assert.Contains(bot.Logs, l => l.Message.Contains("二维码识别成功: https://example.com/"));
            // The log must show the WeChat models are off, proving decoding succeeded without
            // them.
            Assert.Contains(bot.Logs, l => l.Message.Contains("未启用微信二维码模型"));
        }

        [Fact]
        public void PublicPolicy_refuses_loopback_and_private_addresses_and_allows_public_ones()
        {
            Assert.False(PublicPolicy.IsAllowed(IPAddress.Loopback));
            Assert.False(PublicPolicy.IsAllowed(IPAddress.Parse("10.0.0.1")));
            // An IPv4-mapped IPv6 form of a private address is refused as well.
            Assert.False(PublicPolicy.IsAllowed(IPAddress.Parse("::ffff:10.0.0.1")));
            Assert.False(PublicPolicy.IsAllowed(IPAddress.IPv6Loopback));
            Assert.True(PublicPolicy.IsAllowed(IPAddress.Parse("11.0.0.1")));
            Assert.True(PublicPolicy.IsAllowed(IPAddress.Parse("2400:1::1")));
        }
    }
}
