/*
 * The enums shared by the game data, the engine and the UI: item kinds and skill roles from the
 * classifiers in GameDatabase, the town-loop phases, the condition rule parts, the bulk pick-filter
 * actions, the alchemy queue task kinds and the mob and skill target preferences. Condition rules
 * are saved by number, so the order of ConditionTrigger and ConditionAction is part of the profile
 * format.
 */
namespace TorleTia.Core
{
    /// <summary>Eşya türü; GameDatabase.ClassifyItemKind ile belirlenir.</summary>
    public enum ItemKind
    {
        Other,
        Gold,
        JobSuit,
        HpPot,
        MpPot,
        Vigor,
        UniversalPill,
        PurificationPill,
        ReverseReturnScroll,
        ReturnScroll,
        HorseScroll,
        Arrow,
        PetRevive,
        PetCure,
        PetHp,
        PetHgp,
        SosSomSun,
        Elixir,
        LuckyPowder,
        Rondo,
        SocketStone,
        RepairHammer,
        ResScroll,
        ZerkPotion,
        TreasureBox,
        DevilClock,
        SpeedDrug,
        Tablet8DG,
        Quest,
        Avatar,
        DevilSpirit,
        Equip8DG,
        TrashEquip
    }

    /// <summary>Yetenek rolü; GameDatabase.ClassifySkill ile belirlenir.</summary>
    public enum SkillRole
    {
        Passive,
        Imbue,
        Res,
        Heal,
        Buff,
        Attack
    }

    /// <summary>Şehir döngüsünün adımları, yürüme sırasıyla.</summary>
    public enum TownLoopPhase
    {
        Idle,
        ReturningToTown,
        WalkToPotionNpc,
        BuyPotions,
        WalkToBlacksmith,
        RepairAndSellAndArrows,
        WalkToGrocery,
        BuyReturnScrolls,
        WalkToStable,
        BuyStableSupplies,
        WalkToWarehouse,
        DepositValuables,
        WalkToTeleportGate,
        UseTeleportGate,
        ReverseReturnToSpot,
        WalkingToSpot
    }

    /// <summary>Koşul kuralı tetikleyicisi (profilde sayı olarak saklanır).</summary>
    public enum ConditionTrigger
    {
        TimeAfter,
        LevelReached,
        HpPotBelow,
        MpPotBelow,
        DeathCountReached,
        BagPercentAbove,
        UniqueSpawned,
        PartyMembersBelow,
        RuntimeMinutes
    }

    /// <summary>Koşul kuralı eylemi (profilde sayı olarak saklanır).</summary>
    public enum ConditionAction
    {
        ReturnToTown,
        ReturnAndStop,
        StopBot,
        DisconnectClient,
        PlayAlarm,
        StartPartyMatch,
        SwitchNextArea
    }

    /// <summary>Toplama filtresinde seçili satırlara uygulanan toplu işlem.</summary>
    public enum BulkFilterAction
    {
        ResetDefault,
        PickOn,
        PickOff,
        PetPickOn,
        PetPickOff,
        SellOn,
        SellOff,
        StoreOn,
        StoreOff,
        DismantleOn,
        DismantleOff,
        DropOn,
        DropOff,
        ClearAllFlags
    }

    /// <summary>Simyacı kuyruğu görev türü (toplu giyim / taş simyası).</summary>
    public enum AlchemyQueueTaskKind
    {
        EquipEnhance,
        StoneAlchemy
    }

    /// <summary>Mob tercihi: Normal, öncelikli, yok sayılan veya kaçınılan.</summary>
    public enum MobPreference
    {
        Normal,
        Priority,
        Ignore,
        Avoid
    }

    /// <summary>Saldırı yeteneğinin hangi hedeflerde kullanılacağı ("Tümü" varsayılan).</summary>
    public enum SkillTargetFilter
    {
        All,
        GiantUniqueParty,
        NormalOnly
    }
}
