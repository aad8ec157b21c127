/*
 * Drives Elysium's timed scenery from one clock value. Each registration method stores a renderer,
 * transform, mesh or material in fixed-size static arrays. Tick runs once per frame: it reads
 * ElyClock.T and the player's position (or the camera's), sets LocalNight01 first, and then
 * advances each group in turn, so the groups that read LocalNight01 see this frame's value.
 * BeginRegion drops every registration and must run before a region registers its pieces again.
 * Reset(Elysium) then brings faces, bones and rivers to the current time at once and makes the
 * below layers and statues resync on the next tick.
 */
using System.Globalization;
using UnityEngine;

namespace Jalsafen
{
    // Elysium's season and its organisms. The director decides; the organisms obey;
    // the stones and roofs agree with the sky because they are evaluated by the SAME
    // rule rather than switched by it. Every frame this takes the local clock and
    // publishes zoom and the local night amount; everything else reads those.
    public static class ElyWorld
    {
        /// <summary>
        /// Used while the view point is within 32 units of the arena on the ground plane (1024 is
        /// 32 squared).
        /// </summary>
        public const float PlazaZoom = 1.25f;

        /// <summary>
        /// Current eased zoom, which Tick moves toward a target. bossZoom holds -1 while no boss
        /// override is set.
        /// </summary>
        private static float zoom = 1f;
        private static float bossZoom = -1f;

        /// <summary>
        /// Outside Elysium this reads 1, whatever zoom still holds.
        /// </summary>
        public static float AreaZoom { get { return World.Map == MapId.Elysium ? zoom : 1f; } }

        // Boss fight zoom override; zero or less clears it.
        public static void SetBossZoom(float z)
        {
            // For example, 2 becomes 1.6, 0.5 becomes 1, and 0 or a negative value becomes -1,
            // which clears the override.
            bossZoom = z > 0f ? Mathf.Clamp(z, 1f, 1.6f) : -1f;
        }

        // 0 by day, 1 by night, at the player's position. Night runs from 1020 to 1680;
        // inside the sanctuary it fades in over 1035..1065 instead of following the front.
        public static float LocalNight01 { get; private set; }

        // ---------------- faces ----------------

        private static readonly Renderer[] fR = new Renderer[FaceCap];
        /// <summary>
        /// Parallel arrays indexed by registration order. fDay and fNight are read only for Swap
        /// entries.
        /// </summary>
        private static readonly Material[][] fDay = new Material[FaceCap][];
        private static readonly Material[][] fNight = new Material[FaceCap][];
        /// <summary>
        /// Clock seconds. A face counts as night while from &lt;= t &lt; until.
        /// </summary>
        private static readonly float[] fFrom = new float[FaceCap], fUntil = new float[FaceCap];
        private static readonly byte[] fMode = new byte[FaceCap];       // 0 swap, 1 day-only, 2 night-only
        private static readonly sbyte[] fFace = new sbyte[FaceCap];     // -1 unknown, 0 day, 1 night
        /// <summary>
        /// fCount is the number of registered faces. fCursor is the next index the current sweep
        /// will check.
        /// </summary>
        private static int fCount, fCursor;
        private static float fTick;
        /// <summary>
        /// fSweep is true while a sweep is in progress. fForce lifts the 60-change cap until a
        /// sweep reaches the end.
        /// </summary>
        private static bool fSweep, fForce;
        /// <summary>
        /// Registrations beyond this count are dropped.
        /// </summary>
        private const int FaceCap = 8192;
        private const byte Swap = 0, DayOnly = 1, NightOnly = 2;

        // One window per object is the rule: a light and its carrier read the same
        // from/until, so if one of them misses its add the other is still correct.
        private static void Window(Vector3 at, out float from, out float until)
        {
            // The sanctuary window is fixed. Elsewhere both edges shift by the position's front
            // and dawn offsets; for example, FrontSecs 4 gives from = 1024.
            if (ElyWorldState.Sanctuary(at)) { from = 1050f; until = 1680f; }
            else { from = 1020f + ElyClock.FrontSecs(at); until = 1680f + ElyClock.DawnSecs(at); }
        }

        private static int Add(Renderer r, byte mode, Material[] day, Material[] night,
                               float from, float until)
        {
            // Returns -1 when the renderer is null or the table is full. The callers shown ignore
            // the index.
            if (r == null || fCount >= FaceCap) return -1;
            int i = fCount++;
            fR[i] = r; fMode[i] = mode; fDay[i] = day; fNight[i] = night;
            // A face starts as -1, and want is always 0 or 1, so the first sweep always applies
            // it.
            fFrom[i] = from; fUntil[i] = until; fFace[i] = -1;
            return i;
        }

        // A renderer whose material swaps between these arrays at the boundary.
        internal static void Face(Renderer r, Material[] day, Material[] night, Vector3 at)
        {
            float a, b; Window(at, out a, out b);
            Add(r, Swap, day, night, a, b);
        }

        internal static void NightPart(Renderer r, Vector3 at)
        {
            float a, b; Window(at, out a, out b);
            Add(r, NightOnly, null, null, a, b);
        }

        internal static void DayPart(Renderer r, Vector3 at)
        {
            float a, b; Window(at, out a, out b);
            Add(r, DayOnly, null, null, a, b);
        }

        // An explicit window, for parts whose timing does not come from their position.
        internal static void ClockPart(Renderer r, float from, float until,
                                       bool shownInside)
        {
            // With shownInside true, the renderer is enabled inside [from, until). With false, it
            // is disabled inside that window.
            Add(r, shownInside ? NightOnly : DayOnly, null, null, from, until);
        }

        private static void Apply(int i, bool night)
        {
            // Renderers destroyed since registration compare equal to null in Unity and are
            // skipped.
            var r = fR[i]; if (r == null) return;
            switch (fMode[i])
            {
                case Swap:
                    var m = night ? fNight[i] : fDay[i];
                    if (m != null)
                    {
                        // A single-material array goes through sharedMaterial. A null array leaves
                        // the renderer unchanged.
                        if (m.Length == 1) r.sharedMaterial = m[0];
                        else r.sharedMaterials = m;
                    }
                    break;
                case DayOnly: r.enabled = !night; break;
                // The default case covers NightOnly.
                default: r.enabled = night; break;
            }
        }

        private static void TickFaces(float t, float dt)
        {
            // A sweep starts at 4 Hz and applies at most 60 changes a frame unless forced;
            // a face that is already right costs no renderer write.
            if ((fTick -= dt) <= 0f) { fTick = 0.25f; if (!fSweep) { fSweep = true; fCursor = 0; } }
            if (!fSweep) return;
            int n = 0;
            while (fCursor < fCount)
            {
                int i = fCursor++;
                // The window is half-open, so at t == until the face is already back to day.
                sbyte want = (t >= fFrom[i] && t < fUntil[i]) ? (sbyte)1 : (sbyte)0;
                if (want == fFace[i]) continue;
                fFace[i] = want; Apply(i, want == 1);
                // fCursor already points past this face, so the next frame resumes after it.
                if (++n >= 60 && !fForce) return;
            }
            // Reaching the end of the table is the only place a forced pass ends.
            fSweep = false; fForce = false;
        }

        // ---------------- the bones ----------------

        // Pieces that rise 0.6 m in world-up during their night window and sink again
        // at dawn, hidden while fully down.
        private static readonly Transform[] bone = new Transform[64];
        /// <summary>
        /// Resting position, captured at registration. The rise is added to it, not to the current
        /// position.
        /// </summary>
        private static readonly Vector3[] boneBase = new Vector3[64];
        private static readonly float[] boneFrom = new float[64], boneUntil = new float[64];
        /// <summary>
        /// -1 makes the first tick snap to the goal instead of animating.
        /// </summary>
        private static readonly float[] boneUp = new float[64];   // -1 unknown, 0 below, 1 surfaced
        private const int BoneCap = 64;
        private static int boneCount;

        internal static void Bone(Transform t)
        {
            if (t == null || boneCount >= BoneCap) return;
            int i = boneCount++;
            bone[i] = t; boneBase[i] = t.position; boneUp[i] = -1f;
            // The window is taken from the registration position, the same rule the faces use.
            Window(t.position, out boneFrom[i], out boneUntil[i]);
        }

        private static void TickBones(float t, float dt)
        {
            for (int i = 0; i < boneCount; i++)
            {
                var b = bone[i]; if (b == null) continue;
                float goal = (t >= boneFrom[i] && t < boneUntil[i]) ? 1f : 0f;
                float v = boneUp[i];
                // The first tick after a reset snaps. Otherwise v moves at 1 per second, so a full
                // rise or sink takes 1 s. A bone that has reached its goal costs nothing.
                if (v < 0f) v = goal;
                else if (v != goal) v = Mathf.MoveTowards(v, goal, dt);
                else continue;
                boneUp[i] = v;
                // Smoothstep easing. For example, v = 0.25 gives e = 0.15625, which is 0.094 m of
                // rise; v = 0.5 gives e = 0.5, which is 0.3 m.
                float e = v * v * (3f - 2f * v);
                b.position = boneBase[i] + Vector3.up * (0.6f * e);
                // The bone is hidden once v reaches 0.001 or below. SetActive is called only when
                // the state changes.
                if (b.gameObject.activeSelf != v > 0.001f) b.gameObject.SetActive(v > 0.001f);
            }
        }

        // ---------------- the rivers above ----------------

        private static readonly Mesh[] rMesh = new Mesh[RiverCap];
        /// <summary>
        /// Per-river arrays, each holding one entry per mesh vertex. rCol is the reused colour
        /// buffer.
        /// </summary>
        private static readonly Color32[][] rCol = new Color32[RiverCap][];
        private static readonly float[][] rAlong = new float[RiverCap][];
        private static readonly float[][] rDawn = new float[RiverCap][];
        private static readonly bool[][] rOuter = new bool[RiverCap][];
        /// <summary>
        /// Only four rivers can register.
        /// </summary>
        private const int RiverCap = 4;
        private static int riverCount;
        private static float riverTick, riverMaxAlong;
        private static Material riverMat;
        /// <summary>
        /// The -1 sentinels make the first scroll write and the first clock comparison always
        /// trigger.
        /// </summary>
        private static float riverScroll = -1f;
        private static float riverLastT = -1f;
        private static readonly int ScrollId = Shader.PropertyToID("_Scroll");

        // Vertex colours only, no geometry. Outer edge vertices fade to transparent
        // as they turn to lava.
        private static readonly Color32 Aqua = new Color32(154, 240, 232, 170);
        private static readonly Color32 WhiteGold = new Color32(255, 216, 138, 210);
        private static readonly Color32 Lava = new Color32(255, 154, 52, 235);

        internal static void River(Mesh mesh, Material mat, float[] along, float[] dawnSecs,
                                   bool[] outer = null)
        {
            // Invalid or excess rivers are ignored without notice.
            if (mesh == null || riverCount >= RiverCap || along == null || dawnSecs == null) return;
            int i = riverCount++;
            rMesh[i] = mesh; rAlong[i] = along; rDawn[i] = dawnSecs;
            rCol[i] = new Color32[along.Length];
            // optional: without a matching edge array no vertex fades.
            rOuter[i] = outer != null && outer.Length == along.Length ? outer : null;
            // The rivers share one material; the last one registered wins.
            riverMat = mat;
            // The largest along value across all rivers sets when the dusk colour window closes.
            for (int k = 0; k < along.Length; k++) riverMaxAlong = Mathf.Max(riverMaxAlong, along[k]);
        }

        private static Color32 RiverColour(float t, float along, float dawn, out float lava)
        {
            lava = 0f;
            // Timeline: aqua until 1005, then a blend to white-gold by 1012, which holds until
            // 1020. The lava output tells the caller how far a vertex has turned.
            if (t < 1005f) return Aqua;
            if (t < 1020f) return t < 1012f ? Color32.Lerp(Aqua, WhiteGold, (t - 1005f) / 7f) : WhiteGold;
            if (t < 1680f)
            {
                // Each vertex turns later in proportion to its along value. For example, along 100
                // starts at 1024 and is full lava at 1025.5.
                float start = 1020f + along / 25f;
                if (t < start) return WhiteGold;
                if (t < start + 1.5f) { lava = (t - start) / 1.5f; return Color32.Lerp(WhiteGold, Lava, lava); }
                lava = 1f; return Lava;
            }
            // For example, dawn 10 stays lava until 1690, reaches white-gold at 1691.5 and aqua at
            // 1693.
            float h = 1680f + dawn;
            if (t < h) { lava = 1f; return Lava; }
            if (t < h + 1.5f) { lava = 1f - (t - h) / 1.5f; return Color32.Lerp(Lava, WhiteGold, (t - h) / 1.5f); }
            if (t < h + 3f) return Color32.Lerp(WhiteGold, Aqua, (t - h - 1.5f) / 1.5f);
            return Aqua;
        }

        // Colours only move around the dusk front and the dawn, so the 4 Hz colour
        // write is gated on those windows.
        private static void TickRivers(float t, float dt, bool force)
        {
            if (riverCount == 0) return;
            // A clock jump of more than a second forces a full rewrite.
            if (riverLastT < 0f || Mathf.Abs(t - riverLastT) > 1f) { force = true; riverTick = 0f; }
            riverLastT = t;
            // The dusk window runs from 1004 until the last vertex finishes plus 2 s. The dawn
            // window lasts 46 s, so per-vertex dawn values up to 43 s finish their fade inside it.
            bool window = (t >= 1004f && t < 1020f + riverMaxAlong / 25f + 2f)
                          || (t >= 1680f && t < 1680f + 46f);
            // A forced call still waits for the countdown. This is why Reset zeroes riverTick
            // before forcing.
            if ((riverTick -= dt) <= 0f && (window || force))
            {
                riverTick = 0.25f;
                for (int r = 0; r < riverCount; r++)
                {
                    var mesh = rMesh[r]; if (mesh == null) continue;
                    var col = rCol[r]; var along = rAlong[r]; var dawn = rDawn[r]; var outer = rOuter[r];
                    for (int i = 0; i < col.Length; i++)
                    {
                        float lava;
                        var c = RiverColour(t, along[i], dawn[i], out lava);
                        if (outer != null && outer[i])
                            c.a = (byte)(c.a * (1f - lava) + 0.5f);
                        col[i] = c;
                    }
                    // The whole colour array is assigned once per river per write.
                    mesh.colors32 = col;
                }
            }
            if (riverMat != null)
            {
                // The scroll rate goes from 0.25 by day to 0.08 at full night. It is written only
                // when it moves by more than 0.01.
                float scroll = Mathf.Lerp(0.25f, 0.08f, LocalNight01);
                if (Mathf.Abs(scroll - riverScroll) > 0.01f)
                {
                    riverScroll = scroll;
                    riverMat.SetVector(ScrollId, new Vector4(0f, scroll, 0f, 0f));
                }
            }
        }

        // ---------------- the world below ----------------

        private static Material belowNight, layerDay, layerNight, veil;
        private static Renderer layerDayR, layerNightR;
        private static float belowShown = -1f, belowTierT;
        private static Vector2 layerOff;
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor"),
                                    BaseMapId = Shader.PropertyToID("_BaseMap");
        private static readonly Color VeilDay = new Color(1f, 0.965f, 0.91f, 0.22f);
        private static readonly Color VeilNight = new Color(0.24f, 0.08f, 0.16f, 0.26f);

        // Material crossfade is cheap -- one colour write, no geometry -- so it runs
        // every frame instead of being gated like the faces.
        internal static void Below(Material nightDeep, Material dayLayer, Material nightLayer,
                                   Renderer dayLayerR, Renderer nightLayerR, Material veilMat)
        {
            belowNight = nightDeep; layerDay = dayLayer; layerNight = nightLayer;
            // -1 makes the next TickBelow write the colours, whatever the night value.
            layerDayR = dayLayerR; layerNightR = nightLayerR; veil = veilMat; belowShown = -1f;
        }

        private static void TickBelow(float dt)
        {
            // The deep night material is required. The day and night layers and the veil are each
            // optional.
            if (belowNight == null) return;
            // Low render tiers skip the layers below; checked once a second.
            if ((belowTierT -= dt) <= 0f)
            {
                belowTierT = 1f;
                // Tiers 2 and above disable both layer renderers.
                bool wantBelow = MobilePerf.RenderTier < 2;
                if (layerDayR != null) layerDayR.enabled = wantBelow;
                if (layerNightR != null) layerNightR.enabled = wantBelow;
            }
            if (layerDay != null && layerDayR != null && layerDayR.enabled)
            {
                // The offset keeps accumulating while the day layer renders. The night layer
                // drifts at half that offset.
                layerOff += new Vector2(0.0063f, 0.0035f) * dt;
                layerDay.SetTextureOffset(BaseMapId, layerOff);
                if (layerNight != null) layerNight.SetTextureOffset(BaseMapId, layerOff * 0.5f);
            }
            // Quantised to 16 steps so small changes don't rewrite the materials.
            float shown = Mathf.Round(LocalNight01 * 16f) / 16f;
            if (Mathf.Abs(shown - belowShown) < 0.001f) return;
            belowShown = shown;
            // Only alpha changes, so the deep night and night layer fade in while the day layer
            // fades out by the same amount.
            belowNight.SetColor(BaseColorId, new Color(1f, 1f, 1f, shown));
            if (layerDay != null) layerDay.SetColor(BaseColorId, new Color(1f, 1f, 1f, 1f - shown));
            if (layerNight != null) layerNight.SetColor(BaseColorId, new Color(1f, 1f, 1f, shown));
            if (veil != null) veil.SetColor(BaseColorId, Color.Lerp(VeilDay, VeilNight, shown));
        }

        // ---------------- dock lanterns + clock ----------------

        // Statues turn to their gate yaw at their toll and back when the gate shuts;
        // the bell chimes once per toll.
        internal static void Statue(Transform head, float dayYaw, float gateYaw)
        {
            // There are five slots, one per toll. Extra statues are ignored.
            if (head == null || statueCount >= statueHead.Length) return;
            int i = statueCount++; statueHead[i] = head; statueDay[i] = dayYaw; statueGate[i] = gateYaw;
            // NaN marks the yaw as unknown, so the first tick snaps the head instead of turning
            // it.
            statueYaw[i] = float.NaN;
        }

        internal static void Bell(Vector3 at) { bellAt = at; }

        /// <summary>
        /// Statue i uses toll i, clamped to the last toll. For example, statue 2 turns at 982.5.
        /// </summary>
        public static readonly float[] Tolls = { 975f, 979f, 982.5f, 985f, 987f };
        private static readonly Transform[] statueHead = new Transform[5];
        private static readonly float[] statueDay = new float[5], statueGate = new float[5], statueYaw = new float[5];
        private static Vector3 bellAt;
        private static float lastT = -1f;
        private static int statueCount;

        private static void TickStatues(float t, float dt)
        {
            for (int i = 0; i < statueCount; i++)
            {
                var h = statueHead[i]; if (h == null) continue;
                // The head faces the gate from its toll until 1740 and faces its day yaw at all
                // other times.
                float goal = t >= Tolls[Mathf.Min(i, Tolls.Length - 1)] && t < 1740f
                             ? statueGate[i] : statueDay[i];
                float yaw = statueYaw[i];
                if (float.IsNaN(yaw)) yaw = goal;
                else if (Mathf.Abs(Mathf.DeltaAngle(yaw, goal)) < 0.05f) continue;
                else yaw = Mathf.MoveTowardsAngle(yaw, goal, dt * 60f);
                statueYaw[i] = yaw;
                // Only yaw is set, in local space.
                h.localRotation = Quaternion.Euler(0f, yaw, 0f);
            }
            // One chime per toll, only when the clock runs forward normally.
            if (lastT >= 0f && t > lastT && t - lastT < 2f)
                for (int i = 0; i < Tolls.Length; i++)
                    if (lastT < Tolls[i] && t >= Tolls[i])
                    {
                        // Volume scales with distance falloff from the bell; below 0.02 the chime
                        // is not played.
                        float f = Sfx.Falloff(bellAt);
                        if (f > 0.02f) Sfx.PlayPitch("chime", 0.35f * f, 0.55f);
                    }
            lastT = t;
        }

        // Computed once: lanterns light in order of distance from the camp, 0.6 s apart.
        private static float[] lanternAt;
        public static float LanternLightAt(int i)
        {
            var pts = MapLayout.ElyLanterns;
            // Returns -1 for an out-of-range index.
            if (i < 0 || i >= pts.Length) return -1f;
            // The table is built on first use and kept afterwards; BeginRegion does not clear it.
            if (lanternAt == null)
            {
                lanternAt = new float[pts.Length];
                for (int k = 0; k < pts.Length; k++)
                {
                    int rank = 0;
                    float d = (pts[k] - MapLayout.ElyCamp).sqrMagnitude;
                    for (int j = 0; j < pts.Length; j++)
                    {
                        float dj = (pts[j] - MapLayout.ElyCamp).sqrMagnitude;
                        // A rank counts the lanterns strictly closer to the camp, with ties broken
                        // by index, so ranks are distinct. For example, squared distances 9, 4, 9
                        // give ranks 1, 0, 2, which light at 1055.6, 1055 and 1056.2.
                        if (dj < d || (dj == d && j < k)) rank++;
                    }
                    lanternAt[k] = 1055f + rank * 0.6f;
                }
            }
            return lanternAt[i];
        }

        // ---------------- the shades ----------------

        private static readonly Transform[] shade = new Transform[12];
        private static readonly Vector3[] shadeFrom = new Vector3[12], shadeTo = new Vector3[12];
        private static int shadeCount;
        private static Material shadeMat;
        /// <summary>
        /// -1 forces the first colour write.
        /// </summary>
        private static float shadeShown = -1f;

        // Shades walk from their start to their end point at nightfall and back at dawn.
        internal static void Shade(Transform t, Vector3 from, Vector3 to, Material mat)
        {
            if (t == null || shadeCount >= shade.Length) return;
            // The shades share one material; the last one registered wins.
            int i = shadeCount++; shade[i] = t; shadeFrom[i] = from; shadeTo[i] = to; shadeMat = mat;
        }

        private static void TickShades(float t)
        {
            if (shadeCount == 0) return;
            // Marks the span in which some arrived shades remain on show.
            bool left = t >= 975f && t < 1720f;
            float alpha = 0f;
            for (int i = 0; i < shadeCount; i++)
            {
                var c = shade[i]; if (c == null) continue;
                float k;
                // k is walk progress. Each shade starts 2.5 s after the previous one and walks for
                // 8 s. For example, shade 2 leaves at 980, arrives at 988, and walks back from
                // 1685 to 1693.
                if (t < 975f) k = 0f;
                else if (t < 1680f) k = Mathf.Clamp01((t - 975f - i * 2.5f) / 8f);
                else if (t < 1720f) k = 1f - Mathf.Clamp01((t - 1680f - i * 2.5f) / 8f);
                else k = 0f;
                // A shade is visible while walking. Once it arrives, only every third shade
                // (indices 0, 3, 6, 9) stays visible, and only until 1720.
                bool on = (k > 0.001f && k < 0.999f) || (left && k >= 0.999f && (i % 3) == 0);
                if (c.gameObject.activeSelf != on) c.gameObject.SetActive(on);
                if (on) c.position = Vector3.Lerp(shadeFrom[i], shadeTo[i], k);
                // Material alpha is 0.35 while any shade shows and 0 otherwise.
                if (on) alpha = Mathf.Max(alpha, 0.35f);
            }
            if (shadeMat != null && Mathf.Abs(alpha - shadeShown) > 0.01f)
            {
                shadeShown = alpha;
                shadeMat.SetColor(BaseColorId, new Color(0.84f, 0.95f, 1f, alpha));
            }
        }

        // ---------------- the downstream dawn band ----------------

        private static Transform bandT;
        private static Mesh bandMesh;
        private static Vector3[] bandVerts;
        internal static void DawnBand(Transform t, Mesh mesh)
        {
            // The vertex array is copied once and rewritten in place. The band starts hidden.
            bandT = t; bandMesh = mesh; bandVerts = mesh != null ? mesh.vertices : null;
            if (bandT != null) bandT.gameObject.SetActive(false);
        }

        private const int BandSeg = 96;
        internal static int DawnBandSegments { get { return BandSeg; } }

        // For 40 s after dawn a ring 6 wide grows outward at 10 units a second.
        private static void TickDawnBand(float t)
        {
            if (bandT == null || bandVerts == null) return;
            // Seconds since dawn at 1680.
            float age = t - 1680f;
            bool on = age >= 0f && age < 40f;
            if (bandT.gameObject.activeSelf != on) bandT.gameObject.SetActive(on);
            if (!on) return;
            // For example, age 10 gives outer 122 and inner 116. At age 0 the ring spans 16 to 22.
            float outer = 22f + age * 10f, inner = Mathf.Max(0f, outer - 6f);
            // The loop writes 97 inner/outer pairs, and the last pair repeats the first angle to
            // close the ring. The mesh therefore needs at least 194 vertices in this order.
            for (int k = 0; k <= BandSeg; k++)
            {
                float a = k * Mathf.PI * 2f / BandSeg, c = Mathf.Cos(a), s = Mathf.Sin(a);
                bandVerts[k * 2] = new Vector3(c * inner, 0f, s * inner);
                bandVerts[k * 2 + 1] = new Vector3(c * outer, 0f, s * outer);
            }
            // Bounds are recalculated so culling follows the growing ring.
            bandMesh.vertices = bandVerts;
            bandMesh.RecalculateBounds();
        }

        public static void Tick(float dt)
        {
            if (World.Map != MapId.Elysium) return;
            float t = ElyClock.T;
            // Without a player, the camera position is used, and then the origin.
            var p = Player.I; Vector3 look = p != null ? p.Pos
                : (PixelCamera.I != null ? PixelCamera.I.transform.position : Vector3.zero);
            Vector3 d = look - MapLayout.ElyArena; d.y = 0f;
            // The boss override wins. With QaElyToy.On, the plaza zoom is not used.
            float want = bossZoom > 0f ? bossZoom : (!QaElyToy.On && d.sqrMagnitude < 1024f ? PlazaZoom : 1f);
            // The zoom moves about 0.21 per second, so going from 1 to 1.25 takes 1.2 s. A
            // negative dt is treated as zero.
            zoom = Mathf.MoveTowards(zoom, want, Mathf.Max(dt, 0f) * 0.25f / 1.2f);
            // This is set before the groups below that read LocalNight01.
            LocalNight01 = Night01At(look, t);
            TickFaces(t, dt);
            TickBones(t, dt);
            TickRivers(t, dt, false);
            TickBelow(dt);
            TickStatues(t, dt);
            TickShades(t);
            TickDawnBand(t);
            Spawner.ElyNightPacks(dt);
        }

        // Ashore the ramp is 3 s, starting at the local dusk front after 1020 and at
        // the local dawn after 1680. The sanctuary follows its own fixed ramps.
        public static float Night01At(Vector3 p, float t)
        {
            // The fade outside the sanctuary follows the position's own front. For example, with
            // FrontSecs 6, t = 1027.5 gives 0.5 after smoothstep.
            if (t < 1020f) return 0f;
            bool sanctuary = ElyWorldState.Sanctuary(p);
            if (t < 1680f)
            {
                if (!sanctuary) return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 1020f - ElyClock.FrontSecs(p)) / 3f));
                // Sanctuary: a 30 s settle wash.
                return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1035f, 1065f, t));
            }
            if (!sanctuary)
                return 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 1680f - ElyClock.DawnSecs(p)) / 3f));
            // The sanctuary goes back to day over 1680 to 1683, with no per-position offset.
            return 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1680f, 1683f, t));
        }


        internal static void BeginRegion()
        {
            // Only object references are cleared. Window and mode arrays are overwritten by the
            // next registrations.
            for (int i = 0; i < fCount; i++) { fR[i] = null; fDay[i] = null; fNight[i] = null; }
            fCount = 0; fCursor = 0; fSweep = false;
            for (int i = 0; i < boneCount; i++) bone[i] = null;
            boneCount = 0;
            for (int i = 0; i < riverCount; i++) { rMesh[i] = null; rCol[i] = null; rAlong[i] = null; rDawn[i] = null; rOuter[i] = null; }
            riverCount = 0; riverMaxAlong = 0f; riverMat = null; riverScroll = -1f; riverLastT = -1f;
            // With belowNight null, TickBelow returns early until Below is called again.
            veil = null; layerNight = null; layerDay = null; belowNight = null;
            layerNightR = null; layerDayR = null;
            for (int i = 0; i < statueCount; i++) statueHead[i] = null;
            statueCount = 0;
            for (int i = 0; i < shadeCount; i++) shade[i] = null;
            shadeCount = 0; shadeMat = null; shadeShown = -1f;
            bandT = null; bandMesh = null; bandVerts = null;
            // This prevents a chime on the first tick of the next region.
            lastT = -1f;
        }

        // On entering Elysium every organism applies its current state immediately
        // and at full speed.
        public static void Reset(MapId map)
        {
            // Zoom and night are reset on every map change, not only when entering Elysium.
            zoom = 1f; bossZoom = -1f; LocalNight01 = 0f;
            if (map != MapId.Elysium) { BeginRegion(); return; }
            float t = ElyClock.T;
            // A full pass with no change cap. Setting fTick to 0.25 keeps the countdown from
            // starting a second sweep in this zero-dt call.
            fForce = true; fSweep = true; fCursor = 0; fTick = 0.25f;
            TickFaces(t, 0f);
            // Marking bones unknown makes TickBones snap them to position and visibility.
            for (int i = 0; i < boneCount; i++) boneUp[i] = -1f;
            TickBones(t, 0f);
            // Zeroing riverTick lets the forced rewrite pass the countdown check.
            riverTick = 0f; TickRivers(t, 0f, true);
            // These make the next TickBelow rewrite the colours and recheck the render tier.
            belowShown = -1f; belowTierT = 0f;
            for (int i = 0; i < statueCount; i++) statueYaw[i] = float.NaN;
            lastT = -1f;
        }

        public static string QaReport()
        {
            // Counts faces currently in their night state and bones more than half risen.
            int night = 0;
            for (int i = 0; i < fCount; i++) if (fFace[i] == 1) night++;
            int up = 0;
            for (int i = 0; i < boneCount; i++) if (boneUp[i] > 0.5f) up++;
            // The invariant culture keeps a dot as the decimal separator in any locale.
            return "faces=" + fCount + " night=" + night + " bones=" + boneCount + " up=" + up +
                " rivers=" + riverCount + " statues=" + statueCount + " shades=" + shadeCount +
                " zoom=" + zoom.ToString("0.00", CultureInfo.InvariantCulture) +
                " night01=" + LocalNight01.ToString("0.00", CultureInfo.InvariantCulture);
        }
    }
}
