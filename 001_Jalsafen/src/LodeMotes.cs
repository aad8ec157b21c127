/*
 * Turns the deaths of qualifying enemies into motes, small glowing particles that LodeWorks either
 * stores or that go into a fixed pool of 256 slots and fly to a recipient. Queue picks each mote's
 * target through Route, or the local hero, and through StarWins. Tick advances the pool each
 * frame, re-picks targets that have vanished, lets owned enemies intercept, and calls Deliver on
 * arrival. All drawing shares one 48-quad mesh that Init builds lazily: DrawMote fills the vertex
 * and colour arrays, and Tick then uploads them. Clear deactivates every slot, and Tick calls it
 * whenever the rule is off.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public static class LodeMotes
    {
        /// <summary>
        /// Mote is a value type, so Tick copies a slot, edits the copy and writes it back. A star
        /// mote flies to the boss star and is never delivered. mint marks a mote bound for a Player
        /// and picks its colour.
        /// </summary>
        struct Mote { public Vector3 pos, origin, last; public Unit target; public Enemy ignore; public float age, delay; public bool active, mint, heroOnly, star; }
        static readonly Mote[] pool = new Mote[256];
        /// <summary>
        /// Scans all 256 slots on every read.
        /// </summary>
        public static int ActiveCount { get { int c = 0; for (int i = 0; i < pool.Length; i++) if (pool[i].active) c++; return c; } }
        /// <summary>
        /// Holds 48 quads of four vertices each; a drawn mote uses four quads (16 vertices), so at
        /// most 12 motes fit.
        /// </summary>
        static readonly Vector3[] vertices = new Vector3[48 * 4];
        static readonly Vector2[] uv = new Vector2[48 * 4];
        static readonly Color[] colours = new Color[48 * 4];
        static readonly int[] indices = new int[48 * 6];
        static Mesh mesh; static Material mat; static bool ready;

        /// <summary>When an allied monster dies, its motes are stored by a nearby works or else released.</summary>
        public static void OnDeath(Enemy e, bool credit)
        {
            if (!LodeRule.On || !e || e.illusion || e.soulMode != SoulMode.None || e.LodeSuppressMotes || LodeRule.Demagnetized(e)) return;
            int w = LodeRule.Weight(e);
            // Rare enemies give a flat 6 and monoliths a flat 4. Otherwise weight sets the base:
            // weight 3 gives 2, and an elite, ascended enemy of that weight gives 2+2+3 = 7.
            int mote = e.rare ? 6 : e.kind == EnemyKind.WanderingMonolith || e.kind == EnemyKind.LodeMonolith ? 4 : w <= 2 ? 1 : w <= 4 ? 2 : 3;
            if (!e.rare && e.kind != EnemyKind.WanderingMonolith && e.kind != EnemyKind.LodeMonolith)
                mote += (e.elite ? 2 : 0) + (e.lodeAscended ? 3 : 0);
            // The kill is credited before the storage check, so it counts whether the motes are
            // stored or released.
            if (credit && Player.I) Player.I.LodeKill();
            LodeRule.Death(e);
            // Shared puppets are never stored locally.
            if (!(Net.LodeShared && e.puppet) && LodeWorks.StoreMotes(e.Pos, mote)) return;
            // Passing the dying enemy as ignore keeps Route from choosing it. Ring-out deaths wait
            // 0.8 s before flying instead of 0.35 s.
            Release(e.Pos + Vector3.up * 0.65f, mote, e, LodeRule.WasRingOut(e) ? 0.8f : 0.35f);
        }
        /// <summary>Releases motes that fly to the recipient chosen by Route, or to the star when it wins.</summary>
        public static void Release(Vector3 at, int count, Enemy ignore = null, float delay = 0.35f) { Queue(at, count, ignore, delay, false); }
        public static void ReleaseToHero(Vector3 at, int count) { Queue(at, count, null, 0.35f, true); }
        static void Queue(Vector3 at, int count, Enemy ignore, float delay, bool heroOnly)
        {
            if (!LodeRule.On || count <= 0) return;
            for (int i = 0; i < count; i++)
            {
                int slot = -1;
                // Each mote repeats this linear search for a free slot.
                for (int j = 0; j < pool.Length; j++) if (!pool[j].active) { slot = j; break; }
                Unit target = heroOnly ? LocalHero() : Route(at, ignore);
                bool star = !heroOnly && StarWins(at, target);
                // With a full pool, the mote is delivered at once.
                if (!target && !star) continue;
                // Motes bound for the star are dropped, not delivered, when no slot is free.
                if (slot < 0) { if (!star) Deliver(target); continue; }
                // Successive motes step 2.399963 rad around the point at radius 0.2 and rise 0.06
                // each; the third (i=2) starts at about 4.8 rad, 0.12 up.
                float a = i * 2.399963f; Vector3 start = at + new Vector3(Mathf.Cos(a) * 0.2f, 0.06f * i, Mathf.Sin(a) * 0.2f);
                pool[slot] = new Mote { pos = start, last = start, origin = at, ignore = ignore, target = target, delay = delay, active = true, mint = !star && target is Player, heroOnly = heroOnly, star = star };
            }
        }

        static Player LocalHero()
        {
            Player p = Player.I;
            return p && !p.dead && !p.ghost ? p : null;
        }

        static bool StarWins(Vector3 at, Unit best)
        {
            // The star competes only on LodestarReaches while it is active and within 14 units
            // (196 = 14²).
            if (World.Map != MapId.LodestarReaches || !Boss.LodeStarActive) return false;
            float toStar = (Boss.LodeStarPosition - at).sqrMagnitude;
            if (toStar > 196f) return false;
            if (!best) return true;
            // The star has a fixed weight of 14; when inverted, lighter wins. Against a player the
            // star needs strictly better weight. Against an enemy of equal weight the nearer one
            // wins: an enemy of weight 14 at 8 units loses to a star at 5.
            int wb = LodeRule.Weight(best), ws = 14;
            bool starBetter = Enemy.LodeInverted(at) ? ws < wb : ws > wb;
            if (best is Player) return starBetter;
            return starBetter || (ws == wb && toStar < (best.Pos - at).sqrMagnitude);
        }

        public static Unit SelectRecipient(Vector3 at, Enemy ignore = null) => Route(at, ignore);

        static Unit Route(Vector3 at, Enemy ignore)
        {
            Player p = Player.I; if (!p || p.dead || p.ghost) return null;
            // The radius comes from config, defaults to 14 and is clamped to 6..24; it applies
            // only on LodestarReaches.
            float r = LiveConfig.F("lode.moteR", 14f, 6f, 24f), r2 = r * r;
            float pd2 = (p.Pos - at).sqrMagnitude;
            if (World.Map != MapId.LodestarReaches)
                return pd2 <= 196f ? p : null;
            bool inv = Enemy.LodeInverted(at);
            // A Lodestar player also qualifies out to 18 units (324 = 18²), beyond the usual
            // radius.
            Unit best = pd2 <= r2 || (p.Lodestar && pd2 <= 324f) ? p : null;
            // Without a player, the starting weight is -1, or int.MaxValue when inverted, so any
            // receiving enemy beats it.
            int bw = best ? LodeRule.Weight(p) : inv ? int.MaxValue : -1;
            float bd = best ? pd2 : float.MaxValue;
            for (int i = 0; i < Enemy.Active.Count; i++)
            {
                Enemy e = Enemy.Active[i]; if (e == ignore || !LodeRule.CanReceive(e)) continue;
                float d2 = (e.Pos - at).sqrMagnitude; if (d2 > r2) continue;
                int w = LodeRule.Weight(e);
                // Heavier wins, or lighter when inverted. On equal weight a nearer enemy replaces
                // the current best, but never a player.
                if ((inv ? w < bw : w > bw) || (w == bw && !(best is Player) && d2 < bd)) { best = e; bw = w; bd = d2; }
            }
            return best;
        }
        static void Deliver(Unit target)
        {
            // A mote whose target is missing or dead is lost.
            if (!target || target.dead) return;
            if (target is Player p)
            {
                // Only the local hero gains ascent.
                if (p == Player.I && !p.ghost) p.AddAscent(1);
                return;
            }
            Enemy e = target as Enemy;
            if (!LodeRule.Owned(e) || !LodeRule.CanReceive(e)) return;
            // An enemy that does not accept the mote takes one point of burden instead.
            if (!e.ReceiveLodeMote()) LodeRule.AddBurden(e, 1);
        }
        /// <summary>Moves active motes, delivers arrivals and draws up to twelve motes as four camera-facing quads each.</summary>
        public static void Tick(float dt)
        {
            if (!LodeRule.On) { Clear(); return; }
            if (World.Map != MapId.LodestarReaches) LodeRule.Tick(dt);
            // Caps drawn motes at MoteQuads/4, clamped to 1..12: 48 quads allow 12 motes and 24
            // allow 6.
            int n = 0, cap = Mathf.Clamp(LodeQuality.MoteQuads / 4, 1, 12);
            for (int i = 0; i < pool.Length; i++)
            {
                if (!pool[i].active) continue;
                Mote m = pool[i]; m.age += dt; m.last = m.pos;
                if ((m.star && !Boss.LodeStarActive) || (!m.star && (!m.target || m.target.dead)))
                {
                    // Re-routing uses the mote's origin, not its current position, so the choice
                    // matches the one made at release.
                    m.target = m.heroOnly ? LocalHero() : Route(m.origin, m.ignore);
                    m.star = !m.heroOnly && StarWins(m.origin, m.target);
                    m.mint = !m.star && m.target is Player;
                }
                // Motes expire after 30 s for hero-only and 8 s otherwise, and vanish without
                // delivery.
                if ((!m.star && !m.target) || m.age > (m.heroOnly ? 30 : 8)) { pool[i].active = false; continue; }
                if (m.age > m.delay)
                {
                    // An owned enemy may intercept a mote passing close by.
                    if (World.Map == MapId.LodestarReaches && !m.heroOnly)
                        for (int k = 0; k < Enemy.Active.Count; k++)
                        {
                            Enemy owned = Enemy.Active[k];
                            if (!LodeRule.Owned(owned) || !owned.LodeInterceptMote(m.origin)) continue;
                            // Interception radius is 1.5 units (2.25 = 1.5²); the first matching
                            // owned enemy in the list takes the mote.
                            if ((owned.Pos - m.pos).sqrMagnitude <= 2.25f) { m.target = owned; m.star = false; break; }
                        }
                    Vector3 end = (m.star ? Boss.LodeStarPosition : m.target.Pos) + Vector3.up * 0.8f;
                    // Moves at 12 units/s toward a point 0.8 above the target. Arrival is within
                    // about 0.28 units (0.08 squared).
                    m.pos = Vector3.MoveTowards(m.pos, end, 12f * dt);
                    if ((m.pos - end).sqrMagnitude < 0.08f) { if (!m.star) Deliver(m.target); pool[i].active = false; continue; }
                }
                else m.pos.y += Mathf.Sin(m.age * 8f) * dt * 0.3f;
                // Only surviving motes are written back; the branches above that drop a mote clear
                // the slot directly.
                pool[i] = m;
                // Init runs only when a mote is drawn, so until then ready stays false and nothing
                // is uploaded.
                if (n < cap) { Init(); DrawMote(m, n++); }
            }
            if (!ready) return;
            // Quads past the drawn motes are made transparent rather than shrinking the mesh; n*16
            // is the first unused vertex.
            for (int i = n * 16; i < colours.Length; i++) colours[i] = Color.clear;
            mesh.vertices = vertices;
            mesh.colors = colours;
            // Vertices are in world space, so wide bounds around the player keep the mesh from
            // being culled.
            mesh.bounds = new Bounds(Player.I ? Player.I.Pos : Vector3.zero, Vector3.one * 180f);
            if (n > 0) Graphics.DrawMesh(mesh, Matrix4x4.identity, mat, 0, null, 0, null, UnityEngine.Rendering.ShadowCastingMode.Off, false);
        }

        static void Init()
        {
            if (ready) return;
            ready = true;
            mesh = new Mesh { name = "LodeMotes48Quads" };
            // UVs and indices are set once here; each frame only vertices and colours change.
            mesh.MarkDynamic();
            for (int i = 0; i < 48; i++)
            {
                int v = i * 4, t = i * 6;
                uv[v] = new Vector2(0, 0); uv[v + 1] = new Vector2(1, 0); uv[v + 2] = new Vector2(1, 1); uv[v + 3] = new Vector2(0, 1);
                indices[t] = v; indices[t + 1] = v + 1; indices[t + 2] = v + 2; indices[t + 3] = v; indices[t + 4] = v + 2; indices[t + 5] = v + 3;
            }
            mesh.vertices = vertices; mesh.uv = uv; mesh.triangles = indices;
            mat = FxArt.Mat(FxArt.Star, true, 4f, .7f, 1.4f, 1f, .45f, 0f, false);
            mat.SetFloat("_UseVColor", 1);
        }

        static void DrawMote(Mote m, int slot)
        {
            Camera cam = PixelCamera.I ? PixelCamera.I.cam : Camera.main;
            Vector3 right = cam ? cam.transform.right : Vector3.right, up = cam ? cam.transform.up : Vector3.up;
            Color c = m.mint ? LodeKit.Mint : LodeKit.Pink;
            // The trail runs back along this tick's movement; when the mote is nearly still, the
            // trail points downward.
            Vector3 flow = (m.pos - m.last); if (flow.sqrMagnitude < .001f) flow = Vector3.down * .08f;
            for (int k = 0; k < 4; k++)
            {
                int v = slot * 16 + k * 4;
                // Quad sizes run 0.14, 0.0765, 0.063 and 0.0495, spaced 0.13 apart. Their alpha
                // runs 1, 0.78, 0.56 and 0.34.
                float s = k == 0 ? .14f : .09f * (1f - k * .15f); Vector3 p = m.pos - flow.normalized * (k * .13f);
                Vector3 r = right * s, u = up * s;
                vertices[v] = p - r - u; vertices[v + 1] = p + r - u; vertices[v + 2] = p + r + u; vertices[v + 3] = p - r + u;
                Color q = c; q.a = 1f - k * .22f;
                for (int j = 0; j < 4; j++) colours[v + j] = q;
            }
        }

        public static void Clear() { for (int i = 0; i < pool.Length; i++) pool[i].active = false; }
    }
}
