/*
 * The hunting step the tick loop runs while the bot is on and the character is alive. Each pass
 * sends the pet after drops, drives a weapon swap that a buff started, then, once the action pace
 * allows, checks the return-to-town triggers, steps away from avoided mobs, follows the traced
 * player, keeps the speed buff, buffs and imbue up, attacks the best mob (berserk first when it
 * is due), picks drops, dismantles or drops filtered items on the spot and otherwise patrols the
 * area. A target that takes no damage for a while is reported to AntiStuck and left. Casts are
 * held back while the skill-up controller waits for a safe window.
 */
using System;
using System.Linq;

namespace TorleTia.Core
{
    public sealed partial class BotEngine : IDisposable
    {
        private uint _pveTargetUid;
        private uint _pveTargetHp;
        private DateTime _pveTargetProgressAt;
        private int _pickCmdRepeats;
        private DateTime _lastReturnCheckAt;
        private DateTime _spotDismantleSentAt;

        private void RunPveTick()
        {
            DateTime now = DateTime.Now;
            lock (StateLock)
            {
                // A cast with no reply after 2.5 s counts as settled, so it no longer blocks swaps,
                // berserk and skill upgrades.
                if (_pendingSkillCastId != 0 && (now - _pendingCastSentAt).TotalMilliseconds >= 2500) _pendingSkillCastId = 0;
            }

            TickPetPick(now);
            if (TickWeaponSwap(now)) return;
            if (now < _nextPveActionAt || now < _castingUntil) return;

            if ((now - _lastReturnCheckAt).TotalSeconds >= 1.0)
            {
                _lastReturnCheckAt = now;
                string reason = CheckPveReturnTriggers(now);
                if (reason != null) { TownLoop.StartReturnToTown(reason); return; }
            }

            var avoid = FindAvoidMobNearby(15.0);
            if (avoid != null)
            {
                // Steps 20 m straight away from the avoided mob.
                double dx = State.WorldX - avoid.WorldX, dy = State.WorldY - avoid.WorldY;
                double len = Math.Max(0.1, Math.Sqrt(dx * dx + dy * dy));
                WalkTo((float)(State.WorldX + dx / len * 20.0), (float)(State.WorldY + dy / len * 20.0));
                _lastAction = now;
                _nextPveActionAt = now.AddMilliseconds(900);
                return;
            }

            bool tracing = Config.TraceEnabled && !string.IsNullOrWhiteSpace(Config.TraceTargetName);
            if (tracing && TraceStep(now)) return;

            bool holdCasts = SkillUp.WantsSafeUpgradeWindow;
            if (!holdCasts && (TryCastSpeedBuffIfMissing(now) || TryCastBuffs(now))) return;

            var target = FindBestMob();
            if ((target == null || !target.IsAttackingPlayer) && TryPickDrop(now)) return;

            if (target != null)
            {
                if (NoProgressOnTarget(target, now)) return;
                lock (StateLock) { State.CurrentTargetId = target.UniqueId; State.CurrentTargetName = target.Name; }
                _hasPatrolTarget = false;
                AntiStuck.ResetWalkTracking();
                if (TryAutoActivateBerserk(target, now) || holdCasts || TryCastImbue(now)) return;

                uint sid;
                lock (StateLock) sid = SelectAttackSkillLocked(target, now);
                if (sid == 0) return;
                Db.Skills.TryGetValue(sid, out SkillEntry se);
                lock (StateLock) { _pendingSkillCastId = sid; _pendingTargetUid = target.UniqueId; _pendingCastSentAt = now; }
                CastSkill(sid, true, target.UniqueId);
                _lastAction = now;
                _nextPveActionAt = now.AddMilliseconds(Math.Max(400, (se != null ? se.CastTimeMs : 0) + 150));
                return;
            }

            lock (StateLock)
            {
                State.CurrentTargetId = 0;
                State.CurrentTargetName = "Yok";
            }
            _pveTargetUid = 0;
            if (TrySpotDismantle(now) || TryAutoDrop(now) || tracing) return;

            if (!Config.AreaConfigured) return;
            if (!_hasPatrolTarget || Dist(State.WorldX, State.WorldY, _patrolTargetX, _patrolTargetY) < 4.0
                || (now - _patrolTargetSetAt).TotalSeconds > 25)
                PickNextPatrolPoint(now);
            WalkStep(_patrolTargetX, _patrolTargetY, now);
        }

        /// <summary>One paced walk step; AntiStuck may hold it back or take over the recovery.</summary>
        private void WalkStep(float x, float y, DateTime now)
        {
            if (AntiStuck.IsSidestepping(now)) return;
            if (AntiStuck.CheckWalkStuck(x, y, now)) { _hasPatrolTarget = false; return; }
            // A move under way is only renewed every 2.5 s.
            if (_isMoving && (now - _lastAction).TotalSeconds < 2.5) return;
            WalkTo(x, y);
            _lastAction = now;
            _nextPveActionAt = now.AddMilliseconds(450);
        }

        private string CheckPveReturnTriggers(DateTime now)
        {
            if (Config.ReturnPickPetFull && PickPet.HasPickPet && PickPet.BagPercent >= 90)
                return "Pick Pet çantası %" + PickPet.BagPercent + " dolu";
            if (Config.ReturnLowArrow && CountItems(ItemKind.Arrow) == 0)
            {
                bool ranged;
                lock (StateLock) ranged = State.Inventory.TryGetValue(6, out var w) && w.Meta != null && w.Meta.Type3 == 6 && (w.Meta.Type4 == 6 || w.Meta.Type4 == 12);
                if (ranged) return "Ok / bolt bitti";
            }
            return CheckExtendedReturnTriggers(now, CountItems(ItemKind.HpPot), CountItems(ItemKind.MpPot));
        }

        /// <summary>
        /// Walks after the traced player (nearby players first, then party members) while more
        /// than 10 m away. Returns false when the player is close or not seen, so hunting goes on.
        /// </summary>
        private bool TraceStep(DateTime now)
        {
            string name = Config.TraceTargetName.Trim();
            float tx = 0, ty = 0;
            bool found = false;
            lock (StateLock)
            {
                var pl = PartyPet.NearbyPlayers.Values.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                if (pl != null) { tx = pl.WorldX; ty = pl.WorldY; found = true; }
                else
                {
                    var m = PartyPet.Members.Values.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (m != null && (m.WorldX != 0 || m.WorldY != 0)) { tx = m.WorldX; ty = m.WorldY; found = true; }
                }
            }
            if (!found || Dist(State.WorldX, State.WorldY, tx, ty) <= 10.0) return false;
            WalkStep(tx, ty, now);
            return true;
        }

        /// <summary>Casts the first configured buff that is learned, off, not pending and ready; a
        /// buff the current weapon or shield cannot use starts the staged weapon swap instead.</summary>
        private bool TryCastBuffs(DateTime now)
        {
            uint castId = 0;
            int delay = 850;
            lock (StateLock)
            {
                int eqMastery = DetectEquippedWeaponMasteryLocked();
                bool hasShield = IsShieldEquippedLocked();
                foreach (uint bid in Config.BuffSkillIds)
                {
                    if (!State.LearnedSkills.Contains(bid) || !Db.Skills.TryGetValue(bid, out var se)) continue;
                    if (!IsBuffDueLocked(bid, se, now)) continue;
                    bool needWeapon = !IsSkillCompatibleWithWeaponLocked(se, eqMastery);
                    bool needShield = IsShieldRequiredSkill(se) && !hasShield;
                    if (needWeapon || needShield)
                    {
                        if (TryBeginBuffWeaponSwapLocked(bid, se, needShield, needWeapon, now)) return true;
                        continue;
                    }
                    castId = bid;
                    delay = Math.Max(850, se.CastTimeMs + 220);
                    _pendingBuffCastAt[bid] = now;
                    break;
                }
            }
            if (castId == 0) return false;
            CastSkill(castId, false, 0);
            _lastAction = now;
            _nextPveActionAt = now.AddMilliseconds(delay);
            return true;
        }

        /// <summary>
        /// True when the buff is not running (same window as the speed buff: duration − 15 s,
        /// at least 20 s, or 240 s for short or unknown durations), was not sent in the last
        /// 3.5 s, is off cooldown and the MP suffices.
        /// </summary>
        private bool IsBuffDueLocked(uint id, SkillEntry se, DateTime now)
        {
            double dur = se.DurationMs > 20000 ? Math.Max(20.0, se.DurationMs / 1000.0 - 15.0) : 240.0;
            if (State.ActiveBuffs.TryGetValue(id, out DateTime st) && (now - st).TotalSeconds < dur) return false;
            if (_pendingBuffCastAt.TryGetValue(id, out DateTime pAt) && (now - pAt).TotalSeconds < 3.5) return false;
            if (State.SkillCooldowns.TryGetValue(id, out DateTime cd) && (now - cd).TotalMilliseconds < Math.Max(600, se.ReuseDelayMs + 40)) return false;
            return se.ConsumeMp <= 0 || State.CurMp == 0 || State.CurMp >= (uint)se.ConsumeMp;
        }

        private bool TryCastImbue(DateTime now)
        {
            uint id = Config.ImbueSkillId;
            if (id == 0) return false;
            lock (StateLock)
            {
                if (!State.LearnedSkills.Contains(id) || !Db.Skills.TryGetValue(id, out var se) || !IsBuffDueLocked(id, se, now)) return false;
                if (!IsSkillCompatibleWithWeaponLocked(se, DetectEquippedWeaponMasteryLocked())) return false;
                _pendingBuffCastAt[id] = now;
            }
            CastSkill(id, false, 0);
            _lastAction = now;
            _nextPveActionAt = now.AddMilliseconds(450);
            return true;
        }

        /// <summary>
        /// Runs the swap a buff started (TryBeginBuffWeaponSwapLocked): stage 1 puts the shield on,
        /// stage 2 casts the buff, stage 3 puts the main weapon back. A rejected move ends it.
        /// Returns true while a swap is under way, which holds back every other action.
        /// </summary>
        private bool TickWeaponSwap(DateTime now)
        {
            uint castId = 0;
            ushort rejected = 0;
            lock (StateLock)
            {
                if (_swapStage == 0) return false;
                rejected = _swapRejectedErr;
                if (rejected != 0) ResetWeaponSwapStateLocked();
                else if (now < _swapReadyAt) return true;
                else if (_swapStage == 1)
                {
                    SendSwapInventorySlots(Config.SecondaryShieldSlot, 7);
                    _swapStage = 2;
                    _swapReadyAt = now.AddMilliseconds(500);
                }
                else if (_swapStage == 2)
                {
                    castId = _pendingSwapBuffSkillId;
                    Db.Skills.TryGetValue(castId, out var se);
                    _pendingBuffCastAt[castId] = now;
                    _swapStage = 3;
                    _swapReadyAt = now.AddMilliseconds(Math.Max(900, (se != null ? se.CastTimeMs : 0) + 400));
                }
                else
                {
                    if (_swapNeedsRestoreWeapon)
                    {
                        // The main weapon sits where the secondary came from, or, after a shield
                        // pushed a two-handed weapon off, in some bag slot.
                        byte from = _swappedOutWeaponSlot;
                        if (from < 13)
                        {
                            var w = State.Inventory.Values.FirstOrDefault(i => i.Slot >= 13 && i.Meta != null && i.Meta.IsTwoHandedWeapon);
                            from = w != null ? w.Slot : (byte)255;
                        }
                        if (from != 255) SendSwapInventorySlots(from, 6);
                    }
                    ResetWeaponSwapStateLocked();
                    _nextPveActionAt = now.AddMilliseconds(500);
                }
            }
            if (rejected != 0)
            {
                AddLog("warn", "Buff için silah/kalkan değişimi reddedildi (0x" + rejected.ToString("X4") + ").");
                return false;
            }
            if (castId != 0) CastSkill(castId, false, 0);
            return true;
        }

        /// <summary>
        /// Leaves a target whose HP has not dropped for 15 s of standing and attacking, and reports
        /// it to AntiStuck, which keeps it off the target list.
        /// </summary>
        private bool NoProgressOnTarget(TrackedMob target, DateTime now)
        {
            // Walking up to the target counts as progress too.
            if (target.UniqueId != _pveTargetUid || target.CurHp < _pveTargetHp || _isMoving)
            {
                _pveTargetUid = target.UniqueId;
                _pveTargetHp = target.CurHp;
                _pveTargetProgressAt = now;
                return false;
            }
            if ((now - _pveTargetProgressAt).TotalSeconds < 15) return false;
            AntiStuck.ReportNoProgressOnTarget(target.UniqueId, now);
            AddLog("info", "Hedefe 15 sn hasar verilemedi, atlanıyor: " + target.Name);
            lock (StateLock) { if (State.CurrentTargetId == target.UniqueId) State.CurrentTargetId = 0; }
            _pveTargetUid = 0;
            return true;
        }

        /// <summary>Pet alımı: en iyi drop için pete toplama komutu verir.</summary>
        private void TickPetPick(DateTime now)
        {
            if (!PickPet.HasPickPet || now < _petPickBackoffUntil) return;
            var d = FindBestPetDrop(now);
            if (d == null || !PickPet.TryCommandPickDrop(d.UniqueId, now)) return;
            lock (StateLock) { _lastPetCmdAt = now; _lastPetCmdDropUid = d.UniqueId; }
        }

        /// <summary>
        /// Picks the best drop (0x7074 action 2 on the drop). The same drop is asked for again
        /// every 2.5 s, and after three tries it rests 30 s. A drop the pet was just sent to is
        /// left to the pet.
        /// </summary>
        private bool TryPickDrop(DateTime now)
        {
            var d = FindBestDrop(now);
            if (d == null) return false;
            lock (StateLock)
            {
                if (d.UniqueId == _lastPetCmdDropUid && (now - _lastPetCmdAt).TotalSeconds < 4.0) return false;
                if (d.UniqueId == _lastPickCmdDropUid)
                {
                    if ((now - _lastPickCmdAt).TotalMilliseconds < 2500) return true;
                    if (++_pickCmdRepeats >= 3)
                    {
                        _dropPickBackoffUntil[d.UniqueId] = now.AddSeconds(30);
                        _lastPickCmdDropUid = 0;
                        return false;
                    }
                }
                else
                {
                    _lastPickCmdDropUid = d.UniqueId;
                    _pickCmdRepeats = 0;
                }
                _lastPickCmdAt = now;
            }
            var pkt = new SilkroadPacket(0x7074, false, false);
            pkt.WriteByte(1);
            pkt.WriteByte(2);
            pkt.WriteByte(1);
            pkt.WriteUInt(d.UniqueId);
            Proxy.SendToAgentServer(pkt);
            _hasPatrolTarget = false;
            _lastAction = now;
            _nextPveActionAt = now.AddMilliseconds(600);
            return true;
        }

        /// <summary>
        /// Dismantles the next bag item the filter marks for dismantling with a rondo (0x7157), one
        /// at a time; the reply (OnSpotDismantleAck) clears the pending slot, and one with no reply
        /// for 6 s is skipped.
        /// </summary>
        private bool TrySpotDismantle(DateTime now)
        {
            if (now < _spotDismantleFullUntil || now < _spotDismantleNoRondoUntil) return false;
            InventoryItem target;
            byte rondoSlot;
            lock (StateLock)
            {
                if (_spotDismantlePendingSlot != 255)
                {
                    if ((now - _spotDismantleSentAt).TotalSeconds < 6) return false;
                    _spotDismantleSkipSlots.Add(_spotDismantlePendingSlot);
                    _spotDismantlePendingSlot = 255;
                }
                target = Alchemy.FindNextDismantleTarget();
                rondoSlot = target == null || _spotDismantleSkipSlots.Contains(target.Slot) ? (byte)255 : Alchemy.FindRondoSlot(false);
                if (rondoSlot == 255) return false;
                _spotDismantlePendingSlot = target.Slot;
                _spotDismantleSentAt = now;
            }
            Proxy.SendToAgentServer(AlchemyController.BuildDismantlePacket(target.Slot, rondoSlot));
            AddLog("info", "Slotta parçalanıyor: " + (target.Meta != null ? target.Meta.DisplayName : "#" + target.RefObjId));
            _lastAction = now;
            _nextPveActionAt = now.AddMilliseconds(900);
            return true;
        }

        /// <summary>
        /// Drops one bag item the filter marks "Yere At" (0x7034 type 7) every 1.2 s; a slot still
        /// holding the same item 3 s after its drop is skipped until it changes.
        /// </summary>
        private bool TryAutoDrop(DateTime now)
        {
            if ((now - _lastAutoDropAt).TotalMilliseconds < 1200) return false;
            InventoryItem item;
            lock (StateLock)
            {
                if (_lastAutoDropSlot != 255 && State.Inventory.ContainsKey(_lastAutoDropSlot))
                {
                    if ((now - _lastAutoDropAt).TotalSeconds < 3) return false;
                    _autoDropSkipSlots.Add(_lastAutoDropSlot);
                }
                _lastAutoDropSlot = 255;
                item = State.Inventory.Values.FirstOrDefault(i => i.Slot >= 13 && !_autoDropSkipSlots.Contains(i.Slot)
                    && ItemFilter.ShouldDrop(i.RefObjId) && !ItemFilter.IsProtectedEquipment(i));
                if (item == null) return false;
                _lastAutoDropSlot = item.Slot;
                _lastAutoDropAt = now;
            }
            var pkt = new SilkroadPacket(0x7034, false, false);
            pkt.WriteByte(7);
            pkt.WriteByte(item.Slot);
            Proxy.SendToAgentServer(pkt);
            _lastAction = now;
            _nextPveActionAt = now.AddMilliseconds(500);
            return true;
        }
    }
}
