/*
 * Draws three IMGUI screens for the HUD: a chat panel, floating speech bubbles and a
 * class-selection desk. The chat panel has a header, a text entry with a counter and a send
 * button, and a history that scrolls up from the newest row. Bubbles cache their wrapped text per
 * message string. The class desk builds one grid with UxCdLayout, then draws its chrome, top bar
 * and roster pane in that order. The methods share Hud state such as ui, VW, VH, mouse and the
 * pending clicked flag; a control that acts on a click sets clicked to false so no later control
 * in the frame also acts on it.
 */
using UnityEngine;

namespace Jalsafen {
public partial class Hud:MonoBehaviour
{
    GUIStyle UxChatFieldStyle(int size){
        // The cached style is reused only when the size matches and the font object is still live
        // (Unity's implicit bool), so a changed size or an unloaded font rebuilds it.
        if(uxChatFieldStyle!=null&&uxChatFieldSize==size&&uxChatFieldFont)return uxChatFieldStyle;
        uxChatFieldSize=size;
        uxChatFieldFont=Resources.Load<Font>("JalsafenArt/Unified/Barlow-Medium");
        // If the bundled font is missing, the skin's label font is used, then the skin's default
        // font.
        if(!uxChatFieldFont)uxChatFieldFont=GUI.skin.label.font?GUI.skin.label.font:GUI.skin.font;
        uxChatFieldStyle=new GUIStyle(GUI.skin.textField){
            font=uxChatFieldFont,
            fontSize=size,
            fontStyle=FontStyle.Normal,
            richText=false,
            wordWrap=false,
            clipping=TextClipping.Clip,
            alignment=TextAnchor.MiddleLeft,
            padding=new RectOffset(10,10,2,2),
            margin=new RectOffset(),
            contentOffset=Vector2.zero,
            border=new RectOffset()};
        // Every normal and on state loses its background, so the field draws no skin box, and its
        // text is ivory in every state.
        foreach(var s in new[]{uxChatFieldStyle.normal,uxChatFieldStyle.hover,uxChatFieldStyle.focused,
                               uxChatFieldStyle.active,uxChatFieldStyle.onNormal,uxChatFieldStyle.onHover,
                               uxChatFieldStyle.onFocused,uxChatFieldStyle.onActive}){
            s.background=null;s.textColor=UxTokens.Ivory;
        }
        return uxChatFieldStyle;
    }

    // ---- world log view ----

    // Send is the text width + 32 px, floored at 96.
    void UxChatDeskPanel(Matrix4x4 hud){
        // All rects below are in HUD units under the given matrix; the chat09* rects convert them
        // to screen pixels as safe-frame origin plus unit rect times ui.
        GUI.matrix=hud;
        Rect safe=SafeFrame.Frame;
        int body=UxDhudBody(15);
        // Header and bottom rows are at least 40 units tall, and grow with the body text size.
        float row=Mathf.Max(40,UxDhudBody(13)+22);
        // Width follows the live feed column.
        Rect feed=UxDhudFeedColumn();
        float width=Mathf.Min(560f,feed.width);
        float gridBottom=VH-16f;
        // Bottom aligns with the shared grid. A column too narrow for a 380px
        // panel falls back to grid width + the live broadcast-dock ceiling.
        if(width<380f){
            width=Mathf.Min(560f,VW-32f);
            gridBottom=UxDhudDockTopOr(VH-16f)-UxSdSep;
        }
        // Height is what is left above a 330-unit reserve, bounded to 200–440; e.g. gridBottom 700
        // gives 370, 500 gives 200 and 900 gives 440.
        float height=Mathf.Clamp(gridBottom-330f,200f,440f);
        Rect panel=UxDraw.Snap(new Rect(16f,gridBottom-height,width,height));
        chat09Panel=new Rect(safe.x+panel.x*ui,safe.y+panel.y*ui,panel.width*ui,panel.height*ui);
        Vector2 m=mouse;
        // Only a pending left-button click counts for the close, send and link actions.
        bool primary=clicked&&clickButton==0;

        UxDraw.Panel(panel,1.25f);
        Rect header=new Rect(panel.x+UxSdSep,panel.y+UxSdSep,panel.width-24f,row);
        Rect close=new Rect(header.xMax-row,header.y,row,row);
        Vector2 gem=UxDraw.PixelsSize("gem",1.5f);
        UxDraw.Pixels(header.x,header.center.y-gem.y/2f,"gem",1.5f);
        UxFont.Display(new Rect(header.x+gem.x+8f,header.y,close.x-8f-(header.x+gem.x+8f),header.height),
            "CHAT",UxDhudPx(2f),UxTokens.Ivory,TextAnchor.MiddleLeft,true,1.25f);
        bool closeHot=close.Contains(m);
        // Pressed shows only while the pointer is over the control and held; hover alone shows
        // Hover.
        UxChatParts.Close(close,closeHot&&GameInput.UiPointerHeld?UxDraw.State.Pressed:closeHot?UxDraw.State.Hover:UxDraw.State.Normal);
        // Closing consumes the click, drops keyboard focus from the field and returns at once, so
        // nothing else in the panel is drawn or handled this frame.
        if(closeHot&&primary){
            clicked=false;chatOpen=false;
            GUI.FocusControl(null);
            return;
        }

        UxDraw.HLine(panel.x+UxSdSep,panel.xMax-UxSdSep,header.yMax+6f,UxTokens.Steel);

        Rect bottom=new Rect(panel.x+UxSdSep,panel.yMax-UxSdSep-row,panel.width-24f,row);
        float btnW=Mathf.Max(96f,UxFont.DisplayWidth("SEND",UxDhudPx(2f))+32f);
        Rect send=UxDraw.Snap(new Rect(bottom.xMax-btnW,bottom.y,btnW,row));
        // The entry takes the bottom row's width left of the send button, minus an 8-unit gap.
        Rect entry=UxDraw.Snap(new Rect(bottom.x,bottom.y,send.x-8f-bottom.x,row));
        chat09Input=new Rect(safe.x+entry.x*ui,safe.y+entry.y*ui,entry.width*ui,entry.height*ui);
        string draft=ChatText09.Clean(chatDraft,120);
        int tiny=UxDhudBody(13);
        // The counter's width is reserved using "000/000", the widest text it can show.
        float count=UxChatParts.Width("000/000",tiny,false)+6f;
        Rect typed=new Rect(entry.x,entry.y,
            Mathf.Max(1f,entry.width-count-8f),entry.height);
        // Focus is read before the field is drawn, so the frame shows last frame's focus state.
        bool entryFocus=GUI.GetNameOfFocusedControl()=="chat";
        UxChatParts.Field(entry,entryFocus,Net.Connected);
        // SetNextControlName must come straight before TextField so the field gets the name "chat"
        // that the focus checks use.
        GUI.SetNextControlName("chat");
        // The result is cleaned and capped at 120 again, so typed or pasted text stays within the
        // limit.
        string next=ChatText09.Clean(
            GUI.TextField(typed,draft,120,UxChatFieldStyle(body)),120);
        chatDraft=next;
        // chatFocus is a one-shot request, applied only after the named field exists this frame,
        // then cleared.
        if(chatFocus){GUI.FocusControl("chat");chatFocus=false;}
        chat09Counter=next.Length+"/"+120;
        UxChatParts.Raw(new Rect(entry.xMax-10f-count,entry.y,count,entry.height),
            chat09Counter,tiny,UxTokens.Muted,TextAnchor.MiddleRight,false);
        // The placeholder shows only for an empty field that is not focused, and its text depends
        // on the connection state.
        if(next.Length==0&&GUI.GetNameOfFocusedControl()!="chat"){
            UxFont.Text(new Rect(typed.x+10f,typed.y,typed.width-20f,typed.height),
                Net.Connected?"Write a message...":"Not connected",body,UxTokens.Muted,TextAnchor.MiddleLeft,false,body);
        }

        // A draft of only whitespace cannot be sent; the button then draws Disabled and ignores
        // clicks.
        bool canSend=next.Trim().Length>0;
        bool sendHot=send.Contains(m);
        UxDraw.Button(send,"SEND",UxDraw.Kind.Primary,!canSend?UxDraw.State.Disabled:
            sendHot&&GameInput.UiPointerHeld?UxDraw.State.Pressed:sendHot?UxDraw.State.Hover:UxDraw.State.Normal,UxDhudPx(2f));
        // Sending consumes the click, plays the UI sound and returns, so the history is not drawn
        // this frame.
        if(sendHot&&primary&&canSend){
            clicked=false;
            Sfx.Play("ui",0.5f,0.08f);
            SendChat();
            return;
        }

        float lineH=Mathf.Ceil(UxChatParts.LineHeight(body,true)+3f);
        Rect viewport=new Rect(panel.x+UxSdSep,header.yMax+UxSdSep,panel.width-24f,
            Mathf.Max(lineH,bottom.y-8f-(header.yMax+UxSdSep)));
        chat09Viewport=new Rect(safe.x+viewport.x*ui,safe.y+viewport.y*ui,viewport.width*ui,viewport.height*ui);
        UxDraw.HLine(viewport.x,viewport.xMax,bottom.y-4f,UxTokens.Steel);

        float wrapW=viewport.width-10f;
        UxChatCollect(0,wrapW,body);
        // perPage is at least 1; max is how many rows can scroll out of view; e.g. 50 rows with 8
        // per page gives max 42.
        int perPage=Mathf.Max(1,Mathf.FloorToInt(viewport.height/lineH));
        int max=Mathf.Max(0,uxChatRows.Count-perPage);
        Event e=Event.current;
        if(e.type==EventType.ScrollWheel&&panel.Contains(m)){
            // chatScroll counts rows back from the newest, so wheel up (negative delta) adds 3 to
            // show older rows; the event is used so nothing else scrolls.
            chatScroll+=e.delta.y<0f?3:-3;
            e.Use();
        }
        chatScroll=Mathf.Clamp(chatScroll,0,max);
        // With 50 rows and chatScroll 0, the newest row shown is index 49; an empty history gives
        // -1 and the placeholder.
        int newest=uxChatRows.Count-1-chatScroll;
        if(newest<0){
            UxFont.Text(new Rect(viewport.x,viewport.yMax-lineH,wrapW,lineH),
                "No messages yet - say hi!",body,UxTokens.Muted,TextAnchor.MiddleLeft,false,body);
        }
        // Rows are drawn from newest to oldest, bottom up, and stop at the page size or at index
        // 0.
        for(int i=0;i<perPage&&newest-i>=0;i++){
            UxChatRow chatRow=uxChatRows[newest-i];
            // Row i sits i+1 lines above the viewport's bottom edge.
            Rect r=new Rect(viewport.x,viewport.yMax-(i+1)*lineH,wrapW,lineH);
            // A row with a url gets a violet bar on its left edge; hovering it underlines it and
            // sets badgeHover.
            bool badge=chatRow.line.url!=null;
            if(badge){
                UxDraw.Fill(new Rect(r.x,r.y+2,UxDraw.Hair*2,r.height-4),UxTokens.Violet500);
                if(r.Contains(m)){
                    badgeHover=true;
                    UxDraw.Fill(new Rect(r.x+6f,r.yMax-2f,r.width-10f,UxDraw.Hair),
                        UxTokens.Violet300);
                    // The check on clicked as well as primary means only a click not already
                    // consumed opens the link; opening it consumes the click.
                    if(primary&&clicked){
                        clicked=false;
                        Sfx.Play("ui",0.5f,0.08f);
                        Online.OpenLink(chatRow.line.url);
                    }
                }
            }
            // Badge rows shift their text 6 units right to clear the violet bar.
            UxChatDrawRow(chatRow,new Rect(r.x+(badge?6:0),r.y,r.width,r.height),
                body,1f,false);
        }
        if(max>0){
            // The thumb's size is the visible share and its position the scroll share; e.g. 8 of
            // 50 rows at chatScroll 21 of 42 gives size 0.16 at position 0.5.
            UxChatParts.ScrollThumb(new Rect(viewport.xMax-3f,viewport.y,3f,viewport.height),
                perPage/(float)uxChatRows.Count,chatScroll/(float)max);
        }
    }

    bool UxChatBubble(Vector2 anchor,string value,float alpha,Rect frame,bool touch){
        // Returns false when a fixture is drawing or bubbles are off for this input mode (touch or
        // desktop); true means the call handled the bubble, even if nothing was drawn.
        if(chat09DrawingFixture||(touch?!UxChatMobileOn:!UxChatDeskOn))return false;
        // Empty text, zero alpha or a frame under 100x60 draws nothing but still reports handled.
        if(string.IsNullOrEmpty(value)||alpha<=0f||frame.width<100f||
            frame.height<60f)return true;
        float s=touch?Mathf.Max(0.01f,UxMetrics.Unit):Mathf.Max(ui,UxMetrics.Unit);
        float seen=Time.unscaledTime;
        // Every 5 seconds, cached layouts unused for UxHdAccount seconds are removed; keys are
        // gathered first because a Dictionary cannot be changed while it is being enumerated.
        if(seen-uxChatBubblePruned>5f){
            uxChatBubblePruned=seen;
            uxChatBubbleExpired.Clear();
            foreach(var pair in uxChatBubbles)if(seen-pair.Value.used>UxHdAccount)
                uxChatBubbleExpired.Add(pair.Key);
            foreach(string key in uxChatBubbleExpired)uxChatBubbles.Remove(key);
            uxChatBubbleExpired.Clear();
        }
        // The matrix and color are changed below and restored in the finally block, even if
        // drawing throws.
        var oldM=GUI.matrix;
        var oldC=GUI.color;
        try{
            GUI.matrix=Matrix4x4.Scale(new Vector3(s,s,1f));
            UxChatBubbleLayout layout;
            // The cache is keyed by the raw string; a stored layout is rebuilt when its text size
            // is not 14 or the localization version has changed.
            if(!uxChatBubbles.TryGetValue(value,out layout)||layout.size!=14||
                layout.loc!=Loc.Version){
                string clean=ChatText09.Clean(Loc.T(value),120);
                float one=UxChatParts.Width(clean,14,false);
                // Wrap width is the single-line width plus 16 units of padding, at least
                // MobileTouch and at most 240; e.g. a 100-unit line gives 116 when MobileTouch is
                // smaller.
                float maxW=Mathf.Min(240f,
                    Mathf.Max(MobileTouch,one+16f));
                // Text wraps into at most 3 lines inside the padding, 8 units on each side.
                ChatText09.Layout wrap=ChatText09.Wrap(clean,
                    t=>UxChatParts.Width(t,14,false),
                    maxW-16f,3);
                float widest=0f;
                foreach(string t in wrap.lines)widest=Mathf.Max(widest,
                    UxChatParts.Width(t,14,false));
                // The final width shrinks to the widest wrapped line plus padding, so a bubble
                // whose text wraps does not stay at maxW.
                layout=new UxChatBubbleLayout{rows=wrap.lines,width=Mathf.Min(maxW,
                    Mathf.Ceil(widest)+16f),size=14,
                    loc=Loc.Version};
                // When the cache reaches VipGlyphPitch07 entries it is emptied at once instead of
                // trimmed.
                if(uxChatBubbles.Count>=VipGlyphPitch07)uxChatBubbles.Clear();
                uxChatBubbles[value]=layout;
            }
            layout.used=seen;
            float lineH=Mathf.Ceil(UxChatParts.LineHeight(14,false)+1f);
            float h=layout.rows.Length*lineH+16f-2f;
            // The frame and anchor are divided by s, so layout math runs in the same units as the
            // scale matrix.
            var units=new Rect(frame.x/s,frame.y/s,frame.width/s,frame.height/s);
            Vector2 pointer=anchor/s;
            // The bubble centers over the anchor and is clamped 8 units inside the frame; e.g.
            // anchor x 30, width 120, frame from 0 gives -30, clamped to 8.
            float ax=Mathf.Clamp(pointer.x-layout.width/2f,
                units.x+8f,units.xMax-layout.width-8f);
            // It sits 10 units above the anchor, clamped inside the frame, so near the top edge it
            // can end up below the anchor.
            float ay=Mathf.Clamp(pointer.y-h-6f-4f,
                units.y+8f,units.yMax-h-8f);
            var rect=UxDraw.Snap(new Rect(ax,ay,layout.width,h));
            // The tail points down when the anchor is at or below the bubble's center, which
            // matters when clamping has moved the bubble.
            bool above=pointer.y>=rect.center.y;
            // Bubble alpha multiplies the caller's GUI alpha, not replaces it.
            GUI.color=new Color(1,1,1,oldC.a*alpha);
            UxChatParts.Bubble(rect,pointer.x,above,6f);
            for(int i=0;i<layout.rows.Length;i++)UxChatParts.Raw(new Rect(rect.x+8f,
                rect.y+8f-1f+i*lineH,rect.width-16f,lineH),
                layout.rows[i],14,UxTokens.Ivory,TextAnchor.MiddleLeft,false);
        }finally{GUI.matrix=oldM;GUI.color=oldC;}
        return true;
    }

    // ---- refreshed class select v2: the same grid frame restyle as Entry,
    // with a six-class focus roster, a center view, and a detail card.

    /// UY-2: this screen is routed only when the ux.classdesk switch is on and
    /// the screen is at least 960x540 units. Touch, validation and review runs
    /// never get it.
    bool UxClassDeskRouted=>!TouchControls.Active&&!ArtAssets.ValidationMode&&!Class03Review
        &&LiveConfig.F("ux.classdesk",0,0,1)>0.5f
        &&Screen.width/UxMetrics.Unit>=960f
        &&Screen.height/UxMetrics.Unit>=540f;

    static UxCdGrid UxCdLayout(float uz){
        var g=new UxCdGrid();
        g.Content=UxMetrics.Content(uz,16f);
        Rect c=g.Content;
        g.Bar=UxDraw.Snap(new Rect(c.x,c.y,c.width,UxCdBar));
        g.Body=UxDraw.Snap(UnityEngine.Rect.MinMaxRect(c.x,g.Bar.yMax+14f,c.xMax,c.yMax));
        g.Frame=UxDraw.Snap(new Rect(c.x-8f,c.y-8f,
            c.width+16f,c.height+16f));
        // The side panes take 24% and 28% of the body width, clamped; e.g. body width 1200 gives
        // roster 288, card 336 and a center of 544 after the two 16-unit gaps.
        float roster=Mathf.Round(Mathf.Clamp(g.Body.width*0.24f,250f,320f));
        float card=Mathf.Round(Mathf.Clamp(g.Body.width*0.28f,300f,380f));
        g.Roster=UxDraw.Snap(new Rect(g.Body.x,g.Body.y,roster,g.Body.height));
        g.Card=UxDraw.Snap(new Rect(g.Body.xMax-card,g.Body.y,card,g.Body.height));
        g.Center=UxDraw.Snap(UnityEngine.Rect.MinMaxRect(g.Roster.xMax+16f,
            g.Body.y,g.Card.x-16f,g.Body.yMax));
        return g;
    }

    void DrawClassDesk(bool guest){
        // ui, VW, VH, mouse, matrix and color are overridden for this screen and restored in the
        // finally block.
        var oldM=GUI.matrix;
        float oldUi=ui,oldVW=VW,oldVH=VH;
        Vector2 oldMouse=mouse;
        var oldColor=GUI.color;
        try{
            float unit=UxMetrics.Unit;
            // The layout treats 720 units of height as one scale step, never below 1; e.g. 1440
            // units of screen height gives 2.
            float uiScale=Mathf.Max(1f,Screen.height/unit/720f);
            float scale=unit*uiScale;
            float vw=Screen.width/scale;
            float vh=Screen.height/scale;
            ui=scale;VW=vw;VH=vh;
            class03DrawOffset=Vector2.zero;class03InsideScroll=false;
            class03Store=class03Trial=class03NameRect=default;
            float now=Time.unscaledTime;
            // A gap of more than 2 frames since the last draw counts as a fresh entry and restarts
            // the entrance timing.
            if(Time.frameCount-class03LastFrame>2){class03Born=now;class03PickedAt=now;}
            class03LastFrame=Time.frameCount;
            // Interaction needs GUI enabled, no arrival lock, no pending seat request and no app
            // update waiting.
            class03CanInteract=GUI.enabled&&!Gate03ArrivalLocked&&!Online.SeatAsking&&!AppUpdate.Available;
            bool reduced=UxMotion.Reduced||PauseReducedMotion;
            float p=reduced?1f:UxMotion.Progress(class03Born,NpcFadeInTime);
            float eased=UxMotion.Decelerate(p);
            // Centered fit, growing from 0.98x to 1x.
            float fit=reduced?1f:Mathf.Lerp(0.98f,1f,eased);
            var geo=UxCdLayout(scale);

            // Background: the generated class-select scenery, softened, below everything.
            GUI.matrix=Matrix4x4.Scale(new Vector3(scale,scale,1f));
            GUI.color=new Color(oldColor.r,oldColor.g,oldColor.b,oldColor.a*eased);
            Texture2D sc=ClassSelectionArt03.Scenery;
            if(Event.current.type==EventType.Repaint){
                // The scenery texture is drawn only on Repaint, cropped to fill; without it a flat
                // navy fill is used.
                if((bool)sc)GUI.DrawTexture(new Rect(0,0,vw,vh),sc,ScaleMode.ScaleAndCrop);
                else UxDraw.Fill(new Rect(0,0,vw,vh),UxTokens.Navy900);
            }
            var scrim=UxTokens.Navy900;scrim.a=0.32f;
            UxDraw.Fill(new Rect(0,0,vw,vh),scrim);
            Block(new Rect(0,0,VW,VH));
            var fitPivot=new Vector2(vw/2f,vh/2f);
            // Scaling by fit around the center: the translation pivot*(1-fit) keeps the center
            // fixed; e.g. vw 1280 at fit 0.98 shifts 12.8, and 640*0.98+12.8 is 640.
            GUI.matrix=Matrix4x4.Scale(new Vector3(scale,scale,1f))
                *Matrix4x4.TRS(new Vector3(fitPivot.x*(1f-fit),fitPivot.y*(1f-fit),0f),Quaternion.identity,new Vector3(fit,fit,1f));
            mouse=Event.current.mousePosition;
            bool settling=p<1f;
            // While the entrance settles, clicks and the pointer are ignored.
            if(settling){clicked=false;mouse=new Vector2(-10000f,-10000f);}

            // A QA pick from 0 to 5 overrides both the guest and the hero class; other values
            // change nothing.
            int qa=Entitlements.TakeQaPick();
            if(qa>=0&&qa<6)guestClass=csClass=qa;
            int sel=Mathf.Clamp(guest?guestClass:csClass,0,5);
            // A new selection restarts the pick timer and resets the scroll.
            if(sel!=class03Selected){class03PickedAt=now;class03Selected=sel;class03Scroll=Vector2.zero;}
            if(!settling)Class03Keyboard(ref sel,guest);
            // The stage component is added lazily, the first time it is missing.
            if(!class03Stage)class03Stage=gameObject.AddComponent<ClassSelectionStage03>();

            UxCdChrome(geo);
            // A guest without a live player has no back/close control, so
            // Escape is equally inert there.
            bool exitable=!guest||(bool)Player.I;
            UxCdTopBar(geo,guest?"CHOOSE YOUR CLASS":"FORGE A NEW HERO",exitable,
                out Rect backHit,out Rect closeHit);
            UxCdRoster(geo,ref sel,guest);
            UxCdCenter(geo,sel,guest,settling);
            UxCdCard(geo,sel,guest,settling);
            // Back is checked before close, so only one exit runs in a frame.
            if(exitable&&UxClassTap(backHit,!settling)){Sfx.Play("ui",0.5f,0.08f);Class03Exit(guest,"back");}
            else if(exitable&&UxClassTap(closeHit,!settling)){Sfx.Play("ui",0.5f,0.08f);Class03Exit(guest,"close");}
            if(class03CanInteract&&exitable&&Event.current.type==EventType.KeyDown&&Event.current.keyCode==KeyCode.Escape)
                {Event.current.Use();Class03Exit(guest,"back");}
        }finally{
            GUI.matrix=oldM;ui=oldUi;VW=oldVW;VH=oldVH;mouse=oldMouse;GUI.color=oldColor;
            class03DrawOffset=Vector2.zero;class03InsideScroll=false;
        }
    }

    void UxCdChrome(UxCdGrid g){
        // Canvas-wide flat fill behind the top bar.
        float editorial=g.Bar.yMax+7f;
        UxDraw.Fill(new Rect(0,0,VW,editorial),UxTokens.Navy900);
        UxDraw.Frame(g.Frame,UxTokens.Steel,UxDraw.Hair);
        UxDraw.HLine(g.Frame.x,g.Frame.xMax,editorial,UxTokens.Steel);
        UxDraw.Brackets(g.Frame,1.5f);
    }

    void UxCdTopBar(UxCdGrid g,string title,bool canBack,out Rect backHit,out Rect closeHit){
        var b=g.Bar;
        // Without a back control both hit rects stay default, so taps on them miss.
        backHit=closeHit=default;
        float leftEdge,rightEdge;
        if(canBack){
            // Back sits at the bar's left; a 44px close X sits at its right.
            float w=UxLoginDeskParts.BackWidth("BACK",2f,2f);
            var back=UxDraw.Snap(new Rect(b.x,b.center.y-22f,w,44f));
            UxLoginDeskParts.Back(back,"BACK",UxClassState(back,true),2f,2f);
            var x=UxDraw.Snap(new Rect(b.xMax-44f,b.center.y-22f,44f,44f));
            UxVipDeskParts.Close(x,UxClassState(x,true),2f);
            backHit=back;closeHit=x;
            leftEdge=back.xMax;rightEdge=x.x;
        }else{
            // Forge has its own top-left title instead.
            float iconScale=1.5f,titleScale=2f;
            Vector2 iconSize=UxDraw.PixelsSize("gem",iconScale);
            float titleW=UxFont.DisplayWidth("DRARIRA",titleScale);
            UxDraw.Pixels(b.x+4f,b.center.y-iconSize.y/2f,"gem",iconScale);
            UxGateParts.Display(new Rect(b.x+4f+iconSize.x+8f,b.y,titleW+2f,b.height),"DRARIRA",titleScale,UxTokens.Ivory,TextAnchor.MiddleLeft,true,titleScale);
            leftEdge=b.x+4f+iconSize.x+8f+titleW;
            rightEdge=b.xMax;
        }
        // The title plate hugs its own title, with a tick rule each side as
        // atmosphere. The STEEL outline keeps the plate subordinate.
        float plateH=UxDraw.TitlePlateHeight(3f,false);
        // The title plate stays centered on the bar, so its room is twice the smaller gap to
        // either edge minus MobileTouch; e.g. center 640 and edges 120 and 1200 gives 1040 minus
        // MobileTouch.
        float room=Mathf.Min(b.center.x-leftEdge,rightEdge-b.center.x)*2f-MobileTouch;
        float plateW=Mathf.Min(UxFont.DisplayWidth(title,3f)+UxSdBar,room);
        var plate=UxDraw.Snap(new Rect(b.center.x-plateW/2f,b.center.y-plateH/2f,plateW,plateH));
        UxDraw.Chamfer(plate,UxTokens.Navy900,UxDraw.Hair*2f);
        UxDraw.ChamferOutline(plate,UxTokens.Steel,UxDraw.Hair);
        UxGateParts.Display(new Rect(plate.x+UxSdSep,plate.y,plate.width-24f,plate.height),title,3f,UxTokens.Ivory,TextAnchor.MiddleCenter,true,1.5f);
        UxDraw.PixelsCentered(new Vector2(plate.center.x,g.Frame.y),"gem",2f);
        float tickY=b.center.y;
        float hx=UxPauseSessionTitle;
        // Each wing is limited to the space between the plate's gap and 24 units short of the
        // controls, and to UxDhudWing.
        float wing=Mathf.Min(UxDhudWing,Mathf.Min(plate.x-hx-(leftEdge+24f),rightEdge-24f-(plate.xMax+hx)));
        // The tick rules are atmosphere only, so they are omitted when they
        // would cross the back/close controls or the title plate.
        if(wing>24f){
            UxVipDeskParts.Rule(plate.x-hx-wing,plate.x-hx,tickY,1.5f);
            UxVipDeskParts.Rule(plate.xMax+hx,plate.xMax+hx+wing,tickY,1.5f);
        }
    }

    void UxCdRoster(UxCdGrid g,ref int selected,bool guest){
        var r=g.Roster;
        UxDraw.Panel(r,1.5f);
        var inner=new Rect(r.x+UxSdSep,r.y+UxSdSep,r.width-24f,r.height-24f);
        // Six rows of up to 84px, 8px apart, centered as a block in the pane.
        float step=Mathf.Min(UxCdFeatureTilesH,Mathf.Floor((inner.height-40f)/6f));
        // The block is six rows plus five 8-unit gaps (40), centered; e.g. an inner height of 400
        // with 60-unit rows fills it exactly.
        float base_=inner.y+Mathf.Floor((inner.height-(step*6f+40f))/2f);
        bool idle=!csBusy;
        float nameScale=2f;
        float nameH=UxFont.DisplayHeight(nameScale)+UxFont.DisplayAccent(nameScale);
        float roleH=UxGateParts.Line(14,false);
        for(int i=0;i<6;i++){
            // The row index maps to a class index, so selection and taps use class indices, not
            // row positions.
            int class_=Class03RosterPosition24(i);
            Rect t=UxDraw.Snap(new Rect(inner.x,base_+i*(step+8f),inner.width,step));
            // Class 3 shows locked and muted until Class03TaoistOpen; classes 4 and 5 always show
            // the sealed badge.
            bool taoist=class_==3&&!Class03TaoistOpen;
            bool sealed_=class_>=4;
            UxClassParts.EntryCard(t,selected==class_,UxClassState(t,idle),false);
            float photo=Mathf.Min(step-UxSdSep,UxSdBar);
            Rect img=new Rect(t.x+6,Mathf.Round(t.center.y-photo/2f),photo,photo);
            UxClassParts.Portrait(img,class03Stage?class03Stage.Portrait(class_):null,classAccent[class_],taoist);
            float textRight=t.xMax-12,badgeW=0;
            if(sealed_){
                badgeW=UxClassParts.BadgeWidth(true,false);
                Vector2 c=new Vector2(t.xMax-12-badgeW/2f,t.center.y);
                UxClassParts.Badge(c,true,false);
            }else if(taoist){
                Vector2 sz=UxGateParts.IconSize("lock-muted",2f);
                badgeW=sz.x;
                Vector2 c=new Vector2(t.xMax-12-badgeW/2f,t.center.y);
                UxGateParts.Icon(c,"lock-muted",2f);
            }
            // Text loses the badge width plus 8 units when a badge or lock icon is shown.
            float x=img.xMax+UxSdSep,w=textRight-x-(badgeW>0?badgeW+8:0);
            float blockH=nameH+4+roleH;
            float blockY=Mathf.Round(t.center.y-blockH/2f);
            UxGateParts.Display(new Rect(x,blockY,w,nameH),Kit(class_).Title.ToUpperInvariant(),nameScale,
                taoist?UxTokens.Muted:UxTokens.Ivory,TextAnchor.MiddleLeft,true,1.5f);
            if(taoist)UxFont.Text(new Rect(x,blockY+nameH+4,w,roleH),"LEVEL 50",14,UxTokens.Violet300,TextAnchor.MiddleLeft,true,13);
            else UxFont.Text(new Rect(x,blockY+nameH+4,w,roleH),Class03CompactRoles[class_],14,UxTokens.Muted,TextAnchor.MiddleLeft,false,13);
            // SealSeen is called on every frame the locked row is drawn.
            if(taoist)Onboarding.SealSeen();
            // A tap picks the class and writes it back through the ref, so the later center and
            // card draws use it in this frame.
            if(UxClassTap(t,idle)){Class03Pick(class_,guest);selected=class_;}
        }
    }
}
}
