using System.Runtime.CompilerServices;
using MelreRix.Services;
using Xunit;

namespace MelreRix.Tests
{
    /// <summary>
    /// 账号替身的测试环境。ApiService 每个进程只读一次 AccountApiBaseUrl，
    /// 所以任何测试在首次触碰 ApiService 之前都要先调用 EnsureAsync。
    /// </summary>
    public static class AccountTestEnv
    {
        /// <summary>
        /// Holds the single setup task; a task that failed stays cached, so every later call sees
        /// the same failure.
        /// </summary>
        private static Task<string>? _ready;
        private static readonly object Gate = new();

        /// <summary>启动替身并把 AccountApiBaseUrl 指向它（仅一次），返回替身根地址。</summary>
        public static Task<string> EnsureAsync()
        {
            lock (Gate)
                return _ready ??= InitAsync();
        }

        private static async Task<string> InitAsync()
        {
            var baseUrl = await TestEnv.StandInAsync();
            var cfg = AppConfig.Load();
            cfg.AccountApiBaseUrl = baseUrl + "/api";
            cfg.Save();
            // Pin the address now, while the file is ours, before another test can rewrite it.
            RuntimeHelpers.RunClassConstructor(typeof(ApiService).TypeHandle);
            return baseUrl;
        }

        /// <summary>用新账号在给定设备上登录，返回 (账号, token)。</summary>
        public static async Task<(string account, string token)> LoginAsync(string deviceId)
        {
            await EnsureAsync();
            // The account is "u" plus 10 hex characters, new on each call, so tests never share
            // membership or orders.
            var account = "u" + Guid.NewGuid().ToString("N")[..10];
            var (ok, msg, data) = await new ApiService().LoginAsync(account, "pw", deviceId);
            Assert.True(ok, msg);
            return (account, data["token"]!.ToString());
        }
    }

    public class ApiServiceTests
    {
        [Fact]
        public async Task MembershipStaysRefusedEvenAfterAPaidOrder()
        {
            var (_, token) = await AccountTestEnv.LoginAsync("dev-vip");
            var api = new ApiService();

            var (ok, isVip, days, msg) = await api.CheckMembershipAsync(token);
            Assert.True(ok);            // the server was reached ...
            Assert.False(isVip);        // ... and said no, so the start gate stays shut
            Assert.Equal(0, days);
            Assert.False(string.IsNullOrEmpty(msg));
            // An unknown token surfaces as error code 401 in the detailed check.
            Assert.Equal(401, (await api.CheckMembershipDetailedAsync("no-such-token")).errorCode);

            var (created, _, payUrl, orderNo) = await api.CreatePaymentAsync(token, "1month");
            Assert.True(created);
            Assert.Contains(orderNo, payUrl);
            Assert.Equal((true, "pending"), await api.QueryPaymentAsync(token, orderNo));
            // This sets the order to paid on the server side with no payment step, so the next
            // query reads paid while membership must still come back false.
            Assert.True(StandIns.AccountServer.MarkPaid(orderNo));
            Assert.Equal((true, "paid"), await api.QueryPaymentAsync(token, orderNo));
            Assert.False((await api.CheckMembershipAsync(token)).isVip);
        }
    }
}
