// Stand-in for the Unity engine: IMGUI (GUI). Nothing is drawn: Label, Button, Box and TextField hand their text to
// Host.RecordText during Repaint, with the rect mapped to the screen. Controls that take input read Event.current as
// Unity's do, in the current GUI space: GUI.matrix, groups, clips and scroll views move Event.current.mousePosition
// into that space and back out again.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        // One open group, clip or scroll view: where its local origin sits and the part of it that shows, both in the
        // space under GUI.matrix.
        struct Clip { public Vector2 offset; public Rect visible; }

        // One open scroll view, for EndScrollView.
        struct ScrollFrame { public int id; public Rect position; public Rect clip; public Rect view; public Vector2 scroll; }

        static readonly int ButtonHint = "Button".GetHashCode();
        static readonly int TextFieldHint = "TextField".GetHashCode();
        static readonly int PasswordFieldHint = "PasswordField".GetHashCode();
        static readonly int ScrollViewHint = "ScrollView".GetHashCode();
        static readonly int ScrollbarHint = "Scrollbar".GetHashCode();
        const float WheelStep = 20f;

        static GUISkin s_Skin, s_DefaultSkin;
        static Matrix4x4 s_Matrix = Matrix4x4.identity;
        static readonly List<Clip> s_Clips = new List<Clip>();
        static readonly List<ScrollFrame> s_Scrolls = new List<ScrollFrame>();
        // A wheel turn or scrollbar drag seen after a scroll view returned: handed back by its next BeginScrollView.
        static readonly Dictionary<int, Vector2> s_ScrollApply = new Dictionary<int, Vector2>();
        static readonly Dictionary<string, int> s_NamedIds = new Dictionary<string, int>();
        static readonly Dictionary<int, string> s_IdNames = new Dictionary<int, string>();
        static string s_NextName, s_PendingFocus;
        // Scrollbar drag: where the press started and the value then.
        static float s_DragStart, s_DragValue;
        // The OnGUI pass the state belongs to; a new pass starts with the state reset, as each OnGUI call does in Unity.
        static Event s_PassEvent;
        static EventType s_PassType;
        static int s_PassFrame = -1;
        static Color s_Color = Color.white, s_BackgroundColor = Color.white;
        static bool s_Enabled = true;

        public static GUISkin skin
        {
            get { Sync(); return s_Skin != null ? s_Skin : s_DefaultSkin ??= GUISkin.CreateDefault(); }
            set { Sync(); s_Skin = value; }
        }

        public static Color color { get { Sync(); return s_Color; } set { Sync(); s_Color = value; } }
        public static Color backgroundColor { get { Sync(); return s_BackgroundColor; } set { Sync(); s_BackgroundColor = value; } }
        public static bool enabled { get { Sync(); return s_Enabled; } set { Sync(); s_Enabled = value; } }

        /// Draw order of the calling OnGUI behaviour (lower draws on top); the loop reads it.
        public static int depth { get; set; }

        public static Matrix4x4 matrix
        {
            get { Sync(); return s_Matrix; }
            set
            {
                Sync();
                if (!(Mathf.Abs(value.determinant) > 0f))
                {
                    Debug.LogError("Ignoring invalid matrix assigned to GUI.matrix - the matrix needs to be invertible.");
                    return;
                }
                Vector2 screen = MouseOnScreen();
                s_Matrix = value;
                PlaceMouse(screen);
            }
        }

        /// Resets the per-call GUI state; the frame loop calls it before each OnGUI call.
        internal static void BeginOnGUI()
        {
            Event e = Event.current;
            s_PassEvent = e;
            s_PassType = e != null ? e.rawType : EventType.Ignore;
            s_PassFrame = Time.frameCount;
            s_Skin = null;
            s_Matrix = Matrix4x4.identity;
            s_Color = s_BackgroundColor = Color.white;
            s_Enabled = true;
            s_Clips.Clear();
            s_Scrolls.Clear();
            s_NextName = s_PendingFocus = null;
        }

        // A new event or frame means a new OnGUI pass even when the loop did not say so.
        static void Sync()
        {
            Event e = Event.current;
            if (e == null) return;
            if (e != s_PassEvent || e.rawType != s_PassType || Time.frameCount != s_PassFrame) BeginOnGUI();
        }

        // ---------- spaces ----------

        static Vector2 Offset => s_Clips.Count > 0 ? s_Clips[s_Clips.Count - 1].offset : Vector2.zero;

        static Vector2 MouseOnScreen()
        {
            Event e = Event.current;
            return e == null ? Vector2.zero : (Vector2)s_Matrix.MultiplyPoint3x4(e.mousePosition + Offset);
        }

        static void PlaceMouse(Vector2 screen)
        {
            Event e = Event.current;
            if (e != null) e.mousePosition = (Vector2)s_Matrix.inverse.MultiplyPoint3x4(screen) - Offset;
        }

        static void PushClip(Rect local, Vector2 origin)
        {
            Sync();
            Vector2 screen = MouseOnScreen();
            Vector2 offset = Offset;
            Rect visible = new Rect(local.x + offset.x, local.y + offset.y, local.width, local.height);
            if (s_Clips.Count > 0) visible = Intersect(visible, s_Clips[s_Clips.Count - 1].visible);
            s_Clips.Add(new Clip { offset = offset + origin, visible = visible });
            PlaceMouse(screen);
        }

        static void PopClip()
        {
            Sync();
            if (s_Clips.Count == 0) { Debug.LogError("GUI Error: You are popping more GUIClips than you pushed."); return; }
            Vector2 screen = MouseOnScreen();
            s_Clips.RemoveAt(s_Clips.Count - 1);
            PlaceMouse(screen);
        }

        static Rect Intersect(Rect a, Rect b)
        {
            float x = Mathf.Max(a.xMin, b.xMin), y = Mathf.Max(a.yMin, b.yMin);
            return new Rect(x, y, Mathf.Max(0f, Mathf.Min(a.xMax, b.xMax) - x), Mathf.Max(0f, Mathf.Min(a.yMax, b.yMax) - y));
        }

        /// The mouse is over the rect and over the part of the open groups that shows.
        static bool HitTest(Rect rect)
        {
            Vector2 p = Event.current.mousePosition;
            if (!rect.Contains(p)) return false;
            if (s_Clips.Count == 0) return true;
            return s_Clips[s_Clips.Count - 1].visible.Contains(p + Offset);
        }

        /// The rect on the screen: through the open groups and GUI.matrix (the bounds of its corners).
        static Rect ToScreen(Rect r)
        {
            Vector2 o = Offset;
            Vector2 a = s_Matrix.MultiplyPoint3x4(new Vector2(r.xMin + o.x, r.yMin + o.y));
            Vector2 b = s_Matrix.MultiplyPoint3x4(new Vector2(r.xMax + o.x, r.yMin + o.y));
            Vector2 c = s_Matrix.MultiplyPoint3x4(new Vector2(r.xMin + o.x, r.yMax + o.y));
            Vector2 d = s_Matrix.MultiplyPoint3x4(new Vector2(r.xMax + o.x, r.yMax + o.y));
            return Rect.MinMaxRect(Mathf.Min(Mathf.Min(a.x, b.x), Mathf.Min(c.x, d.x)), Mathf.Min(Mathf.Min(a.y, b.y), Mathf.Min(c.y, d.y)),
                Mathf.Max(Mathf.Max(a.x, b.x), Mathf.Max(c.x, d.x)), Mathf.Max(Mathf.Max(a.y, b.y), Mathf.Max(c.y, d.y)));
        }

        static bool Shows(Rect r)
        {
            if (s_Color.a <= 0f) return false;
            if (s_Clips.Count == 0) return true;
            Vector2 o = Offset;
            return s_Clips[s_Clips.Count - 1].visible.Overlaps(new Rect(r.x + o.x, r.y + o.y, r.width, r.height));
        }

        static void Record(Rect r, string text, GUIStyle style)
        {
            string shown = style != null ? style.Shown(text) : text ?? "";
            if (shown.Length == 0 || !Shows(r)) return;
            Host.RecordText(ToScreen(r), shown);
        }

        // The event type as this control sees it: no input while GUI.enabled is off, and mouse-up and drag go only
        // to the control that holds the mouse.
        static EventType TypeFor(int id)
        {
            Event e = Event.current;
            if (e == null) return EventType.Ignore;
            EventType t = e.type;
            if (t == EventType.Repaint || t == EventType.Layout || t == EventType.Used) return t;
            if (!s_Enabled) return EventType.Ignore;
            if ((t == EventType.MouseUp || t == EventType.MouseDrag) && GUIUtility.hotControl != 0 && GUIUtility.hotControl != id)
                return EventType.Ignore;
            return t;
        }

        static int ControlId(int hint, FocusType focus, Rect rect)
        {
            Sync();
            int id = GUIUtility.GetControlID(hint, focus, rect);
            if (s_NextName != null)
            {
                s_NamedIds[s_NextName] = id;
                s_IdNames[id] = s_NextName;
                if (s_PendingFocus == s_NextName) { GUIUtility.keyboardControl = id; s_PendingFocus = null; }
                s_NextName = null;
            }
            else if (s_IdNames.TryGetValue(id, out string old))
            {
                s_IdNames.Remove(id);
                if (s_NamedIds.TryGetValue(old, out int was) && was == id) s_NamedIds.Remove(old);
            }
            return id;
        }

        // ---------- controls ----------

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Sync();
            if (Event.current != null && Event.current.type == EventType.Repaint) Record(position, text, style);
        }

        public static void Label(Rect position, GUIContent content, GUIStyle style) => Label(position, content?.text, style);

        public static void Box(Rect position, string text)
        {
            Sync();
            if (Event.current != null && Event.current.type == EventType.Repaint) Record(position, text, skin.box);
        }

        /// True on the mouse-up over the button that ends a press that began on it.
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            int id = ControlId(ButtonHint, FocusType.Passive, position);
            Event e = Event.current;
            switch (TypeFor(id))
            {
                case EventType.MouseDown:
                    if (HitTest(position)) { GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                        return HitTest(position);
                    }
                    break;
                case EventType.Repaint:
                    Record(position, text, style);
                    break;
            }
            return false;
        }

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            int id = ControlId(TextFieldHint, FocusType.Keyboard, position);
            text = Edit(id, position, text ?? "", maxLength, style);
            if (Event.current != null && Event.current.type == EventType.Repaint) Record(position, text, style);
            return text;
        }

        public static string PasswordField(Rect position, string password, char maskChar, int maxLength, GUIStyle style)
        {
            int id = ControlId(PasswordFieldHint, FocusType.Keyboard, position);
            password = Edit(id, position, password ?? "", maxLength, style);
            if (Event.current != null && Event.current.type == EventType.Repaint)
                Record(position, new string(maskChar, password.Length), style);
            return password;
        }

        // A single-line field: a click takes the keyboard, and while it has it typed characters are added at the end
        // (up to maxLength, when above 0; longer text is cut to it) and Backspace takes the last one off. Return is
        // left to the game.
        static string Edit(int id, Rect position, string text, int maxLength, GUIStyle style)
        {
            if (maxLength > 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
            Event e = Event.current;
            switch (TypeFor(id))
            {
                case EventType.MouseDown:
                    if (HitTest(position))
                    {
                        GUIUtility.hotControl = id;
                        GUIUtility.keyboardControl = id;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
                case EventType.KeyDown:
                    if (GUIUtility.keyboardControl != id) break;
                    char c = e.character;
                    if (e.keyCode == KeyCode.Backspace || c == '\b')
                    {
                        if (text.Length > 0) text = text.Substring(0, text.Length - 1);
                        e.Use();
                        break;
                    }
                    if (c == '\n' || c == '\r' || c == '\t' || c == 0 || char.IsControl(c)) break;
                    Font font = style != null && style.font != null ? style.font : skin.font;
                    if (font != null && !font.HasCharacter(c)) break;
                    if (maxLength <= 0 || text.Length < maxLength) text += c;
                    e.Use();
                    break;
            }
            return text;
        }

        // ---------- textures (drawn by nothing) ----------

        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect,
            Color color, float borderWidth, float borderRadius) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }

        // ---------- groups, clips and scroll views ----------

        public static void BeginGroup(Rect position) => PushClip(position, position.position);
        public static void EndGroup() => PopClip();
        public static void BeginClip(Rect position) => PushClip(position, position.position);
        public static void EndClip() => PopClip();

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) =>
            BeginScrollView(position, scrollPosition, viewRect, false, false);

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal,
            bool alwaysShowVertical) =>
            BeginScrollView(position, scrollPosition, viewRect, alwaysShowHorizontal, alwaysShowVertical,
                skin.horizontalScrollbar, skin.verticalScrollbar);

        /// Opens a view of viewRect through position; bars show where the content is larger or when asked for.
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal,
            bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
        {
            int id = ControlId(ScrollViewHint, FocusType.Passive, position);
            if (s_ScrollApply.TryGetValue(id, out Vector2 applied)) { scrollPosition = applied; s_ScrollApply.Remove(id); }
            horizontalScrollbar ??= GUIStyle.none;
            verticalScrollbar ??= GUIStyle.none;
            float hBar = horizontalScrollbar.fixedHeight + horizontalScrollbar.margin.top;
            float vBar = verticalScrollbar.fixedWidth + verticalScrollbar.margin.left;
            Rect clip = position;
            bool needH = alwaysShowHorizontal || viewRect.width > clip.width;
            if (needH) clip.height = position.height - hBar;
            bool needV = alwaysShowVertical || viewRect.height > clip.height;
            if (needV)
            {
                clip.width = position.width - vBar;
                if (!needH && viewRect.width > clip.width) { needH = true; clip.height = position.height - hBar; }
            }
            if (needV)
                scrollPosition.y = Scrollbar(new Rect(clip.xMax + verticalScrollbar.margin.left, position.y, verticalScrollbar.fixedWidth,
                    clip.height), scrollPosition.y, clip.height, viewRect.height, true);
            if (needH)
                scrollPosition.x = Scrollbar(new Rect(position.x, clip.yMax + horizontalScrollbar.margin.top, clip.width,
                    horizontalScrollbar.fixedHeight), scrollPosition.x, clip.width, viewRect.width, false);
            scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(0f, viewRect.width - clip.width));
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, viewRect.height - clip.height));
            s_Scrolls.Add(new ScrollFrame { id = id, position = position, clip = clip, view = viewRect, scroll = scrollPosition });
            PushClip(clip, clip.position - new Vector2(Mathf.Round(scrollPosition.x + viewRect.x), Mathf.Round(scrollPosition.y + viewRect.y)));
            return scrollPosition;
        }

        /// Closes the last scroll view; a wheel turn over it scrolls it, and the next BeginScrollView returns the result.
        public static void EndScrollView()
        {
            PopClip();
            if (s_Scrolls.Count == 0) return;
            ScrollFrame f = s_Scrolls[s_Scrolls.Count - 1];
            s_Scrolls.RemoveAt(s_Scrolls.Count - 1);
            Event e = Event.current;
            if (e == null || TypeFor(f.id) != EventType.ScrollWheel || !HitTest(f.position)) return;
            Vector2 max = new Vector2(Mathf.Max(0f, f.view.width - f.clip.width), Mathf.Max(0f, f.view.height - f.clip.height));
            Vector2 scroll = f.scroll + e.delta * WheelStep;
            scroll = new Vector2(Mathf.Clamp(scroll.x, 0f, max.x), Mathf.Clamp(scroll.y, 0f, max.y));
            if (scroll == f.scroll) return;
            s_ScrollApply[f.id] = scroll;
            e.Use();
        }

        // A bar for a scroll view: a press on the thumb drags it, a press beside it pages toward the press.
        static float Scrollbar(Rect bar, float value, float visible, float total, bool vertical)
        {
            int id = ControlId(ScrollbarHint, FocusType.Passive, bar);
            Event e = Event.current;
            float length = vertical ? bar.height : bar.width;
            float max = Mathf.Max(0f, total - visible);
            if (length <= 0f || total <= 0f) return value;
            float thumb = Mathf.Max(8f, length * Mathf.Min(1f, visible / total));
            float at = max > 0f ? (length - thumb) * Mathf.Clamp01(value / max) : 0f;
            switch (TypeFor(id))
            {
                case EventType.MouseDown:
                    if (!HitTest(bar)) break;
                    float p = vertical ? e.mousePosition.y - bar.y : e.mousePosition.x - bar.x;
                    if (p < at) value -= visible;
                    else if (p > at + thumb) value += visible;
                    GUIUtility.hotControl = id;
                    s_DragStart = vertical ? e.mousePosition.y : e.mousePosition.x;
                    s_DragValue = Mathf.Clamp(value, 0f, max);
                    e.Use();
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl != id) break;
                    float moved = (vertical ? e.mousePosition.y : e.mousePosition.x) - s_DragStart;
                    if (length > thumb) value = s_DragValue + moved * max / (length - thumb);
                    e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
            }
            return Mathf.Clamp(value, 0f, max);
        }

        // ---------- keyboard focus by name ----------

        public static void SetNextControlName(string name) { Sync(); s_NextName = name; }

        /// Gives the keyboard to the named control: now if it has been seen, and again when it comes up later in this
        /// OnGUI call. Null or "" clears it.
        public static void FocusControl(string name)
        {
            Sync();
            if (string.IsNullOrEmpty(name)) { GUIUtility.keyboardControl = 0; s_PendingFocus = null; return; }
            if (s_NamedIds.TryGetValue(name, out int id)) GUIUtility.keyboardControl = id;
            s_PendingFocus = name;
        }

        public static string GetNameOfFocusedControl()
        {
            int id = GUIUtility.keyboardControl;
            return id != 0 && s_IdNames.TryGetValue(id, out string name) ? name : "";
        }
    }
}
