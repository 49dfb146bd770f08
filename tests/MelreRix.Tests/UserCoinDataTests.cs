/*
 * Runs UserCoinData through a corrupt coins.json, an OpenId-to-union migration, a forced save and
 * reload, and rapid debounced saves.
 */
using MelreRix.Models;
using Xunit;

namespace MelreRix.Tests
{
    public class UserCoinDataTests
    {
        // One test, because every step reads or writes the same %AppData%\MelreRix\coins.json
        // and the corrupt-file step must run before the migration's debounced save can fire.
        [Fact]
        public void BalancesAndStreaksSurviveCorruptFileMigrationAndReload()
        {
            var path = Path.Combine(TestEnv.ConfigHome, "MelreRix", "coins.json");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "{ not json");
            // An unreadable file loads as empty data and is set aside as one coins.json.corrupt-*
            // file.
            Assert.Empty(UserCoinData.Load().Coins);
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!, "coins.json.corrupt-*"));

            var data = new UserCoinData();
            data.Coins["open"] = 300; data.Coins["union"] = 200;
            data.BankBalance["open"] = 50;
            data.StreakDays["open"] = 4; data.StreakDays["union"] = 2;
            data.Nicknames["open"] = "旧昵称"; data.Nicknames["union"] = "现昵称";
            data.CheckInRecords["union"] = "2024-05-01";

            // Migration returns false for the same id on both sides and for an id with no data.
            Assert.False(data.MigrateOpenIdToUnion("union", "union"));
            Assert.False(data.MigrateOpenIdToUnion("nobody", "union"));
            Assert.True(data.MigrateOpenIdToUnion("open", "union"));
            data.SaveNow();

            var back = UserCoinData.Load();
            // Merging adds coins (300 + 200 = 500), moves the bank balance, leaves the streak at
            // 4, keeps union's own nickname and check-in record, and removes the open entries.
            Assert.Equal(500, back.Coins["union"]);
            Assert.Equal(50, back.BankBalance["union"]);
            Assert.Equal(4, back.StreakDays["union"]);
            Assert.Equal("现昵称", back.Nicknames["union"]);
            Assert.Equal("2024-05-01", back.CheckInRecords["union"]);
            Assert.False(back.Coins.ContainsKey("open") || back.StreakDays.ContainsKey("open"));

            // Saves closer together than the 2-second debounce still reach the disk within it.
            data.Coins["union"] = 700;
            // Six saves 500 ms apart span 3 seconds; the load right after the last sleep must
            // already see 700.
            for (int i = 0; i < 6; i++) { data.Save(); Thread.Sleep(500); }
            Assert.Equal(700, UserCoinData.Load().Coins["union"]);
        }
    }
}
