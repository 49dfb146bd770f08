/*
 * Checks that FileLogger.Error appends each message as its own line, prefixed by a bracketed
 * timestamp, to crash.log in the MelreRix folder under the test config home.
 */
using MelreRix.Services;
using Xunit;

namespace MelreRix.Tests
{
    public class FileLoggerTests
    {
        [Fact]
        public void Error_AppendsStampedEntriesToCrashLogBesideTheConfig()
        {
            var log = Path.Combine(TestEnv.ConfigHome, "MelreRix", "crash.log");
            FileLogger.Error("UnhandledException: first");
            FileLogger.Error("UnobservedTaskException: second");
            var lines = File.ReadAllLines(log);
            Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\] UnhandledException: first$", lines[^2]);
            Assert.EndsWith("] UnobservedTaskException: second", lines[^1]);
        }
    }
}
