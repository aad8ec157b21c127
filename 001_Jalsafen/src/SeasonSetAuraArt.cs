/*
 * Attaches a slowly spinning ring of coloured boxes around a character, styled per class. Mount
 * builds the class's mesh and three-material palette on first request and caches both in static
 * arrays shared by every aura of that class, then creates a child node holding the mesh and this
 * component. LateUpdate re-poses the node each frame from unscaled time. Each builder fills
 * submeshes 0, 1 and 2, which line up with the shade, light and core materials from Surfaces.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Jalsafen
{
    // Cosmetic accents that orbit a character who completed a season set.
    // Meshes and materials are built once per class and shared; Warriors get none.
    internal sealed class SeasonSetAuraArt : MonoBehaviour
    {
        internal const string NodeName = "Eclipse set aura";
        /// <summary>
        /// Indexed by (int)PlayerClass; six entries, so class values 0..5 are accepted.
        /// </summary>
        static readonly Mesh[] meshes = new Mesh[6];
        static readonly Material[][] palettes = new Material[6][];

        internal static void Mount(Transform parent, PlayerClass cls, float scale)
        {
            int index = (int)cls;
            // A null parent, an out-of-range class or a Warrior adds nothing.
            if (!parent || index < 0 || index >= meshes.Length || cls == PlayerClass.Warrior)
                return;
            if (!meshes[index])
            {
                // Keep the per-class variants across scene changes; only auras
                // actually shown pay for them.
                meshes[index] = Build(cls);
                HumanoidRig.KeepForSession(meshes[index]);
            }
            if (palettes[index] == null) palettes[index] = Palette(cls);

            // The node copies the parent's layer and carries the scale, so the Orbit layout grows
            // with the character, and the spin is applied to this node.
            var node = new GameObject(NodeName) { layer = parent.gameObject.layer };
            node.transform.SetParent(parent, false);
            node.transform.localScale = Vector3.one * scale;
            var accent = Art.MeshObject("Orbiting accents", meshes[index], palettes[index],
                node.transform, Vector3.zero, false);
            accent.layer = node.layer;
            var accentRenderer = accent.GetComponent<MeshRenderer>();
            accentRenderer.receiveShadows = false;
            accentRenderer.lightProbeUsage = LightProbeUsage.Off;
            accentRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            // Posed at creation so the first rendered frame already shows the current spin angle.
            Pose(node.transform, Time.unscaledTime);
            // The component's LateUpdate keeps the node turning afterwards.
            node.AddComponent<SeasonSetAuraArt>();
        }

        void LateUpdate()
        {
            Pose(transform, Time.unscaledTime);
        }

        internal static void Pose(Transform node, float time)
        {
            // Spins about Y at 19 degrees per second of unscaled time, so a zero timeScale does
            // not stop it; Repeat wraps the angle, e.g. 20 s gives 380, shown as 20 degrees. All
            // auras posed at the same moment share the same angle.
            if (node) node.localRotation = Quaternion.Euler(0, Mathf.Repeat(time * 19f, 360), 0);
        }

        static Material[] Palette(PlayerClass cls)
        {
            // The default case covers Awakened.
            switch (cls)
            {
                case PlayerClass.Ranger: return Surfaces("159f71", "51e6b4", "dcfff1");
                case PlayerClass.Duelist: return Surfaces("7345cd", "c176f9", "f9dcff");
                case PlayerClass.Taoist: return Surfaces("d7583f", "ff9752", "fff0a2");
                case PlayerClass.Soulreaper: return Surfaces("257fbb", "67dfe4", "cafffa");
                default: return Surfaces("cb822e", "ffe096", "fff9d9");
            }
        }

        static Material[] Surfaces(string shade, string light, string core)
        {
            // Order matters: entry 0 is shade, 1 light and 2 core, matching the Sub(0..2)
            // submeshes the builders fill.
            return new[] { Art.UnlitMat("white", Art.Hex(shade), false, false, false),
                           Art.UnlitMat("white", Art.Hex(light), false, false, false),
                           Art.UnlitMat("white", Art.Hex(core), false, false, false) };
        }

        static Mesh Build(PlayerClass cls)
        {
            var b = new MeshBuilder();
            switch (cls)
            {
                case PlayerClass.Ranger: Crystals(b); break;
                case PlayerClass.Duelist: Eclipse(b); break;
                case PlayerClass.Taoist: Embers(b); break;
                case PlayerClass.Soulreaper: Wisps(b); break;
                case PlayerClass.Awakened: Sunrays(b); break;
            }
            return b.Build("Eclipse Aura " + cls);
        }

        static void Crystals(MeshBuilder m)
        {
            // Five crystals 72 degrees apart, with heights cycling 0.4, 0.465, 0.53 through i % 3,
            // each tilted 23 degrees about its local Z after the yaw.
            for (var i = 0; i < 5; i++)
            {
                float angle = i * 72f + 15f;
                var center = Orbit(angle, 0.79f, 0.4f + i % 3 * 0.065f);
                var pitch = Quaternion.Euler(0, angle, 0) * Quaternion.Euler(0, 0, -23);
                m.Sub(0).Box(center, new Vector3(.14f, .20f, .14f), pitch);
                // Middle and tip are offset along the tilted up axis so the three parts stack into
                // one leaning crystal; a small light spark floats further out and higher.
                m.Sub(1).Box(center + pitch * new Vector3(0, .12f, 0), new Vector3(.10f, .14f, .10f), pitch);
                m.Sub(2).Box(center + pitch * new Vector3(0, .12f, 0) + pitch * new Vector3(0, .075f, 0), new Vector3(.055f, .055f, .055f), pitch);
                m.Sub(1).Box(Orbit(angle + 14f, 0.91f, 0.78f + i % 3 * 0.11f), Vector3.one * .048f, pitch);
            }
        }

        static void Eclipse(MeshBuilder m)
        {
            // Three arcs 120 degrees apart, each made of five segments 8 degrees apart that climb
            // 0.035 per step; the first two use the shade material and the rest light.
            for (var i = 0; i < 3; i++)
            {
                float start = i * 120f + 32f, height = 0.41f + i * 0.09f;
                for (var s = 0; s < 5; s++)
                {
                    float angle = start + s * 8f, bob = s * 0.035f;
                    m.Sub(s < 2 ? 0 : 1).Box(Orbit(angle, 0.84f, height + bob),
                        new Vector3(.147f, .05f, .049f), Quaternion.Euler(0, angle, -15));
                }
                // A core box turned 45 degrees sits 37 degrees past each arc's start, above it,
                // with a light spark further round and higher.
                float moonAngle = start + 37f;
                m.Sub(2).Box(Orbit(moonAngle, 0.86f, height + .181f), new Vector3(.075f, .075f, .066f),
                    Quaternion.Euler(0, moonAngle, 45));
                m.Sub(1).Box(Orbit(moonAngle + 22f, 0.72f, 0.91f + i * 0.11f), Vector3.one * .053f,
                    Quaternion.Euler(0, moonAngle, 45));
            }
        }

        static void Embers(MeshBuilder m)
        {
            // Six ember stacks 60 degrees apart: shade, light and core boxes rising and fanning
            // slightly in angle, plus two small sparks higher up.
            for (var i = 0; i < 6; i++)
            {
                float angle = i * 60f + 24f, offset = .04f * (i % 3);
                var pitch = Quaternion.Euler(0, angle, 0);
                m.Sub(0).Box(Orbit(angle, 0.78f, 0.34f + offset), new Vector3(.145f, .12f, .083f), pitch);
                m.Sub(1).Box(Orbit(angle + 3f, 0.80f, 0.43f + offset), new Vector3(.10f, .14f, .081f), pitch);
                m.Sub(2).Box(Orbit(angle + .5f, 0.82f, 0.54f + offset), new Vector3(.057f, .095f, .060f), pitch);
                m.Sub(1).Box(Orbit(angle + 11f, 0.87f, 0.70f + i % 3 * 0.10f), Vector3.one * .053f, pitch);
                m.Sub(2).Box(Orbit(angle + 18f, 0.72f, 0.99f + i % 3 * 0.12f), Vector3.one * .034f, pitch);
            }
        }

        static void Wisps(MeshBuilder m)
        {
            for (var i = 0; i < 4; i++)
            {
                // Four wisps 90 degrees apart at alternating heights 0.55 and 0.66; two shade
                // boxes trail at −14 and −8 degrees before the light head and core, with a spark
                // above.
                float angle = i * 90f + 18f, height = 0.55f + (i % 2) * 0.11f;
                var pitch = Quaternion.Euler(0, angle, 0);
                m.Sub(0).Box(Orbit(angle - 14f, 0.74f, height - .055f), new Vector3(.061f, .047f, .061f), pitch);
                m.Sub(0).Box(Orbit(angle - 8f, 0.81f, height - .034f), new Vector3(.122f, .064f, .074f), pitch);
                m.Sub(1).Box(Orbit(angle, 0.85f, height), new Vector3(.155f, .108f, .095f), pitch);
                m.Sub(2).Box(Orbit(angle + 4f, 0.89f, height + .061f), new Vector3(.09f, .076f, .081f), pitch);
                m.Sub(1).Box(Orbit(angle + 16f, 0.73f, height + .37f), Vector3.one * .054f, pitch);
            }
        }

        static void Sunrays(MeshBuilder m)
        {
            // Eight rays 45 degrees apart, each yawed and then pitched 27 degrees about X; three
            // segments step 0.119 along the pitched up axis, ending in a core cube.
            for (var i = 0; i < 8; i++)
            {
                float angle = i * 45f + 10f, height = 0.42f + (i % 2) * 0.13f;
                var pitch = Quaternion.Euler(0, angle, 0) * Quaternion.Euler(27, 0, 0);
                var center = Orbit(angle, 0.78f, height);
                m.Sub(0).Box(center, new Vector3(.092f, .26f, .075f), pitch);
                m.Sub(1).Box(center + pitch * Vector3.up * .119f, new Vector3(.060f, .18f, .059f), pitch);
                m.Sub(2).Box(center + pitch * Vector3.up * .238f, Vector3.one * .052f, pitch);
                m.Sub(1).Box(Orbit(angle + 19f, 0.82f, 0.8f + (i % 4) * 0.13f), Vector3.one * .045f, pitch);
            }
        }

        /// <summary>
        /// The angle is measured from +Z toward +X: 0 gives (0, h, r) and 90 gives (r, h, 0).
        /// </summary>
        static Vector3 Orbit(float angle, float radius, float height)
        {
            float rad = angle * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(rad) * radius, height, Mathf.Cos(rad) * radius);
        }
    }
}
