/*
 * Stands in for the game server's hunting quests: a character's quests are listed at the end of its
 * character data (0x3013: ushort 0, byte count + count × record), and each kill of a quest's monster
 * counts up to the quest's count and sends the quest's progress (0x317A: byte 2, record). A record,
 * in the layout QuestTracker reads:
 *   uint quest id, byte 0, byte 0, byte flags 8|16, byte state (7 done, 1 in progress),
 *   byte 1 objective: byte 0, byte 0, ascii "", byte 1 counter: uint kills
 */
using System.Collections.Generic;
using TorleTia.Core;

namespace Stubs
{
    /// <summary>A quest of a character: Count kills of the monster MobRefObjId, Killed of them done.</summary>
    public sealed class StandInQuest
    {
        public uint Id, MobRefObjId, Count, Killed;
    }

    public sealed partial class GameServer
    {
        private static void WriteQuests(SilkroadPacket r, List<StandInQuest> quests)
        {
            r.WriteByte((byte)quests.Count);
            foreach (StandInQuest q in quests) WriteQuest(r, q);
        }

        private static void WriteQuest(SilkroadPacket r, StandInQuest q)
        {
            r.WriteUInt(q.Id);
            r.WriteByte(0);
            r.WriteByte(0);
            r.WriteByte(8 | 16);
            r.WriteByte((byte)(q.Killed >= q.Count ? 7 : 1));
            r.WriteByte(1);
            r.WriteByte(0);
            r.WriteByte(0);
            r.WriteAscii("");
            r.WriteByte(1);
            r.WriteUInt(q.Killed);
        }

        /// <summary>Counts the kill for each unfinished quest of the character on the monster and sends its progress.</summary>
        private void CountQuestKill(Session s, uint mobRefObjId)
        {
            foreach (StandInQuest q in s.Character.Quests)
            {
                if (q.MobRefObjId != mobRefObjId || q.Killed >= q.Count) continue;
                q.Killed++;
                var r = new SilkroadPacket(0x317A);
                r.WriteByte(2);
                WriteQuest(r, q);
                Send(s, r);
            }
        }
    }
}
