/*
 * Draws several HUD pieces with Unity's immediate-mode GUI: Enter and Escape handling for the chat
 * box, a strip showing how many players are online with a roster card on hover, and the hero
 * selection screen with its slot list, profile panel, enter button and manage and sign-out
 * buttons. DrawCharSelect first hands off to other screens (hero creation, unified touch view,
 * desk route), then builds the whole layout again on every call. It records each named area in
 * scaled pixels into selectionLayout, which SelectionLayout exposes. It reads and writes shared
 * fields such as csSel, csHeroPage, csBusy, clicked and clickButton, and clears clicked whenever a
 * control acts on a click. The helpers at the end draw the pixel-font labels, layered panels,
 * dashed frames and the fallback class mark that the slot list uses.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Jalsafen {
    public partial class Hud : MonoBehaviour {
        void DrawChat() {
            var e = Event.current;
            // Both the main Return key and keypad Enter count as submit, and the flag is computed
            // whether or not chat is open.
            bool submit = e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter);
            if (chatOpen) {
                // The frame gap ignores an Enter that arrives in the frame chat opened or the next
                // one, so the key press that opened chat does not send at once. After that, Enter
                // is consumed, SendChat runs, and the chat is not drawn for this event.
                if (submit && Time.frameCount - chatOpenedFrame > 1) { e.Use(); SendChat(); return; }
                // An Enter that comes too early, and Escape, are marked as used so other GUI code
                // does not react to them while chat is open. Drawing still goes on below.
                if (submit || (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)) e.Use();
            }
            DrawChat09Runtime(false, chatOpen);
        }

        /// <summary>
        /// Returns true only when the hover roster card is drawn; on touch devices it returns
        /// whatever TapOnlineStrip decides. The two alternative layouts at the top take over
        /// completely and skip everything below.
        /// </summary>
        bool DrawOnline(Player p) {
            if (UxDhudOn) return UxDhudOnline(p);
            if (UxOvOn && TouchControls.Active && !RegionHudPortrait) return UxOvOnlinePhone(p);
            // VH is saved before the portrait path calls SetScale, and the finally block restores
            // it on every exit from the try, including the early returns.
            var prevVH = VH;
            bool portrait = RegionHudPortrait;
            if (portrait) SetScale(2160f);
            // These output fields are reset before any early return, so code that reads them
            // afterwards sees empty values when nothing was drawn, for example during
            // LocalArtReview.
            regionHudOnlineRectPixels = new Rect();
            regionHudOnlineTextRectPixels = new Rect();
            regionHudOnlineText = "";
            regionHudOnlineFontSizePixels = 0f;
            try {
            if (Online.LocalArtReview) return false;
            var box = new Rect(VW - 248f, 296f + RegionHudMinimapOffset, 230f, 26f);
            bool ok = Net.Connected;
            // The local player is counted only while connected. For example, 3 remotes plus a
            // connection gives "4 ONLINE HERE".
            int total = Net.Remotes.Count + (ok ? 1 : 0);
            string line = ok ? total + " ONLINE HERE" : "CONNECTING...";
            var lineRect = new Rect(box.x + 26f, box.y + 5f, box.width - 32f, 20f);
            if (portrait) {
                // The style is built once and then reused; its font size and text colour are set
                // again on every call.
                if (regionHudOnlineLabel == null)
                    regionHudOnlineLabel = new GUIStyle(GUI.skin.label) {
                        richText = false,
                        wordWrap = true,
                        clipping = TextClipping.Clip,
                        padding = new RectOffset(0, 0, 0, 0),
                        alignment = TextAnchor.MiddleLeft
                    };
                // The font size is divided by ui here and multiplied back below to report pixels.
                // For example, with ui = 2 the size is ceil(5.01) = 6, reported as 12 pixels.
                regionHudOnlineLabel.fontSize = Mathf.CeilToInt(10.02f / ui);
                regionHudOnlineText = Loc.T(line);
                // In portrait the text wraps, so its height is measured at the line width and the
                // box grows to fit, never below its base height of 26.
                lineRect.height = Mathf.Ceil(regionHudOnlineLabel.CalcHeight(
                    new GUIContent(regionHudOnlineText), lineRect.width));
                box.height = Mathf.Max(26f, lineRect.height + 10f);
                regionHudOnlineTextRectPixels = RegionHudPixels(lineRect);
                regionHudOnlineFontSizePixels = regionHudOnlineLabel.fontSize * ui;
                // Block gets the box only after its height is final, so the whole grown strip is
                // covered.
                Block(box);
            }
            regionHudOnlineRectPixels = RegionHudPixels(box);
            Rect(box, new Color(0.04f, 0.04f, 0.08f, 0.8f));
            Frame(box, ok ? new Color(0.3f, 0.8f, 0.5f, 0.6f) : new Color(0.8f, 0.3f, 0.3f, 0.6f), 1f);
            // dim flips every 0.7 s of unscaled time, so the connected dot pulses on a 1.4 s cycle
            // even while game time is paused.
            var dim = Mathf.Repeat(Time.unscaledTime, 1.4f) < 0.7f;
            Rect(new Rect(box.x + 10f, box.y + 9f, 8f, 8f), ok ? new Color(0.5f, 1f, 0.7f, dim ? 1f : 0.5f) : Art.Hex("ff6a5a"));
            if (portrait) {
                regionHudOnlineLabel.normal.textColor = ok ? Art.Hex("c8ffd8") : Art.Hex("ffb0a0");
                GUI.Label(lineRect, regionHudOnlineText, regionHudOnlineLabel);
            } else {
                PixelFont.Draw(box.x + 26f, box.y + 7f, line, 2f, ok ? Art.Hex("c8ffd8") : Art.Hex("ffb0a0"), false, true, true);
            }
            // Touch input has no hover, so the tap handling decides what happens and what the
            // method returns.
            if (TouchControls.Active) {
                return TapOnlineStrip(box, ok);
            }
            // The roster card appears only while the mouse is over the strip and the client is
            // connected.
            if (!box.Contains(mouse) || !ok) return false;
            var lines = new List<string>();
            lines.Add(Loc.Raw(Loc.T("LV ") + p.level + "  " + (p.displayName ?? Loc.T("You")) + Loc.T("  (you)")));
            // Unity's object truth test skips remote entries that are null or destroyed. Fallen
            // players get a suffix.
            foreach (var q in Net.Remotes.Values) if (q) lines.Add(Loc.Raw(Loc.T("LV ") + q.level + "  " + q.heroName + (q.dead ? Loc.T("  - fallen") : "")));
            // The card is 12 units of padding plus 22 per line. The local player plus two remotes
            // gives 12 + 3 × 22 = 78.
            var card = new Rect(box.x, box.yMax + 4f, box.width, 12 + lines.Count * 22);
            Rect(card, new Color(0.04f, 0.035f, 0.07f, 0.96f));
            Frame(card, Art.Hex("2c2740"), 1f);
            for (int i = 0; i < lines.Count; i++)
                Text(new Rect(card.x + 10f, card.y + 6f + i * 22, card.width - 20f, 20f), lines[i], 14,
                    i == 0 ? Art.Hex("ffd34a") : Art.Hex("e0d8c8"), TextAnchor.UpperLeft, true);
            return true;
            } finally {
                // Restores the earlier scale only if the portrait path changed it.
                if (VH != prevVH) SetScale(prevVH);
            }
        }

        /// <summary>
        /// Builds the six kits once and calls Init on each, then reuses them. The index is clamped,
        /// so -1 returns the first kit and 9 returns the last.
        /// </summary>
        ClassKit Kit(int i) {
            if (previewKits == null) {
                previewKits = new ClassKit[] { new RangerKit(), new WarriorKit(), new DuelistKit(), new TaoistKit(), new SoulreaperKit(), new AwakenedKit() };
                foreach (var k in previewKits) k.Init();
            }
            return previewKits[Mathf.Clamp(i, 0, previewKits.Length - 1)];
        }

        static int ClassIndex(string cls) {
            PlayerClass c;
            // Parses the class name ignoring case. It returns 0 when parsing fails or the enum
            // value falls outside classAccent, so classAccent[ClassIndex(...)] always stays within
            // the array.
            return Enum.TryParse(cls, true, out c) && (int)c >= 0 && (int)c < classAccent.Length ? (int)c : 0;
        }
        static string MapTitle(string map) {
            MapId m;
            // The parse is case-sensitive. Any map string that does not parse falls back to the
            // "Lumen Vale" title.
            return Enum.TryParse(map, out m) ? Regions.Meta(m).title : "Lumen Vale";
        }
        /// <summary>
        /// ms is a Unix time in milliseconds. For example, 150 s ago gives "2 min ago" and 7200 s
        /// gives "2 h ago". Anything under 90 s, including a future time, gives "just now".
        /// </summary>
        static string Ago(long ms) {
            double s = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - ms) / 1000.0;
            if (s < 90) return "just now";
            if (s < 3600) return ((int)(s / 60)) + " min ago";
            if (s < 86400) return ((int)(s / 3600)) + " h ago";
            return ((int)(s / 86400)) + " days ago";
        }

        void DrawCharSelect() {
            // The identity joins the mode and the user name, so switching account or switching
            // between review and live mode clears the selection state before anything is drawn.
            string accountIdentity = (HeroSelectionReview.Active ? "local:" : "account:") + Online.UserName;
            if (csAccountIdentity != null && csAccountIdentity != accountIdentity) SelectionClearState();
            csAccountIdentity = accountIdentity;
            // The layout is cleared on every call, so it only holds areas recorded during this
            // pass.
            selectionLayout.Clear();
            // An open hero-creation slot takes over the whole screen before any other route.
            if (csCreateSlot >= 0) { DrawCreateHero(); return; }
            // Landscape touch screens use the unified view when the ux.hero value read through
            // LiveConfig is above 0.5.
            if (TouchControls.Active && Screen.width > Screen.height
                && LiveConfig.F("ux.hero", 0f, 0f, 1f) > 0.5f) {
                DrawHeroSelectUnified();
                return;
            }
            if (UxHeroDeskRoute) { DrawHeroDesk(); return; }
            // The stage component is added to this GameObject once and reused; it supplies the
            // large preview, the thumbnails and the pet details.
            if (!csStage) csStage = gameObject.AddComponent<HeroSelectionStage>();
            // The background loads once. If it is missing, two flat fills take its place.
            if (!csCampBackground) csCampBackground = Resources.Load<Texture2D>("Art/UI/hero_selection_campfire");
            if (csCampBackground)
                GUI.DrawTexture(Bleed(new Rect(0f, 0f, VW, VH)),
                    csCampBackground, ScaleMode.ScaleAndCrop, false);
            else {
                Rect(new Rect(0f, 0f, VW, VH), Art.Hex("101c2e"));
                Rect(new Rect(0f, VH * 0.68f, VW, VH * 0.32f), Art.Hex("171b20"));
            }
            // Eight bands start 96 units above the bottom, each darker by 0.045 alpha, so the
            // bottom band reaches 0.315 and the bottom edge fades darker.
            for (int i = 0; i < 8; i++)
                Rect(new Rect(0f, VH - 96f + i * UxSdSep, VW, UxSdSep),
                    new Color(0.01f, 0.02f, 0.035f, i * 0.045f));

            var header = new Rect(VW * 0.23f, 26f, VW * 0.54f, UxSdBar);
            SelectionRecord("header", header);
            SelectionPixel(header, "CHOOSE YOUR HERO",
                6.7f,
                Art.Hex("f2dca9"), centered: true);
            var account = new Rect(VW * 0.25f, 94f, VW * 0.5f, UxHdAccount);
            SelectionRecord("account", account);
            Text(account, Online.UserName != null
                ? Loc.Raw(Loc.T("Account: ") + SafeText(Online.UserName)) : "Account: Guest",
                19, Art.Hex("c8c4d1"), TextAnchor.MiddleCenter, true);

            // Unscaled time is used for the double-click window and the retry timer, so both keep
            // working while the game is paused.
            var now = Time.unscaledTime;
            // While any overlay is open, hover and clicks on the screen underneath are disabled.
            var creating = csManageOpen || csCreateSlot >= 0 || protOpen;

            // Until the hero list arrives, a refresh is requested at most every 3 s and only when
            // none is running. The error text is shown if there is one, otherwise a loading
            // message, and the only button offered is sign out.
            if (Online.Chars == null) {
                if (!Online.CharsLoading && now > csRetry) { csRetry = now + 3f; Online.RefreshChars(); }
                string msg = string.IsNullOrEmpty(Online.CharsError) ? "Loading your heroes..." : Online.CharsError;
                Text(new Rect(VW * 0.25f, VH * 0.48f, VW * 0.5f, 40f), msg, 22, Art.Hex("e7dfcd"), TextAnchor.MiddleCenter, true);
                var signout0 = new Rect(VW - 188f, VH - 62f, 158f, UxPauseSessionTile);
                SelectionRecord("signout", signout0);
                if (SelectionQuietButton(signout0, "Sign out", 17, true, false))
                    SelectionSignOut();
                return;
            }

            // Keeps the current selection if a valid row (slot 0 to 7) holds csSel. Otherwise it
            // picks the first valid row in list order and turns to its page; slot 5 gives page 1.
            Online.CharRow selectedRow = null;
            foreach (var r in Online.Chars)
                if (r != null && r.slot >= 0 && r.slot < 8 && r.slot == csSel) { selectedRow = r; break; }
            if (selectedRow == null)
                foreach (var r in Online.Chars)
                    if (r != null && r.slot >= 0 && r.slot < 8) {
                        csSel = r.slot;
                        selectedRow = r;
                        csHeroPage = r.slot / 4;
                        break;
                    }

            // Page II also opens when any hero sits in slot 4 or higher, so heroes kept beyond the
            // free slots can still be reached. Without either, the page is forced back to 0.
            bool vip = Entitlements.Vip;
            foreach (var r in Online.Chars) if (r != null && r.slot >= 4) vip = true;
            if (!vip) csHeroPage = 0;
            RefreshHeroPlateRanks();

            // The columns scale with VW inside fixed bounds. At VW = 1920 they come to pad 86.4,
            // list 399.36 and profile 322.56.
            float pad = Mathf.Clamp(VW * 0.045f, 32f, 88f);
            float listW = Mathf.Clamp(VW * 0.208f, 280f, 410f);
            float profW = Mathf.Clamp(VW * 0.168f, 250f, 324f);
            float slotH = 140f;
            float slotGap = 14f;
            float listTop = 164f;
            // The list is four 140-high slots plus three 14-high gaps, 602 in total.
            var list = new Rect(pad, listTop, listW, slotH * 4 + slotGap * 3);
            var prof = new Rect(VW - pad - profW, 176f, profW, 414f);
            // The preview stage fills the space between the list and the profile, with a minimum
            // width of 260.
            var stage = new Rect(list.xMax + 16f, 148f, Mathf.Max(260f, prof.x - list.xMax - 24f), VH - 314f);
            SelectionRecord("stage", stage);
            // The stage is given the area in pixels and may return null while the preview is not
            // ready, in which case nothing is drawn.
            var preview = selectedRow != null
                ? csStage.Request(selectedRow, SelectionPixels(stage))
                : null;
            if (preview) GUI.DrawTexture(stage, preview, ScaleMode.ScaleToFit, true);
            if (vip) {
                // Two page tabs, 64 units apart, above the list.
                for (int p = 0; p < 2; p++) {
                    var tab = new Rect(list.x + p * 64, list.y - 40f, UxCdBar, 32f);
                    SelectionRecord("page" + p, tab);
                    bool active = csHeroPage == p;
                    bool hoverTab = !creating && tab.Contains(mouse);
                    Rect(tab, active ? new Color(0.36f, 0.27f, 0.62f, 0.85f) : new Color(0.02f, 0.025f, 0.045f, hoverTab ? 0.9f : 0.7f));
                    Frame(tab, active ? Art.Hex("c3a6ff") : Art.Hex("666274"), 1f);
                    SelectionPixel(tab, p == 0 ? "I" : "II", 2.4f,
                        active ? Art.Hex("f2e8d5") : Art.Hex("a9a2ba"), centered: true);
                    // Clearing clicked stops any control drawn later in this pass from also acting
                    // on the same click.
                    if (hoverTab && clicked && clickButton == 0) {
                        clicked = false;
                        csHeroPage = p;
                        Sfx.Play("ui", 0.5f, 0.08f);
                    }
                }
                // This label appears when the pages are shown only because kept heroes sit in the
                // higher slots.
                if (!Entitlements.Vip)
                    Text(new Rect(list.x + 136f, list.y - 40f, list.width - 136f, 32f),
                        "VIP slots", 15, Art.Hex("a9a2ba"), TextAnchor.MiddleLeft, true);
            }
            // Page p shows slots 4p to 4p+3.
            for (int n = 0; n < 4; n++) {
                int slot = csHeroPage * 4 + n;
                Online.CharRow row = null;
                foreach (var r in Online.Chars) if (r != null && r.slot == slot) { row = r; break; }
                var r4 = new Rect(list.x, list.y + n * (slotH + slotGap), list.width, slotH);
                SelectionRecord("slot" + slot, r4);
                bool hover = !creating && r4.Contains(mouse) && !csBusy;
                // An empty slot at or beyond the entitled count becomes a VIP offer. Occupied
                // slots in that range still draw as heroes in the last branch.
                if (row == null && slot >= Entitlements.HeroSlots) {
                    Rect(r4, new Color(0.025f, 0.028f, 0.05f, hover ? 0.86f : 0.66f));
                    SelectionDashedFrame(r4, hover ? Art.Hex("c3a6ff") : Art.Hex("4b4660"));
                    SelectionPixel(new Rect(r4.x + UxHdAccount, r4.y + 36f, r4.width - 60f, 40f), "VIP SLOT",
                        2.6f, hover ? Art.Hex("c3a6ff") : Art.Hex("7d7794"));
                    Text(new Rect(r4.x + UxHdAccount, r4.y + 78f, r4.width - 60f, 26f),
                        Entitlements.CanLinkToStore ? "8 heroes with VIP" : "Unlocked with VIP", 15, Art.Hex("8f89a6"), TextAnchor.MiddleLeft, true);
                    // The store item is prepared on every draw while the store is available,
                    // before any click opens it.
                    if (Store.Available) Store.Prepare("vip_pass");
                    if (hover && clicked && clickButton == 0 && Store.Available) {
                        clicked = false;
                        Store.Open("vip_pass");
                        Sfx.Play("ui", 0.6f, 0.08f);
                    }
                } else if (row == null) {
                    Rect(r4, new Color(0.025f, 0.028f, 0.05f, hover ? 0.9f : 0.74f));
                    SelectionDashedFrame(r4, hover ? Art.Hex("b3baa8") : Art.Hex("666274"));
                    var add = hover ? Art.Hex("efe8d7") : Art.Hex("a9a2ba");
                    float ax = r4.x + 61f, ay = r4.center.y;
                    Rect(new Rect(ax - 4f, ay - 24f, 8f, 48f), add);
                    Rect(new Rect(ax - 24f, ay - 4f, 48f, 8f), add);
                    SelectionPixel(new Rect(r4.x + 116f, r4.y + 43f, r4.width - 140f, 50f),
                        "NEW HERO", 2.6f, add);
                    if (hover && clicked && clickButton == 0) {
                        clicked = false;
                        SelectionStartCreate(slot);
                        Sfx.Play("ui", 0.6f, 0.08f);
                    }
                } else {
                    // An unknown class falls back to index 0 for its accent colour and kit title.
                    int ci = ClassIndex(row.cls);
                    var acc = classAccent[ci];
                    var selected = row.slot == csSel;
                    SelectionPanel(r4, selected
                        ? new Color(0.04f, 0.11f, 0.09f, 0.92f)
                        : new Color(0.025f, 0.032f, 0.05f, 0.84f),
                        selected ? Art.Hex("9beab1") : hover ? Art.Hex("d6c493") : Art.Hex("8b795b"), selected);
                    var portrait = new Rect(r4.x + 14f, r4.y + 9f, 111f, r4.height - UxPauseSessionTitle);
                    var roster = csStage.RequestThumbnail(row);
                    if (roster)
                        GUI.DrawTexture(portrait, roster, ScaleMode.ScaleToFit, true);
                    else
                        SelectionClassMark(new Rect(portrait.center.x - 16f, portrait.center.y - 24f, 32f, 48f), acc);
                    SelectionPixel(new Rect(r4.x + 144f, r4.y + 20f, r4.width - 178f, 40f),
                        (row.name ?? Kit(ci).Title).ToUpperInvariant(), 3.1f, Art.Hex("f2e8d5"), raw: row.name != null);
                    Text(new Rect(r4.x + 144f, r4.y + 59f, r4.width - 178f, 28f), Kit(ci).Title, 22, acc, TextAnchor.MiddleLeft, true);
                    // The level shows at least 1, even if the stored level is 0 or less.
                    SelectionPixel(new Rect(r4.x + 144f, r4.y + 95f, r4.width - 178f, 28f), "LV " + Mathf.Max(1, row.level),
                        2.6f, Art.Hex("ead5a1"));
                    if (selected) {
                        float bx = r4.xMax - 28f, by = r4.center.y;
                        // Nine bars, each moved 2 right and made 3.4 shorter, build the arrow
                        // marker on the selected slot.
                        for (int i = 0; i < 9; i++)
                            Rect(new Rect(bx + i * 2f, by - UxDeskReadPx + i * 1.7f,
                                2f, UxHdAccount - i * 3.4f), Art.Hex("9beab1"));
                    }
                    if (hover && clicked && clickButton == 0) {
                        clicked = false;
                        // A second click on the same slot within 0.4 s enters that hero. Every
                        // click also disarms delete and clears the error, and the return ends this
                        // pass right after EnterRow.
                        bool dbl = csLastClickSlot == slot && now - csLastClick < 0.4f;
                        csSel = slot; csLastClick = now; csLastClickSlot = slot; csDeleteArm = -9f; csError = "";
                        Sfx.Play("ui", 0.6f, 0.08f);
                        if (dbl) { EnterRow(row); return; }
                    }
                    // The locked overlay is drawn on top after the click check above.
                    if (row.locked == 1) {
                        Rect(r4, new Color(0.01f, 0.01f, 0.03f, 0.7f));
                        SelectionPixel(new Rect(r4.xMax - 92f, r4.y + UxSdSep, 80f, 24f),
                            "VIP", 2.2f, Art.Hex("c3a6ff"));
                        Text(new Rect(r4.x + 144f, r4.yMax - UxHdAccount, r4.width - 160f, 22f),
                            "Kept safe - back with VIP", 14, Art.Hex("c3a6ff"), TextAnchor.MiddleLeft, true);
                    }
                }
            }

            if (selectedRow != null) {
                int sci = ClassIndex(selectedRow.cls);
                var acc = classAccent[sci];
                var gold = Art.Hex("e9cf94");
                SelectionRecord("profile", prof);
                Rect(prof, new Color(0.015f, 0.025f, 0.035f, 0.78f));
                Rect(new Rect(prof.x, prof.y, 1f, prof.height),
                    new Color(0.84f, 0.73f, 0.5f, 0.64f));
                Rect(new Rect(prof.x, prof.y, prof.width, 1f), new Color(0.84f, 0.73f, 0.5f, 0.4f));
                SelectionPixel(new Rect(prof.x + 28f, prof.y + 20f, prof.width - UxCdBar, 62f), (selectedRow.name ?? Kit(sci).Title).ToUpperInvariant(),
                    4.8f, Art.Hex("f5e5bd"), raw: selectedRow.name != null);
                Rect(new Rect(prof.x + 28f, prof.y + 96f, prof.width - UxCdBar, 1f), Art.Hex("a69670"));
                SelectionPixel(new Rect(prof.x + 28f, prof.y + 112f, prof.width - UxCdBar, 32f), Kit(sci).Title.ToUpperInvariant(),
                    3.1f, acc);
                SelectionPixel(new Rect(prof.x + 28f, prof.y + 153f, prof.width - UxCdBar, 48f), "LEVEL " + Mathf.Max(1, selectedRow.level),
                    4f, Art.Hex("f4e6b4"));
                var rankPlate = new Rect(prof.center.x - 104f,
                    prof.y + 218f, 208f, 188f);
                SelectionRecord("rank", rankPlate);
                // The rank shown comes from the plate-rank data that RefreshHeroPlateRanks updated
                // earlier in this pass.
                int selectedRank = HeroPlateRank(Online.UserName, 0, true);
                SelectionRankDiamond(rankPlate, selectedRank, heroRankLoading);
                var petRow = new Rect(prof.x + 24f, 646f, prof.width - 24f, 106f);
                SelectionRecord("pet", petRow);
                SelectionPanel(petRow, new Color(0.018f, 0.025f, 0.04f, 0.94f), Art.Hex("b59a63"), false);
                SelectionPaw(new Vector2(petRow.x + 28f, petRow.y + 33f), 4f, gold);
                SelectionPixel(new Rect(petRow.x + 92f, petRow.y + 19f, petRow.width - 112f, UxHdAccount),
                    csStage.GetPetName(selectedRow), EmoteLife, Art.Hex("e9e1dc"));
                SelectionPixel(new Rect(petRow.x + 92f, petRow.y + UxCdBar, petRow.width - 112f, 28f),
                    csStage.GetPetKind(selectedRow).ToUpperInvariant(), 2.3f, gold);
                // A status line over the stage appears while the equipped preview loads or after
                // it fails.
                if (csStage.Loading(selectedRow) || csStage.LoadFailed(selectedRow))
                    Text(new Rect(stage.x + 10f,
                        stage.yMax - 31f, stage.width - 20f, 24f),
                        csStage.LoadFailed(selectedRow) ? "Equipment preview unavailable" : "Loading equipped items...",
                        14, Art.Hex("d2c8b3"), TextAnchor.MiddleCenter, true);
            } else {
                Text(new Rect(stage.x, stage.center.y - 50f,
                        stage.width, 100f),
                    "Create your first hero", 26, Art.Hex("e8dec8"), TextAnchor.MiddleCenter, true);
            }

            var enter = new Rect(VW / 2f - 282f,
                VH - 158f,
                564f, 94f);
            SelectionRecord("enter", enter);
            // Entering needs a selected hero, no request in progress and no overlay open.
            bool canEnter = selectedRow != null && !csBusy && !creating;
            // Enter from the keyboard counts only when no overlay is open, and the event is used
            // only when entering actually happens.
            bool kb = !creating && Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter);
            if (SelectionEnterButton(enter, csBusy ? "ENTERING..." : "ENTER THE WORLD", canEnter) || (kb && canEnter)) {
                if (kb) Event.current.Use();
                EnterRow(selectedRow);
                return;
            }
            if (!string.IsNullOrEmpty(csError))
                Text(new Rect(VW * 0.25f, VH - 202f, VW * 0.5f, UxHdAccount), csError, 16, Art.Hex("ffac94"), TextAnchor.MiddleCenter, true);

            var manage = new Rect(UxHdAccount, VH - 62f, 222f, UxPauseSessionTile);
            var signout = new Rect(VW - 190f, VH - 62f, 160f, UxPauseSessionTile);
            SelectionRecord("manage", manage);
            SelectionRecord("signout", signout);
            // Opening the manager also disarms delete and forgets the last clicked slot, so a
            // half-finished double-click cannot carry over.
            if (SelectionQuietButton(manage, "Manage heroes", 18, !creating && !csBusy, true))
            { csManageOpen = true; csDeleteArm = -9f; csLastClickSlot = -1; }
            if (SelectionQuietButton(signout, "Sign out", 18, !creating && !csBusy, false))
            { SelectionSignOut(); return; }

            // The manager is drawn after the base screen, so it sits on top of it.
            if (csManageOpen) DrawManageHeroes(selectedRow);

            // Escape is captured before the overlay draws and is consumed only if the overlay
            // closed itself during this call, so it does not also reach other handlers.
            if (protOpen && csCreateSlot < 0) {
                bool esc = Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape;
                DrawLinkEmail();
                if (esc && !protOpen) Event.current.Use();
            }
            // Uses the same Escape capture as above, for the creation overlay.
            if (csCreateSlot >= 0) {
                bool esc = Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape;
                DrawCreateHero();
                if (esc && csCreateSlot < 0) Event.current.Use();
            }
        }

        /// <summary>
        /// Keys come from SelectionRecord, and the values are areas already scaled to pixels.
        /// </summary>
        public Dictionary<string, Rect> SelectionLayout { get { return selectionLayout; } }

        /// <summary>
        /// Scales every component of the area by ui.
        /// </summary>
        Rect SelectionPixels(Rect r) {
            return new Rect(r.x * ui, r.y * ui, r.width * ui, r.height * ui);
        }
        void SelectionRecord(string key, Rect r) { selectionLayout[key] = SelectionPixels(r); }
        /// <summary>
        /// Removes unsafe text and line breaks and skips empty text. The scale is shrunk so the
        /// text fits the width: text 100 wide at scale 1 in a 200-wide area with a preferred scale
        /// of 3.1 gives 2. The Max(1) guards against dividing by zero.
        /// </summary>
        void SelectionPixel(Rect r, string text, float preferredScale, Color color,
            bool centered = false, bool raw = false) {
            text = SafeText(text ?? "").Replace('\n', ' ').Replace('\r', ' ');
            if (text.Length == 0) return;
            if (raw) text = Loc.Raw(text);
            float scale = Mathf.Min(
                preferredScale,
                r.width / Mathf.Max(1f, PixelFont.Width(text, 1f)));
            PixelFont.Draw(centered ? r.center.x : r.x, r.center.y
                - 3.5f * scale, text, scale, color, centered, false,
                true);
        }
        /// <summary>
        /// Paints in layers: an offset shadow, the fill, four highlight bands fading in alpha from
        /// 0.1 to 0.025, bevel frames and edges, a rim that is thicker when selected, and corner
        /// ornaments.
        /// </summary>
        void SelectionPanel(Rect r, Color fill, Color rim, bool selected) {
            Rect(new Rect(r.x + 3f,
                    r.y + 5f, r.width,
                    r.height),
                new Color(0f, 0f, 0f, 0.35f));
            Rect(r, fill);
            for (int i = 0; i < 4; i++)
                Rect(new Rect(r.x + 10f,
                        r.y + 10f
                        + i * 9,
                        r.width - 20f,
                        9f),
                    new Color(0.5f,
                        0.64f,
                        0.7f,
                        0.025f
                        * (4 - i)));
            Frame(r, Art.Hex("080d12"), 2);
            Frame(new Rect(r.x + 2f, r.y + 2f, r.width - 4f, r.height - 4f), Art.Hex("806246"), 3);
            Rect(new Rect(r.x + 2f, r.y + 2f, r.width - 4f, 1f), Art.Hex("e4c28a"));
            Rect(new Rect(r.x + 2f, r.y + 3f, 1f, r.height - 5f), Art.Hex("cfaa70"));
            Rect(new Rect(r.x + 4f,
                    r.yMax - 4f, r.width - 6f, 2f), Art.Hex("493426"));
            Rect(new Rect(r.xMax - 4f, r.y + 4f,
                2f, r.height - 6f), Art.Hex("493426"));
            Frame(new Rect(r.x + 5f, r.y + 5f,
                    r.width - 10f, r.height - 10f), Art.Hex("090f15"), 1);
            Frame(new Rect(r.x + 6f, r.y + 6f, r.width - UxSdSep, r.height - UxSdSep), rim, selected ? 2 : 1);
            Frame(new Rect(r.x + 9f, r.y + 9f, r.width - UxPauseSessionTitle, r.height - UxPauseSessionTitle),
                new Color(rim.r, rim.g, rim.b, selected ? 0.5f : 0.12f), 1);
            if (selected)
                Rect(new Rect(r.x + 10f, r.y + 10f, r.width - 20f,
                    2f),
                    new Color(rim.r, rim.g, rim.b, 0.62f));
            var ornaments = new[] {
                new Vector2(r.x + 3f, r.y + 3f),
                new Vector2(r.xMax - 3f, r.y + 3f),
                new Vector2(r.x + 3f, r.yMax - 3f),
                new Vector2(r.xMax - 3f, r.yMax - 3f)
            };
            foreach (var o in ornaments) {
                // The signs point from each corner toward the centre, so the ornament arms run
                // along the edges into the panel.
                float dx = o.x > r.center.x ? -1 : 1, dy = o.y > r.center.y ? -1 : 1;
                // The ornament arms are 13 units long on a selected panel and 10 otherwise.
                float oldSize = selected ? 13 : 10;
                Rect(new Rect(o.x + (dx < 0 ? -oldSize : 0f), o.y - 1, oldSize, 3), Art.Hex("f0ce91"));
                Rect(new Rect(o.x - 1, o.y + (dy < 0 ? -oldSize : 0f), 3, oldSize), Art.Hex("c99a5d"));
                Rect(new Rect(o.x + dx * 3 - 2, o.y + dy * 3 - 2, 5, 5), Art.Hex("4d3622"));
                Rect(new Rect(o.x + dx * 3 - 1, o.y + dy * 3 - 1, 2, 2), Art.Hex("ffe4af"));
            }
        }
        /// <summary>
        /// Dashes are 9 long, start every 17 units, and the last one is cut at the edge. A 40-wide
        /// side gets dashes of 9, 9 and 6.
        /// </summary>
        void SelectionDashedFrame(Rect r, Color color) {
            for (float x = r.x; x < r.xMax; x += 17f) {
                float w = Mathf.Min(9f, r.xMax - x);
                Rect(new Rect(x, r.y, w, 2), color);
                Rect(new Rect(x, r.yMax - 2, w, 2), color);
            }
            for (float y = r.y; y < r.yMax; y += 17f) {
                float h = Mathf.Min(9f, r.yMax - y);
                Rect(new Rect(r.x, y, 2, h), color);
                Rect(new Rect(r.xMax - 2, y, 2, h), color);
            }
        }
        /// <summary>
        /// A vertical bar and two cross bars in the class accent colour stand in when no thumbnail
        /// is available.
        /// </summary>
        void SelectionClassMark(Rect r, Color color) {
            Rect(new Rect(r.center.x - 4f, r.y, 8f, r.height), color);
            Rect(new Rect(r.x, r.y + UxDeskReadPx, r.width, 7f), color);
            Rect(new Rect(r.x + 6f, r.y + UxHdAccount,
                r.width - UxSdSep, 7), color);
        }
    }
}
