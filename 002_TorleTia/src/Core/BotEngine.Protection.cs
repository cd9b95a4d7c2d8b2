/*
 * Runs one protection pass, called repeatedly, that uses inventory items and casts skills based on
 * HP, MP, bad-status, buff and cooldown state. It also provides helpers for casting a speed buff,
 * starting a weapon or shield swap for a buff, resetting loot and item-operation state, and
 * applying server inventory-change packets. Each use is throttled by its own last-use timestamp
 * field, and those fields persist between ticks. Inventory, mob and buff reads happen under
 * StateLock, while item uses and skill casts are sent after the lock is released. Methods ending
 * in Locked take no lock of their own and read shared state directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorleTia.Core
{
    public partial class BotEngine
    {
        // ===== Otomatik pot / zarlı iksir / sarsıntı ilacı / vigor / scroll otomasyonu =====
        private void RunProtectionTick()
        {
            // The whole tick runs under _protTickLock, so two ticks never overlap, and the
            // timestamp checks and updates below cannot interleave.
            lock (_protTickLock)
            {
            // A dead character gets nothing, including the pet and horse protection further down.
            if (State.IsDead) return;
            DateTime now = DateTime.Now;
            // The configured delay is clamped to 250–3000 ms, and each item type then gets its own
            // minimum floor. With the default 600, pots wait 1300 ms (15250 when IsEuropean),
            // vigor waits 4250 ms and pills wait 1300 ms. A configured 5000 is clamped to 3000,
            // which then exceeds every floor except the European pot floor.
            int commonDelay = Math.Max(250, Math.Min(3000, Config.GetInt("Prot_PotDelayMs", 600)));
            int potDelay = State.IsEuropean ? Math.Max(15250, commonDelay) : Math.Max(1300, commonDelay);
            int vigorDelay = Math.Max(4250, commonDelay);
            int pillDelay = Math.Max(1300, commonDelay);

            // Sarsıntı İlacı (Purification / Universal Pill)
            if (Config.AutoUniversalPill && State.BadStatusMask != 0)
            {
                // _lastPill is a shared gate for both pill kinds. This means a purification pill
                // also holds back a universal pill for pillDelay.
                if ((now - _lastPill).TotalMilliseconds >= pillDelay)
                {
                    InventoryItem pill = null;
                    // A purification pill is only tried when enabled and at least 20250 ms have
                    // passed since the last one. It is looked up by item kind first, then by code
                    // fragment.
                    if (Config.GetBool("Prot_PurificationPill", true) && (now - _lastPurificationPill).TotalMilliseconds >= 20250)
                        pill = FindItem(ItemKind.PurificationPill) ?? FindBagItemByCodeContains("_PURIFICATION_");
                    // If no purification pill is found or allowed, the code falls through to the
                    // universal pill on the same tick.
                    if (pill != null)
                    {
                        UseInventoryItem(pill);
                        _lastPurificationPill = now;
                        _lastPill = now;
                    }
                    else if ((now - _lastUniversalPill).TotalMilliseconds >= pillDelay)
                    {
                        var universal = FindItem(ItemKind.UniversalPill);
                        if (universal != null)
                        {
                            UseInventoryItem(universal);
                            _lastUniversalPill = now;
                            _lastPill = now;
                        }
                    }
                }
            }

            // HP / MP pot.
            if (Config.AutoPotEnabled)
            {
                // HP and MP are read once, so every pot decision in this block sees the same
                // snapshot.
                int hp = State.HpPercent;
                int mp = State.MpPercent;
                // Bitki / Sen Pot — daha yüksek öncelikli ama kapatılabilir.
                if (Config.VigorPercent > 0 && hp <= Config.VigorPercent && (now - _lastVigor).TotalMilliseconds >= vigorDelay)
                {
                    InventoryItem vg;
                    // With Prot_VigorGrain on (the default), grain items matched by code are
                    // preferred, then any item of kind Vigor. With it off, vigor potions are
                    // matched by code first.
                    if (Config.GetBool("Prot_VigorGrain", true))
                        vg = FindBagItemByCodeContains("VIGOR_GRAIN") ?? FindBagItemByCodeContains("_GRAIN_VIGOR_") ?? FindItem(ItemKind.Vigor);
                    else
                        vg = FindBagItemByCodeContains("VIGOR_POTION") ?? FindItem(ItemKind.Vigor);
                    // The timer only advances when an item was actually used. A missing item is
                    // retried on the next tick.
                    if (vg != null) { UseInventoryItem(vg); _lastVigor = now; }
                }
                if (hp <= Config.HpPotPercent && (now - _lastHpPot).TotalMilliseconds >= potDelay)
                {
                    // With Prot_PreferGrain, superset and grain items matched by code come before
                    // the plain HpPot kind, in that order.
                    var p = Config.GetBool("Prot_PreferGrain", false)
                        ? (FindBagItemByCodeContains("HP_SUPERSET") ?? FindBagItemByCodeContains("HP_GRAIN") ?? FindBagItemByCodeContains("_GRAIN_HP_") ?? FindItem(ItemKind.HpPot))
                        : FindItem(ItemKind.HpPot);
                    if (p != null) { UseInventoryItem(p); _lastHpPot = now; }
                }
                if (mp <= Config.MpPotPercent && (now - _lastMpPot).TotalMilliseconds >= potDelay)
                {
                    // The MP pot uses the same preference order as HP, but with MP code fragments
                    // and its own _lastMpPot timer.
                    var p = Config.GetBool("Prot_PreferGrain", false)
                        ? (FindBagItemByCodeContains("MP_SUPERSET") ?? FindBagItemByCodeContains("MP_GRAIN") ?? FindBagItemByCodeContains("_GRAIN_MP_") ?? FindItem(ItemKind.MpPot))
                        : FindItem(ItemKind.MpPot);
                    if (p != null) { UseInventoryItem(p); _lastMpPot = now; }
                }
            }

            // Pet and horse protection run on every tick, regardless of the auto-pot settings.
            PartyPet.TickPetProtection(now);
            Horse.TickHorseProtection(now);

            // DİĞER SURESİZ OTOMASYOLAR (Scroll/Hayvan Gelişimi vb.) Seri NPC etkileşimi (butik/yetenek/bayi) sürerken askıya alınır
            if (!TownLoop.IsInNpcInteraction && (now - _lastScrollCheck).TotalSeconds >= 1.2)
            {
                _lastScrollCheck = now;
                // Buff scrolls are only read while the bot runs outside the town loop and outside
                // a safe town region.
                bool scrollBotBusy = BotRunning && !TownLoop.IsActive && !Db.IsSafeTownRegion(State.RegionId);
                // At least 1150 ms must pass since the last buff scroll or speed drug, so at most
                // one scroll is read per check.
                if (scrollBotBusy && (now - _lastAnyBuffScrollAt).TotalMilliseconds >= 1150)
                {
                    InventoryItem scrollItem = null;
                    byte scrollKind = 0;
                    // Scroll lookup happens under StateLock, but the chosen scroll is used after
                    // the lock is released.
                    lock (StateLock)
                    {
                        // 1) Öncelikli yetenekler (PI / Hasar Artırma vb.)
                        if (Config.GetBool("Scroll_Damage20", false) && !IsScrollBuffActiveLocked("DAMAGE_INC", _lastScrollDmgAt, now) && !IsScrollBuffActiveLocked("NASRUN", _lastDevilCast, now))
                        {
                            // The 20P code is tried first, then the generic DAMAGE_INC code.
                            scrollItem = FindScrollItemLocked("DAMAGE_INC_20P", "DAMAGE_INC");
                            if (scrollItem != null) scrollKind = 1;
                        }
                        // 2) Hasar Absorbe & Can/Mana Artırma
                        if (scrollItem == null && Config.GetBool("Scroll_Absorb20", false) && !IsScrollBuffActiveLocked("DAMAGE_ABS", _lastScrollAbsAt, now))
                        {
                            scrollItem = FindScrollItemLocked("DAMAGE_ABS_20P", "DAMAGE_ABS");
                            if (scrollItem != null) scrollKind = 2;
                        }
                        // The HP and MP scrolls share one toggle. MP is only considered when no HP
                        // scroll was chosen, so at most one of the four kinds is picked per check.
                        if (scrollItem == null && Config.GetBool("Scroll_HpMpInc", false))
                        {
                            if (!IsScrollBuffActiveLocked("HP_INC_", _lastScrollHpIncAt, now))
                            {
                                scrollItem = FindScrollItemLocked("HP_INC_", "HP_INC");
                                if (scrollItem != null) scrollKind = 3;
                            }
                            if (scrollItem == null && !IsScrollBuffActiveLocked("MP_INC_", _lastScrollMpIncAt, now))
                            {
                                scrollItem = FindScrollItemLocked("MP_INC_", "MP_INC");
                                if (scrollItem != null) scrollKind = 4;
                            }
                        }
                    }
                    if (scrollItem != null)
                    {
                        // scrollKind 1–4 stands for damage, absorb, HP and MP. The kind and time
                        // are stored in _lastTrackedUseKind and _lastTrackedUseAt along with the
                        // per-kind timestamp that the IsScrollBuffActiveLocked checks read.
                        _lastTrackedUseKind = scrollKind;
                        _lastTrackedUseAt = now;
                        _lastAnyBuffScrollAt = now;
                        if (scrollKind == 1) _lastScrollDmgAt = now;
                        else if (scrollKind == 2) _lastScrollAbsAt = now;
                        else if (scrollKind == 3) _lastScrollHpIncAt = now;
                        else if (scrollKind == 4) _lastScrollMpIncAt = now;
                        // Timestamps are written before the item use is sent, so they advance even
                        // if the use fails server-side.
                        UseInventoryItem(scrollItem);
                    }
                }

                // Devil Clock — envanterdeki uzatma parşömeniyle otomatik uzatma
                if (Config.GetBool("Devil_AutoExtend", false) && now >= _devilExtendBackoffUntil)
                {
                    InventoryItem devilClk = null;
                    InventoryItem extScroll = null;
                    lock (StateLock)
                    {
                        // Only bag slots (13 and up) are searched. The clock item must have
                        // quantity above zero and ItemKind.DevilClock. The first matching entry in
                        // dictionary order is taken.
                        devilClk = State.Inventory.Values.FirstOrDefault(i => i.Slot >= 13 && i.Quantity > 0 && i.Meta != null && i.Meta.Kind == ItemKind.DevilClock);
                        // The extension scroll is identified by Type2 1 and Type3 14. Its slot is
                        // sent as the target byte of the clock use.
                        extScroll = State.Inventory.Values.FirstOrDefault(i => i.Slot >= 13 && i.Meta != null && i.Meta.Type2 == 1 && i.Meta.Type3 == 14);
                    }
                    if (devilClk != null && extScroll != null)
                    {
                        // Tracked kind 5 marks this as a clock extension, distinct from scroll
                        // kinds 1–4.
                        _lastTrackedUseKind = 5;
                        _lastTrackedUseAt = now;
                        UseInventoryItemWithTargetByte(devilClk, extScroll.Slot);
                        // The backoff is set whether or not the server accepts the extension.
                        _devilExtendBackoffUntil = now.AddSeconds(20);
                    }
                }

                // ═══ SOKET TAŞI OTOMASYONU — kuşanılı eşyalardaki ve öğrenilmiş soket taşı yeteneklerini otomatik kullanır ═══
                if (Config.GetBool("Sockets_Enabled", false) && BotRunning && !State.IsTeleporting && now >= _castingUntil)
                {
                    if ((now - _lastSocketCastAt).TotalSeconds >= 3.0)
                    {
                        // The low-HP threshold is floored at 10, so a configured 5 still triggers
                        // at 10% HP.
                        int defHp = Math.Max(10, Config.GetInt("Sockets_DefHpPct", 55));
                        bool giantOnly = Config.GetBool("Sockets_GiantOnly", true);
                        bool lowHpTrigger = State.HpPercent <= defHp;

                        uint targetStoneSkill = 0;
                        bool stoneNeedsTarget = false;
                        uint stoneTargetUid = 0;

                        lock (StateLock)
                        {
                            // Hedef Giant / Unique mu kontrolü
                            TrackedMob curTarget = null;
                            if (State.CurrentTargetId != 0) State.Mobs.TryGetValue(State.CurrentTargetId, out curTarget);
                            // A target counts as "giant" if the current target is tough, or if any
                            // live mob with Rarity 3 is within 35 units of the character.
                            bool isGiantTarget = IsToughMob(curTarget) || State.Mobs.Values.Any(m => !m.IsDead && m.Rarity == 3 && Dist(m.WorldX, m.WorldY, State.WorldX, State.WorldY) <= 35);

                            // With Sockets_GiantOnly off, stones are considered in every fight.
                            // With it on, they are considered only near a giant or on low HP.
                            if (!giantOnly || isGiantTarget || lowHpTrigger)
                            {
                                // 1) Önce takılı eşyalardaki soket taşlarını ara (Slot 0-7)
                                // 2) Sonra öğrenilmiş yeteneklerdeki soket taşlarını ara
                                List<uint> prioritizeList = new List<uint>();

                                // Önce eşyalardakileri ekle
                                for (byte slot = 0; slot <= 7; slot++)
                                {
                                    // Equipped slots 0–7 are scanned first, so stones on worn
                                    // items take priority over learned skills. The Contains checks
                                    // keep each skill id only once.
                                    if (State.Inventory.TryGetValue(slot, out var invItm) && invItm.SocketSkillIds != null)
                                    {
                                        foreach (uint skid in invItm.SocketSkillIds)
                                        {
                                            if (!prioritizeList.Contains(skid)) prioritizeList.Add(skid);
                                        }
                                    }
                                }

                                // Sonra öğrenilmiş yetenekleri ekle
                                foreach (uint lSkid in State.LearnedSkills)
                                {
                                    if (!prioritizeList.Contains(lSkid)) prioritizeList.Add(lSkid);
                                }

                                foreach (uint sid in prioritizeList)
                                {
                                    // Only skills in Db.Skills that are active and have a code are
                                    // considered. Among them, only codes with the socket-stone
                                    // prefix pass the check below.
                                    if (Db.Skills.TryGetValue(sid, out var se) && se.IsActive && !string.IsNullOrEmpty(se.Code))
                                    {
                                        string cd = se.Code;
                                        // Sadece Soket Taşı yetenekleri (SKILL_ITEM_ETC_SOCKET_STONE_...)
                                        if (!cd.StartsWith("SKILL_ITEM_ETC_SOCKET_STONE_", StringComparison.OrdinalIgnoreCase))
                                            continue;

                                        // Buff aktif mi kontrolü — tekrar tekrar atmamak için
                                        if (State.ActiveBuffs.ContainsKey(sid))
                                            continue;

                                        // The reuse delay is the skill's ReuseDelayMs plus 50,
                                        // floored at 1500. For example, 1000 gives 1500 and 3000
                                        // gives 3050. SkillCooldowns holds the last-use time.
                                        int useDelay = Math.Max(1500, se.ReuseDelayMs + 50);
                                        if (State.SkillCooldowns.TryGetValue(sid, out DateTime lastUse) && (now - lastUse).TotalMilliseconds < useDelay)
                                            continue;

                                        // Codes with _HEAL_, _HPI_, _MPI_ or _ER_ count as self
                                        // buffs. These are held back unless a giant is present or
                                        // HP is low, even when GiantOnly is off.
                                        bool isSelfBuff = cd.IndexOf("_HEAL_", StringComparison.OrdinalIgnoreCase) >= 0 || cd.IndexOf("_HPI_", StringComparison.OrdinalIgnoreCase) >= 0 || cd.IndexOf("_MPI_", StringComparison.OrdinalIgnoreCase) >= 0 || cd.IndexOf("_ER_", StringComparison.OrdinalIgnoreCase) >= 0;
                                        bool shouldUse = true;

                                        if (isSelfBuff)
                                        {
                                            // Kendi kendine basılan taşlar sadece Giant varken veya HP düşükken kullanılır
                                            if (!isGiantTarget && !lowHpTrigger) shouldUse = false;
                                        }

                                        // Hedef gerektiren taşlar için canlı bir hedef olmalı
                                        if (shouldUse && se.TargetRequired && (curTarget == null || curTarget.IsDead)) shouldUse = false;

                                        if (shouldUse)
                                        {
                                            // The first qualifying stone wins, and the loop stops.
                                            // The target uid is captured under the lock for use
                                            // after it is released.
                                            targetStoneSkill = sid;
                                            stoneNeedsTarget = se.TargetRequired;
                                            stoneTargetUid = (stoneNeedsTarget && curTarget != null) ? curTarget.UniqueId : 0;
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        if (targetStoneSkill != 0)
                        {
                            _lastSocketCastAt = now;
                            // The target uid is only passed when the skill needs a target, and
                            // zero otherwise.
                            CastSkill(targetStoneSkill, stoneNeedsTarget, stoneNeedsTarget ? stoneTargetUid : 0);
                            AddLog("gold", "✦ Soket Taşı yeteneği kullanıldı (#" + targetStoneSkill + ").");
                        }
                    }
                }

                // Alan içi otomatik iksirler
                if (Config.GetBool("Area_RepairHammer", false) && State.MinEquipDurabilityPct <= 30)
                {
                    var hammer = FindItem(ItemKind.RepairHammer);
                    if (hammer != null) UseInventoryItem(hammer);
                }
                // Treasure boxes are opened one per check while any remain.
                if (Config.GetBool("Area_TreasureBox", false))
                {
                    var box = FindItem(ItemKind.TreasureBox);
                    if (box != null) UseInventoryItem(box);
                }
                if (Config.GetBool("Area_EquipBetter", false))
                {
                    InventoryItem better = null;
                    lock (StateLock)
                    {
                        // The item in slot 6 is the reference for the comparison. If that slot is
                        // empty or has no metadata, nothing is swapped.
                        State.Inventory.TryGetValue(6, out var curW);
                        if (curW != null && curW.Meta != null)
                            better = State.Inventory.Values.FirstOrDefault(i =>
                                i.Slot >= 13 && i.Meta != null && i.Meta.Type2 == 1 && i.Meta.Type3 == curW.Meta.Type3 && i.Meta.Type4 == curW.Meta.Type4 &&
                                i.Meta.ReqLevel <= State.Level &&
                                (i.Meta.ItemClass > curW.Meta.ItemClass || (i.Meta.ItemClass == curW.Meta.ItemClass && i.Plus > curW.Plus)));
                    }
                    // The candidate is swapped straight into slot 6, so the displaced item goes to
                    // the candidate's old bag slot.
                    if (better != null) SendSwapInventorySlots(better.Slot, 6);
                }
            }

            // ZARLI İKSİR OTOMATİK KULLANIMI (Seri NPC etkileşimi / shop / skill master açıkken aksatmaması için geçici dururulur)
            if (Config.GetBool("Zerk_UseRegenPot", false) && BotRunning && !TownLoop.IsActive && !TownLoop.IsInNpcInteraction && !State.IsDead && !State.IsTeleporting && !Db.IsSafeTownRegion(State.RegionId) && !string.Equals(Config.ZerkMode, "off", StringComparison.OrdinalIgnoreCase) && !State.IsBerserkActive && State.BodyMode != 1 && State.BerserkCount < 5)
            {
                // Uses are at least 5 s apart. The timer only advances when a potion was found.
                if ((now - _lastZerkPotAt).TotalSeconds >= 5)
                {
                    var zerkPot = FindItem(ItemKind.ZerkPotion);
                    if (zerkPot != null)
                    {
                        UseInventoryItem(zerkPot);
                        _lastZerkPotAt = now;
                        AddLog("gold", "⚡ Berserk Yenileme İksiri kullanıldı: " + (zerkPot.Meta != null ? zerkPot.Meta.DisplayName : "Zerk Pot"));
                    }
                }
            }

            // DEVIL'S SPIRIT AUTO-CAST — NPC etkileşimi / ışınlanırken atılmasın
            if (Config.GetBool("Devil_Enabled", false) && !TownLoop.IsInNpcInteraction && !State.IsTeleporting && now >= _devilSkillBackoffUntil && now >= _castingUntil)
            {
                if ((now - _lastDevilCast).TotalSeconds >= 5)
                {
                    int lowHpTrigger = Config.GetInt("Devil_LowHpPct", 45);
                    bool giantOnly = Config.GetBool("Devil_GiantUniqueOnly", true);
                    // Low HP, or being attacked in PvP within the last 20 s, triggers the cast
                    // regardless of the bot running or giant settings.
                    bool shouldCast = State.HpPercent <= lowHpTrigger || (now - State.LastPvpAttackedAt).TotalSeconds <= 20;
                    uint devilCastSkill = 0;
                    bool acceptSkill = false;
                    lock (StateLock)
                    {
                        // Without an emergency trigger, the cast happens only while the bot runs.
                        // It then fires either always (GiantOnly off) or near a tough or Rarity 3
                        // mob, using the same rule as the socket stones.
                        if (!shouldCast && BotRunning)
                        {
                            if (!giantOnly) shouldCast = true;
                            else
                            {
                                TrackedMob curTarget = null;
                                if (State.CurrentTargetId != 0) State.Mobs.TryGetValue(State.CurrentTargetId, out curTarget);
                                shouldCast = IsToughMob(curTarget) || State.Mobs.Values.Any(m => !m.IsDead && m.Rarity == 3 && Dist(m.WorldX, m.WorldY, State.WorldX, State.WorldY) <= 35);
                            }
                        }
                        if (shouldCast && !IsScrollBuffActiveLocked("DAMAGE_INC", _lastScrollDmgAt, now))
                        {
                            // ResolveDevilSkillLocked returns 0 when no usable skill is found, and
                            // the cast is then skipped.
                            uint dsid = ResolveDevilSkillLocked();
                            if (dsid != 0)
                            {
                                Db.Skills.TryGetValue(dsid, out SkillEntry se);
                                // Missing skill data falls back to a 600 s duration and a reuse
                                // delay of 1800000 + 50 ms. The buff window is the duration minus
                                // 5 s, floored at 30 s, so 600 s becomes 595 s.
                                double dDur = se != null && se.DurationMs > 0 ? se.DurationMs / 1000.0 : 600.0;
                                bool isBuffNow = State.ActiveBuffs.TryGetValue(dsid, out DateTime buffStartedAt) && (now - buffStartedAt).TotalSeconds < Math.Max(30.0, dDur - 5);
                                // The reuse delay is ReuseDelayMs plus 50, floored at 5000. A
                                // skill with 2000 ms gets 5000, and one with 10000 gets 10050.
                                int reuseDelay = Math.Max(5000, (se != null ? se.ReuseDelayMs : 1800000) + 50);
                                bool isCdNow = State.SkillCooldowns.TryGetValue(dsid, out DateTime lastCastAt) && (now - lastCastAt).TotalMilliseconds < reuseDelay;

                                if (!isBuffNow && !isCdNow)
                                {
                                    devilCastSkill = dsid;
                                    acceptSkill = true;
                                }
                            }
                        }
                    }
                    if (acceptSkill && devilCastSkill != 0)
                    {
                        CastSkill(devilCastSkill, false, 0);
                        // _lastDevilCast also feeds the NASRUN check that keeps the damage scroll
                        // from being read while this buff runs.
                        _lastDevilCast = now;
                        AddLog("gold", "Devil's Spirit otomatik aktifleştirildi!");
                    }
                }
            }

            // Otomatik Hız İksiri (Speed Drug / 5 Mın) — NPC etkileşimi / piyasa açıkken akmasın
            if (Config.AutoSpeedDrug && !TownLoop.IsInNpcInteraction && now >= State.SpeedDrugUntil)
            {
                if ((now - _lastSpeedDrug).TotalSeconds >= 10)
                {
                    // The speed drug shares the 1150 ms gap with buff scrolls, so the two are
                    // never used back to back.
                    if ((now - _lastAnyBuffScrollAt).TotalMilliseconds >= 1150)
                    {
                        bool speedBuffActive = false;
                        lock (StateLock)
                        {
                            // ActiveBuffs values are read here as buff start times. A GYEONGGONG
                            // buff younger than 240 s counts as an active speed buff.
                            foreach (var kv in State.ActiveBuffs)
                            {
                                if (Db.Skills.TryGetValue(kv.Key, out var se) && !string.IsNullOrEmpty(se.Code))
                                {
                                    if (se.Code.IndexOf("GYEONGGONG", StringComparison.OrdinalIgnoreCase) >= 0)
                                    {
                                        if ((now - kv.Value).TotalSeconds < 240)
                                        {
                                            speedBuffActive = true;
                                            break;
                                        }
                                    }
                                    if (se.Code.IndexOf("SPEED_UP", StringComparison.OrdinalIgnoreCase) >= 0 || se.Code.IndexOf("MOVE_SPEED", StringComparison.OrdinalIgnoreCase) >= 0 || se.Code.IndexOf("POTION_SPEED", StringComparison.OrdinalIgnoreCase) >= 0)
                                    {
                                        // Other speed buffs count as active for their duration
                                        // minus 5 s, floored at 60 s. A skill without a duration
                                        // is treated as 300 s, giving a 295 s window.
                                        if ((now - kv.Value).TotalSeconds < Math.Max(60, (se.DurationMs > 0 ? se.DurationMs / 1000.0 : 300) - 5))
                                        {
                                            speedBuffActive = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        if (!speedBuffActive)
                        {
                            var drug = FindItem(ItemKind.SpeedDrug);
                            if (drug != null)
                            {
                                UseInventoryItem(drug);
                                _lastSpeedDrug = now;
                                // Stamping _lastAnyBuffScrollAt here also delays the next buff
                                // scroll by 1150 ms.
                                _lastAnyBuffScrollAt = now;
                                State.SpeedDrugUntil = now.AddMinutes(5);
                                AddLog("green", "Hız İksiri (Speed Drug) kullanıldı.");
                            }
                        }
                    }
                }
            }
            }
        }

        /// <summary>
        /// Casts the first learned skill from Config.BuffSkillIds whose code contains GYEONGGONG.
        /// It returns false when none is needed or allowed, and true once the cast is sent. The
        /// first learned GYEONGGONG entry decides the outcome: if that one is active or pending,
        /// the method returns false without looking further.
        /// </summary>
        public bool TryCastSpeedBuffIfMissing(DateTime now)
        {
            if (State.IsJobOrFortressLocked || State.IsDead || State.IsTeleporting || TownLoop.IsInNpcInteraction) return false;
            // It also respects the shared PvE action gate, so it never cuts into another action's
            // delay.
            if (now < _castingUntil || now < _nextPveActionAt) return false;
            uint spdSkill = 0;
            int actionDelay = 950;
            lock (StateLock)
            {
                foreach (uint bid in Config.BuffSkillIds)
                {
                    if (!State.LearnedSkills.Contains(bid)) continue;
                    if (!Db.Skills.TryGetValue(bid, out var bse)) continue;
                    if (string.IsNullOrEmpty(bse.Code) || bse.Code.IndexOf("GYEONGGONG", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // The freshness window is the buff duration minus 15 s, floored at 20 s, for
                    // durations over 20 s. Otherwise it is 240 s. For example, 300000 ms gives 285
                    // s and 15000 ms gives 240 s.
                    double bDur = bse.DurationMs > 20000 ? Math.Max(20.0, bse.DurationMs / 1000.0 - 15.0) : 240.0;
                    if (State.ActiveBuffs.TryGetValue(bid, out DateTime bst) && (now - bst).TotalSeconds < bDur) return false;
                    // A cast sent less than 3.5 s ago counts as pending. This keeps the same buff
                    // from being re-sent before the server confirms it.
                    if (_pendingBuffCastAt.TryGetValue(bid, out DateTime pAt) && (now - pAt).TotalSeconds < 3.50) return false;
                    spdSkill = bid;
                    // The following action waits for the cast time plus 220 ms, floored at 850. A
                    // cast time of 1000 gives 1220, and a cast time of 0 gives 850.
                    actionDelay = Math.Max(850, bse.CastTimeMs + 220);
                    // The pending time is recorded under the lock, before the cast is sent.
                    _pendingBuffCastAt[bid] = now;
                    break;
                }
            }
            if (spdSkill == 0) return false;
            CastSkill(spdSkill, false, 0);
            _lastAction = now;
            _nextPveActionAt = now.AddMilliseconds(actionDelay);
            return true;
        }

        /// <summary>
        /// Decides whether a skill needs a shield. RequiresShield wins first. After that, a code
        /// starting with SKILL_CH_FIRE_SHIELD or SKILL_CH_SWORD_SHIELD always qualifies. Any other
        /// code containing SHIELD qualifies unless it also contains COLD_SHIELD, SNOW or
        /// TWOHANDA_SHIELD.
        /// </summary>
        private static bool IsShieldRequiredSkill(SkillEntry se)
        {
            if (se == null) return false;
            if (se.RequiresShield) return true;
            if (string.IsNullOrEmpty(se.Code)) return false;
            return se.Code.StartsWith("SKILL_CH_FIRE_SHIELD", StringComparison.OrdinalIgnoreCase) ||
                   se.Code.StartsWith("SKILL_CH_SWORD_SHIELD", StringComparison.OrdinalIgnoreCase) ||
                   (se.Code.IndexOf("SHIELD", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    se.Code.IndexOf("COLD_SHIELD", StringComparison.OrdinalIgnoreCase) < 0 &&
                    se.Code.IndexOf("SNOW", StringComparison.OrdinalIgnoreCase) < 0 &&
                    se.Code.IndexOf("TWOHANDA_SHIELD", StringComparison.OrdinalIgnoreCase) < 0);
        }

        /// <summary>
        /// A swap may start only when no cast is running or pending, no cast action is active, and
        /// no earlier swap is in progress (_swapStage 0).
        /// </summary>
        private bool CanStartWeaponSwapLocked(DateTime now)
        {
            return now >= _castingUntil && _pendingSkillCastId == 0 && _activeCastActionId == 0 && _swapStage == 0;
        }

        /// <summary>
        /// Returns a free bag slot between 13 and InventoryCapacity minus 1, or 255 when the bag is
        /// full. The preferred slot is returned only if it is itself a free bag slot, so passing 0
        /// simply scans from slot 13.
        /// </summary>
        private byte FindEmptyBagSlotLocked(byte preferred)
        {
            if (preferred >= 13 && preferred < State.InventoryCapacity && !State.Inventory.ContainsKey(preferred))
                return preferred;
            for (byte s = 13; s < State.InventoryCapacity; s++)
                if (!State.Inventory.ContainsKey(s)) return s;
            return 255;
        }

        /// <summary>
        /// Starts the first step of a swap for a buff and records the swap state that later steps
        /// read: pending buff id, shield flag, restore flag, stage and ready time. It returns false
        /// without changing anything when swapping is disabled, busy, or the needed secondary item
        /// is missing or unsuitable.
        /// </summary>
        private bool TryBeginBuffWeaponSwapLocked(uint buffSkillId, SkillEntry bse, bool needShield, bool needWeapon, DateTime now)
        {
            if (!Config.AutoWeaponSwapEnabled || !CanStartWeaponSwapLocked(now))
                return false;

            // The secondary weapon must sit in a bag slot (13 or above) and have metadata with
            // Type2 1 and Type3 6. The secondary shield check below does the same with Type3 4.
            bool hasSec = Config.SecondaryWeaponSlot >= 13 && State.Inventory.ContainsKey(Config.SecondaryWeaponSlot) &&
                          State.Inventory[Config.SecondaryWeaponSlot].Meta != null &&
                          State.Inventory[Config.SecondaryWeaponSlot].Meta.Type2 == 1 &&
                          State.Inventory[Config.SecondaryWeaponSlot].Meta.Type3 == 6;
            bool hasSecShield = Config.SecondaryShieldSlot >= 13 && State.Inventory.ContainsKey(Config.SecondaryShieldSlot) &&
                                State.Inventory[Config.SecondaryShieldSlot].Meta != null &&
                                State.Inventory[Config.SecondaryShieldSlot].Meta.Type2 == 1 &&
                                State.Inventory[Config.SecondaryShieldSlot].Meta.Type3 == 4;

            if (needShield && !hasSecShield) return false;
            if (needWeapon && !hasSec) return false;
            // Weapon compatibility is checked against the secondary item, since that is the one
            // that will be equipped.
            if (needWeapon && !IsSkillCompatibleWithSpecificWeapon(bse, State.Inventory[Config.SecondaryWeaponSlot])) return false;

            // Confirmation and rejection flags are cleared before any packet is sent, so replies
            // to an earlier swap are not mistaken for this one.
            _swapEquipConfirmed = false;
            _swapRejectedErr = 0;
            _pendingSwapBuffSkillId = buffSkillId;
            _swapNeedsShield = needShield;

            // When a secondary weapon is involved, it goes into slot 6 first. Stage 1 marks that a
            // shield swap still follows, and stage 2 means the buff can be cast once _swapReadyAt
            // passes, 500 ms later.
            if (needWeapon || (needShield && hasSec))
            {
                _swapNeedsRestoreWeapon = true;
                _swappedOutWeaponSlot = Config.SecondaryWeaponSlot;
                SendSwapInventorySlots(Config.SecondaryWeaponSlot, 6);
                _swapStage = needShield ? 1 : 2;
                _swapReadyAt = now.AddMilliseconds(500);
                // Other PvE actions are held for 150 ms so nothing is sent alongside the swap.
                _nextPveActionAt = now.AddMilliseconds(150);
                return true;
            }

            if (needShield)
            {
                // Equipping a shield with a two-handed primary needs a free bag slot. If the bag
                // is full, the swap is refused.
                bool primaryIsTwoHanded = State.Inventory.TryGetValue(6, out var pw) && pw != null && pw.Meta != null && pw.Meta.IsTwoHandedWeapon;
                if (primaryIsTwoHanded)
                {
                    if (FindEmptyBagSlotLocked(0) == 255) return false;
                }
                // _swappedOutWeaponSlot is 0 on this path because no secondary weapon was moved.
                // Restore is only flagged for a two-handed primary.
                _swapNeedsRestoreWeapon = primaryIsTwoHanded;
                _swappedOutWeaponSlot = 0;
                // The shield goes into slot 7, and the buff waits the same 500 ms before it is
                // cast.
                SendSwapInventorySlots(Config.SecondaryShieldSlot, 7);
                _swapStage = 2;
                _swapReadyAt = now.AddMilliseconds(500);
                _nextPveActionAt = now.AddMilliseconds(150);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Clears pickup, pet pickup, dismantle and auto-drop backoffs. Timestamps are set to
        /// MinValue, so every timer counts as expired. Slot fields are set to 255, meaning no
        /// pending slot. It takes no lock itself.
        /// </summary>
        private void ResetLootAndItemOpsStateLocked()
        {
            _dropPickBackoffUntil.Clear();
            _petPickBackoffUntil = DateTime.MinValue;
            _lastPickCmdDropUid = 0;
            _lastPickCmdAt = DateTime.MinValue;
            _lastPetCmdDropUid = 0;
            _lastPetCmdAt = DateTime.MinValue;
            _spotDismantleSkipSlots.Clear();
            Alchemy.ClearDismantleSkipSlots();
            _spotDismantlePendingSlot = 255;
            _spotDismantleFullUntil = DateTime.MinValue;
            _spotDismantleNoRondoUntil = DateTime.MinValue;
            _autoDropSkipSlots.Clear();
            _lastAutoDropSlot = 255;
            _lastAutoDropAt = DateTime.MinValue;
        }

        /// <summary>
        /// Applies an inventory-change packet: a slot byte, a flag byte, then one optional field
        /// per set flag bit, in bit order. Any exception is swallowed, so a short or malformed
        /// packet leaves earlier fields of that update applied and the rest unapplied.
        /// </summary>
        private void ParseInventoryItemChange(SilkroadPacket p)
        {
            try
            {
                if (p == null || p.Length < 2) return;
                byte slot = p.ReadByte();
                byte flags = p.ReadByte();
                lock (StateLock)
                {
                    // An unknown slot leaves inv null. Fields are still read so the packet
                    // position stays in step, but nothing is stored.
                    State.Inventory.TryGetValue(slot, out var inv);
                    // itemId(uint) / plus / variance(ulong) / count(u16 or u32) / socketSlots + sockets / petState
                    if ((flags & 0x01) != 0 && p.Remaining >= 4)
                    {
                        // Bit 0x01 carries a 4-byte item id. The metadata is looked up again and
                        // set to null when the id is not in Db.Items.
                        uint itemId = p.ReadUInt();
                        if (inv != null)
                        {
                            inv.RefObjId = itemId;
                            Db.Items.TryGetValue(itemId, out var meta);
                            inv.Meta = meta;
                        }
                    }
                    if ((flags & 0x02) != 0 && p.Remaining >= 1)
                    {
                        byte plus = p.ReadByte();
                        if (inv != null) inv.Plus = plus;
                    }
                    // Bit 0x04 carries 8 bytes that are read and discarded.
                    if ((flags & 0x04) != 0 && p.Remaining >= 8) p.ReadULong();
                    // Bit 0x08 carries a 16-bit count. The 32-bit count under 0x10 is read only
                    // when 0x08 is absent. For example, flags 0x09 means an item id followed by a
                    // 16-bit count.
                    if ((flags & 0x08) != 0 && p.Remaining >= 2)
                    {
                        ushort count = p.ReadUShort();
                        // Counts are stored only for items whose metadata is unknown or has a
                        // Type2 other than 1. A count of 0 removes the slot from the inventory.
                        if (inv != null && (inv.Meta == null || inv.Meta.Type2 != 1))
                        {
                            inv.Quantity = count;
                            if (count == 0) State.Inventory.Remove(slot);
                        }
                    }
                    else if ((flags & 0x10) != 0 && p.Remaining >= 4)
                    {
                        uint count32 = p.ReadUInt();
                        // The 32-bit count is capped to fit Quantity, so 70000 becomes 65535; it is
                        // stored, and a 0 removes the slot, as with the 16-bit count.
                        if (inv != null && (inv.Meta == null || inv.Meta.Type2 != 1))
                        {
                            inv.Quantity = (ushort)Math.Min(65535, count32);
                            if (count32 == 0) State.Inventory.Remove(slot);
                        }
                    }
                    // Bit 0x20 carries a socket count followed by 8 bytes per socket, all skipped.
                    if ((flags & 0x20) != 0 && p.Remaining >= 1) { byte socketCount = p.ReadByte(); for (int i = 0; i < socketCount && p.Remaining >= 8; i++) p.ReadULong(); }
                    if ((flags & 0x40) != 0 && p.Remaining >= 1) { byte petState = p.ReadByte(); if (inv != null) inv.PetState = petState; }
                    // A changed slot is dropped from the dismantle and auto-drop skip sets, so
                    // those features will consider it again.
                    _spotDismantleSkipSlots.Remove(slot);
                    _autoDropSkipSlots.Remove(slot);
                }
            }
            catch { }
        }
    }
}
