using System.Reflection;
using MelreRix.Services;
using Xunit;

namespace MelreRix.Tests
{
    public class MasterAuthServiceTests
    {
        [Fact]
        public void CodeIsAcceptedOnceAndAWrongGuessVoidsIt()
        {
            var code = MasterAuthService.IssueCode();
            Assert.Matches("^[1-9][0-9]{5}$", code);
            Assert.True(MasterAuthService.TryConsume(" " + code + " "));
            Assert.False(MasterAuthService.TryConsume(code));

            code = MasterAuthService.IssueCode();
            Assert.False(MasterAuthService.TryConsume(code == "123456" ? "654321" : "123456"));
            Assert.False(MasterAuthService.TryConsume(code));
        }

        [Fact]
        public void CodeExpiresAfterTenMinutes()
        {
            // The service reads DateTime.Now directly, so the expiry time is moved into the past
            // through its private field instead of waiting ten minutes.
            var expires = typeof(MasterAuthService).GetField("_expiresAt", BindingFlags.NonPublic | BindingFlags.Static)!;
            var code = MasterAuthService.IssueCode();
            var left = (DateTime)expires.GetValue(null)! - DateTime.Now;
            Assert.InRange(left.TotalMinutes, 9.9, 10);

            expires.SetValue(null, DateTime.Now.AddSeconds(-1));
            Assert.False(MasterAuthService.TryConsume(code));
            expires.SetValue(null, DateTime.Now.AddMinutes(10));
            Assert.False(MasterAuthService.TryConsume(code));   // the expired code was cleared
        }
    }
}
