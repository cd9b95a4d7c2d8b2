/*
 * Stands in for the game server's world around the characters: the monsters, NPCs and items on
 * the ground, sent to each character within ViewRange as spawns and despawns (one record alone,
 * several as a group). A character moves (0x7021), casts its learned skills on monsters or on
 * itself (0x7074), picks up items (0x7074 pickup), uses HP/MP potions, the return scroll and the
 * resurrection scroll (0x704C) and after death is reborn in town (0x3053). A monster that is hit
 * loses SkillDamage, strikes back every MobHitMs for MobDamage, and when it dies gives experience
 * and a skill point, leaves the MobDrops items owned by its killer and comes back RespawnMs later.
 * Item kinds, use codes, stack sizes, monster HP and levels come from Db. The packet formats are
 * the ones the bot's dispatch reads (BotEngine.Dispatch.cs).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TorleTia.Core;

namespace Stubs
{
    public sealed class StandInItem
    {
        public uint RefObjId;
        public ushort Quantity = 1;
        public byte Plus;
        public uint Durability = 100;
    }

    /// <summary>A monster, NPC or item on the ground (an item: owner's Jid, 0 for none, and the gold amount).</summary>
    public sealed class StandInEntity
    {
        public uint UniqueId, RefObjId;
        public float X, Y;
        public uint Hp, MaxHp, OwnerJid, Gold;
        internal float HomeX, HomeY;
        internal bool Dead;
        internal GameServer.Session Aggro;
        internal DateTime NextHit;
    }

    public sealed partial class GameServer
    {
        public GameDatabase Db;
        /// <summary>Where rebirth and the return scroll bring a character.</summary>
        public float TownX, TownY;
        public float ViewRange = 100;
        public uint SkillDamage = 100, MobDamage = 10;
        public int MobHitMs = 1500, RespawnMs = 5000;
        /// <summary>Item ref ids each killed monster leaves; a gold item is 10 gold per monster level.</summary>
        public readonly List<uint> MobDrops = new List<uint>();

        private readonly object _world = new object();
        private readonly List<Session> _sessions = new List<Session>();
        private readonly List<StandInEntity> _entities = new List<StandInEntity>();
        private readonly List<KeyValuePair<DateTime, Action>> _timers = new List<KeyValuePair<DateTime, Action>>();
        private uint _lastUid = 1000;
        private volatile bool _stopped;

        /// <summary>Adds a monster or NPC of Db at a world position; a monster comes back there after its death.</summary>
        public StandInEntity AddEntity(uint refObjId, float x, float y)
        {
            lock (_world)
            {
                MobEntry m = null;
                uint hp = Db != null && Db.Mobs.TryGetValue(refObjId, out m) ? Math.Max(1u, m.MaxHp) : 1;
                var e = new StandInEntity { UniqueId = NextUid(), RefObjId = refObjId, X = x, Y = y, HomeX = x, HomeY = y, Hp = hp, MaxHp = hp };
                _entities.Add(e);
                UpdateViews();
                return e;
            }
        }

        private uint NextUid()
        {
            return ++_lastUid;
        }

        /// <summary>Runs the action on the world thread (holding the world lock) after the delay.</summary>
        private void After(int ms, Action a)
        {
            _timers.Add(new KeyValuePair<DateTime, Action>(DateTime.Now.AddMilliseconds(ms), a));
        }

        private void WorldLoop()
        {
            while (!_stopped)
            {
                Thread.Sleep(100);
                lock (_world)
                {
                    DateTime now = DateTime.Now;
                    foreach (var t in _timers.Where(t => t.Key <= now).ToList())
                    {
                        _timers.Remove(t);
                        t.Value();
                    }
                    foreach (var e in _entities.Where(e => e.Aggro != null && !e.Dead && now >= e.NextHit).ToList())
                    {
                        Session s = e.Aggro;
                        StandInCharacter c = s.Character;
                        if (!_sessions.Contains(s) || !s.InGame || c.Hp == 0)
                        {
                            e.Aggro = null;
                            continue;
                        }
                        e.NextHit = now.AddMilliseconds(MobHitMs);
                        if (HitCos(s, e)) continue;
                        Send(s, Action(0, e.UniqueId, NextUid(), c.UniqueId, 0));
                        c.Hp = c.Hp > MobDamage ? c.Hp - MobDamage : 0;
                        Send(s, Hp(c.UniqueId, c.Hp, c.Mp));
                        if (c.Hp > 0) MaybeBadStatus(s);
                        if (c.Hp == 0) StopFighting(s);
                    }
                    CharactersTick();
                }
            }
        }

        private void StopFighting(Session s)
        {
            foreach (var e in _entities)
                if (e.Aggro == s) e.Aggro = null;
        }

        /// <summary>Agent packets of a chosen character, under the world lock.</summary>
        private void InGame(Session s, SilkroadPacket p)
        {
            StandInCharacter c = s.Character;
            if (CosPacket(s, p)) return;
            bool handled = true;
            if (p.Opcode == 0x3012)
            {
                s.InGame = true;
                UpdateView(s);
            }
            else if (p.Opcode == 0x7021 && c.Hp > 0 && p.ReadByte() == 1)
            {
                ushort region = p.ReadUShort();
                short x = p.ReadShort();
                p.ReadShort();
                MoveTo(s, BotEngine.ToWorldX(region, x), BotEngine.ToWorldY(region, p.ReadShort()));
            }
            else if (p.Opcode == 0x7074) Command(s, p);
            else if (p.Opcode == 0x704C) UseItem(s, p);
            else if (p.Opcode == 0x70A7 || p.Opcode == 0x7150 || p.Opcode == 0x7157) Alchemy(s, p);
            else if (p.Opcode == 0x3053 && c.Hp == 0)
            {
                c.Hp = c.MaxHp;
                c.Mp = c.MaxMp;
                Teleport(s, TownX, TownY);
            }
            else handled = false;
            if (!handled) HandleTownAgentPacket(s, p, ref handled);
        }

        /// <summary>An agent packet of a chosen character that the world does not take; runs under the world lock.</summary>
        partial void HandleTownAgentPacket(Session s, SilkroadPacket p, ref bool handled);

        private void MoveTo(Session s, float x, float y)
        {
            StandInCharacter c = s.Character;
            c.X = x;
            c.Y = y;
            var r = new SilkroadPacket(0xB021);
            r.WriteUInt(c.UniqueId);
            WritePos(r, x, y);
            Send(s, r);
            UpdateView(s);
            ShowMove(s, r);
        }

        /// <summary>0x7074: 1 then 4 (skill, target flag, target) or 2 (pickup); 2 cancels.</summary>
        private void Command(Session s, SilkroadPacket p)
        {
            StandInCharacter c = s.Character;
            if (p.ReadByte() != 1)
            {
                Send(s, Reply(0));
                return;
            }
            byte type = p.ReadByte();
            if (type == 2)
            {
                p.ReadByte();
                Pick(s, p.ReadUInt());
                return;
            }
            uint skill = type == 4 ? p.ReadUInt() : 0;
            uint target = type == 4 && p.ReadByte() == 1 ? p.ReadUInt() : 0;
            StandInEntity mob = _entities.Find(e => e.UniqueId == target && !e.Dead && IsMonster(e));
            ushort err = c.Hp == 0 ? (ushort)3 : !c.Skills.Contains(skill) ? (ushort)1 : target != 0 && mob == null ? (ushort)2 : (ushort)0;
            Send(s, Reply(err));
            if (err != 0) return;
            SkillEntry se = null;
            if (Db != null) Db.Skills.TryGetValue(skill, out se);
            uint action = NextUid();
            Send(s, Action(skill, c.UniqueId, action, mob != null ? mob.UniqueId : c.UniqueId, (byte)(mob != null && se != null && se.IsKnockdown ? 1 : 0)));
            After(Math.Max(100, se != null ? se.CastTimeMs : 0), () => Send(s, U32(0xB071, action)));
            if (mob == null)
            {
                if (se == null || se.DurationMs <= 0) return;
                uint token = NextUid();
                var b = new SilkroadPacket(0xB0BD);
                b.WriteUInt(c.UniqueId);
                b.WriteUInt(skill);
                b.WriteUInt(token);
                Send(s, b);
                After(se.DurationMs, () => Send(s, U32(0xB072, token)));
                return;
            }
            mob.Hp = mob.Hp > SkillDamage ? mob.Hp - SkillDamage : 0;
            FillBerserk(s);
            if (mob.Aggro == null)
            {
                mob.Aggro = s;
                mob.NextHit = DateTime.Now.AddMilliseconds(500);
            }
            Send(s, Hp(mob.UniqueId, mob.Hp, null));
            if (mob.Hp == 0) Kill(s, mob);
        }

        private void Kill(Session s, StandInEntity mob)
        {
            StandInCharacter c = s.Character;
            mob.Dead = true;
            mob.Aggro = null;
            CountQuestKill(s, mob.RefObjId);
            MobEntry m = null;
            if (Db != null) Db.Mobs.TryGetValue(mob.RefObjId, out m);
            int level = m != null ? Math.Max(1, m.Level) : 1;
            var x = new SilkroadPacket(0x3056);
            x.WriteUInt(mob.UniqueId);
            x.WriteULong((ulong)level * 20);
            Send(s, x);
            c.Exp += (ulong)level * 20;
            ulong max = Db != null ? Db.GetMaxExpForLevel(c.Level) : ulong.MaxValue;
            if (c.Exp >= max)
            {
                c.Exp -= max;
                c.Level++;
                c.StatPoints += 3;
                c.MaxHp += 50;
                c.MaxMp += 50;
                c.Hp = c.MaxHp;
                c.Mp = c.MaxMp;
                Send(s, U32(0x3054, c.UniqueId));
                Send(s, Stats(c));
            }
            c.SkillPoints++;
            var sp = new SilkroadPacket(0x304E);
            sp.WriteByte(2);
            sp.WriteUInt(c.SkillPoints);
            Send(s, sp);
            foreach (uint id in MobDrops)
            {
                ItemEntry it = null;
                bool gold = Db != null && Db.Items.TryGetValue(id, out it) && it.Kind == ItemKind.Gold;
                _entities.Add(new StandInEntity { UniqueId = NextUid(), RefObjId = id, X = mob.X + 1, Y = mob.Y + 1, OwnerJid = c.Jid, Gold = gold ? (uint)(10 * level) : 0 });
            }
            UpdateViews();
            After(1000, () =>
            {
                _entities.Remove(mob);
                UpdateViews();
                After(RespawnMs, () => AddEntity(mob.RefObjId, mob.HomeX, mob.HomeY));
            });
        }

        /// <summary>The character walks to the item and takes it: gold to its purse, an item onto a stack or a free bag slot.</summary>
        private void Pick(Session s, uint uid)
        {
            StandInCharacter c = s.Character;
            StandInEntity d = _entities.Find(e => e.UniqueId == uid && IsItem(e));
            Send(s, Reply((ushort)(d == null || c.Hp == 0 ? 2 : 0)));
            if (d == null || c.Hp == 0) return;
            MoveTo(s, d.X, d.Y);
            var r = new SilkroadPacket(0xB034);
            r.WriteByte(6);
            if (d.Gold > 0)
            {
                c.Gold += d.Gold;
                r.WriteByte(1);
                r.WriteByte(0xFE);
                r.WriteUInt(d.Gold);
            }
            else
            {
                ItemEntry it = Db.Items[d.RefObjId];
                byte slot = 255;
                foreach (var kv in c.Items)
                    if (kv.Key >= 13 && kv.Value.RefObjId == d.RefObjId && kv.Value.Quantity < it.MaxStack) slot = kv.Key;
                for (byte i = 13; i < c.Capacity && slot == 255; i++)
                    if (!c.Items.ContainsKey(i)) slot = i;
                if (slot == 255)
                {
                    r.WriteByte(2);
                    r.WriteUShort(0x1807);
                    Send(s, r);
                    return;
                }
                StandInItem have;
                if (c.Items.TryGetValue(slot, out have)) have.Quantity++;
                else c.Items[slot] = have = new StandInItem { RefObjId = d.RefObjId };
                r.WriteByte(1);
                WriteItem(r, slot, have);
            }
            Send(s, r);
            _entities.Remove(d);
            UpdateViews();
        }

        /// <summary>0xB04C: 1, byte slot, ushort quantity left; or a refusal: 2, ushort 1, byte slot.</summary>
        private static SilkroadPacket UseReply(bool ok, byte slot, ushort left)
        {
            var r = new SilkroadPacket(0xB04C);
            r.WriteByte((byte)(ok ? 1 : 2));
            if (!ok) r.WriteUShort(1);
            r.WriteByte(slot);
            if (ok) r.WriteUShort(left);
            return r;
        }

        /// <summary>0x704C: bag slot and the item's use code; HP/MP potions heal half, the return scroll teleports to town after 1 s.</summary>
        private void UseItem(Session s, SilkroadPacket p)
        {
            StandInCharacter c = s.Character;
            byte slot = p.ReadByte();
            ushort code = p.ReadUShort();
            StandInItem item;
            ItemEntry it = null;
            ItemKind kind = c.Items.TryGetValue(slot, out item) && Db != null && Db.Items.TryGetValue(item.RefObjId, out it) && it.UseTypeCode == code
                ? it.Kind : ItemKind.Other;
            bool ok = kind == ItemKind.ResScroll ? c.Hp == 0
                : c.Hp > 0 && (kind == ItemKind.HpPot || kind == ItemKind.MpPot || kind == ItemKind.ReturnScroll || IsStatusItem(kind));
            if (!ok)
            {
                Send(s, UseReply(false, slot, 0));
                return;
            }
            item.Quantity--;
            if (item.Quantity == 0) c.Items.Remove(slot);
            Send(s, UseReply(true, slot, item.Quantity));
            if (UseStatusItem(s, kind)) return;
            if (kind == ItemKind.ReturnScroll)
            {
                After(1000, () => { if (c.Hp > 0 && s.Character == c) Teleport(s, TownX, TownY); });
                return;
            }
            if (kind == ItemKind.HpPot) c.Hp = Math.Min(c.MaxHp, c.Hp + c.MaxHp / 2);
            else if (kind == ItemKind.MpPot) c.Mp = Math.Min(c.MaxMp, c.Mp + c.MaxMp / 2);
            else c.Hp = c.MaxHp / 2;
            Send(s, Hp(c.UniqueId, c.Hp, c.Mp));
        }

        /// <summary>Teleport notice, then the character data at the new place; the view is sent again on the client's ready.</summary>
        private void Teleport(Session s, float x, float y)
        {
            s.Character.X = x;
            s.Character.Y = y;
            s.InGame = false;
            s.Seen.Clear();
            StopFighting(s);
            Send(s, new SilkroadPacket(0x34B5));
            Send(s, new SilkroadPacket(0x34A5));
            Send(s, CharacterData(s.Character));
            Send(s, new SilkroadPacket(0x34A6));
        }

        private void UpdateViews()
        {
            foreach (var s in _sessions)
                if (s.InGame) UpdateView(s);
        }

        /// <summary>Spawns what came within ViewRange of the character and despawns what left it or is gone.</summary>
        private void UpdateView(Session s)
        {
            StandInCharacter c = s.Character;
            var inView = _entities.Concat(Players(s)).Where(e => Math.Sqrt((e.X - c.X) * (e.X - c.X) + (e.Y - c.Y) * (e.Y - c.Y)) <= ViewRange).ToList();
            var add = inView.Where(e => !s.Seen.Contains(e.UniqueId)).ToList();
            var gone = s.Seen.Where(u => !inView.Any(e => e.UniqueId == u)).ToList();
            foreach (var e in add) s.Seen.Add(e.UniqueId);
            foreach (uint u in gone) s.Seen.Remove(u);
            if (add.Count == 1)
            {
                var r = new SilkroadPacket(0x3015);
                WriteSpawn(r, add[0]);
                Send(s, r);
            }
            else if (add.Count > 1) Group(s, 1, add.Count, r => add.ForEach(e => WriteSpawn(r, e)));
            if (gone.Count == 1) Send(s, U32(0x3016, gone[0]));
            else if (gone.Count > 1) Group(s, 2, gone.Count, r => gone.ForEach(r.WriteUInt));
        }

        private static void Group(Session s, byte type, int count, Action<SilkroadPacket> write)
        {
            var b = new SilkroadPacket(0x3017);
            b.WriteByte(type);
            b.WriteUShort((ushort)count);
            Send(s, b);
            var d = new SilkroadPacket(0x3019);
            write(d);
            Send(s, d);
            Send(s, new SilkroadPacket(0x3018));
        }

        private bool IsItem(StandInEntity e)
        {
            return Db != null && Db.Items.ContainsKey(e.RefObjId);
        }

        private bool IsMonster(StandInEntity e)
        {
            MobEntry m;
            return Db != null && Db.Mobs.TryGetValue(e.RefObjId, out m) && m.IsMonster;
        }

        private void WriteSpawn(SilkroadPacket r, StandInEntity e)
        {
            r.WriteUInt(e.RefObjId);
            r.WriteUInt(e.UniqueId);
            WritePos(r, e.X, e.Y);
            if (IsItem(e))
            {
                r.WriteByte((byte)(e.OwnerJid != 0 ? 1 : 0));
                if (e.OwnerJid != 0) r.WriteUInt(e.OwnerJid);
            }
            else if (IsMonster(e))
            {
                r.WriteByte(Db.Mobs[e.RefObjId].Rarity);
                r.WriteUInt(e.Hp);
                r.WriteUInt(e.MaxHp);
            }
            else WritePlayer(r, e);
        }

        private static void WritePos(SilkroadPacket r, float x, float y)
        {
            ushort region;
            short xo, zo;
            BotEngine.WorldToRegion(x, y, out region, out xo, out zo);
            r.WriteUShort(region);
            r.WriteShort(xo);
            r.WriteShort(0);
            r.WriteShort(zo);
        }

        /// <summary>One item record in the layout of BotEngine.ReadInventoryItem.</summary>
        private void WriteItem(SilkroadPacket r, byte slot, StandInItem it)
        {
            ItemEntry m = Db.Items[it.RefObjId];
            r.WriteByte(slot);
            r.WriteUInt(0);
            r.WriteUInt(it.RefObjId);
            if (m.Type2 == 1)
            {
                r.WriteByte(it.Plus);
                r.WriteULong(0);
                r.WriteUInt(it.Durability);
                r.WriteByte(0);
                r.WriteByte(0);
            }
            else if (m.Type2 == 2 && m.Type3 == 1) r.WriteByte(1);
            else if (m.Type2 == 3) r.WriteUShort(it.Quantity);
        }

        /// <summary>0x3013 in the layout the dispatch reads, the quests last (GameServer.Quests.cs).</summary>
        private SilkroadPacket CharacterData(StandInCharacter c)
        {
            var r = new SilkroadPacket(0x3013);
            r.WriteUInt((uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            r.WriteUInt(c.RefObjId);
            r.WriteByte(34);
            r.WriteByte(c.Level);
            r.WriteByte(c.Level);
            r.WriteULong(c.Exp);
            r.WriteUInt(c.SkillPoints);
            r.WriteUShort(c.StatPoints);
            r.WriteByte(BerserkGauge(c));
            r.WriteULong(c.Gold);
            foreach (uint v in new[] { c.Hp, c.Mp, c.MaxHp, c.MaxMp }) r.WriteUInt(v);
            r.WriteByte(c.Capacity);
            r.WriteByte((byte)c.Items.Count);
            foreach (var kv in c.Items) WriteItem(r, kv.Key, kv.Value);
            r.WriteByte((byte)c.Masteries.Count);
            foreach (var kv in c.Masteries)
            {
                r.WriteUInt(kv.Key);
                r.WriteByte(kv.Value);
            }
            r.WriteByte((byte)c.Skills.Count);
            foreach (uint id in c.Skills)
            {
                r.WriteUInt(id);
                r.WriteByte(1);
            }
            r.WriteUInt(c.UniqueId);
            WritePos(r, c.X, c.Y);
            r.WriteAscii(c.Name);
            r.WriteUInt(c.Jid);
            r.WriteUShort(0);
            WriteQuests(r, c.Quests);
            return r;
        }

        /// <summary>0xB074: 1, or 2 and the error (1 skill not learned, 2 no such target, 3 dead).</summary>
        private static SilkroadPacket Reply(ushort err)
        {
            var r = new SilkroadPacket(0xB074);
            r.WriteByte((byte)(err == 0 ? 1 : 2));
            if (err != 0) r.WriteUShort(err);
            return r;
        }

        private static SilkroadPacket Action(uint skill, uint caster, uint action, uint target, byte effect)
        {
            var r = new SilkroadPacket(0xB070);
            foreach (uint v in new[] { skill, caster, action, target }) r.WriteUInt(v);
            r.WriteByte(effect);
            return r;
        }

        private static SilkroadPacket Hp(uint uid, uint hp, uint? mp)
        {
            var r = new SilkroadPacket(0x3057);
            r.WriteUInt(uid);
            r.WriteByte((byte)(mp.HasValue ? 3 : 1));
            r.WriteUInt(hp);
            if (mp.HasValue) r.WriteUInt(mp.Value);
            return r;
        }

        /// <summary>0x303D: maximum HP and MP, STR and INT.</summary>
        private static SilkroadPacket Stats(StandInCharacter c)
        {
            var r = new SilkroadPacket(0x303D);
            r.WriteUInt(c.MaxHp);
            r.WriteUInt(c.MaxMp);
            r.WriteUShort(c.Str);
            r.WriteUShort(c.Int);
            return r;
        }

        private static SilkroadPacket U32(ushort opcode, uint v)
        {
            var r = new SilkroadPacket(opcode);
            r.WriteUInt(v);
            return r;
        }
    }
}
