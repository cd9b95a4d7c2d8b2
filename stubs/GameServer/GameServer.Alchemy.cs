/*
 * Stands in for the game server's berserk, bad status, pill, speed drug and alchemy rules, on each
 * character's own state. Each hit of a character on a monster adds a point to its berserk gauge
 * (0 to 5); a berserk request (0x70A7) with a full gauge empties it and puts the character in
 * berserk for BerserkMs. A monster's hit sets a bad status with BadStatusPercent chance; a
 * universal or purification pill clears it, and a speed drug gives the SpeedDrugSkill buff for
 * SpeedDrugMs. An elixir fused on an item (0x7150) raises its plus by one with FuseSuccessPercent
 * chance and resets it to 0 otherwise; a dismantle (0x7157) takes the item and one rondo and puts
 * one of each DismantleMaterials item into free bag slots. The chances are drawn from a random
 * sequence seeded with Seed. Bag counts that change go out as 0x3040 (slot, 0x08, ushort count).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorleTia.Core;

namespace Stubs
{
    public sealed partial class GameServer
    {
        private sealed class CharStatus
        {
            public byte Berserk;
            public bool Berserking;
            public uint BadStatus;
            public uint SpeedToken;
        }

        public int BerserkMs = 10000, BadStatusPercent, FuseSuccessPercent = 50, Seed = 1;
        public uint SpeedDrugSkill;
        public int SpeedDrugMs = 300000;
        /// <summary>Item ref ids a dismantled item gives, one of each.</summary>
        public readonly List<uint> DismantleMaterials = new List<uint>();

        private readonly Dictionary<StandInCharacter, CharStatus> _status = new Dictionary<StandInCharacter, CharStatus>();
        private Random _random;

        private CharStatus StatusOf(StandInCharacter c)
        {
            CharStatus st;
            if (!_status.TryGetValue(c, out st)) _status[c] = st = new CharStatus();
            return st;
        }

        private bool Chance(int percent)
        {
            if (_random == null) _random = new Random(Seed);
            return _random.Next(100) < percent;
        }

        private byte BerserkGauge(StandInCharacter c)
        {
            return StatusOf(c).Berserk;
        }

        /// <summary>A hit of the character on a monster: one more gauge point (0x304E 4, byte gauge).</summary>
        private void FillBerserk(Session s)
        {
            CharStatus st = StatusOf(s.Character);
            if (st.Berserking || st.Berserk >= 5) return;
            st.Berserk++;
            SendGauge(s, st.Berserk);
        }

        private static void SendGauge(Session s, byte gauge)
        {
            var r = new SilkroadPacket(0x304E);
            r.WriteByte(4);
            r.WriteByte(gauge);
            Send(s, r);
        }

        /// <summary>A monster's hit on the living character may set a bad status (0x3057 flag 4).</summary>
        private void MaybeBadStatus(Session s)
        {
            CharStatus st = StatusOf(s.Character);
            if (st.BadStatus != 0 || !Chance(BadStatusPercent)) return;
            st.BadStatus = 1;
            SendBadStatus(s, 1);
        }

        private static void SendBadStatus(Session s, uint mask)
        {
            var r = new SilkroadPacket(0x3057);
            r.WriteUInt(s.Character.UniqueId);
            r.WriteByte(4);
            r.WriteUInt(mask);
            Send(s, r);
        }

        private static bool IsStatusItem(ItemKind kind)
        {
            return kind == ItemKind.UniversalPill || kind == ItemKind.PurificationPill || kind == ItemKind.SpeedDrug;
        }

        /// <summary>The effect of a used pill or speed drug; false for other items.</summary>
        private bool UseStatusItem(Session s, ItemKind kind)
        {
            if (!IsStatusItem(kind)) return false;
            StandInCharacter c = s.Character;
            CharStatus st = StatusOf(c);
            if (kind != ItemKind.SpeedDrug)
            {
                st.BadStatus = 0;
                SendBadStatus(s, 0);
                return true;
            }
            if (st.SpeedToken != 0) Send(s, U32(0xB072, st.SpeedToken));
            uint token = st.SpeedToken = NextUid();
            var b = new SilkroadPacket(0xB0BD);
            b.WriteUInt(c.UniqueId);
            b.WriteUInt(SpeedDrugSkill);
            b.WriteUInt(token);
            Send(s, b);
            After(SpeedDrugMs, () =>
            {
                if (st.SpeedToken != token) return;
                st.SpeedToken = 0;
                Send(s, U32(0xB072, token));
            });
            return true;
        }

        /// <summary>Berserk, fuse and dismantle requests; a refusal is 2 and a ushort error.</summary>
        private void Alchemy(Session s, SilkroadPacket p)
        {
            if (p.Opcode == 0x70A7) Berserk(s);
            else if (p.Opcode == 0x7150) Fuse(s, p);
            else Dismantle(s, p);
        }

        private static SilkroadPacket Refusal(ushort opcode, ushort err)
        {
            var r = new SilkroadPacket(opcode);
            r.WriteByte(2);
            r.WriteUShort(err);
            return r;
        }

        /// <summary>
        /// 0x70A7 (byte 1): 0xB0A7 1, the gauge emptied and body mode 1 (0x30BF: uint uid, byte
        /// mode), body mode 0 after BerserkMs; refused with 1 (gauge not full) or 2 (dead or
        /// already in berserk).
        /// </summary>
        private void Berserk(Session s)
        {
            StandInCharacter c = s.Character;
            CharStatus st = StatusOf(c);
            ushort err = c.Hp == 0 || st.Berserking ? (ushort)2 : st.Berserk < 5 ? (ushort)1 : (ushort)0;
            if (err != 0)
            {
                Send(s, Refusal(0xB0A7, err));
                return;
            }
            var r = new SilkroadPacket(0xB0A7);
            r.WriteByte(1);
            Send(s, r);
            st.Berserking = true;
            st.Berserk = 0;
            SendGauge(s, 0);
            Send(s, BodyMode(c, 1));
            After(BerserkMs, () =>
            {
                st.Berserking = false;
                Send(s, BodyMode(c, 0));
            });
        }

        private static SilkroadPacket BodyMode(StandInCharacter c, byte mode)
        {
            var r = new SilkroadPacket(0x30BF);
            r.WriteUInt(c.UniqueId);
            r.WriteByte(mode);
            return r;
        }

        private ItemEntry BagItem(StandInCharacter c, byte slot, out StandInItem item)
        {
            ItemEntry m = null;
            if (c.Items.TryGetValue(slot, out item)) Db.Items.TryGetValue(item.RefObjId, out m);
            return m;
        }

        /// <summary>Takes one piece of the stack in the slot and sends its new count (0: gone).</summary>
        private void TakeOne(Session s, byte slot)
        {
            StandInItem it = s.Character.Items[slot];
            if (--it.Quantity == 0) s.Character.Items.Remove(slot);
            var r = new SilkroadPacket(0x3040);
            r.WriteByte(slot);
            r.WriteByte(0x08);
            r.WriteUShort(it.Quantity);
            Send(s, r);
        }

        /// <summary>
        /// 0x7150: 2, 3, byte count (2, or 3 with a lucky powder), item slot, elixir slot[, powder
        /// slot]. The elixir's code names the item's family as the bot's alchemy reads it: WEAPON
        /// (Type3 6), SHIELD (4), ACCESSARY (5 and 12), ARMOR for the rest.
        /// Reply 0xB150: 1, byte fused (1 the plus rose, 0 it failed and was reset), byte item
        /// slot, byte new plus; or 2, ushort error: 1 no equipment in the item slot, 2 no elixir
        /// of the item's family in the elixir slot.
        /// </summary>
        private void Fuse(Session s, SilkroadPacket p)
        {
            StandInCharacter c = s.Character;
            p.ReadByte();
            p.ReadByte();
            byte count = p.ReadByte(), slot = p.ReadByte(), elixirSlot = p.ReadByte();
            byte powderSlot = count >= 3 ? p.ReadByte() : (byte)255;
            StandInItem item, elixir, powder;
            ItemEntry im = BagItem(c, slot, out item), em = BagItem(c, elixirSlot, out elixir);
            string family = im == null ? null : im.Type3 == 6 ? "WEAPON" : im.Type3 == 4 ? "SHIELD" : (im.Type3 == 5 || im.Type3 == 12) ? "ACCESSARY" : "ARMOR";
            ushort err = im == null || im.Type2 != 1 || slot < 13 ? (ushort)1
                : em == null || em.Kind != ItemKind.Elixir || em.Code.IndexOf(family, StringComparison.OrdinalIgnoreCase) < 0 ? (ushort)2 : (ushort)0;
            if (err != 0)
            {
                Send(s, Refusal(0xB150, err));
                return;
            }
            TakeOne(s, elixirSlot);
            ItemEntry pm = BagItem(c, powderSlot, out powder);
            if (pm != null && pm.Kind == ItemKind.LuckyPowder) TakeOne(s, powderSlot);
            bool fused = Chance(FuseSuccessPercent);
            item.Plus = fused ? (byte)(item.Plus + 1) : (byte)0;
            var r = new SilkroadPacket(0xB150);
            r.WriteByte(1);
            r.WriteByte((byte)(fused ? 1 : 0));
            r.WriteByte(slot);
            r.WriteByte(item.Plus);
            Send(s, r);
        }

        /// <summary>
        /// 0x7157: 1, item slot, rondo slot. Reply 0xB157: 1, byte item slot (now empty), byte
        /// count + the material item records; or 2, ushort error: 0x5807 no rondo in the rondo
        /// slot, 0x5808 too few free bag slots for the materials, 0x5806 no equipment in the bag
        /// slot.
        /// </summary>
        private void Dismantle(Session s, SilkroadPacket p)
        {
            StandInCharacter c = s.Character;
            p.ReadByte();
            byte slot = p.ReadByte(), rondoSlot = p.ReadByte();
            StandInItem item, rondo;
            ItemEntry im = BagItem(c, slot, out item), rm = BagItem(c, rondoSlot, out rondo);
            var free = Enumerable.Range(13, Math.Max(0, c.Capacity - 13)).Select(i => (byte)i).Where(i => !c.Items.ContainsKey(i)).ToList();
            ushort err = im == null || im.Type2 != 1 || slot < 13 ? (ushort)0x5806
                : rm == null || rm.Kind != ItemKind.Rondo ? (ushort)0x5807
                : free.Count + 1 < DismantleMaterials.Count ? (ushort)0x5808 : (ushort)0;
            if (err != 0)
            {
                Send(s, Refusal(0xB157, err));
                return;
            }
            c.Items.Remove(slot);
            free.Insert(0, slot);
            TakeOne(s, rondoSlot);
            var r = new SilkroadPacket(0xB157);
            r.WriteByte(1);
            r.WriteByte(slot);
            r.WriteByte((byte)DismantleMaterials.Count);
            for (int i = 0; i < DismantleMaterials.Count; i++)
            {
                var m = new StandInItem { RefObjId = DismantleMaterials[i] };
                c.Items[free[i]] = m;
                WriteItem(r, free[i], m);
            }
            Send(s, r);
        }
    }
}
