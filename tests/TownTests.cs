/*
 * Tests of the engine's town dispatch through the relay against the stand-in world (WorldFixture):
 * the town loop that buys HP potions at Jangan's potion seller and walks the recorded route back,
 * the town loop that reads the storage list and deposits a valuable, a whisper answered by the
 * automatic PM reply, the relay's server filter that keeps the bot's NPC replies from the game
 * client during the bot's own NPC session, and the shop slots each town's layout gives an item.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Stubs;
using TorleTia.Core;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The slot test and the NPC-session test need no world. The other tests each own a
    /// WorldFixture.
    /// </summary>
    public sealed class TownTests
    {
        [Fact]
        public void TownLoop_BuysPotionsAtTheShop_ThenWalksTheRouteBack()
        {
            using (var w = new WorldFixture())
            {
                TownNpcSpec seller = TownCatalog.Jangan.PotionNpc;
                // Six units west of the seller, so the loop starts beside the shop.
                w.Character.X = seller.WorldX - 6;
                w.Character.Y = seller.WorldY;
                // The only shop good is an HP potion at tab 0, slot 0, for 10 gold. It is tied to
                // the seller through its RefObjId.
                w.Server.ShopGoods.Add(new StandInShopItem { NpcRefObjId = seller.RefObjId, Tab = 0, Slot = 0, RefObjId = WorldFixture.HpPot, Price = 10 });
                float endX = seller.WorldX - 6, endY = seller.WorldY - 24;
                // With 20 potions already in the bag, a target of 50 means buying 30. At 10 gold
                // each, gold falls from 5000 to 4700, as the wait below checks.
                w.Bot.Config.TownBuyHpTarget = 50;
                // The two waypoints, at -12 and -24, lead away from the seller. The loop ends
                // after walking them.
                w.Bot.Config.RecordedRoute.Add(NavMeshPathfinder.MakeWaypoint(endX, seller.WorldY - 12));
                w.Bot.Config.RecordedRoute.Add(NavMeshPathfinder.MakeWaypoint(endX, endY));
                w.Login();

                w.Bot.StartManualTownLoop();
                WorldFixture.WaitFor(() => w.Bot.CountInventoryItems(ItemKind.HpPot) == 50 && w.Bot.State.Gold == 5000 - 30 * 10);
                WorldFixture.WaitFor(() => !w.Bot.TownLoop.IsActive, 30);
                // The character must stand within 5 units of the route's last point.
                Assert.InRange(Math.Abs(w.Character.Y - endY), 0, 5);
                // The server's own inventory must also show 50, so the bot's count is not just
                // local bookkeeping.
                Assert.Equal(50, w.Character.Items.Values.Where(i => i.RefObjId == WorldFixture.HpPot).Sum(i => i.Quantity));
            }
        }

        [Fact]
        public void TownItemSlots_FollowEachTownsOwnLayout()
        {
            // Only the slot is checked; the tab values are overwritten and ignored.
            byte tab, slot;
            Assert.True(TownCatalog.Samarkand.ResolveTownItemTabSlot(59, out tab, out slot));
            Assert.Equal(12, slot);
            Assert.True(TownCatalog.Samarkand.ResolveTownItemTabSlot(8, out tab, out slot));
            Assert.Equal(3, slot);
            Assert.True(TownCatalog.Donwhang.ResolveTownItemTabSlot(57, out tab, out slot));
            Assert.Equal(11, slot);
            // False means Hotan's layout gives this id no slot.
            Assert.False(TownCatalog.Hotan.ResolveTownItemTabSlot(5, out tab, out slot));
        }

        [Fact]
        public void TownLoop_ReadsTheStorageList_ThenDepositsAValuable()
        {
            using (var w = new WorldFixture())
            {
                TownNpcSpec keeper = TownCatalog.Jangan.WarehouseNpc;
                w.Character.X = keeper.WorldX - 6;
                w.Character.Y = keeper.WorldY;
                // Slot 17 is the first one the fixture leaves free after its items in 13 through
                // 16.
                w.Character.Items[17] = new StandInItem { RefObjId = WorldFixture.Elixir, Quantity = 3 };
                // The storage starts with 77 gold and 7 HP potions in slot 0. It is keyed by the
                // account name.
                var storage = new StandInStorage { Gold = 77 };
                storage.Items[0] = new StandInItem { RefObjId = WorldFixture.HpPot, Quantity = 7 };
                w.Server.Storages["ali"] = storage;
                // The ':T' rule is the only thing that marks the elixir for deposit, and the
                // asserts below expect it to land in storage slot 1.
                w.Bot.ItemFilter.Deserialize(WorldFixture.Elixir + ":T");
                w.Login();

                w.Bot.StartManualTownLoop();
                // A count of two means the 7 stored potions plus the deposited elixir. The loop
                // must also have finished.
                WorldFixture.WaitFor(() => w.Bot.TownLoop.StorageItems.Count == 2 && !w.Bot.TownLoop.IsActive, 20);
                Assert.Equal(77UL, w.Bot.TownLoop.StorageGold);
                Assert.Equal(7, w.Bot.TownLoop.StorageItems[0].Quantity);
                Assert.Equal(WorldFixture.Elixir, storage.Items[1].RefObjId);
                Assert.Null(w.Bot.FindInventoryItem(ItemKind.Elixir));
                // Gold drops by exactly the server's storage fee, so the storage visit charged
                // nothing else.
                Assert.Equal(5000UL - w.Server.StorageFee, w.Bot.State.Gold);
            }
        }

        [Fact]
        public void Whisper_GetsTheAutomaticReply()
        {
            // A second relay with no bot on it plays another player on the same account.
            using (var w = new WorldFixture())
            using (var other = new ProxyEngine { TargetHost = "127.0.0.1", TargetGatewayPort = w.Server.GatewayPort, ClientVersion = w.Server.Version, ClientLocale = w.Server.Locale })
            {
                w.Bot.Config.AutoPmReplyEnabled = true;
                w.Bot.Config.AutoPmReplyText = "Simdi mesgulum";
                w.Login();
                // Every server packet to the second relay is queued, so Next can skip unrelated
                // ones.
                var got = new BlockingCollection<SilkroadPacket>();
                other.OnServerPacket += got.Add;
                string err;
                Assert.True(other.ConnectClientlessDirectly("ali", "gizli", out err), err);
                var select = new SilkroadPacket(0x7001);
                // The second relay selects the other character by name. It waits for 0x34A6 so the
                // whisper comes from a character already in game.
                select.WriteAscii("Veli");
                other.SendToAgentServer(select);
                Next(got, 0x34A6);

                // The bot's chat builder is only used to encode the whisper: type 2, the text, and
                // the bot character's name as target.
                var pm = w.Bot.Chat.BuildChatPacket(2, "selam", "Alim");
                other.SendToAgentServer(pm);
                // The reply keeps type 2 and carries the sender's name and the configured reply
                // text.
                var reply = Next(got, 0x3026);
                Assert.Equal(2, reply.ReadByte());
                Assert.Equal("Alim", reply.ReadAscii());
                Assert.Equal("Simdi mesgulum", reply.ReadAscii());
            }
        }

        [Fact]
        public void BotNpcSession_HoldsNpcRepliesBackFromTheClient()
        {
            // There is no server or connection here. The bot only has to hook the proxy's
            // client-bound filter so the filter can be tested on its own.
            using (var proxy = new ProxyEngine())
            using (var bot = new BotEngine(new GameDatabase(), proxy))
            {
                var talk = new SilkroadPacket(0xB046);
                // True means the packet is passed on to the game client.
                Assert.True(proxy.OnServerPacketToClient(talk));
                bot.TownLoop.TouchBotNpcSession(12);
                Assert.False(proxy.OnServerPacketToClient(talk));
                // The hold covers only some opcodes: 0xB034 still passes during the bot's session.
                Assert.True(proxy.OnServerPacketToClient(new SilkroadPacket(0xB034)));
                // A manual NPC interaction from the client ends the hold, and the same packet
                // passes again.
                bot.TownLoop.NotifyManualClientNpcInteraction();
                Assert.True(proxy.OnServerPacketToClient(talk));
            }
        }

        /// <summary>
        /// Each TryTake waits up to 10 seconds, so every unrelated packet restarts the wait. It
        /// throws only when a single wait gets nothing.
        /// </summary>
        private static SilkroadPacket Next(BlockingCollection<SilkroadPacket> got, ushort opcode)
        {
            SilkroadPacket p;
            while (got.TryTake(out p, 10000))
                if (p.Opcode == opcode) return p;
            throw new TimeoutException("0x" + opcode.ToString("X4") + " gelmedi");
        }
    }
}
