/*
 * Lays short-lived strips of scorched ground along a heading on the Elysium map, each drawn as up
 * to sixteen flat quad segments. A track starts either locally through Lay, which can also
 * broadcast it, or from a received prop packet through OnRemote; both feed Add. Add fills one of
 * eight slots, creating the shared instance, mesh, material and segment objects on first use
 * through Ensure. Update then grows, fades and expires each slot, hides segments standing in
 * light, and damages the local player every half second while they stand on an unlit segment.
 */
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// Elysium Ruewheel fire tracks. Fixed-size rectangles aimed along the spin heading, fed from one
    /// net prop packet. They are short-lived and bounded.
    /// </summary>
    public sealed class BrinkTracks : MonoBehaviour
    {
        /// <summary>
        /// Prop type id this class registers its receive handler under and stamps on outgoing
        /// packets.
        /// </summary>
        public const int PropType = 12;
        const int MaxTracks = 8;
        const int Segs = 16;
        /// <summary>
        /// Single shared instance; it owns the slot and segment arrays that the static methods
        /// write into.
        /// </summary>
        static BrinkTracks I;
        static Mesh quad;
        static Material mat;

        /// <summary>
        /// Registers OnRemote as the handler for packets of PropType once the scene has loaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Wire()
        {
            ElyWorks.RegisterProp(PropType, OnRemote);
        }

        public static void Warm() { }

        /// <summary>
        /// Packet values are whole numbers, so radius carries the width in half units: a width of
        /// 1.5 is sent as 3 and turns back into 1.5 here, then is clamped to 1 to 2.5. Length is
        /// capped at 16 and seconds at 4.
        /// </summary>
        static void OnRemote(int owner, Vector3 p, float angle, int length, int radius, int seconds)
        {
            if (World.Map != MapId.Elysium || length <= 0 || seconds <= 0) return;
            Enemy src;
            Enemy.ByNet.TryGetValue(owner, out src);
            // Damage scaling comes from the source only when it is a Ruewheel; any other or
            // unknown owner gives a fallback of 0.
            if (src && src.kind != EnemyKind.Ruewheel) src = null;
            // Rebuilds the heading from a yaw in degrees. An angle of 90 gives (1, 0, 0), the
            // reverse of the Atan2 in Lay.
            Vector3 d = Quaternion.Euler(0, angle, 0) * Vector3.forward;
            Add(owner, src, p, d, Mathf.Min(16f, length), Mathf.Clamp(radius * 0.5f, 1f, 2.5f),
                Mathf.Min(4f, seconds));
        }

        public static void Lay(Enemy owner, Vector3 o, Vector3 d, float len, float width, float secs, bool send)
        {
            if (!owner || World.Map != MapId.Elysium) return;
            d.y = 0;
            // A heading with almost no horizontal part can't be normalized into a direction, so
            // the track is dropped.
            if (d.sqrMagnitude < 0.0001f) return;
            d.Normalize();
            o.y = 0;
            Add(owner.netId, owner, o, d, len, width, secs);
            // Tracks are broadcast only when asked and when the owner has a network id. Seconds
            // are rounded up, so 2.3 s goes out as 3.
            if (send && owner.netId != 0)
            {
                float ang = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                Net.SendElyProp(owner.netId, PropType, o, ang,
                    Mathf.RoundToInt(len), Mathf.RoundToInt(width / 0.5f), Mathf.CeilToInt(secs));
            }
        }

        static void Add(int ownerId, Enemy src, Vector3 o, Vector3 d, float len, float width, float secs)
        {
            if (!Ensure()) return;
            float now = Time.time;
            // One track per owner; otherwise a free or expired slot, else the oldest slot goes.
            int i = -1;
            if (ownerId != 0)
                for (int n = 0; n < MaxTracks; n++) if (I.tracks[n].on && I.tracks[n].owner == ownerId) { i = n; break; }
            if (i < 0)
            {
                float oldest = float.MaxValue;
                for (int n = 0; n < MaxTracks; n++)
                {
                    if (!I.tracks[n].on || now >= I.tracks[n].until) { i = n; break; }
                    // With all eight slots live, this keeps the smallest born time, so the oldest
                    // track is overwritten.
                    if (I.tracks[n].born < oldest) { oldest = I.tracks[n].born; i = n; }
                }
            }
            if (i < 0) return;
            o.y = 0;
            d.y = 0;
            d.Normalize();
            float fala = src ? src.dmg * 0.25f : 0f;
            I.tracks[i] = new Track
            {
                on = true, owner = ownerId, o = o, d = d,
                len = Mathf.Clamp(len, 1f, 16f), w = width,
                born = now, until = now + Mathf.Clamp(secs, 0.5f, 4f),
                fallback = fala, nextTick = now + 0.5f, nextLight = now,
            };
            float ang = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            // One segment per started unit of length: a length of 6.5 gives 7 segments of about
            // 0.93 each, and anything over 16 is split into 16.
            int active = Mathf.Clamp(Mathf.CeilToInt(I.tracks[i].len), 1, Segs);
            float seglen = I.tracks[i].len / active;
            for (int s = 0; s < Segs; s++)
            {
                Transform t = I.seg[i * Segs + s];
                if (!t) continue;
                bool on = s < active;
                // Light state is cleared so the new track counts as unlit until Update next
                // samples the light.
                I.litSeg[i * Segs + s] = false;
                if (!on)
                {
                    if (t.gameObject.activeSelf) t.gameObject.SetActive(false);
                    continue;
                }
                // Each segment is centred in its share of the length and raised a little more than
                // the one before, so ends that overlap never sit at the same height.
                t.position = o + d * (seglen * (s + 0.5f)) + Vector3.up * (0.04f + s * 0.0004f);
                t.rotation = Quaternion.Euler(0, ang, 0);
                t.localScale = new Vector3(width, 1f, 0.001f);
                // Segments are left hidden here; Update reveals them as the track grows.
                t.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Returns false, and nothing is built, off Elysium or while WorldGen.DynRoot is missing.
        /// The mesh and material are static and are reused when a new instance is built.
        /// </summary>
        static bool Ensure()
        {
            if (I) return true;
            if (World.Map != MapId.Elysium || !WorldGen.DynRoot) return false;
            var go = new GameObject("ElyFireTracks");
            go.transform.SetParent(WorldGen.DynRoot, false);
            I = go.AddComponent<BrinkTracks>();
            if (!quad)
            {
                MeshBuilder mb = new MeshBuilder();
                Vector3 a = new Vector3(-0.5f, 0, 0.5f), b = new Vector3(0.5f, 0, 0.5f),
                    c = new Vector3(0.5f, 0, -0.5f), dD = new Vector3(-0.5f, 0, -0.5f);
                mb.QuadUV(a, b, c, dD, new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0), new Vector2(0, 0));
                // The second face repeats the quad with reversed winding, so the segment shows
                // from both sides.
                mb.QuadUV(dD, c, b, a, new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1));
                quad = mb.Build("elyFireTrackSeg");
            }
            if (!mat)
            {
                // Scorched ground with molten seams and dark rims.
                Color crust = Art.Hex("3a2e30"), hot = Art.Hex("ff8a2a"), rim = Art.Hex("1a1214");
                var t = Art.MakeTex("ely_firetrack_crust", Segs, Segs, (x, y) =>
                {
                    // The first and last texture columns form the dark rim.
                    if (x == 0 || x == Segs - 1)
                        return new Color(rim.r, rim.g, rim.b, 0.35f);
                    // Hashing the pixel coordinates gives a fixed pattern: hash values below 48
                    // out of 256 mark a seam, and columns 5 and 10 are seams for three of every
                    // four values.
                    uint h = (uint)(x * 374761393 + y * 668265263);
                    h = (h ^ (h >> 13)) * 1274126177u;
                    h ^= h >> 16;
                    bool seam = (h & 255) < 48 || ((x == 5 || x == 10) && (h & 3) != 0);
                    Color col = seam ? hot : crust;
                    return new Color(col.r, col.g, col.b, seam ? 0.35f : 0.30f);
                }, false);
                mat = Art.NewFadeMat("white", Color.white, false);
                // The texture is set under both the _BaseMap and _MainTex property names, covering
                // shaders that read either one.
                mat.SetTexture("_BaseMap", t);
                mat.SetTexture("_MainTex", t);
                mat.name = "ElyFireTrackCrust";
            }
            for (int i = 0; i < MaxTracks * Segs; i++)
            {
                GameObject s = Art.MeshObject("track", quad, mat, go.transform, Vector3.zero, false);
                var rd = s.GetComponent<MeshRenderer>();
                rd.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rd.receiveShadows = false;
                s.SetActive(false);
                // Segment objects are stored as slot times Segs plus segment index; all
                // per-segment arrays use this layout.
                I.seg[i] = s.transform;
            }
            return true;
        }

        void Update()
        {
            if (World.Map != MapId.Elysium) return;
            float now = Time.time;
            Player pl = Player.I;
            for (int i = 0; i < MaxTracks; i++)
            {
                if (!tracks[i].on) continue;
                // Track is a struct, so t is a copy; changes must be written through tracks[i].
                Track t = tracks[i];
                int active = Mathf.Clamp(Mathf.CeilToInt(t.len), 1, Segs);
                if (now >= t.until)
                {
                    tracks[i].on = false;
                    for (int s = 0; s < Segs; s++)
                    {
                        Transform g = seg[i * Segs + s];
                        if (g && g.gameObject.activeSelf) g.gameObject.SetActive(false);
                    }
                    continue;
                }
                // The player counts as near within 45 units of the track midpoint. Light sampling
                // and damage run only while near.
                bool near = pl && (pl.Pos - (t.o + t.d * (t.len * 0.5f))).sqrMagnitude < 45f * 45f;
                if (near && now >= t.nextLight)
                {
                    tracks[i].nextLight = now + 0.25f;
                    float seglen = t.len / active;
                    for (int s = 0; s < active; s++)
                        litSeg[i * Segs + s] = ElyRule.On && ElyLight.InLight(t.o + t.d * (seglen * (s + 0.5f)), out _, out _);
                }
                // The track grows over 0.2 s: at 0.1 s with 8 segments, grow × active is 4, so
                // segments 0 to 3 show. Over the last 0.6 s the width shrinks toward a fifth of
                // its full size.
                float grow = Mathf.Clamp01((now - t.born) / 0.2f);
                float fade = Mathf.Clamp01((t.until - now) / 0.6f);
                for (int s = 0; s < active; s++)
                {
                    Transform g = seg[i * Segs + s];
                    if (!g) continue;
                    bool light = litSeg[i * Segs + s];
                    bool on = !light && grow * active > s;
                    if (g.gameObject.activeSelf != on) g.gameObject.SetActive(on);
                    // Depth is stretched 2% past the segment length so neighbouring segments
                    // overlap.
                    if (on) g.localScale = new Vector3(t.w * Mathf.Lerp(0.2f, 1f, fade), 1f, t.len / active * 1.02f);
                }
                // The first damage tick comes 0.5 s after the track is laid, then one every 0.5 s.
                if (now >= t.nextTick)
                {
                    tracks[i].nextTick = now + 0.5f;
                    if (pl && !pl.dead && !pl.ghost)
                    {
                        if (near && ElyRule.On)
                        {
                            Vector3 rel = pl.Pos - t.o;
                            rel.y = 0;
                            float along = Vector3.Dot(rel, t.d);
                            // Up crossed with the heading gives the sideways axis. The hit zone is
                            // the track's half width plus half the player radius.
                            float across = Vector3.Dot(rel, Vector3.Cross(Vector3.up, t.d));
                            if (along >= 0 && along <= t.len && Mathf.Abs(across) <= t.w * 0.5f + pl.radius * 0.5f)
                            {
                                // Picks the segment under the player: with a length of 8 and 8
                                // segments, along = 3.7 gives segment 3. A lit segment deals no
                                // damage.
                                int s = Mathf.Clamp(Mathf.FloorToInt(along / (t.len / active)), 0, active - 1);
                                if (!litSeg[i * Segs + s])
                                {
                                    Enemy owner;
                                    Enemy.ByNet.TryGetValue(t.owner, out owner);
                                    // The owner may already be gone from Enemy.ByNet, so the
                                    // stored fallback is passed along with it.
                                    Hit h = Enemy.BrinkTrackTick(owner, pl, t.fallback);
                                    if (h.amount > 0) pl.Damage(h);
                                }
                            }
                        }
                    }
                }
            }
        }

        public static int Live
        {
            get
            {
                if (!(bool)I) return 0;
                int n = 0;
                for (int i = 0; i < MaxTracks; i++)
                    if (I.tracks[i].on && Time.time < I.tracks[i].until) n++;
                return n;
            }
        }

        readonly Track[] tracks = new Track[MaxTracks];
        readonly Transform[] seg = new Transform[MaxTracks * Segs];
        readonly bool[] litSeg = new bool[MaxTracks * Segs];

        struct Track
        {
            public bool on;
            public int owner;
            public Vector3 o, d;
            public float len, w, born, until, fallback, nextTick, nextLight;
        }
    }
}
