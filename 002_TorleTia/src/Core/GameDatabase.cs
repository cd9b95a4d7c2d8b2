/*
 * Holds the skill, item, monster, region and quest lookup tables, each keyed by id, and fills them
 * from the tab-separated readers here or from the archive reader, which receives this instance.
 * LoadUniversal reads the folder first, then calls the archive reader, then DetectCapAndDegree, so
 * the detected cap and degree cover items from both sources. Every add path runs the same static
 * classifiers, ClassifySkill and ClassifyItemKind, and falls back to PrettyName when no display
 * name is given. Each add replaces any earlier entry with the same id. Level experience and
 * mastery costs come from tables injected through the setters, with a built-in experience table
 * and a cost formula as fallbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TorleTia.Core
{
    /// <summary>Main game DB. Loadable from the Data/ folder (tab-separated Skill / Item / Mob / Region / Quest tables)
    /// and from the client MEDIA.pk2 via <c>MediaPk2Reader.LoadUniversalDatabaseFromPk2</c>.</summary>
    public sealed class GameDatabase
    {
        /// <summary>
        /// Keyed by skill id. Every add or load writes through the indexer, so a repeated id keeps
        /// only the last entry written.
        /// </summary>
        public readonly Dictionary<uint, SkillEntry> Skills = new Dictionary<uint, SkillEntry>();
        public readonly Dictionary<uint, ItemEntry> Items = new Dictionary<uint, ItemEntry>();
        public readonly Dictionary<uint, MobEntry> Mobs = new Dictionary<uint, MobEntry>();
        /// <summary>
        /// Keyed by the 16-bit region id whose low byte is X and high byte Z, the same split
        /// IsFortressRegion uses.
        /// </summary>
        public readonly Dictionary<ushort, RegionEntry> Regions = new Dictionary<ushort, RegionEntry>();
        /// <summary>
        /// Filled only by LoadRegions, for continents starting with FORT_. IsFortressRegion checks
        /// this set before its coordinate box.
        /// </summary>
        public readonly HashSet<ushort> FortressRegions = new HashSet<ushort>();
        /// <summary>
        /// Maps a quest id to a display name that has already been run through PrettyName with the
        /// QNO_ prefix.
        /// </summary>
        public readonly Dictionary<uint, string> Quests = new Dictionary<uint, string>();

        /// <summary>
        /// Null until a setter accepts a table. Every experience lookup then prefers it over
        /// DefaultLevelExpTable.
        /// </summary>
        private ulong[] _dynamicExpTable;
        /// <summary>
        /// Null until a setter accepts a table. It is indexed by the current mastery level, and a
        /// zero entry falls back to the cost formula.
        /// </summary>
        private uint[] _dynamicMasterySpTable;

        public bool LoadedFromMediaPk2 { get; set; }

        /// <summary>Level cap inferred from the highest item degree (80/90/100/110/120).</summary>
        public int DetectedCapLevel { get; private set; }

        /// <summary>Highest equipment degree found among loaded items (minimum 8).</summary>
        public int DetectedMaxDegree { get; private set; }

        /// <summary>
        /// A table that is null or holds 10 or fewer entries is ignored and the previous table
        /// stays, so a short or failed read cannot replace the current experience curve.
        /// </summary>
        public void SetDynamicLevelExpTable(ulong[] tbl)
        {
            if (tbl != null && tbl.Length > 10) _dynamicExpTable = tbl;
        }

        /// <summary>
        /// Uses the same guard as the experience setter: only an array longer than 10 replaces the
        /// current table.
        /// </summary>
        public void SetDynamicMasterySpTable(uint[] tbl)
        {
            if (tbl != null && tbl.Length > 10) _dynamicMasterySpTable = tbl;
        }

        /// <summary>Copy of the dynamic mastery SP table; empty when none is set.</summary>
        public uint[] GetMasterySpTableCopy()
        {
            // Returns a fresh empty array rather than null, so callers can iterate without a null
            // check.
            if (_dynamicMasterySpTable == null) return new uint[0];
            // Clone gives the caller its own array of values, so edits to it never reach the
            // stored table.
            return (uint[])_dynamicMasterySpTable.Clone();
        }

        /// <summary>SP cost to raise mastery from the given level (1→2 uses index 1).</summary>
        public uint GetMasterySpCostForUpgrade(int currentMasteryLevel)
        {
            // A level of zero or below has no upgrade cost.
            if (currentMasteryLevel <= 0) return 0;
            // A table entry is used only when the index is in range and the value is nonzero. A
            // zero slot counts as missing and drops to the formula below.
            if (_dynamicMasterySpTable != null && currentMasteryLevel < _dynamicMasterySpTable.Length
                && _dynamicMasterySpTable[currentMasteryLevel] > 0u)
                return _dynamicMasterySpTable[currentMasteryLevel];
            // Without a usable table entry, levels 1 to 5 cost a flat 2.
            if (currentMasteryLevel <= 5) return 2u;
            // Above level 5 the cost is the level squared divided by 3 in integer arithmetic, with
            // a floor of 4. Level 6 gives 36/3 = 12 and level 7 gives 49/3 = 16.
            return (uint)Math.Max(4, (currentMasteryLevel * currentMasteryLevel) / 3);
        }

        public uint GetMasterySpCost(int targetMasteryLevel)
        {
            // Reaching a target level costs the upgrade from the level below. Target 7 looks up
            // level 6, which gives 12 when no table entry applies. Target 1 or lower maps to level
            // 0 and costs 0.
            return GetMasterySpCostForUpgrade(Math.Max(0, targetMasteryLevel - 1));
        }

        /// <summary>Copy of the active level EXP table (dynamic when set, otherwise the default table).</summary>
        public ulong[] GetLevelExpTableCopy()
        {
            // Picks the injected table when one was accepted, otherwise the built-in one.
            // Returning a copy keeps callers from editing either.
            var src = _dynamicExpTable ?? DefaultLevelExpTable;
            var dst = new ulong[src.Length];
            Array.Copy(src, dst, src.Length);
            return dst;
        }

        public ulong GetMaxExpForLevel(byte level)
        {
            var tbl = _dynamicExpTable ?? DefaultLevelExpTable;
            // The table is indexed directly by level, so a valid level never reads index 0.
            if (level >= 1 && level < tbl.Length)
                return tbl[level];
            // Level 0 and any level past the end of the table both get the last entry.
            return tbl[tbl.Length - 1];
        }

        /// <summary>Refresh DetectedCapLevel/DetectedMaxDegree after DB load.</summary>
        public void DetectCapAndDegree()
        {
            // Starts at 8, so data with no matching equipment still reports degree 8 and cap 80.
            int maxDeg = 8;

            foreach (var item in Items.Values)
            {
                // Only items with Type2 equal to 1 count, the same value ClassifyItemKind uses for
                // its equipment branches.
                if (item.Type2 != 1) continue;
                // Item classes outside 1..42 are skipped before the degree math.
                if (item.ItemClass < 1 || item.ItemClass > 42) continue;
                // Codes starting with ITEM_FORT_ are left out of degree detection.
                if (item.Code != null && item.Code.StartsWith("ITEM_FORT_", StringComparison.OrdinalIgnoreCase)) continue;
                // Three consecutive item classes share one degree. Classes 1..3 give degree 1,
                // class 28 gives 27/3 + 1 = 10, and class 42 gives 14.
                var deg = (item.ItemClass - 1) / 3 + 1;
                // Degrees above 13 are ignored, so classes 40..42 (degree 14) never raise the
                // maximum.
                if (deg > maxDeg && deg <= 13) maxDeg = deg;
            }

            DetectedMaxDegree = maxDeg;
            // Degree 12 or 13 gives cap 120, 11 gives 110, 10 gives 100, 9 gives 90, and anything
            // else (only 8 can reach here) gives 80. For example, a highest class of 28 gives
            // degree 10 and cap 100.
            DetectedCapLevel = maxDeg >= 12 ? 120 : (maxDeg == 11 ? 110 : (maxDeg == 10 ? 100 : (maxDeg == 9 ? 90 : 80)));
        }

        /// <summary>Loads the fallback data folder, then the client MEDIA.pk2 tables.</summary>
        public bool LoadUniversal(string clientDir, string fallbackDataDir, string pk2Key = "169841", string cacheDir = null)
        {
            // The folder is optional. A blank or nonexistent path goes straight to the archive.
            if (!string.IsNullOrWhiteSpace(fallbackDataDir) && Directory.Exists(fallbackDataDir))
                LoadFromFolder(fallbackDataDir);

            // The archive reader is passed this instance, so anything it adds lands in the same
            // dictionaries the folder filled.
            bool loadedFromPk2 = MediaPk2Reader.LoadUniversalDatabaseFromPk2(clientDir, this, pk2Key, cacheDir);
            // Runs after both sources so the detected cap reflects items from either one.
            DetectCapAndDegree();
            // Reports success if the archive reader returned true or if at least one item is
            // present from any source, so a folder-only load still counts.
            return loadedFromPk2 || Items.Count > 0;
        }

        /// <summary>
        /// Each table file is optional because its loader returns early when the file is absent.
        /// The order of these calls does not matter, since each loader writes a different
        /// dictionary.
        /// </summary>
        public void LoadFromFolder(string dataDir)
        {
            LoadSkills(Path.Combine(dataDir, "skills_80.tsv"));
            LoadItems(Path.Combine(dataDir, "items_80.tsv"));
            LoadMobs(Path.Combine(dataDir, "mobs_80.tsv"));
            LoadRegions(Path.Combine(dataDir, "regions_80.tsv"));
            LoadQuests(Path.Combine(dataDir, "quests_80.tsv"));
        }

        private void LoadQuests(string path)
        {
            // A missing quest file leaves Quests unchanged.
            if (!File.Exists(path)) return;
            foreach (var line in File.ReadLines(path))
            {
                // Column 0 is the quest id and column 1 the quest code. Lines with fewer columns
                // or a non-numeric id, such as a header, are skipped.
                var cols = line.Split('\t');
                if (cols.Length < 2) continue;
                uint id;
                if (uint.TryParse(cols[0], out id))
                {
                    // A repeated id overwrites the earlier name.
                    Quests[id] = PrettyName(cols[1], "QNO_");
                }
            }
        }

        /// <summary>
        /// Turns an internal code into a title-cased display name. For example,
        /// "SKILL_CH_SWORD_CHAIN_A" with prefix "SKILL_CH_" becomes "SWORD_CHAIN_A" and then "Sword
        /// Chain A".
        /// </summary>
        private static string PrettyName(string code, string prefix)
        {
            // A null or empty code yields an empty name.
            if (string.IsNullOrEmpty(code)) return "";
            var s = code;
            // The prefix strip ignores case but applies only at the start of the string.
            if (!string.IsNullOrEmpty(prefix) && s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                s = s.Substring(prefix.Length);
            // These Replace calls are ordinal and case-sensitive, and they remove the markers
            // anywhere in the string, not only at the start.
            s = s.Replace("SKILL_CH_", "").Replace("MOB_CH_", "").Replace("MOB_WC_", "").Replace("MOB_OA_", "").Replace("MOB_TK_", "").Replace("MOB_DH_", "").Replace("ITEM_CH_", "").Replace("ITEM_ETC_", "");
            // Empty pieces are dropped, so doubled or trailing underscores leave no extra spaces.
            var parts = s.Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                var p = parts[i];
                // Pieces longer than one character get an uppercase first letter and a lowercase
                // rest, while single characters keep their case. For example,
                // "ITEM_ETC_HP_POTION_01" with prefix "ITEM_" becomes "Etc Hp Potion 01".
                if (p.Length > 1) parts[i] = char.ToUpperInvariant(p[0]) + p.Substring(1).ToLowerInvariant();
            }
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Maps a mastery id to a short label. Any id not listed, including 0, gets the default
        /// label "Genel".
        /// </summary>
        public static string MasteryLabel(int m)
        {
            switch (m)
            {
                case 257: return "Bicheon";
                case 258: return "Heuksal";
                case 259: return "Pacheon";
                case 273: return "Cold";
                case 274: return "Lightning";
                case 275: return "Fire";
                case 276: return "Force";
                case 513: return "Warrior";
                case 514: return "Wizard";
                case 515: return "Rogue";
                case 516: return "Warlock";
                case 517: return "Bard";
                case 518: return "Cleric";
                default: return "Genel";
            }
        }

        /// <summary>
        /// Assigns exactly one role by testing in a fixed order: passive, imbue, resurrection,
        /// heal, buff, then attack. The first match wins, so a non-targeted code containing "_HEAL"
        /// becomes Heal, not Buff.
        /// </summary>
        public static void ClassifySkill(string code, int act, bool isImbue, bool tgt, out SkillRole role, out bool isPartyBuff)
        {
            isPartyBuff = false;
            // An act value of 0 makes the skill Passive regardless of its code or imbue flag.
            if (act == 0) { role = SkillRole.Passive; return; }
            if (isImbue) { role = SkillRole.Imbue; return; }
            // The code tests are case-insensitive substring searches, so the markers can appear
            // anywhere in the code.
            if (code.IndexOf("RESURRECTION", StringComparison.OrdinalIgnoreCase) >= 0 ||
                code.IndexOf("REVIVAL", StringComparison.OrdinalIgnoreCase) >= 0 ||
                code.IndexOf("_REVERSE_", StringComparison.OrdinalIgnoreCase) >= 0) { role = SkillRole.Res; return; }

            if (code.IndexOf("SELFHEAL", StringComparison.OrdinalIgnoreCase) >= 0 ||
                code.IndexOf("_HEAL", StringComparison.OrdinalIgnoreCase) >= 0 ||
                code.IndexOf("_CURE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                code.IndexOf("HARMONY", StringComparison.OrdinalIgnoreCase) >= 0 ||
                code.IndexOf("CLERIC_RECOVERY", StringComparison.OrdinalIgnoreCase) >= 0 ||
                code.IndexOf("CLERIC_HEALING", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                role = SkillRole.Heal;
                // Among heals, only HARMONY and the two cleric group heals get the party flag.
                // Codes matched only by "_HEAL", "_CURE" or SELFHEAL keep it false.
                isPartyBuff = code.IndexOf("HARMONY", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              code.IndexOf("CLERIC_RECOVERY", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              code.IndexOf("CLERIC_HEALING", StringComparison.OrdinalIgnoreCase) >= 0;
                return;
            }

            // Any skill that needs no target is a buff, even if its code looks like an attack.
            // Targeted skills become buffs only when their code holds one of the listed markers.
            if (!tgt || (
                code.IndexOf("_SHIELD", StringComparison.OrdinalIgnoreCase) >= 0 ||
                code.IndexOf("_GYEONGGONG", StringComparison.OrdinalIgnoreCase) >= 0 ||
                code.IndexOf("_GANGGI", StringComparison.OrdinalIgnoreCase) >= 0 ||
                code.IndexOf("_GWANTONG", StringComparison.OrdinalIgnoreCase) >= 0 ||
                code.IndexOf("_CALL", StringComparison.OrdinalIgnoreCase) >= 0 ||
                code.IndexOf("BARD_SPEED", StringComparison.OrdinalIgnoreCase) >= 0 ||
                code.IndexOf("BARD_GUARD", StringComparison.OrdinalIgnoreCase) >= 0 ||
                code.IndexOf("BARD_MANA", StringComparison.OrdinalIgnoreCase) >= 0 ||
                code.IndexOf("BARD_BATTL", StringComparison.OrdinalIgnoreCase) >= 0 ||
                code.IndexOf("CLERIC_BLESS", StringComparison.OrdinalIgnoreCase) >= 0 ||
                code.IndexOf("CLERIC_HOLY", StringComparison.OrdinalIgnoreCase) >= 0 ||
                code.IndexOf("CLERIC_STR", StringComparison.OrdinalIgnoreCase) >= 0 ||
                code.IndexOf("CLERIC_INT", StringComparison.OrdinalIgnoreCase) >= 0 ||
                code.IndexOf("WARRIOR_FENCE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                code.IndexOf("WARRIOR_SCREEN", StringComparison.OrdinalIgnoreCase) >= 0 ||
                code.IndexOf("WARRIOR_PAIN", StringComparison.OrdinalIgnoreCase) >= 0 ||
                code.IndexOf("WARRIOR_FRENZY", StringComparison.OrdinalIgnoreCase) >= 0 ||
                code.IndexOf("WIZARD_LIFECONTROL", StringComparison.OrdinalIgnoreCase) >= 0 ||
                code.IndexOf("ROG_POISON", StringComparison.OrdinalIgnoreCase) >= 0 ||
                code.IndexOf("ROG_HASTE", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                role = SkillRole.Buff;
                // Only this subset of buff markers sets the party flag. A non-targeted skill with
                // none of them is a buff with the flag left false.
                isPartyBuff = code.IndexOf("WARRIOR_FENCE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              code.IndexOf("WARRIOR_SCREEN", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              code.IndexOf("WARRIOR_PAIN", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              code.IndexOf("CLERIC_STR", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              code.IndexOf("CLERIC_INT", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              code.IndexOf("CLERIC_BLESS", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              code.IndexOf("BARD_MANA", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              code.IndexOf("BARD_SPEED", StringComparison.OrdinalIgnoreCase) >= 0;
                return;
            }
            // Anything active, targeted and not matched by the lists above is an attack.
            role = SkillRole.Attack;
        }

        /// <summary>
        /// Maps the item type bytes, code and class to one ItemKind. Tests run top to bottom and
        /// the first match returns, so the order decides any overlap.
        /// </summary>
        public static ItemKind ClassifyItemKind(string code, byte t2, byte t3, byte t4, byte rarity, int cls)
        {
            // A null code becomes empty so the substring tests below never throw.
            if (code == null) code = "";
            // type2=3, type3=5: gold.
            if (code.IndexOf("GOLD", StringComparison.OrdinalIgnoreCase) >= 0 && t2 == 3 && t3 == 5)
                return ItemKind.Gold;
            // Type2 1 with Type3 7 is caught before the other equipment tests.
            if (t2 == 1 && t3 == 7) return ItemKind.JobSuit;
            // For Type2 3 and Type3 1, Type4 values 1, 2 and 3 return HP, MP and vigor potions
            // before any of the code-based pet checks run.
            if (t2 == 3 && t3 == 1 && t4 == 1) return ItemKind.HpPot;
            if (t2 == 3 && t3 == 1 && t4 == 2) return ItemKind.MpPot;
            if (t2 == 3 && t3 == 1 && t4 == 3) return ItemKind.Vigor;
            if (t2 == 3 && t3 == 2)
            {
                // Type4 6 or a CURE_ALL code is enough here. Other Type3 2 items fall through.
                if (t4 == 6 || code.IndexOf("CURE_ALL", StringComparison.OrdinalIgnoreCase) >= 0)
                    return ItemKind.UniversalPill;
            }

            // Quest-only items (ITEM_QNO_*) share type3=2/type4=1 with purification pills; they are excluded here.
            if (t2 == 3)
            {
                // The _PURIFICATION_ marker matches under any Type3. A Type3 2 / Type4 1 item
                // whose code starts with ITEM_QNO_ skips this branch, and with no other marker it
                // ends as Other.
                if ((t3 == 2 && t4 == 1 && !code.StartsWith("ITEM_QNO_", StringComparison.OrdinalIgnoreCase))
                    || code.IndexOf("_PURIFICATION_", StringComparison.OrdinalIgnoreCase) >= 0)
                    return ItemKind.PurificationPill;
            }
            if (t2 == 3 && t3 == 3)
            {
                // Type4 3 or a REVERSE_RETURN code returns here, so the plain return-scroll test
                // below only sees Type4 1 codes without that marker.
                if (t4 == 3 || code.IndexOf("REVERSE_RETURN", StringComparison.OrdinalIgnoreCase) >= 0)
                    return ItemKind.ReverseReturnScroll;
            }
            // Town return; reverse return (ITEM_ETC_SCROLL_REVERSE_RETURN) handled above.
            if (t2 == 3 && t3 == 3 && t4 == 1) return ItemKind.ReturnScroll;
            // Type4 2 counts as a horse scroll only when the code also contains COS_C_.
            if (t2 == 3 && t3 == 3 && t4 == 2 && code.IndexOf("COS_C_", StringComparison.OrdinalIgnoreCase) >= 0)
                return ItemKind.HorseScroll;
            if (t2 == 3 && t3 == 4)
            {
                // Type4 1 or 2 under Type3 4 is Arrow.
                if (t4 == 1 || t4 == 2) return ItemKind.Arrow;
            }
            if (t2 == 3 && t3 == 1)
            {
                // Reached for Type3 1 only when Type4 is not 1, 2 or 3, since those already
                // returned as potions.
                if (code.IndexOf("COS_P_REVIVAL", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    code.IndexOf("COS_P_REVIVE", StringComparison.OrdinalIgnoreCase) >= 0)
                    return ItemKind.PetRevive;
            }
            if (t2 == 3 && t3 == 2 && code.IndexOf("COS_P_CURE", StringComparison.OrdinalIgnoreCase) >= 0) return ItemKind.PetCure;
            if (t2 == 3 && t3 == 1)
            {
                // Type4 4 or either pet potion code marks a pet HP potion. Pet revive codes were
                // already taken just above.
                if (t4 == 4 || code.IndexOf("COS_HP_POTION", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    code.IndexOf("COS_P_POTION", StringComparison.OrdinalIgnoreCase) >= 0) return ItemKind.PetHp;
            }
            if (t2 == 3 && t3 == 1)
            {
                // Matches Type4 9 or a COS_P_HGP code.
                if (t4 == 9 || code.IndexOf("COS_P_HGP", StringComparison.OrdinalIgnoreCase) >= 0) return ItemKind.PetHgp;
            }
            // Equipment with rarity 2 or more is SosSomSun only when its code has _RARE or _SET_.
            // Otherwise it continues to the class-based equipment tests at the end.
            if (t2 == 1 && rarity >= 2)
            {
                if (code.IndexOf("_RARE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    code.IndexOf("_SET_", StringComparison.OrdinalIgnoreCase) >= 0)
                    return ItemKind.SosSomSun;
            }
            // Type3 10 splits by code into Elixir or LuckyPowder. Other Type3 10 codes fall
            // through.
            if (t2 == 3 && t3 == 10 && code.IndexOf("REINFORCE_RECIPE", StringComparison.OrdinalIgnoreCase) >= 0)
                return ItemKind.Elixir;
            if (t2 == 3 && t3 == 10 && code.IndexOf("REINFORCE_PROB_UP", StringComparison.OrdinalIgnoreCase) >= 0)
                return ItemKind.LuckyPowder;
            // These three checks look only at Type2 and the code, not at Type3 or Type4.
            if (t2 == 3 && code.IndexOf("ARCHEMY_RONDO", StringComparison.OrdinalIgnoreCase) >= 0)
                return ItemKind.Rondo;
            if (t2 == 3 && code.IndexOf("SOCKET_STONE", StringComparison.OrdinalIgnoreCase) >= 0)
                return ItemKind.SocketStone;
            if (t2 == 3 && code.IndexOf("REPAIR_HAMMER", StringComparison.OrdinalIgnoreCase) >= 0)
                return ItemKind.RepairHammer;
            // Matches either the exact type triple 3/13/6 or a resurrection scroll code under
            // Type2 3.
            if ((t2 == 3 && t3 == 13 && t4 == 6) ||
                (t2 == 3 && (code.IndexOf("RESURRECTION_SCROLL", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             code.IndexOf("SCROLL_RESURRECT", StringComparison.OrdinalIgnoreCase) >= 0)))
                return ItemKind.ResScroll;
            // Type4 8 under Type3 1 is ZerkPotion unless the code starts with ITEM_QNO_.
            if (t2 == 3 && t3 == 1 && t4 == 8 && !code.StartsWith("ITEM_QNO_", StringComparison.OrdinalIgnoreCase))
                return ItemKind.ZerkPotion;
            if (t2 == 3 && (code.IndexOf("TREASURE_BOX", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             code.IndexOf("MAGIC_CUBE", StringComparison.OrdinalIgnoreCase) >= 0))
                return ItemKind.TreasureBox;
            // Matches the type triple 3/13/16 or a NASRUN_EXTENSION code.
            if ((t2 == 3 && t3 == 13 && t4 == 16) || (t2 == 3 && code.IndexOf("NASRUN_EXTENSION", StringComparison.OrdinalIgnoreCase) >= 0))
                return ItemKind.DevilClock;
            // Needs the triple 3/13/1 and a speed marker in the code.
            if (t2 == 3 && t3 == 13 && t4 == 1 &&
                (code.IndexOf("SPEED", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 code.IndexOf("MOVE_SPEED", StringComparison.OrdinalIgnoreCase) >= 0))
                return ItemKind.SpeedDrug;
            // The remaining Type2 3 items are split only by Type3: 11 and 9 here, and every other
            // value reaches Other.
            if (t2 == 3 && t3 == 11) return ItemKind.Tablet8DG;
            if (t2 == 3 && t3 == 9) return ItemKind.Quest;
            // Equipment goes through Avatar (Type3 13), then DevilSpirit (Type3 14), then Equip8DG
            // for item class 22 or above, and TrashEquip for anything lower. For example, t2 1, t3
            // 2, rarity 0 gives Equip8DG at class 25 and TrashEquip at class 10.
            if (t2 == 1 && t3 == 13) return ItemKind.Avatar;
            if (t2 == 1 && t3 == 14) return ItemKind.DevilSpirit;
            if (t2 == 1 && cls >= 22) return ItemKind.Equip8DG;
            if (t2 == 1) return ItemKind.TrashEquip;
            return ItemKind.Other;
        }

        /// <summary>
        /// Builds a full SkillEntry from raw values and stores it under id, replacing any entry
        /// already there. Role, party flag, AoE, down and knockdown flags, and names are derived
        /// here rather than passed in.
        /// </summary>
        public void AddOrUpdateSkill(uint id, string grp, string code, int lvl, int mId, int reqLvl, int reuse, int cast, int durMs, int actRange, bool tgt, int act, bool isImbue, bool tgtSelf, string rawName, string skIcon,
            int reqLearnSp = 0,
            uint reqLearnSkill1 = 0, int reqLearnSkillLvl1 = 0,
            int groupId = 0, int basicAct = 0, int prepMs = 0, int actCastMs = 0, int actDurMs = 0,
            int reqM2 = 0, int reqMLv2 = 0, int reqStr = 0, int reqInt = 0,
            uint reqSk2 = 0, int reqSk2Lv = 0, uint reqSk3 = 0, int reqSk3Lv = 0,
            byte reqRace = 3, byte reqWep1 = 0xFF, byte reqWep2 = 0xFF, int consumeHp = 0, int consumeMp = 0,
            bool reqShield = false, byte reqShieldT4 = 0, byte reqReqiWepT4 = 0)
        {
            // A zero basicAct takes act when act is nonzero, and 2 otherwise.
            if (basicAct == 0) basicAct = (act != 0 ? act : 2);
            SkillRole role; bool isPartyBuff;
            // A null code is treated as empty.
            code = code ?? "";
            ClassifySkill(code, act, isImbue, tgt, out role, out isPartyBuff);
            // A nonblank raw name is trimmed and used. Otherwise the group code is prettified,
            // stripping SKILL_EU_ when the code starts with it and SKILL_CH_ otherwise.
            var name = !string.IsNullOrWhiteSpace(rawName) ? rawName.Trim() : PrettyName(grp, (code.StartsWith("SKILL_EU_", StringComparison.OrdinalIgnoreCase) ? "SKILL_EU_" : "SKILL_CH_"));
            // AoE comes only from code markers. A code such as "SKILL_CH_SPEAR_ROUNDAREA" matches
            // through "_ROUND".
            bool aoe = code.IndexOf("_ROUND", StringComparison.OrdinalIgnoreCase) >= 0 || code.IndexOf("_AREA", StringComparison.OrdinalIgnoreCase) >= 0 || code.IndexOf("ROUNDAREA", StringComparison.OrdinalIgnoreCase) >= 0 || code.IndexOf("FRONTAREA", StringComparison.OrdinalIgnoreCase) >= 0 || code.IndexOf("_STORM_", StringComparison.OrdinalIgnoreCase) >= 0 || code.IndexOf("_BINGHA_", StringComparison.OrdinalIgnoreCase) >= 0 || code.IndexOf("_FIREBALL_", StringComparison.OrdinalIgnoreCase) >= 0 || code.IndexOf("_METEOR", StringComparison.OrdinalIgnoreCase) >= 0 || code.IndexOf("_BLIZZARD", StringComparison.OrdinalIgnoreCase) >= 0 || code.IndexOf("_QUAKE", StringComparison.OrdinalIgnoreCase) >= 0;
            // The down-attack and knockdown flags also come only from code substrings.
            bool dwn = code.IndexOf("DOWNATTACK", StringComparison.OrdinalIgnoreCase) >= 0 || code.IndexOf("SMASH_B", StringComparison.OrdinalIgnoreCase) >= 0 || code.IndexOf("DOWN_ATTACK", StringComparison.OrdinalIgnoreCase) >= 0;
            bool kwn = code.IndexOf("KNOCKDOWN", StringComparison.OrdinalIgnoreCase) >= 0 || code.IndexOf("SWORD_SMASH_A", StringComparison.OrdinalIgnoreCase) >= 0;
            // DisplayName appends the level when it is positive, so raw name "Chain" at level 3
            // gives "Chain Lv.3". RawName keeps the name without the level.
            Skills[id] = new SkillEntry
            {
                Id = id, GroupId = groupId, Group = grp ?? "", Code = code ?? "", Level = lvl, MasteryId = mId, ReqMasteryLvl = reqLvl,
                ReqCommonMastery2 = reqM2, ReqCommonMasteryLevel2 = reqMLv2, ReqCommonStr = reqStr, ReqCommonInt = reqInt,
                ReqLearnSp = reqLearnSp, ReqLearnSkill1 = reqLearnSkill1, ReqLearnSkillLevel1 = reqLearnSkillLvl1,
                ReqLearnSkill2 = reqSk2, ReqLearnSkillLevel2 = reqSk2Lv, ReqLearnSkill3 = reqSk3, ReqLearnSkillLevel3 = reqSk3Lv,
                ReqLearnRace = reqRace, ReqCastWeapon1 = reqWep1, ReqCastWeapon2 = reqWep2, RequiresShield = reqShield, ReqShieldType4 = reqShieldT4, ReqReqiWeaponType4 = reqReqiWepT4,
                BasicActivity = basicAct, PreparingTimeMs = prepMs, ActionCastingTimeMs = actCastMs, ActionDurationMs = actDurMs,
                ReuseDelayMs = reuse, CastTimeMs = cast, DurationMs = durMs, ActionRange = actRange, ConsumeHp = consumeHp, ConsumeMp = consumeMp,
                IsAoE = aoe, IsDownAttack = dwn, IsKnockdown = kwn, TargetSelf = tgtSelf, TargetRequired = tgt, IsActive = (act != 0), Role = role, IsPartyBuff = isPartyBuff,
                MasteryName = MasteryLabel(mId), RawName = name, DisplayName = name + (lvl > 0 ? " Lv." + lvl : ""), IconPath = skIcon ?? ""
            };
        }

        /// <summary>
        /// Follows the same replace-by-id pattern as skills. The kind comes from ClassifyItemKind,
        /// and the name falls back to PrettyName with the ITEM_ prefix.
        /// </summary>
        public void AddOrUpdateItem(uint id, string code, byte t1, byte t2, byte t3, byte t4, byte cashItem, byte rarity, int reqLvl, int cls, int maxStk, uint maxDur, string rawName, string itIcon)
        {
            var k = ClassifyItemKind(code ?? "", t2, t3, t4, rarity, cls);
            var name = !string.IsNullOrWhiteSpace(rawName) ? rawName.Trim() : PrettyName(code, "ITEM_");
            // Seal suffixes are added only to SosSomSun items whose name does not already mention
            // "Seal of".
            if (k == ItemKind.SosSomSun && name.IndexOf("Seal of", StringComparison.OrdinalIgnoreCase) < 0)
            {
                // Item class 31 and above gets a different suffix per grade. For example, _A_RARE
                // gives " (Seal of Nova)" at class 33 and " (Seal of Star)" at class 20. Codes
                // without _A_, _B_ or _C_RARE get no suffix.
                if (code.IndexOf("_C_RARE", StringComparison.OrdinalIgnoreCase) >= 0) name += (cls >= 31 ? " (Seal of Sun / Egypt)" : " (Seal of Sun)");
                else if (code.IndexOf("_B_RARE", StringComparison.OrdinalIgnoreCase) >= 0) name += (cls >= 31 ? " (Seal of Moon / Nova)" : " (Seal of Moon)");
                else if (code.IndexOf("_A_RARE", StringComparison.OrdinalIgnoreCase) >= 0) name += (cls >= 31 ? " (Seal of Nova)" : " (Seal of Star)");
            }
            Items[id] = new ItemEntry
            {
                Id = id, Code = code ?? "", Type1 = t1, Type2 = t2, Type3 = t3, Type4 = t4, CashItem = cashItem,
                Rarity = rarity, ReqLevel = reqLvl, ItemClass = cls, MaxStack = maxStk, MaxDurability = maxDur, Kind = k, DisplayName = name, IconPath = itIcon ?? ""
            };
        }

        /// <summary>
        /// Stores a mob under id, replacing any previous one. The name falls back to the code with
        /// MOB_ stripped.
        /// </summary>
        public void AddOrUpdateMob(uint id, string code, byte t2, byte t3, byte t4, byte rarity, int lvl, uint maxHp, string rawName)
        {
            var name = !string.IsNullOrWhiteSpace(rawName) ? rawName.Trim() : PrettyName(code, "MOB_");
            Mobs[id] = new MobEntry { Id = id, Code = code ?? "", Type2 = t2, Type3 = t3, Type4 = t4, Rarity = rarity, Level = lvl, MaxHp = maxHp, DisplayName = name };
        }

        /// <summary>
        /// Reads the skill file line by line. Lines with fewer than 13 columns or a non-numeric id,
        /// such as a header, are skipped. Columns 8, 10 and 13 are not read.
        /// </summary>
        private void LoadSkills(string path)
        {
            if (!File.Exists(path)) return;
            foreach (var line in File.ReadLines(path))
            {
                var cols = line.Split('\t');
                if (cols.Length < 13) continue;
                uint id;
                if (!uint.TryParse(cols[0], out id)) continue;
                // The fixed columns are 1 group, 2 code, 3 level, 4 mastery id, 5 required mastery
                // level, 6 reuse and 7 cast time. ParseInt turns blanks or text into 0.
                int lvl = ParseInt(cols[3]);
                int mId = ParseInt(cols[4]);
                int reqLvl = ParseInt(cols[5]);
                int reuse = ParseInt(cols[6]);
                int cast = ParseInt(cols[7]);
                // Column 9 is the target-required flag, column 11 the activity value and column 12
                // the imbue flag. Any nonzero number counts as true.
                bool tgt = ParseInt(cols[9]) != 0;
                int act = ParseInt(cols[11]);
                bool isImbue = ParseInt(cols[12]) != 0;
                var code = cols[2];
                SkillRole role; bool isPartyBuff;
                ClassifySkill(code, act, isImbue, tgt, out role, out isPartyBuff);
                // Trailing columns from 14 on are read only when the line is long enough. Shorter
                // lines get the derived defaults.
                var niceName = (cols.Length >= 15 && !string.IsNullOrWhiteSpace(cols[14])) ? cols[14].Trim() : PrettyName(cols[1], "SKILL_CH_");
                var skIcon = (cols.Length >= 16 && !string.IsNullOrWhiteSpace(cols[15])) ? cols[15].Trim() : "";
                int durMs = cols.Length >= 17 ? ParseInt(cols[16]) : 0;
                int actRange = cols.Length >= 18 ? ParseInt(cols[17]) : 0;
                // Uses column 18 when present. Otherwise it falls back to this marker list, which
                // needs _ROUND_ and _AREA_ with both underscores and omits the meteor, blizzard
                // and quake markers AddOrUpdateSkill checks.
                bool aoeF = cols.Length >= 19 ? (ParseInt(cols[18]) != 0) : (code.IndexOf("_ROUND_", StringComparison.OrdinalIgnoreCase) >= 0 || code.IndexOf("_AREA_", StringComparison.OrdinalIgnoreCase) >= 0 || code.IndexOf("_STORM_", StringComparison.OrdinalIgnoreCase) >= 0 || code.IndexOf("_BINGHA_", StringComparison.OrdinalIgnoreCase) >= 0 || code.IndexOf("_FIREBALL_", StringComparison.OrdinalIgnoreCase) >= 0);
                bool dwnF = cols.Length >= 20 ? (ParseInt(cols[19]) != 0) : (code.IndexOf("DOWNATTACK", StringComparison.OrdinalIgnoreCase) >= 0 || code.IndexOf("SMASH_B", StringComparison.OrdinalIgnoreCase) >= 0);
                bool kwnF = cols.Length >= 21 ? (ParseInt(cols[20]) != 0) : (code.IndexOf("KNOCKDOWN", StringComparison.OrdinalIgnoreCase) >= 0 || code.IndexOf("SWORD_SMASH_A", StringComparison.OrdinalIgnoreCase) >= 0);
                // Target-self defaults to false when column 21 is missing.
                bool targetSelf = cols.Length >= 22 ? (ParseInt(cols[21]) != 0) : false;
                // Unlike AddOrUpdateSkill, this path does not set the requirement, timing,
                // consumption or RawName fields.
                Skills[id] = new SkillEntry
                {
                    Id = id, Group = cols[1], Code = code, Level = lvl, MasteryId = mId, ReqMasteryLvl = reqLvl,
                    ReuseDelayMs = reuse, CastTimeMs = cast, DurationMs = durMs, ActionRange = actRange, IsAoE = aoeF, IsDownAttack = dwnF, IsKnockdown = kwnF, TargetSelf = targetSelf, TargetRequired = tgt, IsActive = (act != 0), Role = role, IsPartyBuff = isPartyBuff,
                    MasteryName = MasteryLabel(mId), DisplayName = niceName + (lvl > 0 ? " Lv." + lvl : ""), IconPath = skIcon
                };
            }
        }

        /// <summary>
        /// Reads the item file. Lines need at least 10 columns and a numeric id in column 0.
        /// </summary>
        private void LoadItems(string path)
        {
            if (!File.Exists(path)) return;
            foreach (var line in File.ReadLines(path))
            {
                var cols = line.Split('\t');
                if (cols.Length < 10) continue;
                uint id;
                if (!uint.TryParse(cols[0], out id)) continue;
                var code = cols[1];
                // Columns 2 to 6 are the four type bytes and rarity, each cast to byte after
                // parsing. Columns 7 to 9 are required level, item class and max stack.
                byte t1 = (byte)ParseInt(cols[2]), t2 = (byte)ParseInt(cols[3]), t3 = (byte)ParseInt(cols[4]), t4 = (byte)ParseInt(cols[5]), ra = (byte)ParseInt(cols[6]);
                int reqLvl = ParseInt(cols[7]), cls = ParseInt(cols[8]), maxStk = ParseInt(cols[9]);
                // Column 10 gives the cash flag when present. Otherwise the flag is 1 when the
                // code contains _MALL_, and 0 if not.
                byte catCashMall = (cols.Length >= 11) ? (byte)ParseInt(cols[10]) : ((code.StartsWith("ITEM_MALL_", StringComparison.OrdinalIgnoreCase) || code.IndexOf("_MALL_", StringComparison.OrdinalIgnoreCase) >= 0) ? (byte)1 : (byte)0);
                var k = ClassifyItemKind(code, t2, t3, t4, ra, cls);
                var nameC = (cols.Length >= 12 && !string.IsNullOrWhiteSpace(cols[11])) ? cols[11].Trim() : PrettyName(code, "ITEM_");
                // This path adds only the Sun, Moon and Star suffixes, without the item-class
                // split that AddOrUpdateItem applies.
                if (k == ItemKind.SosSomSun && nameC.IndexOf("Seal of", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    if (code.IndexOf("_C_RARE", StringComparison.OrdinalIgnoreCase) >= 0) nameC += " (Seal of Sun)";
                    else if (code.IndexOf("_B_RARE", StringComparison.OrdinalIgnoreCase) >= 0) nameC += " (Seal of Moon)";
                    else if (code.IndexOf("_A_RARE", StringComparison.OrdinalIgnoreCase) >= 0) nameC += " (Seal of Star)";
                }
                var icon = (cols.Length >= 13 && !string.IsNullOrWhiteSpace(cols[12])) ? cols[12].Trim() : "";
                // Column 13, when present, is the max durability. Otherwise it is 0.
                uint maxDur = (cols.Length >= 14) ? ParseUInt(cols[13]) : 0;
                Items[id] = new ItemEntry
                {
                    Id = id, Code = code, Type1 = t1, Type2 = t2, Type3 = t3, Type4 = t4, CashItem = catCashMall,
                    Rarity = ra, ReqLevel = reqLvl, ItemClass = cls, MaxStack = maxStk, MaxDurability = maxDur, Kind = k, DisplayName = nameC, IconPath = icon
                };
            }
        }

        /// <summary>
        /// Mob lines need 8 columns: id, code, three type bytes, rarity, level and max HP. The
        /// display name is always derived from the code.
        /// </summary>
        private void LoadMobs(string path)
        {
            if (!File.Exists(path)) return;
            foreach (var line in File.ReadLines(path))
            {
                var cols = line.Split('\t');
                if (cols.Length < 8) continue;
                uint id;
                if (!uint.TryParse(cols[0], out id)) continue;
                byte t2 = (byte)ParseInt(cols[2]), t3 = (byte)ParseInt(cols[3]), t4 = (byte)ParseInt(cols[4]), ra = (byte)ParseInt(cols[5]);
                int lv = ParseInt(cols[6]); uint maxH = ParseUInt(cols[7]);
                Mobs[id] = new MobEntry { Id = id, Code = cols[1], Type2 = t2, Type3 = t3, Type4 = t4, Rarity = ra, Level = lv, MaxHp = maxH, DisplayName = PrettyName(cols[1], "MOB_") };
            }
        }

        /// <summary>
        /// Region lines need 6 columns: id, X, Z, continent code, and a battlefield flag in column
        /// 5. Column 4 is not read.
        /// </summary>
        private void LoadRegions(string path)
        {
            if (!File.Exists(path)) return;
            foreach (var line in File.ReadLines(path))
            {
                var cols = line.Split('\t');
                if (cols.Length < 6) continue;
                ushort id;
                if (!ushort.TryParse(cols[0], out id)) continue;
                var contReg = cols[3];
                // AreaName is not set here, so GetAreaLabel uses the continent mapping for regions
                // loaded from the folder.
                Regions[id] = new RegionEntry { RegionId = id, X = (byte)ParseInt(cols[1]), Z = (byte)ParseInt(cols[2]), Continent = contReg, IsBattleField = ParseInt(cols[5]) != 0 };
                // A continent starting with FORT_, in any case, also registers the id as a
                // fortress region.
                if (contReg.StartsWith("FORT_", StringComparison.OrdinalIgnoreCase))
                {
                    FortressRegions.Add(id);
                }
            }
        }

        /// <summary>
        /// Unknown region ids return false. A known region qualifies only when it is not a
        /// battlefield and its continent does not start with FORT_.
        /// </summary>
        public bool IsSafeTownRegion(ushort regionId)
        {
            RegionEntry r;
            if (!Regions.TryGetValue(regionId, out r)) return false;
            return !r.IsBattleField && !r.Continent.StartsWith("FORT_", StringComparison.OrdinalIgnoreCase);
        }

        public bool IsFortressRegion(ushort regionId)
        {
            // Regions flagged from the table are checked first, then a fixed coordinate box that
            // works without loaded data.
            if (FortressRegions.Contains(regionId)) return true;
            
            // The low byte is X and the high byte is Z. Id 0x3C4A gives X 74 and Z 60, which falls
            // inside the box below.
            byte rx = (byte)(regionId & 0xFF);
            byte rz = (byte)(regionId >> 8);
            
            // Fortress box: X in [68..82], Z in [57..72]
            if (rx >= 68 && rx <= 82 && rz >= 57 && rz <= 72) return true;
            
            return false;
        }

        public string GetAreaLabel(ushort regionId)
        {
            // The fortress test runs first, so a fortress region never reports its own area name
            // or continent.
            if (IsFortressRegion(regionId)) return "Kale Bölgesi";
            RegionEntry r;
            if (Regions.TryGetValue(regionId, out r))
            {
                // An area name from the loaded data takes precedence over the continent mapping.
                if (!string.IsNullOrWhiteSpace(r.AreaName)) return r.AreaName;
                // Oasis_Kingdom splits by coordinates. X 140, Z 90 gives Hotan, and X 120, Z 90
                // gives Karakoram. Any Z of 97 or more gives Taklamakan.
                if (r.Continent == "Oasis_Kingdom")
                {
                    // Z below 97: Hotan (X above 131) or Karakoram; otherwise Taklamakan.
                    if (r.Z < 97) return (r.X > 131) ? "Hotan" : "Karakoram";
                    return "Taklamakan";
                }
                // These continent matches are exact and case-sensitive, unlike the FORT_ prefix
                // checks.
                if (r.Continent == "West_China") return "Donwhang";
                if (r.Continent == "CHINA") return "Jangan";
                if (r.Continent == "Thief Village") return "Thief Village";
                // Any other nonblank continent is returned as it is.
                if (!string.IsNullOrWhiteSpace(r.Continent)) return r.Continent;
            }
            // Reached for unknown ids and for known regions with neither area name nor continent.
            // Ids with the high bit set (32768 and up) get the dungeon label, and all others get
            // the generic world-map label.
            if (regionId >= 32768) return "Dungeon / Cave";
            return "Dünya Haritası";
        }

        /// <summary>
        /// A failed parse, including an empty or out-of-range value, gives 0, so a bad field never
        /// stops a load.
        /// </summary>
        private static int ParseInt(string s) { int v; return int.TryParse(s, out v) ? v : 0; }
        private static uint ParseUInt(string s) { uint v; return uint.TryParse(s, out v) ? v : 0u; }

        /// <summary>Fallback EXP table used when no dynamic table has been loaded.</summary>
        private static readonly ulong[] DefaultLevelExpTable = new ulong[]
        {
            100,118,470,1058,1880,2938,5640,9048,13160,17978,23500,34898,47940,62628,78960,96938,
            127840,161798,198810,238878,282000,351231,427755,512196,605232,707587,820046,943453,
            1078717,1226815,1388803,1595229,1818827,2060796,2322414,2605043,2910129,3239210,
            3593924,3976012,4387323,4869381,5382982,5929882,6511920,7131034,7789258,8488730,
            9231697,10020519,10857676,11857343,12913686,14029449,15207495,16450818,17762545,
            19145941,20604414,22141527,23760997,25933410,28214785,30609702,39747505,51493509,
            55474876,59648780,64023195,68606389,73406955,79345238,85573753,92104572,98950215,
            106123703,113638552,121508783,129748946,138374168,147400127,
            165000000UL, 184000000UL, 205000000UL, 228000000UL, 254000000UL, 282000000UL,
            314000000UL, 349000000UL, 388000000UL, 431000000UL, 480000000UL, 535000000UL,
            596000000UL, 664000000UL, 740000000UL, 825000000UL, 920000000UL, 1025000000UL,
            1145000000UL, 1280000000UL, 1450000000UL, 1640000000UL, 1860000000UL, 2110000000UL,
            2390000000UL, 2710000000UL, 3080000000UL, 3500000000UL, 3980000000UL, 4520000000UL,
            5150000000UL, 5870000000UL, 6700000000UL, 7650000000UL, 8740000000UL, 10000000000UL,
            11450000000UL, 13100000000UL, 15000000000UL, 17200000000UL
        };

        /// <summary>
        /// Build presets identified by Id. The match lists hold skill codes in the same form as the
        /// loaded Code values, and the EU presets leave ImbueMatch empty. Each preset carries its
        /// own default HP, MP and vigor percentages.
        /// </summary>
        public static readonly ChinaPreset[] Presets =
        {
            new ChinaPreset {
                Id = "heuksal", Title = "Heuksal Glaive", Subtitle = "STR · Fire + Light",
                ImbueMatch = "SKILL_CH_FIRE_GIGONGTA",
                BuffMatches = new[] { "SKILL_CH_FIRE_SHIELD", "SKILL_CH_LIGHTNING_GYEONGGONG", "SKILL_CH_FIRE_GANGGI", "SKILL_CH_SPEAR_SPIN" },
                AttackMatches = new[] { "SKILL_CH_SPEAR_FRONTAREA", "SKILL_CH_SPEAR_ROUNDAREA", "SKILL_CH_SPEAR_SHOOT", "SKILL_CH_SPEAR_PIERCE", "SKILL_CH_SPEAR_STUN" },
                DefaultHpPct = 72, DefaultMpPct = 55, DefaultVigorPct = 35
            },
            new ChinaPreset {
                Id = "bicheon", Title = "Bicheon Blade", Subtitle = "STR · Kalkan + Fire/Cold",
                ImbueMatch = "SKILL_CH_FIRE_GIGONGTA",
                BuffMatches = new[] { "SKILL_CH_FIRE_SHIELD", "SKILL_CH_COLD_GANGGI", "SKILL_CH_FIRE_GANGGI", "SKILL_CH_SWORD_SHIELD" },
                AttackMatches = new[] { "SKILL_CH_SWORD_CHAIN", "SKILL_CH_SWORD_DOWNATTACK", "SKILL_CH_SWORD_KNOCKDOWN", "SKILL_CH_SWORD_GEOMGI", "SKILL_CH_SWORD_SMASH" },
                DefaultHpPct = 70, DefaultMpPct = 55, DefaultVigorPct = 35
            },
            new ChinaPreset {
                Id = "pacheon", Title = "Pacheon Bow", Subtitle = "STR / Hibrit · Seri Atış",
                ImbueMatch = "SKILL_CH_FIRE_GIGONGTA",
                BuffMatches = new[] { "SKILL_CH_FIRE_SHIELD", "SKILL_CH_LIGHTNING_GYEONGGONG", "SKILL_CH_FIRE_GANGGI", "SKILL_CH_BOW_CALL" },
                AttackMatches = new[] { "SKILL_CH_BOW_CHAIN", "SKILL_CH_BOW_CRITICAL", "SKILL_CH_BOW_AREA", "SKILL_CH_BOW_NORMAL", "SKILL_CH_BOW_PIERCE" },
                DefaultHpPct = 75, DefaultMpPct = 60, DefaultVigorPct = 40
            },
            new ChinaPreset {
                Id = "nuker", Title = "INT Nuker", Subtitle = "Spear/Sword · Çift Nuke",
                ImbueMatch = "SKILL_CH_LIGHTNING_GIGONGTA",
                BuffMatches = new[] { "SKILL_CH_COLD_SHIELD", "SKILL_CH_LIGHTNING_GYEONGGONG", "SKILL_CH_LIGHTNING_GWANTONG", "SKILL_CH_COLD_GANGGI" },
                AttackMatches = new[] { "SKILL_CH_LIGHTNING_STORM", "SKILL_CH_FIRE_FIREBALL", "SKILL_CH_COLD_BINGHA", "SKILL_CH_LIGHTNING_CHUNDUNG", "SKILL_CH_SPEAR_ROUND" },
                DefaultHpPct = 78, DefaultMpPct = 65, DefaultVigorPct = 45
            },
            new ChinaPreset {
                Id = "force", Title = "Force Destek (CH)", Subtitle = "Parti Şifa + Oto Diriltme",
                ImbueMatch = "SKILL_CH_COLD_GIGONGTA",
                BuffMatches = new[] { "SKILL_CH_COLD_SHIELD", "SKILL_CH_LIGHTNING_GYEONGGONG", "SKILL_CH_COLD_GANGGI" },
                AttackMatches = new[] { "SKILL_CH_WATER_CURE", "SKILL_CH_WATER_HEAL", "SKILL_CH_SWORD_CHAIN", "SKILL_CH_SPEAR_ROUND" },
                DefaultHpPct = 80, DefaultMpPct = 65, DefaultVigorPct = 45
            },
            new ChinaPreset {
                Id = "eu_wiz_bard", Title = "Wizard / Bard (EU)", Subtitle = "INT · Yüksek AoE + Hız / Mana",
                ImbueMatch = "",
                BuffMatches = new[] { "SKILL_EU_WIZARD_LIFECONTROL", "SKILL_EU_BARD_SPEED", "SKILL_EU_BARD_BATTLAA", "SKILL_EU_BARD_GUARD" },
                AttackMatches = new[] { "SKILL_EU_WIZARD_EARTHA", "SKILL_EU_WIZARD_FIREA", "SKILL_EU_WIZARD_COLDA", "SKILL_EU_WIZARD_LIGHTNINGA" },
                DefaultHpPct = 80, DefaultMpPct = 60, DefaultVigorPct = 45
            },
            new ChinaPreset {
                Id = "eu_wiz_cleric", Title = "Wizard / Cleric (EU)", Subtitle = "INT · Kalkan + Recovery Division",
                ImbueMatch = "",
                BuffMatches = new[] { "SKILL_EU_WIZARD_LIFECONTROL", "SKILL_EU_CLERIC_RECOVERYA", "SKILL_EU_CLERIC_BLESS", "SKILL_EU_CLERIC_HOLY" },
                AttackMatches = new[] { "SKILL_EU_WIZARD_EARTHA", "SKILL_EU_WIZARD_FIREA", "SKILL_EU_WIZARD_COLDA", "SKILL_EU_WIZARD_LIGHTNINGA" },
                DefaultHpPct = 80, DefaultMpPct = 60, DefaultVigorPct = 45
            },
            new ChinaPreset {
                Id = "eu_war_cleric", Title = "Warrior / Cleric (EU)", Subtitle = "STR · 2H / Dual Axe + Tank Buff",
                ImbueMatch = "",
                BuffMatches = new[] { "SKILL_EU_WARRIOR_FRENZY", "SKILL_EU_WARRIOR_TWOHANDA_SHIELD", "SKILL_EU_CLERIC_RECOVERYA", "SKILL_EU_CLERIC_BLESS" },
                AttackMatches = new[] { "SKILL_EU_WARRIOR_TWOHANDA", "SKILL_EU_WARRIOR_DUALA", "SKILL_EU_WARRIOR_ONEHANDA" },
                DefaultHpPct = 72, DefaultMpPct = 50, DefaultVigorPct = 35
            },
            new ChinaPreset {
                Id = "eu_rogue_cleric", Title = "Rogue / Cleric (EU)", Subtitle = "STR · Crossbow / Dagger + Kritik",
                ImbueMatch = "",
                BuffMatches = new[] { "SKILL_EU_ROG_POISON", "SKILL_EU_ROG_HASTE", "SKILL_EU_CLERIC_RECOVERYA", "SKILL_EU_CLERIC_BLESS" },
                AttackMatches = new[] { "SKILL_EU_ROG_BOW", "SKILL_EU_ROG_DAGGER" },
                DefaultHpPct = 75, DefaultMpPct = 55, DefaultVigorPct = 40
            },
            new ChinaPreset {
                Id = "eu_cleric_bard", Title = "Cleric / Bard Destek (EU)", Subtitle = "Parti Şifa + Diriltme + Mana/Hız",
                ImbueMatch = "",
                BuffMatches = new[] { "SKILL_EU_CLERIC_RECOVERYA", "SKILL_EU_CLERIC_BLESS", "SKILL_EU_CLERIC_HOLY", "SKILL_EU_BARD_SPEED", "SKILL_EU_BARD_MANA" },
                AttackMatches = new[] { "SKILL_EU_CLERIC_OFFERING", "SKILL_EU_CLERIC_TRIAL", "SKILL_EU_BARD_HORROR" },
                DefaultHpPct = 80, DefaultMpPct = 65, DefaultVigorPct = 45
            }
        };

        /// <summary>
        /// Fixed farming spots, each with an id, a town name, spot coordinates and a default
        /// radius. LevelRange is kept as text rather than as numbers.
        /// </summary>
        public static readonly ChinaRouteInfo[] ReadyRoutes =
        {
            new ChinaRouteInfo { Id = "jangan_east",   Name = "Jangan Doğu",              LevelRange = "Lv. 1–20",   TownName = "Jangan",      SpotX = 6840, SpotY = 1150,  DefaultRadius = 50 },
            new ChinaRouteInfo { Id = "donwhang_west", Name = "Donwhang Çölü",            LevelRange = "Lv. 21–35",  TownName = "Donwhang",    SpotX = 3150, SpotY = 2070,  DefaultRadius = 55 },
            new ChinaRouteInfo { Id = "hotan_tarim",   Name = "Hotan & Tarim",            LevelRange = "Lv. 36–54",  TownName = "Hotan",       SpotX = 900,  SpotY = 120,   DefaultRadius = 55 },
            new ChinaRouteInfo { Id = "karakoram",     Name = "Karakoram Buz Gölü",       LevelRange = "Lv. 55–68",  TownName = "Hotan",       SpotX = -1520, SpotY = -280,  DefaultRadius = 55 },
            new ChinaRouteInfo { Id = "donwhang_cave", Name = "Donwhang Cave 1F–4F",      LevelRange = "Lv. 61–70",  TownName = "Donwhang",    SpotX = 2480, SpotY = 2640,  DefaultRadius = 45 },
            new ChinaRouteInfo { Id = "taklamakan",    Name = "Taklamakan Niya",          LevelRange = "Lv. 75–80",  TownName = "Hotan",       SpotX = -1320, SpotY = 2160,  DefaultRadius = 55 },
            new ChinaRouteInfo { Id = "roc_mountain",  Name = "Roc Mountain (90 Cap)",    LevelRange = "Lv. 81–90",  TownName = "Hotan",       SpotX = -3250, SpotY = 669,  DefaultRadius = 60 },
            new ChinaRouteInfo { Id = "samarkand",     Name = "Samarkand (EU/CH)",        LevelRange = "Lv. 20–40",  TownName = "Samarkand",   SpotX = -5150, SpotY = 2880, DefaultRadius = 55 },
            new ChinaRouteInfo { Id = "constantinople",Name = "Constantinople (EU)",      LevelRange = "Lv. 1–20",   TownName = "Constantinople",SpotX = -10650, SpotY = 2590, DefaultRadius = 55 },
            new ChinaRouteInfo { Id = "alex_salt",     Name = "Alexandria Salt (101–110)",LevelRange = "Lv. 101–110",TownName = "Alexandria",  SpotX = -16100, SpotY = -1250,DefaultRadius = 60 },
            new ChinaRouteInfo { Id = "alex_desert",   Name = "Alexandria Storm (105–110)",LevelRange = "Lv. 105–110",TownName = "Alexandria",  SpotX = -14850, SpotY = -2250,DefaultRadius = 60 },
            new ChinaRouteInfo { Id = "mirror_dim",    Name = "Mirror Dimension (111–120)",LevelRange = "Lv. 111–120",TownName = "Alexandria",  SpotX = -16640, SpotY = -360, DefaultRadius = 55 }
        };
    }
}
