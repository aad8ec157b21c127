/*
 * Builds the mobile account screens (password sign-in, new-account sign-up with a live name check,
 * six-digit code entry, recovery), a paged "Players here" panel and two styles of hero nameplate.
 * Each auth method draws its fields through AuthField21 every GUI pass, shows one status line, and
 * on a button press or Enter posts to Online; the callbacks fill shared fields such as gateEmail,
 * gateCode, codeFor and gateRecover and then move screens with GateGo. Code entry is screen 3 for
 * both sign-up and reset, and codeFor tells AuthCode21 which flow it serves. Nameplate code splits
 * geometry from painting: Layout methods return rectangles, and the Draw methods paint them only
 * during Repaint events.
 */
using System;
using UnityEngine;
using Object=UnityEngine.Object;

namespace Jalsafen {
    public partial class Hud:MonoBehaviour {
        /// <summary>
        /// Password step for the name already held in gateName. An existing account accepts any
        /// non-empty password, while a new one needs 8 characters; for example "abc" signs in to an
        /// existing account but is refused for a new one. The third Login argument is the inverse
        /// of gateExists.
        /// </summary>
        void AuthPassword21(MobileAuthLayout21.Layout l,bool enter){
            loginPass=AuthField21(l,0,loginPass,"Password","auth21-login",MobileText.Kind.Password,128);
            // The status falls back to the account name when Online has no status, and it is shown
            // as an error only when a status exists and no request is pending.
            AuthStatus21(l,Online.Busy?"Signing in":string.IsNullOrEmpty(Online.Status)?gateName:Online.Status,!Online.Busy&&!string.IsNullOrEmpty(Online.Status));
            bool ok=(loginPass??"").Length>=(gateExists?1:8)&&!Online.Busy;
            if(AuthButton21(l.primary,"Sign in",ok,true) || (enter&&ok)){ MobileText.Close(); Online.Login(gateName,loginPass,!gateExists); }
            // The recovery link appears only for existing accounts whose server config enables
            // email. It carries the name into gateRecover and resets focus before switching to
            // screen 4.
            if(gateExists && Online.Config!=null && Online.Config.email && AuthButton21(l.secondary,"Forgot password?",!Online.Busy,false)){ MobileText.Close(); gateRecover=gateName; mobileAuthFocus21=0; GateGo(4); }
            AuthBack21(l,0,"Back");
        }

        // New accounts: choose an unused account name before the email round-trip.
        bool AuthName21(out string name,out string state){
            // Runs every frame. It debounces the server lookup, so typing does not send one
            // request per keystroke.
            name=(gateName??"").Trim();
            // A negative nameCheckAt means no check is pending. A new, unasked name arms a 0.3 s
            // timer.
            if(nameChecked!=name && mobileAuthNameAsked21!=name && nameCheckAt<0f) nameCheckAt=Time.unscaledTime+0.3f;
            if(IsName(name) && nameChecked!=name && mobileAuthNameAsked21!=name && nameCheckAt>0f && Time.unscaledTime>nameCheckAt){
                // The timer is disarmed and the name is marked as asked before the request goes
                // out, so each distinct name is looked up at most once.
                nameCheckAt=-1f; string asked=name; mobileAuthNameAsked21=name;
                // Replies that arrive after the field has changed are dropped. If "abc" is asked
                // and the user has typed "abcd" by the time the reply comes, the result is not
                // stored.
                Online.LookupId(asked,result=>{ if((gateName??"").Trim()==asked){ nameLook=result; nameChecked=asked; } });
            }
            // The name is usable only when the stored lookup belongs to this exact name and
            // reports it as valid and unused.
            bool fresh=IsName(name) && nameLook!=null && nameChecked==name && nameLook.valid && !nameLook.exists;
            // The checks run in priority order: empty, bad format, lookup pending, rejected by the
            // server, already taken. An empty string means the name is free.
            state=name.Length==0?"Choose an account name.":!IsName(name)?"Use 3-16 letters, numbers or _.":nameLook==null || nameChecked!=name?"Checking account name":!nameLook.valid?"Choose a different account name.":nameLook.exists?"That account name is taken.":"";
            return fresh;
        }
        void AuthSignup21(MobileAuthLayout21.Layout l,bool enter){
            string before=gateName; gateName=AuthField21(l,0,gateName,"Account name","auth21-name",MobileText.Kind.Text,16);
            // Editing the name clears every cached lookup and restarts the debounce, so AuthName21
            // cannot reuse a result that belongs to the old name.
            if(gateName!=before){ nameLook=null; nameChecked=""; mobileAuthNameAsked21=""; nameCheckAt=Time.unscaledTime+0.3f; }
            gateEmail=AuthField21(l,1,gateEmail,"Email","auth21-email",MobileText.Kind.Email,254);
            signupPass=AuthField21(l,2,signupPass,"Password","auth21-signup-pass",MobileText.Kind.Password,128);
            string name,nameState; bool nameOk=AuthName21(out name,out nameState); bool mailOk=IsMail((gateEmail??"").Trim()); bool passOk=(signupPass??"").Length>=8;
            // A server message from GateSay wins. Otherwise the line shows the first failing check
            // in name, email, password order, or the verification notice once all three pass.
            string detail=!string.IsNullOrEmpty(gateMsg)?gateMsg:nameOk&&!mailOk?"Enter a valid email.":nameOk&&mailOk&&!passOk?"Use at least 8 characters for your password.":nameOk&&mailOk&&passOk?"We will email a 6-digit verification code.":nameState;
            AuthStatus21(l,Online.Busy?"Sending code":detail,gateMsgBad);
            // While the keyboard is up on the name or email field, only the Next control is drawn
            // and the method returns early. The Create button therefore appears only on the
            // password field or when no keyboard is shown.
            if(l.keyboard && mobileAuthFocus21<2){
                if(mobileAuthFocus21==0) AuthKeyboardNext21(l,enter,"Email","auth21-email",gateEmail,MobileText.Kind.Email,254);
                else AuthKeyboardNext21(l,enter,"Password","auth21-signup-pass",signupPass,MobileText.Kind.Password,128);
                return;
            }
            bool ready=nameOk&&mailOk&&passOk&&!Online.Busy;
            if(AuthButton21(l.primary,l.keyboard?"Create":"Create account",ready,true) || (enter&&ready)){ MobileText.Close(); string mail=gateEmail.Trim();
                // The server decides whether verification is needed. On success the code screen
                // gets the server's email, or the typed one if none came back, and starts the
                // resend timer. Otherwise the server detail, or a default message, is shown as an
                // error.
                Online.Call("/api/auth/signup",new Online.Body{username=name,email=mail,password=signupPass},result=>{ if(result.verify){ gateEmail=string.IsNullOrEmpty(result.email)?mail:result.email; codeFor="signup"; gateCode=""; codeSentAt=Time.unscaledTime; mobileAuthFocus21=0; GateGo(3); } else GateSay(result.detail??"Could not create the account. Try again.",true); }); }
            AuthBack21(l,0,"Back");
        }
        /// <summary>
        /// Keeps only ASCII digits, at most six of them. For example "12a-3456 7" becomes "123456",
        /// and null becomes "".
        /// </summary>
        static string AuthDigits21(string value){ string result=""; string source=value??""; for(int i=0;i<source.Length;i++){ char c=source[i]; if(c>='0'&&c<='9'&&result.Length<6) result+=c; } return result; }
        /// <summary>
        /// The code entry screen for both flows. codeFor "reset" adds a new-password field and
        /// switches which endpoints are used.
        /// </summary>
        void AuthCode21(MobileAuthLayout21.Layout l,bool enter){
            bool reset=codeFor=="reset";
            gateCode=AuthDigits21(AuthField21(l,0,gateCode,"6-digit code","auth21-code",MobileText.Kind.Code,6));
            if(reset) resetPass=AuthField21(l,1,resetPass,"New password","auth21-reset-pass",MobileText.Kind.Password,128);
            AuthStatus21(l,Online.Busy?"Verifying code":string.IsNullOrEmpty(gateMsg)?gateEmail:gateMsg,gateMsgBad);
            // In reset mode a true return from the keyboard Next control ends this frame's drawing
            // early.
            if(reset && AuthKeyboardNext21(l,enter,"New password","auth21-reset-pass",resetPass,MobileText.Kind.Password,128)) return;
            bool ready=gateCode.Length==6&&!Online.Busy&&(!reset||(resetPass??"").Length>=8);
            // Sign-up codes submit themselves once six digits are present. lastAutoCode stops the
            // same code from being resent every frame, and the GUI.enabled check blocks submission
            // while the GUI is disabled.
            bool auto=!reset&&ready&&gateCode!=lastAutoCode&&GUI.enabled;
            if(AuthButton21(l.primary,reset?"Reset":"Verify",ready,true) || (enter&&ready) || auto){ MobileText.Close(); lastAutoCode=gateCode;
                // Only failure is handled here. An empty token shows the error and clears the
                // code, which also lets auto-submit fire again for the next code typed.
                if(reset) Online.Call("/api/auth/reset",new Online.Body{id=gateRecover,code=gateCode,password=resetPass},r=>{ if(string.IsNullOrEmpty(r.token)){ GateSay(r.detail??"Wrong code.",true); gateCode=""; } });
                else Online.Call("/api/auth/verify",new Online.Body{email=gateEmail,code=gateCode},r=>{ if(string.IsNullOrEmpty(r.token)){ GateSay(r.detail??"Wrong code.",true); gateCode=""; gateFocus=true; } }); }
            // Resend cools down for 30 s from codeSentAt. At 12.3 s after sending, wait is 17.7
            // and the label reads "Resend in 18s".
            float wait=30f-(Time.unscaledTime-codeSentAt);
            // The timer restarts as soon as the button is pressed, not when the reply arrives, so
            // repeated taps cannot queue requests.
            if(AuthButton21(l.secondary,wait>0?"Resend in "+Mathf.CeilToInt(wait)+"s":"Resend code",wait<=0&&!Online.Busy,false)){ codeSentAt=Time.unscaledTime;
                if(reset) Online.Call("/api/auth/forgot",new Online.Body{id=gateRecover},r=>GateSay(r.ok?"A new code is on its way.":r.detail,!r.ok));
                else Online.Call("/api/auth/resend",new Online.Body{email=gateEmail,purpose="signup"},r=>GateSay(r.ok?"A new code is on its way.":r.detail,!r.ok)); }
            // Back leads to screen 4 for a reset and to screen 2 for sign-up.
            AuthBack21(l,reset?4:2,reset?"Back":"Change email");
        }
        void AuthRecover21(MobileAuthLayout21.Layout l,bool enter){
            gateRecover=AuthField21(l,0,gateRecover,"Email or account name","auth21-recover",MobileText.Kind.Email,254);
            AuthStatus21(l,Online.Busy?"Sending code":string.IsNullOrEmpty(gateMsg)?"A code goes to the email on your account.":gateMsg,gateMsgBad);
            // Either an account name or an email is accepted, as long as it passes IsName or
            // IsMail after trimming.
            string id=(gateRecover??"").Trim(); bool ready=(IsName(id)||IsMail(id))&&!Online.Busy;
            if(AuthButton21(l.primary,"Send code",ready,true) || (enter&&ready)){ MobileText.Close();
                // On success the code screen shows the server's email, falling back to the typed
                // id, and both reset password fields are cleared before entering screen 3.
                Online.Call("/api/auth/forgot",new Online.Body{id=id},r=>{ if(r.ok){ gateRecover=id; gateEmail=string.IsNullOrEmpty(r.email)?id:r.email; codeFor="reset"; gateCode=""; resetPass=resetPass2=""; codeSentAt=Time.unscaledTime; mobileAuthFocus21=0; GateGo(3); } else GateSay(r.detail??"Could not send the code.",true); }); }
            AuthBack21(l,gateExists?1:0,"Back");
        }
        /// <summary>
        /// Touch only. The tap zone is anchored to the bottom of the strip and is at least 36
        /// physical pixels tall. Returns true when the players panel was opened, otherwise whether
        /// the pointer lies over the zone.
        /// </summary>
        bool TapOnlineStrip(Rect strip,bool connected){
            if(!TouchControls.Active) return false;
            // With PixelRatio 2 and ui 1.5 the minimum height is 48 units, so a 20-unit strip gets
            // a 48-unit zone that extends upward.
            float controlHeight=Mathf.Max(strip.height,36f*PauseDisplayMetrics.PixelRatio/ui);
            Rect tap=new Rect(strip.x,strip.yMax-controlHeight,strip.width,controlHeight);
            if(connected) Block(tap);
            if(connected && clicked && clickButton==0 && tap.Contains(mouse)){
                // Opening the panel consumes the click and sets the touch panel flags so other
                // touch controls stand down.
                mobilePlayersPage=0; mobilePlayersOpen=true; Class03ConsumeInput(); TouchControls.PanelOpen=true; TouchControls.HidePanelClose=true;
                Sfx.Play("ui",0.5f,0.08f); return true;
            }
            return tap.Contains(mouse);
        }
        /// <summary>
        /// Modal list of the local hero plus connected remotes. It rescales the GUI to the safe
        /// frame, and every exit restores the scale with the VH value read before the rescale.
        /// </summary>
        void DrawMobilePlayers(Player hero){
            float openUi=VH; Rect frame=SafeFrame.Frame; float viewportPixels=PauseDisplayMetrics.PixelRatio;
            SetScale(frame.height/viewportPixels); Rect screen=new Rect(0,0,VW,VH); Block(screen); VR(Bleed(screen),new Color(0.025f,0.025f,.065f,0.55f));
            // Rows per page come from the height left after the chrome. VH 400 gives
            // floor(262/29)=9, and small screens are clamped to at least 2. count starts at 1 for
            // the local hero.
            int rows=Mathf.Clamp(Mathf.FloorToInt((VH-138f)/29f),2,9); int count=1;
            foreach(RemotePlayer r in Net.Remotes.Values) if(r) count++;
            // The page is clamped every frame, so it stays valid when players leave. For example
            // 12 entries with 9 rows make 2 pages.
            int pages=Mathf.CeilToInt(count/(float)rows); mobilePlayersPage=Mathf.Clamp(mobilePlayersPage,0,pages-1);
            int first=mobilePlayersPage*rows,last=Mathf.Min(count,first+rows);
            // Height is a 61-unit header plus 29 per row, plus 50 for the pager row or a 12-unit
            // margin without one.
            float width=Mathf.Min(VW-28f,474f),rowsHeight=61f+29*(last-first),panelHeight=rowsHeight+(pages>1?50f:12f);
            Rect panel=new Rect((VW-width)*.5f,(VH-panelHeight)*.5f,width,panelHeight); VR(Inset03(panel,2,2),Art.Hex("10172e")); VipSkin09(panel,"frame-gold-border");
            Rect close=new Rect(panel.xMax-UxTabsButtonH,panel.y+6f,44f,44f); VipText(new Rect(panel.x+16,panel.y+8,panel.width-78,40),"Players here",19f,VIvory,false,TextAnchor.MiddleLeft,false,true);
            VipSkin09(Inset03(close,6,6),"close"); VipArtIcon09(Inset03(close,13,13),"close",true); Event e=Event.current;
            // The panel closes on the close button, a click outside it, or Escape. Each of these
            // consumes input and restores the scale before the early return.
            if(VipClick(close) || (clicked&&clickButton==0&&!panel.Contains(mouse)) || (e.type==EventType.KeyDown&&e.keyCode==KeyCode.Escape)){ if(e.type==EventType.KeyDown)e.Use(); mobilePlayersOpen=false; Class03ConsumeInput(); SetScale(openUi); return; }
            float top=panel.y+53;
            // The local hero is index 0, so it appears only on the first page.
            if(first==0) DrawMobilePlayerRow(panel,top,hero.displayName??Loc.T("You"),hero.level,true);
            int index=1;
            // index counts only live remotes, the same way count did, so page boundaries line up
            // with the totals above.
            foreach(RemotePlayer remote in Net.Remotes.Values){ if(!remote) continue; if(index>=last) break; if(index>=first) DrawMobilePlayerRow(panel,top+(index-first)*29,remote.heroName,remote.level,false); index++; }
            if(pages>1){ Rect previous=new Rect(panel.x+10,panel.yMax-48,64,44),next=new Rect(panel.xMax-74,previous.y,64,44);
                if(VipButton(previous,"<",false,mobilePlayersPage>0)) mobilePlayersPage--; if(VipButton(next,">",false,mobilePlayersPage+1<pages)) mobilePlayersPage++;
                VipText(new Rect(previous.xMax,previous.y,next.x-previous.xMax,previous.height),Loc.Raw((mobilePlayersPage+1)+" / "+pages),15f,VMuted,false,TextAnchor.MiddleCenter); }
            // Clearing clicked keeps a click on the panel from also reaching the HUD drawn beneath
            // it.
            clicked=false; SetScale(openUi);
        }
        void DrawMobilePlayerRow(Rect panel,float y,string name,int level,bool self){
            VR(new Rect(panel.x+15,y,panel.width-30,1),Art.Hex("443d5b")); VipText(new Rect(panel.x+18,y+1,53,27),Loc.Raw(Loc.T("LV ")+level),13f,VMuted,false,TextAnchor.MiddleLeft);
            // The local hero's row gets the "(you)" suffix and is drawn in gold.
            string display=ChatText09.Clean(name,32)+(self?Loc.T("  (you)"):""); VipText(new Rect(panel.x+76,y+1,panel.width-94,27),Loc.Raw(display),15f,self?VGold:VIvory,false,TextAnchor.MiddleLeft,false,self);
        }

        /// <summary>
        /// Geometry only, with no drawing. An empty name falls back to the localized class name,
        /// and line breaks and tabs become spaces. Names longer than 16 characters are cut to 15
        /// plus ".", so a 20-character name becomes 16 characters.
        /// </summary>
        static HeroPlateGeometry04 LayoutHeroPlate04(Vector2 at,string hero,int level,PlayerClass cls,int rank,bool vip){
            string display=SafeText(string.IsNullOrWhiteSpace(hero)?Loc.T(cls.ToString()):hero).Replace('\n',' ').Replace('\r',' ').Replace('\t',' ').Trim(); if(display.Length>16) display=display.Substring(0,15)+"."; float nameWidth=OrbitalNameplateArt04.MeasureName(display,18f);
            // The width is the name width plus 26 padding, clamped to 84..214. A 250-wide name
            // gives a 214-wide plate and a font size of 18*188/250, about 13.5.
            float totalWidth=Mathf.Ceil(Mathf.Clamp(nameWidth+26f,84f,214f)); float nameSize=nameWidth>totalWidth-26f?18f*(totalWidth-26f)/nameWidth:18f;
            // The plaque's bottom sits 16 units above the anchor, which leaves room for the
            // 14-unit level line and a 2-unit gap.
            float x=Mathf.Round(at.x),bottom=Mathf.Round(at.y); Rect plaque=new Rect(Mathf.Round(x-totalWidth/2f),bottom-14f-2f-32f,totalWidth,32f);
            Rect medallion=rank>0?new Rect(x-19f,plaque.y-38f+2f,38f,38f):default(Rect), vipRect=vip?new Rect(plaque.xMax-22f,plaque.y-11f,22f,11f):default(Rect);
            // Bounds reach up to the highest element: the medallion, else the VIP seal, else the
            // plaque.
            float top=rank>0?medallion.y:vip?vipRect.y:plaque.y;
            return new HeroPlateGeometry04{Bounds=new Rect(plaque.x,top,totalWidth,bottom-top),Plaque=plaque,Medallion=medallion,Name=new Rect(plaque.x+12f,plaque.y+3f,plaque.width-24f,plaque.height-6f),
                Level=new Rect(plaque.x,plaque.yMax+2f,plaque.width,14f),Vip=vipRect,DisplayName=display,LevelText=Loc.T("Lv. ")+Mathf.Max(1,level).ToString(System.Globalization.CultureInfo.InvariantCulture),NameSize=nameSize};
        }
        /// <summary>
        /// Always returns the bounds, even on non-Repaint events, so callers can lay out around the
        /// plate. Painting happens only on Repaint with positive alpha.
        /// </summary>
        Rect DrawOrbitalHeroPlate04(Vector2 at,string hero,int level,PlayerClass cls,float alpha,int rank,bool vip){
            HeroPlateGeometry04 layout=LayoutHeroPlate04(at,hero,level,cls,rank,vip);
            if(Event.current.type!=EventType.Repaint||alpha<=0f) return layout.Bounds;
            alpha=Mathf.Clamp01(alpha); OrbitalNameplateArt04.DrawPlaque(layout.Plaque,alpha);
            if(rank>0) OrbitalNameplateArt04.DrawMedallion(layout.Medallion,rank,alpha);
            OrbitalNameplateArt04.DrawName(layout.Name,Loc.Raw(layout.DisplayName),layout.NameSize,alpha); OrbitalNameplateArt04.DrawLevel(layout.Level,Loc.Raw(layout.LevelText),9f,alpha);
            // The VIP seal is a dark fill with a one-pixel gold top edge and pixel-font text.
            if(vip){ Rect seal=layout.Vip; Rect(seal,new Color(.12f,.08f,.23f,.98f*alpha)); Rect(new Rect(seal.x,seal.y,seal.width,1),new Color(.94f,.76f,.4f,alpha)); PixelFont.Draw(seal.center.x,seal.y+2,"VIP",1f,new Color(1f,.9f,.62f,alpha),true,true,true); }
            return layout.Bounds;
        }
        void DrawHeroSpeech04(float centerX,float attachmentTop,string speech,float speechAlpha,int emote,float emoteLeft){
            bool showSpeech=speechAlpha>0f&&!string.IsNullOrEmpty(speech); float anchor=attachmentTop;
            // When a bubble is shown, any emote moves 38 units up so it sits above the bubble.
            if(showSpeech){ Bubble(new Vector2(centerX,anchor-4f),Loc.Raw(speech),speechAlpha); anchor-=38f; }
            if(emoteLeft>0f) DrawEmote(new Vector2(centerX,anchor+2f),emote,emoteLeft);
        }

        /// <summary>
        /// Precomputes labels 1..9999 so drawing does not build strings each frame. Ranks 1-3 read
        /// "#1".."#3" and higher ranks "RANK n"; index 0 stays null.
        /// </summary>
        static string[] BuildTriadRankLabels06(){ string[] labels=new string[10000]; for(int i=1;i<labels.Length;i++) labels[i]=(i<=3?"#":"RANK ")+i.ToString(System.Globalization.CultureInfo.InvariantCulture); return labels; }
        /// <summary>
        /// Ranks of zero or below give "". Ranks above the table are cached in a dictionary that is
        /// emptied once it holds 128 entries, which bounds its size.
        /// </summary>
        static string TriadRankText06(int rank){ if(rank<=0)return ""; if(rank<triadRankLabels06.Length)return triadRankLabels06[rank]; string label; if(!triadLargeRanks06.TryGetValue(rank,out label)){ if(triadLargeRanks06.Count>=128) triadLargeRanks06.Clear(); triadLargeRanks06[rank]=label="RANK "+rank.ToString(System.Globalization.CultureInfo.InvariantCulture); } return label; }
        static HeroPlateGeometry06 LayoutHeroPlate06(Vector2 at,string hero,int level,PlayerClass cls,int rank,bool vip,bool live)
            => LayoutHeroPlateStyle06(at,hero,level,cls,rank,vip,live,HeroNameplateSettings06.Style);
        /// <summary>
        /// Lays out a rank capsule on the left, the name plaque in the middle and a level capsule
        /// on the right. VIP and live tags sit above the capsules, or inside them in the integrated
        /// style.
        /// </summary>
        static HeroPlateGeometry06 LayoutHeroPlateStyle06(Vector2 at,string hero,int level,PlayerClass cls,int rank,bool vip,bool live,HeroNameplateStyle06 selectedStyle){
            string display=SafeText(string.IsNullOrWhiteSpace(hero)?Loc.T(cls.ToString()):hero).Replace('\n',' ').Replace('\r',' ').Replace('\t',' ').Trim();
            if(display.Length>16)display=display.Substring(0,15)+"."; string rankLabel=TriadRankText06(rank);
            string levelLabel=Loc.T("Lv. ")+Mathf.Max(1,level).ToString(System.Globalization.CultureInfo.InvariantCulture);
            bool integratedStyle=selectedStyle==HeroNameplateStyle06.Integrated;
            // Capsule width is the text width plus 20, clamped. The integrated style uses larger
            // minimums.
            float rankCapsuleWidth=rank>0?Mathf.Clamp(Mathf.Ceil(TriadNameplateArt06.MeasureDetail(rankLabel,10f)+17f+3f),integratedStyle?94f:84f,116f):0f;
            float levelCapsuleWidth=Mathf.Clamp(Mathf.Ceil(TriadNameplateArt06.MeasureDetail(levelLabel,10f)+17f+3f),integratedStyle?84f:78f,108f);
            // Space reserved on the left: the rank capsule plus its 8-unit gap, 50 for a VIP seal
            // alone, or nothing.
            float sideWidth=rank>0?rankCapsuleWidth+8f:vip?50f:0f,liveWidth=levelCapsuleWidth+8f;
            // The GUI matrix x scale, floored at .01 so the divisions below stay finite.
            float heroWorldUnit=Mathf.Max(.01f,Mathf.Abs(GUI.matrix.m00));
            // Scale factor that keeps the plate readable when the world is zoomed out, never below
            // 1. PixelRatio 2 at matrix scale 1 gives 1.7; at scale 2 it gives .85, raised to 1.
            float compactWorldUiPixel=Mathf.Max(1f,.85f*PauseDisplayMetrics.PixelRatio/heroWorldUnit);
            // The total width fits the screen width after scaling. A 1000-wide frame at unit 1 and
            // factor 1.7 gives 579, clamped to 380; with no rank and a 92-unit level side, the
            // name may use 288.
            float maxTotal=Mathf.Clamp((SafeFrame.Frame.width/heroWorldUnit-16f)/compactWorldUiPixel,200f,380f),fitNameWidth=Mathf.Max(32f,maxTotal-sideWidth-liveWidth);
            float nameWidth=TriadNameplateArt06.MeasureName(display,27f),totalWidth=Mathf.Ceil(Mathf.Clamp(nameWidth,38f,fitNameWidth));
            // The 27-point name font shrinks in proportion when the name was clamped narrower than
            // its measured width.
            float totalNameSize=27f*Mathf.Min(1f,totalWidth/Mathf.Max(1f,nameWidth));
            float x=Mathf.Round(at.x),bottom=Mathf.Round(at.y); Rect plaque=new Rect(x-totalWidth*.5f,bottom-42f,totalWidth,42f);
            // A rank capsule is integrated only in the integrated style with both VIP and a rank,
            // and the level capsule only when live.
            bool rankIntegrated=integratedStyle&&vip&&rank>0,liveIntegrated=integratedStyle&&live;
            float rankCapsuleY=plaque.y+(rankIntegrated?1:6),liveCapsuleY=plaque.y+(liveIntegrated?1:6);
            // Integrated capsules are 40 tall and start 1 below the plaque top. Plain ones are 28
            // tall and start 6 below.
            Rect rankRect=rank>0?new Rect(plaque.x-8f-rankCapsuleWidth,rankCapsuleY,rankCapsuleWidth,rankIntegrated?40f:28f):default(Rect),levelRect=new Rect(plaque.xMax+8f,liveCapsuleY,levelCapsuleWidth,liveIntegrated?40f:28f);
            Rect rankGeometry=rankRect,liveGeometry=levelRect;
            // Integrated capsules keep their text in the top 60%, leaving the lower part for the
            // seal placed at +26.
            if(rankIntegrated)rankGeometry.height=rankRect.height*.60f; if(liveIntegrated)liveGeometry.height=levelRect.height*.60f;
            // A zero-width rank rect stays default through the inset, so an unranked plate has no
            // rank text area.
            rankGeometry=InsetTriadLabel06(rankGeometry); liveGeometry=InsetTriadLabel06(liveGeometry);
            Rect vipGeometry=default(Rect);
            if(vip){
                // Without a rank, the seal centres 29 units left of the plaque.
                float vipX=rank>0?rankRect.center.x:plaque.x-8f-21f;
                // The seal sits inside the integrated capsule, or 14 units above a plain capsule.
                float sealTop=rankIntegrated?rankRect.y+24f+2f:rankCapsuleY-12f-2f;
                vipGeometry=new Rect(vipX-21f,sealTop,42f,12f);
            }
            Rect liveIndicator=default(Rect);
            if(live)liveIndicator=new Rect(levelRect.center.x-21f,liveIntegrated?levelRect.y+24f+2f:liveCapsuleY-12f-2f,42f,12f);
            // BaseBounds leaves out the VIP and live tags, while Bounds includes them.
            Rect baseBounds=UnionTriad06(plaque,levelRect);
            if(rank>0)baseBounds=UnionTriad06(baseBounds,rankRect);
            Rect bounds=baseBounds; if(vip)bounds=UnionTriad06(bounds,vipGeometry); if(live)bounds=UnionTriad06(bounds,liveIndicator);
            HeroPlateGeometry06 layout=new HeroPlateGeometry06{Bounds=bounds,BaseBounds=baseBounds,Rank=rankRect,Name=plaque,Level=levelRect,Vip=vipGeometry,Live=liveIndicator,RankTextRect=rankGeometry,LevelTextRect=liveGeometry,
                LeftConnector=rank>0?new Rect(rankRect.xMax+2f,rankCapsuleY+(rankIntegrated?11:13),4f,1f):default(Rect),RightConnector=new Rect(plaque.xMax+2,liveCapsuleY+(liveIntegrated?11:13),4f,1),DisplayName=display,RankText=rankLabel,LevelText=levelLabel,
                NameSize=totalNameSize,DetailSize=10,Integrated=integratedStyle,RankIntegrated=rankIntegrated,LevelIntegrated=liveIntegrated};
            // Every rect is scaled about the anchor (x, bottom), so the plate grows upward and
            // outward from the hero. Default rects stay empty through the scale.
            if(compactWorldUiPixel>1f){
                Vector2 heroMetricOrigin=new Vector2(x,bottom);
                layout.Bounds=ScaleTriadRect06(layout.Bounds,heroMetricOrigin,compactWorldUiPixel);
                layout.BaseBounds=ScaleTriadRect06(layout.BaseBounds,heroMetricOrigin,compactWorldUiPixel);
                layout.Rank=ScaleTriadRect06(layout.Rank,heroMetricOrigin,compactWorldUiPixel);
                layout.Name=ScaleTriadRect06(layout.Name,heroMetricOrigin,compactWorldUiPixel);
                layout.Level=ScaleTriadRect06(layout.Level,heroMetricOrigin,compactWorldUiPixel);
                layout.Vip=ScaleTriadRect06(layout.Vip,heroMetricOrigin,compactWorldUiPixel);
                layout.Live=ScaleTriadRect06(layout.Live,heroMetricOrigin,compactWorldUiPixel);
                layout.RankTextRect=ScaleTriadRect06(layout.RankTextRect,heroMetricOrigin,compactWorldUiPixel);
                layout.LevelTextRect=ScaleTriadRect06(layout.LevelTextRect,heroMetricOrigin,compactWorldUiPixel);
                layout.LeftConnector=ScaleTriadRect06(layout.LeftConnector,heroMetricOrigin,compactWorldUiPixel);
                layout.RightConnector=ScaleTriadRect06(layout.RightConnector,heroMetricOrigin,compactWorldUiPixel);
                layout.NameSize*=compactWorldUiPixel;
                layout.DetailSize*=compactWorldUiPixel;
            }
            return layout;
        }
        /// <summary>
        /// Zero-width rects stay default. With scale 2, a rect starting 50 left of the anchor moves
        /// to 100 left and doubles in size.
        /// </summary>
        static Rect ScaleTriadRect06(Rect r,Vector2 anchor,float scale){ return r.width<=0?default(Rect):new Rect(anchor.x+(r.x-anchor.x)*scale,anchor.y+(r.y-anchor.y)*scale,r.width*scale,r.height*scale); }
        static Rect InsetTriadLabel06(Rect r){ return r.width<=0?default(Rect):new Rect(r.x+9f,r.y+3f,r.width-18f,r.height-6f); }
        /// <summary>
        /// Smallest rect that covers both inputs.
        /// </summary>
        static Rect UnionTriad06(Rect a,Rect b){ return UnityEngine.Rect.MinMaxRect(Mathf.Min(a.xMin,b.xMin),Mathf.Min(a.yMin,b.yMin),Mathf.Max(a.xMax,b.xMax),Mathf.Max(a.yMax,b.yMax)); }
        /// <summary>
        /// Both corners are transformed to screen pixels and rounded, with at least 1 pixel of
        /// height, then drawn with the identity matrix so the line stays crisp at any zoom. A dark
        /// outline goes under a light fill, and the finally block restores the matrix and colour
        /// even if drawing throws.
        /// </summary>
        static void DrawTriadConnector06(Rect r,float alpha){ if(r.width<=0||alpha<=0)return; Matrix4x4 old=GUI.matrix;Color oldColor=GUI.color; try{Vector3 a=old.MultiplyPoint3x4(new Vector3(r.xMin,r.yMin)),b=old.MultiplyPoint3x4(new Vector3(r.xMax,r.yMax));Rect p=UnityEngine.Rect.MinMaxRect(Mathf.Round(a.x),Mathf.Round(a.y),Mathf.Round(b.x),Mathf.Max(Mathf.Round(a.y)+1,Mathf.Round(b.y)));GUI.matrix=Matrix4x4.identity;GUI.color=oldColor*new Color(.02f,.03f,.08f,alpha);GUI.DrawTexture(new Rect(p.x-1,p.y-1,p.width+2,p.height+2),Texture2D.whiteTexture);GUI.color=oldColor*new Color(.96f,.9f,.78f,alpha);GUI.DrawTexture(p,Texture2D.whiteTexture);}finally{GUI.matrix=old;GUI.color=oldColor;} }
        /// <summary>
        /// Painted only on Repaint. The VIP seal is drawn last so it lies over the capsules and
        /// name.
        /// </summary>
        static void DrawTriadGeometry06(HeroPlateGeometry06 layout,int rank,bool vip,float alpha){
            if(Event.current==null||Event.current.type!=EventType.Repaint||alpha<=0f) return;
            alpha=Mathf.Clamp01(alpha);
            // Top-3 rank labels are drawn 1.5 times larger.
            if(rank>0){ if(layout.RankIntegrated)TriadNameplateArt06.DrawIntegratedCapsule(layout.Rank,false,rank,alpha); else TriadNameplateArt06.DrawCapsule(layout.Rank,false,rank,alpha); TriadNameplateArt06.DrawDetail(layout.RankTextRect,Loc.Raw(layout.RankText),layout.DetailSize*(rank<=3?1.5f:1f),alpha); }
            if(layout.LevelIntegrated)TriadNameplateArt06.DrawIntegratedCapsule(layout.Level,true,0,alpha); else TriadNameplateArt06.DrawCapsule(layout.Level,true,0,alpha); TriadNameplateArt06.DrawDetail(layout.LevelTextRect,Loc.Raw(layout.LevelText),layout.DetailSize,alpha);
            DrawTriadConnector06(layout.LeftConnector,alpha);DrawTriadConnector06(layout.RightConnector,alpha);
            TriadNameplateArt06.DrawName(layout.Name,Loc.Raw(layout.DisplayName),layout.NameSize,alpha);
            if(vip)TriadNameplateArt06.DrawVip(layout.Vip,alpha);
        }
        /// <summary>
        /// Same plate as the live version, without the live indicator.
        /// </summary>
        Rect DrawTriadHeroPlate06(Vector2 at,string hero,int level,PlayerClass cls,float alpha,int rank,bool vip)=>DrawTriadHeroPlateWithLive06(at,hero,level,cls,alpha,rank,vip,false);
    }
}
