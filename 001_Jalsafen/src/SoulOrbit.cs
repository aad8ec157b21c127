/*
 * Draws the reaper's soul visuals: tier-colored wisps that orbit a kitted player, single wisps
 * that arc from a kill to the player, a sagging chain with a hook aimed at a target, and an
 * upright ring that turns in steps. Each effect is its own GameObject, made by a static factory
 * (Attach, Fly, Follow or Between, Build) and moved by its own Update or LateUpdate. The orbit,
 * wisp and chain destroy themselves once their owner or target is gone, and the wisp and chain
 * also do so when their timer runs out. Meshes and some materials are built on first use and kept
 * in static fields that every instance shares.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    // The captured souls, each given form: every soul orbits its owner as a bright wisp, its color
    // keyed to its tier.
    public class SoulOrbit : MonoBehaviour
    {
        private SoulreaperKit kit;
        /// <summary>
        /// Grows to the largest soul count seen and never shrinks; spare wisps are deactivated, not
        /// destroyed.
        /// </summary>
        private readonly List<Transform> wisps = new List<Transform>();
        private float spin;

        private static Mesh mesh;
        private static readonly Material[] wispMats = new Material[4];
        /// <summary>
        /// One cached material per slot, with tier clamped to 0..3, so tier 7 shares slot 3 and
        /// keeps the color cached there first; c matters only when the slot is still empty.
        /// </summary>
        private static Material WispMat(int tier, Color c)
        {
            int i = Mathf.Clamp(tier, 0, wispMats.Length - 1);
            if (!wispMats[i]) wispMats[i] = FxArt.Ready ? FxArt.Shell(c, 0.5f, 1.3f, 1.8f, 0.85f) : Art.Mat("white", c, new Color(c.r * 0.85f, c.g * 0.85f, c.b * 0.85f), 0.05f);
            return wispMats[i];
        }

        /// <summary>
        /// The orbit object is not parented to the player: it sits apart, and its child wisps are
        /// placed in world space from p.Pos each frame.
        /// </summary>
        public static SoulOrbit Attach(SoulreaperKit k)
        {
            GameObject go = new GameObject("SoulOrbit");
            SoulOrbit o = go.AddComponent<SoulOrbit>();
            o.kit = k;
            return o;
        }

        private void LateUpdate()
        {
            Player p = kit != null ? kit.p : null;
            // Comparing p.kit with this kit means a kit swap on the player tears this orbit down
            // too.
            if (p == null || p.kit != kit) { Destroy(gameObject); return; }   // lives exactly while kitted
            if (!mesh)
            {
                MeshBuilder mb = new MeshBuilder();
                mb.Prism(new Vector3(0, -0.10f, 0), 0f, 0.10f, 0.10f, 4);   // the soul's own diamond
                mb.Prism(Vector3.zero, 0.10f, 0f, 0.24f, 4);
                mesh = mb.Build("soulWisp");
            }
            // New wisps start with a plain white material, which WispMat replaces on their first
            // active frame.
            while (wisps.Count < kit.souls.Count)
            {
                GameObject w = Art.MeshObject("wisp", mesh, Art.Mat("white", Color.white, Color.white, 0.05f), transform, Vector3.zero, false);
                wisps.Add(w.transform);
            }
            // At 1.6 rad/s one revolution takes about 3.9 s.
            spin += Time.deltaTime * 1.6f;
            int n = kit.souls.Count;
            for (int i = 0; i < wisps.Count; i++)
            {
                // While kit.Shifted is set, every wisp is hidden but kept for reuse.
                bool active = i < n && !kit.Shifted;
                if (wisps[i].gameObject.activeSelf != active) wisps[i].gameObject.SetActive(active);
                if (!active) continue;
                int tier = kit.souls[i].tier;
                Color c = Enemy.SoulColor(tier);
                wisps[i].GetComponent<MeshRenderer>().sharedMaterial = WispMat(tier, c);
                // Spreads wisps evenly, e.g. n=3 gives offsets of 0, 2.09 and 4.19 rad on a 0.9
                // radius; Max(1,n) keeps the divisor above zero.
                float a = spin + i * Mathf.PI * 2f / Mathf.Max(1, n);
                Vector3 off = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 0.9f;
                // Height bobs between 1.11 and 1.39 above p.Pos; adding i puts neighbouring wisps
                // out of phase.
                wisps[i].position = p.Pos + off + Vector3.up * (1.25f + Mathf.Sin(a * 2f + i) * 0.14f);
                wisps[i].rotation = Quaternion.Euler(0f, a * Mathf.Rad2Deg, 0f);
                // About an 8% chance per wisp per frame, so the spark rate rises with frame rate.
                if (Random.value < 0.08f) Fx.Glow(wisps[i].position, c, 1, 0.05f, 0.4f, 0.06f, 0.35f);
            }
        }
    }

    // One soul flies from a slain enemy to the reaper as an arcing wisp. Visual only: nothing here
    // changes the game's soul state.
    public class SoulWisp : MonoBehaviour
    {
        private Vector3 from;
        private Player to;
        private Color c;
        /// <summary>
        /// Flight progress, from 0 at launch to 1 on arrival.
        /// </summary>
        private float t;

        public static void Fly(Vector3 from, Player to, Color c)
        {
            GameObject go = new GameObject("SoulWisp");
            SoulWisp w = go.AddComponent<SoulWisp>();
            w.from = from; w.to = to; w.c = c;
            go.transform.position = from;
        }

        private void Update()
        {
            // A flight takes 0.45 s.
            t += Time.deltaTime / 0.45f;
            // If the player is destroyed mid-flight the wisp just vanishes, with no burst or
            // sound.
            if (!to || t >= 1f)
            {
                if (to)
                {
                    Fx.Glow(to.Pos + Vector3.up * 1.1f, c, 8, 0.35f, 0.9f, 0.09f, 0.45f);
                    ImpactFlash.Spawn(to.Pos + Vector3.up * 1.2f, c, 0.55f, 0.09f);
                    Sfx.Play("pickup", 0.25f, 0.2f);
                }
                Destroy(gameObject);
                return;
            }
            // Recomputed each frame, so the arc bends to follow a moving player.
            Vector3 target = to.Pos + Vector3.up * 1.1f;
            Vector3 mid = Vector3.Lerp(from, target, 0.5f) + Vector3.up * 2.2f;   // an arc upward, then in
            // Smoothstep eases both ends; at t=0.5, s is also 0.5.
            float s = t * t * (3f - 2f * t);
            // Quadratic Bezier through mid: at s=0.5 the point is 0.25·from + 0.5·mid +
            // 0.25·target, which lies 1.1 above the straight midpoint, half of the 2.2 lift.
            Vector3 np = Vector3.Lerp(Vector3.Lerp(from, mid, s), Vector3.Lerp(mid, target, s), s);
            Vector3 prev = transform.position;
            transform.position = np;
            Fx.Glow(np, Color.Lerp(c, Color.white, 0.35f), 1, 0.02f, 0.05f, 0.16f, 0.22f);
            // The trail fills the gap back to last frame's position with three glows whose size
            // shrinks 0.10, 0.08, 0.06.
            for (int i = 1; i <= 3; i++)
                Fx.Glow(Vector3.Lerp(np, prev, i / 3f), c, 1, 0.03f, 0.10f, 0.12f - i * 0.02f, 0.35f);
        }
    }

    // A sagging chain of links from the reaper's offhand to a target, with a hook at the target end.
    // Visual only: nothing here ever decides damage or loot.
    public class ChainFx : MonoBehaviour
    {
        private Player p;
        private Transform target;
        private Color c;
        /// <summary>
        /// life is the total duration in seconds; t counts the time elapsed.
        /// </summary>
        private float life, t;
        private readonly List<Transform> links = new List<Transform>();
        private Transform hook;

        private static Mesh linkMesh;
        private static Mesh hookMesh;

        /// <summary>
        /// Follow and Between both pass straight to Make and build the same chain.
        /// </summary>
        public static void Follow(Player p, Transform target, Color c, float life)
        {
            Make(p, target, c, life);
        }
        public static void Between(Player p, Transform target, Color c, float life)
        {
            Make(p, target, c, life);
        }

        private static void Make(Player p, Transform target, Color c, float life)
        {
            GameObject go = new GameObject("SoulChain");
            ChainFx ch = go.AddComponent<ChainFx>();
            ch.p = p; ch.target = target; ch.c = c; ch.life = life;
            if (!linkMesh)
            {
                MeshBuilder m = new MeshBuilder();
                // Two side rails at x=±0.06 and two end bars at z=±0.13 form one open link lying
                // along z.
                m.Box(new Vector3(0.06f, 0, 0), new Vector3(0.05f, 0.16f, 0.30f));
                m.Box(new Vector3(-0.06f, 0, 0), new Vector3(0.05f, 0.16f, 0.30f));
                m.Box(new Vector3(0, 0, 0.13f), new Vector3(0.17f, 0.16f, 0.05f));
                m.Box(new Vector3(0, 0, -0.13f), new Vector3(0.17f, 0.16f, 0.05f));
                linkMesh = m.Build("soulLink");
            }
            if (!hookMesh)
            {
                MeshBuilder m = new MeshBuilder();
                m.Prism(Vector3.zero, 0.2f, 0f, 0.42f, 4);
                hookMesh = m.Build("soulHook");
            }
            // Fourteen links, each with its own material; emission alternates between 0.9 and 0.35
            // of c.
            for (int i = 0; i < 14; i++)
                ch.links.Add(Art.MeshObject("link", linkMesh, Art.Mat("white", Color.Lerp(Art.Hex("1d3a3a"), c, 0.45f), c * (i % 2 == 0 ? 0.9f : 0.35f), 0.05f), go.transform, Vector3.zero, false).transform);
            ch.hook = Art.MeshObject("hook", hookMesh, Art.Mat("white", Color.Lerp(Color.white, c, 0.5f), c * 1.1f, 0.05f), go.transform, Vector3.zero, false).transform;
        }

        private void LateUpdate()
        {
            t += Time.deltaTime;
            // Ends when the player or target is destroyed, or when life has run out.
            if (!p || !target || t >= life) { Destroy(gameObject); return; }
            // Without a rig or offTip, the chain starts at chest height above p.Pos.
            Vector3 from = p.rig && p.rig.offTip ? p.rig.offTip.position : p.Pos + Vector3.up * 1.1f;   // tip of the offhand
            Vector3 to = target.position + Vector3.up * 0.9f;
            // Sag is 6% of the span, capped at 0.8, and shrinks linearly to zero over life: a 10
            // unit span starts at 0.6 and is 0.3 halfway through.
            float sag = Mathf.Min(0.8f, (to - from).magnitude * 0.06f) * (1f - t / life);
            for (int i = 0; i < links.Count; i++)
            {
                // Samples link centers, 0.036 to 0.964 for 14 links; the sine peaks at the middle,
                // so the sag is deepest there.
                float s = (i + 0.5f) / links.Count;
                Vector3 pos = Vector3.Lerp(from, to, s) + Vector3.down * Mathf.Sin(s * Mathf.PI) * sag;
                links[i].position = pos;
                Vector3 d = to - from;
                // Every other link is rolled 90° about the chain axis; the length guard skips
                // LookRotation when the two ends nearly meet, so links keep their last rotation.
                if (d.sqrMagnitude > 1e-3f) links[i].rotation = Quaternion.LookRotation(d) * Quaternion.Euler(0, 0, i % 2 == 0 ? 0 : 90);
            }
            if (hook)
            {
                hook.position = to;
                Vector3 d = to - from;
                // A 90° pitch lays the prism's axis along the chain.
                if (d.sqrMagnitude > 1e-3f) hook.rotation = Quaternion.LookRotation(d) * Quaternion.Euler(90, 0, 0);
            }
            // One spark every second frame, at a random point along the straight line.
            if (Time.frameCount % 2 == 0) Fx.Glow(Vector3.Lerp(from, to, Random.value), c, 1, 0.05f, 0.2f, 0.07f, 0.3f);   // bolts crawl the chain
        }
    }

    // A standing ring of teal blocks at a point, turning in 15-degree steps. No gameplay of its own.
    public static class SoulGateFx
    {
        /// <summary>
        /// Cached only once FxArt is ready; before that, each Build makes a fresh fallback
        /// material.
        /// </summary>
        private static Material gateMat;

        public static GameObject Build(Vector3 at)
        {
            GameObject go = new GameObject("SoulGate"); go.transform.position = at;
            MeshBuilder m = new MeshBuilder();
            // Sixteen blocks on an upright ellipse in the XY plane, 0.9 wide and 1.05 tall,
            // centered 1.15 up.
            for (int i = 0; i < 16; i++)
            {
                float a = i * Mathf.PI * 2f / 16f;
                Vector3 p = new Vector3(Mathf.Cos(a) * 0.9f, 1.15f + Mathf.Sin(a) * 1.05f, 0f);
                m.Box(p, new Vector3(0.14f, 0.14f, 0.10f));
            }
            if (FxArt.Ready && !gateMat) gateMat = FxArt.Shell(SoulreaperKit.Teal, 0.45f, 1.4f, 1.8f, 0.80f);
            Art.MeshObject("gate", m.Build("soulGate"), gateMat ? gateMat : Art.Mat("white", SoulreaperKit.Teal, SoulreaperKit.Teal * 2f, 0.05f), go.transform, Vector3.zero, false);
            go.AddComponent<SoulGateSpin>();
            return go;
        }
    }
    public class SoulGateSpin : MonoBehaviour
    {
        /// <summary>
        /// The angle snaps to 15° steps, one every 1/6 s, so it averages 90° per second.
        /// </summary>
        private void Update() { transform.rotation = Quaternion.Euler(0, Mathf.Round(Time.time * 90f / 15f) * 15f, 0); }
    }
}
