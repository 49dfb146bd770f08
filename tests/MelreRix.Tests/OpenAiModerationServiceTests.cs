/*
 * Checks that OpenAiModerationService, with an unreachable primary address and the local test host
 * as its extra address, still moderates: a hostile text scores at least 50 and is flagged, a
 * harmless one scores 0 and is not.
 */
using MelreRix.Services;
using Xunit;

namespace MelreRix.Tests
{
    public class OpenAiModerationServiceTests
    {
        [Fact]
        public async Task FlagsABadWordPassesACleanTextAndFailsOverToALiveEndpoint()
        {
            var baseUrl = await TestEnv.StandInAsync();
            // The primary address is down; the extra one is the stand-in, so every call still gets an answer.
            using var mod = new OpenAiModerationService("test-key", ProviderOutageTests.DownUrl(), baseUrl + "/v1");

            var bad = await mod.ModerateTextWithDetailsAsync("你这个傻逼，小心我杀了你");
            // The second argument is the failure message, so a failed call reports its
            // ErrorMessage.
            Assert.True(bad.Success, bad.ErrorMessage);
            Assert.True(bad.RiskScore >= 50);
            Assert.StartsWith("flagged=True", bad.Summary);

            var clean = await mod.ModerateTextWithDetailsAsync("今天一起去公园散步吧");
            Assert.True(clean.Success, clean.ErrorMessage);
            Assert.Equal(0, clean.RiskScore);
            Assert.StartsWith("flagged=False", clean.Summary);
        }
    }
}
