/*
 * Mirrors the loot pet's bag as a slot-to-item dictionary guarded by the bot's shared state lock,
 * and sends pet pickup, sell, move and stack-merge commands through the bot's proxy. Spawn and
 * removal events set or clear the pet uid and reset the mirror, and move events from the server
 * then keep it in step slot by slot. TryCommandPickDrop throttles pickup orders by remembering the
 * last drop it asked for and when. A confirmed pickup clears that memory, so the next order can go
 * at once. SortAndStackInventories plans merges for the player inventory and the pet under the
 * lock, then sends them from a pool thread with pauses, publishing a busy-until time while it
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace TorleTia.Core
{
    public sealed class PickPetBagController
    {
        private readonly BotEngine _bot;
        /// <summary>
        /// Drop uid of the last pickup order still awaiting confirmation; 0 means none is pending.
        /// It works together with _lastPetPickSent.
        /// </summary>
        private uint _lastPetPickUid;

        public PickPetBagController(BotEngine bot)
        {
            _bot = bot;
        }

        /// <summary>
        /// The uid is always taken, but the capacity is replaced only when it lies in 14..56, so a
        /// spawn reporting 0 or 60 leaves the previous value, such as 28, in place. Existing items
        /// are keyed by their own Slot, so a later item with the same slot replaces an earlier one,
        /// and null entries are skipped.
        /// </summary>
        public void OnPickPetSpawn(uint uid, byte capacity = 28, IList<InventoryItem> existingItems = null)
        {
            lock (_bot.StateLock)
            {
                PickPetUid = uid;
                if (capacity >= 14 && capacity <= 56) Capacity = capacity;
                Items.Clear();
                if (existingItems != null)
                {
                    foreach (var it in existingItems)
                        if (it != null) Items[it.Slot] = it;
                }
            }
            // Logged after the lock is released; UsedSlots takes the lock again by itself.
            _bot.AddLog("green", $"Toplama Peti (Pick Pet) algılandı — {UsedSlots}/{Capacity} dolu slot senkronize edildi.");
        }

        /// <summary>
        /// With the default 0 this always clears the pending pickup. Given a drop uid, it clears
        /// only when that uid is the pending one, so news about some other drop leaves the throttle
        /// in place.
        /// </summary>
        public void ClearLastPetPick(uint onlyIfDropUid = 0)
        {
            if (onlyIfDropUid == 0 || _lastPetPickUid == onlyIfDropUid)
            {
                _lastPetPickUid = 0;
                _lastPetPickSent = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Nothing is sent when there is no pet, the uid is 0 or the bag is full. While an order is
        /// pending, the same drop cannot be ordered again within 3200 ms and any other drop must
        /// wait 1400 ms. Example: an order for drop A at t=0 blocks A until 3200 ms and drop B
        /// until 1400 ms. Once a pickup is confirmed or ClearLastPetPick runs, the pending uid is 0
        /// and neither wait applies.
        /// </summary>
        public bool TryCommandPickDrop(uint dropUid, DateTime now)
        {
            if (PickPetUid == 0 || dropUid == 0) return false;
            if (BagPercent >= 100) return false;

            double elapsed = (now - _lastPetPickSent).TotalMilliseconds;
            if (_lastPetPickUid != 0 && dropUid == _lastPetPickUid && elapsed < 3200)
                return false;
            if (_lastPetPickUid != 0 && elapsed < 1400)
                return false;

            _bot.Proxy.SendToAgentServer(PartyAndPetController.BuildCosCommandPacket(PickPetUid, 8, dropUid));
            _lastPetPickUid = dropUid;
            _lastPetPickSent = now;
            return true;
        }

        public void OnCosRemoved(uint uid)
        {
            lock (_bot.StateLock)
            {
                if (PickPetUid != uid) return;
                PickPetUid = 0;
                Items.Clear();
            }
        }

        /// <summary>
        /// Type 0x11 stores the new item at its own slot and clears the pending pickup, which lifts
        /// the throttle in TryCommandPickDrop. A type matched by none of the branches below leaves
        /// the mirror unchanged.
        /// </summary>
        public void OnPetInventoryMove(byte moveType, byte slotA, byte slotB,
            InventoryItem addedItem, ushort moveQty = 0)
        {
            lock (_bot.StateLock)
            {
                if (moveType == 0x11 && addedItem != null) // 17 pickup
                {
                    Items[addedItem.Slot] = addedItem;
                    _lastPetPickUid = 0;
                    _lastPetPickSent = DateTime.MinValue;
                    return;
                }

                if (moveType == 0x10) // 16 move / merge
                {
                    InventoryItem a = Items.ContainsKey(slotA) ? Items[slotA] : null;
                    InventoryItem b = Items.ContainsKey(slotB) ? Items[slotB] : null;

                    // Merging needs both slots to hold the same item, that item to stack (MaxStack
                    // above 1, read from a) and the target b to have room left. Anything else is
                    // handled as a swap, or as a plain move when one slot is empty.
                    if (a != null && b != null && a.RefObjId == b.RefObjId &&
                        a.Meta != null && a.Meta.MaxStack > 1 && b.Quantity < b.Meta.MaxStack)
                    {
                        // toAdd is capped by the room left in b, by a's quantity and, when given,
                        // by moveQty. Example: MaxStack 50, b holds 40, a holds 30 and moveQty is
                        // 0, so toAdd is 10, b becomes 50 and a keeps 20. Had a held 10 or less,
                        // its slot would be removed.
                        int space = b.Meta.MaxStack - b.Quantity;
                        int toAdd = moveQty > 0
                            ? Math.Min(moveQty, Math.Min(a.Quantity, space))
                            : Math.Min(a.Quantity, space);
                        b.Quantity = (ushort)(b.Quantity + toAdd);
                        if (a.Quantity <= toAdd)
                            Items.Remove(slotA);
                        else
                            a.Quantity = (ushort)(a.Quantity - toAdd);
                    }
                    else
                    {
                        // Both slots are emptied first, so a move into an empty slot leaves the
                        // source empty. Each item then gets its Slot updated to match its new key.
                        Items.Remove(slotA);
                        Items.Remove(slotB);
                        if (a != null)
                        {
                            a.Slot = slotB;
                            Items[slotB] = a;
                        }
                        if (b != null)
                        {
                            b.Slot = slotA;
                            Items[slotA] = b;
                        }
                    }
                    return;
                }

                // These two types drop the source slot entirely, whatever quantity was involved.
                if (moveType == 0x1A || moveType == 0x1B)
                {
                    Items.Remove(slotA);
                    return;
                }

                // A partial quantity shrinks the stack. The slot is removed when moveQty is 0, the
                // slot is not tracked or the stack holds moveQty or less. Example: 20 held with
                // moveQty 5 leaves 15, while moveQty 20 removes it.
                if (moveType == 0x14 || moveType == 0x12)
                {
                    if (moveQty > 0 && Items.TryGetValue(slotA, out InventoryItem it) && it.Quantity > moveQty)
                        it.Quantity = (ushort)(it.Quantity - moveQty);
                    else
                        Items.Remove(slotA);
                }
            }
        }

        /// <summary>
        /// Picks the first known item that the filter does not protect and that is sellable. With a
        /// per-item rule it must be Sell without Store or Dismantle; without a rule, only the
        /// TrashEquip kind qualifies. Order follows dictionary enumeration, not slot order, and the
        /// result is null when nothing matches.
        /// </summary>
        public InventoryItem FindTrashInPet()
        {
            lock (_bot.StateLock)
                return Items.Values.FirstOrDefault(i =>
                    i.Meta != null &&
                    !_bot.ItemFilter.IsProtectedEquipment(i) &&
                    (_bot.ItemFilter.TryGetRule(i.RefObjId, out var rule)
                        ? (rule.Sell && !rule.Store && !rule.Dismantle)
                        : i.Meta.Kind == ItemKind.TrashEquip));
        }

        /// <summary>
        /// Returns the lowest-slot item worth keeping, ignoring slots in skipSlots, so a caller can
        /// step past candidates it has already tried. Ordinary kinds count when the filter protects
        /// them, when their rule says Store or, with no rule, when they are of SosSomSun kind.
        /// JobSuit, Avatar and DevilSpirit kinds count only with an explicit Store rule; protection
        /// alone does not select them.
        /// </summary>
        public InventoryItem FindValuableInPet(HashSet<byte> skipSlots = null)
        {
            lock (_bot.StateLock)
                return Items.Values.OrderBy(i => i.Slot).FirstOrDefault(i =>
                    i.Meta != null &&
                    (skipSlots == null || !skipSlots.Contains(i.Slot)) &&
                    (i.Meta.Kind != ItemKind.JobSuit &&
                     i.Meta.Kind != ItemKind.Avatar &&
                     i.Meta.Kind != ItemKind.DevilSpirit
                        ? (_bot.ItemFilter.IsProtectedEquipment(i) ||
                           (_bot.ItemFilter.TryGetRule(i.RefObjId, out var rule)
                              ? rule.Store
                              : i.Meta.Kind == ItemKind.SosSomSun))
                        : (_bot.ItemFilter.TryGetRule(i.RefObjId, out var specialRule) && specialRule.Store)));
        }

        /// <summary>
        /// Sends the pet uid, slot, quantity and NPC uid, with the quantity raised to at least 1.
        /// The NPC session is refreshed with 12.0 before sending. Nothing is sent without a pet,
        /// and the mirror is not changed here.
        /// </summary>
        public void SendSellFromPet(uint npcUid, byte petSlot, ushort qty)
        {
            if (PickPetUid == 0) return;
            _bot.TownLoop.TouchBotNpcSession(12.0);
            var p = new SilkroadPacket(0x7034, false, false);
            p.WriteByte(20);
            p.WriteUInt(PickPetUid);
            p.WriteByte(petSlot);
            p.WriteUShort(Math.Max((ushort)1, qty));
            p.WriteUInt(npcUid);
            _bot.Proxy.SendToAgentServer(p);
        }

        /// <summary>
        /// Returns false without sending when there is no pet or no free player slot (255). True
        /// means only that the packet went out.
        /// </summary>
        public bool SendMovePetToPlayer(byte petSlot)
        {
            if (PickPetUid == 0) return false;
            byte playerSlot = FindFreePlayerSlot();
            if (playerSlot == 255) return false;
            var p = new SilkroadPacket(0x7034, false, false);
            p.WriteByte(26);
            p.WriteUInt(PickPetUid);
            p.WriteByte(petSlot);
            p.WriteByte(playerSlot);
            _bot.Proxy.SendToAgentServer(p);
            return true;
        }

        /// <summary>
        /// Each tuple is (source slot, target slot, quantity). Only stackable, non-empty, non-full
        /// items at or above minSlot are grouped by RefObjId. In each group, sorted by slot, a
        /// two-pointer walk pours from the highest slot into the lowest one that has room. Example:
        /// max 10 with 6, 7, 8 in slots 20, 21, 22 gives 4 moved from 22 to 20 (10, 7, 4), then 3
        /// from 22 to 21 (10, 10, 1). Then lo meets hi and the walk stops.
        /// </summary>
        private static List<Tuple<byte, byte, ushort>> BuildStackMergePlan(IEnumerable<InventoryItem> items, byte minSlot)
        {
            var merges = new List<Tuple<byte, byte, ushort>>();
            var groups = items
                .Where(i => i != null && i.Slot >= minSlot && i.Meta != null &&
                    i.Meta.MaxStack > 1 && i.Quantity > 0 && i.Quantity < i.Meta.MaxStack)
                .GroupBy(i => i.RefObjId);

            foreach (var g in groups)
            {
                var stacks = g.OrderBy(i => i.Slot)
                    .Select(i => new { Slot = i.Slot, Qty = (int)i.Quantity, Max = i.Meta.MaxStack })
                    .ToArray();
                if (stacks.Length < 2) continue;

                // q holds simulated quantities, so each planned move sees the effect of earlier
                // ones while the real items stay untouched.
                int[] q = stacks.Select(x => x.Qty).ToArray();
                for (int lo = 0, hi = stacks.Length - 1; lo < hi; )
                {
                    int space = stacks[lo].Max - q[lo];
                    if (space <= 0) { lo++; continue; }
                    if (q[hi] <= 0) { hi--; continue; }
                    int toMove = Math.Min(space, q[hi]);
                    if (toMove > 0)
                    {
                        merges.Add(Tuple.Create(stacks[hi].Slot, stacks[lo].Slot, (ushort)toMove));
                        q[lo] += toMove;
                        q[hi] -= toMove;
                    }
                    if (q[lo] >= stacks[lo].Max) lo++;
                    if (q[hi] <= 0) hi--;
                }
            }
            return merges;
        }

        /// <summary>
        /// Plans are built from the current state under the lock. The count of planned operations
        /// is returned at once while a pool thread sends them, and 0 means nothing is queued.
        /// Player slots below 13 are never planned, and the pet bag is planned from slot 0 only
        /// when a pet is present.
        /// </summary>
        public int SortAndStackInventories()
        {
            List<Tuple<byte, byte, ushort>> playerMerges;
            List<Tuple<byte, byte, ushort>> petMerges;
            uint petUid;
            lock (_bot.StateLock)
            {
                playerMerges = BuildStackMergePlan(_bot.State.Inventory.Values, 13);
                petUid = PickPetUid;
                petMerges = petUid != 0
                    ? BuildStackMergePlan(Items.Values, 0)
                    : new List<Tuple<byte, byte, ushort>>();
            }

            int totalOps = playerMerges.Count + petMerges.Count;
            if (totalOps == 0)
                return 0;

            // Estimated run time is 450 ms plus 250 ms per operation; for example, 4 merges give
            // 1450 ms from now. The worker resets it to MinValue when it ends or fails.
            LastSortBusyUntil = DateTime.Now.AddMilliseconds(450 + totalOps * 250);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // Each loop stops at the first merge where the connection, game state or a
                    // travel phase of the town loop rules out sending. The pet loop also stops if
                    // the pet uid changed since planning, because its slots would then belong to
                    // another bag. Sends are spaced 240 ms apart.
                    Thread.Sleep(350);
                    foreach (var m in playerMerges)
                    {
                        if (!_bot.Proxy.IsAgentConnected || !_bot.State.InGame || _bot.State.IsTeleporting ||
                            _bot.TownLoop.Phase == TownLoopPhase.ReverseReturnToSpot ||
                            _bot.TownLoop.Phase == TownLoopPhase.ReturningToTown ||
                            _bot.TownLoop.Phase == TownLoopPhase.UseTeleportGate)
                            break;
                        var pkt = new SilkroadPacket(0x7034, false, false);
                        pkt.WriteByte(0);
                        pkt.WriteByte(m.Item1);
                        pkt.WriteByte(m.Item2);
                        pkt.WriteUShort(m.Item3);
                        _bot.Proxy.SendToAgentServer(pkt);
                        Thread.Sleep(240);
                    }
                    foreach (var m in petMerges)
                    {
                        if (!_bot.Proxy.IsAgentConnected || !_bot.State.InGame || _bot.State.IsTeleporting ||
                            PickPetUid != petUid ||
                            _bot.TownLoop.Phase == TownLoopPhase.ReverseReturnToSpot ||
                            _bot.TownLoop.Phase == TownLoopPhase.ReturningToTown ||
                            _bot.TownLoop.Phase == TownLoopPhase.UseTeleportGate)
                            break;
                        var pkt = new SilkroadPacket(0x7034, false, false);
                        pkt.WriteByte(0x10);
                        pkt.WriteUInt(petUid);
                        pkt.WriteByte(m.Item1);
                        pkt.WriteByte(m.Item2);
                        pkt.WriteUShort(m.Item3);
                        _bot.Proxy.SendToAgentServer(pkt);
                        Thread.Sleep(240);
                    }
                }
                catch { }
                finally { LastSortBusyUntil = DateTime.MinValue; }
            });
            return totalOps;
        }

        /// <summary>
        /// Scans from slot 13 up to the smaller of the inventory capacity and 120, and returns 255
        /// when every slot is taken.
        /// </summary>
        private byte FindFreePlayerSlot()
        {
            lock (_bot.StateLock)
            {
                for (byte s = 13; s < _bot.State.InventoryCapacity && s < 120; s++)
                    if (!_bot.State.Inventory.ContainsKey(s)) return s;
            }
            return 255;
        }

        /// <summary>
        /// Used for the full and free-slot checks; a spawn replaces the default 28 only with values
        /// in 14..56.
        /// </summary>
        public byte Capacity = 28;
        public uint PickPetUid { get; private set; }
        public bool HasPickPet { get { return PickPetUid != 0; } }
        public int UsedSlots { get { lock (_bot.StateLock) return Items.Count; } }
        public bool HasFreeSlot { get { lock (_bot.StateLock) return PickPetUid != 0 && Items.Count < Capacity; } }
        /// <summary>
        /// A whole percentage, truncated and capped at 100, or 0 when Capacity is 0 or less.
        /// Example: 20 of 28 slots gives 2000/28 = 71.
        /// </summary>
        public int BagPercent { get { return Capacity <= 0 ? 0 : Math.Min(100, UsedSlots * 100 / Capacity); } }
        public DateTime LastSortBusyUntil = DateTime.MinValue;
        /// <summary>
        /// Keyed by bag slot, and every write in this class keeps each item's Slot equal to its
        /// key. Code outside this class should take _bot.StateLock before reading it.
        /// </summary>
        public readonly Dictionary<byte, InventoryItem> Items = new Dictionary<byte, InventoryItem>();
        private DateTime _lastPetPickSent = DateTime.MinValue;
    }
}
