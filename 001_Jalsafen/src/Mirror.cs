/*
 * Holds projectile ricochet logic, a set of per-frame scene effects and two plain data holders.
 * Ricochet.Try reflects a projectile off the directions found blocked around it and plays impact
 * effects. The MonoBehaviours animate materials, lights and meshes from time, day-night darkness
 * and a world inversion flag. Two of them remember the last values written, so material colours
 * change only when those inputs move. Build on MirrorCathedralFx and HangingPrism creates the
 * child meshes that their Update animates, so nothing moves before Build runs.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Jalsafen
{
    public static class Ricochet
    {
        /// <summary>
        /// Returns false once the projectile has used its bounces, leaving the hit to the caller.
        /// Otherwise it reflects vel, counts the bounce and puts the projectile back at before, the
        /// position passed in, so flight resumes from that point.
        /// </summary>
        public static bool Try(Projectile p, Vector3 before)
        {
            // The mirror bonus covers only the first bounce of a player shot, so even a shot with
            // maxBounces 0 still bounces once near a mirror in Mirrormere.
            bool mirrorBonus = p.team == Team.Player && World.Map == MapId.Mirrormere
                && p.bounces < 1 && WorldGen.NearMirror(p.transform.position);
            if (p.bounces >= p.maxBounces && !mirrorBonus) return false;
            var n = Normal(before, p.vel);
            p.vel = Vector3.Reflect(p.vel, n);
            // Zeroing y keeps the reflected shot level.
            p.vel.y = 0f; p.bounces++;
            p.transform.position = before;
            // Effects are placed at the shot's flight height above the reset point.
            var at = before + Vector3.up * p.height;
            ImpactFlash.Spawn(at, Color.white, 0.6f, 0.06f, false);
            Fx.Glow(at, Art.Hex("e8f4ff"), 4, 0.15f, 0.3f, 0.08f, 0.35f);
            Sfx.PlayAt("ice", before, 0.3f, 0.08f);
            if (mirrorBonus) Hud.Tip("mirrorbounce", "Mirrors",
                "In Mirrormere your shots glance off mirrors and fly on. Bank them around the glass!",
                "9cc7e8");
            return true;
        }
        // Surface normal: which way is solid near the impact point, sampled
        // over a full circle.
        static Vector3 Normal(Vector3 at, Vector3 v)
        {
            // Sums the unit directions, 22.5 degrees apart, whose probe 0.45 units out is blocked;
            // the normal points away from that sum. For example, a wall due east blocks the
            // eastward probes, so the sum points east and the normal points west.
            var wall = Vector3.zero;
            for (int i = 0; i < 16; i++)
            {
                var d = Quaternion.Euler(0, i * 22.5f, 0) * Vector3.forward;
                if (World.Blocked(at + d * 0.45f, 0.08f)) wall += d;
            }
            // If no direction is blocked, or blocked directions cancel as with walls on opposite
            // sides, the sum's squared length is at most 0.01 and the reversed velocity is used
            // instead.
            var n = wall.sqrMagnitude > 0.01f ? -wall.normalized : -v.normalized;
            n.y = 0;
            if (Vector3.Dot(n, v) > 0f) n = -n;   // normal faces against the shot
            // Final fallback for a normal that became zero-length after its y was dropped.
            return n.sqrMagnitude > 0.001f ? n.normalized : -v.normalized;
        }
    }

    /// <summary>
    /// Scrolls the cloud texture and tints the deep, film and cloud materials by darkness and by an
    /// eased inversion amount.
    /// </summary>
    public class MirrorSeaFx : MonoBehaviour
    {
        public Material clouds;
        public Material deep;
        public Material film;
        Vector2 off;
        /// <summary>
        /// dark and invShown start at -1, so the first Update always writes colours. Later frames
        /// skip the writes until darkness or inv has moved by 0.01.
        /// </summary>
        float dark = -1f, inv, invShown = -1f;

        void Update()
        {
            if (clouds)
            {
                off += new Vector2(0.0016f, 0.0009f) * Time.deltaTime;
                clouds.mainTextureOffset = off;
                if (clouds.HasProperty("_BaseMap")) clouds.SetTextureOffset("_BaseMap", off);
            }
            // inv moves at 0.5 per second, so a full switch into or out of the inverted look takes
            // two seconds.
            inv = Mathf.MoveTowards(inv, WorldEvents.Inverted ? 1f : 0f, Time.deltaTime * 0.5f);
            float d = DayNight.I ? DayNight.I.Darkness : 0f;
            if (Mathf.Abs(d - dark) < 0.01f && Mathf.Abs(inv - invShown) < 0.01f) return;
            dark = d; invShown = inv;
            var cyano = new Color(0.3f, 0.32f, 0.55f);
            var violet = new Color(0.48f, 0.30f, 0.70f);
            // Deep water first darkens toward the night tint, then moves up to 80 percent of the
            // way to violet at full inversion.
            if (deep) deep.SetColor("_BaseColor", Color.Lerp(
                Color.Lerp(Color.white, cyano, d),
                violet, inv * 0.8f));
            if (film) film.SetColor("_BaseColor", Color.Lerp(Color.Lerp(
                new Color(0.92f, 0.95f, 1f, 0.16f), new Color(0.35f, 0.38f, 0.62f, 0.3f), d),
                new Color(0.6f, 0.5f, 0.9f, 0.24f), inv));
            if (clouds) clouds.SetColor("_BaseColor", Color.Lerp(Color.Lerp(
                Color.white, new Color(0.6f, 0.62f, 0.8f), d),
                new Color(0.85f, 0.7f, 1f), inv));
        }
    }

    /// <summary>
    /// kind selects the behaviour: 2 turns the layer, 3 pulses its brightness without scrolling, 0
    /// scrolls at full speed and darkens layer and veil at night, and any other value scrolls at
    /// half speed.
    /// </summary>
    public class PaintedDepthFx : MonoBehaviour
    {
        public Material deep;
        public Material layer;
        public Material veil;
        public MeshRenderer layerR;
        public int kind;
        public Color veilDay;
        Vector2 off;
        float turn, tierT;
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
        float dark = -1f, glowShown = -1f;

        void Update()
        {
            float dt = Time.deltaTime;
            if (layerR)
            {
                // The render tier is polled once a second, and the layer is hidden at tier 2 and
                // above.
                if ((tierT -= dt) <= 0f)
                {
                    tierT = 1f;
                    layerR.enabled = MobilePerf.RenderTier < 2;
                }
                if (kind == 2)
                {
                    // The angle grows by 0.5 degrees per second; for example, turn 1.3 is shown as
                    // Floor(2.6) / 2 = 1.0 degree.
                    turn += dt * 0.5f;
                    // Turns in half-degree steps.
                    layerR.transform.rotation = Quaternion.Euler(
                        0f, Mathf.Floor(turn * 2f) / 2f, 0f);
                }
                else if (kind != 3 && layer)
                {
                    off += new Vector2(0.0063f, 0.0035f) * dt * (kind == 0 ? 1f : 0.5f);
                    layer.mainTextureOffset = off;
                    layer.SetTextureOffset(BaseMapId, off);
                }
            }
            float d = DayNight.I ? DayNight.I.Darkness : 0f;
            // For kind 3 the sine is rounded to halves, so glow takes only the values 0.5, 0.625,
            // 0.75, 0.875 and 1, changing in steps.
            float glow = kind == 3
                ? 0.75f + 0.25f * Mathf.Round(
                    Mathf.Sin(Time.time * 0.7f) * 2f) / 2f
                : 1f;
            // Colours are written only when darkness or glow has moved by 0.01 since the last
            // write; both stored values start at -1 to force the first write.
            if (Mathf.Abs(d - dark) < 0.01f
                && Mathf.Abs(glow - glowShown) < 0.01f) return;
            dark = d; glowShown = glow;
            var cyano = kind == 0 ? new Color(0.32f, 0.36f, 0.62f)
                : kind == 3 ? Color.white : new Color(0.78f, 0.78f, 0.9f);
            if (deep) deep.SetColor(BaseColorId, Color.Lerp(Color.white, cyano, d));
            // Outside kind 0 the layer is a grey at glow brightness, which is plain white unless
            // kind is 3.
            if (layer) layer.SetColor(BaseColorId, kind == 0
                ? Color.Lerp(Color.white, new Color(0.55f, 0.58f, 0.8f), d)
                : new Color(glow, glow, glow, 1f));
            if (veil) veil.SetColor(BaseColorId, kind == 0
                ? Color.Lerp(veilDay, new Color(0.29f, 0.32f, 0.5f, 0.3f), d)
                : veilDay);
        }
    }

    // Glints off the water around the player.
    public class MirrorGlints : MonoBehaviour
    {
        /// <summary>
        /// Every 0.06 seconds, tries two random points offset -20 to 20 on x and -14 to 18 on z
        /// from the player, and skips walkable ones, for at most about 33 glints a second.
        /// </summary>
        float t;
        void Update()
        {
            var roomP = Player.I;
            if (!roomP) return;
            t -= Time.deltaTime;
            if (t > 0f) return;
            t = 0.06f;
            for (int i = 0; i < 2; i++)
            {
                var s = roomP.Pos + new Vector3(Random.Range(-20f, 20f), 0, Random.Range(-14f, 18f));
                if (World.Walkable(s)) continue;
                // Glints are placed at a fixed height of -0.29, whatever the player's height.
                s.y = -0.29f;
                Fx.Glow(s, Random.value < 0.75f ? Color.white : Art.Hex("f8d8e8"),
                    1, 0.02f, 0f, 0.07f, 0.6f);
            }
        }
    }
    /// <summary>
    /// Build adds eight prisms, four on each side. Each group orbits its own centre, 4.6 units to
    /// the left or right of c, at height towerH + 6.5 and z offset -6.4.
    /// </summary>
    public class MirrorCathedralFx : MonoBehaviour
    {
        public Light glow;
        readonly List<Transform> prisms = new List<Transform>();
        readonly List<Vector3> centres = new List<Vector3>();
        float t;
        public void Build(Vector3 c, float towerH, Material pink, Material teal, Material pale)
        {
            // Materials repeat by index on each side: pink, teal, pale, pink.
            var mats = new[] { pink, teal, pale, pink };
            for (int side = -1; side <= 1; side += 2)
                for (int i = 0; i < 4; i++)
                {
                    var mb = new MeshBuilder();
                    mb.Prism(new Vector3(0, -0.5f, 0), 0.32f, 0.32f, 1f, 3, 0, true);
                    var m = Art.MeshObject("spirePrism", mb.Build("spirePrism"), mats[i], transform, Vector3.zero, false);
                    prisms.Add(m.transform);
                    centres.Add(c + new Vector3(side * 4.6f, 1f + towerH + 5.5f, -6.4f));
                }
        }
        void Update()
        {
            t += Time.deltaTime;
            for (int i = 0; i < prisms.Count; i++)
            {
                // i % 4 spaces one side's four prisms a quarter turn apart on a 2.6 unit orbit,
                // and i / 4 shifts the second side's ring by 0.8 radians.
                float a = t * 0.6f + (i % 4) * Mathf.PI * 0.5f + (i / 4) * 0.8f;
                prisms[i].position = centres[i] + new Vector3(Mathf.Cos(a) * 2.6f,
                    Mathf.Sin(t * 1.3f + i) * 0.4f, Mathf.Sin(a) * 2.6f);
                prisms[i].rotation = Quaternion.Euler(Mathf.Sin(t + i) * 25f, t * 70f + i * 40f, 0f);
            }
            // Light intensity swings between 1.2 and 2.4.
            if (glow) glow.intensity = 1.8f + Mathf.Sin(t * 0.9f) * 0.6f;
        }
    }

    // A faceted crystal hanging in the sky that throws a rainbow across the land.
    public class HangingPrism : MonoBehaviour
    {
        /// <summary>
        /// Six band colours; Build makes one translucent band per colour.
        /// </summary>
        static readonly Color[] rainbow = { Art.Hex("ff8a9a"), Art.Hex("ffc87a"), Art.Hex("fff08a"),
            Art.Hex("9affb0"), Art.Hex("8ad0ff"), Art.Hex("b89aff") };
        Transform body; Transform[] bands; float h, t, seed;

        public void Build(Color tint, float height, float size)
        {
            // seed, random from 0 to 10, offsets bob, tilt and spin, so prisms built together move
            // out of step.
            h = height; seed = Random.value * 10f;
            var crystal = Art.Mat("ice", tint, new Color(tint.r * 0.5f, tint.g * 0.5f, tint.b * 0.55f), 0.9f);
            var mb = new MeshBuilder();
            mb.Prism(new Vector3(0, -0.8f * size, 0), 0.5f * size, 0.5f * size, 1.6f * size, 3, 0, true);
            body = Art.MeshObject("prism", mb.Build("hangingPrism"), crystal, transform, Vector3.up * h, true).transform;
            bands = new Transform[rainbow.Length];
            for (int i = 0; i < rainbow.Length; i++)
            {
                var mat = Art.GlowMat("white", new Color(rainbow[i].r, rainbow[i].g, rainbow[i].b, 0.16f));
                var mb2 = new MeshBuilder();
                mb2.Quad(new Vector3(-0.18f, 0, 0), new Vector3(-0.18f, 0, 2.6f),
                         new Vector3(0.18f, 0, 2.6f), new Vector3(0.18f, 0, 0));
                // Each band is 0.36 wide and 2.6 long, running from the object's origin along
                // local z, 0.04 above it.
                bands[i] = Art.MeshObject("rainbow", mb2.Build("rainbowBand"), mat, transform, Vector3.up * 0.04f, false).transform;
            }
        }
        void Update()
        {
            t += Time.deltaTime;
            // Nothing moves until Build has created the body and bands.
            if (!body) return;
            body.localPosition = Vector3.up * (h + Mathf.Sin(t * 0.9f + seed) * 0.25f);
            body.localRotation = Quaternion.Euler(Mathf.Sin(t * 0.5f + seed) * 12f, t * 22f + seed * 30f, 0f);
            // Bands share the body's spin a and fan out 7 degrees apart, so (i - 2.5) * 7 gives
            // angles from -17.5 to 17.5 degrees.
            float a = t * 22f + seed * 30f;
            for (int i = 0; i < bands.Length; i++)
                bands[i].localRotation = Quaternion.Euler(0f, a + (i - 2.5f) * 7f, 0f);
        }
    }
    /// <summary>
    /// Plain settings holder with no behaviour of its own.
    /// </summary>
    public class Biome
    {
        public Material[] ground;
        public string groundTex = "grass", darkTex = "grassdark";
        public float treeDensity = 0.12f, pineChance = 0.25f;
        public Material treeBark, treeLeaves, pineLeaves, deadBark, rock, cliff, tuft;
        public float deadChance;
        public bool flowers, crystals, embers;
        public Color crystalColor;
        public Color dust;

        // Minimap colours.
        public Color minimapBase, minimapDark, minimapPath, minimapPlaza, minimapShore, minimapIce,
            minimapLake, minimapBorder;
    }

    public class Lake
    {
        public Vector3 center;
        public float r;
        public int kind;
    }

    // Drifting motes inside a radius: fire, smoke
    public class AmbientEmitter : MonoBehaviour
    {
        /// <summary>
        /// Camera direction used for projecting motes when no pixel camera is available.
        /// </summary>
        static readonly Vector3 ViewDir = Quaternion.Euler(38f, 45f, 0f) * Vector3.forward;
        public float radius = 1;
        public float rate = 10;
        public int kind;              // 0 fire, 1 flame, 3 smoke, 4 crystal, else magic
        public Color color = Color.white;
        public bool holesOnly;        // Visual planes emit only where World is void
        float acc;

        void Update()
        {
            var p = Player.I;
            // Emitters wider than 30 units scatter motes around the player when motes are enabled,
            // and in that mode they ignore the distance cutoff.
            bool campOut = radius > 30f && p && EnvLook.On("motes");
            // Otherwise, an emitter more than 45 units from the player (2025 is 45 squared) stops
            // and does not bank spawns.
            if (!campOut && p && (p.Pos - transform.position).sqrMagnitude > 2025f) return;
            // acc carries fractional spawns between frames. For example, rate 10 at 60 frames per
            // second adds about 0.17 a frame, giving a mote about every sixth frame.
            acc += Time.deltaTime * rate;
            while (acc >= 1f)
            {
                acc -= 1f;
                Vector3 pos;
                if (campOut)
                {
                    var at = new Vector3(p.Pos.x + Random.Range(-15f, 15f), 0f,
                        p.Pos.z + Random.Range(-14f, 16f));
                    // A skipped point still uses up its spawn, because acc was already reduced.
                    // holesOnly only applies in this mode.
                    if (holesOnly && World.Walkable(at)) continue;
                    float g = transform.position.y + 0.1f;
                    var view = PixelCamera.I && PixelCamera.I.cam
                        ? PixelCamera.I.cam.transform.forward : ViewDir;
                    // Slides the ground point along the camera's forward direction to the plane at
                    // height g, so the mote appears where that ground point would under a parallel
                    // projection. When the view is near horizontal, the point is lifted straight
                    // up instead.
                    pos = view.y < -0.05f ? at + view * (g / view.y)
                        : new Vector3(at.x, g, at.z);
                }
                else
                {
                    var ci = Random.insideUnitCircle * radius;
                    pos = transform.position + new Vector3(ci.x, 0.1f, ci.y);
                }
                switch (kind)
                {
                    case 0:
                        if (Random.value < 0.5f) Fx.Fire(pos, 1, 0.1f, 2.2f, 0.12f);
                        else Fx.Glow(pos, Art.Hex("ffb04a"), 1, 0.1f, 2.5f, 0.08f, 1.6f);
                        break;
                    case 1: Fx.Fire(pos, 1, 0.1f, 1.8f, 0.2f); break;
                    case 3:
                        Fx.Smoke(pos + Vector3.up * 0.3f, 1, 0.3f, new Color(0.22f, 0.2f, 0.22f, 0.7f));
                        if (Random.value < 0.3f) Fx.Glow(pos, Art.Hex("ff8a3a"), 1, 0.2f, 1.5f, 0.07f, 1.5f);
                        break;
                    case 4: Fx.Glow(pos + Vector3.up * Random.Range(0f, 1.5f), color, 1, 0.3f, Random.Range(0.25f, 0.45f), 0.08f, Random.Range(3f, 4f)); break;
                    default: Fx.Magic(pos + Vector3.up * Random.Range(0.2f, 2f), color, 1, 0.1f, 0.5f, 0.09f); break;
                }
            }
        }
    }

    // Noisy light breathing for torches, braziers, campfires
    public class Flicker : MonoBehaviour
    {
        /// <summary>
        /// -1 marks the base as not yet read; the light's intensity at the first Update becomes the
        /// base.
        /// </summary>
        float baseI = -1;
        public Light l;

        void Update()
        {
            if (!l) return;
            if (baseI < 0) baseI = l.intensity;
            // Perlin noise is read from time and the light's x position, so lights at different x
            // flicker out of step. The factor runs from about 0.8 to 1.1 of the base.
            l.intensity = baseI * (0.8f + 0.3f * Mathf.PerlinNoise(Time.time * 7f, transform.position.x));
        }
    }
}
