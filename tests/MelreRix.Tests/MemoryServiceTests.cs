/*
 * Checks that MemoryService summarises a long session log, uploads the summary as an archive, and
 * restores it from the server after the local summary is blanked. Init must run first with the
 * config and an AiReplyService factory.
 */
using MelreRix.Services;
using Xunit;

namespace MelreRix.Tests
{
    public class MemoryServiceTests
    {
        [Fact]
        public async Task ArchivesASummaryAndRestoresIt()
        {
            var baseUrl = await AccountTestEnv.EnsureAsync();
            var (_, token) = await AccountTestEnv.LoginAsync("dev-mem");
            var cfg = new AppConfig { AIMemoryEnabled = true, AIMemorySummarizeEvery = 10, UserToken = token, ZhipuAIApiKey = "test-key", AIApiBaseUrl = baseUrl + "/v1" };
            MemoryService.Init(cfg, () => new AiReplyService(cfg));

            var session = "group-" + Guid.NewGuid().ToString("N")[..8];
            // Twelve entries, alternating user and assistant, reach the AIMemorySummarizeEvery
            // value of 10, so there is pending work to summarise.
            for (int i = 0; i < 12; i++)
                MemoryStore.AppendLog(session, i % 2 == 0 ? "user" : "assistant", $"第{i}句：周末一起去爬山");
            await MemoryService.SummarizePendingAsync();
            var summary = MemoryStore.GetSummaryState(session).Summary;
            Assert.False(string.IsNullOrWhiteSpace(summary));

            // The archive upload is fire-and-forget, so wait for it to land.
            var api = new ApiService();
            await TestEnv.UntilAsync(async () => (await api.GetMemoryArchivesAsync(token)).items?.Contains((session, summary)) ?? false);

            // Blanks the summary but keeps the last log id, so only the server restore can bring
            // the text back.
            MemoryStore.SaveSummaryState(session, "", MemoryStore.GetMaxLogId(session));
            await MemoryService.RestoreFromServerAsync();
            Assert.Equal(summary, MemoryStore.GetSummaryState(session).Summary);
        }
    }
}
