/*
 * Draws the party and social HUD pill, the party member sheet, the leadership transfer modal and
 * the three loot-rule cards. It also keeps the screen rectangles of their controls, which the
 * public properties convert with PartyPixels03 for outside readers. The compact pill is placed
 * below regionHudRect, moved away from the email reserve on touch devices, and then either handed
 * to the unified card renderer or drawn here with count, leader, mode chip and notice dot. The
 * member sheet, modal and rules board share socialPartyTransfer03 and socialPartyCancel03, so
 * whichever screen drew last owns those rectangles. Rule descriptions are wrapped into two
 * balanced lines and cached per width, font size and language.
 */
using System;
using UnityEngine;

namespace Jalsafen {
public partial class Hud : MonoBehaviour {
        // ============ WORLD SOCIAL 0.4.06 UNIFIED PARTY MANAGER ============
        private bool DrawPartyCompact06() {
            // Cleared first so every early return leaves no stale hit area from an earlier frame.
            SocialPartyCompactPixels=new Rect();
            // Probes are cleared only at the start of a Repaint, and the PartyHudProbe06 calls in
            // this method add them again during that same pass.
            if(Event.current.type==EventType.Repaint)socialPartyHudProbes06.Clear();
            // Returning false means nothing was drawn and no input was claimed.
            if(!CoreSocial.Ready||!CoreSocial.Available||BlockingInput)return false;
            float R=Mathf.Max(1f,PauseDisplayMetrics.PixelRatio); // Unity pixels per captured pixel
            float S=R/ui; // current IMGUI units per captured pixel
            bool hasParty=CoreSocial.HasParty;
            // Keep the 0.4.05 red marker position (60px below Change Class / 34px above quests);
            // only the declarative card above and artwork inside it change.
            Rect safe=SafeFrame.Frame;
            // The width left from regionHudRect.x to the right edge of the safe frame, in S units,
            // minus an 8 margin and never below 44. With safe.width 1000, ui 1, x 100 and S 2 this
            // gives (1000-100)/2-8 = 442.
            float maxW=Mathf.Max(44f,(safe.width/ui-regionHudRect.x)/S-8f);
            // The base width is 220 with a party and 118 without, capped at maxW and scaled by S.
            // The pill sits 6*S below the region HUD and is 44*S tall.
            Rect rawPill=new Rect(regionHudRect.x,regionHudRect.yMax+6f*S,Mathf.Min(hasParty?220:118,maxW)*S,44f*S);
            // Converts the pill from safe-frame-relative coordinates into frame coordinates by
            // scaling with ui and offsetting by the safe frame origin.
            Rect rr=new Rect(safe.position+rawPill.position*ui,rawPill.size*ui);
            // Mobile survival reservation: keep the bounded 0.4.37 premium pill, but never
            // let it overlap the retained top-right email/session buttons. If the decorative
            // axis-aligned pill would touch their rectilinear reserve, move the pill, not email.
            if(TouchControls.Active&&!uxGuestUp&&noticeProtect10.height>0f){
                // The clearance scales with R, so the gap is the same in captured pixels on any
                // display.
                float protectGap=6f*R;
                Rect avoided=PlacePartyPillBesideEmail06(rr,noticeProtect10,safe,protectGap);
                if(avoided.width<=0f)return false; // no safe zero-overlap placement is possible at this width
                if(avoided!=rr){ // Valid only while the real bottom two are registered by IMGUI.
                    // Records the moved pill, widened by 2R upward and R to the right.
                    socialPartyMovedForEmail06=UnityEngine.Rect.MinMaxRect(avoided.xMin,avoided.yMin-2f*R,avoided.xMax+R,avoided.yMax);
                    // rawPill is converted back into its relative coordinates, so the drawing
                    // below lands on the moved spot.
                    rawPill.position=(avoided.position-safe.position)/ui;rr=avoided;
                }
            }
            // The card route is on only when the configured value is above one half.
            bool uxPixel=LiveConfig.F("ux.socialcards",0,0,1)>.5f;
            // Published after any move, so readers see the final position.
            SocialPartyCompactPixels=rr;
            // Once routing passes every safety gate, this card is the complete responsive
            // Party/Social pill. Do not return and then draw another legacy overlay anywhere.
            if(uxPixel && UxPartyPillRouted) return DrawPartyPillUnified(rawPill,hasParty,R,S);
            SocialFonts01();
            // Hover is tested on rawPill, which is in the same coordinates as mouse.
            bool h=rawPill.Contains(mouse);
            // Eased only on Repaint, so the several events of one frame don't step it more than
            // once. A full fade takes NpcPromptOutTime seconds of unscaled time.
            if(Event.current.type==EventType.Repaint)socialPartyHudHover06=Mathf.MoveTowards(socialPartyHudHover06,h?1:0,Time.unscaledDeltaTime/NpcPromptOutTime);
            PartyLootArt06.HudFrame(rawPill,socialPartyHudHover06);
            // The style is cloned from socialStyle01 once and then changed on every draw. Because
            // its settings persist between calls, each branch sets size, colour and alignment
            // before drawing its labels.
            if(socialPartyStyle01==null)socialPartyStyle01=new GUIStyle(socialStyle01);GUIStyle st=socialPartyStyle01;
            st.font=socialReading01;st.alignment=TextAnchor.MiddleLeft;st.wordWrap=false;st.fontStyle=FontStyle.Bold;
            Rect icon=new Rect(rawPill.x+9f*S,rawPill.center.y-9f*S,UxPauseSessionTitle*S,UxPauseSessionTitle*S);
            PartyLootArt06.GroupIcon(icon);
            if(hasParty){
                st.fontSize=Mathf.CeilToInt(14f*S);st.normal.textColor=SocialArt01.Ivory;
                // Shows the member count over four. A null member array shows "0/4".
                string cnt=(CoreSocial.State.members?.Length??0).ToString()+"/4";
                Rect countR=new Rect(icon.xMax+4f*S,rawPill.center.y-11f*S,25f*S,22f*S);
                GUI.Label(countR,cnt,st);PartyHudProbe06("count",rawPill,countR,cnt,st.fontSize);
                Rect div=new Rect(countR.xMax+4f*S,rawPill.center.y-9f*S,S,UxPauseSessionTitle*S);
                Rect(div,new Color(.61f,.61f,.78f,.45f));
                Rect crown=new Rect(countR.xMax+10f*S,rawPill.center.y-8f*S,16f*S,16f*S);
                PartyLootArt06.Crown(crown);
                // The chevron is anchored 21*S in from the right edge. The chip is then laid out
                // leftward from it.
                Rect chevron=new Rect(rawPill.xMax-21f*S,rawPill.center.y-7f*S,UxSdSep*S,14f*S);
                PartyLootArt06.Chevron(chevron);
                string mode=Loc.Upper(Loc.T(SocialPartyModeName03(CoreSocial.State.party.lootMode)));
                st.fontSize=Mathf.CeilToInt(13f*S);
                // The chip is the mode text width plus padding, clamped between 44*S and 74*S.
                // With S 1 and text 90 wide it becomes 74.
                float chipW=Mathf.Clamp(st.CalcSize(new GUIContent(mode)).x+UxSdSep*S,44f*S,74f*S);
                // The chip ends 6*S before the chevron.
                Rect chip=new Rect(chevron.x-6f*S-chipW,rawPill.center.y-UxSdSep*S,chipW,24f*S);
                PartyLootArt06.ModeChip(chip);
                Rect modeText=new Rect(chip.x+4f*S,rawPill.center.y-11f*S,chip.width-8f*S,22f*S);
                string chipText=SocialFitText01(mode,st,modeText.width,modeText.height);
                st.alignment=TextAnchor.MiddleCenter;st.normal.textColor=SocialArt02.Violet;GUI.Label(modeText,chipText,st);
                // The leader name takes the space between the crown and the chip, at least 5*S. A
                // wide chip therefore squeezes the name instead of overlapping it.
                Rect leader=new Rect(crown.xMax+4f*S,rawPill.center.y-11f*S,Mathf.Max(5f*S,chip.x-crown.xMax-10f*S),22f*S);
                st.alignment=TextAnchor.MiddleLeft;st.normal.textColor=SocialArt01.Ivory;
                string leaderText=SocialFitText01(SocialPartyLeaderName03(),st,leader.width,leader.height);
                GUI.Label(leader,leaderText,st);
                PartyHudProbe06("leader",rawPill,leader,leaderText,st.fontSize);
                // Probed with the current fontSize, which is the 13*S set for the chip.
                PartyHudProbe06("mode",rawPill,modeText,chipText,st.fontSize);
                PartyHudProbe06("chevron",rawPill,chevron,"",13f*S);
            }else{
                // Without a party the pill shows only the localized "Social" label after the icon.
                st.fontSize=Mathf.CeilToInt(UxDeskReadPx*S);st.normal.textColor=SocialArt01.Ivory;
                Rect label=new Rect(icon.xMax+7f*S,rawPill.center.y-11f*S,rawPill.width-44f*S,22f*S);
                GUI.Label(label,Loc.T("Social"),st);PartyHudProbe06("social",rawPill,label,Loc.T("Social"),st.fontSize);
            }
            // Pending counts incoming ids plus party invites still unexpired at server time. Null
            // invites are skipped.
            int pending=(CoreSocial.State.incomingIds?.Length??0);
            if(CoreSocial.State.partyInvites!=null)foreach(SocialInvite pinv in CoreSocial.State.partyInvites)if(pinv!=null&&pinv.expiresAt>CoreSocial.ServerNow)pending++;
            if(pending>0){
                // The notice dot sits at the pill's top-right corner, slightly above it.
                Rect notice=new Rect(rawPill.xMax-9f*S,rawPill.y-2f*S,8f*S,8f*S);
                // Alpha pulses between 0.72 and 1.0, since 0.86 plus or minus 0.14, at 4 radians
                // per second.
                PartyLootArt06.Notice(notice,.86f+.14f*Mathf.Sin(Time.unscaledTime*4f));
                PartyHudProbe06("notice",rawPill,notice,"",13f*S);
            }
            Block(rawPill);
            // Only a left click while the mouse is over the pill activates it.
            bool activate=h&&clicked&&clickButton==0;
            // Opens the hub on tab 1 when something is pending, otherwise tab 3 with a party,
            // otherwise tab 0. Clearing clicked stops later code from acting on the same click.
            if(activate){OpenSocialHub();socialTab01=pending>0?1:(hasParty?3:0);clicked=false;return true;}
            // Without activation, returns whether the pointer is over the pill.
            return h;
        }

        // Place the randomized premium pill beside email using padded 8-connected
        // rectilinear clearance. Prefer the same vertical band, step right, then below;
        // clamp to the SafeFrame and report failure rather than overlap a promised touch.
        private static Rect PlacePartyPillBesideEmail06(Rect pill,Rect email,Rect safe,float gap){
            // The email rectangle grown by gap on every side.
            Rect forbidden=UnityEngine.Rect.MinMaxRect(email.xMin-gap,email.yMin-gap,email.xMax+gap,email.yMax+gap);
            // The caller detects this unchanged rectangle with != and keeps the pill in place.
            if(!pill.Overlaps(forbidden))return pill;
            // First candidate: to the right of the reserve, vertically centred on the email
            // rectangle and pushed inside the safe frame.
            float rightX=Mathf.Max(safe.xMin+gap,forbidden.xMax);
            float rightY=Mathf.Max(safe.yMin+gap,email.center.y-pill.height*.5f);
            // Accepted only if it fits inside the safe frame minus gap. With frame right 800, gap
            // 6, reserve right 700 and pill width 120, 820 exceeds 794, so this candidate fails.
            if(rightX+pill.width<=safe.xMax-gap&&rightY+pill.height<=safe.yMax-gap)return new Rect(rightX,rightY,pill.width,pill.height);
            // Second candidate: directly below the reserve, with x clamped into the frame. The Max
            // keeps the clamp range valid when the pill is wider than the frame.
            float belowX=Mathf.Clamp(pill.x,safe.xMin+gap,Mathf.Max(safe.xMin+gap,safe.xMax-pill.width-gap));
            float belowY=forbidden.yMax;
            if(belowX+pill.width<=safe.xMax-gap&&belowY+pill.height<=safe.yMax-gap)return new Rect(belowX,belowY,pill.width,pill.height);
            // An empty rectangle signals failure, and the caller then skips the pill for this
            // frame.
            return new Rect();
        }
        // Isolated 0.4.06 shared grimoire. Avatar and stage are intentionally two different images.
        private void DrawSocialPartyMemberSheet03(Rect body,bool compact){
            // Resolves the selected member. If they have left the party, the party UI resets and
            // nothing is drawn.
            SocialProfile p=SocialPartyMember03(socialPartyTarget03);
            if(p==null){ResetSocialPartyUI03();return;}
            if(socialPartySheet03==SocialPartySheet03.Transfer)return; // separate clipped Vesper modal
            PartyLootArt06.Panel(body);
            // The portrait side is 112 when compact or 174 otherwise, limited by the body height
            // minus UxSdSep.
            float side=Mathf.Min(body.height-UxSdSep,compact?112:174);
            Rect portrait=new Rect(body.x+6f,body.center.y-side*.5f,side,side);
            // The frame is 2 units larger than the portrait on each side.
            PartyLootArt06.Portrait(new Rect(portrait.x-2f,portrait.y-2f,portrait.width+4f,portrait.height+4f),false);
            SocialArt02.Stage(portrait,"courtyard");SocialDrawPortrait02(p,portrait,true);
            float x=portrait.xMax+14f,w=body.xMax-x-10f;
            SocialText01(new Rect(x,body.y+5,w,compact?28:38),SocialDisplayName01(p),compact?21:27,SocialArt02.Ivory,true);
            // classId is clamped to 0..5 before the PlayerClass cast, so an out-of-range id still
            // names a class.
            SocialText01(new Rect(x,body.y+(compact?35:49),w,24f),Loc.T(((PlayerClass)Mathf.Clamp(p.classId,0,5)).ToString())+" · "+Loc.T("LV ")+p.level,14,SocialArt02.Muted,true);
            SocialText01(new Rect(x,body.y+(compact?62:84),w,compact?25:34),Loc.Raw(string.Format(Loc.T("Power: {0}"),SocialPartyPower03(p))),compact?18:VipGlyphSize07,SocialArt02.Gold);
            string note=SocialPartyNoticeText03();
            // A non-empty notice replaces the leader line.
            SocialText01(new Rect(x,body.yMax-(compact?42:65),w,compact?38:55),string.IsNullOrEmpty(note)?Loc.Raw(string.Format(Loc.T("Leader: {0}"),SocialPartyLeaderName03())):Loc.Raw(note),13,SocialArt02.Muted);
            Rect back=new Rect(SocialFooter02.x,SocialFooter02.y,88,44);
            // Each handled button consumes the event and returns, so no second button acts in the
            // same event.
            if(PartyButton04(back,"Back",null,false,true,16,20)){ResetSocialPartyUI03();SocialConsume01();return;}
            // Equipment width is 42% of the footer minus 104, capped at 190. A 600 footer gives
            // 496*0.42 = 208.3, so 190.
            float gap=8f,w2=Mathf.Min(190f,(SocialFooter02.width-104f)*.42f);
            Rect equip=new Rect(back.xMax+gap,back.y,w2,44);
            if(PartyButton04(equip,"Equipment","equipment",false,!CoreSocial.Busy,14,22)){
                // Points the social account fields at this member and clears the remote fields
                // before opening the profile.
                socialAccount01=p.accountId;socialHandle01=p.account;socialRemote01=null;socialRemoteObject01=null;
                CoreSocial.OpenProfile(p.accountId,p.account);OpenSocialEquipment04();ResetSocialPartyUI03();SocialConsume01();return;
            }
            // The transfer button takes the rest of the footer. Its rectangle is shared with the
            // modal and with SocialPartyTransferPixels03.
            socialPartyTransfer03=new Rect(equip.xMax+gap,back.y,SocialFooter02.xMax-equip.xMax-gap,44);
            // Enabled only when SocialPartyCanManage03 allows it.
            if(PartyButton04(socialPartyTransfer03,"Transfer leadership","vip",true,SocialPartyCanManage03(),compact?14:16,22)){ConfirmSocialPartyTransfer03();SocialConsume01();}
        }

        private void DrawSocialPartyTransferPortrait03(Rect r,SocialProfile person,bool leader){
            // Only the leader variant gets the highlighted frame and the vip icon at the top
            // right.
            PartyLootArt06.Portrait(new Rect(r.x-2f,r.y-2f,r.width+4f,r.height+4f),leader);
            SocialArt02.Stage(r,"courtyard");SocialDrawPortrait02(person,r,true);
            if(leader)SocialArt02.Icon(new Rect(r.xMax-UxSdSep,r.y-6,20,20),"vip",SocialArt02.Gold);
        }

        // Avoid universal detector scanning. These properties are queried only when
        // SocialProfileIntegrationMarker06 has already detected one of its source snippets.
        public bool SocialPartyTransferModalVisible06{get{return socialOpen01&&socialPartySheet03==SocialPartySheet03.Transfer&&CoreSocial.HasParty;}}
        /// <summary>
        /// Suppression holds only while the modal is visible and the underlay pass has set its
        /// flag.
        /// </summary>
        public bool SocialPartyUnderlayInputSuppressed06{get{return SocialPartyTransferModalVisible06&&socialPartyUnderlayBlocked06;}}
        public Rect SocialPartyTransferModalPixels06{get{return SocialPartyTransferModalVisible06?PartyPixels03(socialPartyTransferModal06):new Rect();}}
        public Rect SocialPartyTransferClosePixels06{get{return SocialPartyTransferModalVisible06?PartyPixels03(socialPartyTransferClose06):new Rect();}}
        /// <summary>
        /// Index 0 is the leader portrait and index 1 the target. An empty array is returned when
        /// the modal is hidden.
        /// </summary>
        public Rect[] SocialPartyTransferPortraitPixels06{get{return SocialPartyTransferModalVisible06?new Rect[]{PartyPixels03(socialPartyTransferPortraits06[0]),PartyPixels03(socialPartyTransferPortraits06[1])}:Array.Empty<Rect>();}}
        public Rect[] SocialPartyTransferNamePixels06{get{return SocialPartyTransferModalVisible06?new Rect[]{PartyPixels03(socialPartyTransferNames06[0]),PartyPixels03(socialPartyTransferNames06[1])}:Array.Empty<Rect>();}}

        // One premium board renderer for all modes, both platforms and all first-party emu
        // skins. Transfer becomes a complete modal, never the mobile compact grid over Rules.
        private void DrawSocialPartyBoard06(Rect panel,Rect header,Rect body,bool compact){
            // While in a party the loot mode and its revision are passed to
            // ObserveSocialPartyUI03. Without a party the UI resets.
            if(CoreSocial.HasParty)ObserveSocialPartyUI03(CoreSocial.State.party.lootMode,CoreSocial.State.party.lootPolicyRevision);else ResetSocialPartyUI03();
            if(!SocialPartyTransferModalVisible06){
                // Clearing these lets the next modal opening run its entry step again.
                socialPartyModalWasVisible06=false;socialPartyUnderlayBlocked06=false;
                SocialGroupHeader03(header);
                if(socialOpen01)DrawSocialParty02(body,compact);
                return;
            }
            // Enter the mode synchronously before drawing/filtering the underlay.
            if(!socialPartyModalWasVisible06){SocialCloseTyping01();GUIUtility.keyboardControl=0;}
            socialPartyModalWasVisible06=true;
            // Saves the input state so it can be restored after the underlay is drawn.
            bool oldClick=clicked;bool oldEnabled=GUI.enabled;Vector2 oldMouse=mouse;int actions=socialActionPixels01.Count;
            socialPartyUnderlay06=true;socialPartyUnderlayBlocked06=true;
            // The mouse is moved far off screen, clicks are dropped and GUI is disabled, so the
            // underlay draws with no hover or activation.
            clicked=false;mouse=new Vector2(-100000,-100000);GUI.enabled=false;
            socialChatDragging02=false;
            // The finally block restores input state even if underlay drawing throws.
            try{
                SocialGroupHeader03(header);
                if(socialOpen01)DrawSocialParty02(body,compact);
            }finally{
                socialPartyUnderlay06=false;GUI.enabled=oldEnabled;mouse=oldMouse;clicked=oldClick;
                // Action rectangles added by the underlay are removed, so only the modal's targets
                // stay registered.
                if(socialActionPixels01.Count>actions)socialActionPixels01.RemoveRange(actions,socialActionPixels01.Count-actions);
            }
            // Checked again after the underlay. If the modal is no longer visible, neither the dim
            // nor the modal is drawn.
            if(SocialPartyTransferModalVisible06){
                // A 57% black dim over the whole view, drawn only on Repaint.
                if(Event.current.type==EventType.Repaint)Rect(new Rect(0,0,VW,VH),new Color(0,0,0,.57f));
                SocialProfile t=SocialPartyMember03(socialPartyTarget03);
                if(t==null)ResetSocialPartyUI03();else DrawSocialPartyTransferModal06(panel,t);
            }
            // Any left click still unhandled is consumed here.
            if(clicked&&clickButton==0)SocialConsume01();
            // Every mouse event is used, so nothing behind the board receives it while the modal
            // is up.
            Event e0=Event.current;if(e0.type==EventType.MouseDown||e0.type==EventType.MouseUp||e0.type==EventType.MouseDrag||e0.type==EventType.ScrollWheel)e0.Use();
        }

        private void DrawSocialPartyTransferModal06(Rect board,SocialProfile target){
            // The modal is 300 by 164, shrunk to leave margins when the view is smaller.
            float mw=Mathf.Min(300f,VW-24f),mh=Mathf.Min(164f,VH-16f);
            // Centred on the board and clamped 8 units from the view edges. With VW 320 and mw
            // 296, x is clamped to between 8 and 16.
            Rect r=new Rect(Mathf.Clamp(board.center.x-mw*.5f,8,VW-mw-8),Mathf.Clamp(board.center.y-mh*.5f,8,VH-mh-8),mw,mh);
            socialPartyTransferModal06=r;PartyLootArt06.PanelModal(r);
            socialPartyTransferClose06=new Rect(r.xMax-58,r.y+4,44,44);
            PartyLootArt06.Crystal(new Rect(r.x+5,r.y+5,20,28));
            // The failure text replaces the title only for RequestFailed, drawn smaller and in
            // gold.
            string info=socialPartyNotice03==SocialPartyNotice03.RequestFailed?SocialPartyNoticeText03():"";
            SocialText01(new Rect(r.x+UxHdAccount,r.y+10,r.width-100,32),string.IsNullOrEmpty(info)?Loc.Upper(Loc.T("Transfer leadership")):info,string.IsNullOrEmpty(info)?18:13,string.IsNullOrEmpty(info)?SocialArt02.Ivory:SocialArt02.Gold,true,false,TextAnchor.MiddleCenter);
            SocialArt02.Divider(new Rect(r.x+UxSdSep,r.y+47,r.width-24,1));
            // Close is handled before the rest of the modal is laid out.
            if(PartyButton04(socialPartyTransferClose06,"X",null,false,true,16,20)){ResetSocialPartyUI03();SocialConsume01();return;}
            // The leader may not resolve, in which case the name shows "Unavailable".
            SocialProfile leader=SocialPartyMember03(CoreSocial.State.party.leaderAccountId);
            float py=r.y+UxCdBar;float w=MobileTouch;
            socialPartyTransferPortraits06[0]=new Rect(r.x+UxSdSep,py,w,w);socialPartyTransferPortraits06[1]=new Rect(r.x+UxCdFeatureRowsH,py,w,w);
            DrawSocialPartyTransferPortrait03(socialPartyTransferPortraits06[0],leader,true);DrawSocialPartyTransferPortrait03(socialPartyTransferPortraits06[1],target,false);
            // The leader name is fixed at 62 wide. The target name gets the remaining width, at
            // least 32.
            socialPartyTransferNames06[0]=new Rect(socialPartyTransferPortraits06[0].xMax+6,py,62,MobileTouch);socialPartyTransferNames06[1]=new Rect(socialPartyTransferPortraits06[1].xMax+6,py,Mathf.Max(32,r.xMax-socialPartyTransferPortraits06[1].xMax-UxPauseSessionTitle),MobileTouch);
            SocialText01(socialPartyTransferNames06[0],leader==null?Loc.T("Unavailable"):SocialDisplayName01(leader),14,SocialArt02.Ivory,true);
            SocialText01(socialPartyTransferNames06[1],SocialDisplayName01(target),14,SocialArt02.Ivory,true);
            PartyLootArt06.Arrow(new Rect(r.center.x-16,py+14,32,20));
            // Two equal buttons share the width minus 28 padding and an 8 gap. A 300 modal gives
            // 132 each.
            float yy=r.yMax-UxCdBar;float gap=8,bw=(r.width-28-gap)*.5f;
            socialPartyCancel03=new Rect(r.x+14,yy,bw,44);socialPartyTransfer03=new Rect(socialPartyCancel03.xMax+gap,yy,bw,44);
            if(PartyButton04(socialPartyCancel03,"Cancel",null,false,true,16,20)){ResetSocialPartyUI03();SocialConsume01();return;}
            // PrepareSocialPartyRequest03 both fills the request and decides whether the button is
            // enabled.
            SocialPartyRequest03 req;bool can=PrepareSocialPartyRequest03(out req);
            if(PartyButton04(socialPartyTransfer03,socialPartyPending03?"Sending...":"Transfer",null,true,can,16,20)){
                // On success the request is marked pending. On failure the RequestFailed notice
                // makes the title show the error.
                if(CoreSocial.Act("party_leader",req.targetAccountId))MarkSocialPartyPending03(req);else socialPartyNotice03=SocialPartyNotice03.RequestFailed;
                SocialConsume01();
            }
        }

        /// <summary>
        /// Builds a new array of three converted card rectangles on each read.
        /// </summary>
        public Rect[] SocialPartyRulePixels03{get{Rect[] a=new Rect[3];for(int i=0;i<3;i++)a[i]=PartyPixels03(socialPartyRuleRects03[i]);return a;}}
        public Rect SocialPartyApplyPixels03{get{return PartyPixels03(socialPartyApply03);}}
        public Rect SocialPartyCancelPixels03{get{return PartyPixels03(socialPartyCancel03);}}
        public Rect SocialPartyTransferPixels03{get{return PartyPixels03(socialPartyTransfer03);}}
        public string SocialPartySheetName03{get{return socialPartySheet03.ToString();}}
        public string SocialPartyDraftMode03{get{return socialPartyDraftMode03;}}
        public bool SocialPartyPending03{get{return socialPartyPending03;}}

        // Original medieval line art approved in the 0.4.06 mockup. Drawn only by the
        // runtime board; media/icons contains source exports and media/ui is used at build.
        private void DrawSocialPartyModeArt03(Rect r,int index){
            PartyLootArt06.RuleArtwork(r,index);
        }

        private string SocialPartyNoticeText03(){
            // Pending takes precedence over any notice, so a waiting request hides older results.
            if(socialPartyPending03)return Loc.T("Waiting for server confirmation...");
            if(socialPartyNotice03==SocialPartyNotice03.GroupChanged)return Loc.T("The group changed. Review before confirming.");
            // Uses the localized CoreSocial.Status when there is one, otherwise a generic retry
            // message.
            if(socialPartyNotice03==SocialPartyNotice03.RequestFailed)return string.IsNullOrEmpty(CoreSocial.Status)?Loc.T("Could not update the group. Try again."):Loc.T(CoreSocial.Status);
            if(socialPartyNotice03==SocialPartyNotice03.RulesApplied)return Loc.T("Loot rules updated.");
            if(socialPartyNotice03==SocialPartyNotice03.LeaderTransferred)return Loc.T("Leadership transferred.");
            // An empty string means no notice, and callers then show their fallback.
            return "";
        }
        private void DrawSocialPartyRules03(Rect body,bool compact){
            // Bodies under 190 tall get tighter spacing and no note strip.
            bool tiny=body.height<190;
            bool desktop=SocialDesktopBoard02;
            float gap=tiny?6:10;
            float note=tiny?0f:(desktop?34f:30f);
            // The cards lose the note height plus 6 when a note strip is shown.
            float cardsH=body.height-(note>0f?note+6f:0f);
            // Three columns with two gaps. A width of 600 with gap 10 gives about 193.3 per card.
            float w=(body.width-gap*2f)/3f;
            float p=tiny?6:desktop?10:8;
            float artH=desktop?40:tiny?28:34;
            float lineH=desktop?44f:VipGlyphPitch07;
            float glyph=desktop?VipGlyphSize07:18;float title=desktop?VipGlyphPitch07:tiny?22:28;int desc=desktop?15:13;int act=desktop?17:tiny?13:14;
            bool can2=SocialPartyCanManage03();
            for(int i=0;i<3;i++){
                Rect card=new Rect(body.x+i*(w+gap),body.y,w,cardsH);socialPartyRuleRects03[i]=card;
                // sel marks the draft choice and saved the server's choice. Both can be true for
                // one card.
                bool sel=socialPartyDraftMode03==PartyModes03[i],saved=socialPartyCanonicalMode03==PartyModes03[i];
                // Laid out from the bottom up: the description box, then the status strip, then
                // the title band.
                Rect action=new Rect(card.x+p,card.yMax-p-lineH,card.width-p*2f,lineH);
                Rect body2=new Rect(action.x,action.y-glyph-2,action.width,glyph);
                Rect status=body2;
                Rect art=new Rect(action.x,body2.y-artH,action.width,artH);
                // The art area runs from the card top to 40% into the title band and is at least 8
                // tall.
                Rect artHit=new Rect(card.x+5,card.y+5,card.width-10,Mathf.Max(8,art.y+art.height*.4f-card.y-5));
                Rect(new Rect(card.x+3,card.y+3,card.width-6,card.height-6),new Color(.008f,.035f,.08f,1));
                DrawSocialPartyModeArt03(artHit,i);
                // Premium metal/book caption pattern; one seamless gradient, no source edge.
                PartyRuleFade06(new Rect(card.x+5,art.y-UxPauseSessionTitle,card.width-10,card.yMax-art.y+13));
                string rule=Loc.Upper(Loc.T(SocialPartyModeName03(PartyModes03[i])));
                SocialText01(art,rule,title,SocialArt02.Ivory,true,false,TextAnchor.MiddleCenter);
                PartyLootArt06.Divider(new Rect(body2.x+4,body2.y,body2.width-8,body2.height));
                if(saved){
                    // The badge is at most 96 wide on desktop or 80 otherwise, and never wider
                    // than the strip minus 8.
                    float badgeW=Mathf.Min(desktop?96f:80f,body2.width-8);
                    Rect badge=new Rect(body2.center.x-badgeW*.5f,body2.y,badgeW,body2.height);
                    status=badge;
                    PartyLootArt06.CurrentBadge(badge);SocialText01(badge,Loc.Upper(Loc.T("Current")),act,SocialArt02.Violet,true,false,TextAnchor.MiddleCenter);
                }
                // The cached two-line wrap sized to the description box.
                string copy=PartyRuleDescription06(i,action.width,desc);
                SocialText01(action,copy,desc,SocialArt02.Ivory,true,false,TextAnchor.MiddleCenter);
                // Each card's hover is keyed by a fixed base plus its index. A missing key reads
                // as 0.
                int h=286736+i;float hover=0;socialHover01.TryGetValue(h,out hover);
                // Hover rises only for users who can manage the party, so for others the card
                // never highlights.
                if(Event.current.type==EventType.Repaint)socialHover01[h]=hover=Mathf.MoveTowards(hover,can2&&card.Contains(mouse)?1:0,Time.unscaledDeltaTime/NpcPromptOutTime);
                PartyLootArt06.RuleFrame(card,sel,hover);
                PartyChromeProbe04("rule-card-"+i,card,card,"",13,TextAnchor.MiddleCenter);
                PartyChromeProbe04("rule-art-"+i,card,artHit,"",13,TextAnchor.MiddleCenter);
                PartyChromeProbe04("rule-title-"+i,card,art,rule,title,TextAnchor.MiddleCenter);
                PartyChromeProbe04("rule-status-"+i,body2,status,saved?Loc.Upper(Loc.T("Current")):"",act,TextAnchor.MiddleCenter);
                PartyChromeProbe04("rule-description-"+i,card,action,copy,desc,TextAnchor.MiddleCenter);
                // A click changes only the draft. Nothing is sent until Apply.
                if(SocialCardHit02(card)&&can2){SelectSocialPartyRule03(PartyModes03[i]);SocialConsume01();}
            }
            string notice=SocialPartyNoticeText03();
            float bw=tiny?116:156;
            // Back sits at the left of the footer and Apply at the right, each 116 wide when tiny
            // or 156 otherwise.
            socialPartyCancel03=new Rect(SocialFooter02.x,SocialFooter02.y,bw,44);
            if(PartyRuleAction06(socialPartyCancel03,"Back",false,true,"action")){ResetSocialPartyUI03();SocialConsume01();return;}
            socialPartyApply03=new Rect(SocialFooter02.xMax-bw,SocialFooter02.y,bw,44);
            // Only the leader gets a working Apply. Others see it drawn disabled.
            if(CoreSocial.State.party.leaderAccountId==CoreSocial.Actor){
                SocialPartyRequest03 req;bool can=PrepareSocialPartyRequest03(out req);
                if(PartyRuleAction06(socialPartyApply03,socialPartyPending03?"Sending...":"Apply",true,can,"action")){
                    // On success the request is marked pending. On failure the RequestFailed
                    // notice is shown.
                    if(CoreSocial.SetLootMode(req.lootMode))MarkSocialPartyPending03(req);else socialPartyNotice03=SocialPartyNotice03.RequestFailed;
                    SocialConsume01();
                }
            }else PartyRuleAction06(socialPartyApply03,"Apply",true,false,"action");
            // The space between the two buttons holds the notice.
            float x=socialPartyCancel03.xMax+10,ww=socialPartyApply03.x-x-10;
            // Tiny layouts show the notice in the footer through PartyRuleInfo06.
            if(tiny) PartyRuleInfo06(new Rect(x,SocialFooter02.y,ww,44),notice,false);
            else{
                PartyRuleInfo06(new Rect(body.x,body.yMax-note,body.width,note),"",true);
                // Otherwise the strip under the cards is drawn without text, and the notice goes
                // in the footer only when that space is over 50 wide.
                if(ww>50&&!string.IsNullOrEmpty(notice))SocialText01(new Rect(x,SocialFooter02.y,ww,44),notice,13,SocialArt02.Gold,true,false,TextAnchor.MiddleCenter);
            }
        }

        private string PartyRuleDescription06(int index,float width,int font){
            string raw=Loc.T(PartyRuleDescriptions06[index]);
            // The width is floored for the cache key, so sub-unit changes keep the cached wraps.
            int rounded=Mathf.FloorToInt(width);
            // A new width, font size or language invalidates every cached line break.
            if(partyRuleWidth06!=rounded||partyRuleFont06!=font||partyRuleLoc06!=Loc.Version){
                partyRuleWidth06=rounded;partyRuleFont06=font;partyRuleLoc06=Loc.Version;
                // Clearing the wrapped entries forces every description to be rebuilt. The
                // translated strings are kept.
                Array.Clear(partyRuleWrapped06,0,partyRuleWrapped06.Length);
            }
            // A cache hit also needs the translated text to be unchanged.
            if(partyRuleWrapped06[index]!=null&&partyRuleTranslated06[index]==raw)return partyRuleWrapped06[index];
            // A translation that already has a line break is used as is.
            if(raw.IndexOf('\n')>=0){partyRuleTranslated06[index]=raw;return partyRuleWrapped06[index]=raw;}
            // Measures with the same font, size and bold style as the drawn text, with wrapping
            // off so each candidate line is measured as one line.
            SocialFonts01();socialStyle01.font=socialReading01;socialStyle01.fontSize=font;socialStyle01.fontStyle=FontStyle.Bold;socialStyle01.wordWrap=false;
            string[] words=raw.Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries);
            // If no split fits, or there is only one word, the text stays on one line.
            string best=raw;float score=float.MaxValue;
            // Tries every split into two lines and keeps the one with the smallest width
            // difference where both lines fit. Four words give the splits 1|3, 2|2 and 3|1.
            for(int i=1;i<words.Length;i++){
                string left=string.Join(" ",words,0,i),right=string.Join(" ",words,i,words.Length-i);
                float lw=socialStyle01.CalcSize(new GUIContent(left)).x,rw2=socialStyle01.CalcSize(new GUIContent(right)).x;
                if(lw<=width&&rw2<=width){float s=Mathf.Abs(lw-rw2);if(s<score){score=s;best=left+"\n"+right;}}
            }
            partyRuleTranslated06[index]=raw;
            return partyRuleWrapped06[index]=best;
        }
    }
}
