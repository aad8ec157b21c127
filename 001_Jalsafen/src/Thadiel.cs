/*
 * Spawns and drives a shadow copy of the player and builds two small point-filtered pixel-art
 * textures. ShadowClone.Spawn places the clone, builds its rig and draws the spawn effects. The
 * caller then assigns owner. Each frame Update counts down life, removes the clone when its
 * conditions are met and turns it toward the aim point. MirrorStrike and MirrorLunge replay the
 * player's attacks and hand every hit to the DuelistKit passed in. The two static classes each
 * fill a Color32 array in code and upload it once as a non-mipmapped texture.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    // A shadow twin of the player: it mirrors the player's swings with its own
    // hitbox, and the player's Lunge with a lunge of its own. It is removed with
    // its owner, or once expired while the owner is a ghost or no longer a duelist.
    public class ShadowClone : MonoBehaviour
    {
        /// <summary>
        /// Seconds left; it keeps dropping below zero, and only the Update conditions remove the
        /// clone.
        /// </summary>
        public float life;
        public Player owner;      // the clone dies with its owner
        HumanoidRig rig;
        static readonly Color C = new Color(0.55f, 0.3f, 1f);

        /// <summary>
        /// The from point feeds only the spark trail; owner is left unset, so until a caller
        /// assigns it the clone is removed one second after life runs out.
        /// </summary>
        public static ShadowClone Spawn(Vector3 from, Vector3 to, HumanoidStyle st, float life)
        {
            var go = new GameObject("LivingShadow");
            go.transform.position = to;
            var sc = go.AddComponent<ShadowClone>();
            sc.life = life;
            sc.rig = HumanoidRig.Build(go.transform, st);
            // a trail of sparks from where the dash started to where the clone stands
            for (int i = 0; i <= 8; i++)
                Fx.Magic(Vector3.Lerp(from, to, i / 8f) + Vector3.up, C, 2, 0.2f, 0.1f, 0.1f);
            ImpactFlash.Spawn(to + Vector3.up, C, 1.2f, 0.12f, false);
            return sc;
        }

        void Update()
        {
            // Two removal cases: owner was assigned but its Unity object is now destroyed (a
            // non-null reference that tests false), or life is under -1 while the owner is
            // missing, a ghost or not using a DuelistKit.
            life -= Time.deltaTime;
            // gone with a destroyed owner, or once expired while the owner is missing, a ghost or no longer a duelist
            if ((!ReferenceEquals(owner, null) && !owner) || (life < -1f && (!owner || owner.ghost || !(owner.kit is DuelistKit))))
            { Destroy(gameObject); return; }
            if (Random.value < 0.5f)
                Fx.Magic(transform.position + Vector3.up * Random.Range(0.2f, 1.6f), C, 1, 0.25f, 0.4f, 0.08f);
            // face where the player aims so its strikes have direction
            var p = owner ? owner : Player.I;
            // Falls back to Player.I when owner is unset or destroyed, so an unowned clone still
            // turns toward the player's aim.
            if (p)
            {
                var tgt = p.aimPoint - transform.position; tgt.y = 0;
                // Skips turning when the aim point is within about 0.22 units horizontally, where
                // LookRotation would be unstable; 900 degrees per second makes the turn nearly
                // instant.
                if (tgt.sqrMagnitude > 0.05f)
                    transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(tgt), 900 * Time.deltaTime);
            }
        }

        // mirror the player's own stroke, heavy or light; the hit itself is dealt through the DuelistKit
        public void MirrorStrike(Vector3 aimPoint, bool heavy, DuelistKit kit)
        {
            // The aim direction is flattened to the ground plane. An aim point within 0.1 units
            // falls back to the current facing, so Normalize never sees a zero vector.
            var d = aimPoint - transform.position; d.y = 0;
            if (d.sqrMagnitude < 0.01f) d = transform.forward;
            d.Normalize();
            transform.rotation = Quaternion.LookRotation(d);
            rig.Play(Pose.Slash, 0.16f, Random.value < 0.5f ? 1f : -1f, -1f);
            SlashFx.Spawn(transform.position + d * 0.3f, d, heavy ? 2.6f : 2.2f, 120, C,
                          Random.value < 0.5f ? 1f : -1f, 0.14f);
            // Heavy strokes pass larger values to CloneHit than light ones, and the light hit
            // value (2.3) differs from the light effect size (2.2).
            kit.CloneHit(transform.position, d, heavy ? 2.6f : 2.3f, heavy ? 0.8f : 0.4f, heavy);
        }

        // mirror the player's Lunge: a short forward dash with a stab
        public void MirrorLunge(Vector3 aimPoint, DuelistKit kit)
        {
            StartCoroutine(LungeRoutine(aimPoint, kit));
        }
        IEnumerator LungeRoutine(Vector3 aimPoint, DuelistKit kit)
        {
            // Unlike MirrorStrike, an aim point within 0.1 units cancels the lunge entirely.
            var d = aimPoint - transform.position; d.y = 0;
            if (d.sqrMagnitude < 0.01f) yield break;
            d.Normalize();
            transform.rotation = Quaternion.LookRotation(d);
            rig.Play(Pose.Thrust, 0.2f, 1f, -1f);          // a forward stab
            var start = transform.position;
            const float dur = 0.16f;
            var hit = new HashSet<Unit>();
            // The dash covers up to 6 units in 0.16 s. The loop stops once t reaches 0.16, so the
            // last step falls short: at 60 fps the final t is about 0.15, giving about 5.6 units.
            for (float t = 0; t < dur; t += Time.deltaTime)
            {
                var p = start + d * 6f * (t / dur);
                // Checks the next position before moving, so a wall leaves the clone at its last
                // free point.
                if (World.Blocked(p, 0.3f)) break;
                transform.position = p;
                Fx.Magic(p + Vector3.up, C, 2, 0.2f, 0.1f, 0.1f);
                foreach (var u in Combat.InRange(p, Team.Player, 1.2f))
                    if (hit.Add(u)) kit.CloneHit(u, d, 0.7f, true);
                yield return null;
            }
        }
    }

    /// <summary>
    /// Builds a 36×36 copper crescent texture. Shade outlines it, adds highlights and bands, and
    /// Create adds a small diamond inset.
    /// </summary>
    internal static class EclipseCopperMoonPixels
    {
        const int Size = 36;
        static readonly Color32 Ink = Art.Hex("211327"), DarkCopper = Art.Hex("643646"),
            Copper = Art.Hex("a9544a"), RoseCopper = Art.Hex("d97e59"),
            PolishedCopper = Art.Hex("ec9c66"), CopperLight = Art.Hex("ffc58b"), Glint = Art.Hex("ffe4ae");
        // a disc minus an offset disc leaves the crescent
        static bool Crescent(int x, int y)
        {
            // Doubling the coordinates keeps the half-pixel disc centres in integers. A pixel is
            // inside when it lies in the first ellipse and outside the second, offset one.
            int ox = 2 * x - 33, oy = 2 * y - 33, nx = 2 * x - 46, ny = 2 * y - 45;
            return ox * ox * 16 + oy * oy * 15 <= 13700 && nx * nx * 15 + ny * ny * 16 > 8500;
        }
        static Color32 Shade(int x, int y)
        {
            // A pixel with any of its four neighbours outside the shape becomes the Ink outline.
            // The next tests look two pixels away to light edges on one side and darken the top
            // edge.
            if (!Crescent(x - 1, y) || !Crescent(x + 1, y) || !Crescent(x, y - 1) || !Crescent(x, y + 1)) return Ink;
            if (!Crescent(x - 2, y + 1) && y >= 13) return y < 19 ? CopperLight : Glint;
            if (!Crescent(x + 2, y + 1)) return y < 15 ? PolishedCopper : CopperLight;
            if (!Crescent(x, y - 2)) return DarkCopper;
            // Interior pixels that reach no edge test are split into tone bands by these diagonal
            // line tests.
            if (y + x / 2 >= 26) return x > 9 ? PolishedCopper : CopperLight;
            if (y - x >= 3) return PolishedCopper;
            return y <= 6 || (y + x >= 35 && y < 12) ? Copper : RoseCopper;
        }
        internal static Texture2D Create()
        {
            var pixels = new Color32[Size * Size];
            // Pixels outside the crescent stay at default Color32, fully transparent. Array row y
            // is used directly, unlike the crown's flipped rows.
            for (int y = 0; y < Size; y++) for (int x = 0; x < Size; x++)
                if (Crescent(x, y)) pixels[y * Size + x] = Shade(x, y);
            // Paints a diamond of Manhattan radius 3 centred on (20, 8), clipped to the crescent.
            // The outer ring gets one colour, and the inner cells split into two colours by the dx
            // + dy diagonal.
            for (int dy = -3; dy <= 3; dy++) for (int dx = -3; dx <= 3; dx++)
            {
                int d = Mathf.Abs(dx) + Mathf.Abs(dy), x = 20 + dx, y = 8 + dy;
                if (d <= 3 && Crescent(x, y))
                    pixels[y * Size + x] = d == 3 ? Art.Hex("4e2735") : (dx + dy > 0 ? Art.Hex("d68cf2") : Art.Hex("804ea9"));
            }
            pixels[9 * Size + 20] = Art.Hex("fce3ff");
            var t = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = "Eclipse / Copper Moon", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            // Apply(false, true) skips mipmaps and drops the CPU-side pixel copy, so the texture
            // cannot be read or edited afterwards.
            t.SetPixels32(pixels); t.Apply(false, true); return t;
        }
    }

    // the cracked crown image, drawn as filled polygons plus a few single pixels
    internal static class EclipseCrackedCrownPixels
    {
        const int Size = 40;
        internal static Texture2D Create()
        {
            var pixels = new Color32[Size * Size];
            // Points are flat x,y pairs in top-down image coordinates. Each call overwrites pixels
            // from earlier calls, so call order sets the layering.
            void Fill(string hex, int[] points)
            {   // even-odd test of each pixel centre against the polygon; rows are flipped
                Color32 c = Art.Hex(hex);
                for (int y = 0; y < Size; y++)
                    for (int x = 0; x < Size; x++)
                    {
                        bool inside = false;
                        // j trails i by one vertex, starting at the last pair, so the closing edge
                        // is included.
                        for (int i = 0, j = points.Length - 2; i < points.Length; j = i, i += 2)
                        {
                            float yi = points[i + 1], yj = points[j + 1], py = y + 0.5f;
                            // Only edges that straddle the row centre count. Each crossing to the
                            // right of the pixel centre toggles inside, so an odd count means the
                            // pixel is filled.
                            if (yi > py != yj > py)
                            {
                                float cross = points[i] + (points[j] - points[i]) * (py - yi) / (yj - yi);
                                if (x + 0.5f < cross) inside = !inside;
                            }
                        }
                        // Image row y goes to array row Size-1-y because Texture2D rows start at
                        // the bottom.
                        if (inside) pixels[(Size - 1 - y) * Size + x] = c;
                    }
            }
            // Uses the same row flip as Fill, so single-pixel touch-ups line up with the polygons.
            void Paint(int x, int y, string hex) { pixels[(Size - 1 - y) * Size + x] = Art.Hex(hex); }
            Fill("161021", new[] { 6, 16, 19, 12, 34, 16, 34, 29, 29, 34, 20, 38, 11, 34, 6, 29 });
            Fill("713c4c", new[] { 8, 18, 20, 14, 32, 18, 32, 28, 28, 33, 20, 36, 12, 32, 8, 27 });
            Fill("49335c", new[] { 10, 19, 20, 16, 30, 19, 30, 29, 27, 32, 20, 34, 13, 31, 10, 27 });
            Fill("30213e", new[] { 20, 16, 30, 19, 30, 29, 27, 32, 20, 34, 17, 30 });
            Fill("c78655", new[] { 8, 24, 10, 27, 13, 31, 20, 34, 20, 36, 12, 32, 8, 27 });
            Fill("8360a2", new[] { 13, 28, 19, 29, 18, 31, 15, 31 });
            // Everything from here on is drawn over the shapes above, so later polygons cover
            // earlier ones where they overlap.
            Fill("221123", new[] { 3, 9, 6, 7, 13, 13, 18, 4, 21, 3, 27, 12, 34, 7, 37, 9, 33, 25, 33, 29, 28, 31, 12, 31, 7, 28, 7, 24 });
            Fill("ae5837", new[] { 5, 9, 13, 16, 20, 5, 27, 15, 35, 9, 31, 24, 31, 28, 27, 29, 12, 29, 9, 27, 9, 24 });
            Fill("efad50", new[] { 6, 10, 13, 16, 20, 5, 26, 15, 34, 10, 30, 23, 10, 23 });
            Fill("ffd97a", new[] { 6, 10, 13, 16, 16, 13, 14, 21, 10, 22 });
            Fill("ffdf89", new[] { 20, 5, 21, 10, 17, 18, 15, 19, 17, 11 });
            Fill("c6763b", new[] { 22, 10, 26, 16, 33, 12, 30, 20, 24, 22, 21, 18 });
            Fill("ffc465", new[] { 29, 17, 34, 10, 31, 19, 27, 22, 24, 22 });
            Fill("84412f", new[] { 9, 24, 14, 25, 29, 25, 31, 24, 31, 28, 26, 29, 13, 29, 9, 27 });
            Fill("f8bb62", new[] { 9, 23, 13, 24, 27, 24, 31, 23, 31, 25, 26, 27, 13, 27, 9, 25 });
            Fill("ffe8a0", new[] { 10, 23, 14, 24, 19, 24, 18, 25, 13, 25, 10, 24 });
            Fill("31162f", new[] { 21, 4, 23, 7, 23, 10, 20, 14, 24, 18, 23, 20, 26, 24, 24, 29, 21, 29, 23, 24, 20, 20, 21, 18, 17, 15, 20, 10 });
            Fill("9854c5", new[] { 22, 7, 22, 10, 19, 14, 23, 18, 22, 20, 25, 24, 23, 27, 22, 27, 24, 24, 21, 20, 22, 18, 18, 15, 21, 10 });
            Fill("f3bbf7", new[] { 18, 14, 19, 13, 19, 15, 21, 17, 20, 17 });
            Fill("d18955", new[] { 11, 20, 12, 18, 13, 20, 12, 22 });
            Fill("fff0b7", new[] { 11, 20, 12, 19, 12, 21 });
            Fill("8d4738", new[] { 27, 20, 29, 18, 30, 20, 28, 22 });
            Fill("ffe29b", new[] { 27, 20, 28, 19, 28, 21 });
            Fill("362343", new[] { 17, 33, 20, 30, 23, 33, 20, 36 });
            Fill("b675d8", new[] { 18, 33, 20, 31, 22, 33, 20, 35 });
            Paint(19, 33, "f0c2f7"); Paint(20, 34, "7a449c");
            Paint(7, 11, "fff2bf"); Paint(20, 7, "fff2bf"); Paint(33, 11, "ffe7a0");
            var t = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = "Eclipse / Cracked Crown", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            t.SetPixels32(pixels); t.Apply(false, true); return t;
        }
    }
}
