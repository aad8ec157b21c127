// Stand-in for the Unity engine: Input, KeyCode, Touch. The host queues keys, mouse, wheel, text and touches
// (Host.KeyDown …); each frame the loop applies the queue to the held/down/up state here and turns it into the IMGUI
// events that OnGUI sees.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    /// <summary>Keyboard keys and mouse buttons, with Unity's numbers.</summary>
    public enum KeyCode
    {
        None = 0,
        Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109,
        N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262,
        Keypad7 = 263, Keypad8 = 264, Keypad9 = 265, KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268,
        KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279,
        PageUp = 280, PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291,
        F11 = 292, F12 = 293, F13 = 294, F14 = 295, F15 = 296,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305,
        LeftControl = 306, RightAlt = 307, LeftAlt = 308, RightCommand = 309, LeftCommand = 310, LeftWindows = 311,
        RightWindows = 312, AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329,
        JoystickButton0 = 330, JoystickButton1 = 331, JoystickButton2 = 332, JoystickButton3 = 333,
        JoystickButton4 = 334, JoystickButton5 = 335, JoystickButton6 = 336, JoystickButton7 = 337,
        JoystickButton8 = 338, JoystickButton9 = 339, JoystickButton10 = 340, JoystickButton11 = 341,
        JoystickButton12 = 342, JoystickButton13 = 343, JoystickButton14 = 344, JoystickButton15 = 345,
        JoystickButton16 = 346, JoystickButton17 = 347, JoystickButton18 = 348, JoystickButton19 = 349,
    }

    public enum TouchPhase { Began = 0, Moved = 1, Stationary = 2, Ended = 3, Canceled = 4 }

    public struct Touch
    {
        public int fingerId { get; set; }
        /// <summary>Screen position, (0,0) at the bottom-left.</summary>
        public Vector2 position { get; set; }
        public Vector2 deltaPosition { get; set; }
        public TouchPhase phase { get; set; }
        public int tapCount { get; set; }
    }

    public static class Input
    {
        enum Kind { KeyDown, KeyUp, MouseDown, MouseUp, MouseMove, Text, Scroll, Touch }
        struct Queued { public Kind kind; public KeyCode key; public int button; public Vector2 pos; public string text; public TouchPhase phase; }

        static readonly object gate = new object();
        static readonly List<Queued> queue = new List<Queued>();
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        static readonly StringBuilder typed = new StringBuilder();
        static readonly List<Touch> touchList = new List<Touch>();
        static Vector2 mouseGui;      // top-left origin, as IMGUI sees it
        static Vector2 scroll;
        static int lastClickButton = -1, clickCount;
        static double lastClickTime = -1;
        static Vector2 lastClickPos;

        // ---- the game's side ----------------------------------------------------------------------------

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static bool GetMouseButton(int button) => held.Contains(MouseKey(button));
        public static bool GetMouseButtonDown(int button) => down.Contains(MouseKey(button));
        public static bool GetMouseButtonUp(int button) => up.Contains(MouseKey(button));

        public static bool anyKey => held.Count > 0;
        public static bool anyKeyDown => down.Count > 0;
        public static string inputString { get; private set; } = "";

        /// <summary>Mouse position in pixels, (0,0) at the bottom-left of the screen.</summary>
        public static Vector3 mousePosition => new Vector3(mouseGui.x, Screen.height - mouseGui.y, 0f);
        public static Vector2 mouseScrollDelta => scroll;
        /// <summary>
        /// Always true in this stub, whereas Unity reports whether a mouse device is actually
        /// detected.
        /// </summary>
        public static bool mousePresent => true;

        /// <summary>
        /// Stored but never read here, so every queued finger is tracked; in Unity, setting it
        /// false limits tracking to a single touch.
        /// </summary>
        public static bool multiTouchEnabled { get; set; } = true;
        public static int touchCount => touchList.Count;
        public static Touch[] touches => touchList.ToArray();
        public static Touch GetTouch(int index) => touchList[index];
        /// <summary>
        /// True here only while a touch is being tracked, whereas Unity reports whether the device
        /// supports touch input at all, touched or not.
        /// </summary>
        public static bool touchSupported => touchList.Count > 0;

        static KeyCode MouseKey(int button) => (KeyCode)((int)KeyCode.Mouse0 + button);

        // ---- the host's side ----------------------------------------------------------------------------

        internal static void QueueKey(KeyCode key, bool isDown)
        {
            lock (gate) queue.Add(new Queued { kind = isDown ? Kind.KeyDown : Kind.KeyUp, key = key });
        }
        internal static void QueueMouse(int button, float x, float y, bool isDown)
        {
            lock (gate) queue.Add(new Queued { kind = isDown ? Kind.MouseDown : Kind.MouseUp, button = button, pos = new Vector2(x, y) });
        }
        internal static void QueueMove(float x, float y)
        {
            lock (gate) queue.Add(new Queued { kind = Kind.MouseMove, pos = new Vector2(x, y) });
        }
        internal static void QueueText(string text)
        {
            lock (gate) queue.Add(new Queued { kind = Kind.Text, text = text });
        }
        internal static void QueueScroll(float dx, float dy)
        {
            lock (gate) queue.Add(new Queued { kind = Kind.Scroll, pos = new Vector2(dx, dy) });
        }
        internal static void QueueTouch(int fingerId, TouchPhase phase, float x, float y)
        {
            lock (gate)
            {
                queue.Add(new Queued { kind = Kind.Touch, button = fingerId, phase = phase, pos = new Vector2(x, y) });
                // As Unity simulates the mouse with touches (on by default), the first finger is mouse button 0.
                if (fingerId == 0)
                    queue.Add(new Queued { kind = phase == TouchPhase.Began ? Kind.MouseDown : phase == TouchPhase.Moved ? Kind.MouseMove : Kind.MouseUp, pos = new Vector2(x, y) });
            }
        }

        /// <summary>An event of the given type at the current mouse position with the held modifiers.</summary>
        internal static Event MakeEvent(EventType type)
        {
            var e = new Event { type = type, modifiers = Modifiers() };
            e.screenMouse = e.mousePosition = mouseGui;
            return e;
        }

        static EventModifiers Modifiers()
        {
            EventModifiers m = EventModifiers.None;
            if (held.Contains(KeyCode.LeftShift) || held.Contains(KeyCode.RightShift)) m |= EventModifiers.Shift;
            if (held.Contains(KeyCode.LeftControl) || held.Contains(KeyCode.RightControl)) m |= EventModifiers.Control;
            if (held.Contains(KeyCode.LeftAlt) || held.Contains(KeyCode.RightAlt)) m |= EventModifiers.Alt;
            if (held.Contains(KeyCode.LeftCommand) || held.Contains(KeyCode.RightCommand)) m |= EventModifiers.Command;
            return m;
        }

        /// <summary>Applies the host's queue for a new frame; returns the input events for OnGUI, in order.</summary>
        internal static List<Event> BeginFrame()
        {
            List<Queued> items;
            lock (gate) { items = new List<Queued>(queue); queue.Clear(); }
            down.Clear(); up.Clear(); typed.Clear(); scroll = Vector2.zero;
            touchList.RemoveAll(t => t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled);
            for (int i = 0; i < touchList.Count; i++) { var t = touchList[i]; t.phase = TouchPhase.Stationary; t.deltaPosition = Vector2.zero; touchList[i] = t; }

            var events = new List<Event>();
            foreach (var q in items)
            {
                Event e;
                switch (q.kind)
                {
                    case Kind.KeyDown:
                        if (!held.Contains(q.key)) down.Add(q.key);
                        held.Add(q.key);
                        e = MakeEvent(EventType.KeyDown); e.keyCode = q.key;
                        events.Add(e);
                        break;
                    case Kind.KeyUp:
                        if (held.Remove(q.key)) up.Add(q.key);
                        e = MakeEvent(EventType.KeyUp); e.keyCode = q.key;
                        events.Add(e);
                        break;
                    case Kind.MouseDown:
                    {
                        Move(q.pos, null);
                        var k = MouseKey(q.button);
                        if (!held.Contains(k)) down.Add(k);
                        held.Add(k);
                        double now = Time.realtimeSinceStartupAsDouble;
                        bool again = q.button == lastClickButton && now - lastClickTime < 0.3 && (q.pos - lastClickPos).sqrMagnitude < 16f;
                        clickCount = again ? clickCount + 1 : 1;
                        lastClickButton = q.button; lastClickTime = now; lastClickPos = q.pos;
                        e = MakeEvent(EventType.MouseDown); e.button = q.button; e.clickCount = clickCount;
                        events.Add(e);
                        break;
                    }
                    case Kind.MouseUp:
                    {
                        Move(q.pos, null);
                        var k = MouseKey(q.button);
                        if (held.Remove(k)) up.Add(k);
                        e = MakeEvent(EventType.MouseUp); e.button = q.button; e.clickCount = clickCount;
                        events.Add(e);
                        break;
                    }
                    case Kind.MouseMove:
                        Move(q.pos, events);
                        break;
                    case Kind.Text:
                        foreach (char c in q.text)
                        {
                            typed.Append(c);
                            e = MakeEvent(EventType.KeyDown); e.character = c;
                            events.Add(e);
                        }
                        break;
                    case Kind.Scroll:
                        scroll += q.pos;
                        // IMGUI's wheel delta points down the page, three lines a notch.
                        e = MakeEvent(EventType.ScrollWheel); e.delta = new Vector2(q.pos.x, -q.pos.y) * 3f;
                        events.Add(e);
                        break;
                    case Kind.Touch:
                        ApplyTouch(q);
                        break;
                }
            }
            inputString = typed.ToString();
            return events;
        }

        static void Move(Vector2 to, List<Event> events)
        {
            Vector2 from = mouseGui;
            mouseGui = to;
            if (events == null || from == to) return;
            int button = -1;
            for (int b = 0; b < 7 && button < 0; b++) if (held.Contains(MouseKey(b))) button = b;
            var e = MakeEvent(button >= 0 ? EventType.MouseDrag : EventType.MouseMove);
            e.button = button >= 0 ? button : 0;
            e.delta = to - from;
            events.Add(e);
        }

        static void ApplyTouch(Queued q)
        {
            var pos = new Vector2(q.pos.x, Screen.height - q.pos.y);
            int i = touchList.FindIndex(t => t.fingerId == q.button);
            if (i < 0)
            {
                if (q.phase != TouchPhase.Began) return;
                // A new touch gets tapCount 1 and nothing here raises it, whereas Unity counts
                // quick repeated taps at the same spot.
                touchList.Add(new Touch { fingerId = q.button, position = pos, phase = TouchPhase.Began, tapCount = 1 });
                return;
            }
            var cur = touchList[i];
            cur.deltaPosition += pos - cur.position;
            cur.position = pos;
            if (cur.phase != TouchPhase.Began || q.phase != TouchPhase.Moved) cur.phase = q.phase;
            touchList[i] = cur;
        }
    }
}
