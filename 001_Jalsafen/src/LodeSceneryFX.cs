/*
 * Draws ambient scenery effects for the Lodestar Reaches map: wavy ground ribbons, beacon ribbons
 * that hover over nearby targets, aurora curtains around one zone, an expanding ground ring with
 * outward arrows, and drifting dark shadow quads. Start builds the materials and the fixed meshes
 * once. LateUpdate then switches each renderer on or off every frame from the map, settings and
 * player position, and rewrites the vertex buffers of the ring and shadow meshes at most 15 times
 * a second. OnDestroy releases every mesh and material that Start created.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Jalsafen
{
    public sealed class LodeSceneryFX : MonoBehaviour
    {
        /// <summary>
        /// Slots 0 to GazeArrows-1 (0 to 11) hold fixed ground ribbons, and the last four slots
        /// hold beacon ribbons that LateUpdate moves each frame; GazeArrows also sets the arrow
        /// count on the ring and the number of segments in a beacon mesh.
        /// </summary>
        private const int RibbonCount = 16, GazeSegments = 64, GazeArrows = 12, Shadows = 6;
        private const float GazeHalf = 1.1f, CampFadeIn = 19f, CampFadeOut = 27f;
        private readonly Renderer[] ribbons = new Renderer[RibbonCount], curtains = new Renderer[5];
        private readonly Vector3[] ribbonAt = new Vector3[RibbonCount];
        /// <summary>
        /// Backing buffers for the two dynamic meshes, four vertices per quad: (64 ring segments +
        /// 12 arrows) * 4 = 304 entries for the ring, 6 * 4 = 24 for the shadows.
        /// </summary>
        private readonly Vector3[] gazeVertices = new Vector3[(GazeSegments + GazeArrows) * 4];
        private readonly Vector3[] shadowVertices = new Vector3[Shadows * 4];
        private readonly Color32[] gazeColors = new Color32[(GazeSegments + GazeArrows) * 4];
        private readonly Color32[] shadowColors = new Color32[Shadows * 4];
        /// <summary>
        /// distances and order are refilled each frame and sorted together, so order lists ribbon
        /// slots from nearest to farthest.
        /// </summary>
        private readonly float[] distances = new float[RibbonCount];
        private readonly int[] order = new int[RibbonCount];
        /// <summary>
        /// The four nearest beacon targets, kept sorted by squared distance, nearest first.
        /// </summary>
        private readonly Vector3[] beaconAt = new Vector3[4];
        private readonly float[] beaconDistance = new float[4];
        private Mesh gaze, shadow;
        private MeshRenderer gazeRenderer, shadowRenderer;
        private float nextTick;
        private Material fieldMaterial, curtainMaterial, iceMaterial, gazeMaterial, shadowMaterial;

        /// <summary>
        /// Creates a child object that carries this component, so the effects build on its Start
        /// and are cleaned up when that object is destroyed.
        /// </summary>
        public static void Attach(Transform parent)
        {
            GameObject root = new GameObject("LodeSceneryFX");
            root.transform.SetParent(parent, false);
            root.AddComponent<LodeSceneryFX>();
        }

        /// <summary>
        /// Uses the custom FX shader when it can be found; otherwise it falls back to the particle
        /// material, and the shader-only settings below are skipped.
        /// </summary>
        public static Material Material(string texture, Color tint, float scroll, bool additive, float groundFade)
        {
            Shader shader = Shader.Find("Jalsafen/FxPremul");
            Material m = shader ? new Material(shader) : new Material(Art.ParticleUnlit);
            m.name = "LodeFX|" + texture;
            m.SetTexture("_BaseMap", Art.Tex(texture));
            m.SetColor("_BaseColor", tint);
            if (shader)
            {
                m.SetFloat("_UseVColor", 1f);
                m.SetFloat("_Add", additive ? 1f : 0f);
                m.SetFloat("_Core", 0.12f);
                m.SetFloat("_Glow", 0.90f);
                m.SetFloat("_GroundFade", groundFade);
                m.SetFloat("_GroundY", -0.3f);
                m.SetVector("_Scroll", new Vector4(scroll, 0, 0, 0));
            }
            else Art.MakeTransparent(m, additive);
            // Textures whose names begin with vfx_lode_ are played as an 8-frame sheet at 8 frames
            // per second, and only on the custom shader.
            if (shader && texture.StartsWith("vfx_lode_", System.StringComparison.Ordinal))
            {
                m.SetFloat("_Frames", 8f); m.SetFloat("_FrameRate", 8f);
            }
            return m;
        }

        void Start()
        {
            fieldMaterial = Material("vfx_lode_field", new Color(.42f, .53f, .76f, .19f), .08f, true, .55f);
            curtainMaterial = Material("vfx_lode_curtain", new Color(.56f, .38f, .84f, .24f), .025f, true, 1.2f);
            iceMaterial = Material("vfx_lode_curtain", new Color(.54f, .76f, .91f, .20f), -.02f, true, 1.2f);
            // Slots 0–5 run inward from 91 to 35 along each zone direction, and slots 6–11 run
            // outward from 78 to 98, shifted sideways by 3.2. Slots 12–15 get the beacon mesh, and
            // their ribbonAt is overwritten every frame.
            for (int i = 0; i < RibbonCount; i++)
            {
                Vector3 direction = MapLayout.LodeZones[i % 6].normalized;
                Vector3 a = direction * (i < 6 ? 91f : 78f), b = direction * (i < 6 ? 35f : 98f);
                if (i >= 6) { Vector3 spiral = new Vector3(direction.z, 0, -direction.x) * 3.2f; a += spiral; b += spiral; }
                a.y = b.y = GazeHalf;
                // Zone ribbons are 0.16 half-width and outer ribbons 0.10. The slot index is the
                // wave phase, so no two ribbons wiggle alike.
                Mesh mesh = i < GazeArrows ? Ribbon(a, b, i < 6 ? 0.16f : 0.10f, 0.70f, i) : Beacon();
                ribbons[i] = Art.MeshObject("lodeFieldRibbon" + i, mesh, fieldMaterial, transform, Vector3.zero, false)
                    .GetComponent<Renderer>();
                ribbonAt[i] = (a + b) * .5f;
            }
            // Five curtains start at 50, 82, 114, 146 and 178 degrees around zone 3. Each spans 24
            // degrees, and even and odd curtains alternate between the violet and ice materials.
            Vector3 center = MapLayout.LodeZones[3];
            for (int c = 0; c < curtains.Length; c++)
            {
                float angle = 50f + c * 32f;
                Vector3 a = center + Polar(angle, 18f + 6f * Art.Hash(c, 2, 2)), b = center + Polar(angle + 24f, 20f + 6f * Art.Hash(c, 3, 2));
                Mesh mesh = Curtain(a, b, 8.5f + 3f * Art.Hash(c, 4, 2), 1.2f + 1.5f * Art.Hash(c, 5, 2), c);
                curtains[c] = Art.MeshObject("lodeAmbientAurora" + c, mesh, c % 2 == 0 ? curtainMaterial : iceMaterial,
                    transform, Vector3.zero, false).GetComponent<Renderer>();
            }
            gazeMaterial = Material("softdisc", new Color(.86f, .80f, 1, .07f), 0, true, 0);
            // The line texture and body settings apply only when the custom shader was found,
            // because the fallback material lacks _Core.
            if (gazeMaterial.HasProperty("_Core"))
            {
                gazeMaterial.SetTexture("_BaseMap", FxArt.Line); gazeMaterial.SetFloat("_Core", .25f);
                gazeMaterial.SetFloat("_Glow", GazeHalf); gazeMaterial.SetFloat("_Body", .8f);
            }
            shadowMaterial = Material("softdisc", new Color(.045f, .04f, .08f, .13f), 0, false, 0);
            gazeMaterial.SetFloat("_LodeGround", 1f);
            shadowMaterial.SetFloat("_LodeGround", 1f);
            gaze = Dynamic("LodeGaze", GazeSegments + GazeArrows, gazeVertices, gazeColors, gazeMaterial,
                out gazeRenderer);
            // The ring's own UVs replace the defaults from Dynamic. Segments keep a plain 0–1
            // square, while arrow quads get a diamond layout whose corners sit at the edge
            // midpoints, matching the left/close/right/far vertex order used in LateUpdate.
            Vector2[] uv = new Vector2[(GazeSegments + GazeArrows) * 4];
            for (int i = 0; i < GazeSegments; i++)
            {
                int vertex = i * 4;
                uv[vertex] = new Vector2(0, 0); uv[vertex + 1] = new Vector2(1, 0);
                uv[vertex + 2] = new Vector2(1, 1); uv[vertex + 3] = new Vector2(0, 1);
            }
            for (int i = 0; i < GazeArrows; i++)
            {
                int vertex = (GazeSegments + i) * 4;
                uv[vertex] = new Vector2(.5f, 0); uv[vertex + 1] = new Vector2(0, .5f);
                uv[vertex + 2] = new Vector2(.5f, 1); uv[vertex + 3] = new Vector2(1, .5f);
            }
            gaze.uv = uv;
            shadow = Dynamic("LodeSatelliteShadows", Shadows, shadowVertices, shadowColors, shadowMaterial, out shadowRenderer);
        }

        /// <summary>
        /// Angle is in degrees, measured from +X toward +Z on the ground plane at y 0; for example,
        /// Polar(90, 2) gives (0, 0, 2).
        /// </summary>
        private static Vector3 Polar(float angle, float radius)
        {
            angle *= Mathf.Deg2Rad;
            return new Vector3(Mathf.Cos(angle) * radius, 0, Mathf.Sin(angle) * radius);
        }

        /// <summary>
        /// Builds a 12-segment vertical ribbon from y 0.2 to 7.2. It has a half-width of 0.14 and
        /// sways sideways by up to 0.28 over two full sine cycles, in local space, so moving its
        /// transform carries it to a target.
        /// </summary>
        private static Mesh Beacon()
        {
            MeshBuilder mesh = new MeshBuilder();
            Vector3 normal = Quaternion.Euler(0, 45, 0) * Vector3.right * .14f;
            for (int i = 0; i < GazeArrows; i++)
            {
                float first = i / (float)GazeArrows, second = (i + 1) / (float)GazeArrows;
                Vector3 a = Vector3.up * (.2f + first * 7f) + normal * (Mathf.Sin(first * Mathf.PI * 4f) * 2f);
                Vector3 b = Vector3.up * (.2f + second * 7f) + normal * (Mathf.Sin(second * Mathf.PI * 4f) * 2f);
                mesh.QuadUV(a - normal, a + normal, b + normal, b - normal, new Vector2(first * 2f, 0), new Vector2(first * 2f, 1f),
                    new Vector2(second * 2f, 1f), new Vector2(second * 2f, 0));
            }
            return mesh.Build("LodeBeaconRibbon");
        }

        /// <summary>
        /// width is a half-width applied on each side of the path. The path has 20 quads and bends
        /// sideways through 1.5 sine cycles of the given amplitude, and its U coordinate tiles
        /// three times along the length.
        /// </summary>
        private static Mesh Ribbon(Vector3 a, Vector3 b, float width, float amplitude, int seed)
        {
            MeshBuilder mesh = new MeshBuilder();
            Vector3 line = (b - a).normalized;
            Vector3 normal = new Vector3(line.z, 0, -line.x);
            for (int i = 0; i < 20; i++)
            {
                float first = i / 20f, second = (i + 1) / 20f;
                Vector3 p = Vector3.Lerp(a, b, first) + normal * (Mathf.Sin(first * Mathf.PI * 3f + seed) * amplitude);
                Vector3 q = Vector3.Lerp(a, b, second) + normal * (Mathf.Sin(second * Mathf.PI * 3f + seed) * amplitude);
                mesh.QuadUV(p - normal * width, q - normal * width, q + normal * width, p + normal * width,
                    new Vector2(first * 3f, 0), new Vector2(second * 3f, 0), new Vector2(second * 3f, 1f), new Vector2(first * 3f, 1f));
            }
            return mesh.Build("LodeRibbon");
        }

        /// <summary>
        /// Builds 20 upright quads. Their bases waver sideways by up to 1.8 and vertically by ±0.7
        /// around y, and each column's height is between 0.64 and 1.0 times height.
        /// </summary>
        private static Mesh Curtain(Vector3 a, Vector3 b, float height, float y, int seed)
        {
            MeshBuilder mesh = new MeshBuilder();
            const int Columns = 20;
            Vector3 direction = (b - a).normalized;
            Vector3 normal = new Vector3(direction.z, 0, -direction.x);
            for (int i = 0; i < Columns; i++)
            {
                float first = i / (float)Columns, second = (i + 1) / (float)Columns;
                Vector3 top0 = Vector3.Lerp(a, b, first) + normal * (Mathf.Sin(first * Mathf.PI * 3f + seed) * 1.8f);
                Vector3 top1 = Vector3.Lerp(a, b, second) + normal * (Mathf.Sin(second * Mathf.PI * 3f + seed) * 1.8f);
                top0.y = y + .7f * Mathf.Sin(first * Mathf.PI * 2.3f + seed * 1.7f);
                top1.y = y + .7f * Mathf.Sin(second * Mathf.PI * 2.3f + seed * 1.7f);
                float height0 = height * (.82f + .18f * Mathf.Sin(first * Mathf.PI * 3.1f + seed));
                float height1 = height * (.82f + .18f * Mathf.Sin(second * Mathf.PI * 3.1f + seed));
                mesh.QuadUV(top0, top0 + Vector3.up * height0, top1 + Vector3.up * height1, top1,
                    new Vector2(first, 0), new Vector2(first, 1), new Vector2(second, 1), new Vector2(second, 0));
            }
            return mesh.Build("LodeAmbientCurtain");
        }

        /// <summary>
        /// Every quad uses vertices 4i..4i+3 with triangles (v, v+1, v+2) and (v, v+2, v+3). The
        /// caller's vertex and color arrays must already hold count*4 entries, and they start out
        /// all zero until LateUpdate fills them.
        /// </summary>
        private Mesh Dynamic(string name, int count, Vector3[] vertices, Color32[] colors, Material mat, out MeshRenderer renderer)
        {
            Mesh mesh = new Mesh { name = name }; mesh.MarkDynamic();
            Vector2[] uv = new Vector2[count * 4]; int[] triangles = new int[count * 6];
            for (int i = 0; i < count; i++)
            {
                int v = i * 4, t = i * 6;
                uv[v] = Vector2.zero; uv[v + 1] = Vector2.up; uv[v + 2] = Vector2.one; uv[v + 3] = Vector2.right;
                triangles[t] = v; triangles[t + 1] = v + 1; triangles[t + 2] = v + 2;
                triangles[t + 3] = v; triangles[t + 4] = v + 2; triangles[t + 5] = v + 3;
            }
            mesh.vertices = vertices; mesh.uv = uv; mesh.colors32 = colors; mesh.triangles = triangles;
            GameObject o = Art.MeshObject(name, mesh, mat, transform, Vector3.zero, false);
            renderer = o.GetComponent<MeshRenderer>(); renderer.shadowCastingMode = ShadowCastingMode.Off;
            return mesh;
        }

        /// <summary>
        /// Nothing runs until Start has built both dynamic meshes.
        /// </summary>
        void LateUpdate()
        {
            if (!gaze || !shadow) return;
            bool on = World.Map == MapId.LodestarReaches && !LiveConfig.Off("lode");
            Vector3 hero = Player.I ? Player.I.Pos : MapLayout.LodeSpawn;
            int count = LodeQuality.Ribbons;
            FindBeacons(hero);
            // A beacon slot with no target stays at (9000, 0, 9000). That point is far outside the
            // 100-unit range used below, so its ribbon stays hidden.
            for (int i = 0; i < 4; i++)
            {
                ribbonAt[GazeArrows + i] = beaconAt[i];
                ribbons[GazeArrows + i].transform.position = beaconAt[i];
            }
            // All ribbons are switched off first, and only the nearest LodeQuality.Ribbons slots
            // within 100 units are switched back on.
            for (int i = 0; i < RibbonCount; i++)
            {
                distances[i] = (hero - ribbonAt[i]).sqrMagnitude; order[i] = i; ribbons[i].enabled = false;
            }
            System.Array.Sort(distances, order);
            if (on && EnvLook.On("loderibbons"))
                for (int i = 0; i < count; i++) if (distances[i] < 100f * 100f) ribbons[order[i]].enabled = true;
            // Curtains show only within 80 units of zone 3 and below quality tier 3.
            for (int c = 0; c < curtains.Length; c++)
                curtains[c].enabled = on && EnvLook.On("lodeaurora") && LodeQuality.Tier < 3 &&
                    (hero - MapLayout.LodeZones[3]).sqrMagnitude < 80f * 80f;
            gazeRenderer.enabled = on && EnvLook.On("lodegaze");
            shadowRenderer.enabled = on && EnvLook.On("lodesatellites") && !World.InSafeZone(hero);
            // Geometry updates run at most once every 1/15 s while the map is active; visibility
            // above still updates every frame.
            if (!on || Time.time < nextTick) return;
            nextTick = Time.time + .06666667f;
            // The ring radius grows linearly from 0 to 180 over each 90 units of LodeWorld time;
            // for example, Now() = 135 gives 45 / 90 * 180 = 90. fade rises from 0 to 1 over the
            // first 6 units of radius.
            float radius = (float)(LodeWorld.Now() % 90d) / 90f * 180f;
            float fade = Mathf.Clamp01(radius / 6f);
            for (int i = 0; i < GazeSegments; i++)
            {
                float firstAngle = i * 360f / GazeSegments, lastAngle = (i + 1) * 360f / GazeSegments;
                // Each segment spans radius ± 1.1, and the inner edge is clamped at 0 while the
                // ring is still small.
                Vector3 a = Polar(firstAngle, Mathf.Max(0, radius - GazeHalf)), b = Polar(lastAngle,
                    Mathf.Max(0, radius - GazeHalf));
                Vector3 c = Polar(lastAngle, radius + GazeHalf), d = Polar(firstAngle, radius + GazeHalf);
                a.y = b.y = c.y = d.y = .045f;
                SetQuad(gazeVertices, gazeColors, i, a, b, c, d, new Color32(255, 255, 255, 255));
                int v = i * 4;
                // Alpha is set per edge from the ring's centre line, so segments within 19 units
                // of the camp vanish and blend in by 27.
                gazeColors[v].a = gazeColors[v + 3].a = CampAlpha(Polar(firstAngle, radius), fade);
                gazeColors[v + 1].a = gazeColors[v + 2].a = CampAlpha(Polar(lastAngle, radius), fade);
            }
            // Arrows are diamonds pointing outward from radius + 0.4 to radius + 2.2, 0.9 wide at
            // radius + 1.6. They stay fully transparent until the radius passes 6.
            for (int i = 0; i < GazeArrows; i++)
            {
                Vector3 normal = Polar(i * 360f / GazeArrows, 1), tangent = new Vector3(normal.z, 0, -normal.x) * .45f;
                Vector3 close = normal * (radius + .4f), far = normal * (radius + 2.2f);
                Vector3 left = normal * (radius + 1.6f) - tangent, right = normal * (radius + 1.6f) + tangent;
                close.y = far.y = left.y = right.y = .05f;
                SetQuad(gazeVertices, gazeColors, GazeSegments + i, left, close, right, far,
                    new Color32(255, 255, 255, radius > 6 ? CampAlpha(normal * (radius + 1.3f), 1) : (byte)0));
            }
            gaze.SetVertices(gazeVertices); gaze.SetColors(gazeColors);
            // The 380-wide box covers the largest ring, 180 + 2.2 from the origin, so the mesh is
            // not culled while it is on screen.
            gaze.bounds = new Bounds(Vector3.zero, new Vector3(380, 2, 380));
            // Time is snapped to 1/15 s steps to match the update rate. Shadow i then orbits at
            // radius 45 + 14i, turning (0.42 + 0.035i) degrees per second from a start angle of
            // 60i.
            float step = Mathf.Floor(Time.time * 15f) / 15f;
            for (int i = 0; i < Shadows; i++)
            {
                // A y of 0.055 puts the shadows just above the ring (0.045) and its arrows (0.05).
                // The quad axes are fixed in world space, so shadows do not turn as they orbit.
                Vector3 center = Polar(i * 60f + step * (.42f + i * .035f), 45f + i * 14f); center.y = .055f;
                Vector3 along = new Vector3(8f + i * .7f, 0, 3f), across = new Vector3(-1.5f, 0, 5f + i * .35f);
                SetQuad(shadowVertices, shadowColors, i, center - along - across, center - along + across,
                    center + along + across, center + along - across, new Color32(255, 255, 255, 255));
            }
            shadow.SetVertices(shadowVertices); shadow.SetColors(shadowColors);
            shadow.bounds = new Bounds(Vector3.zero, new Vector3(330, 2, 330));
        }

        /// <summary>
        /// Slots are reset to an empty, far-away state first. Then every living rare enemy and
        /// every found but unopened chest is offered as a candidate.
        /// </summary>
        private void FindBeacons(Vector3 hero)
        {
            for (int i = 0; i < 4; i++)
            {
                beaconDistance[i] = float.MaxValue; beaconAt[i] = new Vector3(9000, 0, 9000);
            }
            System.Collections.Generic.List<Unit> all = Unit.All;
            for (int i = 0; i < all.Count; i++)
            {
                Enemy enemy = all[i] as Enemy;
                if (enemy && enemy.rare && !enemy.dead) AddBeacon(enemy.Pos, hero);
            }
            System.Collections.Generic.List<DepthsChest> chests = DepthsChest.All;
            for (int i = 0; i < chests.Count; i++)
            {
                DepthsChest chest = chests[i];
                if (chest && chest.Found && !chest.Opened) AddBeacon(chest.transform.position, hero);
            }
        }

        /// <summary>
        /// Candidates farther than 55 units are dropped. Otherwise the candidate is inserted in
        /// distance order and the farthest slot falls off; for example, distances [4, 9, max, max]
        /// plus 6 become [4, 6, 9, max].
        /// </summary>
        private void AddBeacon(Vector3 at, Vector3 hero)
        {
            float distance = (at - hero).sqrMagnitude;
            if (distance > 55f * 55f) return;
            for (int i = 0; i < 4; i++) if (distance < beaconDistance[i])
                {
                    for (int j = 3; j > i; j--) { beaconDistance[j] = beaconDistance[j - 1]; beaconAt[j] = beaconAt[j - 1]; }
                    beaconDistance[i] = distance; beaconAt[i] = at; return;
                }
        }

        /// <summary>
        /// Height is ignored. Alpha is 0 up to 19 units from the camp and rises linearly to full at
        /// 27; for example, 23 units with fade 1 gives 255 * 0.5 = 127.5, which rounds to 128.
        /// </summary>
        private static byte CampAlpha(Vector3 at, float fade)
        {
            Vector3 offset = at - MapLayout.LodeCamp;
            offset.y = 0;
            return (byte)Mathf.RoundToInt(255f * fade * Mathf.Clamp01((offset.magnitude - CampFadeIn) / (CampFadeOut - CampFadeIn)));
        }

        /// <summary>
        /// Writes quad i's four corners in order and gives all four the same color.
        /// </summary>
        private static void SetQuad(Vector3[] vertices, Color32[] colors, int i, Vector3 a, Vector3 b, Vector3 c,
            Vector3 d, Color32 color)
        {
            int v = i * 4;
            vertices[v] = a; vertices[v + 1] = b; vertices[v + 2] = c; vertices[v + 3] = d;
            colors[v] = colors[v + 1] = colors[v + 2] = colors[v + 3] = color;
        }

        /// <summary>
        /// The ribbon and curtain meshes are reached through their MeshFilters, since each one was
        /// built by this class and belongs to no other object.
        /// </summary>
        void OnDestroy()
        {
            if (gaze) Destroy(gaze); if (shadow) Destroy(shadow);
            if (fieldMaterial) Destroy(fieldMaterial); if (curtainMaterial) Destroy(curtainMaterial);
            if (iceMaterial) Destroy(iceMaterial); if (gazeMaterial) Destroy(gazeMaterial);
            if (shadowMaterial) Destroy(shadowMaterial);
            for (int i = 0; i < ribbons.Length; i++) if (ribbons[i])
                {
                    MeshFilter filter = ribbons[i].GetComponent<MeshFilter>();
                    if (filter && filter.sharedMesh) Destroy(filter.sharedMesh);
                }
            for (int i = 0; i < curtains.Length; i++) if (curtains[i])
                {
                    MeshFilter filter = curtains[i].GetComponent<MeshFilter>();
                    if (filter && filter.sharedMesh) Destroy(filter.sharedMesh);
                }
        }
    }
}
