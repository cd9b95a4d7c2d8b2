/*
 * Tests of the relay (ProxyEngine) against the stand-in game server on free loopback ports: the
 * clientless login up to the character data, refused logins, packets the bot sends (plain, encrypted,
 * from several threads), a client logging in through the relay's local ports with auto-login, the
 * shard query, and the launch and end of the client process.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Stubs;
using TorleTia.Core;
using TorleTia.Core.Security;
using Xunit;

namespace Tests
{
    public sealed class RelayTests : IDisposable
    {
        /// <summary>
        /// Version 7 and locale 22 match the proxy settings below; a later test changes the version
        /// to check the refusal.
        /// </summary>
        private readonly GameServer server = new GameServer { Version = 7, Locale = 22 };
        private readonly ProxyEngine proxy = new ProxyEngine();
        private readonly string dir = Path.Combine(Path.GetTempPath(), "torletia_relay_" + Guid.NewGuid().ToString("N"));

        public RelayTests()
        {
            var a = new StandInAccount { User = "ali", Pass = "gizli" };
            a.Characters.Add(new StandInCharacter { Name = "Alim", RefObjId = 1907, Level = 30 });
            // The first character is Alim and the second Veli; the clientless test checks the list
            // order and picks Veli.
            a.Characters.Add(new StandInCharacter { Name = "Veli", RefObjId = 14875, Level = 5 });
            server.Accounts["ali"] = a;
            // Shard 3 is offline and 7 online, for the refused-login and shard-list tests.
            server.Shards.Add(new StandInShard { Id = 3, Name = "Kapali", IsOnline = false, Capacity = 500 });
            server.Shards.Add(new StandInShard { Id = 7, Name = "Acik", Online = 12, Capacity = 1000 });
            // The gateway port actually used is read back from server.GatewayPort.
            server.Start(0, 0);
            proxy.TargetHost = "127.0.0.1";
            proxy.TargetGatewayPort = server.GatewayPort;
            proxy.ClientVersion = 7;
            proxy.ClientLocale = 22;
        }

        public void Dispose()
        {
            // The launched client is ended before the proxy is disposed.
            proxy.KillOwnClient();
            proxy.Dispose();
            server.Dispose();
            try { Directory.Delete(dir, true); } catch { }
        }

        /// <summary>
        /// Writes each field by its runtime type: byte as 1 byte, ushort as 2, uint as 4, and
        /// anything else cast to string. A plain int literal would throw InvalidCastException, so
        /// callers write (byte)1 or 7u.
        /// </summary>
        private static SilkroadPacket Pk(ushort opcode, params object[] fields)
        {
            var p = new SilkroadPacket(opcode);
            foreach (object f in fields)
            {
                if (f is byte b) p.WriteByte(b);
                else if (f is ushort u) p.WriteUShort(u);
                else if (f is uint i) p.WriteUInt(i);
                else p.WriteAscii((string)f);
            }
            return p;
        }

        /// <summary>
        /// Takes packets until one has the opcode, giving up when the total time runs out; packets
        /// with other opcodes are taken and lost, so later calls cannot see them.
        /// </summary>
        private static SilkroadPacket Next(BlockingCollection<SilkroadPacket> from, ushort opcode, int timeoutMs = 5000)
        {
            var sw = Stopwatch.StartNew();
            SilkroadPacket p;
            while (from.TryTake(out p, Math.Max(0, timeoutMs - (int)sw.ElapsedMilliseconds)))
                if (p.Opcode == opcode) return p;
            throw new TimeoutException("0x" + opcode.ToString("X4") + " gelmedi");
        }

        /// <summary>
        /// Binds port 0 so the system picks a free port, reads it and releases it; another process
        /// could take the port before it is used.
        /// </summary>
        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls up to 100 times at 50 ms, about five seconds, and then asserts once more so a
            // last false value fails the test.
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
            Assert.True(condition());
        }

        [Fact]
        public void Clientless_ReachesCharacterListAndData_ThenSendsReadyAndKeepAlive()
        {
            var packets = new BlockingCollection<SilkroadPacket>();
            proxy.OnServerPacket += packets.Add;
            string err;
            Assert.True(proxy.ConnectClientlessDirectly("ali", "gizli", out err), err);
            Assert.True(proxy.IsAgentConnected && proxy.IsClientlessMode && proxy.WasClientlessSession);
            // After the agent login the gateway link is closed.
            Assert.False(proxy.IsGatewayConnected);

            var list = Next(packets, 0xB007);
            // The list starts with the bytes 2, 1, 2, followed by the first character's RefObjId
            // and name.
            Assert.Equal(new byte[] { 2, 1, 2 }, list.ReadBytes(3));
            Assert.Equal(1907u, list.ReadUInt());
            Assert.Equal("Alim", list.ReadAscii());

            // The character is selected by name: Veli, whose RefObjId 14875 comes back in the
            // data.
            proxy.SendToAgentServer(Pk(0x7001, "Veli"));
            var data = Next(packets, 0x3013);
            data.ReadUInt();
            Assert.Equal(14875u, data.ReadUInt());
            Next(server.AgentPackets, 0x3012);
            // The relay's 0x2002 comes later than 0x3012, so its wait is longer.
            Next(server.AgentPackets, 0x2002, 8000);
        }

        [Fact]
        public void RefusedLogin_OnlyAccountErrorsAreFatal()
        {
            string err;
            // A wrong password is fatal and leaves nothing connected.
            Assert.False(proxy.ConnectClientlessDirectly("ali", "yanlis", out err));
            Assert.True(proxy.LastLoginFatalError);
            Assert.False(proxy.IsGatewayConnected || proxy.IsAgentConnected);

            // Shard 3 is offline, so the login fails without being fatal.
            proxy.PreferredShardId = 3;
            Assert.False(proxy.ConnectClientlessDirectly("ali", "gizli", out err));
            Assert.False(proxy.LastLoginFatalError);
            Assert.False(proxy.IsAgentConnected);
        }

        [Fact]
        public void SendToAgentServer_PlainEncryptedAndFromManyThreads_ArriveIntact()
        {
            // Sent with no agent connection, this call must not throw; it must also not reach the
            // server, since the first 0x7021 read below carries the full five fields.
            proxy.SendToAgentServer(Pk(0x7021, (byte)1));
            string err;
            Assert.True(proxy.ConnectClientlessDirectly("ali", "gizli", out err), err);
            proxy.SendToAgentServer(Pk(0x7021, (byte)1, (ushort)25000, (ushort)10, (ushort)0, (ushort)20));
            var item = new SilkroadPacket(0x704C, encrypted: true);
            item.WriteByte(13);
            item.WriteUShort(0x08EC);
            proxy.SendToAgentServer(item);

            var move = Next(server.AgentPackets, 0x7021);
            Assert.False(move.Encrypted);
            Assert.Equal(Pk(0x7021, (byte)1, (ushort)25000, (ushort)10, (ushort)0, (ushort)20).GetBytes(), move.GetBytes());
            var used = Next(server.AgentPackets, 0x704C);
            Assert.True(used.Encrypted);
            Assert.Equal(new byte[] { 13, 0xEC, 0x08 }, used.GetBytes());

            // 200 sends over four threads arrive in no fixed order, so they are sorted before
            // comparing; each value appearing exactly once shows that none was lost, doubled or
            // mixed up.
            Parallel.For(0, 200, new ParallelOptions { MaxDegreeOfParallelism = 4 }, i => proxy.SendToAgentServer(Pk(0x7025, (uint)i)));
            var seen = Enumerable.Range(0, 200).Select(_ => Next(server.AgentPackets, 0x7025).ReadUInt()).OrderBy(x => x);
            Assert.Equal(Enumerable.Range(0, 200).Select(x => (uint)x), seen);
            Assert.True(proxy.IsAgentConnected);
        }

        /// <summary>A game client of the test's own, in the client role of the packet security.</summary>
        private sealed class TestClient : IDisposable
        {
            private readonly Socket sock = new Socket(SocketType.Stream, ProtocolType.Tcp);
            private readonly PacketSecurity sec = new PacketSecurity(false);

            public TestClient(int port)
            {
                sock.Connect(IPAddress.Loopback, port);
                // A receive that times out throws SocketException and not the IOException that
                // Expect throws.
                sock.ReceiveTimeout = 5000;
            }

            public void Send(SilkroadPacket p)
            {
                sec.Send(p);
                sock.Send(sec.TakeOutgoing());
            }

            public SilkroadPacket Expect(ushort opcode)
            {
                var buf = new byte[8192];
                // Up to 50 reads: decoded packets are handled first, skipping other opcodes, and
                // whatever the security layer produces after each Feed, such as handshake replies,
                // is sent back.
                for (int i = 0; i < 50; i++)
                {
                    SilkroadPacket p;
                    while ((p = sec.TakeIncoming()) != null)
                        if (p.Opcode == opcode) return p;
                    int n = sock.Receive(buf);
                    // Zero bytes means the peer closed the connection.
                    if (n == 0) break;
                    sec.Feed(buf, 0, n);
                    sock.Send(sec.TakeOutgoing());
                }
                throw new IOException("0x" + opcode.ToString("X4") + " gelmedi");
            }

            public void Dispose()
            {
                // The orderly shutdown lets the relay see an end of stream, which the auto-login
                // test checks as LastAgentCloseWasClientEof.
                sock.Shutdown(SocketShutdown.Both);
                sock.Close();
            }
        }

        /// <summary>Logs a test client in through the relay's local ports, with the credentials left to auto-login.</summary>
        private TestClient ClientThroughRelay()
        {
            // Both local ports are new on each call, and auto-login is set before the client sends
            // its login.
            proxy.LocalGatewayPort = FreePort();
            proxy.LocalAgentPort = FreePort();
            proxy.Start();
            proxy.AutoLoginEnabled = true;
            proxy.AutoLoginUser = "ali";
            proxy.AutoLoginPass = "gizli";
            uint token;
            using (var gw = new TestClient(proxy.LocalGatewayPort))
            {
                gw.Send(Pk(0x2001, "SR_Client", (byte)0));
                Assert.Equal("GatewayServer", gw.Expect(0x2001).ReadAscii());
                gw.Send(Pk(0x6100, (byte)22, "SR_Client", 7u));
                Assert.Equal(1, gw.Expect(0xA100).ReadByte());
                // The login carries an empty user and password; auto-login has to fill them in
                // before the request reaches the server.
                gw.Send(Pk(0x6102, (byte)22, "", "", (ushort)7));
                var reply = gw.Expect(0xA102);
                Assert.Equal(1, reply.ReadByte());
                token = reply.ReadUInt();
                Assert.Equal("127.0.0.1", reply.ReadAscii());
                // The agent address is rewritten to the relay's own local agent port.
                Assert.Equal(proxy.LocalAgentPort, reply.ReadUShort());
            }
            // The gateway client is disposed before the agent connection, which is returned to the
            // caller to dispose.
            var ag = new TestClient(proxy.LocalAgentPort);
            ag.Send(Pk(0x2001, "SR_Client", (byte)0));
            ag.Send(Pk(0x6103, token, "", "", (byte)22));
            Assert.Equal(1, ag.Expect(0xA103).ReadByte());
            return ag;
        }

        [Fact]
        public void ClientThroughRelay_AutoLoginFillsCredentials_AgentAddressRewritten_HookDrops()
        {
            // A hook that returns false drops the packet, here 0x7074.
            proxy.OnClientPacket = p => p.Opcode != 0x7074;
            using (var ag = ClientThroughRelay())
            {
                var second = new ProxyEngine { LocalGatewayPort = proxy.LocalGatewayPort, LocalAgentPort = FreePort() };
                // A second relay on a gateway port already in use must fail to bind.
                Assert.ThrowsAny<SocketException>(() => second.Start());
                second.Dispose();
                ag.Send(Pk(0x7007, (byte)2));
                Assert.Equal(new byte[] { 2, 1, 2 }, ag.Expect(0xB007).ReadBytes(3));
                Assert.True(proxy.IsAgentConnected && !proxy.IsClientlessMode && !proxy.WasClientlessSession);
                // 0x7074 is sent before 0x7021, so it would show up in the loop before 0x7021 if
                // the hook let it through.
                ag.Send(Pk(0x7074, (byte)2));
                ag.Send(Pk(0x7021, (byte)1));
                SilkroadPacket got;
                do
                {
                    Assert.True(server.AgentPackets.TryTake(out got, 5000));
                    Assert.NotEqual(0x7074, got.Opcode);
                }
                while (got.Opcode != 0x7021);
            }
            WaitFor(() => !proxy.IsAgentConnected);
            // Closing the test client ends the relay's agent side as a clean end of stream, not a
            // crash.
            Assert.True(proxy.LastAgentCloseWasClientEof);
            Assert.False(proxy.LastAgentCloseWasClientCrash);
        }

        [Fact]
        public void GoClientless_DropsTheClientAndKeepsTheServerSession()
        {
            using (var ag = ClientThroughRelay())
            {
                proxy.GoClientless();
                Assert.True(proxy.IsClientlessMode && proxy.WasClientlessSession);
                proxy.SendToAgentServer(Pk(0x7021, (byte)1));
                Next(server.AgentPackets, 0x7021);
                // The relay has closed the client socket, so Expect reads zero bytes and throws
                // IOException.
                Assert.Throws<IOException>(() => ag.Expect(0xB007));
            }
            Thread.Sleep(200);
            // The server session is still up 200 ms later, and neither close flag is set.
            Assert.True(proxy.IsAgentConnected);
            Assert.False(proxy.LastAgentCloseWasClientEof || proxy.LastAgentCloseWasClientCrash);
        }

        [Fact]
        public void QueryLiveShards_ListsTheServersShards_WrongVersionRefused()
        {
            string err;
            Assert.True(proxy.QueryLiveShards(out err), err);
            var shards = proxy.GetLiveShardsSnapshot();
            Assert.Equal(new ushort[] { 3, 7 }, shards.Select(s => s.ShardId));
            Assert.False(shards[0].IsOnline);
            Assert.True(shards[1].IsOnline);
            // The label format is "Name (#id) · Online (count/capacity)".
            Assert.Equal("Acik (#7) · Online (12/1000)", shards[1].Label);

            // Version 6 does not match the server's 7, and the error names the version that was
            // sent.
            proxy.ClientVersion = 6;
            Assert.False(proxy.QueryLiveShards(out err));
            Assert.Contains("6", err);
        }

        [Fact]
        public void LaunchClient_StartsClientWithArguments_KillOwnClientEndsIt()
        {
            string err;
            Directory.CreateDirectory(dir);
            // The folder holds no client yet, so the launch fails.
            Assert.False(proxy.LaunchClient(dir, out err));
            string d = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d);
            File.Copy(Path.Combine(d, "stubs", "sro_client.py"), Path.Combine(dir, "sro_client.exe"));
            Assert.True(proxy.LaunchClient(dir, out err), err);
            string record = Path.Combine(dir, "sro_client.started.json");
            WaitFor(() => File.Exists(record));
            // The last argument 1 differs from the launcher's own launch, which passes 0 unless
            // the helper runs.
            Assert.Contains("[\"0\", \"/22\", \"0\", \"1\"]", File.ReadAllText(record));
            var p = Process.GetProcessById(proxy.LaunchedClientPid);
            proxy.KillOwnClient();
            Assert.True(p.WaitForExit(5000));
            // KillOwnClient also resets LaunchedClientPid to 0.
            Assert.Equal(0, proxy.LaunchedClientPid);
        }
    }
}
