/*
 * Two independent helpers share this file. VisualFx creates one persistent object on first use,
 * with a pool of 36 camera-facing quads and 4 point lights. Impact, Trail and Reward all go
 * through Show, which picks a free slot and a cached material for each atlas; LateUpdate then ages
 * each active slot, steps it through an eight-frame sprite strip, and frees the slot and its light
 * when its time runs out. AttackRing is static state that SlotPos rebuilds at most every quarter
 * second. The rebuild leaves its results on each enemy and in tables that the ranged queries read
 * until the next rebuild.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Jalsafen
{
    /// <summary>The spell system's presentation layer: short-lived Aseprite sprite impacts and trails.
    /// Quads, shared material, cached frame state and a fixed light pool. No particle systems and no
    /// per-frame instantiation.</summary>
    public sealed class VisualFx : MonoBehaviour
    {
        /// <summary>
        /// Each atlas must be one horizontal strip of 8 square frames; MaterialFor rejects any
        /// texture whose width is not height * 8.
        /// </summary>
        private const int Frames = 8;
        private const int ImpactSlots = 28, TrailSlots = 8, LightSlots = 4;
        /// <summary>
        /// Impact atlases take indices 0–5 and trail atlases 6–11, matching the index (trail ? 6 :
        /// 0) + (int)element, so Element values must lie in 0..5.
        /// </summary>
        private static readonly string[] atlasKeys =
        {
            "vfx_impact_physical", "vfx_impact_fire", "vfx_impact_frost", "vfx_impact_arcane",
            "vfx_impact_water", "vfx_impact_poison",
            "vfx_trail_physical", "vfx_trail_fire", "vfx_trail_frost", "vfx_trail_arcane",
            "vfx_trail_water", "vfx_trail_poison",
        };
        private static readonly int MapST = Shader.PropertyToID("_BaseMap_ST");
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        private static VisualFx instance;
        /// <summary>
        /// Slots 0–27 serve impacts and 28–35 serve trails; Show searches only the range for its
        /// kind.
        /// </summary>
        private readonly Clip[] clips = new Clip[ImpactSlots + TrailSlots];
        private readonly Light[] lights = new Light[LightSlots];
        private readonly Material[] materials = new Material[12];
        /// <summary>
        /// A flag is set before the load is attempted, so a failed load stays cached as a null
        /// material and is never retried.
        /// </summary>
        private readonly bool[] loaded = new bool[12];
        private Mesh quad;

        private sealed class Clip
        {
            public Transform transform;
            public MeshRenderer renderer;
            public MaterialPropertyBlock properties = new MaterialPropertyBlock();
            public Light light;
            public Vector3 position;
            public Color color;
            public float age, duration, size;
            /// <summary>
            /// A frame of -1 means nothing has been drawn yet, which forces the first DrawFrame
            /// call to push its properties.
            /// </summary>
            public int element, frame = -1;
            public bool active;
        }

        /// <summary>Returns the manager, creating it on demand.</summary>
        private static VisualFx Ensure()
        {
            // Unity's overloaded bool test also treats a destroyed instance as missing, so the
            // manager is rebuilt after OnDestroy.
            if (instance) return instance;
            GameObject root = new GameObject("FX_Aseprite");
            DontDestroyOnLoad(root);
            instance = root.AddComponent<VisualFx>();
            instance.BuildPool();
            return instance;
        }

        private void BuildPool()
        {
            // The quad is one unit square centred on the origin with UVs spanning 0..1, so
            // _BaseMap_ST alone selects the frame. UploadMeshData(true) frees the CPU copy of the
            // mesh.
            quad = new Mesh { name = "AsepriteSharedQuad" };
            quad.vertices = new[]
            {
                new Vector3(-.5f, -.5f, 0f), new Vector3(-.5f, .5f, 0f),
                new Vector3(.5f, .5f, 0f), new Vector3(.5f, -.5f, 0f),
            };
            quad.uv = new[] { Vector2.zero, Vector2.up, Vector2.one, Vector2.right };
            quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            quad.RecalculateBounds();
            quad.UploadMeshData(true);
            for (int i = 0; i < clips.Length; i++)
            {
                GameObject child = new GameObject(i < ImpactSlots ? "impact" : "trail");
                child.transform.SetParent(transform, false);
                child.AddComponent<MeshFilter>().sharedMesh = quad;
                MeshRenderer renderer = child.AddComponent<MeshRenderer>();
                // A renderer starts disabled; being enabled marks its slot as showing an effect.
                renderer.enabled = false;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.lightProbeUsage = LightProbeUsage.Off;
                renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
                clips[i] = new Clip { transform = child.transform, renderer = renderer };
            }
            for (int i = 0; i < lights.Length; i++)
            {
                GameObject child = new GameObject("impact light");
                child.transform.SetParent(transform, false);
                Light lit = child.AddComponent<Light>();
                lit.type = LightType.Point;
                lit.shadows = LightShadows.None;
                // A disabled light counts as free; Show claims the first one it finds disabled.
                lit.enabled = false;
                lights[i] = lit;
            }
        }

        private Material MaterialFor(bool trail, Element element)
        {
            int index = (trail ? 6 : 0) + (int)element;
            if (loaded[index]) return materials[index];
            loaded[index] = true;
            string key = atlasKeys[index];
            Texture2D atlas = ArtAssets.Texture(key);
            Shader shader = Art.Unlit;
            // When this returns null, the material stays null and Show returns false for this
            // element and kind from then on.
            if (!atlas || !shader || atlas.width != atlas.height * Frames) return null;
            Material material = new Material(shader) { name = "Aseprite_" + key };
            material.SetTexture("_BaseMap", atlas);
            material.SetColor("_BaseColor", Color.white);
            Art.MakeTransparent(material, true);
            // SrcAlpha/One blending is additive, so overlapping bursts brighten rather than cover
            // each other. Culling is off so the quad shows from either side.
            material.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            material.SetFloat("_DstBlend", (float)BlendMode.One);
            material.SetFloat("_Cull", (float)CullMode.Off);
            materials[index] = material;
            return material;
        }

        /// <summary>Burst at a point, optionally lit by a pooled point light.</summary>
        public static bool Impact(Element element, Vector3 pos, Color color, float size = .7f,
            float life = .13f, bool withLight = true)
        {
            // Returns false only when no material exists. Bursts that are culled off screen,
            // merged as duplicates or dropped because every slot is busy still return true.
            return Ensure().Show(false, element, pos, color, size, life, withLight);
        }

        /// <summary>Trail sprite; nearby points of the same element spawned moments apart are
        /// skipped.</summary>
        public static bool Trail(Element element, Vector3 pos, float size, float life = .28f)
        {
            return Ensure().Show(true, element, pos, Color.white, size, life, false);
        }

        /// <summary>Reward burst using the physical impact sprite. Falls back to ImpactFlash when
        /// no sprite is available.</summary>
        public static void Reward(Vector3 pos, Color color, float size, float life, bool withLight = true)
        {
            // The fallback runs only when the physical impact material is unavailable, not when
            // the burst was culled or deduplicated.
            if (!Impact(Element.Physical, pos, color, size, life, withLight))
                ImpactFlash.Spawn(pos, color, size, life, withLight);
        }

        private bool Show(bool trail, Element element, Vector3 pos, Color color, float size,
            float life, bool withLight)
        {
            Material material = MaterialFor(trail, element);
            if (!material) return false;
            Camera camera = PixelCamera.I ? PixelCamera.I.cam : null;
            if (camera)
            {
                Vector3 view = camera.WorldToViewportPoint(pos);
                // Points outside the viewport by more than a 0.2 margin, or behind the camera, are
                // skipped but reported as handled.
                if (view.z < 0f || view.x < -.2f || view.x > 1.2f || view.y < -.2f || view.y > 1.2f)
                    return true;
            }
            int first = trail ? ImpactSlots : 0, last = trail ? clips.Length : ImpactSlots;
            Clip target = null;
            for (int i = first; i < last; i++)
            {
                Clip clip = clips[i];
                // The first inactive slot is remembered, but the scan continues so that every
                // active slot is checked for a near-duplicate.
                if (!clip.active) { if (target == null) target = clip; continue; }
                // A duplicate has the same element, an age under 0.09 s (trail) or 0.035 s
                // (impact), and a distance under 0.6 (trail) or 0.15 (impact), the square roots of
                // the squared limits.
                if (clip.element == (int)element && clip.age < (trail ? .09f : .035f) &&
                    (clip.position - pos).sqrMagnitude < (trail ? .36f : .0225f)) return true;
            }
            // When every slot of this kind is busy, the effect is silently dropped.
            if (target == null) return true;
            target.active = true;
            target.position = pos;
            target.age = 0f;
            target.duration = Mathf.Max(trail ? .04f : .16f, life);
            target.size = Mathf.Clamp(size, .12f, trail ? 2.2f : 3.6f);
            target.element = (int)element;
            target.frame = -1;
            // The physical atlas is tinted toward the caller's colour; other elements keep their
            // atlas colours. For example, a physical impact in red (1,0,0) lerps to (1,.65,.65),
            // then is scaled by 1.6 to (1.6,1.04,1.04). Alpha is set back to 1 afterwards because
            // the multiply also scales alpha.
            target.color = element == Element.Physical ? Color.Lerp(color, Color.white, .65f) : Color.white;
            target.color *= trail ? 1.3f : 1.6f;
            target.color.a = 1f;
            target.renderer.sharedMaterial = material;
            target.renderer.enabled = true;
            target.transform.position = pos;
            target.transform.rotation = PixelCamera.I ? PixelCamera.I.rot
                : Quaternion.Euler(38f, 45f, 0f);
            // For example, an impact of size .7 gives a quad 1.68 units wide; trails use 1.3 times
            // their size.
            target.transform.localScale = Vector3.one * target.size * (trail ? 1.3f : 2.4f);
            // When all four lights are busy, the burst simply gets no light.
            if (withLight)
                foreach (Light lit in lights)
                    if (!lit.enabled)
                    {
                        target.light = lit;
                        lit.transform.position = pos;
                        lit.color = color;
                        // Range uses the unclamped size argument, so size .7 gives 2.1, and any
                        // size from about 1.67 up gives the cap of 5.
                        lit.range = Mathf.Min(5f, size * 3f);
                        lit.intensity = 3f;
                        lit.enabled = true;
                        break;
                    }
            DrawFrame(target, 0);
            return true;
        }

        private void DrawFrame(Clip clip, int frame)
        {
            if (clip.frame == frame) return;
            clip.frame = frame;
            // _BaseMap_ST holds tiling then offset: each frame shows 1/8 of the strip's width,
            // starting at frame/8. For example, frame 3 starts at offset .375.
            clip.properties.SetVector(MapST, new Vector4(1f / Frames, 1f, frame / (float)Frames, 0f));
            clip.properties.SetColor(BaseColor, clip.color);
            clip.renderer.SetPropertyBlock(clip.properties);
        }

        private void LateUpdate()
        {
            // Without a PixelCamera, the quads use a fixed rotation.
            Quaternion rotation = PixelCamera.I ? PixelCamera.I.rot
                : Quaternion.Euler(38f, 45f, 0f);
            foreach (Clip clip in clips)
            {
                if (!clip.active) continue;
                // Unscaled time keeps effects playing at the same speed when timeScale changes.
                clip.age += Time.unscaledDeltaTime;
                float u = clip.age / clip.duration;
                if (u >= 1f)
                {
                    clip.active = false;
                    clip.renderer.enabled = false;
                    if (clip.light) { clip.light.enabled = false; clip.light = null; }
                    continue;
                }
                clip.transform.rotation = rotation;
                // For example, with a duration of .16 and an age of .05, u is .3125 and the frame
                // is floor(2.5) = 2. The clamp keeps u just under 1 on frame 7.
                DrawFrame(clip, Mathf.Min(Frames - 1, Mathf.FloorToInt(u * Frames)));
                // The light fades linearly from 3 toward 0 over the clip's life.
                if (clip.light) clip.light.intensity = 3f * (1f - u);
            }
        }

        private void OnDestroy()
        {
            // Only the materials and the mesh made here are destroyed; textures come from
            // ArtAssets and are left alone.
            foreach (Material material in materials) if (material) Destroy(material);
            if (quad) Destroy(quad);
            if (instance == this) instance = null;
        }
    }

    /// <summary>Assigns melee enemies to fixed sectors around the hero, with wait points on a wider
    /// ring when every sector is taken. Ranged AI can ask which melee points are occupied.</summary>
    public static class AttackRing
    {
        /// <summary>
        /// 12 sectors of 30° and 16 wait points of 22.5° each cover a full circle.
        /// </summary>
        private const int Sectors = 12;
        private const int   WaitSectors = 16;
        private const int MaxCons = 48;
        private const float SectorDeg = 30f;
        private const float WaitDeg = 22.5f;
        /// <summary>
        /// These kind codes are stored in ringKind and returned by SlotPos.
        /// </summary>
        private const int NONE = 0, RESIDENT = 1, WAIT = 2, FREE = 3;
        /// <summary>
        /// A MEDIUM enemy occupies sector s and s+1, wrapping past sector 11, and stands at their
        /// shared midpoint.
        /// </summary>
        private const int NARROW = 1, MEDIUM = 2;
        private const float HandoverPenalty = 20f;
        private const float WaitRadiusGap = 1.2f;
        private const float LegitimateDetourBudget = 2.5f;
        private const int PostCapPerFrame = 2;
        private const float MeleeCoverBehindDeg = 40f;
        private static readonly Enemy[] cons = new Enemy[MaxCons];
        private static readonly float[] consD = new float[MaxCons];
        private static readonly float[] consBear = new float[MaxCons];
        private static readonly bool[] taken = new bool[MaxCons];
        private static readonly Enemy[] occ = new Enemy[Sectors];
        private static readonly Enemy[] occW = new Enemy[WaitSectors];
        /// <summary>
        /// The capacity is 28 because at most 12 resident points and 16 wait points can be assigned
        /// in one rebuild.
        /// </summary>
        private static readonly Vector3[] slotPts = new Vector3[28];
        private static int nc;
        private static int nSlotPts;
        /// <summary>
        /// A value of -1 forces a rebuild on the next SlotPos call.
        /// </summary>
        private static float nextAt = -1f;
        private static Player owner;
        private static int postTaken, postFrame = -1;

        public static void Clear()
        {
            for (int i = 0; i < MaxCons; i++) cons[i] = null;
            for (int i = 0; i < Sectors; i++) occ[i] = null;
            for (int i = 0; i < WaitSectors; i++) occW[i] = null;
            // Enemies keep whatever ringKind they already had; only these tables are reset.
            nc = 0; nSlotPts = 0; nextAt = -1f; owner = null;
        }

        /// <summary>
        /// Returns a kind code and fills pos only for RESIDENT and WAIT. For NONE and FREE, pos
        /// stays zero. Any hero other than Player.I gets NONE without a rebuild.
        /// </summary>
        public static int SlotPos(Enemy e, Player hero, out Vector3 pos)
        {
            pos = Vector3.zero;
            if (!hero || hero != Player.I) return 0;
            float now = Time.time;
            if (now >= nextAt || owner != hero) Rebuild(hero, now);
            int k = e.ringKind;
            if (k == NONE) return NONE;
            if (k == FREE) return FREE;
            float rad = e.ringAngle * Mathf.Deg2Rad;
            // The angle is measured from +x toward +z on the ground plane, and y is forced to 0.
            pos = hero.Pos + new Vector3(Mathf.Cos(rad), 0f, Mathf.Sin(rad)) * e.ringR;
            pos.y = 0f;
            return k;
        }

        private static void Rebuild(Player hero, float now)
        {
            nextAt = now + 0.25f;
            owner = hero;
            // Last rebuild's consumers are reset to NONE first, so an enemy that drops out of the
            // list is not left holding a stale slot.
            for (int i = 0; i < nc; i++) if (cons[i]) cons[i].ringKind = NONE;
            for (int i = 0; i < Sectors; i++) occ[i] = null;
            for (int i = 0; i < WaitSectors; i++) occW[i] = null;
            nc = 0; nSlotPts = 0;
            Vector3 hp = hero.Pos;
            // With navigation not ready, every enemy is left as NONE and the tables stay empty.
            if (!Nav.Ready) return;
            List<Enemy> all = Enemy.Active;
            for (int t = 0; t < all.Count && nc < MaxCons; t++)
            {
                Enemy e = all[t];
                if (!e || !e.NavRingConsumer(hp, out float hd)) continue;
                int i = nc++;
                // An insertion sort orders consumers ascending by the value NavRingConsumer
                // reports, so earlier entries choose sectors first. Anything past the 48th
                // consumer is ignored.
                while (i > 0 && consD[i - 1] > hd) { cons[i] = cons[i - 1]; consD[i] = consD[i - 1]; i--; }
                cons[i] = e; consD[i] = hd;
            }
            for (int i = 0; i < nc; i++)
            {
                Vector3 d = cons[i].Pos - hp;
                // Bearings are wrapped into 0..360 so that they match the sector angles.
                consBear[i] = Mathf.Repeat(Mathf.Atan2(d.z, d.x) * Mathf.Rad2Deg, 360f);
                taken[i] = false;
            }
            for (int i = 0; i < nc; i++)
            {
                Enemy e = cons[i];
                // An enemy mid-swing that already holds a sector keeps it, with its stored width,
                // provided no earlier swinger has claimed that space.
                if (!e.NavSwinging || e.ringSector < 0 || e.ringPrevSector < 0) continue;
                int s = e.ringSector, w = e.ringWeight;
                if (occ[s] != null || (w == MEDIUM && occ[(s + 1) % Sectors] != null)) continue;
                occ[s] = e; if (w == MEDIUM) occ[(s + 1) % Sectors] = e;
                Assign(e, RESIDENT, s, w, SectorAngle(s, w), e.NavRingRadius, hp);
                taken[i] = true;
            }
            for (int i = 0; i < nc; i++)
            {
                if (taken[i]) continue;
                Enemy e = cons[i];
                // Enemies with a radius of 1.1 or more need two adjacent sectors.
                int needW = e.radius >= 1.1f ? MEDIUM : NARROW;
                float r = e.NavRingRadius;
                int best = -1; float bestCost = float.MaxValue;
                for (int s = 0; s < Sectors; s++)
                {
                    if (occ[s] != null || (needW == MEDIUM && occ[(s + 1) % Sectors] != null)) continue;
                    float ang = SectorAngle(s, needW);
                    // Cost is the angular gap plus 20 unless this is the previous sector. For
                    // example, at bearing 100°, sector 3 (90°) costs 30 while a previous sector 4
                    // (120°) costs 20, so the enemy stays put.
                    float c = Mathf.Abs(Mathf.DeltaAngle(consBear[i], ang)) + (s == e.ringPrevSector ? 0f : HandoverPenalty);
                    // The cheap cost check runs before the navigation checks, so Valid is called
                    // only for candidates that would improve on the best so far.
                    if (c >= bestCost || !Valid(e, hp, ang, r)) continue;
                    best = s; bestCost = c;
                }
                if (best >= 0)
                {
                    occ[best] = e; if (needW == MEDIUM) occ[(best + 1) % Sectors] = e;
                    Assign(e, RESIDENT, best, needW, SectorAngle(best, needW), r, hp);
                    continue;
                }
                // Only when every melee sector is full: wait at a wider standoff.
                float wr = r + WaitRadiusGap;
                int bestW = -1; bestCost = float.MaxValue;
                for (int w = 0; w < WaitSectors; w++)
                {
                    if (occW[w] != null) continue;
                    float ang = w * WaitDeg;
                    // The stay-put discount here is 15, three quarters of the melee handover
                    // penalty.
                    float c = Mathf.Abs(Mathf.DeltaAngle(consBear[i], ang)) + (w == e.ringPrevWait ? 0f : HandoverPenalty * 0.75f);
                    if (c >= bestCost || !Valid(e, hp, ang, wr)) continue;
                    bestW = w; bestCost = c;
                }
                if (bestW >= 0)
                {
                    // A wait assignment leaves ringPrevSector untouched, so the discount for
                    // returning to the old melee sector survives.
                    occW[bestW] = e; e.ringPrevWait = bestW;
                    Assign(e, WAIT, -1, 1, bestW * WaitDeg, wr, hp);
                    continue;
                }
                // No valid point: keep the last angle at the wait radius, unclaimed.
                e.ringKind = FREE; e.ringR = wr; e.ringSector = -1;
            }
        }

        /// <summary>
        /// For example, sector 11 at NARROW width is 330°; at MEDIUM width it is 345°, midway
        /// between sectors 11 and 0.
        /// </summary>
        private static float SectorAngle(int s, int w) { return s * SectorDeg + (w == MEDIUM ? SectorDeg * 0.5f : 0f); }

        private static void Assign(Enemy e, int kind, int sector, int w, float angle, float r, Vector3 hp)
        {
            e.ringKind = kind; e.ringAngle = angle; e.ringR = r; e.ringWeight = w;
            if (sector >= 0) { e.ringSector = sector; e.ringPrevSector = sector; }
            else e.ringSector = -1;
            // Each world point is kept for NearMeleeSlot until the next rebuild.
            if (nSlotPts < slotPts.Length)
            {
                float rad = angle * Mathf.Deg2Rad;
                slotPts[nSlotPts++] = hp + new Vector3(Mathf.Cos(rad), 0f, Mathf.Sin(rad)) * r;
            }
        }

        private static bool Valid(Enemy e, Vector3 hp, float angDeg, float r)
        {
            float rad = angDeg * Mathf.Deg2Rad;
            Vector3 p = hp + new Vector3(Mathf.Cos(rad), 0f, Mathf.Sin(rad)) * r;
            NavSize sz = e.NavSz;
            // The spot must fit the enemy's footprint, lie outside safe zones and have a straight
            // line from the hero that is open at size S.
            if (!Nav.FootprintOpen(p, sz, e.radius) || World.InSafeZone(p)) return false;
            if (!Nav.LineOpen(hp, p, NavSize.S, false, false)) return false;
            // When a hero distance field exists, its path distance may exceed the ring radius by
            // at most 2.5. For example, at r = 1.5 the limit is 4.
            return !HeroField.Has(sz) || HeroField.PathMPeek(p, sz) <= r + LegitimateDetourBudget;
        }

        // Ranged AI asks whether it may commit to a post; at most two commits per frame.
        public static bool TakePostBudget()
        {
            int f = Time.frameCount;
            // The counter resets on the first call of each new frame.
            if (f != postFrame) { postFrame = f; postTaken = 0; }
            if (postTaken >= PostCapPerFrame) return false;
            postTaken++;
            return true;
        }

        public static bool NearMeleeSlot(Vector3 p, float r)
        {
            float r2 = r * r;
            // Points come from the last rebuild, and distance is measured on the ground plane
            // only.
            for (int i = 0; i < nSlotPts; i++)
            {
                Vector3 d = slotPts[i] - p; d.y = 0f;
                if (d.sqrMagnitude < r2) return true;
            }
            return false;
        }

        public static bool BehindMelee(float angDeg)
        {
            for (int i = 0; i < nc; i++)
                if (cons[i] && Mathf.Abs(Mathf.DeltaAngle(consBear[i], angDeg)) < MeleeCoverBehindDeg) return true;
            return false;
        }

        /// <summary>Returns the enemy's stored ranged post, if it has one.</summary>
        public static bool Post(Enemy e, out Vector3 post)
        {
            post = e.postPos;
            return e.hasPost;
        }

        /// <summary>
        /// The count of consumers found by the last rebuild, 0 after Clear.
        /// </summary>
        public static int Consumers { get { return nc; } }
    }
}
