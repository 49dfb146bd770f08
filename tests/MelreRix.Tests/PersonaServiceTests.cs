/*
 * Exercises PersonaService against the local test host and then against a closed port.
 * RefreshCacheAsync fills AppConfig.AIPersonaCache, and ResolvePrompt looks a persona id up in
 * that cache text, returning null when the id is absent. FetchAsync returns whether the list came
 * from the server, the persona infos and the cache text to keep.
 */
using MelreRix.Services;
using Xunit;

namespace MelreRix.Tests
{
    public class PersonaServiceTests
    {
        [Fact]
        public async Task FollowsTheCloudAndFallsBackToTheCacheWhenTheServerIsDown()
        {
            var baseUrl = await TestEnv.StandInAsync();
            var config = new AppConfig { AccountApiBaseUrl = baseUrl + "/api", UserToken = "tok-persona-1", AIPersonaFollowCloud = true, AIPersonaCache = "" };
            // Starting from an empty AIPersonaCache, the refresh must leave a non-empty cache
            // whose persona prompt is built for this token.
            await PersonaService.RefreshCacheAsync(config, TimeSpan.Zero);
            Assert.NotEqual("", config.AIPersonaCache);
            Assert.StartsWith("你是账号 tok-", PersonaService.ResolvePrompt(config.AIPersonaId, config.AIPersonaCache));
            Assert.Null(PersonaService.ResolvePrompt("p_missing", config.AIPersonaCache));

            // With an empty cache argument and the server up, FetchAsync reports a server answer
            // and returns the same cache text the refresh stored.
            var (fromServer, infos, newCache) = await PersonaService.FetchAsync("");
            Assert.True(fromServer);
            Assert.Equal(config.AIPersonaCache, newCache);

            // Server gone: the list comes from the cache passed in, the official persona first.
            var down = new AppConfig { AccountApiBaseUrl = "http://127.0.0.1:1/api", UserToken = "tok-persona-1", AIPersonaCache = config.AIPersonaCache };
            // Nothing listens on loopback port 1, so this refresh cannot reach a server.
            await PersonaService.RefreshCacheAsync(down, TimeSpan.Zero);
            (fromServer, var cached, newCache) = await PersonaService.FetchAsync(down.AIPersonaCache);
            Assert.False(fromServer);
            Assert.Equal(down.AIPersonaCache, newCache);
            // The cached list puts OfficialPersonaId before the account's persona, and the names
            // match the list fetched from the server.
            Assert.Equal(new[] { PersonaService.OfficialPersonaId, config.AIPersonaId }, cached.Select(p => p.Id));
            Assert.Equal(infos.Select(p => p.Name), cached.Select(p => p.Name));
        }
    }
}
