/*
 * Holds the database records the bot works from (skills, items, mobs, regions, presets), a helper
 * that turns magic-option ids into display labels, and BotConfig, the per-profile settings. Saving
 * walks the public fields through reflection, formats each value, and then appends the free Extra
 * keys. Loading, importing and resetting all go through ApplyValues: it first returns every field
 * to the value of a fresh instance, then applies the parsed pairs. Any key that is not a field
 * lands in Extra. The password passes through DPAPI on every save and load, and the last cipher
 * text is cached so unchanged settings serialize to the same text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorleTia.Core
{
    /// <summary>
    /// Each test checks fixed id ranges. The ranges don't overlap, so the order in GetBlueLabel
    /// doesn't change the result. An id outside them all, such as 0x42, gets "".
    /// </summary>
    public static class MagicOptClassifier
    {
        public static bool IsAstral(uint id) { return (id >= 0xD4 && id <= 0xDF) || id == 0x61737472u; }
        public static bool IsImmortal(uint id) { return (id >= 0x2F && id <= 0x34) || (id >= 0xC2 && id <= 0xC7) || id == 0x61746861u; }
        public static bool IsSteady(uint id) { return (id >= 0x35 && id <= 0x3A) || (id >= 0xC8 && id <= 0xCD) || id == 0x736F6C69u; }
        public static bool IsLucky(uint id) { return (id >= 0x3B && id <= 0x40) || (id >= 0xCE && id <= 0xD3) || id == 0x6C75636Bu; }
        public static bool IsStr(uint id) { return (id >= 0x0B && id <= 0x10) || (id >= 0x44 && id <= 0x49); }
        public static bool IsInt(uint id) { return (id >= 0x05 && id <= 0x0A) || (id >= 0x4A && id <= 0x4F); }
        public static bool IsHp(uint id) { return (id >= 0x8C && id <= 0x97); }
        public static bool IsMp(uint id) { return (id >= 0x98 && id <= 0xA3); }
        public static bool IsDur(uint id) { return (id >= 0x50 && id <= 0x5B); }
        public static bool IsHr(uint id) { return (id >= 0x5C && id <= 0x67); }
        public static bool IsEr(uint id) { return (id >= 0x80 && id <= 0x8B); }
        public static bool IsBlock(uint id) { return (id >= 0x68 && id <= 0x73); }
        public static bool IsCrit(uint id) { return (id >= 0x74 && id <= 0x7F); }

        /// <summary>
        /// Example: id 0x0C with val 5 falls in the STR range and gives "STR +5".
        /// </summary>
        public static string GetBlueLabel(uint id, uint val)
        {
            if (IsAstral(id)) return $"Astral ({val})";
            if (IsImmortal(id)) return $"Immortal ({val})";
            if (IsLucky(id)) return $"Lucky +{val}%";
            if (IsSteady(id)) return $"Steady ({val})";
            if (IsStr(id)) return $"STR +{val}";
            if (IsInt(id)) return $"INT +{val}";
            if (IsHp(id)) return $"HP +{val}";
            if (IsMp(id)) return $"MP +{val}";
            if (IsDur(id)) return $"Durability +{val}%";
            if (IsHr(id)) return $"Attack Rate +{val}%";
            if (IsEr(id)) return $"Parry +{val}%";
            if (IsBlock(id)) return $"Block +{val}%";
            if (IsCrit(id)) return $"Critical +{val}";
            return "";
        }
    }

    /// <summary>
    /// One skill level from the database, read by AutoSkillUpController for grouping, costs and
    /// prerequisites.
    /// </summary>
    public sealed class SkillEntry
    {
        public uint Id;
        public int GroupId;
        public string Group;
        public string Code;
        public int Level;
        public int MasteryId;
        public int ReqMasteryLvl;
        public int ReqCommonMastery2;
        public int ReqCommonMasteryLevel2;
        public int ReqCommonStr;
        public int ReqCommonInt;
        /// <summary>
        /// 3 counts as any race in IsPrerequisiteMetLocked; there only 1 (European) and 0 are
        /// compared otherwise.
        /// </summary>
        public byte ReqLearnRace = 3;
        public int ReqLearnSp;
        public uint ReqLearnSkill1;
        public int ReqLearnSkillLevel1;
        public uint ReqLearnSkill2;
        public int ReqLearnSkillLevel2;
        public uint ReqLearnSkill3;
        public int ReqLearnSkillLevel3;
        public bool RequiresShield;
        public byte ReqCastWeapon1 = 0xFF;
        public byte ReqCastWeapon2 = 0xFF;
        public byte ReqShieldType4;
        public byte ReqReqiWeaponType4;
        public int BasicActivity;
        public int PreparingTimeMs, ActionCastingTimeMs, ActionDurationMs, ReuseDelayMs;
        public int CastTimeMs, DurationMs, ActionRange, ConsumeHp, ConsumeMp;
        public bool IsAoE, IsDownAttack, IsKnockdown, TargetSelf, TargetRequired, IsActive, IsPartyBuff;
        public SkillRole Role;
        public string DisplayName, RawName, MasteryName, IconPath;
        /// <summary>
        /// Mastery ids 513 through 518 inclusive.
        /// </summary>
        public bool IsEuropean => MasteryId >= 513 && MasteryId <= 518;
        public override string ToString() => DisplayName;
    }

    public sealed class ItemEntry
    {
        public uint Id;
        public string Code;
        public byte Type1, Type2, Type3, Type4, CashItem, Rarity;
        public int ReqLevel, ItemClass, MaxStack;
        public uint MaxDurability;
        public ItemKind Kind;
        public string DisplayName, IconPath;

        /// <summary>
        /// Two-handed only for Type2 1 and Type3 6, with Type4 in the listed set.
        /// </summary>
        public bool IsTwoHandedWeapon =>
            Type2 == 1 && Type3 == 6 &&
            (Type4 == 4 || Type4 == 5 || Type4 == 6 || Type4 == 8 || Type4 == 9 || Type4 == 11 || Type4 == 12 || Type4 == 13 || Type4 == 14 || Type4 == 16);

        /// <summary>
        /// Packs the types into 16 bits. Cash flag at bit 0, Type1 from bit 2, Type2 from 5, Type3
        /// from 7, Type4 from 11. Example: Type1 3, Type2 1, Type3 6, Type4 4, not cash gives 12 +
        /// 32 + 768 + 8192 = 9004.
        /// </summary>
        public ushort UseTypeCode => (ushort)((Type4 << 11) | (Type3 << 7) | (Type2 << 5) | (Type1 << 2) | (CashItem == 0 ? 0 : 1));
    }

    public sealed class MobEntry
    {
        public uint Id;
        public string Code, DisplayName;
        public byte Type2, Type3, Type4, Rarity;
        public int Level;
        public uint MaxHp;

        /// <summary>
        /// Monster, NPC and pet are told apart by Type3 under Type2 2; a mob is unique when its
        /// Rarity is 3.
        /// </summary>
        public bool IsMonster => Type2 == 2 && Type3 == 1;
        public bool IsNpc => Type2 == 2 && Type3 == 2;
        public bool IsCosPet => Type2 == 2 && Type3 == 3;
        public bool IsUnique => Rarity == 3;
    }

    public sealed class RegionEntry
    {
        public ushort RegionId;
        public byte X, Z;
        public string Continent, AreaName;
        public bool IsBattleField;
    }

    public sealed class ChinaPreset
    {
        public string Id, Title, Subtitle, ImbueMatch;
        public string[] BuffMatches, AttackMatches;
        public int DefaultHpPct, DefaultMpPct, DefaultVigorPct;
    }

    /// <summary>
    /// Settings of one profile. The public fields and the free keys in Extra are stored as flat
    /// UTF-8 Key=Value lines: fields in declaration order, then Extra sorted by key, numbers in the
    /// invariant culture, so equal settings always give the same text (autosave and undo compare
    /// it). Lists are comma-joined ids, dictionaries "id:Value" pairs. Loading starts from the
    /// defaults; missing keys and blank or unreadable numbers keep them. RecordedRoute is kept in its own
    /// .route file and is left alone here.
    /// </summary>
    public sealed class BotConfig
    {
        // Profile and login
        public string ActiveProfileName = "Varsayılan";
        public string PresetId = "heuksal";
        public bool AutoLoginEnabled;
        public string AutoLoginUser = "";
        /// <summary>Kept in plain text in memory; the file holds it encrypted with DPAPI for the current Windows user.</summary>
        public string AutoLoginPass = "";
        public string AutoSelectCharName = "";
        public bool AutoReconnectOnDc;
        public bool AutoStartBotAfterLogin;
        public bool LowCpuTrayMode = true;
        public bool DesktopToastEnabled;

        // Protection
        public bool AutoPotEnabled = true;
        /// <summary>
        /// Percent thresholds; the file stores them as plain invariant numbers.
        /// </summary>
        public int HpPotPercent = 72;
        public int MpPotPercent = 55;
        public int VigorPercent = 35;
        public bool AutoUniversalPill;
        public bool AutoSpeedDrug;
        public bool AutoWeaponSwapEnabled;
        public byte SecondaryWeaponSlot;
        public byte SecondaryShieldSlot;
        public bool AutoForceRes;
        public bool AutoForceHeal;

        // Skills and combat
        public readonly List<uint> AttackSkillIds = new List<uint>();
        public readonly List<uint> BuffSkillIds = new List<uint>();
        public readonly List<uint> EmergencyBuffSkillIds = new List<uint>();
        public uint ImbueSkillId;
        /// <summary>
        /// Saved as "id:Name" pairs sorted by id and read back by enum name, ignoring case.
        /// </summary>
        public readonly Dictionary<uint, SkillTargetFilter> SkillTargetFilters = new Dictionary<uint, SkillTargetFilter>();
        public readonly Dictionary<uint, MobPreference> MobPreferences = new Dictionary<uint, MobPreference>();
        public bool AoESkillPriority;
        public bool AutoDownAttackOnKnockdown;
        public int MobFinisherHpPercent;
        public bool DefendSelfFirst;
        public bool KsProtectionEnabled;
        public bool PrioritizeGiant;
        public bool SkipGiantMobs;
        public bool SkipPartyMobs;
        public bool SkipUniqueMobs;
        /// <summary>off|instant|giant|lowhp|surrounded; null falls back to ZerkOnGiantOrUnique.</summary>
        public string ZerkMode;
        public bool ZerkOnGiantOrUnique;

        // Training area, route and trace
        public bool AreaConfigured;
        public float AreaCenterX;
        public float AreaCenterY;
        /// <summary>
        /// Default training radius of 55.
        /// </summary>
        public int AreaRadiusMeters = 55;
        public string SelectedRouteId = "";
        public bool TraceEnabled;
        public string TraceTargetName = "";

        // Loot and items
        public bool LootSosSomSun;
        public bool LootElixirPowder;
        public bool LootEquipAndTablet8DG;
        public bool LootGoldAndQuest;
        public bool LootTrash;
        public string CustomLootFilter = "";
        public bool KeepBlue8Dg;
        public int KeepPlusMin;

        // Pets and transport
        public bool AutoAttackPetEnabled;
        public bool AutoPetFeed;
        public int PetHpPercent = 50;
        public int PetHgpPercent = 50;
        public bool AutoHorseOnRoute;

        // Town
        public bool AutoReturnAfterDeath;
        public bool ReturnLowArrow;
        public bool ReturnPickPetFull;
        public bool StopAfterTownReturn;
        public bool UseReverseReturnToSpot;
        public bool AutoDismantleInTown;
        public bool StoreGoldEnabled;
        /// <summary>
        /// Kept as ulong, so it round-trips amounts above int range.
        /// </summary>
        public ulong KeepGoldAmount;
        /// <summary>-1 picks the tier from the character level.</summary>
        public int TownPotTier = -1;
        public int TownBuyHpTarget;
        public int TownBuyMpTarget;
        public int TownBuyPillTarget;
        public int TownBuyArrowTarget;
        public int TownBuyReturnTarget;
        public int TownBuySpeedDrugTarget;
        public int TownBuyHorseTarget;
        public int TownBuyPetHpTarget;
        public int TownBuyPetHgpTarget;

        // Party and chat
        public bool AutoAcceptParty;
        public bool AutoPartyInviteEnabled;
        public bool AutoPartyMatchEnabled;
        /// <summary>
        /// Party-match level range, 1 to 120 by default.
        /// </summary>
        public int PartyMatchMinLevel = 1;
        public int PartyMatchMaxLevel = 120;
        public string PartyMatchTitle = "";
        public bool PartyAssistEnabled;
        public bool PartyCommandsEnabled;
        public string PartyWhitelist = "";
        public bool ProtectPartyEnabled;
        public bool AlertGmOrPm;
        public bool AutoPmReplyEnabled;
        public string AutoPmReplyText = "";

        // Character growth
        public string AutoStatMode = "off";
        public bool AutoMasterySkillUp;
        public bool AutoLearnNewSkills;
        /// <summary>
        /// List order matters: ties in the mastery pick and the new-skill pass both go to the
        /// earlier id.
        /// </summary>
        public readonly List<uint> AutoMasteryIds = new List<uint>();

        /// <summary>Free keys read and written through the Get/Set methods, stored as text.</summary>
        public readonly Dictionary<string, string> Extra = new Dictionary<string, string>();
        /// <summary>
        /// Left out of SettingFields, so neither saving nor loading touches it.
        /// </summary>
        public readonly List<Waypoint> RecordedRoute = new List<Waypoint>();

        // Fields written to the file, in declaration order.
        private static readonly FieldInfo[] SettingFields = typeof(BotConfig)
            .GetFields(BindingFlags.Public | BindingFlags.Instance)
            .Where(f => f.Name != nameof(Extra) && f.Name != nameof(RecordedRoute))
            .OrderBy(f => f.MetadataToken)
            .ToArray();

        // DPAPI gives a new cipher text on every call, so the last one is reused while the
        // password stays the same; otherwise every snapshot would differ.
        private string _passPlain, _passCipher;

        public void Load(string path)
        {
            // Any read error from the file propagates to the caller.
            LoadFromIniString(File.ReadAllText(path, Encoding.UTF8));
        }

        public void Save(string path)
        {
            // UTF-8 without a byte order mark.
            File.WriteAllText(path, SerializeToIniString(), new UTF8Encoding(false));
        }

        public string SerializeToIniString()
        {
            var sb = new StringBuilder();
            foreach (FieldInfo f in SettingFields)
            {
                // Fields whose formatted value is null are skipped, so they get their defaults
                // back when loaded.
                string v = f.Name == nameof(AutoLoginPass) ? ProtectPass(AutoLoginPass) : FormatValue(f.GetValue(this));
                if (v != null) sb.Append(f.Name).Append('=').Append(v).Append('\n');
            }
            // Ordinal key order keeps the text the same across runs; a null value is written as an
            // empty one.
            foreach (var kv in Extra.OrderBy(kv => kv.Key, StringComparer.Ordinal))
                sb.Append(kv.Key).Append('=').Append(kv.Value ?? "").Append('\n');
            return sb.ToString();
        }

        /// <summary>Replaces every setting: starts from the defaults, then applies the lines.</summary>
        public void LoadFromIniString(string ini)
        {
            ApplyValues(ParseIni(ini));
        }

        public void ExportToJson(string path)
        {
            var map = new Dictionary<string, string>();
            // Goes through the saved text, so the export holds the protected password and the same
            // value formats. A repeated key keeps its last value.
            foreach (var kv in ParseIni(SerializeToIniString())) map[kv.Key] = kv.Value;
            File.WriteAllText(path, JsonSerializer.Serialize(map, new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
        }

        /// <summary>Reads a JSON export or an INI profile (told apart by a leading '{').</summary>
        public bool ImportFromJson(string path, out string err)
        {
            err = null;
            try
            {
                string text = File.ReadAllText(path, Encoding.UTF8);
                var pairs = new List<KeyValuePair<string, string>>();
                if (text.TrimStart().StartsWith("{", StringComparison.Ordinal))
                {
                    using (JsonDocument doc = JsonDocument.Parse(text))
                    {
                        foreach (JsonProperty p in doc.RootElement.EnumerateObject())
                            pairs.Add(new KeyValuePair<string, string>(p.Name, p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.GetRawText()));
                    }
                }
                else
                {
                    pairs = ParseIni(text);
                }
                // An empty file, or one that fails to read or parse, leaves the current settings
                // as they are.
                if (pairs.Count == 0)
                {
                    err = "Dosyada ayar bulunamadı.";
                    return false;
                }
                // Any other file replaces everything: settings it doesn't list go back to their
                // defaults.
                ApplyValues(pairs);
                return true;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return false;
            }
        }

        /// <summary>Back to the defaults, keeping the login, the profile name and the Server_* keys.</summary>
        public void ResetToDefaults()
        {
            string user = AutoLoginUser, pass = AutoLoginPass, charName = AutoSelectCharName, profile = ActiveProfileName;
            bool loginEnabled = AutoLoginEnabled;
            var server = Extra.Where(kv => kv.Key.StartsWith("Server_", StringComparison.Ordinal)).ToList();
            // An empty list resets every field and empties Extra.
            ApplyValues(new List<KeyValuePair<string, string>>());
            AutoLoginUser = user;
            AutoLoginPass = pass;
            AutoSelectCharName = charName;
            ActiveProfileName = profile;
            AutoLoginEnabled = loginEnabled;
            foreach (var kv in server) Extra[kv.Key] = kv.Value;
        }

        public void ToggleAutoMasteryId(uint masteryId)
        {
            // Removes the id if present (the first occurrence only), otherwise appends it.
            if (!AutoMasteryIds.Remove(masteryId)) AutoMasteryIds.Add(masteryId);
        }

        public bool GetBool(string key, bool def)
        {
            string v;
            bool b;
            // A missing key or unreadable text such as "yes" gives def.
            return Extra.TryGetValue(key, out v) && TryParseBool(v, out b) ? b : def;
        }

        public int GetInt(string key, int def)
        {
            string v;
            int n;
            return Extra.TryGetValue(key, out v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : def;
        }

        public ulong GetULong(string key, ulong def)
        {
            string v;
            ulong n;
            return Extra.TryGetValue(key, out v) && ulong.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : def;
        }

        public string GetStr(string key, string def)
        {
            string v;
            // A stored empty string is returned as "", not def.
            return Extra.TryGetValue(key, out v) && v != null ? v : def;
        }

        /// <summary>
        /// Uses the same "1"/"0" form as the bool fields, so GetBool reads it back.
        /// </summary>
        public void SetBool(string key, bool value) { Extra[key] = value ? "1" : "0"; }
        public void SetInt(string key, int value) { Extra[key] = value.ToString(CultureInfo.InvariantCulture); }
        public void SetULong(string key, ulong value) { Extra[key] = value.ToString(CultureInfo.InvariantCulture); }
        public void SetStr(string key, string value) { Extra[key] = value ?? ""; }

        private void ApplyValues(List<KeyValuePair<string, string>> pairs)
        {
            // Defaults come from a fresh instance on each call, so the field initializers are the
            // only source of defaults.
            var defaults = new BotConfig();
            foreach (FieldInfo f in SettingFields)
            {
                object v = f.GetValue(defaults);
                // Collections are emptied in place, so each field keeps the same instance.
                if (v is IList) ((IList)f.GetValue(this)).Clear();
                else if (v is IDictionary) ((IDictionary)f.GetValue(this)).Clear();
                else f.SetValue(this, v);
            }
            // The password cache is kept, so an unchanged password still gets its previous cipher.
            Extra.Clear();

            var fields = SettingFields.ToDictionary(f => f.Name);
            foreach (var kv in pairs)
            {
                FieldInfo f;
                // Repeated keys: scalars take the last value, lists append each line's ids, and
                // dictionaries overwrite per id.
                if (kv.Key == nameof(AutoLoginPass)) AutoLoginPass = UnprotectPass(kv.Value);
                else if (fields.TryGetValue(kv.Key, out f)) ApplyValue(f, kv.Value);
                else Extra[kv.Key] = kv.Value;
            }
        }

        private void ApplyValue(FieldInfo f, string val)
        {
            object target = f.GetValue(this);
            if (f.FieldType == typeof(string))
            {
                // An empty value gives "", not the default.
                f.SetValue(this, val);
            }
            else if (f.FieldType == typeof(bool))
            {
                bool b;
                // Unreadable text leaves the default set above.
                if (TryParseBool(val, out b)) f.SetValue(this, b);
            }
            else if (target is IList)
            {
                // Parts that aren't unsigned integers are skipped, and NumberStyles.Integer allows
                // surrounding spaces. Example: "12, 7,x" adds 12 and 7.
                foreach (string part in val.Split(','))
                {
                    uint id;
                    if (uint.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) ((IList)target).Add(id);
                }
            }
            else if (target is IDictionary)
            {
                // The enum type of the dictionary's values, used to parse the part after ':'.
                Type valueType = f.FieldType.GetGenericArguments()[1];
                foreach (string part in val.Split(','))
                {
                    int sep = part.IndexOf(':');
                    uint id;
                    object e;
                    // A part is kept only with a non-empty id before ':', a numeric id and a name
                    // the enum accepts.
                    if (sep > 0 && uint.TryParse(part.Substring(0, sep), NumberStyles.Integer, CultureInfo.InvariantCulture, out id)
                        && Enum.TryParse(valueType, part.Substring(sep + 1).Trim(), true, out e))
                        ((IDictionary)target)[id] = e;
                }
            }
            else
            {
                // Numbers; a blank or unreadable value keeps the default.
                try { f.SetValue(this, Convert.ChangeType(val, f.FieldType, CultureInfo.InvariantCulture)); }
                catch (FormatException) { }
                catch (OverflowException) { }
            }
        }

        private static string FormatValue(object v)
        {
            // Null means the field is left out of the file.
            if (v == null) return null;
            if (v is bool) return (bool)v ? "1" : "0";
            // Numbers and enums use the invariant culture; an enum writes its name, which
            // ApplyValue parses back.
            if (v is IFormattable) return ((IFormattable)v).ToString(null, CultureInfo.InvariantCulture);
            // Tested before the id lists, since only a dictionary needs the "id:Value" form.
            if (v is IDictionary)
            {
                var d = (IDictionary)v;
                return string.Join(",", d.Keys.Cast<uint>().OrderBy(k => k).Select(k => k.ToString(CultureInfo.InvariantCulture) + ":" + d[k]));
            }
            if (v is IEnumerable<uint>) return string.Join(",", ((IEnumerable<uint>)v).Select(id => id.ToString(CultureInfo.InvariantCulture)));
            // Strings land here unchanged.
            return v.ToString();
        }

        private static bool TryParseBool(string v, out bool b)
        {
            // Null counts as empty. Only "1", "0", "true" and "false" (any case) are accepted;
            // anything else returns false, with b false.
            v = (v ?? "").Trim();
            b = v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
            return b || v == "0" || v.Equals("false", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Lines are split on the first '=' only, as the engine payloads hold '=' free text.</summary>
        private static List<KeyValuePair<string, string>> ParseIni(string ini)
        {
            var pairs = new List<KeyValuePair<string, string>>();
            using (var reader = new StringReader(ini ?? ""))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int sep = line.IndexOf('=');
                    // Lines with no '=' or starting with '=' are skipped; there is no comment
                    // syntax. The key is trimmed, while the value keeps its spaces.
                    if (sep <= 0) continue;
                    pairs.Add(new KeyValuePair<string, string>(line.Substring(0, sep).Trim(), line.Substring(sep + 1)));
                }
            }
            return pairs;
        }

        private string ProtectPass(string plain)
        {
            // An empty password writes an empty value, which loads back as "".
            if (string.IsNullOrEmpty(plain)) return "";
            // A fresh cipher is made only when the password changed since the last protect or
            // unprotect.
            if (plain != _passPlain)
            {
                // Without DPAPI (outside Windows) the password is not written at all.
                try { _passCipher = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser)); }
                catch (Exception) { _passCipher = ""; }
                // The plain text is cached even when protection failed, so the empty result is
                // reused until the password changes.
                _passPlain = plain;
            }
            return _passCipher;
        }

        private string UnprotectPass(string cipher)
        {
            // Blank input is read as no password.
            cipher = (cipher ?? "").Trim();
            if (cipher.Length == 0) return "";
            try
            {
                _passPlain = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(cipher), null, DataProtectionScope.CurrentUser));
                // Caches the pair read from the file, so saving it unchanged writes the same
                // cipher text.
                _passCipher = cipher;
                return _passPlain;
            }
            catch (Exception)
            {
                // Another user's or another machine's cipher text cannot be read: the password stays empty.
                return "";
            }
        }
    }

}
