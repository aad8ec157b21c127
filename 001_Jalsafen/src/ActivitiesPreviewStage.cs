/*
 * Renders chest, item, Elemental and summoning-core previews, plus a timed chest-opening reveal,
 * into a private RenderTexture using a hidden studio hierarchy and one disabled camera that is
 * rendered by hand. Callers poll a Request method each frame. Touch keeps the stage visible for a
 * short window and sizes the target, and a Request method rebuilds geometry only when its subject
 * changes. LateUpdate then poses the current view at a throttled rate and calls Draw, which
 * switches the studio on only around Camera.Render. Chests, pedestal and sparks are built once in
 * Ensure and kept until Dispose. Reward geometry is rebuilt per request and freed by ClearRewards.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Jalsafen
{
    /// <summary>Private offscreen stage that renders Activities chests, items and Elementals.</summary>
    [DefaultExecutionOrder(218)]
    public sealed class ActivitiesPreviewStage : MonoBehaviour, IDisposable
    {
        /// <summary>
        /// Every studio object is put on this layer. The camera's culling mask int.MinValue has
        /// only bit 31 set, so it sees nothing else. Signature also uses this value as its mixing
        /// multiplier.
        /// </summary>
        private const int Layer = 31;
        /// <summary>
        /// Caps the longer side of the live target in Touch and is also the upper clamp for each
        /// side.
        /// </summary>
        public const int MaxTargetSize = 384;
        /// <summary>
        /// Side length of each cached icon: six chest icons and one Elemental icon, all counted in
        /// TargetColourBytes.
        /// </summary>
        public const int IconSize = 96;
        /// <summary>
        /// Length of the reveal storyboard in seconds. Frame also uses this value as the camera's
        /// height above the framing point.
        /// </summary>
        public const float RevealDuration = 2.1f;
        /// <summary>
        /// Minimum gap between live renders outside the reveal and anticipation, which use
        /// RevealRenderInterval instead.
        /// </summary>
        private const float RenderInterval = 1f / 24f;
        /// <summary>
        /// Handles into one built coffer. PoseReveal rotates Lid, scales Seal, shows Inner once the
        /// lid opens and tints InnerGlow from InnerBase. Filters feed the framing bounds, and Icon
        /// is filled by BakeIcons.
        /// </summary>
        private sealed class Chest
        {
            public Transform Root, Lid, Seal, Inner;
            public Material InnerGlow;
            public Color InnerBase;
            public MeshFilter[] Filters;
            public RenderTexture Icon;
        }
        /// <summary>
        /// Picks how LateUpdate poses and frames the studio. Reveal combines the chest, the
        /// pedestal, the rewards and the spark burst.
        /// </summary>
        private enum View { Chest, Item, Elemental, Reveal, ElementalCall }
        /// <summary>
        /// One coffer per tier, indexed 0 to 5. Every public entry clamps the tier into that range.
        /// </summary>
        private readonly Chest[] chests = new Chest[6];
        /// <summary>
        /// Persistent meshes from Ensure, freed only in Dispose. OwnedTriangleCount sums these
        /// alone.
        /// </summary>
        private readonly List<Mesh> meshes = new List<Mesh>();
        /// <summary>
        /// Meshes built for the current reward. ClearRewards destroys them, so they live only until
        /// the next subject change.
        /// </summary>
        private readonly List<Mesh> rewardMeshes = new List<Mesh>();
        /// <summary>
        /// Materials from Own: chests, pedestal and sparks. They persist until Dispose.
        /// </summary>
        private readonly List<Material> materials = new List<Material>();
        /// <summary>
        /// Materials made for reward copies, jewellery and summoning cores. ClearRewards destroys
        /// them.
        /// </summary>
        private readonly List<Material> rewardMaterials = new List<Material>();
        /// <summary>
        /// Top-level reward transforms that PoseReveal and LateUpdate move. ClearRewards destroys
        /// them.
        /// </summary>
        private readonly List<Transform> rewardRoots = new List<Transform>(2);
        /// <summary>
        /// Mesh filters under every registered reward root, collected so framing can bound the
        /// reward without searching again.
        /// </summary>
        private readonly List<MeshFilter> rewardFrameFilters = new List<MeshFilter>(48);
        /// <summary>
        /// Twelve spark transforms sharing one mesh and sparkMaterial. Only the first
        /// revealSparkCount get a non-zero scale.
        /// </summary>
        private readonly Transform[] sparks = new Transform[12];
        /// <summary>
        /// Maps a source material to its preview copy, so a material shared by many renderers is
        /// copied only once per reward set. It is cleared together with rewardMaterials.
        /// </summary>
        private readonly Dictionary<Material, Material> surfaceCopies = new Dictionary<Material, Material>();
        /// <summary>
        /// Captured once at build time so framing can include the pedestal and the burst without
        /// calling GetComponentsInChildren each frame.
        /// </summary>
        private MeshFilter[] pedestalFrameFilters, burstFrameFilters;
        private GameObject studio;
        private Transform content, turntable, rewards, burst, pedestal;
        private RenderTexture elementalIcon;
        private Material sparkMaterial;
        private View view = View.Chest;
        /// <summary>
        /// species is -1 when no Elemental is shown. tier indexes chests. width and height are the
        /// live target size: multiples of 8 in 64..384 once Touch has run. itemKey is the Signature
        /// of selectedItem.
        /// </summary>
        private int species = -1, tier = 0, width = 256, height = 256, itemKey;
        private PlayerClass itemClass = PlayerClass.Warrior, recipientClass = PlayerClass.Warrior;
        /// <summary>
        /// A nextRender of 0 forces a render on the next LateUpdate. With revealStarted at -99,
        /// RevealProgress reads 1 before any reveal has begun.
        /// </summary>
        private float nextRender, visibleUntil = -1f, revealStarted = -99f;
        /// <summary>
        /// Spark count and intensity are chosen in BeginReveal from the best reward rarity.
        /// lastRevealElemental of -1 means no Elemental.
        /// </summary>
        private int revealSparkCount = 8, lastRevealElemental = -1;
        private float revealIntensity = .7f;
        /// <summary>
        /// built becomes true once any view has been prepared, and LateUpdate renders only after
        /// that. iconsReady stops BakeIcons from running twice.
        /// </summary>
        private bool disposed, built, iconsReady;
        /// <summary>
        /// Set after a finished reveal hands over to an item or Elemental view. Each Request method
        /// clears it first, so only the two Inspect methods leave it on.
        /// </summary>
        private bool inspectingFinishedAward;
        private Item selectedItem;
        /// <summary>
        /// Arguments of the last BeginReveal, kept so RequestReveal can rebuild the finished reveal
        /// after an inspection. Null means there is nothing to replay.
        /// </summary>
        private Item[] lastRevealItems;
        private int lastRevealTier;
        private bool anticipating; private float anticipationStarted;
        /// <summary>
        /// The cached reveal framing is valid only for the recorded width and height. Any size
        /// change makes EvaluateReveal solve it again.
        /// </summary>
        private bool revealFrameReady; private int revealFrameW, revealFrameH;
        private const float RevealRenderInterval = 1f / 30f;
        private Vector3 revealCameraPosition; private Quaternion revealCameraRotation;
        /// <summary>
        /// Time and storyboard second of the last PoseReveal. RevealElapsed uses them, and a
        /// posedSeconds of -1 means nothing has been posed yet.
        /// </summary>
        private float revealOrtho, revealAspect, posedAt = -99f;
        private float posedSeconds = -1f;
        public Camera Camera { get; private set; }
        public RenderTexture Target { get; private set; }
        public Color RevealColor { get; private set; } = new Color(.68f, .36f, 1f);
        public Texture Current => Target;
        public bool Ready => Target && built;
        /// <summary>
        /// Touch pushes visibleUntil 0.2 s ahead, so rendering stops by itself shortly after
        /// callers stop requesting.
        /// </summary>
        public bool Visible => !disposed && isActiveAndEnabled && Time.unscaledTime <= visibleUntil;
        public int RenderCount { get; private set; }
        public int IconRenderCount { get; private set; }
        public int GeometryBuildCount { get; private set; }
        public int OwnedMeshCount => meshes.Count;
        public int OwnedRewardMeshCount => rewardMeshes.Count;
        public int OwnedMaterialCount => materials.Count + rewardMaterials.Count;
        /// <summary>
        /// Counts triangles as index count / 3 per submesh across the persistent meshes only,
        /// skipping destroyed ones. Reward meshes are not included.
        /// </summary>
        public int OwnedTriangleCount
        {
            get
            {
                var triangles = 0;
                foreach (var mesh in meshes)
                    if (mesh)
                        for (int i = 0; i < mesh.subMeshCount; i++) triangles += (int)mesh.GetIndexCount(i) / 3;
                return triangles;
            }
        }
        /// <summary>
        /// Includes disabled renderers and inactive objects, since the search passes true.
        /// </summary>
        public int LiveRendererCount => studio ? studio.GetComponentsInChildren<MeshRenderer>(true).Length : 0;
        /// <summary>
        /// A renderer counts only if it is enabled and every ancestor up to, but not including, the
        /// studio is activeSelf. The studio itself is skipped because it is inactive between draws.
        /// </summary>
        public int VisibleRendererCount
        {
            get
            {
                if (!studio) return 0;
                int vis = 0;
                foreach (var r in studio.GetComponentsInChildren<MeshRenderer>(true))
                {
                    bool on = r.enabled;
                    for (var t = r.transform; t && t != studio.transform; t = t.parent)
                        if (!t.gameObject.activeSelf) { on = false; break; }
                    if (on) vis++;
                }
                return vis;
            }
        }
        /// <summary>
        /// Four bytes per ARGB32 pixel for the live target plus seven icons; depth is not counted.
        /// At 384x384: 589,824 + 7 × 36,864 = 847,872 bytes.
        /// </summary>
        public long TargetColourBytes => Target ? (long)Target.width * Target.height * 4 + (chests.Length + 1) * (long)IconSize * IconSize * 4 : 0;
        public int RewardCount => rewardRoots.Count;
        public int ChestTier => tier;
        public float RevealProgress => inspectingFinishedAward ? 1f : Mathf.Clamp01((Time.unscaledTime - revealStarted) / RevealDuration);
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this reads: inspecting a finished award, or the
        /// Reveal view at full progress.
        /// </summary>
        public bool RevealFinished => inspectingFinishedAward || view == View.Reveal && RevealProgress >= 1f;
        /// <summary>
        /// Non-null only while an inspection started through InspectFinishedAwardItem is still
        /// showing the Item view.
        /// </summary>
        public Item InspectedAwardItem => inspectingFinishedAward && view == View.Item ? selectedItem : null;
        public int InspectedAwardElemental => inspectingFinishedAward && view == View.Elemental ? species : -1;
        public float LidDegrees { get; private set; }
        public bool ReducedMotion { get; set; }
        /// <summary>Brief deliberate shake played while the reward request is in flight.</summary>
        public bool Anticipating
        {
            get => anticipating;
            // The anticipation timer restarts only on a false-to-true change. Each restart also
            // forces an immediate render, so the shake begins at once.
            set { if (value && !anticipating) { anticipationStarted = Time.unscaledTime; nextRender = 0f; } anticipating = value; }
        }
        /// <summary>The claiming character.</summary>
        public PlayerClass RecipientClass { get => recipientClass; set => recipientClass = value; }
        /// <summary>
        /// Viewport position of a point just above the chest's mouth, refreshed by every
        /// EvaluateReveal. It keeps its default until a reveal has been posed.
        /// </summary>
        public UnityEngine.Vector2 MouthViewport { get; private set; } = new UnityEngine.Vector2(0.5f, 0.42f);
        /// <summary>
        /// The stage object is hidden and not saved. With worldPositionStays false it is attached
        /// under the parent's local space; with no parent it stays at the root.
        /// </summary>
        public static ActivitiesPreviewStage Create(Transform parent)
        {
            var gameObject = new GameObject("Activities reward preview");
            gameObject.hideFlags = HideFlags.HideAndDontSave;
            if (parent) gameObject.transform.SetParent(parent, false);
            return gameObject.AddComponent<ActivitiesPreviewStage>();
        }
        /// <summary>
        /// Returns false when the stage is disposed or disabled. Otherwise it clamps the tier and
        /// rebuilds only when the view or tier changed. It also forgets the last reveal, so a later
        /// RequestReveal will not replay it.
        /// </summary>
        public bool RequestChest(int chestTier, int pixelWidth, int pixelHeight)
        {
            if (!Touch(pixelWidth, pixelHeight)) return false;
            inspectingFinishedAward = false; lastRevealItems = null; lastRevealElemental = -1; chestTier = Mathf.Clamp(chestTier, 0, 5);
            if (!built || view != View.Chest || tier != chestTier)
            {
                Ensure(); ClearRewards(); view = View.Chest; tier = chestTier; SelectChest(); nextRender = 0f; built = true;
            }
            return true;
        }
        /// <summary>
        /// Rebuilds when the item reference, its Signature or the class changes, so a mutated item
        /// with the same reference is still rebuilt. Returns false if the item yields no geometry.
        /// </summary>
        public bool RequestItem(Item item, PlayerClass cls, int pixelWidth, int pixelHeight)
        {
            if (item == null || !Touch(pixelWidth, pixelHeight)) return false;
            inspectingFinishedAward = false;
            int key = Signature(item);
            if (!built || view != View.Item || selectedItem != item || itemKey != key || itemClass != cls)
            {
                Ensure(); ClearRewards(); HideChests(); view = View.Item; selectedItem = item; itemKey = key; itemClass = cls;
                var root = BuildItem(item, cls, rewards); if (!root) return false;
                // Scales the item so its largest dimension is 1.25 units and lifts it 0.38 above
                // the rewards pivot.
                Normalize(root, 1.25f); root.localPosition = Vector3.up * .38f; RegisterReward(root); nextRender = 0f; built = true;
            }
            return true;
        }
        public bool RequestElemental(int elementalSpecies, int pixelWidth, int pixelHeight)
        {
            // Out-of-range species are rejected before Touch, so they do not refresh visibility.
            if (elementalSpecies < 0 || elementalSpecies >= Pets.Count || !Touch(pixelWidth, pixelHeight)) return false;
            inspectingFinishedAward = false;
            if (!built || view != View.Elemental || species != elementalSpecies)
            {
                Ensure(); ClearRewards(); HideChests(); view = View.Elemental; species = elementalSpecies; tier = 0;
                var root = BuildElemental(elementalSpecies, rewards); if (!root) return false;
                Normalize(root, 1.1f); root.localPosition = Vector3.up * .4f; RegisterReward(root); nextRender = 0f; built = true;
            }
            return true;
        }
        /// <summary>
        /// Shows the summoning core in place of a specific Elemental. It has no subject key, so it
        /// rebuilds only when the view changes.
        /// </summary>
        public bool RequestElementalCall(int pixelWidth, int pixelHeight)
        {
            if (!Touch(pixelWidth, pixelHeight)) return false;
            inspectingFinishedAward = false;
            if (!built || view != View.ElementalCall)
            {
                Ensure(); ClearRewards(); HideChests(); view = View.ElementalCall; tier = 0;
                var root = BuildSummoningCore(rewards); Normalize(root, 1.2f); root.localPosition = Vector3.up * .42f;
                RegisterReward(root); nextRender = 0f; built = true;
            }
            return true;
        }
        /// <summary>
        /// Starts the storyboard on the chest of the current tier, so the chest view for the right
        /// tier should come first. Only the Elemental gets a model; items affect just the colour
        /// and the spark strength. The arguments are stored so RequestReveal can replay them.
        /// </summary>
        public void BeginReveal(Item[] items, int elementalSpecies = -1)
        {
            if (disposed) return;
            inspectingFinishedAward = false;
            lastRevealItems = items ?? Array.Empty<Item>(); lastRevealElemental = elementalSpecies; lastRevealTier = tier;
            Ensure(); ClearRewards(); view = View.Reveal; revealStarted = Time.unscaledTime; SelectChest();
            if (elementalSpecies >= 0 && elementalSpecies < Pets.Count)
            {
                var pet = BuildElemental(elementalSpecies, rewards);
                if (pet) { Normalize(pet, .95f); RegisterReward(pet); }
            }

            // With no valid Elemental, the colour falls back to the default RevealColor and
            // bestRarity starts at -1.
            Color chosen = elementalSpecies >= 0 && elementalSpecies < Pets.Count ? Pets.All[elementalSpecies].glow : new Color(.68f, .36f, 1f);
            // An Elemental ranks one above its rarity. For example, Elemental rarity 2 gives 3; an
            // item of rarity 3 still passes the check below, because equal ranks override.
            int bestRarity = elementalSpecies >= 0 && elementalSpecies < Pets.Count ? Pets.All[elementalSpecies].rarity + 1 : -1;
            if (items != null)
                foreach (var item in items)
                {
                    // Items ranked below the current best are skipped. An equal rank replaces the
                    // earlier choice, so a later item wins ties.
                    if (item == null || (int)item.rarity < bestRarity) continue;
                    bestRarity = (int)item.rarity; chosen = item.Color;
                    // A relic pins the rank to 5, so only a later item of rarity 5 or more can
                    // replace its colour.
                    if (Loot.IsRelic(item)) bestRarity = 5;
                }
            // Example: rank 4 or more gives 12 sparks at intensity 1; 2–3 gives 9 at 0.8; below 2
            // (including the empty case, -1) gives 6 at 0.58.
            revealSparkCount = bestRarity >= 4 ? 12 : bestRarity >= 2 ? 9 : 6;
            revealIntensity = bestRarity >= 4 ? 1f : bestRarity >= 2 ? .8f : .58f;
            sparkMaterial.SetColor("_BaseColor", chosen); sparkMaterial.SetColor("_Glow", chosen * .25f);
            // revealFrameReady is cleared so framing is solved again with the new reward. Touch
            // refreshes visibility at the current size, so the reveal renders at once.
            RevealColor = chosen; revealFrameReady = false; anticipating = false; nextRender = 0f; built = true; Touch(width, height);
            // Posing second 0 right away makes MouthViewport and LidDegrees valid before the first
            // LateUpdate.
            EvaluateReveal(0f);
        }
        /// <summary>
        /// When a finished award is being inspected, rebuilds the reveal from the saved arguments
        /// and jumps to its end. Returns true only if Reveal is then the active view.
        /// </summary>
        public bool RequestReveal(int pixelWidth, int pixelHeight)
        {
            if (inspectingFinishedAward && lastRevealItems != null)
            {
                // The saved tier is restored because the Elemental views reset tier to 0, and
                // BeginReveal opens whichever chest tier is current.
                var items = lastRevealItems; int pet = lastRevealElemental; tier = lastRevealTier;
                BeginReveal(items, pet); SkipReveal();
            }
            return view == View.Reveal && built && Touch(pixelWidth, pixelHeight);
        }
        /// <summary>Presents the same private finished award without reopening the opener or re-rolling loot.</summary>
        public bool InspectFinishedAwardItem(Item item, PlayerClass cls, int pixelWidth, int pixelHeight)
        {
            if (!RevealFinished) return false;
            var ok = RequestItem(item, cls, pixelWidth, pixelHeight);
            inspectingFinishedAward = true; return ok;
        }
        public bool InspectFinishedAwardElemental(int elementalSpecies, int pixelWidth, int pixelHeight)
        {
            // Same order as the item variant: the flag is set after RequestElemental, which would
            // otherwise clear it.
            if (!RevealFinished) return false;
            var ok = RequestElemental(elementalSpecies, pixelWidth, pixelHeight);
            inspectingFinishedAward = true; return ok;
        }
        public void SkipReveal()
        {
            if (view != View.Reveal) return;
            // Moving revealStarted back by a full duration makes RevealProgress reach 1
            // immediately and poses the end frame.
            revealStarted = Time.unscaledTime - RevealDuration; EvaluateReveal(RevealDuration); nextRender = 0f;
        }
        public Texture ChestIcon(int chestTier)
        {
            // May return null until LateUpdate has run BakeIcons, because Ensure builds the chests
            // but not their icons.
            if (disposed) return null; Ensure(); return chests[Mathf.Clamp(chestTier, 0, 5)].Icon;
        }
        public Texture ElementalIcon { get { if (disposed) return null; Ensure(); return elementalIcon; } }
        /// <summary>
        /// Returns false when disposed or disabled. Otherwise it extends visibility by 0.2 s and
        /// derives a target no larger than 384 on its longer side, rounded to multiples of 8 and at
        /// least 64. Example: 1000x500 gives scale 0.384, so 384x192.
        /// </summary>
        private bool Touch(int w, int h)
        {
            if (disposed || !isActiveAndEnabled) return false;
            bool wasHidden = Time.unscaledTime > visibleUntil;
            visibleUntil = Time.unscaledTime + .20f;
            // Camera framing adapts to an unbounded aspect, while the offscreen surface
            // stays at a fixed render bill.
            float scale = Mathf.Min(1f, MaxTargetSize / (float)Mathf.Max(1, Mathf.Max(w, h)));
            int tw = Mathf.Clamp(Mathf.RoundToInt(Mathf.Max(1, w) * scale / 8f) * 8, 64, MaxTargetSize);
            int th = Mathf.Clamp(Mathf.RoundToInt(Mathf.Max(1, h) * scale / 8f) * 8, 64, MaxTargetSize);
            if (tw != width || th != height) { width = tw; height = th; nextRender = 0f; }
            // A stage that had lapsed out of visibility renders on the next LateUpdate instead of
            // waiting for its old schedule.
            if (wasHidden) nextRender = 0f;
            return true;
        }
        private void Ensure()
        {
            // Lazily builds the studio once. It sits far from the origin and stays inactive, so it
            // is drawn only inside Draw. If a build step throws, the partial studio is disposed
            // and the exception rethrown.
            if (studio || disposed) return;
            studio = new GameObject("Activities isolated graphics studio");
            studio.hideFlags = HideFlags.HideAndDontSave;
            studio.layer = Layer;
            studio.transform.position = new Vector3(7000, -6000, 0);
            studio.SetActive(false);
            content = Node("Contents", studio.transform); turntable = Node("Turntable", content);
            rewards = Node("Actual rewards", content);
            var camNode = Node("One preview camera", studio.transform);
            Camera = camNode.gameObject.AddComponent<Camera>();
            // The camera stays disabled and is rendered only through Draw. It clears to
            // transparent so the preview can be composited.
            Camera.enabled = false; Camera.orthographic = true; Camera.clearFlags = CameraClearFlags.SolidColor; Camera.backgroundColor = Color.clear;
            Camera.nearClipPlane = .05f; Camera.farClipPlane = 12f; Camera.cullingMask = int.MinValue;
            Camera.allowHDR = Camera.allowMSAA = Camera.useOcclusionCulling = false;
            var data = Camera.GetUniversalAdditionalCameraData();
            // URP extras (shadows, colour and depth textures, post-processing and volumes) are
            // switched off for this camera.
            data.renderShadows = data.requiresColorTexture = data.requiresDepthTexture = data.renderPostProcessing = false;
            data.antialiasing = AntialiasingMode.None;
            data.volumeLayerMask = 0;
            try
            {
                for (int i = 0; i < chests.Length; i++) chests[i] = BuildChest(i);
                BuildPedestal(); BuildBurst();
            }
            catch { Dispose(); throw; }
        }
        private Chest BuildChest(int variant)
        {
            GeometryBuildCount++;
            // Chest materials go through Own and meshes through AddMesh, so both land in the
            // persistent lists freed by Dispose.
            var built = ActivitiesCofferModel.Build(variant, turntable, (c, glow) => Own(c, glow), AddMesh);
            return new Chest { Root = built.Root, Lid = built.Lid, Seal = built.Seal, Inner = built.Inner, InnerGlow = built.InnerGlow,
                InnerBase = Art.Hex(variant == 5 ? "b14dff" : "8a3ff0"), Filters = built.Root.GetComponentsInChildren<MeshFilter>(true) };
        }

        private void BuildPedestal()
        {
            pedestal = Node("Violet basalt display altar", turntable);
            // Four materials, one per submesh index used below. Only the fourth gets a glow.
            var mats = new[] { Own(Art.Hex("141227")), Own(Art.Hex("22203b")), Own(Art.Hex("34294c")), Own(Art.Hex("8b32df"), Art.Hex("7b24c8") * .24f) };
            var b = new MeshBuilder().Tex(32);
            // A 3x2 grid of slabs whose submesh cycles with (x + z) % 3, each with a thin inset
            // top on submesh 2.
            for (int x = 0; x < 3; x++) for (int z = 0; z < 2; z++)
            {
                b.Sub((x + z) % 3); b.Box(new Vector3((x - 1) * .62f, -.105f, (z - .5f) * .65f), new Vector3(.6f, .17f, .625f));
                b.Sub(2); b.Box(new Vector3((x - 1) * .62f, -.021f, (z - .5f) * .65f), new Vector3(.56f, .012f, .585f));
            }
            b.Sub(0); b.Box(new Vector3(-.66f, -.155f, .72f), new Vector3(.58f, .12f, .25f));
            b.Box(new Vector3(.62f, -.14f, .69f), new Vector3(.56f, .14f, .25f));
            // Submesh 3 (the glowing material) carries the thin lines and the small crystals.
            b.Sub(3);
            foreach (float side in new[] { -.31f, .31f }) b.Box(new Vector3(side, -.012f, 0), new Vector3(.012f, .008f, 1.25f));
            b.Box(new Vector3(0, -.011f, 0), new Vector3(1.81f, .008f, .012f));
            b.Box(new Vector3(.65f, -.011f, .3f), new Vector3(.5f, .008f, .009f), Quaternion.Euler(0, 22, 0));
            foreach (var pos in new[] { new Vector3(-.84f, .055f, .47f), new Vector3(.79f, .035f, -.48f), new Vector3(.87f, .065f, .47f) })
                Diamond(b, pos, new Vector3(.018f, .075f, .018f));
            AddMesh("Basalt blocks and restrained violet cracks", b, mats, pedestal);
            // Filters are captured for framing, and the pedestal starts inactive. LateUpdate shows
            // it only for the Chest and Reveal views.
            pedestalFrameFilters = pedestal.GetComponentsInChildren<MeshFilter>(true);
            pedestal.gameObject.SetActive(false);
        }
        private void BuildBurst()
        {
            burst = Node("Bounded crystal burst", content);
            // All twelve sparks share this one diamond mesh and sparkMaterial. BeginReveal
            // recolours that material for each reveal.
            var b = new MeshBuilder(); Diamond(b, Vector3.zero, new Vector3(.035f, .11f, .035f));
            var mesh = b.Build("Activities shared spark"); meshes.Add(mesh);
            sparkMaterial = Own(new Color(.7f, .4f, 1f), new Color(.2f, .1f, .3f));
            for (int i = 0; i < sparks.Length; i++)
            {
                var go = Art.MeshObject("Spark " + i, mesh, sparkMaterial, burst, Vector3.zero, false);
                SetupRenderer(go.GetComponent<MeshRenderer>()); go.layer = Layer; sparks[i] = go.transform;
            }
            burstFrameFilters = burst.GetComponentsInChildren<MeshFilter>(true);
            burst.gameObject.SetActive(false);
        }
        private void SelectChest()
        {
            // Resets the pose of the chosen chest, because PoseReveal leaves its scale, lid, seal
            // and inner glow changed. Inner stays hidden until the lid opens past 4 degrees.
            HideChests(); var chest = chests[tier]; chest.Root.gameObject.SetActive(true);
            chest.Root.localPosition = Vector3.zero; chest.Root.localScale = Vector3.one; chest.Root.localRotation = Quaternion.identity;
            chest.Lid.localRotation = Quaternion.identity; chest.Seal.localPosition = Vector3.zero; chest.Seal.localScale = Vector3.one;
            chest.Inner.gameObject.SetActive(false);
        }
        private void HideChests() { foreach (var chest in chests) if (chest != null && chest.Root) chest.Root.gameObject.SetActive(false); }
        private void LateUpdate()
        {
            // Renders only when the studio exists, the stage is visible, a view is built and the
            // throttle time has passed.
            if (!studio || !Visible || !built || Time.unscaledTime < nextRender) return;
            // Icons are baked on the first render. The live target is then resized if Touch
            // changed the size.
            if (!iconsReady) BakeIcons(); EnsureTarget();
            pedestal.gameObject.SetActive(view == View.Chest || view == View.Reveal);
            float t = Time.unscaledTime;
            if (view == View.Reveal)
            {
                // ReducedMotion shows the final pose at once and skips the idle loop.
                float elapsed = ReducedMotion ? RevealDuration : t - revealStarted;
                EvaluateReveal(elapsed);
                if (!ReducedMotion && elapsed > RevealDuration)
                {
                    // After the storyboard ends, the reward models keep a gentle looping motion.
                    float loop = elapsed - RevealDuration;
                    for (int i = 0; i < rewardRoots.Count; i++)
                    {
                        var root = rewardRoots[i];
                        // PoseReveal has just reset these positions this frame, so the += adds a
                        // fresh bob instead of piling one up. Each root's phase is offset by i ×
                        // 1.3.
                        root.localPosition += Vector3.up * (Mathf.Sin(loop * 1.9f + i * 1.3f) * .03f);
                        root.localRotation = Quaternion.Euler(0, 15 + Mathf.Sin(loop * .55f + i) * 14f, 0);
                    }
                }
            }
            else
            {
                burst.gameObject.SetActive(false);
                // The turntable sways ±4 degrees around 28 degrees, or holds still under
                // ReducedMotion.
                turntable.localRotation = Quaternion.Euler(0, 28f + (ReducedMotion ? 0 : Mathf.Sin(t * .7f) * 4f), 0);
                if (view == View.Chest)
                {
                    var cb = chests[tier]; cb.Root.localPosition = Vector3.zero; cb.Root.localRotation = Quaternion.identity;
                    cb.Lid.localRotation = Quaternion.identity;
                    pedestal.localPosition = Vector3.zero; pedestal.localScale = Vector3.one;
                    // Surfaces at an aspect of 1.45 or wider start from a smaller orthographic
                    // size. FitCofferFrame can then only enlarge it to fit.
                    Frame(new Vector3(0, .48f, 0), width / (float)height >= 1.45f ? .83f : .95f);
                    FitCofferFrame(cb, false);
                    if (anticipating && !ReducedMotion)
                    {
                        // The shake grows from 0 to full over 0.5 s. It loops a 0.6 s stretch of
                        // the coffer motion, starting at 0.05 s.
                        float a = t - anticipationStarted; float ramp = Mathf.Clamp01(a / .5f);
                        var p = ActivitiesCofferMotion.Evaluate(.05f + a % .6f);
                        cb.Root.localRotation = Quaternion.Euler(0, p.YawDegrees * 1.7f * ramp, 0);
                        cb.Root.localPosition = Vector3.up * (Mathf.Abs(Mathf.Sin(a * 13f)) * .028f * ramp);
                        cb.Lid.localRotation = Quaternion.Euler(-(2.5f + 2.5f * Mathf.Sin(a * 21f)) * ramp, 0, 0);
                    }
                    else cb.Root.localPosition = Vector3.up * (ReducedMotion ? 0 : Mathf.Sin(t * 2.2f) * .014f);
                }
                else
                {
                    // Non-chest views bob and sway the whole rewards pivot instead of each root,
                    // then frame the reward bounds.
                    rewards.localPosition = Vector3.up * (ReducedMotion ? 0 : Mathf.Sin(t * 1.8f) * .025f);
                    rewards.localRotation = Quaternion.Euler(0, ReducedMotion ? 15 : 15 + Mathf.Sin(t * .55f) * 12f, 0);
                    Frame(new Vector3(0, view == View.ElementalCall ? .46f : .63f, 0), view == View.ElementalCall ? .83f : .95f);
                    FitRewardFrame();
                }
            }
            // Reveal and anticipation use the 30 fps interval, and the other views 24 fps.
            Draw(Target); nextRender = t + ((view == View.Reveal || anticipating) ? RevealRenderInterval : RenderInterval);
        }
        /// <summary>Deterministically poses and frames the Reveal storyboard at the given seconds.</summary>
        public void EvaluateReveal(float seconds)
        {
            // Framing is solved only when the cached camera is missing or the size changed. Every
            // pose then reuses one fixed camera, so the view does not jump as the chest shrinks
            // and rewards rise.
            if (!studio || view != View.Reveal) return;
            if (!revealFrameReady || revealFrameW != width || revealFrameH != height) SolveRevealFrame();
            PoseReveal(seconds); posedSeconds = seconds; posedAt = Time.unscaledTime;
            Camera.aspect = revealAspect; Camera.orthographicSize = revealOrtho;
            Camera.transform.localPosition = revealCameraPosition; Camera.transform.localRotation = revealCameraRotation;
            var chest = chests[tier];
            // The local point (0, 0.62, 0.04) on the chest is projected to viewport coordinates
            // for MouthViewport.
            MouthViewport = Camera.WorldToViewportPoint(chest.Root.TransformPoint(new Vector3(0f, .62f, .04f)));
        }
        /// <summary>Seconds of the Reveal storyboard currently presented (true wall clock when playing live).</summary>
        public float RevealElapsed
        {
            get
            {
                // A skipped or inspected reveal reports a value past the end, so callers see it as
                // finished.
                if (ReducedMotion || inspectingFinishedAward) return RevealDuration + 1f;
                float raw = Mathf.Max(0f, Time.unscaledTime - revealStarted);
                // While the storyboard is still playing, extrapolate from the last posed moment by
                // at most one short interval so callers never run ahead of the rendered motion.
                if (posedSeconds >= 0f && posedSeconds < RevealDuration)
                    return Mathf.Min(raw, posedSeconds + Mathf.Clamp(Time.unscaledTime - posedAt, 0f, 1f / 15f));
                return raw;
            }
        }
        /// <summary>True once the storyboard presents an awarded item or Elemental (never the empty case).</summary>
        public bool RevealHasFigure => view == View.Reveal && rewardRoots.Count > 0;
        private void SolveRevealFrame()
        {
            // Framing poses the scene at several times, so the burst's active state is saved here
            // and restored at the end.
            bool auraWasActive = burst.gameObject.activeSelf;
            Frame(new Vector3(0, .73f, 0), rewardRoots.Count > 1 ? 1.25f : 1.13f);
            // This overrides the camera position set by Frame: 3 up and 4 back from the focus
            // point, looking at it.
            Camera.transform.localPosition = new Vector3(0f, .73f, 0f) + new Vector3(0f, 3f, 4f);
            Camera.transform.LookAt(studio.transform.TransformPoint(new Vector3(0f, .73f, 0f)));
            bool any = false; Vector3 min = default, max = default;
            // Key moments of the storyboard, from the lid opening to the end. Their combined
            // camera-space bounds cover every pose in between that these samples catch.
            foreach (float sampleTime in new[] { 0f, .6f, .68f, .8f, 1f, 1.2f, 1.5f, RevealDuration })
            {
                // Sparks are hidden while sampling so the burst never widens the frame.
                PoseReveal(sampleTime); burst.gameObject.SetActive(false);
                IncludeFrameBounds(chests[tier].Filters, ref any, ref min, ref max);
                IncludeFrameBounds(pedestalFrameFilters, ref any, ref min, ref max);
                IncludeFrameBounds(rewardFrameFilters, ref any, ref min, ref max);
            }
            // Adds a small margin below. Above it adds 0.07 with a reward, or 0.95 of headroom
            // when no figure appears.
            if (any) { min.y -= .04f; max.y += rewardRoots.Count > 0 ? .07f : .95f; FitFrameToBounds(min, max); }
            burst.gameObject.SetActive(auraWasActive);
            // The solved camera is stored and reapplied by EvaluateReveal, so later poses never
            // re-solve unless the size changes.
            revealAspect = Camera.aspect; revealOrtho = Camera.orthographicSize;
            revealCameraPosition = Camera.transform.localPosition; revealCameraRotation = Camera.transform.localRotation;
            revealFrameW = width; revealFrameH = height; revealFrameReady = true;
        }

        private void PoseReveal(float seconds)
        {
            // Every transform here is a pure function of the clamped time, so sampling in any
            // order gives the same pose.
            float t = Mathf.Clamp(seconds, 0f, RevealDuration);
            var chest = chests[tier];
            var pose = ActivitiesCofferMotion.Evaluate(t);
            // When a reward exists, the chest shrinks in between 1.05 and 1.5 s down to 73% and
            // sinks 0.22 to make room for it.
            float shrink = rewardRoots.Count > 0 ? Smooth((t - 1.05f) / .45f) : 0f;
            LidDegrees = pose.LidDegrees;
            chest.Lid.localRotation = Quaternion.Euler(-LidDegrees, 0, 0);
            chest.Root.localScale = pose.Scale * (1f - shrink * .27f);
            chest.Root.localRotation = Quaternion.Euler(0, pose.YawDegrees, 0);
            // The seal scales from 1 to 0 between 0.55 and 0.7 s.
            chest.Seal.localScale = Vector3.one * (1f - Smooth((t - .55f) / .15f));
            chest.Inner.gameObject.SetActive(LidDegrees > 4f);
            if (chest.InnerGlow)
            {
                // The glow follows how far the lid has opened, as a fraction of 100 degrees. It
                // flashes up between 0.7 and 1.05 s, falls to 65% over 1.3–1.9 s, and never drops
                // below 35% of the open value.
                float open = Mathf.Clamp01(LidDegrees / 100f), flash = Smooth((t - .7f) / .35f) * (1f - .35f * Smooth((t - 1.3f) / .6f));
                chest.InnerGlow.SetColor("_Glow", Color.Lerp(chest.InnerBase, RevealColor, .4f) * (.1f + .58f * open * Mathf.Max(.35f, flash)));
            }
            chest.Root.localPosition = new Vector3(0f, -shrink * .22f, 0f);
            pedestal.localPosition = new Vector3(0f, -shrink * .22f, 0f); pedestal.localScale = Vector3.one * (1f - shrink * .27f);
            turntable.localRotation = Quaternion.Euler(0, 28f, 0);
            // Rewards appear after 0.93 s and ease over 0.55 s. Meanwhile they rise from 0.42 to
            // 1.28 and unwind from 50 to 15 degrees of yaw.
            float reveal = Smooth((t - .93f) / .55f);
            rewards.localPosition = Vector3.zero; rewards.localRotation = Quaternion.identity;
            for (int i = 0; i < rewardRoots.Count; i++)
            {
                var root = rewardRoots[i]; root.gameObject.SetActive(reveal > .001f);
                // Spreads several rewards 0.96 apart around centre. With two, i = 0 goes to -0.48
                // and i = 1 to 0.48.
                float spread = rewardRoots.Count > 1 ? (i - (rewardRoots.Count - 1) * .5f) * .96f : 0f;
                root.localPosition = new Vector3(spread * reveal, .42f + reveal * .86f, 0f);
                root.localRotation = Quaternion.Euler(0, 15 + (1f - reveal) * 35f, 0);
            }

            // Burst progress runs from 0.79 to 1.64 s. The burst is active only strictly inside
            // that span.
            float a = Mathf.Clamp01((t - .79f) / .85f);
            burst.gameObject.SetActive(a > 0f && a < 1f);
            for (int i = 0; i < sparks.Length; i++)
            {
                // About 137.5 degrees (the golden angle) between neighbours, so the sparks fan out
                // without lining up.
                float angle = i * 2.399963f;
                sparks[i].localPosition = new Vector3(Mathf.Cos(angle) * a * (.65f + (i % 3) * .15f), .64f + Mathf.Sin(a * Mathf.PI) * (.5f + (i % 4) * .12f), Mathf.Sin(angle) * a * .45f);
                // Sin(a·π) grows from 0 to a peak at a = 0.5 and back to 0. Sparks beyond
                // revealSparkCount stay at zero scale.
                sparks[i].localScale = Vector3.one * (i < revealSparkCount ? Mathf.Sin(a * Mathf.PI) * revealIntensity : 0f);
                sparks[i].localRotation = Quaternion.Euler(i * 25 + a * 120f, i * 35, 20);
            }
        }
        /// <summary>
        /// Bounds the chest, the pedestal and, when asked, the reward and the burst. The optional
        /// pixel size lets icons fit to 96x96 instead of the live target.
        /// </summary>
        private void FitCofferFrame(Chest chest, bool includeRewards, int pixelWidth = 0, int pixelHeight = 0)
        {
            bool any = false; Vector3 min = default, max = default;
            IncludeFrameBounds(chest.Filters, ref any, ref min, ref max);
            IncludeFrameBounds(pedestalFrameFilters, ref any, ref min, ref max);
            if (includeRewards) { IncludeFrameBounds(rewardFrameFilters, ref any, ref min, ref max); IncludeFrameBounds(burstFrameFilters, ref any, ref min, ref max); }
            if (any) FitFrameToBounds(min, max, pixelWidth, pixelHeight);
        }
        private void FitRewardFrame()
        {
            bool any = false; Vector3 min = default, max = default;
            IncludeFrameBounds(rewardFrameFilters, ref any, ref min, ref max);
            if (any) FitFrameToBounds(min, max);
        }
        private void FitFrameToBounds(Vector3 min, Vector3 max, int pixelWidth = 0, int pixelHeight = 0)
        {
            // The bounds are in camera-local space. Shifting the camera along its own right and up
            // recentres the subject without changing the view direction.
            Vector3 center = (min + max) * .5f, radius = (max - min) * .5f;
            Camera.transform.position += Camera.transform.right * center.x + Camera.transform.up * center.y;
            // Keep a small pixel margin on every side so the subject is never cropped.
            float horizontalFit = 1f - 6f / Mathf.Max(16, pixelWidth > 0 ? pixelWidth : width);
            float verticalFit = 1f - 6f / Mathf.Max(16, pixelHeight > 0 ? pixelHeight : height);
            float needed = Mathf.Max((radius.y + .025f) / verticalFit, (radius.x + .025f) / (Camera.aspect * horizontalFit));
            // The size can only grow, so the value Frame set acts as a minimum.
            Camera.orthographicSize = Mathf.Max(Camera.orthographicSize, needed);
        }
        /// <summary>
        /// Grows min and max by the eight corners of each active mesh's local bounds, transformed
        /// into camera-local space. Activity is checked below the studio, which stays inactive
        /// between draws. The result is a box aligned to the view.
        /// </summary>
        private void IncludeFrameBounds(IList<MeshFilter> filters, ref bool any, ref Vector3 min, ref Vector3 max)
        {
            if (filters == null) return;
            for (int f = 0; f < filters.Count; f++)
            {
                var filter = filters[f];
                if (!filter || !filter.sharedMesh) continue;
                bool active = true;
                for (var ancestor = filter.transform; ancestor && ancestor != studio.transform; ancestor = ancestor.parent)
                    if (!ancestor.gameObject.activeSelf)
                    {
                        active = false;
                        break;
                    }

                if (!active) continue;
                var bounds = filter.sharedMesh.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    // Bits 0, 1 and 2 of the corner index pick the sign of x, y and z, covering
                    // all eight corners.
                    var local = bounds.center + Vector3.Scale(bounds.extents,
                        new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                    var framePoint = Camera.transform.InverseTransformPoint(filter.transform.TransformPoint(local));
                    if (!any) { min = max = framePoint; any = true; }
                    else { min = Vector3.Min(min, framePoint); max = Vector3.Max(max, framePoint); }
                }
            }
        }
        private void BakeIcons()
        {
            // Renders each chest alone at rest into its own 96x96 icon, then a temporary summoning
            // core for the Elemental icon. If this throws, iconsReady stays false, so it is
            // retried on the next render.
            if (iconsReady) return;
            Transform tempReward = null;
            try
            {
                rewards.gameObject.SetActive(false); burst.gameObject.SetActive(false); pedestal.gameObject.SetActive(false);
                for (int i = 0; i < chests.Length; i++)
                {
                    HideChests(); var cb = chests[i]; cb.Root.gameObject.SetActive(true);
                    cb.Root.localPosition = Vector3.zero; cb.Root.localScale = Vector3.one; cb.Root.localRotation = Quaternion.identity;
                    cb.Lid.localRotation = Quaternion.identity; cb.Seal.localScale = Vector3.one; cb.Inner.gameObject.SetActive(false);
                    turntable.localRotation = Quaternion.Euler(0, 28f, 0);
                    cb.Icon = NewTarget("Activities cached chest " + i, IconSize, IconSize);
                    Frame(new Vector3(0, .53f, 0), .98f, 1f); FitCofferFrame(cb, false, IconSize, IconSize); Draw(cb.Icon); IconRenderCount++;
                }
                HideChests();
                // The temporary core's meshes and materials go into the reward lists, so a later
                // ClearRewards or Dispose frees them. Only its GameObject is destroyed below.
                tempReward = BuildSummoningCore(content);
                if (tempReward)
                {
                    Normalize(tempReward, 1.05f); tempReward.localPosition = Vector3.up * .54f;
                    tempReward.localRotation = Quaternion.Euler(0, -15, 0);
                    elementalIcon = NewTarget("Activities cached random Elemental", IconSize, IconSize);
                    Frame(new Vector3(0, .55f, 0), .72f, 1f); Draw(elementalIcon); IconRenderCount++;
                }
                iconsReady = true;
            }
            finally
            {
                if (tempReward) DestroyOwned(tempReward.gameObject);
                // Restores the content that the current view expects, whether the bake succeeded
                // or not.
                rewards.gameObject.SetActive(true); pedestal.gameObject.SetActive(view == View.Chest || view == View.Reveal);
                if (view == View.Chest || view == View.Reveal) SelectChest(); else HideChests();
            }
        }
        private void EnsureTarget()
        {
            // Recreates the target only when its size differs. The camera is detached first so a
            // released texture is never left bound.
            if (Target && Target.width == width && Target.height == height) return;
            if (Camera) Camera.targetTexture = null;
            Release(Target);
            Target = NewTarget("Activities live 3D", width, height);
        }
        private void Frame(Vector3 at, float size, float aspect = 0f)
        {
            // The icon paths pass aspect 1. Otherwise the aspect comes from the live target size.
            Camera.aspect = aspect > 0f ? aspect : width / (float)height;
            // Keep the same subject scale on wide and tall surfaces alike: fit through the height,
            // and widen only when the surface is taller than it is wide.
            Camera.orthographicSize = size * Mathf.Max(1f, 1f / Camera.aspect);
            // The camera sits above the focus point by the storyboard duration's value and 4.6 in
            // front of it.
            Camera.transform.localPosition = at + new Vector3(0, RevealDuration, 4.6f);
            Camera.transform.LookAt(studio.transform.TransformPoint(at));
        }
        private void Draw(RenderTexture target)
        {
            var previous = RenderTexture.active;
            try
            {
                // The studio is active only for this call, and the finally block restores the
                // camera, the studio state and the previously active RenderTexture even if Render
                // throws.
                studio.SetActive(true); Camera.targetTexture = target; Camera.Render(); RenderCount++;
            }
            finally { Camera.targetTexture = null; studio.SetActive(false); RenderTexture.active = previous; }
        }
        private Transform BuildElemental(int index, Transform parent)
        {
            GeometryBuildCount++;
            // The model is built under an inactive temporary root, copied into the preview, and
            // the root then released. Returns null if CubeeModel builds nothing.
            var source = new GameObject("Inactive Elemental geometry source") { hideFlags = HideFlags.HideAndDontSave };
            source.SetActive(false);
            try
            {
                var model = CubeeModel.Build(source.transform, Pets.All[index].model, 1f, 0f, .12f);
                if (!model) return null;
                return CopyMeshes(model.transform, parent, null);
            }
            finally { ReleaseTemporarySource(source); }
        }

        private Transform BuildSummoningCore(Transform parent)
        {
            GeometryBuildCount++;
            // Core materials and meshes are tracked as reward resources, so ClearRewards frees
            // them.
            return ActivitiesCofferModel.BuildSummoningCore(parent,
                (colour, glow) => { var m = NewMaterial(colour, glow); rewardMaterials.Add(m); return m; }, AddRewardMesh);
        }

        /// <summary>Builds an item reward under the given parent while preserving the global random state.</summary>
        public Transform BuildInspectionItem(Item item, PlayerClass cls, Transform parent)
        {
            if (disposed || item == null || !parent) return null;
            var before = UnityEngine.Random.state;
            // ClearRewards runs first so only this root is registered. It is scaled to 1.8 units
            // and returned to the caller.
            try { ClearRewards(); var root = BuildItem(item, cls, parent); if (root) { Normalize(root, 1.8f); RegisterReward(root); } return root; }
            finally { UnityEngine.Random.state = before; }
        }
        public void ClearInspectionItem() { ClearRewards(); }
        private Transform BuildItem(Item item, PlayerClass cls, Transform parent)
        {
            GeometryBuildCount++;
            // Rings and amulets are procedural. Every other slot is taken from a humanoid rig
            // dressed in only this item.
            if (item.slot == Slot.Ring || item.slot == Slot.Amulet) return BuildJewellery(item, parent);
            var source = new GameObject("Inactive equipment geometry source") { hideFlags = HideFlags.HideAndDontSave };
            source.SetActive(false);
            try
            {
                var inventory = new Inventory { cls = cls };
                inventory.equipped[item.slot] = item;
                // Each listed class gets its own kit; any other class falls back to the Ranger
                // kit.
                ClassKit kit = cls switch { PlayerClass.Awakened => new AwakenedKit(), PlayerClass.Soulreaper => new SoulreaperKit(),
                    PlayerClass.Taoist => new TaoistKit(), PlayerClass.Duelist => new DuelistKit(), PlayerClass.Warrior => new WarriorKit(), _ => new RangerKit() };
                var style = kit.Style; style.weapon = kit.Weapon; style.offhand = kit.Offhand;
                var rig = HumanoidRig.Build(source.transform, style, Player.BuildLook(inventory));
                var wanted = item.slot == Slot.Weapon ? rig.weapon : item.slot == Slot.Offhand ? rig.offhand : null;
                // Weapon and offhand copy their whole prop subtree. Armour copies only the
                // renderers tagged with a ReferenceItemVisual for this exact item.
                var copy = wanted ? CopyMeshes(wanted, parent, null) : CopyMeshes(rig.transform, parent, item);
                if (copy && copy.GetComponentsInChildren<MeshRenderer>(true).Length > 0)
                {
                    if (item.slot == Slot.Weapon || item.slot == Slot.Offhand) OrientProp(copy);
                    return copy;
                }
                // A copy with no renderers is destroyed, and null tells the caller there is
                // nothing to show.
                if (copy) DestroyOwned(copy.gameObject);
                return null;
            }
            catch (Exception exception) { Debug.LogWarning("Activities item preview unavailable: " + exception.Message); return null; }
            finally { ReleaseTemporarySource(source); }
        }
        private Transform CopyMeshes(Transform source, Transform parent, Item filter)
        {
            // Every copy has a root whose first child holds the geometry. Normalize and OrientProp
            // rely on that child being at index 0.
            var root = Node("Reward presentation", parent); var geometry = Node("Centered geometry", root);
            var sourceToWorld = source.worldToLocalMatrix;
            foreach (var meshRenderer in source.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!meshRenderer.enabled) continue;   // skip renderers that are switched off
                bool active = true;
                // A renderer counts only if every ancestor up to the source is activeSelf.
                for (var a = meshRenderer.transform; a && a != source; a = a.parent) if (!a.gameObject.activeSelf) { active = false; break; }
                if (!active) continue;
                var filterSource = meshRenderer.GetComponent<MeshFilter>();
                if (!filterSource || !filterSource.sharedMesh) continue;
                if (filter != null)
                {
                    var reference = meshRenderer.GetComponentInParent<ReferenceItemVisual>(true);
                    if (!reference || reference.Item != filter) continue;
                }

                // Outlines and aura effects are not copied.
                if (meshRenderer.name == "outline" || meshRenderer.name.IndexOf("outline", StringComparison.OrdinalIgnoreCase) >= 0
                    || meshRenderer.GetComponent<WeaponAura>()
                    || meshRenderer.name.StartsWith("aura", StringComparison.OrdinalIgnoreCase)) continue;
                var go = Node(meshRenderer.name, geometry).gameObject;
                // The product gives each renderer's pose relative to the source root, which is
                // then applied under the geometry node.
                var local = sourceToWorld * meshRenderer.transform.localToWorldMatrix;
                go.transform.localPosition = local.GetColumn(3); go.transform.localRotation = local.rotation; go.transform.localScale = local.lossyScale;
                // The mesh is shared rather than copied, so ReleaseTemporarySource must leave
                // these meshes alive.
                go.AddComponent<MeshFilter>().sharedMesh = filterSource.sharedMesh;
                var renderer = go.AddComponent<MeshRenderer>(); var mats = meshRenderer.sharedMaterials; var copies = new Material[mats.Length];
                for (int i = 0; i < copies.Length; i++) copies[i] = CopyMaterial(mats[i]);
                renderer.sharedMaterials = copies;
                SetupRenderer(renderer);
                // Per-renderer property overrides are carried over onto the copy.
                var block = new MaterialPropertyBlock(); meshRenderer.GetPropertyBlock(block); renderer.SetPropertyBlock(block);
            }
            return root;
        }
        private Material CopyMaterial(Material source)
        {
            // Each source material is reduced to a base colour, a glow at 18% of its emission and
            // its main texture, on the preview shader. A null source yields a white copy that is
            // not cached.
            if (source && surfaceCopies.TryGetValue(source, out var existing)) return existing;
            var colour = source && source.HasProperty("_BaseColor") ? source.GetColor("_BaseColor") :
                source && source.HasProperty("_Color") ? source.GetColor("_Color") : Color.white;
            var glow = source && source.HasProperty("_EmissionColor") ? source.GetColor("_EmissionColor") * .18f : Color.black;
            var material = NewMaterial(colour, glow);
            rewardMaterials.Add(material);
            if (source)
            {
                string texture = source.HasProperty("_BaseMap") ? "_BaseMap" : source.HasProperty("_MainTex") ? "_MainTex" : null;
                if (texture != null)
                {
                    material.SetTexture("_BaseMap", source.GetTexture(texture));
                    material.SetTextureScale("_BaseMap", source.GetTextureScale(texture));
                    material.SetTextureOffset("_BaseMap", source.GetTextureOffset(texture));
                }
                surfaceCopies[source] = material;
            }
            return material;
        }
        private Transform BuildJewellery(Item item, Transform parent)
        {
            // Builds the band on submesh 0 from rotated boxes and the gem on submesh 1, then wraps
            // them in the same root/geometry layout as CopyMeshes.
            var root = Node("Reward presentation", parent); var geometry = Node("Centered geometry", root);
            var band = NewMaterial(item.dye, Color.black); rewardMaterials.Add(band);
            var gem = NewMaterial(item.Color, item.Color * .2f); rewardMaterials.Add(gem);
            var b = new MeshBuilder();
            // Rings use 12 links at radius 0.32; amulets use 16 links at 0.42.
            int links = item.slot == Slot.Ring ? 12 : 16; float ring = item.slot == Slot.Ring ? .32f : .42f;
            for (int i = 0; i < links; i++)
            {
                float angle = i * Mathf.PI * 2f / links;
                b.Box(new Vector3(Mathf.Sin(angle) * ring, Mathf.Cos(angle) * ring, 0f), new Vector3(.14f, .095f, .13f), Quaternion.Euler(0f, 0f, -angle * Mathf.Rad2Deg));
            }
            // The gem sits on top of a ring (y = 0.32) and hangs below an amulet (y = -0.55).
            b.Sub(1); Diamond(b, new Vector3(0f, item.slot == Slot.Ring ? ring : -ring - .13f, 0f), new Vector3(.16f, .22f, .12f));
            var mesh = b.Build("Activities jewellery slot " + item.slot); rewardMeshes.Add(mesh);
            var go = Art.MeshObject("Jewellery", mesh, new[] { band, gem }, geometry, Vector3.zero, false);
            go.layer = Layer;
            SetupRenderer(go.GetComponent<MeshRenderer>());
            return root;
        }
        /// <summary>
        /// Scales the geometry child so the largest side of its combined world-space renderer
        /// bounds equals maxSize, and moves the bounds centre onto the root. Example: a largest
        /// side of 2.5 with maxSize 1.25 gives factor 0.5.
        /// </summary>
        private void Normalize(Transform root, float maxSize)
        {
            if (!root || root.childCount == 0) return;
            var geometry = root.GetChild(0);
            var renderers = geometry.GetComponentsInChildren<MeshRenderer>(true); Bounds bounds = default; bool any = false;
            foreach (var r in renderers) { if (!any) { bounds = r.bounds; any = true; } else bounds.Encapsulate(r.bounds); }
            if (!any) return;
            var center = root.InverseTransformPoint(bounds.center);
            float largest = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
            float factor = maxSize / Mathf.Max(.001f, largest);
            geometry.localScale = Vector3.one * factor; geometry.localPosition = -center * factor;
        }
        /// <summary>Turns an elongated prop so its longest axis stands upright at a slight tilt.</summary>
        private static void OrientProp(Transform root)
        {
            if (!root || root.childCount == 0) return;
            var geometry = root.GetChild(0);
            bool any = false; Bounds bounds = default;
            foreach (var r in geometry.GetComponentsInChildren<MeshRenderer>(true))
            { if (!any) { bounds = r.bounds; any = true; } else bounds.Encapsulate(r.bounds); }
            if (!any) return;
            var size = bounds.size;
            // along is the longest axis and across the second longest. Ties favour y, then x.
            int along = size.y >= size.x && size.y >= size.z ? 1 : size.x >= size.z ? 0 : 2;
            int across = along == 1 ? (size.x >= size.z ? 0 : 2) : along == 0 ? (size.y >= size.z ? 1 : 2) : (size.x >= size.y ? 0 : 1);
            var axes = new[] { Vector3.right, Vector3.up, Vector3.forward };
            var source = axes[along]; var target = axes[across];
            // The inverse rotation maps the longest axis to up, then the result is tilted 15
            // degrees around z.
            geometry.localRotation = Quaternion.Euler(0f, 0f, -15f)
                * Quaternion.Inverse(Quaternion.LookRotation(Vector3.Cross(target, source), source));
        }
        private void ClearRewards()
        {
            // Destroys only reward resources. Persistent chest, pedestal and spark assets are
            // untouched.
            foreach (var root in rewardRoots) if (root) DestroyOwned(root.gameObject);
            rewardRoots.Clear(); rewardFrameFilters.Clear();
            foreach (var material in rewardMaterials) if (material) DestroyOwned(material);
            rewardMaterials.Clear(); surfaceCopies.Clear();
            foreach (var mesh in rewardMeshes) if (mesh) DestroyOwned(mesh);
            // Resets the subject keys so the next Request always rebuilds.
            rewardMeshes.Clear(); selectedItem = null; species = -1;
            if (rewards) { rewards.localPosition = Vector3.zero; rewards.localRotation = Quaternion.identity; }
        }
        private void RegisterReward(Transform root)
        {
            rewardRoots.Add(root); rewardFrameFilters.AddRange(root.GetComponentsInChildren<MeshFilter>(true));
        }
        private Transform Node(string name, Transform parent)
        {
            // Each node is on the studio layer, hidden and unsaved, and placed in its parent's
            // local space.
            var g = new GameObject(name) { layer = Layer }; g.hideFlags = HideFlags.HideAndDontSave; g.transform.SetParent(parent, false); return g.transform;
        }
        private Material Own(Color colour, Color glow = default) { var m = NewMaterial(colour, glow); materials.Add(m); return m; }
        private static Material NewMaterial(Color colour, Color glow)
        {
            // Prefers the project's preview shader and falls back to URP Unlit. _Glow is set only
            // on shaders that have it.
            var shader = Resources.Load<Shader>("Shaders/ActivitiesPreview");
            if (!shader) shader = Shader.Find("Universal Render Pipeline/Unlit");
            var material = new Material(shader);
            material.hideFlags = HideFlags.HideAndDontSave; material.name = "Activities isolated surface";
            material.SetColor("_BaseColor", colour);
            if (material.HasProperty("_Glow")) material.SetColor("_Glow", glow);
            return material;
        }
        private void AddMesh(string name, MeshBuilder builder, Material[] mats, Transform parent)
        {
            // Persistent variant: the mesh lives until Dispose.
            var mesh = builder.Build(name); meshes.Add(mesh);
            var go = Art.MeshObject(name, mesh, mats, parent, Vector3.zero, false);
            go.layer = Layer;
            SetupRenderer(go.GetComponent<MeshRenderer>());
        }
        private void AddRewardMesh(string name, MeshBuilder builder, Material[] mats, Transform parent)
        {
            // Reward variant: the mesh is freed by ClearRewards.
            var mesh = builder.Build(name); rewardMeshes.Add(mesh);
            var go = Art.MeshObject(name, mesh, mats, parent, Vector3.zero, false);
            go.layer = Layer;
            SetupRenderer(go.GetComponent<MeshRenderer>());
        }
        private static void SetupRenderer(MeshRenderer renderer)
        {
            // Shadows, probes and motion vectors are all off, since the studio has none of them to
            // use.
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off; renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
        }
        private static void Diamond(MeshBuilder b, Vector3 center, Vector3 radius)
        {
            // Eight triangles forming a double pyramid around four equatorial points on the x/z
            // ellipse.
            var top = center + Vector3.up * radius.y; var bottom = center - Vector3.up * radius.y;
            for (int i = 0; i < 4; i++)
            {
                float a = i * Mathf.PI * .5f, c = (i + 1) * Mathf.PI * .5f;
                var p = center + new Vector3(Mathf.Cos(a) * radius.x, 0, Mathf.Sin(a) * radius.z);
                var q = center + new Vector3(Mathf.Cos(c) * radius.x, 0, Mathf.Sin(c) * radius.z);
                b.Tri(top, p, q); b.Tri(bottom, q, p);
            }
        }
        /// <summary>
        /// Clamped smoothstep. Example: 0.25 gives 0.15625, and 0.5 gives 0.5.
        /// </summary>
        private static float Smooth(float x) { x = Mathf.Clamp01(x); return x * x * (3 - 2 * x); }
        /// <summary>
        /// Folds the item's visible fields into one int by repeated multiply and add. Overflow
        /// wraps in the default unchecked context, and the result is compared only for equality
        /// with itemKey.
        /// </summary>
        private static int Signature(Item item) => (((((((int)item.slot * Layer + (int)item.power) * Layer + item.ilvl) * Layer + item.tier) * Layer + (int)item.rarity) * Layer + item.appearanceBase) * Layer + item.visualDesign) * Layer + item.dye.GetHashCode();
        private static RenderTexture NewTarget(string name, int w, int h)
        {
            // 16-bit depth, no anti-aliasing and no mipmaps. The texture is created immediately so
            // it is ready for the first Draw.
            var rt = new RenderTexture(w, h, 16, RenderTextureFormat.ARGB32);
            rt.name = name; rt.filterMode = FilterMode.Bilinear; rt.wrapMode = TextureWrapMode.Clamp; rt.antiAliasing = 1; rt.useMipMap = false; rt.autoGenerateMips = false;
            rt.hideFlags = HideFlags.HideAndDontSave; rt.Create(); return rt;
        }
        private static void Release(RenderTexture target)
        {
            if (!target) return; target.Release(); DestroyOwned(target);
        }
        private static void DestroyOwned(UnityEngine.Object value)
        {
            if (!value) return;
            // Deactivates first because Destroy is deferred in play mode, so the object disappears
            // from this frame's render.
            if (value is GameObject go) go.SetActive(false);
            if (Application.isPlaying) UnityEngine.Object.Destroy(value); else UnityEngine.Object.DestroyImmediate(value);
        }
        private static void ReleaseTemporarySource(GameObject source)
        {
            if (!source) return;
            // Destroys only meshes whose names match this list or that sit on aura objects, and
            // materials on aura objects or with the cubee_ prefix, then the source itself. Other
            // meshes survive because the copies share them.
            var meshes = new HashSet<Mesh>(); var materials = new HashSet<Material>();
            foreach (var filter in source.GetComponentsInChildren<MeshFilter>(true))
            {
                var aura = filter.GetComponent<WeaponAura>();
                if (filter.sharedMesh && (aura || filter.sharedMesh.name == "reaperEyes"
                    || filter.sharedMesh.name == "nockedArrow" || filter.sharedMesh.name == "nockedFletching"
                    || filter.sharedMesh.name == "nockedPoint")) meshes.Add(filter.sharedMesh);
                var renderer = filter.GetComponent<MeshRenderer>();
                if (renderer) foreach (var material in renderer.sharedMaterials)
                    if (material && (aura || material.name.StartsWith("cubee_", StringComparison.Ordinal))) materials.Add(material);
            }
            foreach (var mesh in meshes) DestroyOwned(mesh);
            foreach (var material in materials) DestroyOwned(material);
            DestroyOwned(source);
        }
        /// <summary>
        /// Ends visibility at once and forgets the finished reveal, so RequestReveal will not
        /// replay it.
        /// </summary>
        public void Hide() { visibleUntil = -1f; inspectingFinishedAward = false; lastRevealItems = null; lastRevealElemental = -1; if (studio) studio.SetActive(false); }
        private void OnDisable() { Hide(); }
        public void Dispose()
        {
            // A second call returns immediately. The camera is detached before textures are
            // released, then reward, persistent and studio objects are destroyed.
            if (disposed) return; disposed = true; Hide(); ClearRewards();
            if (Camera) Camera.targetTexture = null; Release(Target); Target = null; Release(elementalIcon); elementalIcon = null;
            foreach (var chest in chests) if (chest != null) { Release(chest.Icon); chest.Icon = null; }
            foreach (var mesh in meshes) if (mesh) DestroyOwned(mesh); meshes.Clear();
            foreach (var material in materials) if (material) DestroyOwned(material); materials.Clear();
            if (studio) DestroyOwned(studio); studio = null; Camera = null;
        }
        private void OnDestroy() => Dispose();
    }
}
