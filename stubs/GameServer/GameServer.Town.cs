/*
 * Stands in for the game server's town services and the talk between characters, from its own
 * state: NPC select, talk and close (an NPC within NpcRange), NPC shops (ShopGoods: buy at the
 * price, sell at half of it, repair at RepairPricePerPoint per durability point), the account
 * storage (open with gold, the item list and the end; deposit for StorageFee, withdraw, moves,
 * gold deposit), the teleport gates (TeleportTargets) and the recall point, parties (invite and
 * answer, leave, the member list and its changes), chat (private to a named character, party to
 * the other members), stat points, mastery raises and skill learning paid with skill points. The
 * formats are the ones the bot's town dispatch reads (BotEngine.DispatchTown.cs); a refusal is
 * result 2 with a ushort error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorleTia.Core;

namespace Stubs
{
    /// <summary>One good of an NPC shop: the NPC's ref id, the shop tab and slot, the item and its price per piece.</summary>
    public sealed class StandInShopItem
    {
        public uint NpcRefObjId, RefObjId, Price;
        public byte Tab, Slot;
    }

    public sealed class StandInStorage
    {
        public ulong Gold;
        public byte Capacity = 150;
        public readonly Dictionary<byte, StandInItem> Items = new Dictionary<byte, StandInItem>();
    }

    public sealed partial class GameServer
    {
        private sealed class Party
        {
            public Session Leader;
            public byte Type;
            public readonly List<Session> Members = new List<Session>();
        }

        public readonly List<StandInShopItem> ShopGoods = new List<StandInShopItem>();
        /// <summary>Storage of each account, by user name; an empty one is made at the first use.</summary>
        public readonly Dictionary<string, StandInStorage> Storages = new Dictionary<string, StandInStorage>();
        /// <summary>Gate destination id to the world position (x, y) it leads to.</summary>
        public readonly Dictionary<uint, float[]> TeleportTargets = new Dictionary<uint, float[]>();
        /// <summary>Recall point (x, y) of each character, by name, set at a teleport gate.</summary>
        public readonly Dictionary<string, float[]> RecallPoints = new Dictionary<string, float[]>();
        public float NpcRange = 15;
        public uint StorageFee = 10, RepairPricePerPoint = 2;
        /// <summary>Highest total of all mastery levels.</summary>
        public int MasteryCap = 300;

        private readonly Dictionary<Session, uint> _npcOf = new Dictionary<Session, uint>();
        private readonly HashSet<Session> _storageOpen = new HashSet<Session>();
        private readonly List<Party> _parties = new List<Party>();
        /// <summary>An invited session to the inviter, the invite opcode and the party type.</summary>
        private readonly Dictionary<Session, Tuple<Session, ushort, byte>> _invites = new Dictionary<Session, Tuple<Session, ushort, byte>>();

        partial void HandleTownAgentPacket(Session s, SilkroadPacket p, ref bool handled)
        {
            StandInCharacter c = s.Character;
            handled = true;
            switch (p.Opcode)
            {
                case 0x7045:
                    uint uid = p.ReadUInt();
                    bool near = Npc(s, uid, false) != null;
                    _storageOpen.Remove(s);
                    if (near) _npcOf[s] = uid;
                    else _npcOf.Remove(s);
                    Send(s, Result16(0xB045, (ushort)(near ? 0 : 0x1C01)));
                    break;
                case 0x7046:
                    bool talk = Npc(s, p.ReadUInt(), true) != null;
                    var t = Result16(0xB046, (ushort)(talk ? 0 : 0x1C02));
                    if (talk) t.WriteByte(p.ReadByte());
                    Send(s, t);
                    break;
                case 0x704B:
                    bool open = _npcOf.Remove(s);
                    _storageOpen.Remove(s);
                    Send(s, Result16(0xB04B, (ushort)(open ? 0 : 0x1C0D)));
                    break;
                case 0x703E: Repair(s, p); break;
                case 0x703C: OpenStorage(s, p.ReadUInt()); break;
                case 0x7034: MoveItem(s, p); break;
                case 0x705A:
                    StandInEntity gate = Npc(s, p.ReadUInt(), true);
                    p.ReadByte();
                    float[] to;
                    bool go = TeleportTargets.TryGetValue(p.ReadUInt(), out to) && gate != null;
                    Send(s, Result16(0xB05A, (ushort)(go ? 0 : 0x1C1B)));
                    if (go)
                    {
                        _npcOf.Remove(s);
                        Teleport(s, to[0], to[1]);
                    }
                    break;
                case 0x7059:
                    bool bind = Npc(s, p.ReadUInt(), true) != null;
                    if (bind) RecallPoints[c.Name] = new[] { c.X, c.Y };
                    Send(s, Result16(0xB059, (ushort)(bind ? 0 : 0x1C1C)));
                    break;
                case 0x7050:
                case 0x7051:
                    bool stat = c.StatPoints > 0;
                    Send(s, Result16((ushort)(p.Opcode + 0x4000), (ushort)(stat ? 0 : 0x3401)));
                    if (!stat) break;
                    c.StatPoints--;
                    if (p.Opcode == 0x7050) c.Str++;
                    else c.Int++;
                    Send(s, Stats(c));
                    break;
                case 0x70A2: RaiseMastery(s, p.ReadUInt()); break;
                case 0x70A1: LearnSkill(s, p.ReadUInt()); break;
                case 0x7060:
                case 0x7062: Invite(s, p); break;
                case 0x3080: AnswerInvite(s, p.ReadByte() == 1); break;
                case 0x7061: Leave(s); break;
                case 0x7025: Chat(s, p); break;
                case 0x7063: Kick(s, p.ReadUInt()); break;
                case 0x7069:
                case 0x706B:
                case 0x706C:
                case 0x706D:
                case 0x706E: HandlePartyMatch(s, p); break;
                default: handled = false; break;
            }
        }

        /// <summary>The NPC with the uid within NpcRange of the character; with selected, only the one it selected.</summary>
        private StandInEntity Npc(Session s, uint uid, bool selected)
        {
            uint sel;
            if (selected && (!_npcOf.TryGetValue(s, out sel) || sel != uid)) return null;
            StandInCharacter c = s.Character;
            return _entities.Find(e => e.UniqueId == uid && !IsItem(e) && !IsMonster(e)
                && Math.Sqrt((e.X - c.X) * (e.X - c.X) + (e.Y - c.Y) * (e.Y - c.Y)) <= NpcRange);
        }

        private static SilkroadPacket Result16(ushort opcode, ushort error)
        {
            var r = new SilkroadPacket(opcode);
            r.WriteByte((byte)(error == 0 ? 1 : 2));
            if (error != 0) r.WriteUShort(error);
            return r;
        }

        private static SilkroadPacket GoldUpdate(StandInCharacter c)
        {
            var r = new SilkroadPacket(0x304E);
            r.WriteByte(1);
            r.WriteULong(c.Gold);
            return r;
        }

        private StandInStorage StorageOf(Session s)
        {
            StandInStorage st;
            if (!Storages.TryGetValue(s.Account.User, out st)) Storages[s.Account.User] = st = new StandInStorage();
            return st;
        }

        /// <summary>0x703E: NPC, 1 and a worn slot, or 2 for every worn item; the price is per missing durability point.</summary>
        private void Repair(Session s, SilkroadPacket p)
        {
            StandInCharacter c = s.Character;
            bool npc = Npc(s, p.ReadUInt(), true) != null;
            byte kind = p.ReadByte();
            int only = kind == 1 ? p.ReadByte() : -1;
            var worn = c.Items.Where(kv => kv.Key < 13 && (only < 0 || kv.Key == only) && Db.Items[kv.Value.RefObjId].Type2 == 1
                && kv.Value.Durability < Db.Items[kv.Value.RefObjId].MaxDurability).ToList();
            ulong cost = (ulong)worn.Sum(kv => (long)(Db.Items[kv.Value.RefObjId].MaxDurability - kv.Value.Durability)) * RepairPricePerPoint;
            ushort err = !npc ? (ushort)0x1C01 : cost > c.Gold ? (ushort)0x1C07 : (ushort)0;
            var r = Result16(0xB03E, err);
            if (err == 0)
            {
                c.Gold -= cost;
                r.WriteByte((byte)worn.Count);
                foreach (var kv in worn)
                {
                    kv.Value.Durability = Db.Items[kv.Value.RefObjId].MaxDurability;
                    r.WriteByte(kv.Key);
                    r.WriteUInt(kv.Value.Durability);
                }
            }
            Send(s, r);
            if (err == 0) Send(s, GoldUpdate(c));
        }

        /// <summary>0x703C: the reply, then the storage gold, the list (in parts of at most 512 bytes) and the end; again in one dialog: 0x1C0E.</summary>
        private void OpenStorage(Session s, uint npcUid)
        {
            ushort err = Npc(s, npcUid, true) == null ? (ushort)0x1C01 : _storageOpen.Contains(s) ? (ushort)0x1C0E : (ushort)0;
            Send(s, Result16(0xB03C, err));
            if (err != 0) return;
            _storageOpen.Add(s);
            StandInStorage st = StorageOf(s);
            var start = new SilkroadPacket(0x3047);
            start.WriteULong(st.Gold);
            Send(s, start);
            var list = new SilkroadPacket(0x3049);
            list.WriteByte(st.Capacity);
            list.WriteByte((byte)st.Items.Count);
            foreach (var kv in st.Items) WriteItem(list, kv.Key, kv.Value);
            byte[] all = list.GetBytes();
            for (int i = 0; i < all.Length; i += 512)
                Send(s, new SilkroadPacket(0x3049, all.Skip(i).Take(512).ToArray(), false, false));
            Send(s, new SilkroadPacket(0x3048));
        }

        /// <summary>0x7034 by its type byte (7 drops a bag item); the reply is 0xB034 with the type, the result and what changed.</summary>
        private void MoveItem(Session s, SilkroadPacket p)
        {
            StandInCharacter c = s.Character;
            StandInStorage st = StorageOf(s);
            byte type = p.ReadByte();
            var r = new SilkroadPacket(0xB034);
            r.WriteByte(type);
            ushort err = 0;
            StandInItem it;
            if (type == 0 || type == 1)
            {
                var d = type == 0 ? c.Items : st.Items;
                byte from = p.ReadByte(), to = p.ReadByte();
                ushort qty = p.ReadUShort();
                if (type == 1 && !_storageOpen.Contains(s)) err = 0x1C01;
                else if (!d.ContainsKey(from) || to >= (type == 0 ? c.Capacity : st.Capacity)) err = 0x1801;
                else
                {
                    Move(d, from, to, qty);
                    r.WriteByte(1);
                    r.WriteByte(from);
                    r.WriteByte(to);
                    r.WriteUShort(qty);
                }
            }
            else if (type == 2 || type == 3)
            {
                byte from = p.ReadByte(), to = p.ReadByte();
                var src = type == 2 ? c.Items : st.Items;
                var dst = type == 2 ? st.Items : c.Items;
                byte cap = type == 2 ? st.Capacity : c.Capacity;
                if (!_storageOpen.Contains(s) || Npc(s, p.ReadUInt(), true) == null) err = 0x1C01;
                else if (!src.TryGetValue(from, out it) || (type == 2 && from < 13)) err = 0x1801;
                else if (dst.ContainsKey(to) || to >= cap || (type == 3 && to < 13)) err = 0x1807;
                else if (type == 2 && c.Gold < StorageFee) err = 0x180F;
                else
                {
                    if (type == 2) c.Gold -= StorageFee;
                    src.Remove(from);
                    dst[to] = it;
                    r.WriteByte(1);
                    r.WriteByte(from);
                    r.WriteByte(to);
                }
            }
            else if (type == 7)
            {
                byte slot = p.ReadByte();
                if (slot < 13 || !c.Items.Remove(slot)) err = 0x1801;
                else
                {
                    r.WriteByte(1);
                    r.WriteByte(slot);
                }
            }
            else if (type == 8)
            {
                byte tab = p.ReadByte(), slot = p.ReadByte();
                ushort qty = p.ReadUShort();
                StandInEntity npc = Npc(s, p.ReadUInt(), true);
                StandInShopItem good = npc == null ? null : ShopGoods.Find(g => g.NpcRefObjId == npc.RefObjId && g.Tab == tab && g.Slot == slot);
                byte free = FreeBagSlot(c);
                if (good == null || qty == 0 || qty > Math.Max(1, Db.Items[good.RefObjId].MaxStack)) err = 0x1801;
                else if ((ulong)good.Price * qty > c.Gold) err = 0x180F;
                else if (free == 255) err = 0x1807;
                else
                {
                    c.Gold -= (ulong)good.Price * qty;
                    c.Items[free] = new StandInItem { RefObjId = good.RefObjId, Quantity = qty, Durability = Db.Items[good.RefObjId].MaxDurability };
                    r.WriteByte(1);
                    r.WriteByte(tab);
                    r.WriteByte(slot);
                    r.WriteByte(1);
                    r.WriteByte(free);
                    r.WriteUShort(qty);
                }
            }
            else if (type == 9)
            {
                byte slot = p.ReadByte();
                ushort qty = p.ReadUShort();
                if (Npc(s, p.ReadUInt(), true) == null) err = 0x1C01;
                else if (slot < 13 || !c.Items.TryGetValue(slot, out it)) err = 0x1801;
                else
                {
                    qty = Sell(c, it, qty);
                    if (it.Quantity == 0) c.Items.Remove(slot);
                    r.WriteByte(1);
                    r.WriteByte(slot);
                    r.WriteUShort(qty);
                }
            }
            else if (type == 12)
            {
                ulong amount = p.ReadULong();
                if (!_storageOpen.Contains(s)) err = 0x1C01;
                else if (amount > c.Gold) err = 0x180F;
                else
                {
                    c.Gold -= amount;
                    st.Gold += amount;
                    r.WriteByte(1);
                    r.WriteULong(amount);
                }
            }
            else err = 0x1801;
            if (err != 0)
            {
                r.WriteByte(2);
                r.WriteUShort(err);
            }
            Send(s, r);
            if (err == 0 && type != 0 && type != 1 && type != 3) Send(s, GoldUpdate(c));
        }

        /// <summary>Sells qty of the stack (0 or more than it holds: all of it) for half the shop price, at least 1; returns the quantity sold.</summary>
        private ushort Sell(StandInCharacter c, StandInItem it, ushort qty)
        {
            if (qty == 0 || qty > it.Quantity) qty = it.Quantity;
            StandInShopItem good = ShopGoods.Find(g => g.RefObjId == it.RefObjId);
            c.Gold += Math.Max(1UL, (good != null ? good.Price : 2UL) / 2) * qty;
            it.Quantity -= qty;
            return qty;
        }

        private static byte FreeBagSlot(StandInCharacter c)
        {
            for (byte i = 13; i < c.Capacity; i++)
                if (!c.Items.ContainsKey(i)) return i;
            return 255;
        }

        /// <summary>Onto the same item the stack grows as far as Db allows, into an empty slot it moves (or splits off qty), else the two swap.</summary>
        private void Move(Dictionary<byte, StandInItem> d, byte from, byte to, ushort qty)
        {
            StandInItem a = d[from], b;
            d.TryGetValue(to, out b);
            int move = qty > 0 ? Math.Min(qty, (int)a.Quantity) : a.Quantity;
            int max = Db.Items[a.RefObjId].MaxStack;
            if (b != null && b.RefObjId == a.RefObjId && max > 1)
            {
                move = Math.Min(move, max - b.Quantity);
                b.Quantity += (ushort)move;
                a.Quantity -= (ushort)move;
                if (a.Quantity == 0) d.Remove(from);
            }
            else if (b == null && move < a.Quantity)
            {
                a.Quantity -= (ushort)move;
                d[to] = new StandInItem { RefObjId = a.RefObjId, Quantity = (ushort)move };
            }
            else
            {
                d.Remove(from);
                if (b != null) d[from] = b;
                d[to] = a;
            }
        }

        /// <summary>0x70A2: one level more for (level + 1) × 10 skill points, while the masteries' total stays within MasteryCap.</summary>
        private void RaiseMastery(Session s, uint id)
        {
            StandInCharacter c = s.Character;
            byte level;
            c.Masteries.TryGetValue(id, out level);
            uint cost = (uint)(level + 1) * 10;
            ushort err = c.Masteries.Values.Sum(v => (int)v) + 1 > MasteryCap ? (ushort)0x3805 : level >= c.Level ? (ushort)0x3802
                : cost > c.SkillPoints ? (ushort)0x3801 : (ushort)0;
            var r = Result16(0xB0A2, err);
            if (err == 0)
            {
                c.Masteries[id] = ++level;
                c.SkillPoints -= cost;
                r.WriteUInt(id);
                r.WriteByte(level);
            }
            Send(s, r);
            if (err == 0) Send(s, SkillPointUpdate(c));
        }

        /// <summary>0x70A1: a skill of Db whose mastery level and skill points suffice; it replaces the lower levels of its group.</summary>
        private void LearnSkill(Session s, uint id)
        {
            StandInCharacter c = s.Character;
            SkillEntry sk;
            byte mastery = 0;
            bool known = Db.Skills.TryGetValue(id, out sk) && !c.Skills.Contains(id);
            if (known) c.Masteries.TryGetValue((uint)sk.MasteryId, out mastery);
            ushort err = !known ? (ushort)0x3803 : mastery < sk.ReqMasteryLvl ? (ushort)0x3802
                : sk.ReqLearnSp > c.SkillPoints ? (ushort)0x3801 : (ushort)0;
            var r = Result16(0xB0A1, err);
            if (err == 0)
            {
                c.Skills.RemoveAll(o => Db.Skills.TryGetValue(o, out var os) && os.Level < sk.Level && os.Group == sk.Group);
                c.Skills.Add(id);
                c.SkillPoints -= (uint)sk.ReqLearnSp;
                r.WriteUInt(id);
            }
            Send(s, r);
            if (err == 0) Send(s, SkillPointUpdate(c));
        }

        private static SilkroadPacket SkillPointUpdate(StandInCharacter c)
        {
            var r = new SilkroadPacket(0x304E);
            r.WriteByte(2);
            r.WriteUInt(c.SkillPoints);
            return r;
        }

        // ── Parti ────────────────────────────────────────────────────

        private Party PartyOf(Session s)
        {
            return _parties.Find(x => x.Members.Contains(s));
        }

        private Session InGameByUid(uint uid)
        {
            return _sessions.Find(x => x.InGame && x.Character.UniqueId == uid);
        }

        /// <summary>
        /// 0x7060 (uid, party type) forms a party, 0x7062 (uid) invites into the inviter's one (its
        /// leader, or anyone with type bit 4; up to 8 members with type bit 1, else 4). The invited
        /// gets 0x3080 (inviter uid, type) and answers 0x3080 (1 yes); the inviter then gets the reply.
        /// </summary>
        private void Invite(Session s, SilkroadPacket p)
        {
            Session target = InGameByUid(p.ReadUInt());
            Party party = PartyOf(s);
            byte type = p.Opcode == 0x7060 ? p.ReadByte() : party != null ? party.Type : (byte)0;
            bool canInvite = p.Opcode == 0x7060 ? party == null
                : party != null && (party.Leader == s || (party.Type & 4) != 0) && party.Members.Count < ((party.Type & 1) != 0 ? 8 : 4);
            if (target == null || target == s || PartyOf(target) != null || !canInvite)
            {
                Send(s, Result16((ushort)(p.Opcode + 0x4000), 0x2C01));
                return;
            }
            _invites[target] = Tuple.Create(s, p.Opcode, type);
            var r = new SilkroadPacket(0x3080);
            r.WriteUInt(s.Character.UniqueId);
            r.WriteByte(type);
            Send(target, r);
        }

        /// <summary>A yes forms the party (both get the member list) or joins it (the new one gets the list, the others the new member).</summary>
        private void AnswerInvite(Session s, bool yes)
        {
            Tuple<Session, ushort, byte> inv;
            if (!_invites.TryGetValue(s, out inv)) return;
            _invites.Remove(s);
            Session inviter = inv.Item1;
            Party party = PartyOf(inviter);
            bool form = party == null && inv.Item2 == 0x7060;
            yes = yes && (form || party != null) && PartyOf(s) == null;
            Send(inviter, Result16((ushort)(inv.Item2 + 0x4000), (ushort)(yes ? 0 : 0x2C06)));
            if (!yes) return;
            if (form)
            {
                party = new Party { Leader = inviter, Type = inv.Item3 };
                party.Members.Add(inviter);
                _parties.Add(party);
            }
            else
            {
                var joined = new SilkroadPacket(0x3864);
                joined.WriteByte(2);
                WriteMember(joined, s);
                foreach (var m in party.Members) Send(m, joined);
            }
            party.Members.Add(s);
            var data = new SilkroadPacket(0x3065);
            data.WriteUInt(party.Leader.Character.UniqueId);
            data.WriteByte(party.Type);
            data.WriteByte((byte)party.Members.Count);
            foreach (var m in party.Members) WriteMember(data, m);
            foreach (var m in party.Members)
                if (m == s || form) Send(m, data);
        }

        /// <summary>The one leaving is told its party ended; the rest see it leave, a new leader, or with one left the end.</summary>
        private void Leave(Session s)
        {
            Party party = PartyOf(s);
            if (party == null) return;
            party.Members.Remove(s);
            var end = new SilkroadPacket(0x3864);
            end.WriteByte(1);
            Send(s, end);
            if (party.Members.Count < 2)
            {
                foreach (var m in party.Members) Send(m, end);
                _parties.Remove(party);
                return;
            }
            var left = new SilkroadPacket(0x3864);
            left.WriteByte(3);
            left.WriteUInt(s.Character.UniqueId);
            foreach (var m in party.Members) Send(m, left);
            if (party.Leader != s) return;
            party.Leader = party.Members[0];
            var lead = new SilkroadPacket(0x3864);
            lead.WriteByte(9);
            lead.WriteUInt(party.Leader.Character.UniqueId);
            foreach (var m in party.Members) Send(m, lead);
        }

        private static void WriteMember(SilkroadPacket r, Session s)
        {
            StandInCharacter c = s.Character;
            r.WriteUInt(c.UniqueId);
            r.WriteAscii(c.Name);
            r.WriteUInt(c.RefObjId);
            r.WriteByte(c.Level);
            r.WriteByte((byte)(c.MaxHp > 0 ? c.Hp * 10 / c.MaxHp : 0));
            r.WriteByte((byte)(c.MaxMp > 0 ? c.Mp * 10 / c.MaxMp : 0));
            WritePos(r, c.X, c.Y);
        }

        // ── Sohbet ───────────────────────────────────────────────────

        /// <summary>
        /// 0x7025 (type, seq, receiver for private, text): private (2) goes to the named character,
        /// party (4) to the other members, each as 0x3026 (type, sender name, text).
        /// The sender gets 0xB025: result, ushort error when refused, type, seq.
        /// </summary>
        private void Chat(Session s, SilkroadPacket p)
        {
            StandInCharacter c = s.Character;
            byte type = p.ReadByte(), seq = p.ReadByte();
            string to = type == 2 ? p.ReadAscii() : null;
            string text = p.ReadAscii();
            List<Session> targets;
            if (type == 2) targets = _sessions.Where(x => x.InGame && string.Equals(x.Character.Name, to, StringComparison.OrdinalIgnoreCase)).ToList();
            else if (type == 4 && PartyOf(s) != null) targets = PartyOf(s).Members.Where(m => m != s).ToList();
            else targets = new List<Session>();
            bool refused = targets.Count == 0;
            var r = Result16(0xB025, (ushort)(refused ? 3 : 0));
            r.WriteByte(type);
            r.WriteByte(seq);
            Send(s, r);
            if (refused) return;
            var m = new SilkroadPacket(0x3026);
            m.WriteByte(type);
            m.WriteAscii(c.Name);
            m.WriteAscii(text);
            foreach (var x in targets) Send(x, m);
        }
    }
}
