/*
 * Reads the lobby character list into a list of names and a shared LiveLobbyChars list, and
 * exposes thin public wrappers for inventory lookups, item use, skill casting and walking.
 * HandleClientPacket checks each packet the client sends by opcode. Depending on the opcode it
 * updates shared State under StateLock, notifies TownLoop, SkillUp or Horse, or records route
 * waypoints. It returns false only for a blocked skill cast. _teleportGuardUntil,
 * _pendingTownAfterRebirth and _rebirthSent are shared with the rest of this partial class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace TorleTia.Core
{
    public sealed partial class BotEngine : IDisposable
    {
        /// <summary>
        /// Returns the names of characters not marked for deletion. Any read failure is swallowed,
        /// so a cut-off packet yields the names parsed so far, while LiveLobbyChars and OnLobbyCharsUpdated
        /// callback are updated only when parsing ends without an exception.
        /// </summary>
        public List<string> ParseCharacterListPacket(SilkroadPacket p)
        {
            var names = new List<string>();
            try
            {
                if (p.Length < 3) return names;
                byte action = p.ReadByte();
                byte result = p.ReadByte();
                // Only action 0x02 with result 0x01 counts as a list; anything else returns an
                // empty list and leaves LiveLobbyChars untouched.
                if (action != 0x02 || result != 0x01 || p.Remaining < 1) return names;

                byte count = p.ReadByte();
                var entries = new List<CharListEntry>();
                // The Remaining >= 20 guard stops early instead of trusting count, so a count of 5
                // with bytes for only 2 entries parses at most 2.
                for (int i = 0; i < count && p.Remaining >= 20; i++)
                {
                    uint refObjId = p.ReadUInt();
                    string name = p.ReadAscii();
                    p.ReadByte();
                    byte curLevel = p.ReadByte();
                    // Unused fields are still read in exact order so the cursor stays aligned for
                    // the next entry.
                    p.ReadULong(); p.ReadUShort(); p.ReadUShort(); p.ReadUShort();
                    p.ReadUInt(); p.ReadUInt();
                    byte deletion = p.ReadByte();
                    // Optional fields are read only when their flag is set and bytes remain;
                    // missing one would shift every later read.
                    if (deletion == 1 && p.Remaining >= 4) p.ReadUInt();
                    p.ReadByte();
                    byte guildFlag = p.ReadByte();
                    if (guildFlag == 1 && p.Remaining >= 2) p.ReadAscii();
                    p.ReadByte();
                    byte avatarCount = p.ReadByte();
                    for (int a = 0; a < avatarCount && p.Remaining >= 5; a++) { p.ReadUInt(); p.ReadByte(); }
                    byte scrollCount = p.ReadByte();
                    for (int s = 0; s < scrollCount && p.Remaining >= 5; s++) { p.ReadUInt(); p.ReadByte(); }
                    // Characters flagged for deletion are parsed to advance the cursor but never
                    // listed.
                    if (deletion == 0 && !string.IsNullOrWhiteSpace(name))
                    {
                        names.Add(name);
                        entries.Add(new CharListEntry { Name = name, RefObjId = refObjId, Level = curLevel });
                    }
                }
                // The list is cleared and refilled under StateLock so readers holding the lock
                // never see it half-filled.
                lock (StateLock)
                {
                    LiveLobbyChars.Clear();
                    LiveLobbyChars.AddRange(entries);
                }
                // The callback is copied to a local before the null check so it cannot become null
                // between check and call; its exceptions are swallowed.
                var handler = OnLobbyCharsUpdated;
                if (handler != null) { try { handler(); } catch { } }
            }
            catch { }
            return names;
        }
        public void EmitDesktopAlert(string title, string message, bool warning = false)
        {
            // When toasts are off, or no OnDesktopAlert handler is attached, the alert is dropped silently.
            if (!Config.DesktopToastEnabled) return;
            var h = OnDesktopAlert;
            if (h != null) h(title, message, warning);
        }
        public InventoryItem FindInventoryItem(ItemKind kind) => FindItem(kind);
        public int CountInventoryItems(ItemKind kind) => CountItems(kind);
        /// <summary>
        /// Counts matching stacks in slots 13 and up; a stack whose Quantity is 0 or less counts as
        /// 1, so stacks of 5 and 0 give 6.
        /// </summary>
        public int CountInventoryItemsByRefObjId(uint refObjId)
        {
            lock (StateLock)
            {
                int sum = 0;
                foreach (var i in State.Inventory.Values)
                {
                    if (i == null || i.Slot < 13 || i.RefObjId != refObjId) continue;
                    sum += i.Quantity > 0 ? i.Quantity : 1;
                }
                return sum;
            }
        }
        public void SendUseInventoryItem(InventoryItem item) => UseInventoryItem(item);
        public void SendCastSkill(uint skillId, bool hasTarget, uint targetId) => CastSkill(skillId, hasTarget, targetId);
        public void SendWalkTo(float worldX, float worldY) => WalkTo(worldX, worldY);

        private bool HandleClientPacket(SilkroadPacket p)
        {
            if (p.Opcode == 0x34B6)
            {
                // Teleport start clears mobs, drops, NPCs, the target and loot state under one
                // lock, then sets a 20-second guard window.
                lock (StateLock) { State.IsTeleporting = true; State.Mobs.Clear(); State.Drops.Clear(); State.Npcs.Clear(); State.CurrentTargetId = 0; ResetLootAndItemOpsStateLocked(); }
                PartyPet.ClearWorldEntities();
                _teleportGuardUntil = DateTime.Now.AddSeconds(20);
            }
            else if (p.Opcode == 0x3012)
            {
                lock (StateLock) State.IsTeleporting = false;
                // Arrival shortens the guard to 1.5 seconds.
                _teleportGuardUntil = DateTime.Now.AddMilliseconds(1500);
                TownLoop.OnEnteredTownAfterTeleport();
                // The pending rebirth flag is cleared only when all four conditions hold;
                // otherwise it stays set for a later arrival.
                if (_pendingTownAfterRebirth && BotRunning && !State.IsJobOrFortressLocked && Db.IsSafeTownRegion(State.RegionId))
                {
                    _pendingTownAfterRebirth = false;
                    _rebirthSent = false;
                    lock (StateLock) State.IsDead = false;
                    TownLoop.BeginTownRoutine();
                }
            }
            else if (p.Opcode == 0x7001 && p.Length >= 3)
            {
                // The join flag is set even if the name read fails.
                _manualCharJoinSent = true;
                try { string nm = p.ReadAscii(); if (!string.IsNullOrWhiteSpace(nm)) lock (StateLock) State.CharName = nm; } catch { }
            }
            else if (p.Opcode == 0x7045
                  || p.Opcode == 0x7046
                  || p.Opcode == 0x704B
                  || p.Opcode == 0x703C)
                TownLoop.NotifyManualClientNpcInteraction();
            else if (p.Opcode == 0x7034 && p.Length >= 1)
            {
                // The first body byte selects the operation; only the listed values count as
                // manual NPC interaction.
                byte itemOpType = p.GetBytes()[0];
                if (itemOpType == 0x02 || itemOpType == 0x03 || itemOpType == 0x08 || itemOpType == 0x09 || itemOpType == 0x0B || itemOpType == 0x0C
                    || itemOpType == 0x13 || itemOpType == 0x14 || itemOpType == 0x2B)
                    TownLoop.NotifyManualClientNpcInteraction();
            }
            else if (p.Opcode == 0x705A)
                _teleportGuardUntil = DateTime.Now.AddSeconds(4);
            else if (p.Opcode == 0x70A1 && p.Length >= 4)
            {
                try
                {
                    // The first four bytes are read as the skill id in machine byte order; an id
                    // of zero starts no lock.
                    uint sid = BitConverter.ToUInt32(p.GetBytes(), 0);
                    if (sid != 0) SkillUp.BeginSkillLearnLock(sid);
                }
                catch { }
            }
            else if (p.Opcode == 0x7074 && p.Length >= 6)
            {
                try
                {
                    var body = p.GetBytes();
                    // 0x7074 Skill-Cast: [0]=action [1]=0x04 [2..5]=skillId
                    if (body[0] == 0x01 && body[1] == 0x04)
                    {
                        uint castSkillId = BitConverter.ToUInt32(body, 2);
                        var nowCast = DateTime.Now;
                        bool blockCast = false;
                        // Blocks when an upgrade is in flight or the id is locked as outdated.
                        // Otherwise a cast is blocked only in game with a non-empty learned list
                        // that lacks the id, so before skills load every cast passes.
                        if (SkillUp.IsSkillUpgradeInFlight(nowCast) || SkillUp.IsSkillIdLockedOutdated(castSkillId))
                            blockCast = true;
                        else
                        {
                            lock (StateLock)
                            {
                                if (State.InGame && State.LearnedSkills.Count > 0 && castSkillId != 0
                                    && !State.LearnedSkills.Contains(castSkillId))
                                    blockCast = true;
                            }
                        }
                        if (blockCast)
                        {
                            // Logging is limited to once every 2 seconds, but every blocked cast
                            // is still dropped.
                            if ((nowCast - _lastBlockedStaleLogAt).TotalSeconds >= 2.0)
                            {
                                _lastBlockedStaleLogAt = nowCast;
                                AddLog("info", "Eski seviye skill paketi engellendi (#" + castSkillId + " — 0x7074 DC koruması).");
                            }
                            return false;
                        }
                        // Only casts that pass the checks update the last-cast time.
                        lock (StateLock) _lastSkillCastSentAt = nowCast;
                    }
                }
                catch { }
            }
            else if (p.Opcode == 0x70C5 && p.Length >= 5)
            {
                try
                {
                    var body = p.GetBytes();
                    // Bytes 0 to 3 hold the id and byte 4 the toggle; only toggle 0x01 with a
                    // non-zero id reaches Horse.
                    uint cos = BitConverter.ToUInt32(body, 0);
                    byte toggleType = body[4];
                    if (toggleType == 0x01 && cos != 0)
                        Horse.OnManualCosMove(cos);
                }
                catch { }
            }
            // This check runs after the opcode chain and applies to every packet. The length of 9
            // covers the mode byte plus four 2-byte fields.
            if (RecordingRoute && p.Opcode == 0x7021 && p.Length >= 9)
            {
                try
                {
                    byte mode = p.ReadByte();
                    if (mode == 0x01)
                    {
                        ushort region = p.ReadUShort(); short x = p.ReadShort(); short y = p.ReadShort(); short z = p.ReadShort();
                        // World X comes from raw x and world Y from raw z; raw y is stored as it
                        // is.
                        lock (StateLock)
                            Config.RecordedRoute.Add(new Waypoint { RegionId = region, X = x, Y = y, Z = z, WorldX = ToWorldX(region, x), WorldY = ToWorldY(region, z) });
                        // Count is read after the add, so the first waypoint logs as #1.
                        AddLog("gold", string.Format("Rota noktası #{0} kaydedildi ({1:0}, {2:0}).", Config.RecordedRoute.Count, ToWorldX(region, x), ToWorldY(region, z)));
                    }
                }
                catch { }
            }
            return true;
        }
    }
}
