/*
 * ProxyEngine: the local relay between the game client and the game server. The client connects to
 * 127.0.0.1:15779 (gateway) and 15889 (agent); for each connection the relay opens its own one to the
 * server and runs the packet security on both sides (server role towards the client, client role
 * towards the server), so that every packet is decoded, shown to the engine's hooks and encoded again
 * for the other side. The gateway's login reply is rewritten to name the local agent port, so the
 * client's agent connection comes to the relay too. With auto-login the relay puts the saved user name
 * and password into the client's login. In clientless mode the relay logs in by itself and sends
 * what the client would: the character list request, the ready packet after the character data, the
 * answer to a teleport start and the keep-alive. It also queries the shard list, measures the ping
 * and starts or ends the client process it launched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using TorleTia.Core.Security;

namespace TorleTia.Core
{
    /// <summary>
    /// Shared state is split in two: the fields guarded by _sync (link slots, agent address, shard
    /// cache, session flags), and the per-Link locks that guard each packet security. Every client
    /// connection costs two threads. The accept thread pumps the client side and a spawned thread
    /// pumps the server side. Any of these threads can call Ended, so slot changes happen under
    /// _sync, while Close and the events run outside it.
    /// </summary>
    public sealed class ProxyEngine : IDisposable
    {
        /// <summary>
        /// Opcodes the relay reads, builds or waits for itself; every other opcode is only handed
        /// to the hooks and forwarded.
        /// </summary>
        private const ushort OpIdentity = 0x2001;
        private const ushort OpKeepAlive = 0x2002;
        private const ushort OpVersion = 0x6100;
        private const ushort OpShardList = 0x6101;
        private const ushort OpLogin = 0x6102;
        private const ushort OpAgentAuth = 0x6103;
        private const ushort OpCharList = 0x7007;
        private const ushort OpReady = 0x3012;
        private const ushort OpCharDataEnd = 0x34A6;
        private const ushort OpTeleportStart = 0x34B5;
        private const ushort OpTeleportReady = 0x34B6;
        private const ushort OpVersionReply = 0xA100;
        private const ushort OpShardListReply = 0xA101;
        private const ushort OpLoginReply = 0xA102;
        private const ushort OpAgentAuthReply = 0xA103;
        /// <summary>
        /// Sent both in the identity packet and in the version packet of the gateway handshake.
        /// </summary>
        private const string ModuleName = "SR_Client";
        /// <summary>
        /// A total budget for one Expect call, not a per-read limit: unrelated packets that arrive
        /// first use up the same ten seconds.
        /// </summary>
        private const int ReplyTimeoutMs = 10000;

        /// <summary>
        /// Guards the four link slots, the agent address, the shard cache and the session flags as
        /// one unit, so readers never see a half-replaced pair.
        /// </summary>
        private readonly object _sync = new object();
        private TcpListener _gwListener, _agListener;
        /// <summary>
        /// Local links face the client and remote links face the server. In a clientless session
        /// _agLocal is null and _agRemote has no Peer.
        /// </summary>
        private Link _gwLocal, _gwRemote, _agLocal, _agRemote;
        /// <summary>
        /// Learned from a successful gateway login reply and used by OnLocalClient for the client's
        /// agent connection; until such a reply has passed, an agent connection is refused.
        /// </summary>
        private string _agentHost;
        private int _agentPort;
        /// <summary>
        /// Replaced as a whole and never changed in place, so GetLiveShardsSnapshot only needs to
        /// copy the reference's contents under the lock.
        /// </summary>
        private List<ShardServerInfo> _shards = new List<ShardServerInfo>();
        /// <summary>
        /// Only the process started by LaunchClient; the latest launch replaces the reference, and
        /// KillOwnClient and the crash check in Ended use it.
        /// </summary>
        private Process _client;
        /// <summary>
        /// Fires every five seconds from construction on, on a thread-pool thread; it sends nothing
        /// unless IsClientlessMode is set.
        /// </summary>
        private readonly Timer _keepAlive;
        /// <summary>
        /// Volatile so that the accept threads see disposal without taking _sync.
        /// </summary>
        private volatile bool _disposed;

        /// <summary>Local listening ports; tests set free ports before Start.</summary>
        public int LocalGatewayPort { get; set; } = 15779;
        /// <summary>
        /// Also written into the rewritten gateway login reply, so it must match the port the agent
        /// listener was started on.
        /// </summary>
        public int LocalAgentPort { get; set; } = 15889;

        /// <summary>
        /// Read by OnLocalClient, OpenGateway and MeasureServerPing at the time of each call;
        /// changing them only affects connections opened afterwards.
        /// </summary>
        public string TargetHost { get; set; }
        public int TargetGatewayPort { get; set; }
        public uint ClientVersion { get; set; }
        public byte ClientLocale { get; set; }
        /// <summary>0 picks the first online shard.</summary>
        public ushort PreferredShardId { get; set; }
        public string ClientDir { get; set; }

        public bool AutoLoginEnabled { get; set; }
        public string AutoLoginUser { get; set; }
        public string AutoLoginPass { get; set; }

        /// <summary>Set by the engine before an intended disconnect; cleared at the next connect.</summary>
        public bool SuppressNextReconnect { get; set; }
        /// <summary>
        /// Set by NoteLoginError; cleared when a new client gateway connection arrives or a
        /// clientless login starts.
        /// </summary>
        public bool LastLoginFatalError { get; private set; }
        /// <summary>
        /// Both flags are written by Ended when the client's agent link ends, and cleared when a
        /// new agent session starts or the server side ends first.
        /// </summary>
        public bool LastAgentCloseWasClientEof { get; private set; }
        public bool LastAgentCloseWasClientCrash { get; private set; }
        public bool IsClientlessMode { get; private set; }
        /// <summary>
        /// Unlike IsClientlessMode, it stays true after the clientless session ends and is only
        /// reset by the next client agent connection.
        /// </summary>
        public bool WasClientlessSession { get; private set; }
        public int LastPingMs { get; private set; }
        /// <summary>
        /// Set to 0 by KillOwnClient; it keeps the old value if the process exits by itself.
        /// </summary>
        public int LaunchedClientPid { get; private set; }

        /// <summary>
        /// Read without the lock; each reflects only whether the slot holds a link at that moment.
        /// </summary>
        public bool IsGatewayConnected { get { return _gwRemote != null; } }
        public bool IsAgentConnected { get { return _agRemote != null; } }

        /// <summary>Raised with (gateway connected, agent connected) when either server link opens or closes.</summary>
        public event Action<bool, bool> OnConnectionChanged;
        /// <summary>Sees a copy of each client-to-server packet; returning false drops the packet.</summary>
        public Func<SilkroadPacket, bool> OnClientPacket { get; set; }
        /// <summary>Sees a copy of each server-to-client packet.</summary>
        public event Action<SilkroadPacket> OnServerPacket;
        /// <summary>Sees a copy of each server-to-client packet; returning false keeps it from the client.</summary>
        public Func<SilkroadPacket, bool> OnServerPacketToClient { get; set; }
        /// <summary>Log lines as (level, text).</summary>
        public event Action<string, string> OnLog;

        public ProxyEngine()
        {
            // The timer thread calls SendToAgentServer, which drops the packet when no agent
            // server link exists, so a tick during a reconnect does nothing.
            _keepAlive = new Timer(_ => { if (IsClientlessMode) SendToAgentServer(new SilkroadPacket(OpKeepAlive)); }, null, 5000, 5000);
        }

        public void ApplyClientServerInfo(ClientServerInfo info)
        {
            // A null info leaves the current target untouched; listeners and open links are not
            // affected either way.
            if (info == null) return;
            TargetHost = info.PrimaryHost;
            TargetGatewayPort = info.GatewayPort;
            ClientVersion = info.ClientVersion;
            ClientLocale = info.Locale;
        }

        /// <summary>Opens the local gateway and agent ports; throws when either is taken.</summary>
        public void Start()
        {
            // Both listeners accept only loopback connections.
            var gw = new TcpListener(IPAddress.Loopback, LocalGatewayPort);
            var ag = new TcpListener(IPAddress.Loopback, LocalAgentPort);
            gw.Start();
            // If the agent port is taken, the gateway listener is stopped again and the exception
            // rethrown, so no fields are set and Start can be retried.
            try { ag.Start(); }
            catch
            {
                gw.Stop();
                throw;
            }
            _gwListener = gw;
            _agListener = ag;
            // Each loop runs on its own background thread until its listener is stopped.
            Spawn(() => AcceptLoop(gw, false));
            Spawn(() => AcceptLoop(ag, true));
            Log("info", "Yerel proxy dinlemede: 127.0.0.1:" + LocalGatewayPort + " (gateway) / " + LocalAgentPort + " (agent).");
        }

        private void AcceptLoop(TcpListener listener, bool agent)
        {
            // AcceptSocket throws once the listener is stopped in Dispose, which ends the loop;
            // each accepted socket is handled on a new thread.
            while (!_disposed)
            {
                Socket s;
                try { s = listener.AcceptSocket(); }
                catch { return; }
                Spawn(() => OnLocalClient(s, agent));
            }
        }

        /// <summary>A client connection on a local port gets its own connection to the server it stands for.</summary>
        private void OnLocalClient(Socket s, bool agent)
        {
            // The local link takes the server role of the packet security, and its constructor
            // sends whatever that security has queued before anything is read.
            var local = new Link(s, true, agent);
            string host;
            int port;
            // Host and port are copied together under the lock, because RewriteLoginReply may
            // replace the agent address at the same time.
            lock (_sync)
            {
                host = agent ? _agentHost : TargetHost;
                port = agent ? _agentPort : TargetGatewayPort;
            }
            Link remote;
            try
            {
                // An agent connection that arrives before any gateway login reply has no host; the
                // error is logged and the client socket closed.
                if (string.IsNullOrWhiteSpace(host)) throw new InvalidOperationException("sunucu adresi bilinmiyor");
                remote = Connect(host, port, agent);
            }
            catch (Exception ex)
            {
                Log("warn", (agent ? "Agent" : "Gateway") + " sunucusuna bağlanılamadı (" + host + ":" + port + "): " + ex.Message);
                local.Close();
                return;
            }
            // Peers are linked before either pump starts, so the first packet on either side
            // already has a target.
            local.Peer = remote;
            remote.Peer = local;
            Link oldLocal, oldRemote;
            // A new connection of the same kind takes over the slots. The flags are reset here
            // because a client agent connection means the session is no longer clientless.
            lock (_sync)
            {
                oldLocal = agent ? _agLocal : _gwLocal;
                oldRemote = agent ? _agRemote : _gwRemote;
                if (agent)
                {
                    _agLocal = local;
                    _agRemote = remote;
                    IsClientlessMode = false;
                    WasClientlessSession = false;
                    LastAgentCloseWasClientEof = false;
                    LastAgentCloseWasClientCrash = false;
                }
                else
                {
                    _gwLocal = local;
                    _gwRemote = remote;
                    LastLoginFatalError = false;
                }
                SuppressNextReconnect = false;
            }
            // Peer is cleared before closing, so the old pumps' Ended finds no partner to close.
            // Because the old links no longer match any slot, it changes no state either.
            foreach (var old in new[] { oldLocal, oldRemote })
            {
                if (old == null) continue;
                old.Peer = null;
                old.Close();
            }
            Log("info", "İstemci " + (agent ? "agent" : "gateway") + " bağlantısı sunucuya aktarılıyor (" + host + ":" + port + ").");
            Changed();
            // The server side gets a new thread; the client side is pumped on this accept thread
            // until it ends.
            Spawn(() => Pump(remote));
            Pump(local);
        }

        /// <summary>Reads one link until it closes and hands each packet on; then ends its half of the session.</summary>
        private void Pump(Link from)
        {
            // Only an orderly close (Read returning null) sets eof. Ended treats a client agent
            // link that ends without eof as a crash.
            bool eof = false;
            try
            {
                SilkroadPacket p;
                while ((p = from.Read(0)) != null)
                {
                    if (from.Local) FromClient(from, p);
                    else FromServer(from, p);
                }
                eof = true;
            }
            catch (Exception ex)
            {
                // If this relay closed the link itself, the read error is expected and not logged.
                if (!from.IsClosed) Log("warn", (from.Local ? "İstemci" : "Sunucu") + " bağlantısı hata ile kapandı: " + ex.Message);
            }
            // Close does nothing the second time, so closing here after a close from another
            // thread is harmless.
            from.Close();
            Ended(from, eof);
        }

        private void FromClient(Link from, SilkroadPacket p)
        {
            // Both the gateway login and the agent authentication are rewritten, but only when a
            // user name is stored; the password may be empty.
            if (AutoLoginEnabled && !string.IsNullOrEmpty(AutoLoginUser) && (p.Opcode == OpLogin || p.Opcode == OpAgentAuth))
                p = FillLogin(p);
            // The hook gets a new packet built from p's bytes, so p is forwarded as it came. A
            // false return drops the packet.
            if (!PassClientHook(p)) return;
            Forward(from.Peer, p);
        }

        /// <summary>A send to a side that has just been closed is dropped; other failures end the session.</summary>
        private static void Forward(Link to, SilkroadPacket p)
        {
            // A null Peer means the other side was detached or already ended, and the packet is
            // silently lost.
            if (to == null) return;
            try { to.Send(p); }
            catch { if (!to.IsClosed) throw; }
        }

        private void FromServer(Link from, SilkroadPacket p)
        {
            // A shard list that passes through also refreshes the cache; parsing works on a copy
            // so p still reads from its start when forwarded.
            if (p.Opcode == OpShardListReply)
            {
                var list = ParseShards(Copy(p));
                lock (_sync) _shards = list;
            }
            else if (p.Opcode == OpLoginReply && !from.Agent)
                p = RewriteLoginReply(p);
            // This handler sees every server packet, including those that reach no client. Its
            // exceptions are logged and the packet goes on.
            var h = OnServerPacket;
            if (h != null)
            {
                try { h(Copy(p)); }
                catch (Exception ex) { Log("warn", "Sunucu paketi işlenemedi (0x" + p.Opcode.ToString("X4") + "): " + ex.Message); }
            }
            // Peer is read once, because GoClientless or a new connection can change it between
            // the check and the use.
            Link peer = from.Peer;
            var pass = OnServerPacketToClient;
            // With a client attached, OnServerPacketToClient can only withhold the packet. Without
            // a client, the relay answers the end of the character data and a teleport start
            // itself, and all other packets stop here.
            if (peer != null)
            {
                if (pass == null || pass(Copy(p))) Forward(peer, p);
            }
            else if (from.Agent && p.Opcode == OpCharDataEnd)
                SendAsClient(new SilkroadPacket(OpReady));
            else if (from.Agent && p.Opcode == OpTeleportStart)
                SendAsClient(new SilkroadPacket(OpTeleportReady));
        }

        /// <summary>The client's gateway login or agent authentication with the saved user name and password.</summary>
        private SilkroadPacket FillLogin(SilkroadPacket p)
        {
            // The new packet keeps the original's opcode and flags and its first and last field.
            // The gateway login is locale byte, name, password, ushort shard id; the agent auth is
            // uint token, name, password, locale byte.
            var q = new SilkroadPacket(p.Opcode, p.Encrypted, p.Massive);
            bool gateway = p.Opcode == OpLogin;
            if (gateway) q.WriteByte(p.ReadByte());
            else q.WriteUInt(p.ReadUInt());
            // The typed user name and password are read only to skip past them.
            p.ReadAscii();
            p.ReadAscii();
            q.WriteAscii(AutoLoginUser);
            q.WriteAscii(AutoLoginPass ?? "");
            if (gateway) q.WriteUShort(p.ReadUShort());
            else q.WriteByte(p.ReadByte());
            Log("info", "Otomatik giriş: kullanıcı adı ve şifre istemcinin girişine yazıldı.");
            return q;
        }

        /// <summary>Keeps the real agent address and gives the client the relay's agent port instead.</summary>
        private SilkroadPacket RewriteLoginReply(SilkroadPacket p)
        {
            // Parsing a copy leaves p unread, so a refused login reaches the client exactly as the
            // server sent it.
            var r = Copy(p);
            if (r.ReadByte() != 1)
            {
                NoteLoginError(r.ReadByte());
                return p;
            }
            uint token = r.ReadUInt();
            string host = r.ReadAscii();
            ushort port = r.ReadUShort();
            // Host and port are stored together under the lock, matching the paired read in
            // OnLocalClient.
            lock (_sync)
            {
                _agentHost = host;
                _agentPort = port;
            }
            var q = new SilkroadPacket(p.Opcode, p.Encrypted, p.Massive);
            q.WriteByte(1);
            q.WriteUInt(token);
            q.WriteAscii("127.0.0.1");
            q.WriteUShort((ushort)LocalAgentPort);
            return q;
        }

        /// <summary>Codes 1 (wrong user or password) and 2 (account blocked) are refusals for the account.</summary>
        private string NoteLoginError(byte code)
        {
            // Only codes 1 and 2 set the fatal flag. Code 3 yields the "already connected" text
            // with the flag false, and any other code appears as a number. The returned text is
            // reused in the clientless error message.
            LastLoginFatalError = code == 1 || code == 2;
            string text = code == 1 ? "kullanıcı adı veya şifre hatalı"
                : code == 2 ? "hesap engelli"
                : code == 3 ? "hesap zaten bağlı"
                : "sunucu girişi reddetti (kod " + code + ")";
            Log("warn", "Giriş reddedildi: " + text + ".");
            return text;
        }

        private void Ended(Link link, bool eof)
        {
            // The slot that holds this link is cleared and its partner closed. Only the end of a
            // server-side link raises OnConnectionChanged.
            bool changed = false;
            Link other;
            lock (_sync)
            {
                other = link.Peer;
                if (link == _agLocal)
                {
                    // A broken connection, or the launched client gone with an error code, counts as a crash.
                    Process c = _client;
                    bool died = false;
                    // Any exception from the process query leaves died false. Example: the client
                    // closes its socket cleanly and the launched process has exited with code 0,
                    // so the EOF flag is set and the crash flag is not; a read error sets the
                    // crash flag whatever the process did.
                    try { died = c != null && c.HasExited && c.ExitCode != 0; } catch { }
                    _agLocal = null;
                    LastAgentCloseWasClientEof = eof && !died;
                    LastAgentCloseWasClientCrash = !eof || died;
                }
                else if (link == _gwLocal) _gwLocal = null;
                else if (link == _gwRemote)
                {
                    _gwRemote = null;
                    changed = true;
                }
                else if (link == _agRemote)
                {
                    _agRemote = null;
                    IsClientlessMode = false;
                    changed = true;
                    // When the server side ends first, the client's agent slot is cleared here
                    // with both close flags false. The client link's own Ended then matches no
                    // slot and sets neither flag.
                    if (other != null && other == _agLocal)
                    {
                        _agLocal = null;
                        LastAgentCloseWasClientEof = false;
                        LastAgentCloseWasClientCrash = false;
                    }
                }
            }
            // Closing the partner makes its pump's read return or throw, which leads to that
            // link's own Ended call.
            if (other != null) other.Close();
            if (!changed) return;
            Log("info", link.Agent ? "Agent sunucu bağlantısı kapandı." : "Gateway sunucu bağlantısı kapandı.");
            Changed();
        }

        private void Changed()
        {
            // The two connected states are read outside the lock, so a handler sees the state at
            // the moment of reading, which may already be newer than the change that raised the
            // event.
            var h = OnConnectionChanged;
            if (h == null) return;
            try { h(IsGatewayConnected, IsAgentConnected); }
            catch (Exception ex) { Log("warn", "Bağlantı olayı işlenemedi: " + ex.Message); }
        }

        private bool PassClientHook(SilkroadPacket p)
        {
            var h = OnClientPacket;
            // With no hook every packet passes. An exception in the hook is logged and the packet
            // still passes.
            if (h == null) return true;
            try { return h(Copy(p)); }
            catch (Exception ex)
            {
                Log("warn", "İstemci paketi işlenemedi (0x" + p.Opcode.ToString("X4") + "): " + ex.Message);
                return true;
            }
        }

        /// <summary>Sends a packet the relay makes in the client's place; the client hook sees it as well.</summary>
        private void SendAsClient(SilkroadPacket p)
        {
            // Packets the relay makes go through the same client hook, so hooks that track client
            // requests also see them.
            if (PassClientHook(p)) SendToAgentServer(p);
        }

        /// <summary>Safe from any thread; without an agent session the packet is dropped.</summary>
        public void SendToAgentServer(SilkroadPacket p)
        {
            // The slot is read once without the lock. Link.Send serializes this with the forwarded
            // client packets, so bytes from different threads never interleave.
            Link l = _agRemote;
            if (l == null || p == null) return;
            try { l.Send(p); }
            catch (Exception ex) { Log("warn", "Paket sunucuya gönderilemedi (0x" + p.Opcode.ToString("X4") + "): " + ex.Message); }
        }

        public bool ConnectClientlessDirectly(string user, string pass, out string err)
        {
            err = null;
            // Any agent server link, from a client or clientless, blocks a second session.
            if (IsAgentConnected)
            {
                err = "Zaten açık bir oturum var.";
                return false;
            }
            // Steps run in order: gateway handshake, shard list, login, agent connect, identity,
            // authentication with the token, then pumping and the character list request.
            lock (_sync)
            {
                LastLoginFatalError = false;
                SuppressNextReconnect = false;
                LastAgentCloseWasClientEof = false;
                LastAgentCloseWasClientCrash = false;
                WasClientlessSession = true;
            }
            Link gw = null, ag = null;
            bool ok = false;
            try
            {
                gw = OpenGateway();
                // The gateway link is published during the login so IsGatewayConnected reports it
                // and listeners are told.
                lock (_sync) _gwRemote = gw;
                Changed();
                var shards = RequestShards(gw);
                lock (_sync) _shards = shards;
                // With PreferredShardId 0 the first online shard wins; otherwise the id must
                // match, online or not. For [id 3 offline, id 5 online] and preference 0, shard 5
                // is chosen; with preference 3, shard 3 is chosen.
                ShardServerInfo shard = shards.Find(x => PreferredShardId != 0 ? x.ShardId == PreferredShardId : x.IsOnline);
                if (shard == null)
                {
                    err = PreferredShardId != 0 ? "Seçili sunucu (#" + PreferredShardId + ") listede yok." : "Açık sunucu yok.";
                    // Returning from inside try still runs finally, which closes the gateway link.
                    return false;
                }
                var login = new SilkroadPacket(OpLogin, true, false);
                login.WriteByte(ClientLocale);
                login.WriteAscii(user);
                login.WriteAscii(pass);
                login.WriteUShort(shard.ShardId);
                gw.Send(login);
                var reply = Expect(gw, OpLoginReply);
                if (reply.ReadByte() != 1)
                {
                    err = "Giriş reddedildi: " + NoteLoginError(reply.ReadByte());
                    return false;
                }
                uint token = reply.ReadUInt();
                string host = reply.ReadAscii();
                int port = reply.ReadUShort();
                // Ended clears _gwRemote and raises the change event; finally then finds the link
                // closed and skips it.
                gw.Close();
                Ended(gw, true);

                // The agent link goes straight to the server with no local partner, so FromServer
                // takes its clientless branch for this session.
                ag = Connect(host, port, true);
                Identify(ag);
                var auth = new SilkroadPacket(OpAgentAuth, true, false);
                auth.WriteUInt(token);
                auth.WriteAscii(user);
                auth.WriteAscii(pass);
                auth.WriteByte(ClientLocale);
                ag.Send(auth);
                var authReply = Expect(ag, OpAgentAuthReply);
                if (authReply.ReadByte() != 1)
                {
                    err = "Agent kimlik doğrulaması reddedildi (kod " + authReply.ReadByte() + ").";
                    return false;
                }
                // The link is published only after authentication succeeds; on any earlier failure
                // finally closes it, and the slots never held it.
                lock (_sync)
                {
                    _agRemote = ag;
                    IsClientlessMode = true;
                }
                ok = true;
                Log("green", "Clientless giriş başarılı: " + shard.Name + " (" + host + ":" + port + ").");
                Changed();
                // The pump captures this local rather than ag, so the thread gets the link
                // whatever ag holds later.
                Link session = ag;
                Spawn(() => Pump(session));
                var list = new SilkroadPacket(OpCharList);
                list.WriteByte(2);
                // Sent through SendAsClient so the client hook sees the request as if the client
                // had sent it.
                SendAsClient(list);
                return true;
            }
            catch (Exception ex)
            {
                err = "Clientless bağlantı hatası: " + ex.Message;
                return false;
            }
            finally
            {
                // The gateway link is closed on every path if it is still open; the agent link is
                // closed only when the login did not finish.
                if (gw != null && !gw.IsClosed)
                {
                    gw.Close();
                    Ended(gw, true);
                }
                if (ag != null && !ok) ag.Close();
            }
        }

        /// <summary>
        /// With a clientless session the session is ended (no reconnect follows) and the client is
        /// launched; it logs in again through the relay. Otherwise the client is just launched.
        /// </summary>
        public bool GoClient(string clientDir, out string err)
        {
            // The session is ended only if the executable is there, so a missing client leaves the
            // clientless session running and LaunchClient reports the error.
            if (IsClientlessMode && File.Exists(Path.Combine(clientDir ?? "", "sro_client.exe")))
            {
                SuppressNextReconnect = true;
                DisconnectSession();
                Log("info", "Clientless oturum kapatıldı, istemci ile yeniden giriş yapılacak.");
            }
            return LaunchClient(clientDir, out err);
        }

        /// <summary>Drops the client and its process while the server session stays with the relay.</summary>
        public void GoClientless()
        {
            Link local;
            lock (_sync)
            {
                // Without an agent server session there is nothing to take over, and even the
                // client process is left running.
                if (_agRemote == null) return;
                // The client slot and the server link's Peer are cleared under the lock. From then
                // on, server packets take the clientless branch, and the client link's Ended
                // matches no slot, so it does not close the server side.
                local = _agLocal;
                _agLocal = null;
                _agRemote.Peer = null;
                IsClientlessMode = true;
                WasClientlessSession = true;
            }
            if (local != null)
            {
                local.Peer = null;
                local.Close();
            }
            // The client process is ended after its link, so the close counts as nothing but a
            // detached link.
            KillOwnClient();
            Log("gold", "Clientless moda geçildi; sunucu oturumu proxy'de sürüyor.");
        }

        public bool QueryLiveShards(out string err)
        {
            err = null;
            Link gw = null;
            try
            {
                // Uses its own short gateway connection, not _gwRemote, and raises no connection
                // events; the link is closed in finally whatever happens.
                gw = OpenGateway();
                var list = RequestShards(gw);
                lock (_sync) _shards = list;
                return true;
            }
            catch (Exception ex)
            {
                err = "Sunucu listesi alınamadı: " + ex.Message;
                return false;
            }
            finally
            {
                if (gw != null) gw.Close();
            }
        }

        public List<ShardServerInfo> GetLiveShardsSnapshot()
        {
            // The list is copied, but the ShardServerInfo entries are shared with the cache.
            lock (_sync) return new List<ShardServerInfo>(_shards);
        }

        /// <summary>The ping is the TCP connect time to the gateway; 0 when it cannot be measured.</summary>
        public void MeasureServerPing()
        {
            // Only the TCP connect is timed, with no packet exchange.
            try
            {
                var sw = Stopwatch.StartNew();
                using (var s = new Socket(SocketType.Stream, ProtocolType.Tcp))
                {
                    Task t = s.ConnectAsync(TargetHost, TargetGatewayPort);
                    // A connect within 3 s gives at least 1 ms, so 0 only ever means failure; an
                    // instant connect reads as 1. A connect that fails makes Wait throw, and a
                    // missing host makes the call throw, which lands in the catch.
                    LastPingMs = t.Wait(3000) ? Math.Max(1, (int)sw.ElapsedMilliseconds) : 0;
                }
            }
            catch { LastPingMs = 0; }
        }

        public bool LaunchClient(string clientDir, out string err)
        {
            err = null;
            // Path.Combine gets an empty string for a null directory, and the IsNullOrEmpty test
            // then rejects it.
            string exe = Path.Combine(clientDir ?? "", "sro_client.exe");
            if (string.IsNullOrEmpty(clientDir) || !File.Exists(exe))
            {
                err = "sro_client.exe bulunamadı: " + exe;
                return false;
            }
            // The compatibility step runs before the launch attempt, even when the start then
            // fails.
            ClientWindowHelper.EnsureClientDpiAndFullscreenCompat(exe);
            try
            {
                // The working directory is the client folder and the arguments are passed
                // unchanged.
                var p = Process.Start(new ProcessStartInfo { FileName = exe, Arguments = "0 /22 0 1", WorkingDirectory = clientDir, UseShellExecute = false });
                if (p == null)
                {
                    err = "İstemci başlatılamadı.";
                    return false;
                }
                _client = p;
                LaunchedClientPid = p.Id;
                Log("info", "sro_client.exe başlatıldı (PID " + p.Id + ").");
                return true;
            }
            catch (Exception ex)
            {
                err = "İstemci başlatılamadı: " + ex.Message;
                return false;
            }
        }

        /// <summary>Ends only the client process this relay launched.</summary>
        public void KillOwnClient()
        {
            // The field is cleared first, so a second call finds null and returns at once.
            Process p = _client;
            _client = null;
            if (p == null) return;
            try
            {
                // Errors from HasExited, Kill or the wait are ignored, and the process object is
                // disposed and the PID reset either way.
                if (!p.HasExited)
                {
                    p.Kill();
                    p.WaitForExit(3000);
                    Log("info", "Başlatılan istemci kapatıldı (PID " + p.Id + ").");
                }
            }
            catch { }
            p.Dispose();
            LaunchedClientPid = 0;
        }

        /// <summary>Closes the client and server connections of the current session.</summary>
        public void DisconnectSession()
        {
            Link[] links;
            // Server links first: their end clears the client link, so no client close flag is set.
            lock (_sync) links = new[] { _gwRemote, _agRemote, _gwLocal, _agLocal };
            foreach (var l in links)
            {
                if (l == null) continue;
                l.Close();
                Ended(l, true);
            }
        }

        public void Dispose()
        {
            // Set before the listeners stop, so an accept loop that wakes up does not wait for
            // another connection.
            _disposed = true;
            _keepAlive.Dispose();
            if (_gwListener != null) _gwListener.Stop();
            if (_agListener != null) _agListener.Stop();
            DisconnectSession();
        }

        private Link OpenGateway()
        {
            // Both the host and a positive port are needed before any socket is opened.
            if (string.IsNullOrWhiteSpace(TargetHost) || TargetGatewayPort <= 0)
                throw new InvalidOperationException("sunucu adresi ayarlı değil");
            // The handshake is identity, then a version packet with locale, module name and
            // version, whose reply must start with 1. On any failure the socket is closed before
            // the exception goes on; on success the caller owns the open link.
            var gw = Connect(TargetHost, TargetGatewayPort, false);
            try
            {
                Identify(gw);
                var ver = new SilkroadPacket(OpVersion);
                ver.WriteByte(ClientLocale);
                ver.WriteAscii(ModuleName);
                ver.WriteUInt(ClientVersion);
                gw.Send(ver);
                var r = Expect(gw, OpVersionReply);
                if (r.ReadByte() != 1) throw new InvalidOperationException("sunucu istemci sürümünü (" + ClientVersion + ") reddetti");
                return gw;
            }
            catch
            {
                gw.Close();
                throw;
            }
        }

        private static void Identify(Link l)
        {
            // The exchange is done once the server's own identity packet arrives; Expect discards
            // anything that comes before it.
            var id = new SilkroadPacket(OpIdentity);
            id.WriteAscii(ModuleName);
            id.WriteByte(0);
            l.Send(id);
            Expect(l, OpIdentity);
        }

        private static List<ShardServerInfo> RequestShards(Link gw)
        {
            // One request and one reply on a link that has finished OpenGateway's handshake.
            gw.Send(new SilkroadPacket(OpShardList));
            return ParseShards(Expect(gw, OpShardListReply));
        }

        /// <summary>0xA101: farms (1, id, name) until 0, then shards (1, id, name, online, capacity, status, farm) until 0.</summary>
        private static List<ShardServerInfo> ParseShards(SilkroadPacket p)
        {
            var list = new List<ShardServerInfo>();
            // Farm entries are skipped entirely. The status byte sets IsOnline only when it is 1,
            // and the trailing farm byte is discarded. Example: 1, farm, 0, 1, shard fields, 1,
            // shard fields, 0 gives two shards.
            while (p.ReadByte() == 1)
            {
                p.ReadByte();
                p.ReadAscii();
            }
            while (p.ReadByte() == 1)
            {
                var s = new ShardServerInfo { ShardId = p.ReadUShort(), Name = p.ReadAscii(), OnlineCount = p.ReadUShort(), Capacity = p.ReadUShort(), IsOnline = p.ReadByte() == 1 };
                p.ReadByte();
                list.Add(s);
            }
            return list;
        }

        /// <summary>Reads until a packet with the opcode comes, within the reply timeout.</summary>
        private static SilkroadPacket Expect(Link l, ushort opcode)
        {
            // Unmatched packets are discarded, and each read gets only the time still left. After
            // 7 s of other packets, the next read waits at most 3 s, and a socket read timeout
            // surfaces as its own exception.
            var sw = Stopwatch.StartNew();
            while (true)
            {
                int left = ReplyTimeoutMs - (int)sw.ElapsedMilliseconds;
                if (left <= 0) throw new TimeoutException("0x" + opcode.ToString("X4") + " yanıtı gelmedi");
                SilkroadPacket p = l.Read(left);
                if (p == null) throw new IOException("sunucu bağlantıyı kapattı");
                if (p.Opcode == opcode) return p;
            }
        }

        private static Link Connect(string host, int port, bool agent)
        {
            // The connect gets five seconds. On timeout or failure the socket is closed, and a
            // wrapped task error is unwrapped so callers see the socket's own exception and
            // message.
            var s = new Socket(SocketType.Stream, ProtocolType.Tcp);
            try
            {
                if (!s.ConnectAsync(host, port).Wait(5000)) throw new TimeoutException(host + ":" + port + " zaman aşımı");
            }
            catch (Exception ex)
            {
                s.Close();
                if (ex is AggregateException) throw ex.InnerException;
                throw;
            }
            return new Link(s, false, agent);
        }

        private static SilkroadPacket Copy(SilkroadPacket p)
        {
            // The new packet is built from p's bytes and flags, so reading it does not move p's
            // read position.
            return new SilkroadPacket(p.Opcode, p.GetBytes(), p.Encrypted, p.Massive);
        }

        private static void Spawn(ThreadStart work)
        {
            // Background threads do not keep the process alive after the main thread ends.
            new Thread(work) { IsBackground = true }.Start();
        }

        private void Log(string level, string text)
        {
            var h = OnLog;
            // A throwing log handler is ignored, so logging cannot break a pump or a login.
            if (h != null) try { h(level, text); } catch { }
        }

        /// <summary>One socket with its packet security; Send may be called from any thread.</summary>
        private sealed class Link
        {
            private readonly Socket _sock;
            private readonly PacketSecurity _sec;
            private readonly byte[] _buf = new byte[8192];
            /// <summary>
            /// An int so that Interlocked can make Close run once.
            /// </summary>
            private int _closed;

            /// <summary>
            /// Local marks the client-facing link, and its security takes the server role.
            /// </summary>
            public readonly bool Local, Agent;
            /// <summary>The other side's link packets are handed to; null for a clientless session.</summary>
            public volatile Link Peer;

            public bool IsClosed { get { return _closed != 0; } }

            public Link(Socket sock, bool local, bool agent)
            {
                _sock = sock;
                _sock.NoDelay = true;
                Local = local;
                Agent = agent;
                _sec = new PacketSecurity(local);
                lock (this) Flush();
            }

            /// <summary>
            /// Encoding and writing happen under one lock, so packets from the pump, the timer and
            /// the engine go out whole and in the order they were encoded.
            /// </summary>
            public void Send(SilkroadPacket p)
            {
                lock (this)
                {
                    _sec.Send(p);
                    Flush();
                }
            }

            private void Flush()
            {
                byte[] bytes = _sec.TakeOutgoing();
                if (bytes.Length > 0) _sock.Send(bytes);
            }

            /// <summary>The next packet, or null when the other side closed; timeoutMs 0 waits without limit.</summary>
            public SilkroadPacket Read(int timeoutMs)
            {
                // A timeout of 0 means no limit on the socket. When a set timeout runs out,
                // Receive throws instead of returning null.
                _sock.ReceiveTimeout = timeoutMs;
                while (true)
                {
                    SilkroadPacket p;
                    // One Receive can hold several packets, so decoded ones are handed out before
                    // the socket is read again.
                    lock (this) p = _sec.TakeIncoming();
                    if (p != null) return p;
                    int n = _sock.Receive(_buf);
                    if (n == 0) return null;
                    lock (this)
                    {
                        // Feeding can leave handshake or reply bytes in the security, which are
                        // sent at once.
                        _sec.Feed(_buf, 0, n);
                        Flush();
                    }
                }
            }

            public void Close()
            {
                // Only the first call shuts down and closes the socket. A Receive blocked on
                // another thread then fails, and its Pump sees IsClosed and logs nothing.
                if (Interlocked.Exchange(ref _closed, 1) != 0) return;
                try { _sock.Shutdown(SocketShutdown.Both); } catch { }
                _sock.Close();
            }
        }
    }
}
