/*
 * A small game world for tests of the bot against the stand-in game server: writes the data folder
 * (items, a skill, a monster, town NPCs, the town region) that both the server and the bot load,
 * starts the server with the account "ali" and its characters Veli and Alim, and joins a relay and
 * a bot engine to it. Alim stands at a hunting spot outside Jangan with HP/MP potions, a return and
 * a resurrection scroll, gold and one learned attack skill; three monsters stand around it and
 * Jangan's potion seller, storage and teleport gate stand in town. Login() logs in clientless and
 * waits until the bot is in game; LoginVeli() does the same for a second relay and bot as Veli.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Stubs;
using TorleTia.Core;
using Xunit;

namespace Tests
{
    public sealed class WorldFixture : IDisposable
    {
        public const uint Gold = 1, HpPot = 4, MpPot = 11, ReturnScroll = 61, ResScroll = 2198, Elixir = 3671;
        public const uint AttackSkill = 30, Monster = 1933;
        public const uint HorseScroll = 2137, PickPetScroll = 2148;
        public const float SpotX = 6040, SpotY = 1050;

        public readonly string Dir = Path.Combine(Path.GetTempPath(), "torletia_world_" + Guid.NewGuid().ToString("N"));
        public readonly GameDatabase Db = new GameDatabase();
        public readonly GameServer Server;
        public readonly ProxyEngine Proxy = new ProxyEngine();
        public readonly BotEngine Bot;
        public readonly StandInCharacter Character = new StandInCharacter
        {
            Name = "Alim", Level = 10, Hp = 1000, MaxHp = 1000, Mp = 500, MaxMp = 500, Gold = 5000, X = SpotX, Y = SpotY
        };
        public readonly StandInCharacter Veli = new StandInCharacter { Name = "Veli" };
        private readonly List<IDisposable> _others = new List<IDisposable>();

        public WorldFixture()
        {
            string data = Path.Combine(Dir, "data");
            Directory.CreateDirectory(data);
            File.WriteAllLines(Path.Combine(data, "items_80.tsv"), new[]
            {
                "1\tITEM_ETC_GOLD_01\t3\t3\t5\t0\t0\t0\t0\t1",
                "4\tITEM_ETC_HP_POTION_01\t3\t3\t1\t1\t0\t1\t1\t50",
                "2137\tITEM_COS_C_HORSE1\t3\t3\t3\t2\t0\t1\t1\t10",
                "2148\tITEM_COS_P_RABBIT\t3\t2\t1\t2\t0\t1\t1\t1",
                "11\tITEM_ETC_MP_POTION_01\t3\t3\t1\t2\t0\t1\t1\t50",
                "61\tITEM_ETC_SCROLL_RETURN_01\t3\t3\t3\t1\t0\t1\t1\t20",
                "2198\tITEM_ETC_SCROLL_RESURRECTION\t3\t3\t13\t6\t0\t1\t1\t10",
                "3671\tITEM_ETC_ARCHEMY_REINFORCE_RECIPE_WEAPON_A_01\t3\t3\t10\t1\t0\t1\t1\t50"
            });
            File.WriteAllText(Path.Combine(data, "skills_80.tsv"), "30\tSKILL_CH_COLD_GIGONGSA_A\tSKILL_CH_COLD_GIGONGSA_A_01\t1\t274\t1\t1000\t300\t0\t1\t0\t1\t0\n");
            File.WriteAllLines(Path.Combine(data, "mobs_80.tsv"), new[]
            {
                "1933\tMOB_CH_MANGNYANG\t2\t1\t0\t0\t5\t300",
                "1912\tCOS_C_HORSE1\t2\t3\t1\t0\t1\t500",
                "1914\tCOS_P_RABBIT\t2\t3\t4\t0\t1\t300",
                "2005\tNPC_CH_POTION\t2\t2\t0\t0\t1\t1",
                "2013\tNPC_CH_WAREHOUSE_M\t2\t2\t0\t0\t1\t1",
                "2094\tSTORE_CH_GATE\t2\t2\t0\t0\t1\t1"
            });
            File.WriteAllText(Path.Combine(data, "regions_80.tsv"), "25000\t168\t97\tCHINA\t-\t0\n");
            Db.LoadFromFolder(data);

            Server = new GameServer { Db = Db, TownX = TownCatalog.Jangan.CenterX, TownY = TownCatalog.Jangan.CenterY };
            var account = new StandInAccount { User = "ali", Pass = "gizli" };
            account.Characters.Add(Veli);
            account.Characters.Add(Character);
            Server.Accounts["ali"] = account;
            Server.Shards.Add(new StandInShard { Id = 1, Name = "StandIn", Capacity = 1000 });
            Character.Items[13] = new StandInItem { RefObjId = HpPot, Quantity = 20 };
            Character.Items[14] = new StandInItem { RefObjId = MpPot, Quantity = 20 };
            Character.Items[15] = new StandInItem { RefObjId = ReturnScroll, Quantity = 2 };
            Character.Items[16] = new StandInItem { RefObjId = ResScroll, Quantity = 1 };
            Character.Skills.Add(AttackSkill);
            Character.Masteries[274] = 10;
            Server.MobDrops.Add(Elixir);
            Server.Start(0, 0);
            Server.AddEntity(Monster, SpotX + 8, SpotY);
            Server.AddEntity(Monster, SpotX, SpotY + 10);
            Server.AddEntity(Monster, SpotX - 9, SpotY - 4);
            foreach (var npc in new[] { TownCatalog.Jangan.PotionNpc, TownCatalog.Jangan.WarehouseNpc, TownCatalog.Jangan.TeleportGate })
                Server.AddEntity(npc.RefObjId, npc.WorldX, npc.WorldY);

            Proxy.TargetHost = "127.0.0.1";
            Proxy.TargetGatewayPort = Server.GatewayPort;
            Proxy.ClientVersion = Server.Version;
            Proxy.ClientLocale = Server.Locale;
            Bot = new BotEngine(Db, Proxy) { ProfilesDir = Dir };
            Bot.Config.AutoSelectCharName = "Alim";
        }

        public void Login()
        {
            string err;
            Assert.True(Proxy.ConnectClientlessDirectly("ali", "gizli", out err), err);
            WaitFor(() => Bot.State.InGame);
        }

        /// <summary>A second relay and bot in the same world, logged in clientless as Veli standing beside Alim.</summary>
        public BotEngine LoginVeli()
        {
            Veli.X = Character.X + 5;
            Veli.Y = Character.Y;
            var proxy = new ProxyEngine { TargetHost = "127.0.0.1", TargetGatewayPort = Server.GatewayPort, ClientVersion = Server.Version, ClientLocale = Server.Locale };
            var bot = new BotEngine(Db, proxy) { ProfilesDir = Dir };
            _others.Add(bot);
            _others.Add(proxy);
            bot.Config.AutoSelectCharName = Veli.Name;
            string err;
            Assert.True(proxy.ConnectClientlessDirectly("ali", "gizli", out err), err);
            WaitFor(() => bot.State.InGame);
            return bot;
        }

        /// <summary>Waits up to the given seconds for the condition, then asserts it.</summary>
        public static void WaitFor(Func<bool> condition, int seconds = 10)
        {
            var sw = Stopwatch.StartNew();
            while (!condition() && sw.Elapsed.TotalSeconds < seconds) System.Threading.Thread.Sleep(50);
            Assert.True(condition());
        }

        /// <summary>The next agent packet with the opcode that the server got, within the seconds given.</summary>
        public SilkroadPacket Next(ushort opcode, int seconds = 10)
        {
            var sw = Stopwatch.StartNew();
            SilkroadPacket p;
            while (Server.AgentPackets.TryTake(out p, Math.Max(0, seconds * 1000 - (int)sw.ElapsedMilliseconds)))
                if (p.Opcode == opcode) return p;
            throw new TimeoutException("0x" + opcode.ToString("X4") + " gelmedi");
        }

        public void Dispose()
        {
            _others.ForEach(o => o.Dispose());
            Bot.Dispose();
            Proxy.Dispose();
            Server.Dispose();
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
