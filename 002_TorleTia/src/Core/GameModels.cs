/*
 * Holds the small records of the live game world as public fields that packet handlers fill and the
 * engine and UI read: an inventory item, a visible mob, drop or NPC, a route waypoint, a town NPC
 * position from TownCatalog and one line of the drop history. Town NPC positions are stored
 * region-local and turned into world coordinates on read.
 */
using System;
using System.Collections.Generic;

namespace TorleTia.Core
{
    /// <summary>Envanterdeki (veya pet çantasındaki) bir eşya.</summary>
    public sealed class InventoryItem
    {
        public byte Slot;
        public uint RefObjId;
        /// <summary>The database entry of RefObjId; null when the item is unknown.</summary>
        public ItemEntry Meta;
        public ushort Quantity;
        public byte Plus;
        public uint Durability;
        public byte PetState;
        public int BlueCount;
        public readonly List<uint> SocketSkillIds = new List<uint>();
    }

    /// <summary>Görünür bir mob.</summary>
    public sealed class TrackedMob
    {
        public uint UniqueId;
        public uint RefObjId;
        public string Name;
        /// <summary>3 unique, 4 giant, 5 titan; 16 and above party mobs.</summary>
        public byte Rarity;
        public byte Level;
        public float WorldX, WorldY;
        public uint CurHp, MaxHp;
        public bool IsDead;
        public bool IsAttackingPlayer;
        public bool IsKnockedDown;
        public DateTime KnockedDownUntil;
        public DateTime LastHitPlayerAt;
        public DateTime LastAttackerPlayerAt;
        public uint LastAttackerPlayerUid;
    }

    /// <summary>Yerdeki bir eşya.</summary>
    public sealed class TrackedDrop
    {
        public uint UniqueId;
        public uint RefObjId;
        public ItemKind Kind;
        public string Name;
        public float WorldX, WorldY;
        public DateTime SpawnedAt;
        public bool HasOwner;
        public uint OwnerJID;
    }

    /// <summary>Görünür bir NPC.</summary>
    public sealed class TrackedNpc
    {
        public uint UniqueId;
        public uint RefObjId;
        public float WorldX, WorldY;
    }

    /// <summary>
    /// One route point: region id with region-local X, Y (height) and Z, plus the same point in
    /// world coordinates.
    /// </summary>
    public sealed class Waypoint
    {
        public ushort RegionId;
        public short X, Y, Z;
        public float WorldX, WorldY;
    }

    /// <summary>Şehir NPC'sinin bölge-içi konumu.</summary>
    public sealed class TownNpcSpec
    {
        public uint RefObjId;
        public string Code;
        public ushort RegionId;
        public float LocalX, LocalZ;

        public float WorldX => BotEngine.ToWorldX(RegionId, LocalX);
        public float WorldY => BotEngine.ToWorldY(RegionId, LocalZ);
    }

    /// <summary>Oturumda düşen değerli eşyaların kaydı.</summary>
    public sealed class DropLogEntry
    {
        public DateTime At;
        public uint RefObjId;
        public string Name;
        public ItemKind Kind;
    }
}
