/*
 * Draws a sideways-scrolling two-row reward track for the pass: free rewards above a central level
 * line and premium rewards below it. On wide layouts a featured panel sits on the left, and a
 * navigation bar runs underneath. DrawMobilePassTrack lays out the rects and clamps the shared
 * scroll offset passMobileTrackOffset. It sends input to HandleMobilePassTrack unless modal, draws
 * only the visible level columns, then draws the nav bar. Drag, wheel, page buttons and "My level"
 * all write that one offset, clamped to [0, extent]. A tap on a reward sets passLevel,
 * passPremiumRow and passMobileRewardSheet, which DrawPassMobileRewardDetail reads to show and act
 * on that reward.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        private void DrawMobilePassTrack(Rect body, bool compact, bool modal)
        {
            // Below this size the two lanes and the nav row cannot fit, so nothing is drawn and no
            // input is handled.
            if (body.height < 100f || body.width < 230f) return;
            // The featured panel appears only on wide bodies, at 25% (compact) or 28% of the
            // width, capped at 310; e.g. a 1000-wide non-compact body gives min(310, 280) = 280.
            float hero = body.width >= UxDcDeskH ? Mathf.Min(310f, body.width * (compact ? 0.25f : 0.28f)) : 0f;
            float x = body.x;
            if (hero > 0f)
            {
                DrawPassFeaturedHero(new Rect(body.x, body.y, hero, body.height), modal);
                x = body.x + hero + 8f;
            }
            // The rail stops MobileTouch + 4 short of the bottom, because the nav row is drawn at
            // rail.yMax + 4.
            Rect rail = new Rect(x, body.y, body.xMax - x, body.height - MobileTouch - 4f);
            // The axis column holds the Free/Premium tags and is narrower on narrow rails.
            float axis = rail.width < 460f ? 59f : 70f;
            Rect area = new Rect(rail.x + axis + 4f, rail.y, rail.width - axis - 4f, rail.height);
            // Width of one level column: 23.5% of the scrolling area, clamped to 86..143; e.g.
            // area 500 gives 117.5, and area 300 gives 70.5, raised to 86.
            float step = Mathf.Clamp(area.width * 0.235f, 86f, 143f);
            // Maximum scroll is the whole track width minus the visible width, or 0 when every
            // level fits.
            float extent = Mathf.Max(0f, PassMaxLevel * step - area.width);
            // A negative offset means not yet positioned, so the first draw puts passFirstLevel's
            // column at the left edge; e.g. passFirstLevel 5 with step 100 gives 400.
            if (passMobileTrackOffset < 0f) passMobileTrackOffset = (passFirstLevel - 1) * step;
            // Re-clamped every frame, because step and area change when the body is resized.
            passMobileTrackOffset = Mathf.Clamp(passMobileTrackOffset, 0f, extent);
            // Each lane gets half the rail height left after the divider band: free on top,
            // premium below.
            float lane = (rail.height - MobileTrackDivider) * 0.5f;
            // Input runs before drawing, so an offset changed by this event is already used by the
            // drawing below; a modal sheet leaves the track inert.
            if (!modal) HandleMobilePassTrack(area, step, extent, lane);
            Rect(rail, new Color(0.05f, 0.04f, 0.1f, 0.29f));
            DrawMobilePassTrackTag(new Rect(rail.x, rail.y, axis, lane), false);
            DrawMobilePassTrackTag(new Rect(rail.x, rail.yMax - lane, axis, lane), true);
            // The group makes coordinates local to area and clips to it, which cuts off partly
            // scrolled cells. The finally block keeps BeginGroup/EndGroup balanced even if drawing
            // throws.
            GUI.BeginGroup(area);
            try
            {
                if (Event.current.type == EventType.Repaint)
                {
                    // The auras deliberately overhang the group and are clipped by it.
                    Rect freeAura = new Rect(-area.width * 0.18f, -lane * 0.6f, area.width * 1.36f, lane * 1.95f);
                    Rect paidAura = new Rect(freeAura.x, lane + MobileTrackDivider - lane * 0.15f, freeAura.width, freeAura.height);
                    MobilePassTint(freeAura, MobilePassHalo(), new Color(0.5f, 0.3f, 1f, 0.34f));
                    MobilePassTint(paidAura, MobilePassHalo(), new Color(0.93f, 0.45f, 0.19f, 0.30f));
                }
                // y of the level line inside the divider band, 13 below the bottom of the free
                // lane.
                float cycle = lane + 13f;
                Rect(new Rect(0f, cycle - 1f, area.width, 2f), Art.Hex("6a5888"));
                // Progress runs to the centre of column earnedLevel, which is earnedLevel*step -
                // step/2; e.g. earned 3, step 100, offset 0 gives 250, the middle of the level 3
                // dot.
                float amberLength = Mathf.Clamp(battlePass.Current.earnedLevel * step - passMobileTrackOffset - step * 0.5f, 0f, area.width);
                Rect(new Rect(0f, cycle - 1f, amberLength, 2f), Art.Hex("c99565"));
                // Only visible columns are drawn; e.g. offset 150, width 400, step 100 gives
                // indexes 1..5, meaning levels 2..6, because the loop end is exclusive.
                int firstDot = Mathf.Max(0, Mathf.FloorToInt(passMobileTrackOffset / step));
                int lastDot = Mathf.Min(PassMaxLevel, Mathf.CeilToInt((passMobileTrackOffset + area.width) / step));
                for (int level = firstDot; level < lastDot; level++)
                {
                    // level is the zero-based column index; number is the one-based level shown
                    // and looked up.
                    float coordinate = level * step - passMobileTrackOffset;
                    int number = level + 1;
                    // A null milestone makes both cells draw their empty placeholder.
                    BattlePassClient.Milestone milestone = PassRewardAt(number);
                    DrawMobilePassTrackCell(new Rect(coordinate + 3f, 2f, step - 6f, lane - 4f), milestone != null ? milestone.free : null, number, false);
                    DrawMobilePassTrackCell(new Rect(coordinate + 3f, lane + MobileTrackDivider + 2f, step - 6f, lane - 4f), milestone != null ? milestone.premium : null, number, true);
                    bool reached = number <= battlePass.Current.earnedLevel;
                    bool selected = number == passLevel;
                    Rect dot = new Rect(coordinate + step * 0.5f - 14f, cycle - 10f, 28f, 20f);
                    // Dot colours: selected takes precedence over reached, which takes precedence
                    // over the default.
                    MobilePassPanel(dot, selected ? MobileAmber : reached ? Art.Hex("503547") : Art.Hex("221d39"), selected ? MobileLight : reached ? Art.Hex("bb8c64") : Art.Hex("655580"), 10f);
                    PassLabel(dot, number.ToString(), 14, selected ? MobileInk : reached ? MobileAmber : MobileMuted, true, TextAnchor.MiddleCenter);
                }
            }
            finally
            {
                GUI.EndGroup();
            }
            // The nav row is drawn outside the group, below the rail.
            DrawMobilePassTrackNav(new Rect(rail.x, rail.yMax + 4f, rail.width, MobileTouch), step, extent, area.width);
        }

        /// <summary>
        /// Tells taps from drags: a gesture counts as a drag once its squared movement reaches
        /// UxSdBar, and only a tap releases onto a cell to open its reward sheet.
        /// </summary>
        private void HandleMobilePassTrack(Rect area, float step, float extent, float laneH)
        {
            Event current = Event.current;
            if (current.type == EventType.MouseDown && current.button == 0)
            {
                // A press outside the track clears held, so the drag and release branches ignore
                // that gesture.
                passMobileTrackHeld = area.Contains(mouse);
                if (!passMobileTrackHeld) return;
                passMobileTrackDragged = false;
                passMobileTrackDown = mouse;
                passMobileTrackDownOffset = passMobileTrackOffset;
                clicked = false;
                current.Use();
            }
            else if (current.type == EventType.MouseDrag && passMobileTrackHeld)
            {
                Vector2 movement = mouse - passMobileTrackDown;
                // The |= latches the drag for the rest of the gesture, so moving back near the
                // start point does not turn it into a tap.
                passMobileTrackDragged |= movement.sqrMagnitude >= UxSdBar;
                if (passMobileTrackDragged)
                {
                    // The offset follows the finger from where it stood at the press; e.g. down
                    // offset 200 and movement.x of -50 gives 250.
                    passMobileTrackOffset = Mathf.Clamp(passMobileTrackDownOffset - movement.x, 0f, extent);
                }
                current.Use();
            }
            else if (current.rawType == EventType.MouseUp && passMobileTrackHeld)
            {
                passMobileTrackHeld = false;
                if (!passMobileTrackDragged && (mouse - passMobileTrackDown).sqrMagnitude < UxSdBar && area.Contains(mouse))
                {
                    float local = mouse.y - area.y;
                    // Taps on the divider band between the lanes select nothing.
                    if (local < laneH || local >= laneH + MobileTrackDivider)
                    {
                        // Screen x to level: e.g. 130 px into the area with offset 250 and step
                        // 100 gives floor(3.8) + 1 = level 4.
                        int level = 1 + Mathf.FloorToInt((mouse.x - area.x + passMobileTrackOffset) / step);
                        bool premium = local >= laneH + MobileTrackDivider;
                        BattlePassClient.Milestone milestone = PassRewardAt(level);
                        BattlePassClient.Reward reward = premium ? milestone?.premium : milestone?.free;
                        // Empty slots do not open the sheet or change the selection.
                        if (!string.IsNullOrEmpty(reward?.kind))
                        {
                            passLevel = level;
                            passPremiumRow = premium;
                            passMobileRewardSheet = true;
                        }
                    }
                }
                if (current.type == EventType.MouseUp) current.Use();
            }
            else if (current.type == EventType.ScrollWheel && area.Contains(mouse))
            {
                // Both wheel axes scroll, at 0.55 columns per unit; e.g. delta.y 3 with step 100
                // moves 165.
                passMobileTrackOffset = Mathf.Clamp(passMobileTrackOffset + (current.delta.x + current.delta.y) * step * 0.55f, 0f, extent);
                current.Use();
            }
        }

        /// <summary>
        /// Labels one lane in the axis column. Lanes under 44 tall get text only; taller lanes get
        /// a round icon chip with the label beneath, the pair centred vertically.
        /// </summary>
        private void DrawMobilePassTrackTag(Rect area, bool premium)
        {
            Color accent = premium ? MobileAmber : MobileViolet;
            string label = premium ? "Premium" : PassText("Grátis", "Free");
            if (area.height < 44f)
            {
                PassLabel(area, label, 14, accent, true, TextAnchor.MiddleCenter);
                return;
            }
            // The chip leaves 25 px for the label and is capped at 43; e.g. lane height 60 gives
            // 35.
            float size = Mathf.Min(area.height - 25f, 43f);
            Rect chip = new Rect(area.center.x - size * 0.5f, area.center.y - (size + UxPauseSessionTitle) * 0.5f, size, size);
            MobilePassPanel(chip, premium ? Art.Hex("4c2d33") : Art.Hex("302353"), accent, size * 0.5f);
            DrawPassRewardIcon(PassInset(chip, 4f), premium ? "aura" : "chest", 2);
            PassLabel(new Rect(area.x, chip.yMax + 2f, area.width, UxPauseSessionTitle), label, 15, accent, true, TextAnchor.MiddleCenter);
        }

        /// <summary>
        /// Draws only on Repaint and handles no input; taps are resolved by HandleMobilePassTrack.
        /// </summary>
        private void DrawMobilePassTrackCell(Rect area, BattlePassClient.Reward reward, int level, bool premium)
        {
            if (Event.current.type != EventType.Repaint) return;
            Color accent = premium ? MobileAmber : MobileViolet;
            if (string.IsNullOrEmpty(reward?.kind))
            {
                MobilePassRound(new Rect(area.center.x - 4f, area.center.y - 2f, 8f, 4f), premium ? Art.Hex("614052") : Art.Hex("4d426c"), 2f);
                return;
            }
            bool selected = passLevel == level && passPremiumRow == premium;
            // The premium row compares against premiumLevel, the free row against earnedLevel.
            bool reached = level <= (premium ? battlePass.Current.premiumLevel : battlePass.Current.earnedLevel);
            // Premium cells count as claimed as soon as they are reached; free cells ask
            // battlePass.HasClaimed.
            bool claimed = premium ? reached : battlePass.HasClaimed(level);
            // Only free cells can be claimable: reached, unclaimed, and either claims are open or
            // a pending entry exists for this level.
            bool claimable = !premium && reached && !claimed && (battlePass.ClaimsOpen || battlePass.PendingFor(level) != null);
            Color fill = premium ? MobilePaid : MobileFree;
            // Unreached cells are tinted 33% toward a muted colour; selected or claimable cells
            // are then lightened by 28%.
            if (!reached) fill = Color.Lerp(fill, premium ? Art.Hex("a26e58") : accent, 0.33f);
            if (selected || claimable) fill = Color.Lerp(fill, premium ? MobileAmber : MobileLight, 0.28f);
            Rect ticket = new Rect(area.x + area.width * 0.075f, area.y + 1f, area.width * 0.85f, Mathf.Max(1f, area.height - 2f));
            Color edge = (selected || claimable) ? MobileLight : premium ? Art.Hex("ffe0a0") : Art.Hex("eee3ff");
            EnsureMobilePassTickets();
            // Draw order: a dark shadow shifted 1 right and 2 down, then the fill, then the rim
            // engraving in the edge colour.
            MobilePassTint(new Rect(ticket.x + 1f, ticket.y + 2f, ticket.width, ticket.height), mobilePassTicket, new Color(0.04f, 0.025f, 0.08f, 0.75f));
            MobilePassTint(ticket, mobilePassTicket, fill);
            MobilePassTint(ticket, mobilePassTicketRim, edge);
            // A 20 px name strip appears only when the ticket is at least 37 tall; the icon gets
            // the rest.
            float label = ticket.height >= 37f ? 20f : 0f;
            float cell = ticket.height - label;
            // The icon square is the smaller of the area width minus 12 and the cell height plus
            // 1, never under 1.
            float iconSize = Mathf.Max(1f, Mathf.Min(area.width - 12f, cell + 1f));
            Rect icon = new Rect(ticket.center.x - iconSize * 0.5f, ticket.y + (cell - iconSize) * 0.5f, iconSize, iconSize);
            Color halo = premium ? new Color(0.31f, 0.12f, 0.07f, 0.62f) : new Color(0.29f, 0.15f, 0.54f, 0.61f);
            MobilePassTint(new Rect(icon.x - 5f, icon.y - 4f, iconSize + 10f, iconSize + 10f), MobilePassHalo(), halo);
            // Slot rewards listed in PassSlots get a 62% icon inside two pulsing auras. The phase
            // is offset by level so neighbouring cells do not pulse together, and unscaled time
            // keeps it moving regardless of Time.timeScale.
            if (Array.IndexOf(PassSlots, reward.slot ?? "") >= 0)
            {
                icon = new Rect(icon.x + iconSize * 0.19f, icon.y + iconSize * 0.19f, iconSize * 0.62f, iconSize * 0.62f);
                Color setAccent = reward.id == "universal:cape" ? Art.Hex("bf82ff") : PassSetColor(PassSetKeys[PassIconSet()]);
                float aura = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 2.1f + level);
                float shine = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 3.4f + level * 1.7f);
                float outer = iconSize * (Hud.UxHdZoom + aura * 0.14f);
                float inner = iconSize * (1.02f + shine * 0.08f);
                MobilePassTint(new Rect(icon.center.x - outer * 0.5f, icon.center.y - outer * 0.5f, outer, outer), MobilePassAura(), new Color(setAccent.r, setAccent.g, setAccent.b, 0.5f + aura * 0.3f));
                MobilePassTint(new Rect(icon.center.x - inner * 0.5f, icon.center.y - inner * 0.5f, inner, inner), MobilePassAura(), new Color(Mathf.Lerp(setAccent.r, 1f, 0.6f), Mathf.Lerp(setAccent.g, 1f, 0.6f), Mathf.Lerp(setAccent.b, 1f, 0.6f), 0.55f + shine * 0.35f));
            }
            // Cosmetics with a slot use the skin preview; everything else uses the generic icon
            // keyed by slot, or by kind when slot is null.
            if (reward.kind == "cosmetic" && !string.IsNullOrEmpty(reward.slot)) DrawPassSkinIcon(icon, reward.slot, reward.id);
            else DrawPassRewardIcon(icon, reward.slot ?? reward.kind, reward.rarity);
            if (label > 0f)
            {
                // Pieces and cosmetics are named by their slot; other kinds use the reward name.
                string name = (reward.kind == "piece" || reward.kind == "cosmetic") ? PassSlotName(reward.slot) : PassRewardName(reward);
                Rect labelArea = new Rect(ticket.x + 8f, ticket.yMax - label - 2f, ticket.width - 16f, label);
                PassLabel(labelArea, name, 14, premium ? Art.Hex("301926") : Art.Hex("21143a"), true, TextAnchor.MiddleCenter, true);
            }
            // The corner mark needs a tall enough ticket. Claimed shows a check, claimable an
            // arrow, otherwise (not reached) a padlock.
            if (ticket.height >= UxHdAccount && (claimed || !reached || claimable))
            {
                Rect mark = new Rect(ticket.xMax - UxDeskReadPx, ticket.y + 1f, UxPauseSessionTitle, UxPauseSessionTitle);
                MobilePassPanel(mark, claimable ? accent : MobileInk, claimed ? MobileGood : claimable ? MobileLight : MobileEdge, 9f);
                if (claimed) PassLabel(mark, "✓", 14, MobileGood, true, TextAnchor.MiddleCenter);
                else if (claimable) PassLabel(mark, "↓", 14, MobileInk, true, TextAnchor.MiddleCenter);
                else
                {
                    // Padlock from three rounded rects: a muted loop, an ink-coloured hole inside
                    // it, then the muted body over its lower part.
                    MobilePassRound(new Rect(mark.x + 6f, mark.y + 4f, 6f, 7f), MobileMuted, 3f);
                    MobilePassRound(new Rect(mark.x + 7.5f, mark.y + 5.5f, 3f, 5f), MobileInk, 2f);
                    MobilePassRound(new Rect(mark.x + 4.5f, mark.y + 8f, 9f, 6f), MobileMuted, 1.5f);
                }
            }
        }

        private void DrawMobilePassTrackNav(Rect area, float step, float extent, float viewWidth)
        {
            // A page is the number of whole visible columns minus one, at least one, so one column
            // stays in view; e.g. view 500 and step 117.5 gives 3 columns, 352.5.
            float page = step * Mathf.Max(1, Mathf.FloorToInt(viewWidth / step) - 1);
            // Page buttons disable at either end; the 0.5 tolerance absorbs float error in the
            // clamped offset.
            if (MobilePassButton(new Rect(area.x, area.y, MobileTouch, MobileTouch), "‹", false, passMobileTrackOffset > 0.5f))
                passMobileTrackOffset = Mathf.Max(0f, passMobileTrackOffset - page);
            if (MobilePassButton(new Rect(area.xMax - MobileTouch, area.y, MobileTouch, MobileTouch), "›", false, passMobileTrackOffset < extent - 0.5f))
                passMobileTrackOffset = Mathf.Min(extent, passMobileTrackOffset + page);

            bool shopButton = PassShopAvailable;
            float available = Mathf.Max(0f, area.width - MobileTouch * 2f - 10f);
            // With the shop button there are two equal segments 5 apart, each at most 143 wide;
            // the group is centred.
            float segment = shopButton ? Mathf.Min((available - 5f) * 0.5f, 143f) : Mathf.Min(available, 143f);
            float groupWidth = shopButton ? segment * 2f + 5f : segment;
            Rect myButton = new Rect(area.center.x - groupWidth * 0.5f, area.y, segment, MobileTouch);
            if (MobilePassButton(myButton, PassText("Meu nível", "My level"), false, true))
            {
                // Selects the earned level, prefers the premium row when the free row is empty,
                // then scrolls so that column starts 38% into the view; e.g. level 10, step 100,
                // view 500 gives 900 - 190 = 710.
                passLevel = Mathf.Clamp(battlePass.Current.earnedLevel, 1, PassMaxLevel);
                BattlePassClient.Milestone milestone = PassRewardAt(passLevel);
                passPremiumRow = string.IsNullOrEmpty(milestone?.free?.kind);
                passMobileTrackOffset = Mathf.Clamp((passLevel - 1) * step - viewWidth * 0.38f, 0f, extent);
            }
            // The slider fills the gap between the left page button and "My level". It shows only
            // when the track scrolls and the gap is at least UxPauseSessionTitle wide.
            float sliderFrom = area.x + MobileTouch + 15f;
            float sliderX = Mathf.Max(0f, myButton.x - sliderFrom - 8f);
            Rect slider = new Rect(sliderFrom, area.center.y - 2f, sliderX, 4f);
            if (extent > 0f && sliderX >= UxPauseSessionTitle)
            {
                MobilePassRound(slider, MobileEdge, 2f);
                // Grip size is the visible fraction of the track, at least 4; e.g. slider 200,
                // view 500, extent 1500 gives 50, and offset 750 puts it 75 along.
                float grip = Mathf.Max(4f, sliderX * viewWidth / (viewWidth + extent));
                MobilePassRound(new Rect(slider.x + Mathf.Max(0f, sliderX - grip) * passMobileTrackOffset / extent, slider.y, Mathf.Min(grip, sliderX), 4f), MobileViolet, 2f);
            }
            if (shopButton)
            {
                Rect shopSegment = new Rect(myButton.xMax + 5f, area.y, segment, MobileTouch);
                // Premium owners see "Shop"; others see a gold "Premium" button.
                string label = battlePass.Premium ? PassText("Loja", "Shop") : "Premium";
                if (MobilePassButton(shopSegment, label, false, true, !battlePass.Premium)) SelectPassTab(PassTab.Shop);
            }
        }

        /// <summary>
        /// Paints the edge colour as a full rounded rect, then the fill inset by 1 with a radius 1
        /// smaller, leaving a 1 px border.
        /// </summary>
        private void MobilePassPanel(Rect area, Color fill, Color edge, float cut = 9f)
        {
            if (area.width <= 0f || area.height <= 0f || Event.current.type != EventType.Repaint) return;
            MobilePassRound(area, edge, cut);
            MobilePassRound(PassInset(area, 1f), fill, Mathf.Max(0f, cut - 1f));
        }

        private static void MobilePassRound(Rect area, Color color, float radius)
        {
            if (area.width <= 0f || area.height <= 0f || Event.current.type != EventType.Repaint) return;
            // The radius is capped at half the shorter side so the corners cannot overlap; the
            // white texture takes the tint colour.
            GUI.DrawTexture(area, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, color, 0f, Mathf.Min(radius, Mathf.Min(area.width, area.height) * 0.5f));
        }

        /// <summary>
        /// Drawing runs on every event but paints only on Repaint; a click is reported only when
        /// enabled, tested on the full area including the 2 px margins.
        /// </summary>
        private bool MobilePassButton(Rect area, string label, bool selected = false, bool enabled = true, bool gold = false)
        {
            if (area.width <= 0f || area.height <= 0f) return false;
            Color edge = enabled ? (gold ? MobileAmber : (selected ? MobileViolet : MobileEdge)) : Art.Hex("36314c");
            Color fill = enabled ? (gold ? Art.Hex("724831") : (selected ? Art.Hex("4d3779") : Art.Hex("242339"))) : Art.Hex("1d2034");
            Rect body = new Rect(area.x, area.y + 2f, area.width, area.height - 4f);
            MobilePassPanel(body, fill, edge, 13f);
            // The arrow glyphs use a larger font than text labels.
            bool symbol = label == "‹" || label == "›";
            PassLabel(PassInset(body, 3f), label, symbol ? 31 : 16, enabled ? MobileLight : MobileMuted, true, TextAnchor.MiddleCenter);
            return enabled && PassClick(area);
        }

        private static void MobilePassTint(Rect area, Texture2D texture, Color color)
        {
            if (Event.current.type != EventType.Repaint) return;
            // GUI.color is restored afterwards so the tint does not leak into later drawing.
            Color oldColor = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(area, texture);
            GUI.color = oldColor;
        }

        private static void EnsureMobilePassTickets()
        {
            // Builds the 96x96 ticket fill and rim textures once. Unity's object bool check also
            // rebuilds them if they were destroyed.
            if (mobilePassTicket && mobilePassTicketRim) return;
            const int size = 96;
            Color32[] ticket = new Color32[size * size];
            Color32[] rim = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Distance from the centre on each axis, 0 at the middle and near 1 at the
                    // edges, mirrored so one quadrant formula shapes all four.
                    float nx = Mathf.Abs((x + 0.5f) * 2f / size - 1f), ny = Mathf.Abs((y + 0.5f) * 2f / size - 1f);
                    // Signed inside distance to the square's sides or to the chamfer line nx + ny
                    // = 1.66; the 0.707 factor turns the diagonal offset into a distance.
                    float cut = Mathf.Min(Mathf.Min(1f - nx, 1f - ny), (1.66f - nx - ny) * 0.707f);
                    // Distance from the middle of the left and right sides, minus 0.165, carves a
                    // round notch into each side.
                    float corner = Mathf.Sqrt((1f - nx) * (1f - nx) + ny * ny) - 0.165f;
                    // The minimum of the distances is positive only where a pixel is inside every
                    // cut.
                    float signed = Mathf.Min(cut, corner);
                    // Antialiased coverage with a transition about 1/48 wide.
                    float shape = Mathf.Clamp01(signed * 48f + 0.5f);
                    // Bright band at the border that fades out over about 1/30 inward past 0.012.
                    float edge = 1f - Mathf.Clamp01((signed - 0.012f) * 30f);
                    // A faint engraved line runs parallel to the border at a distance of 0.086.
                    float notch = 0.27f * (1f - Mathf.Clamp01(Mathf.Abs(signed - 0.086f) * 84f));
                    // Grey 200..242 graded across rows, plus a 0..11 repeating pattern; the
                    // maximum of 253 still fits a byte.
                    byte material = (byte)(200 + 42 * y / (size - 1) + (x * 19 + y * 7) % 12);
                    int index = x + y * size;
                    ticket[index] = new Color32(material, material, material, (byte)(255f * shape));
                    // Rim alpha is masked by the shape, so nothing shows outside the ticket.
                    rim[index] = new Color32(255, 255, 255, (byte)(255f * Mathf.Max(edge, notch) * shape));
                }
            }
            mobilePassTicket = BakeMobilePassTicket("Forge reward ticket", size, ticket);
            mobilePassTicketRim = BakeMobilePassTicket("Forge reward ticket engraving", size, rim);
        }

        private static Texture2D BakeMobilePassTicket(string label, int size, Color32[] pixels)
        {
            Texture2D output = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = label,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            output.SetPixels32(pixels);
            // Apply(false, true) uploads without mipmaps and drops the CPU-side copy, making the
            // texture non-readable.
            output.Apply(false, true);
            return output;
        }

        /// <summary>
        /// Lazily built 1-pixel-wide vertical alpha ramp (y / 23), cached statically.
        /// </summary>
        private static Texture2D MobilePassLight()
        {
            if (mobilePassLight) return mobilePassLight;
            mobilePassLight = new Texture2D(1, VipGlyphSize07, TextureFormat.RGBA32, false)
            {
                name = "Forge interior light",
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            for (int y = 0; y < VipGlyphSize07; y++) mobilePassLight.SetPixel(0, y, new Color(1f, 1f, 1f, y / 23f));
            mobilePassLight.Apply(false, true);
            return mobilePassLight;
        }

        /// <summary>
        /// Radial aura: alpha is solid out to half the radius, then falls to 0 at the edge in 6
        /// stepped bands capped at 0.9; point filtering keeps the band edges hard.
        /// </summary>
        private static Texture2D MobilePassAura()
        {
            if (mobilePassAura) return mobilePassAura;
            const int resolution = 48;
            mobilePassAura = new Texture2D(resolution, resolution, TextureFormat.RGBA32, false)
            {
                name = "Forge skin aura",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Point,
                hideFlags = HideFlags.HideAndDontSave
            };
            Vector2 centre = Vector2.one * ((resolution - 1) * 0.5f);
            for (int y = 0; y < resolution; y++)
            {
                for (int x = 0; x < resolution; x++)
                {
                    float distance = Vector2.Distance(centre, new Vector2(x, y)) / (resolution * 0.5f);
                    float ray = Mathf.Clamp01((1f - distance) / 0.5f);
                    mobilePassAura.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Ceil(ray * 6f) / 6f * 0.9f));
                }
            }
            mobilePassAura.Apply(false, true);
            return mobilePassAura;
        }

        /// <summary>
        /// Soft radial glow whose alpha falls off squared, reaching 0 at 16 px from the centre.
        /// </summary>
        private static Texture2D MobilePassHalo()
        {
            if (mobilePassHalo) return mobilePassHalo;
            mobilePassHalo = new Texture2D(VipGlyphPitch07, VipGlyphPitch07, TextureFormat.RGBA32, false)
            {
                name = "Forge reward light",
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            Vector2 centre = Vector2.one * ((VipGlyphPitch07 - 1) * 0.5f);
            for (int y = 0; y < VipGlyphPitch07; y++)
            {
                for (int x = 0; x < VipGlyphPitch07; x++)
                {
                    float distance = Mathf.Clamp01(1f - Vector2.Distance(centre, new Vector2(x, y)) / 16f);
                    mobilePassHalo.SetPixel(x, y, new Color(1f, 1f, 1f, distance * distance));
                }
            }
            mobilePassHalo.Apply(false, true);
            return mobilePassHalo;
        }

        /// <summary>
        /// Shows the reward at passLevel in the passPremiumRow lane with status, detail and one
        /// action button. A non-null close adds a × button and is invoked after a navigating
        /// action.
        /// </summary>
        private void DrawPassMobileRewardDetail(Rect area, Player player, Action close = null)
        {
            BattlePassClient.State state = battlePass.Current;
            if (state == null || area.width <= 20f || area.height <= 25f) return;
            bool premium = passPremiumRow;
            Color accent = premium ? MobileAmber : Color.Lerp(MobileViolet, MobileLight, 0.38f);
            // Edge colour is halfway between ink and the lane accent.
            MobilePassPanel(area, MobileInk, Color.Lerp(MobileInk, accent, 0.52f), 9f);
            Rect content = PassInset(area, 10f);
            // The header leaves 50 px for the close button when there is one.
            Rect copyArea = new Rect(content.x, content.y, content.width - (close != null ? 50f : 0f), 24f);
            string track = premium ? "Premium" : PassText("Grátis", "Free");
            PassLabel(copyArea, track + "   ·   " + PassText("Nível", "Level") + " " + passLevel, 14, accent, true, TextAnchor.MiddleLeft);
            if (close != null && MobilePassButton(new Rect(content.xMax - MobileTouch, content.y, MobileTouch, MobileTouch), "×"))
            {
                // Returns straight after closing, so nothing else is drawn for a closed sheet.
                close();
                return;
            }
            BattlePassClient.Milestone milestone = PassRewardAt(passLevel);
            BattlePassClient.Reward reward = premium ? milestone?.premium : milestone?.free;
            if (string.IsNullOrEmpty(reward?.kind))
            {
                PassLabel(content, PassText("Sem recompensa neste nível", "No reward at this level"), 17, MobileMuted, true, TextAnchor.MiddleCenter, true);
                return;
            }
            // PassMobileRewardOperation picks the action and fills the status and button texts.
            PassMobileDetailAction action = PassMobileRewardOperation(state, premium, reward, out string status, out string actionLabel);
            bool hasAction = action != PassMobileDetailAction.None;
            Rect actionArea = new Rect(content.x, content.yMax - MobileTouch, content.width, MobileTouch);
            // Art starts below the header row: 50 with a close button, 29 without.
            float artTop = content.y + (close != null ? 50f : 29f);
            float artBottom = hasAction ? actionArea.y - 5f : content.yMax;
            Rect stage = new Rect(content.x, artTop, content.width, Mathf.Max(0f, artBottom - artTop));
            int set = PassRewardSet(player);
            string name = PassRewardName(reward);
            string detail = reward.bonus?.id == "universal:cape" ? PassText("Inclui a Capa da Forja para qualquer classe", "Includes the Forge Cape for every class") : PassRewardDetail(reward);
            // A tall stage stacks art over name, status and detail in the bottom 62 px. A short
            // one puts art on the left (at most 40% of the width), name and status beside it, and
            // omits the detail.
            if (stage.height >= 119f)
            {
                Rect art = new Rect(stage.x, stage.y, stage.width, stage.height - 62f);
                DrawPassMobileRewardArt(art, reward, set, accent, true);
                PassLabel(new Rect(stage.x, art.yMax + 1f, stage.width, 24f), name, 22, MobileLight, true, TextAnchor.MiddleLeft);
                PassLabel(new Rect(stage.x, art.yMax + 25f, stage.width, 17f), status, 13, accent, true, TextAnchor.MiddleLeft);
                PassLabel(new Rect(stage.x, art.yMax + 42f, stage.width, 19f), detail, 12, MobileMuted, false, TextAnchor.MiddleLeft);
            }
            else if (stage.height > 0f)
            {
                float artSize = Mathf.Min(stage.width * 0.4f, stage.height + 12f);
                Rect art = new Rect(stage.x, stage.y, artSize, stage.height);
                DrawPassMobileRewardArt(art, reward, set, accent, stage.height >= 46f);
                float copyX = art.xMax + 6f, copyWidth = stage.xMax - copyX;
                float titleHeight = Mathf.Min(41f, stage.height * 0.58f);
                PassLabel(new Rect(copyX, stage.y, copyWidth, titleHeight), name, 18, MobileLight, true, TextAnchor.MiddleLeft, true);
                PassLabel(new Rect(copyX, stage.y + titleHeight, copyWidth, stage.height - titleHeight), status, 12, accent, true, TextAnchor.MiddleLeft, true);
            }
            // Only Claim and UseBoost are disabled while battlePass.Busy, and then the label reads
            // "Please wait…"; other actions stay available.
            bool enabled = action is not (PassMobileDetailAction.Claim or PassMobileDetailAction.UseBoost) || !battlePass.Busy;
            if (hasAction && MobilePassButton(actionArea, enabled ? actionLabel : PassText("Aguarde…", "Please wait…"), true, enabled, premium))
            {
                switch (action)
                {
                    // These return before close, so the sheet stays open after claiming or
                    // boosting; the navigating cases break and then close it.
                    case PassMobileDetailAction.Claim: battlePass.Claim(passLevel); return;
                    case PassMobileDetailAction.UseBoost: battlePass.ActivateBoost(); return;
                    case PassMobileDetailAction.Missions: SelectPassTab(PassTab.Missions); break;
                    // passSetIndex is set first so the Sets tab opens on this reward's set.
                    case PassMobileDetailAction.Collection: passSetIndex = set; SelectPassTab(PassTab.Sets); break;
                    case PassMobileDetailAction.Wardrobe: OpenPassRewardInventory(reward, set); break;
                    case PassMobileDetailAction.Checkout: SelectPassTab(PassTab.Shop); break;
                }
                close?.Invoke();
            }
        }
    }
}
