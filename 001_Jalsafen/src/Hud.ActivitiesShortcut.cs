/*
 * Draws and hit-tests a HUD button that opens the activities screen, animates reward icons rising
 * out of a model's mouth, and shows an app-update banner or full update screen, an ad-measurement
 * setting card and a zoomable campaign news banner. DrawActivitiesWorldShortcut is the shortcut's
 * layout pass: it writes the visual and hit rectangles and an exclusion list in frame-local
 * pixels. The public properties and pointer tests read those fields, so they describe the last
 * drawn frame. The news banner keeps zoom, pan and drag state in fields that reset whenever view
 * size, pixel ratio, locale or open time change. Textures, fonts and styles are loaded through
 * Resources on first use and cached in fields.
 */
using UnityEngine;

namespace Jalsafen
{
public partial class Hud : MonoBehaviour
{
    /// <summary>
    /// Runs on a reveal clock that starts at 0.84 s of stage time and reaches 1 at 1.46 s. For
    /// example, elapsed 1.0 gives clock ≈ 0.258, so icons are still being swallowed and drawn
    /// clipped above the mouth. Elapsed 1.15 gives clock 0.5, so the icons are already unclipped
    /// and halfway along their path.
    /// </summary>
    private void DrawActRevealIcons(Rect model, ActivitiesPreviewStage stage, PlayerClass cls)
    {
        // Drawing only on Repaint keeps layout and input passes from drawing twice. Models smaller
        // than 8 px on either side are skipped.
        if (Event.current.type != EventType.Repaint || !ActRevealUsesIcons
            || !stage || model.width < 8f || model.height < 8f) return;
        float elapsed = stage.RevealElapsed;
        float clock = Mathf.Clamp01((elapsed - 0.84f) / 0.62f);
        if (clock <= 0f) return;
        // The smoothstep curve 3c² − 2c³ gives a position blend that eases in and out, while pop
        // drives the icon's scale separately.
        float blend = clock * clock * (3f - 2f * clock);
        float pop = ActEaseOutBack(clock);
        // The mouth's vertical component is flipped with 1 − y, turning a bottom-up normalized
        // coordinate into GUI's top-down pixel space inside the model rect.
        Vector2 mouth = new Vector2(model.x + stage.MouthViewport.x * model.width,
            model.y + (1f - stage.MouthViewport.y) * model.height);
        Item[] items = actReward.items;
        int itemCount = items.Length;
        // One item gets 40% of the model width and several get 30%, both capped at 44% of the
        // height. Example: a 200×300 model with 3 items gives min(60, 132) = 60.
        float iconSize = Mathf.Min(model.width * (itemCount > 1 ? 0.30f : 0.40f), model.height * 0.44f);
        // The row sits at 30% of the height or just above the mouth, whichever is higher on
        // screen, but never so high that icons poke past the top. Continuing the example with
        // mouth.y 180: min(90, 135) = 90, then max(43.2, 90) = 90.
        float rowY = Mathf.Max(model.y + iconSize * 0.62f + 6f, Mathf.Min(model.y + model.height * 0.30f, mouth.y - iconSize * 0.75f));
        bool swallowing = clock < 0.42f;
        // In the first 42% of the clock, drawing is clipped to the area above the mouth plus 2 px,
        // so icons appear to emerge from it. Max(1, …) keeps the clip height positive.
        if (swallowing) GUI.BeginClip(new Rect(model.x, model.y, model.width,
            Mathf.Max(1f, mouth.y - model.y + 2f)));
        // GUI.BeginClip makes coordinates relative to the clip origin, so centers computed in
        // outer space are shifted back by the model position.
        Vector2 clipOffset = swallowing ? -model.position : Vector2.zero;
        // The finally block pairs GUI.EndClip with GUI.BeginClip even if a draw call throws, so
        // the GUI clip stack stays balanced.
        try
        {
            for (int i = 0; i < itemCount; i++)
            {
                Item item = items[i];
                if (item == null) continue;
                // Offsets are centered on the mouth. For 3 items, i = 0, 1, 2 gives −1, 0, 1 steps
                // of iconSize × 1.18, which is −70.8, 0 and 70.8 at size 60.
                float spacing = itemCount > 1 ? (i - (itemCount - 1) * 0.5f) * iconSize * 1.18f : 0f;
                // The bob starts only once the reveal has settled and reduced motion is off. The i
                // × UxHdZoom phase term keeps the icons out of step with each other.
                float bob = actReduced || clock < 1f ? 0f
                    : Mathf.Sin((elapsed - 1.46f) * 2.1f + i * UxHdZoom) * iconSize * 0.035f;
                Vector2 center = Vector2.LerpUnclamped(mouth, new Vector2(mouth.x + spacing, rowY), blend)
                    + new Vector2(0f, bob) + clipOffset;
                // Mathf.Lerp clamps its t, so any return above 1 from ActEaseOutBack still caps
                // the icon at iconSize. Icons start at 32% size.
                float icon = iconSize * Mathf.Lerp(0.32f, 1f, pop);
                // Alpha ramps up faster than the motion and is fully opaque from clock ≈ 0.455.
                float modelAlpha = Mathf.Clamp01(clock * 2.2f);
                Color color = item.Color;
                // Rays are skipped while clipping is active. With reduced motion their time
                // argument is fixed at 0, which freezes them.
                if (!swallowing)
                {
                    ActivitiesArt.RewardRays(new Rect(center.x - icon * 1.4f, center.y - icon * 1.4f,
                        icon * EmoteLife, icon * EmoteLife), color, actReduced ? 0f : Time.unscaledTime + i, modelAlpha);
                }
                // The target rect is rounded to whole pixels so the chamfered frame and highlight
                // line stay crisp.
                Rect target = new Rect(Mathf.Round(center.x - icon * 0.5f), Mathf.Round(center.y - icon * 0.5f),
                    Mathf.Round(icon), Mathf.Round(icon));
                // GUI.color is saved and restored so the alpha multiply applies only to this
                // icon's glow, frame and art.
                Color saved = GUI.color;
                GUI.color = new Color(saved.r, saved.g, saved.b, saved.a * modelAlpha);
                ActivitiesArt.Glow(new Rect(target.x - icon * 0.18f, target.y - icon * 0.18f,
                    target.width + icon * 0.36f, target.height + icon * 0.36f), color, 0.9f);
                ChamferBox(target, Art.Hex("0e1428"), color, Mathf.Max(2f, Mathf.Round(icon * 0.035f)));
                Rect(new Rect(target.x + 4f, target.y + 4f, target.width - 8f, 2f), new Color(1f, 1f, 1f, 0.1f));
                // Items marked anyClass are drawn with the viewer's class art, and others with
                // their own forClass art.
                Texture2D art = Icons.Item(item, item.anyClass ? cls : item.forClass);
                float box = Mathf.Round(icon * NpcPromptOutTime);
                if (art) GUI.DrawTexture(new Rect(target.x + box, target.y + box,
                    target.width - box * 2f, target.height - box * 2f), art, ScaleMode.ScaleToFit, true);
                GUI.color = saved;
                // Sparkles appear only after the reveal is complete and outside reduced motion.
                if (!swallowing && clock >= 1f && !actReduced)
                {
                    for (int s = 0; s < 4; s++)
                    {
                        // Each of the four sparkles has its own phase. t keeps only the positive
                        // half of a sine wave, and values under 0.15 are skipped, so each sparkle
                        // blinks on and off.
                        float ang = Time.unscaledTime * 1.7f + s * 1.9f + i;
                        float t = Mathf.Max(0f, Mathf.Sin(ang));
                        if (t < 0.15f) continue;
                        // Sparkles sit at quarter-turn steps (1.5708 rad) offset by 0.6 rad. Their
                        // radius breathes around 0.66 × icon, and the vertical reach is squashed
                        // to 0.82.
                        float angle = s * 1.5708f + 0.6f;
                        float radius = icon * (0.66f + 0.08f * Mathf.Sin(ang * 0.5f));
                        Diamond(center.x + Mathf.Cos(angle) * radius, center.y + Mathf.Sin(angle) * radius * 0.82f,
                            2f + t * 3f, new Color(Mathf.Lerp(color.r, 1f, 0.5f),
                            Mathf.Lerp(color.g, 1f, 0.5f), Mathf.Lerp(color.b, 1f, 0.5f), t));
                    }
                }
            }
        }
        finally { if (swallowing) GUI.EndClip(); }
    }

    /// <summary>
    /// The hit rect is stored in frame-local pixels, and adding the SafeFrame origin gives screen
    /// pixels. The value is whatever the last DrawActivitiesWorldShortcut computed.
    /// </summary>
    public Rect ActivitiesShortcutPixels
    {
        get { return new Rect(SafeFrame.Frame.position + actShortcutHit.position, actShortcutHit.size); }
    }

    public Rect ActivitiesShortcutVisualPixels
    {
        get { return new Rect(SafeFrame.Frame.position + actShortcutVisual.position, actShortcutVisual.size); }
    }

    /// <summary>
    /// Cached by the last draw: true when a pending reward was found.
    /// </summary>
    public bool ActivitiesShortcutPending
    {
        get { return actShortcutDot; }
    }

    /// <summary>
    /// Valid only when the visual rect is non-empty and lies fully inside the FrameW × FrameH
    /// frame.
    /// </summary>
    public bool ActivitiesShortcutLayoutValid
    {
        get { return actShortcutVisual.width > 0f && actShortcutVisual.height > 0f
            && actShortcutVisual.xMin >= 0f && actShortcutVisual.yMin >= 0f
            && actShortcutVisual.xMax <= FrameW && actShortcutVisual.yMax <= FrameH; }
    }

    /// <summary>
    /// Both sides are frame-local, so the test reports whether any current exclusion rect cuts into
    /// the hit area.
    /// </summary>
    public bool ActivitiesShortcutPaddingClipped
    {
        get
        {
            for (int i = 0; i < actShortcutAvoidCount; i++)
            {
                if (actShortcutHit.Overlaps(actShortcutAvoid[i])) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Builds a fresh array sized to the used count, not the backing array's length, with each rect
    /// shifted into screen pixels.
    /// </summary>
    public Rect[] ActivitiesShortcutExclusionsPixels
    {
        get
        {
            Rect[] result = new Rect[actShortcutAvoidCount];
            for (int i = 0; i < result.Length; i++)
                result[i] = new Rect(SafeFrame.Frame.position + actShortcutAvoid[i].position, actShortcutAvoid[i].size);
            return result;
        }
    }

    /// <summary>
    /// In validation mode with a fixture installed, the fixture state replaces live data. Otherwise
    /// HasPendingRewards short-circuits before the lookup. When nothing is pending, kind stays null
    /// and index 0.
    /// </summary>
    private bool ActivitiesShortcutReward(out string kind, out int index)
    {
        kind = null; index = 0;
        if (ArtAssets.ValidationMode && actShortcutFixture)
            return Activities.TryPendingReward(actFixture, Activities.ServerNow, out kind, out index);
        return Activities.HasPendingRewards
            && Activities.TryPendingReward(Activities.Current, Activities.ServerNow, out kind, out index);
    }

    /// <summary>
    /// The pending reward is read before OpenActivities so the selection can be applied after
    /// opening. Nothing is selected if the screen did not open. A kind of "attendance" turns on the
    /// calendar view and its focus flag, and any other kind turns them off.
    /// </summary>
    private void OpenActivitiesFromShortcut()
    {
        if (ActivitiesVisible) return;
        bool pending = ActivitiesShortcutReward(out string kind, out int index);
        OpenActivities();
        if (!activitiesOpen || !pending) return;
        actCalendar = kind == "attendance";
        actSelected = index;
        actSelectOnLoad = false;
        actCalendarFocusPending = actCalendar;
    }

    /// <summary>
    /// Empty rects are ignored. Once the fixed array is full, further rects are dropped without
    /// error.
    /// </summary>
    private void ActivitiesShortcutAvoid(Rect r)
    {
        if (r.width > 0f && r.height > 0f && actShortcutAvoidCount < actShortcutAvoid.Length)
            actShortcutAvoid[actShortcutAvoidCount++] = r;
    }

    /// <summary>
    /// Takes a frame-local pixel point, which must be inside the hit rect and the frame and outside
    /// every exclusion. A visible touch button overlapping the enlarged hit area therefore keeps
    /// its own touches.
    /// </summary>
    private bool ActivitiesShortcutOwnsPointer(Vector2 point)
    {
        if (!actShortcutHit.Contains(point) || !new Rect(0f, 0f, FrameW, FrameH).Contains(point)) return false;
        for (int i = 0; i < actShortcutAvoidCount; i++)
            if (actShortcutAvoid[i].Contains(point)) return false;
        return true;
    }

    public bool ActivitiesShortcutWouldHandlePointer(Vector2 screenPoint)
    {
        return ActivitiesShortcutOwnsPointer(screenPoint - SafeFrame.Frame.position);
    }

    /// <summary>
    /// Order matters. Visual and hit rects are computed first, then side placement may move them,
    /// then exclusions are rebuilt, and only then is hover tested against them. Returns whether the
    /// pointer hovers the shortcut.
    /// </summary>
    private bool DrawActivitiesWorldShortcut()
    {
        float iconSize = 50f;
        float x = VW - 318f - (TouchControls.Active ? TouchControls.StreamHudSideInset : 0f);
        float y = UxPauseSessionTitle + RegionHudMinimapOffset;
        Rect visual = new Rect(x - 60f, y + 60f, iconSize, iconSize);
        actShortcutVisual = RegionHudPixels(visual);
        // On touch devices the hit square grows to at least 44 points. Example: pixel ratio 3 with
        // a 50 px visual gives max(50, 132) = 132 px, centered on the icon.
        float hit = TouchControls.Active
            ? Mathf.Max(actShortcutVisual.width, 44f * Mathf.Max(0.1f, PauseDisplayMetrics.PixelRatio))
            : actShortcutVisual.width;
        actShortcutHit = new Rect(actShortcutVisual.center - Vector2.one * hit * 0.5f, Vector2.one * hit);
        // Both side placers receive the region-unit visual rect and a copy as the hit rect by ref.
        // The second is tried only if the first returns false. When either succeeds, the pixel
        // rects are recomputed from their results.
        Rect savedVisual = visual; Rect savedHit = savedVisual;
        bool sidePlaced = UxSidePlace(Player.I, 1, ref visual, ref savedHit)
            || UxDhudSidePlace(Player.I, 1, ref visual, ref savedHit);
        if (sidePlaced)
        {
            actShortcutVisual = RegionHudPixels(visual);
            actShortcutHit = RegionHudPixels(savedHit);
        }

        // The exclusion list is rebuilt every draw so it matches the current layout.
        actShortcutAvoidCount = 0;
        if (!sidePlaced)
        {
            // Without side placement, three nearby boxes on the same 50-unit grid are excluded so
            // the enlarged hit area cannot take pointers meant for them.
            ActivitiesShortcutAvoid(RegionHudPixels(new Rect(x - 60f, y, iconSize, iconSize)));
            ActivitiesShortcutAvoid(RegionHudPixels(new Rect(x, y, iconSize, iconSize)));
            ActivitiesShortcutAvoid(RegionHudPixels(new Rect(x - 3f, y + 57f, iconSize + 6f, iconSize + 6f)));
        }
        ActivitiesShortcutAvoid(regionHudMinimapRectPixels);
        // The totem rect is built directly in pixels by multiplying by ui, not through
        // RegionHudPixels. Its open details panel is excluded too.
        if (StreamEntryLive01)
        {
            float totemTop = (138f + RegionHudMinimapOffset) * ui;
            Vector2 size = StreamTotemArt.FitSize(ui, FrameH, totemTop, TouchControls.Active);
            ActivitiesShortcutAvoid(new Rect(Mathf.Round((VW - 266f
                - (TouchControls.Active ? TouchControls.StreamHudSideInset : 0f)) * ui - size.x),
                Mathf.Round(totemTop), Mathf.Round(size.x), Mathf.Round(size.y)));
            if (streamTotemDetails) ActivitiesShortcutAvoid(streamTotemDetailsRectPixels);
        }
        else if (!sidePlaced)
        {
            // On touch, the zone is enlarged to the 44-point minimum and converted back to region
            // units by dividing by ui. It is then clamped 4 units inside the view on both axes.
            float miniZone = TouchControls.Active
                ? Mathf.Max(50f, 44f * Mathf.Max(0.1f, PauseDisplayMetrics.PixelRatio) / ui) : 50f;
            Rect mini = new Rect(x + 50f - miniZone, 138f + RegionHudMinimapOffset, miniZone, miniZone);
            mini.x = Mathf.Clamp(mini.x, 4f, Mathf.Max(4f, VW - mini.width - 4f));
            mini.y = Mathf.Clamp(mini.y, 4f, Mathf.Max(4f, VH - mini.height - 4f));
            ActivitiesShortcutAvoid(RegionHudPixels(mini));
        }
        if (TouchControls.Active)
        {
            // Touch buttons are laid out for a 720-high frame. Example: FrameH 1440 gives native
            // 2, and a button with r 40 excludes a square of side (40 + 14) × 2 × 2 = 216 px
            // around its center.
            float native = FrameH / 720f;
            foreach (TouchControls.Btn b in TouchControls.Buttons)
            {
                if (TouchControls.Visible(b))
                {
                    float touchRadius = (b.r + 14f) * native;
                    ActivitiesShortcutAvoid(new Rect(b.c * native - Vector2.one * touchRadius,
                        Vector2.one * touchRadius * 2f));
                }
            }
        }

        // The mouse is in region units, so multiplying by ui gives frame pixels. In validation
        // mode a QA pointer, given in screen pixels, replaces it after removing the frame origin.
        Vector2 point = mouse * ui;
        if (ArtAssets.ValidationMode && ActivitiesQaPointerPixels.HasValue)
        {
            Vector2 qaPoint = ActivitiesQaPointerPixels.Value;
            Rect frame = SafeFrame.Frame;
            point = qaPoint - frame.position;
        }
        bool hover = GUI.enabled && ActivitiesShortcutOwnsPointer(point);
        // Block receives the hit rect converted back into region units.
        Block(new Rect(actShortcutHit.position / ui, actShortcutHit.size / ui));
        actShortcutDot = ActivitiesShortcutReward(out string kind, out int index);
        ActivitiesShortcutArt.Draw(visual, hover, actShortcutDot);
        if (hover) Tooltip(new Vector2(Mathf.Max(8f, visual.x - 220f), visual.yMax + 8f),
            "Activities - daily missions and attendance", ActViolet, false);
        // Opens only on a left-button click that lands on the owned pointer area.
        if (hover && clicked && clickButton == 0) OpenActivitiesFromShortcut();
        return hover;
    }

    /// <summary>
    /// Does nothing outside validation mode. It closes activities, resets the phase, installs the
    /// fixture with its busy and error values, and clears the reward, so later shortcut lookups
    /// read the fixture state.
    /// </summary>
    public void QaActivitiesShortcut(Activities.State state, bool busy = false, string error = null)
    {
        if (!ArtAssets.ValidationMode) return;
        CloseActivities(); actPhase = 0f;
        actShortcutFixture = true; actFixture = state;
        actFixturePending = busy; actFixtureError = error;
        actReward = null;
    }
    #region Update required notice
    /// <summary>
    /// Checks run in priority order: unavailable draws nothing, and required, downloading or ready
    /// shows the full screen even after dismissal. A dismissed optional update draws nothing, and
    /// otherwise the top banner is drawn.
    /// </summary>
    private void DrawAppUpdate()
    {
        if (!AppUpdate.Available) return;
        if (AppUpdate.Required || AppUpdate.Downloading || AppUpdate.Ready) { DrawUpdateScreen(); return; }
        if (AppUpdate.Dismissed) return;
        // The panel width is capped at UxSdH and leaves at least 20 units of margin on each side.
        float panelW = Mathf.Min(UxSdH, VW - 40f);
        float panelH = 74f;
        Rect panel = new Rect((VW - panelW) / 2f, 14f, panelW, panelH);
        Rect(new Rect(panel.x + 4f, panel.y + 6f, panel.width, panel.height), new Color(0f, 0f, 0f, 0.5f));
        Rect(panel, MhNavy); Frame(panel, MhBronze, 3f);
        Frame(new Rect(panel.x + 6f, panel.y + 6f, panel.width - UxSdSep, panel.height - UxSdSep), MhLine, 1f);
        PixelFont.Draw(panel.x + MobileTrackDivider + UxDhudWing, panel.y + 22f, "NEW VERSION", 2.2f, Art.Hex("ffd34a"), true, true, true);
        Text(new Rect(panel.x + MobileTrackDivider, panel.y + 40f, 320f, 24f), "v" + AppUpdate.Version + " is out - update the app", 15, MhCream, TextAnchor.MiddleLeft, true);
        Rect dl = new Rect(panel.xMax - 250f, panel.y + 14f, 200f, 46f);
        // Pressing the button requests the wallpaper and then starts the download.
        if (ClassGoButton(dl, "UPDATE NOW", true))
        {
            AppUpdate.WantWallpaper();
            AppUpdate.Download();
        }
        Rect x = new Rect(panel.xMax - 42f, panel.y + 22f, UxHdAccount, UxHdAccount);
        // Dismissed hides only this banner. The required and in-progress checks above run first,
        // so those states still show the full screen.
        if (ClassQuietButton(x, "X")) AppUpdate.Dismissed = true;
    }

    private void DrawAppUpdateRequired() { DrawUpdateScreen(); }

    /// <summary>
    /// Full update screen: wallpaper behind the whole page, its story
    /// told in words, and one big button. Replaces the tiny bar for the
    /// required and in-progress states.
    /// </summary>
    private void DrawUpdateScreen()
    {
        // The wallpaper is requested every frame. Until it is available, only the dark fill shows.
        AppUpdate.WantWallpaper();
        Rect(new Rect(0f, 0f, VW, VH), Art.Hex("07060d"));
        Texture2D wall = AppUpdate.Wallpaper;
        if (wall)
        {
            // The image is cover-fitted and slowly zoomed between 1.04 and 1.10. Example: a
            // 1920×1080 image in a 1280×1024 view at zoom 1.04 gives pw = 1820.4 × 1.04 ≈ 1893 and
            // ph ≈ 1065. That matches VH × zoom, so the picture is centered and cropped at the
            // sides.
            float ar = (float)wall.width / wall.height;
            float zoom = 1.04f + Mathf.PingPong(Time.unscaledTime / MobileTrackDivider, 1f) * 0.06f;
            float pw = Mathf.Max(VW, VH * ar) * zoom;
            float ph = pw / ar;
            // Guarantees vertical coverage when width alone would leave the image too short.
            if (ph < VH * zoom) { ph = VH * zoom; pw = ph * ar; }
            GUI.DrawTexture(new Rect((VW - pw) / 2f, (VH - ph) / 2f, pw, ph), wall, ScaleMode.StretchToFill);
        }
        // Dark at the bottom so the words stay readable.
        for (int i = 0; i < VipGlyphSize07; i++)
        {
            // Bands start at 45% of the height, each covering 1/23 of the lower 55% plus 1 px of
            // overlap to avoid seams. Alpha rises quadratically toward 0.93.
            float k = i / 23f;
            Rect(new Rect(0f, VH * (0.45f + 0.55f * k), VW, VH * 0.55f / 23f + 1f),
                new Color(0.027f, 0.024f, 0.05f, Mathf.Lerp(0f, 0.93f, k * k)));
        }

        float left = Mathf.Max(28f, VW * 0.05f);
        float w = Mathf.Min(UxSdH, VW - left * 2f);
        float y = VH - 250f;
        // Clamping keeps an out-of-range Scene value from indexing past SceneNames.
        int scene = Mathf.Clamp(AppUpdate.Scene, 0, AppUpdate.SceneNames.Length - 1);
        // The "required" wording appears only when no download is underway or finished.
        bool required = AppUpdate.Required && !AppUpdate.Downloading && !AppUpdate.Ready;
        Rect(new Rect(left, y + 4f, 8f, 8f), Art.Hex("b77bff"));
        Text(new Rect(left + UxPauseSessionTitle, y - 4f, w, 22f),
            required ? "UPDATE REQUIRED" : "UPDATING THE APP  ·  v" + AppUpdate.Version,
            14, Art.Hex("c9b6f2"), TextAnchor.MiddleLeft, true);
        PixelFont.Draw(left, y + MobileTrackDivider, AppUpdate.SceneNames[scene], 3.2f, Art.Hex("f3e6c4"), false, true, true);
        Text(new Rect(left, y + UxSdBar, w, 24f), AppUpdate.SceneRegions[scene], 18, Art.Hex("cfc4e6"), TextAnchor.MiddleLeft, true);

        Rect bar = new Rect(left, y + 108f, w, UxHdAccount);
        // A ready update forces a full bar, while a download shows clamped progress.
        if (AppUpdate.Downloading || AppUpdate.Ready) DrawCrystalBar(bar, AppUpdate.Ready ? 1f : Mathf.Clamp01(AppUpdate.Progress));
        // Ready takes precedence over downloading, which takes precedence over the too-old
        // message. Progress 0.456 shows "DOWNLOADING 46%".
        string status = AppUpdate.Ready ? "READY - TAP INSTALL NOW"
            : AppUpdate.Downloading ? "DOWNLOADING " + Mathf.RoundToInt(Mathf.Clamp01(AppUpdate.Progress) * 100f) + "%"
            : "This version of the app is too old to play online.";
        Text(new Rect(left, y + 152f, w * 0.6f, 24f), status, 16, Art.Hex("ffd34a"), TextAnchor.MiddleLeft, true);
        Text(new Rect(left, y + 178f, w, 22f), "Your heroes stay with your account.", 14, Art.Hex("b9aed2"), TextAnchor.MiddleLeft, true);

        // The button is hidden during download. When ready its label changes, but it calls the
        // same Download method.
        if (!AppUpdate.Downloading)
        {
            Rect b = new Rect(left + w - 300f, y + UxDhudWing, 300f, 58f);
            if (ClassGoButton(b, AppUpdate.Ready ? "INSTALL NOW" : "UPDATE NOW", true)) AppUpdate.Download();
        }
        // Marks the pointer as over UI on every frame this screen is drawn.
        MouseOverUI = true;
    }

    /// <summary>A crystal-flavoured progress bar: glowing core with a sweep of light.</summary>
    private void DrawCrystalBar(Rect r, float p)
    {
        // Expects p from 0 to 1, and both callers clamp it. The fill width is the inner width × p.
        Rect(new Rect(r.x - 3f, r.y - 3f, r.width + 6f, r.height + 9f), Art.Hex("07040e"));
        Rect(r, Art.Hex("e9dcc0"));
        Rect(new Rect(r.x, r.y, r.width, 2f), Art.Hex("fff6e0"));
        Rect(new Rect(r.x, r.yMax - 3f, r.width, 3f), Art.Hex("a8916a"));
        Rect inner = new Rect(r.x + 4f, r.y + 4f, r.width - 8f, r.height - 8f);
        Rect(inner, Art.Hex("160f2e"));
        float fill = inner.width * p;
        Rect(new Rect(inner.x, inner.y, fill, inner.height), Art.Hex("6a3ad8"));
        Rect(new Rect(inner.x, inner.y, fill, inner.height * 0.6f), Art.Hex("9a62ff"));
        Rect(new Rect(inner.x, inner.y, fill, inner.height * NpcFadeInTime), Art.Hex("d6b8ff"));
        if (fill > 8f)
        {
            // The sweep travels across the filled part and is clamped to [0, fill − 6] so the 6 px
            // highlight never leaves the fill. It is skipped when fill is 8 px or less.
            float sweep = Mathf.Repeat(Time.unscaledTime * 0.55f, 1f) * (fill + 40f) - UxHdAccount;
            Rect(new Rect(inner.x + Mathf.Clamp(sweep, 0f, fill - 6f), inner.y, 6f, inner.height),
                new Color(1f, 1f, 1f, 0.35f));
        }
        // Draws a diamond gem at the fill edge out of 1 px rows: a dark outline of radius 11 with
        // 3 px padding, then a radius-9 body with a violet core where |dy| < 5 and the half-width
        // exceeds 4.
        Vector2 g = new Vector2(inner.x + fill, r.center.y);
        for (int dy = -11; dy <= 11; dy++)
        {
            float rx = 11 - Mathf.Abs(dy);
            Rect(new Rect(g.x - rx - 3f, g.y + dy, rx * 2f + 6f, 1f), Art.Hex("07040e"));
        }
        for (int dy = -9; dy <= 9; dy++)
        {
            float rx = 9 - Mathf.Abs(dy);
            Rect(new Rect(g.x - rx, g.y + dy, rx * 2f, 1f),
                Mathf.Abs(dy) < 5 && rx > 4f ? Art.Hex("b77bff") : Art.Hex("f3e6c4"));
        }
    }
    #endregion

    #region Campaign measurement switch
    private void DrawCampaignMeasurementSettings(Rect card, Color accent)
    {
        // While system permission is needed, an informational card replaces the toggle.
        if (CoreAppsFlyer.NeedsSystemPermission)
        {
            MCard(card, "Ad measurement",
                "Allow DrariRa in the Tracking section of iOS Settings.", accent, -1f, 0f);
            return;
        }

        // The state is read before drawing, and a press sets the opposite value.
        bool on = CoreAppsFlyer.Enabled;
        if (MSwitchCard(card, "Ad measurement",
                "Measures installs and sign-ups from ads (AppsFlyer).", on, accent, 0f))
            CoreAppsFlyer.SetEnabled(!on);
    }

    private void ResetAuraNewsArtwork11()
    {
        auraNewsZoom11 = 1f;
        auraNewsPan11 = Vector2.zero;
        auraNewsDrag11 = false;
    }

    /// <summary>
    /// A compact layout delegates to the mobile banner. Any change in view size, pixel ratio,
    /// locale or open time resets zoom and pan, so each opening starts unzoomed.
    /// </summary>
    private void DrawAuraNewsArtwork11(bool compact)
    {
        if (compact)
        {
            DrawAuraNewsMobile11();
            return;
        }
        float density = PauseDisplayMetrics.PixelRatio;
        Vector2 view = new Vector2(VW, VH);
        if (auraNewsView11 != view || auraNewsDensity11 != density
            || auraNewsLocale11 != Loc.Pt || auraNewsArtOpened11 != vipNewsOpenedAt)
        {
            ResetAuraNewsArtwork11();
            auraNewsView11 = view;
            auraNewsDensity11 = density;
            auraNewsLocale11 = Loc.Pt;
            auraNewsArtOpened11 = vipNewsOpenedAt;
        }
        // The drag is dropped when the window loses focus or the pointer is no longer held, so a
        // release missed outside the window cannot leave a drag stuck.
        if (!Application.isFocused || !GameInput.UiPointerHeld) auraNewsDrag11 = false;

        Texture2D source;
        if (Loc.Pt)
        {
            if (!auraNewsArtPt11)
                auraNewsArtPt11 = Resources.Load<Texture2D>("JalsafenArt/AuraEntry11/banner-pt");
            source = auraNewsArtPt11;
        }
        else
        {
            if (!auraNewsArtEn11)
                auraNewsArtEn11 = Resources.Load<Texture2D>("JalsafenArt/AuraEntry11/banner-en");
            source = auraNewsArtEn11;
        }

        // Calculate returns a clamped pan, which is written back so the stored pan stays in range.
        var layout = AuraNewsLayout11.Calculate(VW, VH, ui, density,
            auraNewsZoom11, auraNewsPan11, compact);
        auraNewsPan11 = layout.Pan;
        if (!source)
        {
            DrawAuraNewsMissingArtwork11(layout);
            RecordAuraNewsArtwork11(layout, false);
            return;
        }

        GUI.DrawTextureWithTexCoords(layout.Visible, source, layout.SourceUv, true);
        RecordAuraNewsArtwork11(layout, true);
        // Zoomed views use native buttons at sticky rects, and unzoomed views use hotspots over
        // the artwork's layout rects. Each choice dismisses the news with its own reason id and
        // returns at once.
        if (layout.Zoomed)
        {
            if (AuraNewsNativeButton11("primary", layout.StickyPrimary, "VIEW AURA", true))
            {
                DismissVipNews("aura05");
                return;
            }
            if (AuraNewsNativeButton11("dismiss", layout.StickyDismiss, "NOT NOW", false))
            {
                DismissVipNews("dismiss");
                return;
            }
            if (AuraNewsNativeButton11("close", layout.StickyClose, "X", false))
            {
                DismissVipNews("close");
                return;
            }
        }
        else
        {
            if (AuraNewsArtworkTarget11("primary", layout.Primary))
            {
                DismissVipNews("aura05");
                return;
            }
            if (AuraNewsArtworkTarget11("dismiss", layout.Dismiss))
            {
                DismissVipNews("dismiss");
                return;
            }
            if (AuraNewsArtworkTarget11("close", layout.Close))
            {
                DismissVipNews("close");
                return;
            }
        }
        // Zoom moves in steps 1 → 2.5 → 3.5 and back. The 2.49 and 2.51 thresholds compare against
        // 2.5 with float tolerance.
        if (layout.ShowZoom)
        {
            if (AuraNewsNativeButton11("zoom-in", layout.ZoomIn, "+", true))
            {
                SetAuraNewsZoom11(auraNewsZoom11 < 2.49f ? 2.5f : 3.5f);
                return;
            }
            if (layout.Zoomed && AuraNewsNativeButton11("zoom-out", layout.ZoomOut, "-",
                    false))
            {
                SetAuraNewsZoom11(auraNewsZoom11 > 2.51f ? 2.5f : 1f);
                return;
            }
        }

        Event e = Event.current;
        if (VipNewsReviewActive) return;
        // Wheel up zooms in and wheel down zooms out, but only once interaction is ready. The
        // event is consumed either way so the wheel does nothing else while over the viewport.
        if (e.type == EventType.ScrollWheel && layout.Viewport.Contains(mouse))
        {
            if (AuraNewsInteractionReady11())
                SetAuraNewsZoom11(e.delta.y < 0f
                    ? (auraNewsZoom11 < 2.49f ? 2.5f : 3.5f)
                    : (auraNewsZoom11 > 2.51f ? 2.5f : 1f));
            e.Use();
            return;
        }
        if (!layout.Zoomed) return;
        // A drag records its start point and pan. Each drag event applies the total mouse delta to
        // that start pan and reclamps it through Calculate.
        if (e.type == EventType.MouseDown && e.button == 0
            && layout.Viewport.Contains(mouse) && AuraNewsInteractionReady11())
        {
            auraNewsDrag11 = true;
            auraNewsDragAt11 = mouse;
            auraNewsDragPan11 = auraNewsPan11;
            e.Use();
        }
        else if (auraNewsDrag11 && e.type == EventType.MouseDrag)
        {
            auraNewsPan11 = auraNewsDragPan11 + mouse - auraNewsDragAt11;
            auraNewsPan11 = AuraNewsLayout11.Calculate(VW, VH, ui, density,
                auraNewsZoom11, auraNewsPan11, compact).Pan;
            e.Use();
        }
        else if (e.type == EventType.MouseUp || e.type == EventType.Ignore)
        {
            auraNewsDrag11 = false;
        }
    }

    /// <summary>
    /// Input is ignored for 0.26 s after the news opens and while waiting for the opening press to
    /// be released.
    /// </summary>
    private bool AuraNewsInteractionReady11()
    {
        return vipNewsOpen && !vipNewsWaitRelease
            && Time.unscaledTime - vipNewsOpenedAt >= 0.26f;
    }

    /// <summary>
    /// Zoom is clamped to 1–3.5, and any zoom change recenters the pan and ends a drag.
    /// </summary>
    private void SetAuraNewsZoom11(float zoom)
    {
        auraNewsZoom11 = Mathf.Clamp(zoom, 1f, 3.5f);
        auraNewsPan11 = Vector2.zero;
        auraNewsDrag11 = false;
    }

    /// <summary>
    /// Records the target, draws a gold outline while hovered and reports a click.
    /// </summary>
    private bool AuraNewsArtworkTarget11(string id, Rect target)
    {
        NewsRecordButton(id, target);
        if (target.Contains(mouse))
            VF(target, new Color(1f, 0.88f, 0.55f, 0.65f),
                Mathf.Max(1f, 0.8f * PauseDisplayMetrics.PixelRatio / ui));
        return NewsClick(target);
    }

    private bool AuraNewsNativeButton11(string id, Rect target, string label,
        bool violet)
    {
        bool hover = target.Contains(mouse);
        ClassSelectionArt03.DrawButton(target, violet, hover ? 1 : 0, false, true);
        // Label size follows the device pixel ratio, divided by ui because drawing happens in
        // scaled units.
        float fontSize = 16f * PauseDisplayMetrics.PixelRatio / ui;
        VipText(new Rect(target.x + 6f, target.y, target.width - UxSdSep, target.height),
            label, fontSize, violet ? VIvory : VInk, true, TextAnchor.MiddleCenter, false, false);
        NewsRecordButton(id, target);
        return NewsClick(target);
    }

    /// <summary>
    /// Runtime fallback when the campaign artwork is missing.
    /// </summary>
    private void DrawAuraNewsMissingArtwork11(AuraNewsLayout11.Layout layout)
    {
        // Fills the whole viewport and places two equal half-width buttons along its bottom edge,
        // each sized to the layout's minimum hit height.
        Rect r = layout.Viewport;
        VR(r, Art.Hex("10172e"));
        VF(r, VGold, 1f);
        VipText(new Rect(r.x + 16f, r.y + 16f, r.width - 32f, MobileTouch * layout.Unit),
            "VIP AURA", 22f * layout.Unit, VIvory, true, TextAnchor.UpperLeft, false, false);
        float width = (r.width - 24f * layout.Unit) * 0.5f;
        float y = r.yMax - layout.MinimumHit - 8f * layout.Unit;
        Rect primary = new Rect(r.x + 8f * layout.Unit, y, width, layout.MinimumHit);
        Rect dismiss = new Rect(primary.xMax + 8f * layout.Unit, y, width, layout.MinimumHit);
        if (AuraNewsNativeButton11("primary", primary, "VIEW AURA", true))
        {
            DismissVipNews("aura05");
            return;
        }
        if (AuraNewsNativeButton11("dismiss", dismiss, "NOT NOW", false))
            DismissVipNews("dismiss");
    }

    private void RecordAuraNewsArtwork11(AuraNewsLayout11.Layout layout, bool ready)
    {
    }
    #endregion

    #region Campaign mobile banner
    /// <summary>
    /// Textures are reloaded whenever their fields are empty. Fonts and styles are built once,
    /// guarded by the body style. The title and quiet styles copy the body style with only the font
    /// changed.
    /// </summary>
    private void LoadAuraNewsMobile11()
    {
        if (!auraNewsMobileFrame12)
            auraNewsMobileFrame12 = Resources.Load<Texture2D>("JalsafenArt/AuraEntry11/mobile-frame12");
        if (!auraNewsMobileHero12)
            auraNewsMobileHero12 = Resources.Load<Texture2D>("JalsafenArt/AuraEntry11/mobile-hero12");
        if (!auraNewsArtPt11)
            auraNewsArtPt11 = Resources.Load<Texture2D>("JalsafenArt/AuraEntry11/banner-pt");
        if (auraNewsMobileBody11 != null) return;

        auraNewsMobileFonts11[0] = Resources.Load<Font>("JalsafenArt/VipNews02/Tinos-Bold");
        auraNewsMobileFonts11[1] = Resources.Load<Font>("JalsafenArt/VipNews02/AlfaSlabOne-Regular");
        auraNewsMobileFonts11[2] = Resources.Load<Font>("JalsafenArt/VipNews02/Tinos-Regular");
        auraNewsMobileBody11 = new GUIStyle(GUI.skin.label)
        {
            font = auraNewsMobileFonts11[0],
            padding = new RectOffset(),
            margin = new RectOffset(),
            clipping = TextClipping.Clip,
            richText = false,
            wordWrap = false
        };
        auraNewsMobileTitle11 = new GUIStyle(auraNewsMobileBody11)
        {
            font = auraNewsMobileFonts11[1]
        };
        auraNewsMobileQuiet12 = new GUIStyle(auraNewsMobileBody11)
        {
            font = auraNewsMobileFonts11[2]
        };
    }
    #endregion


}
}
