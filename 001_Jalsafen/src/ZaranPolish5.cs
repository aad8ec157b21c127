/*
 * Builds painted-water materials for lakes, fountains and the sea, each paired with a generated
 * shore distance texture. A wet/dry grid is sampled over the water's square, a two-pass chamfer
 * transform turns it into distances, and those are packed into bytes with a wet mask for the
 * shader. Every texture and material made is kept in one list until BeginRegion destroys them all.
 * PaletteFor picks either a row of the authored palette or a small per-region ramp. Waykeeper
 * places an NPC that turns toward a player within 7 m and shows a timed greeting.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>Painted sea, lake and fountain water materials built from a shore distance field.</summary>
    public static class WaterArt
    {
        public const float ShoreCell = 0.25f;
        /// <summary>
        /// Anything returned from Lake, Fountain or Sea lives here and is destroyed by the next
        /// BeginRegion.
        /// </summary>
        static readonly List<Object> owned = new List<Object>();
        static Shader shader;
        static Texture2D rampTex;
        static MapId rampMap;
        public static void BeginRegion()
        {
            foreach (var o in owned) if (o) Object.Destroy(o);
            owned.Clear();
            // The ramp texture was destroyed with owned, so clearing the reference makes
            // PaletteFor build a new one.
            rampTex = null;
        }
        public static Material Lake(Lake lake, Material fallback)
        {
            // Samples a square 3 m wider than the lake's radius; the predicate snaps each sample
            // to the centre of its ShoreCell cell before the tile lookup.
            return Create(lake.center, lake.r + 3f, World.Map, fallback,
                p => WorldGen.TileAt(new Vector3((Mathf.Floor(p.x / ShoreCell) + .5f) * ShoreCell, 0, (Mathf.Floor(p.y / ShoreCell) + .5f) * ShoreCell)) == 4);
        }
        public static Material Fountain(Vector3 center, float radius, Material fallback)
        {
            return Create(center, radius + .1f, MapId.LumenVale, fallback,
                p => (p - new Vector2(center.x, center.z)).sqrMagnitude < radius * radius);
        }
        /// <summary>
        /// Returns fallback when the shader is missing or unsupported or the palette is absent;
        /// otherwise the field holds each wet cell's distance to the nearest dry cell.
        /// </summary>
        static Material Create(Vector3 center, float extent, MapId map, Material fallback, System.Func<Vector2, bool> wet)
        {
            if (!shader) shader = Shader.Find("Jalsafen/WaterPixel");
            Texture2D palette = ArtAssets.Texture("water_palette");
            if (!shader || !shader.isSupported || !palette) return fallback;
            // Water under 4 m of extent gets double resolution.
            float cell = extent < 4f ? 0.125f : ShoreCell;
            var origin = new Vector2(Mathf.Floor((center.x - extent) / cell) * cell, Mathf.Floor((center.z - extent) / cell) * cell);
            // Example: a fountain of radius 1.5 has extent 1.6 and cell .125, so n = ceil(25.6) +
            // 2 = 28, a 28 by 28 texture spanning 3.5 m.
            int n = Mathf.CeilToInt(extent * 2f / cell) + 2;
            var d = new float[n * n];
            var wetCell = new bool[n * n];
            for (int z = 0; z < n; z++) for (int x = 0; x < n; x++)
            {
                var p = origin + new Vector2((x + .5f) * cell, (z + .5f) * cell);
                // Cells beyond the extent circle count as dry even where the predicate says wet.
                bool inside = wet(p) && (p - new Vector2(center.x, center.z)).sqrMagnitude < extent * extent;
                wetCell[x + z * n] = inside;
                // Wet cells start at 1e4 and dry ones at 0, so after Chamfer a wet cell holds
                // roughly its distance to the nearest dry cell centre.
                d[x + z * n] = inside ? 1e4f : 0f;
            }
            Chamfer(d, n, cell);
            var pixels = new Color32[n * n];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color32((byte)Mathf.RoundToInt(Mathf.Clamp01((d[i] - cell * .5f) / 4f) * 255f),
                    wetCell[i] ? (byte)255 : (byte)0, 0, 255);
            var distance = new Texture2D(n, n, TextureFormat.RGBA32, false, true)
            { name = "Water shore distance", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            distance.SetPixels32(pixels);
            distance.Apply(false, true);
            owned.Add(distance);
            var mat = new Material(shader) { name = "Clear painted water " + map };
            mat.SetTexture("_ShoreMap", distance);
            mat.SetTexture("_WaterPalette", palette);
            // Holds the grid's world x,z origin and its size in metres.
            mat.SetVector("_ShoreRect", new Vector4(origin.x, origin.y, n * cell, n * cell));
            float paletteRow; mat.SetTexture("_WaterPalette", PaletteFor(map, palette, out paletteRow));
            mat.SetFloat("_PaletteRow", paletteRow);
            mat.SetFloat("_TexelsPerMeter", 16f);
            mat.SetFloat("_Seed", 19 + (float)map * 31f);
            mat.SetFloat("_DepthScale", extent < 4f ? .3f : 1f);
            owned.Add(mat);
            return mat;
        }

        /// <summary>
        /// Two-pass chamfer distance: orthogonal neighbours cost step, diagonal ones step times the
        /// square root of 2, approximating Euclidean distance to the nearest zero cell; a grid with
        /// no zero keeps 1e4.
        /// </summary>
        static void Chamfer(float[] d, int n, float step)
        {
            float diag = step * 1.41421356f;
            for (int z = 0; z < n; z++) for (int x = 0; x < n; x++)
            {
                int i = x + z * n; float v = d[i];
                if (x > 0) v = Mathf.Min(v, d[i - 1] + step);
                if (z > 0) v = Mathf.Min(v, d[i - n] + step);
                if (x > 0 && z > 0) v = Mathf.Min(v, d[i - n - 1] + diag);
                if (x + 1 < n && z > 0) v = Mathf.Min(v, d[i - n + 1] + diag);
                d[i] = v;
            }
            // The backward pass takes right and next-row neighbours, so distances spread from
            // every direction, not just from the start corner.
            for (int z = n - 1; z >= 0; z--) for (int x = n - 1; x >= 0; x--)
            {
                int i = x + z * n; float v = d[i];
                if (x + 1 < n) v = Mathf.Min(v, d[i + 1] + step);
                if (z + 1 < n) v = Mathf.Min(v, d[i + n] + step);
                if (x + 1 < n && z + 1 < n) v = Mathf.Min(v, d[i + n + 1] + diag);
                if (x > 0 && z + 1 < n) v = Mathf.Min(v, d[i + n - 1] + diag);
                d[i] = v;
            }
        }

        public static Material Sea(MapId map, float extent, Material fallback)
        {
            if (!shader) shader = Shader.Find("Jalsafen/WaterPixel");
            Texture2D palette = ArtAssets.Texture("water_palette");
            if (!shader || !shader.isSupported || !palette) return fallback;
            const float cell = 0.5f;
            // The sea grid is centred on the world origin with 0.5 m cells; walkable cells are
            // zero, so the field measures distance out from land.
            var origin = new Vector2(Mathf.Floor(-extent / cell) * cell, Mathf.Floor(-extent / cell) * cell);
            int n = Mathf.CeilToInt(extent * 2f / cell) + 2;
            var d = new float[n * n];
            for (int z = 0; z < n; z++) for (int x = 0; x < n; x++)
                d[x + z * n] = World.Walkable(new Vector3(origin.x + (x + .5f) * cell, 0, origin.y + (z + .5f) * cell)) ? 0f : 1e4f;
            Chamfer(d, n, cell);
            // The stride matches the chosen format because LoadRawTextureData expects exactly its
            // byte layout: two bytes per texel for RG16, or four with blue 0 and alpha 255.
            bool halfShared = SystemInfo.SupportsTextureFormat(TextureFormat.RG16);
            int stride = halfShared ? 2 : 4;
            var bytes = new byte[n * n * stride];
            for (int i = 0; i < d.Length; i++)
            {
                // Red spans 8 m past the first quarter metre, matching _ShoreRange: 4.25 m from
                // land gives (4.25 - .25) / 8 = .5, byte 128; green is always 255.
                bytes[i * stride] = (byte)Mathf.RoundToInt(Mathf.Clamp01((d[i] - ShoreCell) / 8f) * 255f); bytes[i * stride + 1] = 255;
                if (!halfShared) bytes[i * stride + 3] = 255;
            }
            var distance = new Texture2D(n, n, halfShared ? TextureFormat.RG16 : TextureFormat.RGBA32, false, true)
            { name = "Sea shore distance", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            distance.LoadRawTextureData(bytes);
            distance.Apply(false, true);
            owned.Add(distance);
            var mat = new Material(shader) { name = "Painted sea " + map };
            mat.SetTexture("_ShoreMap", distance);
            mat.SetVector("_ShoreRect", new Vector4(origin.x, origin.y, n * cell, n * cell));
            mat.SetTexture("_WaterPalette", PaletteFor(map, palette, out float paletteRow));
            mat.SetFloat("_PaletteRow", paletteRow);
            mat.SetFloat("_TexelsPerMeter", 16f);
            mat.SetFloat("_Seed", 23 + (float)map * 37f);
            mat.SetFloat("_DepthScale", 1f);
            mat.SetFloat("_ShoreRange", 8f);
            mat.SetFloat("_AlphaFloor", 0.9f);
            mat.SetFloat("_FoamRings", map == MapId.SunkenMire ? 0f : 1f);
            owned.Add(mat);
            return mat;
        }

        static Texture PaletteFor(MapId map, Texture authored, out float row)
        {
            // Chooses one of four rows in the authored palette; maps not named here use row 0.
            int ai = map == MapId.StormspireHeights ? 3 : map == MapId.GloomrootHollow ? 2 : map == MapId.SunkenMire ? 1 : 0;
            string[] ramp = EnvLook.On("lakepal") ? RegionRamp(map) : null;
            // The row is the centre of band ai counted from the top: SunkenMire, ai 1, gives 1 -
            // 1.5 / 4 = .625.
            if (ramp == null) { row = 1f - ((ai + .5f) / 4f); return authored; }
            row = .5f;
            // The ramp is cached for one map at a time; a new map builds another while the old one
            // stays in owned until BeginRegion.
            if (rampTex && rampMap == map) return rampTex;
            rampTex = new Texture2D(4, 1, TextureFormat.RGBA32, false) { name = "Water ramp " + map, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            // Four colours, one per texel; row .5 is the middle of the single-row texture.
            for (int i = 0; i < 4; i++) rampTex.SetPixel(i, 0, Art.Hex(ramp[i]));
            rampTex.Apply(false, true);
            owned.Add(rampTex); rampMap = map; return rampTex;
        }
        static string[] RegionRamp(MapId map)
        {
            switch (map)
            {
                case MapId.AurumSanctum: return new[] { "9fe0c8", "46b5b0", "23738c", "fff0c8" };
                case MapId.SandsOfAeon: return new[] { "a0e4d0", "48b8b4", "1f7894", "fff4d8" };
                case MapId.FallenHeaven: return new[] { "c4ecf4", "84c8e8", "4a8ec8", "ffffff" };
                case MapId.ThornheartJungle: return new[] { "8fd0a8", "3f9e8c", "1f6266", "d8f0c0" };
                case MapId.TidewreckShoals: return new[] { "9ff2e2", "3fd0d0", "1a8fb0", "f0fffa" };
                case MapId.SleepingGiants: return new[] { "9cc8cc", "5a9cb4", "2f6488", "e8eee4" };
                case MapId.HollowcrownNecropolis: return new[] { "8fe0d6", "42a8a8", "1f5a6c", "ccfff4" };
                case MapId.PetalfallShrines: return new[] { "a6e8c8", "56c0a8", "26807e", "fbe8f0" };
                case MapId.MidnightCarnival: return new[] { "b4c0f4", "6c7ed8", "34408c", "f4ecff" };
                case MapId.StarweaveObservatory: return new[] { "a8b8f0", "5c70cc", "2a3480", "eef0ff" };
                default: return null;
            }
        }
    }

    /// <summary>The starting camp's waystone keeper. Turns to face a nearby player and greets them.</summary>
    public class Waykeeper : MonoBehaviour
    {
        public static Waykeeper I;
        public static readonly int[] MinLevel = {1, 9, 15, 22, 30, 36, 42, 50, 58, 68, 78, 88, 98, 108, 118, 128, 138, 148, 158, 168, 178, 193, 208, 223};
        /// <summary>
        /// lastNear starts far in the past so the first approach always greets.
        /// </summary>
        float lastNear = -100f; public string line = "";
        NpcAppearance appearance;
        Transform model;
        static readonly string[] greet = {"The stones remember every road. Where to, traveller?", "Frost, fire or fen - the waystones hum for you.", "Mind the rift, hero. It is hungrier tonight.", "Back again? The roads missed you."};
        /// <summary>
        /// The newest keeper becomes I; the model sits on its own child so turning it leaves the
        /// station built on the root in place.
        /// </summary>
        public static void Spawn(Vector3 p, Transform parent)
        {
            var go = new GameObject("Waykeeper"); go.transform.SetParent(parent, false); go.transform.position = p;
            var k = go.AddComponent<Waykeeper>(); I = k;
            k.model = new GameObject("Model").transform;
            k.model.SetParent(go.transform, false);
            k.appearance = NpcAppearance.BuildWaykeeper(k.model);
            k.appearance.BuildStation(go.transform);
        }
        /// <summary>
        /// Seconds the current line stays up, set to 5 on each greeting and counted down in Update.
        /// </summary>
        public float lineT;
        void Update()
        {
            float now = Time.time; var p = Player.I;
            if (!p || !model) return;
            var toP = p.Pos - transform.position; toP.y = 0f;
            // Distance is horizontal only, and a dead player never counts as near.
            bool near = toP.magnitude < 7f && !p.dead;
            // The .01 test keeps LookRotation off a zero vector when the player stands on the
            // keeper; otherwise the model returns to a fixed yaw of 180 degrees.
            var want = near && toP.sqrMagnitude > .01f
                ? Quaternion.LookRotation(toP)
                : Quaternion.Euler(0f, 180f, 0f);
            if (appearance) appearance.TurnModel(model, want, Time.deltaTime);
            else model.rotation = Quaternion.RotateTowards(model.rotation, want, 240f * Time.deltaTime);
            // Since lastNear refreshes every frame the player is near, a new greeting needs more
            // than 25 s away, not 25 s of standing nearby.
            if (near && now - lastNear > 25f)
            {
                line = greet[Random.Range(0, greet.Length)]; lineT = 5f;
                if (appearance) appearance.Greet();
            }
            if (near) lastNear = now;
            if (lineT > 0) lineT -= Time.deltaTime;
        }
        public void SetConversation(bool active)
        {
            if (appearance) appearance.SetConversation(active);
        }
        void OnDestroy() { if (I == this) I = null; }
    }
}
