using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// The sim→render presentation layer: a second-order spring with a
    /// damping ratio, sub-stepped per frame (steps of about 12 ms, at most 8).
    /// </summary>
    public struct Spring
    {
        public float x, v;

        /// <summary>
        /// Semi-implicit Euler integration: velocity is updated first, then position with the new
        /// velocity, which stays stable for stiff springs. freq is in Hz and damp is the damping
        /// ratio, where 1 means critical damping.
        /// </summary>
        public float Step(float target, float freq, float damp, float dt)
        {
            float w = freq * 2f * Mathf.PI;
            // For example, dt = 0.05 gives ceil(4.17) = 5 steps of 10 ms. A dt above 0.096 is
            // capped at 8 steps, making each step longer than 12 ms.
            int steps = Mathf.Clamp(Mathf.CeilToInt(dt / 0.012f), 1, 8);
            // A dt of zero still takes one step, of length zero, and leaves the state unchanged.
            float h = dt / steps;
            for (int i = 0; i < steps; i++)
            {
                float accel = w * w * (target - x) - 2f * damp * w * v;
                v += accel * h;
                x += v * h;
            }
            return x;
        }

        /// <summary>Adds an impulse to the spring's velocity.</summary>
        public void Kick(float impulse)
        {
            v += impulse;
        }
    }

    /// <summary>3-vector version of <see cref="Spring"/>, same sub-steps.</summary>
    public struct Spring3
    {
        public Vector3 x, v;
        /// <summary>False until seeded by the first step.</summary>
        public bool init;

        /// <summary>The first step after setup means "start here": the spring
        /// jumps to the target instead of sweeping from the world origin.</summary>
        public Vector3 Step(Vector3 target, float freq, float damp, float dt)
        {
            // The seeding step ignores freq, damp and dt entirely; clear init to snap the spring
            // again.
            if (!init)
            {
                init = true;
                x = target;
                v = Vector3.zero;
                return x;
            }
            float w = freq * 2f * Mathf.PI;
            int steps = Mathf.Clamp(Mathf.CeilToInt(dt / 0.012f), 1, 8);
            float h = dt / steps;
            for (int i = 0; i < steps; i++)
            {
                Vector3 accel = w * w * (target - x) - 2f * damp * w * v;
                v += accel * h;
                x += v * h;
            }
            return x;
        }
    }
}
