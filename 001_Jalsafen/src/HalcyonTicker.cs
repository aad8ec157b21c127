using UnityEngine;

namespace Jalsafen
{
    // Drives the boss's room dressing once per frame. Runs in LateUpdate, so
    // anything set in Update has already been folded in.
    public sealed class HalcyonTicker : MonoBehaviour
    {
        public Boss boss;
        void LateUpdate()
        {
            // Removes itself once the boss is gone, so the per-frame call never reaches a
            // destroyed boss.
            if (!boss) { Destroy(gameObject); return; }
            boss.HalcyonFrame(Time.deltaTime);
        }
    }

    // Arena dressing that hands every hit it takes to its boss.
    public sealed class HalcyonProp : Unit
    {
        public Boss boss;
        public int kind;
        public int index;
        public override bool Damage(Hit h)
        {
            if (dead || Ghosts.Is(h.source)) return false;
            // The prop takes no damage of its own; the boss decides the result, and without a boss
            // every hit is refused.
            return boss && boss.HalcyonPropHit(this, h);
        }
    }

    // MERIDIAN — a cover thrown into the line of fire. It blocks beams, lives
    // for a fixed time and only on the Lodestar map.
    public sealed class MeridianSatellite : MonoBehaviour
    {
        float life;
        static Mesh shared;
        int gate = -1;

        public static MeridianSatellite Create(Vector3 at)
        {
            var go = new GameObject("Meridian Satellite cover");
            go.transform.position = at;
            var m = go.AddComponent<MeridianSatellite>();
            m.life = 12f;
            // Registers a 3.2-square gate centred on the cover; the handle is kept so OnDestroy
            // can release it.
            m.gate = LodeGate.Add(new Rect(at.x - 1.6f, at.z - 1.6f, 3.2f, 3.2f), at + Vector3.right * 3f, at - Vector3.right * 3f, false);
            // The mesh is built once and shared by every cover.
            if (!shared)
            {
                var mb = new MeshBuilder();
                mb.Prism(Vector3.zero, 1.6f, 1.1f, 5f, 7);
                shared = mb.Build("Meridian satellite");
            }
            Art.MeshObject("satellite", shared, Art.Mat("rock", Art.Hex("383047")), go.transform);
            Occlusion.Register(go, 5f, 1.6f, -1f);
            return m;
        }

        /// How far a beam carries before this cover stops it. Flat: XZ only.
        public float BeamDistance(Vector3 origin, Vector3 dir, float max)
        {
            Vector3 d = transform.position - origin;
            d.y = 0f;
            float s = Vector3.Dot(d, dir);
            // A beam passes when the cover is behind the origin, out of range, or 2.5 or more off
            // the line, since 6.25 is 2.5 squared.
            if (s <= 0f || s >= max || (d - dir * s).sqrMagnitude >= 6.25f) return max;
            // Otherwise the beam stops 1.6 short of the centre, the cover's radius, and never goes
            // below 0.
            return Mathf.Max(0f, s - 1.6f);
        }

        void Update()
        {
            life -= Time.deltaTime;
            // Also removed at once when the current map is not Lodestar Reaches.
            if (life <= 0f || World.Map != MapId.LodestarReaches) Destroy(gameObject);
        }
        void OnDestroy()
        {
            if (gate >= 0) LodeGate.Release(gate);
        }
    }
}
