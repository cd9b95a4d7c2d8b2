/*
 * Automatically levels up masteries and learns skills for the character. Tick reads the character
 * state and the skill database, picks at most one mastery level-up and one skill, and sends one
 * packet per call, taking turns between the two when both are ready. Sending a learn opens a 2.2 s
 * in-flight window and marks the lower learned levels of that skill as outdated. OnMasteryAck and
 * OnSkillLearnAck then clear the window, keep or undo those marks, and put a failed id on a
 * cooldown. Cooldowns, marks, last-sent ids and the window sit under _cdLock, while character
 * state is read under the bot's StateLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TorleTia.Core
{
    /// <summary>
    /// Called from Tick and from the manual request methods; the acks come back separately through
    /// OnMasteryAck and OnSkillLearnAck.
    /// </summary>
    public sealed class AutoSkillUpController
    {
        /// <summary>
        /// Supplies the skill database, character state, config, proxy and log that every step
        /// reads or writes.
        /// </summary>
        private readonly BotEngine _bot;
        /// <summary>
        /// Time of the last packet Tick sent; Tick sends nothing until 950 ms have passed since.
        /// The manual methods don't update it.
        /// </summary>
        private DateTime _lastSent = DateTime.MinValue;
        /// <summary>
        /// Guards both cooldown maps, the outdated-id sets, the last-sent ids, the in-flight time
        /// and writes to ObservedServerMasteryCap.
        /// </summary>
        private readonly object _cdLock = new object();
        /// <summary>
        /// Mastery id mapped to the time before which Tick skips it; set 45 s ahead by a failed
        /// mastery ack.
        /// </summary>
        private readonly Dictionary<uint, DateTime> _masteryCooldownUntil = new Dictionary<uint, DateTime>();
        /// <summary>
        /// Skill id mapped to its skip-until time; set 60 s ahead by a failed learn ack.
        /// </summary>
        private readonly Dictionary<uint, DateTime> _skillCooldownUntil = new Dictionary<uint, DateTime>();

        /// <summary>
        /// Ids of the last requests, used when an ack reports id 0; 0 means nothing is pending.
        /// </summary>
        private uint _lastSentMasteryId = 0;
        private uint _lastSentSkillId = 0;

        /// <summary>
        /// No new learn goes out before this time; cleared by any learn ack.
        /// </summary>
        private DateTime _skillUpgradeInFlightUntil = DateTime.MinValue;

        /// <summary>
        /// Learned lower levels of skills being upgraded, exposed through IsSkillIdLockedOutdated.
        /// A successful ack keeps them here; a failed ack removes only the ones from the latest
        /// request.
        /// </summary>
        private readonly HashSet<uint> _lockedOutdatedSkillIds = new HashSet<uint>();
        /// <summary>
        /// The ids the latest BeginSkillLearnLock added, so a failed ack can undo exactly those.
        /// </summary>
        private readonly List<uint> _pendingLockedPrevIds = new List<uint>();
        /// <summary>
        /// Volatile because other threads read it through WantsSafeUpgradeWindow. It is true while
        /// a skill is ready but no safe window is open and no mastery could be sent instead.
        /// </summary>
        private volatile bool _wantsSafeUpgradeWindow;
        /// <summary>
        /// Set after a mastery send so that the next Tick with both kinds ready learns the skill.
        /// </summary>
        private bool _preferSkillTurn;

        /// <summary>
        /// Smallest total mastery reported with a failed ack of error 0x3805; Tick caps the total
        /// at it when it is above 0.
        /// </summary>
        public int ObservedServerMasteryCap { get; private set; } = 0;

        public AutoSkillUpController(BotEngine bot)
        {
            _bot = bot;
        }

        public bool IsSkillUpgradeInFlight(DateTime now)
        {
            // Example: a learn sent at 10:00:00.000 keeps this true until 10:00:02.200, unless an
            // ack comes first.
            lock (_cdLock) { return now < _skillUpgradeInFlightUntil; }
        }

        public bool WantsSafeUpgradeWindow => _wantsSafeUpgradeWindow;

        public bool IsSkillIdLockedOutdated(uint skillId)
        {
            // Id 0 is never marked outdated.
            if (skillId == 0) return false;
            lock (_cdLock) { return _lockedOutdatedSkillIds.Contains(skillId); }
        }

        /// <summary>
        /// Clears per-character request state; the cooldown maps are left as they are.
        /// </summary>
        public void ResetOnCharData()
        {
            lock (_cdLock)
            {
                _skillUpgradeInFlightUntil = DateTime.MinValue;
                _lockedOutdatedSkillIds.Clear();
                _pendingLockedPrevIds.Clear();
                _wantsSafeUpgradeWindow = false;
                _lastSentMasteryId = 0;
                _lastSentSkillId = 0;
                ObservedServerMasteryCap = 0;
            }
        }

        /// <summary>
        /// Marks a learn as pending. Every learned skill in the target's group, other than the
        /// target itself, becomes outdated. The in-flight window opens even when the target isn't
        /// in the database; in that case no ids are marked. Earlier marks stay, but the pending
        /// list holds only this request's ids.
        /// </summary>
        public void BeginSkillLearnLock(uint targetSkillId)
        {
            if (targetSkillId == 0) return;

            var prevIds = new List<uint>();

            // The database lookup runs outside StateLock; only the walk over LearnedSkills holds
            // it.
            if (_bot.Db.Skills.TryGetValue(targetSkillId, out var target))
            {
                lock (_bot.StateLock)
                {
                    foreach (var learnedId in _bot.State.LearnedSkills)
                    {
                        if (learnedId == targetSkillId) continue;
                        if (!_bot.Db.Skills.TryGetValue(learnedId, out var s)) continue;

                        if (IsSameSkillGroup(s, target))
                            prevIds.Add(learnedId);
                    }
                }
            }

            lock (_cdLock)
            {
                _lastSentSkillId = targetSkillId;
                _pendingLockedPrevIds.Clear();
                foreach (var pid in prevIds)
                {
                    _lockedOutdatedSkillIds.Add(pid);
                    _pendingLockedPrevIds.Add(pid);
                }

                // 2.2 s for the ack to arrive before another learn may be sent.
                _skillUpgradeInFlightUntil = DateTime.Now.AddMilliseconds(2200);
                _wantsSafeUpgradeWindow = false;
            }
        }

        /// <summary>Two levels of one skill: the same group id when both have one, else the same group name.</summary>
        internal static bool IsSameSkillGroup(SkillEntry s, SkillEntry target)
        {
            // Example: group ids 7 and 7 match, and 7 and 8 don't, even when the names agree.
            // Group ids 0 and 7 fall back to comparing names case-insensitively. An empty target
            // name never matches.
            return (target.GroupId > 0 && s.GroupId > 0)
                ? (s.GroupId == target.GroupId)
                : (!string.IsNullOrEmpty(target.Group) &&
                   string.Equals(s.Group, target.Group, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Opcode 0x70A2, followed by the mastery id and the byValue byte.
        /// </summary>
        public static SilkroadPacket BuildMasteryUpPacket(uint masteryId, byte byValue = 1)
        {
            var p = new SilkroadPacket(0x70A2, false, false);
            p.WriteUInt(masteryId);
            p.WriteByte(byValue);
            return p;
        }

        public static SilkroadPacket BuildLearnSkillPacket(uint skillId)
        {
            // Opcode 0x70A1, followed by the skill id only.
            var p = new SilkroadPacket(0x70A1, false, false);
            p.WriteUInt(skillId);
            return p;
        }

        /// <summary>
        /// Records only the id, so an ack with id 0 can still resolve it. It sets no window and no
        /// cooldown.
        /// </summary>
        public void RecordManualMasteryRequest(uint masteryId)
        {
            lock (_cdLock) { _lastSentMasteryId = masteryId; }
        }

        public void RecordManualSkillRequest(uint skillId)
        {
            // A manual learn takes the same outdated marks and in-flight window as an automatic
            // one.
            BeginSkillLearnLock(skillId);
        }

        /// <summary>
        /// Resolves the id from the ack or from the last request. Success lifts that mastery's
        /// cooldown. Failure sets a 45 s cooldown and, for error 0x3805, lowers the observed cap.
        /// Example: cap 0, failure at 280 gives 280; a later failure at 310 keeps 280.
        /// </summary>
        public void OnMasteryAck(bool success, uint masteryId, ushort errCode, int currentTotalMastery = 0)
        {
            lock (_cdLock)
            {
                uint mid = masteryId != 0 ? masteryId : _lastSentMasteryId;
                if (success)
                {
                    if (mid != 0) _masteryCooldownUntil.Remove(mid);
                }
                else
                {
                    if (errCode == 0x3805 && currentTotalMastery > 0)
                    {
                        ObservedServerMasteryCap = (ObservedServerMasteryCap > 0)
                            ? Math.Min(ObservedServerMasteryCap, currentTotalMastery)
                            : currentTotalMastery;
                    }

                    if (mid != 0) _masteryCooldownUntil[mid] = DateTime.Now.AddSeconds(45);
                }

                // Cleared in both cases, so a later ack with id 0 resolves to no mastery.
                _lastSentMasteryId = 0;
            }
        }

        /// <summary>
        /// On success the learned id loses its cooldown and any outdated mark, and the older levels
        /// stay marked. On failure the id cools down for 60 s and only this request's marks are
        /// removed. Either way the in-flight window closes at once.
        /// </summary>
        public void OnSkillLearnAck(bool success, uint skillId, ushort errCode)
        {
            lock (_cdLock)
            {
                uint sid = skillId != 0 ? skillId : _lastSentSkillId;
                if (success)
                {
                    if (sid != 0)
                    {
                        _skillCooldownUntil.Remove(sid);
                        _lockedOutdatedSkillIds.Remove(sid);
                    }
                    _pendingLockedPrevIds.Clear();
                }
                else
                {
                    if (sid != 0) _skillCooldownUntil[sid] = DateTime.Now.AddSeconds(60);

                    foreach (var pid in _pendingLockedPrevIds)
                        _lockedOutdatedSkillIds.Remove(pid);
                    _pendingLockedPrevIds.Clear();
                }

                _skillUpgradeInFlightUntil = DateTime.MinValue;
                _lastSentSkillId = 0;
            }
        }

        /// <summary>
        /// New skill points may make a failed request affordable, so every cooldown is lifted and
        /// retried on the next Tick.
        /// </summary>
        public void OnSkillPointsIncreased()
        {
            lock (_cdLock)
            {
                _masteryCooldownUntil.Clear();
                _skillCooldownUntil.Clear();
            }
        }

        public void OnLevelUp()
        {
            lock (_cdLock)
            {
                _masteryCooldownUntil.Clear();
                _skillCooldownUntil.Clear();
                // A European cap follows the character level in Tick (Level * 2), so the observed
                // cap is dropped for those characters only.
                if (_bot.State.IsEuropean)
                    ObservedServerMasteryCap = 0;
            }
        }

        public bool IsMasteryCoolingDown(uint mid, DateTime now)
        {
            lock (_cdLock)
            {
                // An id with no entry is never cooling down.
                return _masteryCooldownUntil.TryGetValue(mid, out var t) && now < t;
            }
        }

        public bool IsSkillCoolingDown(uint sid, DateTime now)
        {
            lock (_cdLock)
            {
                return _skillCooldownUntil.TryGetValue(sid, out var t) && now < t;
            }
        }

        /// <summary>
        /// Parses the AutoSkillGroups key. Items are split on ',', ';' or '|', trimmed, and empty
        /// ones dropped; matching ignores case. Example: "Fire, ice;;FIRE" gives {Fire, ice}.
        /// </summary>
        public HashSet<string> GetSelectedAutoSkillGroups()
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string raw = _bot.Config.GetStr("AutoSkillGroups", "");

            if (string.IsNullOrWhiteSpace(raw)) return set;

            foreach (var part in raw.Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var v = part.Trim();
                if (v.Length > 0)
                    set.Add(v);
            }

            return set;
        }

        /// <summary>
        /// Writes the set back comma-joined and sorted case-insensitively, so ';' or '|' separators
        /// become ','.
        /// </summary>
        public void SetSkillGroupAuto(string group, bool enabled)
        {
            if (string.IsNullOrWhiteSpace(group)) return;

            var set = GetSelectedAutoSkillGroups();
            if (enabled) set.Add(group.Trim());
            else set.Remove(group.Trim());

            _bot.Config.SetStr(
                "AutoSkillGroups",
                string.Join(",", set.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            );
        }

        /// <summary>Adds the group to the auto-learn list, or removes it when it is already there.</summary>
        public void ToggleSkillUpGroup(string group)
        {
            if (string.IsNullOrWhiteSpace(group)) return;
            SetSkillGroupAuto(group, !GetSelectedAutoSkillGroups().Contains(group.Trim()));
        }

        /// <summary>Logs the selected mastery's level and how many of its skill groups are learned or auto.</summary>
        public void InspectSilkroadSkillGroup(uint masteryId)
        {
            // Groups this mastery's skills by group name; skills without a name are left out.
            var auto = GetSelectedAutoSkillGroups();
            var groups = _bot.Db.Skills.Values
                .Where(s => s.MasteryId == (int)masteryId && !string.IsNullOrEmpty(s.Group))
                .GroupBy(s => s.Group, StringComparer.OrdinalIgnoreCase)
                .ToList();
            byte lvl;
            int learned;
            lock (_bot.StateLock)
            {
                _bot.State.Masteries.TryGetValue(masteryId, out lvl);
                // A group counts as learned when any of its levels is learned. The level stays 0
                // if the mastery isn't known.
                learned = groups.Count(g => g.Any(s => _bot.State.LearnedSkills.Contains(s.Id)));
            }
            _bot.AddLog("info", string.Format("Mastery #{0} · Lv.{1} · {2} skill grubu ({3} öğrenildi, {4} otomatik).",
                masteryId, lvl, groups.Count, learned, groups.Count(g => auto.Contains(g.Key))));
        }

        /// <summary>Sends one mastery level-up by hand.</summary>
        public Task<bool> UpgradeMasteryAsync(uint masteryId)
        {
            // Unlike learning, this checks no in-flight or safe window before sending.
            if (masteryId == 0 || !_bot.State.InGame) return Task.FromResult(false);
            RecordManualMasteryRequest(masteryId);
            _bot.Proxy.SendToAgentServer(BuildMasteryUpPacket(masteryId, 1));
            _bot.AddLog("info", "Mastery yükseltme gönderildi (#" + masteryId + ").");
            return Task.FromResult(true);
        }

        /// <summary>
        /// Learns a skill by hand. Like the automatic path it waits, up to 3 s, for a moment with no
        /// cast in flight, since a learn packet right after a cast gets the session dropped.
        /// </summary>
        public async Task<bool> LearnSkillAsync(uint skillId)
        {
            if (skillId == 0 || !_bot.State.InGame) return false;
            // Polls up to 30 times at 100 ms.
            for (int i = 0; i < 30 && (IsSkillUpgradeInFlight(DateTime.Now) || !_bot.IsSafeWindowForSkillUpgrade(DateTime.Now)); i++)
                await Task.Delay(100).ConfigureAwait(false);
            // Checked once more after the loop, since the last wait may end while still blocked.
            if (IsSkillUpgradeInFlight(DateTime.Now) || !_bot.IsSafeWindowForSkillUpgrade(DateTime.Now))
            {
                _bot.AddLog("warn", "Skill öğrenme ertelendi: karakter şu an skill kullanıyor, tekrar deneyin.");
                return false;
            }
            // Opens the in-flight window before the send, so Tick sends no learn of its own
            // meanwhile.
            RecordManualSkillRequest(skillId);
            _bot.Proxy.SendToAgentServer(BuildLearnSkillPacket(skillId));
            _bot.AddLog("info", "Skill öğrenme gönderildi (#" + skillId + ").");
            return true;
        }

        /// <summary>
        /// Reads State without locking; Tick calls it while holding StateLock. Every condition must
        /// hold. The second mastery must reach its level. STR and INT are checked only when the
        /// character's value is above 0. Race 3 passes, and otherwise 1 must be European and 0
        /// non-European. Each non-zero required skill needs a learned skill with that GroupId at
        /// the required level (at least 1). Example: ReqLearnSkill1 = 500 at level 3 needs a
        /// learned skill of group 500 at level 3 or higher.
        /// </summary>
        public bool IsPrerequisiteMetLocked(SkillEntry sk)
        {
            if (sk == null) return false;

            if (sk.ReqCommonMastery2 > 0)
            {
                if (!_bot.State.Masteries.TryGetValue((uint)sk.ReqCommonMastery2, out var lvl) || lvl < sk.ReqCommonMasteryLevel2)
                    return false;
            }

            // A stat of 0 is taken as not yet known, and the check passes.
            if (sk.ReqCommonStr > 0 && _bot.State.Strength > 0 && _bot.State.Strength < sk.ReqCommonStr)
                return false;

            if (sk.ReqCommonInt > 0 && _bot.State.Intellect > 0 && _bot.State.Intellect < sk.ReqCommonInt)
                return false;

            if (sk.ReqLearnRace != 3)
            {
                byte rc = _bot.State.IsEuropean ? (byte)1 : (byte)0;
                if (sk.ReqLearnRace != rc) return false;
            }

            for (int k = 0; k < 3; k++)
            {
                uint reqSkill = k == 0 ? sk.ReqLearnSkill1 : (k == 1 ? sk.ReqLearnSkill2 : sk.ReqLearnSkill3);
                if (reqSkill == 0) continue;

                int reqLvl = Math.Max(1, k == 0 ? sk.ReqLearnSkillLevel1 : (k == 1 ? sk.ReqLearnSkillLevel2 : sk.ReqLearnSkillLevel3));
                bool ok = false;

                foreach (var owned in _bot.State.LearnedSkills)
                {
                    if (_bot.Db.Skills.TryGetValue(owned, out var os) &&
                        os.GroupId > 0 &&
                        os.GroupId == (int)reqSkill &&
                        os.Level >= reqLvl)
                    {
                        ok = true;
                        break;
                    }
                }

                if (!ok) return false;
            }

            return true;
        }

        public void Tick(DateTime now)
        {
            if (!_bot.State.InGame || !_bot.Proxy.IsAgentConnected) return;

            // With auto-up off, a job or fortress lock, or death, no safe window is requested.
            if (!_bot.Config.AutoMasterySkillUp || _bot.State.IsJobOrFortressLocked || _bot.State.IsDead)
            {
                _wantsSafeUpgradeWindow = false;
                return;
            }

            if (IsSkillUpgradeInFlight(now)) return;

            // Leaves at least 950 ms between automatic sends.
            if ((now - _lastSent).TotalMilliseconds < 950) return;

            uint curSp = _bot.State.SkillPoints;
            uint masteryAct = 0;

            // The detected cap level, never below 80.
            int capLv = Math.Max(80, _bot.Db.DetectedCapLevel);
            // European total: Level * 2, at most 240 (level 50 gives 100). Otherwise 360 from cap
            // level 120, 330 from 110, else 300.
            int masteryTotalCap = _bot.State.IsEuropean
                ? Math.Min(240, _bot.State.Level * 2)
                : (capLv >= 120 ? 360 : capLv >= 110 ? 330 : 300);

            if (ObservedServerMasteryCap > 0)
                masteryTotalCap = Math.Min(masteryTotalCap, ObservedServerMasteryCap);

            lock (_bot.StateLock)
            {
                int totalM = _bot.State.Masteries.Values.Sum(v => (int)v);
                // Mastery_Gap is clamped to 0..9. Each mastery may reach the character level minus
                // the gap, at most capLv and at least 0. Example: level 60 with gap 3 allows 57.
                int gapVal = Math.Max(0, Math.Min(9, _bot.Config.GetInt("Mastery_Gap", 0)));
                int maxMasteryLevel = Math.Max(0, Math.Min(capLv, _bot.State.Level - gapVal));

                // Picks the lowest-level mastery in AutoMasteryIds that is not cooling down, is
                // below the limit and is affordable. An unknown mastery counts as level 0. Since
                // the comparison is strict, ties keep the earlier id in list order.
                if (totalM < masteryTotalCap)
                {
                    int lowest = int.MaxValue;
                    foreach (uint mId in _bot.Config.AutoMasteryIds)
                    {
                        if (IsMasteryCoolingDown(mId, now)) continue;
                        _bot.State.Masteries.TryGetValue(mId, out byte lvl);
                        if (lvl < maxMasteryLevel)
                        {
                            // Cost is looked up by the current level.
                            uint cost = _bot.Db.GetMasterySpCostForUpgrade(lvl);
                            if (curSp >= cost && lvl < lowest)
                            {
                                lowest = lvl;
                                masteryAct = mId;
                            }
                        }
                    }
                }
            }

            uint skillAct = 0;
            if (curSp > 0)
            {
                var selectedGroups = GetSelectedAutoSkillGroups();

                lock (_bot.StateLock)
                {
                    // Highest learned level per group id and per group name, so each group is
                    // checked for only its next level.
                    var topByGroupId = new Dictionary<int, SkillEntry>();
                    var topByGroupName = new Dictionary<string, SkillEntry>(StringComparer.OrdinalIgnoreCase);

                    foreach (var sId in _bot.State.LearnedSkills)
                    {
                        if (!_bot.Db.Skills.TryGetValue(sId, out var sk)) continue;

                        if (sk.GroupId > 0)
                        {
                            if (!topByGroupId.TryGetValue(sk.GroupId, out var prev) || sk.Level > prev.Level)
                                topByGroupId[sk.GroupId] = sk;
                        }

                        if (!string.IsNullOrEmpty(sk.Group))
                        {
                            if (!topByGroupName.TryGetValue(sk.Group, out var prev) || sk.Level > prev.Level)
                                topByGroupName[sk.Group] = sk;
                        }
                    }

                    // First pass: the next level of a learned skill. Name-only groups are added
                    // only when their top entry has no group id, so no group is checked twice.
                    foreach (var cur in topByGroupId.Values.Concat(topByGroupName.Values.Where(x => x.GroupId <= 0)))
                    {
                        if (_bot.State.Masteries.TryGetValue((uint)cur.MasteryId, out byte mLvl))
                        {
                            // The next level is in the same group, exactly one level up, allowed
                            // by the mastery level and capLv, and affordable. The first match in
                            // database order is taken.
                            var nextS = _bot.Db.Skills.Values.FirstOrDefault(s =>
                                s.ReqLearnSp > 0 &&
                                (cur.GroupId > 0
                                    ? s.GroupId == cur.GroupId
                                    : string.Equals(s.Group, cur.Group, StringComparison.OrdinalIgnoreCase)) &&
                                s.Level == cur.Level + 1 &&
                                s.ReqMasteryLvl <= mLvl &&
                                s.ReqMasteryLvl <= capLv &&
                                curSp >= (uint)s.ReqLearnSp);

                            if (nextS != null && !_bot.State.LearnedSkills.Contains(nextS.Id) &&
                                !IsSkillCoolingDown(nextS.Id, now) && IsPrerequisiteMetLocked(nextS))
                            {
                                skillAct = nextS.Id;
                                break;
                            }
                        }
                    }

                    // Second pass, only if nothing was found: level 1 of a selected group not yet
                    // learned by name. _BASE_ codes are skipped, and the lowest mastery
                    // requirement wins, then the lowest id.
                    if (skillAct == 0 && selectedGroups.Count > 0)
                    {
                        foreach (var grp in selectedGroups)
                        {
                            if (topByGroupName.ContainsKey(grp)) continue;

                            var firstSkill = _bot.Db.Skills.Values
                                .Where(s => s.ReqLearnSp > 0 &&
                                            s.Level == 1 &&
                                            string.Equals(s.Group, grp, StringComparison.OrdinalIgnoreCase) &&
                                            !(s.GroupId > 0 && topByGroupId.ContainsKey(s.GroupId)) &&
                                            s.ReqMasteryLvl <= capLv &&
                                            !s.Code.Contains("_BASE_"))
                                .OrderBy(s => s.ReqMasteryLvl)
                                .ThenBy(s => s.Id)
                                .FirstOrDefault();

                            // The mastery must be known and high enough; a group whose mastery
                            // isn't learned is skipped.
                            if (firstSkill != null && !IsSkillCoolingDown(firstSkill.Id, now) &&
                                _bot.State.Masteries.TryGetValue((uint)firstSkill.MasteryId, out var gLvl) &&
                                gLvl >= firstSkill.ReqMasteryLvl &&
                                curSp >= (uint)firstSkill.ReqLearnSp &&
                                IsPrerequisiteMetLocked(firstSkill))
                            {
                                skillAct = firstSkill.Id;
                                break;
                            }
                        }
                    }

                    // Third pass: any level-1 skill of each auto mastery that has a level above 0.
                    // AutoMasteryIds order decides which mastery comes first.
                    if (skillAct == 0 && _bot.Config.AutoLearnNewSkills && _bot.Config.AutoMasteryIds.Count > 0)
                    {
                        foreach (var mid in _bot.Config.AutoMasteryIds)
                        {
                            if (!_bot.State.Masteries.TryGetValue(mid, out byte mLvl) || mLvl == 0) continue;

                            var base1 = _bot.Db.Skills.Values
                                .Where(s => s.MasteryId == (int)mid &&
                                            s.Level == 1 &&
                                            s.ReqLearnSp > 0 &&
                                            s.ReqMasteryLvl <= mLvl &&
                                            s.ReqMasteryLvl <= capLv &&
                                            !string.IsNullOrEmpty(s.Group) &&
                                            !topByGroupName.ContainsKey(s.Group) &&
                                            !(s.GroupId > 0 && topByGroupId.ContainsKey(s.GroupId)) &&
                                            !s.Code.Contains("_BASE_") &&
                                            curSp >= (uint)s.ReqLearnSp &&
                                            !IsSkillCoolingDown(s.Id, now) &&
                                            IsPrerequisiteMetLocked(s))
                                .OrderBy(s => s.ReqMasteryLvl)
                                .ThenBy(s => s.Id)
                                .FirstOrDefault();

                            if (base1 != null)
                            {
                                skillAct = base1.Id;
                                break;
                            }
                        }
                    }
                }
            }

            // Example: with both ready and _preferSkillTurn false, the mastery goes out and the
            // flag turns true. The next Tick then sends the skill and resets the flag. With only
            // one kind ready, that one is sent.
            bool preferSkill = skillAct != 0 && (masteryAct == 0 || _preferSkillTurn);
            if (masteryAct != 0 && !preferSkill)
            {
                _preferSkillTurn = true;
                _wantsSafeUpgradeWindow = false;
                lock (_cdLock) { _lastSentMasteryId = masteryAct; }
                _bot.Proxy.SendToAgentServer(BuildMasteryUpPacket(masteryAct, 1));
                _lastSent = now;
            }
            else if (skillAct != 0)
            {
                // Outside a safe window a learn is held back. A ready mastery is sent instead;
                // otherwise the flag asks for a window, and _lastSent is left so the next Tick
                // checks again.
                if (!_bot.IsSafeWindowForSkillUpgrade(now))
                {
                    if (masteryAct != 0)
                    {
                        _preferSkillTurn = true;
                        lock (_cdLock) { _lastSentMasteryId = masteryAct; }
                        _bot.Proxy.SendToAgentServer(BuildMasteryUpPacket(masteryAct, 1));
                        _lastSent = now;
                    }
                    else
                    {
                        _wantsSafeUpgradeWindow = true;
                    }
                    return;
                }

                _preferSkillTurn = false;
                // The marks and window are taken before sending, so an ack that arrives quickly
                // finds them in place.
                BeginSkillLearnLock(skillAct);
                _bot.Proxy.SendToAgentServer(BuildLearnSkillPacket(skillAct));
                _lastSent = now;
            }
            else
            {
                // Nothing is ready, so the turn and the window request are reset.
                _preferSkillTurn = false;
                _wantsSafeUpgradeWindow = false;
            }
        }
    }
}
