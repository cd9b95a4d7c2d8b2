/*
 * Applies the packets the game server sends to the engine: the lobby character list (with the
 * automatic selection), the character data, spawns and despawns of monsters, items on the ground,
 * NPCs, players and pets, movement, HP/MP and deaths, actions and skill casts, buffs, berserk,
 * experience, level, stats and gold, the pickup, item use and mount replies. A packet this part
 * does not read goes to OnTownServerPacket, and an item-move reply other than a pickup to
 * OnTownItemMoveReply; the town side implements both.
 * Values are little-endian. A position ("pos") is a ushort region, then x, height and z in tenths
 * of a metre inside the region: shorts, or ints in a dungeon region (0x8000 and up). Each packet
 * kind's layout is given where it is read. State.RunSpeed is taken as tenths of a metre per second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TorleTia.Core
{
    public sealed partial class BotEngine : IDisposable
    {
        /// <summary>Buff token to skill id, for the buff end notice; under StateLock.</summary>
        private readonly Dictionary<uint, uint> _buffTokens = new Dictionary<uint, uint>();
        private uint _horseMaxHp;

        /// <summary>A server packet this part does not read; set handled when it is taken.</summary>
        partial void OnTownServerPacket(SilkroadPacket p, ref bool handled);

        /// <summary>An item-move reply (0xB034) of a type other than 6; the type byte is already read.</summary>
        partial void OnTownItemMoveReply(byte type, SilkroadPacket p);

        private void HandleServerPacket(SilkroadPacket p)
        {
            bool handled = true;
            switch (p.Opcode)
            {
                case 0xB007: OnCharacterList(p); break;
                // Selection reply: 1, or 2 and a byte error.
                case 0xB001:
                    if (p.ReadByte() != 1)
                    {
                        _manualCharJoinSent = false;
                        AddLog("warn", "Karakter seçimi reddedildi (kod " + (p.Remaining > 0 ? p.ReadByte() : 0) + ").");
                    }
                    break;
                // Character data begin, its parts (0x3013) and end: a new world around the character.
                case 0x34A5:
                    _charDataStream.SetLength(0);
                    lock (StateLock)
                    {
                        State.Mobs.Clear();
                        State.Drops.Clear();
                        State.Npcs.Clear();
                        State.CurrentTargetId = 0;
                        _isMoving = false;
                    }
                    PartyPet.ClearWorldEntities();
                    break;
                case 0x3013: Append(_charDataStream, p); break;
                case 0x34A6: OnCharacterData(); break;
                // Spawn: one record. Despawn: uint uniqueId.
                case 0x3015: ReadSpawn(p); break;
                case 0x3016: Despawn(p.ReadUInt()); break;
                // Group begin: byte 1 (spawns) or 2 (despawns), ushort count; then data parts of
                // spawn records or uint uniqueIds (0x3019), then the end (0x3018).
                case 0x3017:
                    _groupSpawnType = p.ReadByte();
                    _groupSpawnCount = p.ReadUShort();
                    _groupSpawnStream.SetLength(0);
                    break;
                case 0x3019: Append(_groupSpawnStream, p); break;
                case 0x3018:
                    var g = new SilkroadPacket(0x3019, _groupSpawnStream.ToArray(), false, false);
                    _groupSpawnStream.SetLength(0);
                    for (int i = 0; i < _groupSpawnCount; i++)
                    {
                        if (_groupSpawnType == 1) ReadSpawn(g);
                        else Despawn(g.ReadUInt());
                    }
                    break;
                case 0xB021: OnMove(p); break;
                case 0x3057: OnHpMp(p); break;
                // Command reply (0x7074): 1, or 2 and ushort error.
                case 0xB074:
                    if (p.ReadByte() != 1)
                    {
                        ushort err = p.Remaining >= 2 ? p.ReadUShort() : (ushort)0;
                        lock (StateLock)
                        {
                            LastCombatError = err;
                            // A refused Devil's Spirit cast is not retried for a while.
                            if (_lastSentSkillId != 0 && _lastSentSkillId == ResolveDevilSkillLocked())
                                _devilSkillBackoffUntil = DateTime.Now.AddSeconds(30);
                            _pendingSkillCastId = 0;
                            _castingUntil = DateTime.MinValue;
                        }
                    }
                    break;
                case 0xB070: OnAction(p); break;
                // Action end: uint actionId.
                case 0xB071:
                    uint ended = p.ReadUInt();
                    lock (StateLock) if (ended == _activeCastActionId) _activeCastActionId = 0;
                    break;
                // Buff begin: uint targetUid, uint skillId, uint token. Buff end: uint token.
                case 0xB0BD:
                    uint buffTarget = p.ReadUInt(), buffSkill = p.ReadUInt(), token = p.ReadUInt();
                    if (buffTarget == State.UniqueId)
                        lock (StateLock)
                        {
                            State.ActiveBuffs[buffSkill] = DateTime.Now;
                            _buffTokens[token] = buffSkill;
                            _pendingBuffCastAt.Remove(buffSkill);
                        }
                    break;
                case 0xB072:
                    uint endToken = p.ReadUInt();
                    lock (StateLock)
                    {
                        if (_buffTokens.TryGetValue(endToken, out uint endSkill)) State.ActiveBuffs.Remove(endSkill);
                        _buffTokens.Remove(endToken);
                    }
                    break;
                // Body mode: uint uniqueId, byte mode (1 berserk).
                case 0x30BF:
                    uint bodyUid = p.ReadUInt();
                    byte mode = p.ReadByte();
                    if (bodyUid != State.UniqueId) break;
                    bool zerkStarted;
                    lock (StateLock)
                    {
                        zerkStarted = mode == 1 && !State.IsBerserkActive;
                        State.BodyMode = mode;
                        State.IsBerserkActive = mode == 1;
                    }
                    if (zerkStarted) AddLog("gold", "⚡ Berserk aktif" + (string.IsNullOrEmpty(_pendingBerserkReason) ? "." : " (" + _pendingBerserkReason + ")."));
                    break;
                // Berserk reply (0x70A7): 1, or 2 and ushort error.
                case 0xB0A7:
                    if (p.ReadByte() != 1)
                    {
                        _berserkRetryAfter = DateTime.Now.AddSeconds(5);
                        AddLog("info", "⚡ Berserk reddedildi (0x" + (p.Remaining >= 2 ? p.ReadUShort() : 0).ToString("X4") + ").");
                    }
                    break;
                // Mount reply (0x70CB): 1, byte mounted, uint horse uid; or 2 and ushort error.
                case 0xB0CB:
                    if (p.ReadByte() != 1) break;
                    bool mounted = p.ReadByte() == 1;
                    Horse.OnMountChanged(p.ReadUInt(), mounted);
                    break;
                case 0x304E: OnCharacterUpdate(p); break;
                // Experience: uint sourceUid, ulong exp.
                case 0x3056:
                    p.ReadUInt();
                    ulong exp = p.ReadULong();
                    lock (StateLock)
                    {
                        State.Exp += exp;
                        State.SessionExp += exp;
                    }
                    _lastExpGainedAt = DateTime.Now;
                    break;
                // Level up: uint uniqueId of the one who levelled; the tick loop applies ours after 350 ms.
                case 0x3054:
                    if (p.Length >= 4 && State.InGame && p.ReadUInt() == State.UniqueId)
                        lock (StateLock) _pending3054LevelUpAt = DateTime.Now;
                    break;
                // Stats: uint maxHp, uint maxMp, ushort strength, ushort intellect.
                case 0x303D:
                    lock (StateLock)
                    {
                        State.MaxHp = p.ReadUInt();
                        State.MaxMp = p.ReadUInt();
                        State.Strength = p.ReadUShort();
                        State.Intellect = p.ReadUShort();
                    }
                    break;
                case 0xB034: OnItemMove(p); break;
                case 0xB04C: OnItemUse(p); break;
                case 0x3040: ParseInventoryItemChange(p); break;
                default: handled = false; break;
            }
            if (!handled) OnTownServerPacket(p, ref handled);
        }

        private static void Append(System.IO.MemoryStream to, SilkroadPacket p)
        {
            byte[] b = p.GetBytes();
            to.Write(b, 0, b.Length);
        }

        private static void ReadPos(SilkroadPacket p, out ushort region, out float x, out float y)
        {
            region = p.ReadUShort();
            bool dungeon = region >= 0x8000;
            float lx = dungeon ? (int)p.ReadUInt() : p.ReadShort();
            if (dungeon) p.ReadUInt(); else p.ReadShort();
            float lz = dungeon ? (int)p.ReadUInt() : p.ReadShort();
            x = ToWorldX(region, lx);
            y = ToWorldY(region, lz);
        }

        private static int Pct(long cur, uint max)
        {
            return max > 0 ? (int)(cur * 100 / max) : 0;
        }

        /// <summary>
        /// Character list (ParseCharacterListPacket). In a clientless session, or with auto-login,
        /// the character named in AutoSelectCharName (blank: the first) is selected unless one was
        /// already picked by hand.
        /// </summary>
        private void OnCharacterList(SilkroadPacket p)
        {
            var names = ParseCharacterListPacket(p);
            if (names.Count == 0 || _manualCharJoinSent || State.InGame || !(Proxy.IsClientlessMode || Config.AutoLoginEnabled)) return;
            string want = (Config.AutoSelectCharName ?? "").Trim();
            string pick = want.Length == 0 ? names[0] : names.FirstOrDefault(n => string.Equals(n, want, StringComparison.OrdinalIgnoreCase));
            if (pick != null) SelectLobbyCharacter(pick);
            else AddLog("warn", "Otomatik seçilecek karakter listede yok: " + want);
        }

        /// <summary>
        /// The joined character data: uint serverTime, uint refObjId, byte scale, byte level,
        /// byte maxLevel, ulong exp, uint skillPoints, ushort statPoints, byte berserkCount,
        /// ulong gold, uint hp, uint mp, uint maxHp, uint maxMp, byte inventoryCapacity, byte
        /// itemCount + item records, byte masteryCount × (uint id, byte level), byte skillCount ×
        /// (uint id, byte enabled), uint uniqueId, pos, ascii name, uint ownerJid, then the quest
        /// list (QuestTracker). The first one of a session also loads the character's profile and
        /// schedules the auto-start and the return to town on login.
        /// </summary>
        private void OnCharacterData()
        {
            var p = new SilkroadPacket(0x3013, _charDataStream.ToArray(), false, false);
            _charDataStream.SetLength(0);
            p.ReadUInt();
            uint refObjId = p.ReadUInt();
            p.ReadByte();
            byte level = p.ReadByte();
            p.ReadByte();
            ulong exp = p.ReadULong();
            uint sp = p.ReadUInt();
            ushort statPoints = p.ReadUShort();
            byte zerk = p.ReadByte();
            ulong gold = p.ReadULong();
            uint hp = p.ReadUInt(), mp = p.ReadUInt(), maxHp = p.ReadUInt(), maxMp = p.ReadUInt();
            byte capacity = p.ReadByte();
            var items = new List<InventoryItem>();
            for (int i = p.ReadByte(); i > 0; i--) items.Add(ReadInventoryItem(p));
            var masteries = new Dictionary<uint, byte>();
            for (int i = p.ReadByte(); i > 0; i--)
            {
                uint id = p.ReadUInt();
                masteries[id] = p.ReadByte();
            }
            var skills = new List<uint>();
            for (int i = p.ReadByte(); i > 0; i--)
            {
                uint id = p.ReadUInt();
                if (p.ReadByte() != 0) skills.Add(id);
            }
            uint uid = p.ReadUInt();
            ReadPos(p, out ushort region, out float x, out float y);
            string name = p.ReadAscii();
            uint jid = p.ReadUInt();
            bool first;
            lock (StateLock)
            {
                first = !State.InGame;
                State.RefObjId = refObjId;
                State.Level = level;
                State.Exp = exp;
                State.MaxExp = Db.GetMaxExpForLevel(level);
                State.SkillPoints = sp;
                State.StatPoints = statPoints;
                State.BerserkCount = zerk;
                State.Gold = gold;
                State.CurHp = hp;
                State.CurMp = mp;
                State.MaxHp = maxHp;
                State.MaxMp = maxMp;
                State.InventoryCapacity = capacity;
                State.Inventory.Clear();
                foreach (var it in items) State.Inventory[it.Slot] = it;
                State.Masteries.Clear();
                foreach (var kv in masteries) State.Masteries[kv.Key] = kv.Value;
                State.LearnedSkills.Clear();
                State.LearnedSkills.UnionWith(skills);
                State.UniqueId = uid;
                State.RegionId = region;
                State.WorldX = x;
                State.WorldY = y;
                State.AreaLabel = Db.GetAreaLabel(region);
                State.CharName = name;
                _myOwnerJid = jid;
                if (State.IsDead && hp > 0) _rebirthSent = false;
                State.IsDead = hp == 0;
                var worn = items.Where(i => i.Slot < 13 && i.Meta != null).ToList();
                State.MinEquipDurabilityPct = worn.Where(i => i.Meta.Type2 == 1 && i.Meta.MaxDurability > 0)
                    .Select(i => (int)Math.Min(100, i.Durability * 100L / i.Meta.MaxDurability)).DefaultIfEmpty(100).Min();
                State.EquippedNasrun = worn.FirstOrDefault(i => i.Meta.Kind == ItemKind.DevilSpirit);
                State.HasJobSuitEquipped = worn.Any(i => i.Meta.Kind == ItemKind.JobSuit);
                State.InGame = true;
            }
            Quests.ParseCharDataActiveQuests(p);
            if (first)
            {
                AddLog("green", "Oyuna girildi: " + name + " Lv." + level + " · " + State.AreaLabel + " (" + items.Count + " eşya)");
                // A profile chosen by name stays; otherwise the character's own profile is loaded.
                if (!_usingExplicitNamedProfile) LoadCharacterProfile(name);
                if (Config.AutoStartBotAfterLogin && !_autoStartConsumedThisSession && !BotRunning)
                {
                    _autoStartConsumedThisSession = true;
                    _pendingAutoStartAt = DateTime.Now.AddSeconds(3);
                }
                if (Config.GetBool("ReturnToTownOnLogin", false) && !Db.IsSafeTownRegion(region))
                    Task.Delay(2000).ContinueWith(t => { if (State.InGame) TownLoop.StartReturnToTown("Girişte şehre dönüş"); });
            }
            NotifyUi();
        }

        /// <summary>
        /// One spawn record: uint refObjId, uint uniqueId, pos, then by what refObjId is in Db:
        /// an item on the ground: byte owned, [uint ownerJid]; a monster: byte rarity, uint hp,
        /// uint maxHp; an NPC: nothing; a cos: uint ownerUid, ascii name, uint hp, uint maxHp,
        /// then by its Type4 3 (attack pet): ushort hgp, 4 (pick pet): byte capacity, byte count
        /// + item records, 1 (horse) and others: nothing. Anything else is a player: ascii name,
        /// byte dead.
        /// </summary>
        private void ReadSpawn(SilkroadPacket p)
        {
            uint refId = p.ReadUInt(), uid = p.ReadUInt();
            ReadPos(p, out ushort region, out float x, out float y);
            MobEntry mob;
            if (Db.Items.TryGetValue(refId, out ItemEntry item))
            {
                bool owned = p.ReadByte() == 1;
                uint owner = owned ? p.ReadUInt() : 0;
                lock (StateLock)
                    State.Drops[uid] = new TrackedDrop { UniqueId = uid, RefObjId = refId, Kind = item.Kind, Name = item.DisplayName, WorldX = x, WorldY = y, SpawnedAt = DateTime.Now, HasOwner = owned, OwnerJID = owner };
                if (item.Kind == ItemKind.SosSomSun) Mellezo.TriggerSoundEvent("RareItemDrop", item.DisplayName, false);
            }
            else if (Db.Mobs.TryGetValue(refId, out mob) && mob.IsMonster)
            {
                byte rarity = p.ReadByte();
                uint hp = p.ReadUInt(), maxHp = p.ReadUInt();
                string name = mob.DisplayName;
                lock (StateLock)
                    State.Mobs[uid] = new TrackedMob { UniqueId = uid, RefObjId = refId, Name = name, Rarity = rarity, Level = (byte)mob.Level, WorldX = x, WorldY = y, CurHp = hp, MaxHp = maxHp, IsDead = hp == 0 };
                if (hp == 0) return;
                if (rarity == 3)
                {
                    Conditions.NotifyUniqueSpawned(name);
                    AddLog("gold", "★ Unique doğdu: " + name);
                    Mellezo.TriggerSoundEvent(TorleTiaEngineHub.Unique80Names.Contains(name) ? "Uni_" + name.Replace(" ", "") : "UniqueSpawned", name, false);
                }
                else if (rarity == 5) Mellezo.TriggerSoundEvent("TitanSpawned", name, false);
            }
            else if (mob != null && mob.IsNpc)
                lock (StateLock) State.Npcs[uid] = new TrackedNpc { UniqueId = uid, RefObjId = refId, WorldX = x, WorldY = y };
            else if (mob != null && mob.IsCosPet)
            {
                bool ours = p.ReadUInt() == State.UniqueId;
                string name = p.ReadAscii();
                uint hp = p.ReadUInt(), maxHp = p.ReadUInt();
                if (mob.Type4 == 3)
                {
                    ushort hgp = p.ReadUShort();
                    if (ours) PartyPet.OnCosSpawn(uid, refId, name, hp, maxHp, hgp);
                }
                else if (mob.Type4 == 4)
                {
                    byte capacity = p.ReadByte();
                    var items = new List<InventoryItem>();
                    for (int i = p.ReadByte(); i > 0; i--) items.Add(ReadInventoryItem(p));
                    if (ours) PickPet.OnPickPetSpawn(uid, capacity, items);
                }
                else if (mob.Type4 == 1 && ours)
                {
                    _horseMaxHp = maxHp;
                    Horse.OnHorseSpawned(uid, Pct(hp, maxHp));
                }
            }
            else
            {
                string name = p.ReadAscii();
                PartyPet.OnPlayerSpawn(uid, refId, name, x, y, p.ReadByte() == 1);
            }
        }

        private void Despawn(uint uid)
        {
            lock (StateLock)
            {
                State.Mobs.Remove(uid);
                State.Drops.Remove(uid);
                State.Npcs.Remove(uid);
                if (State.CurrentTargetId == uid) State.CurrentTargetId = 0;
            }
            PartyPet.OnPlayerDespawn(uid);
            PartyPet.OnCosRemoved(uid);
            PickPet.OnCosRemoved(uid);
            Horse.OnCosRemoved(uid);
        }

        /// <summary>Movement: uint uniqueId, pos (the destination). Our own move is followed at run speed.</summary>
        private void OnMove(SilkroadPacket p)
        {
            uint uid = p.ReadUInt();
            ReadPos(p, out ushort region, out float x, out float y);
            DateTime now = DateTime.Now;
            lock (StateLock)
            {
                if (uid == State.UniqueId)
                {
                    UpdateInterpolatedPositionLocked(now);
                    _moveStartX = State.WorldX;
                    _moveStartY = State.WorldY;
                    _moveDestX = x;
                    _moveDestY = y;
                    _moveStartedAt = now;
                    _moveDurationSec = Dist(_moveStartX, _moveStartY, x, y) / Math.Max(1.0, State.RunSpeed / 10.0);
                    _isMoving = true;
                    if (State.RegionId != region)
                    {
                        State.RegionId = region;
                        State.AreaLabel = Db.GetAreaLabel(region);
                    }
                    return;
                }
                if (State.Mobs.TryGetValue(uid, out TrackedMob m))
                {
                    m.WorldX = x;
                    m.WorldY = y;
                    return;
                }
            }
            PartyPet.OnPlayerMoved(uid, x, y);
        }

        /// <summary>
        /// HP/MP: uint uniqueId, byte flags (1 hp, 2 mp, 4 bad status, 8 a pet's HGP), then a uint
        /// for each flag set. Our HP reaching 0 is a death; a monster's is a kill when we fought it.
        /// </summary>
        private void OnHpMp(SilkroadPacket p)
        {
            uint uid = p.ReadUInt();
            byte flags = p.ReadByte();
            long hp = (flags & 1) != 0 ? p.ReadUInt() : -1;
            long mp = (flags & 2) != 0 ? p.ReadUInt() : -1;
            long bad = (flags & 4) != 0 ? p.ReadUInt() : -1;
            long hgp = (flags & 8) != 0 ? p.ReadUInt() : -1;
            bool died = false;
            lock (StateLock)
            {
                if (uid == State.UniqueId)
                {
                    if (mp >= 0) State.CurMp = (uint)mp;
                    if (bad >= 0) State.BadStatusMask = (uint)bad;
                    if (hp == 0 && !State.IsDead)
                    {
                        State.IsDead = died = true;
                        _diedAt = DateTime.Now;
                        _rebirthSent = false;
                        _isMoving = false;
                        State.DeathCount++;
                    }
                    else if (hp > 0 && State.IsDead)
                    {
                        State.IsDead = false;
                        _rebirthSent = false;
                    }
                    if (hp >= 0) State.CurHp = (uint)hp;
                }
                else if (hp >= 0 && State.Mobs.TryGetValue(uid, out TrackedMob m))
                {
                    m.CurHp = (uint)hp;
                    if (hp == 0 && !m.IsDead)
                    {
                        m.IsDead = true;
                        if (m.LastAttackerPlayerUid == State.UniqueId || State.CurrentTargetId == uid) State.Kills++;
                        if (State.CurrentTargetId == uid) State.CurrentTargetId = 0;
                    }
                }
            }
            if (uid != 0 && uid == PartyPet.Pet.UniqueId) PartyPet.OnCosUpdate(uid, hp, (int)hgp);
            else if (uid != 0 && uid == Horse.HorseUid && hp >= 0 && _horseMaxHp > 0) Horse.OnHorseHp(uid, Pct(hp, _horseMaxHp));
            if (!died) return;
            AddLog("warn", "☠ Karakter öldü (" + State.AreaLabel + ").");
            Mellezo.TriggerSoundEvent("PlayerDied", State.CharName, false);
            NotifyUi();
        }

        /// <summary>
        /// Action: uint skillId (0 a plain hit), uint casterUid, uint actionId, uint targetUid,
        /// byte effect (1 knocks the target down). Our own cast starts its cast time and cooldown;
        /// a hit on us marks the monster as attacking us.
        /// </summary>
        private void OnAction(SilkroadPacket p)
        {
            uint skill = p.ReadUInt(), caster = p.ReadUInt(), action = p.ReadUInt(), target = p.ReadUInt();
            byte effect = p.ReadByte();
            DateTime now = DateTime.Now;
            bool mobHitUs = false;
            string playerName = null;
            lock (StateLock)
            {
                uint me = State.UniqueId;
                if (caster == me)
                {
                    Db.Skills.TryGetValue(skill, out SkillEntry se);
                    _activeCastActionId = action;
                    _castingUntil = now.AddMilliseconds(se != null ? se.CastTimeMs : 0);
                    if (skill != 0) State.SkillCooldowns[skill] = now;
                    if (_pendingSkillCastId == skill) _pendingSkillCastId = 0;
                }
                if (State.Mobs.TryGetValue(target, out TrackedMob m))
                {
                    if (caster == me || PartyPet.NearbyPlayers.ContainsKey(caster))
                    {
                        m.LastAttackerPlayerUid = caster;
                        m.LastAttackerPlayerAt = now;
                    }
                    if ((effect & 1) != 0)
                    {
                        m.IsKnockedDown = true;
                        m.KnockedDownUntil = now.AddSeconds(3);
                    }
                }
                if (target == me && State.Mobs.TryGetValue(caster, out m))
                {
                    m.IsAttackingPlayer = true;
                    m.LastHitPlayerAt = now;
                    mobHitUs = true;
                }
                else if (target == me && PartyPet.NearbyPlayers.TryGetValue(caster, out TrackedPlayer pl))
                    playerName = pl.Name;
            }
            if (mobHitUs) Mellezo.NotifyMobAttackedUs();
            if (playerName != null) Mellezo.OnAttackedByPlayer(playerName, Db.Skills.TryGetValue(skill, out SkillEntry used) ? used.DisplayName : "Saldırı");
            PartyPet.OnCombatAction(caster, target);
        }

        /// <summary>Character update: byte kind, then 1 gold: ulong total, 2 skill points: uint total, 4 berserk gauge: byte.</summary>
        private void OnCharacterUpdate(SilkroadPacket p)
        {
            byte kind = p.ReadByte();
            bool spUp = false;
            lock (StateLock)
            {
                if (kind == 1)
                {
                    ulong gold = p.ReadULong();
                    if (gold > State.Gold) State.SessionGold += gold - State.Gold;
                    State.Gold = gold;
                }
                else if (kind == 2)
                {
                    uint sp = p.ReadUInt();
                    spUp = sp > State.SkillPoints;
                    if (spUp) State.SessionSp += sp - State.SkillPoints;
                    State.SkillPoints = sp;
                }
                else if (kind == 4) State.BerserkCount = p.ReadByte();
            }
            if (spUp) SkillUp.OnSkillPointsIncreased();
        }

        /// <summary>
        /// Item move: byte type, byte result (1 done, 2 refused: ushort error). Type 6 (pickup)
        /// done: an item record, or byte 0xFE and uint gold. Other types go to the town side.
        /// </summary>
        private void OnItemMove(SilkroadPacket p)
        {
            byte type = p.ReadByte();
            if (type != 6)
            {
                OnTownItemMoveReply(type, p);
                return;
            }
            if (p.ReadByte() != 1)
            {
                ushort err = p.Remaining >= 2 ? p.ReadUShort() : (ushort)0;
                lock (StateLock) if (_lastPickCmdDropUid != 0) _dropPickBackoffUntil[_lastPickCmdDropUid] = DateTime.Now.AddSeconds(15);
                AddLog("info", "Eşya toplanamadı (0x" + err.ToString("X4") + ").");
                return;
            }
            if (p.GetBytes()[2] == 0xFE)
            {
                p.ReadByte();
                uint gold = p.ReadUInt();
                lock (StateLock)
                {
                    State.Gold += gold;
                    State.SessionGold += gold;
                }
                return;
            }
            InventoryItem it = ReadInventoryItem(p);
            lock (StateLock)
            {
                State.Inventory[it.Slot] = it;
                if (it.Meta.Kind == ItemKind.SosSomSun || it.Meta.Kind == ItemKind.Elixir)
                {
                    if (it.Meta.Kind == ItemKind.SosSomSun) State.SosFound++;
                    else State.ElixirFound++;
                    State.DropHistory.Add(new DropLogEntry { At = DateTime.Now, RefObjId = it.RefObjId, Name = it.Meta.DisplayName, Kind = it.Meta.Kind });
                }
            }
            AddLog("info", "Toplandı: " + it.Meta.DisplayName);
        }

        /// <summary>
        /// Item use: 1, byte slot, ushort quantity left; or 2, ushort error, byte slot. A refused
        /// resurrection scroll leaves the scroll for 60 s (the town rebirth goes next), a refused
        /// return scroll tells the town loop.
        /// </summary>
        private void OnItemUse(SilkroadPacket p)
        {
            bool ok = p.ReadByte() == 1;
            ushort err = ok ? (ushort)0 : p.ReadUShort();
            byte slot = p.ReadByte();
            ItemKind kind = ItemKind.Other;
            lock (StateLock)
            {
                if (State.Inventory.TryGetValue(slot, out InventoryItem it) && it.Meta != null) kind = it.Meta.Kind;
                if (ok && it != null)
                {
                    it.Quantity = p.ReadUShort();
                    if (it.Quantity == 0) State.Inventory.Remove(slot);
                }
            }
            if (ok) return;
            if (kind == ItemKind.ResScroll)
            {
                _resScrollBackoffUntil = DateTime.Now.AddSeconds(60);
                _rebirthSent = false;
                AddLog("warn", "Resurrection Scroll reddedildi (0x" + err.ToString("X4") + ") — şehirde yeniden doğulacak.");
            }
            else if (kind == ItemKind.ReturnScroll || kind == ItemKind.ReverseReturnScroll)
                TownLoop.NotifyReturnInterrupted(true);
        }
    }
}
