using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        GUIStyle style;
        Texture2D white;
        Vector2 mouse;
        Vector2? forcedScreen;
        bool clicked;
        float VH;
        float VW;
        float ui;
        int clickButton;
        public static Hud I;
        public static bool MouseOverUI;
        static int hudMin;
    }
}
