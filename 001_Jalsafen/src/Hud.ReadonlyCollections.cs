/*
 * Holds the per-instance state of the Hud MonoBehaviour: fixed-size arrays, lists, dictionaries
 * and sets created once with the component, plus scalar fields with their starting values. Each
 * field marked readonly keeps the same collection or object for the Hud's lifetime, so only its
 * contents change; the scalars, matrices, vectors and the two public properties can be reassigned.
 * Value-type arrays begin zeroed, while string, Font and object-reference arrays begin filled with
 * null, so a slot read before it is written returns those defaults. All of these initializers run
 * when Unity constructs the component, which happens before Awake.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Keyed by a value tuple, so a lookup hits only when both the string and the int match;
        /// the string part compares by ordinal content, not by reference.
        /// </summary>
        private readonly Dictionary<(string, int), Texture2D> abilityIcons = new Dictionary<(string, int), Texture2D>();
        /// <summary>
        /// Eight floats, all zero at start; the array cannot grow, so an index outside 0 to 7
        /// throws IndexOutOfRangeException.
        /// </summary>
        private readonly float[] dockX = new float[8];
        private readonly List<LootDrop> labelDrops = new List<LootDrop>();
        private readonly List<Rect> labelRects = new List<Rect>();
        /// <summary>
        /// Every one of the five tuple parts must match for a hit. If only the second int differs,
        /// for example 14 against 15, the lookup finds a separate entry and does not overwrite the
        /// first one.
        /// </summary>
        private readonly Dictionary<(string, int, int, int, int), int> fittedSizes = new Dictionary<(string, int, int, int, int), int>();
        /// <summary>
        /// Starts at -1, which is unequal to every non-negative int, so an equality test against a
        /// counter that starts at zero fails until this field is first assigned.
        /// </summary>
        private int blockFrame = -1;
        /// <summary>
        /// Starts as an empty string rather than null, so Length, comparisons and concatenation
        /// work before the first assignment.
        /// </summary>
        private string mobileChat = "";
        private float barWidth = 560f;
        private float ghostHp = -1f;
        /// <summary>
        /// A long and not an int, so it can store values above int.MaxValue without wrapping. Its
        /// start of -1 is below any non-negative amount.
        /// </summary>
        private long xpBarSeen = -1;
        private int goldSeen = -1;
        /// <summary>
        /// For any time value t of zero or more, t minus this start of -99 is at least 99. Any
        /// elapsed-time test with a window shorter than that therefore reads as already expired.
        /// </summary>
        private float ultAffT = -99f;
        private readonly Dictionary<string, float> chipPeak = new Dictionary<string, float>();
        private readonly List<Hud.Chip> chips = new List<Hud.Chip>();
        /// <summary>
        /// The dictionary keeps a reference to each Unit key for as long as its entry exists, so
        /// those objects stay reachable from the Hud until they are removed.
        /// </summary>
        private readonly Dictionary<Unit, float> barGhost = new Dictionary<Unit, float>();
        private float heroRankAt = -999f;
        private float reforgeShowT = -99f;
        private float autoTarget = 0.8f;
        private int autoBudgetStep = 1;
        private int crestKills = -1;
        /// <summary>
        /// Both quest dictionaries use Game.Quest keys but are independent, so a quest can be
        /// present in one and absent from the other. Code reading questFlash must not assume that
        /// questSeen holds the same key.
        /// </summary>
        private readonly Dictionary<Game.Quest, int> questSeen = new Dictionary<Game.Quest, int>();
        private readonly Dictionary<Game.Quest, float> questFlash = new Dictionary<Game.Quest, float>();
        /// <summary>
        /// Starts at +99, while the field below starts at -99. The two defaults sit on opposite
        /// sides of zero, so checks that rely on them behave differently at start-up.
        /// </summary>
        private float zoneCardT = 99f;
        private float zoneLastShownAt = -99f;
        private float bossIntroT = 99f;
        private float bossGhost = -1f;
        private float bossLastF = 1f;
        /// <summary>
        /// As a HashSet, Add returns false and changes nothing when the Item is already present, so
        /// each Item is held at most once. Membership uses the Item type's equality.
        /// </summary>
        private readonly HashSet<Item> seenItems = new HashSet<Item>();
        private readonly HashSet<Item> shownLast = new HashSet<Item>();
        private float invDrawnT = -10f;
        /// <summary>
        /// Three eight-slot float arrays, all zero at start. They share a length, so an index from
        /// 0 to 7 is valid in each.
        /// </summary>
        private readonly float[] prevCd = new float[8];
        private readonly float[] readyAt = new float[8];
        private readonly float[] pressAt = new float[8];
        private int csSel = -1;
        private int csCreateSlot = -1;
        private string csName = "";
        private string csError = "";
        private float csDeleteArm = -9f;
        private int csLastClickSlot = -1;
        private readonly Dictionary<string, Rect> selectionLayout = new Dictionary<string, Rect>();
        /// <summary>
        /// Starts empty, like the other credential and form strings that follow. Each is an
        /// ordinary managed string held for the Hud's lifetime.
        /// </summary>
        private string loginPass = "";
        private string gateId = "";
        private string gateName = "";
        private string gateEmail = "";
        private string gateCode = "";
        private string gateRecover = "";
        private string signupPass = "";
        private string signupPass2 = "";
        private string resetPass = "";
        private string resetPass2 = "";
        /// <summary>
        /// The only non-empty default among the form strings on these lines: it starts as "signup"
        /// while its neighbours start as "".
        /// </summary>
        private string codeFor = "signup";
        private string lastAutoCode = "";
        /// <summary>
        /// The only bool among the form fields, and it starts true.
        /// </summary>
        private bool gateFocus = true;
        private float gateCheckAt = -1f;
        private float nameCheckAt = -1f;
        private float codeSentAt = -99f;
        private string gateChecked = "";
        private string nameChecked = "";
        private string gateMsg = "";
        private string protEmail = "";
        private string protPass = "";
        private string protCode = "";
        private string protMsg = "";
        private string protLastAuto = "";
        private float protDoneT = -99f;
        private float protCodeAt = -99f;
        private string lastGateStatus = "";
        private float boonShownAt = -9f;
        /// <summary>
        /// First-in, first-out: Dequeue and Peek return the oldest pair still queued. Each pair
        /// holds a float key and a long value.
        /// </summary>
        private readonly Queue<KeyValuePair<float, long>> xpGains = new Queue<KeyValuePair<float, long>>();
        private int xpSeenLevel = -1;
        private int actSelected = 1;
        /// <summary>
        /// Twenty-eight zero-sized rects at start; the length is fixed when the Hud is constructed.
        /// </summary>
        private readonly Rect[] actCells = new Rect[28];
        private float actScale = 1;
        private int actMobileCalendarSeen = -1;
        private readonly Rect[] actMobileMissions = new Rect[3];
        private readonly List<string> actMobileTextPages = new List<string>();
        private readonly Rect[] actOddsRowBounds = new Rect[5];
        /// <summary>
        /// One GUIContent instance is allocated per Hud and held here, so any code that fills it
        /// overwrites what the previous user left.
        /// </summary>
        private readonly GUIContent actMeasure = new GUIContent();
        /// <summary>
        /// Seven ints, all zero at start, so every entry reads as 0 until assigned.
        /// </summary>
        private readonly int[] actMissionOrder = new int[7];
        private readonly Rect[] actShortcutAvoid = new Rect[48];
        private float auraNewsZoom11 = 1f;
        private float auraNewsArtOpened11 = -99f;
        /// <summary>
        /// Three Font slots that start as null; reading one before assignment yields null, not a
        /// default font.
        /// </summary>
        private readonly Font[] auraNewsMobileFonts11 = new Font[3];
        private int aw24ReleaseFrame = -2;
        private float aw24EntryAt = -1f;
        /// <summary>
        /// The client is created eagerly when the Hud is constructed and can never be replaced,
        /// because the field is readonly.
        /// </summary>
        private readonly BattlePassClient battlePass = new BattlePassClient();
        private readonly Dictionary<string, Texture2D> passArt = new Dictionary<string, Texture2D>();
        private int passCloseFrame = -1;
        private int passLevel = 1;
        private int passFirstLevel = 1;
        private readonly Vector2[] passMissionScroll = new Vector2[3];
        private readonly List<BattlePassClient.Mission> passMissionRows = new List<BattlePassClient.Mission>();
        /// <summary>
        /// StringComparer.Ordinal compares UTF-16 code units exactly, ignoring culture. For
        /// example, "Set" and "set" count as two distinct members.
        /// </summary>
        private readonly HashSet<string> passSets = new HashSet<string>(StringComparer.Ordinal);
        private string passOffer = "";
        /// <summary>
        /// Five SeasonSetPreviewStage references, all null until assigned.
        /// </summary>
        private readonly SeasonSetPreviewStage[] passLineup = new SeasonSetPreviewStage[5];
        private float passMobileTrackOffset = -1f;
        private readonly HashSet<string> passShortcutDone = new HashSet<string>(StringComparer.Ordinal);
        private readonly List<Hud.Chat09Row> chat09Rows = new List<Hud.Chat09Row>();
        /// <summary>
        /// Entries are keyed by Net.ChatLine instances and use that type's equality for lookups.
        /// </summary>
        private readonly Dictionary<Net.ChatLine, Hud.Chat09Cached> chat09Cache = new Dictionary<Net.ChatLine, Hud.Chat09Cached>();
        private string chat09Counter = "0 / 120";
        private readonly Dictionary<string, Hud.Chat09BubbleCached> chat09BubbleCache = new Dictionary<string, Hud.Chat09BubbleCached>();
        /// <summary>
        /// Capacity 32 is only the initial allocation, not a limit: adding a 33rd item grows the
        /// backing array. The same applies to every other list created here with a capacity.
        /// </summary>
        private readonly List<string> chat09BubbleExpired = new List<string>(32);
        private float chat09BubblePruned = -100f;
        private float bannerPickT = -9f;
        private readonly float[] class03Hover = new float[6];
        private readonly Rect[] class03Rows = new Rect[6];
        private int class03LastFrame = -99;
        private int class03AnimFrame = -1;
        private int class03Selected = -1;
        private readonly List<Rect> contractsObstacles29 = new List<Rect>(32);
        private readonly Dictionary<int, Vector2> contractsContacts29 = new Dictionary<int, Vector2>();
        private int contractsLayoutFrame29 = -1;
        private int contractsTouchGuiFrame29 = -9;
        private bool contractsTextFits29 = true;
        private int ep62Frame = -100;
        private readonly Dictionary<int, Hud.Gate03Motion> gate03Motion = new Dictionary<int, Hud.Gate03Motion>();
        private float gate03OpenedAt = -1f;
        private float gate03StepAt = -1f;
        private float gate03ExitT = -1f;
        private int gate03LastStep = -1;
        private float gate03BoardScale = 1f;
        private float invSelAt = -9f;
        private float invSellArmAt = -9f;
        private readonly List<KeyValuePair<Vector2, string>> invTips = new List<KeyValuePair<Vector2, string>>();
        private float skinPickAt = -9f;
        private readonly List<BattlePassClient.Cosmetic> inventoryCosmetics = new List<BattlePassClient.Cosmetic>();
        private readonly Dictionary<string, Texture2D> spellTex = new Dictionary<string, Texture2D>();
        private float tip01Scale = 1f;
        private int tip01HoverStat = -1;
        private int tip01Help = -1;
        private int tip01DrawFrame = -1;
        private readonly GUIContent tip01Measure = new GUIContent();
        private readonly Dictionary<(string, int, int), float> tip01Measurements = new Dictionary<(string, int, int), float>();
        private readonly Dictionary<Item, Hud.Tip01Cached> tip01Models = new Dictionary<Item, Hud.Tip01Cached>();
        private readonly List<Hud.Tip01Block> tip01Blocks = new List<Hud.Tip01Block>();
        private readonly List<Hud.Tip01Block> tip01OtherBlocks = new List<Hud.Tip01Block>();
        private readonly List<Hud.Tooltip01TextRecord> tip01TextRecords = new List<Hud.Tooltip01TextRecord>();
        private readonly Dictionary<string, Rect> tip01ButtonRects = new Dictionary<string, Rect>();
        private string mobileAuthNameAsked21 = "";
        /// <summary>
        /// Readable from outside but settable only within Hud. It starts as a zero-length array, so
        /// callers can loop over it without a null check. Because arrays are reference types, a
        /// caller holding the returned array can still change its elements.
        /// </summary>
        public Rect[] MobileAuthActionPixels21 { get; private set; } = new Rect[0];
        /// <summary>
        /// Starts as an empty string; like the property above, only Hud code can replace it.
        /// </summary>
        public string MobileAuthForm21 { get; private set; } = "";
        private readonly Dictionary<int, GUIStyle> styles16 = new Dictionary<int, GUIStyle>();
        private readonly List<Rect> mobileNoticeRects19 = new List<Rect>(8);
        private readonly List<Rect> mobileNoticeObstacles19 = new List<Rect>(16);
        private readonly List<float> mobileNoticeYs19 = new List<float>(20);
        private int noticeMeasuredLocale16 = -1;
        private readonly List<Rect> noticeReserved10 = new List<Rect>(32);
        private readonly List<Rect> noticeTooltips10 = new List<Rect>(12);
        private int noticeLayoutLocale10 = -1;
        private float noticeProtectDensity10 = 1f;
        private int noticeDrawnFrame10 = -100;
        private int npcTalkLanguageVersion = -1;
        private readonly Rect[] npcTalkReplies = new Rect[3];
        private readonly Rect[] npcTalkReplyTextRects = new Rect[3];
        private readonly int[] npcTalkReplyFontSizes = new int[3];
        private int npcActive = -1;
        private int npcPrompt = -1;
        private int npcPromptWho = -1;
        private int npcPromptFrame = -1;
        private float npcPromptOffAt = -99f;
        private int npcTalkQueued = -1;
        private int obFrame = -1;
        /// <summary>
        /// Three parallel 32-slot arrays of rects, strings and floats follow. The string array
        /// starts with 32 nulls, not empty strings.
        /// </summary>
        private readonly Rect[] regionHudOnboardingFooterTextRectsPixels = new Rect[32];
        private readonly string[] regionHudOnboardingFooterTexts = new string[32];
        private readonly float[] regionHudOnboardingFooterPixelScales = new float[32];
        private readonly Rect[] regionHudOnboardingRewardChipRectsPixels = new Rect[2];
        private readonly Rect[] regionHudOnboardingTrackMarkerRectsPixels = new Rect[32];
        private readonly Rect[] regionHudOnboardingTitleLineRectsPixels = new Rect[8];
        /// <summary>
        /// A Vector2 struct starting at (200, 200); assigning it copies both components.
        /// </summary>
        private Vector2 obAnchor = new Vector2(200f, 200f);
        private int obHaveSeen = -1;
        private readonly Dictionary<string, Texture2D> passDrawn = new Dictionary<string, Texture2D>();
        /// <summary>
        /// These six arrays are sized from PauseLabels.Length when the Hud is constructed, so they
        /// share one length and any index valid in one is valid in all.
        /// </summary>
        private readonly Rect[] pauseRows = new Rect[PauseLabels.Length];
        private readonly Rect[] pauseVisibleRows = new Rect[PauseLabels.Length];
        private readonly Rect[] pauseTextRects = new Rect[PauseLabels.Length];
        private readonly string[] pauseTexts = new string[PauseLabels.Length];
        private readonly float[] pauseFontPixels = new float[PauseLabels.Length];
        /// <summary>
        /// All hover values start at zero.
        /// </summary>
        private readonly float[] pauseHoverValues = new float[PauseLabels.Length];
        private float pauseScale = 1f;
        private int pauseHover = -1;
        private int pausePendingAction = -1;
        /// <summary>
        /// Starts at -9, unlike the pause fields above it that start at -1.
        /// </summary>
        private int pauseReleaseFrame = -9;
        private int pip09DrawFrame = -1;
        private float pip14PageAlpha = 1f;
        private readonly PipSpeechMotion10 pip10Motion = new PipSpeechMotion10();
        private readonly List<Rect> pip11Obstacles = new List<Rect>(32);
        private int pip11ObstacleBorn = -100;
        /// <summary>
        /// Capacity 24 pre-allocates space for the first 24 entries only; it does not bound the
        /// list.
        /// </summary>
        private readonly List<Hud.PushTextCheck> pushTextChecks = new List<Hud.PushTextCheck>(24);
        private readonly Rect[] pushCardPixels = new Rect[4];
        private readonly GUIContent pushMeasure = new GUIContent();
        /// <summary>
        /// A seven-part tuple key, including two bools, maps to a KeyValuePair struct. The pair is
        /// stored by value, but the GUIContent inside it is a shared reference, so changing that
        /// object affects every reader of the entry.
        /// </summary>
        private readonly Dictionary<(string, int, int, int, int, bool, bool), KeyValuePair<int, GUIContent>> regionHudFits = new Dictionary<(string, int, int, int, int, bool, bool), KeyValuePair<int, GUIContent>>();
        private readonly List<Item> relicItems28 = new List<Item>(8);
        private int relicOpenedFrame28 = -1;
        private string relicFooter28 = "";
        private float sellArmedAllAt = -9f;
        /// <summary>
        /// -1 in two's complement has every bit set, so a test such as sellMask &amp; (1 &lt;&lt;
        /// k) is non-zero for each k from 0 to 31 until the mask is changed.
        /// </summary>
        private int sellMask = -1;
        /// <summary>
        /// Starts true.
        /// </summary>
        private bool sellKeepUpgrades = true;
        private string socialSearch01 = "";
        private string socialChat01 = "";
        private int socialEscapeFrame01 = -1;
        private float socialDrawScale02 = 1f;
        private readonly List<Rect> socialActionPixels01 = new List<Rect>();
        private readonly List<Hud.SocialTextProbe01> socialTextProbes01 = new List<Hud.SocialTextProbe01>();
        private readonly Dictionary<int, float> socialHover01 = new Dictionary<int, float>();
        private readonly List<Item> socialEquipment01 = new List<Item>();
        private readonly List<string> socialMessageLines01 = new List<string>();
        private readonly List<Rect> socialChatPreviewPixels01 = new List<Rect>();
        private readonly List<Hud.SocialChronicleEntry02> socialChronicleEntries02 = new List<Hud.SocialChronicleEntry02>();
        private readonly Rect[] socialEquipmentSlots04 = new Rect[8];
        private readonly List<float> socialChatHeights02 = new List<float>();
        private readonly Rect[] socialPartyMemberRects03 = new Rect[4];
        /// <summary>
        /// Ordinal string keys mapping to long values; keys differing only in case are separate
        /// entries.
        /// </summary>
        private readonly Dictionary<string, long> socialInviteSeen07 = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// SocialInvite values leave this queue in the order they were enqueued.
        /// </summary>
        private readonly Queue<SocialInvite> socialInviteQueue07 = new Queue<SocialInvite>();
        private readonly List<string> socialInvitePrune07 = new List<string>();
        private readonly List<Hud.SocialInviteNoticeTextProbe07> socialInviteText07 = new List<Hud.SocialInviteNoticeTextProbe07>();
        private int socialInviteEscapeFrame08 = -1;
        private float socialInviteDensity07 = 1f;
        private float socialInviteStaleAt07 = -1f;
        /// <summary>
        /// Starts at 10, not the -1 used by most int fields here.
        /// </summary>
        private int socialInviteFixtureCharacter07 = 10;
        private readonly List<Hud.SocialListRow01> socialRows01 = new List<Hud.SocialListRow01>();
        private readonly List<string> socialItemLines01 = new List<string>();
        private readonly List<Hud.SocialPartyChromeProbe04> socialPartyChrome04 = new List<Hud.SocialPartyChromeProbe04>();
        private readonly List<Hud.SocialPartyHudProbe06> socialPartyHudProbes06 = new List<Hud.SocialPartyHudProbe06>();
        private readonly Rect[] socialPartyTransferPortraits06 = new Rect[2];
        private readonly Rect[] socialPartyTransferNames06 = new Rect[2];
        private readonly Rect[] socialPartyRuleRects03 = new Rect[3];
        private readonly string[] partyRuleWrapped06 = new string[3];
        private readonly string[] partyRuleTranslated06 = new string[3];
        private int partyRuleWidth06 = -1;
        private int partyRuleFont06 = -1;
        private int partyRuleLoc06 = -1;
        private int socialPrivacyPending02 = -1;
        private int streamTotemAnimationFrame = -1;
        private int streamTotemBlockFrame = -1;
        private int streamTotemDetailBlockFrame = -1;
        private readonly GUIContent streamEntryMeasure = new GUIContent();
        private readonly Dictionary<(string, int, int, bool), float> streamEntryHeights = new Dictionary<(string, int, int, bool), float>();
        private int streamEntryClosedFrame = -1;
        private readonly Dictionary<(string, int, int), string> streamEntryShortLabels01 = new Dictionary<(string, int, int), string>();
        private readonly List<Hud.TouchEditContact26> touchEditContacts26 = new List<Hud.TouchEditContact26>(12);
        private readonly List<Hud.TouchEditControl26> touchEditControls26 = new List<Hud.TouchEditControl26>(17);
        /// <summary>
        /// Starts at 100, not the -1 used by most selection fields here.
        /// </summary>
        private int touchSelected26 = 100;
        private int tutorialPointerMeters01 = -1;
        private string tutorialPointerDistance01 = "";
        private int tutorialPointerLevel01 = -1;
        private int tutorialPointerRank01 = -1;
        private int tutorialPointerLoc01 = -1;
        private string vipFriend = "";
        private int vipAuraExample = 2;
        private int auraTipFrame05 = -9;
        private int auraTabFrame05 = -9;
        private int vipMobileOffer06 = 1;
        private int vipMobileLastTab06 = -1;
        private readonly List<int> vipMobilePages06 = new List<int>(12);
        private readonly List<string> vipMobileLines06 = new List<string>(32);
        private readonly Dictionary<string, Texture2D> vipArtTextures09 = new Dictionary<string, Texture2D>(48);
        private float vipNewsEntryAt = -1f;
        private float vipNewsClosedAt = -1f;
        private int vipNewsReleaseFrame = -2;
        private readonly Dictionary<string, float> vipNewsHover = new Dictionary<string, float>();
        private readonly Font[] vipNewsFonts = new Font[3];
        private int vipPlanChoice = -1;
        private readonly Dictionary<string, float> vipHover = new Dictionary<string, float>();
        private int vitalArcStepFrame06 = -1;
        private int uxActFrame = -10;
        private float uxActOpenAt = -9f;
        private float uxActCloseAt = -9f;
        private float uxActTabAt = -9f;
        private float uxActBracket = 1.25f;
        private long uxActClockSecond = -1;
        private readonly List<string> uxActInfoLines = new List<string>();
        private float uxActInfoWidth = -1f;
        private int uxActInfoLocale = -1;
        private readonly Dictionary<Net.ChatLine, Hud.UxChatLayout> uxChatMapCache = new Dictionary<Net.ChatLine, Hud.UxChatLayout>();
        private readonly Dictionary<string, Hud.UxChatLayout> uxChatGroupCache = new Dictionary<string, Hud.UxChatLayout>();
        private readonly List<Hud.UxChatRow> uxChatRows = new List<Hud.UxChatRow>();
        private string uxChatGroupDraft = "";
        private float uxChatOpenAt = -9f;
        private float uxChatTabAt = -9f;
        private readonly Rect[] uxChatTabs = new Rect[2];
        private readonly float[] uxChatAlphas = new float[16];
        private int uxChatFieldSize = -1;
        private readonly Dictionary<string, Hud.UxChatBubbleLayout> uxChatBubbles = new Dictionary<string, Hud.UxChatBubbleLayout>();
        private float uxChatBubblePruned = -100f;
        private readonly List<string> uxChatBubbleExpired = new List<string>(32);
        private int uxClassPagePrev = -1;
        private int uxClassPageCls = -1;
        private int uxClassPageCount = -1;
        private float uxClassPageAt = -9f;
        /// <summary>
        /// A one-element string array whose single slot is null until assigned.
        /// </summary>
        private readonly string[] uxClassOne = new string[1];
        private readonly int[] uxClassPageMasks = new int[3];
        private int uxDhudDockFrame = -1;
        private int uxDhudLogFrame = -1;
        private int uxDhudLvShown = -1;
        private int uxDhudOrbsRank = -1;
        private readonly Rect[] uxDhudSlots = new Rect[8];
        private int uxDhudNameLevel = -1;
        private int uxPnNpcShown = -9;
        private int uxDcFrame = -9;
        private float uxDcOpenedAt = -9f;
        private float uxDcCloseAt = -9f;
        private float uxGhUtilR = -1f;
        private float uxGhUtilScale = -1f;
        private int uxGhUtilLoc = -1;
        private int uxSideLeftFrame = -1;
        private float uxGuestLabelPx = 1.25f;
        private int uxGhLevelShown = -1;
        private readonly string[] uxGhLevel = new string[2];
        private readonly string[] uxObLine = new string[3];
        private int uxGateFocus = -1;
        private int uxHeroPagePrev = -1;
        private float uxHeroPageAt = -9f;
        private float uxHeroSheetAt = -9f;
        private float uxHeroSheetCloseAt = -9f;
        private int uxHeroPlayedId = -1;
        private float uxInvDeskOpenAt = -9f;
        private float uxInvDeskCloseAt = -9f;
        private float uxInvDeskViewAt = -9f;
        private int uxInvDeskShownView = -1;
        private readonly string[] uxInvDeskType = new string[2];
        private float uxInvOpenedAt = -9f;
        private float uxInvCloseAt = -9f;
        private float uxInvViewAt = -9f;
        private float uxInvPageAt = -9f;
        private int uxInvShownView = -1;
        private float uxInvCardLeft = -1f;
        private int uxJrFrame = -9;
        private int uxJrShown = -1;
        private int uxJrPrevView = -1;
        private int uxJrPick = -1;
        private int uxJrPickView = -1;
        private float uxJrOpenedAt = -9f;
        private float uxJrCloseAt = -9f;
        private float uxJrFadeAt = -9f;
        private readonly int[] uxJrPage = new int[5];
        private readonly List<Power> uxJrCodex = new List<Power>();
        private int uxJrCodexFrame = -1;
        private readonly List<EnemyKind> uxJrKinds = new List<EnemyKind>();
        private int uxJrKindsFrame = -1;
        private int uxJrTalentPick = -1;
        private int uxJrTalentFocusSeen = -1;
        private int uxOrFrame = -9;
        private int uxOrShownTab = -1;
        private float uxOrOpenedAt = -9f;
        private float uxOrCloseAt = -9f;
        private float uxOrFadeAt = -9f;
        /// <summary>
        /// Two ints: the first starts at 0 and the second at -1.
        /// </summary>
        private readonly int[] uxOrPick = new int[] { 0, -1 };
        private int uxOrNeedFor = -1;
        private int uxOrHowFor = -1;
        private int uxOvBossFrame = -1;
        private int uxOvEventFrame = -1;
        private int uxOvChipsFrame = -1;
        private int uxPauseFocusSeen = -1;
        private int uxPauseTalentsSeen = -1;
        private int uxPauseFeatsSeen = -1;
        private int uxPauseGuestSeen = -1;
        private int uxPauseLevelSeen = -1;
        /// <summary>
        /// int.MinValue compares unequal to every other int. Its neighbours start at -1, which
        /// would match a real value of -1; this one only matches int.MinValue itself.
        /// </summary>
        private int uxPauseGoldSeen = int.MinValue;
        private float uxPauseBornSeen = -99f;
        private float uxPausePageAt = -9f;
        /// <summary>
        /// Four parallel arrays of eleven entries each follow. The three string arrays start with
        /// nulls, and the float array starts at zero.
        /// </summary>
        private readonly string[] uxPauseLabel = new string[11];
        private readonly string[] uxPauseKeySeen = new string[11];
        private readonly string[] uxPauseKeyRaw = new string[11];
        private readonly float[] uxPauseKeyW = new float[11];
        /// <summary>
        /// Nine-entry arrays: the strings start null, and the Color entries default to all
        /// components zero, which is fully transparent black.
        /// </summary>
        private readonly string[] uxPauseValues = new string[9];
        private readonly Color[] uxPauseValueInk = new Color[9];
        private int uxPetsFrame = -9;
        private int uxPetsLastPick = -2;
        private float uxPetsOpenedAt = -9f;
        private float uxPetsCloseAt = -9f;
        private float uxPetsPageAt = -9f;
        private readonly string[] uxPetsNext = new string[2];
        private int uxRkFrame = -9;
        private int uxRkShownPage = -1;
        private int uxRkKey = -1;
        private float uxRkOpenedAt = -9f;
        private float uxRkCloseAt = -9f;
        private float uxRkFadeAt = -9f;
        private readonly Rect[] uxRkCells = new Rect[2];
        private int uxSdFrame = -10;
        private float uxSdOpenAt = -9f;
        private float uxSdCloseAt = -9f;
        private float uxSdFadeAt = -9f;
        private int uxSdShownView = -1;
        private int uxSdPrevView = -1;
        private int uxSdDrag = -1;
        private readonly int[] uxSdPage = new int[6];
        /// <summary>
        /// Four 16-slot arrays share one length. The int arrays start at zero and the bool array
        /// starts false.
        /// </summary>
        private readonly int[] uxSdRowOf = new int[16];
        private readonly int[] uxSdColOf = new int[16];
        private readonly int[] uxSdPageOf = new int[16];
        private readonly bool[] uxSdWideOf = new bool[16];
        private readonly Rect[] uxSdCells = new Rect[5];
        private int uxSetFrame = -10;
        private float uxSetOpenAt = -9f;
        private float uxSetCloseAt = -9f;
        private float uxSetFadeAt = -9f;
        private int uxSetShownView = -1;
        private int uxSetPrevView = -1;
        private int uxSetDrag = -1;
        private readonly int[] uxSetPage = new int[6];
        private readonly int[] uxSetRowOf = new int[16];
        private readonly int[] uxSetColOf = new int[16];
        private readonly int[] uxSetPageOf = new int[16];
        private readonly bool[] uxSetWideOf = new bool[16];
        /// <summary>
        /// The float, int and Rect arrays below are zero-filled at start. Eight of them hold 16
        /// entries, while the Rect array holds only 5, so an index valid in the 16-slot arrays can
        /// fall outside uxSetCells.
        /// </summary>
        private readonly float[] uxSetNeedOf = new float[16];
        private readonly float[] uxSetRowNeed = new float[16];
        private readonly float[] uxSetPageH = new float[16];
        private readonly int[] uxSetRowPage = new int[16];
        private readonly int[] uxSetRowSlot = new int[16];
        private readonly Rect[] uxSetCells = new Rect[5];
        private int uxSetFpsShown = -1;
        private int uxCardFrame = -9;
        private int uxCardShownPage = -1;
        private float uxCardOpenAt = -9f;
        private float uxCardPageAt = -9f;
        /// <summary>
        /// Matrix4x4 is a struct, so reading or assigning this field copies all sixteen values. It
        /// starts as the identity matrix, which leaves coordinates unchanged.
        /// </summary>
        private Matrix4x4 uxCardMatrix = Matrix4x4.identity;
        private readonly List<string> uxCardDetailLines = new List<string>(24);
        private readonly string[] uxCardActionLabels = new string[5];
        private readonly List<string> uxCardMoreLabels = new List<string>(6);
        private readonly List<string> uxCardMoreOps = new List<string>(6);
        private readonly string[] uxCardMore4 = new string[4];
        private readonly string[] uxCardMore6 = new string[6];
        private readonly string[] uxCardTierLabels = new string[4];
        /// <summary>
        /// Loc.Raw is called four times whenever a Hud is constructed, and the results are stored
        /// once. Later changes to what Loc.Raw returns do not update this array.
        /// </summary>
        private readonly string[] uxCardRoman = new string[] { Loc.Raw("I"), Loc.Raw("II"), Loc.Raw("III"), Loc.Raw("IV") };
        private float uxInviteAt = -9f;
        private int uxSocFrame = -9;
        private int uxSocShownRail = -1;
        private float uxSocOpenAt = -9f;
        private float uxSocRailAt = -9f;
        private Matrix4x4 uxSocMatrix = Matrix4x4.identity;
        private float uxSocNoteAt = -99f;
        /// <summary>
        /// A jagged array in which index k holds an array of exactly k + 1 rects, from 1 to 4.
        /// Index 4 is out of range and throws.
        /// </summary>
        private readonly Rect[][] uxSocCellPool = new Rect[][] { new Rect[1], new Rect[2], new Rect[3], new Rect[4] };
        private readonly string[] uxSocIntentLabels = new string[4];
        private int uxStFrame = -9;
        private float uxStOpenedAt = -9f;
        private float uxStCloseAt = -9f;
        private int uxTrFrame = -9;
        private int uxTrShownPage = -1;
        private float uxTrOpenedAt = -9f;
        private float uxTrCloseAt = -9f;
        private float uxTrFadeAt = -9f;
        private int uxOwnCloseFrame = -9;
        private float uxDeskCloseAt = -9f;
        private float uxDeskOpenSeen = -99f;
        private readonly Rect[] uxDeskTabs = new Rect[5];
        private readonly Rect[] uxDeskCards = new Rect[4];
        private readonly Hud.UxVipOffer[] uxDeskOffers = new Hud.UxVipOffer[4];
        /// <summary>
        /// Three strings, of which the middle one is empty.
        /// </summary>
        private readonly string[] uxDeskReaperPerks = new string[] { "Forever", "", "90 accumulated VIP days: the Soulreaper forever." };
        private float uxDeskPerkTop = 220f;
        private float uxDeskPerkGap = 8f;
        private readonly Rect[] uxTabsAuraCards = new Rect[3];
        private string uxTabsUntil = "-";
        private long uxTabsUntilMs = -1;
        private readonly string[] uxTabsKills = new string[3];
        private float uxTabsGroupSeen = -99f;
        private readonly Rect[] uxTabsGroupTabs = new Rect[3];
        private float uxVipCloseAt = -9f;
        private readonly Vector2[] uxVipScroll = new Vector2[5];
        private readonly Rect[] uxVipTabs = new Rect[5];
        private readonly int[] uxVtAuraFirst = new int[8];
        private int uxVtAuraPackW = -1;
        private int uxVtAuraPackH = -1;
        /// <summary>
        /// Starts at -999, lower than the other frame-like defaults in this group.
        /// </summary>
        private int uxVtAuraPackFrame = -999;
        /// <summary>
        /// Starts at 1, while its neighbours start at -1 or -999.
        /// </summary>
        private int uxVtAuraPackResult = 1;
        private readonly int[] uxVtAuraPackFirst = new int[8];
        private int uxVipHero = 4;
        private float uxVtOpenSeen = -99f;
        private long uxVtUntilMs = -1;
        private string uxVtUntilText = "-";
        /// <summary>
        /// Three 24-slot int arrays, all zero at start, sharing indices 0 to 23.
        /// </summary>
        private readonly int[] uxVtPageGroup = new int[24];
        private readonly int[] uxVtPageFirst = new int[24];
        private readonly int[] uxVtPageCount = new int[24];
        private int uxVtPagesFor = -1;
        /// <summary>
        /// Eight ints, all zero, with the same length as uxVtAuraFirst and uxVtAuraPackFirst.
        /// </summary>
        private readonly int[] uxVtEndFirst = new int[8];
    }
}
