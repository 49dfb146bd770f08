/*
 * Drives QQOfficialService against the QQ platform from the StandIns namespace, hosted on the
 * local test host. NewBotConfigAsync registers an app id and secret there and returns a config
 * pointing the token and API addresses at that host; ConnectAndReceiveAsync starts the service,
 * pushes one group_at event and waits for OnMessage. The tests check how pushed fields land in the
 * event args, that a dropped socket is resumed with the events sent meanwhile, and that a refused
 * token fails StartAsync and raises OnError.
 */
using MelreRix.Services;
using Newtonsoft.Json.Linq;
using StandIns;
using Xunit;

namespace MelreRix.Tests
{
    public class QQOfficialServiceTests
    {
        /// <summary>在替身平台登记应用，返回指向替身的配置。</summary>
        internal static async Task<AppConfig> NewBotConfigAsync(string appId)
        {
            var baseUrl = await TestEnv.StandInAsync();
            QqPlatform.RegisterApp(appId, "secret-" + appId);
            return new AppConfig
            {
                QQOfficialEnabled = true,
                QQOfficialAppId = appId,
                QQOfficialAppSecret = "secret-" + appId,
                QQOfficialTokenUrl = baseUrl + "/app/getAppAccessToken",
                QQOfficialApiBaseUrl = baseUrl
            };
        }

        /// <summary>启动机器人并推送一条群 @ 消息（extra 里的字段一并推送），返回收到的事件参数与平台回执。</summary>
        internal static async Task<(QQOfficialService svc, QQOfficialMessageEventArgs msg, JObject pushed)> ConnectAndReceiveAsync(
            string appId, string groupId, string content = "hi", JObject? extra = null)
        {
            var svc = new QQOfficialService(await NewBotConfigAsync(appId));
            // RunContinuationsAsynchronously keeps the test's continuation off the thread that
            // raises OnMessage; TrySetResult ignores messages after the first.
            var got = new TaskCompletionSource<QQOfficialMessageEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            svc.OnMessage += (_, e) => got.TrySetResult(e);
            // WaitAsync bounds each wait by TestEnv.Wait (15 seconds), so a stalled start or a
            // missing event fails instead of hanging.
            await svc.StartAsync().WaitAsync(TestEnv.Wait);
            var push = new JObject
            {
                ["app_id"] = appId, ["type"] = "group_at", ["group_openid"] = groupId,
                ["user_openid"] = "U" + appId, ["nick"] = "小明", ["content"] = content
            };
            // Fields from extra, such as role and attachments, are added to the base push before
            // it is sent.
            push.Merge(extra);
            var pushed = await QqPlatform.PushAsync(push);
            return (svc, await got.Task.WaitAsync(TestEnv.Wait), pushed);
        }

        [Fact]
        public async Task Connects_and_raises_OnMessage_for_a_group_at_message()
        {
            var (_, e, pushed) = await ConnectAndReceiveAsync("5101", "G5101", " 你好", new JObject
            {
                ["role"] = "admin",
                ["attachments"] = new JArray(new JObject
                {
                    ["content_type"] = "image/png", ["url"] = "multimedia.nt.qq.com/a.png", ["width"] = 64, ["height"] = 32, ["size"] = 900
                })
            });

            Assert.Equal(1, pushed.Value<int>("delivered"));
            Assert.False(e.IsPrivate);
            Assert.True(e.IsAtMessage);
            // The pushed role admin is expected upper-cased as ADMIN, and the leading space of the
            // content is kept.
            Assert.Equal((pushed.Value<string>("id"), "G5101", "U5101", "小明", "ADMIN", " 你好"),
                (e.MessageId, e.GroupId, e.UserId, e.NickName, e.MemberRole, e.Content));
            var att = Assert.Single(e.Attachments);
            Assert.Equal(("image/png", "https://multimedia.nt.qq.com/a.png", 64L, 32L, 900L),
                (att.ContentType, att.Url, att.Width, att.Height, att.Size));
            // The bot's own openid in the group is learnt from the mention that addressed it.
            Assert.True(QQOfficialService.TryGetBotOpenId("G5101", out var botId));
            Assert.Contains(e.Elements!, m => m.Value<string>("member_openid") == botId);
            Assert.True(QQOfficialService.TryGetMemberNick("U5101", out var nick) && nick == "小明");
        }

        [Fact]
        public async Task Resumes_after_a_dropped_socket_and_gets_the_events_sent_meanwhile()
        {
            var (svc, _, _) = await ConnectAndReceiveAsync("5102", "G5102");
            var joined = new TaskCompletionSource<QQOfficialMemberEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            var resumed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            svc.OnGroupMemberJoin += (_, e) => joined.TrySetResult(e);
            svc.OnStatusChanged += (_, s) => { if (s.Contains("恢复")) resumed.TrySetResult(s); };

            // Dropping the socket first makes the member_add push find no connection, so delivered
            // is 0 and the event can only arrive after the resume.
            QqPlatform.Drop("5102");
            var pushed = await QqPlatform.PushAsync(new JObject
            {
                ["app_id"] = "5102", ["type"] = "member_add", ["group_openid"] = "G5102", ["user_openid"] = "NEW1"
            });
            var e = await joined.Task.WaitAsync(TestEnv.Wait);

            Assert.Equal(0, pushed.Value<int>("delivered"));
            Assert.Equal(("G5102", "NEW1"), (e.GroupId, e.UserId));
            await resumed.Task.WaitAsync(TestEnv.Wait);
        }

        [Fact]
        public async Task Refused_token_raises_OnError_and_StartAsync_fails_without_hanging()
        {
            var cfg = await NewBotConfigAsync("5103");
            // With a wrong secret the token request is refused; StartAsync must throw
            // InvalidOperationException within TestEnv.Wait, and OnError must have received a text
            // containing 100016.
            cfg.QQOfficialAppSecret = "wrong";
            var svc = new QQOfficialService(cfg);
            var errors = new List<string>();
            svc.OnError += (_, m) => errors.Add(m);

            await Assert.ThrowsAsync<InvalidOperationException>(() => svc.StartAsync().WaitAsync(TestEnv.Wait));

            Assert.Contains(errors, m => m.Contains("100016"));
        }
    }
}
