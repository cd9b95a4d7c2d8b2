using System.Security.Cryptography;

namespace TorleTia.Core
{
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

        public bool IsTwoHandedWeapon =>
            Type2 == 1 && Type3 == 6 &&
            (Type4 == 4 || Type4 == 5 || Type4 == 6 || Type4 == 8 || Type4 == 9 || Type4 == 11 || Type4 == 12 || Type4 == 13 || Type4 == 14 || Type4 == 16);

        public ushort UseTypeCode => (ushort)((Type4 << 11) | (Type3 << 7) | (Type2 << 5) | (Type1 << 2) | (CashItem == 0 ? 0 : 1));
    }

    public sealed class MobEntry
    {
        public uint Id;
        public string Code, DisplayName;
        public byte Type2, Type3, Type4, Rarity;
        public int Level;
        public uint MaxHp;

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

}
