using System.Collections;
using UnityEngine;

namespace Jalsafen
{
    // The Hop archetype's bounce, started by StartAttack once its slam circle has gone off.
    public partial class Enemy
    {
        /// <summary>The body leaves the ground with velocity and falls back under the same 26 m/s²
        /// as AirTick; any sideways part of velocity carries the ground point through World.Move, so
        /// walls still hold it. host is the transform's offset from the collision position and is
        /// kept through the flight. heavy: the landing raises dust and thuds (a plain light body
        /// lands softly). rattle: the bones clatter at take-off and on landing. squash: the body
        /// squashes on touchdown. A launch (AirTick takes over) or death ends the bounce at once.</summary>
        IEnumerator Arc(Vector3 host, Vector3 velocity, bool heavy, bool rattle, bool squash)
        {
            float y = 0f, vy = velocity.y;
            Vector3 side = new Vector3(velocity.x, 0f, velocity.z);
            if (rattle) Snd("clank", 0.2f, 0.15f);
            while (true)
            {
                yield return null;
                if (!this || dead || airborne) yield break;
                float dt = Time.deltaTime;
                vy -= 26f * dt;
                y += vy * dt;
                // The collision position on the ground, wherever the state machine has moved it.
                Vector3 ground = new Vector3(Pos.x - host.x, 0f, Pos.z - host.z);
                if (side.sqrMagnitude > 0f)
                {
                    ground = World.Move(ground, side * dt, radius, out _);
                    ground.y = 0f;
                }
                if (y <= 0f)
                {
                    transform.position = ground + host;
                    break;
                }
                transform.position = ground + host + Vector3.up * y;
            }
            if (heavy)
            {
                Fx.Dust(Pos, 8, 2.5f, Game.CurrentMapDust);
                Snd("thud", 0.3f, 0.08f);
            }
            if (rattle) Snd("clank", 0.3f, 0.15f);
            if (squash)
            {
                // Same rule as a hit's squash: a stronger one replaces a weaker one still playing.
                float amt = 0.14f * (height >= 2.2f ? 0.6f : 1f);
                if (squashT <= 0.088f || amt > squashAmt) { squashT = SquashDur; squashAmt = amt; }
                if (sr) sr.squash = 1f;
            }
        }
    }
}
