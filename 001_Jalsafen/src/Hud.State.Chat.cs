/*
 * Fields that hold the Hud's chat and emote state: the fonts, styles and layout rectangles of the
 * chat panel, focus and scroll values, and the local player's bubble and emote.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Jalsafen
{
    // Hud state: chat and emotes.
    public partial class Hud : MonoBehaviour
    {
        const float EmoteLife=2.5f;
        Chat09BubbleContext chat09BubbleContext;
        Font chat09Font;
        GUIStyle chat09Body;
        GUIStyle chat09Field;
        GUIStyle chat09Heading;
        Rect chat09Frame;
        Rect chat09Input;
        Rect chat09Panel;
        Rect chat09Viewport;
        Vector2 chat09Pointer;
        bool chatFocus;
        float emoteBarT;
        int chat09Size;
        int chatOpenedFrame;
        int chatScroll;
        /// <summary>
        /// Public and static, so other classes can read it without a Hud instance.
        /// </summary>
        public static bool chatOpen;
        static float myBubbleT;
        static float myEmoteT;
        static int chatSentFrame;
        static int myEmote;
        static string chatDraft;
        static string myBubble;
        string chat09Draft;
    }
}
