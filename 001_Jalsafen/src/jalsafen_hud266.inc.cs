/*
 * Draws an immediate-mode social panel from the shared CoreSocial.State: bond bonus rows, four
 * shared bond milestones, a footer button for friend and group actions, group chat previews with a
 * wrapped message detail, and a chronicle of memories or achievements. The fields for each view
 * (page, selection, cached lines and entries) persist between frames, and each draw passes the
 * page through SocialClientState.Page using the current count. Picking a chat preview copies the
 * message into the detail view, and TickSocialMessage01 closes that view once the message leaves
 * the party chat or its sender is blocked or muted. The chronicle draw first rebuilds a sorted
 * entry cache, then picks a selection, draws the rows, the detail card and the pager. Clicks that
 * act call SocialConsume01, so a single click triggers one action.
 */
using System;

namespace Jalsafen {
public partial class Hud : UnityEngine.MonoBehaviour {
/// <summary>
/// A negative value counts as 0, and the result is clamped to [0,1]; needed &lt;= 0 means complete.
/// Example: value 30, needed 40 gives 0.75; value 50 gives 1.
/// </summary>
private static float SocialBondFraction02(int value,int needed){return needed>0?UnityEngine.Mathf.Clamp01((float)UnityEngine.Mathf.Max(0,value)/needed):1;}
private void DrawSocialBondBenefits02(UnityEngine.Rect r,SocialBond bond,bool compact){
 // Under 180 px of height the compact layout is used; the tier is clamped to 0..4 before the
 // policy lookups.
 bool small=r.height<180f; int tier=UnityEngine.Mathf.Clamp(bond.tier,0,4);
 SocialText01(new UnityEngine.Rect(r.x,r.y,r.width,small?20:28),"Bond potential",small?16:22,SocialPaperInk02,false,false,UnityEngine.TextAnchor.MiddleLeft);
 float lineH=SocialBondLineHeight02(small?20:28),rowH=UnityEngine.Mathf.Max(29f,lineH+3f); float top=r.y+(small?VipGlyphSize07:38),h=small?35f:UnityEngine.Mathf.Max(UxSdBar,rowH+35f);
 // The policy returns basis-point rates, and integer division by TouchJoystick26 drops any
 // remainder before the value is shown as a percent.
 string[] labels=small?new[]{"Combat XP","Normal gear"}:new[]{"Combat XP potential","Normal gear chance"}; int[] vals={SocialBonusPolicy.XpBpsForTier(tier)/TouchJoystick26,SocialBonusPolicy.GearBpsForTier(tier)/TouchJoystick26};
 // Rows stack at h+5 spacing, and the icon square is capped by both h-6 and UxPauseSessionTile.
 for(int i=0;i<2;i++){UnityEngine.Rect q=new UnityEngine.Rect(r.x,top+i*(h+5f),r.width,h); SocialArt02.Icon(new UnityEngine.Rect(q.x,q.y+3,UnityEngine.Mathf.Min(h-6,UxPauseSessionTile),UnityEngine.Mathf.Min(h-6,UxPauseSessionTile)),i==0?"bond-emblem":"equipment-public",UnityEngine.Color.white);
  // The label width leaves 67 px on the right for the 63 px value column drawn at q.xMax-63.
  float iw=UnityEngine.Mathf.Min(h,44f); SocialText01(new UnityEngine.Rect(q.x+iw+4,q.y,q.width-iw-67,UnityEngine.Mathf.Min(MobileTrackDivider,q.height)),labels[i],small?13:16,SocialPaperInk02,false,false,UnityEngine.TextAnchor.MiddleLeft);
  SocialText01(new UnityEngine.Rect(q.xMax-63,q.y,63,lineH),"+"+vals[i]+"%",small?20:28,SocialPaperInk02,true,false,UnityEngine.TextAnchor.MiddleRight);
  if(!small)SocialText01(new UnityEngine.Rect(q.x+iw+4,q.y+rowH,q.width-iw-4,q.height-rowH),i==0?"Mutual friends, same group and recent contribution by both.":"Gear bonus affects normal equipment quantity rolls, not rarity, gold or chests.",13,SocialPaperMuted02,false,false,UnityEngine.TextAnchor.MiddleLeft);}
 // The footnote follows the two rows and appears only in the small layout, and only when at least
 // MobileTrackDivider of height remains.
 float noteY=top+2*(h+5f); if(small&&r.yMax-noteY>=MobileTrackDivider)SocialText01(new UnityEngine.Rect(r.x,noteY,r.width,r.yMax-noteY),"Quantity rolls only; rarity unchanged.",13,SocialPaperMuted02,false,false,UnityEngine.TextAnchor.MiddleLeft);
}
private void DrawSocialBondMilestones02(UnityEngine.Rect r,SocialProfile person,SocialBond bond,bool compact){
 bool small=r.height<180f; SocialText01(new UnityEngine.Rect(r.x,r.y,r.width,small?20:28),"Shared milestones",small?16:22,SocialPaperInk02,false,false,UnityEngine.TextAnchor.MiddleLeft);
 // There are four equal columns; found counts unlocked tiers and last keeps the latest unlock
 // timestamp.
 float top=r.y+(small?23:40),cw=r.width/4f,glyph=small?34f:UnityEngine.Mathf.Min(70f,r.height*.32f); int found=0; long last=0;
 // For each tier, all achievements are scanned for this person with kind "bond" and matching tier,
 // and the first match wins.
 for(int i=1;i<=4;i++){SocialAchievement a=null; if(CoreSocial.State?.achievements!=null)foreach(var c in CoreSocial.State.achievements)if(c!=null&&c.accountId==person.accountId&&c.kind=="bond"&&c.tier==i){a=c;break;}
  // The badge is centred at (i-0.5)*cw, so with width 400 tier 2 sits at x+150; locked tiers draw
  // at 35% alpha.
  if(a!=null){found++;last=Math.Max(last,a.unlockedAt);} SocialArt02.Icon(new UnityEngine.Rect(r.x+(i-.5f)*cw-glyph*.5f,top,glyph,glyph),"badge"+i,a!=null?UnityEngine.Color.white:new UnityEngine.Color(1,1,1,.35f));
  SocialText01(new UnityEngine.Rect(r.x+(i-1)*cw,top+glyph+2,cw,UxPauseSessionTitle),new[]{"I","II","III","IV"}[i-1],13,a!=null?SocialPaperInk02:SocialPaperMuted02,true,false,UnityEngine.TextAnchor.MiddleCenter);}
 float text=top+glyph+24; SocialText01(new UnityEngine.Rect(r.x,text,r.width,22),found+" / 4 "+Loc.T("milestones unlocked"),14,SocialPaperInk02,true,false,UnityEngine.TextAnchor.MiddleLeft);
 // This second line needs at least 43 px below the count; last > 0 only when some unlock had a
 // positive timestamp, otherwise the placeholder shows.
 if(r.yMax-text>=43f)SocialText01(new UnityEngine.Rect(r.x,text+23,r.width,UnityEngine.Mathf.Min(32f,r.yMax-text-23)),last>0?Loc.T("Last milestone")+" · "+SocialChronicleDate02(last,false):Loc.T("Your shared milestones will appear here."),13,SocialPaperMuted02,true,false,UnityEngine.TextAnchor.MiddleLeft);
}
/// <summary>
/// can requires the service to be ready, available and idle, the person not blocked and not the
/// acting account.
/// </summary>
private void DrawSocialBondFooter02(SocialProfile person){var r=SocialFooter02;bool friend=SocialClientState.Contains(CoreSocial.State?.friendIds,person.accountId),blocked=SocialClientState.Contains(CoreSocial.State?.blockedIds,person.accountId),incoming=SocialClientState.Contains(CoreSocial.State?.incomingIds,person.accountId),outgoing=SocialClientState.Contains(CoreSocial.State?.outgoingIds,person.accountId),member=SocialRelation01(CoreSocial.State?.members,person.accountId),can=CoreSocial.Ready&&CoreSocial.Available&&!CoreSocial.Busy&&!blocked&&person.accountId!=CoreSocial.Actor;
 // For non-friends the label is accept, sent or add, depending on pending requests; for friends it
 // is "Group" when already a member, otherwise an invite.
 string label=!friend?incoming?"Accept friendship":outgoing?"Request sent":"Add friend":member?"Group":"Invite to group";
 // The status text stops before the button, whose width is min(174, 32% of the footer).
 float group=UnityEngine.Mathf.Min(174f,r.width*.32f);SocialText01(new UnityEngine.Rect(r.x+4f,r.y,r.width-group-UxSdSep,44f),Loc.T("Current group")+": "+Loc.T(SocialBonuses.BonusTier>0?"Bonus active":"Bonus inactive"),13,SocialBonuses.BonusTier>0?SocialArt01.Mint:SocialArt01.Muted,true,false,UnityEngine.TextAnchor.MiddleLeft);
 // Friends are enabled only when not yet members and the group has fewer than 4 members, with a
 // null member list counted as 0; non-friends are disabled while an outgoing request is pending. A
 // click accepts an incoming request, otherwise sends one, or invites a friend.
 if(SocialButton01(new UnityEngine.Rect(r.xMax-group,r.y,group,44f),label,friend?"social":"friend",true,can&&(friend?!member&&(CoreSocial.State?.members?.Length??0)<4:!outgoing),14,false,UxHdAccount))if(!friend)CoreSocial.Act(incoming?"friend_accept":"friend_request",person.accountId);else CoreSocial.Invite(person.accountId);
}
/// <summary>
/// Returns a new array, so callers cannot change the list that preview drawing refills each frame.
/// </summary>
public UnityEngine.Rect[] SocialChatPreviewPixels{get{return socialChatPreviewPixels01.ToArray();}}
/// <summary>
/// Setting the width to 0 and clearing the lines forces the detail text to re-wrap on the next
/// draw.
/// </summary>
private void SocialClearChatDetail01(){socialMessage01=null;socialMessageGroup01=null;socialMessageLines01.Clear();socialMessagePage01=0;socialMessageWidth01=0;}
/// <summary>
/// Null messages, empty ids, no party, and blocked or muted senders are ignored. The message is
/// copied field by field into a new SocialChat, and the party id is recorded so that
/// TickSocialMessage01 can detect a group change.
/// </summary>
private void SocialOpenMessage01(SocialChat message){if(message==null||!CoreSocial.HasParty||string.IsNullOrEmpty(message.id)||SocialClientState.Contains(CoreSocial.State.blockedIds,message.accountId)||SocialClientState.Contains(CoreSocial.State.mutedIds,message.accountId))return;socialMessage01=new SocialChat{id=message.id,accountId=message.accountId,account=message.account,heroName=message.heroName,text=message.text,at=message.at};socialMessageGroup01=CoreSocial.State.party.id;socialMessagePage01=0;socialMessageWidth01=0;socialMessageLines01.Clear();socialView01=SocialView01.Chat;SocialCloseTyping01();SocialConsume01();}
/// <summary>
/// Once the panel is closed and its phase has reached about zero, the detail is dropped. In the
/// chat view it also closes, returning to the hub on tab 3, when the party changed, the sender
/// became blocked or muted, or no chat with the same id and account remains.
/// </summary>
private void TickSocialMessage01(){if(!socialOpen01&&socialPhase01<=.001f){SocialClearChatDetail01();return;}if(socialView01!=SocialView01.Chat||socialMessage01==null)return;bool exists=CoreSocial.HasParty&&CoreSocial.State.party.id==socialMessageGroup01&&!SocialClientState.Contains(CoreSocial.State.blockedIds,socialMessage01.accountId)&&!SocialClientState.Contains(CoreSocial.State.mutedIds,socialMessage01.accountId);bool found=false;if(exists&&CoreSocial.State.chat!=null)foreach(var c in CoreSocial.State.chat)if(c!=null&&c.id==socialMessage01.id&&c.accountId==socialMessage01.accountId){found=true;break;}if(!exists||!found){SocialClearChatDetail01();socialView01=SocialView01.Hub;socialTab01=3;SocialConsume01();}}
private void DrawSocialChatPreviews01(UnityEngine.Rect body,float x,float width){
 socialChatPreviewPixels01.Clear();
 // Expects a non-null state and party; switching to another party restarts the list at page 0.
 SocialState state=CoreSocial.State;if(socialChatListGroup01!=state.party.id){socialChatListGroup01=state.party.id;socialChatListPage01=0;}
 // per is the number of 44 px rows fitting in body.height-51, at least 1; a height of 300 gives
 // floor(249/44)=5.
 int count=state.chat?.Length??0,per=Math.Max(1,UnityEngine.Mathf.FloorToInt((body.height-51f)/44f));
 // Page 0 holds the newest messages at the end of the array. With count 12 and per 5, page 0 draws
 // indices 7..11, page 1 draws 2..6 and page 2 draws 0..1.
 socialChatListPage01=SocialClientState.Page(socialChatListPage01,count,per);int end=Math.Max(0,count-socialChatListPage01*per),begin=Math.Max(0,end-per);
 int index=0;
 // Null chats are skipped without taking a row slot. Each row's rect is also stored in pixel
 // space, offset by socialSafe01 and scaled by PixelRatio, and the hero name is preferred over the
 // account.
 for(int i=begin;i<end;i++){var chat=state.chat[i];if(chat==null)continue;UnityEngine.Rect target=new UnityEngine.Rect(x,body.y+index++*44,width,44f);socialChatPreviewPixels01.Add(new UnityEngine.Rect(socialSafe01.position+target.position*PauseDisplayMetrics.PixelRatio,target.size*PauseDisplayMetrics.PixelRatio));string who=!string.IsNullOrEmpty(chat.heroName)?chat.heroName:chat.account;if(SocialButton01(target,Loc.Raw(who+": "+chat.text),null,false,true)){SocialOpenMessage01(chat);}}
 // Here "<" moves to older messages (page up) and ">" back toward the newest. The pager sits 326
 // px from the right edge instead of 168 when the member count exceeds the rows that fit in
 // (body.height-50)/MobileTouch.
 int pages=SocialClientState.PageCount(count,per);if(pages>1){bool otherTab=(state.members?.Length??0)>UnityEngine.Mathf.Max(1,UnityEngine.Mathf.FloorToInt((body.height-50f)/MobileTouch));UnityEngine.Rect pager=new UnityEngine.Rect(body.xMax-(otherTab?326f:168f),body.yMax+5,168,44);if(SocialButton01(new UnityEngine.Rect(pager.x,pager.y,44,44),"<",null,false,socialChatListPage01+1<pages,16,false,UxHdAccount))socialChatListPage01++;SocialText01(new UnityEngine.Rect(pager.x+MobileTouch,pager.y,72,44),Loc.T("Chat")+" "+(socialChatListPage01+1)+" / "+pages,13,SocialArt01.Muted,true,false,UnityEngine.TextAnchor.MiddleCenter);if(SocialButton01(new UnityEngine.Rect(pager.xMax-44,pager.y,44,44),">",null,false,socialChatListPage01>0,16,false,UxHdAccount))socialChatListPage01--;}
}
/// <summary>
/// Needs socialMessage01 set by SocialOpenMessage01; the back header is drawn even without it.
/// </summary>
private void DrawSocialChatDetail01(UnityEngine.Rect p){
 SocialBack01(p,"Group message");if(socialMessage01==null)return;UnityEngine.Rect body=new UnityEngine.Rect(p.x+24,p.y+68,p.width-MobileTouch,p.height-88);string who=!string.IsNullOrEmpty(socialMessage01.heroName)?socialMessage01.heroName:socialMessage01.account;
 SocialText01(new UnityEngine.Rect(body.x,body.y,body.width,UxHdAccount),who,20,SocialArt01.Ivory,true,false,UnityEngine.TextAnchor.MiddleLeft);
 // Re-wraps when the width moves by more than 0.5 px or no lines are cached. Greedy word wrap is
 // measured with the reading font at size 16 without wrapping. A word wider than the body is split
 // into the longest fitting prefixes, each at least one character long, so the loop always
 // advances.
 if(Math.Abs(socialMessageWidth01-body.width)>.5f||socialMessageLines01.Count==0){socialMessageWidth01=body.width;socialMessageLines01.Clear();socialStyle01.font=socialReading01;socialStyle01.fontSize=16;socialStyle01.wordWrap=false;string line="";foreach(string word in (socialMessage01.text??"").Split(new[]{' ','\n','\r'},StringSplitOptions.RemoveEmptyEntries)){string candidate=line.Length==0?word:line+" "+word;if(socialStyle01.CalcSize(new UnityEngine.GUIContent(candidate)).x<=body.width)line=candidate;else{if(line.Length>0){socialMessageLines01.Add(line);line="";}if(socialStyle01.CalcSize(new UnityEngine.GUIContent(word)).x<=body.width)line=word;else{string rest=word;while(rest.Length>0){int len=1;while(len<rest.Length&&socialStyle01.CalcSize(new UnityEngine.GUIContent(rest.Substring(0,len+1))).x<=body.width)len++;socialMessageLines01.Add(rest.Substring(0,len));rest=rest.Substring(len);}}}}if(line.Length>0)socialMessageLines01.Add(line);}
 // per is the number of 24 px lines in body.height-88, at least 1; the page is normalised against
 // the line count.
 int per=Math.Max(1,UnityEngine.Mathf.FloorToInt((body.height-88f)/24f));socialMessagePage01=SocialClientState.Page(socialMessagePage01,socialMessageLines01.Count,per);
 for(int i=0;i<per&&socialMessagePage01*per+i<socialMessageLines01.Count;i++)SocialText01(new UnityEngine.Rect(body.x,body.y+UxPauseSessionTile+i*VipGlyphSize07,body.width,24f),socialMessageLines01[socialMessagePage01*per+i],16,SocialArt01.Ivory,true,false,UnityEngine.TextAnchor.MiddleLeft);
 // Unlike the chat list, "<" here goes to the previous page and ">" to the next.
 int pages=SocialClientState.PageCount(socialMessageLines01.Count,per);if(pages>1){if(SocialButton01(new UnityEngine.Rect(body.x,body.yMax-44,44,44),"<",null,false,socialMessagePage01>0,16,false,UxHdAccount))socialMessagePage01--;SocialText01(new UnityEngine.Rect(body.x+UxTabsButtonH,body.yMax-44,body.width-104,44),(socialMessagePage01+1)+" / "+pages,14,SocialArt01.Muted,true,false,UnityEngine.TextAnchor.MiddleCenter);if(SocialButton01(new UnityEngine.Rect(body.xMax-44,body.yMax-44,44,44),">",null,false,socialMessagePage01+1<pages,16,false,UxHdAccount))socialMessagePage01++;}
}
/// <summary>
/// Switching tabs resets the page and selection, and the next rebuild sees the changed mode.
/// </summary>
private void SocialChronicleTabs02(UnityEngine.Rect r){float gap=4,w=(r.width-gap)*.5f;string[] tabs={"Memories","Achievements"};for(int i=0;i<2;i++)if(SocialButton01(new UnityEngine.Rect(r.x+i*(w+gap),r.y,w,44),tabs[i],null,socialChronicleAchievements02==(i==1),true)){socialChronicleAchievements02=i==1;socialChroniclePage02=0;socialChronicleSelection02=null;SocialConsume01();}}
/// <summary>
/// The cache is rebuilt first so that page and selection refer to current entries; the list takes
/// 40% of the width in the compact layout and 36% otherwise.
/// </summary>
private void DrawSocialChronicle02(UnityEngine.Rect body,bool compact){RebuildSocialChronicle02();float gap=compact?8:14;float left=(body.width-gap)*(compact?.40f:.36f);UnityEngine.Rect list=new UnityEngine.Rect(body.x,body.y,left,body.height),detail=new UnityEngine.Rect(list.xMax+gap,body.y,body.width-left-gap,body.height);SocialArt02.Card(detail,false,false);
 // rowH is floor((height-UxSdSep)/3), clamped to 64..98. Adding 6 to the height lets the last row
 // skip its gap: height 400 with rowH 98 gives floor(406/104)=3 rows.
 float rowH=UnityEngine.Mathf.Clamp(UnityEngine.Mathf.FloorToInt((body.height-UxSdSep)/3f),64f,98f);int per=UnityEngine.Mathf.Max(1,UnityEngine.Mathf.FloorToInt((list.height+6)/(rowH+6)));socialChroniclePage02=SocialClientState.Page(socialChroniclePage02,socialChronicleEntries02.Count,per);int first=socialChroniclePage02*per;
 // With no entries, the detail shows the status when the service is not ready or available,
 // otherwise a placeholder; the pager is still drawn.
 if(socialChronicleEntries02.Count==0){SocialArt02.Stage(detail,"rift");SocialArt02.Icon(new UnityEngine.Rect(list.center.x-UxHdAccount,list.y+8f,60f,60f),socialChronicleAchievements02?"seal":"rift",UnityEngine.Color.white);SocialText01(new UnityEngine.Rect(list.x+8,list.y+72,list.width-16,UnityEngine.Mathf.Max(44f,list.height-80)),(!CoreSocial.Ready||!CoreSocial.Available)?CoreSocial.Status:socialChronicleAchievements02?"Your shared milestones will appear here.":"Your shared memories will appear here.",UxDeskReadPx,SocialArt01.Muted,false,false,UnityEngine.TextAnchor.MiddleLeft);DrawSocialChroniclePager02(per);return;}
 // The selection is kept by id across pages; if it is missing, the first entry on the current page
 // becomes selected.
 Hud.SocialChronicleEntry02 entry=null;for(int i=0;i<socialChronicleEntries02.Count;i++)if(socialChronicleEntries02[i].id==socialChronicleSelection02){entry=socialChronicleEntries02[i];break;}if(entry==null){entry=socialChronicleEntries02[first];socialChronicleSelection02=entry.id;}
 // The timeline line spans the rows drawn on this page minus 30 px, never negative.
 SocialArt02.Divider(new UnityEngine.Rect(list.x+13,list.y+UxDeskReadPx,2,UnityEngine.Mathf.Max(0,Math.Min(per,socialChronicleEntries02.Count-first)*(rowH+6)-30)));
 for(int i=0;i<per&&first+i<socialChronicleEntries02.Count;i++){var item=socialChronicleEntries02[first+i];DrawSocialChronicleRow02(new UnityEngine.Rect(list.x+24,list.y+i*(rowH+6),list.width-24,rowH),item,item.id==entry.id,compact);}
 DrawSocialChronicleDetail02(detail,entry,compact);DrawSocialChroniclePager02(per);
}
/// <summary>
/// The cache key is the state reference, the mode and the actor, so changes made inside the same
/// state object do not trigger a rebuild. A new actor resets page and selection, and entries stay
/// empty without state, with a self account that differs from the actor, or with actor &lt;= 0.
/// </summary>
private void RebuildSocialChronicle02(){SocialState state=CoreSocial.State;int actor=CoreSocial.Actor;if(ReferenceEquals(state,socialChronicleSource02)&&socialChronicleBuiltMode02==socialChronicleAchievements02&&socialChronicleOwner02==actor)return;if(actor!=socialChronicleOwner02){socialChroniclePage02=0;socialChronicleSelection02=null;}socialChronicleOwner02=actor;socialChronicleSource02=state;socialChronicleBuiltMode02=socialChronicleAchievements02;socialChronicleEntries02.Clear();if(state==null||state.self?.accountId!=actor||actor<=0)return;
 // Entries with a null value, a non-positive account, a blocked account or an empty id are skipped
 // in both modes.
 if(socialChronicleAchievements02){if(state.achievements!=null)foreach(var a in state.achievements){if(a==null||a.accountId<=0||SocialClientState.Contains(state.blockedIds,a.accountId)||string.IsNullOrEmpty(a.id))continue;socialChronicleEntries02.Add(new Hud.SocialChronicleEntry02{id=a.id,accountId=a.accountId,kind=a.kind,tier=a.tier,at=a.unlockedAt,title=SocialAchievementTitle01(a.kind,a.tier)});}}
 else if(state.history!=null)foreach(var h in state.history){if(h==null||h.accountId<=0||SocialClientState.Contains(state.blockedIds,h.accountId)||string.IsNullOrEmpty(h.id))continue;socialChronicleEntries02.Add(new Hud.SocialChronicleEntry02{id=h.id,accountId=h.accountId,kind=h.kind,map=h.map,at=h.at,title=SocialHistoryTitle01(h.titleKey,h.kind)});}
 // Newest first, with equal timestamps ordered by ordinal id so the order stays the same between
 // rebuilds.
 socialChronicleEntries02.Sort((a,b)=>{int c=b.at.CompareTo(a.at);return c==0?string.CompareOrdinal(a.id,b.id):c;});
}
/// <summary>
/// The hover value is keyed by a hash of the entry id and only advances on Repaint, moving toward 1
/// while open, not releasing and under the mouse, at unscaledDeltaTime/NpcPromptOutTime per frame.
/// Unselected rows overlay a selected card at 65% of that alpha.
/// </summary>
private void DrawSocialChronicleRow02(UnityEngine.Rect r,Hud.SocialChronicleEntry02 entry,bool selected,bool compact){SocialArt02.Card(r,selected,false);int hover=(entry.id.GetHashCode()*397+134227);float value;socialHover01.TryGetValue(hover,out value);if(UnityEngine.Event.current.type==UnityEngine.EventType.Repaint){value=UnityEngine.Mathf.MoveTowards(value,socialOpen01&&!socialRelease01&&r.Contains(mouse)?1:0,UnityEngine.Time.unscaledDeltaTime/NpcPromptOutTime);socialHover01[hover]=value;if(!selected&&value>.001f){var old=UnityEngine.GUI.color;UnityEngine.GUI.color=new UnityEngine.Color(old.r,old.g,old.b,old.a*value*.65f);SocialArt02.Card(r,true,false);UnityEngine.GUI.color=old;}}
 float icon=UnityEngine.Mathf.Min(r.height-14,compact?50f:72f);SocialArt02.Icon(new UnityEngine.Rect(r.x+7,r.center.y-icon*.5f,icon,icon),SocialChronicleIcon02(entry),UnityEngine.Color.white);
 float x=r.x+icon+13,w=r.xMax-x-8;bool tight=r.height<70f;SocialText01(new UnityEngine.Rect(x,r.y+5,w,tight?20:27),entry.title,tight?14:compact?16:19,SocialArt01.Ivory,false,false,UnityEngine.TextAnchor.MiddleLeft);
 SocialText01(new UnityEngine.Rect(x,r.y+(tight?26:34),w,17f),SocialChroniclePerson02(entry.accountId),13,SocialArt01.Muted,true,false,UnityEngine.TextAnchor.MiddleLeft);
 SocialText01(new UnityEngine.Rect(x,r.yMax-20f,w,17f),SocialChronicleDate02(entry.at,true),13,SocialArt01.Muted,true,false,UnityEngine.TextAnchor.MiddleLeft);
 SocialArt02.Icon(new UnityEngine.Rect(r.x-UxPauseSessionTitle,r.center.y-8f,16,16),"bond-emblem",selected?SocialArt01.Violet:SocialArt01.Ivory);
 // A hit here updates the selection that DrawSocialChronicle02 reads on the next frame.
 if(SocialChronicleHit02(r))socialChronicleSelection02=entry.id;
}
/// <summary>
/// The scaled rect is recorded on every call, click or not. The method returns true only for button
/// 0 inside the rect while open, not releasing and phase &gt;= 0.95, and it clears clicked so the
/// click acts once.
/// </summary>
private bool SocialChronicleHit02(UnityEngine.Rect r){socialActionPixels01.Add(new UnityEngine.Rect(socialSafe01.position+r.position*SocialPresentationScale02,r.size*SocialPresentationScale02));if(!socialOpen01||!clicked||clickButton!=0||!r.Contains(mouse)||socialRelease01||socialPhase01<.95f)return false;clicked=false;SocialConsume01();return true;}
/// <summary>
/// Example with height 300: outer 12, c.height 276, two columns, titleH 30, avatar 58, footerH
/// 6+30+5+58+4+34=137, wanted max(62,146.3), so imageH = max(44, min(146.3, 139)) = 139.
/// </summary>
private void DrawSocialChronicleDetail02(UnityEngine.Rect r,Hud.SocialChronicleEntry02 entry,bool compact){bool narrow=r.height<180f,vertical=r.height<=260f;float outer=narrow?8:12;UnityEngine.Rect c=new UnityEngine.Rect(r.x+outer,r.y+outer,r.width-outer*2,r.height-outer*2);bool twoColumn=!narrow&&c.height>=190f;float titleH=narrow?21f:30f,avatar=twoColumn?(vertical?42f:58f):19f,footerH=(narrow?3:6)+titleH+(narrow?1:5)+avatar+(twoColumn?4:0)+34,wanted=narrow?c.height-76f:UnityEngine.Mathf.Max(62f,c.height*(vertical?.43f:.53f)),imageH=UnityEngine.Mathf.Max(44f,UnityEngine.Mathf.Min(wanted,c.height-footerH));
 // The backdrop is chosen by kind: boss kinds, bond, otherwise rift.
 UnityEngine.Rect image=new UnityEngine.Rect(c.x,c.y,c.width,imageH);SocialArt02.Stage(image,entry.kind=="boss"||entry.kind=="first_boss"?"scene-memory-boss":entry.kind=="bond"?"bond":"scene-memory-rift");SocialText01(new UnityEngine.Rect(image.x+7,image.yMax-UxPauseSessionTitle,image.width-14,17),"Illustration",13,SocialArt01.Muted,false,false,UnityEngine.TextAnchor.MiddleLeft);
 float y=image.yMax+(narrow?3:6);SocialText01(new UnityEngine.Rect(c.x,y,c.width,titleH),entry.title,narrow?16:compact?21:26,SocialArt01.Ivory,false,false,UnityEngine.TextAnchor.MiddleLeft);y+=titleH+(narrow?1:5);
 // The own portrait is drawn only when self matches the acting account; an unknown other profile
 // leaves its slot empty.
 if(twoColumn){float each=avatar;SocialProfile self=CoreSocial.State?.self,other=SocialChronicleProfile02(entry.accountId);if(self!=null&&self.accountId==CoreSocial.Actor)DrawSocialChroniclePortrait02(new UnityEngine.Rect(c.x,y,each,each),self);if(other!=null)DrawSocialChroniclePortrait02(new UnityEngine.Rect(c.x+each+UxDeskReadPx,y,each,each),other);SocialText01(new UnityEngine.Rect(c.x+each+2,y,13,each),"+",17,SocialArt01.Violet,true,false,UnityEngine.TextAnchor.MiddleCenter);SocialText01(new UnityEngine.Rect(c.x+each*2+MobileTrackDivider,y,UnityEngine.Mathf.Max(0,c.width-each*2-MobileTrackDivider),each),SocialChroniclePerson02(CoreSocial.Actor)+" · "+SocialChroniclePerson02(entry.accountId),14,SocialArt01.Ivory,true,false,UnityEngine.TextAnchor.MiddleLeft);y+=each+4;}
 else{SocialText01(new UnityEngine.Rect(c.x,y,c.width,19f),SocialChroniclePerson02(CoreSocial.Actor)+" + "+SocialChroniclePerson02(entry.accountId),13,SocialArt01.Ivory,true,false,UnityEngine.TextAnchor.MiddleLeft);y+=19f;}
 // The map prefix is added only when the entry has a map.
 string detailText=(string.IsNullOrEmpty(entry.map)?"":SocialChronicleMap02(entry.map)+" · ")+SocialChronicleDate02(entry.at,false);SocialText01(new UnityEngine.Rect(c.x,y,c.width,UnityEngine.Mathf.Min(34f,Math.Max(17f,c.yMax-y))),detailText,13,SocialArt01.Muted,true,false,UnityEngine.TextAnchor.MiddleLeft);
 // The kind icon sits in the image's top-right corner, capped at 62% of the image height.
 float icon=UnityEngine.Mathf.Min(UxTabsButtonH,image.height*.62f);SocialArt02.Icon(new UnityEngine.Rect(image.xMax-icon-6,image.y+6,icon,icon),SocialChronicleIcon02(entry),UnityEngine.Color.white);
}
private void DrawSocialChroniclePortrait02(UnityEngine.Rect r,SocialProfile profile){SocialArt02.Card(r,false,false);UnityEngine.Texture av=SocialPortrait02(profile,r,true);if(av)UnityEngine.GUI.DrawTexture(r,av,UnityEngine.ScaleMode.ScaleAndCrop,true);}
/// <summary>
/// The page is clamped to the page count, and turning a page clears the selection so the first
/// entry of the new page gets picked.
/// </summary>
private void DrawSocialChroniclePager02(int per){UnityEngine.Rect footer=SocialFooter02;int pages=SocialClientState.PageCount(socialChronicleEntries02.Count,per);socialChroniclePage02=UnityEngine.Mathf.Clamp(socialChroniclePage02,0,pages-1);if(SocialButton01(new UnityEngine.Rect(footer.x,footer.y,44,44),"<",null,false,socialChroniclePage02>0,16,false,UxHdAccount)){socialChroniclePage02--;socialChronicleSelection02=null;SocialConsume01();}SocialText01(new UnityEngine.Rect(footer.x+50,footer.y,footer.width-100,44),(socialChroniclePage02+1)+" / "+pages,14,SocialArt01.Muted,true,false,UnityEngine.TextAnchor.MiddleCenter);if(SocialButton01(new UnityEngine.Rect(footer.xMax-44,footer.y,44,44),">",null,false,socialChroniclePage02+1<pages,16,false,UxHdAccount)){socialChroniclePage02++;socialChronicleSelection02=null;SocialConsume01();}}
/// <summary>
/// The bond badge tier is clamped to 1..4; unknown kinds use "seal".
/// </summary>
private static string SocialChronicleIcon02(Hud.SocialChronicleEntry02 entry){return entry.kind=="bond"?"badge"+UnityEngine.Mathf.Clamp(entry.tier,1,4):entry.kind=="boss"||entry.kind=="first_boss"?"boss":entry.kind=="rift"||entry.kind=="first_rift"?"rift":"seal";}
/// <summary>
/// Lookup order is self, then the current profile unless blocked, then friends, then members;
/// returns null when none match.
/// </summary>
private SocialProfile SocialChronicleProfile02(int accountId){SocialState state=CoreSocial.State;if(state?.self?.accountId==accountId)return state.self;if(CoreSocial.Profile?.accountId==accountId&&!SocialClientState.Contains(state?.blockedIds,accountId))return CoreSocial.Profile;foreach(var rows in new[]{state?.friends,state?.members})if(rows!=null)foreach(var row in rows)if(row!=null&&row.accountId==accountId)return row;return null;}
}
}
