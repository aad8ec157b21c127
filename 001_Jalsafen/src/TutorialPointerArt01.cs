/*
 * Draws a tutorial direction pointer, a waypoint marker and a distance plaque with Unity's
 * immediate-mode GUI, taking both markers from one texture atlas in Resources. Resolve loads the
 * atlas and the optional glow shader on first use and caches the result, and Reset clears that
 * cache when a play session starts. The draw methods paint only during Repaint events and restore
 * GUI.matrix and GUI.color when they finish. Footprint and EffectBounds work out layout sizes in
 * advance, and MeasureDistance and DrawDistance share one cached style and one GUIContent.
 */
using Jalsafen;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace Jalsafen {
public static partial class TutorialPointerArt01 {
private const string ResourcePath = "JalsafenArt/TutorialPointer01/markers";
/// <summary>
/// Equals the pointer crop's aspect ratio, 780/694, and also 44/39.148716, the pointer's nominal
/// width over its height.
/// </summary>
public const float PointerAspect = 1.1239194f;
public const float HaloCss = 3f;
public const float MotionCss = 2f;
/// <summary>
/// Resolve rejects any atlas of another size, and Sprite divides crop pixels by these values to get
/// texture coordinates.
/// </summary>
private const int AtlasWidth = 1536, AtlasHeight = 1024;
static Texture2D markers;
static Material effectMaterial;
static Font bodyFont;
static GUIStyle distanceStyle;
/// <summary>
/// resolved means a load was attempted, even if it failed; ready means the atlas and both crops
/// passed validation.
/// </summary>
static bool resolved, ready;

/// <summary>
/// Runs when a play session starts, so objects cached from an earlier session are dropped and
/// loaded again; edit mode needs DestroyImmediate because Destroy is only allowed while playing.
/// </summary>
[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
static void Reset() {
if (effectMaterial) {
if (Application.isPlaying) Object.Destroy(effectMaterial);
else Object.DestroyImmediate(effectMaterial);
}
effectMaterial = null; markers = null; bodyFont = null; distanceStyle = null;
resolved = ready = false; Caption.text = string.Empty;
}

static bool ValidCrop(Rect r) { return r.width > 0 && r.height > 0 && r.xMin >= 0 && r.yMin >= 0 && r.xMax <= AtlasWidth && r.yMax <= AtlasHeight; }
/// <summary>
/// Loads the marker atlas once; the pointer is ready only when the atlas has its authored size and
/// both crops lie inside it. The glow effect needs its shader as well, and is simply left off
/// without it.
/// </summary>
static void Resolve() {
if (resolved) return;
// Set before loading so a missing or invalid atlas is not searched for again on every call.
resolved = true;
markers = Resources.Load<Texture2D>(ResourcePath);
ready = markers && markers.width == AtlasWidth && markers.height == AtlasHeight && ValidCrop(PointerCropPixels) && ValidCrop(WaypointCropPixels);
if (!ready) return;
Shader shader = Shader.Find("Jalsafen/TutorialPointer01");
// Without the shader effectMaterial stays null, so EffectsReady is false and only the plain sprite
// is drawn.
if (shader) effectMaterial = new Material(shader) { name = "TutorialPointer01" };
}
public static bool Ready { get { Resolve(); return ready; } }
public static bool EffectsReady { get { Resolve(); return ready && effectMaterial; } }
public static bool EffectsEnabled { get { return EffectsReady; } }

/// <summary>
/// Returns a pixel size for a marker: the nominal art size plus 2×HaloCss, rotated for the pointer,
/// with 4 extra units of height. For example, direction (1,1) at scale 1 gives 50×45.15 rotated to
/// 67.28×67.28, which rounds up to (68, 72). A zero direction normalizes to zero and collapses the
/// pointer's width and height to 0.
/// </summary>
public static Vector2 Footprint(bool waypoint, Vector2 direction, float scale) {
float width = waypoint ? 24f : 44f, height = waypoint ? 34f : 39.148716f;
width += 6f; height += 6f;
if (!waypoint) {
direction.Normalize();
float dw = Mathf.Abs(direction.x), dh = Mathf.Abs(direction.y), nw = width * dw + height * dh;
height = width * dh + height * dw; width = nw;
}
return new Vector2(Mathf.Ceil(width * scale), Mathf.Ceil((height + 4f) * scale));
}

public static Rect EffectBounds(Rect r, Vector2 direction, bool waypoint) {
// One unit is the rect's width over 44 for the pointer, or its height over 34 for the waypoint,
// matching the nominal sizes in Footprint.
Rect crop = Fit(r, waypoint ? WaypointCropPixels : PointerCropPixels); float css = waypoint ? r.height / 34f : r.width / 44f;
float cssWidth = crop.width + 6f * css, cssHeight = crop.height + 6f * css;
if (!waypoint) {
direction.Normalize(); float dw = Mathf.Abs(direction.x), dh = Mathf.Abs(direction.y), width = cssWidth * dw + cssHeight * dh;
cssHeight = cssWidth * dh + cssHeight * dw; cssWidth = width;
}
return new Rect(r.center.x - cssWidth * .5f, r.center.y - cssHeight * .5f, cssWidth, cssHeight);
}

/// <summary>
/// The quad's corners run counter-clockwise with y up, so an interior point gives a non-negative
/// cross product on all four edges; points on an edge count as inside.
/// </summary>
static bool CrystalQuad(Vector2 p, Vector2 a, Vector2 b, Vector2 c, Vector2 d) {
return CrystalEdge(p, a, b) >= 0 && CrystalEdge(p, b, c) >= 0 && CrystalEdge(p, c, d) >= 0 && CrystalEdge(p, d, a) >= 0;
}
static float CrystalEdge(Vector2 p, Vector2 a, Vector2 b) {
return (b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x);
}
/// <summary>
/// p is in 0–1 sprite coordinates and is tested against fixed quads: one for the waypoint, two for
/// the pointer.
/// </summary>
public static bool IsCrystalSample01(Vector2 p, bool waypoint) {
if (waypoint) return CrystalQuad(p, new Vector2(.501f, .171f), new Vector2(.745f, .449f), new Vector2(.501f, .747f), new Vector2(.248f, .447f));
return CrystalQuad(p, new Vector2(.621f, .268f), new Vector2(.692f, .494f), new Vector2(.621f, .723f), new Vector2(.209f, .49f))
|| CrystalQuad(p, new Vector2(.846f, .421f), new Vector2(.915f, .5f), new Vector2(.842f, .579f), new Vector2(.777f, .497f));
}

/// <summary>
/// Layout and input events draw nothing.
/// </summary>
static bool Paint(Rect r) { return Event.current != null && Event.current.type == EventType.Repaint && r.width > 0 && r.height > 0; }
/// <summary>
/// Each component is the length of one GUI-matrix basis column, the number of framebuffer pixels
/// per GUI unit, clamped so later divisions never divide by zero.
/// </summary>
static Vector2 PhysicalScale() {
Matrix4x4 m = GUI.matrix; return new Vector2(Mathf.Max(.0001f, Mathf.Sqrt(m.m00 * m.m00 + m.m10 * m.m10)),
Mathf.Max(.0001f, Mathf.Sqrt(m.m01 * m.m01 + m.m11 * m.m11)));
}
static Rect Fit(Rect r, Rect crop) {
Vector2 scale = PhysicalScale();
// Unity's GUI matrix scales logical UI units to framebuffer pixels. Dividing by y/x
// restores the crop's physical aspect before fitting.
float aspect = crop.width / crop.height * scale.y / scale.x;
float width = Mathf.Min(r.width, r.height * aspect), height = width / aspect;
return new Rect(r.center.x - width * .5f, r.center.y - height * .5f, width, height);
}
static void Sprite(Rect r, Rect crop, float phaseSeconds, bool waypoint, float scale) {
Color old = GUI.color; GUI.color = new Color(1, 1, 1, old.a);
// Crops are measured from the atlas's top edge, and texture coordinates from the bottom, hence the
// flip; the pointer crop's v starts at 1 − 868/1024 ≈ 0.152.
Rect texCoords = new Rect(crop.x / AtlasWidth, 1f - crop.yMax / AtlasHeight, crop.width / AtlasWidth, crop.height / AtlasHeight);
GUI.DrawTextureWithTexCoords(r, markers, texCoords, true);
if (EffectsEnabled) {
float haloCss = HaloCss * scale;
effectMaterial.SetVector(CropId, new Vector4(texCoords.x, texCoords.y, texCoords.width, texCoords.height));
effectMaterial.SetVector(SizeId, new Vector4(r.width / scale, r.height / scale, HaloCss, 0f));
effectMaterial.SetFloat(PhaseId, phaseSeconds);
effectMaterial.SetFloat(KindId, waypoint ? 1 : 0);
// Widens the UV window in proportion to the halo added around r, so the larger effect quad samples
// the art at the same scale as the sprite.
float sampleExpandX = haloCss / r.width * texCoords.width;
float sampleExpandY = haloCss / r.height * texCoords.height;
Rect sampleBounds = new Rect(texCoords.x - sampleExpandX, texCoords.y - sampleExpandY,
texCoords.width + 2f * sampleExpandX, texCoords.height + 2f * sampleExpandY);
Graphics.DrawTexture(new Rect(r.x - haloCss, r.y - haloCss, r.width + haloCss * 2f, r.height + haloCss * 2f),
markers, sampleBounds, 0, 0, 0, 0, GUI.color, effectMaterial, 0);
}
GUI.color = old;
}

public static void DrawPointer(Rect r, Vector2 direction, Color accent, float phaseSeconds) {
// A near-zero direction has no defined angle, so nothing is drawn.
if (!Paint(r) || !Ready || direction.sqrMagnitude < 1e-6f) return;
Rect sprite = Fit(r, PointerCropPixels);
Matrix4x4 oldMatrix = GUI.matrix; Color oldColor = GUI.color;
// Direction (−1, 0) gives angle 0, so the unrotated sprite is the one shown for that direction.
float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg - 180f;
Vector3 pivot = new Vector3(r.center.x, r.center.y, 0);
try {
// Rotates about the rect's centre, applied after the existing matrix so any outer scaling is kept.
GUI.matrix = oldMatrix * Matrix4x4.TRS(pivot, Quaternion.Euler(0, 0, angle), Vector3.one) * Matrix4x4.Translate(-pivot);
Sprite(sprite, PointerCropPixels, phaseSeconds, false, r.width / 44f);
// A short accent bar along the sprite's bottom edge near its right end, at most 2 units tall,
// turning with the sprite.
float lineWidth = sprite.width * .10f, lineHeight = Mathf.Min(2f, sprite.height * .035f);
accent.a *= .75f; Quad(new Rect(sprite.xMax - lineWidth * 1.5f, sprite.yMax - lineHeight, lineWidth, lineHeight), accent);
} finally { GUI.matrix = oldMatrix; GUI.color = oldColor; }
}

public static void DrawWaypoint(Rect r, Color accent, float phaseSeconds) {
if (!Paint(r) || !Ready) return;
Rect sprite = Fit(r, WaypointCropPixels); Color old = GUI.color;
try {
// The waypoint is never rotated; its unit comes from its height, 34 nominal units.
Sprite(sprite, WaypointCropPixels, phaseSeconds, true, r.height / 34f);
float width = sprite.width * .28f, height = Mathf.Min(2f, sprite.height * .025f);
accent.a *= .75f; Quad(new Rect(sprite.center.x - width * .5f, sprite.yMax - height, width, height), accent);
} finally { GUI.color = old; }
}

/// <summary>
/// Built once; every state gets CaptionInk, so hover or focus never changes the text colour.
/// </summary>
static GUIStyle DistanceStyle() {
if (distanceStyle != null) return distanceStyle;
bodyFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
distanceStyle = new GUIStyle { font = bodyFont, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter,
wordWrap = false, richText = false, clipping = TextClipping.Clip, padding = new RectOffset(),
margin = new RectOffset(), border = new RectOffset() };
distanceStyle.normal.textColor = CaptionInk; distanceStyle.hover.textColor = CaptionInk;
distanceStyle.active.textColor = CaptionInk; distanceStyle.focused.textColor = CaptionInk;
distanceStyle.onNormal.textColor = CaptionInk; distanceStyle.onHover.textColor = CaptionInk;
distanceStyle.onActive.textColor = CaptionInk; distanceStyle.onFocused.textColor = CaptionInk;
return distanceStyle;
}
/// <summary>
/// Keeps text at least 13 framebuffer pixels tall: at scaleY 2, a requested size of 5 becomes
/// ceil(6.5) = 7.
/// </summary>
static int DistanceFontSize(float requested, float scaleY) {
return Mathf.Max(Mathf.CeilToInt(13f / scaleY), Mathf.RoundToInt(requested));
}
/// <summary>
/// Uses the same padding as DrawDistance, 5 units each side and 3 above and below, with a 40×24
/// minimum; units grow with font size / 13. Overwrites Caption.text.
/// </summary>
public static Vector2 MeasureDistance(string text, float fontSize) {
Vector2 scale = PhysicalScale(); GUIStyle style = DistanceStyle();
style.fontSize = DistanceFontSize(fontSize, scale.y);
Caption.text = text ?? string.Empty; Vector2 label = style.CalcSize(Caption);
float unit = Mathf.Max(1, fontSize / 13f);
return new Vector2(Mathf.Max(40f * unit / scale.x, label.x + 10f * unit / scale.x),
Mathf.Max(24f * unit / scale.y, label.y + 6f * unit / scale.y));
}

static readonly Rect PointerCropPixels = new Rect(69, 174, 780, 694);
static readonly Rect WaypointCropPixels = new Rect(996, 215, 427, 604);
static readonly Color PlaqueEdge = new Color(.07f, .07f, .13f, .98f), PlaqueRim = new Color(.37f, .30f, .52f, .98f);
static readonly Color PlaqueFill = new Color(.035f, .05f, .10f, .97f);
static readonly Color CaptionInk = new Color(1, .96f, .88f, 1);
/// <summary>
/// Shared by MeasureDistance and DrawDistance; each call overwrites its text.
/// </summary>
static readonly GUIContent Caption = new GUIContent();
static readonly int CropId = Shader.PropertyToID("_Crop");
static readonly int SizeId = Shader.PropertyToID("_Size");
static readonly int PhaseId = Shader.PropertyToID("_Phase");
static readonly int KindId = Shader.PropertyToID("_Kind");
public static void DrawDistance(Rect r, string text, Color accent, float fontSize) {
if (!Paint(r) || string.IsNullOrEmpty(text)) return;
Vector2 scale = PhysicalScale();
GUIStyle style = DistanceStyle(); int minimumFont = Mathf.CeilToInt(13f / scale.y);
style.fontSize = DistanceFontSize(fontSize, scale.y); Caption.text = text;
// x2 and y2 are one unit converted to GUI coordinates by dividing out the physical scale.
float unit = Mathf.Max(1, fontSize / 13f); float x2 = unit / scale.x, y2 = unit / scale.y;
Rect plaque = r, text_ = new Rect(r.x + 5f * x2, r.y + 3f * y2,
Mathf.Max(0, r.width - 10f * x2), Mathf.Max(0, r.height - 6f * y2));
Vector2 size = style.CalcSize(Caption);
// Shrinks the font one step at a time until the text fits its rect, stopping at the minimum size
// even if the text still clips.
while (style.fontSize > minimumFont && (size.x > text_.width || size.y > text_.height)) {
style.fontSize--; size = style.CalcSize(Caption);
}
Color old = GUI.color;
try {
// Layers, drawn in order: dark edge, rim inset by one unit, fill inset by two, then a light line
// near the top.
Chamfer(plaque, x2, y2, PlaqueEdge);
Chamfer(Inset(plaque, x2, y2), x2 * .5f, y2 * .5f, PlaqueRim);
Chamfer(Inset(plaque, 2f * x2, 2f * y2), x2 * .5f, y2 * .5f, PlaqueFill);
Quad(new Rect(plaque.x + 3f * x2, plaque.y + y2, Mathf.Max(0, plaque.width - 6f * x2), y2),
new Color(.64f, .58f, .76f, .65f));
// Accent mark centred at the bottom, at most 12 physical pixels wide or 20% of the plaque, and 1
// pixel tall.
float mark = Mathf.Min(12f / scale.x, plaque.width * .2f);
Quad(new Rect(plaque.center.x - mark * .5f, plaque.yMax - 2f / scale.y, mark, 1f / scale.y), accent);
// A white tint that keeps the caller's alpha lets the style's CaptionInk show through.
GUI.color = new Color(1, 1, 1, old.a);
GUI.Label(text_, Caption, style);
} finally { GUI.color = old; }
}

static Rect Inset(Rect r, float x, float y) { return new Rect(r.x + x, r.y + y, Mathf.Max(0, r.width - x * 2), Mathf.Max(0, r.height - y * 2)); }
/// <summary>
/// Three overlapping bands, narrowed by 2x, x and 0 on each side, give the rect stepped, cut-off
/// corners.
/// </summary>
static void Chamfer(Rect r, float x, float y, Color color) {
Quad(new Rect(r.x + 2f * x, r.y, r.width - 4f * x, r.height), color);
Quad(new Rect(r.x + x, r.y + y, r.width - 2f * x, r.height - 2f * y), color);
Quad(new Rect(r.x, r.y + 2f * y, r.width, r.height - 4f * y), color);
}
static void Quad(Rect r, Color color) {
// Skips empty or fully transparent quads and multiplies the colour's alpha by the current GUI
// alpha.
if (r.width <= 0 || r.height <= 0 || color.a <= 0) return;
Color old = GUI.color; GUI.color = new Color(color.r, color.g, color.b, old.a * color.a);
GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = old;
}
}
}
