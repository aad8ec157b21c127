/*
 * Builds character clothing and headgear geometry, and adds era-specific helmet and shoulder
 * ornaments. AwDressChest and AwDressHead derive tier, severity and edge values from the item,
 * look up the baked parts in the shared awWardrobe cache under a string key, and cut and bake them
 * only on a miss. They then build a palette on every call and hang the parts on rig bones.
 * AwDressNamedChest does the same for two specific chest powers, using fixed geometry and
 * overridden materials. HelmB, HelmMythic and ShoulderB add primitives to an Orn per era, hand
 * Lodestar to separate routines, and mythic Hunter reuses the B-level Hunter ornaments before
 * adding its own.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// 【第五张参考 — 韦斯特格罗夫】月白 + 橄榄绿。衣装 / 头饰 / 披风按布料规格裁切、烘焙并缓存。
    /// </summary>
    public static partial class ReferenceCharacterArt
    {
        /// <summary>衣身六件:胸、胯、背、双臂、双腿、腰轮。按风格、级别、做旧度与边饰缓存烘焙,
        /// 再按染色表挂到骨架上。</summary>
        static void AwDressChest(HumanoidRig r,HumanoidStyle st,GearLook g,Item chest,int style,List<GameObject> made)
        {
            int t=AwTier(chest);var era=GearStyle.EraOf(chest);
            // Severity is half the era ordinal, capped at 3: ordinal 5 gives 2, and 7 or more
            // gives 3.
            int sev=Mathf.Min(3,(int)era/2);
            // ed is 0 below tier 4; from tier 4 it is at least 1, so a nonzero value marks the
            // edged variant.
            int ed=t>=4? 1+Tier20(era):0; // 蕾丝边=外观件
            // Only style, tier, severity and edge shape the cut, so different items that share
            // these four values share one baked mesh set; colours come from the palette built
            // below on each call.
            string key="awc|"+style+"|"+t+"|"+sev+"|"+ed;
            AwPartMesh[] A;
            if(!awWardrobe.TryGetValue(key,out A))
            {
                // The six cut slots map by index to torso, hips, back, arm, leg and wheel,
                // matching the AwHang calls below.
                var C=new AwCut[6];for(int i=0;i<6;i++)C[i]=new AwCut();
                // The back piece's offset is set before AwChestCut runs, and it is the same offset
                // the named chest uses for its main cut.
                C[2].off=new Vector3(0,-0.57f,0.25f);
                AwChestCut(style,t,sev,ed,C[0],C[1],C[2],C[3],C[4],C[5]);
                A=AwBake(key,C);
            }

            // The palette is not cached, so a dye or look change takes effect without rebaking the
            // meshes.
            var P=AwPalette(chest,false,style,t,era,st,g);
            float sc=st.scale;
            AwHang(A[0],r.torso,sc,"outfit",     P,chest,Slot.Chest,g.equipmentSpecified,false,false,made);
            AwHang(A[1],r.hips, sc,"outfitHips", P,chest,Slot.Chest,g.equipmentSpecified,false,false,made);
            AwHang(A[2],r.cape, sc,"outfitBack", P,chest,Slot.Chest,g.equipmentSpecified,false,false,made);
            // One arm mesh serves both arms; the left-side call differs from the right only in
            // passing true as its second-to-last flag.
            AwHang(A[3],r.armR, sc,"outfitArm", P,chest,Slot.Chest,g.equipmentSpecified,false,false,made);
            AwHang(A[3],r.armL, sc,"outfitArm", P,chest,Slot.Chest,g.equipmentSpecified,false,true, made);
            // The legs share A[4] in the same way as the arms, again with true only on the left.
            AwHang(A[4],r.legR, sc,"outfitLeg", P,chest,Slot.Chest,g.equipmentSpecified,false,false,made);
            AwHang(A[4],r.legL, sc,"outfitLeg", P,chest,Slot.Chest,g.equipmentSpecified,false,true, made);
            // The wheel piece also goes on the torso bone, under its own name so it stays apart
            // from the main outfit piece.
            AwHang(A[5],r.torso,sc,"outfitWheel",P,chest,Slot.Chest,g.equipmentSpecified,false,false,made);
        }

        /// <summary>头饰两件;返回头型(与网格同键缓存)。四级以上输出发光发色材质。</summary>
        static int AwDressHead(HumanoidRig r,HumanoidStyle st,GearLook g,Item helm,int style,
            List<GameObject> made,out Material hairLight)
        {
            int t=AwTier(helm);var era=GearStyle.EraOf(helm);
            // Tier, severity and edge are derived exactly as for the chest, so a helm and a chest
            // from the same era and tier get matching variants.
            int sev=Mathf.Min(3,(int)era/2);int ed=t>=4? 1+Tier20(era):0;
            // The "awh" prefix keeps head entries apart from "awc" chest entries in the shared
            // awWardrobe dictionary.
            string key="awh|"+style+"|"+t+"|"+sev+"|"+ed;
            AwPartMesh[] A;int type;
            if(!awWardrobe.TryGetValue(key,out A))
            {
                var C=new[]{new AwCut(),new AwCut()};
                // The head type is written to awHairMode only on a cache miss, and the else branch
                // reads it back by the same key, so the two caches must be filled together.
                type=AwHeadCut(style,t,sev,ed,C[0],C[1]);A=AwBake(key,C);awHairMode[key]=type;
            }
            else type=awHairMode[key];
            var mats=AwPalette(helm,true,style,t,era,st,g);
            // From tier 4 up, the palette must contain a "hair" entry; below that, callers get
            // null.
            hairLight=t>=4?mats["hair"]:null;
            float sc=st.scale;
            // The headpiece is the only part hung with the ninth flag set to true.
            AwHang(A[0],r.head,sc,"headpiece",mats,helm,Slot.Helm,g.equipmentSpecified,true,false,made);
            AwHang(A[1],r.head,sc,"headWheel",mats,helm,Slot.Helm,g.equipmentSpecified,false,false,made);
            return type;
        }

        /// <summary>神话专属衣身:白色队长羽织(月白本体 + 金边、背纹)与黎明羽织
        /// (9 片羽叶扇面 + 弧边、垂链与下缘流苏,橙紫两色自发光)。挂在披风骨上。</summary>
        static void AwDressNamedChest(HumanoidRig r,HumanoidStyle st,GearLook g,Item chest,List<GameObject> made)
        {
            // Null or non-matching chests return at once, so callers can invoke this for any
            // chest.
            if(chest==null||(chest.power!=Power.WhiteCaptainHaori&&chest.power!=Power.DawnHaori)) return;
            bool capt=chest.power==Power.WhiteCaptainHaori;
            // The key holds no style or tier, so each of the two powers bakes once and reuses that
            // mesh for every item.
            string key=capt? "awn|captain":"awn|dawn";
            AwPartMesh[] A;
            if(!awWardrobe.TryGetValue(key,out A))
            {
                float slh=0.58f,sw=0.07f;
                var main=new AwCut(){off=new Vector3(0,-0.57f,0.25f)};
                // Nothing is added to trim, and only A[0] is hung below; the gold pieces come from
                // parts of main tagged "trim".
                var trim=new AwCut();
                if(capt)
                {
                    // 月白本体、两侧垂链与金边
                    main.P2("main",0.34f,0.675f,-0.06f,slh,sw,slh,0,0f,-11.25f);
                    main.Chain("main",0.63f,0.62f,-0.08f,0.22f,0.26f,0.30f,2,4f,6f,9f,1.05f,0,"trim",0);
                    main.Chain("main",-0.63f,0.62f,-0.08f,0.22f,0.26f,0.30f,2,4f,6f,-9f,1.05f,0,"trim",0);
                    // The inner trim band's height is slh-0.16, which is 0.42.
                    main.P2("trim",0.50f,0.73f,-0.06f,0.30f,0.04f,slh-0.16f,0,0f,-11.25f);
                    // Three small trim tabs run down at z = -0.20, -0.06 and 0.08.
                    for(int k=0;k<3;k++) main.P2("trim",0.71f,0.60f,-0.20f+k*0.14f,0.04f,0.13f,0.05f);
                    // 背纹
                    main.ArcH("main",0.82f,-0.06f,0.37f,0.37f,70f,180f,10,0.24f,0.05f);
                    main.ArcH("trim",0.96f,-0.06f,0.40f,0.40f,70f,180f,10,0.04f,0.06f);
                }
                else
                {
                    // 扇面:9 片羽叶 + 弧边 + 两条垂链 + 下缘流苏
                    for(int i=0;i<9;i++)
                    {
                        // Feathers fan from -80 to 80 degrees in 20-degree steps on a 0.30 circle
                        // centred at y 0.74; i=4 points straight up, with its base at (0, 1.04).
                        float deg=(i-4)*20f,a=deg*Mathf.Deg2Rad;
                        // Odd feathers use glow2 and are thinner and shorter (0.08 by 0.46); even
                        // ones use glow at 0.11 by 0.72, giving five long and four short.
                        main.Spike(i%2==1?"glow2":"glow",Mathf.Sin(a)*0.30f,0.74f+Mathf.Cos(a)*0.30f,-0.36f,
                            i%2==1?0.08f:0.11f,i%2==1?0.46f:0.72f,0,-deg,4);
                    }
                    // The edge arc spans -100 to 100 degrees, wider than the outermost feathers at
                    // ±80.
                    main.Arc("trim",0,0.74f,-0.35f,0.30f,-100f,100f,7,0.09f,0.05f);
                    main.Chain("glow",0.175f,-0.20f,-0.30f,0.34f,0.03f,0.16f,2,14f,8f,3f,1f,0,null,0);
                    main.Chain("glow",-0.175f,-0.20f,-0.30f,0.34f,0.03f,0.16f,2,14f,8f,-3f,1f,0,null,0);
                    // The six tassels sit at x = -0.30, -0.18, -0.06, 0.06, 0.18 and 0.30; even k
                    // uses glow2 at length 0.20, odd k uses glow at 0.28.
                    for(int k=0;k<6;k++) main.Spike(k%2==0?"glow2":"glow",-0.30f+k*0.12f,-0.50f,-0.36f,
                        0.07f,0.20f+((k%2)*0.08f),-10f,0f,4);
                }
                A=AwBake(key,new[]{main,trim});
            }
            // The palette is built with style 0, then the entries the named cuts use are replaced.
            var P=AwPalette(chest,false,0,AwTier(chest),GearStyle.EraOf(chest),st,g);
            P["main"]=Art.Mat("cloth",AwgWhite,null,0.05f);                  // 月白本体,染面都压不进来
            P["trim"]=Art.Metal("gold",Color.white);
            // Only the dawn cut uses the glow tags, so the captain version keeps the palette's own
            // glow entries untouched.
            if(!capt)
            {
                // 橙紫两色自发光,覆盖染色表的 glow/glow2
                P["glow"] =Art.Mat("white",Art.Hex("ffc24a"),Art.Hex("ff9a2a")*1.5f,0.05f);
                P["glow2"]=Art.Mat("white",Art.Hex("d9a8ff"),Art.Hex("a46bff")*1.5f,0.05f);
            }
            // Both named chests hang on the cape bone, not on the torso.
            AwHang(A[0],r.cape, st.scale, capt? "mantle":"dawnFan", P,chest,Slot.Chest,g.equipmentSpecified,false,false,made);
        }

        // B 级头盔纹饰(按时代)
        static void HelmB(Orn o,GearEra era,float top,float hw,float zc,float front,float back,float brow,bool hat)
        {
            // Lodestar bypasses the switch; the mythic version passes 4 where this passes 3.
            if(era==GearEra.Lodestar) {LodeHelm(o,top,hw,zc,front,brow,hat,3,1,false);return;}
            switch(era)
            {
                case GearEra.Rustic:
                {int st=o.T(Leaf);float rr=hw*0.92f;float baseY=hat? top-0.12f:top-0.05f;
                    // 编藤草环:12 片叶绕冠一圈,前额三颗珠
                    for(int i=0;i<12;i++){float a=i*Mathf.PI*2f/12f;
                        // The ring radius is 0.92·hw and sits lower under a hat (top-0.12 against
                        // top-0.05); the yaw of -a in degrees turns each leaf with its place on
                        // the ring.
                        o.Box(st,new Vector3(Mathf.Cos(a)*rr,baseY+(i%2)*0.025f,zc+Mathf.Sin(a)*rr),new Vector3(0.10f,0.04f,0.06f),new Vector3(20f,-a*Mathf.Rad2Deg,0));}
                    // Three beads sit at x = -0.06, 0 and 0.06, just in front of the ring at
                    // zc+rr+0.01.
                    for(int i=-1;i<=1;i++)
                        o.Box(3,new Vector3(i*0.06f,baseY+0.03f,zc+rr+0.01f),new Vector3(0.035f,0.035f,0.035f));break;}
                case GearEra.Hunter:
                {float baseY=hat? top-0.10f:top-0.05f;
                    o.Box(2,new Vector3(0,baseY,front+0.02f),new Vector3(0.18f,0.11f,0.16f));
                    o.Box(o.T(Shade),new Vector3(0,baseY+0.02f,front+0.105f),new Vector3(0.06f,0.04f,0.02f));
                    // i takes only -1 and 1, so each body places one piece per side, with its x
                    // and roll negated.
                    for(int i=-1;i<=1;i+=2){
                        // 短犄角:脸前一对朝下 + 两侧各插一根
                        o.Spike(0,new Vector3(i*0.06f,baseY-0.05f,front+0.08f),new Vector3(180f,0,0),0.07f,0.03f);
                        o.Spike(2,new Vector3(i*hw*0.62f,top-0.02f,zc-0.02f),new Vector3(-8f,0,-i*12f),0.16f,0.09f);
                        o.Box(3,new Vector3(i*0.06f,baseY+0.065f,front+0.07f),new Vector3(0.03f,0.02f,0.02f));
                    }
                    // The rear guard spans 1.5·hw, placed just inside the back line.
                    o.Box(2,new Vector3(0,top-0.10f,back-0.03f),new Vector3(hw*1.5f,0.22f,0.06f));break;}
                case GearEra.Wilds:
                {o.Box(1,new Vector3(0,top+0.015f,zc+0.04f),new Vector3(hw*1.6f,0.06f,0.34f));
                    o.Box(1,new Vector3(0,brow+0.04f,front+0.02f),new Vector3(hw*1.5f,0.05f,0.06f));
                    for(int i=-1;i<=1;i+=2) {o.Box(3,new Vector3(i*0.08f,brow+0.04f,front+0.055f),new Vector3(0.05f,0.025f,0.01f));
                        // The feathers' roll and last argument change sign with i, so the pair
                        // leans outward on both sides.
                        o.Horn(1,new Vector3(i*hw*0.9f,brow-0.08f,front-0.06f),new Vector3(30f,0,-i*30f),4,0.06f,0.07f,i*22f);} // 斜羽
                    break;}
                case GearEra.Arcane:
                // Rod height is 0.26-|i|·0.04: 0.26 in the centre and 0.18 at the ends.
                for(int i=-2;i<=2;i++){ // 背后 5 根斜竖
                    var b=new Vector3(i*0.07f,top-0.06f,back+0.02f);var rot=new Vector3(-15f,0,-i*22f);float hgt=0.26f-Mathf.Abs(i)*0.04f;
                    // The spike sits where the rod's rotated up axis ends at height hgt.
                    o.Column(0,b,rot,hgt,0.07f,0.06f);o.Spike(1,b+Quaternion.Euler(rot)*Vector3.up*hgt,rot,0.07f,0.05f);}
                o.Box(1,new Vector3(0,brow,front+0.02f),new Vector3(0.06f,0.08f,0.03f),new Vector3(0,0,45f));
                o.Box(3,new Vector3(0,brow,front+0.04f),new Vector3(0.03f,0.03f,0.01f),new Vector3(0,0,45f));break;
                case GearEra.Forged:
                // The horns sit at ±(hw-0.02), so they stay just inside the helm width.
                for(int i=-1;i<=1;i+=2) o.Horn(0,new Vector3(i*(hw-0.02f),top-0.1f,zc),new Vector3(60,0,-i*70),4,0.07f,0.08f,i*25); // 压耳斜角
                o.Box(3,new Vector3(0,brow-0.02f,front+0.015f),new Vector3(hw*1.2f,0.02f,0.01f));
                o.Box(0,new Vector3(0,top+0.02f,zc),new Vector3(0.05f,0.05f,0.3f));break; // 冠顶脊带
                case GearEra.Noble:
                // Each step k raises a feather by 0.03, moves it back by 0.03 and steepens it;
                // lengths run 0.20, 0.16 and 0.12.
                for(int i=-1;i<=1;i+=2) for(int k=0;k<3;k++) // 眉梢各斜出三根羽(渐细),额心衔白石
                    o.Column(1,new Vector3(i*(hw+0.01f),brow+0.03f+k*0.03f,zc-0.02f-k*0.03f),
                        new Vector3(-30-k*12f,0,-i*(40+k*10f)),0.20f-k*0.04f,0.06f,0.015f);
                o.Box(3,new Vector3(0,brow,front+0.02f),new Vector3(0.05f,0.05f,0.02f),new Vector3(0,0,45f));
                o.Box(1,new Vector3(0,brow,front+0.01f),new Vector3(hw*1.3f,0.03f,0.02f));break;
                default: // Skyline:冠上五枚上下双向尖晶,中心嵌 glow 菱
                // Angles of i·0.45 radians place five points on an arc; the centre point is
                // highest, at top+0.22.
                for(int i=-2;i<=2;i++){float a=i*0.45f;
                    var p=new Vector3(Mathf.Sin(a)*hw*0.9f,top+0.14f+Mathf.Cos(a)*0.08f,zc-0.04f);
                    o.Spike(o.T("#energy:#hard"),p,new Vector3(0,0,-i*20f),0.07f,0.05f);
                    // A second spike turned 180 degrees at the same point makes a two-way crystal
                    // around the glow box.
                    o.Spike(o.T("#energy:#hard"),p,new Vector3(180f,0,-i*20f),0.07f,0.05f);
                    o.Box(o.T("#energy:#glow"),p,new Vector3(0.03f,0.03f,0.03f),new Vector3(45,45,0));}
                break;
            }
        }

        // 神话头盔纹饰(按时代)
        static void HelmMythic(Orn o,GearEra era,float top,float hw,float zc,float front,float back,float brow,bool hat)
        {
            // Lodestar uses 4 here against 3 in HelmB; the other arguments are the same.
            if(era==GearEra.Lodestar) {LodeHelm(o,top,hw,zc,front,brow,hat,4,1,false);return;}
            switch(era)
            {
                case GearEra.Rustic:
                {int lf=o.T(Leaf);
                    // 两侧鹿角枝,枝梢挂叶与珠
                    for(int i=-1;i<=1;i+=2){
                        var root=new Vector3(i*hw*0.55f,top-0.03f,zc);var rot=new Vector3(-8f,0,-i*22f);
                        o.Column(1,root,rot,0.30f,0.06f,0.035f);
                        // tip follows the trunk's rotated axis for its full 0.30 length, so both
                        // upper branches start at the trunk's end.
                        var tip=root+Quaternion.Euler(rot)*Vector3.up*0.30f;
                        o.Column(1,tip,new Vector3(-12f,0,-i*48f),0.20f,0.04f,0.02f);
                        // This side branch starts at 0.16 along the trunk rather than at the tip.
                        o.Column(1,root+Quaternion.Euler(rot)*Vector3.up*0.16f,new Vector3(10f,0,i*8f),0.16f,0.035f,0.015f);
                        o.Column(1,tip,new Vector3(-4f,0,i*6f),0.18f,0.03f,0.012f);
                        // endA and endB reuse the rotations and lengths of the two tip branches,
                        // so leaves and beads land on the branch ends.
                        var endA=tip+Quaternion.Euler(-12f,0,-i*48f)*Vector3.up*0.20f;
                        var endB=tip+Quaternion.Euler(-4f,0,i*6f)*Vector3.up*0.18f;
                        o.Box(lf,endA,new Vector3(0.10f,0.06f,0.08f),new Vector3(0,i*30f,i*20f));
                        o.Box(lf,endB,new Vector3(0.09f,0.06f,0.07f),new Vector3(0,-i*20f,-i*15f));
                        o.Box(3,endA+new Vector3(0,0.04f,0),new Vector3(0.035f,0.035f,0.035f));
                        o.Box(3,endB+new Vector3(0,0.04f,0),new Vector3(0.03f,0.03f,0.03f));
                    }
                    break;}
                case GearEra.Hunter:
                    // Mythic Hunter draws everything from B-level Hunter first, then adds the
                    // spikes and plates below.
                    HelmB(o,era,top,hw,zc,front,back,brow,hat);
                    for(int i=-1;i<=1;i+=2)
                        o.Spike(3,new Vector3(i*hw*0.62f,top+0.10f,zc-0.03f),new Vector3(-10f,0,-i*10f),0.12f,0.05f);
                    for(int k=0;k<3;k++) // 脑后三层垂片
                        o.Box(2,new Vector3(0,top-0.05f-k*0.10f,back-0.07f-k*0.02f),new Vector3(hw*(1.6f-k*0.3f),0.10f,0.07f),new Vector3(-20f,0,0));
                    break;
                case GearEra.Wilds:
                    for(int i=-1;i<=1;i+=2){
                        o.Horn(1,new Vector3(i*hw*0.75f,top-0.06f,zc+0.04f),new Vector3(-55f,0,-i*25f),5,0.10f,0.12f,i*6f);
                        o.Box(3,new Vector3(i*0.08f,brow,front+0.015f),new Vector3(0.05f,0.025f,0.01f));
                    }
                    for(int k=0;k<3;k++) // 冠顶三片脊刺
                        o.Spike(1,new Vector3(0,top-0.01f-k*0.04f,zc+0.06f-k*0.12f),new Vector3(-25f-k*15f,0,0),0.13f-k*0.02f,0.07f);
                    break;
                case GearEra.Arcane:
                    for(int i=0;i<8;i++){float a=i*Mathf.PI*2f/8f; // 悬浮光环 8 根
                        var p=new Vector3(Mathf.Cos(a)*hw*0.85f,top+0.20f,zc+Mathf.Sin(a)*hw*0.85f);
                        // Each of the eight points gets a 0.14 column pointing one way and a 0.05
                        // column pointing the other; the yaw ties each pair to its angle on the
                        // ring.
                        o.Column(o.T("#energy:#trim"),p,new Vector3(90f,-a*Mathf.Rad2Deg+90f,0),0.14f,0.07f,0f);
                        o.Column(o.T("#energy:#trim"),p,new Vector3(-90f,-a*Mathf.Rad2Deg+90f,0),0.05f,0.07f,0f);}
                    // The band radius is capped at 0.24, so an hw of 0.4 gives 0.24 rather than
                    // 0.32.
                    o.Band(0,new Vector3(0,top-0.03f,zc),Mathf.Min(hw*0.8f,0.24f),Mathf.Min(hw*0.8f,0.24f),0.05f,0.035f);
                    o.Box(1,new Vector3(0,brow,front+0.02f),new Vector3(0.09f,0.11f,0.03f),new Vector3(0,0,45f));
                    o.Box(3,new Vector3(0,brow,front+0.04f),new Vector3(0.05f,0.05f,0.01f),new Vector3(0,0,45f));
                    break;
                case GearEra.Forged:
                {float rr=Mathf.Min(hw*0.82f,0.25f); // 冠箍 + 前三尖
                    o.Band(0,new Vector3(0,top,zc),rr,rr,0.07f,0.04f);
                    // Spikes stand at x = -0.6·rr, 0 and 0.6·rr on the band's front; the centre
                    // one is 0.20 long and the sides 0.13.
                    for(int i=-1;i<=1;i++)
                        o.Spike(3,new Vector3(i*rr*0.6f,top+0.035f,zc+rr),Vector3.zero,i==0?0.20f:0.13f,0.07f);
                    for(int i=-1;i<=1;i+=2)
                        o.Horn(0,new Vector3(i*(hw-0.02f),top-0.08f,zc),new Vector3(0,0,-i*60f),3,0.06f,0.07f,i*30f);
                    o.Box(3,new Vector3(0,brow-0.02f,front+0.015f),new Vector3(hw*1.2f,0.02f,0.01f));
                    break;}
                case GearEra.Noble:
                    // Roll runs from -67.5 to 67.5 degrees in 22.5-degree steps; even i gives four
                    // long 0.28 feathers and odd i three short 0.20 ones.
                    for(int i=0;i<7;i++){float z=-67.5f+i*22.5f; // 脑后 7 根扇羽,长短相间
                        o.Column(1,new Vector3(0,top-0.04f,back-0.03f),new Vector3(-10f,0,z),i%2==0?0.28f:0.20f,0.075f,0.03f);}
                    o.Box(3,new Vector3(0,top-0.04f,back-0.05f),new Vector3(0.09f,0.09f,0.03f),new Vector3(0,0,45f));
                    o.Band(1,new Vector3(0,top-0.01f,zc),Mathf.Min(hw*0.82f,0.25f),Mathf.Min(hw*0.82f,0.25f),0.05f,0.03f);
                    o.Box(3,new Vector3(0,brow,front+0.02f),new Vector3(0.05f,0.05f,0.02f),new Vector3(0,0,45f));
                    break;
                default: // Skyline:冠上两圈 14 片光环(第二圈后倾),眉梢各三根斜翎
                {float rr=hw*0.72f;
                    // The second ring shrinks to 0.75·rr, tilts -25 degrees around x and sits 0.10
                    // higher.
                    for(int ring=0;ring<2;ring++) for(int i=0;i<14;i++){float a=i*Mathf.PI*2f/14f;
                        var p=new Vector3(Mathf.Cos(a)*rr*(1f-ring*0.25f),0,Mathf.Sin(a)*rr*(1f-ring*0.25f));
                        if(ring==1) p=Quaternion.Euler(-25f,0,0)*p;
                        // i%3==0 picks five glow pieces per ring (i = 0, 3, 6, 9, 12); the rest
                        // use trim.
                        o.Box(o.T(i%3==0?"#energy:#glow":"#energy:#trim"),p+new Vector3(0,top+0.17f+ring*0.10f,zc),
                            new Vector3(0.065f,0.025f,0.035f),new Vector3(ring*-25f,-a*Mathf.Rad2Deg+90f,0));}
                    for(int s=-1;s<=1;s+=2) for(int k=0;k<3;k++)
                        o.Column(k==1?3:0,new Vector3(s*(hw-0.02f),brow+0.02f,zc-0.03f),new Vector3(-25f,0,-s*(20f+k*14f)),0.30f-k*0.06f,0.06f,0.01f);
                    break;}
            }
        }

        // B 级肩甲纹饰(按时代)
        static void ShoulderB(Orn o,GearEra era,float x,float y,float zc,float W,float D)
        {
            // Lodestar shoulders bypass the switch, using the same 3,1 as the B-level helm.
            if(era==GearEra.Lodestar) {LodeShoulder(o,x,y,zc,W,D,3,1);return;}
            switch(era)
            {
                case GearEra.Rustic:
                {int st=o.T(Straw);for(int i=0;i<3;i++) // 三层干草
                        o.Box(st,new Vector3(x+i*0.045f,y+0.07f-i*0.06f,zc),new Vector3(W*(0.8f+i*0.12f),0.05f,D*(0.85f+i*0.08f)),new Vector3(0,0,-10f-i*8f));
                    o.Box(2,new Vector3(x,y+0.10f,zc),new Vector3(W*0.6f,0.03f,0.03f));break;} // 藤捆扎带
                case GearEra.Hunter:
                    o.Box(2,new Vector3(x,y,zc),new Vector3(W,0.10f,D));
                    // Three horns sit along the depth at -0.3·D, 0 and 0.3·D, inset from the inner
                    // edge.
                    for(int i=-1;i<=1;i++) o.Horn(0,new Vector3(x-W*0.3f,y+0.05f,zc+i*D*0.3f),new Vector3(0,0,-50),4,0.07f,0.06f,-25);break;
                case GearEra.Wilds:
                    o.Box(0,new Vector3(x,y,zc),new Vector3(W,0.08f,D));
                    // These three horns run across the width at the front edge, zc+0.5·D.
                    for(int i=-1;i<=1;i++) o.Horn(1,new Vector3(x+i*W*0.25f,y+0.04f,zc+D*0.5f),new Vector3(-60f,0,0),4,0.07f,0.045f,0);
                    o.Box(3,new Vector3(x,y+0.05f,zc+D*0.5f),new Vector3(W*0.7f,0.02f,0.01f));break;
                case GearEra.Arcane:
                    o.Box(0,new Vector3(x,y,zc),new Vector3(W*0.9f,0.08f,D*0.9f));
                    var sp=new Vector3(x+0.02f,y+0.2f,zc);var lean=new Vector3(0,0,-15f);
                    // Both spikes share the point sp; the flipped one points down, 0.09 long
                    // against 0.17 up.
                    o.Spike(o.T("#energy:#trim"),sp,lean,0.17f,0.10f);o.Spike(o.T("#energy:#trim"),sp,new Vector3(180f,0,-15f),0.09f,0.10f);
                    o.Box(3,new Vector3(x,y+0.055f,zc),new Vector3(0.05f,0.015f,0.05f),new Vector3(0,45,0));break; // 肩贴环扣
                case GearEra.Forged:
                    o.Box(0,new Vector3(x,y+0.01f,zc),new Vector3(W*1.05f,0.12f,D*1.02f)); // 大盔顶
                    o.Box(1,new Vector3(x,y-0.055f,zc),new Vector3(W*1.08f,0.03f,D*1.05f)); // 铜边收口
                    for(int i=-1;i<=1;i++) o.Spike(0,new Vector3(x+0.02f,y+0.07f,zc+i*D*0.3f),new Vector3(0,0,-20f),0.14f,0.06f); // 三排钉
                    break;
                case GearEra.Noble:
                    o.Box(0,new Vector3(x,y,zc),new Vector3(W,0.10f,D));
                    // The ridges sit at -0.3·W, -0.1·W and 0.1·W, growing taller (0.05 to 0.08) as
                    // their depth narrows from 0.9·D to 0.7·D.
                    for(int i=0;i<3;i++) o.Box(1,new Vector3(x-W*0.3f+i*W*0.2f,y+0.065f,zc),new Vector3(0.035f,0.05f+i*0.015f,D*(0.9f-i*0.1f)));
                    o.Box(3,new Vector3(x+W*0.1f,y+0.02f,zc+D*0.5f),new Vector3(0.05f,0.05f,0.02f),new Vector3(0,0,45f));break;
                default: // Skyline:肩甲外侧一圈 12 片竖环,每四片一枚 glow
                    o.Box(0,new Vector3(x,y,zc),new Vector3(W,0.08f,D));
                    for(int i=0;i<12;i++){float a=i*Mathf.PI*2f/12f;
                        // Pieces lie on an ellipse with radius 0.16 in y and 0.20 in z; i%4==0
                        // makes three glow pieces, at i = 0, 4 and 8.
                        o.Box(o.T(i%4==0?"#energy:#glow":"#energy:#trim"),new Vector3(x+0.02f,y+0.04f+Mathf.Sin(a)*0.16f,zc+Mathf.Cos(a)*0.20f),
                            new Vector3(0.03f,0.05f,0.025f),new Vector3(-a*Mathf.Rad2Deg,0,0));}
                    break;
            }
        }
    }
}
