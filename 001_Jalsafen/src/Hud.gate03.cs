/*
 * Draws several in-game HUD pieces with Unity's immediate-mode GUI: the guest strip, the dock
 * panel, the life, energy and XP bars, the hero portrait, notice plates, the "NEW" tip card and
 * the onboarding journey row, and draws the full-screen login desk. Most methods convert a
 * screen-pixel rect with UxGhToCss, switch GUI.matrix to UxGhCssMatrix inside try/finally, draw in
 * that unit space, and restore the matrix so later GUI code is not scaled. Clicks are taken by
 * clearing the shared `clicked` flag so no later handler in the same frame reacts to them.
 * Animation state lives in fields across frames and is advanced with GuiDt or Time.unscaledTime.
 * DrawGateDesk overrides ui, VW, VH, mouse and GUI state for its layout and restores all of them
 * afterwards.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Jalsafen
{
    public partial class Hud
    {
        // Guest strip under the notice area: a "Guest" label plus the create-account button.
        bool UxGhGuestPill(Player p)
        {
            // Returns false, and draws nothing, when the strip is off or the notice rect has no
            // height; otherwise the return value tells the caller whether the pointer is over the
            // strip.
            if (!uxGuestUp || noticeProtect10.height <= 0f) return false;
            Rect frame = SafeFrame.Frame;
            float unit = UxGhUnit;
            // Moves the notice rect from screen pixels into SafeFrame-local pixels by subtracting
            // the frame origin.
            Rect local = new Rect(noticeProtect10.x - frame.x, noticeProtect10.y - frame.y, noticeProtect10.width, noticeProtect10.height);
            // The hit area is the strip grown by 2 units above and 2 below, so it is 4 units
            // taller than the drawn card.
            Rect hit = UxGhFromFramePixels(new Rect(local.x, local.y - 2f * unit, local.width, local.height + 4f * unit));
            Block(hit);
            bool over = hit.Contains(mouse);
            Vector2 cssMouse = UxGhToCss(mouse);
            bool create = false;
            Matrix4x4 saved = GUI.matrix;
            GUI.matrix = UxGhCssMatrix;
            try
            {
                // Dividing by unit gives the same rect in the space that UxGhCssMatrix scales back
                // up.
                Rect card = new Rect(local.x / unit, local.y / unit, local.width / unit, local.height / unit);
                UxDraw.Card(card, false, 1f);
                Vector2 gem = UxDraw.PixelsSize("gem", 1f);
                UxDraw.Pixels(card.x + 10f, card.center.y - gem.y / 2f, "gem", 1f);
                float buttonW = UxFont.DisplayWidth("CREATE ACCOUNT", uxGuestLabelPx) + 20f;
                // The button is right-aligned 6 units inside the card and is 28 tall, centred
                // vertically. Its width is the label width plus 20, so a label 110 wide gives a
                // button 130 wide.
                Rect button = UxDraw.Snap(new Rect(card.xMax - 6f - buttonW, card.center.y - 14f, buttonW, 28f));
                // The click area reaches from 6 units left of the button to the card's right edge
                // and is 2 units taller than the card on each side, so it is larger than the
                // visible button.
                Rect buttonHit = new Rect(button.x - 6f, card.y - 2f, card.xMax - (button.x - 6f), card.height + 4f);
                UxFont.Text(UnityEngine.Rect.MinMaxRect(card.x + 10f + gem.x + 6f, card.y, button.x - 10f, card.yMax), "Guest", 14, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 13);
                bool onButton = buttonHit.Contains(cssMouse);
                // Pressed wins while the pointer is held. Hover is shown only when touch controls
                // are inactive.
                UxDraw.State state = onButton && GameInput.UiPointerHeld ? UxDraw.State.Pressed
                    : onButton && !TouchControls.Active ? UxDraw.State.Hover
                    : UxDraw.State.Normal;
                UxDraw.Button(button, "CREATE ACCOUNT", UxDraw.Kind.Primary, state, uxGuestLabelPx, null);
                // Clearing `clicked` takes the click so no other element handles it in this frame.
                if (onButton && clicked && clickButton == 0)
                {
                    clicked = false;
                    Sfx.Play("ui", 0.6f, 0.08f);
                    create = true;
                }
            }
            finally
            {
                GUI.matrix = saved;
            }
            // Account creation runs after the finally block, so it runs with the original
            // GUI.matrix back in place.
            if (create) UxGhCreateAccount(p);
            return over;
        }

        /// <summary>
        /// Sends a living player back to World.Spawn with zero velocity, 3 seconds of
        /// invulnerability and a snapped camera, then leaves guest mode and reopens the account
        /// gate at step 0 with a pending migration and class choice.
        /// </summary>
        void UxGhCreateAccount(Player p)
        {
            // `p` goes through Unity's object truth test, so a missing or destroyed player skips
            // the reset and the account flags are still set.
            if (p && !p.dead)
            {
                p.transform.position = World.Spawn;
                p.vel = Vector3.zero;
                p.invuln = 3f;
                if (PixelCamera.I) PixelCamera.I.SnapTo(p.transform.position);
            }
            Online.Guest = false;
            Game.PendingMigration = true;
            Game.ChoosingClass = true;
            gateStep = 0;
            gateFocus = true;
            Online.Status = "";
        }

        void UxGhDock(Player p, Rect r)
        {
            Rect dock = UxGhToCss(r);
            // The XP badge anchor sits 22 screen pixels left of the dock's right edge and is
            // converted separately so the dock can be widened to reach past it.
            float badgeX = UxGhToCss(new Vector2(r.xMax - 22f, r.y)).x;
            Matrix4x4 saved = GUI.matrix;
            GUI.matrix = UxGhCssMatrix;
            try
            {
                float badgeW = UxGhXpBadgeWidth(p);
                float edge = UxDraw.Texel(1.25f) * 2f;
                // Widens the dock, never narrows it, so that it covers the badge: anchor plus a 4
                // gap, the badge width, two panel edges and 3 more.
                dock.xMax = Mathf.Max(dock.xMax, badgeX + 4f + badgeW + edge + 3f);
                UxDraw.Panel(dock, 1.25f);
                UxGameHudParts.PixelsCentered(new Vector2(dock.x, dock.center.y), "diamond", 1.25f);
                UxGameHudParts.PixelsCentered(new Vector2(dock.xMax, dock.center.y), "diamond", 1.25f);
            }
            finally
            {
                GUI.matrix = saved;
            }
        }

        /// <summary>
        /// Bar label size is 95% of the bar height, rounded and kept between 13 and 16. A height of
        /// 20 gives 19, which becomes 16. A height of 14 gives 13.3, which becomes 13.
        /// </summary>
        static int UxGhBarText(float height)
        {
            return Mathf.Clamp(Mathf.RoundToInt(height * 0.95f), 13, 16);
        }

        /// <summary>
        /// Measures the next-level number at size 13 plus 8 of padding, rounded. The dock and the
        /// XP line both call it, so their widths agree.
        /// </summary>
        static float UxGhXpBadgeWidth(Player p)
        {
            return Mathf.Round(UxFont.Width(Num(p.level + 1), 13, true) + 8f);
        }

        /// <summary>
        /// Draws the health bar with a trailing "ghost" fill that shows recent damage, optional
        /// 100-hp ticks, a shield stripe and a low-health pulse.
        /// </summary>
        void UxGhLifeBar(Player p, Rect r)
        {
            float fill = Mathf.Clamp01(p.hp / p.maxHp);
            // A negative ghostHp means it has not been set yet. On that first frame, or whenever
            // health rises, the ghost jumps to the fill and holds for 0.5 s. After damage it waits
            // out the hold and then falls at 0.6 per second. For example, a drop from 1.0 to 0.4
            // holds for 0.5 s and then closes the gap in 1 s.
            if (ghostHp < 0f || ghostHp < fill)
            {
                ghostHp = fill;
                ghostHold = 0.5f;
            }
            else
            {
                ghostHold -= GuiDt;
                if (ghostHold <= 0f) ghostHp = Mathf.MoveTowards(ghostHp, fill, GuiDt * 0.6f);
            }
            // Below 30% health the bar pulses between 0 and 1 on a sine wave at 8 radians per
            // second of unscaled time, so it keeps moving when the time scale is changed.
            bool low = fill < 0.3f;
            float pulse = low ? (Mathf.Sin(Time.unscaledTime * 8f) + 1f) * 0.5f : 0f;
            Rect bar = UxGhToCss(r);
            // Ratio of unit-space height to pixel height. It scales the shield stripe so the
            // stripe keeps its size in screen pixels.
            float scale = bar.height / Mathf.Max(1f, r.height);
            // Rounds values up, so 0.2 hp reads as 1. The shield suffix appears only above 1, for
            // example "57 / 120  (+15)".
            string label = Mathf.CeilToInt(p.hp) + " / " + Mathf.CeilToInt(p.maxHp) + (p.shield > 1f ? "  (+" + Mathf.CeilToInt(p.shield) + ")" : "");
            Matrix4x4 saved = GUI.matrix;
            GUI.matrix = UxGhCssMatrix;
            try
            {
                float hair = UxDraw.Hair;
                UxDraw.Chamfer(bar, UxTokens.Navy900, hair * 2f);
                // The inner area is inset by two hairlines on every side, inside the chamfered
                // backing.
                Rect inner = new Rect(bar.x + hair * 2f, bar.y + hair * 2f, bar.width - hair * 4f, bar.height - hair * 4f);
                UxDraw.Fill(inner, UxGhLegacy(Art.Hex("3a1418")));
                // The ghost is drawn before the current fill, so only the part beyond the fill
                // stays visible as the trailing band.
                UxDraw.Fill(new Rect(inner.x, inner.y, inner.width * ghostHp, inner.height), UxGhLegacy(Art.Hex("f0e0c0")));
                UxDraw.Fill(new Rect(inner.x, inner.y, inner.width * fill, inner.height), UxGhLegacy(Color.Lerp(Art.Hex("d23a3a"), Art.Hex("ff6a5a"), pulse)));
                UxDraw.Fill(new Rect(inner.x, inner.y, inner.width * fill, Mathf.Max(hair, inner.height * 0.3f)), UxGhAlpha(UxTokens.Ivory, 0.2f));
                // One tick per 100 hp, every fifth drawn full height.
                int ticks = Mathf.FloorToInt(p.maxHp / 100f);
                // With 750 max hp there are 7 ticks, at 100 through 700, and the fifth is full
                // height. Under 200 hp, or at 6000 and above, no ticks are drawn.
                if (ticks > 1 && ticks < 60)
                {
                    for (int t = 1; t <= ticks; t++)
                    {
                        float tickX = inner.x + inner.width * (t * 100f / p.maxHp);
                        // A tick that falls exactly on the right edge, such as the fifth tick at
                        // 500 max hp, is skipped.
                        if (tickX < inner.xMax)
                            UxDraw.Fill(new Rect(tickX, inner.y, hair, inner.height * (t % 5 == 0 ? 1f : 0.45f)), UxGhAlpha(UxTokens.Navy900, 0.45f));
                    }
                }
                // The shield stripe lies along the top. Its width is the shield as a share of max
                // hp, capped at full, and its height is 5 scaled pixels, never less than a
                // hairline.
                if (p.shield > 1f)
                    UxDraw.Fill(new Rect(inner.x, inner.y, inner.width * Mathf.Clamp01(p.shield / p.maxHp), Mathf.Max(hair, 5f * scale)), UxGhLegacy(Art.Hex("ffd34a")));
                UxDraw.ChamferOutline(bar, low ? UxTokens.Danger : UxTokens.Steel, hair);
                // A second frame two hairlines outside the bar shows only at low health. Its alpha
                // follows the pulse from 0.4 to 1.0.
                if (low)
                    UxDraw.Frame(new Rect(bar.x - hair * 2f, bar.y - hair * 2f, bar.width + hair * 4f, bar.height + hair * 4f), UxGhAlpha(UxTokens.Danger, 0.4f + pulse * 0.6f), hair);
                UxGameHudParts.OutlinedText(bar, label, UxGhBarText(bar.height), UxTokens.Ivory, TextAnchor.MiddleCenter, 13);
            }
            finally
            {
                GUI.matrix = saved;
            }
        }

        /// <summary>
        /// Shows energy as four chamfered segments that fill in order. It reads energy on a 0 to
        /// 100 scale.
        /// </summary>
        void UxGhEnergyBar(Player p, Rect r)
        {
            float fill = p.energy / 100f;
            // The bar is drawn 3 pixels higher and 8 taller than the rect it is given.
            Rect bar = UxGhToCss(new Rect(r.x, r.y - 3f, r.width, r.height + 8f));
            Matrix4x4 saved = GUI.matrix;
            GUI.matrix = UxGhCssMatrix;
            try
            {
                float hair = UxDraw.Hair;
                float gap = 2f * hair;
                // Four segments share the width with three gaps of two hairlines between them.
                float segW = (bar.width - gap * 3f) / 4f;
                for (int i = 0; i < 4; i++)
                {
                    Rect seg = UxDraw.Snap(new Rect(bar.x + i * (segW + gap), bar.y, segW, bar.height));
                    // Each segment takes its own share of fill × 4. At 60 energy that is 2.4, so
                    // segments 0 and 1 are full, segment 2 is 40% full and segment 3 is empty.
                    float part = Mathf.Clamp01(fill * 4f - i);
                    UxDraw.Chamfer(seg, UxTokens.Navy900, hair * 2f);
                    Rect inner = new Rect(seg.x + hair * 2f, seg.y + hair * 2f, (seg.width - hair * 4f) * part, seg.height - hair * 4f);
                    // Full segments get the bright colour and a highlight line. A partly filled
                    // segment uses the darker colour.
                    UxDraw.Fill(inner, UxGhLegacy(part >= 1f ? Art.Hex("ffd34a") : Art.Hex("a07a20")));
                    if (part >= 1f) UxDraw.Fill(new Rect(inner.x, inner.y, inner.width, hair), UxGhAlpha(UxTokens.Ivory, 0.35f));
                    UxDraw.ChamferOutline(seg, UxTokens.Steel, hair);
                }
                UxGameHudParts.OutlinedText(bar, "ENERGY " + Mathf.FloorToInt(p.energy), UxGhBarText(bar.height), UxTokens.Ivory, TextAnchor.MiddleCenter, 13);
            }
            finally
            {
                GUI.matrix = saved;
            }
        }

        /// <summary>
        /// Draws the hero's name above the portrait, the portrait art with a level tag on its lower
        /// edge, and a tooltip when the pointer is within the 50-pixel radius.
        /// </summary>
        void UxGhPortrait(Player p, Vector2 center)
        {
            Color trail = p.kit.TrailColor;
            float radius = 50f;
            // With touch controls the blocked area is the portrait's bounding square plus 3
            // pixels, and it reaches further down to cover the level tag.
            if (TouchControls.Active)
                Block(new Rect(center.x - radius - 3f, center.y - radius - 3f, radius * 2f + 6f, radius * 2f + 17f));
            float progress = Mathf.Clamp01((float)p.xp / p.XpToNext);
            Rect art = new Rect(center.x - 42f, center.y - 42f, UxCdFeatureTilesH, 78f);
            // The request rect is in screen pixels, which is why it is multiplied by ui. The
            // fallback order is the rendered portrait, then the class icon, then the first
            // ability's icon.
            Texture portrait = heroPortrait.Request(p, new Rect(art.x * ui, art.y * ui, art.width * ui, art.height * ui), null);
            Texture icon = portrait ? portrait : (Icons.Portrait(p.cls) ?? Icon(p.abilities[0]));
            string name = (p.displayName ?? p.kit.Title).ToUpperInvariant();
            // The name is drawn in screen space, before the matrix switch.
            PixelFont.Draw(center.x, center.y - radius - 20f, name, 1.8f, Color.Lerp(trail, Color.white, 0.4f), true, true, true);
            Rect artCss = UxGhToCss(art);
            float frameH = SafeFrame.Frame.height / UxGhUnit;
            float xpX = UxGhToCss(new Vector2(center.x + 74f, center.y)).x;
            // The level strings are rebuilt only when the level changes. Entry 0 is the long "LV
            // n" form and entry 1 the bare number, for TextFirstFit to pick from.
            if (uxGhLevelShown != p.level)
            {
                uxGhLevelShown = p.level;
                uxGhLevel[0] = "LV " + p.level;
                uxGhLevel[1] = Loc.Raw(p.level.ToString());
            }
            Matrix4x4 saved = GUI.matrix;
            GUI.matrix = UxGhCssMatrix;
            try
            {
                float hair = UxDraw.Hair;
                Rect box = UxDraw.Snap(new Rect(artCss.x - hair * 2f, artCss.y - hair * 2f, artCss.width + hair * 4f, artCss.height + hair * 4f));
                UxDraw.Fill(box, UxTokens.Navy900);
                // The texture is drawn only in Repaint events. Layout and input passes skip it.
                if (icon && Event.current.type == EventType.Repaint)
                    GUI.DrawTexture(artCss, icon, ScaleMode.ScaleAndCrop, true);
                UxDraw.Frame(box, UxTokens.Steel, hair);
                float wanted = Mathf.Round(UxFont.Width(Loc.T(uxGhLevel[0]), 13, true) + UxSdSep);
                float tagH = 16f;
                // The tag wants its text width plus UxSdSep. It is capped at twice the distance
                // from the portrait centre to 3 units short of the XP bar, so a centred tag cannot
                // reach the bar, and it is never narrower than 28.
                float tagW = Mathf.Min(wanted, Mathf.Max(28f, 2f * (xpX - 3f - box.center.x)));
                // The tag is centred on the portrait box's bottom edge and pushed up as needed to
                // stay 2 units above the frame bottom.
                float tagY = Mathf.Min(box.yMax - tagH / 2f, frameH - 2f - tagH);
                Rect tag = UxDraw.Snap(new Rect(box.center.x - tagW / 2f, tagY, tagW, tagH));
                UxDraw.Chamfer(tag, UxTokens.Navy900, hair * 2f);
                UxDraw.ChamferOutline(tag, UxTokens.Gold, hair);
                UxFont.TextFirstFit(new Rect(tag.x + 3f, tag.y, tag.width - 6f, tag.height), uxGhLevel, 13, UxTokens.Ivory, TextAnchor.MiddleCenter, true, 13);
            }
            finally
            {
                GUI.matrix = saved;
            }
            // The hover test runs after the matrix is restored, so it compares screen-space mouse
            // and circle bounds.
            if (new Rect(center.x - radius, center.y - radius, radius * 2f, radius * 2f).Contains(mouse))
            {
                Tooltip(new Vector2(center.x - radius, center.y - radius - 8f),
                    (p.displayName ?? p.kit.Title) + "  ·  " + p.kit.Title + "\nLevel " + p.level + "  ·  XP " + p.xp + " / " + p.XpToNext + " (" + Mathf.FloorToInt(progress * 100f) + "%)",
                    trail, true);
            }
        }

        /// <summary>
        /// Draws the XP bar with rested XP, tenth-marks and a shimmer on gain, plus a badge showing
        /// the next level.
        /// </summary>
        void UxGhXpLine(Player p, Rect xpR)
        {
            if (p.xp != xpBarSeen || p.level != xpBarLevel)
            {
                // xpBarSeen starts negative, so the first value seen is stored without a shimmer.
                // Later changes to xp or level restart the shimmer at 1.
                if (xpBarSeen >= 0L) xpShimmer = 1f;
                xpBarSeen = p.xp;
                xpBarLevel = p.level;
            }
            // The shimmer falls by 1.4 per second and fades out in about 0.71 s.
            xpShimmer = Mathf.Max(0f, xpShimmer - GuiDt * 1.4f);
            float fill = Mathf.Clamp01((float)p.xp / p.XpToNext);
            Rect bar = UxGhToCss(xpR);
            float scale = bar.width / Mathf.Max(1f, xpR.width);
            float frameH = SafeFrame.Frame.height / UxGhUnit;
            string nextLevel = Num(p.level + 1);
            Matrix4x4 saved = GUI.matrix;
            GUI.matrix = UxGhCssMatrix;
            try
            {
                float hair = UxDraw.Hair;
                UxDraw.Chamfer(bar, UxTokens.Navy900, hair);
                Rect inner = new Rect(bar.x + hair, bar.y + hair, bar.width - hair * 2f, bar.height - hair * 2f);
                UxDraw.Fill(new Rect(inner.x, inner.y, inner.width * fill, inner.height), UxGhLegacy(Art.Hex("9a6aff")));
                // Rested XP is a translucent band from the current fill to xp plus rested, clamped
                // at the bar end, with a marker line where it ends.
                if (p.restedXp > 0L)
                {
                    float from = Mathf.Clamp01((float)p.xp / p.XpToNext);
                    float to = Mathf.Clamp01((float)(p.xp + p.restedXp) / p.XpToNext);
                    UxDraw.Fill(new Rect(inner.x + inner.width * from, inner.y, inner.width * (to - from), inner.height), UxGhLegacy(new Color(0.42f, 0.72f, 1f, 0.55f)));
                    UxDraw.Fill(new Rect(inner.x + inner.width * to - hair, bar.y - hair, Mathf.Max(hair, 2f * scale), bar.height + hair * 2f), UxGhLegacy(Art.Hex("6ab8ff")));
                }
                // Nine dividers split the bar into tenths.
                for (int n = 1; n < 10; n++)
                    UxDraw.Fill(new Rect(inner.x + inner.width * n / 10f, inner.y, hair, inner.height), UxGhAlpha(UxTokens.Navy900, 0.5f));
                if (xpShimmer > 0f)
                {
                    // As the shimmer falls from 1 to 0, a 20-pixel glint travels from the bar
                    // start to the fill edge and fades. A glow on the fill edge fades with it.
                    UxDraw.Fill(new Rect(inner.x + inner.width * fill * (1f - xpShimmer) - 10f * scale, inner.y, 20f * scale, inner.height), UxGhAlpha(UxTokens.Ivory, 0.55f * xpShimmer));
                    UxDraw.Fill(new Rect(inner.x + inner.width * fill - hair, bar.y - hair, Mathf.Max(hair, 3f * scale), bar.height + hair * 2f), UxGhAlpha(UxTokens.Ivory, xpShimmer));
                }
                UxDraw.ChamferOutline(bar, UxTokens.Steel, hair);
                float badgeW = UxGhXpBadgeWidth(p);
                float badgeH = 13f;
                // The badge sits 4 units right of the bar, centred on it vertically, and is pushed
                // up to stay 1 unit above the frame bottom.
                Rect badge = UxDraw.Snap(new Rect(bar.xMax + 4f, Mathf.Min(bar.center.y - badgeH / 2f, frameH - 1f - badgeH), badgeW, badgeH));
                UxDraw.Chamfer(badge, UxTokens.Navy900, hair * 2f);
                UxDraw.ChamferOutline(badge, UxTokens.Steel, hair);
                UxFont.Text(badge, Loc.Raw(nextLevel), 13, UxTokens.Violet300, TextAnchor.MiddleCenter, true, 13);
            }
            finally
            {
                GUI.matrix = saved;
            }
        }

        static bool UxNoticeKit { get { return UxHudOn; } }

        static int UxNoticeTitleRows { get { return 12; } }

        /// <summary>
        /// Notice body size is the larger of 13 × unit and UxSdSep × d, each rounded.
        /// </summary>
        static int UxNoticeBodySize(float d)
        {
            return Mathf.Max(Mathf.RoundToInt(13f * UxGhUnit), Mathf.RoundToInt(UxSdSep * d));
        }

        static float UxNoticeBodyLine(int size)
        {
            // Line height is at least 1.25 times the font size, rounded up, so size 16 gives at
            // least 20.
            return Mathf.Ceil(Mathf.Max(UxFont.LineHeight(size, false), size * 1.25f));
        }

        static ChatText09.Layout UxNoticeWrap(string text, int size, float width)
        {
            // Width is kept at no less than 1 before wrapping. The wrapper measures each piece
            // with the same font size used for drawing.
            return ChatText09.Wrap(NoticeLiteral20(text), new Func<string, float>(s => UxFont.Width(s, size, false)), Mathf.Max(1f, width), 0);
        }

        static void UxNoticeBody(Rect r, string line, int size, Color c)
        {
            UxFont.Text(r, Loc.Raw(line), size, c, TextAnchor.MiddleLeft, false, size);
        }

        static void UxNoticeTitle(float x, float y, string text, int px, Color c)
        {
            // Title pixels start one pixel-size right and three down from the given point.
            UxFont.DrawPixels(x + px, y + 3 * px, text, px, c, true);
        }

        /// <summary>
        /// Draws a notice backing card that grows left to right with `reveal` and fades with
        /// `alpha`. An inner well is drawn once the card has grown past it.
        /// </summary>
        void UxGhNoticePlate(Rect r, Rect well, float alpha, float reveal)
        {
            // Only Repaint draws it, and it is skipped when nearly transparent or not yet
            // revealed.
            if (Event.current.type != EventType.Repaint || alpha <= 0.003f || reveal <= 0f) return;
            float unit = UxGhUnit;
            // The drawn width is the revealed share of the full width.
            float shown = r.width * Mathf.Clamp01(reveal);
            Matrix4x4 savedMatrix = GUI.matrix;
            Color savedColor = GUI.color;
            try
            {
                // A plain scale by unit is used here in place of UxGhCssMatrix.
                GUI.matrix = Matrix4x4.Scale(new Vector3(unit, unit, 1f));
                GUI.color = new Color(1f, 1f, 1f, alpha);
                // The card never draws narrower than four hairlines, so a short reveal still shows
                // a sliver.
                UxDraw.Card(new Rect(r.x / unit, r.y / unit, Mathf.Max(UxDraw.Hair * 4f, shown / unit), r.height / unit), false, 1f);
                // The well appears only once the reveal has passed it.
                if (well.width > 0f && well.xMax <= r.x + shown + 1f)
                {
                    Rect wellCss = new Rect(well.x / unit, well.y / unit, well.width / unit, well.height / unit);
                    UxDraw.Chamfer(wellCss, UxTokens.Navy900, UxDraw.Hair * 2f);
                    UxDraw.ChamferOutline(wellCss, UxTokens.Steel, UxDraw.Hair);
                }
            }
            finally
            {
                GUI.matrix = savedMatrix;
                GUI.color = savedColor;
            }
        }

        /// <summary>
        /// Draws a centred "NEW" tip card that slides and fades in with `slide` and has a countdown
        /// strip filled by `left`. It returns the card rect in frame pixels for the caller.
        /// </summary>
        Rect UxGhTip(string title, string body, Color accent, float slide, float left)
        {
            Rect frame = SafeFrame.Frame;
            float unit = UxGhUnit;
            float cssW = frame.width / unit;
            // Card width is the frame width times NpcPromptDotStep, kept between 220 and 320 units
            // and rounded.
            float width = Mathf.Round(Mathf.Clamp(cssW * NpcPromptDotStep, 220f, 320f));
            float pad = UxSdSep;
            float display = 1.5f;
            // At slide 0 the card top is UxHdAccount above its resting place, 128 pixels down, and
            // it reaches 128 at slide 1.
            float top = UxGhToCss(new Vector2(0f, 128f - UxHdAccount * (1f - slide))).y;
            Matrix4x4 savedMatrix = GUI.matrix;
            Color savedColor = GUI.color;
            Rect card;
            try
            {
                GUI.matrix = UxGhCssMatrix;
                UxSettingsParts.Wrapped wrapped = UxSettingsParts.Wrap(body ?? "", width - pad * 2f, 13, false, 6);
                float lineH = Mathf.Ceil(UxFont.LineHeight(13, false));
                float titleH = UxFont.DisplayHeight(display);
                float accentH = UxFont.DisplayAccent(display);
                // Height stacks padding, the title accent and title, a 6 gap, one line per wrapped
                // body line, and padding again.
                float height = pad + accentH + titleH + 6f + wrapped.Lines.Length * lineH + pad;
                card = UxDraw.Snap(new Rect(Mathf.Round(cssW / 2f - width / 2f), top, width, height));
                // Card opacity follows the slide, times any outer GUI alpha.
                GUI.color = new Color(1f, 1f, 1f, savedColor.a * Mathf.Clamp01(slide));
                UxDraw.Card(card, false, 1f);
                Color head = Color.Lerp(accent, UxTokens.Ivory, 0.45f);
                head.a = savedColor.a * Mathf.Clamp01(slide);
                UxFont.Display(new Rect(card.x + pad, card.y + pad + accentH, card.width - pad * 2f, titleH), "NEW  ·  " + (title ?? "").ToUpperInvariant(), display, head, TextAnchor.MiddleLeft, true, 1.25f);
                for (int i = 0; i < wrapped.Lines.Length; i++)
                    UxFont.Text(new Rect(card.x + pad, card.y + pad + accentH + titleH + 6f + i * lineH, card.width - pad * 2f, lineH), Loc.Raw(wrapped.Lines[i]), 13, UxTokens.Ivory, TextAnchor.MiddleLeft, false, 13);
                float hair = UxDraw.Hair;
                // The countdown strip runs along the bottom inside two hairlines and shrinks as
                // `left` falls from 1 to 0.
                UxDraw.Fill(new Rect(card.x + hair * 2f, card.yMax - hair * 3f, (card.width - hair * 4f) * Mathf.Clamp01(left), hair * 2f), accent);
            }
            finally
            {
                GUI.matrix = savedMatrix;
                GUI.color = savedColor;
            }
            // `card` is in unit space, so it is scaled back by unit before the frame-pixel
            // conversion.
            return UxGhFromFramePixels(new Rect(card.x * unit, card.y * unit, card.width * unit, card.height * unit));
        }

        /// <summary>
        /// Draws the collapsed onboarding row with the current chapter goal. A click on it unfolds
        /// onboarding and expands the journey view.
        /// </summary>
        void UxGhJourneyLine(Player p, Onboarding.Step step, int ch, bool chestMode, float x, float y, float w)
        {
            float css = UxGhCss;
            Rect frame = SafeFrame.Frame;
            // The region HUD's horizontal span is used when it has a width; otherwise the given x
            // and w are used.
            float left = regionHudRect.width > 0f ? regionHudRect.x : x;
            float width = regionHudRect.width > 0f ? regionHudRect.width : w;
            Rect safe = UxMetrics.SafePixels;
            // Only the safe area's left edge is needed, so a 1×1 rect at that x is converted.
            safe = UxGhFromFramePixels(new Rect(safe.xMin - frame.x, 0f, 1f, 1f));
            float minX = safe.x + 4f * css;
            // If the row starts left of the safe edge plus 4 units, it is moved right and
            // shortened by the same amount, so its right edge stays put.
            if (left < minX)
            {
                width -= minX - left;
                left = minX;
            }
            Rect row = new Rect(left, y, width, 40f * css);
            // On overlap with the notice context the stored rect is cleared and nothing is drawn
            // or clickable.
            if (NoticeContextOverlap10(row))
            {
                regionHudOnboardingRectPixels = default(Rect);
                return;
            }
            regionHudOnboardingRectPixels = RegionHudPixels(row);
            Rect hit = new Rect(row.x, row.y - 2f * css, row.width, row.height + 4f * css);
            Block(hit);
            bool over = hit.Contains(mouse);
            if (over) badgeHover = true;
            obAnchor = new Vector2(row.x + 60f, row.center.y);
            // Chapters below 3 ask for the chapter chest and later ones for the legendary chest.
            // Outside chest mode the step title is shown, or an empty goal when there is no step.
            string goal = chestMode ? (ch < 3 ? "Open your chapter chest" : "Open the legendary chest") : step != null ? step.title : "";
            // The key includes Loc.Version, so a language change rebuilds the cached lines even
            // when chapter and goal are unchanged.
            string key = ch + "|" + goal + "|" + Loc.Version;
            if (key != uxObLineKey)
            {
                uxObLineKey = key;
                string shown = Loc.T(goal);
                // The three cached forms go from longest to shortest: "CHAPTER n · goal", "n ·
                // goal", then the goal alone.
                uxObLine[0] = Loc.Raw(Loc.Upper(Loc.T("CHAPTER " + Onboarding.Numerals[ch]) + "  ·  " + shown));
                uxObLine[1] = Loc.Raw(Loc.Upper(Onboarding.Numerals[ch] + "  ·  " + shown));
                uxObLine[2] = Loc.Raw(Loc.Upper(shown));
            }
            Rect card = UxGhToCss(row);
            Matrix4x4 saved = GUI.matrix;
            GUI.matrix = UxGhCssMatrix;
            try
            {
                UxDraw.Card(card, over && GameInput.UiPointerHeld, 1f);
                Vector2 gem = UxDraw.PixelsSize("gem", 1f);
                Vector2 chevron = UxGameHudParts.PixelsSize("chevron", 1.25f);
                UxDraw.Pixels(card.x + 10f, card.center.y - gem.y / 2f, "gem", 1f);
                UxGameHudParts.Pixels(card.xMax - UxSdSep - chevron.x, card.center.y - chevron.y / 2f, "chevron", 1.25f);
                Rect textRect = UnityEngine.Rect.MinMaxRect(card.x + 10f + gem.x + 8f, card.y, card.xMax - UxSdSep - chevron.x - 8f, card.yMax);
                string full = Loc.T(uxObLine[2]) ?? "";
                // This measures only the shortest form at size 13. If it fits, TextFirstFit picks
                // the longest form that fits, starting at size 14 with 13 as the minimum.
                if (UxFont.Width(full, 13, true) <= textRect.width)
                {
                    UxFont.TextFirstFit(textRect, uxObLine, 14, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 13);
                }
                else
                {
                    // Too long for one line even in its shortest form: wrap to two.
                    UxSettingsParts.Wrapped wrapped = UxSettingsParts.Wrap(full, textRect.width, 13, true, 2);
                    float lineH = UxDeskReadPx;
                    // The wrapped block of up to two lines is centred vertically on the text rect.
                    float top = Mathf.Round(textRect.center.y - wrapped.Lines.Length * lineH / 2f);
                    UxSettingsParts.Lines(textRect, top, wrapped.Lines, 13, UxTokens.Ivory, TextAnchor.MiddleLeft, true, lineH);
                }
            }
            finally
            {
                GUI.matrix = saved;
            }
            if (over && clicked && clickButton == 0)
            {
                clicked = false;
                if (Onboarding.Folded) Onboarding.SetFolded(false);
                uxObExpanded = true;
                Sfx.Play("ui", 0.5f, 0.08f);
            }
        }

        /// <summary>
        /// Over the given card it sets badgeHover. A left click collapses the journey view and
        /// takes the click.
        /// </summary>
        void UxGhJourneyCollapse(Rect card)
        {
            if (!card.Contains(mouse)) return;
            badgeHover = true;
            if (clicked && clickButton == 0)
            {
                clicked = false;
                uxObExpanded = false;
                Sfx.Play("ui", 0.4f, 0.08f);
            }
        }

        /// <summary>
        /// The desk layout is used only off touch, outside validation and the two review modes,
        /// when the "ux.logindesk" flag is above 0.5, when Gate03Art is ready, and when the screen
        /// is at least 960×540 units.
        /// </summary>
        bool UxGateDeskRouted
        {
            get
            {
                if (TouchControls.Active || ArtAssets.ValidationMode || Gate03Review || AuthReview21) return false;
                if (LiveConfig.F("ux.logindesk", 0f, 0f, 1f) <= 0.5f || !Gate03Art.Ready) return false;
                float unit = UxMetrics.Unit;
                return Screen.width / unit >= 960f && Screen.height / unit >= 540f;
            }
        }

        /// <summary>
        /// Draws the full-screen login desk with fade-in, step transitions and exit fade. It always
        /// returns true.
        /// </summary>
        bool DrawGateDesk()
        {
            float now = Time.unscaledTime;
            // `&&` binds before `||`. State resets when the desk was never opened, or when Online
            // is not ready while an exit is running, which restarts the open animation.
            if (gate03OpenedAt < 0f || !Online.Ready && gate03ExitT >= 0f)
            {
                gate03OpenedAt = now;
                gate03ExitT = -1f;
                gate03Motion.Clear();
                gate03LastStep = -1;
            }
            gate03WasOpen = true;
            // The first step uses the open time, so it animates together with the opening. Later
            // step changes restart the step timer and reset scroll and field focus.
            if (gate03LastStep != gateStep)
            {
                bool first = gate03LastStep < 0;
                gate03LastStep = gateStep;
                gate03StepAt = first ? gate03OpenedAt : now;
                gate03Scroll = Vector2.zero;
                uxGateFocus = -1;
            }
            Matrix4x4 savedMatrix = GUI.matrix;
            float savedUi = ui, savedW = VW, savedH = VH;
            Vector2 savedMouse = mouse;
            Color savedColor = GUI.color;
            bool savedEnabled = GUI.enabled;
            try
            {
                // Lay the desk out in a space at least 720 units tall.
                float unit = UxMetrics.Unit;
                // Zoom is height in units over 720, never below 1. At 1440 units zoom is 2 and the
                // layout is 720 tall. At 600 units zoom stays 1 and the layout is 600 tall.
                float zoom = Mathf.Max(1f, Screen.height / unit / 720f);
                float scale = unit * zoom;
                float w = Screen.width / scale;
                float h = Screen.height / scale;
                // ui, VW, VH and the matrix are switched to the desk scale so shared helpers lay
                // out in this space. The finally block restores them.
                ui = scale;
                VW = w;
                VH = h;
                gateLayoutScale = scale;
                GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
                mouse = Event.current.mousePosition;
                bool google = Online.GoogleSignInSupported && Online.Config != null && Online.Config.google;
                MobileAuthLayout21.Form form = UxGateFormNow();
                bool submit = TakeMobileEnter() || Event.current.type == EventType.KeyDown
                    && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter);
                bool reduced = UxMotion.Reduced || PauseReducedMotion;
                float open = reduced ? 1f : UxMotion.Progress(gate03OpenedAt, NpcFadeInTime);
                float stepIn = reduced ? 1f : UxMotion.Progress(gate03StepAt, NpcPromptOutTime);
                // The exit runs over 0.58 s. Because leave is multiplied by 1.55, the panel's fade
                // completes in about the first 0.37 s.
                float leave = gate03ExitT < 0f ? 0f : Mathf.Clamp01((now - gate03ExitT) / 0.58f);
                float alpha = UxMotion.Decelerate(open) * UxMotion.Decelerate(stepIn) * (1f - Gate03Ease(leave * 1.55f));
                bool live = GUI.enabled && gate03ExitT < 0f;
                bool settled = open >= 1f && stepIn >= 1f && leave <= 0f;
                // Until the desk is enabled, not leaving, and has finished both animations, the
                // click is dropped and the mouse is moved far off-screen so nothing is hovered or
                // pressed.
                if (!live || !settled)
                {
                    clicked = false;
                    mouse = new Vector2(-10000f, -10000f);
                }
                submit &= live && settled;
                GUI.color = savedColor;
                // The scenery is drawn with the outer colour, before the panel alpha is applied,
                // so it does not take part in the panel's fade.
                UxGateScenery(w, h, leave);
                Block(new Rect(0f, 0f, VW, VH));
                GUI.color = new Color(savedColor.r, savedColor.g, savedColor.b, savedColor.a * alpha);
                UxLdPanel(UxMetrics.Content(scale, 16f), w, h, form, google, live && settled, live, submit);
                if (leave > 0f)
                {
                    clicked = false;
                    GUI.color = savedColor;
                    // A dark overlay over the whole view fades in once leave passes 0.48, across
                    // the remaining 0.52 of the exit.
                    Rect(new Rect(-8f, -8f, w + 16f, h + 16f), new Color(0.025f, 0.018f, 0.05f, Gate03Ease((leave - 0.48f) / 0.52f)));
                }
            }
            finally
            {
                GUI.matrix = savedMatrix;
                ui = savedUi;
                VW = savedW;
                VH = savedH;
                mouse = savedMouse;
                GUI.color = savedColor;
                GUI.enabled = savedEnabled;
            }
            return true;
        }
    }
}
