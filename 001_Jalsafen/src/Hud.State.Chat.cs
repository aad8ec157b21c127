using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Jalsafen
{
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
        public static bool chatOpen;
        static float myBubbleT;
        static float myEmoteT;
        static int chatSentFrame;
        static int myEmote;
        static string chatDraft;
        static string myBubble;
        string chat09Draft;
        // Emotes, indexed by the emote id sent over the network (keys 1 to 5).
        public static readonly string[] EmoteNames={"WAVE","CHEER","ANGRY","LOVE","LAUGH"};
        static readonly string[] EmoteHex={"ffd98a","8affc0","ff5a5a","ff4d7a","7fb2ff"};
        static readonly string[] EmoteVerbs={"waves","cheers","is angry","sends love","laughs"};
        static readonly string[] EmoteVerbsYou={"wave","cheer","are angry","send love","laugh"};
        static readonly GameInput.K[] EmoteKeys={GameInput.K.N1,GameInput.K.N2,GameInput.K.N3,GameInput.K.N4,GameInput.K.N5};
    }
}
