/*
 * Declares shared world types: enums that number enemy kinds, maps, rares, elements, teams, roles
 * and attack or motion phases. Alongside them are plain structs for an enemy's base stats, a
 * rare's tuning, a map's display data, a hit, a light source, a surface sample and the Lode parts,
 * slots and runtime state. Hit's constructor is the only behaviour here: it zeroes every field,
 * then sets the five that describe a plain blow. Structs are copied by value, but their arrays and
 * Renderer fields are references, so copies still share those objects. Enum numbers follow
 * declaration order unless assigned.
 */
namespace Jalsafen
{
    /// <summary>
    /// None is 0, so an unset motif means no motif.
    /// </summary>
    public enum ColossusMotif14
    {
        None,
        AncientRunes,
        VolcanicEmbers,
        BogBubbles,
        MeteorShards,
        MycelialSpores,
        TempestArcs,
        VoidTears,
        SolarSegments,
        BlossomPetals,
        SpectralCrown,
        ElderStone,
        TidalFoam,
        ConstellationLinks,
        VerdantThorns,
        CarnivalDiamonds,
        ClockworkSand,
        FurnaceSparks,
        WyrmboneSpines,
        DivineHalo,
        MirrorShards,
        AmberSwarmVolumetric,
        MeridianGimbals
    }

    /// <summary>
    /// Idle is 0 and the default; Windup, Active and Recover are 1 to 3 in the order listed.
    /// </summary>
    public enum CreatureAttackPhase
    {
        Idle,
        Windup,
        Active,
        Recover
    }

    /// <summary>
    /// Physical is 0, so a Hit, EnemyDef or ElyNightDef left at default has element Physical until
    /// element is set.
    /// </summary>
    public enum Element
    {
        Physical,
        Fire,
        Frost,
        Arcane,
        Water,
        Poison
    }

    /// <summary>
    /// Any is 0 and adds no bit, while the other six each own one; Night | Calm is 1 + 16 = 17.
    /// Because Any is zero, Enum.HasFlag(Any) is true for every value, so it cannot tell one set of
    /// needs from another.
    /// </summary>
    [System.Flags]
    public enum ElyEcoNeed
    {
        Any = 0,
        Night = 1,
        Day = 2,
        Awake = 4,
        Free = 8,
        Calm = 16,
        NoRare = 32
    }

    public enum ElyEcoStat
    {
        Damage,
        AttackSpeed,
        Move
    }

    public enum ElyFamily
    {
        None,
        Meadow,
        Shallows,
        Blades,
        Lotus,
        Lattice,
        Door,
        Brink,
        Roamers,
        Born
    }

    /// <summary>
    /// HeroHalo is 0, so an unset light kind reads as HeroHalo.
    /// </summary>
    public enum ElyLightKind
    {
        HeroHalo,
        Lantern,
        Bell,
        Statue,
        Parade,
        Floating,
        DoorPlaza,
        Camp,
        Mythic,
        DawnBand
    }

    /// <summary>
    /// A default source has kind HeroHalo, zero radius and length, both flags false, zero position
    /// and direction, and from and until at 0.0; from and until are doubles, unlike the float
    /// radius and length.
    /// </summary>
    public struct ElyLightSrc
    {
        public ElyLightKind kind;
        public UnityEngine.Vector3 pos;
        public UnityEngine.Vector3 dir;
        public float radius;
        public float length;
        public bool lane;
        public bool carried;
        public Unit owner;
        public double from;
        public double until;
    }

    /// <summary>
    /// A default definition has role Swarm and element Physical, the first members of each enum,
    /// plus zero speed and window and null strings.
    /// </summary>
    public struct ElyNightDef
    {
        public string name;
        public string overlay;
        public float speed;
        public float window;
        public ElyRole role;
        public Element element;
    }

    public enum ElyRole
    {
        Swarm,
        Standard,
        Heavy,
        Roamer,
        Rare,
        Bride,
        Born
    }

    /// <summary>
    /// A default value has zero hp, damage, speed, range, radius, height and aggro, a null name and
    /// element Physical, so each entry needs its numbers set explicitly.
    /// </summary>
    public struct EnemyDef
    {
        public string name;
        public Archetype arch;
        public float hp;
        public float dmg;
        public float speed;
        public float range;
        public float xp;
        public float radius;
        public float height;
        public float aggro;
        public Element element;
    }

    /// <summary>
    /// Slime is 0, so an unset kind, including the kind of a default RareDef, is Slime.
    /// </summary>
    public enum EnemyKind
    {
        Slime,
        Wolf,
        GoblinArcher,
        Brute,
        Shard,
        FrostWolf,
        Yeti,
        IceWisp,
        MagmaSlime,
        FireImp,
        ObsidianBrute,
        Vagrant,
        Boar,
        Shaman,
        IceSpider,
        Spiderling,
        LavaSerpent,
        Blastcap,
        CinderTick,
        Rimeguard,
        Totem,
        Wraith,
        GoblinBomber,
        BogToad,
        MireLurker,
        Salamander,
        GlacierGolem,
        GlassScorpion,
        StarWisp,
        DuneStalker,
        Sporeling,
        RootHorror,
        LanternAngler,
        ThunderHarpy,
        StormGolem,
        GaleHound,
        VoidStalker,
        RiftWeaver,
        ShardHorror,
        GlowMoth,
        EchoPhantom,
        ClockworkSentinel,
        GildedLancer,
        SunPriest,
        GildedScarab,
        OniWarden,
        FoxSpirit,
        InkShade,
        MirrorMonk,
        GraveKnight,
        Banshee,
        Soulbinder,
        BoneCrawler,
        StoneGiant,
        SteppeLancer,
        CarrionRoc,
        Runeweaver,
        ShellbackCrab,
        Siren,
        SandShark,
        Corsair,
        StarHunter,
        OrreryWarden,
        CometWisp,
        AstralSeer,
        VineLasher,
        SporeStrider,
        MantisReaver,
        BloomMother,
        Jester,
        MarionetteKnight,
        BalloonBomber,
        Puppeteer,
        ChronoSentry,
        SandWraith,
        HourglassGolem,
        EchoBlade,
        ForgeGolem,
        HammerWarden,
        CinderDrake,
        SlagPriest,
        DrakeRider,
        Scalebreaker,
        EmberWhelp,
        WyrmCultist,
        SeraphKnight,
        HaloSentinel,
        Penitent,
        Oracle,
        Pathwalker,
        MimicSage,
        Mirrorshell,
        Glasswright,
        PrismArcher,
        BoundTwin,
        PrismSentinel,
        Glintmagpie,
        Waxmason,
        HiveDrone,
        SwarmColossus,
        ResinAssembler,
        ResinGolem,
        Combguard,
        PollenSower,
        Bumblerider,
        SealedWarden,
        RoyalHornet,
        Scrapling,
        Lodehound,
        Hookwright,
        Anchorite,
        Ironshoal,
        FathomRay,
        Orehusk,
        BristleCrown,
        Coilsprout,
        Rodtender,
        GalvanicHeron,
        DynamoOx,
        Borealing,
        AuroraKite,
        PolarRam,
        Veilspinner,
        Sparkfall,
        Counterpoise,
        PlumbAcolyte,
        Gimbal,
        Underhang,
        Crucibler,
        Scrapgnaw,
        Riggeress,
        Remora,
        Ballastback,
        WanderingMonolith,
        Ironclad,
        GorgedScrapgnaw,
        LodeMonolith,
        RiftBastion,
        RiftMaw,
        RiftHerald,
        RiftExecutioner,
        Puffseed,
        Mochihare,
        Chimeback,
        Mossward,
        Skimstrider,
        Gatekoi,
        FerryWarden,
        Lilyhippo,
        Sheathling,
        Tallykeeper,
        Sheafback,
        WrathTally,
        LotusSaint,
        Vesperwing,
        Mandragore,
        TopiaryStag,
        Tessera,
        Stellate,
        LivingHalo,
        Cairnwyrm,
        SleepingCoffer,
        Doorwarden,
        Papercrane,
        VigilStatue,
        Pipechoir,
        Ruewheel,
        Masquer,
        Pyrehowdah,
        Gnomon,
        Longwalker,
        Seepling,
        UnclaimedHand,
        CinderFinch,
        Unmasked,
        Lanternbearer,
        // Small hop kinds named by the Hop attack (Enemy.BurrowAggro.cs) and the depths roster (Spawner.cs);
        // appended so that no stored kind number moves.
        Chicken,
        Mushroom,
        Skeleton,
        Bat
    }

    /// <summary>
    /// Apart from the five constructor arguments, every field (slows, roots, stuns, burn and bleed
    /// amounts and durations, the lode values, sfx and activitySource) stays 0, false or null
    /// unless a caller sets it after construction.
    /// </summary>
    public struct Hit
    {
        public string activitySource;
        public float amount;
        public bool crit;
        public Unit source;
        public UnityEngine.Vector3 dir;
        public float knock;
        public float hitstop;
        public float slow;
        public float slowDur;
        public float root;
        public float stun;
        public float burnDps;
        public float burnDur;
        public float bleedDps;
        public float bleedDur;
        public Element element;
        public bool projectile;
        public bool unblockable;
        public bool isDot;
        public bool lodeOutgoingBaked;
        public bool lodeDetached;
        public bool lodeDealDamage;
        public bool lodeIgnoreStun;
        public int lodeVisual;
        public float lodeDamageBase;
        public int lodeMechanic;
        public int lodeTicket;
        public UnityEngine.Vector3 lodeAnchor;
        public float lodeDuration;
        public string sfx;

        /// <summary>A plain blow: who deals it, how much, of which element, pushed how hard along dir.</summary>
        public Hit(Unit source, float amount, Element element, float knock, UnityEngine.Vector3 dir) : this()
        {
            // The : this() call first sets every field to its default, so crit is false, sfx and
            // activitySource are null and all durations are 0 before these five assignments
            // overwrite their own fields.
            this.source = source; this.amount = amount; this.element = element; this.knock = knock; this.dir = dir;
        }
    }

    /// <summary>
    /// None is 0 and is the default family.
    /// </summary>
    public enum LodeFamily
    {
        None,
        Moorings,
        Filing,
        Coil,
        Aurora,
        City,
        Wreck,
        Monolith
    }

    /// <summary>
    /// Copying this struct copies the renderer and mats references, not the Material objects, so
    /// two copies read and change the same materials and the same array.
    /// </summary>
    public struct LodeGlowSlot
    {
        public UnityEngine.Renderer renderer;
        public UnityEngine.Material[] mats;
        public int slot;
        public string surface;
        public string maskTex;
        public UnityEngine.Color tint;
        public UnityEngine.Color baseColor;
        public float k;
        public bool mask;
        public bool core;
    }

    /// <summary>
    /// slots and looks are arrays, so copies of a part share them. A default part has hasProxy
    /// false with a zero proxyCenter and proxySize, and null strings and arrays.
    /// </summary>
    public struct LodePart
    {
        public string name;
        public string parent;
        public string surface;
        public string kit;
        public string glowHex;
        public UnityEngine.Vector3 joint;
        public UnityEngine.Vector3 proxyCenter;
        public UnityEngine.Vector3 proxySize;
        public bool procedural;
        public bool noOutline;
        public bool hasProxy;
        public bool authored;
        public bool fx;
        public string stem;
        public int count;
        public string shape;
        public string fbx;
        public string[] slots;
        public LodeSlot[] looks;
    }

    /// <summary>
    /// [Serializable] marks the struct for serializers that honour the attribute, such as Unity's;
    /// it is the only struct in this file marked so. A default state has every id 0, heroId null,
    /// every float 0 and anvil at the origin.
    /// </summary>
    [System.Serializable]
    public struct LodeRuntimeState
    {
        public int hostId;
        public int mirrorId;
        public int forgeLeaderId;
        public int forgeBank;
        public int chosenById;
        public string heroId;
        public float anchor;
        public float expose;
        public float reverse;
        public float inversion;
        public float forge;
        public float hatch;
        public float shroud;
        public float shield;
        public UnityEngine.Vector3 anvil;
    }

    /// <summary>
    /// A default slot has blend and emit at 0, hasMetal false, metallic and roughness 0, and tint,
    /// emitColor and liftColor all transparent black.
    /// </summary>
    public struct LodeSlot
    {
        public string surface;
        public UnityEngine.Color tint;
        public int emit;
        public UnityEngine.Color emitColor;
        public float k;
        public string emitTex;
        public bool glow;
        public int blend;
        public bool twoSided;
        public UnityEngine.Color liftColor;
        public float lift;
        public bool hasMetal;
        public float metallic;
        public float roughness;
    }

    public enum LodeStamp
    {
        Groove,
        Starburst,
        Scorch,
        Trample,
        TrueNorth
    }

    /// <summary>
    /// Twenty-four maps, LumenVale 0 through Elysium 23; LumenVale is the default, so a RareDef
    /// whose map is never set names LumenVale.
    /// </summary>
    public enum MapId
    {
        LumenVale,
        Frostfang,
        Emberfall,
        SunkenMire,
        StarfallWastes,
        GloomrootHollow,
        StormspireHeights,
        ShatteredRift,
        AurumSanctum,
        PetalfallShrines,
        HollowcrownNecropolis,
        SleepingGiants,
        TidewreckShoals,
        StarweaveObservatory,
        ThornheartJungle,
        MidnightCarnival,
        SandsOfAeon,
        HellforgeBastion,
        WyrmspinePeaks,
        FallenHeaven,
        Mirrormere,
        Amberhold,
        LodestarReaches,
        Elysium
    }

    /// <summary>
    /// In a default entry color and color2 are transparent black and sigil is null, not an empty
    /// array.
    /// </summary>
    public struct MapMeta
    {
        public string title;
        public string levels;
        public string tagline;
        public UnityEngine.Color color;
        public UnityEngine.Color color2;
        public string[] sigil;
    }

    public enum MobBeastJointRole
    {
        Jaw,
        Tail,
        Wing,
        Rider,
        RiderArm,
        ArthropodKnee,
        ScorpionTail,
        Pincer,
        ClawFinger,
        Mandible,
        Antenna,
        Elytron,
        Cap,
        HeldWeapon
    }

    public enum MobMotionPhase
    {
        Idle,
        Travel,
        Windup,
        Contact,
        Recovery,
        Hit,
        Death
    }

    public enum MobStudyAction
    {
        Idle,
        Walk,
        Run,
        Attack,
        Hit,
        Death
    }

    /// <summary>
    /// Backed by a byte, so each value occupies one byte in arrays and structs; S, M and L are 0, 1
    /// and 2.
    /// </summary>
    public enum NavSize : byte
    {
        S,
        M,
        L
    }

    public enum Patron
    {
        Ember,
        Rime,
        Tide,
        Storm,
        Thorn,
        Duo
    }

    /// <summary>
    /// hpMul, dmgMul and scale default to 0, not 1; kind defaults to Slime, map to LumenVale,
    /// mythic to Power.None and glow to transparent black.
    /// </summary>
    public struct RareDef
    {
        public string name;
        public EnemyKind kind;
        public MapId map;
        public float hpMul;
        public float dmgMul;
        public float scale;
        public UnityEngine.Color glow;
        public Power mythic;
        public string zone;
    }

    /// <summary>
    /// None is 0, so an unset rare id means no rare.
    /// </summary>
    public enum RareId
    {
        None,
        Glimmerback,
        Greymaw,
        Yorrik,
        Shardmother,
        Ignis,
        Kragmaw,
        Vagrant,
        Bristleback,
        Arachna,
        Vharzul,
        Mirrorwraith,
        OldGulp,
        Glacius,
        Skrag,
        Solaris,
        Mycelia,
        Tempestus,
        Nullwyrm,
        Ankharos,
        Akane,
        MorVael,
        Gorrath,
        Brinemaw,
        Astrolos,
        Veridia,
        Grinwick,
        Aeonarch,
        Vulkhar,
        Ignaroth,
        Aurelion,
        Narcissa,
        Vitrea,
        Regina,
        Ambrosius,
        Gravemoor,
        Ninefathom,
        Galvane,
        Borealis,
        UpturnedKing,
        Gloamhull,
        Thistlemane,
        Riverbright,
        Myriad,
        StillwaterSaint,
        Penumbra,
        ManyDoored,
        VesperBride
    }

    /// <summary>
    /// Plain is 0 and is the default look.
    /// </summary>
    public enum SlimeLook
    {
        Plain,
        King,
        Dark,
        Vampire
    }

    /// <summary>
    /// A default sample has HasSupport, Walkable, HasLiquid, IsSlick and IsBog all false, both
    /// heights 0 and a zero normal, describing a point with nothing underneath.
    /// </summary>
    public struct SurfaceSample
    {
        public bool HasSupport;
        public bool Walkable;
        public bool HasLiquid;
        public bool IsSlick;
        public bool IsBog;
        public float SupportHeight;
        public float LiquidHeight;
        public UnityEngine.Vector3 Normal;
    }

    /// <summary>
    /// Player is 0, so an unset Team field is Player, not Enemy.
    /// </summary>
    public enum Team
    {
        Player,
        Enemy
    }
}
