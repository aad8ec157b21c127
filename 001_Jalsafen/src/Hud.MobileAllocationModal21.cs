/*
 * Draws two immediate-mode GUI screens for the Hud: a sign-in gate with Google, email and guest
 * choices, and a modal for viewing, deleting and creating heroes in four slots. Both are redrawn
 * every GUI event and read one shared click flag. A button that handles a click clears `clicked`
 * so no later control in the same pass reacts to it. The sign-in gate turns on its style flags and
 * narrows `GUI.enabled` only while it draws, and restores both in a finally block. It records
 * action button pixels only on Repaint events. The hero modal keeps a two-click delete
 * confirmation in `csDeleteArm` and blocks repeat actions through `csBusy` while a delete request
 * is pending.
 */
using UnityEngine;
using static Jalsafen.MobileAuthLayout21;

namespace Jalsafen
{
public partial class Hud
{
    /// <summary>
    /// Returns false without drawing when the gate is not ready or the logical frame is too small,
    /// so the caller can fall back to another layout. Returns true whenever it has drawn a screen,
    /// including when it hands off to the email form.
    /// </summary>
    bool DrawGardenLogin24()
    {
        if (!Gate24Ready) return false;
        Rect safe = SafeFrame.Frame;
        // With touch controls the platform pixel ratio is used directly. Otherwise the ratio comes
        // from the safe-frame height and is never below 1.
        float px = TouchControls.Active
            ? PauseDisplayMetrics.PixelRatio
            : Mathf.Max(1f, safe.height / UxOrDeskH);
        // The finite check catches NaN or infinite ratios before any division. Example: a
        // 1920x1080 safe frame at ratio 2 gives 960x540 logical units, which passes both the 480
        // width and 180 height minimums.
        if (!float.IsFinite(px) || px <= 0f ||
            safe.width / px < 480f || safe.height / px < 180f) return false;
        const float safeBottom = 0f;
        // Steps 1 to 4, and step 0 once the email choice flag is set, belong to the email form.
        // Step 5 means the Google popup is open, and every other case shows the entry buttons.
        if ((gateStep >= 1 && gateStep <= 4) || (gateStep == 0 && mobileEmailChoice21))
            return DrawMobileEmail21(px, safeBottom);
        SetScale(safe.height / px);
        // Stores the scale that SetScale produced so other gate drawing can use the same factor.
        gateLayoutScale = ui;
        gate03BoardScale = 0.8f;
        bool hasGoogle = Online.GoogleSignInSupported && Online.Config != null && Online.Config.google;
        bool isWaiting = gateStep == 5;
        Form form = isWaiting ? Form.ProviderWait : Form.Entry;
        Layout l = Compute(VW, VH, safeBottom, form, false, true);
        // Re-centres the remaining buttons in the span that runs from the apple slot top to the
        // guest slot bottom. Example: top 300, bottom 560, item height 60, three items: 260 - 180
        // - 20 = 60 spare, so y starts at 330 and the buttons land at 330, 400 and 470. The apple
        // rect is cleared to an empty default, and so is the Google rect when Google is
        // unavailable.
        if (!isWaiting)
        {
            float actionTop = l.apple.y;
            float actionBottom = l.guest.y + l.guest.h;
            float itemH = l.primary.h, gap = 10f;
            int count = hasGoogle ? 3 : 2;
            float y = actionTop + (actionBottom - actionTop - count * itemH - (count - 1) * gap) * 0.5f;
            l.apple = default;
            if (hasGoogle) { l.google.y = y; y += itemH + gap; } else l.google = default;
            l.primary.y = y;
            l.guest.y = y + itemH + gap;
        }
        DrawAuthSurface21(l, form);
        // These flags stay on only while the controls below are drawn. The finally block clears
        // them and restores `GUI.enabled` even when a drawing call throws, so other Hud screens
        // are not left in gate style.
        mobileAuthPointLayout21 = gateStyle = gate03Style = true;
        bool oldEnabled = GUI.enabled;
        // Once `gate03ExitT` is non-negative, every control drawn below is disabled, whatever the
        // incoming enabled state.
        GUI.enabled = oldEnabled && gate03ExitT < 0f;
        try
        {
            Gate03Text(AuthRect21(l.title),
                isWaiting ? "FINISH IN THE GOOGLE WINDOW" : "WHO ENTERS THE RIFT?",
                20, Gate03Ivory, TextAnchor.MiddleCenter, true);
            if (isWaiting)
            {
                // The popup-blocked result chooses the message and is also passed as the status
                // flag.
                AuthStatus21(l, Online.PopupBlocked()
                    ? "Your browser blocked the popup - try again below."
                    : "Choose your Google account in the popup.", Online.PopupBlocked());
                if (AuthButton21(l.primary, "Try again", !Online.Busy, true))
                    Online.ArmGoogle(false);
                // Cancel also clears the email choice, so the next call at step 0 shows the entry
                // buttons again.
                if (AuthButton21(l.back, "Cancel", !Online.Busy, false))
                {
                    Online.CancelGoogle(); MobileText.Close();
                    mobileEmailChoice21 = false; GateGo(0);
                }
            }
            else
            {
                // Kind 2 selects the light Google style with its icon. The early return skips the
                // other buttons and the Repaint recording for this pass, but the finally block
                // still runs.
                if (hasGoogle && Gate24Button(AuthRect21(l.google), "Continue with Google", 16,
                        !Online.Busy, 2))
                {
                    Online.ArmGoogle(false); GateGo(5); return true;
                }
                if (AuthButton21(l.primary, "Use email", !Online.Busy, true))
                {
                    // Setting the choice flag at step 0 sends the next call down the email branch
                    // through the check at the top.
                    mobileEmailChoice21 = true; mobileAuthFocus21 = 0; GateGo(0);
                    MobileText.Close();
                }
                if (AuthButton21(l.guest, "Play as guest", !Online.Busy, false))
                {
                    Online.CancelGoogle(); MobileText.Close(); Online.PlayAsGuest();
                }
                AuthStatus21(l, "Sign in or create an account.", false);
            }
            // Pixel rects are captured only during Repaint, when layout is final. The array order
            // is fixed as Google, primary, guest, back, and a cleared rect still takes its slot.
            if (Event.current.type == EventType.Repaint)
            {
                RecordAuth21(l, form);
                MobileAuthActionPixels21 = new Rect[4];
                MobileAuthActionPixels21[0] = AuthPixels21(AuthRect21(l.google));
                MobileAuthActionPixels21[1] = AuthPixels21(AuthRect21(l.primary));
                MobileAuthActionPixels21[2] = AuthPixels21(AuthRect21(l.guest));
                MobileAuthActionPixels21[3] = AuthPixels21(AuthRect21(l.back));
            }
        }
        finally
        {
            mobileAuthPointLayout21 = gate03Style = gateStyle = false;
            GUI.enabled = oldEnabled;
        }
        return true;
    }

    /// <summary>
    /// Draws one styled button and returns true only on the pass where an enabled, hovered button
    /// receives a left click. Kind 1 is the primary art surface, kind 2 the light style with a
    /// Google icon, and any other kind the dark translucent style. An empty rect is rejected before
    /// anything is drawn.
    /// </summary>
    bool Gate24Button(Rect r, string label, int size, bool enabled, int kind)
    {
        if (r.width <= 0f || r.height <= 0f) return false;
        // The caller's flag is combined with `GUI.enabled`, the exit timer and the busy state, so
        // any one of them disables the button.
        enabled = enabled && GUI.enabled && gate03ExitT < 0f && !Online.Busy;
        bool primary = kind == 1, ivory = kind == 2;
        bool hot = enabled && r.Contains(Gate03Pointer);
        // The animation key comes from the kind and the rounded position, so each button keeps its
        // own hover and press state across frames. `unchecked` lets it wrap instead of throwing.
        // Example: kind 2 at (100, 200) gives 1954 + 1300 + 5800 = 9054. Two buttons of the same
        // kind at the same spot would share one key.
        int motionKey = unchecked(kind * 977 + Mathf.RoundToInt(r.x) * 13 + Mathf.RoundToInt(r.y) * 29);
        Gate03Motion motion = Gate03Animate(motionKey, hot, hot && Gate03Pressed);
        Color previous = GUI.color;
        if (primary)
        {
            // Full hover brightens the primary surface by up to 4 percent, and the previous GUI
            // colour is restored right after.
            GUI.color = previous * new Color(1f + motion.hover * 0.04f,
                1f + motion.hover * 0.04f, 1f + motion.hover * 0.04f, 1f);
            // The third argument is capped at 20, or 35 percent of the height if that is smaller.
            Gate03Surface(r, Gate03Art.primary, Mathf.Min(20f, r.height * 0.35f));
            GUI.color = previous;
        }
        else if (ivory)
        {
            // The light style darkens toward lavender as the press amount rises.
            Rect(r, Color.Lerp(new Color(0.985f, 0.985f, 1f),
                new Color(0.92f, 0.91f, 0.97f), motion.press));
            Gate03Outline(r, new Color(0.78f, 0.78f, 0.84f));
        }
        else
        {
            Rect(r, new Color(0.025f, 0.035f, 0.085f, 0.42f + motion.hover * NpcFadeInTime));
            Gate03Outline(r, new Color(0.91f, 0.86f, 0.75f, enabled ? 0.78f : 0.32f));
        }
        // A violet outline inset by 2 pixels fades in with hover.
        if (motion.hover > 0.01f)
            Gate03Outline(new Rect(r.x + 2f, r.y + 2f, r.width - 4f, r.height - 4f),
                new Color(0.76f, 0.60f, 1f, motion.hover * 0.6f));
        // The style is built once and reused, but its font size is reset on every call before the
        // fitting loop below.
        gate24ButtonStyle ??= new GUIStyle(GUI.skin.label)
        {
            fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter,
            clipping = TextClipping.Clip, wordWrap = false, richText = false,
            padding = new RectOffset()
        };
        string fit = SafeText(Loc.T(label));
        gate24ButtonStyle.fontSize = Mathf.Clamp(size, 14, 18);
        // Side padding shrinks on narrow buttons: under 70 wide uses 4, under 110 uses 6. The
        // light style reserves 44 pixels on the left for the icon, which is drawn at x + 16 and is
        // 20 wide.
        float side = r.width < 70f ? 4f : r.width < 110f ? 6f : UxSdSep;
        float leftInset = ivory ? 44f : side;
        Rect textRect = new Rect(r.x + leftInset, r.y,
            r.width - leftInset - side, r.height);
        // The font size starts clamped to 14 to 18 and drops one step at a time until the label
        // fits or 14 is reached. Text still too wide at 14 is clipped by the style.
        while (gate24ButtonStyle.fontSize > 14 &&
               gate24ButtonStyle.CalcSize(new GUIContent(fit)).x > textRect.width)
            gate24ButtonStyle.fontSize--;
        Color text = primary || ivory
            ? new Color(0.045f, 0.052f, 0.11f, enabled ? 1f : 0.6f)
            : new Color(0.97f, 0.92f, 0.82f, enabled ? 1f : 0.6f);
        // Every state gets the same colour so hover or focus never changes the text tint.
        foreach (GUIStyleState st in new[] { gate24ButtonStyle.normal, gate24ButtonStyle.hover,
                 gate24ButtonStyle.active, gate24ButtonStyle.focused })
            st.textColor = text;
        if (ivory)
            Gate03GoogleIcon(new Vector2(r.x + 16f, r.center.y - 10f), 20f);
        GUI.Label(textRect, fit, gate24ButtonStyle);
        // While busy, a primary button shows a small bar that sweeps from 14 to 64 percent of its
        // width, repeating about every 1.43 seconds.
        if (Online.Busy && primary)
        {
            float slide = Mathf.Repeat(Time.unscaledTime * 0.7f, 1f);
            Rect(new Rect(r.x + r.width * (0.14f + 0.5f * slide), r.yMax - 6f,
                r.width * 0.18f, 2f), new Color(0.46f, 0.21f, 0.74f, 0.72f));
        }
        // The click time stored in `motion.flash` drives an outline that fades to zero over 0.24
        // seconds.
        float flash = Mathf.Clamp01(1f - (Time.unscaledTime - motion.flash) / 0.24f);
        if (flash > 0f)
            Gate03Outline(r, new Color(0.95f, 0.86f, 1f, flash * 0.65f));
        Block(r);
        // Only an enabled, hovered left click counts. Clearing `clicked` stops any later control
        // from handling the same click.
        if (!enabled || !hot || !clicked || clickButton != 0) return false;
        clicked = false; motion.flash = Time.unscaledTime;
        Sfx.Play("ui", primary ? 0.5f : 0.4f, 0.08f);
        return true;
    }

    /// <summary>
    /// Converts a hex colour to linear space and replaces its alpha.
    /// </summary>
    static Color MhC(string hex, float a = 1f)
    {
        Color c = Art.Hex(hex).linear; c.a = a; return c;
    }

    /// <summary>
    /// Draws the hero management modal over a dimmed screen. It returns early on close and after
    /// starting hero creation, so the lower parts are skipped on those passes.
    /// </summary>
    void DrawManageHeroes(Online.CharRow selected)
    {
        Rect(new Rect(0, 0, VW, VH), MhC("05070c", 0.82f));
        // The width is capped at 1110 and keeps a 30-pixel margin each side on narrow views.
        // Example: VW 1000 gives 940. The position is rounded to whole pixels and shifted 10 down.
        float pw = Mathf.Min(1110f, VW - 60f);
        float ph = 740f;
        Rect r = new Rect(Mathf.Round(VW / 2f - pw / 2f),
                          Mathf.Round(VH / 2f - ph / 2f + 10f), pw, ph);
        SelectionRecord("modal", r);
        MhFrame(r);
        bool escKey = Event.current.type == EventType.KeyDown
            && Event.current.keyCode == KeyCode.Escape;
        // `filled` counts non-null rows, not slot indices. It drives the pips and the slots-left
        // text.
        int filled = 0;
        foreach (Online.CharRow c in Online.Chars) if (c != null) filled++;
        SelectionPixel(new Rect(r.x + UxTabsButtonH, r.y + 36f, pw * 0.5f,
            UxCdBar), "MANAGE HEROES", 5.4f, MhCream, false, false);
        Rect close = new Rect(r.xMax - 92f, r.y + 36f,
            54f, 54f);
        bool closeHot = close.Contains(mouse);
        Rect(close, closeHot ? MhC("2a3348", 1f) : MhDeep);
        Frame(close, closeHot ? MhCream : MhC("8d97ad", 1f), 2f);
        // The X glyph is two diagonals, each made of seven 5x5 squares stepped 3 pixels apart.
        for (int d = -3; d <= 3; d++)
        {
            Rect(new Rect(close.center.x + d * 3f - 2f,
                close.center.y + d * 3f - 2f, 5f, 5f), MhCream);
            Rect(new Rect(close.center.x + d * 3f - 2f,
                close.center.y - d * 3f - 2f, 5f, 5f), MhCream);
        }
        Rect(new Rect(close.x - 22f, close.y + 6f,
            2f, close.height - UxSdSep), MhLine);
        float dot = MobileTrackDivider, gap = dot + 10f;
        // Places four pips so the last one ends 54 pixels left of the close box: dx0 + 3*gap + dot
        // = close.x - 44 - gap + dot = close.x - 54.
        float dx0 = close.x - 44f - 4f * gap;
        for (int dot0 = 0; dot0 < 4; dot0++)
        {
            Rect d = new Rect(dx0 + dot0 * gap, close.center.y - dot / 2f,
                dot, dot);
            // The first `filled` pips are lit no matter which slots those heroes occupy.
            if (dot0 < filled)
            {
                Rect(d, MhBronzeDark);
                Rect(new Rect(d.x + 2f, d.y + 2f, d.width - 4f,
                    d.height - 4f), MhC("e8b94c", 1f));
                Rect(new Rect(d.x + 2f, d.y + 2f, d.width - 4f, 4f),
                    MhC("ffe39a", 1f));
            }
            else Frame(d, MhC("c4c9d6", 1f), 2f);
        }
        Text(new Rect(dx0 - 210f, close.y, 196f, close.height),
            filled + " / 4 slots", 21, MhCream, TextAnchor.MiddleRight);
        // Closing clears the click, resets the delete arm and the last clicked slot, and consumes
        // the Escape event so it does not reach other handlers.
        if ((closeHot && clicked && clickButton == 0) || escKey)
        {
            clicked = false; csManageOpen = false;
            csDeleteArm = -9f; csLastClickSlot = -1;
            if (escKey) Event.current.Use();
            Sfx.Play("ui", 0.5f, 0.08f); return;
        }
        Rect(new Rect(r.x + 40f, r.y + 112f,
            r.width - 80f, 2f), MhLine);
        Rect body = new Rect(r.x + 40f, r.y + 122f,
            r.width - 80f, 446f);
        Rect pane = new Rect(body.x, body.y,
            Mathf.Round(body.width * 0.42f), body.height);
        MhPortrait(pane, selected);
        Rect(new Rect(pane.xMax, body.y, 2f, body.height), MhLine);
        float sx = pane.xMax + 44f;
        float sw = body.xMax - sx - 8f;
        if (selected != null)
        {
            int cls = ClassIndex(selected.cls);
            // Falls back to the class title when the hero has no name. The last flag is true only
            // when a name exists.
            SelectionPixel(new Rect(sx, body.y + UxHdAccount,
                sw - 250f, 78f), SafeText(selected.name ?? Kit(cls).Title),
                7.2f, MhCream, false, selected.name != null);
            SelectionPixel(new Rect(sx + 2f, body.y + 116f,
                sw - 250f, 36f), Kit(cls).Title,
                ToastLife, MhMuted, false, false);
            MhPlaque(new Rect(sx + sw - 236f, body.y + UxSdBar,
                236f, 74f),
                "LEVEL " + Mathf.Max(1, selected.level), true);
            MhPin(new Vector2(sx + 8f, body.y + 192f), 3f);
            Text(new Rect(sx + 60f, body.y + UxDeskPriceFromBottom,
                sw - 60f, 34f), MapTitle(selected.map), 22,
                MhCream, TextAnchor.MiddleLeft);
            MhClock(new Vector2(sx + 6f, body.y + 250f), 3f);
            Text(new Rect(sx + 60f, body.y + 244f,
                sw - 60f, 34f), "Last adventure " + Ago(selected.updated),
                22, MhCream, TextAnchor.MiddleLeft);
            Rect(new Rect(sx, body.y + 316f,
                sw, 2f), MhLine);
            // A first click stores the time, and a second click within 3 seconds confirms. The
            // reset value of -9 keeps the button disarmed, since the elapsed time is then at least
            // 9. Example: first click at 10 s, second at 12 s deletes; a second click at 14 s only
            // re-arms.
            bool armed = Time.unscaledTime - csDeleteArm < 3f;
            Rect del = new Rect(sx, body.y + 356f, 200f, 60f);
            SelectionRecord("delete", del);
            // The delete button ignores hover while a request is pending.
            bool delHot = del.Contains(mouse) && !csBusy;
            Color delCol = armed ? Art.Hex("ff6a5a")
                : delHot ? Art.Hex("ff8a7a") : Art.Hex("e0605a");
            MhTrash(new Vector2(del.x + 6f, del.center.y - UxDeskReadPx),
                3f, delCol);
            Text(new Rect(del.x + 46f, del.y, del.width, del.height), armed
                ? "Click to confirm" : "Delete hero", 19, delCol,
                TextAnchor.MiddleLeft);
            if (armed)
                Text(new Rect(sx, del.yMax - 4f, 300f, 22f),
                    "This hero will be lost forever", 13, Art.Hex("ffa18b"),
                    TextAnchor.UpperLeft);
            if (delHot && clicked && clickButton == 0)
            {
                clicked = false; Sfx.Play("ui", 0.5f, 0.08f);
                if (!armed) csDeleteArm = Time.unscaledTime;
                else
                {
                    // `csBusy` is set before the request and cleared only in its callback. The
                    // callback also drops the selection and the arm, and shows an error only on
                    // failure.
                    csBusy = true;
                    Online.DeleteChar(selected.id, (bool ok) =>
                    {
                        csBusy = false; csSel = -1; csDeleteArm = -9f;
                        if (!ok)
                            csError = "Could not delete - try again";
                    });
                }
            }
        }
        else
            Text(new Rect(sx, body.y + 60f, sw, 40f),
                "No hero selected", 22, MhMuted,
                TextAnchor.MiddleLeft);

        // Finds the lowest slot from 0 to 3 that no non-null row uses. Example: slots 0 and 2 used
        // gives 1. The result stays -1 when all four are taken, which disables creation.
        int free = -1;
        for (int s = 0; s < 4 && free < 0; s++)
        {
            bool used = false;
            foreach (Online.CharRow c in Online.Chars)
                if (c != null && c.slot == s) { used = true; break; }
            if (!used) free = s;
        }
        Rect create = new Rect(body.xMax - 352f, body.y + 344f,
            344f, UxCdFeatureTilesH);
        SelectionRecord("create", create);
        if (MhCreateButton(create, free >= 0 && !csBusy)) { SelectionStartCreate(free); return; }
        // The count text comes from `filled`. Example: three heroes give "1 slot available", four
        // or more give "All slots are taken".
        Text(new Rect(create.x, create.yMax + 10f, create.width, 28f),
            4 - filled == 1 ? "1 slot available"
                : 4 - filled <= 0 ? "All slots are taken"
                : (4 - filled) + " slots available", 19, MhCream, TextAnchor.MiddleCenter);
        Rect foot = new Rect(r.x + 40f, r.yMax - UxDhudWing,
            r.width - 80f, 106f);
        Rect(foot, MhPanel);
        Frame(foot, MhLine, 2f);
        Frame(new Rect(foot.x + 4f, foot.y + 4f,
            foot.width - 8f, foot.height - 8f), MhC("232c40", 1f),
            1f);
        bool prot = Online.Protected;
        MhShield(new Vector2(foot.x + 34f, foot.center.y - 24f),
            4f, prot ? Art.Hex("91d4a5") : MhCream);
        Text(new Rect(foot.x + 104f, foot.y + UxPauseSessionTitle,
            420f, 34f),
            prot ? "Your heroes are protected" : "Protect your heroes",
            25, prot ? Art.Hex("91d4a5") : MhCream,
            TextAnchor.MiddleLeft);
        Text(new Rect(foot.x + 104f, foot.y + 54f,
            460f, UxHdAccount),
            prot ? "Your linked account can recover them anywhere."
                 : "Link an account to recover your progress.",
            17, MhMuted, TextAnchor.MiddleLeft);
        // Link options appear only for an unprotected account that exists.
        if (!prot && Online.Account != null)
        {
            Rect g = new Rect(foot.xMax - 250f, foot.y + 24f,
                226f, 60f);
            Rect e = new Rect(g.x - 248f, g.y, 226f, 60f);
            if (Online.Config.email && MhEmailButton(e))
            {
                // Choosing email closes this modal and opens the protection flow at step 0, with
                // its message, error flag and password cleared and focus set.
                csManageOpen = false; protOpen = true; protStep = 0;
                protMsg = ""; protBad = false; protPass = ""; protFocus = true;
            }
            if (Online.Config.google)
            {
                // Google link preparation is requested on every pass while the button shows. The
                // button reads "..." and does nothing until the link is ready, then arms Google
                // with true, where the sign-in gate uses false.
                Online.PrepareGoogleLink();
                if (GoogleButton(g, Online.GoogleLinkReady ? "Google" : "...")
                    && Online.GoogleLinkReady)
                    Online.ArmGoogle(true);
            }
        }
        if (!string.IsNullOrEmpty(csError))
            Text(new Rect(r.x + 40f, foot.y - 34f,
                r.width - 80f, MobileTrackDivider), csError, 15,
                Art.Hex("ffa18b"), TextAnchor.MiddleCenter);
    }

    /// <summary>
    /// Paints the ornate panel frame: shadow, navy fill, bronze bands with a bevel, inner rules,
    /// four corner brackets, and optionally a crystal shard centred on the top edge.
    /// </summary>
    void MhFrame(Rect r, bool shard = true)
    {
        // Outer frame: bronze bands over a navy panel and an L-shaped bracket
        // at each corner.
        Rect(new Rect(r.x + 6f, r.y + 10f, r.width, r.height),
            new Color(0, 0, 0, 0.55f));                     // soft offset shadow
        Rect(r, MhNavy);
        // Six 14-pixel bands whose white alpha falls from 0.024 to 0.004 lighten the top edge
        // slightly.
        for (int k = 0; k < 6; k++)                          // faint engraving
            Rect(new Rect(r.x, r.y + k * 14f, r.width, 14f),
                new Color(1, 1, 1, 0.004f * (6 - k)));
        Frame(new Rect(r.x - 4f, r.y - 4f, r.width + 8f, r.height + 8f),
            MhInk, 4f);
        Frame(r, MhBronze, 4f);
        // Bevel: a lit brim along the top and left, shaded along the bottom
        // and right.
        Rect(new Rect(r.x, r.y, r.width, 2f), MhBronzeLit);
        Rect(new Rect(r.x, r.y, 2f, r.height), MhBronzeLit);
        Rect(new Rect(r.x, r.yMax - 2f, r.width, 2f), MhBronzeDark);
        Rect(new Rect(r.xMax - 2f, r.y, 2f, r.height), MhBronzeDark);
        Frame(new Rect(r.x + 10f, r.y + 10f,
            r.width - 20f, r.height - 20f), MhLine, 2f);
        Frame(new Rect(r.x + 14f, r.y + 14f,
            r.width - 28f, r.height - 28f), MhDeep, 1f);
        Vector2[] corners = { new Vector2(r.x, r.y), new Vector2(r.xMax, r.y),
                              new Vector2(r.x, r.yMax), new Vector2(r.xMax, r.yMax) };
        // The signs point each bracket inward. Each bracket has a 46x10 horizontal arm and a 10x46
        // vertical arm that start 6 pixels outside the corner. Example: the top-left arm is at (x
        // - 6, y - 6), while a right-side arm starts at xMax + 6 - 46.
        foreach (Vector2 cn in corners)
        {
            float sx = cn.x > r.center.x ? -1f : 1f;
            float sy = cn.y > r.center.y ? -1f : 1f;
            float arm = 46f, th = 10f;
            Rect ha = new Rect(sx > 0 ? cn.x - 6f : cn.x + 6f - arm,
                sy > 0 ? cn.y - 6f : cn.y + 6f - th, arm, th);
            Rect va = new Rect(sx > 0 ? cn.x - 6f : cn.x + 6f - th,
                sy > 0 ? cn.y - 6f : cn.y + 6f - arm, th, arm);
            foreach (Rect leg in new[] { ha, va })
            {
                Rect(new Rect(leg.x - 2f, leg.y - 2f,
                    leg.width + 4f, leg.height + 4f), MhInk);
                Rect(leg, MhBronze);
                Rect(new Rect(leg.x, leg.y, leg.width, 2f),
                    MhBronzeLit);
                Rect(new Rect(leg.x, leg.yMax - 2f, leg.width, 2f),
                    MhBronzeDark);
            }
            Rect(new Rect(cn.x + sx * 6f - 3f + (sx < 0 ? -1f : 0f),
                cn.y + sy * 6f - 3f, 6f, 6f), MhBronzeLit);
        }
        if (!shard) return;
        // Crystal shard atop the frame, a breathing mote above it and a
        // bronze rivet on each side.
        Vector2 tip = new Vector2(r.center.x, r.y + 2f);
        // The shard is built from 2-pixel rows whose half-width narrows with distance from the top
        // edge. Rows above the edge use the lit bronze.
        for (float dy = -26f; dy <= MobileTrackDivider; dy += 2f)
        {
            float w = 34f - Mathf.Abs(dy) * UxHdZoom;
            if (w > 0f)
                Rect(new Rect(tip.x - w, tip.y + dy, w * 2f, 2f), dy < 0f ? MhBronzeLit : MhBronze);
        }
        for (float dy = -22f; dy <= 22f; dy += 2f)
        {
            float w = MobileTrackDivider - Mathf.Abs(dy) * 1.18f;
            if (w > 0f)
                Rect(new Rect(tip.x - w, tip.y + dy, w * 2f, 2f), MhInk);
        }
        // `beat` swings between 0 and 1 about every 2.6 seconds and drives the mote's alpha.
        float beat = (Mathf.Sin(Time.unscaledTime * 2.4f) + 1f) * 0.5f;
        for (float dy = -18f; dy <= UxPauseSessionTitle; dy += 2f)
        {
            float w = 16f - Mathf.Abs(dy) * 0.89f;
            if (w > 0f)
            {
                // The left half of each row is lighter than the right half, and the rows above the
                // edge use lighter violets than those below.
                Rect(new Rect(tip.x - w, tip.y + dy, w, 2f),
                    MhC(dy < 0f ? "c9a6ff" : "7a4ad8", 1f));
                Rect(new Rect(tip.x, tip.y + dy, w, 2f),
                    MhC(dy < 0f ? "a77bff" : "5a2ea8", 1f));
            }
        }
        Rect(new Rect(tip.x - 6f, tip.y - UxSdSep, 4f, 6f),
            new Color(1, 1, 1, 0.55f + beat * 0.45f));   // breathing mote
        Rect(new Rect(tip.x - UxHdAccount - 10f, tip.y - 2f, 10f, 4f), MhBronze);  // flank rivet
        Rect(new Rect(tip.x + UxHdAccount, tip.y - 2f, 10f, 4f), MhBronze);
    }

    /// <summary>
    /// Fills the portrait pane with a campfire backdrop, a vignette and stone steps, then draws the
    /// selected hero on top. The backdrop texture is loaded lazily and the load is retried on each
    /// pass while it is missing.
    /// </summary>
    void MhPortrait(Rect p, Online.CharRow selected)
    {
        Rect(p, MhDeep);
        if (!csCampBackground)
            csCampBackground = Resources.Load<Texture2D>("Art/UI/hero_selection_campfire");
        if (csCampBackground)
        {
            GUI.BeginGroup(p);
            Color oldBackdrop = GUI.color;
            GUI.color = new Color(0.62f, 0.6f, 0.68f, 1f);
            // Covers the pane, then enlarges by 1.35, shifts left by 18 percent of the drawn width
            // and aligns to the bottom. The group clips the overflow. Example: a 400x446 pane with
            // a 1024x1024 texture gives a scale of 0.4355 * 1.35, about 0.588, so about 602x602
            // drawn at (-108, -156).
            float scale = Mathf.Max(p.width / csCampBackground.width,
                p.height / csCampBackground.height) * 1.35f;
            float drawW = csCampBackground.width * scale;
            float drawH = csCampBackground.height * scale;
            GUI.DrawTexture(new Rect(-drawW * 0.18f, p.height - drawH,
                drawW, drawH), csCampBackground);
            GUI.color = oldBackdrop;
            GUI.EndGroup();
        }
        // Eight bands per edge fade from the border inward, darkest at the border.
        for (int k = 0; k < 8; k++)
        {   // vignette
            float fade = (8 - k) / 8f;
            Rect(new Rect(p.x, p.y + k * 10f, p.width, 10f),
                new Color(0, 0, 0, 0.07f * fade));
            Rect(new Rect(p.x, p.yMax - (k + 1) * 10f, p.width,
                10f), new Color(0, 0, 0, 0.05f * fade));
            Rect(new Rect(p.x + k * 8f, p.y, 8f, p.height),
                new Color(0, 0, 0, 0.06f * fade));
            Rect(new Rect(p.xMax - (k + 1) * 8f, p.y, 8f,
                p.height), new Color(0, 0, 0, 0.06f * fade));
        }
        float lx = p.center.x;
        float ground = p.yMax - 22f;
        Color[] slabC = { MhC("3b404c", 1f), MhC("4f5565", 1f),
                          MhC("646b7d", 1f), MhC("7c8498", 1f) };
        float[] slabW = { 300f, 270f, 230f, 180f };
        // Four slabs, each stacked 12 higher and narrower than the one below, with odd slabs
        // offset 8 right. The joint offset k * 7 % 13 gives 0, 7, 1 and 8 for k = 0 to 3.
        for (int k = 0; k < 4; k++)
        {
            Rect slab = new Rect(lx - slabW[k] / 2f + (k % 2 == 0 ? 0 : 8), ground - (k + 1) * 12, slabW[k], 14f);
            Rect(slab, slabC[k]);
            Rect(new Rect(slab.x, slab.y, slab.width, 2f), new Color(1, 1, 1, NpcPromptOutTime));
            for (int q = 1; q < 5; q++)
                Rect(new Rect(slab.x + slab.width * q / 5f + k * 7 % 13, slab.y + 2f, 2f, UxSdSep), new Color(0, 0, 0, 0.25f));
        }
        foreach (float off in new[] { -150f, -120f, 108f, 140f })
            for (int q = 0; q < 3; q++)
                Rect(new Rect(lx + off + q * 5,
                    ground - 8f - (q % 2) * 6, 3f,
                    10 + (q % 2) * 6),
                    MhC(q == 1 ? "7a9a3e" : "56762c", 1f));
        Rect(p, new Color(0, 0, 0, 0));
        Frame(p, MhLine, 2f);
        if (selected == null) return;
        Rect actor = new Rect(p.x + 10f, p.y + 6f,
            p.width - 20f, p.height - 54f);
        // The staged hero texture is requested on every pass and drawn to fit the area. While it
        // is pending, a loading label is shown if the request is still loading.
        Texture stage = csStage.Request(selected, SelectionPixels(actor));
        if (stage) GUI.DrawTexture(actor, stage, ScaleMode.ScaleToFit, true);
        else if (csStage.Loading(selected))
            Text(new Rect(p.x, p.center.y - UxSdSep, p.width, 24f),
                "Loading equipped items...",
                14, MhMuted, TextAnchor.MiddleCenter);
    }

    /// <summary>
    /// Draws a bronze-rimmed plate with a shadow and bevel. It cuts 8x8 navy squares over the
    /// corners for a chamfered look, then centres the label at size 30 when `big` is set, otherwise
    /// 22.
    /// </summary>
    void MhPlaque(Rect r, string label, bool big)
    {
        Rect(new Rect(r.x + 3f, r.y + 5f, r.width, r.height),
            new Color(0, 0, 0, 0.45f));                     // drop shadow
        Rect(r, MhBronzeDark);
        Rect body = new Rect(r.x + 4f, r.y + 4f,
            r.width - 8f, r.height - 8f);
        Rect(body, MhPlate);
        Rect(new Rect(body.x, body.y, body.width, 4f), MhPlateLit);
        Rect(new Rect(body.x, body.yMax - 5f, body.width, 5f), MhPlateDark);
        Frame(new Rect(body.x + 6f, body.y + 6f,
            body.width - UxSdSep, body.height - UxSdSep),
            MhC("b08e5a", 0.7f), 1f);
        Vector2[] legs = { new Vector2(r.x, r.y), new Vector2(r.xMax - 8f, r.y),
                           new Vector2(r.x, r.yMax - 8f),
                           new Vector2(r.xMax - 8f, r.yMax - 8f) };
        foreach (Vector2 lp in legs)
            Rect(new Rect(lp.x, lp.y, 8f, 8f), MhNavy);   // chamfer knock-out
        Text(body, label, big ? 30 : 22, MhPlateInk,
            TextAnchor.MiddleCenter, false);
    }

    /// <summary>
    /// Draws the create button and returns true only for a left click while enabled and hovered. It
    /// sinks 2 pixels while the left button is held, and turns grey when disabled.
    /// </summary>
    bool MhCreateButton(Rect r, bool enabled)
    {
        bool hot = enabled && r.Contains(mouse);
        bool down = hot && GameInput.LMB;
        Rect b = down ? new Rect(r.x, r.y + 2f, r.width, r.height) : r;
        Rect(new Rect(r.x + 3f, r.y + 6f, r.width, r.height),
            new Color(0, 0, 0, 0.45f));
        Rect(b, MhBronzeDark);
        Rect body = new Rect(b.x + 4f, b.y + 4f,
            b.width - 8f, b.height - 8f);
        Rect(body, !enabled ? MhC("8f8a80", 1f) : hot ? MhC("f8e8c2", 1f) : MhPlate);
        Rect(new Rect(body.x, body.y, body.width, 4f),
            enabled ? MhPlateLit : MhC("a8a398", 1f));
        Rect(new Rect(body.x, body.yMax - 5f, body.width, 5f),
            enabled ? MhPlateDark : MhC("6f6a60", 1f));
        Vector2[] cn = { new Vector2(b.x, b.y), new Vector2(b.xMax - 8f, b.y),
                         new Vector2(b.x, b.yMax - 8f),
                         new Vector2(b.xMax - 8f, b.yMax - 8f) };
        foreach (Vector2 a in cn) Rect(new Rect(a.x, a.y, 8f, 8f), MhNavy);
        Rect badge = new Rect(body.x + 22f, body.center.y - 22f,
            44f, 44f);
        Rect(badge, MhPlateInk);                             // ink badge with a plus glyph
        Rect(new Rect(badge.center.x - 3f, badge.y + 10f,
            6f, badge.height - 20f), MhCream);
        Rect(new Rect(badge.x + 10f, badge.center.y - 3f,
            badge.width - 20f, 6f), MhCream);
        Text(new Rect(badge.xMax + 14f, body.y,
            body.xMax - badge.xMax - 22f, body.height),
            "CREATE NEW HERO", 21, MhPlateInk,
            TextAnchor.MiddleCenter, false);
        if (!hot || !clicked || clickButton != 0) return false;
        clicked = false; Sfx.Play("ui", 0.6f, 0.08f);
        return true;
    }
}
}
