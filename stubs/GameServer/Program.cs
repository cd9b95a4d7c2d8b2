/*
 * Console entry of the stand-in game server: reads ports, version, locale, shards, the world (game
 * data folder and world file, GameServer.WorldFile.cs) and accounts from the command line, starts
 * the gateway and agent on loopback and runs until ended.
 *   GameServer GW_PORT AGENT_PORT [--version N] [--locale N] [--shard ID:NAME:ONLINE:CAPACITY]... [--world DATA_DIR WORLD_FILE] [USER:PASS:CHAR[/REFID[/LEVEL]][,CHAR...]]...
 * Without --shard one online shard (1, "StandIn") is listed.
 */
using System;
using System.Threading;

namespace Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Kullanım: GameServer GW_PORT AGENT_PORT [--version N] [--locale N] [--shard ID:AD:ONLINE:KAPASİTE]... [--world VERİ_KLASÖRÜ DÜNYA_DOSYASI] [KULLANICI:ŞİFRE:KARAKTER[/REFID[/SEVİYE]][,...]]...");
                return 2;
            }
            var server = new GameServer();
            for (int i = 2; i < args.Length; i++)
            {
                if (args[i] == "--version") server.Version = uint.Parse(args[++i]);
                else if (args[i] == "--locale") server.Locale = byte.Parse(args[++i]);
                else if (args[i] == "--world")
                {
                    server.LoadWorld(args[i + 1], args[i + 2]);
                    i += 2;
                }
                else if (args[i] == "--shard")
                {
                    string[] f = args[++i].Split(':');
                    server.Shards.Add(new StandInShard { Id = ushort.Parse(f[0]), Name = f[1], Online = ushort.Parse(f[2]), Capacity = ushort.Parse(f[3]) });
                }
                else
                {
                    string[] f = args[i].Split(':', 3);
                    var account = new StandInAccount { User = f[0], Pass = f[1] };
                    foreach (string c in f[2].Split(',', StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] g = c.Split('/');
                        var ch = new StandInCharacter { Name = g[0] };
                        if (g.Length > 1) ch.RefObjId = uint.Parse(g[1]);
                        if (g.Length > 2) ch.Level = byte.Parse(g[2]);
                        account.Characters.Add(ch);
                    }
                    server.Accounts[account.User] = account;
                }
            }
            if (server.Shards.Count == 0) server.Shards.Add(new StandInShard { Id = 1, Name = "StandIn", Capacity = 1000 });
            server.Start(int.Parse(args[0]), int.Parse(args[1]));
            Console.WriteLine("Sahte oyun sunucusu: gateway 127.0.0.1:" + server.GatewayPort + ", agent 127.0.0.1:" + server.AgentPort);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
