/*
 * Lays out the touch side of the pixel-style HUD and draws its touch controls. SetScale maps a
 * virtual layout of height VH onto the safe frame through GUI.matrix and stores ui, VW, VH and
 * mouse, which Bleed, Block, Big and Small then read. UpdateTouchPanelState turns the open-panel
 * flags into TouchControls.PanelOpen and HideWorldButtons, and DrawTouch reads those flags to hide
 * the stick and aim preview. Positions from TouchControls live in a 720-high probe space: Block
 * scales GUI rects into that space and DrawTouch scales them back out. The same file also draws
 * the life bar, energy bar, dock and portrait, and queues one-time tips.
 */
using UnityEngine;
using System;
using UnityEngine.Networking;

namespace Jalsafen
{
    // All UI drawn via OnGUI in the retro pixel style.
    public partial class Hud : MonoBehaviour
    {
        void SetScale(float h)
        {
            // The frame is in screen pixels with a top-left origin, because f.y is used as the top
            // offset in the matrix below.
            Rect f = SafeFrame.Frame;
            // ui is screen pixels per virtual unit. For example, a 1440-high frame with h = 720
            // gives ui = 2, and a 2560-wide frame then gives VW = 1280.
            ui = f.height / h;
            VH = h;
            VW = f.width / ui;
            // Translating to the frame origin and scaling by ui lets every rect drawn after this,
            // in virtual units, land inside the safe frame.
            GUI.matrix = Matrix4x4.TRS(new Vector3(f.x, f.y, 0), Quaternion.identity, new Vector3(ui, ui, 1));
            // A forced screen-space position, when set, replaces the OnGUI
            // mouse position.
            mouse = forcedScreen.HasValue
                ? new Vector2((forcedScreen.Value.x - f.x) / ui, (Screen.height - forcedScreen.Value.y - f.y) / ui)
                : Event.current.mousePosition;
        }
        
        /// <summary>
        /// The safe-frame size in screen pixels. FrameH feeds the probe-space conversion in Block.
        /// </summary>
        static float FrameW { get { return SafeFrame.Frame.width; } }
        static float FrameH { get { return SafeFrame.Frame.height; } }

        // Stretch large panels pinned to a frame edge out to the physical
        // display edges.
        Rect Bleed(Rect r)
        {
            // A rect is widened only when the safe frame leaves a margin on some side of the
            // physical screen. A panel counts as large when either its width or its height reaches
            // half of the virtual view, so a full-width top strip also bleeds.
            Rect f = SafeFrame.Frame;
            if (f.width >= Screen.width && f.height >= Screen.height) return r;
            if (r.width < VW * 0.5f && r.height < VH * 0.5f) return r;   // small controls stay calm
            const float eps = 0.5f;
            // Setting xMin or yMin moves that edge and keeps the opposite edge in place. Margins
            // are in screen pixels, so they are divided by ui. For example, a 60 px left margin at
            // ui = 2 pulls a panel at x = 0 out by 30 units, to the screen edge.
            if (r.x <= eps) r.xMin -= f.x / ui;
            // The right and bottom margins are the space between the frame's far edge and the
            // screen size. Only edges within 0.5 units of the virtual border move.
            if (r.xMax >= VW - eps) r.xMax += (Screen.width - f.xMax) / ui;
            if (r.y <= eps) r.yMin -= f.y / ui;
            if (r.yMax >= VH - eps) r.yMax += (Screen.height - f.yMax) / ui;
            return r;
        }

        // World HUD scale: the authored 1080 layout, 720 while touch
        // controls are active.
        static float WorldH { get { return TouchControls.Active ? 720f : 1080f; } }

        // Large-panel pass: rescale to the given height while touch controls
        // are active.
        void Big(float h = 860f)
        {
            // Rescales only when the height actually differs, which avoids redundant matrix and
            // mouse updates. Without touch controls the current scale is left as it is.
            if (TouchControls.Active && VH != h) SetScale(h);
        }

        // Touch overlay pass: rescale to the world HUD height.
        void Small()
        {
            // The world pass uses 720 while touch controls are active. Like Big, it is a no-op
            // without touch controls.
            if (TouchControls.Active && VH != WorldH) SetScale(WorldH);
        }

        // Per-frame touch layout state: which panels are open and which
        // touch controls hide.
        void UpdateTouchPanelState(Player p)
        {
            // Without touch controls the TouchControls flags are not written at all, so they keep
            // their previous values.
            if (!TouchControls.Active) return;
            // True while any large panel, pause, text-entry popup or blocking overlay is up.
            bool panel = invOpen || talentsOpen || featsOpen || elementalsOpen || discordOpen || lbOpen || mapOpen || helpOpen
                         || Game.Paused || notesOpen || EmailLinkInputActive08 || devOpen || settingsOpen || vipOpen
                         || mobilePlayersOpen || VipNewsInputBlocking || StreamEntryInputBlocking || ActivitiesInputBlocking || BattlePassInputBlocking || SocialMenuVisible;
            BigPanelOpen = panel;
            // PanelOpen is wider than BigPanelOpen. An NPC modal or the mobile chat sheet also
            // counts, and DrawTouch uses this flag to hide the stick and aim preview.
            TouchControls.PanelOpen = panel || NpcModalVisible || mobileChatSheet;
            // && binds tighter than ||, so "NpcModalVisible && !panel" is a single term: an NPC
            // modal hides the close button only when no large panel is also open. The remaining
            // terms hide it outright.
            TouchControls.HidePanelClose = TouchLayout26.Editing || RelicPanelInputBlocking28
                || NpcModalVisible && !panel
                || (talentsOpen || helpOpen || vipOpen || mobilePlayersOpen || VipNewsInputBlocking || ItemTooltip01Visible
                    || StreamEntryInputBlocking || ActivitiesInputBlocking || BattlePassInputBlocking || SocialMenuVisible
                    || UxSettingsOwnsClose || UxPageOwnsTouchClose)
                || EmailPopupOwnsClose62;
            // World buttons also hide on death, during travel and while a boon is being chosen,
            // independently of PanelOpen.
            TouchControls.HideWorldButtons = TouchLayout26.Editing || RelicPanelInputBlocking28
                || p.dead || Game.Traveling || Boons.Choosing || VipNewsInputBlocking
                || StreamEntryInputBlocking || ActivitiesInputBlocking || BattlePassInputBlocking || SocialMenuVisible;
        }

        // Register a clickable rect. GUI-space rects are converted to the
        // 720-high probe space the touch layer uses.
        void Block(Rect r)
        {
            if (!TouchControls.Active) return;
            // Because ui = FrameH / VH, k reduces to 720 / VH. At VH = 860, a 100-unit-wide rect
            // becomes about 83.7 probe pixels, and at VH = 720 rects pass through unchanged. The
            // rects are relative to the safe-frame origin, not the screen.
            float k = ui / (FrameH / 720f);        // GUI unit -> probe pixel
            // Appends to the shared list the touch layer reads. Nothing is added without touch
            // controls.
            TouchControls.UiRects.Add(new Rect(r.x * k, r.y * k, r.width * k, r.height * k));
        }

        // `mobileEnter` is set when the keyboard's Enter was consumed this
        // frame — callers submit instead of reading Event.Enter.
        static bool TakeMobileEnter()
        {
            // Reading the flag clears it, so only the first caller in a frame sees the Enter. Any
            // later caller gets false.
            if (!mobileEnter) return false;
            mobileEnter = false;
            return true;
        }
        static string KindLabel(MobileText.Kind k)
        {
            // Gives the keyboard prompt for a field kind. Any kind not listed falls through to
            // "Hero name".
            switch (k)
            {
                case MobileText.Kind.Email: return "Hero name or email";
                case MobileText.Kind.Password: return "Password";
                case MobileText.Kind.Code: return "6-digit code";
                case MobileText.Kind.Chat: return "Say something";
                default: return "Hero name";
            }
        }

        // In-game text field: the Gate03 glass input when that style is on,
        // the plain IMGUI field without touch controls, and a tap-to-type
        // field fed by the on-screen keyboard on touch.
        string TF(Rect r, string val, int max, MobileText.Kind kind, string id, bool masked = false, string label = null)
        {
            // The Gate03 style takes priority over both the desktop and the touch paths.
            if (gate03Style) return Gate03Field(r, val, max, kind, id, masked, label);
            // Null is normalised to "" so that Length and Substring below work.
            val = val ?? "";
            if (!TouchControls.Active)
                return masked ? GUI.PasswordField(r, val, '*', max, FieldStyle())
                              : GUI.TextField(r, val, max, FieldStyle());
            bool enter;
            // Poll writes the on-screen keyboard's text for this id into val and reports whether
            // this field is the one being typed. Its Enter is forwarded to the static flag that
            // TakeMobileEnter reads.
            bool active = MobileText.Poll(id, ref val, out enter);
            if (enter) mobileEnter = true;
            // Trims keyboard input to the field's limit. The desktop IMGUI path enforces max on
            // its own.
            if (val.Length > max) val = val.Substring(0, max);
            Rect(r, new Color(0.10f, 0.10f, 0.15f, 1f));
            Frame(r, active ? GCyan : new Color(1f, 1f, 1f, 0.2f), active ? 2 : 1);
            // A masked field shows one asterisk per character, so the length stays visible while
            // the text does not.
            string shown = masked ? new string('*', val.Length) : val;
            if (shown.Length > 0)
                Text(new Rect(r.x + 10, r.y, r.width - 20, r.height), Loc.Raw(shown), 18, Art.Hex("f0e8d8"), TextAnchor.MiddleLeft, false);
            else
                Text(new Rect(r.x + 10, r.y, r.width - 20, r.height), active ? "typing..." : "tap to type", 15,
                    new Color(1, 1, 1, 0.3f), TextAnchor.MiddleLeft, false);
            // A left click inside the field opens the keyboard. Clearing clicked stops the same
            // click from also triggering another control this frame.
            if (clicked && clickButton == 0 && r.Contains(mouse))
            {
                clicked = false;
                // The keyboard is seeded with the current value and limit. An explicit label
                // overrides the default for the field's kind.
                MobileText.Open(id, label ?? KindLabel(kind), val, kind, max);
            }
            return val;
        }

        // ----- TOUCH CONTROLS ----------------------------------------------
        // Procedural ring/disc textures (cached) for the touch overlay.
        //
        // Every control names itself: abilities draw their icon, the rest
        // get pixel text labels (EX, MENU, BAG, CHAT, EMO, APP, X) or their
        // charge counts.
        static Texture2D CircleTex(bool ring)
        {
            // Builds a 48×48 texture. Point filtering keeps the edges hard when it is scaled up,
            // and clamp wrapping stops edge pixels from bleeding.
            var t = new Texture2D(48, 48, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            // 23.5 lies midway between pixels 23 and 24, so the shape is symmetric on the 48-pixel
            // grid.
            float c = 23.5f;
            for (int y = 0; y < 48; y++) for (int x = 0; x < 48; x++)
            {
                float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                // The disc covers distances up to 23.7. The ring keeps only the band from 20.9 to
                // 23.7, about three pixels wide at native size.
                bool on = ring ? (d <= c + 0.2f && d >= c - 2.6f) : (d <= c + 0.2f);
                t.SetPixel(x, y, on ? Color.white : Color.clear);
            }
            t.Apply();
            return t;
        }

        /// <summary>
        /// Draws the cached disc texture as a 2r square centred on c and tinted by col. GUI.color
        /// is restored afterwards so later draws are not tinted. discTex must already exist, which
        /// DrawStick and DrawTouch ensure lazily.
        /// </summary>
        void Disc(Vector2 c, float r, Color col)
        {
            Color s = GUI.color;
            GUI.color = col;
            GUI.DrawTexture(new Rect(c.x - r, c.y - r, r * 2f, r * 2f), discTex);
            GUI.color = s;
        }

        /// <summary>
        /// Same as Disc, using the ring texture.
        /// </summary>
        void Ring(Vector2 c, float r, Color col)
        {
            Color s = GUI.color;
            GUI.color = col;
            GUI.DrawTexture(new Rect(c.x - r, c.y - r, r * 2f, r * 2f), ringTex);
            GUI.color = s;
        }

        // ---- radial stick --------------------------------------------------
        // Class-accent arc that follows the drag, four pixel direction
        // arrowheads, and a glossy cap that rides the finger within the ring.
        // Pressed states brighten the whole device.
        void DrawStick(Vector2 o, Vector2 kn, float R, bool held, Color acc)
        {
            // Creates both textures on first use, since Disc and Ring draw with them.
            if (discTex == null) { discTex = CircleTex(false); ringTex = CircleTex(true); }
            Vector2 d = kn - o;
            // mag is the drag strength from 0 to 1. Max(1, R) avoids dividing by zero when the
            // radius is tiny.
            float mag = Mathf.Clamp01(d.magnitude / Mathf.Max(1f, R));
            // Clamps the knob to the travel radius. With R = 100 and a drag of (150, 0), d becomes
            // (100, 0) and the cap sits on the rim.
            if (d.magnitude > R)
            {
                d = d.normalized * R;
                kn = o + d;
            }
            // Idle devices are drawn at 74% strength. The face extends 8 units past the knob's
            // travel radius.
            float live = held ? 1f : 0.74f;
            float faceR = R + 8f;

            // Well: soft shadow, dark glass face, outer ring + inner ring.
            Disc(o, faceR + 3f, new Color(0f, 0f, 0f, 0.16f * live));
            Disc(o, faceR, new Color(0.03f, 0.03f, 0.07f, 0.42f * live));
            Ring(o, faceR, new Color(1f, 1f, 1f, 0.32f * live));
            Ring(o, R * 0.56f, new Color(1f, 1f, 1f, 0.08f * live));

            // Heading arc: accent dots along the rim, brightest at the
            // drag direction and fading with the drag strength.
            if (held && mag > 0.15f)
            {
                float baseA = Mathf.Atan2(d.y, d.x);
                // Draws 15 dots spanning ±0.55 rad around the drag angle. With R = 100 the centre
                // dot has radius 7 and the end dots 3.5. Alpha falls to zero at both ends and
                // scales with mag.
                for (int i = -7; i <= 7; i++)
                {
                    float a = i / 7f;                 // -1..1 along the head
                    float ang = baseA + a * 0.55f;
                    Vector2 dot = o + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * faceR;
                    float sz = Mathf.Max(1.5f, R * (0.07f - Mathf.Abs(a) * 0.035f));
                    Disc(dot, sz, new Color(acc.r, acc.g, acc.b, (1f - Mathf.Abs(a)) * 0.85f * mag));
                }
            }

            // Four pixel arrowheads; the one facing the drag lights up.
            float px = Mathf.Max(2f, Mathf.Round(R / 21f));
            // With no drag, hd is zero, every dot product below is 0 and no arrow lights.
            Vector2 hd = d.sqrMagnitude > 0.01f ? d.normalized : Vector2.zero;
            // GUI y grows downward, so -Vector2.up is the top arrow.
            foreach (var a in new[] { -Vector2.up, Vector2.right, Vector2.up, Vector2.left })
            {
                Vector2 n = a;
                Vector2 t = new Vector2(-n.y, n.x);
                Vector2 tip = o + n * (R - px * 1.5f);
                // An arrow lights when the drag lies within about 45.6° of it (dot > 0.7). An
                // exact diagonal gives 0.707, so both neighbouring arrows light.
                Color cz = held && mag > 0.3f && Vector2.Dot(n, hd) > 0.7f
                    ? new Color(acc.r, acc.g, acc.b, 0.95f) : new Color(1f, 1f, 1f, 0.3f * live);
                // Row 0 draws a single pixel at the tip, because the s > 0 pass is skipped. Rows 1
                // and 2 each add two pixels, stepped back and out by row*px, which gives a
                // five-pixel chevron pointing outward.
                for (int row = 0; row < 3; row++)
                    for (int s = -1; s <= 1; s += 2)
                    {
                        if (row == 0 && s > 0) continue;
                        Vector2 p = tip - n * (row * px) + t * (row == 0 ? 0f : s * row * px);
                        Rect(new Rect(Mathf.Round(p.x - px / 2f), Mathf.Round(p.y - px / 2f), px, px), cz);
                    }
            }

            // Cap: shadow, clear jelly body, rim, inner accent lens, spec glint.
            float cap = R * 0.48f;
            Disc(kn + new Vector2(0f, 3f), cap, new Color(0f, 0f, 0f, 0.25f * live));
            Disc(kn, cap, new Color(0.86f, 0.83f, 0.98f, held ? 0.58f : 0.32f));
            Ring(kn, cap, new Color(1f, 1f, 1f, 0.9f * live));
            if (held) Ring(kn, cap * 0.64f, new Color(acc.r, acc.g, acc.b, 0.7f));
            Disc(kn + new Vector2(-cap * 0.32f, -cap * NpcPromptDotStep), cap * 0.26f, new Color(1f, 1f, 1f, 0.35f * live));
        }

        // The touch world overlay: stick (fixed or floating) + hold-aim
        // preview + the control buttons, fed from the TouchControls state.
        // No-op unless touch controls are active.
        void DrawTouch(Player p)
        {
            if (!TouchControls.Active) return;
            if (discTex == null) { discTex = CircleTex(false); ringTex = CircleTex(true); }
            // The chat request is consumed every frame, but the sheet toggles only while the chat
            // part is shown. Opening or closing it resets the scroll.
            if (TouchControls.chatRequested)
            {
                TouchControls.chatRequested = false;
                if (Show12(HudPart12.Chat))
                {
                    mobileChatSheet = !mobileChatSheet;
                    chatScroll = 0;
                }
            }
            bool chatEnter;
            // The "chat" keyboard is polled only while chat is shown. Text is cleaned to 120
            // characters on every poll.
            if (Show12(HudPart12.Chat) && MobileText.Poll("chat", ref mobileChat, out chatEnter))
            {
                mobileChat = ChatText09.Clean(mobileChat, 120);
                if (chatEnter)
                {
                    // Enter sends the trimmed line only when it is non-empty. The buffer is
                    // cleared either way, so whitespace-only input is discarded.
                    string line = mobileChat.Trim();
                    if (line.Length > 0) Net.Say(line);
                    mobileChat = "";
                }
            }
            // The app request is a one-shot flag: it is cleared before the install prompt is
            // shown.
            if (TouchControls.appRequested)
            {
                TouchControls.appRequested = false;
                TouchControls.ShowInstall();
            }

            // This is the inverse of Block's scale. At VH = 1080, k = 1.5, so a probe point at
            // (100, 600) draws at (150, 900).
            float k = VH / 720f;                    // probe px -> current GUI points
            // Unscaled time keeps the pulses animating when the time scale changes.
            float unT = Time.unscaledTime;

            // ---- the world STICK -------------------------------------------
            if (!TouchControls.PanelOpen && !TouchControls.HideWorldButtons)
            {
                // The stick is drawn in one of three ways: at its live origin and knob while
                // touched, idle at home for the fixed style, or as a pulsing invitation for the
                // floating style.
                bool fixedStick = TouchControls.Style == TouchControls.StickStyle.Fixed;
                Color acc = classAccent[(int)p.cls];
                if (TouchControls.StickOn)
                {
                    DrawStick(TouchControls.StickOrigin * k, TouchControls.StickKnob * k,
                        TouchControls.StickR * k, true, acc);
                }
                else if (fixedStick)
                {
                    DrawStick(TouchControls.StickHome * k, TouchControls.StickHome * k,
                        TouchControls.StickR * k, false, acc);
                }
                else
                {
                    // Floating idle: faint pulsing invitation + MOVE cue.
                    Vector2 c = TouchControls.StickHome * k;
                    // The idle alpha oscillates between 0.09 and 0.19, with a period of about 3.1
                    // s.
                    float pulse = 0.14f + 0.05f * Mathf.Sin(unT * 2f);
                    Ring(c, TouchControls.StickR * k, new Color(1, 1, 1, pulse));
                    Disc(c, 24f * k, new Color(1f, 1f, 1f, pulse * 0.8f));
                    PixelFont.Draw(c.x, c.y + TouchControls.StickR * k + 8, "MOVE", 1.5f,
                        new Color(1, 1, 1, pulse + NpcPromptOutTime), true, true, true);
                }

                // Hold-aim preview: a kit-colored dotted trail to the aim point.
                if (TouchControls.GuideDrag != Vector2.zero && !p.dead)
                {
                    // World positions are lifted slightly and projected to GUI space.
                    Vector2 from = ToGUI(p.Pos + Vector3.up * 0.3f);
                    Vector2 to = ToGUI(p.aimPoint + Vector3.up * 0.1f);
                    Color tc = p.kit.TrailColor;
                    Vector2 dd = to - from;
                    float len = dd.magnitude;
                    // Lengths of 1 unit or less are skipped, which avoids dividing by a near-zero
                    // length.
                    if (len > 1f)
                    {
                        Vector2 du = dd / len;
                        // Dots start 22 units out from the player and repeat every 14 units,
                        // fading toward 0.35 alpha at the target. A length of 100 gives six dots,
                        // at 22, 36, 50, 64, 78 and 92.
                        for (float dist = 22f; dist < len; dist += 14f)
                            Rect(new Rect(Mathf.Round(from.x + du.x * dist) - 3, Mathf.Round(from.y + du.y * dist) - 3, 6, 6),
                                new Color(tc.r, tc.g, tc.b, 0.85f - 0.5f * dist / len));
                        Ring(to, 16f, new Color(tc.r, tc.g, tc.b, 0.95f));
                    }
                }
            }

            foreach (var cb in TouchControls.Buttons)
            {
                if (!TouchControls.Visible(cb)) continue;
                // When the alternate HUD is on and its button renderer reports the button as
                // drawn, the default drawing below is skipped.
                if (UxHudOn && UxGhTouchButton(p, cb, k, unT)) continue;
                Vector2 at = cb.c * k;
                float rr = cb.r * k;
                bool held = TouchControls.Pressed(cb.b);
                // A pressed button shrinks by 8%.
                if (held) rr *= 0.92f;              // press squish

                // Slot 7 comes from the dock. Other slots index the ability array when in range. A
                // negative or out-of-range slot gives null, and the button takes the text-label
                // path instead.
                Ability a = cb.slot == 7 ? DockAbility(p, 7)
                    : (cb.slot >= 0 && cb.slot < p.abilities.Length ? p.abilities[cb.slot] : null);
                Color ringCol = new Color(1, 1, 1, 0.45f);

                // Glossy pocket first so every control sits in dark glass.
                Disc(at, rr, new Color(0.03f, 0.025f, 0.06f, held ? 0.82f : 0.58f));

                if (a != null)
                {
                    // Cooldowns whose total is 0.2 s or less are not shown. The dash slot never
                    // shows a cooldown while an extra dash charge is available.
                    bool onCd = a.cdLeft > 0f && a.cdTotal > 0.2f && !(cb.slot == 2 && p.dashExtra > 0);
                    bool noEnergy = a.energyCost > p.energy;
                    bool exGo = TouchControls.ExArmed && a.exCost > 0 && a.exCost < TouchJoystick26 && p.energy >= a.exCost;
                    bool exCast = cb.slot == 6 && a.exCost > 0 && p.energy >= a.exCost && !onCd;
                    // Ring colour priority is cooldown first, then missing energy, then an armed
                    // EX cast, and otherwise the ability's own colour.
                    ringCol = onCd ? new Color(0.36f, NpcPromptDotStep, 0.44f, 0.95f)
                        : noEnergy ? Art.Hex("8a3a3a")
                        : exGo ? GGold : a.color;
                    // The ability's icon, dimmed while unavailable.
                    float size = Mathf.Round(rr * 1.12f);
                    Color keep = GUI.color;
                    GUI.color = (onCd || noEnergy) ? new Color(0.45f, 0.45f, 0.5f, 0.9f) : Color.white;
                    GUI.DrawTexture(new Rect(Mathf.Round(at.x - size / 2f), Mathf.Round(at.y - size / 2f), size, size),
                        Icon(a));
                    GUI.color = keep;
                    // Under one second the countdown shows one decimal (0.4 shows "0.4").
                    // Otherwise it shows a rounded whole number, so 2.6 shows "3". Larger buttons
                    // (over 50 units) get a larger font.
                    if (onCd) PixelFont.Draw(at.x, at.y - (rr > 50f ? 14 : 10),
                        a.cdLeft.ToString(a.cdLeft < 1f ? "0.0" : "0"), rr > 50f ? 3.6f : 2.6f,
                        Color.white, true, true, true);
                    if (exCast || exGo)
                    {
                        // exP swings between 0 and 1 about once a second, pulsing the ring outward
                        // from rr+3 to rr+8.
                        float exP = (Mathf.Sin(unT * 6f) + 1f) * 0.5f;
                        Ring(at, rr + 3 + exP * 5, new Color(ringCol.r, ringCol.g, ringCol.b, 0.35f + 0.4f * exP));
                    }
                    // Dash extra-charge pip.
                    if (cb.slot == 2 && p.dashExtra > 0)
                        Disc(new Vector2(at.x + rr * 0.7f, at.y - rr * 0.7f), 7f, Art.Hex("8affd0"));
                }
                else
                {
                    string label = "";
                    Color lc = new Color(0.95f, 0.92f, 0.85f, 1f);
                    float ls = 1.8f;
                    switch (cb.b)
                    {
                        case TouchControls.B.Ex:
                            label = "EX";
                            ls = 2f;
                            if (TouchControls.ExArmed)
                            {
                                float exP = (Mathf.Sin(unT * 8f) + 1f) * 0.5f;
                                Disc(at, rr, new Color(1f, 0.83f, 0.29f, 0.55f + 0.3f * exP));
                                lc = Art.Hex("1a1206");
                                ringCol = GGold;
                            }
                            else { lc = GGold; ringCol = new Color(1f, 0.83f, 0.29f, 0.6f); }
                            break;
                        case TouchControls.B.Flask:
                        {
                            // Charge wedge: a pocket disc that fills by charges
                            // (0/3..3/3) under the charge count.
                            float frac = p.flaskCharges / 3f;
                            Color fc = Art.Hex("e83a5a");
                            if (frac > 0f) Disc(at, rr * (0.45f + 0.5f * frac),
                                new Color(fc.r, fc.g, fc.b, 0.75f));
                            label = p.flaskCharges.ToString();
                            ls = 2.4f;
                            ringCol = p.flaskCharges > 0 ? Art.Hex("ff8a9a") : new Color(0.5f, 0.4f, 0.45f, 0.8f);
                            // A warning ping is shown when the player is alive, has charges left,
                            // and is below 35% of max HP.
                            if (!p.dead && p.flaskCharges > 0 && p.hp < p.maxHp * 0.35f)
                            {
                                // ping cycles from 0 to 1 every 0.4 s, expanding the ring from
                                // rr+4 to rr+14 as it fades out.
                                float ping = Mathf.Repeat(unT * 2.5f, 1f);
                                Ring(at, rr + 4 + ping * 10, new Color(1f, 0.45f, 0.55f, 1f - ping));
                            }
                            break;
                        }
                        case TouchControls.B.Relic:
                            // While on cooldown the label is the remaining seconds rounded up, so
                            // 2.1 shows "3". When the relic is ready it shows "V".
                            label = p.relicCd > 0f ? Mathf.CeilToInt(p.relicCd).ToString() : "V";
                            ls = 2f;
                            lc = p.relicCd > 0f ? new Color(0.5f, 0.45f, 0.6f, 0.9f) : Art.Hex("ff6ad5");
                            break;
                        case TouchControls.B.Menu: label = "MENU"; break;
                        case TouchControls.B.Bag: label = "BAG"; break;
                        case TouchControls.B.Chat: label = "CHAT"; break;
                        case TouchControls.B.Emote: label = "EMO"; lc = Art.Hex("ffe08a"); break;
                        case TouchControls.B.App: label = "APP"; lc = GCyan; ringCol = new Color(0.43f, 0.95f, 1f, 0.7f); break;
                        case TouchControls.B.Close: label = "X"; ls = 2.4f; ringCol = Art.Hex("ff8a7a"); break;
                    }
                    // The label is raised by 3.5 scale units to centre it vertically. Any button
                    // kind not listed here draws an empty label.
                    PixelFont.Draw(at.x, at.y - 3.5f * ls, label, ls, lc, true, true, true);
                }
                // Every button ends with its outline in the colour chosen above. Pressed buttons
                // get a second, wider white ring.
                Ring(at, rr, ringCol);
                if (held) Ring(at, rr + 5f, new Color(1f, 1f, 1f, 0.55f));   // pressed highlight
            }
        }

        // Touch chat: the shared chat renderer in its touch mode, with the
        // log sheet shown while it is toggled open.
        void DrawChatMobile()
        {
            DrawChat09Runtime(true, mobileChatSheet);
        }

        void DrawLifeBar(Player p, Rect r)
        {
            // With the alternate HUD on, the whole bar is delegated to it.
            if (UxHudOn) { UxGhLifeBar(p, r); return; }
            float frac = Mathf.Clamp01(p.hp / p.maxHp);
            // The pale ghost bar trails damage. It snaps up when uninitialised or when health
            // rises, holds for 0.5 s, then slides down at 0.6 of the bar per second. A drop from
            // 80% to 50% holds for 0.5 s and then takes another 0.5 s to catch up.
            if (ghostHp < 0f || ghostHp < frac) { ghostHp = frac; ghostHold = 0.5f; }
            else { ghostHold -= GuiDt; if (ghostHold <= 0f) ghostHp = Mathf.MoveTowards(ghostHp, frac, GuiDt * 0.6f); }
            bool low = frac < 0.3f;
            // Below 30% health, the bar colour and its border pulse.
            float pulse = low ? (Mathf.Sin(Time.unscaledTime * 8f) + 1f) * 0.5f : 0f;
            Rect(r, new Color(0, 0, 0, 0.88f));
            Rect InsideRing = new Rect(r.x + 2, r.y + 2, r.width - 4, r.height - 4);
            Rect(InsideRing, Art.Hex("3a1418"));
            Rect(new Rect(InsideRing.x, InsideRing.y, InsideRing.width * ghostHp, InsideRing.height), Art.Hex("f0e0c0"));
            Color hot = Color.Lerp(Art.Hex("d23a3a"), Art.Hex("ff6a5a"), pulse);
            // The red fill width is rounded to an even number of units. A 196-wide bar at 0.51
            // gives 99.96, which rounds to 100.
            Rect(new Rect(InsideRing.x, InsideRing.y, Mathf.Round(InsideRing.width * frac / 2f) * 2f, InsideRing.height), hot);
            Rect(new Rect(InsideRing.x, InsideRing.y, InsideRing.width * frac, Mathf.Max(2, InsideRing.height * 0.3f)),
                new Color(1, 1, 1, 0.2f));
            // A tick is drawn every 100 HP, but only when there are 2 to 59 of them, and every
            // fifth tick is full height. For example, maxHp 750 gives ticks at 100 through 700. A
            // tick landing exactly on the right edge, as at maxHp 800, is skipped.
            int ticks = Mathf.FloorToInt(p.maxHp / 100f);
            if (ticks > 1 && ticks < 60)
                for (int i = 1; i <= ticks; i++)
                {
                    float x = InsideRing.x + InsideRing.width * (i * 100f / p.maxHp);
                    if (x < InsideRing.xMax)
                        Rect(new Rect(x, InsideRing.y, 1, InsideRing.height * (i % 5 == 0 ? 1f : 0.45f)), new Color(0, 0, 0, 0.45f));
                }
            // The shield strip's length is the shield as a fraction of max HP, clamped to 1.
            if (p.shield > 1f)
                Rect(new Rect(InsideRing.x, InsideRing.y, InsideRing.width * Mathf.Clamp01(p.shield / p.maxHp), 5), Art.Hex("ffd34a"));
            if (low) Frame(r, new Color(1f, 0.3f, 0.25f, 0.4f + pulse * 0.6f), 2);
            PixelFont.Draw(r.center.x, r.y + 6, Mathf.CeilToInt(p.hp) + " / " + Mathf.CeilToInt(p.maxHp)
                + (p.shield > 1f ? "  (+" + Mathf.CeilToInt(p.shield) + ")" : ""), 2f, Color.white, true, true, true);
        }

        void DrawEnergyBar(Player p, Rect r)
        {
            if (UxHudOn) { UxGhEnergyBar(p, r); return; }
            // Energy is read against a scale of 100, split across four segments. At 60 energy, e·4
            // = 2.4: the first two segments are full, the third is 40% filled and the fourth is
            // empty. Full segments turn bright gold and gain a highlight.
            float e = p.energy / 100f;
            int segs = 4;
            float gap = 2f;
            float segW = (r.width - gap * (segs - 1)) / segs;
            for (int i = 0; i < segs; i++)
            {
                Rect s = new Rect(r.x + i * (segW + gap), r.y, segW, r.height);
                float fill = Mathf.Clamp01(e * segs - i);
                Rect(s, new Color(0, 0, 0, 0.85f));
                Rect(new Rect(s.x + 2, s.y + 2, (s.width - 4) * fill, s.height - 4),
                    fill >= 1f ? Art.Hex("ffd34a") : Art.Hex("a07a20"));
                if (fill >= 1f) Rect(new Rect(s.x + 2, s.y + 2, s.width - 4, 2), new Color(1, 1, 1, 0.35f));
            }
            PixelFont.Draw(r.center.x, r.y, "ENERGY " + Mathf.FloorToInt(p.energy), 2f, Color.white, true, true, true);
        }

        // The kit dock: a kit-tinted panel with animated chevron spinners on
        // both edges.
        void DrawDock(Player p, Rect r)
        {
            if (UxHudOn) { UxGhDock(p, r); return; }
            Color kitCol = p.kit.TrailColor;
            Panel(r, 0.94f);
            // Kit glow strips + border.
            for (int i = 0; i < 4; i++)
                Rect(new Rect(r.x + 8, r.y + 6 + i * 3, r.width - 16, 3), new Color(kitCol.r, kitCol.g, kitCol.b, 0.08f - i * 0.018f));
            Rect(new Rect(r.x + 8, r.y + 6, r.width - 16, 2), new Color(kitCol.r, kitCol.g, kitCol.b, 0.9f));
            Frame(new Rect(r.x + 6, r.y + 6, r.width - UxSdSep, r.height - UxSdSep),
                new Color(kitCol.r * 0.35f, kitCol.g * 0.35f, kitCol.b * 0.35f, 0.9f), 1f);
            float t = Time.unscaledTime;
            // Chevron stacks sit 2 units outside each side of the panel.
            foreach (float ex in new[] { r.x - 2f, r.xMax + 2f })
                for (int i = -4; i <= 4; i++)
                {
                    // Bar half-widths run from 1 at the ends (i = ±4) to 13 in the middle. With
                    // rows 4 units apart, this stacks into a diamond, and the upper half is tinted
                    // lighter.
                    float w = (4 - Mathf.Abs(i)) * 3f + 1f;
                    Color lit = i < 0 ? Color.Lerp(kitCol, Color.white, 0.4f) : kitCol;
                    float y = r.y + UxHdAccount + i * 4;
                    // The white highlight row advances one step every quarter second.
                    if (i == Mathf.FloorToInt(Mathf.Repeat(t * 4f, UxSdSep)) - 4) lit = Color.white;
                    // On touch, each chevron's centre is clamped inside the view by UxDeskReadPx,
                    // so it is not drawn off-screen.
                    float bx = TouchControls.Active ? Mathf.Clamp(ex, UxDeskReadPx, VW - UxDeskReadPx) : ex;
                    Rect(new Rect(bx - w, y, w * 2f, 4), lit);
                }
        }

        void DrawPortrait(Player p, Vector2 c)
        {
            if (UxHudOn) { UxGhPortrait(p, c); return; }
            Color kitCol = p.kit.TrailColor;
            float R = 50f;
            // The blocked rect runs from 3 above the diamond to c.y + R + 14, which is exactly the
            // bottom of the level badge drawn below.
            if (TouchControls.Active) // the portrait stack swallows touches
                Block(new Rect(c.x - R - 3, c.y - R - 3, R * 2 + 6, R * 2 + 17));
            float xpFrac = Mathf.Clamp01((float)p.xp / p.XpToNext);
            // XP diamond: rows fill bottom-up with the level progress.
            float step = R / 10f;
            // Twenty-one rows form the XP diamond, narrowing toward the tips. A row fills when (10
            // - row)/20 ≤ xpFrac. At 0.5 the middle row and everything below it are filled, and
            // the top row needs a full 1.0.
            for (int row = -10; row <= 10; row++)
            {
                float half = (10 - Mathf.Abs(row)) * step;
                float y = c.y + row * step;
                Color col = (10 - row) / 20f <= xpFrac ? new Color(0.45f, 0.3f, 0.85f, 1f) : new Color(0.08f, 0.06f, 0.14f, 1f);
                // Each row first gets a black backing 3 units larger on every side, which outlines
                // the diamond.
                Rect(new Rect(c.x - half - 3, y - 3, half * 2 + 6, step + 1), new Color(0, 0, 0, 0.9f));
                Rect(new Rect(c.x - half, y, half * 2, step), col);
            }
            Rect portraitInset = new Rect(c.x - 42, c.y - 42, UxCdFeatureTilesH, 78);
            Rect portraitFrame = new Rect(portraitInset.x - 3, portraitInset.y - 3, portraitInset.width + 6, portraitInset.height + 6);
            Rect(portraitFrame, new Color(0.03f, 0.02f, 0.05f, 1f));
            // The hero's cosmetic skin portrait; the class portrait (or the
            // first ability's icon) is the fallback.
            Texture skin = heroPortrait.Request(p, new Rect(portraitInset.x * ui, portraitInset.y * ui,
                portraitInset.width * ui, portraitInset.height * ui));
            if (skin != null)
                GUI.DrawTexture(portraitInset, skin, ScaleMode.ScaleAndCrop, true);
            else
            {
                Texture ico = Icons.Portrait(p.cls);
                // If there is no class portrait, the first ability's icon is used instead.
                if (ico == null) ico = Icon(p.abilities[0]);
                GUI.DrawTexture(portraitInset, ico, ScaleMode.ScaleAndCrop, true);
            }
            Rect portraitOutline = new Rect(portraitInset.x - 3, portraitInset.y - 3, portraitInset.width + 6, portraitInset.height + 6);
            SeasonProfileCosmetics.Decor profileStyle = SeasonWardrobe.Profile(p);
            // A seasonal profile frame replaces the plain kit-coloured outline when one is set.
            if (profileStyle.frame == null) Frame(portraitOutline, kitCol, 2);
            else SeasonProfileCosmetics.DrawFrame(portraitOutline, profileStyle.frame);
            SeasonProfileCosmetics.DrawProfileMarks(portraitInset, profileStyle);
            string lvl = "LV " + p.level;
            float lw = PixelFont.Width(lvl, 2.2f) + 14;
            Rect lvlRing = new Rect(c.x - lw / 2, c.y + R - 8, lw, 22);
            Rect(lvlRing, new Color(0.06f, 0.04f, 0.1f, 1f));
            Frame(lvlRing, Art.Hex("ffd34a"), 2);
            PixelFont.Draw(c.x, lvlRing.y + 4, lvl, 2.2f, Art.Hex("ffe08a"), true, true, true);
            // The display name falls back to the kit title and is upper-cased for the pixel font.
            string name = (p.displayName ?? p.kit.Title).ToUpperInvariant();
            PixelFont.Draw(c.x, c.y - R - 20, name, 1.8f, Color.Lerp(kitCol, Color.white, 0.4f), true, true, true);
            // Hovering over the portrait square shows a tooltip. The profile-title line is added
            // only when the title resolves to non-null.
            if (new Rect(c.x - R, c.y - R, R * 2, R * 2).Contains(mouse))
            {
                string profileTitle = SeasonProfileCosmetics.Title(profileStyle.title);
                Tooltip(new Vector2(c.x - R, c.y - R - 8),
                    (p.displayName ?? p.kit.Title) + "  ·  " + p.kit.Title
                    + (profileTitle == null ? "" : "\n" + profileTitle)
                    + "\nLevel " + p.level + "  ·  XP " + p.xp + " / " + p.XpToNext
                    + " (" + Mathf.FloorToInt(xpFrac * 100) + "%)", kitCol, true);
            }
        }

        // Inline one-shot hint: shown the FIRST time a feature comes up, then
        // remembered forever (local PlayerPrefs — a tutorial, not a save).
        public static void Tip(string id, string title, string text, string hex = "ffe08a")
        {
            if (Game.Trial || ArtAssets.ValidationMode || Ghosts.Active) return; // first-run hints are a hero tutorial — never on trial/ghost
            // The in-memory set skips the PlayerPrefs lookup for ids already handled this session.
            // Trial, validation and ghost runs return before the id is recorded.
            if (tipSeen.Contains(id)) return;
            tipSeen.Add(id);
            bool already = false;
            // If PlayerPrefs throws, already stays false and the tip is still shown.
            try
            {
                already = PlayerPrefs.GetInt("ps_tip_" + id, 0) == 1;
                // The seen mark is written and saved immediately, before the tip is even
                // displayed.
                if (!already) { PlayerPrefs.SetInt("ps_tip_" + id, 1); PlayerPrefs.Save(); }
            }
            catch { }
            if (already) return;
            // Queued as a three-string array holding the title, the text and the colour hex, in
            // that order.
            tipQueue.Enqueue(new string[] { title, text, hex });
        }
    }
}
