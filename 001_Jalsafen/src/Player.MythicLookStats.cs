/*
 * Adds glowing ornaments for mythic powers to the player's rig, computes the levelling curve and
 * all derived combat stats, grants XP and processes level-ups, and runs the per-frame update.
 * Ornament placement reads bounds of the rig's geometry children, each lookup given a default box
 * scaled by the kit's style scale, so pieces follow the body's size. RecalcStats rebuilds stats
 * from inventory sums, kit, talents, pets and renown, and GainXpFromSource calls it once per level
 * gained. Update syncs the input boundary before reading input. It then buffers ability requests
 * that could not start and retries them on later frames for 0.3 seconds of unscaled time.
 */
using UnityEngine;

namespace Jalsafen
{
    public partial class Player
    {
        /// <summary>
        /// Each block runs only when the inventory holds its power, so several powers can stack
        /// ornaments on the same rig. Positions come from the head, torso, hips, arm and leg
        /// bounds, and every size is multiplied by sc. ElyMythics.BuildLook runs last with the same
        /// scale.
        /// </summary>
        void BuildMythicLook()
        {
            GearLook L = BuildLook();
            float sc = kit.Style.scale;
            // A zero or negative style scale would collapse or mirror every part, so it falls back
            // to 1.
            if (sc <= 0f) sc = 1f;
            System.Func<Transform, Vector3, Vector3, Material, GameObject> Mk =
                (Transform t, Vector3 pos, Vector3 size, Material m) => HumanoidRig.Part(t, pos, size, m);

            Bounds hb = GeoBounds(rig.head, "HeadGeometry",
                new Bounds(new Vector3(0, 0.3f, 0) * sc, new Vector3(0.4f, 0.5f, 0.4f) * sc));
            Bounds tb = GeoBounds(rig.torso, "torsoGeometry",
                new Bounds(new Vector3(0, 0.35f, 0) * sc, new Vector3(0.6f, 0.65f, 0.42f) * sc));
            Bounds hpb = GeoBounds(rig.hips, "hipsGeometry",
                new Bounds(new Vector3(0, -0.05f, 0) * sc, new Vector3(0.56f, 0.3f, 0.4f) * sc));
            // The z just behind the torso's rear face, pushed 0.09*sc further back when a cape
            // exists. With the default torso box at sc = 1, min.z is -0.21, so back is -0.23, or
            // -0.32 with a cape.
            float back = tb.min.z - 0.02f * sc - (rig.cape ? 0.09f * sc : 0f);

            // ---- HEAD ----
            if (Has(Power.GildedCrown) || Has(Power.FrozenCrown))
            {
                // FrozenCrown wins when both crowns are held, giving glowing ice spikes that are
                // taller than the gilded ones.
                bool iced = Has(Power.FrozenCrown);
                Material spikeM = iced ? Glow(Art.Hex("8fe0ff"), 2.4f) : Art.Mat("metal", Art.Hex("ffd34a"), new Color(1.2f, 0.9f, 0.2f), 0.05f);
                // The ring radius is capped at 0.32*sc, then shrunk to 78% so the spikes sit
                // inside the head outline. The default head's x extent is 0.2, giving rx = 0.156
                // at sc = 1.
                float rx = Mathf.Min(hb.extents.x, 0.32f * sc) * 0.78f, rz = Mathf.Min(hb.extents.z, 0.32f * sc) * 0.78f;
                for (int i = 0; i < 8; i++)
                {
                    // Eight spikes, spaced 45 degrees apart around the head.
                    float ang = i * Mathf.PI / 4f;
                    // Even-index spikes get full height and odd ones 62%, alternating tall and
                    // short. A gilded odd spike at sc = 1 is 0.15 * 0.62 = 0.093 tall.
                    float h = (i % 2 == 0 ? 1f : 0.62f) * (iced ? 0.22f : 0.15f) * sc;
                    // The spike is raised by half its height from a base 0.02*sc below the head's
                    // top.
                    Vector3 pos = new Vector3(hb.center.x + Mathf.Cos(ang) * rx, hb.max.y - 0.02f * sc + h * 0.5f, hb.center.z + Mathf.Sin(ang) * rz);
                    var sp = Mk(rig.head, pos, new Vector3(0.065f, h, 0.065f) * sc, spikeM);
                    // Tilts each spike by up to 12 degrees, splitting the tilt between the x and z
                    // axes according to its angle around the ring.
                    sp.transform.localRotation = Quaternion.Euler(Mathf.Sin(ang) * -12f, 0, Mathf.Cos(ang) * 12f);
                    // Only the ice spikes take the helm aura ornament.
                    if (iced) ItemAuraOrnaments17.Apply(rig, sp.GetComponent<Renderer>(), L, Slot.Helm);
                }
            }

            // ---- TORSO ----
            if (Has(Power.AvalancheCore))
            {
                for (int i = 0; i < 4; i++)
                {
                    // Four shards at x offsets of -1.5, -0.5, 0.5 and 1.5 times 0.13*sc, near the
                    // top of the torso at the back plane.
                    var shard = Mk(rig.torso, new Vector3((i - 1.5f) * 0.13f * sc, tb.max.y - 0.08f * sc, back),
                        new Vector3(0.07f, 0.3f, 0.07f) * sc, Glow(Art.Hex("8fe0ff"), 2.2f));
                    // Each shard is tipped back 35 degrees and fanned from -22.5 to 22.5 degrees
                    // around z.
                    shard.transform.localRotation = Quaternion.Euler(-35, 0, (i - 1.5f) * 15);
                    ItemAuraOrnaments17.Apply(rig, shard.GetComponent<Renderer>(), L, Slot.Chest);
                }
            }
            if (Has(Power.GreymawFang))
            {
                // Three fangs at x = -0.09, 0 and 0.09 times sc. The outer two sit 0.03*sc lower,
                // forming a V just in front of the torso's front face.
                for (int i = -1; i <= 1; i++)
                    Mk(rig.torso, new Vector3(i * 0.09f * sc, tb.max.y - 0.18f * sc - Mathf.Abs(i) * 0.03f * sc, tb.max.z + 0.012f * sc),
                        new Vector3(0.045f, 0.11f, 0.035f) * sc, Glow(Art.Hex("ff3a2a"), 2f));
            }
            if (Has(Power.CinderwingMantle))
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    // Builds one pivot per side at x = ±0.15*sc. The wing hangs from the pivot, so
                    // the MythicMotion added below moves the pivot rather than the mesh.
                    var wp = HumanoidRig.Pivot("wing", rig.torso, new Vector3(side * 0.15f * sc, tb.max.y - 0.1f * sc, back));
                    var feather = Art.MeshObject("Cinderwing feathers", CinderwingShape31.Wing(side), LightBody(Art.Hex("ff7a2a"), 2.6f), wp, Vector3.zero, false);
                    // The wing mesh is not built with sc, so the scale is applied here to match
                    // the other parts.
                    feather.transform.localScale = Vector3.one * sc;
                    feather.GetComponent<Renderer>().receiveShadows = false;
                    ItemAuraOrnaments17.Apply(rig, feather.GetComponent<Renderer>(), L, Slot.Chest);
                    // Motion mode 1, with the side sign passed so each wing can move mirrored.
                    wp.gameObject.AddComponent<MythicMotion>().Set(1, side);
                }
            }

            // ---- ARMS (fire rings at the wrists) ----
            if (Has(Power.MoltenGrip))
            {
                foreach (Transform arm in new[] { rig.armL, rig.armR })
                {
                    // Rigs with a drawElbow child get the ring on that child. pivot =
                    // -localPosition moves the default forearm box from arm space into elbow
                    // space: an elbow at y = -0.3 shifts the default centre up by 0.3.
                    Transform holder = arm; Vector3 pivot = Vector3.zero;
                    Transform de = arm != null ? arm.Find("drawElbow") : null;
                    if (de != null) { holder = de; pivot = -de.localPosition; }
                    string geoName = de != null ? "DrawForearmGeometry" : (arm == rig.armL ? "arm_lGeometry" : "arm_rGeometry");
                    Bounds fb = GeoBounds(holder, geoName, new Bounds(new Vector3(0, -0.45f, 0) * sc + pivot, new Vector3(0.2f, 0.5f, 0.22f) * sc));
                    // The ring sits 0.2*sc above the forearm's bottom. The default box spans -0.7
                    // to -0.2 at sc = 1, so wy is -0.5.
                    float wy = fb.min.y + 0.2f * sc;
                    // The ring is 0.03*sc wider than the forearm on x and z so it wraps around it.
                    Mk(holder, new Vector3(fb.center.x, wy, fb.center.z),
                        new Vector3(fb.size.x + 0.03f * sc, 0.1f * sc, fb.size.z + 0.03f * sc),
                        Glow(Art.Hex("ff5a1a"), 2.4f));
                }
            }

            // ---- LEGS (hooves of flame) ----
            if (Has(Power.TyrantHooves))
            {
                foreach (Transform leg in new[] { rig.legL, rig.legR })
                {
                    string geoName = leg == rig.legL ? "leg_lGeometry" : "leg_rGeometry";
                    Bounds lb = GeoBounds(leg, geoName, new Bounds(new Vector3(0, -0.4f, 0) * sc, new Vector3(0.24f, 0.8f, 0.3f) * sc));
                    // The hoof is 0.06*sc tall and centred 0.035*sc above the leg bottom. The
                    // default leg box bottoms at -0.8, so the centre is -0.765 at sc = 1.
                    Mk(leg, new Vector3(lb.center.x, lb.min.y + 0.035f * sc, lb.center.z),
                        new Vector3(lb.size.x + 0.04f * sc, 0.06f * sc, lb.size.z + 0.04f * sc),
                        Glow(Art.Hex("ffb04a"), 2.2f));
                }
            }

            // ---- BELT (Skrag's charge, pouch) ----
            float side2 = hpb.extents.x + 0.05f * sc;
            // side2 places belt items just outside the hips' half width, 0.33 with default hips at
            // sc = 1. The charges go on -x and the purse on +x.
            if (Has(Power.SkragsFuse))
            {
                // Two charges stacked 0.14*sc apart. Each is a dark cube with a small glowing
                // piece 0.09*sc above the cube's centre.
                for (int i = 0; i < 2; i++)
                {
                    Mk(rig.hips, new Vector3(-side2, hpb.center.y - 0.05f * sc + i * 0.14f * sc, hpb.center.z + 0.05f * sc),
                        new Vector3(0.13f, 0.13f, 0.13f) * sc, Art.Mat("white", Art.Hex("2a2a30"), null, 0.05f));
                    Mk(rig.hips, new Vector3(-side2, hpb.center.y + 0.04f * sc + i * 0.14f * sc, hpb.center.z + 0.05f * sc),
                        new Vector3(0.03f, 0.07f, 0.03f) * sc, Glow(Art.Hex("ffb04a"), 3f));
                }
            }
            if (Has(Power.VagrantPurse))
            {
                Mk(rig.hips, new Vector3(side2, hpb.center.y - 0.05f * sc, hpb.center.z), new Vector3(0.18f, 0.2f, 0.16f) * sc,
                    Art.Mat("leather", Art.Hex("c8a050"), new Color(0.6f, 0.45f, 0.1f), 0.05f));
                Mk(rig.hips, new Vector3(side2, hpb.center.y + 0.08f * sc, hpb.center.z), new Vector3(0.1f, 0.05f, 0.1f) * sc,
                    Glow(Art.Hex("ffd34a"), 2f));
            }
            if (Has(Power.SerpentCoil))
            {
                // Ten beads on an ellipse 0.07*sc outside the torso near its bottom. The sin(2a)
                // term lifts and drops them by 0.02*sc twice around the ring.
                int n = 10; float rx = tb.extents.x + 0.07f * sc, rz = tb.extents.z + 0.07f * sc;
                for (int i = 0; i < n; i++)
                {
                    float a = i * Mathf.PI * 2f / n;
                    Mk(rig.torso, new Vector3(tb.center.x + Mathf.Cos(a) * rx, tb.min.y + 0.1f * sc + Mathf.Sin(a * 2f) * 0.02f * sc, tb.center.z + Mathf.Sin(a) * rz),
                        new Vector3(0.12f, 0.08f, 0.12f) * sc, Glow(Art.Hex("ff6a1a"), 2.2f));
                }
            }
            if (Has(Power.WeaversSilk))
            {
                for (int i = 0; i < 5; i++)
                {
                    // Five filaments at x from -0.2 to 0.2 times sc on the back plane, each tipped
                    // 12 degrees back and fanned 8 degrees apart.
                    var fil = Mk(rig.torso, new Vector3((i - 2) * 0.1f * sc, tb.center.y - 0.1f * sc, back), new Vector3(0.02f, 0.75f, 0.02f) * sc, LightBody(Art.Hex("cfe8ff"), 1.8f));
                    fil.transform.localRotation = Quaternion.Euler(-12, 0, (i - 2) * 8);
                    ItemAuraOrnaments17.Apply(rig, fil.GetComponent<Renderer>(), L, Slot.Chest);
                }
            }
            // Floaters use mode 0, 2 or 3. Mode 2 builds the box-shaped piece and helm handling in
            // AddFloater; the other modes build blobs.
            if (Has(Power.ShardmotherHeart)) AddFloater(Art.Hex("c07aff"), 0, 0.14f);
            if (Has(Power.MirrorVeil))
            {
                AddFloater(Art.Hex("d8a8ff"), 2, 0.2f);
            }
            if (Has(Power.GulpsGullet)) AddFloater(Art.Hex("b0ff4a"), 3, 0.12f);
            ElyMythics.BuildLook(this, rig, sc);
        }

        /// <summary>
        /// Every call makes a new holder under the rig. The mesh is cached per mode in
        /// floaterMeshes, so size only matters when a mode's mesh is first built.
        /// </summary>
        void AddFloater(Color c, int mode, float size)
        {
            Transform h = new GameObject("mythicFloater").transform;
            h.SetParent(rig.transform, false);
            // The !m test also catches a destroyed Unity mesh, which compares equal to null, so it
            // gets rebuilt.
            if (!floaterMeshes.TryGetValue(mode, out var m) || !m)
            {
                var mb = new MeshBuilder();
                // Mode 2 uses a fixed 0.32 by 0.38 by 0.06 box and ignores size. Other modes build
                // a blob, passing 7 + mode (7 for mode 0, 10 for mode 3) as its integer argument.
                if (mode == 2) mb.Box(Vector3.zero, new Vector3(0.32f, 0.38f, 0.06f));
                else mb.Blob(Vector3.zero, Vector3.one * size, 7 + mode, 0.12f);
                m = mb.Build("mythicFloater" + mode);
                floaterMeshes[mode] = m;
            }
            // Mode 2 always glows. The other modes use FxArt.OrbShell and fall back to Glow when
            // it returns null.
            var o = Art.MeshObject("floater", m,
                mode == 2
                    ? Glow(c, 2.6f)
                    : (FxArt.OrbShell(c) ?? Glow(c, 2.6f)),
                h);
            // Adds two dark plates at x = ±0.07 and z = 0.035, just ahead of the box's 0.03
            // half-depth front face.
            if (mode == 2)
            {
                HumanoidRig.Part(o.transform, new Vector3(-0.07f, 0.05f, 0.035f), new Vector3(0.06f, 0.04f, 0.01f),
                    Art.Mat("white", Art.Hex("1a1020"), null, 0.05f));
                HumanoidRig.Part(o.transform, new Vector3(0.07f, 0.05f, 0.035f), new Vector3(0.06f, 0.04f, 0.01f),
                    Art.Mat("white", Art.Hex("1a1020"), null, 0.05f));
            }
            GearLook L = BuildLook();
            // The mode 2 floater takes the helm aura; the others take whatever body slot BodySlot
            // picks from the look.
            ItemAuraOrnaments17.Apply(rig, o.GetComponent<Renderer>(), L, mode == 2 ? Slot.Helm : ItemAuraOrnaments17.BodySlot(L));
            // Motion mode 2 for the box floater and 0 for blobs. The floater mode is passed as the
            // second argument.
            h.gameObject.AddComponent<MythicMotion>().Set(mode == 2 ? 2 : 0, mode);
        }

        public long XpToNext
        {
            get
            {
                // A power curve with a 3% boost per level past 30, 6% per level past 90, and
                // LateCurve from 185 on. Level 10 needs round(70 * 10^1.55), about 2,484; level 40
                // needs about 27,690 after the 1.3 factor.
                double v = 70.0 * System.Math.Pow(level, 1.55) * (1.0 + 0.03 * Mathf.Max(0, level - 30)) * (1.0 + 0.06 * Mathf.Max(0, level - 90)) * LateCurve(level);
                return (long)System.Math.Min(XpCeiling, System.Math.Round(v));   // cannot overflow
            }
        }

        // Post-185 steepness knobs (xp.late, xp.late210, xp.elysium, xp.late225, xp.past250). xp.late is the ramp
        // multiplier (default 1 = shipped curve; 0 disables, higher = steeper).
        static double LateCurve(int lv)
        {
            double lt = LiveConfig.F("xp.late", 1f, 0f, 3f);
            // Below 185, or with xp.late at 0 (it is clamped to 0..3), the curve is left
            // untouched.
            if (lv < 185 || lt <= 0d) return 1.0;
            // Each band clamps its level with Min, so levels past a band keep that band's full
            // factor. At the default lt = 1, level 190 gives 1.6 and level 200 gives 2.8 from this
            // line.
            double m = 1.0 + 0.12 * lt * (Mathf.Min(lv, 200) - 185);
            // Level 200 adds a one-time ×(1 + 1.5*lt) jump, then compounds 12%*lt per level to
            // 210. At the defaults, level 200 totals 7.0 and level 205 totals about 12.3.
            if (lv >= 200) m *= (1.0 + 1.5 * lt) * System.Math.Pow(1.0 + 0.12 * lt, Mathf.Min(lv, 210) - 200);
            if (lv > 210) m *= System.Math.Pow(1f + LiveConfig.F("xp.late210", 0.025f, 0f, 0.12f), Mathf.Min(lv, 225) - 210);
            // Past 225, xp.elysium (default 3) multiplies in once, then xp.late225 compounds per
            // level up to 250.
            if (lv > 225) m *= LiveConfig.F("xp.elysium", 3f, 1f, 50f) * System.Math.Pow(1f + LiveConfig.F("xp.late225", 0.12f, 0f, 0.5f), Mathf.Min(lv, 250) - 225);
            // Past 250 the compounding has no upper level bound: 25% per level by default.
            if (lv > 250) m *= System.Math.Pow(1f + LiveConfig.F("xp.past250", 0.25f, 0f, 1f), lv - 250);
            return m;
        }

        /// <summary>The capstone — levelling stops here for now.</summary>
        public static int LevelCap { get { return Mathf.RoundToInt(LiveConfig.F("level.cap", CapDefault, 1f, CapDefault)); } }

        /// <summary>
        /// Recomputes every stat from scratch on each call, so it can be called repeatedly without
        /// stacking. Gear percentages become fractions by dividing inventory sums by MaxEnergy.
        /// Talents, pets, renown, relics and map rules apply afterwards, in that order.
        /// </summary>
        public void RecalcStats()
        {
            float w = inv.Sum(Stat.WeaponDamage);
            // Without weapon damage, a base of 6 is used. At level 11 that becomes 6 * 1.7 = 10.2.
            if (w <= 0f) w = 6f;
            WeaponDamage = w * (1f + 0.07f * (level - 1));
            DmgMul = 1f + inv.Sum(Stat.DamagePct) / MaxEnergy;
            AtkSpd = 1f + inv.Sum(Stat.AttackSpeed) / MaxEnergy;
            // Crit starts from a base of 5 plus kit and gear bonuses, then goes through the same
            // MaxEnergy division.
            CritChance = (5f + kit.CritBonus + inv.Sum(Stat.CritChance)) / MaxEnergy;
            CritMul = 1.5f + inv.Sum(Stat.CritDamage) / MaxEnergy;
            // The health fraction is captured before maxHp changes so current health can be
            // rescaled to the new maximum. On the first call maxHp is 0, giving a fraction of 1
            // and full health.
            float frac = maxHp > 0 ? hp / maxHp : 1f;
            // Base life is 120 plus 16 per level above 1; level 10 starts from 264 before gear and
            // multipliers.
            maxHp = (120 + 16 * (level - 1) + inv.Sum(Stat.MaxHp)) * kit.HpMul * Talents.HpMul(this) * Renown.Bonus(this);
            armor = inv.Sum(Stat.Armor) + level * 2 + kit.ArmorBonus;
            MoveMul = 1f + (inv.Sum(Stat.MoveSpeed) + kit.MoveBonus) / MaxEnergy;
            // Cooldown reduction is capped at 0.4 however much gear adds.
            Cdr = Mathf.Min(0.4f, inv.Sum(Stat.Cdr) / MaxEnergy);
            LifeOnHit = inv.Sum(Stat.LifeOnHit);
            EnergyMul = (1f + inv.Sum(Stat.EnergyGain) / MaxEnergy) * kit.EnergyMul;
            Regen = 1f + level * 0.25f + inv.Sum(Stat.HpRegen);
            // An active fortune buff adds MaxEnergy points to both magic find and gold find.
            MagicFind = level * 0.5f + inv.Sum(Stat.MagicFind) + (fortuneBuffT > 0 ? MaxEnergy : 0);
            GoldFind = inv.Sum(Stat.GoldFind) + (fortuneBuffT > 0 ? MaxEnergy : 0);
            // Renewal triples regen here, before Talents and Pets run.
            if (renewalBuffT > 0f) Regen *= 3f;
            FirePct = inv.Sum(Stat.FireDamage) / MaxEnergy;
            FrostPct = inv.Sum(Stat.FrostDamage) / MaxEnergy;
            ArcanePct = inv.Sum(Stat.ArcaneDamage) / MaxEnergy;
            damageTakenMul = kit.DamageTakenMul;
            Talents.ApplyStats(this);
            XpBonus = 0f; // Pets.ApplyStats raises it below; reset first to avoid compounding each RecalcStats
            Pets.ApplyStats(this);
            // Renown multiplies damage here, after talents and pets, and also multiplies life in
            // the maxHp line above.
            DmgMul *= Renown.Bonus(this);
            // Relics far outclass normal Epics.
            if (Has(Power.RelicDawnstring) || Has(Power.RelicWorldsplitter) || Has(Power.RelicEclipseFang) || Has(Power.RelicHeavensAxis)) DmgMul *= 1.4f;
            // These multipliers stack: one of the four listed relics plus RelicAbyssHeart gives
            // 1.4 * 1.25 = 1.75.
            if (Has(Power.RelicAbyssHeart)) DmgMul *= 1.25f;
            var eqW = inv.Equipped(Slot.Weapon);
            // The equipped weapon's VetBonus multiplies damage whenever a weapon is equipped.
            if (eqW != null) DmgMul *= eqW.VetBonus;
            if (Has(Power.RelicRiftwalkers)) MoveMul += 0.2f;
            // Life multipliers applied here are still covered by the final rescale, because the
            // fraction was taken earlier.
            if (Has(Power.RelicUndyingCrown)) maxHp *= 1.3f;
            if (Has(Power.HeartOfAmber)) maxHp *= 1.25f;
            // The mythic refresh and map-specific stat passes run last, so they see every value
            // set above.
            LodeMythics.Refresh(this);
            if (World.Map == MapId.LodestarReaches || LodeRule.Anywhere) LodeStats();
            if (World.Map == MapId.Elysium) ElyStats();
            // Restores the saved health fraction against the new maximum, never below 1. For
            // example, a fraction of 0.5 with maxHp 300 gives 150.
            hp = Mathf.Clamp(frac * maxHp, 1f, maxHp);
        }

        /// <summary>
        /// Uses the current map and balance version 2, while the three-argument entry point
        /// defaults to version 3.
        /// </summary>
        public void GainXp(long amount)
        {
            GainXpFromSource(amount, World.Map, 2);
        }

        public void GainXp(long amount, MapId sourceMap, int balanceVersion) =>
            GainXpFromSource(amount, sourceMap, balanceVersion);

        public void GainXpFromSource(long amount, MapId sourceMap, int balanceVersion = 3)
        {
            // Zero or negative amounts are ignored, before any bonus or float text.
            if (amount <= 0) return;
            // The pet XP bonus applies first; the global xp.mul and the other bonus then multiply,
            // and the result is kept at least 1. For example, 100 XP with a 0.2 bonus and all
            // other multipliers at 1 becomes 120.
            if (XpBonus > 0f) amount = (long)System.Math.Round(amount * (1.0 + XpBonus));
            amount = System.Math.Max(1, (long)System.Math.Round(amount * (LiveConfig.F("xp.mul", 1f, 0.1f, 5f) * (1f + TwitchLink.XpBonus))));
            // Early-journey scaling adjusts by player level, then by source map and balance
            // version.
            amount = EarlyJourneyBalance01.ScaleXp(amount, level);
            amount = EarlyJourneyBalance01.ScaleInitialOriginXp(amount, sourceMap, balanceVersion);
            xp += amount;
            if (this == I) Session.Xp(amount, 0);
            Hud.Float(Pos + Vector3.up * 2.4f, "+" + amount + " XP", Art.Hex("b48cff"), 0.7f);
            // At the cap, xp is held one below the threshold. The level-up loop therefore never
            // runs and the gain still shows.
            if (level >= LevelCap)
            {
                if (xp >= XpToNext) xp = XpToNext - 1;
                if (this == I) Hud.Tip("levelcap", "Level cap " + LevelCap, "The rift holds you at level " + LevelCap + " for now. New regions raise the cap.", "ffe08a");
                return;
            }
            // The loop lets one large gain grant several levels. Each pass subtracts the current
            // level's threshold before incrementing the level.
            while (xp >= XpToNext && level < LevelCap)
            {
                xp -= XpToNext;
                // Snapshots life, effective damage and armor before the level so the banner can
                // report the gains.
                float old = maxHp, oldDmg = WeaponDamage * DmgMul, oldArm = armor;
                level++;
                if (this == I) Session.Xp(0, 1);
                RecalcStats();
                // The relative damage increase is multiplied by MaxEnergy to match the stat units;
                // an old damage of 0 reports no gain.
                float dmgGain = oldDmg > 0 ? (WeaponDamage * DmgMul / oldDmg - 1f) * MaxEnergy : 0f;
                // The damage and armor parts appear only when the gain reaches 0.5 or 1
                // respectively.
                string lifeGain = "+" + Mathf.RoundToInt(maxHp - old) + " life" + (dmgGain >= 0.5f ? "  ·  +" + Mathf.RoundToInt(dmgGain) + "% damage" : "")
                    + (armor - oldArm >= 1f ? "  ·  +" + Mathf.RoundToInt(armor - oldArm) + " armor" : "");
                // A level-up fully restores health and energy, after RecalcStats has set the new
                // maxima.
                hp = maxHp; energy = MaxEnergy;
                Sfx.Play("levelup", 0.9f, 0f);
                Fx.Glow(Pos, Art.Hex("ffe08a"), 60, 1.2f, 4f, 0.14f, 1.4f);
                Fx.Ring(Pos, Art.Hex("ffe08a"), 1f, 32, 6f, hot: true, size: 0.16f);
                ImpactFlash.Spawn(Pos + Vector3.up, Art.Hex("ffe08a"), 2.4f, 0.3f);
                PixelCamera.Shake(0.3f);
                // The raise pose only plays in the Free state, so it does not interrupt other
                // actions.
                if (rig && state == State.Free) rig.Play(Pose.Raise, 0.6f, 1f, -1f);
                StartCoroutine(LevelPillar());
                Juice.SlowMo(0.25f, 0.5f);
                Hud.Callout(Pos + Vector3.up * 3.2f, "LEVEL UP!", Art.Hex("ffe08a"));
                // A life gain under 1 falls back to a generic line.
                Hud.ProgressBanner("LEVEL " + level + "!", maxHp - old >= 1f ? lifeGain : "Your attributes increased", Art.Hex("ffe08a"), sound: "level");
                // Starts at region index 1 and is bounded by both arrays. It announces each region
                // whose minimum level equals the new level.
                for (int rg = 1; rg < Regions.All.Length && rg < Waykeeper.MinLevel.Length; rg++)
                    if (Waykeeper.MinLevel[rg] == level)
                    {
                        var rm = Regions.Meta(Regions.All[rg]);
                        Hud.ProgressBanner("NEW REGION OPEN", rm.title + "  ·  " + rm.levels + "  ·  speak to the Waykeeper", rm.color, sound: null);
                        Hud.Log(rm.title + " is now open to you.", rm.color);
                    }
                // Submitting and saving happen on every level gained, inside the loop.
                Online.Submit("level", level);
                Online.SaveChar();
                // Fires only for the local player, at levels 20, 30, 40 and so on.
                if (this == I && level >= 20 && level % 10 == 0) DiscordLink.Feed("level");
                // Checks six talent tiers and flags the HUD for any tier unlocked at this level.
                for (int ti = 0; ti < 6; ti++)
                    if (Talents.UnlockLevel[ti] == level)
                    {
                        Hud.ProgressBanner("NEW TALENT TIER", Talents.TierName[ti] + " unlocked  ·  press T to choose", Talents.TierColor[ti], sound: null);
                        Hud.TalentNew = true;
                    }
                Hud.Log("You reached level " + level + ".", Art.Hex("ffe08a"));
            }
        }

        /// <summary>
        /// Gains are scaled by EnergyMul and capped at MaxEnergy; a negative e reduces energy.
        /// </summary>
        public void AddEnergy(float e) { energy = Mathf.Min(MaxEnergy, energy + e * EnergyMul); }

        public bool Has(Power pw) { return inv.Has(pw); }

        /// <summary>
        /// The owner check, aura, input boundary, played time and buffer expiry run before the
        /// pause check, so they still run when dt is zero. Buffers use unscaled time, so slow
        /// motion does not stretch their window.
        /// </summary>
        void Update()
        {
            SeasonWardrobe.ValidateOwner(this);
            TickItemAura17();
            SyncInputBoundary(Hud.BlockingInput);
            TickPlayed();
            ExpireBufferedInput(Time.unscaledTime);
            float dt = Time.deltaTime;
            // With a zero delta, such as when paused, nothing below runs.
            if (dt <= 0f) return;
            TickStatus(dt);
            for (int i = 0; i < abilities.Length; i++)
                if (abilities[i].cdLeft > 0f) abilities[i].cdLeft -= dt;
            { int maxD = 1 + (kit != null ? kit.ExtraDashCharges : 0);
                // Extra dash charges refill one at a time toward 1 plus the kit's extras. The
                // timer restarts at dashExtraTotal only while charges are still missing.
                if (dashExtra < maxD)
                {
                    dashExtraT -= dt;
                    if (dashExtraT <= 0f)
                    {
                        dashExtra = Mathf.Min(maxD, dashExtra + 1);
                        if (dashExtra < maxD) dashExtraT = dashExtraTotal;
                        Fx.Glow(Pos + Vector3.up, kit.TrailColor, 6, 0.4f, 1f, 0.12f, 1.2f);
                        Sfx.Play("charge", 0.15f, 0.08f);
                    }
                } }
            // While dead, only the respawn timer advances; the rest of the frame is skipped.
            if (dead) { respawnT -= dt; if (respawnT <= 0f) Respawn(); return; }
            // Aim follows your cursor every frame, even mid-swing, so a click re-aims freely.
            if (PixelCamera.I)
            {
                aimPoint = GameInput.Touch ? TouchControls.AimPoint(this) : PixelCamera.I.MouseGround(0f);
                Vector3 ad = aimPoint - Pos; ad.y = 0f;
                // Offsets under 0.1 units (squared 0.01) keep the previous aim direction, so a
                // cursor on the player does not produce a zero vector.
                if (ad.sqrMagnitude > 0.01f) aimDir = ad.normalized;
            }
            // Slots: Space 2, F 6, right mouse 1, Spell2 1 as the extra form, Q 3, E 4 and R 5.
            // Held Shift asks for the extra form.
            if (!Hud.BlockingInput && GameInput.GameplayReady)
            {
                bool shiftNow = GameInput.GameplayHeld(GameInput.K.Shift);
                // Shift-dash only requests the extra form when ability 2 has an extra cost.
                if (GameInput.GameplayDown(GameInput.K.Space)) Request(2, shiftNow && abilities[2].exCost > 0);
                if (GameInput.GameplayDown(GameInput.K.F)) Request(6, false);
                if (GameInput.GameplayRMBDown && !Hud.InventoryOwnsGameplayPointer10() && (GameInput.Touch || !Hud.MouseOverUI)) Request(1, shiftNow);
                if (GameInput.GameplayDown(GameInput.K.Spell2) && kit.ExtraSlot != null) Request(1, true);  // 2 = class special
                if (GameInput.GameplayDown(GameInput.K.Q)) Request(3, shiftNow);
                if (GameInput.GameplayDown(GameInput.K.E) && !Hud.NpcPromptClaimsKey) Request(4, shiftNow);
                if (GameInput.GameplayDown(GameInput.K.R)) Request(5, shiftNow);
                if (GameInput.GameplayDown(GameInput.K.G)) DrinkFlask();
                if (GameInput.GameplayDown(GameInput.K.V)) Relics.TryUse(this);
                // Left mouse ignores clicks owned by the inventory or over the UI on non-touch
                // input.
                if (GameInput.GameplayLMB && !Hud.InventoryOwnsGameplayPointer10() && (GameInput.Touch || !Hud.MouseOverUI))
                    if (bufSlot < 0) TryStart(0, false);                               // held attack chains hits
            }
            // Runs after input is read, so a request that failed just now is retried this same
            // frame.
            TickBufferedInput(Time.unscaledTime);
            kit.Tick(dt);
            TickBuffs(dt);
            TickFlask(dt);
            if (relicCd > 0) relicCd -= dt;
            TickStreak();
            TickGhosts(dt);
            TickStyle(dt);
            if (World.Map == MapId.LodestarReaches || LodeRule.Anywhere) LodeTick(dt);
            if (World.Map == MapId.Elysium) ElyTick(dt);
            // At style rank 5, every 10 seconds submits 10 more points. Subtracting 10 keeps the
            // leftover time.
            if (StyleRank == 5) { sTime += dt; if (sTime >= 10f) { sTime -= 10f; Online.Submit("style", Online.AddStat("style", 10), false); } }
            if (!petChecked) { petChecked = true; Companion.Ensure(this); }   // first frame in world
            Boons.Tick(this, dt);
            if (rig && state != State.Dashing && rig.dashP >= 0f) rig.dashP = -1f;   // safety: dash lean can't outlive the dash
            TickFootprints();
            // Standing in brush sets Hidden. The hint shows once because brushHint is never reset
            // here.
            bool inBrush = !dead && WorldGen.InBrush(Pos);
            Hidden = inBrush;
            if (inBrush)
            {
                brushT += dt;
                if (!brushHint) { brushHint = true; Hud.Float(Pos + Vector3.up * 2.6f, "Hidden in tall grass", Art.Hex("b6ffb0"), 1.2f); }
                // After 0.6 seconds in brush, ambushT is held at 1.5 every frame. Leaving brush
                // lets it decay, so the ambush stays ready for 1.5 seconds afterwards.
                if (brushT > 0.6f)
                {
                    // Announces readiness only when ambushT was not already positive.
                    if (ambushT <= 0f) Hud.Float(Pos + Vector3.up * 2.4f, "AMBUSH READY", Art.Hex("ffd34a"), 0.8f);
                    ambushT = 1.5f;
                }
            }
            else { brushT = 0; if (ambushT > 0) ambushT -= dt; }
            if (perfectT > 0f)
            {
                perfectT -= dt;
                // Sparkles appear on roughly 40% of frames while the perfect timer runs.
                if (Random.value < 0.4f) Fx.Glow(Pos + Vector3.up * 1.2f, kit.TrailColor, 1, 0.5f, 1f, 0.09f, 1.2f);
            }
            // Squash follows the landing timer over its 0.12 second span, clamped to 0..1.
            if (landT > 0f) { landT -= dt; if (rig) rig.squash = Mathf.Clamp01(landT / 0.12f); }
            if (trailT > 0)
            {
                trailT -= dt;
                // When the trail timer runs out, both trails stop emitting.
                if (trailT <= 0) { if (trailMain) trailMain.emitting = false; if (trailOff) trailOff.emitting = false; }
            }
            // State, movement, powers and recovery run last, after input and timers are settled.
            UpdateState(dt);
            Move(dt);
            TickPowers(dt);
            TickRecovery(dt);
        }

        void TickPowers(float dt)
        {
            if (Has(Power.CinderwingMantle))
            {
                if (Random.value < 0.6f)
                    Fx.Fire(Pos + Vector3.up * 0.8f + Random.insideUnitSphere * 0.4f, 1, 0.3f, 1.4f, 0.16f);
                auraT -= dt;
                // The aura hits enemies within 3.2 units once per second, calling HitEnemy with
                // 0.35 and Element.Fire.
                if (auraT <= 0f)
                {
                    auraT = 1f;
                    Combat.Circle(Pos, 3.2f, Team.Player, u => HitEnemy(u, 0.35f, u.Pos - Pos, 0, Element.Fire, false, 0, 0, 0, 0, 0, 0.5f, bleed: 0f));
                }
            }
            // The frozen crown timer only counts down while that power is held.
            if (Has(Power.FrozenCrown) && frozenCrownT > 0f) frozenCrownT -= dt;
        }

        void Request(int slot, bool ex)
        {
            // A failed start buffers the slot for 0.3 seconds of unscaled time, replacing any
            // earlier buffered request. A success clears the buffer if it held the same slot.
            if (!TryStart(slot, ex)) { bufSlot = slot; bufEx = ex; bufUntil = Time.unscaledTime + 0.3f; return; }
            if (bufSlot == slot) { bufSlot = -1; bufUntil = 0f; }
        }

        void ExpireBufferedInput(float now)
        {
            if (bufSlot < 0) return;
            // The buffer is dropped when the HUD blocks input, gameplay is not ready, or the
            // window has passed.
            if (Hud.BlockingInput || !GameInput.GameplayReady || now >= bufUntil) { bufSlot = -1; bufUntil = 0f; }
        }

        void TickBufferedInput(float now)
        {
            ExpireBufferedInput(now);
            if (bufSlot < 0) return;
            // Retries every frame until the start succeeds or the buffer expires.
            if (TryStart(bufSlot, bufEx)) { bufSlot = -1; bufUntil = 0f; }
        }

        internal void CancelInputBoundary()
        {
            // Ghosts keep their state unchanged.
            if (ghost) return;
            depthsPvpAttack = default;
            depthsPvpChargeOpen = false;
            bufSlot = -1;
            bufUntil = 0f;
            // Velocity is zeroed only outside dashes, lunges and flight, so those movements keep
            // their momentum across a menu or focus loss.
            if (state != State.Dashing && lungeT <= 0f && !LodeFlying)
            {
                vel = Vector3.zero;
                prevVel = Vector3.zero;
            }
        }

        void SyncInputBoundary(bool blocked)
        {
            // Gameplay input is reset only when the blocked state changes, so keys held before a
            // menu opens or closes do not carry over.
            if (blocked != inputWasBlocked)
            {
                inputWasBlocked = blocked;
                GameInput.ResetGameplayInput();
            }
            // The cancel repeats every frame while blocked or without gameplay focus.
            if (blocked || !GameInput.HasGameplayFocus) CancelInputBoundary();
        }
    }
}
