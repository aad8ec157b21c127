/*
 * Builds breakable scenery props, lets them absorb hits, and plays a style-specific payoff when
 * they break. Spawn creates the GameObject, sets shared stats and then builds one look per Style,
 * each branch returning early so the generic crate-or-barrel mesh at the end runs only for the
 * rest. Damage strips knockback and status effects before handing the hit to Unit, then adds a
 * small shatter, a burst and a wobble that Update animates. Die reads the same style field to pick
 * particles, sound and any area effect on live enemies, then scatters debris, may drop gold and
 * destroys the object.
 */
using UnityEngine;
using System.Linq;

namespace Jalsafen
{
    // smashable crates, barrels and snowmen. spawner props.
    public class Breakable : Unit
    {
        /// <summary>
        /// Pivot under the Visual child that every style's parts hang from; Update rotates it for
        /// the wobble, and Damage and Die pass it to Debris.Shatter.
        /// </summary>
        Transform body;
        /// <summary>
        /// Wobble strength, set to 1 on each surviving hit and decayed by Update at 4 per second,
        /// so a shake lasts 0.25 s after the last hit.
        /// </summary>
        float wobble;
        /// <summary>
        /// Rolled once in Spawn; in Die it swaps the usual 60% chance of 2 + level gold for a
        /// guaranteed 8 + 3 × level.
        /// </summary>
        public bool lucky;   // bonus gold pinata
        /// <summary>
        /// Spawn and Die each branch on this value; a style with no branch of its own gets the
        /// crate mesh and the plain dust break.
        /// </summary>
        public enum Style { Crate, Barrel, Snowman, Geode, Puffball, StormCrystal, Urn, Lantern, Coffin, Icicles, GasBulb, Beehive, PowderKeg, Rock, DryCrate }
        /// <summary>
        /// Set by Spawn right after AddComponent; Damage and Die read it to choose colours and
        /// effects.
        /// </summary>
        Style style = Style.Crate;

        /// <summary>
        /// True maps to Barrel and false to Crate, so both lead to the same generic build at the
        /// end of the Style overload.
        /// </summary>
        public static Breakable Spawn(Vector3 at, bool barrel)
        { return Spawn(at, barrel ? Style.Barrel : Style.Crate); }
        /// <summary>
        /// Builds the prop in a fixed order: root object, stats, Visual child and body pivot, then
        /// the style's parts. Every style ends with CacheRenderers after all its parts are
        /// attached.
        /// </summary>
        public static Breakable Spawn(Vector3 at, Style style)
        {
            // Kept as a flag because the generic build and the display name chain both branch on
            // it.
            bool barrel = style == Style.Barrel;
            var go = new GameObject(style.ToString());
            go.transform.position = World.Resolve(at, 0.5f);
            // Only yaw is randomised, so props stay upright but do not all face the same way.
            go.transform.rotation = Quaternion.Euler(0, Random.Range(0f, 360f), 0);
            // worldPositionStays is true, so the resolved position from above survives reparenting
            // under DynRoot.
            go.transform.SetParent(WorldGen.DynRoot, true);
            var b = go.AddComponent<Breakable>();
            b.style = style;
            // About 6% of spawns are lucky; see Die for the payout.
            b.lucky = Random.value < 0.06f;
            // Enemy team plus isProp matters for Die: its area blasts skip props and anything not
            // on the Enemy team, so a breaking keg hurts monsters but never chain-breaks nearby
            // props.
            b.team = Team.Enemy;
            b.isProp = true;
            b.level = 1;
            // Every style starts with 14 hp at level 1; no branch below changes these.
            b.maxHp = b.hp = 14;
            b.radius = 0.5f;
            // Default height, overridden by most branches below; Die places its debris burst at
            // 45% of the final height.
            b.height = style == Style.Snowman ? 1.5f : 0.95f;
            // Styles not listed here fall to "Barrel" when the flag is set and to "Crate"
            // otherwise.
            b.displayName = style == Style.Snowman ? "Snowman" : style == Style.Geode ? "Star Geode" :
                style == Style.Puffball ? "Puffball" : style == Style.StormCrystal ? "Storm Crystal" :
                style == Style.Urn ? "Gilded Urn" : style == Style.Lantern ? "Paper Lantern" :
                style == Style.Coffin ? "Old Coffin" : style == Style.Icicles ? "Icicle Cluster" :
                style == Style.GasBulb ? "Swamp Gas Bulb" : style == Style.Beehive ? "Beehive" :
                style == Style.PowderKeg ? "Powder Keg" : barrel ? "Barrel" : "Crate";

            var visGo = new GameObject("Visual");
            visGo.transform.SetParent(go.transform, false);
            b.visual = visGo.transform;
            // The body pivot sits at the Visual origin, so all part offsets below are relative to
            // the ground point of the prop.
            b.body = HumanoidRig.Pivot("body", visGo.transform, Vector3.zero);
            // Snowman: three stacked blobs shrinking upward, coal eyes, three buttons, an orange
            // nose and a band in the map's region colour.
            if (style == Style.Snowman)
            {
                var snow = Art.Mat("white", Art.Hex("eef4ff"), new Color(0.08f, 0.1f, 0.14f));
                var body = new MeshBuilder().Tex(16);
                body.Blob(new Vector3(0, 0.38f, 0), new Vector3(0.48f, 0.4f, 0.48f), 5101, 0.08f, false);
                body.Blob(new Vector3(0, 0.95f, 0), new Vector3(0.34f, 0.3f, 0.34f), 5102, 0.08f, false);
                body.Blob(new Vector3(0, 1.35f, 0), new Vector3(0.24f, 0.22f, 0.24f), 5103, 0.08f, false);
                Art.AddOutline(Art.MeshObject("snow", body.Build("snowmanBody"), snow, b.body, Vector3.zero, true));
                var coal = Art.Mat("white", Art.Hex("1c1c24"));
                HumanoidRig.Part(b.body, new Vector3(-0.08f, 1.42f, 0.21f), new Vector3(0.05f, 0.05f, 0.03f), coal);
                HumanoidRig.Part(b.body, new Vector3(0.08f, 1.42f, 0.21f), new Vector3(0.05f, 0.05f, 0.03f), coal);
                // Buttons at heights 0.82, 0.95 and 1.08, spaced 0.13 apart, all on the front face
                // at z 0.31.
                for (int i = 0; i < 3; i++) HumanoidRig.Part(b.body, new Vector3(0, 0.82f + i * 0.13f, 0.31f), new Vector3(0.05f, 0.05f, 0.03f), coal);
                HumanoidRig.Part(b.body, new Vector3(0, 1.34f, 0.30f), new Vector3(0.05f, 0.05f, 0.18f), Art.Mat("white", Art.Hex("ff8a3a")));
                // The scarf colour comes from the current map's region data, so snowmen match the
                // map they spawn on.
                var tie = Regions.Meta(World.Map).color;
                HumanoidRig.Part(b.body, new Vector3(0, 1.16f, 0), new Vector3(0.5f, 0.08f, 0.5f), Art.Mat("cloth", tie));
                // Returning here keeps the generic crate mesh below from also being built onto the
                // snowman.
                b.CacheRenderers();
                return b;
            }
            // Beehive: a post with a side arm and a hive of four stacked prisms hanging off the
            // arm at x 0.45.
            if (style == Style.Beehive)
            {
                var wood = Art.Mat("wood", Art.Hex("6a4a32"));
                HumanoidRig.Part(b.body, new Vector3(0, 0.6f, 0), new Vector3(0.1f, 1.2f, 0.1f), wood, true);
                HumanoidRig.Part(b.body, new Vector3(0.25f, 1.15f, 0), new Vector3(0.6f, 0.08f, 0.08f), wood);
                var hive = new MeshBuilder().Tex(16);
                // The two radius terms give 0.17/0.23, 0.23/0.23, 0.23/0.17 and 0.17/0.11 for i =
                // 0..3, so each layer meets the next at a matching width. Layers sit 0.12 apart
                // with height 0.12, stacking without gaps into a bulging shape.
                for (int i = 0; i < 4; i++)
                    hive.Prism(new Vector3(0.45f, 0.62f + i * 0.12f, 0), 0.26f - Mathf.Abs(i - 1.5f) * 0.06f, 0.26f - Mathf.Abs(i - 0.5f) * 0.06f, 0.12f, 8, 0, true);
                Art.AddOutline(Art.MeshObject("hive", hive.Build("beehive"), Art.Mat("plaster", Art.Hex("d8b060")), b.body, Vector3.zero, true));
                b.height = 1.3f;
                b.CacheRenderers();
                return b;
            }
            // Powder keg: one mesh with three submeshes whose indices match the three-material
            // array passed to MeshObject: body, band and fuse.
            if (style == Style.PowderKeg)
            {
                var keg = new MeshBuilder().Tex(16);
                keg.Sub(0); keg.Prism(Vector3.zero, 0.34f, 0.34f, 0.8f, 8, 0, true);
                keg.Sub(1); keg.Prism(new Vector3(0, 0.3f, 0), 0.36f, 0.36f, 0.16f, 8, 0, true);
                keg.Sub(2); keg.Prism(new Vector3(0.12f, 0.8f, 0), 0.03f, 0.03f, 0.2f, 4, 0, true);
                Art.AddOutline(Art.MeshObject("keg", keg.Build("powderKeg"),
                    new[] { Art.Mat("wood", Art.Hex("4a3a32")), Art.Mat("cloth", Art.Hex("c8302a")), Art.Mat("white", Art.Hex("e8d8b0")) }, b.body, Vector3.zero, true));
                b.height = 1f;
                b.CacheRenderers();
                return b;
            }
            // Icicles: six spikes. Spike 0 is the tall central one, 1.4 long at radius 0. The rest
            // get a random distance of 0.18–0.38 and length 0.6–1.1, spread about 60° apart with a
            // little jitter.
            if (style == Style.Icicles)
            {
                var ice = Art.Mat("ice", Art.Hex("9fd2f0"), new Color(0.07f, 0.18f, 0.3f), 0.85f);
                for (int i = 0; i < 6; i++)
                {
                    float a = i * 1.05f + Random.value * 0.4f;
                    float rr = i == 0 ? 0f : Random.Range(0.18f, 0.38f);
                    float len = i == 0 ? 1.4f : Random.Range(0.6f, 1.1f);
                    // Centring each spike at half its length puts its base on the ground.
                    var ic = HumanoidRig.Part(b.body, new Vector3(Mathf.Cos(a) * rr, len * 0.5f, Mathf.Sin(a) * rr),
                        new Vector3(0.18f, len, 0.18f), ice);
                    // Outward lean grows with distance from the centre: rr 0.3 gives 18°, while
                    // the central spike with rr 0 stays vertical.
                    ic.transform.localRotation = Quaternion.Euler(Mathf.Sin(a) * rr * 60, a * Mathf.Rad2Deg, -Mathf.Cos(a) * rr * 60);
                }
                b.height = 1.4f;
                b.CacheRenderers();
                return b;
            }
            // Gas bulb: a green stalk under one glowing blob, with height raised to 1.1 to cover
            // the bulb.
            if (style == Style.GasBulb)
            {
                var wood = Art.Mat("leaves", Art.Hex("4a6a3a"));
                HumanoidRig.Part(b.body, new Vector3(0, 0.25f, 0), new Vector3(0.12f, 0.5f, 0.12f), wood, true);
                var bulb = new MeshBuilder().Tex(16);
                bulb.Blob(new Vector3(0, 0.75f, 0), new Vector3(0.48f, 0.42f, 0.48f), 5601, 0.08f, false);
                Art.AddOutline(Art.MeshObject("bulb", bulb.Build("gasBulb"), Art.Mat("white", Art.Hex("b8ff6a"), new Color(0.5f, 0.9f, 0.2f)), b.body, Vector3.zero, true));
                b.height = 1.1f;
                b.CacheRenderers();
                return b;
            }
            // Coffin: wood submesh (box and lid) and metal submesh (two end bands and a cross on
            // the lid), matching the two-material array.
            if (style == Style.Coffin)
            {
                var wood = Art.Mat("wood", Art.Hex("4a3a32"));
                var metal = Art.Mat("metal", Art.Hex("6a7078"));
                var coff = new MeshBuilder().Tex(16);
                coff.Sub(0);
                coff.Box(new Vector3(0, 0.22f, 0), new Vector3(0.62f, 0.44f, 1.5f));
                coff.Box(new Vector3(0, 0.46f, 0.05f), new Vector3(0.56f, 0.06f, 1.38f));
                coff.Sub(1);
                coff.Box(new Vector3(0, 0.25f, 0.45f), new Vector3(0.66f, 0.48f, 0.07f));
                coff.Box(new Vector3(0, 0.25f, -0.45f), new Vector3(0.66f, 0.48f, 0.07f));
                coff.Box(new Vector3(0, 0.5f, 0.2f), new Vector3(0.06f, 0.03f, 0.5f));
                coff.Box(new Vector3(0, 0.5f, 0.3f), new Vector3(0.3f, 0.03f, 0.06f));
                var co = Art.MeshObject("coffin", coff.Build("oldCoffin"), new[] { wood, metal }, b.body, Vector3.zero, true);
                // Tilted 8° about X so one end lifts; radius grows to 0.6 because the box is 1.5
                // long.
                co.transform.localRotation = Quaternion.Euler(-8, 0, 0);
                Art.AddOutline(co);
                b.radius = 0.6f;
                b.height = 0.7f;
                b.CacheRenderers();
                return b;
            }
            // Lantern: a pole on a flat base, a red paper blob, and wooden caps above and below
            // the paper.
            if (style == Style.Lantern)
            {
                var wood = Art.Mat("wood", Art.Hex("5e4030"));
                HumanoidRig.Part(b.body, new Vector3(0, 0.3f, 0), new Vector3(0.08f, 0.6f, 0.08f), wood, true);
                HumanoidRig.Part(b.body, new Vector3(0, 0.02f, 0), new Vector3(0.36f, 0.05f, 0.36f), wood, true);
                var paper = new MeshBuilder().Tex(16);
                paper.Blob(new Vector3(0, 0.86f, 0), new Vector3(0.3f, 0.34f, 0.3f), 5501, 0.05f, false);
                Art.AddOutline(Art.MeshObject("paper", paper.Build("paperLantern"), Art.Mat("cloth", Art.Hex("e83a4a"), new Color(0.9f, 0.25f, 0.12f)), b.body, Vector3.zero, true));
                HumanoidRig.Part(b.body, new Vector3(0, 1.2f, 0), new Vector3(0.2f, 0.05f, 0.2f), wood);
                HumanoidRig.Part(b.body, new Vector3(0, 0.53f, 0), new Vector3(0.2f, 0.05f, 0.2f), wood);
                b.height = 1.3f;
                b.CacheRenderers();
                return b;
            }
            // Urn: four clay prisms stacked into foot, belly, shoulder and neck, plus three thin
            // gold rings on submesh 1 at the joints.
            if (style == Style.Urn)
            {
                var clay = Art.Mat("plaster", Art.Hex("ece4d4"));
                var gild = Art.Mat("metal", Art.Hex("e8c860"), new Color(0.4f, 0.3f, 0.06f));
                var urn = new MeshBuilder().Tex(16);
                urn.Sub(0);
                urn.Prism(Vector3.zero, 0.22f, 0.36f, 0.32f, 8, 0, true);
                urn.Prism(new Vector3(0, 0.32f, 0), 0.36f, 0.3f, 0.3f, 8, 0, true);
                urn.Prism(new Vector3(0, 0.62f, 0), 0.3f, 0.14f, 0.18f, 8, 0, true);
                urn.Prism(new Vector3(0, 0.8f, 0), 0.14f, 0.2f, 0.14f, 8, 0, true);
                urn.Sub(1);
                urn.Prism(new Vector3(0, 0.28f, 0), 0.37f, 0.37f, 0.06f, 8, 0, true);
                urn.Prism(new Vector3(0, 0.56f, 0), 0.33f, 0.33f, 0.05f, 8, 0, true);
                urn.Prism(new Vector3(0, 0.9f, 0), 0.21f, 0.21f, 0.04f, 8, 0, true);
                Art.AddOutline(Art.MeshObject("urn", urn.Build("gildedUrn"), new[] { clay, gild }, b.body, Vector3.zero, true));
                b.height = 1f;
                b.CacheRenderers();
                return b;
            }
            // Storm crystal: rock plinth, a central crystal and three leaning shards. The blob's
            // integer argument gets a random offset of 0..39, because the int overload of
            // Random.Range excludes its maximum.
            if (style == Style.StormCrystal)
            {
                var plinth = new MeshBuilder().Tex(16);
                plinth.Blob(new Vector3(0, 0.16f, 0), new Vector3(0.46f, 0.22f, 0.42f), 5401 + Random.Range(0, 40), 0.15f, false);
                Art.AddOutline(Art.MeshObject("rock", plinth.Build("stormPlinth"), Art.Mat("rock", Art.Hex("5a6070")), b.body, Vector3.zero, true));
                var crystal = Art.Mat("ice", Art.Hex("c8ecff"), new Color(0.5f, 1.1f, 1.6f), 0.8f);
                var main = HumanoidRig.Part(b.body, new Vector3(0, 0.75f, 0), new Vector3(0.22f, 0.9f, 0.22f), crystal);
                main.transform.localRotation = Quaternion.Euler(0, 45f, 6);
                // Three shards 2.1 rad (about 120°) apart, each 0.17 out from the centre and
                // leaning 24° away from it.
                for (int i = 0; i < 3; i++)
                {
                    float a = i * 2.1f;
                    var shard = HumanoidRig.Part(b.body, new Vector3(Mathf.Cos(a) * 0.17f, 0.48f, Mathf.Sin(a) * 0.17f), new Vector3(0.12f, 0.44f, 0.12f), crystal);
                    shard.transform.localRotation = Quaternion.Euler(Mathf.Sin(a) * 24f, a * Mathf.Rad2Deg, -Mathf.Cos(a) * 24f);
                }
                b.height = 1.3f;
                b.CacheRenderers();
                return b;
            }
            // Puffball: a pale stalk, a cap blob in one of two colours, and six floating spore
            // dots.
            if (style == Style.Puffball)
            {
                var stalk = Art.Mat("plaster", Art.Hex("c8d0c0"));
                HumanoidRig.Part(b.body, new Vector3(0, 0.18f, 0), new Vector3(0.24f, 0.36f, 0.24f), stalk, true);
                var cap = new MeshBuilder().Tex(16);
                cap.Blob(new Vector3(0, 0.58f, 0), new Vector3(0.5f, 0.38f, 0.5f), 5301 + Random.Range(0, 40), 0.1f, false);
                // A 50/50 pick between two cap colours; the emission colour is the same colour at
                // 35% strength.
                var capCol = Random.value < 0.5f ? Art.Hex("2aa890") : Art.Hex("6a4ab0");
                Art.AddOutline(Art.MeshObject("cap", cap.Build("puffCap"), Art.Mat("cloth", capCol, capCol * 0.35f), b.body, Vector3.zero, true));
                var spores = Art.Mat("white", Art.Hex("e8fff0"), new Color(0.5f, 0.9f, 0.7f));
                for (int i = 0; i < 6; i++)
                {
                    float a = i * 1.05f + Random.value * 0.5f;
                    float h = Random.Range(0.1f, 0.3f);
                    // The whole offset is scaled by 1 − 0.6h: h 0.1 gives 0.94, h 0.3 gives 0.82.
                    // Higher spores are also pulled in toward the stem.
                    HumanoidRig.Part(b.body, new Vector3(Mathf.Cos(a) * 0.4f, 0.62f + h, Mathf.Sin(a) * 0.4f) * (1 - h * 0.6f),
                        Vector3.one * 0.07f, spores);
                }
                b.height = 1f;
                b.CacheRenderers();
                return b;
            }
            // Geode: a rock blob with five crystal shards. Shard 0 is 0.7 tall, upright, and at
            // the body origin, because its offset is multiplied by 0.
            if (style == Style.Geode)
            {
                var rockMat = Art.Mat("rock", Art.Hex("4a3e5a"));
                var rock = new MeshBuilder().Tex(16);
                rock.Blob(new Vector3(0, 0.22f, 0), new Vector3(0.5f, 0.3f, 0.44f), 5201 + Random.Range(0, 40), 0.18f, false);
                Art.AddOutline(Art.MeshObject("rock", rock.Build("geodeRock"), rockMat, b.body, Vector3.zero, true));
                var crystal = Art.Mat("ice", Art.Hex("e0d0ff"), new Color(0.6f, 0.4f, 1.1f), 0.8f);
                for (int i = 0; i < 5; i++)
                {
                    float a = i * 1.26f + Random.value * 0.4f;
                    float tilt = i == 0 ? 0f : Random.Range(18f, 34f);
                    // Other shards sit on an ellipse 0.16 wide and 0.12 deep, 0.42 up, with a
                    // random height of 0.36–0.52 and a lean of 18–34°.
                    var sh = HumanoidRig.Part(b.body, new Vector3(Mathf.Cos(a) * 0.16f, 0.42f, Mathf.Sin(a) * 0.12f) * (i != 0 ? 1 : 0),
                        new Vector3(0.13f, i == 0 ? 0.7f : Random.Range(0.36f, 0.52f), 0.13f), crystal);
                    sh.transform.localRotation = Quaternion.Euler(Mathf.Sin(a) * tilt, a * Mathf.Rad2Deg, -Mathf.Cos(a) * tilt);
                }
                b.height = 1.1f;
                b.CacheRenderers();
                return b;
            }
            // Generic build for Crate, Barrel and any style without a branch above; light wood is
            // submesh 0 and dark trim is submesh 1.
            var mats = new[] { Art.Mat("wood", Art.Hex("b88a5a")), Art.Mat("wood", Art.Hex("5e4030")) };
            var m = new MeshBuilder().Tex(16);
            if (barrel)
            {
                m.Sub(0);
                m.Prism(Vector3.zero, 0.34f, 0.34f, 0.92f, 8, 0f, true);
                m.Sub(1);
                m.Prism(new Vector3(0, 0.16f, 0), 0.37f, 0.37f, 0.08f, 8, 0f, true);
                m.Prism(new Vector3(0, 0.7f, 0), 0.37f, 0.37f, 0.08f, 8, 0f, true);
            }
            else
            {
                m.Sub(0);
                m.Box(new Vector3(0, 0.38f, 0), new Vector3(0.76f, 0.76f, 0.76f));
                m.Sub(1);
                // Four corner posts at x and z of ±0.37, slightly taller than the 0.76 box so they
                // frame its edges.
                for (int x = -1; x <= 1; x += 2) for (int z = -1; z <= 1; z += 2)
                        m.Box(new Vector3(x * 0.37f, 0.38f, z * 0.37f), new Vector3(0.09f, 0.8f, 0.09f));
                // Diagonal braces on the front and back faces, tilted +45° and −45° about Z.
                m.Box(new Vector3(0, 0.38f, 0.39f), new Vector3(0.08f, 0.95f, 0.03f), Quaternion.Euler(0, 0, 45));
                m.Box(new Vector3(0, 0.38f, -0.39f), new Vector3(0.08f, 0.95f, 0.03f), Quaternion.Euler(0, 0, -45));
                m.Box(new Vector3(0, 0.77f, 0), new Vector3(0.8f, 0.05f, 0.8f));
            }
            var prop = Art.MeshObject("prop", m.Build(barrel ? "breakBarrel" : "breakCrate"), mats, b.body, Vector3.zero, true);
            Art.AddOutline(prop);
            b.CacheRenderers();
            return b;
        }

        /// <summary>
        /// Props only lose hp. Every hit is stripped of knockback, stun, root and damage-over-time
        /// durations before Unit's own handling.
        /// </summary>
        public override bool Damage(Hit h)
        {
            if (Ghosts.Is(h.source)) return false;  // the dead tick passes right through scenery
            // Burn, bleed and slow keep their strengths but get zero durations, so none of them
            // lasts.
            h.knock = 0; h.stun = 0; h.root = 0; h.burnDur = 0; h.bleedDur = 0; h.slowDur = 0;
            bool done = base.Damage(h);
            // Runs only when the base call returned true and the prop survived; a killing hit gets
            // the larger shatter in Die instead. The count-like argument is 2 here against 10 or
            // 14 there.
            if (done && !dead && body)
                Debris.Shatter(body, transform.position + Vector3.up * 0.5f, transform.position.y, 2, 0.6f, h.dir.normalized * 2f);
            // Restarting wobble at 1 makes each hit shake the prop afresh. Crate, Barrel and
            // PowderKeg all take the final light-wood burst colour.
            if (done && !dead) { wobble = 1f; Fx.Burst(transform.position + Vector3.up * 0.5f, style == Style.Snowman ? Art.Hex("eef4ff") : style == Style.Geode ? Art.Hex("e0d0ff") : style == Style.Puffball ? Art.Hex("8affd0") : style == Style.StormCrystal ? Art.Hex("c8ecff") : style == Style.Urn ? Art.Hex("ece4d4") : style == Style.Lantern ? Art.Hex("e83a4a") : style == Style.Coffin ? Art.Hex("4a3a32") : style == Style.Icicles ? Art.Hex("d8f0ff") : style == Style.GasBulb ? Art.Hex("b8ff6a") : style == Style.Beehive ? Art.Hex("d8b060") : Art.Hex("b88a5a"), 3, 2.5f, 0.07f, 0.3f, 0.5f); }
            return done;
        }

        void Update()
        {
            // Once wobble reaches 0 this returns every frame. The frame that hits 0 still runs
            // below and writes Euler(0,0,0), leaving the body upright.
            if (dead || wobble <= 0 || !body) return;
            // Linear decay at 4 per second: from 1 to 0 takes 0.25 s.
            wobble = Mathf.MoveTowards(wobble, 0, Time.deltaTime * 4f);
            // Different rates on the two axes (40 and 33 rad/s) and amplitudes (9° on X, 6° on Z)
            // give an uneven rattle that scales with wobble.
            body.localRotation = Quaternion.Euler(Mathf.Sin(Time.time * 40f) * 9f * wobble, 0, Mathf.Cos(Time.time * 33f) * 6f * wobble);
        }

        /// <summary>
        /// Captures the position first, plays the style's payoff, then the common debris, foliage
        /// cut and loot, and destroys the object last.
        /// </summary>
        protected override void Die(Unit killer)
        {
            Vector3 at = transform.position;
            // The hint appears for any style other than the three plain ones.
            if (style != Style.Crate && style != Style.Barrel && style != Style.Snowman)
                Hud.Tip("tacticalprops", "SMASH THE SCENERY", "Hives, kegs, icicles, gas bulbs, crystals, urns and lanterns burst with an effect when broken. Lure monsters next to them first.");
            if (style == Style.Snowman)
            {
                Fx.Burst(at + Vector3.up * 0.8f, Art.Hex("eef4ff"), 22, 5f, 0.14f, 0.5f, 1f);
                Fx.Burst(at + Vector3.up * 1.2f, Art.Hex("ff8a3a"), 2, 3f, 0.08f, 0.5f, 0.9f);
                Fx.Burst(at + Vector3.up * 1.1f, Art.Hex("1c1c24"), 5, 3f, 0.06f, 0.5f, 0.9f);
                Fx.Frost(at + Vector3.up * 0.6f, 10, 0.6f);
                Sfx.Play("ice", 0.35f, 0.08f);
            }
            else if (style == Style.Beehive)
            {
                // Bees are 14 glow particles scattered within 1.2 of a point just above the hive.
                Fx.Burst(at + Vector3.up * 0.8f, Art.Hex("d8b060"), 12, 4f, 0.08f, 0.5f, 0.9f);
                for (int i = 0; i < 14; i++) Fx.Glow(at + Vector3.up * 0.9f + Random.insideUnitSphere * 1.2f, Art.Hex("ffd34a"), 1, 1.2f, 0.3f, 0.05f, 1.6f);
                Sfx.Play("hit", 0.4f, 0.08f);
                var p = Player.I;
                // Leaves a player-team Physical field of radius 3.2 lasting 6. Its strength is 8 +
                // 2 per player level, so level 5 gives 18, or 8 with no player.
                GroundField.Spawn(at, 3.2f, 8 + (p ? p.level * 2f : 0f), 6f, Element.Physical, Team.Player, p, false, true);
                Hud.Float(at + Vector3.up * 1.6f, "BZZZ!", Art.Hex("ffd34a"), 0.9f);
            }
            else if (style == Style.PowderKeg)
            {
                ImpactFlash.Spawn(at + Vector3.up * 0.6f, Art.Hex("ffb04a"), 2.6f, 0.16f, true);
                Fx.FireSpray(at, Vector3.up, 22, 9f, 0.35f, 0.3f);
                Fx.Dust(at, 14, 5f, Game.CurrentMapDust);
                Sfx.Play("boom", 0.7f, 0.08f);
                var p = Player.I;
                // The camera shakes only if the player is within 14 of the keg.
                if (p && (p.Pos - at).magnitude < 14f) PixelCamera.Shake(0.25f);
                // ToArray gives a snapshot, so changes to Unit.All while damaging do not disturb
                // the loop. The same pattern repeats in the other blast branches.
                foreach (var u in Unit.All.ToArray())
                {
                    // Only live, non-prop Enemy units are hit; the player, allies and other props
                    // are left alone.
                    if (!u || u.dead || u.isProp || u.team != Team.Enemy) continue;
                    if ((u.Pos - at).magnitude > 3.8f) continue;
                    // Damage is 30 + 6 × level (level 5 gives 60), with burn of 4 + level per
                    // second for 2.5 and strong knockback. The Hit carries its own stun and burn,
                    // since only Breakable.Damage strips them.
                    u.Damage(new Hit { amount = 30 + (p ? p.level * 6f : 0f), source = p, element = Element.Fire, dir = (u.Pos - at) + Vector3.up, knock = 12f, stun = 0.6f, burnDps = 4 + (p ? p.level : 0), burnDur = 2.5f, sfx = "" });
                }
            }
            else if (style == Style.Icicles)
            {
                Fx.Frost(at + Vector3.up * 0.6f, 24, 1.2f);
                Fx.Burst(at + Vector3.up * 0.7f, Art.Hex("d8f0ff"), 16, 5f, 0.1f, 0.5f, 1f);
                Sfx.Play("ice", 0.6f, 0.08f);
                var p = Player.I;
                // Counts enemies hit, so FROZEN appears only when at least one is caught.
                int frozen = 0;
                foreach (var u in Unit.All.ToArray())
                {
                    if (!u || u.dead || u.isProp || u.team != Team.Enemy) continue;
                    if ((u.Pos - at).magnitude > 3.6f) continue;
                    // Rare enemies are stunned for 0.6 instead of 1.8, and everyone hit is slowed
                    // by 0.5 for 3.
                    u.Damage(new Hit { amount = 15 + (p ? p.level * 3f : 0f), source = p, element = Element.Frost, dir = u.Pos - at, stun = u.rare ? 0.6f : 1.8f, slow = 0.5f, slowDur = 3f, sfx = "" });
                    frozen++;
                }
                if (frozen > 0) Hud.Float(at + Vector3.up * 1.8f, "FROZEN", Art.Hex("bfe8ff"), 0.9f);
            }
            else if (style == Style.GasBulb)
            {
                Fx.Smoke(at + Vector3.up * 0.7f, 20, 2f, new Color(0.6f, 0.95f, 0.35f, 0.7f));
                Sfx.Play("water", 0.5f, 0.08f);
                var p = Player.I;
                GroundField.Spawn(at, 3.0f, 12 + (p ? p.level * 2.5f : 0f), 5f, Element.Poison, Team.Player, p, false, true);
                Hud.Float(at + Vector3.up * 1.6f, "SWAMP GAS", Art.Hex("b8ff6a"), 0.9f);
            }
            else if (style == Style.Coffin)
            {
                Fx.Burst(at + Vector3.up * 0.4f, Art.Hex("4a3a32"), 14, 5f, 0.12f, 0.45f, 0.9f);
                Fx.Burst(at + Vector3.up * 0.5f, Art.Hex("e8e0cc"), 8, 4f, 0.08f, 0.45f, 0.9f);
                Fx.Glow(at + Vector3.up * 0.6f, Art.Hex("5ff0e0"), 5, 0.3f, 1.8f, 0.08f, 1.2f);
                Sfx.Play("heavy", 0.35f, 0.08f);
                var p = Player.I;
                // Heals only a living player within 4.5, by 6% of max hp, capped at max: at
                // 195/200, 195 + 12 clamps to 200.
                if (p && !p.dead && (p.Pos - at).magnitude < 4.5f)
                {
                    p.hp = Mathf.Min(p.maxHp, p.hp + p.maxHp * 0.06f);
                    Hud.Float(p.Pos + Vector3.up * 2.2f, "+SOUL", Art.Hex("5ff0e0"), 0.8f);
                }
            }
            else if (style == Style.Lantern)
            {
                Fx.Burst(at + Vector3.up * 0.9f, Art.Hex("e83a4a"), 14, 4f, 0.09f, 0.5f, 0.7f);
                Fx.Fire(at + Vector3.up * 0.9f, 4, 0.3f, 1.2f, 0.12f);
                Fx.Glow(at + Vector3.up * 0.9f, Art.Hex("ffb04a"), 6, 0.4f, 1.4f, 0.07f, 1f);
                Sfx.Play("heavy", 0.25f, 0.08f);
                // A second, larger glow picks one of two colours at random for each lantern.
                Fx.Glow(at + Vector3.up * 1.4f, Random.value < 0.5f ? Art.Hex("ff4a8a") : Art.Hex("ffd34a"), 14, 1.6f, 2.5f, 0.1f, 0.6f);
                var p = Player.I;
                foreach (var u in Unit.All.ToArray())
                {
                    if (!u || u.dead || u.isProp || u.team != Team.Enemy) continue;
                    if ((u.Pos - at).magnitude > 3f) continue;
                    // Fire damage of 20 + 4 × level, burn of 3 + 0.6 × level per second for 2, and
                    // light knockback, within 3.
                    u.Damage(new Hit { amount = 20 + (p ? p.level * 4f : 0f), source = p, element = Element.Fire, dir = u.Pos - at, knock = 4f, burnDps = 3 + (p ? p.level * 0.6f : 0f), burnDur = 2f, sfx = "" });
                }
            }
            else if (style == Style.Urn)
            {
                Fx.Burst(at + Vector3.up * 0.5f, Art.Hex("ece4d4"), 16, 5f, 0.1f, 0.45f, 0.9f);
                Fx.Burst(at + Vector3.up * 0.5f, Art.Hex("e8c860"), 6, 4f, 0.08f, 0.45f, 0.9f);
                Fx.Glow(at + Vector3.up * 0.5f, Art.Hex("ffd34a"), 6, 0.5f, 1f, 0.08f, 0.8f);
                Sfx.Play("heavy", 0.35f, 0.08f);
                ImpactFlash.Spawn(at + Vector3.up * 0.8f, Art.Hex("fff0b0"), 2.2f, 0.14f, true);
                var p = Player.I;
                int blinded = 0;
                foreach (var u in Unit.All.ToArray())
                {
                    if (!u || u.dead || u.isProp || u.team != Team.Enemy) continue;
                    if ((u.Pos - at).magnitude > 4f) continue;
                    // The push is straight up, so stunned enemies are not shoved aside. Rare
                    // enemies get 0.4 s of stun against 1.3.
                    u.Damage(new Hit { amount = 8 + (p ? p.level * 1.5f : 0f), source = p, element = Element.Arcane, dir = Vector3.up, stun = u.rare ? 0.4f : 1.3f, sfx = "" });
                    blinded++;
                }
                if (blinded > 0) Hud.Float(at + Vector3.up * 1.6f, "DAZZLED", Art.Hex("fff0b0"), 0.8f);
            }
            else if (style == Style.StormCrystal)
            {
                Fx.Burst(at + Vector3.up * 0.7f, Art.Hex("c8ecff"), 16, 5f, 0.1f, 0.5f, 1f);
                ImpactFlash.Spawn(at + Vector3.up * 0.8f, Art.Hex("8fd8ff"), 1.6f, 0.12f, true);
                Sfx.Play("crit", 0.5f, 0.08f);
                var p = Player.I;
                // The chain reaches up to three enemies within 7, taken in Unit.All order rather
                // than by distance. Each gets the same 20 + 4 × level damage.
                float dmg = 20 + (p ? p.level * 4f : 0f);
                Vector3 prev = at + Vector3.up * 0.9f;
                int zapped = 0;
                foreach (var u in Unit.All.ToArray())
                {
                    // Checked before filtering, so the loop ends as soon as the third target is
                    // hit.
                    if (zapped >= 3) break;
                    if (!u || u.dead || u.isProp || u.team != Team.Enemy) continue;
                    if ((u.Pos - at).magnitude > 7f) continue;
                    // Bolts aim at mid-height of the target.
                    Vector3 to = u.Pos + Vector3.up * u.height * 0.5f;
                    Bolt.Spawn(prev, to);
                    u.Damage(new Hit { amount = dmg, source = p, element = Element.Arcane, dir = u.Pos - at, knock = 3f, stun = 0.5f, sfx = "" });
                    // The next bolt starts from this target, so the arc hops crystal → first →
                    // second → third.
                    prev = to;
                    zapped++;
                }
                if (zapped > 0) Hud.Float(at + Vector3.up * 1.8f, "CHAIN ZAP", Art.Hex("8fd8ff"), 0.9f);
            }
            else if (style == Style.Puffball)
            {
                Fx.Smoke(at + Vector3.up * 0.6f, 14, 1.8f, new Color(0.45f, 0.95f, 0.8f, 0.7f));
                Fx.Glow(at + Vector3.up * 0.6f, Art.Hex("8affd0"), 10, 1f, 0.8f, 0.09f, 1.4f);
                Sfx.Play("water", 0.35f, 0.08f);
                var p = Player.I;
                // A smaller, shorter poison field than the gas bulb's: radius 2.6, duration 4,
                // strength 10 + 2.2 × level.
                GroundField.Spawn(at, 2.6f, 10 + (p ? p.level * 2.2f : 0f), 4f, Element.Poison, Team.Player, p, false, true);
            }
            else if (style == Style.Geode)
            {
                // Two bursts, crystal then rock, plus a flash; the arcane blast below reaches 3.4.
                Fx.Burst(at + Vector3.up * 0.6f, Art.Hex("e0d0ff"), 18, 5f, 0.1f, 0.5f, 1f);
                Fx.Burst(at + Vector3.up * 0.3f, Art.Hex("4a3e5a"), 8, 3.5f, 0.1f, 0.45f, 0.8f);
                ImpactFlash.Spawn(at + Vector3.up * 0.6f, Art.Hex("b88aff"), 1.1f, 0.1f, false);
                Sfx.Play("ice", 0.4f, 0.08f);
                var p = Player.I;
                foreach (var u in Unit.All.ToArray())
                {
                    if (!u || u.dead || u.isProp || u.team != Team.Enemy) continue;
                    if ((u.Pos - at).magnitude > 3.4f) continue;
                    u.Damage(new Hit { amount = 18 + (p ? p.level * 4f : 0f), source = p, element = Element.Arcane, dir = u.Pos - at, knock = 5f, stun = u.rare ? 0.3f : 0.8f, sfx = "" });
                }
            }
            else
            {
                // The plain break for Crate, Barrel and any style without a branch above.
                Fx.Dust(at + Vector3.up * 0.3f, 8, 2.2f, Game.CurrentMapDust);
                Sfx.Play("heavy", 0.35f, 0.08f);
            }
            // The horizontal direction from killer to prop, used to throw debris and bend foliage
            // away from whoever broke it; zero when there is no killer.
            Vector3 away = killer ? (at - killer.Pos) : Vector3.zero; away.y = 0;
            // Lengths over 0.1 are scaled to 3; a near-zero vector, such as a killer standing on
            // the prop, is left as is rather than normalised.
            if (away.sqrMagnitude > 0.01f) away = away.normalized * 3f;
            // Crate, Barrel and Coffin shatter into 14 pieces against 10 for the rest; PowderKeg
            // uses 1.8 instead of 1. The centre is 45% of height up: a 1.5 tall snowman gives
            // 0.675.
            Debris.Shatter(body, at + Vector3.up * height * 0.45f, at.y, (style == Style.Crate || style == Style.Barrel || style == Style.Coffin) ? 14 : 10, style == Style.PowderKeg ? 1.8f : 1f, away);
            Foliage.Cut(at, 1.1f, away, 360f);
            Fx.Dust(at, 6, 1.6f, Game.CurrentMapDust);
            Sfx.Play("hit", 0.4f, 0.08f);
            // With no player, gold uses level 1.
            var pl = Player.I; int lv = pl ? pl.level : 1;
            if (lucky)
            {
                // Lucky payout: 8 + 3 × level, so level 4 gives 20.
                LootDrop.SpawnGold(at, 8 + lv * 3, "loot");
                Fx.Burst(at + Vector3.up * 0.8f, Art.Hex("ffd34a"), 16, 4f, 0.08f, 0.6f, 1.1f);
                Hud.Float(at + Vector3.up * 1.6f, "LUCKY!", Art.Hex("ffd34a"), 1f);
                Sfx.Play("gold", 0.6f, 0.08f);
            }
            else if (Random.value < 0.6f) LootDrop.SpawnGold(at, 2 + lv, "loot");
            // Every effect above used the position captured at the start, so destroying last loses
            // nothing.
            Destroy(gameObject);
        }
    }
}
