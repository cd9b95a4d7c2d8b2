/*
 * Tests of the bot engine's jobs, built as Program.Main builds it (game data, relay, engine, profile
 * paths). Jobs that act in game run against the stand-in game server through a clientless login and
 * are checked by the packets that reach it; the others use a relay with no session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Stubs;
using TorleTia.Core;
using Xunit;

namespace Tests
{
    public sealed class EngineTests : IDisposable
    {
        /// <summary>
        /// Ids of the five items the constructor registers; the tests use them in bags, rules and
        /// drops.
        /// </summary>
        private const uint MpPot = 402, ReturnScroll = 403, ElixirA = 404, ElixirB = 405, Sword = 406;

        /// <summary>
        /// Version 7 and locale 22 are matched by the relay's client settings in EnterGame.
        /// </summary>
        private readonly GameServer server = new GameServer { Version = 7, Locale = 22 };
        private readonly ProxyEngine proxy = new ProxyEngine();
        private readonly GameDatabase db = new GameDatabase();
        private readonly BotEngine bot;
        /// <summary>
        /// Each test instance gets a fresh folder, so profile files from one test never meet
        /// another's; Dispose removes it.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "torletia_engine_" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Registers the five items directly in the game data, then builds the engine over that
        /// data and the relay, with its profile paths inside the temp folder.
        /// </summary>
        public EngineTests()
        {
            db.AddOrUpdateItem(MpPot, "ITEM_ETC_MP_POTION_01", 3, 3, 1, 2, 0, 0, 1, 1, 50, 0, "MP İksiri", "");
            db.AddOrUpdateItem(ReturnScroll, "ITEM_ETC_SCROLL_RETURN_01", 3, 3, 3, 1, 0, 0, 1, 1, 50, 0, "Return Scroll", "");
            db.AddOrUpdateItem(ElixirA, "ITEM_ETC_ARCHEMY_REINFORCE_RECIPE_WEAPON_A", 3, 3, 10, 1, 0, 0, 1, 1, 50, 0, "Silah Elixiri", "");
            db.AddOrUpdateItem(ElixirB, "ITEM_ETC_ARCHEMY_REINFORCE_RECIPE_ARMOR_A", 3, 3, 10, 1, 0, 0, 1, 1, 50, 0, "Zırh Elixiri", "");
            db.AddOrUpdateItem(Sword, "ITEM_CH_SWORD_01_A", 3, 1, 6, 2, 0, 0, 1, 1, 1, 50, "Kılıç", "");
            Directory.CreateDirectory(dir);
            bot = new BotEngine(db, proxy)
            {
                ProfilesDir = dir,
                DefaultProfilePath = Path.Combine(dir, "default.ini"),
                ActiveProfileName = "default.ini"
            };
        }

        /// <summary>
        /// Disposes the engine first, then the relay and then the server it talks to; a failed
        /// folder delete is ignored so that it cannot fail the test.
        /// </summary>
        public void Dispose()
        {
            bot.Dispose();
            proxy.Dispose();
            server.Dispose();
            try { Directory.Delete(dir, true); } catch { }
        }

        /// <summary>
        /// Polls every 40 ms until the condition holds or the timeout passes, then asserts the
        /// condition once more, so a condition that turns true right at the end still passes.
        /// </summary>
        private static void WaitFor(Func<bool> condition, int timeoutMs = 5000)
        {
            var sw = Stopwatch.StartNew();
            while (!condition() && sw.ElapsedMilliseconds < timeoutMs) Thread.Sleep(40);
            Assert.True(condition());
        }

        /// <summary>The next packet of the opcode that reached the stand-in; the ones passed over go to skipped.</summary>
        private SilkroadPacket Next(ushort opcode, List<SilkroadPacket> skipped = null, int timeoutMs = 5000)
        {
            // Each TryTake waits only for the time left, and Math.Max holds that wait at zero once
            // the budget is spent, so the loop ends on the first empty take. Packets of other
            // opcodes are consumed either way, and are kept only when a list is passed in.
            var sw = Stopwatch.StartNew();
            SilkroadPacket p;
            while (server.AgentPackets.TryTake(out p, Math.Max(0, timeoutMs - (int)sw.ElapsedMilliseconds)))
            {
                if (p.Opcode == opcode) return p;
                if (skipped != null) skipped.Add(p);
            }
            throw new TimeoutException("0x" + opcode.ToString("X4") + " gelmedi");
        }

        private InventoryItem Item(byte slot, uint id, ushort quantity = 1)
        {
            return new InventoryItem { Slot = slot, RefObjId = id, Meta = db.Items[id], Quantity = quantity };
        }

        /// <summary>
        /// Logs in clientless, picks the character from the lobby list and, once the relay has sent
        /// the ready packet, sets the character in game with the given bag.
        /// </summary>
        private void EnterGame(params InventoryItem[] bag)
        {
            var a = new StandInAccount { User = "ali", Pass = "gizli" };
            a.Characters.Add(new StandInCharacter { Name = "Alim", Level = 40 });
            server.Accounts["ali"] = a;
            server.Shards.Add(new StandInShard { Id = 1, Name = "Test", Capacity = 100 });
            server.Start(0, 0);
            proxy.TargetHost = "127.0.0.1";
            proxy.TargetGatewayPort = server.GatewayPort;
            proxy.ClientVersion = 7;
            proxy.ClientLocale = 22;
            string err;
            Assert.True(proxy.ConnectClientlessDirectly("ali", "gizli", out err), err);
            // Character selection needs the lobby list, which fills in on the relay's side, so the
            // count is read under StateLock.
            WaitFor(() => { lock (bot.StateLock) return bot.LiveLobbyChars.Count > 0; });
            bot.SelectLobbyCharacter("Alim");
            // The bag is set only after the 0x3012 packet has arrived, and it is cleared first so
            // that it holds only the given items.
            Next(0x3012);
            lock (bot.StateLock)
            {
                bot.State.InGame = true;
                bot.State.Inventory.Clear();
                foreach (var it in bag) bot.State.Inventory[it.Slot] = it;
            }
        }

        [Fact]
        public void StartAndStop_TickLoopPatrolsOnlyWhileRunning()
        {
            EnterGame();
            bot.StartBot();
            Assert.True(bot.BotRunning);
            // A 0x7021 packet shows the tick loop is acting while the bot runs.
            Next(0x7021);
            bot.ToggleBot();
            Assert.False(bot.BotRunning);
            // A move sent just before the stop may still be on its way through the relay.
            Thread.Sleep(2000);
            // Drains everything queued so far, so the final check only sees packets sent after the
            // stop.
            while (server.AgentPackets.TryTake(out _)) { }
            // No 0x7021 packet may arrive within two more seconds once the bot is stopped.
            Assert.Throws<TimeoutException>(() => Next(0x7021, null, 2000));
        }

        [Fact]
        public void ReturnTrigger_NoPotsLeft_StartsTownLoopWithReturnScroll()
        {
            // Turns on the pot-based return trigger. The bag holds the return scroll in slot 13
            // and, besides it, only MP pots.
            bot.Config.SetBool("Ret_ZeroPot", true);
            EnterGame(Item(13, ReturnScroll, 3), Item(14, MpPot, 20));
            bot.StartBot();
            WaitFor(() => bot.TownLoop.IsActive);
            // The use packet must name slot 13 and the scroll's use type code from the game data.
            var use = Next(0x704C);
            Assert.Equal(13, use.ReadByte());
            Assert.Equal(db.Items[ReturnScroll].UseTypeCode, use.ReadUShort());
        }

        [Fact]
        public void PickFilter_PicksByRule_SkipsUnwanted_DropsMarked()
        {
            bot.Config.LootElixirPowder = true;
            // ElixirA gets the action P, ElixirB an empty action, and the sword X.
            bot.Config.SetStr("ItemFilter_Rules", ElixirA + ":P;" + ElixirB + ":;" + Sword + ":X");
            bot.SyncConfigToEngines();
            EnterGame(Item(15, Sword));
            lock (bot.StateLock)
            {
                float x = bot.State.WorldX, y = bot.State.WorldY;
                // The ElixirB drop lies 2 units away, nearer than the ElixirA drop at 20, so
                // picking 1001 first shows that the rule, not the distance, decides.
                bot.State.Drops[1001] = new TrackedDrop { UniqueId = 1001, RefObjId = ElixirA, Kind = ItemKind.Elixir, WorldX = x + 20, WorldY = y, SpawnedAt = DateTime.Now };
                bot.State.Drops[1002] = new TrackedDrop { UniqueId = 1002, RefObjId = ElixirB, Kind = ItemKind.Elixir, WorldX = x + 2, WorldY = y, SpawnedAt = DateTime.Now };
            }
            bot.StartBot();
            var pick = Next(0x7074);
            // The pick body starts with the bytes 1, 2 and 1, followed by the drop's uint id.
            Assert.Equal(new byte[] { 1, 2, 1 }, pick.ReadBytes(3));
            Assert.Equal(1001u, pick.ReadUInt());

            // Removing the picked drop leaves only the ElixirB drop in the world.
            lock (bot.StateLock) bot.State.Drops.Remove(1001);
            var skipped = new List<SilkroadPacket>();
            // The next 0x7034 packet has the body 7, 15, naming the sword's slot 15; every packet
            // received before it goes into skipped.
            Assert.Equal(new byte[] { 7, 15 }, Next(0x7034, skipped).GetBytes());
            // None of the passed-over packets may be a pick of drop 1002; the id sits at offset 3,
            // after the three leading bytes.
            Assert.DoesNotContain(skipped, p => p.Opcode == 0x7074 && BitConverter.ToUInt32(p.GetBytes(), 3) == 1002);
        }

        [Fact]
        public void ConditionRule_LevelReached_StopsBot()
        {
            // One rule with the trigger LevelReached at 90 and the action StopBot; the other
            // fields are set to 1.
            bot.Config.SetStr("Condition_Rules", "1|" + (int)ConditionTrigger.LevelReached + "|90|" + (int)ConditionAction.StopBot + "|1");
            bot.SyncConfigToEngines();
            EnterGame();
            lock (bot.StateLock) bot.State.Level = 85;
            bot.StartBot();
            // At level 85 the bot must still be running after 300 ms, so the rule does not fire
            // below its level.
            Thread.Sleep(300);
            Assert.True(bot.BotRunning);
            // Raising the level to 90 under the lock must stop the bot and mark the rule as
            // triggered.
            lock (bot.StateLock) bot.State.Level = 90;
            WaitFor(() => !bot.BotRunning);
            Assert.True(bot.Conditions.Rules[0].Triggered);
        }

        [Fact]
        public void PartyChatCommand_Dur_StopsBot()
        {
            bot.Config.PartyCommandsEnabled = true;
            bot.StartBot();
            // Builds a chat body from the type byte 4, the sender's name and the command with
            // spaces around it, then wraps those bytes in a new packet for the parser.
            var chat = new SilkroadPacket(0x3026);
            chat.WriteByte(4);
            chat.WriteAscii("Lider");
            chat.WriteAscii(" !dur ");
            // No login is needed here: parsing the packet alone must stop the bot before the call
            // returns, as the next assert checks straight away.
            bot.Chat.ParseIncomingChat(new SilkroadPacket(0x3026, chat.GetBytes(), false, false));
            Assert.False(bot.BotRunning);
            // The command message is also kept in the chat history.
            lock (bot.StateLock) Assert.Contains(bot.Chat.History, e => e.Message.Contains("!dur"));
        }

        [Fact]
        public void AutoStat_OffSpendsNothing_IntModeSendsIntPoint()
        {
            // With the mode off, the manual tick must spend none of the two stat points.
            bot.Config.AutoStatMode = "off";
            bot.Config.SetInt("Stat_HybridStr", 2);
            EnterGame();
            lock (bot.StateLock) bot.State.StatPoints = 2;
            bot.StatParty.TickAutoStat(DateTime.Now);
            // The mode is changed only after the tick. The test then expects an empty 0x7051
            // packet with no 0x7050 packet ahead of it.
            bot.Config.AutoStatMode = "int";
            var skipped = new List<SilkroadPacket>();
            Assert.Equal(0, Next(0x7051, skipped).Length);
            Assert.DoesNotContain(skipped, p => p.Opcode == 0x7050);
        }

        /// <summary>
        /// Loads a profile file from the temp folder into a fresh config, so the asserts check what
        /// was actually written to disk.
        /// </summary>
        private BotConfig ReadProfile(string name)
        {
            var c = new BotConfig();
            c.Load(Path.Combine(dir, name));
            return c;
        }

        [Fact]
        public void Profiles_AutosaveUndoAndLoadProfile()
        {
            // farm.ini exists before the engine saves anything, with HpPotPercent 33, so that
            // LoadProfile can use it later.
            new BotConfig { HpPotPercent = 33 }.Save(Path.Combine(dir, "farm.ini"));
            // A folder in the profile's place makes a write fail, first of the default profile,
            // then of the character's; the next flush, with the same settings, still writes.
            Directory.CreateDirectory(Path.Combine(dir, "default.ini"));
            bool failed = false;
            // Either of the two log texts marks a failed write.
            bot.OnActivityLog += (level, text) => failed |= text.Contains("kayıt hatası") || text.Contains("kaydetme hatası");
            // The baseline is taken before the change, so UndoLastChange has a state to go back
            // to.
            bot.CaptureUndoBaseline();
            DateTime saved = bot.LastAutoSavedAt;
            bot.SetImbueSkill(101);
            WaitFor(() => failed);
            Directory.Delete(Path.Combine(dir, "default.ini"));
            Directory.CreateDirectory(Path.Combine(dir, "Alim.ini"));
            // Setting the character name makes the next flush also write Alim.ini, which is now a
            // folder and so cannot be written.
            lock (bot.StateLock) { bot.State.InGame = true; bot.State.CharName = "Alim"; }
            // The first failed character save also names the profile, so the second one keeps
            // the settings as they were.
            for (int i = 0; i < 2; i++)
            {
                failed = false;
                saved = bot.LastAutoSavedAt;
                bot.RequestAutoSave();
                // Each pass waits for both a failure and a newer LastAutoSavedAt, so the timestamp
                // must advance even when a write fails.
                WaitFor(() => failed && bot.LastAutoSavedAt > saved);
            }
            Directory.Delete(Path.Combine(dir, "Alim.ini"));
            saved = bot.LastAutoSavedAt;
            bot.RequestAutoSave();
            // With both folders gone, the flush succeeds and both profiles hold 101.
            WaitFor(() => bot.LastAutoSavedAt > saved);
            Assert.Equal(101u, ReadProfile("Alim.ini").ImbueSkillId);
            Assert.Equal(101u, ReadProfile("default.ini").ImbueSkillId);

            saved = bot.LastAutoSavedAt;
            // Undo returns ImbueSkillId to 0 and starts a flush that writes the 0 to the default
            // profile.
            Assert.True(bot.UndoLastChange());
            Assert.Equal(0u, bot.Config.ImbueSkillId);
            WaitFor(() => bot.LastAutoSavedAt > saved);
            Assert.Equal(0u, ReadProfile("default.ini").ImbueSkillId);

            // LoadProfile takes the name without .ini, and once the profile is loaded, changes are
            // saved into farm.ini.
            Assert.True(bot.Mellezo.LoadProfile("farm"));
            Assert.Equal(33, bot.Config.HpPotPercent);
            saved = bot.LastAutoSavedAt;
            bot.SetImbueSkill(202);
            WaitFor(() => bot.LastAutoSavedAt > saved);
            Assert.Equal(202u, ReadProfile("farm.ini").ImbueSkillId);
            // Undo goes back to the profile as it was loaded.
            Assert.True(bot.UndoLastChange());
            Assert.Equal(new[] { 0, 33 }, new[] { (int)bot.Config.ImbueSkillId, bot.Config.HpPotPercent });
        }

        [Fact]
        public void ApplyPreset_TakesTheTopRankOfEachLine_AndNoImbueForAEuropeanBuild()
        {
            // Two skills of the same line, with ranks 1 and 2.
            db.AddOrUpdateSkill(501, "SKILL_EU_WIZARD_EARTHA", "SKILL_EU_WIZARD_EARTHA_01", 1, 0, 10, 1000, 300, 0, 0, true, 1, false, false, null, null);
            db.AddOrUpdateSkill(502, "SKILL_EU_WIZARD_EARTHA", "SKILL_EU_WIZARD_EARTHA_02", 2, 0, 20, 1000, 300, 0, 0, true, 1, false, false, null, null);
            // Only the rank 2 skill, 502, becomes an attack skill, and no imbue is set.
            bot.ApplyPreset("eu_wiz_bard", false);
            Assert.Equal(0u, bot.Config.ImbueSkillId);
            Assert.Equal(new uint[] { 502 }, bot.Config.AttackSkillIds);
        }

        [Fact]
        public void SwitchToNextTrainingArea_SkipsDisabledAndWraps()
        {
            // Three areas; B carries 0 where A and C carry 1, and the switch skips B.
            bot.Config.SetStr("Area_TrainingAreas", "A|100|200|50|30|0|0|1||;B|300|400|60|35|0|0|0||;C|500|600|70|40|0|0|1||");
            bot.SyncConfigToEngines();
            // From the start, the first switch lands on C at index 2 and copies C's centre, radius
            // 70 and pick radius 40 into the config.
            bot.SwitchToNextTrainingArea();
            Assert.Equal(2, bot.Mellezo.ActiveTrainingAreaIndex);
            Assert.Equal(new[] { 500f, 600f }, new[] { bot.Config.AreaCenterX, bot.Config.AreaCenterY });
            Assert.Equal(70, bot.Config.AreaRadiusMeters);
            Assert.Equal(40, bot.Config.GetInt("Area_PickRadius", 0));
            // From the last enabled area, the next switch wraps around to A at index 0.
            bot.SwitchToNextTrainingArea();
            Assert.Equal(0, bot.Mellezo.ActiveTrainingAreaIndex);
            Assert.Equal(100f, bot.Config.AreaCenterX);
        }
    }
}
