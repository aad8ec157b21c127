using UnityEngine;
using Random = UnityEngine.Random;

namespace Jalsafen{
public partial class Hud:MonoBehaviour{
    Rect DrawTriadHeroPlateWithLive06(Vector2 at,string hero,int level,PlayerClass cls,float alpha,int rank,bool vip,bool live){
        var g=LayoutHeroPlate06(at,hero,level,cls,rank,vip,live);
        DrawTriadGeometry06(g,rank,vip,alpha);
        return g.Bounds;
    }
    // Live badge beside a hero plate: hover peeks the stream, a left click opens the channel.
    Rect DrawTriadLive06(Vector2 at,string hero,int level,PlayerClass cls,int rank,bool vip,string login,float alpha,bool interactive,TwitchLink.Site site){
        if(string.IsNullOrEmpty(login))return new Rect();
        var r=LayoutHeroPlate06(at,hero,level,cls,rank,vip,true).Live;
        if(alpha<=0f)return r;
        bool hover=interactive&&r.Contains(mouse);
        TriadNameplateArt06.DrawLive(r,Mathf.Clamp01(alpha),hover);
        if(hover){
            badgeHover=true;
            LivePeek(r,login,interactive,site);
            // The click is consumed only on a left button over the badge, so the same click is not
            // handled by widgets drawn later.
            if(clicked&&clickButton==0){
                clicked=false;
                Sfx.Play("ui",0.5f,0.08f);
                Online.OpenLink(TwitchLink.ChannelUrl(site,login));
            }
        }
        // Blocking the badge rect keeps world input from passing through it, even when it is not
        // hovered.
        if(interactive)Block(r);
        return r;
    }
    // Sample plate scaled to fit the preview area (capped at UxHdZoom), repaint only.
    void DrawHeroNameplatePreview06(Rect area,HeroNameplateStyle06 selectedStyle){
        if(Event.current==null||Event.current.type!=EventType.Repaint)return;
        var g=LayoutHeroPlateStyle06(Vector2.zero,"Rowan",188,PlayerClass.Ranger,6,true,true,selectedStyle);
        // 8px of padding is reserved inside the area, and the plate is never enlarged beyond
        // UxHdZoom. A zero or negative fit leaves the preview blank.
        float s=Mathf.Min(UxHdZoom,(area.width-8f)/g.Bounds.width,(area.height-8f)/g.Bounds.height);
        if(s<=0f)return;
        var m=GUI.matrix;
        try{
            Vector2 o=area.center-g.Bounds.center*s;
            // Scales about the plate's centre so it lands centred in the area. The finally block
            // restores the matrix even if drawing throws.
            GUI.matrix=m*Matrix4x4.TRS(new Vector3(o.x,o.y),Quaternion.identity,new Vector3(s,s,1f));
            DrawTriadGeometry06(g,6,true,1f);
            TriadNameplateArt06.DrawLive(g.Live,1f,false);
        }finally{GUI.matrix=m;}
    }

    // ---- Notices 16 -----------------------------------------------------------
    // Master gate: LiveConfig's `notices16` key is the kill switch.
    public static bool Notices16On=>!LiveConfig.Off("notices16");
    // Animation clock: unscaled wall-clock time.
    static float Clock16=>Time.unscaledTime;
    static bool ChatClear16=>true;
    // Shows a banner and remembers the glyph for its emblem. A no-op in the ghost arena.
    public static void EventBanner(string glyph,string title,string sub,Color c){
        if(Ghosts.Active)return;
        ShowBanner(title,sub,c,null);
        bannerGlyph16=glyph;
    }

    // ---- cached procedural art -------------------------------------------------
    // Procedural art is baked once into cached textures and tinted at draw time.
    static Texture2D Radial16=>radial16?radial16:radial16=Tex16(NoticeArt16.Radial(64),64,64,"notice16 glow",FilterMode.Bilinear);
    static Texture2D Ring16=>ring16?ring16:ring16=Tex16(NoticeArt16.Ring(64),64,64,"notice16 ring",FilterMode.Point);
    static Texture2D Shine16=>shine16?shine16:shine16=Tex16(NoticeArt16.Shine(VipGlyphSize07,64),VipGlyphSize07,64,"notice16 shine",FilterMode.Bilinear);
    // Source rows arrive top-down; Unity textures are stored bottom-up.
    static Texture2D Tex16(byte[] top,int w,int h,string name,FilterMode filter=FilterMode.Point){
        var pix=new Color32[w*h];
        // Row y of the source lands in texture row h-1-y. For h=64, source row 0 becomes texture
        // row 63. Each pixel reads four bytes, so top must hold at least w*h*4.
        for(int y=0;y<h;y++)for(int x=0;x<w;x++){int i=(y*w+x)*4;pix[(h-1-y)*w+x]=new Color32(top[i],top[i+1],top[i+2],top[i+3]);}
        var t=new Texture2D(w,h,TextureFormat.RGBA32,false,false);t.name=name;t.filterMode=filter;t.wrapMode=TextureWrapMode.Clamp;t.hideFlags=HideFlags.DontSave;
        // Apply(false,true) skips mipmaps and marks the texture no longer readable, which releases
        // the CPU copy; later SetPixels calls on it would fail.
        t.SetPixels32(pix);t.Apply(false,true);return t;
    }
    static Texture2D Emblem16(string glyph,Color accent,bool flash=false){
        if(string.IsNullOrEmpty(glyph))return null;
        // Cache key packs the accent's r, g and b bytes into one int (r | g<<8 | b<<16), so
        // accents that round to the same 8-bit colour share an emblem, and alpha is ignored.
        Color32 c=accent;var key=(glyph,c.r|c.g<<8|c.b<<16,flash);
        if(emblems16.TryGetValue(key,out var hit))return hit;
        // At 64 entries every cached emblem texture is destroyed before the map is cleared, so
        // texture memory is released rather than just dropped from the map.
        if(emblems16.Count>=64){foreach(var kv in emblems16)if(kv.Value)Destroy(kv.Value);emblems16.Clear();}  // glyph kit × accent is tiny; this only guards drift
        var raw=SkillArt16.PaintEmblem(glyph,c.r/255f,c.g/255f,c.b/255f);
        // The attention flash: flat white where the glyph is solid, cleared elsewhere.
        if(raw!=null&&flash)for(int i=0;i<raw.Length;i+=4){bool on=raw[i+3]>200;raw[i]=raw[i+1]=raw[i+2]=255;raw[i+3]=(byte)(on?255:0);} 
        // Emblems are baked at 48px.
        var tex=raw==null?null:Tex16(raw,48,48,"notice16 "+glyph);
        // A null result is cached too, so a glyph with no art is not painted again on every
        // lookup.
        emblems16[key]=tex;return tex;
    }
    // Cached plate sprites keyed by size, accent, style and well; a fixed cap with
    // least-recently-used eviction keeps changing sizes from leaking texture memory.
    static Texture2D Plate16(int w,int h,Color accent,int style,int well){
        Color32 c=accent;int rgb=c.r|c.g<<8|c.b<<16;
        // The e.tex check skips entries whose texture was destroyed, and a hit refreshes used so
        // the entry counts as recently drawn.
        foreach(var e in plates16)if(e.w==w&&e.h==h&&e.rgb==rgb&&e.style==style&&e.well==well&&e.tex){e.used=Time.frameCount;return e.tex;}
        // At the cap the entry with the smallest used frame is evicted and its texture destroyed
        // before a new one is baked, so the list never grows past PLATE16CAP.
        if(plates16.Count>=PLATE16CAP){int oldest=0;for(int i=1;i<plates16.Count;i++)if(plates16[i].used<plates16[oldest].used)oldest=i;if(plates16[oldest].tex)Destroy(plates16[oldest].tex);plates16.RemoveAt(oldest);}
        var t=Tex16(NoticeArt16.Plate(w,h,c.r/255f,c.g/255f,c.b/255f,style,well),w,h,"notice16 plate");
        plates16.Add(new PlateTex16{w=w,h=h,rgb=rgb,style=style,well=well,tex=t,used=Time.frameCount});return t;
    }
    const int PLATE16CAP=12;

    static void Draw16(Rect r,Texture t,Color c){
        // Draws only in the Repaint event and skips near-invisible colours; other IMGUI events
        // would just repeat work.
        if(!t||c.a<=0.003f||Event.current==null||Event.current.type!=EventType.Repaint)return;
        var o=GUI.color;GUI.color=c;GUI.DrawTexture(r,t);GUI.color=o;
    }
    static void Fill16(Rect r,Color c){Draw16(r,Texture2D.whiteTexture,c);}
    static Color A16(Color c,float a){c.a*=a;return c;}
    // Ease-out cubic: fast open, gentle settle.
    static float Ease16(float x){x=Mathf.Clamp01(x);float u=1f-x;return 1f-u*u*u;}
    // Smoothstep: arrives with zero slope.
    static float Smooth16(float x){x=Mathf.Clamp01(x);return x*x*(3f-2f*x);}
    // Overshooting settle: passes 1.0 before landing on it. Drives positions and
    // scales, never alphas.
    static float Back16(float x){x=Mathf.Clamp01(x);float u=x-1f;return 1f+2.70158f*u*u*u+1.70158f*u*u;}
    // Deterministic per-index value in [0,1) — no global RNG touched.
    static float Hash16(int i,int s){unchecked{uint h=(uint)i*374761393u+(uint)s*668265263u+1013904223u;h=(h^(h>>13))*1274126177u;return ((h^(h>>16))&0xFFFFFF)/16777216f;}}
    // Label styles from the skin font, cached per size and weight.
    GUIStyle Style16(int size,bool bold=false){
        Font font=GUI.skin.label.font!=null?GUI.skin.label.font:GUI.skin.font;
        // A font change invalidates every cached style, because each style has the old font baked
        // in.
        if(font!=styles16Font){styles16.Clear();styles16Font=font;}
        size=Mathf.Clamp(size,10,96);
        // Size and weight packed into one key: size 20 bold gives 41, size 20 regular gives 40.
        int key=size*2|(bold?1:0);
        if(!styles16.TryGetValue(key,out var s)){
            s=new GUIStyle(GUI.skin.label){font=font,fontSize=size,fontStyle=bold?FontStyle.Bold:FontStyle.Normal,richText=false,wordWrap=false,clipping=TextClipping.Clip,alignment=TextAnchor.MiddleLeft,padding=new RectOffset(),margin=new RectOffset(),contentOffset=Vector2.zero};
            s.normal.textColor=s.hover.textColor=s.focused.textColor=s.active.textColor=Color.white;  // tinted at draw time
            styles16[key]=s;
        }
        return s;
    }
    /// <summary>
    /// Never shorter than 1.22× the font size, rounded up. A 20px font gives at least 25px.
    /// </summary>
    static float LineHeight16(GUIStyle s){return Mathf.Ceil(Mathf.Max(s.lineHeight,s.fontSize*1.22f));}
    static void Label16(Rect r,string text,GUIStyle s,Color c){
        if(c.a<=0.003f||string.IsNullOrEmpty(text))return;
        var o=GUI.color;GUI.color=c;GUI.Label(r,text,s);GUI.color=o;
    }
    // The largest pixel size from px down to minPx whose full run fits; 0 says it
    // does not fit at any of them (caller elides or stacks).
    static int TitlePx16(string title,int px,int minPx,float width){for(int x=px;x>=minPx;x--)if(PixelFont.Width(title,x)<=width)return x;return 0;}
    /// <summary>
    /// Draw is offset by one pixel unit on each axis, which matches the 2*px added to widths in
    /// NoticePixelWrap20.
    /// </summary>
    static void Pixel16(float x,float y,string text,int px,Color c){PixelFont.Draw(x+px,y+px,text,px,c,false,true,true);}
    static int EmblemK16(float d,bool touch){
        // On touch the scale is cut to 75% before rounding, with a floor of 1. For d=2, desktop
        // gives 2 and touch gives floor(1.75)=1.
        return Mathf.Max(1,Mathf.FloorToInt(d*(touch?0.75f:1f)+0.25f));
    }
    static float Margin16(float d){return Mathf.Max(3f,Mathf.Round((TouchControls.Active?3f:6f)*d));}
    /// <summary>
    /// Density is the smaller of the pixel ratio and the short safe-frame edge over 360, clamped to
    /// 0.5–4. For a 1080-wide safe frame with ratio 3, the result is 3.
    /// </summary>
    static float NoticeDensity19{get{return Mathf.Clamp(Mathf.Min(PauseDisplayMetrics.PixelRatio,Mathf.Min(SafeFrame.Frame.width,SafeFrame.Frame.height)/360f),0.5f,4f);}}
    // Cleans remote notice copy, turns ellipses into dots and collapses dot runs.
    static string NoticeLiteral20(string text){
        text=ChatText09.Clean(text??"",1024).Replace("…",".");
        while(text.Contains("..."))text=text.Replace("...",".");
        return text.Trim();
    }
    // Pixel-font title sizes (7-pixel glyph rows) from the UI scale.
    static int NoticeTitlePx20(float d)=>Mathf.Max(2,Mathf.CeilToInt(UxSdSep*d/7f));
    /// <summary>
    /// The scaled separation is rounded to whole pixels before dividing, so tracker titles can
    /// differ by one px step from NoticeTitlePx20 at the same d.
    /// </summary>
    static int TrackerTitlePx22(float d)=>Mathf.Max(2,Mathf.CeilToInt(Mathf.RoundToInt(UxSdSep*d)/7f));
    static ChatText09.Layout NoticeWrap20(string text,GUIStyle style,float width)=>
        ChatText09.Wrap(NoticeLiteral20(text),style,Mathf.Max(1f,width),0);
    static ChatText09.Layout NoticePixelWrap20(string text,int px,float width)=>
        ChatText09.Wrap(NoticeLiteral20(Loc.T(text)),value=>PixelFont.Width(Loc.Raw(value),px)+2*px,Mathf.Max(1f,width),0);
    // A rare whose name would wrap falls back to its creature type (the name up to
    // the first ","); if that is missing the full name stays.
    string RareIdentity20(Unit unit,GUIStyle body,float width){
        string name=NoticeLiteral20(SafeText(Loc.T(unit.displayName)));
        if(NoticeWrap20(name,body,width).lines.Length<=1)return name;
        var e=unit as Enemy;
        if(e!=null&&e.rareId!=RareId.None){
            string type=Enemy.Rare(e.rareId).name;
            if(!string.IsNullOrEmpty(type)){
                // comma>0 keeps a leading comma from producing an empty type name.
                int comma=type.IndexOf(',');if(comma>0)type=type.Substring(0,comma);
                return NoticeLiteral20(SafeText(Loc.T(type)));
            }
        }
        return name;
    }
    string RiftStatus20(Rift r,Player p){
        if(r.Wave!=0)return Loc.T("Wave "+r.Wave+"/3  ·  "+r.Alive+" left");
        return Mathf.RoundToInt((r.transform.position-p.Pos).magnitude)+" m";
    }
    string RareSuffix20(Unit u,bool chase,float distance)=>Loc.T("Lv "+u.level)+(chase?"  ·  "+Mathf.RoundToInt(distance)+" m":"");
    /// <summary>
    /// Card width is floored to a multiple of k, then the emblem column, five extra k steps, a 6pt
    /// gap, the margin and 2k of right padding are subtracted. The same chrome appears in
    /// TrackerHeaderWidth22 and RiftRowWidth22, so all three must change together.
    /// </summary>
    float TrackerTextWidth20(float width,float d){int k=EmblemK16(d,true);float margin=TrackerMargin22(d),emblem=TrackerEmblem22(d);return Mathf.Floor(width/k)*k-((Mathf.Ceil((emblem+2f*margin)/k)+5)*k+Mathf.Round(6*d))-margin-2*k;}
    // Suffix width measured with the identity's own style, plus a 6pt gap, so the
    // identity wraps only when the level and distance would not otherwise fit.
    ChatText09.Layout RareLines20(Unit u,float d,float width,out float suffixWidth,out string suffix){
        var body=Style16(Mathf.Max(12,Mathf.RoundToInt(UxSdSep*d)),false);
        // EscapesIn of zero or more marks an enemy that is fleeing, and only then is its distance
        // shown.
        var chased=u is Enemy e&&e.EscapesIn>=0f;
        suffix=RareSuffix20(u,chased,Player.I?(u.Pos-Player.I.Pos).magnitude:0);
        suffixWidth=body.CalcSize(new GUIContent(suffix)).x;
        float identityWidth=Mathf.Max(1f,TrackerTextWidth20(width,d)-suffixWidth-6*d);
        // A Vagrant shows no identity line, only the suffix.
        if(u is Enemy t&&t.rareId==RareId.Vagrant)return NoticeWrap20("",body,identityWidth);
        return NoticeWrap20(RareIdentity20(u,body,identityWidth),body,identityWidth);
    }
    // Shortens server event titles and reduces their copy to the place they name.
    void CompactEventCopy20(string glyph,ref string title,ref string sub){
        if(title=="SHADOW RIFT"){
            title="RIFT";
            if(Rift.Current&&Rift.Current.zone!=null)sub=Rift.Current.zone.name;
        }else if(title=="RARE MONSTER"){
            title="RARE";
            int at=(sub??"").IndexOf(" stirs in ",System.StringComparison.Ordinal);
            // Offset 10 is the length of " stirs in ", so sub keeps only the place name, minus any
            // trailing "!".
            if(at>=0){sub=sub.Substring(at+10).TrimEnd('!');return;}
            Unit nearest=null;float best=float.MaxValue;
            if(Player.I){
                foreach(var u in Unit.All){
                    if(u&&!u.dead&&u.rare&&!u.isBoss&&u.team!=Team.Player){
                        // Squared distances are enough for picking the nearest unit and avoid a
                        // square root.
                        float dist=(u.Pos-Player.I.Pos).sqrMagnitude;
                        if(dist<best){best=dist;nearest=u;}
                    }
                }
            }
            if(nearest)sub=World.ZoneName(nearest.Pos);
        }else if(title=="TREASURE GOBLIN!"){
            title="TREASURE";
            const string giggles="Something giggles in ";
            if((sub??"").StartsWith(giggles)){
                // The search for "..." starts after the prefix. If there is none, everything after
                // the prefix is kept.
                int end=sub.IndexOf("...",giggles.Length,System.StringComparison.Ordinal);
                sub=end>0?sub.Substring(giggles.Length,end-giggles.Length):sub.Substring(giggles.Length);
            }
        }else if(glyph=="n_portal"&&title=="ESCAPED!"){
            sub="Treasure Goblin";
        }else if(title=="TREASURE GOBLIN SLAIN!"){
            title="RARE SLAIN!";
        }
    }
    static float NoticeHitDensity19 => Mathf.Min(PauseDisplayMetrics.PixelRatio,Mathf.Max(1f,SafeFrame.Frame.height/320f));
    static bool CircleOverlaps19(Rect r,Vector2 center,float radius){var p=new Vector2(Mathf.Clamp(center.x,r.x,r.xMax),Mathf.Clamp(center.y,r.y,r.yMax));return (p-center).sqrMagnitude<radius*radius;}
    // Mobile notices stay inside the visual bounds and off the device cutout, the
    // collected obstacles, the stick and every visible touch button.
    bool MobileNoticeFits19(Rect r,float gap){
        var bounds=MobileNoticeBounds23(SafeFrame.Frame);
        // The device cutout is tested only when an island is reported, and it is padded by gap on
        // every side.
        if(r.x<bounds.x+gap||r.y<bounds.y+gap||r.xMax>bounds.xMax-gap||r.yMax>bounds.yMax-gap||(SafeFrame.HasIsland&&r.Overlaps(MobileNoticeCutout23(gap))))return false;
        foreach(var o in mobileNoticeObstacles19)if(r.Overlaps(new Rect(o.x-gap,o.y-gap,o.width+2f*gap,o.height+2f*gap)))return false;
        // Touch positions are authored against a 720-high frame. u scales them and their radii,
        // plus 4 units of slack, to the actual safe frame.
        float u=SafeFrame.Frame.height/720f;
        if(CircleOverlaps19(r,SafeFrame.Frame.position+TouchControls.StickHome*u,(TouchControls.StickR+4f)*u))return false;
        foreach(var b in TouchControls.Buttons)if(TouchControls.Visible(b)&&CircleOverlaps19(r,SafeFrame.Frame.position+b.c*u,(b.r+4f)*u))return false;
        return true;
    }
    // Height of a tracker card: the rift card without a rare, the rare card with one.
    float TrackerHeight19(float d,Unit rare,float width){
        var body=Style16(Mathf.Max(12,Mathf.RoundToInt(UxSdSep*d)),false);
        int k=EmblemK16(d,true),px=TrackerTitlePx22(d);
        float margin=TrackerMargin22(d),gap=Mathf.Max(2,Mathf.Round(2*d));
        // Without a rare, the height is the larger of emblem plus margins and one text row (pixel
        // title at least 9px tall) plus spacing. It is rounded up to a multiple of k so the plate
        // stays on the emblem grid.
        if(!rare){float text=Mathf.Max(9*px,LineHeight16(body));return Mathf.Ceil(Mathf.Max(TrackerEmblem22(d)+2f*margin,text+d+gap+2f*margin)/k)*k;}
        int lines=RareLines20(rare,d,width,out _,out _).lines.Length;
        // At least one body line is counted, so a Vagrant's empty identity still reserves a row.
        float text2=9*px+d+Mathf.Max(1,lines)*LineHeight16(body)+d+gap;
        return Mathf.Ceil(Mathf.Max(TrackerEmblem22(d)+2f*margin,text2+2f*margin)/k)*k;
    }
    // Side space beside a physical island exists only on touch, in landscape.
    static bool MobileNoticeSideSpace23 =>
        TouchControls.Active&&Screen.width>Screen.height&&
        (SafeFrame.Side==2||SafeFrame.Side==3)&&
        SafeFrame.Island.width>0&&SafeFrame.Island.height>0;
    /// <summary>
    /// With side space the bounds reach x=0, so a card may use the strip beside the island. The
    /// island itself is then excluded by MobileNoticeFits19.
    /// </summary>
    static Rect MobileNoticeBounds23(Rect safe)=>MobileNoticeSideSpace23?UnityEngine.Rect.MinMaxRect(0,safe.y,safe.xMax,safe.yMax):safe;
    static Rect MobileNoticeCutout23(float gap){var i=SafeFrame.Island;return new Rect(i.x-gap,i.y-gap,i.width+2f*gap,i.height+2f*gap);}
    static float MobileNoticeAvoidCutout23(float left,float top,float width,float height,float gap){
        // Only a left island (Side 2) shifts the card. Otherwise the left edge is unchanged.
        if(!MobileNoticeSideSpace23||SafeFrame.Side!=2||!new Rect(left,top,width,height).Overlaps(MobileNoticeCutout23(gap)))return left;
        return Mathf.Ceil(SafeFrame.Island.xMax+gap);
    }
    static float MobileNoticeLeft22(Rect header,Rect safe,float width,float d){
        bool sides=MobileNoticeSideSpace23;
        var visual=MobileNoticeBounds23(safe);
        float visualInset=sides?Mathf.Max(8f*d,8f*SafeFrame.Pt):Mathf.Max(3f,Mathf.Round(4f*d));
        float min=Mathf.Ceil(visual.x+visualInset),max=Mathf.Floor(visual.xMax-width-visualInset);
        // Math.Max(min,max) keeps the clamp valid when the card is wider than the available space.
        // In that case it pins to min.
        return Mathf.Clamp(sides?min:Mathf.Round(header.x-8f*d),min,Mathf.Max(min,max));
    }
    bool MobileTrackerSlot22(float left,float top,float width,float height,float gap,out Rect slot){
        // Candidate tops are the requested top plus the bottom edge, plus gap, of every obstacle,
        // the stick and each visible button. They are tried in ascending order, so the first fit
        // is the highest free slot.
        slot=new Rect();mobileNoticeYs19.Clear();mobileNoticeYs19.Add(Mathf.Ceil(top));
        foreach(var o in mobileNoticeObstacles19)if(o.yMax+gap>=top)mobileNoticeYs19.Add(Mathf.Ceil(o.yMax+gap));
        var safe=SafeFrame.Frame;float u=safe.height/720f;
        mobileNoticeYs19.Add(Mathf.Ceil(safe.y+(TouchControls.StickHome.y+TouchControls.StickR+4f)*u+gap));
        foreach(var b in TouchControls.Buttons)if(TouchControls.Visible(b))mobileNoticeYs19.Add(Mathf.Ceil(safe.y+(b.c.y+b.r+4f)*u+gap));
        mobileNoticeYs19.Sort();
        foreach(float y in mobileNoticeYs19){
            // Obstacle and control edges above the starting top would put the card above the dock,
            // so they are skipped.
            if(y<top)continue;
            // A card that would cross a side island is pushed past it.
            var r=new Rect(MobileNoticeAvoidCutout23(left,y,width,height,gap),y,width,height);
            if(MobileNoticeFits19(r,gap)){slot=r;return true;}
        }
        return false;
    }
    void MobileTrackerBoxes19(float d,float width,bool rift,Unit rare,out Rect riftBox,out Rect rareBox){
        var safe=SafeFrame.Frame;
        float gap=Mathf.Max(3f,Mathf.Round(4f*d));
        // The notice column sits directly under the HUD column's own strip.
        var dock=NoticeFrameRelative10(new Rect(regionHudRect.x*regionHudScale,regionHudRect.y*regionHudScale,
            regionHudRect.width*regionHudScale,regionHudRect.height*regionHudScale));
        mobileNoticeObstacles19.Clear();
        var contracts=MobileContractsDrawerPixels29;
        if(contracts.width>0)mobileNoticeObstacles19.Add(contracts);
        mobileNoticeObstacles19.Add(dock);
        if(chat09Panel.width>0&&chat09Panel.height>0)mobileNoticeObstacles19.Add(chat09Panel);
        if(noticeProtect10.height>0)mobileNoticeObstacles19.Add(noticeProtect10);
        if(socialPartyMovedForEmail06.height>0)mobileNoticeObstacles19.Add(socialPartyMovedForEmail06);
        if(regionHudMinimapRectPixels.height>0)mobileNoticeObstacles19.Add(NoticeFrameRelative10(regionHudMinimapRectPixels));
        if(regionHudOnboardingRectPixels.height>0)mobileNoticeObstacles19.Add(NoticeFrameRelative10(regionHudOnboardingRectPixels));
        // Other notice rects are appended after the fixed HUD obstacles so trackers avoid them
        // too.
        foreach(var r in mobileNoticeRects19)mobileNoticeObstacles19.Add(r);
        float left=MobileNoticeLeft22(dock,safe,width,d);
        float top=Mathf.Ceil(dock.yMax+gap);
        if(noticeProtect10.height>0)top=Mathf.Max(top,Mathf.Ceil(noticeProtect10.yMax+gap));
        riftBox=rareBox=new Rect();
        // The rare card starts below the rift card only when the rift found a slot. Otherwise both
        // searches begin at the same top.
        if(rift&&MobileTrackerSlot22(left,top,width,TrackerHeight19(d,null,width),gap,out riftBox))top=riftBox.yMax+gap;
        if(rare)MobileTrackerSlot22(left,top,width,TrackerHeight19(d,rare,width),gap,out rareBox);
    }
    string RiftRow22(Rift r,Player p){
        return r.Wave==0?Mathf.RoundToInt((r.transform.position-p.Pos).magnitude)+" m  ·  "+Mathf.CeilToInt(Mathf.Max(0,r.ClosesIn))+"s":r.Wave+"/3  ·  "+r.Alive+(Loc.Pt?" vivos":" left");
    }
    float RiftRowWidth22(Rift r,Player p,float d){
        int k=EmblemK16(d,true),px=TrackerTitlePx22(d);
        // Subtracting TrackerTextWidth20(0,d) adds back the card chrome, since that call returns
        // only the negative chrome.
        float width=PixelFont.Width("RIFT",px)+2*px+Style16(Mathf.Max(12,Mathf.RoundToInt(UxSdSep*d)),false).CalcSize(new GUIContent(RiftRow22(r,p))).x+Mathf.Max(4,Mathf.Round(4*d))-TrackerTextWidth20(0,d);
        return Mathf.Ceil(width/k)*k;
    }
    float TrackerHeaderWidth22(string title,string tag,float d){
        int k=EmblemK16(d,true),px=TrackerTitlePx22(d);
        float chrome=(Mathf.Ceil((TrackerEmblem22(d)+2f*TrackerMargin22(d))/k)+5)*k+Mathf.Round(6*d)+TrackerMargin22(d)+2*k;
        float text=PixelFont.Width(title,px)+PixelFont.Width(tag,px)+4*px+Mathf.Max(4,Mathf.Round(4*d));
        return Mathf.Ceil((chrome+text)/k)*k;
    }
    static float TrackerMargin22(float d)=>Mathf.Max(2f,Mathf.Round(2*d));
    static float TrackerEmblem22(float d)=>Mathf.Round(UxPauseSessionTitle*d);
    // Icon box edge: 48 texels of k pixels on desktop, 24 scaled points on touch.
    static float EmblemSize19(float d,int k)=>TouchControls.Active?
		Mathf.Round(24f*d):48*k;
}
}
