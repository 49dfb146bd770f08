using System.Runtime.CompilerServices;

// Tests share one AppData folder (config.json, coins.json) and a once-read ApiService address, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MelreRix.Tests
{
    /// <summary>
    /// 测试环境：%AppData%（Linux 上即 XDG_CONFIG_HOME）指向临时目录，替身服务在进程内只启动一次。
    /// </summary>
    public static class TestEnv
    {
        public static string ConfigHome { get; private set; } = "";
        private static Task<string>? _standIn;
        private static readonly object Gate = new();

        /// <summary>测试里等待异步结果的统一上限。</summary>
        public static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

        [ModuleInitializer]
        internal static void Init()
        {
            // Runs before any test, so no program class can read the real %AppData%.
            ConfigHome = Path.Combine(Path.GetTempPath(), "melrerix-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ConfigHome);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                try { Directory.Delete(ConfigHome, true); } catch { }
            };
        }

        /// <summary>启动（仅一次）进程内替身服务，返回它的根地址。</summary>
        public static Task<string> StandInAsync()
        {
            lock (Gate)
                return _standIn ??= StartAsync();
        }

        private static async Task<string> StartAsync()
        {
            var (_, baseUrl) = await StandIns.StandInHost.StartAsync();
            return baseUrl;
        }

        /// <summary>轮询直到条件成立；超过 Wait 抛 TimeoutException。</summary>
        public static async Task UntilAsync(Func<Task<bool>> done)
        {
            var end = DateTime.UtcNow + Wait;
            while (!await done())
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("condition not met in time");
                await Task.Delay(50);
            }
        }

        public static Task UntilAsync(Func<bool> done) => UntilAsync(() => Task.FromResult(done()));
    }
}
