/*
 * Builds enemy bodies from rig specs and keeps the per-renderer shader state that animates them
 * afterwards. Build creates one pivot per part and then dresses each pivot with an authored model
 * or a box, ring or cluster blockout. Each look resolves through RawLookMaterial, then
 * FinishPaint, then MotionMaterial, and glow submeshes are recorded as LodeGlowSlot entries on the
 * LodeBody. Static dictionaries cache materials, meshes, outline hulls and GPU-orbit meshes, so
 * repeated builds share them. The ruleColors map holds core colour, shoal keep and coil, death and
 * pulse values per renderer; the Set* methods update it and write property blocks, and
 * ComposeRuleEmission replays it for other hooks. The last section generates the kit's procedural
 * surface, ground, mask and effect textures from palettes and hashed noise.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    // Lode rig kit: builds bodies from rig specs (authored models or blockouts), their outline
    // hulls, core glows and orbit meshes, plus the kit's materials and procedural textures.
    public static class LodeKit
    {
        /// <summary>
        /// Variant ids compared with Build's variant argument. Build(kindId) also treats 3
        /// (RareLook) as a request for the kind's rare spec. VariantCore and VariantTint react only
        /// to Elite, Ascended and Corrupted.
        /// </summary>
        public const int Normal = 0, Elite = 1, Ascended = 2, RareLook = 3, Corrupted = 4;
        /// <summary>
        /// Outline thickness in world units. Callers divide it by the body or prop scale, and the
        /// root's localScale multiplies it back, so the shell keeps this thickness on screen. For
        /// example, a body at scale 2 builds its hulls 0.03375 thick locally.
        /// </summary>
        const float OutlineWorld = 0.0675f;
        /// <summary>
        /// Glow strengths. CoreK is the default strength for lode_glow and the divisor that SetCore
        /// normalises k by. LensK is used for blockout lens pips, MaskK for masked surfaces, and
        /// StarK for the ascended star and the mote effect.
        /// </summary>
        const float CoreK = 1.15f, LensK = 1.10f, MaskK = 0.85f, StarK = 1.30f, LightK = 0.95f;
        /// <summary>
        /// Same numbering as the kind values RawLookMaterial returns as literals: 0 plain or
        /// emissive, 1 unlit glow, 2 masked emission, 3 translucent, 4 emissive that is flagged as
        /// glowing.
        /// </summary>
        const int KPlain = 0, KLight = 1, KMask = 2, KClear = 3, KSheen = 4;
        /// <summary>
        /// Same numbering as the MatKey.mode literals: 0 plain, 1 mask, 2 emissive, 3 alpha
        /// translucent, 4 additive, 5 glow. Adding 16 marks the two-sided copy made by Store.
        /// </summary>
        const int MPlain = 0, MMask = 1, MEmit = 2, MAlpha = 3, MAdd = 4, MGlow = 5, MFx = 6, TwoSided = 16;
        /// <summary>
        /// Pink replaces the core glow colour of Ascended bodies in VariantCore and colours the
        /// crown star built by SetAscended.
        /// </summary>
        public static readonly Color Pink = new Color(1f, 0.3608f, 0.7843f);
        public static readonly Color Mint = new Color(0.3608f, 1f, 0.6902f);
        /// <summary>
        /// VariantCore swaps core glows of Corrupted bodies to this colour.
        /// </summary>
        public static readonly Color CorruptViolet = new Color(0.7529f, 0.502f, 1f);
        public static readonly Color Needle = Art.Hex("ffd34a");
        /// <summary>
        /// Base tint that LookOf gives lode_gold looks. EliteTrim brightens it further through
        /// VariantTint.
        /// </summary>
        static readonly Color Gold = new Color(0.91f, 0.86f, 0.76f);
        /// <summary>
        /// VariantTint multiplies every look tint of a Corrupted body by this colour. For example,
        /// a white tint becomes (0.8, 0.64, 1).
        /// </summary>
        static readonly Color CorruptTint = new Color(0.8f, 0.64f, 1f);

        // Painted (lift/metal) copies of look materials, cached per source and finish.
        static readonly Dictionary<PaintedKey, Material> painted = new Dictionary<PaintedKey, Material>();
        /// <summary>
        /// Body that Painted passes for looks that belong to no rig. Variant 0 applies no
        /// recolouring. The null coreHex, together with a default part, keeps the core flag false.
        /// The name "prop" matches none of MotionMaterial's rig rules.
        /// </summary>
        static readonly LodeBody propBody = new LodeBody {
            spec = new LodeRigSpec { name = "prop", coreHex = null }, variant = 0 };

        /// <summary>
        /// Identity of a painted copy: the source material plus every finish value FinishPaint
        /// writes. Two looks that differ only in roughness therefore get separate copies.
        /// </summary>
        struct PaintedKey : IEquatable<PaintedKey> {
            public Material source;
            public Color liftColor;
            public float lift, metallic, roughness;
            public bool hasMetal;
            public bool Equals(PaintedKey other) {
                return source == other.source && liftColor == other.liftColor &&
                    lift == other.lift && metallic == other.metallic &&
                    roughness == other.roughness && hasMetal == other.hasMetal; }
            public override bool Equals(object other) {
                return other is PaintedKey && Equals((PaintedKey)other); }
            public override int GetHashCode() {
                // Multiply-by-397 XOR fold over all six fields, matching the fields Equals
                // compares.
                return (((((source == null ? 0 : source.GetHashCode()) * 397 ^
                    liftColor.GetHashCode()) * 397 ^ lift.GetHashCode()) * 397 ^
                    metallic.GetHashCode()) * 397 ^ roughness.GetHashCode()) * 397 ^
                    (hasMetal ? 1 : 0); }
        }

        // ---------------------------------------------------------------- motion

        struct MotionKey { public Material source; public int flags;
            /// <summary>
            /// Keys match on source and flags. Flags holds MotionMaterial's bit set, -300 for
            /// static-orbit copies, or 1000 plus radius×10 for debris materials, so these three
            /// uses never share an entry for the same source.
            /// </summary>
            public override bool Equals(object obj) { if (!(obj is MotionKey)) return false;
                var k = (MotionKey)obj; return source == k.source && flags == k.flags; }
            public override int GetHashCode() {
                return ((source != null ? source.GetHashCode() : 0) * 397 ^ flags); } }
        /// <summary>
        /// Shared cache for motion copies, static-orbit copies and debris orbit materials, told
        /// apart by MotionKey.flags.
        /// </summary>
        static readonly Dictionary<MotionKey, Material> motionMaterials = new Dictionary<MotionKey, Material>();
        /// <summary>
        /// Rule state per renderer. An entry stays until ReleaseRuleBlocks or ReleaseShoalBlocks
        /// removes it, and ComposeRuleEmission reads it back.
        /// </summary>
        static readonly Dictionary<UnityEngine.Renderer, RuleColor> ruleColors = new Dictionary<UnityEngine.Renderer, RuleColor>();
        /// <summary>
        /// One scratch block shared by all writers. Each writer first reads the renderer's current
        /// block into it, so properties it doesn't touch survive the write back.
        /// </summary>
        static readonly MaterialPropertyBlock coreBlock = new MaterialPropertyBlock();
        static readonly int RuleOnId = Shader.PropertyToID("_RuleCoreOn");
        static readonly int RuleColorId = Shader.PropertyToID("_RuleCoreColor");
        static readonly int OrbitKeepId = Shader.PropertyToID("_OrbitKeep");
        static readonly int OrbitCoilId = Shader.PropertyToID("_OrbitCoil");
        static readonly int OrbitDeathId = Shader.PropertyToID("_OrbitDeath");
        static readonly int OrbitDeathBaseId = Shader.PropertyToID("_OrbitDeathBase");
        static readonly int CorePulseId = Shader.PropertyToID("_LodeCorePulse");
        /// <summary>
        /// Orbit mesh identity. rig separates the Ironshoal and Monolith entries, and count is the
        /// emitted fish count, so a quality change builds and caches a separate mesh.
        /// </summary>
        struct OrbitKey { public Mesh source; public int rig, count;
            public override bool Equals(object obj) { if (!(obj is OrbitKey)) return false;
                var k = (OrbitKey)obj; return source == k.source && rig == k.rig && count == k.count; }
            public override int GetHashCode() {
                return (((source != null ? source.GetHashCode() : 0) * 397 ^ rig) * 397 ^ count); } }
        static readonly Dictionary<OrbitKey, Mesh> orbitMeshes = new Dictionary<OrbitKey, Mesh>();
        /// <summary>
        /// Debris ring meshes keyed by (count, radius, height, seed).
        /// </summary>
        static readonly Dictionary<Vector4, Mesh> debrisMeshes = new Dictionary<Vector4, Mesh>();
        /// <summary>
        /// Death hulls keyed by the source mesh's hash code and the shell thickness in 1e-4 steps.
        /// </summary>
        static readonly Dictionary<Vector2Int, Mesh> deathHulls = new Dictionary<Vector2Int, Mesh>();
        // shoal painted submesh index counts, in slot order.
        static readonly int[] ShoalIndices = { 432, 24, 192, 24, 432, 648 };
        /// <summary>
        /// Per-renderer record. color and on come from SetCore/ResetCore; shoal, keep and coil from
        /// SetShoalState; dead, deathT and deathBase from SetShoalDeath; pulse and corePulse from
        /// SetCorePulse. The default value means everything is off.
        /// </summary>
        struct RuleColor { public Color color; public bool on, shoal, dead, pulse;
            public float keep, coil, deathT, deathBase, corePulse; }

        /// <summary>
        /// Returns source unchanged when its shader has no _Lean property or when no rule matches.
        /// Otherwise it returns a cached copy that carries the motion parameters for this rig, part
        /// and slot.
        /// </summary>
        static Material MotionMaterial(Material source, LodeBody body, LodePart part,
            LodeSlot slot, bool core)
        {
            if (source == null || !source.HasProperty("_Lean")) return source;
            string rig = body.spec.name, stem = part.name;
            // Bit 1 marks a core slot as rule-eligible, and the higher bits select per-rig
            // motions. For example, a Lodehound core slot on lode_filingfur gets flags 3, so a
            // single copy carries both the eligibility flag and the fur sway.
            int flags = core ? 1 : 0;
            if (rig == "Lodehound" && slot.surface == "lode_filingfur") flags |= 2;
            if (rig == "BristleCrown" && stem == "plate0") flags |= 4;
            if (rig == "Scrapgnaw" || rig == "GorgedScrapgnaw" || rig == "Ironclad") if (stem == "body") flags |= 8;
            if (rig == "Ironclad" && stem == "weapon") flags |= 16;
            if (rig == "Ironshoal" || (rig == "WanderingMonolith" && stem == "ring0")) flags |= 32;
            // A non-core slot with no matching rule keeps the shared source material, so no copy
            // is made.
            if (flags == 0) return source;
            var key = new MotionKey { source = source, flags = flags };
            Material withMotion;
            // The key includes the flags, so one source under different rules yields distinct
            // copies. A cached copy that Unity has destroyed compares equal to null and is
            // rebuilt.
            if (motionMaterials.TryGetValue(key, out withMotion) && withMotion != null) return withMotion;
            withMotion = new Material(source);
            withMotion.name = source.name + "|motion" + flags;
            if ((flags & 1) != 0) withMotion.SetFloat("_RuleCoreEligible", 1f);
            if ((flags & 2) != 0) { withMotion.SetFloat("_Sway", 0.027f); withMotion.SetFloat("_SwayHeight", 1.4f); withMotion.SetFloat("_Lean", 0.065f); withMotion.SetFloat("_Fur", 1f); }
            if ((flags & 4) != 0) { withMotion.SetFloat("_Sway", 0.023f); withMotion.SetFloat("_SwayHeight", 1.1f); withMotion.SetFloat("_Lean", 0.11f); }
            if ((flags & 8) != 0) withMotion.SetFloat("_Breath", 0.012f);
            if ((flags & 16) != 0) withMotion.SetFloat("_Saw", 0.025f);
            // The orbit radius set here (2 for the shoal, 4 for the monolith ring) equals
            // authoredRange in PrepareOrbitMesh, which is the value the red vertex channel is
            // normalised against.
            if ((flags & 32) != 0) { withMotion.SetFloat("_Orbit", 1f);
                withMotion.SetFloat("_OrbitRadius", rig == "Ironshoal" ? 2f : 4f);
                withMotion.SetFloat("_OrbitSpeed", rig == "Ironshoal" ? 0.38f : 0.16f);
                withMotion.SetFloat("_OrbitBob", rig == "Ironshoal" ? 0.035f : 0.055f); }
            motionMaterials[key] = withMotion;
            return withMotion;
        }

        /// <summary>
        /// Merges colour and the on flag into the renderer's rule state while keeping any shoal,
        /// death or pulse fields. Only those two properties are written into its block.
        /// </summary>
        static void ApplyCoreBlock(UnityEngine.Renderer renderer, Color color, bool on)
        {
            RuleColor state;
            // A renderer with no entry leaves state at its default, so the first write starts from
            // all-off.
            ruleColors.TryGetValue(renderer, out state);
            state.color = color; state.on = on; ruleColors[renderer] = state;
            renderer.GetPropertyBlock(coreBlock);
            coreBlock.SetColor(RuleColorId, color);
            coreBlock.SetFloat(RuleOnId, on ? 1f : 0f);
            renderer.SetPropertyBlock(coreBlock);
        }

        // Rule/orbit/pulse authority shared by the live material hook.
        public static bool ComposeRuleEmission(UnityEngine.Renderer renderer, MaterialPropertyBlock block)
        {
            RuleColor state;
            // A null or unregistered renderer gets neutral values: rule off, keep 1, coil 0, death
            // -1 and pulse 1. The false result tells the caller that nothing is active.
            if (renderer == null || !ruleColors.TryGetValue(renderer, out state)) {
                block.SetFloat(RuleOnId, 0f); block.SetFloat(OrbitKeepId, 1f);
                block.SetFloat(OrbitCoilId, 0f); block.SetFloat(OrbitDeathId, -1f);
                block.SetFloat(CorePulseId, 1f); return false;
            }
            block.SetColor(RuleColorId, state.color);
            block.SetFloat(RuleOnId, state.on ? 1f : 0f);
            // Renderers outside a shoal get keep 1 and coil 0, so a block that still holds another
            // renderer's shoal values is reset.
            if (state.shoal) { block.SetFloat(OrbitKeepId, state.keep); block.SetFloat(OrbitCoilId, state.coil); }
            else { block.SetFloat(OrbitKeepId, 1f); block.SetFloat(OrbitCoilId, 0f); }
            // -1 marks a renderer that isn't dying. A dying one passes the seconds stored by
            // SetShoalDeath.
            block.SetFloat(OrbitDeathId, state.dead ? state.deathT : -1f);
            block.SetFloat(OrbitDeathBaseId, state.deathBase);
            block.SetFloat(CorePulseId, state.pulse ? state.corePulse : 1f);
            // True when any of the four features is active for this renderer.
            return state.on || state.shoal || state.dead || state.pulse;
        }

        public static void SetShoalState(LodeBody body, float health01, float coil01)
        {
            // Only Ironshoal bodies are handled. The LodeCoreBlocks record exists only when Build
            // found glow slots, so a body without glows gets no shoal state.
            if (body == null || body.spec.name != "Ironshoal" || body.root == null) return;
            var record = body.root.GetComponent<LodeCoreBlocks>();
            if (record == null) return;
            // The renderer list, including inactive children, is gathered once and cached on the
            // record. Renderers added afterwards are not picked up.
            if (record.shoalRenderers == null)
                record.shoalRenderers = body.root.GetComponentsInChildren<MeshRenderer>(true);
            // health is discretised to the 36-fish school, keeping at least six fish.
            float keep = Mathf.Max(6f, Mathf.Ceil(Mathf.Clamp01(health01) * 36f)) / 36f;
            // Worked keep values: health 0.5 gives ceil(18) = 18, so keep is 0.5. Health 0.1 gives
            // ceil(3.6) = 4, which is raised to 6, so keep is about 0.167. Coil is clamped the
            // same way, to 0..1.
            for (int i = 0; i < record.shoalRenderers.Length; i++) {
                // PlaceHull names the outline child "outline". It is skipped here so the hull gets
                // no orbit values.
                var renderer = record.shoalRenderers[i]; if (renderer == null || renderer.name == "outline") continue;
                RuleColor state; ruleColors.TryGetValue(renderer, out state);
                state.shoal = true; state.keep = keep; state.coil = Mathf.Clamp01(coil01);
                ruleColors[renderer] = state;
                // Only keep and coil are written directly. This differs from SetShoalDeath, which
                // recomposes the whole block.
                renderer.GetPropertyBlock(coreBlock);
                coreBlock.SetFloat(OrbitKeepId, keep); coreBlock.SetFloat(OrbitCoilId, state.coil);
                renderer.SetPropertyBlock(coreBlock);
            }
        }

        // Whole-school death hook for the shoal's renderers; outline excluded.
        public static void SetShoalDeath(LodeBody body, float seconds)
        {
            if (body == null || body.spec.name != "Ironshoal" || body.root == null) return;
            var record = body.root.GetComponent<LodeCoreBlocks>(); if (record == null) return;
            if (record.shoalRenderers == null) record.shoalRenderers = body.root.GetComponentsInChildren<MeshRenderer>(true);
            for (int i = 0; i < record.shoalRenderers.Length; i++) {
                var renderer = record.shoalRenderers[i]; if (renderer == null || renderer.name == "outline") continue;
                RuleColor state; ruleColors.TryGetValue(renderer, out state);
                // The base time is captured only on the first death call; later calls just update
                // deathT. If the global shader vector _LodePhase has x above 0.5, its y is used;
                // otherwise the base is Time.time minus the given seconds.
                if (!state.dead) { var live = Shader.GetGlobalVector("_LodePhase"); state.deathBase = live.x > .5f ? live.y : Time.time - seconds; }
                // A shoal that never received SetShoalState dies with keep 1, so the whole school
                // is present.
                if (!state.shoal) { state.shoal = true; state.keep = 1f; }
                // Negative seconds clamp to 0, and coil is cleared for the death animation.
                state.dead = true; state.deathT = Mathf.Max(0f, seconds); state.coil = 0f;
                ruleColors[renderer] = state;
                renderer.GetPropertyBlock(coreBlock);
                // ComposeRuleEmission rewrites every rule property from the state just stored, so
                // colour, keep, death and pulse land consistently in one block.
                ComposeRuleEmission(renderer, coreBlock);
                renderer.SetPropertyBlock(coreBlock);
            }
        }

        // body-level core pulse, written through MaterialPropertyBlock on core glow slots only.
        public static void SetCorePulse(LodeBody body, float factor)
        {
            if (body == null || body.glows == null) return;
            for (int i = 0; i < body.glows.Length; i++) {
                var slot = body.glows[i];
                if (!slot.core || slot.renderer == null) continue;
                RuleColor state; ruleColors.TryGetValue(slot.renderer, out state);
                // Only core glow slots get a pulse. The factor clamps to 0..4: for example, 6
                // becomes 4 and -1 becomes 0.
                state.pulse = true; state.corePulse = Mathf.Clamp(factor, 0f, 4f);
                ruleColors[slot.renderer] = state;
                slot.renderer.GetPropertyBlock(coreBlock);
                ComposeRuleEmission(slot.renderer, coreBlock);
                slot.renderer.SetPropertyBlock(coreBlock);
            }
        }

        // Drops the rule state of a body's glow renderers.
        public static void ReleaseRuleBlocks(LodeBody body)
        {
            if (body == null || body.glows == null) return;
            for (int i = 0; i < body.glows.Length; i++) {
                var renderer = body.glows[i].renderer;
                // ReferenceEquals tests for a true null reference, so renderers whose objects are
                // already destroyed are still removed. Unity's overloaded == would report them as
                // null.
                if (!ReferenceEquals(renderer, null)) ruleColors.Remove(renderer);
            }
        }

        // Drops the rule state of the given shoal renderers only.
        public static void ReleaseShoalBlocks(MeshRenderer[] renderers)
        {
            // The array itself must not be null; null or destroyed entries in it are handled. Only
            // these renderers lose their entries.
            for (int i = 0; i < renderers.Length; i++)
                if (!ReferenceEquals(renderers[i], null)) ruleColors.Remove(renderers[i]);
        }

        // ---------------------------------------------------------------- build

        // ---- death hull ------------------------------------------------
        // Outline shell around one mesh filter's mesh, cached per mesh and shell thickness.
        internal static void AttachDeathHull(GameObject gameObject)
        {
            var filter = gameObject.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null) return;
            // Thickness is divided by the x scale, floored at 0.05, so the shell stays
            // OutlineWorld thick in world space. For example, at scale 0.5, t is 0.135.
            float t = OutlineWorld / Mathf.Max(0.05f, gameObject.transform.lossyScale.x);
            // The key pairs the mesh hash code with the thickness in 1e-4 steps, so the same mesh
            // at another scale gets its own hull.
            var key = new Vector2Int(filter.sharedMesh.GetHashCode(),
                Mathf.RoundToInt(t * 10000f));
            Mesh hull;
            // A cached hull that Unity has destroyed compares equal to null and is rebuilt.
            if (!deathHulls.TryGetValue(key, out hull) || hull == null) {
                hull = UnityEngine.Object.Instantiate(filter.sharedMesh);
                hull.name = filter.sharedMesh.name + "|DeathHull";
                // Collapse every submesh of the copy into one before extruding the shell.
                var clean = hull.triangles;
                // hull.triangles concatenates the indices of every submesh, so writing them back
                // as submesh 0 keeps every face in the shell.
                hull.subMeshCount = 1;
                hull.SetTriangles(clean, 0, false);
                Extrude(hull, t);
                deathHulls[key] = hull;
            }
            // Every call adds a new outline child at the object's origin, even when the hull came
            // from the cache.
            PlaceHull(hull, gameObject.transform, Vector3.zero);
        }

        // Checks the Ironshoal mesh splits into 36 fish groups with their fins and eye pairs.
        public static bool ShoalOrbitLayout(Mesh mesh, out string detail)
        {
            Vector3[] centres;
            return ShoalGroups(mesh, out centres, out detail);
        }

        /// <summary>
        /// Same layout check for the Monolith ring0 mesh. detail names the first rule that failed.
        /// </summary>
        public static bool RubbleOrbitLayout(Mesh mesh, out string detail)
        { Vector3[] c; int[][] g; return RubbleGroups(mesh, out c, out g, out detail); }

        // Monolith ring0: three slots, 400 faces over 280 welded points, forming 40 separate
        // rubble hulls of 7 points/10 faces each, all inside the authored orbit band.
        static bool rubbleLayoutWarned;
        static bool RubbleGroups(Mesh mesh, out Vector3[] centres, out int[][] groups, out string detail)
        {
            groups = null; centres = null;
            // Fails unless the mesh is CPU-readable and has exactly three submeshes. centres and
            // groups stay null on any failure.
            if (mesh == null || !mesh.isReadable || mesh.subMeshCount != 3) {
                detail = "expected three readable rubble slots"; return false; }
            var vertices = mesh.vertices;
            // Vertices are welded on a 1e-4 grid. Each distinct welded point starts as its own
            // union-find set, and local maps each raw vertex to its point.
            var rounded = new Dictionary<Vector3Int, int>();
            var points = new List<Vector3>();
            var parents = new List<int>();
            Func<int, int> find = null;
            // Union-find lookup with path halving: each step points a node at its grandparent,
            // which keeps later lookups short.
            find = delegate(int id) { while (parents[id] != id) { parents[id] = parents[parents[id]]; id = parents[id]; } return id; };
            var local = new int[vertices.Length];
            for (int i = 0; i < vertices.Length; i++) {
                var key = Vector3Int.RoundToInt(vertices[i] * 10000f);
                int found;
                if (!rounded.TryGetValue(key, out found)) { found = rounded.Count; rounded[key] = found; points.Add(vertices[i]); parents.Add(found); }
                local[i] = found;
            }
            var triangles = new int[3][]; int faces = 0;
            // Each triangle joins the sets of its second and third corners to the root of its
            // first. Faces that share a welded point therefore end up in one connected hull.
            for (int s = 0; s < 3; s++) {
                triangles[s] = mesh.GetTriangles(s); faces += triangles[s].Length / 3;
                for (int i = 0; i < triangles[s].Length; i += 3) {
                    int first = find(local[triangles[s][i]]);
                    for (int n = 1; n < 3; n++) parents[find(local[triangles[s][i + n]])] = first;
                }
            }
            // The totals must be exactly 400 faces and 280 welded points before grouping
            // continues.
            if (faces != 400 || points.Count != 280) { detail = "expected 400 faces/280 welded rubble points"; return false; }
            var count = new Dictionary<int, int>(); var sum = new Dictionary<int, Vector3>(); var tris = new Dictionary<int, int>();
            for (int i = 0; i < points.Count; i++) {
                // Point count and position sum per root give each hull's size and centroid.
                int root = find(i); int n; count.TryGetValue(root, out n); count[root] = n + 1;
                Vector3 v; sum.TryGetValue(root, out v); sum[root] = v + points[i];
            }
            for (int s = 0; s < 3; s++) for (int i = 0; i < triangles[s].Length; i += 3) {
                // Triangles are counted per root by their first corner, and every corner already
                // shares that root.
                int root = find(local[triangles[s][i]]); int n; tris.TryGetValue(root, out n); tris[root] = n + 1; }
            if (count.Count != 40) { detail = "expected 40 disconnected rubble hulls"; return false; }
            var index = new Dictionary<int, int>();
            // Sorting the root ids makes the hull numbering depend only on the mesh data, not on
            // dictionary order.
            var order = new List<int>(count.Keys); order.Sort();
            centres = new Vector3[40];
            for (int i = 0; i < order.Count; i++) {
                int root = order[i]; int n; tris.TryGetValue(root, out n);
                if (count[root] != 7 || n != 10) { detail = "rubble hull no longer has 7 points/10 faces"; return false; }
                // The centroid is the mean of the seven points, and radius is its distance from
                // the y axis. For example, a centre at (2, 0.3, 0) has radius 2 and passes, while
                // one at (1.2, 0, 0) fails the 1.6..2.7 band.
                var c = sum[root] / 7f; float radius = new Vector2(c.x, c.z).magnitude;
                if (radius < 1.6f || radius > 2.7f || Mathf.Abs(c.y) > 0.9f) { detail = "rubble component is outside its authored orbit bounds"; return false; }
                centres[i] = c; index[root] = i;
            }
            // groups[s][face] is the hull index of each face in submesh s. PrepareOrbitMesh uses
            // it to look up the face's pivot.
            groups = new int[3][];
            for (int s = 0; s < 3; s++) {
                groups[s] = new int[triangles[s].Length / 3];
                for (int i = 0; i < triangles[s].Length; i += 3) groups[s][i / 3] = index[find(local[triangles[s][i]])];
            }
            detail = "40 closed rubble hulls, 7 welded points/10 faces each; pivots from original geometry"; return true;
        }

        static bool ShoalGroups(Mesh mesh, out Vector3[] centres, out string detail)
        {
            centres = null;
            if (mesh == null || !mesh.isReadable || mesh.subMeshCount != 6) { detail = "expected six readable painted submeshes"; return false; }
            // Each of the six slots must match its ShoalIndices count exactly.
            for (int i = 0; i < 6; i++) if ((int)mesh.GetIndexCount(i) != ShoalIndices[i]) { detail = "unexpected painted submesh " + i + " index count"; return false; }
            // Slots 0 and 4 are the two body halves, 2 and 3 the eye pairs, and 5 the fins. Slot 1
            // is not checked here.
            var vertices = mesh.vertices; var body0 = mesh.GetTriangles(0); var body1 = mesh.GetTriangles(4); var fins = mesh.GetTriangles(5); var eyes0 = mesh.GetTriangles(2); var eyes1 = mesh.GetTriangles(3);
            centres = new Vector3[36];
            var a = new HashSet<Vector3Int>(); var b = new HashSet<Vector3Int>(); var hull = new HashSet<Vector3Int>();
            for (int fish = 0; fish < 36; fish++) {
                a.Clear(); b.Clear(); hull.Clear();
                // Each fish owns 12 indices (four triangles) in each body slot. Each half must
                // weld to 5 points, and their union to 6.
                for (int i = fish * 12; i < (fish + 1) * 12; i++) { a.Add(Weld(vertices[body0[i]])); b.Add(Weld(vertices[body1[i]])); }
                hull.UnionWith(a); hull.UnionWith(b);
                if (a.Count != 5 || b.Count != 5 || hull.Count != 6) { detail = "fish " + fish + " lost its welded six-point hull order"; centres = null; return false; }
                // The centre is the mean of the six welded points, converted back from the 1e-5
                // grid.
                var c = Vector3.zero; foreach (var p in hull) c += new Vector3(p.x, p.y, p.z) * 1e-5f; centres[fish] = c / 6f;
                for (int s = 0; s < 3; s++) {
                    // Fins use 18 indices per fish: three pairs of triangles. Both triangles of a
                    // pair must cover the same three welded points.
                    int start = fish * 18 + s * 6; var u = new HashSet<Vector3Int>(); var d = new HashSet<Vector3Int>();
                    for (int i = 0; i < 3; i++) { u.Add(Weld(vertices[fins[start + i]])); d.Add(Weld(vertices[fins[start + 3 + i]])); }
                    if (u.Count != 3 || !u.SetEquals(d)) { detail = "fish " + fish + " lost paired fin order"; centres = null; return false; }
                }
                // Fish at multiples of 9 (0, 9, 18, 27) take their eye pair from slot 3, at
                // position fish/9. The rest take slot 2, with those four skipped. For example,
                // fish 10 uses slot-2 pair 8, and fish 9 uses slot-3 pair 1.
                int[] eyes = fish % 9 == 0 ? eyes1 : eyes0;
                int eyeFish = fish % 9 == 0 ? fish / 9 : fish - 1 - fish / 9;
                // All fin corners must lie within 0.85 of the fish centre, and all eye corners
                // within 0.45.
                if (!NearGroup(vertices, fins, fish * 18, 18, centres[fish], 0.85f) ||
                    !NearGroup(vertices, eyes, eyeFish * 6, 6, centres[fish], 0.45f)) {
                    detail = "fish " + fish + " lost its fin/eye spatial group"; centres = null; return false;
                }
            }
            detail = "36 six-point fish hulls; 36 paired fin groups; 32 silver/4 lead eye pairs; six original painted slots";
            return true;
        }

        /// <summary>
        /// Welds on a 1e-5 grid, ten times finer than the grid used by RubbleGroups and Extrude.
        /// </summary>
        static Vector3Int Weld(Vector3 p) { return new Vector3Int(Mathf.RoundToInt(p.x * 100000f), Mathf.RoundToInt(p.y * 100000f), Mathf.RoundToInt(p.z * 100000f)); }
        /// <summary>
        /// Compares squared distances, so no square root is taken per vertex.
        /// </summary>
        static bool NearGroup(Vector3[] vertices, int[] indices, int first, int count, Vector3 at, float distance)
        {
            for (int i = first; i < first + count; i++) if ((vertices[indices[i]] - at).sqrMagnitude > distance * distance) return false;
            return true;
        }

        // Copy of an orbit material with the orbit motion switched off, for meshes that
        // kept their static layout.
        static Material StaticOrbitMaterial(Material source)
        {
            if (source == null || !source.HasProperty("_Orbit")) return source;
            // flags -300 keeps these copies apart from motion copies of the same source in the
            // shared cache.
            var key = new MotionKey { source = source, flags = -300 };
            Material fallback;
            if (motionMaterials.TryGetValue(key, out fallback) && fallback != null) return fallback;
            fallback = new Material(source); fallback.name = source.name + "|staticFallback";
            fallback.SetFloat("_Orbit", 0f); motionMaterials[key] = fallback; return fallback;
        }

        // Per-triangle copy of the Ironshoal or Monolith ring0 mesh carrying orbit pivots,
        // cached per source and count; a failed layout check keeps the source mesh.
        static Mesh PrepareOrbitMesh(LodeBody body, LodePart part, MeshFilter filter, Mesh source)
        {
            bool ironshoal = body.spec.name == "Ironshoal";
            bool monolith = body.spec.name == "WanderingMonolith" && part.name == "ring0";
            // Any other rig or part, or a mesh that isn't CPU-readable, keeps its source. Authored
            // then switches its materials to the static-orbit copies.
            if ((!ironshoal && !monolith) || !source.isReadable) return source;
            int authoredCount = ironshoal ? 36 : 40;
            // Only the shoal follows the quality setting. Any count below 36 drops every
            // odd-numbered fish, leaving 18 whatever the exact value; rigid slot-1 faces are
            // always kept.
            int count = ironshoal ? LodeQuality.ShoalFish : authoredCount;
            var key = new OrbitKey { source = source, rig = ironshoal ? 111 : 133, count = count };
            Mesh existing;
            // A cache hit also swaps the filter to the cached orbit mesh.
            if (orbitMeshes.TryGetValue(key, out existing) && existing != null) { filter.sharedMesh = existing; return existing; }
            Vector3[] centres;
            string detail;
            int[][] rubbleGroups = null;
            if (ironshoal) {
                if (!ShoalGroups(source, out centres, out detail)) {
                    // The layout warning is logged once for the lifetime of the static class, and
                    // the source mesh is returned.
                    if (!shoalLayoutWarned) { shoalLayoutWarned = true; Debug.LogWarning("[LodeKit] Ironshoal GPU orbit disabled; keeping original static mesh: " + detail); }
                    return source; }
            } else if (!RubbleGroups(source, out centres, out rubbleGroups, out detail)) {
                if (!rubbleLayoutWarned) { rubbleLayoutWarned = true; Debug.LogWarning("[LodeKit] Monolith GPU orbit disabled; keeping original static mesh: " + detail); }
                return source;
            }
            // Output triangles are unshared. Every emitted corner becomes its own vertex, so each
            // triangle can carry its group's pivot and colour.
            var vertices = source.vertices; var normals = source.normals; var uv = source.uv;
            var outV = new List<Vector3>(vertices.Length); var outN = new List<Vector3>(vertices.Length);
            var outUV = new List<Vector2>(vertices.Length); var pivots = new List<Vector3>(vertices.Length);
            var orbitColours = new List<Color>(vertices.Length); var pivotUV = new List<Vector2>(vertices.Length);
            // One index list per source submesh, so submesh count and order match the original
            // material array.
            var subs = new List<int>[source.subMeshCount];
            // Divisor for the red channel, equal to the _OrbitRadius set by MotionMaterial for the
            // same rig.
            float authoredRange = ironshoal ? 2f : 4f;
            for (int s = 0; s < source.subMeshCount; s++) {
                subs[s] = new List<int>();
                var triangles = source.GetTriangles(s);
                for (int i = 0; i < triangles.Length; i += 3) {
                    // Ironshoal's slot 1 stays rigid around the origin.
                    bool rigidShoalFins = ironshoal && s == 1;
                    // A fish value of -1 marks rigid faces. They get pivot zero and never orbit.
                    int fish = -1;                          // -1=rigid
                    if (ironshoal && !rigidShoalFins) {
                        // Slots: 0/4 body halves, 2 silver eye pairs, 3 lead eye pairs, 5 fins.
                        int face = i / 3;
                        // Body halves have four faces per fish and fins six. For example, fin face
                        // 41 belongs to fish 6, lead-eye face 3 is pair 1 of fish 9, and silver
                        // pair 8 maps to fish 10, which inverts the eye mapping in ShoalGroups.
                        if (s == 0 || s == 4) fish = face / 4;
                        else if (s == 5) fish = face / 6;
                        else if (s == 3) fish = (face / 2) * 9; // one fish's ordered eye pair
                        else { int pair = face / 2; fish = pair + 1 + pair / 8; }
                    } else if (!rigidShoalFins) fish = rubbleGroups[s][i / 3];
                    // Red holds the orbit radius over authoredRange, and alpha holds the polar
                    // angle as a 0..1 turn. For example, a shoal centre at (0, y, 2) gives red 1
                    // and alpha 0.25.
                    if (count >= authoredCount || fish < 0 || (fish & 1) == 0) { var c = fish >= 0 ? centres[fish] : Vector3.zero; float orbitRadius = new Vector2(c.x, c.z).magnitude; float orbitPhase = Mathf.Repeat(Mathf.Atan2(c.z, c.x) / (Mathf.PI * 2f), 1f);
                        // Green is 0.5 on rigid faces, and otherwise 0.84 to 0.96 from a per-group
                        // hash. Max(0, fish) keeps the hash input non-negative.
                        var colour = new Color(orbitRadius / authoredRange, rigidShoalFins ? 0.5f : 0.84f + 0.12f * Art.Hash(Mathf.Max(0, fish), 8, 116), 0f, orbitPhase);
                        for (int j = 0; j < 3; j++) { int index = triangles[i + j]; subs[s].Add(outV.Count);
                            outV.Add(vertices[index]); outN.Add(normals.Length > index ? normals[index] : Vector3.up);
                            outUV.Add(uv.Length > index ? uv[index] : Vector2.zero); pivots.Add(c); orbitColours.Add(colour);
                            // uv2.x places a fish at the centre of its cell in a 36-wide strip, so
                            // fish 0 sits at about 0.0139. Rubble and rigid faces get 0.
                            pivotUV.Add(new Vector2(ironshoal && !rigidShoalFins ? (fish + 0.5f) / 36f : 0f, 0f)); } } }
            }
            var orbit = new Mesh(); orbit.name = source.name + "|GPUOrbit" + count;
            // uv0 is the source UV, uv1 the pivot, uv2 the fish coordinate, and the vertex colour
            // the orbit radius, variation and phase.
            orbit.SetVertices(outV); orbit.SetNormals(outN); orbit.SetUVs(0, outUV); orbit.SetUVs(1, pivots);
            orbit.SetUVs(2, pivotUV); orbit.SetColors(orbitColours); orbit.subMeshCount = subs.Length;
            // Bounds are not computed per submesh here; they are set explicitly on the next line.
            for (int s = 0; s < subs.Length; s++) orbit.SetTriangles(subs[s], s, false);
            // Source bounds grow by 0.6 for the shoal and 1 for the ring, so pieces that move on
            // the GPU stay inside the culling box.
            var bounds = source.bounds; bounds.Expand(ironshoal ? 0.6f : 1f); orbit.bounds = bounds;
            orbitMeshes[key] = orbit; filter.sharedMesh = orbit; return orbit;
        }

        static bool shoalLayoutWarned;
        // Ring of tumbling boxes; every vertex carries its box pivot (uv1) and orbit
        // radius/phase (colour). Cached per count, radius, height and seed.
        internal static Mesh OrbitalDebrisMesh(int count, float radius, float height, int seed)
        {
            // Pieces are built only on a cache miss, so later calls with the same four values
            // return the same mesh.
            var key = new Vector4(count, radius, height, seed); Mesh existing;
            if (debrisMeshes.TryGetValue(key, out existing) && existing != null) return existing;
            var mb = new MeshBuilder().Tex(32);
            var pivots = new List<Vector3>(count * 24); var colours = new List<Color>(count * 24);
            for (int i = 0; i < count; i++) {
                // Boxes are spaced evenly around the ring with a little hashed jitter. Radius
                // varies between 76% and 100%, height follows a sine around the ring plus up to
                // ±0.5, and squaring the hash biases sizes toward small.
                float a = i * Mathf.PI * 2f / count + Art.Hash(i, 1, seed) * 0.05f;
                float r = radius * (0.76f + 0.24f * Art.Hash(i, 2, seed));
                float y = height + Mathf.Sin(a - 2.4f) * height * 0.35f + (Art.Hash(i, 3, seed) - 0.5f);
                float size = 0.12f + 0.42f * Mathf.Pow(Art.Hash(i, 4, seed), 2f);
                Vector3 position = new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r);
                mb.Box(position, new Vector3(size, size * 0.75f, size * 1.15f), Quaternion.Euler(i * 47, i * 31, i * 17));
            }
            var mesh = mb.Build("LodeOrbit" + count);
            var vertices = mesh.vertices;
            // Placement is recomputed with the same formulas, so each box's pivot equals the
            // position it was built at.
            for (int i = 0; i < count; i++) {
                float a = i * Mathf.PI * 2f / count + Art.Hash(i, 1, seed) * 0.05f;
                float r = radius * (0.76f + 0.24f * Art.Hash(i, 2, seed));
                float y = height + Mathf.Sin(a - 2.4f) * height * 0.35f + (Art.Hash(i, 3, seed) - 0.5f);
                var pivot = new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r);
                var colour = new Color(r / radius, 0.65f + Art.Hash(i, 8, seed) * 0.25f, 0f,
                    Mathf.Repeat(a / (Mathf.PI * 2f), 1f));
                // 36 vertices per box are written. If the built vertex count differs, the pivot
                // and colour channels are left unset.
                for (int v = 0; v < 36; v++) { pivots.Add(pivot); colours.Add(colour); }
            }
            if (pivots.Count == vertices.Length) { mesh.SetUVs(1, pivots); mesh.SetColors(colours); }
            // Bounds are fixed from the ring size rather than the geometry, covering orbit motion
            // around the build height.
            mesh.bounds = new Bounds(Vector3.up * height, new Vector3(radius * 2.3f, height * 2f + 4f, radius * 2.3f));
            debrisMeshes[key] = mesh; return mesh;
        }

        // Factory owns the outer node, material and exactly one quality updater.
        public static GameObject OrbitCluster(Transform parent, Vector3 localPosition, int count,
            float radius, float height, int seed)
        {
            // count is clamped to 1..300. emittedCount further caps the built boxes at the quality
            // setting, while LodeDebrisQuality receives the clamped count.
            count = Mathf.Clamp(count, 1, 300);
            int emittedCount = Mathf.Min(count, LodeQuality.MeridianDebris);
            Mesh mesh = OrbitalDebrisMesh(emittedCount, radius, height, seed);
            // Debris materials are shared per radius in 0.1 steps. For example, radius 3.24 and
            // radius 3.2 both use flags 1032.
            var primitiveKey = new MotionKey { source = Surface("lode_magnetite", Color.white),
                flags = 1000 + Mathf.RoundToInt(radius * 10f) }; Material material;
            if (!motionMaterials.TryGetValue(primitiveKey, out material) || material == null) {
                material = new Material(primitiveKey.source); material.name = "LodeDebrisOrbit";
                material.SetFloat("_Orbit", 1f); material.SetFloat("_OrbitRadius", radius);
                material.SetFloat("_OrbitSpeed", 0.06f); material.SetFloat("_OrbitBob", 0.1f);
                motionMaterials[primitiveKey] = material; }
            var gameObject = Art.MeshObject("LodeGPUOrbit" + emittedCount, mesh, material, parent, localPosition, false);
            // Cleared so the object is never treated as static, since its vertices move on the
            // GPU.
            gameObject.isStatic = false;
            var quality = gameObject.AddComponent<LodeDebrisQuality>();
            quality.Init(count, radius, height, seed);
            return gameObject;
        }

        // Re-applies the shoal orbit mesh for the current quality, with the original materials.
        internal static void RefreshShoalQuality(LodeBody body, LodePart part, Mesh source, MeshFilter filter,
            MeshRenderer renderer, Material[] originals, List<LodeGlowSlot> metadata)
        {
            // Order matters. PrepareOrbitMesh swaps the filter to the mesh for the current count,
            // the original materials are restored, and then LodeOrbitAtlas.TryApply runs on that
            // mesh and those materials.
            PrepareOrbitMesh(body, part, filter, source);
            renderer.sharedMaterials = originals;
            LodeOrbitAtlas.TryApply(body, part, filter, renderer, originals, metadata);
        }

        public static LodeBody Build(Transform parent, int kindId, float scale, int variant)
        {
            // Variant 3 asks for the kind's rare spec first; a missing rare spec falls back to the
            // normal one.
            var spec = variant == 3 ? LodestarSpec.RareOf(kindId) : null;
            if (spec == null) spec = LodestarSpec.ForKind(kindId);
            if (spec == null) return null;
            return Build(parent, spec, scale, variant);
        }

        public static LodeBody Build(Transform parent, string rigName, float scale, int variant)
        {
            var spec = LodestarSpec.ForName(rigName);
            if (spec == null) return null;
            return Build(parent, spec, scale, variant);
        }

        public static LodeBody Build(Transform parent, LodeRigSpec spec, float scale, int variant)
        {
            if (spec == null || spec.parts == null) return null;
            // The negated comparison also catches NaN, so zero, negative and NaN scales all fall
            // back to 1.
            if (!(scale > 0.0001f)) scale = 1f;
            // Rare specs rescale so that the caller's scale becomes rigScale. For example, with
            // rigScale 1.5 and a caller scale of 1.2, the final scale is 1.2 × 1.5 / 1.2 = 1.5.
            if (spec.rareId > 0) scale *= spec.rigScale / CallerScale(spec);

            var rootGo = new GameObject("lode_" + spec.stem);
            rootGo.transform.SetParent(parent, false);
            rootGo.transform.localScale = new Vector3(scale, scale, scale);

            int n = spec.parts.Length;
            LodeBody b = new LodeBody { root = rootGo.transform, spec = spec, scale = scale,
                variant = variant, pivots = new Transform[n], names = new string[n] };

            // Phase 1: pivots. Parents are declared first, but resolve defensively anyway.
            for (int pass = 0; pass < 3; pass++) {
                for (int i = 0; i < n; i++) {
                    // Pivots built in an earlier pass are skipped, so each part gets exactly one
                    // pivot.
                    if (b.pivots[i] != null) continue;
                    LodePart p = spec.parts[i];
                    Transform parentT; Vector3 parentJoint;
                    // ParentOf fails only for a declared parent that isn't built yet. Such parts
                    // wait through two passes and then attach to root, so a chain declared deep
                    // enough in reverse order ends up on root.
                    if (!ParentOf(b, p.parent, out parentT, out parentJoint)) {
                        if (pass < 2) continue;
                        parentT = b.root; parentJoint = Vector3.zero;
                    }
                    var go = new GameObject(p.name);
                    go.transform.SetParent(parentT, false);
                    // World offset from the parent joint. Root joint is the body origin.
                    go.transform.localPosition = p.joint - parentJoint;
                    b.pivots[i] = go.transform;
                    b.names[i] = p.name;
                }
            }

            // Phase 2: dress pivots with the shared authored-or-blockout convention.
            var cores = AnyCore(spec);
            var glows = new List<LodeGlowSlot>(8);
            // Local outline thickness. The root scale restores it to OutlineWorld in world units.
            float outline = OutlineWorld / scale;
            // When any look of the spec qualifies as core, only those looks are marked core.
            // Otherwise every glowing or emissive look counts as core in RawLookMaterial.
            for (int i = 0; i < n; i++) Dress(b, i, outline, cores, glows);
            b.glows = glows.ToArray();
            // The record is added only when glow slots exist. SetShoalState and SetShoalDeath find
            // nothing to act on without it.
            if (b.glows.Length > 0) rootGo.AddComponent<LodeCoreBlocks>().body = b;

            // Ascended runs through SetAscended, so the crown star and pink core are set up right
            // after the build.
            if (variant == Elite) EliteTrim(b);
            if (variant == Ascended) SetAscended(b, true);
            return b;
        }

        // The scale a caller will hand Enemy.Make* for the rare look of this spec.
        public static float CallerScale(LodeRigSpec spec)
        {
            if (spec == null || spec.rareId <= 0) return 1f;
            float s = Enemy.Rare((RareId)spec.rareId).scale;
            // Falls back to rigScale, floored at 0.01, when the rare entry's scale is 0.01 or
            // less.
            return s > 0.01f ? s : Mathf.Max(0.01f, spec.rigScale);
        }

        // Resolve a parent socket by exact part name; numbered variants (`tracker0`, `flank2`)
        // are separate declarations for their own parent. Forward references are deferred.
        static bool ParentOf(LodeBody b, string parent, out Transform t, out Vector3 joint)
        {
            t = b.root; joint = Vector3.zero;
            // An empty parent name or "root" resolves to the body root with a zero joint.
            if (string.IsNullOrEmpty(parent) || parent == "root") return true;
            bool found = false;
            for (int i = 0; i < b.spec.parts.Length; i++) {
                if (b.spec.parts[i].name == parent) {
                    found = true;
                    // The parent is declared but not built yet, so false defers this part to a
                    // later pass.
                    if (b.pivots[i] == null) return false;
                    t = b.pivots[i]; joint = b.spec.parts[i].joint; return true; }
            }
            // A name that no part declares returns true with the root defaults, so the part
            // attaches to root at once.
            return !found;
        }

        // ---------------------------------------------------------------- parts

        static void Dress(LodeBody b, int i, float outline, bool anyCore, List<LodeGlowSlot> glows)
        {
            LodePart p = b.spec.parts[i];
            Transform pv = b.pivots[i];
            if (pv == null) return;
            // Pure fx parts that have neither a proxy nor a model produce no geometry.
            if (p.surface == "fx" && !p.hasProxy && string.IsNullOrEmpty(p.fbx)) return;
            // A model that fails to load falls back to the blockout when the part has a proxy.
            // b.authored records that at least one part used a model.
            if (!string.IsNullOrEmpty(p.fbx) && Authored(b, p, pv, outline, anyCore, glows)) {
                b.authored = true; return; }
            if (p.hasProxy) Blockout(b, p, pv, outline, anyCore, glows);
        }

        /// <summary>
        /// The part's glow colour wins over the spec's core colour, which wins over a fixed
        /// default.
        /// </summary>
        static Color GlowColor(LodeRigSpec s, LodePart p)
        {
            return Art.Hex(!string.IsNullOrEmpty(p.glowHex) ? p.glowHex :
                 !string.IsNullOrEmpty(s.coreHex) ? s.coreHex : "#e8f0ff");
        }

        /// <summary>
        /// Sum of the per-channel differences must be under 0.06. For example, being off by 0.03 in
        /// red and 0.02 in blue passes, while 0.04 and 0.03 fails.
        /// </summary>
        static bool Near(Color a, Color b)
        {
            return Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b) < 0.06f;
        }

        /// <summary>
        /// A part whose stem contains "core" counts any glowing or emissive look. Elsewhere the
        /// look must glow or emit, and its emission colour must be near the spec's core colour.
        /// </summary>
        static bool IsCore(LodeRigSpec s, LodePart p, LodeSlot look)
        {
            if (p.stem != null && p.stem.IndexOf("core", StringComparison.Ordinal) >= 0)
                return look.glow || look.emit != 0;
            if (!look.glow && look.emit == 0) return false;
            if (string.IsNullOrEmpty(s.coreHex)) return false;
            return Near(look.emitColor, Art.Hex(s.coreHex));
        }

        /// <summary>
        /// A part without looks is checked as one synthesised slot through LookOf's fallback path.
        /// </summary>
        static bool AnyCore(LodeRigSpec s)
        {
            for (int i = 0; i < s.parts.Length; i++) {
                var p = s.parts[i];
                int count = p.looks != null ? p.looks.Length : 1;
                for (int k = 0; k < count; k++) if (IsCore(s, p, LookOf(s, p, k, null))) return true;
            }
            return false;
        }

        // Multi-slot authored looks take precedence; single-slot entries remain compatible.
        static LodeSlot LookOf(LodeRigSpec s, LodePart p, int slot, string surface)
        {
            // Explicit looks take precedence; slot and surface lists are used only when the part
            // has none.
            if (p.looks != null && p.looks.Length > 0) {
                // Material slots are identified only by the authored FBX surface manifest.
                if (surface != null)
                    for (int i = 0; i < p.looks.Length; i++) if (p.looks[i].surface == surface) return p.looks[i];
                // An unmatched surface name falls back to the slot index, and out-of-range indices
                // clamp to the first or last look.
                return p.looks[Mathf.Clamp(slot, 0, p.looks.Length - 1)];
            }
            // Without looks, a look is synthesised from the slots list or the part's surface,
            // defaulting to lode_iron.
            if (surface == null)
                surface = p.slots != null && p.slots.Length > 0
                    ? p.slots[Mathf.Clamp(slot, 0, p.slots.Length - 1)] : p.surface;
            if (string.IsNullOrEmpty(surface)) surface = "lode_iron";
            Color gc = GlowColor(s, p);
            // lode_glow becomes a core glow at CoreK.
            if (surface == "lode_glow") return new LodeSlot { surface = surface, tint = Color.white,
                emit = 1, emitColor = gc, k = CoreK, glow = true };
            // fx becomes a two-sided additive hologram (blend 2) at strength 0.45, reusing
            // lode_glow's texture.
            if (surface == "fx") return new LodeSlot { surface = "lode_glow", tint = Color.white,
                emit = 1, emitColor = gc, k = 0.45f, glow = true, blend = 2, twoSided = true };
            var tint = surface == "lode_gold" ? Gold : Color.white;
            // A part with its own glow colour on a surface that has a mask texture gets masked
            // emission (emit 2) from "<surface>_glow".
            if (!string.IsNullOrEmpty(p.glowHex) && LodestarSpec.HasMask(surface))
                return new LodeSlot { surface = surface, tint = tint,
                    emit = 2, emitColor = gc, k = MaskK, emitTex = surface + "_glow" };
            return new LodeSlot { surface = surface, tint = tint };
        }

        static Color VariantCore(Color c, bool core, int variant)
        {
            if (!core) return c;
            if (variant == Ascended) return Pink;
            if (variant == Corrupted) return CorruptViolet;
            return c;
        }

        /// <summary>
        /// Elite brightens only gold. Corrupted multiplies every tint by CorruptTint. Alpha is
        /// forced to 1, because Translucent supplies its own alpha later.
        /// </summary>
        static Color VariantTint(string tex, Color tint, int variant)
        {
            if (variant == Elite && tex == "lode_gold")
                tint = new Color(tint.r * 1.12f, tint.g * 1.10f, tint.b * 1.04f);
            if (variant == Corrupted) tint *= CorruptTint;
            tint.a = 1f;
            return tint;
        }

        /// <summary>
        /// Empty and "flat" surfaces use the "white" texture; any other surface name is the texture
        /// id.
        /// </summary>
        static string TexOf(string surface)
        {
            if (string.IsNullOrEmpty(surface) || surface == "flat") return "white";
            return surface;
        }

        // Copy with the look's lift colour and metal finish; the source material is kept
        // when neither is set. Roughness maps to 1-smoothness.
        static Material FinishPaint(Material source, LodeSlot look)
        {
            // When neither lift nor metal is set, the material is passed through without a copy.
            if (source == null || (look.lift <= 0f && !look.hasMetal)) return source;
            var key = new PaintedKey { source = source, liftColor = look.liftColor,
                lift = look.lift, hasMetal = look.hasMetal,
                metallic = look.metallic, roughness = look.roughness };
            Material finished;
            if (painted.TryGetValue(key, out finished) && finished != null) return finished;
            finished = new Material(source); finished.name = source.name + "|painted";
            if (finished.HasProperty("_Lift")) {
                // Lift is clamped to 0..1, and only shaders with _Lift receive it.
                finished.SetFloat("_Lift", Mathf.Clamp01(look.lift));
                finished.SetColor("_LiftColor", look.liftColor);
            }
            if (look.hasMetal) {
                if (finished.HasProperty("_Metallic"))
                    finished.SetFloat("_Metallic", Mathf.Clamp01(look.metallic));
                // Roughness 0.3 becomes smoothness 0.7; values outside 0..1 are clamped first.
                if (finished.HasProperty("_Smoothness"))
                    finished.SetFloat("_Smoothness", 1f - Mathf.Clamp01(look.roughness));
            }
            painted[key] = finished;
            return finished;
        }

        // Material for a standalone look that belongs to no rig.
        public static Material Painted(LodeSlot look)
        {
            int material; Color baseColor, tint; bool core;
            // Runs the full look pipeline with anyCore true. The core flag is false here, so
            // core-only parameters stay off.
            return LookMaterial(propBody, default(LodePart), look, true, out material, out baseColor, out core, out tint);
        }

        // Resolve a spec look to rendered material, glow role, glow colour and baked tint.
        static Material LookMaterial(LodeBody b, LodePart p, LodeSlot look, bool anyCore,
            out int kind, out Color baseColor, out bool core, out Color tint)
        {
            // Order is raw, then paint, then motion, so motion copies are cached per painted copy,
            // and core comes from the raw step.
            return MotionMaterial(FinishPaint(RawLookMaterial(b, p, look, anyCore,
                out kind, out baseColor, out core, out tint), look), b, p, look, core);
        }

        static Material RawLookMaterial(LodeBody b, LodePart p, LodeSlot look, bool anyCore,
            out int kind, out Color baseColor, out bool core, out Color tint)
        {
            string tex = TexOf(look.surface);
            // Without any core look in the spec, every glowing or emissive look counts as core.
            core = anyCore ? IsCore(b.spec, p, look) : (look.glow || look.emit != 0);
            // Emissive looks keep their own colour; other looks report the part or spec glow
            // colour.
            baseColor = look.emit != 0 ? look.emitColor : GlowColor(b.spec, p);
            Color c = VariantCore(baseColor, core, b.variant);
            tint = VariantTint(tex, look.tint, b.variant);
            // A clear surface uses alpha 0.42, and emissive ones blend the tint halfway toward the
            // core colour.
            if (look.blend == 1) { kind = 3; // clear: glass, carapace refraction, faceting
                Color t = look.emit != 0 ? Color.Lerp(tint, c, 0.5f) : tint;
                return Translucent(tex, new Color(t.r, t.g, t.b, 0.42f), false, look.twoSided); }
            // A hologram uses alpha 0.7, with emission strength clamped to 0.2..1.4 when the look
            // emits.
            if (look.blend == 2) { kind = 3; // hologram: lit but translucent
                Color h = look.emit != 0 ? c * Mathf.Clamp(look.k, 0.2f, 1.4f) : tint;
                return Translucent(tex, new Color(h.r, h.g, h.b, 0.7f), true, look.twoSided); }
            // Any lode_glow surface, or a glow look with k of at least 0.95, becomes the unlit
            // Glow material (kind 1). Weaker glows fall through to the mask or emissive branches.
            if (look.surface == "lode_glow" || (look.glow && look.k >= 0.95f)) {
                kind = 1; return Glow(c, look.k > 0f ? look.k : CoreK); }
            // A masked look uses its emitTex, or "<texture>_glow" when that is empty.
            if (look.emit == 2) {
                kind = 2; return SurfaceMask(tex, tint, c, look.k,
                    string.IsNullOrEmpty(look.emitTex) ? tex + "_glow" : look.emitTex, look.twoSided); }
            // Emission is the core colour times k. Kind 4 marks glowing emissive looks: Authored
            // treats them as lit and leaves them out of the hull, but they get no glow slot.
            if (look.emit != 0) {
                kind = look.glow ? 4 : 0;
                return Emissive(tex, tint, new Color(c.r * look.k, c.g * look.k, c.b * look.k),
                    look.twoSided);
            }
            kind = 0; return Plain(tex, tint, look.twoSided);
        }

        /// <summary>
        /// Registers one recolourable submesh. k falls back to CoreK for glows and MaskK for masks
        /// when the look has none.
        /// </summary>
        static void AddGlow(List<LodeGlowSlot> glows, UnityEngine.Renderer r, Material[] mats, int slot,
            LodeSlot look, Color tint, Color baseColor, int kind, bool core)
        {
            glows.Add(new LodeGlowSlot { renderer = r, mats = mats, slot = slot,
                surface = kind == 1 ? "lode_glow" : TexOf(look.surface),
                maskTex = string.IsNullOrEmpty(look.emitTex) ? TexOf(look.surface) + "_glow" : look.emitTex,
                tint = tint, baseColor = baseColor, k = look.k > 0f ? look.k : kind == 1 ? CoreK : MaskK,
                mask = kind == 2, core = core });
        }

        // Authored model with one material per submesh from the part's looks/slots.
        // Returns false to fall back to the blockout look.
        static bool Authored(LodeBody b, LodePart p, Transform pivot, float outline, bool anyCore,
            List<LodeGlowSlot> glows)
        {
            // The slot count comes from the looks, then the slots, then 1.
            int slots = p.looks != null && p.looks.Length > 0 ? p.looks.Length :
                 p.slots != null && p.slots.Length > 0 ? p.slots.Length : 1;
            // These materials are only TryModel's initial assignment; every renderer's materials
            // are recomputed below.
            var mats = new Material[slots];
            for (int i = 0; i < slots; i++) {
                int kind; Color c, t; bool core;
                mats[i] = LookMaterial(b, p, LookOf(b.spec, p, i, null), anyCore, out kind, out c, out core, out t);
            }
            var go = ArtAssets.TryModel(p.fbx, pivot, Vector3.zero, Quaternion.identity, Vector3.one, mats);
            if (go == null) return false;

            var rends = go.GetComponentsInChildren<MeshRenderer>(true);
            var lit = new bool[rends.Length][];
            bool wantHull = false;
            for (int r = 0; r < rends.Length; r++) {
                var r0 = rends[r]; var mf = r0.GetComponent<MeshFilter>(); var src = mf != null ? mf.sharedMesh : null;
                // encoded keeps the mesh from before orbit preparation, which the shoal quality
                // component needs.
                var encoded = src;
                if (src != null && mf != null) src = PrepareOrbitMesh(b, p, mf, src);
                // Orbit rigs whose mesh kept its static layout get orbit motion switched off.
                bool staticOrbitFallback = (b.spec.name == "Ironshoal" ||
                    (b.spec.name == "WanderingMonolith" && p.name == "ring0")) &&
                    (src == null || src.name.IndexOf("|GPUOrbit", StringComparison.Ordinal) < 0);
                // Submesh count comes from the prepared mesh, which keeps the source's submesh
                // order.
                int subs = src != null ? Mathf.Max(1, src.subMeshCount) : 1;
                // A surface marker on the renderer name wins over one on the mesh name.
                string rendererSlot = Marker(r0.name) ?? (src != null ? Marker(src.name) : null);
                var usedLook = new Material[subs];
                lit[r] = new bool[subs];
                bool materialized = false;
                for (int sub = 0; sub < subs; sub++) {
                    // Exact FBX slotname first; no inferred brightness/texture guessing.
                    var look = LookOf(b.spec, p, rends.Length == 1 ? sub : r + sub, rendererSlot);
                    int kind; Color glowColor, baseTint; bool core;
                    // A single-renderer model indexes looks by submesh. With several renderers the
                    // index is r + sub, so renderer 2's submesh 1 uses look 3 unless a marker
                    // matches.
                    usedLook[sub] = LookMaterial(b, p, look, anyCore, out kind, out glowColor, out core, out baseTint);
                    if (staticOrbitFallback) usedLook[sub] = StaticOrbitMaterial(usedLook[sub]);
                    // Glow and mask submeshes become glow slots. Glow, translucent and kind-4
                    // submeshes are marked lit; any other sets wantHull.
                    if (kind == 1 || kind == 2) AddGlow(glows, r0, usedLook, sub, look, baseTint, glowColor, kind, core);
                    if (kind == 1 || kind == 3 || kind == 4) lit[r][sub] = true;
                    else wantHull = true;
                    // A renderer casts shadows only if some submesh is neither glow nor
                    // translucent and the part isn't fx.
                    if (kind != 1 && kind != 3) materialized = true;
                }
                r0.sharedMaterials = usedLook;
                if (mf != null) LodeOrbitAtlas.TryApply(b, p, mf, r0, usedLook, glows);
                // Each shoal renderer gets a quality component holding the pre-orbit mesh and
                // final materials, so it can rebuild for another fish count.
                if (b.spec.name == "Ironshoal" && mf != null && encoded != null)
                    r0.gameObject.AddComponent<LodeShoalQuality>().Init(b, p, encoded, mf, r0, usedLook);
                r0.shadowCastingMode = materialized && !p.fx ? UnityEngine.Rendering.ShadowCastingMode.On
                    : UnityEngine.Rendering.ShadowCastingMode.Off;
                r0.receiveShadows = true;
            }
            // The hull is built only when some submesh is opaque and unlit, and the part allows
            // outlines.
            if (!p.noOutline && !p.fx && wantHull)
                AuthoredHull(p.fbx, go, rends, lit, outline);
            return true;
        }

        // Surface token after the last `__` in a renderer or mesh name:
        // lode_*, fx or flat; anything else is no marker.
        static string Marker(string name)
        {
            // Null or empty names have no marker.
            if (string.IsNullOrEmpty(name)) return null;
            int i = name.LastIndexOf("__", StringComparison.Ordinal);
            if (i < 0) return null;
            int p = name.IndexOf('.', i);
            // The token runs from after "__" to the next dot, then stops at the first space. For
            // example, "fin__lode_copper.001" gives lode_copper, and "arm__steel" gives null.
            string m = p > i ? name.Substring(i + 2, p - i - 2) : name.Substring(i + 2);
            int sp = m.IndexOf(' '); if (sp > 0) m = m.Substring(0, sp);
            return (m.StartsWith("lode_", StringComparison.Ordinal) || m == "fx" || m == "flat") ? m : null;
        }

        // One merged inverted hull for ALL of a model instance's meshes. Excludes lit/glow submeshes.
        // Non-readable pieces just lack the hull.
        static readonly Dictionary<string, Mesh> authoredHulls = new Dictionary<string, Mesh>();

        static void AuthoredHull(string key, GameObject inst, MeshRenderer[] rends, bool[][] lit, float outline)
        {
            // Cached per model key and outline in 1/400 steps, so two scales share a hull when
            // those steps round to the same value.
            string ck = key + "#" + Mathf.RoundToInt(outline * 400f);
            Mesh hull;
            // A stored null, meaning nothing could be combined earlier, is kept as is. Only a hull
            // Unity has destroyed, which compares equal to null but isn't a null reference,
            // triggers a rebuild.
            if (!authoredHulls.TryGetValue(ck, out hull) || (!ReferenceEquals(hull, null) && hull == null)) {
                hull = null;
                var combines = new List<CombineInstance>(); int verts = 0;
                for (int r = 0; r < rends.Length; r++) {
                    var mf = rends[r].GetComponent<MeshFilter>();
                    var sm = mf != null ? mf.sharedMesh : null;
                    // Non-readable meshes and existing outline renderers are skipped.
                    if (sm == null || !sm.isReadable || rends[r].name == "outline") continue;
                    // Each mesh is moved into the instance's local space, so the merged hull can
                    // sit at the instance origin.
                    var local = inst.transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                    for (int s = 0; s < sm.subMeshCount; s++) {
                        // Lit submeshes are left out. A null lit row, as passed by Kit, includes
                        // every submesh.
                        if (lit[r] != null && s < lit[r].Length && lit[r][s]) continue;
                        combines.Add(new CombineInstance { mesh = sm, subMeshIndex = s, transform = local });
                        verts += sm.vertexCount;
                    }
                }
                if (combines.Count > 0) {
                    hull = new Mesh(); hull.name = "LodeOutline_" + key;
                    // The vertex tally adds the whole mesh once per submesh entry. Above 65000,
                    // the hull uses 32-bit indices.
                    if (verts > 65000) hull.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                    hull.CombineMeshes(combines.ToArray(), true, true);        // merge submeshes, apply transforms
                    var size = hull.bounds.size;
                    // Thickness is capped at 60% of the hull's thinnest side, with a floor of
                    // 0.01. For example, outline 0.07 on a piece 0.05 thin gives 0.03.
                    Extrude(hull, Mathf.Min(outline, Mathf.Max(0.01f, Mathf.Min(size.x, Mathf.Min(size.y, size.z)) * 0.6f)));
                }
                authoredHulls[ck] = hull;
            }
            // The hull's vertices are already in instance space, so it is placed at the instance
            // origin.
            if (hull != null) PlaceHull(hull, inst.transform, Vector3.zero);
        }

        /// <summary>
        /// Adds an outline child named "outline", which the shoal and hull loops skip, with shadow
        /// receiving and probes switched off.
        /// </summary>
        static void PlaceHull(Mesh hull, Transform parent, Vector3 at)
        {
            var ring = Art.MeshObject("outline", hull, Art.Outline, parent, at, false);
            var mr = ring.GetComponent<MeshRenderer>();
            mr.receiveShadows = false; mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        }

        // Inverted-hull growth: every vertex moves along the summed normals of all vertices
        // welded at its corner, so flat-shaded shapes stay connected.
        static void Extrude(Mesh hull, float t)
        {
            // Normals are recalculated only when the mesh has none that match its vertices.
            var v = hull.vertices; if (hull.normals.Length != v.Length) hull.RecalculateNormals();
            var n = hull.normals; var corner = new Dictionary<Vector3Int, Vector3>(v.Length);
            for (int i = 0; i < v.Length; i++) {
                // Vertices are welded on a 1e-4 grid, and their normals summed per welded corner.
                var k = Vector3Int.RoundToInt(v[i] * 10000f);
                Vector3 sum; corner.TryGetValue(k, out sum); corner[k] = sum + n[i];
            }
            for (int i = 0; i < v.Length; i++) {
                var nn = corner[Vector3Int.RoundToInt(v[i] * 10000f)];
                // When opposite normals cancel at a corner, the vertex's own normal is used
                // instead.
                if (nn.sqrMagnitude < 1e-6f) nn = n[i]; v[i] += nn.normalized * t;
            }
            hull.vertices = v; hull.RecalculateBounds();
        }

        // ---------------------------------------------------------------- blockout

        static void Blockout(LodeBody b, LodePart p, Transform pivot, float outline,
            bool anyCore, List<LodeGlowSlot> glows)
        {
            // The sign of the proxy size is ignored, and any axis under 0.001 skips the blockout
            // entirely.
            Vector3 size = new Vector3(Mathf.Abs(p.proxySize.x), Mathf.Abs(p.proxySize.y), Mathf.Abs(p.proxySize.z));
            if (size.x < 0.001f || size.y < 0.001f || size.z < 0.001f) return;
            // The proxy centre is in body space, so subtracting the joint places it under the
            // pivot.
            Vector3 center = p.proxyCenter - p.joint;
            // The prop has no independent accent; use its first flat/paint look as the shell.
            var look = LookOf(b.spec, p, 0, null);
            // The first opaque, non-glow look replaces the slot-0 look when one exists.
            if (p.looks != null) for (int i = 0; i < p.looks.Length; i++)
                if (!p.looks[i].glow && p.looks[i].blend == 0) { look = p.looks[i]; break; }
            int kind; Color glowColor, baseTint; bool core;
            var mat = LookMaterial(b, p, look, anyCore, out kind, out glowColor, out core, out baseTint);
            // The shape selects a ring, a cluster or a plain box, each cached by size.
            var mesh = p.shape == "ring" ? RingMesh(size) : p.shape == "cluster" ? ClusterMesh(size) : BoxMesh(size);
            var blockGo = Art.MeshObject("blockout", mesh, mat, pivot, center,
                kind != 1 && kind != 3 && !p.fx);
            var blockRend = blockGo.GetComponent<MeshRenderer>();
            // Only glow and mask materials become glow slots.
            if (kind == 1 || kind == 2) AddGlow(glows, blockRend, new[] { mat }, 0, look, baseTint, glowColor, kind, core);
            // Opaque blockouts that aren't glowing emissive get an outline. Plain boxes use
            // Art.AddOutline; ring and cluster shapes use an extruded ShapeHull.
            if (kind != 1 && kind != 3 && kind != 4 && !p.noOutline && !p.fx) {
                // Thickness is capped at 60% of the smallest proxy side, so thin parts don't
                // swell.
                float hullT = Mathf.Min(outline, Mathf.Min(size.x, Mathf.Min(size.y, size.z)) * 0.6f);
                if (p.shape == null)
                    Art.AddOutline(blockGo, hullT);
                else PlaceHull(ShapeHull(mesh, hullT), blockGo.transform, Vector3.zero); }

            // Structural glow marker (accent flecks/fixtures): a die, never an outline slot.
            if (kind == 0 && p.looks == null && !string.IsNullOrEmpty(p.glowHex)) {
                // Head, jaw and eye stems get a flat lens on their front face; other parts get a
                // small block on top.
                bool facing = p.stem == "head" || p.stem == "jaw" || p.stem == "eye";
                // For example, a proxy 0.5 × 0.4 gives d = 0.128, inside the 0.05..0.28 clamp.
                float d = Mathf.Clamp(Mathf.Min(size.x, size.y) * 0.32f, 0.05f, 0.28f);
                Vector3 lp = facing ? center + new Vector3(0f, size.y * 0.18f, size.z * 0.5f + 0.012f)
                                    : center + new Vector3(0f, size.y * 0.5f + d * 0.3f, 0f);
                Vector3 ls = facing ? new Vector3(d * 1.6f, d * 0.55f, 0.05f) : new Vector3(d, d * 0.6f, d);
                var g = new LodeSlot { surface = "lode_glow", tint = Color.white, emit = 1,
                    emitColor = Art.Hex(p.glowHex), k = LensK, glow = true };
                // The lens counts as core when the spec has no core look or when its colour passes
                // IsCore.
                bool lensCore = !anyCore || IsCore(b.spec, p, g);
                var pip = Glow(VariantCore(g.emitColor, lensCore, b.variant), LensK);
                var pipGo = Art.MeshObject("lens", BoxMesh(ls), pip, pivot, lp, false);
                AddGlow(glows, pipGo.GetComponent<MeshRenderer>(), new[] { pip }, 0, g,
                    Color.white, g.emitColor, 1, lensCore);
            }
        }

        // Thin gold trim strap for the elite variant.
        static void EliteTrim(LodeBody b)
        {
            for (int i = 0; i < b.spec.parts.Length; i++) {
                var p = b.spec.parts[i];
                // Parts are skipped if they have no proxy or are procedural, fx, glow or shaped.
                if (!p.hasProxy || p.procedural || p.fx || p.surface == "lode_glow" ||
                    p.surface == "fx" || p.shape != null) continue;
                var pv = b.pivots[i];
                // Only the first eligible part is considered. Returning here rather than
                // continuing means that, if this part has no blockout, the whole body goes without
                // trim.
                if (pv == null || pv.Find("blockout") == null) return;  // authored body: skip trim
                Vector3 s = p.proxySize;
                // The strap is 0.08 wider than the proxy on x and z, 8% of its height thick (at
                // least 0.05), and raised 28% of its height above centre.
                var strip = new Vector3(Mathf.Abs(s.x) + 0.08f, Mathf.Max(0.05f, Mathf.Abs(s.y) * 0.08f), Mathf.Abs(s.z) + 0.08f);
                Art.MeshObject("trim", BoxMesh(strip), Plain("lode_gold", VariantTint("lode_gold", Gold, Elite), false),
                    pv, p.proxyCenter - p.joint + new Vector3(0f, Mathf.Abs(s.y) * 0.28f, 0f), true);
                return;
            }
        }

        // Core recolour paths. Every core is recoloured per renderer via MaterialPropertyBlock;
        // the overlay never changes the shared material tint.

        // Overlay a colour on the core glows; ResetCore restores white.
        public static void SetCore(LodeBody b, Color c, float k = CoreK)
        {
            if (b == null || b.glows == null) return;
            for (int i = 0; i < b.glows.Length; i++) {
                var slot = b.glows[i];
                if (!slot.core || slot.renderer == null) continue;
                // The colour is scaled by k / CoreK. At the default k it passes unchanged, and
                // StarK makes it about 13% brighter.
                ApplyCoreBlock(slot.renderer, c * (Mathf.Max(0.01f, k) / CoreK), true);
            }
        }

        /// <summary>
        /// Writes white with the rule switched off and keeps all other rule state.
        /// </summary>
        public static void ResetCore(LodeBody b)
        {
            if (b == null || b.glows == null) return;
            for (int i = 0; i < b.glows.Length; i++) {
                var slot = b.glows[i];
                if (slot.renderer != null && slot.core) ApplyCoreBlock(slot.renderer, Color.white, false);
            }
        }

        // Ascended: a pink crown star + pink core while ascended; off restores.
        public static void SetAscended(LodeBody b, bool on)
        {
            if (b == null || b.root == null) return;
            // Does nothing when already in the requested state. The exception is turning on after
            // the star was destroyed, which rebuilds it.
            if (on == b.ascended && (!on || b.crownStar != null)) return;
            b.ascended = on;
            if (on) {
                if (b.crownStar == null) {
                    Transform head = b.Get("head");
                    // The star sits 0.32 world units above the spec height. Dividing by the scale,
                    // floored at 0.2, undoes the root's scaling.
                    Vector3 world = new Vector3(0f, b.spec.height + 0.32f / Mathf.Max(0.2f, b.scale), 0f);
                    Transform parent = b.root; Vector3 joint = Vector3.zero;
                    int hi = b.IndexOf("head");
                    // Under a head pivot the star follows the head and takes the head joint's
                    // depth.
                    if (head != null && hi >= 0) { parent = head; joint = b.spec.parts[hi].joint; world.z = joint.z; }
                    var starGo = Art.MeshObject("crownstar", StarMesh(), Glow(Pink, StarK), parent, world - joint, false);
                    starGo.transform.localScale = Vector3.one / Mathf.Max(0.2f, b.scale);
                    b.crownStar = starGo.transform;
                }
                b.crownStar.gameObject.SetActive(true);
                // The core is tinted pink at star strength, through the same property blocks
                // SetCore uses.
                SetCore(b, Pink, StarK);
                return;
            }
            if (b.crownStar != null) b.crownStar.gameObject.SetActive(false);
            // Turning off resets the core to white, even if another colour was set with SetCore.
            ResetCore(b);
        }

        // ---------------------------------------------------------------- kit props

        // Any carried/aimed prop in either hand, outlined; a missing model falls back to a small box.
        public static GameObject Kit(string kit, Transform parent, Vector3 localPos,
            Quaternion localRot, Vector3 fallbackSize, Material mat, float scale = 1f, bool outline = true)
        {
            // An empty kit name skips the model lookup and goes straight to the fallback box.
            var go = string.IsNullOrEmpty(kit) ? null : ArtAssets.TryModel(kit, parent,
                localPos, localRot, Vector3.one, new[] { mat });
            // The thickness is divided by the prop scale, floored at 0.05, like the body outlines.
            float t = OutlineWorld / Mathf.Max(0.05f, scale);
            if (go != null) {
                if (outline) {
                    var rends = go.GetComponentsInChildren<MeshRenderer>(true);
                    // An array of null rows makes every submesh part of the hull.
                    AuthoredHull(kit, go, rends, new bool[rends.Length][], t);
                }
                return go;
            }

            Vector3 s = new Vector3(Mathf.Abs(fallbackSize.x), Mathf.Abs(fallbackSize.y), Mathf.Abs(fallbackSize.z));
            // A degenerate fallback size becomes a 0.1 cube.
            if (s.x < 0.001f || s.y < 0.001f || s.z < 0.001f) s = new Vector3(0.1f, 0.1f, 0.1f);
            go = Art.MeshObject("kit", BoxMesh(s), mat, parent, localPos, true);
            go.transform.localRotation = localRot;
            // The box outline is capped at 60% of its smallest side.
            if (outline) Art.AddOutline(go, Mathf.Min(t, Mathf.Min(s.x, Mathf.Min(s.y, s.z)) * 0.6f));
            return go;
        }

        // ---------------------------------------------------------------- materials

        struct MatKey : IEquatable<MatKey> {
            /// <summary>
            /// s is the texture, s2 the mask texture, and mode the material kind plus 16 for
            /// two-sided.
            /// </summary>
            public string s, s2; public Color tint, glow; public float k; public int mode;
            public bool Equals(MatKey o) { return s == o.s && s2 == o.s2 && mode == o.mode &&
                tint == o.tint && glow == o.glow && k == o.k; }
            public override bool Equals(object o) { return o is MatKey && Equals((MatKey)o); }
            public override int GetHashCode() { return (((((s != null ? s.GetHashCode() : 0) * 397 ^
                (s2 != null ? s2.GetHashCode() : 0)) * 397 ^ tint.GetHashCode()) * 397 ^
                glow.GetHashCode()) * 397 ^ k.GetHashCode()) * 397 ^ mode; }
        }
        /// <summary>
        /// Every material is cached under its full MatKey; destroyed entries are rebuilt on the
        /// next request.
        /// </summary>
        static readonly Dictionary<MatKey, Material> mats = new Dictionary<MatKey, Material>();

        static Material Cached(MatKey key)
        {
            Material m;
            return mats.TryGetValue(key, out m) && m != null ? m : null;
        }

        /// <summary>
        /// Two-sided requests store a copy with _Cull 0 under the two-sided key, so the one-sided
        /// material is left unchanged.
        /// </summary>
        static Material Store(MatKey key, Material m, bool twoSided)
        {
            if (twoSided && m != null) {
                // `_Cull` is a Toon shader property; `cullMode` is not.
                var copy = new Material(m); copy.name = m.name + "|2side"; m = copy;
                m.SetFloat("_Cull", 0f);
            }
            mats[key] = m; return m;
        }

        // Public material API: plain painted surface, or the self-lit glow for lode_glow.
        public static Material Surface(string surface, Color tint)
        {
            // Empty and fx surfaces are mapped to lode_iron.
            if (string.IsNullOrEmpty(surface) || surface == "fx") surface = "lode_iron";
            // lode_glow uses the tint as the glow colour at CoreK.
            if (surface == "lode_glow") return Glow(tint, CoreK);
            return Plain(TexOf(surface), tint, false);
        }

        static Material Plain(string tex, Color tint, bool twoSided)
        {
            var key = new MatKey { s = tex, tint = tint, mode = 0 | (twoSided ? 16 : 0) };
            var m = Cached(key); if (m != null) return m;
            return Store(key, LitPaint(tex, tint, Color.black), twoSided);
        }

        // PropToon paint material; falls back to Art.Mat where that shader is missing or unsupported.
        static Shader paintShader;
        static Material LitPaint(string tex, Color tint, Color emission)
        {
            // The shader is looked up once and then reused.
            if (paintShader == null) paintShader = Shader.Find("Jalsafen/PropToon");
            // When the shader is missing or unsupported, an Art.Mat material is built with the
            // same smoothness rule.
            if (paintShader == null || !paintShader.isSupported)
                return Art.Mat(tex, tint, emission, tex == "lode_glass" ? 0.6f : 0.05f);
            var m = new Material(paintShader);
            m.name = "LodePaint|" + tex;
            m.SetTexture("_BaseMap", Art.Tex(tex));
            m.SetColor("_BaseColor", tint);
            m.SetColor("_EmissionColor", emission);
            m.SetFloat("_Smoothness", tex == "lode_glass" ? 0.6f : 0.05f);
            return m;
        }

        static Material Emissive(string tex, Color tint, Color emission, bool twoSided)
        {
            var key = new MatKey { s = tex, tint = tint, glow = emission, mode = 2 | (twoSided ? 16 : 0) };
            var m = Cached(key); if (m != null) return m;
            return Store(key, LitPaint(tex, tint, emission), twoSided);
        }

        /// <summary>
        /// Surfaces without a mask texture get a plain surface, and the glow is ignored.
        /// </summary>
        public static Material SurfaceGlow(string surface, Color tint, Color glow, float k)
        {
            if (string.IsNullOrEmpty(surface) || !LodestarSpec.HasMask(surface))
                return Surface(surface, tint);
            return SurfaceMask(surface, tint, glow, k, surface + "_glow", false);
        }

        // Surface with an emission mask texture: _GlowMap where the shader has it,
        // otherwise the standard emission map.
        static Material SurfaceMask(string tex, Color tint, Color glow, float k, string maskTex, bool twoSided)
        {
            var key = new MatKey { s = tex, s2 = maskTex, tint = tint, glow = glow, k = k,
                mode = 1 | (twoSided ? 16 : 0) };
            var m = Cached(key); if (m != null) return m;
            // The base is a copy of the one-sided plain material, so the shared plain entry is
            // never modified.
            m = new Material(Plain(tex, tint, false));
            m.name = "LodeMask|" + tex + "|" + glow;
            // _GlowMap shaders take the mask directly; others use the standard emission map and
            // need the _EMISSION keyword enabled.
            if (m.HasProperty("_GlowMap")) {
                m.SetTexture("_GlowMap", Art.Tex(maskTex));
                m.SetColor("_GlowColor", new Color(glow.r * k, glow.g * k, glow.b * k));
            } else {
                m.SetTexture("_EmissionMap", Art.Tex(maskTex));
                m.SetColor("_EmissionColor", new Color(glow.r * k, glow.g * k, glow.b * k));
                m.EnableKeyword("_EMISSION");
            }
            return Store(key, m, twoSided);
        }

        public static Material Glow(Color c, float k = CoreK)
        {
            var key = new MatKey { s = "glow", tint = c, k = k, mode = 5 };
            var m = Cached(key); if (m != null) return m;
            // Unlit self-lit panel (eye/crown/lens); strength k is boosted as
            // (k^2.2 + 0.6)^(1/2.2) so low strengths still read bright.
            float eff = Mathf.Pow(Mathf.Pow(Mathf.Max(0f, k), 2.2f) + 0.6f, 1f / 2.2f);
            // Worked values: k = 1 gives eff of about 1.24, and k = 0 still gives about 0.79.
            var em = new Color(c.r * eff, c.g * eff, c.b * eff, 1f);
            var mat = LitPaint("lode_glow", em, Color.black);
            // The flag is set only on shaders that expose _Unlit.
            if (mat.HasProperty("_Unlit")) mat.SetFloat("_Unlit", 1f);
            return Store(key, mat, false);
        }

        static Material Translucent(string tex, Color c, bool additive, bool twoSided)
        {
            var key = new MatKey { s = tex, tint = c, mode = (additive ? 4 : 3) | (twoSided ? 16 : 0) };
            var m = Cached(key); if (m != null) return m;
            // Additive looks use Art.GlowMat; other translucent looks use an unlit transparent Art
            // material.
            return Store(key, additive ? Art.GlowMat(tex, c) : Art.UnlitMat(tex, c, true, false, false), twoSided);
        }

        // ---------------------------------------------------------------- meshes

        static readonly Dictionary<Vector3, Mesh> boxes = new Dictionary<Vector3, Mesh>();
        static readonly Dictionary<Vector3, Mesh> rings = new Dictionary<Vector3, Mesh>();
        /// <summary>
        /// Shape meshes are cached by exact size; ShapeHull caches their outlines per mesh.
        /// </summary>
        static readonly Dictionary<Vector3, Mesh> clusters = new Dictionary<Vector3, Mesh>();
        static readonly Dictionary<Mesh, Mesh> shapeHulls = new Dictionary<Mesh, Mesh>();  // procgen outline hulls

        /// <summary>
        /// Each exact size is built once, as a box centred on the origin.
        /// </summary>
        static Mesh BoxMesh(Vector3 size)
        {
            Mesh m;
            if (boxes.TryGetValue(size, out m) && m != null) return m;
            var mb = new MeshBuilder().Tex(32);
            mb.Box(Vector3.zero, size);
            m = mb.Build("lodeBox");
            boxes[size] = m;
            return m;
        }

        // Square-edged elliptical annulus lying across the two larger dimensions, extruded
        // along the smallest, meant to WRAP a piece instead of leaving a stub floating in the air.
        static Mesh RingMesh(Vector3 size)
        {
            Mesh m;
            if (rings.TryGetValue(size, out m) && m != null) return m;
            float a, b, d;
            Quaternion plane;
            // The smallest dimension becomes the band's thickness, and the other two the ellipse
            // diameters.
            if (size.z <= size.x && size.z <= size.y) {
                // flat band lying in xy, extruded along z
                a = size.x; b = size.y; d = size.z; plane = Quaternion.identity;
            } else if (size.x <= size.y) {
                // flat band lying in yz, extruded along x (a wrist band)
                a = size.z; b = size.y; d = size.x; plane = Quaternion.Euler(0f, 90f, 0f);
            } else {
                // upright ring lying in xz, extruded along y (a hoop or resonator ring)
                a = size.x; b = size.z; d = size.y; plane = Quaternion.Euler(90f, 0f, 0f);
            }
            float ra = a * 0.5f, rb = b * 0.5f;
            int n = 16;
            // The band width is 18% of the smaller radius, clamped to 0.06..0.6. For example, a 1
            // × 0.8 ring has radii 0.5 and 0.4 and width 0.072.
            float w = Mathf.Clamp(Mathf.Min(ra, rb) * 0.18f, 0.06f, 0.6f);
            var mb = new MeshBuilder().Tex(32);
            // The builder transform rotates the xy-plane ring into the plane chosen above.
            mb.xf = Matrix4x4.Rotate(plane);
            float h = d * 0.5f;
            // 16 segments, each with four quads: outer wall, inner wall, front face and back face.
            for (int i = 0; i < n; i++) {
                float a0 = i * Mathf.PI * 2f / n, a1 = (i + 1) * Mathf.PI * 2f / n;
                var o0 = new Vector3(Mathf.Cos(a0) * ra, Mathf.Sin(a0) * rb, 0f);
                var o1 = new Vector3(Mathf.Cos(a1) * ra, Mathf.Sin(a1) * rb, 0f);
                var i0 = new Vector3(Mathf.Cos(a0) * (ra - w), Mathf.Sin(a0) * (rb - w), 0f);
                var i1 = new Vector3(Mathf.Cos(a1) * (ra - w), Mathf.Sin(a1) * (rb - w), 0f);
                var f0 = new Vector3(0f, 0f, h);
                var k0 = new Vector3(0f, 0f, -h);
                // The midpoint of the outer edge points away from the centre and serves as the
                // wall's outward hint.
                var outward = (o0 + o1) * 0.5f;
                QuadOut(mb, o0 + k0, o0 + f0, o1 + f0, o1 + k0, outward);
                QuadOut(mb, i0 + k0, i1 + k0, i1 + f0, i0 + f0, -outward);
                QuadOut(mb, o0 + f0, i0 + f0, i1 + f0, o1 + f0, Vector3.forward);
                QuadOut(mb, o0 + k0, o1 + k0, i1 + k0, i0 + k0, Vector3.back);
            }
            m = mb.Build("lodeRing");
            rings[size] = m;
            return m;
        }

        /// <summary>
        /// Flips the winding when needed, so the face normal points along outward.
        /// </summary>
        static void QuadOut(MeshBuilder mb, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 outward)
        {
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), outward) >= 0f) mb.Quad(a, b, c, d);
            else mb.Quad(d, c, b, a);
        }

        // A loose handful of box shards magnetised into a tight cluster: the filings rig's
        // dust/lid/fur tangle and the resonator's ore pockets.
        static Mesh ClusterMesh(Vector3 size)
        {
            Mesh m;
            if (clusters.TryGetValue(size, out m) && m != null) return m;
            var mb = new MeshBuilder().Tex(32);
            int shards = 14;
            for (int i = 0; i < shards; i++) {
                // About 2.39996 radians (the golden angle) spreads the 14 shards evenly around the
                // cluster.
                float ang = i * 2.39996f;
                float rad = 0.45f + 0.5f * Art.Hash(i, 3, 731);
                var c = new Vector3(Mathf.Cos(ang) * rad * size.x * 0.5f,
                                    (Art.Hash(i, 5, 733) - 0.5f) * size.y * 0.8f,
                                    Mathf.Sin(ang) * rad * size.z * 0.5f);
                var r = Quaternion.Euler((Art.Hash(i, 7, 735) - 0.5f) * 50f,
                                         ang * Mathf.Rad2Deg + 90f,
                                         (Art.Hash(i, 9, 737) - 0.5f) * 40f);
                // Shard size is fixed; only positions follow the cluster size.
                mb.Box(c, new Vector3(0.26f, 0.05f, 0.16f), r);
            }
            m = mb.Build("lodeCluster");
            clusters[size] = m;
            return m;
        }

        // Outline hull for a procedural shape mesh, cached per source mesh.
        static Mesh ShapeHull(Mesh source, float t)
        {
            Mesh existing;
            // Cached per source mesh only, so the first thickness requested for a shape mesh is
            // reused.
            if (shapeHulls.TryGetValue(source, out existing) && existing != null) return existing;
            existing = UnityEngine.Object.Instantiate(source);
            existing.name = source.name + "_outline";
            Extrude(existing, t);
            shapeHulls[source] = existing;
            return existing;
        }

        // A double-pyramid four-pointed star for the ascended crown.
        static Mesh star;
        static Mesh StarMesh()
        {
            if (star != null) return star;
            var mb = new MeshBuilder().Tex(32);
            var top = new Vector3(0f, 0.16f, 0f);
            var bot = new Vector3(0f, -0.16f, 0f);
            var pts = new[] { new Vector3(0.1f, 0f, 0f), new Vector3(0f, 0f, 0.1f),
                new Vector3(-0.1f, 0f, 0f), new Vector3(0f, 0f, -0.1f) };
            // Each quarter adds a triangle from the top apex and one from the bottom apex to two
            // neighbouring points, with the outward hint nudged toward that apex.
            for (int i = 0; i < 4; i++) {
                var a = pts[i]; var b = pts[(i + 1) & 3];
                var mid = (a + b) * 0.5f;
                TriOut(mb, top, a, b, mid + Vector3.up * 0.05f);
                TriOut(mb, bot, a, b, mid - Vector3.up * 0.05f);
            }
            star = mb.Build("lodeCrownStar");
            return star;
        }

        static void TriOut(MeshBuilder mb, Vector3 a, Vector3 b, Vector3 c, Vector3 outward)
        {
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), outward) >= 0f) mb.Tri(a, b, c);
            else mb.Tri(a, c, b);
        }

        // True when `part` is `stem` followed only by digits (`flank`, `flank2`).
        internal static bool StemMatch(string part, string stem)
        {
            // Empty stems and shorter names fail. For example, "flank2" matches "flank", but
            // "flanker" doesn't.
            if (string.IsNullOrEmpty(stem) || part.Length < stem.Length ||
                string.CompareOrdinal(part, 0, stem, 0, stem.Length) != 0) return false;
            for (int i = stem.Length; i < part.Length; i++)
                if (part[i] < '0' || part[i] > '9') return false;
            return true;
        }

        // ---------------------------------------------------------------- textures

        static readonly string[] DefaultTones = { "#262a32", "#3a4048", "#545b66", "#7c8592" };

        enum Style { Plate, Rust, Magnetite, Fur, Copper, Patina, Ceramic, Masonry, Gold, Cloth, Glass, Light, Crucible }

        // Procedural texture for a lode surface, ground (g_lode_*), their `_glow` masks or a vfx sheet.
        public static Texture2D BuildTexture(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // Effect ids are handled before the lode_ prefix check.
            if (id.StartsWith("vfx_lode_", StringComparison.Ordinal)) return VfxTex(id);
            bool ground = id.StartsWith("g_lode_", StringComparison.Ordinal);
            if (!ground && !id.StartsWith("lode_", StringComparison.Ordinal)) return null;
            // lode_glow is a surface of its own. Other ids ending in "_glow" are masks of the id
            // without the suffix, for example lode_iron_glow of lode_iron.
            bool mask = id != "lode_glow" && id.EndsWith("_glow", StringComparison.Ordinal);
            string src = mask ? id.Substring(0, id.Length - 5) : id;
            if (ground) return mask ? GroundMaskTex(id, src) : GroundTex(id);
            return mask ? SurfaceMaskTex(id, src) : SurfaceTex(id);
        }

        /// <summary>
        /// Uses the id's tones, then the fallback id's, then DefaultTones.
        /// </summary>
        static Color[] Palette(string id, string fallback)
        {
            string[] tones = LodestarSpec.Tones(id);
            if (tones == null && fallback != null) tones = LodestarSpec.Tones(fallback);
            if (tones == null || tones.Length == 0) tones = DefaultTones;
            var pal = new Color[tones.Length];
            for (int i = 0; i < tones.Length; i++) pal[i] = Art.Hex(tones[i]);
            return pal;
        }

        /// <summary>
        /// Adds ordered Bayer dither scaled by dither, then picks index floor(v × count). For
        /// example, with four tones and v = 0.6 before dither, the index is 2.
        /// </summary>
        static Color Ramp(Color[] pal, float v, int x, int y, float dither = 0.16f)
        {
            v = Mathf.Clamp01(v + Art.Bayer(x, y) * dither);
            return pal[Mathf.Clamp(Mathf.FloorToInt(v * pal.Length), 0, pal.Length - 1)];
        }

        /// <summary>
        /// Deterministic per id. The hash wraps on overflow, and keeping the low 15 bits plus 9000
        /// gives seeds in 9000..41767.
        /// </summary>
        static int Seed(string id)
        {
            int h = 17;
            for (int i = 0; i < id.Length; i++) h = h * 31 + id[i];
            return (h & 32767) + 9000;
        }

        static Style StyleOf(string id)
        {
            switch (id) {
            case "lode_rust": return Style.Rust;
            case "lode_magnetite": return Style.Magnetite;
            case "lode_filingfur": return Style.Fur;
            case "lode_copper": return Style.Copper;
            case "lode_verdigris":
            case "lode_oxhide": return Style.Patina;
            case "lode_porcelain":
            case "lode_ivory": return Style.Ceramic;
            case "lode_masonry": return Style.Masonry;
            case "lode_gold": return Style.Gold;
            case "lode_navycloth":
            case "lode_leather":
            case "lode_stormplume": return Style.Cloth;
            case "lode_glass": return Style.Glass;
            case "lode_glow": return Style.Light;
            case "lode_crucible": return Style.Crucible;
            default: return Style.Plate;
            }
        }

        static Texture2D SurfaceTex(string id)
        {
            // lode_frostiron_a4 borrows lode_frostiron's tones when it has none of its own.
            Color[] pal = Palette(id, id == "lode_frostiron_a4" ? "lode_frostiron" : null);
            Style style = StyleOf(id);
            int seed = Seed(id);
            int top = pal.Length - 1;
            bool meridian = id == "lode_meridian", scrap = id == "lode_scrap", hull = id == "lode_hull";
            return Art.MakeTex(id, 32, 32, (x, y) => {
                // Two octave sets of noise, weighted 0.6 and 0.3, give the base value n.
                float n = Art.Fbm(x, y, seed, 32, 8, 2) * 0.6f + Art.Fbm(x, y, seed + 1, 32, 4, 1) * 0.3f;
                switch (style) {
                case Style.Rust: {
                    var c = Ramp(pal, n * 0.9f + 0.05f, x, y, 0.2f);
                    if (Art.Hash(x, y, seed + 2) > 0.94f) c = pal[0];
                    if (Art.Hash(x, 0, seed + 3) > 0.8f && Art.Fbm(x, y, seed + 4, 32, 8, 1) > 0.55f) c = pal[Mathf.Min(top, 2)];
                    return c; }
                case Style.Magnetite: {
                    // Each 8-row band shifts x by 3, giving slanted 8 × 8 facets. Each facet has
                    // dark edges and a diagonal, plus a bright second column.
                    int sx = x + (y >> 3) * 3;
                    float facet = Art.Hash((sx >> 3) & 3, (y >> 3) & 3, seed);
                    int u = sx & 7, v = y & 7;
                    if (u == 0 || v == 0 || u == v) return pal[0];
                    if (u == 1 && v > 1) return pal[top];
                    return Ramp(pal, facet * 0.7f + n * 0.25f + 0.05f, x, y, 0.1f); }
                case Style.Fur: {
                    var c = Ramp(pal, n * 0.55f, x, y, 0.15f);
                    // Diagonal strands every 6 pixels; hash-chosen strands get the lightest two
                    // tones.
                    int strand = (x + y * 2) % 6;
                    if (strand == 0 && Art.Hash(x / 3, y, seed) > 0.35f) c = pal[top];
                    else if (strand == 1 && Art.Hash(x / 3, y, seed) > 0.55f) c = pal[Mathf.Max(0, top - 1)];
                    return c; }
                case Style.Copper: {
                    // A 4-row cycle: dark seam, speckled highlight row, then two noisy rows.
                    int band = y & 3;
                    if (band == 0) return pal[0];
                    if (band == 1) return Art.Hash(x / 4, y / 4, seed) > 0.25f ? pal[top] : pal[Mathf.Max(0, top - 1)];
                    return Ramp(pal, 0.35f + n * 0.4f, x, y, 0.12f); }
                case Style.Patina: {
                    float bloom = Art.Fbm(x, y, seed + 5, 32, 16, 2);
                    return Ramp(pal, bloom * 0.7f + n * 0.3f, x, y, 0.2f); }
                case Style.Ceramic:
                    // Sparse dark diagonal crazing every 16 pixels over a bright noisy glaze.
                    if (((x + y) & 15) == 0 && Art.Hash(x >> 2, y >> 2, seed) > 0.3f) return pal[0];
                    return Ramp(pal, 0.45f + n * 0.5f, x, y, 0.12f);
                case Style.Masonry: {
                    // 8-pixel brick rows, each offset by half a 16-pixel brick, with the darkest
                    // tone at the mortar lines.
                    int row = y >> 3;
                    int u = (x + (row & 1) * 8) & 15;
                    if ((y & 7) == 0 || u == 0) return pal[0];
                    return Ramp(pal, 0.3f + Art.Hash((x + (row & 1) * 8) >> 4, row, seed) * 0.4f + n * 0.3f, x, y, 0.1f); }
                case Style.Gold: {
                    var c = Ramp(pal, 0.35f + n * 0.55f, x, y, 0.12f);
                    if (Art.Hash(x, y, seed + 6) > 0.95f) c = pal[top];
                    return c; }
                case Style.Cloth: {
                    // A checker weave shifts the value ±0.08. Navy cloth adds a light stripe every
                    // 16 rows.
                    float weave = ((x ^ y) & 1) == 0 ? 0.08f : -0.08f;
                    var c = Ramp(pal, 0.15f + n * 0.5f + weave, x, y, 0.1f);
                    if ((y & 15) == 14 && id == "lode_navycloth") c = pal[top];
                    return c; }
                case Style.Glass: {
                    // A diagonal glint line every 16 pixels, with an extra pixel every fourth
                    // column.
                    int d = (x + y) & 15;
                    if (d == 0 || (d == 1 && (x & 3) == 0)) return pal[top];
                    return Ramp(pal, n * 0.7f, x, y, 0.12f); }
                case Style.Light: {
                    // Each 16 × 16 cell brightens toward its centre; r reaches 0 ten pixels out.
                    float dx = (x & 15) - 7.5f, dy = (y & 15) - 7.5f;
                    float r = 1f - Mathf.Sqrt(dx * dx + dy * dy) / 10f;
                    return Ramp(pal, r * 0.8f + n * 0.3f, x, y, 0.1f); }
                case Style.Crucible: {
                    var c = Ramp(pal, n * 0.6f, x, y, 0.12f);
                    if ((y & 7) == 0 && Art.Hash(x >> 2, y >> 3, seed) > 0.5f) c = pal[top];
                    return c; }
                default: {
                    // 16-pixel plates with dark seams, rivets at 3 and 12, and a bevel column.
                    // Meridian, scrap and hull add their own details.
                    int u = x & 15, v = y & 15;
                    if (u == 0 || v == 0) return pal[0];
                    if ((u == 3 || u == 12) && (v == 3 || v == 12)) return pal[top];
                    if (u == 1 || v == 15) return pal[Mathf.Max(0, top - 1)];
                    if (meridian && Mathf.Abs(u - 8) + Mathf.Abs(v - 8) == 5) return pal[top];
                    var c = Ramp(pal, 0.15f + n * 0.55f, x, y, 0.14f);
                    if (scrap && Art.Fbm(x, y, seed + 7, 32, 8, 2) > 0.62f) c = pal[Mathf.Min(top, 1)];
                    if (hull && v == 8 && (u & 3) == 2) c = pal[top];
                    return c; }
                }
            }, false);
        }

        static Texture2D SurfaceMaskTex(string id, string src)
        {
            int seed = Seed(id);
            return Art.MakeTex(id, 32, 32, (x, y) => {
                bool on;
                switch (src) {
                // Each surface lights its own feature pattern. Other surfaces get a sparse scatter
                // of 4% of pixels.
                case "lode_magnetite": on = Mathf.Abs(Art.Fbm(x, y, seed, 32, 16, 2) - 0.5f) < 0.03f; break;
                case "lode_copper": on = (y & 3) == 1 && Art.Hash(x >> 3, y >> 2, seed) > 0.45f; break;
                case "lode_ivory": on = ((x + y) & 15) == 0 || (((x - y) & 15) == 8 && Art.Hash(x >> 3, y >> 3, seed) > 0.5f); break;
                case "lode_hull": on = (y & 7) == 4 && (x & 15) >= 4 && (x & 15) <= 10; break;
                case "lode_iron": on = (y & 15) == 8 && (x & 3) != 0 && Art.Hash(x >> 4, y >> 4, seed) > 0.4f; break;
                case "lode_meridian": on = Mathf.Abs((x & 15) - 8) + Mathf.Abs((y & 15) - 8) == 6; break;
                case "lode_crucible": on = ((y & 7) == 0 && Art.Hash(x >> 2, y >> 3, seed) > 0.5f) || Art.Hash(x, y, seed) > 0.97f; break;
                default: on = Art.Hash(x, y, seed) > 0.96f; break;
                }
                return on ? Color.white : Color.black;
            }, false);
        }

        // Ground tiles ramp over all but the last two tones (palettes of six or more);
        // the last two are accents.
        static Texture2D GroundTex(string id)
        {
            Color[] full = Palette(id, null);
            // Six tones ramp over four, with the last two kept as accents. Five tones ramp over
            // all five, and the accents still come from the last two.
            int count = full.Length >= 6 ? full.Length - 2 : full.Length;
            var pal = new Color[count];
            for (int i = 0; i < count; i++) pal[i] = full[i];
            Color accent = full[full.Length - 1];
            Color accent2 = full[Mathf.Max(0, full.Length - 2)];
            int seed = Seed(id);
            // Ground tiles are 256 pixels square and mix three noise scales.
            return Art.MakeTex(id, 256, 256, (x, y) => {
                float broad = Art.Fbm(x, y, seed, 256, 128, 2);
                float mid = Art.Fbm(x, y, seed + 1, 256, 32, 3);
                float fine = Art.Fbm(x, y, seed + 2, 256, 8, 2);
                Color c = Ramp(pal, broad * 0.4f + mid * 0.4f + fine * 0.2f, x, y, 0.18f);
                switch (id) {
                case "g_lode_rust": {
                    // Diagonal streaks every 24 pixels, only where broad noise allows: two dark
                    // rows and one accent row.
                    int d = (x + y) % 24;
                    bool streak = Art.Fbm(x, y, seed + 3, 256, 64, 1) > 0.45f;
                    if ((d == 0 || d == 1) && streak) c = pal[0];
                    else if (d == 2 && streak) c = accent2;
                    break; }
                case "g_lode_filings": {
                    // A six-armed swirl around the tile centre, plus rare bright specks.
                    float dx = x - 128f, dy = y - 128f;
                    if (Mathf.Sin(Mathf.Atan2(dy, dx) * 6f + Mathf.Sqrt(dx * dx + dy * dy) * 0.05f +
                        Art.Fbm(x, y, seed + 3, 256, 32, 2) * 4f) > 0.93f) c = accent2;
                    if (Art.Hash(x, y, seed + 4) > 0.993f) c = accent;
                    break; }
                case "g_lode_loam":
                    if (Mathf.Abs(Art.Fbm(x, y, seed + 3, 256, 64, 3) - 0.5f) < 0.008f) c = accent;
                    break;
                case "g_lode_rime": {
                    float h = Art.Hash(x / 3, y / 3, seed + 3);
                    if (h > 0.9f && (x + y * (h > 0.95f ? 2 : 1)) % 5 == 0) c = accent;
                    break; }
                case "g_lode_flagstone": {
                    // 32-pixel flagstones, with alternate rows offset by half a stone and accent
                    // joints.
                    int row = y >> 5;
                    int u = (x + (row & 1) * 16) & 31;
                    if ((y & 31) == 0 || u == 0) c = accent2;
                    break; }
                case "g_lode_hullplate": {
                    // 64 × 32 plates with dark seams and accent rivets on rows 4 and 27.
                    int u = x & 63, v = y & 31;
                    if (u == 0 || v == 0) c = pal[0];
                    else if ((v == 4 || v == 27) && (u & 7) == 4) c = accent;
                    break; }
                case "g_lode_magnetite": {
                    float dx = x - 127.5f, dy = y - 127.5f;
                    // Rings every 32 pixels around the centre, plus a cross through the centre.
                    if (Mathf.Abs(Mathf.Sqrt(dx * dx + dy * dy) % 32f - 16f) < 0.6f) c = accent2;
                    if (Mathf.Abs(dx) < 0.6f || Mathf.Abs(dy) < 0.6f) c = accent2;
                    break; }
                }
                return c;
            }, false);
        }

        static Texture2D GroundMaskTex(string id, string src)
        {
            // Seeded from the surface id, so loam's mask reuses its ground tile's seam noise with
            // a narrower threshold (0.006 vs 0.008).
            int seed = Seed(src);
            return Art.MakeTex(id, 256, 256, (x, y) => {
                bool on;
                switch (src) {
                case "g_lode_loam":
                    on = Mathf.Abs(Art.Fbm(x, y, seed + 3, 256, 64, 3) - 0.5f) < 0.006f;
                    break;
                case "g_lode_flagstone": {
                    int row = y >> 5;
                    int u = (x + (row & 1) * 16) & 31, v = y & 31;
                    // A small diamond at the centre of hash-chosen stones.
                    on = Mathf.Abs(u - 16) + Mathf.Abs(v - 16) <= 2 &&
                        Art.Hash((x + (row & 1) * 16) >> 5, row, seed) > 0.6f;
                    break; }
                case "g_lode_magnetite": {
                    float dx = x - 127.5f, dy = y - 127.5f;
                    // Segments of the centre cross more than 96 pixels from the middle.
                    on = (Mathf.Abs(dx) < 1f && Mathf.Abs(dy) > 96f) || (Mathf.Abs(dy) < 1f && Mathf.Abs(dx) > 96f);
                    break; }
                default:
                    // Sparse scatter lighting 0.2% of pixels.
                    on = Art.Hash(x, y, seed) > 0.998f;
                    break;
                }
                return on ? Color.white : Color.black;
            }, false);
        }

        // Eight-frame effect sheet: shape in r/b/a quantised to quarters, grain in g.
        static Texture2D VfxTex(string id)
        {
            // Sheet size comes from the spec; the width is split into eight frames.
            Vector2Int size = LodestarSpec.VfxSize(id);
            int w = size.x, h = size.y;
            int fw = Mathf.Max(1, w / 8);
            int seed = Seed(id);
            return Art.MakeTex(id, w, h, (x, y) => {
                int frame = x / fw;
                // u and v run from -1 to 1 across each frame.
                float u = (x % fw + 0.5f) / fw * 2f - 1f;
                float v = (y + 0.5f) / h * 2f - 1f;
                // t runs from 0 to 7/8 over the eight frames.
                float t = frame / 8f;
                float g;
                float r = Mathf.Sqrt(u * u + v * v);
                switch (id) {
                case "vfx_lode_mote":
                    // A soft disc whose radius pulses with t, scaled by StarK before quantising.
                    g = Mathf.Clamp01(1f - r / (0.45f + 0.2f * Mathf.Sin(t * Mathf.PI * 2f))) * StarK;
                    break;
                case "vfx_lode_spark": {
                    // A cross of thin bars that rotates through 90 degrees over the sheet, with a
                    // small round core.
                    float a = t * Mathf.PI * 0.5f;
                    float cs = Mathf.Cos(a), sn = Mathf.Sin(a);
                    float along = Mathf.Abs(u * cs - v * sn), across = Mathf.Abs(u * sn + v * cs);
                    g = Mathf.Max(Mathf.Clamp01(1f - along * 6f) * Mathf.Clamp01(1f - across),
                        Mathf.Clamp01(1f - across * 6f) * Mathf.Clamp01(1f - along));
                    g = Mathf.Max(g, Mathf.Clamp01(1f - r * 2.5f));
                    break; }
                case "vfx_lode_field": {
                    // A horizontal band following a sine wave that shifts one full period over the
                    // sheet.
                    float wave = Mathf.Sin(u * Mathf.PI * 2f + t * Mathf.PI * 2f) * 0.35f;
                    g = Mathf.Clamp01(1f - Mathf.Abs(v - wave) * 5f);
                    break; }
                case "vfx_lode_curtain": {
                    // A glow rising from the bottom edge, rippled across u and faded toward the
                    // sides.
                    float ripple = 0.6f + 0.4f * Mathf.Sin(u * 7f + t * Mathf.PI * 2f);
                    g = Mathf.Clamp01((v + 1f) * 0.5f) * ripple * Mathf.Clamp01(1.2f - Mathf.Abs(u));
                    break; }
                case "vfx_lode_filingburst": {
                    // Six-spoke rays on a ring that grows from 0.2 outward and fades by 60% by the
                    // last frame.
                    float spoke = Mathf.Abs(Mathf.Sin(Mathf.Atan2(v, u) * 6f + Art.Hash(frame, 1, seed) * 3f));
                    float ring = 0.2f + t * 0.75f;
                    g = (spoke > 0.85f ? 1f : 0f) * Mathf.Clamp01(1f - Mathf.Abs(r - ring) * 6f) * (1f - t * 0.6f);
                    break; }
                default:
                    g = Mathf.Clamp01(1f - r);
                    break;
                }
                // Shape is quantised to quarters; for example, 0.6 becomes 0.5.
                g = Mathf.Round(Mathf.Clamp01(g) * 4f) / 4f;
                // Grain noise is tiled per frame and seeded per frame.
                float grain = Art.Fbm(x % fw, y, seed + frame, Mathf.Max(8, fw), Mathf.Max(2, fw / 4), 2);
                // Shape goes into red, blue and alpha, grain into green.
                return new Color(g, grain, g, g);
            }, true);
        }

    }
}
