/*
 * Draws the region badge in the top corner of the HUD. It shows the map crest, the region title in
 * the pixel font, the current zone, the level range, a danger tile, kill and gold counters that
 * pop when they change, a floating gold gain, renown stars and key hints. Every rect, text and
 * font size it lays out is stored in regionHud fields. Text is shrunk to fit and the result is
 * cached, and these fitting helpers read and reset the shared regionHudLabel style. The relic
 * panel helpers below gate the panel on a long list of UI states, keep the relic list in sync with
 * the equipped slots, and suppress input around opening, closing and clicks.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
public partial class Hud:MonoBehaviour{
 void DrawRegionBadge(Player p){
  bool portrait=RegionHudPortrait;float previousVirtualHeight=VH;
  // In portrait the scale is changed so the 504-unit badge art fits the frame width less 16, with
  // that width floored at 170. With FrameW 520 the divisor is 1 and FrameH passes through
  // unchanged. Narrower frames pass a larger value.
  if(portrait)SetScale(FrameH/(Mathf.Max(170f,FrameW-16f)/504f));
  // The finally block restores the previous virtual height even if drawing throws, so the rest of
  // the HUD keeps its scale.
  try{DrawRegionBadgeContent(p,portrait);}
  finally{if(VH!=previousVirtualHeight)SetScale(previousVirtualHeight);}
 }
 void DrawRegionBadgeContent(Player p,bool portrait){
  MapMeta meta=Regions.Meta(World.Map);
  // Stamped on the first draw; DrawRegionBadgeHints times its fade from this value.
  if(crestBorn==0f)crestBorn=Time.unscaledTime;
  if(crestKills!=Game.Kills){
   // A negative crestKills means no count has been seen yet, so the first sync does not trigger a
   // pop. killPop then decays by 4 per unit of GuiDt.
   if(crestKills>=0)killPop=1f;
   crestKills=Game.Kills;
  }killPop=Mathf.Max(0f,killPop-GuiDt*4f);
  // A negative goldSeen marks no baseline yet. Only increases add to goldGain; spending is
  // ignored.
  if(goldSeen<0)goldSeen=p.inv.gold;
  if(p.inv.gold>goldSeen){goldGain+=p.inv.gold-goldSeen;goldGainT=2.5f;goldPop=1f;}
  goldSeen=p.inv.gold;
  // The timer starts at 2.5 and decays at half rate. When it reaches zero the accumulated gain is
  // cleared, so gains that arrive in quick succession add into one floating total.
  if(goldGainT>0f){goldGainT=Mathf.Max(0f,goldGainT-GuiDt*0.5f);goldPop=Mathf.Max(0f,goldPop-GuiDt*3f);if(goldGainT<=0f)goldGain=0;}
  float frameAspect=Mathf.Max(1f,RegionHudArt.FrameAspect);
  // Touch landscape uses a 420 width instead of 504, and the width always leaves 32 units of
  // margin. In landscape the height is also capped at 125.5, so an aspect of 4 allows at most 502.
  float size=Mathf.Min((TouchControls.Active&&!portrait?420f:504f),VW-32);
  if(!portrait)size=Mathf.Min(size,125.5f*frameAspect);
  float edge=portrait?8f/ui:16f;Rect frame=new Rect(edge,edge,size,size/frameAspect);frame=MobileHudEdge23(frame,frame,false);
  // metrics converts the 504-unit art coordinates into pixels. All offsets below are given in
  // those units, or as fractions of the frame.
  Rect a=RegionHudArt.DrawFrame(frame,World.Map);regionHudRect=a;regionHudScale=ui;float metrics=a.width/504f;
  Block(a);
  Rect crest=regionHudCrestRect=new Rect(a.x+a.width*0.015f,a.y+a.height*0.09f,a.width*0.197f,a.height*0.806f);
  RegionArtwork.DrawCrest(crest,World.Map,Color.white);
  regionHudTitleRect=new Rect(a.x+a.width*0.282f,a.y+a.height*0.135f,a.width*0.473f,a.height*0.29f);
  Rect zoneRect=regionHudZoneRect=new Rect(a.x+a.width*0.282f,a.y+a.height*0.425f,a.width*0.473f,a.height*0.18f);
  Rect levelRect=regionHudLevelRect=new Rect(a.x+a.width*0.801f,a.y+a.height*0.23f,a.width*0.177f,a.height*0.22f);
  Rect statusTile=regionHudStatusTileRect=new Rect(a.x+a.width*0.799f,a.y+a.height*(portrait?0.575f:0.59f),a.width*0.177f,
   a.height*(portrait?0.3f:0.25f));
  Rect status=regionHudStatusRect=new Rect(statusTile.x+2f*metrics,statusTile.y+2f*metrics,statusTile.width-4f*metrics,
   statusTile.height-4f*metrics);
  regionHudTitleText=Loc.Upper(SafeText(Loc.T(meta.title)));
  regionHudTitlePixel=RegionHudTitle(regionHudTitleRect,regionHudTitleText,3.55f*metrics);
  Zone zone=World.ZoneAt(p.Pos);
  bool safeArea=regionHudSafe=World.InSafeZone(p.Pos);
  regionHudZoneText=Loc.T(safeArea?World.SafeName:World.ZoneName(p.Pos));
  regionHudLevelText=Loc.T(meta.levels);
  // gap is the zone's max level minus the player's level. For example, a zone max of 20 with the
  // player at level 17 gives a gap of 3, which is severity 2. A gap of -3 or less is 0, 1 or less
  // is 1, and 5 or more is 3. Safe areas and positions without a zone stay at 0.
  int severity=regionHudDanger=0;if(!safeArea&&zone!=null){int gap=zone.maxLvl-p.level;severity=regionHudDanger=gap<=-3?0:gap<=1?1:gap<=4?2:3;}
  Color state=severity==0?Art.Hex("8affc0"):severity==1?Art.Hex("ffe08a"):severity==2?Art.Hex("ff9a5a"):Art.Hex("ff4a4a");
  // Only the highest severity pulses. The value runs 0 to 1 and tints the tile up to 25% toward
  // white.
  float alert=severity==3?(Mathf.Sin(Time.unscaledTime*8f)+1f)*0.5f:0f;
  regionHudStatusText=Loc.T(safeArea?"SAFE ZONE":dangerName[severity]);
  int minFont=TouchControls.Active?Mathf.CeilToInt(10f/ui):10;
  PrepareRegionHudLabel();regionHudLabel.fontSize=Mathf.Max(minFont,Mathf.RoundToInt(17f*metrics));
  // In portrait, a status that overflows at the normal size is split onto one line per word.
  if(portrait&&regionHudLabel.CalcSize(new GUIContent(regionHudStatusText)).x>status.width)
   regionHudStatusText=regionHudStatusText.Replace(' ','\n');
  // Width is measured at the minimum font, since RegionHudText may shrink down to it. Any
  // remaining overflow plus 3 units widens the tile and the text rect evenly around their centre.
  regionHudLabel.fontSize=minFont;
  float statusWidth=regionHudLabel.CalcSize(new GUIContent(regionHudStatusText)).x;
  if(statusWidth>status.width){
   float widen=statusWidth-status.width+3f*metrics;
   status.x-=widen*.5f;status.width+=widen;statusTile.x-=widen*.5f;statusTile.width+=widen;
  }
  status.y-=metrics;status.height+=2f*metrics;
  regionHudStatusRect=status;regionHudStatusTileRect=statusTile;
  RegionHudArt.DrawStatus(statusTile,Color.Lerp(state,Color.white,alert*0.25f));
  regionHudZoneFontSize=RegionHudText(zoneRect,regionHudZoneText,Mathf.RoundToInt((portrait?22:19)*metrics),Art.Hex("e5e2e9"),TextAnchor.MiddleCenter,true);
  regionHudLevelFontSize=RegionHudText(levelRect,regionHudLevelText,Mathf.RoundToInt(19f*metrics),Art.Hex("eeeef5"),TextAnchor.MiddleCenter,true);
  regionHudStatusFontSize=RegionHudText(status,regionHudStatusText,Mathf.RoundToInt(17f*metrics),state,TextAnchor.MiddleCenter,true);
  float rowY=a.y+a.height*0.69f,rowHeight=a.height*0.225f;
  Rect kills=regionHudKillsRect=new Rect(a.x+a.width*0.344f,rowY-metrics,a.width*0.051f,rowHeight);
  Rect goldRect=regionHudGoldRect=new Rect(a.x+a.width*0.458f,rowY-metrics,a.width*0.070f,rowHeight);
  regionHudKillsText=RegionHudCount(Game.Kills);regionHudGoldText=RegionHudCount(p.inv.gold);
  Rect skull=new Rect(a.x+a.width*0.287f,rowY-3*metrics-killPop*3*metrics,(28+killPop*3)*metrics,(28+killPop*3)*metrics);
  Rect coin=new Rect(a.x+a.width*0.403f,rowY-1.5f*metrics,MobileTrackDivider*metrics,MobileTrackDivider*metrics);
  Rect medal=regionHudRenownRect=new Rect(a.x+a.width*0.553f,rowY,a.width*0.20f,22*metrics);
  int minRow=TouchControls.Active?Mathf.CeilToInt(10f/ui):10;
  int rowFont=Mathf.Max(minRow,Mathf.RoundToInt(23f*metrics));
  PrepareRegionHudLabel();regionHudLabel.fontSize=rowFont;
  float killsNeed=regionHudLabel.CalcSize(new GUIContent(regionHudKillsText)).x,goldNeed=regionHudLabel.CalcSize(new GUIContent(regionHudGoldText)).x;
  bool compactStats=false;
  // When either count overflows its default slot, the row flows left to right using the measured
  // widths: skull, kills, coin, gold, then stars up to renownStart.
  if(killsNeed>kills.width||goldNeed>goldRect.width){
   compactStats=true;
   float origin=skull.x,renownStart=a.x+a.width*0.755f;Rect medalCenter=new Rect(medal.center.x,medal.center.y,medal.width,medal.height);
   // The 156 units subtracted are reserved for the icons, the gaps and a 90-unit star strip.
   float available=renownStart-origin-41*metrics-25f*metrics-90*metrics;
   skull.height=skull.width=(20f+killPop*3f)*metrics;coin.height=coin.width=21f*metrics;
   skull.y=rowY+metrics-killPop*3*metrics;coin.y=rowY+metrics;
   kills=regionHudKillsRect=new Rect(origin+23f*metrics,rowY-metrics,killsNeed+metrics,rowHeight);
   coin.x=kills.xMax+9f*metrics;
   goldRect=regionHudGoldRect=new Rect(coin.xMax+3f*metrics,rowY-metrics,goldNeed+metrics,rowHeight);
   medal.x=goldRect.xMax+10f*metrics;
   medal.width=Mathf.Max(5*metrics,renownStart-medal.x);
   regionHudRenownRect=medal;
   // If the flowed row still does not fit, the counts stack in two rows at 62% of the height,
   // kills above gold. The stars then take a fixed 90-unit strip that ends at renownStart.
   if(killsNeed+goldNeed>available||medal.x>renownStart-90*metrics){
    float lowerY=a.y+a.height*0.62f;
    rowFont=Mathf.Max(minRow,Mathf.RoundToInt(17f*metrics));goldRect.height=kills.height=19*metrics;
    skull.x=origin;skull.y=lowerY+metrics;skull.width=skull.height=16f*metrics;
    coin.x=origin;coin.y=lowerY+21f*metrics;coin.width=coin.height=16f*metrics;
    kills=regionHudKillsRect=new Rect(origin+21f*metrics,lowerY,renownStart-90f*metrics-origin-29f*metrics,kills.height);
    goldRect=regionHudGoldRect=new Rect(origin+21f*metrics,lowerY+20f*metrics,kills.width,goldRect.height);
    medalCenter.y=lowerY+9f*metrics;medalCenter.height=22*metrics;
    medalCenter.x=renownStart-90f*metrics;medalCenter.width=30f*3f*metrics;
    medal=regionHudRenownRect=medalCenter;
   }
  }
  RegionHudArt.DrawSkull(skull,Color.Lerp(Art.Hex("eee9f2"),Art.Hex("ff7968"),killPop));
  RegionHudArt.DrawCoin(coin,Art.Hex("ffdc74"));
  // The pop enlargement of up to 2 units is skipped in compact layouts, where the slots are sized
  // to the exact text width.
  regionHudKillsFontSize=RegionHudText(kills,Loc.Raw(regionHudKillsText),rowFont+(compactStats?0:Mathf.RoundToInt(killPop*2*metrics)),Color.Lerp(Art.Hex("f8f4ff"),Art.Hex("ff8a6a"),killPop),TextAnchor.MiddleLeft,true);
  regionHudGoldFontSize=RegionHudText(goldRect,Loc.Raw(regionHudGoldText),rowFont+(compactStats?0:Mathf.RoundToInt(goldPop*2*metrics)),Art.Hex("ffe4a5"),TextAnchor.MiddleLeft,true);
  regionHudStars=Renown.Stars(p,World.Map);
  // These fields are reset every frame so that no gain data lingers once the timer expires.
  regionHudGoldGainRectPixels=default(Rect);regionHudGoldGainText="";regionHudGoldGainFontSizePixels=0f;regionHudGoldGainValue=0;regionHudGoldGainCompact=false;
  if(goldGainT>0f){
   // Fully opaque until the timer drops below 0.6, then fades out linearly.
   float fade=Mathf.Clamp01(goldGainT/0.6f);
   int gainFont=Mathf.Max(minRow,Mathf.RoundToInt((12f+goldPop)*metrics));
   PrepareRegionHudLabel();regionHudLabel.fontSize=regionHudGoldFontSize;
   float earned=regionHudLabel.CalcSize(new GUIContent(regionHudGoldText)).x;
   regionHudLabel.fontSize=gainFont;
   string gainText="+"+RegionHudCount(goldGain);float gainWidth=regionHudLabel.CalcSize(new GUIContent(gainText)).x;
   float start=regionHudGoldRect.x+earned+4f*metrics,space=regionHudRenownRect.x-5f*metrics;Rect gainRect;
   // The gain sits right after the measured gold text if it ends 5 units before the stars.
   // Otherwise the stars drop to the lower row and the gain goes under them.
   if(start+gainWidth<=space){
    gainRect=new Rect(start,regionHudGoldRect.y,space-start,regionHudGoldRect.height);
   }else{
    float lowerY=a.y+a.height*0.62f;
    regionHudRenownRect.y=lowerY;
    gainRect=new Rect(regionHudRenownRect.x,lowerY+23f*metrics,regionHudRenownRect.width,17f*metrics);
    if(gainWidth>gainRect.width){
     // For example, a gain of 12,345 uses unit 1000 and shows as "+12.3K" with the language's
     // decimal separator.
     long unit=goldGain>=1000000000L?1000000000L:goldGain>=1000000L?1000000L:1000L;
     string suffix=unit>=1000000000L?"B":unit>=1000000L?"M":"K";
     gainText="+"+(goldGain/(float)unit).ToString("0.#",Loc.Pt?regionHudPortugueseCulture:regionHudEnglishCulture)+suffix;
     regionHudGoldGainCompact=true;
    }
   }
   regionHudGoldGainValue=goldGain;regionHudGoldGainText=gainText;
   int renderedGain=RegionHudText(gainRect,Loc.Raw(gainText),gainFont,new Color(1f,.87f,.47f,fade),TextAnchor.MiddleLeft,true);
   regionHudGoldGainRectPixels=RegionHudPixels(gainRect);
   regionHudGoldGainFontSizePixels=renderedGain*ui;
  }
  RegionHudArt.DrawStars(regionHudRenownRect,regionHudStars,meta.color);
  DrawRegionBadgeHints(a,metrics);
  if(a.Contains(mouse)){
   string info="RENOWN  "+regionHudStars+"/5   (all regions: +"+Renown.Total(p)+"% damage & life)";
   // Only the first two goals show kill progress, capped at 50 and 200 kills for this map.
   for(int i=0;i<5;i++)info+="\n"+(Renown.StarDone(p,World.Map,i)?"[x] ":"[ ] ")+Renown.StarGoal[i]+(i<2?"  ("+Mathf.Min(p.renownKills[(int)World.Map],i==0?50:200)+"/"+(i==0?50:200)+")":"");
   info+="\nKills: "+RegionHudCount(Game.Kills)+"   Gold: "+RegionHudCount(p.inv.gold);
   if(goldGainT>0f)info+="\nGold gained: +"+RegionHudCount(goldGain);
   Tooltip(new Vector2(a.x,a.yMax+25f*metrics),info,meta.color);
  }
 }
 /// <summary>
 /// N0 adds thousands separators with no decimals, following the active language.
 /// </summary>
 static string RegionHudCount(int value){
  return value.ToString("N0",Loc.Pt?regionHudPortugueseCulture:regionHudEnglishCulture);
 }
 /// <summary>
 /// The wrapped title is cached and refitted only when the text, rect size, requested size or
 /// minimum changes. Each line is drawn three times: a dark shadow offset by (1,2), a gold edge
 /// offset by (1,1), then the face. Returns the pixel size used.
 /// </summary>
 float RegionHudTitle(Rect rect,string title,float size){
  float minPixel=TouchControls.Active?12.02f/(7f*ui):1.35f;
  if(rhtRaw==null||title!=rhtTitle||rect.width!=rhtW||rect.height!=rhtH||size!=rhtSize||minPixel!=rhtMin){
   float fitted;rhtDisplay=RegionHudTitleFit(rect,title,size,minPixel,out fitted);rhtPixel=fitted;
   string[] parts=rhtDisplay.Split('\n');rhtRaw=new string[parts.Length];
   for(int i=0;i<parts.Length;i++)rhtRaw[i]=Loc.Raw(parts[i]);
   rhtTitle=title;rhtW=rect.width;rhtH=rect.height;rhtSize=size;rhtMin=minPixel;
  }
  regionHudTitleText=rhtDisplay;
  // Each line is 7 pixels of glyph plus a 3-unit gap, and the block is centred vertically.
  float pixel=rhtPixel;float advance=pixel*7+3;float y=rect.center.y-(rhtRaw.Length*advance-3)/2;
  foreach(string line in rhtRaw){
   PixelFont.Draw(rect.center.x+1,y+2,line,pixel,Art.Hex("191321"),true);PixelFont.Draw(rect.center.x+1,y+1,line,pixel,Art.Hex("ac895b"),true);
   PixelFont.Draw(rect.center.x,y,line,pixel,Art.Hex("f8edcf"),true);y+=advance;
  }
  return pixel;
 }
 /// <summary>
 /// Wraps the words greedily and shrinks the pixel size by 0.06 per attempt, for at most 60
 /// attempts, until the text fits in two lines within the rect. A word wider than the rect alone
 /// keeps failing until the minimum is reached. The last candidate is returned even if it never
 /// fit.
 /// </summary>
 static string RegionHudTitleFit(Rect rect,string title,float size,float minimum,out float pixel){
  string[] words=title.Split(' ');string candidate=title;pixel=size;
  for(int attempt=0;attempt<60;attempt++){
   candidate="";string row="";int lines=0;
   foreach(string word in words){
    string with=row.Length==0?word:row+" "+word;
    if(row.Length>0&&PixelFont.Width(Loc.Raw(with),pixel)>rect.width){candidate+=(lines++>0?"\n":"")+row;row=word;}
    else row=with;
   }
   if(row.Length>0)candidate+=(lines++>0?"\n":"")+row;
   bool fits=lines<=2&&lines*pixel*7+(lines-1)*3<=rect.height;
   foreach(string line in candidate.Split('\n'))if(PixelFont.Width(Loc.Raw(line),pixel)>rect.width)fits=false;
   if(fits||pixel<=minimum)break;
   pixel=Mathf.Max(minimum,pixel-0.06f);
  }
  return candidate;
 }
 /// <summary>
 /// Shrinks the font one step at a time until the text fits the rect or hits the minimum. The
 /// minimum scales with ui on touch. Returns the size actually drawn.
 /// </summary>
 int RegionHudText(Rect rect,string text,int size,Color ink,TextAnchor alignment,bool bold){
  PrepareRegionHudLabel();regionHudLabel.fontStyle=bold?FontStyle.Bold:FontStyle.Normal;
  int minimum=TouchControls.Active?Mathf.CeilToInt(10f/ui):10;
  regionHudLabel.fontSize=Mathf.Max(minimum,size);regionHudLabel.alignment=alignment;
  // The key uses the requested size and rounded dimensions. Language is part of the key because
  // the translated text is measured.
  var key=(text,size,minimum,Mathf.RoundToInt(rect.width),Mathf.RoundToInt(rect.height),bold,Loc.Pt);
  if(!regionHudFits.TryGetValue(key,out var cached)){
   var content=new GUIContent(SafeText(Loc.T(text)));
   while(regionHudLabel.fontSize>minimum&&(regionHudLabel.CalcSize(content).x>rect.width||regionHudLabel.CalcHeight(content,rect.width)>rect.height))regionHudLabel.fontSize--;
   // The cache is cleared wholesale once it passes 256 entries rather than evicting single
   // entries.
   if(regionHudFits.Count>256)regionHudFits.Clear();
   regionHudFits[key]=cached=new KeyValuePair<int,GUIContent>(regionHudLabel.fontSize,content);
  }
  regionHudLabel.fontSize=cached.Key;
  regionHudLabel.normal.textColor=ink;GUI.Label(rect,cached.Value,regionHudLabel);
  return regionHudLabel.fontSize;
 }
 void PrepareRegionHudLabel(){
  // Created lazily because GUI.skin is only available during OnGUI. Clipping and no wrapping make
  // overflow cut off instead of spilling.
  if(regionHudLabel==null)regionHudLabel=new GUIStyle(GUI.skin.label){richText=false,clipping=TextClipping.Clip,wordWrap=false,padding=new RectOffset(0,0,0,0)};
  regionHudLabel.fontStyle=FontStyle.Bold;
 }
 /// <summary>
 /// Hides the hints on touch. Otherwise they fade from full to zero over 4 seconds starting 40
 /// seconds after crestBorn. Hovering the badge or the 28 pixels below it brings them back to full.
 /// </summary>
 void DrawRegionBadgeHints(Rect badge,float unit){
  regionHudHintRect=default(Rect);regionHudHintAlpha=0f;
  if(TouchControls.Active)return;
  float sinceSwitch=Time.unscaledTime-crestBorn-40f;
  regionHudHintAlpha=Mathf.Clamp01(1f-sinceSwitch/4f);
  Rect hintZone=new Rect(badge.x,badge.y,badge.width,badge.height+28f);
  if(hintZone.Contains(mouse))regionHudHintAlpha=1f;
  if(regionHudHintAlpha<=0.01f)return;
  GameInput.K[] controls={GameInput.K.I,GameInput.K.M,GameInput.K.Lb,GameInput.K.H,GameInput.K.Esc};
  // Pills run rightward from 10 units past the badge, with their row 20 units above its bottom
  // edge.
  float x=badge.xMax+10f*unit,rowY=badge.yMax-20f*unit,left=x;
  foreach(GameInput.K key in controls){
   string label=Keybinds.Label(key);float w=Mathf.Max(22f,PixelFont.Width(label,1.6f)+10),height=18f*unit;
   Rect pill=new Rect(x,rowY,w,height);
   Rect(pill,new Color(0.06f,0.05f,0.1f,regionHudHintAlpha*0.88f));
   Frame(pill,new Color(0.65f,0.57f,0.76f,regionHudHintAlpha*0.7f));
   PixelFont.Draw(pill.center.x,pill.y+3*unit,label,1.6f,new Color(0.89f,0.85f,0.96f,regionHudHintAlpha),true);
   x+=w+4*unit;
  }
  // Spans all the pills without the trailing gap after the last one.
  regionHudHintRect=new Rect(left,rowY,x-left-4*unit,18f*unit);
 }
 /// <summary>
 /// Read-only views of the relic panel state.
 /// </summary>
 public RelicPanelLayout28 RelicPanelLayoutForQa28=>relicLayout28;
 public Item RelicPanelItemForQa28=>relicItem28;
 public IReadOnlyList<Item> RelicPanelItemsForQa28=>relicItems28;
 public string RelicPanelFooterForQa28=>relicFooter28;
 public bool RelicPanelInputBlocking28=>relicPanelOpen28&&RelicPanelContext28();
 /// <summary>
 /// True only while the inventory is open for the living local player, no other modal or blocking
 /// state is active, and the app has focus (or runs in validation mode).
 /// </summary>
 bool RelicPanelContext28(){
  return invOpen&&relicOwner28&&!relicOwner28.dead&&relicOwner28==Player.I&&!Game.ChoosingClass&&!Game.Traveling&&!Game.Paused&&
   !PauseInputBlocking&&!SellModal&&!vipOpen&&!settingsOpen&&!talentsOpen&&!lbOpen&&!featsOpen&&!mapOpen&&!NpcModalVisible&&
   !wardrobeOpen&&!notesOpen&&!protOpen&&!devOpen&&!helpOpen&&!elementalsOpen&&!discordOpen&&!Boons.Choosing&&!chatOpen&&
   !SocialMenuVisible&&!ActivitiesInputBlocking&&!VipNewsInputBlocking&&!StreamEntryInputBlocking&&!Online.HeroExitActive&&
   !Online.SeatLost&&!AppUpdate.Required&&!EmailLinkInputActive08&&(Application.isFocused||ArtAssets.ValidationMode);
 }
 void RefreshRelics28(Player p){
  // IndexOf returns -1 for a missing item, which becomes 0. If the selected relic disappears, the
  // previous index is clamped: index 2 in a list shrunk to 2 picks index 1.
  int preserve=Mathf.Max(0,relicItems28.IndexOf(relicItem28));relicItems28.Clear();
  if(p&&p.inv!=null)foreach(Slot slot in relicSlots28){Item item=p.inv.Equipped(slot);if(Loot.IsRelic(item))relicItems28.Add(item);}
  // Having no equipped relics closes the panel.
  if(relicItems28.Count==0){CloseRelicPanel28();return;}
  if(!relicItems28.Contains(relicItem28))relicItem28=relicItems28[Mathf.Min(preserve,relicItems28.Count-1)];
 }
 void OpenRelicPanel28(Player p,Item item){
  // Opens only for a relic that p currently has equipped in that item's slot.
  if(!p||item==null||!Loot.IsRelic(item)||p.inv.Equipped(item.slot)!=item)return;
  // The owner is set first because the context check reads it. It is cleared again if the check
  // fails.
  relicOwner28=p;if(!RelicPanelContext28()){relicOwner28=null;return;}
  Tip01Close(false);touchMenuItem=null;hoverItem=null;heroDragging=false;
  // The opening frame is recorded so RelicClick28 ignores the click that opened the panel.
  relicItem28=item;relicPanelOpen28=true;relicOpenedFrame28=Time.frameCount;RefreshRelics28(p);
  // Held touches and the primary press are suppressed until release so the opening tap does not
  // reach gameplay or close the panel.
  clicked=invHeldClick=false;TouchControls.CancelGameplayTouches();TouchControls.HoldPanelCloseUntilRelease();GameInput.SuppressPrimaryUntilRelease();
 }
 void CloseRelicPanel28(){
  // State is always cleared. Input is only suppressed if the panel was actually open.
  bool opened=relicPanelOpen28;relicPanelOpen28=false;relicItem28=null;relicOwner28=null;relicItems28.Clear();relicLayout28=default;relicFooter28="";
  if(!opened)return;
  clicked=invHeldClick=false;hoverItem=null;TouchControls.CancelGameplayTouches();TouchControls.HoldPanelCloseUntilRelease();GameInput.SuppressPrimaryUntilRelease();
 }
 /// <summary>
 /// Returns true while the panel consumes keyboard input. Esc closes only the panel; I, B or Tab
 /// also close the inventory.
 /// </summary>
 bool RelicPanelKeyboard28(){
  if(!relicPanelOpen28)return false;if(!RelicPanelContext28()){CloseRelicPanel28();return false;}
  RefreshRelics28(relicOwner28);if(!relicPanelOpen28)return false;
  if(GameInput.Down(GameInput.K.Esc))CloseRelicPanel28();
  else if(GameInput.Down(GameInput.K.I)||GameInput.Down(GameInput.K.B)||GameInput.Down(GameInput.K.Tab)){CloseRelicPanel28();invOpen=false;}
  return true;
 }
 Rect RelicEntryTarget28(Rect visual,Item item){
  // On touch, relic entries get a square hit area at least 44 display pixels wide, centred on the
  // visual rect. ui is floored at .01 to avoid dividing by zero.
  if(!TouchControls.Active||!Loot.IsRelic(item))return visual;
  float width=Mathf.Max(visual.width,44f*
   PauseDisplayMetrics.PixelRatio/Mathf.Max(.01f,ui));
  return new Rect(visual.center.x-width*.5f,visual.center.y-width*.5f,width,width);
 }
 void RelicLabel28(Rect rect,string text,int size,Color color,TextAnchor align=TextAnchor.MiddleLeft,bool wrap=false){
  // Drawing happens only on Repaint. The font shrinks to no smaller than 12, and a black copy
  // offset by one pixel gives the text a shadow.
  if(Event.current.type!=EventType.Repaint)return;
  if(relicText28==null)relicText28=new GUIStyle(GUI.skin.label){fontStyle=FontStyle.Bold,padding=new RectOffset(),margin=new RectOffset(),clipping=TextClipping.Clip};
  text=SafeText(Loc.T(text));relicText28.alignment=align;relicText28.wordWrap=wrap;relicText28.fontSize=size;var content=new GUIContent(text);
  while(relicText28.fontSize>12&&(relicText28.CalcHeight(content,rect.width)>rect.height||(!wrap&&relicText28.CalcSize(content).x>rect.width)))relicText28.fontSize--;
  relicText28.normal.textColor=Color.black;GUI.Label(new Rect(rect.x+1,rect.y+1,rect.width,rect.height),content,relicText28);
  relicText28.normal.textColor=color;GUI.Label(rect,content,relicText28);
 }
 /// <summary>
 /// The width and height never go negative when the inset exceeds half the size.
 /// </summary>
 static Rect RelicInset28(Rect rect,float amount){return new Rect(rect.x+amount,rect.y+amount,Mathf.Max(0,rect.width-amount*2),Mathf.Max(0,rect.height-amount*2));}
 void RelicIcon28(Rect rect,Item item,Player p){
  // Items usable by any class show the icon for the player's own class.
  var icon=Icons.Item(item,item.anyClass?p.cls:item.forClass);if(icon&&Event.current.type==EventType.Repaint)GUI.DrawTexture(rect,icon,ScaleMode.ScaleToFit,true);
 }
 bool RelicClick28(Rect rect){
  // Accepts only a left click inside the rect after the opening frame. It then consumes the click,
  // blocks the primary action until release, and plays the UI sound.
  if(Time.frameCount<=relicOpenedFrame28||!clicked||clickButton!=0||!rect.Contains(mouse))return false;clicked=false;
  if(Event.current.isMouse)Event.current.Use();GameInput.SuppressPrimaryUntilRelease();Sfx.Play("ui",0.45f,0.08f);return true;
 }
}
}
