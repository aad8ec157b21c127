/*
 * Declares shared value types and enumerations with no behaviour of their own. The structs are
 * field bags for dashes, hero nameplate layout, humanoid looks, stat rolls, stream-entry account
 * state and tutorial pointer layout. They are copied by value, and a default instance has every
 * number zero, every flag false and every string null. The enums number classes, poses, powers,
 * slots, stats and equipment traits. Each enum's numbers follow declaration order unless set
 * explicitly, so inserting a member anywhere but the end shifts every later value that a cast or
 * stored integer sees.
 */
namespace Jalsafen
{
    /// <summary>
    /// There is no constructor, so default(DashInfo) is a zero-distance, zero-time dash with no
    /// invulnerability and both flags false; callers set each field they rely on.
    /// </summary>
    public struct DashInfo
    {
        public float distance;
        public float time;
        public float invuln;
        public bool blink;
        public bool towardAim;
    }

    /// <summary>
    /// Eight eras numbered 0 to 7 in declaration order; Rustic is 0 and is therefore the value of
    /// any unset GearEra field.
    /// </summary>
    public enum GearEra
    {
        Rustic,
        Hunter,
        Wilds,
        Arcane,
        Forged,
        Noble,
        Celestial,
        Lodestar
    }

    /// <summary>
    /// Hair is 0, so a HumanoidStyle left at its default has a Hair head rather than Bald.
    /// </summary>
    public enum HeadKind
    {
        Hair,
        Hood,
        StrawHat,
        Mask,
        Bald
    }

    public enum HeroNameplateStyle06
    {
        Floating,
        Integrated
    }

    /// <summary>
    /// Assigning this struct copies all six rectangles by value; the two strings are shared
    /// references, but strings cannot be changed in place.
    /// </summary>
    public struct HeroPlateGeometry04
    {
        public UnityEngine.Rect Bounds;
        public UnityEngine.Rect Plaque;
        public UnityEngine.Rect Medallion;
        public UnityEngine.Rect Name;
        public UnityEngine.Rect Level;
        public UnityEngine.Rect Vip;
        public string DisplayName;
        public string LevelText;
        public float NameSize;
    }

    /// <summary>
    /// In a fresh value the three Integrated flags are false and both sizes are 0, so every
    /// rectangle, size and flag has to be filled in before the plate has any layout.
    /// </summary>
    public struct HeroPlateGeometry06
    {
        public UnityEngine.Rect Bounds;
        public UnityEngine.Rect BaseBounds;
        public UnityEngine.Rect Rank;
        public UnityEngine.Rect Name;
        public UnityEngine.Rect Level;
        public UnityEngine.Rect Vip;
        public UnityEngine.Rect Live;
        public UnityEngine.Rect RankTextRect;
        public UnityEngine.Rect LevelTextRect;
        public UnityEngine.Rect LeftConnector;
        public UnityEngine.Rect RightConnector;
        public string DisplayName;
        public string RankText;
        public string LevelText;
        public float NameSize;
        public float DetailSize;
        public bool Integrated;
        public bool RankIntegrated;
        public bool LevelIntegrated;
    }

    /// <summary>
    /// Each part owns one bit, so parts combine with | and are tested with &amp;. For example, Chat
    /// | Speech is 16 + 32 = 48.
    /// </summary>
    [System.Flags]
    public enum HudPart12
    {
        None = 0,
        RegionMap = 1,
        Missions = 2,
        Events = 4,
        Notices = 8,
        Chat = 16,
        Speech = 32,
        WorldLabels = 64,
        CombatNumbers = 128,
        Social = 256,
        VitalsSkills = 512,
        /// <summary>
        /// All is 1023, the sum of the ten bits 1 through 512. Everything except Chat is All &amp;
        /// ~Chat = 1007. A new part would need the next bit, 1024, and All would have to become
        /// 2047 to stay a full mask.
        /// </summary>
        All = 1023
    }

    /// <summary>
    /// A zero-initialised style has scale 0, transparent black colours, a Hair head,
    /// WeaponKind.None, OffhandKind.None and every flag false, so scale and colours must be set
    /// explicitly.
    /// </summary>
    public struct HumanoidStyle
    {
        public float scale;
        public UnityEngine.Color skin;
        public UnityEngine.Color tunic;
        public UnityEngine.Color pants;
        public UnityEngine.Color accent;
        public UnityEngine.Color hair;
        public HeadKind head;
        public bool cape;
        public bool ears;
        public bool horns;
        public bool pads;
        public bool robe;
        public bool scarf;
        public bool softCorners;
        public bool taoistFirstLook;
        public bool reference05;
        public string bodyTex;
        public UnityEngine.Color bodyGlow;
        public WeaponKind weapon;
        public OffhandKind offhand;
        public bool soul;
        public bool awakened;
    }

    public enum NpcTalkAction
    {
        None,
        Travel,
        Gamble,
        Reforge,
        Close
    }

    public enum OffhandKind
    {
        None,
        Quiver,
        Shield,
        Dagger,
        Orb,
        Lantern,
        Bracer
    }

    /// <summary>
    /// Twelve perks, Damage 0 through Xp 11; Damage is the default, so an unset perk field reads as
    /// Damage rather than empty.
    /// </summary>
    public enum PetPerk
    {
        Damage,
        Life,
        Crit,
        Speed,
        Regen,
        Armor,
        Haste,
        Leech,
        Gold,
        Magic,
        CritDmg,
        Xp
    }

    /// <summary>
    /// Ranger is 0, so an unset class field reads as Ranger.
    /// </summary>
    public enum PlayerClass
    {
        Ranger,
        Warrior,
        Duelist,
        Taoist,
        Soulreaper,
        Awakened
    }

    public enum Pose
    {
        None,
        Slash,
        Overhead,
        Thrust,
        Cast,
        Spin,
        Block,
        Throw,
        Raise,
        KiCharge,
        KiPush,
        BladeCut,
        BladeWheel,
        Clap,
        Command,
        PowerUp,
        Punch,
        Jab,
        TurnAway,
        IaiSheathe
    }

    /// <summary>
    /// None is 0 and is the default. Every other power is numbered by position, e.g. Perfectionist
    /// is 8, while TalentId.Perfectionist is 13, so a cast between the two enums does not keep the
    /// name.
    /// </summary>
    public enum Power
    {
        None,
        Windwalker,
        Eclipse,
        Ember,
        Executioner,
        Earthbreaker,
        Skaterunners,
        Stylebound,
        Perfectionist,
        Gale,
        HawkEye,
        FoxCloak,
        EternalRain,
        OathBulwark,
        WarlordCleaver,
        WhirlingGauntlets,
        TwinFangs,
        Shadowweave,
        LotusPetals,
        PhoenixStaff,
        TidecallerOrb,
        EquilibriumRobes,
        GildedCrown,
        GreymawFang,
        FrozenCrown,
        ShardmotherHeart,
        CinderwingMantle,
        MoltenGrip,
        VagrantPurse,
        TyrantHooves,
        WeaversSilk,
        SerpentCoil,
        MirrorVeil,
        GulpsGullet,
        AvalancheCore,
        SkragsFuse,
        Stormcaller,
        Skybreaker,
        WintersBite,
        Sunforge,
        LeviathanTide,
        AlchemistsCharm,
        VanguardPhial,
        RelicDawnstring,
        RelicWorldsplitter,
        RelicEclipseFang,
        RelicHeavensAxis,
        RelicUndyingCrown,
        RelicRiftwalkers,
        RelicAbyssHeart,
        ReapersLantern,
        FallingStars,
        WakingMountain,
        MaelstromHeart,
        Supernova,
        Thornheart,
        Encore,
        Hourglass,
        Forgeheart,
        Wyrmfire,
        Godfall,
        NarcissaFace,
        VitreaPrism,
        TwinSuns,
        HivequeenCrown,
        HeartOfAmber,
        RoyalJellyFang,
        ReapersCrescent,
        DrownedLantern,
        GravewardShroud,
        Moorbreaker,
        UndertowMantle,
        RelicCoilgrove,
        BorealisVeil,
        UpturnedCrown,
        LeviathanSpine,
        MeridianNeedle,
        SealedRiftblade,
        ThousandPetalEdge,
        RisingSunEdge,
        HundredBlows,
        SpiralCore,
        WandererKasa,
        CalmOniMask,
        AwakenedSunCrown,
        WhiteCaptainHaori,
        DawnHaori,
        WeightedBands,
        FlashStepTabi,
        LimiterRing,
        WanderingBeads,
        RelicEyeOfInstant,
        PruningShears,
        GlasshuskMantle,
        BrimstoneCovenant,
        StillwaterStep,
        PenumbraRing,
        RelicTurningGate,
        DawnwardHalo,
        BothHoursLantern
    }

    /// <summary>
    /// The static readonly flags are read when code runs. The two const flags are copied into each
    /// method that uses them at compile time, so a change to a const only takes effect once that
    /// code is rebuilt.
    /// </summary>
    public static class QaLook
    {
        public static readonly bool OldSun;
        public static readonly bool OldBloom;
        public static readonly bool NewBloom;
        public static readonly bool OldGrade;
        public static readonly bool HdrGrade;
        public static readonly bool OldLines;
        public static readonly bool OldShadow;
        public static readonly bool NoHaze;
        public static readonly bool NoTint;
        public const bool OldCaramel = false;
        public const bool InkOff = false;
    }

    /// <summary>
    /// Common 0 to Mythic 4. ReferenceEquipmentQuality lists the same five names in the same order,
    /// so a cast between them keeps the name; Legendary is 3 in both.
    /// </summary>
    public enum Rarity
    {
        Common,
        Magic,
        Rare,
        Legendary,
        Mythic
    }

    public enum ReaperSkin
    {
        None,
        HollowSovereign
    }

    /// <summary>
    /// One bit per covered region, seven in all, so full coverage is 127; Torso | Sleeves is 2 + 8
    /// = 10.
    /// </summary>
    [System.Flags]
    public enum ReferenceEquipmentCoverage
    {
        None = 0,
        Headwear = 1,
        Torso = 2,
        Waist = 4,
        Sleeves = 8,
        Cape = 16,
        GloveShells = 32,
        BootShells = 64
    }

    /// <summary>
    /// Five material bits, 31 when all are set; None (0) means no bit is set.
    /// </summary>
    [System.Flags]
    public enum ReferenceEquipmentDye
    {
        None = 0,
        Cloth = 1,
        Leather = 2,
        Wood = 4,
        Metal = 8,
        Trim = 16
    }

    /// <summary>
    /// Not a flags enum: a value holds exactly one finish, and Cloth (0) is the default.
    /// </summary>
    public enum ReferenceEquipmentFinish
    {
        Cloth,
        Leather,
        Chain,
        Steel,
        Gold,
        Wood,
        Paper,
        Orb
    }

    public enum ReferenceEquipmentFxProfile
    {
        Arcane,
        Ember,
        Rime,
        Tide,
        Venom,
        Gale,
        Storm,
        Relic
    }

    public enum ReferenceEquipmentQuality
    {
        Common,
        Magic,
        Rare,
        Legendary,
        Mythic
    }

    public enum ReferenceEquipmentSocket
    {
        Head,
        Torso,
        Hips,
        ArmLeft,
        ArmRight,
        LegLeft,
        LegRight
    }

    /// <summary>
    /// Fingerprint is a const, so its text is compiled into every method that reads it.
    /// </summary>
    public static class SharedLootCatalogV1
    {
        public const string Fingerprint = "606ce80bb5037a9d7352830248ba94cc";
    }

    /// <summary>
    /// Eight slots, Weapon 0 through Amulet 7; Weapon is the default value.
    /// </summary>
    public enum Slot
    {
        Weapon,
        Offhand,
        Helm,
        Chest,
        Gloves,
        Boots,
        Ring,
        Amulet
    }

    public enum Stat
    {
        WeaponDamage,
        DamagePct,
        AttackSpeed,
        CritChance,
        CritDamage,
        MaxHp,
        Armor,
        MoveSpeed,
        Cdr,
        LifeOnHit,
        EnergyGain,
        HpRegen,
        FireDamage,
        FrostDamage,
        ArcaneDamage,
        GoldFind,
        MagicFind
    }

    /// <summary>
    /// Because WeaponDamage is Stat's first member, default(StatRoll) is a non-implicit
    /// WeaponDamage roll of 0, which cannot be told apart from a real zero WeaponDamage roll.
    /// </summary>
    public struct StatRoll
    {
        public Stat stat;
        public float value;
        public bool implicitStat;
    }

    /// <summary>
    /// A default state has every flag false and both Channel and Error null.
    /// </summary>
    public struct StreamEntryAccountState01
    {
        public bool Checked;
        public bool Checking;
        public bool Ready;
        public bool Linked;
        public bool Waiting;
        public bool Busy;
        public bool StartReady;
        public bool Unlinking;
        public string Channel;
        public string Error;
    }

    /// <summary>
    /// Perfectionist is 13 here but 8 in Power, so the two enums are separate number spaces.
    /// </summary>
    public enum TalentId
    {
        Fleetfoot,
        PhaseDash,
        Momentum,
        Bloodthirst,
        SecondWind,
        VampiricEdge,
        Overflow,
        Exalted,
        BattleTrance,
        ExecutionersEye,
        Precision,
        ElementalAttunement,
        Showstopper,
        Perfectionist,
        ComboEngine,
        GlassCannon,
        Juggernaut,
        Shardstorm
    }

    public struct TutorialPointerAvoid01
    {
        public UnityEngine.Rect Arc;
        public UnityEngine.Rect Body;
        public UnityEngine.Rect Nameplate;
        public UnityEngine.Rect LeftHud;
        public UnityEngine.Rect RightHud;
        public UnityEngine.Rect BottomHud;
        public UnityEngine.Rect TouchLeft;
        public UnityEngine.Rect TouchRight;
    }

    public struct TutorialPointerLayout01
    {
        public UnityEngine.Rect Icon;
        public UnityEngine.Rect Draw;
        public UnityEngine.Rect Label;
        public UnityEngine.Vector2 Direction;
        public bool Waypoint;
    }

    /// <summary>
    /// None is 0, so an unset weapon field means no weapon.
    /// </summary>
    public enum WeaponKind
    {
        None,
        Bow,
        Sword,
        Dagger,
        Staff,
        Club,
        Scythe,
        Katana
    }
}
