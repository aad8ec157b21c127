/*
 * Draws the activities panel's IMGUI chrome: frames, cards, tabs, buttons, progress bars, icons
 * and animated glows, and it draws only during Repaint events. Each public drawer checks Ready,
 * which loads an atlas texture from Resources on demand and, while the atlas is missing, retries
 * no more than once every five seconds of unscaled time. When the atlas is present, pieces are
 * nine-sliced or fitted from fixed source rectangles; otherwise flat rectangles and edges are
 * drawn with the white texture. Procedural gradients, halos, ray frames and the beam are built on
 * first use, cached in static fields, and destroyed by Reset. Every draw multiplies the caller's
 * GUI.color by its tint and restores the old value afterwards.
 */
using UnityEngine;
namespace Jalsafen{
/// <summary>
/// Immediate-mode chrome for the activities panel. When the atlas is loaded,
/// pieces are nine-sliced or fitted crops of it; otherwise simple procedural
/// shapes are drawn instead.
/// </summary>
public static class ActivitiesArt{
    /// <summary>
    /// When true, Glow, StageAura and RevealBeam replace their sine-driven pulsing and drift with
    /// fixed values; Reset sets it back to false.
    /// </summary>
    public static bool ReducedMotion;
    /// <summary>
    /// Resources-relative path without extension, loaded by Resolve.
    /// </summary>
    const string AtlasPath="JalsafenArt/Activities/activities-chrome";
    /// <summary>
    /// SourceSize is the atlas side length in pixels, used to normalise the Sources rectangles into
    /// UVs; RayFrames is the length of the cycle that RewardRays steps through.
    /// </summary>
    const float SourceSize=1254f,RayFrames=6f;
    /// <summary>
    /// The enum order must match the Sources entries, because Uv and Glyph index Sources by
    /// (int)piece.
    /// </summary>
    enum Piece{MainFrame,ReliquaryFrame,CalendarCell,SelectedCell,TabOff,TabOn,Receive,ReceiveHover,Parchment,QuestRow,VipStrip,ProgressTrack,Crystal,Check,Crown,Coins}
    /// <summary>
    /// Atlas pixel rectangles with y measured downward from the top, one per Piece in enum order;
    /// Uv flips them into bottom-up texture space.
    /// </summary>
    static readonly Rect[] Sources={
        new Rect(22,90,308,299),new Rect(332,90,299,299),new Rect(630,95,288,288),new Rect(915,70,332,340),
        new Rect(28,456,299,150),new Rect(321,425,312,217),new Rect(625,451,294,160),new Rect(918,421,329,224),
        new Rect(26,671,301,211),new Rect(329,691,300,171),new Rect(625,690,295,174),new Rect(923,711,307,132),
        new Rect(88,902,185,284),new Rect(338,932,265,229),new Rect(628,917,277,248),new Rect(943,949,267,223)
    };
    /// <summary>
    /// Each texture is null until its builder first runs and is cleared again by Reset.
    /// </summary>
    static Texture2D atlas,navyGradient,progressGradient,halo,stageHalo,beam;
    /// <summary>
    /// After a failed load, retryAt is the unscaled time before which Resolve will not call
    /// Resources.Load again; requested marks that an attempt has been made.
    /// </summary>
    static float retryAt;static bool requested;
    /// <summary>
    /// One texture per ray frame, indexed 0 to 5 by Rays.
    /// </summary>
    static readonly Texture2D[] rays=new Texture2D[6];
    /// <summary>
    /// Reading this can trigger a load attempt; UnityEngine.Object's bool conversion makes a
    /// missing or destroyed atlas read as false.
    /// </summary>
    public static bool Ready{get{Resolve();return atlas;}}
    public static Texture2D SourceTexture{get{Resolve();return atlas;}}
    /// <summary>
    /// Counts finished Slice calls since the last Reset; Glyph draws are not counted.
    /// </summary>
    public static int NineSliceDraws{get;private set;}
    /// <summary>
    /// SubsystemRegistration runs before the first scene loads on each play start, so textures and
    /// flags from an earlier session are dropped here.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Reset(){
        // Generated textures are destroyed, while the atlas is only set to null, since it came
        // from Resources.Load.
        Release(navyGradient);Release(progressGradient);Release(halo);Release(stageHalo);Release(beam);
        for(int i=0;i<rays.Length;i++){Release(rays[i]);rays[i]=null;}
        beam=null;stageHalo=halo=progressGradient=navyGradient=atlas=null;
        requested=ReducedMotion=false;retryAt=0;NineSliceDraws=0;
    }
    static void Release(Texture2D t){
        if(!t)return;
        // Object.Destroy is deferred and meant for play mode; in edit mode the texture has to be
        // removed with DestroyImmediate.
        if(Application.isPlaying)Object.Destroy(t);else Object.DestroyImmediate(t);
    }
    static void Resolve(){
        // Returns at once when the atlas is loaded, or while a failed attempt is less than five
        // seconds old; a miss at t=10 blocks further loads until t=15.
        if(atlas||(requested&&Time.unscaledTime<retryAt))return;
        requested=true;retryAt=Time.unscaledTime+5f;
        atlas=Resources.Load<Texture2D>(AtlasPath);
        // Point filtering keeps slice samples from blending with neighbouring atlas pixels, and
        // clamping stops edge samples from wrapping.
        if(atlas){atlas.filterMode=FilterMode.Point;atlas.wrapMode=TextureWrapMode.Clamp;}
    }
    /// <summary>
    /// Layout and input events fail this check, so drawers only paint on Repaint; outside OnGUI,
    /// Event.current is null.
    /// </summary>
    static bool Painting=>Event.current!=null&&Event.current.type==EventType.Repaint;
    static Color C(string hex){return Art.Hex(hex);}
    /// <summary>
    /// The product is taken per channel, so a GUI.color the caller has already set, such as a faded
    /// alpha, still applies on top of each tint.
    /// </summary>
    static Color Multiply(Color a,Color b){return new Color(a.r*b.r,a.g*b.g,a.b*b.b,a.a*b.a);}
    static void Solid(Rect r,Color color){
        // Zero or negative sizes draw nothing, which covers insets larger than the rect.
        if(r.width<=0||r.height<=0)return;
        Color old=GUI.color;GUI.color=Multiply(old,color);
        GUI.DrawTexture(r,Texture2D.whiteTexture);GUI.color=old;
    }
    static void Texture(Rect r,Texture t,Color color){
        if(!t||r.width<=0||r.height<=0)return;
        Color old=GUI.color;GUI.color=Multiply(old,color);
        // Alpha blending is on, so the tint's alpha scales the texture's own alpha.
        GUI.DrawTexture(r,t,ScaleMode.StretchToFill,true);GUI.color=old;
    }
    /// <summary>
    /// Builds a 1x128 vertical ramp only once per target field; later calls return the cached
    /// texture whatever colours they pass.
    /// </summary>
    static Texture2D Gradient(ref Texture2D target,string name,Color bottom,Color top){
        if(target)return target;
        // DontSave keeps the generated texture out of saved scenes; Apply(false,true) skips
        // mipmaps and drops the CPU-readable copy.
        target=new Texture2D(1,128,TextureFormat.RGBA32,false){name=name,filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Clamp,hideFlags=HideFlags.DontSave};
        Color32[] pixels=new Color32[128];
        // Dividing by 127 makes row 0 exactly the bottom colour and row 127 exactly the top
        // colour; row 64 sits about 50.4% of the way.
        for(int y=0;y<pixels.Length;y++)pixels[y]=Color.Lerp(bottom,top,y/127f);
        target.SetPixels32(pixels);target.Apply(false,true);return target;
    }
    static void Base(Rect r,bool claimed=false){
        Texture2D gradient=Gradient(ref navyGradient,"Activities navy inset",C("10172d"),C("071121"));
        // The claimed tint lowers red to .78 and raises green and blue above 1, so the claimed
        // inset differs from the plain one; the result is still capped at 1 when drawn.
        Texture(r,gradient,claimed?new Color(.78f,1.12f,1.1f,1):Color.white);
    }
    /// <summary>
    /// Converts a top-down pixel rect into normalised bottom-up UVs; MainFrame (22,90,308,299) has
    /// yMax 389, giving roughly (.0175, .6898, .2456, .2384).
    /// </summary>
    static Rect Uv(Piece piece){
        Rect s=Sources[(int)piece];
        return new Rect(s.x/SourceSize,1f-s.yMax/SourceSize,s.width/SourceSize,s.height/SourceSize);
    }
    /// <summary>
    /// Corner sizes in atlas pixels for each piece's nine-slice; unlisted pieces, the progress
    /// track and icons, fall to (40,37).
    /// </summary>
    static Vector2 SourceBorder(Piece piece){
        switch(piece){
            case Piece.MainFrame:case Piece.ReliquaryFrame:return new Vector2(70,70);
            case Piece.CalendarCell:return new Vector2(47,47);case Piece.SelectedCell:return new Vector2(76,76);
            case Piece.TabOff:return new Vector2(43,39);case Piece.TabOn:return new Vector2(63,65);
            case Piece.Receive:return new Vector2(53,43);case Piece.ReceiveHover:return new Vector2(66,70);
            case Piece.Parchment:return new Vector2(55,52);case Piece.QuestRow:return new Vector2(48,43);
            case Piece.VipStrip:return new Vector2(43,38);default:return new Vector2(40,37);
        }
    }
    static void Sample(Rect r,Rect uv,Color tint){
        if(!atlas||r.width<=0||r.height<=0)return;
        // Insets the UV rect by half a texel on each side so samples stay inside the source
        // region; Max(0,…) keeps a tiny rect from going negative.
        float px=.5f/atlas.width,py=.5f/atlas.height;
        uv=new Rect(uv.x+px,uv.y+py,Mathf.Max(0,uv.width-2*px),Mathf.Max(0,uv.height-2*py));
        Color old=GUI.color;GUI.color=Multiply(old,tint);
        GUI.DrawTextureWithTexCoords(r,atlas,uv,true);GUI.color=old;
    }
    /// <summary>
    /// Nine samples: corners drawn at the fixed screen size border, edges stretched along one axis,
    /// and the centre stretched in both.
    /// </summary>
    static void Slice(Rect r,Piece piece,float border,Color tint){
        Resolve();if(!atlas)return;
        // Caps the border at half the smaller side so opposite corners never overlap; a 34 border
        // on a 40-tall rect becomes 20 and leaves a middle height of 0.
        border=Mathf.Max(0,Mathf.Min(border,Mathf.Min(r.width,r.height)*.5f));
        Rect uv=Uv(piece);Vector2 sb=SourceBorder(piece);
        // Corner sizes in UV units, capped at 45% of the piece so the middle band keeps at least
        // 10%; for MainFrame 70/1254≈.0558 is below .2456*.45≈.1105, so u stays .0558.
        float u=Mathf.Min(uv.width*.45f,sb.x/SourceSize),v=Mathf.Min(uv.height*.45f,sb.y/SourceSize);
        float x0=r.x,x1=r.x+border,x2=r.xMax-border,y0=r.y,y1=r.y+border,y2=r.yMax-border;
        float m=border,mw=Mathf.Max(0,r.width-2*border),mh=Mathf.Max(0,r.height-2*border);
        // Screen y grows downward while texture v grows upward, so the top screen row samples from
        // uv.yMax-v and the bottom row samples from uv.y.
        Sample(new Rect(x0,y0,m,m),new Rect(uv.x,uv.yMax-v,u,v),tint);
        Sample(new Rect(x1,y0,mw,m),new Rect(uv.x+u,uv.yMax-v,uv.width-2*u,v),tint);
        Sample(new Rect(x2,y0,m,m),new Rect(uv.xMax-u,uv.yMax-v,u,v),tint);
        Sample(new Rect(x0,y1,m,mh),new Rect(uv.x,uv.y+v,u,uv.height-2*v),tint);
        Sample(new Rect(x1,y1,mw,mh),new Rect(uv.x+u,uv.y+v,uv.width-2*u,uv.height-2*v),tint);
        Sample(new Rect(x2,y1,m,mh),new Rect(uv.xMax-u,uv.y+v,u,uv.height-2*v),tint);
        Sample(new Rect(x0,y2,m,m),new Rect(uv.x,uv.y,u,v),tint);
        Sample(new Rect(x1,y2,mw,m),new Rect(uv.x+u,uv.y,uv.width-2*u,v),tint);
        Sample(new Rect(x2,y2,m,m),new Rect(uv.xMax-u,uv.y,u,v),tint);NineSliceDraws++;
    }
    /// <summary>
    /// Keeps the source aspect by scaling uniformly into r and centring; Crystal's 185x284 in a
    /// 40x40 rect scales by about .1408 to roughly 26x40.
    /// </summary>
    static void Glyph(Rect r,Piece piece,Color tint){
        Resolve();if(!atlas)return;
        Rect s=Sources[(int)piece];float scale=Mathf.Min(r.width/s.width,r.height/s.height);
        Vector2 size=s.size*scale;Sample(new Rect(r.center-size*.5f,size),Uv(piece),tint);
    }
    /// <summary>
    /// All four strips lie inside r, and the corner squares are drawn twice.
    /// </summary>
    static void Edge(Rect r,Color color,float size=1){
        Solid(new Rect(r.x,r.y,r.width,size),color);Solid(new Rect(r.x,r.yMax-size,r.width,size),color);
        Solid(new Rect(r.x,r.y,size,r.height),color);Solid(new Rect(r.xMax-size,r.y,size,r.height),color);
    }
    /// <summary>
    /// An L-shaped bracket: a bar 5 tall and a bar 5 wide meeting at the chosen corner, plus a
    /// 2-pixel inner stroke offset by 3.
    /// </summary>
    static void Corner(Rect r,bool right,bool bottom,float size,Color color){
        float x=right?r.xMax-size:r.x,y=bottom?r.yMax-size:r.y;
        Solid(new Rect(x,y,size,5),color);Solid(new Rect(right?x+size-5:x,y,5,size),color);
        Solid(new Rect(x+3,y+3,size-6,2),C("ddc39a"));
    }
    /// <summary>
    /// Alpha comes from the larger of the two axis distances, so the falloff is square: 1 at the
    /// centre, 0 at the edges, and halfway out (.5)^2.8≈.144.
    /// </summary>
    static Texture2D Halo(){
        if(halo)return halo;
        halo=new Texture2D(96,96,TextureFormat.RGBA32,false){name="Activities bounded violet halo",filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Clamp,hideFlags=HideFlags.DontSave};
        Color32[] p=new Color32[96*96];
        for(int y=0;y<96;y++)for(int x=0;x<96;x++){
            // Centring on 47.5 maps pixels 0 and 95 symmetrically to -1 and +1.
            float nx=(x-47.5f)/47.5f,ny=(y-47.5f)/47.5f;
            // Power shaping preserves full intensity near the source before
            // reaching the outside edge, unlike a raw smoothstep disk.
            float fall=Mathf.Pow(Mathf.Clamp01(1-Mathf.Max(Mathf.Abs(nx),Mathf.Abs(ny))),2.8f);
            p[y*96+x]=new Color32(255,255,255,(byte)Mathf.RoundToInt(fall*255));
        }
        halo.SetPixels32(p);halo.Apply(false,true);return halo;
    }
    public static void Glow(Rect r,Color color,float strength=.5f){
        if(!Painting)return;
        // Pulse runs between .76 and 1.0 with a period of 2π/2.2≈2.86 seconds; final alpha is
        // color.a*strength*pulse.
        float pulse=ReducedMotion?1f:.88f+.12f*Mathf.Sin(Time.unscaledTime*2.2f);
        Texture(r,Halo(),new Color(color.r,color.g,color.b,color.a*strength*pulse));
    }
    static Texture2D StageHalo(){
        if(stageHalo)return stageHalo;
        stageHalo=new Texture2D(96,96,TextureFormat.RGBA32,false){name="Activities broad display aura",filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Clamp,hideFlags=HideFlags.DontSave};
        Color32[] p=new Color32[96*96];
        for(int y=0;y<96;y++)for(int x=0;x<96;x++){
            float nx=(x-47.5f)/47.5f,ny=(y-47.5f)/47.5f;
            // A broad atmosphere vignette: securely interior, smoothly faded at
            // the quad. Its edges do not create a separate surface.
            float sq=Mathf.Clamp01((1-Mathf.Max(Mathf.Abs(nx),Mathf.Abs(ny)))/.2f);
            sq=sq*sq*(3-2*sq);
            float fall=Mathf.Exp(-(nx*nx+ny*ny)*1.3f)*sq;
            p[y*96+x]=new Color32(255,255,255,(byte)Mathf.RoundToInt(fall*255));
        }
        stageHalo.SetPixels32(p);stageHalo.Apply(false,true);return stageHalo;
    }
    public static void StageAura(Rect r,bool final,float phase){
        if(!Painting||r.width<=0||r.height<=0)return;
        // Phase drives every animation below; ReducedMotion freezes it at 0.
        float time=ReducedMotion?0:phase;
        Color magic=final?C("bb28ef"):C("b020ef");
        Texture(r,StageHalo(),new Color(magic.r,magic.g,magic.b,final?.52f:.36f));
        // Scale is measured against a 320-wide reference and clamped to .5–2; it sizes filament
        // widths, drift and motes.
        float scale=Mathf.Clamp(r.width/320f,.5f,2f);
        // Six filaments at x fractions .10 to .90 in steps of .16; the two outer ones span 68% of
        // the height and the inner ones .50, .53, .47 and .50 by i%3.
        for(int i=0;i<6;i++){
            float top=(i==0||i==5)?.68f:.47f+.03f*(i%3);
            float hh=r.height*top;
            float yy=r.y+r.height*(.015f+.007f*(i%3))+(ReducedMotion?0:(1+Mathf.Sin(time*.7f+i))*2*scale);
            // Drift can reach 4*scale, so each filament is clamped to stay inside r.
            yy=Mathf.Clamp(yy,r.y,r.yMax-hh);
            float left=r.x+r.width*(.1f+i*.16f);
            float alpha=ReducedMotion?.32f:.28f+.12f*Mathf.Sin(time*1.5f+i*1.9f);
            Texture(new Rect(left-2*scale,yy,4*scale,hh),Halo(),new Color(magic.r,magic.g,magic.b,alpha));
            // A concentrated source-colored filament, not a new opaque line.
            Solid(new Rect(left-.5f*scale,yy+hh*.15f,1*scale,hh*.45f),new Color(.88f,.53f,1,alpha*.32f));
        }
        // Three crystal motes at fixed fractions; they only appear when the atlas is loaded,
        // because Glyph needs it.
        for(int i=0;i<3;i++){
            float x=r.x+r.width*(i==0?.055f:i==1?.945f:.36f);
            float yy=r.y+r.height*(i==0?.17f:i==1?.35f:.035f)+(ReducedMotion?0:Mathf.Sin(time*.7f+i*2)*3*scale);
            float a=ReducedMotion?.65f:.58f+.22f*Mathf.Sin(time*1.7f+i*2);
            // Mote size is capped by r so that the clamp ranges below stay valid.
            float s=Mathf.Min(r.width,8*scale),hgt=Mathf.Min(r.height,12*scale);
            Rect m=new Rect(Mathf.Clamp(x-s*.5f,r.x,r.xMax-s),Mathf.Clamp(yy-hgt*.5f,r.y,r.yMax-hgt),s,hgt);
            if(Ready)Glyph(m,Piece.Crystal,new Color(1,1,1,Mathf.Max(.15f,a)));
        }
    }
    public static void Frame(Rect r,bool reward=false){
        if(!Painting)return;
        // The base is inset by 3 so it sits under the frame's inner border.
        Base(new Rect(r.x+3,r.y+3,r.width-6,r.height-6));
        if(Ready){
            // The border is capped at 8% of the height, so a 300-tall main frame uses 24 rather
            // than 34.
            Slice(r,reward?Piece.ReliquaryFrame:Piece.MainFrame,Mathf.Min(reward?29:34,r.height*.08f),Color.white);return;
        }
        // Without the atlas: a double edge plus a bracket in each of the four corners.
        Edge(r,C("7a638e"),2);Edge(new Rect(r.x+5,r.y+5,r.width-10,r.height-10),C("26354f"),1);
        foreach(bool right in new[]{false,true})foreach(bool bottom in new[]{false,true})
            Corner(r,right,bottom,reward?24:30,C("d3b991"));
    }
    public static void Card(Rect r,bool selected=false,bool claimed=false){
        if(!Painting)return;
        // The selection glow extends 10 pixels beyond the card on every side.
        if(selected)Glow(new Rect(r.x-10,r.y-10,r.width+20,r.height+20),C("ffd36a"),.8f);
        Base(r,claimed);
        if(Ready){Slice(r,selected?Piece.SelectedCell:Piece.CalendarCell,9,Color.white);return;}
        Edge(r,selected?C("ffd36a"):C("34496a"),selected?2:1);
        Edge(new Rect(r.x+3,r.y+3,r.width-6,r.height-6),selected?C("40341f"):C("1c2941"),1);
    }
    public static void Tab(Rect r,bool selected){
        if(!Painting)return;
        if(selected)Glow(new Rect(r.x-4,r.y-7,r.width+8,r.height+14),C("ffd36a"),.42f);
        if(Ready){Slice(r,selected?Piece.TabOn:Piece.TabOff,13,Color.white);return;}
        Base(r);if(selected)Solid(new Rect(r.x+3,r.y+3,r.width-6,r.height-6),C("321349"));
        Edge(r,selected?C("c888ff"):C("8870c8"),2);
    }
    public static void Button(Rect r,bool enabled,bool hover){
        Button(r,enabled,hover,true);
    }
    public static void Button(Rect r,bool enabled,bool hover,bool primary){
        if(!Painting)return;
        // Only enabled primary buttons glow, and hover raises the glow strength from .48 to .75.
        if(primary&&enabled)Glow(new Rect(r.x-6,r.y-7,r.width+12,r.height+14),C("ad31ff"),hover?.75f:.48f);
        Color tint=enabled?Color.white:new Color(.45f,.45f,.55f,.85f);
        // Hover switches to the hover piece only when the button is enabled; disabled buttons keep
        // the grey tint.
        if(Ready){Slice(r,hover&&enabled?Piece.ReceiveHover:Piece.Receive,primary?17:11,tint);return;}
        Solid(r,primary?C("351051"):C("172036"));Edge(r,enabled?C("ead7ee"):C("4b4660"),2);
        Edge(new Rect(r.x+4,r.y+4,r.width-8,r.height-8),C("8852ff"),2);
    }
    /// <summary>
    /// Two crossing rects leave notched corners, then three strips each at top and bottom widen
    /// step by step; with cut 7, s≈2.33 and the insets are 4.67, 2.33 and 0.
    /// </summary>
    static void MobileFacet(Rect r,float cut,Color color){
        // The cut is capped at a quarter of the smaller side so the crossing rects keep a positive
        // size.
        cut=Mathf.Min(cut,Mathf.Min(r.width,r.height)*.25f);
        Solid(new Rect(r.x+cut,r.y,r.width-2*cut,r.height),color);
        Solid(new Rect(r.x,r.y+cut,r.width,r.height-2*cut),color);
        for(int i=0;i<3;i++){
            // Cut a little more at every step. This is a true diagonal corner,
            // not two independent bevel edges.
            float s=cut/3,w=cut-s*(i+1),yy=r.y+s*i;
            Solid(new Rect(r.x+w,yy,r.width-2*w,s),color);
            Solid(new Rect(r.x+w,r.yMax-s*(i+1),r.width-2*w,s),color);
        }
    }
    public static void MobileButton(Rect r,bool enabled,bool hover,bool primary){
        if(!Painting)return;
        Color oldColor=GUI.color;
        // Dimming goes through GUI.color so that every later draw in this call inherits it; the
        // old value is restored at the end.
        if(!enabled)GUI.color=Multiply(oldColor,new Color(.62f,.62f,.72f,.9f));
        if(primary&&enabled)Glow(new Rect(r.x-4,r.y-4,r.width+8,r.height+8),C("b83aff"),hover?.65f:.38f);
        // Rects 56 wide or less count as icon buttons: they use the selected-cell piece and the
        // same padding on all sides.
        bool icon=r.width<=56;
        float pad=r.height<32?4:8;
        if(Ready){
            // Border is 4 under 32 pixels tall; otherwise 8 for icons, 7.5 for primary and 7 for
            // the rest.
            Slice(r,icon?Piece.SelectedCell:primary?hover?Piece.ReceiveHover:Piece.Receive:Piece.TabOff,r.height<32?4:icon?8:primary?7.5f:7,Color.white);
        }else MobileFacet(r,7,primary?C("d67aff"):C("6c88ad"));
        // Non-icon buttons inset the fill by 9 horizontally and by pad vertically.
        Rect inner=new Rect(r.x+(icon?pad:9),r.y+pad,r.width-(icon?2*pad:18),r.height-2*pad);
        Solid(inner,primary?C(hover?"b020ef":"9e12df"):C(hover?"25334d":"132039"));
        Solid(new Rect(inner.x+1,inner.y+1,inner.width-2,1),primary?C("ff7beb"):C("3e5679"));
        Solid(new Rect(inner.x+1,inner.yMax-2,inner.width-2,1),primary?C("610b95"):C("081324"));
        GUI.color=oldColor;
    }
    public static void MobileProgress(Rect r,float fraction){
        if(!Painting)return;
        Solid(r,C("4b4778"));Solid(new Rect(r.x+1,r.y+1,r.width-2,r.height-2),C("0b1227"));
        // The fill is inset 2 vertically with a height of at least 1, and its width follows the
        // clamped fraction: a 102-wide track at .5 fills 50.
        Rect fill=new Rect(r.x+1,r.y+2,(r.width-2)*Mathf.Clamp01(fraction),Mathf.Max(1,r.height-4));
        Solid(fill,C("b547ec"));Solid(new Rect(fill.x,fill.y,fill.width,1),C("ff7beb"));
    }
    public static void MobileTrackNode(Vector2 center,bool reached,bool selected){
        if(!Painting)return;
        // RotateAroundPivot changes GUI.matrix, so the matrix is saved and restored to keep later
        // draws unrotated; the rotated square draws as a diamond.
        Matrix4x4 old=GUI.matrix;GUIUtility.RotateAroundPivot(45,center);
        float size=selected?8:6;
        Solid(new Rect(center.x-size*.5f,center.y-size*.5f,size,size),selected?C("ffe06d"):reached?C("e9c78a"):C("b497c6"));
        Solid(new Rect(center.x-size*.5f+1,center.y-size*.5f+1,size-2,size-2),selected?C("be36f1"):reached?C("9860cf"):C("101b31"));
        GUI.matrix=old;
    }
    public static void MobileRewardTitle(Rect r){
        if(!Painting)return;
        Solid(r,C("251238"));Solid(new Rect(r.x+2,r.yMax-1,r.width-4,1),C("6b3398"));
    }
    public static void MobileVip(Rect r){
        if(!Painting)return;
        Solid(r,C("111c31"));Solid(new Rect(r.x,r.y,r.width,1),C("5e4850"));Solid(new Rect(r.x,r.yMax-1,r.width,1),C("302541"));
    }
    public static void RewardBanner(Rect r){
        if(!Painting)return;
        if(Ready){Slice(r,Piece.Parchment,18,Color.white);return;}
        Solid(r,C("e6c89a"));Edge(r,C("8a6a43"),2);Edge(new Rect(r.x+4,r.y+4,r.width-8,r.height-8),C("ad3a26"),2);
    }
    public static void Quest(Rect r,bool completed=false){
        if(!Painting)return;Base(r,completed);
        if(Ready){Slice(r,Piece.QuestRow,12,Color.white);return;}
        Edge(r,completed?C("e9c78a"):C("384563"));
    }
    public static void Vip(Rect r){
        if(!Painting)return;Base(r);
        if(Ready){Slice(r,Piece.VipStrip,12,Color.white);return;}
        Edge(r,C("d9a94b"),2);
    }
    public static void Crystal(Rect r,Color color){
        if(!Painting)return;Glow(new Rect(r.x-6,r.y-6,r.width+12,r.height+12),color,.6f);
        // The atlas glyph is drawn in white, so only color.a carries through; the fallback is a
        // half-size square rotated into a diamond.
        if(Ready){Glyph(r,Piece.Crystal,new Color(1,1,1,color.a));return;}
        Matrix4x4 old=GUI.matrix;GUIUtility.RotateAroundPivot(45,r.center);
        Solid(new Rect(r.center.x-r.width*.25f,r.center.y-r.height*.25f,r.width*.5f,r.height*.5f),color);
        GUI.matrix=old;
    }
    public static void Tick(Rect r){
        if(!Painting)return;
        if(Ready){Glyph(r,Piece.Check,Color.white);return;}
        // The fallback check is two bars rotated -43 degrees around the centre.
        Matrix4x4 old=GUI.matrix;GUIUtility.RotateAroundPivot(-43,r.center);
        Solid(new Rect(r.x+r.width*.15f,r.y+r.height*.48f,r.width*.23f,r.height*.33f),C("9eff83"));
        Solid(new Rect(r.x+r.width*.15f,r.y+r.height*.65f,r.width*.7f,r.height*.18f),C("9eff83"));
        GUI.matrix=old;
    }
    public static void Crown(Rect r){
        if(!Painting)return;
        if(Ready){Glyph(r,Piece.Crown,Color.white);return;}
        Solid(new Rect(r.x+r.width*.12f,r.y+r.height*.55f,r.width*.76f,r.height*.29f),C("ffd057"));
        // Three prongs at x .12, .42 and .72; the middle one starts higher.
        for(int i=0;i<3;i++)Solid(new Rect(r.x+r.width*(.12f+i*.3f),r.y+r.height*(i==1?.12f:.28f),r.width*.16f,r.height*.48f),C("ffe888"));
    }
    public static void Coins(Rect r){
        if(!Painting)return;
        if(Ready){Glyph(r,Piece.Coins,Color.white);return;}
        // Columns of 3, 2 and 1 coins, each column shifted right by a quarter of the width and up
        // 3 pixels; colours alternate with j.
        for(int i=0;i<3;i++)for(int j=0;j<3-i;j++)
            Solid(new Rect(r.x+i*r.width*.25f,r.yMax-(j+1)*r.height*.2f-i*3,r.width*.42f,r.height*.17f),j%2==0?C("ffce39"):C("d68a13"));
    }
    public static void MotionGlyph(Rect r,bool on){
        if(!Painting)return;
        Color bright=on?C("ffe9a3"):C("ffd36a");
        Color secondary=on?C("f0bedc"):C("5b6280");
        void Spark(Vector2 c,float s,Color col){
            Solid(new Rect(c.x-s*.5f,c.y-1,s,2),col);Solid(new Rect(c.x-1,c.y-s*.5f,2,s),col);
            Solid(new Rect(c.x-s*.18f,c.y-s*.18f,s*.36f,s*.36f),col);
        }
        // The main spark is always drawn; on adds two smaller sparks, while off adds a slash
        // rotated -45 degrees across it.
        Spark(new Vector2(r.x+r.width*.42f,r.y+r.height*.55f),r.width*.62f,bright);
        if(on){
            Spark(new Vector2(r.x+r.width*.82f,r.y+r.height*.2f),r.width*.3f,secondary);
            Spark(new Vector2(r.x+r.width*.85f,r.y+r.height*.82f),r.width*.22f,secondary);
        }
        else{
            Matrix4x4 old=GUI.matrix;GUIUtility.RotateAroundPivot(-45,r.center);
            Solid(new Rect(r.center.x-r.width*.55f,r.center.y-1.5f,r.width*1.1f,3),secondary);
            GUI.matrix=old;
        }
    }
    public static void Chevron(Rect r,bool open,Color color){
        if(!Painting)return;
        // A triangle built from n strips, each narrower by 2u; a 16x16 rect gives n=8 and u=1,
        // with widths 16, 14 and so on down to 2. When open it points down, otherwise right.
        int n=Mathf.Max(3,Mathf.RoundToInt(Mathf.Min(r.width,r.height)*.5f));
        float u=Mathf.Min(r.width,r.height)/(n*2f);
        for(int i=0;i<n;i++){
            float w=(n-i)*2*u;
            if(open)Solid(new Rect(r.center.x-w*.5f,r.y+r.height*.25f+i*u,w,u),color);
            else Solid(new Rect(r.x+r.width*.25f+i*u,r.center.y-w*.5f,u,w),color);
        }
    }
    static Texture2D Rays(int frame){
        // The frame is wrapped into 0–5 even for negative input, so -1 becomes 5.
        frame=((frame%6)+6)%6;if(rays[frame])return rays[frame];
        rays[frame]=new Texture2D(96,96,TextureFormat.RGBA32,false){name="Activities reward rays "+frame,filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Clamp,hideFlags=HideFlags.DontSave};
        Color32[] p=new Color32[96*96];
        float twist=frame*Mathf.Deg2Rad*5f;
        for(int y=0;y<96;y++)for(int x=0;x<96;x++){
            float nx=(x-47.5f)/47.5f,ny=(y-47.5f)/47.5f;
            float r=Mathf.Sqrt(nx*nx+ny*ny);
            // |cos(6θ)| has twelve peaks with a 30° period, and each frame turns 5°, so six frames
            // complete exactly one period and frame 5 leads seamlessly back to 0.
            float wave=Mathf.Pow(Mathf.Abs(Mathf.Cos((Mathf.Atan2(ny,nx)+twist)*6f)),6);
            // Radial fade reaching 0 at r=1, a floor of .18 between rays, and a hollow centre
            // inside 30% of the radius.
            float fall=Mathf.Pow(Mathf.Clamp01(1-r),1.3f)*(.18f+.82f*wave)*Mathf.Clamp01(r/.3f);
            p[y*96+x]=new Color32(255,255,255,(byte)Mathf.RoundToInt(fall*255));
        }
        rays[frame].SetPixels32(p);rays[frame].Apply(false,true);return rays[frame];
    }
    public static void RewardRays(Rect r,Color color,float time,float alpha){
        if(!Painting||alpha<=0)return;
        // 2.8 frames per second, so the full six-frame cycle lasts about 2.14 seconds; frames a
        // and b are crossfaded by f, with b wrapping from 5 to 0.
        float cycle=Mathf.Repeat(time*14/5f,RayFrames);
        int a=Mathf.FloorToInt(cycle),b=(a+1)%6;float f=cycle-a;
        Color white=new Color(Mathf.Lerp(color.r,1,.3f),Mathf.Lerp(color.g,1,.3f),Mathf.Lerp(color.b,1,.3f),.9f*alpha);
        Texture(r,Rays(a),new Color(white.r,white.g,white.b,white.a*(1-f)));
        if(f>.001f)Texture(r,Rays(b),new Color(white.r,white.g,white.b,white.a*f));
        Texture(new Rect(r.x+r.width*.2f,r.y+r.height*.2f,r.width*.6f,r.height*.6f),Halo(),new Color(color.r,color.g,color.b,.5f*alpha));
    }
    static Texture2D Beam(){
        if(beam)return beam;
        beam=new Texture2D(48,128,TextureFormat.RGBA32,false){name="Activities reveal light column",filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Clamp,hideFlags=HideFlags.DontSave};
        Color32[] p=new Color32[48*128];
        for(int y=0;y<128;y++)for(int x=0;x<48;x++){
            float nx=(x-23.5f)/23.5f,height=y/127f;
            // Each column is a broad Gaussian plus a narrow core; along y, alpha ramps up from 0
            // over the first 5% of rows and falls to 0 at row 127.
            float glow=Mathf.Exp(-nx*nx*4.2f),fade=Mathf.Pow(1-height,.75f)*Mathf.Clamp01(height/.05f);
            float core=Mathf.Exp(-nx*nx*40)*.6f;
            p[y*48+x]=new Color32(255,255,255,(byte)Mathf.RoundToInt(Mathf.Clamp01((glow*.75f+core)*fade)*255));
        }
        beam.SetPixels32(p);beam.Apply(false,true);return beam;
    }
    public static void RevealBeam(Rect r,float progress,Color color,float time,bool anticipation=false,Vector2? mouth=null){
        if(!Painting||r.width<=0||r.height<=0)return;
        // Without a mouth point, the beam starts at the horizontal centre, 62% of the way down.
        float mh=mouth.HasValue?mouth.Value.y:r.y+r.height*.62f;
        float mx=mouth.HasValue?mouth.Value.x:r.center.x;
        float span=Mathf.Min(r.width,r.height);
        // Anticipation draws only two pulsing halos and returns before the reveal phases.
        if(anticipation){
            float alpha=ReducedMotion?.5f:.42f+.26f*Mathf.Sin(time*8.5f);
            Texture(new Rect(mx-span*.56f,mh-span*.5f,span*1.12f,span*.82f),
                Halo(),new Color(color.r,color.g,color.b,alpha));
            Texture(new Rect(mx-span*.3f,mh-span*.32f,span*.6f,span*.42f),
                Halo(),new Color(1,.95f,.82f,alpha*.55f));
            return;
        }
        // Progress is scaled by 2.1 so the phases overlap: the seam flash fades in over p .66–.78
        // and out over .8–1.22, and the beam rises over .7–1.15. At progress .4, p=.84 gives
        // seam≈.905 and rise≈.230.
        float p=Mathf.Clamp01(progress)*2.1f;
        float seam=Mathf.Clamp01((p-.66f)/.12f)*(1-Mathf.Clamp01((p-.8f)/.42f));
        if(seam>0){
            float size=span*(.55f+.65f*Mathf.Clamp01((p-.66f)/.5f));
            Texture(new Rect(mx-size*.5f,mh-size*.5f,size,size*.9f),Halo(),new Color(1,.96f,.86f,.95f*seam));
        }
        float rise=Mathf.Clamp01((p-.7f)/.45f);rise=rise*rise*(3-2*rise);
        if(rise<=0)return;
        // Shimmer is added only once progress reaches 1 and motion is allowed.
        float shimmer=ReducedMotion||progress<1?0:.08f*Mathf.Sin(time*2.1f);
        float fade=Mathf.Lerp(1,.62f,Mathf.Clamp01((p-1.2f)/.8f))+shimmer;
        // The beam grows from the mouth toward the top of r in step with rise, and extends
        // span*.05 below the mouth.
        float h=(mh-r.y)*rise,w=span*.36f;
        Color c=new Color(Mathf.Lerp(color.r,1,.38f),Mathf.Lerp(color.g,1,.38f),Mathf.Lerp(color.b,1,.38f),fade);
        Texture(new Rect(mx-w,mh-h,w*2,h+span*.05f),Beam(),c);
        Texture(new Rect(mx-span*.34f,mh-span*.16f,span*.68f,span*.3f),Halo(),
            new Color(color.r,color.g,color.b,fade*.55f*rise));
    }
    public static void Progress(Rect r,float fraction){
        if(!Painting)return;
        fraction=Mathf.Clamp01(fraction);Solid(r,C("10172a"));
        if(Ready)Slice(r,Piece.ProgressTrack,Mathf.Min(3,r.height*.25f),Color.white);else Edge(r,C("47557a"),1);
        // The fill sits 3 pixels inside the track, and the highlight line is drawn only when the
        // fill is wider than one pixel.
        Rect inner=new Rect(r.x+3,r.y+3,Mathf.Max(0,r.width-6),Mathf.Max(0,r.height-6));
        Solid(inner,C("0c1426"));Rect fill=new Rect(inner.x,inner.y,inner.width*fraction,inner.height);
        Texture(fill,Gradient(ref progressGradient,"Activities violet progress",C("8839d9"),C("b42ed5")),Color.white);
        if(fill.width>1)Solid(new Rect(fill.x,fill.y,fill.width,1),new Color(1,1,1,.6f));
    }
}
}
