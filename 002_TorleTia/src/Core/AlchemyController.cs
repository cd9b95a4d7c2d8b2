/*
 * Dismantles equipment with rondos and works through the alchemist queue. Auto dismantle takes the
 * bag items the item filter marks for dismantling and that are not protected, one at a time: it
 * sends 0x7157 (1, item slot, rondo slot) and waits for its reply or for the slot to empty or
 * change; a slot that stays for 4 s, or that the server refused, is skipped until the session's
 * item state is reset. The queue holds elixir fusing up to a target plus (0x7150: 2, 3, count,
 * item slot, elixir slot and, with a catalyst, a lucky powder slot; its reply is read by
 * OnFuseReply) and magic stone fusing a given number of times (0x7151: 2, 4, item slot, stone
 * slot). All state is kept under the engine's StateLock, as the reply handlers already hold it
 * when they call in.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorleTia.Core
{
    public sealed class AlchemyController
    {
        private const uint VoidRondoRefId = 7465u;
        private const uint DestroyerRondoRefId = 7492u;

        private readonly BotEngine _bot;
        private readonly HashSet<byte> _dismantleSkipSlots = new HashSet<byte>();

        /// <summary>Alchemist queue; read and change it under the engine's StateLock.</summary>
        public readonly List<AlchemyQueueEntry> Queue = new List<AlchemyQueueEntry>();

        private bool _dismantleActive;
        private int _dismantledCount;
        private byte _pendingSlot = 255;
        private uint _pendingRefId;
        private DateTime _pendingSentAt = DateTime.MinValue;
        private DateTime _nextStepAt = DateTime.MinValue;

        private AlchemyQueueEntry _queueCurrent;
        private int _queueStonesUsed;

        public AlchemyController(BotEngine bot)
        {
            _bot = bot;
        }

        public void AddDismantleSkipSlot(byte slot)
        {
            lock (_bot.StateLock) _dismantleSkipSlots.Add(slot);
        }

        public void ClearDismantleSkipSlot(byte slot)
        {
            lock (_bot.StateLock) _dismantleSkipSlots.Remove(slot);
        }

        public void ClearDismantleSkipSlots()
        {
            lock (_bot.StateLock) _dismantleSkipSlots.Clear();
        }

        /// <summary>
        /// First bag item, by slot, that the filter marks for dismantling, that is equipment, is
        /// not protected and is not skipped; null when there is none.
        /// </summary>
        public InventoryItem FindNextDismantleTarget()
        {
            lock (_bot.StateLock)
            {
                return _bot.State.Inventory.Values
                    .Where(i => i.Slot >= 13 && i.Meta != null && i.Meta.Type2 == 1
                             && !_dismantleSkipSlots.Contains(i.Slot)
                             && _bot.ItemFilter.ShouldDismantle(i.RefObjId)
                             && !_bot.ItemFilter.IsProtectedEquipment(i))
                    .OrderBy(i => i.Slot)
                    .FirstOrDefault();
            }
        }

        /// <summary>
        /// Slot of a rondo in the bag, or 255 when none. The void rondo is wanted with
        /// Dis_UseVoidRondo and the destroyer rondo otherwise; anyKind also accepts the other one.
        /// </summary>
        public byte FindRondoSlot(bool anyKind)
        {
            uint wanted = _bot.Config.GetBool("Dis_UseVoidRondo", false) ? VoidRondoRefId : DestroyerRondoRefId;
            lock (_bot.StateLock)
            {
                var rondos = _bot.State.Inventory.Values
                    .Where(i => i.Slot >= 13 && i.Quantity > 0 && i.Meta != null && i.Meta.Kind == ItemKind.Rondo)
                    .OrderBy(i => i.Slot).ToList();
                var hit = rondos.FirstOrDefault(i => i.RefObjId == wanted)
                       ?? (anyKind ? rondos.FirstOrDefault() : null);
                return hit != null ? hit.Slot : (byte)255;
            }
        }

        public void StartAutoDismantle()
        {
            lock (_bot.StateLock)
            {
                if (_dismantleActive) return;
                _dismantleActive = true;
                _dismantledCount = 0;
                _pendingSlot = 255;
                _nextStepAt = DateTime.MinValue;
            }
            _bot.AddLog("gold", "Rondo ile otomatik ekipman parçalama başladı.");
        }

        public void Tick(DateTime now)
        {
            if (_bot.TownLoop.IsInNpcInteraction || now < _nextStepAt) return;
            bool dismantling;
            lock (_bot.StateLock) dismantling = _dismantleActive;
            if (dismantling) TickDismantle(now);
            else TickQueue(now);
        }

        private void TickDismantle(DateTime now)
        {
            string endReason = null;
            InventoryItem target = null;
            byte rondo = 255;
            lock (_bot.StateLock)
            {
                if (_pendingSlot != 255)
                {
                    // The item leaving or changing its slot is the sign of a done dismantle.
                    if (!_bot.State.Inventory.TryGetValue(_pendingSlot, out var cur) || cur.RefObjId != _pendingRefId)
                    {
                        _dismantledCount++;
                        _pendingSlot = 255;
                    }
                    else if ((now - _pendingSentAt).TotalSeconds >= 4)
                    {
                        _dismantleSkipSlots.Add(_pendingSlot);
                        _pendingSlot = 255;
                    }
                    else return;
                }

                if (_bot.State.InventoryCapacity - 13 - _bot.State.BagUsedSlots <= 0)
                    endReason = "çantada element için yer yok";
                else if ((target = FindNextDismantleTarget()) == null)
                    endReason = "";
                else if ((rondo = FindRondoSlot(false)) == 255)
                    endReason = "rondo kalmadı";

                if (endReason != null)
                    _dismantleActive = false;
                else
                {
                    _pendingSlot = target.Slot;
                    _pendingRefId = target.RefObjId;
                    _pendingSentAt = now;
                }
            }
            if (endReason != null)
            {
                _bot.AddLog("gold", "Otomatik parçalama bitti: " + _dismantledCount + " eşya parçalandı"
                    + (endReason.Length > 0 ? " (" + endReason + ")." : "."));
                return;
            }
            _bot.Proxy.SendToAgentServer(BuildDismantlePacket(target.Slot, rondo));
            _nextStepAt = now.AddMilliseconds(600);
        }

        /// <summary>A refused dismantle while the run waits for one: its slot is skipped at once.</summary>
        public void OnDismantleRefused()
        {
            lock (_bot.StateLock)
            {
                if (_pendingSlot == 255) return;
                _dismantleSkipSlots.Add(_pendingSlot);
                _pendingSlot = 255;
            }
        }

        /// <summary>Dismantle request; its reply goes to the engine's dismantle ack handler.</summary>
        public static SilkroadPacket BuildDismantlePacket(byte itemSlot, byte rondoSlot)
        {
            var pkt = new SilkroadPacket(0x7157, false, false);
            pkt.WriteByte(1);
            pkt.WriteByte(itemSlot);
            pkt.WriteByte(rondoSlot);
            return pkt;
        }

        /// <summary>
        /// Runs the first queued or running entry one step at each fuse reply, or 3 s after a step
        /// without one: an enhance entry is done at its target plus, a stone entry after
        /// TargetValue stones; a missing item or material marks it failed.
        /// </summary>
        private void TickQueue(DateTime now)
        {
            AlchemyQueueEntry e;
            InventoryItem item;
            InventoryItem material = null, powder = null;
            string error = null;
            lock (_bot.StateLock)
            {
                e = Queue.FirstOrDefault(q => q.Status == "Sırada" || q.Status == "İşleniyor");
                if (e == null) return;
                if (!ReferenceEquals(e, _queueCurrent)) { _queueCurrent = e; _queueStonesUsed = 0; }

                _bot.State.Inventory.TryGetValue(e.EquipSlot, out item);
                if (item == null || item.Meta == null || item.Meta.Type2 != 1)
                    error = "eşya bulunamadı (slot " + e.EquipSlot + ")";
                else if (e.Kind == AlchemyQueueTaskKind.EquipEnhance)
                {
                    if (item.Plus >= e.TargetValue) { e.Status = "Tamam"; }
                    else if ((material = FindElixirLocked(item)) == null)
                        error = "uygun Elixir yok";
                    else if (e.UseCatalyst)
                        powder = FindBagLocked(i => i.Meta.Kind == ItemKind.LuckyPowder);
                }
                else
                {
                    if (_queueStonesUsed >= e.TargetValue) { e.Status = "Tamam"; }
                    else if ((material = FindBagLocked(i => IsStone(i, e.StoneTypeName))) == null)
                        error = "taş bulunamadı (" + e.StoneTypeName + ")";
                    else
                        _queueStonesUsed++;
                }
                if (error != null) e.Status = "Hata";
                else if (e.Status != "Tamam") e.Status = "İşleniyor";
            }

            string name = e.ItemName ?? (item != null && item.Meta != null ? item.Meta.DisplayName : "#" + e.EquipSlot);
            if (error != null) { _bot.AddLog("warn", "Simya kuyruğu: " + name + " — " + error + "."); return; }
            if (e.Status == "Tamam") { _bot.AddLog("green", "Simya kuyruğu: " + name + " tamamlandı."); return; }

            SilkroadPacket pkt;
            if (e.Kind == AlchemyQueueTaskKind.EquipEnhance)
            {
                pkt = new SilkroadPacket(0x7150, false, false);
                pkt.WriteByte(2);
                pkt.WriteByte(3);
                pkt.WriteByte(powder != null ? (byte)3 : (byte)2);
                pkt.WriteByte(item.Slot);
                pkt.WriteByte(material.Slot);
                if (powder != null) pkt.WriteByte(powder.Slot);
            }
            else
            {
                pkt = new SilkroadPacket(0x7151, false, false);
                pkt.WriteByte(2);
                pkt.WriteByte(4);
                pkt.WriteByte(item.Slot);
                pkt.WriteByte(material.Slot);
            }
            _bot.Proxy.SendToAgentServer(pkt);
            _nextStepAt = now.AddSeconds(3);
        }

        /// <summary>
        /// Fuse reply (0xB150): 1, byte fused (1 the plus rose, 0 it failed and was reset), byte
        /// item slot, byte new plus; or 2, ushort error. The item takes the new plus; a failed or
        /// refused fuse marks the running entry failed, and the next step follows at once.
        /// </summary>
        public void OnFuseReply(SilkroadPacket p)
        {
            bool ok = p.ReadByte() == 1;
            string error = null;
            AlchemyQueueEntry e;
            lock (_bot.StateLock)
            {
                if (!ok) error = "birleştirme reddedildi (0x" + (p.Remaining >= 2 ? p.ReadUShort() : 0).ToString("X4") + ")";
                else if (p.ReadByte() != 1) error = "Elixir tutmadı, eşya +0'a döndü";
                if (ok && _bot.State.Inventory.TryGetValue(p.ReadByte(), out var item)) item.Plus = p.ReadByte();
                e = _queueCurrent;
                if (e == null || e.Status != "İşleniyor") return;
                if (error != null) e.Status = "Hata";
                _nextStepAt = DateTime.MinValue;
            }
            if (error != null) _bot.AddLog("warn", "Simya kuyruğu: " + (e.ItemName ?? "#" + e.EquipSlot) + " — " + error + ".");
        }

        /// <summary>Elixirs come per family: weapon, shield, accessory, and armour for the rest.</summary>
        private InventoryItem FindElixirLocked(InventoryItem item)
        {
            byte t3 = item.Meta.Type3;
            string family = t3 == 6 ? "WEAPON" : t3 == 4 ? "SHIELD" : (t3 == 5 || t3 == 12) ? "ACCESSARY" : "ARMOR";
            return FindBagLocked(i => i.Meta.Kind == ItemKind.Elixir
                && i.Meta.Code != null && i.Meta.Code.IndexOf(family, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static bool IsStone(InventoryItem i, string typeName)
        {
            string code = i.Meta.Code ?? "";
            if (code.IndexOf("MAGICSTONE", StringComparison.OrdinalIgnoreCase) < 0
                && code.IndexOf("ATTRSTONE", StringComparison.OrdinalIgnoreCase) < 0) return false;
            if (string.IsNullOrWhiteSpace(typeName)) return true;
            string t = typeName.Trim();
            return code.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0
                || (i.Meta.DisplayName != null && i.Meta.DisplayName.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private InventoryItem FindBagLocked(Func<InventoryItem, bool> match)
        {
            return _bot.State.Inventory.Values
                .Where(i => i.Slot >= 13 && i.Quantity > 0 && i.Meta != null && match(i))
                .OrderBy(i => i.Slot)
                .FirstOrDefault();
        }
    }
}
