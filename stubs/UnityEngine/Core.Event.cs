// Stand-in for the Unity engine: IMGUI events (Event, EventType, EventModifiers) and GUIUtility (hot and keyboard
// control, control ids, the GUI-space conversions). The frame loop sets Event.current for each OnGUI pass.
using System;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12,
        ValidateCommand = 13, ExecuteCommand = 14, DragExited = 15, ContextClick = 16,
        MouseEnterWindow = 20, MouseLeaveWindow = 21,
    }

    [Flags]
    public enum EventModifiers
    {
        None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64,
    }

    public enum FocusType { Keyboard = 1, Passive = 2 }

    public sealed class Event
    {
        EventType typeValue;
        EventType raw;
        // The mouse on the screen (top-left origin); the loop puts mousePosition back to it before each OnGUI call.
        internal Vector2 screenMouse;

        public static Event current { get; set; }

        public EventType type { get => typeValue; set { typeValue = value; if (value != EventType.Used) raw = value; } }
        /// <summary>The type before Use().</summary>
        public EventType rawType => raw;
        /// <summary>The mouse in the current GUI space (GUI moves it with GUI.matrix and the open groups).</summary>
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }

        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool alt => (modifiers & EventModifiers.Alt) != 0;
        public bool command => (modifiers & EventModifiers.Command) != 0;
        public bool isMouse => raw == EventType.MouseDown || raw == EventType.MouseUp || raw == EventType.MouseMove
                               || raw == EventType.MouseDrag || raw == EventType.ContextClick;
        public bool isKey => raw == EventType.KeyDown || raw == EventType.KeyUp;
        public bool isScrollWheel => raw == EventType.ScrollWheel;

        /// <summary>Marks the event as taken: later controls see EventType.Used.</summary>
        public void Use()
        {
            if (raw == EventType.Repaint || raw == EventType.Layout)
                Debug.LogWarning("Event.Use() should not be called for events of type " + raw);
            typeValue = EventType.Used;
        }

        public override string ToString() => "Event:" + typeValue + (isKey ? " " + keyCode + " '" + character + "'" : "");
    }

    public static class GUIUtility
    {
        static int nextControlId;

        /// <summary>The control that owns the mouse (0: none).</summary>
        public static int hotControl { get; set; }
        /// <summary>The control with keyboard focus (0: none).</summary>
        public static int keyboardControl { get; set; }
        /// <summary>The clipboard; kept in memory.</summary>
        public static string systemCopyBuffer { get; set; } = "";

        /// <summary>Control ids count up from 1 in each OnGUI pass, so a control gets the same id in every pass of a frame.</summary>
        internal static void BeginPass() => nextControlId = 0;

        public static int GetControlID(FocusType focus) => ++nextControlId;
        public static int GetControlID(FocusType focus, Rect position) => ++nextControlId;
        public static int GetControlID(int hint, FocusType focusType) => ++nextControlId;
        public static int GetControlID(int hint, FocusType focusType, Rect rect) => ++nextControlId;

        /// <summary>
        /// The offset of the open groups in the space under GUI.matrix: GUI keeps Event.current.mousePosition in GUI space
        /// (screen = matrix × (mousePosition + offset)), so the offset follows from the screen mouse.
        /// </summary>
        static Vector2 GroupOffset()
        {
            Event e = Event.current;
            if (e == null) return Vector2.zero;
            return (Vector2)GUI.matrix.inverse.MultiplyPoint3x4(e.screenMouse) - e.mousePosition;
        }

        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => GUI.matrix.MultiplyPoint3x4(guiPoint + GroupOffset());
        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) => (Vector2)GUI.matrix.inverse.MultiplyPoint3x4(screenPoint) - GroupOffset();

        /// <summary>Turns the GUI by <paramref name="angle"/> degrees (clockwise on the screen) about a point in GUI space.</summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector3 p = pivotPoint + GroupOffset();
            GUI.matrix = GUI.matrix * Matrix4x4.TRS(p, Quaternion.Euler(0f, 0f, angle), Vector3.one) * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one);
        }
    }
}
