using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Jalsafen
{
    // Hud state: the singleton and the per-event input and scale every HUD part reads.
    public partial class Hud : MonoBehaviour
    {
        /// <summary>The live HUD, set in Awake; other classes reach it as Hud.I.</summary>
        public static Hud I;
        // Per-event input and scale. DrawGui (Hud.DrawGui.cs) sets clicked, clickButton and forcedScreen from
        // Event.current at the start of every OnGUI pass; SetScale (Hud.TouchOverlay.cs) sets ui, VW, VH and mouse
        // whenever the HUD picks its virtual screen: ui = safe-frame height / virtual height, VH = that
        // height, VW = frame width / ui, and GUI.matrix scales by ui from the frame corner.
        /// <summary>Pointer in virtual-screen units (Event.current.mousePosition under GUI.matrix, or
        /// forcedScreen mapped into the frame).</summary>
        Vector2 mouse;
        /// <summary>A candidate click this pass (a MouseDown); the first control that takes it clears it.</summary>
        bool clicked;
        /// <summary>Mouse button of the event: 0 left, 1 right (a touch long press counts as 1).</summary>
        int clickButton;
        /// <summary>A screen-space pointer (bottom-left origin) that replaces the event position, e.g. a long press.</summary>
        Vector2? forcedScreen;
        /// <summary>Virtual screen width and height in HUD units, and the UI scale (frame pixels per unit).</summary>
        float VW, VH, ui;
        /// <summary>The shared bold label style, built lazily in DrawGui (GUI.skin is only readable in OnGUI).</summary>
        GUIStyle style;
        /// <summary>The 1x1 white texture every flat rect is drawn with (set in Awake).</summary>
        Texture2D white;
        /// <summary>True when the pointer was over interface during the last pass; world input reads it.</summary>
        public static bool MouseOverUI;
        /// <summary>Minimal HUD preference, -1 until read from PlayerPrefs.</summary>
        static int hudMin=-1;
    }
}
