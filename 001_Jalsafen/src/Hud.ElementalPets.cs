/*
 * Draws the full-screen elementals page with Unity's immediate-mode GUI. Each frame UxPetsScreen
 * checks whether the page was just opened and works out open, close and page-change animation
 * progress. It then lays out a title bar over three columns: a paged grid of pet slots, a model
 * stage and a details card for the picked pet. State that spans frames lives in the uxPets* fields
 * (frame stamp, timestamps, current and previous page, last pick), and all clicks go through
 * UxPetsClick. Closing takes two steps: UxPetsClose only starts the fade, and elementalsOpen is
 * cleared once that fade ends.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// True only when touch controls are active, LiveConfig.F("ux.pets", 0f) returns more than
        /// 0.5 (so the default of 0 keeps it off) and the safe frame is wider than it is tall.
        /// </summary>
        static bool UxPetsRouted =>
            TouchControls.Active && LiveConfig.F("ux.pets", 0f) > 0.5f &&
            SafeFrame.Frame.width > SafeFrame.Frame.height;

        /// <summary>
        /// The full-screen page counts as open only when the elementals flag is set and the routing
        /// condition above also holds.
        /// </summary>
        bool UxFullScreenPageOpen => elementalsOpen && UxPetsRouted;

        /// <summary>
        /// Always returns true. UxPetsScreen overwrites the GUI matrix, GUI color and the shared
        /// ui, VW, VH and mouse fields for its own scaled space, and the finally block restores all
        /// of them even if drawing throws.
        /// </summary>
        bool DrawElementalsUnified(Player p)
        {
            var savedMatrix = GUI.matrix;
            float savedUi = ui, savedVw = VW, savedVh = VH;
            Vector2 savedMouse = mouse;
            Color savedColor = GUI.color;
            try
            {
                // Passes the current mouse as the entry value; if its x is already at the -10000
                // sentinel, UxPetsScreen keeps it instead of reading the event position, so input
                // suppressed upstream stays suppressed.
                UxPetsScreen(p, mouse);
                return true;
            }
            finally
            {
                GUI.matrix = savedMatrix;
                ui = savedUi; VW = savedVw; VH = savedVh; mouse = savedMouse;
                GUI.color = savedColor;
            }
        }

        void UxPetsScreen(Player p, Vector2 entryMouse)
        {
            bool reduce = UxMotion.Reduced || PauseReducedMotion;

            // A gap of more than one frame since the last draw means the page was not drawn last
            // frame. In that case the timers restart, closing is cleared, a last pick of -2 forces
            // the grid to jump to petPick's page, and setting the previous page equal to the
            // current one keeps a page fade from playing.
            if (Time.frameCount - uxPetsFrame > 1) /* owner just opened */
            {
                uxPetsOpenedAt = Time.unscaledTime;
                uxPetsClosing = false;
                uxPetsLastPick = -2;
                uxPetsPrevPage = uxPetsPage;
            }

            // This stamp must be refreshed every drawn frame, or the next frame would look like a
            // fresh open and restart the open animation.
            uxPetsFrame = Time.frameCount;
            UxMarkOwnClose();
            // Reduced motion snaps open progress to 1, so the page appears at full alpha and scale
            // at once.
            float openT = reduce ? 1f : UxMotion.Progress(uxPetsOpenedAt, NpcFadeInTime);
            // Close progress stays 0 until UxPetsClose sets the closing flag, then runs over 0.14
            // seconds of unscaled time.
            float closeT = !uxPetsClosing ? 0f :
                           reduce ? 1f : UxMotion.Progress(uxPetsCloseAt, 0.14f);
            // When the close fade completes, both flags are cleared and nothing is drawn; the next
            // open then sees a frame gap and restarts its timers.
            if (uxPetsClosing && closeT >= 1f)
            {
                uxPetsClosing = false;
                elementalsOpen = false;
                return;
            }

            float eo = UxMotion.Decelerate(openT);
            float ec = UxMotion.Accelerate(closeT);
            // Content alpha is the eased open progress times one minus the eased close progress,
            // so it rises on open and falls on close.
            float co = eo * (1 - ec);
            // Scale goes from 0.98 to 1 while opening and back to 0.98 while closing; both factors
            // are 1 once fully open.
            float cs = reduce ? 1f : Mathf.Lerp(.98f, 1f, eo) * Mathf.Lerp(1f, 0.98f, ec);
            // Page progress is 1 when the previous page equals the current one, which means no
            // page change is running.
            float cp = reduce || uxPetsPrevPage == uxPetsPage ? 1f :
                       UxMotion.Progress(uxPetsPageAt, NpcPromptOutTime);
            // While any of the three animations runs, the click is cleared and the mouse is moved
            // off-screen further down, so nothing can be hovered or pressed mid-motion.
            bool animating = openT < 1f || uxPetsClosing || cp < 1f;

            // Android height is about 360 CSS px, so the class uses the true
            // release viewport ratio instead of forcing the 16:9 baseline.
            float r = UxMetrics.Unit;
            // Layout works in logical units: screen pixels divided by the unit. For example, 1920
            // by 1080 pixels with r = 2 gives w = 960 and h = 540.
            float w = Screen.width / r, h = Screen.height / r;
            ui = r; VW = w; VH = h;
            Block(new Rect(0, 0, w, h));
            TouchControls.HoldPanelCloseUntilRelease();
            Vector2 fullPivot = new Vector2(w / 2f, h / 2f);
            // The first matrix draws the navy backdrop at plain unit scale, so the backdrop is not
            // shrunk by cs.
            GUI.matrix = Matrix4x4.Scale(new Vector3(r, r, 1f));
            GUI.color = new Color(1, 1, 1, co);
            UxDraw.Fill(new Rect(0, 0, w, h), UxTokens.Navy900);
            // Scales the content around the screen centre: a translation of pivot × (1 − cs) keeps
            // the centre fixed. With w = 960 and cs = 0.98, the offset is 9.6 and x = 480 maps to
            // 480 × 0.98 + 9.6 = 480.
            GUI.matrix = Matrix4x4.Scale(new Vector3(r, r, 1f)) *
                         Matrix4x4.TRS(new Vector3(fullPivot.x * (1f - cs), fullPivot.y * (1f - cs), 0f),
                                       Quaternion.identity, new Vector3(cs, cs, 1f));
            mouse = entryMouse.x <= -9999f ? entryMouse : Event.current.mousePosition;
            if (animating) { clicked = false; mouse = new Vector2(-10000f, -10000f); }
            // A screen under 320 units high gets a 4-unit gutter, and a content area under 330
            // units high switches every size to its compact value.
            float gutter = h < 320f ? 4f : 8f;
            var c = UxMetrics.Content(r, gutter);
            bool compact = c.height < 330f;
            float barH = compact ? 44f : MobileTouch;
            float gap = compact ? 6f : 8f;
            var bar = UxDraw.Snap(new Rect(c.x, c.y, c.width, barH));
            // The body rectangle starts a gap below the title bar (2 more in normal mode) and is
            // trimmed 2 units at the bottom in compact mode.
            var t = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(c.x, bar.yMax + gap + (compact ? 0f : 2f), c.xMax,
                                                c.yMax - (compact ? 2f : 0f)));
            // The host frame reaches 6 units past the content on each side and half a gutter above
            // and below.
            var host = UxDraw.Snap(new Rect(c.x - 6f, c.y - gutter / 2f, c.width + 12f, c.height + gutter));
            UxDraw.Frame(host, UxTokens.Steel, UxDraw.Hair);
            UxDraw.HLine(host.x, host.xMax, bar.yMax + gap / 2f, UxTokens.Steel);
            UxDraw.Brackets(host, compact ? 1f : 1.25f);

            float titleV = compact ? 2f : 2.67f;
            int titleSize = compact ? 15 : 17;
            string owned = Loc.T(Pets.OwnedCount(p) + " / " + Pets.Count + " tamed");
            // The count label's slot is its text width plus 28, capped at 30% of the bar and
            // rounded up.
            float unlockW = Mathf.Ceil(Mathf.Min(UxFont.Width(owned, titleSize, true) + 28f, bar.width * 0.3f));
            var titleBar = UxPetsParts.LayoutTitleBar(bar, unlockW, compact);
            UxPetsParts.TitleBar(titleBar, "ELEMENTALS", titleV,
                                 UxPetsState(titleBar.BackHit, true), compact);
            // The count text sits in the right part of the title bar, inset 10 units on each side.
            UxFont.Text(new Rect(titleBar.Right.x + 10f, titleBar.Right.y,
                                 titleBar.Right.width - 20f, titleBar.Right.height),
                        Loc.Raw(owned), titleSize, UxTokens.Ivory, TextAnchor.MiddleCenter, true, 13);
            // The back button only starts the close fade; the page stays drawn until that fade
            // ends.
            if (UxPetsClick(titleBar.BackHit)) UxPetsClose();

            float kGap = compact ? 6f : 8f;
            float usable = t.width - kGap * 2f;
            // Two column gaps are taken off first, then the grid gets 46% of the rest (44%
            // compact) and the stage 24% (22%), and the card takes whatever remains. With t.width
            // = 800 and kGap = 8, usable = 784, the grid is 361, the stage 188 and the card 235.
            var grid = UxDraw.Snap(new Rect(t.x, t.y,
                                            Mathf.Round(usable * (compact ? 0.44f : 0.46f)), t.height));
            var stage = UxDraw.Snap(new Rect(grid.xMax + kGap, t.y,
                                             Mathf.Round(usable * (compact ? 0.22f : 0.24f)), t.height));
            var card = UxDraw.Snap(UnityEngine.Rect.MinMaxRect(stage.xMax + kGap, t.y, t.xMax, t.yMax));

            // An out-of-range pick falls back to the equipped pet, or to index 0 when none is
            // equipped.
            if (petPick < 0 || petPick >= Pets.Count)
                petPick = p.activePet >= 0 ? p.activePet : 0;
            UxPetsGrid(p, grid, compact, cp);
            int vi = Mathf.Clamp(petPick, 0, Pets.Count - 1);
            UxPetsStage(p, stage, vi, compact, reduce);
            UxPetsCard(p, card, vi, compact, c);

            // Escape is checked after drawing, consumed so no other GUI sees it, and starts the
            // same close fade as the back button.
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
            {
                Event.current.Use();
                UxPetsClose();
            }
        }

        /// <summary>
        /// Draws the paged slot grid. PlanGrid gets the padded area, the pet count and the sizing
        /// values, and returns the columns, slot size, gap, items per page, page count and pager
        /// rect used below.
        /// </summary>
        void UxPetsGrid(Player p, Rect r, bool compact, float pageT)
        {
            UxDraw.Panel(r, compact ? 1f : 1.25f);
            float pad = compact ? 10f : 12f;
            var plan = UxPetsParts.PlanGrid(
                new Rect(r.x + pad, r.y + pad, r.width - pad * 2f, r.height - pad * 2f),
                Pets.Count, MobileTouch, 72f, compact ? 6f : 8f, compact ? 36f : 40f);
            // Clamps both page indices when the page count has shrunk, for example after a resize.
            if (uxPetsPage >= plan.Pages) uxPetsPage = plan.Pages - 1;
            if (uxPetsPrevPage >= plan.Pages) uxPetsPrevPage = uxPetsPage;

            // When the pick changes, including the -2 reset on open, the grid jumps to the page
            // holding it and sets the previous page to match so no fade plays. With 12 per page,
            // pick 14 lands on page 1.
            if (petPick != uxPetsLastPick)
            {
                uxPetsLastPick = petPick;
                uxPetsPrevPage = uxPetsPage =
                    Mathf.Clamp(petPick / Mathf.Max(1, plan.PerPage), 0, plan.Pages - 1);
            }

            /* Grid cells fade out over the old page during the first half of
             * the page change, then the new page fades in. */
            int drawPage = uxPetsPage;
            float gAlpha = 1f;
            // Example: at pageT = 0.25 the old page is drawn at alpha 1 − Accelerate(0.5); at 0.75
            // the new page is drawn at Decelerate(0.5).
            if (pageT < 1f)
            {
                if (pageT < .5f)
                {
                    drawPage = uxPetsPrevPage;
                    gAlpha = 1f - UxMotion.Accelerate(pageT * 2f); /* out */
                }
                else
                {
                    gAlpha = UxMotion.Decelerate((pageT - .5f) * 2f); /* in */
                }
            }

            Color col = GUI.color;
            // Multiplies the existing alpha rather than replacing it, so the open and close fade
            // still applies to the cells.
            GUI.color = new Color(1f, 1f, 1f, col.a * gAlpha);
            int first = drawPage * plan.PerPage;
            int last = Mathf.Min(Pets.Count, first + plan.PerPage);
            for (int i = first; i < last; i++)
            {
                int slot = i - first;
                // Cells fill row by row: with 4 columns, slot 5 lands in column 1 of row 1.
                var cell = UxDraw.Snap(new Rect(plan.Grid.x + (slot % plan.Cols) * (plan.Slot + plan.Gap),
                                                plan.Grid.y + (slot / plan.Cols) * (plan.Slot + plan.Gap),
                                                plan.Slot, plan.Slot));
                UxPetsSlot(p, cell, i);
                // Updating the last pick too stops the next pass from treating this click as an
                // outside pick change and jumping pages; only owned pets trigger Cheer.
                if (UxPetsClick(cell))
                {
                    uxPetsLastPick = i;
                    petPick = i;
                    Sfx.Play("ui", .5f);
                    if (Pets.Owned(p, i)) ElementalStage.I.Cheer();
                }
            }
            GUI.color = col;

            // The pager row is drawn only when there is more than one page.
            if (plan.Pages <= 1) return;
            float chipW = compact ? 48f : 56f, chipH = compact ? 28f : 30f, chipGap = 10f;
            float chipTop = compact ? 1.75f : 2f;
            // The chip row is centred on the pager. Three pages of 56-unit chips with 10-unit gaps
            // give a row width of 3 × 56 + 2 × 10 = 188.
            float rowW = plan.Pages * chipW + (plan.Pages - 1) * chipGap;
            var firstChip = default(Rect);
            var lastChip = default(Rect);
            for (int pg = 0; pg < plan.Pages; pg++)
            {
                var chip = UxDraw.Snap(new Rect(plan.Pager.center.x - rowW / 2f + pg * (chipW + chipGap),
                                                plan.Pager.center.y - chipH / 2f, chipW, chipH));
                if (pg == 0) firstChip = chip;
                lastChip = chip;
                var hit = UxMetrics.Hit(chip);
                bool on = pg == uxPetsPage;
                // Uses the names in UxPetsPageNames while they last, then 1-based numbers.
                string label = pg < UxPetsPageNames.Length ? UxPetsPageNames[pg] : (pg + 1).ToString();
                UxDraw.Button(chip, Loc.Raw(label),
                              on ? UxDraw.Kind.Primary : UxDraw.Kind.Secondary,
                              on ? UxDraw.State.Normal : UxPetsState(hit, true),
                              chipTop, null);
                if (!on && UxPetsClick(hit))
                {
                    /* §6 — never restart from zero mid-fade: keep the page the
                     * grid was showing as prevPage before switching. */
                    uxPetsPrevPage = uxPetsPage;
                    uxPetsPage = pg;
                    // The new timestamp restarts page progress in UxPetsScreen, which starts the
                    // fade-out and fade-in.
                    uxPetsPageAt = Time.unscaledTime;
                    Sfx.Play("ui", .4f);
                }
            }
            // PagerRules receives the first and last chip rects along with the pager area.
            UxPetsParts.PagerRules(plan.Pager, firstChip, lastChip, compact);
        }

        /// <summary>
        /// Draws one grid cell: a rarity-coloured frame shown as pressed when the pointer is held
        /// inside it, an icon inset 12% of the slot width (with less padding at the bottom), then
        /// badges.
        /// </summary>
        void UxPetsSlot(Player p, Rect s, int i)
        {
            PetDef d = Pets.All[i];
            bool own = Pets.Owned(p, i), shiny = Pets.Shiny(p, i);
            bool equipped = p.activePet == i, picked = petPick == i;
            UxPetsParts.Slot(s, UxPetsParts.RarityColor(d.rarity), own, s.Contains(mouse) && GameInput.UiPointerHeld);
            float pad = Mathf.Round(s.width * 0.12f), alpha = GUI.color.a;
            var icon = new Rect(s.x + pad, s.y + pad, s.width - pad * 2f, s.height - pad * 1.6f);
            // Icons are drawn only during Repaint, so the layout and input passes don't draw
            // anything extra.
            if (Event.current.type == EventType.Repaint)
            {
                /* Tamed: the pet's own model tile, like every other row picture;
                 * locked: that same model carved out of steel-over-black (the
                 * drawer's flat silhouette pair) so the shape stays, read as
                 * undiscovered. */
                if (own) CubeeModel.DrawIconHue(d.model, icon, new Color(1, 1, 1, alpha), shiny ? .5f : 0f);
                else
                {
                    // The silhouette is drawn four times, moved one hairline left, right, up and
                    // down in the lighter steel, then once in place in darker steel. This leaves a
                    // one-hair bright rim around the shape.
                    float ow = UxDraw.Hair;
                    Color steelHi = UxTokens.Tint(UxTokens.SteelHi); steelHi.a = alpha;
                    Color steel = UxTokens.Tint(UxTokens.Steel); steel.a = alpha;
                    CubeeModel.DrawIconFlat(d.model, new Rect(icon.x - ow, icon.y, icon.width, icon.height), steelHi);
                    CubeeModel.DrawIconFlat(d.model, new Rect(icon.x + ow, icon.y, icon.width, icon.height), steelHi);
                    CubeeModel.DrawIconFlat(d.model, new Rect(icon.x, icon.y - ow, icon.width, icon.height), steelHi);
                    CubeeModel.DrawIconFlat(d.model, new Rect(icon.x, icon.y + ow, icon.width, icon.height), steelHi);
                    CubeeModel.DrawIconFlat(d.model, icon, steel);
                }
            }
            // Locked slots get a "?" whose scale grows with slot width / 22, never below 1.5.
            if (!own) UxFont.Display(new Rect(s.x, s.y, s.width, s.height - pad * .4f), "?",
                                     Mathf.Max(1.5f, s.width / 22f), UxTokens.Ivory, TextAnchor.MiddleCenter, true, 1.25f);
            // Badge glyphs use scale 2 on slots at least UxCdBar wide and 1.5 otherwise, placed
            // three texels in from the corner.
            float wordSize = s.width >= UxCdBar ? 2f : 1.5f, inset = UxDraw.Texel(3f);
            if (equipped) UxPetsParts.Pixels(s.x + inset, s.y + inset, "equipped", wordSize);
            // The shiny sparkle blinks: it shows during the first half of each cycle of unscaled
            // time × UxHdZoom, and stays on steadily under reduced motion.
            if (own && shiny && (UxMotion.Reduced || PauseReducedMotion || Mathf.Repeat(Time.unscaledTime * UxHdZoom, 1f) < .5f))
            {
                Vector2 glyph = UxPetsParts.Size("sparkle", wordSize);
                UxPetsParts.Pixels(s.xMax - inset - glyph.x, s.y + inset, "sparkle", wordSize);
            }
            // The picked slot gets violet corner marks, each 30% of the slot width long.
            if (picked) UxPetsParts.Corners(s, UxTokens.Violet300,
                                            Mathf.Round(s.width * 0.3f), UxDraw.Texel(2f), UxDraw.Texel(3f));
        }

        /// <summary>
        /// Draws the middle column. When owned, it shows a texture from ElementalStage that the
        /// player can drag to spin; when locked, a steel silhouette with a "?". A name strip sits
        /// near the bottom.
        /// </summary>
        void UxPetsStage(Player p, Rect r, int idx, bool compact, bool reduce)
        {
            bool own = Pets.Owned(p, idx), shiny = Pets.Shiny(p, idx);
            float outer = UxDraw.Hair;
            var panel = UxDraw.Snap(new Rect(r.x + outer, r.y + outer, r.width - outer * 2, r.height - outer * 2));
            UxDraw.Fill(r, UxTokens.Navy800);

            string hintText = Loc.T("DRAG TO SPIN");
            bool hint = own && !compact && UxFont.Width(hintText, 13, false) <= panel.width - 28f;
            // nameH is the top of the name text line: the panel bottom minus a margin minus the
            // text size. nameY sits 3 or 4 units below it as the baseline for the model.
            float nameSize = compact ? 16f : 22f, nameH = panel.yMax - (compact ? 8f : 12f) - nameSize;
            float nameY = nameH + (compact ? 3f : 4f);
            float timelineY = panel.y + (hint ? 26f : 8f), avail = nameY - timelineY;
            // The model square's side is limited by the free height / 0.83 and by the panel width
            // scaled by 250/220, never below 24. With avail = 200 and a wide panel, the side is
            // about 241, so stageW is about 212.
            float width = Mathf.Max(24f, Mathf.Min(avail / .83f, (panel.width - 8f) * 250f / 220f));
            float stageW = width * 220f / 250f;
            // The square's bottom sits 0.17 of its side below nameY, so the model overlaps the
            // name strip a little.
            var plinth = UxDraw.Snap(new Rect(panel.center.x - stageW / 2f, nameY + .17f * width - width, stageW, width));
            UxPetsParts.Stage(panel, nameH, nameSize, nameY - width * .32f, stageW * .42f, own, reduce, compact);
            if (own)
            {
                // The texture is drawn only during Repaint and only if Request returns one.
                Texture tile = ElementalStage.I.Request(idx, own, shiny);
                if (tile && Event.current.type == EventType.Repaint) GUI.DrawTexture(plinth, tile,
                    ScaleMode.StretchToFill, true);
                // A horizontal drag inside the stage is passed to Drag at half its pixel delta.
                if (r.Contains(mouse) && Event.current.type == EventType.MouseDrag)
                    ElementalStage.I.Drag(Event.current.delta.x * .5f);
            }
            else
            {
                /* locked: the model in steel silhouette with a "?" over it */
                float qMax = Mathf.Round(Mathf.Min(stageW, nameY - timelineY) * 0.92f);
                var qRect = UxDraw.Snap(new Rect(panel.center.x - qMax / 2f, nameY - qMax, qMax, qMax));
                if (Event.current.type == EventType.Repaint)
                {
                    float alpha = GUI.color.a;
                    // The outline offset is at least one hairline and at least 1.5 texels, so the
                    // rim stays visible on the larger stage icon.
                    float ow = Mathf.Max(UxDraw.Hair, UxDraw.Texel(1.5f));
                    Color steelHi = UxTokens.Tint(UxTokens.SteelHi); steelHi.a = alpha;
                    Color steel = UxTokens.Tint(UxTokens.Steel); steel.a = alpha;
                    string model = Pets.All[idx].model;
                    CubeeModel.DrawIconFlat(model, new Rect(qRect.x - ow, qRect.y, qRect.width, qRect.height), steelHi);
                    CubeeModel.DrawIconFlat(model, new Rect(qRect.x + ow, qRect.y, qRect.width, qRect.height), steelHi);
                    CubeeModel.DrawIconFlat(model, new Rect(qRect.x, qRect.y - ow, qRect.width, qRect.height), steelHi);
                    CubeeModel.DrawIconFlat(model, new Rect(qRect.x, qRect.y + ow, qRect.width, qRect.height), steelHi);
                    CubeeModel.DrawIconFlat(model, qRect, steel);
                }
                UxFont.Display(qRect, "?", Mathf.Max(2f, Mathf.Round(qMax / 28f)),
                               UxTokens.Ivory, TextAnchor.MiddleCenter, true, 1.25f);
            }
            // The frame and brackets come after the content so they sit on top of it.
            UxDraw.Frame(r, UxTokens.Steel, outer);
            UxDraw.Brackets(r, compact ? 1f : 1.25f);
            // The spin hint shows only for owned pets outside compact mode, and only when its
            // width at size 13 fits the panel minus 28.
            if (hint) UxFont.Text(new Rect(panel.x + 14f, panel.y + 5f, panel.width - 28f, 18f),
                                  Loc.Raw(hintText), 13, UxTokens.Muted,
                                  TextAnchor.MiddleCenter, false, 13);
        }

        /// <summary>
        /// Builds the details card. The mandatory rows are measured first, and the optional rows
        /// are added only while space remains. The call-to-action button is pinned to the card's
        /// bottom edge.
        /// </summary>
        void UxPetsCard(Player p, Rect r, int idx, bool compact, Rect content)
        {
            UxDraw.Panel(r, compact ? 1f : 1.25f);
            PetDef d = Pets.All[idx];
            bool own = Pets.Owned(p, idx), shiny = Pets.Shiny(p, idx);
            bool equipped = p.activePet == idx;
            int stars = Pets.Stars(p, idx);
            float pad = compact ? 9f : 12f;
            float x = r.x + pad, inner = r.width - pad * 2f;
            float rowGap = compact ? 4f : 6f, ow = UxDraw.Hair;
            int cap = compact ? 13 : 14, star = compact ? 13 : 15;
            float capH = cap + (compact ? 3f : 4f), starH = star + 4f;
            float gap1 = compact ? 4f : 7f, inGap = compact ? 8f : 10f;
            float innerGap = compact ? 2f : 3f;
            Color capCol = own ? UxTokens.Ivory : UxTokens.Muted;
            string nameLine = own ? (shiny ? "Shiny " : "") + d.name : "???";
            string sub = Pets.RarityName[d.rarity] + "  ·  " + Elements.Name(d.el);
            // A locked pet shows its one-star perk, because the star count passed in is at least
            // 1.
            string perk = Loc.Raw(UxFormat.Decimals(Loc.T(Pets.PerkText(p, idx, Mathf.Max(1, stars), shiny)) ?? ""));
            // Progress toward the next star is shown only for owned pets that are not Discord
            // rewards and have fewer than 5 stars.
            bool trackable = !d.discord && own && stars < 5;
            string next = trackable ? UxFormat.Decimals(Loc.T(Pets.PerkText(p, idx, stars + 1, shiny)) ?? "") : "";
            string state = d.discord ? own ? "Linked through Discord" : "Link Discord to get it" :
                own ? trackable ? Loc.Raw(Loc.T("Next star: ") + next) : "All 5 stars!" : "When tamed (up to 5 stars)";
            // uxPetsNext holds two wordings, the full state line first and then a shorter "Next:"
            // form, and TextFirstFit receives both.
            uxPetsNext[0] = state;
            uxPetsNext[1] = trackable ? Loc.Raw(string.Format(Loc.T("Next: {0}") ?? "{0}", next)) : state;
            string abilityRaw = Loc.T(d.ability ?? "");
            // The ability text is split at its first colon. "Blaze: burns foes" gives the heading
            // "Blaze" and the detail "burns foes"; with no colon, or a colon first, the heading
            // falls back to Loc.T("Attack") and the whole text is the detail.
            int sep = abilityRaw.IndexOf(':');
            string ab = sep > 0 ? abilityRaw.Substring(0, sep) : Loc.T("Attack");
            string detail = sep > 0 ? abilityRaw.Substring(sep + 1).Trim() : abilityRaw;
            bool chanceRow = !own && !d.discord;
            // The chance starts at 10%, rises 2.5 points per petMiss and is capped at 60%. Four
            // misses give 20%, and the cap is reached at 20.
            int chancePercent = Mathf.RoundToInt(Mathf.Min(0.6f, 0.1f + 0.025f * p.petMiss) * 100f);
            string chance = "Next taming chance: " + chancePercent + "%";
            // Prefers the current map when it is one of the pet's homes, otherwise the first home,
            // and LumenVale when the list is empty.
            MapId fieldHome = d.home.Length > 0 ? d.home[0] : MapId.LumenVale;
            foreach (MapId m in d.home)
                if (m == World.Map) fieldHome = m;
            bool inHome = Array.IndexOf(d.home, World.Map) >= 0;
            string head = d.discord ? "Discord reward" : Regions.Meta(fieldHome).title + (d.home.Length > 1 ? "  +" + (d.home.Length - 1) : "");
            string foot = d.discord ? "Link your account to get it" :
                          inHome ? "Roams in this region!" : "Roams in " + d.home.Length + (d.home.Length == 1 ? " region" : " regions");
            float nameSize = compact ? 1.75f : 2.33f;
            float capSize = compact ? 1.25f : 12f / 8f, chipSize = compact ? 1.5f : 1.75f;
            Vector2 gem = UxDraw.PixelsSize("gem", capSize);
            float nameH = Mathf.Max(UxFont.DisplayHeight(nameSize), gem.y);
            float starSize = compact ? 1.5f : 1.75f;
            float trackH = d.discord ? capH : UxPetsParts.Size("star", starSize).y;
            float greenH = UxFont.DisplayHeight(chipSize);
            float bchip = compact ? 20f : 27f, boltSize = compact ? 8f : 10f, ctaH = compact ? 30f : 34f;
            float textInner = inner - inGap * 2f;
            bool wrapped = UxPetsParts.Wrap(detail, textInner, cap, false, 2).Length > 1;
            float perkBox = gap1 * 2f + starH;
            float abilityBox = gap1 * 2f + greenH + 3f + capH;
            float rewardBox = gap1 * 2f + Mathf.Max(bchip, starH);
            // Adds up the height of every mandatory row, with the chance line counted only for
            // locked non-Discord pets.
            float content_height = nameH + innerGap + starH + innerGap + trackH + rowGap + perkBox + rowGap +
                                   abilityBox + rowGap + rewardBox + rowGap +
                                   (chanceRow ? capH + 2f : 0f) + ctaH;
            float spare = r.height - pad * 2f - content_height;
            bool reward = true, tameHint = false, nextRow = false, flavorRow = false, footRow = false;
            // If the mandatory rows overflow, the reward box is dropped and its height plus one
            // gap is given back.
            if (spare < 0) { reward = false; spare += rewardBox + rowGap; }

            // Optional rows are granted in a fixed priority: tame hint, next-star line, second
            // detail line, then reward footer. For example, spare 40 with capH 18 fits the hint
            // and the next-star line and leaves 4.
            if (chanceRow && spare >= capH)
            {
                tameHint = true;
                spare -= capH;
            }
            if (spare >= capH)
            {
                nextRow = true;
                perkBox += capH;
                spare -= capH;
            }
            if (wrapped && spare >= capH)
            {
                flavorRow = true;
                abilityBox += capH;
                spare -= capH;
            }
            // The footer grows the reward box to hold a head line plus a caption line; only the
            // added height is charged against spare.
            float fullReward = gap1 * 2f + Mathf.Max(bchip, starH + capH);
            if (reward && spare >= fullReward - rewardBox)
            {
                footRow = true;
                spare -= fullReward - rewardBox;
                rewardBox = fullReward;
            }
            // Leftover space is spread over the five gaps between blocks, capped at 3 extra units
            // each in compact mode and 6 otherwise.
            float blockGap = rowGap + Mathf.Clamp(spare / 5f, 0f, compact ? 3 : 6);

            // --- header: lock/gem + name + sub -------------------------
            float y = r.y + pad;
            UxDraw.Pixels(x, y + nameH / 2f - gem.y / 2f, "gem", capSize);
            UxFont.Display(new Rect(x + gem.x + 8f, y, inner - gem.x - 8f, nameH),
                           nameLine, nameSize, capCol, TextAnchor.MiddleLeft, true, 1.25f);
            y += nameH + innerGap;
            var rare = UxPetsParts.RarityColor(d.rarity);
            // On locked pets the rarity colour is dimmed to 60% alpha.
            if (!own) rare.a *= 0.6f;
            UxFont.Text(new Rect(x, y, inner, starH), sub, star, rare,
                        TextAnchor.MiddleLeft, false, 13);
            y += starH + innerGap;
            // Discord pets show a uniqueness line in place of the five-star track, and locked pets
            // show the track empty.
            if (d.discord)
                UxFont.Text(new Rect(x, y, inner, trackH),
                            "UNIQUE  ·  ONE PER HERO", 13, UxTokens.Violet300, TextAnchor.MiddleLeft, true, 13);
            else UxPetsParts.Stars(x, y, 5, own ? stars : 0, starSize, compact ? 3 : 4);
            y += trackH + blockGap;
            var perkRect = UxDraw.Snap(new Rect(x, y, inner, perkBox));
            UxPetsParts.InsetBox(perkRect);
            // The bolt is centred on the perk box's first row; its inner highlight square sits two
            // hairlines in from the corner.
            var bolt = UxDraw.Snap(new Rect(perkRect.x + inGap, perkRect.y + gap1 + starH / 2f - boltSize / 2f,
                                            boltSize, boltSize));
            UxDraw.Chamfer(bolt, own ? UxTokens.Gold : UxTokens.Steel, ow);
            UxDraw.Fill(new Rect(bolt.x + ow * 2f, bolt.y + ow * 2f, ow * 2f, ow * 2f),
                        own ? UxTokens.GoldHi : UxTokens.SteelHi);
            float textX = bolt.xMax + 8f, textW = perkRect.xMax - inGap - textX;
            UxFont.Text(new Rect(textX, perkRect.y + gap1, textW, starH), perk, star,
                        own ? UxTokens.Success : UxTokens.Muted, TextAnchor.MiddleLeft, true, 13);
            if (nextRow)
                UxFont.TextFirstFit(new Rect(textX, perkRect.y + gap1 + starH, textW,
                                             capH), uxPetsNext, 13, UxTokens.Muted,
                                    TextAnchor.MiddleLeft, false, 13);
            y = perkRect.yMax + blockGap;
            var skill = UxDraw.Snap(new Rect(x, y, inner, abilityBox));
            UxPetsParts.InsetBox(skill);
            UxFont.Display(new Rect(skill.x + inGap, skill.y + gap1, textInner, greenH),
                           Loc.Raw(Loc.Upper(ab)), chipSize, capCol, TextAnchor.MiddleLeft, true, 1.25f);
            // The second detail line is drawn only when the space pass granted the flavour row.
            string[] lines = UxPetsParts.Wrap(detail, textInner, cap, false, flavorRow ? 2 : 1);
            for (int i = 0; i < lines.Length; i++)
                UxFont.Text(new Rect(skill.x + inGap, skill.y + gap1 + greenH + 3f + i * capH,
                                     textInner, capH), Loc.Raw(lines[i]), cap, capCol,
                            TextAnchor.MiddleLeft, false, 13);
            y = skill.yMax + blockGap;

            var rewardRect = default(Rect);
            if (reward)
            {
                rewardRect = UxDraw.Snap(new Rect(x, y, inner, rewardBox));
                UxPetsParts.InsetBox(rewardRect);
                float chipX = rewardRect.x + inGap + bchip / 2f, chipY = rewardRect.center.y;
                Color saved = GUI.color;
                // GUI.color is saved and restored around the glyph so the card's fade alpha
                // carries on to later draws. The sigil is drawn at 45% strength for locked pets
                // and animated unless motion is reduced.
                if (d.discord) DrawDiscordGlyph(new Rect(chipX - bchip / 2f, chipY - bchip / 2f, bchip, bchip), saved.a, false);
                else DrawSigil(fieldHome, chipX, chipY, bchip / 9f, own ? 1f : .45f,
                               !UxMotion.Reduced && !PauseReducedMotion);
                GUI.color = saved;
                float regionX = rewardRect.x + inGap + bchip + 10f;
                float regionW = rewardRect.xMax - inGap - regionX;
                // With a footer, the two text lines are centred together in the box; without one,
                // the head line alone is centred.
                float rowY = footRow ? rewardRect.center.y - (starH + capH) / 2f :
                                       rewardRect.center.y - starH / 2f;
                UxFont.Text(new Rect(regionX, rowY, regionW, starH), head, star,
                            d.discord || inHome ? UxTokens.Violet300 : capCol, TextAnchor.MiddleLeft, true, 13);
                if (footRow)
                    UxFont.Text(new Rect(regionX, rowY + starH, regionW, capH), foot, 13,
                                inHome && !d.discord ? UxTokens.Violet300 : UxTokens.Muted,
                                TextAnchor.MiddleLeft, false, 13);
            }

            // The button is anchored to the card bottom rather than the running y, so the rows
            // above can't push it off the card.
            var cta = UxDraw.Snap(new Rect(x, r.yMax - pad - ctaH, inner, ctaH));
            if (chanceRow)
            {
                // The chance line sits 2 units above the button, with the tame hint stacked above
                // it when granted.
                float chanceY = cta.y - 2f - capH * (tameHint ? 2 : 1);
                if (tameHint)
                {
                    UxFont.Text(new Rect(x, chanceY, inner, capH), "Defeat a wild one to tame it", 13,
                                UxTokens.Muted, TextAnchor.MiddleCenter, false, 13);
                    chanceY += capH;
                }
                UxFont.Text(new Rect(x, chanceY, inner, capH), chance, 13, UxTokens.Ivory,
                            TextAnchor.MiddleCenter, true, 13);
            }
            var hit = UxMetrics.Hit(cta);
            float buttonSize = compact ? 1.75f : 2.33f;
            // The button calls Pets.Equip whether it reads EQUIP or UNEQUIP; Cheer plays only when
            // the pet was not equipped before the click.
            if (own)
            {
                UxDraw.Button(cta, equipped ? "UNEQUIP" : "EQUIP", UxDraw.Kind.Primary,
                              UxPetsState(hit, true), buttonSize, null);
                if (UxPetsClick(hit))
                {
                    Sfx.Play("ui", .6f);
                    Pets.Equip(p, idx);
                    if (!equipped) ElementalStage.I.Cheer();
                }
            }
            else if (d.discord)
            {
                UxDraw.Button(cta, "LINK DISCORD", UxDraw.Kind.Primary,
                              UxPetsState(hit, true), buttonSize, null);
                if (UxPetsClick(hit))
                {
                    // Switches straight to the Discord page without the close fade.
                    Sfx.Play("ui", .6f);
                    elementalsOpen = false;
                    discordOpen = true;
                }
            }
            else
            {
                UxDraw.Button(cta, "NOT TAMED YET", UxDraw.Kind.Primary, UxDraw.State.Disabled, buttonSize, null);
            }

            /* Tooltip — hover needs only cursor ownership; no mouse-button state. */
            if (reward && !d.discord && d.home.Length > 1 && rewardRect.Contains(mouse))
            {
                float rowH = 17f, boxH = d.home.Length * rowH + UxSdSep;
                float boxY = rewardRect.y - 4f - boxH;
                if (boxY < content.y) boxY = Mathf.Min(rewardRect.yMax + 4f, content.yMax - boxH);
                var tip = UxDraw.Snap(new Rect(x, boxY, inner, boxH));
                UxDraw.Chamfer(tip, UxTokens.Navy900, ow * 2f);
                UxDraw.ChamferOutline(tip, UxTokens.SteelHi, ow);
                for (int i = 0; i < d.home.Length; i++)
                    UxFont.Text(new Rect(tip.x + 10f, tip.y + 6f + i * rowH, tip.width - 20f, rowH),
                                Regions.Meta(d.home[i]).title, 13,
                                d.home[i] == World.Map ? UxTokens.Violet300 : UxTokens.Ivory,
                                TextAnchor.MiddleLeft, false, 13);
            }
        }

        /// <summary>
        /// Repeat calls are ignored once closing has begun, so the close timestamp is set only
        /// once.
        /// </summary>
        void UxPetsClose()
        {
            if (uxPetsClosing) return;
            uxPetsClosing = true;
            uxPetsCloseAt = Time.unscaledTime;
            Class03ConsumeInput();
            Sfx.Play("ui", .5f);
        }

        /// <summary>
        /// A hit needs an enabled GUI, a pending click from button 0 and the mouse inside the rect.
        /// Clearing the flag lets one click hit only one control. During animation the mouse sits
        /// at the sentinel, so no rect matches.
        /// </summary>
        bool UxPetsClick(Rect hit)
        {
            if (!GUI.enabled || !clicked || clickButton != 0 || !hit.Contains(mouse)) return false;
            clicked = false;
            // Only a MouseDown event is consumed here; other event types are left for the rest of
            // the GUI.
            if (Event.current.type == EventType.MouseDown) Event.current.Use();
            return true;
        }

        /// <summary>
        /// Pressed wins over hover. Hover is never shown with touch controls, because touch has no
        /// hover.
        /// </summary>
        UxDraw.State UxPetsState(Rect hit, bool enabled)
        {
            if (!enabled) return UxDraw.State.Disabled;
            bool inside = hit.Contains(mouse);
            if (inside && GameInput.UiPointerHeld) return UxDraw.State.Pressed;
            if (inside && !TouchControls.Active) return UxDraw.State.Hover;
            return UxDraw.State.Normal;
        }

        /// <summary>
        /// Unlike UxPetsRouted, this is also true without touch controls. It is false in validation
        /// mode or when LiveConfig.F("ux.rank", 0f) returns 0.5 or less, and on touch it requires a
        /// landscape safe frame.
        /// </summary>
        static bool UxRkRoute
        {
            get
            {
                if (ArtAssets.ValidationMode || LiveConfig.F("ux.rank", 0f) <= 0.5f) return false;
                if (!TouchControls.Active) return true;
                var f = SafeFrame.Frame;
                return f.width > f.height;
            }
        }
    }
}
