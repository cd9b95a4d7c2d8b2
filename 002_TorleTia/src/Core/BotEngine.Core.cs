/*
 * The engine's own state and wiring: settings, world state and their lock, profile paths, the
 * timestamps and backoff sets the other parts share, and the constructor that creates every
 * controller, hooks the relay's connection and packet events and starts the tick thread. It also
 * holds the region/world coordinate conversion, the own-position interpolation, the item record
 * reader shared by the inventory, storage and pet lists, the weapon and skill helpers, the skill
 * bar edits the UI makes, and the copying of engine payloads (item filter, condition rules,
 * training areas, custom town buys, server settings) to and from Config.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace TorleTia.Core
{
    public sealed partial class BotEngine : IDisposable
    {
        public readonly BotConfig Config = new BotConfig();
        public readonly BotWorldState State = new BotWorldState();
        public readonly object StateLock = new object();

        public string ProfilesDir { get; set; }
        public string DefaultProfilePath { get; set; }
        /// <summary>Profil dosyasının adı, uzantısıyla (örn. "default.ini").</summary>
        public string ActiveProfileName { get; set; }
        public string ClientDir { get; set; }

        /// <summary>Lobideki karakterler; StateLock altında okunur ve yazılır.</summary>
        public readonly List<CharListEntry> LiveLobbyChars = new List<CharListEntry>();

        private readonly object _undoLock = new object();
        private readonly object _autoSaveLock = new object();
        private readonly object _protTickLock = new object();
        private readonly Stack<string> _undoStack = new Stack<string>();
        private string _undoStableSnapshot;
        private string _lastDailyReturnDate;
        private readonly Queue<DateTime> _recentClientCrashes = new Queue<DateTime>();
        private readonly Dictionary<uint, DateTime> _dropPickBackoffUntil = new Dictionary<uint, DateTime>();
        private readonly Dictionary<uint, DateTime> _pendingBuffCastAt = new Dictionary<uint, DateTime>();
        private readonly HashSet<byte> _spotDismantleSkipSlots = new HashSet<byte>();
        private readonly HashSet<byte> _autoDropSkipSlots = new HashSet<byte>();
        private byte _spotDismantlePendingSlot = 255;
        private byte _lastAutoDropSlot = 255;

        // Every timestamp starts at DateTime.MinValue (the default), meaning "never".
        private DateTime _undoGestureEndAt, _autoSaveDueAt;
        private DateTime _pendingReconnectAt, _pendingAutoStartAt, _teleportGuardUntil, _diedAt, _lastRebirthSentAt, _resScrollBackoffUntil;
        private DateTime _pending3054LevelUpAt, _lastLevelUpHandledAt, _lastExpGainedAt, _lastTimedReturnAt, _lastBlockedStaleLogAt;
        private DateTime _nextPveActionAt, _lastAction, _castingUntil, _pendingCastSentAt, _lastSkillCastSentAt, _patrolTargetSetAt;
        private DateTime _berserkRetryAfter, _lastBerserkReqAt, _swapReadyAt;
        private DateTime _lastHpPot, _lastMpPot, _lastVigor, _lastPill, _lastPurificationPill, _lastUniversalPill, _lastSpeedDrug, _lastZerkPotAt;
        private DateTime _lastScrollCheck, _lastAnyBuffScrollAt, _lastScrollDmgAt, _lastScrollAbsAt, _lastScrollHpIncAt, _lastScrollMpIncAt, _lastTrackedUseAt;
        private DateTime _lastDevilCast, _devilExtendBackoffUntil, _devilSkillBackoffUntil, _lastSocketCastAt;
        private DateTime _lastPickCmdAt, _lastPetCmdAt, _petPickBackoffUntil, _lastAutoDropAt, _spotDismantleFullUntil, _spotDismantleNoRondoUntil;
        /// <summary>Start of the own move that _moveStart*/_moveDest*/_moveDurationSec describe.</summary>
        private DateTime _moveStartedAt;

        public BotEngine(GameDatabase db, ProxyEngine proxy)
        {
            Db = db;
            Proxy = proxy;
            TownLoop = new TownLoopController(this);
            PartyPet = new PartyAndPetController(this);
            AntiStuck = new AntiStuckController(this);
            Horse = new HorseAndMountController(this);
            PickPet = new PickPetBagController(this);
            StatParty = new AutoStatAndPartyMatchController(this);
            Alchemy = new AlchemyController(this);
            Conditions = new ConditionEngine(this);
            ItemFilter = new ItemFilterEngine(this);
            Chat = new ChatAndCommandController(this);
            Quests = new QuestTracker(this);
            SkillUp = new AutoSkillUpController(this);
            Mellezo = new TorleTiaEngineHub(this);

            Proxy.OnConnectionChanged += HandleConnectionChanged;
            Proxy.OnClientPacket = HandleClientPacket;
            Proxy.OnServerPacket += HandleServerPacket;
            Proxy.OnServerPacketToClient = PassServerPacketToClient;
            Proxy.OnLog += AddLog;

            _loopThread = new Thread(BotTickLoop) { IsBackground = true, Name = "TorleTia tick" };
            _loopThread.Start();
        }

        /// <summary>NavMesh verisini istemci klasöründen arka planda yüklemeye başlar.</summary>
        public void InitializeNavMesh(string clientDir)
        {
            if (string.IsNullOrWhiteSpace(clientDir)) return;
            try { NavMesh = new NavMeshPathfinder(clientDir); }
            catch (Exception ex) { AddLog("warn", "NavMesh başlatılamadı: " + ex.Message); }
        }

        /// <summary>
        /// Loads ProfilesDir/&lt;name&gt;.ini through LoadCharacterProfile and marks it as the
        /// explicitly chosen profile, so auto-saves keep writing to it. False when the file is
        /// missing.
        /// </summary>
        public bool LoadNamedProfile(string name)
        {
            string safe = SanitizeFileName(name);
            string baseDir = string.IsNullOrEmpty(ProfilesDir) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "profiles") : ProfilesDir;
            if (string.IsNullOrEmpty(safe) || !File.Exists(Path.Combine(baseDir, safe + ".ini")) || !LoadCharacterProfile(safe))
                return false;
            _usingExplicitNamedProfile = true;
            Config.ActiveProfileName = safe;
            return true;
        }

        // ── Koordinatlar ──────────────────────────────────────────────
        // A region is 192 m wide; local offsets are tenths of a metre. The low byte of the region
        // id is its X (135 at world 0), the high byte its Z (92 at world 0).

        public static void WorldToRegion(float wx, float wy, out ushort region, out short xOff, out short zOff)
        {
            int rx = (int)Math.Floor(wx / 192f) + 135;
            int rz = (int)Math.Floor(wy / 192f) + 92;
            region = (ushort)(((rz & 0xFF) << 8) | (rx & 0xFF));
            xOff = (short)Math.Round((wx - (rx - 135) * 192f) * 10f);
            zOff = (short)Math.Round((wy - (rz - 92) * 192f) * 10f);
        }

        public static float ToWorldX(ushort region, float localX) => ((region & 0xFF) - 135) * 192f + localX / 10f;
        public static float ToWorldY(ushort region, float localZ) => (((region >> 8) & 0xFF) - 92) * 192f + localZ / 10f;

        /// <summary>
        /// Moves State.WorldX/Y along the own move the movement parser recorded (_isMoving,
        /// _moveStart*, _moveDest*, _moveStartedAt, _moveDurationSec) and ends it at the target.
        /// </summary>
        private void UpdateInterpolatedPositionLocked(DateTime now)
        {
            if (!_isMoving) return;
            double t = _moveDurationSec > 0 ? (now - _moveStartedAt).TotalSeconds / _moveDurationSec : 1.0;
            if (t >= 1.0)
            {
                State.WorldX = _moveDestX;
                State.WorldY = _moveDestY;
                _isMoving = false;
                return;
            }
            if (t < 0) t = 0;
            State.WorldX = (float)(_moveStartX + (_moveDestX - _moveStartX) * t);
            State.WorldY = (float)(_moveStartY + (_moveDestY - _moveStartY) * t);
        }

        public bool IsMovingToward(float x, float y, double toleranceMeters)
        {
            lock (StateLock) return _isMoving && Dist(_moveDestX, _moveDestY, x, y) <= toleranceMeters;
        }

        // ── Kasılma alanı ─────────────────────────────────────────────

        public void SetTrainingAreaCoords(float worldX, float worldY)
        {
            lock (StateLock)
            {
                Config.AreaCenterX = worldX;
                Config.AreaCenterY = worldY;
                Config.AreaConfigured = true;
            }
            _hasPatrolTarget = false;
            RequestAutoSave("Kasılma Alanı");
            NotifyUi();
        }

        /// <summary>
        /// Makes the next enabled training area (after the active one, wrapping) active and applies
        /// its centre, radius and pick radius. A running bot walks there if it is far.
        /// </summary>
        public void SwitchToNextTrainingArea()
        {
            NamedTrainingArea next = null;
            lock (Mellezo.TrainingAreas)
            {
                int n = Mellezo.TrainingAreas.Count;
                for (int i = 1; i <= n && next == null; i++)
                {
                    int idx = ((Mellezo.ActiveTrainingAreaIndex + i) % n + n) % n;
                    if (Mellezo.TrainingAreas[idx].Enabled)
                    {
                        Mellezo.ActiveTrainingAreaIndex = idx;
                        next = Mellezo.TrainingAreas[idx];
                    }
                }
            }
            if (next == null)
            {
                AddLog("warn", "Sonraki kasılma alanı yok (etkin alan tanımlanmamış).");
                return;
            }
            Config.SetInt("Area_PickRadius", next.PickRadius);
            AddLog("gold", "Sonraki kasılma alanına geçiliyor: " + next.Name);
            if (BotRunning)
                GoToAndGrindCoords(next.CenterX, next.CenterY, next.Radius);
            else
            {
                lock (StateLock) Config.AreaRadiusMeters = Math.Max(20, Math.Min(120, next.Radius));
                SetTrainingAreaCoords(next.CenterX, next.CenterY);
            }
        }

        // ── Eşya kaydı ───────────────────────────────────────────────
        // One item record, as in the inventory of the character data, the storage list and the pet
        // bag (little-endian, like every packet):
        //   byte slot
        //   uint rentType: 0 for a normal item; 1 is followed by ushort, uint, uint; 2 by ushort,
        //        ushort, uint; 3 by ushort, ushort, uint, uint, uint (rental fields, skipped)
        //   uint refObjId
        //   then by the item's Type2:
        //   1 equipment: byte plus, ulong variance, uint durability,
        //       byte blueCount + blueCount × (uint optionId, uint value),
        //       byte socketCount + socketCount × (uint skillId, uint value)
        //   2 pet summon item (Type3 1): byte state; unless state is 1 (never summoned) then
        //       uint petRefObjId and an ascii pet name
        //   3 stackable: ushort quantity
        // Any other item carries nothing more, so the shortest record is 9 bytes.

        /// <summary>
        /// Reads one item record (see above). An id missing from Db.Items throws, because the rest
        /// of the record, and so of the list, cannot be located.
        /// </summary>
        public InventoryItem ReadInventoryItem(SilkroadPacket p)
        {
            var it = new InventoryItem { Slot = p.ReadByte() };
            uint rent = p.ReadUInt();
            if (rent == 1) { p.ReadUShort(); p.ReadUInt(); p.ReadUInt(); }
            else if (rent == 2) { p.ReadUShort(); p.ReadUShort(); p.ReadUInt(); }
            else if (rent == 3) { p.ReadUShort(); p.ReadUShort(); p.ReadUInt(); p.ReadUInt(); p.ReadUInt(); }
            it.RefObjId = p.ReadUInt();
            if (!Db.Items.TryGetValue(it.RefObjId, out it.Meta) || it.Meta == null)
                throw new InvalidDataException("Bilinmeyen eşya #" + it.RefObjId + " (slot " + it.Slot + ")");
            it.Quantity = 1;
            if (it.Meta.Type2 == 1)
            {
                it.Plus = p.ReadByte();
                p.ReadULong();
                it.Durability = p.ReadUInt();
                it.BlueCount = p.ReadByte();
                for (int i = 0; i < it.BlueCount; i++) { p.ReadUInt(); p.ReadUInt(); }
                byte sockets = p.ReadByte();
                for (int i = 0; i < sockets; i++) { it.SocketSkillIds.Add(p.ReadUInt()); p.ReadUInt(); }
            }
            else if (it.Meta.Type2 == 2 && it.Meta.Type3 == 1)
            {
                it.PetState = p.ReadByte();
                if (it.PetState != 1) { p.ReadUInt(); p.ReadAscii(); }
            }
            else if (it.Meta.Type2 == 3)
                it.Quantity = p.ReadUShort();
            return it;
        }

        // ── Silah ve skill yardımcıları ───────────────────────────────

        /// <summary>Mastery that the weapon's type serves; 0 for no or unknown weapon.</summary>
        private static int WeaponMasteryOf(InventoryItem w)
        {
            if (w == null || w.Meta == null || w.Meta.Type2 != 1 || w.Meta.Type3 != 6) return 0;
            switch (w.Meta.Type4)
            {
                case 2: case 3: return 257;          // kılıç, pala
                case 4: case 5: return 258;          // mızrak, glaive
                case 6: return 259;                  // yay
                case 7: case 8: case 9: return 513;  // Warrior
                case 11: return 514;                 // Wizard
                case 12: case 13: return 515;        // Rogue
                case 10: return 516;                 // Warlock
                case 14: return 517;                 // Bard
                case 15: return 518;                 // Cleric
                default: return 0;
            }
        }

        private int DetectEquippedWeaponMasteryLocked()
        {
            State.Inventory.TryGetValue(6, out var w);
            return WeaponMasteryOf(w);
        }

        private bool IsShieldEquippedLocked()
        {
            return State.Inventory.TryGetValue(7, out var s) && s != null && s.Meta != null && s.Meta.Type2 == 1 && s.Meta.Type3 == 4;
        }

        /// <summary>
        /// Skills of a weapon mastery (the three Chinese weapon lines and the European classes)
        /// need a weapon of that mastery; force and general skills fit any weapon.
        /// </summary>
        private bool IsSkillCompatibleWithWeaponLocked(SkillEntry s, int weaponMastery)
        {
            if (s == null) return true;
            bool weaponBound = (s.MasteryId >= 257 && s.MasteryId <= 259) || (s.MasteryId >= 513 && s.MasteryId <= 518);
            return !weaponBound || s.MasteryId == weaponMastery;
        }

        private bool IsSkillCompatibleWithSpecificWeapon(SkillEntry s, InventoryItem weapon)
        {
            return IsSkillCompatibleWithWeaponLocked(s, WeaponMasteryOf(weapon));
        }

        /// <summary>A timed, active buff that needs no shield unless one is worn.</summary>
        private static bool IsCleanAutoBuff(SkillEntry s, bool hasShield)
        {
            if (s == null || !s.IsActive || s.Role != SkillRole.Buff || s.DurationMs <= 0) return false;
            return hasShield || !IsShieldRequiredSkill(s);
        }

        /// <summary>The skill code without its rank suffix: "SKILL_CH_COLD_GANGGI_03" gives "SKILL_CH_COLD_GANGGI".</summary>
        private static string NormalizeSkillFamily(SkillEntry s)
        {
            string code = s == null ? "" : (s.Code ?? "");
            return code.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9').TrimEnd('_');
        }

        private MobPreference GetMobPreference(uint refObjId)
        {
            return Config.MobPreferences.TryGetValue(refObjId, out var pref) ? pref : MobPreference.Normal;
        }

        private void ResetWeaponSwapStateLocked()
        {
            _pendingSwapBuffSkillId = 0;
            _swapStage = 0;
            _swapEquipConfirmed = false;
            _swapNeedsShield = false;
            _swapNeedsRestoreWeapon = false;
            _swappedOutWeaponSlot = 0;
            _swapRejectedErr = 0;
            _swapReadyAt = DateTime.MinValue;
        }

        /// <summary>Envanterde iki slotu yer değiştirir (0x7034 tür 0, tüm yığın).</summary>
        private void SendSwapInventorySlots(byte fromSlot, byte toSlot)
        {
            var pkt = new SilkroadPacket(0x7034, false, false);
            pkt.WriteByte(0);
            pkt.WriteByte(fromSlot);
            pkt.WriteByte(toSlot);
            pkt.WriteUShort(0);
            Proxy.SendToAgentServer(pkt);
        }

        // ── Şehir döngüsünün istekleri ────────────────────────────────

        /// <summary>Minimap path preview of the automatic walk; _navPreviewSeq tells the map it changed.</summary>
        public List<Waypoint> ActiveAutoPath { get; private set; }
        public string ActiveAutoPathLabel { get; private set; }

        public void SetActiveAutoPath(List<Waypoint> path, string label)
        {
            lock (StateLock)
            {
                ActiveAutoPath = path == null ? null : new List<Waypoint>(path);
                ActiveAutoPathLabel = label;
                _navPreviewSeq++;
            }
            NotifyUi();
        }

        public int SortInventoriesNow()
        {
            int ops = PickPet.SortAndStackInventories();
            AddLog("info", ops > 0 ? "Çanta sıralanıyor: " + ops + " yığın birleştirme." : "Çantada birleştirilecek yığın yok.");
            return ops;
        }

        /// <summary>Seçili hazır yapıyı karakterin öğrendiği skillerle yeniden doldurur.</summary>
        public void AutoFillFromLearnedSkills() => ApplyPreset(Config.PresetId, true);

        // ── Arayüz ───────────────────────────────────────────────────

        public List<SkillEntry> GetLearnedActiveSkills()
        {
            lock (StateLock)
                return State.LearnedSkills.Where(id => Db.Skills.ContainsKey(id)).Select(id => Db.Skills[id])
                    .Where(s => s.IsActive).OrderBy(s => s.MasteryId).ThenBy(s => s.ReqMasteryLvl).ThenBy(s => s.Id).ToList();
        }

        /// <summary>
        /// Rates are per hour of the session, counted from at least one minute so the first
        /// seconds do not give huge figures. LevelEtaText is null while no EXP comes in.
        /// </summary>
        public SessionStatsSnapshot GetSessionStatsSnapshot()
        {
            lock (StateLock)
            {
                TimeSpan el = DateTime.Now - State.SessionStart;
                if (el < TimeSpan.Zero) el = TimeSpan.Zero;
                double h = Math.Max(el.TotalHours, 1.0 / 60.0);
                var s = new SessionStatsSnapshot
                {
                    Elapsed = el,
                    ElapsedHours = el.TotalHours,
                    ExpPerHour = State.SessionExp / h,
                    SpPerHour = State.SessionSp / h,
                    GoldPerHour = State.SessionGold / h,
                    KillsPerHour = State.Kills / h,
                    ExpPercent = State.ExpPercent
                };
                if (s.ExpPerHour > 0 && State.MaxExp > State.Exp)
                {
                    double etaH = (State.MaxExp - State.Exp) / s.ExpPerHour;
                    s.LevelEtaText = etaH >= 1000 ? "1000+ sa" : string.Format("{0} sa {1} dk", (int)etaH, (int)((etaH - (int)etaH) * 60));
                }
                return s;
            }
        }

        public void MoveAttackSkill(int index, int delta)
        {
            RecordUndoEditGesture();
            lock (StateLock)
            {
                int j = index + delta;
                var list = Config.AttackSkillIds;
                if (index < 0 || index >= list.Count || j < 0 || j >= list.Count) return;
                uint t = list[index]; list[index] = list[j]; list[j] = t;
            }
            RequestAutoSave("Saldırı Zinciri");
        }

        public void SetImbueSkill(uint skillId)
        {
            RecordUndoEditGesture();
            lock (StateLock) Config.ImbueSkillId = skillId;
            RequestAutoSave("Imbue");
        }

        public void ToggleAttackSkill(uint skillId) => ToggleSkillIn(Config.AttackSkillIds, skillId, "Saldırı Zinciri");
        public void ToggleBuffSkill(uint skillId) => ToggleSkillIn(Config.BuffSkillIds, skillId, "Buff Listesi");
        public void ToggleEmergencyBuffSkill(uint skillId) => ToggleSkillIn(Config.EmergencyBuffSkillIds, skillId, "Acil Durum Buffları");

        private void ToggleSkillIn(List<uint> list, uint skillId, string label)
        {
            RecordUndoEditGesture();
            lock (StateLock)
            {
                if (!list.Remove(skillId)) list.Add(skillId);
            }
            RequestAutoSave(label);
        }

        /// <summary>Tümü → Giant/Unique/Parti → Sadece Normal → Tümü; "Tümü" is kept as no entry.</summary>
        public void CycleSkillTargetFilter(uint skillId)
        {
            RecordUndoEditGesture();
            lock (StateLock)
            {
                Config.SkillTargetFilters.TryGetValue(skillId, out var f);
                var next = f == SkillTargetFilter.All ? SkillTargetFilter.GiantUniqueParty
                         : f == SkillTargetFilter.GiantUniqueParty ? SkillTargetFilter.NormalOnly : SkillTargetFilter.All;
                if (next == SkillTargetFilter.All) Config.SkillTargetFilters.Remove(skillId);
                else Config.SkillTargetFilters[skillId] = next;
            }
            RequestAutoSave("Skill Hedef Filtresi");
        }

        /// <summary>Tek stat puanı verir: 0x7050 STR, 0x7051 INT.</summary>
        public void SendStatPointUp(bool intelligence)
        {
            if (!State.InGame || !Proxy.IsAgentConnected)
            {
                AddLog("warn", "Stat puanı vermek için önce oyuna giriş yapın.");
                return;
            }
            Proxy.SendToAgentServer(new SilkroadPacket(intelligence ? (ushort)0x7051 : (ushort)0x7050, false, false));
            AddLog("info", intelligence ? "+1 INT gönderildi." : "+1 STR gönderildi.");
        }

        // ── Ayar ↔ motor aktarımı ─────────────────────────────────────
        // Engine payloads are single-line Extra values: ItemFilter_Rules "id:PESTDX;…",
        // Condition_Rules "en|trigger|param|action|oneShot;…", Area_TrainingAreas
        // "name|cx|cy|radius|pickRadius|polygon|autoSwitchLevel|enabled|script|x,y x,y…;…",
        // Area_ActiveIndex, and Town_CustomBuys "refId|tab|slot|npcKind|target|enabled|name;…".
        // Names lose '|', ';' and line breaks so the lines split back.

        public void SyncEnginesToConfig()
        {
            Config.SetStr("ItemFilter_Rules", ItemFilter.Serialize());
            Config.SetStr("Condition_Rules", Conditions.Serialize());
            lock (Mellezo.TrainingAreas)
                Config.SetStr("Area_TrainingAreas", string.Join(";", Mellezo.TrainingAreas.Select(FormatTrainingArea)));
            Config.SetInt("Area_ActiveIndex", Mellezo.ActiveTrainingAreaIndex);
            lock (Mellezo.CustomTownBuys)
                Config.SetStr("Town_CustomBuys", string.Join(";", Mellezo.CustomTownBuys.Select(FormatCustomBuy)));
        }

        public void SyncConfigToEngines()
        {
            ItemFilter.Deserialize(Config.GetStr("ItemFilter_Rules", ""));
            Conditions.Deserialize(Config.GetStr("Condition_Rules", ""));
            lock (Mellezo.TrainingAreas)
            {
                Mellezo.TrainingAreas.Clear();
                foreach (string e in Config.GetStr("Area_TrainingAreas", "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var a = ParseTrainingArea(e);
                    if (a != null) Mellezo.TrainingAreas.Add(a);
                }
            }
            Mellezo.ActiveTrainingAreaIndex = Config.GetInt("Area_ActiveIndex", 0);
            lock (Mellezo.CustomTownBuys)
            {
                Mellezo.CustomTownBuys.Clear();
                foreach (string e in Config.GetStr("Town_CustomBuys", "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var b = ParseCustomBuy(e);
                    if (b != null) Mellezo.CustomTownBuys.Add(b);
                }
            }

            // Server settings saved from the login page go back to the relay.
            string host = Config.GetStr("Server_Host", "");
            if (!string.IsNullOrWhiteSpace(host)) Proxy.TargetHost = host.Trim();
            int port = Config.GetInt("Server_Port", 0);
            if (port > 0 && port < 65536) Proxy.TargetGatewayPort = port;
            int ver = Config.GetInt("Server_Version", 0);
            if (ver > 0) Proxy.ClientVersion = (uint)ver;
            int loc = Config.GetInt("Server_Locale", 0);
            if (loc > 0 && loc < 256) Proxy.ClientLocale = (byte)loc;
            int shard = Config.GetInt("Server_ShardId", -1);
            if (shard >= 0 && shard <= ushort.MaxValue) Proxy.PreferredShardId = (ushort)shard;
        }

        private static string CleanField(string s) => (s ?? "").Replace("|", "").Replace(";", "").Replace("\r", "").Replace("\n", "");
        private static string Num(float v) => v.ToString(CultureInfo.InvariantCulture);

        private static float ParseFloat(string s)
        {
            float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v);
            return v;
        }

        private static int ParseInt(string s)
        {
            int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v);
            return v;
        }

        private static string FormatTrainingArea(NamedTrainingArea a)
        {
            string poly = string.Join(" ", a.Polygon.Select(pt => Num(pt.Item1) + "," + Num(pt.Item2)));
            return string.Join("|", CleanField(a.Name), Num(a.CenterX), Num(a.CenterY), a.Radius.ToString(CultureInfo.InvariantCulture),
                a.PickRadius.ToString(CultureInfo.InvariantCulture), a.UsePolygon ? "1" : "0", a.AutoSwitchLevel.ToString(CultureInfo.InvariantCulture),
                a.Enabled ? "1" : "0", CleanField(a.ScriptPath), poly);
        }

        private static NamedTrainingArea ParseTrainingArea(string s)
        {
            var f = s.Split('|');
            if (f.Length < 10) return null;
            var a = new NamedTrainingArea
            {
                Name = f[0], CenterX = ParseFloat(f[1]), CenterY = ParseFloat(f[2]), Radius = ParseInt(f[3]), PickRadius = ParseInt(f[4]),
                UsePolygon = f[5] == "1", AutoSwitchLevel = ParseInt(f[6]), Enabled = f[7] == "1", ScriptPath = f[8]
            };
            foreach (string pt in f[9].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var xy = pt.Split(',');
                if (xy.Length == 2) a.Polygon.Add(Tuple.Create(ParseFloat(xy[0]), ParseFloat(xy[1])));
            }
            return a;
        }

        private static string FormatCustomBuy(CustomTownBuyEntry b)
        {
            return string.Join("|", b.RefObjId.ToString(CultureInfo.InvariantCulture), b.TabIndex.ToString(CultureInfo.InvariantCulture),
                b.SlotIndex.ToString(CultureInfo.InvariantCulture), CleanField(b.NpcKind), b.TargetQuantity.ToString(CultureInfo.InvariantCulture),
                b.Enabled ? "1" : "0", CleanField(b.ItemName));
        }

        private static CustomTownBuyEntry ParseCustomBuy(string s)
        {
            var f = s.Split('|');
            if (f.Length < 7 || !uint.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out uint id) || id == 0) return null;
            return new CustomTownBuyEntry
            {
                RefObjId = id, TabIndex = (byte)ParseInt(f[1]), SlotIndex = (byte)ParseInt(f[2]), NpcKind = f[3],
                TargetQuantity = ParseInt(f[4]), Enabled = f[5] == "1", ItemName = f[6]
            };
        }
    }
}
