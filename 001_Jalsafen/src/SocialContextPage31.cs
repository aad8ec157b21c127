/*
 * Lays out and draws a social player card and renders its equipment thumbnails for Unity IMGUI.
 * SocialContextLayout31 intersects the HUD frame with the platform safe area, chooses compact
 * mode, places a popup beside an anchor and splits a panel into identity, close, more and action
 * rects. SocialEquipmentArt04 nine-slices atlas pieces and falls back to SocialArt02 when a
 * texture is missing. SocialEquipmentIconStage04 caches up to nine item thumbnails in
 * RenderTextures: Request queues a bake and returns null until LateUpdate has rendered that entry,
 * baking at most one per frame, and all entries are freed once the social menu is hidden.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Jalsafen
{
    public static class SocialContextLayout31
    {
        /// <summary>
        /// Flips the bottom-left-origin native rect to top-left origin with y = screenHeight -
        /// yMax, then intersects it with hudFrame. Example: screen 1000, native y 30 and height 940
        /// gives yMax 970, so the top-left y is 30.
        /// </summary>
        public static Rect SafeArea(Rect hudFrame, Rect nativeBottomLeft, float screenHeight)
        {
            // Non-finite values, a non-positive native size or a non-positive screen height leave
            // hudFrame unchanged.
            if (!Finite(nativeBottomLeft.x) || !Finite(nativeBottomLeft.y) ||
                !Finite(nativeBottomLeft.width) || !Finite(nativeBottomLeft.height) ||
                nativeBottomLeft.width <= 0f || nativeBottomLeft.height <= 0f || !Finite(screenHeight) || screenHeight <= 0f)
                return hudFrame;
            Rect native = new Rect(nativeBottomLeft.x, screenHeight - nativeBottomLeft.yMax,
                nativeBottomLeft.width, nativeBottomLeft.height);
            float xMin = Math.Max(hudFrame.xMin, native.xMin);
            float yMin = Math.Max(hudFrame.yMin, native.yMin);
            float xMax = Math.Min(hudFrame.xMax, native.xMax);
            float yMax = Math.Min(hudFrame.yMax, native.yMax);
            // If the two rects do not overlap, hudFrame is returned rather than an empty rect.
            return xMax > xMin && yMax > yMin ? Rect.MinMaxRect(xMin, yMin, xMax, yMax) : hudFrame;
        }
        public static bool Compact(bool touch, float availableHeight)
        {
            // Touch input is always compact; otherwise the layout becomes compact only when the
            // height is under 556.
            return touch || availableHeight < 556f;
        }
        public static Rect Place(Rect available, Vector2 anchor, Vector2 requestedSize, Rect previous)
        {
            // The margin is 8 but never more than half the available extent, so on tiny areas the
            // size shrinks to zero instead of going negative.
            float safeX = Math.Min(8f, Math.Max(0f, available.width) * .5f);
            float safeY = Math.Min(8f, Math.Max(0f, available.height) * .5f);
            float width = Math.Max(0f, Math.Min(requestedSize.x, available.width - 2f * safeX));
            float height = Math.Max(0f, Math.Min(requestedSize.y, available.height - 2f * safeY));
            float minX = available.xMin + safeX;
            float minY = available.yMin + safeY;
            float maxX = available.xMax - safeX - width;
            float maxY = available.yMax - safeY - height;
            if (!Finite(anchor.x) || !Finite(anchor.y))
                anchor = available.center;
            // Reusing the previous position when the size is unchanged keeps an open popup from
            // moving as the anchor shifts; a NaN previous position forces a fresh placement.
            bool stable = previous.width == width && previous.height == height && Finite(previous.x) && Finite(previous.y);
            // Goes 24 to the right of the anchor if the popup fits before xMax, else to the left.
            // Example: xMax 800, anchor.x 700, width 200 gives 924, which does not fit, so x =
            // 476.
            float x = stable ? previous.x : (anchor.x + width + 24f < available.xMax ? anchor.x + 24f : anchor.x - width - 24f);
            float y = stable ? previous.y : anchor.y - height * .38f;
            return new Rect(Clamp(x, minX, maxX), Clamp(y, minY, maxY), width, height);
        }
        /// <summary>
        /// When max &lt; min, Math.Max(min, max) collapses the range so min wins.
        /// </summary>
        static float Clamp(float value, float min, float max)
        {
            return Math.Max(min, Math.Min(value, Math.Max(min, max)));
        }
        static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
        /// <summary>
        /// Compact cards put a narrow identity column on the left with the actions to its right;
        /// full cards stack the identity above a column of action rows.
        /// </summary>
        public struct PlayerCard
        {
            public Rect Identity, Close, More;
            public float Font, Symbol;
            public bool Short;
            Rect actions;
            float row, gap;
            public PlayerCard(Rect panel, bool compact)
            {
                float margin = compact ? 20f : 28f;
                // Short applies only to compact panels under 263 tall; it switches actions to a
                // two-column grid and shrinks Font and Symbol.
                Short = compact && panel.height < 263f;
                Identity = compact
                    ? new Rect(panel.x + margin, panel.y + 22f, Math.Min(174f, panel.width * .31f), panel.height - 39f)
                    : new Rect(panel.x + margin, panel.y + 34f, panel.width - 100f, 104f);
                Close = new Rect(panel.xMax - (compact ? 56f : 66f), panel.y + (compact ? 13f : 24f), 44f, 44f);
                actions = compact ? new Rect(Identity.xMax + 12f, panel.y + 62f, panel.xMax - Identity.xMax - 32f, panel.height - 76f)
                    : new Rect(panel.x + margin, panel.y + 156f, panel.width - margin * 2f, panel.height - 190f);
                row = compact ? 44f : 66f; gap = compact ? 3f : 8f;
                Font = Short ? 16f : compact ? 18f : 22f;
                Symbol = Short ? 24f : compact ? 32f : 44f;
                // In full mode More sits below four action rows; with row 66 and gap 8 it starts
                // 296 below actions.y.
                More = compact ? new Rect(panel.x + margin, panel.yMax - 60f, Identity.width, 44f)
                    : new Rect(actions.x, actions.y + 4f * (row + gap), actions.width, 52f);
            }
            public Rect Action(int index)
            {
                if (Short)
                {
                    float width = (actions.width - 8f) * .5f;
                    // Grid cells fill left to right: index 3 gives column 1 and row 1, so x =
                    // actions.x + width + 8 and y = actions.y + 52.
                    return new Rect(actions.x + index % 2 * (width + 8f), actions.y + index / 2 * 52f, width, 44f);
                }
                return new Rect(actions.x, actions.y + index * (row + gap), actions.width, row);
            }
        }
    }

    public static class SocialEquipmentArt04
    {
        /// <summary>
        /// Edge coordinates of the 3x3 nine-slice grid, four per axis for screen and for UV,
        /// overwritten by each Draw call.
        /// </summary>
        static readonly float[] dx = new float[4], dy = new float[4], sx = new float[4], sy = new float[4];
        static Texture2D atlas, scene;
        /// <summary>
        /// Unity's null check makes each call retry a load that has not yet succeeded.
        /// </summary>
        static void Load()
        {
            if (!atlas) atlas = Resources.Load<Texture2D>("JalsafenArt/SocialEquipment04/surfaces");
            if (!scene) scene = Resources.Load<Texture2D>("JalsafenArt/SocialEquipment04/courtyard");
        }
        public static bool Ready
        {
            get { Load(); return atlas && scene; }
        }
        /// <summary>
        /// Row 0 is used by Slot and the frames, row 1 by Panel and any other row by Button;
        /// selected picks the alternate piece.
        /// </summary>
        static Rect Source(bool selected, int row)
        {
            if (row == 0) return selected ? new Rect(913, 54, 410, 387) : new Rect(215, 54, 407, 387);
            if (row == 1) return selected ? new Rect(781, 500, 725, 260) : new Rect(33, 500, 726, 260);
            return selected ? new Rect(831, 831, 584, 140) : new Rect(118, 831, 586, 140);
        }
        /// <summary>
        /// Nine-slices src into r. The screen border is capped at 24% of each side so opposite
        /// corners cannot overlap. Example: border 14 on a 40-wide rect gives b = 9.6. Pixel
        /// coordinates are divided by 1536 and 1024 to get UVs.
        /// </summary>
        static void Draw(Rect r, Rect src, float capX, float capY, float border)
        {
            Load();
            if (!atlas || r.width <= 0 || r.height <= 0 || Event.current.type != EventType.Repaint) return;
            float b = Mathf.Min(border, r.width * .24f), v = Mathf.Min(border, r.height * .24f);
            dx[0] = r.x; dx[1] = r.x + b; dx[2] = r.xMax - b; dx[3] = r.xMax;
            dy[0] = r.y; dy[1] = r.y + v; dy[2] = r.yMax - v; dy[3] = r.yMax;
            sx[0] = src.x / 1536; sx[1] = (src.x + capX) / 1536; sx[2] = (src.xMax - capX) / 1536; sx[3] = src.xMax / 1536;
            sy[0] = src.y / 1024; sy[1] = (src.y + capY) / 1024; sy[2] = (src.yMax - capY) / 1024; sy[3] = src.yMax / 1024;
            for (int y = 0; y < 3; y++)
                for (int x = 0; x < 3; x++)
                    GUI.DrawTextureWithTexCoords(new Rect(dx[x], dy[y], dx[x + 1] - dx[x], dy[y + 1] - dy[y]), atlas,
                        new Rect(sx[x], 1 - sy[y + 1], sx[x + 1] - sx[x], sy[y + 1] - sy[y]), true);
        }
        public static void Panel(Rect r, bool selected = false)
        {
            if (!Ready) { SocialArt02.Card(r, selected, false); return; }
            Draw(r, Source(selected, 1), 92, 80, 14);
        }
        public static void Slot(Rect r, bool selected = false, float hover = 0)
        {
            if (!Ready) { SocialArt02.Card(r, selected, false); return; }
            // Two inset rectangles, tinted dark by multiplying the current GUI.color, form a
            // backing behind the slot art.
            if (Event.current.type == EventType.Repaint)
            {
                Color c = GUI.color;
                GUI.color = c * new Color(.025f, .055f, .1f, 1);
                GUI.DrawTexture(new Rect(r.x + 8, r.y + 4, r.width - 16, r.height - 8), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(r.x + 4, r.y + 8, r.width - 8, r.height - 16), Texture2D.whiteTexture);
                GUI.color = c;
            }
            Draw(r, Source(selected, 0), 80, 80, 12);
            // Hover fades the selected piece in over the unselected one, scaling alpha by hover
            // clamped to 0..1, then restores GUI.color.
            if (!selected && hover > 0)
            {
                Color c = GUI.color;
                GUI.color = new Color(c.r, c.g, c.b, c.a * Mathf.Clamp01(hover));
                Draw(r, Source(true, 0), 80, 80, 12);
                GUI.color = c;
            }
        }
        public static void Button(Rect r, bool selected = false)
        {
            if (!Ready) { SocialArt02.Button(r, selected, 0f, true); return; }
            Draw(r, Source(selected, 2), 86, 50, 11);
        }
        public static void PortraitFrame(Rect r) { Slot(r); }
        /// <summary>
        /// Calls Draw directly without the Ready fallback, so nothing is drawn when the atlas is
        /// missing.
        /// </summary>
        public static void HeroFrame(Rect r) { Draw(r, Source(false, 0), 80, 80, 12); }
        public static void Divider(Rect r) { SocialArt02.Divider(r); }
        /// <summary>
        /// Crops the scene UVs to the rect's aspect ratio, centred. Example: 200x100 gives aspect
        /// 2, UV height .5 and y .25; 100x200 gives UV width .5 and x .25.
        /// </summary>
        public static void HeroBackdrop(Rect r)
        {
            Load();
            if (!scene) { SocialArt02.Stage(r, "courtyard"); return; }
            if (Event.current.type != EventType.Repaint || r.width <= 0 || r.height <= 0) return;
            float aspect = r.width / r.height;
            Rect u = new Rect(0, 0, 1, 1);
            if (aspect < 1) { u.width = aspect; u.x = (1 - aspect) * .5f; }
            else { u.height = 1 / aspect; u.y = (1 - u.height) * .5f; }
            GUI.DrawTextureWithTexCoords(r, scene, u, true);
        }
    }

    [DefaultExecutionOrder(246)]
    public sealed class SocialEquipmentIconStage04 : MonoBehaviour
    {
        /// <summary>
        /// cullingMask int.MinValue sets only bit 31, so the icon camera sees only objects on this
        /// Layer.
        /// </summary>
        const int Capacity = 9, Layer = 31;
        /// <summary>
        /// used is a clock stamp for least-recently-used eviction. ready is set after a successful
        /// render; a failed entry stays cached and keeps returning null until it is evicted.
        /// </summary>
        sealed class Entry
        {
            public string key; public int account; public PlayerClass cls; public Item item;
            public RenderTexture target; public bool ready, failed; public long used;
        }
        readonly List<Entry> entries = new List<Entry>(Capacity);
        readonly Queue<Entry> queue = new Queue<Entry>(Capacity);
        GameObject studio, factoryObject;
        Camera camera04;
        ActivitiesPreviewStage factory;
        long clock;
        int lastFrame = -1;
        public int Count { get { return entries.Count; } }
        public int RenderCount { get; private set; }
        /// <summary>
        /// Rejects null items and profiles with no positive account, no inspect permission or a
        /// class outside 0..4. Size becomes the next power of two of at least 96, clamped to
        /// 128..256: 100 gives 128, 200 gives 256, 300 gives 256.
        /// </summary>
        public Texture Request(SocialProfile profile, Item item, int pixels)
        {
            if (profile == null || profile.accountId <= 0 || !profile.inspectAllowed || profile.classId < 0 || profile.classId > 4 || item == null) return null;
            pixels = Mathf.Clamp(Mathf.NextPowerOfTwo(Mathf.Max(96, pixels)), 128, 256);
            // The key includes the look hash and item slot, so an appearance change yields a new
            // entry instead of a stale texture.
            string key = profile.accountId + ":" + profile.charId + ":" + profile.classId + ":" + SocialPortraitIdentity02.LookHash(profile) + ":" + (int)item.slot + ":" + pixels;
            foreach (Entry current in entries)
                if (current.key == key) { current.used = ++clock; return current.ready ? current.target : null; }
            // At capacity the entry with the smallest used stamp is evicted before adding.
            if (entries.Count >= Capacity)
            {
                Entry remove = entries[0];
                foreach (Entry current in entries) if (current.used < remove.used) remove = current;
                Remove(remove);
            }
            Entry e = new Entry { key = key, account = profile.accountId, cls = (PlayerClass)profile.classId, item = item, used = ++clock };
            e.target = new RenderTexture(pixels, pixels, 16, RenderTextureFormat.ARGB32);
            e.target.name = "Equipment04 static item";
            e.target.filterMode = FilterMode.Point;
            e.target.wrapMode = TextureWrapMode.Clamp;
            e.target.useMipMap = false;
            e.target.autoGenerateMips = false;
            e.target.antiAliasing = 1;
            e.target.hideFlags = HideFlags.HideAndDontSave;
            e.target.Create();
            entries.Add(e);
            // The first call always returns null, so callers must keep requesting until the bake
            // is done.
            queue.Enqueue(e);
            return null;
        }
        /// <summary>
        /// Builds the studio once. The camera stays disabled and renders only through Render() in
        /// Bake; the ActivitiesPreviewStage is disabled and used only to build and clear inspection
        /// items.
        /// </summary>
        void Ensure()
        {
            if (studio) return;
            studio = new GameObject("Equipment04 isolated icon studio") { layer = Layer }; studio.hideFlags = HideFlags.HideAndDontSave;
            studio.transform.position = new Vector3(9500, -7500, 0);
            GameObject c = new GameObject("Equipment04 icon camera") { layer = Layer };
            c.transform.SetParent(studio.transform, false);
            camera04 = c.AddComponent<Camera>();
            camera04.enabled = false; camera04.orthographic = true; camera04.cullingMask = int.MinValue;
            camera04.clearFlags = CameraClearFlags.SolidColor; camera04.backgroundColor = Color.clear;
            camera04.allowHDR = camera04.allowMSAA = camera04.useOcclusionCulling = false;
            camera04.nearClipPlane = .1f; camera04.farClipPlane = 12;
            var additional = camera04.GetUniversalAdditionalCameraData();
            additional.renderShadows = additional.requiresColorTexture = additional.requiresDepthTexture = additional.renderPostProcessing = false;
            factoryObject = new GameObject("Equipment04 geometry factory"); factoryObject.hideFlags = HideFlags.HideAndDontSave;
            factoryObject.transform.SetParent(transform, false);
            factory = factoryObject.AddComponent<ActivitiesPreviewStage>();
            factory.enabled = false; studio.SetActive(false);
        }
        void LateUpdate()
        {
            // A missing HUD or hidden social menu drops every cached texture and the queue.
            if (!Hud.I || !Hud.I.SocialMenuVisible) { if (entries.Count > 0) Clear(); return; }
            // Bakes pause while the app is unfocused, and the frame check stops a second bake in
            // the same frame.
            if (!Application.isFocused || lastFrame == Time.frameCount) return;
            lastFrame = Time.frameCount;
            while (queue.Count > 0)
            {
                Entry e = queue.Dequeue();
                // Entries evicted while queued are discarded here, because Remove does not take
                // them out of the queue.
                if (entries.Contains(e)) { Bake(e); break; }
            }
        }
        /// <summary>
        /// Saves Random.state and the active RenderTexture and restores them in finally, so
        /// building the model leaves global state unchanged.
        /// </summary>
        void Bake(Entry e)
        {
            Ensure();
            var state = UnityEngine.Random.state;
            RenderTexture old = RenderTexture.active;
            try
            {
                studio.SetActive(true);
                Transform model = factory.BuildInspectionItem(e.item, e.cls, studio.transform);
                if (!model) { e.failed = true; return; }
                model.localRotation = Quaternion.Euler(0, 18, 0);
                Bounds bounds = default(Bounds);
                bool found = false;
                // Bounds cover only enabled mesh renderers. _Metal is set on the shared materials
                // themselves, so other renderers using those materials see the value too.
                foreach (MeshRenderer renderer in model.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (!renderer.enabled) continue;
                    if (!found) { bounds = renderer.bounds; found = true; }
                    else bounds.Encapsulate(renderer.bounds);
                    foreach (Material material in renderer.sharedMaterials) if (material && material.HasProperty("_Metal"))
                            material.SetFloat("_Metal", .25f);
                }
                // No enabled renderer or near-zero bounds marks the entry failed rather than
                // rendering an empty icon.
                if (!found || bounds.size.sqrMagnitude < .00001f) { e.failed = true; return; }
                camera04.transform.rotation = Quaternion.Euler(8, 180, 0);
                float radius = .1f;
                Vector3 center = bounds.center;
                // Rotates each of the eight bounds corners into camera space and keeps the largest
                // |x| or |y| plus 12%, never below .1. Example: a corner at local (.5, .3) gives
                // .56.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = center + Vector3.Scale(bounds.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 local = Quaternion.Inverse(camera04.transform.rotation) * (corner - center);
                    radius = Mathf.Max(radius, Mathf.Max(Mathf.Abs(local.x), Mathf.Abs(local.y)) * 1.12f);
                }
                camera04.orthographicSize = radius; camera04.aspect = 1;
                // The camera sits 6 units back and the far clip is 12, so depth covers about 6
                // units either side of the centre.
                camera04.transform.position = center - camera04.transform.forward * 6;
                camera04.targetTexture = e.target;
                camera04.Render();
                // The Item reference is dropped once the texture holds the result.
                RenderCount++; e.ready = true; e.item = null;
            }
            catch (Exception exception)
            {
                // Only the exception type name is logged; the entry stays failed.
                e.failed = true; Debug.LogWarning("Equipment thumbnail unavailable: " + exception.GetType().Name);
            }
            finally
            {
                camera04.targetTexture = null; RenderTexture.active = old; factory.ClearInspectionItem();
                studio.SetActive(false); UnityEngine.Random.state = state;
            }
        }
        /// <summary>
        /// Releases and destroys the entry's texture; any queued copy of the entry is left for
        /// LateUpdate to skip.
        /// </summary>
        void Remove(Entry e)
        {
            entries.Remove(e);
            if (e.target) { e.target.Release(); Destroy(e.target); }
            e.item = null;
        }
        public void InvalidateAccount(int account)
        {
            // Iterates backwards because Remove shrinks the list during the loop.
            for (int i = entries.Count - 1; i >= 0; i--) if (entries[i].account == account) Remove(entries[i]);
        }
        public void Clear()
        {
            queue.Clear();
            foreach (Entry e in entries) if (e.target) { e.target.Release(); Destroy(e.target); }
            entries.Clear();
            if (factory) factory.ClearInspectionItem();
            if (studio) studio.SetActive(false);
        }
        /// <summary>
        /// Clear frees the textures; the factory and studio objects are destroyed here as well.
        /// </summary>
        void OnDestroy()
        {
            Clear();
            if (factoryObject) Destroy(factoryObject);
            if (studio) Destroy(studio);
        }
    }
}
