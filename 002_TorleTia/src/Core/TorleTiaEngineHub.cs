/*
 * Gathers the engine's smaller session services: the named training areas, which one is active
 * and the move to the next one at the active area's switch level, the launched client's memory
 * trim, the timer behind the "no mob attacked us" return trigger, event and unique alert sounds
 * with their settings, the notification and player-attack lists the UI shows, the party taxi
 * passengers with their countdown, PM warning and kick, the custom town purchases, the academy
 * password answer and the profile list and switch. Each UI list is locked on itself. Sounds play
 * the configured .wav (or the default one under sounds\ beside the exe) and fall back to the
 * system exclamation when the file is missing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;

namespace TorleTia.Core
{
    public sealed class TorleTiaEngineHub
    {
        private readonly BotEngine _bot;

        public static readonly string[] SoundEventKeys =
        {
            "GmSpawned", "UniqueSpawned", "TitanSpawned", "UniqueInRange", "PlayerDied", "AttackingPlayer", "ReturningToTown",
            "PrivateMessage", "AttackedByPlayer", "ThiefNearby", "HunterNearby", "RareItemDrop", "TransportDied", "StallSold"
        };

        /// <summary>Uniques with their own alert; the sound keys are "Uni_" plus the name without spaces.</summary>
        public static readonly string[] Unique80Names =
        {
            "Tiger Girl", "Cerberus", "Captain Ivy", "Uruchi", "Isyutaru", "Lord Yarkan", "Demon Shaitan",
            "Beakyung the White Viper", "Roc", "Medusa", "Kidemonas", "Sphinx", "Selket", "Neith",
            "Anubis", "Isis", "Haroeris", "Seth", "Zeus", "Poseidon", "Hades"
        };

        private static readonly HashSet<string> SoundsOffByDefault = new HashSet<string>
        {
            "AttackingPlayer", "ReturningToTown", "ThiefNearby", "HunterNearby", "StallSold"
        };

        private static readonly Dictionary<string, string> SoundLabels = new Dictionary<string, string>
        {
            {"GmSpawned","GM yakında"},{"UniqueSpawned","Unique doğdu"},{"TitanSpawned","Titan doğdu"},{"UniqueInRange","Unique menzilde"},
            {"PlayerDied","Karakter öldü"},{"AttackingPlayer","Oyuncuya saldırılıyor"},{"ReturningToTown","Şehre dönülüyor"},
            {"PrivateMessage","Özel mesaj"},{"AttackedByPlayer","Oyuncu saldırdı"},{"ThiefNearby","Yakında hırsız"},{"HunterNearby","Yakında avcı"},
            {"RareItemDrop","Nadir eşya düştü"},{"TransportDied","Kervan / binek öldü"},{"StallSold","Tezgâhta satış"}
        };

        // ─── Training areas (read under StateLock by the mob picker) ───
        public readonly List<NamedTrainingArea> TrainingAreas = new List<NamedTrainingArea>();
        public int ActiveTrainingAreaIndex;

        // ─── UI lists (each locked on itself, newest first) ───
        public readonly List<string> Notifications = new List<string>();
        public readonly List<AttackLogEntry> AttackLog = new List<AttackLogEntry>();
        public readonly List<TaxiPassenger> TaxiPassengers = new List<TaxiPassenger>();
        public readonly List<CustomTownBuyEntry> CustomTownBuys = new List<CustomTownBuyEntry>();

        /// <summary>Time of the last mob hit on us, or of the last reset; read by the Ret_NotAttackedMin trigger.</summary>
        public DateTime LastAttackedByMobAt { get; private set; } = DateTime.Now;

        private readonly Dictionary<string, DateTime> _lastSoundAt = new Dictionary<string, DateTime>();
        private SoundPlayer _player;
        private DateTime _lastSlowTick = DateTime.MinValue;
        private string _lastAttackerName;
        private DateTime _lastAttackerAt = DateTime.MinValue;
        private DateTime _lastMemoryTrimAt = DateTime.MinValue;
        private int _areaSwitchedAtLevel;

        [DllImport("winmm.dll")]
        private static extern int waveOutSetVolume(IntPtr hwo, uint dwVolume);

        [DllImport("psapi.dll")]
        private static extern bool EmptyWorkingSet(IntPtr hProcess);

        public TorleTiaEngineHub(BotEngine bot)
        {
            _bot = bot;
        }

        // ─── Return timers ───

        /// <summary>Called when a mob hits us.</summary>
        public void NotifyMobAttackedUs()
        {
            LastAttackedByMobAt = DateTime.Now;
        }

        public void ResetReturnTimers()
        {
            LastAttackedByMobAt = DateTime.Now;
        }

        /// <summary>
        /// Runs on every engine tick. Time spent stopped, dead or on a town trip does not count as
        /// hunting without being attacked. Once a second it runs the taxi countdown, auto invite and
        /// the area switch by level, and once a minute the client memory trim when it is on.
        /// </summary>
        public void Tick(DateTime now)
        {
            if (!_bot.BotRunning || _bot.State.IsDead || _bot.TownLoop.IsActive) LastAttackedByMobAt = now;
            if ((now - _lastSlowTick).TotalSeconds < 1) return;
            _lastSlowTick = now;
            TickTaxi(now);
            _bot.PartyPet.TickAutoInvite(now);
            TickAreaSwitchLevel();
            if (_bot.Config.GetBool("ReduceMemoryEnabled", false) && (now - _lastMemoryTrimAt).TotalSeconds >= 60)
            {
                _lastMemoryTrimAt = now;
                TrimClientMemory();
            }
        }

        /// <summary>
        /// Moves on to the next training area once the character's level reaches the active area's
        /// switch level (above 0); once a level, so areas with lower switch levels do not chain. It
        /// waits while a town trip runs or the job / fortress protection is on.
        /// </summary>
        private void TickAreaSwitchLevel()
        {
            if (_bot.TownLoop.IsActive || _bot.State.IsJobOrFortressLocked) return;
            int level = _bot.State.Level, switchLevel;
            lock (TrainingAreas)
                switchLevel = ActiveTrainingAreaIndex >= 0 && ActiveTrainingAreaIndex < TrainingAreas.Count ? TrainingAreas[ActiveTrainingAreaIndex].AutoSwitchLevel : 0;
            if (switchLevel <= 0 || level < switchLevel || level == _areaSwitchedAtLevel) return;
            _areaSwitchedAtLevel = level;
            _bot.AddLog("gold", "Alan geçiş seviyesine ulaşıldı (Lv." + level + ").");
            _bot.SwitchToNextTrainingArea();
        }

        /// <summary>Trims the working set of the client this relay launched; off Windows the call fails quietly.</summary>
        private void TrimClientMemory()
        {
            int pid = _bot.Proxy.LaunchedClientPid;
            if (pid <= 0) return;
            try
            {
                using (var p = Process.GetProcessById(pid))
                    EmptyWorkingSet(p.Handle);
            }
            catch { }
        }

        // ─── Sounds and notifications ───

        /// <summary>Unique alerts default to on; event sounds are on except the listed quieter ones.</summary>
        public static bool GetDefaultSoundEnabled(string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (key.StartsWith("Uni_", StringComparison.Ordinal)) return true;
            return Array.IndexOf(SoundEventKeys, key) >= 0 && !SoundsOffByDefault.Contains(key);
        }

        /// <summary>The chosen file (SoundFile_&lt;key&gt;) or the default sounds\&lt;key&gt;.wav beside the exe.</summary>
        public string GetConfiguredSoundDisplayPath(string key)
        {
            string file = _bot.Config.GetStr("SoundFile_" + key, "");
            return string.IsNullOrWhiteSpace(file) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sounds", key + ".wav") : file.Trim();
        }

        /// <summary>Drops every stored sound switch and file choice; the volume stays.</summary>
        public void ResetAllSoundsToDefaults()
        {
            foreach (string k in _bot.Config.Extra.Keys.Where(k => (k.StartsWith("Sound_", StringComparison.Ordinal) && k != "Sound_Volume")
                                                             || k.StartsWith("SoundFile_", StringComparison.Ordinal)).ToList())
                _bot.Config.Extra.Remove(k);
            _bot.AddLog("info", "Uyarı sesleri varsayılana döndürüldü.");
        }

        /// <summary>
        /// Records the event in Notifications and plays its sound when Sound_&lt;key&gt; is on or
        /// force is set. The same key repeats only after 5 s unless forced. True means the event
        /// is handled here (played, muted by volume 0 or repeated too soon), so callers play no
        /// sound of their own; false means the sound is switched off.
        /// </summary>
        public bool TriggerSoundEvent(string key, string detail, bool force)
        {
            if (string.IsNullOrEmpty(key)) return false;
            BotConfig cfg = _bot.Config;
            bool enabled = force || cfg.GetBool("Sound_" + key, GetDefaultSoundEnabled(key));
            DateTime now = DateTime.Now;
            lock (_lastSoundAt)
            {
                if (!force && _lastSoundAt.TryGetValue(key, out DateTime last) && (now - last).TotalSeconds < 5) return enabled;
                _lastSoundAt[key] = now;
            }

            string label = SoundLabels.TryGetValue(key, out string l) ? l
                : key.StartsWith("Uni_", StringComparison.Ordinal) ? "Unique: " + key.Substring(4) : key;
            AddNotification(label + (string.IsNullOrWhiteSpace(detail) ? "" : " — " + detail));
            if (!enabled) return false;

            int vol = Math.Max(0, Math.Min(100, cfg.GetInt("Sound_Volume", 85)));
            if (vol == 0) return true;
            string path = GetConfiguredSoundDisplayPath(key);
            try
            {
                // Sets this program's wave output volume, both channels.
                uint v = (uint)(vol * 0xFFFF / 100);
                waveOutSetVolume(IntPtr.Zero, v | (v << 16));
            }
            catch { }
            try
            {
                if (File.Exists(path))
                {
                    // The player is kept in a field so its loaded sound lives while it plays.
                    lock (_lastSoundAt)
                    {
                        _player = new SoundPlayer(path);
                        _player.Play();
                    }
                    return true;
                }
            }
            catch { }
            try { SystemSounds.Exclamation.Play(); } catch { }
            return true;
        }

        private void AddNotification(string text)
        {
            lock (Notifications)
            {
                Notifications.Insert(0, "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + text);
                if (Notifications.Count > 200) Notifications.RemoveRange(200, Notifications.Count - 200);
            }
        }

        /// <summary>
        /// Fed by the packet dispatch when a player attacks us (attacker name, what was done). One
        /// entry per attacker every 10 s; the attack also marks the time for the PvP checks.
        /// </summary>
        public void OnAttackedByPlayer(string attackerName, string action)
        {
            DateTime now = DateTime.Now;
            string where;
            lock (_bot.StateLock)
            {
                _bot.State.LastPvpAttackedAt = now;
                where = (_bot.State.AreaLabel ?? "") + " " + _bot.State.WorldX.ToString("0") + "," + _bot.State.WorldY.ToString("0");
            }
            lock (AttackLog)
            {
                if (attackerName == _lastAttackerName && (now - _lastAttackerAt).TotalSeconds < 10) return;
                _lastAttackerName = attackerName;
                _lastAttackerAt = now;
                AttackLog.Insert(0, new AttackLogEntry { Time = now.ToString("HH:mm:ss"), AttackerName = attackerName, Action = action, Location = where.Trim() });
                if (AttackLog.Count > 200) AttackLog.RemoveRange(200, AttackLog.Count - 200);
            }
            _bot.AddLog("warn", "Oyuncu saldırısı: " + attackerName + " → " + action);
            TriggerSoundEvent("AttackedByPlayer", attackerName, false);
        }

        // ─── Party taxi ───

        /// <summary>
        /// Adds minutes to a passenger (a new one starts now, an expired one restarts now) and
        /// books the fee for that time at Taxi_CostPerHour.
        /// </summary>
        public void AddTaxiPassenger(string name, int minutes)
        {
            name = (name ?? "").Trim();
            if (name.Length == 0) { _bot.AddLog("warn", "Taksi için oyuncu adı girilmedi."); return; }
            DateTime now = DateTime.Now;
            ulong fee = _bot.Config.GetULong("Taxi_CostPerHour", 500000) * (ulong)Math.Max(0, minutes) / 60;
            lock (TaxiPassengers)
            {
                TaxiPassenger p = TaxiPassengers.FirstOrDefault(x => string.Equals(x.PlayerName, name, StringComparison.OrdinalIgnoreCase));
                if (p == null) { p = new TaxiPassenger { PlayerName = name, ExpiresAt = now }; TaxiPassengers.Add(p); }
                p.ExpiresAt = (p.ExpiresAt > now ? p.ExpiresAt : now).AddMinutes(minutes);
                p.PaidGold += fee;
                p.Warned = false;
            }
            _bot.AddLog("gold", "Taksi süresi eklendi → " + name + " (+" + minutes + " dk)");
        }

        /// <summary>
        /// With Taxi_Enabled, an expired passenger gets the Taxi_AskMsg PM once ({0} = hourly fee);
        /// with Taxi_AutoKick, Taxi_KickDelayMin minutes after expiry they are kicked and dropped.
        /// </summary>
        private void TickTaxi(DateTime now)
        {
            BotConfig cfg = _bot.Config;
            if (!cfg.GetBool("Taxi_Enabled", false)) return;
            bool autoKick = cfg.GetBool("Taxi_AutoKick", false);
            int kickDelay = Math.Max(1, cfg.GetInt("Taxi_KickDelayMin", 3));
            var warn = new List<TaxiPassenger>();
            var kick = new List<TaxiPassenger>();
            lock (TaxiPassengers)
            {
                foreach (TaxiPassenger p in TaxiPassengers)
                {
                    if (now < p.ExpiresAt) continue;
                    if (!p.Warned) { p.Warned = true; p.KickWarnings++; warn.Add(p); }
                    else if (autoKick && now >= p.ExpiresAt.AddMinutes(kickDelay)) kick.Add(p);
                }
                foreach (TaxiPassenger p in kick) TaxiPassengers.Remove(p);
            }
            foreach (TaxiPassenger p in warn)
            {
                string msg = cfg.GetStr("Taxi_AskMsg", "Taksi sureniz doldu, devam icin {0} Gold odeyiniz.");
                try { msg = string.Format(msg, cfg.GetULong("Taxi_CostPerHour", 500000)); } catch (FormatException) { }
                _bot.Chat.SendChat(2, msg, p.PlayerName);
                _bot.AddLog("warn", "Taksi süresi doldu → " + p.PlayerName + " uyarıldı.");
            }
            foreach (TaxiPassenger p in kick)
            {
                uint memberId;
                lock (_bot.StateLock)
                    memberId = _bot.PartyPet.Members.Values.Where(m => string.Equals(m.Name, p.PlayerName, StringComparison.OrdinalIgnoreCase))
                        .Select(m => m.MemberId).FirstOrDefault();
                if (memberId != 0) _bot.PartyPet.SendPartyKick(memberId);
                _bot.AddLog("warn", "Taksi süresi dolan yolcu bırakıldı: " + p.PlayerName);
            }
        }

        // ─── Academy password ───

        /// <summary>
        /// With Academy_Enabled, a PM that is exactly Academy_Password gets its sender invited to
        /// the party, when the sender is in view.
        /// </summary>
        public void HandlePmForAcademyPassword(string sender, string message)
        {
            BotConfig cfg = _bot.Config;
            string pw = (cfg.GetStr("Academy_Password", "") ?? "").Trim();
            if (!cfg.GetBool("Academy_Enabled", false) || pw.Length == 0 || string.IsNullOrWhiteSpace(sender)) return;
            if (!string.Equals((message ?? "").Trim(), pw, StringComparison.Ordinal)) return;
            if (_bot.PartyPet.InvitePlayerByName(sender))
                _bot.AddLog("green", "Akademi şifresi doğru → " + sender + " partiye davet edildi.");
            else
                _bot.AddLog("warn", "Akademi şifresi doğru, fakat " + sender + " yakında değil ya da parti davet alamıyor.");
        }

        // ─── Profiles ───

        /// <summary>Profile names (without .ini) in the profiles folder, sorted.</summary>
        public List<string> ListProfiles()
        {
            string dir = string.IsNullOrEmpty(_bot.ProfilesDir) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "profiles") : _bot.ProfilesDir;
            if (!Directory.Exists(dir)) return new List<string>();
            return Directory.GetFiles(dir, "*.ini").Select(Path.GetFileNameWithoutExtension)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Loads profiles/&lt;name&gt;.ini and makes it the profile autosave writes to.</summary>
        public bool LoadProfile(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            return _bot.LoadNamedProfile(name.Trim());
        }
    }
}
