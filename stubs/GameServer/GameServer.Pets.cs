/*
 * Stands in for the game server's horses and pets (cos) of the characters, from its own state. A
 * summon item used from the bag (0x704C: slot, use code) brings out the cos of Db whose code is
 * the item's code without "ITEM_": a horse (the horse scroll is used up), an attack pet or a pick
 * pet (the pet scroll stays; the pet keeps its HP, hunger and bag while it rests, and a dead one
 * no longer comes out). A pet HP potion or HGP food used on an own cos (0x704C: slot, use code,
 * uint cos uid) heals half its HP or feeds a quarter of its hunger. Pet commands (0x70C5) move a
 * cos (a ridden horse carries its rider), send the attack pet at a monster, which it then hits
 * every MobHitMs, and send the pick pet for an item on the ground within PetReach of its owner
 * into its bag. Mount and dismount (0x70CB), send away (0x70C6, 0x7116) and the pick pet bag's
 * moves (0x7034 types 0x10, 0x14, 0x1A) are answered as the bot reads them. Monsters hit a ridden
 * horse instead of its rider and an attack pet that hit them; a cos at 0 HP dies and goes away.
 * An attack pet's hunger (HGP, 0..10000) falls by HungerLoss every HungerMs and is sent with its
 * HP (0x3057: uint uid, byte flags 1 | 8, uint hp, uint hgp; a horse or pick pet: flags 1).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorleTia.Core;

namespace Stubs
{
    public sealed partial class GameServer
    {
        private const float PetReach = 50;
        private const int HungerMs = 5000;
        private const ushort HungerLoss = 100;
        private const byte PetBagSize = 28;

        /// <summary>A horse or pet; Kind is its Type4 (1 horse, 3 attack pet, 4 pick pet) and UniqueId 0 while it is not out.</summary>
        private sealed class Cos
        {
            public uint UniqueId, RefObjId, Hp, MaxHp;
            public byte Kind;
            public ushort Hgp = 10000;
            public StandInEntity Target;
            /// <summary>Monsters the attack pet hit; they hit it back.</summary>
            public readonly HashSet<StandInEntity> Foes = new HashSet<StandInEntity>();
            public readonly Dictionary<byte, StandInItem> Bag = new Dictionary<byte, StandInItem>();
        }

        private sealed class CosOwner
        {
            public Session Session;
            public Cos Horse, AttackPet, PickPet;
            public bool Mounted;
            /// <summary>Pets by the bag slot of their scroll.</summary>
            public readonly Dictionary<byte, Cos> Pets = new Dictionary<byte, Cos>();
        }

        private readonly Dictionary<StandInCharacter, CosOwner> _cos = new Dictionary<StandInCharacter, CosOwner>();

        /// <summary>The cos packets of a chosen character; true when taken. Runs under the world lock.</summary>
        private bool CosPacket(Session s, SilkroadPacket p)
        {
            byte[] b = p.GetBytes();
            switch (p.Opcode)
            {
                case 0x70C5: CosCommand(s, p); return true;
                case 0x70CB: Mount(s, p.ReadByte() == 1, p.ReadUInt()); return true;
                case 0x70C6:
                case 0x7116:
                    CosOwner o = CosOf(s);
                    Cos cos = OwnCos(o, p.ReadUInt());
                    if (cos != null) Gone(s, o, cos);
                    return true;
                case 0x7034:
                    if (b.Length == 0 || (b[0] != 0x10 && b[0] != 0x14 && b[0] != 0x1A)) return false;
                    PetBagMove(s, p);
                    return true;
                case 0x704C: return UseCosItem(s, p);
            }
            return false;
        }

        /// <summary>The character's cos; what was out in an earlier session of it is gone.</summary>
        private CosOwner CosOf(Session s)
        {
            CosOwner o;
            if (!_cos.TryGetValue(s.Character, out o)) _cos[s.Character] = o = new CosOwner { Session = s };
            if (o.Session == s) return o;
            foreach (Cos x in new[] { o.Horse, o.AttackPet, o.PickPet })
                if (x != null) x.UniqueId = 0;
            o.Horse = o.AttackPet = o.PickPet = null;
            o.Mounted = false;
            o.Session = s;
            return o;
        }

        private static Cos OwnCos(CosOwner o, uint uid)
        {
            return new[] { o.Horse, o.AttackPet, o.PickPet }.FirstOrDefault(x => x != null && x.UniqueId == uid);
        }

        /// <summary>
        /// 0x704C of a summon item, or of a pet HP potion or HGP food on an own living cos (HGP
        /// only on an attack pet); false for other items, which the world takes. The reply is the
        /// world's: 1, slot, ushort quantity left; or 2, ushort 1, slot.
        /// </summary>
        private bool UseCosItem(Session s, SilkroadPacket p)
        {
            StandInCharacter c = s.Character;
            byte[] b = p.GetBytes();
            StandInItem item;
            ItemEntry it = null;
            if (b.Length < 3 || Db == null || !c.Items.TryGetValue(b[0], out item) || !Db.Items.TryGetValue(item.RefObjId, out it)
                || it.UseTypeCode != BitConverter.ToUInt16(b, 1)) return false;
            bool summon = it.Kind == ItemKind.HorseScroll || (it.Type2 == 2 && it.Type3 == 1);
            if (!summon && it.Kind != ItemKind.PetHp && it.Kind != ItemKind.PetHgp) return false;
            byte slot = p.ReadByte();
            p.ReadUShort();
            CosOwner o = CosOf(s);
            Cos cos = summon ? null : OwnCos(o, p.ReadUInt());
            bool ok = c.Hp > 0 && (summon ? Summon(s, o, slot, it) : cos != null && cos.Hp > 0 && (it.Kind == ItemKind.PetHp || cos.Kind == 3));
            if (!ok)
            {
                Send(s, UseReply(false, slot, 0));
                return true;
            }
            if (it.Type2 == 3 && --item.Quantity == 0) c.Items.Remove(slot);
            Send(s, UseReply(true, slot, item.Quantity));
            if (cos == null) return true;
            if (it.Kind == ItemKind.PetHp) cos.Hp = Math.Min(cos.MaxHp, cos.Hp + cos.MaxHp / 2);
            else cos.Hgp = (ushort)Math.Min(10000, cos.Hgp + 2500);
            Send(s, CosHp(cos));
            return true;
        }

        /// <summary>Brings out the item's cos; false when Db has none, one of its kind is out or the pet is dead.</summary>
        private bool Summon(Session s, CosOwner o, byte slot, ItemEntry it)
        {
            string code = it.Code.StartsWith("ITEM_", StringComparison.Ordinal) ? it.Code.Substring(5) : it.Code;
            MobEntry m = Db.Mobs.Values.FirstOrDefault(x => x.IsCosPet && x.Code == code);
            if (m == null || (m.Type4 != 1 && m.Type4 != 3 && m.Type4 != 4)) return false;
            if ((m.Type4 == 1 ? o.Horse : m.Type4 == 3 ? o.AttackPet : o.PickPet) != null) return false;
            Cos cos;
            if (m.Type4 == 1 || !o.Pets.TryGetValue(slot, out cos) || cos.RefObjId != m.Id)
                cos = new Cos { RefObjId = m.Id, Kind = m.Type4, Hp = Math.Max(1u, m.MaxHp), MaxHp = Math.Max(1u, m.MaxHp) };
            if (m.Type4 != 1) o.Pets[slot] = cos;
            if (cos.Hp == 0) return false;
            uint uid = cos.UniqueId = NextUid();
            cos.Target = null;
            cos.Foes.Clear();
            if (m.Type4 == 1) o.Horse = cos;
            else if (m.Type4 == 3) o.AttackPet = cos;
            else o.PickPet = cos;

            StandInCharacter c = s.Character;
            var r = new SilkroadPacket(0x3015);
            r.WriteUInt(cos.RefObjId);
            r.WriteUInt(uid);
            WritePos(r, c.X, c.Y);
            r.WriteUInt(c.UniqueId);
            r.WriteAscii(m.DisplayName);
            r.WriteUInt(cos.Hp);
            r.WriteUInt(cos.MaxHp);
            if (cos.Kind == 3) r.WriteUShort(cos.Hgp);
            else if (cos.Kind == 4)
            {
                r.WriteByte(PetBagSize);
                r.WriteByte((byte)cos.Bag.Count);
                foreach (var kv in cos.Bag) WriteItem(r, kv.Key, kv.Value);
            }
            Send(s, r);
            if (cos.Kind == 3) After(HungerMs, () => Hunger(s, cos, uid));
            return true;
        }

        /// <summary>While the attack pet is out and alive, its hunger falls every HungerMs.</summary>
        private void Hunger(Session s, Cos cos, uint uid)
        {
            if (cos.UniqueId != uid || cos.Hp == 0 || !_sessions.Contains(s)) return;
            cos.Hgp = (ushort)Math.Max(0, cos.Hgp - HungerLoss);
            Send(s, CosHp(cos));
            After(HungerMs, () => Hunger(s, cos, uid));
        }

        private static SilkroadPacket CosHp(Cos cos)
        {
            var r = new SilkroadPacket(0x3057);
            r.WriteUInt(cos.UniqueId);
            r.WriteByte((byte)(cos.Kind == 3 ? 9 : 1));
            r.WriteUInt(cos.Hp);
            if (cos.Kind == 3) r.WriteUInt(cos.Hgp);
            return r;
        }

        /// <summary>The cos goes away (0x3016); a horse leaves its rider on foot, and a dead pet's scroll shows it dead (0x3040: slot, 0x40, state 4).</summary>
        private void Gone(Session s, CosOwner o, Cos cos)
        {
            if (cos.Hp == 0)
                foreach (byte slot in o.Pets.Where(kv => kv.Value == cos).Select(kv => kv.Key))
                {
                    var d = new SilkroadPacket(0x3040);
                    d.WriteByte(slot);
                    d.WriteByte(0x40);
                    d.WriteByte(4);
                    Send(s, d);
                }
            if (o.Horse == cos)
            {
                o.Horse = null;
                o.Mounted = false;
            }
            if (o.AttackPet == cos) o.AttackPet = null;
            if (o.PickPet == cos) o.PickPet = null;
            Send(s, U32(0x3016, cos.UniqueId));
            cos.UniqueId = 0;
        }

        /// <summary>A monster's hit lands on the ridden horse, or on the attack pet that hit it; false leaves it to the character.</summary>
        private bool HitCos(Session s, StandInEntity e)
        {
            CosOwner o;
            if (!_cos.TryGetValue(s.Character, out o) || o.Session != s) return false;
            Cos cos = o.Mounted ? o.Horse : o.AttackPet != null && o.AttackPet.Foes.Contains(e) ? o.AttackPet : null;
            if (cos == null) return false;
            Send(s, Action(0, e.UniqueId, NextUid(), cos.UniqueId, 0));
            cos.Hp = cos.Hp > MobDamage ? cos.Hp - MobDamage : 0;
            Send(s, CosHp(cos));
            if (cos.Hp == 0) Gone(s, o, cos);
            return true;
        }

        /// <summary>0x70CB: byte 1 mount or 0 dismount, uint horse uid. 0xB0CB: 1, byte mounted, uint horse uid; or 2 and ushort 3 (no such horse).</summary>
        private void Mount(Session s, bool mount, uint uid)
        {
            CosOwner o = CosOf(s);
            var r = new SilkroadPacket(0xB0CB);
            if (o.Horse == null || o.Horse.UniqueId != uid || s.Character.Hp == 0)
            {
                r.WriteByte(2);
                r.WriteUShort(3);
            }
            else
            {
                o.Mounted = mount;
                r.WriteByte(1);
                r.WriteByte((byte)(mount ? 1 : 0));
                r.WriteUInt(uid);
            }
            Send(s, r);
        }

        /// <summary>
        /// 0x70C5: uint cos uid, byte command, then 1 (move): byte 1, pos; 2 (attack) or 8 (pick
        /// up): uint target uid. Attack and pick up are answered with 0xB0C5: 1 and the command,
        /// or 2, the command, ushort error, uint cos uid, uint target uid. Errors: 3 no such
        /// target, 6151 the pet bag is full, 6297 out of reach or another's item, 6324 no such
        /// pet out.
        /// </summary>
        private void CosCommand(Session s, SilkroadPacket p)
        {
            StandInCharacter c = s.Character;
            CosOwner o = CosOf(s);
            uint uid = p.ReadUInt();
            byte cmd = p.ReadByte();
            Cos cos = OwnCos(o, uid);
            if (cmd == 1)
            {
                p.ReadByte();
                ushort region = p.ReadUShort();
                short x = p.ReadShort();
                p.ReadShort();
                float wx = BotEngine.ToWorldX(region, x), wy = BotEngine.ToWorldY(region, p.ReadShort());
                if (cos == null) return;
                var m = new SilkroadPacket(0xB021);
                m.WriteUInt(uid);
                WritePos(m, wx, wy);
                Send(s, m);
                if (cos == o.Horse && o.Mounted && c.Hp > 0) MoveTo(s, wx, wy);
                return;
            }
            uint target = p.ReadUInt();
            StandInEntity e = _entities.Find(x => x.UniqueId == target && !x.Dead);
            Cos pet = cmd == 2 ? o.AttackPet : cmd == 8 ? o.PickPet : null;
            ItemEntry it = null;
            byte slot = 255;
            ushort err = pet == null || pet != cos ? (ushort)6324
                : e == null || (cmd == 2 ? !IsMonster(e) : !IsItem(e)) ? (ushort)3 : (ushort)0;
            if (err == 0 && cmd == 8)
            {
                it = Db.Items[e.RefObjId];
                foreach (var kv in pet.Bag)
                    if (kv.Value.RefObjId == e.RefObjId && kv.Value.Quantity < it.MaxStack) slot = kv.Key;
                for (byte i = 0; i < PetBagSize && slot == 255; i++)
                    if (!pet.Bag.ContainsKey(i)) slot = i;
                if ((e.OwnerJid != 0 && e.OwnerJid != c.Jid) || Math.Sqrt((e.X - c.X) * (e.X - c.X) + (e.Y - c.Y) * (e.Y - c.Y)) > PetReach) err = 6297;
                else if (slot == 255 && e.Gold == 0) err = 6151;
            }
            var r = new SilkroadPacket(0xB0C5);
            r.WriteByte((byte)(err == 0 ? 1 : 2));
            r.WriteByte(cmd);
            if (err != 0)
            {
                r.WriteUShort(err);
                r.WriteUInt(uid);
                r.WriteUInt(target);
            }
            Send(s, r);
            if (err != 0) return;
            if (cmd == 2)
            {
                if (pet.Target == e) return;
                pet.Target = e;
                PetHit(s, pet, uid, e);
                return;
            }
            if (e.Gold > 0)
            {
                c.Gold += e.Gold;
                Send(s, GoldUpdate(c));
            }
            else
            {
                StandInItem have;
                if (pet.Bag.TryGetValue(slot, out have)) have.Quantity++;
                else pet.Bag[slot] = have = new StandInItem { RefObjId = e.RefObjId };
                var got = new SilkroadPacket(0xB034);
                got.WriteByte(0x11);
                got.WriteByte(1);
                got.WriteUInt(uid);
                WriteItem(got, slot, have);
                Send(s, got);
            }
            _entities.Remove(e);
            UpdateViews();
        }

        /// <summary>The attack pet hits its target for SkillDamage every MobHitMs while both live and it is out; the monster turns on it.</summary>
        private void PetHit(Session s, Cos pet, uint uid, StandInEntity mob)
        {
            if (pet.UniqueId != uid || pet.Hp == 0 || pet.Target != mob || mob.Dead || !_sessions.Contains(s))
            {
                if (pet.Target == mob) pet.Target = null;
                return;
            }
            Send(s, Action(0, uid, NextUid(), mob.UniqueId, 0));
            mob.Hp = mob.Hp > SkillDamage ? mob.Hp - SkillDamage : 0;
            pet.Foes.Add(mob);
            if (mob.Aggro == null)
            {
                mob.Aggro = s;
                mob.NextHit = DateTime.Now.AddMilliseconds(500);
            }
            Send(s, Hp(mob.UniqueId, mob.Hp, null));
            if (mob.Hp == 0) Kill(s, mob);
            After(MobHitMs, () => PetHit(s, pet, uid, mob));
        }

        /// <summary>
        /// 0x7034 of the pick pet's bag, answered with 0xB034: type, 1 and what changed, or 2 and
        /// ushort error. 0x10 inside the bag: uint pet uid, byte from, byte to, ushort quantity
        /// (0 the whole stack); 0x14 sell at the selected NPC: uint pet uid, byte slot, ushort
        /// quantity, uint NPC uid (the reply without the NPC); 0x1A to the character's bag: uint
        /// pet uid, byte pet slot, byte bag slot.
        /// </summary>
        private void PetBagMove(Session s, SilkroadPacket p)
        {
            StandInCharacter c = s.Character;
            byte type = p.ReadByte();
            uint uid = p.ReadUInt();
            Cos pet = CosOf(s).PickPet;
            byte from = p.ReadByte();
            var r = new SilkroadPacket(0xB034);
            r.WriteByte(type);
            ushort err = 0;
            StandInItem it;
            if (pet == null || pet.UniqueId != uid || !pet.Bag.TryGetValue(from, out it)) err = 0x1801;
            else if (type == 0x10)
            {
                byte to = p.ReadByte();
                ushort qty = p.ReadUShort();
                if (to >= PetBagSize) err = 0x1801;
                else
                {
                    Move(pet.Bag, from, to, qty);
                    r.WriteByte(1);
                    r.WriteUInt(uid);
                    r.WriteByte(from);
                    r.WriteByte(to);
                    r.WriteUShort(qty);
                }
            }
            else if (type == 0x14)
            {
                ushort qty = p.ReadUShort();
                if (Npc(s, p.ReadUInt(), true) == null) err = 0x1C01;
                else
                {
                    qty = Sell(c, it, qty);
                    if (it.Quantity == 0) pet.Bag.Remove(from);
                    r.WriteByte(1);
                    r.WriteUInt(uid);
                    r.WriteByte(from);
                    r.WriteUShort(qty);
                }
            }
            else
            {
                byte to = p.ReadByte();
                if (to < 13 || to >= c.Capacity || c.Items.ContainsKey(to)) err = 0x1807;
                else
                {
                    pet.Bag.Remove(from);
                    c.Items[to] = it;
                    r.WriteByte(1);
                    r.WriteUInt(uid);
                    r.WriteByte(from);
                    r.WriteByte(to);
                }
            }
            if (err != 0)
            {
                r.WriteByte(2);
                r.WriteUShort(err);
            }
            Send(s, r);
            if (err == 0 && type == 0x14) Send(s, GoldUpdate(c));
        }
    }
}
