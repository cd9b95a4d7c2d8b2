/*
 * Keeps per-item loot rules keyed by catalogue id and answers the pick, pet-pick, sell, store,
 * dismantle and drop questions from them. Pick questions fall back to config-driven category and
 * name-filter defaults when no rule exists. Every read and write of the rule dictionary takes the
 * bot's shared StateLock. The toggle and bulk helpers start from the stored rule or the effective
 * default, keep the flags exclusive of each other, and remove the stored rule when the result
 * equals the default. Serialize and Deserialize turn the rules into semicolon-separated id:letters
 * text and back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorleTia.Core
{
    public sealed class ItemFilterEngine
    {
        /// <summary>
        /// Supplies StateLock, Config and the item catalogue Db used throughout.
        /// </summary>
        private readonly BotEngine _bot;
        /// <summary>
        /// Keyed by RefObjId; every method here touches it only under _bot.StateLock, which outside
        /// code using this field directly should also hold.
        /// </summary>
        public readonly Dictionary<uint, ItemFilterRule> Rules = new Dictionary<uint, ItemFilterRule>();

        public ItemFilterEngine(BotEngine bot)
        {
            _bot = bot;
        }

        public void SetRule(ItemFilterRule rule)
        {
            // A null rule or id 0 is ignored; any existing rule for the same id is replaced.
            if (rule == null || rule.RefObjId == 0) return;
            lock (_bot.StateLock)
            {
                Rules[rule.RefObjId] = rule;
            }
        }

        public void RemoveRule(uint refObjId)
        {
            lock (_bot.StateLock)
            {
                Rules.Remove(refObjId);
            }
        }

        public bool TryGetRule(uint refObjId, out ItemFilterRule rule)
        {
            lock (_bot.StateLock)
            {
                // Hands back the stored instance itself, so changes the caller makes to it change
                // the stored rule.
                return Rules.TryGetValue(refObjId, out rule);
            }
        }

        /// <summary>
        /// Null means no explicit rule, so the caller should apply its own defaults; a rule gives
        /// true if either the character or the pet picks.
        /// </summary>
        public bool? ShouldPickOverride(uint refObjId)
        {
            ItemFilterRule r;
            if (TryGetRule(refObjId, out r))
            {
                return r.Pick || r.PetPick;
            }
            return null;
        }

        /// <summary>
        /// An explicit rule wins even when its PetPick is false; only without one are the category
        /// config and then the name filter tried. Example: an Elixir with no rule and
        /// LootElixirPowder on gives true.
        /// </summary>
        public bool ShouldPetPick(uint refObjId, ItemKind kind, string itemName = "")
        {
            ItemFilterRule r;
            if (TryGetRule(refObjId, out r))
            {
                return r.PetPick;
            }
            if (CategoryMatchesPickConfig(kind)) return true;
            return MatchesCustomLootFilter(itemName);
        }

        /// <summary>
        /// Same order as ShouldPetPick, but reads the character's Pick flag.
        /// </summary>
        public bool ShouldCharPick(uint refObjId, ItemKind kind, string itemName)
        {
            ItemFilterRule r;
            if (TryGetRule(refObjId, out r))
            {
                return r.Pick;
            }
            if (CategoryMatchesPickConfig(kind)) return true;
            return MatchesCustomLootFilter(itemName);
        }

        // Default categories from Quick Settings
        private bool CategoryMatchesPickConfig(ItemKind kind)
        {
            // Each config switch covers one kind or a pair of kinds.
            if (kind == ItemKind.SosSomSun) return _bot.Config.LootSosSomSun;
            if (kind == ItemKind.Elixir || kind == ItemKind.LuckyPowder) return _bot.Config.LootElixirPowder;
            if (kind == ItemKind.Equip8DG || kind == ItemKind.Tablet8DG) return _bot.Config.LootEquipAndTablet8DG;
            if (kind == ItemKind.Gold || kind == ItemKind.Quest) return _bot.Config.LootGoldAndQuest;
            // Any kind not listed above is never picked by category.
            return kind == ItemKind.TrashEquip && _bot.Config.LootTrash;
        }

        // Custom Loot Filter (comma or semicolon separated strings)
        private bool MatchesCustomLootFilter(string itemName)
        {
            // An empty filter or empty item name never matches.
            if (string.IsNullOrWhiteSpace(_bot.Config.CustomLootFilter) || string.IsNullOrEmpty(itemName)) return false;
            // Example: filter "elixir; ,Sun" splits into "elixir", " " and "Sun"; the blank entry
            // trims to nothing and is skipped, and "Sun" matches any name containing "sun" in any
            // case.
            string[] items = _bot.Config.CustomLootFilter.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var item in items)
            {
                string clean = item.Trim();
                if (clean.Length > 0 && itemName.IndexOf(clean, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        public bool IsProtectedEquipment(InventoryItem it)
        {
            // A missing item or one without catalogue metadata is never protected.
            if (it == null || it.Meta == null) return false;
            if (it.Meta.Kind == ItemKind.SosSomSun || it.Meta.Kind == ItemKind.JobSuit || it.Meta.Kind == ItemKind.Avatar || it.Meta.Kind == ItemKind.DevilSpirit)
                return true;

            // Keep +N / Blue 8DG settings
            if (it.Meta.Type2 == 1)
            {
                if (it.Meta.Type3 == 13 || it.Meta.Type3 == 14)
                    return true;

                // KeepPlusMin of 0 turns this check off; with KeepPlusMin 5, a +5 item is kept and
                // a +4 item is not.
                if (_bot.Config.KeepPlusMin > 0 && it.Plus >= _bot.Config.KeepPlusMin)
                    return true;

                // Applies only to Equip8DG items with at least one blue option, and only while
                // KeepBlue8Dg is on.
                if (_bot.Config.KeepBlue8Dg && it.Meta.Kind == ItemKind.Equip8DG && it.BlueCount > 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Sell, Store, Dismantle and Drop have no category fallback: without an explicit rule they
        /// are always false.
        /// </summary>
        public bool ShouldSell(uint refObjId)
        {
            ItemFilterRule r;
            return TryGetRule(refObjId, out r) && r.Sell;
        }

        public bool ShouldStore(uint refObjId)
        {
            ItemFilterRule r;
            return TryGetRule(refObjId, out r) && r.Store;
        }

        public bool ShouldDismantle(uint refObjId)
        {
            ItemFilterRule r;
            return TryGetRule(refObjId, out r) && r.Dismantle;
        }

        public bool ShouldDrop(uint refObjId)
        {
            ItemFilterRule r;
            return TryGetRule(refObjId, out r) && r.Drop;
        }

        // ---------- UI Panel Helpers ----------

        public static ItemFilterRule CreateDefaultRule(ItemEntry cur)
        {
            // Ignores Config: only SosSomSun items get pick, pet pick and store; a null entry
            // yields id 0 and an empty name.
            bool isSosSomSun = cur != null && cur.Kind == ItemKind.SosSomSun;
            return new ItemFilterRule
            {
                RefObjId = cur != null ? cur.Id : 0,
                DisplayName = cur != null ? cur.DisplayName : "",
                Pick = isSosSomSun,
                PetPick = isSosSomSun,
                Sell = false,
                Store = isSosSomSun,
                Dismantle = false,
                Drop = false
            };
        }

        /// <summary>
        /// Unlike CreateDefaultRule, pick and pet pick follow the loot config and name filter,
        /// while Store is still set only for SosSomSun; a null entry gives a rule with every field
        /// at its default.
        /// </summary>
        public ItemFilterRule CreateEffectiveDefaultRule(ItemEntry cur)
        {
            if (cur == null) return new ItemFilterRule();
            bool isSosSomSun = cur.Kind == ItemKind.SosSomSun;
            bool pickByDefault = CategoryMatchesPickConfig(cur.Kind) || MatchesCustomLootFilter(cur.DisplayName);

            return new ItemFilterRule
            {
                RefObjId = cur.Id,
                DisplayName = cur.DisplayName,
                Pick = pickByDefault,
                PetPick = pickByDefault,
                Sell = false,
                Store = isSosSomSun,
                Dismantle = false,
                Drop = false
            };
        }

        /// <summary>
        /// Returns the stored instance when one exists; otherwise a fresh default that is not added
        /// to Rules.
        /// </summary>
        public ItemFilterRule GetEffectiveRule(ItemEntry cur)
        {
            if (cur == null) return new ItemFilterRule();
            ItemFilterRule r;
            if (TryGetRule(cur.Id, out r))
                return r;
            return CreateEffectiveDefaultRule(cur);
        }

        /// <summary>
        /// Compares only the six flags, not id or name; because the default reads Config, a rule
        /// can stop matching after config changes.
        /// </summary>
        public bool MatchesEffectiveDefault(ItemEntry cur, ItemFilterRule r)
        {
            if (cur == null || r == null) return false;
            var defaultRule = CreateEffectiveDefaultRule(cur);
            return r.Pick == defaultRule.Pick &&
                   r.PetPick == defaultRule.PetPick &&
                   r.Sell == defaultRule.Sell &&
                   r.Store == defaultRule.Store &&
                   r.Dismantle == defaultRule.Dismantle &&
                   r.Drop == defaultRule.Drop;
        }

        // Returns the new enabled state of the toggled flag
        public bool ToggleSingleFlag(ItemEntry cur, string flagKey)
        {
            // Null entries and id 0 change nothing and report false.
            if (cur == null || cur.Id == 0) return false;
            bool newVal = false;
            lock (_bot.StateLock)
            {
                ItemFilterRule r;
                if (!Rules.TryGetValue(cur.Id, out r))
                {
                    // The default is built fresh and is stored only if it ends up differing from
                    // the default.
                    r = CreateEffectiveDefaultRule(cur);
                }

                // An unknown flagKey changes no flag and returns false, though a stored rule equal
                // to the default is still removed below.
                switch (flagKey)
                {
                    case "FLAG_PICK":
                        r.Pick = !r.Pick;
                        newVal = r.Pick;
                        // Turning any flag on clears the flags it conflicts with: picks clear
                        // Drop, Sell, Store and Dismantle clear each other and Drop, and Drop
                        // clears all the rest; turning a flag off never sets another.
                        if (newVal) r.Drop = false;
                        break;
                    case "FLAG_PET":
                        r.PetPick = !r.PetPick;
                        newVal = r.PetPick;
                        if (newVal) r.Drop = false;
                        break;
                    case "FLAG_SELL":
                        r.Sell = !r.Sell;
                        newVal = r.Sell;
                        if (newVal) { r.Store = false; r.Dismantle = false; r.Drop = false; }
                        break;
                    case "FLAG_STORE":
                        r.Store = !r.Store;
                        newVal = r.Store;
                        if (newVal) { r.Sell = false; r.Dismantle = false; r.Drop = false; }
                        break;
                    case "FLAG_DIS":
                        r.Dismantle = !r.Dismantle;
                        newVal = r.Dismantle;
                        if (newVal) { r.Sell = false; r.Store = false; r.Drop = false; }
                        break;
                    case "FLAG_DROP":
                        r.Drop = !r.Drop;
                        newVal = r.Drop;
                        if (newVal)
                        {
                            r.Pick = false;
                            r.PetPick = false;
                            r.Sell = false;
                            r.Store = false;
                            r.Dismantle = false;
                        }
                        break;
                }

                // Example: a SosSomSun item with LootSosSomSun on defaults to Pick, PetPick and
                // Store. FLAG_SELL sets Sell and clears Store, so the rule is stored; a second
                // FLAG_SELL clears Sell but Store stays false, so it still differs and stays
                // stored.
                if (MatchesEffectiveDefault(cur, r))
                {
                    Rules.Remove(cur.Id);
                }
                else
                {
                    Rules[cur.Id] = r;
                }
            }
            return newVal;
        }

        /// <summary>
        /// If every item already has the flag on, it is switched off for all; otherwise it is
        /// switched on for all. Returns the new state.
        /// </summary>
        public bool ToggleBulkFlag(IList<ItemEntry> items, string flagKey, out int affected)
        {
            affected = 0;
            if (items == null || items.Count == 0) return false;

            // Check if all are active currently
            bool allOriginallyActive = true;
            // This pass only reads stored or default rules and stores nothing.
            lock (_bot.StateLock)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    var cur = items[i];
                    // Skipped entries do not count against the all-active check; if every entry is
                    // skipped, the action becomes the Off variant.
                    if (cur == null || cur.Id == 0) continue;

                    ItemFilterRule r;
                    if (!Rules.TryGetValue(cur.Id, out r))
                    {
                        r = CreateEffectiveDefaultRule(cur);
                    }

                    bool isActive = false;
                    if (flagKey == "FLAG_PICK") isActive = r.Pick;
                    else if (flagKey == "FLAG_PET") isActive = r.PetPick;
                    else if (flagKey == "FLAG_SELL") isActive = r.Sell;
                    else if (flagKey == "FLAG_STORE") isActive = r.Store;
                    else if (flagKey == "FLAG_DIS") isActive = r.Dismantle;
                    else if (flagKey == "FLAG_DROP") isActive = r.Drop;

                    if (!isActive) { allOriginallyActive = false; break; }
                }
            }

            bool turnOn = !allOriginallyActive;
            // An unknown flagKey keeps ResetDefault, which removes the stored rules of all listed
            // items.
            BulkFilterAction action = BulkFilterAction.ResetDefault;
            if (flagKey == "FLAG_PICK") action = turnOn ? BulkFilterAction.PickOn : BulkFilterAction.PickOff;
            else if (flagKey == "FLAG_PET") action = turnOn ? BulkFilterAction.PetPickOn : BulkFilterAction.PetPickOff;
            else if (flagKey == "FLAG_SELL") action = turnOn ? BulkFilterAction.SellOn : BulkFilterAction.SellOff;
            else if (flagKey == "FLAG_STORE") action = turnOn ? BulkFilterAction.StoreOn : BulkFilterAction.StoreOff;
            else if (flagKey == "FLAG_DIS") action = turnOn ? BulkFilterAction.DismantleOn : BulkFilterAction.DismantleOff;
            else if (flagKey == "FLAG_DROP") action = turnOn ? BulkFilterAction.DropOn : BulkFilterAction.DropOff;

            affected = BulkApplyAction(items, action);

            return turnOn;
        }

        /// <summary>
        /// Returns how many entries were handled; for ResetDefault only entries that actually had a
        /// rule are counted.
        /// </summary>
        public int BulkApplyAction(IEnumerable<ItemEntry> items, BulkFilterAction action)
        {
            if (items == null) return 0;
            int affected = 0;
            lock (_bot.StateLock)
            {
                foreach (var cur in items)
                {
                    if (cur == null || cur.Id == 0) continue;

                    if (action == BulkFilterAction.ResetDefault)
                    {
                        if (Rules.Remove(cur.Id)) affected++;
                        continue;
                    }

                    ItemFilterRule r;
                    if (!Rules.TryGetValue(cur.Id, out r))
                    {
                        // Items without a rule start from the config-aware default, as in
                        // ToggleSingleFlag.
                        r = CreateEffectiveDefaultRule(cur);
                    }

                    switch (action)
                    {
                        case BulkFilterAction.PickOn: r.Pick = true; r.Drop = false; break;
                        case BulkFilterAction.PickOff: r.Pick = false; break;
                        case BulkFilterAction.PetPickOn: r.PetPick = true; r.Drop = false; break;
                        case BulkFilterAction.PetPickOff: r.PetPick = false; break;
                        case BulkFilterAction.SellOn: r.Sell = true; r.Store = false; r.Dismantle = false; r.Drop = false; break;
                        case BulkFilterAction.SellOff: r.Sell = false; break;
                        case BulkFilterAction.StoreOn: r.Store = true; r.Sell = false; r.Dismantle = false; r.Drop = false; break;
                        case BulkFilterAction.StoreOff: r.Store = false; break;
                        case BulkFilterAction.DismantleOn: r.Dismantle = true; r.Sell = false; r.Store = false; r.Drop = false; break;
                        case BulkFilterAction.DismantleOff: r.Dismantle = false; break;
                        case BulkFilterAction.DropOn:
                            r.Drop = true;
                            r.Pick = false;
                            r.PetPick = false;
                            r.Sell = false;
                            r.Store = false;
                            r.Dismantle = false;
                            break;
                        case BulkFilterAction.DropOff: r.Drop = false; break;
                        case BulkFilterAction.ClearAllFlags:
                            // ClearAllFlags stays stored as an override whenever the default has
                            // any flag set; otherwise the rule is removed.
                            r.Pick = false; r.PetPick = false; r.Sell = false; r.Store = false; r.Dismantle = false; r.Drop = false; break;
                    }

                    if (MatchesEffectiveDefault(cur, r))
                    {
                        Rules.Remove(cur.Id);
                    }
                    else
                    {
                        Rules[cur.Id] = r;
                    }
                    // Counted even when the result equals the default and the rule is removed.
                    affected++;
                }
            }
            return affected;
        }

        // ---------- Search Database Helpers ----------

        public List<ItemEntry> SearchDatabaseAll(string query, string category = "all")
        {
            // A null query becomes empty and applies no text filter.
            string q = (query ?? "").Trim();
            // The filters below only compose a lazy query; it runs at the final ToList.
            var items = _bot.Db.Items.Values as IEnumerable<ItemEntry>;

            // "all" or any unrecognised category applies no kind filter.
            if (category == "custom")
            {
                // The ids are copied under the lock because the lazy Where runs later, outside it.
                var customIds = new HashSet<uint>();
                lock (_bot.StateLock)
                {
                    foreach (var id in Rules.Keys)
                        customIds.Add(id);
                }
                items = items.Where(i => customIds.Contains(i.Id));
            }
            else if (category == "sos")
            {
                items = items.Where(i => i.Kind == ItemKind.SosSomSun);
            }
            else if (category == "elixir")
            {
                items = items.Where(i => i.Kind == ItemKind.Elixir || i.Kind == ItemKind.LuckyPowder);
            }
            else if (category == "8dg")
            {
                items = items.Where(i => i.Kind == ItemKind.Equip8DG || i.Kind == ItemKind.Tablet8DG);
            }
            else if (category == "stone")
            {
                // This category is chosen by the raw Type2/Type3 pair rather than by a kind.
                items = items.Where(i => i.Type2 == 3 && i.Type3 == 11);
            }
            else if (category == "pot")
            {
                items = items.Where(i => i.Kind == ItemKind.HpPot || i.Kind == ItemKind.MpPot || i.Kind == ItemKind.Vigor || i.Kind == ItemKind.UniversalPill || i.Kind == ItemKind.SpeedDrug);
            }
            else if (category == "trash")
            {
                items = items.Where(i => i.Kind == ItemKind.TrashEquip);
            }

            // An item matches on a name or code substring in any case, an exact id string, or a
            // friendly alias. Example: "sun" finds names containing "sun" plus every SosSomSun
            // item through the alias.
            if (!string.IsNullOrEmpty(q))
            {
                var qLower = q.ToLowerInvariant();
                items = items.Where(i =>
                    i.DisplayName.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    i.Code.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    i.Id.ToString().Equals(q) ||
                    MatchesFriendlyAlias(i, qLower)
                );
            }

            // Results are sorted by display name.
            return items.OrderBy(i => i.DisplayName).ToList();
        }

        // Capped wrapper around SearchDatabaseAll.
        public List<ItemEntry> SearchDatabase(string query, string category = "all", int maxResults = 80)
        {
            var all = SearchDatabaseAll(query, category);
            // A maxResults of zero or less means no cap.
            if (maxResults <= 0 || all.Count <= maxResults) return all;
            return all.GetRange(0, maxResults);
        }

        /// <summary>
        /// The whole lowercased query must equal an alias exactly; "hp" and "mp" both return HP, MP
        /// and Vigor potions alike.
        /// </summary>
        private static bool MatchesFriendlyAlias(ItemEntry i, string ql)
        {
            if (ql == "elixir" || ql == "eliksir" || ql == "iksir") return i.Kind == ItemKind.Elixir;
            if (ql == "powder" || ql == "lucky" || ql == "toz") return i.Kind == ItemKind.LuckyPowder;
            if (ql == "sos" || ql == "som" || ql == "sun" || ql == "sox" || ql == "seal") return i.Kind == ItemKind.SosSomSun;
            if (ql == "pot" || ql == "hp" || ql == "mp") return i.Kind == ItemKind.HpPot || i.Kind == ItemKind.MpPot || i.Kind == ItemKind.Vigor;
            if (ql == "vigor") return i.Kind == ItemKind.Vigor;
            if (ql == "pill") return i.Kind == ItemKind.UniversalPill;
            if (ql == "stone" || ql == "tas" || ql == "taş" || ql == "tablet") return i.Kind == ItemKind.Tablet8DG || (i.Type2 == 3 && i.Type3 == 11);
            if (ql == "rondo") return i.Kind == ItemKind.Rondo;
            if (ql == "speed" || ql == "hiz" || ql == "hız") return i.Kind == ItemKind.SpeedDrug;
            if (ql == "return" || ql == "scroll") return i.Kind == ItemKind.ReturnScroll;
            if (ql == "horse" || ql == "at" || ql == "binek") return i.Kind == ItemKind.HorseScroll;
            if (ql == "arrow" || ql == "ok") return i.Kind == ItemKind.Arrow;
            if (ql == "pet") return i.Kind == ItemKind.PetHp || i.Kind == ItemKind.PetHgp;
            if (ql == "8dg") return i.Kind == ItemKind.Equip8DG || i.Kind == ItemKind.Tablet8DG;
            return false;
        }

        /// <summary>
        /// Example: a rule for id 1234 with Pick and Store becomes "1234:PT"; a rule with no flags
        /// becomes "1234:". Display names are not saved.
        /// </summary>
        public string Serialize()
        {
            lock (_bot.StateLock)
            {
                return string.Join(";", Rules.Values.Select(r => 
                {
                    var sb = new System.Text.StringBuilder();
                    if (r.Pick) sb.Append('P');
                    if (r.PetPick) sb.Append('E');
                    if (r.Sell) sb.Append('S');
                    if (r.Store) sb.Append('T');
                    if (r.Dismantle) sb.Append('D');
                    if (r.Drop) sb.Append('X');
                    return $"{r.RefObjId}:{sb}";
                }));
            }
        }

        public void Deserialize(string raw)
        {
            lock (_bot.StateLock)
            {
                // Rules are cleared first, so empty input leaves no rules at all.
                Rules.Clear();
                if (string.IsNullOrWhiteSpace(raw)) return;
                var parts = raw.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var p in parts)
                {
                    int colon = p.IndexOf(':');
                    // An entry with no colon, or with the colon first, has no id and is skipped.
                    if (colon <= 0) continue;
                    uint id;
                    // Ids that fail to parse or are 0 are skipped.
                    if (!uint.TryParse(p.Substring(0, colon), out id) || id == 0) continue;
                    var flags = p.Substring(colon + 1);
                    // The name comes from the catalogue, or is "Item #id" if the id is unknown.
                    // Flag letters may appear in any order, other letters are ignored, and a
                    // repeated id keeps its last entry.
                    ItemEntry cur; _bot.Db.Items.TryGetValue(id, out cur);
                    Rules[id] = new ItemFilterRule
                    {
                        RefObjId = id,
                        DisplayName = cur != null ? cur.DisplayName : $"Item #{id}",
                        Pick = flags.IndexOf('P') >= 0,
                        PetPick = flags.IndexOf('E') >= 0,
                        Sell = flags.IndexOf('S') >= 0,
                        Store = flags.IndexOf('T') >= 0,
                        Dismantle = flags.IndexOf('D') >= 0,
                        Drop = flags.IndexOf('X') >= 0
                    };
                }
            }
        }
    }
}
