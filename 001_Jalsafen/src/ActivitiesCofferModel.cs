/*
 * Builds procedural 3D models from primitive meshes: a six-tier treasure coffer and a separate
 * elemental crystal presentation. Build fills MeshBuilder instances with bevelled boxes, rods and
 * faceted gems, then hands each builder to the caller's mesh delegate with a material array and a
 * parent node. The caller's surface delegate creates every material from a base colour and an
 * emission colour. Each builder's Sub call picks a position in the material array passed with it,
 * so sub indices must stay inside that array. The coffer's lid, crystal seal and inner treasure
 * sit under separate child nodes so they can be moved or shown on their own. The coffer comes back
 * with its root and treasure inactive, and the caller must activate them.
 */
using UnityEngine;
using System;
using System.Linq;

namespace Jalsafen
{
    /// <summary>
    /// The guild tiers are sculpted treasure coffers built from bevelled sub-meshes. The separately
    /// rotating lid keeps its own hinge origin, and the inner treasure is built disabled for the reveal.
    /// </summary>
    public static class ActivitiesCofferModel
    {
        /// <summary>
        /// Handles returned to the caller: the root of the whole model, the lid node (its own
        /// pivot), the crystal seal node, the inner treasure node, and the material used for the
        /// inner cloth glow.
        /// </summary>
        public sealed class Parts { public Transform Root,Lid,Seal,Inner; public Material InnerGlow; }

        /// <summary>
        /// Uses the same tier index for every palette table and for the tier-5 extras. Any number
        /// of mesh calls may happen before the method returns.
        /// </summary>
        public static Parts Build(int tier, Transform parent, Func<Color,Color,Material> surface, Action<string,MeshBuilder,Material[],Transform> mesh)
        {
            // Clamping keeps the six-entry colour tables in range: tier 9 becomes 5 and tier -1
            // becomes 0.
            tier = Mathf.Clamp(tier, 0, 5); Parts result = new Parts(); result.Root = Node("Guild coffer " + tier, parent);

            string[] bodyNames = {"17284c","233a64","40175e","2a193f","582124","5b1874"};
            string[] metalNames = {"c98d49","9ca9c3","e4aa53","6b657b","f0b34b","f7bb59"};
            string[] gemNames = {"f3d297","dce7ff","ffe7ab","b9afce","ffe8a5","fff0c7"};
            string[] trimNames = {"815029","485469","87522c","343044","965422","a16229"};
            string[] dirtNames = {"9c99b0","64748f","b4a5bd","666273","bd9468","eee0bf"};
            Color body = Art.Hex(bodyNames[tier]), metal = Art.Hex(metalNames[tier]);
            Material[] mats = {
                surface(Art.Hex("160f24"),Color.black), // 0 deep body/outside interface shadow
                surface(body,Color.black), // 1 north/east dyed oak face
                surface(Color.Lerp(body,Art.Hex("9d4dc4"),.2f),Color.black), // 2 south/west faded oak
                surface(metal,Color.black), // 3 main steel/gold structural accent
                surface(Art.Hex(gemNames[tier]),Color.black), // 4 pure base precious metal, no crystal glow
                surface(Art.Hex(trimNames[tier]),Color.black), // 5 darker beaten metal/bronze trim
                surface(Art.Hex(dirtNames[tier]),Color.black), // 6 weathered/oxidized detail
                surface(Art.Hex(tier==5?"c02bfa":"9347ed"),Art.Hex("5d19a9")*.2f), // 7 violet crystal facet
                surface(Art.Hex(tier==5?"f36cff":"ec79ff"),Art.Hex("ac27ea")*.3f), // 8 bright crystal facet
                surface(Art.Hex(tier==5?"ffe3ff":"f4c5ff"),Art.Hex("e36bff")*.2f), // 9 crystal highlight
                surface(Art.Hex(tier==5?"7810a8":"522199"),Art.Hex("5020a8")*.12f), // 10 deep crystal underside
                surface(Color.Lerp(body,Art.Hex("0b0716"),.74f),Color.black), // 11 dark inner walls
                surface(Art.Hex(tier==5?"3d1170":"2e0f63"),Art.Hex(tier==5?"b14dff":"8a3ff0")*.1f), // 12 inner cloth glow
                surface(metal,Color.black), // 13 coins
                surface(Color.Lerp(metal,Art.Hex(gemNames[tier]),.45f),Color.black)}; // 14 bright coins

            // Metal response of the structural metal materials; the trim is the duller one.
            for (int i=3; i<=6; i++) if (mats[i].HasProperty("_Metal")) mats[i].SetFloat("_Metal",i==5?.25f:.65f);

            // Coins are strongly metallic, crystal facets get their gem response.
            for (int i=13; i<=14; i++) if (mats[i].HasProperty("_Metal")) mats[i].SetFloat("_Metal",.85f);
            // The bright facet (index 8) gets a gem strength of 0.75. The other three crystal
            // materials get 0.45. Shaders without the property are skipped.
            for (int i=7; i<=10; i++) if (mats[i].HasProperty("_Gem")) mats[i].SetFloat("_Gem",i==8?.75f:.45f);
            // The rigid meshes take only entries 0–10. Their sub indices (body 0–6, lid 0–5,
            // crystal 3, 5 and 7–10) all fall in that range. The treasure needs the full array for
            // cloth and coins at 12–14.
            Material[] rigid = new Material[11]; Array.Copy(mats,rigid,11);

            MeshBuilder body_mesh=new MeshBuilder().Tex(32); body_mesh.Sub(0);
            body_mesh.Box(new Vector3(0,0.13f,0),new Vector3(1.28f,0.14f,0.94f));
            // Inner walls are a separate mesh whose one-entry array maps its sub 0 to the dark
            // inner-wall material (mats[11]).
            MeshBuilder shell=new MeshBuilder().Tex(32); shell.Sub(0);
            shell.Box(new Vector3(0,0.475f,.443f),new Vector3(1.24f,.55f,.045f));
            shell.Box(new Vector3(0,.475f,-.443f),new Vector3(1.24f,.55f,.045f));
            shell.Box(new Vector3(.607f,.475f,0),new Vector3(.045f,.55f,.84f));
            shell.Box(new Vector3(-.607f,.475f,0),new Vector3(.045f,.55f,.84f));
            mesh("Coffer / dark inner walls", shell, new[]{mats[11]}, result.Root);
            // Three plank bands stacked at heights 0.235, 0.413 and 0.591, with the oak shade
            // alternating between materials 1 and 2.
            for (int b = 0; b < 3; b++)
            {
                float height = .235f+b*.178f;
                body_mesh.Sub(b%2==0?1:2); Bevel(body_mesh,new Vector3(0,height,.493f),new Vector3(1.26f,.163f,.065f),.016f);
                Bevel(body_mesh,new Vector3(0,height,-.493f),new Vector3(1.26f,.163f,.065f),.014f);
                Bevel(body_mesh,new Vector3(-.658f,height,0),new Vector3(.067f,.163f,.94f),.015f);
                Bevel(body_mesh,new Vector3(.658f,height,0),new Vector3(.067f,.163f,.94f),.015f);
                // Stem plugs mount onto their own exposed outer bands.
                body_mesh.Sub(0); body_mesh.Box(new Vector3(b%2==0?-.17f:.27f,height,.53f),new Vector3(.018f,.13f,.008f));
                body_mesh.Box(new Vector3(.696f,height,b%2==0?-.19f:.2f),new Vector3(.008f,.13f,.018f));
                body_mesh.Box(new Vector3(-.696f,height,b%2==0?-.19f:.2f),new Vector3(.008f,.13f,.018f));
            }
            // The two x and two z offsets give the four corner positions used for corbels,
            // rosettes, side insets and lid ridge caps.
            float[] xs={-.57f,.57f}, zs={-.41f,.41f};
            foreach(float x in xs) foreach(float z in zs)
            {
                body_mesh.Sub(5); Bevel(body_mesh,new Vector3(x,.38f,z),new Vector3(.205f,.69f,.23f),.025f); // raised outer corbels proud of their faces
                body_mesh.Sub(3); Bevel(body_mesh,new Vector3(x,.39f,z),new Vector3(.145f,.63f,.25f),.025f);
                Bevel(body_mesh,new Vector3(x,.105f,z),new Vector3(.3f,.2f,.31f),.035f);
                body_mesh.Sub(4); Bevel(body_mesh,new Vector3(x,.185f,z),new Vector3(.255f,.055f,.275f),.012f);
                body_mesh.Sub(6); Bevel(body_mesh,new Vector3(x,.535f,z),new Vector3(.23f,.155f,.28f),.018f);
                // Tier 5 alone adds a metal band and two gold caps to each corner.
                if(tier==5){body_mesh.Sub(3);Bevel(body_mesh,new Vector3(x,.34f,z),new Vector3(.23f,.115f,.27f),.02f);body_mesh.Sub(4);Bevel(body_mesh,new Vector3(x,.395f,z),new Vector3(.215f,.025f,.275f),.008f);Bevel(body_mesh,new Vector3(x,.66f,z),new Vector3(.255f,.11f,.285f),.02f);}
            }
            // The base skirt, then a rim frame of four bars around the top edge at y 0.711, then
            // thin metal lips just outside it.
            body_mesh.Sub(5); Bevel(body_mesh,Vector3.up*.177f,new Vector3(1.36f,.055f,1f),.012f); // iron stepped base collar/skirt
            Bevel(body_mesh,new Vector3(0,.711f,.47f),new Vector3(1.39f,.08f,.1f),.015f); Bevel(body_mesh,new Vector3(0,.711f,-.47f),new Vector3(1.39f,.08f,.1f),.015f);
            Bevel(body_mesh,new Vector3(.645f,.711f,0),new Vector3(.1f,.08f,1.04f),.015f); Bevel(body_mesh,new Vector3(-.645f,.711f,0),new Vector3(.1f,.08f,1.04f),.015f);
            body_mesh.Sub(3); foreach(float k in new[]{-.527f,.527f}) Bevel(body_mesh,new Vector3(0,.707f,k),new Vector3(1.3f,.045f,.04f),.008f);
            foreach(float k in new[]{-.702f,.702f}) Bevel(body_mesh,new Vector3(k,.707f,0),new Vector3(.045f,.045f,.96f),.008f);
            // Studded hoops plus embossed metal rosettes on the front.
            foreach(float x in xs) foreach(float y in new[]{.105f,.535f}) { body_mesh.Sub(0);Bevel(body_mesh,new Vector3(x,y,.575f),new Vector3(.073f,.073f,.012f),.009f); body_mesh.Sub(4);Bevel(body_mesh,new Vector3(x-.007f,y+.007f,.585f),new Vector3(.035f,.035f,.015f),.006f);}
            // perimeter mail insets on both ribbed side walls.
            foreach(float side in new[]{-1f,1f}) foreach(float z in zs) { body_mesh.Sub(0);Bevel(body_mesh,new Vector3(side*.731f,.105f,z),new Vector3(.014f,.073f,.073f),.006f);body_mesh.Sub(4);Bevel(body_mesh,new Vector3(side*.741f,.112f,z-.006f),new Vector3(.015f,.035f,.035f),.005f);}            mesh("Coffer / planks and sculpted gold armour", body_mesh, rigid, result.Root);

            // The lid node's origin is offset to z -0.5, and the lid plate is centred at local z
            // 0.5. The plate therefore sits over the body while the node rotates about the plate's
            // near edge.
            result.Lid=Node("Arched hinged lid",result.Root); result.Lid.localPosition=new Vector3(0,.755f,-.5f);
            MeshBuilder lid=new MeshBuilder().Tex(32); lid.Sub(0);
            // Base plate, arched ridge segments with side plates, hinge blocks, barrel and hasp.
            Bevel(lid,new Vector3(0,.03f,.5f),new Vector3(1.4f,.075f,1.04f),.014f);
            for(int s=0;s<6;s++)
            {
                // Six ridge segments 0.17 apart from z 0.075. Height follows a half sine: s=0
                // gives 0.1+0.105·sin(π/12) ≈ 0.127, and s=2 or 3 gives ≈ 0.201, making the arch.
                float z=.075f+s*.17f,h=.1f+.105f*Mathf.Sin((s+.5f)/6f*Mathf.PI);
                lid.Sub(s%2==0?1:2); Bevel(lid,new Vector3(0,.07f+h*.5f,z),new Vector3(1.34f,h,.157f),.014f);
                // On tier 5, even segments get gold ridge caps instead of the structural metal.
                foreach(float x in xs) {lid.Sub(5); Bevel(lid,new Vector3(x,.085f+h*.5f,z),new Vector3(.225f,h+.035f,.166f),.02f); lid.Sub(tier==5&&s%2==0?4:3); Bevel(lid,new Vector3(x,.095f+h,z),new Vector3(.215f,.055f,.16f),.014f);}
            }
            // Two blocks per corner column, one at each end of the plate (z 1.02 and -0.025). They
            // are gold on tier 5.
            lid.Sub(3);foreach(float x in xs){lid.Sub(tier==5?4:3); Bevel(lid,new Vector3(x,.07f,1.02f),new Vector3(.275f,.19f,.16f),.028f);Bevel(lid,new Vector3(x,.07f,-.025f),new Vector3(.275f,.19f,.16f),.028f);}
            Bevel(lid,new Vector3(0,-.025f,1.052f),new Vector3(.16f,.27f,.09f),.018f); // iron barrel
            lid.Sub(4);Bevel(lid,new Vector3(0,.12f,1.063f),new Vector3(.21f,.055f,.075f),.012f); // soft brass hasp catch
            // Top tier: capped lap plates along the arch top.
            if(tier==5) for(int s=1;s<5;s++){float z=.075f+s*.17f;lid.Sub(3);Bevel(lid,new Vector3(0,.309f,z),new Vector3(.31f,.065f,.13f),.018f);lid.Sub(4);Bevel(lid,new Vector3(0,.345f,z),new Vector3(.2f,.021f,.1f),.007f);}            mesh("Coffer / segmented arch and fitted lid plates", lid, rigid, result.Lid);

            result.Seal=Node("Suspended violet crystal mount",result.Root); MeshBuilder crystal=new MeshBuilder();
            // Seal dimensions per tier: 0.39/0.23 at tier 5, 0.27/0.16 at tier 1, and 0.31/0.185
            // otherwise.
            float w=tier==5?.39f:tier==1?.27f:.31f,ht=tier==5?.23f:tier==1?.16f:.185f;
            // Both Mount and Crystal take ht as their x half-extent and w as y. The mount frame is
            // therefore 0.055 wider and 0.06 taller than the pane it holds.
            Vector3 sc=new Vector3(0,.5f,.625f); Mount(crystal,sc,ht+.055f,w+.06f,3,5);
            // Front crystal pane in its mount, plus one side mount.
            Crystal(crystal,sc+Vector3.forward*.075f,ht,w,.092f,false);
            // SideMount reads the negative x to turn this mount to face left.
            Vector3 leftSide=new Vector3(-.742f,.432f,.015f); SideMount(crystal,leftSide,tier==5?.145f:.115f,tier==5?.26f:.21f);
            mesh("Coffer / faceted violet crystals and pointed mounts", crystal, rigid, result.Seal);

            result.Inner=Node("Treasure and light inside the coffer",result.Root); MeshBuilder inner=new MeshBuilder().Tex(32);
            // Reward cache: a cloth floor, scattered coins and gems, kept disabled until the reveal.
            inner.Sub(12); inner.Box(new Vector3(0,.212f,0),new Vector3(1.15f,.016f,.83f));
            // Sixteen coins laid on a spiral using the golden angle (≈2.4 rad). Distance grows
            // with √(i/16), from 0.04 at i=0 to ≈0.253 at i=15, and is stretched 1.2 in x and 0.8
            // in z. Centre coins are lifted by up to 0.086 to form a heap. Every fifth coin (i =
            // 0, 5, 10, 15) uses the bright coin material, and the integer expressions give each
            // coin a fixed tilt.
            for(int i=0;i<16;i++){float a=i*2.39996f,d=.04f+.22f*Mathf.Sqrt(i/16f);float x=Mathf.Cos(a)*d*1.2f,z=Mathf.Sin(a)*d*.8f,yy=.228f+Mathf.Max(0,.1f-d*.34f)+(i%3)*.009f;Quaternion q=Quaternion.Euler(i*37%24-12,i*53%180,i*29%20-10);inner.Sub(i%5==0?14:13);Bevel(inner,new Vector3(x,yy,z),new Vector3(.085f,.02f,.085f),.006f,q);}            inner.Sub(8); SmallGem(inner,new Vector3(-.16f,.31f,.04f),new Vector3(.055f,.095f,.055f),Quaternion.Euler(0,0,-14)); inner.Sub(9); SmallGem(inner,new Vector3(.19f,.29f,-.05f),new Vector3(.045f,.08f,.045f),Quaternion.Euler(0,0,16));
            inner.Sub(7); SmallGem(inner,new Vector3(.04f,.33f,-.12f),new Vector3(.04f,.07f,.04f),Quaternion.Euler(8,0,4));
            // The treasure mesh gets the whole material array because it uses cloth and coin
            // entries beyond index 10. Its node starts inactive.
            mesh("Coffer / treasure and inner light",inner,mats,result.Inner); result.Inner.gameObject.SetActive(false);
            // The whole model is returned inactive. The caller gets the cloth material so it can
            // drive the inner glow.
            result.InnerGlow=mats[12]; result.Root.gameObject.SetActive(false); return result;
        }

        /// <summary>
        /// Nodes inherit the parent's layer and are marked DontSave. Passing false to SetParent
        /// keeps the given local positions relative to the parent.
        /// </summary>
        static Transform Node(string name, Transform parent) {var go=new GameObject(name){layer=parent.gameObject.layer};go.hideFlags=HideFlags.DontSave;go.transform.SetParent(parent,false);return go.transform;}

        /// Elemental-call presentation: a faceted crystal heart with a flame, a leaf and a water
        /// droplet as separate sculpted subcomponents.
        public static Transform BuildSummoningCore(Transform parent, Func<Color,Color,Material> surface, Action<string,MeshBuilder,Material[],Transform> mesh)
        {
            // The geometry sits under a second node, so the root can be placed while the geometry
            // keeps its own local frame.
            Transform root=Node("Elemental call presentation",parent),geom=Node("Centered geometry",root);
            Material[] mats={surface(Art.Hex("153d97"),Art.Hex("17316e")*.1f),surface(Art.Hex("26beef"),Art.Hex("19a8e0")*.18f),
                surface(Art.Hex("b4fbff"),Art.Hex("61e7ff")*.2f),surface(Art.Hex("388cff"),Art.Hex("245add")*.12f),
                surface(Art.Hex("ff752a"),Art.Hex("e43c12")*.15f),surface(Art.Hex("ffe373"),Art.Hex("ffae36")*.12f),
                surface(Art.Hex("39b857"),Color.black),surface(Art.Hex("b1f78b"),Art.Hex("4fbd48")*.1f),surface(Art.Hex("2ebafc"),Art.Hex("2389d9")*.15f)};
            MeshBuilder heart=new MeshBuilder();
            // A faceted heart/jewel: a crown, a culet and a belt of eight sloped facets between them.
            Vector3 apexH=new Vector3(0,.57f,0),culetH=new Vector3(0,-.49f,0);
            // Eight sectors, each with a crown triangle to the apex, a sloped belt quad, and a
            // triangle down to the culet. The crown ring (radius 0.235) is wider than the belt
            // ring (0.19).
            for(int i=0;i<8;i++)
            {
                // Sector angles are offset by half a step, so sector 0 spans π/8 to 3π/8.
                float ta=(i+.5f)*Mathf.PI*.25f,tb=(i+1.5f)*Mathf.PI*.25f;
                Vector3 crown_a=new Vector3(Mathf.Cos(ta)*.235f,.11f,Mathf.Sin(ta)*.235f),crown_b=new Vector3(Mathf.Cos(tb)*.235f,.11f,Mathf.Sin(tb)*.235f);
                Vector3 belt_a=new Vector3(Mathf.Cos(ta)*.19f,-.18f,Mathf.Sin(ta)*.19f),belt_b=new Vector3(Mathf.Cos(tb)*.19f,-.18f,Mathf.Sin(tb)*.19f);
                // The material pattern by sector index makes a highlight patch on sectors 1 and 2
                // and dark facets where i is a multiple of 3.
                heart.Sub(i==1||i==2?2:i%3==0?0:1); EmitTri(heart,apexH,crown_a,crown_b,(crown_a+crown_b)*.5f+Vector3.up);
                heart.Sub(i%3==0?0:(i%2==0?3:1)); EmitQuad(heart,crown_a,belt_a,belt_b,crown_b,new Vector3(Mathf.Cos(ta),0,Mathf.Sin(ta)));
                heart.Sub(i%3==0?0:3); EmitTri(heart,culetH,belt_b,belt_a,(belt_a+belt_b)*.5f+Vector3.down);
            }
            // An inner ray and the flame gems.
            heart.Sub(2); Bevel(heart,new Vector3(-.24f,-.06f,-.01f),new Vector3(.11f,.33f,.12f),.02f,Quaternion.Euler(0,0,22));
            heart.Sub(4); SmallGem(heart,new Vector3(.43f,-.08f,.08f),new Vector3(.11f,.19f,.065f),Quaternion.Euler(0,0,17));
            SmallGem(heart,new Vector3(.5f,.02f,.075f),new Vector3(.055f,.13f,.045f),Quaternion.Euler(0,0,-18));
            heart.Sub(5); SmallGem(heart,new Vector3(.415f,-.1f,.14f),new Vector3(.045f,.12f,.028f),Quaternion.identity);
            // A leaf: petals leaned off the stem by one shared rotation, with a front and back face.
            Vector3 hub=new Vector3(-.43f,.005f,.09f);Quaternion lean=Quaternion.Euler(0,-8,31);
            Vector3[] petals={new Vector3(0,.24f,0),new Vector3(.11f,.03f,0),new Vector3(0,-.18f,0),new Vector3(-.1f,.025f,0)};
            // Each petal pair makes a front triangle to a point in front of the hub and a back
            // triangle to a point behind it. The first two petals use the light green, the rest
            // the dark green.
            for(int p=0;p<4;p++){heart.Sub(p<2?7:6);EmitTri(heart,hub+lean*new Vector3(0,.025f,.07f),hub+lean*petals[p],hub+lean*petals[(p+1)%4],Vector3.forward);heart.Sub(6);EmitTri(heart,hub-lean*Vector3.forward*.025f,hub+lean*petals[(p+1)%4],hub+lean*petals[p],Vector3.back);}
            heart.Sub(7);Bevel(heart,hub+lean*new Vector3(0,.01f,.06f),new Vector3(.018f,.32f,.012f),.003f,lean);
            heart.Sub(8);SmallGem(heart,new Vector3(.12f,-.39f,.23f),new Vector3(.09f,.165f,.06f),Quaternion.Euler(0,0,-12));
            heart.Sub(2);SmallGem(heart,new Vector3(.105f,-.375f,.28f),new Vector3(.025f,.065f,.012f),Quaternion.Euler(0,0,-12));
            // All nine materials are passed; heart sub indices run from 0 to 8.
            mesh("Elemental call / crystal fire leaf and water",heart,mats,geom);
            return root;
        }

        /// <summary>
        /// A four-sided double pyramid, giving eight triangles. The radius holds the half-widths on
        /// x and z and the half-height on y, all applied before the rotation.
        /// </summary>
        static void SmallGem(MeshBuilder b,Vector3 center,Vector3 radius,Quaternion rotation)
        {
            Vector3 top=center+rotation*(Vector3.up*radius.y),bottom=center+rotation*(Vector3.down*radius.y);
            // The winding hint sums the two ring offsets with the pyramid axis, so each face's
            // normal points outward and toward its own tip.
            for(int i=0;i<4;i++){float ta=i*Mathf.PI*.5f,tb=(i+1)*Mathf.PI*.5f;Vector3 a=center+rotation*new Vector3(Mathf.Cos(ta)*radius.x,0,Mathf.Sin(ta)*radius.z),c=center+rotation*new Vector3(Mathf.Cos(tb)*radius.x,0,Mathf.Sin(tb)*radius.z);EmitTri(b,top,a,c,a+c-center*2+rotation*Vector3.up);EmitTri(b,bottom,c,a,a+c-center*2-rotation*Vector3.up);}
        }

        /// <summary>
        /// Builds a diamond frame of four rods joining the top, right, bottom and left points. The
        /// metal and shadow arguments are material indices.
        /// </summary>
        static void Mount(MeshBuilder b,Vector3 c,float x,float y,int metal,int shadow)
        {
            Vector3[] p={new Vector3(0,y,0),new Vector3(x,0,0),new Vector3(0,-y,0),new Vector3(-x,0,0)};
            // Deep back rods define the silhouette; thin outer rods sit close in front of them.
            b.Sub(shadow); for(int i=0;i<4;i++) Rod(b,c+p[i],c+p[(i+1)%4],.084f,.06f);
            // The front rods are narrower and shallower, and pushed 0.035 forward so the shadow
            // rods show around them.
            b.Sub(metal); for(int i=0;i<4;i++) Rod(b,c+p[i]+Vector3.forward*.035f,c+p[(i+1)%4]+Vector3.forward*.035f,.055f,.045f);
        }

        // Side mounts are a smaller scale class, turned a quarter turn to face outward on their side.
        static void SideMount(MeshBuilder b,Vector3 c,float x,float y)
        {
            // Temporarily replaces the builder's transform with one placed at c and turned ±90°
            // about y, chosen by the sign of c.x. The saved matrix is restored at the end, so the
            // inner calls use local coordinates around zero.
            Matrix4x4 old=b.xf; b.xf=Matrix4x4.TRS(c,Quaternion.Euler(0,c.x<0?-90:90,0),Vector3.one);
            Mount(b,Vector3.zero,x+.04f,y+.035f,3,5); Crystal(b,new Vector3(0,0,.06f),x,y,.065f,true); b.xf=old;
        }

        // A closed faceted pane: an eight-point ring fanned to a front ridge point and to a back culet.
        static void Crystal(MeshBuilder b,Vector3 c,float x,float y,float depth,bool side)
        {
            // An eight-point outline going round from the top point, uneven so the pane is not
            // symmetric.
            Vector3[] ring={new Vector3(0,y,0),new Vector3(x*.65f,y*.42f,0),new Vector3(x,0,0),new Vector3(x*.55f,-y*.52f,0),
                new Vector3(0,-y,0),new Vector3(-x*.55f,-y*.52f,0),new Vector3(-x,0,0),new Vector3(-x*.65f,y*.42f,0)};
            // The front point is offset slightly left and up from centre, which tilts the facets.
            Vector3 ridge=c+new Vector3(-x*.12f,y*.09f,depth);
            for(int i=0;i<8;i++)
            {
                // Front facets are coloured by position: the top pair is brightest (9), the ones
                // beside them bright (8), the right point plain violet (7), and the lower three
                // dark (10).
                b.Sub(i==0||i==7?9:(i==1||i==6?8:(i>=3&&i<=5?10:7))); EmitTri(b,ridge,c+ring[i],c+ring[(i+1)%8],Vector3.forward);
                // The back cone reaches only 40% of the depth behind the ring and always uses the
                // dark underside material.
                b.Sub(10); EmitTri(b,c-Vector3.forward*depth*.4f,c+ring[(i+1)%8],c+ring[i],Vector3.back);
            }
        }

        static void Rod(MeshBuilder b,Vector3 a,Vector3 c,float width,float depth)
        {
            Vector3 axis=c-a;
            // The box is centred between the endpoints, 0.02 longer than their distance, and its y
            // axis is turned onto the rod direction. The bevel is capped at 0.012 or one fifth of
            // the width.
            Bevel(b,(a+c)*.5f,new Vector3(width,axis.magnitude+.02f,depth),Mathf.Min(.012f,width*.2f),Quaternion.FromToRotation(Vector3.up,axis));
        }

        // A whole prism: axial faces plus chamfered 45-degree edge bars and triangular corners, so the
        // coffer reads as structured armour, never a bare box.
        static void Bevel(MeshBuilder b,Vector3 center,Vector3 size,float bevel,Quaternion rotation=default)
        {
            // The local function captures rotation itself, not its value. The replacement of the
            // default rotation on the next line therefore applies to every point it places.
            Vector3 P(Vector3 g)=>center+rotation*g;
            // A default Quaternion is all zeros and would collapse every point to the centre, so
            // callers that omit the argument get the identity.
            if(rotation==default) rotation=Quaternion.identity;
            // The bevel is limited to 72% of the smallest half-size, so inset faces keep a
            // positive size. For example, a size of (0.014, 0.073, 0.073) with bevel 0.006 gives e
            // = 0.007 × 0.72 = 0.00504.
            Vector3 h=size*.5f; float e=Mathf.Min(bevel,Mathf.Min(h.x,Mathf.Min(h.y,h.z))*.72f);
            Vector3[] axes={Vector3.right,Vector3.up,Vector3.forward}; float[] halves={h.x,h.y,h.z};
            // The six main faces, each shrunk by e along its two in-plane axes.
            for(int axis=0;axis<3;axis++) for(int side=-1;side<=1;side+=2)
            {
                int u=(axis+1)%3,v=(axis+2)%3; Vector3 n=axes[axis]*side,o=axes[axis]*(halves[axis]*side),ou=axes[u]*(halves[u]-e),ov=axes[v]*(halves[v]-e);
                EmitQuad(b,P(o-ou-ov),P(o+ou-ov),P(o+ou+ov),P(o-ou+ov),rotation*n);
            }
            // There are twelve chamfer strips, four per axis pair. Each one joins the inset edges
            // of two neighbouring faces and runs along the third axis r.
            for(int p=0;p<3;p++) for(int q=p+1;q<3;q++) { int r=3-p-q;
                for(int s=-1;s<=1;s+=2) for(int t=-1;t<=1;t+=2)
                {
                    Vector3 a=axes[p]*(halves[p]*s)+axes[q]*((halves[q]-e)*t),bb=axes[p]*((halves[p]-e)*s)+axes[q]*(halves[q]*t),d=axes[r]*(halves[r]-e);
                    EmitQuad(b,P(a-d),P(bb-d),P(bb+d),P(a+d),rotation*(axes[p]*s+axes[q]*t));
                }
            }
            // The eight corner triangles close the gaps between three chamfers. Together with the
            // 18 quads this gives 44 triangles per prism.
            for(int i=-1;i<=1;i+=2) for(int j=-1;j<=1;j+=2) for(int k=-1;k<=1;k+=2)
            {
                Vector3 a=new Vector3(h.x*i,(h.y-e)*j,(h.z-e)*k),bb=new Vector3((h.x-e)*i,h.y*j,(h.z-e)*k),d=new Vector3((h.x-e)*i,(h.y-e)*j,h.z*k);
                EmitTri(b,P(a),P(bb),P(d),rotation*new Vector3(i,j,k));
            }
        }

        /// <summary>
        /// The winding is chosen so the triangle's geometric normal points the same way as the
        /// hint. Hints only need the right general direction, not unit length.
        /// </summary>
        static void EmitTri(MeshBuilder b,Vector3 a,Vector3 c,Vector3 d,Vector3 normal) { if(Vector3.Dot(Vector3.Cross(c-a,d-a),normal)<0) b.Tri(a,d,c); else b.Tri(a,c,d); }
        /// <summary>
        /// A quad is split along its a–d diagonal into two triangles, each oriented by the same
        /// hint.
        /// </summary>
        static void EmitQuad(MeshBuilder b,Vector3 a,Vector3 c,Vector3 d,Vector3 e,Vector3 normal) { EmitTri(b,a,c,d,normal); EmitTri(b,a,d,e,normal); }
    }
}
