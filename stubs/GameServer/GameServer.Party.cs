/*
 * Stands in for the game server's side of the characters around each other, the party upkeep and
 * the party match, from its own state: each in-game character sees the other in-game characters
 * within ViewRange as player spawns and despawns and their movement; the leader kicks a member
 * (0x7063); a member whose connection ended leaves its party; the members are told each member's
 * HP/MP steps and position when they change; the party match keeps the entries characters register,
 * delete and list, and hands a join request to the entry's master, whose answer adds the one who
 * asked to the master's party. The formats are the ones the bot's dispatch reads
 * (BotEngine.Dispatch.cs, BotEngine.DispatchTown.cs); list and join request are laid out below.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorleTia.Core;

namespace Stubs
{
    public sealed partial class GameServer
    {
        private sealed class PartyMatch
        {
            public uint Id;
            public Session Master;
            public byte Purpose, MinLevel, MaxLevel;
            public string Title;
        }

        /// <summary>Each party member's HP step, MP step and position as last told to its party.</summary>
        private readonly Dictionary<Session, float[]> _shown = new Dictionary<Session, float[]>();
        private readonly List<PartyMatch> _matches = new List<PartyMatch>();
        /// <summary>One who asked to join to the entry, until the master answers.</summary>
        private readonly Dictionary<Session, PartyMatch> _joinRequests = new Dictionary<Session, PartyMatch>();

        /// <summary>The other in-game characters, as entities for the view.</summary>
        private IEnumerable<StandInEntity> Players(Session s)
        {
            return _sessions.Where(o => o != s && o.InGame)
                .Select(o => new StandInEntity { UniqueId = o.Character.UniqueId, RefObjId = o.Character.RefObjId, X = o.Character.X, Y = o.Character.Y });
        }

        /// <summary>The rest of a player's spawn record: ascii name, byte dead; nothing for an NPC.</summary>
        private void WritePlayer(SilkroadPacket r, StandInEntity e)
        {
            Session o = _sessions.Find(x => x.Character != null && x.Character.UniqueId == e.UniqueId);
            if (o == null) return;
            r.WriteAscii(o.Character.Name);
            r.WriteByte((byte)(o.Character.Hp == 0 ? 1 : 0));
        }

        /// <summary>The move (0xB021) goes to those who see the character; the others' views take it in or let it go.</summary>
        private void ShowMove(Session s, SilkroadPacket move)
        {
            foreach (var o in _sessions.Where(o => o != s && o.InGame))
            {
                if (o.Seen.Contains(s.Character.UniqueId)) Send(o, move);
                UpdateView(o);
            }
        }

        /// <summary>
        /// On the world thread: views follow characters that came in, teleported or went; members
        /// whose connection ended leave; each member's HP/MP steps (0x3864 6) and position (0x3864 7)
        /// go to its party when they changed.
        /// </summary>
        private void CharactersTick()
        {
            UpdateViews();
            foreach (var gone in _parties.SelectMany(x => x.Members).Where(m => !_sessions.Contains(m)).ToList()) Leave(gone);
            _matches.RemoveAll(m => !_sessions.Contains(m.Master));
            foreach (var k in _shown.Keys.Where(k => PartyOf(k) == null).ToList()) _shown.Remove(k);
            foreach (var party in _parties)
                foreach (var m in party.Members)
                {
                    StandInCharacter c = m.Character;
                    float[] now = { c.MaxHp > 0 ? c.Hp * 10 / c.MaxHp : 0, c.MaxMp > 0 ? c.Mp * 10 / c.MaxMp : 0, c.X, c.Y }, was;
                    _shown.TryGetValue(m, out was);
                    _shown[m] = now;
                    if (was == null || was[0] != now[0] || was[1] != now[1])
                    {
                        var u = new SilkroadPacket(0x3864);
                        u.WriteByte(6);
                        u.WriteUInt(c.UniqueId);
                        u.WriteByte((byte)now[0]);
                        u.WriteByte((byte)now[1]);
                        foreach (var x in party.Members) Send(x, u);
                    }
                    if (was == null || was[2] != now[2] || was[3] != now[3])
                    {
                        var u = new SilkroadPacket(0x3864);
                        u.WriteByte(7);
                        u.WriteUInt(c.UniqueId);
                        WritePos(u, c.X, c.Y);
                        foreach (var x in party.Members) Send(x, u);
                    }
                }
        }

        /// <summary>0x7063 (uint member id): the leader puts another member out; it and the rest are told as on a leave.</summary>
        private void Kick(Session s, uint memberId)
        {
            Party party = PartyOf(s);
            Session m = party == null || party.Leader != s ? null : party.Members.Find(x => x != s && x.Character.UniqueId == memberId);
            if (m != null) Leave(m);
        }

        /// <summary>
        /// Party match, one entry a master:
        ///   0x7069 register: uint, uint, byte purpose, byte, byte min level, byte max level, ascii
        ///     title; the master's entry is made or renewed; 0xB069: result, uint match id
        ///   0x706B delete: uint match id (the master's own); 0xB06B: result (0x2C01 no such entry)
        ///   0x706C list: nothing; 0xB06C: 1, byte count + count × (uint match id, ascii master name,
        ///     byte purpose, byte min level, byte max level, byte members, ascii title)
        ///   0x706D join: uint match id; the master gets 0x706D: uint match id, uint asker's jid,
        ///     uint asker's uid, uint refObjId, uint 0, byte 0, byte 3 (name and level follow),
        ///     ascii asker's name, uint 0, byte asker's level
        ///   0x706E the master's answer: uint match id, uint asker's jid, byte 1 yes / 2 no; a yes
        ///     adds the asker to the master's party (formed with the purpose as party type when the
        ///     master has none). The asker gets 0xB06D: result (0x2C01 no such entry or already in
        ///     a party, 0x2C06 refused) once it is settled.
        /// </summary>
        private void HandlePartyMatch(Session s, SilkroadPacket p)
        {
            StandInCharacter c = s.Character;
            PartyMatch m;
            if (p.Opcode == 0x7069)
            {
                p.ReadUInt();
                p.ReadUInt();
                m = _matches.Find(x => x.Master == s);
                if (m == null) _matches.Add(m = new PartyMatch { Id = NextUid(), Master = s });
                m.Purpose = p.ReadByte();
                p.ReadByte();
                m.MinLevel = p.ReadByte();
                m.MaxLevel = p.ReadByte();
                m.Title = p.ReadAscii();
                var r = Result16(0xB069, 0);
                r.WriteUInt(m.Id);
                Send(s, r);
            }
            else if (p.Opcode == 0x706B)
            {
                uint id = p.ReadUInt();
                bool own = _matches.RemoveAll(x => x.Id == id && x.Master == s) > 0;
                Send(s, Result16(0xB06B, (ushort)(own ? 0 : 0x2C01)));
            }
            else if (p.Opcode == 0x706C)
            {
                var r = new SilkroadPacket(0xB06C);
                r.WriteByte(1);
                r.WriteByte((byte)_matches.Count);
                foreach (var x in _matches)
                {
                    r.WriteUInt(x.Id);
                    r.WriteAscii(x.Master.Character.Name);
                    r.WriteByte(x.Purpose);
                    r.WriteByte(x.MinLevel);
                    r.WriteByte(x.MaxLevel);
                    r.WriteByte((byte)(PartyOf(x.Master) != null ? PartyOf(x.Master).Members.Count : 1));
                    r.WriteAscii(x.Title);
                }
                Send(s, r);
            }
            else if (p.Opcode == 0x706D)
            {
                uint id = p.ReadUInt();
                m = _matches.Find(x => x.Id == id && x.Master != s);
                if (m == null || PartyOf(s) != null)
                {
                    Send(s, Result16(0xB06D, 0x2C01));
                    return;
                }
                _joinRequests[s] = m;
                var r = new SilkroadPacket(0x706D);
                r.WriteUInt(m.Id);
                r.WriteUInt(c.Jid);
                r.WriteUInt(c.UniqueId);
                r.WriteUInt(c.RefObjId);
                r.WriteUInt(0);
                r.WriteByte(0);
                r.WriteByte(3);
                r.WriteAscii(c.Name);
                r.WriteUInt(0);
                r.WriteByte(c.Level);
                Send(m.Master, r);
            }
            else
            {
                uint id = p.ReadUInt(), jid = p.ReadUInt();
                bool yes = p.ReadByte() == 1;
                Session asker = _joinRequests.Keys.FirstOrDefault(x => x.Character.Jid == jid && _joinRequests[x].Id == id && _joinRequests[x].Master == s);
                if (asker == null) return;
                m = _joinRequests[asker];
                _joinRequests.Remove(asker);
                yes = yes && PartyOf(asker) == null;
                Send(asker, Result16(0xB06D, (ushort)(yes ? 0 : 0x2C06)));
                if (!yes) return;
                _invites[asker] = Tuple.Create(s, PartyOf(s) == null ? (ushort)0x7060 : (ushort)0x7062, m.Purpose);
                AnswerInvite(asker, true);
            }
        }
    }
}
