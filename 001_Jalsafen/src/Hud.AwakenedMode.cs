/*
 * Draws the awakened-mode HUD gauge, the full-screen awakened effects and the awakened purchase
 * popup. DrawAwakenedGauge renders runes, a glint, the form numeral and a timer strip from an
 * AwakenedKit's values. DrawAwakenedOverlay reads HudAwakenedFx on each repaint to layer dimming,
 * speed lines, a colour flash and the cut-in banner. TickAwakened24 runs per frame and auto-opens
 * the popup after the player has stayed in a safe state for 1.4 seconds with a purchasable offer.
 * Opening or closing the popup swallows the current pointer contact, and Aw24Button reports a
 * click only after that contact is released.
 */
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        void DrawAwakenedGauge(Player p, AwakenedKit k, float bx, float y, float barW)
        {
            // Sakuga runes + dash-glint mote + full-awaken timer.
            float bcx = bx + barW / 2f;
            // Pulse swings between 0.5 and 1.0 on unscaled time, so it keeps animating while
            // timeScale is slowed or zero.
            float pulse = 0.75f + 0.25f * Mathf.Sin(Time.unscaledTime * 9f);
            Rect gBg = new Rect(bcx - 96f, y - 2, 192, 26);
            // The shadow is drawn first and offset by (2,3), so the panel drawn next covers all of
            // it except a lower-right sliver.
            Rect(new Rect(gBg.x + 2, gBg.y + 3, gBg.width, gBg.height), new Color(0, 0, 0, 0.35f));
            Rect(gBg, new Color(0.06f, 0.07f, 0.16f, 0.82f));
            Frame(gBg, k.SakugaReady ? new Color(AwAmber.r, AwAmber.g, AwAmber.b, pulse) : new Color(AwKi.r, AwKi.g, AwKi.b, 0.7f), 2f);
            PixelFont.Draw(gBg.x + 10, gBg.y + 8, "SAKUGA", 1.6f, k.SakugaReady ? AwAmber : AwPale, false, true, true);
            // Runes start 96 px into the panel, to the right of the label, and are spaced 20 px
            // apart, so the four centres sit at +96, +116, +136 and +156.
            float rx = gBg.x + 96f;
            for (int i = 0; i < 4; i++)
            {
                float gx = rx + i * 20;
                float gy = gBg.y + 13;
                // k.Sakuga is the count of lit runes: 2 lights runes 0 and 1, any value of 4 or
                // more lights all four, and 0 or less lights none.
                bool lit = i < k.Sakuga;
                // When ready, all four runes share one pulsing colour whatever the count; (1 -
                // pulse) * 0.6 blends in at most 0.3 white when pulse is at 0.5.
                Color lc = k.SakugaReady ? Color.Lerp(AwAmber, Color.white, (1 - pulse) * 0.6f)
                         : lit ? AwKi : new Color(1, 1, 1, 0.12f);
                // The radius-7 diamond, darkened 45% toward black, shows as a rim around the
                // radius-5 fill drawn on top of it.
                Diamond(gx, gy, 7f, (k.SakugaReady || lit) ? Color.Lerp(lc, Color.black, 0.45f) : new Color(0, 0, 0, 0.4f));
                Diamond(gx, gy, 5f, lc);
                if (lit || k.SakugaReady)
                {
                    Rect(new Rect(gx - 2, gy - 3, 2, 2), new Color(1, 1, 1, 0.85f));
                }
            }
            // A glint above zero draws an extra diamond 14 px right of the panel that grows from
            // radius 6 to 10 as the glint rises to 1.
            float gl = k.Glint01;
            if (gl > 0f)
            { // the slot lights up on the dash between tiers
                float dx = gBg.xMax + 14, dy = gBg.y + 13;
                Diamond(dx, dy, 6f + gl * 4f, new Color(1f, 1f, 1f, 0.9f));
                Diamond(dx, dy, 3f, Art.Hex("ff3b4e"));
            }

            // form wears the aura colour
            string roman = AwakenedKit.Roman(k.Form);
            // Subtracting the measured width right-aligns the numeral so it ends 8 px left of the
            // panel.
            PixelFont.Draw(gBg.x - 8 - PixelFont.Width(roman, 1.6f), gBg.y + 8, roman, 1.6f,
                           new Color(AwAmber.r, AwAmber.g, AwAmber.b, 0.85f), false, true, true);

            // The strip shows while awakened or while exhaustion remains, and the awakened branch
            // takes priority when both hold.
            if (k.Awakened || k.Exhaust01 > 0f)
            {
                Rect tb = new Rect(bcx - 96f, gBg.yMax + 4, 192, 6);
                Rect(tb, new Color(0, 0, 0, 0.55f));
                if (k.Awakened)
                {
                    // Fill width is the 190 px interior times AwakenLeft01, so 0.5 gives 95 px
                    // inside the 1 px border.
                    Rect(new Rect(tb.x + 1, tb.y + 1, (tb.width - 2) * k.AwakenLeft01, tb.height - 2),
                         Color.Lerp(AwAmber, Color.white, (1 - pulse) * 0.4f));
                    Text(new Rect(tb.x, tb.yMax + 1, tb.width, 18), "AWAKENED  ·  " + Keybinds.SlotLabel(5) + ": FINAL FIST",
                                 12, AwAmber, TextAnchor.UpperCenter, true);
                }
                else
                {
                    Rect(new Rect(tb.x + 1, tb.y + 1, (tb.width - 2) * k.Exhaust01, tb.height - 2), Art.Hex("8a86a0"));
                    Text(new Rect(tb.x, tb.yMax + 1, tb.width, 18), "EXHAUSTED", 12, Art.Hex("b8b0d0"), TextAnchor.UpperCenter, true);
                }
            }

        }

        // ------------------------------------------------------ awakened full-screen FX

        void DrawAwakenedOverlay()
        {
            // Only Repaint events draw, so OnGUI's layout and input passes add no extra copies of
            // the overlay.
            if (Event.current == null || Event.current.type != EventType.Repaint) { return; }
            // Reduced-flash mode caps the flash alpha at 0.18 below.
            bool quiet = HudAwakenedFx.ReduceFlashes;

            // QuietK scales both the screen dimming and the two letterbox bars, each 12% of the
            // screen height.
            float qk = HudAwakenedFx.QuietK;
            if (qk > 0f)
            {  // darken + letterbox instead of flashing
                Rect(new Rect(0, 0, VW, VH), new Color(0.02f, 0.02f, 0.05f, 0.22f * qk));
                float bar = VH * 0.12f;
                Rect(new Rect(0, 0, VW, bar), new Color(0, 0, 0, 0.25f * qk));
                Rect(new Rect(0, VH - bar, VW, bar), new Color(0, 0, 0, 0.25f * qk));
            }

            // Kick-ai speed lines: horizontal streaks racing across both sides while
            // the awakened self is live.
            float lines = HudAwakenedFx.LinesK;
            if (lines > 0f)
            {
                // Seeding with unscaled time in twelfths of a second keeps the 26 streaks in place
                // for about 83 ms before they jump, so the flicker runs at 12 Hz whatever the
                // frame rate.
                System.Random lr = new System.Random(Mathf.FloorToInt(Time.unscaledTime * 12f));
                Color lc = Color.Lerp(Color.white, Color.white, 0f);
                for (int i = 0; i < 26; i++)
                {
                    float ly = (float)lr.NextDouble() * VH;
                    // Each streak is 12% to 37% of the screen width, scaled by LinesK.
                    float len = (0.12f + (float)lr.NextDouble() * 0.25f) * VW * lines;
                    float th = lr.NextDouble() < 0.3 ? 3f : 2f;
                    // Even indices start at the left edge and odd ones end at the right edge, so
                    // streaks alternate sides.
                    bool leftSide = i % 2 == 0;
                    float lx = leftSide ? 0f : VW - len;
                    float a = (0.25f + (float)lr.NextDouble() * 0.35f) * lines;
                    Rect(new Rect(lx, Mathf.Round(ly), len, th), new Color(lc.r, lc.g, lc.b, a));
                }
            }

            // Dark flash colours (max component under 0.2) get a base alpha of 0.62 instead of
            // 0.55 so they still read; either base is then multiplied by the strength fa.
            if (HudAwakenedFx.FlashNow(out Color fc, out float fa))
            {
                Rect(new Rect(0, 0, VW, VH), new Color(fc.r, fc.g, fc.b, (quiet ? 0.18f : (fc.maxColorComponent < 0.2f ? 0.62f : 0.55f)) * fa));
            }

            // The cut-in is drawn last so it sits above the flash and the speed lines.
            if (HudAwakenedFx.CutActive) { DrawCutIn(); }
        }

        void DrawCutIn()
        {
            // The big slash panel + name banner. `t` counts up from 0 at the beat.
            float t = HudAwakenedFx.CutT;
            // The total duration reserves its final 0.10 s for the slide-out.
            float dur = HudAwakenedFx.CutDur;

            // In / hold / out timing (all seconds).
            float inT = Mathf.Clamp01(t / 0.10f);                 // 0→1 slide-in
            // With dur 0.8 and t 0.75, outT is (0.75 - 0.7) / 0.1 = 0.5.
            float outT = Mathf.Clamp01((t - (dur - 0.10f)) / 0.10f); // 0 during hold, →1 out
            // ease-out for both ends
            float slideIn = 1f - (1f - inT) * (1f - inT);
            // The entry eases out quadratically, while the exit uses t² and accelerates away.
            float slideOut = outT * outT;
            // The panel enters from -VW and rests at 0, then leaves toward +VW; at t 0.05, inT is
            // 0.5, slideIn is 0.75 and tx is -0.25 VW.
            float tx = Mathf.Lerp(-VW, 0f, slideIn) + Mathf.Lerp(0f, VW, slideOut);

            // At a 720 px height the panel is 108 px tall; the clamp keeps it between 70 and 140.
            float ph = Mathf.Clamp(VH * 0.15f, 70f, 140f);  // ~110px at 720p, bigger on phones
            float py = VH * 0.16f;
            Color c = HudAwakenedFx.CutColor;

            Rect panel = new Rect(tx, py, VW, ph);
            Rect(new Rect(panel.x, panel.y + 6, panel.width, panel.height), new Color(0, 0, 0, 0.4f));           // drop shadow
            Rect(panel, new Color(AwNavy.r, AwNavy.g, AwNavy.b, 0.94f));                        // navy plate
            Rect(new Rect(panel.x, panel.y, panel.width, 4), c);                            // colour bands
            Rect(new Rect(panel.x, panel.yMax - 4, panel.width, 4), c);
            Rect(new Rect(panel.x, panel.y + 8, panel.width, 2), new Color(c.r, c.g, c.b, 0.4f));               // inner inset line
            Rect(new Rect(panel.x, panel.yMax - 10, panel.width, 2), new Color(c.r, c.g, c.b, 0.4f));

            // Speed-line shards inside the plate (deterministic flicker).
            System.Random sr = new System.Random(Mathf.FloorToInt(Time.unscaledTime * 15f));
            for (int i = 0; i < 18; i++)
            {
                // Shard rows stay 12 px inside the top and bottom of the plate, clear of the
                // colour bands.
                float ly = panel.y + 12 + (float)sr.NextDouble() * (ph - 24);
                float len = 60f + (float)sr.NextDouble() * VW * 0.3f;
                float lx = panel.x + (float)sr.NextDouble() * VW;
                Rect(new Rect(lx, Mathf.Round(ly), len, 2), new Color(1, 1, 1, 0.08f + (float)sr.NextDouble() * 0.12f));
            }

            // Kick-ai fists, one at each side of the banner, clashing in.
            float ccx = panel.x + VW * 0.2f, ccy = panel.y + ph * 0.5f;
            Color fist = new Color(0.95f, 0.92f, 1f, 1f);
            Rect(new Rect(ccx - 70, ccy - 7, 46, 12), fist);                                                    // fist A body
            Rect(new Rect(ccx + 24, ccy - 7, 46, 12), fist);                                                    // fist B (mirrored)
            Rect(new Rect(ccx - 52, ccy - 6, 12, 10), c);                                                       // thumbs
            Rect(new Rect(ccx + 42, ccy - 6, 12, 10), c);
            Rect(new Rect(ccx - 74, ccy - 12, 54, 4), AwInk);                                                   // knuckle bridges
            Rect(new Rect(ccx + 20, ccy - 12, 54, 4), AwInk);

            // A null cut text becomes an empty label.
            string label = HudAwakenedFx.CutText ?? "";
            // sc is ph / 22 clamped to the range 3 to 6, so a 108 px panel gives about 4.9; the y
            // offset lifts the text 3.5 font units above the plate's centre line.
            float sc = Mathf.Clamp(ph / 22f, 3f, 6f);               // scale to the taller panel
            PixelFont.Draw(panel.x + VW * 0.62f, ccy - sc * 3.5f, label, sc, Color.Lerp(c, Color.white, 0.25f), true, true, true);
        }
        string Aw27DisplayName
        {
            get
            {
                // Picks the Portuguese or English atlas name by Loc.Pt, and falls back to the
                // upper-cased localised title of Kit(5) when there is no atlas or the name is
                // blank.
                string native = aw27Atlas == null ? null : Loc.Pt ? aw27Atlas.displayNamePt : aw27Atlas.displayNameEn;
                return !string.IsNullOrWhiteSpace(native) ? native : Loc.T(Kit(5).Title).ToUpperInvariant();
            }
        }

        /// <summary>
        /// Draws a pixel rectangle of the component atlas (top-left origin) into target, or returns
        /// false without drawing when the texture is missing or either rectangle is empty or out of
        /// bounds; callers use false to draw a fallback.
        /// </summary>
        bool Aw27Skin(Rect target, Rect pixels, bool fit = false, float opacity = 1f)
        {
            if (!aw27Components || pixels.width <= 0f || pixels.height <= 0f ||
                pixels.x < 0f || pixels.y < 0f ||
                pixels.xMax > aw27Components.width || pixels.yMax > aw27Components.height ||
                target.width <= 0f || target.height <= 0f) { return false; }
            if (fit)
            {
                // Fit scales uniformly by the smaller ratio and centres the result: 200x100 pixels
                // in a 300x300 target draws 300x150, 75 px down.
                float scale = Mathf.Min(target.width / pixels.width, target.height / pixels.height);
                target = new Rect(target.center.x - pixels.width * scale * 0.5f,
                                  target.center.y - pixels.height * scale * 0.5f,
                                  pixels.width * scale, pixels.height * scale);
            }
            // Texture UVs start at the bottom, so v is flipped: with a 1024 px tall texture and
            // pixels spanning y 0 to 100, v is 1 - 100/1024, about 0.902.
            Rect uv = new Rect(pixels.x / aw27Components.width, 1f - pixels.yMax / aw27Components.height,
                               pixels.width / aw27Components.width, pixels.height / aw27Components.height);
            Color previous = GUI.color;
            // Opacity only multiplies the alpha, and GUI.color is restored right after so later
            // draws are not tinted.
            GUI.color = new Color(previous.r, previous.g, previous.b, previous.a * opacity);
            GUI.DrawTextureWithTexCoords(target, aw27Components, uv, true);
            GUI.color = previous;
            return true;
        }
        void Aw27Text(Rect r, string value, float size, Color color, bool bold = false, bool wrap = false, bool display = false, string role = "body")
        {
            // Empty text or a zero-size rectangle draws nothing.
            if (r.width <= 0f || r.height <= 0f || string.IsNullOrEmpty(value)) { return; }
            if (aw24Text == null)
            {
                // The style is created once and shared with Aw24Text, so each call resets every
                // property it relies on.
                aw24Text = new GUIStyle(VipStyle(false)) { padding = new RectOffset(), margin = new RectOffset(), richText = false };
            }
            // Button roles floor the font size at 14 and all other text at 12.
            int minimum = role == "action" || role == "close" ? 14 : 12;
            GUIStyle style = aw24Text;
            // The aw27 fonts are preferred, with the aw24 fonts used if those are not loaded.
            style.font = display ? (aw27HeadingFont ? aw27HeadingFont : aw24HeadingFont) : (aw27BodyFont ? aw27BodyFont : aw24BoldFont);
            style.alignment = TextAnchor.MiddleCenter;
            style.wordWrap = wrap;
            style.fontStyle = FontStyle.Normal;
            style.fontSize = Mathf.Max(minimum, Mathf.RoundToInt(size));
            style.clipping = TextClipping.Clip;
            style.normal.textColor = color;
            var content = new GUIContent(value);
            // The font shrinks one point at a time until the height fits within a 0.1 px tolerance
            // and, unwrapped, the width fits too; it stops at the minimum, so longer text stays
            // clipped at that size.
            while (style.fontSize > minimum && (style.CalcHeight(content, r.width) > r.height + 0.1f || (!wrap && style.CalcSize(content).x > r.width)))
            {
                style.fontSize--;
            }
            if (display)
            {
                // The display shadow sits 1.5 px lower in brown, and the colour is restored before
                // the main label.
                Rect shadow = r; shadow.y += 1.5f;
                style.normal.textColor = Art.Hex("71431d");
                GUI.Label(shadow, value, style);
                style.normal.textColor = color;
            }
            GUI.Label(r, value, style);
        }

        // SHADOW PROTOCOL: the Awakened Mode announcement and its one-click purchase surface.
        // SOMBREADO: a janela de anúncio e a compra em um clique do Despertar.
        static bool Aw24Review { get { return false; } }
        bool Aw24Visible { get { return aw24Open; } }
        bool Aw24InputBlocking
        {
            // Blocking lasts through the frame that consumed the contact and until the pointer is
            // released, so the tap that opened or closed the popup does not reach gameplay.
            get { return Aw24Visible || aw24WaitRelease || Time.frameCount <= aw24ReleaseFrame; }
        }
        static bool Aw24Native { get { return false; } }
        bool Aw24Owned { get { return Entitlements.AwakenedForever; } }
        /// <summary>
        /// Skipped in validation mode; otherwise the catalog is loaded without forcing, and the
        /// store product is prepared only when it is enabled and not owned.
        /// </summary>
        void Aw24PrepareOffer()
        {
            if (Aw24Review || ArtAssets.ValidationMode) { return; }
            StoreCatalog.Load(false);
            if ((StoreCatalog.Data?.items?.awakened?.enabled ?? false) && !Aw24Owned)
            {
                Store.Prepare("awakened");
            }
        }
        string Aw24Price { get { return StoreCatalog.Price(StoreCatalog.Data?.items?.awakened); } }
        string Aw24BasePrice
        {
            get
            {
                StoreCatalog.Product product = StoreCatalog.Data?.items?.awakened;
                // The base price is formatted through the same Price call by wrapping it in a
                // temporary Product; a missing product yields an empty string.
                return product == null
                    ? ""
                    : StoreCatalog.Price(new StoreCatalog.Product { price = product.basePrice });
            }
        }
        /// <summary>
        /// Only a discount of exactly 50 counts.
        /// </summary>
        bool Aw24Discount { get { return StoreCatalog.Data?.items?.awakened?.discountPercent == 50; } }
        bool Aw24PurchaseReady
        {
            get
            {
                // Every gate must pass: signed in, entitlements known, not owned, store available,
                // catalog open, item enabled and a non-empty price.
                return Online.SignedIn && Entitlements.Known && !Aw24Owned && Store.Available
                    && (StoreCatalog.Data?.open ?? false)
                    && (StoreCatalog.Data?.items?.awakened?.enabled ?? false)
                    && !string.IsNullOrEmpty(Aw24Price);
            }
        }
        bool Aw24CanRetry
        {
            get
            {
                // A retry is offered when the player is signed in and not owned, the catalog is
                // not loading, and the purchase is still not ready.
                return !Aw24Review && Online.SignedIn && !Aw24Owned
                    && !StoreCatalog.Loading && !Aw24PurchaseReady;
            }
        }
        string Aw24Local(string pt, string en) { return Loc.Pt ? pt : en; }
        string Aw24ActionLabel()
        {
            // Label precedence is owned, then sign-in, then retry or wait, then buy.
            if (Aw24Owned)
            {
                return Aw24Local("ADQUIRIDO", "OWNED");
            }
            if (!Online.SignedIn && !Aw24Review)
            {
                return Aw24Local("ENTRAR PARA COMPRAR", "SIGN IN TO BUY");
            }
            if (!Aw24PurchaseReady)
            {
                return Aw24CanRetry
                    ? Aw24Local("TENTAR NOVAMENTE", "TRY AGAIN")
                    : Aw24Local("AGUARDE", "PLEASE WAIT");
            }
            return Aw24Local("COMPRAR DESPERTO", "BUY AWAKENED");
        }
        void Aw24PurchaseNow(bool trustedMouseDown)
        {
            if (!Aw24PurchaseReady)
            {
                // When not ready, a press only forces a catalog reload if a retry is allowed; the
                // store opens only once everything is ready.
                if (Aw24CanRetry) { StoreCatalog.Load(true); }
                return;
            }
            Store.Open("awakened");
        }
        void Aw24ConsumeContact()
        {
            if (Aw24Review) { return; }
            // The OR keeps an existing wait, so only the pointer release clears it.
            aw24WaitRelease = aw24WaitRelease || GameInput.UiPointerHeld;
            // Stamping the current frame makes Aw24Button and Aw24InputBlocking ignore input in
            // this frame.
            aw24ReleaseFrame = Time.frameCount;
            clicked = false;
            TouchControls.CancelGameplayTouches();
            TouchControls.HoldPanelCloseUntilRelease();
            GameInput.SuppressPrimaryUntilRelease();
        }
        void CloseAwakened24()
        {
            if (!aw24Open) { return; }
            aw24Open = false;
            Aw24ConsumeContact();
        }
        void OpenAwakened24(bool automatic = false)
        {
            if (ArtAssets.ValidationMode && !Aw24Review) { return; }
            Aw24PrepareOffer();
            // Opening closes the VIP panel and records the account token, so TickAwakened24 can
            // detect an account switch; a manual open is marked so it survives being signed out.
            vipOpen = false;
            aw24AccountToken = Online.SignedIn ? Online.Token : "";
            aw24Manual = !automatic;
            aw24Open = true;
            aw24Seen = true;
            Aw24ConsumeContact();
        }
        void TickAwakened24()
        {
            if (Aw24Review) { return; }
            string token = Online.SignedIn ? Online.Token : "";
            // A change of account closes the popup and clears the seen flag and the dwell timer,
            // so the new account can be shown the automatic popup.
            if (!string.Equals(token, aw24AccountToken, System.StringComparison.Ordinal))
            {
                CloseAwakened24();
                aw24AccountToken = token;
                aw24Seen = false;
                aw24EntryAt = -1f;
            }
            if (aw24WaitRelease && !GameInput.UiPointerHeld) { aw24WaitRelease = false; }
            Player p = Player.I;
            // These conditions close even a manually opened popup, while being signed out closes
            // only one that opened automatically.
            if (p == null || p.dead || Game.Trial || Game.ChoosingClass
                || Game.Traveling || Online.SeatLost || AppUpdate.Required || (!Online.SignedIn && !aw24Manual))
            {
                CloseAwakened24();
                aw24EntryAt = -1f;
                return;
            }
            // The automatic popup appears at most once per account session and only while signed
            // in.
            if (aw24Seen || Aw24Visible || ArtAssets.ValidationMode || !Online.SignedIn) { return; }
            bool safeEntry = Online.Ready && Entitlements.Known && p.state == Player.State.Free
                && World.InSafeZone(p.Pos) && !Game.Paused && !PauseInputBlocking && !StreamEntryInputBlocking
                && !Gate03ArrivalLocked && !Boons.Choosing && !vipOpen && !VipNewsVisible && !vipNewsWaitRelease && !settingsOpen && !protOpen && !chatOpen
                && !NpcModalVisible && !invOpen && !talentsOpen && !mapOpen && !lbOpen && !helpOpen && !featsOpen
                && !elementalsOpen && !discordOpen && !devOpen && !mobileChatSheet && !SocialMenuVisible && !ActivitiesInputBlocking && !EmailLinkInputActive08
                && !Keybinds.Capturing.HasValue;
            // Any blocking screen or state resets the dwell timer, so the conditions must hold
            // continuously.
            if (!safeEntry) { aw24EntryAt = -1f; return; }
            // Owners are marked as seen so the popup is never auto-shown to them.
            if (Aw24Owned) { aw24Seen = true; return; }
            Aw24PrepareOffer();
            if (!Aw24PurchaseReady) { aw24EntryAt = -1f; return; }
            if (aw24EntryAt < 0f) { aw24EntryAt = Time.unscaledTime; }
            // With entry at 10.0 s, the popup opens on the first tick at or after 11.4 s.
            if (Time.unscaledTime - aw24EntryAt < 1.4f) { return; }
            OpenAwakened24(true);
        }
        void Aw24LoadArt()
        {
            // SHADOW PROTOCOL: the launch surface uses composed art plus real font/input text.
            // SOMBREADO: a janela usa arte composta e texto/entrada reais.
            if (!aw24Keyart) { aw24Keyart = Resources.Load<Texture2D>("Art/UI/awakened_keyart24"); }
            if (!aw27Loaded)
            {
                // The flag is set before loading, so missing aw27 assets are not retried every
                // call; the texture and the JSON atlas share one resource path and are told apart
                // by type.
                aw27Loaded = true;
                aw27Panel = Resources.Load<Texture2D>(Aw27PanelResource);
                aw27Components = Resources.Load<Texture2D>(Aw27ComponentsResource);
                TextAsset atlasFile = Resources.Load<TextAsset>(Aw27ComponentsResource);
                if (atlasFile)
                {
                    // Invalid JSON leaves the atlas null, so skinned drawing falls back.
                    try { aw27Atlas = JsonUtility.FromJson<Aw27AtlasSpec>(atlasFile.text); }
                    catch (System.ArgumentException) { aw27Atlas = null; }
                }
            }
            // Each font is retried on every call until a load succeeds.
            if (!aw24HeadingFont) { aw24HeadingFont = Resources.Load<Font>("JalsafenArt/VipNews02/AlfaSlabOne-Regular"); }
            if (!aw24BodyFont) { aw24BodyFont = Resources.Load<Font>("JalsafenArt/VipNews02/Tinos-Regular"); }
            if (!aw24BoldFont) { aw24BoldFont = Resources.Load<Font>("JalsafenArt/VipNews02/Tinos-Bold"); }
            if (!aw27HeadingFont) { aw27HeadingFont = Resources.Load<Font>("Art/UI/awakened_announcement27_CinzelBlack"); }
            if (!aw27BodyFont) { aw27BodyFont = Resources.Load<Font>("Art/UI/awakened_announcement27_LoraBold"); }
        }
        void Aw24Text(Rect r, string value, float size, Color color,
            bool bold = false, bool wrap = false, bool display = false)
        {
            if (aw24Text == null)
            {
                aw24Text = new GUIStyle(VipStyle(false))
                {
                    padding = new RectOffset(), margin = new RectOffset(),
                    richText = false
                };
            }
            var style = aw24Text;
            style.font = display ? aw24HeadingFont
                : (bold ? aw24BoldFont : aw24BodyFont);
            style.alignment = TextAnchor.MiddleCenter;
            style.wordWrap = wrap;
            style.fontStyle = FontStyle.Normal;
            // Unlike Aw27Text, this takes the size as given and shrinks only single-line text, in
            // one proportional step with a floor of 12.
            style.fontSize = Mathf.RoundToInt(size);
            style.clipping = TextClipping.Clip;
            style.normal.textColor = color;
            if (!wrap)
            {
                float natural = style.CalcSize(new GUIContent(value)).x;
                if (natural > r.width && natural > 0f)
                {
                    // With size 30, a natural width of 300 and a rectangle 200 wide, the size
                    // becomes 20.
                    style.fontSize = Mathf.Max(12, Mathf.FloorToInt(size * r.width / natural));
                }
            }
            if (display)
            {
                // The display shadow sits 2 px lower in purple.
                Rect shadow = r; shadow.y += 2f;
                style.normal.textColor = Art.Hex("3c2157");
                GUI.Label(shadow, value, style);
                style.normal.textColor = color;
            }
            GUI.Label(r, value, style);
        }
        /// <summary>
        /// Returns true only for a left mouse-down inside an enabled button, while GUI is enabled,
        /// no release is pending and the frame is later than the consumed one.
        /// </summary>
        bool Aw24Button(Rect r, string label, bool enabled, bool quiet = false)
        {
            bool inside = enabled && r.Contains(mouse);
            Rect drawn = r;
            // A held press shifts the button down 1 px.
            if (inside && GameInput.UiPointerHeld) { drawn.y += 1f; }
            // Without an atlas the default empty rectangle makes Aw27Skin fail, so the flat
            // fallback is drawn instead.
            if (!Aw27Skin(drawn,
                quiet ? (aw27Atlas != null ? aw27Atlas.close.ToRect() : default)
                      : (aw27Atlas != null ? aw27Atlas.button.ToRect() : default),
                opacity: enabled ? 1f : 0.6f))
            {
                if (quiet) { VR(Inset03(drawn, 4f, 4f), Art.Hex("102036")); VF(Inset03(drawn, 4f, 4f), Art.Hex("b38435"), 1f); }
                else { ClassSelectionArt03.DrawButton(drawn, true, inside ? 1 : 0, inside && GameInput.UiPointerHeld, enabled); }
            }
            // Quiet buttons inset 5 px horizontally, and others inset the larger of 14 px and 11%
            // of the width; multi-line labels get a 2 px vertical inset.
            Rect labelRect = Inset03(drawn, quiet ? 5f : Mathf.Max(14f, drawn.width * 0.11f), quiet ? 3 : label.IndexOf('\n') >= 0 ? 2 : 4);
            // Close labels start at 29, buttons under 60 px tall at 22 and others at 36; a newline
            // turns wrapping on, and non-quiet buttons use the display font with its shadow.
            Aw27Text(labelRect, label, quiet ? 29 : (r.height < 60 ? 22 : 36), enabled ? Art.Hex("fff0ce") : Art.Hex("b9a8aa"), true, label.IndexOf('\n') >= 0, !quiet, quiet ? "close" : "action");
            if (!enabled || !GUI.enabled) { return false; }

            return !aw24WaitRelease && UnityEngine.Time.frameCount > aw24ReleaseFrame
                && UnityEngine.Event.current.type == UnityEngine.EventType.MouseDown
                && UnityEngine.Event.current.button == 0 && inside;
        }
    }
}
