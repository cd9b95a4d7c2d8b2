/*
 * Holds the decision and packet-sending helpers that the bot loop leans on while hunting. Attack
 * selection filters the configured skill list by weapon, shield, target type, mana and cooldown,
 * then takes one pass in priority order. Movement clamps each step and sends one of three move
 * packets depending on mount and region. Return checks run the configured triggers in a fixed
 * order and give back the first reason found. Several helpers read or write shared State under
 * StateLock, and the cursor, timer and party fields persist between calls so that triggers fire
 * once per window.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorleTia.Core
{
    /// <summary>
    /// Bölge Bot motoru:
    /// - Sürekli merkez-alan etrafında (7 noktalı) patrol
    /// - Görünen mob'a yaklaş + saldır
    /// - Düşen itemleri tara ve otomatik topla
    /// </summary>
    public sealed partial class BotEngine : IDisposable
    {
        /// <summary>
        /// Returns the skill id to cast on the target, or 0 when none fits right now. It reads
        /// State.Mobs, LearnedSkills and SkillCooldowns without taking StateLock itself, so callers
        /// must already hold it. The passes run in order: down-attack skills on a knocked-down
        /// target, then AoE skills when crowded, then the rotation from _attackSkillCursor.
        /// </summary>
        private uint SelectAttackSkillLocked(TrackedMob target, DateTime now)
        {
            // An empty AttackSkillIds list would make the modulo on the cursor below divide by
            // zero, so this early return also guards that.
            if (target == null || Config.AttackSkillIds.Count == 0) return 0;

            int attackCount = Config.AttackSkillIds.Count;

            // Rarity 3, 4 and anything from 16 up count as big targets here. They disable the
            // finisher rule and decide which SkillTargetFilter entries apply.
            bool isBigMob = target.Rarity == 3 || target.Rarity == 4 || target.Rarity >= 16;
            // Multiplying in ulong before dividing keeps the percentage exact. For example, CurHp
            // 300 and MaxHp 1000 give 30, which is at or under a finisher setting of 30. MaxHp of
            // 0 is excluded so the division never runs on it.
            bool lowHp = Config.MobFinisherHpPercent > 0 && !isBigMob && target.MaxHp > 0 && (target.CurHp * 100UL / target.MaxHp) <= (ulong)Config.MobFinisherHpPercent;
            // A knockdown only counts while its KnockedDownUntil time is still ahead of now.
            bool isDownedTarget = Config.AutoDownAttackOnKnockdown && target.IsKnockedDown && now < target.KnockedDownUntil;

            int eqMastery = DetectEquippedWeaponMasteryLocked();
            bool hasShield = IsShieldEquippedLocked();

            // Global filtre — silaha uymayan / kalkansız skill atmıyoruz (örn. Shield Strike)
            Func<uint, SkillEntry, bool> isSkillEligible = delegate(uint sid, SkillEntry se)
            {
                // Only learned skills pass, so a configured skill the character lacks is skipped
                // in every pass.
                if (!this.State.LearnedSkills.Contains(sid)) return false;
                // When the skill has no database entry (se is null), the weapon, shield and
                // target-type checks on se are skipped, and only the learned and target-filter
                // tests apply.
                if (se != null && !IsSkillCompatibleWithWeaponLocked(se, eqMastery)) return false;
                if (se != null && IsShieldRequiredSkill(se) && !hasShield) return false;
                
                SkillTargetFilter filter;
                if (this.Config.SkillTargetFilters.TryGetValue(sid, out filter))
                {
                    // NormalOnly skills are kept off big targets, and GiantUniqueParty skills are
                    // kept only for them. Skills with no filter entry are allowed on both.
                    if (filter == SkillTargetFilter.NormalOnly && isBigMob) return false;
                    if (filter == SkillTargetFilter.GiantUniqueParty && !isBigMob) return false;
                }
                return true;
            };

            Func<uint, SkillEntry, bool> canCastSkillOnTarget = delegate(uint sid, SkillEntry se)
            {
                // Adds mana and cooldown tests on top of eligibility. Every pass that can return a
                // skill goes through this check.
                if (!isSkillEligible(sid, se)) return false;

                // MP Check
                if (se != null && se.ConsumeMp > 0 && this.State.CurMp > 0 && this.State.CurMp < (uint)se.ConsumeMp) return false;

                // The minimum gap since the last recorded cast is the reuse delay plus 40 ms,
                // never under 600 ms. For example, a 2000 ms delay needs 2040 ms, a 300 ms delay
                // needs 600 ms, and a skill missing from the database waits 3000 ms.
                int minGap = se != null ? Math.Max(600, se.ReuseDelayMs + 40) : 3000;
                DateTime cdAt;
                return !this.State.SkillCooldowns.TryGetValue(sid, out cdAt) || (now - cdAt).TotalMilliseconds >= minGap;
            };

            // 1. Prioritize down-attack skills if target is knocked down
            if (isDownedTarget)
            {
                // Walks the configured order and returns the first down-attack skill that can be
                // cast. If none can, control falls through to the later passes.
                foreach (uint sid in Config.AttackSkillIds)
                {
                    if (Db.Skills.TryGetValue(sid, out var se) && se.IsDownAttack)
                    {
                        if (canCastSkillOnTarget(sid, se)) return sid;
                    }
                }
            }

            // 2. AoE Priority if enabled and at least 3 mobs nearby (unless low HP finishing)
            if (Config.AoESkillPriority && !lowHp)
            {
                int nearbyMobs = 0;
                // Counts living mobs within 9 m of the target, not of the player. The target
                // itself is included, so two other mobs beside it reach the threshold of 3.
                nearbyMobs = State.Mobs.Values.Count(m => !m.IsDead && Dist(target.WorldX, target.WorldY, m.WorldX, m.WorldY) <= 9.0);

                if (nearbyMobs >= 3)
                {
                    foreach (uint sid in Config.AttackSkillIds)
                    {
                        if (Db.Skills.TryGetValue(sid, out var se) && se.IsAoE)
                        {
                            if (canCastSkillOnTarget(sid, se)) return sid;
                        }
                    }
                }
            }

            // 3. Standard round-robin rotation over all available skills
            bool castInOrder = this.Config.GetBool("Atk_CastInOrder", false);
            // The cursor is reduced modulo the list length because the list may have shrunk since
            // the cursor was last stored.
            int startIdx = _attackSkillCursor % attackCount;

            if (castInOrder)
            {
                // In ordered mode the first eligible skill from the cursor is the only candidate.
                // If it is still cooling down, the loop breaks and 0 is returned, so the rotation
                // waits for that skill instead of skipping ahead.
                for (int n = 0; n < attackCount; n++)
                {
                    int idx = (startIdx + n) % attackCount;
                    uint sid = Config.AttackSkillIds[idx];
                    Db.Skills.TryGetValue(sid, out var se);

                    if (!isSkillEligible(sid, se)) continue;
                    // Down-attack skills are skipped in the rotation unless the target is
                    // currently knocked down.
                    if (se != null && se.IsDownAttack && !isDownedTarget) continue;
                    // While finishing a low-HP target, skills with a reuse delay over 4500 ms are
                    // passed over.
                    if (lowHp && se != null && se.ReuseDelayMs > 4500) continue;

                    // The cursor is parked on the chosen skill before the cooldown test, so a
                    // blocked call retries the same skill next time.
                    _attackSkillCursor = idx;
                    if (canCastSkillOnTarget(sid, se))
                    {
                        _attackSkillCursor = (idx + 1) % attackCount;
                        return sid;
                    }
                    break;
                }
            }
            else
            {
                // In free mode the whole list is scanned from the cursor, and the first castable
                // skill wins. After a cast, the cursor moves to the next index, so skills take
                // turns.
                for (int n = 0; n < attackCount; n++)
                {
                    int idx = (startIdx + n) % attackCount;
                    uint sid = Config.AttackSkillIds[idx];
                    Db.Skills.TryGetValue(sid, out var se);

                    if (se != null && se.IsDownAttack && !isDownedTarget) continue;
                    if (lowHp && se != null && se.ReuseDelayMs > 4500) continue;

                    if (canCastSkillOnTarget(sid, se))
                    {
                        _attackSkillCursor = (idx + 1) % attackCount;
                        return sid;
                    }
                }
            }

            return 0;
        }

        // ==================== YARDIMCI FONKSİYONLAR ====================

        private InventoryItem FindItem(ItemKind kind)
        {
            // Picks the usable stack of a kind with the highest ItemClass, looking only at slots
            // 13 and up, the range CastSkill does not treat as equipped. It returns null when no
            // such stack exists.
            lock (StateLock)
                return State.Inventory.Values
                    .Where(i => i.Slot >= 13 && i.Meta != null && i.Meta.Kind == kind && i.Quantity > 0)
                    .OrderByDescending(i => i.Meta.ItemClass)
                    .FirstOrDefault();
        }

        /// <summary>
        /// Sums Quantity across all bag stacks of the kind, so three stacks of 50 count as 150. The
        /// result is 0 when none are held.
        /// </summary>
        private int CountItems(ItemKind kind)
        {
            lock (StateLock)
                return State.Inventory.Values.Where(i => i.Slot >= 13 && i.Meta != null && i.Meta.Kind == kind).Sum(i => i.Quantity);
        }

        /// <summary>
        /// Sends the bag slot and the item's UseTypeCode. Calls with a null item or missing
        /// metadata return without sending anything.
        /// </summary>
        private void UseInventoryItem(InventoryItem item)
        {
            if (item == null || item.Meta == null) return;
            var pkt = new SilkroadPacket(0x704C, true, false);
            pkt.WriteByte(item.Slot);
            pkt.WriteUShort(item.Meta.UseTypeCode);
            Proxy.SendToAgentServer(pkt);
        }

        /// <summary>
        /// Same packet as UseInventoryItem with one extra trailing byte naming a target slot.
        /// </summary>
        private void UseInventoryItemWithTargetByte(InventoryItem item, byte targetSlot)
        {
            if (item == null || item.Meta == null) return;
            var pkt = new SilkroadPacket(0x704C, true, false);
            pkt.WriteByte(item.Slot);
            pkt.WriteUShort(item.Meta.UseTypeCode);
            pkt.WriteByte(targetSlot);
            Proxy.SendToAgentServer(pkt);
        }

        /// <summary>
        /// Uses the same opcode as CastSkill, but with a leading 2 where a cast writes 1.
        /// </summary>
        public void SendCancelAutoCommand()
        {
            var pkt = new SilkroadPacket(0x7074, false, false);
            pkt.WriteByte(2);
            Proxy.SendToAgentServer(pkt);
        }

        /// <summary>
        /// Sends a cast only for a skill the character can use. That covers a learned skill, the
        /// currently resolved devil skill in the 31141..31152 range, or a socket skill on an item
        /// in a slot below 13.
        /// </summary>
        private void CastSkill(uint skillId, bool hasTarget, uint targetId)
        {
            DateTime now = DateTime.Now;

            // If a skill upgrade is pending, ANY manual skill cast drops everything
            if (SkillUp.IsSkillUpgradeInFlight(now) || SkillUp.IsSkillIdLockedOutdated(skillId)) return;

            bool canCast = false;
            lock (StateLock)
            {
                // A skill id of 0 never passes any of the three checks.
                canCast = skillId != 0 && State.LearnedSkills.Contains(skillId);

                // Devil spirit skills (31141..31152) are resolved separately
                if (!canCast && skillId >= 31141 && skillId <= 31152)
                {
                    // Within the devil range, only the id that ResolveDevilSkillLocked returns
                    // right now is accepted. Other ids in the range are still refused.
                    uint devilSkillId = ResolveDevilSkillLocked();
                    if (devilSkillId == skillId) canCast = true;
                }

                // Check equipped weapon socket skills
                if (!canCast && skillId != 0)
                {
                    foreach (var it in State.Inventory.Values)
                    {
                        if (it.Slot < 13 && it.SocketSkillIds != null && it.SocketSkillIds.Contains(skillId))
                        {
                            canCast = true;
                            break;
                        }
                    }
                }
            }

            // YETKİ VERMEYEN SKİLLER SİLİNDİ: Agent Sunucusuna sahte veya yetkisiz skill paketi gitmez (Ban koruması)
            if (!canCast) return;

            lock (StateLock)
            {
                // The last sent id and time are stored under the lock before sending, so other
                // code reading them sees the cast as issued.
                _lastSentSkillId = skillId;
                _lastSkillCastSentAt = now;
            }

            var pkt = new SilkroadPacket(0x7074, false, false);
            pkt.WriteByte(1);
            pkt.WriteByte(4);
            pkt.WriteUInt(skillId);
            // The target id is written only when hasTarget is true, so an untargeted cast packet
            // is four bytes shorter.
            pkt.WriteByte(hasTarget ? (byte)1 : (byte)0);
            if (hasTarget) pkt.WriteUInt(targetId);
            Proxy.SendToAgentServer(pkt);
        }

        /// <summary>
        /// Chooses the next patrol point from seven slots: six around the area center and the
        /// center itself. It tries each in turn from _patrolSectorIndex and falls back to the
        /// center when none qualifies.
        /// </summary>
        private void PickNextPatrolPoint(DateTime now)
        {
            bool inDungeon = State.RegionId >= 0x8000;
            // The ring radius is 68% of the area radius, never under 14 m, and dungeons cap it at
            // 18 m. For example, a 50 m area gives 34 m outdoors and 18 m in a dungeon.
            double rad = Math.Max(14.0, Config.AreaRadiusMeters * 0.68);
            if (inDungeon) rad = Math.Min(rad, 18.0);

            for (int attempt = 0; attempt < 7; attempt++)
            {
                int idx = (_patrolSectorIndex + attempt) % 7;
                float x, y;
                float cx = Config.AreaCenterX;
                float cy = Config.AreaCenterY;

                if (idx == 6)
                {
                    x = cx;
                    y = cy;
                }
                else
                {
                    // Slots 0 to 5 sit 60 degrees apart starting at 25 degrees: 25, 85, 145, 205,
                    // 265 and 325.
                    double ang = (idx * 60.0 + 25.0) * Math.PI / 180.0;
                    x = (float)(cx + Math.Cos(ang) * rad);
                    y = (float)(cy + Math.Sin(ang) * rad);
                }

                // Points closer than 10 m, or 6 m in a dungeon, are skipped so the bot always
                // walks somewhere new.
                if (Dist(State.WorldX, State.WorldY, x, y) < (inDungeon ? 6.0 : 10.0))
                {
                    continue; // too close to current position
                }

                // Check if a mesh path exists using the NavMesh adapter
                if (!inDungeon && NavMesh != null && NavMesh.IsReady)
                {
                    // Outside dungeons, with a ready mesh, a point without a non-empty path is
                    // rejected. Inside dungeons, no path check is made.
                    var path = NavMesh.FindPath(State.WorldX, State.WorldY, x, y, false);
                    if (!path.Success || path.Waypoints.Count == 0)
                    {
                        continue;
                    }
                }

                // The stored index moves past the accepted slot, so the next call starts from the
                // following sector.
                _patrolSectorIndex = (idx + 1) % 7;
                _patrolTargetX = x;
                _patrolTargetY = y;
                _hasPatrolTarget = true;
                _patrolTargetSetAt = now;
                return;
            }

            // fallback target: center safe spot
            _patrolSectorIndex = (_patrolSectorIndex + 1) % 7;
            _patrolTargetX = Config.AreaCenterX;
            _patrolTargetY = Config.AreaCenterY;
            _hasPatrolTarget = true;
            _patrolTargetSetAt = now;
        }

        /// <summary>
        /// Sends one move toward the given world point, picking a packet by state: mounted outside
        /// dungeons, dungeon, or normal world on foot.
        /// </summary>
        private void WalkTo(float worldX, float worldY)
        {
            // Clamp a far target to a shorter step (22m on foot, 25m mounted)
            float useX = worldX, useY = worldY;
            bool mounted = Horse != null && Horse.IsMounted && Horse.HorseUid != 0;
            // At the world origin (0, 0) the position is taken as unknown, and the target is sent
            // unclamped.
            if (State.WorldX != 0 || State.WorldY != 0)
            {
                double ddx = useX - State.WorldX, ddy = useY - State.WorldY;
                double dist = Math.Sqrt(ddx * ddx + ddy * ddy);
                double maxDist = mounted ? 28.0 : 24.0;
                double targetDist = mounted ? 25.0 : 22.0;
                // Clamping starts past 24 m on foot or 28 m mounted. For example, a target 30 m
                // away on foot is scaled by 22/30, giving a point 22 m along the same line.
                if (dist > maxDist)
                {
                    double scale = targetDist / dist;
                    useX = (float)(State.WorldX + ddx * scale);
                    useY = (float)(State.WorldY + ddy * scale);
                }
            }

            // Mounted normal-world movement is sent as a command to the mount (opcode 28869)
            if (mounted && State.RegionId < 0x8000)
            {
                // The mount packet carries the horse uid and the region-relative offsets that
                // WorldToRegion computes.
                WorldToRegion(useX, useY, out ushort mountRegion, out short mountXOff, out short mountZOff);
                var mountMovePkt = new SilkroadPacket(0x70C5, false, false);
                mountMovePkt.WriteUInt(Horse.HorseUid);
                mountMovePkt.WriteByte(1);
                mountMovePkt.WriteByte(1);
                mountMovePkt.WriteUShort(mountRegion); // use canonical region
                mountMovePkt.WriteShort(mountXOff);    // Int16 xOffset
                mountMovePkt.WriteShort(0);         // Int16 Y World coord
                mountMovePkt.WriteShort(mountZOff);    // Int16 zOffset
                Proxy.SendToAgentServer(mountMovePkt);
                return;
            }

            // Dungeon navigation: use canonical client-move (0x7021) with Int32 coordinates
            if (State.RegionId >= 0x8000)
            {
                // The low byte and the next byte of RegionId give the two grid values used to turn
                // world meters into tenths within the region. For example, low byte 136 and useX
                // 250 give (250 − 192) × 10 = 580.
                int gx = State.RegionId & 0xFF;
                int gz = (State.RegionId >> 8) & 0xFF;
                int dungeonXOff = (int)Math.Round((useX - (gx - 135) * 192.0) * 10.0);
                int dungeonZOff = (int)Math.Round((useY - (gz - 92) * 192.0) * 10.0);
                
                var pkt = new SilkroadPacket(0x7021, false, false);
                pkt.WriteByte(1);              // TO_POSITION
                pkt.WriteUShort(State.RegionId);
                pkt.WriteInt(dungeonXOff);
                pkt.WriteInt(0);
                pkt.WriteInt(dungeonZOff);
                Proxy.SendToAgentServer(pkt);
                return;
            }

            // Normal world: 4-argument packet — offsets are Int16 (C# `short`).
            WorldToRegion(useX, useY, out ushort region, out short xOffset, out short zOffset);
            var walkPkt = new SilkroadPacket(0x7021, false, false);
            walkPkt.WriteByte(1);              // TO_POSITION
            walkPkt.WriteUShort(region);
            walkPkt.WriteShort(xOffset);       // Int16
            walkPkt.WriteShort(0);             // Int16 Y World coord
            walkPkt.WriteShort(zOffset);       // Int16
            Proxy.SendToAgentServer(walkPkt);
        }
        
        /// <summary>
        /// Returns the first return-to-town reason that applies, or null. Checks run in a fixed
        /// order, so an earlier trigger hides later ones. Some timers are updated when they fire,
        /// so that reason comes back at most once per window.
        /// </summary>
        private string CheckExtendedReturnTriggers(DateTime now, int hpCnt, int mpCnt)
        {
            // 1. Zero Potion & Pet Potion
            if (Config.GetBool("Ret_ZeroPot", false))
            {
                // With this option on, running out of either HP or MP potions is enough to return.
                if (hpCnt == 0 || mpCnt == 0) return "İksir tamamen bitti (HP:" + hpCnt + " MP:" + mpCnt + ")";
            }
            int minVigor = Config.GetInt("Ret_MinVigor", 0);
            // Each minimum below is off at 0. Otherwise it compares the summed quantity from
            // CountItems against the setting.
            if (minVigor > 0 && CountItems(ItemKind.Vigor) < minVigor) return "Vigor iksiri < " + minVigor;
            int minPill = Config.GetInt("Ret_MinPill", 0);
            if (minPill > 0 && CountItems(ItemKind.UniversalPill) < minPill) return "Universal Pill < " + minPill;
            int minSpeed = Config.GetInt("Ret_MinSpeed", 0);
            if (minSpeed > 0 && CountItems(ItemKind.SpeedDrug) < minSpeed) return "Speed Drug < " + minSpeed;
            int minReturn = Config.GetInt("Ret_MinReturn", 0);
            if (minReturn > 0 && CountItems(ItemKind.ReturnScroll) < minReturn) return "Return Scroll < " + minReturn;

            int petHpMin = Config.GetInt("Ret_PetHpPotMin", 0);
            if (petHpMin > 0 && CountItems(ItemKind.PetHp) < petHpMin) return "Pet HP iksiri < " + petHpMin;
            int petHgpMin = Config.GetInt("Ret_PetHgpMin", 0);
            if (petHgpMin > 0 && CountItems(ItemKind.PetHgp) < petHgpMin) return "Pet HGP < " + petHgpMin;
            if (Config.GetBool("Ret_AttackPetDead", false) && Config.AutoAttackPetEnabled && !PartyPet.Pet.IsAlive) return "Saldırı peti öldü";
            // Requires route mounting to be enabled, no active horse and no horse scroll left;
            // holding a scroll keeps the bot out.
            if (Config.GetBool("Ret_TransportDead", false) && Config.AutoHorseOnRoute && !Horse.HasActiveHorse && CountItems(ItemKind.HorseScroll) == 0) return "Binek öldü / bitti";

            // 4. Equipment Broken
            if (Config.GetBool("Ret_WeaponBroken", true))
            {
                lock (StateLock)
                {
                    // Only items with a nonzero MaxDurability can count as broken, so gear without
                    // durability never triggers a return.
                    if (State.Inventory.TryGetValue(6, out var weap) && weap.Meta != null && weap.Meta.MaxDurability > 0 && weap.Durability == 0)
                        return "Silah kırıldı (0 dayanıklılık)";
                }
            }
            if (Config.GetBool("Ret_ArmorBroken", false))
            {
                lock (StateLock)
                {
                    // Slots 0 through 7 are checked with 6 left to the weapon option. The first
                    // broken piece found is named in the reason.
                    for (byte s = 0; s <= 7; s++)
                    {
                        if (s == 6) continue; // weapon
                        if (State.Inventory.TryGetValue(s, out var eq) && eq.Meta != null && eq.Meta.MaxDurability > 0 && eq.Durability == 0)
                            return "Zırh / kalkan kırıldı (Slot " + s + ")";
                    }
                }
            }

            // 5. Trash Equipment limit
            int trashCnt = Config.GetInt("Ret_TrashCount", 0);
            if (trashCnt > 0)
            {
                int curTrash = 0;
                // Counts trash stacks, not their quantities, unlike CountItems.
                lock(StateLock) curTrash = State.Inventory.Values.Count(i => i.Slot >= 13 && i.Meta != null && i.Meta.Kind == ItemKind.TrashEquip);
                if (curTrash >= trashCnt) return "Çöp eşya limiti doldu (" + curTrash + ")";
            }

            // 6. Party / Exp triggers
            if (Config.GetBool("Ret_PartyDisband", false))
            {
                // _lastSeenPartyCount remembers a party of two or more. A later count of 0 fires
                // once, then resets so it does not repeat.
                if (_lastSeenPartyCount >= 2 && State.PartyMemberCount == 0)
                {
                    _lastSeenPartyCount = 0;
                    return "Parti dağıldı";
                }
                if (State.PartyMemberCount >= 2) _lastSeenPartyCount = State.PartyMemberCount;
            }
            int minParty = Config.GetInt("Ret_MinPartyMembers", 0);
            if (minParty > 0 && State.PartyMemberCount < minParty) return "Parti üye sayısı < " + minParty + " (" + State.PartyMemberCount + ")";

            if (Config.GetBool("Ret_LeaderTown", false) && PartyPet.LeaderId != 0 && PartyPet.Members.TryGetValue(PartyPet.LeaderId, out var leader))
            {
                if (!string.Equals(leader.Name, State.CharName, StringComparison.OrdinalIgnoreCase))
                {
                    // Fires only when the leader is someone else whose reported region is a safe
                    // town. A region of 0 is ignored.
                    if (leader.RegionId != 0 && Db.IsSafeTownRegion(leader.RegionId)) return "Parti lideri şehre döndü";
                }
            }

            // 7. Timers & Clock
            int everyMin = Config.GetInt("Ret_EveryMinutes", 0);
            if (everyMin > 0)
            {
                var sinceTimed = now - _lastTimedReturnAt;
                if (sinceTimed.TotalMinutes >= everyMin)
                {
                    // The next interval is measured from the moment this fires. The same field
                    // also spaces out the before-hour trigger.
                    _lastTimedReturnAt = now;
                    return "Zamanlı dönüş (" + everyMin + " dk)";
                }
            }

            int minBeforeHr = Config.GetInt("Ret_BeforeHourMin", 0);
            if (minBeforeHr > 0)
            {
                // Fires at the minute 60 minus the setting, capped at 59. A setting of 10 fires at
                // minute 50, and any value of 59 or more fires at minute 1. The 5-minute guard
                // below stops it from repeating within that minute.
                if (now.Minute == 60 - Math.Min(59, minBeforeHr))
                {
                    var sinceHrTimed = now - _lastTimedReturnAt;
                    if (sinceHrTimed.TotalMinutes >= 5)
                    {
                        _lastTimedReturnAt = now;
                        return "Saat başından " + minBeforeHr + " dk önce etkinlik dönüşü";
                    }
                }
            }

            string dailyTime = Config.GetStr("Ret_DailyTime", "");
            if (!string.IsNullOrWhiteSpace(dailyTime))
            {
                var trimmed = dailyTime.Trim();
                // A parsable time is normalized so that, for example, 7:5 becomes 07:05 and can
                // match the HH:mm clock text. Unparsable text is compared as trimmed.
                if (TimeSpan.TryParse(trimmed, out var ts)) trimmed = string.Format("{0:00}:{1:00}", ts.Hours, ts.Minutes);
                // The stored yyyyMMdd date allows only one daily return per calendar day.
                if (now.ToString("HH:mm") == trimmed && _lastDailyReturnDate != now.ToString("yyyyMMdd"))
                {
                    _lastDailyReturnDate = now.ToString("yyyyMMdd");
                    return "Günlük saatli dönüş (" + trimmed + ")";
                }
            }

            // 8. Mob Attack & EXP
            int notAtkMin = Config.GetInt("Ret_NotAttackedMin", 0);
            if (notAtkMin > 0)
            {
                var sinceAtk = now - Mellezo.LastAttackedByMobAt;
                if (sinceAtk.TotalMinutes >= notAtkMin)
                {
                    // This is called before returning, so the reason is not reported again on the
                    // very next check.
                    Mellezo.NotifyMobAttackedUs(); // reset
                    return notAtkMin + " dk mob saldırısı alınmadı";
                }
            }

            int noExpMin = Config.GetInt("Ret_NoExpMin", 0);
            if (noExpMin > 0)
            {
                if ((now - _lastExpGainedAt).TotalMinutes >= noExpMin)
                {
                    // Moving the EXP timestamp here spaces repeats of this reason by the full
                    // configured interval.
                    _lastExpGainedAt = now; // prevent spam
                    return noExpMin + " dk boyunca EXP alınmadı";
                }
            }

            return null;
        }

        /// <summary>
        /// Requests berserk on user demand only when in game, alive, not teleporting, not already
        /// berserk, in body mode 0 and with a full count of 5. It returns whether a request was
        /// sent and logs why when refused.
        /// </summary>
        public bool TriggerManualBerserk()
        {
            if (!State.InGame || State.IsDead || State.IsTeleporting) return false;
            if (State.IsBerserkActive || State.BodyMode != 0)
            {
                AddLog("info", State.IsBerserkActive
                    ? "⚡ Berserk zaten aktif."
                    : "⚡ Karakter şu an Berserk açmaya uygun değil (koruma/gizlilik/oturma).");
                return false;
            }
            if (State.BerserkCount < 5)
            {
                AddLog("info", string.Format("⚡ Berserk barı henüz dolu değil ({0}/5).", State.BerserkCount));
                return false;
            }

            DateTime now = DateTime.Now;
            // Presses within 1200 ms of the last request are dropped. The retry time also holds
            // back the automatic path for 1500 ms.
            if ((now - _lastBerserkReqAt).TotalMilliseconds < 1200) return false;
            _lastBerserkReqAt = now;
            _berserkRetryAfter = now.AddMilliseconds(1500);
            _pendingBerserkReason = "Manuel";

            var pkt = new SilkroadPacket(0x70A7, false, false);
            pkt.WriteByte(1);
            Proxy.SendToAgentServer(pkt);
            return true;
        }

        /// <summary>
        /// Sends an automatic berserk request when the bar is full and the character is in a fit
        /// state. The conditions are: not in town or the town loop, not mounted, not casting, and
        /// ShouldTriggerBerserk agrees.
        /// </summary>
        private bool TryAutoActivateBerserk(TrackedMob target, DateTime now)
        {
            if (State.BerserkCount < 5 || State.IsBerserkActive || State.BodyMode != 0) return false;
            if (State.IsDead || State.IsTeleporting || TownLoop.IsActive || Db.IsSafeTownRegion(State.RegionId)) return false;
            if (Horse != null && Horse.IsMounted) return false;

            if (now < _berserkRetryAfter || (now - _lastBerserkReqAt).TotalMilliseconds < 1600) return false;
            // A cast still in progress, or sent less than 2200 ms ago without being settled,
            // blocks the request so the two do not overlap.
            if (now < _castingUntil || (_pendingSkillCastId != 0 && (now - _pendingCastSentAt).TotalMilliseconds < 2200)) return false;
            
            if (!ShouldTriggerBerserk(target, out string reason)) return false;

            _lastBerserkReqAt = now;
            _berserkRetryAfter = now.AddMilliseconds(1800);
            _pendingBerserkReason = reason;

            var pkt = new SilkroadPacket(0x70A7, false, false);
            pkt.WriteByte(1);
            Proxy.SendToAgentServer(pkt);
            // Delays the next PvE action by 180 ms after the request.
            _nextPveActionAt = now.AddMilliseconds(180);
            return true;
        }

        /// <summary>
        /// Decides from the configured mode whether berserk is wanted and gives a readable reason.
        /// ZerkMode takes precedence, and when it is null, the older flag maps to giant or off.
        /// </summary>
        private bool ShouldTriggerBerserk(TrackedMob target, out string reason)
        {
            reason = null;
            string mode = (Config.ZerkMode ?? (Config.ZerkOnGiantOrUnique ? "giant" : "off")).ToLowerInvariant();
            if (mode == "off") return false;

            // Her zaman: hedef veya çok yakında Unique varsa
            if (Config.GetBool("Zerk_OnUnique", true))
            {
                // Apart from mode off, a rarity-3 target or a living rarity-3 mob within 35 m
                // triggers in every mode, ahead of the mode checks.
                if (target != null && target.Rarity == 3) { reason = "Unique: " + target.Name; return true; }
                lock (StateLock)
                {
                    var u = State.Mobs.Values.FirstOrDefault(m => !m.IsDead && m.Rarity == 3 && Dist(State.WorldX, State.WorldY, m.WorldX, m.WorldY) <= 35.0);
                    if (u != null) { reason = "Unique Yakında: " + u.Name; return true; }
                }
            }

            if (mode == "instant") { reason = "Anında"; return true; }

            if (mode == "giant")
            {
                if (target != null && (target.Rarity == 4 || target.Rarity == 3 || target.Rarity == 5 || target.Rarity >= 16))
                {
                    string src = target.Rarity == 3 ? "Unique" : target.Rarity == 5 ? "Titan" : target.Rarity == 4 ? "Giant" : "Parti";
                    reason = src + ": " + target.Name; return true;
                }
                return false;
            }

            if (mode == "lowhp")
            {
                // The HP threshold is clamped to 5..95, so a setting of 0 acts as 5 and 100 acts
                // as 95.
                int low = Math.Max(5, Math.Min(95, Config.GetInt("Zerk_LowHpPercent", 40)));
                if (State.HpPercent <= low) { reason = "Acil HP <= %" + low; return true; }
                return false;
            }

            if (mode == "surrounded")
            {
                // At least two mobs are always required. Living mobs within 14 m of the player are
                // counted.
                int need = Math.Max(2, Config.GetInt("Zerk_SurroundedCount", 4));
                lock (StateLock)
                {
                    int near = State.Mobs.Values.Count(m => !m.IsDead && Dist(State.WorldX, State.WorldY, m.WorldX, m.WorldY) <= 14.0);
                    if (near >= need) { reason = "Çevrelenme (" + near + " mob)"; return true; }
                }
                return false;
            }

            return false;
        }

        /// <summary>
        /// Returns the nearest living mob marked Avoid within the radius, or null. The check exits
        /// early when no mob preferences are set at all.
        /// </summary>
        private TrackedMob FindAvoidMobNearby(double radiusMeters)
        {
            lock (StateLock)
            {
                if (Config.MobPreferences.Count == 0) return null;
                return State.Mobs.Values
                    .Where(m => !m.IsDead && GetMobPreference(m.RefObjId) == MobPreference.Avoid &&
                                Dist(State.WorldX, State.WorldY, m.WorldX, m.WorldY) <= radiusMeters)
                    .OrderBy(m => Dist(State.WorldX, State.WorldY, m.WorldX, m.WorldY))
                    .FirstOrDefault();
            }
        }

        /// <summary>
        /// A per-item override from ItemFilter wins over everything. Otherwise, the drop kind
        /// selects a config flag, and other kinds are taken only when their name contains the
        /// custom filter text, ignoring case.
        /// </summary>
        private bool ShouldLoot(TrackedDrop d)
        {
            bool? ov = ItemFilter.ShouldPickOverride(d.RefObjId);
            if (ov.HasValue) return ov.Value;

            switch (d.Kind)
            {
                case ItemKind.SosSomSun: return Config.LootSosSomSun;
                case ItemKind.Elixir:
                case ItemKind.LuckyPowder: return Config.LootElixirPowder;
                case ItemKind.Equip8DG:
                case ItemKind.Tablet8DG: return Config.LootEquipAndTablet8DG;
                case ItemKind.Gold:
                case ItemKind.Quest: return Config.LootGoldAndQuest;
                case ItemKind.TrashEquip: return Config.LootTrash;
                default:
                    if (!string.IsNullOrWhiteSpace(Config.CustomLootFilter) &&
                        d.Name.IndexOf(Config.CustomLootFilter.Trim(), StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                    return false;
            }
        }

        private TrackedDrop FindBestDrop(DateTime now)
        {
            lock (StateLock)
            {
                // Ömrü dolan drop'ları temizle (75s)
                var cutoff = now.AddSeconds(-75.0);
                // Drops older than 75 seconds are removed together with their pick backoff
                // entries, so neither set grows without bound.
                var stale = State.Drops.Values.Where(d => d.SpawnedAt < cutoff).Select(d => d.UniqueId).ToList();
                foreach (var id in stale)
                {
                    State.Drops.Remove(id);
                    _dropPickBackoffUntil.Remove(id);
                }

                // The pick radius comes from settings with a default of 45 m and a floor of 10 m.
                double pickR = Math.Max(10.0, Config.GetInt("Area_PickRadius", 45));
                // Candidates must be unowned by others, out of backoff, fit in the bag, pass
                // ItemFilter and lie in range. Rank wins before distance: SosSomSun 10, Elixir 5,
                // everything else 1. So an elixir 30 m away beats gold at 5 m.
                return State.Drops.Values
                    .Where(d => !IsDropOwnedByOtherPlayer(d, now)
                             && !IsDropInPickBackoffLocked(d.UniqueId, now)
                             && CanPickDropIntoPlayerBagLocked(d)
                             && ItemFilter.ShouldCharPick(d.RefObjId, d.Kind, d.Name)
                             && Dist(State.WorldX, State.WorldY, d.WorldX, d.WorldY) <= pickR)
                    .OrderByDescending(d => d.Kind == ItemKind.SosSomSun ? 10 : d.Kind == ItemKind.Elixir ? 5 : 1)
                    .ThenBy(d => Dist(State.WorldX, State.WorldY, d.WorldX, d.WorldY))
                    .FirstOrDefault();
            }
        }
    }
}
