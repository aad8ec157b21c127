/*
 * Draws the social panel's Friends, Requests and Recent tabs and the helpers they share.
 * DrawSocialFriends02 builds the row list, cuts it into pages, draws each visible row and, in the
 * wide layout, a detail panel beside the list, then the footer with the search or request buttons
 * and the page arrows. The rows and the detail panel share the focus fields (socialFocus02,
 * socialFocusRow02, socialFocusFallback02): rows write them through SocialFocusPlayer02, and the
 * detail panel reads them back through SocialFocused02. Action buttons are enabled only while
 * CoreSocial reports Ready, Available and not Busy. The last helpers turn party layout rects from
 * draw space into pixels.
 */
using System;
using UnityEngine;
namespace Jalsafen{
public partial class Hud:MonoBehaviour{
/// <summary>
/// Searches in a fixed order and returns the first match: self, then the loaded CoreSocial.Profile,
/// then friends, incoming, outgoing, members, blocked and muted. Null collections and null entries
/// are skipped, and the result is null when nothing matches.
/// </summary>
SocialProfile SocialPerson02(int id){SocialState state=CoreSocial.State;if(state?.self?.accountId==id)return state.self;if(CoreSocial.Profile?.accountId==id)return CoreSocial.Profile;foreach(SocialProfile[] collection in new[]{state?.friends,state?.incoming,state?.outgoing,state?.members,state?.blocked,state?.muted})if(collection!=null)foreach(SocialProfile item in collection)if(item!=null&&item.accountId==id)return item;return null;}
/// <summary>
/// The loaded profile wins when it belongs to the focused id. Otherwise the cached lists are
/// searched, and last comes the fallback stored by SocialFocusPlayer02, so the detail panel still
/// has a name while the profile is loading.
/// </summary>
SocialProfile SocialFocused02()=>CoreSocial.Profile?.accountId==socialFocus02?CoreSocial.Profile:SocialPerson02(socialFocus02)??socialFocusFallback02;
/// <summary>
/// Ids of zero or below are ignored. A new profile request goes out only when the loaded profile is
/// someone else, and either the focus just changed or no load is running and the 15-second retry
/// window has passed. Example: focusing the same id at unscaled time 10 sets the retry time to 25,
/// so repeated per-frame calls before 25 send no new request.
/// </summary>
void SocialFocusPlayer02(int id,SocialProfile fallback=null,string handle=null){if(id<=0)return;bool changed=socialFocus02!=id;socialFocusFallback02=fallback;socialFocus02=id;socialAccount01=id;socialHandle01=handle??fallback?.account;socialRemote01=null;socialRemoteObject01=null;if(CoreSocial.Profile?.accountId!=id&&(changed||(!CoreSocial.ProfileLoading&&Time.unscaledTime>=socialProfileRetry01))){CoreSocial.CancelProfile();CoreSocial.OpenProfile(id,socialHandle01);socialProfileRetry01=Time.unscaledTime+15;}}
/// <summary>
/// Resetting socialFocus02 to 0 is what makes the next DrawSocialFriends02 pass focus the first
/// visible row again.
/// </summary>
void SocialRoute02(int tab){ResetSocialPartyUI03();SocialCloseTyping01();socialView01=SocialView01.Hub;socialTab01=tab;socialPage01=0;socialFriendDetail02=false;socialIntent01=false;socialRemote01=null;socialRemoteObject01=null;socialConfirm01=null;socialFocus02=0;socialFocusRow02=null;socialFocusFallback02=null;CoreSocial.FirstPage();SocialConsume01();}
/// <summary>
/// Three equal buttons with two 4 px gaps: a 300 px strip gives (300-8)/3 ≈ 97.3 px per button.
/// </summary>
void SocialFriendsTabs02(Rect r){string[] labels={"Friends","Requests","Recent"};float width=(r.width-2*4)/3;for(int i=0;i<3;i++)if(SocialButton01(new Rect(r.x+i*(width+4),r.y,width,(44)),labels[i],null,socialTab01==i,true,SocialDesktopBoard02?16:14,false,30))SocialRoute02(i);}
void DrawSocialFriends02(Rect body,bool compact){
 BuildSocialRows01();
 // In the compact layout socialFriendDetail02 swaps the whole list for the detail view. The row
 // Profile button turns it on and the "<" footer buttons turn it off.
 if(compact&&socialFriendDetail02){DrawSocialFriendDetail02(body,true);return;}
 // On the Requests tab a status line is drawn in the bottom 24 px, and the body shrinks by 28 px
 // so the list does not cover it.
 if(socialTab01==1){string status=SocialRequestStatus02();if(!string.IsNullOrEmpty(status)){SocialText01(new Rect(body.x+4,body.yMax-24,body.width-8,24),status,13,SocialArt02.Ivory,false,false,TextAnchor.MiddleLeft);body.height-=28;}}
 // In the wide layout the list gets 44% of the width left after the gap: a 1000 px body gives
 // (1000-12)*.44 ≈ 434.7 px. Row height splits the list among 3 rows (2 when compact): 400 px tall
 // with 12 px gaps gives (400-24)/3 ≈ 125.3 px.
 float gap=compact?8:12;float listWidth=compact?body.width:(body.width-gap)*.44f;Rect list=new Rect(body.x,body.y,listWidth,body.height);int visible=compact?2:3;float rowHeight=(list.height-(visible-1)*gap)/visible;
 // The page index is passed through SocialClientState.Page with the row count and page size before
 // the first row index is computed from it.
 socialPage01=SocialClientState.Page(socialPage01,socialRows01.Count,visible);int first=socialPage01*visible;
 if(socialRows01.Count==0)DrawSocialFriendsEmpty02(list);
 // While nothing is focused, each row drawn tries to take focus. Once SocialFocusPlayer02 accepts
 // a positive id, socialFocus02 is no longer 0, so focus settles on the first visible row with a
 // positive account id. A stub profile built from the row name is used as the fallback when no
 // cached profile exists.
 for(int slot=0;slot<visible&&first+slot<socialRows01.Count;slot++){SocialListRow01 item=socialRows01[first+slot];SocialProfile person=SocialPerson02(item.accountId);Rect row=new Rect(list.x,list.y+slot*(rowHeight+gap),list.width,rowHeight);DrawSocialFriendRow02(row,item,person,compact);if(socialFocus02<=0){socialFocusRow02=SocialRowKey02(item);SocialFocusPlayer02(item.accountId,person??new SocialProfile{accountId=item.accountId,heroName=item.name});}}
 if(!compact)DrawSocialFriendDetail02(new Rect(list.xMax+gap,body.y,body.width-listWidth-gap,body.height),false);
 DrawSocialFriendsFooter02(visible);
}
/// <summary>
/// Message priority: the CoreSocial status while the service is not ready or not available, then a
/// loading text while reading or changing pages, and only then the tab's own empty text.
/// </summary>
void DrawSocialFriendsEmpty02(Rect r){SocialArt02.Stage(r,"courtyard");float icon=Mathf.Min(88,r.height*.46f);SocialArt02.Icon(new Rect(r.center.x-icon*.5f,r.y+10,icon,icon),socialTab01==1?"friend-request":"pair",Color.white);string text=!CoreSocial.Ready||!CoreSocial.Available?CoreSocial.Status:CoreSocial.Reading||CoreSocial.PagePending?"Loading social features...":socialTab01==0?"Add someone you enjoyed playing with.":socialTab01==1?"No pending requests.":"Your recent companions will appear here.";SocialText01(new Rect(r.x+16,r.yMax-Mathf.Min(72,r.height*.45f),r.width-32,Mathf.Min(64,r.height*.40f)),text,16,SocialArt02.Ivory,false,false,TextAnchor.LowerCenter);}
void DrawSocialFriendRow02(Rect r,SocialListRow01 item,SocialProfile person,bool compact){bool selected=SocialRowKey02(item)==socialFocusRow02;SocialArt02.Card(r,selected);float portrait=Mathf.Min(compact?60:(SocialDesktopBoard02?76:68),r.height-12);Rect image=new Rect(r.x+7,r.center.y-portrait*.5f,portrait,portrait);SocialArt02.PortraitFrame(image,selected);SocialDrawPortrait02(person,new Rect(image.x+3,image.y+3,image.width-6,image.height-6),true);
 float actionWidth=compact?78:Mathf.Min(94,r.width*.24f);float x=image.xMax+8,w=r.xMax-actionWidth-10-x;SocialText01(new Rect(x,r.y+5,w,compact?26:30),item.name,compact?18:20,SocialArt02.Ivory,true,false,TextAnchor.UpperLeft);
 // Request rows that carry an op show their detail text. Other rows show class and level when a
 // profile with a positive level exists. The class id is clamped to 0..5 before the cast to
 // PlayerClass.
 bool request=socialTab01==1&&!string.IsNullOrEmpty(item.op);string identity=request?item.detail:(person!=null&&person.level>0?Loc.T(((PlayerClass)Mathf.Clamp(person.classId,0,5)).ToString())+" · "+Loc.T("LV ")+person.level:item.detail);
 SocialText01(new Rect(x,r.y+(compact?30:35),w,22),identity,13,SocialArt02.Muted,true,false,TextAnchor.UpperLeft);
 // This third line appears only in the wide layout on rows at least 82 px tall. On the Friends tab
 // it is replaced by Away, Online or Offline, with the map title appended when the player is
 // online and person.map parses as a MapId.
 if(!compact&&r.height>=82){string second=request&&person!=null&&person.level>0?Loc.T(((PlayerClass)Mathf.Clamp(person.classId,0,5)).ToString())+" · "+Loc.T("LV ")+person.level:item.detail;if(person!=null&&socialTab01==0){second=Loc.T(person.away?"Away":person.online?"Online":"Offline");if(person.online&&Enum.TryParse(person.map,out MapId map))second+=" · "+Loc.T(Regions.Meta(map).title);}SocialText01(new Rect(x,r.y+60,w,22),second,14,person!=null&&person.online?SocialArt02.Ivory:SocialArt02.Muted,true,false,TextAnchor.UpperLeft);if(person!=null&&person.vip)SocialArt02.Icon(new Rect(r.xMax-30,r.y+8,22,22),"vip",Color.white);}
 // The presence dot is green only when online and not away. Rows with no profile get no dot.
 if(person!=null){Color dot=person.online&&!person.away?new Color(.45f,.88f,.65f):SocialArt02.Muted;Rect(new Rect(image.xMax-9,image.yMax-9,6,6),dot);}
 // Setting socialFriendDetail02 to compact means the compact layout switches to the detail view on
 // click, while the wide layout only refocuses, since its detail panel is already on screen.
 if(SocialButton01(new Rect(r.xMax-actionWidth-5,r.center.y-22,actionWidth,44),"Profile",null,selected,true,14f,false,30)){socialFocusRow02=SocialRowKey02(item);SocialFocusPlayer02(item.accountId,person??new SocialProfile{accountId=item.accountId,heroName=item.name});socialFriendDetail02=compact;SocialConsume01();}}
void DrawSocialFriendDetail02(Rect r,bool compact){
 // The person comes from the focus state, so this panel shows whatever the rows or the Profile
 // button last focused.
 SocialProfile person=SocialFocused02();SocialArt02.Stage(r,"courtyard");
 // The text reads "Loading player..." only while a profile load is running; otherwise it asks the
 // user to pick someone.
 if(person==null){SocialText01(new Rect(r.x+16,r.center.y-24,r.width-32,48),CoreSocial.ProfileLoading?"Loading player...":"Select a companion",18,SocialArt02.Ivory,false,false,TextAnchor.MiddleCenter);return;}
 // The portrait takes 31% of the panel width when compact and 43% when wide, and the text column
 // starts to its right.
 float portraitX=compact?r.width*.31f:r.width*.43f;Rect image=new Rect(r.x+4,r.y+2,portraitX-4,r.height-4);SocialDrawPortrait02(person,image,false);
 string cosmetic=SeasonProfileCosmetics.Title(SeasonProfileCosmetics.ForProfile(person).title);if(!string.IsNullOrEmpty(cosmetic)){Rect strip=new Rect(image.x+3,image.yMax-28,image.width-6,24);SocialArt02.Card(strip,false,false);SocialText01(strip,cosmetic,13,SocialArt02.Gold,true,false,TextAnchor.MiddleCenter);}
 // The early return after the corner "more" button skips the rest of the panel for this frame.
 Rect more=new Rect(image.x+3,image.y+3,44,44);SocialArt02.Card(more,false,false);SocialArt02.Icon(new Rect(more.x+8,more.y+8,28,28),"more",Color.white);if(SocialCardHit02(more)){SocialSelect01(person.accountId,person.account);SocialConsume01();return;}
 // "denseReue" marks a wide panel 250 px tall or less. It, like the compact layout, uses the 76 px
 // header card instead of 86 px and tighter text offsets below.
 Rect body=new Rect(r.x+portraitX+8,r.y+7,r.width-portraitX-20,r.height-14);bool denseReue=!compact&&r.height<=250;SocialArt02.Card(new Rect(body.x-5,body.y-3,body.width+10,compact||denseReue?76:86),false,false);
 SocialText01(new Rect(body.x,body.y,body.width,compact?27:denseReue?28:34),SocialDisplayName01(person),compact?20:denseReue||SocialDesktopBoard02?22:24,SocialArt02.Ivory,true,false,TextAnchor.MiddleLeft);
 string identity=person.level>0?Loc.T(((PlayerClass)Mathf.Clamp(person.classId,0,5)).ToString())+" · "+Loc.T("LV ")+person.level:Loc.T(person.online?"Online":"Offline");SocialText01(new Rect(body.x,body.y+(compact?26:denseReue?29:36),body.width,denseReue?20:22),identity,14,SocialArt02.Muted,true,false,TextAnchor.MiddleLeft);SocialBadges02(new Rect(body.x,body.y+(compact?49:denseReue?50:61),body.width,22),person);
 // The loaded profile is passed only when it belongs to this person; otherwise DirectedBond
 // receives null.
 SocialBond bond=SocialClientState.DirectedBond(CoreSocial.Profile?.accountId==person.accountId?CoreSocial.Profile:null);
 // In compact mode a non-empty status text replaces the bond tier. The footer is the request
 // accept/decline bar on the Requests tab and the horizontal action row on the others.
 if(compact){string status=socialTab01==1?SocialRequestStatus02():CoreSocial.Status;if(!string.IsNullOrEmpty(status))SocialText01(new Rect(body.x,body.y+81,body.width,48),status,13,SocialArt02.Muted,false,true,TextAnchor.MiddleLeft);else if(bond!=null){SocialArt02.Icon(new Rect(body.x,body.y+81,48,48),"journal",Color.white);SocialText01(new Rect(body.x+54,body.y+83,body.width-54,40),SocialTierName01(bond.tier),16,SocialArt02.Gold,false,false,TextAnchor.MiddleLeft);}if(socialTab01==1)DrawSocialRequestDetailFooter02(person);else DrawSocialFriendActions02(SocialFooter02,person,true);return;}
 float reactionHeight=r.height>320?60:44;float reactionBlock=3*reactionHeight+8;
 // A 400 px tall panel gives reactionHeight 60 and reactionBlock 188. The body is 386 px, so
 // 386-188-86 = 112, clamped to 90. The bond note is drawn only when at least 35 px remain and a
 // bond exists.
 float reactionY=Mathf.Clamp(body.height-reactionBlock-86,0,90);if(reactionY>=35&&bond!=null){Rect note=new Rect(body.x,body.y+86,body.width,reactionY);SocialArt02.Card(note,false,true);SocialArt02.Icon(new Rect(note.x+5,note.y+3,reactionY-6,reactionY-6),"journal",Color.white);SocialText01(new Rect(note.x+reactionY+4,note.y+4,note.width-reactionY-8,note.height-8),SocialTierName01(bond.tier),18,SocialArt02.Ink,false,false,TextAnchor.MiddleLeft);}DrawSocialFriendActions02(new Rect(body.x,body.yMax-reactionBlock,body.width,reactionBlock),person,false);}
/// <summary>
/// Badges are laid out left to right: the x position moves 58 px after VIP and 70 px after rank.
/// LIVE is drawn only if at least 48 px are left.
/// </summary>
void SocialBadges02(Rect r,SocialProfile p){float x=r.x;if(p.vip){SocialArt02.Icon(new Rect(x,r.y,20,20),"vip",Color.white);SocialText01(new Rect(x+23,r.y,30,22),"VIP",13,SocialArt02.Gold,true,false,TextAnchor.MiddleLeft);x+=58;}if(p.rank>0){SocialArt02.Icon(new Rect(x,r.y+1,18,19),"rank",Color.white);SocialText01(new Rect(x+21,r.y,r.xMax-x-21,22),"#"+p.rank,13,SocialArt02.Ivory,true,false,TextAnchor.MiddleLeft);x+=70;}if(p.live&&r.xMax-x>=48){SocialArt02.Icon(new Rect(x,r.y+3,12,16),"live",Color.white);SocialText01(new Rect(x+16,r.y,36,22),"LIVE",13,new Color(1,.46f,.53f),true,false,TextAnchor.MiddleLeft);}}
/// <summary>
/// All actions need the loaded profile to be this person and the service ready, available and idle.
/// In horizontal mode the three cells share the width left after the 56 px back button and two 4 px
/// gaps: 400 px gives (400-56-8)/3 ≈ 109.3 px each.
/// </summary>
void DrawSocialFriendActions02(Rect r,SocialProfile person,bool horizontal){bool action=CoreSocial.Profile?.accountId==person.accountId&&CoreSocial.Ready&&CoreSocial.Available&&!CoreSocial.Busy;bool blocked=SocialClientState.Contains(CoreSocial.State?.blockedIds,person.accountId);bool muted=SocialRelation01(CoreSocial.State?.members,person.accountId);bool party=CoreSocial.HasParty&&(CoreSocial.State.members?.Length??0)>=4;float fourWidth=horizontal?(r.width-56-2*4)/3:r.width;float fourHeight=horizontal?44:Mathf.Max(44,(r.height-2*4)/3);
 int count=3;if(horizontal&&SocialButton01(new Rect(r.x,r.y,48,44),"<",null,false,true,16f,false,30)){socialFriendDetail02=false;SocialConsume01();}
 // Inviting also needs the target not to be CoreSocial.Actor, not blocked, not flagged by
 // SocialRelation01, and the caller's party to have fewer than 4 members. Equipment and Bond first
 // store the account, handle and screen-centre anchor that the next view reads.
 for(int a=0;a<count;a++){Rect cell=horizontal?new Rect(r.x+56+a*(fourWidth+4),r.y,fourWidth,44):new Rect(r.x,r.y+a*(fourHeight+4),r.width,fourHeight);string label=a==0?"Invite to group":a==1?"Equipment":"Bond";string id=a==0?"group":a==1?"equipment":"bond";if(SocialButton01(cell,label,id,a==0,action&&(a!=0||(person.accountId!=CoreSocial.Actor&&!blocked&&!muted&&!party)),horizontal?14:fourHeight>50?20:16,false,horizontal?24:fourHeight>50?38:30))
 {if(a==0)CoreSocial.Invite(person.accountId);else {socialAccount01=person.accountId;socialHandle01=person.account;socialAnchor01=SafeFrame.Frame.center;socialFrozen01=default;if(a==1)OpenSocialEquipment04();else {socialView01=SocialView01.Bond;SocialConsume01();}}}}
}
/// <summary>
/// The focused row is found again by its key. Without an op there is nothing to accept, so only the
/// back button is drawn. Decline appears only for rows that carry a reject op.
/// </summary>
void DrawSocialRequestDetailFooter02(SocialProfile person){Rect footer=SocialFooter02;if(SocialButton01(new Rect(footer.x,footer.y,48,44),"<",null,false,true,16f,false,30)){socialFriendDetail02=false;SocialConsume01();}SocialListRow01 row=socialRows01.Find(r=>SocialRowKey02(r)==socialFocusRow02);if(row==null||string.IsNullOrEmpty(row.op))return;float buttonWidth=Mathf.Min(190,(footer.width-160)*.6f);if(SocialButton01(new Rect(footer.x+56,footer.y,buttonWidth,44),SocialRequestAction02(row),null,row.op!="friend_remove",SocialRequestEnabled02(row),15f,false,30))CoreSocial.Act(row.op,row.accountId,row.entity);if(!string.IsNullOrEmpty(row.reject)&&SocialButton01(new Rect(footer.x+60+buttonWidth,footer.y,104,44),SocialRequestPending02(row,true)?"Sending...":"Decline",null,false,CoreSocial.Ready&&CoreSocial.Available&&!CoreSocial.Busy,15f,false,30))CoreSocial.Act(row.reject,row.accountId,row.entity);}
/// <summary>
/// On the Friends tab a successful Find switches to the Player view with account 0 and the searched
/// handle, so the player is looked up by handle. The status text is drawn only when more than 70 px
/// remain before the page controls.
/// </summary>
void DrawSocialFriendsFooter02(int per){Rect footer=SocialFooter02;float rightWidth=142;if(socialTab01==0){float fieldWidth=Mathf.Min(290,footer.width-rightWidth-80);socialSearch01=SocialField01(new Rect(footer.x,footer.y,fieldWidth,44),socialSearch01,64,MobileText.Kind.Text,"social-find","Account name");if(SocialButton01(new Rect(footer.x+fieldWidth+4,footer.y,72,44),"Find",null,false,CoreSocial.Ready&&CoreSocial.Available&&!CoreSocial.Busy&&!string.IsNullOrWhiteSpace(socialSearch01),16f,false,30))if(CoreSocial.Find(socialSearch01)){socialAccount01=0;socialHandle01=SocialClientState.Handle(socialSearch01);socialRemote01=null;socialRemoteObject01=null;socialView01=SocialView01.Player;socialFrozen01=default;socialAnchor01=SafeFrame.Frame.center;SocialConsume01();}float status=footer.x+fieldWidth+82;if(footer.xMax-rightWidth-status>70)SocialText01(new Rect(status,footer.y,footer.xMax-rightWidth-status-6,44),CoreSocial.Status,13,SocialArt02.Muted,false,false,TextAnchor.MiddleLeft);}
else{SocialListRow01 row=socialRows01.Find(r=>SocialRowKey02(r)==socialFocusRow02);if(row!=null&&!string.IsNullOrEmpty(row.op)){float actionWidth=Mathf.Min(174,(footer.width-rightWidth-8)*.5f);if(SocialButton01(new Rect(footer.x,footer.y,actionWidth,44),SocialRequestAction02(row),null,row.op!="friend_remove",SocialRequestEnabled02(row),14f,false,30))CoreSocial.Act(row.op,row.accountId,row.entity);if(!string.IsNullOrEmpty(row.reject)&&SocialButton01(new Rect(footer.x+actionWidth+4,footer.y,104,44),SocialRequestPending02(row,true)?"Sending...":"Decline",null,false,CoreSocial.Ready&&CoreSocial.Available&&!CoreSocial.Busy,14f,false,30))CoreSocial.Act(row.reject,row.accountId,row.entity);}else SocialText01(new Rect(footer.x,footer.y,footer.width-rightWidth-10,44),CoreSocial.Status,13,SocialArt02.Muted,false,false,TextAnchor.MiddleLeft);}
 // Paging is local first and remote second. The arrows move through local pages, and only at
 // either end call CoreSocial.PreviousPage or NextPage and reset to page 0. hiddenFriends treats
 // the server as holding 30 friends per page: with cursor 0 and 45 friend ids, 45 > 30 keeps ">"
 // enabled. The product is computed in long.
 int pageCount=SocialClientState.PageCount(socialRows01.Count,per);if(SocialButton01(new Rect(footer.xMax-rightWidth,footer.y,44,44),"<",null,false,socialPage01>0||CoreSocial.PreviousPageAvailable,16f,false,30)){if(socialPage01>0)socialPage01--;else{CoreSocial.PreviousPage();socialPage01=0;}}SocialText01(new Rect(footer.xMax-rightWidth+46,footer.y,48,44),(socialPage01+1)+" / "+pageCount,13,SocialArt02.Muted,true,false,TextAnchor.MiddleCenter);bool hiddenFriends=socialTab01==0&&((CoreSocial.State?.friendIds?.Length??0)>(long)(CoreSocial.PageCursor+1)*30);if(SocialButton01(new Rect(footer.xMax-44,footer.y,44,44),">",null,false,!CoreSocial.PagePending&&(socialPage01+1<pageCount||hiddenFriends),16f,false,30)){if(socialPage01+1<pageCount)socialPage01++;else{CoreSocial.NextPage();socialPage01=0;}}}
/// <summary>
/// The op and entity are part of the key, so two rows for the same account with different ops stay
/// distinct when matched against socialFocusRow02.
/// </summary>
static string SocialRowKey02(SocialListRow01 row)=>row.accountId+":"+row.op+":"+row.entity;
/// <summary>
/// The leave-group warning shows only when CoreSocial is idle, has no operation status and the
/// player is already in a party; otherwise CoreSocial.Status is returned.
/// </summary>
static string SocialRequestStatus02()=>CoreSocial.Busy||!string.IsNullOrEmpty(CoreSocial.OperationStatus)||!CoreSocial.HasParty?CoreSocial.Status:"Leave your current group before accepting another invitation.";
/// <summary>
/// Busy alone is not enough: the pending operation must be this row's op (or its reject op), or
/// unset for the accept side. The target must match by entity id when the row has one, otherwise by
/// account id.
/// </summary>
static bool SocialRequestPending02(SocialListRow01 row,bool reject=false)=>CoreSocial.Busy&&(CoreSocial.PendingOperation==(reject?row.reject:row.op)||(!reject&&CoreSocial.PendingOperation==null))&&(!string.IsNullOrEmpty(row.entity)?CoreSocial.PendingEntityId==row.entity:CoreSocial.PendingTargetAccountId==row.accountId);
/// <summary>
/// Label priority: "Sending..." while pending, then party or friend accept wording, then the row's
/// own label, then "Accept".
/// </summary>
static string SocialRequestAction02(SocialListRow01 row)=>SocialRequestPending02(row)?"Sending...":row.op=="party_accept"?CoreSocial.HasParty?"Already in a group":"Accept group":row.op=="friend_accept"?"Accept friendship":row.label??"Accept";
/// <summary>
/// Party accepts are also disabled while already in a party, and every action is disabled while a
/// page change is pending.
/// </summary>
static bool SocialRequestEnabled02(SocialListRow01 row)=>CoreSocial.Ready&&CoreSocial.Available&&!CoreSocial.Busy&&!CoreSocial.PagePending&&(row.op!="party_accept"||!CoreSocial.HasParty);
/// <summary>
/// Converts the chat viewport from scaled draw space to pixels: with safe origin (10,20), viewport
/// position (100,50) and scale 2, the result starts at (210,120).
/// </summary>
public Rect SocialChatViewportPixels02=>new Rect(socialSafe01.position+socialChatViewport02.position*socialDrawScale02,socialChatViewport02.size*socialDrawScale02);
/// <summary>
/// A new 4-element array is built on each read, one pixel rect per party member slot.
/// </summary>
public Rect[] SocialPartyMemberPixels03{get{Rect[] result=new Rect[4];for(int i=0;i<4;i++)result[i]=PartyPixels03(socialPartyMemberRects03[i]);return result;}}
public Rect SocialPartyRulesButtonPixels03=>PartyPixels03(socialPartyRulesButton03);
/// <summary>
/// Offsets by the safe-area origin after scaling both position and size by socialDrawScale02.
/// </summary>
Rect PartyPixels03(Rect r)=>new Rect(socialSafe01.position+r.position*socialDrawScale02,r.size*socialDrawScale02);
/// <summary>
/// Any mode string other than the three known ones shows as "Unavailable".
/// </summary>
static string SocialPartyModeName03(string mode)=>mode=="round_robin"?"Round robin":mode=="random"?"Random loot":mode=="free"?"Free pickup":"Unavailable";
/// <summary>
/// An em dash is shown when the member is null, the power is unknown, or the power is negative.
/// </summary>
static string SocialPartyPower03(SocialProfile member)=>member!=null&&member.powerKnown&&member.power>=0?RegionHudCount(member.power):"—";
/// <summary>
/// With no party the leader id falls back to 0.
/// </summary>
string SocialPartyLeaderName03(){SocialProfile leader=SocialPartyMember03(CoreSocial.State?.party?.leaderAccountId??0);return leader==null?Loc.T("Unavailable"):SocialDisplayName01(leader);}
/// <summary>
/// The crystal mark grows in steps: 36 px tall and 28 px wide at font 30 or above, 32 px at 24 or
/// above, otherwise 30 px and 24 px wide. The title starts markWidth+8 px to the right.
/// </summary>
void DrawPartyHeaderTitle06(Rect r,string title,float font){float mark=font>=30?36:font>=24?32:30;float markWidth=font>=30?28:24;float gap=markWidth+8;PartyLootArt06.Crystal(new Rect(r.x,r.center.y-mark*.5f,markWidth,mark));SocialText01(new Rect(r.x+gap,r.y,Mathf.Max(0,r.width-gap),r.height),Loc.Upper(Loc.T(title)),font,SocialArt02.Ivory,true,false,TextAnchor.MiddleLeft);}
/// <summary>
/// Measures the single-line width of bold text in the reading font. It leaves these settings on the
/// shared socialStyle01. A null value is measured as empty.
/// </summary>
float PartyHeaderMeasure06(string value,float font){SocialFonts01();socialStyle01.font=socialReading01;socialStyle01.fontSize=Mathf.RoundToInt(font);socialStyle01.fontStyle=FontStyle.Bold;socialStyle01.wordWrap=false;return socialStyle01.CalcSize(new GUIContent(value??"")).x;}
}
}
