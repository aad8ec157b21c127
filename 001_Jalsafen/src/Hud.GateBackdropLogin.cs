/*
 * Draws the sign-in gate: an animated backdrop, the login card, and the first two card steps
 * (identity and password). DrawLogin chooses among several layout routes, then sizes and places
 * the fallback card for the current gateStep. DrawLoginCard sends each step to its own method, and
 * steps change through GateGo. The identity step waits for typing to pause, looks the id up
 * online, and turns the lookup into a status line, a button label and an enabled flag.
 * GateIdentityAdvance then picks the next step from that lookup. Everything runs once per GUI
 * event, so fields such as gateFocus, gateShake and lastGateStatus carry state between frames.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud
    {
        private void DrawGateBackdrop()
        {
            DrawGateBackdrop(true);
        }

        /// <summary>
        /// Paints six horizontal sky bands over the full height VH, a staggered row of 4 px squares
        /// just above each band boundary, and 90 stars. When `shard` is true it also draws the
        /// pixel crystal, its orbiting dots and the title.
        /// </summary>
        private void DrawGateBackdrop(bool shard)
        {
            float t = Time.unscaledTime;
            Color[] skyBands =
            {
                Art.Hex("07060d"), Art.Hex("0d0a1d"), Art.Hex("160f2e"),
                Art.Hex("22143d"), Art.Hex("33184a"), Art.Hex("4a1d52")
            };
            float bandH = VH / skyBands.Length;
            for (int i = 0; i < skyBands.Length; i++)
            {
                // Each band is drawn 1 px taller than bandH so that fractional heights leave no
                // gap between bands.
                Rect(new Rect(0, i * bandH, VW, bandH + 1f), skyBands[i]);
            }
            for (int i = 1; i < skyBands.Length; i++)
            {
                for (float dx = 0; dx < VW; dx += 8)
                {
                    // Squares use the lower band's colour. The x offset alternates 0 and 4 per 8
                    // px step, giving x = 0, 12, 16, 28, 32 and so on.
                    Rect(new Rect(dx + ((int)(dx / 8f) % 2) * 4f, i * bandH - 4f, 4f, 4f), skyBands[i]);
                }
            }
            for (int i = 0; i < 90; i++)
            {
                // Star positions come from fixed multipliers taken modulo the screen size, so
                // every star stays in the same place each frame and only its colour changes.
                float sx = (i * 397) % VW;
                float sy = (i * 211) % (VH * 0.6f);
                // A star shows its bright colour while sin(1.4t + i) > 0.5; offsetting the phase
                // by i spreads the twinkles out.
                bool twinkle = Mathf.Sin(t * 1.4f + i) > 0.5f;
                Rect(new Rect(sx, sy, 4, 4), twinkle ? Art.Hex("fff8e0") : Art.Hex("3a3460"));
            }
            if (!shard)
            {
                return;
            }
            float cx = VW / 2f;
            // The bob is rounded to whole pixels: round(sin * 4) / 4 * 4 yields an integer from -4
            // to 4.
            float cy = 250f + Mathf.Round(Mathf.Sin(t * 1.6f) * 4f) / 4f * 4f;
            float cell = 8f;
            int R = 9;
            for (int row = -R - 4; row <= R; row++)
            {
                // Rows -13 to -1 widen over 12 rows with integer division, for example row -1
                // gives 12 * 9 / 13 = 8. Rows 0 to 9 narrow as 9 - row. Rows of width 0, at -13
                // and 9, are skipped.
                int half = row < 0 ? (R + 4 + row) * R / (R + 4) : R - row;
                if (half <= 0)
                {
                    continue;
                }
                // The highlight row runs from -13 to about 22 and repeats every 1.6 / 0.6, about
                // 2.67 s. Once it passes row 10.2, no row is within 1.2 of it, which leaves a
                // pause before the next sweep.
                float sweep = Mathf.Repeat(t * 0.6f, 1.6f) * (2 * R + 4) - R - 4;
                for (int col = -half; col < half; col++)
                {
                    bool left = col < 0;
                    Color hue = Mathf.Abs(row - sweep) < 1.2f ? Color.white
                        : row < 0 ? (left ? Art.Hex("9ff6ff") : Art.Hex("5fb8ff"))
                        : (left ? Art.Hex("6a4ce0") : Art.Hex("4b2aa0"));
                    Rect(new Rect(cx + col * cell, cy + row * cell, cell, cell), hue);
                }
            }
            for (int i = 0; i < 26; i++)
            {
                float a = i / MobileTrackDivider * Mathf.PI * 2f + t * 0.8f;
                float ox = Mathf.Cos(a) * 190f;
                float oy = Mathf.Sin(a) * 46f;
                // Dots move on a 190 x 46 ellipse and are snapped to a 4 px grid. Dots on the
                // lower half (oy > 0) use alternating bright colours, and those on the upper half
                // use one dim colour.
                Rect(new Rect(Mathf.Round((cx + ox) / 4f) * 4f, Mathf.Round((cy + 20f + oy) / 4f) * 4f, 8, 8),
                    oy > 0 ? (i % 2 == 0 ? Art.Hex("c9a6ff") : Art.Hex("8ff6ff")) : Art.Hex("3a2a70"));
            }
            float sway = Mathf.Round(Mathf.Sin(t * 2f) * 3f);
            PixelFont.Draw(VW / 2f, 50f + sway, "DRARIRA", 9f,
                Art.Hex("ffd34a"), true, true, true);
        }

        /// <summary>
        /// The unified, desk and 03 layouts are tried in that order, and each returns true if it
        /// drew the gate. Only when all decline does the built-in card below run. Card height
        /// depends on the step, for example 392 for step 0 with Google or 306 without.
        /// </summary>
        private void DrawLogin()
        {
            if (UxGateRouted && DrawGateUnified())
            {
                return;
            }
            if (UxGateDeskRouted && DrawGateDesk())
            {
                return;
            }
            if (DrawLogin03())
            {
                return;
            }
            bool mob = TouchControls.Active;
            bool google = Online.GoogleSignInSupported && Online.Config != null && Online.Config.google;
            float ch = gateStep == 0 ? (google ? 392 : 306) : gateStep == 2 ? 588
                : gateStep == 3 ? (codeFor == "reset" ? 552 : 384) : gateStep == 5 ? 320 : 330;
            bool scaledGate = GateArt;
            if (mob)
            {
                // On touch screens the scale is set so the card plus a margin fits, with a floor
                // of 640 or 500 depending on GateArt.
                SetScale(Mathf.Max(scaledGate ? 640f : 500f, ch + (scaledGate ? 200f : 90f)));
            }
            // gateOpenT uses 0 to mean unset and records the time of the first draw.
            if (gateOpenT == 0f)
            {
                gateOpenT = Time.unscaledTime;
            }
            // The shake is a horizontal offset of sin(60t) * 10 * gateShake, and gateShake decays
            // by 2.5 per second. A shake starting at 1 therefore stops after 0.4 s.
            float boxX = gateShake > 0 ? Mathf.Sin(Time.unscaledTime * 60f) * 10f * gateShake : 0f;
            gateShake = Mathf.Max(0f, gateShake - GuiDt * 2.5f);
            float boxY = mob ? Mathf.Max(UxSdSep, Mathf.Round((VH - ch) / 2f + (scaledGate ? 70f : UxPauseSessionTitle)))
                : scaledGate ? Mathf.Round(Mathf.Clamp(VH - ch - 50f, 300f, 430f))
                : ch > UxDcDeskH ? 382 : 410;
            // On touch the card is pushed up so its bottom stays 8 px inside the screen, but its
            // top never goes above y = 8.
            if (mob && boxY + ch > VH - 8f)
            {
                boxY = Mathf.Max(8f, VH - 8f - ch);
            }
            float boxX0 = scaledGate && !mob ? Mathf.Round(Mathf.Max(70f, VW * 0.27f - 260f))
                : VW / 2f - 260f;
            Rect r = new Rect(boxX0 + boxX, boxY, UxDcDeskH, ch);
            if (scaledGate)
            {
                DrawGateScene(mob, r);
                MhFrame(new Rect(r.x - 10f, r.y - 10f, r.width + 20f, r.height + 20f), true);
            }
            else
            {
                DrawGateBackdrop(!mob);
                if (mob && boxY > UxTabsButtonH)
                {
                    PixelFont.Draw(VW / 2f, boxY - 40f, "DRARIRA", ToastLife, Art.Hex("bff8ff"), true, true, true);
                }
                Frame(new Rect(r.x - 4, r.y - 4, r.width + 8, r.height + 8), new Color(0.72f, 0.48f, 1f, 0.28f), 2f);
                Panel(r, 0.95f);
            }
            // gateStyle is only true while the card draws. The finally block resets it even if
            // drawing throws, so no later widget inherits the gate style.
            gateStyle = scaledGate;
            try
            {
                DrawLoginCard(r, google, mob);
            }
            finally
            {
                gateStyle = false;
            }
        }

        private void DrawLoginCard(Rect r, bool google, bool phone)
        {
            // Enter is a Return or keypad Enter key-down, or a mobile enter. Because && binds
            // before ||, TakeMobileEnter is only called when no key-down Enter is seen. The result
            // is then masked by GUI.enabled.
            bool enter = Event.current.type == EventType.KeyDown
                && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter)
                || TakeMobileEnter();
            enter &= GUI.enabled;
            float x = r.x + UxHdAccount;
            float w = r.width - 60;
            // Steps 0 to 4 each have their own method; any other value, including 5, shows the
            // Google step.
            switch (gateStep)
            {
                case 0: GateWho(r, x, w, enter, google); break;
                case 1: GatePassword(r, x, w, enter); break;
                case 2: GateSignup(r, x, w, enter); break;
                case 3: GateCode(r, x, w, enter); break;
                case 4: GateRecover(r, x, w, enter); break;
                default: GateGoogle(r, x, w); break;
            }
            // On every step except Google, the guest button cancels any pending Google sign-in
            // before switching to guest play.
            if (gateStep != 5 && Button(new Rect(r.xMax - 210f, r.yMax - 46, 180, UxHdAccount),
                "play as guest", 13, true))
            {
                Online.CancelGoogle();
                Online.PlayAsGuest();
            }
            Color dot = Online.ServerUp ? GMint : GRed;
            Rect(new Rect(r.x + UxHdAccount, r.yMax - 36, 10, 10), dot);
            Text(new Rect(r.x + 46, r.yMax - 42, 220, 20), Online.ServerUp ? "rift online" : "rift offline", 13, dot, TextAnchor.UpperLeft, true);
        }

        private void GateWho(Rect r, float x, float w, bool enter, bool google)
        {
            // With gate03Style the whole step is drawn by GateWho03 instead.
            if (gate03Style)
            {
                GateWho03(r, enter, google);
                return;
            }
            PixelFont.Draw(r.center.x, r.y + 22f, "WHO ENTERS THE RIFT?", 2.4f, GGold, true, true, true);
            Text(new Rect(r.x, r.y + 50, r.width, 22), "Your hero name or email. New here? Forge a hero in a minute.", 15, GDim, TextAnchor.MiddleCenter, true);
            float top = r.y + UxCdFeatureTilesH;
            if (google)
            {
                // Continue with Google arms the Google sign-in and jumps to step 5, returning
                // before the text field is drawn this pass.
                if (GoogleButton(new Rect(x, top, w, 50f), "Continue with Google"))
                {
                    Online.ArmGoogle(false);
                    GateGo(5);
                    return;
                }
                top += 62f;
                Color line = new Color(1f, 1f, 1f, NpcPromptOutTime);
                Rect(new Rect(x, top + 10f, w / 2f - MobileTrackDivider, 1f), line);
                Rect(new Rect(x + w / 2f + MobileTrackDivider, top + 10f, w / 2f - MobileTrackDivider, 1f), line);
                Text(new Rect(x, top, w, 20f), "or", 14, GDim, TextAnchor.MiddleCenter, true);
                top += 24f;
            }
            GUI.SetNextControlName("gid");
            // The value from before the edit lets GateIdentityPoll detect a change made in this
            // pass.
            string before = gateId;
            gateId = TF(new Rect(x, top, w - 60, 46), gateId, 64, MobileText.Kind.Email, "gid", false, null);
            if (Button(new Rect(x + w - UxTabsButtonH, top, UxTabsButtonH, 46), "?", 22, true))
            {
                gateId = RandomName();
            }
            if (gateFocus)
            {
                GUI.FocusControl("gid");
                gateFocus = false;
            }
            GateIdentityPoll(before);
            string st;
            Color sc;
            string btn;
            bool ok;
            bool nativeGoogleOnly;
            GateIdentityState(google, out st, out sc, out btn, out ok, out nativeGoogleOnly);
            Text(new Rect(x, top + 54, w, nativeGoogleOnly ? 40 : VipGlyphSize07), st, nativeGoogleOnly ? 14 : 16, sc, TextAnchor.UpperLeft, true);
            // The button advances only while `ok`; Enter does the same, so a disabled button
            // cannot be bypassed from the keyboard.
            if (Button(new Rect(x, top + (nativeGoogleOnly ? 102 : 88), w, UxTabsButtonH), btn, 18, ok) || enter && ok)
            {
                GateIdentityAdvance(nativeGoogleOnly);
            }
        }

        /// <summary>
        /// Debounces lookups. Any change to the trimmed id clears the previous result and schedules
        /// a check 0.30 s later, so quick typing keeps pushing the check back. A single lookup
        /// fires only for a well-formed name or email not already checked, and gateCheckAt = -1
        /// stops repeats. The callback keeps a result only if the field still holds the id that was
        /// asked about.
        /// </summary>
        private void GateIdentityPoll(string before)
        {
            string after = (gateId ?? "").Trim();
            if (after != (before ?? "").Trim())
            {
                gateLook = null;
                gateChecked = "";
                gateCheckAt = Time.unscaledTime + 0.30f;
            }
            if ((after.Contains("@") ? IsMail(after) : IsName(after)) && gateChecked != after && gateCheckAt > 0
                && Time.unscaledTime > gateCheckAt)
            {
                gateCheckAt = -1f;
                string asked = after;
                Online.LookupId(asked, (Online.Lookup l) =>
                {
                    if ((gateId ?? "").Trim() == asked)
                    {
                        gateLook = l;
                        gateChecked = asked;
                    }
                });
            }
        }

        /// <summary>
        /// Turns the trimmed id and lookup into a status text, colour, button label and enabled
        /// flag. The first matching case wins, in this order: empty, malformed, awaiting lookup,
        /// rejected, Google-only where this app cannot do Google, Google-only, existing, email
        /// without email sign-up, and free. Whatever the case, `ok` is forced false while
        /// Online.Busy.
        /// </summary>
        private void GateIdentityState(bool google, out string st, out Color sc, out string btn, out bool ok, out bool nativeGoogleOnly)
        {
            string after = (gateId ?? "").Trim();
            bool stateMail = after.Contains("@");
            bool stateValid = stateMail ? IsMail(after) : IsName(after);
            sc = GDim;
            btn = "NEXT";
            ok = false;
            // This is true for an existing account with Google and no password, on a build where
            // Google sign-in is unsupported. The only way in is then to set a password through the
            // email code flow.
            nativeGoogleOnly = !Online.GoogleSignInSupported
                && gateLook != null
                && gateLook.exists
                && !gateLook.password
                && gateLook.google;
            if (after.Length == 0)
            {
                st = "";
            }
            else if (!stateValid)
            {
                // Examples: "ab" gives "a little longer...", a 17-character name gives "16
                // characters at most", and "a-b" gives the allowed-characters hint.
                st = stateMail ? "that email looks incomplete..."
                    : after.Length < 3 ? "a little longer..."
                    : after.Length > 16 ? "16 characters at most" : "only letters, numbers and _";
                sc = GRed;
            }
            else if (gateLook == null)
            {
                st = Online.ServerUp ? "reading the rift..." : "rift unreachable - play as a guest";
                sc = Online.ServerUp ? GDim : GRed;
            }
            else if (!gateLook.valid)
            {
                st = gateLook.blocked ? "that name is not allowed" : "that does not look right";
                sc = GRed;
            }
            else if (nativeGoogleOnly)
            {
                st = Online.Config.email
                    ? "Google sign-in is unavailable in this app.\nSet a DrariRa password with an email code."
                    : "Google sign-in is unavailable in this app.\nEmail recovery is unavailable right now.";
                sc = GGold;
                btn = "SET A DRARIRA PASSWORD";
                ok = Online.Config.email;
            }
            else if (gateLook.exists && !gateLook.password && gateLook.google)
            {
                // `ok` stays false here, so the only route forward is the Google button.
                st = google ? "this hero signs in with Google - use the Google button" : "this hero signs in with Google";
                sc = GGold;
            }
            else if (gateLook.exists)
            {
                st = stateMail ? "welcome back" : "welcome back, " + gateLook.name;
                sc = GGold;
                btn = stateMail ? "SIGN IN" : "THAT'S ME";
                ok = true;
            }
            else if (stateMail && !Online.Config.email)
            {
                // `ok` stays false, so an email cannot start sign-up while Config.email is off,
                // but a hero name still can.
                st = "email sign-up opens soon - type a hero name";
            }
            else
            {
                st = stateMail ? "new here? let's forge your hero" : "this name is free - claim it!";
                sc = GMint;
                btn = stateMail ? "CREATE MY HERO" : "CLAIM IT";
                ok = true;
            }
            ok = ok && !Online.Busy;
        }

        /// <summary>
        /// Does nothing while busy or before a lookup result exists. A Google-only account with no
        /// native support goes to recovery (step 4) with the id filled in. An existing account goes
        /// to password (step 1) as a sign-in. A new id goes to sign-up (step 2) with the name or
        /// email prefilled and a name check due at once, or, if email is off, to step 1 with
        /// gateExists false so the password step claims the name.
        /// </summary>
        private void GateIdentityAdvance(bool nativeGoogleOnly)
        {
            if (Online.Busy || gateLook == null)
            {
                return;
            }
            string after = (gateId ?? "").Trim();
            bool stateMail = after.Contains("@");
            if (nativeGoogleOnly)
            {
                gateExists = false;
                gateRecover = after;
                GateGo(4);
            }
            else if (gateLook.exists)
            {
                gateExists = true;
                gateName = stateMail ? after : gateLook.name;
                loginPass = "";
                GateGo(1);
            }
            else if (Online.Config.email)
            {
                gateName = stateMail ? "" : gateLook.name;
                gateEmail = stateMail ? after : "";
                signupPass = "";
                signupPass2 = "";
                nameLook = null;
                nameChecked = "";
                nameCheckAt = Time.unscaledTime;
                GateGo(2);
            }
            else
            {
                gateExists = false;
                gateName = gateLook.name;
                loginPass = "";
                GateGo(1);
            }
        }

        /// <summary>
        /// Serves two cases. Signing in needs any non-empty password. Claiming a new name needs at
        /// least 8 characters and shows a strength meter plus a countdown. Online.Login gets
        /// !gateExists as its third argument, so a claim asks for the account to be created.
        /// </summary>
        private void GatePassword(Rect r, float x, float w, bool enter)
        {
            GateHeading(r, 22f, gateExists ? "WELCOME BACK" : "FORGE YOUR KEY", 2.4f);
            if (gateName.Contains("@"))
            {
                Text(new Rect(r.x, r.y + 44, r.width, 24), gateName, 17, GCyan, TextAnchor.MiddleCenter, true);
            }
            else if (gate03Style)
            {
                Gate03Text(new Rect(r.x + 20, r.y + MobileTouch, r.width - 40, 25), gateName, 20f,
                    Gate03Ivory, TextAnchor.MiddleCenter, false);
            }
            else
            {
                PixelFont.Draw(r.center.x, r.y + UxTabsButtonH, gateName.ToUpperInvariant(), 2.2f, GCyan, true, true, true);
            }
            Text(new Rect(x, r.y + 80, w, 16), "PASSWORD", 12, GDim, TextAnchor.UpperLeft, true);
            loginPass = PassInput(new Rect(x, r.y + 98, w, 46), loginPass, "gpass");
            if (gateFocus)
            {
                GUI.FocusControl("gpass");
                gateFocus = false;
            }
            int len = (loginPass ?? "").Length;
            int min = gateExists ? 1 : 8;
            if (!gateExists)
            {
                PassMeter(new Rect(x, r.y + UxDhudWing, w, 8), len);
            }
            string st = Online.Status;
            if (string.IsNullOrEmpty(st) && !gateExists && len > 0 && len < 8)
            {
                // Countdown example: a 5-character new password gives "3 more to forge the key".
                st = (8 - len) + " more to forge the key";
            }
            // Status colour: text starting with "Welcome" is a success, busy or countdown text is
            // neutral, and anything else is shown as an error.
            Color sc = st.StartsWith("Welcome") ? GMint : Online.Busy || st.Contains("more to") ? GDim : GRed;
            Text(new Rect(x, r.y + (gateExists ? 152 : 160), w, 22), st, 16, sc, gate03Style ? TextAnchor.MiddleCenter : TextAnchor.UpperLeft, true);
            bool ok = len >= min && !Online.Busy;
            if (Button(new Rect(x, r.y + 186, w, UxTabsButtonH), Online.Busy ? "OPENING THE GATE..." : gateExists ? "ENTER" : "CLAIM & ENTER", 18, ok) || enter && ok)
            {
                Online.Login(gateName, loginPass, !gateExists);
            }
            if (Button(new Rect(x, r.y + 246, UxDhudWing, UxHdAccount), "< not me", 13, true))
            {
                GateGo(0);
            }
            if (gateExists && Online.Config.email && Button(new Rect(r.xMax - 210f, r.y + 246, 180f, UxHdAccount), "forgot password?", 13, true))
            {
                gateRecover = gateName;
                GateGo(4);
            }
            // Comparing with lastGateStatus means the card shakes once when a new error status
            // appears, not on every frame it stays shown.
            if (!Online.Busy && !string.IsNullOrEmpty(Online.Status) && !Online.Status.StartsWith("Welcome") && lastGateStatus != Online.Status)
            {
                gateShake = 1f;
            }
            lastGateStatus = Online.Status;
        }
    }
}
