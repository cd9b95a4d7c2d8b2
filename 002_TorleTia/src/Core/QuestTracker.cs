/*
 * Keeps ActiveQuests, keyed by quest id, in step with quest data arriving in packets.
 * ParseCharDataActiveQuests rebuilds the whole set from character data. ParseQuestUpdate adds,
 * updates or removes single quests, and OnQuestAbandonAck removes one after an accepted abandon.
 * Names come from the engine's quest table, with a numbered fallback, and every change to the
 * dictionary happens under the engine's StateLock.
 */
using System;
using System.Collections.Generic;

namespace TorleTia.Core
{
    // ─── ACTIVE QUESTS ───
    public sealed class ActiveQuestInfo
    {
        public uint QuestId;
        public string Name;
        /// <summary>
        /// Sum of the objective counters when any were read; otherwise a value taken from a sub
        /// byte of the quest record.
        /// </summary>
        public uint ProgressCount;
        /// <summary>
        /// Display text; ParseQuestUpdate later searches it for "Tamam" to keep the completed
        /// state.
        /// </summary>
        public string Status;
        public DateTime UpdatedAt;
    }

    public sealed class QuestTracker
    {
        readonly BotEngine _bot;

        /// <summary>
        /// Read under StateLock. Parses replace whole entries rather than editing them in place.
        /// </summary>
        public readonly Dictionary<uint, ActiveQuestInfo> ActiveQuests = new Dictionary<uint, ActiveQuestInfo>();

        public QuestTracker(BotEngine bot)
        {
            _bot = bot;
        }

        // ─── 0x3013 parse ───
        public void ParseCharDataActiveQuests(SilkroadPacket p)
        {
            try
            {
                // runtimeModeCount (2) + modes (×4) + subCount (1) — Mellezo Agent_CharData
                if (p.Remaining < 2) return;
                ushort modeCount = p.ReadUShort();
                // Up to 1500 four-byte mode values are skipped. A larger count, or too little
                // data, returns before ActiveQuests is touched.
                if (modeCount > 1500 || p.Remaining < modeCount * 4 + 1) return;
                p.ReadBytes(modeCount * 4);

                byte count = p.ReadByte();
                // More than 40 quests returns before the clear, so the current entries stay.
                if (count > 40) return;
                // Cleared before the records are read, so if an exception occurs midway, only the
                // quests read so far remain.
                lock (_bot.StateLock) ActiveQuests.Clear();

                // Each record needs at least 7 bytes to begin, and reading stops early when the
                // packet runs short.
                for (int i = 0; i < count && p.Remaining >= 7; i++)
                {
                    uint id = p.ReadUInt();
                    byte subId = p.ReadByte();
                    p.ReadByte();
                    // Flag bits select optional fields read in a fixed order: bit 4 a skipped
                    // uint, bit 8 the sharing byte (default 1), bit 16 objective groups whose
                    // counters are summed, and bit 64 a count of skipped four-byte entries. For
                    // example, counters 3 and 5 give 8.
                    byte flag = p.ReadByte();
                    if ((flag & 4) != 0 && p.Remaining >= 4) p.ReadUInt();
                    byte isSharing = (flag & 8) != 0 && p.Remaining >= 1 ? p.ReadByte() : (byte)1;
                    uint objectives = 0;
                    if ((flag & 16) != 0 && p.Remaining >= 1)
                    {
                        byte objTypeCnt = p.ReadByte();
                        for (int t = 0; t < objTypeCnt && p.Remaining >= 4; t++)
                        {
                            p.ReadByte(); p.ReadByte(); p.ReadAscii();
                            byte objCnt = p.ReadByte();
                            for (int o = 0; o < objCnt && p.Remaining >= 4; o++)
                                objectives += p.ReadUInt();
                        }
                    }
                    if ((flag & 64) != 0 && p.Remaining >= 1)
                    {
                        byte lands = p.ReadByte();
                        if (p.Remaining >= lands * 4) p.ReadBytes(lands * 4);
                    }

                    // Records with id 0 are read through but not stored.
                    if (id > 0)
                    {
                        string name;
                        if (!_bot.Db.Quests.TryGetValue(id, out name)) name = "Görev #" + id;
                        lock (_bot.StateLock)
                        {
                            // ProgressCount falls back to subId when the objective sum is 0. A
                            // sharing byte of 7 gives the completed status; any other value gives
                            // in-progress.
                            ActiveQuests[id] = new ActiveQuestInfo
                            {
                                QuestId = id,
                                Name = name,
                                ProgressCount = objectives > 0 ? objectives : subId,
                                Status = (isSharing == 7 ? "Tamamlandı (Teslim Bekliyor)" : "Devam Ediyor"),
                                UpdatedAt = DateTime.Now
                            };
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged; ActiveQuests keeps whatever was stored before the error.
                _bot.AddLog("info", "0x3013 görev verisi ayrıştırma uyarısı: " + ex.Message);
            }
        }

        // ─── 0x317A/0xB0D8 parse ───
        public void ParseQuestUpdate(SilkroadPacket p)
        {
            // The first byte is the update kind. Kinds 3 and 4 remove the quest, kinds 1 and 2 add
            // or replace it, and any other kind does nothing after the name lookup.
            if (p.Length < 5) return;
            byte subtype = p.ReadByte();
            uint id = p.ReadUInt();
            if (id == 0) return;
            string name;
            if (!_bot.Db.Quests.TryGetValue(id, out name)) name = "Görev #" + id;

            lock (_bot.StateLock)
            {
                if (subtype == 3 || subtype == 4)
                {
                    ActiveQuests.Remove(id);
                    _bot.AddLog("gold", (subtype == 3 ? "✓ Görev tamamlandı: " : "Görev bırakıldı: ") + name);
                }
                else if (subtype == 1 || subtype == 2)
                {
                    uint objectives = 0;
                    // The sharing byte defaults to 1 for kind 1 and 0 for kind 2, and flag bit 8
                    // replaces it.
                    byte isSharing = (byte)(subtype == 1 ? 1 : 0);
                    if (p.Remaining >= 3)
                    {
                        byte sub2 =p.ReadByte();
                        p.ReadByte();
                        byte flag = p.ReadByte();
                        if ((flag & 4) != 0 && p.Remaining >= 4) p.ReadUInt();
                        if ((flag & 8) != 0 && p.Remaining >= 1) isSharing = p.ReadByte();
                        if ((flag & 16) != 0 && p.Remaining >= 1)
                        {
                            byte objTypeCnt = p.ReadByte();
                            for (int t = 0; t < objTypeCnt && p.Remaining >= 4; t++)
                            {
                                p.ReadByte(); p.ReadByte(); p.ReadAscii();
                                byte objCnt = p.ReadByte();
                                for (int o = 0; o < objCnt && p.Remaining >= 4; o++)
                                    objectives += p.ReadUInt();
                            }
                        }
                        // When there are no objective counters, the low four bits of the sub byte
                        // are used, so 0x23 gives 3.
                        if (objectives == 0) objectives = sub2 & 0x0Fu;
                    }
                    
                    // Retain sharing flag across progress updates if not provided
                    if (isSharing == 0 && ActiveQuests.TryGetValue(id, out var prevQ))
                    {
                        // The completed state is recognised from the stored status text, so
                        // changing those strings changes this check.
                        if (prevQ.Status.IndexOf("Tamam", StringComparison.OrdinalIgnoreCase) >= 0) isSharing = 7;
                    }

                    // Kind 1 shows as newly taken and kind 2 as in progress, unless the sharing
                    // byte is 7.
                    ActiveQuests[id] = new ActiveQuestInfo
                    {
                        QuestId = id,
                        Name = name,
                        ProgressCount = objectives,
                        Status = (isSharing == 7 ? "Tamamlandı (Teslim Bekliyor)" : (subtype == 1 ? "Alındı" : "Devam Ediyor")),
                        UpdatedAt = DateTime.Now
                    };
                }
            }
        }

        public void OnQuestAbandonAck(SilkroadPacket p)
        {
            if (p == null || p.Length < 2) return;
            // A result of 1 followed by an id removes that quest; a result of 1 without four more
            // bytes does nothing. Any other result logs the next byte as the error, or 0 when no
            // byte follows.
            byte res = p.ReadByte();
            if (res == 1 && p.Remaining >= 4)
            {
                uint id = p.ReadUInt();
                lock (_bot.StateLock) ActiveQuests.Remove(id);
                _bot.AddLog("info", "Görev bırakıldı (#" + id + ").");
            }
            else if (res != 1)
            {
                byte err = p.Remaining >= 1 ? p.ReadByte() : (byte)0;
                _bot.AddLog("warn", "Görev bırakma reddedildi (0xB0D9 err=" + err + ").");
            }
        }
    }
}
