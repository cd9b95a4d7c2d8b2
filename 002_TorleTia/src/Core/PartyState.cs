/*
 * Stores three mutable snapshots (a party member, a nearby player and the summoned pet) as public
 * fields that callers fill directly. Read-only properties turn the raw counters into percentages
 * and alive or dead checks.
 */
using System;

namespace TorleTia.Core
{
    /// <summary>
    /// In-memory snapshot for a live party member.
    /// </summary>
    public sealed class PartyMemberState
    {
        public uint MemberId;
        public uint UniqueId;
        public string Name;
        public uint RefObjId;
        public byte Level;
        public byte HpStep;
        public byte MpStep;
        public ushort RegionId;
        public float WorldX;
        public float WorldY;

        public bool IsDead { get { return HpStep == 0; } }
        /// <summary>
        /// Each health step is worth ten percent, so a HpStep of 7 reads as 70; a step of zero also
        /// makes IsDead true.
        /// </summary>
        public int HpPercent { get { return HpStep * 10; } }
    }

    /// <summary>
    /// In-memory snapshot for a nearby player.
    /// </summary>
    public sealed class TrackedPlayer
    {
        public uint UniqueId;
        public uint RefObjId;
        public string Name;
        public float WorldX;
        public float WorldY;
        public bool IsDead;
        public DateTime LastSeen;
    }

    /// <summary>
    /// Live state for the player's currently-summoned pet.
    /// </summary>
    public sealed class ActiveCosPet
    {
        public uint UniqueId;
        public uint RefObjId;
        public string Name;
        public uint CurHp;
        public uint MaxHp;
        public ushort Hgp;
        public bool IsAttackPet;
        /// <summary>
        /// MinValue means any time compared against it is already past.
        /// </summary>
        public DateTime UntouchableUntil = DateTime.MinValue;

        /// <summary>
        /// A UniqueId of zero counts as no pet, whatever the health is.
        /// </summary>
        public bool IsAlive { get { return UniqueId != 0 && CurHp != 0; } }
        public int HpPercent
        {
            get
            {
                // A MaxHp of zero returns 100 instead of dividing by zero.
                if (MaxHp == 0) return 100;
                // The ulong widening keeps CurHp times 100 from overflowing uint (for example
                // 50,000,000 HP becomes 5,000,000,000). Min caps the result at 100 when CurHp
                // exceeds MaxHp.
                return (int)Math.Min(100, (ulong)CurHp * 100 / MaxHp);
            }
        }
        /// <summary>
        /// Integer division drops the remainder, so a Hgp of 7550 gives 75, and the result is
        /// capped at 100.
        /// </summary>
        public int HgpPercent { get { return Math.Min(100, Hgp / 100); } }
    }
}
