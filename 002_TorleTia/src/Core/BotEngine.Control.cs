/*
 * Drives the bot's top-level actions on shared engine state. It picks a skill build from a preset,
 * starts or stops grinding at the current spot or at given coordinates, sends coordinates to party
 * chat, and starts town trips. It also saves and loads per-character profiles and recorded routes.
 * Methods that change Config or State do so inside StateLock, and most log and refresh the UI only
 * after the lock is released. HandleConnectionChanged reacts to proxy connection changes: it
 * clears world state when a session is lost and schedules a delayed reconnect unless a suppression
 * request, a fatal login error or repeated client crashes stop it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TorleTia.Core
{
    public sealed partial class BotEngine : IDisposable
    {
        /// <summary>
        /// Fills Config with the preset's potion thresholds and skill choices, and an unknown id
        /// falls back to the first preset. For each match prefix the skill with the highest
        /// ReqMasteryLvl wins, with Level breaking ties, so the top rank of a skill line is chosen.
        /// Fallbacks then fill any slot the prefix searches left empty, using the character's own
        /// learned skills.
        /// </summary>
        public void ApplyPreset(string presetId, bool preferLearnedSkills)
        {
            var preset = GameDatabase.Presets.FirstOrDefault(p => p.Id == presetId) ?? GameDatabase.Presets[0];
            lock (StateLock)
            {
                Config.PresetId = preset.Id;
                Config.HpPotPercent = preset.DefaultHpPct;
                Config.MpPotPercent = preset.DefaultMpPct;
                Config.VigorPercent = preset.DefaultVigorPct;

                // The force preset also turns on automatic resurrection and healing. Other presets
                // leave those two flags as they were.
                if (preset.Id == "force")
                {
                    Config.AutoForceRes = true;
                    Config.AutoForceHeal = true;
                }

                // When learned skills are preferred and known, only learned ids present in Db are
                // candidates; otherwise every skill in Db is. The sequence is lazy, so every query
                // below reads State.LearnedSkills again, which is covered by holding StateLock for
                // the whole method.
                IEnumerable<SkillEntry> availableSkills = preferLearnedSkills && State.LearnedSkills.Count > 0
                    ? State.LearnedSkills.Where(id => Db.Skills.ContainsKey(id)).Select(id => Db.Skills[id])
                    : Db.Skills.Values;

                var imbue = availableSkills
                    .Where(s => preset.ImbueMatch.Length > 0 && s.Code.StartsWith(preset.ImbueMatch, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(s => s.ReqMasteryLvl)
                    .ThenByDescending(s => s.Level)
                    .FirstOrDefault();
                // Zero means no imbue; the fallback below treats zero as unset.
                Config.ImbueSkillId = imbue != null ? imbue.Id : 0u;

                // The lists are cleared so a new preset replaces the previous build rather than
                // extending it. Each prefix adds at most one skill, and a skill reached by two
                // prefixes is added only once.
                Config.BuffSkillIds.Clear();
                foreach (string match in preset.BuffMatches)
                {
                    var bf = availableSkills
                        .Where(s => s.Code.StartsWith(match, StringComparison.OrdinalIgnoreCase) && s.IsActive)
                        .OrderByDescending(s => s.ReqMasteryLvl)
                        .ThenByDescending(s => s.Level)
                        .FirstOrDefault();
                    if (bf != null && !Config.BuffSkillIds.Contains(bf.Id)) Config.BuffSkillIds.Add(bf.Id);
                }

                Config.AttackSkillIds.Clear();
                foreach (string match in preset.AttackMatches)
                {
                    var atk = availableSkills
                        .Where(s => s.Code.StartsWith(match, StringComparison.OrdinalIgnoreCase) && s.IsActive)
                        .OrderByDescending(s => s.ReqMasteryLvl)
                        .ThenByDescending(s => s.Level)
                        .FirstOrDefault();
                    if (atk != null && !Config.AttackSkillIds.Contains(atk.Id)) Config.AttackSkillIds.Add(atk.Id);
                }

                // Fallbacks use only learned, active, non-base skills of the character's own
                // branch: the EU prefix for European characters and the CH prefix otherwise. Each
                // fallback runs only when its slot is still empty after the prefix searches.
                if (preferLearnedSkills && State.LearnedSkills.Count > 0)
                {
                    bool isEu = State.IsEuropean;
                    int eqMastery = DetectEquippedWeaponMasteryLocked();
                    bool hasShield = IsShieldEquippedLocked();
                    var learned = State.LearnedSkills
                        .Where(id => Db.Skills.ContainsKey(id))
                        .Select(id => Db.Skills[id])
                        .Where(s => s.IsActive && !s.Code.Contains("_BASE_") && (isEu ? s.Code.StartsWith("SKILL_EU_", StringComparison.OrdinalIgnoreCase) : s.Code.StartsWith("SKILL_CH_", StringComparison.OrdinalIgnoreCase)))
                        .ToList();

                    if (Config.ImbueSkillId == 0)
                    {
                        var imbueFallback = learned.Where(s => s.Role == SkillRole.Imbue).OrderByDescending(s => s.ReqMasteryLvl).FirstOrDefault();
                        if (imbueFallback != null) Config.ImbueSkillId = imbueFallback.Id;
                    }

                    if (Config.BuffSkillIds.Count == 0)
                    {
                        // Buffs must pass the auto-buff check for the current shield state and
                        // suit the equipped weapon mastery. Grouping by family keeps one rank per
                        // family, the highest, and at most five families are taken. For example,
                        // three ranks of one buff plus one rank of another give two ids.
                        var buffFallback = learned.Where(s => IsCleanAutoBuff(s, hasShield) && IsSkillCompatibleWithWeaponLocked(s, eqMastery)).GroupBy(s => NormalizeSkillFamily(s)).Select(g => g.OrderByDescending(x => x.ReqMasteryLvl).ThenByDescending(x => x.Level).First()).Take(5);
                        foreach (var b in buffFallback) Config.BuffSkillIds.Add(b.Id);
                    }

                    if (Config.AttackSkillIds.Count == 0)
                    {
                        // Same family grouping as buffs, limited to attack-role skills usable with
                        // the equipped weapon, with at most six kept.
                        var atkFallback = learned.Where(s => s.Role == SkillRole.Attack && IsSkillCompatibleWithWeaponLocked(s, eqMastery)).GroupBy(s => NormalizeSkillFamily(s)).Select(g => g.OrderByDescending(x => x.ReqMasteryLvl).ThenByDescending(x => x.Level).First()).Take(6);
                        foreach (var a in atkFallback) Config.AttackSkillIds.Add(a.Id);
                    }
                }
            }

            // Counts are read after the lock is released, so they reflect the lists just built
            // unless another thread changes them in between.
            AddLog("gold", "80 Cap build yüklendi: " + preset.Title + " (Imbue + " + Config.BuffSkillIds.Count + " Buff + " + Config.AttackSkillIds.Count + " Saldırı)");
            NotifyUi();
        }

        /// <summary>
        /// Returns false and changes nothing while job or fortress protection is active. The radius
        /// is clamped to 20..120 m, so 10 becomes 20 and 200 becomes 120, and no radius keeps the
        /// current one. Trace mode is switched off so the bot trains around this fixed centre.
        /// </summary>
        public bool GoToAndGrindCoords(float worldX, float worldY, int? radiusMeters = null)
        {
            if (State.IsJobOrFortressLocked)
            {
                AddLog("warn", "Job / Jangan Kale Koruması aktifken koordinata yürüyüş & kasılma kilitlidir.");
                return false;
            }

            lock (StateLock)
            {
                if (radiusMeters.HasValue) Config.AreaRadiusMeters = Math.Max(20, Math.Min(120, radiusMeters.Value));
                Config.TraceEnabled = false;
                State.SessionStart = DateTime.Now;
            }
            SetTrainingAreaCoords(worldX, worldY);
            // Marking auto-start as consumed and clearing the pending time and patrol target stop
            // a scheduled auto-start or an old patrol point from overriding the new spot.
            _autoStartConsumedThisSession = true;
            _pendingAutoStartAt = DateTime.MinValue;
            _hasPatrolTarget = false;
            BotRunning = true;

            // When not in game, only the centre and BotRunning are set, so the bot goes there
            // after entering.
            if (State.InGame && Proxy.IsAgentConnected)
            {
                double dist = Dist(State.WorldX, State.WorldY, worldX, worldY);
                // A walk starts from a safe town region, or when farther than max(75, radius + 20)
                // metres. With a 60 m radius anything past 80 m walks; with a 40 m radius the
                // limit stays 75 m. Otherwise training starts in place.
                if (Db.IsSafeTownRegion(State.RegionId) || dist > Math.Max(75.0, Config.AreaRadiusMeters + 20.0))
                {
                    TownLoop.StartWalkToSpotOnly();
                    AddLog("gold", string.Format("Koordinata gidilip kasılacak: ({0:0}, {1:0}) · Yarıçap {2}m", worldX, worldY, Config.AreaRadiusMeters));
                }
                else
                    AddLog("green", string.Format("Kasılma başlatıldı: ({0:0}, {1:0}) · Yarıçap {2}m", worldX, worldY, Config.AreaRadiusMeters));
            }
            else
                AddLog("gold", string.Format("Hedef koordinat ayarlandı ({0:0}, {1:0}) — oyuna girince gidip kasacak.", worldX, worldY));

            NotifyUi();
            return true;
        }

        public bool BroadcastSpotToParty(float worldX, float worldY, int radiusMeters, bool startGrind)
        {
            // Coordinates are rounded to whole numbers and the radius is clamped as in
            // GoToAndGrindCoords. For example, with grinding requested this gives "!git 6432 1085
            // 50". The result is whatever SendChat reports, and nothing is sent while out of game.
            int x = (int)Math.Round(worldX), y = (int)Math.Round(worldY);
            int r = Math.Max(20, Math.Min(120, radiusMeters));
            string baseCmd = startGrind ? "!git" : "!alan";
            string coordCmd = string.Format("{0} {1} {2} {3}", baseCmd, x, y, r);

            if (!State.InGame || !Proxy.IsAgentConnected)
            {
                AddLog("warn", "Partiye koordinat göndermek için önce oyuna giriş yapın (" + coordCmd + ").");
                return false;
            }

            bool sent = Chat.SendChat(4, coordCmd, "");
            if (sent)
                AddLog("gold", "Partiye koordinat dağıtıldı → " + coordCmd);
            return sent;
        }

        /// <summary>
        /// Both wrappers call ToggleBot only when the running state differs, so repeated calls do
        /// nothing.
        /// </summary>
        public void StartBot() { if (!BotRunning) ToggleBot(); }
        public void StopBot() { if (BotRunning) ToggleBot(); }

        /// <summary>
        /// Every toggle first clears the pending auto-start and patrol target, so a manual start or
        /// stop also cancels a scheduled automatic start.
        /// </summary>
        public void ToggleBot()
        {
            _autoStartConsumedThisSession = true;
            _pendingAutoStartAt = DateTime.MinValue;
            _hasPatrolTarget = false;

            if (BotRunning)
            {
                BotRunning = false;
                // Stopping aborts any town trip, drops a town trip queued after rebirth and resets
                // weapon-swap tracking under the lock.
                TownLoop.Abort(null);
                _pendingTownAfterRebirth = false;
                lock (StateLock) { ResetWeaponSwapStateLocked(); }
                AddLog("info", "TorleTia durduruldu.");
            }
            else
            {
                lock (StateLock)
                {
                    // On the first start in game without a configured area, the current position
                    // becomes the training centre.
                    if (!Config.AreaConfigured && State.InGame)
                    {
                        Config.AreaCenterX = State.WorldX;
                        Config.AreaCenterY = State.WorldY;
                        Config.AreaConfigured = true;
                    }
                    State.SessionStart = DateTime.Now;
                }

                // Job or fortress protection refuses the start and leaves BotRunning false,
                // although the session start time has already been refreshed above.
                if (State.IsJobOrFortressLocked)
                {
                    BotRunning = false;
                    AddLog("warn", "Job / Kale Koruması devrede: Saldırı & yürüyüş kilitli; Oto-Pot & Pill zaten otomatik aktif.");
                }
                else
                {
                    BotRunning = true;
                    ResetSessionReturnTimers();
                    AddLog("green", "TorleTia başlatıldı — PvE kasılma aktif.");
                }
            }

            NotifyUi();
        }

        /// <summary>
        /// Requires no job or fortress lock and an in-game agent connection. BotRunning is set so
        /// the town trip runs as part of an active session.
        /// </summary>
        public void StartManualTownLoop()
        {
            if (State.IsJobOrFortressLocked)
            {
                AddLog("warn", "Job / Jangan Kale Koruması aktifken şehir döngüsü başlatılamaz.");
                return;
            }

            if (!State.InGame || !Proxy.IsAgentConnected)
            {
                AddLog("warn", "Şehir döngüsü için önce oyuna giriş yapın.");
                return;
            }

            BotRunning = true;
            TownLoop.StartReturnToTown("Manuel şehir döngüsü");
            NotifyUi();
        }

        /// <summary>
        /// Same checks as the manual town loop, but it only walks to the spot instead of doing a
        /// supply trip.
        /// </summary>
        public void StartWalkToSpot()
        {
            if (State.IsJobOrFortressLocked)
            {
                AddLog("warn", "Job / Jangan Kale Koruması aktifken otomatik yürüyüş kilitlidir.");
                return;
            }

            if (!State.InGame || !Proxy.IsAgentConnected)
            {
                AddLog("warn", "Slota yürümek için önce oyuna giriş yapın.");
                return;
            }

            BotRunning = true;
            TownLoop.StartWalkToSpotOnly();
            NotifyUi();
        }

        public string GetRoutesDir()
        {
            // Routes sit in a routes subfolder of ProfilesDir, or of a profiles folder beside the
            // executable when ProfilesDir is empty.
            string baseDir = string.IsNullOrEmpty(ProfilesDir) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "profiles") : ProfilesDir;
            return Path.Combine(baseDir, "routes");
        }

        private string GetRouteKeyName()
        {
            // Uses the sanitized character name when in game with a real name, not the
            // placeholder. Otherwise it uses the sanitized selected route id, and "custom" when
            // both sanitize to empty.
            string key = State.InGame && !string.IsNullOrWhiteSpace(State.CharName) && State.CharName != "Bağlantı Bekleniyor"
                ? SanitizeFileName(State.CharName)
                : SanitizeFileName(Config.SelectedRouteId);
            if (string.IsNullOrEmpty(key)) key = "custom";
            return key;
        }

        public string SaveRecordedRouteToFile()
        {
            List<Waypoint> waypoints;
            // The route is copied under the lock so the file write runs without holding it.
            lock (StateLock)
            {
                waypoints = new List<Waypoint>(Config.RecordedRoute);
            }
            // Routes with fewer than two points are not saved and null is returned; otherwise the
            // written path is returned.
            if (waypoints.Count < 2) return null;

            string path = Path.Combine(GetRoutesDir(), GetRouteKeyName() + ".route");
            ReadyChinaRoutes.SaveRouteFile(path, waypoints);
            AddLog("green", "Rota dosyası kaydedildi: " + Path.GetFileName(path) + " (" + waypoints.Count + " nokta)");
            return path;
        }

        public int LoadRecordedRouteFromFile(string explicitName = null)
        {
            // Returns the number of points read, or 0 when the file is missing. An explicit name
            // is sanitized the same way as the automatic key.
            string key = string.IsNullOrWhiteSpace(explicitName) ? GetRouteKeyName() : SanitizeFileName(explicitName);
            string path = Path.Combine(GetRoutesDir(), key + ".route");
            if (!File.Exists(path)) return 0;

            var loaded = ReadyChinaRoutes.LoadRouteFile(path);
            // The current route is replaced only when the file yields at least one point, so an
            // empty file leaves it unchanged.
            if (loaded.Count > 0)
            {
                lock (StateLock)
                {
                    Config.RecordedRoute.Clear();
                    Config.RecordedRoute.AddRange(loaded);
                }
                AddLog("gold", "Kayıtlı rota yüklendi: " + Path.GetFileName(path) + " (" + loaded.Count + " nokta)");
            }
            return loaded.Count;
        }

        public string GetActiveProfilePath()
        {
            string baseDir = string.IsNullOrEmpty(ProfilesDir) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "profiles") : ProfilesDir;
            // ActiveProfileName is used as a file name with its extension; default.ini is used
            // when it is blank.
            string profileName = string.IsNullOrWhiteSpace(ActiveProfileName) ? "default.ini" : ActiveProfileName;
            return Path.Combine(baseDir, profileName);
        }

        public bool SaveActiveCharacterProfile(string settingDescription = null)
        {
            try
            {
                // Engine settings are copied into Config before writing so the file holds the live
                // values.
                SyncEnginesToConfig();

                // Unless a named profile was chosen explicitly, an in-game character with a real
                // name switches the active profile to <name>.ini, so each character saves to its
                // own file.
                if (!_usingExplicitNamedProfile && State.InGame && !string.IsNullOrWhiteSpace(State.CharName) && State.CharName != "Bağlantı Bekleniyor")
                {
                    string safeCharName = SanitizeFileName(State.CharName);
                    if (!string.IsNullOrEmpty(safeCharName))
                    {
                        ActiveProfileName = safeCharName + ".ini";
                        Config.ActiveProfileName = safeCharName;
                    }
                }

                string path = GetActiveProfilePath();
                Config.Save(path);
                // The serialized INI text is kept as the last-saved snapshot, and a route of two
                // or more points is written alongside. Any exception is logged and returns false.
                _lastSavedIniSnapshot = Config.SerializeToIniString();

                if (Config.RecordedRoute.Count >= 2)
                    SaveRecordedRouteToFile();

                string displayName = Path.GetFileName(path);
                if (!string.IsNullOrWhiteSpace(settingDescription))
                {
                    AddLog("green", settingDescription + " ayarı kaydedildi: " + displayName);
                }
                else
                {
                    AddLog("green", "Profil kaydedildi: " + displayName);
                }
                return true;
            }
            catch (Exception ex)
            {
                // The snapshot is dropped so the next auto-save flush writes again.
                _lastSavedIniSnapshot = null;
                AddLog("warn", "Profil kaydetme hatası: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Always makes &lt;sanitized name&gt;.ini the active profile, even when that file does not
        /// exist yet. It also clears the explicit-profile flag so later saves follow the character
        /// name. Returns true only when the INI existed and was loaded.
        /// </summary>
        public bool LoadCharacterProfile(string charName)
        {
            if (string.IsNullOrWhiteSpace(charName) || charName == "Bağlantı Bekleniyor") return false;
            string safeName = SanitizeFileName(charName);
            if (string.IsNullOrEmpty(safeName)) return false;

            string baseDir = string.IsNullOrEmpty(ProfilesDir) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "profiles") : ProfilesDir;
            string path = Path.Combine(baseDir, safeName + ".ini");

            _usingExplicitNamedProfile = false;
            ActiveProfileName = safeName + ".ini";
            bool loaded = false;

            if (File.Exists(path))
            {
                // Login and server values are kept before loading so blank fields in the character
                // file keep the previous ones. A profile can therefore omit credentials and still
                // log in. An auto-login flag that was on stays on even if the file turns it off.
                string oldUser = Config.AutoLoginUser;
                string oldPass = Config.AutoLoginPass;
                bool oldEnabled = Config.AutoLoginEnabled;
                string oldHost = Config.GetStr("Server_Host", "");
                string oldPort = Config.GetStr("Server_Port", "");
                string oldLocale = Config.GetStr("Server_Locale", "");
                string oldVer = Config.GetStr("Server_Version", "");

                lock (StateLock) Config.Load(path);

                // A blank or default profile label is replaced by the character's sanitized name.
                if (string.IsNullOrWhiteSpace(Config.ActiveProfileName) || Config.ActiveProfileName == "Varsayılan")
                {
                    Config.ActiveProfileName = safeName;
                }

                if (string.IsNullOrWhiteSpace(Config.AutoLoginUser) && !string.IsNullOrWhiteSpace(oldUser)) Config.AutoLoginUser = oldUser;
                if (string.IsNullOrEmpty(Config.AutoLoginPass) && !string.IsNullOrEmpty(oldPass)) Config.AutoLoginPass = oldPass;
                if (!Config.AutoLoginEnabled && oldEnabled) Config.AutoLoginEnabled = true;
                if (string.IsNullOrWhiteSpace(Config.GetStr("Server_Host", "")) && !string.IsNullOrWhiteSpace(oldHost)) Config.Extra["Server_Host"] = oldHost;
                if (string.IsNullOrWhiteSpace(Config.GetStr("Server_Port", "")) && !string.IsNullOrWhiteSpace(oldPort)) Config.Extra["Server_Port"] = oldPort;
                if (string.IsNullOrWhiteSpace(Config.GetStr("Server_Locale", "")) && !string.IsNullOrWhiteSpace(oldLocale)) Config.Extra["Server_Locale"] = oldLocale;
                if (string.IsNullOrWhiteSpace(Config.GetStr("Server_Version", "")) && !string.IsNullOrWhiteSpace(oldVer)) Config.Extra["Server_Version"] = oldVer;

                // The loaded Config is pushed to the engines and the proxy, the snapshot records
                // the loaded state as saved, and it becomes the state the next undo returns to.
                SyncConfigToEngines();
                SyncAutoLoginToProxy();
                _lastSavedIniSnapshot = Config.SerializeToIniString();
                CaptureUndoBaseline();
                loaded = true;
                AddLog("gold", "Karakter profili otomatik yüklendi: " + ActiveProfileName);
            }

            // The character's route is loaded whether or not its INI existed.
            LoadRecordedRouteFromFile(safeName);

            var handler = OnCharacterProfileLoaded;
            if (handler != null)
            {
                handler(ActiveProfileName);
            }

            return loaded;
        }

        public static string SanitizeFileName(string name)
        {
            // After trimming, keeps only letters, digits, underscore and hyphen, so "Dark Knight!"
            // becomes "DarkKnight". Blank or all-symbol input returns an empty string, which
            // callers check for.
            if (string.IsNullOrWhiteSpace(name)) return "";
            var sb = new StringBuilder();
            foreach (char c in name.Trim())
            {
                if (char.IsLetterOrDigit(c) || c == '_' || c == '-') sb.Append(c);
            }
            return sb.ToString();
        }

        public void SyncAutoLoginToProxy()
        {
            Proxy.AutoLoginEnabled = Config.AutoLoginEnabled;
            // Null credentials reach the proxy as empty strings.
            Proxy.AutoLoginUser = Config.AutoLoginUser ?? "";
            Proxy.AutoLoginPass = Config.AutoLoginPass ?? "";
        }

        private void HandleConnectionChanged(bool gatewayConnected, bool agentConnected)
        {
            // A gateway connection means a reconnect is under way, so the scheduled reconnect time
            // is cleared.
            if (gatewayConnected) _pendingReconnectAt = DateTime.MinValue;

            if (agentConnected)
            {
                // An agent connection marks an active session, cancels pending reconnects and
                // re-arms auto-start and the manual character join for the new session. The
                // clientless flag is stored for a later reconnect.
                _hadAgentSession = true;
                _wantAutoReconnect = false;
                _reconnectAsClientless = Proxy.IsClientlessMode || Proxy.WasClientlessSession;
                _manualCharJoinSent = false;
                _autoStartConsumedThisSession = false;
                _pendingReconnectAt = DateTime.MinValue;
            }
            else if (_hadAgentSession || _wantAutoReconnect)
            {
                // Disconnects are handled only after a real session or while a reconnect is
                // wanted; other drops just refresh the UI.
                bool hadActiveAgent = _hadAgentSession;
                _hadAgentSession = false;
                // Losing an active session clears world state under the lock and stops the bot and
                // town loop, so nothing acts on stale mobs, drops or targets.
                if (hadActiveAgent)
                {
                    lock (StateLock)
                    {
                        State.InGame = false;
                        State.IsTeleporting = false;
                        State.Mobs.Clear();
                        State.Drops.Clear();
                        State.Npcs.Clear();
                        State.CurrentTargetId = 0;
                    }
                    Horse.ResetSession();
                    StatParty.Reset();
                    BotRunning = false;
                    TownLoop.Abort(null);
                    _pendingAutoStartAt = DateTime.MinValue;
                }

                // Checks run in order: a suppression request wins, then a fatal login error, and
                // only then is a reconnect considered.
                if (Proxy.SuppressNextReconnect)
                {
                    _wantAutoReconnect = false;
                    _pendingReconnectAt = DateTime.MinValue;
                }
                else if (Proxy.LastLoginFatalError)
                {
                    _wantAutoReconnect = false;
                    _pendingReconnectAt = DateTime.MinValue;
                    AddLog("warn", "Giriş kimlik/hesap hatası nedeniyle otomatik yeniden bağlanma durduruldu.");
                }
                else if (!Proxy.LastAgentCloseWasClientEof && !gatewayConnected && Config.AutoReconnectOnDc
                    && (Config.AutoLoginEnabled || Proxy.WasClientlessSession)
                    && !string.IsNullOrWhiteSpace(Config.AutoLoginUser) && !string.IsNullOrEmpty(Config.AutoLoginPass))
                {
                    // This branch runs only when the close was not a client EOF, the gateway is
                    // down, reconnect on disconnect is enabled, and there is auto-login or a
                    // clientless session with a user name and password.
                    bool circuitBroken = false;
                    // Crashes are kept in a two-minute window, and entries older than 120 s are
                    // dropped before the new one is added. Crashes at 0, 50 and 110 s stop
                    // reconnecting. Crashes at 0, 50 and 130 s drop the first one and leave only
                    // two.
                    if (hadActiveAgent && Proxy.LastAgentCloseWasClientCrash)
                    {
                        var now = DateTime.Now;
                        while (_recentClientCrashes.Count > 0 && (now - _recentClientCrashes.Peek()).TotalSeconds > 120) _recentClientCrashes.Dequeue();
                        _recentClientCrashes.Enqueue(now);
                        if (_recentClientCrashes.Count >= 3)
                        {
                            circuitBroken = true;
                            _wantAutoReconnect = false;
                            AddLog("warn", "Oyun istemcisi (sro_client.exe) 2 dakika içinde 3 kez çöktü — sonsuz döngü önlemek için otomatik yeniden bağlanma durduruldu.");
                            EmitDesktopAlert("İstemci Çökme Koruması", "sro_client.exe art arda çöktü, oto-yeniden bağlanma durduruldu.", true);
                        }
                    }

                    // No reconnect is scheduled while the proxy is in clientless mode. The delay
                    // is RelogDelaySec clamped to 3..120 s with a default of 8, so 1 becomes 3. A
                    // failed attempt has no active session, so it lands here again and
                    // reschedules.
                    if (!circuitBroken && !Proxy.IsClientlessMode)
                    {
                        _wantAutoReconnect = true;
                        _reconnectAsClientless = Proxy.WasClientlessSession || Config.GetBool("StartClientlessMode", false);
                        int delaySec = Math.Max(3, Math.Min(120, Config.GetInt("RelogDelaySec", 8)));
                        _pendingReconnectAt = DateTime.Now.AddSeconds(delaySec);
                        if (hadActiveAgent)
                        {
                            string msg = Proxy.LastAgentCloseWasClientCrash
                                ? "Oyun istemcisi (sro_client.exe) beklenmedik şekilde kapandı — " + delaySec + " saniye içinde yeniden başlatılacak..."
                                : "Sunucu bağlantısı koptu (DC) — " + delaySec + " saniye içinde " + (_reconnectAsClientless ? "Clientless" : "oyun istemcisiyle") + " otomatik yeniden bağlanılacak...";
                            AddLog("warn", msg);
                            EmitDesktopAlert("Bağlantı Koptu", delaySec + " sn içinde otomatik yeniden giriş yapılacak.", true);
                        }
                        else
                            AddLog("info", "Yeniden bağlanma denemesi başarısız — " + delaySec + " sn sonra tekrar denenecek...");
                    }
                }
                else if (Proxy.LastAgentCloseWasClientEof)
                {
                    // Otherwise a client EOF cancels any reconnect that was still wanted.
                    _wantAutoReconnect = false;
                }
            }

            NotifyUi();
        }
    }
}
