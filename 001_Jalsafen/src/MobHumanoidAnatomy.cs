/*
 * Builds a procedural body for a humanoid enemy out of box and wedge pieces, and uses it in place
 * of the enemy's original one-piece visual. The public Build looks up a per-kind Design and scales
 * all proportions by the height of the authored head mount. It then tints the design for rare and
 * corrupted enemies and disables the original hierarchy, keeping only the weapon, offhand and orb.
 * A private Author then emits geometry into a MobArtBatch, parented to the existing HumanoidRig
 * bones, and records limb chains, cloth pivots, the jaw and any bow palms on a new
 * MobHumanoidBodyRig. Build then attaches a MobWeaponFit fed with those palms, poses the rig at
 * idle and finishes the batch, reporting triangle and draw-call deltas; it returns false before
 * changing anything if a check fails.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Jalsafen{
/// <summary>
/// Body picks the torso treatment in BuildTrunk and several material choices in BuildArm and
/// BuildLeg; Lanky shares the Robe branch and Scout shares the Raider branch. Face selects exactly
/// one case in BuildHead, and some faces also change the eye glow in the Author constructor.
/// </summary>
public static class MobHumanoidAnatomy{private enum Body{Scout,Raider,Heavy,Plate,Fur,Crag,Robe,Lanky,Martial,Puppet}private enum Face{Goblin,Orc,Visor,Yeti,Crag,Shade,Imp,Mushroom,Wrap,Sun,Oni,Monk,Skull,Banshee,BoneMask,Steppe,Rune,Seraph,Penitent,Oracle,Dragon,Cult,Forge,Slag,Echo,Jester,Puppet,Puppeteer,Mantis,Astral,Siren,Corsair}
/// <summary>
/// Proportions are in unscaled units, and every helper later multiplies them by the Author scale.
/// Colours are parsed once here through Art.Hex. texture defaults to "cloth" and alloy to "bronze".
/// Because Design is a struct, the rare and corrupted recolouring in Build changes only the local
/// copy handed to this one Author.
/// </summary>
private struct Design{public string name,texture,alloy;public Body body;public Face face;public float chest,depth,waist,headWidth,headHeight,arm,leg;public Color skin,coat,dark,accent,eye;public Design(string name,Body body,Face face,float chest,float depth,float waist,float headWidth,float headHeight,float arm,float leg,string skin,string coat,string dark,string accent,string eye,string texture="cloth",string alloy="bronze"){this.name=name;this.body=body;this.face=face;this.chest=chest;this.depth=depth;this.waist=waist;this.headWidth=headWidth;this.headHeight=headHeight;this.arm=arm;this.leg=leg;this.skin=Art.Hex(skin);this.coat=Art.Hex(coat);this.dark=Art.Hex(dark);this.accent=Art.Hex(accent);this.eye=Art.Hex(eye);this.texture=texture;this.alloy=alloy;}}
/// <summary>
/// Maps an enemy kind to its look. Any kind without a case gets a default Design and false, which
/// makes the public Build return false before it touches the visual. Vagrant has an entry here even
/// though BuildTreasureGoblin ignores its colours; its name and texture still feed DesignName and
/// the Author's shared materials.
/// </summary>
private static bool GetDesign(EnemyKind kind,out Design d){
switch(kind){
case EnemyKind.GoblinArcher:d=new Design("Briar goblin bowman",Body.Scout,Face.Goblin,.48f,.31f,.36f,.5f,.4f,.15f,.18f,"83ab57","596d36","302b20","c7a35e","f4e8ad","leather","bronze");break;
case EnemyKind.GoblinBomber:d=new Design("Soot goblin sapper",Body.Raider,Face.Goblin,.55f,.35f,.41f,.53f,.42f,.18f,.21f,"729345","9b6032","312a24","efae49","ffe4a2","leather","bronze");break;
case EnemyKind.Vagrant:d=new Design("Treasure goblin under a giant sack",Body.Raider,Face.Goblin,.48f,.33f,.38f,.58f,.48f,.12f,.12f,"93b84a","7d5cb8","4c3878","e4bd64","ffe25a","leather","gold");break;
case EnemyKind.Brute:d=new Design("Ironjaw raider",Body.Heavy,Face.Orc,.87f,.52f,.59f,.57f,.42f,.29f,.27f,"81936b","705331","34291f","cba160","ffe5a0","leather","bronze");break;
case EnemyKind.Rimeguard:d=new Design("Rime bastion knight",Body.Plate,Face.Visor,.77f,.44f,.52f,.46f,.43f,.23f,.25f,"cadde9","8cacc6","293c53","bcecff","94edff","cloth","steel");break;
case EnemyKind.Yeti:d=new Design("Frostmane tusked yeti",Body.Fur,Face.Yeti,.94f,.57f,.63f,.59f,.43f,.31f,.27f,"99bdd4","edf2ee","8da5b7","cedce9","356a8a","fur","steel");break;
case EnemyKind.ObsidianBrute:d=new Design("Cinderfault obsidian brute",Body.Crag,Face.Crag,.93f,.58f,.61f,.59f,.44f,.3f,.28f,"443844","352a36","201c28","f18d43","ffb259","obsidian","steel");break;
case EnemyKind.Wraith:d=new Design("Tatterveil revenant",Body.Robe,Face.Shade,.43f,.28f,.34f,.38f,.46f,.13f,.16f,"d5c4ef","554174","282038","b194e5","d3baff","cloth","bronze");break;
case EnemyKind.FireImp:d=new Design("Ashwing horned imp",Body.Scout,Face.Imp,.39f,.29f,.28f,.49f,.38f,.14f,.15f,"d96645","9a342b","3e2527","efb04f","ffe08b","skin","bronze");break;
case EnemyKind.GlacierGolem:d=new Design("Split-crystal glacier construct",Body.Crag,Face.Crag,.97f,.61f,.64f,.55f,.41f,.32f,.28f,"b5cedd","c8dfeb","668da8","c6f2ff","a4f7ff","frostrock","steel");break;
case EnemyKind.Shaman:d=new Design("Rootbeard mycologist",Body.Robe,Face.Mushroom,.51f,.34f,.38f,.43f,.42f,.17f,.18f,"a6b27f","536345","38372a","a8d076","c8eea0","cloth","bronze");break;
case EnemyKind.DuneStalker:d=new Design("Duneveil knife dancer",Body.Scout,Face.Wrap,.46f,.3f,.34f,.42f,.41f,.14f,.17f,"c6a17c","765385","34283e","e8c27b","ecd9a0","leather","bronze");break;
case EnemyKind.GildedLancer:d=new Design("Turquoise royal lancer",Body.Plate,Face.Visor,.68f,.38f,.46f,.42f,.43f,.19f,.21f,"c89d78","cfad63","4b4437","4bc3bc","bcefe9","cloth","gold");break;
case EnemyKind.SunPriest:d=new Design("Solar reliquary hierophant",Body.Robe,Face.Sun,.54f,.35f,.4f,.43f,.43f,.17f,.18f,"bd9469","eee4cf","866a42","eed17d","f8e8a4","cloth","gold");break;
case EnemyKind.OniWarden:d=new Design("Crimson hornmask warden",Body.Heavy,Face.Oni,.9f,.53f,.62f,.59f,.44f,.3f,.28f,"c86552","8e3c38","302b30","d4ae68","f6d17d","leather","gold");break;
case EnemyKind.InkShade:d=new Design("Ivory-faced ink assassin",Body.Scout,Face.Shade,.44f,.28f,.32f,.4f,.43f,.14f,.17f,"d1cad9","35323f","1d1c27","8e88b8","c2aff4","cloth","bronze");break;
case EnemyKind.MirrorMonk:d=new Design("Open-hand mirror adept",Body.Martial,Face.Monk,.49f,.31f,.35f,.43f,.4f,.16f,.19f,"d4ae8c","ede4d4","9e4541","d1b56b","292b36","cloth","gold");break;
case EnemyKind.GraveKnight:d=new Design("Ossuary plate revenant",Body.Plate,Face.Skull,.76f,.44f,.5f,.47f,.45f,.23f,.24f,"d6d1bf","6b7882","28333b","78c9c4","87eee2","cloth","steel");break;
case EnemyKind.Banshee:d=new Design("Keening drowned widow",Body.Robe,Face.Banshee,.45f,.29f,.33f,.39f,.48f,.13f,.15f,"deeeea","b4d9d3","6d9eaa","e4f0e8","85ddd5","cloth","bronze");break;
case EnemyKind.Soulbinder:d=new Design("Bone-harness soul apothecary",Body.Robe,Face.BoneMask,.54f,.34f,.38f,.44f,.46f,.16f,.18f,"d4cbbb","51445f","292334","70c8b9","8eecdc","cloth","steel");break;
case EnemyKind.StoneGiant:d=new Design("Mossback megalith",Body.Crag,Face.Crag,.98f,.63f,.64f,.62f,.46f,.33f,.29f,"a39b89","8c887b","5b5a50","cf9c58","e5bc6f","rock","bronze");break;
case EnemyKind.SteppeLancer:d=new Design("Furcrest steppe outrider",Body.Raider,Face.Steppe,.61f,.37f,.43f,.44f,.42f,.19f,.21f,"c79d77","9c5140","48372e","d5b36d","2a2c31","leather","bronze");break;
case EnemyKind.Runeweaver:d=new Design("Amber-lens rune scholar",Body.Robe,Face.Rune,.53f,.34f,.38f,.44f,.45f,.16f,.18f,"bd9678","435a7c","29384f","d5b377","efc887","cloth","bronze");break;
case EnemyKind.SeraphKnight:d=new Design("Ivory-wing seraph guardian",Body.Plate,Face.Seraph,.72f,.4f,.47f,.44f,.43f,.2f,.21f,"eee2cc","eee8d6","797b75","e7cf87","fff2c4","cloth","gold");break;
case EnemyKind.Penitent:d=new Design("Sackhood candle penitent",Body.Robe,Face.Penitent,.43f,.29f,.31f,.39f,.46f,.13f,.16f,"c4b7a6","938572","504a43","d6bc7c","dfcf98","cloth","bronze");break;
case EnemyKind.Oracle:d=new Design("Veiled violet oracle",Body.Robe,Face.Oracle,.48f,.31f,.34f,.41f,.48f,.15f,.17f,"dfd3df","a091c5","5d527c","ead197","d6c3fc","cloth","gold");break;
case EnemyKind.Scalebreaker:d=new Design("Wyrmbone scaled juggernaut",Body.Heavy,Face.Dragon,.98f,.6f,.66f,.64f,.43f,.32f,.29f,"82906c","61584b","383530","d1b384","edc070","rock","bronze");break;
case EnemyKind.WyrmCultist:d=new Design("Wyrmskull ember celebrant",Body.Robe,Face.Cult,.53f,.34f,.37f,.45f,.45f,.16f,.18f,"caad87","9d4e42","4b2c31","deb975","edc080","cloth","bronze");break;
case EnemyKind.HammerWarden:d=new Design("Furnace-visored hammer warden",Body.Plate,Face.Forge,.84f,.49f,.56f,.49f,.44f,.26f,.25f,"b68a68","685b56","302e32","d09b65","ffc08a","leather","steel");break;
case EnemyKind.SlagPriest:d=new Design("Copper-vent slag priest",Body.Robe,Face.Slag,.61f,.38f,.43f,.47f,.46f,.2f,.2f,"ba927a","665253","322c34","ca8f65","f2b77b","cloth","bronze");break;
case EnemyKind.SandWraith:d=new Design("Wind-shorn sand revenant",Body.Robe,Face.Wrap,.42f,.29f,.3f,.4f,.43f,.13f,.15f,"c7b58d","b49b72","655044","e2c896","f1d497","cloth","gold");break;
case EnemyKind.EchoBlade:d=new Design("Splitmask echo fencer",Body.Martial,Face.Echo,.49f,.31f,.34f,.41f,.41f,.15f,.18f,"c2c8cf","65748b","303c56","89ccd9","b9eff6","cloth","steel");break;
case EnemyKind.Jester:d=new Design("Crooked carnival harlequin",Body.Martial,Face.Jester,.48f,.32f,.34f,.45f,.43f,.16f,.18f,"e6d9c2","84558e","3f2c56","e4b966","b5e0c4","cloth","gold");break;
case EnemyKind.MarionetteKnight:d=new Design("Brass-hinged wooden knight",Body.Puppet,Face.Puppet,.66f,.4f,.43f,.47f,.4f,.2f,.21f,"bda17c","8b7158","3d3634","d4b576","e0c98c","wood","bronze");break;
case EnemyKind.Puppeteer:d=new Design("Longmask carnival director",Body.Lanky,Face.Puppeteer,.43f,.29f,.3f,.41f,.51f,.13f,.16f,"e7dcca","5e416b","292334","ceb17a","c8a8e3","cloth","gold");break;
case EnemyKind.MantisReaver:d=new Design("Scythecrest mantis stalker",Body.Scout,Face.Mantis,.42f,.32f,.27f,.49f,.44f,.14f,.16f,"8db679","60884b","344c36","bfd791","eddf83","fur","bronze");break;
case EnemyKind.AstralSeer:d=new Design("Meridian-crowned star astronomer",Body.Lanky,Face.Astral,.43f,.3f,.3f,.43f,.51f,.13f,.16f,"c9c2dc","3d466d","22283f","dfc488","c7c4ff","cloth","gold");break;
case EnemyKind.Siren:d=new Design("Coralfin tide singer",Body.Robe,Face.Siren,.49f,.34f,.34f,.43f,.44f,.15f,.17f,"8fc6bd","5f9a9f","355e70","e3b59d","d2f4de","cloth","bronze");break;
case EnemyKind.Corsair:d=new Design("Tricorn brine corsair",Body.Raider,Face.Corsair,.61f,.37f,.43f,.45f,.42f,.19f,.21f,"c69c78","435e7a","3a3130","d5b878","2b303b","leather","bronze");break;
// Unlisted kinds end here, so BuildIdentity's empty cases for non-humanoid kinds are never reached
// through Build.
default:d=default(Design);return false;}
return true;}
/// <summary>
/// Holds everything for one build. Build either runs the treasure-goblin path or runs trunk,
/// shoulder sockets, both arms, both legs, head, identity and rare overlays in that order, then
/// adds the shield grip. It copies the chains and cloth lists into the body rig as arrays and sets
/// ExtraBones to two per chain, plus one per cloth entry, plus one for a jaw, plus two when a left
/// bow palm exists. Example: four chains, three drapes and a jaw give 8+3+1 = 12. The list
/// capacities are only starting sizes.
/// </summary>
private sealed class Author{private readonly Enemy enemy;private readonly HumanoidRig rig;private readonly MobArtBatch batch;private readonly MobHumanoidBodyRig body;private readonly Design d;private readonly float s;private readonly Material skin,coat,dark,trim,metal,eye,ink,ivory;private Transform jaw;private float jawOpen;private readonly List<MobHumanoidBodyRig.Chain> chains=new List<MobHumanoidBodyRig.Chain>(4);private readonly List<MobHumanoidBodyRig.Cloth> cloth=new List<MobHumanoidBodyRig.Cloth>(5);
/// <summary>
/// Crag bodies reuse their design texture for skin, and every other body uses "skin". metal is
/// tinted 23% of the way from white toward the accent colour. The eye material's third argument is
/// the glow colour, the same slot M fills: black for Monk, Corsair and Steppe faces, and 22% of the
/// eye colour otherwise. ink and ivory are shared neutral materials that many faces reuse.
/// </summary>
public Author(Enemy enemy,HumanoidRig rig,MobArtBatch batch,MobHumanoidBodyRig body,Design d,float scale){this.enemy=enemy;this.rig=rig;this.batch=batch;this.body=body;this.d=d;s=scale;skin=Art.Mat(d.body==Body.Crag?d.texture:"skin",d.skin);coat=Art.Mat(d.texture,d.coat);dark=Art.Mat(d.texture,d.dark);trim=Art.Mat("cloth",d.accent);metal=Art.Metal(d.alloy,Color.Lerp(Color.white,d.accent,.23f));eye=Art.Mat("white",d.eye,d.face==Face.Monk||d.face==Face.Corsair||d.face==Face.Steppe?Color.black:d.eye*.22f);ink=Art.Mat("white",Art.Hex("252330"));ivory=Art.Mat("white",Art.Hex("e8dfc7"));}
/// <summary>
/// Decides whether a piece gets an outline. Pieces in the eye material never do. Pieces in ink get
/// one only when deeper than .075 or when the caller forces a silhouette. Every other material
/// always does. Example: Eyes drawn in ink with depth .025 stay unoutlined, while a belt in ink
/// would not.
/// </summary>
bool OutlineFor(Material m,float depth,bool silhouette){return m!=eye&&(m!=ink||depth>.075f||silhouette);}
/// <summary>
/// Places a box: position and size are multiplied by the scale s, and the three rotation angles are
/// passed through unscaled.
/// </summary>
void B(Transform p,float x,float y,float z,float w,float h,float depth,Material m,float rx=0,float ry=0,float rz=0,bool silhouette=false){batch.Box(p,new Vector3(x,y,z)*s,new Vector3(w,h,depth)*s,m,new Vector3(rx,ry,rz),OutlineFor(m,depth,silhouette));}
/// <summary>
/// Places a wedge like B. top is passed to the batch unscaled; the sack loop in BuildTreasureGoblin
/// supplies it as a ratio of upper to lower width.
/// </summary>
void W(Transform p,float x,float y,float z,float w,float h,float depth,float top,Material m,float rx=0,float ry=0,float rz=0,bool silhouette=false){batch.Wedge(p,new Vector3(x,y,z)*s,new Vector3(w,h,depth)*s,top,m,new Vector3(rx,ry,rz),OutlineFor(m,depth,silhouette));}
/// <summary>
/// Creates a named pivot under parent at a scaled offset. Later pieces are parented to it so they
/// move when the pivot rotates.
/// </summary>
Transform P(string name,Transform parent,float x,float y,float z){return batch.Pivot(name,parent,new Vector3(x,y,z)*s);}
/// <summary>
/// Hangs a cloth panel from a new pivot. The wedge's centre sits half its length below the pivot,
/// so the pivot is the top edge and rotations swing the hem. Thickness (.045) and taper (.68) are
/// fixed, and spread becomes a z tilt. The panel is then registered as cloth with the pivot's
/// current rotation as rest.
/// </summary>
Transform Drape(string name,Transform parent,float x,float y,float z,float width,float length,Material m,float spread=0,float sway=1)
{
var hem=P(name,parent,x,y,z);
W(hem,0,-length*.5f,0,width,length,.045f,.68f,m,0,0,spread);
// side is Mathf.Sign of x. Unity's Mathf.Sign returns 1 for zero, so centred drapes such as
// plate_tabard are recorded with side 1, not 0.
cloth.Add(new MobHumanoidBodyRig.Cloth{joint=hem,rest=hem.localRotation,side=Mathf.Sign(x),swing=sway});
return hem;
}
// --- Character assembly ---
public void Build(){if(enemy.kind==EnemyKind.Vagrant){BuildTreasureGoblin();}else{BuildTrunk();PlaceShoulderSockets();BuildArm(rig.armL,-1);BuildArm(rig.armR,1);BuildLeg(rig.legL,-1);BuildLeg(rig.legR,1);BuildHead();BuildIdentity();BuildRare();}BuildEquipmentGrip();body.chains=chains.ToArray();body.cloth=cloth.ToArray();body.jaw=jaw;body.jawOpen=jawOpen;body.scale=s;body.ExtraBones=chains.Count*2+cloth.Count+(jaw?1:0)+(body.bowPalmLeft?2:0);}

/// <summary>
/// Moves the arm bones only for the listed bulky kinds and the Corsair; every other kind keeps its
/// authored shoulder positions. The right socket is used as given and the left is mirrored in x,
/// both scaled. Example: Brute at scale 1.2 puts the right arm at (.792, .66, .018) and the left at
/// (-.792, .66, .018).
/// </summary>
void PlaceShoulderSockets(){
Vector3 p;
switch(enemy.kind){
case EnemyKind.Brute:p=new Vector3(.66f,.55f,.015f);break;
case EnemyKind.Yeti:p=new Vector3(.7f,.57f,0);break;
case EnemyKind.ObsidianBrute:p=new Vector3(.7f,.56f,.015f);break;
case EnemyKind.Rimeguard:p=new Vector3(.64f,.55f,.015f);break;
case EnemyKind.GlacierGolem:p=new Vector3(.72f,.57f,.02f);break;
case EnemyKind.OniWarden:p=new Vector3(.68f,.56f,.015f);break;
case EnemyKind.StoneGiant:p=new Vector3(.73f,.57f,0);break;
case EnemyKind.Scalebreaker:p=new Vector3(.73f,.57f,.015f);break;
case EnemyKind.HammerWarden:p=new Vector3(.69f,.56f,.02f);break;
case EnemyKind.Corsair:p=new Vector3(.43f,.67f,0);break;default:return;}
rig.armR.localPosition=p*s;rig.armL.localPosition=new Vector3(-p.x,p.y,p.z)*s;}
/// <summary>
/// Runs on both build paths, but only when an offhand exists and is named exactly "shield". It adds
/// a vertical strap and two horizontal bars in the dark material directly onto the offhand
/// transform.
/// </summary>
void BuildEquipmentGrip(){
if(!rig.offhand||rig.offhand.name!="shield")return;
// A sculpted strap and knuckle grip let the shield bear visibly on the forearm.
B(rig.offhand,.13f,-.195f,-.03f,.04f,.14f,.04f,dark);
B(rig.offhand,.09f,-.265f,-.03f,.12f,.035f,.035f,dark);
B(rig.offhand,.09f,-.125f,-.03f,.12f,.035f,.035f,dark);
}
/// <summary>
/// Lays down the shared torso: a tapered chest wedge, a waist wedge, a neck block, a belt .07 wider
/// than the waist, and a buckle, then a per-body overlay. f is half the torso depth, so z=f is the
/// chest's front face. Example: Brute depth .52 gives f=.26 and places the buckle at z≈.239, just
/// proud of the belt.
/// </summary>
void BuildTrunk(){float f=d.depth*.5f;
W(rig.torso,0,.40f,0,d.chest,.43f,d.depth,.88f,coat);
// Martial bodies show a bare midriff by using skin here; every other body uses dark.
W(rig.torso,0,.15f,.005f,d.waist,.23f,d.depth*.85f,1.08f,d.body==Body.Martial?skin:dark);
B(rig.torso,0,.64f,0,.16f,.09f,.17f,skin);
B(rig.torso,0,.035f,.01f,d.waist+.07f,.075f,d.depth*.91f,dark);
// Fur and Crag bodies get no metal buckle.
if(d.body!=Body.Fur&&d.body!=Body.Crag)B(rig.torso,0,.035f,f*.92f,.11f,.085f,.035f,metal);
switch(d.body){
case Body.Plate:W(rig.torso,0,.43f,f-.025f,d.chest*.82f,.33f,.10f,.79f,metal);B(rig.torso,0,.24f,f+.005f,d.waist*.86f,.065f,.065f,metal);
// The loop variable s is the side, -1 then 1, and it hides the scale field only inside this loop.
// B and W still scale by the field, so pauldrons land at ±chest×.49 and tilt -s×9 degrees toward
// the neck.
for(int s=-1;s<=1;s+=2){W(rig.torso,s*d.chest*.49f,.59f,0,.29f,.19f,d.depth+.09f,.78f,metal,0,0,-s*9);B(rig.torso,s*d.chest*.48f,.49f,f*.76f,.22f,.065f,.05f,trim);}
// The tabard hangs from hips rather than torso, so it follows the hip bone and registers as one
// cloth joint.
Drape("plate_tabard",rig.hips,0,.005f,.20f,d.waist*.70f,.38f,trim,0,.65f);break;
// Heavy bodies are asymmetric: a large metal pauldron on the left and a smaller coat one on the
// right. Orc faces swap the metal chestplate for bare skin.
case Body.Heavy:W(rig.torso,0,.40f,f-.035f,d.chest*.72f,.30f,.10f,.73f,d.face==Face.Orc?skin:metal);W(rig.torso,-d.chest*.51f,.60f,0,.35f,.24f,d.depth+.08f,.66f,metal,0,0,13);W(rig.torso,d.chest*.47f,.59f,0,.28f,.18f,d.depth,.75f,coat,0,0,-10);Drape("heavy_front",rig.hips,0,-.015f,.21f,d.waist*.74f,.27f,dark,0,.35f);break;
// Fur bodies get a ruff over the shoulders plus paired shoulder and hip tufts tilted outward by
// ±18 and ±12 degrees, and an exposed skin chest patch.
case Body.Fur:W(rig.torso,0,.58f,.03f,d.chest*1.04f,.23f,d.depth*1.04f,.83f,coat);for(int s=-1;s<=1;s+=2){W(rig.torso,s*d.chest*.40f,.44f,f*.67f,.24f,.26f,.15f,.32f,coat,0,0,s*18);W(rig.torso,s*d.waist*.35f,.09f,.13f,.23f,.23f,.19f,.35f,coat,0,0,s*12);}B(rig.torso,0,.39f,f+.018f,d.chest*.47f,.23f,.05f,skin);break;
// Crag bodies are built from offset, rotated slabs instead of a symmetric plate, with a thin trim
// crack across the chest and a skin lower mass.
case Body.Crag:W(rig.torso,-.10f,.50f,f*.45f,d.chest*.62f,.27f,d.depth*.68f,.71f,skin,0,0,5);W(rig.torso,d.chest*.43f,.56f,0,.35f,.30f,d.depth*.92f,.43f,coat,0,0,-17);W(rig.torso,-d.chest*.48f,.59f,-.01f,.39f,.25f,d.depth*.9f,.56f,skin,0,0,14);B(rig.torso,.04f,.40f,f+.01f,.045f,.29f,.025f,trim,0,0,-10);W(rig.torso,0,.11f,.03f,d.waist+.04f,.21f,d.depth*.88f,.87f,skin);break;
// Robe and Lanky bodies add two front panels and a wider back panel, so three cloth joints with
// different sway values (.9, 1.1, .65).
case Body.Robe:case Body.Lanky:W(rig.torso,0,.57f,.015f,d.chest+.07f,.14f,d.depth+.09f,.78f,dark);B(rig.torso,0,.39f,f+.02f,d.chest*.33f,.34f,.04f,trim);Drape("robe_left",rig.hips,-d.waist*.32f,-.005f,.07f,d.waist*.67f,.58f,coat,-6,.9f);Drape("robe_right",rig.hips,d.waist*.32f,-.005f,.07f,d.waist*.67f,.58f,coat,6,1.1f);Drape("robe_back",rig.hips,0,0,-.16f,d.waist*1.17f,.6f,dark,0,.65f);break;
// Martial bodies wear a diagonal sash and a single right shoulder wedge, plus one sash drape on
// the hips.
case Body.Martial:B(rig.torso,-.07f,.43f,f+.016f,d.chest*.78f,.13f,.055f,trim,0,0,-25);Drape("martial_sash",rig.hips,-.12f,0,.18f,.12f,.38f,trim,9,1.2f);W(rig.torso,.2f,.55f,-.03f,.2f,.14f,.3f,.67f,dark,0,0,-18);break;
// Puppet bodies get crossed metal bars on the chest and two coat pauldrons.
case Body.Puppet:B(rig.torso,0,.43f,f+.035f,d.chest*.72f,.065f,.06f,metal);B(rig.torso,0,.42f,f+.045f,.07f,.31f,.065f,metal);for(int s=-1;s<=1;s+=2)W(rig.torso,s*.31f,.59f,0,.26f,.17f,.34f,.75f,coat,0,0,-s*9);break;
// Scout and Raider bodies get a strap rotated 30 degrees, a left-only shoulder piece and one coat
// tail that hangs behind the hips.
case Body.Scout:case Body.Raider:B(rig.torso,0,.41f,f+.022f,.105f,.48f,.04f,dark,0,0,30);W(rig.torso,-d.chest*.49f,.56f,-.01f,.23f,.14f,d.depth+.05f,.72f,dark,0,0,12);Drape("coat_tail",rig.hips,-.12f,-.015f,-.15f,d.waist*.85f,.34f,coat,8,.8f);break;}}
/// <summary>
/// Builds one arm out of two pivots that both hang directly under the arm bone, so the elbow pivot
/// is not a child of the upper one. Their link is the Chain recorded at the end, which the body rig
/// uses. upperLength .255 equals the drop from .035 to .29. lowerLength .28 matches the
/// hinge-to-end distance, √(.28²+.02²)≈.281.
/// </summary>
void BuildArm(Transform arm, int side){
 // Shoulder and bicep share the same root as the forearm. Swinging limbs never
 // exposes a seam while following the ordinary humanoid hierarchy.
 bool tall=d.body==Body.Martial||d.body==Body.Heavy||d.body==Body.Fur||d.body==Body.Crag||d.face==Face.Imp||d.face==Face.Mantis;
 var upper=P(side<0?"upper_arm_left":"upper_arm_right",arm,0,-.035f,0);
 var elbow=P(side<0?"elbow_left":"elbow_right",arm,0,-.29f,0);
 W(upper,0,-.1275f,0,d.arm,.255f,d.arm*1.12f,.92f,tall?skin:coat);
 B(elbow,0,0,0,d.arm*.87f,.095f,d.arm*.99f,d.body==Body.Puppet?metal:dark);
 W(elbow,0,-.14f,.01f,d.arm*.83f,.28f,d.arm*.95f,1.06f,d.body==Body.Fur?coat:dark);
 B(elbow,0,-.13f,.065f,d.arm*.98f,.14f,.055f,d.body==Body.Plate||d.body==Body.Puppet?metal:trim);
 // Palms never shrink below .15. Example: Scout arm .15 gives max(.15, .1365) = .15, while Brute
 // arm .29 gives .2639.
 float palmWidth=Mathf.Max(.15f,d.arm*.91f);
 // Only the GoblinArcher and Corsair get a separate palm pivot. Build counts the left palm as two
 // extra bones and passes both palms to MobWeaponFit, which receives null for every other kind.
 if(enemy.kind==EnemyKind.GoblinArcher||enemy.kind==EnemyKind.Corsair){
  var palm=P(side<0?"bow_palm_left":"bow_palm_right",arm,0,-.575f,.02f);
  B(palm,0,0,0,palmWidth,.14f,palmWidth*.97f,skin);
  body.bowSource=rig;
  if(side<0)body.bowPalmLeft=palm;else body.bowPalmRight=palm;
 }else{
  // For other kinds the palm is fixed to the arm bone itself, so it does not follow the elbow
  // pivot.
  B(arm,0,-.575f,.02f,palmWidth,.14f,palmWidth*.97f,skin);
 }
 // Heavy and Crag bodies get a knuckle guard on the arm bone: coat-coloured for Crag, metal for
 // Heavy.
 if(d.body==Body.Heavy||d.body==Body.Crag)B(arm,0,-.56f,.104f,palmWidth*1.02f,.085f,.06f,d.body==Body.Crag?coat:metal);
 // Flexibility is .45 for Crag and .72 for Plate; every other body uses 1.
 chains.Add(new MobHumanoidBodyRig.Chain{upper=upper,lower=elbow,start=new Vector3(0,-.035f,0)*s,hinge=new Vector3(0,-.29f,0)*s,end=new Vector3(0,-.57f,.02f)*s,upperLength=.255f*s,lowerLength=.28f*s,side=side,leg=false,flexibility=d.body==Body.Crag?.45f:d.body==Body.Plate?.72f:1});
}
/// <summary>
/// Builds a leg on the same two-sibling-pivot pattern as BuildArm. The thigh length .325 is .36
/// minus .035, and the shin length .34 is exactly the drop from the hinge at -.36 to the end at -.7
/// at the same depth. Plate legs use flexibility .70, slightly stiffer than Plate arms at .72.
/// </summary>
void BuildLeg(Transform leg, int side){
 // The thigh and shin are joined into one hip/knee chain.
 var thigh=P(side<0?"thigh_left":"thigh_right",leg,0,-.035f,0);
 var knee=P(side<0?"knee_left":"knee_right",leg,0,-.36f,.015f);
 W(thigh,0,-.1625f,0,d.leg,.325f,d.leg*1.16f,.94f,d.body==Body.Fur?coat:dark);
 B(knee,0,0,0,d.leg*.88f,.095f,d.leg*1.02f,d.body==Body.Puppet?metal:dark);
 W(knee,0,-.17f,0,d.leg*.83f,.34f,d.leg*.99f,1.04f,d.body==Body.Crag?skin:coat);
 // Plate, Puppet and Heavy bodies get a metal knee plate pushed forward to z .12 on the knee
 // pivot.
 if(d.body==Body.Plate||d.body==Body.Puppet||d.body==Body.Heavy)W(knee,0,-.065f,.12f,d.leg*.9f,.17f,.08f,.69f,metal,0,0,0);
 // Feet never go below .21 wide. Example: Scout leg .18 gives max(.21, .2016) = .21.
 float foot=Mathf.Max(.21f,d.leg*1.12f);
 // Both foot pieces are children of the leg bone, not the knee pivot, so turning the knee pivot
 // leaves them in place.
 B(leg,0,-.735f,.075f,foot,.09f,.33f,d.body==Body.Fur?skin:dark,0,0,0);
 B(leg,0,-.78f,.05f,foot+.02f,.04f,.36f,d.body==Body.Crag?coat:dark);
 chains.Add(new MobHumanoidBodyRig.Chain{upper=thigh,lower=knee,start=new Vector3(0,-.035f,0)*s,hinge=new Vector3(0,-.36f,.015f)*s,end=new Vector3(0,-.7f,.015f)*s,upperLength=.325f*s,lowerLength=.34f*s,side=side,leg=true,flexibility=d.body==Body.Crag?.45f:d.body==Body.Plate?.70f:1});
}
// --- Reusable, non-colliding expressive pieces ---
void Eyes(float separation,float height,float front,bool narrow=false,Material material=null){
 for(int s=-1;s<=1;s+=2)B(rig.head,s*separation,height,front,.055f,narrow?.035f:.075f,.025f,material?material:eye);
}
/// <summary>
/// Ears sit .035 outside half the head width and tilt ±60 degrees, so their spread grows with
/// headWidth.
/// </summary>
void Ears(Material material,float spread=.13f,float height=.24f){
 for(int s=-1;s<=1;s+=2)W(rig.head,s*(d.headWidth*.5f+.035f),height,0,spread,.18f,.13f,.08f,material,0,0,-s*60);
}
/// <summary>
/// The horn base rises with height: y = .4 + height×.32. Horns always pass silhouette=true. For the
/// Imp's ink horns the depth is exactly .075, which fails OutlineFor's strict &gt; .075 test, so
/// this flag is what keeps their outline.
/// </summary>
void Horns(Material material,float width=.07f,float height=.23f,float x=.2f){
 for(int s=-1;s<=1;s+=2)W(rig.head,s*x,.4f+height*.32f,-.025f,width,height,width,.12f,material,0,0,-s*25,true);
}
/// <summary>
/// A crown slab sits just above headHeight, and two side panels run the full head height at half
/// its level. A front collar closes the lower face. All widths follow headWidth.
/// </summary>
void Hood(Material m, float tall=.08f){
 B(rig.head,0,d.headHeight+.015f,-.025f,d.headWidth+.11f,tall,.43f,m);
 for(int s=-1;s<=1;s+=2){W(rig.head,s*(d.headWidth*.5f+.018f),d.headHeight*.54f,-.055f,.095f,d.headHeight,.39f,1.02f,m);}
 B(rig.head,0,.065f,.17f,d.headWidth+.08f,.13f,.13f,m);
}
/// <summary>
/// Front face plate, .88 of the head width.
/// </summary>
void Mask(Material m,float height=.25f,float front=.22f){W(rig.head,0,.2f,front,d.headWidth*.88f,height,.09f,.92f,m);}
/// <summary>
/// Creates the jaw pivot below the face, puts a wedge on it and remembers the opening angle. Build
/// copies jaw and jawOpen to the body rig, and each Face case calls this at most once. Teeth added
/// later to the jaw transform move with it.
/// </summary>
void Jaw(Material m,float width,float depth,float opening){jaw=P("jaw",rig.head,0,.105f,.09f);W(jaw,0,-.015f,depth*.3f,width,.105f,depth,.86f,m);jawOpen=opening;}
/// <summary>
/// A thin ridge along the top of the head, tilted back 12 degrees, that rises with its height.
/// </summary>
void Crest(Material m,float height=.2f){W(rig.head,0,.44f+height*.35f,-.015f,.075f,height,.31f,.08f,m,-12,0,0);}
/// <summary>
/// The base skull is one wedge of headWidth by headHeight centred at 53% of the height. Each face
/// then adds features on top, with some replacing the silhouette by larger shells.
/// </summary>
void BuildHead(){
 float w=d.headWidth,h=d.headHeight;W(rig.head,0,h*.53f,-.01f,w,h,.36f,.97f,skin);
 switch(d.face){
 // The tusks are parented to jaw, so they drop with it when the jaw opens.
 case Face.Goblin:Ears(skin,.19f);Jaw(skin,w*.84f,.23f,13);B(rig.head,0,.17f,.215f,.15f,.10f,.13f,skin);Eyes(w*.22f,.26f,.185f,true,ink);B(rig.head,0,.345f,.17f,w*.88f,.065f,.06f,dark,0,0,-4);for(int s=-1;s<=1;s+=2)W(jaw,s*w*.29f,.035f,.13f,.037f,.09f,.04f,.12f,ivory,0,0,-s*9);break;
 case Face.Orc:Ears(skin,.14f);Jaw(skin,w*.94f,.25f,19);B(rig.head,0,.19f,.225f,.19f,.11f,.11f,skin);Eyes(.13f,.285f,.185f,true,ink);for(int s=-1;s<=1;s+=2){B(rig.head,s*.13f,.34f,.185f,.19f,.085f,.08f,dark,0,0,-s*13);W(jaw,s*.16f,.07f,.15f,.075f,.2f,.075f,.16f,ivory,-15,0,-s*10);}break;
 // Gold-alloy visors get a taller crest (.26 against .20); GildedLancer is the gold one and
 // Rimeguard the steel one.
 case Face.Visor:W(rig.head,0,.26f,-.015f,w+.09f,h+.08f,.43f,.92f,metal);B(rig.head,0,.24f,.217f,w*.91f,.075f,.026f,ink);Eyes(.105f,.24f,.235f,true);B(rig.head,0,.13f,.23f,.07f,.20f,.055f,metal);Crest(trim,d.alloy=="gold"?.26f:.20f);break;
 case Face.Yeti:W(rig.head,0,.36f,-.045f,w+.13f,.27f,.43f,.85f,coat);W(rig.head,0,.23f,.18f,w*.74f,.24f,.12f,.85f,skin);Jaw(skin,w*.8f,.28f,24);Eyes(.125f,.285f,.25f,true,ink);B(rig.head,0,.20f,.285f,.13f,.095f,.075f,dark);for(int s=-1;s<=1;s+=2){W(rig.head,s*.29f,.18f,.02f,.17f,.32f,.25f,.20f,coat,0,0,s*11);W(jaw,s*.19f,.065f,.17f,.075f,.21f,.08f,.12f,ivory,-10,0,-s*13);}break;
 case Face.Crag:W(rig.head,-.04f,.27f,-.005f,w+.045f,h,.40f,.86f,coat,0,0,4);B(rig.head,-.03f,.315f,.205f,w*.98f,.13f,.10f,skin,0,0,-4);B(rig.head,.025f,.22f,.222f,w*.62f,.06f,.025f,ink);B(rig.head,.025f,.22f,.24f,w*.4f,.035f,.025f,eye);W(rig.head,0,.09f,.13f,w*.78f,.15f,.21f,.74f,skin);break;
 case Face.Shade:Hood(dark);Mask(skin,.28f,.22f);Eyes(.085f,.27f,.276f,true,ink);B(rig.head,0,.18f,.28f,.025f,.14f,.025f,trim);break;
 case Face.Imp:Ears(skin,.17f);Horns(ink,.075f,.25f,.18f);Jaw(skin,w*.82f,.23f,26);Eyes(.12f,.25f,.19f,true);B(rig.head,0,.17f,.225f,.1f,.065f,.09f,skin);for(int s=-1;s<=1;s+=2)W(jaw,s*.105f,.025f,.14f,.035f,.09f,.035f,.1f,ivory);break;
 // Creates its own wood and cloth materials here instead of using the shared ones, and it has no
 // Jaw call.
 case Face.Mushroom:Ears(skin,.11f);Eyes(.09f,.255f,.19f,true,ink);W(rig.head,0,.065f,.19f,.27f,.23f,.16f,.38f,Art.Mat("wood",d.dark));W(rig.head,0,.48f,0,.88f,.19f,.73f,.60f,Art.Mat("cloth",Art.Hex("b85b47")));B(rig.head,0,.385f,0,.83f,.045f,.67f,ivory);B(rig.head,-.2f,.57f,.1f,.13f,.035f,.12f,ivory);B(rig.head,.18f,.55f,.17f,.09f,.035f,.1f,ivory);break;
 case Face.Wrap:Hood(coat,.075f);Eyes(.085f,.27f,.19f,true,ink);B(rig.head,0,.13f,.21f,w+.04f,.17f,.11f,trim,0,0,-3);B(rig.head,0,.36f,.18f,w+.055f,.065f,.075f,coat,0,0,4);break;
 // Five rays for i = -2..2. Each step out drops .03 and tilts -i×18 degrees. Example: i=2 gives x
 // .26, y .47, tilt -36.
 case Face.Sun:Eyes(.09f,.27f,.19f,false,ink);Jaw(ivory,.29f,.17f,12);B(rig.head,0,.40f,0,w+.08f,.075f,.42f,metal);for(int i=-2;i<=2;i++)W(rig.head,i*.13f,.53f-Mathf.Abs(i)*.03f,-.09f,.065f,.23f,.055f,.1f,metal,0,0,-i*18);break;
 // Eyes come last here, at front .30, so they sit in front of the mask that starts at .2.
 case Face.Oni:Mask(Art.Mat("leather",Art.Hex("bc4b43")),.38f,.2f); Horns(ivory,.105f,.3f,.23f);Jaw(skin,w*.83f,.22f,23);B(rig.head,0,.25f,.29f,.105f,.16f,.10f,skin,12,0,0);for(int s=-1;s<=1;s+=2){B(rig.head,s*.14f,.32f,.263f,.19f,.07f,.07f,ink,0,0,-s*19);W(jaw,s*.16f,.055f,.13f,.065f,.17f,.06f,.08f,ivory,-8,0,-s*12);}Eyes(.14f,.28f,.30f,true);break;
 case Face.Monk:Eyes(.09f,.25f,.19f,true,ink);B(rig.head,0,.34f,.185f,.30f,.045f,.03f,trim);B(rig.head,0,.17f,.196f,.06f,.07f,.035f,skin);break;
 case Face.Skull:W(rig.head,0,.3f,.08f,w*.92f,.3f,.28f,.9f,ivory);for(int s=-1;s<=1;s+=2)B(rig.head,s*.105f,.29f,.23f,.12f,.105f,.035f,ink,0,0,-s*8);Eyes(.105f,.29f,.255f,true);W(rig.head,0,.205f,.24f,.065f,.09f,.035f,.1f,ink);Jaw(ivory,w*.7f,.2f,18);B(jaw,0,0.005f,.105f,.22f,.025f,.02f,ink);break;
 // Both hair streams share the name "hair_stream" and hang from the head, so they sway with head
 // motion and count as two cloth joints.
 case Face.Banshee:Hood(coat,.09f);Eyes(.08f,.31f,.19f,false,ink);Jaw(skin,.24f,.17f,38);B(rig.head,0,.17f,.19f,.1f,.13f,.03f,ink);for(int s=-1;s<=1;s+=2)Drape("hair_stream",rig.head,s*.23f,.37f,-.1f,.12f,.65f,ivory,s*10,1.3f);break;
 case Face.BoneMask:Hood(dark);Mask(ivory,.3f,.22f);Eyes(.095f,.27f,.275f,true,ink);W(rig.head,0,.16f,.29f,.12f,.2f,.16f,.30f,ivory,-20);break;
 case Face.Steppe:Eyes(.095f,.265f,.19f,true,ink);B(rig.head,0,.38f,0,w+.13f,.11f,.45f,Art.Mat("fur",Art.Hex("b6a28a")));W(rig.head,0,.49f,-.03f,w,.17f,.37f,.70f,coat);Crest(dark,.26f);B(rig.head,0,.105f,.16f,.25f,.09f,.13f,dark);break;
 case Face.Rune:Hood(coat,.10f);Eyes(.09f,.28f,.19f,true,ink);B(rig.head,.095f,.28f,.218f,.125f,.125f,.055f,metal);B(rig.head,.095f,.28f,.25f,.078f,.078f,.025f,eye);B(rig.head,0,.09f,.20f,.24f,.13f,.10f,ivory);break;
 case Face.Seraph:W(rig.head,0,.27f,0,w+.06f,h+.06f,.40f,.88f,metal);Mask(ivory,.28f,.22f);Eyes(.09f,.275f,.275f,true);for(int s=-1;s<=1;s+=2)W(rig.head,s*.23f,.39f,0,.13f,.27f,.12f,.08f,ivory,0,0,-s*32);B(rig.head,0,.58f,-.07f,.38f,.04f,.055f,metal);break;
 case Face.Penitent:W(rig.head,0,.42f,-.025f,w+.08f,.55f,.42f,.07f,coat);B(rig.head,0,.245f,.218f,.24f,.075f,.035f,dark);Eyes(.075f,.245f,.24f,true);B(rig.head,0,.15f,.22f,.035f,.12f,.035f,trim);break;
 case Face.Oracle:Hood(coat,.16f);Eyes(.085f,.29f,.19f,true,ink);B(rig.head,0,.215f,.22f,w*.96f,.16f,.065f,dark);B(rig.head,0,.38f,.205f,w+.07f,.055f,.05f,metal);for(int s=-1;s<=1;s+=2)B(rig.head,s*.23f,.23f,.19f,.035f,.29f,.035f,metal);break;
 case Face.Dragon:W(rig.head,0,.23f,.16f,w*.94f,.24f,.43f,.85f,skin);Jaw(skin,w*.85f,.37f,23);Eyes(.17f,.32f,.245f,true);Horns(ivory,.11f,.23f,.24f);for(int s=-1;s<=1;s+=2)B(rig.head,s*.17f,.37f,.2f,.24f,.07f,.12f,dark,0,0,-s*9);break;
 case Face.Cult:Hood(coat,.11f);Mask(ivory,.31f,.22f);W(rig.head,0,.2f,.31f,.21f,.15f,.21f,.69f,ivory);Eyes(.11f,.30f,.275f,true,ink);Horns(dark,.06f,.19f,.18f);break;
 case Face.Forge:W(rig.head,0,.265f,-.015f,w+.1f,h+.065f,.44f,.94f,metal);B(rig.head,0,.25f,.225f,w*.89f,.09f,.025f,ink);B(rig.head,0,.25f,.245f,w*.63f,.035f,.025f,eye);B(rig.head,0,.115f,.23f,w*.62f,.14f,.07f,dark);for(int i=-1;i<=1;i++)B(rig.head,i*.075f,.12f,.275f,.024f,.11f,.025f,metal);B(rig.head,0,.48f,0,.22f,.08f,.32f,metal);break;
 case Face.Slag:Hood(dark,.11f);Mask(metal,.31f,.22f);Eyes(.105f,.295f,.275f,true);B(rig.head,0,.14f,.30f,.18f,.16f,.12f,dark);for(int i=-1;i<=1;i++)B(rig.head,i*.055f,.14f,.367f,.022f,.11f,.025f,metal);break;
 case Face.Echo:W(rig.head,0,.24f,-.015f,w+.04f,h,.40f,.92f,dark);Mask(metal,.29f,.22f);Eyes(.085f,.275f,.275f,true);B(rig.head,.06f,.23f,.28f,.045f,.27f,.035f,trim,0,0,-15);break;
 case Face.Jester:Mask(ivory,.34f,.22f);Eyes(.1f,.27f,.275f,true,ink);Jaw(ivory,.29f,.18f,20);B(jaw,0,.015f,.11f,.21f,.025f,.025f,ink,0,0,8);for(int s=-1;s<=1;s+=2){W(rig.head,s*.21f,.49f,0,.2f,.31f,.21f,.25f,s<0?coat:trim,0,0,-s*40);B(rig.head,s*.34f,.48f,0,.085f,.085f,.085f,metal);}break;
 case Face.Puppet:B(rig.head,0,.25f,.18f,w*.86f,.29f,.055f,coat);Eyes(.105f,.28f,.225f,false,ink);Jaw(skin,w*.84f,.20f,24);B(rig.head,0,.11f,.21f,w*.89f,.028f,.035f,ink);B(rig.head,0,.44f,-.02f,w+.08f,.06f,.40f,metal);break;
 case Face.Puppeteer:Mask(ivory,.43f,.22f);Eyes(.085f,.31f,.275f,true,ink);B(rig.head,0,.19f,.27f,.045f,.12f,.04f,trim);B(rig.head,0,.54f,-.03f,w+.19f,.055f,.49f,dark);W(rig.head,0,.70f,-.03f,w*.91f,.30f,.35f,.89f,dark);B(rig.head,0,.585f,.15f,w*.92f,.055f,.045f,metal);break;
 // The base wedge is rotated 180 degrees about z, which flips its taper. The loop then adds
 // bulging eyes in the eye material, mandibles and antennae per side.
 case Face.Mantis:W(rig.head,0,.29f,.04f,w+.11f,.34f,.35f,.48f,coat,0,0,180);for(int s=-1;s<=1;s+=2){B(rig.head,s*.22f,.30f,.205f,.13f,.13f,.08f,eye,0,s*20,s*12);W(rig.head,s*.09f,.105f,.2f,.075f,.18f,.13f,.10f,dark,-20,0,-s*22);W(rig.head,s*.14f,.56f,0,.035f,.33f,.035f,.14f,dark,12,0,-s*16);}break;
 // Boxes rotated 45 degrees about z read as diamonds; the eye-material gem sits just in front of
 // the metal setting.
 case Face.Astral:Hood(dark,.13f);Mask(coat,.38f,.22f);B(rig.head,0,.295f,.278f,.19f,.19f,.06f,metal,0,0,45);B(rig.head,0,.295f,.315f,.11f,.11f,.025f,eye,0,0,45);B(rig.head,0,.135f,.275f,.035f,.10f,.035f,trim);for(int s=-1;s<=1;s+=2)B(rig.head,s*.28f,.41f,0,.04f,.43f,.045f,metal,0,0,-s*17);B(rig.head,0,.64f,0,.45f,.04f,.045f,metal);W(rig.head,0,.72f,0,.095f,.13f,.095f,.05f,eye);break;
 case Face.Siren:Eyes(.09f,.265f,.19f,true,ink);Ears(trim,.18f,.26f);Jaw(skin,.28f,.19f,28);W(rig.head,0,.41f,-.07f,w+.03f,.16f,.39f,.82f,coat);for(int i=-1;i<=1;i++)W(rig.head,i*.15f,.55f-Mathf.Abs(i)*.06f,-.04f,.065f,.25f,.06f,.12f,trim,0,0,-i*20);break;
 case Face.Corsair:Eyes(.09f,.265f,.19f,true,ink);B(rig.head,-.095f,.265f,.215f,.14f,.11f,.04f,dark);B(rig.head,0,.33f,.185f,w+.01f,.025f,.035f,dark,0,0,15);Jaw(dark,.29f,.19f,11);W(rig.head,0,.43f,0,w+.34f,.15f,.47f,.55f,dark);W(rig.head,0,.51f,-.05f,w*.94f,.19f,.34f,.68f,coat);B(rig.head,0,.425f,.24f,w*.7f,.035f,.04f,metal);B(rig.head,.27f,.18f,.04f,.065f,.10f,.04f,metal);break;}}
/// <summary>
/// Material helper: a positive glow makes the hex colour times glow the glow colour, and otherwise
/// passes null.
/// </summary>
Material M(string tex,string hex,float glow=0)=>Art.Mat(tex,Art.Hex(hex),glow>0?Art.Hex(hex)*glow:(Color?)null);
/// <summary>
/// Gold metal whose glow strength scales a fixed warm colour.
/// </summary>
Material Gold(float glow)=>Art.Metal("gold",Art.Hex("fff1c9"),Art.Hex("ffb43a")*glow);
/// <summary>
/// Records a limb chain like BuildArm does, but takes unscaled points and lengths, scales them here
/// and always uses flexibility 1.
/// </summary>
void Limb(Transform upper,Transform lower,int side,bool leg,Vector3 start,Vector3 hinge,Vector3 end,float upperLength,float lowerLength){chains.Add(new MobHumanoidBodyRig.Chain{upper=upper,lower=lower,start=start*s,hinge=hinge*s,end=end*s,upperLength=upperLength*s,lowerLength=lowerLength*s,side=side,leg=leg,flexibility=1});}
/// <summary>
/// Registers an existing transform as cloth with an explicit side, where Drape derives the side
/// from x.
/// </summary>
void Sway(Transform joint,float side,float swing){cloth.Add(new MobHumanoidBodyRig.Cloth{joint=joint,rest=joint.localRotation,side=side,swing=swing});}
/// <summary>
/// Complete build for Vagrant that replaces trunk, arms, legs, head, identity and rare overlays. It
/// ignores the Design colours and uses its own materials. The locals skin, dark and cloth hide the
/// fields of the same names, but Drape and Sway still append to the cloth list field. It produces
/// four limb chains, three cloth joints and a jaw.
/// </summary>
void BuildTreasureGoblin(){
 // Rich-green goblin palette, sculpted with articulated limbs.
 var skin=M("skin","93b84a");var skinLite=M("skin","a7c95d");var skinDark=M("skin","678a33");var nose=M("skin","c27b66");
 var leather=M("leather","7d5cb8");var leatherDark=M("leather","4c3878");var purple=M("cloth","5a3d8e");
 var cloth=M("cloth","3b3152");var cream=M("cloth","ddcda2");var brown=M("leather","5b3c2a");var burlap=M("cloth","b38b58");
 var burlapDark=M("cloth","8c6a40");var broth=M("cloth","765f93");var cookscroll=M("cloth","e0c88c");
 var fang=M("white","f0e2b4");var gold=Gold(.22f);var bright=Gold(.55f);
 var crystalB=M("ice","b48cff",.8f);var tooth=M("white","f3e9c8");
 var coin=M("white","ffe25a",.5f);var dark=M("white","221a2b");
 // Slight spread stance: readable, springy, not cartoon-dumpy.
 rig.armL.localPosition=new Vector3(-.30f,.50f,.03f)*s;rig.armR.localPosition=new Vector3(.30f,.50f,.03f)*s;
 // Chest, small belly, and a side-slung satchel so the head and weapons stay clear.
 W(rig.torso,0,.37f,.01f,.48f,.40f,.33f,.80f,leather,16,0,0);
 W(rig.torso,0,.16f,.06f,.36f,.20f,.26f,.86f,skinLite);
 W(rig.torso,0,.15f,.175f,.20f,.10f,.06f,.70f,skinLite,90,0,0);
 // x is the side. Each side gets a strap, a bright inner line, a cream shoulder band and a cream
 // front edge, all mirrored with small opposite z tilts.
 for(int x=-1;x<=1;x+=2){B(rig.torso,x*.125f,.38f,.155f,.23f,.37f,.07f,leather,16,0,-x*4);B(rig.torso,x*.022f,.38f,.19f,.022f,.35f,.02f,bright,16,0,-x*4);
  B(rig.torso,x*.15f,.585f,-.05f,.075f,.05f,.36f,cream,16);B(rig.torso,x*.15f,.39f,.215f,.065f,.36f,.035f,cream,16,0,x*4);}
 // Three buttons step down .09 and move forward .026 for each step up, following the tilt.
 // Example: i=0 sits at y .50, z .257 and i=2 at y .32, z .205.
 for(int i=0;i<3;i++)B(rig.torso,-.06f,.50f-i*.09f,.205f+.026f*(2-i),.04f,.04f,.03f,bright,16);
 W(rig.torso,0,.575f,.02f,.34f,.08f,.28f,.78f,leatherDark);B(rig.torso,0,.64f,.03f,.14f,.07f,.14f,skin);
 B(rig.torso,0,.065f,.03f,.47f,.08f,.36f,brown);B(rig.torso,0,.065f,.215f,.11f,.09f,.025f,gold);B(rig.torso,0,.065f,.23f,.05f,.04f,.01f,burlapDark);
 // Right-hip pouch with a flap and a tilted bright clasp.
 B(rig.torso,.215f,-.005f,.12f,.12f,.13f,.1f,brown);B(rig.torso,.215f,.055f,.125f,.13f,.04f,.11f,leatherDark);B(rig.torso,.205f,.085f,.13f,.075f,.025f,.075f,bright,0,0,-15);
 B(rig.torso,0,-.035f,-.01f,.44f,.12f,.33f,cloth);
 // Builds one arm and one leg per side in a single pass. The variable torso holds this side's arm
 // bone.
 for(int ArmSide=-1;ArmSide<=1;ArmSide+=2){
  Transform torso=ArmSide<0?rig.armL:rig.armR;
  // Every arm is a shoulder tab, bicep, vambrace, cuff and bare palm.
  var upper=P(ArmSide<0?"upper_arm_left":"upper_arm_right",torso,0,-.035f,0);
  var elbow=P(ArmSide<0?"elbow_left":"elbow_right",torso,0,-.29f,0);
  // The shoulder tab sits on the arm bone itself, so it does not follow the upper-arm pivot.
  B(torso,0,-.02f,0,.16f,.1f,.16f,leather);
  W(upper,0,-.1275f,0,.115f,.255f,.12f,1.15f,skin);
  B(elbow,0,0,0,.105f,.08f,.11f,skin);
  W(elbow,0,-.14f,.01f,.12f,.28f,.12f,.78f,skin);
  B(elbow,0,-.18f,.01f,.145f,.11f,.145f,brown);
  B(torso,0,-.575f,.02f,.15f,.13f,.15f,skin);
  // The thumb is offset toward the body's midline by -ArmSide×.055.
  B(torso,-ArmSide*.055f,-.565f,.095f,.05f,.075f,.055f,skin);
  // Only the right hand carries a coin, tilted 20 degrees.
  if(ArmSide>0)B(torso,0,-.60f,.115f,.12f,.12f,.025f,bright,0,0,20);
  // Same chain geometry as BuildArm, so the body rig treats this arm like the standard ones.
  Limb(upper,elbow,ArmSide,false,new Vector3(0,-.035f,0),new Vector3(0,-.29f,0),new Vector3(0,-.57f,.02f),.255f,.28f);
  Transform leg=ArmSide<0?rig.legL:rig.legR;
  var thigh=P(ArmSide<0?"thigh_left":"thigh_right",leg,0,-.035f,0);
  var shin=P(ArmSide<0?"knee_left":"knee_right",leg,0,-.36f,.015f);
  W(thigh,0,-.135f,0,.25f,.27f,.27f,.80f,cloth);B(thigh,0,-.27f,0,.24f,.04f,.26f,leatherDark);
  B(shin,0,0,0,.10f,.07f,.11f,skin);W(shin,0,-.17f,0,.10f,.34f,.11f,1.15f,skin);B(shin,0,-.30f,0,.13f,.07f,.14f,cream);
  B(leg,0,-.745f,.05f,.17f,.08f,.30f,brown);B(leg,0,-.78f,.05f,.19f,.04f,.34f,leatherDark);
  // The toe cap is turned 90 degrees and a tip curls up at -25, with a bright bead at the end; all
  // of it sits on the leg bone.
  W(leg,0,-.75f,.27f,.13f,.15f,.07f,.40f,brown,90,0,0);W(leg,0,-.70f,.355f,.06f,.09f,.05f,.30f,brown,-25,0,0);
  B(leg,0,-.645f,.37f,.045f,.045f,.045f,bright);
  // Leg chain, matching BuildLeg's numbers but with flexibility 1 from Limb.
  Limb(thigh,shin,ArmSide,true,new Vector3(0,-.035f,0),new Vector3(0,-.36f,.015f),new Vector3(0,-.7f,.015f),.325f,.34f);}
 // Head and compact muzzle.
 W(rig.head,0,.235f,.06f,.58f,.40f,.48f,.82f,skin);W(rig.head,0,.465f,.045f,.46f,.07f,.38f,.70f,skin);
 W(rig.head,0,.515f,.04f,.30f,.04f,.24f,.60f,skin);W(rig.head,0,.075f,.135f,.52f,.16f,.40f,1.08f,skin);B(rig.head,0,-.005f,.2f,.24f,.06f,.16f,skin);
 B(rig.head,.11f,.5f,-.02f,.05f,.04f,.05f,skinDark);B(rig.head,-.06f,.49f,.11f,.04f,.03f,.04f,skinDark);
 // Per side: cheek, dark eye socket, a coin-material eye with a dark pupil and a tooth-coloured
 // highlight, and a brow tilted by side×16.
 for(int side=-1;side<=1;side+=2){
  B(rig.head,side*.235f,.15f,.24f,.12f,.1f,.12f,skin);B(rig.head,side*.125f,.25f,.288f,.18f,.14f,.02f,skinDark);
  B(rig.head,side*.125f,.25f,.30f,.15f,.11f,.025f,coin);B(rig.head,side*.125f+.032f,.244f,.315f,.05f,.065f,.02f,dark);
  B(rig.head,side*.125f+.016f,.268f,.325f,.022f,.022f,.01f,tooth);B(rig.head,side*.13f,.335f,.295f,.19f,.055f,.08f,skinDark,0,0,side*16);
  // Long ears angled back 24 degrees about y and splayed ±64 about z. The nose-material layer sits
  // slightly outboard of the skin layer as an inner ear.
  W(rig.head,side*.47f,.38f,-.065f,.19f,.46f,.075f,.10f,skin,0,side*24,-side*64);
  W(rig.head,side*.483f,.38f,-.036f,.11f,.32f,.03f,.12f,nose,0,side*24,-side*64);
  B(rig.head,side*.21f,.088f,.36f,.06f,.045f,.03f,dark,0,0,side*38);}
 B(rig.head,0,.215f,.355f,.1f,.2f,.1f,skin,-32);B(rig.head,0,.14f,.41f,.13f,.09f,.11f,skin);B(rig.head,0,.064f,.36f,.4f,.06f,.03f,dark);
 // Seven upper teeth for i = -3..3 at .05 spacing, fixed to the head, not the jaw.
 for(int i=-3;i<=3;i++)B(rig.head,i*.05f,.077f,.377f,.04f,.03f,.012f,tooth);
 // Sets the jaw pivot and opening directly instead of calling Jaw; only the two lower fangs below
 // are children of it.
 jaw=P("jaw",rig.head,0,.05f,.1f);jawOpen=16f;
 for(int side=-1;side<=1;side+=2)W(jaw,side*.12f,.022f,.272f,.045f,.07f,.03f,.2f,tooth);
 B(rig.head,-.36f,.24f,-.02f,.05f,.05f,.016f,gold);
 // Hood, fluttering tails, sack and clear spell silhouette.
 B(rig.head,0,.365f,.055f,.545f,.075f,.465f,purple);B(rig.head,0,.37f,.292f,.085f,.085f,.02f,bright);B(rig.head,0,.365f,-.185f,.11f,.10f,.08f,purple);
 Drape("bandana_tail_left",rig.head,-.03f,.355f,-.215f,.07f,.22f,purple,-16,1.5f);Drape("bandana_tail_right",rig.head,.04f,.355f,-.215f,.07f,.18f,purple,20,1.3f);
 // The sack pivot hangs behind the shoulders with a fixed tilt. Sway registers it as cloth with
 // side 0, and the body rig also gets the transform and its rest position separately.
 var sack=P("sack",rig.torso,0,.62f,-.2f);sack.localRotation=Quaternion.Euler(-7,0,-6);
 Sway(sack,0,.55f);body.sack=sack;body.sackRest=sack.localPosition;
 // Seven (y, half-width) points describing the sack's outline from bottom to top.
 float[] lobe={-.86f,.30f,-.74f,.46f,-.50f,.53f,-.10f,.53f,.12f,.46f,.30f,.30f,.40f,.17f};
 // Each step spans points i/2 and i/2+1, giving six slices, and each slice is two crossed wedges
 // of differing width and depth. The taper ratio xHi/xLo makes each slice meet the next. Example:
 // the first slice spans y -.86..-.74, centred at -.80 and .12 tall, with a .60-wide wedge
 // tapering ×1.53 and a .432-wide, .456-deep one.
 for(int i=0;i<12;i+=2){float yLo=lobe[i],xLo=lobe[i+1],yHi=lobe[i+2],xHi=lobe[i+3];W(sack,0,(yLo+yHi)*.5f,-.38f,xLo*2,yHi-yLo,xLo*1.1f,xHi/xLo,burlap);W(sack,0,(yLo+yHi)*.5f,-.38f,xLo*1.44f,yHi-yLo,xLo*1.52f,xHi/xLo,burlap);}          // swollen rope spans and heavy bulgy silhouette
 B(sack,.2f,-.38f,-.79f,.2f,.18f,.06f,burlap,4,0,10);B(sack,-.3f,-.58f,-.72f,.16f,.16f,.06f,burlap,-6,20,-8);B(sack,-.53f,-.16f,-.46f,.06f,.18f,.18f,burlap,0,-10,6);B(sack,.5f,.02f,-.30f,.06f,.15f,.16f,burlap,0,12,-10);
 // Six rope strands at 60-degree steps from 15 degrees, placed on an ellipse of radius .25 in x
 // and .2 in z around the sack centre and tilted outward by up to 40 degrees. Example: i=0 gives
 // x≈.065, z≈-.187.
 for(int i=0;i<6;i++){float a=i*60+15;W(sack,Mathf.Sin(a*Mathf.Deg2Rad)*.25f,.27f,-.38f+Mathf.Cos(a*Mathf.Deg2Rad)*.2f,.035f,.15f,.035f,.30f,burlapDark,Mathf.Cos(a*Mathf.Deg2Rad)*-40,0,Mathf.Sin(a*Mathf.Deg2Rad)*40);}W(sack,0,.44f,-.38f,.32f,.08f,.28f,.88f,burlap);B(sack,0,.455f,-.38f,.38f,.06f,.34f,cookscroll);
 B(sack,0,.455f,-.38f,.27f,.06f,.42f,cookscroll);B(sack,.12f,.43f,-.17f,.09f,.09f,.07f,cookscroll);
 B(sack,.16f,.34f,-.155f,.035f,.17f,.035f,cookscroll,0,0,12);B(sack,.08f,.355f,-.16f,.035f,.13f,.035f,cookscroll,0,0,-10);W(sack,0,.52f,-.38f,.30f,.08f,.27f,1.55f,burlap);
 // A gold heap on the sack mouth with scattered coins at varied tilts and one crystal.
 W(sack,0,.60f,-.38f,.44f,.11f,.38f,.42f,gold);B(sack,-.13f,.645f,-.31f,.11f,.025f,.11f,bright,20,0,15);B(sack,.11f,.65f,-.45f,.11f,.025f,.11f,bright,-15,30,-10);
 B(sack,.25f,.545f,-.25f,.09f,.025f,.09f,bright,55,0,-35);B(sack,-.24f,.55f,-.48f,.09f,.025f,.09f,bright,-50,20,30);B(sack,-.06f,.69f,-.45f,.09f,.13f,.09f,crystalB,0,45,18);
 B(sack,.12f,.655f,-.31f,.17f,.05f,.17f,gold,0,0,-18);
 // Three small bright spikes at .06 spacing, sharing the heap plate's -18 tilt.
 for(int i=-1;i<=1;i++)W(sack,.12f+i*.06f,.705f+i*.018f,-.31f,.035f,.08f,.035f,.10f,bright,0,0,-18);
 B(sack,-.17f,.69f,-.4f,.11f,.11f,.024f,bright,0,35,-12);B(sack,.05f,.7f,-.24f,.10f,.10f,.024f,bright,-10,-20,8);
 B(sack,.19f,.665f,-.47f,.10f,.10f,.024f,bright,8,60,16);B(sack,-.2f,-.26f,-.79f,.26f,.24f,.03f,broth,0,0,8);
 // Four small fang-material marks stepping .075 across the patch, each tilted 8 degrees like the
 // patch.
 for(int i=0;i<4;i++)B(sack,-.31f+i*.075f,-.125f+i*.0105f,-.808f,.018f,.05f,.01f,fang,0,0,8);
 B(sack,.545f,-.3f,-.38f,.02f,.22f,.2f,broth);B(sack,.22f,-.12f,-.79f,.17f,.05f,.02f,dark,0,0,-6);B(sack,.26f,-.165f,-.785f,.08f,.02f,.07f,bright,30,0,20);B(sack,.18f,-.17f,-.78f,.07f,.02f,.06f,bright,-20,0,-15);
 }
/// <summary>
/// Adds one kind's signature overlay after the head is built. front is half the torso depth plus
/// .05, just ahead of the chest face. Example: GoblinArcher depth .31 gives front .205, where the
/// quiver clasp goes; the quiver and arrows sit behind at z≈-.30.
/// </summary>
void BuildIdentity(){float front=d.depth*.5f+.05f;switch(enemy.kind){case EnemyKind.GoblinArcher:W(rig.torso,.17f,.41f,-.30f,.19f,.46f,.18f,.85f,dark,0,0,-18);for(int i=0;i<3;i++)B(rig.torso,.08f+i*.055f,.73f,-.34f,.04f,.19f,.045f,ivory,0,0,-18);B(rig.torso,.13f,.39f,front,.08f,.09f,.045f,metal);break;
// Three ink bombs with trim fuses that fan out by -i×15 degrees, on a dark back pack.
case EnemyKind.GoblinBomber:W(rig.torso,0,.36f,-.33f,.48f,.48f,.30f,.85f,dark);for(int i=-1;i<=1;i++){W(rig.torso,i*.16f,.45f,-.51f,.15f,.22f,.17f,.72f,ink);B(rig.torso,i*.16f,.59f,-.51f,.025f,.09f,.025f,trim,0,0,-i*15);}B(rig.torso,0,.66f,-.32f,.39f,.09f,.13f,trim);break;
case EnemyKind.Brute:B(rig.torso,.17f,.42f,front,.20f,.23f,.09f,metal,0,0,-12);for(int i=0;i<3;i++)B(rig.torso,-.15f+i*.13f,.07f,front,.08f,.12f,.05f,ivory,0,0,(i-1)*9);break;
case EnemyKind.GlacierGolem:for(int i=-1;i<=1;i++)W(rig.torso,i*.23f,.78f-Mathf.Abs(i)*.06f,-.25f,.14f,.46f,.15f,.08f,skin,-25,0,-i*18);B(rig.torso,0,.39f,front,.15f,.15f,.04f,eye,0,0,45);break;
case EnemyKind.Rimeguard:B(rig.torso,0,.59f,.1f,.54f,.09f,.35f,Art.Mat("fur",Art.Hex("d6e2e5")));W(rig.torso,0,.43f,front+.05f,.15f,.23f,.06f,.10f,eye);break;
// Three ivory claws per hand, placed on the arm bone so they follow it but not the elbow pivot.
case EnemyKind.Yeti:for(int s=-1;s<=1;s+=2){var arm=s<0?rig.armL:rig.armR;for(int i=-1;i<=1;i++)W(arm,i*.075f,-.63f,.12f,.045f,.15f,.065f,.12f,ivory,-32);}break;
case EnemyKind.ObsidianBrute:Horns(coat,.13f,.22f,.23f);W(rig.torso,0,.50f,-.32f,.2f,.38f,.2f,.07f,skin,-25);B(rig.torso,-.14f,.27f,front,.23f,.035f,.03f,trim,0,0,22);break;
// A single shroud drape on the torso; it counts as one cloth joint.
case EnemyKind.Wraith:Drape("wraith_shroud",rig.torso,.07f,.55f,-.19f,.31f,.74f,dark,-12,1.25f);break;
case EnemyKind.FireImp:for(int s=-1;s<=1;s+=2)W(rig.torso,s*.33f,.42f,-.22f,.37f,.36f,.06f,.10f,coat,0,0,-s*50);Drape("imp_tail",rig.hips,0,.05f,-.2f,.07f,.5f,dark,0,1.5f);break;
case EnemyKind.Shaman:B(rig.torso,0,.49f,front,.16f,.17f,.07f,Art.Mat("wood",Art.Hex("a18958")),0,0,45);B(rig.torso,.26f,.16f,.1f,.15f,.21f,.15f,dark);break;
// Two coat tails on the hips, mirrored with ±10-degree spread, plus three buttons climbing
// diagonally.
case EnemyKind.Corsair:Drape("sailor_coat_left",rig.hips,-.22f,.01f,-.07f,.24f,.42f,coat,-10,.7f);Drape("sailor_coat_right",rig.hips,.22f,.01f,-.07f,.24f,.42f,coat,10,.7f);for(int i=0;i<3;i++)B(rig.torso,-.12f+i*.09f,.32f+i*.06f,front,.045f,.11f,.05f,metal,0,0,-28);break;
// Expanded roster costumes. Shared dress is intentionally subordinate to identity cues,
// so overlays add silhouette while preserving one coherent civilization-scale design.
case EnemyKind.DuneStalker:Drape("dune_scarf",rig.torso,.11f,.61f,-.19f,.17f,.68f,trim,-18,1.45f);W(rig.torso,.24f,.59f,0,.23f,.14f,.35f,.65f,metal,0,0,-15);break;
case EnemyKind.GildedLancer:B(rig.torso,0,.44f,front+.065f,.19f,.19f,.055f,trim,0,0,45);Drape("lancer_cape",rig.torso,0,.59f,-.23f,.45f,.77f,trim,0,.75f);break;
case EnemyKind.SunPriest:B(rig.torso,0,.45f,front,.2f,.2f,.065f,metal,0,0,45);B(rig.torso,0,.45f,front+.040f,.1f,.1f,.035f,eye,0,0,45);break;
case EnemyKind.OniWarden:for(int s=-1;s<=1;s+=2){B(rig.torso,s*.26f,.43f,front,.22f,.065f,.07f,metal,0,0,-s*8);W(rig.torso,s*.30f,.28f,front-.03f,.25f,.15f,.12f,.76f,coat);}break;
case EnemyKind.InkShade:Drape("ink_mantle",rig.torso,-.1f,.55f,-.18f,.41f,.68f,dark,18,1.35f);B(rig.torso,.16f,.44f,front,.08f,.12f,.04f,trim,0,0,45);break;
// The trim box is on hips, not torso, so this sash follows the hip bone.
case EnemyKind.MirrorMonk:B(rig.torso,0,.47f,front,.18f,.18f,.045f,metal,0,0,45);B(rig.torso,0,.47f,front+.027f,.11f,.11f,.025f,Art.Metal("steel",Color.white),0,0,45);B(rig.hips,0,-.10f,.13f,.47f,.11f,.20f,trim);break;
case EnemyKind.GraveKnight:for(int i=0;i<3;i++)B(rig.torso,0,.31f+i*.07f,front+.06f,.37f,.035f,.04f,ivory,0,0,(i-1)*3);B(rig.torso,0,.43f,front+.075f,.045f,.30f,.035f,ivory);break;
case EnemyKind.Banshee:B(rig.torso,0,.50f,front,.17f,.09f,.055f,ivory);break;
case EnemyKind.Soulbinder:for(int s=-1;s<=1;s+=2)B(rig.torso,s*.13f,.40f,front,.055f,.3f,.06f,ivory,0,0,-s*20);W(rig.torso,0,.37f,-.3f,.28f,.39f,.24f,.75f,ivory);B(rig.torso,0,.37f,-.435f,.14f,.12f,.035f,eye);break;
// Puts a fur tuft on the head as well as the torso.
case EnemyKind.StoneGiant:W(rig.torso,-.25f,.56f,-.18f,.42f,.19f,.31f,.67f,Art.Mat("fur",Art.Hex("6f8559")));B(rig.head,-.19f,.41f,-.12f,.27f,.06f,.22f,Art.Mat("fur",Art.Hex("768f61")));B(rig.torso,.16f,.28f,front,.045f,.16f,.035f,eye,0,0,25);break;
case EnemyKind.SteppeLancer:Drape("riding_coat_left",rig.hips,-.21f,0,0,.23f,.43f,coat,-12,.8f);Drape("riding_coat_right",rig.hips,.21f,0,0,.23f,.43f,coat,12,.8f);B(rig.torso,.12f,.41f,front,.065f,.33f,.05f,metal,0,0,-24);break;
case EnemyKind.Runeweaver:B(rig.torso,0,.45f,front+.04f,.20f,.035f,.035f,metal);B(rig.torso,-.065f,.37f,front+.04f,.035f,.17f,.035f,metal);B(rig.torso,.065f,.35f,front+.04f,.035f,.12f,.035f,metal);break;
case EnemyKind.SeraphKnight:for(int s=-1;s<=1;s+=2)W(rig.torso,s*.48f,.65f,-.05f,.19f,.35f,.22f,.15f,ivory,0,0,-s*42);Drape("seraph_mantle",rig.torso,0,.61f,-.21f,.44f,.73f,coat,0,.7f);break;
case EnemyKind.Penitent:B(rig.torso,0,.055f,.02f,.38f,.045f,.34f,Art.Mat("wood",Art.Hex("a18a66")));B(rig.torso,0,.43f,front,.06f,.25f,.04f,trim);B(rig.torso,0,.48f,front+.02f,.17f,.045f,.04f,trim);break;
// The sleeves hang from the arm bones, so they move with arm swings. Their x of ±.035 sets the
// cloth side through Mathf.Sign.
case EnemyKind.Oracle:for(int s=-1;s<=1;s+=2)Drape("oracle_sleeve",s<0?rig.armL:rig.armR,s*.035f,-.24f,-.05f,.26f,.39f,coat,s*8,.6f);B(rig.torso,0,.48f,front,.15f,.16f,.055f,metal,0,0,45);break;
case EnemyKind.Scalebreaker:for(int i=0;i<3;i++)W(rig.torso,0,.66f-i*.18f,-.34f,.14f,.18f,.22f,.12f,ivory,-45);for(int s=-1;s<=1;s+=2)W(rig.torso,s*.47f,.62f,0,.21f,.28f,.21f,.12f,ivory,0,0,-s*40);break;
case EnemyKind.WyrmCultist:W(rig.torso,0,.48f,front,.21f,.23f,.07f,.12f,ivory);B(rig.torso,0,.40f,front+.04f,.055f,.19f,.025f,metal);break;
case EnemyKind.HammerWarden:Drape("forge_apron",rig.hips,0,.02f,.23f,.40f,.48f,dark,0,.35f);B(rig.torso,0,.43f,front+.06f,.26f,.18f,.055f,metal);B(rig.torso,0,.43f,front+.10f,.16f,.055f,.025f,eye);break;
case EnemyKind.SlagPriest:for(int s=-1;s<=1;s+=2){B(rig.torso,s*.24f,.55f,-.10f,.11f,.25f,.13f,metal);B(rig.torso,s*.24f,.68f,-.10f,.075f,.045f,.08f,ink);}B(rig.torso,0,.42f,front,.19f,.22f,.09f,metal);break;
case EnemyKind.SandWraith:Drape("sand_stream",rig.torso,.08f,.56f,-.19f,.20f,.78f,trim,-20,1.6f);break;
case EnemyKind.EchoBlade:W(rig.torso,-.28f,.6f,0,.27f,.16f,.34f,.40f,metal,0,0,20);B(rig.torso,0,.41f,front,.045f,.3f,.04f,eye,0,0,-25);break;
case EnemyKind.Jester:W(rig.torso,.15f,.40f,front-.04f,.22f,.36f,.08f,.85f,trim);for(int s=-1;s<=1;s+=2){W(rig.torso,s*.19f,.57f,.1f,.17f,.18f,.12f,.10f,ivory,0,0,-s*28);}B(rig.torso,0,.39f,front+.055f,.08f,.08f,.035f,metal,0,0,45);break;
case EnemyKind.MarionetteKnight:B(rig.torso,0,.72f,-.17f,.06f,.29f,.07f,metal);B(rig.torso,0,.84f,-.17f,.43f,.045f,.055f,metal);for(int s=-1;s<=1;s+=2)B(rig.torso,s*.22f,.39f,front,.07f,.07f,.06f,metal);break;
case EnemyKind.Puppeteer:B(rig.torso,0,.49f,front,.28f,.10f,.07f,trim);B(rig.torso,0,.48f,front+.045f,.065f,.12f,.035f,metal);Drape("director_coattail",rig.hips,.06f,.01f,-.21f,.27f,.68f,dark,-11,1.1f);break;
// The blades attach to the arm bones and tilt outward by s×22 degrees.
case EnemyKind.MantisReaver:for(int s=-1;s<=1;s+=2)W(s<0?rig.armL:rig.armR,s*.1f,-.18f,.06f,.08f,.30f,.18f,.09f,trim,-20,0,s*22);W(rig.torso,0,.43f,-.2f,.25f,.40f,.10f,.27f,coat,-10);break;
case EnemyKind.AstralSeer:W(rig.torso,-.25f,.60f,0,.28f,.20f,.35f,.2f,metal,0,0,25);B(rig.torso,0,.43f,front,.18f,.18f,.045f,metal,0,0,45);B(rig.torso,0,.43f,front+.035f,.09f,.09f,.035f,eye,0,0,45);Drape("astral_starmantle",rig.torso,.08f,.58f,-.19f,.34f,.73f,coat,-9,.75f);break;
case EnemyKind.Siren:for(int s=-1;s<=1;s+=2)Drape("siren_fin",rig.hips,s*.23f,.02f,-.03f,.25f,.52f,trim,s*20,1.2f);B(rig.torso,0,.50f,front,.14f,.12f,.06f,ivory,0,0,45);break;
// None of these kinds has a Design, so they never reach this method and the case does nothing.
case EnemyKind.GildedScarab:case EnemyKind.FoxSpirit:case EnemyKind.BoneCrawler:case EnemyKind.CarrionRoc:case EnemyKind.ShellbackCrab:case EnemyKind.SandShark:case EnemyKind.StarHunter:case EnemyKind.OrreryWarden:case EnemyKind.CometWisp:case EnemyKind.VineLasher:case EnemyKind.SporeStrider:case EnemyKind.BloomMother:case EnemyKind.BalloonBomber:case EnemyKind.ChronoSentry:case EnemyKind.HourglassGolem:case EnemyKind.ForgeGolem:case EnemyKind.CinderDrake:case EnemyKind.DrakeRider:case EnemyKind.EmberWhelp:case EnemyKind.HaloSentinel:default:break;}}
/// <summary>
/// Rare overlays use separate ifs, not a switch, so some rare IDs share an effect. The corrupted
/// stripe at the end is added whether or not a rare ID matched.
/// </summary>
void BuildRare(){var r=enemy.rareId;
// Three eye-material spikes fanning by -i×12 degrees, the outer two .025 lower.
if(r==RareId.Yorrik||r==RareId.Glacius)for(int i=-1;i<=1;i++)W(rig.head,i*.17f,.56f-Mathf.Abs(i)*.025f,-.06f,.09f,.27f,.1f,.07f,eye,0,0,-i*12);
if(r==RareId.Kragmaw)for(int s=-1;s<=1;s+=2)W(rig.torso,s*.49f,.74f,-.06f,.15f,.32f,.17f,.08f,coat,0,0,-s*28);
// A metal crown band with three points, plus a long cape that counts as one more cloth joint.
if(r==RareId.MorVael){B(rig.head,0,.45f,0,.51f,.065f,.4f,metal);for(int i=-1;i<=1;i++)W(rig.head,i*.18f,.56f,0,.075f,.2f,.08f,.1f,metal);Drape("graveking_cape",rig.torso,0,.6f,-.24f,.57f,.86f,Art.Mat("cloth",Art.Hex("55374f")),0,.65f);}
if(r==RareId.Vulkhar){W(rig.head,0,.57f,0,.11f,.25f,.24f,.14f,metal);B(rig.torso,0,.6f,-.25f,.4f,.13f,.18f,metal);}
if(r==RareId.Aurelion)for(int s=-1;s<=1;s+=2)W(rig.torso,s*.58f,.63f,-.18f,.24f,.42f,.10f,.1f,ivory,0,0,-s*40);
if(r==RareId.Ignaroth)B(rig.head,0,.41f,-.02f,.14f,.11f,.38f,trim);
if(r==RareId.Grinwick){Drape("grinwick_cape",rig.torso,-.06f,.59f,-.23f,.51f,.83f,Art.Mat("cloth",Art.Hex("95446f")),12,1.1f);}
if(r==RareId.Ignis||r==RareId.Mirrorwraith)for(int s=-1;s<=1;s+=2)W(rig.torso,s*.41f,.42f,-.23f,.39f,.32f,.065f,.12f,trim,0,0,-s*40);
if(r==RareId.Skrag){for(int i=-1;i<=1;i++)B(rig.torso,i*.15f,.44f,-.6f,.1f,.14f,.04f,metal);}
// The stripe uses the eye material, whose colour Build has already swapped for corrupted enemies,
// and sits .07 ahead of the chest face.
if(enemy.corrupted)B(rig.torso,0,.56f,d.depth*.5f+.07f,.055f,.13f,.035f,eye,0,0,25);}
}

/// <summary>
/// Returns true only when the whole body was built. Both deltas stay zero on every false return.
/// </summary>
public static bool Build(Enemy e,Transform visual,out int triangleDelta,out int drawDelta)
{
// A visual that already has a MobHumanoidBodyRig, inactive ones included, is refused, so a repeat
// call cannot stack a second body.
triangleDelta=drawDelta=0;if(!e||!visual||visual.GetComponentInChildren<MobHumanoidBodyRig>(true))return false;
if(!GetDesign(e.kind,out var d))return false;
// All seven rig bones must be present, because the Author parents geometry to each of them without
// further checks.
var rig=visual.GetComponentInChildren<HumanoidRig>(true);if(!rig||!rig.hips||!rig.torso||!rig.head||!rig.armL||!rig.armR||!rig.legL||!rig.legR)return false;
// Normalise anatomy to the actual authored head mount.
float reference=Mathf.Max(.1f,rig.head.localPosition.y/.62f);
// The rare skin overrides come before the corruption blend, so a corrupted rare blends from its
// override colour.
if(e.rareId==RareId.Ignaroth)d.skin=Art.Hex("bc654c");if(e.rareId==RareId.Gorrath)d.skin=Art.Hex("b7a78c");if(e.rareId==RareId.Brinemaw)d.skin=Art.Hex("75a48e");
// Corruption moves skin 42% and coat 30% toward fixed tints and replaces the eye colour outright.
if(e.corrupted){d.skin=Color.Lerp(d.skin,Art.Hex("86649d"),.42f);d.coat=Color.Lerp(d.coat,Art.Hex("604173"),.3f);d.eye=Art.Hex("deb2ff");}
// Preserve only engine systems that reference the original hierarchy directly;
// the old one-piece drape, body, head and limbs are disabled rather than stacked.
var batch=new MobArtBatch(visual);batch.DisableOriginalExcept(rig.weapon,rig.offhand,rig.orb);
// The body rig must exist before the Author runs, because the Author writes chains, cloth, jaw,
// scale and bow palms into it.
var body=visual.gameObject.AddComponent<MobHumanoidBodyRig>();body.DesignName=d.name;
var author=new Author(e,rig,batch,body,d,reference);author.Build();
// The bow palms are non-null only for GoblinArcher and Corsair.
body.equipmentFit=visual.gameObject.AddComponent<MobWeaponFit>();
body.equipmentFit.Initialize(e.kind,rig,reference,batch,body.bowPalmLeft,body.bowPalmRight);
// This must follow author.Build, because Author.Build assigns ExtraBones outright and would
// overwrite the string joints. The rig is then posed at idle and the batch finished with a larger
// budget for Vagrant than for the other kinds.
body.ExtraBones+=body.equipmentFit.AddedStringJoints;
// Establish a neutral idle pose immediately.
body.Pose(new MobAnatomyPose{phase=MobMotionPhase.Idle});
// Vagrant keeps its larger legible silhouette budget; all others remain at the standard family budget.
if(e.kind==EnemyKind.Vagrant)batch.Finish(out triangleDelta,out drawDelta,true,40,4000);else batch.Finish(out triangleDelta,out drawDelta,true,8,1200);return true;}
}
}
