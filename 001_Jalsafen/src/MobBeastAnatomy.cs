/*
 * Replaces the wolf or spider rig visual of a listed enemy kind with procedurally built geometry.
 * Build checks the kind and the rig parts, then creates a BuildContext that calls the batch's
 * DisableOriginal, adds a MobBeastAnatomyRig pose component and builds the materials. It then
 * hands control to one builder per kind. Builders add boxes and wedges through the context, which
 * scales every position and size by a factor taken from the rig's body height. They also create
 * pivot joints, each registered on the pose component with a role, ordinal and side. Finally the
 * joint count is copied to ExtraBones and the batch is finished, reporting triangle and draw-call
 * deltas.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// Procedural model/rig data for quadruped beasts and arthropods.
    /// Additional render geometry is merged into one batch.
    public static class MobBeastAnatomy
    {
        /// <summary>
        /// Returns false with both deltas zero when the enemy or visual is missing or destroyed, or
        /// when the visual already carries a MobBeastAnatomyRig, so a second call on the same
        /// visual builds nothing. All rejecting checks run before a BuildContext exists, so a
        /// rejected visual gets no pose component and its original batch is not touched.
        /// </summary>
        public static bool Build(Enemy e, Transform visual,
                                 out int triangleDelta, out int drawDelta)
        {
            // The deltas are zeroed first so that every early false return reports zero.
            triangleDelta = drawDelta = 0; if (!e || !visual ||
                visual.GetComponent<MobBeastAnatomyRig>()) return false;
            // Both lookups include inactive children.
            var wolf = visual.GetComponentInChildren<WolfRig>(true);
            var spider = visual.GetComponentInChildren<SpiderRig>(true);
            // The wolf rig is tried first. If a wolf rig is present but the kind is not quadruped,
            // control falls through to the spider check.
            if (wolf && IsQuadruped(e.kind))
            {
                // A rig with enableReferenceLocomotion set is rejected along with rigs missing
                // body, head or tail.
                if (!wolf.body || !wolf.head || !wolf.tail ||
                    wolf.enableReferenceLocomotion) return false;
                // Indexes legs 0 to 3 directly, so the rig's legs array must hold at least four
                // entries.
                for (int i = 0; i < 4; i++) if (!wolf.legs[i]) return false;
                // The scale is the body's local height over 0.62, floored at 0.1. For example, a
                // body at y 0.31 gives 0.5, and a body at y 0 or below gives 0.1.
                var c = new BuildContext(e, visual, Mathf.Max(0.1f,
                    wolf.body.localPosition.y / 0.62f));
                switch (e.kind)
                {
                    case EnemyKind.Boar: Boar(c, wolf); break;
                    case EnemyKind.Salamander: Salamander(c, wolf); break;
                    case EnemyKind.SandShark: SandShark(c, wolf); break;
                    case EnemyKind.DrakeRider: Dragon(c, wolf, true); break;
                    case EnemyKind.EmberWhelp: Dragon(c, wolf, false); break;
                    // The default builder handles Wolf, FrostWolf, GaleHound, VoidStalker,
                    // FoxSpirit and StarHunter.
                    default: Predator(c, wolf); break;
                }
                // Set after the builder returns, so it counts every joint the builder added
                // through J.
                c.pose.ExtraBones = c.pose.JointCount;
                c.batch.Finish(out triangleDelta, out drawDelta, true, 8, 1200);
                return true;
            }
            if (spider && IsArthropod(e.kind) && spider.body)
            {
                // Only direct children of the body named exactly "leg" are collected, in child
                // order, and exactly eight are required. WalkingLegs treats the first four as one
                // side and the rest as the other.
                var legs = new List<Transform>(8); foreach (Transform t in spider.body)
                    if (t.name == "leg") legs.Add(t); if (legs.Count != 8) return false;
                // Same scaling rule, with 0.55 as the reference height.
                var c = new BuildContext(e, visual, Mathf.Max(0.1f,
                    spider.body.localPosition.y / 0.55f));
                switch (e.kind)
                {
                    case EnemyKind.GlassScorpion: Scorpion(c, spider.body, legs); break;
                    case EnemyKind.ShellbackCrab: Crab(c, spider.body, legs); break;
                    case EnemyKind.GildedScarab: Scarab(c, spider.body, legs); break;
                    case EnemyKind.BoneCrawler: BoneCrawler(c, spider.body, legs); break;
                    case EnemyKind.SporeStrider: Fungus(c, spider.body, legs, true); break;
                    case EnemyKind.Blastcap: Fungus(c, spider.body, legs, false); break;
                    case EnemyKind.CinderTick: Tick(c, spider.body, legs); break;
                    // The default builder handles IceSpider and Spiderling.
                    default: Spider(c, spider.body, legs); break;
                }
                c.pose.ExtraBones = c.pose.JointCount;
                c.batch.Finish(out triangleDelta, out drawDelta, true, 8, 1200);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The eleven kinds that the wolf-rig path accepts. Every one not named in the switch goes
        /// to Predator.
        /// </summary>
        static bool IsQuadruped(EnemyKind k)
        { return k == EnemyKind.Wolf || k == EnemyKind.FrostWolf || k == EnemyKind.Boar ||
                 k == EnemyKind.Salamander || k == EnemyKind.GaleHound || k == EnemyKind.VoidStalker ||
                 k == EnemyKind.FoxSpirit || k == EnemyKind.SandShark || k == EnemyKind.StarHunter ||
                 k == EnemyKind.DrakeRider || k == EnemyKind.EmberWhelp; }
        /// <summary>
        /// The nine kinds that the spider-rig path accepts.
        /// </summary>
        static bool IsArthropod(EnemyKind k)
        { return k == EnemyKind.IceSpider || k == EnemyKind.Spiderling || k == EnemyKind.Blastcap ||
                 k == EnemyKind.CinderTick || k == EnemyKind.GlassScorpion || k == EnemyKind.GildedScarab ||
                 k == EnemyKind.BoneCrawler || k == EnemyKind.ShellbackCrab || k == EnemyKind.SporeStrider; }

        /// <summary>
        /// Holds the state shared by all builder helpers: the batch receiving geometry, the pose
        /// component receiving joints, the scale factor, the kind, and the six materials.
        /// </summary>
        class BuildContext
        {
            public readonly MobArtBatch batch; public readonly MobBeastAnatomyRig pose;
            public readonly float s; public readonly EnemyKind kind;
            public Material skin, underside, dark, accent, eye, bone;
            /// <summary>
            /// The order is batch, DisableOriginal, pose component, then palette. Once this runs,
            /// Build goes on to its true return.
            /// </summary>
            public BuildContext(Enemy e, Transform visual, float scale)
            { s = scale; kind = e.kind; batch = new MobArtBatch(visual); batch.DisableOriginal();
              pose = visual.gameObject.AddComponent<MobBeastAnatomyRig>(); pose.kind = kind; Palette(e); }
            void Palette(Enemy e)
            {
                // These defaults remain for any kind without a case, which covers a Wolf that is
                // neither corrupted nor the Greymaw rare.
                string skinH = "625b54", under = "beb4a0", dark = "302e33", acc = "9b8060", eye = "ffd969";
                switch (kind)
                {
                    case EnemyKind.Wolf:
                        // Corruption is tested before the rare id, so a corrupted Greymaw gets the
                        // corrupted palette.
                        if (e.corrupted) { skinH = "4c3b65"; under = "a493b7"; dark = "251e38"; acc = "8069a0"; eye = "dc9af0"; }
                        else if (e.rareId == RareId.Greymaw) { skinH = "4a4448"; under = "b7aaa1"; dark = "27242d"; acc = "897363"; eye = "ff6654"; }
                        break;
                    case EnemyKind.FrostWolf: skinH="b8ccd1"; under="f2efda"; dark="405a70"; acc="83cbe0"; eye="8bf5ff"; break;
                    case EnemyKind.GaleHound: skinH="8296af"; under="e2eaf3"; dark="3d526c"; acc="91d4e4"; eye="b8f3ff"; break;
                    case EnemyKind.VoidStalker: skinH="382d51"; under="776282"; dark="171b2e"; acc="9575cc"; eye="e095ff"; break;
                    // Only the skin colour depends on the Akane rare.
                    case EnemyKind.FoxSpirit: skinH=e.rareId==RareId.Akane?"dce2dd":"c76f3a"; under="f2e4c4"; dark="3e3040"; acc="bfa15a"; eye="89eddf"; break;
                    case EnemyKind.StarHunter: skinH="333a69"; under="8b8fbc"; dark="1b213d"; acc="bca469"; eye="9cf2ff"; break;
                    case EnemyKind.Boar: skinH="665045"; under="9a7561"; dark="332d31"; acc="a88a6b"; eye="f9ba61"; break;
                    case EnemyKind.Salamander: skinH="73463d"; under="d88d49"; dark="302c35"; acc="ef9e4f"; eye="ffda73"; break;
                    case EnemyKind.SandShark: skinH="657e87"; under="d9dfd6"; dark="354b59"; acc="bda77f"; eye="6ae1e1"; break;
                    case EnemyKind.DrakeRider: skinH="6d423e"; under="ad8b64"; dark="2e303c"; acc="be9c50"; eye="ffb766"; break;
                    case EnemyKind.EmberWhelp: skinH="a24d37"; under="e2b16b"; dark="473331"; acc="d78240"; eye="ffdc87"; break;
                    case EnemyKind.IceSpider: skinH="7294b0"; under="bedbe1"; dark="35465f"; acc="a3e7ee"; eye="cefcff"; break;
                    case EnemyKind.Spiderling: skinH="8faebf"; under="d2e6e7"; dark="3c5266"; acc="94d4e5"; eye="cefbff"; break;
                    // Corruption changes only the skin colour of the scorpion.
                    case EnemyKind.GlassScorpion: skinH=e.corrupted?"775291":"9e8cbf"; under="d7cee1"; dark="4d425e"; acc="cbb8e6"; eye="f1d0ff"; break;
                    case EnemyKind.GildedScarab: skinH="385e51"; under="9b7d48"; dark="263a38"; acc="dfb95b"; eye="ffca6a"; break;
                    case EnemyKind.ShellbackCrab: skinH="96624f"; under="cbaa7c"; dark="513f44"; acc="d08855"; eye="f4d794"; break;
                    case EnemyKind.BoneCrawler: skinH="c7bda0"; under="e2d7b5"; dark="514750"; acc="9b8573"; eye="8edcc0"; break;
                    case EnemyKind.SporeStrider: skinH="657449"; under="c3ba8b"; dark="393b34"; acc="a78970"; eye="c8e899"; break;
                    case EnemyKind.Blastcap: skinH="64843c"; under="c6bd8a"; dark="343d31"; acc="b3d05d"; eye="d6fc82"; break;
                    case EnemyKind.CinderTick: skinH="4b4145"; under="846350"; dark="282b33"; acc="cb703f"; eye="ffb75e"; break;
                }
                // These four kinds take their skin from the "rock" material base instead of "fur".
                bool armored = kind == EnemyKind.Salamander || kind == EnemyKind.SandShark || kind == EnemyKind.DrakeRider || kind == EnemyKind.EmberWhelp;
                skin = Art.Mat(armored ? "rock" : "fur", Art.Hex(skinH), null, .05f);
                underside = Art.Mat("fur", Art.Hex(under), null, .05f);
                this.dark = Art.Mat("cloth", Art.Hex(dark), null, .05f);
                // The scarab gets a gold metal accent, DrakeRider and StarHunter get bronze, and
                // every other kind gets a rock material in its accent colour.
                accent = kind == EnemyKind.GildedScarab || kind == EnemyKind.DrakeRider || kind == EnemyKind.StarHunter
                    ? Art.Metal(kind == EnemyKind.GildedScarab ? "gold" : "bronze", Art.Hex(acc), null)
                    : Art.Mat("rock", Art.Hex(acc), null, .05f);
                var eyeColor = Art.Hex(eye);
                // Unlike the other materials, the eye passes its own colour scaled by 0.65 as the
                // third argument, where the others pass null.
                this.eye = Art.Mat("white", eyeColor, eyeColor * .65f, .05f);
                // The bone colour is the same for every kind.
                bone = Art.Mat("white", Art.Hex("e9dfc4"), null, .05f);
            }
            /// <summary>
            /// Scales center and size by s but leaves angles alone. The final flag is false only
            /// when the material is this context's eye material, a test by reference.
            /// </summary>
            public void B(Transform p, Vector3 center, Vector3 size, Material m, Vector3 angles = default(Vector3))
            { batch.Box(p, center*s, size*s, m, angles, m != eye); }
            /// <summary>
            /// Like B, but the top argument is passed unscaled.
            /// </summary>
            public void W(Transform p, Vector3 center, Vector3 size, float top, Material m, Vector3 angles = default(Vector3))
            { batch.Wedge(p, center*s, size*s, top, m, angles, m != eye); }
            /// <summary>
            /// Creates a pivot at a scaled local offset and registers it with the pose component.
            /// Ordinal defaults to 0 and side to 1.
            /// </summary>
            public Transform J(string name, Transform parent, Vector3 local, MobBeastJointRole role, int ordinal = 0, float side = 1)
            { var t = batch.Pivot(name, parent, local*s); pose.Add(t, role, ordinal, side); return t; }
        }

        /// <summary>
        /// Mirrors one eye box to x = ±width. A slit eye is narrowed from 0.065 to 0.035 wide.
        /// </summary>
        static void Eyes(BuildContext c, Transform head, float width, float y, float z, bool slit = false)
        { for (int side=-1; side<=1; side+=2) c.B(head,new Vector3(side*width,y,z),new Vector3(slit?.035f:.065f,.052f,.036f),c.eye); }
        /// <summary>
        /// Creates a Jaw-role joint under the head. The jaw wedge is centred half its length ahead
        /// of the pivot, so it reaches forward from the hinge point.
        /// </summary>
        static Transform Jaw(BuildContext c, Transform head, float width, float length, float y=-0.13f, float z=0.16f)
        { var j=c.J("jaw",head,new Vector3(0,y,z),MobBeastJointRole.Jaw);
          c.W(j,new Vector3(0,-.025f,length*.5f),new Vector3(width,.105f,length),.82f,c.underside); return j; }
        /// <summary>
        /// Each leg box is centred 0.2 below its pivot and is 0.42 tall, so it hangs from the leg
        /// joint.
        /// </summary>
        static void QuadrupedLegs(BuildContext c, WolfRig w)
        { for (int i=0;i<4;i++) c.B(w.legs[i],new Vector3(0,-.2f,0),new Vector3(.13f,.42f,.15f),c.skin); }
        /// <summary>
        /// Builds a chain of Tail-role joints, each parented to the previous one. The first is
        /// offset sideways by fan×0.10, and later ones sit length back along z. Each wedge is
        /// centred at −length/2, so it spans from its joint to the next. Names include fan, such as
        /// "tail_-1_0", so fanned chains don't clash. The last joint is returned.
        /// </summary>
        static Transform TailChain(BuildContext c, Transform root, int segments, float thickness, float length, bool tuft=false, float fan=0)
        { Transform parent=root; for (int i=0;i<segments;i++)
          { var t=c.J("tail_"+fan+"_"+i,parent,i==0?new Vector3(fan*.10f,0,0):new Vector3(0,0,-length),
                MobBeastJointRole.Tail,i,fan);
            // Only the root of a fanned chain is turned. With fan −1 the root gets Euler (0, −32,
            // −10), and fan 0 keeps it straight.
            if (i==0 && fan!=0) t.localRotation=Quaternion.Euler(0,fan*32,fan*10);
            // Width tapers by 17% per segment: with three segments the factors are 1, 0.83 and
            // 0.66. A tufted chain paints its last segment with the underside material.
            // CaptureRest runs after the root rotation, so the recorded rest pose includes the
            // fan.
            c.W(t,new Vector3(0,0,-length*.5f),new Vector3(thickness*(1-i*.17f),length+.035f,thickness*.84f),.76f,
                tuft&&i==segments-1?c.underside:c.skin,new Vector3(-90,0,0)); c.pose.CaptureRest(t); parent=t; }
          return parent; }
        /// <summary>
        /// One builder covers six kinds through flags. A plain Wolf is the case with every flag
        /// false.
        /// </summary>
        static void Predator(BuildContext c, WolfRig w)
        {
            bool snow=c.kind==EnemyKind.FrostWolf, storm=c.kind==EnemyKind.GaleHound,
                 fox=c.kind==EnemyKind.FoxSpirit, jackal=c.kind==EnemyKind.StarHunter,
                 stalker=c.kind==EnemyKind.VoidStalker;
            c.pose.DesignName = snow?"Rimeback wolf":storm?"Stormwake gale hound":fox?"Three-tail shrine fox":jackal?"Orrery jackal":stalker?"Hollow saber prowler":"Ridgeback timber wolf";
            // Body width is 0.64 for FrostWolf, 0.43 for fox and gale hound, 0.6 for the stalker
            // and 0.52 otherwise.
            float bw = snow?.64f:(fox||storm)?.43f:stalker?.6f:.52f;
            c.W(w.body,new Vector3(0,.025f,.23f),new Vector3(bw,.49f,.7f),.76f,c.skin);
            c.W(w.body,new Vector3(0,-.045f,-.3f),new Vector3(bw*.8f,.36f,.64f),.75f,c.skin);
            c.W(w.body,new Vector3(0,-.18f,.27f),new Vector3(bw*.64f,.27f,.51f),.5f,c.underside);
            c.W(w.head,new Vector3(0,.025f,.10f),new Vector3(fox?.34f:.41f,.35f,.38f),.86f,c.skin);
            c.W(w.head,new Vector3(0,-.035f,.35f),new Vector3(fox||storm?.20f:.28f,stalker?.42f:.32f,.17f),.7f,c.skin,new Vector3(90,0,0));
            c.B(w.head,new Vector3(0,-.005f,stalker?.565f:.51f),new Vector3(.13f,.065f,.05f),c.dark);
            var jaw=Jaw(c,w.head,fox||storm?.17f:.25f,stalker?.4f:.33f);
            Eyes(c,w.head,fox?.115f:.147f,.055f,.292f,false);
            for(int side=-1;side<=1;side+=2){
                float ear=fox?.34f:storm||jackal?.3f:.2f;
                // Ear roll is mirrored by side and spreads more for the gale hound: 34 degrees
                // instead of 15.
                c.W(w.head,new Vector3(side*.145f,.22f,-.015f),new Vector3(fox?.18f:.13f,ear,.13f),.12f,c.skin,new Vector3(-12,0,-side*(storm?34:15)));
                c.W(w.head,new Vector3(side*.145f,.235f,.045f),new Vector3(.065f,ear*.57f,.025f),.08f,c.underside,new Vector3(-12,0,-side*(storm?34:15)));
                // The fangs are parented to the jaw joint, so they move with the jaw.
                if(stalker||snow)c.W(jaw,new Vector3(side*.1f,-.08f,.19f),new Vector3(.065f,stalker?.22f:.13f,.07f),.08f,c.bone,new Vector3(180,0,0));
            }
            // At most one of these else-if branches runs. FrostWolf gets a layered ruff and an
            // accent crest.
            if(snow){for(int i=0;i<3;i++)c.W(w.body,new Vector3(0,.23f-i*.025f,.46f-i*.17f),new Vector3(.74f-i*.09f,.22f,.22f),.48f,i==0?c.underside:c.skin,new Vector3(-23,0,0));c.W(w.body,new Vector3(0,.34f,.11f),new Vector3(.16f,.3f,.27f),.08f,c.accent,new Vector3(-26,0,0));}
            else if(storm){for(int side=-1;side<=1;side+=2)c.W(w.body,new Vector3(side*.24f,.15f,.31f),new Vector3(.1f,.23f,.51f),.08f,c.underside,new Vector3(-42,0,-side*28));}
            else if(stalker){for(int side=-1;side<=1;side+=2)c.W(w.body,new Vector3(side*.27f,.19f,.34f),new Vector3(.16f,.4f,.22f),.15f,c.dark,new Vector3(-36,0,-side*26));c.B(w.body,new Vector3(0,.15f,-.18f),new Vector3(.09f,.065f,.52f),c.accent);}
            else if(jackal){c.W(w.head,new Vector3(0,.19f,.12f),new Vector3(.15f,.24f,.23f),.05f,c.accent);c.B(w.body,new Vector3(0,.255f,.12f),new Vector3(.16f,.065f,.70f),c.accent);for(int side=-1;side<=1;side+=2)c.W(w.body,new Vector3(side*.245f,.09f,.31f),new Vector3(.08f,.30f,.31f),.55f,c.accent,new Vector3(0,0,-side*16));}
            else if(!fox){for(int i=0;i<3;i++)c.W(w.body,new Vector3(0,.265f,.35f-i*.24f),new Vector3(.15f,.15f-i*.025f,.21f),.10f,c.dark,new Vector3(-24,0,0));}
            QuadrupedLegs(c,w);
            // The loop steps by 1, so the fox gets three tufted tails with fan −1, 0 and 1. The
            // return skips the single tail below.
            if(fox){ for(int side=-1;side<=1;side++) TailChain(c,w.tail,2,.24f,.34f,true,side); return; }
            // GaleHound and VoidStalker get three segments. FrostWolf gets the thick, tufted tail.
            TailChain(c,w.tail,(storm||stalker)?3:2,(fox||snow)?.24f:.16f,storm?.30f:.26f,snow,0);
        }
        static void Boar(BuildContext c, WolfRig w)
        {
            c.pose.DesignName = "Bristleback tusk boar";
            c.W(w.body,new Vector3(0,.02f,-.03f),new Vector3(.83f,.64f,1.15f),.78f,c.skin);
            c.W(w.body,new Vector3(0,.05f,.44f),new Vector3(.75f,.63f,.5f),.70f,c.skin);
            c.W(w.head,new Vector3(0,-.09f,.11f),new Vector3(.57f,.46f,.45f),.82f,c.skin);
            c.W(w.head,new Vector3(0,-.17f,.43f),new Vector3(.4f,.27f,.37f),.9f,c.underside);
            c.B(w.head,new Vector3(0,-.135f,.625f),new Vector3(.34f,.2f,.06f),c.dark);
            Jaw(c,w.head,.35f,.35f,-.285f,.24f); Eyes(c,w.head,.245f,-.015f,.325f,false);
            for(int side=-1;side<=1;side+=2){c.W(w.head,new Vector3(side*.24f,-.1f,.45f),new Vector3(.12f,.32f,.13f),.14f,c.bone,new Vector3(12,0,side*25));
                c.W(w.head,new Vector3(side*.255f,.18f,.025f),new Vector3(.22f,.16f,.17f),.2f,c.skin,new Vector3(0,0,-side*30));}
            // Four dorsal bristles run back along the spine in steps of 0.23, each 0.015 shorter
            // than the last.
            for(int i=0;i<4;i++)c.W(w.body,new Vector3(0,.39f,.31f-i*.23f),new Vector3(.12f,.17f-i*.015f,.17f),.08f,c.dark,new Vector3(-20,0,0));
            QuadrupedLegs(c,w); TailChain(c,w.tail,2,.085f,.12f);
        }
        static void Salamander(BuildContext c, WolfRig w)
        {
            c.pose.DesignName = "Coalfrill ember salamander";
            c.W(w.body,new Vector3(0,-.16f,-.04f),new Vector3(.64f,.32f,1.25f),.82f,c.skin);
            c.W(w.body,new Vector3(0,-.29f,.08f),new Vector3(.50f,.13f,.96f),.9f,c.underside);
            c.W(w.head,new Vector3(0,-.18f,.15f),new Vector3(.62f,.25f,.60f),.85f,c.skin);
            Jaw(c,w.head,.51f,.43f,-.29f,.05f); Eyes(c,w.head,.24f,-.07f,.34f,false);
            // Two frill spikes per side on the head, each further out, further back and shorter
            // than the one before.
            for(int s=-1;s<=1;s+=2)for(int i=0;i<2;i++)c.W(w.head,new Vector3(s*(.32f+i*.055f),-.12f,.02f-i*.16f),new Vector3(.10f,.23f-i*.04f,.10f),.08f,c.accent,new Vector3(-20,0,-s*60));
            for(int i=0;i<4;i++)c.W(w.body,new Vector3(0,.04f,.27f-i*.25f),new Vector3(.12f,.14f,.22f),.08f,c.accent,new Vector3(-15,0,0));
            QuadrupedLegs(c,w); TailChain(c,w.tail,3,.29f,.33f);
        }
        static void SandShark(BuildContext c, WolfRig w)
        {
            c.pose.DesignName = "Dune keel sand shark";
            c.W(w.body,new Vector3(0,-.075f,-.05f),new Vector3(.66f,.40f,1.26f),.7f,c.skin);
            c.W(w.body,new Vector3(0,-.23f,.13f),new Vector3(.50f,.18f,1.0f),.85f,c.underside);
            c.W(w.head,new Vector3(0,-.14f,.19f),new Vector3(.73f,.68f,.31f),.58f,c.skin,new Vector3(90,0,0));
            var jaw=Jaw(c,w.head,.49f,.47f,-.26f,.02f);
            for(int s=-1;s<=1;s+=2){c.B(w.head,new Vector3(s*.312f,-.035f,.2f),new Vector3(.035f,.06f,.09f),c.eye);
                c.W(w.body,new Vector3(s*.4f,-.09f,.24f),new Vector3(.35f,.075f,.53f),.12f,c.dark,new Vector3(0,s*-22,0));
                // Two teeth per side on the jaw, so they follow the jaw's motion.
                for(int i=0;i<2;i++)c.W(jaw,new Vector3(s*(.1f+i*.09f),.05f,.36f-i*.1f),new Vector3(.05f,.085f,.05f),.05f,c.bone);}
            c.W(w.body,new Vector3(0,.26f,-.12f),new Vector3(.1f,.45f,.50f),.04f,c.dark,new Vector3(-20,0,0));
            QuadrupedLegs(c,w); var tail=TailChain(c,w.tail,2,.22f,.31f);
            // The fin joint sits 0.31 behind the last tail joint, matching the tail's segment
            // length. Its ordinal 2 continues the chain's ordinals 0 and 1.
            var fin=c.J("tail_fin",tail,new Vector3(0,0,-.31f),MobBeastJointRole.Tail,2);
            c.W(fin,new Vector3(0,.17f,-.04f),new Vector3(.065f,.48f,.30f),.08f,c.dark,new Vector3(-23,0,0));
            c.W(fin,new Vector3(0,-.11f,-.06f),new Vector3(.06f,.30f,.26f),.10f,c.dark,new Vector3(157,0,0));
        }
        /// <summary>
        /// Builds the drake body, horns, wings and tail. When mounted, it also adds a saddle and a
        /// rider holding a spear.
        /// </summary>
        static void Dragon(BuildContext c, WolfRig w, bool mounted)
        {
            c.pose.DesignName = mounted ? "Bastion drake and masked outrider" : "Kilnwing ember drake";
            c.W(w.body,new Vector3(0,-.03f,.17f),new Vector3(.69f,.52f,.93f),.7f,c.skin);
            c.W(w.body,new Vector3(0,-.12f,-.40f),new Vector3(.49f,.36f,.55f),.67f,c.skin);
            c.W(w.body,new Vector3(0,-.22f,.20f),new Vector3(.47f,.23f,.76f),.8f,c.underside);
            c.W(w.head,new Vector3(0,-.045f,.11f),new Vector3(.50f,.39f,.50f),.76f,c.skin);
            c.W(w.head,new Vector3(0,-.13f,.46f),new Vector3(.37f,.46f,.23f),.62f,c.skin,new Vector3(90,0,0));
            var jaw=Jaw(c,w.head,.32f,.47f,-.23f,.13f); Eyes(c,w.head,.208f,.02f,.31f,true);
            for(int s=-1;s<=1;s+=2){c.W(w.head,new Vector3(s*.23f,.21f,-.03f),new Vector3(.12f,.35f,.13f),.1f,c.bone,new Vector3(-32,0,-s*21));
                c.W(jaw,new Vector3(s*.12f,.085f,.31f),new Vector3(.055f,.13f,.06f),.06f,c.bone);
                // Each wing is its own Wing-role joint with side s, and the wing geometry is
                // mirrored by s.
                var wing=c.J("wing_"+s,w.body,new Vector3(s*.29f,.17f,.05f),MobBeastJointRole.Wing,0,s);
                c.W(wing,new Vector3(s*.3f,.02f,-.19f),new Vector3(.67f,.07f,.67f),.16f,c.dark,new Vector3(0,s*12,-s*14));
                c.W(wing,new Vector3(s*.45f,-.025f,-.54f),new Vector3(.37f,.06f,.45f),.1f,c.dark,new Vector3(0,-s*24,-s*8));
                c.B(wing,new Vector3(s*.29f,.05f,.08f),new Vector3(.64f,.09f,.11f),c.skin,new Vector3(0,s*14,-s*14));}
            for(int i=0;i<3;i++)c.W(w.body,new Vector3(0,.27f-i*.03f,-.1f-i*.22f),new Vector3(.11f,.2f-i*.025f,.18f),.05f,c.underside,new Vector3(-22,0,0));
            QuadrupedLegs(c,w); TailChain(c,w.tail,3,.27f,.30f);
            // EmberWhelp stops here without a saddle or rider.
            if(!mounted)return;
            c.B(w.body,new Vector3(0,.30f,-.11f),new Vector3(.48f,.11f,.46f),c.dark);
            var rider=c.J("rider",w.body,new Vector3(0,.35f,-.11f),MobBeastJointRole.Rider);
            c.W(rider,new Vector3(0,.20f,0),new Vector3(.29f,.39f,.23f),.84f,c.dark);
            c.W(rider,new Vector3(0,.20f,.13f),new Vector3(.25f,.24f,.05f),.70f,c.accent);
            c.B(rider,new Vector3(0,.45f,0),new Vector3(.27f,.25f,.27f),c.dark);
            c.W(rider,new Vector3(0,.58f,-.02f),new Vector3(.12f,.16f,.24f),.05f,c.accent);
            c.B(rider,new Vector3(0,.45f,.145f),new Vector3(.22f,.045f,.02f),c.accent);
            c.B(rider,new Vector3(-.20f,.20f,.07f),new Vector3(.12f,.28f,.13f),c.dark,new Vector3(-28,0,0));
            c.B(rider,new Vector3(-.09f,.1f,.23f),new Vector3(.31f,.045f,.05f),c.dark);
            for(int s=-1;s<=1;s+=2){c.B(rider,new Vector3(s*.24f,.01f,.035f),new Vector3(.14f,.32f,.17f),c.dark,new Vector3(0,0,s*24));
                c.B(rider,new Vector3(s*.27f,-.12f,.1f),new Vector3(.17f,.12f,.24f),c.dark);}
            // The lance arm is a RiderArm joint under the rider. The forearm box below is 0.29
            // tall and tilted −26 degrees about x.
            var arm=c.J("rider_lance",rider,new Vector3(.2f,.33f,0),MobBeastJointRole.RiderArm);
            c.B(arm,new Vector3(.02f,-.13f,.04f),new Vector3(.12f,.29f,.13f),c.dark,new Vector3(-26,0,0));
            // The palm is the forearm box centre plus half its height (0.145) along the box's
            // rotated down direction, which is the lower end of the forearm.
            Vector3 palm=new Vector3(.02f,-.13f,.04f)+Quaternion.Euler(-26,0,0)*(Vector3.down*.145f);
            // The shaft axis is forward pitched −38 degrees about x. The shaft centre is 0.30
            // along it from the palm. With the 0.95-long shaft, the far end is 0.775 from the
            // palm, just short of the head at 0.79.
            Vector3 axis=Quaternion.Euler(-38,0,0)*Vector3.forward, center=palm+axis*.30f;
            c.B(arm,palm,new Vector3(.12f,.11f,.12f),c.dark,new Vector3(-26,0,0));
            // The spear joint sits at the arm's origin, so the palm, centre and axis computed in
            // arm space also hold in spear space.
            var spear=c.J("rider_spear",arm,Vector3.zero,MobBeastJointRole.HeldWeapon);
            c.B(spear,center,new Vector3(.045f,.045f,.95f),c.accent,new Vector3(-38,0,0));
            c.W(spear,palm+axis*.79f,new Vector3(.1f,.25f,.1f),.04f,c.accent,new Vector3(52,0,0));
            c.pose.RiderWeaponArm=arm; c.pose.RiderSpear=spear;
            // Palm and centre were computed unscaled, so they are multiplied by s to match the
            // scaled joint offsets. The axis is a direction and stays unscaled. The grip offset
            // −0.30·s places the palm back along the axis from the shaft centre.
            c.pose.RiderPalmLocal=palm*c.s; c.pose.RiderShaftCenterLocal=center*c.s;
            c.pose.RiderShaftAxisLocal=axis; c.pose.RiderShaftGripFromCenter=-.30f*c.s;
        }

        /// <summary>
        /// j is the leg's index within its side of four. With six set, index 0 on each side is
        /// skipped, leaving six legs, and the skipped legs get no geometry or knee. The middle two
        /// legs per side use the full reach and the outer two use 0.88 of it; with reach 0.62 that
        /// is 0.62 against about 0.546. The upper segment is centred at 0.46 of its length and the
        /// knee joint sits at 0.91. Bony legs use the skin material, others the dark one.
        /// </summary>
        static void WalkingLegs(BuildContext c, List<Transform> legs, float reach, float thickness, bool six=false, bool bony=false)
        {
            for(int i=0;i<legs.Count;i++){ int j=i%4; if(six&&j==0) continue; float side=i<4?-1:1;
              float length=reach*(j==1||j==2?1.0f:.88f);
              c.W(legs[i],new Vector3(side*length*.46f,.025f,0),new Vector3(length,thickness,thickness),.8f,bony?c.skin:c.dark);
              var knee=c.J("knee_"+i,legs[i],new Vector3(side*length*.91f,.025f,0),MobBeastJointRole.ArthropodKnee,i,side);
              c.W(knee,new Vector3(side*.085f,-.255f,0),new Vector3(thickness*.9f,.56f,thickness*.9f),.35f,bony?c.skin:c.dark,new Vector3(0,0,side*17));
              c.W(knee,new Vector3(side*.16f,-.475f,.02f),new Vector3(thickness*.82f,.115f,.17f),.1f,bony?c.skin:c.dark,new Vector3(0,side*18,0));
            }
        }
        /// <summary>
        /// Adds two Mandible-role joints mirrored at ±spread, each with one wedge tilted inward by
        /// side.
        /// </summary>
        static void Mandibles(BuildContext c, Transform body, float z, float spread, Material material)
        {
            for(int side=-1;side<=1;side+=2){var m=c.J("mandible_"+side,body,new Vector3(side*spread,-.03f,z),
                MobBeastJointRole.Mandible,0,side); c.W(m,new Vector3(0,-.05f,.11f),new Vector3(.09f,.15f,.24f),.12f,material,new Vector3(25,-side*20,0));}
        }
        static void Spider(BuildContext c, Transform body, List<Transform> legs)
        {
            bool small=c.kind==EnemyKind.Spiderling;
            c.pose.DesignName = small ? "Rimespawn ice spiderling" : "Rimeglass eight-leg stalker";
            c.W(body,new Vector3(0,.08f,small?-.32f:-.4f),new Vector3(small?.58f:.78f,small?.47f:.52f,small?.62f:.86f),.68f,c.skin);
            c.W(body,new Vector3(0,0,.23f),new Vector3(small?.61f:.51f,small?.35f:.30f,.49f),.70f,c.dark);
            // The spiderling gets a mirrored eye pair from Eyes plus two larger eye boxes beside
            // them.
            if(small){Eyes(c,body,.155f,.09f,.49f,false);for(int s=-1;s<=1;s+=2)c.B(body,new Vector3(s*.17f,.10f,.50f),new Vector3(.11f,.12f,.045f),c.eye);
                c.B(body,new Vector3(0,.31f,-.33f),new Vector3(.16f,.05f,.35f),c.underside);}
            else{for(int i=0;i<3;i++)c.W(body,new Vector3(0,.36f,-.12f-i*.22f),new Vector3(.44f-i*.08f,.19f,.18f),.12f,c.accent,new Vector3(-15,0,0));
                // The large spider's four eyes sit in one row at x = (i − 1.5)×0.09, which is
                // −0.135, −0.045, 0.045 and 0.135.
                for(int i=0;i<4;i++)c.B(body,new Vector3((i-1.5f)*.09f,.08f,.48f),new Vector3(.055f,.055f,.035f),c.eye);}
            WalkingLegs(c,legs,small?.44f:.62f,small?.095f:.078f);
            Mandibles(c,body,.45f,.12f,small?c.dark:c.underside);
        }
        static void Scorpion(BuildContext c, Transform body, List<Transform> legs)
        {
            c.pose.DesignName = "Glasshook dune scorpion";
            c.W(body,new Vector3(0,-.08f,-.10f),new Vector3(.65f,.30f,1.02f),.7f,c.skin);
            c.W(body,new Vector3(0,-.06f,.40f),new Vector3(.48f,.25f,.37f),.75f,c.dark);
            for(int i=0;i<3;i++)c.B(body,new Vector3(0,.085f,-.04f-i*.23f),new Vector3(.57f-i*.06f,.09f,.17f),c.accent);
            Eyes(c,body,.115f,.1f,.5f,false);
            WalkingLegs(c,legs,.51f,.075f);
            Pincers(c,body,.40f,.40f,false);
            Transform parent=body;
            // The first tail joint sits at the rear of the body, and each later one is 0.28 up and
            // 0.14 back from its parent. The ordinal records the position in the chain.
            for(int i=0;i<3;i++){var t=c.J("scorpion_tail_"+i,parent,i==0?new Vector3(0,.05f,-.6f):new Vector3(0,.28f,-.14f),MobBeastJointRole.ScorpionTail,i);
                c.W(t,new Vector3(0,.14f,-.07f),new Vector3(.22f-i*.035f,.36f,.22f),.72f,c.skin,new Vector3(-28,0,0));parent=t;}
            // The stinger is attached to the last tail joint, so it follows the whole chain.
            c.W(parent,new Vector3(0,.34f,.07f),new Vector3(.11f,.34f,.15f),.04f,c.accent,new Vector3(105,0,0));
        }
        static void Pincers(BuildContext c, Transform body, float spread, float z, bool crab)
        {
            for(int side=-1;side<=1;side+=2){var arm=c.J("pincer_"+side,body,new Vector3(side*spread,-.02f,z),
                MobBeastJointRole.Pincer,0,side); float widen=crab&&side==-1?1.3f:1;
              c.W(arm,new Vector3(side*.16f,-.035f,.18f),new Vector3(.18f,.17f,.46f),.78f,c.skin,new Vector3(0,side*27,0));
              c.W(arm,new Vector3(side*.25f,-.03f,.42f),new Vector3(.30f*widen,.21f*widen,.36f),.7f,c.skin);
              c.W(arm,new Vector3(side*.33f,-.01f,.65f),new Vector3(.12f*widen,.14f,.30f),.12f,c.skin,new Vector3(0,side*-15,0));
              // The finger is a child joint of the arm, so it moves with the arm.
              var finger=c.J("pincer_finger_"+side,arm,new Vector3(side*.15f,-.015f,.48f),MobBeastJointRole.ClawFinger,0,side);
              c.W(finger,new Vector3(0,0,.15f),new Vector3(.13f*widen,.12f,.35f),.12f,c.skin,new Vector3(0,side*12,0));
            }
        }
        static void Crab(BuildContext c, Transform body, List<Transform> legs)
        {
            c.pose.DesignName = "Bastion shellback crab";
            c.W(body,new Vector3(0,-.055f,-.12f),new Vector3(1.15f,.36f,.79f),.68f,c.skin);
            c.W(body,new Vector3(0,.15f,-.18f),new Vector3(.82f,.16f,.54f),.7f,c.accent);
            c.W(body,new Vector3(0,-.22f,.02f),new Vector3(.86f,.16f,.49f),.8f,c.underside);
            for(int side=-1;side<=1;side+=2){c.B(body,new Vector3(side*.22f,.19f,.29f),new Vector3(.06f,.23f,.065f),c.dark,new Vector3(0,0,-side*15));
                c.B(body,new Vector3(side*.245f,.29f,.30f),new Vector3(.10f,.08f,.08f),c.eye);
                c.W(body,new Vector3(side*.55f,-.02f,-.1f),new Vector3(.23f,.17f,.35f),.12f,c.skin,new Vector3(0,0,-side*90));}
            // Crab legs are thicker (0.105), and its pincers are set 0.43 out, further back than
            // the scorpion's.
            WalkingLegs(c,legs,.56f,.105f); Pincers(c,body,.43f,.28f,true);
        }
        static void Scarab(BuildContext c, Transform body, List<Transform> legs)
        {
            c.pose.DesignName = "Gilded split-wing scarab";
            c.W(body,new Vector3(0,-.03f,-.14f),new Vector3(.67f,.35f,.9f),.78f,c.dark);
            c.W(body,new Vector3(0,-.02f,.41f),new Vector3(.45f,.26f,.38f),.65f,c.skin);
            for(int side=-1;side<=1;side+=2){
                // Each wing cover is an Elytron-role joint pivoting near the midline, with its
                // shell offset outward by side.
                var wing=c.J("elytron_"+side,body,new Vector3(side*.03f,.12f,-.15f),MobBeastJointRole.Elytron,0,side);
                c.W(wing,new Vector3(side*.16f,.035f,-.035f),new Vector3(.33f,.28f,.77f),.66f,c.accent);
                c.B(wing,new Vector3(side*.17f,.183f,-.055f),new Vector3(.055f,.025f,.52f),c.skin);
                var antenna=c.J("antenna_"+side,body,new Vector3(side*.15f,.09f,.51f),MobBeastJointRole.Antenna,0,side);
                c.B(antenna,new Vector3(side*.045f,.065f,.12f),new Vector3(.04f,.04f,.30f),c.dark,new Vector3(-25,side*22,0));
                c.B(antenna,new Vector3(side*.09f,.14f,.26f),new Vector3(.095f,.07f,.085f),c.accent); }
            c.W(body,new Vector3(0,.11f,.50f),new Vector3(.16f,.33f,.14f),.05f,c.accent,new Vector3(20,0,0));
            // The scarab walks on six legs, because the six flag drops the first leg on each side.
            Eyes(c,body,.15f,.035f,.59f,false); WalkingLegs(c,legs,.49f,.08f,true); Mandibles(c,body,.58f,.12f,c.accent);
        }
        static void BoneCrawler(BuildContext c, Transform body, List<Transform> legs)
        {
            c.pose.DesignName = "Ribcage ossuary crawler";
            c.B(body,new Vector3(0,-.015f,-.16f),new Vector3(.12f,.16f,.96f),c.dark);
            // Four rib pairs run back from z 0.12 in steps of 0.21 (0.12, −0.09, −0.30, −0.51),
            // each 0.045 narrower than the one before.
            for(int i=0;i<4;i++){float z=.12f-i*.21f,w=.49f-i*.045f;
                c.B(body,new Vector3(0,.19f,z),new Vector3(w,.095f,.10f),c.skin);
                for(int side=-1;side<=1;side+=2)c.W(body,new Vector3(side*w*.49f,.025f,z),new Vector3(.085f,.32f,.10f),.8f,c.skin,new Vector3(0,0,-side*15));}
            c.W(body,new Vector3(0,-.015f,.42f),new Vector3(.40f,.41f,.30f),.53f,c.underside,new Vector3(90,0,0));
            c.B(body,new Vector3(0,.025f,.64f),new Vector3(.08f,.11f,.06f),c.dark);
            // The bony flag gives the legs the pale skin material to match the ribs.
            Eyes(c,body,.125f,.065f,.58f,false); WalkingLegs(c,legs,.58f,.07f,false,true);
            Mandibles(c,body,.6f,.1f,c.underside);
            c.W(body,new Vector3(0,-.005f,-.79f),new Vector3(.14f,.39f,.13f),.15f,c.skin,new Vector3(-90,0,0));
        }
        static void Fungus(BuildContext c, Transform body, List<Transform> legs, bool strider)
        {
            c.pose.DesignName = strider ? "Lanterncap spore strider" : "Sporebell blastcap beetle";
            c.W(body,new Vector3(0,.06f,-.1f),new Vector3(strider?.30f:.42f,strider?.64f:.40f,.42f),.74f,c.underside);
            // The mushroom cap is its own Cap-role joint, higher on the taller strider.
            var cap=c.J("mushroom_cap",body,new Vector3(0,strider?.41f:.21f,-.12f),MobBeastJointRole.Cap);
            c.W(cap,new Vector3(0,.08f,0),new Vector3(strider?.97f:1.02f,.28f,.87f),.55f,c.skin);
            c.W(cap,new Vector3(0,.27f,-.06f),new Vector3(.56f,.19f,.50f),.3f,c.skin);
            c.B(cap,new Vector3(0,-.065f,0),new Vector3(.83f,.055f,.70f),c.underside);
            for(int side=-1;side<=1;side+=2){c.B(cap,new Vector3(side*.25f,.235f,.12f),new Vector3(.15f,.035f,.14f),c.accent,new Vector3(0,side*20,0));
                c.W(body,new Vector3(side*.26f,.13f,-.38f),new Vector3(.13f,.32f,.16f),.55f,c.skin,new Vector3(0,0,-side*20));}
            // The strider uses long, thin legs on all eight. Blastcap uses short, thick legs and
            // the six-leg layout.
            Eyes(c,body,.12f,.05f,.145f,false); WalkingLegs(c,legs,strider?.72f:.39f,strider?.065f:.12f,!strider);
            Mandibles(c,body,.18f,.09f,c.dark);
        }
        static void Tick(BuildContext c, Transform body, List<Transform> legs)
        {
            c.pose.DesignName = "Kiln-armored cinder tick";
            c.W(body,new Vector3(0,.02f,-.24f),new Vector3(.83f,.52f,.90f),.58f,c.dark);
            // Three armour bands step back 0.24 each and narrow by 0.055, and each carries an
            // accent stripe on top.
            for(int i=0;i<3;i++){c.W(body,new Vector3(0,.16f,.02f-i*.24f),new Vector3(.78f-i*.055f,.27f,.18f),.62f,c.skin);
                c.B(body,new Vector3(0,.30f,-.08f-i*.24f),new Vector3(.30f,.035f,.055f),c.accent);}
            c.W(body,new Vector3(0,-.10f,.40f),new Vector3(.36f,.25f,.35f),.7f,c.skin);
            Eyes(c,body,.10f,-.015f,.56f,false); WalkingLegs(c,legs,.40f,.115f);
            Mandibles(c,body,.52f,.105f,c.accent);
        }
    }
}
