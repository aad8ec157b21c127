/*
 * Declares the state behind the Hud's classic panels. It holds palette colours parsed once from
 * hex strings, open and closed flags, float timers, scroll offsets, texture caches, and the glyph
 * and label tables the Hud indexes into. Static fields are shared by every Hud instance and
 * outlive any one of them; the rest belong to each component. Several tables are parallel and must
 * keep the same length and order. Its one method, NearerDrop, compares loot drops by squared
 * distance from labelFrom: a drop 2 units away (4) sorts before one 3 units away (9), and no
 * square root is taken.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Jalsafen
{
    // Hud state: inventory, talents, leaderboards, map and the other classic panels, and shared glyphs.
    public partial class Hud : MonoBehaviour
    {
        const float ToastLife=3f;
        /// <summary>
        /// Each palette colour is parsed once by Art.Hex during static initialisation; Color is a
        /// struct, so every read gets its own copy, and readonly stops the field being replaced.
        /// </summary>
        static readonly Color Blurple=Art.Hex("6c63ff");
        static readonly Color ContractsGripRim29=Art.Hex("8a7bb8");
        static readonly Color ContractsNavy29=Art.Hex("121633");
        static readonly Color ContractsRim29=Art.Hex("4b4470");
        static readonly Color ContractsTrack29=Art.Hex("24203d");
        static readonly Color LiveRed=Art.Hex("ff3b4e");
        static readonly Color MhBronze=Art.Hex("b0793a");
        static readonly Color MhBronzeDark=Art.Hex("6e4a22");
        static readonly Color MhBronzeLit=Art.Hex("e0a862");
        static readonly Color MhCream=Art.Hex("fff1d5");
        static readonly Color MhDeep=Art.Hex("0d0a1a");
        static readonly Color MhGold=Art.Hex("ffd34a");
        static readonly Color MhInk=Art.Hex("1a1424");
        static readonly Color MhLine=Art.Hex("4b415d");
        static readonly Color MhMuted=Art.Hex("a69f8f");
        static readonly Color MhNavy=Art.Hex("151a30");
        static readonly Color MhPanel=Art.Hex("1c1830");
        static readonly Color MhPlate=Art.Hex("e9d8b0");
        static readonly Color MhPlateDark=Art.Hex("8c7a58");
        static readonly Color MhPlateInk=Art.Hex("2a2018");
        static readonly Color MhPlateLit=Art.Hex("f8e8c2");
        static readonly Color NewsCream=Art.Hex("fff1d5");
        /// <summary>
        /// NewsGold, VGold and MhGold come from the same hex string, as do NewsCream, VIvory and
        /// MhCream, and NewsInk with VInk; they are separate fields, so changing one leaves the
        /// others as they are.
        /// </summary>
        static readonly Color NewsGold=Art.Hex("ffd34a");
        static readonly Color NewsInk=Art.Hex("1a1030");
        static readonly Color VGold=Art.Hex("ffd34a");
        static readonly Color VInk=Art.Hex("1a1030");
        static readonly Color VIvory=Art.Hex("fff1d5");
        static readonly Color VLilac=Art.Hex("d6c2ff");
        static readonly Color VMuted=Art.Hex("b8b0c8");
        static readonly Color VViolet=Art.Hex("9d6bff");
        static readonly Color glass=Art.Hex("1a1a2e");
        static readonly Color glassHover=Art.Hex("262642");
        static readonly Color railCard=Art.Hex("1b1830");
        static readonly Color skyBottom=Art.Hex("3a2a5a");
        static readonly Color skyTop=Art.Hex("0b1030");
        /// <summary>
        /// ultAff is an instance field, while ultColor, ultAt and ultName are static, so only the
        /// affinity belongs to each Hud.
        /// </summary>
        Affinity ultAff;
        ClassKit[] previewKits;
        Font styles16Font;
        GUIStyle contractsText29;
        GUIStyle fieldStyle;
        GUIStyle ghostStyle;
        GUIStyle hudCompactCaption07;
        GUIStyle mobileAuthStatusStyle21;
        GUIStyle relicText28;
        GUIStyle richStyle;
        InventoryTab inventoryTab;
        Item autoItem;
        Item hoverItem;
        Item invSel;
        Item invSellArm;
        Item relicItem28;
        Item sellArmed;
        MobileContractsLayout29 contractsLayout29;
        Player contractsOwner29;
        Player relicOwner28;
        Player vitalArcOwner06;
        Rect classicItemTooltipBoundsPixels;
        Rect newsBodyClip;
        RelicPanelLayout28 relicLayout28;
        Texture2D discTex;
        Texture2D discordTex;
        Texture2D pkSword;
        Texture2D ringTex;
        Texture2D[] slotIcons;
        Vector2 contractsGuiStart29;
        Vector2 newsMetricOffset;
        Vector2 sellRealMouse;
        Vector2 settingsGameScroll06;
        Vector2 wkScroll;
        Vector2 wkTouchStart;
        Vector3 labelFrom;
        Zone zoneLastShown;
        Zone zoneSeen;
        bool QaClean;
        bool autoOpen;
        bool autoReforge;
        bool badgeHover;
        bool battlePassOpen;
        bool boonWasChoosing;
        bool bossWasEngaged;
        bool codexTab;
        bool combatTab;
        bool contractsGuiMoved29;
        bool contractsGuiOwned29;
        bool contractsGuiToggle29;
        bool contractsOpen29;
        bool curioClosed;
        bool curioVisible;
        bool depthsClosed;
        bool devOpen;
        bool discordOpen;
        bool featsOpen;
        bool helpOpen;
        bool hunterTab;
        bool invHeldClick;
        bool invStashTab;
        bool invStats;
        bool invWasOpen;
        bool inventoryAllSkinClasses;
        bool inventoryLocateCosmetic;
        bool lbOpen;
        bool mapOpen;
        bool migrateStarted;
        bool mobileAuthPointLayout21;
        bool mobileEmailChoice21;
        bool mobilePlayersOpen;
        bool newsDragging;
        bool newsInsideBody;
        bool notesChecked;
        bool notesOpen;
        bool petsTab;
        bool protBad;
        bool protDismissed;
        bool protFocus;
        bool protWas;
        bool relicPanelOpen28;
        bool seenInit;
        bool sellModalClick;
        bool sellPointerTaken;
        bool showPass;
        bool talentHeldClick;
        bool talentWasOpen;
        bool talentsOpen;
        bool tutorialPointerRaw01;
        bool wardrobeOpen;
        bool wkClosed;
        bool wkDragging;
        bool wkRevealPreview;
        bool wkTouchCandidate;
        bool wkVisible;
        float autoNext;
        float autoOpenT;
        float autoQ0;
        float bossGhostHold;
        float bossPhaseFlash;
        float contractsMotion29;
        float contractsMotionAt29;
        float contractsMotionFrom29;
        float copiedT;
        float crestBorn;
        float ghostHold;
        float goldGainT;
        float goldPop;
        float hitPunchT;
        float invT;
        float killPop;
        float lbSeenPost;
        float mobileMissionDragY;
        float newsDragScroll;
        float newsDragY;
        float newsScroll;
        float obPop;
        float obSweep;
        float reforgeQ0;
        float reforgeQ1;
        float rhtH;
        float rhtMin;
        float rhtPixel;
        float rhtSize;
        float rhtW;
        float sealShake;
        float sellArmedAt;
        float sellAskT;
        float sellOpenT;
        float settingsT;
        float streakPop;
        float talentOpenT;
        float tutorialPointerLiveWidth01;
        float tutorialPointerPlateWidth01;
        float tutorialPointerVipWidth01;
        float vitalArcGlow06;
        float volume=-1f;
        float wkScrollStart;
        float xpShimmer;
        int autoSpent;
        int autoTries;
        int bossPhaseSeen;
        int contractsLayoutHash29;
        int curioTab;
        int goldGain;
        int invBagPage;
        int inventoryCosmeticPage;
        int lastHitsShown;
        int mobileAuthFocus21;
        int mobilePlayersPage;
        int protStep;
        int settingsTab;
        int streakShown;
        int talentFocus;
        /// <summary>
        /// Both start at -1, below any array index; a read must check for it first, since indexing
        /// an array with -1 throws IndexOutOfRangeException.
        /// </summary>
        int wkPage=-1;
        int wkSelected=-1;
        int xpBarLevel;
        /// <summary>
        /// A long rather than an int, so the value can pass int.MaxValue (2,147,483,647).
        /// </summary>
        long xpSeen;
        public bool invOpen;
        /// <summary>
        /// Public statics: any code can read or set them without a Hud reference, and the values
        /// are shared by all instances and outlive each one until the domain reloads.
        /// </summary>
        public static bool BigPanelOpen;
        public static bool TalentNew;
        public static bool mobileChatSheet;
        public static bool settingsOpen;
        public static float Fade;
        static Color ultColor;
        static Online.Board lbData;
        static Texture2D radial16;
        static Texture2D ring16;
        static Texture2D shine16;
        static bool elementalsOpen;
        static bool featNew;
        static bool gpuChecked;
        static bool lbDaily;
        static bool lbLoading;
        static bool mobileEnter;
        static bool protOpen;
        static float hurtK;
        static float lbNext;
        static float ultAt;
        /// <summary>
        /// These start at -1, not the int default 0; because they are static, whatever value is
        /// assigned is kept for every Hud instance that follows.
        /// </summary>
        static int contractsEnabled29=-1;
        static int hudParts12=-1;
        static int lbBoard;
        static int liveClicks=-1;
        static int petPick;
        static string ultName;
        string inventoryCosmeticId;
        string inventoryCosmeticSlot;
        string migrateError;
        string reforgeName;
        string rhtDisplay;
        string rhtTitle;
        string tutorialPointerHero01;
        string voiceDraft;
        string[] rhtRaw;
        // Action-bar slot order; the Taoist dock adds slot 7, its second spell.
        static readonly int[] StdDockOrder={0,1,2,3,4,5,6};
        /// <summary>
        /// Same slots as StdDockOrder with 7 inserted before 6: position 6 holds slot 7 and
        /// position 7 holds slot 6, so slot 6 is last in both orders and this dock is one entry
        /// longer.
        /// </summary>
        static readonly int[] TaoDockOrder={0,1,2,3,4,5,7,6};
        /// <summary>
        /// Index 0 is empty, so rank 0 shows no word; valid ranks run 0 to 5, and rank 3 reads
        /// BRAVO.
        /// </summary>
        static readonly string[] RankWords={"","DECENT","COOL","BRAVO","AWESOME","STYLISH"};
        /// <summary>
        /// Five tab names, so any index used with this array must stay in 0..4.
        /// </summary>
        static readonly string[] CompactSettingsTabs06={"Game","Controls","Graphics","Live","Nameplates"};
        /// <summary>
        /// Parallel to NameplateOptionDescriptions06: option i takes its title and description from
        /// index i of each, so both must keep two entries in the same order.
        /// </summary>
        static readonly string[] NameplateOptionTitles06={"Classic","Compact"};
        static readonly string[] NameplateOptionDescriptions06={"Name, rank and status on separate lines above the hero.","Name and rank on one short line that keeps the view clear."};
        const string NotesVersion="notes-v1";
        const string HudPartsKey12="ps_hudparts12";
        const string ContractsPreference29="ps_contracts29";
        /// <summary>
        /// HudParts12 and HudPartLabels12 are parallel, ten entries each: index 5 pairs
        /// HudPart12.Speech with Speech bubbles. Adding, removing or reordering a part means doing
        /// the same in the label array.
        /// </summary>
        static readonly HudPart12[] HudParts12={HudPart12.RegionMap,HudPart12.Missions,HudPart12.Events,HudPart12.Notices,HudPart12.Chat,HudPart12.Speech,HudPart12.WorldLabels,HudPart12.CombatNumbers,HudPart12.Social,HudPart12.VitalsSkills};
        static readonly string[] HudPartLabels12={"Region map","Missions","Events","Notices","Chat","Speech bubbles","World labels","Combat numbers","Social","Vitals and skills"};
        /// <summary>
        /// Lowercase slot keys for the skin columns; unlike leftSlots and rightSlots, they list
        /// armor for the chest and have cape and aura where the gear columns have Ring and Amulet.
        /// </summary>
        static readonly string[] SkinLeftSlots={"helm","armor","gloves","boots"};
        static readonly string[] SkinRightSlots={"weapon","offhand","cape","aura"};
        // Hero-name dice: a first half and a second half are joined.
        static readonly string[] nameA={"Ash","Bright","Cinder","Dawn","Ember","Frost","Gale","Iron","Moon","Raven","Shadow","Storm","Thorn","Vale","Wild"};
        /// <summary>
        /// Fifteen halves in each array, so 15 × 15 gives 225 names; Storm joined with rider gives
        /// Stormrider.
        /// </summary>
        static readonly string[] nameB={"blade","born","brand","fall","fang","heart","hollow","mane","rider","song","strider","thorn","ward","whisper","wing"};
        // Quality descriptions, indexed by MobilePerf.Quality.
        static readonly string[] qualityInfo={"Picks the best look your device can hold steady","Full lighting, shadows and effects","Lighter effects for a steadier frame rate","Lowest cost for older phones and long sessions"};
        // Zone danger by severity: 0 easy, 1 fair, 2 hard, 3 deadly.
        static readonly string[] dangerName={"EASY ZONE","FAIR ZONE","HARD ZONE","DEADLY ZONE"};
        /// <summary>
        /// Index 0 is empty; only ranks 1 to 3 have a label here, and a rank of 4 or more is out of
        /// range for this array.
        /// </summary>
        static readonly string[] triadRankLabels06={"","1ST","2ND","3RD"};
        /// <summary>
        /// Starts empty, is keyed by int and, being static, is filled once for all Hud instances.
        /// </summary>
        static readonly Dictionary<int,string> triadLargeRanks06=new Dictionary<int,string>();
        // Waykeeper chapters: eight regions per page.
        static readonly string[] wkNumerals={"I","II","III","IV","V"};
        /// <summary>
        /// Parallel to wkNumerals, five entries each: chapter index 2 pairs III with THE DEEP
        /// FRONTIER. At eight regions a page, five chapters cover forty regions.
        /// </summary>
        static readonly string[] wkChapterNames={"THE FIRST ROADS","THE WILD MARCHES","THE DEEP FRONTIER","THE FAR REALMS","THE LAST SHORES"};
        // Paper-doll columns of the inventory.
        static readonly Slot[] leftSlots={Slot.Helm,Slot.Chest,Slot.Gloves,Slot.Boots};
        static readonly Slot[] rightSlots={Slot.Weapon,Slot.Offhand,Slot.Ring,Slot.Amulet};
        /// <summary>
        /// uxInvLeftSlots and uxInvRightSlots repeat leftSlots and rightSlots slot for slot but are
        /// separate arrays, so an edit to one pair does not reach the other.
        /// </summary>
        static readonly Slot[] uxInvLeftSlots={Slot.Helm,Slot.Chest,Slot.Gloves,Slot.Boots};
        static readonly Slot[] uxInvRightSlots={Slot.Weapon,Slot.Offhand,Slot.Ring,Slot.Amulet};
        // Caches keyed by value, cleared when they grow past their cap.
        static readonly Dictionary<int,string> uxActCounts=new Dictionary<int,string>(), uxActPages=new Dictionary<int,string>();
        /// <summary>
        /// These static caches live for the whole session and are shared by every Hud; a Texture2D
        /// removed from a dictionary stays in memory until Object.Destroy is called on it.
        /// </summary>
        static readonly Dictionary<int,Texture2D> diamondTex=new Dictionary<int,Texture2D>();
        /// <summary>
        /// Keyed by a value tuple, which compares each element: two lookups with the same string,
        /// int and bool share one texture.
        /// </summary>
        static readonly Dictionary<(string,int,bool),Texture2D> emblems16=new Dictionary<(string,int,bool),Texture2D>();
        /// <summary>
        /// A list, not a dictionary, so finding an entry means walking it in order.
        /// </summary>
        static readonly List<PlateTex16> plates16=new List<PlateTex16>();
        static readonly Dictionary<int,Texture2D> vipSwatches=new Dictionary<int,Texture2D>();
        // Floating combat text and the HUD message log.
        static readonly List<FloatText> floats=new List<FloatText>();
        /// <summary>
        /// floats and log are static, so text and lines added by one Hud stay visible to the next
        /// until they are removed.
        /// </summary>
        static readonly List<LogLine> log=new List<LogLine>();
        // First-time tips: ids already shown, and the queue of {title, text, hex colour} still to show.
        static readonly HashSet<string> tipSeen=new HashSet<string>();
        /// <summary>
        /// First in, first out: tips show in the order they were enqueued, and each array holds
        /// three strings, with the title at 0, the text at 1 and the hex colour at 2.
        /// </summary>
        static readonly Queue<string[]> tipQueue=new Queue<string[]>();
        /// <summary>
        /// An instance field, while tipSeen and tipQueue are static: each Hud has its own current
        /// tip, but all share the seen set and the queue.
        /// </summary>
        string[] tipNow;
        /// <summary>
        /// One GUIContent shared by every caller; setting its text replaces what the previous
        /// caller left, so a caller must finish with it before the next one sets it.
        /// </summary>
        static readonly GUIContent measured=new GUIContent();
        // Season-set skins are painted Legendary (ItemIconForge16), so their glint is a Legendary one.
        static readonly Item passSkinGlint=new Item{name="Season skin",rarity=Rarity.Legendary};
        /// <summary>
        /// Evaluated on each read, so a change to Loc.Pt switches between SocialDatePt02 and
        /// SocialDateEn02 on the next call, with no cache to reset.
        /// </summary>
        static IFormatProvider UxSocCulture=>Loc.Pt?SocialDatePt02:SocialDateEn02;
        const string Aw27PanelResource="Awakened/aw27_panel";
        const string Aw27ComponentsResource="Awakened/aw27_components";
        /// <summary>
        /// Ends in a slash so a file name can be appended directly: VipArt09Root plus crest gives
        /// VipArt09/crest.
        /// </summary>
        const string VipArt09Root="VipArt09/";
        const string VipNewsPreference="ps_vipnews_hide";
        // Pixel glyphs: each string is one row, top to bottom.
        // Google G: 'R','Y','G','B' are the brand colours.
        static readonly string[] gIcon={"...RRRR...",".RR....R..","R.........","Y.........","Y....BBBBB","Y.......B.","G.......B.",".G.....B..","..GG..B...","....GG...."};
        // Shield: 'M' the main colour, 'W' highlight, 'D' shade.
        static readonly string[] shieldIcon={"MMMMMMMMM","MWWMMMMDM","MWMMMMMDM","MWMMMMMDM","MMMMMMMDM",".MMMMMDM.",".MMMMMDM.","..MMMDM..","...MDM...","....M...."};
        /// <summary>
        /// Seven rows of seven characters; a hash marks a filled pixel and a dot an empty one.
        /// </summary>
        static readonly string[] selectionPawPixels={".#...#.","###.###",".#...#.","...#...",".#####.","#######",".#####."};
        /// <summary>
        /// starG and StarPix are both 5×5 and differ only in their second row, so swapping one for
        /// the other changes the drawn shape.
        /// </summary>
        static readonly string[] starG={"..#..",".###.","#####",".###.",".#.#."};
        static readonly string[] StarPix={"..#..","..#..","#####",".###.",".#.#."};
        // 14x9 Discord mark, baked into discordTex.
        static readonly string[] DiscordMark={"..##......##..",".############.","##############","###..####..###","###..####..###","##############","##############",".###......###.","..#........#.."};
        // 7x7 talent tier glyphs, indexed like Talents.TierName.
        static readonly string[][] tierGlyph={
            new[]{"...#...","..###..",".#####.","...#...","...#...","..###..",".#...#."},
            new[]{".##.##.","#######","#######",".#####.","..###..","...#...","......."},
            new[]{"....##.","...##..","..####.","....##.","...##..","..##...",".#....."},
            new[]{"......#",".....#.","#...#..",".#.#...","..#....",".#.#...","#...#.."},
            new[]{"...#...","...#...","#######",".#####.","..###..",".##.##.",".#...#."},
            new[]{"...#...","..###..",".#####.","#######",".#####.","..###..","...#..."},
        };
        // 8x8 menu glyphs: bag, map, talent, settings.
        static readonly string[][] menuIcons={
            new[]{"..####..",".#....#.","########","#......#","#..##..#","#......#","#......#","########"},
            new[]{"#..##..#","##.##.##","#.####.#","#..##..#","#.####.#","##.##.##","#..##..#","........"},
            new[]{"...##...","..####..",".######.","########","...##...","...##...","..####..","........"},
            new[]{"..#..#..","########",".#.##.#.","########",".#.##.#.","########","..#..#..","........"},
        };
        // 9x9 patron glyphs; an unknown patron falls back to Duo.
        static readonly Dictionary<Patron,string[]> patronGlyph=new Dictionary<Patron,string[]>{
            {Patron.Ember,new[]{"....#....","...###...","..#####..","..##.##..",".###.###.",".##...##.",".###.###.","..#####..","...###..."}},
            {Patron.Rime,new[]{"....#....","#...#...#",".#..#..#.","..#.#.#..","#########","..#.#.#..",".#..#..#.","#...#...#","....#...."}},
            {Patron.Tide,new[]{".........","..##.....",".#..#..#.","#....##..",".........","..##.....",".#..#..#.","#....##..","........."}},
            {Patron.Storm,new[]{"....###..","...###...","..###....",".######..","....###..","...###...","..##.....",".#.......","........."}},
            {Patron.Thorn,new[]{"....#....","...###...","#..###..#",".#.###.#.","..#####..","...###...","...###...","...###...","..#####.."}},
            {Patron.Duo,new[]{"..##.##..",".#..#..#.","#...#...#","#...#...#",".#..#..#.","..##.##..","....#....","...###...","..#####.."}},
        };
        // Class accents, indexed by PlayerClass.
        static readonly Color[] classAccent={Art.Hex("8fdc6a"),Art.Hex("ff7a5a"),Art.Hex("c48aff"),Art.Hex("ffb347"),Art.Hex("5ee6c8"),AwakenedFx.Ki};
        // 5x5 element watermarks on the gems: flame, frost and storm.
        static readonly string[] MarkFlame={"..#..",".##..",".###.","#####",".###."};
        /// <summary>
        /// All three marks are five rows of five characters.
        /// </summary>
        static readonly string[] MarkFrost={"#.#.#",".###.","#####",".###.","#.#.#"};
        static readonly string[] MarkStorm={"..##.",".##..","####.","..##.",".##.."};
        // Patch notes shown once per NotesVersion.
        static readonly string[] notes={"New: Awakened class, fighting with ki alone.","Season pass sets for every class.","Parties: loot rules, invitations and a shared chronicle.","Touch controls can be moved and resized from settings."};
        // The zone whose card is showing; zone cards now go through the notice queue.
        Zone zoneCard;
        // Loot labels sort nearest first, measured from labelFrom.
        int NearerDrop(LootDrop a,LootDrop b)=>(a.transform.position-labelFrom).sqrMagnitude.CompareTo((b.transform.position-labelFrom).sqrMagnitude);
        /// <summary>
        /// Keys are matched through UxVipLinesKey's own equality; being static, the cached lines
        /// are shared by every Hud.
        /// </summary>
        static readonly Dictionary<UxVipLinesKey,string[]> uxVipLines=new Dictionary<UxVipLinesKey,string[]>();
        string uxInviteShown;
    }
}
