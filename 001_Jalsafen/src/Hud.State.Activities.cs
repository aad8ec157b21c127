using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Jalsafen
{
    // Hud state: the activities (daily chests, calendar, missions) screens.
    public partial class Hud : MonoBehaviour
    {
        static readonly Color ActGold=Art.Hex("ffd35a");
        static readonly Color ActInk=Art.Hex("f6efe2");
        static readonly Color ActMuted=Art.Hex("9d94b0");
        static readonly Color ActNote=Art.Hex("b8b0c8");
        static readonly Color ActTeal=Art.Hex("5ee6c8");
        static readonly Color ActViolet=Art.Hex("a77bff");
        static readonly Color ActWarn=Art.Hex("ffb35c");
        Activities.Reward actReward;
        Activities.State actFixture;
        ActivitiesPreviewStage actStage;
        Font actDisplayFont;
        Font actReadingFont;
        GUIStyle actDisplayStyle;
        GUIStyle actFittedStyle;
        GUIStyle actMobileHeadingStyle;
        GUIStyle actStyle;
        Item actMobileGear;
        Rect actBody;
        Rect actChances;
        Rect actClaim;
        Rect actClose;
        Rect actCompletedSummary;
        Rect actMobileBack;
        Rect actMobileChances;
        Rect actMobileGold;
        Rect actMobileHeadingBounds;
        Rect actMobileList;
        Rect actMobileNext;
        Rect actMobileNextItem;
        Rect actMobileOpen;
        Rect actMobilePrevious;
        Rect actMobilePrize;
        Rect actMobileRewardPanel;
        Rect actMobileSheet;
        Rect actMobileSheetClose;
        Rect actMobileTrack;
        Rect actMobileTrackFill;
        Rect actMobileVip;
        Rect actOddsClose;
        Rect actOddsModal;
        Rect actPanel;
        Rect actPreview;
        Rect actSafe;
        Rect actShortcutHit;
        Rect actShortcutVisual;
        Vector2 actDetailScroll;
        Vector2 actScroll;
        bool actCalendar;
        bool actCalendarFocusPending;
        bool actCompact;
        bool actFixturePending;
        bool actFixtureVip;
        bool actMobileActive;
        bool actMobileDetail;
        bool actMobileGoldFallbackShown;
        bool actMotionLoaded;
        bool actOdds;
        bool actReduced;
        bool actRelease;
        bool actReveal;
        bool actSelectOnLoad;
        bool actShortcutDot;
        bool actShortcutFixture;
        bool actShowCompleted;
        bool actSoundPending;
        bool actSoundSpecial;
        bool activitiesOpen;
        float actMobileTextHeight;
        float actMobileTextWidth;
        float actPhase;
        int actMobileCalendarPage;
        int actMobileDetailPage;
        int actMobileMissionPage;
        int actMobileTextLocale;
        int actOddsRows;
        int actRevealIndex;
        int actShortcutAvoidCount;
        string actFixtureError;
        string actMobilePrizeText;
        string actMobileTextKey;
        string actMobileTitleText;
        // Reward odds per chest profile (percent), in ActOddsRarities order: Common, Magic, Rare, Legendary, Mythic.
        static readonly string[] ActOddsRarities={"Common","Magic","Rare","Legendary","Mythic"};
        /// <summary>
        /// Must keep the same order and length as ActOddsRarities.
        /// </summary>
        static readonly Color[] ActOddsColors={Loot.RarityColor(Rarity.Common),Loot.RarityColor(Rarity.Magic),Loot.RarityColor(Rarity.Rare),Loot.RarityColor(Rarity.Legendary),Loot.RarityColor(Rarity.Mythic)};
        /// <summary>
        /// Each row has five entries and sums to 100, e.g. 55 + 32 + 10 + 2.5 + 0.5. The last
        /// profile gives no Common.
        /// </summary>
        static readonly double[][] ActOddsProfiles={
            new double[]{70,25,4.5,0.5,0},
            new double[]{55,32,10,2.5,0.5},
            new double[]{40,38,16,5,1},
            new double[]{25,40,24,9,2},
            new double[]{0,20,45,28,7}};
        // Calendar days (1-based) whose reward is an elemental companion: off the 7th days, which are the
        // tiered chests (ActTier; day 28 is the final chest with items), starting with day 4 (QA "calendar4").
        static readonly int[] ActElementalDays={4,11,18,25};
        // The validation harness can pin the pointer and the safe area in screen pixels.
        internal static Vector2? ActivitiesQaPointerPixels;
        /// <summary>
        /// Both stay null while nothing is pinned.
        /// </summary>
        internal static Rect? ActivitiesQaSafePixels;
        // Daily chest thresholds: chest p opens at (p + 1) * 20 points.
        static readonly string[] UxActMilestones={"20","40","60","80","100"};
        /// <summary>
        /// Ordered from the longest wording to the shortest.
        /// </summary>
        static readonly string[] UxActGoldPresenceWords={"Gold for showing up","Daily gold","Gold"};
        /// <summary>
        /// Also ordered longest first.
        /// </summary>
        static readonly string[] UxActRewardGoldWords={"Gold reward","Gold"};
    }
}
