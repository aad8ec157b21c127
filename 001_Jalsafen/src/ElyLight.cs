/*
 * Keeps Elysium light sources in a fixed table of 96 slots, answers whether a point is lit, and
 * picks up to eight nearby lights each frame for a global shader array. Callers hold integer
 * handles that pack a slot index with a generation counter, so a handle goes stale once its slot
 * is freed. Halo radii from remote players arrive through OnHero and are kept in a separate list
 * of 32, pruned against Net.Remotes. Tick rebuilds Visual from the slots, the local halo set by
 * SetLocalHalo and the remote halos, then uploads only when something changed. Clear empties every
 * table when the map is left or reloaded.
 */
using UnityEngine;

namespace Jalsafen
{
    public static class ElyLight
    {
        /// <summary>
        /// Cap stays below 128 because handles store the slot index in their low 7 bits.
        /// </summary>
        const int Cap = 96, RemoteCap = 32, VisualCap = 8;
        struct Slot { public ElyLightSrc s; public bool used; public int gen; }
        static readonly Slot[] slots = new Slot[Cap];
        /// <summary>
        /// Remote halo state for one player id: r is the scaled radius, u a value that counts down
        /// from time at, s and o are stored as given.
        /// </summary>
        struct Remote{ public string id; public float r; public int s; public int o; public float u, at; }
        static readonly Remote[] remotes = new Remote[RemoteCap];
        static int remoteCount;
        /// <summary>
        /// Index 0 is reserved for the local hero halo; indexes 1 and up hold the nearest other
        /// lights, sorted by distance.
        /// </summary>
        public static readonly Vector4[] Visual = new Vector4[VisualCap];
        static readonly Vector4[] uploaded = new Vector4[VisualCap];
        static int lightsId = -1;
        public static int VisualCount { get; private set; }
        public static int UploadCount { get; private set; }
        public static int LoadSerial { get; private set; }

        /// <summary>
        /// Returns -1 when not on Elysium or when all 96 slots are in use.
        /// </summary>
        public static int Add(ElyLightSrc src)
        {
            if (World.Map != MapId.Elysium) return -1;
            for (int i = 0; i < Cap; i++) if (!slots[i].used)
            {
                // A lane needs a usable direction. It is flattened to the ground plane, a near-zero
                // one is replaced by forward, and it is normalised, because Contains treats dir as a
                // unit XZ vector.
                if (src.lane) src.dir.y = 0f;
                if (src.lane && src.dir.sqrMagnitude < 0.000001f) src.dir = Vector3.forward;
                if (src.lane) src.dir.Normalize();
                // Radius and length are clamped on entry, so Contains and the visual upload never
                // see negative or huge shapes.
                src.radius = Mathf.Clamp(src.radius, 0f, 40f);
                src.length = Mathf.Clamp(src.length, 0f, 60f);
                // The generation is bumped on every reuse and masked to 23 bits, so the shifted
                // handle stays a positive int.
                slots[i].s = src; slots[i].used = true; slots[i].gen = (slots[i].gen + 1) & 0x7fffff;
                // Example: slot 5 on its third use gives (3 << 7) | 5 = 389.
                return (slots[i].gen << 7) | i;
            }
            return -1;
        }
        /// <summary>
        /// Decodes a handle back to its slot. It returns -1 for negative ids, freed slots and ids
        /// whose generation no longer matches, so stale handles make every setter a no-op.
        /// </summary>
        static int Index(int id)
        {
            if (id < 0) return -1;
            int i = id & 127;
            return i < Cap && slots[i].used && slots[i].gen == (id >> 7) ? i : -1;
        }
        public static void Remove(int id)
        {
            // Clearing owner drops the reference to the carrier object; the generation is left
            // alone until the next Add reuses the slot.
            int i = Index(id); if (i >= 0) { slots[i].used = false; slots[i].s.owner = null; }
        }
        public static void SetRadius(int id, float r)
        {
            int i = Index(id); if (i >= 0) slots[i].s.radius = Mathf.Clamp(r, 0f, 40f);
        }
        public static void Move(int id, Vector3 p)
        {
            int i = Index(id); if (i >= 0) slots[i].s.pos = p;
        }
        public static void SetUntil(int id, double until)
        {
            int i = Index(id); if (i >= 0) slots[i].s.until = until;
        }
        public static bool Exists(int id) { return Index(id) >= 0; }
        public static int Count
        {
            // Counts used slots by scanning all 96 on every call.
            get { int n = 0; for (int i = 0; i < Cap; i++) if (slots[i].used) n++; return n; }
        }

        static Unit heroUnit;
        static Vector3 heroPos;
        static float heroR, heroDraw;
        static bool heroActive, heroVisible;
        public static void SetLocalHalo(Unit hero, Vector3 pos, float radius, float draw, bool active, bool visible)
        {
            heroUnit = hero;
            heroPos = pos;
            heroR = Mathf.Clamp(radius, 0f, 3.5f);
            heroDraw = Mathf.Clamp(draw, -1.5f, 3.5f);
            // A zero radius after clamping turns the halo off for InLight, but heroVisible and
            // heroDraw still control whether it is drawn.
            heroActive = active && heroR > 0f;
            heroVisible = visible;
        }
        public static float LocalHaloRadius { get { return heroActive ? heroR : 0f; } }

        /// <summary>
        /// Ignores empty ids, non-finite radii and the local player's own id.
        /// </summary>
        public static void OnHero(string id, float r, int s, int o, float u)
        {
            if (string.IsNullOrEmpty(id) || float.IsNaN(r) || float.IsInfinity(r)) return;
            if (Net.I && id == Net.MyId) return;
            int k = -1; for (int i = 0; i < remoteCount; i++) if (remotes[i].id == id) { k = i; break; }
            // A new id first tries Sweep to free entries for departed players; if the list is
            // still full, the update is dropped.
            if (k < 0) { if (remoteCount >= RemoteCap) { Sweep(); if (remoteCount >= RemoteCap) return; } k = remoteCount++; remotes[k].id = id; }
            // The incoming range 0 to 175 maps to 0 to 3.5, the same cap as the local halo; for
            // example 100 becomes 2.0.
            remotes[k].r = Mathf.Clamp(r, 0f, 175f) * 0.02f;
            remotes[k].s = Mathf.Clamp(s, 0, 3);
            remotes[k].o = o; remotes[k].u = Mathf.Clamp(float.IsNaN(u) ? 0f : u, 0f, 20f); remotes[k].at = Time.unscaledTime;
        }
        public static bool RemoteState(string id, out float radius, out int s, out int o, out float u)
        {
            for (int i = 0; i < remoteCount; i++) if (remotes[i].id == id)
            { radius = remotes[i].r; s = remotes[i].s; o = remotes[i].o; u = Mathf.Max(0f, remotes[i].u - (Time.unscaledTime - remotes[i].at)); return true; }
            radius = 0f; s = 0; o = 0; u = 0f; return false;
        }
        /// <summary>
        /// Walks backwards so the entry swapped in from the end has already been checked; list
        /// order is not preserved.
        /// </summary>
        static void Sweep()
        {
            for (int i = remoteCount - 1; i >= 0; i--)
            {
                RemotePlayer r;
                if (!Net.Remotes.TryGetValue(remotes[i].id, out r) || !r)
                    { remotes[i] = remotes[remoteCount - 1]; remotes[remoteCount - 1] = default(Remote); remoteCount--; }
            }
        }

        /// <summary>
        /// A from or until of zero means no bound on that side; a source carried by a ghost player
        /// counts as dark.
        /// </summary>
        static bool Live(ref ElyLightSrc s, double now)
        {
            if (s.from > 0d && now < s.from) return false;
            if (s.until > 0d && now >= s.until) return false;
            if (s.carried && s.owner is Player && ((Player)s.owner).ghost) return false;
            return s.radius > 0f;
        }
        /// <summary>
        /// Distances are measured on the XZ plane only, so height never affects containment.
        /// </summary>
        static bool Contains(ref ElyLightSrc s, Vector3 p)
        {
            float dx = p.x - s.pos.x, dz = p.z - s.pos.z;
            if (!s.lane) return dx * dx + dz * dz <= s.radius * s.radius;
            // Forward distance along the lane; points behind the start or past length are outside.
            float f = dx * s.dir.x + dz * s.dir.z;
            if (f < 0f || f > s.length) return false;
            // Lateral offset from the 2D cross product, so the lane is a strip 2 × radius wide.
            // Example: dir (0,0,1), point offset (1,0,5), length 10, radius 2 gives f = 5 and lat
            // = 1, which is inside.
            float lat = dx * s.dir.z - dz * s.dir.x;
            return lat * lat <= s.radius * s.radius;
        }
        /// <summary>
        /// A placed source wins at once. A carried source is held as a fallback while the loop
        /// keeps looking for a placed one. Halos report kind 0 and sourceId -1.
        /// </summary>
        public static bool InLight(Vector3 p, out int kind, out int sourceId)
        {
            kind = 0; sourceId = -1; double now = ElyClock.Now();
            bool rule = !LiveConfig.Off("elylight");
            bool carriedOnly = false;
            for (int i = 0; i < Cap; i++) if (slots[i].used && Live(ref slots[i].s, now) && Contains(ref slots[i].s, p))
            {
                if (!slots[i].s.carried) { kind = (int)slots[i].s.kind; sourceId = (slots[i].gen << 7) | i; return true; }
                if (rule && !carriedOnly)
                { carriedOnly = true; kind = (int)slots[i].s.kind; sourceId = (slots[i].gen << 7) | i; }
            }
            if (carriedOnly) return true;
            // With the elylight config switched off, only placed sources count: carried lights and
            // both kinds of halo are ignored.
            if (!rule) return false;
            if (heroActive && Flat2(p, heroPos) <= heroR * heroR) { kind = 0; sourceId = -1; return true; }
            if (RemoteHalo(p)) { kind = 0; sourceId = -1; return true; }
            return false;
        }
        public static bool InPlacedLight(Vector3 p)
        {
            double now = ElyClock.Now();
            for (int i = 0; i < Cap; i++) if (slots[i].used && !slots[i].s.carried
                && Live(ref slots[i].s, now) && Contains(ref slots[i].s, p)) return true;
            return false;
        }
        /// <summary>
        /// Returns the kind of the best-scoring placed source at p, or -1 when none scores above 0.
        /// </summary>
        public static int RefillKindAt(Vector3 p)
        {
            double now = ElyClock.Now(); int best = -1, score = 0;
            for (int i = 0; i < Cap; i++) if (slots[i].used && !slots[i].s.carried
                && Live(ref slots[i].s, now) && Contains(ref slots[i].s, p))
            {
                ElyLightKind k = slots[i].s.kind;
                int v = k == ElyLightKind.Lantern || k == ElyLightKind.Camp ? 2
                    : (k == ElyLightKind.Statue || k == ElyLightKind.Parade || k == ElyLightKind.DoorPlaza) ? 1 : 0;
                // A strict comparison means a tie keeps the lowest slot, and kinds scoring 0 are
                // never returned.
                if (v > score) { score = v; best = (int)k; }
            }
            return best;
        }
        public static bool InLantern(Vector3 p)
        {
            double now = ElyClock.Now();
            for (int i = 0; i < Cap; i++) if (slots[i].used && slots[i].s.kind == ElyLightKind.Lantern
                && Live(ref slots[i].s, now) && Contains(ref slots[i].s, p)) return true;
            return false;
        }
        /// <summary>
        /// Lane sources are skipped, and the result is capped at 3.5 to match the halo radius
        /// range.
        /// </summary>
        public static float LargestCarried(Unit owner)
        {
            if (!owner) return 0f;
            double now = ElyClock.Now(); float best = 0f;
            for (int i = 0; i < Cap; i++) if (slots[i].used && slots[i].s.carried && slots[i].s.owner == (Object)owner
                && !slots[i].s.lane && Live(ref slots[i].s, now)) best = Mathf.Max(best, slots[i].s.radius);
            return Mathf.Min(3.5f, best);
        }
        static readonly int[] bestIdx = new int[VisualCap]; static readonly float[] bestD = new float[VisualCap]; static readonly Vector4[] bestV = new Vector4[VisualCap];
        static float Flat2(Vector3 a, Vector3 b) { float x = a.x - b.x, z = a.z - b.z; return x * x + z * z; }
        static bool RemoteHalo(Vector3 p)
        {
            if (remoteCount == 0 || !Net.ElyShared) return false;
            double now = ElyClock.Now();
            for (int i = 0; i < remoteCount; i++)
            {
                float r = remotes[i].r; if (r <= 0f) continue;
                RemotePlayer rp; if (!Net.Remotes.TryGetValue(remotes[i].id, out rp) || !rp || rp.dead) continue;
                Vector3 c = rp.Pos; if (Flat2(p, c) > r * r) continue;
                // A remote halo lights p only when ElyClock reports night at that player's current
                // position.
                if (ElyClock.NightAt(c, now)) return true;
            }
            return false;
        }
        /// <summary>
        /// Maps light kinds to the codes written in the w component of each Visual entry.
        /// </summary>
        static int VisualKind(ElyLightKind k)
        {
            switch (k)
            {
                case ElyLightKind.HeroHalo: return 0;
                case ElyLightKind.Lantern: return 1;
                case ElyLightKind.Camp: return 3;
                default: return 2;
            }
        }
        public static int VisualLimit
        {
            get
            {
                int tier = LodeQuality.Tier;
                // Tier 3 and above allows 2 lights; tier 2, or a PhoneHeat level of 2 or more,
                // allows 4; otherwise 8.
                int limit = tier >= 3 ? 2 : (tier >= 2 || PhoneHeat.Level >= 2 ? 4 : VisualCap);
                // The live setting can only lower the limit. Example: tier 2 with ely.lights at 6
                // gives min(4, 6) = 4.
                return Mathf.Clamp(Mathf.Min(limit, Mathf.RoundToInt(LiveConfig.F("ely.lights", VisualCap, 2f, 8f))), 2, VisualCap);
            }
        }
        /// <summary>
        /// Insertion sort into bestD/bestV that keeps the limit - 1 nearest candidates in ascending
        /// distance, leaving room for the halo in Visual[0].
        /// </summary>
        static void Consider(Vector4 v, float d, int limit, ref int n)
        {
            int maxOthers = limit - 1; if (maxOthers <= 0) return;
            int i;
            if (n < maxOthers)
            {
                i = n++;
                while (i > 0 && bestD[i - 1] > d) { bestD[i] = bestD[i - 1]; bestV[i] = bestV[i - 1]; i--; }
                bestD[i] = d; bestV[i] = v; return;
            }
            // When the list is full, a candidate no closer than the current farthest is dropped;
            // otherwise it overwrites the farthest and shifts into place. Example with 3 places:
            // [1,4,9] plus 2 becomes [1,2,4].
            if (d >= bestD[n - 1]) return;
            i = n - 1;
            while (i > 0 && bestD[i - 1] > d) { bestD[i] = bestD[i - 1]; bestV[i] = bestV[i - 1]; i--; }
            bestD[i] = d; bestV[i] = v;
        }
        public static void Tick(float dt)
        {
            if (World.Map != MapId.Elysium) return;
            int limit = VisualLimit;
            // Distances are measured from the hero halo position when a hero unit is set,
            // otherwise from the local player, or from the origin if neither exists.
            Vector3 center = heroUnit ? heroPos : (Player.I ? Player.I.Pos : Vector3.zero);
            double now = ElyClock.Now();
            for (int i = 0; i < VisualCap; i++) Visual[i] = Vector4.zero;
            bool rule = ElyRule.On;
            if (rule && heroVisible && heroDraw != 0f) Visual[0] = new Vector4(heroPos.x, heroPos.z, heroDraw, 0f);
            int n = 0;
            if (rule)
            {
                // Lane sources are never drawn, and lights carried by the current hero unit are
                // left out.
                for (int i = 0; i < Cap; i++) if (slots[i].used && !slots[i].s.lane && Live(ref slots[i].s, now)
                    && (!slots[i].s.carried || slots[i].s.owner != heroUnit || !heroUnit))
                {
                    // 1600 is 40 squared, so only lights within 40 units on the XZ plane are
                    // drawn.
                    float d = Flat2(slots[i].s.pos, center); if (d > 1600f) continue;
                    Consider(new Vector4(slots[i].s.pos.x, slots[i].s.pos.z, slots[i].s.radius, VisualKind(slots[i].s.kind)),
                             d, limit, ref n);
                }
                if (remoteCount > 0 && Net.ElyShared)
                {
                    float t = ElyClock.TAt(now);
                    // Remote halos are drawn only while the clock value is in [975, 1740).
                    bool emitting = t >= 975f && t < 1740f;
                    for (int i = 0; i < remoteCount && emitting; i++)
                    {
                        RemotePlayer rp; if (!Net.Remotes.TryGetValue(remotes[i].id, out rp) || !rp || rp.dead) continue;
                        Vector3 p = rp.Pos; float d = Flat2(p, center); if (d > 1600f) continue;
                        // A remote with zero radius is still drawn, with radius -1.2.
                        float r = remotes[i].r > 0 ? remotes[i].r : -1.2f;
                        Consider(new Vector4(p.x, p.z, r, 0), d, limit, ref n);
                    }
                }
            }
            for (int i = 0; i < n; i++) Visual[i + 1] = bestV[i];
            // Once any other light is present, the count includes slot 0 even when no halo was
            // written there.
            VisualCount = n > 0 ? n + 1 : (Visual[0].z != 0f ? 1 : 0);
            Upload(false);
            // Every 64th frame, remote entries for players no longer in Net.Remotes are pruned.
            if (remoteCount > 0 && (Time.frameCount & 63) == 0) Sweep();
        }
        static bool everUploaded;
        static void Upload(bool force)
        {
            bool changed = force || !everUploaded;
            // Skips the shader call when all eight entries match what was last uploaded.
            for (int i = 0; !changed && i < VisualCap; i++) if (Visual[i] != uploaded[i]) changed = true;
            if (!changed) return;
            if (lightsId < 0) lightsId = Shader.PropertyToID("_ElyLights");
            // Visual is copied into uploaded first, so later edits to Visual show up as a change
            // on the next comparison.
            for (int i = 0; i < VisualCap; i++) uploaded[i] = Visual[i]; Shader.SetGlobalVectorArray(lightsId, uploaded);
            everUploaded = true; UploadCount++;
        }
        /// <summary>
        /// Leaves Elysium through the player first while still on that map, then resets the rule
        /// state, slots, remote list and halo.
        /// </summary>
        public static void Clear()
        {
            if (World.Map == MapId.Elysium && Player.I) Player.I.ElyLeave();
            ElyRule.Clear();
            // Slot generations are kept, so handles issued before Clear stay invalid after it.
            for (int i = 0; i < Cap; i++) { slots[i].used = false; slots[i].s.owner = null; }
            for (int i = 0; i < remoteCount; i++) remotes[i] = default(Remote);
            remoteCount = 0; heroUnit = null; heroActive = heroVisible = false; heroR = heroDraw = 0f;
            for (int i = 0; i < VisualCap; i++) Visual[i] = Vector4.zero; VisualCount = 0;
            // Forces an upload of the zeroed array so the shader stops drawing the old lights, and
            // LoadSerial marks the reset.
            if (everUploaded) Upload(true);
            LoadSerial++;
        }
    }
}
