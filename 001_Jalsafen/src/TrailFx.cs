/*
 * Adds sparkles around a ground pool on about 35% of frames. For storm affinities it also zaps one
 * nearby enemy every 0.45–0.8 s on behalf of the given owner, or Player.I when no owner was given.
 */
using UnityEngine;

namespace Jalsafen
{
    public class TrailFx : MonoBehaviour
    {
        Affinity a;
        float t, zap;
        Player owner;
        public static void Attach(GameObject go, Affinity a, Player owner = null)
        {
            var tf = go.AddComponent<TrailFx>();
            tf.a = a; tf.owner = owner;
            tf.zap = Random.Range(0.2f, 0.8f);
        }
        void Update()
        {
            float dt = Time.deltaTime; t += dt;
            var pos = transform.position;
            if (Random.value < 0.35f)
                Fx.Glow(pos + new Vector3(Random.Range(-1f, 1f), 0.1f, Random.Range(-1f, 1f)) * a.size,
                    Random.value < 0.5f ? a.glow : a.deep, 1, 0.1f, 0.9f, 0.1f, 0.7f);
            if (!a.storm) return;
            zap -= dt;
            if (zap <= 0f)
            {
                zap = Random.Range(0.45f, 0.8f);
                // The timer resets before this check, so a destroyed owner turns each zap into a
                // no-op; the object cast tells a destroyed owner apart from none.
                if ((object)owner != null && !owner) return;
                var shooter = owner ? owner : Player.I;
                foreach (var e in Enemy.Active)
                {
                    if (e == null || e.dead || (e.Pos - pos).magnitude > 4.5f) continue;
                    Bolt.Spawn(pos + Vector3.up * 0.2f, e.Pos + Vector3.up, 0.12f, 0.15f);
                    if (shooter) shooter.HitEnemy(e, 0.45f * a.power, e.Pos - pos, 1f, Element.Arcane, false, 0f, 0.2f);
                    // Only the first live enemy within 4.5 units, in Enemy.Active order, is struck
                    // per zap.
                    break;
                }
            }
        }
    }
}
