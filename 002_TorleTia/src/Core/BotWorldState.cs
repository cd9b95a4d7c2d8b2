/*
 * Keeps one mutable record of a game client's live state in public fields and collections, with
 * expression-bodied properties that derive percentages from the fields each time they are read.
 * Handlers write into it and a UI timer reads it. The snapshot class separately holds elapsed
 * time, per-hour rates and a level estimate text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorleTia.Core
{
    /// <summary>
    /// Oyun-içi bot durumunun tüm alanları.
    /// Handler'lar buraya yazar; UI (timer) okur.
    /// </summary>
    public sealed class BotWorldState
    {
        // --- login ---
        public bool InGame;
        public uint UniqueId;
        public uint RefObjId;

        // --- character stat (STAT_INFO) ---
        public string CharName = "Bağlantı Bekleniyor";
        public byte Level = 80;
        public uint CurHp = 18420, MaxHp = 18420;
        public uint CurMp = 4850, MaxMp = 5120;
        public ulong Exp;
        public ulong MaxExp = 100;
        public uint SkillPoints;
        public ushort StatPoints;
        public ushort Strength, Intellect;
        public ulong Gold;
        public ushort RegionId = 25000;
        public float WorldX = -1320, WorldY = 2160;  // Taklamakan civarı
        public float RunSpeed = 50f;
        /// <summary>
        /// Each entry pairs a world X and Y with the time it was recorded; readonly fixes only the
        /// list reference, so entries can still be added or removed.
        /// </summary>
        public readonly List<Tuple<float, float, DateTime>> TrailPoints =
            new List<Tuple<float, float, DateTime>>();
        public string AreaLabel = "Taklamakan";           // uygun alan ismi
        public byte BerserkCount;            // mevcut şevk
        public byte BodyMode;
        public bool IsBerserkActive;
        public bool IsDead;
        public bool IsTeleporting;
        public uint BadStatusMask;
        public float HeadingRad;

        // --- envanter ---
        public byte InventoryCapacity = 45;
        /// <summary>
        /// Keyed by slot number; only slots 13 and above count toward BagUsedSlots and BagPercent.
        /// </summary>
        public readonly Dictionary<byte, InventoryItem> Inventory =
            new Dictionary<byte, InventoryItem>();

        // --- ustalıklar + öğrenilmiş yetenekler ---
        public readonly Dictionary<uint, byte> Masteries = new Dictionary<uint, byte>();
        public readonly HashSet<uint> LearnedSkills = new HashSet<uint>();
        /// <summary>
        /// Maps an id to a DateTime; the same shape is used for skill cooldowns below.
        /// </summary>
        public readonly Dictionary<uint, DateTime> ActiveBuffs = new Dictionary<uint, DateTime>();
        public readonly Dictionary<uint, DateTime> SkillCooldowns = new Dictionary<uint, DateTime>();

        // --- görünür mob/NPC/drop varlıkları ---
        public readonly Dictionary<uint, TrackedMob> Mobs =
            new Dictionary<uint, TrackedMob>();
        public readonly Dictionary<uint, TrackedDrop> Drops =
            new Dictionary<uint, TrackedDrop>();
        public readonly Dictionary<uint, TrackedNpc> Npcs =
            new Dictionary<uint, TrackedNpc>();

        // --- güvenlik + aktif durumlar ---
        public int MinEquipDurabilityPct = 100;   // en dayanıksız ekipmanın %'i
        public bool HasJobSuitEquipped;
        /// <summary>
        /// DateTime.MinValue is earlier than any real time, so a check against the current clock
        /// finds these moments already past until they are set.
        /// </summary>
        public DateTime UntouchableUntil = DateTime.MinValue;
        public DateTime SpeedDrugUntil = DateTime.MinValue;
        public DateTime LastPvpAttackedAt = DateTime.MinValue;
        public uint CurrentTargetId;
        public string CurrentTargetName = "Hedef yok";

        // --- bölge / parti durumları ---
        public bool IsInFortressArea;
        public bool SimulatedJobPreview;
        public int PartyMemberCount;
        public bool IsSpawnUntouchable;
        public InventoryItem EquippedNasrun;

        // --- Oturum istatistikleri ---
        public DateTime SessionStart = DateTime.Now;
        public ulong SessionExp, SessionSp, SessionGold;
        public int Kills, DeathCount;
        public int SosFound, ElixirFound;
        public readonly List<DropLogEntry> DropHistory = new List<DropLogEntry>();

        // ---- hesaplanmış alanlar ----
        public bool IsEuropean => RefObjId >= 14875 && RefObjId <= 14900;
        /// <summary>
        /// True while a job suit is worn or the character is inside a fortress area.
        /// </summary>
        public bool IsJobOrFortressLocked => HasJobSuitEquipped || IsInFortressArea;
        /// <summary>
        /// The multiply runs in ulong, so CurHp * 100 cannot overflow uint. For example, 9210 * 100
        /// / 18420 gives 50. Values above MaxHp clamp to 100, and a MaxHp of 0 reports 100.
        /// </summary>
        public int HpPercent => MaxHp > 0 ? (int)Math.Min(100UL, CurHp * 100UL / MaxHp) : 100;
        public int MpPercent => MaxMp > 0 ? (int)Math.Min(100UL, CurMp * 100UL / MaxMp) : 100;
        /// <summary>
        /// Division is in double, so the percentage keeps its fraction; a MaxExp of 0 gives 0
        /// instead of dividing by zero.
        /// </summary>
        public double ExpPercent => MaxExp > 0 ? Math.Min(100, (double)Exp * 100 / MaxExp) : 0;
        public int BagUsedSlots => Inventory.Keys.Count(s => s >= 13);   // 13+ envanter slotları
        /// <summary>
        /// The default capacity of 45 leaves 32 bag slots, so 16 used gives 50. Math.Max keeps the
        /// divisor at least 1 when the capacity is 13 or less.
        /// </summary>
        public int BagPercent => BagUsedSlots * 100 / Math.Max(1, InventoryCapacity - 13);
    }

    /// <summary>Oturum istatistikleri (saatlik tempolar).</summary>
    public sealed class SessionStatsSnapshot
    {
        /// <summary>
        /// ElapsedHours holds the elapsed time in hours, alongside the TimeSpan.
        /// </summary>
        public double ElapsedHours;
        public TimeSpan Elapsed;
        public double ExpPerHour, SpPerHour, GoldPerHour, KillsPerHour;
        public double ExpPercent;
        public string LevelEtaText;
    }
}
