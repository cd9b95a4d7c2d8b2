/*
 * The town side of the server packet dispatch: NPC select, talk and close, repair, storage (open
 * reply, the three-part list, moves), teleport and recall replies, teleport start, the item-move
 * replies of shop, storage and pet operations, party and party match, the pet command ack, mastery,
 * skill and stat point replies, dismantle replies, chat and quests. Each packet goes to the
 * controller callback that already waits for it. It also decides which NPC replies the relay keeps
 * from the game client while the bot runs its own NPC session.
 *
 * Reply formats (little-endian; "result" is 1 for success, otherwise 2 followed by a ushort error):
 *   0xB045 select, 0xB046 talk, 0xB04B close, 0xB03C storage open, 0xB05A gate teleport,
 *   0xB059 recall point, 0xB050/0xB051 stat point: result only
 *   0xB03E repair: result, then byte count + count × (byte slot, uint durability)
 *   0x3047 storage start: ulong storage gold; 0x3049 storage data: capacity, count, item records
 *   (may come in several parts); 0x3048 storage end
 *   0x34B5 teleport start (the client answers 0x34B6): empty
 *   0xB0A2 mastery: result, uint masteryId, byte new level; 0xB0A1 skill: result, uint skillId
 *   0xB069 party match register: result, uint matchId; 0xB06B party match delete: result
 *   0x706D party match join request: as HandlePartyMatchJoinRequest reads it
 *   0x3080 party invitation: uint inviter uid, byte party type; answered 0x3080: byte 1 yes, 2 no
 *   0x3065 party data: uint leader member id, byte party type, byte count + count × member
 *   0x3864 party update: byte kind; 1 dismissed; 2 joined + member; 3 left: uint member id;
 *          6 hp/mp: uint member id, byte hp step, byte mp step;
 *          7 moved: uint member id, pos; 9 new leader: uint member id
 *     member: uint member id, ascii name, uint refObjId, byte level, byte hp step, byte mp step, pos
 *     (pos as the main dispatch reads it: region, then x, height and z)
 *   0xB0C5 pet command ack, 0xB150 fuse, 0xB157 dismantle, 0x3026 chat, 0x317A/0xB0D8/0xB0D9
 *   quests: as their parsers read them
 *   0xB034 item move: byte type, result, then on success by type:
 *     0 bag move, 1 storage move: byte from, byte to, ushort quantity (0 = whole stack)
 *     2 deposit: byte bag slot, byte storage slot; 3 withdraw: byte storage slot, byte bag slot
 *     7 drop to the ground: byte bag slot
 *     8 buy: byte tab, byte shop slot, byte count + count × (byte bag slot, ushort new quantity)
 *     9 sell: byte bag slot, ushort quantity; 12 gold deposit: ulong amount
 *     0x10 pet move: uint pet uid, byte from, byte to, ushort quantity (0 = whole stack)
 *     0x11 pet pickup: uint pet uid, item record
 *     0x12/0x14 pet drop or sell: uint pet uid, byte pet slot, ushort quantity
 *     0x1A pet to bag, 0x1B pet to other: uint pet uid, byte pet slot, byte other slot
 *   (type 6, the pickup, is the main dispatch's).
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorleTia.Core
{
    public sealed partial class BotEngine : IDisposable
    {
        /// <summary>Server packets the main dispatch leaves to the town side.</summary>
        partial void OnTownServerPacket(SilkroadPacket p, ref bool handled)
        {
            handled = true;
            bool ok;
            switch (p.Opcode)
            {
                case 0xB045:
                    if (p.ReadByte() != 1) TownLoop.OnNpcDialogError(ReadError(p));
                    break;
                case 0xB046:
                    if (p.ReadByte() == 1) TownLoop.OnNpcDialogOpened();
                    else TownLoop.OnNpcDialogError(ReadError(p));
                    break;
                case 0xB04B:
                    TownLoop.OnNpcDialogCloseAck(p);
                    break;
                case 0xB03E:
                    OnRepairReply(p);
                    break;
                case 0xB03C:
                    ok = p.ReadByte() == 1;
                    TownLoop.OnStorageOpenReply(ok, ok ? (ushort)0 : ReadError(p));
                    break;
                case 0x3047:
                    TownLoop.OnStorageOpenStart(p.ReadULong());
                    break;
                case 0x3049:
                    TownLoop.OnStorageDataChunk(p.GetBytes());
                    break;
                case 0x3048:
                    TownLoop.OnStorageOpenCompleted();
                    break;
                case 0xB05A:
                    if (p.ReadByte() != 1) TownLoop.OnTeleportError(ReadError(p));
                    break;
                case 0x34B5:
                    TownLoop.OnTeleportStarted();
                    break;
                case 0xB059:
                    ok = p.ReadByte() == 1;
                    TownLoop.OnDesignateRecallAck(ok, ok ? (ushort)0 : ReadError(p));
                    break;
                case 0x3065:
                    OnPartyData(p);
                    break;
                case 0x3864:
                    OnPartyUpdate(p);
                    break;
                case 0x706D:
                    StatParty.HandlePartyMatchJoinRequest(p);
                    break;
                case 0x3080:
                    PartyPet.OnPartyInvite(p.ReadUInt());
                    break;
                case 0xB069:
                    if (p.ReadByte() == 1) StatParty.OnPartyMatchRegistered(p.ReadUInt());
                    else StatParty.OnPartyMatchError(0x7069, ReadError(p));
                    break;
                case 0xB06B:
                    if (p.ReadByte() == 1) StatParty.OnPartyMatchDeleted();
                    else StatParty.OnPartyMatchError(0x706B, ReadError(p));
                    break;
                case 0xB0C5:
                    ParsePetCommandAck(p);
                    break;
                case 0xB0A2:
                    OnMasteryReply(p);
                    break;
                case 0xB0A1:
                    OnSkillLearnReply(p);
                    break;
                case 0xB050:
                case 0xB051:
                    OnStatPointReply(p.ReadByte() == 1, p.Opcode == 0xB051);
                    break;
                case 0xB150:
                    Alchemy.OnFuseReply(p);
                    break;
                case 0xB157:
                    OnSpotDismantleAck(p);
                    break;
                case 0x3026:
                    Chat.ParseIncomingChat(p);
                    break;
                case 0x317A:
                case 0xB0D8:
                    Quests.ParseQuestUpdate(p);
                    break;
                case 0xB0D9:
                    Quests.OnQuestAbandonAck(p);
                    break;
                default:
                    handled = false;
                    break;
            }
        }

        private static ushort ReadError(SilkroadPacket p)
        {
            return p.Remaining >= 2 ? p.ReadUShort() : (ushort)0;
        }

        /// <summary>
        /// The relay's server filter: while the bot holds its own NPC session, the replies to its
        /// select, talk, close and storage requests do not reach the game client, which never
        /// asked for them.
        /// </summary>
        private bool PassServerPacketToClient(SilkroadPacket p)
        {
            switch (p.Opcode)
            {
                case 0xB045:
                case 0xB046:
                case 0xB04B:
                case 0xB03C:
                case 0x3047:
                case 0x3048:
                case 0x3049:
                    return !TownLoop.ShouldSuppressClientNpcAck;
                default:
                    return true;
            }
        }

        /// <summary>A repaired item gets the durability the reply names; an error goes to the town loop.</summary>
        private void OnRepairReply(SilkroadPacket p)
        {
            if (p.ReadByte() != 1)
            {
                TownLoop.OnRepairAck(false, ReadError(p));
                return;
            }
            if (p.Remaining >= 1)
            {
                byte count = p.ReadByte();
                lock (StateLock)
                {
                    for (int i = 0; i < count && p.Remaining >= 5; i++)
                    {
                        byte slot = p.ReadByte();
                        uint dur = p.ReadUInt();
                        if (State.Inventory.TryGetValue(slot, out var it)) it.Durability = dur;
                    }
                }
            }
            TownLoop.OnRepairAck(true, 0);
        }

        private void OnStatPointReply(bool ok, bool intelligence)
        {
            if (ok)
            {
                lock (StateLock)
                {
                    if (State.StatPoints > 0) State.StatPoints--;
                    if (intelligence) State.Intellect++;
                    else State.Strength++;
                }
            }
            StatParty.OnStatPointAck(ok);
        }

        private void OnMasteryReply(SilkroadPacket p)
        {
            if (p.ReadByte() == 1)
            {
                uint id = p.ReadUInt();
                byte level = p.ReadByte();
                lock (StateLock) State.Masteries[id] = level;
                SkillUp.OnMasteryAck(true, id, 0);
                AddLog("green", "Mastery yükseltildi: #" + id + " → " + level + ".");
                return;
            }
            ushort err = ReadError(p);
            int total;
            lock (StateLock) total = State.Masteries.Values.Sum(v => (int)v);
            SkillUp.OnMasteryAck(false, 0, err, total);
            AddLog("warn", "Mastery yükseltilemedi (0xB0A2 err=0x" + err.ToString("X4") + ").");
        }

        private void OnSkillLearnReply(SilkroadPacket p)
        {
            if (p.ReadByte() == 1)
            {
                uint id = p.ReadUInt();
                bool replaced;
                lock (StateLock) replaced = ReplaceOlderSkillLevelsLocked(id);
                SkillUp.OnSkillLearnAck(true, id, 0);
                if (replaced) RequestAutoSave("Skill Yükseltme");
                AddLog("green", "Skill öğrenildi: " + (Db.Skills.TryGetValue(id, out var s) ? s.DisplayName : "#" + id) + ".");
                return;
            }
            ushort err = ReadError(p);
            SkillUp.OnSkillLearnAck(false, 0, err);
            AddLog("warn", "Skill öğrenilemedi (0xB0A1 err=0x" + err.ToString("X4") + ").");
        }

        /// <summary>
        /// Adds a learned skill; a new level takes the older levels' place in the learned skills,
        /// the attack and buff lists (same position) and the imbue setting, so the next cast uses
        /// it. True when a setting changed.
        /// </summary>
        private bool ReplaceOlderSkillLevelsLocked(uint id)
        {
            bool changed = false;
            if (Db.Skills.TryGetValue(id, out var learned))
            {
                foreach (uint old in State.LearnedSkills.Where(o => o != id && Db.Skills.TryGetValue(o, out var os) && os.Level < learned.Level
                                                                && AutoSkillUpController.IsSameSkillGroup(os, learned)).ToList())
                {
                    State.LearnedSkills.Remove(old);
                    foreach (var list in new[] { Config.AttackSkillIds, Config.BuffSkillIds, Config.EmergencyBuffSkillIds })
                    {
                        int i = list.IndexOf(old);
                        if (i < 0) continue;
                        if (list.Contains(id)) list.RemoveAt(i);
                        else list[i] = id;
                        changed = true;
                    }
                    if (Config.ImbueSkillId == old)
                    {
                        Config.ImbueSkillId = id;
                        changed = true;
                    }
                }
            }
            State.LearnedSkills.Add(id);
            return changed;
        }

        // ── Parti ────────────────────────────────────────────────────

        private static PartyMemberState ReadPartyMember(SilkroadPacket p)
        {
            var m = new PartyMemberState
            {
                MemberId = p.ReadUInt(), Name = p.ReadAscii(), RefObjId = p.ReadUInt(), Level = p.ReadByte(),
                HpStep = p.ReadByte(), MpStep = p.ReadByte()
            };
            ReadPos(p, out m.RegionId, out m.WorldX, out m.WorldY);
            return m;
        }

        private void OnPartyData(SilkroadPacket p)
        {
            uint leader = p.ReadUInt();
            byte type = p.ReadByte();
            byte count = p.ReadByte();
            var members = new List<PartyMemberState>();
            for (int i = 0; i < count; i++) members.Add(ReadPartyMember(p));
            PartyPet.OnPartyCreated(leader, type, members);
        }

        private void OnPartyUpdate(SilkroadPacket p)
        {
            byte kind = p.ReadByte();
            if (kind == 1) PartyPet.OnPartyDismissed();
            else if (kind == 2) PartyPet.OnPartyMemberJoined(ReadPartyMember(p));
            else if (kind == 3) PartyPet.OnPartyMemberLeft(p.ReadUInt());
            else if (kind == 6) PartyPet.OnPartyMemberUpdated(p.ReadUInt(), p.ReadByte(), p.ReadByte());
            else if (kind == 7)
            {
                uint id = p.ReadUInt();
                ReadPos(p, out ushort region, out float x, out float y);
                PartyPet.OnPartyMemberMoved(id, region, x, y);
            }
            else if (kind == 9) PartyPet.OnPartyLeaderChanged(p.ReadUInt());
        }

        // ── Eşya taşıma yanıtları (0xB034) ───────────────────────────

        /// <summary>
        /// Item-move replies other than the pickup; the main dispatch has read the type byte.
        /// </summary>
        partial void OnTownItemMoveReply(byte type, SilkroadPacket p)
        {
            if (p.ReadByte() != 1)
            {
                ushort err = ReadError(p);
                if (type != 0) TownLoop.OnStorageMoveResult(false, type, 255, 255, err);
                else lock (StateLock) if (_swapStage != 0) _swapRejectedErr = err;
                return;
            }
            byte a = 255, b = 255;
            switch (type)
            {
                case 0:
                case 1:
                    a = p.ReadByte();
                    b = p.ReadByte();
                    ushort qty = p.ReadUShort();
                    lock (StateLock) MoveStack(type == 0 ? State.Inventory : TownLoop.StorageItems, a, b, qty);
                    if (type == 0) return;
                    break;
                case 2:
                case 3:
                    a = p.ReadByte();
                    b = p.ReadByte();
                    lock (StateLock)
                    {
                        var from = type == 2 ? State.Inventory : TownLoop.StorageItems;
                        var to = type == 2 ? TownLoop.StorageItems : State.Inventory;
                        if (from.TryGetValue(a, out var it))
                        {
                            from.Remove(a);
                            it.Slot = b;
                            to[b] = it;
                        }
                        if (type == 2) TownLoop.StorageUsedSlots.Add(b);
                        else TownLoop.StorageUsedSlots.Remove(a);
                    }
                    break;
                case 7:
                    a = p.ReadByte();
                    lock (StateLock) State.Inventory.Remove(a);
                    return;
                case 8:
                    OnBuyReply(p);
                    break;
                case 9:
                    a = p.ReadByte();
                    ushort sold = p.ReadUShort();
                    lock (StateLock)
                    {
                        if (State.Inventory.TryGetValue(a, out var it) && sold > 0 && it.Quantity > sold)
                            it.Quantity = (ushort)(it.Quantity - sold);
                        else
                            State.Inventory.Remove(a);
                    }
                    break;
                case 12:
                    ulong gold = p.ReadULong();
                    lock (StateLock) TownLoop.StorageGold += gold;
                    TownLoop.OnStorageOpAck(true, 12);
                    return;
                case 0x11:
                    p.ReadUInt();
                    var picked = ReadInventoryItem(p);
                    PickPet.OnPetInventoryMove(type, picked.Slot, 0, picked);
                    return;
                case 0x10:
                case 0x12:
                case 0x14:
                case 0x1A:
                case 0x1B:
                    p.ReadUInt();
                    a = p.ReadByte();
                    ushort petQty = 0;
                    if (type == 0x12 || type == 0x14) petQty = p.ReadUShort();
                    else b = p.ReadByte();
                    if (type == 0x10) petQty = p.ReadUShort();
                    if (type == 0x1A)
                    {
                        lock (StateLock)
                        {
                            if (PickPet.Items.TryGetValue(a, out var it))
                            {
                                it.Slot = b;
                                State.Inventory[b] = it;
                            }
                        }
                    }
                    PickPet.OnPetInventoryMove(type, a, b, null, petQty);
                    break;
                default:
                    return;
            }
            TownLoop.OnStorageMoveResult(true, type, a, b, 0);
        }

        /// <summary>
        /// Each named bag slot holds the bought item with the given quantity; the item is the one
        /// the town loop expected for that shop tab and slot.
        /// </summary>
        private void OnBuyReply(SilkroadPacket r)
        {
            byte tab = r.ReadByte(), shopSlot = r.ReadByte();
            byte count = r.ReadByte();
            uint refId = TownLoop.ResolveBoughtRefObjId(tab, shopSlot);
            Db.Items.TryGetValue(refId, out ItemEntry meta);
            lock (StateLock)
            {
                for (int i = 0; i < count; i++)
                {
                    byte slot = r.ReadByte();
                    ushort qty = r.ReadUShort();
                    State.Inventory[slot] = new InventoryItem { Slot = slot, RefObjId = refId, Meta = meta, Quantity = qty };
                }
            }
            if (meta != null) AddLog("info", "Satın alındı: " + meta.DisplayName + ".");
        }

        /// <summary>
        /// Moves a stack between two slots of one container: onto the same stackable item it merges
        /// as far as the stack allows, into an empty slot it moves (or splits off qty), otherwise the
        /// two swap.
        /// </summary>
        private static void MoveStack(Dictionary<byte, InventoryItem> d, byte from, byte to, ushort qty)
        {
            if (!d.TryGetValue(from, out var a)) return;
            d.TryGetValue(to, out var b);
            int move = qty > 0 ? Math.Min(qty, a.Quantity) : a.Quantity;
            if (b != null && b.RefObjId == a.RefObjId && a.Meta != null && a.Meta.MaxStack > 1)
            {
                move = Math.Min(move, a.Meta.MaxStack - b.Quantity);
                b.Quantity = (ushort)(b.Quantity + move);
                if (a.Quantity <= move) d.Remove(from);
                else a.Quantity = (ushort)(a.Quantity - move);
                return;
            }
            if (b == null && move < a.Quantity)
            {
                a.Quantity = (ushort)(a.Quantity - move);
                d[to] = new InventoryItem { Slot = to, RefObjId = a.RefObjId, Meta = a.Meta, Quantity = (ushort)move };
                return;
            }
            d.Remove(from);
            d.Remove(to);
            a.Slot = to;
            d[to] = a;
            if (b != null)
            {
                b.Slot = from;
                d[from] = b;
            }
        }
    }
}
