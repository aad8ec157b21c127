using UnityEngine;

namespace Jalsafen
{
    // Lightning bolt: a 17-point fractal main channel drawn as a white core
    // over a colored glow, optional forks off the main channel, a flash light
    // and a ground impact when it strikes. Sky strikes get a short lead-in
    // before they land.
    public class Bolt : MonoBehaviour
    {
        /// <summary>
        /// Sub needs an odd point count with a power-of-two span, so that midpoint recursion
        /// reaches every index. 17 gives a span of 16.
        /// </summary>
        const int MainPts = 17;       // 2^n + 1 points for Sub
        const int ForkPts = 7;
        static Material coreMat;      // core line
        static Material glowMat;      // glow line
        static Material plainMat;     // fallback Art.UnlitMat line

        public static Material CoreMat
        {
            get
            {
                // glowMat and plainMat are only filled in here, so GlowMat and Make read CoreMat
                // first.
                if (coreMat) return coreMat;
                if (FxArt.Ready)
                {
                    coreMat = FxArt.Mat(FxArt.Line, true, 3f, 1f, 2.4f, 1.2f);
                    coreMat.SetColor("_BaseColor", new Color(0.86f, 0.95f, 1f, 1f));

                    var ps = ElementalWeapons.Storm;
                    glowMat = FxArt.Mat(FxArt.Line, true, 3f, 0.35f, 1.35f, 1f);
                    // Tinted from Storm, with red and green reduced slightly toward blue.
                    glowMat.SetColor("_BaseColor", new Color(ps.r * 0.8f, ps.g * 0.85f, ps.b, 1f));
                }
                else
                {
                    var m = Art.UnlitMat("white", ElementalWeapons.StormHot, true, true);
                    plainMat = m;
                    glowMat = m;
                    coreMat = m;
                }
                return coreMat;
            }
        }

        public static Material GlowMat
        {
            // Calling CoreMat first makes sure glowMat has been initialised.
            get { var c = CoreMat; return glowMat ? glowMat : c; }
        }

        // The two-line arc primitive — white core over colored glow. Lines are
        // parented to `parent` as "arcGlow" (behind) / "arcCore" (front):
        // disabled, shadow-off, in local space so moving the parent drags the
        // whole arc.
        public static LineRenderer[] ArcPair(Transform parent, int points)
        {
            var pair = new LineRenderer[2];
            for (int i = 0; i < 2; i++)
            {
                var go = new GameObject(i == 0 ? "arcGlow" : "arcCore");
                go.transform.SetParent(parent, false);
                var lr = go.AddComponent<LineRenderer>();
                lr.sharedMaterial = i == 0 ? GlowMat : CoreMat;
                lr.positionCount = points;
                lr.numCapVertices = 0;
                lr.useWorldSpace = false;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lr.enabled = false;
                pair[i] = lr;
            }
            return pair;
        }

        Vector3[] pts = new Vector3[MainPts];
        int step = -1;
        LineRenderer core;
        LineRenderer glow;                // null when FxArt.Ready is false
        LineRenderer[] forks;             // null = no forks
        Vector3[] forkPts;                // persistent buffer — jitter allocates nothing
        int[] forkAt;
        Vector3[] forkDir;
        float[] forkLen;
        Vector3 a, b;
        float life, t, width, lead;
        Light flash;
        bool sky, mini, struck;

        public static void Spawn(Vector3 from, Vector3 to, float width = 0.14f, float life = 0.2f)
        {
            Make(from, to, width, life, false);
        }

        static Bolt Make(Vector3 from, Vector3 to, float width, float life, bool mini)
        {
            // Resolved before the GameObject exists; Make reads glowMat directly, and that field
            // is only set by this getter.
            var coreM = CoreMat;    // resolve before creating the GO
            var go = new GameObject(mini ? "Arc" : "Bolt");
            var bolt = go.AddComponent<Bolt>();
            bolt.a = from; bolt.b = to; bolt.life = life; bolt.mini = mini;
            // Counted before the fork decision, so this bolt is already included against CapLive.
            live++;

            float dist = (to - from).magnitude;
            bool withForks = FxArt.Ready && !mini && live < CapLive;
            // A sky strike needs forks enabled, a length over 6 and a drop of more than 5 units.
            // Only sky strikes get the lead-in.
            bolt.sky = withForks && dist > SkyDistMin && from.y - to.y > SkyDropMin;
            bolt.lead = bolt.sky ? SkyLead : 0f;
            bolt.width = FxArt.Ready ? width * 1.6f : width;

            bolt.core = Line(go, "core", coreM, MainPts);
            if (FxArt.Ready && !mini)
                bolt.glow = Line(go, "glow", glowMat, MainPts);

            // Fork count: sky strikes get 3 (1 on touch), long strikes 1
            // (none on touch), everything else none; low FX scale caps at 1.
            int nf;
            if (!withForks) nf = 0;
            else if (bolt.sky) nf = TouchControls.Active ? 1 : 3;
            else nf = (dist > LongDist && !TouchControls.Active) ? 1 : 0;
            if (MobilePerf.FxScale < 0.75f) nf = Mathf.Min(nf, 1);

            if (nf > 0)
            {
                bolt.forks = new LineRenderer[nf];
                bolt.forkPts = new Vector3[nf * ForkPts];
                bolt.forkAt = new int[nf];
                bolt.forkDir = new Vector3[nf];
                bolt.forkLen = new float[nf];
                Vector3 dir = (to - from).normalized;
                for (int f = 0; f < nf; f++)
                {
                    bolt.forks[f] = Line(go, "fork", glowMat, ForkPts);
                    // Forks branch from main-channel points 3 to 10 of 0 to 16, keeping them away
                    // from both ends.
                    bolt.forkAt[f] = Random.Range(3, 11);
                    // Mostly forward, bent off to the side.
                    Vector3 lat = Vector3.Cross(dir, Random.onUnitSphere).normalized;
                    bolt.forkDir[f] = (dir * 0.8f + lat * Random.Range(0.6f, 1.1f)).normalized;
                    bolt.forkLen[f] = dist * Random.Range(0.14f, 0.3f);
                }
            }

            if (!mini)
            {
                // At most 2 (touch) or 4 flash lights alive at once.
                int lightCap = TouchControls.Active ? 2 : 4;
                // Bolts beyond the cap are created with no light, and flash stays null.
                if (liveLights < lightCap)
                {
                    liveLights++;
                    var lgo = new GameObject("boltLight");
                    lgo.transform.SetParent(go.transform, false);
                    lgo.transform.position = to + Vector3.up * 0.5f;
                    bolt.flash = lgo.AddComponent<Light>();
                    bolt.flash.type = LightType.Point;
                    bolt.flash.color = ElementalWeapons.Storm;
                    bolt.flash.range = bolt.sky ? 12f : 9f;
                    // Starts dark; Draw sets the brightness from the envelope every frame.
                    bolt.flash.intensity = 0f;
                    bolt.flash.shadows = LightShadows.None;
                }
            }

            bolt.Jitter();
            bolt.Draw();
            return bolt;
        }

        static LineRenderer Line(GameObject go, string name, Material m, int n)
        {
            var child = new GameObject(name);
            child.transform.SetParent(go.transform, false);
            var lr = child.AddComponent<LineRenderer>();
            lr.sharedMaterial = m;
            lr.positionCount = n;
            lr.numCapVertices = 0;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.textureMode = LineTextureMode.Stretch;
            return lr;
        }

        void OnDestroy()
        {
            live--;
            // Decremented only for bolts that took a light slot, which keeps liveLights matched to
            // the cap check.
            if (flash) liveLights--;
        }

        // Recursive midpoint displacement: each midpoint is offset
        // perpendicular to the axis, amplitude × .55 per level.
        void Sub(Vector3[] p, int o, int i0, int i1, Vector3 axis, float amp)
        {
            // Stops once no index lies between i0 and i1.
            if (i1 - i0 < 2) return;
            int mid = (i0 + i1) / 2;
            // Crossing with a random direction keeps the offset perpendicular to the axis. Its
            // length varies, and it is zero if the random vector happens to be parallel.
            Vector3 off = Vector3.Cross(axis, Random.onUnitSphere);
            p[o + mid] = (p[o + i0] + p[o + i1]) * 0.5f + off * amp;
            Sub(p, o, i0, mid, axis, amp * 0.55f);
            Sub(p, o, mid, i1, axis, amp * 0.55f);
        }

        void Jitter()
        {
            Vector3 d = b - a;
            float dist = d.magnitude;
            // A zero-length bolt falls back to a downward axis to avoid dividing by zero.
            Vector3 axis = dist > 1e-3f ? d / dist : Vector3.down;
            pts[0] = a;
            pts[MainPts - 1] = b;
            // Amplitude scales with length, capped at 1.6u (0.25u for mini arcs).
            Sub(pts, 0, 0, MainPts - 1, axis,
                Mathf.Min(mini ? 0.25f : 1.6f, dist * (mini ? 0.18f : 0.12f)));

            if (forks == null) return;
            for (int f = 0; f < forks.Length; f++)
            {
                int o = f * ForkPts;
                // Forks are rebuilt from the current jittered trunk so they stay attached to it.
                Vector3 split = pts[forkAt[f]];
                forkPts[o] = split;
                forkPts[o + ForkPts - 1] = split + forkDir[f] * forkLen[f];
                // Straight fork with a small random jog at each inner point.
                Vector3 e = forkPts[o + ForkPts - 1];
                Vector3 axis2 = (e - split).normalized;
                for (int i = 1; i < ForkPts - 1; i++)
                    forkPts[o + i] = Vector3.Lerp(split, e, i / (float)(ForkPts - 1))
                        + Vector3.Cross(axis2, Random.onUnitSphere) * forkLen[f] * 0.12f;
            }
        }

        float Envelope()
        {
            if (t < lead) return 0.35f;   // dim telegraph before the strike
            // Fades linearly from 1 to 0 over life; the 0.05 floor keeps a very short life from
            // dividing near zero.
            float env = 1f - (t - lead) / Mathf.Max(0.05f, life);
            if (sky)
            {
                // Sky strikes flare at first, then blink off briefly.
                float u = t - lead;
                // A 35ms dip to 30%, 80ms after impact, gives the blink-off.
                if (u > 0.08f && u < 0.08f + 0.035f) env *= 0.3f;
                else if (u < 0.05f) env = Mathf.Min(1.4f, env * 1.4f);
            }
            return Mathf.Max(0f, env);
        }

        void Draw()
        {
            float env = Envelope();
            // During the lead-in the channel grows point by point.
            int n = t < lead ? Mathf.Clamp(Mathf.RoundToInt((t / lead) * (MainPts - 1)) + 1, 2, MainPts)
                             : MainPts;

            core.positionCount = n;
            for (int i = 0; i < n; i++) core.SetPosition(i, pts[i]);
            // About 30% of frames are drawn 1.35x wider, which produces the flicker.
            float w = width * env * (Random.value < 0.3f ? 1.35f : 1f);  // flicker
            core.startWidth = w * (t < lead ? 0.35f : 0.55f);
            core.endWidth = core.startWidth * 0.7f;

            if (glow)
            {
                glow.positionCount = n;
                for (int i = 0; i < n; i++) glow.SetPosition(i, pts[i]);
                glow.startWidth = w * 1.9f;
                glow.endWidth = w * 1.3f;
            }

            if (forks != null)
            {
                for (int f = 0; f < forks.Length; f++)
                {
                    bool vis = t >= lead;
                    forks[f].enabled = vis;
                    if (!vis) continue;
                    int o = f * ForkPts;
                    for (int i = 0; i < ForkPts; i++)
                        forks[f].SetPosition(i, forkPts[o + i]);
                    // Narrower than the trunk, hard tip at the end.
                    forks[f].startWidth = w * 0.8f;
                    forks[f].endWidth = 0f;
                }
            }

            // Squaring the envelope makes the light fade faster than the lines.
            if (flash) flash.intensity = (sky ? 9f : 6f) * env * env;
        }

        void Update()
        {
            t += Time.deltaTime;
            // Total lifetime is the lead plus life; the fade counts only after the lead.
            if (t >= lead + life) { Destroy(gameObject); return; }

            // Strike runs once, on the first frame at or after the lead.
            if (!struck && t >= lead) { struck = true; Strike(); }

            // Re-jitter at a fixed rate.
            int s = Mathf.FloorToInt(t * JitterHz);
            if (s != step)
            {
                step = s;
                Jitter();
            }
            Draw();
        }

        // Arrival: electrifies the nearest unit at the end point, then (within
        // the cosmetic budget) a spark burst, and for sky strikes a scorch
        // mark, ring wave and small ground arcs.
        void Strike()
        {
            if (mini) return;

            Unit hit = null;
            float best = sky ? SkyProcR : EarthProcR;
            var all = Combat.Snapshot();
            try
            {
                for (int k = 0; k < all.Count; k++)
                {
                    var u = all[k];
                    if (!u || u.dead) continue;
                    Vector3 d = u.Pos - b;
                    d.y = 0;
                    // Half the unit's radius counts toward closeness. The height check skips units
                    // whose top plus 0.6 lies below the end point.
                    float dist = d.magnitude - u.radius * 0.5f;
                    if (dist < best && b.y < u.Pos.y + u.height + 0.6f) { best = dist; hit = u; }
                }
            }
            finally
            {
                Combat.Release(all);
            }
            // Only one unit is electrified: the nearest within 1.6 for sky strikes or 1.1
            // otherwise.
            if (hit) Electrified.Apply(hit, sky ? 1.3f : 0.8f);

            if (!FxArt.Ready || !CosmeticFxBudget.TrySpend(b, 2)) return;

            var bc = Color.Lerp(ElementalWeapons.Storm, Color.white, 0.4f);
            Fx.Burst(b, bc, sky ? 10 : 5, sky ? 7f : 5f, 0.07f, 0.3f, 0.6f);
            if (!sky) return;

            Vector3 gp = new Vector3(b.x, 0f, b.z);
            GroundMark.Scorch(gp, 0.95f, new Color(0.35f, 0.5f, 0.85f), 2.6f);
            RingWave.Spawn(gp, ElementalWeapons.Storm, 2.2f, 0.32f, 0.18f, 0.2f);

            // Small arcs skittering out along the ground: 2 on touch, 4 otherwise.
            int hops = TouchControls.Active ? 2 : 4;
            for (int k = 0; k < hops; k++)
            {
                float ang = Random.value * Mathf.PI * 2f;
                Vector3 d = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                // These ground arcs are mini bolts, which return from Strike at once, so they
                // never cascade.
                Make(gp + Vector3.up * 0.08f,
                    gp + d * Random.Range(0.8f, 1.7f) + Vector3.up * 0.05f,
                    0.05f, Random.Range(0.12f, 0.2f), true);
            }
        }

        static int liveLights, live;    // active flash lights / active bolts

        const int JitterHz = 15, CapLive = 40;
        const float SkyDistMin = 6f, SkyDropMin = 5f, LongDist = 3.5f;
        const float SkyLead = 0.06f, SkyProcR = 1.6f, EarthProcR = 1.1f;
    }
}
