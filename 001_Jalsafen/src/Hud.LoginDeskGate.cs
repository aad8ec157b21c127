using System;
using UnityEngine;
namespace Jalsafen{
public partial class Hud:MonoBehaviour{
// =================================================== UX-05 Gate 03 layout

// A landscape phone is wider than the day scene. Take whatever is left beside
// the NPC and put the sign-in card there, so one screen holds header, scene,
// form and button.
Rect UxLdFreeSide(Rect content,float sw,float sh){
    bool end=Gate24Ready;
    Texture2D bg=end?Gate24Art.scenery:Gate03Art.scenery;
    // Without Gate 24 art the Gate 03 scene aspect is fixed at 1.7768332 instead of being read
    // from the texture; Mathf.Max keeps a zero-height texture from dividing by zero.
    float aspect=end&&bg!=null?bg.width/(float)Mathf.Max(1,bg.height)
                   :1.7768332f;
    // The scene fills the screen by covering it: on a 900x400 screen at that aspect it is 900
    // wide, centred, so left is 0.
    float sceneW=Mathf.Max(sw,sh*aspect);
    float left=sw*.5f-sceneW*.5f;
    // The Gate 03 card takes the scene up to 60% of its width; Gate 24 keeps
    // its card on the right from 53.5% of the scene onwards.
    return end
        ?UnityEngine.Rect.MinMaxRect(Mathf.Max(content.x,left+sceneW*.535f),content.y,
            content.xMax,content.yMax)
        :UnityEngine.Rect.MinMaxRect(content.x,content.y,
            Mathf.Min(content.xMax,left+sceneW*.6f),content.yMax);
}

// Everything between the scenery and the bottom of the frame, so a wide phone
// that keeps the sign-in card in a column beside the NPC is told how much
// room that column has before the columns are shrunk to survive it.
void UxLdPanel(Rect content,float sw,float sh,
   MobileAuthLayout21.Form form,
   bool google,bool input,bool live,bool enter){
bool entry=form==MobileAuthLayout21.Form.Entry;
bool providerWait=form==MobileAuthLayout21.Form.ProviderWait;
bool identityFlow=form==MobileAuthLayout21.Form.Password
    &&gateExists&&Online.Config!=null&&Online.Config.email;
bool secondaryTab=(entry||form==MobileAuthLayout21.Form.Code
    ||form==MobileAuthLayout21.Form.Reset)||identityFlow;
int fields=UxGateFieldCount(form);
Texture2D wordmark=Gate03Art.logo;
float unit=UxGateParts.Line(15,false);
float header=Mathf.Ceil(UxFont.DisplayHeight(3)
    +UxFont.DisplayAccent(3)*2f)+2f;
const float gap=UxSdSep;
bool labels=!entry&&fields>0;
int textLines=2;
float logoH=0;

// Check the size this card would actually need before laying it out, rather
// than checking a number written down separately from the code that places
// every row: drop the labels, then shorten the copy, so nothing reaches the
// bottom of the frame.
float height=0;for(int pass=0;pass<3;pass++){
    // Each field costs its touch height plus a 22-unit label row when labels show, with one gap
    // between fields; Signup's three fields take 3*(22+MobileTouch)+2*gap.
    float stack=fields*((labels?22f:0)+MobileTouch)
        +Mathf.Max(0,fields-1)*gap;
    float tabsAndMargins=!secondaryTab?UxTabsButtonH
        :entry?UxTabsButtonH+(google?92f:0)+8f+40f
        :112f;
    height=MobileTrackDivider+header+gap
        +(providerWait?22f:0)+stack+(fields>0?10:0)
        +textLines*unit+10f+tabsAndMargins+24f;
    if(height<=content.height)break;
    // Pass 0 drops the labels and pass 1 cuts the status copy to one line; if the card still
    // overflows after pass 2, height keeps that last, too-tall value.
    if(pass==0)labels=false;else textLines=1;
}
Rect scene=UxLdFreeSide(content,sw,sh);
// The panel stays between 360 and 460 units even when the free side is narrower, so it may overlap
// the scene.
float panelW=Mathf.Round(Mathf.Clamp(
    Mathf.Min(460f,scene.width),360f,460f));
// The card is centred on the free side but clamped to stay inside content.
float panelX=Mathf.Clamp(Mathf.Round(scene.center.x-panelW*.5f),
    content.x,content.xMax-panelW);
float wordmarkAspect=wordmark?wordmark.width/(float)Mathf.Max(1,wordmark.height):3f;
// The wordmark only uses room the card leaves over, less a 16-unit gap, and never more than 130
// units tall.
logoH=Mathf.Min(130f,content.height-height-16f);
// A wordmark shorter than 44 units is dropped rather than drawn tiny; a missing texture also means
// no logo.
if(logoH<44f||!wordmark)logoH=0;
float logoW=Mathf.Min(logoH*wordmarkAspect,panelW*.92f);
// When the width cap of 92% of the panel bites, the height is recomputed from the aspect so the
// logo keeps its proportions.
if(logoH>0)logoH=logoW/wordmarkAspect;
float panelH=height+(logoH>0?logoH+16f:0);
float top=Mathf.Round(content.y+Mathf.Max(0,(content.height-panelH)*.5f));
// Drawing happens only on Repaint; IMGUI calls this method for layout and input events too.
if(logoH>0&&Event.current.type==EventType.Repaint){
GUI.DrawTexture(UxDraw.Snap(new Rect(panelX+(panelW-logoW)*.5f,top,
    logoW,logoH)),wordmark,ScaleMode.ScaleToFit);
}
Rect panel=UxDraw.Snap(new Rect(panelX,top+(logoH>0
    ?logoH+16f:0),panelW,height));
UxDraw.Panel(panel,1.5f);
float x=panel.x+32f,w0=panelW-UxSdBar;
float y=panel.y+MobileTrackDivider;

Rect titleHit=new Rect(x,y,w0,header);y+=header+gap;
Rect provider=new Rect();
if(providerWait){
provider=new Rect(x+w0*.2f,y,w0*.6f,10);y+=22;}
bool edit=live&&!Online.Busy;
string identity=gateId;
for(int i=0;i<fields;i++){
if(labels){
UxFont.Text(new Rect(x+2,y,w0-4,UxPauseSessionTitle),
    UxGateFieldAt(form,i).Label,14,UxTokens.Muted,TextAnchor.MiddleLeft);
y+=22;
}
UxLdField(form,i,UxDraw.Snap(new Rect(x,y,w0,MobileTouch)),edit);
y+=MobileTouch+(i<fields-1?gap:0);
}
if(fields>0)y+=10;
// The identity lookup is polled with the id as it stood before this frame's field edit.
if(entry)GateIdentityPoll(identity);
UxGateState step=UxGateStep(form,google);
// A full six-digit code submits itself once, without a tap; lastAutoCode stops it firing again for
// the same digits.
if(form==MobileAuthLayout21.Form.Code&&step.Can
     &&gateCode!=lastAutoCode&&live)
    UxGatePrimary(form,step);
UxGateParts.Display(titleHit,step.Title,3,UxTokens.Ivory,TextAnchor.MiddleCenter,
    true,1.5f);
if(providerWait)UxGateParts.Indeterminate(provider);
UxGateParts.TextBlock(new Rect(x,y,w0,textLines*unit),step.Status,
    15,13,step.Bad?UxTokens.Danger:UxTokens.Muted,
    TextAnchor.MiddleCenter,false,textLines);
y+=textLines*unit+10f;

float half=Mathf.Floor((w0-gap)*.5f);
Rect primary=new Rect(),back=new Rect(),secondary=new Rect();
if(secondaryTab){
    primary=UxDraw.Snap(new Rect(x,y,w0,UxTabsButtonH));y+=UxTabsButtonH;
    if(!entry){
        back=UxDraw.Snap(new Rect(x,y+gap,half,MobileTouch));
        secondary=UxDraw.Snap(new Rect(x+w0-half,y+gap,half,MobileTouch));
    }
}else{
    back=UxDraw.Snap(new Rect(x,y,half,UxTabsButtonH));
    primary=UxDraw.Snap(new Rect(x+w0-half,y,half,UxTabsButtonH));
}
UxLoginDeskParts.Button(primary,step.Primary,UxDraw.Kind.Primary,
    UxGateLook(primary,input&&step.Can),secondaryTab?2.67f:2f);
// While the Google window is open the progress bar replaces the sweep, so the two never animate
// together.
if(Online.Busy&&!providerWait)
    UxGateParts.Sweep(primary);
if(entry){
    bool active=input&&!Online.Busy;
    if(google){
        UxGateParts.Divider(new Rect(x,y+gap,w0,20f),"or");
        Rect providerButton=UxDraw.Snap(new Rect(
            x,y+gap+20f+gap,w0,MobileTouch));
        y=providerButton.yMax;
        Texture2D mark=UxGateGoogleMark();
        Rect markRect;
        UxLoginDeskParts.Button(providerButton,UxGateGoogleLabels,
            UxDraw.Kind.Secondary,UxGateLook(providerButton,active),2f,
            UxGateParts.Size(mark,2f).x,out markRect,false);
        UxGateParts.PixelsCentered(markRect.center,mark,2f);
        if(UxGateTap(providerButton,active)){
            Online.ArmGoogle(false);
            // Returns at once because GateGo changes the form; finishing this frame would draw the
            // rest of the entry card under the new state.
            GateGo(5);return;
        }
    }
    Rect guestRow=new Rect(x,y+8f,w0,40f);
    // The guest link's hit area is padded to at least 44 units tall and 16 units on each side,
    // larger than the words.
    Rect guestHit=UxLdLinkHit(UxLoginDeskParts.LinkWords(guestRow,
        "Play as guest",16));
    UxLoginDeskParts.Link(guestRow,"Play as guest",16,
        UxGateLook(guestHit,active));
    if(UxGateTap(guestHit,active)){
        Online.CancelGoogle();MobileText.Close();
        // Any pending Google sign-in and open OS keyboard are closed before guest play starts.
        Online.PlayAsGuest();return;
    }
}else{
bool active=input&&!Online.Busy;
UxLoginDeskParts.Button(back,step.Back,UxDraw.Kind.Secondary,
    UxGateLook(back,active),2f);
if(secondaryTab&&step.Secondary!=null){
    UxLoginDeskParts.Button(secondary,step.Secondary,UxDraw.Kind.Secondary,
        UxGateLook(secondary,input&&step.SecondaryOn),2f);
    if(UxGateTap(secondary,input&&step.SecondaryOn)){
        UxGateSecondary(form);return;
    }
}
if(UxGateTap(back,active)){
    UxGateBack(form);return;
}
}

// Enter submits only when the card allows it, and never while waiting on Google.
if(UxGateTap(primary,input&&step.Can)||(enter&&step.Can&&!providerWait)){
// Eating the KeyDown stops the same Enter from being handled again by other controls this frame.
if(enter&&Event.current.type==EventType.KeyDown)Event.current.Use();
UxGatePrimary(form,step);
}
}
static Rect UxLdLinkHit(Rect words){
    float height=Mathf.Max(44f,words.height);
    return new Rect(words.x-16f,
        words.center.y-height*.5f,
        words.width+32f,height);
}

// Full-width field with the shared well and the credential's pixel icon, kept
// clear of the SHOW control where there is one.
void UxLdField(MobileAuthLayout21.Form form,int i,Rect r,bool enabled){
Hud.UxGateField f=UxGateFieldAt(form,i);
bool password=f.Kind==MobileText.Kind.Password;
if(password){
    // The SHOW/HIDE control takes the right 100 units and the field gives up 108, leaving an
    // 8-unit gap.
    Rect eye=UxDraw.Snap(new Rect(r.xMax-100f,
        r.y,100f,r.height));
    r.width-=108f;
    UxLoginDeskParts.Button(eye,showPass?"HIDE":"SHOW",UxDraw.Kind.Secondary,
        UxGateLook(eye,enabled),1.75f);
    if(UxGateTap(eye,enabled))showPass=!showPass;
}
string v=UxGateGet(form,i);
bool focused=GUI.GetNameOfFocusedControl()==f.Id;
UxDraw.State well=!enabled?UxDraw.State.Disabled
    :r.Contains(mouse)?UxDraw.State.Hover:UxDraw.State.Normal;
UxLoginDeskParts.FieldWell(r,focused,well);
float x=r.x+14;
// Empty fields use the "-muted" icon when one exists, and fall back to the plain icon.
Texture2D icon=UxGateParts.Get(string.IsNullOrEmpty(v)?f.Icon+"-muted":f.Icon)
    ??UxGateParts.Get(f.Icon);
if(icon){
    Vector2 s=UxGateParts.Size(icon,2f);
    UxGateParts.Pixels(x,Mathf.Round(r.center.y-s.y*.5f),icon,2f);
    x+=s.x+UxSdSep;
}
Rect text=UnityEngine.Rect.MinMaxRect(x,r.y+4f,
    r.xMax-14f,r.yMax-4f);
// The placeholder label is drawn under the text field, which is why it shows only while the value
// is empty.
if(string.IsNullOrEmpty(v))
    UxFont.Text(text,f.Label,16,UxTokens.Muted,TextAnchor.MiddleLeft);
// GUI.enabled is restored right after the field so the disabled state does not spread to later
// controls.
bool was=GUI.enabled;GUI.enabled=was&&enabled;
GUI.SetNextControlName(f.Id);
GUIStyle fieldStyle=UxLoginDeskParts.FieldStyle(17);
string next=password&&!showPass
    ?GUI.PasswordField(text,v,'*',f.Max,fieldStyle)
    :GUI.TextField(text,v,f.Max,fieldStyle);
GUI.enabled=was;
// A null from the field is stored as an empty string, keeping the getters' non-null contract.
if(next!=v)UxGateSet(form,i,next??"");
// Focus is requested only on the first field and cleared once used, so it does not take focus back
// every frame.
if(i==0&&gateFocus){GUI.FocusControl(f.Id);gateFocus=false;}
Block(r);
}

// "Log in / Create an account" cards on a landscape phone: scenery behind,
// one sign-in card beside the NPC, nothing stacked below it.
bool UxGateRouted{get{
if(!TouchControls.Active||Screen.width<=Screen.height)return false;
if(Gate03Review||AuthReview21)return false;
// The live flag must be above 0.5 for this layout; otherwise the older route draws the gate.
if(LiveConfig.F("ux.login",0f,0f,1f)<=0.5f)return false;
if(!Gate03Art.Ready)return false;
float unit=UxMetrics.Unit;
// The screen must be at least 560x260 in UI units, measured after scaling.
return Screen.width/unit>=560&&Screen.height/unit>=260;
}}

// The Hud's own state machine flattened into the shared route's pages.
MobileAuthLayout21.Form UxGateFormNow(){
switch(gateStep){
case 1:return MobileAuthLayout21.Form.Password;
case 2:return MobileAuthLayout21.Form.Signup;
// Step 3 serves both the signup code and the reset code; codeFor chooses which card is shown.
case 3:return codeFor=="reset"
    ?MobileAuthLayout21.Form.Reset:MobileAuthLayout21.Form.Code;
case 4:return MobileAuthLayout21.Form.Recover;
case 5:return MobileAuthLayout21.Form.ProviderWait;
default:return MobileAuthLayout21.Form.Entry;
}}
static int UxGateFieldCount(MobileAuthLayout21.Form f){
switch(f){
case MobileAuthLayout21.Form.Password:return 1;
case MobileAuthLayout21.Form.Signup:return 3;
case MobileAuthLayout21.Form.Code:return 1;
case MobileAuthLayout21.Form.Reset:return 2;
case MobileAuthLayout21.Form.Recover:return 1;
case MobileAuthLayout21.Form.ProviderWait:return 0;
default:return 1;
}}
static Hud.UxGateField UxGateFieldAt(MobileAuthLayout21.Form f,int i){
switch(f){
case MobileAuthLayout21.Form.Password:return UxGateLogin;
case MobileAuthLayout21.Form.Signup:
    return i==0?UxGateName:i==1?UxGateMail:UxGateSignupPass;
case MobileAuthLayout21.Form.Code:return UxGateCode;
case MobileAuthLayout21.Form.Reset:return i==0?UxGateCode:UxGateResetPass;
case MobileAuthLayout21.Form.Recover:return UxGateRecover;
default:return UxGateId;
}}
string UxGateGet(MobileAuthLayout21.Form f,int i){
switch(f){
case MobileAuthLayout21.Form.Password:return loginPass??"";
case MobileAuthLayout21.Form.Signup:
    return (i==0?gateName:i==1?gateEmail:signupPass)??"";
case MobileAuthLayout21.Form.Code:return gateCode??"";
case MobileAuthLayout21.Form.Reset:
    return (i==0?gateCode:resetPass)??"";
case MobileAuthLayout21.Form.Recover:return gateRecover??"";
default:return gateId??"";
}}
void UxGateSet(MobileAuthLayout21.Form f,int i,string v){
switch(f){
case MobileAuthLayout21.Form.Password:loginPass=v;break;
case MobileAuthLayout21.Form.Signup:
    // Changing the name clears the cached name lookup and delays the next check by 0.3 seconds, so
    // typing does not send a request per keystroke.
    if(i==0){if(v!=gateName){nameLook=null;nameChecked="";
        mobileAuthNameAsked21="";
        nameCheckAt=Time.unscaledTime+.3f;}gateName=v;}
    else if(i==1)gateEmail=v;else signupPass=v;break;
// Code fields keep only what AuthDigits21 returns, whether typed or pasted.
case MobileAuthLayout21.Form.Code:gateCode=AuthDigits21(v);break;
case MobileAuthLayout21.Form.Reset:
    if(i==0)gateCode=AuthDigits21(v);else resetPass=v;break;
case MobileAuthLayout21.Form.Recover:gateRecover=v;break;
default:gateId=v;break;
}}

UxGateState UxGateStep(MobileAuthLayout21.Form form,bool google){
UxGateState s=new UxGateState();
switch(form){
case MobileAuthLayout21.Form.Password:{
   s.Title="WELCOME BACK";s.Short=s.Primary="SIGN IN";s.Back="BACK";
   // Existing accounts need any non-empty password; otherwise at least 8 characters are required.
   bool empty=(loginPass??"").Length<(gateExists?1:8);
   s.Status=Online.Busy?"Signing in"
       :string.IsNullOrEmpty(Online.Status)?Loc.Raw(gateName):Online.Status;
   s.Bad=!Online.Busy&&!string.IsNullOrEmpty(Online.Status);
   s.Can=!empty&&!Online.Busy;
   // The one recovery entry: the server runs /api/auth/forgot, and the reset
   // branch of UxGatePrimary sets a new password on it.
   if(gateExists&&Online.Config!=null&&Online.Config.email){
       s.Secondary="FORGOT PASSWORD?";s.SecondaryOn=!Online.Busy;
   }
   break;}
case MobileAuthLayout21.Form.Signup:{
   s.Title="CREATE ACCOUNT";s.Primary="CREATE ACCOUNT";s.Short="CREATE";
   s.Back="BACK";
   string nm,nameMsg;bool nameOk=AuthName21(out nm,out nameMsg);
   string em=(gateEmail??"").Trim();bool mailOk=IsMail(em);
   bool passOk=(signupPass??"").Length>=8;
   if(!string.IsNullOrEmpty(gateMsg))nameMsg=gateMsg;
   else if(nameOk&&!mailOk)nameMsg="Enter a valid email.";
   else if(nameOk&&mailOk&&!passOk)
       nameMsg="Use at least 8 characters for your password.";
   else if(nameOk&&mailOk&&passOk)
       nameMsg="We will email a 6-digit verification code.";
   s.Status=Online.Busy?"Sending code":nameMsg;s.Bad=gateMsgBad;
   s.Can=nameOk&&mailOk&&passOk&&!Online.Busy;
   break;}
case MobileAuthLayout21.Form.Code:
case MobileAuthLayout21.Form.Reset:{
   bool reset=form==MobileAuthLayout21.Form.Reset;
   s.Title=reset?"RESET PASSWORD":"VERIFY YOUR EMAIL";
   s.Short=s.Primary=reset?"RESET":"VERIFY";
   s.Back=reset?"BACK":"CHANGE EMAIL";
   s.Status=Online.Busy?"Verifying code"
       :string.IsNullOrEmpty(gateMsg)?Loc.Raw(gateEmail):gateMsg;
   s.Bad=gateMsgBad;
   s.Can=(gateCode??"").Length==6&&!Online.Busy
       &&(!reset||(resetPass??"").Length>=8);
   // The resend countdown runs from codeSentAt; the button stays off until UxHdAccount seconds
   // have passed.
   float wait=UxHdAccount-(Time.unscaledTime-codeSentAt);
   s.Secondary=wait>0?"RESEND IN "+Mathf.CeilToInt(wait)+"S":"RESEND CODE";
   s.SecondaryOn=wait<=0&&!Online.Busy;
   break;}
case MobileAuthLayout21.Form.Recover:{
   s.Title="RECOVER ACCOUNT";s.Short=s.Primary="SEND CODE";s.Back="BACK";
   s.Status=Online.Busy?"Sending code":string.IsNullOrEmpty(gateMsg)
       ?"A code goes to the email on your account.":gateMsg;
   s.Bad=gateMsgBad;
   string id=(gateRecover??"").Trim();
   s.Can=(IsName(id)||IsMail(id))&&!Online.Busy;
   break;}
case MobileAuthLayout21.Form.ProviderWait:{
   s.Title="FINISH IN THE GOOGLE WINDOW";s.Short=s.Primary="TRY AGAIN";
   s.Back="CANCEL";
   s.Bad=Online.PopupBlocked();
   s.Status=s.Bad?"Your browser blocked the popup - try again below."
       :"Choose your Google account in the popup.";
   s.Can=!Online.Busy;
   break;}
default:{
   s.Title="WHO ENTERS THE RIFT?";s.Short=s.Primary="CONTINUE";
   GateIdentityState(google,out string hint,out Color c,out string idName,
       out bool canAdv,out bool gOnly);
   string id=(gateId??"").Trim();
   // The hints are checked in order, so an empty id always wins over lookup results.
   if(id.Length==0)hint="Sign in or create an account.";
   else if(gateLook==null&&(IsMail(id)||IsName(id)))
       hint=Online.ServerUp?"Checking account":"Connection unavailable. Try again.";
   else if(gateLook!=null&&gateLook.exists&&gateLook.password)
       hint="Enter your password on the next screen.";
   else if(gateLook!=null&&gateLook.valid&&!gateLook.exists)
       hint="New here? Create your account.";
   s.Status=hint;s.Bad=c==GRed;s.Can=canAdv;s.GoogleOnly=gOnly;
   break;}
}return s;}

// Do what the chosen card's primary button does.
void UxGatePrimary(MobileAuthLayout21.Form form,UxGateState s){
switch(form){
case MobileAuthLayout21.Form.Password:
    MobileText.Close();
    Online.Login(gateName,loginPass,!gateExists);break;
case MobileAuthLayout21.Form.Signup:{
    MobileText.Close();string nm=(gateName??"").Trim(),
        em=(gateEmail??"").Trim();
    Online.Call("/api/auth/signup",new Online.Body{
        username=nm,email=em,password=signupPass
    },r=>UxLdSignupResult(em,r));break;}
case MobileAuthLayout21.Form.Code:
case MobileAuthLayout21.Form.Reset:{
    MobileText.Close();
    // Fires once on the change from whatever the box held before (tap, paste
    // or a keyboard's autofill) to those six digits, so it never re-fires
    // while a wrong code is still shown in the same box.
    lastAutoCode=gateCode;
    if(form==MobileAuthLayout21.Form.Reset){
        Online.Call("/api/auth/reset",new Online.Body{
            id=gateRecover,code=gateCode,password=resetPass },
            r=>{if(string.IsNullOrEmpty(r.token)){
                GateSay(r.detail??"Wrong code.",true);gateCode="";}});
    }else{
        Online.Call("/api/auth/verify",new Online.Body{
            email=gateEmail,code=gateCode },
            r=>{if(string.IsNullOrEmpty(r.token)){
                GateSay(r.detail??"Wrong code.",true);gateCode="";
                // Only signup verify puts focus back in the code box after a wrong code.
                gateFocus=true;}});
    }break;}
case MobileAuthLayout21.Form.Recover:{
    MobileText.Close();string id=(gateRecover??"").Trim();
    Online.Call("/api/auth/forgot",new Online.Body{id=id},
        r=>UxLdRecoverResult(id,r));break;}
case MobileAuthLayout21.Form.ProviderWait:
    Online.ArmGoogle(false);break;
default:
    MobileText.Close();uxGateFocus=-1;mobileAuthFocus21=0;
    mobileAuthNameAsked21="";
    GateIdentityAdvance(s.GoogleOnly);break;
}}

// "Forgot password?" from the password card, and the matching "Resend code"
// from the code card -- the only secondary actions.
void UxGateSecondary(MobileAuthLayout21.Form form){
if(form==MobileAuthLayout21.Form.Password){
    // The recover card starts with the sign-in name already filled in.
    MobileText.Close();gateRecover=gateName;uxGateFocus=-1;
    mobileAuthFocus21=0;GateGo(4);return;
}
// The resend cooldown restarts when the request is made, not when the server replies.
codeSentAt=Time.unscaledTime;
if(form==MobileAuthLayout21.Form.Reset){
    Online.Call("/api/auth/forgot",new Online.Body{id=gateRecover},
        r=>GateSay(r.ok?"A new code is on its way.":r.detail,!r.ok));
    return;
}
Online.Call("/api/auth/resend",new Online.Body{
    email=gateEmail,purpose="signup"},
    r=>GateSay(r.ok?"A new code is on its way.":r.detail,!r.ok));
}

// BACK from each card, to the step that card came from.
void UxGateBack(MobileAuthLayout21.Form form){
MobileText.Close();
uxGateFocus=-1;mobileAuthFocus21=0;
// Recover goes back to the password step only for existing accounts, Reset to Recover, Code to
// Signup, and everything else to entry.
int back=form==MobileAuthLayout21.Form.Recover?(gateExists?1:0)
    :form==MobileAuthLayout21.Form.Reset?4
    :form==MobileAuthLayout21.Form.Code?2:0;
if(form==MobileAuthLayout21.Form.ProviderWait)Online.CancelGoogle();
GateGo(back);
// Going back to entry resets the email choice, so the entry card starts fresh.
if(back==0)mobileEmailChoice21=false;
}

// One tap is one tap however the layout reflowed under the finger: latch the
// hit this frame caused.
bool UxGateTap(Rect hit,bool enabled,bool sound=true){
if(!enabled||!clicked||clickButton!=0||!hit.Contains(mouse))return false;
// Clearing clicked uses up the click, so a control drawn later this frame at the same spot cannot
// take it as well.
clicked=false;
if(sound){Sfx.Play("ui",.45f,.08f);
    GameInput.SuppressPrimaryUntilRelease();}
return true;
}

// Hover only where there is a pointer at all; pressed only while the pointer
// is held over the control.
UxDraw.State UxGateLook(Rect hit,bool enabled){
if(!enabled)return UxDraw.State.Disabled;
bool over=hit.Contains(mouse);
if(over&&GameInput.UiPointerHeld)return UxDraw.State.Pressed;
// Touch screens get no hover, since a finger that has lifted still leaves a mouse position.
if(over&&!TouchControls.Active)return UxDraw.State.Hover;
return UxDraw.State.Normal;
}

bool DrawGateUnified(){
float now=Time.unscaledTime;
// A gate reopened while still offline mid-exit restarts its open animation instead of staying
// faded out.
if(gate03OpenedAt<0||(!Online.Ready&&gate03ExitT>=0)){
gate03OpenedAt=now;gate03ExitT=-1;gate03Motion.Clear();gate03LastStep=-1;
}
gate03WasOpen=true;
Matrix4x4 oldMatrix=GUI.matrix;float oldUi=ui,oldVw=VW,oldVh=VH;
Vector2 oldMouse=mouse;Color oldColor=GUI.color;
if(gate03LastStep!=gateStep){
bool first=gate03LastStep<0;gate03LastStep=gateStep;
// Only the first step takes the open time; later steps restart the prompt animation from now.
gate03StepAt=first?gate03OpenedAt:now;gate03Scroll=Vector2.zero;
uxGateFocus=-1;
}
try{
float unit=UxMetrics.Unit;
float sw=Screen.width/unit,sh=Screen.height/unit;
ui=unit;VW=sw;VH=sh;gateLayoutScale=unit;
GUI.matrix=Matrix4x4.Scale(new Vector3(unit,unit,1));
mouse=Event.current.mousePosition;
bool google=Online.GoogleSignInSupported&&Online.Config!=null
    &&Online.Config.google;
MobileAuthLayout21.Form form=UxGateFormNow();
int fields=UxGateFieldCount(form);
bool reduce=UxMotion.Reduced||PauseReducedMotion;
float opened=reduce?1:UxMotion.Progress(gate03OpenedAt,NpcFadeInTime);
float prompt=reduce?1:UxMotion.Progress(gate03StepAt,NpcPromptOutTime);
float exiting=gate03ExitT<0?0:Mathf.Clamp01((now-gate03ExitT)/.58f);
float reveal=UxMotion.Decelerate(opened)*UxMotion.Decelerate(prompt)
    *(1-Gate03Ease(exiting*1.55f));
bool interactive=GUI.enabled
    &&gate03ExitT<0;
bool settled=opened>=1&&prompt>=1&&exiting<=0;
// Until the card is settled and interactive, the click is dropped and the mouse moved far
// off-screen, so nothing shows hover or takes a tap.
if(!interactive||!settled){clicked=false;mouse=new Vector2(-10000,-10000);}
// The field texts stay live under the fade and the scene ceremony.
float fieldY=0;bool editing=false;
// Hand each field's text to the OS editor; pull the result back in.
string idNow=gateId;
for(int i=0;i<fields;i++){
Hud.UxGateField f=UxGateFieldAt(form,i);
string v=UxGateGet(form,i);bool changed;
MobileText.Poll(f.Id,ref v,out changed);
if(changed)mobileEnter=true;
// OS keyboard text is trimmed to the field's maximum, since only the IMGUI field enforces that
// limit itself.
if(v!=null&&v.Length>f.Max)v=v.Substring(0,f.Max);
UxGateSet(form,i,v??"");
if(MobileText.IsOpen(f.Id)){uxGateFocus=i;mobileAuthFocus21=i;
    editing=true;}
}
if(form==MobileAuthLayout21.Form.Entry)GateIdentityPoll(idNow);
UxGateState step=UxGateStep(form,google);
// A keyboard autofilling a code sends no enter; the code moving from whatever
// the box held before to those six digits is the signal, and fires exactly once.
bool enter=TakeMobileEnter()
    ||(Event.current.type==EventType.KeyDown
    &&(Event.current.keyCode==KeyCode.Return
    ||Event.current.keyCode==KeyCode.KeypadEnter));
// Enter is ignored while the card is animating or exiting.
enter&=interactive&&settled;
if(form==MobileAuthLayout21.Form.Code&&step.Can
     &&gateCode!=lastAutoCode&&interactive)
    UxGatePrimary(form,step);
GUI.color=oldColor;
UxGateScenery(sw,sh,exiting);
// The full-screen sink stays before the card, so a tap that misses the card
// still lands on something that consumes the click.
Block(new Rect(0,0,VW,VH));
GUI.color=new Color(oldColor.r,oldColor.g,oldColor.b,oldColor.a*reveal);
float side=sh<320f?4f:8f;
Rect content=UxMetrics.Content(unit,side);
// Below this height the card drops the scene band and spends the whole
// height on the panel.
bool short705=content.height<330f;
// While the OS editor is open the compact strip is drawn instead of the full panel.
if(editing&&fields>0)UxGateStrip(content,short705,form,fields,step,
    interactive&&settled,enter,fieldY);
else UxGatePanel(content,short705,form,fields,google,step,interactive
    &&settled,enter);
if(exiting>0){clicked=false;GUI.color=oldColor;
 // The exit fade to dark starts 48% of the way through the exit and covers slightly past the
 // screen edges.
 Rect(new Rect(-8,-8,sw+16,sh+16),new Color(.025f,.018f,.05f,
   Gate03Ease((exiting-.48f)/.52f)));}
return true;
}
finally{GUI.matrix=oldMatrix;ui=oldUi;VW=oldVw;VH=oldVh;
    mouse=oldMouse;GUI.color=oldColor;}
}
}}
