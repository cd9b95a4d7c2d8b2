/*
 * Tests of berserk, bad status and alchemy through the bot against the stand-in world
 * (WorldFixture, with a sword, elixirs, a rondo and universal pills in the bag): hits on monsters
 * fill the berserk gauge and the bot starts berserk for its time, a bad status from a monster's
 * hit is cleared with a universal pill, the alchemist queue ends an entry as done at its target
 * plus and as failed after a failed fuse, and a dismantle reply reaches the alchemy page's run.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using TorleTia.Core;
using Xunit;

namespace Tests
{
    public sealed class AlchemyTests
    {
        /// <summary>
        /// Item ids used both as rows of the test's item table and as bag contents; Tablet is never
        /// put in the bag and only appears as the dismantle output.
        /// </summary>
        private const uint Pill = 10, Sword = 3632, Rondo = 7492, Tablet = 3688;

        /// <summary>
        /// Writes a four-row item table into the fixture's folder and loads it, so the pill, sword,
        /// rondo and tablet ids resolve in the game data. It then fills bag slots 17 to 20 and
        /// gives the bot one attack skill, so the bot fights monsters once started.
        /// </summary>
        private static WorldFixture World()
        {
            var w = new WorldFixture();
            string data = Path.Combine(w.Dir, "alchemy");
            Directory.CreateDirectory(data);
            File.WriteAllLines(Path.Combine(data, "items_80.tsv"), new[]
            {
                Pill + "\tITEM_ETC_CURE_ALL_01\t3\t3\t2\t6\t0\t1\t1\t50",
                Sword + "\tITEM_CH_SWORD_01_A\t3\t1\t6\t2\t0\t1\t1\t1",
                Rondo + "\tITEM_ETC_ARCHEMY_RONDO_02\t3\t3\t10\t3\t0\t1\t1\t50",
                Tablet + "\tITEM_ETC_ARCHEMY_ATTRTABLET_FIRE_01\t3\t3\t10\t4\t0\t1\t1\t50"
            });
            w.Db.LoadFromFolder(data);
            w.Character.Items[17] = new Stubs.StandInItem { RefObjId = Sword };
            w.Character.Items[18] = new Stubs.StandInItem { RefObjId = WorldFixture.Elixir, Quantity = 5 };
            w.Character.Items[19] = new Stubs.StandInItem { RefObjId = Rondo, Quantity = 3 };
            w.Character.Items[20] = new Stubs.StandInItem { RefObjId = Pill, Quantity = 5 };
            w.Bot.Config.AttackSkillIds.Add(WorldFixture.AttackSkill);
            return w;
        }

        [Fact]
        public void HitsFillTheBerserkGauge_BerserkStartsWhenFullAndEndsAfterItsTime()
        {
            using (var w = World())
            {
                // A one-second berserk lets the last wait end soon after berserk has started.
                w.Server.BerserkMs = 1000;
                w.Bot.Config.ZerkMode = "instant";
                w.Login();
                w.Bot.StartBot();
                WorldFixture.WaitFor(() => w.Bot.State.IsBerserkActive, 20);
                // Once berserk is on, the gauge count reads zero, so starting berserk spent the
                // filled gauge.
                Assert.Equal(0, w.Bot.State.BerserkCount);
                WorldFixture.WaitFor(() => !w.Bot.State.IsBerserkActive);
            }
        }

        [Fact]
        public void BadStatusFromAMonstersHit_IsClearedWithAUniversalPill()
        {
            using (var w = World())
            {
                // Every monster hit brings a bad status. Setting the chance to zero before the
                // second wait means the mask can only return to zero if a pill clears it and no
                // new hit sets it again.
                w.Server.BadStatusPercent = 100;
                w.Bot.Config.AutoUniversalPill = true;
                w.Login();
                w.Bot.StartBot();
                WorldFixture.WaitFor(() => w.Bot.State.BadStatusMask != 0, 20);
                w.Server.BadStatusPercent = 0;
                WorldFixture.WaitFor(() => w.Bot.State.BadStatusMask == 0);
                // The bag started with five pills in slot 20, so any count below five shows that
                // at least one was used.
                Assert.True(w.Bot.CountInventoryItems(ItemKind.UniversalPill) < 5);
            }
        }

        [Fact]
        public void FuseQueue_EntryIsDoneAtItsTargetPlus_AndFailsAfterAFailedFuse()
        {
            using (var w = World())
            {
                w.Server.FuseSuccessPercent = 100;
                w.Login();
                // With every fuse succeeding, two fuses take the sword from plus 0 to the target
                // 2, and the elixir count falls from 5 to 3, one per fuse.
                var done = new AlchemyQueueEntry { Kind = AlchemyQueueTaskKind.EquipEnhance, EquipSlot = 17, TargetValue = 2 };
                // The queue is added to under the bot's StateLock, the same lock these tests hold
                // for every change of bot state.
                lock (w.Bot.StateLock) w.Bot.Alchemy.Queue.Add(done);
                WorldFixture.WaitFor(() => done.Status == "Tamam");
                Assert.Equal(2, w.Bot.State.Inventory[17].Plus);
                Assert.Equal(3, w.Bot.CountInventoryItems(ItemKind.Elixir));

                // With every fuse failing, a single attempt ends the entry as failed: the plus
                // drops from 2 to 0 and one elixir is used, leaving 2.
                w.Server.FuseSuccessPercent = 0;
                var failed = new AlchemyQueueEntry { Kind = AlchemyQueueTaskKind.EquipEnhance, EquipSlot = 17, TargetValue = 5 };
                lock (w.Bot.StateLock) w.Bot.Alchemy.Queue.Add(failed);
                WorldFixture.WaitFor(() => failed.Status == "Hata");
                Assert.Equal(0, w.Bot.State.Inventory[17].Plus);
                Assert.Equal(2, w.Bot.CountInventoryItems(ItemKind.Elixir));
            }
        }

        [Fact]
        public void DismantleReply_ReachesThePageRun()
        {
            using (var w = World())
            {
                w.Server.DismantleMaterials.Add(Tablet);
                // A ConcurrentQueue lets the log handler enqueue from whatever thread raises it
                // while the wait below reads it.
                var log = new ConcurrentQueue<string>();
                // The handler is subscribed before login, so no line of the dismantle run is
                // missed.
                w.Bot.OnActivityLog += (level, text) => log.Enqueue(text);
                w.Login();
                // The rule marks the sword's id with D, and the sync hands the new rule text to
                // the engines before the run starts.
                w.Bot.Config.SetStr("ItemFilter_Rules", Sword + ":D");
                w.Bot.SyncConfigToEngines();
                w.Bot.Alchemy.StartAutoDismantle();
                Assert.Equal(new byte[] { 1, 17, 19 }, w.Next(0x7157).GetBytes());
                WorldFixture.WaitFor(() => log.Contains("Otomatik parçalama bitti: 1 eşya parçalandı."));
                // After the reply, the tablet from DismantleMaterials sits in the sword's old slot
                // and one of the three rondos is gone.
                Assert.Equal(Tablet, w.Bot.State.Inventory[17].RefObjId);
                Assert.Equal(2, w.Bot.State.Inventory[19].Quantity);
            }
        }
    }
}
