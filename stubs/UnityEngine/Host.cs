// Stand-in for the Unity engine: the host API, the part Unity's player does. A host program boots the game's
// assemblies, feeds input and runs frames; it sees what the GUI drew as text in Host.Drawn.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Host
    {
        /// <summary>Seconds of game time per frame.</summary>
        public static float Step = 1f / 60f;

        /// <summary>Set by Application.Quit (and Host.Quit); the frame that sees it runs the quit callbacks.</summary>
        public static bool QuitRequested;

        /// <summary>A development build, as Unity's player reports it (Debug.isDebugBuild); set before Boot.</summary>
        public static bool DevelopmentBuild;

        /// <summary>Text the GUI drew in the last Repaint, with its rect on the screen (top-left origin).</summary>
        public static readonly List<(Rect rect, string text)> Drawn = new List<(Rect rect, string text)>();

        /// <summary>Called by GUI during Repaint with the rect already mapped to the screen.</summary>
        public static void RecordText(Rect screenRect, string text) => Drawn.Add((screenRect, text));

        /// <summary>Calls every [RuntimeInitializeOnLoadMethod] of the given assemblies, in load-type order.</summary>
        public static void Boot(params Assembly[] game) => Loop.Boot(game);

        /// <summary>
        /// One frame: advance Time by <see cref="Step"/>, apply the queued input, Start/Update, due Invokes, coroutines, LateUpdate,
        /// OnGUI (Layout, each input event, Repaint), end-of-frame coroutines, due destroys, and the quit callbacks when asked.
        /// </summary>
        public static void Frame() => Loop.Frame(Step);

        /// <summary>Waits, up to <paramref name="max"/>, until no web request is in flight; its answer is handled at the next Frame.</summary>
        public static void Settle(System.TimeSpan max)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (System.Threading.Volatile.Read(ref Networking.UnityWebRequest.InFlight) > 0 && clock.Elapsed < max)
                System.Threading.Thread.Sleep(1);
        }

        public static void SetScreen(int width, int height) => Screen.SetSize(width, height);

        // Input, applied at the next Frame. Coordinates are screen pixels with (0,0) at the top-left.
        public static void KeyDown(KeyCode key) => Input.QueueKey(key, true);
        public static void KeyUp(KeyCode key) => Input.QueueKey(key, false);
        public static void MouseDown(int button, float x, float y) => Input.QueueMouse(button, x, y, true);
        public static void MouseUp(int button, float x, float y) => Input.QueueMouse(button, x, y, false);
        public static void MouseMove(float x, float y) => Input.QueueMove(x, y);
        /// <summary>Typed text: one KeyDown event with the character per char, and Input.inputString.</summary>
        public static void Type(string text) => Input.QueueText(text ?? "");
        /// <summary>The wheel, in Input.mouseScrollDelta units (y &gt; 0: away from the user).</summary>
        public static void Scroll(float dx, float dy) => Input.QueueScroll(dx, dy);
        public static void Touch(int fingerId, TouchPhase phase, float x, float y) => Input.QueueTouch(fingerId, phase, x, y);

        /// <summary>The window gained or lost focus: OnApplicationFocus (and OnApplicationPause unless runInBackground).</summary>
        public static void Focus(bool focused)
        {
            if (Application.isFocused == focused) return;
            Application.isFocused = focused;
            Loop.Focus(focused);
        }

        /// <summary>The player is closing: OnApplicationQuit, then PlayerPrefs saved.</summary>
        public static void Quit()
        {
            QuitRequested = true;
            Loop.Quit();
        }
    }
}
