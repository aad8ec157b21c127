/*
 * Draws the account popup that asks a guest to save their hero or a signed-in player to add a
 * Google or email sign-in, and turns its presses into account calls; it also draws the gate
 * screen's animated art, its buttons and the timed fade out of the gate. DrawEmailPopup62 runs
 * each GUI frame. It changes the virtual scale for the card and restores it in a finally block,
 * picks one of four views from account state and the shared ep62Email/protStep fields, and keeps
 * the typed email, password and code in prot* fields between frames. Gate03PresentationPending
 * starts the exit; Gate03DrawArrival and Gate03ArrivalLocked then cover the 0.58 to 0.82 second
 * window after it.
 */
using UnityEngine;

namespace Jalsafen
{
public partial class Hud
{
    /// <summary>
    /// Returns true when the card took over the frame, so the caller draws nothing else, and false
    /// when no card is shown. Fixture mode skips every live account check, always offers Google and
    /// never offers Apple.
    /// </summary>
    bool DrawEmailPopup62(Player p)
    {
        if (Game.ChoosingClass) return false;
        bool fx = Ep62Fixture;
        // Non-touch builds draw the card only while a fixture is shown.
        if (!TouchControls.Active && !fx) return false;
        // A guest who has not signed in gets the save flow; everyone else gets the protect flow.
        bool starter = Online.Guest && !Online.SignedIn;
        // A card that was not drawn for a few frames reopens on its first page.
        if (Time.frameCount - ep62Frame > 2 && !fx)
        {
            // Dropping back to the choose page also cancels a Google link that a signed-in player
            // left waiting.
            ep62Email = false;
            if (!starter && Ep62LinkWaiting) Ep62CancelWait();
        }
        // The gap check above depends on this being stamped on every drawn frame: last drawn on
        // frame 100 and drawn again on frame 104 gives a gap of 4, which resets the card.
        ep62Frame = Time.frameCount;
        if (!fx)
        {
            // The card cannot act for a guest in trial or whose player converts to false, nor for
            // an account that is signed out, missing or already protected. It hides the native
            // buttons, closes the link UI and still returns true.
            if (starter
                    ? Game.Trial || !(bool)p
                    : !Online.SignedIn || Online.Account == null || Online.Protected)
            {
                Ep62PlaceNative(default(Rect), default(Rect),
                    false, starter, false);
                CloseEmailLinkUi08();
                return true;           // modal blocks the world
            }
            // Ep62GuestFlowRunning returns false, so this hand-off to the gate does not run here.
            if (starter && Ep62GuestFlowRunning)
            {
                Ep62GuestToGate(p);
                return true;
            }
        }
        bool appleOffered = !fx && Ep62AppleOffered(starter);
        bool googleOffered = fx || Ep62GoogleOffered(starter);
        bool hasPass = Online.Account != null && Online.Account.password;
        bool waiting = !fx && !starter && Ep62LinkWaiting;
        bool reauth = !fx && !starter && !waiting && Ep62Reauth;
        string providerState = null;
        // A signed-in player with no provider to pick skips the choose page and goes straight to
        // the email form.
        if (!starter && !appleOffered && !googleOffered) ep62Email = true;
        // Order matters: waiting or reauth wins first, guests always see Choose, and the email
        // form shows only after email was picked, as Email while protStep is 0 and as Code after
        // that.
        var view = waiting || reauth ? EmailPopupLayout62.View.Wait
            : starter ? EmailPopupLayout62.View.Choose
            : !ep62Email ? EmailPopupLayout62.View.Choose
            : protStep == 0 ? EmailPopupLayout62.View.Email
            : EmailPopupLayout62.View.Code;
        var safe = SafeFrame.Frame;
        // The world height is saved before SetScale so the finally block can put it back; if it is
        // not positive, WorldH is used instead.
        float worldHeight = VH;
        float pixelRatio = safe.height / PauseDisplayMetrics.PixelRatio;
        // Example: a safe frame 800 wide and 1600 high at pixel ratio 2 gives 800. That is at
        // least 264, but 800*800/1600 is 400, below 500.5, so the value becomes 500.5*1600/800 =
        // 1001.
        if (!float.IsFinite(pixelRatio) || pixelRatio < 264f) pixelRatio = 264f;
        // Fit the vertical safe band, then widen to the minimum aspect.
        if (safe.width * pixelRatio / safe.height
                < 500.5f) {
            pixelRatio = 500.5f * safe.height / safe.width;
        }
        SetScale(pixelRatio);
        try
        {
            // Ep62RetryOffered returns true, so outside fixtures the layout always reserves two
            // action slots.
            int actions = reauth || (!fx && Ep62RetryOffered) ? 2 : 1;
            var lay = EmailPopupLayout62.Compute(VW, VH, view,
                appleOffered, googleOffered, hasPass, actions, 0f);
            // Dims the whole virtual screen, then calls Block on the same rect before any card
            // control is drawn.
            Rect(new Rect(0, 0, VW, VH), new Color(.02f, .015f, .06f, .5f));
            Block(new Rect(0, 0, VW, VH));
            var card = Ep62R(lay.card);
            // Shadow offset 2 right and 4 down, then the bordered plate, then a faint highlight
            // line along the top edge.
            Ep62Facet(new Rect(card.x + 2, card.y + 4, card.width, card.height),
                new Color(0, 0, 0, .4f), 10f);
            Ep62Plate(card, Ep62Edge, Ep62Navy, 10f, 2f);
            Ep62Fill(new Rect(card.x + 12, card.y + 3, card.width - 24, 1),
                new Color(.8f, .7f, 1f, .22f));
            Shield(card.x + 16, card.y + 11, 2f, starter ? GGold : Ep62Violet);
            var rule = Ep62R(lay.rule);
            Ep62Fill(rule, new Color(Ep62Violet.r, Ep62Violet.g, Ep62Violet.b, .38f));
            // Five 2-unit strips with half-widths 2, 4, 6, 4 and 2 stack into a small diamond at
            // the centre of the rule.
            for (int z = -2; z <= 2; z++)
            {
                float hw = 6 - Mathf.Abs(z) * 2;
                Ep62Fill(new Rect(rule.center.x - hw, rule.y + z * 2f, hw * 2, 2f), Ep62Violet);
            }
            // When Ep62Act handles "close", only CloseEmailLinkUi08 runs. Otherwise a pending link
            // is cancelled and the native buttons are hidden as well.
            if (Ep62Close(lay))
            {
                if (!Ep62Act("close"))
                {
                    if (waiting) Ep62CancelWait();
                    Ep62PlaceNative(default(Rect), default(Rect), false, starter, false);
                }
                CloseEmailLinkUi08();
                return true;
            }
            // Outside the choose view the native buttons are hidden on every frame.
            if (view != EmailPopupLayout62.View.Choose && !fx)
                Ep62PlaceNative(default(Rect), default(Rect), false, starter, false);
            if (view == EmailPopupLayout62.View.Choose)
            {
                Ep62Title(lay.title, starter ? "SAVE YOUR HERO" : "PROTECT YOUR HERO");
                Ep62Text(Ep62R(lay.sub),
                    starter ? "Create a free account to keep this hero."
                    : "Add a sign-in to recover your account.",
                    14, Ep62Body, TextAnchor.MiddleCenter, false, false);
                if (!fx) Ep62ProvidersTick(starter);
                if (!fx && Ep62NativeButtons)
                {
                    // Ep62NativeButtons returns false, so this branch is not taken and the drawn
                    // Google button below is used instead.
                    var ar = Ep62R(lay.apple);
                    var gr = Ep62R(lay.google);
                    Ep62PlaceNative(!lay.apple.Empty ? AuthPixels21(ar) : default(Rect),
                        !lay.google.Empty ? AuthPixels21(gr) : default(Rect),
                        true, starter, !Online.Busy);
                    // The native buttons take these presses.
                    if (!lay.apple.Empty && ar.Contains(mouse) || !lay.google.Empty && gr.Contains(mouse))
                        clicked = false;
                }
                else if (googleOffered)
                {
                    bool ready = fx || Ep62GoogleReady(starter);
                    // The label says Google is still preparing until it is ready, and the button
                    // stays disabled until then.
                    if (Ep62Button(lay.google, ready ? "Continue with Google" : "Preparing Google...",
                            2, ready && !Online.Busy))
                    {
                        if (!Ep62Act("google", starter ? null : "waiting"))
                        {
                            // A guest arms Google, goes to the gate on page 5 and returns at once,
                            // so the rest of the card is not drawn this frame.
                            if (starter)
                            {
                                Ep62GooglePress(true);
                                Ep62GuestToGate(p);
                                GateGo(5);
                                return true;
                            }
                            Ep62GooglePress(false);
                        }
                    }
                }
                // The email button gets the primary style only when the layout has neither
                // provider button.
                bool pri = lay.apple.Empty && lay.google.Empty;
                if (Ep62Button(lay.email, starter ? "Use email" : "Link email", pri ? 1 : 0,
                        !Online.Busy))
                {
                    if (!Ep62Act("email", starter ? null : (hasPass ? "email" : "email1")))
                    {
                        // A signed-in player stays on the card, which switches to a fresh email
                        // form with the message cleared.
                        if (starter)
                        {
                            Ep62GuestToGate(p);
                            // Straight into the email form.
                            mobileEmailChoice21 = true;
                            // A guest is sent to gate page 0 with the email choice set.
                            mobileAuthFocus21 = 0;   // email field first
                            GateGo(0); return true;
                        }
                        else { ep62Email = true; protStep = 0; protMsg = ""; protBad = false; }
                    }
                }
                var er = Ep62R(lay.email);
                // The mail icon is drawn after the button so it sits on top: ink on the primary
                // style, ivory otherwise.
                Ep62Mail(er.x + 16, er.center.y - 8, 2f,
                    pri ? Ep62Ink : new Color(Ep62Ivory.r, Ep62Ivory.g, Ep62Ivory.b, .9f));
                bool waitErr = false;
                // Ep62ProviderStatus returns null and no error, so the default line for the flow
                // is shown.
                string status = fx ? providerState : Ep62ProviderStatus(starter, out waitErr);
                if (providerState != null) waitErr = true;
                if (string.IsNullOrEmpty(status))
                    status = starter ? "Your hero and progress come with you."
                        : "Lost your password? This brings you back.";
                Ep62Text(Ep62R(lay.status), status, 13, waitErr ? GRed : GDim,
                    TextAnchor.MiddleCenter, false, false);
            }
            else if (view == EmailPopupLayout62.View.Email)
            {
                Ep62Title(lay.title, "LINK YOUR EMAIL");
                // Input is capped at 254 characters for the email and 128 for the password.
                protEmail = Ep62Field(lay.fields[0], protEmail, "pemail", "Email",
                    MobileText.Kind.Email, 254, false, out bool emTap);
                bool pwTap = false;
                if (hasPass)
                    protPass = Ep62Field(lay.fields[1], protPass, "ppass", "Your password",
                        MobileText.Kind.Password, 128, true, out pwTap);
                string em = (protEmail ?? "").Trim();
                // The address must pass IsMail, and an account that has a password must also type
                // one.
                bool valid = IsMail(em) && (!hasPass || (protPass ?? "").Length > 0);
                bool canSend = valid && !Online.Busy;
                // Submitting a valid email while the password is still empty moves on to the password.
                if (emTap && hasPass && IsMail(em) && (protPass ?? "").Length == 0)
                    MobileText.Open("ppass", Loc.T("Your password"), protPass, MobileText.Kind.Password, 128);
                // An error or result message takes priority, then the busy state, then the hint.
                string al = !string.IsNullOrEmpty(protMsg) ? protMsg
                    : (Online.Busy ? "Sending code"
                        : "We'll send a 6-digit code to confirm it's yours.");
                Ep62Text(Ep62R(lay.status), al, 13,
                    (!string.IsNullOrEmpty(protMsg) && protBad) ? GRed : GDim,
                    TextAnchor.MiddleCenter, false, true);
                // Back returns to the choose page only when a provider was offered. Otherwise the
                // email form is the first page, so the same button closes the card.
                bool email0 = appleOffered || googleOffered;
                if (Ep62Button(lay.actions[0], email0 ? "Back" : "Close", 0, !Online.Busy)
                    && !Ep62Act("back", "account"))
                {
                    if (email0) { MobileText.Close(); ep62Email = false; protMsg = ""; protBad = false; }
                    else { CloseEmailLinkUi08(); return true; }
                }
                // Submitting either field sends the code just like the button does, but only when
                // sending is allowed.
                if (Ep62Button(lay.actions[1],
                        Online.Busy ? "Sending code" : "Send code", 1, canSend)
                    || ((emTap || pwTap) && canSend))
                {
                    if (!Ep62Act("send", "code"))
                    {
                        MobileText.Close(); protMsg = ""; protBad = false;
                        SendLinkCode(em);
                    }
                }
            }
            else if (view == EmailPopupLayout62.View.Code)
            {
                Ep62Title(lay.title, "CHECK YOUR INBOX");
                Ep62Text(Ep62R(lay.sub),
                    Loc.T("Enter the code we sent to") + " " + (protEmail ?? "").Trim(),
                    14, Ep62Body, TextAnchor.MiddleCenter, false, false, false);
                bool autoCode;
                // Ep62Code returns the edited code and reports through autoCode whether the field
                // asked to submit.
                protCode = Ep62Code(lay.code, protCode, out autoCode);
                bool full = protCode.Length == 6;
                bool canConfirm = full && !Online.Busy;
                // A full code confirms on its own once per entered value.
                bool autoSub = !fx && full && protCode != protLastAuto && !Online.Busy;
                string codeStatus = !string.IsNullOrEmpty(protMsg) ? protMsg
                    : Online.Busy ? "Verifying code"
                    : lay.compact ? Loc.T("Enter the code we sent to") + " " + (protEmail ?? "").Trim() : "";
                bool codeError = !string.IsNullOrEmpty(protMsg) && protBad;
                Ep62Text(Ep62R(lay.status), codeStatus, 13,
                    codeError ? GRed : GDim,
                    TextAnchor.MiddleCenter, false, false,
                    !string.IsNullOrEmpty(protMsg) || Online.Busy);
                if (Ep62Button(lay.actions[0], "Change email", 0, !Online.Busy)
                    && !Ep62Act("change", hasPass ? "email" : "email1"))
                { MobileText.Close(); protStep = 0; protMsg = ""; protBad = false; }
                // The countdown starts at protCodeAt. For example, 12.4 seconds after sending,
                // 17.6 remain and the button reads "Resend in 18s".
                float resendLeft = 30f - (Time.unscaledTime - protCodeAt);
                if (Ep62Button(lay.actions[1],
                        resendLeft > 0 ? "Resend in " + Mathf.CeilToInt(resendLeft) + "s" : "Resend code", 0,
                        resendLeft <= 0 && !Online.Busy)
                    && !Ep62Act("resend"))
                    { MobileText.Close(); SendLinkCode((protEmail ?? "").Trim()); }
                // The code is confirmed by the button, by a submit from the field, or by the
                // automatic rule above.
                if ((Ep62Button(lay.actions[2], "Confirm", 1, canConfirm)
                    || (autoCode && canConfirm) || autoSub)
                    && !Ep62Act("confirm"))
                {
                    // Recording the submitted code keeps the auto-confirm from firing again on
                    // later frames while the request is pending. After a failure the code is
                    // cleared, so typing a new code triggers it again. Retyping the same code
                    // needs the Confirm button.
                    MobileText.Close(); protLastAuto = protCode;
                    // On success protOpen is cleared. On failure the server detail, or "Wrong
                    // code.", is shown in red and the code field is emptied.
                    Online.Call("/api/account/email/verify", new Online.Body
                    {
                        email = (protEmail ?? "").Trim(), code = protCode
                    }, r =>
                    {
                        if (r.ok) protOpen = false;
                        else { protMsg = r.detail ?? "Wrong code."; protBad = true; protCode = ""; }
                    });
                }
            }
            else
            {
                // Ep62Reauth returns false, so this branch is not reached here.
                if (reauth)
                {
                    Ep62Title(lay.title, "SIGN IN AGAIN");
                    Ep62Text(Ep62R(lay.status),
                        "Sign in again before connecting.",
                        14, Ep62Body, TextAnchor.MiddleCenter, false, true);
                    if (Ep62Button(lay.actions[0], "Back", 0, true)) Ep62DismissReauth();
                    if (Ep62Button(lay.actions[1], "Sign out to sign in again", 1, !Online.Busy))
                    {
                        // The card closes before signing out, and the method returns so nothing
                        // else is drawn after the sign-out.
                        CloseEmailLinkUi08();
                        Ep62SignOutToReauth();
                        return true;
                    }
                    return true;
                }
                bool blocked = false;
                Ep62Title(lay.title, fx ? "FINISH IN THE GOOGLE WINDOW" : Ep62WaitTitle);
                // blocked turns the text red when the browser popup was blocked.
                string wait = fx ? "Choose your Google account in the popup." : Ep62WaitText(out blocked);
                Ep62Text(Ep62R(lay.status), wait, 14,
                    blocked ? GRed : Ep62Body, TextAnchor.MiddleCenter, false, true);
                // The link is kept prepared while waiting, so Try again can turn ready.
                if (!fx) Ep62ProvidersTick(false);
                if (Ep62Button(lay.actions[0], "Cancel", 0, true)
                    && !Ep62Act("cancel", "account"))
                {
                    Ep62CancelWait();
                }
                // Try again shows only when the layout has a second slot. It is always enabled in
                // a fixture; otherwise it needs a ready link and an idle connection.
                if (lay.actionCount > 1
                    && Ep62Button(lay.actions[1], "Try again",
                        1, fx || Ep62RetryReady && !Online.Busy))
                {
                    if (!Ep62Act("retry")) Ep62Retry();
                }
            }
            return true;
        }
        finally { SetScale(worldHeight > 0f ? worldHeight : WorldH); }
    }

    public static void QaEmailPopup62(string state)
    {
    }

    /// <summary>
    /// Always false, so the Choose view always draws its own buttons.
    /// </summary>
    bool Ep62NativeButtons { get { return false; } }

    bool Ep62AppleOffered(bool guest)
    {
        return false;
    }

    /// <summary>
    /// Google needs the server config to enable it, and a guest also needs platform support for
    /// Google sign-in.
    /// </summary>
    bool Ep62GoogleOffered(bool guest)
    {
        if (Online.Config == null || !Online.Config.google) return false;
        return !guest || Online.GoogleSignInSupported;
    }

    // Signed-in players get the link prepared ahead of the press.
    void Ep62ProvidersTick(bool guest)
    {
        if (!guest) Online.PrepareGoogleLink();
    }

    // A guest may press before anything is prepared.
    bool Ep62GoogleReady(bool guest) { return guest || Online.GoogleLinkReady; }
    /// <summary>
    /// A guest arms Google with false even if nothing is prepared yet. A signed-in player arms with
    /// true only once the link is ready, so an early press does nothing.
    /// </summary>
    void Ep62GooglePress(bool guest)
    {
        if (guest) Online.ArmGoogle(false);
        else if (Ep62GoogleReady(false)) Online.ArmGoogle(true);
    }

    private void Ep62PlaceNative(Rect applePixels, Rect googlePixels, bool visible, bool guest, bool enabled)
    {
    }

    void Ep62HideNative() { }

    bool Ep62GuestFlowRunning { get { return false; } }

    /// <summary>
    /// The card stays in its wait view for as long as Online reports a Google link in progress.
    /// </summary>
    bool Ep62LinkWaiting { get { return Online.GoogleLinking; } }
    string Ep62WaitTitle
    {
        get
        {
            return "FINISH IN THE GOOGLE WINDOW";
        }
    }
    /// <summary>
    /// Reports through bad whether the popup was blocked, and picks the matching advice.
    /// </summary>
    string Ep62WaitText(out bool bad)
    {
        bad = Online.PopupBlocked();
        if (bad) return "Your browser blocked the popup - try again below.";
        return "Finish in your browser, then come back to the game.";
    }
    bool Ep62RetryOffered { get { return true; } }
    bool Ep62RetryReady { get { return Online.GoogleLinkReady; } }
    /// <summary>
    /// Does nothing until the link is ready again.
    /// </summary>
    void Ep62Retry()
    {
        if (Online.GoogleLinkReady) Online.ArmGoogle(true);
    }
    void Ep62CancelWait()
    {
        Online.CancelGoogle();
    }

    /// <summary>
    /// Always null with no error, so the caller falls back to its default status line.
    /// </summary>
    string Ep62ProviderStatus(bool guest, out bool bad)
    {
        bad = false;
        return null;
    }

    bool Ep62Reauth { get { return false; } }

    void Ep62DismissReauth() { }

    void Ep62SignOutToReauth()
    {
    }

    // Gate art: background picture and logo, loaded once.
    static bool GateArt
    {
        // The load runs only once: gateArtTried stays true even if a texture was missing, so a
        // failed load is not retried. The property is true only when both textures loaded.
        get
        {
            if (!gateArtTried)
            {
                gateArtTried = true;
                gateBg = Resources.Load<Texture2D>("Brand/gate_bg");
                gateLogo = Resources.Load<Texture2D>("Brand/gate_logo");
            }
            return gateBg && gateLogo;
        }
    }

    /// <summary>
    /// Reads the sizes of gateBg and gateLogo, so it relies on both textures being loaded, as
    /// GateArt reports.
    /// </summary>
    void DrawGateScene(bool phone, Rect card)
    {
        float t = Time.unscaledTime;
        // Zoom swings between 1.03 and 1.09, with one cycle taking about 126 seconds.
        float zoom = 1.06f + Mathf.Sin(t * .05f) * .03f;   // alive but still
        float aspect = gateBg.width / (float)gateBg.height;
        Rect s = Bleed(new Rect(0, 0, VW, VH));
        // Cover the bleed frame, then let the pan drift across the overflow.
        float half = Mathf.Max(s.width, s.height * aspect) * zoom;
        float tall = half / aspect;
        // With 2100 units of art on a 1920 frame, the overflow is 180. On desktop the left edge
        // sits at s.x - 180 + 21.6 = s.x - 158.4. A phone centres the art instead.
        float panLeft = s.x + (phone
            ? (s.width - half) / 2f
            : (s.width - half)                         // fully left
              + (half - s.width) * .12f);               // -> 12% more right
        // The drift reaches 10% of the horizontal overflow and 30% of the vertical overflow either
        // way, with slow unrelated periods.
        float artX = panLeft + Mathf.Sin(t * .037f) * (half - s.width) * .10f;
        float artY = s.y + (s.height - tall) / 2f
            + Mathf.Cos(t * .029f) * (tall - s.height) * .30f;
        GUI.DrawTexture(new Rect(artX, artY, half, tall), gateBg, ScaleMode.StretchToFill);
        // Twelve bands darken the lower 45% of the screen more toward the bottom, and shrinking
        // strips stack at the top to darken the upper edge.
        for (int i = 0; i < 12; i++)
        {
            float f = i / 12f;
            Rect(new Rect(0, VH * (0.55f + f * 0.45f), VW, VH * .045f + 1),
                new Color(0.02f, 0.015f, 0.05f, 0.05f + f * .06f));
            Rect(new Rect(0, 0, VW, VH * .04f * (12 - i) / 12f),
                new Color(0.02f, 0.015f, 0.05f, 0.05f));
        }
        if (!phone)
            for (int i = 0; i < 16; i++)
            {
                float nt = i / 16f;
                Rect(new Rect(VW * (.52f - nt * .52f) - VW * .033f, 0, VW * .033f + 1, VH),
                    new Color(0.02f, 0.015f, 0.05f, 0.03f + nt * .035f));
            }
        Rect(new Rect(0, 0, VW, VH), new Color(.03f, .02f, .07f, .18f));
        // Slow rising motes: mostly small warm dust, every third one violet and larger.
        for (int i = 0; i < 46; i++)
        {
            // Gives each mote index a fixed fraction in [0, 1), so it keeps the same column on
            // every frame.
            float seed = Mathf.Repeat(Mathf.Sin(i * 12.9898f) * 43758.5453f, 1f);
            float x = (seed * VW);
            float speed = 14 + (i % 7) * 6;
            // Speeds run from 14 to 50 units per second. Wrapping over VH + 40 lets each mote
            // leave past the top before it starts again at the bottom.
            float y = VH - Mathf.Repeat(t * speed + i * 97f, VH + 40);
            x += Mathf.Sin(t * .7f + i) * 14;
            bool warm = i % 3 != 0;
            // A mote fades in over the bottom 120 units and fades out in the upper half, with a
            // flicker between 0.1 and 1 times its alpha.
            float alpha = Mathf.Clamp01((VH - y) / 120f) * Mathf.Clamp01(y / (VH * .5f))
                * (.55f + .45f * Mathf.Sin(t * 2.3f + i));
            Color tint = warm ? new Color(1f, .66f, .3f, alpha * .8f) : new Color(.72f, .5f, 1f, alpha);
            float size = warm ? 3f : 4f;
            Rect(new Rect(Mathf.Round(x), Mathf.Round(y), size, size), tint);
        }

        Rect logo;
        if (phone)
        {
            // Phone: the logo fits the space above the card.
            float hi = card.y - 44;
            // With card.y at 80 the space is 36, below 46, so the method returns without any logo.
            if (hi < 46) return;
            // The logo width is limited by the screen width minus 40 and by the height available
            // above the card.
            float hw = Mathf.Min(VW - 40,
                hi * gateLogo.width / gateLogo.height);
            float hh = hw * gateLogo.height / gateLogo.width;
            logo = new Rect(VW / 2 - hw / 2, Mathf.Max(6, (hi - hh) / 2 + 4),
                hw, hh);
        }
        else
        {
            // On desktop the logo is at most 700 wide and sits UxCdFeatureTilesH above the card,
            // never above y 10, bobbing by 3 units.
            float top = card.y - 92, hw = Mathf.Min(700,
                top * gateLogo.width / gateLogo.height);
            float hh = hw * gateLogo.height / gateLogo.width;
            logo = new Rect(card.center.x - hw / 2,
                Mathf.Max(10, card.y - UxCdFeatureTilesH - hh)
                    + Mathf.Sin(t * 1.1f) * 3, hw, hh);
        }
        // The pulse runs from 0.1 to 1, and five glow rects grow from 1.0 to 1.32 times the logo
        // box.
        float pulse = .55f + .45f * Mathf.Sin(t * 1.6f);
        for (int i = 0; i < 5; i++)
        {
            float g = 1 + i * .08f;
            Rect(new Rect(logo.center.x - logo.width * g * .32f,
                logo.center.y - logo.height * g * .42f,
                logo.width * g * .64f, logo.height * g * .84f),
                new Color(.5f, .25f, .95f, .025f * pulse));
        }
        // Hard drop shadow under the logo, then the logo itself.
        Color glowWas = GUI.color;
        GUI.color = new Color(0, 0, 0, .45f);
        GUI.DrawTexture(new Rect(logo.x + 6, logo.y + 10, logo.width, logo.height), gateLogo, ScaleMode.ScaleToFit);
        // GUI.color tints every later IMGUI draw, so it is restored before the logo itself is
        // drawn.
        GUI.color = glowWas;
        GUI.DrawTexture(logo, gateLogo, ScaleMode.ScaleToFit);
        if (!phone)
        {
            // The tagline appears only on desktop, 200 units wider than the logo and centred under
            // it.
            string fact = "ACTION RPG  ·  PLAY FREE  ·  ONLINE";
            Text(new Rect(logo.x - 100, logo.yMax + 4f, logo.width + 200, 26),
                fact, 17, new Color(.93f, .88f, .78f, .92f),
                TextAnchor.MiddleCenter, true);
        }
    }

    /// <summary>
    /// Returns true once on a left click over an enabled button. It clears clicked so other
    /// controls drawn in the same frame do not fire from that click.
    /// </summary>
    bool GateButton(Rect r, string label, int size, bool enabled)
    {
        if (gate03Style) return Gate03Button(r, label, size, enabled, 0);
        bool hover = enabled && r.Contains(mouse);
        bool press = hover && GameInput.LMB;

        // Plate-size buttons wear the bronze plate; smaller ones are framed links.
        if (r.width >= 300f)
        {
            var face = press ? new Rect(r.x, r.y + 2, r.width, r.height) : r;
            Rect(new Rect(r.x + 3, r.y + 5, r.width, r.height),
                new Color(0, 0, 0, .45f));
            Rect(face, MhBronzeDark);
            var inner = new Rect(face.x + 3, face.y + 3, face.width - 6, face.height - 6);
            Rect(inner, !enabled ? MhC("1a2132")
                : hover ? MhC("f8e8c2") : MhPlate);
            Rect(new Rect(inner.x, inner.y, inner.width, 3),
                enabled ? MhPlateLit : MhC("252e44"));
            Rect(new Rect(inner.x, inner.yMax - 4, inner.width, 4),
                enabled ? MhPlateDark : MhC("10141e"));
            foreach (var corner in new[] {
                new Vector2(face.x, face.y), new Vector2(face.xMax - 6, face.y),
                new Vector2(face.x, face.yMax - 6), new Vector2(face.xMax - 6, face.yMax - 6) })
                Rect(new Rect(corner.x, corner.y, 6, 6), MhNavy);
            Text(inner, label, Mathf.Max(size, 19),
                enabled ? MhPlateInk : MhC("9aa3bb"), TextAnchor.MiddleCenter, false);
            // hover already requires enabled, so a disabled button never returns true.
            if (!hover || !clicked || clickButton != 0) return false;
            clicked = false;
            Sfx.Play("levelup", .4f, .08f);
            return true;
        }

        Rect(new Rect(r.x + 2, r.y + 3, r.width, r.height), new Color(0, 0, 0, .35f));
        Rect(r, !enabled ? MhC("10141e", .9f) : press ? MhC("1c2436") : hover ? MhC("263049") : MhC("141a28", .92f));
        Frame(r, !enabled ? MhC("3a4256") : hover ? MhCream : MhC("6a7389"), hover ? 2 : 1);
        Text(press ? new Rect(r.x, r.y + 1, r.width, r.height) : r,
            label, size, !enabled ? MhC("6a7389") : hover ? Color.white : MhCream, TextAnchor.MiddleCenter, true);
        if (!hover || !clicked || clickButton != 0) return false;
        clicked = false; Sfx.Play("ui", .55f, .08f);
        return true;
    }

    private static bool Gate03Review { get { return false; } }

    private Vector2 Gate03Pointer { get { return mouse; } }
    private bool Gate03Pressed { get { return GameInput.LMB; } }

    // Once the gate art and the connection are ready, the gate holds for a
    // short exit before the game shows through.
    private bool Gate03PresentationPending()
    {
        if (!gate03WasOpen || !Gate03Art.Ready || !Online.Ready) return false;
        if (gate03ExitT < 0f) Gate03BeginExit();
        if (Time.unscaledTime - gate03ExitT < .58f) return true;
        gate03WasOpen = false;
        return false;
    }

    private void Gate03BeginExit()
    {
        // Stamping the time starts the shared exit clock. Dropping focus, text entry and the
        // pending click, and holding the primary button until it is released, keep the click that
        // closed the gate from reaching the game.
        gate03ExitT = Time.unscaledTime;
        GUI.FocusControl(null);
        MobileText.Close();
        mobileEnter = false;
        clicked = false;
        GameInput.SuppressPrimaryUntilRelease();
    }

    // Fades a dark cover away over the game right after the gate exit.
    private void Gate03DrawArrival()
    {
        if (gate03ExitT < 0f) return;
        float since = Time.unscaledTime - gate03ExitT;
        // The cover draws only between 0.58 and 0.82 seconds after the exit began. At 0.70 the
        // eased progress is 0.5, so the cover alpha is 0.5.
        if (since < .58f || since >= .82f) return;
        clicked = false;
        Rect(Bleed(new Rect(0, 0, VW, VH)),
            new Color(.025f, .018f, .05f, 1f - Gate03Ease((since - .58f) / .24f)));
    }

    /// <summary>
    /// True over the same 0.58 to 0.82 second window as the arrival fade.
    /// </summary>
    private bool Gate03ArrivalLocked
    {
        get
        {
            return gate03ExitT >= 0f
                && Time.unscaledTime - gate03ExitT >= .58f
                && Time.unscaledTime - gate03ExitT < .82f;
        }
    }

    private void Gate03LockArrivalInput()
    {
        clicked = false;
        mobileEnter = false;
        var type = Event.current.type;
        // Using up key and mouse events keeps other GUI code in this pass from acting on them
        // during the fade.
        if (type == EventType.KeyDown || type == EventType.MouseDown || type == EventType.MouseUp)
            Event.current.Use();
        GameInput.SuppressPrimaryUntilRelease();
    }

    /// <summary>
    /// Smoothstep on a clamped input: 0 maps to 0, 0.25 to 0.15625, 0.5 to 0.5 and 1 to 1.
    /// </summary>
    private static float Gate03Ease(float t)
    {
        t = Mathf.Clamp01(t);
        return t * t * (3f - 2f * t);
    }
}
}
