/*
 * Draws two immediate-mode GUI screens on the partial Hud: a news card for a VIP aura in a mobile
 * layout, and the auto-sell chip with its settings panel. The news card gets a layout from screen
 * size, UI scale, pixel ratio and hero art aspect, paints frame, hero and three columns, then
 * checks three buttons that each dismiss the news with their own reason. The chip opens the panel
 * by setting autoOpen and resetting autoOpenT. While autoOpen holds, the panel eases in each frame
 * and flips AutoSell rarity, type and keep bits by XOR on left clicks, clearing the shared clicked
 * flag so one click acts once.
 */
using UnityEngine;
namespace Jalsafen {
public partial class Hud {
	/// <summary>
	/// Artwork is reset and loaded before the aspect is read, so a missing hero texture falls back
	/// to the fixed aspect. The frame is painted first so hero, text and buttons land on top of it.
	/// </summary>
	void DrawAuraNewsMobile11(){
		ResetAuraNewsArtwork11();LoadAuraNewsMobile11();
		// Aspect is width over height, for example 800x1000 art gives 0.8.
		float heroAspect=auraNewsMobileHero12?auraNewsMobileHero12.width/(float)auraNewsMobileHero12.height:.8602071f;
		var layout=AuraNewsMobileLayout11.Calculate(VW,VH,ui,PauseDisplayMetrics.PixelRatio,heroAspect);
		DrawAuraNewsFrame12(layout.Panel,layout.Unit);
		if(auraNewsMobileHero12)GUI.DrawTexture(layout.HeroImage,auraNewsMobileHero12,ScaleMode.StretchToFill,true);
		Color textDark=Art.Hex("261a2a"),violet=Art.Hex("561179"),cream=Art.Hex("fff2d2"),gold=Art.Hex("bc8738");
		AuraNewsMobileText11(layout.Title,"VIP AURA",layout.TitleSize,textDark,true);
		VR(layout.Evolve,new Color(.37f,.1f,.45f,.08f));
		AuraNewsMobileText11(layout.Evolve,"Until Jan 3, 2027",14f*layout.Unit,violet,false,TextAnchor.MiddleCenter,false);
		VR(new Rect(layout.Header.x,layout.Header.yMax+4f*layout.Unit,layout.Header.width,layout.Unit),new Color(.55f,.3f,.1f,.2f));
		// Icons, Promises, Milestones, StageArt, StageLabel and the three source and text arrays
		// are all indexed 0..2, so each needs at least three entries. Only the third column (i==2)
		// gets the gold accent and the brown fill.
		for(int i=0;i<3;i++){
			AuraNewsMobileCrop11(layout.Icons[i],AuraNewsBadgeSources11[i]);
			AuraNewsMobileText11(layout.Promises[i],AuraNewsPromises11[i],layout.BodySize,textDark);
			Rect milestone=layout.Milestones[i];Color accent=i==2?gold:Art.Hex("87509b");
			// IllustratedProgress picks stage art over a tinted tile with a dark 24-unit strip at
			// its bottom, or a plain chamfered box.
			if(layout.IllustratedProgress){
				VR(milestone,new Color(1f,.94f,.78f,.28f));VF(milestone,accent,layout.Unit);
				AuraNewsMobileCrop11(layout.StageArt[i],AuraNewsStageSources11[i]);
				Rect light=new Rect(milestone.x+layout.Unit,milestone.yMax-24f*layout.Unit,milestone.width-2f*layout.Unit,23f*layout.Unit);
				VR(light,i==2?Art.Hex("704618"):Art.Hex("522269"));
			}else ChamferBox(milestone,i==2?Art.Hex("704618"):Art.Hex("522269"),accent,layout.Unit);
			AuraNewsMobileText11(layout.StageLabel[i],AuraNewsStages11[i],14f*layout.Unit,cream,false,TextAnchor.MiddleCenter);
		}
		// Only the plain variant gets chevrons, two for three columns, each centred in the gap;
		// with xMax 100 and the next xMin 120, x is 110 and both strokes meet at (x+u, y),
		// pointing right.
		if(!layout.IllustratedProgress)for(int i=0;i<2;i++){
			float x=(layout.Milestones[i].xMax+layout.Milestones[i+1].xMin)*.5f;
			float y=layout.Progress.center.y,u=layout.Unit;
			Gate03Line(new Vector2(x-2f*u,y-3f*u),new Vector2(x+u,y),textDark,u);
			Gate03Line(new Vector2(x+u,y),new Vector2(x-2f*u,y+3f*u),textDark,u);
		}
		RecordAuraNewsMobile11(layout);
		// Buttons are tested in order; the first click dismisses and returns, so the buttons after
		// it are not drawn that frame.
		if(AuraNewsMobileButton12("primary",layout.Primary,layout.Primary,"Discover the aura",layout.Unit)){DismissVipNews("aura05");return;}
		if(AuraNewsMobileButton12("dismiss",layout.Dismiss,layout.Dismiss,"Not now",layout.Unit)){DismissVipNews("dismiss");return;}
		if(AuraNewsMobileButton12("close",layout.Close,layout.ClosePaint,"X",layout.Unit)){DismissVipNews("close");return;}
	}

	/// <summary>
	/// Nine-slice draw: source corners are a fixed 64 px and the middle slice spans the texture
	/// minus 128 px, while on screen the corners are 10*unit (held in cornerUv). Without the frame
	/// texture a flat fill with a 10-unit border is drawn instead.
	/// </summary>
	void DrawAuraNewsFrame12(Rect target,float unit){
		if(!auraNewsMobileFrame12){VR(target,Art.Hex("f5d3a0"));VF(target,Art.Hex("805120"),10f*unit);return;}
		const float slice=64f;float sw=auraNewsMobileFrame12.width,sh=auraNewsMobileFrame12.height,cornerUv=10f*unit;
		for(int row=0;row<3;row++)for(int column=0;column<3;column++){
			float sampleX=column==1?slice:column==0?0:sw-slice,sampleY=row==1?slice:row==0?0:sh-slice;
			float sampleW=column==1?sw-128f:slice,sampleH=row==1?sh-128f:slice;
			float drawX=column==1?target.x+cornerUv:column==0?target.x:target.xMax-cornerUv;
			float drawY=row==1?target.y+cornerUv:row==0?target.y:target.yMax-cornerUv;
			float drawW=column==1?target.width-cornerUv*2f:cornerUv,drawH=row==1?target.height-cornerUv*2f:cornerUv;
			// Texture coordinates start at the bottom, so v is flipped; with sh 256 the top row
			// (sampleY 0, sampleH 64) maps to v 0.75, height 0.25.
			GUI.DrawTextureWithTexCoords(new Rect(drawX,drawY,drawW,drawH),auraNewsMobileFrame12,new Rect(sampleX/sw,1f-(sampleY+sampleH)/sh,sampleW/sw,sampleH/sh),true);
		}
	}

	/// <summary>
	/// Fits the source aspect inside target, centred, leaving empty bands on the long side. Source
	/// is in pixels of a 1536x1024 atlas with a top-left origin; for a 300x200 source in a 120x100
	/// target, unit is min(100, 80) = 80, so a 120x80 image is drawn. Nothing is drawn without the
	/// atlas or with an empty target.
	/// </summary>
	void AuraNewsMobileCrop11(Rect target,Rect source){
		if(!auraNewsArtPt11||target.width<=0||target.height<=0)return;
		float ratio=source.width/source.height,unit=Mathf.Min(target.height,target.width/ratio),width=unit*ratio;
		GUI.DrawTextureWithTexCoords(new Rect(target.center.x-width*.5f,target.center.y-unit*.5f,width,unit),auraNewsArtPt11,new Rect(source.x/1536f,1f-source.yMax/1024f,source.width/1536f,source.height/1024f),true);
	}

	/// <summary>
	/// target is the hit area and paint the drawn area; only the close button passes a different
	/// paint rect. The id picks the style: "primary", "close", or quiet text for any other. Each
	/// button is recorded, then NewsClick on target gives the result.
	/// </summary>
	bool AuraNewsMobileButton12(string id,Rect target,Rect paint,string label,float unit){
		bool hover=target.Contains(mouse);Color plain=Art.Hex("392238");
		// The primary button is drawn 1 px narrower and 3 px shorter than paint.
		if(id=="primary"){Rect shadow=new Rect(paint.x,paint.y,paint.width-1f,paint.height-3f);ClassSelectionArt03.DrawButton(shadow,true,hover?1:0,hover&&GameInput.UiPointerHeld,true);ClassSelectionArt03.DrawCornerFrame(shadow,Art.Hex("d1a751"));AuraNewsMobileText11(shadow,label,16f*unit,Art.Hex("fff2d2"),false,TextAnchor.MiddleCenter);}
		else if(id=="close"){ChamferBox(paint,hover?Art.Hex("3d2851"):Art.Hex("241d35"),Art.Hex("ba9149"),unit);AuraNewsMobileText11(paint,label,20f*unit,Art.Hex("fff2d2"),false,TextAnchor.MiddleCenter);}
		else{if(hover)VR(new Rect(paint.x+2f*unit,paint.y+4f*unit,paint.width-4f*unit,paint.height-8f*unit),new Color(.3f,.1f,.38f,.09f));AuraNewsMobileText11(paint,label,16f*unit,plain,false,TextAnchor.MiddleCenter,true);}
		NewsRecordButton(id,target);return NewsClick(target);
	}

	/// <summary>
	/// The shared GUIStyle is changed on every call, so font size, alignment and colour carry over
	/// from the last caller; every state's colour is set so hover or press never shows another
	/// colour. The key goes through Loc.T before display.
	/// </summary>
	void AuraNewsMobileText11(Rect rect,string key,float size,Color color,bool title=false,TextAnchor anchor=TextAnchor.MiddleLeft,bool quiet=false){
		GUIStyle style=title?auraNewsMobileTitle11:quiet?auraNewsMobileQuiet12:auraNewsMobileBody11;
		GUIContent label=new GUIContent(Loc.T(key));style.fontSize=Mathf.RoundToInt(size);style.alignment=anchor;
		style.normal.textColor=style.hover.textColor=style.active.textColor=style.focused.textColor=color;
		style.onNormal.textColor=style.onHover.textColor=style.onActive.textColor=style.onFocused.textColor=color;
		GUI.Label(rect,label,style);
	}

	void RecordAuraNewsMobile11(AuraNewsMobileLayout11.Layout layout){
	}

	public static string GroupedCount(int value){return RegionHudCount(value);}
	static Color AutoGold{get{return Art.Hex("ffd34a");}}

	// ---------------- auto-sell ----------------
	void AutoSellChip(Player p,float rightX,float y,float leftLimit){
		bool vip=Entitlements.Vip,on=AutoSell.Active,touch=TouchControls.Active;
		// 52 px beyond the text is kept for the gem and padding.
		string head="AUTO-SELL";float fs=1.6f,w=PixelFont.Width(head,fs)+52f;
		// Shrinks the label in 0.1 steps while the chip would cross leftLimit; starting at 1.6,
		// the last step runs at 1.2 and stops near 1.1.
		while(rightX-w<leftLimit && fs>1.15f){fs-=.1f;w=PixelFont.Width(head,fs)+52f;}
		Rect c=new Rect(Mathf.Round(rightX-w),y,Mathf.Round(w),40f);
		// Thumbs have no hover, so the touch stop gets a pad but keeps its chip shape.
		Rect hit=touch?new Rect(c.x-6f,c.y-12f,c.width+12f,c.height+24f):c;
		// press only nudges the label down 1 px.
		bool hov=hit.Contains(mouse);bool press=hov&&GameInput.LMB;
		// pulse runs 0..1 with a period of about 2.6 s (2π/2.42), shared with the panel's status
		// box.
		float now=Time.unscaledTime,pulse=.5f+.5f*Mathf.Sin(now*2.42f);
		Color gold=AutoGold,gem=Art.Hex("fff3b0");
		if(on){
			Frame(new Rect(c.x-6,c.y-6,c.width+12,c.height+12),new Color(gold.r,gold.g,gold.b,.1f+.1f*pulse),3f);
			Frame(new Rect(c.x-3,c.y-3,c.width+6,c.height+6),new Color(gold.r,gold.g,gold.b,.22f+.26f*pulse),2f);
			ChamferBox(c,hov?L2(.3f,.21f,.05f):L2(.22f,.15f,.035f),Color.Lerp(gold,gem,pulse*.7f),2f);
			Rect(new Rect(c.x+4,c.y+3,c.width-8,2),new Color(1,.95f,.7f,.18f+.12f*pulse));
			// The orbit runs along the live outline, so chamfered corners never leave a flat end.
			float ring=Mathf.Repeat(now/2.6f,1f)*2f*(c.width+c.height);
			// A six-dot trail, each 3 px behind the last; the head is 3 px and alpha fades from
			// 0.95 to about 0.16 at i=5.
			for(int i=0;i<6;i++){
				Vector2 spot=AutoPerimeter(c,ring-i*3f);float a=(1f-i/6f)*.95f,sz=i==0?3f:2f;
				Rect(new Rect(Mathf.Round(spot.x-sz/2),Mathf.Round(spot.y-sz/2),sz,sz),new Color(1,.97f,.8f,a));
			}
			Gem(c.x+21f,c.center.y,6f,Color.Lerp(gold,gem,pulse));
		}else{
			Color edge=hov?(vip?gold:Hud.IC.violetHi):Hud.IC.slate;
			ChamferBox(c,hov?new Color(gold.r*.12f,gold.g*.1f,gold.b*.04f,1f):Hud.IC.card,edge,2f);
			if(vip){
				Gem(c.x+21f,c.center.y,5f,AutoSell.On?Hud.IC.goldDark:Hud.IC.slateHi);
			}else{
				Diamond(c.x+21f,c.center.y,6f,Hud.IC.goldDark);
				Diamond(c.x+21f,c.center.y,4f,Hud.IC.gold);
			}
		}
		Color tc=on?Art.Hex("ffeaa8"):hov?Color.white:vip?Hud.IC.label:Hud.IC.dim;
		PixelFont.Draw(c.x+36f,c.center.y-3.5f*fs+(press?1:0),head,fs,tc,false);
		// Non-VIP players get a VIP tag overlapping the chip's top edge.
		if(!vip){
			Rect tag=new Rect(c.xMax-34f,c.y-9f,32f,16f);ChamferBox(tag,Hud.IC.goldDark,gold,1f);
			PixelFont.Draw(tag.center.x,tag.y+4f,"VIP",1.1f,Art.Hex("fff0b8"),true);
		}
		if(hov){
			// Tooltip text has three cases: VIP and on, VIP and off, and not VIP.
			InvTip(new Vector2(c.x-120f,c.yMax+8f),vip?(on?"Auto-sell is on\n"+AutoSellSummary()+"\nThis session: "+AutoSell.SessionCount+" sold, +"+GroupedCount(AutoSell.SessionGold)+" gold":"Auto-sell is off\nClick to choose what is sold automatically."):"Auto-sell (VIP)\nThe drops you choose turn into gold as you pick them up.");
			// Opening clears clicked so the panel does not also act on this click, and autoOpenT=0
			// restarts its ease-in.
			if(clicked&&clickButton==0){clicked=false;autoOpen=true;autoOpenT=0f;Sfx.Play("ui",.5f,.08f);}
		}
	}

	/// <summary>
	/// Maps distance s to a point walking clockwise along top, right, bottom, then left, 1 px
	/// inside the edge. Repeat wraps negative s, which the trail needs near zero. For a 100x40 rect
	/// and s=150: total 280, minus 100, minus 40 leaves 10 on the bottom edge, at xMax-10.
	/// </summary>
	static Vector2 AutoPerimeter(Rect r,float s){
		float w=r.width,h=r.height,total=2f*(w+h);s=Mathf.Repeat(s,total);
		if(s<w)return new Vector2(r.x+s,r.y+1f);s-=w;
		if(s<h)return new Vector2(r.xMax-1f,r.y+s);s-=h;
		if(s<w)return new Vector2(r.xMax-s,r.yMax-1f);s-=w;
		return new Vector2(r.x+1f,r.yMax-s);
	}

	/// <summary>
	/// Joins enabled rarity names and type names with commas; no rarity gives "No rarity", and all
	/// or no types collapse to "all types" or "no type".
	/// </summary>
	static string AutoSellSummary(){
		string rar="",typ="";int types=0;
		foreach(Rarity rv in AutoSell.Rarities)if(AutoSell.Sells(rv))rar=rar+(rar.Length>0?", ":"")+Loot.RarityName(rv);
		for(int i=0;i<AutoTypes.Length;i++)if((AutoSell.Types&AutoTypes[i])!=0){typ=typ+(typ.Length>0?", ":"")+AutoTypeNames[i];types++;}
		if(rar.Length==0)rar="No rarity";
		if(types==AutoTypes.Length)typ="all types";else if(types==0)typ="no type";
		return rar+"  ·  "+typ;
	}

	/// <summary>
	/// The tick is laid out on a 30-unit grid of the box width: seven 3-unit squares stepping down,
	/// then ten stepping up. When off, only the box is drawn.
	/// </summary>
	void AutoCheck(Rect box,bool on,Color c,bool hov){
		ChamferBox(box,on?c:Hud.IC.shade,hov?Color.white:on?Color.Lerp(c,Color.white,.4f):Hud.IC.slateHi,2f);
		if(!on)return;
		float u=box.width/30f;
		for(int i=0;i<7;i++)Rect(new Rect(box.x+(7+i)*u,box.y+(14+i*.6f)*u,3*u,3*u),Hud.IC.shade);
		for(int i=0;i<10;i++)Rect(new Rect(box.x+(13+i)*u,box.y+(18-i)*u,3*u,3*u),Hud.IC.shade);
	}

	void DrawAutoSellPanel(Player p,Rect P){
		if(!autoOpen)return;SellCardPointer();bool vip=Entitlements.Vip,touch=TouchControls.Active;
		// autoOpenT reaches 1 in about 1/6 s; k is a cubic ease-out, so at 0.5 k is 0.875 and the
		// panel sits 2.5 px below its final spot.
		autoOpenT=Mathf.MoveTowards(autoOpenT,1f,GuiDt*6f);
		float k=1f-Mathf.Pow(1f-autoOpenT,3f);
		Rect(P,new Color(Hud.IC.shade.r,Hud.IC.shade.g,Hud.IC.shade.b,.72f*k));
		float w=touch?1400f:940f,h=touch?846f:690f;
		// Zoom only applies on touch; j rounds font sizes with it.
		float z=touch?UxHdZoom:1f;
		int j(float v)=>Mathf.RoundToInt(v*z);
		Rect q=new Rect(Mathf.Round(P.center.x-w/2f),Mathf.Round(P.center.y-h/2f+(1f-k)*20f),w,h);
		Color gold=AutoGold;
		Rect(new Rect(q.x+8,q.y+12,w,h),new Color(0,0,0,.5f));
		ChamferBox(q,Hud.IC.panel,Hud.IC.shade,3f);
		Frame(new Rect(q.x+3,q.y+3,w-6,h-6),Hud.IC.slate,2f);
		Frame(new Rect(q.x+6,q.y+6,w-12,h-12),Hud.IC.frameIn,1f);
		for(int i=0;i<4;i++)CornerOrnament(q,i);
		Diamond(q.center.x,q.y+1,16,Hud.IC.goldDark);Diamond(q.center.x,q.y+1,13,Hud.IC.gold);Gem(q.center.x,q.y+1,10,gold);
		FancyText(q.center.x,q.y+32,"AUTO-SELL",3f*z,Color.white);
		float tw=PixelFont.Width("AUTO-SELL",3f*z);
		Rect badge=new Rect(q.center.x+tw/2f+16f,q.y+UxHdAccount,46f*z,24f*z);ChamferBox(badge,Hud.IC.goldDark,gold,2f);
		PixelFont.Draw(badge.center.x,badge.y+badge.height/2f-4.55f*z,"VIP",UxHdZoom*z,Art.Hex("fff0b8"),true);
		Text(new Rect(q.x+40f,q.y+66*z,w-80f,24*z),"Matching drops turn into gold as you pick them up - the same price as selling by hand, even with a full bag.",j(UxDeskReadPx),Hud.IC.label,TextAnchor.MiddleCenter,true);
		float x=q.x+40f,t=w-80f,y=q.y+(touch?128f:104f);
		PixelFont.Draw(x,y,"RARITY",1.6f*z,Hud.IC.label,false);
		// Five cards and four gaps share the width; on desktop t is 860, so each card is 172 wide.
		y+=22*z;float gap=12f,rw=(t-4*gap)/5f,rh=touch?136f:124f;
		for(int i=0;i<5;i++){
			// The first four come from AutoSell.Rarities; the fifth is always Mythic, drawn locked
			// and never on or hoverable.
			Rarity rv=i<4?(Rarity)AutoSell.Rarities[i]:Rarity.Mythic;bool never=rv==Rarity.Mythic,on=!never&&AutoSell.Sells(rv);
			Color rc=Loot.RarityColor(rv);Rect rc2=new Rect(x+i*(rw+gap),y,rw,rh);bool hr=!never&&rc2.Contains(mouse);
			ChamferBox(rc2,on?new Color(rc.r*.16f,rc.g*.16f,rc.b*.16f,1f):Hud.IC.card,on?rc:hr?Hud.IC.slateHi:Hud.IC.slate,on?3:2);
			if(on)Rect(new Rect(rc2.x+4,rc2.y+4,rc2.width-8,4),rc);
			Gem(rc2.center.x,rc2.y+rh*.22f,13f*z,on?rc:new Color(rc.r*.45f,rc.g*.45f,rc.b*.45f,1f));
			string nm=Loot.RarityName(rv).ToUpperInvariant();float nf=1.8f*z;
			while(nf>1.2f&&PixelFont.Width(nm,nf)>rc2.width-14f)nf-=.1f;
			PixelFont.Draw(rc2.center.x,rc2.y+rh*.4f,nm,nf,on?Color.white:Hud.IC.label,true);
			Rect sub=new Rect(rc2.x,rc2.y+rh*.57f-10f*z,rc2.width,20f*z);
			if(never){
				Text(sub,"never sold",j(14f),Art.Hex("ff8ab0"),TextAnchor.MiddleCenter,true);
				float tx=rc2.center.x,lockY=rc2.yMax-18*z;
				Frame(new Rect(tx-6*z,lockY-13*z,12*z,9*z),Hud.IC.label,2f*z);Rect(new Rect(tx-9*z,lockY-6*z,18*z,12*z),Hud.IC.label);Rect(new Rect(tx-1*z,lockY-2*z,2*z,4*z),Hud.IC.shade);
			}else{
				Text(sub,on?"sold":"kept",j(14f),on?Art.Hex("ffe08a"):Hud.IC.dim,TextAnchor.MiddleCenter,true);
				AutoCheck(new Rect(rc2.center.x-14*z,rc2.yMax-36*z,28*z,28*z),on,rc,hr);
				// Toggles the bit at the rarity's integer value in Mask.
				if(hr&&clicked&&clickButton==0){clicked=false;AutoSell.Mask^=(1<<(int)rv);Sfx.Play("ui",.5f,.08f);}
			}
		}
		y+=rh+22*z;
		// The warning sits in the 22-unit gap above the next header.
		if(AutoSell.Sells(Rarity.Legendary))Text(new Rect(x,y-22*z,t,20*z),"Legendaries sold automatically cannot be bought back.",j(13f),Art.Hex("ff9a5a"),TextAnchor.MiddleRight,true);
		PixelFont.Draw(x,y,"ITEM TYPES",1.6f*z,Hud.IC.label,false);
		y+=22*z;float tileH=touch?60f:50f,tw2=(t-3*gap)/4f;
		for(int i=0;i<4;i++){
			bool on=(AutoSell.Types&AutoTypes[i])!=0;Rect tr=new Rect(x+i*(tw2+gap),y,tw2,tileH);bool hr=tr.Contains(mouse);
			ChamferBox(tr,on?new Color(Hud.IC.violet.r*.3f,Hud.IC.violet.g*.3f,Hud.IC.violet.b*.3f,1f):Hud.IC.card,on?Hud.IC.violetHi:hr?Hud.IC.slateHi:Hud.IC.slate,2f);
			float isz=tileH-18f;
			// GUI.color is saved and restored so the dimming only touches the icon.
			Color dimc=GUI.color;GUI.color=on?Color.white:new Color(Hud.IC.label.r,Hud.IC.label.g,Hud.IC.label.b,.7f);
			// The icon is skipped when slotIcons is null or that texture is missing.
			if(slotIcons!=null&&slotIcons[(int)AutoTypeIcons[i]])GUI.DrawTexture(new Rect(tr.x+12,tr.y+9,isz,isz),slotIcons[(int)AutoTypeIcons[i]]);
			GUI.color=dimc;
			Text(new Rect(tr.x+18f+isz,tr.y,tr.width-30f-isz-34f*z,tileH),AutoTypeNames[i],j(16f),on?Color.white:Hud.IC.label,TextAnchor.MiddleLeft,true);
			AutoCheck(new Rect(tr.xMax-12-26f*z,tr.center.y-13f*z,26f*z,26f*z),on,Hud.IC.violet,hr);
			if(hr&&clicked&&clickButton==0){clicked=false;AutoSell.Types^=AutoTypes[i];Sfx.Play("ui",.5f,.08f);}
		}
		y+=tileH+22*z;
		PixelFont.Draw(x,y,"ALWAYS KEEP",1.6f*z,Hud.IC.label,false);
		y+=24*z;
		string[] kw={"Upgrades for my hero","Near-perfect rolls (90%+ quality)","Legendary powers new to my Codex"};
		// Keep bits 1, 2 and 4 match the labels above by index.
		int[] km={1,2,4};
		float rowH=touch?46f:36f;
		for(int i=0;i<3;i++){
			bool on=AutoSell.Keeps(km[i]);Rect rr=new Rect(x,y,t,rowH-4f);bool hr=rr.Contains(mouse);
			if(hr)Rect(rr,new Color(1f,1f,1f,.04f));
			AutoCheck(new Rect(rr.x+6,rr.center.y-13f*z,26f*z,26f*z),on,Hud.IC.violet,hr);
			Text(new Rect(rr.x+20f+26*z,rr.y,rr.width-40f,rr.height),kw[i],j(17f),hr?Color.white:Hud.IC.text,TextAnchor.MiddleLeft,true);
			if(hr&&clicked&&clickButton==0){clicked=false;AutoSell.Keep^=km[i];Sfx.Play("ui",.5f,.08f);}
			y+=rowH;
		}
		Text(new Rect(x,y,t,20f*z),"Mythic items, relics and Primal items are never sold.",j(13f),Hud.IC.dim,TextAnchor.MiddleLeft,true);
		y+=30*z;
		// mis is true when no rarity or no type is chosen, which disables TURN ON.
		bool mis=AutoSell.Mask==0||AutoSell.Types==0;bool isOn=AutoSell.Active;
		float bot=touch?58f:52f;Rect info=new Rect(x,y,t,bot);
		float pulse=.5f+.5f*Mathf.Sin(Time.unscaledTime*2.42f);
		if(isOn){
			Frame(new Rect(info.x-3,info.y-3,info.width+6,info.height+6),new Color(gold.r,gold.g,gold.b,.18f+.22f*pulse),2f);
			ChamferBox(info,L2(.17f,.12f,.03f),Color.Lerp(gold,Art.Hex("fff3b0"),pulse*.7f),2f);
			Gem(info.x+26,info.center.y,8f*z,Color.Lerp(gold,Art.Hex("fff3b0"),pulse));
		}else{
			ChamferBox(info,Hud.IC.card,Hud.IC.slate,2f);Gem(info.x+26,info.center.y,7f*z,Hud.IC.slateHi);
		}
		// Precedence: active, then switched off, then not VIP, then nothing chosen; the next line
		// overrides to "VIP ONLY" for a non-VIP player with the switch off.
		string headline=isOn?"AUTO-SELL IS ON":!AutoSell.On?"AUTO-SELL IS OFF":!vip?"PAUSED - VIP HAS ENDED":"PICK A RARITY AND A TYPE";
		if(!vip&&!AutoSell.On)headline="VIP ONLY";
		PixelFont.Draw(info.x+50,info.center.y-3.5f*1.7f*z,headline,1.7f*z,isOn?Art.Hex("ffeaa8"):Hud.IC.label,false);
		// Session totals take the right side over the "Nothing is selected" warning.
		if(AutoSell.SessionCount>0)Text(new Rect(info.x,info.y,info.width-18,info.height),"This session: "+AutoSell.SessionCount+" sold  ·  +"+GroupedCount(AutoSell.SessionGold)+" gold",j(16f),Art.Hex("ffe08a"),TextAnchor.MiddleRight,true);
		else if(mis&&AutoSell.On&&vip)Text(new Rect(info.x,info.y,info.width-18,info.height),"Nothing is selected",j(15f),Art.Hex("ff9a5a"),TextAnchor.MiddleRight,true);
		// Buttons are anchored to the panel bottom, not to y; CLOSE has a fixed width and the
		// action button fills the rest.
		float ba=touch?68f:56f,by=q.yMax-ba-22f;
		Rect closeR=new Rect(x,by,touch?300:220,ba);
		// Returning here skips the action button and the Escape check for this frame.
		if(BigAction(closeR,"CLOSE",Hud.IC.card,Hud.IC.slate,true)){autoOpen=false;return;}
		Rect actR=new Rect(x+(touch?320:240),by,t-(touch?320:240),ba);
		if(!vip){
			if(BigAction(actR,"GET VIP",Hud.IC.violetDark,Hud.IC.violet,true)){autoOpen=false;OpenVip(1);return;}
		}else if(AutoSell.On){
			// Turning off leaves the panel open.
			if(BigAction(actR,"TURN OFF",Hud.IC.card,Hud.IC.slateHi,true)){AutoSell.On=false;Log("Auto-sell is off.",Hud.IC.label);}
		}else{
			if(BigAction(actR,"TURN ON",L2(.32f,.22f,.06f),gold,!mis)){AutoSell.On=true;Log("Auto-sell is on: "+AutoSellSummary(),gold);Sfx.Play("gold",.5f,.08f);}
		}
		// Escape is consumed so later handlers in the same frame do not see it.
		if(Event.current.type==EventType.KeyDown&&Event.current.keyCode==KeyCode.Escape){Event.current.Use();autoOpen=false;}
	}
}
}
