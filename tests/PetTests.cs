/*
 * Tests of the bot's pick pet and horse against the stand-in world (WorldFixture): the summoned
 * pick pet is sent for a drop into its bag only as the strict pet filter allows, and a horse
 * mounted just before the town loop starts is dismounted before the first NPC.
 */
using Stubs;
using TorleTia.Core;
using Xunit;

namespace Tests
{
    public sealed class PetTests
    {
        [Fact]
        public void PickPet_TakesADropIntoItsBag_OnlyForPetFlaggedItemsUnderTheStrictFilter()
        {
            using (var w = new WorldFixture())
            {
                // Inventory slot 17 holds the pick pet scroll that is used next.
                w.Character.Items[17] = new StandInItem { RefObjId = WorldFixture.PickPetScroll };
                // Elixir looting is turned on so the drop is wanted at all.
                w.Bot.Config.LootElixirPowder = true;
                w.Login();
                w.Bot.SendUseInventoryItem(w.Bot.State.Inventory[17]);
                WorldFixture.WaitFor(() => w.Bot.PickPet.HasPickPet);
                w.Server.AddEntity(WorldFixture.Elixir, WorldFixture.SpotX + 2, WorldFixture.SpotY);
                w.Bot.StartBot();
                // With the strict filter the first elixir goes to the inventory and not to the
                // pet's bag.
                WorldFixture.WaitFor(() => w.Bot.CountInventoryItems(ItemKind.Elixir) == 1);
                Assert.Equal(0, w.Bot.PickPet.UsedSlots);

                w.Bot.Config.SetBool("Pet_StrictFilter", false);
                // The drop is placed by the character's current position, which may have moved
                // while picking up the first one.
                w.Server.AddEntity(WorldFixture.Elixir, w.Character.X + 2, w.Character.Y);
                WorldFixture.WaitFor(() => w.Bot.PickPet.UsedSlots == 1);
                Assert.Equal(WorldFixture.Elixir, w.Bot.PickPet.Items[0].RefObjId);
                // The second elixir went to the pet, so the inventory count stays at 1.
                Assert.Equal(1, w.Bot.CountInventoryItems(ItemKind.Elixir));
            }
        }

        [Fact]
        public void HorseMountedJustBeforeTheTownLoop_IsDismountedBeforeTheFirstNpc()
        {
            using (var w = new WorldFixture())
            {
                TownNpcSpec seller = TownCatalog.Jangan.PotionNpc;
                // The character starts 14 units west of the Jangan potion seller.
                w.Character.X = seller.WorldX - 14;
                w.Character.Y = seller.WorldY;
                w.Character.Items[17] = new StandInItem { RefObjId = WorldFixture.HorseScroll };
                // A HP buy target gives the town loop a reason to visit the seller.
                w.Bot.Config.TownBuyHpTarget = 50;
                w.Login();
                w.Bot.Horse.SummonHorseNow();
                WorldFixture.WaitFor(() => w.Bot.Horse.HasActiveHorse);

                w.Bot.Horse.SendMountCommand(true, w.Bot.Horse.HorseUid);
                w.Bot.StartManualTownLoop();
                // The first mount packet with byte 1 is the mount sent just above.
                Assert.Equal(1, w.Next(0x70CB).ReadByte());
                SilkroadPacket p;
                // Skips other packets, waiting up to 20 s each, until either a mount packet or
                // 0x7045 arrives; whichever comes first must be the dismount.
                do Assert.True(w.Server.AgentPackets.TryTake(out p, 20000));
                while (p.Opcode != 0x70CB && p.Opcode != 0x7045);
                Assert.Equal(0x70CB, p.Opcode);
                Assert.Equal(0, p.ReadByte());
                w.Next(0x7045);
                Assert.False(w.Bot.Horse.IsMounted);
            }
        }
    }
}
