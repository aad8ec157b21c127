/*
 * Draws the VIP store for an immediate-mode Unity GUI: the class hero panel, the four offer cards
 * and the pages of the VIP tabs. Because each method runs on every GUI event, drawing and click
 * handling happen in the same pass. An offer card asks UxVipOfferFor for a fresh offer record
 * built from catalog, sign-in and ownership state. UxVipBuyOffer or UxVipAwakenedOffer then sets
 * the button label and whether it can be clicked, and the card routes a click to sign-in, the
 * Awakened flow or Store.Open. Button labels are shortened by UxVipFitLabel or wrapped by
 * UxVipLabelLines, which caches its results in uxVipLines. On the benefits tab, UxVtPlanPages
 * splits the perks into pages held in uxVtPageGroup, uxVtPageFirst and uxVtPageCount, and UxVtPage
 * resets the page indices whenever vipOpenedAt changes.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Lays the panel out from the bottom up: a bottom line for a note or progress bar, a text
        /// line above it, and a stage that fills the rest for the hero art. A uxVipHero of 4 shows
        /// the Soulreaper progress; any other value shows the "bought on its own" notes.
        /// </summary>
        void UxVipHeroPanel(Rect r, bool compact)
        {
            UxDraw.Panel(r, compact ? 1f : 1.25f);
            string club = uxVipHero == 4 ? "SOULREAPER" : "AWAKENED";
            float titlePx = compact ? 15f : 16f, linePx = compact ? 16f : 18f;
            float pad = compact ? 8f : 10f, sideX = compact ? 12f : 30f;
            // Worked example, non-compact with r.y 0 and height 200: bottom.y = 200 - 10 - 16 =
            // 174, top.y = 174 - 4 - 18 = 152, and the stage runs from y 2 down to 156.
            Rect bottom = UxDraw.Snap(new Rect(r.x + sideX, r.yMax - pad - titlePx, r.width - sideX * 2f, titlePx));
            Rect top = new Rect(r.x + 10f, bottom.y - (compact ? 3f : 4f) - linePx, r.width - 20f, linePx);
            Rect stage = UnityEngine.Rect.MinMaxRect(r.x + 3f, r.y + 2f, r.xMax - 3f, top.y + (compact ? 2f : 4f));
            // On a very short panel the stage is 24px or less, so the light and the hero are
            // skipped and only the text is drawn.
            if (stage.height > 24f)
            {
                UxVipHeroLight(stage);
                VipHero(stage, uxVipHero);
            }
            UxDraw.CardTitle(r, club, compact ? 1.75f : 2.33f, compact ? 7 : 10, compact ? 1.25f : 1.5f, TextAnchor.MiddleCenter);
            // Non-Soulreaper heroes show two fixed notes and return before any progress bar is
            // drawn.
            if (uxVipHero != 4)
            {
                UxFont.TextFirstFit(top, new []{"Permanent class, bought on its own", "Bought on its own"}, compact ? 13 : 14, UxTokens.Ivory, TextAnchor.MiddleCenter, false);
                UxFont.TextFirstFit(bottom, new []{"VIP days do not unlock it", "Not unlocked by VIP"}, 13, UxTokens.Muted, TextAnchor.MiddleCenter, false);
                return;
            }
            bool forever = VipForever;
            // The day count is clamped to 0..90 and treated as 0 when signed out, so the bar
            // fraction stays within 0..1.
            int days = VipSignedIn ? Mathf.Clamp(StoreCatalog.VipDays, 0, 90) : 0;
            if (forever)
            {
                UxFont.Text(top, "The Soulreaper is yours forever.", compact ? 13 : 14, UxTokens.Ivory, TextAnchor.MiddleCenter, false);
            }
            else
            {
                UxFont.TextFirstFit(top, new []{UxDeskReaperDaysShort, "90 VIP days = Soulreaper"}, compact ? 13 : 14, UxTokens.Ivory, TextAnchor.MiddleCenter, false);
            }
            // known is false only when signed in with no catalog data; the bar then reads "- / 90"
            // instead of a misleading 0.
            bool known = !VipSignedIn || StoreCatalog.Data != null;
            // With reduced motion the fill jumps straight to its value; otherwise it eases in
            // through the UxMotion progress measured from vipTabAt. Example: 45 days settles at
            // 0.5, and a forever owner gets a full bar labelled "90 / 90".
            float settle = UxMotion.Reduced || PauseReducedMotion ? 1f : UxMotion.Decelerate(UxMotion.Progress(vipTabAt, 0.6f));
            float fill = (forever ? 1f : days / 90f) * settle;
            UxDraw.ProgressBar(bottom, fill, Loc.Raw((forever ? "90" : known ? days.ToString() : "-") + " / 90"), 13);
        }

        // Hero lighting: a slow additive violet bloom behind the hero.
        void UxVipHeroLight(Rect stage)
        {
            // Drawing only has an effect on Repaint, so layout and input events return early. The
            // disc texture is built once and then reused.
            if (Event.current.type != EventType.Repaint) return;
            if (discTex == null) discTex = CircleTex(false);
            // The sine maps pulse into 0..1, and reduced motion pins it at 0.5. Each layer's alpha
            // is therefore 0.05 to 0.07, scaled by the GUI alpha.
            float pulse = UxMotion.Reduced || PauseReducedMotion ? 0.5f : (Mathf.Sin(Time.unscaledTime * 1.6f) + 1f) * 0.5f;
            Vector2 c = new Vector2(stage.center.x, stage.y + stage.height * 0.55f);
            float unit = Mathf.Min(stage.width, stage.height * 1.05f);
            Color vio = UxTokens.Tint(UxTokens.Violet500);
            // Four concentric ellipses, each one smaller than the last. i=0 is unit wide and 0.9
            // of the stage tall; i=3 is 0.46 unit wide and 0.42 tall. The overlaps stack alpha
            // toward the centre, and rounding keeps each edge on whole pixels.
            for (int i = 0; i < 4; i++)
            {
                float aw = unit * (1f - i * 0.18f);
                float ah = stage.height * (0.9f - i * 0.16f);
                vio.a = (0.05f + 0.02f * pulse) * GUI.color.a;
                DrawEllipse(new Rect(Mathf.Round(c.x - aw / 2f), Mathf.Round(c.y - ah / 2f), Mathf.Round(aw), Mathf.Round(ah)), discTex, vio);
            }
        }

        // A VIP offer card: title and rule, the price band (with a medallion on
        // wide cards), the terms line and the buy button.
        void UxVipCard(Rect r, int which, bool compact)
        {
            // Wide cards pin the buy button to the bottom and centre the price and terms in the
            // space between the title rule and the button. Compact cards put the price and an
            // inline button on one row when both fit.
            UxVipOffer o = UxVipOfferFor(which);
            UxDraw.Card(r, false, compact ? 1f : 1.25f);
            float titlePx = compact ? 1.5f : 1.75f;
            float titleBottom = UxDraw.CardTitle(r, o.Title, titlePx, compact ? 6 : 9, compact ? 1f : 1.25f, TextAnchor.MiddleLeft);
            UxDraw.HLine(r.x + UxSdSep, r.xMax - UxSdSep, titleBottom, UxTokens.Steel);
            float priceLine = compact ? 1.5f : 1.75f;
            Rect visual, field, terms;
            int priceSize;
            TextAnchor priceAlign;
            string inlineLabel = o.Label;
            bool hasTerms = true;
            if (!compact)
            {
                const float button = 28f;
                visual = UxDraw.Snap(new Rect(r.x + UxSdSep, r.yMax - 9f - button, r.width - 24f, button));
                // Cards at least 160px tall get a 30px price.
                priceSize = r.height >= 160f ? 30 : VipGlyphSize07;
                float priceLineHeight = Mathf.Ceil(priceSize * 1.25f);
                float termsGap = UxPauseSessionTitle, stackBottom = titleBottom + UxDraw.Hair;
                // gap is half of the spare height, floored at zero so a cramped card stacks tight
                // instead of overlapping. Example: with stackBottom 50, button top 150 and size 30
                // (line height ceil(37.5) = 38), gap = (150 - 50 - 38 - termsGap) / 2.
                float stackHeight = priceLineHeight + termsGap, gap = Mathf.Max(0f, (visual.y - stackBottom - stackHeight) / 2f);
                field = new Rect(r.x + UxSdSep, stackBottom + gap, r.width - 24f, priceLineHeight);
                terms = new Rect(r.x + UxSdSep, stackBottom + gap + priceLineHeight, r.width - 24f, termsGap);
                priceAlign = TextAnchor.MiddleCenter;
                // The medallion is capped at 40px and at the price line plus 2. It appears only
                // when it reaches UxHdAccount and the card is at least 196px wide. The medallion
                // and the full-size price are centred as one group, and the price is then
                // left-aligned beside it.
                float sealTarget = Mathf.Min(40f, priceLineHeight + 2f);
                if (sealTarget >= UxHdAccount && r.width >= 196f)
                {
                    float groupWidth = Mathf.Min(r.width - 24f, sealTarget + 8f + UxVipPriceWidth(o.Price, o.Suffix, priceSize));
                    Rect seal = UxDraw.Snap(new Rect(Mathf.Round(r.center.x - groupWidth / 2f), stackBottom + gap + (priceLineHeight - sealTarget) / 2f, sealTarget, sealTarget));
                    UxVipProductMedallion(seal, which);
                    field = UnityEngine.Rect.MinMaxRect(seal.xMax + 8f, stackBottom + gap, r.xMax - UxSdSep, stackBottom + gap + priceLineHeight);
                    priceAlign = TextAnchor.MiddleLeft;
                }
                // Wide cards draw their label through UxVipButton, which can shorten or wrap it,
                // so no inline label is kept.
                inlineLabel = null;
            }
            else
            {
                // Compact layout: the button may take up to 56% of the inner width, and the label
                // is fitted to that width minus 20px of chrome. Example: r.width 300 gives
                // labelArea 156.8, so the label must fit 136.8, and the button width is then
                // clamped to 72..156.8.
                float top = titleBottom + 3f;
                float labelArea = (r.width - 20f) * 0.56f;
                float chrome = 20f;
                inlineLabel = UxVipFitLabel(o.Label, priceLine, labelArea - chrome);
                float labelWidth = inlineLabel == null ? labelArea : Mathf.Clamp(UxFont.DisplayWidth(inlineLabel, priceLine) + chrome, 72f, labelArea);
                const float pad = 10f, button = UxHdAccount;
                priceSize = 20;
                priceAlign = TextAnchor.MiddleLeft;
                // The price must fit at 16px bold in the space left of the button; an empty price
                // always counts as fitting.
                bool inline = inlineLabel != null, fits = string.IsNullOrEmpty(o.Price) || UxFont.Width(o.Price, 16, true) <= r.xMax - pad - labelWidth - 8f - (r.x + pad);
                if (inline && fits)
                {
                    visual = UxDraw.Snap(new Rect(r.xMax - pad - labelWidth, top + (button - MobileTrackDivider) / 2f, labelWidth, MobileTrackDivider));
                    field = UnityEngine.Rect.MinMaxRect(r.x + pad, top, visual.x - 8f, top + button);
                    terms = new Rect(r.x + pad, top + button + 1f, r.width - 20f, 16f);
                }
                else
                {
                    // Fallback: the price is centred above a full-width button, the terms line is
                    // dropped, and UxVipButton fits the label itself.
                    hasTerms = false;
                    inlineLabel = null;
                    field = new Rect(r.x + pad, top, r.width - 20f, 24f);
                    visual = UxDraw.Snap(new Rect(r.x + pad, Mathf.Min(field.yMax + 2f, r.yMax - 6f - MobileTrackDivider), r.width - 20f, MobileTrackDivider));
                    terms = default(Rect);
                    priceAlign = TextAnchor.MiddleCenter;
                }
            }
            UxVipPrice(field, o.Price, o.Suffix, priceSize, priceAlign, o.Dim);
            // Gold is used only on the monthly card with a tone, inactive and with a single terms
            // line. In UxVipOfferFor that combination is the subscribed, renewal-cancelled state.
            if (hasTerms) UxFont.TextFirstFit(terms, o.Terms, 13, o.Tone != null && !o.Active && which == 0 && o.Terms.Length == 1 ? UxTokens.Gold : UxTokens.Muted, compact ? TextAnchor.MiddleLeft : TextAnchor.MiddleCenter, false);
            // The same hit rect drives both the hover state and the click, so what the user sees
            // and what the click does stay in agreement.
            Rect vr = UxMetrics.Hit(visual);
            if (inlineLabel != null) UxDraw.Button(visual, inlineLabel, UxDraw.Kind.Premium, UxVipState(vr, o.Active), priceLine, o.Tone);
            else UxVipButton(visual, o.Label, UxDraw.Kind.Premium, UxVipState(vr, o.Active), priceLine, o.Tone, 8f);
            // Each branch returns, so a click on the button cannot also fall through to the
            // card-wide click below.
            if (o.Active && VipClick(vr))
            {
                if (o.SignIn) { VipSignIn(); return; }
                if (o.Awakened) { OpenAwakened24(false); return; }
                Store.Open(o.Kind);
                Sfx.Play("ui", 0.6f);
                return;
            }
            // Clicking elsewhere on a class card switches the hero: card 2 selects 5 and card 3
            // selects 4, the value the hero panel treats as Soulreaper.
            if (which >= 2 && VipClick(r))
            {
                uxVipHero = which == 2 ? 5 : 4;
                Sfx.Play("ui", 0.4f);
            }
        }

        // The VIP offer mark inside the card's seal well: a class portrait for
        // class offers, otherwise a pixel sigil.
        void UxVipProductMedallion(Rect well, int which)
        {
            // For class cards the portrait component is added to this object once and kept in
            // vipStage. When a portrait exists it fills 70% of the well and the method returns;
            // otherwise it falls through to the sigil.
            UxVipTabsParts.Medallion(well, false);
            if (which >= 2)
            {
                if (!vipStage) vipStage = gameObject.AddComponent<ClassSelectionStage03>();
                Texture portrait = vipStage.Portrait(which == 2 ? 5 : 4);
                if (portrait != null)
                {
                    // Reaper or Awakened portrait for class offers.
                    if (Event.current.type == EventType.Repaint)
                    {
                        float pot = Mathf.Round(well.width * 0.7f);
                        GUI.DrawTexture(new Rect(well.center.x - pot / 2f, well.center.y - pot / 2f, pot, pot), portrait, ScaleMode.ScaleAndCrop, true);
                    }
                    return;
                }
            }
            // Any index of 3 or more gets the scythe. The sigil is scaled so its larger pixel
            // dimension spans 60% of the well, and Max(1) guards a sigil reported as zero-sized.
            string sigil = which == 0 ? "crown" : which == 1 ? "pass" : which == 2 ? "awakened" : "scythe";
            Vector2Int size = UxVipDeskParts.Size(sigil);
            UxVipDeskParts.PixelsCentered(well.center, sigil, Mathf.Round(well.width * 0.6f) / Mathf.Max(1, Mathf.Max(size.x, size.y)));
        }

        // Label fitting: the buy wording steps down its shorter variants, other
        // states fall back to a short twin.
        static string UxVipFitLabel(string label, float px, float width)
        {
            // A label that is null, empty or already fits is returned unchanged.
            if (string.IsNullOrEmpty(label) || UxFont.DisplayWidth(label, px) <= width) return label;
            // The first buy wording tries the later wordings in order and takes the first that
            // fits. It returns null when none fit, which is the only path that returns null;
            // callers must handle it.
            if (label == UxVipBuyWordings[0])
            {
                for (int i = 1; i < UxVipBuyWordings.Length; i++)
                    if (UxFont.DisplayWidth(UxVipBuyWordings[i], px) <= width) return UxVipBuyWordings[i];
                return null;
            }
            // Other labels take their short twin, or keep the original when there is none, even if
            // it is still too wide.
            return UxVipShortLabel(label) ?? label;
        }

        // A label that does not fit first takes a shorter wording, then wraps
        // onto two lines at a space. Results are cached per size.
        static string[] UxVipLabelLines(string label, float px, float width, float height)
        {
            // The key quantises width and height to quarter pixels and includes the locale setting
            // and the physical font size, so a change to any of them forces a fresh layout.
            var k = new UxVipLinesKey { Label = label, Pt = Loc.Pt, Width = Mathf.RoundToInt(width * 4f),
                Height = Mathf.RoundToInt(height * 4f), Phys = Mathf.RoundToInt(UxFont.Phys(px, UxFont.Scale) * 100f / UxFont.Scale) };
            string[] lines;
            if (uxVipLines.TryGetValue(k, out lines)) return lines;
            string cut = UxVipFitLabel(label, px, width);
            // Because fitting returns null only for the first buy wording, only that label is ever
            // wrapped onto two lines.
            if (cut != null) lines = new[] { cut };
            else
            {
                // Each space in the translated text is tried as a split point, keeping the split
                // whose wider half is narrowest while still fitting. Example: for "A BB CCC" the
                // splits "A | BB CCC" and "A BB | CCC" are compared by their wider halves. The
                // loop stops at -1, or at a space at index 0.
                string raw = Loc.T(label) ?? "", first = null, second = null;
                float bestWidth = float.MaxValue;
                float lineHeight = UxFont.DisplayHeight(px);
                float gap = Mathf.Max(UxFont.DisplayAccent(px), UxDraw.Hair * 2f);
                // Wrapping is only tried when two lines plus their gap fit the height.
                if (lineHeight * 2f + gap <= height)
                    // Pick the space that leaves the two lines as balanced as possible.
                    for (int s = raw.IndexOf(' '); s > 0; s = raw.IndexOf(' ', s + 1))
                    {
                        string a = Loc.Raw(raw.Substring(0, s).TrimEnd()), b = Loc.Raw(raw.Substring(s + 1).TrimStart());
                        float wider = Mathf.Max(UxFont.DisplayWidth(a, px), UxFont.DisplayWidth(b, px));
                        if (wider > width || wider >= bestWidth) continue;
                        bestWidth = wider;
                        first = a;
                        second = b;
                    }
                // With no usable split, the last buy wording is drawn even if it overflows; cut is
                // always null on this path.
                lines = first != null ? new[] { first, second } : new[] { cut ?? UxVipBuyWordings[UxVipBuyWordings.Length - 1] };
            }
            // Once the cache passes its size limit it is cleared wholesale rather than trimmed,
            // which keeps its memory bounded.
            if (uxVipLines.Count > VipAtlasHeight07) uxVipLines.Clear();
            uxVipLines[k] = lines;
            return lines;
        }

        /// <summary>
        /// Draws the button chrome with an empty label, then draws the text itself so it can be one
        /// line or two. Enabled premium buttons use navy text, other enabled buttons use ivory, and
        /// disabled ones use the tone or muted colour, all scaled by the GUI alpha.
        /// </summary>
        static void UxVipButton(Rect visual, string label, UxDraw.Kind kind, UxDraw.State state, float px, Color? tone, float pad)
        {
            UxDraw.Button(visual, "", kind, state, px, tone);
            Rect txt = new Rect(visual.x + pad, visual.y + 2f, visual.width - pad * 2f, visual.height - 4f);
            // A pressed button shifts its text down one hair so it appears to sink with the
            // chrome.
            if (state == UxDraw.State.Pressed) txt.y += UxDraw.Hair;
            Color c = (state != UxDraw.State.Disabled ? (kind == UxDraw.Kind.Premium ? UxTokens.Navy900 : UxTokens.Ivory) : (tone ?? UxTokens.Muted));
            c.a *= GUI.color.a;
            bool shadow = kind != UxDraw.Kind.Premium && state != UxDraw.State.Disabled;
            string[] lines = UxVipLabelLines(label, px, txt.width, txt.height);
            if (lines.Length == 1)
            {
                UxFont.Display(txt, lines[0], px, c, TextAnchor.MiddleCenter, shadow, px);
                return;
            }
            // The two lines are centred as one block of height 2 * lineH + gap, which matches the
            // height test in UxVipLabelLines.
            float lineH = UxFont.DisplayHeight(px), gap = Mathf.Max(UxFont.DisplayAccent(px), UxDraw.Hair * 2f);
            float lineY = txt.center.y - (lineH * 2f + gap) / 2f;
            UxFont.Display(new Rect(txt.x, lineY, txt.width, lineH), lines[0], px, c, TextAnchor.MiddleCenter, shadow, px);
            UxFont.Display(new Rect(txt.x, lineY + lineH + gap, txt.width, lineH), lines[1], px, c, TextAnchor.MiddleCenter, shadow, px);
        }

        // Short twins for long state labels on the smallest compact buttons.
        static string UxVipShortLabel(string label)
        {
            // Any label not listed returns null, so UxVipFitLabel keeps the original text.
            switch (label)
            {
                case "UNAVAILABLE IN APP": case "STORE UNAVAILABLE": return "UNAVAILABLE";
                case "OPENS SOON": return "SOON";
                case "VIEW AWAKENED": return "VIEW";
                case "TRY AGAIN": return "RETRY";
                case "PLEASE WAIT": return "WAIT";
                case "ALREADY SUBSCRIBED": return "ACTIVE";
                case "PAYMENT PENDING": return "PENDING";
                case "LOADING...": return "...";
            }
            return null;
        }

        /// <summary>
        /// Builds a new offer on every call: 0 is monthly, 1 is the pass, 2 is Awakened and any
        /// other index is Soulreaper. its is null until catalog data exists.
        /// </summary>
        Hud.UxVipOffer UxVipOfferFor(int which)
        {
            StoreCatalog.Items its = StoreCatalog.Data != null ? StoreCatalog.Data.items : null;
            Hud.UxVipOffer o = new Hud.UxVipOffer();
            o.Suffix = "";
            switch (which)
            {
                case 0:
                    o.Title = "VIP MONTHLY";
                    o.Price = StoreCatalog.Price(its != null ? its.vip_month : null);
                    o.Suffix = "/ month";
                    // "renewal cancelled" appears only while subscribed, not renewing and with no
                    // payment pending.
                    o.Terms = VipSubscribed && !VipSubscriptionRenews && !VipSubscriptionPaymentPending
                        ? new[] { "renewal cancelled" }
                        : new[] { "renews every month, cancel anytime", "monthly, cancel anytime" };
                    // A subscribed user gets the disabled subscription label. Its tone is danger
                    // while a payment is pending and success otherwise.
                    UxVipBuyOffer(ref o, "vip_month", VipSubscribed ? VipSubscriptionLabel : "SUBSCRIBE", !VipSubscribed);
                    if (VipSubscribed) o.Tone = VipSubscriptionPaymentPending ? UxTokens.Danger : UxTokens.Success;
                    break;
                case 1:
                    o.Title = "30-DAY PASS";
                    o.Price = StoreCatalog.Price(its != null ? its.vip_pass : null);
                    o.Terms = new[] { "30 days of VIP" };
                    UxVipBuyOffer(ref o, "vip_pass", "BUY", true);
                    break;
                case 2:
                    o.Title = "AWAKENED";
                    o.Price = Aw24Price;
                    o.Terms = Aw24Discount && !Aw24Owned ? new[] { "permanent class, VIP 50% off", "VIP 50% off" } : new[] { "permanent class" };
                    UxVipAwakenedOffer(ref o);
                    break;
                default:
                    o.Title = "SOULREAPER";
                    o.Price = StoreCatalog.Price(its != null ? its.soulreaper : null);
                    o.Terms = new[] { "permanent class" };
                    // An owned Soulreaper reads OWNED, disabled, dimmed and in the success tone.
                    UxVipBuyOffer(ref o, "soulreaper", VipForever ? "OWNED" : "BUY", !VipForever);
                    if (VipForever) { o.Tone = UxTokens.Success; o.Dim = true; }
                    break;
            }
            return o;
        }

        void UxVipBuyOffer(ref Hud.UxVipOffer o, string kind, string label, bool enabled)
        {
            // A closed store reads OPENS SOON; a missing catalog reads LOADING
            // or STORE UNAVAILABLE.
            bool open = StoreCatalog.Data != null && StoreCatalog.Data.open;
            // An enabled offer in an allowed store shows sign-in whenever signed out; that state
            // counts as Active so the click reaches VipSignIn.
            bool signIn = enabled && VipStoreAllowed && !VipSignedIn;
            // Buying needs every condition at once: enabled, allowed, signed in, an open catalog,
            // and either review mode or an available store.
            bool active = enabled && VipStoreAllowed && VipSignedIn && open && (VipReviewActive || Store.Available);
            // Label precedence: not allowed, then signed out, then no catalog, then closed. A
            // disabled offer keeps the label it was given.
            if (!VipStoreAllowed && enabled) label = "UNAVAILABLE IN APP";
            else if (signIn) label = "SIGN IN TO BUY";
            else if (StoreCatalog.Data == null && enabled) label = StoreCatalog.Loading ? "LOADING..." : "STORE UNAVAILABLE";
            else if (!open && enabled) label = "OPENS SOON";
            // Outside review mode Store.Prepare is called on every event while the offer is
            // active.
            if (active && !VipReviewActive) Store.Prepare(kind);
            o.Kind = kind;
            o.Label = label;
            o.Active = active || signIn;
            o.SignIn = signIn;
            if (!enabled) o.Dim = true;
        }

        void UxVipAwakenedOffer(ref Hud.UxVipOffer o)
        {
            // Labels are checked in order, and only the first match applies. A native Awakened
            // purchase skips the catalog loading and open checks. Only sign-in, view and retry
            // make the button active.
            Aw24PrepareOffer();
            bool available = VipStoreAllowed || Aw24Native;
            o.Awakened = true;
            if (Aw24Owned) { o.Label = "OWNED"; o.Tone = UxTokens.Success; o.Dim = true; }
            else if (!Online.SignedIn)
            {
                o.Label = available ? "SIGN IN TO BUY" : "UNAVAILABLE IN APP";
                o.Active = o.SignIn = available;
            }
            else if (!available) o.Label = "UNAVAILABLE IN APP";
            else if (Aw24PurchaseReady) { o.Label = "VIEW AWAKENED"; o.Active = true; }
            else if (!Aw24Native && StoreCatalog.Data == null && StoreCatalog.Loading) o.Label = "LOADING...";
            else if (!Aw24Native && StoreCatalog.Data != null && !StoreCatalog.Data.open) o.Label = "OPENS SOON";
            else if (Aw24CanRetry) { o.Label = "TRY AGAIN"; o.Active = true; }
            else o.Label = "PLEASE WAIT";
        }

        float UxVipPriceWidth(string price, string suffix, int size)
        {
            // Measures the same full-size layout that UxVipPrice starts from, without its
            // shrinking, and is used to centre the medallion group. Example: size 30 gives a 19px
            // suffix (30 * 0.62 = 18.6, rounded) and an 8px gap (8.4, rounded).
            if (string.IsNullOrEmpty(price)) return UxFont.Width(Loc.T(UxPriceState(price)) ?? "", Mathf.Min(size, 18), false);
            string suffixLabel = string.IsNullOrEmpty(suffix) ? "" : (Loc.T(suffix) ?? "");
            int suffixSize = Mathf.Max(13, Mathf.RoundToInt(size * 0.62f));
            return UxFont.Width(price, size, true) + (suffixLabel.Length > 0 ? Mathf.Round(size * 0.28f) + UxFont.Width(suffixLabel, suffixSize, false) : 0);
        }

        void UxVipPrice(Rect r, string price, string suffix, int size, TextAnchor align, bool dim)
        {
            Color onCard = dim ? UxTokens.Muted : UxTokens.Ivory;
            // A missing price draws its state text at up to 18px, or a dash when UxPriceMissing
            // rejects it.
            if (string.IsNullOrEmpty(price))
            {
                // Missing prices show their state copy; otherwise a dash.
                if (UxPriceMissing(price)) UxFont.Text(r, UxPriceState(price), Mathf.Min(size, 18), UxTokens.Muted, align);
                else UxFont.Text(r, "-", size, UxTokens.Muted, align, true);
                return;
            }
            string suffixLabel = string.IsNullOrEmpty(suffix) ? "" : Loc.T(suffix);
            int suffixSize = Mathf.Max(13, Mathf.RoundToInt(size * 0.62f));
            int px = size;
            float gap = suffixLabel.Length > 0 ? Mathf.Round(size * 0.28f) : 0f;
            float wPrice = UxFont.Width(price, px, true), wSuffix = suffixLabel.Length > 0 ? UxFont.Width(suffixLabel, suffixSize, false) : 0f;
            // Shrink the price down to 16px; if it still does not fit, drop the suffix.
            for (; px > 16 && wPrice + gap + wSuffix > r.width; px--, wPrice = UxFont.Width(price, px, true)) { }
            // If even 16px is too wide, the suffix is dropped and the price alone is fitted
            // between the full size and 16.
            if (wPrice + gap + wSuffix > r.width)
            {
                suffixLabel = ""; gap = 0f; wSuffix = 0f;
                px = UxFont.FitSize(price, r.width, size, 16, true);
                wPrice = UxFont.Width(price, px, true);
            }
            float total = wPrice + gap + wSuffix;
            // Centred alignment centres the whole price-and-suffix group rather than the price
            // alone.
            float x = align == TextAnchor.MiddleLeft ? r.x : r.center.x - total / 2f;
            UxFont.Text(new Rect(x, r.y, Mathf.Min(wPrice + 2f, r.width), r.height), Loc.Raw(price), px, onCard, TextAnchor.MiddleLeft, true, 16);
            if (suffixLabel.Length > 0)
                UxFont.Text(new Rect(x + wPrice + gap, r.y + Mathf.Round((px - suffixSize) * 0.36f), wSuffix + 2f, r.height), Loc.Raw(suffixLabel), suffixSize, UxTokens.Ivory, TextAnchor.MiddleLeft);
        }

        void UxVtPage(Rect page, int tab, bool compact)
        {
            // A new vipOpenedAt means the VIP screen was opened again, so all three page indices
            // return to the first page.
            if (uxVtOpenSeen != vipOpenedAt)
            {
                uxVtOpenSeen = vipOpenedAt;
                // A fresh mount always starts on this tab's page 1.
                uxVtBenefitPage = uxVtEndPage = uxVtAuraPage = 0;
            }
            switch (tab)
            {
                case 1: UxVtBenefits(page, compact); return;
                case 2: UxVtMine(page, compact); return;
                case 3: UxVtGift(page, compact); return;
                default: UxVtAura(page, compact); return;
            }
        }

        bool UxVtButton(Rect visual, string label, UxDraw.Kind kind, bool enabled, float labelPx, Color? tone = default)
        {
            // Snapping happens before the hit rect is derived, so drawing and clicking use the
            // same pixels. The method returns true only on a click while enabled.
            visual = UxDraw.Snap(visual);
            Rect hit = UxMetrics.Hit(visual);
            UxDraw.State state = UxVipState(hit, enabled);
            UxDraw.Button(visual, "", kind, state, labelPx, tone);
            Color label_color = state != UxDraw.State.Disabled ? (kind == UxDraw.Kind.Premium ? UxTokens.Navy900 : UxTokens.Ivory) : (tone ?? UxTokens.Muted);
            Rect txt = new Rect(visual.x + 8f, visual.y + 2f, visual.width - 16f, visual.height - 4f);
            if (state == UxDraw.State.Pressed) txt.y += UxDraw.Hair;
            UxVipTabsParts.Display(txt, label, labelPx, label_color, TextAnchor.MiddleCenter, kind != UxDraw.Kind.Premium && state != UxDraw.State.Disabled, labelPx);
            return enabled && VipClick(hit);
        }

        // Panel header: gem beside the title, a rule below; returns the rule's y.
        float UxVtTitle(Rect panel, string title, bool compact, TextAnchor align = TextAnchor.MiddleLeft, float rightReserve = 0f)
        {
            // The gem and the title share one line whose height is the larger of the two. The
            // title width is capped by the space left after the margins, the reserve, the gem and
            // a 6px gap, which keeps the centred layout within the panel. The returned rule y
            // tells callers where their content may start.
            float titlePx = compact ? 1.5f : 2f, gemZoom = compact ? 1f : 1.25f, side = compact ? 10f : 12f, top = compact ? 7f : UxPauseN;
            Vector2 pegSize = UxDraw.PixelsSize("gem", gemZoom);
            float lineH = Mathf.Max(UxFont.DisplayHeight(titlePx), pegSize.y), bottom = panel.y + top + lineH / 2f;
            float avail = panel.width - side * 2f - rightReserve - pegSize.x - 6f, tw = Mathf.Min(UxFont.DisplayWidth(title, titlePx), avail);
            float startX = align == TextAnchor.MiddleCenter ? panel.center.x - (pegSize.x + 6f + tw) / 2f : panel.x + side;
            UxDraw.Pixels(startX, bottom - pegSize.y / 2f, "gem", gemZoom);
            UxVipTabsParts.Display(new Rect(startX + pegSize.x + 6f, bottom - lineH / 2f, avail, lineH), title, titlePx, UxTokens.Ivory, TextAnchor.MiddleLeft, true, compact ? 1.25f : 1.5f);
            float ruleBottom = panel.y + top + lineH + (compact ? 5f : 7f);
            UxDraw.HLine(panel.x + side, panel.xMax - side, ruleBottom, UxTokens.Steel);
            return ruleBottom;
        }

        /// <summary>
        /// The back and next hit areas are squares of the pager's height at each end. Back needs
        /// page &gt; 0 and next needs page &lt; count - 1, so a count of 1 disables both. The
        /// else-if allows at most one page change per event.
        /// </summary>
        void UxVtPager(Rect r, ref int page, int count)
        {
            float width = Mathf.Min(r.width, UxVipTabsParts.PagerWidth(r.height));
            Rect pager = UxDraw.Snap(new Rect(r.center.x - width / 2f, r.y, width, r.height));
            bool backEnabled = page > 0, nextEnabled = page < count - 1;
            Rect backHit = UxMetrics.Hit(new Rect(pager.x, pager.y, pager.height, pager.height));
            Rect nextHit = UxMetrics.Hit(new Rect(pager.xMax - pager.height, pager.y, pager.height, pager.height));
            UxVipTabsParts.Pager(pager, page, count, UxVipState(backHit, backEnabled), UxVipState(nextHit, nextEnabled), out Rect backTap, out Rect nextTap);
            if (backEnabled && VipClick(backHit)) { page--; Sfx.Play("ui", 0.4f); }
            else if (nextEnabled && VipClick(nextHit)) { page++; Sfx.Play("ui", 0.4f); }
        }

        // Class-card bracket scale shared by every tab.
        static float UxVtBracket(bool compact)
        {
            return compact ? 1f : 1.25f;
        }

        void UxVtBenefits(Rect page, bool compact)
        {
            float gap = compact ? 6f : 8f;
            // The aside panel takes 20% of the page width, clamped to a minimum and 200px; the
            // cards use the rest.
            float panelW = Mathf.Round(Mathf.Clamp(page.width * 0.2f, compact ? VipAtlasHeight07 : 150f, 200f));
            Rect panel = UxDraw.Snap(new Rect(page.xMax - panelW, page.y, panelW, page.height)), cards = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(page.x, page.y, panel.x - gap, page.yMax));
            float minCard = compact ? 140f : 180f;
            // Columns come from the minimum card width and rows from a 112px minimum height.
            // Example: cards 800 wide, gap 8 and minCard 180 give floor(808 / 188) = 4 columns.
            int cols = Mathf.Clamp(Mathf.FloorToInt((cards.width + gap) / (minCard + gap)), 1, 4), rows = Mathf.Clamp(Mathf.FloorToInt((cards.height + gap) / (112f + gap)), 1, 3);
            UxVtPlanPages(cols * rows);
            // The page index is clamped because the page count can shrink when the capacity
            // changes.
            uxVtBenefitPage = Mathf.Clamp(uxVtBenefitPage, 0, uxVtPages - 1);
            int first = uxVtPageFirst[uxVtBenefitPage], total = uxVtPageCount[uxVtBenefitPage];
            // The grid shrinks to the page's actual count. Example: 5 perks with 4 columns and 3
            // rows give 2 rows, then 3 columns, so the rows hold 3 and 2 cards.
            int usedRows = Mathf.Clamp(Mathf.CeilToInt(total / (float)cols), 1, rows);
            int usedCols = Mathf.Clamp(Mathf.CeilToInt(total / (float)usedRows), 1, cols);
            float cellW = (cards.width - gap * (usedCols - 1)) / usedCols;
            float cellH = (cards.height - gap * (usedRows - 1)) / usedRows;
            for (int benefit = 0; benefit < total; benefit++)
            {
                int rowIndex = benefit / usedCols;
                int inRow = Mathf.Min(usedCols, total - rowIndex * usedCols);
                int colIndex = benefit % usedCols;
                // A short last row is centred by offsetting it by half of its unused width.
                Rect cell = UxDraw.Snap(new Rect(cards.x + (cards.width - (inRow * cellW + (inRow - 1) * gap)) / 2f + colIndex * (cellW + gap), cards.y + rowIndex * (cellH + gap), cellW, cellH));
                UxVtPerkCard(cell, UxVtPerks[first + benefit], compact);
            }
            UxVtBenefitsAside(panel, compact);
        }

        // Splits the perks into pages by group for the given capacity; a group
        // larger than one page is split into even chunks.
        void UxVtPlanPages(int capacity)
        {
            // The plan is cached per capacity in uxVtPagesFor, so it is only recomputed when the
            // grid size changes.
            if (capacity == uxVtPagesFor) return;
            uxVtPagesFor = capacity;
            uxVtPages = 0;
            int index = 0;
            while (index < UxVtPerks.Length && uxVtPages < uxVtPageGroup.Length)
            {
                // Perks of a group must be adjacent in UxVtPerks; a group that reappears later is
                // paged separately.
                int group = UxVtPerks[index].Group, end = index;
                while (end < UxVtPerks.Length && UxVtPerks[end].Group == group) end++;
                // An oversized group is cut into even chunks. Example: 13 perks with capacity 6
                // give 3 parts of 5, so the pages hold 5, 5 and 3. Max(1) guards a zero capacity.
                int size = end - index, parts = Mathf.CeilToInt(size / (float)Mathf.Max(1, capacity));
                int chunk = Mathf.CeilToInt(size / (float)parts);
                // Pages stop at the length of the page arrays, and any perks beyond that get no
                // page.
                for (int role = 0, first = index; role < parts && uxVtPages < uxVtPageGroup.Length; role++, first += chunk)
                {
                    uxVtPageGroup[uxVtPages] = group;
                    uxVtPageFirst[uxVtPages] = first;
                    uxVtPageCount[uxVtPages] = Mathf.Min(chunk, end - first);
                    uxVtPages++;
                }
                index = end;
            }
        }
    }
}
