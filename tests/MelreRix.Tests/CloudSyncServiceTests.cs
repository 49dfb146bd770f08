/*
 * Exercises CloudSyncService against the account server. A local config save is pushed to the
 * cloud, a newer stored revision is pulled into the local config and raises RemoteApplied, and a
 * login from another device raises Kicked. Each service wraps an AppConfig holding the login token
 * and device id, and syncing begins only after Start. SanitizeForCloud is also checked for where
 * it cuts log text.
 */
using MelreRix.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MelreRix.Tests
{
    public class CloudSyncServiceTests
    {
        /// <summary>
        /// Only the token and device id are set; every other setting keeps its default.
        /// </summary>
        private static AppConfig ConfigFor(string token, string deviceId) => new AppConfig { UserToken = token, DeviceId = deviceId };

        [Fact]
        public async Task PushesAfterALocalSave()
        {
            var (_, token) = await AccountTestEnv.LoginAsync("dev-a");
            var cfg = ConfigFor(token, "dev-a");
            using var sync = new CloudSyncService(cfg);
            // With the initial push skipped, the upload observed later must come from the Save
            // below.
            sync.Start(skipInitialPush: true);

            var model = "model-" + Guid.NewGuid().ToString("N")[..6];
            cfg.TextReplyModel = model;
            cfg.Save();

            var api = new ApiService();
            JObject? cloud = null;
            // Polls until the cloud copy shows the new model, keeping the last fetched config for
            // the checks that follow.
            await TestEnv.UntilAsync(async () => (cloud = (await api.GetCloudConfigAsync(token, "dev-a")).config)?["TextReplyModel"]?.ToString() == model);
            Assert.Equal(model, cloud?["TextReplyModel"]?.ToString());
            Assert.Null(cloud!["UserToken"]);   // login state never leaves the machine
        }

        [Fact]
        public void LogTextIsCutAtTheEarliestMarker()
        {
            // 「回复内容」 stands first in the text, though 「原文: 」 comes first in the marker list.
            Assert.Equal("[AI] 已回复 [内容已隐藏]", CloudSyncService.SanitizeForCloud("[AI] 已回复 回复内容: 你好 原文: 在吗"));
        }

        [Fact]
        public async Task AppliesANewerRemoteRevision()
        {
            var (_, token) = await AccountTestEnv.LoginAsync("dev-a");
            // The console (or an earlier session) already stored revision 1.
            var saved = await new ApiService().SaveCloudConfigAsync(token, "dev-a", new JObject { ["TextReplyModel"] = "remote-model" }, 0);
            Assert.True(saved.ok);

            var cfg = ConfigFor(token, "dev-a");
            cfg.TextReplyModel = "local-model";
            using var sync = new CloudSyncService(cfg);
            var applied = new TaskCompletionSource();
            sync.RemoteApplied += () => applied.TrySetResult();
            // As the program starts it: the first push is based on revision 0, which is stale.
            sync.Start(false);

            // Waits, bounded by TestEnv.Wait, for the remote config to be applied. The local value
            // must then be replaced and the stored revision adopted.
            await applied.Task.WaitAsync(TestEnv.Wait);
            Assert.Equal("remote-model", cfg.TextReplyModel);
            Assert.Equal(saved.revision, cfg.CloudRevision);
        }

        [Fact]
        public async Task RaisesKickedWhenAnotherDeviceTakesOver()
        {
            var (account, token) = await AccountTestEnv.LoginAsync("dev-a");
            using var sync = new CloudSyncService(ConfigFor(token, "dev-a"));
            var kicked = new TaskCompletionSource<string>();
            sync.Kicked += msg => kicked.TrySetResult(msg);
            sync.Start(skipInitialPush: true);

            // Logging the same account in as dev-b is what must end the dev-a session.
            var (ok, _, _) = await new ApiService().LoginAsync(account, "pw", "dev-b");
            Assert.True(ok);
            Assert.False(string.IsNullOrEmpty(await kicked.Task.WaitAsync(TestEnv.Wait)));
        }
    }
}
