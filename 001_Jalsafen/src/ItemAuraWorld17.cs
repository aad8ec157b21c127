/*
 * Keeps a static registry of components, one per rig or Studio preview proxy, each holding six
 * slot colours and a mask that is built only when needed, and draws them from the render
 * pipeline's beginCameraRendering event. Attach or CopyPreview18 configures a component and
 * registers it while it is active. CameraBegin filters cameras, disposes passes whose cameras were
 * destroyed, and hands every registered owner to that camera's ItemAuraPass17. Any change to gear,
 * ornaments or mask validity releases the mask, and the next PrepareMask20 rebuilds it. Statics
 * are cleared at subsystem registration, before any scene loads.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Jalsafen
{
    /// <summary>
    /// The Vivid Silhouette Rim runtime is passive world presentation and never intercepts input.
    /// It creates one item-selection mask per HumanoidRig and composites it before each allowed camera.
    /// </summary>
    public sealed class ItemAuraWorld17 : MonoBehaviour
    {
        /// <summary>
        /// Registered components, handed as a whole to each camera's pass; entries join through
        /// Register and leave on disable, destroy or Clear.
        /// </summary>
        private static readonly List<ItemAuraWorld17> owners = new List<ItemAuraWorld17>(32);
        /// <summary>
        /// Guards against adding CameraBegin to the event more than once.
        /// </summary>
        private static bool subscribed;
        /// <summary>
        /// Mask bindings keyed by the proxy's copied MeshRenderers; these are used instead of
        /// ornaments whenever previewRoot is set.
        /// </summary>
        readonly Dictionary<Renderer, ItemAuraMask17.PreviewBinding18> previewBindings =
            new Dictionary<Renderer, ItemAuraMask17.PreviewBinding18>();
        /// <summary>
        /// Materials created during preview copying are owned here and destroyed in
        /// ReleasePreview18.
        /// </summary>
        readonly Dictionary<Slot, Material> previewLights = new Dictionary<Slot, Material>();
        /// <summary>
        /// Cameras allowed besides the pixel camera; a Preview-type camera is drawn only if it is
        /// in this set.
        /// </summary>
        private static readonly HashSet<Camera> studioCameras = new HashSet<Camera>();
        /// <summary>
        /// One pass per camera, created the first time CameraBegin accepts that camera.
        /// </summary>
        private static readonly Dictionary<Camera, ItemAuraPass17> passes = new Dictionary<Camera, ItemAuraPass17>();
        /// <summary>
        /// Reused scratch list, because destroyed cameras cannot be removed from passes while it is
        /// being enumerated.
        /// </summary>
        private static readonly List<Camera> staleCameras = new List<Camera>(8);
        internal HumanoidRig rig;
        Transform previewRoot;
        WeaponKind weaponKind18;
        internal GearLook gear;
        internal readonly Dictionary<Renderer, Slot> ornaments = new Dictionary<Renderer, Slot>();
        /// <summary>
        /// One entry per slot index 0..5: RGB plus alpha 1 for an eligible item, or all zero.
        /// </summary>
        internal readonly Vector4[] colours = new Vector4[6];
        internal ItemAuraMask17 mask;
        /// <summary>
        /// Written by Prepare for the culling mask of the camera being drawn.
        /// </summary>
        internal Bounds bounds;
        internal bool initialized;

        /// <summary>
        /// The pattern test catches a C# null and the following bool test catches a destroyed Unity
        /// object; both shaders must then also be supported by the running GPU.
        /// </summary>
        public static bool Available =>
            Resources.Load<Shader>("JalsafenArt/ItemAura17/ItemAuraMask17") is { } mask &&
            mask && Resources.Load<Shader>("JalsafenArt/ItemAura17/ItemAuraComposite17") is { } comp &&
            comp && mask.isSupported && comp.isSupported;

        /// <summary>
        /// A live rig takes precedence, so preview mode applies only after rig has been set to
        /// null.
        /// </summary>
        internal Transform VisualRoot17 => rig ? rig.transform : previewRoot;
        public bool IsPreview18 => previewRoot;
        public int PreviewBindingCount18 => previewBindings.Count;
        /// <summary>
        /// A non-empty message stops PrepareMask20 from retrying the build until Attach,
        /// CopyPreview18 or Refresh clears it.
        /// </summary>
        public string Failure { get; private set; } = "";
        public int MaskDraws => mask != null ? mask.Draws : 0;
        public int MaskVertices => mask != null ? mask.Vertices : 0;
        public long MaskBytes => mask != null ? mask.Bytes : 0L;
        public static int RegisteredCount => owners.Count;
        public static int LastRenderedRigs { get; internal set; }
        public static int LastMaskDraws { get; internal set; }
        internal static bool Mobile => Application.isMobilePlatform || TouchControls.Active;

        public static void Attach(HumanoidRig r, HumanoidStyle style, GearLook appearance)
        {
            // Nothing changes when the style already has a visible body glow, with a max component
            // above 0.001.
            if (!r || !appearance.equipmentSpecified || style.bodyGlow.maxColorComponent > 0.001f) return;
            var world = r.GetComponent<ItemAuraWorld17>();
            bool any = false;
            for (int i = 0; i < 6; i++) any |= ItemAuraPalette17.Eligible(ItemAt(appearance, i));
            // With no eligible slot, any existing component is cleared and unregistered, and none
            // is added.
            if (!any)
            {
                if (world) world.Clear();
                return;
            }
            if (!world) world = r.gameObject.AddComponent<ItemAuraWorld17>();
            // Dropping the old mask makes the next PrepareMask20 rebuild it from the new gear.
            world.ReleaseMask();
            world.rig = r;
            world.gear = appearance;
            world.weaponKind18 = style.weapon;
            world.initialized = true;
            world.Failure = "";
            for (int i = 0; i < 6; i++)
            {
                var it = ItemAt(appearance, i);
                Color c = ItemAuraPalette17.Eligible(it) ? ItemAuraPalette17.ColorFor(it, appearance) : Color.clear;
                // An ineligible slot gets Color.clear with alpha 0, so its entry is (0,0,0,0).
                world.colours[i] = new Vector4(c.r, c.g, c.b, ItemAuraPalette17.Eligible(it) ? 1f : 0f);
            }
            // An inactive component is not registered yet; OnEnable does it later because
            // initialized is now true.
            if (world.isActiveAndEnabled) world.Register();
        }

        /// <summary>Copies renderer roles onto an isolated Studio proxy without creating a Studio coupling.</summary>
        public static void CopyPreview18(HumanoidRig source, Transform root,
            Dictionary<Transform, Transform> copies)
        {
            var from = source ? source.GetComponent<ItemAuraWorld17>() : null;
            if (!from || !from.initialized || !root || copies == null) return;
            var world = root.GetComponent<ItemAuraWorld17>();
            if (!world) world = root.gameObject.AddComponent<ItemAuraWorld17>();
            world.ReleaseMask();
            world.ReleasePreview18();
            // Clearing rig moves VisualRoot17 and mask construction onto the preview path.
            world.rig = null;
            world.previewRoot = root;
            world.gear = from.gear;
            world.initialized = true;
            world.Failure = "";
            Array.Copy(from.colours, world.colours, from.colours.Length);
            var meshes = source.GetComponentsInChildren<MeshRenderer>(true);
            foreach (var renderer in meshes)
            {
                if (ItemAuraMask17.Skip(renderer, true)) continue;
                if (!copies.TryGetValue(renderer.transform, out var target) || !target) continue;
                var copyMesh = target.GetComponent<MeshRenderer>();
                // A mapping that points back at the source renderer is skipped, so only real
                // copies get bindings.
                if (!copyMesh || copyMesh == renderer) continue;
                var binding = ItemAuraMask17.Binding18(source, renderer, from.ornaments, true);
                // When the ornament copy reports a slot, the binding takes that slot and is marked
                // as an ornament.
                if (ItemAuraOrnaments17.CopyPreview18(source, renderer, copyMesh, from.gear,
                        from.weaponKind18, world.previewLights, out var copiedSlot))
                {
                    binding.slot = (int)copiedSlot;
                    binding.ornament = true;
                }
                world.previewBindings[copyMesh] = binding;
            }
            if (world.isActiveAndEnabled) world.Register();
        }

        void ReleasePreview18()
        {
            previewBindings.Clear();
            foreach (var material in previewLights.Values)
            {
                if (material)
                {
                    // Destroy is used in play mode and DestroyImmediate in edit mode.
                    if (Application.isPlaying) Destroy(material);
                    else DestroyImmediate(material);
                }
            }
            previewLights.Clear();
        }

        public static void AllowCamera(Camera camera, bool allow = true)
        {
            if (!camera) return;
            if (allow)
            {
                studioCameras.Add(camera);
                Subscribe();
            }
            else
            {
                studioCameras.Remove(camera);
                // Removing a camera disposes its pass right away instead of waiting for the stale
                // sweep in CameraBegin.
                if (passes.TryGetValue(camera, out var pass))
                {
                    pass.Dispose();
                    passes.Remove(camera);
                }
            }
        }

        /// <summary>World ornaments reuse this one registry instead of per-visual alpha/outline hooks.</summary>
        public static void RegisterOrnament(HumanoidRig r, Renderer renderer, Slot slot)
        {
            // Only slot indices 0..5 and renderers inside the rig's hierarchy are accepted.
            if (!r || !renderer || slot < 0 || (int)slot >= 6 || !renderer.transform.IsChildOf(r.transform)) return;
            var world = r.GetComponent<ItemAuraWorld17>();
            if (!world || !world.initialized) return;
            world.ornaments[renderer] = slot;
            // The mask is released so the next build includes the new ornament.
            world.ReleaseMask();
        }

        public static void Refresh(HumanoidRig r)
        {
            var world = r ? r.GetComponent<ItemAuraWorld17>() : null;
            // Clearing Failure here lets a build that failed be tried again.
            if (world) { world.ReleaseMask(); world.Failure = ""; }
        }

        internal static Item ItemAt(GearLook g, int slot)
        {
            switch ((Slot)slot)
            {
                case Slot.Weapon: return g.weaponItem;
                case Slot.Offhand: return g.offhandItem;
                case Slot.Helm: return g.helmItem;
                case Slot.Chest: return g.chestItem;
                case Slot.Gloves: return g.handsItem;
                case Slot.Boots: return g.feetItem;
                // Indices outside the six slots map to no item.
                default: return null;
            }
        }

        internal bool IsLocal => rig && rig.localHero;

        internal bool Prepare(Camera camera)
        {
            // The bounds field is only filled after the mask is ready; the -1 argument goes
            // straight to BoundsFor.
            return PrepareMask20() && mask.BoundsFor(camera.cullingMask, out bounds, -1);
        }

        internal bool PrepareMask20()
        {
            if (!initialized || !VisualRoot17 || !isActiveAndEnabled || !ItemLook16.On) return false;
            // An invalid mask is disposed so the code below rebuilds it within the same call.
            if (mask != null && !mask.Valid()) ReleaseMask();
            // No build is tried while Failure is set, so a throwing constructor is not rerun for
            // every camera on every frame.
            if (mask == null && Failure.Length == 0)
            {
                try
                {
                    mask = previewRoot
                        ? new ItemAuraMask17(previewRoot, gear, previewBindings)
                        : new ItemAuraMask17(rig, gear, ornaments);
                }
                catch (Exception exception)
                {
                    ReleaseMask();
                    Failure = exception.Message;
                    Debug.LogWarning("Item aura17: " + Failure, this);
                }
            }
            // True only when the mask has at least one draw and at least one selected draw.
            return mask != null && mask.Draws != 0 && mask.SelectedDraws != 0;
        }

        void OnEnable()
        {
            if (initialized) Register();
        }

        void OnDisable()
        {
            // Only unregisters; the mask and bindings are kept for OnEnable.
            owners.Remove(this);
        }

        void OnDestroy()
        {
            owners.Remove(this);
            ReleaseMask();
            ornaments.Clear();
            ReleasePreview18();
            // The last owner to be destroyed also disposes every camera pass.
            if (owners.Count == 0)
            {
                foreach (var pass in passes.Values) pass.Dispose();
                passes.Clear();
            }
        }

        void Register()
        {
            if (!owners.Contains(this)) owners.Add(this);
            Subscribe();
        }

        void Clear()
        {
            // Resetting initialized stops OnEnable from registering this component again.
            initialized = false;
            owners.Remove(this);
            ReleaseMask();
            ornaments.Clear();
            ReleasePreview18();
        }

        void ReleaseMask()
        {
            if (mask != null) mask.Dispose();
            mask = null;
        }

        private static void Subscribe()
        {
            // Cameras are filtered in order: reflection cameras are always skipped, Preview
            // cameras only pass when allowed, and every other camera must be the pixel camera or
            // an allowed one.
            if (subscribed) return;
            RenderPipelineManager.beginCameraRendering += CameraBegin;
            subscribed = true;
        }

        private static void CameraBegin(ScriptableRenderContext context, Camera camera)
        {
            if (!camera || camera.cameraType == CameraType.Reflection || owners.Count == 0) return;
            if (camera.cameraType == CameraType.Preview && !studioCameras.Contains(camera)) return;
            bool pixel = PixelCamera.I && camera == PixelCamera.I.cam;
            if (!pixel && !studioCameras.Contains(camera)) return;
            if (!ItemLook16.On) return;
            // Passes for destroyed cameras are swept on each accepted camera, and those cameras
            // are also removed from the allowed set.
            staleCameras.Clear();
            foreach (var kv in passes)
                if (!kv.Key) staleCameras.Add(kv.Key);
            foreach (var stale in staleCameras)
            {
                passes[stale].Dispose();
                passes.Remove(stale);
                studioCameras.Remove(stale);
            }
            if (!passes.TryGetValue(camera, out var pass))
            {
                pass = new ItemAuraPass17();
                passes.Add(camera, pass);
            }
            // The pixel flag tells the pass whether it is drawing the main pixel camera.
            pass.Enqueue(camera, owners, pixel);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Unsubscribing before clearing the flag keeps a later Subscribe from adding the
            // handler twice.
            if (subscribed) RenderPipelineManager.beginCameraRendering -= CameraBegin;
            subscribed = false;
            foreach (var pass in passes.Values) pass.Dispose();
            passes.Clear();
            studioCameras.Clear();
            owners.Clear();
            staleCameras.Clear();
            LastRenderedRigs = LastMaskDraws = 0;
        }
    }
}
