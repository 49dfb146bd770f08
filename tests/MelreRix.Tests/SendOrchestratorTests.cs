/*
 * Sends replies through SendOrchestrator over a QQOfficialService connected with
 * ConnectAndReceiveAsync, then reads what the QQ platform logged for that app. Every reply is
 * passive: ReplyTo copies the received message id, group and user into a SendContext. The tests
 * cover text replies and their sequence numbers, image upload before sending, markdown images
 * rewritten to platform references, and cards sent as markdown with a keyboard.
 */
using MelreRix.Services;
using Newtonsoft.Json.Linq;
using StandIns;
using Xunit;
using static MelreRix.Tests.QQOfficialServiceTests;

namespace MelreRix.Tests
{
    public class SendOrchestratorTests
    {
        private static SendContext ReplyTo(QQOfficialMessageEventArgs m)
            => new SendContext { MsgId = m.MessageId, GroupId = m.GroupId, UserId = m.UserId };

        /// <summary>
        /// Filters the platform log for one app by kind, such as message or upload, and returns
        /// each entry's request body.
        /// </summary>
        private static List<JObject> Sent(string appId, string kind)
            => QqPlatform.Sent(appId).Where(e => e.Value<string>("kind") == kind).Select(e => (JObject)e["body"]!).ToList();

        [Fact]
        public async Task Passive_text_replies_carry_msg_id_and_a_new_msg_seq_up_to_five()
        {
            var (svc, msg, _) = await ConnectAndReceiveAsync("5201", "G5201");
            var sender = new SendOrchestrator(new AppConfig(), svc);

            for (int i = 1; i <= 5; i++)
            {
                var r = await sender.SendAsync(ReplyTo(msg), "收到 " + i);
                Assert.True(r.Success, r.Error);
            }
            // Five passive replies to one message succeed with msg_seq 1 to 5 and msg_type 0; the
            // sixth is refused, and only the five earlier bodies are logged.
            var sixth = await sender.SendAsync(ReplyTo(msg), "第六条");

            var sent = Sent("5201", "message");
            Assert.Equal(new long[] { 1, 2, 3, 4, 5 }, sent.Select(b => b.Value<long>("msg_seq")));
            Assert.All(sent, b => Assert.Equal((msg.MessageId, 0), (b.Value<string>("msg_id"), b.Value<int>("msg_type"))));
            Assert.Equal("收到 1", sent[0].Value<string>("content"));
            Assert.False(sixth.Success);
        }

        [Fact]
        public async Task Image_is_uploaded_first_and_sent_by_its_file_info()
        {
            var (svc, msg, _) = await ConnectAndReceiveAsync("5202", "G5202");
            var png = Path.Combine(TestEnv.ConfigHome, "dot.png");
            File.WriteAllBytes(png, new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0x0D });

            // A CQ image code with a local path becomes an upload followed by a media message of
            // msg_type 7 that reuses the upload's file_info.
            var r = await new SendOrchestrator(new AppConfig(), svc).SendAsync(ReplyTo(msg), $"[CQ:image,file={png}]");

            Assert.True(r.Success, r.Error);
            var log = QqPlatform.Sent("5202");
            Assert.Equal(new[] { "upload", "message" }, log.Select(e => e.Value<string>("kind")));
            var media = (JObject)log[1]["body"]!;
            Assert.Equal(7, media.Value<int>("msg_type"));
            Assert.Equal(log[0]["body"]!.Value<string>("file_info"), media["media"]!.Value<string>("file_info"));
        }

        [Fact]
        public async Task Markdown_image_is_embedded_by_its_platform_reference()
        {
            var (svc, msg, _) = await ConnectAndReceiveAsync("5204", "G5204");
            // Uploads a small file straight to the group to get a file_info, then builds a
            // download URL on the local test host that carries it.
            var (ok, fileInfo, err) = await svc.UploadGroupMediaAsync(msg.GroupId, 1, null,
                Convert.ToBase64String(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }));
            Assert.True(ok, err);
            var url = await TestEnv.StandInAsync() + "/download?file_info=" + Uri.EscapeDataString(fileInfo);

            // A new user's config: the URL whitelist is empty.
            var r = await new SendOrchestrator(new AppConfig(), svc).SendMarkdownWithImagesAsync(ReplyTo(msg), $"今日一图\n![猫]({url})");

            Assert.True(r.Success, r.Error);
            var body = Assert.Single(Sent("5204", "message"));
            Assert.Matches(@"^今日一图\n!\[猫\]\(qqbot-media://\w+\)$", body["markdown"]!.Value<string>("content"));
        }

        [Fact]
        public async Task Card_goes_out_as_markdown_with_its_keyboard()
        {
            var (svc, msg, _) = await ConnectAndReceiveAsync("5203", "G5203");
            var page = new CardPage { Title = "签到成功", Blocks = { new KvBlock("积分", "+10") } };
            var keyboard = CardKeyboard.Of(new CardButton("再签一次", "/签到", primary: true));

            var r = await new SendOrchestrator(new AppConfig(), svc).SendCardAsync(ReplyTo(msg), page, "test", keyboard);

            Assert.True(r.Success, r.Error);
            var body = Assert.Single(Sent("5203", "message"));
            // A card is one message of msg_type 2 whose markdown holds the title and whose
            // keyboard equals keyboard.ToJObject().
            Assert.Equal(2, body.Value<int>("msg_type"));
            Assert.Contains("签到成功", body["markdown"]!.Value<string>("content"));
            Assert.True(JToken.DeepEquals(keyboard.ToJObject(), body["keyboard"]));
        }
    }
}
