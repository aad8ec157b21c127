/*
 * Holds the state of the item tooltip and the classic tooltip as fields of the partial Hud class.
 * It covers six fixed colours, the GUI styles, the shown item and its owner, pixel rects of the
 * panes, pointer and drag positions, scroll offsets and maximums, timestamps and mode flags. No
 * logic is here; other parts of Hud set and read these fields from frame to frame.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Jalsafen
{
    // Hud state: item tooltips (tip01) and first-time tips.
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Static readonly, so Art.Hex parses each of the six colours once when Hud's statics
        /// initialise, and every Hud instance shares them.
        /// </summary>
        static readonly Color Tip01Gold=Art.Hex("ffd34a");
        static readonly Color Tip01Good=Art.Hex("7ddc8a");
        static readonly Color Tip01Ink=Art.Hex("f4eeff");
        static readonly Color Tip01Line=Art.Hex("3a3458");
        static readonly Color Tip01Muted=Art.Hex("9a93b5");
        static readonly Color Tip01Violet=Art.Hex("b48cff");
        ClassicItemTooltipData tipClassicData;
        GUIStyle tip01ButtonStyle;
        GUIStyle tip01Style;
        Item tip01Item;
        Item tip01OwnerItem;
        Player tip01Owner;
        Rect tip01BodyPixels;
        Rect tip01Clip;
        Rect tip01HelpPixels;
        Rect tip01LastSafe;
        Rect tip01MainPixels;
        Rect tip01Safe;
        Rect tip01SecondPixels;
        Vector2 tip01AnchorPixels;
        Vector2 tip01DismissPoint;
        Vector2 tip01DragStart;
        Vector2 tip01Origin;
        Vector2 tip01SavedMouse;
        bool tip01Capture;
        bool tip01Compare;
        bool tip01Details;
        bool tip01Dismissed;
        bool tip01DragMoved;
        bool tip01Dragging;
        bool tip01HelpLocked;
        bool tip01Masking;
        bool tip01Pinned;
        bool tip01SavedClick;
        bool tip01ShowEquipped;
        bool tipClassicActions;
        float tip01Born;
        float tip01CompareMax;
        float tip01CompareScroll;
        float tip01DragScroll;
        float tip01HoverAt;
        float tip01Scroll;
        float tip01ScrollMax;
        float tip01SeenAt;
        float tipT;
        int tip01DragPane;
        int tipClassicSignature;
    }
}
