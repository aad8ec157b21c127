/*
 * Drives the procedural pose of a mechanical enemy body, both while it is alive and while it dies.
 * Build makes the body through LodeKit and records each pivot's rest pose, plus a role, side sign
 * and order that are parsed from the pivot's name. Each frame Animate throttles its own sampling,
 * then sets the root and every joint from the rest pose plus per-role and per-kind offsets. Once
 * deadPose is set, Animate hands off to DeathFrame. On its first call DeathFrame runs DeathInit,
 * which snapshots the pose, detaches or spawns loose pieces and fires one-time world effects.
 */
namespace Jalsafen {
    // Client animation for LODESTAR's authored mechanical bodies.
    using UnityEngine;

    public class LodeRig : FluidRig {
        /// <summary>
        /// Colour of the sparks that Fx.Glow emits from a DynamoOx pack while it dies.
        /// </summary>
        static readonly Color DeathSpark = Art.Hex("ffb440");
        /// <summary>
        /// World point that loose death pieces are pulled toward. DeathInit uses it only when its
        /// squared length exceeds .001, so a zero vector falls back to LodeDeathParts.HeavyTarget.
        /// </summary>
        public Vector3 deathTarget;
        bool deathStarted, deathBurst;
        Vector3 deathHome, deathEuler, deathPull, deathPullWorld;
        /// <summary>
        /// Pose snapshots taken by DeathInit. The death* arrays are parallel to joints, and the
        /// piece* arrays are parallel to pieces.
        /// </summary>
        Vector3[] deathPos, deathScale, piecePos, pieceScale, pieceWorld;
        Quaternion[] deathRot, pieceRot;
        Transform[] pieces;
        public LodeBody body;
        public EnemyKind kind;
        public RareId rareId;
        /// <summary>
        /// stance bit 0 selects a lowered pose for some kinds. For Gloamhull, broken is a bitmask:
        /// bits 0 and 1 hide the two wings, bits 2 and 3 hide plates, and all four set drops the
        /// root by 2.5.
        /// </summary>
        public int stance, broken;
        public float pose, meter, lift;
        Transform rollingBody;
        Vector3 baseRootScale;
        Transform[] joints;
        Vector3[] rest;
        Quaternion[] rotations;
        /// <summary>
        /// roles, signs and order are filled by Build and indexed like joints and body.names.
        /// </summary>
        byte[] roles;
        float[] signs, order;
        Spring[] springs, rolls;
        float travel, phase, sampleAcc;
        long sampleBeat;
        Vector3 ironFoot;
        bool ironFootSet;
        int ironFootSide;
        /// <summary>
        /// Runs once per death. The parts it reparents are snapshotted afterwards, so deathPos
        /// holds their local values under their new parent.
        /// </summary>
        void DeathInit() {
            deathStarted = true;
            LodeKit.SetAscended(body, false);
            deathHome = root.localPosition;
            deathEuler = root.localEulerAngles;
            // FathomRay always uses the buoy target. Other kinds use deathTarget when it is set
            // and LodeDeathParts.HeavyTarget otherwise. The result is also kept in root-local form
            // so pieces can lerp in root space.
            deathPullWorld = kind == EnemyKind.FathomRay
                ? LodeDeathParts.BuoyTarget(transform.position)
                : deathTarget.sqrMagnitude > .001f ? deathTarget : LodeDeathParts.HeavyTarget(transform.position);
            deathPull = root.InverseTransformPoint(deathPullWorld);
            // Picks the one named part each kind detaches. SetParent(root, true) keeps the part's
            // world pose while moving it under root, which lets DeathFrame fling it independently
            // of its old parent.
            var peel=kind == EnemyKind.Hookwright?"drum":kind==EnemyKind.Anchorite||kind==EnemyKind.Counterpoise||kind==EnemyKind.PlumbAcolyte?"weapon":kind==EnemyKind.DynamoOx?"pack":null;
            if(peel!=null){var p=body.Get(peel);if(p)p.SetParent(root,true);}
            if(kind==EnemyKind.Gimbal)for(int i=0;i<3;i++){var r=body.Get("ring"+i);if(r)r.SetParent(root,true);}
            if(kind==EnemyKind.Underhang)foreach(var a in new[]{"arml","armr"}){var x=body.Get(a);if(x)x.SetParent(root,true);}
            deathPos = new Vector3[joints.Length];
            deathRot = new Quaternion[joints.Length];
            deathScale = new Vector3[joints.Length];
            for (int i = 0; i < joints.Length; i++)
                if (joints[i]) {
                    deathPos[i] = joints[i].localPosition;
                    deathRot[i] = joints[i].localRotation;
                    deathScale[i] = joints[i].localScale;
                }

            if (kind == EnemyKind.Lodehound || kind == EnemyKind.Ironclad)
                pieces = LodeDeathParts.PeelSkin(body, "body",
                    kind == EnemyKind.Lodehound ? "lode_magnetite" : "lode_iron");
            else if (kind == EnemyKind.FathomRay)
                pieces = LodeDeathParts.PeelSkin(body, "core", "lode_boneiron");
            else if(kind==EnemyKind.BristleCrown){if(LodeDeathParts.SplitSides(body,"shell",out var l,out var r,true))pieces=new[]{l,r};}
            else if(kind==EnemyKind.Scrapgnaw||kind==EnemyKind.GorgedScrapgnaw){if(LodeDeathParts.SplitSides(body,"shell",out var l,out var r,true))pieces=new[]{l,r};}
            else if(kind==EnemyKind.Scrapling){pieces=new Transform[LodeQuality.Reduced?3:5];for(int i=0;i<pieces.Length;i++){var g=LodeKit.Kit("lodestar_kit_washer-cog",root,new Vector3(Mathf.Cos(i*2.4f)*.18f,.30f,Mathf.Sin(i*2.4f)*.18f),Quaternion.Euler(0,i*72,90),Vector3.one*.15f,LodeKit.Surface("lode_iron",Color.white));g.transform.localScale*=.22f;pieces[i]=g.transform;}}
            else if(kind==EnemyKind.Orehusk){pieces=new Transform[3];for(int i=0;i<3;i++){var g=LodestarArt.Authored("ore_"+i,root,transform.position+Vector3.up*.2f,i*120,.24f);if(g){foreach(var t in g.GetComponentsInChildren<Transform>(true))t.gameObject.isStatic=false;pieces[i]=g.transform;}}}
            if (pieces != null) {
                piecePos = new Vector3[pieces.Length];
                pieceScale = new Vector3[pieces.Length];
                pieceWorld = new Vector3[pieces.Length];
                pieceRot = new Quaternion[pieces.Length];
                for (int i = 0; i < pieces.Length; i++)
                    if (pieces[i]) {
                        piecePos[i] = pieces[i].localPosition;
                        pieceScale[i] = pieces[i].localScale;
                        pieceWorld[i] = pieces[i].position;
                        pieceRot[i] = pieces[i].localRotation;
                    }
            }
            // Ironshoal, BristleCrown and Counterpoise leave a starburst stamp in the world once,
            // at the moment of death.
            if(kind==EnemyKind.Ironshoal)LodeWorldState.Stamp(transform.position,1.7f,LodeStamp.Starburst,4);
            if(kind==EnemyKind.BristleCrown||kind==EnemyKind.Counterpoise)LodeWorldState.Stamp(transform.position,kind==EnemyKind.BristleCrown?3f:2.4f,LodeStamp.Starburst,25);
            if(kind==EnemyKind.Rodtender){ImpactFlash.Spawn(transform.position+Vector3.up,LodeKit.CorruptViolet,.8f,.15f);LodeDeathParts.Fragments(body,transform.position,8,.5f,Vector3.zero);}
            if(kind==EnemyKind.Coilsprout||kind==EnemyKind.Remora||kind==EnemyKind.Rodtender)LodeKit.SetCore(body,Color.black,1.15f);
        }
        void DeathFrame() {
            if (!deathStarted) DeathInit();
            // k eases from 0 to 1 over 1.1 s and drives most motion. shut rises linearly to 1 by
            // .65 s and drives faster collapses. For example, at deathT = .55, k is about .5 and
            // shut is about .85.
            float k=Mathf.SmoothStep(0,1,deathT/1.1f),shut=Mathf.Clamp01(deathT/.65f);
            // The root and every joint are rebuilt from the snapshot each frame, so all offsets
            // below are pure functions of deathT rather than accumulating.
            root.localPosition=deathHome;root.localRotation=Quaternion.Euler(deathEuler);root.localScale=baseRootScale;
            // Ironshoal's death is handled entirely by LodeKit.SetShoalDeath. Joints and pieces
            // are skipped.
            if(kind==EnemyKind.Ironshoal){LodeKit.SetShoalDeath(body,deathT);return;}
            for(int i=0;i<joints.Length;i++){var t=joints[i];if(!t)continue;var n=body.names[i];var p=deathPos[i];var e=Vector3.zero;var sc=deathScale[i];float s=signs[i];int o=(int)order[i];
                // Every leg folds 40 degrees forward and splays 30 degrees outward, mirrored by
                // its side sign. The kinds below may overwrite this.
                if(roles[i]==1)e=new Vector3(40*k,0,s*30*k);
                switch(kind){
                // The drum rolls 3 units forward. Its spin in degrees is distance / .6 radius ×
                // 57.29578, so at k = 1 it turns 5 rad, about 286 degrees.
                case EnemyKind.Hookwright:if(n=="drum"){p+=Vector3.forward*3f*k;p.y=Mathf.Lerp(p.y,.3f,shut);e.x=3*k/.6f*57.29578f;}
                    if(n=="chain")e.z=Mathf.Sin(Mathf.Clamp01(deathT/.65f)*Mathf.PI*2)*65*(1-k);break;
                case EnemyKind.Anchorite:if(n=="body"){p.y-=.65f*k;e.x=-85*k;}if(n=="weapon"){p+=Vector3.back*2*k;p.y=Mathf.Lerp(p.y,.25f,shut);e.x=-2*k/.7f*57.29578f;}break;
                case EnemyKind.Lodehound:if(n=="body"){sc.y*=Mathf.Lerp(1,.18f,shut);p.y=Mathf.Lerp(p.y,.12f,shut);}if(n=="head")e.x=45*k;break;
                case EnemyKind.FathomRay:root.localRotation=Quaternion.Euler(deathEuler)*Quaternion.Euler(0,0,175*k);root.localPosition=deathHome+Vector3.down*.25f*k;break;
                case EnemyKind.Orehusk:if(n=="shell"||n=="jaw")sc*=Mathf.Max(.01f,1-shut*2);break;
                case EnemyKind.BristleCrown:
                    if(n=="plate0"){p.y-=.4f*k;sc.y*=1-.9f*k;sc.x*=1+.4f*k;sc.z*=1+.4f*k;}
                    if(n=="shell")e.z=25*k;break;
                case EnemyKind.Coilsprout:if(n=="body"){p.y-=.25f*k;sc.y*=1-.6f*k;}break;
                case EnemyKind.Rodtender:if(n=="pack")sc*=Mathf.Max(.01f,1-shut*2);if(n=="body")e.z=70*k;break;
                // Each neck segment starts collapsing .11 s after the previous one, based on its
                // order digit, and finishes within .35 s.
                case EnemyKind.GalvanicHeron:if(n.StartsWith("neck",System.StringComparison.Ordinal)){float b=Mathf.SmoothStep(0,1,(deathT-o*.11f)/.35f);p.y*=1-b;e.x=10*b;}if(n=="head")e.x=85*k;if(n=="body"){p.y-=.45f*k;e.z=70*k;}break;
                // The pack rolls 8 units with a .65 radius, which at k = 1 is about 12.3 rad, or
                // roughly 705 degrees.
                case EnemyKind.DynamoOx:if(n=="pack"){p+=Vector3.forward*8*k;p.y=Mathf.Lerp(p.y,.45f,shut);e.x=8*k/.65f*57.29578f;}if(n=="body"){p.y-=.45f*k;e.z=70*k;}break;
                case EnemyKind.Counterpoise:if(n=="body"){p.y-=1.1f*k;e.x=20*k;}if(n=="weapon"){p.y=Mathf.Lerp(p.y,.15f,shut);e.z=80*shut;}if(roles[i]==1)e.x=80*k;break;
                case EnemyKind.PlumbAcolyte:if(n=="body")p.y+=3*k;if(n=="weapon")p.y=Mathf.Lerp(p.y,.12f,shut);if(roles[i]==4){p.y+=k*.35f;e.z=s*20*k;}break;
                // Ring o is thrown 3 units outward at angle o × 120 degrees, so the three rings
                // spread evenly. The core shrinks to .01 as shut reaches 1.
                case EnemyKind.Gimbal:if(n.StartsWith("ring",System.StringComparison.Ordinal)){float a=o*Mathf.PI*2/3;p+=new Vector3(Mathf.Cos(a),0,Mathf.Sin(a))*3*k;e=new Vector3(k*220,o*120,k*80);p.y=Mathf.Lerp(p.y,.7f,shut);}if(n=="core")sc*=Mathf.Max(.01f,1-shut);break;
                // The arms wait .15 s and then fall 6 units along u squared over .8 s, which reads
                // as acceleration.
                case EnemyKind.Underhang:if(n=="body"||n=="head")p.y-=7*k;if(n=="arml"||n=="armr"){float u=Mathf.Clamp01((deathT-.15f)/.8f);p.y-=6*u*u;e.z=s*55*u;}break;
                case EnemyKind.Crucibler:if(n=="pack")e.z=105*shut;if(n=="body"){p.y-=.35f*k;e.z=30*k;}break;
                case EnemyKind.Scrapgnaw:case EnemyKind.GorgedScrapgnaw:if(n=="jaw")e.z=deathT*400;break;
                case EnemyKind.Riggeress:if(n=="legs"){sc.y*=1-.8f*k;p.y-=.35f*k;}if(n=="body")p.y-=1.3f*k;break;
                case EnemyKind.Remora:if(n=="body"){p.y-=.5f*k;e.z=80*k+Mathf.Sin(deathT*24)*(1-k)*20;}if(roles[i]==3)e.z=s*70*k;break;
                // From .55 s the plates drift out by side, up, and forward or back by order over
                // .4 s, shrinking to 5% of their size.
                case EnemyKind.Ballastback:if(n=="body"){p.y-=.65f*k;e.x=-45*k;}if(n.StartsWith("plate",System.StringComparison.Ordinal)){float u=Mathf.Clamp01((deathT-.55f)/.4f);p+=new Vector3(s*2,1,o-1)*u;sc*=1-u*.95f;}break;
                case EnemyKind.Ironclad:if(n=="body"){p.y-=.8f*k;e.x=30*k;}break;
                default:if(n=="body"){p.y-=.4f*k;e.z=70*k;}break;}
                t.localPosition=p;t.localRotation=deathRot[i]*Quaternion.Euler(e);t.localScale=sc;}
            if(rareId==RareId.Borealis)root.localPosition=deathHome+Vector3.up*2.5f*k;
            // For the first .4 s the core alternates between reset and black on each 1/24 s slot.
            // After that it stays black.
            if(kind==EnemyKind.Ballastback){if(deathT<.4f&&(((int)(deathT*24))&1)==0)LodeKit.ResetCore(body);else LodeKit.SetCore(body,Color.black,1.15f);}
            if(pieces!=null)for(int i=0;i<pieces.Length;i++)if(pieces[i]){
                // Piece i starts .045 s after piece i−1 and eases to 1 over .85 s.
                var t=pieces[i];float r=Mathf.SmoothStep(0,1,Mathf.Clamp01((deathT-i*.045f)/.85f));
                // The two shell halves part: piece 0 goes to −x and piece 1 to +x. Both spin
                // continuously at 180 degrees per second on top of a 35 degree tilt.
                if(kind==EnemyKind.Scrapgnaw||kind==EnemyKind.GorgedScrapgnaw){float o=i==0?-1:1;t.localPosition=piecePos[i]+new Vector3(o*.45f*r,.15f*r,0);t.localRotation=pieceRot[i]*Quaternion.Euler(0,0,o*(35*r+deathT*180));}
                else if(kind==EnemyKind.BristleCrown){float o=i==0?-1:1;t.localPosition=piecePos[i]+new Vector3(o*.18f*r,-.12f*r,0);t.localRotation=pieceRot[i]*Quaternion.Euler(0,0,o*12*r);}
                else if(kind==EnemyKind.FathomRay){Vector3 tgt=deathPullWorld;tgt.y=.05f;t.position=Vector3.Lerp(pieceWorld[i],tgt,r);if(r>.8f)t.localScale=pieceScale[i]*Mathf.Max(.01f,(1-r)*5);}
                else if(kind==EnemyKind.Orehusk){var d=new Vector3(Mathf.Cos(i*2.094f),0,Mathf.Sin(i*2.094f));t.localPosition=piecePos[i]+d*r*.8f;}
                else{t.localPosition=Vector3.Lerp(piecePos[i],deathPull,r)+Vector3.up*(Mathf.Sin(r*Mathf.PI)*.35f);if(r>.8f)t.localScale=pieceScale[i]*Mathf.Max(.01f,(1-r)*5);}}
            if(kind==EnemyKind.Scrapling)root.localScale=Vector3.Scale(baseRootScale,new Vector3(1,1-shut*.9f,1));
            // deathBurst makes the fragment burst fire only once, on the first frame after .45 s.
            if(!deathBurst&&deathT>.45f){ if(kind==EnemyKind.Counterpoise||kind==EnemyKind.Gimbal){deathBurst=true;LodeDeathParts.Fragments(body,transform.position,12,.7f,Vector3.zero);} }
            // Sparks glow only in even 1/20 s slots before .9 s, which gives a stutter.
            if(kind==EnemyKind.DynamoOx&&deathT<.9f&&(((int)(deathT*20))&1)==0){var pk=body.Get("pack");if(pk)Fx.Glow(pk.position,DeathSpark,1,.3f,.25f,.05f,.4f);}
        }
        /// <summary>
        /// Returns null, after destroying the new GameObject, when LodeKit yields no body or no
        /// root, so callers must check the result.
        /// </summary>
        public static LodeRig Build(Transform parent,EnemyKind kind,RareId rare,float scale,int variant){
            var go=new GameObject("LodeRig_"+((int)rare!=0?rare.ToString():kind.ToString()));go.transform.SetParent(parent,false);
            var rig=go.AddComponent<LodeRig>();rig.kind=kind;rig.rareId=rare;rig.s=scale;
            // A nonzero rare id builds the rare body by name with variant 3. Otherwise the kind's
            // body is built with the requested variant.
            rig.body=(int)rare!=0?LodeKit.Build(go.transform,rare.ToString(),scale,3):LodeKit.Build(go.transform,(int)kind,scale,variant);
            if(rig.body==null||!rig.body.root){Object.Destroy(go);return null;}
            rig.root=rig.body.root;rig.joints=rig.body.pivots;int n=rig.joints.Length;rig.rollingBody=rig.body.Get("body");rig.baseRootScale=rig.root.localScale;
            rig.rest=new Vector3[n];rig.rotations=new Quaternion[n];rig.roles=new byte[n];rig.signs=new float[n];rig.order=new float[n];rig.springs=new Spring[n];rig.rolls=new Spring[n];
            // Names are lowercased. Any name ending in "l" gets side sign −1 and every other name
            // gets +1.
            for(int i=0;i<n;i++){var t=rig.joints[i];if(!t)continue;rig.rest[i]=t.localPosition;rig.rotations[i]=t.localRotation;string nm=rig.body.names[i].ToLowerInvariant();rig.signs[i]=nm.EndsWith("l") ? -1f : 1f;
                // Roles by prefix: 1 leg, 2 arm, 3 wing, 4 tail, neck or chain, 5 ring, 6 head or
                // jaw, 7 weapon or pack, 8 plate, 0 anything else.
                rig.roles[i]=nm.StartsWith("leg")?(byte)1:nm.StartsWith("arm")?(byte)2:nm.StartsWith("wing")?(byte)3:
                    nm.StartsWith("tail")||nm.StartsWith("neck")||nm=="chain"?(byte)4:nm.StartsWith("ring")?(byte)5:nm=="head"||nm=="jaw"?(byte)6:nm=="weapon"||nm=="pack"?(byte)7:nm.StartsWith("plate")?(byte)8:(byte)0;
                // A trailing digit becomes the order, for example "leg2" gives 2. Without one, the
                // index modulo 4 is used, so pivot 5 gets 1. An empty name also falls to the
                // modulo.
                int q=nm.Length-1;rig.order[i]=q>=0&&char.IsDigit(nm[q])?nm[q]-48:(i&3);}
            return rig;
        }
        bool ascended,weighted,corePink;
        /// <summary>
        /// corePink records whether the core is currently tinted pink. Re-running SetWeighted with
        /// the stored flag reconciles the tint with ascended, so turning ascended off while
        /// weighted keeps the core pink.
        /// </summary>
        public void SetAscended(bool on){if(ascended==on)return;ascended=on;LodeKit.SetAscended(body,on);corePink=on;SetWeighted(weighted);}
        /// <summary>
        /// The core is pink while either flag is on. Core calls happen only when that combined
        /// state changes.
        /// </summary>
        public void SetWeighted(bool on){weighted=on;var want=on||ascended;if(want==corePink)return;corePink=want;if(want)LodeKit.SetCore(body,LodeKit.Pink,1.15f);else LodeKit.ResetCore(body);}
        protected override void Animate(float dt) {
            // A non-positive dt is treated as one 30 Hz frame.
            if(dt<=0)dt=1f/30f;
            sampleAcc+=dt;
            // far means farther than 18 units from the player (18 squared is 324). Far rigs use a
            // LiveConfig rate clamped to the range 10 to 60.
            bool far=Player.I&&(Player.I.Pos-transform.position).sqrMagnitude>324f;
            float rate=LodeQuality.RigRate(!far);
            if(far)rate=LiveConfig.F(LodeQuality.Reduced?"anim.lodeHot":"anim.lodeFar",rate,10,60);
            // Frames that AnimClock does not mark as due only accumulate time. The pose is left
            // untouched.
            if(!AnimClock.Due(sampleAcc,rate,ref sampleBeat,.07f))return;
            // The elapsed time since the last sample is capped at .1 s, so a long throttle gap
            // does not overshoot the springs or gait.
            dt=Mathf.Min(sampleAcc,.1f);sampleAcc=0;
            Track(dt);
            travel+=speedNow*dt;
            phase+=dt*(2+speedNow*1.7f);
            if(deadPose){DeathFrame();return;}
            // Every time an Ironclad moves more than .65 units (.4225 squared) from the last
            // anchor, a footprint is stamped, alternating .28 left and right. Moves of 3 units or
            // more only reset the anchor.
            if(kind==EnemyKind.Ironclad&&World.Map==MapId.LodestarReaches){var here=transform.position;
                if(!ironFootSet){ironFoot=here;ironFootSet=true;}
                else if((here-ironFoot).sqrMagnitude>.4225f){if((here-ironFoot).sqrMagnitude<9f){var foot=here+transform.right*((ironFootSide++&1)==0?-.28f:.28f);LodeWorldState.Segment(foot-transform.forward*.12f,foot+transform.forward*.12f,.17f,LodeStamp.Starburst,4);}ironFoot=here;}}
            float prep=Preparation, strike=StrikeWeight, sw=Mathf.Sin(phase), gait=Mathf.Clamp01(speedNow/5);
            // gait is speed / 5 clamped to 0..1. The root bobs up to .045 on each half-cycle of
            // phase and leans forward with gait and strike, back with preparation.
            Vector3 pos=Vector3.up*(Mathf.Abs(sw)*.045f*gait+lift), rot=new Vector3(gait*7-prep*14+strike*18,0,-turn*.012f);
            if(kind==EnemyKind.FathomRay){pos.y=(stance&1)!=0 ? -.45f : .12f+Mathf.Sin(t*2)*.09f;rot.x=-gait*3-prep*10+strike*20;}
            if(kind==EnemyKind.Orehusk&&(stance&1)!=0){pos.y=-.12f;rot=Vector3.zero;}
            if(kind==EnemyKind.Underhang&&(stance&1)!=0){pos.y=-1.65f;rot.x=-18;}
            if(kind==EnemyKind.PlumbAcolyte){pos.y=Mathf.Sin(t*1.7f)*.08f;rot.x=prep*-15;}
            if(kind==EnemyKind.Remora){pos.y=1.2f+Mathf.Sin(t*2.7f)*.16f;rot=new Vector3(Mathf.Sin(t*3)*5,Mathf.Sin(t*2)*7,-turn*.02f);}
            if(kind==EnemyKind.Gimbal)rot=Vector3.zero;
            if(rareId==RareId.Borealis){pos.y=Mathf.Sin(t*1.8f)*.2f;rot=new Vector3(Mathf.Sin(t*2)*4,Mathf.Sin(t*.8f)*5,Mathf.Sin(t*1.3f)*7);}
            if(rareId==RareId.Gloamhull){pos.y=Mathf.Sin(t*1.6f)*.22f-((broken&15)==15?2.5f:0);rot=new Vector3(Mathf.Sin(t)*3,Mathf.Sin(t*.7f)*4,Mathf.Sin(t*1.1f)*5);}
            if(deadPose){float shut=Mathf.SmoothStep(0,1,deathT/.85f);pos.y+=(kind==EnemyKind.PlumbAcolyte||rareId==RareId.Borealis ? 2f : kind==EnemyKind.Underhang?-4f:-.35f)*shut;rot=new Vector3(-35*shut,0,kind==EnemyKind.FathomRay?175f*shut:75f*shut);}
            // The offset is scaled by the rig scale s. Rotation is absolute, not added to the rest
            // pose.
            root.localPosition=pos*s;root.localRotation=Quaternion.Euler(rot);
            if(kind==EnemyKind.Ironshoal)root.localScale=Vector3.Scale(baseRootScale,new Vector3(1-gait*.35f,1-gait*.2f,1+gait));
            for(int i=0;i<joints.Length;i++){var j=joints[i];if(!j)continue;var pos2=rest[i];var rot2=Vector3.zero;float s=signs[i],o=order[i];byte r=roles[i];
                // Legs on the −1 side run half a cycle behind. Each order step shifts the phase by
                // a further 1.3 rad, or 2.094 rad (a third of a cycle) for Hookwright.
                if(r==1){float ph=phase+(s<0?Mathf.PI:0)+o*(kind==EnemyKind.Hookwright?2.094f:1.3f);rot2.x=Mathf.Sin(ph)*gait*32;rot2.z=s*Mathf.Cos(ph)*gait*7;}
                else if(r==2){rot2.x=-sw*s*gait*23-prep*65+strike*95;rot2.z=s*(prep*12+pose*20);}
                else if(r==3)rot2.z=s*(Mathf.Sin(t*3+o)*(7+gait*8)+prep*20-strike*35);
                else if(r==4)rot2=new Vector3(Mathf.Sin(t*3-o*.7f)*(6+gait*8)+gait*12,0,Mathf.Sin(t*2-o*.5f)*6-turn*.018f);
                else if(r==6)rot2=new Vector3(prep*-13+strike*20,Mathf.Sin(t*.8f)*4,0);
                else if(r==7)rot2=new Vector3(-prep*70+strike*100,0,sw*gait*8);
                // Rolling Scrapling body: distance travelled / .45 radius, converted to degrees.
                if(kind==EnemyKind.Scrapling&&j==rollingBody)rot2.x=travel/.45f*57.29578f;
                if((kind==EnemyKind.Lodehound||kind==EnemyKind.DynamoOx)&&r==1)rot2.x=Mathf.Sin(phase+((i&1)==0?0:Mathf.PI))*gait*42;
                if(kind==EnemyKind.Hookwright&&r==0)rot2.y=Mathf.Sin(phase*.5f)*gait*5;
                if(kind==EnemyKind.FathomRay&&r==3)rot2.z=s*Mathf.Sin(t*3-.6f)*(15+gait*8);
                if(kind==EnemyKind.BristleCrown&&r==8){rot2.z=Mathf.Sin(t*2)*3;pos2.y+=meter*.08f;}
                if(kind==EnemyKind.Coilsprout){pos2.y+=Mathf.Abs(sw)*gait*.12f;rot2.y=prep*15;}
                if(kind==EnemyKind.GalvanicHeron&&r==4)rot2.x=Mathf.Sin(t*2-o*.9f)*9-prep*(o+1)*5+strike*25;
                if(kind==EnemyKind.DynamoOx&&r==7)rot2.x=t*(30+meter*85);
                if(kind==EnemyKind.Counterpoise&&r==7){rot2.z=springs[i].Step(Mathf.Sin(t*(pose>0?6:1.6f))*(pose>0?85:15),1.5f,.5f,dt);rot2.x=prep*-30;}
                if(kind==EnemyKind.PlumbAcolyte&&r==4){pos2.y+=Mathf.Sin(t*2-o*.7f)*.03f;rot2.x=-12-gait*12+Mathf.Sin(t*2-o)*8;}
                if(kind==EnemyKind.Gimbal&&r==5){rot2.x=o==0?travel/1.4f*57.29578f:t*(o==1?-60:45);rot2.z=pose*85+Mathf.Sin(t*2+o)*5;}
                if(kind==EnemyKind.Scrapgnaw||kind==EnemyKind.GorgedScrapgnaw)if(r==6)rot2.z=t*(300+gait*360);
                if(kind==EnemyKind.Riggeress&&r==1){rot2.z=s*(25+Mathf.Sin(phase+o*.9f)*gait*25);rot2.x=Mathf.Cos(phase+o)*gait*30;}
                if(kind==EnemyKind.Ballastback&&r==2){rot2.x=Mathf.Sin(phase+(s<0?0:Mathf.PI))*gait*55-prep*80+strike*100;pos2.y+=Mathf.Max(0,-sw)*gait*.1f;}
                if(rareId==RareId.Gravemoor&&r==8){pos2.x+=Mathf.Sin(t*.65f);pos2.z+=Mathf.Cos(t*.65f)*.7f;rot2.z=Mathf.Sin(t)*7;}
                if(rareId==RareId.Borealis&&r==4){rot2.x=Mathf.Sin(t*3-o*.5f)*10;rot2.y=Mathf.Cos(t*2-o*.6f)*8;}
                if(rareId==RareId.UpturnedKing&&r==7)rot2.z=t*40;
                // Wings map to bits 0 and 1 by side, and plates map to bit 2 or 3 by order parity.
                // A set bit hides the pivot. SetActive is called only when the state changes.
                if(rareId==RareId.Gloamhull&&(r==3||r==8)){int piece=r==3?(s<0?0:1):2+((int)o%2);bool whole=(broken&(1<<piece))==0;if(j.gameObject.activeSelf!=whole)j.gameObject.SetActive(whole);rot2.z=s*Mathf.Sin(t*2-o)*17;}
                // Trailing roles are smoothed by springs. Stiffness drops .12 per order step from
                // 2.2 and is floored at .7, so order 5 gives 1.6 and order 13 or more gives .7.
                if(r==3||r==4||r==8){float spring=Mathf.Max(.7f,2.2f-o*.12f);rot2.x=springs[i].Step(rot2.x-turn*.006f,spring,.5f,dt);rot2.z=rolls[i].Step(rot2.z,spring,.5f,dt);}
                if(deadPose)rot2.z+=s*Mathf.Clamp01(deathT)*28;
                // Offsets are applied on top of the rest rotation recorded by Build, so a zero
                // offset restores the authored pose.
                j.localPosition=pos2;j.localRotation=rotations[i]*Quaternion.Euler(rot2);}
        }
    }
}
