/*
 * Builds a per-pixel mask of remote player bodies and uses it to find which remote the pointer or
 * a touch is over. Each frame, Queue gives every selectable remote a number from 1 to 254. It
 * bakes readable meshes into combined ID meshes, rebuilt only when the layout changes, and lists
 * the rest as per-renderer draws. BodyPass then writes those numbers into the red channel of a
 * render texture, depth-tested against the camera's opaque depth. Picking maps a screen point
 * through the rectangle recorded by DrawOutline to a mask texel, reads it back synchronously or by
 * async readback, and accepts it only if that remote still has the same appearance revision and
 * visual root. Clicks and taps end in Open, and scopeGeneration invalidates pending work whenever
 * the scope or mask changes.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace Jalsafen
{
    /// <summary>
    /// Runs its Update before scripts with a higher execution order, so scope and selection are
    /// refreshed early in the frame. One instance per PixelCamera is published through I, and the
    /// static members read through it, returning defaults when it is absent.
    /// </summary>
    [DefaultExecutionOrder(-800)]
    public sealed class SocialTargeting01 : MonoBehaviour
    {
        public static SocialTargeting01 I { get; private set; }
        /// <summary>
        /// Remote under the pointer or the current touch; cleared whenever it stops being
        /// selectable.
        /// </summary>
        public static RemotePlayer Hovered { get; private set; }
        /// <summary>
        /// Remote whose social panel was opened; SelectionChanged fires with it from Open and with
        /// null when it is cleared.
        /// </summary>
        public static RemotePlayer Selected { get; private set; }
        public static event Action<RemotePlayer> SelectionChanged;
        /// <summary>
        /// True from a successful BeginTouch until EndTouch or CancelTouch.
        /// </summary>
        public static bool TouchPending => I && I.touchTarget;
        /// <summary>
        /// LastDrawCalls counts visible batch meshes plus fallback renderer draws from the last
        /// Queue; the next three count submesh parts, baked vertices and parts left to per-renderer
        /// drawing at the last batch rebuild; LastQueueMilliseconds times Queue itself.
        /// </summary>
        public static int LastDrawCalls { get; private set; }
        public static int LastSourceParts { get; private set; }
        public static int LastReadableVertices { get; private set; }
        public static int LastFallbackParts { get; private set; }
        public static double LastQueueMilliseconds { get; private set; }
        public static int MaskWidth => I && I.idTexture ? I.idTexture.width : 0;
        public static int MaskHeight => I && I.idTexture ? I.idTexture.height : 0;
        /// <summary>
        /// Mask values live in one 8-bit channel and 0 is the clear colour meaning no body, so IDs
        /// run 1..254 and every array sized Capacity + 1 leaves index 0 unused.
        /// </summary>
        const int Capacity = 254;
        /// <summary>
        /// A source mesh above this vertex count is never baked, and a batch is closed before it
        /// would exceed it.
        /// </summary>
        const int MaxBatchVertices = 60000;
        /// <summary>
        /// Matrix palette size: each batch holds at most 32 spans, and each vertex stores its span
        /// slot in UV0.x to select its matrix.
        /// </summary>
        const int PaletteSize = 32;

        /// <summary>
        /// Triangle-list submesh with vertices merged by position; indices point into this local
        /// vertex array.
        /// </summary>
        sealed class Geometry { public Vector3[] vertices; public int[] indices; }
        /// <summary>
        /// Per-mesh cache entry; vertices and submeshes stay null when the mesh cannot be read, so
        /// the failure is remembered and the mesh is not read again.
        /// </summary>
        sealed class MeshSource { public Vector3[] vertices; public Geometry[] submeshes; }
        /// <summary>
        /// Parts collected for a remote, valid for the root and appearance revision stored beside
        /// them; Cache rebuilds them when either changes.
        /// </summary>
        sealed class Body { public RemotePlayer remote; public Transform root; public int revision; public readonly List<Part> parts = new List<Part>(); }
        /// <summary>
        /// One baked part inside a batch: slot indexes the matrix palette, and visible with
        /// previous let UpdateBatches write a matrix only when it changes.
        /// </summary>
        sealed class Span { public Part part; public int slot; public bool visible; public Matrix4x4 previous; }
        /// <summary>
        /// Combined ID mesh for up to 32 parts of one kind, body or outline hull. The CPU lists are
        /// dropped once the mesh is built, while spans, matrices and the property block persist for
        /// per-frame updates.
        /// </summary>
        sealed class Batch { public Mesh mesh; public bool outline; public bool visible; public List<Vector3> positions = new List<Vector3>(); public List<Color32> colors = new List<Color32>(); public List<Vector2> slots = new List<Vector2>(); public List<int> indices = new List<int>(); public readonly List<Span> spans = new List<Span>(); public readonly Matrix4x4[] matrices = new Matrix4x4[PaletteSize]; public readonly MaterialPropertyBlock properties = new MaterialPropertyBlock(); }
        readonly Dictionary<RemotePlayer, Body> bodies = new Dictionary<RemotePlayer, Body>();
        /// <summary>
        /// Deduplicated geometry per source mesh, pruned in RebuildBatches to meshes that a cached
        /// body still uses.
        /// </summary>
        readonly Dictionary<Mesh, MeshSource> geometry = new Dictionary<Mesh, MeshSource>();
        readonly HashSet<Mesh> activeMeshes = new HashSet<Mesh>();
        readonly List<Mesh> retiredGeometry = new List<Mesh>();
        readonly List<Batch> batches = new List<Batch>();
        /// <summary>
        /// Remote baked at each ID in the current batches; any difference from this frame's ids
        /// forces a rebuild, because IDs are stored in vertex colours.
        /// </summary>
        readonly RemotePlayer[] layoutIds = new RemotePlayer[Capacity + 1];
        bool layoutDirty = true;
        static readonly int PaletteId = Shader.PropertyToID("_SocialMatrices");
        readonly List<RemotePlayer> stale = new List<RemotePlayer>();
        /// <summary>
        /// ID-to-remote table filled by Queue each frame, with the revision and visual root seen at
        /// that time, so Resolve can reject a remote that changed after the mask was drawn.
        /// </summary>
        readonly RemotePlayer[] ids = new RemotePlayer[Capacity + 1];
        readonly int[] idRevisions = new int[Capacity + 1];
        readonly Transform[] idRoots = new Transform[Capacity + 1];
        /// <summary>
        /// Copies of the ID tables taken when an async hover readback is requested, since Queue
        /// overwrites ids before the result arrives.
        /// </summary>
        readonly RemotePlayer[] hoverIds = new RemotePlayer[Capacity + 1];
        readonly int[] hoverRevisions = new int[Capacity + 1];
        readonly Transform[] hoverRoots = new Transform[Capacity + 1];
        /// <summary>
        /// Mask textures and handles replaced while a readback may still use them; FlushRetired
        /// releases them once none is pending.
        /// </summary>
        readonly List<RenderTexture> retiredTextures = new List<RenderTexture>();
        readonly List<RTHandle> retiredHandles = new List<RTHandle>();
        readonly Plane[] frustumPlanes = new Plane[6];
        /// <summary>
        /// Per-renderer draws for parts without baked geometry, rebuilt on every Queue.
        /// </summary>
        readonly List<Draw> draws = new List<Draw>(192);
        /// <summary>
        /// One submesh of a MeshRenderer; geometry is null when the mesh could not be baked, and
        /// the part is then drawn through the renderer instead.
        /// </summary>
        struct Part { public MeshRenderer renderer; public Mesh source; public Geometry geometry; public int submesh; public bool outline; }
        internal struct Draw { public Renderer renderer; public int submesh; public int id; public bool outline; }
        /// <summary>
        /// Render graph pass that fills the ID mask after opaques, reading camera depth so that
        /// hidden bodies do not register.
        /// </summary>
        sealed class BodyPass : ScriptableRenderPass
        {
            internal SocialTargeting01 owner;
            public BodyPass() { renderPassEvent = RenderPassEvent.AfterRenderingOpaques; }
            public override void RecordRenderGraph(RenderGraph graph, ContextContainer frame)
            {
                var resources = frame.Get<UniversalResourceData>();
                // Skips recording when the mask has no created target or the frame has no depth
                // texture; renderedFrame then stays stale and picking is refused.
                if (!owner || owner.idHandle == null || !owner.idTexture || !owner.idTexture.IsCreated() || !resources.activeDepthTexture.IsValid()) return;
                const string Name = "DrariRa Social body IDs";
                var IDs = graph.ImportTexture(owner.idHandle);
                using (var raster = graph.AddRasterRenderPass<Data>(Name, out var data))
                {
                    data.owner = owner;
                    raster.SetRenderAttachment(IDs, 0, AccessFlags.Write);
                    // External depth is protected. This key-only pass may read it without interleaving an unkeyed color write.
                    raster.SetRenderAttachmentDepth(resources.activeDepthTexture, AccessFlags.Read);
                    // Required because the fallback draws set the global _SocialBodyId.
                    raster.AllowGlobalStateModification(true);
                    // Nothing in the graph reads the mask, so culling would otherwise drop the
                    // pass.
                    raster.AllowPassCulling(false);
                    raster.SetRenderFunc((Data data, RasterGraphContext context) =>
                    {
                        // Clears colour only, keeping the attached scene depth for the depth test.
                        context.cmd.ClearRenderTarget(false, true, Color.clear);
                        // Batches and draws are read as they stand when the pass executes. Shader
                        // pass 0 draws body batches and pass 1 outline hull batches; the
                        // per-renderer draws below use passes 2 and 3.
                        for (int i = 0; i < data.owner.batches.Count; i++)
                        {
                            var batch = data.owner.batches[i];
                            if (batch.visible && batch.mesh)
                                context.cmd.DrawMesh(batch.mesh, Matrix4x4.identity, data.owner.idMaterial, 0, batch.outline ? 1 : 0, batch.properties);
                        }
                        // Draws are added grouped by ID, so the global is set only when the ID
                        // changes. id / 255 stored in an 8-bit channel reads back as the integer,
                        // e.g. 7 becomes 7/255 and returns as 7.
                        int localId = -1;
                        for (int i = 0; i < data.owner.draws.Count; i++)
                        {
                            var draw = data.owner.draws[i];
                            if (draw.renderer)
                            {
                                if (localId != draw.id)
                                {
                                    context.cmd.SetGlobalFloat("_SocialBodyId", draw.id / 255f);
                                    localId = draw.id;
                                }
                                context.cmd.DrawRenderer(draw.renderer, data.owner.idMaterial, draw.submesh, draw.outline ? 3 : 2);
                            }
                        }
                        // Marks the mask as fresh; Pixel rejects it after two frames and
                        // DrawOutline after one.
                        data.owner.renderedFrame = Time.frameCount;
                    });
                }
            }
            class Data { public SocialTargeting01 owner; }
        }
        /// <summary>
        /// Created once and reused; its owner is reassigned before every enqueue.
        /// </summary>
        BodyPass pass;
        Material idMaterial, outlineMaterial;
        RenderTexture idTexture;
        /// <summary>
        /// Retry time passed by reference to PixelCamera.CreateRenderTarget and reset to zero
        /// whenever a new mask texture is made.
        /// </summary>
        float maskRetryAt;
        RTHandle idHandle;
        Texture2D onePixel;
        /// <summary>
        /// GUI-space rectangle where the camera image was last painted, recorded by DrawOutline and
        /// used by Pixel to map screen points onto the mask.
        /// </summary>
        Rect presentedRect;
        /// <summary>
        /// -100 marks never or invalidated; Pixel needs both frames within two of the current one.
        /// </summary>
        int presentedFrame = -100;
        int renderedFrame = -100;
        /// <summary>
        /// Time the quiet state began in Queue; -1 while remotes are being rendered.
        /// </summary>
        float quietSince = -1f;
        /// <summary>
        /// Incremented on scope change, mask reallocation and destroy; touches, deferred clicks and
        /// hover readbacks record it and are ignored once it has moved on.
        /// </summary>
        int scopeGeneration;
        int scopeAccount;
        int scopeCharacter;
        MapId scopeMap;
        string scopeToken, scopeSeat;
        float nextHover;
        /// <summary>
        /// readbackFailed is set after one errored async readback and keeps hover on synchronous
        /// ReadPixels at 10 Hz from then on.
        /// </summary>
        bool readPending, readbackFailed;
        int hoverGeneration;
        Vector2 hoverScreen;
        Action<AsyncGPUReadbackRequest> hoverCallback;
        RemotePlayer touchTarget;
        /// <summary>
        /// touchId and touchRevision capture the target at BeginTouch, so EndTouch rejects a remote
        /// that was replaced or changed appearance in the meantime.
        /// </summary>
        string touchId;
        int touchRevision;
        int touchGeneration;
        /// <summary>
        /// Mouse-down target held only for the frame it was picked, for ResolvePendingMouseContact.
        /// </summary>
        RemotePlayer pendingMouseTarget;
        int pendingMouseFrame = -100;
        int pendingMouseGeneration;

        public static void Install(PixelCamera owner)
        {
            // Adds the component at most once per camera.
            if (!owner || owner.GetComponent<SocialTargeting01>()) return;
            owner.gameObject.AddComponent<SocialTargeting01>();
        }

        void Awake()
        {
            // Records the starting scope so the first CheckScope sees no change; the callback
            // delegate is created once and reused for every readback.
            I = this; useGUILayout = false; cameraOwner = GetComponent<PixelCamera>();
            scopeMap = World.Map;
            scopeAccount = Online.Account != null ? Online.Account.id : 0;
            scopeToken = Online.Token; scopeCharacter = Online.CharId; scopeSeat = Online.Seat;
            hoverCallback = HoverCompleted;
        }

        /// <summary>
        /// Queue is called for every camera the pipeline begins rendering and filters to the owning
        /// camera itself.
        /// </summary>
        void OnEnable() { RenderPipelineManager.beginCameraRendering += Queue; }

        void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= Queue;
            ClearSelection();
            Hovered = null;
            CancelTouch();
        }

        /// <summary>
        /// Losing focus drops selection, hover and any touch in progress.
        /// </summary>
        void OnApplicationFocus(bool focused)
        {
            if (focused) return;
            ClearSelection();
            Hovered = null;
            CancelTouch();
        }

        void LateUpdate() { SocialBondAura01.Tick(); }

        void OnDestroy()
        {
            if (I == this) I = null;
            // Bumping the generation makes an in-flight hover callback ignore its result.
            scopeGeneration++;
            ReleaseMask();
            ReleaseBatches();
            if (idMaterial)
            {
                Destroy(idMaterial);
            }
            if (outlineMaterial)
            {
                Destroy(outlineMaterial);
            }
            if (onePixel)
            {
                Destroy(onePixel);
            }
        }

        /// <summary>
        /// Moves the mask texture and handle to the retired lists instead of releasing them at
        /// once.
        /// </summary>
        void ReleaseMask()
        {
            if (idHandle != null)
            {
                retiredHandles.Add(idHandle);
                idHandle = null;
            }
            if (idTexture)
            {
                retiredTextures.Add(idTexture);
                idTexture = null;
            }
            // A previously submitted command may still resolve the frame it wrote.
            // Expired texture destruction happens only after no readback is owned.
            if (!readPending) FlushRetired();
            // Both frames are reset, so picking fails until a new mask has been drawn and
            // presented.
            renderedFrame = presentedFrame = -100;
        }

        void FlushRetired()
        {
            foreach (var handle in retiredHandles) handle.Release();
            // Release frees the GPU storage and Destroy the object; textures already destroyed are
            // skipped.
            foreach (var texture in retiredTextures) if (texture) { texture.Release(); Destroy(texture); }
            retiredHandles.Clear(); retiredTextures.Clear();
        }

        void ReleaseBatches()
        {
            foreach (var batch in batches) if (batch.mesh) Destroy(batch.mesh);
            batches.Clear();
            // Empty batches with layoutDirty set force RebuildBatches on the next Queue.
            layoutDirty = true;
        }

        bool ScopeCurrent()
        {
            // True while map, account id (0 when signed out), character, seat and token all match
            // the snapshot; the strings are compared ordinally.
            return scopeMap == World.Map && scopeAccount == (Online.Account != null ? Online.Account.id : 0) && scopeCharacter == Online.CharId &&
                   string.Equals(scopeSeat, Online.Seat, StringComparison.Ordinal) && string.Equals(scopeToken, Online.Token, StringComparison.Ordinal);
        }

        void CheckScope()
        {
            // On any scope change everything tied to the old scope is discarded: selection, hover,
            // touch, bodies, ID tables, batches and the geometry cache, and the generation moves
            // on.
            if (ScopeCurrent()) return;
            scopeMap = World.Map;
            scopeAccount = Online.Account != null ? Online.Account.id : 0;
            scopeToken = Online.Token; scopeCharacter = Online.CharId; scopeSeat = Online.Seat;
            scopeGeneration++; renderedFrame = presentedFrame = -100;
            ClearSelection(); Hovered = null; CancelTouch(); bodies.Clear();
            Array.Clear(ids, 0, ids.Length); ReleaseBatches(); geometry.Clear();
            Array.Clear(layoutIds, 0, layoutIds.Length);
        }

        public static bool IsSelectable(RemotePlayer remote)
        {
            // A remote qualifies only when it is enabled, its visual root is active, it has an id
            // and Net.Remotes maps that id to this very instance, so a stale object sharing an id
            // is refused. The scope test is skipped when no instance exists.
            return remote && remote.isActiveAndEnabled && remote.VisualRoot && remote.VisualRoot.gameObject.activeInHierarchy &&
                   !string.IsNullOrEmpty(remote.id) && Net.Remotes.TryGetValue(remote.id, out var live) &&
                   ReferenceEquals(remote, live) &&
                   (!I || I.ScopeCurrent());
        }

        public static void ClearSelection()
        {
            if (Selected == null) return;
            Selected = null;
            SelectionChanged?.Invoke(null);
        }

        /// <summary>
        /// Contact requires a live player, no HUD blocking or social pointer held, no travel, and
        /// on touch devices a landscape screen.
        /// </summary>
        static bool CanContact =>
            I && I.enabled && I.ScopeCurrent() && Player.I && !Player.I.dead &&
            !Hud.BlockingInput && !Hud.SocialInputBlocking && !Hud.SocialPointerHeld &&
            !Game.Traveling && (!TouchControls.Active || Screen.width > Screen.height);

        void Update()
        {
            CheckScope();
            // A deferred click survives only within the frame in which it was picked.
            if (pendingMouseFrame != Time.frameCount) pendingMouseTarget = null;
            if (!IsSelectable(Selected)) ClearSelection();
            if (!IsSelectable(Hovered)) Hovered = null;
            // With touch controls active, Hovered belongs to the touch path and is left alone;
            // otherwise blocked input clears it.
            if (!CanContact || TouchControls.Active || LocalEquipmentReview.PointerOver) { if (!TouchControls.Active) Hovered = null; return; }
            if (GameInput.UiMouseDown)
            {
                // On press the click is deferred: primary input is suppressed until release, and
                // the target is parked with the current generation for ResolvePendingMouseContact
                // in this same frame.
                var mouse = Pick(GameInput.MousePos);
                if (mouse)
                {
                    // A high-frame-rate raw-left press can arrive at successive updates
                    // before the UI-open callback. One exact update later, atomically
                    // consume the current-session press and secondary-click semantics.
                    GameInput.SuppressPrimaryUntilRelease();
                    pendingMouseTarget = mouse; pendingMouseFrame = Time.frameCount;
                    pendingMouseGeneration = scopeGeneration;
                    return;
                }
            }
            if (Hud.MouseOverUI) { Hovered = null; return; }
            // Only one async readback is in flight at a time.
            if (Time.unscaledTime >= nextHover && !readPending)
            {
                // About 30 hover samples a second with async readback, and 10 when each sample
                // stalls on ReadPixels.
                nextHover = Time.unscaledTime + (SystemInfo.supportsAsyncGPUReadback && !readbackFailed ? 0.033f : 0.1f);
                HoverAt(GameInput.MousePos);
            }
        }

        public static void ResolvePendingMouseContact(bool pointerOverUi)
        {
            if (!I) return;
            // The parked target is always consumed, so it opens at most once; over UI the hover is
            // cleared instead.
            var remote = I.pendingMouseTarget; I.pendingMouseTarget = null;
            if (pointerOverUi) { Hovered = null; return; }
            if (remote && I.pendingMouseFrame == Time.frameCount && I.pendingMouseGeneration == I.scopeGeneration && CanContact)
                I.Open(remote);
        }

        void Open(RemotePlayer remote)
        {
            if (!IsSelectable(remote) || !Hud.I) return;
            // Anchors the panel 1.2 units above the visual root; a non-positive z means the point
            // is behind the camera, and nothing opens.
            Vector3 gui = cameraOwner.WorldToGUI(remote.VisualRoot.position + Vector3.up * 1.2f);
            if (gui.z <= 0f) return;
            // Selection changes only if the HUD accepted the panel.
            if (!Hud.I.OpenSocialPlayer(remote, gui)) return;
            Selected = remote;
            Hovered = remote;
            SelectionChanged?.Invoke(remote);
        }

        public static bool BeginTouch(Vector2 screen)
        {
            // Only one touch can be pending; the return value tells the caller whether a remote
            // was hit.
            if (!CanContact || TouchPending) return false;
            var target = I.Pick(screen);
            if (!target) return false;
            I.touchTarget = target; I.touchId = target.id; I.touchRevision = target.AppearanceRevision;
            I.touchGeneration = I.scopeGeneration;
            Hovered = target;
            return true;
        }

        public static void EndTouch(bool shortTap)
        {
            if (!I) return;
            var target = I.touchTarget;
            // A tap opens only if it was short, contact is still allowed, the generation is
            // unchanged, and the same remote with the same appearance revision is still
            // selectable.
            bool valid = shortTap && CanContact && I.touchGeneration == I.scopeGeneration && IsSelectable(target) &&
                         target.id == I.touchId && target.AppearanceRevision == I.touchRevision;
            // Cleared before Open, so the touch state is reset even when Open refuses.
            I.CancelTouch();
            if (valid) { GameInput.SuppressPrimaryUntilRelease(); I.Open(target); }
        }

        public static void CancelTouchContact() { if (I) I.CancelTouch(); }
        void CancelTouch() { touchTarget = null; touchId = null; if (TouchControls.Active) Hovered = null; }

        /// <summary>
        /// Maps a y-up screen point to a mask texel through presentedRect. Example: rect
        /// (0,0,1920,1080), mask 480x270, screen (960,100): GUI y = 980, x = floor(960/1920*480) =
        /// 240, y = floor((1080-980)/1080*270) = 25, flipped back to texture rows.
        /// </summary>
        bool Pixel(Vector2 screen, out int x, out int y)
        {
            x = y = 0;
            // Fails when the mask was not both drawn and presented within the last two frames, so
            // a point is never matched against an old image.
            if (!idTexture || Time.frameCount - renderedFrame > 2 ||
                Time.frameCount - presentedFrame > 2 ||
                !idTexture.IsCreated() || !ScopeCurrent() || presentedRect.width <= 0f || presentedRect.height <= 0f) return false;
            var pixel = new Vector2(screen.x, Screen.height - screen.y);
            if (!presentedRect.Contains(pixel)) return false;
            x = Mathf.FloorToInt((pixel.x - presentedRect.x) / presentedRect.width * idTexture.width);
            y = Mathf.FloorToInt((presentedRect.yMax - pixel.y) / presentedRect.height * idTexture.height);
            return x >= 0 && y >= 0 && x < idTexture.width && y < idTexture.height;
        }

        public static RemotePlayer PickVisible(Vector2 screenPixelsYUp) => I ? I.Pick(screenPixelsYUp) : null;

        RemotePlayer Resolve(int id)
        {
            // 0 (background) and out-of-range values give null.
            var remote = id > 0 && id < ids.Length ? ids[id] : null;
            // The revision and root recorded in the frame that drew the mask reject a slot whose
            // remote has changed since then.
            return IsSelectable(remote) && remote.AppearanceRevision == idRevisions[id] &&
                   ReferenceEquals(remote.VisualRoot, idRoots[id]) ? remote : null;
        }

        RemotePlayer Pick(Vector2 screen)
        {
            if (!Pixel(screen, out int x, out int y)) return null;
            // 1x1 linear RGBA32 texture created on first use and kept until destroy.
            if (!onePixel) onePixel = new Texture2D(1, 1, TextureFormat.RGBA32, false, true) { hideFlags = HideFlags.HideAndDontSave };
            // ReadPixels reads from RenderTexture.active, so the previous active target is
            // restored in finally.
            var previous = RenderTexture.active;
            try
            {
                RenderTexture.active = idTexture;
                onePixel.ReadPixels(new Rect(x, y, 1, 1), 0, 0, false);
                // The red channel in 0..1 is scaled back to the ID, and rounding absorbs float
                // error.
                return Resolve(Mathf.RoundToInt(onePixel.GetPixel(0, 0).r * 255f));
            }
            finally { RenderTexture.active = previous; }
        }

        void HoverAt(Vector2 screen)
        {
            if (!Pixel(screen, out int x, out int y)) { Hovered = null; return; }
            // Without async readback support, or after a failure, hover reads synchronously.
            if (!SystemInfo.supportsAsyncGPUReadback || readbackFailed)
            {
                Hovered = Pick(screen);
                return;
            }
            // Snapshots the generation, point and ID tables so the result can be matched to the
            // mask as it was when requested.
            hoverGeneration = scopeGeneration; hoverScreen = screen;
            Array.Copy(ids, hoverIds, ids.Length); Array.Copy(idRevisions, hoverRevisions, ids.Length);
            Array.Copy(idRoots, hoverRoots, ids.Length);
            readPending = true;
            // Requests the single pixel (x, y) from mip 0, layer 0.
            AsyncGPUReadback.Request(idTexture, 0, x, 1, y, 1, 0, 1, TextureFormat.RGBA32, hoverCallback);
        }

        void HoverCompleted(AsyncGPUReadbackRequest request)
        {
            // The pending flag is cleared and retired textures flushed before any early return, so
            // nothing stays held by an abandoned request.
            readPending = false;
            FlushRetired();
            // !this covers a component destroyed while the request was in flight.
            if (!this || hoverGeneration != scopeGeneration || !CanContact) return;
            if (request.hasError) { readbackFailed = true; Hovered = null; return; }
            // The result is dropped if the pointer moved more than 4 pixels (16 squared) since the
            // request; a later sample covers the new position.
            if ((GameInput.MousePos - hoverScreen).sqrMagnitude > 16f) return;
            NativeArray<Color32> pixels = request.GetData<Color32>(0);
            int local = pixels.Length > 0 ? pixels[0].r : 0;
            var hovered = local > 0 && local < hoverIds.Length ? hoverIds[local] : null;
            Hovered = IsSelectable(hovered) && hovered.AppearanceRevision == hoverRevisions[local] &&
                      ReferenceEquals(hovered.VisualRoot, hoverRoots[local]) ? hovered : null;
        }

        /// <summary>
        /// Returns the cached parts for a remote, rebuilding them only when its visual root or
        /// appearance revision changes; a rebuild marks the layout dirty because batch contents
        /// come from these parts.
        /// </summary>
        Body Cache(RemotePlayer remote)
        {
            if (!bodies.TryGetValue(remote, out var cached)) { cached = new Body { remote = remote }; bodies.Add(remote, cached); }
            if (cached.root == remote.VisualRoot && cached.revision == remote.AppearanceRevision) return cached;
            cached.root = remote.VisualRoot; cached.revision = remote.AppearanceRevision; cached.parts.Clear();
            layoutDirty = true;

            // Inactive children are included; whether each part is drawn is decided per frame.
            var renderers = cached.root.GetComponentsInChildren<MeshRenderer>(true);
            for (int r = 0; r < renderers.Length; r++)
            {
                var renderer = renderers[r];
                var filter = renderer.GetComponent<MeshFilter>();
                if (!filter || !filter.sharedMesh) continue;
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < filter.sharedMesh.subMeshCount; i++)
                {
                    Material material = i < materials.Length ? materials[i] : null;
                    // Submeshes with no material or a queue above 2500, beyond Unity's opaque and
                    // alpha-test range, are skipped.
                    if (!material || material.renderQueue > 2500) continue;
                    // Submeshes drawn with Art.Outline become outline parts and use the hull
                    // shader passes.
                    bool outline = material == Art.Outline;
                    cached.parts.Add(new Part { renderer = renderer, source = filter.sharedMesh,
                        submesh = i, outline = outline, geometry = GeometryOf(filter.sharedMesh, i) });
                }
            }
            return cached;
        }

        /// <summary>
        /// Returns position-only triangle geometry for one submesh, or null for an unreadable mesh,
        /// more than 60000 vertices, a read exception or non-triangle topology. Read failures are
        /// cached as an entry with null arrays.
        /// </summary>
        Geometry GeometryOf(Mesh mesh, int submesh)
        {
            if (!geometry.TryGetValue(mesh, out var source))
            {
                source = new MeshSource(); geometry.Add(mesh, source);
                if (!mesh.isReadable || mesh.vertexCount > MaxBatchVertices) return null;
                try { source.vertices = mesh.vertices; source.submeshes = new Geometry[mesh.subMeshCount]; }
                catch (UnityException) { return null; }
            }
            if (source.vertices == null || source.submeshes == null || submesh >= source.submeshes.Length) return null;
            if (mesh.GetTopology(submesh) != MeshTopology.Triangles) return null;
            if (source.submeshes[submesh] == null)
            {
                try
                {
                    var original = mesh.GetTriangles(submesh);
                    // Vertices are merged by exact position because the mask needs no normals or
                    // UVs; a cube mesh whose 24 vertices sit on 8 corners bakes to 8. Only
                    // vertices this submesh references are kept.
                    var deduplicatedIndices = new Dictionary<Vector3, int>();
                    var deduplicatedVertices = new List<Vector3>();
                    var indices = new int[original.Length];
                    for (int i = 0; i < original.Length; i++)
                    {
                        var vertex = source.vertices[original[i]];
                        if (!deduplicatedIndices.TryGetValue(vertex, out int index))
                        {
                            index = deduplicatedVertices.Count;
                            deduplicatedIndices.Add(vertex, index); deduplicatedVertices.Add(vertex);
                        }
                        indices[i] = index;
                    }
                    source.submeshes[submesh] = new Geometry { vertices = deduplicatedVertices.ToArray(), indices = indices };
                }
                catch (UnityException) { return null; }
            }
            return source.submeshes[submesh];
        }

        /// <summary>
        /// Rebuilds all ID batch meshes for IDs 1..count; ids must already hold this frame's
        /// remotes, each with an entry in bodies.
        /// </summary>
        void RebuildBatches(int count)
        {
            ReleaseBatches();
            LastFallbackParts = LastReadableVertices = LastSourceParts = 0;

            // Geometry entries for destroyed meshes or meshes no cached body uses are removed,
            // collected first because the dictionary cannot change while enumerated.
            activeMeshes.Clear();
            foreach (var cachedBody in bodies.Values)
                foreach (var cachedPart in cachedBody.parts) if (cachedPart.source) activeMeshes.Add(cachedPart.source);
            retiredGeometry.Clear();
            foreach (var cachedMesh in geometry)
                if (!cachedMesh.Key || !activeMeshes.Contains(cachedMesh.Key)) retiredGeometry.Add(cachedMesh.Key);
            for (int i = 0; i < retiredGeometry.Count; i++) geometry.Remove(retiredGeometry[i]);

            // Pass 0 bakes body parts and pass 1 outline parts, so no batch mixes the two.
            for (int pass = 0; pass < 2; pass++)
            {
                Batch batch = null;
                for (int id = 1; id <= count; id++)
                    foreach (var part in bodies[ids[id]].parts)
                    {
                        if (part.outline != (pass == 1)) continue;
                        LastSourceParts++;
                        // Unbaked parts are drawn per renderer by Queue instead.
                        if (part.geometry == null) { LastFallbackParts++; continue; }
                        var geometry = part.geometry;
                        // A new batch starts when this part would push the vertex count past 60000
                        // or the 32-slot palette is full; a batch at 59000 vertices receiving a
                        // 1500-vertex part starts a new one.
                        if (batch == null || batch.positions.Count + geometry.vertices.Length > MaxBatchVertices || batch.spans.Count >= PaletteSize)
                        {
                            batch = new Batch { outline = pass == 1 };
                            batches.Add(batch);
                        }
                        int vertexBase = batch.positions.Count;
                        int spanSlot = batch.spans.Count;
                        for (int i = 0; i < geometry.vertices.Length; i++)
                        {
                            batch.positions.Add(geometry.vertices[i]);
                            // Red carries the ID and UV0.x the palette slot; positions stay in the
                            // part's local space for the palette matrix.
                            batch.colors.Add(new Color32((byte)id, 0, 0, 255));
                            batch.slots.Add(new Vector2(spanSlot, 0f));
                        }
                        // Mirror winding only when the live renderer reverses world handedness.
                        bool reversed = part.renderer.localToWorldMatrix.determinant < 0f;
                        for (int i = 0; i < geometry.indices.Length; i += 3)
                        {
                            batch.indices.Add(vertexBase + geometry.indices[i]);
                            batch.indices.Add(vertexBase + geometry.indices[i + (reversed ? 2 : 1)]);
                            batch.indices.Add(vertexBase + geometry.indices[i + (reversed ? 1 : 2)]);
                        }
                        batch.spans.Add(new Span { part = part, slot = spanSlot });
                        LastReadableVertices += geometry.vertices.Length;
                    }
            }
            foreach (var batch in batches)
            {
                batch.mesh = new Mesh { name = batch.outline ? "Social hull ID batch" : "Social body ID batch", hideFlags = HideFlags.HideAndDontSave };
                batch.mesh.SetVertices(batch.positions);
                batch.mesh.SetColors(batch.colors);
                batch.mesh.SetUVs(0, batch.slots);
                batch.mesh.SetTriangles(batch.indices, 0, false);
                // UploadMeshData(true) sends the data to the GPU and frees the CPU copy; the build
                // lists are released as well.
                batch.mesh.UploadMeshData(true);
                batch.positions = null; batch.indices = null; batch.colors = null; batch.slots = null;
            }
            layoutDirty = false;
        }

        /// <summary>
        /// Refreshes each batch's matrix palette and bounds from the live renderers every frame
        /// without rebuilding meshes.
        /// </summary>
        void UpdateBatches()
        {
            foreach (var batch in batches)
            {
                bool changed = false;
                batch.visible = false; Bounds bounds = default;
                foreach (var span in batch.spans)
                {
                    var renderer = span.part.renderer;
                    // Disabled, inactive or off-frustum parts count as invisible.
                    bool visible = renderer && renderer.enabled && renderer.gameObject.activeInHierarchy;
                    var currentBounds = default(Bounds);
                    if (visible)
                    {
                        currentBounds = renderer.bounds;
                        visible = GeometryUtility.TestPlanesAABB(frustumPlanes, currentBounds);
                    }
                    if (!visible)
                    {
                        // A span turning invisible gets a zero matrix once, and it stays zero
                        // until the span is visible again.
                        if (span.visible) { batch.matrices[span.slot] = Matrix4x4.zero; changed = true; }
                        span.visible = false;
                        continue;
                    }
                    // Bounds become the world-space union of visible spans, since the batch is
                    // drawn with an identity matrix.
                    if (!batch.visible) bounds = currentBounds; else bounds.Encapsulate(currentBounds);
                    batch.visible = true;
                    var current = renderer.localToWorldMatrix;
                    // A matrix is written only when the span just became visible or its transform
                    // changed, and the palette is re-sent only when some slot changed.
                    if (!span.visible || !current.Equals(span.previous))
                    {
                        batch.matrices[span.slot] = current;
                        span.previous = current;
                        changed = true;
                    }
                    span.visible = true;
                }
                if (changed) batch.properties.SetMatrixArray(PaletteId, batch.matrices);
                if (batch.visible) batch.mesh.bounds = bounds;
            }
        }

        /// <summary>
        /// Prepares the mask draw for the owning camera when it renders into a texture: prunes
        /// bodies, assigns IDs, gathers fallback draws, rebuilds or updates batches and enqueues
        /// BodyPass.
        /// </summary>
        void Queue(ScriptableRenderContext context, Camera camera)
        {
            if (!cameraOwner || camera != cameraOwner.cam || !camera.targetTexture || !ScopeCurrent()) return;
            long queueStarted = System.Diagnostics.Stopwatch.GetTimestamp();
            // Only pass execution sets renderedFrame again, so any early return here leaves
            // picking disabled for this frame.
            renderedFrame = -100;
            if (!Player.I || Player.I.dead || Game.ChoosingClass || Game.Traveling || Net.Remotes.Count == 0)
            {
                presentedFrame = -100; LastDrawCalls = 0; LastQueueMilliseconds = 0d;
                // Loading and spawning always have remotes == 0. Throttle that state without
                // extending an already missing/stale mask beyond the presentation budget.
                if (quietSince < 0f) quietSince = Time.unscaledTime;
                // After a full second with nothing to draw, the mask and every cache are released.
                if (Time.unscaledTime - quietSince > 1f)
                {
                    if (idTexture) ReleaseMask();
                    if (bodies.Count > 0 || batches.Count > 0) { bodies.Clear(); geometry.Clear(); ReleaseBatches(); Array.Clear(ids, 0, ids.Length); Array.Clear(layoutIds, 0, layoutIds.Length); LastFallbackParts = LastReadableVertices = LastSourceParts = 0; }
                }
                return;
            }
            quietSince = -1f;
            // Stops while the camera target or the mask cannot be created yet.
            if (!EnsureMaskTarget(camera.targetTexture)) return;
            // The ID material is created on first use; without a supported shader nothing is
            // queued.
            if (!idMaterial)
            {
                var shader = Shader.Find("Hidden/Jalsafen/SocialId01");
                if (!shader || !shader.isSupported) return;
                idMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            }

            // IDs are reassigned from scratch in Net.Remotes enumeration order; a changed order is
            // caught through layoutIds.
            Array.Clear(ids, 0, ids.Length);
            draws.Clear();
            stale.Clear();
            // Non-selectable remotes are collected first and then removed, since bodies cannot
            // change while enumerated.
            foreach (var cached in bodies) if (!IsSelectable(cached.Key)) stale.Add(cached.Key);
            foreach (var remote in stale) { bodies.Remove(remote); layoutDirty = true; }

            GeometryUtility.CalculateFrustumPlanes(camera, frustumPlanes);
            int count = 0;
            foreach (var remote in Net.Remotes.Values)
            {
                // Remotes beyond 254 get no ID and cannot be picked.
                if (!IsSelectable(remote) || count == Capacity) continue;
                var body = Cache(remote);
                count++;
                ids[count] = remote;
                idRevisions[count] = remote.AppearanceRevision; idRoots[count] = remote.VisualRoot;
                if (!ReferenceEquals(layoutIds[count], remote)) layoutDirty = true;
                layoutIds[count] = remote;
                foreach (var part in body.parts)
                {
                    MeshRenderer renderer = part.renderer;
                    // Only unbaked parts that are enabled, active and inside the frustum become
                    // per-renderer draws; baked parts go through batches.
                    if (part.geometry != null || !renderer || !renderer.enabled ||
                        !renderer.gameObject.activeInHierarchy ||
                        !GeometryUtility.TestPlanesAABB(frustumPlanes, renderer.bounds)) continue;
                    draws.Add(new Draw { renderer = renderer, submesh = part.submesh,
                        id = count, outline = part.outline });
                }
            }
            // Slots above count that still held a remote shrink the layout, which also requires a
            // rebuild.
            for (int i = count + 1; i < layoutIds.Length; i++) if (layoutIds[i] != null) { layoutIds[i] = null; layoutDirty = true; }
            if (layoutDirty) RebuildBatches(count);
            UpdateBatches();
            LastDrawCalls = draws.Count;
            foreach (var batch in batches) if (batch.visible) LastDrawCalls++;

            // The pass is enqueued on this camera's URP renderer for the current render only.
            var data = camera.GetUniversalAdditionalCameraData();
            if (data == null || data.scriptableRenderer == null) return;
            if (pass == null) pass = new BodyPass();
            pass.owner = this;
            data.scriptableRenderer.EnqueuePass(pass);
            LastQueueMilliseconds = (System.Diagnostics.Stopwatch.GetTimestamp() - queueStarted) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        }

        /// <summary>
        /// Keeps the mask the same size as the camera target. A new texture is made when there is
        /// none, the size changed, or a handle exists but the texture is no longer created; the
        /// generation bump discards readbacks and taps aimed at the old mask.
        /// </summary>
        bool EnsureMaskTarget(RenderTexture target)
        {
            if (!target.IsCreated()) return false;
            if (!idTexture || idTexture.width != target.width || idTexture.height != target.height ||
                (idHandle != null && !idTexture.IsCreated()))
            {
                ReleaseMask();
                scopeGeneration++;
                idTexture = new RenderTexture(target.width, target.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear)
                {
                    name = "Social body IDs", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
                    antiAliasing = 1, hideFlags = HideFlags.HideAndDontSave
                };
                maskRetryAt = 0f;
            }
            // The handle is allocated only once the texture is created, with retries paced through
            // PixelCamera.CreateRenderTarget.
            if (idHandle != null) return true;
            if (!PixelCamera.CreateRenderTarget(idTexture, ref maskRetryAt)) return false;
            idHandle = RTHandles.Alloc(idTexture);
            return true;
        }

        /// <summary>
        /// Called from GUI with the rect the camera image is drawn into. Each repaint records that
        /// rect and frame, which Pixel needs, even when world labels are hidden.
        /// </summary>
        public static void DrawOutline(Rect rect)
        {
            if (!I || Event.current.type != EventType.Repaint) return;
            I.presentedRect = rect; I.presentedFrame = Time.frameCount;
            if (!Hud.Show12(HudPart12.WorldLabels)) return;
            // The selected remote takes priority over the hovered one.
            var target = IsSelectable(Selected) ? Selected : Hovered;
            // The mask must have been rendered this frame or the previous one, so the outline
            // matches current IDs.
            if (!IsSelectable(target) || !I.idTexture || Time.frameCount - I.renderedFrame > 1 || !I.idTexture.IsCreated()) return;
            // Uses the ID Queue gave the target this frame; a target without an ID draws nothing.
            int id = Array.IndexOf(I.ids, target);
            if (id <= 0) return;
            if (!I.outlineMaterial)
            {
                var shader = Shader.Find("Hidden/Jalsafen/SocialSilhouette01");
                if (!shader || !shader.isSupported) return;
                I.outlineMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            }
            I.outlineMaterial.SetFloat("_SelectedId", id);
            // Sampling step of 1.5 screen pixels in the rect's UV units; for a 1920-wide rect that
            // is 0.00078.
            I.outlineMaterial.SetVector("_ScreenStep", new Vector4(1.5f / rect.width, 1.5f / rect.height, 0f, 0f));
            Graphics.DrawTexture(rect, I.idTexture, I.outlineMaterial);
        }
        /// <summary>
        /// PixelCamera this instance was added to, set in Awake; Queue acts only for its camera.
        /// </summary>
        PixelCamera cameraOwner;
    }
}
