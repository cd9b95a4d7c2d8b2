/*
 * Runs a background tick loop every 80 ms until the engine is disposed. Each pass first handles a
 * scheduled reconnect, the settings autosave and the undo commit. Then, only while in game with
 * the agent connected, it handles a delayed bot auto-start, protection, pending level-ups,
 * subsystem ticks, the town routine, death revival and the PvE tick, in that order. Helper methods
 * decide whether a scroll buff still counts as active, flag tough mobs, pick a scroll from the
 * inventory and resolve which Nasrun skill to cast. The helpers read State without taking
 * StateLock themselves.
 */
using System;
using System.Linq;

namespace TorleTia.Core {
    public sealed partial class BotEngine : IDisposable {
        /// <summary>
        /// Any exception inside a pass is swallowed by the empty catch, so one bad pass never stops
        /// the loop; the next pass starts after the 80 ms sleep.
        /// </summary>
        private void BotTickLoop() {
            while (!_disposed) {
                try {
                    System.Threading.Thread.Sleep(80);

                    // ── Otomatik yeniden bağlanma (dc sonrası) ──
                    if (_pendingReconnectAt != DateTime.MinValue && DateTime.Now >= _pendingReconnectAt) {
                        // The schedule is cleared before the conditions are checked, so each
                        // scheduled time triggers at most one attempt even when the conditions
                        // fail.
                        _pendingReconnectAt = DateTime.MinValue;
                        // A reconnect is only attempted when there was no fatal login error,
                        // neither the gateway nor the agent is connected, no clientless session is
                        // running and both user and password are set.
                        if (Config.AutoReconnectOnDc
                            && !Proxy.LastLoginFatalError
                            && !Proxy.IsGatewayConnected
                            && !Proxy.IsAgentConnected
                            && !Proxy.IsClientlessMode
                            && !string.IsNullOrWhiteSpace(Config.AutoLoginUser)
                            && !string.IsNullOrEmpty(Config.AutoLoginPass))
                        {
                            // Any of the three sources is enough to reconnect clientless;
                            // otherwise the client-relaunch path needs auto-login enabled and a
                            // client directory.
                            bool wasCless = _reconnectAsClientless
                                         || Proxy.WasClientlessSession
                                         || Config.GetBool("StartClientlessMode", false);

                            if (wasCless) {
                                string connectErr;
                                if (Proxy.ConnectClientlessDirectly(Config.AutoLoginUser, Config.AutoLoginPass, out connectErr))
                                    AddLog("gold", "Otomatik Clientless yeniden bağlanma başlatıldı...");
                                else
                                    AddLog("warn", "Clientless yeniden bağlanma hatası: " + (connectErr ?? ""));
                            }
                            else if (Config.AutoLoginEnabled && !string.IsNullOrEmpty(ClientDir)) {
                                // Kills the bot's own client and waits 600 ms before launching a
                                // new one.
                                Proxy.KillOwnClient();
                                System.Threading.Thread.Sleep(600);
                                string relErr;
                                if (Proxy.LaunchClient(ClientDir, out relErr))
                                    AddLog("gold", "Otomatik yeniden bağlanma başlatıldı → sro_client.exe yeniden açıldı.");
                                else
                                    AddLog("warn", "Yeniden bağlanma başarısız: " + relErr);
                            }
                        }
                    }

                    // ── Ayar kaydetme ──
                    if (_autoSaveDirty && DateTime.UtcNow >= _autoSaveDueAt)
                        FlushAutoSaveNow();

                    // ── Geri-al yazma ──
                    TickUndoCommit();

                    // Reconnect, autosave and undo run even when logged out; every step below
                    // needs an in-game character with a live agent connection.
                    if (!State.InGame || !Proxy.IsAgentConnected) continue;

                    lock (StateLock) UpdateInterpolatedPositionLocked(DateTime.Now);

                    if (_pendingAutoStartAt != DateTime.MinValue && DateTime.Now >= _pendingAutoStartAt) {
                        // A one-shot schedule like the reconnect one: it is cleared before the
                        // checks, so a failed condition does not retry.
                        _pendingAutoStartAt = DateTime.MinValue;
                        if (Config.AutoStartBotAfterLogin && !BotRunning && !State.IsJobOrFortressLocked) {
                            lock (StateLock) {
                                bool safeRegion = Db.IsSafeTownRegion(State.RegionId);
                                bool needArea = !Config.AreaConfigured;
                                // Recenters the hunt area when it was never set, or when the
                                // character is outside a safe town and more than 250 units away.
                                // Example: standing at (1000,1000) with the center at (1300,1000)
                                // gives a distance of 300, so the center moves; inside a safe town
                                // a configured center is kept.
                                if (needArea
                                    || (!safeRegion
                                        && Dist(State.WorldX, State.WorldY, Config.AreaCenterX, Config.AreaCenterY) > 250))
                                {
                                    Config.AreaCenterX = State.WorldX;
                                    Config.AreaCenterY = State.WorldY;
                                    Config.AreaConfigured = true;
                                }
                                State.SessionStart = DateTime.Now;
                            }
                            // BotRunning is set outside StateLock, after the area and session
                            // start are written.
                            BotRunning = true;
                            ResetSessionReturnTimers();
                            AddLog("green", "Otomatik giriş sonrası PvE bot başlatıldı!");
                            NotifyUi();
                        }
                    }

                    // While teleporting, or until the teleport guard time passes, protection and
                    // every later step are skipped.
                    if (State.IsTeleporting || DateTime.Now < _teleportGuardUntil) continue;
                    RunProtectionTick();

                    bool lockNow = State.IsJobOrFortressLocked;
                    // Acts only on a change of lock state; entering the lock aborts any running
                    // town routine.
                    if (lockNow != _lastLockNotice) {
                        _lastLockNotice = lockNow;
                        if (lockNow) TownLoop.Abort("Job / Jangan Kale koruması devrede");
                        NotifyUi();
                    }

                    DateTime now = DateTime.Now;

                    // ── Level-up bekleyen (350ms) ──
                    if (_pending3054LevelUpAt != DateTime.MinValue
                        && (now - _pending3054LevelUpAt).TotalMilliseconds >= 350)
                    {
                        byte newLevel = 0; ushort newStatPoints = 0; bool didHandle = false;
                        lock (StateLock) {
                            // The pending time is checked again under StateLock, so a level-up
                            // cleared meanwhile is not applied twice.
                            if (_pending3054LevelUpAt != DateTime.MinValue
                                && (now - _pending3054LevelUpAt).TotalMilliseconds >= 350)
                            {
                                _pending3054LevelUpAt = DateTime.MinValue;
                                _lastLevelUpHandledAt = now;
                                // The level is capped at 200, but experience is still reset, max
                                // experience is reloaded and 3 stat points are added even at the
                                // cap.
                                if (State.Level < 200)
                                    State.Level++;

                                State.Exp = 0;
                                State.MaxExp = Db.GetMaxExpForLevel(State.Level);
                                State.StatPoints += 3;

                                // HP and MP are refilled only when their maximum is known (above
                                // zero).
                                if (State.MaxHp > 0) State.CurHp = State.MaxHp;
                                if (State.MaxMp > 0) State.CurMp = State.MaxMp;

                                newLevel = State.Level;
                                newStatPoints = State.StatPoints;
                                didHandle = true;
                            }
                        }
                        // Callbacks and logging run after the lock is released, using the copied
                        // level and stat values.
                        if (didHandle) {
                            SkillUp.OnLevelUp();
                            StatParty.OnLevelUp();
                            AddLog("gold", $"★ SEVİYE ATLADI! Lv.{newLevel} (Kalan Stat: {newStatPoints})");
                            NotifyUi();
                        }
                    }

                    // ── Tick'ler (ölü değilken) ──
                    if (!State.IsDead) {
                        StatParty.TickAutoStat(now);
                        SkillUp.Tick(now);
                        Alchemy.Tick(now);
                        if (BotRunning)
                            StatParty.TickPartyMatch(now);
                    }

                    Conditions.Evaluate(now);
                    Mellezo.Tick(now);

                    // While the town routine is active and the character is alive, it owns the
                    // whole tick and PvE is skipped.
                    if (TownLoop.IsActive && !State.IsDead) { TownLoop.Tick(); continue; }
                    if (!BotRunning) continue;

                    if (State.IsDead) {
                        DateTime reviveCheckAt = DateTime.Now;
                        int waitResSec = Math.Max(0, Config.GetInt("Death_WaitResSec", 15));
                        // A sent rebirth is treated as lost after 6 seconds, which clears the flag
                        // and allows another attempt.
                        if (_rebirthSent && _lastRebirthSentAt != DateTime.MinValue
                            && (reviveCheckAt - _lastRebirthSentAt).TotalSeconds >= 6)
                            _rebirthSent = false;

                        // Revival waits Death_WaitResSec after death, 15 by default and never
                        // negative; with 15, a death at 12:00:00 allows the first try at 12:00:15.
                        if (!_rebirthSent && _diedAt != DateTime.MinValue &&
                            (reviveCheckAt - _diedAt).TotalSeconds >= waitResSec) {
                            // 1) ResScroll
                            if (Config.GetBool("Scroll_ResScroll", false) && reviveCheckAt >= _resScrollBackoffUntil) {
                                // The scroll is tried first, unless its backoff time has not
                                // passed or no scroll is found, in which case the town respawn
                                // below is used.
                                var res = FindItem(ItemKind.ResScroll);
                                if (res != null) {
                                    // Records this use as kind 6 with its time before the item is
                                    // used.
                                    _lastTrackedUseKind = 6; _lastTrackedUseAt = reviveCheckAt;
                                    UseInventoryItem(res);
                                    _rebirthSent = true;
                                    _lastRebirthSentAt = reviveCheckAt;
                                    _pendingTownAfterRebirth = BotRunning;
                                    AddLog("gold", "✦ Resurrection Scroll ile otomatik dirilme gönderildi!");
                                    // Skips the town respawn, so only one revival request is sent
                                    // per pass.
                                    continue;
                                }
                            }
                            // 2) Şehirde yeniden doğ
                            if (Config.AutoReturnAfterDeath) {
                                // Sends a packet with opcode 0x3053 and one byte of 1 to the agent
                                // server; the log line calls this the town respawn, after which
                                // the town trip is flagged.
                                var packet = new SilkroadPacket(0x3053, false, false);
                                packet.WriteByte(1);
                                Proxy.SendToAgentServer(packet);
                                _rebirthSent = true;
                                _lastRebirthSentAt = reviveCheckAt;
                                _pendingTownAfterRebirth = true;
                                AddLog("gold", "Şehirde otomatik yeniden doğuluyor → Alışveriş sonrası slota dönülecek.");
                            }
                        }
                        // A dead character never reaches the PvE tick, whether or not a revival
                        // was sent.
                        continue;
                    }

                    RunPveTick();
                } catch { }
            }
        }
        /// <summary>
        /// Counts a buff as active for 25 s after its local use, covering the delay before the
        /// server reports it. After that, it checks active buffs whose skill code contains the
        /// token and does not start with MSKILL_. A buff stays active until its duration minus 5 s,
        /// but at least 30 s; a skill with no duration counts as 1800 s. Example: DurationMs 20000
        /// gives 20 − 5 = 15 s, raised to 30 s after the buff's time.
        /// </summary>
        private bool IsScrollBuffActiveLocked(string skillCodeToken, DateTime localUsedAt, DateTime now) {
            if ((now - localUsedAt).TotalSeconds < 25.0) return true;

            foreach (var kv in State.ActiveBuffs) {
                SkillEntry skill;
                if (Db.Skills.TryGetValue(kv.Key, out skill)
                    && !string.IsNullOrEmpty(skill.Code)
                    && !skill.Code.StartsWith("MSKILL_", StringComparison.OrdinalIgnoreCase)
                    && skill.Code.IndexOf(skillCodeToken, StringComparison.OrdinalIgnoreCase) >= 0) {
                    double skillDurSec = skill.DurationMs > 0 ? skill.DurationMs / 1000.0 : 1800.0;
                    if ((now - kv.Value).TotalSeconds < Math.Max(30.0, skillDurSec - 5.0)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A null or dead mob never counts; only the listed rarity values do.
        /// </summary>
        private static bool IsToughMob(TrackedMob m) {
            return m != null && !m.IsDead && (m.Rarity == 3 || m.Rarity == 4 || m.Rarity == 5 || m.Rarity >= 16);
        }

        /// <summary>
        /// Only looks at slots 13 and up with a nonzero quantity, a code, and type values 3, 13 and
        /// 1. It returns the first item matching the preferred token right away; otherwise it
        /// returns the first item that matched the fallback token, in the order the dictionary
        /// enumerates, or null. An empty token never matches.
        /// </summary>
        private InventoryItem FindScrollItemLocked(string preferToken, string fallbackToken) {
            InventoryItem fallback = null;
            foreach (var item in State.Inventory.Values) {
                if (item.Slot < 13 || item.Quantity == 0) continue;
                if (item.Meta == null || string.IsNullOrEmpty(item.Meta.Code)) continue;
                if (item.Meta.Type2 != 3 || item.Meta.Type3 != 13 || item.Meta.Type4 != 1) continue;

                if (!string.IsNullOrEmpty(preferToken)
                    && item.Meta.Code.IndexOf(preferToken, StringComparison.OrdinalIgnoreCase) >= 0)
                    return item;

                if (fallback == null
                    && !string.IsNullOrEmpty(fallbackToken)
                    && item.Meta.Code.IndexOf(fallbackToken, StringComparison.OrdinalIgnoreCase) >= 0)
                    fallback = item;
            }
            return fallback;
        }

        /// <summary>
        /// Returns 0 when no skill can be found, so callers must treat 0 as none.
        /// </summary>
        private uint ResolveDevilSkillLocked() {
            // 1) First learned active Nasrun skill.
            foreach (uint skillId in State.LearnedSkills) {
                SkillEntry s;
                if (Db.Skills.TryGetValue(skillId, out s) && s.IsActive
                    && !string.IsNullOrEmpty(s.Code)
                    && (s.Code.StartsWith("SKILL_MALL_NASRUN_", StringComparison.OrdinalIgnoreCase)
                        || s.Code.StartsWith("SKILL_EVENT_NASRUN_", StringComparison.OrdinalIgnoreCase)))
                    return skillId;
            }

            // 2) Equipped Nasrun item → matching Nasrun skill.
            if (State.EquippedNasrun == null || State.EquippedNasrun.Meta == null
                || string.IsNullOrEmpty(State.EquippedNasrun.Meta.Code))
                return 0;

            string itemCode = State.EquippedNasrun.Meta.Code;
            bool isEvent = itemCode.StartsWith("ITEM_EVENT_", StringComparison.OrdinalIgnoreCase);
            // Event items map only to skill 31141, and only when the database has it.
            if (isEvent) {
                return Db.Skills.ContainsKey(31141) ? 31141u : 0u;
            }

            // _BLUE is checked before _YELLOW, so a code containing both gets the blue suffix.
            string col = itemCode.IndexOf("_BLUE", StringComparison.OrdinalIgnoreCase) >= 0 ? "_BLUE_01"
                        : itemCode.IndexOf("_YELLOW", StringComparison.OrdinalIgnoreCase) >= 0 ? "_YELLOW_01"
                        : "_01";
            // Plus 0–3 gives tier 0, 4–6 tier 1, 7 and up tier 2; example: a yellow item at +5
            // targets SKILL_MALL_NASRUN_THEDEVILCONFUSION_YELLOW_01.
            int rankTier = State.EquippedNasrun.Plus >= 7 ? 2 : (State.EquippedNasrun.Plus >= 4 ? 1 : 0);
            string[] codes = new[] {
                "SKILL_MALL_NASRUN_ECCENTRICDEMON" + col,
                "SKILL_MALL_NASRUN_THEDEVILCONFUSION" + col,
                "SKILL_MALL_NASRUN_DESTROYTHEDEVIL" + col
            };
            string targetCode = codes[rankTier];
            // Scans every skill for an exact code match, ignoring case; skill 31142 is the
            // fallback when none matches.
            var hit = Db.Skills.Values.FirstOrDefault(s => string.Equals(s.Code, targetCode, StringComparison.OrdinalIgnoreCase));
            if (hit != null) return hit.Id;

            return Db.Skills.ContainsKey(31142) ? 31142u : 0u;
        }
    }
}
