/*
 * Keeps the engine's settings undoable, saves them to profile files after a short delay, and
 * handles reconnecting, town rebirth, lobby character entry and the live status line. Undo works
 * from a stable INI snapshot: the first edit of a burst pushes that snapshot onto a stack capped
 * at 30, and TickUndoCommit later takes a new stable snapshot once 700 ms pass without edits.
 * Auto-save is debounced by RequestAutoSave, and FlushAutoSaveNow writes only when the serialized
 * settings differ from the last write. Before serializing, SyncEnginesToConfig is always called so
 * that live controller values reach Config, and after loading a snapshot SyncConfigToEngines
 * pushes them back.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace TorleTia.Core
{
    public sealed partial class BotEngine : IDisposable
    {
        // Modüller
        public readonly GameDatabase     Db;
        public readonly ProxyEngine      Proxy;
        public readonly TownLoopController  TownLoop;
        public readonly PartyAndPetController PartyPet;
        public readonly AntiStuckController   AntiStuck;
        public readonly HorseAndMountController Horse;
        public readonly PickPetBagController   PickPet;
        public readonly AutoStatAndPartyMatchController StatParty;
        public readonly AlchemyController        Alchemy;
        public readonly ConditionEngine          Conditions;
        public readonly ItemFilterEngine         ItemFilter;
        public readonly ChatAndCommandController Chat;
        public readonly QuestTracker             Quests;
        public readonly AutoSkillUpController    SkillUp;
        public readonly TorleTiaEngineHub       Mellezo;

        private int _navPreviewSeq;

        /// <summary>
        /// Volatile because it is set here when a character is picked by hand and may be read from
        /// another thread.
        /// </summary>
        private volatile bool _manualCharJoinSent;

        private bool _autoStartConsumedThisSession;
        private bool _hadAgentSession;

        /// <summary>
        /// When true, FlushAutoSaveNow also writes to the active named profile, and the
        /// per-character profile branch is skipped.
        /// </summary>
        private bool _usingExplicitNamedProfile;

        /// <summary>
        /// Cleared by CancelPendingReconnect together with the pending reconnect time.
        /// </summary>
        private bool _wantAutoReconnect;
        /// <summary>
        /// One of the four flags TriggerImmediateReconnect checks to choose a clientless reconnect
        /// over relaunching the client.
        /// </summary>
        private bool _reconnectAsClientless;

        public NavMeshPathfinder NavMesh { get; private set; }

        // === DURUM ===
        public volatile bool BotRunning   = false;
        public volatile bool RecordingRoute;
        private readonly Thread _loopThread;

        public ushort LastCombatError { get; private set; }
        public ushort LastStatError   { get; private set; }
        public ushort LastMasteryError { get; private set; }
        public ushort LastSkillLearnError { get; private set; }

        private volatile bool _disposed;

        private System.IO.MemoryStream _charDataStream  = new System.IO.MemoryStream();
        private System.IO.MemoryStream _groupSpawnStream = new System.IO.MemoryStream();
        private byte   _groupSpawnType;
        private ushort _groupSpawnCount;

        private int  _patrolSectorIndex;
        private float _patrolTargetX, _patrolTargetY;
        private bool  _hasPatrolTarget;
        private bool  _pendingTownAfterRebirth;
        private bool  _rebirthSent;
        private byte   _lastTrackedUseKind;
        private string _pendingBerserkReason;
        private bool   _lastLockNotice;

        private uint   _pendingSwapBuffSkillId;
        private int    _swapStage;
        private bool   _swapEquipConfirmed;
        private bool   _swapNeedsShield;
        private bool   _swapNeedsRestoreWeapon;
        private byte   _swappedOutWeaponSlot;
        private ushort _swapRejectedErr;

        private uint _myOwnerJid;
        private uint _lastPickCmdDropUid;
        private uint _lastPetCmdDropUid;

        private uint _activeCastActionId;
        private uint _pendingSkillCastId;
        private uint _pendingTargetUid;
        private uint _lastSentSkillId;

        private int _attackSkillCursor;

        private bool _isMoving;
        private float _moveStartX, _moveStartY;
        private float _moveDestX, _moveDestY;
        private double _moveDurationSec;

        // === Otomatik kayıt ===
        private volatile bool _autoSaveDirty;
        /// <summary>
        /// Only a non-blank description replaces it, so the latest named setting wins, and
        /// FlushAutoSaveNow reads it and clears it.
        /// </summary>
        private string        _pendingAutoSaveLabel;   // son değişikliğin hangi ayara ait olduğu

        /// <summary>Diske en son yazılan ayar içeriği; aynıysa tekrar yazılmaz.</summary>
        private string _lastSavedIniSnapshot;

        public event System.Action OnLobbyCharsUpdated;
        /// <summary>
        /// Stays DateTime.MinValue until a flush finds content that differs from the last write; a
        /// flush that is skipped because nothing changed leaves it as it was.
        /// </summary>
        public DateTime LastAutoSavedAt { get; private set; } = DateTime.MinValue;

        // === Undo (Geri Al) — son ayar değişikliklerini geri alma yığını (en fazla 30) ===

        /// <summary>Bir düzenleme jesti sürüyor mu.</summary>
        private bool _undoGestureActive;

        public bool CanUndo
        {
            // Read under _undoLock so the count matches the pushes, trims and pops done under the
            // same lock.
            get { lock (_undoLock) { return _undoStack.Count > 0; } }
        }

        public int UndoCount
        {
            get { lock (_undoLock) { return _undoStack.Count; } }
        }

        /// <summary>Güncel ayarları başlangıç snapshot'ı olarak alır.</summary>
        public void CaptureUndoBaseline()
        {
            lock (_undoLock)
            {
                // Engines are synced first so the baseline holds live controller values and not
                // stale Config fields.
                SyncEnginesToConfig();
                _undoStableSnapshot = Config.SerializeToIniString();
                // Clearing the gesture means the next edit pushes this baseline as its own undo
                // step.
                _undoGestureActive  = false;
            }
        }

        /// <summary>Kullanıcı bir ayarı değiştirdiğinde çağrılır; 700 ms içindeki
        /// düzenlemeler tek bir geri alma adımında toplanır.</summary>
        public void RecordUndoEditGesture()
        {
            lock (_undoLock)
            {
                // With no baseline yet, this call only records one and pushes nothing, so that
                // edit cannot be undone.
                if (string.IsNullOrEmpty(_undoStableSnapshot))
                {
                    _undoStableSnapshot = Config.SerializeToIniString();
                    return;
                }
                if (_undoGestureActive)
                {
                    // An edit inside an open gesture only moves the window to 700 ms from now, so
                    // a steady drag of a slider stays one undo step.
                    _undoGestureEndAt = DateTime.UtcNow.AddMilliseconds(700);
                    return;
                }

                // The pushed snapshot is the state from before the gesture, which is what undo
                // restores.
                _undoStack.Push(_undoStableSnapshot);
                while (_undoStack.Count > 30)
                {
                    // Stack enumeration runs from newest to oldest, so Take(30) keeps the newest
                    // 30, and Reverse re-pushes them oldest first to keep their order. With 31
                    // entries, the oldest is dropped and the loop runs once.
                    var kept = _undoStack.Take(30).Reverse().ToList();
                    _undoStack.Clear();
                    foreach (var s in kept) _undoStack.Push(s);
                }
                _undoGestureActive = true;
                _undoGestureEndAt = DateTime.UtcNow.AddMilliseconds(700);
            }
        }

        /// <summary>Jest penceresi dolunca güncel ayarları kararlı snapshot olarak alır.</summary>
        public void TickUndoCommit()
        {
            lock (_undoLock)
            {
                // Commits only when TickUndoCommit is called after the window ends, so it must be
                // called on a regular basis; until then, later edits join the same step.
                if (_undoGestureActive && DateTime.UtcNow >= _undoGestureEndAt)
                {
                    SyncEnginesToConfig();
                    _undoStableSnapshot = Config.SerializeToIniString();
                    _undoGestureActive  = false;
                }
            }
        }

        /// <summary>Son ayar değişikliğini geri alır; yığın boşsa false döner.</summary>
        public bool UndoLastChange()
        {
            string snap;
            lock (_undoLock)
            {
                if (_undoStack.Count == 0) return false;
                snap = _undoStack.Pop();
                // The restored state becomes the new stable snapshot, so the next edit pushes it
                // and the undo can in turn be rolled back by a later undo.
                _undoStableSnapshot = snap;
                _undoGestureActive  = false;
            }
            if (snap == null) return false;

            // The order is load into Config, then push to the engines and the proxy auto-login,
            // then schedule a save so the restored settings are persisted.
            Config.LoadFromIniString(snap);
            SyncConfigToEngines();
            SyncAutoLoginToProxy();
            RequestAutoSave();
            AddLog("gold", "Son ayar değişikliği geri alındı (Undo).");
            NotifyUi();
            return true;
        }

        public int PendingReconnectRemainingSec
        {
            get
            {
                // DateTime.MinValue means no reconnect is scheduled.
                if (_pendingReconnectAt == DateTime.MinValue) return 0;
                // Rounded up so a partial second still shows: 2.3 s left gives 3, and a time
                // already past clamps to 0.
                int sec = (int)Math.Ceiling((_pendingReconnectAt - DateTime.Now).TotalSeconds);
                return sec <= 0 ? 0 : sec;
            }
        }

        public int DeathRebirthRemainingSec
        {
            get
            {
                // Returns zero whenever no automatic rebirth countdown applies, including after a
                // rebirth packet was already sent.
                if (!State.IsDead || !Config.AutoReturnAfterDeath || _rebirthSent || _diedAt == DateTime.MinValue)
                    return 0;
                int waitSec = Math.Max(0, Config.GetInt("Death_WaitResSec", 15));
                // The wait defaults to 15 s and a negative value is clamped to 0. Example: 15 s
                // wait, died 10.4 s ago, so ceil(4.6) = 5.
                int sec = (int)Math.Ceiling(waitSec - (DateTime.Now - _diedAt).TotalSeconds);
                return sec <= 0 ? 0 : sec;
            }
        }

        public void CancelPendingReconnect()
        {
            _pendingReconnectAt = DateTime.MinValue;
            _wantAutoReconnect  = false;
            AddLog("info", "Otomatik yeniden bağlanma iptal edildi.");
            NotifyUi();
        }

        public void RequestAutoSave() => RequestAutoSave(null);

        /// <summary>Son değişiklikten 600 ms sonra kaydedilmek üzere otomatik kayıt ister.
        /// <paramref name="settingDescription"/>: log'a yazılacak insan dostu ayar adı.</summary>
        public void RequestAutoSave(string settingDescription)
        {
            lock (_autoSaveLock)
            {
                _autoSaveDirty = true;
                // Each call moves the due time to 600 ms after the latest request, so a burst of
                // changes ends up with one due time after the last change.
                _autoSaveDueAt = DateTime.UtcNow.AddMilliseconds(600);
                if (!string.IsNullOrWhiteSpace(settingDescription))
                    _pendingAutoSaveLabel = settingDescription.Trim();
            }
        }

        public void FlushAutoSaveNow()
        {
            string label;
            lock (_autoSaveLock)
            {
                // The flag and label are taken and cleared under the lock before the slow disk
                // work, so a request that arrives during the write marks the settings dirty again.
                _autoSaveDirty = false;
                _autoSaveDueAt = DateTime.MinValue;
                label = _pendingAutoSaveLabel;
                _pendingAutoSaveLabel = null;
            }

            try
            {
                SyncEnginesToConfig();
                string currentSnap = Config.SerializeToIniString();
                // The comparison is ordinal, and the first flush always writes because no snapshot
                // exists yet; unchanged content skips both the disk write and the log.
                if (_lastSavedIniSnapshot != null && string.Equals(currentSnap, _lastSavedIniSnapshot, StringComparison.Ordinal))
                    return; // içerik aynı — disk yazmaya gerek yok

                _lastSavedIniSnapshot = currentSnap;
                // The default profile is written whenever its path is set, and one of the branches
                // below may also write a second file.
                if (!string.IsNullOrWhiteSpace(DefaultProfilePath))
                    Config.Save(DefaultProfilePath);

                if (_usingExplicitNamedProfile)
                {
                    // The explicit named profile is also written to GetActiveProfilePath, and the
                    // log names that file.
                    string profilePath = GetActiveProfilePath();
                    if (!string.IsNullOrWhiteSpace(profilePath))
                        Config.Save(profilePath);
                    if (!string.IsNullOrWhiteSpace(label))
                        AddLog("green", label + " ayarı kaydedildi: " + Path.GetFileName(profilePath));
                }
                else if (State.InGame && !string.IsNullOrWhiteSpace(State.CharName) && State.CharName != "Bağlantı Bekleniyor")
                {
                    // In game with a real name (not the "Bağlantı Bekleniyor" placeholder), saving
                    // the character profile is handed to SaveActiveCharacterProfile with the
                    // label.
                    SaveActiveCharacterProfile(label);
                }
                else if (!string.IsNullOrWhiteSpace(label) && !string.IsNullOrWhiteSpace(DefaultProfilePath))
                {
                    // Otherwise only the default profile was written, and it is logged when a
                    // label exists.
                    AddLog("green", label + " ayarı kaydedildi: " + Path.GetFileName(DefaultProfilePath));
                }

                LastAutoSavedAt = DateTime.Now;
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so a failed write never reaches the caller;
                // the snapshot is dropped so the next flush writes again.
                _lastSavedIniSnapshot = null;
                AddLog("warn", "Otomatik kayıt hatası: " + ex.Message);
            }
        }

        private int _lastSeenPartyCount;

        public void TriggerImmediateReconnect(string clientDir)
        {
            // The scheduled reconnect is cleared first so it does not also fire after this manual
            // one.
            _pendingReconnectAt = DateTime.MinValue; // zorla

            // Any one of these sources is enough to reconnect without a client.
            bool wantCless = Proxy.IsClientlessMode || _reconnectAsClientless || Proxy.WasClientlessSession || Config.GetBool("StartClientlessMode", false);
            // Clientless needs both a user name and a password; without them the code goes on to
            // relaunch the client.
            if (wantCless && !string.IsNullOrWhiteSpace(Config.AutoLoginUser) && !string.IsNullOrEmpty(Config.AutoLoginPass))
            {
                string err;
                if (Proxy.ConnectClientlessDirectly(Config.AutoLoginUser, Config.AutoLoginPass, out err))
                {
                    AddLog("gold", "Clientless yeniden bağlanma hemen başlatıldı.");
                }
                else
                {
                    AddLog("warn", "Clientless bağlanma hatası: " + (err ?? "bilinmeyen hata"));
                }
                // Returns on both success and failure, so a failed clientless attempt never falls
                // back to launching the client.
                return;
            }

            // A non-empty argument overrides ClientDir; if both are empty, nothing is launched.
            string d = !string.IsNullOrEmpty(clientDir) ? clientDir : ClientDir;
            if (!string.IsNullOrEmpty(d))
            {
                // The bot's own client is closed before the new one starts, so two clients are not
                // left running.
                Proxy.KillOwnClient();
                string launchErr;
                if (Proxy.LaunchClient(d, out launchErr))
                    AddLog("gold", "Sunucuya hemen yeniden bağlanılıyor → sro_client.exe açıldı.");
                else
                    AddLog("warn", "İstemci açılamadı: " + (launchErr ?? ""));
            }
        }

        // =======================================================
        //   ANLIK YENİDEN DOĞUŞ
        // =======================================================
        public void SendImmediateRebirthNow()
        {
            // Does nothing unless the character is in game and the agent connection is up.
            if (!State.InGame || !Proxy.IsAgentConnected) return;
            var rb = new SilkroadPacket(0x3053, false, false);
            rb.WriteByte(1);
            Proxy.SendToAgentServer(rb);
            // Setting _rebirthSent makes DeathRebirthRemainingSec report 0 from now on.
            _rebirthSent         = true;
            _lastRebirthSentAt   = DateTime.Now;
            // A town trip after rebirth is queued only if the bot was running when this was sent.
            _pendingTownAfterRebirth = BotRunning;
            AddLog("gold", "Şehirde hemen yeniden doğuluyor (0x3053)...");
            NotifyUi();
        }

        /// <summary>Oturum için şehre dönüş zamanlayıcılarını sıfırlar.</summary>
        private void ResetSessionReturnTimers()
        {
            // The same timestamp is shared by both timers so they restart together.
            var now = DateTime.Now;
            _lastTimedReturnAt = now; _lastExpGainedAt   = now;
            Mellezo.ResetReturnTimers();
        }

        // ====================================================================
        // CANLI DURUM ETİKETİ
        // ====================================================================
        public string GetLiveActionLabel()
        {
            // The checks run in a fixed order from connection to lobby, death, town loop and then
            // combat, and the first match wins, so a dead character inside the town loop still
            // shows as dead.
            if (!Proxy.IsAgentConnected && !Proxy.IsClientlessMode && !State.InGame)
                return "Oyun penceresi veya Clientless bekleniyor";
            if (!State.InGame)
                return "Sunucuya Bağlı · Karakter seçimi bekleniyor";
            if (State.IsDead)
                return (State.AreaLabel ?? "Bölge") + " — Karakter öldü, yeniden doğuş bekleniyor";
            if (TownLoop.IsActive)
                return (State.AreaLabel ?? "Şehir") + " — " + (TownLoop.StatusLabel ?? "Şehir döngüsü");
            if (BotRunning)
            {
                // "Yok" is treated the same as an empty target name.
                string tgt = !string.IsNullOrEmpty(State.CurrentTargetName) && State.CurrentTargetName != "Yok"
                             ? State.CurrentTargetName + " saldırılıyor" : "Hedef aranıyor...";
                return (State.AreaLabel ?? "Kasılma Alanı") + " — " + tgt;
            }
            return (State.AreaLabel ?? "Donwhang") + " · Beklemede";
        }

        /// <summary>
        /// Lobideki listeden seçilen karakterle oyuna girer (0x7001).
        /// </summary>
        public bool SelectLobbyCharacter(string charName)
        {
            // Refuses a blank name, a missing agent connection, or a character already in game.
            if (string.IsNullOrWhiteSpace(charName) || !Proxy.IsAgentConnected
                || State.InGame) return false;
            string target = charName.Trim();
            // The flag is set before the packet is sent, so it is already visible when the server
            // replies.
            _manualCharJoinSent = true;
            var answer = new SilkroadPacket(0x7001, false, false);
            answer.WriteAscii(target);
            lock (StateLock)
            {
                // The name is written under StateLock so readers of State see it together with the
                // rest of the state.
                State.CharName = target;
            }
            Proxy.SendToAgentServer(answer);
            AddLog("gold", "Karakter seçildi: " + target + " → Oyuna giriliyor...");
            return true;
        }

        // ============================================================
        // === Event'ler ===
        // ============================================================
        public event Action<string, string> OnActivityLog;
        public event Action OnStateUpdated;
        public event Action<string, string, bool> OnDesktopAlert;
        public event Action<string> OnCharacterProfileLoaded;
    }
}
