/*
 * Holds the Hud's notice, banner and push-settings state as plain fields: cached layouts, styles
 * and fonts, measured sizes, screen rectangles and scroll positions for each instance, and a
 * static banner record shared by every Hud. Nothing here runs; the Hud's methods set and read
 * these values.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Jalsafen
{
    // Hud state: notices, banners and push settings.
    public partial class Hud : MonoBehaviour
    {
        ChatText09.Layout noticeSubLines10;
        ChatText09.Layout noticeSubLines16;
        ChatText09.Layout noticeTitleLines10;
        ChatText09.Layout noticeTitleLines16;
        ClassBannerStage bannerStage;
        Font noticeFont10;
        Font pushReadingFont;
        GUIStyle noticeActionStyle10;
        GUIStyle noticeBodyStyle10;
        GUIStyle noticeBodyStyle16;
        GUIStyle noticeTitleStyle10;
        GUIStyle noticeTitleStyle16;
        GUIStyle pushStyle;
        HudNoticeQueue10<Notice10>.Entry noticeSounded10;
        Notice10 noticeMeasured10;
        Notice10 noticeMeasured16;
        Rect noticeBounds10;
        Rect noticeProtect10;
        Rect pushActivationPixels;
        Rect pushEntryButtonPixels;
        Rect pushEntryPixels;
        Rect pushGameViewportPixels;
        Rect pushPagePixels;
        Rect pushViewportPixels;
        Vector2 pushEntryOriginPixels;
        Vector2 pushGameScroll;
        Vector2 pushSettingsScroll;
        bool noticeMeasuredKit16;
        bool pushSettingsPane;
        float noticeHeight16;
        float noticeMeasuredD16;
        float noticeMeasuredDensity10;
        float noticeMeasuredWidth10;
        float noticeMeasuredWidth16;
        float pushCssDensity;
        float pushEntryBodyCss;
        float pushEntryScale;
        float pushEntryTitleCss;
        int noticeFontSize10;
        int noticePx16;
        static Color bannerColor;
        /// <summary>
        /// Nullable, so null stands for no region and is distinct from every real MapId; check
        /// HasValue before reading Value, which throws when it is null.
        /// </summary>
        static MapId? bannerRegion;
        static Player noticeOwner10;
        static bool noticeOwnerKnown10;
        /// <summary>
        /// Static initialisers run once when the type is set up, so 99 here and -100 below are
        /// starting values for the first Hud only; later instances see whatever the last one left.
        /// </summary>
        static float bannerT=99f;
        static float urgentBorn10=-100f;
        static string bannerGlyph16;
        static string bannerSub;
        static string bannerTitle;
        string noticeSubText10;
        string noticeTitle16;
        string noticeTitleText10;
    }
}
