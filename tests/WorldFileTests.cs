/*
 * Tests of the stand-in started from the shipped world (stubs/world) as its console entry loads it,
 * with a bot that reads the same data folder logged in through the relay: the bot sees its
 * character's items, skill and quest and the monsters around it, and kills of the quest's monster
 * advance the quest as the bot's QuestTracker reads it, up to done at its count.
 */
using System;
using System.IO;
using Stubs;
using TorleTia.Core;
using Xunit;

namespace Tests
{
    public sealed class WorldFileTests
    {
        [Fact]
        public void SampleWorld_BotSeesItsCharacterQuestAndTheMonstersAroundIt()
        {
            WithSampleWorld(bot =>
            {
                Assert.Equal(5000UL, bot.State.Gold);
                Assert.Equal(20, bot.CountInventoryItems(ItemKind.HpPot));
                Assert.NotNull(bot.FindInventoryItem(ItemKind.ReturnScroll));
                Assert.Contains(30u, bot.State.LearnedSkills);
                WorldFixture.WaitFor(() => Quest(bot, 1, "Devam Ediyor") && bot.State.Mobs.Count == 3);
                Assert.Equal("Ch Mangnyang Hunt", bot.Quests.ActiveQuests[1].Name);
            });
        }

        [Fact]
        public void KillsOfTheQuestMonster_AdvanceTheQuestUntilDone()
        {
            WithSampleWorld(bot =>
            {
                bot.Config.AttackSkillIds.Add(30);
                bot.StartBot();
                WorldFixture.WaitFor(() => Quest(bot, 2, "Devam Ediyor"), 30);
                WorldFixture.WaitFor(() => Quest(bot, 3, "Tamamlandı (Teslim Bekliyor)"), 30);
            });
        }

        private static bool Quest(BotEngine bot, uint progress, string status)
        {
            ActiveQuestInfo q;
            lock (bot.StateLock) return bot.Quests.ActiveQuests.TryGetValue(1, out q) && q.ProgressCount == progress && q.Status == status;
        }

        /// <summary>Starts the stand-in with the shipped world as Program.Main does and logs Alim in with a bot that read the same data folder.</summary>
        private static void WithSampleWorld(Action<BotEngine> test)
        {
            string d = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d);
            string data = Path.Combine(d, "stubs", "world", "data"), profiles = Path.Combine(Path.GetTempPath(), "torletia_wf_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(profiles);
            var server = new GameServer();
            server.LoadWorld(data, Path.Combine(d, "stubs", "world", "world.txt"));
            server.Shards.Add(new StandInShard { Id = 1, Name = "StandIn", Capacity = 1000 });
            server.Start(0, 0);
            var db = new GameDatabase();
            db.LoadFromFolder(data);
            var proxy = new ProxyEngine { TargetHost = "127.0.0.1", TargetGatewayPort = server.GatewayPort, ClientVersion = server.Version, ClientLocale = server.Locale };
            var bot = new BotEngine(db, proxy) { ProfilesDir = profiles };
            try
            {
                bot.Config.AutoSelectCharName = "Alim";
                string err;
                Assert.True(proxy.ConnectClientlessDirectly("ali", "gizli", out err), err);
                WorldFixture.WaitFor(() => bot.State.InGame);
                test(bot);
            }
            finally
            {
                bot.Dispose();
                proxy.Dispose();
                server.Dispose();
                Directory.Delete(profiles, true);
            }
        }
    }
}
