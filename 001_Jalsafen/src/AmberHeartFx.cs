using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    // The amber heart breathing: a slow pulse in its core, eye and lights, a ring
    // on each beat when the player is near, shards circling it, and sparks drifting up.
    public class AmberHeartFx : MonoBehaviour
    {
        public Light glow;
        public Light foot;
        Material core, eye;
        Color coreEm, eyeEm;
        readonly List<Transform> shards = new List<Transform>();
        readonly List<Vector3> shardOrbit = new List<Vector3>();
        Vector3 c;
        float t, lastBeat;

        /// <summary>
        /// Must be called once before Update is useful. Until then c is the zero vector and there
        /// are no shards.
        /// </summary>
        public void Build(Vector3 centre, Material coreMat, Material eyeMat)
        {
            c = centre;
            // Per-instance copies, so the breath moves this heart and nobody else's.
            core = new Material(coreMat);
            eye = new Material(eyeMat);
            // The unpulsed emission colours are captured here, so that each frame scales from the
            // original and does not compound.
            coreEm = core.GetColor("_EmissionColor");
            eyeEm = eye.GetColor("_EmissionColor");
            foreach (var r in GetComponentsInChildren<MeshRenderer>())
            {
                // Only slots that point at the exact source materials are swapped. The array is
                // written back only when something changed.
                var m = r.sharedMaterials;
                bool use = false;
                for (int i = 0; i < m.Length; i++)
                    if (m[i] == coreMat) { m[i] = core; use = true; }
                    else if (m[i] == eyeMat) { m[i] = eye; use = true; }
                if (use) r.sharedMaterials = m;
            }
            // The shards that circle the heart, made here rather than held in the scene.
            var sg = new Material[]
            {
                Art.Mat("white", Art.Hex("f6b13a"), new Color(.9f, .42f, .06f), .8f),
                Art.Mat("white", Art.Hex("ffd27a"), new Color(1.3f, .75f, .18f), .8f)
            };
            // Nine shards alternate between the two materials. Even ones orbit one way and odd
            // ones the other.
            for (int s = 0; s < 9; s++)
            {
                var mb = new MeshBuilder();
                float h = Random.Range(.35f, .75f);
                // Two five-sided prisms, one pointing up and a shorter one pointing down, make a
                // crystal shape with its height set by h.
                mb.Prism(new Vector3(0, -h, 0), h * .55f, 0, h * 2f, 5, 0, true);
                mb.Prism(new Vector3(0, -h, 0), h * .55f, 0, -h * .9f, 5, 0, true);
                var go = Art.MeshObject("heartShard", mb.Build("heartShard"),
                    sg[s % 2], transform, Vector3.zero, false);
                shards.Add(go.transform);
                // The orbit packs radius in x (8.5 to 12), height in y (5 to 16) and angular speed
                // in z, in radians per second.
                shardOrbit.Add(new Vector3(Random.Range(8.5f, 12f), Random.Range(5f, 16f),
                    Random.Range(.12f, .3f) * (s % 2 == 0 ? 1 : -1)));
            }
        }

        void Update()
        {
            t += Time.deltaTime;
            var p = Player.I;
            // With no player present, the heart counts as close, so the rings and shards still
            // play.
            bool close = !p || (p.Pos - c).sqrMagnitude < 70 * 70f;

            // A long slow breath with a quicker inner beat on top of it.
            float beat = (t % 2.4f) / 2.4f;
            // A sharp pulse at the start and a second, weaker pulse from 0.16 of the cycle, making
            // a double heartbeat. Breath peaks a little above 1 and sinks toward 0.
            float breath = Mathf.Exp(-beat * 14f) + 0.55f * Mathf.Exp(-Mathf.Max(0, beat - 0.16f) * 16f)
                * (beat > 0.16f ? 1 : 0);
            float lit = 0.75f + breath * 0.65f;
            if (core) core.SetColor("_EmissionColor", coreEm * lit);
            if (eye) eye.SetColor("_EmissionColor", eyeEm * (0.6f + breath * 0.6f));
            if (glow) glow.intensity = 2.2f + breath * 1.6f;
            if (foot) foot.intensity = 1.5f + breath * 1.0f;

            // The breathing glow runs at any distance. The ring, sound, shards and sparks only run
            // within 70 units.
            if (!close) return;

            // The one-second gap means the beat window fires only once per cycle, even across
            // several frames. lastBeat starts at 0, so no ring fires in the first second.
            if (beat < 0.05f && t - lastBeat > 1.0f)
            {
                lastBeat = t;
                Fx.Ring(c + Vector3.up * .1f, Art.Hex("ffc060"), 11.5f, 26, 7f, true, .18f);
                // The thud needs an actual player within 34 units.
                if (p && (p.Pos - c).sqrMagnitude < 34f * 34f) Sfx.PlayAt("thud", c, .22f, .08f);
            }

            // The shards circle the heart, each on its own radius, height and speed,
            // bobbing and tumbling as they go.
            for (int i = 0; i < shards.Count; i++)
            {
                var orb = shardOrbit[i];
                // The i * .7 phase spreads the shards around the circle so they don't start
                // bunched together.
                float k = t * orb.z + i * .7f;
                shards[i].position = c + new Vector3(Mathf.Cos(k) * orb.x,
                    orb.y + Mathf.Sin(t * .8f + i) * .6f, Mathf.Sin(k) * orb.x);
                shards[i].rotation = Quaternion.Euler(Mathf.Sin(t + i) * 30f, t * 40f + i * 50f, 0);
            }

            // And sparks of it drift up around the heart.
            if (Random.value < .25f)
                Fx.Glow(c + new Vector3(Random.Range(-5f, 5f), Random.Range(1f, 18f),
                    Random.Range(-5f, 5f)), Art.Hex("ffd27a"), 1, .1f, .4f, .08f, 1.6f);
        }
    }
}
