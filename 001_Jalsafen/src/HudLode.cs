/*
 * Draws a lodestar HUD overlay with immediate-mode GUI and keeps a generic queue of timed notices.
 * `HudLode.Draw` runs only in the repaint pass. It lays out ascent pips beside the chips position,
 * a shard hint, and the lodestar countdown. It also projects markers onto the screen through
 * `PixelCamera`: a star over the player, chevrons over the four plumbs, and burden dots over
 * nearby known enemies. `HudNoticeQueue10` takes notices through `Enqueue`, then uses `Tick` to
 * count shown time and promote the highest-priority pending entry. A 30-second memory of recent
 * keys blocks repeats.
 */
using UnityEngine;

namespace Jalsafen
{
    public static class HudLode
    {
        static readonly Color mint = new Color(.36f, 1f, .69f), pink = new Color(1f, .36f, .78f), navy = new Color(.035f, .055f, .09f, .88f);
        /// <summary>
        /// Cached countdown strings indexed by whole seconds, so a repaint does not allocate a new
        /// string each frame; the clamp to 31 below keeps the index inside the 32 slots.
        /// </summary>
        static readonly string[] seconds = new string[32];
        static Texture2D dashRing;
        /// <summary>
        /// Restores `GUI.color` after drawing so the tint does not leak into later GUI calls.
        /// </summary>
        static void Box(Rect r, Color c) { var old = GUI.color; GUI.color = c; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = old; }
        public static void Draw(Player p, float chipsX, float chipsY)
        {
            // Layout and input events skip drawing; boxes are painted only during `Repaint`.
            if (!p || p.ghost || p.dead || !LodeRule.On || Event.current.type != EventType.Repaint) return;
            float x = chipsX - 45f, y = chipsY - 22f;
            Box(new Rect(x - 5, y - 4, 100, 18), navy);
            // Five pips, of which the first `p.ascent` are mint; with ascent 3, pips 0 to 2 are
            // lit. Each pip is a wide bar crossed by a tall bar, spaced 19 pixels, so five span 89
            // pixels inside the 100-wide backing box.
            for (int i = 0; i < 5; i++)
            {
                var c = i < p.ascent ? mint : new Color(.2f, .3f, .34f);
                Box(new Rect(x + i * 19, y, 13, 6), c);
                Box(new Rect(x + i * 19 + 3, y - 3, 7, 12), c);
            }
            if (LodeWorks.HasShardHint(p))
                PixelFont.Draw(chipsX, y - 44, Loc.T("Compass Shard nearby"), 1.2f, new Color(.77f, .71f, 1f), true, true, true);
            if (p.Lodestar)
            {
                // Rounds up and then clamps, so 4.2 seconds shows "5", a negative value shows "0",
                // and anything above 31 shows "31".
                int remaining = Mathf.Clamp(Mathf.CeilToInt(p.LodeCrownRemaining), 0, 31);
                if (seconds[remaining] == null) seconds[remaining] = remaining.ToString();
                PixelFont.Draw(chipsX - 10, y - 22, Loc.T("LODESTAR"), 1.4f, mint, true, true, true);
                PixelFont.Draw(chipsX + 60, y - 22, seconds[remaining], 1.4f, mint, true, true, true);
                DrawWorld(p.Pos + Vector3.up * (p.height + .4f), mint, true);
                if (TouchControls.Active)
                    for (int i = 0; i < TouchControls.Buttons.Count; i++)
                    {
                        var b = TouchControls.Buttons[i];
                        // Rings only dash buttons, with a half-width of the button radius plus 6
                        // around its centre `b.c`.
                        if (b.b == TouchControls.B.Dash)
                        {
                            float size = b.r + 6;
                            DrawDashRing(new Rect(b.c.x - size, b.c.y - size, size * 2, size * 2));
                        }
                    }
            }
            // Reads exactly four plumb slots; empty or dead slots are skipped.
            for (int i = 0; i < 4; i++)
            {
                var e = LodeField.Plumbs[i];
                if (e && !e.dead) DrawWorld(e.Pos + Vector3.up * (e.height + .3f), pink, false);
            }
            var cam = PixelCamera.I ? PixelCamera.I.cam : null;
            if (!cam) return;
            for (int i = 0; i < Enemy.Active.Count; i++)
            {
                var e = Enemy.Active[i];
                // Skips unknown enemies, enemies without burden, and any farther than 20 units,
                // since 400 is 20 squared.
                if (!LodeRule.Known(e) || e.lodeBurden <= 0 || (e.Pos - p.Pos).sqrMagnitude > 400f) continue;
                var s = cam.WorldToScreenPoint(e.Pos + Vector3.up * .08f);
                // A non-positive depth means the point is behind the camera.
                if (s.z <= 0f) continue;
                // Screen points start at the bottom left while GUI space starts at the top left,
                // hence the Y flip; the inverse GUI matrix then undoes any GUI scaling.
                var g = GUI.matrix.inverse.MultiplyPoint3x4(new Vector3(s.x, Screen.height - s.y, 0f));
                // Centres the dots on the enemy: with burden 3 the row starts at g.x − 7.5, giving
                // 3-pixel dots on a 5-pixel pitch.
                for (int j = 0; j < e.lodeBurden; j++) Box(new Rect(g.x - e.lodeBurden * 5 * .5f + j * 5, g.y, 3, 3), pink);
                if (e.lodeAscended) DrawWorld(e.Pos + Vector3.up * (e.height + .3f), pink, true);
            }
        }
        /// <summary>
        /// Builds the ring texture once, on first use, and reuses it afterward.
        /// </summary>
        static void DrawDashRing(Rect rect)
        {
            if (!dashRing)
            {
                var pixels = new Color32[64 * 64];
                for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
                {
                    // Distance from the centre of a 64-pixel grid; opaque only in a 3-pixel band
                    // at the outer edge.
                    float r = new Vector2(x - 31.5f, y - 31.5f).magnitude;
                    pixels[y * 64 + x] = new Color32(255, 255, 255, r >= 28.5f && r <= 31.5f ? (byte)255 : (byte)0);
                }
                dashRing = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "LodestarDashRing", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                // Uploads the pixels and marks the texture non-readable, which drops its CPU-side
                // copy.
                dashRing.SetPixels32(pixels); dashRing.Apply(false, true);
            }
            var old = GUI.color; GUI.color = mint; GUI.DrawTexture(rect, dashRing); GUI.color = old;
        }
        static void DrawWorld(Vector3 pos, Color c, bool star)
        {
            var cam = PixelCamera.I ? PixelCamera.I.cam : null;
            if (!cam) return;
            var s = cam.WorldToScreenPoint(pos);
            if (s.z <= 0f) return;
            var p = GUI.matrix.inverse.MultiplyPoint3x4(new Vector3(s.x, Screen.height - s.y, 0f));
            // A star is a plus sign with a square centre; otherwise three narrowing bars form a
            // downward pointer.
            if (star) { Box(new Rect(p.x - 1, p.y - 7, 2, 14), c); Box(new Rect(p.x - 7, p.y - 1, 14, 2), c); Box(new Rect(p.x - 3, p.y - 3, 6, 6), c); }
            else { Box(new Rect(p.x - 5, p.y - 2, 10, 2), c); Box(new Rect(p.x - 3, p.y, 6, 2), c); Box(new Rect(p.x - 1, p.y + 2, 2, 2), c); }
        }
    }
    /// <summary>Fixed-lifetime local HUD notices with tiny bounded replay memory. Priorities and scopes insulate callers from one another.</summary>
    public sealed class HudNoticeQueue10<T>
    {
        /// <summary>
        /// `visible` accumulates seconds actually shown; an `expires` of 0 means a pending entry
        /// never times out.
        /// </summary>
        public sealed class Entry { public string key, group; public T payload; public int priority, scope; public float duration, visible; public double expires; }
        readonly System.Collections.Generic.List<Entry> pending = new System.Collections.Generic.List<Entry>(Capacity);
        readonly System.Collections.Generic.List<Seen> recent = new System.Collections.Generic.List<Seen>(SeenCapacity);
        /// <summary>
        /// −1 means no tick has happened yet, so the first `Tick` adds no time.
        /// </summary>
        double previous = -1;
        Entry current;
        bool previouslyVisible;
        public Entry Current { get { return current; } }
        public int PendingCount { get { return pending.Count; } }
        public int RetainedKeyCount { get { return recent.Count; } }
        public void Clear() { pending.Clear(); recent.Clear(); current = null; previous = -1; previouslyVisible = false; }
        /// <summary>
        /// Resets the timing baseline so the next `Tick` yields zero delta and hidden time is not
        /// counted.
        /// </summary>
        public void Suspend(double now) { previous = now; previouslyVisible = false; }
        /// <summary>
        /// Returns without removing anything; among equal priorities the earliest pending entry
        /// wins.
        /// </summary>
        public Entry Peek()
        {
            if (current != null) return current;
            if (pending.Count == 0) return null;
            int best = 0;
            for (int i = 1; i < pending.Count; i++) if (pending[i].priority > pending[best].priority) best = i;
            return pending[best];
        }
        public void SetScope(int scope)
        {
            // A negative scope is global and survives scope changes; scoped entries that do not
            // match the new scope are dropped.
            for (int i = pending.Count - 1; i >= 0; i--) if (pending[i].scope >= 0 && pending[i].scope != scope) pending.RemoveAt(i);
            if (current != null && current.scope >= 0 && current.scope != scope) current = null;
        }
        void Prune(double now)
        {
            for (int i = recent.Count - 1; i >= 0; i--) if (now - recent[i].at > SeenWindow) recent.RemoveAt(i);
            for (int i = pending.Count - 1; i >= 0; i--) if (pending[i].expires > 0 && now > pending[i].expires) pending.RemoveAt(i);
        }
        public bool Enqueue(string key, T payload, int priority, float duration, double now, string group = null, int scope = -1, double pendingLifetime = 0)
        {
            // Keys are unique per scope, so the same key may queue again under a different scope.
            if (string.IsNullOrEmpty(key) || duration <= 0) return false;
            Prune(now);
            if (current != null && current.key == key && current.scope == scope) return false;
            for (int i = 0; i < pending.Count; i++) if (pending[i].key == key && pending[i].scope == scope) return false;
            // Recent memory blocks a replay of a key for up to 30 seconds, even after it has been
            // shown.
            for (int i = 0; i < recent.Count; i++) if (recent[i].key == key && recent[i].scope == scope) return false;
            Entry match = null;
            // A matching group merges the notices: the newer key and payload replace the old ones,
            // priority keeps the higher value, and duration is left unchanged.
            if (!string.IsNullOrEmpty(group))
            {
                if (current != null && current.group == group && current.scope == scope) match = current;
                for (int i = 0; match == null && i < pending.Count; i++) if (pending[i].group == group && pending[i].scope == scope) match = pending[i];
            }
            if (match != null)
            {
                match.key = key; match.payload = payload; match.priority = System.Math.Max(match.priority, priority);
                // The current entry is already showing, so its pending expiry is left alone.
                if (match != current) match.expires = pendingLifetime > 0 ? now + pendingLifetime : 0;
            }
            else
            {
                // When the queue is full, the lowest priority is evicted; a newcomer with strictly
                // lower priority is refused, while one with equal priority replaces it.
                if (pending.Count >= Capacity)
                {
                    int lowest = 0;
                    for (int i = 1; i < pending.Count; i++) if (pending[i].priority < pending[lowest].priority) lowest = i;
                    if (priority < pending[lowest].priority) return false;
                    pending.RemoveAt(lowest);
                }
                pending.Add(new Entry { key = key, group = group, payload = payload, priority = priority, duration = duration,
                    scope = scope, expires = pendingLifetime > 0 ? now + pendingLifetime : 0 });
            }
            // Caps memory at 48 keys by dropping the oldest.
            if (recent.Count >= SeenCapacity) recent.RemoveAt(0);
            recent.Add(new Seen { key = key, scope = scope, at = now });
            return true;
        }
        public void Tick(double now, bool visible)
        {
            // Time counts only when this tick and the previous one were both visible, and a
            // backwards clock clamps to zero; visible ticks at 10.0 and 10.5 add 0.5 seconds.
            double delta = previous >= 0 && previouslyVisible && visible ? System.Math.Max(0, now - previous) : 0; previous = now; previouslyVisible = visible; Prune(now);
            if (!visible) return;
            if (current != null)
            {
                current.visible += (float)delta;
                // A finished notice frees the slot, so the next one is promoted in this same tick.
                if (current.visible >= current.duration) current = null;
            }
            if (current != null || pending.Count == 0) return;
            int best = 0;
            for (int i = 1; i < pending.Count; i++) if (pending[i].priority > pending[best].priority) best = i;
            current = pending[best]; pending.RemoveAt(best);
        }
        const int Capacity = 12, SeenCapacity = 48; const double SeenWindow = 30; struct Seen { public string key; public int scope; public double at; }
    }
}
