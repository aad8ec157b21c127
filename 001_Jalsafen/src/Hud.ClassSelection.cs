/*
 * Draws the class-selection screen with Unity's immediate-mode GUI. The older helpers paint a
 * pennant-shaped class banner, a hanging lantern and three button styles. Each button reports a
 * left click once by clearing the shared clicked flag. DrawClassSelection03 draws the newer page:
 * it saves the GUI matrix, tint, skin, scale, virtual size and mouse, scales the GUI over the safe
 * frame, lays out rects into fields, and draws scenery, rows, hero, name plate and details before
 * restoring everything in a finally block. Layout methods write the rect fields that the draw
 * methods read in the same call, so layout must run first; the name plate then shortens
 * class03Hero from the unshrunk class03HeroFull.
 */
using System;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Jalsafen {
public partial class Hud : MonoBehaviour {
    /// <summary>
    /// Paints banner i back to front: hooks, glow, shadow, trim, cloth, emblem, hero, seal, title
    /// card, check gem and hover veil. sel, over and locked choose trim, tint, seal and veil; t is
    /// a time in seconds that drives the pulse, the seal shake and the check settle.
    /// </summary>
    void ClassBanner(Rect r, int i, bool sel, bool over, bool locked, float t) {
        Color body = MhC(ClassCloth[i]); Color lit = MhC(ClassClothLit[i]);
        Color ink = MhC(ClassMark[i]);
        Color trim = sel ? MhC("ffd77a") : MhC("c9a15a"); Color holder = MhC("6e5228");
        // Index 4 gets its own trim and holder colours here and an extra effect pass at the end.
        bool isRea = (i == 4);
        if (isRea) { trim = sel ? MhC("a8fff0") : MhC("5ec9b4"); holder = MhC("1d4a44"); }
        const float tip = 64f;
        // For example, r.height 600 gives hh 536; the wash stripes, side rails and title card are
        // measured from hh so none of them reach into the tip.
        float hh = r.height - tip;           // straight part; only the tip is pointed
        // Three hooks above the banner, each with an eye in the trim colour.
        for (int h = 0; h < 3; h++) {
            // Hooks sit at 20%, 50% and 80% of the width; the -9 centres each 18px post on that
            // point.
            float hx = r.x + r.width * (0.20f + h * 0.30f) - 9f;
            Rect(new Rect(hx, r.y - 22, 18, 26), holder);
            Rect(new Rect(hx + 3, r.y - 22, 12, 4), trim);   // the eye
        }
        // Selected: a soft pulsing glow in the cloth's lit colour.
        if (sel) for (int g = 4; g >= 1; g--)
            ClassBannerShape(new Rect(r.x - g*5, r.y - g*4, r.width + g*10, r.height + g*8),
                tip + g*3, new Color(lit.r,lit.g,lit.b, 0.06f + 0.02f*Mathf.Sin(t*3f)));
        // The drop shadow is offset 6 right and 10 down and painted before the trim so the trim
        // covers all but its edge.
        ClassBannerShape(new Rect(r.x + 6, r.y + 10, r.width, r.height), tip, new Color(0f,0f,0f,0.45f));
        ClassBannerShape(r, tip, trim);                              // trim
        // The cloth is inset 7 at each side, 4 at the top and 8 at the bottom, with a tip 6
        // shorter, so a band of trim shows along every edge including the point.
        Rect inner = new Rect(r.x + 7, r.y + 4, r.width - 14, r.height - 12);
        ClassBannerShape(inner, tip - 6, body);
        // Faint 6px stripes every 14px down the straight part, stopping 10px short of the tip.
        for (float wy = inner.y; wy < inner.y + hh - 10; wy += 14)
            Rect(new Rect(inner.x, wy, inner.width, 6), new Color(1,1,1, 0.025f));
        // Six 12px bands fade the lit colour from alpha 0.09 at the top to 0.015 in the sixth
        // band, using 0.09*(6-c)/6.
        for (int c = 0; c < 6; c++)
            Rect(new Rect(inner.x, inner.y + c*12, inner.width, 12),
                 new Color(lit.r, lit.g, lit.b, 0.09f * (6-c) / 6f));
        // Two translucent rails 10px in from each side of the cloth, 14px shorter than the
        // straight part.
        Rect(new Rect(inner.x + 10, inner.y, 2, hh - 14), new Color(trim.r, trim.g, trim.b, 0.35f));
        Rect(new Rect(inner.xMax - 12, inner.y, 2, hh - 14), new Color(trim.r, trim.g, trim.b, 0.35f));

        // Emblem at the top — pure pixels, no text needed.
        string[] E = Emblems[i];
        // The pixel size is width/30, capped at 10 and rounded: a 240-wide banner gives 8, and a
        // 360-wide one gives 10 instead of 12.
        float px = Mathf.Round(Mathf.Min(10f, r.width / 30f));
        // The emblem is centred using the length of its first row; cells equal to 'G' are filled,
        // the rest are left empty.
        float ew = E[0].Length * px;
        float ex = r.center.x - ew / 2f, ey = inner.y + 22;
        for (int sy = 0; sy < E.Length; sy++)
         for (int sx = 0; sx < E[sy].Length; sx++)
          if (E[sy][sx] == 'G')
            Rect(new Rect(ex + sx*px, ey + sy*px, px, px), locked ? MhC("7ec8c0", 0.8f) : ink);   // teal seal

        // The hero stands between emblem and title card.
        float qTop = ey + E.Length*px + 8;
        // qBot is also the top of the title card. pairH adds 30 so the hero overlaps the card
        // slightly; its width is pairH*260/340, capped at the cloth width minus 10. For example,
        // pairH 340 gives a 260-wide hero if the cloth is at least 270 wide.
        float qBot = r.y + hh - 104;          // just above the title card
        float pairH = qBot - qTop + 30f;
        Rect hero = new Rect(r.center.x - Mathf.Min(inner.width - 10, pairH*260f/340f) / 2f,
                             qTop, Mathf.Min(inner.width - 10, pairH*260f/340f), pairH);
        // With no texture, only the seal (when locked) fills the hero area.
        Texture tex = bannerStage.Hero(i);
        if (tex) {
            // Sealed classes are tinted cool; unselected ones are dimmed.
            Color old = GUI.color;
            if (locked)
                GUI.color = new Color(0.45f, 0.55f, 0.62f);
            else if (!sel)
                GUI.color = new Color(0.82f,0.82f,0.86f);
            GUI.DrawTexture(hero, tex, ScaleMode.ScaleToFit, true);
            GUI.color = old;
        }
        // Sealed classes get the Tao seal over the hero.
        if (locked) {
            // Sideways jitter of sin(60t)*4*sealShake, rounded to whole pixels; a sealShake of
            // zero holds the seal still.
            float jx = Mathf.Round(Mathf.Sin(t*60f)*4f*sealShake);
            TaoSeal(new Vector2(r.center.x + jx, hero.center.y), 3.2f, 0.95f);
        }

        // The title card: drop shadow, bronze outline, navy plate,
        // hairline inset and a top rail.
        Rect card = new Rect(r.x + 14, qBot, r.width - 28, 82);
        // The card is 82 high, inset 14 from each banner side, with a shadow offset 3 right and 5
        // down.
        Rect(new Rect(card.x + 3, card.y + 5, card.width, card.height), new Color(0f,0f,0f,0.45f));
        Rect(card, MhBronzeDark);                                 // outline panel (3px)
        // The plate is inset 3 on every side, leaving a 3px outline of the darker bronze.
        Rect innerCard = new Rect(card.x + 3, card.y + 3, card.width - 6, card.height - 6);
        Rect(innerCard, MhC("141a28"));                           // navy plate
        Frame(new Rect(innerCard.x + 3, innerCard.y + 3,
                       innerCard.width - 6, innerCard.height - 6), MhC("3a4560"), 1); // hairline inset
        Rect(new Rect(innerCard.x, innerCard.y, innerCard.width, 2), MhBronzeLit); // top rail
        ClassKit k = Kit(i);
        string title = k.Title.ToUpperInvariant();
        // Locked cards use cooler colours and swap the role line for the sealed notice.
        SelectionPixel(new Rect(innerCard.x + 10, innerCard.y + 12, innerCard.width - 20, 30),
                       title, 3, locked ? MhC("9fb4c4") : MhCream, true, false);
        Text(new Rect(innerCard.x + 6, innerCard.y + 44, innerCard.width - 12, 24),
             locked ? Loc.T("Sealed until Lv 50") : k.Role,
             15, locked ? MhC("7ec8c0") : MhMuted, TextAnchor.MiddleCenter, true);

        if (sel) {
            // Selected: a gem with a check mark that settles in over 0.25 s.
            Vector2 c = new Vector2(r.center.x, r.yMax - 26);
            // ps runs from 0 to 1 over 0.25 s after bannerPickT. The inner diamond's size argument
            // falls from 26 to 18, and the outer one stays 4 larger, so a rim shows around it.
            float ps = Mathf.Clamp01((t - bannerPickT) / 0.25f);
            float rise = 18f + (1f - ps) * 8f;
            ObDiamond(c, rise + 4, MhC("ffe39a"), true, 2);
            ObDiamond(c, rise,     MhC("5a2ea8"), true, 2);
            ObCheck(new Vector2(c.x - 10, c.y - 6), 2.5f, Color.white);
        }
        // The hover veil is drawn only for unselected banners, since the selected one already
        // glows.
        if (over && !sel) ClassBannerShape(inner, tip - 6, new Color(1,1,1,0.05f));

        // The Soulreaper gets its own banner effect.
        if (isRea) SoulreaperBannerFx(r, inner, qBot, t, sel);

        // First encounter with a Tao-sealed class retires the default seal
        // instruction after this frame's banner has been painted.
        if (locked) Onboarding.SealSeen();
    }
    // A banner = one rect with a triangular tip underneath (2px steps,
    // centered) — the pennant silhouette.
    void ClassBannerShape(Rect r, float tip, Color c) {
        // Fills the straight part, then stacks 2px rows whose half-width shrinks linearly to the
        // point. For width 200 and tip 64, the first row is 200 wide, the row at y=32 is 100 wide,
        // and the last row at y=62 rounds to 6 wide.
        Rect(new Rect(r.x, r.y, r.width, r.height - tip), c);
        for (float y = 0; y < tip; y += 2) {
            float hw = r.width/2f * (1f - y/tip);
            Rect(new Rect(Mathf.Round(r.center.x - hw), r.yMax - tip + y,
                          Mathf.Round(hw*2), 2), c);
        }
    }
    // A flickering lantern hanging from a short chain.
    void ClassLantern(Vector2 top, float t) {
        // The two sines sum to between -2 and 2, and *2+4 maps that to 0–8. Flooring gives nine
        // steps, so flicker jumps between 0.75 and 1.0 in steps of 1/32, not smoothly.
        float flicker = 0.75f + 0.25f * Mathf.Floor((Mathf.Sin(t*7f) + Mathf.Sin(t*11.3f)) * 2f + 4f) / 8f;
        Color glow = MhC("ffb84a");
        // Three halo diamonds sized 56, 46 and 36 are painted largest first; their overlap makes
        // the centre brightest.
        for (int g = 3; g >= 1; g--)
            ObDiamond(new Vector2(top.x, top.y + 30), 26 + g*10,
                      new Color(glow.r, glow.g, glow.b, 0.045f * flicker), true, 2);
        Rect(new Rect(top.x - 1, top.y - 12, 2, 14), MhC("2a2d36"));   // chain
        Rect(new Rect(top.x - 14, top.y, 28, 8), MhBronze);           // cap
        Rect lamp = new Rect(top.x - 16, top.y + 8, 32, 42);
        Rect(lamp, MhC("1d2029"));
        // Because flicker stays within 0.75–1, the glass colour moves only across the last quarter
        // of this lerp.
        Rect(new Rect(lamp.x + 5, lamp.y + 5, lamp.width - 10, lamp.height - 10),
             Color.Lerp(MhC("c8781e"), MhC("ffe08a"), flicker));
        // A 2px dark bar splits the glass into two panes.
        Rect(new Rect(lamp.center.x - 1, lamp.y + 5, 2, lamp.height - 10), MhC("1d2029"));
        Rect(new Rect(top.x - 12, lamp.yMax, 24, 6), MhBronze);        // base
    }
    /// <summary>
    /// Returns true for one left click while the pointer is over an enabled button, then clears
    /// clicked so no other widget this frame takes the same click. A disabled button is never
    /// hovered, so it draws greyed and never fires.
    /// </summary>
    bool ClassGoButton(Rect r, string label, bool enabled) {
        // The shared beveled rune-face button; disabled but visible while busy.
        bool over = enabled && r.Contains(mouse);
        // While the left button is held over it, the face and frame drop 2px to look pressed, but
        // the shadow stays put.
        Rect rr = (over && GameInput.LMB) ? new Rect(r.x, r.y + 2, r.width, r.height) : r;
        Rect(new Rect(r.x + 3, r.y + 6, r.width, r.height), new Color(0f,0f,0f,0.45f));
        Rect(rr, MhBronzeDark);
        Rect a = new Rect(rr.x + 4, rr.y + 4, rr.width - 8, rr.height - 8);
        Rect(a, !enabled ? MhC("6f6c66") : (over ? MhC("f8e8c2") : MhPlate));
        Rect(new Rect(a.x, a.y, a.width, 4), enabled ? MhPlateLit : MhC("8f8b84"));
        Rect(new Rect(a.x, a.yMax - 5, a.width, 5), enabled ? MhPlateDark : MhC("55524c"));
        // 8px squares cover the four corners of the face, following its pressed offset.
        foreach (Vector2 c in new Vector2[]{new Vector2(rr.x,rr.y), new Vector2(rr.xMax-8,rr.y),
            new Vector2(rr.x,rr.yMax-8), new Vector2(rr.xMax-8,rr.yMax-8)}) Rect(new Rect(c.x,c.y,8,8), MhNavy);
        Text(a, label, 26, enabled ? MhPlateInk : MhC("2e2c28"), TextAnchor.MiddleCenter, false);
        // The click must be pending, over this button, and from the left button (clickButton 0).
        if (!over || !clicked || clickButton != 0) return false;
        clicked = false;
        Sfx.Play("levelup", 0.5f, 0.08f);
        return true;
    }
    /// <summary>
    /// Always clickable. On hover the frame grows to 2px, and a left click is consumed and returned
    /// once.
    /// </summary>
    bool ClassDiceButton(Rect r) {
        bool over = r.Contains(mouse);
        Rect(r, over ? MhC("263049") : MhPanel);
        Frame(r, over ? MhCream : MhC("9aa3b8"), over ? 2 : 1);
        Rect die = new Rect(r.x + 16, r.center.y - 14f, 28, 28);
        Rect(die, MhCream); Frame(die, MhInk, 2);
        // Five pips, one at each corner and one in the centre of the 28px die; the -1 centres each
        // 4px pip on its offset.
        foreach (Vector2 p in new Vector2[]{new Vector2(7,7), new Vector2(19,7), new Vector2(13,13), new Vector2(7,19), new Vector2(19,19)})
            Rect(new Rect(die.x + p.x - 1, die.y + p.y - 1, 4, 4), MhInk);
        Text(new Rect(r.x + 52, r.y, r.width - 58, r.height), "Random name", 17, over ? Color.white : MhCream, TextAnchor.MiddleLeft, true);
        if (over && clicked && clickButton == 0) { clicked = false; Sfx.Play("ui", 0.6f, 0.08f); return true; }
        return false;
    }
    /// <summary>
    /// A flat text button with the same one-shot left-click rule and a quieter sound.
    /// </summary>
    bool ClassQuietButton(Rect r, string label) {
        bool over = r.Contains(mouse);
        Rect(r, over ? MhC("263049") : MhC("141a28", 0.9f));
        Frame(r, over ? MhCream : MhC("6a7389"), 1);
        Text(r, label, 16, over ? Color.white : MhCream, TextAnchor.MiddleCenter, true);
        if (over && clicked && clickButton == 0) { clicked = false; Sfx.Play("ui", 0.5f, 0.08f); return true; }
        return false;
    }

    // ---------------------------------------------------- class selection 03
    static bool Class03Review => false;
    bool Class03Owns => Entitlements.Owns(PlayerClass.Soulreaper);
    /// <summary>
    /// Index 5 needs the Awakened entitlement and index 4 the Soulreaper one; any other index
    /// counts as owned.
    /// </summary>
    bool Class03OwnsClass24(int selected) =>
        selected == 5 ? Entitlements.Owns(PlayerClass.Awakened) :
        selected != 4 || Class03Owns;
    bool Class03TaoistOpen => Onboarding.TaoistOpen;
    bool Class03StoreAllowed => Entitlements.CanLinkToStore;

    /// <summary>
    /// Draws the page for one GUI event and returns true once drawing finishes. guest chooses
    /// whether the selection comes from guestClass or csClass.
    /// </summary>
    bool DrawClassSelection03(bool guest) {
        Matrix4x4 oldMatrix = GUI.matrix;
        float oldUi = ui, oldW = VW, oldH = VH;
        Vector2 oldMouse = mouse;
        Color oldTint = GUI.color;
        GUISkin oldSkin = GUI.skin;
        // The finally block puts back every overridden global, even if drawing throws, so the rest
        // of the HUD keeps its own scale and coordinates.
        try {
            class03Safe = SafeFrame.Frame;
            // Below a 1050x620 floor (in device-independent units) the
            // compact layout keeps the display's pixel ratio; above it the
            // 1672x941 page scales to fit the safe frame.
            float mult = PauseDisplayMetrics.PixelRatio;
            // Example: a 1920x1080 safe frame at pixel ratio 2 is 960x540 units, below the floor,
            // so it is compact at scale 2. At ratio 1 it scales by min(1920/1672, 1080/941) ≈
            // 1.148.
            class03Compact = class03Safe.width / mult < 1050f ||
                             class03Safe.height / mult < 620f;
            class03Scale = class03Compact ? mult :
                                Mathf.Min(class03Safe.width / 1672f,
                                          class03Safe.height / 941f);
            ui = class03Scale;
            // VW and VH become the page size in scaled units, so the layout code works as if the
            // screen were unscaled.
            VW = class03Safe.width / ui;
            VH = class03Safe.height / ui;
            GUI.matrix = Matrix4x4.TRS(class03Safe.position, Quaternion.identity,
                                       new Vector3(ui, ui, 1f));
            // The mouse is read after the matrix is set, so it is in the same page coordinates as
            // the layout rects.
            mouse = Event.current.mousePosition;
            class03DrawOffset = Vector2.zero;
            class03InsideScroll = false;
            // These rects are cleared every call; drawing code fills them only when it shows those
            // elements.
            class03Store = class03Trial = class03NameRect = new Rect();
            // A gap of more than two frames counts as a fresh opening: the entry fade restarts,
            // the scroll resets and row hover is cleared.
            if (Time.frameCount - class03LastFrame > 2) {
                class03Born = Time.unscaledTime;
                class03PickedAt = class03Born;
                class03Scroll = Vector2.zero;
                Array.Clear(class03Hover, 0, class03Hover.Length);
            }
            class03LastFrame = Time.frameCount;
            // Interaction is off while the GUI is disabled, the arrival lock holds, a seat request
            // is pending or an app update is available.
            class03CanInteract = GUI.enabled && !Gate03ArrivalLocked &&
                (Class03Review || (!Online.SeatAsking && !AppUpdate.Available));
            Class03Layout();

            Texture2D scene = ClassSelectionArt03.Scenery;
            const ScaleMode sceneFill = ScaleMode.ScaleAndCrop;
            // The scenery is cropped to fill the bled page; with no texture, a flat fill is drawn
            // instead.
            if (scene) GUI.DrawTexture(Bleed(new Rect(0, 0, VW, VH)), scene, sceneFill);
            else Rect(Bleed(new Rect(0, 0, VW, VH)), Art.Hex("10182c"));
            // A faint cool veil over the whole scene.
            Rect(Bleed(new Rect(0, 0, VW, VH)),
                 new Color(0.015f, 0.02f, 0.045f, 0.08f));

            // enter rises smoothly from 0 to 1 over 0.26 s after class03Born. It is multiplied
            // into the tint alpha, so the whole page fades in.
            float enter = Class03Review ? 1f :
                Mathf.SmoothStep(0f, 1f, (Time.unscaledTime - class03Born) / 0.26f);
            GUI.color = new Color(oldTint.r, oldTint.g, oldTint.b, oldTint.a * enter);
            Block(new Rect(0, 0, VW, VH));

            // A pending QA pick sets both the guest and the regular selection; values outside 0–5
            // are ignored.
            int qaPick = Entitlements.TakeQaPick();
            if (qaPick >= 0 && qaPick < 6) guestClass = csClass = qaPick;
            // Clamping to 0–5 makes any stored value map to one of the six rows.
            int selected = Mathf.Clamp(guest ? guestClass : csClass, 0, 5);
            // A new selection restarts the pick time and resets the details scroll.
            if (selected != class03Selected) {
                class03PickedAt = Time.unscaledTime;
                class03Selected = selected;
                class03Scroll = Vector2.zero;
            }
            // The keyboard handler can change selected by ref, so the name plate and hero are laid
            // out for its result.
            Class03Keyboard(ref selected, guest);
            Class03LayoutNamePlate(selected, guest);
            // The stage component is added only once. Request receives the hero rect in physical
            // pixels, rounded up, after the name plate has shortened it.
            if (!class03Stage) class03Stage = gameObject.AddComponent<ClassSelectionStage03>();
            class03Stage.Request(selected,
                Mathf.CeilToInt(class03Hero.width * ui),
                Mathf.CeilToInt(class03Hero.height * ui));
            DrawClass03Chrome(guest);

            int hovered = -1;
            // Rows ease their hover state once per repaint frame.
            for (int i = 0; i < 6; i++) {
                // Rows under the pointer count as hovered only while interaction is allowed and no
                // request is busy.
                bool over = class03Rows[i].Contains(mouse) && class03CanInteract && !csBusy;
                if (over) hovered = i;
                // Hover eases by GuiDt*0.5/0.14 per repaint, so a full 0→1 change takes 0.28 s.
                // class03AnimFrame keeps a second repaint in the same frame from easing twice.
                if (Event.current.type == EventType.Repaint && class03AnimFrame != Time.frameCount)
                    class03Hover[i] = Mathf.MoveTowards(class03Hover[i], over ? 1f : 0f,
                                                        GuiDt * 0.5f / 0.14f);
                DrawClass03Row(class03Rows[i], i, selected == i);
                // A click picks the row and updates the local selected, so the hero and details
                // below draw the new class this frame.
                if (over && Class03TakeClick()) { Class03Pick(i, guest); selected = i; }
            }
            if (Event.current.type == EventType.Repaint) class03AnimFrame = Time.frameCount;
            // Class changes can resize the bottom label. Recompute after the
            // atomic row pick so hit regions match the frame being painted.
            Class03LayoutNamePlate(selected, guest);

            DrawClass03Hero(selected);
            DrawClass03NamePlate();
            DrawClass03Details(selected, guest);

            // Back and close are allowed when a Player instance exists or the page is not the
            // guest one.
            bool canBack = (bool)Player.I || !guest;
            if (Class03Button(class03Back, "Back", false, canBack, true))
                Class03Exit(guest, "back");
            if (Class03IconClose(class03Close, canBack))
                Class03Exit(guest, "close");
            // Escape works like Back and is consumed with Use, so other handlers do not act on it
            // too.
            if (class03CanInteract && canBack && Event.current.type == EventType.KeyDown &&
                Event.current.keyCode == KeyCode.Escape) {
                Event.current.Use(); Class03Exit(guest, "back");
            }

            Class03Record(selected, hovered);
            return true;
        } finally {
            GUI.color = oldTint;
            GUI.matrix = oldMatrix;
            GUI.skin = oldSkin;
            ui = oldUi; VW = oldW; VH = oldH; mouse = oldMouse;
            class03DrawOffset = Vector2.zero;
            class03InsideScroll = false;
        }
    }

    // Rows 4 and 5 swap places on the board.
    static int Class03RosterPosition24(int index) =>
        index == 5 ? 4 : index == 4 ? 5 : index;

    /// <summary>
    /// Fills the rect fields for window, roster, hero, details, back, close and the six rows. Full
    /// size uses fixed page coordinates; compact derives them from VW and VH.
    /// </summary>
    void Class03Layout() {
        // Very short compact frames use a tighter layout.
        class03Short = class03Compact && VH < 355f;
        // Full size centres the 1672x941 page in the view; for example, VW 1800 gives ox 64.
        if (!class03Compact) {
            // Exact v3 page space, centered in the larger display frame.
            float ox = (VW - 1672f) / 2f, oy = (VH - 941f) / 2f;
            class03Window = new Rect(ox + 60, oy + 76, 1544, 740);
            class03Roster = new Rect(ox + 92, oy + 188, 445, 602);
            class03Hero = new Rect(ox + 550, oy + 172, 486, 620);
            class03Details = new Rect(ox + 1036, oy + 176, 536, 620);
            class03Back = new Rect(ox + 94, oy + 829, 236, 61);
            class03Close = new Rect(class03Window.xMax - 92, class03Window.y + 20, 60, 60);
            // Rows are 92 high on a 102 pitch, placed by board position, so index 4 sits in slot 5
            // and index 5 in slot 4.
            for (int i = 0; i < 6; i++)
                class03Rows[i] = new Rect(class03Roster.x,
                    class03Roster.y + Class03RosterPosition24(i) * 102, class03Roster.width, 92);
        } else {
            // Short compact frames shrink the padding, header and footer bands.
            float pad = class03Short ? 8 : 12;
            float top = class03Short ? 52 : 65;
            float bottom = VH - (class03Short ? 48 : 62);
            class03Window = new Rect(pad, class03Short ? 8 : 12,
                            VW - 2f * pad, VH - (class03Short ? 16 : 24));
            // Size from window minus the band's edge margins.
            float usable = class03Window.width - 20f;
            // The roster and the right sidebar get clamped shares; both
            // tighten when the window is too narrow for them.
            float sidebar = Mathf.Clamp(usable * 0.295f, 206f, 312f);
            // Example: usable 900 gives a 265.5 sidebar and a 316.8 right column, which fits.
            // Usable 600 clamps them up to 206 and 278; those plus 140 exceed 600, so they become
            // 174 and 228.
            float right = Mathf.Clamp(usable * 0.352f, 278f, 420f);
            // The 140 reserves a minimum width for the hero column between roster and details.
            if (sidebar + right + 140f > usable) {
                sidebar = usable * 0.29f;
                right = usable * 0.38f;
            }
            class03Roster = new Rect(pad + 8f, top,
                                     sidebar, bottom - top);
            class03Details = new Rect(class03Window.xMax - right - 8f, top - 2f,
                                      right, bottom - top + 2f);
            // The hero takes whatever width is left between roster and details, with 4px gaps.
            class03Hero = new Rect(class03Roster.xMax + 4f, top - 4f,
                                   class03Details.x - class03Roster.xMax - 8f,
                                   bottom - top + 8f);
            class03Back = new Rect(pad + 10, VH - (class03Short ? 44 : 54),
                                   Mathf.Min(152, sidebar),
                                   class03Short ? 40 : 42);
            // The 38px close button is centred vertically in a 40 or 48 high header band.
            class03Close = new Rect(
                class03Window.xMax - 46, class03Window.y +
                    ((class03Short ? 40 : 48) - 38) * 0.5f,
                38, 38);
            float rowGap = class03Short ? 4 : 6;
            // Six rows and five gaps fill the roster; for example, height 500 with gap 6 gives
            // rows (500-30)/6 ≈ 78.3 high.
            float rowH = (class03Roster.height - rowGap * 5f) / 6f;
            for (int i = 0; i < 6; i++)
                class03Rows[i] = new Rect(class03Roster.x,
                    class03Roster.y + Class03RosterPosition24(i) * (rowH + rowGap), sidebar, rowH);
        }
        // An unshrunk copy is kept because the name-plate layout shortens class03Hero each call.
        class03HeroFull = class03Hero;
    }

    /// <summary>
    /// Resets the hero to full height and clears the name rects, then builds a plate only when
    /// naming is possible. Guests get no plate, nor do index 3 while the Taoist path is closed and
    /// indexes 4–5 when not owned; the zero-width plate then makes the draw step skip.
    /// </summary>
    void Class03LayoutNamePlate(int selected, bool guest) {
        class03Hero = class03HeroFull;
        class03NamePlate = class03NameField = class03RandomName = new Rect();
        class03NameHelper = "";
        class03NameHelperHeight = 0f;
        if (guest || selected == 3 && !Class03TaoistOpen ||
            selected >= 4 && !Class03OwnsClass24(selected)) return;

        float side = class03Compact ? 10 : 22f;
        float gap = class03Compact ? 8 : 14f;
        float inputH = class03Compact ? 44 : 56;
        float labelH = class03Compact ? class03Short ? 18 : 22 : 34;
        float floorW = class03HeroFull.width - 8f;
        string trimmed = (csName ?? "").Trim();
        // A server error message wins over the local pattern hint; the hint shows only for a
        // non-empty trimmed name that fails the pattern.
        if (!string.IsNullOrEmpty(csError)) class03NameHelper = csError;
        else if (trimmed.Length > 0 && !Class03NamePattern.IsMatch(trimmed))
            class03NameHelper = "2-16 characters, starting with a letter";
        // The helper's height is its text wrapped to the field width, plus 5.
        if (class03NameHelper.Length > 0)
            class03NameHelperHeight = Class03Measure(
                class03NameHelper, class03Compact ? 11 : 16,
                floorW - side * 2f) + 5f;
        float gemH = class03Compact ? class03Short ? 8 : 12 : 24;
        // For example, full size with no helper gives 34 + 56 + 24 = 114.
        float height = labelH + inputH + gemH + class03NameHelperHeight;
        // The plate's bottom lines up with whichever of hero and roster ends higher.
        float bottom = Mathf.Min(class03HeroFull.yMax, class03Roster.yMax);
        class03NamePlate = new Rect(class03HeroFull.x + 4, bottom - height, floorW, height);
        // The field leaves room on its right for a gap and a square random-name button inputH
        // wide.
        class03NameField = new Rect(class03NamePlate.x + side, class03NamePlate.y + labelH,
            floorW - side * 2f - inputH - gap, inputH);
        class03RandomName = new Rect(class03NameField.xMax + gap, class03NameField.y,
                                     inputH, inputH);
        // A name field/help text belongs below the statue, not behind it.
        class03Hero.height = Mathf.Max(1f, class03NamePlate.y - 8f - class03Hero.y);
    }

    void DrawClass03NamePlate() {
        // A zero-width plate means layout found no name to enter.
        if (class03NamePlate.width <= 0) return;
        ClassSelectionArt03.DrawPanel(class03NamePlate, false);
        float crystalW = class03Compact ? 13 : 20;
        float crystalH = class03Compact ? 18 : 28;
        // The crystal is centred on the plate's top edge, sitting 52% above it.
        ClassSelectionArt03.DrawCrystal(new Rect(class03NamePlate.center.x - crystalW * 0.5f,
            class03NamePlate.y - crystalH * 0.52f, crystalW, crystalH), 1f);
        Class03Text(new Rect(class03NamePlate.x + 10,
            class03NamePlate.y + (class03Compact ? 3 : 8),
            class03NamePlate.width - 20, class03Compact ? class03Short ? 15 : 19 : 24), "Hero name",
            class03Compact ? class03Short ? 10 : 11 : 17, Class03Ivory, true,
            TextAnchor.MiddleCenter, false, false, false);

        Rect f = class03NameField, r = class03RandomName;
        bool enabled = class03CanInteract && !csBusy && GUI.enabled;
        // The field counts as focused through either the GUI control name or an open mobile text
        // entry.
        bool focused = GUI.GetNameOfFocusedControl() == "heroname" ||
                       MobileText.IsOpen("heroname");
        ClassSelectionArt03.DrawNameField(f, focused);
        GUIStyle style = Class03NameStyle();
        style.fontSize = class03Compact ? 16 : 22;
        style.normal.textColor = Class03Ivory;
        // GUI.enabled is saved and restored so that only the field follows the local enabled
        // state.
        bool oldEnabled = GUI.enabled;
        GUI.enabled = enabled;
        GUI.SetNextControlName("heroname");
        // On touch, the text comes from MobileText and is trimmed to 16 characters, the same limit
        // the TextField applies on desktop.
        if (TouchControls.Active) {
            bool idle; bool reGrant = MobileText.Poll("heroname", ref csName, out idle);
            if (idle) mobileEnter = true;
            if (csName != null && csName.Length > 16) csName = csName.Substring(0, 16);
            bool empty = string.IsNullOrEmpty(csName);
            string shownText = empty ? Loc.T(reGrant ? "typing..." : "tap to type") : csName;
            style.normal.textColor = empty ? Class03Muted : Class03Ivory;
            // The label is drawn inside a group and shifted left while
            // typing, so the end of a long name stays visible.
            GUIContent shown = new GUIContent(shownText);
            // Example: a 300-wide name in a 200-wide field shifts left by 100 while typing. An
            // empty or idle field is not shifted.
            float textW = Mathf.Max(f.width, style.CalcSize(shown).x);
            float scrollInput = (!empty && reGrant)
                ? Mathf.Max(0f, textW - f.width) : 0f;
            GUI.BeginGroup(f);
            GUI.Label(new Rect(-scrollInput, 0, textW, f.height), shown, style);
            GUI.EndGroup();
            if (enabled && f.Contains(mouse) && Class03TakeClick())
                MobileText.Open("heroname", "Hero name", csName ?? "",
                    MobileText.Kind.Text, 16);
        } else csName = GUI.TextField(f, csName ?? "", 16, style);
        GUI.enabled = oldEnabled;
        // csNameFocus is a one-shot request; it is cleared once focus is given.
        if (csNameFocus && !Class03Review) { GUI.FocusControl("heroname"); csNameFocus = false; }

        bool randomOver = enabled && r.Contains(mouse);
        ClassSelectionArt03.DrawNameRandom(r, randomOver, randomOver && GameInput.LMB, enabled);
        // The mobile entry is closed and focus dropped first, so the field shows the new random
        // name rather than the text being edited.
        if (randomOver && Class03TakeClick()) {
            MobileText.Close(); mobileEnter = false; GUI.FocusControl(null);
            // Random.Range with ints excludes the upper bound, so each half is a valid index into
            // nameA and nameB.
            csName = nameA[UnityEngine.Random.Range(0, nameA.Length)] +
                     nameB[UnityEngine.Random.Range(0, nameB.Length)];
        }
        if (class03NameHelperHeight > 0)
            Class03Text(new Rect(class03NamePlate.x + (class03Compact ? 10 : 22), f.yMax + 5,
                class03NamePlate.width - (class03Compact ? 20 : 44), class03NameHelperHeight),
                class03NameHelper, class03Compact ? 11 : 16, Art.Hex("ffb4c8"), false,
                TextAnchor.UpperLeft, true, false, false);
        class03NameRect = Class03Physical(f);
    }

    /// <summary>
    /// Built once and cached. All eight states lose their background and share the ivory text, so
    /// the field looks the same hovered, active or focused. DrawClass03NamePlate changes fontSize
    /// and textColor on this shared instance on every call.
    /// </summary>
    GUIStyle Class03NameStyle() {
        if (class03FieldStyle != null) return class03FieldStyle;
        class03FieldStyle = new GUIStyle { font = GUI.skin.font, fontStyle = FontStyle.Normal,
            alignment = TextAnchor.MiddleLeft,
            // A little air inside the field's left bezel.
            padding = new RectOffset(11, 11, 2, 2), margin = new RectOffset(),
            border = new RectOffset(), richText = false,
            wordWrap = false, clipping = TextClipping.Clip };
        foreach (GUIStyleState state in new[] { class03FieldStyle.normal, class03FieldStyle.hover,
            class03FieldStyle.active, class03FieldStyle.focused, class03FieldStyle.onNormal,
            class03FieldStyle.onHover, class03FieldStyle.onActive, class03FieldStyle.onFocused }) {
            state.background = null; state.textColor = Class03Ivory;
        }
        return class03FieldStyle;
    }

}
}
