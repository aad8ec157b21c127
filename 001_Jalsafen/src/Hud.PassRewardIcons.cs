/*
 * Picks and draws battle-pass reward icons, draws the sealed class card with its level-50 progress
 * bar, and runs the pause menu's animation, queued actions and hero-exit dialog. A reward id that
 * names a pass slot becomes a skin icon from ItemIconForge16; other ids become PassSplat22 icons
 * given the unscaled time, and PassDrawnIcon caches procedurally painted 48x48 icons in passDrawn.
 * The pause code shares state through fields such as pausePhase, pausePendingAction, pauseSafe and
 * pauseScale. TickPauseMenu fades the menu and runs a queued action only once the fade has
 * finished. DrawPause and the mobile exit dialog remap GUI.matrix, ui, VW, VH and mouse onto the
 * safe area and restore them in finally blocks.
 */
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Maps a pass set key to its tint. Any key not listed, null included, falls to the default
        /// case.
        /// </summary>
        static Color PassSetColor(string set)
        {
            switch (set)
            {
                case "emerald": return Art.Hex("51e6b4");
                case "violet": return Art.Hex("c176f9");
                case "ember": return Art.Hex("ff9752");
                case "reaper": return Art.Hex("67dfe4");
                case "gold": return Art.Hex("ffe096");
                default: return Art.Hex("c9a45b");
            }
        }

        /// <summary>
        /// Tries three sources in order: the current pass's first owned set if PassSetKeys contains
        /// it, then the player's class position in PassSetClasses, then passSetIndex clamped to a
        /// valid key index. For example, with no pass data, no player and four keys, passSetIndex 7
        /// clamps to 3. PassPieceIcon uses the result to index both PassSetKeys and PassSetClasses,
        /// so the class index has to be valid in both arrays.
        /// </summary>
        int PassIconSet()
        {
            string[] owned = battlePass.Current != null ? battlePass.Current.ownedSets : null;
            if (owned != null && owned.Length > 0)
            {
                int found = System.Array.IndexOf(PassSetKeys, owned[0]);
                if (found >= 0) return found;
            }
            var player = Player.I;
            // The implicit bool test on the player treats a missing or destroyed player as absent,
            // giving -1.
            int byClass = player ? System.Array.IndexOf(PassSetClasses, player.cls) : -1;
            return byClass >= 0 ? byClass
                : Mathf.Clamp(passSetIndex, 0, PassSetKeys.Length - 1);
        }

        /// <summary>
        /// Returns null when the slot is not in PassSlots. "universal:cape" always draws the
        /// player's class skin, using class 0 when there is no player. Any other id takes its set
        /// from the text before the first colon, so "violet:x" uses the index of "violet". With no
        /// colon, a leading colon or an unknown prefix, the set falls back to PassIconSet.
        /// </summary>
        Texture2D PassPieceIcon(string slot, string itemId, Player p)
        {
            int slotIndex = System.Array.IndexOf(PassSlots, slot);
            if (slotIndex < 0) return null;
            if (itemId == "universal:cape")
                return ItemIconForge16.Skin((PlayerClass)(p ? (int)p.cls : 0),
                    slotIndex, true, Art.Hex("bf82ff"));
            int set = -1;
            if (!string.IsNullOrEmpty(itemId))
            {
                int colon = itemId.IndexOf(':');
                // The check needs colon > 0, so an id such as ":x" has an empty prefix and is not
                // looked up.
                if (colon > 0)
                    set = System.Array.IndexOf(PassSetKeys,
                        itemId.Substring(0, colon));
            }
            if (set < 0) set = PassIconSet();
            return ItemIconForge16.Skin(PassSetClasses[set], slotIndex, false,
                PassSetColor(PassSetKeys[set]));
        }

        /// <summary>
        /// Paints only during Repaint and only for areas with positive size, so layout and input
        /// passes do no icon work. A slot name gets a piece icon with no item id, which means its
        /// set comes from PassIconSet. Every other id goes to the splat icons, with rarity
        /// defaulting to 2.
        /// </summary>
        void DrawPassRewardIcon(Rect area, string id, int rarity = 2)
        {
            if (Event.current.type != EventType.Repaint || area.width <= 0f || area.height <= 0f) {
                return;
            }
            Texture2D icon = System.Array.IndexOf(PassSlots, id) >= 0
                ? PassPieceIcon(id, null, Player.I) : PassSplatIcon(id, rarity);
            if (icon) GUI.DrawTexture(area, icon, ScaleMode.ScaleToFit, true);
        }

        /// <summary>
        /// Reduces ids to splat kinds. "chest" gets the rarity clamped to 0..3, so rarity 5 gives
        /// "chest3" and -1 gives "chest0". The ids gold, title, pose and aura pass through
        /// unchanged, the boost variants merge into "xp" or "drop", and anything else becomes
        /// "crest".
        /// </summary>
        static Texture2D PassSplatIcon(string id, int rarity)
        {
            string kind = id == "chest" ? "chest" + Mathf.Clamp(rarity, 0, 3)
                : id == "gold" || id == "title" || id == "pose" || id == "aura" ? id
                : id == "xp" || id == "xp_boost" ? "xp"
                : id == "drop" || id == "drop_boost" ? "drop" : "crest";
            return PassSplat22.Icon(kind, Time.unscaledTime);
        }

        void DrawPassMarkIcon(Rect area, string itemId)
        {
            if (Event.current.type != EventType.Repaint || area.width <= 0f || area.height <= 0f) {
                return;
            }
            // Only the exact ids premium:22 and premium:23 get the crown and moon. All other ids
            // derive a numbered crest.
            string kind = itemId == "premium:22" ? "crown" : itemId == "premium:23" ? "moon" : "crest";
            if (kind == "crest")
            {
                int colon = itemId.IndexOf(':');
                // The text after the first colon is parsed, or the whole id if there is no colon.
                // A failed parse leaves raw at 0.
                int.TryParse(colon >= 0 ? itemId.Substring(colon + 1) : itemId, out int raw);
                // Free ids are shifted by 3 before taking mod 6. For example, "free:4" gives
                // (4+3)%6 = 1, which is "crest1", while "premium:6" gives 0 and keeps plain
                // "crest". A negative number such as "premium:-1" gives -1, which also stays plain
                // "crest".
                int crest = (raw + (itemId.StartsWith("free") ? 3 : 0)) % 6;
                if (crest > 0) kind = "crest" + crest;
            }
            Texture2D icon = PassSplat22.Icon(kind, Time.unscaledTime);
            if (icon) GUI.DrawTexture(area, icon, ScaleMode.ScaleToFit, true);
        }

        /// <summary>
        /// Uses its own grouping, separate from PassSplatIcon: both xp ids and both drop ids share
        /// "boost". The cache therefore holds at most six kinds: chest, gold, title, pose, boost
        /// and crest. The truthiness check on the cached texture rebuilds an entry whose texture
        /// has been destroyed.
        /// </summary>
        Texture2D PassDrawnIcon(string id)
        {
            string kind = id == "chest" || id == "gold" || id == "title" || id == "pose" ? id :
                id == "xp" || id == "drop" || id == "xp_boost" || id == "drop_boost" ? "boost" : "crest";
            if (passDrawn.TryGetValue(kind, out Texture2D existing) && existing) return existing;
            Texture2D made = PassDraw(kind);
            passDrawn[kind] = made;
            return made;
        }

        /// <summary>
        /// Paints into a row-major 48x48 Color32 buffer with a parallel coverage mask; later
        /// strokes overwrite earlier ones. Both are then handed to ItemIconForge16.Drawn with a
        /// rarity and tint. Title and the default crest keep Legendary with the gold tint.
        /// </summary>
        static Texture2D PassDraw(string kind)
        {
            const int S = 48;
            var px = new Color32[S * S];
            var cover = new bool[S * S];

            void Dot(int x, int y, Color w)
            {
                // Coordinates outside the 48x48 grid are silently dropped, so shapes may overhang
                // the edges. Every painted pixel gets full alpha and is marked covered.
                if (x < 0 || y < 0 || x >= S || y >= S) return;
                w.a = 1f; px[y * S + x] = w; cover[y * S + x] = true;
            }
            void Fill(int x0, int y0, int x1, int y1, Color w)
            {
                // Both ends are inclusive, so Fill(8, 8, 39, 9) covers 32 by 2 pixels. A start
                // past the end draws nothing.
                for (int yy = y0; yy <= y1; yy++)
                    for (int xx = x0; xx <= x1; xx++) Dot(xx, yy, w);
            }
            void Oval(float cx, float cy, float rx, float ry, Color w)
            {
                // Walks the rounded-out bounding box and keeps the pixels whose normalized
                // distance from the centre is at most 1.
                for (int yy = Mathf.FloorToInt(cy - ry); yy <= Mathf.CeilToInt(cy + ry); yy++)
                    for (int xx = Mathf.FloorToInt(cx - rx); xx <= Mathf.CeilToInt(cx + rx); xx++)
                    {
                        float dx = (xx - cx) / rx, dy = (yy - cy) / ry;
                        if (dx * dx + dy * dy <= 1f) Dot(xx, yy, w);
                    }
            }
            // Builds a diamond from rows whose half-width shrinks by one per row away from the
            // centre. For r = 3 the row widths are 1, 3, 5, 7, 5, 3, 1.
            void Lozenge(int cx, int cy, int r, Color w)
            {
                for (int d = -r; d <= r; d++)
                    Fill(cx - (r - Mathf.Abs(d)), cy + d, cx + (r - Mathf.Abs(d)), cy + d, w);
            }

            Color gold = Art.Hex("e2b23c"), goldHi = Art.Hex("ffe08a"), goldShadow = Art.Hex("9a6a1e");
            Color ink = Art.Hex("1a1430"), violet = Art.Hex("6a3fd0"), light = Art.Hex("b48cff");
            Color dark = Art.Hex("3b2478"), white = Art.Hex("efe6cf"), tint = gold;
            Rarity rarity = Rarity.Legendary;

            switch (kind) {
            case "chest":
                // The dark body and violet lower half go first so that the gold band, straps and
                // lock drawn afterwards sit on top. The chest uses Magic rarity with the light
                // violet tint.
                Fill(8, 8, 39, 23, dark); Fill(8, 8, 39, 9, ink); Fill(8, 26, 39, 33, violet);
                Fill(10, 34, 37, 36, light); Fill(13, 37, 34, 37, light);
                Fill(8, 23, 39, 25, gold); Fill(8, 25, 39, 25, goldHi);
                Fill(12, 8, 15, 36, gold); Fill(32, 8, 35, 36, gold);
                Fill(12, 34, 15, 36, goldHi); Fill(32, 34, 35, 36, goldHi);
                Fill(21, 18, 26, 27, goldHi); Fill(21, 18, 26, 19, goldShadow);
                Fill(23, 21, 24, 23, ink);
                rarity = Rarity.Magic; tint = light;
                break;
            case "gold":
                // Paints three coin stacks at y = 13, 21 and 29, with the middle one shifted right
                // to x = 26. Each stack draws four shadow ovals offset 4 down to 1 rows toward
                // smaller y, then the coin face, highlight and inner ring over them. Gold keeps
                // its gold tint but uses Common rarity.
                for (int stack = 0; stack < 3; stack++) {
                    float cx = stack == 1 ? 26f : 22f;
                    float y = 13f + stack * 8f;
                    for (int depth = 4; depth >= 1; depth--) Oval(cx, y - depth, 13f, 5f, goldShadow);
                    Oval(cx, y, 13f, 5f, gold); Oval(cx, y, 9f, 3f, goldHi); Oval(cx, y, 6f, 1.6f, gold);
                }
                rarity = Rarity.Common;
                break;
            case "boost": {
                Oval(24f, 19f, 12f, 12f, Art.Hex("26428f"));
                // This is an oval of radius 11 centred at (24, 19), clipped to rows 7..22, so only
                // its upper part overlays the darker radius-12 circle. The boost icon is Rare with
                // a blue tint.
                for (int yy = 7; yy <= 22; yy++)
                {
                    for (int xx = 12; xx <= 36; xx++)
                    {
                        float dx = (xx - 24f) / 11f, dy = (yy - 19f) / 11f;
                        if (dx * dx + dy * dy <= 1f) Dot(xx, yy, Art.Hex("3f9bff"));
                    }
                }
                Fill(14, 22, 34, 22, Art.Hex("9fd6ff"));
                Fill(21, 30, 26, 37, Art.Hex("b9d6f5"));
                Fill(19, 30, 28, 31, gold);
                Fill(20, 38, 27, 40, Art.Hex("a9743f")); Fill(20, 40, 27, 40, Art.Hex("c99a5e"));
                Fill(16, 19, 17, 25, Art.Hex("e6f4ff"));
                Lozenge(26, 15, 3, goldHi); Dot(26, 15, Color.white);
                rarity = Rarity.Rare; tint = Art.Hex("6fb6ff");
                break;
            }
            case "title":
                Fill(6, 15, 12, 26, Art.Hex("b9a476")); Fill(35, 15, 41, 26, Art.Hex("b9a476"));
                Fill(9, 19, 38, 31, white); Fill(9, 30, 38, 31, Color.white);
                Fill(14, 26, 33, 27, ink); Fill(17, 22, 30, 23, Art.Hex("6b5a3a"));
                Lozenge(24, 36, 3, gold);
                break;
            case "pose": {
                Oval(24f, 36f, 5f, 5f, white);
                Fill(19, 18, 28, 30, violet); Fill(19, 29, 28, 30, light);
                Fill(13, 25, 18, 28, violet); Fill(29, 27, 32, 30, violet); Fill(32, 30, 35, 36, violet);
                Fill(19, 8, 22, 17, dark); Fill(25, 8, 28, 17, dark);
                Fill(17, 8, 22, 9, ink); Fill(25, 8, 30, 9, ink);
                Lozenge(35, 39, 2, goldHi);
                break;
            }
            default:
                for (int yy = 6; yy <= 40; yy++)
                {
                    // Rows 6..19 widen as max(1, round(14 * (row - 5) / 15)). Row 6 gives 1, row
                    // 12 gives 7 and row 19 gives 13. From row 20 onward the half-width stays at
                    // 14, spanning x 10..37.
                    int width = yy < 20 ? Mathf.Max(1, Mathf.RoundToInt(14f * (yy - 5) / 15f)) : 14;
                    Fill(24 - width, yy, 23 + width, yy, gold);
                    if (width > 3 && yy < 39) Fill(24 - width + 2, yy + (yy < 20 ? 1 : 0), 23 + width - 2, yy, violet);
                }
                Fill(12, 39, 35, 40, goldHi);
                Lozenge(24, 26, 6, light); Lozenge(24, 26, 3, Color.white); Lozenge(24, 26, 2, light);
                break;
            }
            return ItemIconForge16.Drawn(px, cover, rarity, tint);
        }

        /// <summary>
        /// Guests get only a wrapped sign-in prompt. wordWrap is then set back to false rather than
        /// to its earlier value.
        /// </summary>
        void SealProgress(Rect r)
        {
            var sea = Art.Hex("6ac8ff");
            var best = Onboarding.BestHeroLevel();
            if (!Online.SignedIn)
            {
                style.wordWrap = true;
                Text(r, "Sign in, then raise any hero to level 50", 13, Art.Hex("9fd6f2"),
                    TextAnchor.MiddleCenter, true);
                style.wordWrap = false;
                return;
            }
            string prog = "YOUR STRONGEST HERO  LV " + best + " / " + 50;
            // Scales the label to fit r.width minus 10, capped at 1.6. The Max(1, …) keeps the
            // divisor non-zero when the text measures zero width.
            PixelFont.Draw(r.center.x, r.y, prog,
                Mathf.Min(1.6f, (r.width - 10f) / Mathf.Max(1f, PixelFont.Width(prog))),
                Art.Hex("cfe9f8"), true, true, true);
            var bar = new Rect(r.x + 10, r.y + 18, r.width - 20, 10);
            Rect(bar, new Color(0, 0, 0, .55f));
            Frame(bar, new Color(sea.r, sea.g, sea.b, .6f), 1f);
            // The fill is the best level over 50, clamped to 0..1, so level 20 fills 0.4 of the
            // inner width. The four tick lines mark the fifths, at levels 10, 20, 30 and 40.
            float frac = Mathf.Clamp01(best / 50f);
            Rect(new Rect(bar.x + 1, bar.y + 1, (bar.width - 2) * frac, bar.height - 2), sea);
            for (int t = 1; t < 5; t++)
                Rect(new Rect(bar.x + bar.width * t / 5f, bar.y + 1, 1, bar.height - 2),
                    new Color(0, 0, 0, .45f));
        }

        void DrawSealedClassCard(Rect r, Color accent)
        {
            // SealSeen is reported on every draw of the card, not just once.
            Onboarding.SealSeen();
            // The shake decays at 2 per second, so a click's shake of 1 dies out in half a second.
            // The seal jitters horizontally by up to ±4 pixels, rounded to whole pixels.
            sealShake = Mathf.Max(0f, sealShake - GuiDt * 2f);
            float b = Mathf.Round(Mathf.Sin(Time.unscaledTime * 60f) * 4f * sealShake);
            Rect(new Rect(r.x + 6, r.y + 90, r.width - 12, r.height - 96),
                new Color(0.01f, .03f, .05f, .55f));
            TaoSeal(new Vector2(r.center.x + b, r.y + 200f), 4.0f, 1f);
            PixelFont.Draw(r.center.x, r.y + 292, "SEALED", 3.2f, accent, true, true, true);
            style.wordWrap = true;
            Text(new Rect(r.x + 26, r.y + 330, r.width - 52, 120), SealText, 14,
                Art.Hex("c8d4dc"), TextAnchor.UpperCenter, true);
            style.wordWrap = false;
            SealProgress(new Rect(r.x + 30, r.yMax - 122, r.width - 60, 40));
            var gate = new Rect(r.x + 60, r.yMax - 62, r.width - 120, 44);
            Rect(gate, new Color(.05f, .08f, .1f, .95f));
            Frame(gate, new Color(accent.r, accent.g, accent.b, .45f), 2);
            PixelFont.Draw(gate.center.x, gate.y + 15, "UNLOCKS AT LV 50", 1.8f,
                new Color(accent.r, accent.g, accent.b, .8f), true, true, true);
            // A left click anywhere on the card clears clicked, so later controls in the same pass
            // do not also react to it. It then restarts the shake, reports the click and plays a
            // sound.
            if (r.Contains(mouse) && clicked && clickButton == 0)
            {
                clicked = false;
                sealShake = 1f;
                Onboarding.SealClicked();
                Sfx.Play("ui", .5f, .08f);
            }
        }

        /// <summary>
        /// The rect properties convert layout rects stored in scaled units into physical pixels,
        /// using the pauseSafe and pauseScale that DrawPause last computed. PauseSafeRect is
        /// already in pixels.
        /// </summary>
        public bool PauseReducedMotion { get; set; }
        public Rect PauseMenuRect => PausePhysical(pauseRect);
        public Rect PauseHeroRect => PausePhysical(pauseHeroRect);
        public Rect PausePortraitRect => PausePhysical(pausePortraitRect);
        public Rect PauseCommandsViewport => PausePhysical(pauseViewport);
        public Rect PauseFooterRect => PausePhysical(pauseFooter);
        public Rect PauseSafeRect => pauseSafe;

        /// <summary>
        /// Builds a new array on each read, sized by PauseLabels. pauseRows must therefore have at
        /// least that many entries.
        /// </summary>
        public Rect[] PauseCommandRects
        {
            get
            {
                var rects = new Rect[PauseLabels.Length];
                for (int i = 0; i < PauseLabels.Length; i++) rects[i] = PausePhysical(pauseRows[i]);
                return rects;
            }
        }

        public Rect[] PauseCommandVisibleRects
        {
            get
            {
                var rects = new Rect[PauseLabels.Length];
                for (int i = 0; i < PauseLabels.Length; i++) rects[i] = PausePhysical(pauseVisibleRows[i]);
                return rects;
            }
        }

        public Rect[] PauseCommandTextRects
        {
            get
            {
                var rects = new Rect[PauseLabels.Length];
                for (int i = 0; i < PauseLabels.Length; i++) rects[i] = PausePhysical(pauseTextRects[i]);
                return rects;
            }
        }

        public string[] PauseCommandTexts => pauseTexts;
        public float[] PauseCommandFontPixels => pauseFontPixels;
        public float PauseMenuScale => pauseScale;
        public float PauseMenuPhase => pausePhase;
        public int PauseMenuHover => pauseHover;
        public float PauseMenuScrollMax => pauseScrollMax;

        public Vector2 PauseMenuScroll
        {
            get => pauseScroll;
            // The setter always zeroes x and clamps y to the range 0..pauseScrollMax.
            set => pauseScroll = new Vector2(0f, Mathf.Clamp(value.y, 0f, pauseScrollMax));
        }

        public bool PauseMenuVisible => pausePhase > .001f;
        /// <summary>
        /// The menu becomes visible just above a phase of 0.001 but accepts input only above 0.92.
        /// Input also requires settings to be closed and nothing queued, so clicks during the fade
        /// are ignored.
        /// </summary>
        public bool PauseMenuInteractive =>
            Game.Paused && !settingsOpen && pausePendingAction < 0 && pausePhase > .92f;

        public Vector2? PauseQaPointerPixels { get; set; }
        public bool PauseQaPressed { get; set; }
        /// <summary>
        /// DrawPause and the mobile exit dialog read this only in validation mode, where it
        /// replaces SafeFrame.Frame.
        /// </summary>
        public Rect? PauseQaSafeAreaPixels { get; set; }

        public float? PauseQaPixelRatio
        {
            get => PauseDisplayMetrics.ValidationOverride;
            set => PauseDisplayMetrics.ValidationOverride = value;
        }

        /// <summary>
        /// Input stays blocked through the frame recorded in pauseReleaseFrame. The release frame
        /// itself therefore still counts as blocked, because the comparison is &lt;=.
        /// </summary>
        public bool PauseInputBlocking =>
            PauseMenuVisible || pausePendingAction >= 0 || pauseWaitForRelease ||
            Time.frameCount <= pauseReleaseFrame;

        /// <summary>
        /// For example, with pauseSafe at (0, 40) and a scale of 2, the rect (10, 5, 100, 20) maps
        /// to (20, 50, 200, 40).
        /// </summary>
        Rect PausePhysical(Rect r) =>
            new Rect(pauseSafe.x + r.x * pauseScale, pauseSafe.y + r.y * pauseScale,
                r.width * pauseScale, r.height * pauseScale);

        public void PauseQaToggle(bool open)
        {
            if (!ArtAssets.ValidationMode) return;
            // Clears any queued action first so that a pending action does not close the menu
            // again.
            pausePendingAction = -1;
            Game.Paused = open;
        }

        public void PauseQaActivate(int action)
        {
            if (ArtAssets.ValidationMode && action >= 0 && action < PauseLabels.Length)
                PauseQueue(action);
        }

        /// <summary>
        /// Runs in this order: detect button release, handle the opening edge, advance the fade,
        /// force-close when there is no player or a class is being chosen, then run any queued
        /// action. wanted is false while an action is queued, so queuing fades the menu out and the
        /// action fires once the phase reaches 0.
        /// </summary>
        void TickPauseMenu()
        {
            if (pauseWaitForRelease && !GameInput.LMB && !GameInput.RMB)
            {
                pauseWaitForRelease = false;
                pauseReleaseFrame = Time.frameCount;
            }
            bool wanted = Player.I && Game.Paused && !settingsOpen && !Game.ChoosingClass && pausePendingAction < 0;
            if (wanted && !pauseWasRequested)
            {
                // A negative volume marks it as not yet loaded, so the saved value is read and
                // applied only once.
                if (volume < 0f)
                {
                    volume = PlayerPrefs.GetFloat("ps_volume", 1f);
                    AudioListener.volume = volume;
                }
                pauseBorn = Time.unscaledTime;
                // Scroll and focus reset only when the menu was fully closed, so reopening
                // mid-fade keeps the previous position.
                if (pausePhase <= .001f)
                {
                    pauseScroll = Vector2.zero;
                    pauseFocus = 0;
                }
                // Cancels the touch or press that opened the menu so it does not also act in
                // gameplay or close a panel.
                TouchControls.CancelGameplayTouches();
                TouchControls.HoldPanelCloseUntilRelease();
                GameInput.SuppressPrimaryUntilRelease();
            }
            pauseWasRequested = wanted;
            float duration = PauseReducedMotion ? (wanted ? .085f : .075f) : (wanted ? .26f : .18f);
            // The fade takes `duration` seconds of unscaled time; opening normally takes 0.26 s,
            // or 0.085 s with reduced motion. MoveTowards lands exactly on 0, which the check
            // below relies on.
            pausePhase = Mathf.MoveTowards(pausePhase, wanted ? 1f : 0f, Time.unscaledDeltaTime / duration);
            if (!Player.I || Game.ChoosingClass)
            {
                pausePhase = 0f;
                pausePendingAction = -1;
            }
            if (pausePhase <= 0f && pausePendingAction >= 0)
            {
                int action = pausePendingAction;
                pausePendingAction = -1;
                PauseConsumeContact();
                PauseActivate(action);
            }
        }

        void PauseConsumeContact()
        {
            // The |= keeps an earlier wait in place. Input then stays blocked until both mouse
            // buttons are up.
            pauseWaitForRelease |= GameInput.LMB || GameInput.RMB;
            pauseReleaseFrame = Time.frameCount;
            TouchControls.CancelGameplayTouches();
            TouchControls.HoldPanelCloseUntilRelease();
            GameInput.SuppressPrimaryUntilRelease();
        }

        /// <summary>
        /// Returns false only when the pause menu is irrelevant. Otherwise it claims the keyboard
        /// and returns true, even when no key matched.
        /// </summary>
        bool PauseKeyboardInput()
        {
            if ((!Game.Paused || settingsOpen) && !PauseMenuVisible && pausePendingAction < 0)
                return false;
            if (GameInput.Down(GameInput.K.Esc))
            {
                // Esc during the closing fade, or while unpaused with the menu still visible,
                // cancels the queued action and pauses again. Otherwise it queues action 0, which
                // PauseActivate treats as a plain resume because no case matches it.
                if (pausePendingAction >= 0 || !Game.Paused)
                {
                    pausePendingAction = -1;
                    Game.Paused = true;
                }
                else PauseQueue(0);
                return true;
            }
            if (!PauseMenuInteractive) return true;
            // Index 0 is skipped because Esc handles it. Key i queues action i, and B is an extra
            // key for action 1.
            for (int i = 1; i < PauseKeys.Length; i++)
            {
                if (GameInput.Down(PauseKeys[i]) || i == 1 && GameInput.Down(GameInput.K.B))
                {
                    PauseQueue(i);
                    return true;
                }
            }
            return true;
        }

        void PauseQueue(int action)
        {
            // The first queued action wins; later requests are ignored until TickPauseMenu clears
            // it.
            if (pausePendingAction >= 0 || !Player.I) return;
            pausePendingAction = action;
            pauseDragging = false;
            PauseConsumeContact();
            if (!ArtAssets.ValidationMode) Sfx.Play("ui", .55f, .08f);
        }

        void PauseActivate(int action)
        {
            Player p = Player.I;
            if (!p) return;
            bool guest = !Online.SignedIn;
            // Unpauses before the switch, so every action leaves the game running except 9, which
            // pauses again to open settings. In validation mode, actions 7 and 10 and the board
            // refresh are skipped.
            Game.Paused = false;
            switch (action)
            {
                case 1: invOpen = true; break;
                case 2: talentsOpen = true; break;
                case 3: mapOpen = true; break;
                case 4:
                    lbOpen = true;
                    if (!ArtAssets.ValidationMode) RefreshBoard(true);
                    break;
                case 5: featsOpen = true; break;
                case 6: helpOpen = true; break;
                case 7:
                    if (ArtAssets.ValidationMode) break;
                    if (guest) Game.ChoosingClass = true;
                    else Game.SwitchCharacter();
                    break;
                case 8: OpenSocialHub(); break;
                case 9:
                    Game.Paused = true;
                    OpenSettings(0);
                    break;
                case 10:
                    if (ArtAssets.ValidationMode) break;
                    // A guest is moved to spawn with 3 seconds of invulnerability, flagged for
                    // migration and sent back to class selection with the gate reset. A signed-in
                    // player starts the hero exit, which logs out and reopens class selection from
                    // its callback.
                    if (guest)
                    {
                        p.transform.position = World.Spawn;
                        p.invuln = 3f;
                        Online.Guest = false;
                        Game.PendingMigration = true;
                        Game.ChoosingClass = true;
                        gateStep = 0;
                        gateFocus = true;
                        Online.Status = "";
                        break;
                    }
                    Online.BeginHeroExit(() =>
                    {
                        Online.Logout();
                        Game.ChoosingClass = true;
                    });
                    break;
            }
        }

        static string HeroExitTitle57()
        {
            if (Online.SyncState == Online.ProgressSyncState.Attention) return "Unable to leave";
            return Online.SyncState == Online.ProgressSyncState.Reconnecting ? "Reconnecting..." : "Leaving...";
        }

        static string HeroExitMessage57() =>
            Online.SyncState == Online.ProgressSyncState.Reconnecting ? "Retrying automatically." : Online.HeroExitStatus;

        void DrawHeroExitSave()
        {
            if (TouchControls.Active)
            {
                DrawHeroExitSaveMobile57();
                return;
            }
            // Covers the whole virtual screen so nothing under the dialog receives input. The
            // previous wordWrap is saved and restored around the text.
            Block(new Rect(0, 0, VW, VH));
            Rect(new Rect(0, 0, VW, VH), new Color(.02f, .025f, .05f, .84f));
            var card = SeatCard(out float top);
            bool wrap = style.wordWrap;
            style.wordWrap = true;
            Text(new Rect(card.x + 30, top - 20, card.width - 60, 52), HeroExitTitle57(), 25, MhCream,
                TextAnchor.MiddleCenter, true);
            Text(new Rect(card.x + 38, top + 50, card.width - 76, 110), HeroExitMessage57(), 19, MhCream,
                TextAnchor.MiddleCenter, true);
            style.wordWrap = wrap;
            float width = Mathf.Min(300f, card.width - 60f);
            if (Button(new Rect(card.center.x - width / 2f, card.yMax - 106, width, 64), "Keep playing", 18, true))
                Online.CancelHeroExit();
            var ev = Event.current;
            // Escape cancels the exit just as the button does. Use() stops later GUI code from
            // acting on the same key.
            if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape)
            {
                ev.Use();
                Online.CancelHeroExit();
            }
        }

        void DrawHeroExitSaveMobile57()
        {
            // Unlike DrawPause, this scales by the pixel ratio alone, with no height factor, and
            // maps the virtual screen onto the safe area.
            Rect safe = ArtAssets.ValidationMode && PauseQaSafeAreaPixels.HasValue
                ? PauseQaSafeAreaPixels.Value : SafeFrame.Frame;
            float oldVH = VH, oldVW = VW, oldUi = ui;
            Matrix4x4 oldMatrix = GUI.matrix;
            Vector2 oldMouse = mouse;
            bool wrap = style.wordWrap;
            float ratio = PauseDisplayMetrics.PixelRatio;
            ui = ratio;
            VH = safe.height / ratio;
            VW = safe.width / ratio;
            GUI.matrix = Matrix4x4.TRS(safe.position, Quaternion.identity, new Vector3(ui, ui, 1f));
            // forcedScreen is in screen coordinates with the origin at the bottom, so y is flipped
            // with Screen.height before being offset by the safe area and divided by the scale.
            mouse = forcedScreen.HasValue
                ? new Vector2((forcedScreen.Value.x - safe.x) / ui, (Screen.height - forcedScreen.Value.y - safe.y) / ui)
                : Event.current.mousePosition;
            // The finally block restores wordWrap, the matrix, the scale, the virtual size and the
            // mouse even if drawing throws. It does not reset HidePanelClose.
            try
            {
                TouchControls.HidePanelClose = true;
                Block(new Rect(0, 0, VW, VH));
                Rect(new Rect(0, 0, VW, VH), new Color(.02f, .025f, .05f, .84f));
                float w = Mathf.Min(560f, VW - 24f);
                float h = Mathf.Min(252f, VH - 24f);
                var card = new Rect((VW - w) / 2f, (VH - h) / 2f, w, h);
                MhFrame(card, card.y >= 26f);
                style.wordWrap = true;
                // A short screen triggers the compact layout. For example, VH = 200 gives h = 176,
                // so padding is 12, the title is 26 high and the button sits 56 above the card
                // bottom. bodyH is clamped so it never goes negative.
                bool compact = h < 236f;
                float pad = compact ? 12f : 18f;
                float titleH = compact ? 26f : 32f;
                float buttonY = card.yMax - (compact ? 56f : 62f);
                float bodyY = card.y + pad + titleH + 8f;
                float bodyH = Mathf.Max(0f, buttonY - 12f - bodyY);
                Text(new Rect(card.x + 18, card.y + pad, card.width - 36, titleH), HeroExitTitle57(),
                    compact ? 18 : 20, MhCream, TextAnchor.MiddleCenter, true);
                Text(new Rect(card.x + 18, bodyY, card.width - 36, bodyH), HeroExitMessage57(), 16, MhCream,
                    TextAnchor.MiddleCenter, true);
                style.wordWrap = false;
                float buttonW = Mathf.Min(300f, card.width - 36f);
                if (Button(new Rect(card.center.x - buttonW / 2f, buttonY, buttonW, 44), "Keep playing", 15, true))
                    Online.CancelHeroExit();
                var ev = Event.current;
                if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape)
                {
                    ev.Use();
                    Online.CancelHeroExit();
                }
            }
            finally
            {
                style.wordWrap = wrap;
                GUI.matrix = oldMatrix;
                ui = oldUi;
                VH = oldVH;
                VW = oldVW;
                mouse = oldMouse;
            }
        }

        void DrawPause()
        {
            Player p = Player.I;
            if (!p || !PauseMenuVisible) return;
            // The unified route skips all of the coordinate remapping below.
            if (UxPauseRouted)
            {
                DrawPauseUnified(p);
                return;
            }
            float oldVH = VH, oldVW = VW, oldUi = ui;
            Matrix4x4 oldMatrix = GUI.matrix;
            Vector2 oldMouse = mouse;
            pauseSafe = ArtAssets.ValidationMode && PauseQaSafeAreaPixels.HasValue
                ? PauseQaSafeAreaPixels.Value : SafeFrame.Frame;
            float ratio = PauseDisplayMetrics.PixelRatio;
            float logicalW = pauseSafe.width / ratio;
            float logicalH = pauseSafe.height / ratio;
            // Touch devices and safe areas narrower than 700 logical units use the raw pixel
            // ratio. Otherwise the ratio is multiplied by the logical height over 1000, clamped to
            // 0.9..1.25. For example, ratio 2 with a 2400x1600 safe area gives a logical height of
            // 800, a factor of 0.9 and a scale of 1.8, so VW is about 1333.
            pauseScale = ratio * (TouchControls.Active || logicalW < 700f ? 1f : Mathf.Clamp(logicalH / 1000f, .9f, 1.25f));
            ui = pauseScale;
            VH = pauseSafe.height / ui;
            VW = pauseSafe.width / ui;
            GUI.matrix = Matrix4x4.TRS(pauseSafe.position, Quaternion.identity, new Vector3(ui, ui, 1f));
            mouse = forcedScreen.HasValue
                ? new Vector2((forcedScreen.Value.x - pauseSafe.x) / ui, (Screen.height - forcedScreen.Value.y - pauseSafe.y) / ui)
                : Event.current.mousePosition;
            try
            {
                DrawPauseContent(p);
            }
            finally
            {
                GUI.matrix = oldMatrix;
                ui = oldUi;
                VH = oldVH;
                VW = oldVW;
                mouse = oldMouse;
            }
        }
    }
}
