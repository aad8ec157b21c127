/*
 * Holds the pause menu's state: layout rectangles, scroll and drag fields, cached strings for the
 * hero summary, and the row tables. PauseLabels and PauseIcons are parallel with eleven rows each,
 * and the empty string at index 8 leaves SOCIAL with no icon name.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Jalsafen
{
    // Hud state: the pause menu.
    public partial class Hud : MonoBehaviour
    {
        const float UxPauseSessionTile=44f;
        /// <summary>
        /// Matches the eleven entries of PauseLabels and PauseIcons; changing the row count means
        /// changing all three.
        /// </summary>
        const int UxPauseN=11;
        const int UxPauseSessionTitle=18;
        static readonly Color PauseCoral=Art.Hex("ff7a6b");
        static readonly Color PauseGreen=Art.Hex("7ddc8a");
        static readonly Color PauseIvory=Art.Hex("fff1d5");
        static readonly Color PauseMuted=Art.Hex("9d94b0");
        static readonly Color PauseViolet=Art.Hex("b48cff");
        GUIStyle pauseStyle;
        Rect pauseFooter;
        Rect pauseHeroRect;
        Rect pausePortraitRect;
        Rect pauseRect;
        Rect pauseSafe;
        Rect pauseViewport;
        Vector2 pauseDragStart;
        Vector2 pauseScroll;
        bool pauseDragMoved;
        bool pauseDragging;
        bool pauseWaitForRelease;
        bool pauseWasRequested;
        bool uxPauseNamePt;
        bool uxPausePtSeen;
        bool uxPauseWherePt;
        float pauseBorn;
        float pauseDragStartScroll;
        float pauseDragStartY;
        float pausePhase;
        float pauseScrollMax;
        int pauseFocus;
        int uxPausePage;
        /// <summary>
        /// Static and null until assigned, shared by all Hud instances.
        /// </summary>
        static string[] uxPausePageLabels;
        string uxPauseClassSeen;
        string uxPauseGold;
        string uxPauseLine;
        string uxPauseMapSeen;
        string uxPauseName;
        string uxPauseNameSrc;
        string uxPauseWhere;
        string uxPauseZoneSeen;
        // Pause menu rows; each row runs the pause action with its index.
        static readonly string[] PauseLabels={"RESUME","INVENTORY","TALENTS","WORLD MAP","LEADERBOARDS","FEATS & CODEX","HELP","SWITCH HERO","SOCIAL","SETTINGS","LOG OUT"};
        static readonly string[] PauseIcons={"play","bag","talent","map","rank","star","help","switch","","settings","exit"};
        /// <summary>
        /// Only seven keys, for rows 0 to 6 (RESUME to HELP); a row index of 7 or more must not be
        /// used with this array.
        /// </summary>
        static readonly GameInput.K[] PauseKeys={GameInput.K.Esc,GameInput.K.I,GameInput.K.T,GameInput.K.M,GameInput.K.Lb,GameInput.K.J,GameInput.K.H};
    }
}
