/*
 * Holds the battle pass state. It keeps mobile and pass palettes parsed from hex, fonts, and the
 * tab, scroll and drag fields for the mobile track and the set showcase. Static textures are
 * shared by all Hud instances, and the season-set tables sit alongside them. Static initialisers
 * run in text order, so PassSetAccents, built by Array.ConvertAll over PassSetKeys, must stay
 * below PassSetKeys; placed above it, ConvertAll would receive null and throw.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Jalsafen
{
    // Hud state: the battle pass and its mobile screens.
    public partial class Hud : MonoBehaviour
    {
        const float MobileTrackDivider=26f;
        const int MobileTouch=48;
        static readonly Color MobileAmber=Art.Hex("ffb347");
        static readonly Color MobileEdge=Art.Hex("3a3560");
        static readonly Color MobileGood=Art.Hex("6ee39a");
        static readonly Color MobileInk=Art.Hex("0f0d1f");
        static readonly Color MobileLight=Art.Hex("f4eeff");
        static readonly Color MobileMissionEdge=Art.Hex("4d4680");
        static readonly Color MobileMissionForge=Art.Hex("ff8a3d");
        static readonly Color MobileMissionQuiet=Art.Hex("5d5878");
        static readonly Color MobileMissionTrack=Art.Hex("2a2646");
        static readonly Color MobileMuted=Art.Hex("9a93b5");
        static readonly Color MobileViolet=Art.Hex("a77bff");
        static readonly Color PassGold=Art.Hex("ffd34a");
        static readonly Color PassGood=Art.Hex("6ee39a");
        static readonly Color PassIvory=Art.Hex("fff1d5");
        static readonly Color PassMuted=Art.Hex("9a93b5");
        static readonly Color PassPanel=Art.Hex("151228");
        static readonly Color PassSelection=Art.Hex("3a2a66");
        static readonly Color PassSurface=Art.Hex("1d1934");
        Font passBoldFont;
        Font passHeadingFont;
        Font passRegularFont;
        PassMissionScope passMissionScope;
        PassTab passTab;
        SeasonSetPreviewStage passSetPreviewStage;
        Vector2 passMobileTrackDown;
        bool passFontsLoaded;
        bool passMissionDragging;
        bool passMobileRewardSheet;
        bool passMobileTrackDragged;
        bool passMobileTrackHeld;
        bool passOpenWhenReady;
        bool passPremiumRow;
        bool passSetShowcaseDrag;
        bool passShortcutNew;
        /// <summary>
        /// Three states: null when unset, then true or false; check HasValue or compare with null
        /// before using it as a bool.
        /// </summary>
        bool? passExternalCheckout;
        float passAutoAt;
        float passMobileTrackDownOffset;
        float passSetShowcaseLastX;
        float passShortcutHover;
        int passChapterPreview;
        int passSetIndex;
        int passShopPage;
        /// <summary>
        /// Static, so one set of these textures is shared by every Hud and survives a Hud being
        /// destroyed.
        /// </summary>
        static Texture2D mobilePassAura;
        static Texture2D mobilePassHalo;
        static Texture2D mobilePassLight;
        static Texture2D mobilePassTicket;
        static Texture2D mobilePassTicketRim;
        static Texture2D passSetSeal;
        static Texture2D passShortcutTex;
        string passShortcutKey;
        // Season sets, one per class that has one (SeasonWardrobe keys them the same way).
        static readonly string[] PassSetKeys={"emerald","violet","ember","reaper","gold"};
        /// <summary>
        /// Parallel to PassSetKeys, five entries each: index 3 pairs reaper with
        /// PlayerClass.Soulreaper, and PassSetAccents follows the same order.
        /// </summary>
        static readonly PlayerClass[] PassSetClasses={PlayerClass.Ranger,PlayerClass.Duelist,PlayerClass.Taoist,PlayerClass.Soulreaper,PlayerClass.Awakened};
        // Each set's own colour (PassSetColor).
        static readonly Color[] PassSetAccents=Array.ConvertAll(PassSetKeys,PassSetColor);
        // Gear slots of a season set, in ItemIconForge16's skin order (the index picks the piece).
        static readonly string[] PassSlots=ItemIconForge16.SkinSlots;
        /// <summary>
        /// PassProfileSlots has six entries and the legacy list five, without dye, so the same name
        /// sits at different indexes: icon is 2 here and 1 in PassLegacyProfileSlots.
        /// </summary>
        static readonly string[] PassProfileSlots={"frame","dye","icon","emblem","title","pose"};
        static readonly string[] PassLegacyProfileSlots={"frame","icon","emblem","title","pose"};
        /// <summary>
        /// Two or three colours per declaration; each is still its own static readonly field.
        /// </summary>
        static readonly Color MobilePaid=Art.Hex("3a2466"), MobileFree=Art.Hex("1d2a44");
        static readonly Color MobileMissionCard=Art.Hex("161329"), MobileMissionComplete=Art.Hex("17301f"), MobileMissionCompleteEdge=Art.Hex("6ee39a");
    }
}
