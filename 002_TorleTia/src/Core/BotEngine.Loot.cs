/*
 * Handles the server's replies to pet pickup and slot dismantle requests, and answers the capacity
 * and timing questions the loot and skill loops ask. Each error code becomes a timed pause, either
 * for one drop UID or for all pickups or dismantling, and these deadlines are stored in state
 * shared under StateLock. The reply handlers first clear the pending drop UID or pending slot that
 * an earlier send left behind. IsDropInPickBackoffLocked later reads the per-drop deadlines and
 * removes them once they expire. The bag checks and the backoff check take no lock themselves, yet
 * they read state that the handlers guard with StateLock.
 */
using System;
using System.Linq;
using System.Windows.Threading;

namespace TorleTia.Core
{
    public sealed partial class BotEngine : IDisposable
    {
        /// <summary>
        /// Reads a sequence byte and a kind byte. Kind 2 reports a pet attack rejection, kind 8
        /// reports a pickup result, and any other kind is ignored. Any exception from a short or
        /// malformed packet is swallowed.
        /// </summary>
        private void ParsePetCommandAck(SilkroadPacket p)
        {
            try
            {
                if (p == null || p.Length < 2) return;

                // For both kinds, a seq of 1 is treated as success, and any other value is
                // followed by an error code.
                byte seq = p.ReadByte();
                byte kind = p.ReadByte();
                var now = DateTime.Now;

                if (kind == 2)
                {
                    if (seq != 1)
                    {
                        // If the error bytes are missing, the code becomes 0, and it is still
                        // passed on as a rejection.
                        ushort err = p.Remaining >= 2 ? p.ReadUShort() : (ushort)0;
                        PartyPet.OnPetAttackRejected(err);
                    }

                    return;
                }

                if (kind != 8)
                    return;

                if (seq == 1)
                {
                    lock (StateLock)
                    {
                        if (_lastPetCmdDropUid != 0)
                        {
                            // On success the drop's pickup backoff is lifted, so it is not skipped
                            // if it is seen again. ClearLastPetPick gets 0 because a success
                            // packet carries no UID here.
                            _dropPickBackoffUntil.Remove(_lastPetCmdDropUid);
                        }

                        _lastPetCmdDropUid = 0;
                        PickPet.ClearLastPetPick(0);
                    }

                    return;
                }

                ushort errRaw = p.Remaining >= 2 ? p.ReadUShort() : (ushort)0;
                // These four bytes sit before the drop UID and are read and discarded only to
                // reach it.
                if (p.Remaining >= 4) p.ReadUInt();
                uint drop = p.Remaining >= 4 ? p.ReadUInt() : 0;

                lock (StateLock)
                {
                    // If the packet has no UID, the last commanded drop is used, provided it was
                    // sent under 4 seconds ago. For example, a command at 10.0 s and a reply at
                    // 13.5 s reuses it, while a reply at 14.5 s leaves drop at 0 and so skips all
                    // per-drop backoff below.
                    if (drop == 0 && (now - _lastPetCmdAt).TotalSeconds < 4.0)
                    {
                        drop = _lastPetCmdDropUid;
                    }

                    _lastPetCmdDropUid = 0;
                    PickPet.ClearLastPetPick(drop);

                    if (errRaw == 6151 || errRaw == 6324 || errRaw == 6325)
                    {
                        // These three codes pause every pet pickup for 10 seconds and return
                        // before any per-drop entry is written.
                        _petPickBackoffUntil = now.AddSeconds(10.0);
                        return;
                    }

                    if (errRaw == 3 && drop != 0)
                    {
                        // Yeni düşmüş drop ise kısa UID backoff ile tekrar denenir;
                        // eski/yetim drop ise takipten çıkarılır.
                        if (State.Drops.TryGetValue(drop, out TrackedDrop stale)
                            && (now - stale.SpawnedAt).TotalSeconds < 2.0)
                        {
                            // A drop that spawned 1.5 s ago is retried 300 ms later. A drop that
                            // is 2 s or older, or is no longer in State.Drops, is removed from
                            // both maps.
                            _dropPickBackoffUntil[drop] = now.AddMilliseconds(300.0);
                        }
                        else
                        {
                            State.Drops.Remove(drop);
                            _dropPickBackoffUntil.Remove(drop);
                        }
                    }
                    else if (errRaw != 6300 && drop != 0)
                    {
                        // Dolu / başka / bilinmeyen: kısa backoff, ayrı UID’ler yine denenebilir
                        int sec = errRaw == 6297 ? 15 : (errRaw == 6162 ? 12 : 40);
                        // Code 6300 sets no backoff. Code 6297 waits 15 s, 6162 waits 12 s, and
                        // every other code waits 40 s, each keyed only to this UID.
                        _dropPickBackoffUntil[drop] = now.AddSeconds(sec);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Dismantle reply (0xB157): 1, byte item slot, byte count + the material item records; or
        /// 2, ushort error. The item leaves the bag and the materials enter it, which the
        /// hunting-time dismantle and the alchemy page's run both see; a refusal goes to the
        /// hunting-time dismantle when it waits for one, else to the page's run.
        /// </summary>
        private void OnSpotDismantleAck(SilkroadPacket p)
        {
            try
            {
                if (p == null || p.Length < 1) return;
                byte ok = p.ReadByte();
                // A value of 255 marks that no slot is pending. On success the slot leaves both
                // skip sets, so it can be dismantled again later.
                if (ok == 1)
                {
                    lock (StateLock)
                    {
                        State.Inventory.Remove(p.ReadByte());
                        for (int i = p.ReadByte(); i > 0; i--)
                        {
                            InventoryItem it = ReadInventoryItem(p);
                            State.Inventory[it.Slot] = it;
                        }
                        if (_spotDismantlePendingSlot != 255)
                        {
                            _spotDismantleSkipSlots.Remove(_spotDismantlePendingSlot);
                            Alchemy.ClearDismantleSkipSlot(_spotDismantlePendingSlot);
                        }
                        _spotDismantlePendingSlot = 255;
                    }
                    return;
                }

                ushort err = p.Remaining >= 2 ? p.ReadUShort() : (ushort)0;
                var now = DateTime.Now;
                byte pending;
                lock (StateLock)
                {
                    // The pending slot is read and reset in the same lock, so a later reply cannot
                    // reuse it.
                    pending = _spotDismantlePendingSlot;
                    _spotDismantlePendingSlot = 255;

                    // 0x5807 and 0x5808 pause all dismantling for 20 s and 12 s without marking
                    // the slot. Any other code, including 0, adds the pending slot to the local
                    // and Alchemy skip lists.
                    if (err == 0x5807)
                        _spotDismantleNoRondoUntil = now.AddSeconds(20);
                    else if (err == 0x5808)
                        _spotDismantleFullUntil = now.AddSeconds(12);
                    else if (pending != 255)
                    {
                        _spotDismantleSkipSlots.Add(pending);
                        Alchemy.AddDismantleSkipSlot(pending);
                    }
                    if (pending == 255) Alchemy.OnDismantleRefused();
                }

                // Logging runs outside the lock. Code 0 is not logged, even though it still marked
                // the slot to be skipped.
                if (err == 0x5808)
                    AddLog("warn", "Slotta parçalama duraklatıldı: elementler için boş çanta slotu yok (0x5808).");
                else if (err == 0x5807)
                    AddLog("warn", "Slotta parçalama: Destroyer Rondo bulunamadı (0x5807).");
                else if (err != 0)
                    AddLog("info", "Slotta parçalama atlandı (eşya parçalanamaz: 0x" + err.ToString("X4") + ").");
            }
            catch { }
        }

        private bool IsDropInPickBackoffLocked(uint dropUid, DateTime now)
        {
            // Expired entries are removed when they are read, so the map keeps only live
            // deadlines. A UID that is not in the map means no backoff.
            if (_dropPickBackoffUntil.TryGetValue(dropUid, out var until))
            {
                if (now < until)
                    return true;
                _dropPickBackoffUntil.Remove(dropUid);
            }

            return false;
        }

        /// <summary>Oyuncu çantasında drop için yer var mı (boş slot veya yığılabilir aynı eşya).</summary>
        private bool CanPickDropIntoPlayerBagLocked(TrackedDrop d)
        {
            if (d == null) return false;
            if (d.Kind == ItemKind.Gold) return true;

            // Only slots from 13 up are counted as bag space. Usable space is capacity minus 13,
            // and at least 1. For example, a capacity of 109 gives 96, so 95 used slots still
            // pass.
            int usable = Math.Max(1, State.InventoryCapacity - 13);
            if (State.BagUsedSlots < usable)
                return true;

            // When the bag is full, a stackable item still fits onto a bag stack of the same
            // RefObjId that is below MaxStack. Items with RefObjId 0, or items not found in Db,
            // are treated as not fitting.
            if (d.RefObjId != 0 && Db.Items.TryGetValue(d.RefObjId, out ItemEntry ent)
                && ent != null && ent.MaxStack > 1)
            {
                foreach (var inv in State.Inventory.Values)
                {
                    if (inv.Slot < 13) continue;
                    if (inv.RefObjId != d.RefObjId) continue;
                    if (inv.Quantity >= ent.MaxStack) continue;
                    return true;
                }
            }

            return false;
        }

        private bool CanPickDropIntoPetBagLocked(TrackedDrop d)
        {
            if (d == null || !PickPet.HasPickPet)
                return false;

            if (d.Kind == ItemKind.Gold)
                return true;

            // Unlike the player bag, no pet slots are excluded, so every entry in Items counts
            // against Capacity.
            if (PickPet.Items.Count < PickPet.Capacity)
                return true;

            if (d.RefObjId != 0 && Db.Items.TryGetValue(d.RefObjId, out ItemEntry ent)
                && ent != null && ent.MaxStack > 1)
            {
                foreach (var inv in PickPet.Items.Values)
                {
                    if (inv.RefObjId != d.RefObjId) continue;
                    if (inv.Quantity >= ent.MaxStack) continue;
                    return true;
                }
            }

            return false;
        }

        /// <summary>Başkalarının sahiplendiği dropu bizim için toplamıyoruz.</summary>
        private bool IsDropOwnedByOtherPlayer(TrackedDrop d, DateTime now)
        {
            if (d == null) return false;
            // Drops without a real owner, meaning HasOwner is false or the owner JID is 0 or
            // uint.MaxValue, are never filtered.
            if (!d.HasOwner || d.OwnerJID == 0 || d.OwnerJID == uint.MaxValue) return false;

            // Kullanıcı açıkça izin verdiyse filtreleme
            if (Config.GetBool("Loot_PickOtherPlayers", false)) return false;

            // 30 saniyeden eski item'larda sahiplik filtresi uygulanmaz
            if ((now - d.SpawnedAt).TotalSeconds >= 30) return false;

            // If our own JID is unknown (0 or uint.MaxValue), every owned drop is accepted.
            if (_myOwnerJid != 0 && _myOwnerJid != uint.MaxValue
                && d.OwnerJID != _myOwnerJid)
                return true;

            return false;
        }

        // ── Slotta parçalama helper'ları ──────────────────────────────────────

        private InventoryItem FindBagItemByCodeContains(string token)
        {
            lock (StateLock)
            {
                // Returns the first bag item in dictionary order, from slot 13 up with a quantity
                // above zero, whose code contains the token ignoring case. Returns null if there
                // is none.
                return State.Inventory.Values.FirstOrDefault(i =>
                    i.Slot >= 13 &&
                    i.Quantity > 0 &&
                    i.Meta != null &&
                    !string.IsNullOrEmpty(i.Meta.Code) &&
                    i.Meta.Code.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0);
            }
        }

        /// <summary>Skill upgrade paketi UI tıklamasından aynı frame'de gönderilirse cast iptal edilip oyun DC atıyor.</summary>
        public bool IsSafeWindowForSkillUpgrade(DateTime now)
        {
            // When the bot is stopped, upgrades are always allowed.
            if (!BotRunning) return true;

            lock (StateLock)
            {
                // A pending cast blocks upgrades for 2500 ms after it was sent. For example, a
                // cast sent 1.0 s ago blocks, while one sent 2.6 s ago does not.
                if (_pendingSkillCastId != 0 && (now - _pendingCastSentAt).TotalMilliseconds < 2500)
                    return false;
                if (_activeCastActionId != 0 && now < _castingUntil)
                    return false;
                // A casting window still open blocks the upgrade even when no action id is set.
                if (now < _castingUntil)
                    return false;
                // Son gönderilen skill cast paketinden hemen sonra upgrade göndermek DC riski taşır.
                if ((now - _lastSkillCastSentAt).TotalMilliseconds < 280)
                    return false;
                return true;
            }
        }
    }
}
