/*
 * Shows a one-time VIP news panel and provides price and terms helpers for the mobile VIP screen,
 * all drawn with Unity's immediate-mode GUI. TickVipNews runs each frame and decides when to open
 * the panel: after a persisted-preference check and a long list of readiness gates that must hold
 * for 0.9 seconds without a break. DrawVipNews scales the GUI to the safe frame, fades and slides
 * the panel, draws the aura, compact or desktop layout, and restores every global it changed.
 * Closing with an action stores it in vipNewsPending, and the tick passes it to NewsRoute once the
 * 0.18-second fade-out has finished.
 */
using UnityEngine;

namespace Jalsafen
{
public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// With no newline in the localized note, the note is drawn as one wrapped gold line at
        /// size 12. Otherwise the first line is a headline, and its width comes from ink bounds
        /// when those are available, or from CalcSize when they are not.
        /// </summary>
        void VipMobileTerms09(Rect r,string note){string text=Loc.T(note);int separator=text.IndexOf('\n');if(separator<0){VipGameText09(r,Loc.Raw(text),12,false,VGold,TextAnchor.MiddleLeft,true);return;}
            string headline=text.Substring(0,separator);GUIStyle probe=VipGameStyle09(12,false,headline,false,TextAnchor.MiddleLeft);Rect ink;float baseline;bool narrow=VipInkBounds09(probe.font,headline,12,out ink,out baseline)?ink.width>r.width:probe.CalcSize(new GUIContent(headline)).x>r.width;
            // When the layout is not full-finance and the headline alone overflows the width, the
            // two lines are joined with a space and drawn as one wrapped paragraph, but only if
            // its wrapped height fits r.height, allowing 0.01 for rounding.
            string single=text.Replace('\n',' ');if(!vipArtLayout09.FullFinance&&narrow&&VipGameStyle09(12,false,single,true,TextAnchor.MiddleLeft).CalcHeight(new GUIContent(single),r.width)<=r.height+.01f){VipGameText09(r,Loc.Raw(single),12,false,Art.Hex("eac16d"),TextAnchor.MiddleLeft,true);return;}
            // Otherwise the rect is split into equal halves: the headline goes in the top half
            // (size 14 in full-finance, else 12) and the rest in a muted colour below.
            float half=r.height*.5f;VipGameText09(new Rect(r.x,r.y,r.width,half),Loc.Raw(headline),vipArtLayout09.FullFinance?14:12,false,Art.Hex("eac16d"),TextAnchor.MiddleLeft,false);VipGameText09(new Rect(r.x,r.y+half,r.width,half),Loc.Raw(text.Substring(separator+1)),12,false,Art.Hex("c5bbd1"),TextAnchor.MiddleLeft,false);}
        /// <summary>
        /// Takes the larger of the style's advance width and the ink width, so glyphs that overhang
        /// their advance are still counted.
        /// </summary>
        float VipPriceWidth10(string text,int size){GUIStyle style=VipGameStyle09(size,false,text,false,TextAnchor.MiddleLeft);float width=style.CalcSize(new GUIContent(text)).x;Rect ink;float baseline;if(VipInkBounds09(style.font,text,size,out ink,out baseline))width=Mathf.Max(width,ink.width);return width;}
        /// <summary>
        /// An empty price becomes "-", and "/month" is added only to a real monthly price. When the
        /// style chosen for the combined string uses the financial fallback font, the whole string
        /// shrinks as one label, one point at a time, and stops at 14 even if it still overflows.
        /// For example, it starts at 21 and steps down through 20 and 19 until width and ink fit.
        /// </summary>
        void VipMobilePrice09(Rect r,string price,bool monthly,int preferredAmountSize=0){price=string.IsNullOrEmpty(price)?"-":price;string suffix=monthly&&price!="-"?Loc.T("/month"):"";string exactText=price+(suffix.Length>0?" "+suffix:"");int amountSize=preferredAmountSize>0?preferredAmountSize:vipArtLayout09.FullFinance?25:21,suffixSize=UxPauseN;if(VipGameStyle09(amountSize,false,exactText,false,TextAnchor.MiddleLeft).font==vipArtFinancialFallback09){while(amountSize>14&&(VipPriceWidth10(exactText,amountSize)>r.width||!VipFinanceInkFits09(exactText,amountSize,r.width,r.height)))amountSize--;VipGameText09(r,Loc.Raw(exactText),amountSize,false,default,TextAnchor.MiddleLeft,false);return;}
        // In the normal path the amount and suffix are measured apart; the suffix keeps its fixed
        // size and only the amount shrinks, with a 7-unit gap between them.
        float priceWidth=VipPriceWidth10(price,amountSize),suffixWidth=suffix.Length==0?0:VipPriceWidth10(suffix,suffixSize);
            // Shrink the numerals rather than the suffix until the whole amount fits.
            while(amountSize>14&&(priceWidth+(suffix.Length>0?suffixWidth+7f:0f)>r.width||!VipFinanceInkFits09(price,amountSize,r.width,r.height))){amountSize--;priceWidth=VipPriceWidth10(price,amountSize);}
            // With a suffix, the amount rect is just priceWidth+1 wide, so the suffix can begin
            // right after it.
            VipGameText09(new Rect(r.x,r.y,suffix.Length==0?r.width:priceWidth+1f,r.height),Loc.Raw(price),amountSize,false,default,TextAnchor.MiddleLeft,false);
            // The suffix sits 7 units right of the amount and 3 lower, with a width of at least 1
            // so the rect never collapses.
            if(suffix.Length>0)VipGameText09(new Rect(r.x+priceWidth+7f,r.y+3f,Mathf.Max(1f,r.width-priceWidth-7f),r.height-3f),Loc.Raw(suffix),suffixSize,false,Art.Hex("c3b7cc"),TextAnchor.MiddleLeft,false);}
        /// <summary>
        /// Full-finance is chosen only if the layout allows it and the amount fits 149 wide at size
        /// 14. A note without a newline must wrap within 39 high at 190 wide. A split note needs
        /// each half to fit 190x19.5, which adds up to the same 39.
        /// </summary>
        bool VipFullFinanceFits09(VipMobileLayout09 layout,string price,string note,bool monthly){if(!layout.CanFullFinance)return false;price=string.IsNullOrEmpty(price)?"-":price;string suffix=monthly&&price!="-"?Loc.T("/month"):"";string amount=price+(suffix.Length>0?" "+suffix:"");if(!VipFinanceInkFits09(amount,14,149f,UxHdAccount))return false;string text=Loc.T(note);int separator=text.IndexOf('\n');return separator<0?VipGameStyle09(12,false,text,true,TextAnchor.MiddleLeft).CalcHeight(new GUIContent(text),190f)<=39f:VipFinanceInkFits09(text.Substring(0,separator),14,190f,19.5f)&&VipFinanceInkFits09(text.Substring(separator+1),12,190f,19.5f);}
        /// <summary>
        /// Compares ink bounds with a 0.1 tolerance; without ink data it falls back to CalcSize
        /// width and CalcHeight at that width.
        /// </summary>
        bool VipFinanceInkFits09(string value,int size,float width,float height){GUIStyle style=VipGameStyle09(size,false,value,false,TextAnchor.MiddleLeft);Rect ink;float baseline;return VipInkBounds09(style.font,value,size,out ink,out baseline)?ink.width<=width+.1f&&ink.height<=height+.1f:(style.CalcSize(new GUIContent(value)).x<=width+.1f&&style.CalcHeight(new GUIContent(value),width)<=height+.1f);}
        /// <summary>
        /// Draws the ruins scene cropped to fill the screen, dims it with a 75% dark overlay, and
        /// rebuilds vipArtLayout09 from the current VW and VH on every call.
        /// </summary>
        void VipMobileBackground09(){Texture2D scene=VipArtTexture09("scene-night-ruins");if(scene)GUI.DrawTexture(new Rect(0,0,VW,VH),scene,ScaleMode.ScaleAndCrop,false);VR(new Rect(0,0,VW,VH),new Color(.023529412f,.043137256f,.09411765f,.75f));vipArtLayout09=new VipMobileLayout09(VW,VH);}
        /// <summary>
        /// Adds the preview stage component the first time it is needed and asks it for a 384x576
        /// render. Only the 318x503 region starting at pixel (31,42) is drawn, scaled uniformly and
        /// centred; a 159x503 target gives scale 0.5 and a 159x251.5 image.
        /// </summary>
        void VipMobileLiveHero09(Rect target,float gold){if(!vipAuraStage03)vipAuraStage03=gameObject.AddComponent<VipAuraPreviewStage03>();vipAuraStage03.Request(384,576,gold,true);Texture a=vipAuraStage03.Showcase;if(a){float scale=Mathf.Min(target.width/318f,target.height/503f);GUI.DrawTextureWithTexCoords(new Rect(target.center.x-318f*scale*.5f,target.center.y-503f*scale*.5f,318f*scale,503f*scale),a,new Rect(31f/384f,42f/576f,318f/384f,503f/576f),true);}}
        static bool VipNewsReviewActive => false;
        /// <summary>
        /// Stays true for 0.18 seconds after closing, which matches the fade-out length in
        /// DrawVipNews.
        /// </summary>
        bool VipNewsVisible => vipNewsOpen||(vipNewsClosedAt>=0f&&Time.unscaledTime-vipNewsClosedAt<.18f);
        /// <summary>
        /// Also blocks while waiting for the pointer to lift and through the frame in which a
        /// contact was consumed.
        /// </summary>
        bool VipNewsInputBlocking => Aw24InputBlocking||VipNewsVisible||vipNewsWaitRelease||Time.frameCount<=vipNewsReleaseFrame;
        bool NewsVipActive => Entitlements.Vip;
        bool NewsStoreAllowed => Entitlements.CanLinkToStore;
        /// <summary>
        /// The Awakened24 tick runs first, and while it blocks input the news logic is skipped
        /// entirely.
        /// </summary>
        void TickVipNews(){bool auraStartedNow=BeginAuraNewsCycle05();TickAwakened24();if(Aw24InputBlocking)return;
            // A drag ends when the app loses focus or the pointer is no longer held.
            if(!Application.isFocused||!GameInput.UiPointerHeld)newsDragging=false;
            if(vipNewsWaitRelease&&!GameInput.UiPointerHeld)vipNewsWaitRelease=false;
            if(!auraStartedNow&&!VipNewsReviewActive)return;
            // Any state where the panel cannot stay up clears the open flag, the timers, the
            // pending action and the drag together.
            var p=Player.I;if(!p||p.dead||Game.Trial||Game.ChoosingClass||Game.Traveling||Online.SeatLost||AppUpdate.Required){vipNewsEntryAt=-1;vipNewsPending=null;vipNewsOpen=false;vipNewsClosedAt=-1;newsDragging=false;return;}
            // A stored action is routed only once the panel is no longer visible, after the fade
            // has finished, and again only if the player is alive and not choosing a class or
            // travelling.
            if(vipNewsPending!=null&&!VipNewsVisible){string queued=vipNewsPending;vipNewsPending=null;if(p&&!p.dead&&!Game.ChoosingClass&&!Game.Traveling)NewsRoute(queued);}
            // The panel opens at most once; after that only the pending-route handling above keeps
            // running.
            if(vipNewsSeen)return;
        // The scripted ArtVerify captures replace the title/menu flow and are
        // exact screenshot/input contracts.  Suppress this first-status prompt
        // there; keep it available to ordinary development sessions such as
        // the VIP benefit pass (which uses a separate review entry point).
        if(ArtAssets.ValidationMode&&!VipNewsReviewActive)return;
        // Mode05 has one approved permanent intro (front door / aura entry /
        // gateway dismissal).  It deliberately does not adopt the historical
        // VIP or chat acknowledgement as a separate in-village default.
        if(!auraNewsMode05&&PlayerPrefs.GetInt(VipNewsPreference,0)==1){vipNewsSeen=true;return;}
            // Every other modal, pause, gate or capture state blocks readiness, so the panel never
            // stacks on another window.
            bool ready=p&&!p.dead&&p.state==Player.State.Free&&!Game.ChoosingClass&&!Game.Traveling&&!Game.Paused&&!PauseInputBlocking&&!StreamEntryInputBlocking&&!Gate03ArrivalLocked&&!Boons.Choosing&&!vipOpen&&!settingsOpen&&!protOpen&&!chatOpen&&!NpcModalVisible&&!invOpen&&!talentsOpen&&!mapOpen&&!lbOpen&&!helpOpen&&!featsOpen&&!elementalsOpen&&!discordOpen&&!devOpen&&!mobileChatSheet&&!Keybinds.Capturing.HasValue&&!Online.SeatLost&&!AppUpdate.Required;
            // The panel also waits for the network and a safe zone. Any frame that is not ready
            // resets the entry timer, so it opens only after 0.9 seconds of unbroken readiness:
            // ready from 10.0 opens at 10.9, but a break at 10.5 starts the wait over.
            if(!VipNewsReviewActive)ready&=Online.Ready&&World.InSafeZone(p?p.Pos:Vector3.zero);if(!ready){vipNewsEntryAt=-1;return;}if(vipNewsEntryAt<0f)vipNewsEntryAt=Time.unscaledTime;if(Time.unscaledTime-vipNewsEntryAt<.90f)return;
            // Opening marks the panel seen, starts the fade-in clock and consumes the press in
            // progress so it cannot reach gameplay.
            vipNewsSeen=true;vipNewsOpen=true;vipNewsHide=false;MarkAuraNewsShown05();vipNewsOpenedAt=Time.unscaledTime;vipNewsClosedAt=-1;NewsConsumeContact();
            // Mode05 News has no Stripe option; other modes warm the shared
            // catalogue cache.
            if(!auraNewsMode05)StoreCatalog.Load(true);}
        /// <summary>
        /// Remembers whether the pointer is down so input stays blocked until release. Storing the
        /// current frame keeps VipNewsInputBlocking true for the rest of this frame, and gameplay
        /// touches are cancelled.
        /// </summary>
        void NewsConsumeContact(){if(VipNewsReviewActive)return;vipNewsWaitRelease|=GameInput.UiPointerHeld;vipNewsReleaseFrame=Time.frameCount;TouchControls.CancelGameplayTouches();TouchControls.HoldPanelCloseUntilRelease();GameInput.SuppressPrimaryUntilRelease();}
        /// <summary>
        /// When the Awakened24 panel is showing, this closes that panel instead.
        /// </summary>
        void DismissVipNews(string action="dismiss"){if(Aw24Visible){CloseAwakened24();return;}
            newsDragging=false;
            if(!vipNewsOpen)return;vipNewsOpen=false;vipNewsClosedAt=Time.unscaledTime;
            // "dismiss" and "close" leave nothing pending; any other action is kept and later
            // routed by TickVipNews.
            vipNewsPending=action=="dismiss"||action=="close"?null:action;NewsConsumeContact();Sfx.Play("ui",.45f,.08f);}
        /// <summary>
        /// Maps an action to a VIP page. For example, "store-pass" with store links allowed matches
        /// none of the named cases and opens page 0.
        /// </summary>
        void NewsRoute(string action)
            {if(action=="aura05"){OpenVip(4);return;}
                // VIP members go straight to their membership page.
                if(action=="store"&&NewsVipActive){OpenVip(2);return;}
                // Without store links, any action other than aura05 and a VIP member's "store"
                // opens the benefits page 1.
                if(action=="benefits"||!NewsStoreAllowed)OpenVip(1);
            else if(action=="store"&&ShowStripeVipPlans)OpenVip(5);
            else OpenVip(0);}
        /// <summary>
        /// Title art is loaded per language. Fonts and styles are built once, guarded by
        /// vipNewsSerif being null.
        /// </summary>
        void NewsLoadArt(){if(!vipNewsPlate)vipNewsPlate=Resources.Load<Texture2D>("JalsafenArt/VipNews02/news-plate");if(Loc.Pt&&!vipNewsTitlePt)vipNewsTitlePt=Resources.Load<Texture2D>("JalsafenArt/VipNews02/news-title-pt");if(!Loc.Pt&&!vipNewsTitleEn)vipNewsTitleEn=Resources.Load<Texture2D>("JalsafenArt/VipNews02/news-title-en");if(vipNewsSerif!=null)return;
            vipNewsFonts[0]=Resources.Load<Font>("JalsafenArt/VipNews02/Tinos-Regular");vipNewsFonts[1]=Resources.Load<Font>("JalsafenArt/VipNews02/Tinos-Bold");vipNewsFonts[2]=Resources.Load<Font>("JalsafenArt/VipNews02/AlfaSlabOne-Regular");
            // Zero padding and margin keep text placed exactly inside the plate coordinates, and
            // clipping stops overflow.
            vipNewsSerif=new GUIStyle(GUI.skin.label){font=vipNewsFonts[0],padding=new(),margin=new(),richText=false,clipping=TextClipping.Clip};
            vipNewsBold=new GUIStyle(vipNewsSerif){font=vipNewsFonts[1]};vipNewsSlab=new GUIStyle(vipNewsSerif){font=vipNewsFonts[2]};vipNewsPixel=new GUIStyle(Class03Style(true)){padding=new(),margin=new(),clipping=TextClipping.Clip};}
        /// <summary>
        /// Awakened24 takes priority over the news panel in drawing as well.
        /// </summary>
        void DrawVipNews(Player p){if(Aw24Visible){DrawAwakened24();return;}if(!VipNewsVisible)return;
            // Saves the matrix, colour, enabled flag, scale and virtual size; the finally block
            // restores them even if drawing throws.
            if(!auraNewsMode05)NewsLoadArt();var saved=GUI.matrix;var savedColor=GUI.color;var savedEnabled=GUI.enabled;float savedUi=ui,savedW=VW,savedH=VH;Vector2 savedMouse=mouse;
            // Compact is used on touch, or when the frame measured in logical pixels is under
            // 1050x620.
            try{Rect frame=SafeFrame.Frame;float p3=PauseDisplayMetrics.PixelRatio;bool compact=TouchControls.Active||frame.width/p3<1050f||frame.height/p3<620f;
                // On desktop the 1672x941 plate is fitted at 78% and capped at the pixel ratio.
                // For a 2560x1440 frame at ratio 1, min(1.531,1.530)*0.78 is about 1.19, capped to
                // 1, so VW becomes 2560.
                ui=compact?p3:Mathf.Min(p3,Mathf.Min(frame.width/1672f,frame.height/941f)*.78f);VW=frame.width/ui;VH=frame.height/ui;
                GUI.matrix=Matrix4x4.TRS(frame.position,Quaternion.identity,new Vector3(ui,ui,1));GUI.enabled=true;mouse=Event.current.mousePosition;
                newsMetricOffset=Vector2.zero;
                newsInsideBody=false;
                // The progress value climbs over 0.26s when opening and falls over 0.18s when
                // closing, then goes through smoothstep t²(3−2t), so 0.5 stays 0.5. The dim layer
                // is offset by the frame position to cover the whole screen. The panel slides down
                // by (1−l)*UxSdSep and fades with alpha l.
                float target=VipNewsReviewActive?1:vipNewsOpen?Mathf.Clamp01((Time.unscaledTime-vipNewsOpenedAt)/.26f):1f-Mathf.Clamp01((Time.unscaledTime-vipNewsClosedAt)/.18f),l=target*target*(3f-2f*target);VR(new Rect(-frame.x/ui,-frame.y/ui,Screen.width/ui,Screen.height/ui),new Color(.015f,.020f,.035f,.38f*l));Block(new Rect(0,0,VW,VH));vipNewsOrigin=compact?Vector2.zero:new((VW-1672)/2,(VH-941)/2);GUI.matrix*=Matrix4x4.Translate(new Vector3(0,(1f-l)*UxSdSep,0));mouse=Event.current.mousePosition;GUI.color=new Color(1,1,1,l);
                if(auraNewsMode05)DrawAuraNews05(compact);else if(compact)DrawVipNewsCompact();else DrawVipNewsDesktop();
                // Escape closes with "close", so no route is queued.
                if(Event.current.type==EventType.KeyDown&&Event.current.keyCode==KeyCode.Escape){DismissVipNews("close");Event.current.Use();}
                // Mouse and scroll events are used up here so nothing drawn underneath receives
                // them.
                if(Event.current.isMouse||Event.current.type==EventType.ScrollWheel)Event.current.Use();}
            finally{GUI.matrix=saved;GUI.color=savedColor;GUI.enabled=savedEnabled;ui=savedUi;VW=savedW;VH=savedH;mouse=savedMouse;}}
        /// <summary>
        /// Turns plate coordinates into GUI coordinates by adding the centring origin, which is
        /// zero in compact mode.
        /// </summary>
        Rect NR(float x,float y,float w,float h){return new Rect(vipNewsOrigin.x+x,vipNewsOrigin.y+y,w,h);}
        /// <summary>
        /// Maps a rect's corners through the current GUI matrix to get its placement in screen
        /// pixels.
        /// </summary>
        Rect NewsPhysical(Rect r){Vector3 a=GUI.matrix.MultiplyPoint3x4(r.min),b=GUI.matrix.MultiplyPoint3x4(r.max);return UnityEngine.Rect.MinMaxRect(a.x,a.y,b.x,b.y);}
        /// <summary>
        /// Font code 3 is slab, 2 pixel, 1 bold and anything else serif. The shared style is
        /// changed on every call. Unwrapped text that overflows shrinks in proportion with a floor
        /// of 13: size 30 measuring 300 in a 200 rect becomes 20.
        /// </summary>
        void NewsText(Rect r,string text,int size,Color color,int font=1,bool wrap=false,TextAnchor align=TextAnchor.MiddleCenter){GUIStyle s=font==3?vipNewsSlab:font==2?vipNewsPixel:font==1?vipNewsBold:vipNewsSerif;GUIContent c=new(Loc.T(text));s.fontSize=size;s.wordWrap=wrap;s.alignment=align;s.normal.textColor=s.hover.textColor=s.active.textColor=s.focused.textColor=s.onNormal.textColor=s.onHover.textColor=s.onActive.textColor=s.onFocused.textColor=color;if(!wrap){
        float measured=s.CalcSize(c).x;if(measured>r.width)s.fontSize=Mathf.Max(13,Mathf.FloorToInt(size*r.width/measured));}
            GUI.Label(r,c,s);}
        /// <summary>
        /// Converts a top-left pixel rect on the 1672x941 plate into bottom-left UVs by flipping y
        /// with 1−yMax/941.
        /// </summary>
        void NewsCrop(Rect dest,Rect source){if(vipNewsPlate)GUI.DrawTextureWithTexCoords(dest,vipNewsPlate,new Rect(source.x/1672,1-source.yMax/941,source.width/1672,source.height/941));}
        /// <summary>
        /// Each language's title texture is drawn through its own UV window; if the texture is
        /// missing, plain text is drawn instead.
        /// </summary>
        void NewsTitle(Rect r){var t=Loc.Pt?vipNewsTitlePt:vipNewsTitleEn;if(t)GUI.DrawTextureWithTexCoords(r,t,Loc.Pt?new Rect(.0251631f,.2469304f,.9585275f,.5225102f):new Rect(.0242311f,.2578445f,.9664492f,.5279673f));else NewsText(r,"VIP + SOULREAPER",UxPauseN+31,NewsInk,2,false,TextAnchor.MiddleCenter);}
        /// <summary>
        /// An empty catalogue price shows "Loading..." while the catalogue loads, else "See store".
        /// </summary>
        string NewsPrice(StoreCatalog.Product p){string amount=StoreCatalog.Price(p);return amount.Length>0?amount:Loc.T(StoreCatalog.Loading?"Loading...":"See store");}
        /// <summary>
        /// "/month" is added only when the monthly product exists and has a positive price.
        /// </summary>
        string NewsMonthPrice{get{StoreCatalog.Product m=StoreCatalog.Data?.items?.vip_month;string amount=NewsPrice(m);return m!=null&&m.price>0?amount+Loc.T("/month"):amount;}}
        string NewsAltPrice(bool forever,bool compact){string amount=NewsPrice(forever?StoreCatalog.Data?.items?.soulreaper:StoreCatalog.Data?.items?.vip_pass);return Loc.Raw(string.Format(Loc.T(forever?(compact?"Soulreaper: {0}":"Permanent Soulreaper: {0}"):"30-day pass: {0}"),amount));}
        /// <summary>
        /// When the catalogue currency is BRL, compared without regard to case, the payment line
        /// reads "Pix or card".
        /// </summary>
        string NewsForeverPayment=>StoreCatalog.Data!=null&&string.Equals(StoreCatalog.Data.currency,"BRL",System.StringComparison.OrdinalIgnoreCase)?"Pix or card":"One-time payment";
        string NewsPrimaryLabel=>!NewsVipActive?(NewsStoreAllowed?"GET VIP":"VIEW VIP"):"MY VIP";
        /// <summary>
        /// All rects are in plate space through NR. Without the plate, a parchment-coloured rect
        /// with a gold frame is drawn in its place.
        /// </summary>
        void DrawVipNewsDesktop(){if(vipNewsPlate)GUI.DrawTexture(NR(0,0,1672,941),vipNewsPlate);else{VR(NR(UxDhudWing,95,1370,770),Art.Hex("f7e7c6"));VF(NR(UxDhudWing,95,1370,770),NewsGold,2);}
            // A strip copied from another part of the plate is drawn beneath the "WHAT'S NEW"
            // heading.
            NewsCrop(NR(573,140,186,34),new Rect(650,175,186,34));NewsText(NR(570,140,190,34),"WHAT'S NEW",UxPauseN+17,NewsGold);NewsTitle(NR(328,185,674,108));NewsText(NR(405,288,595,UxPauseSessionTile),"More freedom to play your way.",UxPauseN+18,NewsInk);
            NewsText(NR(225,474,165,44),"Soulreaper\nwhile VIP is active",UxPauseN+9,NewsInk);NewsText(NR(404,474,170,44),"Taoist at\nany level",UxPauseN+9,NewsInk);NewsText(NR(578,474,205,44),"+3 inventory pages\n8 character slots",UxPauseN+9,NewsInk);NewsText(NR(786,474,251,44),"3 gear loadouts\nExclusive cosmetics",UxPauseN+9,NewsInk);
            NewsText(NR(548,547,594,MobileTouch),"90 TOTAL VIP DAYS",UxPauseN+23,NewsCream,3);NewsText(NR(643,597,392,32),"SOULREAPER FOREVER",UxPauseN+12,Art.Hex("ffe36c"),3);NewsText(NR(734,625,300,29),"Consecutive or not.",VipGlyphSize07,NewsCream);
            // With Stripe plans on, the price line lists plan lengths instead of the monthly
            // price.
            NewsText(NR(228,699,252,36),ShowStripeVipPlans?"VIP PLANS":"MONTHLY VIP",UxPauseN+14,NewsInk,3);NewsText(NR(222,739,272,UxTabsButtonH),ShowStripeVipPlans?"1, 3 or 12 months":Loc.Raw(NewsMonthPrice),ShowStripeVipPlans?26:41,Art.Hex("ffdb85"));NewsText(NR(207,799,290,29),"Renews automatically on your card",UxPauseN+8,NewsInk);
            // The pass and forever controls have empty labels; their price and subtitle texts are
            // drawn on top as separate lines.
            NewsControl("primary",NR(568,680,535,98),NewsPrimaryLabel,"store",45,NewsCream,3);NewsControl("pass",NR(540,785,285,55),"","store-pass",UxPauseN+9,NewsInk);NewsText(NR(550,789,265,27),NewsAltPrice(false,false),UxPauseN+9,NewsInk);NewsText(NR(550,815,265,22),"No renewal",UxPauseN+6,NewsInk);
            NewsControl("forever",NR(835,785,308,55),"","store-soulreaper",UxPauseN+9,NewsInk);NewsText(NR(846,789,286,27),NewsAltPrice(true,false),UxPauseN+9,NewsInk);NewsText(NR(846,815,286,22),NewsForeverPayment,UxPauseN+6,NewsInk);
            // The 1-unit rect under "See all benefits" is drawn as its underline.
            NewsControl("benefits",NR(1176,701,254,46),"See all benefits  >","benefits",21,Art.Hex("6c0eb1"));VR(NR(1200,735,185,1),Art.Hex("6c0eb1"));NewsControl("dismiss",NR(1164,769,300,MobileTouch),"NOT NOW","dismiss",UxPauseN+9,Art.Hex("cbd6eb"),3);NewsCheckbox(NR(1165,820,315,32),UxPauseN+6);
            NewsControl("close",NR(1458,73,70,66),"X","close",30,NewsCream,2);}
        /// <summary>
        /// Width is the smaller of UxSdH and 84% of VW. Height is at least 252 or 82% of VH but no
        /// more than VH−50. With VH 400 that gives max(252,328)=328, then min(350,328)=328,
        /// centred.
        /// </summary>
        Rect NewsCompactWindow(){float w=Mathf.Min(UxSdH,VW*.84f),h=Mathf.Min(VH-50,Mathf.Max(252,VH*.82f));return new Rect((VW-w)/2,(VH-h)/2,w,h);}
        /// <summary>
        /// Builds the letter look from plate crops for the body, top and bottom strips and a corner
        /// piece, drawn around the shared window edge and gold corner frame.
        /// </summary>
        void NewsLetterFrame(Rect win){NewsCrop(win,new Rect(330,175,665,UxDhudWing));NewsCrop(new Rect(win.x-5,win.y-9,win.width+10,UxPauseSessionTitle),new Rect(665,58,675,39));NewsCrop(new Rect(win.x-5,win.yMax-4,win.width+10,17),new Rect(250,867,1000,31));ClassSelectionArt03.DrawWindowEdge(win,false);ClassSelectionArt03.DrawCornerFrame(new Rect(win.x+4,win.y+4,win.width-8,win.height-8),NewsGold);NewsCrop(new Rect(win.x-9,win.y-7,UxTabsButtonH,75),new Rect(110,UxCdBar,188,270));}
    }
}
