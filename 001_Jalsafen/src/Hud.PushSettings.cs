/*
 * Draws a chat speech bubble beside an anchor point, and draws the entry row and full page for
 * notification preferences inside the settings screens. The bubble code runs only on Repaint and
 * advances a motion state. It tries layouts and placements in a fixed order, then pages and types
 * in the text. The settings code routes through DrawSettingsGameWithPush or
 * DrawMobileGameWithPush: clicking the entry row sets pushSettingsPane, the page's Back button
 * clears it, and each draw records pixel rects for the public properties. Region HUD helpers at
 * the end size portrait-layout elements.
 */
using UnityEngine;
namespace Jalsafen{
public partial class Hud:MonoBehaviour{
 void DrawPipSpeechPixels09(StreamChat.Line incoming,Vector2 anchor,Rect frame,float scale,bool touch,float now,Matrix4x4 pixelsToGui){
  // Exits before the motion step on every non-Repaint event, so layout and input passes in the
  // same frame neither advance the animation nor clear the recorded rects.
  if(Event.current==null||Event.current.type!=EventType.Repaint)return;
  pip09DrawFrame=Time.frameCount;ClearPipSpeechRects09();
  pip10Motion.Step(incoming,now,PauseReducedMotion);if(!pip10Motion.Visible)return;
  // The scale argument is replaced here: touch uses the display pixel ratio, otherwise frame
  // height over 1080 clamped to 1..2, so a 1620-high frame gives 1.5 and a 720-high frame gives 1.
  StreamChat.Line line=pip10Motion.Line;scale=touch?PauseDisplayMetrics.PixelRatio:Mathf.Clamp(frame.height/1080f,1f,2f);
  // Cached obstacles count only if they were built for this same frame rect, at most two frames
  // ago, with the same dpi, context, touch mode and ratio. On touch, a stale cache suppresses the
  // bubble on the next line.
  pip11UseObstacles=(touch||pip11Obstacles.Count>0)&&pip11ObstacleFrame==frame&&Time.frameCount>=pip11ObstacleBorn&&Time.frameCount-pip11ObstacleBorn<=2&&pip11ObstacleDpi==Screen.dpi&&pip11ObstacleContext==PipObstacleContext11()&&pip11ObstacleTouch==touch&&pip11ObstacleRatio==(touch?scale:1f);
  if(touch&&!pip11UseObstacles)return;
  // Pad is never below 8; at scale 1.5 it is 12. The frontier is then inset inward, with Ceil on
  // the origin and Floor on the size, so it never exceeds the padded frame.
  float pad=Mathf.Max(8f,Mathf.Round(8f*scale));
  Rect frontier=new Rect(Mathf.Ceil(frame.x+pad),Mathf.Ceil(frame.y+pad),Mathf.Floor(frame.width-pad*2f),Mathf.Floor(frame.height-pad*2f));
  // Below a 180 by 100 usable area, or with the anchor outside the frame, nothing is drawn.
  if(frontier.width<180f||frontier.height<100f||!frame.Contains(anchor))return;
  PipSpeechVector10 vector=PipSpeechVector10.Resource;if(vector==null||!vector.HasPart("frame")||!vector.HasPart("tail"))return;
  pip10Portrait=PipPortrait11.ForPlayer(Player.I);EnsurePipSpeech09(line,frontier,scale,touch);if(pip09BodyStyle==null||string.IsNullOrEmpty(pip09Text))return;
  PipSpeechLayout09 shown=null;PipSpeechPose10 pose=new PipSpeechPose10();string placement=null;
  // Placement preference order: normal above, normal below, wide above, wide below, side right,
  // side left, then the HUD fallbacks. The first pose that succeeds wins.
  if(TryPipPose10(pip09Normal,anchor,frontier,"above",vector,out pose)){shown=pip09Normal;placement="above";}
  if(shown==null&&TryPipPose10(pip09Normal,anchor,frontier,"below",vector,out pose)){shown=pip09Normal;placement="below";}
  if(shown==null&&TryPipPose10(pip09Wide,anchor,frontier,"above",vector,out pose)){shown=pip09Wide;placement="above";}
  if(shown==null&&TryPipPose10(pip09Wide,anchor,frontier,"below",vector,out pose)){shown=pip09Wide;placement="below";}
  if(shown==null&&TryPipPose10(pip09Side,anchor,frontier,"right",vector,out pose)){shown=pip09Side;placement="right";}
  if(shown==null&&TryPipPose10(pip09Side,anchor,frontier,"left",vector,out pose)){shown=pip09Side;placement="left";}
  if(shown==null&&TryPipHudFallback11(pip09Normal,anchor,frontier,vector,out pose,out placement))shown=pip09Normal;
  // The side-layout fallback is tried only on touch.
  if(shown==null&&touch&&TryPipHudFallback11(pip09Side,anchor,frontier,vector,out pose,out placement))shown=pip09Side;
  // The motion offset shifts the body vertically, so the pose is rebuilt from the moved body.
  if(shown==null)return;Rect body=pose.body;body.y+=Mathf.Round(pip10Motion.Offset);
  pose=PipPose10(shown,body,anchor,frontier,placement,vector);
  // Clamp(0, min, max) is zero when bounds fit vertically. If bounds stick 5 above the frontier
  // top, min is 5 and the body moves down 5. If they overhang the bottom by 4, max is -4 and it
  // moves up 4.
  float settle=UnityEngine.Mathf.Clamp(0f,frontier.y-pose.bounds.y,frontier.yMax-pose.bounds.yMax);if(settle!=0f){body.y+=settle;pose=PipPose10(shown,body,anchor,frontier,placement,vector);}
  // Rejects the pose if it still overflows, if body or portrait would cover the anchor, or if it
  // collides with a caption.
  if(!PipFits10(pose.bounds,frontier)||pose.body.Contains(anchor)||pose.portrait.Contains(anchor)||!PipCaptionFree11(pose,0f))return;
  // The Min/Max evaluates to 2.7, split evenly across pages; with 3 pages each page lasts 0.9 of
  // VisualAge.
  float pageDuration=Mathf.Min(2.7f,Mathf.Max(.1f,6.08f))/shown.pageCount;
  // With 0.9 per page, an age of 1.0 gives page 1 starting at row windowRows. The clamp keeps the
  // last page showing once the total time has passed.
  pip14PageIndex=Mathf.Clamp(Mathf.FloorToInt(pip10Motion.VisualAge/pageDuration),0,shown.pageCount-1);pip14PageStart=pip14PageIndex*shown.windowRows;
  pip14PageAlpha=1f;
  // Pages cross-fade over .05: every page except the first fades in, and every page except the
  // last fades out. Reduced motion keeps alpha at 1.
  if(shown.pageCount>1&&!PauseReducedMotion){
   float pageAge=pip10Motion.VisualAge-pip14PageIndex*pageDuration;
   if(pip14PageIndex>0)pip14PageAlpha*=Mathf.Clamp01(pageAge/.05f);
   if(pip14PageIndex<shown.pageCount-1)pip14PageAlpha*=Mathf.Clamp01((pageDuration-pageAge)/.05f);
  }
  float shownBodyOffset=shown.pageCount>1?shown.pageBodyOffsets[pip14PageIndex]:shown.bodyOffset;
  pip09BodyStyle.contentOffset=new Vector2(shown.horizontalInset,shownBodyOffset);pip09HeaderStyle.contentOffset=new Vector2(shown.horizontalInset,shown.nameOffset);
  pip09Shown=shown;pip09Placement=placement;pip09BodyPixels=pose.body;pip09BoundsPixels=pose.bounds;pip10PortraitPixels=pose.portrait;pip09TailTipPixels=pose.tip;
  pip09HeaderPixels=new Rect(pose.body.x+shown.nameX,pose.body.y+shown.headerY,shown.nameWidth,shown.header);
  pip09SenderPixels=new Rect(pip09HeaderPixels.x,pip09HeaderPixels.y,pip09HeaderPixels.width,shown.nameInkHeight);
  float shownTextY=shown.pageCount>1?shown.pageTextYs[pip14PageIndex]:shown.textY;
  // The last page may hold fewer than windowRows lines.
  int shownRows=Mathf.Min(shown.windowRows,shown.lines.Length-pip14PageStart);
  pip09TextPixels=new Rect(pose.body.x+shown.textX,pose.body.y+shownTextY,shown.width-shown.textX-shown.pad,shown.lineHeight*shownRows);
  // The primitive count sums the frame raster and the tail.
  PipSpeechVector10.Raster raster=vector.Geometry("frame",shown.width,shown.height,shown.vectorScale,0f);pip10Primitives=raster.primitives.Length+pose.tail.primitives.Length;
  // The GUI matrix and colour are saved here and restored in the finally block, so an exception
  // mid-draw cannot leak them to later GUI code.
  Matrix4x4 previous=GUI.matrix;Color previousColor=GUI.color;
  try{GUI.matrix=pixelsToGui;GUI.color=new Color(previousColor.r,previousColor.g,previousColor.b,previousColor.a*pip10Motion.Alpha);
   Vector2 arrivalCenter=pose.body.center;float arrivalScale=pip10Motion.Scale;
   // The arrival scale pivots on the body centre and applies to the frame and portrait only. The
   // matrix is reset before the tail, so the tail tip stays on the anchor.
   GUI.matrix=pixelsToGui*Matrix4x4.Translate(new Vector3(arrivalCenter.x,arrivalCenter.y,0f))*Matrix4x4.Scale(new Vector3(arrivalScale,arrivalScale,1f))*Matrix4x4.Translate(new Vector3(-arrivalCenter.x,-arrivalCenter.y,0f));raster.Draw(pose.body.position,0,false);
   if(pip10Portrait)GUI.DrawTexture(pose.portrait,pip10Portrait,ScaleMode.ScaleToFit,true);GUI.matrix=pixelsToGui;pose.tail.Draw(pose.tailOrigin,pose.turns,pose.mirror);
   GUI.BeginClip(pip09SenderPixels);try{GUI.Label(new Rect(0,0,pip09SenderPixels.width,pip09HeaderPixels.height),shown.sender,pip09HeaderStyle);}finally{GUI.EndClip();}
   // Typing time is text length times .03, clamped to .25..9 tenths: 20 characters give .6, so at
   // age .3 progress is .5.
   float progress=Mathf.Clamp01(pip10Motion.VisualAge/Mathf.Clamp(pip09Text.Length*.03f,.25f,.9f));
   // Later pages always show the full text. On the first page, 11 prefixes at progress .5 give
   // prefix ceil(10*.5)=5. Text alpha also includes the page fade.
   int visiblePrefix=pip14PageIndex>0?shown.prefixes.Length-1:Mathf.Clamp(Mathf.CeilToInt((shown.prefixes.Length-1)*progress),0,shown.prefixes.Length-1);GUI.color=new Color(previousColor.r,previousColor.g,previousColor.b,previousColor.a*pip10Motion.Alpha*pip14PageAlpha);
   // Rows are positioned relative to the page start and lifted by the per-prefix extra height for
   // that row, inside a clip to the text rect.
   GUI.BeginClip(pip09TextPixels);try{string[] visibleLines=shown.prefixLines[visiblePrefix];for(int row=pip14PageStart,end=Mathf.Min(visibleLines.Length,pip14PageStart+shown.windowRows);row<end;row++)GUI.Label(new Rect(0,(row-pip14PageStart)*shown.lineHeight-shown.prefixExtraHeight[visiblePrefix][row],pip09TextPixels.width,shown.lineHeight),visibleLines[row],pip09BodyStyle);}finally{GUI.EndClip();}
  }finally{GUI.matrix=previous;GUI.color=previousColor;}
 }
 /// <summary>
 /// These getters expose rects recorded during the most recent draw of the entry row or page.
 /// </summary>
 public Rect PushSettingsPagePixels{get{return pushPagePixels;}}public Rect PushSettingsViewportPixels{get{return pushViewportPixels;}}public Rect PushSettingsActivationPixels{get{return pushActivationPixels;}}
 public Rect PushSettingsEntryPixels{get{return pushEntryPixels;}} public bool PushSettingsPaneOpen{get{return pushSettingsPane;}}
 public Rect PushSettingsEntryButtonPixels{get{return pushEntryButtonPixels;}} public Rect PushSettingsGameViewportPixels{get{return pushGameViewportPixels;}}
 public float PushSettingsEntryTitleCss{get{return pushEntryTitleCss;}} public float PushSettingsEntryBodyCss{get{return pushEntryBodyCss;}}
 /// <summary>
 /// Converts ui units to pixels from the safe-frame origin: with ui 2, a rect at (10,20) lands at
 /// origin plus (20,40), doubled in size.
 /// </summary>
 Rect PushPixels(Rect rect){return new Rect(SafeFrame.Frame.position+rect.position*ui,rect.size*ui);}
 public void OpenNotificationSettings(){
  // Closes activities, switches to settings tab 0 and marks the push pane open.
  CorePush.Boot();CorePush.DismissRewardReminder();if(ActivitiesVisible)CloseActivities();OpenSettings(0);pushSettingsPane=true;
  // Cancels gameplay touches and suppresses primary input until release, so the press that opened
  // the page is not also taken as a click on it.
  TouchControls.CancelGameplayTouches();GameInput.SuppressPrimaryUntilRelease();clicked=false;
 }
 public bool OpenActivitiesFromPush(string tab,int index){
  // Refuses while dead, in combat, choosing a class, traveling, signed out, seat lost or input
  // blocked. It also returns false if activities failed to open.
  if(!Player.I||Player.I.dead||Player.I.InCombat||Game.ChoosingClass||Game.Traveling||!Online.SignedIn||Online.SeatLost||BlockingInput)return false;
  OpenActivities();if(!activitiesOpen)return false;
  actCalendar=tab=="attendance";
  // Index 0 or below becomes 1, then it is clamped to 28 on the attendance calendar or 5
  // otherwise, so 40 on the calendar selects 28.
  actSelected=Mathf.Clamp(index>0?index:1,1,actCalendar?28:5);
  actSelectOnLoad=false;actCalendarFocusPending=actCalendar;return true;
 }
 void DrawSettingsGameWithPush(Player player,Rect body,Color accent){
  if(pushSettingsPane){DrawPushSettingsPage(body,accent);return;}
  // The bar and gap grow with the pixel ratio relative to ui but never fall below UxSdBar and 8.
  float bar=Mathf.Max(UxSdBar,UxCdBar*PauseDisplayMetrics.PixelRatio/ui),gap=Mathf.Max(8f,8f*PauseDisplayMetrics.PixelRatio/ui);
  pushEntryOriginPixels=SafeFrame.Frame.position;pushGameViewportPixels=PushPixels(body);
  DrawPushEntry(new Rect(body.x,body.y,body.width,bar),accent,false);
  // Game settings fill the space below the entry row, never less than 40 high.
  DrawSettingsGame(player,new Rect(body.x,body.y+bar+gap,body.width,Mathf.Max(40f,body.height-bar-gap)),accent);
 }
 void DrawMobileGameWithPush(Rect grid,Color accent){
  if(pushSettingsPane){DrawPushSettingsPage(grid,accent);return;}
  // The required height stacks the bar, gap and game content, plus a gap and 136 for the
  // measurement settings only when AppsFlyer is configured.
  float bar=Mathf.Max(104f,UxCdBar*PauseDisplayMetrics.PixelRatio/ui),gap=Mathf.Max(16f,8f*PauseDisplayMetrics.PixelRatio/ui),content=MobileGameContentHeight29(),settings=CoreAppsFlyer.Configured?136f:0f,required=bar+gap+content+(settings>0f?gap+settings:0f);
  // When content overflows, 18 is taken from the width for the vertical scrollbar.
  bool scroll=required>grid.height;float width=grid.width-(scroll?18:0);Vector2 oldMouse=mouse;bool oldClicked=clicked;bool pointer=new Rect(grid.x,grid.y,width,grid.height).Contains(mouse);
  pushGameViewportPixels=PushPixels(grid);GUISkin oldSkin=GUI.skin;GUI.skin=Class03ScrollSkin();pushGameScroll=GUI.BeginScrollView(grid,pushGameScroll,new Rect(0,0,width,Mathf.Max(required,grid.height)),false,scroll,GUIStyle.none,GUI.skin.verticalScrollbar);
  // Mouse is moved into scroll-content coordinates. Outside the grid it is parked far off-screen
  // and the click is dropped so hidden content can't react.
  try{mouse=pointer?oldMouse-grid.position+pushGameScroll:new Vector2(-10000,-10000);if(!pointer||Event.current.type==EventType.Used)clicked=false;
   // The entry origin subtracts the scroll offset so pushEntryPixels tracks where the row actually
   // appears.
   pushEntryOriginPixels=SafeFrame.Frame.position+(grid.position-pushGameScroll)*ui;
   DrawPushEntry(new Rect(0,0,width,bar),accent,true);DrawMobileGame(new Rect(0,bar+gap,width,content),accent);if(settings>0f)DrawCampaignMeasurementSettings(new Rect(0,bar+gap+content+gap,width,settings),accent);
  }finally{GUI.EndScrollView();GUI.skin=oldSkin;mouse=oldMouse;if(!pointer&&Event.current.type!=EventType.Used)clicked=oldClicked;}
 }
 void DrawPushEntry(Rect row,Color accent,bool mobile){
  // scale is ratio over ui, at least 1.
  float scale=Mathf.Max(1f,PauseDisplayMetrics.PixelRatio/ui);pushEntryScale=ui;pushEntryPixels=new Rect(pushEntryOriginPixels+row.position*ui,row.size*ui);
  Rect(row,Art.Hex("131020"));Frame(row,Art.Hex("40344f"),scale);Rect(new Rect(row.x,row.y+scale,2f*scale,row.height-2f*scale),accent);
  // The button is 180*scale wide but at most 43% of the row, right-aligned with a 6*scale margin.
  float width=Mathf.Min(180f*scale,row.width*.43f);Rect button=new Rect(row.xMax-width-6f*scale,row.center.y-22f*scale,width,44f*scale);pushEntryButtonPixels=new Rect(pushEntryOriginPixels+button.position*ui,button.size*ui);Rect(button,new Color(accent.r*.20f,accent.g*.20f,accent.b*.20f,1));Frame(button,accent,scale);
  // The font and style are created lazily and shared with the settings page.
  if(!pushReadingFont)pushReadingFont=Resources.Load<Font>("JalsafenArt/StreamEntry01/Jersey20-Regular");if(pushStyle==null)pushStyle=new GUIStyle(GUI.skin.label){richText=false,clipping=TextClipping.Clip,padding=new RectOffset(0,0,0,0),margin=new RectOffset(0,0,0,0)};
  if(Event.current.type==EventType.Repaint){
   // Styling and labels run only on Repaint, which is also when the css font sizes are recorded.
   pushStyle.font=pushReadingFont;pushStyle.fontStyle=FontStyle.Normal;pushStyle.wordWrap=false;pushStyle.alignment=TextAnchor.MiddleLeft;float titleWidth=Mathf.Max(0f,button.x-row.x-22f*scale);
   // The css size converts font pixels back to CSS units: fontSize times ui over the pixel ratio.
   pushStyle.fontSize=Mathf.CeilToInt(16f*scale);pushEntryTitleCss=pushStyle.fontSize*ui/PauseDisplayMetrics.PixelRatio;pushStyle.normal.textColor=Art.Hex("f0e8d8");GUI.Label(new Rect(row.x+UxSdSep*scale,row.center.y-20f*scale,titleWidth,22f*scale),Loc.T("Notifications"),pushStyle);
   pushStyle.fontSize=Mathf.CeilToInt(13f*scale);pushEntryBodyCss=pushStyle.fontSize*ui/PauseDisplayMetrics.PixelRatio;pushStyle.normal.textColor=Art.Hex("a89fbd");GUI.Label(new Rect(row.x+UxSdSep*scale,row.center.y+3f*scale,titleWidth,17f*scale),Loc.T("Only the alerts you choose"),pushStyle);
   pushStyle.fontSize=Mathf.CeilToInt(14f*scale);pushStyle.alignment=TextAnchor.MiddleCenter;pushStyle.normal.textColor=Art.Hex("f0e8d8");GUI.Label(button,Loc.T("Choose alerts"),pushStyle);
  }
  // A left click anywhere on the row opens the pane with its scroll reset, and consumes the click.
  if(row.Contains(mouse)&&clicked&&clickButton==0){pushSettingsPane=true;pushSettingsScroll=Vector2.zero;clicked=false;CorePush.Boot();if(!ArtAssets.ValidationMode)Sfx.Play("ui",.5f,.08f);}
 }
 /// <summary>
 /// Both return copies, so callers can't alter the recorded arrays.
 /// </summary>
 public Rect[] PushSettingsCardPixels{get{return (Rect[])pushCardPixels.Clone();}} public PushTextCheck[] PushSettingsTextChecks{get{return pushTextChecks.ToArray();}}
 void DrawPushSettingsPage(Rect body,Color accent){
  // The page draws in CSS units: ui becomes the pixel ratio and VW/VH the page size divided by it.
  // The finally block restores them, including on the early Back returns.
  Matrix4x4 oldMatrix=GUI.matrix;float oldUi=ui,oldW=VW,oldH=VH;Vector2 oldMouse=mouse;pushPagePixels=PushPixels(body);pushCssDensity=PauseDisplayMetrics.PixelRatio;
  // The GUI matrix maps page-local CSS units onto the page's pixel rect, and mouse is read fresh
  // from the event in those units.
  ui=pushCssDensity;VW=pushPagePixels.width/ui;VH=pushPagePixels.height/ui;GUI.matrix=Matrix4x4.TRS((Vector3)pushPagePixels.position,Quaternion.identity,new Vector3(ui,ui,1));mouse=Event.current.mousePosition;
  // In validation mode, a supplied QA pointer in pixels replaces the real mouse.
  if(ArtAssets.ValidationMode&&ActivitiesQaPointerPixels.HasValue)mouse=(ActivitiesQaPointerPixels.Value-pushPagePixels.position)/ui;
  try{
   if(!pushReadingFont)pushReadingFont=Resources.Load<Font>("JalsafenArt/StreamEntry01/Jersey20-Regular");if(pushStyle==null)pushStyle=new GUIStyle(GUI.skin.label){richText=false,clipping=TextClipping.Clip,padding=new RectOffset(0,0,0,0),margin=new RectOffset(0,0,0,0)};
   // The checks are rebuilt each Repaint by PushTextCss.
   if(Event.current.type==EventType.Repaint)pushTextChecks.Clear();
   // Pages under 216 high use the smaller header size and move Back to the bottom row.
   bool shortPage=VH<216f;float headerSize=shortPage?VipGlyphSize07:44;
   if(!shortPage){
    if(PushButtonCss(new Rect(0,0,UxSdBar,44),"Back",true,accent)){pushSettingsPane=false;return;}
   }
   PushTextCss(new Rect(shortPage?0:76,0,VW-(shortPage?0:76),headerSize),"Notifications",18,Art.Hex("f0e8d8"),true,false,TextAnchor.MiddleLeft);
   // The four cards share the space between header and the 44-high action row in a 2x2 grid. With
   // VW 400 and gap 8, each card is 196 wide.
   float top=headerSize+8,bottom=VH-44,gap=8,cardHeight=Mathf.Max(0,bottom-top-gap),viewportY=top;Rect viewport=new Rect(0,viewportY,VW,cardHeight);pushViewportPixels=PushLocalPixels(viewport);
   float itemWidth=(viewport.width-gap)*.5f,itemHeight=(viewport.height-gap)*.5f;
   PushPreferences prefs=CorePush.Preferences;bool ready=CorePush.PreferencesReady;
   // A card is enabled once preferences are ready and push is configured, or while the choice is
   // on, so it can still be switched off. Each click flips one flag and submits it via
   // EditPreferences.
   if(PushChoiceCss(0,new Rect(0,viewport.y,itemWidth,itemHeight),"Rewards","Chests and Elementals",prefs.rewards,ready&&(CorePush.Configured||prefs.rewards),accent)){prefs.rewards=!prefs.rewards;CorePush.EditPreferences(prefs);}
   if(PushChoiceCss(1,new Rect(itemWidth+gap,viewport.y,itemWidth,itemHeight),"I accept promotional alerts",null,prefs.marketing,ready&&(CorePush.Configured||prefs.marketing),accent)){prefs.marketing=!prefs.marketing;CorePush.EditPreferences(prefs);}
   // Return and News additionally require promotional alerts to be on.
   if(PushChoiceCss(2,new Rect(0,viewport.y+itemHeight+gap,itemWidth,itemHeight),"Return",prefs.marketing?"Occasional reminders":"Optional",prefs.returns,ready&&prefs.marketing&&(CorePush.Configured||prefs.returns),accent)){prefs.returns=!prefs.returns;CorePush.EditPreferences(prefs);}
   if(PushChoiceCss(3,new Rect(itemWidth+gap,viewport.y+itemHeight+gap,itemWidth,itemHeight),"News","Game updates",prefs.news,ready&&prefs.marketing&&(CorePush.Configured||prefs.news),accent)){prefs.news=!prefs.news;CorePush.EditPreferences(prefs);}
   float actionWidth=Mathf.Min(208f,VW*.43f);float actionY=bottom;string status=PushShortStatus();
   float statusX=shortPage?72:0;
   if(shortPage&&PushButtonCss(new Rect(0,actionY,UxSdBar,44),"Back",true,accent)){pushSettingsPane=false;return;}
   PushTextCss(new Rect(statusX,actionY,Mathf.Max(0,VW-actionWidth-statusX-10),44),status,13,Art.Hex("b8b0c8"),false,true,TextAnchor.MiddleLeft);
   Rect action=new Rect(VW-actionWidth,actionY,actionWidth,44);pushActivationPixels=PushLocalPixels(action);
   // Confirm applies when review is required, preferences are ready and nothing is busy. Otherwise
   // the label comes from configuration, whether any preference is chosen, and the permission
   // state.
   bool confirm=CorePush.ReviewRequired&&CorePush.PreferencesReady&&!CorePush.Busy,active=CorePush.PermissionActionReady;string actionLabel=confirm?"CONFIRM CHOICES":!CorePush.Configured?"UNAVAILABLE":!CorePush.Preferences.Any?"CHOOSE ALERTS":CorePush.Permission=="notDetermined"?"ACTIVATE":"DEVICE SETTINGS";
   // The button is clickable for confirm or when the permission action is ready; a click confirms
   // choices or requests permission.
   if(PushButtonCss(action,actionLabel,confirm||active,accent)){if(confirm)CorePush.ConfirmPreferencesFromGesture();else CorePush.RequestPermissionFromGesture();}
  }finally{GUI.matrix=oldMatrix;ui=oldUi;VW=oldW;VH=oldH;mouse=oldMouse;}
 }
 /// <summary>
 /// Like PushPixels but uses the page origin and the captured CSS density instead of ui.
 /// </summary>
 Rect PushLocalPixels(Rect r){return new Rect(pushPagePixels.position+r.position*pushCssDensity,r.size*pushCssDensity);}
 string PushShortStatus(){
  // Review and busy states override the status text. Any unrecognised status falls to the
  // no-connection message.
  if(CorePush.ReviewRequired)return"Review your choices.";if(CorePush.Busy)return"Saving...";
  switch(CorePush.Status){case"Choose which notifications you want.":return"Everything is optional.";case"Your notification choices are saved.":return"Preferences saved.";case"Notifications enabled for your selected categories.":return"Notifications enabled.";case"Choices saved. Enable notifications in your device settings.":return"Enable in device settings.";case"Sign in to choose your notification preferences.":return"Sign in to choose alerts.";case"Checking notification availability...":return"Checking availability...";case"Saving notification choices...":return"Saving...";case"Notifications are not configured in this build.":return"Unavailable on this device.";case"Refreshing the notification connection...":return"Refreshing connection...";case"Notifications disabled here. Server cleanup will retry.":return"Disabled on this device.";case"Notification device settings could not be saved. Please retry.":return"Could not save. Retry later.";case"Sign in again to manage notifications.":return"Sign in again to manage alerts.";default:return"No connection. Retry later.";}
 }
 void PushTextCss(Rect r,string value,int size,Color color,bool title,bool wrap,TextAnchor align){
  // Draws only on Repaint and skips rects with no area.
  if(Event.current.type!=EventType.Repaint||r.width<=0||r.height<=0)return;string text=Loc.T(value);pushStyle.font=pushReadingFont;pushStyle.fontStyle=FontStyle.Normal;
  pushStyle.fontSize=size;pushStyle.wordWrap=wrap;pushStyle.alignment=align;pushStyle.normal.textColor=color;bool clipped;pushMeasure.text=text;
  // Validation mode measures whether text overflows with a .5 tolerance, wrapped by height and
  // single-line by width. It records the effective CSS size from the current matrix scale.
  if(ArtAssets.ValidationMode){clipped=wrap?pushStyle.CalcHeight(pushMeasure,r.width)>r.height+.5f:pushStyle.CalcSize(pushMeasure).x>r.width+.5f;pushTextChecks.Add(new PushTextCheck{pixels=PushLocalPixels(r),text=text,css=pushStyle.fontSize*GUI.matrix.m00/pushCssDensity,title=title,clipped=clipped});}
  GUI.Label(r,text,pushStyle);
 }
 bool PushButtonCss(Rect r,string label,bool enabled,Color accent){
  // A disabled button never hovers, so it can never return true.
  bool hover=enabled&&r.Contains(mouse);Rect(r,enabled?new Color(accent.r*.20f,accent.g*.20f,accent.b*.20f,1):Art.Hex("171322"));Frame(r,enabled?accent:Art.Hex("40344f"),1);
  if(hover)Rect(new Rect(r.x+1,r.y+1,r.width-2,2),new Color(1,1,1,.20f));PushTextCss(new Rect(r.x+6,r.y+2,r.width-UxSdSep,r.height-4),label,14,enabled?Art.Hex("f0e8d8"):Art.Hex("8f87a6"),false,false,TextAnchor.MiddleCenter);
  // Only a left click while hovering counts; it is consumed and plays the UI sound outside
  // validation mode.
  if(!hover||!clicked||clickButton!=0)return false;clicked=false;if(!ArtAssets.ValidationMode)Sfx.Play("ui",.5f,.08f);return true;
 }
 bool PushChoiceCss(int index,Rect row,string title,string caption,bool on,bool enabled,Color accent){
  // Index selects the slot in pushCardPixels, so indexes 0 through 3 are used.
  pushCardPixels[index]=PushLocalPixels(row);Rect(row,on?new Color(.055f+accent.r*.06f,.045f+accent.g*.06f,.085f+accent.b*.06f,1):Art.Hex("131020"));
  Frame(row,on?accent:Art.Hex("40344f"),1);Rect(new Rect(row.x,row.y+1,2,Mathf.Max(0,row.height-2)),enabled?accent:Art.Hex("51475e"));
  // The knob sits at the right end of the track when on and at the left when off.
  Rect toggle=new Rect(row.xMax-MobileTouch,row.center.y-22,44,44),track=new Rect(toggle.x+6,toggle.y+13,32,UxPauseSessionTitle);Rect(track,on?accent:Art.Hex("30283e"));Rect(new Rect(on?track.xMax-16:track.x+2,track.y+2,14,14),on?Color.white:Art.Hex("8f87a6"));
  float tx=row.x+10,tw=Mathf.Max(0,row.width-UxSdBar);Color c=enabled?Art.Hex("f0e8d8"):Art.Hex("8f87a6");
  // Without a caption, the title wraps over the card's height instead of sitting on one line.
  if(caption==null)PushTextCss(new Rect(tx,row.y+6,tw,row.height-UxSdSep),title,16,c,true,true,TextAnchor.MiddleLeft);
  else{float y=row.center.y-20;PushTextCss(new Rect(tx,y,tw,22),title,16,c,true,false,TextAnchor.MiddleLeft);PushTextCss(new Rect(tx,y+23,tw,17),caption,13,Art.Hex("a89fbd"),false,false,TextAnchor.MiddleLeft);}
  // A left click anywhere on an enabled card toggles it, not only on the switch.
  if(!enabled||!row.Contains(mouse)||!clicked||clickButton!=0)return false;clicked=false;if(!ArtAssets.ValidationMode)Sfx.Play("ui",.5f,.08f);return true;
 }
 bool DrawPushRewardOffer(Rect area){
  // The offer appears only after the stage reveal has finished, with no fixture, and when CorePush
  // offers the reminder.
  if(actFixture!=null||!actReveal||!actStage||!actStage.RevealFinished||!CorePush.OfferRewardReminder)return false;
  if(TouchControls.Active?ActMobileButton(area,"CHOOSE ALERTS",true,false):ActButton(area,"CHOOSE ALERTS",true,false))OpenNotificationSettings();
  // True means the button was drawn, whether or not it was clicked.
  return true;
 }
 public void QaVipOpen(string what)
 {
 }
 /// <summary>
 /// Portrait means touch controls with width under .83 of height.
 /// </summary>
 bool RegionHudPortrait => TouchControls.Active && FrameW < FrameH*.83f;
 float RegionHudMinimapOffset
 {
  get
  {
   if(!RegionHudPortrait)return 0f;
   float rawScale=FrameH/2160f;
   float mapHeight=(FrameW-16f)/Mathf.Max(1f,RegionHudArt.FrameAspect);
   // With FrameW 1080, FrameH 2160 and aspect 2, the map is 532 high, rawScale is 1, and the
   // offset is 16+532-10=538.
   return (16f+mapHeight)/rawScale-10f;
  }
 }
 /// <summary>
 /// Scales by ui only, with no safe-frame origin, unlike PushPixels.
 /// </summary>
 Rect RegionHudPixels(Rect rect){return new Rect(rect.x*ui,rect.y*ui,rect.width*ui,rect.height*ui);}
 float RegionHudOnboardingWidth(float x,float width)
 {
  if(!RegionHudPortrait)return width;
  float rawScale=FrameH/2160f;
  float left=regionHudMinimapRectPixels.x-62f*rawScale;
  if(streamTotemVisible&&streamTotemRectPixels.width>0f)left=Mathf.Min(left,streamTotemRectPixels.xMin);
  // The width stops 8 pixels left of the minimap (less 62*rawScale) or the totem, whichever is
  // further left. It is converted to ui units from x and never narrower than UxSdTextMin.
  return Mathf.Min(width,Mathf.Max(UxSdTextMin,(left-8f)/ui-x));
 }
}
}
