using UnityEngine;
using System.Collections.Generic;

namespace Jalsafen {

// On-screen buttons, auto-aim, and a virtual stick for touch devices.
// Hold a skill button and drag to direct it, let go to cast at where you were
// aiming, or tap it to cast at your auto target. Movement uses a stick on the
// left.
//
// This file also owns UI presence: a button on a panel behaves differently
// from the same name on the game world.
[DefaultExecutionOrder(-900)]
public class TouchControls : MonoBehaviour
{
    public enum B
    {
        None, Attack, Rmb, Dash, Q, E, R, Ult, Ex, Flask, Relic,
        Menu, Bag, Map, Chat, App, Close, Emote, Spell2
    }
    public struct Btn { public B b; public Vector2 c; public float r; public int slot; }
    public enum StickStyle { Floating, Fixed }

    public const float UiH = 720f;

    static int active = -1;
    public static bool Active
    {
        // Detection runs once and is cached; -1 means not yet checked.
        get { if (active < 0) active = Detect() ? 1 : 0; return active == 1; }
    }

    static readonly bool[] held = new bool[64], prev = new bool[64];
    public static bool Held(GameInput.K k) => held[(int)k];
    public static bool Down(GameInput.K k) => held[(int)k] && !prev[(int)k];
    public static bool Up(GameInput.K k) => !held[(int)k] && prev[(int)k];

    public static readonly List<Btn> Buttons = new List<Btn>();
    public static readonly List<Btn> DefaultButtons26 = new List<Btn>();
    public static Vector2 Move;                      // world walk intent
    public static bool Lmb, Rmb;                     // virtual mouse buttons
    static bool lmbPrev, rmbPrev;
    public static Vector2 PointerScreen;

    public static bool LmbDown => Lmb && !lmbPrev;
    public static bool RmbDown => Rmb && !rmbPrev;
    public static bool RmbUp => !Rmb && rmbPrev;
    public static bool ExArmed;

    class Finger
    {
        public int id;
        public B owner;
        public Vector2 start, pos, origin;      // virtual coords
        public float t0;
        public bool moved, longFired;
    }
    static readonly Dictionary<int, Finger> fingers = new Dictionary<int, Finger>();
    static readonly HashSet<int> seen = new HashSet<int>();
    static readonly HashSet<int> canceled = new HashSet<int>();
    static readonly List<int> goneFingers = new List<int>();

    static Finger stickFinger;
    public static bool StickOn;
    public static Vector2 StickOrigin, StickKnob;

    public static B AimingWith;
    public static Vector2 AimDrag;
    static B lastReleasedAimButton;
    static Vector2 lastReleasedAimDrag;
    static float lastReleasedAimAt;
    static Vector2 depthsRmbReleaseDrag;
    static float depthsRmbReleasedAt = float.NegativeInfinity;
    static Vector2 lastAimDrag;
    static float lastAimT = -9f;

    static bool longPress;
    static Vector2 longPos;
    static float lastLongAt = -9f;
    public static bool chatRequested, appRequested, emoteRequested;

    public static bool PanelOpen, HidePanelClose, HideWorldButtons;

    static bool holdPanelClose;
    static int holdPanelCloseFrame;
    [RuntimeInitializeOnLoadMethod]
    static void Boot()
    {
        if (!Active) return;
        var go = new GameObject("TouchControls");
        DontDestroyOnLoad(go);
        go.AddComponent<TouchControls>();
        // Without multi-touch, every finger reports fingerId 0.
        Input.multiTouchEnabled = true;   // Touch.fingerId needs this or it reads 0
    }

    static bool Detect()
    {
        // A touch=1 URL parameter forces touch mode; outside the browser absoluteURL may throw, so
        // the saved pref is the fallback.
        try { if (Application.absoluteURL.Contains("touch=1")) return true; }
        catch { }
        try { return PlayerPrefs.GetInt("ps_touch", 0) == 1; }
        catch { }
        return false;
    }

    public static float StreamHudSideInset { get; private set; }

    public static void HoldPanelCloseUntilRelease()
    {
        holdPanelClose = true;
        holdPanelCloseFrame = Time.frameCount;
    }

    public static void CancelGameplayTouches()
    {
        Hud.CancelContractContacts29();
        SocialTargeting01.CancelTouchContact();
        foreach (Finger finger in fingers.Values)
        {
            finger.owner = B.None;
            // Marking fingers as moved and long-fired keeps a finger that is still down from later
            // counting as a tap or long press.
            finger.moved = finger.longFired = true;
        }
        stickFinger = null;
        for (int i = 0; i < held.Length; i++) held[i] = false;
        StickOn = Rmb = Lmb = false;
        Move = Vector2.zero;
        lastReleasedAimButton = AimingWith = B.None;
        DepthsAttackDrag = AimDrag = Vector2.zero;
        depthsRmbReleasedAt = float.NegativeInfinity;
        ExArmed = false;
    }

    // --- stick --------------------------------------------------------------

    static int stickStyle = -1;
    static int stickSize = -1;
    public static readonly string[] StickStyleNames = { "Floating", "Fixed" };
    public static readonly string[] StickSizeNames = { "Small", "Medium", "Large" };
    static readonly float[] stickScales = { 0.84f, 1f, 1.2f };

    public static StickStyle Style
    {
        get
        {
            if (stickStyle < 0)
            {
                stickStyle = 0;
                try { stickStyle = Mathf.Clamp(PlayerPrefs.GetInt("ps_stick", 0), 0, 1); }
                catch { }
            }
            return (StickStyle)stickStyle;
        }
        set
        {
            stickStyle = (int)value;
            try { PlayerPrefs.SetInt("ps_stick", stickStyle); PlayerPrefs.Save(); } catch { }
        }
    }

    public static int StickSize
    {
        get
        {
            if (stickSize < 0)
            {
                stickSize = 1;
                try { stickSize = Mathf.Clamp(PlayerPrefs.GetInt("ps_sticksize", 1), 0, 2); }
                catch { }
            }
            return stickSize;
        }
        set
        {
            stickSize = Mathf.Clamp(value, 0, 2);
            try { PlayerPrefs.SetInt("ps_sticksize", stickSize); PlayerPrefs.Save(); } catch { }
        }
    }

    public static float DefaultStickR26 => 62f * stickScales[StickSize];
    public static float StickR => ResolveStick26().radius;
    public static Vector2 StickHome => ResolveStick26().center;

    static TouchLayout26.Placement ResolveStick26()
        => TouchLayout26.Resolve(100, DefaultStickHome26, DefaultStickR26, VW, LayoutBounds26);

    // Bottom-left, kept clear of the vitals band; bigger sticks sit a little higher.
    public static Vector2 DefaultStickHome26
    {
        get
        {
            float r = DefaultStickR26;
            float clearance = r + 8f;
            GetVitalsLayout26(DefaultButtons26, out float vitalsX, out _, true, 110f);
            float room = vitalsX - 127f;
            // The stick sits at x 150 unless the vitals band leaves less room; bigger sticks rise
            // 0.6 units for every unit of radius above 62.
            float x = Mathf.Min(150f, room - clearance - 14f);
            float y = 560f - (r - 62f) * 0.6f;
            // If that would put the stick closer than 22 units past its clearance from the left
            // edge, it moves up above the band instead.
            if (x < clearance + 22f)
            {
                x = clearance + 22f;
                y = 520f - clearance;
            }
            return new Vector2(x, y);
        }
    }

    public static void GetVitalsLayout(out float x, out float width, float bandHeight = 110f)
        => GetVitalsLayout26(Buttons, out x, out width, false, bandHeight);

    // The vitals band sits along the bottom, left of any right-hand button that
    // reaches into it.
    static void GetVitalsLayout26(List<Btn> buttons, out float x, out float width,
        bool worldDefaults = false, float bandHeight = 110f)
    {
        float vw = VW;
        float right = vw - 8f;
        bool customized = false;
        for (int i = 0; i < buttons.Count; i++)
        {
            var btn = buttons[i];
            // Only visible buttons in the right half can cut into the band.
            if (!(worldDefaults ? VisibleWorld26(btn) : Visible(btn)) || btn.c.x < vw * 0.5f) continue;
            float reach = btn.r + 14f;
            // A button only counts if its hit circle (radius plus 14) overlaps the bottom band.
            if (btn.c.y + reach <= UiH - bandHeight || btn.c.y - reach >= UiH) continue;
            if (!worldDefaults && TouchLayout26.IsCustomized((int)btn.b, vw)) customized = true;
            right = Mathf.Min(right, btn.c.x - reach - 8f);
        }
        // Width is kept between 240 and 420 units.
        width = Mathf.Min(420f, Mathf.Max(240f, right - 44f - 158f));
        // The band is centred when there is room, otherwise pushed left so it ends 44 units short
        // of the nearest button that reaches into it.
        x = Mathf.Min(vw * 0.5f - width * 0.5f, right - width - 44f);
        if (!customized) return;

        var bounds = LayoutBounds26;
        float room = bounds.width - 135f - 44f;
        if (room > 0f)
        {
            width = Mathf.Min(width, room);
            // With the layout customized, the band stays inside the safe bounds: 135 units from
            // the left edge and 44 from the right.
            x = Mathf.Max(bounds.x + 135f, Mathf.Min(x, bounds.xMax - 44f - width));
            return;
        }
        // If the safe bounds are too narrow for those margins, the band takes all of them, at
        // least 1 unit wide.
        x = bounds.x;
        width = Mathf.Max(1f, bounds.width);
    }

    internal static Vector2 DepthsAttackDrag { get; private set; }

    public static bool Pressed(B b)
    {
        foreach (var finger in fingers.Values) if (finger.owner == b) return true;
        return false;
    }

    public static bool LongRecent => Time.unscaledTime - lastLongAt < 0.9f;

    public static bool TakeLongPress(out Vector2 screenPos)
    {
        screenPos = longPos;
        if (!longPress) return false;
        longPress = false;
        return true;
    }

    // --- layout -----------------------------------------------------------

    const B Stick = (B)100;
    const B Social = (B)101;
    const B Contracts29 = (B)102;
    static bool exDisarmNext;

    // Width of the play frame in the virtual coordinates buttons are laid out
    // in (UI canvas units); 720 is the layout's design height.
    static float VW
    {
        // A 1920×1080 frame is 1280 units wide, since the height always maps to 720.
        get { var sf = SafeFrame.Frame; return sf.width / (sf.height / UiH); }
    }

    static Vector2 ToVirtual(Vector2 screen)
    {
        var sf = SafeFrame.Frame;
        float scale = sf.height / UiH;
        // Screen y counts up from the bottom; virtual y counts down from the top of the safe
        // frame.
        return new Vector2((screen.x - sf.x) / scale, (Screen.height - screen.y - sf.y) / scale);
    }

    public static float LayoutWidth26 => VW;

    public static Rect LayoutBounds26
    {
        get
        {
            var frame = SafeFrame.Frame;
            var bounds = frame;
            // Except on iPhone, the screen's safe area narrows the frame. The
            // result is returned in virtual coordinates.
            if (Application.platform != RuntimePlatform.IPhonePlayer)
            {
                var safe = Screen.safeArea;
                if (Finite26(safe.x) && Finite26(safe.y) &&
                    Finite26(safe.width) && Finite26(safe.height) &&
                    safe.width > 0f && safe.height > 0f)
                {
                    float x0 = Mathf.Max(frame.xMin, safe.xMin);
                    float x1 = Mathf.Min(frame.xMax, safe.xMax);
                    // The safe area's y is flipped to top-down to match the frame.
                    float y0 = Mathf.Max(frame.yMin, Screen.height - safe.yMax);
                    float y1 = Mathf.Min(frame.yMax, Screen.height - safe.yMin);
                    if (x1 > x0 && y1 > y0)
                        bounds = Rect.MinMaxRect(x0, y0, x1, y1);
                }
            }

            // The height is floored at 1 pixel so a zero-size frame cannot divide by zero.
            float scale = Mathf.Max(1f, frame.height) / UiH;
            return new Rect((bounds.x - frame.x) / scale, (bounds.y - frame.y) / scale,
                bounds.width / scale, bounds.height / scale);
        }
    }

    static bool Finite26(float value)
        => !float.IsNaN(value) && !float.IsInfinity(value);

    bool layoutQuarantine26;
    bool layoutWasEditing26;
    bool layoutFrameKnown26;
    Rect lastLayoutFrame26, lastLayoutBounds26;
    int lastLayoutScreenW26, lastLayoutScreenH26;
    public static void RefreshLayout26()
    {
        if (instance26) instance26.Layout();
    }

    static TouchControls instance26;
    void Awake()
    {
        instance26 = this;
    }

    void OnDestroy()
    {
        if (instance26 == this) instance26 = null;
    }

    static readonly B[] UtilityRow = { B.Menu, B.Bag, B.Chat, B.Emote, B.App };

    void Layout()
    {
        Buttons.Clear();
        float vw = VW, vh = UiH;

        // Attack bottom-right; the rest fan around it so no button sits on another.
        var c = new Vector2(vw - 150f, vh - 140f);
        Buttons.Add(new Btn { b = B.Attack, c = c, r = 64f, slot = 0 });
        At(c, B.Rmb, 180f, 132f, 44f, 1);
        At(c, B.Q, 143f, 132f, 42f, 3);
        At(c, B.E, 106f, 132f, 42f, 4);
        At(c, B.R, 75f, 132f, 42f, 5);
        At(c, B.Ult, 30f, 128f, 38f, 6);
        At(c, B.Dash, 216f, 128f, 40f, 2);
        At(c, B.Spell2, 255f, 104f, 34f, 7);

        // Ex toggle bottom-right corner, quick items on the left, utility buttons
        // in a row from the right.
        Buttons.Add(new Btn { b = B.Ex, c = new Vector2(vw - 42f, vh - 52f), r = 31f, slot = -1 });
        Buttons.Add(new Btn { b = B.Flask, c = new Vector2(58f, vh - 300f), r = 36f, slot = -1 });
        Buttons.Add(new Btn { b = B.Relic, c = new Vector2(144f, vh - 300f), r = 36f, slot = -1 });
        float ux = vw - 46f;
        foreach (B ub in UtilityRow)
        {
            Buttons.Add(new Btn { b = ub, c = new Vector2(ux, 362f), r = 32f, slot = -1 });
            ux -= 76f;
        }

        // Close, bottom-right. The same close button works for every UI.
        Buttons.Add(new Btn { b = B.Close, c = new Vector2(vw - 60f, vh - 60f), r = 34f, slot = -1 });

        DefaultButtons26.Clear();
        // The default set is copied before custom placement, so the default stick home is worked
        // out from the default layout.
        DefaultButtons26.AddRange(Buttons);
        var bounds = LayoutBounds26;
        for (int i = 0; i < Buttons.Count; i++)
        {
            var button = Buttons[i];
            // Close and Map keep their default places; every other button takes any position and
            // size the player saved.
            if (button.b == B.Close || button.b == B.Map) continue;
            var placement = TouchLayout26.Resolve((int)button.b, button.c, button.r, vw, bounds);
            button.c = placement.center;
            button.r = placement.radius;
            Buttons[i] = button;
        }
        ArrangeLiveHud(vw);
    }

    void At(Vector2 c, B b, float ang, float dist, float r, int slot)
    {
        float a = ang * Mathf.Deg2Rad;
        Buttons.Add(new Btn
        {
            b = b, c = c + new Vector2(Mathf.Cos(a), -Mathf.Sin(a)) * dist,
            r = r, slot = slot
        });
    }

    void ArrangeLiveHud(float vw)
    {
        StreamHudSideInset = 0f;
        var frame = SafeFrame.Frame;
        // The live plaque only needs room while streaming on a wide enough frame.
        if (!TwitchLink.MeLive || frame.width < frame.height * 0.83f) return;

        float scale = frame.height / UiH;
        float topGeometry = 138f * scale;
        // Push the plaque left until it clears every combat button it crosses.
        var size = StreamTotemArt.FitSize(scale, frame.height, topGeometry, true);
        var geometry = new Rect((vw - 266f) * scale - size.x, topGeometry, size.x, size.y);
        float originalCentre = geometry.xMax;
        // Each pass can move the plaque left past one button and expose it to another, so up to 8
        // passes run until nothing moves.
        for (int offsetAttempt = 0; offsetAttempt < 8; offsetAttempt++)
        {
            const float gap = 8f;
            bool moved = false;
            foreach (Btn b in Buttons)
            {
                // Combat buttons (Attack to Relic) and Spell2 are always checked; other buttons
                // only once the player has moved them.
                if ((b.b < B.Attack || b.b > B.Relic) &&
                    b.b != B.Spell2 && !TouchLayout26.IsCustomized((int)b.b, vw)) continue;
                if (b.b == B.Spell2 &&
                    (!(Player.I) || !((Player.I.kit) is TaoistKit))) continue;
                var hit = StreamHudHitBounds(b, scale);
                if (StreamHudCrosses(geometry, hit, gap))
                {
                    float right = hit.xMin - gap;
                    if (right < geometry.xMax)
                    {
                        // The plaque never goes past 8 pixels from the left edge.
                        geometry.x = Mathf.Max(8f, right - geometry.width);
                        moved = true;
                    }
                }
            }
            // A moved stick is kept clear of the plaque too.
            if (TouchLayout26.IsCustomized(100, vw))
            {
                var stickLayout = ResolveStick26();
                var cleanupStick = new Btn { c = stickLayout.center, r = stickLayout.radius };
                var hit = StreamHudHitBounds(cleanupStick, scale);
                if (StreamHudCrosses(geometry, hit, gap))
                {
                    float right = hit.xMin - gap;
                    if (right < geometry.xMax)
                    {
                        geometry.x = Mathf.Max(8f, right - geometry.width);
                        moved = true;
                    }
                }
            }
            if (!moved) break;
        }

        // The inset is how far the plaque moved left, in virtual units.
        StreamHudSideInset = (originalCentre - geometry.xMax) / scale;
        float utilityX = geometry.xMin - 8f;
        for (int i = 0; i < Buttons.Count; i++)
        {
            var b = Buttons[i];
            bool utility = b.b == B.Menu || b.b == B.Bag || b.b == B.Chat ||
                b.b == B.Emote || b.b == B.App;
            if (!utility || TouchLayout26.IsCustomized((int)b.b, vw)) continue;
            var hit = StreamHudHitBounds(b, scale);
            if (!StreamHudCrosses(geometry, hit, gap: 8f)) continue;
            // Pixel values are turned back into virtual units when stored.
            float destination = (b.r + 14f) * scale;
            b.c.x = (utilityX - destination) / scale;
            Buttons[i] = b;
            // Default utility buttons that overlap the plaque are packed leftward from its left
            // edge, each taking its hit diameter plus 8.
            utilityX -= destination * 2f + 8f;
        }
    }

    static Rect StreamHudHitBounds(Btn button, float scale)
    {
        float radius = (button.r + 14f) * scale;
        return new Rect(button.c.x * scale - radius, button.c.y * scale - radius,
            radius * 2f, radius * 2f);
    }

    static bool StreamHudCrosses(Rect a, Rect b, float gap)
        => b.xMin < a.xMax + gap && b.xMax > a.xMin - gap &&
            b.yMin < a.yMax + gap && b.yMax > a.yMin - gap;

    public static bool WorldVisibleForHud29(Btn b) => VisibleWorld26(b);

    public static bool Visible(Btn b)
    {
        // The same button means different things up there, so both behaviours
        // can't hold at once: close stops hiding the panel and instead closes it.
        if (PanelOpen) return b.b == B.Close && !HidePanelClose && !holdPanelClose;

        if (b.b == B.Close) return false;        // nothing open, nothing to close
        if (HideWorldButtons) return false;
        return VisibleWorld26(b);
    }

    static bool VisibleWorld26(Btn b)
    {
        if (b.b == B.Close) return false;        // No panel is open in the world.
        if (b.b == B.Chat && !Hud.Show12(HudPart12.Chat)) return false;
        if (b.b == B.Emote && !Hud.Show12(HudPart12.Social)) return false;

        var p = Player.I;
        if (b.b == B.Relic) return p && Relics.Active(p) != Power.None;
        if (b.b == B.App) return !Standalone;
        if (b.b == B.Spell2) return p && p.kit is TaoistKit;
        return true;
    }

    // --- native vs browser -------------------------------------------------
    static int standalone = -1;
    public static bool Standalone
    {
        get
        {
            if (standalone < 0) standalone = 0;
            return standalone == 1;
        }
    }

    // Drawn rectangles the fingers must never be read as gameplay through.
    public static readonly List<Rect> UiRects = new List<Rect>();

    static bool OverUi(Vector2 v)
    {
        foreach (var r in UiRects) if (r.Contains(v)) return true;
        return false;
    }

    static Btn Hit(Vector2 v)
    {
        var best = default(Btn);
        float bd = float.MaxValue;
        foreach (var btn in Buttons)
        {
            if (!Visible(btn)) continue;
            float d = (v - btn.c).magnitude;
            // The hit area reaches 14 units past the drawn radius; where hit areas overlap, the
            // nearest centre wins.
            if (d <= btn.r + 14f && d < bd) { bd = d; best = btn; }
        }
        return best;
    }

    // --- feeding the game's input reads -------------------------------------
    // Continue what Update would show a player: if the place or the framing
    // just changed, forget every finger read against the old framing, and
    // leave a finger down with the old place or framing only once it lifts.
    // Sweep the real touch list while the cover is up so the first frame after
    // it meets the same fingers every later frame does - the ordinary loop,
    // with Release's game-affecting part muted for any gesture still down, so
    // it rebuilds cover-era finger state without altering anything.
    bool UpdateLayoutQuarantine26()
    {
        bool editing = TouchLayout26.Editing;
        var frame = SafeFrame.Frame;
        var bounds = LayoutBounds26;
        bool visualLayoutChanged = layoutFrameKnown26 &&
            (frame != lastLayoutFrame26 || bounds != lastLayoutBounds26 ||
             Screen.width != lastLayoutScreenW26 ||
             Screen.height != lastLayoutScreenH26);
        layoutFrameKnown26 = true;
        lastLayoutFrame26 = frame;
        lastLayoutBounds26 = bounds;
        lastLayoutScreenW26 = Screen.width;
        lastLayoutScreenH26 = Screen.height;

        if (editing != layoutWasEditing26 || visualLayoutChanged)
        {
            // The first frame after a framing or mode change still reads fingers
            // the player aimed against places they no longer occupy: swipes,
            // button holds, aim drags and long presses alike. So the game's
            // input is reset as well as every finger.
            layoutQuarantine26 = true;
            GameInput.ResetGameplayInput();
        }
        layoutWasEditing26 = editing;
        if (editing) layoutQuarantine26 = true;   // Stay covered for the whole edit.
        if (!layoutQuarantine26) return false;

        CancelGameplayTouches();
        // With prev cleared, a key held through the cover does not read as Up on the first frame
        // after it.
        System.Array.Clear(prev, 0, prev.Length);   // No prior-frame Down/Up edges.
        lmbPrev = rmbPrev = false;
        longPress = emoteRequested = appRequested = chatRequested = false;
        lastLongAt = lastAimT = -9f;
        lastAimDrag = Vector2.zero;
        exDisarmNext = false;
        seen.Clear();
        canceled.Clear();
        // Fingers are still read so that seen matches the touches that are really down; Track
        // marks them ownerless and moved while the cover is up.
        ReadTouches();
        var gone = goneFingers;
        gone.Clear();
        foreach (var kv in fingers) if (!seen.Contains(kv.Key)) gone.Add(kv.Key);
        foreach (int id in gone) fingers.Remove(id);

        // Editing stays covered; so does a hold begun under the cover (seen>0).
        bool coverEveryTouch = editing || seen.Count > 0 || PrimaryMouseHeld();
        if (!coverEveryTouch)
        {
            // Only with nothing down does the cover drop and the finger table start empty, so the
            // next touch is seen as new.
            fingers.Clear();
            layoutQuarantine26 = false;
        }
        return true;
    }

    void Update()
    {
        if (StudioIntro21.BlocksInput)
        {
            CancelGameplayTouches();
            StudioIntro21.ClearTouchRequests();
            System.Array.Clear(held, 0, held.Length);
            System.Array.Clear(prev, 0, prev.Length);
            lmbPrev = rmbPrev = false;
            return;
        }

        Layout();
        // While the layout cover is up, the frame's input is rebuilt without any gameplay effect
        // and the rest of Update is skipped, so no Down edge can fire against the old framing.
        if (UpdateLayoutQuarantine26()) return;

        // Input edges come from comparing this frame with the last: prev takes last frame's held,
        // then held is cleared and rebuilt from the fingers still down. Reading touches before
        // this copy would lose every Down and Up edge.
        System.Array.Copy(held, prev, held.Length);
        System.Array.Clear(held, 0, held.Length);
        lmbPrev = Lmb; rmbPrev = Rmb;
        Lmb = Rmb = false;
        Move = Vector2.zero;
        StickOn = false;
        AimingWith = B.None;
        DepthsAttackDrag = Vector2.zero;
        seen.Clear();
        canceled.Clear();
        ReadTouches();
        if (holdPanelClose && Time.frameCount > holdPanelCloseFrame &&
            seen.Count == 0 && !PrimaryMouseHeld()) holdPanelClose = false;

        var gone = goneFingers;
        gone.Clear();
        foreach (var kv in fingers) if (!seen.Contains(kv.Key)) gone.Add(kv.Key);
        // Fingers that did not show up this frame are released; gone is built first because the
        // dictionary cannot change while it is being enumerated.
        foreach (int id in gone)
        {
            var f = fingers[id];
            if (f == stickFinger) stickFinger = null;
            // A canceled touch (for example one the system took away) is never released as a cast:
            // it only closes the social or contract contact it had opened.
            if (canceled.Contains(id))
            {
                if (f.owner == Social) SocialTargeting01.CancelTouchContact();
                if (f.owner == Contracts29) ReleaseContract29(f, true);
            }
            else Release(f);
            fingers.Remove(id);
        }

        foreach (var f in fingers.Values) Drive(f);

        // An armed Ex holds its key every frame until a cast or dash disarms it in LateUpdate.
        if (ExArmed) held[(int)GameInput.K.Shift] = true;
    }

    static bool PrimaryMouseHeld() => Input.GetMouseButton(0);

    void ReadTouches()
    {
        for (int i = 0; i < Input.touchCount; i++)
        {
            var t = Input.GetTouch(i);
            if (t.phase == TouchPhase.Canceled) canceled.Add(t.fingerId);
            if (t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled)
                ReleasedPosition(t.fingerId, t.position);
            if (t.phase != TouchPhase.Ended && t.phase != TouchPhase.Canceled)
                Track(t.fingerId, t.position);
        }
        // Unity's iOS WebGL reports a touch as mouse button 0, with no touch
        // object - so the browser build would see nothing. Real touches win:
        // on Android both are reported and counting both would draw every
        // press twice.
        if (Input.touchCount == 0 && Input.GetMouseButton(0) && Application.absoluteURL.Contains("touch=1"))
            Track(-1, Input.mousePosition);
    }

    void Track(int id, Vector2 screen)
    {
        seen.Add(id);
        PointerScreen = screen;
        var v = ToVirtual(screen);

        Finger f;
        if (layoutQuarantine26 || TouchLayout26.Editing)
        {
            // Editing still tracks existing finger positions; only gameplay and
            // chat actions are muted.
            if (!fingers.TryGetValue(id, out f))
                fingers[id] = f = new Finger { id = id, start = v, origin = v, t0 = Time.unscaledTime };
            f.owner = B.None;
            f.pos = v;
            f.moved = f.longFired = true;
            return;
        }

        if (!fingers.TryGetValue(id, out f))
        {
            f = new Finger { id = id, start = v, pos = v, origin = v, t0 = Time.unscaledTime };
            // Contract taps live on a transparent canvas above 3D combat, not on
            // a UI button. Claim them before world aim or attack can begin.
            if (Hud.TryBeginContractContact29(id, screen)) f.owner = Contracts29;
            else
            {
            var btn = Hit(v);
            bool freeMove = TouchLayout26.IsCustomized(100, VW);
            float r = StickR;

            if (btn.b != B.None) { f.owner = btn.b; f.origin = btn.c; Press(btn); }
            else if ((freeMove || Style == StickStyle.Fixed) && !PanelOpen && !HideWorldButtons &&
                     !OverUi(v) && (v - StickHome).magnitude <= r * (freeMove ? 2.6f : 1f))
            {
                f.owner = Stick;
                if (Style == StickStyle.Fixed) f.origin = StickHome;
            }
            else if (!PanelOpen && !HideWorldButtons && !OverUi(v) && !GameplayFingerOwned() &&
                     SocialTargeting01.BeginTouch(screen)) f.owner = Social;
            // The original left move strip is compatibility behaviour for a
            // never-moved stick. Once you place it, only in-range touches
            // become the stick.
            else if (!freeMove && !PanelOpen && !HideWorldButtons &&
                     v.x < VW * 0.48f && v.y > UiH * 0.3f && !OverUi(v) &&
                     (Style == StickStyle.Floating || (v - StickHome).magnitude <= r * 2.6f))
            {
                f.owner = Stick;
                if (Style == StickStyle.Fixed) f.origin = StickHome;
            }
            // Anywhere else the finger has no owner.
            else f.owner = B.None;
            }
            fingers[id] = f;
        }
        f.pos = v;
        // Moving more than 12 virtual units from the start turns a touch into a drag; it then no
        // longer counts as a tap or a long press.
        if ((v - f.start).magnitude > 12f) f.moved = true;
        if (f.owner == Social && f.moved) SocialTargeting01.CancelTouchContact();

        // A long press only fires on an open panel, for an ownerless finger that has held still
        // for more than 0.45 s, and fires once per touch.
        if (PanelOpen && f.owner == B.None && !f.moved && !f.longFired
            && Time.unscaledTime - f.t0 > 0.45f)
        {
            f.longFired = true; longPress = true; longPos = screen; lastLongAt = Time.unscaledTime;
        }
    }

    static bool GameplayFingerOwned()
    {
        foreach (var finger in fingers.Values)
        {
            if (finger.owner != B.None && finger.owner != Contracts29) return true;
        }
        return false;
    }

    static void ReleasedPosition(int id, Vector2 screen)
    {
        if (!fingers.TryGetValue(id, out var f)) return;
        f.pos = ToVirtual(screen);
        if ((f.pos - f.start).magnitude > 12f) f.moved = true;
        if (f.owner == Social && f.moved) SocialTargeting01.CancelTouchContact();
    }

    static void Press(Btn b)
    {
        switch (b.b)
        {
            case B.Dash:
                held[(int)GameInput.K.Space] = true;
                // A dash or right click while Ex is armed uses the charge: it disarms after this
                // frame.
                if (ExArmed) exDisarmNext = true;
                break;
            case B.Rmb:
                if (ExArmed) exDisarmNext = true;
                break;
            case B.Ex:
                ExArmed = !ExArmed;
                break;
            case B.Flask: held[(int)GameInput.K.G] = true; break;
            case B.Relic: held[(int)GameInput.K.V] = true; break;
            case B.Spell2: held[(int)GameInput.K.Spell2] = true; break;
            case B.Menu: held[(int)GameInput.K.Esc] = true; break;
            case B.Close: held[(int)GameInput.K.Esc] = true; break;
            case B.Bag: held[(int)GameInput.K.Tab] = true; break;
            case B.Map: held[(int)GameInput.K.M] = true; break;
            case B.Chat: chatRequested = true; break;
            case B.App: appRequested = true; break;
            case B.Emote: emoteRequested = true; break;
        }
        Sfx.Play("ui", 0.35f, 0.08f);
    }

    void Drive(Finger f)
    {
        if (f.owner == Stick)
        {
            // Only one finger drives the stick; a second stick-owned finger is ignored until the
            // first lifts.
            if (stickFinger != null && stickFinger != f) return;
            stickFinger = f;

            float r = StickR;
            if (Style == StickStyle.Fixed) f.origin = StickHome;
            var off = f.pos - f.origin;
            if (off.magnitude > r)
            {
                if (Style == StickStyle.Fixed) off = off.normalized * r;
                else { f.origin = f.pos - off.normalized * r; off = f.pos - f.origin; }
            }
            StickOn = true; StickOrigin = f.origin; StickKnob = f.origin + off;

            var v = off / r;
            // A dead zone of 12% of the radius keeps a resting thumb from walking the character.
            if (v.magnitude < 0.12f) v = Vector2.zero;
            // y is flipped for the same reason: pushing the knob up gives a positive forward move.
            Move = new Vector2(v.x, -v.y);
            return;
        }

        // A button that is down steers its aim.
        var drag = f.pos - f.origin;
        switch (f.owner)
        {
            case B.Attack: Lmb = true;
                DepthsAttackDrag = drag;
                Aim(B.Attack, Vector2.zero); break;
            case B.Rmb: Rmb = true; Aim(B.Rmb, drag); break;
            case B.Q: case B.E: case B.R: case B.Ult:
                Aim(f.owner, drag); break;
        }
    }

    static void Aim(B b, Vector2 drag)
    {
        AimingWith = b; AimDrag = drag;
        if (drag.magnitude > 18f) { lastAimDrag = drag; lastAimT = Time.unscaledTime; }
    }

    static void ReleaseContract29(Finger f, bool canceled)
    {
        var sf = SafeFrame.Frame;
        float scale = sf.height / UiH;
        Vector2 screen = new Vector2(sf.x + f.pos.x * scale,
            Screen.height - sf.y - f.pos.y * scale);
        Hud.EndContractContact29(f.id, screen, !f.moved && !f.longFired, canceled);
    }

    void Release(Finger f)
    {
        if (f.owner == Contracts29) { ReleaseContract29(f, false); return; }
        // An ability released without a drag casts at the auto-aim point;
        // with one it casts the way it was pointed.
        if (f.owner == B.Rmb) { depthsRmbReleaseDrag = f.pos - f.origin; depthsRmbReleasedAt = Time.unscaledTime; return; }
        if (f.owner == Social) { SocialTargeting01.EndTouch(!f.moved && !f.longFired && Time.unscaledTime - f.t0 <= 0.3f); return; }
        GameInput.K k;
        switch (f.owner)
        {
            case B.Q: k = GameInput.K.Q; break;
            case B.E: k = GameInput.K.E; break;
            case B.R: k = GameInput.K.R; break;
            case B.Ult: k = GameInput.K.F; break;
            default: return;
        }
        var drag = f.pos - f.origin;
        lastReleasedAimButton = f.owner;
        lastReleasedAimDrag = drag;
        lastReleasedAimAt = Time.unscaledTime;
        // Drags of 18 virtual units or less count as taps: lastAimT is pushed into the past so
        // AimPoint falls back to auto-aim rather than an old drag.
        if (drag.magnitude > 18f) { lastAimDrag = drag; lastAimT = Time.unscaledTime; }
        else lastAimT = -9f;
        held[(int)k] = true;
        // A skill released while Ex is armed casts its Ex form this frame and then spends the arm.
        if (ExArmed) { held[(int)GameInput.K.Shift] = true; exDisarmNext = true; }
    }

    void LateUpdate()
    {
        // Disarming waits until LateUpdate so the frame that casts still sees Ex held along with
        // the skill key.
        if (!exDisarmNext) return;
        exDisarmNext = false;
        ExArmed = false;
    }

    internal static bool DepthsPvpChargeGestureReady =>
        Rmb || Time.unscaledTime - depthsRmbReleasedAt < 0.12f;

    internal static Vector2 DepthsPvpDrag(int slot, bool chargedRelease = false)
    {
        switch (slot)
        {
            case 0:
                return DepthsAttackDrag;
            case 1:
                if (AimingWith == B.Rmb) return AimDrag;
                return chargedRelease && Time.unscaledTime - depthsRmbReleasedAt < 0.12f
                    ? depthsRmbReleaseDrag
                    : Vector2.zero;
            case 3:
            case 4:
                var releasedButton = slot == 3 ? B.Q : B.E;
                return lastReleasedAimButton == releasedButton &&
                       Time.unscaledTime - lastReleasedAimAt < 0.12f
                    ? lastReleasedAimDrag
                    : Vector2.zero;
            default:
                return Vector2.zero;
        }
    }

    // ---- auto-aim ----------------------------------------------------------
    // A point to fire ranged skills at: a live drag wins, then the locked
    // target, then the target the chosen targeting style picks if nothing is
    // locked, then where you're moving, then where you're facing.
    public static Vector3 AimPoint(Player p)
    {
        var cam = PixelCamera.I;
        // A live drag longer than 18 units wins; otherwise the last drag counts for 0.12 s after
        // release, long enough for the cast that the release triggered to read it.
        var drag = (AimingWith != B.None && AimDrag.magnitude > 18f) ? AimDrag
                 : Time.unscaledTime - lastAimT < 0.12f ? lastAimDrag : Vector2.zero;
        if (drag != Vector2.zero && cam)
        {
            // Screen y grows downward in virtual coordinates, so dragging up (negative y) points
            // along the camera's forward.
            Vector3 rt = cam.Right * drag.x - cam.Forward * drag.y;
            rt = rt.normalized;
            // Drag length maps to cast distance: 0 units gives 3, 60 gives 7.5, and 120 or more
            // caps at 12 world units.
            float len = Mathf.Lerp(3f, 12f, Mathf.Clamp01(drag.magnitude / 120f));
            return p.Pos + rt * len;
        }
        var u = PickTarget(p);
        if (u) return u.Pos;
        Vector3 dir = Move.sqrMagnitude > 0.01f && cam
            ? (cam.Right * Move.x + cam.Forward * Move.y).normalized : p.aimDir;
        return p.Pos + dir * 6f;
    }

    // How the idle tap-to-cast aim picks which target to fire at. Smart
    // targeting is the default.
    // The enum keeps its five values; its ids stay so saved prefs still load.
    public static readonly string[] TargetModeNames =
        { "Smart", "Nearest", "Weakest", "Elite first", "Facing" };
    public static readonly string[] TargetModeInfo =
        { "Whoever is next to you first, then where you move, finishing off the weak",
          "The closest enemy you can hit", "The enemy with the least life left, in range",
          "Bosses, rares and elites before the rest", "The enemy in the direction you move or face" };
    /// <summary>
    /// Ids are saved to prefs, so the order of these values must not change; menus use
    /// TargetModeOrder instead.
    /// </summary>
    public enum TargetMode { Nearest, Weakest, Rarest, Smart, Facing }
    public static readonly TargetMode[] TargetModeOrder =
        { TargetMode.Smart, TargetMode.Nearest, TargetMode.Weakest, TargetMode.Rarest, TargetMode.Facing };

    static int mode = -1;
    public static int TargetModeIndex => System.Array.IndexOf(TargetModeOrder, Mode);

    public static TargetMode Mode
    {
        get
        {
            if (mode < 0)
            {
                // Smart is the first-run default; a saved choice still wins.
                mode = (int)TargetMode.Smart;
                // Saved values are clamped to the enum's five ids, so a bad pref cannot give an
                // out-of-range mode.
                try { mode = Mathf.Clamp(PlayerPrefs.GetInt("ps_aimmode", (int)TargetMode.Smart), 0, 4); }
                catch { }
            }
            return (TargetMode)mode;
        }
        set
        {
            mode = (int)value;
            // Changing the mode drops the lock, so the new mode picks a target right away.
            locked = null;
            try { PlayerPrefs.SetInt("ps_aimmode", mode); PlayerPrefs.Save(); } catch { }
        }
    }

    const float TargetRange = 13f;
    static Unit locked;
    static float lockBlockedT;

    // The current target, or null once it has died.
    public static Unit Target => locked && !locked.dead ? locked : null;

    // A clear shot to the ground under a target, so a mage doesn't fire
    // through a wall just because the auto-aim picked the far enemy.
    public static bool ClearShot(Vector3 from, Unit u) => ClearShot(from, u.Pos, u.radius);

    internal static bool ClearShot(Vector3 from, Vector3 target, float radius)
    {
        var d = target - from;
        d.y = 0;
        float full = d.magnitude;
        // The wall test stops short of the target by 80% of its radius (at least 0.3), so the
        // target's own body or the wall it stands against does not block the shot.
        float len = full - Mathf.Max(0.3f, radius * 0.8f);
        // Targets closer than 0.9 units always count as clear.
        if (len <= 0.9f) return true;
        var dir = d / full;
        for (float t = 0.9f; t < len; t += 0.5f)
            // Cylinder tests keep thin walls from slipping between ray samples.
            if (World.Blocked(from + dir * t, 0.12f)) return false;
        return true;
    }

    static Vector3 Heading(Player p)
    {
        var cam = PixelCamera.I;
        if (Move.sqrMagnitude > 0.04f && cam)
        {
            var rt = cam.Right * Move.x + cam.Forward * Move.y;
            rt.y = 0;
            if (rt.sqrMagnitude > 0.001f) return rt.normalized;
        }
        var f = p.aimDir; f.y = 0;
        return f.sqrMagnitude > 0.001f ? f.normalized : Vector3.forward;
    }

    static float Score(Player p, Unit u, float d, Vector3 heading)
    {
        var to = u.Pos - p.Pos; to.y = 0;
        float facing = d > 0.01f ? Vector3.Dot(heading, to / d) : 1f;   // 1 = dead ahead
        // A unit with no max life counts as full, which avoids dividing by zero.
        float hpPct = u.maxHp > 0 ? u.hp / u.maxHp : 1f;
        int rank = u.isBoss ? 3 : u.rare ? 2 : u.elite ? 1 : 0;
        switch (Mode)
        {
            case TargetMode.Weakest: return hpPct * 10f + d * 0.05f;
            // Rank beats distance: a boss 12 units away (-288) still wins over a normal enemy 1
            // unit away (1).
            case TargetMode.Rarest: return -rank * 100f + d;
            case TargetMode.Facing: return d * 0.35f + (1 - facing) * 8f;
            case TargetMode.Nearest: return d;
            // Smart: who's about to hit you first wins, biased to where you're
            // heading, and finishing off the weak once you can reach them.
            default: return d - (d < 3.2f ? 6f : 0f) + (1 - facing) * 2.2f
                              - (hpPct < 0.25f ? 1.5f : 0f) - rank * 1.2f;
        }
    }

    static Unit PickTarget(Player p)
    {
        var heading = Heading(p);
        Unit best = null;
        float bestS = float.MaxValue, bestD = 0;
        var pp = p.Pos;
        foreach (var u in Unit.All)
        {
            if (!u || u.dead || u.isProp || !Combat.Hostile(Team.Player, u)) continue;
            float sq = (u.Pos - pp).sqrMagnitude;
            // Squared distance avoids a square root for enemies outside the 13-unit range.
            if (sq > TargetRange * TargetRange) continue;
            float d = Mathf.Sqrt(sq);
            float s = Score(p, u, d, heading);
            // The score is checked first because ClearShot samples the world every 0.5 units and
            // costs more.
            if (s >= bestS || !ClearShot(pp, u)) continue;
            bestS = s; best = u; bestD = d;
        }

        // The lock isn't dropped just because another enemy steps closer.
        // It lets go when it is dead, out of touch, behind cover - or when a
        // clearly better target shows up, so the aim can still move with the
        // fight but no longer strobes every time somebody passes between you.
        if (locked && !locked.dead && Combat.Hostile(Team.Player, locked))
        {
            float ld = (locked.Pos - p.Pos).magnitude;
            // A wall between you and the locked enemy doesn't drop the lock
            // straight away, but one that stays behind cover gives it up and
            // lets the aim look up a new target.
            lockBlockedT = ClearShot(p.Pos, locked) ? 0f : lockBlockedT + Time.deltaTime;
            // The lock holds while it stays within 15 units and has been blocked for less than
            // 0.35 s in a row.
            if (ld < 15f && lockBlockedT < 0.35f)
            {
                if (best == null || best == locked) return locked;

                // A clearly better score, or an enemy inside point-blank range
                // while the lock is farther off, takes over.
                if (!(bestS < Score(p, locked, ld, heading) - 2.5f ||
                    (bestD < 3.2f && ld > 4.5f))) return locked;
            }
        }
        locked = best;
        lockBlockedT = 0f;
        return best;
    }

    public static Vector2 GuideDrag
    {
        get { return AimingWith == B.None || AimDrag.magnitude <= 18f ? Vector2.zero : AimDrag; }
    }

    public static void ShowInstall() { }
}

}
