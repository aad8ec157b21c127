/*
 * Dresses the glass colossus, builds and drives its mirror twin, and runs its attacks, with the
 * network glue that keeps those attacks in step across clients. DressTwofold and BuildReflection
 * set up the model; SyncReflection then runs every frame to spin the halo and copy each bone of
 * the real body onto the twin. TwofoldChoose picks an attack by phase and hands it to RunAttack,
 * which broadcasts a seed when shared and then calls StartAttack. StartAttack reseeds the shared
 * dice and starts the coroutine. Dodge-relevant randomness in the attacks comes from those dice
 * and the stored mark, so every client places the same hazards.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public partial class Boss : Unit
    {
        /// <summary>Dresses the colossus in glass: a mantle, shoulder shards, a halo of mirror
        /// shards and glass plates on the fists.</summary>
        void DressTwofold()
        {
            // Three materials are shared by every added part: a metal base, an emissive glass
            // glint and a bright pale edge colour.
            Material blue = Art.Metal("silver", Art.Hex("e6ecf6")), glint = Art.Mat("ice", Art.Hex("dcecff"), new Color(0.45f, 0.6f, 0.85f), 0.95f),
                     pale = Art.Mat("white", Art.Hex("f2c8d8"), new Color(1.6f, 1.1f, 1.4f), 0.05f);
            var mantle = HumanoidRig.Part(body, new Vector3(0, 0.75f, 1.12f), new Vector3(1.9f, 1.55f, 0.12f), blue, true);
            HumanoidRig.Part(body, new Vector3(0, 0.75f, 1.19f), new Vector3(1.6f, 1.28f, 0.06f), glint);
            // sx takes only the values -1 and 1, so this loop and the next one mirror each piece
            // onto both sides of the body.
            for (int sx = -1; sx <= 1; sx += 2)
                    HumanoidRig.Part(body, new Vector3(sx * 0.95f, 0.75f, 1.18f), new Vector3(0.08f, 1.5f, 0.08f), pale);
            for (int sx = -1; sx <= 1; sx += 2)
                for (int i = 0; i < 3; i++)
                {
                    // Each shard further out is smaller. At i = 2 the prism has radius 0.14 and
                    // length 0.7, against 0.22 and 1.1 at i = 0.
                    var m = new MeshBuilder(); m.Prism(Vector3.zero, 0.22f - i * 0.04f, 0, 1.1f - i * 0.2f, 4, 45, true);
                    var sh = Art.MeshObject("mirrorShard", m.Build("twofoldShard"), glint, body, new Vector3(sx * (1.5f + i * 0.25f), 1.85f - i * 0.1f, -0.2f + i * 0.2f), false);
                                        Art.AddOutline(sh); sh.transform.localRotation = Quaternion.Euler(-15 + i * 10, 0, -sx * (25f + i * 15f));
                }
            // Steel prism mirror - a ring of mirror shards orbiting slowly
            var halo = HumanoidRig.Pivot("mirrorHalo", head, new Vector3(0, 0.45f, -0.75f));
                        // Fourteen panels sit on a circle of radius 1.25 in the pivot's local XY
                        // plane, about 25.7 degrees apart. Even panels use the glint material and
                        // odd panels the metal, so the ring alternates.
                        for (int i = 0; i < 14; i++)
            {
                float a = i * Mathf.PI * 2f / 14f;
                var sh = HumanoidRig.Part(halo, new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0) * 1.25f, new Vector3(0.32f, 0.32f, 0.06f), i % 2 == 0 ? glint : blue, true);
                    sh.transform.localRotation = Quaternion.Euler(0, 0, a * Mathf.Rad2Deg + 45);
            }
            AddFloater(halo, new Vector3(0, 0.45f, -0.75f), 0.4f, 0f, 0.05f);
            // Keeping the pivot lets SyncReflection spin the whole ring about its local Z axis
            // each frame.
            orbitHalo = halo;
            // The fists wear the twin.
                        foreach (var arm in new[] { armL, armR })
            { var fist = arm.Find("fist"); if (fist) HumanoidRig.Part(fist, new Vector3(0, 0.05f, 0.86f), new Vector3(0.8f, 0.55f, 0.08f), glint, true); }

        }

        /// <summary>The glass twin: a copy of the full model in mirror-glass, placed at its
        /// reflection, its bones driven by the real body.</summary>
        void BuildReflection()
        {
            // The two glass materials are built once and reused by every later call.
            if (!reflGlass)
            {
                reflGlass = Art.Mat("ice", Art.Hex("dcecff"), new Color(0.28f, 0.38f, 0.6f), 0.95f);
                    // glacial blue-white glass
                    reflGlassDark = Art.Mat("ice", Art.Hex("9ab4dc"), new Color(0.14f, 0.2f, 0.42f), 0.95f);
            }
            // Instantiable shell around the shared body; colliders and brains leave with it.
            var holder = new GameObject("reflectionHolder");
            // The holder is inactive, so the copy is created under an inactive parent and its
            // scripts never wake before they are stripped.
            holder.SetActive(false);
            var r = Object.Instantiate(visual.gameObject, holder.transform);
            r.name = "TwofoldReflection";
            // DestroyImmediate removes the copied scripts at once, before the unparenting below
            // can activate the copy.
            foreach (var mb in r.GetComponentsInChildren<MonoBehaviour>(true)) if (mb) Object.DestroyImmediate(mb);
            // Once unparented from the inactive holder, the copy takes its own active state. The
            // holder is then discarded.
            r.transform.SetParent(null, true);
            Object.Destroy(holder);
            // Lights keep their halo but take the twin colour
            foreach (var lt in r.GetComponentsInChildren<Light>(true)) { lt.color = accent; lt.intensity *= 0.6f; }
            // the outline hull keeps its own colour, so outline renderers are skipped
            foreach (var rend in r.GetComponentsInChildren<Renderer>(true))
            {
                if (rend.gameObject.name == "outline") continue;
                var mats = rend.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    // A missing material counts as white, so it gets the light glass.
                    var baseCol = mats[i] && mats[i].HasProperty("_BaseColor") ? mats[i].GetColor("_BaseColor") : Color.white;
                    bool deep = mats[i] && mats[i].HasProperty("_EmissionColor") && mats[i].GetColor("_EmissionColor").maxColorComponent > 0.6f;
                    // Emissive parts whose strongest emission channel is above 0.6 keep their own
                    // material. Every other slot becomes glass, chosen by brightness. A base
                    // colour with grayscale 0.3 gets the dark glass, and one at 0.7 gets the light
                    // glass.
                    if (!deep) mats[i] = baseCol.grayscale < 0.45f ? reflGlassDark : reflGlass;
                }
                rend.sharedMaterials = mats;
            }
            reflRoot = r.transform;
            // Both arrays come from the same hierarchy, copied, so matching indices pair each
            // source transform with its copy. SyncReflection relies on that pairing.
            srcBones = visual.GetComponentsInChildren<Transform>(true);
            dstBones = r.GetComponentsInChildren<Transform>(true);
            SyncReflection();
        }

        /// <summary>Twin's pose every frame: orbit ring turning, bones mirrored, glass glints.</summary>
        void SyncReflection()
        {
            // The halo turns at 18 degrees per second even when no reflection has been built.
            if (orbitHalo) orbitHalo.localRotation = Quaternion.Euler(0, 0, Time.time * 18f);
            if (!reflRoot || srcBones == null) return;
            // The twin shows and hides along with the real visual.
            bool show = visual && visual.gameObject.activeSelf;
            if (reflRoot.gameObject.activeSelf != show) reflRoot.gameObject.SetActive(show);
            if (!show) return;
            reflRoot.position = ReflectionAt(visual.position);
            // mirrored across the reflection plane
            float yaw = visual.rotation.eulerAngles.y;
            // Negating the yaw and flipping X in the scale makes the twin a mirror image rather
            // than a rotated copy.
            reflRoot.rotation = Quaternion.Euler(0, -yaw, 0);
            reflRoot.localScale = new Vector3(-1, 1, 1);
            int n = Mathf.Min(srcBones.Length, dstBones.Length);
            // Index 0 is the root itself, which was placed above, so copying starts at 1. Each
            // bone copies its local pose and active state from the source bone at the same index.
            for (int i = 1; i < n; i++)
            {
                var s = srcBones[i]; var d = dstBones[i];
                if (!s || !d) continue;
                d.localPosition = s.localPosition;
                d.localRotation = s.localRotation;
                d.localScale = s.localScale;
                if (d.gameObject.activeSelf != s.gameObject.activeSelf) d.gameObject.SetActive(s.gameObject.activeSelf);
            }
            // Glints appear only while fighting, on about 15 percent of frames, at a random height
            // of 1 to 4.5 above the twin.
            if (st == S.Fight && Random.value < 0.15f)
                Fx.Glow(reflRoot.position + Vector3.up * Random.Range(1f, 4.5f) + (Vector3)Random.insideUnitSphere,
                    Art.Hex("e8f4ff"), 1, 0.2f, 0.4f, 0.09f, 0.5f);
        }

        void TwofoldChoose(Player p)
        {
            // Attacks are unlocked by prefix. Phase 1 draws from the first three entries. Phase 2
            // adds entries 3 and 4 (Charge and Twin Prisms). Phase 3 opens all six.
            int[] pick = { AtkTwinSlam, AtkShatter, 2, 3, AtkTwinPrisms, AtkInversion };
                int n = phase >= 3 ? 6 : phase >= 2 ? 5 : 3;
            // lastAttack stores the index, not the id. A repeat of the last index is re-rolled 70
            // percent of the time, so a repeat is rarer but still possible.
            int choice; do { choice = Random.Range(0, n); } while (choice == lastAttack && Random.value < 0.7f);
            lastAttack = choice;
            RunAttack(pick[choice], p);
        }

        /// <summary>Twin claps: a slam on the mark and another on its mirror image, the second
        /// one in glass. Twice in phase 3.</summary>
        IEnumerator TwinSlam(Player p, bool quick = false)
        {
            // Each strike waits on its own telegraph's callback. When count is 2, the mark and its
            // mirror are read again before the second strike.
            busy = true;
            int count = phase == 3 ? 2 : 1;
            for (int i = 0; i < count; i++)
            {
                // The loop stops early if no mark can be made or the target has died. EndAttack
                // still runs.
                if (!HasMark(p) || (p && p.dead)) break;
                Vector3 o = Mark(p), m = Mirror(o);
                var look = o - Pos; look.y = 0;
                if (look.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(look);
                bool done = false;
                float dur = (quick ? 0.7f : 1.05f) * Speed;
                Telegraph.Circle(o, 3.3f, dur, TgCol, () => done = true, this).cancelOnStun = false;
                // The glass slam is skipped when the mirror point lies within 1.2 of the mark, so
                // one spot is not hit twice.
                bool both = (m - o).magnitude > 1.2f;
                if (both) Telegraph.Circle(m, 3.3f, dur, new Color(0.75f, 0.88f, 1f), null, this).cancelOnStun = false;
                float t = 0;
                // This waits for the telegraph's completion callback rather than timing itself.
                // raise climbs from 0 to 1 over dur and then holds.
                while (!done)
                {
                    raise = Mathf.Clamp01(t / dur);
                    if (Time.frameCount % 2 == 0)
                    {
                        Fx.Glow(armL.TransformPoint(new Vector3(0, -2.3f, 0.2f)), accent, 1, 0.3f, 0.6f, 0.12f, 0.3f);
                        // The right fist's glow is reflected by Mirror, so it lights up over the
                        // mirrored slam.
                        Fx.Glow(Mirror(armR.TransformPoint(new Vector3(0, -2.3f, 0.2f))), accent, 1, 0.3f, 0.6f, 0.12f, 0.3f);
                    }
                    yield return null; t += Time.deltaTime;
                }
                raise = 0; slamPose = 1;
                SlamAt(o, false);
                if (both) SlamAt(m, true);
                Sfx.Play("boom"); PixelCamera.Shake(0.55f);
                yield return new WaitForSeconds(0.35f);
                slamPose = 0;
            }
            EndAttack(1.3f);
        }
        /// <summary>
        /// Resolves one slam at c. Glass only changes the debris material and colours; damage and
        /// radius are the same for both. Damage covers radius 3.3, slightly less than the 3.6
        /// crack.
        /// </summary>
        void SlamAt(Vector3 c, bool glass)
        {
            GroundMark.Crack(c, 3.6f, null, 4f);
            var stone = glass ? Art.Mat("ice", Art.Hex("e8f4ff"), new Color(0.3f, 0.4f, 0.6f), 0.9f) : Art.Mat("ashlar", Art.Hex("efe9e6"), null, 0.05f);
            for (int i = 0; i < 5; i++)
            {
                // There are five debris pieces, 72 degrees apart, each turned by up to one extra
                // radian. They land 2.8 to 4.2 from the centre.
                float a = i * Mathf.PI * 2f / 5f + Random.value;
                Lob.Spawn(c + Vector3.up * 0.3f, c + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * Random.Range(2.8f, 4.2f),
                    Random.Range(0.45f, 0.7f), stone, Random.Range(0.18f, 0.32f), Random.Range(1.5f, 2.6f));
            }
            Fx.Dust(c, 18, 5f, Game.CurrentMapDust);
            Fx.Burst(c + Vector3.up * 0.3f, glass ? Art.Hex("e8f4ff") : accent, 24, 9f, 0.2f, 0.5f, 0.6f);
            Fx.Ring(c, glass ? Art.Hex("dcecff") : accent, 0.8f, 30, 9f, true, 0.16f);
            ImpactFlash.Spawn(c + Vector3.up * 0.5f, glass ? Art.Hex("e8f4ff") : accent, 2.6f, 0.2f, true);
            Combat.Circle(c, 3.3f, Team.Enemy, u => u.Damage(MakeHit(46f * DmgMul, u.Pos - c, 10f, false, 0.06f)));
        }

        /// <summary>Ice shards rain down on a grid around the mark, with random gaps left in
        /// the glass to stand in.</summary>
        IEnumerator ShatterRain(Player p)
        {
            // raise is held at 0.6 for the whole attack and reset at the end.
            busy = true; raise = 0.6f;
            Hud.Banner("SHATTERGLASS", "The sky breaks into shards - find the gaps", accent);
            Sfx.Play("roar", 0.6f);
            var glassMat = Art.Mat("ice", Art.Hex("e8f4ff"), new Color(0.35f, 0.45f, 0.7f), 0.95f);
            // Each wave reads the mark again, so a second wave in phase 2 or later follows the
            // player's movement.
            int waves = phase >= 2 ? 2 : 1;
            for (int w = 0; w < waves; w++)
            {
                if (!HasMark(p)) break;
                var mark = Mark(p);
                // The grid is 7 by 7, so up to 49 shards per wave, with 2.6 between cells.
                for (int gx = -3; gx <= 3; gx++)
                    for (int gz = -3; gz <= 3; gz++)
                    {
                        // Both dice draws happen before any skip, so every cell uses exactly two
                        // values. That keeps the shared dice sequence aligned across clients
                        // whichever cells turn out to be gaps. About 34 percent of cells stay
                        // open.
                        float gap = Dv();
                        // Fall time is 1.25 to 1.5, scaled by Speed, and each shard has its own.
                        float ts = (1.25f + Dr(0f, 0.25f)) * Speed;
                        if (gap < 0.34f) continue;                // a gap in the glass
                        // every other row is staggered by half a cell
                        var pt = mark + new Vector3(gx, 0, gz) * 2.6f + new Vector3((gz & 1) * 2.6f * 0.5f, 0, 0);
                        // Shards more than 16 from the arena centre are dropped. That is the same
                        // radius InArena uses.
                        if ((pt - center).magnitude > 16f) continue;
                        Vector3 at = pt;
                        // The spawn jitter uses Unity's Random, not the dice. It only changes
                        // where the shard starts, not where it lands.
                        Lob.Spawn(at + new Vector3(Random.Range(-1f, 1f), 15f, Random.Range(-1f, 1f)), at, ts, glassMat, Random.Range(0.35f, 0.55f), 0.3f);
                        Telegraph.Circle(at, 1.2f, ts, new Color(0.75f, 0.88f, 1f), () =>
                        {
                            Fx.Burst(at + Vector3.up * 0.3f, Art.Hex("e8f4ff"), 8, 5f, 0.1f, 0.4f, 0.6f);
                            // Damage lands when the telegraph completes, 24 times DmgMul within
                            // 1.2 of the cell.
                            Combat.Circle(at, 1.2f, Team.Enemy, u => u.Damage(MakeHit(24f * DmgMul, u.Pos - at, 3f)));
                        }, null).cancelOnStun = false;
                    }
                Sfx.Play("ice", 0.7f);
                yield return new WaitForSeconds(1.7f * Speed);
            }
            raise = 0; EndAttack(1.4f);
        }

        /// <summary>Twin prisms along mirrored paths: three beams from the colossus and three
        /// from its reflection, sweeping in opposite directions.</summary>
        IEnumerator TwinPrisms(Player p)
        {
            busy = true; raise = 1f;
            Hud.Banner("TWIN PRISMS", "Two sweeps, two directions - watch where they cross", accent);
            Sfx.Play("roar", 0.8f);
            float len = 18f;
            // Aim falls back to the body's facing when there is no mark or the mark sits on top of
            // the boss.
            var aim = HasMark(p) ? (Vector3)Mark(p) - Pos : transform.forward;
            aim.y = 0;
            aim = aim.sqrMagnitude > 0.01f ? aim.normalized : transform.forward;
            float[] offs = { -40f, 0f, 40f };
            var roots = new List<Transform>();
            var beams = new List<Transform>();
            var origins = new List<Vector3>();
            var signs = new List<float>();
            Material shellEnergy = null, shellGlass = null;
            var visuals = new ColossusFx13[2];
            ColossusIdentity14 identity = null;
            for (int side = 0; side < 2; side++)
            {
                Vector3 o = side == 0 ? (Vector3)Pos : ReflectionAt(Pos);
                // The second side fires from the reflection with X negated. Its sign of -1
                // reverses both the fan offsets and the sweep.
                Vector3 dirBase = side == 0 ? (Vector3)aim : new Vector3(-aim.x, 0, aim.z);
                float sgn = side == 0 ? 1f : -1f;
                var root = new GameObject("TwinPrism").transform;
                root.position = o + Vector3.up * 1.2f;
                        // Roots destroy themselves after six seconds in case the coroutine stops
                        // before its own cleanup.
                        Object.Destroy(root.gameObject, 6f);
                roots.Add(root);
                var beamFx = ColossusFx13.TryBeams(root, side == 0 ? accent : Art.Hex("f2c8d8"), offs.Length, len, 1.2f, 1.2f);
                visuals[side] = beamFx;
                if (side == 0) identity = ColossusIdentity14.CreateRays(root, VisualBiome14, offs.Length * 2, len);
                // When no beam effect is returned, each beam falls back to a plain box mesh with
                // an orb-shell material, or with a lit material if the shell is unavailable.
                if (!beamFx)
                {
                    if (side == 0) shellEnergy = FxArt.OrbShell(accent) ?? Art.Mat("white", Color.Lerp(Color.white, accent, 0.6f), new Color(accent.r * 2, accent.g * 2, accent.b * 2), 0.05f);
                    else shellGlass = FxArt.OrbShell(Art.Hex("f2c8d8")) ?? Art.Mat("white", Art.Hex("f2c8d8"), new Color(2, 1.4f, 1.7f), 0.05f);
                }
                int beamIndex = 0;
                foreach (float o2 in offs)
                {
                    var bt = new GameObject("beam").transform; bt.SetParent(root, false);
                    bt.rotation = Quaternion.LookRotation(Quaternion.Euler(0, o2 * sgn, 0) * dirBase);
                    if (beamFx) beamFx.BindBeam(beamIndex, bt);
                    else Art.MeshObject("ray", BeamBox(len, 0.8f, 0.45f), side == 0 ? shellEnergy : shellGlass, bt, Vector3.zero, false);
                    beamIndex++;
                    // The ray identity is bound with the running count across both sides, so its
                    // six rays map to beams 0 to 5. beamIndex restarts at 0 for each side's own
                    // effect.
                    if (identity) identity.BindRay(beams.Count, bt);
                    bt.localScale = new Vector3(0.12f, 0.3f, 1f);
                    beams.Add(bt); origins.Add(o); signs.Add(sgn);
                    Telegraph.Rect(o, Quaternion.Euler(0, o2 * sgn, 0) * dirBase, len, 0.9f, 1.2f, side == 0 ? TgCol : new Color(0.75f, 0.88f, 1f), null, this).cancelOnStun = false;
                }
                Telegraph.Cone(o, Quaternion.Euler(0, 35f * sgn, 0) * dirBase, len, 150f, 1.2f, new Color(0.8f, 0.6f, 1f, 0.6f), null, this).cancelOnStun = false;
            }
            float t = 0;
            while (t < 1.2f)
            {
                // During the 1.2-second warning the beams flicker between widths 0.12 and 0.05,
                // swapping every 1/24 of a second.
                float pulse = Mathf.Repeat(t * 12f, 1f) < 0.5f ? 0.12f : 0.05f;
                foreach (var bm in beams) if (bm) bm.localScale = new Vector3(pulse, 0.3f, 1f);
                for (int side = 0; side < visuals.Length; side++) if (visuals[side]) visuals[side].PoseBeams(t);
                if (identity) identity.PoseRays(t, 0.24f);
                yield return null; t += Time.deltaTime;
            }
            Sfx.Play("magic"); Sfx.Play("boom", 0.6f); PixelCamera.Shake(0.3f);
            // hitCd is shared by all six beams, so the player takes at most one hit per 0.35
            // seconds.
            float dur = 2.4f; float hitCd = 0;
            var baseRot = new List<Quaternion>();
            foreach (var bm in beams) baseRot.Add(bm ? bm.rotation : Quaternion.identity);
            t = 0;
            while (t < dur && !dead)
            {
                float w = t / dur;
                for (int i = 0; i < beams.Count; i++)
                    if (beams[i])
                    {
                        // Each beam turns from its starting rotation by up to 70 degrees over the
                        // sweep. The twin's beams turn the other way.
                        beams[i].rotation = Quaternion.Euler(0, 70f * w * signs[i], 0) * baseRot[i];
                        float flk = 1f + Mathf.Sin(t * 30f + i) * 0.08f;
                        beams[i].localScale = new Vector3(flk, 1f, 1f);
                    }
                // The effect timelines keep going past the warning, offset by its 1.2 seconds.
                for (int i = 0; i < visuals.Length; i++) if (visuals[i]) visuals[i].PoseBeams(1.2f + t);
                if (identity) identity.PoseRays(1.2f + t, 1f);
                hitCd -= Time.deltaTime;
                var pl = Player.I;
                // Only the local player is tested. The beam is treated as a flat strip from its
                // ground origin.
                if (pl && !pl.dead && hitCd <= 0)
                    for (int i = 0; i < beams.Count; i++)
                        if (beams[i])
                        {
                            var bd = beams[i].forward; bd.y = 0; bd.Normalize();
                            var rel = (Vector3)pl.Pos - origins[i]; rel.y = 0;
                            // The hit test projects the player onto the beam. With the beam
                            // pointing along +Z and the player at relative (0.4, 0, 5), along is 5
                            // and the side distance is 0.4, which is a hit when 0.4 is below 0.6
                            // plus the player's radius.
                            float along = Vector3.Dot(rel, bd);
                            if (along < 0 || along > len) continue;
                            if ((rel - bd * along).magnitude < 0.6f + pl.radius)
                            { pl.Damage(MakeHit(18f * DmgMul, Vector3.Cross(Vector3.up, bd), 3f)); hitCd = 0.35f; break; }
                        }
                yield return null; t += Time.deltaTime;
            }
            foreach (var root in roots) if (root) Object.Destroy(root.gameObject);
            raise = 0; EndAttack(1.6f);
        }

        /// <summary>Blasts its own spot and its reflection at once, steps over to the reflection,
        /// then follows with a quick twin slam.</summary>
        IEnumerator Inversion(Player p)
        {
            busy = true;
            Hud.Banner("INVERSION", "The colossus steps through its own reflection", accent);
            var o1 = Pos; var o2 = ReflectionAt(Pos);
            Telegraph.Circle(o1, 2.6f, 0.8f, TgCol, null, this).cancelOnStun = false;
            Telegraph.Circle(o2, 2.6f, 0.8f, new Color(0.75f, 0.88f, 1f), null, this).cancelOnStun = false;
            // The windup lasts 0.8 seconds, during which raise climbs only to 0.6.
            for (float t = 0; t < 0.8f; t += Time.deltaTime)
            {
                raise = Mathf.Clamp01(t / 0.8f) * 0.6f;
                if (Time.frameCount % 2 == 0)
                { Fx.Glow(o1 + Vector3.up * Random.Range(0.5f, 5f), Color.white, 1, 1f, 0.5f, 0.12f, 0.4f);
                  Fx.Glow(o2 + Vector3.up * Random.Range(0.5f, 5f), Art.Hex("e8f4ff"), 1, 1f, 0.5f, 0.12f, 0.4f); }
                yield return null;
            }
            ImpactFlash.Spawn(o1 + Vector3.up * 2.5f, Color.white, 4f, 0.25f, true);
            ImpactFlash.Spawn(o2 + Vector3.up * 2.5f, Art.Hex("e8f4ff"), 4f, 0.25f, true);
            // Eight glows trace the path from start to end. i / 7 reaches 1, so both endpoints are
            // included.
            for (int i = 0; i < 8; i++) Fx.Glow(Vector3.Lerp(o1, o2, i / 7f) + Vector3.up * 2.5f, Color.white, 2, 0.4f, 0.3f, 0.14f, 0.5f);
            transform.position = o2; // steps out at the reflection
            // Both circles are hit after the move, so standing at either spot is unsafe.
            Combat.Circle(o1, 2.6f, Team.Enemy, u => u.Damage(MakeHit(30f * DmgMul, u.Pos - o1, 8f)));
            Combat.Circle(o2, 2.6f, Team.Enemy, u => u.Damage(MakeHit(30f * DmgMul, u.Pos - o2, 8f)));
            Sfx.Play("teleport"); Sfx.Play("boom", 0.7f); PixelCamera.Shake(0.4f);
            raise = 0;
            yield return new WaitForSeconds(0.4f);
            // busy is cleared before the quick twin slam, which sets it again and calls EndAttack
            // for the whole sequence.
            busy = false;
            yield return TwinSlam(p, true);
        }

        // --- sharing the fight across clients
        static bool Shared => (Net.Connected || Net.Reconnecting) && !Net.IsLodestarDepthsRoom
                                  && Net.RoomPv >= (World.Map == MapId.LodestarReaches ? 5 : World.Map == MapId.Elysium ? 6 : 3);

        /// <summary>True when another client runs this boss in a shared room.</summary>
        public bool Replica => Shared && !string.IsNullOrEmpty(netOwner) && netOwner != Net.MyId;
        /// <summary>
        /// When shared with no owner set, Replica is false and RunsHere is also false, unless the
        /// local id is empty too.
        /// </summary>
        bool RunsHere => !Shared || netOwner == Net.MyId;

        /// <summary>False when another client runs this boss and the local player is neither
        /// near it nor has struck it lately.</summary>
        public bool FeelsIt
        {
            get
            {
                if (!Replica) return true;
                var pl = Player.I;
                // A replica still counts while the local player is within 30 of the arena centre
                // or has hit the boss in the last 90 seconds.
                return pl && ((pl.Pos - center).magnitude < 30f || Time.time - lastLocalHit < 90f);
            }
        }

        // --- seedbed: dodges match across clients ----------------------------
        float Dv() => (float)dice.NextDouble();
        /// <summary>
        /// Maps one dice draw into a to b. Dr(0, 0.25) with a draw of 0.4 gives 0.1.
        /// </summary>
        float Dr(float a, float b) => a + (b - a) * Dv();
        /// <summary>
        /// Returns a when the range is empty or reversed, instead of calling Next with it.
        /// </summary>
        int Di(int a, int b) => b > a ? dice.Next(a, b) : a;
        Vector2 Dcircle()
        {
            // The square root on the radius spreads points evenly over the disc's area rather than
            // bunching them at the centre.
            float a = Dv() * Mathf.PI * 2f, r = Mathf.Sqrt(Dv());
            return new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r;
        }
        void SetAim(Vector3 at, Player p)
        {
            // Both stored points are flattened to the ground. aimFrom records where the player
            // stood, or the aim itself when there is no player.
            aimSet = true; aim = new Vector3(at.x, 0, at.z);
            aimFrom = p ? p.Pos : aim; aimFrom.y = 0;
        }

        Vector3 Mark(Player p)
        {
            // The mark is the stored aim shifted by how far the player has moved since it was set.
            // With aim (10,0,0), aimFrom (8,0,0) and the player now at (9,0,2), the mark is
            // (11,0,2). Without a stored aim it is the player, or the boss when there is no
            // player.
            var m = aimSet ? aim + (p ? p.Pos - aimFrom : Vector3.zero) : (p ? p.Pos : Pos);
            m.y = 0;
            return m;
        }
        bool HasMark(Player p) => p || aimSet;

        /// <summary>Reactions keep the current dice and mark instead of taking new ones.</summary>
        bool Reaction(int id) => id == AtkPhase2 || id == AtkPhase3 || id == AtkPlateStagger
                                 || (meridian && id == 48) || (halcyon && (id == HalTwistId || id == HalTurnId || id == 59));

        void RunAttack(int id, Player target)
        {
            // The seed is drawn even when the attack is not shared, so StartAttack always gets
            // one.
            int seed = Random.Range(1, int.MaxValue);
            // Only the owning client sets the mark and broadcasts the attack, with its seed,
            // target, phase, positions and yaw. The attack then starts locally, as it does on
            // every path.
            if (Shared && RunsHere)
            {
                var o = target ? target.Pos : Pos;
                if (!Reaction(id)) SetAim(o, target);
                Net.BossAttack(id, seed, TargetIdOf(target), phase, o, Pos, transform.eulerAngles.y);
            }
            else if (!Reaction(id)) aimSet = false; // an unshared aimed attack gets its own mark here
            StartAttack(id, seed, target);
        }
        void StartAttack(int id, int seed, Player p)
        {
            // Reactions keep the current dice, so an attack already running keeps drawing the same
            // sequence on all clients.
            if (!Reaction(id)) dice = new System.Random(seed);
            if (meridian && id >= AtkMeridianFirst && id <= AtkMeridianLast) { MeridianStartAttack(id, p); return; }
            if (halcyon && id >= 50 && id <= 59) { HalcyonStartAttack(id, p); return; }
            switch (id)
            {
                case 0: StartCoroutine(Slam(p)); break;
                case 1: StartCoroutine(RockRain(p)); break;
                case 2: StartCoroutine(Quake()); break;
                case 3: StartCoroutine(Charge(p)); break;
                case 4: StartCoroutine(PrismBeams()); break;
                case 5: StartCoroutine(RuneSanctuaries(p)); break;
                case 6: StartCoroutine(GravityWell(p)); break;
                case 7: StartCoroutine(Signature(p)); break;
                case 8: StartCoroutine(Summon()); break;
                case AtkTwinSlam: StartCoroutine(TwinSlam(p)); break;
                case AtkShatter: StartCoroutine(ShatterRain(p)); break;
                case AtkTwinPrisms: StartCoroutine(TwinPrisms(p)); break;
                case AtkInversion: StartCoroutine(Inversion(p)); break;
                case AtkAmberSlam: StartCoroutine(AmberSlam(p)); break;
                case 31: StartCoroutine(AmberFreeze(p)); break;
                case 32: StartCoroutine(HoneyFlood(p)); break;
                case 33: StartCoroutine(AmberStorm(p)); break;
                // These guarded cases do nothing when the state they would change is already in
                // place. Ids with no case start nothing.
                case AtkPlateStagger: if (Held) break; StartCoroutine(PlateStagger()); break;
                case AtkPhase2: if (phase >= 2) break; StartCoroutine(PhaseChange(2)); break;
                case AtkPhase3: if (phase < 3) StartCoroutine(PhaseChange(3)); break;
            }
        }

        /// <summary>
        /// Tests distance from the current boss's centre. It is false when there is no current
        /// boss.
        /// </summary>
        static bool InArena(Vector3 p, float extra = 0) =>
            I && (p - I.center).magnitude < 16f + extra;
    }
}
