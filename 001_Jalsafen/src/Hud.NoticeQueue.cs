/*
 * Draws the compact rare or goblin tracker card and the "Link email" protection card, keeps the
 * queue of timed notices, and holds the geometry used to place notices around other HUD panels.
 * Each frame, BeginNoticeFrame10 clears the per-frame rect lists. PrepareNoticeStack10 then builds
 * the styles and lays out the protection card into noticeProtect10. DrawProtectAction10 draws that
 * card, blocks input under it and opens the protection flow on a left click. NoticeObstacles10
 * gathers reserved screen rects that NoticeFits10 tests candidate notice positions against, and
 * TickNoticeGuard10 suspends the queue while notices are hidden.
 */
using System;
using UnityEngine;
using PlayerId = System.UInt16;

namespace Jalsafen {
// ======================================================= HUD
public partial class Hud : MonoBehaviour {
    /// <summary>
    /// The accent is red when the enemy escapes within 6 seconds, gold for any other treasure, and
    /// amber otherwise. A non-Enemy unit gets an escape time of -1, so it is never escaping or
    /// treasure. The method returns best unchanged.
    /// </summary>
    Unit RareTrackerCompact19(Unit best,float distanceSquared,Rect at,float d,out bool treasure){
        var enemy=best as Enemy;
        float escapes=enemy!=null?enemy.EscapesIn:-1f;
        // EscapesIn of 0 or more means a timer is running. For example, 5.9 is urgent and 6.0 is
        // not.
        bool escaping=escapes>=0f,urgent=escaping&&escapes<6f;
        treasure=escaping||enemy!=null&&enemy.rareId==RareId.Vagrant;
        Color gold=Art.Hex("ffd34a"),amber=Art.Hex("ffb02a"),red=Art.Hex("ff6a5a");
        Color accent=urgent?red:treasure?gold:amber;
        int k=EmblemK16(d,true),titlePx=TrackerTitlePx22(d);
        float margin=TrackerMargin22(d);
        var style=Style16(Mathf.Max(12,Mathf.RoundToInt(UxSdSep*d)),false);
        float lh=LineHeight16(style),meterH=Mathf.Max(2f,Mathf.Round(2f*d)),h=TrackerHeight19(d,best,at.width);
        float tagW;string tag;
        var lines=RareLines20(best,d,at.width,out tagW,out tag);
        var card=Layout16(new Rect(at.x,at.y,at.width,h),treasure?"n_goblin":"n_rare",-1,accent,2,10f+Clock16,1f,d,k);
        card.emblemAccent=treasure?gold:amber;
        CardBack16(card);
        float x=card.textX,textW=card.r.xMax-x-margin-2*k,lineW=textW-tagW-6f*d;
        float linesH=Mathf.Max(1,lines.lines.Length)*lh;
        float blockH=9*titlePx+d+linesH+d+meterH;
        float y=Mathf.Round(card.r.y+(card.r.height-blockH)/2f);
        // When escaping, 4.2 becomes "5s". Otherwise distanceSquared 144 becomes "12m".
        string range=escaping?Mathf.CeilToInt(escapes)+"s":Mathf.RoundToInt(Mathf.Sqrt(distanceSquared))+"m";
        Pixel16(x,y,treasure?"GOBLIN":"RARE",titlePx,Color.Lerp(accent,Color.white,0.3f));
        // The range is right-aligned: its pixel width plus a 2*titlePx pad is subtracted from the
        // card's inner right edge.
        Pixel16(card.r.xMax-margin-2*k-PixelFont.Width(range,titlePx)-2*titlePx,y,range,titlePx,urgent?red:Art.Hex("ffe8b0"));
        y+=9*titlePx+d;
        // With text lines, the tag sits at the right of the text area and is centred over the
        // lines' height. With none, it takes the whole text width on one line.
        Label16(new Rect(lines.lines.Length==0?x:x+textW-tagW,y+(linesH-lh)/2f,lines.lines.Length==0?textW:tagW,lh),tag,style,Art.Hex("f3e4b8"));
        foreach(var line in lines.lines){Label16(new Rect(x,y,lineW,lh),line,style,Art.Hex("f3e4b8"));y+=lh;}
        // An empty line list still advances one line height, so the meter stays below the tag.
        if(lines.lines.Length==0)y+=lh;
        y+=d;
        Meter16(new Rect(x,y,textW,meterH),best.HpFrac,treasure?gold:amber,d);
        CardFront16(card,6f);
        return best;
    }
    /// <summary>
    /// Takes the larger of 32*d and one line plus two margins plus 2k, then rounds up to a multiple
    /// of k. For example, with k=3 and 40 px, ceil(40/3)=14 gives 42.
    /// </summary>
    float ProtectVisualHeight22(float d){
        int k=EmblemK16(d,true);
        var style=Style16(Mathf.Max(12,Mathf.RoundToInt(UxSdSep*d)),true);
        return Mathf.Ceil(Mathf.Max(32f*d,LineHeight16(style)+2f*Margin16(d)+2*k)/k)*k;
    }
    /// <summary>
    /// On touch, the card is drawn at NoticeDensity19 but hit-sized with NoticeHitDensity19. The
    /// drawing density is stored in noticeProtectDensity10 for DrawProtectAction16 to reuse.
    /// </summary>
    void LayoutProtectAction16(Rect header,Rect safe,float d){
        bool touch=TouchControls.Active;
        float hitDensity=touch?NoticeHitDensity19:d;
        if(touch)d=NoticeDensity19;
        noticeProtectDensity10=d;
        float w;
        if(touch){
            int k=EmblemK16(d,true);
            int rows=Mathf.Max(8,Mathf.FloorToInt(ProtectVisualHeight22(d)/k));
            float margin=Margin16(d);
            // The lead reserves the emblem width plus margins, rounded up to k, five more k
            // columns and a 6*d gap, before the label.
            float lead=(Mathf.Ceil((Mathf.Min(EmblemSize19(d,k),rows*k-2f*margin)+2f*margin)/k)+5f)*k+Mathf.Round(6f*d);
            // The tail uses the same cut + 2 + tailCols columns that DrawProtectAction16 uses to
            // place the arrow, so the label and the arrow do not collide.
            float tail=(NoticeArt16.Cut(rows)+2+Mathf.Max(10,(int)(rows*0.62f)))*k;
            float label=Style16(Mathf.Max(12,Mathf.RoundToInt(UxSdSep*d)),true).CalcSize(new GUIContent(Loc.T("Link email"))).x;
            // Width is rounded up to a multiple of k, is at least 44*hitDensity wide, and is
            // capped at the safe width minus 16*d.
            w=Mathf.Min(Mathf.Ceil(Mathf.Max(label+lead+tail+margin+2*k,44f*hitDensity)/k)*k,safe.width-16f*d);
        }else w=Mathf.Min(300f*d,Mathf.Max(230f*d,header.width));
        float h=Mathf.Round(touch?Mathf.Max(44f*hitDensity,44f*d):62f*d);
        float y=header.yMax+(MobileNoticeSideSpace23?2:6)*d;
        // On desktop, x is clamped so the card stays 8*d inside both edges of the safe frame.
        float x=touch?MobileNoticeLeft22(header,safe,w,d):Mathf.Clamp(header.x,safe.x+8f*d,safe.xMax-w-8f*d);
        if(touch)x=MobileNoticeAvoidCutout23(x,y,w,h,Mathf.Max(3f,Mathf.Round(4f*d)));
        noticeProtect10=new Rect(x,y,w,h);
        // A default Rect has zero height, which DrawProtectAction16 and NoticeJourneyY10 read as
        // "no card".
        foreach(var o in noticeTooltips10)if(o.Overlaps(noticeProtect10)){noticeProtect10=default(Rect);return;}
    }
    /// <summary>
    /// Returns whether the pointer is over the card. It skips everything while a tooltip or the
    /// chat panel overlaps the card.
    /// </summary>
    bool DrawProtectAction16(){
        if(noticeProtect10.height<=0)return false;
        foreach(var o in noticeTooltips10)if(o.Overlaps(noticeProtect10))return false;
        if(chat09Panel.height>0&&chat09Panel.Overlaps(noticeProtect10))return false;
        Rect screen=noticeProtect10;
        // noticeProtect10 is in screen pixels, so the mouse is mapped through GUI.matrix before
        // the hit test.
        var p=GUI.matrix.MultiplyPoint3x4(new Vector3(mouse.x,mouse.y,0));
        bool hit=screen.Contains(new Vector2(p.x,p.y));
        // Block expects GUI units relative to the safe frame, so the screen rect is shifted by the
        // frame origin and divided by ui.
        Rect r=screen;r.position=(r.position-SafeFrame.Frame.position)/ui;r.size/=ui;
        Block(r);
        if(Event.current.type==EventType.Repaint){
            var old=GUI.matrix;var color=GUI.color;
            try{
                // Drawing happens in raw screen pixels. The finally block restores the caller's
                // matrix and colour even if drawing throws.
                GUI.matrix=Matrix4x4.identity;GUI.color=Color.white;
                bool touch=TouchControls.Active;
                float d=noticeProtectDensity10;
                Rect body=screen;
                // On touch the hit box stays tall while the card keeps its visual height.
                if(touch){body.height=Mathf.Min(screen.height,ProtectVisualHeight22(d));body.y=Mathf.Round(screen.center.y-body.height/2f);}
                var card=Layout16(body,"n_mail",-1,Art.Hex("c9a164"),3,10f+Clock16,1f,d,EmblemK16(d,touch));
                card.emblemAccent=Art.Hex("b77bff");
                CardBack16(card);
                if(hit)Fill16(new Rect(card.r.x+2*card.k,card.r.y+2*card.k,card.r.width-4*card.k,card.r.height-4*card.k),new Color(1f,0.93f,0.8f,0.06f));
                int cols=Mathf.RoundToInt(card.r.width/card.k),rows=Mathf.RoundToInt(card.r.height/card.k);
                int cut=NoticeArt16.Cut(rows),tailCols=Mathf.Max(10,(int)(rows*0.62f));
                // The arrow area starts cut + 2 + tailCols columns from the card's right edge and
                // is tailCols + 1 columns wide.
                float tailX=card.r.x+(cols-cut-2-tailCols)*card.k;
                float tailW=(tailCols+1)*card.k;
                float ax=Mathf.Round(tailX+tailW/2f-card.k+(hit?2*card.k:0));
                float ay=Mathf.Round(card.r.center.y);
                Color arrow=hit?Art.Hex("fff0c8"):Art.Hex("e5bf72");
                // Draws seven rows, i from -3 to 3, each 2k wide and offset by (1-|i|)*k. The
                // middle row sits furthest right, giving a right-pointing chevron, which hover
                // nudges 2k further right.
                for(int i=-3;i<=3;i++)Fill16(new Rect(ax+(3-Mathf.Abs(i)-2)*card.k,ay+i*card.k,2*card.k,card.k),arrow);
                var titleStyle=Style16(touch?Mathf.Max(12,Mathf.RoundToInt(UxSdSep*d)):Mathf.RoundToInt(17f*d),true);
                var subStyle=Style16(Mathf.RoundToInt((touch?13:14)*d),false);
                float margin=Margin16(d),textW=tailX-card.textX-margin,th=LineHeight16(titleStyle),sh=LineHeight16(subStyle);
                string title=Loc.T("Link email"),sub=Loc.T("Protect your heroes");
                // The subtitle shows only on desktop, when both lines plus two margins fit the
                // card height and the text area is wider than 60*d.
                bool twoLines=!touch&&th+sh+2f*margin<=card.r.height&&textW>60f*d;
                float ty=Mathf.Round(card.r.y+(card.r.height-(twoLines?th+sh:th))/2f);
                Label16(new Rect(card.textX,ty,textW,th),touch?title:ChatText09.FitLine(title,titleStyle,textW),titleStyle,hit?Color.white:Art.Hex("f4ecdc"));
                if(twoLines)Label16(new Rect(card.textX,ty+th,textW,sh),ChatText09.FitLine(sub,subStyle,textW),subStyle,Art.Hex("cbbfa6"));
                CardFront16(card,hit?2.4f:6f);
            }finally{GUI.matrix=old;GUI.color=color;}
        }
        // Consumes the left click and resets the protection flow to its first step with an empty
        // message, password and error flag.
        if(hit&&clicked&&clickButton==0){clicked=false;Sfx.Play("ui",0.6f,0.08f);protOpen=true;protStep=0;protMsg="";protBad=false;protPass="";protFocus=true;}
        return hit;
    }
    // A new local player drops every queued notice and banner of the previous one.
    static void NoticeOwner10(){
        // Casting to object compares plain references, so the queue is cleared only when the
        // instance changes. The first call just records the owner. The queue scope follows the
        // current map on every call.
        var p=Player.I;
        if(noticeOwnerKnown10&&(object)p!=(object)noticeOwner10){notices10.Clear();bannerTitle=null;bannerT=99f;urgentBorn10=-100f;}
        noticeOwner10=p;noticeOwnerKnown10=true;
        notices10.SetScope((int)World.Map);
    }
    static void QueueNotice10(string key,string title,string sub,Color color,int priority,float life,string group=null,int scope=-1,int region=-1,double pendingLife=0,string sound=null,float volume=0.5f){
        // Ghost runs take no notices; trials skip region, zone, arrival, progress and feat ones.
        if(Ghosts.Active||Game.Trial&&key!=null&&(key.StartsWith("region:",StringComparison.Ordinal)||key.StartsWith("zone:",StringComparison.Ordinal)||key.StartsWith("arrival:",StringComparison.Ordinal)||key.StartsWith("progress:",StringComparison.Ordinal)||key.StartsWith("feat:",StringComparison.Ordinal)))return;
        // The owner check runs before Enqueue so a player switch cannot wipe the notice just
        // added. A null key skips the trial prefix filter.
        NoticeOwner10();
        notices10.Enqueue(key,new Notice10{title=title,sub=sub,color=color,region=region,sound=sound,volume=volume},priority,life,Time.unscaledTime,group,scope,pendingLife);
    }
    /// <summary>
    /// The key joins title and subtitle, so repeats of the same banner share one key. The
    /// "progress:" prefix makes trials drop it.
    /// </summary>
    public static void ProgressBanner(string title,string sub,Color color,string group=null,string sound=null){QueueNotice10("progress:"+title+"\n"+sub,title,sub,color,50,ToastLife,group,-1,-1,0,sound);}
    /// <summary>
    /// True only during the first 4.2 seconds after the time of the cine at the front of the queue.
    /// A future time gives a negative age and false.
    /// </summary>
    bool NoticeCine10{get{
        if(Game.Trial||!Show12(HudPart12.Events)||Onboarding.Cines.Count==0)return false;
        float age=Time.unscaledTime-Onboarding.Cines.Peek().at;
        return age>=0f&&age<=4.2f;
    }}
    /// <summary>
    /// An urgent banner keeps notices covered for ToastLife + 0.6 seconds after urgentBorn10.
    /// </summary>
    bool NoticeUrgent10=>Show12(HudPart12.Events)&&bannerTitle!=null&&Time.unscaledTime-urgentBorn10<ToastLife+0.6f;
    bool NoticeCovered10=>!Show12(HudPart12.Notices)||Game.ChoosingClass||(bool)Player.I&&Player.I.dead||EmailProtectionCovered08||protOpen||SocialInviteNoticeVisible07||NoticeCine10||NoticeUrgent10;
    /// <summary>
    /// The queue is suspended when notices are covered or were not drawn in the previous frame. For
    /// example, drawn at frame 100 and checked at frame 102 gives a difference of 2, so it
    /// suspends.
    /// </summary>
    void TickNoticeGuard10(){if(noticeOwnerKnown10&&(object)Player.I!=(object)noticeOwner10)NoticeOwner10();if(NoticeCovered10||Time.frameCount-noticeDrawnFrame10>1)notices10.Suspend(Time.unscaledTime);}
    /// <summary>
    /// Must run before any Reserve call in the frame, because those lists only grow until they are
    /// cleared here.
    /// </summary>
    void BeginNoticeFrame10(){noticeReserved10.Clear();noticeTooltips10.Clear();mobileNoticeRects19.Clear();noticeBounds10=default(Rect);socialPartyMovedForEmail06=default(Rect);NoticeOwner10();}
    Rect NoticeScreen10(Rect r){
        Matrix4x4 m=GUI.matrix;
        // Only the two corners are mapped, so the result is the axis-aligned box between them in
        // screen pixels.
        Vector3 a=m.MultiplyPoint3x4(new Vector3(r.x,r.y,0)),b=m.MultiplyPoint3x4(new Vector3(r.xMax,r.yMax,0));
        return UnityEngine.Rect.MinMaxRect(a.x,a.y,b.x,b.y);
    }
    Rect NoticeFrameRelative10(Rect r){r.position=r.position+SafeFrame.Frame.position;return r;}
    /// <summary>
    /// Caps the list at VipGlyphPitch07 entries, and tooltips at 12. Extra rects are silently
    /// dropped.
    /// </summary>
    void ReserveNotice10(Rect gui){if(noticeReserved10.Count<VipGlyphPitch07)noticeReserved10.Add(NoticeScreen10(gui));}
    void ReserveNoticeTooltip10(Rect gui){if(noticeTooltips10.Count<12)noticeTooltips10.Add(NoticeScreen10(gui));}
    bool NoticeContextOverlap10(Rect gui){
        Rect r=NoticeScreen10(gui);
        foreach(var o in noticeTooltips10)if(o.Overlaps(r))return true;
        return false;
    }
    /// <summary>
    /// Styles are rebuilt only when the body size, font or title size changes. Clearing
    /// noticeMeasured10 forces NoticeMeasure10 to rewrap with the new styles.
    /// </summary>
    void NoticeStyles10(float density){
        int size=Mathf.RoundToInt(TouchControls.Active?14f*density:UxPauseSessionTitle*Mathf.Max(1f,density));
        var font=(bool)GUI.skin.label.font?GUI.skin.label.font:GUI.skin.font;
        int titleSize=TouchControls.Active?Mathf.RoundToInt(16f*density):Mathf.RoundToInt(size*1.12f);
        if(noticeBodyStyle10!=null&&noticeFontSize10==size&&noticeFont10==font&&noticeTitleStyle10.fontSize==titleSize)return;
        noticeFontSize10=size;noticeFont10=font;
        noticeBodyStyle10=new GUIStyle(GUI.skin.label){font=font,fontSize=size,fontStyle=FontStyle.Normal,richText=false,wordWrap=false,clipping=TextClipping.Clip,padding=new RectOffset(),margin=new RectOffset(),contentOffset=Vector2.zero,alignment=TextAnchor.MiddleLeft,fixedWidth=0,fixedHeight=0};
        noticeBodyStyle10.normal.textColor=Color.white;
        noticeTitleStyle10=new GUIStyle(noticeBodyStyle10){fontSize=titleSize,fontStyle=FontStyle.Bold};
        noticeActionStyle10=new GUIStyle(noticeBodyStyle10){fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleCenter};
        noticeMeasured10=null;
    }
    void PrepareNoticeStack10(Player p){
        var safe=SafeFrame.Frame;
        // Touch uses the display pixel ratio. Desktop uses the GUI matrix's x scale, never below
        // 1.
        float density=TouchControls.Active?PauseDisplayMetrics.PixelRatio:Mathf.Max(1f,Mathf.Abs(GUI.matrix.m00));
        NoticeStyles10(density);
        noticeProtectDensity10=density;
        noticeProtect10=default(Rect);
        // The card is offered only to a live, signed-in, unprotected account with email enabled,
        // and only while no other overlay covers notices.
        if(!Show12(HudPart12.Notices)||!(bool)p||p.dead||!Online.SignedIn||Online.Account==null||Online.Protected||!Online.Config.email||EmailProtectionCovered08||SocialInviteNoticeVisible07||NoticeCine10||NoticeUrgent10)return;
        // The region header rect is scaled by regionHudScale, then shifted by the safe frame
        // origin into screen pixels.
        var header=NoticeFrameRelative10(new Rect(regionHudRect.x*regionHudScale,regionHudRect.y*regionHudScale,regionHudRect.width*regionHudScale,regionHudRect.height*regionHudScale));
        LayoutProtectAction10(header,safe,density);
    }
    /// <summary>
    /// A plain layout is used when the 16 layout is off: width from 180*d to 260*d clamped inside
    /// the safe frame, and height 44*d.
    /// </summary>
    void LayoutProtectAction10(Rect header,Rect safe,float d){
        if(Notices16On){LayoutProtectAction16(header,safe,d);return;}
        float w=Mathf.Min(260f*d,Mathf.Max(180f*d,header.width));
        noticeProtect10=new Rect(Mathf.Clamp(header.x,safe.x+8f*d,safe.xMax-w-8f*d),header.yMax+6f*d,w,44f*d);
        foreach(var o in noticeTooltips10)if(o.Overlaps(noticeProtect10)){noticeProtect10=default(Rect);break;}
    }
    /// <summary>
    /// The y is taken below the region header and below any protection card or moved party panel,
    /// each with a 6*d gap. It is returned in ui units relative to the safe frame and never less
    /// than previous. ui is floored at 0.001 to avoid dividing by zero.
    /// </summary>
    float NoticeJourneyY10(float previous){
        var safe=SafeFrame.Frame;
        float d=TouchControls.Active?PauseDisplayMetrics.PixelRatio:Mathf.Max(1f,Mathf.Abs(GUI.matrix.m00));
        float y=safe.y+regionHudRect.yMax*regionHudScale+6f*d;
        if(noticeProtect10.height>0)y=Mathf.Max(y,noticeProtect10.yMax+6f*d);
        if(socialPartyMovedForEmail06.height>0)y=Mathf.Max(y,socialPartyMovedForEmail06.yMax+6f*d);
        return Mathf.Max(previous,(y-safe.y)/Mathf.Max(0.001f,ui));
    }
    /// <summary>
    /// Only paints during Repaint events, and restores GUI.color afterwards.
    /// </summary>
    static void NoticeFill10(Rect r,Color c){if(Event.current.type!=EventType.Repaint)return;var old=GUI.color;GUI.color=c;GUI.DrawTexture(r,Texture2D.whiteTexture);GUI.color=old;}
    /// <summary>
    /// Draws a 1-pixel outline as four thin fills along the edges.
    /// </summary>
    static void NoticeFrame10(Rect r,Color c){NoticeFill10(new Rect(r.x,r.y,r.width,1),c);NoticeFill10(new Rect(r.x,r.yMax-1,r.width,1),c);NoticeFill10(new Rect(r.x,r.y,1,r.height),c);NoticeFill10(new Rect(r.xMax-1,r.y,1,r.height),c);}
    /// <summary>
    /// Shares the hit test, Block call and click handling of DrawProtectAction16, but draws a flat
    /// panel with a gold left stripe.
    /// </summary>
    bool DrawProtectAction10(){
        if(Notices16On)return DrawProtectAction16();
        if(noticeProtect10.height<=0)return false;
        foreach(var o in noticeTooltips10)if(o.Overlaps(noticeProtect10))return false;
        if(chat09Panel.height>0&&chat09Panel.Overlaps(noticeProtect10))return false;
        Rect screen=noticeProtect10;
        var p=GUI.matrix.MultiplyPoint3x4(new Vector3(mouse.x,mouse.y,0));
        bool hit=screen.Contains(new Vector2(p.x,p.y));
        Rect r=screen;r.position=(r.position-SafeFrame.Frame.position)/ui;r.size/=ui;
        Block(r);
        var old=GUI.matrix;var color=GUI.color;
        try{
            GUI.matrix=Matrix4x4.identity;GUI.color=Color.white;
            NoticeFill10(screen,new Color(0.055f,0.045f,0.080f,0.94f));
            NoticeFrame10(screen,new Color(0.62f,0.48f,0.23f,hit?0.90f:0.60f));
            NoticeFill10(new Rect(screen.x,screen.y,3,screen.height),Art.Hex("c9a164"));
            GUI.Label(new Rect(screen.x+10*noticeProtectDensity10,screen.y,screen.width-20*noticeProtectDensity10,screen.height),ChatText09.FitLine(Loc.T("Link email"),noticeActionStyle10,screen.width-20*noticeProtectDensity10),noticeActionStyle10);
        }finally{GUI.matrix=old;GUI.color=color;}
        if(hit&&clicked&&clickButton==0){clicked=false;Sfx.Play("ui",0.6f,0.08f);protOpen=true;protStep=0;protMsg="";protBad=false;protPass="";protFocus=true;}
        return hit;
    }
    /// <summary>
    /// The cache key is the item reference, width, density and locale version, so a language change
    /// rewraps even the same notice.
    /// </summary>
    void NoticeMeasure10(Notice10 item,float width,float d){
        if(item==noticeMeasured10&&noticeMeasuredWidth10==width&&noticeMeasuredDensity10==d&&noticeLayoutLocale10==Loc.Version)return;
        noticeMeasured10=item;noticeMeasuredWidth10=width;noticeMeasuredDensity10=d;noticeLayoutLocale10=Loc.Version;
        noticeTitleText10=ChatText09.Clean(Loc.T(item.title),160);
        noticeSubText10=ChatText09.Clean(Loc.T(item.sub),1024);
        // Notices with a region reserve MobileTouch*d instead of 14*d. Both wraps also subtract
        // another 14*d.
        float reserveX=item.region>=0?MobileTouch*d:14f*d;
        noticeTitleLines10=ChatText09.Wrap(noticeTitleText10,noticeTitleStyle10,width-reserveX-14f*d,0);
        noticeSubLines10=ChatText09.Wrap(noticeSubText10,noticeBodyStyle10,width-reserveX-14f*d,0);
    }
    /// <summary>
    /// Each line height is at least 1.2 times the font size. For example, two title lines at th 20
    /// plus one sub line at bh 17 add 40 + 4 + 17 on top of the UxPauseSessionTitle padding, with a
    /// floor of 48*d, or 40*d on touch.
    /// </summary>
    float NoticeHeight10(float d){
        float th=Mathf.Max(noticeTitleStyle10.lineHeight,noticeTitleStyle10.fontSize*1.2f),
            bh=Mathf.Max(noticeBodyStyle10.lineHeight,noticeBodyStyle10.fontSize*1.2f);
        return Mathf.Max((TouchControls.Active?40:48)*d,
            UxPauseSessionTitle*d
            +noticeTitleLines10.lines.Length*th
            +(noticeSubLines10.lines.Length>0?4f*d+noticeSubLines10.lines.Length*bh:0f));
    }
    /// <summary>
    /// The contracts drawer and the region header are added without the VipGlyphPitch07 cap. The
    /// panels checked by height are also added uncapped. Only NoticeObstacle10 entries and tooltips
    /// respect the cap.
    /// </summary>
    void NoticeObstacles10(){
        var mobileContracts=MobileContractsDrawerPixels29;
        if(mobileContracts.width>0)noticeReserved10.Add(mobileContracts);
        noticeReserved10.Add(NoticeFrameRelative10(new Rect(regionHudRect.x*regionHudScale,regionHudRect.y*regionHudScale,regionHudRect.width*regionHudScale,regionHudRect.height*regionHudScale)));
        NoticeObstacle10(regionHudMinimapRectPixels);
        NoticeObstacle10(regionHudOnboardingRectPixels);
        NoticeObstacle10(streamTotemQuestsRectPixels);
        NoticeObstacle10(streamTotemRectPixels);
        NoticeObstacle10(streamTotemDockRectPixels);
        NoticeObstacle10(regionHudOnlineRectPixels);
        if(chat09Panel.height>0)noticeReserved10.Add(chat09Panel);
        if(socialPartyMovedForEmail06.height>0)noticeReserved10.Add(socialPartyMovedForEmail06);
        if(PipVoiceBounds.height>0)noticeReserved10.Add(PipVoiceBounds);
        if(noticeProtect10.height>0)noticeReserved10.Add(noticeProtect10);
        foreach(var o in noticeTooltips10)if(noticeReserved10.Count<VipGlyphPitch07)noticeReserved10.Add(o);
    }
    /// <summary>
    /// Empty rects are ignored. Accepted ones are shifted by the safe frame origin.
    /// </summary>
    void NoticeObstacle10(Rect r){if(r.width>0&&r.height>0&&noticeReserved10.Count<VipGlyphPitch07)noticeReserved10.Add(NoticeFrameRelative10(r));}
    /// <summary>
    /// A candidate fits only if it lies wholly inside safe and overlaps no reserved rect grown by
    /// gap on every side. For example, gap 4 turns (10,10,20,20) into (6,6,28,28).
    /// </summary>
    bool NoticeFits10(Rect candidate,Rect safe,float gap){
        if(candidate.x<safe.x||candidate.y<safe.y||candidate.xMax>safe.xMax||candidate.yMax>safe.yMax)return false;
        foreach(var o in noticeReserved10){
            var expanded=new Rect(o.x-gap,o.y-gap,o.width+gap*2,o.height+gap*2);
            if(candidate.Overlaps(expanded))return false;
        }
        return true;
    }
}
}
