/*
 * Draws the VIP aura tab in a desktop layout and a compact scrolling layout, along with the
 * inventory aura slot and its tooltip, and decides whether the aura entry news may run. Phase,
 * status line and action button all come from VipAuraAccount05.Current, which counts as known only
 * when the account is Fresh and has no Error. The slot and tooltip share hover flags, an anchor
 * point, the tooltip's last pixel rect and frame stamps from one frame to the next.
 * BeginAuraNewsCycle05 combines account state, a fixed clock window for guests, and entitlements
 * into auraEntryPolicy05, and StopAuraEntryNews05 clears the news fields it sets.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Globalization;
using UnityEngine.Networking;

namespace Jalsafen {
public partial class Hud : MonoBehaviour {
    /// <summary>
    /// Draws one of the three example chips. It is highlighted when its index equals
    /// vipAuraExample, and clicking it makes it the selected example. The orb art is 64 wide when
    /// the chip is at least 80 tall and 36 otherwise.
    /// </summary>
    void VipAuraCompactSelector(Rect r,int example) {
        bool sel=vipAuraExample==example;
        VR(r,sel?new Color(.20f,.10f,.38f,.95f):Art.Hex("151a33")); VF(r,sel?VGold:Art.Hex("49445f"),1); VipCornerAccents04(r,sel?VGold:new Color(VLilac.r,VLilac.g,VLilac.b,.45f));
        float orb=r.height>=80f?64:36;
        // The stage is drawn only when it overlaps the scroll clip, so chips scrolled out of view
        // do not render their art.
        Rect art=new Rect(r.x+4,r.y+4,orb,r.height-8); if(VipAuraStageVisible(art))VipAuraStage(art,VipAuraExampleGold(example),false);
        // The kill count uses N0 formatting with the pt-BR or en-US culture, so 20000 reads
        // "20.000" or "20,000".
        VipText(new Rect(r.x+orb+12,r.center.y-22,r.width-orb-16,22),Loc.Raw(VipAuraExampleKills[example].ToString("N0",CultureInfo.GetCultureInfo(Loc.Pt?"pt-BR":"en-US"))),16,VIvory,false,TextAnchor.MiddleCenter,false,true);
        // The localized "{0} kills" template has its placeholder removed and is trimmed, which
        // leaves only the word to print under the number.
        VipText(new Rect(r.x+orb+12,r.center.y+4,r.width-orb-16,18),Loc.Raw(Loc.T("{0} kills").Replace("{0}","").Trim()),12,VMuted,false,TextAnchor.MiddleCenter,false,false);
        if(VipClick(r)) vipAuraExample=example;
    }
    /// <summary>
    /// Shows the account's gold only while the account is Fresh; otherwise the stage is drawn with
    /// 0.
    /// </summary>
    void VipAuraShowcase(Rect r) {
        if(!VipAuraStageVisible(r)) return;
        VipAuraStage(r,VipAuraAccount05.Fresh?VipAuraAccount05.Gold:0f,true);
    }
    /// <summary>
    /// Shifts the rect by vipDrawOffset into clip space before testing overlap. Outside a scroll
    /// view it always counts as visible.
    /// </summary>
    bool VipAuraStageVisible(Rect r) { Rect vis=r; vis.position+=vipDrawOffset; return !vipInsideScroll||vipClip.Overlaps(vis); }
    void VipAuraFact(Rect r,string icon,string text,bool compact) {
        VipIcon(new Rect(r.x+16,r.center.y-12,24,24),icon,false);
        VipText(new Rect(r.x+56,r.y+6,r.width-72,r.height-12),text,compact?14:16,VIvory,false,TextAnchor.MiddleLeft,true,false);
    }
    void VipAuraFacts(Rect r,bool compact) {
        // Splits the panel into a 2x2 grid, with faint divider lines at half width and half
        // height, inset 12 px from the edges.
        VR(r,Art.Hex("131a2e")); VF(r,Art.Hex("49445f"),1); float hw=r.width*.5f,hh=r.height*.5f;
        VR(new Rect(r.x+hw,r.y+12,1,r.height-24),new Color(.64f,.54f,.85f,.25f)); VR(new Rect(r.x+12,r.y+hh,r.width-24,1),new Color(.64f,.54f,.85f,.25f));
        var phase=VipAuraCurrentPhase08();
        // The first cell's text depends on the campaign phase; Unknown falls through to the
        // neutral campaign line.
        VipAuraFact(new Rect(r.x,r.y,hw,hh),"flame",phase==AuraCampaignPhase08.Closed?"Appearance locked on January 3.":phase==AuraCampaignPhase08.Active?"Evolve until January 3.":"Campaign: through January 3, 2027",compact);
        VipAuraFact(new Rect(r.x+hw,r.y,hw,hh),"crown","20,000 kills: full gold",compact);
        VipAuraFact(new Rect(r.x,r.y+hh,hw,hh),"burst","Combos intensify the ethereal glow.",compact);
        VipAuraFact(new Rect(r.x+hw,r.y+hh,hw,hh),"rune","Equippable. Cannot be dropped.",compact);
    }
    void VipAuraTab() {
        // The index is clamped to 0..2 because exactly three example cards are drawn and
        // VipAuraExampleKills is indexed with it.
        VipAuraViewOpened05(); vipAuraExample=Mathf.Clamp(vipAuraExample,0,2);
        var pan=R(92,180,480,VipPlanDesktopHeight);VipCard(pan,false,0);VipAuraShowcase(Inset03(pan,16,16));
        VipText(R(596,180,984,40),"VIP AURA",28,VIvory,true,TextAnchor.MiddleCenter,false,false);VipText(R(596,224,984,24),VipAuraStatusLine05(false),18,VLilac,false,TextAnchor.MiddleCenter,false,false);
        for(int i=0;i<3;i++) VipAuraExampleCard(R(596+i*336,272,312,296),i,false);
        VipAuraFacts(R(596,592,984,92),false); ClassSelectionArt03.DrawPanel(R(92,708,1488,104),true);
        VipIcon(R(116,744,32,32),"rune",false);var selectedPhase=VipAuraCurrentPhase08();VipText(R(164,728,384,64),VipAuraDeadline08(selectedPhase),20,Art.Hex("5a1d9a"),false,TextAnchor.MiddleLeft,true,true); VR(R(584,728,1,64),Art.Hex("b39a72"));
        // The permanence text uses the same "known" condition as the phase, so an owner sees the
        // phase-specific wording only once the data is fresh and error-free.
        VipText(R(620,736,656,48),VipAuraPermanenceFor10(VipAuraAccount05.Current,VipAuraAccount05.Fresh&&string.IsNullOrEmpty(VipAuraAccount05.Error),selectedPhase),18,VInk,false,TextAnchor.MiddleLeft,true,false);VipAuraChooseVip(R(1300,738,256,44));
        ClassSelectionArt03.DrawCrystal(R(108,832,16,24),1);VipText(R(140,828,1416,28),"90 accumulated VIP days: the Soulreaper forever.",16,VIvory,false,TextAnchor.MiddleLeft,false,false);
    }
    /// <summary>
    /// Stacks the layout for small screens: showcase on the left, title and chips on the right,
    /// then facts, then the deadline notice. All heights are computed before VipBeginScroll so the
    /// scroll extent matches the drawn content. Example: an area 300 tall gives showcaseHeight
    /// clamp(292,160,220)=220, rightY=236 and noticeY=236+136+16=388.
    /// </summary>
    void VipCompactAura(Rect viewport) {
        VipAuraViewOpened05(); vipAuraExample=Mathf.Clamp(vipAuraExample,0,2);
        // Reserves 68 px at the bottom for the choose-VIP button, which is drawn outside the
        // scroll view, and keeps at least 80 px of area.
        Rect area=new Rect(viewport.x,viewport.y,viewport.width,Mathf.Max(80,viewport.height-68));
        float contentWidth=Mathf.Max(180,area.width-18),gap=16,showcaseHeight=Mathf.Clamp(area.height-8,160,220),left=Mathf.Clamp(contentWidth*.30f,160,232);
        float rightY=showcaseHeight+gap,factsHeight=136;
        string permanenceText=VipAuraPermanenceFor10(VipAuraAccount05.Current,VipAuraAccount05.Fresh&&string.IsNullOrEmpty(VipAuraAccount05.Error),VipAuraCurrentPhase08());
        // The notice grows with the measured permanence text plus 76 px for its heading and
        // padding, and never drops below UxSdTextMin.
        float deadlineHeight=Mathf.Max(UxSdTextMin,VipCompactHeight(permanenceText,contentWidth-32,15)+76),noticeY=rightY+factsHeight+gap,contentHeight=noticeY+deadlineHeight+gap;
        // The extra UxTabsButtonH leaves room for the footer line, which is drawn at
        // contentHeight, beneath the computed content.
        VipBeginScroll(area,contentHeight+UxTabsButtonH);
        var pan=new Rect(0,0,left,showcaseHeight);VipCard(pan,false,0);VipAuraShowcase(Inset03(pan,8,8));
        float rightX=left+gap,rightWidth=contentWidth-rightX;
        VipText(new Rect(rightX,0,rightWidth,28),"VIP AURA",20,VIvory,true,TextAnchor.MiddleLeft,false,false);
        VipText(new Rect(rightX,32,rightWidth,20),VipAuraStatusLine05(true),14,VLilac,false,TextAnchor.MiddleLeft,false,false);
        var phase=VipAuraCurrentPhase08();float chipWidth=(rightWidth-16)/3,chipHeight=Mathf.Clamp(area.height-72,UxCdBar,128);
        for(int i=0;i<3;i++) VipAuraCompactSelector(new Rect(rightX+i*(chipWidth+8),60,chipWidth,chipHeight),i);
        VipAuraFacts(new Rect(0,rightY,contentWidth,factsHeight),true);
        var notice=new Rect(0,noticeY,contentWidth,deadlineHeight);ClassSelectionArt03.DrawPanel(notice,true);
        VipText(new Rect(16,notice.y+UxSdSep,contentWidth-32,28),VipAuraDeadline08(phase),16,Art.Hex("5a1d9a"),false,TextAnchor.MiddleLeft,true,true);VipText(new Rect(16,notice.y+UxTabsButtonH,contentWidth-32,notice.height-68),permanenceText,UxDeskReadPx,VInk,false,TextAnchor.UpperLeft,true,false);
        ClassSelectionArt03.DrawCrystal(new Rect(8,contentHeight+8,16,24),1);VipText(new Rect(36,contentHeight,contentWidth-44,44),"90 accumulated VIP days: the Soulreaper forever.",14,VIvory,false,TextAnchor.MiddleLeft,true,false);
        // The button is drawn after VipEndScroll in viewport coordinates, so it stays fixed while
        // the content scrolls.
        VipEndScroll();VipAuraChooseVip(new Rect(viewport.xMax-236,viewport.yMax-50,224,44));
    }
    enum AuraCampaignPhase08 { Unknown, Active, Closed }
    /// <summary>
    /// Returns Unknown when data is not known, the state is missing, or either timestamp is not
    /// positive. A frozen state is Closed even before locksAtMs. Example: serverNowMs=100,
    /// locksAtMs=200 and not frozen gives Active; with serverNowMs=200 it gives Closed.
    /// </summary>
    static AuraCampaignPhase08 VipAuraCampaignPhase08(VipAuraAccount05.State state,bool known) {
        if(!known||state==null||state.serverNowMs<=0||state.locksAtMs<=0) return AuraCampaignPhase08.Unknown;
        return !state.frozen&&state.serverNowMs<state.locksAtMs?AuraCampaignPhase08.Active:AuraCampaignPhase08.Closed;
    }
    AuraCampaignPhase08 VipAuraCurrentPhase08() {
        return VipAuraCampaignPhase08(VipAuraAccount05.Current,VipAuraAccount05.Fresh&&string.IsNullOrEmpty(VipAuraAccount05.Error));
    }
    /// <summary>
    /// Maps the account's acquisition reason to a status sentence. Unknown data and any
    /// unrecognized reason both fall back to the verifying text.
    /// </summary>
    static string VipAuraAcquisitionLine10(VipAuraAccount05.State state,bool known) {
        if(!known||state==null) return "Campaign details are being verified.";
        string reason=VipAuraAccount05.AcquisitionReason(state);
        if(reason=="free_trial") return "Free 3-day VIP does not include the aura.";
        if(reason=="eligible") return "Your aura is being synchronized.";
        if(reason=="vip_required") return "Paid VIP includes the campaign aura.";
        if(reason=="not_started") return "The aura campaign has not started.";
        if(reason=="closed") return "Campaign ended.";
        return "Campaign details are being verified.";
    }
    /// <summary>
    /// Returns true for owners, or when the reason is vip_required or eligible; unknown data never
    /// qualifies.
    /// </summary>
    static bool VipAuraCanAdvertise10(VipAuraAccount05.State state,bool known) {
        if(!known||state==null) return false;
        if(state.owned) return true;
        string reason=VipAuraAccount05.AcquisitionReason(state);
        return reason=="vip_required"||reason=="eligible";
    }
    /// <summary>
    /// Only a known owner gets the phase-specific wording; everyone else sees the generic
    /// permanence sentence.
    /// </summary>
    static string VipAuraPermanenceFor10(VipAuraAccount05.State state,bool known,AuraCampaignPhase08 phase) {
        return known&&state!=null&&state.owned?VipAuraPermanence08(phase):"Appearance earned during the campaign remains usable afterward, even without VIP.";
    }
    static string VipAuraDeadline08(AuraCampaignPhase08 phase) {
        if(phase==AuraCampaignPhase08.Closed) return "Campaign ended January 3, 2027";
        return phase==AuraCampaignPhase08.Active?"Campaign ends January 3, 2027":"Campaign: through January 3, 2027";
    }
    static string VipAuraPermanence08(AuraCampaignPhase08 phase) {
        if(phase==AuraCampaignPhase08.Closed) return "Earned appearances are permanent and remain usable without VIP.";
        return phase==AuraCampaignPhase08.Active?"Your earned appearance becomes permanent on January 3. Keep using it afterward, even without VIP.":"Appearance earned during the campaign remains usable afterward, even without VIP.";
    }
    static string VipAuraAccountCopy08(AuraCampaignPhase08 phase) {
        return phase==AuraCampaignPhase08.Closed?"Your campaign appearance is shared by your account.":"Campaign kills are shared by your account.";
    }
    static string VipAuraStoreMessage08(AuraCampaignPhase08 phase) {
        return phase==AuraCampaignPhase08.Closed?"Campaign ended January 3, 2027":phase==AuraCampaignPhase08.Active?"Earn your colors in battle.":"Campaign details are being verified.";
    }
    /// <summary>
    /// IMGUI draws every frame, so drawing on consecutive frames counts as a single view.
    /// ViewOpened fires only after a gap of more than one frame: a last draw at frame 100
    /// suppresses it at frame 101 but not at frame 105.
    /// </summary>
    void VipAuraViewOpened05() {
        if(Time.frameCount-auraTabFrame05>1) VipAuraAccount05.ViewOpened();
        auraTabFrame05=Time.frameCount;
    }
    /// <summary>
    /// The checks run in order of priority: sign-in, then error text, then freshness, then
    /// ownership. The kill counter appears only for owners.
    /// </summary>
    string VipAuraStatusLine05(bool compact=false) {
        if(!Online.SignedIn) return "Sign in to view your aura.";
        if(!string.IsNullOrEmpty(VipAuraAccount05.Error)) return VipAuraAccount05.Error;
        var state=VipAuraAccount05.Current; if(!VipAuraAccount05.Fresh||state==null) return "Synchronizing aura...";
        var phase=VipAuraCampaignPhase08(state,true);
        if(!state.owned) {
            // An account that never acquired the aura gets the acquisition reason unless the
            // campaign is Closed. A nonzero acquiredAtMs without ownership is reported as
            // unavailable.
            if(state.acquiredAtMs<=0) return phase!=AuraCampaignPhase08.Closed?VipAuraAcquisitionLine10(state,true):"Campaign ended.";
            return "Your aura is currently unavailable.";
        }
        // The status is EQUIPPED, else UNEQUIPPED when it can be equipped, else unavailable when
        // frozen, else VIP REQUIRED. A frozen state also appends PERMANENT.
        string suffix=Loc.T(compact?"{0} / 20,000 kills":"{0} / 20,000 account kills"),status=Loc.T(state.equipped?"EQUIPPED":state.canEquip?"UNEQUIPPED":state.frozen?"Your aura is currently unavailable.":"VIP REQUIRED"),permanent=state.frozen?"  -  "+Loc.T("PERMANENT"):"";
        // Example in en-US: 12345 kills, equipped and not frozen give "12,345 / 20,000 account
        // kills  -  EQUIPPED" for the desktop template.
        return Loc.Raw(string.Format(suffix,state.accountKills.ToString("N0",CultureInfo.GetCultureInfo(Loc.Pt?"pt-BR":"en-US")))+"  -  "+status+permanent);
    }
    /// <summary>
    /// Returns false only when signed out, so the tooltip can draw its own fallback button. Every
    /// other path draws a button and returns true.
    /// </summary>
    bool VipAuraAccountAction05(Rect r) {
        if(!Online.SignedIn) return false;
        if(!string.IsNullOrEmpty(VipAuraAccount05.Error)) {
            // Action buttons that call Refresh or Equip are disabled while the account is Busy.
            if(VipButton(r,"RETRY",true,!VipAuraAccount05.Busy)) VipAuraAccount05.Refresh();
            return true;
        }
        var state=VipAuraAccount05.Current; if(!VipAuraAccount05.Fresh||state==null){VipButton(r,"SYNCHRONIZING",false,false);return true;}
        var phase=VipAuraCampaignPhase08(state,true);
        // Fresh data can still lack server timestamps; in that case a disabled SYNCHRONIZING
        // button is shown instead of acting on a guessed phase.
        if(phase==AuraCampaignPhase08.Unknown){VipButton(r,"SYNCHRONIZING",false,false);return true;}
        if(!state.owned) {
            // The aura was acquired but is not owned now, so the only action offered is a refresh.
            if(state.acquiredAtMs>0) {
                if(VipButton(r,"RETRY",true,!VipAuraAccount05.Busy)) VipAuraAccount05.Refresh();
            } else {
                if(phase==AuraCampaignPhase08.Closed) VipButton(r,"CAMPAIGN ENDED",false,false);
                else {
                    string reason=VipAuraAccount05.AcquisitionReason(state);
                    if(reason=="not_started") VipButton(r,"NOT STARTED",false,false);
                    else if(reason=="closed") VipButton(r,"CAMPAIGN ENDED",false,false);
                    else if(reason=="unverified"||reason=="eligible") {
                        // Both eligible and unverified trigger Refresh; only the label differs.
                        if(VipButton(r,reason=="eligible"?"SYNC AURA":"RETRY",true,!VipAuraAccount05.Busy)) VipAuraAccount05.Refresh();
                    } else if(VipButton(r,"VIEW VIP PLANS",true,true)) VipTab(0);
                }
            }
            return true;
        }
        // An owner who cannot equip gets a refresh after the campaign closes, and a route to the
        // VIP store while it runs.
        if(!state.canEquip) { if(phase==AuraCampaignPhase08.Closed) { if(VipButton(r,"RETRY",true,!VipAuraAccount05.Busy)) VipAuraAccount05.Refresh(); } else if(VipButton(r,"CHOOSE VIP",true,true)) VipTab(0); return true; }
        // Toggles the equipped state; the label reflects the current state.
        if(VipButton(r,state.equipped?"UNEQUIP":"EQUIP AURA",true,state.canEquip&&!VipAuraAccount05.Busy)) VipAuraAccount05.Equip(!state.equipped);
        return true;
    }
    void DrawVipAuraEquipment05(Player p,Rect panel,Event e) {
        // While invStats is shown, the slot is hidden and the hover and sticky flags are cleared
        // so the tooltip closes.
        if(invStats) { auraEquipmentHover05=auraEquipmentTip05=false; return; }
        Rect hit=VipAuraEquipmentHit05(panel),slot=new Rect(hit.x+24,hit.y+8,96,96); var state=VipAuraAccount05.Current;
        // The gold border and diamond mark require ownership, fresh error-free data and the
        // equipped flag all together.
        bool owned=state!=null&&state.owned,fresh=VipAuraAccount05.Fresh&&string.IsNullOrEmpty(VipAuraAccount05.Error),equipped=owned&&fresh&&state.equipped;
        Color support=owned?IC.violetHi:IC.slate,border=equipped?IC.goldHi:support;
        ChamferBox(slot,IC.slot,border,2);VipIcon(Inset03(slot,20,20),"flame",false);if(equipped)Diamond(slot.xMax-11,slot.y+11,5,IC.goldHi);PixelFont.Draw(hit.center.x,slot.yMax+10,"AURA",1.6f,border,true,true,true);
        // The anchor is stored after GUI.matrix is applied, because the tooltip is drawn under the
        // identity matrix.
        bool hover=hit.Contains(mouse);auraEquipmentHover05=hover;if(hover)auraTipAnchor05=GUI.matrix.MultiplyPoint(new Vector3(hit.xMax+8,hit.y,0));
        // A tap makes the tooltip sticky and consumes the event so nothing else reacts to it.
        if(hover&&LeftTap(e)){auraEquipmentTip05=true;e.Use();return;}
        // On touch, a press outside both the slot and the tooltip's last drawn rect closes the
        // sticky tooltip.
        if(TouchControls.Active&&e.type==EventType.MouseDown&&!hover&&!auraTipPixels05.Contains(GUI.matrix.MultiplyPoint(new Vector3(mouse.x,mouse.y,0))))auraEquipmentTip05=false;
    }
    /// <summary>
    /// The hit area is 144x144 at a fixed offset within the equipment panel; the 96 px slot sits
    /// inside it.
    /// </summary>
    static Rect VipAuraEquipmentHit05(Rect panel){return new Rect(panel.x+142,panel.y+UxStDeskH,144,144);}
    void DrawVipAuraTooltip05(Player p) {
        Vector2 pointer=GUI.matrix.MultiplyPoint(new Vector3(mouse.x,mouse.y,0));
        // Hovering the tooltip counts only if the tooltip was drawn within the last frame, so a
        // stale auraTipPixels05 cannot keep it open.
        bool cursorOver=Time.frameCount-auraTipFrame05<=1&&auraTipPixels05.Contains(pointer);
        // A touch device opens the tooltip only through the sticky tap. A pointer also opens it by
        // hovering either the slot or the tooltip.
        bool open=auraEquipmentTip05||(!TouchControls.Active&&(auraEquipmentHover05||cursorOver));
        // Once the tooltip closes, the dismissal made with X is cleared, so it hides the tooltip
        // only until the pointer leaves.
        if(!open)auraTipDismissed05=false;
        if(vipOpen||wardrobeOpen||invStats||auraTipDismissed05||!open)return;
        if(Time.frameCount-auraTipFrame05>1)VipAuraAccount05.ViewOpened();
        // Saves the matrix, the mouse position and the ui scale. The finally block restores them
        // so the caller's drawing is unaffected even if drawing throws.
        Matrix4x4 old=GUI.matrix;Vector2 oldMouse=mouse;float oldUi=ui;
        try{
            GUI.matrix=Matrix4x4.identity;ui=1;mouse=Event.current.mousePosition;VipAuraAccount05.State state=VipAuraAccount05.Current;
            bool fresh=VipAuraAccount05.Fresh&&string.IsNullOrEmpty(VipAuraAccount05.Error);
            var f=SafeFrame.Frame;float width=Mathf.Min(420,f.width-16),height=Mathf.Min(380,f.height-16);
            // On touch the tooltip is centered horizontally; otherwise it is clamped near the
            // anchor with an 8 px margin. Example: a frame 1000 wide with width 420 and anchor
            // x=900 gives x=1000-420-8=572.
            float x=TouchControls.Active?f.center.x-width*.5f:Mathf.Clamp(auraTipAnchor05.x,f.x+8,f.xMax-width-8),y=Mathf.Clamp(auraTipAnchor05.y,f.y+8,f.yMax-height-8);
            // The rect is saved for next frame's hover and dismissal tests. Mouse events inside it
            // stop hero dragging.
            Rect r=new Rect(x,y,width,height);auraTipPixels05=r;if(r.Contains(mouse)&&Event.current.isMouse)heroDragging=false;
            VR(r,Art.Hex("10172e"));VF(r,VLilac,1);VipCornerAccents04(r,VLilac);
            VipIcon(new Rect(r.x+16,r.y+12,24,24),"flame",false);VipText(new Rect(r.x+UxTabsButtonH,r.y+8,r.width-108,32),"VIP AURA",16,VIvory,true,TextAnchor.MiddleLeft,false,false);
            if(VipButton(new Rect(r.xMax-UxTabsButtonH,r.y+4,44,44),"X",false,true)){auraEquipmentTip05=auraEquipmentHover05=false;auraTipDismissed05=true;}
            var phase=VipAuraCurrentPhase08();
            string body=Loc.T(VipAuraStatusLine05(false))+"\n\n"+Loc.T(VipAuraAccountCopy08(phase))+"\n\n"+Loc.T(VipAuraPermanenceFor10(state,fresh,phase))+"\n\n"+Loc.T("Combos intensify the ethereal glow.")+"\n"+Loc.T("Equippable. Cannot be dropped.");
            // The body is measured at width minus UxTabsButtonH, which is narrower than the text
            // column.
            float pad=16,textWidth=width-pad*2,contentHeight=VipCompactHeight(Loc.Raw(body),width-UxTabsButtonH,14);
            float scrollTop=r.y+UxTabsButtonH,scrollHeight=height-UxSdTextMin;
            var viewport=new Rect(r.x+pad,scrollTop,textWidth,scrollHeight);
            // The content rect is at least as tall as the viewport, so short text does not produce
            // a scroll range.
            auraTipScroll05=GUI.BeginScrollView(viewport,auraTipScroll05,new Rect(0,0,viewport.width-16,Mathf.Max(viewport.height,contentHeight)));
            VipText(new Rect(0,0,viewport.width-16,contentHeight),Loc.Raw(body),14,VIvory,false,TextAnchor.UpperLeft,true,false);
            GUI.EndScrollView();
            var action=new Rect(r.x+pad,r.yMax-60,textWidth,44);
            // When the account action draws nothing (signed out), a VIEW AURA button opens VIP tab
            // 4, which VipCompactContent routes to the aura view.
            if(!VipAuraAccountAction05(action)&&VipButton(action,"VIEW AURA",true,true))OpenVip(4);
            // This frame stamp feeds cursorOver and the ViewOpened gap check on the next frame.
            auraTipFrame05=Time.frameCount;
            // Input over the tooltip is marked as UI, and clicks and scroll wheel events are
            // consumed; mouse moves still pass through.
            if(r.Contains(mouse)){MouseOverUI=true;if((Event.current.isMouse&&Event.current.type!=EventType.MouseMove)||Event.current.type==EventType.ScrollWheel)Event.current.Use();}
        }finally{GUI.matrix=old;mouse=oldMouse;ui=oldUi;}
    }
    /// <summary>
    /// Resets the policy's execution state when the subsystem registers, so it starts fresh even
    /// when domain reload is skipped in the editor.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetAuraEntryExecution05() {
        auraEntryPolicy05.ResetExecution();
    }
    /// <summary>
    /// Returns whether aura news mode may run. It records the current identity and stops the news
    /// when identity changes or the policy is not Ready.
    /// </summary>
    bool BeginAuraNewsCycle05() {
        if(VipNewsReviewActive) return true;
        // Signed-in status requires a non-empty token. A guest counts only when not signed in, so
        // one session is never both.
        bool signedIn=Online.SignedIn&&!string.IsNullOrEmpty(Online.Token), guest=Online.Guest&&!signedIn, hasIdentity=signedIn||guest;
        string token=signedIn?Online.Token:null;
        var state=VipAuraAccount05.Current;
        // Account data is treated as authoritative only when it is available, fresh, error-free
        // and present.
        bool authoritativeState=VipAuraAccount05.Available&&VipAuraAccount05.Fresh
            &&string.IsNullOrEmpty(VipAuraAccount05.Error)&&state!=null;
        bool hasEvidence=authoritativeState;
        string reason=hasEvidence?VipAuraAccount05.AcquisitionReason(state):"unverified";
        bool authoritativeClosed=authoritativeState&&(VipAuraCampaignPhase08(state,true)==AuraCampaignPhase08.Closed
            ||reason=="not_started"||reason=="closed");
        double nowMs=LodeWorld.Now()*1000d;
        bool clockKnown=!double.IsNaN(nowMs)&&!double.IsInfinity(nowMs);
        // True only while the world clock, in milliseconds, lies inside the fixed half-open window
        // given by these two constants.
        bool clockInCampaign=clockKnown&&nowMs>=1.793807176e12&&nowMs<1.7990316e12;
        // An unverified reason removes the evidence even when the state is authoritative.
        hasEvidence&=reason!="unverified";
        bool active=hasEvidence&&VipAuraCampaignPhase08(state,true)==AuraCampaignPhase08.Active
            &&reason!="not_started"&&reason!="closed";
        // Guests have no account state, so their evidence is a usable clock and activity is the
        // clock window.
        if(guest){ hasEvidence=clockKnown; active=clockInCampaign; }
        // Guests are treated as having known entitlements and never count as paid VIP.
        bool entitlementKnown=guest||Entitlements.Known;
        bool paidVip=!guest&&Entitlements.Vip;
        AuraEntryNewsPolicy05.Decision entry=auraEntryPolicy05.Evaluate(
            hasIdentity,entitlementKnown,paidVip,
            hasEvidence,active);
        // Identity matches when the guest flag is the same and, for signed-in users, the token
        // matches ordinally.
        bool sameIdentity=hasIdentity&&auraNewsHasIdentity05&&guest==auraNewsGuest05
            &&(guest||string.Equals(token,auraNewsToken05,System.StringComparison.Ordinal));
        // A presentation that is already visible or pending keeps running for the same non-paying
        // identity while the campaign still looks active and is not authoritatively closed.
        bool activePresentation=sameIdentity&&auraNewsMode05
            &&entitlementKnown&&!paidVip&&(authoritativeState?active:clockInCampaign)&&!authoritativeClosed
            &&(VipNewsVisible||vipNewsPending!=null);
        // A new identity stops any running news and becomes the stored identity before the policy
        // decision applies.
        if(!sameIdentity) { StopAuraEntryNews05(); auraNewsHasIdentity05=hasIdentity; auraNewsGuest05=guest; auraNewsToken05=token; }
        if(activePresentation) return true;
        if(entry!=AuraEntryNewsPolicy05.Decision.Ready) { StopAuraEntryNews05(); return false; }
        // Entering the mode clears vipNewsSeen and the entry time so the news can show again.
        if(!auraNewsMode05) { auraNewsMode05=true; vipNewsSeen=false; vipNewsEntryAt=-1f; }
        return true;
    }
    void StopAuraEntryNews05() {
        bool wasVisible=VipNewsVisible;
        // Clears every news field, marks the news as seen and leaves aura mode. NewsConsumeContact
        // runs only when the news had been visible.
        vipNewsOpen=false;vipNewsClosedAt=-1f;vipNewsPending=null;vipNewsSeen=true;vipNewsEntryAt=-1f;auraNewsMode05=false;
        if(wasVisible)NewsConsumeContact();
    }
    void MarkAuraNewsShown05() {
        // Records a showing only while in aura mode with a recorded identity.
        if(!auraNewsMode05||!auraNewsHasIdentity05) return;
        auraEntryPolicy05.MarkShown();
    }
    void DrawAuraNews05(bool compact) {
        DrawAuraNewsArtwork11(compact);
    }
    /// <summary>
    /// Measures with a width of at least 40 px and adds 4 px of slack to the height.
    /// </summary>
    float VipCompactHeight(string text,float width,int size=14) { return VipMeasure(text,Mathf.Max(40,width),size,false)+4; }
    void VipCompactContent(Rect content) {
        // Tabs 0 to 3 map to the store, benefits, mine and gift views; any other value, including
        // 4, shows the aura.
        if(vipTab==0)VipCompactStore(content);else if(vipTab==1)VipCompactBenefits(content);else if(vipTab==2)VipCompactMine(content);else if(vipTab==3)VipCompactGift(content);else VipCompactAura(content);
    }
}
}
