/*
 * Draws pooled, additive-style flame meshes around the local player and the nearest on-screen
 * remote players, driven by combo and gold values. A self-booted persistent component re-picks
 * targets every 0.1 seconds in Select. It sorts candidates by distance and binds them to reusable
 * Instance slots through MatchPool. LateUpdate then advances each bound slot every frame,
 * smoothing its combo, packing shader state into a property block and handing body masks to at
 * most one or two nearest owners. A halo pass reads the same active list just before the pixel
 * camera renders. The mesh, noise texture and material are static and shared by every pooled
 * renderer.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Jalsafen
{
    /// <summary>Pooled world-space VIP aura flames for the local player and nearby remote players.</summary>
    [DefaultExecutionOrder(300)]
    public sealed class VipAuraWorld05 : MonoBehaviour
    {
        /// <summary>
        /// Singleton guard: Boot creates at most one pool, and OnDestroy releases the shared
        /// resources only for this instance.
        /// </summary>
        private static VipAuraWorld05 instance;
        private static Mesh mesh;
        private static Texture2D noise;
        private static Material material;
        /// <summary>
        /// Unscaled time at which Select may run again, so paused or slowed game time does not
        /// stall target changes.
        /// </summary>
        private float nextSelection;
        private VipAuraHaloPass05 halo;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // A scene load after the first finds the surviving DontDestroyOnLoad pool and does not
            // create another.
            if (instance) return;
            var owner = new GameObject("VIP aura05 cosmetic pool");
            DontDestroyOnLoad(owner);
            instance = owner.AddComponent<VipAuraWorld05>();
        }

        private void OnEnable()
        {
            RenderPipelineManager.beginCameraRendering += CameraBegin;
        }

        private void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= CameraBegin;
            // The halo pass is disposed here and rebuilt lazily by CameraBegin after re-enabling;
            // masks are likewise recreated on demand by LateUpdate.
            if (halo != null)
            {
                halo.Dispose();
                halo = null;
            }
            foreach (var item in pool)
            {
                if (item.flame) item.flame.enabled = false;
                if (item.mask != null) item.mask.Dispose();
                item.mask = null;
            }
        }

        private void OnDestroy()
        {
            // A stray second component must not tear down the statics that the real pool's
            // renderers still use.
            if (instance != this) return;
            instance = null;
            foreach (var item in pool)
                if (item.mask != null) item.mask.Dispose();
            if (mesh) Destroy(mesh);
            if (noise) Destroy(noise);
            if (material) Destroy(material);
            // Nulling the statics makes ResourcesReady rebuild them if a new pool boots later.
            mesh = null;
            noise = null;
            material = null;
        }

        private void LateUpdate()
        {
            VipAuraAccount05.Tick();

            // Selecting/sorting is throttled; playback advances every frame.
            if (Time.unscaledTime >= nextSelection)
            {
                nextSelection = Time.unscaledTime + 0.1f;
                Select();
            }

            int refinedRemotes = 0;
            foreach (var item in active)
            {
                // Re-checks every frame the state that could change between the 0.1 second
                // selections, so a flame hides as soon as its owner dies, goes silent or the scene
                // transitions.
                bool shown = item.owner && item.rig &&
                             !Game.ChoosingClass && !Game.Traveling &&
                             (!item.local || (VipAuraAccount05.Show && !item.local.dead)) &&
                             (item.remote ? Net.Connected && !item.remote.dead && !item.remote.Silent && Ghosts.OthersFx != 2 : true);
                item.flame.enabled = shown;
                if (!shown) continue;

                float requestedCombo;
                if (item.local)
                {
                    requestedCombo = VipAuraStyle13.PowerForRank(item.local.StyleRank);
                    item.gold = VipAuraAccount05.Gold;
                }
                else
                {
                    Net.AuraStamp05 remoteAura;
                    if (!Net.TryAuraStamp05(item.remote.id, out remoteAura))
                    {
                        item.flame.enabled = false;
                        continue;
                    }
                    // Square-root easing of the networked combo: 150 gives 1, 600 gives 2 and 37.5
                    // gives 0.5.
                    requestedCombo = Mathf.Sqrt(remoteAura.combo / 150f);
                    item.gold = VipAuraAccount05.GoldFor(remoteAura.kills);
                }
                // The clamp keeps a long hitch from snapping combo straight to its target.
                float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0f, 0.1f);
                // Frame-rate independent approach that rises faster than it falls: at dt 0.016 a
                // rising value closes 1 - exp(-0.128), about 12% of the gap, while a falling one
                // closes about 8%.
                item.combo = Mathf.Lerp(item.combo, requestedCombo, 1f - Mathf.Exp(-dt * (requestedCombo > item.combo ? 8f : 5f)));
                // Flow is an ever-growing animation phase whose speed rises with combo: 0.85 units
                // per second at combo 0 and 1.8 at combo 1.
                item.flow += dt * (0.85f + item.combo * 0.95f);

                item.flame.transform.SetPositionAndRotation(item.rig.position, Quaternion.identity);
                // Shader state packs x = tuned flame strength, y = smoothed combo, z = gold and w
                // = flow phase.
                item.properties.SetVector("_AuraState", new Vector4(VipAuraTuning18.Flame(item.combo), item.combo, item.gold, item.flow));
                item.flame.SetPropertyBlock(item.properties);
                item.UpdateBounds();

                // Active is distance-sorted with the local player first, so the first one (mobile)
                // or two slots counted here get body masks. Masks of later slots are released so
                // their cost stays bounded.
                if (item.local || Ghosts.OthersFx == 0)
                {
                    int activeLimit = Mobile ? 1 : 2;
                    if (refinedRemotes < activeLimit)
                    {
                        ++refinedRemotes;
                        // A mask is only built when the slot has collected body renderers.
                        if (item.mask == null && item.body != null)
                            item.mask = new VipAuraBodyMask05(item.body);
                    }
                    else if (item.mask != null)
                    {
                        item.mask.Dispose();
                        item.mask = null;
                    }
                }
                else if (item.mask != null)
                {
                    item.mask.Dispose();
                    item.mask = null;
                }
            }
        }

        private static bool ResourcesReady()
        {
            // The material is created last, so its presence means the mesh and noise already
            // exist.
            if (material) return true;
            var shader = Resources.Load<Shader>("JalsafenArt/VipAura03/VipAuraFlame03");
            // With no usable shader, Select drops its count to zero and no flames are pooled or
            // shown.
            if (!shader || !shader.isSupported) return false;
            mesh = VipAuraPreviewGeometry03.Mesh();
            noise = VipAuraPreviewGeometry03.Noise();
            material = new Material(shader)
            {
                name = "VIP aura05 shared approved flame",
                hideFlags = HideFlags.HideAndDontSave
            };
            material.SetTexture("_AuraNoise", noise);
            material.SetFloat("_UseExplicitVP", 0f);
            material.SetVector("_ViewOverride", Vector4.zero);
            return true;
        }

        private void Select()
        {
            candidates.Clear();
            var local = Player.I;
            // The same gate covers remotes too, so trial, validation and art-review modes hide
            // every aura, not just the local one.
            bool ownerEligible = local && local.rig &&
                                 !Game.ChoosingClass && !Game.Traveling &&
                                 !Game.Trial && !ArtAssets.ValidationMode &&
                                 !Online.LocalArtReview;
            if (ownerEligible && VipAuraAccount05.Show && !local.dead)
                candidates.Add(new Candidate
                {
                    local = local,
                    owner = local.transform,
                    rig = local.rig.transform,
                    distance = -1f,
                    gold = VipAuraAccount05.Gold
                });

            if (ownerEligible && Net.Connected && Ghosts.OthersFx != 2)
                foreach (var remote in Net.Remotes.Values)
                {
                    if (!remote || !remote.Rig || remote.dead || remote.Silent ||
                        !Net.TryAuraStamp05(remote.id, out Net.AuraStamp05 stamp)) continue;
                    float distance = (local.Pos - remote.Pos).sqrMagnitude;
                    // Squared-distance cutoffs: 900 is 30 units on mobile or touch, and 2025 is 45
                    // units otherwise.
                    if (distance > (Mobile ? 900f : 2025f)) continue;
                    if (PixelCamera.I && PixelCamera.I.cam)
                    {
                        Vector3 viewport = PixelCamera.I.cam.WorldToViewportPoint(remote.Pos + Vector3.up);
                        // Drops remotes behind the camera or outside the view plus a 15% margin on
                        // each side. The margin lets a flame already exist as a player walks on
                        // screen.
                        if (viewport.z <= 0f || viewport.x < -0.15f || viewport.x > 1.15f ||
                            viewport.y < -0.15f || viewport.y > 1.15f) continue;
                    }
                    candidates.Add(new Candidate
                    {
                        remote = remote,
                        owner = remote.transform,
                        rig = remote.Rig.transform,
                        distance = distance,
                        gold = VipAuraAccount05.GoldFor(stamp.kills),
                        revision = remote.AppearanceRevision,
                        combo = stamp.combo
                    });
                }

            candidates.Sort((a, b) => a.distance.CompareTo(b.distance));
            int count = Mathf.Min(MaximumCount, candidates.Count);
            // Skips loading resources when nobody qualifies; on failure the pool is neither grown
            // nor bound.
            if (count > 0 && !ResourcesReady()) count = 0;

            // The pool only grows, up to MaximumCount, so MatchPool always finds enough slots;
            // surplus instances are hidden below rather than destroyed.
            while (pool.Count < count)
            {
                var child = new GameObject("VIP aura05 pooled flame");
                child.transform.SetParent(transform, false);
                child.AddComponent<MeshFilter>().sharedMesh = mesh;
                var meshRenderer = child.AddComponent<MeshRenderer>();
                meshRenderer.sharedMaterial = material;
                // Shadows, probes and motion vectors are switched off for these flames.
                meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
                meshRenderer.receiveShadows = false;
                meshRenderer.lightProbeUsage = LightProbeUsage.Off;
                meshRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
                meshRenderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
                pool.Add(new Instance { flame = meshRenderer });
            }

            MatchPool(count);

            for (int i = 0; i < count; ++i)
            {
                var item = active[i];
                item.flame.enabled = true;
                var candidate = candidates[i];
                // A new owner, rig or appearance revision invalidates the collected body renderers
                // and the smoothed values. The slot then starts again from combo and flow 0.
                if (item.owner != candidate.owner || item.rig != candidate.rig ||
                    item.revision != candidate.revision)
                {
                    if (item.mask != null) item.mask.Dispose();
                    item.mask = null;
                    item.body = VipAuraBodyMask05.Collect(candidate.rig);
                    item.combo = item.flow = 0f;
                }
                item.owner = candidate.owner;
                item.rig = candidate.rig;
                item.local = candidate.local;
                item.remote = candidate.remote;
                item.revision = candidate.revision;
                item.gold = candidate.gold;
            }

            // Slots left out of this selection are hidden and drop their references and mask, so
            // they hold no stale players.
            foreach (var item in pool)
            {
                if (active.Contains(item)) continue;
                item.flame.enabled = false;
                item.owner = item.rig = null;
                item.body = null;
                if (item.mask != null) item.mask.Dispose();
                item.mask = null;
            }
        }

        /// <summary>
        /// Fills active in candidate order, preferring the slot already bound to the same owner so
        /// its combo, flow and mask carry over. The second pass gives remaining candidates any free
        /// slot. It relies on pool holding at least count instances, which Select ensures before
        /// calling.
        /// </summary>
        private void MatchPool(int count)
        {
            active.Clear();
            for (int i = 0; i < count; ++i)
            {
                Instance item = null;
                foreach (var candidate in pool)
                    if (candidate.owner == candidates[i].owner && !active.Contains(candidate)) { item = candidate; break; }
                active.Add(item);
            }
            for (int i = 0; i < count; ++i)
            {
                if (active[i] != null) continue;
                foreach (var candidate in pool)
                    if (!active.Contains(candidate)) { active[i] = candidate; break; }
            }
        }

        private void CameraBegin(ScriptableRenderContext context, Camera camera)
        {
            // Only the pixel camera gets the halo pass, and only while some active slot owns a
            // mask.
            if (!PixelCamera.I || camera != PixelCamera.I.cam ||
                !VipAuraHaloPass05.HasMaskOwners(active)) return;
            if (halo == null) halo = new VipAuraHaloPass05();
            halo.Enqueue(camera, active);
        }

        internal static Texture2D SharedNoise { get { return noise; } }

        public static int ActiveCount { get { return instance ? instance.active.Count : 0; } }
        /// <summary>
        /// Caps the pool at 4 flames on mobile or touch and 8 elsewhere.
        /// </summary>
        public static int MaximumCount { get { return Application.isMobilePlatform || TouchControls.Active ? 4 : 8; } }
        internal static bool Mobile { get { return Application.isMobilePlatform || TouchControls.Active; } }

        /// <summary>
        /// One pooled flame renderer plus the owner binding, collected body renderers, optional
        /// mask and smoothed shader inputs for it.
        /// </summary>
        internal sealed class Instance
        {
            internal Transform owner;
            internal Transform rig;
            internal RemotePlayer remote;
            internal Player local;
            internal MeshRenderer flame;
            internal Renderer[] body;
            internal VipAuraBodyMask05 mask;
            internal float combo;
            internal float gold;
            internal float flow;
            internal int revision;
            internal Bounds bounds;
            internal readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
            /// <summary>
            /// True while the slot has a live owner, an enabled flame and an owner that is not
            /// dead.
            /// </summary>
            internal bool Visible
            {
                get
                {
                    return owner && flame && flame.enabled &&
                           (!local || !local.dead) && (!remote || !remote.dead);
                }
            }

            /// <summary>
            /// Unions the world bounds of the body renderers that are enabled and active. If none
            /// qualify, or body is null, bounds keeps its previous value.
            /// </summary>
            internal void UpdateBounds()
            {
                bool any = true;
                if (body == null) return;
                foreach (var renderer in body)
                {
                    if (renderer == null || !renderer.enabled ||
                        !renderer.gameObject.activeInHierarchy) continue;
                    if (any) { bounds = renderer.bounds; any = false; }
                    else bounds.Encapsulate(renderer.bounds);
                }
            }
        }

        /// <summary>
        /// Per-selection snapshot of one eligible player. For the local player, distance is -1 and
        /// revision stays 0.
        /// </summary>
        private struct Candidate
        {
            internal Player local;
            internal RemotePlayer remote;
            internal Transform owner;
            internal Transform rig;
            internal float distance;
            internal float gold;
            internal int revision;
            internal int combo;
        }

        /// <summary>
        /// Sorted candidates for the current selection, cleared and refilled by Select.
        /// </summary>
        private readonly List<Candidate> candidates = new List<Candidate>(32);
        /// <summary>
        /// Slots bound this selection, in candidate order; the halo pass also reads it.
        /// </summary>
        internal readonly List<Instance> active = new List<Instance>(8);
        private readonly List<Instance> pool = new List<Instance>(8);
    }
}
