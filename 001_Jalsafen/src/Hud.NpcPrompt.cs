/*
 * Draws and drives the in-world talk prompt and conversation state for two townsfolk, the
 * Waykeeper (index 0) and the Curio (index 1), plus the tutorial card. DrawNpcInteractions runs on
 * each GUI pass. It measures distances, resets state when the player leaves range or another panel
 * covers the screen, advances the fade, and then draws either the prompt bubble or the
 * conversation or service panel. State lives in shared Hud fields: npcActive picks the NPC (-1 for
 * none), npcFadePhase and npcFadeTarget hold a fade that AdvanceNpcFade completes, and
 * wkClosed/curioClosed keep a dismissed NPC quiet until the player walks away. Opening and
 * dismissing latch a held left button and consume touches, so the same click does not also reach
 * gameplay.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Jalsafen {
  public partial class Hud : MonoBehaviour {
    /// <summary>
    /// Draws a frame with diagonally cut corners: four edges shortened by cut at each end, then a
    /// staircase of bars at each corner, one step per three pixels of cut and at least one. For
    /// cut=7 that is ceil(2.33)=3 steps of 2.33, at offsets 0, 2.33 and 4.67 with insets 4.67, 2.33
    /// and 0. A negative cut counts as zero, which gives one zero-width step and a square corner.
    /// </summary>
    void NpcConversationBevel(Rect rect,Color color,float thickness,float cut){
      cut=Mathf.Max(0,cut);
      NpcConversationRect(new Rect(rect.x+cut,rect.y,rect.width-cut*2,thickness),color);
      NpcConversationRect(new Rect(rect.x+cut,rect.yMax-thickness,rect.width-cut*2,thickness),color);
      NpcConversationRect(new Rect(rect.x,rect.y+cut,thickness,rect.height-cut*2),color);
      NpcConversationRect(new Rect(rect.xMax-thickness,rect.y+cut,thickness,rect.height-cut*2),color);
      int steps=Mathf.Max(1,Mathf.CeilToInt(cut/3));
      float step=cut/steps;
      for(int i=0;i<steps;i++){
        float inset=cut-(i+1)*step; float offset=i*step;
        NpcConversationRect(new Rect(rect.x+inset,rect.y+offset,step+thickness,thickness),color);
        NpcConversationRect(new Rect(rect.xMax-inset-step-thickness,rect.y+offset,step+thickness,thickness),color);
        NpcConversationRect(new Rect(rect.x+inset,rect.yMax-offset-thickness,step+thickness,thickness),color);
        NpcConversationRect(new Rect(rect.xMax-inset-step-thickness,rect.yMax-offset-thickness,step+thickness,thickness),color);
      }
    }
    /// <summary>
    /// Draws an eight-row diamond centered in rect, where cell is the largest unit that fits six
    /// across and eight down. Half-widths follow min(y+1,8-y), that is 1,2,3,4,4,3,2,1 cells times
    /// .65, with the light shade on the left half of each row and the dark shade on the right.
    /// </summary>
    void DrawNpcConversationGem(Rect rect){
      float cell=Mathf.Min(rect.width/6,rect.height/8);
      for(int y=0;y<8;y++){float width=Mathf.Min(y+1,8-y)*cell*.65f;NpcConversationRect(new Rect(rect.center.x-width,rect.center.y-4*cell+y*cell,width,cell),Art.Hex("ccabfb"));NpcConversationRect(new Rect(rect.center.x,rect.center.y-4*cell+y*cell,width,cell),Art.Hex("7542ac"));}
    }
    /// <summary>
    /// Builds the shared label style once, on first use during a GUI pass; NpcConversationText
    /// overwrites its size, style, alignment and color on every call.
    /// </summary>
    void EnsureNpcConversationStyle(){
      if(npcTalkLabel!=null)return;
      npcTalkLabel=new GUIStyle(GUI.skin.label){richText=false,clipping=TextClipping.Clip,padding=new RectOffset(0,0,0,0)};
    }
    void NpcConversationText(Rect rect,string value,int size,Color color,TextAnchor anchor=TextAnchor.UpperLeft,bool wrap=false,bool bold=false){
      EnsureNpcConversationStyle();
      npcTalkLabel.fontSize=size;npcTalkLabel.fontStyle=bold?FontStyle.Bold:FontStyle.Normal;
      npcTalkLabel.alignment=anchor;npcTalkLabel.wordWrap=wrap;
      GUIContent content=new GUIContent(SafeText(Loc.T(value)));
      // Shrinks the font one point at a time until the text fits the width, or its wrapped height
      // fits the rect, but never below 73% of size or below 10. Size 20 floors at 14 and size 13
      // at 10; a size of 10 or less is never shrunk.
      int minFont=Mathf.Max(10,Mathf.FloorToInt(size*.73f));
      while(npcTalkLabel.fontSize>minFont&&(wrap?npcTalkLabel.CalcHeight(content,rect.width)>rect.height:npcTalkLabel.CalcSize(content).x>rect.width))npcTalkLabel.fontSize--;
      npcTalkLabel.normal.textColor=color;GUI.Label(rect,content,npcTalkLabel);
    }
    public static bool NpcTalking => I && I.npcActive >= 0;
    /// <summary>
    /// Hidden is 0 and Visible is 1. Otherwise opacity is a smoothstep over NpcFadeInTime when
    /// entering, or over 0.16 seconds when leaving. Leaving scales down from npcFadeFrom, the
    /// opacity when the fade-out began: starting from 0.8, at 0.08 seconds t is 0.5, eased is 0.5,
    /// and opacity is 0.4.
    /// </summary>
    float NpcConversationOpacity { get {
      if(npcFadePhase==NpcFadePhase.Hidden)return 0;
      if(npcFadePhase==NpcFadePhase.Visible)return 1;
      float duration=npcFadePhase==NpcFadePhase.Entering?NpcFadeInTime:.16f;
      float t=Mathf.Clamp01((Time.unscaledTime-npcFadeStarted)/duration);
      float eased=t*t*(3-2*t);
      return npcFadePhase==NpcFadePhase.Entering?eased:npcFadeFrom*(1-eased);
    } }
    /// <summary>
    /// Conversation buttons accept clicks only after the fade-in has finished and while no fade-out
    /// runs.
    /// </summary>
    bool NpcConversationCanInteract => npcActive>=0&&npcFadePhase==NpcFadePhase.Visible&&NpcConversationOpacity>=.9f;
    bool NpcModalVisible => npcVisible||wkVisible||curioVisible||(npcActive>=0&&npcFadePhase!=NpcFadePhase.Hidden);
    /// <summary>
    /// Stays true after a dismissal made with the left button down, and clears itself the first
    /// time the button is seen released.
    /// </summary>
    bool NpcPointerHeld{get{if(npcWaitForRelease&&!GameInput.LMB)npcWaitForRelease=false;return npcWaitForRelease;}}
    void ConsumeNpcTouch(){
      if(!TouchControls.Active)return;
      TouchControls.CancelGameplayTouches();
      TouchControls.HoldPanelCloseUntilRelease();
    }
    /// <summary>
    /// Any of these panels or states hides the prompt and ends a conversation outright, with no
    /// fade.
    /// </summary>
    bool NpcPanelsCovered => lbOpen || invOpen || talentsOpen || featsOpen || elementalsOpen || discordOpen || mapOpen || helpOpen || Game.Paused || settingsOpen || notesOpen || protOpen || devOpen || Boons.Choosing || chatOpen || StreamEntryInputBlocking;
    /// <summary>
    /// From the conversation view the close fades out first and finishes in AdvanceNpcFade; from
    /// the service panel it completes at once.
    /// </summary>
    void DismissNpcInteraction(){
      if(npcActive>=0 && !npcServices){RequestNpcFadeOut(NpcFadeTarget.Close);return;}
      CompleteDismissNpcInteraction();
    }
    /// <summary>
    /// Marks the current NPC closed so its prompt stays away until the player leaves reset range.
    /// It then clears every conversation flag and both NPCs' conversation mode, and latches a held
    /// button so the same press cannot reopen anything.
    /// </summary>
    void CompleteDismissNpcInteraction(){
      npcWaitForRelease |= GameInput.LMB;
      if(npcActive==0||wkVisible) wkClosed=true;
      if(npcActive==1||curioVisible) curioClosed=true;
      npcActive=-1;npcServices=npcVisible=wkVisible=curioVisible=false;
      npcFadePhase=NpcFadePhase.Hidden;npcFadeTarget=NpcFadeTarget.None;
      wkTouchCandidate=wkDragging=false;
      ResetNpcConversation();
      if(Waykeeper.I)Waykeeper.I.SetConversation(false);
      if(Curio.I)Curio.I.SetConversation(false);
      clicked=false;ConsumeNpcTouch();
    }
    /// <summary>
    /// Goes from the service panel back to the same NPC's conversation and fades it in again; with
    /// no NPC active it does nothing.
    /// </summary>
    void ReturnToNpcConversation(){
      if(npcActive<0)return;
      npcServices=wkVisible=curioVisible=false;
      wkTouchCandidate=wkDragging=false;
      BeginNpcConversation(npcActive==0);
      StartNpcFadeIn();
      clicked=false;ConsumeNpcTouch();
    }
    void StartNpcFadeIn(){npcFadePhase=NpcFadePhase.Entering;npcFadeTarget=NpcFadeTarget.None;npcFadeStarted=Time.unscaledTime;npcFadeFrom=0;}
    /// <summary>
    /// A second request during a fade-out keeps the running fade and its start time. It can only
    /// raise the target to Close, so a close always wins over a pending switch to services.
    /// </summary>
    void RequestNpcFadeOut(NpcFadeTarget target){
      if(npcFadePhase==NpcFadePhase.Leaving){
        if(target==NpcFadeTarget.Close)npcFadeTarget=target;
        clicked=false;return;
      }
      // Capturing the current opacity keeps the fade-out continuous when it interrupts a fade-in.
      npcFadeFrom=NpcConversationOpacity;npcFadeStarted=Time.unscaledTime;
      npcFadePhase=NpcFadePhase.Leaving;npcFadeTarget=target;
      npcWaitForRelease|=GameInput.LMB;clicked=false;ConsumeNpcTouch();
    }
    /// <summary>
    /// An entering fade becomes Visible after NpcFadeInTime. A leaving fade acts after 0.16
    /// seconds: it either finishes the dismissal or shows the service panel at full opacity, with
    /// no second fade-in.
    /// </summary>
    void AdvanceNpcFade(){
      float elapsed=Time.unscaledTime-npcFadeStarted;
      if(npcFadePhase==NpcFadePhase.Entering&&elapsed>=NpcFadeInTime){npcFadePhase=NpcFadePhase.Visible;return;}
      if(npcFadePhase!=NpcFadePhase.Leaving||elapsed<.16f)return;
      if(npcFadeTarget==NpcFadeTarget.Close){CompleteDismissNpcInteraction();return;}
      if(npcFadeTarget==NpcFadeTarget.Services){
        // The Curio's service tab chosen at request time is applied only now, when the panel
        // appears.
        npcServices=true;if(npcActive==1)curioTab=npcFadeServiceTab;
        npcFadePhase=NpcFadePhase.Visible;npcFadeTarget=NpcFadeTarget.None;
        clicked=false;ConsumeNpcTouch();
      }
    }
    /// <summary>
    /// Tears down all conversation state without a fade. A close that was still fading is recorded
    /// as closed first, so the NPC does not prompt again; resetClosed also forgets earlier
    /// dismissals. Conversation mode is cleared on both the cached NPC references and the current
    /// instances, which differ after the NPCs are replaced. The input latch and touch consumption
    /// run only if something was open or fading.
    /// </summary>
    void ResetNpcInteractionImmediately(bool resetClosed=false){
      bool wasActive = npcActive>=0 || npcFadePhase!=NpcFadePhase.Hidden;
      if(npcFadeTarget==NpcFadeTarget.Close){if(npcActive==0)wkClosed=true;if(npcActive==1)curioClosed=true;}
      npcActive=-1;npcServices=npcVisible=wkVisible=curioVisible=false;
      npcFadePhase=NpcFadePhase.Hidden;npcFadeTarget=NpcFadeTarget.None;npcFadeFrom=0;
      wkTouchCandidate=wkDragging=false;
      if(resetClosed){wkClosed=curioClosed=false;}
      ResetNpcConversation();
      if(npcWaykeeper)npcWaykeeper.SetConversation(false);
      if(npcCurio)npcCurio.SetConversation(false);
      if(Waykeeper.I)Waykeeper.I.SetConversation(false);
      if(Curio.I)Curio.I.SetConversation(false);
      if(wasActive){npcWaitForRelease |= GameInput.LMB;clicked=false;ConsumeNpcTouch();}
    }

    /// <summary>
    /// Draws a back button whose arrow is two five-step diagonals meeting at a left-pointing tip,
    /// plus a shaft. Returns true, consuming the click, once per left click inside the rect while
    /// the conversation is interactable.
    /// </summary>
    bool DrawNpcTravelBack(Rect rect){
      bool hover=rect.Contains(mouse);
      DrawNpcConversationFrame(rect,hover?Art.Hex("24354b"):Art.Hex("122233"));
      Color ink=Art.Hex("f2e9cc"); float left=rect.center.x-36,top=rect.y+4;
      for(int i=0;i<5;i++){
        NpcConversationRect(new Rect(left+17+i*4,top+27-i*4,5,5),ink);
        NpcConversationRect(new Rect(left+17+i*4,top+27+i*4,5,5),ink);
      }
      NpcConversationRect(new Rect(left+22,top+27,33,5),ink);
      NpcConversationText(new Rect(rect.x+5,rect.yMax-24,rect.width-10,18),"BACK",13,ink,TextAnchor.MiddleCenter);
      if(!NpcConversationCanInteract || !hover || !clicked || clickButton!=0)return false;
      clicked=false;Sfx.Play("ui",.5f,.08f);return true;
    }
    /// <summary>
    /// Returns true while the conversation or service panel is shown; otherwise it returns whether
    /// the pointer is over the prompt bubble.
    /// </summary>
    bool DrawNpcInteractions(Player p){
      npcVisible=wkVisible=curioVisible=false;
      // A replaced Waykeeper or Curio instance wipes all state, dismissals included, before the
      // new references are cached.
      if(npcWaykeeper != Waykeeper.I || npcCurio != Curio.I){ResetNpcInteractionImmediately(true);npcWaykeeper=Waykeeper.I;npcCurio=Curio.I;}
      float wkDist = Waykeeper.I ? Vector3.Distance(p.Pos, Waykeeper.I.transform.position) : float.PositiveInfinity;
      float curioDist = Curio.I ? Vector3.Distance(p.Pos, Curio.I.transform.position) : float.PositiveInfinity;
      // Range has hysteresis. Talking needs 3.4 units for the Waykeeper and 3 for the Curio, but a
      // dismissal, along with the Waykeeper's page, selection and scroll, resets only beyond 4.5
      // and 4 units. A missing NPC counts as infinitely far.
      if(wkDist>4.5f){wkClosed=false; wkPage=wkSelected=-1; wkScroll=Vector2.zero;}
      if(curioDist>4f)curioClosed=false;
      if(p.dead || Game.Traveling || (npcActive==0 && wkDist>3.4f) || (npcActive==1 && curioDist>3f))ResetNpcInteractionImmediately();
      if(NpcPanelsCovered || p.dead || Game.Traveling){ResetNpcInteractionImmediately();HideNpcPromptNow();return false;}
      AdvanceNpcFade();
      if(npcActive<0){
        bool inWK=wkDist<=3.4f,inCurio=curioDist<=3f;
        // The Waykeeper wins when both are in range and it is no farther: at 2 and 2.5 units it is
        // picked, and at 3 and 2 the Curio is.
        int near=inWK&&(!inCurio||wkDist<=curioDist)?0:inCurio?1:-1;
        bool dismissed=near==0?wkClosed:near==1&&curioClosed;
        bool quiet=vipOpen||VipNewsInputBlocking||PauseInputBlocking||Keybinds.Capturing!=null||(ArtAssets.ValidationMode&&dismissed);
        bool act=DrawNpcPrompt(p,near,quiet,out bool hover);
        // A press is queued for 0.6 seconds instead of acting at once; validation mode queues any
        // undismissed NPC in range by itself.
        if((act||(ArtAssets.ValidationMode&&near>=0&&!dismissed))&&!quiet){
          npcTalkQueued=near;npcTalkQueuedUntil=Time.unscaledTime+.6f;
        }
        // The queue is dropped when the nearest NPC changes, input goes quiet, or the 0.6 seconds
        // pass.
        if(npcTalkQueued>=0&&(npcTalkQueued!=near||quiet||Time.unscaledTime>npcTalkQueuedUntil))npcTalkQueued=-1;
        // A queued talk waits until the player is Free or Recovering, so a press made during
        // another action still opens the conversation if that action ends within the window.
        bool handFree=p.state==Player.State.Free||p.state==Player.State.Recover;
        if(npcTalkQueued<0||!handFree){
          if(Waykeeper.I)Waykeeper.I.SetConversation(false);
          if(Curio.I)Curio.I.SetConversation(false);
          return hover;
        }
        npcActive=npcTalkQueued;
        HideNpcPromptNow();
        if(npcActive==0)wkClosed=false;else curioClosed=false;
        npcServices=false;
        BeginNpcConversation(npcActive==0);
        StartNpcFadeIn();
        clicked=false;ConsumeNpcTouch();
      }
      npcVisible=true;
      if(Waykeeper.I)Waykeeper.I.SetConversation(npcActive==0);
      if(Curio.I)Curio.I.SetConversation(npcActive==1);
      // Clicks that arrive before the fade-in completes are discarded, so buttons drawn at low
      // opacity cannot fire.
      if(!NpcConversationCanInteract)clicked=false;
      if(!npcServices){
        NpcTalkAction action=DrawNpcConversation(p,npcActive==0);
        if(action==NpcTalkAction.Close)DismissNpcInteraction();
        else if(action==NpcTalkAction.Travel||action==NpcTalkAction.Gamble||action==NpcTalkAction.Reforge){
          // Reforge maps to tab 1 and travel or gamble to tab 0; AdvanceNpcFade applies the tab
          // only for the Curio.
          npcFadeServiceTab=action==NpcTalkAction.Reforge?1:0;
          RequestNpcFadeOut(NpcFadeTarget.Services);
        }
      } else {
        // Daily-run state is sampled before DrawWaystone, so a run that starts during it closes
        // the panel while one already running does not.
        if(npcActive==0){bool questLimit=Rift.DailyRunning;DrawWaystone(p);if(wkClosed || Game.Traveling || (!questLimit&&Rift.DailyRunning))DismissNpcInteraction();}
        else { curioVisible=true; DrawCurio(p); if(curioClosed)DismissNpcInteraction(); }
      }
      return true;
    }
    /// <summary>
    /// True when the prompt was set this frame or the previous one, no conversation is open and
    /// touch controls are off, so E belongs to the prompt.
    /// </summary>
    public static bool NpcPromptClaimsKey=>I&&I.npcPrompt>=0&&I.npcActive<0&&I.npcPromptFrame>=Time.frameCount-1&&!TouchControls.Active;
    /// <summary>
    /// While shown, alpha is a 0.16-second smoothstep from npcPromptOnAt. After hiding, it eases
    /// down over NpcPromptOutTime from the alpha it had at that moment.
    /// </summary>
    float NpcPromptAlpha {get{float t=Time.unscaledTime;if(npcPrompt>=0)return Smooth01((t-npcPromptOnAt)/.16f);return npcPromptOffFrom*(1-Smooth01((t-npcPromptOffAt)/NpcPromptOutTime));}}
    static float Smooth01(float t){t=Mathf.Clamp01(t);return t*t*(3-2*t);}
    /// <summary>
    /// The fade-in clock restarts only when the prompt switches NPC, and the fade-out captures
    /// alpha only on the edge from shown to hidden. npcPromptWho keeps the last NPC so the bubble
    /// can keep fading out over it.
    /// </summary>
    void SetNpcPrompt(int who){
      if(who>=0&&npcPrompt!=who)npcPromptOnAt=Time.unscaledTime;
      if(who<0&&npcPrompt>=0){npcPromptOffFrom=NpcPromptAlpha;npcPromptOffAt=Time.unscaledTime;}
      npcPrompt=who;npcPromptFrame=Time.frameCount;if(who>=0)npcPromptWho=who;
    }
    /// <summary>
    /// An npcPromptOffFrom of 0 makes the alpha 0 at once; any queued talk is dropped too.
    /// </summary>
    void HideNpcPromptNow(){npcPrompt=-1;npcPromptOffFrom=0;npcTalkQueued=-1;npcPromptFrame=Time.frameCount;}
    // A little chat bubble with an E cap hangs over the townsperson in
    // conversation range, so the talking is in the world and not on a list.
    bool DrawNpcPrompt(Player p, int near, bool quiet, out bool hover){
      hover=false;
      // hold is read before SetNpcPrompt updates the fields, so E counts only if this NPC's prompt
      // was already up on the current or previous frame.
      bool hold=near>=0 && npcPrompt==near && npcPromptFrame>=Time.frameCount-1;
      SetNpcPrompt(quiet?-1:near);
      if(quiet)near=-1;
      // While hiding, the last NPC's bubble still draws at the fading alpha, but near is -1, so it
      // cannot be pressed.
      int who=near>=0?near:npcPromptWho; float alpha=NpcPromptAlpha;
      if(who<0||alpha<=.01f)return false;
      Transform w=who==0?(Waykeeper.I?Waykeeper.I.transform:null):(Curio.I?Curio.I.transform:null);
      if(!w)return false;
      if(near>=0&&!npcTalkTipped){npcTalkTipped=true;Tip("npc_talk","Talk to the townsfolk",TouchControls.Active?"Tap the speech bubble over Ilsa or Orrin to talk to them.":"When a speech bubble appears over Ilsa or Orrin, press "+Keybinds.Label(GameInput.K.E)+" to talk to them.","c8b2f4");}
      // On desktop with the speech HUD part off, nothing is drawn and only E can start a talk.
      if(!Show12(HudPart12.Speech)&&!TouchControls.Active){bool key=near>=0&&hold&&GameInput.Down(GameInput.K.E);if(key)Sfx.Play("ui",.5f,.08f);return key;}
      Small();bool pressed=false;
      Vector2 p2=ToGUI(w.position+Vector3.up*(who==0?3.6f:3.2f));
      if(p2.x>-500){
        // S is the size of a bubble pixel in device pixels: screen height over 320, or over 200 on
        // touch, rounded and at least 2. u converts one bubble pixel to GUI units. At 1080 pixels
        // S is round(3.375)=3 on desktop and round(5.4)=5 on touch.
        float S=Mathf.Max(2,Mathf.Round(Screen.height/(TouchControls.Active?200f:320f))), u=S/ui;
        // The bubble bobs up to two pixels and sits up to six lower as alpha falls, so it rises
        // while fading in.
        float now=Time.unscaledTime, bob=Mathf.Round(Mathf.Sin(now*2)*2), drop=(1-alpha)*6;
        float bx=NpcSnap(p2.x-7.5f*u), by=NpcSnap(p2.y-50+bob+drop-15*u);
        string cap=TouchControls.Active?"TAP":Keybinds.Label(GameInput.K.E);
        // The label scales in whole steps with the bubble, and the cap is never
        // narrower than 8 bubble pixels.
        float labelPx=Mathf.Max(1,Mathf.Round(S*.67f))/ui,capW=Mathf.Max(8*u,PixelFont.Width(cap,labelPx)+6*u),capH=9*u;
        Rect capRect=new Rect(bx+20*u-capW+3*u,by+6*u,capW,capH), bubble=new Rect(bx,by,20*u,15*u);
        Rect box=UnityEngine.Rect.MinMaxRect(bubble.xMin,bubble.yMin,Mathf.Max(bubble.xMax,capRect.xMax),Mathf.Max(bubble.yMax,capRect.yMax));
        if(TouchControls.Active){
          // On touch the hit box is padded evenly to at least 44 units in each dimension.
          float extraW=Mathf.Max(0,44-box.width)*.5f,extraH=Mathf.Max(0,44-box.height)*.5f;
          box=new Rect(box.x-extraW,box.y-extraH,box.width+extraW*2,box.height+extraH*2);
          if(near>=0)Block(box);
        }
        hover=near>=0&&box.Contains(mouse);
        if(near>=0&&hover&&clicked&&clickButton==0){pressed=true;clicked=false;}
        if(near>=0&&hold&&!TouchControls.Active&&GameInput.Down(GameInput.K.E))pressed=true;
        if(pressed)Sfx.Play("ui",.5f,.08f);
        DrawNpcPromptBalloon(bx,by,u,20,12,alpha,hover,now);
        DrawNpcPromptKey(capRect,cap,labelPx,u,alpha,hover);
      }
      Big(1080f);return pressed;
    }
    // Pixel-corner bubble drawn as three stacked shapes (dark backing, light
    // rim, dark face) with a tapering tail below, so it reads as a speech
    // bubble at its real size.
    void DrawNpcPromptBalloon(float bx,float by,float u,int w,int h,float a,bool hover,float now){
      Color backing=NpcA(Art.Hex("0d0a1c"),a);
      Color parchment=NpcA(hover?Art.Hex("e2d2ff"):Art.Hex("bfa4f2"),a);
      Color graphite=NpcA(hover?Art.Hex("4c348e"):Art.Hex("3b2870"),a);
      NpcPromptShape(bx,by,u,w,h,0,backing);NpcPromptTail(bx,by,u,h,0,backing);
      NpcPromptShape(bx,by,u,w,h,1,parchment);NpcPromptTail(bx,by,u,h,1,parchment);
      NpcPromptShape(bx,by,u,w,h,2,graphite);NpcPromptTail(bx,by,u,h,2,graphite);
      Rect(new Rect(bx+3*u,by+2*u,(w-6)*u,u),NpcA(hover?Art.Hex("6a52b4"):Art.Hex("5a43a0"),a));
      Rect(new Rect(bx+3*u,by+(h-3)*u,(w-6)*u,u),NpcA(Art.Hex("2a1c52"),a));
      // Typing ellipsis: the dots light up one by one, then restart; the newest
      // one hops briefly.
      float cyc=Mathf.Max(0,now-npcPromptOnAt);
      // beats counts the lit dots, cycling 1, 2, 3 each NpcPromptDotStep from the moment the
      // prompt appeared. lift holds for the first 0.1 seconds of each step.
      int beats=(int)(cyc/NpcPromptDotStep)%3+1;bool lift=cyc%NpcPromptDotStep<.1f;
      for(int d=0;d<3;d++){
        float dx=bx+(5+d*4)*u, dy=by+5*u;
        if(d<beats){
          if(lift&&d==beats-1)dy-=u;
          Rect(new Rect(dx,dy+u,2*u,u),NpcA(Art.Hex("c9b49a"),a));Rect(new Rect(dx,dy,2*u,u),NpcA(Art.Hex("fbf4e4"),a));
        } else Rect(new Rect(dx,dy,2*u,2*u),NpcA(Art.Hex("5d479c"),a));
      }
    }
    // Fill a rounded rect inset by the given pixels; the outer one gets a wider corner cut.
    void NpcPromptShape(float bx,float by,float u,int w,int h,int inset,Color c){
      float x=bx+inset*u,y=by+inset*u,W=(w-inset*2)*u,H=(h-inset*2)*u;
      // Draws r+1 overlapping rects, each narrowed by (r-i) pixels per side and shortened by i per
      // side; together they form a rect with stepped corners.
      for(int r=inset==0?2:1,i=0;i<=r;i++)Rect(new Rect(x+(r-i)*u,y+i*u,W-(r-i)*2*u,H-i*2*u),c);
    }
    // Tapering pixel tail: rung widths per layer; 0 draws nothing.
    void NpcPromptTail(float bx,float by,float u,int h,int layer,Color c){
      int[][]rungs=new[]{new[]{0,0,3},new[]{0,5,3},new[]{5,3,1},new[]{3,1,0},new[]{1,0,0}};
      // Row r sits at h-2+r, centered on bubble x 7.5. By layer the widths are 0,0,5,3,1 for the
      // backing, 0,5,3,1,0 for the rim and 3,3,1,0,0 for the face, so each layer ends a row above
      // the one behind it and the tail keeps an outline.
      for(int r=0;r<rungs.Length;r++){int rw=rungs[r][layer];if(rw>0)Rect(new Rect(bx+(7.5f-rw*.5f)*u,by+(h-2+r)*u,rw*u,u),c);}
    }
    // Key cap: dark border, light face with a shaded bottom row and a faint top highlight.
    void DrawNpcPromptKey(Rect cap,string key,float px,float u,float a,bool hover){
      Rect(cap,NpcA(Art.Hex("0d0a1c"),a));
      Rect inner=new Rect(cap.x+u,cap.y+u,cap.width-2*u,cap.height-2*u);
      Rect(inner,NpcA(hover?Art.Hex("fff7df"):Art.Hex("f2e9cc"),a));
      Rect(new Rect(inner.x,inner.yMax-u,inner.width,u),NpcA(Art.Hex("b59b73"),a));
      // 1/ui GUI units is one device pixel, so the highlight is a single device pixel tall.
      Rect(new Rect(inner.x,inner.y,inner.width,1/ui),NpcA(Color.white,a*.6f));
      // The label is centered in the face above the shaded bottom row, treating the text as seven
      // label pixels tall.
      PixelFont.Draw(NpcSnap(inner.center.x),NpcSnap(inner.y+(inner.height-u-7*px)*.5f),key,px,NpcA(Art.Hex("1d1630"),a),true);
    }
    // Colors go to linear space when the project renders linear; alpha is scaled.
    static Color NpcA(Color c,float a){if(QualitySettings.activeColorSpace==ColorSpace.Linear)c=c.linear;c.a*=a;return c;}
    // Snap to whole device pixels so the bubble edges stay crisp, not smeared.
    float NpcSnap(float v){return Mathf.Round(v*ui)/ui;}
    static bool JourneyFocus=>Onboarding.Active&&!Onboarding.Finished&&!Onboarding.Folded;
    // Swiftshader/llvmpipe = no GPU acceleration, so the game runs slowly.
    // Checked once.
    static void SoftwareGpuTip(){
      if(gpuChecked)return; gpuChecked=true;
      // Name and vendor are joined and lower-cased, so each substring check can match either field
      // in any casing.
      string gd=(SystemInfo.graphicsDeviceName+" "+SystemInfo.graphicsDeviceVendor).ToLowerInvariant();
      if(gd.Contains("swiftshader")||gd.Contains("llvmpipe")||gd.Contains("softpipe")||gd.Contains("basic render")||gd.Contains("warp"))
        Tip("softgpu","Graphics acceleration is off","Your browser is drawing the game without the graphics card, so it runs slowly. In Chrome: Settings > System > turn on \"Use graphics acceleration when available\" and restart the browser.","ff9a5a");
    }

    // The tutorial: a few steps, each with the exact thing to do.
    void DrawOnboarding(Player p){
      if(Game.Trial){regionHudOnboardingRectPixels=default;return;}
      // OnGUI runs several events per frame; the tutorial ticks and the GPU check runs only on the
      // first Repaint of each frame.
      if(Event.current.type==EventType.Repaint && obFrame!=Time.frameCount){obFrame=Time.frameCount;Onboarding.Tick(p);SoftwareGpuTip();}
      DrawObCine();
      DrawObFlyers(p);
      // Cinematics and flyers draw before this gate, so they show even when the missions HUD part
      // is hidden.
      if(!Show12(HudPart12.Missions))return;
      if(!Onboarding.Active||Onboarding.Finished||p.dead||Game.Traveling||QaClean)return;
      if(invOpen||mapOpen||Game.Paused)return;
      if(TouchControls.Active&&TouchControls.PanelOpen)return;
      var s=Onboarding.Current;
      if(s==null&&!Onboarding.AwaitChest)return;
      // While waiting on a chest, the chest's chapter clamped to 0..3 and its rarity color replace
      // the current step's chapter and color.
      int chapter=Onboarding.AwaitChest?Mathf.Clamp(Onboarding.ChestChapter,0,3):s.chapter;
      Color col=Onboarding.AwaitChest?Loot.RarityColor(Onboarding.ChestRarity[chapter]):Onboarding.ChapterColor[chapter];
      // The pointer shows only while the card is expanded; the card itself draws either way.
      if(!Onboarding.Folded){
        DrawObPointer(p,col);
      }
      DrawObCard(p,s,chapter);
    }
  }
}
