/*
 * Builds and runs the Amber Heart boss variant. Setup gives it its name, stats and amber
 * materials. DressAmber hangs comb cells, a crown, three breakable plates and fist runes on the
 * rig. While sealed, honey burned near its center adds to sealHeat, both from local burns and from
 * network messages. AmberSealTick cools that heat, sends this client's share out in batches and,
 * once heat reaches 1, wakes the boss, through BreakSeal when the fight is not shared. After
 * waking, HitAmberPlate lets blows from behind or from either side break one of the three plates
 * and stagger it.
 */
using System.Collections;
using UnityEngine;

namespace Jalsafen
{
    public partial class Boss : Unit
    {
        // The Amber Heart Colossus wakes only when the honey under it is burned down to sugar - or when a
        // brazier is toppled into the channels. One stray rock never opens it.
        bool amberHeart, amberSealed; float sealHeat, sealHintT;
        /// <summary>
        /// Heat that this client's own burns added since the last SealAmber; OnNetHeat never
        /// touches it, so only local fire counts toward AmberSealDue's reward.
        /// </summary>
        float myHeat;
        Transform sealGem; Material sealCore; Light sealLight;
        /// <summary>
        /// Sets the amberHeart flag and identity, and returns the two body materials: rock is amber
        /// with specular highlights and environment reflections switched on, and dark is wax.
        /// </summary>
        void SetupAmberHeart(out Material rock, out Material dark)
        {
            amberHeart = true;
            displayName = "The Amber Heart Colossus";
            element = Element.Arcane;
            baseLevel = 212;
            accent = Art.Hex("f6c453");
            coreColor = Art.Hex("ffb040");
            // Wrapped in new Material so the float and keyword changes below land on a copy named
            // colossusAmber, not on the material Art.Mat returned.
            var r = new Material(Art.Mat("amber", Art.Hex("e89a2a"), new Color(0.18f, 0.07f, 0.005f), 0.88f)) { name = "colossusAmber" };
            r.SetFloat("_SpecularHighlights", 1f); r.DisableKeyword("_SPECULARHIGHLIGHTS_OFF");
            r.SetFloat("_EnvironmentReflections", 1f); r.DisableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
            rock = r;
            dark = Art.Mat("wax", Art.Hex("e8c070"), new Color(0.05f, 0.035f, 0.01f), 0.3f);
        }
        void DressAmber()
        {
            var sugar = Art.Mat("wax", Art.Hex("f0d090"), null, 0.05f);
            var wax = Art.Mat("wax", Art.Hex("fff4d8"), new Color(0.04f, 0.03f, 0.01f), 0.25f);
            var honeyMat = HiveKit.Honey(1.8f);
            var gold = Art.Metal("gold", Art.Hex("f6d070"));
            // Eight cells sit 45 degrees apart on a .62 ring centred at height .7 on the body's
            // front; for example i=2 gives a=π/2 and the position (0, 1.32, 1.08).
            for (var i = 0; i < 8; i++)
            {
                var a = i / 8f * Mathf.PI * 2f;
                var cell = HumanoidRig.Pivot("combCell", body, new Vector3(Mathf.Cos(a) * .62f, .7f + Mathf.Sin(a) * .62f, 1.08f));
                var mb = new MeshBuilder().Tex(AtkHoneyFlood); mb.Sub(0);
                mb.Prism(Vector3.zero, .3f, .3f, .22f, 6);
                mb.Sub(1); mb.Prism(new Vector3(0, .2f, 0), .24f, .24f, .02f, 6, 0, true);
                // Submesh 0 is the hex body in sugar; submesh 1 is the thin cap, wax on cells 0, 3
                // and 6 and honey on the rest.
                Art.MeshObject("cell", mb.Build("bossCombCell"), new[] { sugar, i % 3 == 0 ? wax : honeyMat }, cell);
                cell.localRotation = Quaternion.Euler(90, 0, 0);
            }
            // The crown: one merged mesh per spire, each with its own outline.
            for (var i = 0; i < 7; i++)
            {
                // Spires fan from -.96 to .96 radians. The middle one (i=3) is 1.3 tall; the
                // others are .7 + (3-|i-3|)*.15, so the outer pair is .7 and i=2 and i=4 are 1.0.
                // The roll of -a*30 degrees tilts each one outward.
                var a = (i - 3) * .32f;
                var mb = new MeshBuilder().Tex(AtkHoneyFlood);
                mb.Prism(Vector3.zero, .16f, 0, i == 3 ? 1.3f : .7f + (3 - Mathf.Abs(i - 3)) * .15f, 6, 0, true);
                var sp = Art.MeshObject("crownSpire", mb.Build("bossSpire"), i % 2 == 0 ? sugar : gold, head,
                    new Vector3(Mathf.Sin(a) * .62f, .45f, Mathf.Cos(a) * .1f - .1f));
                Art.AddOutline(sp, .04f);
                sp.transform.localRotation = Quaternion.Euler(-8, 0, -a * 30f);
            }
            // The visible weak spots: three set-honey plates over the back and shoulders - breakable, each one
            // broken staggering him.
            for (var i = 0; i < 3; i++)
            {
                // Index order is left shoulder (0), right shoulder (1) and back (2), the same
                // numbering HitAmberPlate uses to pick a plate.
                var anchor = HumanoidRig.Pivot("amberPlate", body, i == 2 ? new Vector3(0, 1.2f, -1.15f) : new Vector3(i == 0 ? -1.55f : 1.55f, 1.85f, -.2f));
                for (var fl = 0; fl < 4; fl++)
                {
                    var mb = new MeshBuilder();
                    // Four shards per plate shrink in height, f = 1.4, 1.15, .9, .65. They sit .32
                    // apart, from -.48 to +.48 in x, and odd shards are pushed .2 in z.
                    var f = 1.4f - fl * .25f;
                    // Rings of (height, radius): a base, a slightly narrower ring at 70% of the
                    // height, then a point at height f, so each shard is a five-sided faceted
                    // spike.
                    GemFacets(mb, Vector3.zero, new[] { new Vector2(0, .32f - fl * .04f), new Vector2(f * .7f, .28f - fl * .04f), new Vector2(f, 0) }, 5, 0.5f);
                    var pl = Art.MeshObject("plateShard", mb.Build("bossPlate"), AmberShellOpaque(), anchor, new Vector3((fl - 1.5f) * .32f, 0, fl % 2 * .2f), true).transform;
                    var paneAngle = i == 2 ? -55f : -15f + fl * 8f;
                    var yaw = 0f;
                    // Roll fans the shards from 25 to 61 degrees on the left, -25 to -61 on the
                    // right, and -22.5 to 22.5 across the back.
                    var roll = i == 1 ? -25f - fl * 12f : i == 0 ? 25f + fl * 12f : (fl - 1.5f) * 15f;
                    pl.localRotation = Quaternion.Euler(paneAngle, yaw, roll);
                }
                plates[i] = anchor;
            }
            // Honey runes on each fist.
            foreach (var arm in new[] { armL, armR })
            {
                // A fist is skipped if the arm has no child named fist.
                var fist = arm.Find("fist");
                if (fist) for (var i = 0; i < 3; i++) HumanoidRig.Part(fist, new Vector3((i - 1) * .3f, -.7f - i * .12f, .3f), new Vector3(.1f, .5f + i * .15f, .08f), honeyMat);
            }
        }
        // Four lit amber shades for the plate facets, built once and shared.
        static Material[] amberOpaque;
        static Material[] AmberShellOpaque()
        {
            // If the first material has been destroyed, Unity's overloaded bool makes this check
            // fail and the whole set is rebuilt.
            if (amberOpaque != null && amberOpaque[0]) return amberOpaque;
            amberOpaque = new Material[4];
            var colors = new[] { Art.Hex("9a4a08"), Art.Hex("cc6e12"), Art.Hex("f0a030"), Art.Hex("ffd27a") };
            for (var i = 0; i < 4; i++)
            {
                var mt = new Material(Art.Mat("white", colors[i], colors[i] * .35f, .9f)) { name = "plateAmber" + i };
                mt.SetFloat("_SpecularHighlights", 1f); mt.DisableKeyword("_SPECULARHIGHLIGHTS_OFF");
                amberOpaque[i] = mt;
            }
            return amberOpaque;
        }
        /// <summary>
        /// Stacks rings of (height, radius) along local y and joins neighbouring rings with seg
        /// faces each. Every ring is turned a further twist of a segment, so facets zigzag. Each
        /// triangle goes into submesh 0 to 3 by how it faces a fixed light, so callers must supply
        /// four materials, darkest first.
        /// </summary>
        static void GemFacets(MeshBuilder mb, Vector3 o, Vector2[] rings, int seg, float twist)
        {
            var light = new Vector3(-.45f, .75f, -.5f).normalized;
            mb.Sub(3);
            for (var r = 0; r + 1 < rings.Length; r++)
                for (var s = 0; s < seg; s++)
                {
                    // Ring r starts r*twist segments round; with seg 5 and twist .5, each ring is
                    // turned 36 degrees past the one below.
                    var a = (s + r * twist) * Mathf.PI * 2 / seg; var b = (s + 1 + r * twist) * Mathf.PI * 2 / seg;
                    var c = (s + (r + 1) * twist) * Mathf.PI * 2 / seg; var d = (s + 1 + (r + 1) * twist) * Mathf.PI * 2 / seg;
                    Vector3 P(float au, float rh, float rr) => o + new Vector3(Mathf.Cos(au) * rr, rh, Mathf.Sin(au) * rr);
                    var v00 = P(a, rings[r].x, rings[r].y); var v01 = P(b, rings[r].x, rings[r].y);
                    var v10 = P(c, rings[r + 1].x, rings[r + 1].y); var v11 = P(d, rings[r + 1].x, rings[r + 1].y);
                    void Tri(Vector3 p, Vector3 q, Vector3 t)
                    {
                        var nrm = Vector3.Cross(q - p, t - p).normalized;
                        // A face pointing straight at the light gives 1, which is submesh 3. A
                        // face side-on gives .5, which is submesh 1. A face pointing away gives 0,
                        // which is submesh 0.
                        var lit = Vector3.Dot(nrm, light) * .5f + .5f;  // the face's own light picks one of four shades
                        mb.Sub(lit < .3f ? 0 : lit < .55f ? 1 : lit < .78f ? 2 : 3);
                        mb.Tri(p, q, t);
                    }
                    // A ring of near-zero radius is a single point, so that band gets one triangle
                    // per segment rather than two, with no degenerate triangle.
                    if (rings[r + 1].y < .001f) Tri(v00, v10, v01);
                    else if (rings[r].y < .001f) Tri(v00, v10, v11);
                    else { Tri(v00, v10, v11); Tri(v00, v11, v01); }
                }
        }
        // Pays one more item to a player whose own fire brought enough heat toward the seal.
        void AmberSealDue()
        {
            // The threshold comes from amber.sealshare, default .25 and clamped to 0 to 2,
            // measured against the 1.0 of heat that breaks the seal. The tip below shows even when
            // the item is not spawned.
            if (myHeat < LiveConfig.F("amber.sealshare", .25f, 0f, 2f))
                return;
            var mf = Player.I ? Player.I.MagicFind : 0f;
            if (!SharedLootObserved)
                LootDrop.SpawnItem(Pos + Vector3.right * 1.5f, Loot.Generate(level + 2, Loot.RollRarity(mf, Rarity.Rare, 20f)), cause: "amber_seal");
            Hud.Tip("sealdue", "Seal-breaker", "Your fire melted the Amber Heart's seal: a shard of it pays you one more item.", "f6c453");
        }
        void SealAmber()
        {
            // Clears every seal and plate counter. plateHp goes to null so HitAmberPlate rebuilds
            // it from the current maxHp, and all plates are shown again.
            amberSealed = true;
            sealHeat = 0f; heatOut = 0f; myHeat = 0f; platesBroken = 0; plateHp = null;
            foreach (var pl in plates) if (pl) pl.gameObject.SetActive(true);
            // The seal gem: a faceted amber shell over him, with a glow and a light.
            if (!sealGem)
            {
                sealGem = new GameObject("AmberSeal").transform;
                sealGem.position = center;
                var mb = new MeshBuilder();
                // Shell profile: 12 tall, widest (4.6) at height 2.5 and pointed at the top, with
                // seven sides. The four transparent materials fill GemFacets' four shade
                // submeshes.
                GemFacets(mb, Vector3.zero, new[] { new Vector2(0, 3.4f), new Vector2(2.5f, 4.6f), new Vector2(7.5f, 4.4f), new Vector2(10.5f, 2.6f), new Vector2(12f, 0) }, 7, .5f);
                Art.MeshObject("sealGem", mb.Build("sealGem"), new[] {
                    Art.UnlitMat("white", new Color(.62f, .26f, .03f, .42f), transparent: true),   // shadowed depth
                    Art.UnlitMat("white", new Color(.86f, .44f, .06f, .42f), transparent: true),   // body
                    Art.UnlitMat("white", new Color(1f, .66f, .16f, .38f), transparent: true),     // lit face
                    Art.UnlitMat("white", new Color(1f, .86f, .5f, .36f), transparent: true)       // pane / core
                }, sealGem, Vector3.zero);
                // A copy, because AmberSealTick rewrites its colour every frame.
                sealCore = new Material(Art.GlowMat("softdisc", new Color(1f, .6f, .15f, .25f))) { name = "sealGlow" };
                // The earth plate: a soft amber pool on the ground under the gem.
                var glow = Art.MeshObject("sealGlow", new MeshBuilder().QuadUV(
                    new Vector3(-4.5f, 0, -4.5f), new Vector3(-4.5f, 0, 4.5f), new Vector3(4.5f, 0, 4.5f),
                    new Vector3(4.5f, 0, -4.5f), new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0)).Build("sealGlow"),
                    sealCore, sealGem, Vector3.up * .08f);
                var lg = new GameObject("sealLight"); lg.transform.SetParent(sealGem, false);
                lg.transform.localPosition = Vector3.up * 4f;
                sealLight = lg.AddComponent<Light>();
                sealLight.type = LightType.Point;
                sealLight.color = Art.Hex("ffa838");
                sealLight.range = 16f; sealLight.intensity = 1.2f;
                sealLight.shadows = LightShadows.None;
            }
            sealGem.gameObject.SetActive(true);
            // BreakSeal wobbles the scale, so it is reset here.
            sealGem.localScale = Vector3.one;
            // Four braziers around the island, each one a flame that can be toppled into the channels.
            if (braziers.Count == 0)
                for (var i = 0; i < 4; i++)
                {
                    var ang = ((i < 2 ? i : i + 1) + .5f) / 6f * Mathf.PI * 2f;
                    var dir = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
                    braziers.Add(EmberBrazier.Spawn(center + dir * 12.2f, center + dir * 7.2f, this));
                }
            foreach (var e in braziers) if (e) e.Relight();
        }
        /// <summary>Honey burned near the island he stands on heats the seal, more so close to him.</summary>
        public static void AmberHoneyBurned(Vector3 p, float r)
        {
            var b = I;
            // Burns are ignored unless this boss is the Amber Heart and still sealed, and while
            // CaramelizeShown is running.
            if (!b || !b.amberHeart || !b.amberSealed || heatMuted) return;
            var off = p - b.center; off.y = 0;
            // Only the horizontal distance counts: a burn of radius 2 counts up to 13.5 away. Near
            // burns (under 5) give .045×1.6 = .072 at the default, so about 14 of them, or 23 far
            // ones, reach 1 before cooling.
            if (off.magnitude > 11.5f + r) return;
            var h = LiveConfig.F("amber.sealheat", .045f, .005f, 1f) * (off.magnitude < 5f ? 1.6f : 1f);
            b.sealHeat += h;
            b.myHeat += h;
            // Heat is only queued for sending in a shared fight with RoomPv of at least 4;
            // AmberSealTick sends it in batches.
            if (Shared && Net.RoomPv >= 4) b.heatOut += h;
            Fx.Fire(p + Vector3.up * .2f, 3, r * .6f, 1.6f, .2f);
        }
        public void OnNetHeat(float d)
        {
            // Each message adds at most 1 and only counts while dormant; myHeat is left alone.
            if (amberHeart && amberSealed && st == S.Dormant) sealHeat += Mathf.Clamp(d, 0f, 1f);
        }
        /// <summary>
        /// Braziers are identified by their list index, which holds across clients because
        /// SealAmber spawns them in a fixed order.
        /// </summary>
        public void SendBrazier(EmberBrazier e) { var i = braziers.IndexOf(e); if (i >= 0 && Shared && Net.RoomPv >= 4) Net.BossBrazier(i); }
        public void OnNetBrazier(int i) { if (i >= 0 && i < braziers.Count && braziers[i]) braziers[i].ToppleShared(); }
        /// <summary>Drip-caramelize that does NOT count toward the seal (visual only).</summary>
        public static void CaramelizeShown(Vector3 p, float r)
        {
            // The finally clears the flag even if Caramelize throws; while it is set,
            // AmberHoneyBurned ignores every call.
            heatMuted = true;
            try { WorldGen.Caramelize(p, r); } finally { heatMuted = false; }
        }
        static bool heatMuted;
        float heatOut, heatSendT;
        void AmberSealTick(float dt)
        {
            // At .015 a second, a full 1.0 of heat would take about 67 seconds to drain.
            sealHeat = Mathf.Max(0, sealHeat - dt * .015f);  // the heat cools off slowly
            // Unscaled time keeps the send cadence at no more than one batch per .5 s, whatever
            // the time scale.
            heatSendT -= Time.unscaledDeltaTime;
            if (heatOut > 0f && heatSendT <= 0f) { Net.BossHeat(heatOut); heatOut = 0f; heatSendT = .5f; }
            var heat = Mathf.Clamp01(sealHeat);
            // Glow alpha climbs from .2 to .7 with heat, with a ±.05 pulse whose rate rises from 2
            // to 12 radians a second.
            if (sealCore) sealCore.SetColor("_BaseColor", new Color(1f, .6f, .15f, .2f + heat * .5f + Mathf.Sin(Time.time * (2f + heat * 10f)) * .05f));
            if (sealLight) sealLight.intensity = 1.2f + heat * 3f;
            if (heat > .3f && Random.value < heat * .4f)
                Fx.Glow(center + new Vector3(Random.Range(-3f, 3f), Random.Range(.5f, 9f), Random.Range(-3f, 3f)), Art.Hex("ffc060"), 1, 0.2f, .6f, .1f, .6f);
            var p = Player.I;
            // The banner repeats every 24 s while the living player is within 16 of center.
            if (p && !p.dead && (p.Pos - center).magnitude < 16f && Time.time > sealHintT)
            {
                sealHintT = Time.time + 24f;
                Hud.Banner("SEALED IN AMBER", "Set the honey under it on fire - or topple a brazier into the channels", accent);
                Hud.Tip("amberseal", "The Amber Heart Colossus", "It sleeps sealed in amber and only BURNING HONEY melts the seal. Use fire on the honey channels under it, or hit a brazier to tip it in.", "f6c453");
            }
            if (sealHeat >= 1f)
            {
                if (Shared)
                {
                    // A shared fight wakes through the network wake path instead.
                    Wake(Player.I);
                    return;
                }
                // Only reached when the fight is not shared.
                StartCoroutine(BreakSeal());
            }
        }
        IEnumerator BreakSeal()
        {
            // Clearing amberSealed first makes any further burns and network heat ignored during
            // the sequence.
            amberSealed = false;
            st = S.Awakening;
            Hud.Banner("THE SEAL MELTS", "The Amber Heart Colossus wakes", accent);
            Sfx.Play("roar", .8f, .08f);
            // The gem trembles while the island shakes - then it bursts into amber spikes and the colossus rises.
            for (var t = 0f; t < 1.4f; t += Time.deltaTime)
            {
                // The wobble runs at 40 radians a second, and its size grows with t to about 2.8%
                // at 1.4 s.
                if (sealGem) sealGem.localScale = Vector3.one * (1f + Mathf.Sin(t * 40f) * .02f * t);
                if (Random.value < .6f) Fx.Burst(center + new Vector3(Random.Range(-3f, 3f), Random.Range(1f, 9f), Random.Range(-3f, 3f)), Art.Hex("ffb040"), 3, 4f, .12f, .4f, .6f);
                PixelCamera.Shake(0.06f);
                yield return null;
            }
            ImpactFlash.Spawn(center + Vector3.up * 4f, Art.Hex("ffc060"), 5f, .3f, true);
            Fx.Burst(center + Vector3.up * 4f, Art.Hex("ffb040"), 60, 12f, .2f, 1f, .6f);
            Fx.Ring(center + Vector3.up * .3f, Art.Hex("f6c453"), 1f, 48, 12f, true, .18f);
            for (var i = 0; i < 12; i++)
            {
                var ang = i / 12f * Mathf.PI * 2f;
                // Twelve spikes, evenly spaced in angle, each at a random radius of 5 to 9.
                AmberSpike.Spawn(center + new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * Random.Range(5f, 9f));
            }
            // Units of Team.Enemy within 6 of center take 20×DmgMul and are pushed away from it.
            Combat.Circle(center, 6f, Team.Enemy, u => u.Damage(MakeHit(20f * DmgMul, u.Pos - center, 12f, true)));
            Sfx.Play("boom", 1f, .08f); Sfx.Play("ice", .8f, .08f);
            PixelCamera.Shake(0.5f);
            if (sealGem) sealGem.gameObject.SetActive(false);
            // Its level catches up with a stronger player at the moment it stirs.
            st = S.Dormant;
            var sp = Player.I;
            // Retune only ever raises the level, never lowers it.
            if (sp && sp.level > level) Retune(sp.level);
            yield return Awaken();
        }
        void SealedHit(Hit h)
        {
            // Fire caramelizes the honey at its feet; every hit shows that it is still sealed.
            if (h.element == Element.Fire) WorldGen.Caramelize(Pos, 3f);
            Fx.Burst(Pos + Vector3.up * 3 + Random.insideUnitSphere, Art.Hex("ffc060"), 3, 3f, .08f, .3f, .6f);
            // sealHintT is shared with the banner: a float sets it six seconds ahead, which also
            // holds off the next banner, and the first float comes 4 s after a banner at the
            // earliest.
            if (Time.time > sealHintT - 20f) { Hud.Float(Pos + Vector3.up * 7f, "SEALED - burn the honey under it", accent, .9f); sealHintT = Time.time + 6f; }
        }
        // ---------------------------------------------------------- the Amber Heart's BREAKABLE WEAK SPOTS:
        // three honey plates - over the back and each shoulder - each with its own health; breaking one
        // staggers the Amber Heart and lets that blow land harder.
        float[] plateHp; int platesBroken;

        void HitAmberPlate(ref Hit h)
        {
            if (h.isDot || h.amount <= 0f) return;
            // Each plate gets maxHp × amber.bossplate, default .06; with maxHp 10000 that is 600
            // per plate.
            if (plateHp == null) { plateHp = new float[3]; for (var i = 0; i < 3; i++) plateHp[i] = maxHp * LiveConfig.F("amber.bossplate", .06f, .01f, .3f); }
            // Which plate: the side of the colossus the blow came from, in his own (yawed) rig space.
            var fromDir = h.source ? h.source.Pos - Pos : -h.dir; fromDir.y = 0;
            if (fromDir.sqrMagnitude < .01f) return;
            var local = transform.InverseTransformDirection(fromDir.normalized);
            // Behind wins first: local z < -.3 is the back plate. Otherwise x < -.3 is left and x
            // > .3 is right; a blow from the front (-1) hits no plate. For example, local (-.5, 0,
            // .2) hits the left plate.
            var pi = local.z < -.3f ? 2 : local.x < -.3f ? 0 : local.x > .3f ? 1 : -1;
            // platesBroken is a bitmask with bit 0 left, bit 1 right and bit 2 back; a broken
            // plate takes no more damage.
            if (pi < 0 || (platesBroken & (1 << pi)) != 0) return;
            // Plate damage does not reduce the blow: h.amount still reaches the boss, and only the
            // breaking blow is raised below. Overkill past zero is not carried anywhere.
            plateHp[pi] -= h.amount;
            if (plateHp[pi] > 0) return;
            platesBroken |= 1 << pi;
            if (plates[pi])
            {
                var pp = plates[pi].position;
                Fx.Burst(pp, Art.Hex("ffb040"), 30, 8f, .16f, .7f, .6f);
                ImpactFlash.Spawn(pp, Art.Hex("ffc060"), 2.4f, .2f, true);
                plates[pi].gameObject.SetActive(false);
            }
            Hud.Float(Pos + Vector3.up * 7f, pi == 2 ? "BACK PLATE BROKEN!" : pi == 0 ? "LEFT PLATE BROKEN!" : "RIGHT PLATE BROKEN!", accent, 1.2f);
            Sfx.Play("boom", .7f, .08f); PixelCamera.Shake(.25f);
            if (!Held) RunAttack(AtkPlateStagger, null);  // staggers at once, unless he is being held
            h.amount *= 1.5f;  // the broken plate is the opening - the blow lands harder through it
        }

        /// <summary>
        /// Holds busy for 1.6 s. slamPose rises from 0 to 1 over the first .3 s, holds, then falls
        /// back to 0 between 1.2 and 1.6 s, with a fixed lean of .3 the whole time.
        /// </summary>
        IEnumerator PlateStagger()
        {
            busy = true;
            for (var t = 0f; t < 1.6f; t += Time.deltaTime)
            {
                slamPose = Mathf.Clamp01(t / .3f) * (1f - Mathf.Clamp01((t - 1.2f) / .4f));
                lean = .3f; yield return null;
            }
            slamPose = 0f; lean = 0f;
            EndAttack(0.8f);
        }

        /// <summary>Picks a random attack among those his phase allows, mostly avoiding a repeat of the last one.</summary>
        void AmberChoose(Player p)
        {
            // Phase 1 draws from the first four attacks, phase 2 adds the honey flood and phase 3
            // adds the storm. A roll equal to the last attack is kept only 30% of the time and
            // rerolled otherwise.
            int a; do a = Random.Range(0, phase >= 3 ? 6 : phase >= 2 ? 5 : 4); while (a == lastAttack && Random.value < .7f);
            lastAttack = a;
            int[] map = { AtkAmberSlam, AtkAmberFreeze, AtkQuake, AtkCharge, AtkHoneyFlood, AtkAmberStorm };
            RunAttack(map[a], p);
        }
    }
}
