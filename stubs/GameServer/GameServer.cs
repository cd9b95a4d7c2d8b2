/*
 * Stands in for the game server: a gateway and an agent on loopback, with the program's own packet
 * security in the server role. The gateway answers the identity, checks version and locale, lists its
 * shards and logs accounts in (a wrong password is refused with code 1) and hands out a token for the
 * agent. The agent takes the token with the same user name and password, sends the account's
 * character list, and on a character selection the character data of that character. A connection
 * that sends nothing (not even the keep-alive) for IdleTimeoutMs is closed. All answers are built from
 * the accounts, characters and shards given at start. Every agent packet a client sends is kept in
 * AgentPackets, so one can see what arrived. Once a character is chosen, its packets go to the world
 * (GameServer.World.cs) and, for what the world does not take, to HandleTownAgentPacket.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using TorleTia.Core;
using TorleTia.Core.Security;

namespace Stubs
{
    public sealed class StandInCharacter
    {
        public string Name;
        public uint RefObjId = 1907;
        public byte Level = 1;
        /// <summary>World id and the owner id its drops carry; given at the first selection when 0.</summary>
        public uint UniqueId, Jid;
        public ulong Exp, Gold;
        public uint SkillPoints;
        public ushort StatPoints, Str = 20, Int = 20;
        public uint Hp = 200, Mp = 200, MaxHp = 200, MaxMp = 200;
        /// <summary>World position in metres.</summary>
        public float X, Y;
        public byte Capacity = 45;
        /// <summary>Keyed by slot: 0-12 worn, 13 up the bag.</summary>
        public readonly Dictionary<byte, StandInItem> Items = new Dictionary<byte, StandInItem>();
        public readonly Dictionary<uint, byte> Masteries = new Dictionary<uint, byte>();
        public readonly List<uint> Skills = new List<uint>();
        public readonly List<StandInQuest> Quests = new List<StandInQuest>();
    }

    public sealed class StandInAccount
    {
        public string User;
        public string Pass;
        public readonly List<StandInCharacter> Characters = new List<StandInCharacter>();
    }

    public sealed class StandInShard
    {
        public ushort Id;
        public string Name;
        public ushort Online;
        public ushort Capacity;
        public bool IsOnline = true;
    }

    public sealed partial class GameServer : IDisposable
    {
        internal sealed class Session
        {
            public bool VersionOk;
            public StandInAccount Account;
            public StandInCharacter Character;
            public bool InGame;
            public Socket Sock;
            public PacketSecurity Sec;
            /// <summary>World entities this session was sent a spawn of.</summary>
            public readonly HashSet<uint> Seen = new HashSet<uint>();
        }

        public uint Version = 1;
        public byte Locale = 22;
        public int IdleTimeoutMs = 30000;
        public readonly Dictionary<string, StandInAccount> Accounts = new Dictionary<string, StandInAccount>();
        public readonly List<StandInShard> Shards = new List<StandInShard>();
        /// <summary>Each agent packet a client sent, in order of arrival.</summary>
        public readonly BlockingCollection<SilkroadPacket> AgentPackets = new BlockingCollection<SilkroadPacket>();
        public int GatewayPort { get; private set; }
        public int AgentPort { get; private set; }

        private readonly ConcurrentDictionary<uint, string> _tokens = new ConcurrentDictionary<uint, string>();
        private readonly List<TcpListener> _listeners = new List<TcpListener>();
        private readonly ConcurrentDictionary<Socket, bool> _open = new ConcurrentDictionary<Socket, bool>();

        /// <summary>Port 0 takes a free port; the relay's own ports are refused.</summary>
        public void Start(int gatewayPort, int agentPort)
        {
            foreach (int p in new[] { gatewayPort, agentPort })
                if (p == 15779 || p == 15889) throw new ArgumentException("15779/15889 yerel röleye ayrılmıştır.");
            GatewayPort = Listen(gatewayPort, false);
            AgentPort = Listen(agentPort, true);
            new Thread(WorldLoop) { IsBackground = true }.Start();
        }

        private int Listen(int port, bool agent)
        {
            var l = new TcpListener(IPAddress.Loopback, port);
            l.Start();
            _listeners.Add(l);
            new Thread(() =>
            {
                while (true)
                {
                    Socket s;
                    try { s = l.AcceptSocket(); }
                    catch { return; }
                    new Thread(() => Serve(s, agent)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)l.LocalEndpoint).Port;
        }

        public void Dispose()
        {
            _stopped = true;
            foreach (var l in _listeners) l.Stop();
            foreach (var s in _open.Keys) s.Close();
        }

        private void Serve(Socket sock, bool agent)
        {
            _open[sock] = true;
            var session = new Session { Sock = sock, Sec = new PacketSecurity(true) };
            var buf = new byte[8192];
            var got = new List<SilkroadPacket>();
            sock.ReceiveTimeout = IdleTimeoutMs;
            if (agent) lock (_world) _sessions.Add(session);
            try
            {
                Send(session, null);
                while (true)
                {
                    int n = sock.Receive(buf);
                    if (n == 0) break;
                    got.Clear();
                    lock (session)
                    {
                        session.Sec.Feed(buf, 0, n);
                        SilkroadPacket p;
                        while ((p = session.Sec.TakeIncoming()) != null) got.Add(p);
                    }
                    Send(session, null);
                    foreach (var p in got)
                    {
                        if (agent) AgentPackets.Add(new SilkroadPacket(p.Opcode, p.GetBytes(), p.Encrypted, p.Massive));
                        foreach (var reply in agent ? Agent(p, session) : Gateway(p, session)) Send(session, reply);
                        if (agent && session.Character != null && p.Opcode != 0x7001) lock (_world) InGame(session, p);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine((agent ? "agent" : "gateway") + " bağlantısı kapandı: " + ex.Message);
            }
            lock (_world) _sessions.Remove(session);
            bool ignored;
            _open.TryRemove(sock, out ignored);
            sock.Close();
        }

        /// <summary>Queues the packet (none: only flushes) and writes what the security has to send; safe from any thread.</summary>
        private static void Send(Session s, SilkroadPacket p)
        {
            lock (s)
            {
                if (p != null) s.Sec.Send(p);
                byte[] o = s.Sec.TakeOutgoing();
                try { if (o.Length > 0) s.Sock.Send(o); }
                catch (Exception) { }
            }
        }

        private static SilkroadPacket Identity(string name)
        {
            var r = new SilkroadPacket(0x2001);
            r.WriteAscii(name);
            r.WriteByte(0);
            return r;
        }

        private static SilkroadPacket Result(ushort opcode, byte error)
        {
            var r = new SilkroadPacket(opcode);
            if (error == 0) r.WriteByte(1);
            else
            {
                r.WriteByte(2);
                r.WriteByte(error);
            }
            return r;
        }

        private IEnumerable<SilkroadPacket> Gateway(SilkroadPacket p, Session s)
        {
            if (p.Opcode == 0x2001) yield return Identity("GatewayServer");
            else if (p.Opcode == 0x6100)
            {
                byte locale = p.ReadByte();
                string module = p.ReadAscii();
                s.VersionOk = module == "SR_Client" && p.ReadUInt() == Version && locale == Locale;
                yield return Result(0xA100, (byte)(s.VersionOk ? 0 : 4));
            }
            else if (p.Opcode == 0x6101)
            {
                var r = new SilkroadPacket(0xA101);
                r.WriteByte(1);
                r.WriteByte(1);
                r.WriteAscii("StandIn_Farm");
                r.WriteByte(0);
                foreach (var sh in Shards)
                {
                    r.WriteByte(1);
                    r.WriteUShort(sh.Id);
                    r.WriteAscii(sh.Name);
                    r.WriteUShort(sh.Online);
                    r.WriteUShort(sh.Capacity);
                    r.WriteByte((byte)(sh.IsOnline ? 1 : 0));
                    r.WriteByte(1);
                }
                r.WriteByte(0);
                yield return r;
            }
            else if (p.Opcode == 0x6102)
            {
                p.ReadByte();
                string user = p.ReadAscii(), pass = p.ReadAscii();
                ushort shard = p.ReadUShort();
                StandInAccount a;
                byte error = !s.VersionOk ? (byte)5
                    : !Accounts.TryGetValue(user, out a) || a.Pass != pass ? (byte)1
                    : Shards.Find(x => x.Id == shard && x.IsOnline) == null ? (byte)4 : (byte)0;
                if (error != 0)
                {
                    yield return Result(0xA102, error);
                    yield break;
                }
                byte[] t = new byte[4];
                RandomNumberGenerator.Fill(t);
                uint token = BitConverter.ToUInt32(t, 0);
                _tokens[token] = user;
                var r = Result(0xA102, 0);
                r.WriteUInt(token);
                r.WriteAscii("127.0.0.1");
                r.WriteUShort((ushort)AgentPort);
                yield return r;
            }
        }

        private IEnumerable<SilkroadPacket> Agent(SilkroadPacket p, Session s)
        {
            if (p.Opcode == 0x2001) yield return Identity("AgentServer");
            else if (p.Opcode == 0x6103)
            {
                uint token = p.ReadUInt();
                string user = p.ReadAscii(), pass = p.ReadAscii();
                string owner;
                StandInAccount a;
                bool ok = _tokens.TryRemove(token, out owner) && owner == user && Accounts.TryGetValue(user, out a) && a.Pass == pass;
                if (ok) s.Account = Accounts[user];
                yield return Result(0xA103, (byte)(ok ? 0 : 1));
            }
            else if (p.Opcode == 0x7007 && s.Account != null && p.ReadByte() == 2)
                yield return CharacterList(s.Account);
            else if (p.Opcode == 0x7001 && s.Account != null && s.Character == null)
            {
                string name = p.ReadAscii();
                s.Character = s.Account.Characters.Find(c => c.Name == name);
                yield return Result(0xB001, (byte)(s.Character != null ? 0 : 1));
                if (s.Character == null) yield break;
                SilkroadPacket data;
                lock (_world)
                {
                    if (s.Character.UniqueId == 0) s.Character.UniqueId = NextUid();
                    if (s.Character.Jid == 0) s.Character.Jid = NextUid();
                    data = CharacterData(s.Character);
                }
                yield return new SilkroadPacket(0x34A5);
                yield return data;
                yield return new SilkroadPacket(0x34A6);
            }
        }

        /// <summary>0xB007 in the layout the bot's character list parser reads.</summary>
        private static SilkroadPacket CharacterList(StandInAccount a)
        {
            var r = new SilkroadPacket(0xB007);
            r.WriteByte(2);
            r.WriteByte(1);
            r.WriteByte((byte)a.Characters.Count);
            foreach (var c in a.Characters)
            {
                r.WriteUInt(c.RefObjId);
                r.WriteAscii(c.Name);
                r.WriteByte(34);
                r.WriteByte(c.Level);
                r.WriteULong(0);
                // This stub derives Str and Int from 20 plus the level, and HP and MP (the next
                // UInt pair) from 200 times the level. It ignores the character's own Str, Int,
                // MaxHp and MaxMp fields, unlike the real server, which lists each character's
                // stored values.
                r.WriteUShort((ushort)(20 + c.Level));
                r.WriteUShort((ushort)(20 + c.Level));
                r.WriteUShort(0);
                r.WriteUInt((uint)(200 * c.Level));
                r.WriteUInt((uint)(200 * c.Level));
                r.WriteByte(0);
                r.WriteByte(0);
                r.WriteByte(0);
                r.WriteByte(0);
                r.WriteByte(0);
                r.WriteByte(0);
            }
            return r;
        }
    }
}
