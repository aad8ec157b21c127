/*
 * Draws the hero chooser screen and the loading notice shown before the roster arrives, all in
 * immediate-mode GUI that is run again on every event. UxHeroSelected resolves which roster row is
 * selected, fixing csSel and csHeroPage when they point at nothing, and reports whether the second
 * page of slots 4 to 7 is shown. UxHeroChooser lays out the title bar, stage, enter button, roster
 * column and profile card. It hands the roster to UxHeroRoster and UxHeroCard and the profile to
 * UxHeroProfile, which uses UxHeroLowerBlock to decide which rows fit. All taps go through
 * UxHeroTap, which clears the shared clicked flag, so the order in which controls test for taps
 * decides which one gets a click.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// The hero chooser and its loading state, drawn each frame from the
    /// overlay's GUI pass.
    /// </summary>
    public partial class Hud : MonoBehaviour
    {
        /// <summary>The selected roster row, when one is loaded.</summary>
        private Online.CharRow UxHeroSelected(out bool secondPage)
        {
            // First pass: the row whose slot equals csSel. Only slots 0 to 7 count, which are the
            // two pages of four.
            Online.CharRow selected = null;
            foreach (Online.CharRow row in Online.Chars)
            {
                if (row != null && row.slot >= 0 && row.slot < 8
                    && row.slot == csSel)
                {
                    selected = row;
                    break;
                }
            }

            // When csSel matches no valid row, the first row in roster order with a slot in 0 to 7
            // becomes the selection. The page follows it as slot / 4, so slot 5 moves to page 1.
            // If no row qualifies, the result stays null and csSel and csHeroPage are left as they
            // were.
            if (selected == null)
            {
                foreach (Online.CharRow row in Online.Chars)
                {
                    if (row != null && row.slot >= 0 && row.slot < 8)
                    {
                        csSel = row.slot;
                        selected = row;
                        csHeroPage = row.slot / 4;
                        break;
                    }
                }
            }

            // The second page exists once VIP is live, or once a hero holds a
            // second-page slot.
            secondPage = Entitlements.Vip;
            // A row in slot 4 or higher turns the second page on even without VIP, so a hero kept
            // from an earlier entitlement can still be reached. This loop has no upper bound on
            // the slot.
            foreach (Online.CharRow row in Online.Chars)
            {
                if (row != null && row.slot >= 4) secondPage = true;
            }

            // With no second page, the page is forced back to 0 so a leftover csHeroPage of 1
            // cannot show slots 4 to 7.
            if (!secondPage) csHeroPage = 0;
            return selected;
        }

        /// <summary>The full screen behind the chooser: the camp photo,
        /// otherwise navy900.</summary>
        private void UxHeroBackdrop(UxHeroGrid g)
        {
            // The backdrop covers the whole virtual view, VW by VH.
            Rect view = new Rect(0f, 0f, VW, VH);
            // Both the photo and the fallback fill are drawn only on Repaint events. The chrome
            // below is called on every event.
            if (Event.current.type == EventType.Repaint)
            {
                // This uses Unity's object truth test, so an unassigned or destroyed texture falls
                // through to the navy fill.
                if (csCampBackground)
                {
                    GUI.DrawTexture(view, csCampBackground, ScaleMode.ScaleAndCrop, false);
                }
                else
                {
                    UxDraw.Fill(view, UxTokens.Navy900);
                }
            }

            UxHeroChrome(g);
        }

        /// <summary>
        /// The band under the title bar and the stage frame: the frame's
        /// hairline, a steel rule under the bar, and corner brackets sized for
        /// the compact or wide layout.
        /// </summary>
        private void UxHeroChrome(UxHeroGrid g)
        {
            // The band runs from the top of the screen to half a gap below the bar. For example,
            // Bar.yMax 48 and Gap 12 give a rule at y 54. The band is filled solid so the title
            // bar never sits directly on the photo.
            float ruleH = g.Bar.yMax + g.Gap / 2f;
            UxDraw.Fill(new Rect(0f, 0f, VW, ruleH), UxTokens.Navy900);
            UxDraw.Frame(g.Frame, UxTokens.Steel, UxDraw.Hair);
            UxDraw.HLine(g.Frame.x, g.Frame.xMax, ruleH, UxTokens.Steel);
            // Brackets are drawn at scale 1 in the compact layout and 1.25 in the wide one.
            UxDraw.Brackets(g.Frame, g.Compact ? 1f : 1.25f);
        }

        /// <summary>
        /// True on the same frame a click first registers on <paramref name="hit"/>.
        /// The click is consumed here so that callers acting on it once have no
        /// double-fire path to cancel by hand.
        /// </summary>
        private bool UxHeroTap(Rect hit, bool enabled)
        {
            // A tap needs five things: the control is enabled, GUI.enabled is true, a click is
            // pending, the button index is 0, and the pointer is inside the rect. Any failure
            // leaves the click pending for later controls.
            if (!enabled || !GUI.enabled || !clicked || clickButton != 0 || !hit.Contains(mouse))
            {
                return false;
            }

            // Clearing the flag means that within one event only the first control whose rect
            // holds the click gets it. Overlapping controls are resolved by the order in which
            // callers test them.
            clicked = false;
            return true;
        }

        /// <summary>
        /// The visual state of a control: a disabled control reads as disabled,
        /// then a held pointer over its own rect, then any hover.
        /// </summary>
        private UxDraw.State UxHeroState(Rect hit, bool enabled)
        {
            if (!enabled)
            {
                return UxDraw.State.Disabled;
            }

            // Hover also needs GUI.enabled. Inside a block where GUI.enabled is off, a control
            // shows Normal even when its own enabled flag is true.
            bool hover = GUI.enabled && hit.Contains(mouse);
            // Pressed is shown only when the held pointer is over this control's own rect. A press
            // held elsewhere does not light it up.
            if (hover && GameInput.UiPointerHeld)
            {
                return UxDraw.State.Pressed;
            }

            // Under touch controls a resting pointer is not a hover.
            return hover && !TouchControls.Active
                ? UxDraw.State.Hover
                : UxDraw.State.Normal;
        }

        /// <summary>
        /// Draws the title bar with its MANAGE and SIGN OUT buttons and reports
        /// their hit rects.
        /// </summary>
        private void UxHeroBar(UxHeroGrid g, bool manage, bool manageOn,
            bool signOutOn, out Rect manageHit, out Rect signHit)
        {
            // The title and button scale steps and the gap between icon and label all grow in the
            // wide layout.
            float titleStep = g.Compact ? 2f : 2.67f;
            float buttonStep = g.Compact ? 1.5f : 1.75f;
            float buttonGap = g.Compact ? 1.25f : 1.5f;
            Texture2D gearIcon = UxHeroParts.Get("gear");
            Texture2D exitIcon = UxHeroParts.Get("exit");
            Rect titleBlock = UxHeroParts.TitlePlate(
                g.Bar, "CHOOSE YOUR HERO", titleStep, g.Compact);
            // Without MANAGE, a zero-size rect at the bar's origin is used. The title bar's left
            // limit then falls back to g.Bar.x, as the TitleBar call below shows.
            Rect manageRect = manage
                ? UxHeroParts.BarButton(g.Bar, "MANAGE", gearIcon, buttonStep, buttonGap, g.Compact, true)
                : new Rect(g.Bar.x, g.Bar.y, 0f, 0f);
            Rect signRect = UxHeroParts.BarButton(
                g.Bar, "SIGN OUT", exitIcon, buttonStep, buttonGap, g.Compact, false);
            // Callers test and record the rects from UxMetrics.Hit, not the drawn rects. An empty
            // Rect has zero width, so Rect.Contains never matches it and the absent MANAGE button
            // can never be tapped.
            manageHit = manage ? UxMetrics.Hit(manageRect) : new Rect();
            signHit = UxMetrics.Hit(signRect);

            // The title bar is told the free span between the MANAGE button's right edge (or the
            // bar's left edge) and the SIGN OUT button's left edge.
            UxHeroParts.TitleBar(g.Bar, titleBlock, "CHOOSE YOUR HERO",
                titleStep, manage ? manageRect.xMax : g.Bar.x, signRect.x,
                g.Frame.y, g.Compact);
            // Each region drawn on this bar is passed to SelectionRecord under a fixed name:
            // header, manage and signout.
            SelectionRecord("header", titleBlock);
            if (manage)
            {
                SelectionRecord("manage", manageHit);
                UxHeroParts.Button(manageRect, "MANAGE", gearIcon, UxDraw.Kind.Secondary,
                    UxHeroState(manageHit, manageOn), buttonStep, buttonGap, null,
                    1.5f);
            }

            SelectionRecord("signout", signHit);
            UxHeroParts.Button(signRect, "SIGN OUT", exitIcon, UxDraw.Kind.Secondary,
                UxHeroState(signHit, signOutOn), buttonStep, buttonGap, null,
                1.5f);
        }

        /// <summary>
        /// The brief window between route entry and the roster arriving: a
        /// notice over the camp backdrop, retrying the roster request every
        /// three seconds.
        /// </summary>
        private void UxHeroLoading(UxHeroGrid g)
        {
            // Unscaled time keeps the retry interval independent of Time.timeScale.
            float now = Time.unscaledTime;
            // A new roster request is sent only when none is in flight and the retry time has
            // passed. csRetry is moved 3 s ahead before the call, so a request at now = 10.2
            // blocks the next one until after 13.2.
            if (!Online.CharsLoading && now > csRetry)
            {
                csRetry = now + 3f;
                Online.RefreshChars();
            }

            UxHeroBackdrop(g);
            // The bar is drawn without MANAGE, and SIGN OUT stays enabled so the player can leave
            // while loading. The MANAGE hit output is discarded.
            UxHeroBar(g, false, false, true, out _, out Rect signRect);
            // Any roster error text replaces the loading notice.
            string notice = string.IsNullOrEmpty(Online.CharsError)
                ? "Loading your heroes..."
                : Online.CharsError;
            UxHeroParts.Chip(
                new Vector2(g.Body.center.x, g.Body.center.y + 14f),
                g.Body.width * 0.6f, notice, g.Compact ? 15 : 16, UxTokens.Ivory,
                true, 2);
            // The sign-out tap is tested after drawing, using the hit rect that UxHeroBar
            // reported.
            if (UxHeroTap(signRect, true))
            {
                Sfx.Play("ui", 0.5f, 0.08f);
                SelectionSignOut();
            }
        }

        /// <summary>
        /// The chooser: a title bar, the selected-hero stage, the enter button,
        /// the roster and the profile card. Returns true once the screen hands
        /// off by entering the world or signing out.
        /// </summary>
        private bool UxHeroChooser(UxHeroGrid g, Online.CharRow selected, bool secondPage)
        {
            // Any open overlay makes the screen modal: the manage panel, a pending creation slot
            // (csCreateSlot of 0 or more) or protOpen. Being modal blocks the bar buttons, the
            // roster, the enter button and the Enter key.
            bool modal = csManageOpen || csCreateSlot >= 0 || protOpen;
            RefreshHeroPlateRanks();

            UxHeroBackdrop(g);

            Rect body = g.Body;
            float gap = g.Compact ? 6f : 8f;
            // The roster sits in a column of width g.Col on the left and the profile in an equal
            // column on the right. The centre lies between them with a 6 or 8 px gap on each side.
            // For example, body x from 0 to 1000 with Col 260 and gap 8 gives a centre from 268 to
            // 732.
            Rect roster = new Rect(body.x, body.y, g.Col, body.height);
            Rect profile = new Rect(body.xMax - g.Col, body.y, g.Col, body.height);
            Rect centre = UnityEngine.Rect.MinMaxRect(roster.xMax + gap, body.y, profile.x - gap, body.yMax);

            bool can = !modal && !csBusy;
            UxHeroBar(g, true, can, can, out Rect manageHit, out Rect signHit);

            // The call to action, sized to its label.
            string label = csBusy ? "ENTERING..." : "ENTER THE WORLD";
            float ctaStep = g.Compact ? 2f : 2.33f;
            // The button width is the label's display width plus UxCdBar. It is held to at least
            // 200 and at most the smaller of centre width minus 8 and 340.
            float ctaW = Mathf.Clamp(UxFont.DisplayWidth(label, ctaStep) + UxCdBar,
                200f, Mathf.Min(centre.width - 8f, 340f));
            float stageMinX = centre.center.x - ctaW / 2f;
            // The button is centred in the centre column and is MobileTouch high. Its bottom sits
            // 2 or 4 px above the bottom of the body.
            Rect cta = UxDraw.Snap(new Rect(stageMinX,
                body.yMax - MobileTouch - (g.Compact ? 2f : 4f), ctaW, MobileTouch));
            Rect ctaHit = UxMetrics.Hit(cta);
            // The stage fills the centre column from the top of the body to 4 px above the enter
            // button.
            Rect stage = UnityEngine.Rect.MinMaxRect(centre.x, body.y, centre.xMax, cta.y - 4f);

            SelectionRecord("stage", stage);

            if (selected != null)
            {
                // A preview is requested every event at the stage's pixel size. It is drawn only
                // on Repaint and only when the returned texture passes Unity's object truth test.
                Texture preview = csStage.Request(selected, SelectionPixels(stage));
                if (preview && Event.current.type == EventType.Repaint)
                {
                    GUI.DrawTexture(stage, preview, ScaleMode.ScaleToFit, true);
                }
            }

            // The error chip is centred 6 px above the enter button, across the width of the
            // centre column.
            float above = cta.y - 6f;
            if (!string.IsNullOrEmpty(csError))
            {
                Rect e = UxHeroParts.Chip(new Vector2(centre.center.x, above),
                    centre.width, csError, 13, UxTokens.Danger, true, 2);
                above = e.y - 4f;
            }

            // With no hero, a prompt sits just below the stage's centre.
            if (selected == null)
            {
                UxHeroParts.Chip(
                    new Vector2(stage.center.x, stage.center.y + 14f),
                    centre.width, "Create your first hero",
                    g.Compact ? 15 : 16, UxTokens.Ivory, true,
                    1);
            }

            // Roster input follows the same rule as the bar buttons. A true result means a double
            // tap entered the world. The chooser then returns at once, skipping the profile and
            // the enter button for this event.
            bool newrank = UxHeroRoster(roster, g.Compact, selected, secondPage,
                !modal && !csBusy, false);
            if (newrank)
            {
                return true;
            }

            // With no selection, an empty panel with a centred muted notice takes the profile's
            // place.
            if (selected != null)
            {
                UxHeroProfile(profile, selected, g.Compact);
            }
            else
            {
                UxDraw.Panel(profile, g.Compact ? 1f : 1.25f);
                UxFont.Text(new Rect(profile.x + UxSdSep,
                    profile.center.y - UxSdSep, profile.width - 24f,
                    24f),
                    "No hero selected", 14, UxTokens.Muted, TextAnchor.MiddleCenter,
                    false, 13);
            }

            SelectionRecord("enter", cta);
            // The enter button needs a selected hero, no entry already under way, and no open
            // overlay.
            bool ctaOn = selected != null && !csBusy && !modal;
            // The Enter key (main or keypad) is read here but acted on only after the tap check,
            // and only when the button is enabled.
            bool keyEnter = !modal && Event.current.type == EventType.KeyDown
                && (Event.current.keyCode == KeyCode.Return
                    || Event.current.keyCode == KeyCode.KeypadEnter);
            UxHeroParts.Button(cta, label, null, UxDraw.Kind.Primary,
                UxHeroState(ctaHit, ctaOn), ctaStep, 0f, null, 1.5f);
            // Taps are tested in this order: enter, then MANAGE, then SIGN OUT. Because UxHeroTap
            // clears the click, the first match wins.
            if (UxHeroTap(ctaHit, ctaOn))
            {
                Sfx.Play("ui", 0.6f, 0.08f);
                EnterRow(selected);
                return true;
            }

            if (keyEnter && ctaOn)
            {
                // Using the event marks the key press as consumed, so later GUI code in this pass
                // sees it as Used.
                Event.current.Use();
                EnterRow(selected);
                return true;
            }

            // Opening MANAGE resets csDeleteArm and sets csLastClickSlot to -1, which matches no
            // slot. A card tap made before the panel opened therefore cannot pair with the next
            // one as a double tap.
            if (UxHeroTap(manageHit, can))
            {
                Sfx.Play("ui", 0.5f, 0.08f);
                csManageOpen = true;
                csDeleteArm = -9f;
                csLastClickSlot = -1;
            }

            // Signing out counts as a handoff, like entering the world, so the method returns
            // true.
            if (UxHeroTap(signHit, can))
            {
                Sfx.Play("ui", 0.5f, 0.08f);
                SelectionSignOut();
                return true;
            }

            return false;
        }

        /// <summary>
        /// The roster column: four hero cards per page, with the I/II page tabs
        /// and a VIP hint beside them when the second page is in use. Returns
        /// true when a card entered the world.
        /// </summary>
        private bool UxHeroRoster(Rect col, bool compact, Online.CharRow selected,
            bool secondPage, bool input, bool manage)
        {
            float now = Time.unscaledTime;
            UxDraw.Panel(col, compact ? 1f : 1.25f);
            float pad = compact ? 6f : 8f;
            // A page change fades the old page out, then the new one in.
            float reveal = UxMotion.Reduced || PauseReducedMotion
                || uxHeroPagePrev < 0 || uxHeroPagePrev == csHeroPage
                ? 1f : UxMotion.Progress(uxHeroPageAt, NpcPromptOutTime);
            // Clearing the earlier page once the fade ends makes later events skip the animation
            // path.
            if (reveal >= 1f)
            {
                uxHeroPagePrev = -1;
            }

            int page = csHeroPage;
            float slotOpacity = 1f;
            // In the first half the old page is drawn fading out at opacity 1 - Accelerate(2r). In
            // the second half the new page fades in at Decelerate(2r - 1). For example, r = 0.25
            // shows the old page at 1 - Accelerate(0.5), and r = 0.75 shows the new page at
            // Decelerate(0.5). Input is off for the whole transition.
            if (reveal < 1f)
            {
                if (reveal < 0.5f)
                {
                    page = uxHeroPagePrev;
                    slotOpacity = 1f - UxMotion.Accelerate(reveal * 2f);
                }
                else
                {
                    slotOpacity = UxMotion.Decelerate((reveal - 0.5f) * 2f);
                }

                input = false;
            }

            float listTop = col.y;
            if (secondPage)
            {
                // The tab row starts 3 or 4 px above the column's top and takes a 44 px band.
                float tabY = col.y - (compact ? 3f : 4f);
                float tabH = 44f;
                float tabW = compact ? 40f : 42f;
                float stroke = compact ? 28f : 30f;
                float ratio = compact ? 1.75f : 2f;
                for (int i = 0; i < 2; i++)
                {
                    // Tab i sits at x = col.x + pad + i * (tabW + 6). In the wide layout that puts
                    // tab 0 at col.x + 8 and tab 1 at col.x + 56. The visible tab is stroke high
                    // and centred in the band, while its hit rect is a 44 by 44 square on the
                    // tab's centre.
                    Rect tab = UxDraw.Snap(new Rect(col.x + pad + i * (tabW + 6f),
                        tabY + (tabH - stroke) / 2f, tabW, stroke));
                    Rect tabHit = new Rect(tab.center.x - 22f, tabY,
                        44f, tabH);
                    if (!manage)
                    {
                        SelectionRecord("page" + i, tabHit);
                    }

                    UxHeroParts.Tab(tab, i == 0 ? "I" : "II", csHeroPage == i,
                        UxHeroState(tabHit, input), ratio);
                    // Only a tap on the other page starts a change. It records the old page and
                    // the start time that the fade above reads.
                    if (UxHeroTap(tabHit, input) && csHeroPage != i)
                    {
                        uxHeroPagePrev = csHeroPage;
                        uxHeroPageAt = now;
                        csHeroPage = i;
                        Sfx.Play("ui", 0.5f, 0.08f);
                    }
                }

                // Without VIP, the hint is placed just right of the second tab, at col.x + pad + 2
                // * (tabW + 6).
                if (!Entitlements.Vip)
                {
                    UxFont.Text(UnityEngine.Rect.MinMaxRect(col.x + pad + 2f * (tabW + 6f), tabY,
                        col.xMax - pad, tabY + tabH),
                        "VIP slots", 13, UxTokens.Muted, TextAnchor.MiddleLeft, false, 13);
                }

                listTop = tabY + tabH;
            }
            else
            {
                listTop = col.y + (compact ? 3f : 4f);
            }

            // The span left for four cards sets their height: floor(span / 4), clamped to 44
            // through 68. For span 300 this gives 75, clamped to 68. The leftover 28 spread over
            // three gaps gives min(8, floor(28 / 3)) = 8. Below span 176 cards stay 44 high with
            // no gaps and run past the column.
            float span = col.yMax - (compact ? 3f : 4f) - listTop;
            float cardH = Mathf.Clamp(Mathf.Floor(span / 4f),
                44f, 68f);
            float rowGap = Mathf.Max(0f, span - cardH * 4f);
            float rowGapStep = Mathf.Min(8f,
                Mathf.Floor(rowGap / 3f));
            // The drawn card is inset vertically inside its hit rect, by 2 px for tall cards and 1
            // px for short ones.
            float accentInset = cardH >= UxTabsButtonH ? 2f : 1f;

            // The page fade works by scaling the alpha in GUI.color. The original colour is
            // restored after the loop.
            Color dim = GUI.color;
            GUI.color = new Color(dim.r, dim.g, dim.b, dim.a * slotOpacity);
            bool clickedNewSlot = false;
            // The loop stops after a card reports a double-tap entry, so the remaining cards are
            // not drawn for that event.
            for (int i = 0; i < 4 && !clickedNewSlot; i++)
            {
                // Page 0 covers slots 0 to 3 and page 1 covers slots 4 to 7.
                int slot = page * 4 + i;
                Online.CharRow row = null;
                // A linear search is run per slot. If several rows share a slot, the first in
                // roster order is shown.
                foreach (Online.CharRow candidate in Online.Chars)
                {
                    if (candidate != null && candidate.slot == slot)
                    {
                        row = candidate;
                        break;
                    }
                }

                float cardTop = listTop + i * (cardH + rowGapStep);
                Rect hit = new Rect(col.x + pad - 2f, cardTop, col.width - pad * 2f + 4f, cardH);
                Rect r = UxDraw.Snap(new Rect(col.x + pad,
                    cardTop + accentInset, col.width - pad * 2f, cardH - accentInset * 2f));
                if (!manage)
                {
                    // Card hit rects are recorded as slot plus the slot number, except in manage
                    // mode, where tabs and slots are not recorded at all.
                    SelectionRecord("slot" + slot, hit);
                }

                clickedNewSlot = UxHeroCard(r, hit, row, slot, compact, input, manage);
            }

            GUI.color = dim;
            return clickedNewSlot;
        }

        /// <summary>
        /// One roster card: a locked VIP slot that opens the store, a dashed
        /// "New Hero" card that starts creation, or a hero card with its
        /// thumbnail, name, class and level. A tap selects the hero and a
        /// double tap enters the world, in which case this returns true.
        /// </summary>
        private bool UxHeroCard(Rect r, Rect hit, Online.CharRow row, int slot,
            bool compact, bool input, bool manage)
        {
            float now = Time.unscaledTime;
            UxDraw.State state = UxHeroState(hit, input);

            // Short or compact cards use the smaller title step.
            float titleStep = compact || r.height < UxCdBar
                ? 1.75f : 2f;

            // An empty slot at or beyond Entitlements.HeroSlots becomes a locked VIP card. An
            // occupied row in such a slot still falls through to the hero card below.
            if (row == null && slot >= Entitlements.HeroSlots)
            {
                UxDraw.Fill(r, state == UxDraw.State.Pressed
                    ? UxTokens.Navy700 : UxTokens.Navy900);
                UxHeroParts.Dashed(r, UxTokens.Violet700);
                float lineH = Mathf.Ceil(UxFont.LineHeight(13, false));
                float heading = UxFont.DisplayHeight(titleStep);
                float clamp = heading + 3f + lineH;
                float ly = r.center.y - clamp / 2f;
                UxHeroParts.Display(new Rect(r.x + UxSdSep, ly, r.width - 24f, heading),
                    "VIP SLOT", titleStep, UxTokens.Violet300, TextAnchor.MiddleLeft);
                UxFont.Text(new Rect(r.x + UxSdSep, ly + heading + 3f, r.width - 24f, lineH),
                    Entitlements.CanLinkToStore ? "8 heroes with VIP" : "Unlocked with VIP", 13,
                    UxTokens.Muted, TextAnchor.MiddleLeft, false, 13);
                // The store product is prepared on every event while the store is available. The
                // card only takes taps in that case too.
                if (Store.Available)
                {
                    Store.Prepare("vip_pass");
                }

                if (UxHeroTap(hit, input && Store.Available))
                {
                    Store.Open("vip_pass");
                    Sfx.Play("ui", 0.6f, 0.08f);
                }

                return false;
            }

            // An empty slot within the allowance becomes a NEW HERO card. Hover or press brightens
            // the dashed border, the plus mark and the label, and a tap starts creation for this
            // exact slot.
            if (row == null)
            {
                bool plus = state == UxDraw.State.Pressed || state == UxDraw.State.Hover;
                UxDraw.Fill(r, state == UxDraw.State.Pressed
                    ? UxTokens.Navy700 : UxTokens.Navy900);
                UxHeroParts.Dashed(r, plus ? UxTokens.SteelHi : UxTokens.Steel);
                Texture2D plusMark = UxHeroParts.Get(plus ? "plus" : "plus-muted");
                float plusStep = compact ? 2f : 2.5f;
                Vector2 markR = UxHeroParts.Size(plusMark, plusStep);
                float markX = r.x + UxSdSep;
                UxHeroParts.Pixels(markX, Mathf.Round(r.center.y - markR.y / 2f),
                    plusMark, plusStep);
                UxHeroParts.Display(UnityEngine.Rect.MinMaxRect(markX + markR.x + 10f, r.y,
                    r.xMax - 8f, r.yMax), "NEW HERO", titleStep,
                    plus ? UxTokens.Ivory : UxTokens.Muted, TextAnchor.MiddleLeft);
                if (UxHeroTap(hit, input))
                {
                    SelectionStartCreate(slot);
                    Sfx.Play("ui", 0.6f, 0.08f);
                }

                return false;
            }

            int classIndex = ClassIndex(row.cls);
            Color accent = classAccent[classIndex];
            bool sel = row.slot == csSel;
            // Only a locked value of exactly 1 counts as locked. Any other value draws as an
            // ordinary hero.
            bool locked = row.locked == 1;
            UxDraw.Fill(r, state == UxDraw.State.Pressed
                ? UxTokens.Navy700 : sel ? UxTokens.Selected : UxTokens.Navy800);
            UxDraw.Frame(r, sel ? UxTokens.Violet300
                : state == UxDraw.State.Hover ? UxTokens.SteelHi : UxTokens.Steel,
                UxDraw.Hair);

            // The swatch inset is 6 px on cards at least UxCdBar high and 4 px otherwise. The
            // swatch width is 0.82 of its height. For a 64 px card: inset 6, size 52, width
            // round(42.64) = 43.
            float swInset = r.height >= UxCdBar ? 6f : 4f;
            float swSize = r.height - swInset * 2f;
            float swW = Mathf.Round(swSize * 0.82f);
            Rect sw = UxDraw.Snap(new Rect(r.x + swInset, r.y + swInset, swW, swSize));
            UxDraw.Fill(sw, UxTokens.Navy900);
            UxDraw.Frame(sw, UxTokens.Steel, UxDraw.Hair);
            Texture look = csStage.RequestThumbnail(row);
            Color dim = GUI.color;
            // A locked hero's swatch contents are drawn at 45% alpha. GUI.color is restored right
            // after, so the text is not dimmed.
            if (locked)
            {
                GUI.color = new Color(dim.r, dim.g, dim.b, dim.a * 0.45f);
            }

            Rect box = new Rect(sw.x + UxDraw.Hair, sw.y + UxDraw.Hair,
                sw.width - UxDraw.Hair * 2f, sw.height - UxDraw.Hair * 2f);
            if (look)
            {
                if (Event.current.type == EventType.Repaint)
                {
                    GUI.DrawTexture(box, look, ScaleMode.ScaleToFit, true);
                }
            }
            else
            {
                UxHeroClassMark(box, accent);
            }

            GUI.color = dim;

            if (sel)
            {
                UxHeroParts.VioletBrackets(r,
                    compact ? 1f : 1.25f);
            }

            float textX = sw.xMax + (compact ? 6f : 8f);
            Texture2D marker = UxHeroParts.Get("marker");
            float markStep = compact ? 1.25f : 1.5f;
            Vector2 markSize = UxHeroParts.Size(marker, markStep);
            // When the card is selected, the text area stops short of the marker on the right by
            // the marker's width plus 6 px.
            float textMax = r.xMax - 6f - (sel ? markSize.x + 6f : 0f);
            if (sel)
            {
                UxHeroParts.Pixels(r.xMax - 6f - markSize.x,
                    Mathf.Round(r.center.y - markSize.y / 2f), marker, markStep);
            }

            if (locked)
            {
                // Locked rows carry a VIP tag at the top right.
                float vipW = UxFont.DisplayWidth("VIP", 1.5f);
                UxHeroParts.Display(new Rect(textMax - vipW, r.y + swInset, vipW,
                        UxFont.DisplayHeight(1.5f)), "VIP", 1.5f, UxTokens.Violet300,
                    TextAnchor.MiddleRight);
            }

            // Names are passed through SafeText and have CR and LF replaced by spaces so they stay
            // on one line, then are upper-cased. A null name falls back to the upper-cased class
            // title.
            string title = row.name != null
                ? Loc.Raw(Loc.Upper(SafeText(row.name).Replace('\n', ' ').Replace('\r', ' ')))
                : Kit(classIndex).Title.ToUpperInvariant();
            string cls = Loc.T(Kit(classIndex).Title);
            // The level shown is never below 1, so a level of 0 reads as LV 1.
            string level = Loc.T("LV " + Mathf.Max(1, row.level).ToString());
            float titleH = UxFont.DisplayHeight(titleStep);
            // On locked rows the title is also kept clear of the VIP tag, by the tag's width plus
            // 6 px.
            float titleMax = locked ? textMax - UxFont.DisplayWidth("VIP", 1.5f) - 6f : textMax;

            // Tall cards stack three lines: title, class, and then level or the locked note. Short
            // cards use two lines, with class and level sharing one through TwoRuns.
            if (r.height >= UxCdBar)
            {
                int badge1 = r.height >= 60f ? 14 : 13;
                float badgeH = Mathf.Ceil(UxFont.LineHeight(badge1, false));
                float metaH = Mathf.Ceil(UxFont.LineHeight(13, true));
                float block = titleH + 2f + badgeH + 1f + metaH;
                // The text block is centred vertically on the card, with its top at round(center -
                // block / 2).
                float bx = Mathf.Round(r.center.y - block / 2f);
                UxHeroParts.Display(new Rect(textX, bx, titleMax - textX, titleH),
                    title, titleStep, locked ? UxTokens.Muted : UxTokens.Ivory,
                    TextAnchor.MiddleLeft);
                UxFont.Text(new Rect(textX, bx + titleH + 2f, textMax - textX, badgeH),
                    Loc.Raw(cls), badge1, accent, TextAnchor.MiddleLeft, false);
                if (locked)
                {
                    UxFont.Text(new Rect(textX, bx + titleH + 3f + badgeH, textMax - textX, metaH),
                        "Kept safe - back with VIP", 13, UxTokens.Violet300,
                        TextAnchor.MiddleLeft, false, 13);
                }
                else
                {
                    UxFont.Text(new Rect(textX, bx + titleH + 3f + badgeH, textMax - textX, metaH),
                        Loc.Raw(level), 13, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 13);
                }
            }
            else
            {
                float metaH = Mathf.Ceil(UxFont.LineHeight(13, false));
                float block = titleH + 3f + metaH;
                float bx = Mathf.Round(r.center.y - block / 2f);
                UxHeroParts.Display(new Rect(textX, bx, titleMax - textX, titleH),
                    title, titleStep, locked ? UxTokens.Muted : UxTokens.Ivory,
                    TextAnchor.MiddleLeft);
                Rect descriptor = new Rect(textX, bx + titleH + 3f, textMax - textX, metaH);
                if (locked)
                {
                    UxFont.Text(descriptor, "Kept safe - back with VIP", 13,
                        UxTokens.Violet300, TextAnchor.MiddleLeft, false, 13);
                }
                else
                {
                    UxHeroParts.TwoRuns(descriptor, cls, accent, false, level, true, 13, 13);
                }
            }

            if (UxHeroTap(hit, input))
            {
                // It is a double tap when not in manage mode, the same slot was tapped last, and
                // that tap was under 0.4 s ago. For example, taps on slot 2 at 10.00 and 10.30
                // enter the world. A tap on another slot moves csLastClickSlot, which resets the
                // pairing.
                bool dbl = !manage && csLastClickSlot == slot && now - csLastClick < 0.4f;
                csSel = slot;
                csLastClick = now;
                csLastClickSlot = slot;
                csDeleteArm = -9f;
                csError = "";
                Sfx.Play("ui", 0.6f, 0.08f);
                if (dbl)
                {
                    EnterRow(row);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A simple class mark drawn in the roster swatch while the hero's
        /// thumbnail is not available.
        /// </summary>
        private void UxHeroClassMark(Rect r, Color color)
        {
            // The mark is a vertical bar with two crossbars. Width is min(half the box width, 0.4
            // of its height), height is 1.5 times that, and bar thickness is at least two
            // hairlines. For example, a 40 by 50 box gives w 20, h 30 and bar max(2 * Hair, 4).
            float w = Mathf.Min(r.width * 0.5f, r.height * 0.4f);
            float h = w * 1.5f;
            float x = r.center.x - w / 2f;
            float baseY = r.center.y - h / 2f;
            float bar = Mathf.Max(UxDraw.Hair * 2f, w * 0.2f);
            UxDraw.Fill(new Rect(r.center.x - bar / 2f, baseY, bar, h), color);
            UxDraw.Fill(new Rect(x, baseY + h * 0.3f, w, bar), color);
            UxDraw.Fill(new Rect(x + w * 0.18f, baseY + h * 0.62f, w * 0.64f, bar), color);
        }

        /// <summary>
        /// The profile card: the selected hero's name, class and level, the
        /// rank badge, the companion row, and, as space allows, the last
        /// adventure, time played and a note on the equipment preview's state.
        /// The card shrinks to its content when that is shorter than the column.
        /// </summary>
        private void UxHeroProfile(Rect r, Online.CharRow selected, bool compact)
        {
            int classIndex = ClassIndex(selected.cls);
            Color accent = classAccent[classIndex];
            // A failed preview takes precedence over a loading one. The note is null when neither
            // applies, and the note row is then left out.
            string extra = csStage.LoadFailed(selected)
                ? "Equipment preview unavailable"
                : csStage.Loading(selected) ? "Loading equipped items..." : null;
            // The needed height is measured first. When it is more than 1 px short of the column,
            // the card is recentred vertically at that height; otherwise it fills the column.
            float need = UxHeroProfileNeed(r, selected, compact, extra);
            if (need < r.height - 1f)
            {
                r = UxDraw.Snap(new Rect(r.x, Mathf.Round(r.center.y - need / 2f),
                    r.width, need));
            }

            SelectionRecord("profile", r);
            UxDraw.Panel(r, compact ? 1f : 1.25f);
            float pad = compact ? 10f : 12f;
            float minX = r.x + pad;
            float maxX = r.xMax - pad;
            float y = r.y + (compact ? 8f : 12f);
            float titleStep = compact ? 2f : 2.67f;
            float titleH = UxFont.DisplayHeight(titleStep);
            string title = selected.name != null
                ? Loc.Raw(Loc.Upper(SafeText(selected.name).Replace('\n', ' ').Replace('\r', ' ')))
                : Kit(classIndex).Title.ToUpperInvariant();
            UxHeroParts.Display(new Rect(minX, y, maxX - minX, titleH), title,
                titleStep, UxTokens.Ivory, TextAnchor.MiddleLeft);
            y += titleH + (compact ? 5 : 7);
            UxDraw.HLine(minX, maxX, y, UxTokens.Steel);
            y += compact ? 4f : 7f;

            // The class and the level share one line.
            int metaStep = compact ? 14 : 16;
            float metaH = Mathf.Ceil(UxFont.LineHeight(metaStep, true));
            UxHeroParts.TwoRuns(new Rect(minX, y, maxX - minX, metaH),
                Loc.Upper(Loc.T(Kit(classIndex).Title)), accent, true,
                Loc.T("LEVEL " + Mathf.Max(1, selected.level).ToString()), true, metaStep,
                13);
            y += metaH + (compact ? 4f : 8f);

            float descH = Mathf.Ceil(UxFont.LineHeight(13, false));
            float rowH = Mathf.Ceil(UxFont.LineHeight(compact ? 14 : 16, true));
            float oneRow = descH + rowH;
            float stroke = compact ? 20f : VipGlyphSize07;
            // Avail is the height left for the rank badge and the rows below it, above the bottom
            // padding of 8 or 12 px.
            float avail = r.yMax - (compact ? 8f : 12f) - y;
            string played = UxHeroPlayed(selected);
            UxHeroLowerBlock(selected, compact, avail, played, extra,
                out float texel, out bool hasMap, out bool hasPlayed, out int lower,
                out float used, out float spareGap, out float noteH);

            float badgeH = UxHeroParts.RankBadgeHeight(texel);
            // The lower block is centred in the space left. There are lower items with lower - 1
            // gaps between them. For example, avail 300, used 200, gap 20 and four items give (300
            // - 200 - 60) / 2 = 20. The offset never goes negative.
            y += Mathf.Max(0f, (avail - used - spareGap * (lower - 1)) / 2f);
            // The badge is 49 texels wide at the texel size chosen by UxHeroLowerBlock.
            float badgeW = 49f * UxDraw.Texel(texel);
            Rect badge = new Rect(r.center.x - badgeW / 2f, y, badgeW, badgeH);
            SelectionRecord("rank", badge);
            // The rank lookup is passed Online.UserName, not a field of the selected row.
            int rank = HeroPlateRank(Online.UserName, 0, true);
            UxHeroParts.RankBadge(new Vector2(r.center.x, badge.y), texel, rank,
                heroRankLoading, maxX - minX, compact);
            y += badgeH;
            // Each separator line is drawn halfway through the gap that follows the row above it.
            UxDraw.HLine(minX, maxX, y + spareGap / 2f, UxTokens.Steel);
            y += spareGap;

            // The companion and its state.
            Rect petRow = new Rect(minX, y, maxX - minX, stroke);
            SelectionRecord("pet", petRow);
            Texture2D paw = UxHeroParts.Get("paw");
            float markStep = compact ? 1.25f : 1.5f;
            float markX = minX + 2f;
            // The icon column takes the wider of the paw and clock icons, so the values of every
            // row start at the same x.
            float markColW = Mathf.Max(UxHeroParts.Size(paw, markStep).x,
                              UxHeroParts.Size(UxHeroParts.Get("clock"), markStep).x);
            Vector2 pawR = UxHeroParts.Size(paw, markStep);
            UxHeroParts.Pixels(markX, Mathf.Round(petRow.center.y - pawR.y / 2f),
                paw, markStep);
            float valueX = markX + markColW + 10f;
            UxHeroParts.TwoRuns(UnityEngine.Rect.MinMaxRect(valueX, petRow.y, maxX, petRow.yMax),
                "Pip", UxTokens.Ivory, true, Loc.T(UxHeroPetKind(selected)), false,
                compact ? 14 : 15, 13);
            y += stroke;

            if (hasMap)
            {
                UxDraw.HLine(minX, maxX, y + spareGap / 2f, UxTokens.Steel);
                y += spareGap;
                Texture2D pin = UxHeroParts.Get("pin");
                Vector2 pinR = UxHeroParts.Size(pin, markStep);
                // Centred in the icon column, level with the two-line row.
                UxHeroParts.Pixels(markX + Mathf.Round((markColW - pinR.x) / 2f),
                    Mathf.Round(y + oneRow / 2f - pinR.y / 2f), pin, markStep);
                // With an update time above 0, the label is followed by Ago of that time.
                // Otherwise the localized label alone is shown with its trailing space trimmed,
                // wrapped by Loc.Raw.
                string lastAdventure = selected.updated > 0 ? "Last adventure " + Ago(selected.updated) : Loc.T("Last adventure ").TrimEnd();
                UxFont.Text(new Rect(valueX, y, maxX - valueX, descH),
                    selected.updated > 0 ? lastAdventure : Loc.Raw(lastAdventure), 13,
                    UxTokens.Muted, TextAnchor.MiddleLeft, false, 13);
                UxFont.Text(new Rect(valueX, y + descH, maxX - valueX, rowH),
                    MapTitle(selected.map), compact ? 14 : 16,
                    UxTokens.Ivory, TextAnchor.MiddleLeft, true, 13);
                y += oneRow;
            }

            if (hasPlayed)
            {
                UxDraw.HLine(minX, maxX, y + spareGap / 2f, UxTokens.Steel);
                y += spareGap;
                Texture2D clock = UxHeroParts.Get("clock");
                Vector2 clockR = UxHeroParts.Size(clock, markStep);
                UxHeroParts.Pixels(markX + Mathf.Round((markColW - clockR.x) / 2f),
                    Mathf.Round(y + oneRow / 2f - clockR.y / 2f), clock, markStep);
                UxFont.Text(new Rect(valueX, y, maxX - valueX, descH), "Time played", 13,
                    UxTokens.Muted, TextAnchor.MiddleLeft, false, 13);
                UxFont.Text(new Rect(valueX, y + descH, maxX - valueX, rowH), Loc.Raw(played),
                    compact ? 14 : 16, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 13);
                y += oneRow;
            }

            if (extra != null)
            {
                // The note follows one more gap and is descH + 8 high, the same noteH that
                // UxHeroLowerBlock counted.
                y += spareGap;
                Rect note = UxDraw.Snap(new Rect(minX, y, maxX - minX, noteH));
                UxDraw.Chamfer(note, UxTokens.Navy900, UxDraw.Hair * 2f);
                UxDraw.ChamferOutline(note, UxTokens.Steel, UxDraw.Hair);
                UxFont.Text(new Rect(note.x + 8f, note.y,
                    note.width - 16f, note.height), extra, 13, UxTokens.Muted,
                    TextAnchor.MiddleCenter, false, 13);
            }
        }

        /// <summary>
        /// Works out which optional rows fit below the rank badge: the badge
        /// texel shrinks first, then time played is dropped, then the last
        /// adventure. Reports the row count, the height used and the gap
        /// between rows.
        /// </summary>
        private void UxHeroLowerBlock(Online.CharRow selected, bool compact, float avail,
            string played, string note, out float texel, out bool hasMap,
            out bool hasPlayed, out int count, out float used, out float gap,
            out float noteH)
        {
            float descH = Mathf.Ceil(UxFont.LineHeight(13, false));
            float rowH = Mathf.Ceil(UxFont.LineHeight(compact ? 14 : 16, true));
            float oneRow = descH + rowH;
            float stroke = compact ? 20f : VipGlyphSize07;
            float split = compact ? 6f : 8f;
            float gapMax = compact ? 16f : 26f;
            // The note row's height is counted only when there is note text. The map row needs a
            // non-empty map, and the played row needs a non-null played string.
            noteH = note != null ? descH + 8f : 0f;
            hasMap = !string.IsNullOrEmpty(selected.map);
            hasPlayed = played != null;
            texel = 2f;

            // Each pass lowers the texel from 2 in 0.25 steps, but not below 1.25, until badge +
            // fixed rows + split * (rows + 1) fits in avail. Rows counts the badge and companion
            // as 2. If it still does not fit, time played is dropped first and then the map. After
            // three passes, or when nothing is left to drop, the last texel stands even if it
            // overflows.
            for (int pass = 0; pass < 3; pass++)
            {
                int rows = 2 + (hasMap ? 1 : 0) + (hasPlayed ? 1 : 0) + (note != null ? 1 : 0);
                float fixedH = stroke + (hasMap ? oneRow : 0f) + (hasPlayed ? oneRow : 0f) + noteH;

                // Texel, then drop time-played but keep the last-adventure pin,
                // then drop the pin too.
                texel = 2f;
                while (texel > 1.25f
                    && UxHeroParts.RankBadgeHeight(texel) + fixedH + split * (rows + 1) > avail)
                {
                    texel -= 0.25f;
                }

                if (UxHeroParts.RankBadgeHeight(texel) + fixedH + split * (rows + 1) <= avail)
                {
                    break;
                }

                if (hasPlayed)
                {
                    hasPlayed = false;
                    continue;
                }

                if (!hasMap)
                {
                    break;
                }

                hasMap = false;
            }

            // Count and used are recomputed from the final flags. The gap is (avail - used) /
            // (count + 1), held to 0 through 16 or 26. For example, avail 320, used 220 and count
            // 4 give 20, which the compact cap lowers to 16.
            count = 2 + (hasMap ? 1 : 0) + (hasPlayed ? 1 : 0) + (note != null ? 1 : 0);
            used = UxHeroParts.RankBadgeHeight(texel) + stroke
                + (hasMap ? oneRow : 0f) + (hasPlayed ? oneRow : 0f) + noteH;
            gap = Mathf.Clamp((avail - used) / (count + 1), 0f, gapMax);
        }
    }
}
