/*
 * Builds procedural seasonal cosmetic meshes and attaches them to a humanoid rig. Meshes are
 * cached per class and slot, and material palettes per class and dye, in static arrays for reuse.
 * Attach reads a slot bitmask in which bit 1<<slot selects Head through Aura and bit 256 selects
 * the Forge capa. It lets the aura art and the studio wardrobe claim bits first, then mounts the
 * rest on rig sockets through Mount and MountMesh, which build missing meshes lazily via Build.
 * Each palette holds three materials, cloth, metal and seal, matching the submesh indices 0, 1 and
 * 2 that every mesh helper passes as its mat argument.
 */
using UnityEngine;

namespace Jalsafen {
internal static class SeasonWardrobeArt {
	/// <summary>
	/// Slot numbers index the second dimension of the mesh cache, and each one's mask bit is
	/// 1&lt;&lt;slot: Weapon=5 is bit 32 and Aura=7 is bit 128.
	/// </summary>
	const int Head=0,Hands=1,Feet=2,Body=3,Cape=4,Weapon=5,Offhand=6,Aura=7;
	/// <summary>
	/// Mesh cache indexed by class as an int and by slot; its six rows are why Attach rejects class
	/// values outside 0 to 5.
	/// </summary>
	static readonly Mesh[,] meshes=new Mesh[6,8];
	/// <summary>
	/// Palette cache indexed by class and dye slot, where column 0 is the undyed palette used when
	/// DyeIndex yields -1 and columns 1 to DyeCount hold the dyes.
	/// </summary>
	static readonly Material[,][] palettes=new Material[6,SeasonProfileCosmetics.DyeCount+1][];
	/// <summary>
	/// Forge capa palettes use the same dye-slot column layout as the class palettes.
	/// </summary>
	static readonly Material[][] forgeCapePalettes=new Material[SeasonProfileCosmetics.DyeCount+1][];
	static Mesh forgeCape;
	static Mesh bowRestString;
	internal static void Attach(HumanoidRig rig,PlayerClass cls,float scale,int mask,string dye,bool remote=false,bool live=false){
		// A missing rig or a class with no cache row leaves the rig untouched.
		if(!rig || cls<0 || (int)cls>=meshes.GetLength(0))return;
		// Warrior only shows the Forge capa.
		if(cls==PlayerClass.Warrior)mask&=256;
		if(mask==0)return;
		// The Forge's capa replaces the class cape: when it is worn the
		// cape bit is dropped.
		bool forgeCapa=(mask&256)!=0;if(forgeCapa)mask&=~16;
		// For remote rigs a nonzero Ghosts.OthersFx clears the aura bit before either aura path
		// below can run.
		if(remote && Ghosts.OthersFx!=0)mask&=~128;
		// The aura bit stays set after this, so the Sigil mesh is also mounted at the end unless
		// the studio wardrobe claims bit 128.
		if((mask&128)!=0)SeasonSetAuraArt.Mount(rig.transform,cls,scale);
		// The studio wardrobe gets every bit except the capa and returns the bits it mounted,
		// which are cleared here. Example: mask 47 with a return of 15 leaves 32, the weapon only.
		int staticMask=mask&~256;if(staticMask!=0)mask&=~SeasonStudioWardrobe.Mount(rig,cls,scale,staticMask,remote,live);
		if(mask==0)return;
		// Adding 1 shifts a DyeIndex of -1 into column 0, which makes Palette use the class cloth
		// colour.
		int palette=(int)cls,dyeSlot=SeasonProfileCosmetics.DyeIndex(dye)+1;
		// The class palette is built once per class and dye. It stays null when only the capa bit
		// remains, because the capa uses its own palette.
		Material[] surfaces=(mask&~256)==0?null:palettes[palette,dyeSlot]??(palettes[palette,dyeSlot]=Palette(cls,dyeSlot-1));
		if((mask&1)!=0)MountArmour(rig.head,cls,Head,scale,Vector3.zero,surfaces);
		if((mask&2)!=0){
		    // The left-hand piece sits 0.47 units, times scale, down the arm socket.
		    MountArmour(rig.armL,cls,Hands,scale,Vector3.down*.47f*scale,surfaces);
		    // A Ranger whose right arm has a child named drawElbow gets the right gauntlet there
		    // at a shorter 0.15 offset. At scale 2 that is 0.3 down instead of 0.94.
		    Transform elbow=cls==PlayerClass.Ranger&&rig.armR?rig.armR.Find("drawElbow"):null;
		    // If the right arm is missing too, Mount returns null on the empty socket and nothing
		    // is added.
		    MountArmour(elbow?elbow:rig.armR,cls,Hands,scale,Vector3.down*(elbow?.15f:.47f)*scale,surfaces);
		}
		if((mask&4)!=0){
		    // Example: at scale 1.5 a Duelist boot sits 1.065 below the leg pivot, while a Ranger
		    // boot sits 0.96 below.
		    float ankle=cls==PlayerClass.Duelist||cls==PlayerClass.Awakened?.71f:.64f;
		    MountArmour(rig.legL,cls,Feet,scale,Vector3.down*ankle*scale,surfaces);
		    MountArmour(rig.legR,cls,Feet,scale,Vector3.down*ankle*scale,surfaces);
		}
		if((mask&8)!=0)MountArmour(rig.torso,cls,Body,scale,Vector3.zero,surfaces);
		// Both cape variants need a torso, because the hinge is created as its child.
		if(forgeCapa || (mask&16)!=0)if(rig.torso){
		    // Season capes get their own throat hinge on the torso.
		    if(!rig.cape)rig.cape=HumanoidRig.Pivot("Season Cape Hinge",rig.torso,new Vector3(0f,.57f,-.25f)*scale);
		    // The hinge's existing renderers, including inactive ones, are collected before
		    // mounting so that the new cape is not among those hidden afterwards.
		    Renderer[] legacy=rig.cape.GetComponentsInChildren<Renderer>(true);
		    // The cloth is pushed 0.025 units, times scale, back along the hinge's local -z.
		    Vector3 clothOffset=Vector3.back*.025f*scale;
		    // The Forge's capa is one mesh with its own warm-purple palette,
		    // else the class cape mesh.
		    GameObject c;
		    if(forgeCapa){
		        // The capa mesh is built once and shared by every rig for the session.
		        if(!forgeCape){forgeCape=BuildForgeCape();HumanoidRig.KeepForSession(forgeCape);}
		        Material[] forgeSurfaces=forgeCapePalettes[dyeSlot]??(forgeCapePalettes[dyeSlot]=ForgeCapePalette(dyeSlot-1));
		        c=MountMesh(rig.cape,forgeCape,scale,clothOffset,forgeSurfaces,false);
		    }else c=Mount(rig.cape,cls,Cape,scale,clothOffset,surfaces);
		    // Legacy cape renderers are hidden only when the new cape mounted, so a failed mount
		    // keeps the old cape visible.
		    if(c)foreach(Renderer r in legacy)r.forceRenderingOff=true;
		}
		if((mask&32)!=0)AttachProp(rig,cls,Weapon,scale,surfaces);
		if((mask&64)!=0)AttachProp(rig,cls,Offhand,scale,surfaces);
		// The Sigil mesh hangs at the rig root, lifted 0.034 units times scale.
		if((mask&128)!=0)Mount(rig.transform,cls,Aura,scale,Vector3.up*.034f*scale,surfaces);
	}
	/// <summary>
	/// Underlying armour is hidden only after a mesh was actually mounted. A missing socket or an
	/// empty mesh leaves the original armour showing.
	/// </summary>
	static void MountArmour(Transform socket,PlayerClass cls,int slot,float scale,Vector3 offset,Material[] surfaces){
	    if(Mount(socket,cls,slot,scale,offset,surfaces))SeasonStudioWardrobe.HideUnderlyingArmour(socket,slot);
	}

	// Hand weapons belong to the socket that will animate them.
	static void AttachProp(HumanoidRig rig,PlayerClass cls,int slot,float scale,Material[] surfaces){
		// The weapon uses rig.weapon. The offhand uses the Taoist orb when one exists, else
		// rig.offhand.
		bool weapon=slot==Weapon;
		Transform animated=weapon?rig.weapon:(cls==PlayerClass.Taoist && rig.orb?rig.orb:rig.offhand);
		// Without an animated socket, a static socket is built from the reference anchors. A
		// Ranger weapon also gets a resting bow string, but only if the bow itself mounted.
		if(!animated){
		    Transform orphan=BuildPropSocket(rig,cls,weapon,scale);
		    if(Mount(orphan,cls,slot,scale,Vector3.zero,surfaces) && weapon && cls==PlayerClass.Ranger)MountBowRestString(orphan,scale);
		    return;
		}
		// Placeholders come from the Geometry child when present, else from the whole socket. They
		// are gathered before mounting so the new mesh is never in the list.
		Transform geometry=animated.Find(weapon?"WeaponGeometry":"OffhandGeometry");
		MeshRenderer[] placeholders=(geometry?geometry:animated).GetComponentsInChildren<MeshRenderer>(true);
		// If mounting fails, every placeholder stays visible.
		if(!Mount(animated,cls,slot,scale,Vector3.zero,surfaces))return;
		Transform frontier=weapon?rig.weaponTip:rig.offTip;
		// Renderers under the tip transform stay visible. When the tip is missing or is the socket
		// itself, every placeholder is a candidate for hiding.
		foreach(MeshRenderer placeholder in placeholders)if(!frontier || frontier==animated || !placeholder.transform.IsChildOf(frontier))
		    // The bow's string remains active — it is not a class placeholder.
		    if(!weapon || !rig.bowString || !placeholder.transform.IsChildOf(rig.bowString))placeholder.forceRenderingOff=true;
	}
	/// <summary>
	/// The catalog anchors give the parent bone, grip position and idle rotation. ArmLeft maps to
	/// armL, ArmRight to armR, and any other socket to the torso.
	/// </summary>
	static Transform BuildPropSocket(HumanoidRig rig,PlayerClass cls,bool weapon,float scale){
		ReferenceEquipmentAnchors a=ReferenceEquipmentCatalog.Anchors(cls,weapon?Slot.Weapon:Slot.Offhand,cls==PlayerClass.Taoist);
		Transform b=a.Socket==ReferenceEquipmentSocket.ArmLeft?rig.armL:a.Socket==ReferenceEquipmentSocket.ArmRight?rig.armR:rig.torso;
		Vector3 p=a.Grip,angle=a.IdleEuler;
		// Soulreaper and Awakened hold the weapon in the right hand and the
		// offhand in the left, whatever the profile's socket says.
		if(cls==PlayerClass.Soulreaper||cls==PlayerClass.Awakened){
		    b=weapon?rig.armR:rig.armL;
		    // The Awakened offhand grips at the arm origin.
		    if(cls==PlayerClass.Soulreaper)p=weapon?new Vector3(0.05f,-0.61f,0.08f):new Vector3(0f,-0.70f,0.08f);
		    else p=weapon?new Vector3(0.02f,-0.6f,0.06f):Vector3.zero;
		}
		// Returns null when the chosen bone is missing, and Mount then treats the prop as not
		// mounted.
		if(!b)return null;
		// Duelist props are pitched 40 degrees and yawed in mirror, +35 for the weapon and -35 for
		// the offhand.
		if(cls==PlayerClass.Duelist)angle=new Vector3(40f,weapon?35:-35,0);
		if(weapon && cls==PlayerClass.Awakened)angle=new Vector3(38f,22f,0f);
		// The grip is multiplied by scale. Example: the Soulreaper weapon grip (0.05,-0.61,0.08)
		// at scale 2 lands at (0.1,-1.22,0.16) on the right arm.
		Transform s=HumanoidRig.Pivot(weapon?"Season Weapon Visual":"Season Offhand Visual",b,p*scale);
		s.localRotation=Quaternion.Euler(angle);return s;
	}
	static void MountBowRestString(Transform socket,float scale){
		// The string is one 0.012-thick bar between the Ranger anchor's StringBottom and
		// StringTop, built once per session.
		if(!bowRestString){
		    ReferenceEquipmentAnchors a=ReferenceEquipmentCatalog.Anchors(PlayerClass.Ranger,Slot.Weapon,false);
		    MeshBuilder b=new MeshBuilder();
		    Bar(b,0,a.StringBottom,a.StringTop,.012f,.012f);
		    bowRestString=b.Build("Season bow string");
		    HumanoidRig.KeepForSession(bowRestString);
		}
		// The string is placed at the socket origin with the same scale as the bow. Because
		// DragonBow ends its limbs on the same anchor points, the string meets the limb tips.
		Art.MeshObject(bowRestString.name,bowRestString,Art.Mat("white",Art.Hex("e4d8bc"),smooth:.05f),socket,Vector3.zero,false).transform.localScale=Vector3.one*scale;
	}
	/// <summary>
	/// A null socket returns before any mesh is built. Otherwise the class-and-slot mesh is built
	/// on first use and cached.
	/// </summary>
	static GameObject Mount(Transform socket,PlayerClass cls,int slot,float scale,Vector3 offset,Material[] surfaces){
		if(!socket)return null;
		int palette=(int)cls;
		Mesh mesh=meshes[palette,slot];
		if(!mesh){meshes[palette,slot]=mesh=Build(cls,slot);HumanoidRig.KeepForSession(mesh);}
		// Only the Aura slot takes the aura path in MountMesh.
		return MountMesh(socket,mesh,scale,offset,surfaces,slot==Aura);
	}

	static GameObject MountMesh(Transform socket,Mesh mesh,float scale,Vector3 offset,Material[] surfaces,bool aura){
		// A missing or vertex-less mesh returns null, which callers read as "not mounted", leaving
		// the originals visible.
		if(!mesh || mesh.vertexCount==0)return null;
		GameObject item=Art.MeshObject(mesh.name,mesh,surfaces,socket,offset,!aura);
		// Offsets are already scaled in the parent's space, so only the item's own geometry is
		// scaled here.
		item.transform.localScale=Vector3.one*scale;
		// Aura items neither cast nor receive shadows.
		if(aura){MeshRenderer m=item.GetComponent<MeshRenderer>();m.receiveShadows=false;m.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;}
		return item;
	}
	/// <summary>
	/// The default case covers every class without its own case, including Awakened. Duelist takes
	/// an iron metal, and every other class takes gold.
	/// </summary>
	static Material[] Palette(PlayerClass cls,int dye){
		string cloth,gold,core;
		switch(cls){
		 case PlayerClass.Ranger:cloth="20473d";gold="beaa6e";core="51e6b4";break;
		 case PlayerClass.Duelist:cloth="222136";gold="8772b1";core="c176f9";break;
		 case PlayerClass.Taoist:cloth="783130";gold="efb759";core="ff9752";break;
		 case PlayerClass.Soulreaper:cloth="312341";gold="d9cda5";core="67dfe4";break;
		 default:cloth="7c4421";gold="f4c55b";core="ffe096";break;
		}
		Color seal=Art.Hex(core);
		// The tinted robe (the chosen dye, else the class cloth).
		Color robe=dye<0?Art.Hex(cloth):SeasonProfileCosmetics.DyeColor(dye);
		// Material order must stay cloth, metal, seal, because mesh helpers select submeshes 0, 1
		// and 2 by that order. The seal's second colour is 68% of its base colour.
		return new Material[]{Art.Mat("cloth",robe,smooth:.05f),Art.Metal(cls==PlayerClass.Duelist?"iron":"gold",Art.Hex(gold)),Art.Mat("white",seal,seal*.68f,smooth:.05f)};
	}

	// The Forge's capa emblem: a dark violet mantle (the chosen dye) with a
	// bronze trim and a warm purple seal.
	static Material[] ForgeCapePalette(int dye){
		// The capa seal's second colour is 55% of its base colour, dimmer than the 68% used in
		// class palettes.
		Color seal=Art.Hex("bf82ff");
		return new Material[]{Art.Mat("cloth",dye<0?Art.Hex("32263e"):SeasonProfileCosmetics.DyeColor(dye),smooth:.05f),Art.Metal("bronze",Art.Hex("b78d51")),Art.Mat("white",seal,seal*.55f,smooth:.05f)};
	}

	// ---- mesh language: small faceted solids, never one primitive overlay ----
	static void Box(MeshBuilder b,int mat,Vector3 center,Vector3 size,float roll=0){b.Sub(mat).Box(center,size,Quaternion.Euler(0,0,roll));}
	/// <summary>
	/// Builds a box spanning a to e: its height is the segment length and its local up is turned
	/// onto the segment. Example: a=(0,0,0) and e=(0,0.3,0.4) give a box 0.5 long centred at
	/// (0,0.15,0.2).
	/// </summary>
	static void Bar(MeshBuilder b,int mat,Vector3 a,Vector3 e,float width,float depth){Vector3 d=e-a;
		b.Sub(mat).Box((a+e)*.5f,new Vector3(width,d.magnitude,depth),Quaternion.FromToRotation(Vector3.up,d));}
	/// <summary>
	/// A gem is a seal-material cube flattened to 48% depth and rolled 45 degrees into a diamond.
	/// </summary>
	static void Gem(MeshBuilder b,Vector3 p,float size){Box(b,2,p,new Vector3(size,size,size*.48f),45);}
	// Forge capa: a tapered cloth cape with a dark bronze throat band,
	// folded edges with bronze strips, a hem plate, and a cut seal with a
	// small satellite pip at the throat.
	static Mesh BuildForgeCape(){
		MeshBuilder b=new MeshBuilder();b.Sub(2);
		Box(b,1,new Vector3(0,-.04f,-.055f),new Vector3(.63f,.11f,.2f)); // dark forged throat band
		Box(b,0,new Vector3(0,-.48f,-.105f),new Vector3(.59f,.9f,.11f)); // violet mantle, tapered toward the hem
		Box(b,0,new Vector3(0,-.96f,-.105f),new Vector3(.47f,.15f,.108f)); // narrow hem drop
		// Running i over -1 and +1 mirrors each fold and strip to both sides.
		for(int i=-1;i<=1;i+=2){
		    // The edges fold over forward.
		    Box(b,0,new Vector3(.265f*i,-.5f,-.055f),new Vector3(.15f,.86f,.13f),-6*i);
		    // Strip-mail fringe strips along each folded hem edge.
		    Bar(b,1,new Vector3(.30f*i,-.07f,-.154f),new Vector3(.35f*i,-.89f,-.154f),.037f,.028f);
		    // Each inner strip runs diagonally from its side to the centre line at y -0.5.
		    Bar(b,1,new Vector3(.17f*i,-.31f,-.171f),new Vector3(0,-.5f,-.171f),.037f,.029f);
		    Bar(b,1,new Vector3(.083f*i,-.45f,-.171f),new Vector3(.14f*i,-.59f,-.171f),.026f,.028f);
		}
		Box(b,1,new Vector3(0,-1.025f,-.168f),new Vector3(.46f,.048f,.045f)); // strip-mail hem plate
		// Seal at the throat with a small satellite pip.
		Gem(b,new Vector3(0,-.40f,-.191f),.135f);
		Gem(b,new Vector3(0,-.55f,-.186f),.068f);
		return b.Build("Capa da Forja");
	}
	/// <summary>
	/// Aura and any other unlisted slot fall to the default and get the Sigil. The mesh name joins
	/// the class with the numeric slot, for example "Eclipse Ranger 2" for feet.
	/// </summary>
	static Mesh Build(PlayerClass cls,int slot){
		MeshBuilder b=new MeshBuilder();b.Sub(2); // cloth/metal/seal
		switch(slot){
		 case Head:Helm(b,cls);break;
		 // Gauntlets are the same for every class: a cloth cuff, metal bands above and below, and
		 // a front gem.
		 case Hands:Box(b,0,Vector3.zero,new Vector3(.25f,.21f,.25f));
		 	Box(b,1,Vector3.up*.085f,new Vector3(.27f,.052f,.27f));
		 	Box(b,1,Vector3.down*.078f,new Vector3(.27f,.048f,.27f));Gem(b,Vector3.forward*.134f,.071f);break;
		 // Boots are shared by every class too, with the sole band lower and the gem pushed to the
		 // toe.
		 case Feet:Box(b,0,new Vector3(0,-.035f,.065f),new Vector3(.28f,.25f,.38f));
		 	Box(b,1,new Vector3(0,-.143f,.065f),new Vector3(.29f,.056f,.39f));
		 	Box(b,1,new Vector3(0,.065f,.015f),new Vector3(.29f,.053f,.29f));Gem(b,new Vector3(0,-.038f,.268f),.066f);break;
		 case Body:Breastplate(b,cls);break;
		 case Cape:Mantle(b,cls);break;
		 case Weapon:MainProp(b,cls);break;
		 case Offhand:SideProp(b,cls);break;
		 default:Sigil(b,cls);break;
		}
		return b.Build("Eclipse "+cls+" "+slot);
	}
	static void Helm(MeshBuilder b,PlayerClass cls){
		// The Taoist crown returns early and skips the shared helmet shell below.
		if(cls==PlayerClass.Taoist){ // reference low crown, seal, ear plates and stacked collar
		    b.Sub(1).Prism(Vector3.up*.505f,.43f,.40f,.028f,8,22.5f*Mathf.Deg2Rad,true);
		    b.Sub(0).Prism(Vector3.up*.532f,.40f,.11f,.25f,8,22.5f*Mathf.Deg2Rad,true);
		    b.Sub(1).Prism(Vector3.up*.782f,.115f,.075f,.032f,8,22.5f*Mathf.Deg2Rad,true);Gem(b,new Vector3(0,.623f,.23f),.085f);
		    Box(b,1,new Vector3(-.35f,.432f,0),new Vector3(.044f,.17f,.044f));Box(b,1,new Vector3(.35f,.432f,0),new Vector3(.044f,.17f,.044f));return;
		}
		// The shared shell sits higher for Awakened, at 0.57 instead of 0.49. The class cases
		// below then add crests at fixed heights.
		float top=(cls==PlayerClass.Awakened?.57f:.49f);
		Box(b,0,new Vector3(0,top,-.012f),new Vector3(.56f,.21f,.52f));Box(b,1,new Vector3(0,top-.065f,.035f),new Vector3(.59f,.084f,.50f));
		// Cheek plates are mirrored, and their metal guards are tilted -12 degrees times the side.
		for(int i=-1;i<=1;i+=2){Box(b,0,new Vector3(i*.28f,top-.115f,-.034f),new Vector3(.106f,.26f,.43f));
		    Box(b,1,new Vector3(i*.282f,top-.14f,.18f),new Vector3(.12f,.17f,.084f),i*-12);}
		Gem(b,new Vector3(0,top-.052f,.307f),.115f);
		switch(cls){
		 case PlayerClass.Ranger:
		    // Reference sable-feather hood, low ribbed visor and throat.
		    for(int i=-1;i<=1;i+=2){Bar(b,1,new Vector3(i*.22f,.55f,-.10f),new Vector3(i*.32f,.71f,-.19f),.10f,.10f);
		        Bar(b,2,new Vector3(i*.32f,.70f,-.19f),new Vector3(i*.37f,.77f,-.25f),.065f,.058f);
		        Box(b,1,new Vector3(i*.18f,.565f,.247f),new Vector3(.19f,.067f,.09f),i*28);
		    }break;
		 case PlayerClass.Duelist:
		    // Reference leech-crest horns and low wide visor.
		    for(int i=-1;i<=1;i+=2){
		        Box(b,0,new Vector3(i*.176f,.64f,-.05f),new Vector3(.13f,.26f,.33f),i*-22);
		        Box(b,1,new Vector3(i*.17f,.43f,.286f),new Vector3(.21f,.08f,.06f),i*13);
		    }break;
		 case PlayerClass.Soulreaper:
		    // Reference five ribbed horns over the bone jaw.
		    for(int i=-2;i<=2;i++)
		        Box(b,1,new Vector3(i*.113f,.613f+.046f*Mathf.Abs(i),.12f),new Vector3(.08f,.24f,.15f),i*-7);
		    Box(b,0,new Vector3(0,.138f,.267f),new Vector3(.39f,.15f,.095f));
		    // Five narrow teeth line the jaw plate, 0.067 apart.
		    for(int i=-2;i<=2;i++)Box(b,1,new Vector3(i*.067f,.185f,.324f),new Vector3(.046f,.10f,.036f));break;
		 case PlayerClass.Awakened:
		    // Reference visored bronze knight with a seven-spike crest.
		    Box(b,0,new Vector3(0,.21f,.29f),new Vector3(.47f,.21f,.10f));
		    for(int i=-3;i<=3;i++){
		        // Spike bases are spaced 0.067 apart while the tips fan out 0.13 apart. Tip height
		        // falls by 0.057 per step, from 0.92 at the centre to 0.749 at the ends.
		        Vector3 a=new Vector3(i*.067f,.596f,-.031f),e=new Vector3(i*.13f,.92f-Mathf.Abs(i)*.057f,-.098f);
		        // The seal-coloured tip covers the last 39% of each spike.
		        Bar(b,1,a,e,.098f,.14f);Bar(b,2,Vector3.Lerp(a,e,.61f),e,.046f,.074f);
		    }break;
		}
	}
	static void Breastplate(MeshBuilder b,PlayerClass cls){
		Box(b,0,new Vector3(0,.36f,.18f),new Vector3(.62f,.41f,.18f));Box(b,1,new Vector3(0,.17f,.276f),new Vector3(.41f,.072f,.072f));
		// Awakened and Soulreaper get taller pauldrons, 0.2 instead of 0.143.
		for(int i=-1;i<=1;i+=2){float h=cls==PlayerClass.Awakened||cls==PlayerClass.Soulreaper?.2f:.143f;
		    Box(b,0,new Vector3(i*.37f,.56f,-.03f),new Vector3(.31f,h,.45f),i*13);
		    // The trim rides on top of each pauldron at 0.58 + h*0.43, which is 0.666 for tall
		    // pauldrons and about 0.641 for short ones.
		    Box(b,1,new Vector3(i*.408f,.58f+h*.43f,-.03f),new Vector3(.265f,.058f,.44f),i*13);
		    Box(b,1,new Vector3(i*.17f,.40f,.27f),new Vector3(.246f,.055f,.071f),i*27);}Gem(b,new Vector3(0,.38f,.302f),.144f);
	}
	static void Mantle(MeshBuilder b,PlayerClass cls){
		// Draped behind (-z); longer hem for Awakened and Soulreaper.
		float depth=cls==PlayerClass.Awakened||cls==PlayerClass.Soulreaper?-1.08f:-0.9f;
		Box(b,1,new Vector3(0,-.045f,-.03f),new Vector3(.54f,.115f,.17f));
		// Depth is negative, so its negation gives a positive height. At -0.9 the mantle is 0.846
		// tall, centred at y -0.441.
		Box(b,0,new Vector3(0,depth*.49f,-.06f),new Vector3(.56f,-depth*.94f,.105f));
		for(int i=-1;i<=1;i+=2){Box(b,0,new Vector3(i*.274f,depth*.47f,-.026f),new Vector3(.15f,-depth*.87f,.09f),i*-6);
		    Box(b,1,new Vector3(i*.236f,depth*.49f,-.117f),new Vector3(.038f,-depth*.92f,.035f));}
		// The hem plate sits at depth + 0.07, which is -0.83 or -1.01.
		Box(b,1,new Vector3(0,depth+.07f,-.113f),new Vector3(.47f,.06f,.04f));Gem(b,new Vector3(0,depth*.32f,-.132f),.13f);
	}
	static void Cut(MeshBuilder b,int mat,Vector3 center,Vector3 size,Vector3 euler){b.Sub(mat).Box(center,size,Quaternion.Euler(euler));}
	/// <summary>
	/// A stone is two crossed seal-material diamonds, one rolled about z and one about x.
	/// </summary>
	static void Stone(MeshBuilder b,Vector3 pos,float size){Cut(b,2,pos,new Vector3(size,size,size*.5f),new Vector3(0,0,45));Cut(b,2,pos,new Vector3(size*.5f,size,size),new Vector3(45,0,0));}
	static void Curve(MeshBuilder b,int mat,Vector3[] points,float w0,float w1,float depth){
		// Draws one bar per consecutive pair of points, lerping width from w0 on the first segment
		// to w1 on the last. With five points the segments use t = 0, 1/3, 2/3 and 1. With two
		// points the Max keeps the divisor at 1 and the single bar gets w0.
		for(int i=0;i+1<points.Length;i++){float w=Mathf.Lerp(w0,w1,i/(float)Mathf.Max(1,points.Length-2));Bar(b,mat,points[i],points[i+1],w,depth);}
	}
	static void Ring(MeshBuilder b,int mat,Vector3 center,int axis,float radius,int n,float width,float depth){
		// Axis 0 draws the circle in the yz plane, 1 in xz and 2 in xy. P(n) equals P(0), which
		// closes the ring.
		Vector3 P(int i){float a=i*Mathf.PI*2f/n,x=Mathf.Cos(a)*radius,y=Mathf.Sin(a)*radius;
		    return center+(axis==0?new Vector3(0,x,y):axis==1?new Vector3(x,0,y):new Vector3(x,y,0));}
		for(int i=0;i<n;i++)Bar(b,mat,P(i),P(i+1),width,depth);
	}
	// Distinct equipment-fragment geometry per class.
	static void MainProp(MeshBuilder b,PlayerClass cls){
		switch(cls){
		 case PlayerClass.Ranger:DragonBow(b);break;
		 case PlayerClass.Taoist:PhoenixStaff(b);break;
		 case PlayerClass.Soulreaper:OssuaryScythe(b);break;
		 case PlayerClass.Awakened:SolarBlade(b);break;
		 // Duelist and every class without its own case get a 0.46-long dagger without parry
		 // prongs.
		 default:EclipseDagger(b,.46f,false);break;
		}
	}
	static void DragonBow(MeshBuilder b){
		// Match ReferenceEquipmentMeshes' broad alpha bow as a standalone item.
		ReferenceEquipmentAnchors a=ReferenceEquipmentCatalog.Anchors(PlayerClass.Ranger,Slot.Weapon,false);
		Box(b,0,Vector3.zero,new Vector3(.09f,.24f,.12f));Box(b,1,new Vector3(0,.105f,0),new Vector3(.11f,.04f,.14f));
		Box(b,1,new Vector3(0,-.105f,0),new Vector3(.11f,.04f,.14f));Box(b,1,new Vector3(0,0,.066f),new Vector3(.1f,.12f,.03f));Stone(b,new Vector3(0,0,.09f),.075f);
		for(int i=-1;i<=1;i+=2){
		    // For each side, q is that string end. m1 to m3 step out along y, and m4 sits 55% of
		    // the way from m3 toward q, pulled 0.03 back.
		    Vector3 q=i>0?a.StringTop:a.StringBottom,m1=new Vector3(0,i*.11f,.010f),m2=new Vector3(0,i*.27f,.035f),m3=new Vector3(0,i*.43f,0),m4=Vector3.Lerp(m3,q,.55f)+new Vector3(0,0,-.030f);
		    Curve(b,0,new[]{m1,m2,m3,m4,q},.075f,.050f,.10f);
		    Curve(b,1,new[]{m1+Vector3.forward*.05f,m2+Vector3.forward*.055f,m3+Vector3.forward*.05f,m4+Vector3.forward*.04f},.040f,.030f,.030f);
		    // Three barbs are spread evenly from m2 to m4, with the middle one in seal material.
		    for(int j=0;j<3;j++){Vector3 c=Vector3.Lerp(m2,m4,j/2f);Bar(b,j==1?2:1,c+new Vector3(0,0,-.04f),c+new Vector3(0,i*.07f,-.13f+j*.015f),.05f,.03f);}
		    Stone(b,m3+Vector3.forward*.07f,.06f);
		    Vector3 r=q+new Vector3(0,i*.09f,.1f);Bar(b,1,q+new Vector3(0,0,-.01f),r,.06f,.06f);Bar(b,2,r,r+new Vector3(0,i*.1f,.08f),.04f,.04f);
		    Bar(b,1,q,q+new Vector3(0,i*-.02f,-.1f),.045f,.04f);
		}
	}
	static void PhoenixStaff(MeshBuilder b){
		// Match ReferenceEquipmentMeshes' taller dark haft and gold spiral head.
		Box(b,0,new Vector3(0,.42f,0),new Vector3(.085f,1.44f,.085f));
		// Four metal bands sit at y -0.2, 0.16, 0.52 and 0.88 along the haft.
		for(int i=0;i<4;i++)Box(b,1,new Vector3(0,-.20f+i*.36f,0),new Vector3(.11f,.05f,.11f));
		Bar(b,1,new Vector3(0,-.3f,0),new Vector3(0,-.44f,0),.07f,.07f);Bar(b,2,new Vector3(0,-.42f,0),new Vector3(0,-.54f,0),.04f,.04f);
		Vector3 knot=Vector3.up*1.34f;Box(b,1,new Vector3(0,1.15f,0),new Vector3(.15f,.07f,.13f));
		// Each side gets a wing curving up to 1.68 with three feathers growing longer toward the
		// top, a hanging cord and a stone.
		for(int i=-1;i<=1;i+=2){Vector3 start=new Vector3(i*.06f,1.19f,0),crest=new Vector3(i*.22f,1.30f,0),ember=new Vector3(i*.270f,1.50f,0);
		    Curve(b,1,new[]{start,crest,ember,new Vector3(i*.20f,1.68f,0)},.075f,.045f,.07f);
		    for(int j=0;j<3;j++){Vector3 a=Vector3.Lerp(crest,ember,j/2f),q=a+new Vector3(i*(.16f-j*.03f),.10f+j*.07f,0);
		        Bar(b,1,a,Vector3.Lerp(a,q,.55f),.05f,.04f);Bar(b,2,Vector3.Lerp(a,q,.50f),q,.04f,.03f);}
		    Bar(b,0,new Vector3(i*.08f,1.13f,.02f),new Vector3(i*.13f,.93f,.03f),.04f,.03f);Stone(b,new Vector3(i*.135f,.90f,.03f),.05f);}
		// The knot ring lies in the xy plane around a large stone, with three seal flames rising
		// above it.
		Ring(b,1,knot,2,.12f,8,.03f,.05f);Stone(b,knot,.16f);Bar(b,2,knot+Vector3.up*.12f,knot+Vector3.up*.36f,.06f,.05f);
		Bar(b,2,knot+new Vector3(-.05f,.12f,0),knot+new Vector3(-.11f,.28f,0),.04f,.04f);Bar(b,2,knot+new Vector3(.05f,.12f,0),knot+new Vector3(.11f,.28f,0),.04f,.04f);
		Bar(b,1,knot+new Vector3(0,-.10f,.05f),knot+new Vector3(0,-.20f,.12f),.05f,.04f);
	}
	static void OssuaryScythe(MeshBuilder b){
		// Match ReferenceEquipmentMeshes' longer winged-blade haft and counterweight.
		Vector3 d=new Vector3(.91f,.45f,0).normalized,n=new Vector3(-d.y,d.x,0),a=new Vector3(0,.10f,0)-d*.42f,e=new Vector3(0,.10f,0)+d*1.22f;
		// Seven bands sit at 12% to 84% of the haft in 12% steps.
		Bar(b,0,a,e,.075f,.075f);for(int i=0;i<7;i++){Vector3 c=Vector3.Lerp(a,e,.12f+i*.12f);Bar(b,1,c-d*.025f,c+d*.025f,.12f,.11f);}
		Bar(b,1,a,a-d*.1f,.06f,.06f);Bar(b,2,a-d*.08f,a-d*.22f,.04f,.04f);
		// The head blocks are rolled to the haft angle, so they follow the tilt of d.
		Vector3 tip=e+d*.02f;Cut(b,1,tip,new Vector3(.20f,.19f,.2f),new Vector3(0,0,Mathf.Atan2(d.y,d.x)*Mathf.Rad2Deg));
		Cut(b,1,tip-n*.11f,new Vector3(.13f,.08f,.16f),new Vector3(0,0,Mathf.Atan2(d.y,d.x)*Mathf.Rad2Deg));
		for(int i=-1;i<=1;i+=2)Stone(b,tip-n*.03f+d*.02f+Vector3.forward*i*.105f,.055f);
		Bar(b,1,tip+d*.08f,tip+d*.22f+n*.06f,.07f,.06f);Bar(b,1,tip+d*.02f+n*.08f,tip+d*.10f+n*.24f,.06f,.05f);
		// The blade steps away along -n from o, then sweeps back along -d at g and j, tapering
		// from 0.20 to 0.06 wide.
		Vector3 o=tip-n*.12f,f=o-n*.30f+d*.12f,h=f-n*.30f,g=h-n*.26f-d*.16f,j=g-n*.16f-d*.22f;
		Curve(b,1,new[]{o,f,h,g,j},.20f,.06f,.045f);Curve(b,2,new[]{o-d*.09f,f-d*.10f,h-d*.09f,g-d*.06f,j},.05f,.03f,.03f);
		// Three short spurs stand along the blade's inner edge between o and h.
		for(int k=0;k<3;k++){Vector3 z=Vector3.Lerp(o,h,.2f+k*.3f)+d*.08f;Bar(b,1,z,z+d*.09f-n*.03f,.05f,.04f);}
		Bar(b,1,tip+n*.1f,tip+n*.30f+d*.10f,.1f,.04f);Bar(b,2,tip+n*.26f+d*.08f,tip+n*.4f+d*.17f,.05f,.03f);
		Vector3 bind=tip-d*.16f-n*.06f;Bar(b,1,bind,bind+Vector3.down*.14f,.025f,.025f);Stone(b,bind+Vector3.down*.2f,.09f);
	}
	// Layered guard over a bound grip, with the blade rising above it.
	static void EclipseDagger(MeshBuilder b,float length,bool parry){
		// The grip runs along z, and the blade extends toward +z.
		Box(b,0,new Vector3(0,0,0),new Vector3(.06f,.055f,.17f));
		for(int i=0;i<3;i++)Box(b,1,new Vector3(0,0,-.055f+i*.055f),new Vector3(.07f,.065f,.018f));
		Stone(b,new Vector3(0,0,-.115f),.075f); // gold pommel seal
		Box(b,1,new Vector3(0,0,.1f),new Vector3(.13f,.08f,.05f));
		for(int i=-1;i<=1;i+=2){Vector3 inner=new Vector3(i*.05f,0,.1f),outer=new Vector3(i*.17f,0,.15f);
		    Bar(b,1,inner,outer,.06f,.05f);Bar(b,2,outer,new Vector3(i*.2f,0,.25f),.04f,.04f);
		    // Parry prongs are added only for the offhand dagger, scaled by blade length.
		    if(parry){Bar(b,1,new Vector3(i*.1f,0,.13f),new Vector3(i*.1f,0,.13f+length*.5f),.035f,.04f);
		        Bar(b,2,new Vector3(i*.1f,0,.13f+length*.45f),new Vector3(i*.085f,0,.13f+length*.62f),.03f,.03f);}}
		// The span does not gradually balloon: bronze throat, stacked gold
		// crossguard/seal, long straight steel, then a clean tip.
		Stone(b,new Vector3(0,.045f,.1f),.060f);
		// Blade sections span Start to 0.24L, 0.23L to 0.61L and 0.59L to 0.81L, with the point
		// bar ending at L. For L=0.46 the tip reaches z 0.585.
		const float Start=.125f;
		Box(b,0,new Vector3(0,0,Start+length*.12f),new Vector3(.085f,.05f,length*.24f));
		Box(b,0,new Vector3(0,0,Start+length*.42f),new Vector3(.115f,.05f,length*.38f));
		Box(b,0,new Vector3(0,0,Start+length*.70f),new Vector3(.085f,.045f,length*.22f));
		Cut(b,0,new Vector3(0,0,Start+length*.84f),new Vector3(.075f,.04f,.075f),new Vector3(0,45,0));
		Bar(b,1,new Vector3(0,0,Start+length*.86f),new Vector3(0,0,Start+length),.04f,.035f);
		// Thin seal lines run along both faces, with metal edge strips on both sides of the middle
		// section.
		for(int i=-1;i<=1;i+=2){Bar(b,2,new Vector3(0,i*.028f,Start+.02f),new Vector3(0,i*.026f,.125f+length*.8f),.03f,.014f);
		    Box(b,1,new Vector3(i*.062f,0,Start+length*.42f),new Vector3(.014f,.054f,length*.34f));}
	}
	static void SolarBlade(MeshBuilder b){
		// Geometry is centered between X and Y so the 90-degree profile rotation
		// keeps the pommel, belt, fuller and point on one straight line.
		Box(b,0,new Vector3(0,0,-.03f),new Vector3(.06f,.055f,.26f));
		for(int i=0;i<4;i++)Box(b,1,new Vector3(0,0,-.13f+i*.06f),new Vector3(.072f,.066f,.02f));
		// The pommel is a six-bar ring around a stone behind the grip.
		Ring(b,1,new Vector3(0,0,-.19f),2,.05f,6,.03f,.04f);Stone(b,new Vector3(0,0,-.19f),.06f);
		Vector3 sun=new Vector3(0,0,.11f);Ring(b,1,sun,2,.085f,8,.035f,.05f);
		for(int i=0;i<8;i++){float a=i*Mathf.PI/4f;Vector3 d=new Vector3(Mathf.Cos(a),Mathf.Sin(a),0);
		    // Even rays are long metal (0.19), and odd rays are short seal (0.14).
		    bool ray=i%2==0;Bar(b,ray?1:2,sun+d*.08f,sun+d*(ray?.19f:.14f),ray?.045f:.030f,.035f);}
		Stone(b,sun+Vector3.forward*.03f,.08f);
		// The slender gold fuller runs along one side of the blade, with seal
		// ribs on the other.
		const float BladeStart=.15f; // clear of the crossguard torus
		// The blade runs from z 0.15 to 0.852, and the point piece sits just beyond that at
		// 0.8754.
		Box(b,0,new Vector3(0,0,BladeStart+.7020f*.5f),new Vector3(.10f,.05f,.7020f));
		Cut(b,0,new Vector3(-.012f,0,BladeStart+.7020f+.0234f),new Vector3(.085f,.045f,.085f),new Vector3(0,45,0));
		Bar(b,1,new Vector3(-.03f,0,BladeStart+.7020f+.0234f),new Vector3(-.045f,0,BladeStart+.7020f+.1248f),.035f,.035f);
		Box(b,1,new Vector3(-.052f,0,BladeStart+.7020f*.5f),new Vector3(.016f,.056f,.6864f));
		// Five seal ribs sit on the +x side at z 0.228 through 0.7584, each slightly shorter than
		// the last.
		for(int i=0;i<5;i++){float z=BladeStart+.78f*(.10f+i*.17f);Bar(b,2,new Vector3(.045f,0,z),new Vector3(.100f-i*.008f,0,z+.100f),.04f,.03f);}
		for(int i=-1;i<=1;i+=2)Bar(b,2,new Vector3(.005f,i*.03f,BladeStart+.02f),new Vector3(.005f,i*.028f,BladeStart+.663f),.028f,.014f);
	}
	static void SideProp(MeshBuilder b,PlayerClass cls){
		switch(cls){
		 // The Duelist offhand is a shorter 0.4 dagger with parry prongs. Awakened and every other
		 // class without a case get the bracer.
		 case PlayerClass.Duelist:EclipseDagger(b,.4f,true);break;
		 case PlayerClass.Ranger:DragonQuiver(b);break;
		 case PlayerClass.Soulreaper:OssuaryLantern(b);break;
		 case PlayerClass.Taoist:PhoenixHeart(b);break;
		 default:SolarBracer(b);break;
		}
	}
	static void DragonQuiver(MeshBuilder b){
		// Match ReferenceEquipmentMeshes' cased back-quiver with a cross strap.
		Vector3 c=Vector3.up*.15f;
		Box(b,0,c+Vector3.up*.08f,new Vector3(.22f,.42f,.20f));
		Box(b,0,c+Vector3.down*.2f,new Vector3(.18f,.2f,.17f));
		Box(b,1,c+Vector3.up*.29f,new Vector3(.26f,.07f,.24f));Box(b,1,c+Vector3.down*.31f,new Vector3(.20f,.05f,.19f));
		Bar(b,2,c+Vector3.down*.33f,c+Vector3.down*.43f,.06f,.06f);
		// Only cells with an even i+j are cut. A C# remainder of -1 is still nonzero, so the cells
		// chosen are (0,0), (1,-1), (1,1) and (2,0).
		for(int i=0;i<3;i++)for(int j=-1;j<=1;j++)if((i+j)%2==0)Cut(b,1,c+new Vector3(j*.07f,.16f-i*.13f,.105f),new Vector3(.075f,.075f,.02f),new Vector3(0,0,45));
		Stone(b,c+new Vector3(0,.03f,.12f),.075f);Bar(b,1,c+new Vector3(-.12f,.26f,0),c+new Vector3(.12f,-.26f,-.02f),.035f,.03f);
		float[] ht={.5f,.58f,.46f,.54f};
		// Four arrows sit on a 2x2 grid: x comes from i%2 and z from i/2. Each arrowhead is two
		// crossed flat bars.
		for(int i=0;i<4;i++){Vector3 top=c+new Vector3(-.06f+i%2*.12f,.30f,-.05f+i/2*.10f),tip=top+new Vector3((i%2==0?-1:1)*.02f,ht[i]-.30f,0);
		    Bar(b,1,top,tip,.022f,.022f);Bar(b,2,Vector3.Lerp(top,tip,.45f),tip,.06f,0.016f);Bar(b,2,Vector3.Lerp(top,tip,.45f),tip,.016f,0.06f);}
	}
	static void OssuaryLantern(MeshBuilder b){
		// Match ReferenceEquipmentMeshes' hanging caged lantern.
		Vector3 c=Vector3.down*.34f;Bar(b,1,Vector3.down*.02f,c+Vector3.up*.2f,.025f,.025f);Ring(b,1,Vector3.down*.04f,2,.045f,6,.025f,.03f);
		Box(b,1,c+Vector3.up*.15f,new Vector3(.27f,.05f,.27f));Box(b,0,c+Vector3.up*.2f,new Vector3(.17f,.06f,.17f));Box(b,1,c+Vector3.down*.15f,new Vector3(.25f,.05f,.25f));
		Bar(b,1,c+Vector3.down*.17f,c+Vector3.down*.27f,.07f,.07f);Bar(b,2,c+Vector3.down*.25f,c+Vector3.down*.36f,.04f,.04f);
		// The four cage ribs stand at the corners ±0.105 and bow out 25% at mid-height.
		for(int i=0;i<4;i++){float x=(i%2==0?-1:1)*.105f,z=(i<2?-1:1)*.105f;
		    Curve(b,1,new[]{c+new Vector3(x,.13f,z),c+new Vector3(x*1.25f,0,z*1.25f),c+new Vector3(x,-.13f,z)},.04f,.04f,.04f);
		    Bar(b,1,c+new Vector3(x,.17f,z),c+new Vector3(x*1.2f,.26f,z*1.2f),.035f,.035f);}
		Stone(b,c,.15f);Bar(b,2,c+Vector3.up*.05f,c+Vector3.up*.13f,.04f,.04f);
		Box(b,1,c+new Vector3(0,.02f,.135f),new Vector3(.15f,.13f,.04f));Box(b,1,c+new Vector3(0,-.07f,.135f),new Vector3(.10f,.06f,.035f));
		for(int i=-1;i<=1;i+=2)Cut(b,2,c+new Vector3(i*.038f,.03f,.16f),new Vector3(.04f,.04f,.02f),new Vector3(0,0,45));
	}
	static void PhoenixHeart(MeshBuilder b){
		// Match ReferenceEquipmentMeshes' polished charm and prong cage.
		Stone(b,Vector3.zero,.17f);Cut(b,2,Vector3.zero,new Vector3(.12f,.12f,.12f),new Vector3(45,45,0));
		// The cage is three rings on three different axes around the central stone.
		Ring(b,1,Vector3.zero,2,.16f,8,.028f,.035f);
		Ring(b,1,Vector3.zero,0,.16f,8,.028f,.035f);
		Ring(b,1,Vector3.zero,1,.13f,8,.020f,.030f);
		for(int i=-1;i<=1;i++){
		    Bar(b,2,new Vector3(i*.06f,.14f,0),new Vector3(i*.10f,.30f-Mathf.Abs(i)*.06f,0),.045f,.040f);
		    Bar(b,1,new Vector3(i*.05f,-.15f,0),new Vector3(i*.09f,-.27f,-.02f),.040f,.030f);
		    Bar(b,2,new Vector3(i*.09f,-.25f,-.02f),new Vector3(i*.12f,-.38f+Mathf.Abs(i)*.04f,-.04f),.030f,.025f);
		}
		for(int i=-1;i<=1;i+=2){
		    Bar(b,1,new Vector3(i*.15f,0,0),new Vector3(i*.27f,.08f,-.02f),.05f,.03f);
		    Bar(b,2,new Vector3(i*.24f,.06f,-.02f),new Vector3(i*.33f,.17f,-.04f),.035f,.025f);
		    Bar(b,1,new Vector3(i*.15f,-.03f,0),new Vector3(i*.25f,-.03f,-.02f),.04f,.025f);
		}
	}
	static void SolarBracer(MeshBuilder b){
		// Match ReferenceEquipmentMeshes' low golden cuff, bright sun dial, and tapered plates.
		Box(b,0,Vector3.zero,new Vector3(.22f,.26f,.22f));Box(b,1,Vector3.up*.13f,new Vector3(.25f,.05f,.25f));
		Box(b,1,Vector3.down*.13f,new Vector3(.24f,.05f,.24f));Box(b,1,Vector3.zero,new Vector3(.235f,.03f,.235f));
		Vector3 c=Vector3.forward*.115f;Ring(b,1,c,2,.065f,8,.025f,.03f);
		// Even rays are longer metal bars, and odd rays are shorter seal bars.
		for(int i=0;i<8;i++){float a=i*Mathf.PI/4f;Vector3 d=new Vector3(Mathf.Cos(a),Mathf.Sin(a),0);
		    Bar(b,i%2==0?1:2,c+d*.06f,c+d*(i%2==0?.13f:.10f),.030f,.025f);}
		Stone(b,c+Vector3.forward*.02f,.07f);
		// Three seal plates fan out from the cuff's -x side, each one higher and farther out.
		for(int i=0;i<3;i++)Bar(b,2,new Vector3(-.11f,-.08f+i*.08f,0),new Vector3(-.2f-i*.03f,-.02f+i*.10f,-.02f),.05f,.03f);
		Bar(b,1,new Vector3(.11f,-.1f,0),new Vector3(.11f,.10f,0),.03f,.12f);
	}
	static void Sigil(MeshBuilder b,PlayerClass cls){ // core spokes, not an overlay sphere
		// Soulreaper gets eight spokes, and every other class gets six.
		int n=cls==PlayerClass.Soulreaper?8:6;
		// With integer division, six spokes step 60 degrees and eight step 45. Each spoke sits at
		// radius 0.76, with a diamond cap at 0.87.
		for(int i=0;i<n;i++){Quaternion rot=Quaternion.Euler(0,360*i/n,0);
		    b.Sub(2).Box(rot*(Vector3.forward*.76f),new Vector3(.24f,.016f,.032f),rot);
		    b.Sub(2).Box(rot*(Vector3.forward*.87f),new Vector3(.066f,.016f,.066f),rot*Quaternion.Euler(0,45,0));}
	}
}
}
