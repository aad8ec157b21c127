/*
 * Draws the mobile contracts drawer with its grip tab, and the column of side icons (VIP crown,
 * elementals and Discord), in Unity's immediate-mode GUI. DrawMobileContracts29 refreshes the
 * layout, reads how far the drawer is shown, switches the GUI scale for the drawer and restores it
 * in a finally block. It claims input areas on every event but paints only on Repaint. Its labels
 * shrink to fit and clear contractsTextFits29 when text still overflows at the minimum size.
 * DrawSideIcons places each icon through UxSidePlace or the UxDhudSidePlace fallback, handles
 * hovers and left clicks by consuming `clicked`, and returns whether the pointer is over any icon
 * or shortcut.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Jalsafen
{
    // Immediate-mode, pixel-styled UI.

    public partial class Hud : MonoBehaviour
    {
        // Mobile contracts: the collapsible drawer and its grip tab.

        // Shrinks the font until the text fits, down to a floor of 12.
        void ContractsLabel29(Rect r, string text, int size, Color color,
            TextAnchor align = TextAnchor.MiddleLeft, bool wrap = false)
        {
            // The style is built once from the skin's label and then reused by every later call.
            if (contractsText29 == null)
            {
                contractsText29 = new GUIStyle(GUI.skin.label)
                {
                    fontStyle = FontStyle.Bold, padding = new RectOffset(),
                    margin = new RectOffset(), wordWrap = false,
                    richText = false, clipping = TextClipping.Clip
                };
            }
            // Size, alignment, colour and wrapping are shared style state, so every call must set
            // all four before measuring.
            contractsText29.fontSize = size;
            contractsText29.alignment = align;
            contractsText29.normal.textColor = color;
            contractsText29.wordWrap = wrap;
            var content = new GUIContent(SafeText(text));
            // Steps the size down one point at a time until the text fits. For example, size 15
            // text measuring 140 wide in a 120-wide rect shrinks until it fits or reaches 12.
            while (contractsText29.fontSize > 12 && (wrap
                ? contractsText29.CalcHeight(content, r.width) > r.height
                : contractsText29.CalcSize(content).x > r.width))
                contractsText29.fontSize--;
            // The flag is ANDed across every label in a repaint. It turns false if any text still
            // overflows at size 12, and the 0.5 margin absorbs measurement rounding.
            contractsTextFits29 &= wrap ? contractsText29.CalcHeight(content, r.width) <= r.height + 0.5f
                                        : contractsText29.CalcSize(content).x <= r.width + 0.5f;
            GUI.Label(r, content, contractsText29);
        }

        string ContractCaption29(Game.Quest q)
        {
            switch (q.kind)
            {
                case Game.QuestKind.Boss: return Loc.T("Defeat a Colossus");
                case Game.QuestKind.Elite: return Loc.T("Defeat elites");
                case Game.QuestKind.KillAny: return Loc.T("Defeat monsters");
                case Game.QuestKind.Rift: return Loc.T("Seal a Shadow Rift");
                case Game.QuestKind.Rare: return Loc.T("Defeat a rare");
                // Any other kind names a specific enemy: the localized "Defeat" and the localized
                // enemy name, joined by a space.
                default: return Loc.T("Defeat") + " " + Loc.T(Enemy.Def(q.enemy).name);
            }
        }

        static Color ContractsFade29(Color color, float opacity)
        {
            // Multiplies alpha rather than replacing it. For example, .94 at presence .5 becomes
            // .47.
            color.a *= opacity;
            return color;
        }

        void DrawMobileContracts29()
        {
            RefreshMobileContracts29();
            // With no valid layout, nothing is blocked or drawn.
            if (!contractsLayout29.Valid) return;

            // The current scale is kept so the finally block can restore it even if drawing
            // throws.
            float retainedScale = VH;
            float drawerPresence = ContractsMotion29();
            SetScale(FrameH / contractsLayout29.Density);
            try
            {
                var tab = ContractsDp29(contractsLayout29.Tab);
                // Blocking happens before the Repaint check so the tab and a visible drawer claim
                // input on every event type. The drawer is blocked only while its presence is
                // above zero.
                Block(tab);
                if (drawerPresence > 0f) Block(ContractsDp29(contractsLayout29.Drawer));
                // Everything after this point is painting, which only the Repaint event needs.
                if (Event.current.type != EventType.Repaint) return;

                // Reset before any label runs so the flag reflects only this frame's text.
                contractsTextFits29 = true;
                Color feather = Art.Hex("e9e1d1"), crest = Art.Hex("9c7ed4");
                Color navy = ContractsNavy29;
                if (drawerPresence > 0f)
                {
                    var drawer = ContractsDp29(contractsLayout29.Drawer);
                    GUI.BeginGroup(drawer);
                    Color priorColor = GUI.color;
                    GUI.color = new Color(1f, 1f, 1f, drawerPresence);
                    try
                    {
                        // The drawer slides in from the right as it appears: presence 1 gives
                        // offset 0, presence .5 gives 7 px, presence 0 gives 14 px.
                        float outsetGeometry = (1f - drawerPresence) * 14f;
                        // Inside the group the coordinates are local, so the panel starts at the
                        // group's origin.
                        var local = new Rect(outsetGeometry, 0f, drawer.width, drawer.height);
                        Rect(local, ContractsFade29(new Color(navy.r, navy.g, navy.b, .94f), drawerPresence));
                        Frame(local, ContractsFade29(ContractsRim29, drawerPresence), 1f);
                        // A 2 px crest stripe runs down the right edge, inset 12 px at the top and
                        // bottom.
                        Rect(new Rect(outsetGeometry + drawer.width - 2f, 12f, 2f, drawer.height - 24f),
                            ContractsFade29(crest, drawerPresence));
                        ContractsLabel29(new Rect(12f + outsetGeometry, 7f, drawer.width - 65f, MobileTrackDivider),
                            Loc.T("Contracts"), 15, feather);
                        ContractsLabel29(new Rect(drawer.width - 46f + outsetGeometry, 7f, 30f, MobileTrackDivider),
                            Game.Quests.Count.ToString(), 12, Art.Hex("aaa4b8"), TextAnchor.MiddleRight);
                        // At most three rows are drawn, while the header count shows every quest.
                        int displayed = Mathf.Min(3, Game.Quests.Count);
                        for (int row = 0; row < displayed; row++)
                        {
                            Game.Quest quest = Game.Quests[row];
                            var r = ContractsDp29(contractsLayout29.Row(row));
                            // Row rects come from the layout in screen space, so they are shifted
                            // into the group's local space and then slid with the panel.
                            r.position -= drawer.position;
                            r.x += outsetGeometry;
                            Color color = quest.done ? Art.Hex("9bc6a4") : feather;
                            Rect(new Rect(r.x + 2f, r.y + 9f, 4f, 4f), ContractsFade29(quest.done ? color : crest, drawerPresence));
                            // The caption's width leaves 70 px for the progress count, or 110 px
                            // when the "Confirming..." label also needs room.
                            ContractsLabel29(new Rect(r.x + 14f, r.y, r.width - (quest.rewardPending ? 110f : 70f), 30f),
                                ContractCaption29(quest), 13, color, TextAnchor.UpperLeft, true);
                            // Progress is clamped to 0..max(0, goal), but the goal is printed raw.
                            // For example, progress 7 of goal 5 reads "5/5".
                            ContractsLabel29(new Rect(r.xMax - 53f, r.y, 53f, 23f),
                                Mathf.Clamp(quest.progress, 0, Mathf.Max(0, quest.goal)) + "/" + quest.goal, 12, color, TextAnchor.MiddleRight);
                            var track = new Rect(r.x + 14f, r.y + 35f, r.width - 14f, 3f);
                            Rect(track, ContractsFade29(ContractsTrack29, drawerPresence));
                            // The fill fraction is progress over goal, clamped to 0..1. For
                            // example, 3 of 4 fills 75% of the track, and a goal of zero or less
                            // leaves the bar empty.
                            Rect(new Rect(track.x, track.y, track.width * (quest.goal > 0 ? Mathf.Clamp01((float)quest.progress / quest.goal) : 0f),
                                track.height), ContractsFade29(quest.done ? color : crest, drawerPresence));
                            if (quest.rewardPending)
                                ContractsLabel29(new Rect(r.xMax - 86f, r.y + 20f, 86f, 15f),
                                    Loc.T("Confirming..."), 12, Art.Hex("c9bc9d"), TextAnchor.MiddleRight);
                        }
                    }
                    finally { GUI.color = priorColor; GUI.EndGroup(); }
                }
                // The grip is a 22x34 plate centred on the tab.
                var grip = new Rect(tab.center.x - 11f, tab.center.y - 17f, 22f, 34f);
                Rect(grip, new Color(navy.r, navy.g, navy.b, .8f));
                Frame(grip, ContractsGripRim29, 1f);
                Rect(new Rect(grip.x, grip.y + 7f, 1f, 20f), crest);
                // The grip's chevron flips direction with the drawer's open state.
                for (int dot = 0; dot < 7; dot++)
                {
                    // Two mirrored diagonals meet at dot 6 on the tab's centre line. When open,
                    // their meeting point sits at +3, so the chevron points right; when closed, it
                    // sits at -3 and points left.
                    float dotOffset = contractsOpen29 ? dot - 3 : 3 - dot;
                    Rect(new Rect(tab.center.x + dotOffset, tab.center.y - 6f + dot, 2f, 2f), feather);
                    Rect(new Rect(tab.center.x + dotOffset, tab.center.y + 6f - dot, 2f, 2f), feather);
                }
                Rect(new Rect(tab.center.x - 1f, grip.y + 3f, 2f, 2f), crest);
            }
            finally { SetScale(retainedScale); }
        }

        void DrawDiscordGlyph(Rect b, float alpha, bool tile = true)
        {
            if (tile)
            {
                // tile with a light top edge and a dark bottom edge
                Rect(b, new Color(Blurple.r, Blurple.g, Blurple.b, alpha));
                Rect(new Rect(b.x, b.y, b.width, 2), new Color(1, 1, 1, .18f * alpha));
                Rect(new Rect(b.x, b.yMax - 2, b.width, 2), new Color(0, 0, 0, .25f * alpha));
            }
            // 14x9 pixel mark, point-filtered
            if (!discordTex)
            {
                // The mark texture is built once and cached in discordTex.
                discordTex = new Texture2D(14, 9, TextureFormat.RGBA32, false);
                discordTex.filterMode = FilterMode.Point;
                discordTex.wrapMode = TextureWrapMode.Clamp;
                // Rows are written bottom-up because Texture2D's y axis starts at the bottom. '#'
                // cells become opaque white and every other cell becomes transparent.
                for (int r = 0; r < 9; r++)
                    for (int c = 0; c < 14; c++)
                        discordTex.SetPixel(c, 8 - r, DiscordMark[r][c] == '#'
                            ? Color.white : new Color(1, 1, 1, 0));
                discordTex.Apply();
            }
            // The mark is scaled uniformly to fit within 72% of the width and 62% of the height.
            // For a 50x50 tile, s = min(2.57, 3.44) = 2.57, giving about 36x23 after rounding.
            float s = Mathf.Min(b.width * .72f / 14f, b.height * .62f / 9f);
            float w = 14 * s, h = 9 * s;
            Color prev = GUI.color;
            GUI.color = new Color(1, 1, 1, alpha);
            // Position and size are rounded to whole pixels so the point-filtered mark keeps even
            // pixel edges.
            GUI.DrawTexture(new Rect(Mathf.Round(b.center.x - w / 2f), Mathf.Round(b.center.y - h / 2f),
                Mathf.Round(w), Mathf.Round(h)), discordTex);
            GUI.color = prev;
        }

        // Side icons: VIP crown, elementals and the Discord mark.
        bool DrawSideIcons(Player p)
        {
            // Clearing `clicked` here stops the icons below from handling this tap.
            if (TouchControls.Active && streamTotemDetails &&
                clicked && streamTotemDetailsRectPixels.Contains(mouse * ui))
            {
                // taps on the open totem details never reach the icons below
                clicked = false;
            }
            bool turf = false;
            float s = 50;
            // The icon column's x position is derived from the view width minus fixed insets and
            // the icon size.
            float sx = VW - 230f - UxPauseSessionTitle - 8f - s - UxSdSep;
            float sy = UxPauseSessionTitle + RegionHudMinimapOffset;
            if (TouchControls.Active) sx -= TouchControls.StreamHudSideInset;
            // The crown sits one icon width plus 10 px to the left of the elementals icon.
            var vipRect = new Rect(sx - s - 10f, sy, s, s);
            var vipSlot = vipRect;
            // The drawn rect and the hit slot start equal. When the first placer returns false,
            // the fallback placer may move them.
            if (!UxSidePlace(p, 0, ref vipRect, ref vipSlot)) UxDhudSidePlace(p, 0, ref vipRect, ref vipSlot);
            // Hover is tested on the slot, which can differ from the drawn rect.
            bool vipHover = vipSlot.Contains(mouse);
            turf |= vipHover;
            // eased toward 1 over 0.14s while hovered or open
            if (Event.current.type == EventType.Repaint)
                vipCrownHover = Mathf.MoveTowards(vipCrownHover, vipHover || vipOpen ? 1f : 0f,
                    Mathf.Min(Time.unscaledDeltaTime, .05f) / .14f);
            VipCrownArt.Draw(vipRect, Entitlements.Vip, vipCrownHover, Time.unscaledTime);
            if (vipHover) Tooltip(new Vector2(vipRect.x - 250f, vipRect.y + 10f),
                Entitlements.Vip ? "VIP  ·  active" : "VIP  ·  store and perks", Art.Hex("f2c96b"), false);
            // The click is consumed. An open VIP panel closes; otherwise the panel opens with
            // argument 2 when VIP is active and 0 when it is not.
            if (vipHover && clicked && clickButton == 0) { clicked = false; if (vipOpen) vipOpen = false; else OpenVip(Entitlements.Vip ? 2 : 0); }
            Block(vipSlot);

            var petRect = new Rect(sx, sy, s, s);
            var petSlot = petRect;
            if (!UxSidePlace(p, 2, ref petRect, ref petSlot)) UxDhudSidePlace(p, 2, ref petRect, ref petSlot);
            bool petHover = petSlot.Contains(mouse);
            turf |= petHover;
            // A null result means no active pet, so a placeholder is drawn instead.
            PetDef dexPick = Pets.Active(p);
            Rect(new Rect(petRect.x + 3, petRect.y + 4, petRect.width, petRect.height), new Color(0, 0, 0, .45f));
            Rect(petRect, new Color(.035f, .03f, .06f, .95f));
            if (dexPick != null)
                DrawPetIcon(new Rect(petRect.x + 5, petRect.y + 5, petRect.width - 10, petRect.height - 10), dexPick, true, Pets.Shiny(p, p.activePet));
            else
            {
                // The placeholder uses the first pet's model with a "?" over it, which requires
                // Pets.All to be non-empty.
                CubeeModel.DrawIcon(Pets.All[0].model, new Rect(petRect.x + 8, petRect.y + 8, petRect.width - 16, petRect.height - 14),
                    new Color(.12f, .11f, .18f));
                PixelFont.Draw(petRect.center.x, petRect.center.y - 6, "?", 2.4f, Art.Hex("b8b0d0"), true);
            }
            Frame(petRect, petHover || elementalsOpen ? Art.Hex("ffe08a") : new Color(.62f, .5f, .32f, .9f), petHover ? 2 : 1);
            if (petHover) Tooltip(new Vector2(petRect.x - 250f, petRect.y + 10f),
                $"Elementals  ·  {Pets.OwnedCount(p)} / {Pets.Count}", Art.Hex("8ff3ff"), false);
            // Toggling elementals also closes the Discord and feats panels.
            if (petHover && clicked && clickButton == 0) { clicked = false; Sfx.Play("ui", .5f); elementalsOpen = !elementalsOpen; discordOpen = false; featsOpen = false; }
            Block(petSlot);

            float dgy = sy + s + 10f;
            var dc = new Rect(sx, dgy, s, s);
            var dck = dc;
            // True when either placer positioned the icon. In that case the hit slot is blocked
            // instead of the drawn rect.
            bool random = UxSidePlace(p, 3, ref dc, ref dck) || UxDhudSidePlace(p, 3, ref dc, ref dck);
            bool dh = dck.Contains(mouse);
            turf |= dh;
            bool nudge = !DiscordLink.Linked;
            if (nudge)
            {
                float t = Time.unscaledTime;
                // two sonar pulses sweep out past the icon, fading as they go
                float cyc = Mathf.Repeat(t / 1.6f, 1f);
                // The live check is part of the loop condition, so no pulses are drawn while
                // TwitchLink.MeLive is true.
                for (int i = 0; !TwitchLink.MeLive && i < 2; i++)
                {
                    float c = Mathf.Repeat(cyc + i * .5f, 1f);
                    float grow = 4f + c * MobileTrackDivider;
                    Frame(new Rect(dc.x - grow, dc.y - grow, dc.width + grow * 2, dc.height + grow * 2),
                        new Color(Blurple.r, Blurple.g, Blurple.b, .7f * (1f - c)), 2f);
                }
                // Breath oscillates between 0 and 1.
                float breath = (Mathf.Sin(t * 4.2f) + 1f) * .5f;
                for (int i = 0; i < 3; i++)
                {
                    float grow = 2 + i * 3;
                    Rect(new Rect(dc.x - grow, dc.y - grow, dc.width + grow * 2, dc.height + grow * 2),
                        new Color(Blurple.r, Blurple.g, Blurple.b, (.08f + .1f * breath) / (i + 1)));
                }
                float bob = Mathf.Round(breath * 3f);
                // The icon grows by up to 3 px on each side, but hover was already tested against
                // the unchanged slot.
                dc = new Rect(dc.x - bob, dc.y - bob, dc.width + bob * 2, dc.height + bob * 2);
            }
            Rect(new Rect(dc.x + 3, dc.y + 4, dc.width, dc.height), new Color(0, 0, 0, .45f));
            DrawDiscordGlyph(dc, dh || nudge ? 1f : .92f);
            Frame(dc, dh || discordOpen ? Color.white : new Color(.62f, .5f, .32f, .9f), dh ? 2 : 1);
            // The red badge shows while the account is unlinked and the player is either signed
            // out or the link check has finished.
            if (!DiscordLink.Linked && (!Online.SignedIn || DiscordLink.Checked))
            {
                float a = (Mathf.Sin(Time.unscaledTime * 3f) + 1f) * .5f;
                var nub = new Rect(dc.xMax - 9, dc.y - 5, 14, 14);
                Rect(nub, Color.black);
                Rect(new Rect(nub.x + 2, nub.y + 2, 10, 10), Color.Lerp(Art.Hex("ff4a5a"), Art.Hex("ff9aa6"), a));
            }
            if (dh) Tooltip(new Vector2(dc.x - 380f, dc.y + 10f),
                DiscordLink.Linked ? "Discord  ·  linked" : "Discord  ·  link your account, get Echo", Art.Hex("aab2ff"), false);
            // we want this current the instant the tooltip shows, not a click later
            if (Online.SignedIn && !DiscordLink.Linked) DiscordLink.PrepareStart();
            if (dh && clicked && clickButton == 0)
            {
                // Opening or toggling Discord also closes elementals.
                clicked = false; Sfx.Play("ui", .5f); elementalsOpen = false;
                // start already prepared: open straight to the login
                if (Online.SignedIn && !DiscordLink.Linked && DiscordLink.StartReady)
                { DiscordLink.Connect(); discordOpen = true; }
                else { discordOpen = !discordOpen; if (discordOpen) DiscordLink.Refresh(); }
            }
            // Hit areas are claimed before the stream and battle-pass shortcuts draw, and both
            // shortcuts add to the returned hover flag.
            Block(random ? dck : dc);
            turf |= DrawStreamEntryShortcut(p);
            turf |= DrawBattlePassShortcut(p);
            return turf;
        }
    }
}
