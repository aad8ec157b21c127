// Stand-in for the Unity engine: GUISkin (the styles the game reads from GUI.skin) and GUISettings.
// GUI.skin starts as a default skin built here with the engine's built-in font.
namespace UnityEngine
{
    [System.Serializable]
    public sealed class GUISettings
    {
        public Color cursorColor { get; set; } = Color.white;
        public Color selectionColor { get; set; } = new Color(0.24f, 0.49f, 0.91f, 0.5f);
    }

    public sealed class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle textField { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle horizontalScrollbar { get; set; } = new GUIStyle();
        public GUIStyle horizontalScrollbarThumb { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbarThumb { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbarUpButton { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbarDownButton { get; set; } = new GUIStyle();
        public GUISettings settings { get; } = new GUISettings();

        /// The skin GUI.skin holds until the game sets another.
        internal static GUISkin CreateDefault()
        {
            var skin = new GUISkin { name = "Default skin", font = new Font("LegacyRuntime") };
            Color ink = new Color(0.9f, 0.9f, 0.9f, 1f);
            skin.label = Style("label", ink, new RectOffset(2, 2, 1, 2), TextAnchor.UpperLeft, true, TextClipping.Clip);
            skin.box = Style("box", ink, new RectOffset(4, 4, 4, 4), TextAnchor.UpperCenter, true, TextClipping.Clip);
            skin.button = Style("button", ink, new RectOffset(6, 6, 3, 3), TextAnchor.MiddleCenter, false, TextClipping.Clip);
            skin.textField = Style("textfield", ink, new RectOffset(3, 3, 1, 2), TextAnchor.UpperLeft, false, TextClipping.Clip);
            skin.horizontalScrollbar = new GUIStyle { name = "horizontalscrollbar", fixedHeight = 15, margin = new RectOffset(4, 4, 1, 4) };
            skin.horizontalScrollbarThumb = new GUIStyle { name = "horizontalscrollbarthumb", fixedHeight = 13 };
            skin.verticalScrollbar = new GUIStyle { name = "verticalscrollbar", fixedWidth = 15, margin = new RectOffset(1, 4, 4, 4) };
            skin.verticalScrollbarThumb = new GUIStyle { name = "verticalscrollbarthumb", fixedWidth = 13 };
            skin.verticalScrollbarUpButton = new GUIStyle { name = "verticalscrollbarupbutton" };
            skin.verticalScrollbarDownButton = new GUIStyle { name = "verticalscrollbardownbutton" };
            return skin;
        }

        static GUIStyle Style(string name, Color ink, RectOffset padding, TextAnchor alignment, bool wrap, TextClipping clipping)
        {
            // The styles built here get no background textures, unlike those of Unity's built-in
            // skin.
            var s = new GUIStyle { name = name, padding = padding, margin = new RectOffset(4, 4, 4, 4), alignment = alignment,
                wordWrap = wrap, richText = true, clipping = clipping };
            s.normal.textColor = s.hover.textColor = s.active.textColor = s.focused.textColor = ink;
            s.onNormal.textColor = s.onHover.textColor = s.onActive.textColor = s.onFocused.textColor = ink;
            return s;
        }
    }
}
