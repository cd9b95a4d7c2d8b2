/*
 * Holds one record per town: a core region id, a world centre, the service NPCs with their
 * region-local positions, and the store tab and slot numbers where each supply is sold. Six towns
 * exist as static read-only instances. Every lookup returns one of those shared objects rather
 * than a new one, so changing a public field on a returned town changes it for every caller.
 * GetByName and DetectTown pick a town, falling back to Donwhang or to bands of world X. The
 * instance methods then use that town's fields to turn a character level or an item reference id
 * into a tab and slot.
 */
using System.Windows.Controls;

namespace TorleTia.Core
{
    public sealed class TownCatalog
    {
        /// <summary>
        /// Compared as an exact string ("Hotan", "Donwhang") inside ResolveTownItemTabSlot, so a
        /// different spelling here changes which slot offsets that method applies.
        /// </summary>
        public string Name;
        /// <summary>
        /// Every static town's value is also listed in DetectTown's region set for that same town,
        /// so a position in the core region always resolves back to it.
        /// </summary>
        public ushort CoreRegionId;
        /// <summary>
        /// Each town's CenterX lies inside that town's band in DetectContinentTown, so a point at a
        /// town centre maps back to the same town even when its region id is not listed.
        /// </summary>
        public float CenterX;
        public float CenterY;

        /// <summary>
        /// Each spec gives a position as local X/Z inside its own RegionId, which can be a
        /// neighbouring region rather than CoreRegionId (for example Hotan's grocery and stable in
        /// 23431).
        /// </summary>
        public TownNpcSpec PotionNpc;
        public TownNpcSpec BlacksmithNpc;
        public TownNpcSpec GroceryNpc;
        public TownNpcSpec StableNpc;
        public TownNpcSpec WarehouseNpc;
        public TownNpcSpec TeleportGate;

        public uint TeleportId;

        // Store tab mappings
        public byte HpPotTab;
        /// <summary>
        /// Five entries per supply line. A repeated value, as in Hotan's {0, 0, 0, 1, 2}, points
        /// more than one entry at the same store slot. ResolveTownItemTabSlot does not read these
        /// HP, MP or pill arrays; it computes those slots from Name.
        /// </summary>
        public byte[] HpPotSlots;
        public byte MpPotTab;
        public byte[] MpPotSlots;
        /// <summary>
        /// Donwhang's list repeats 10 at the start, and ResolveTownItemTabSlot agrees with that
        /// layout: it refuses item 55 there and maps items 56 to 59 onto slots 10 to 13.
        /// </summary>
        public byte PillTab;
        public byte[] PillSlots;
        public byte ArrowTab;
        public byte ArrowSlot;
        /// <summary>
        /// These act as base slots. ResolveTownItemTabSlot also resolves one item to
        /// ReturnScrollSlot + 1, one to SpeedDrugSlot + 1 and one to RondoSlot - 1, so changing a
        /// base slot moves its neighbour item too.
        /// </summary>
        public byte ReturnScrollTab;
        public byte ReturnScrollSlot;
        public byte SpeedDrugTab;
        public byte SpeedDrugSlot;
        public byte RondoTab;
        public byte RondoSlot;

        /// <summary>
        /// Must hold at least four entries, because PickHorseSlot and ResolveTownItemTabSlot index
        /// up to HorseSlots[3]; a shorter array throws IndexOutOfRangeException there.
        /// </summary>
        public byte HorseTab;
        public byte[] HorseSlots;

        /// <summary>
        /// Only these four pet slots come from fields. ResolveTownItemTabSlot hard-codes slots 0, 1
        /// and 5 on this tab for the other pet items.
        /// </summary>
        public byte PetSupplyTab;
        public byte PetHpSlot;
        public byte PetHgpSlot;
        public byte PetReviveSlot;
        public byte PetCureSlot;

        /// <summary>
        /// HP, MP and pill slots run 0 to 14 on tab 0 with no repeats, which is the layout
        /// ResolveTownItemTabSlot uses for every town other than Hotan and Donwhang.
        /// </summary>
        public static readonly TownCatalog Jangan = new TownCatalog
        {
            Name = "Jangan",
            CoreRegionId = 25000,
            CenterX = 6433f,
            CenterY = 1097f,
            TeleportId = 1,
            PotionNpc = new TownNpcSpec { RefObjId = 2005, Code = "NPC_CH_POTION", RegionId = 25000, LocalX = 1584.1f, LocalZ = 1407.3f },
            BlacksmithNpc = new TownNpcSpec { RefObjId = 2003, Code = "NPC_CH_SMITH", RegionId = 25000, LocalX = 332.7f, LocalZ = 1406.7f },
            GroceryNpc = new TownNpcSpec { RefObjId = 2008, Code = "NPC_CH_ACCESSORY", RegionId = 25000, LocalX = 1658.6f, LocalZ = 1078.2f },
            StableNpc = new TownNpcSpec { RefObjId = 2009, Code = "NPC_CH_HORSE", RegionId = 25000, LocalX = 329.2f, LocalZ = 450.6f },
            WarehouseNpc = new TownNpcSpec { RefObjId = 2013, Code = "NPC_CH_WAREHOUSE_M", RegionId = 25000, LocalX = 980.8f, LocalZ = 989.1f },
            TeleportGate = new TownNpcSpec { RefObjId = 2094, Code = "STORE_CH_GATE", RegionId = 25000, LocalX = 1254, LocalZ = 1374 },

            HpPotTab = 0,
            HpPotSlots = new byte[] { 0, 1, 2, 3, 4 },
            MpPotTab = 0,
            MpPotSlots = new byte[] { 5, 6, 7, 8, 9 },
            PillTab = 0,
            PillSlots = new byte[] { 10, 11, 12, 13, 14 },
            ArrowTab = 2,
            ArrowSlot = 0,
            ReturnScrollTab = 1,
            ReturnScrollSlot = 0,
            SpeedDrugTab = 2,
            SpeedDrugSlot = 11,
            RondoTab = 2,
            RondoSlot = 14,

            HorseTab = 0,
            HorseSlots = new byte[] { 0, 1, 2, 3 },

            PetSupplyTab = 3,
            PetHpSlot = 6,
            PetHgpSlot = 3,
            PetReviveSlot = 2,
            PetCureSlot = 4
        };

        /// <summary>
        /// The teleport gate stands in region 26521 instead of the core region 26265, and
        /// DetectTown also maps 26521 to Donwhang.
        /// </summary>
        public static readonly TownCatalog Donwhang = new TownCatalog
        {
            Name = "Donwhang",
            CoreRegionId = 26265,
            CenterX = 3552f,
            CenterY = 2071f,
            TeleportId = 2,
            PotionNpc = new TownNpcSpec { RefObjId = 2053, Code = "NPC_WC_POTION", RegionId = 26265, LocalX = 597.3f, LocalZ = 1135 },
            BlacksmithNpc = new TownNpcSpec { RefObjId = 2051, Code = "NPC_WC_SMITH", RegionId = 26265, LocalX = 1197.7f, LocalZ = 1217.7f },
            GroceryNpc = new TownNpcSpec { RefObjId = 2054, Code = "NPC_WC_ACCESSORY", RegionId = 26265, LocalX = 559.2f, LocalZ = 737.9f },
            StableNpc = new TownNpcSpec { RefObjId = 2055, Code = "NPC_WC_HORSE", RegionId = 26265, LocalX = 1415.1f, LocalZ = 1651.7f },
            WarehouseNpc = new TownNpcSpec { RefObjId = 2057, Code = "NPC_WC_WAREHOUSE_M", RegionId = 26265, LocalX = 1260.4f, LocalZ = 696.8f },
            TeleportGate = new TownNpcSpec { RefObjId = 2095, Code = "STORE_WC_GATE", RegionId = 26521, LocalX = 962, LocalZ = 8f },

            HpPotTab = 0,
            HpPotSlots = new byte[] { 0, 1, 2, 3, 4 },
            MpPotTab = 0,
            MpPotSlots = new byte[] { 5, 6, 7, 8, 9 },
            PillTab = 0,
            PillSlots = new byte[] { 10, 10, 11, 12, 13 },
            ArrowTab = 2,
            ArrowSlot = 0,
            ReturnScrollTab = 1,
            ReturnScrollSlot = 0,
            SpeedDrugTab = 2,
            SpeedDrugSlot = 8,
            RondoTab = 2,
            RondoSlot = 11,

            HorseTab = 0,
            HorseSlots = new byte[] { 0, 1, 2, 3 },

            PetSupplyTab = 3,
            PetHpSlot = 6,
            PetHgpSlot = 3,
            PetReviveSlot = 2,
            PetCureSlot = 4
        };

        /// <summary>
        /// Hotan's HP and MP lists start with a repeated slot, matching ResolveTownItemTabSlot.
        /// That method refuses items 4, 5, 11 and 12 here and moves the others down, so item 6 goes
        /// to slot 0 and item 13 to slot 3.
        /// </summary>
        public static readonly TownCatalog Hotan = new TownCatalog
        {
            Name = "Hotan",
            CoreRegionId = 23687,
            CenterX = 114f,
            CenterY = 15f,
            TeleportId = 5,
            PotionNpc = new TownNpcSpec { RefObjId = 2074, Code = "NPC_KT_POTION", RegionId = 23687, LocalX = 832.2f, LocalZ = 1093.6f },
            BlacksmithNpc = new TownNpcSpec { RefObjId = 2072, Code = "NPC_KT_SMITH", RegionId = 23687, LocalX = 501.6f, LocalZ = 766.3f },
            GroceryNpc = new TownNpcSpec { RefObjId = 2075, Code = "NPC_KT_ACCESSORY", RegionId = 23431, LocalX = 859.3f, LocalZ = 1874.1f },
            StableNpc = new TownNpcSpec { RefObjId = 2076, Code = "NPC_KT_HORSE", RegionId = 23431, LocalX = 1540.9f, LocalZ = 1873.1f },
            WarehouseNpc = new TownNpcSpec { RefObjId = 2083, Code = "NPC_KT_WAREHOUSE", RegionId = 23687, LocalX = 1134.3f, LocalZ = 610.8f },
            TeleportGate = new TownNpcSpec { RefObjId = 2096, Code = "STORE_KT_GATE", RegionId = 23687, LocalX = 1131, LocalZ = 488 },

            HpPotTab = 0,
            HpPotSlots = new byte[] { 0, 0, 0, 1, 2 },
            MpPotTab = 0,
            MpPotSlots = new byte[] { 3, 3, 3, 4, 5 },
            PillTab = 0,
            PillSlots = new byte[] { 6, 7, 8, 9, 10 },
            ArrowTab = 2,
            ArrowSlot = 0,
            ReturnScrollTab = 1,
            ReturnScrollSlot = 0,
            SpeedDrugTab = 2,
            SpeedDrugSlot = 7,
            RondoTab = 2,
            RondoSlot = 10,

            HorseTab = 0,
            HorseSlots = new byte[] { 0, 1, 2, 3 },

            PetSupplyTab = 3,
            PetHpSlot = 6,
            PetHgpSlot = 3,
            PetReviveSlot = 2,
            PetCureSlot = 4
        };

        /// <summary>
        /// The store layout matches Jangan's field for field. Only the stable stands in the
        /// neighbouring region 26958, which DetectTown also maps to Constantinople.
        /// </summary>
        public static readonly TownCatalog Constantinople = new TownCatalog
        {
            Name = "Constantinople",
            CoreRegionId = 26959,
            CenterX = -10659f,
            CenterY = 2602f,
            TeleportId = 20,
            PotionNpc = new TownNpcSpec { RefObjId = 7497, Code = "NPC_EU_POTION", RegionId = 26959, LocalX = 1338f, LocalZ = 1400f },
            BlacksmithNpc = new TownNpcSpec { RefObjId = 7495, Code = "NPC_EU_SMITH", RegionId = 26959, LocalX = 784f, LocalZ = 1532f },
            GroceryNpc = new TownNpcSpec { RefObjId = 7498, Code = "NPC_EU_ACCESSORY", RegionId = 26959, LocalX = 699f, LocalZ = 253f },
            StableNpc = new TownNpcSpec { RefObjId = 7499, Code = "NPC_EU_HORSE", RegionId = 26958, LocalX = 1794f, LocalZ = 366f },
            WarehouseNpc = new TownNpcSpec { RefObjId = 7503, Code = "NPC_EU_WAREHOUSE", RegionId = 26959, LocalX = 1348, LocalZ = 845 },
            TeleportGate = new TownNpcSpec { RefObjId = 19554, Code = "STORE_EU_GATE", RegionId = 26959, LocalX = 700, LocalZ = 886 },

            HpPotTab = 0,
            HpPotSlots = new byte[] { 0, 1, 2, 3, 4 },
            MpPotTab = 0,
            MpPotSlots = new byte[] { 5, 6, 7, 8, 9 },
            PillTab = 0,
            PillSlots = new byte[] { 10, 11, 12, 13, 14 },
            ArrowTab = 2,
            ArrowSlot = 0,
            ReturnScrollTab = 1,
            ReturnScrollSlot = 0,
            SpeedDrugTab = 2,
            SpeedDrugSlot = 11,
            RondoTab = 2,
            RondoSlot = 14,

            HorseTab = 0,
            HorseSlots = new byte[] { 0, 1, 2, 3 },

            PetSupplyTab = 3,
            PetHpSlot = 6,
            PetHgpSlot = 3,
            PetReviveSlot = 2,
            PetCureSlot = 4
        };

        /// <summary>
        /// The NPCs are spread over regions 27243, 27499 and 27500 around the core region 27244,
        /// and DetectTown maps all four of these regions to Samarkand.
        /// </summary>
        public static readonly TownCatalog Samarkand = new TownCatalog
        {
            Name = "Samarkand",
            CoreRegionId = 27244,
            CenterX = -5156f,
            CenterY = 2831f,
            TeleportId = 25,
            PotionNpc = new TownNpcSpec { RefObjId = 7532, Code = "NPC_CA_POTION", RegionId = 27243, LocalX = 1426f, LocalZ = 1851f },
            BlacksmithNpc = new TownNpcSpec { RefObjId = 7530, Code = "NPC_CA_SMITH", RegionId = 27499, LocalX = 1762f, LocalZ = 809 },
            GroceryNpc = new TownNpcSpec { RefObjId = 7533, Code = "NPC_CA_ACCESSORY", RegionId = 27243, LocalX = 1644f, LocalZ = 1460f },
            StableNpc = new TownNpcSpec { RefObjId = 7534, Code = "NPC_CA_HORSE", RegionId = 27500, LocalX = 686f, LocalZ = 246f },
            WarehouseNpc = new TownNpcSpec { RefObjId = 7537, Code = "NPC_CA_WAREHOUSE", RegionId = 27244, LocalX = 563f, LocalZ = 1131f },
            TeleportGate = new TownNpcSpec { RefObjId = 19555, Code = "STORE_CA_GATE", RegionId = 27499, LocalX = 1917, LocalZ = 108 },

            HpPotTab = 0,
            HpPotSlots = new byte[] { 0, 0, 1, 2, 3 },
            MpPotTab = 0,
            MpPotSlots = new byte[] { 4, 4, 5, 6, 7 },
            PillTab = 0,
            PillSlots = new byte[] { 8, 9, 10, 11, 12 },
            ArrowTab = 2,
            ArrowSlot = 0,
            ReturnScrollTab = 1,
            ReturnScrollSlot = 0,
            SpeedDrugTab = 2,
            SpeedDrugSlot = 8,
            RondoTab = 2,
            RondoSlot = 11,

            HorseTab = 0,
            HorseSlots = new byte[] { 0, 1, 2, 3 },

            PetSupplyTab = 3,
            PetHpSlot = 6,
            PetHgpSlot = 3,
            PetReviveSlot = 2,
            PetCureSlot = 4
        };

        /// <summary>
        /// SpeedDrugSlot is 1 here, so the second speed drug, which ResolveTownItemTabSlot places
        /// at SpeedDrugSlot + 1, resolves to slot 2 on tab 2.
        /// </summary>
        public static readonly TownCatalog Alexandria = new TownCatalog
        {
            Name = "Alexandria",
            CoreRegionId = 23088,
            CenterX = -16640f,
            CenterY = -360f,
            TeleportId = 175,
            PotionNpc = new TownNpcSpec { RefObjId = 26792, Code = "NPC_SD_M_AREA_POTION", RegionId = 23088, LocalX = 797f, LocalZ = 262f },
            BlacksmithNpc = new TownNpcSpec { RefObjId = 26791, Code = "NPC_SD_M_AREA_SMITH", RegionId = 23087, LocalX = 1572f, LocalZ = 1069f },
            GroceryNpc = new TownNpcSpec { RefObjId = 26824, Code = "NPC_SD_M_AREA_ACCESSORY", RegionId = 23088, LocalX = 1245f, LocalZ = 1053 },
            StableNpc = new TownNpcSpec { RefObjId = 26798, Code = "NPC_SD_M_AREA_HORSE", RegionId = 23089, LocalX = 867f, LocalZ = 1644 },
            WarehouseNpc = new TownNpcSpec { RefObjId = 26795, Code = "NPC_SD_M_AREA_WAREHOUSE", RegionId = 23089, LocalX = 335f, LocalZ = 798f },
            TeleportGate = new TownNpcSpec { RefObjId = 27753, Code = "STORE_SD_GATE1", RegionId = 23088, LocalX = 612f, LocalZ = 1089f },

            HpPotTab = 0,
            HpPotSlots = new byte[] { 0, 1, 2, 3, 4 },
            MpPotTab = 0,
            MpPotSlots = new byte[] { 5, 6, 7, 8, 9 },
            PillTab = 0,
            PillSlots = new byte[] { 10, 11, 12, 13, 14 },
            ArrowTab = 2,
            ArrowSlot = 0,
            ReturnScrollTab = 1,
            ReturnScrollSlot = 0,
            SpeedDrugTab = 2,
            SpeedDrugSlot = 1,
            RondoTab = 2,
            RondoSlot = 11,

            HorseTab = 0,
            HorseSlots = new byte[] { 0, 1, 2, 3 },

            PetSupplyTab = 3,
            PetHpSlot = 6,
            PetHgpSlot = 3,
            PetReviveSlot = 2,
            PetCureSlot = 4
        };

        /// <summary>
        /// Trims the name, lower-cases it and matches only its first three letters, so " HOT " and
        /// "hotel" both return Hotan. Null, blank and unmatched names all return Donwhang rather
        /// than null, so callers cannot tell an unknown name apart from a real Donwhang.
        /// </summary>
        public static TownCatalog GetByName(string townName)
        {
            if (string.IsNullOrWhiteSpace(townName)) return Donwhang;
            string t = townName.Trim().ToLowerInvariant();
            if (t.StartsWith("jan")) return Jangan;
            if (t.StartsWith("don")) return Donwhang;
            if (t.StartsWith("hot")) return Hotan;
            if (t.StartsWith("con")) return Constantinople;
            if (t.StartsWith("sam")) return Samarkand;
            if (t.StartsWith("ale")) return Alexandria;
            return Donwhang;
        }

        /// <summary>
        /// Level bands: 0-29 gives HorseSlots[0], 30-44 gives [1], 45-59 gives [2], and 60 or more
        /// gives [3]. For example, level 50 returns HorseSlots[2], which is 2 in every town. The
        /// thresholds match GetHorseTier, so the tier that method returns equals the array index
        /// picked here, and the two must change together.
        /// </summary>
        public byte PickHorseSlot(byte charLevel)
        {
            if (charLevel >= 60) return HorseSlots[3];
            if (charLevel >= 45) return HorseSlots[2];
            if (charLevel >= 30) return HorseSlots[1];
            return HorseSlots[0];
        }

        /// <summary>
        /// Returns 0 to 3 using the same thresholds as PickHorseSlot; for example, level 45 gives 2
        /// in both methods.
        /// </summary>
        public int GetHorseTier(byte charLevel)
        {
            if (charLevel >= 60) return 3;
            if (charLevel >= 45) return 2;
            if (charLevel >= 30) return 1;
            return 0;
        }

        /// <summary>
        /// Maps an item reference id to the tab and slot where this town's store sells it. Both
        /// outputs are zeroed first, so they stay 0 whenever the method returns false. Tabs always
        /// come from the town's fields. HP, MP and pill slots come from the town's slot arrays, and
        /// Hotan and Donwhang refuse the items their layouts lack; the rest come from fields or
        /// fixed numbers. For example, item 57 resolves to slot 8 in Hotan, 11 in Donwhang, 10 in
        /// Samarkand and 12 anywhere else.
        /// </summary>
        public bool ResolveTownItemTabSlot(uint refObjId, out byte tab, out byte slot)
        {
            tab = 0; slot = 0;
            switch (refObjId)
            {
                // HP Potions
                case 4: if (Name == "Hotan") return false; tab = HpPotTab; slot = HpPotSlots[0]; return true;
                // Items 4 and 5 fail in Hotan. From item 6 on, Hotan's slot is two lower than
                // elsewhere: items 6, 7 and 8 give slots 0, 1 and 2 instead of 2, 3 and 4.
                case 5: if (Name == "Hotan") return false; tab = HpPotTab; slot = HpPotSlots[1]; return true;
                case 6: tab = HpPotTab; slot = HpPotSlots[2]; return true;
                case 7: tab = HpPotTab; slot = HpPotSlots[3]; return true;
                case 8: tab = HpPotTab; slot = HpPotSlots[4]; return true;

                // MP Potions
                case 11: if (Name == "Hotan") return false; tab = MpPotTab; slot = MpPotSlots[0]; return true;
                // Items 11 and 12 fail in Hotan. Hotan's MP slots for items 13 to 15 are four
                // lower than the generic 7 to 9, giving 3 to 5.
                case 12: if (Name == "Hotan") return false; tab = MpPotTab; slot = MpPotSlots[1]; return true;
                case 13: tab = MpPotTab; slot = MpPotSlots[2]; return true;
                case 14: tab = MpPotTab; slot = MpPotSlots[3]; return true;
                case 15: tab = MpPotTab; slot = MpPotSlots[4]; return true;

                // Pills / Rage Pills
                case 55: if (Name == "Donwhang") return false; tab = PillTab; slot = PillSlots[0]; return true;
                // Hotan maps items 55 to 59 onto slots 6 to 10. Donwhang refuses item 55 and maps
                // items 56 to 59 onto slots 10 to 13, one lower than the generic 11 to 14.
                case 56: tab = PillTab; slot = PillSlots[1]; return true;
                case 57: tab = PillTab; slot = PillSlots[2]; return true;
                case 58: tab = PillTab; slot = PillSlots[3]; return true;
                case 59: tab = PillTab; slot = PillSlots[4]; return true;

                // Arrows and Return Scrolls
                case 61: tab = ReturnScrollTab; slot = ReturnScrollSlot; return true;
                case 62: tab = ArrowTab; slot = ArrowSlot; return true;
                // Item 2198 is read from the slot right after the return scroll, on the same tab.
                case 2198: tab = ReturnScrollTab; slot = (byte)(ReturnScrollSlot + 1); return true;

                // Speed drugs / Rondo / Horses
                case 7098: tab = SpeedDrugTab; slot = SpeedDrugSlot; return true;
                // Uses the slot after SpeedDrugSlot; in Jangan that is 11 + 1 = 12.
                case 7100: tab = SpeedDrugTab; slot = (byte)(SpeedDrugSlot + 1); return true;
                case 7492: tab = RondoTab; slot = RondoSlot; return true;
                // Takes the slot before RondoSlot, clamped at 0. Without the clamp, a RondoSlot of
                // 0 would give -1, and the byte cast would turn that into 255.
                case 7465: tab = RondoTab; slot = (byte)(RondoSlot > 0 ? (RondoSlot - 1) : 0); return true;

                // The four horse ids follow HorseSlots by position, the same order PickHorseSlot
                // uses for its level bands.
                case 2137: tab = HorseTab; slot = HorseSlots[0]; return true;
                case 2138: tab = HorseTab; slot = HorseSlots[1]; return true;
                case 2139: tab = HorseTab; slot = HorseSlots[2]; return true;
                case 3909: tab = HorseTab; slot = HorseSlots[3]; return true;

                // Pet supplies
                case 2143: tab = PetSupplyTab; slot = 0; return true;
                case 2144: tab = PetSupplyTab; slot = 1; return true;
                // Items 2143, 2144 and 9227 above and below use fixed slots 0, 1 and 5 whatever
                // the town's pet fields hold.
                case 9237: tab = PetSupplyTab; slot = PetHpSlot; return true;
                case 7552: tab = PetSupplyTab; slot = PetReviveSlot; return true;
                case 7553: tab = PetSupplyTab; slot = PetHgpSlot; return true;
                case 9226: tab = PetSupplyTab; slot = PetCureSlot; return true;
                case 9227: tab = PetSupplyTab; slot = 5; return true;
            }
            // Any id not listed returns false, with tab and slot left at 0.
            return false;
        }

        /// <summary>
        /// Checks the listed region ids town by town before looking at coordinates, so a region
        /// such as 26521 returns Donwhang whatever the position. worldY is only passed on, and
        /// DetectContinentTown never reads it.
        /// </summary>
        public static TownCatalog DetectTown(ushort regionId, float worldX, float worldY)
        {
            if (regionId == 25000 || regionId == 25001 || regionId == 24999 || regionId == 24744 || regionId == 25256) return Jangan;
            if (regionId == 26265 || regionId == 26264 || regionId == 26520 || regionId == 26521) return Donwhang;
            if (regionId == 23687 || regionId == 23431 || regionId == 23686 || regionId == 23943) return Hotan;
            if (regionId == 26958 || regionId == 26959 || regionId == 26960 || regionId == 26702 || regionId == 26703 || regionId == 27214 || regionId == 27215) return Constantinople;
            if (regionId == 27243 || regionId == 27244 || regionId == 27499 || regionId == 27500) return Samarkand;
            if (regionId == 23087 || regionId == 23088 || regionId == 23089 || regionId == 23344 || regionId == 23345 || regionId == 23600 || regionId == 23602 || regionId == 23603) return Alexandria;
            // Region ids outside every set fall through to the X bands.
            return DetectContinentTown(worldX, worldY);
        }

        /// <summary>
        /// Splits the world by X alone, from east to west: X of 4780 or more is Jangan, 1400 up to
        /// 4780 is Donwhang, -3800 up to 1400 is Hotan, -8200 up to -3800 is Samarkand, -13500 up
        /// to -8200 is Constantinople, and anything lower is Alexandria. The first test that passes
        /// wins, so the thresholds must stay in descending order. For example, X = 3000 fails the
        /// first test and passes the second, giving Donwhang. A NaN fails every comparison and
        /// gives Alexandria.
        /// </summary>
        public static TownCatalog DetectContinentTown(float worldX, float worldY)
        {
            if (worldX >= 4780f) return Jangan;
            if (worldX >= 1400f) return Donwhang;
            if (worldX >= -3800f) return Hotan;
            if (worldX >= -8200f) return Samarkand;
            if (worldX >= -13500f) return Constantinople;
            return Alexandria;
        }

        /// <summary>
        /// Returns 0 to 4. A forcedTier from 0 to 4 wins outright. Any other value, including the
        /// default -1 and 5, falls through to level bands of 15: 0-14 gives 0, 15-29 gives 1, 30-44
        /// gives 2, 45-59 gives 3, and 60 or more gives 4. For example, level 33 with no forced
        /// tier gives 2. These bands start at 15, while the horse bands start at 30, so the two
        /// tier numbers differ for the same level.
        /// </summary>
        public byte PickTierIndex(byte charLevel, int forcedTier = -1)
        {
            if (forcedTier >= 0 && forcedTier <= 4) return (byte)forcedTier;
            if (charLevel < 15) return 0;
            if (charLevel < 30) return 1;
            if (charLevel < 45) return 2;
            if (charLevel < 60) return 3;
            return 4;
        }
    }
}
