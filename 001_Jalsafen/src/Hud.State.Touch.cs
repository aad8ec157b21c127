/*
 * Holds the state of the touch controls, the touch layout editor and the trial screens as fields
 * of the partial Hud class, plus the list of ids the layout editor may move. These values persist
 * across frames, so rects, gesture and drag values, confirmation flags and cached sizes set in one
 * frame are still there in the next. There is no logic beyond the constant and the table.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Jalsafen
{
    // Hud state: touch controls, the touch layout editor and trials.
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Joystick id from TouchLayout26, kept as an int constant so it can open TouchEditable26
        /// beside the TouchControls.B values cast to int. The joystick and every button therefore
        /// share one int id space, and the entries of that list stay distinct only while no listed
        /// button value equals this constant.
        /// </summary>
        const int TouchJoystick26=TouchLayout26.Joystick;
        Item touchMenuItem;
        Player trialOwner37;
        Rect touchCancel26;
        Rect touchConfirm26;
        Rect touchConfirmNo26;
        Rect touchConfirmYes26;
        Rect touchHide26;
        Rect touchInspector26;
        Rect touchLastBounds26;
        Rect touchLastFrame26;
        Rect touchMenuAt;
        Rect touchMenuRect;
        Rect touchMinus26;
        Rect touchNext26;
        Rect touchPlus26;
        Rect touchPressedRect26;
        Rect touchPrevious26;
        Rect touchResetAll26;
        Rect touchResetSelected26;
        Rect touchSave26;
        Rect touchShow26;
        Rect touchSlider26;
        Rect touchTop26;
        Rect trialDetails37;
        Rect trialExit37;
        Rect trialIndicator37;
        Rect trialSafe26;
        TouchEditAction26 touchAction26;
        TouchEditGesture26 touchGesture26;
        TrialLayout26 trialLayout26;
        Vector2 hudEditorScroll12;
        Vector2 hudTouchStart12;
        Vector2 touchOffset26;
        Vector2 touchStart26;
        bool hudEditorOpen12;
        bool hudTouchMoved12;
        bool hudTouchTracking12;
        bool touchHelpEx;
        bool touchMoved26;
        bool touchOwns26;
        bool touchResetConfirm26;
        bool touchToolsHidden26;
        bool touchWaitRelease26;
        bool trialAwakened26;
        bool trialDetailsOpen37;
        bool trialGrounds26;
        float hudTouchScrollStart12;
        float touchDefaultRadius26;
        float touchEditMessageUntil26;
        float touchOriginalScale26;
        float touchUnit26;
        float touchWidth26;
        float trialDensity37;
        int touchHelpSkill;
        int touchLastHeight26;
        int touchLastWidth26;
        int touchOwner26;
        string touchEditMessage26;
        // Controls the layout editor can move: the stick plus every button except Close and Map.
        static readonly int[] TouchEditable26={TouchJoystick26,(int)TouchControls.B.Attack,(int)TouchControls.B.Rmb,(int)TouchControls.B.Dash,(int)TouchControls.B.Q,(int)TouchControls.B.E,(int)TouchControls.B.R,(int)TouchControls.B.Ult,(int)TouchControls.B.Ex,(int)TouchControls.B.Flask,(int)TouchControls.B.Relic,(int)TouchControls.B.Menu,(int)TouchControls.B.Bag,(int)TouchControls.B.Chat,(int)TouchControls.B.App,(int)TouchControls.B.Emote,(int)TouchControls.B.Spell2};
    }
}
