// Stand-in for the Unity engine: Random, real: a seeded xorshift128 generator whose State restores the sequence exactly.
using System;

namespace UnityEngine
{
    public static class Random
    {
        [Serializable]
        public struct State
        {
            /// <summary>
            /// These fields are internal in this stub, so code in the same assembly can read or set
            /// a saved seed state directly. In Unity they are private, and a State can only be
            /// taken from Random.state and handed back to it.
            /// </summary>
            [SerializeField] internal int s0;
            [SerializeField] internal int s1;
            [SerializeField] internal int s2;
            [SerializeField] internal int s3;
        }

        static uint s0, s1, s2, s3;

        static Random() { InitState(Environment.TickCount); }

        public static void InitState(int seed)
        {
            // Seeds the four words the way Mersenne Twister expands a seed.
            s0 = (uint)seed;
            s1 = s0 * 1812433253u + 1u;
            s2 = s1 * 1812433253u + 1u;
            s3 = s2 * 1812433253u + 1u;
        }

        public static State state
        {
            get => new State { s0 = (int)s0, s1 = (int)s1, s2 = (int)s2, s3 = (int)s3 };
            set { s0 = (uint)value.s0; s1 = (uint)value.s1; s2 = (uint)value.s2; s3 = (uint)value.s3; }
        }

        static uint NextUInt()
        {
            uint t = s0 ^ (s0 << 11);
            s0 = s1; s1 = s2; s2 = s3;
            s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
            return s3;
        }

        // 0..1 inclusive.
        static float NextFloat() => (NextUInt() & 0x7FFFFFu) / 8388607f;

        public static float value => NextFloat();

        // Both ends inclusive.
        public static float Range(float minInclusive, float maxInclusive)
        {
            float t = NextFloat();
            return minInclusive + (maxInclusive - minInclusive) * t;
        }

        // max is exclusive; when max < min the result lies in (max, min]; min == max gives min.
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive < maxExclusive)
                return (int)(minInclusive + (long)(NextUInt() % (uint)((long)maxExclusive - minInclusive)));
            if (minInclusive > maxExclusive)
                return (int)(minInclusive - (long)(NextUInt() % (uint)((long)minInclusive - maxExclusive)));
            return minInclusive;
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                // Uniform in the ball: direction on the sphere, radius by the cube root.
                Vector3 dir = onUnitSphere;
                float r = (float)Math.Pow(NextFloat(), 1.0 / 3.0);
                return dir * r;
            }
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = NextFloat() * Mathf.PI * 2f;
                float r = (float)Math.Sqrt(NextFloat());
                return new Vector2((float)Math.Cos(angle) * r, (float)Math.Sin(angle) * r);
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                float z = NextFloat() * 2f - 1f;
                float angle = NextFloat() * Mathf.PI * 2f;
                float r = (float)Math.Sqrt(Math.Max(0f, 1f - z * z));
                return new Vector3((float)Math.Cos(angle) * r, (float)Math.Sin(angle) * r, z);
            }
        }

        public static Quaternion rotation => rotationUniform;

        public static Quaternion rotationUniform
        {
            get
            {
                // Shoemake's uniform random unit quaternion.
                float u1 = NextFloat(), u2 = NextFloat() * Mathf.PI * 2f, u3 = NextFloat() * Mathf.PI * 2f;
                float a = (float)Math.Sqrt(1f - u1), b = (float)Math.Sqrt(u1);
                return new Quaternion(a * (float)Math.Sin(u2), a * (float)Math.Cos(u2), b * (float)Math.Sin(u3), b * (float)Math.Cos(u3));
            }
        }
    }
}
