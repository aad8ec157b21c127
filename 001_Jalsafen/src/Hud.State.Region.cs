/*
 * Holds the cached state of the region HUD as fields of the partial Hud component: rectangles,
 * font sizes, alpha and scale values, display strings and item counts. Every other part of the
 * class shares these fields. No logic lives here; other parts of Hud write and read them, and the
 * guest-strip layout in the same class reads regionHudRect with regionHudScale to find the slot
 * just under the region header.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Jalsafen
{
    // Hud state: the region HUD (minimap, online count, onboarding).
    public partial class Hud : MonoBehaviour
    {
        GUIStyle regionHudLabel;
        GUIStyle regionHudOnlineLabel;
        Rect regionHudCrestRect;
        Rect regionHudGoldGainRectPixels;
        Rect regionHudGoldRect;
        Rect regionHudHintRect;
        Rect regionHudKillsRect;
        Rect regionHudLevelRect;
        Rect regionHudMinimapRectPixels;
        Rect regionHudOnboardingFoldedTextRectPixels;
        Rect regionHudOnboardingHintRectPixels;
        Rect regionHudOnboardingKickerRectPixels;
        Rect regionHudOnboardingProgressBarRectPixels;
        Rect regionHudOnboardingRectPixels;
        Rect regionHudOnboardingTitleRectPixels;
        Rect regionHudOnboardingTrackRectPixels;
        Rect regionHudOnlineRectPixels;
        Rect regionHudOnlineTextRectPixels;
        /// <summary>
        /// Box of the region HUD before scaling. UxGhGuestLayout multiplies its x, y, width and
        /// height by regionHudScale, turns the result into a notice-frame rectangle and starts the
        /// guest strip 6 × UxGhUnit below that rectangle's bottom edge.
        /// </summary>
        Rect regionHudRect;
        Rect regionHudRenownRect;
        Rect regionHudStatusRect;
        Rect regionHudStatusTileRect;
        Rect regionHudTitleRect;
        Rect regionHudZoneRect;
        bool regionHudGoldGainCompact;
        bool regionHudSafe;
        float regionHudGoldGainFontSizePixels;
        float regionHudHintAlpha;
        float regionHudOnboardingFoldedPixelScale;
        float regionHudOnboardingHintFontSizePixels;
        float regionHudOnboardingKickerPixelScale;
        float regionHudOnboardingTitlePixelScale;
        float regionHudOnlineFontSizePixels;
        /// <summary>
        /// Multiplier for regionHudRect. For instance, a rect at y 10 with height 100 at scale 0.8
        /// becomes y 8 and height 80, so its bottom sits at 88 in the scaled units that
        /// NoticeFrameRelative10 then converts.
        /// </summary>
        float regionHudScale;
        float regionHudTitlePixel;
        int regionHudDanger;
        int regionHudGoldFontSize;
        int regionHudGoldGainValue;
        int regionHudKillsFontSize;
        int regionHudLevelFontSize;
        int regionHudOnboardingFooterTextCount;
        int regionHudOnboardingRewardChipCount;
        int regionHudOnboardingTitleLineCount;
        int regionHudOnboardingTrackMarkerCount;
        int regionHudStars;
        int regionHudStatusFontSize;
        int regionHudZoneFontSize;
        string regionHudGoldGainText;
        string regionHudGoldText;
        string regionHudKillsText;
        string regionHudLevelText;
        string regionHudOnboardingFoldedText;
        string regionHudOnboardingHintText;
        string regionHudOnboardingKickerText;
        string regionHudOnboardingTitleText;
        string regionHudOnlineText;
        string regionHudStatusText;
        string regionHudTitleText;
        string regionHudZoneText;
    }
}
