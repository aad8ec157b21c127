using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// The small shared effects of Elysium's turns and blows: drifting petals, a cross of light,
    /// a body shedding porcelain shards, and a limiter for the turn's audio stings.
    /// </summary>
    public static class ElyTurnFx
    {
        static readonly Color Porcelain = new Color(0.949f, 0.918f, 0.847f);
        static readonly Color Rose = new Color(1f, 0.69f, 0.78f);
        static readonly Color Dawn = new Color(1f, 0.957f, 0.839f);
        static readonly float[] stings = new float[4];
        static int stingNext;

        /// Petals lift and drift over a circle of the given radius.
        public static void Petals(Vector3 at, float radius, int count)
        {
            if (count <= 0) return;
            int rose = count / 3;
            Fx.Glow(at + Vector3.up * 0.3f, Porcelain, count - rose, Mathf.Max(0.1f, radius), 0.8f, 0.07f, 1.4f);
            if (rose > 0) Fx.Glow(at + Vector3.up * 0.3f, Rose, rose, Mathf.Max(0.1f, radius), 0.6f, 0.06f, 1.2f);
        }

        /// A flash with two crossing bars of motes, scaled by size.
        public static void CrossOfLight(Vector3 at, float size)
        {
            float s = Mathf.Max(0.1f, size);
            ImpactFlash.Spawn(at + Vector3.up * 0.9f * s, Dawn, 1.4f * s, 0.18f, false);
            int n = Mathf.Max(3, Mathf.RoundToInt(6f * s * MobilePerf.FxScale));
            Fx.Spray(at + Vector3.up * 0.9f * s, Vector3.up, Dawn, n, 4f * s, 0.05f, 0.08f, 0.35f);
            Fx.Spray(at + Vector3.up * 0.9f * s, Vector3.right, Dawn, n / 2, 3f * s, 0.05f, 0.07f, 0.3f);
            Fx.Spray(at + Vector3.up * 0.9f * s, Vector3.left, Dawn, n / 2, 3f * s, 0.05f, 0.07f, 0.3f);
        }

        /// Chips `count` fragments off the body outward from its centre.
        public static void Shatter(Enemy e, int count)
        {
            if (!e || count <= 0) return;
            Transform body = e.visual ? e.visual : e.transform;
            Vector3 c = e.Pos + Vector3.up * e.height * 0.5f;
            Debris.Shatter(body, c, e.Pos.y, count, 0.8f, Vector3.up * 1.5f);
            Fx.Burst(c, Porcelain, count, 3f, 0.09f, 0.6f, 0.6f);
        }

        /// True when a sting at p may play: near the local hero and at most four per half second.
        public static bool StingAllowed(Vector3 p)
        {
            Player h = Player.I;
            if (!h || (h.Pos - p).sqrMagnitude > 30f * 30f) return false;
            float now = Time.time;
            if (now - stings[stingNext] < 0.5f) return false;
            stings[stingNext] = now;
            stingNext = (stingNext + 1) % stings.Length;
            return true;
        }
    }
}
