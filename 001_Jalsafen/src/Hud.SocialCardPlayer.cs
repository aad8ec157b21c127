/*
 * Draws the social player card, either as a centred desktop board or as a full-screen phone
 * layout, and handles its open, close and page-change animation. UxCardScreen compares the frame
 * counts and open flags it saved on the last draw to pick a fresh open, a hand-off from the social
 * screen, or a page change. It then builds the GUI matrix and the header bar, and routes to the
 * rules, bond or player page. The player page splits into hero, equipment and action columns.
 * Clicks that change views call SocialConsume01 and return early, so the rest of that pass is
 * skipped.
 */
using System;
using UnityEngine;

namespace Jalsafen {
public partial class Hud:MonoBehaviour {
    void UxCardScreen() {
        bool quiet=UxMotion.Reduced || PauseReducedMotion;
        int frame=Time.frameCount,page=UxCardPageKey;
        // The card counts as continuing if it was drawn this frame or last frame, unless the
        // social panel has just opened on a card that was closed.
        bool sameFrame=frame-uxCardFrame<=1 && (!socialOpen01 || uxCardWasOpen);
        // Coming straight from the social screen, which was open within the last frame, skips the
        // open animation (-9f reads as long finished) and only fades the page in.
        bool transition=!sameFrame && socialOpen01 && uxSocWasOpen && uxSocFrame>=frame-1;
        if(transition){uxCardOpenAt=-9f;uxCardShownPage=page;uxCardPageAt=Time.unscaledTime;}
        else if(!sameFrame){uxCardOpenAt=Time.unscaledTime;uxCardShownPage=page;uxCardPageAt=-9f;}
        else if(page!=uxCardShownPage){uxCardShownPage=page;uxCardPageAt=Time.unscaledTime;}
        // Both the card and social-screen trackers are stamped, so either screen drawn next frame
        // sees a continuous hand-off instead of a fresh open.
        uxCardFrame=frame;uxCardWasOpen=socialOpen01;
        uxSocFrame=frame;uxSocWasOpen=socialOpen01;uxSocShownRail=99;
        float openRaw=quiet?1f:UxMotion.Progress(uxCardOpenAt,NpcFadeInTime);
        float closeRaw=socialOpen01?0f:1f-socialPhase01;
        // Reduced motion makes a closing card vanish at once (leave=1) instead of easing out.
        float arrive=UxMotion.Decelerate(openRaw),leave=quiet&&!socialOpen01?1f:UxMotion.Accelerate(closeRaw);
        // Alpha is arrival times the remainder of leaving, and scale grows from 0.98 to 1 on
        // arrival and shrinks back to 0.98 on leave.
        float shown=arrive*(1f-leave),scale=quiet?1f:Mathf.Lerp(.98f,1f,arrive)*Mathf.Lerp(1f,.98f,leave);
        float pageRaw=quiet?1f:UxMotion.Progress(uxCardPageAt,NpcPromptOutTime);
        // Input is disabled while opening, while closing, or while a page fade is still running.
        uxSocBusy=openRaw<1f || !socialOpen01 || pageRaw<1f;
        float u=UxMetrics.Unit,virtualW=Screen.width/u,virtualH=Screen.height/u;
        Rect area=UxMetrics.Content(u,24f);
        // The desktop board needs a mouse-driven layout with at least about 1153×651 virtual units
        // of content area; otherwise the phone layout is used.
        bool board=!TouchControls.Active && area.width>=1153.2f && area.height>=651f;
        SocialDesktopBoard02=board;
        GUI.matrix=Matrix4x4.Scale(new Vector3(u,u,1)); GUI.color=new Color(1,1,1,shown);
        Rect panel,body;
        float rail;
        if(board){
            Color scrim=UxTokens.Navy900;scrim.a=.62f;UxDraw.Fill(new Rect(0,0,virtualW,virtualH),scrim);
            // rail fits the fixed 1240×700 board into the area and never enlarges it, e.g. area
            // 1300×651 gives min(1, 1.048, 0.93)=0.93.
            rail=Mathf.Min(1f,area.width/1240f,area.height/700f);
            Vector2 origin=new Vector2(UxMetrics.Snap(area.center.x-1240f*rail/2f,u),UxMetrics.Snap(area.center.y-700f*rail/2f,u));
            Vector2 start=(origin+new Vector2(1240f,700f)*(rail/2f));
            // This scales about the board's centre: with rail 1, scale .98 and origin (100,50),
            // start is (720,400), moving.x=720*.02+100*.98=112.4, and 1215.2 wide from there is
            // still centred on 720.
            Vector2 moving=start*(1-scale)+origin*scale;
            float transform=rail*scale;
            uxCardMatrix=Matrix4x4.Scale(new Vector3(u,u,1))*Matrix4x4.TRS(new Vector3(moving.x,moving.y,0),Quaternion.identity,new Vector3(transform,transform,1));
            ui=u*rail;VW=1240f;VH=700f;
            panel=new Rect(0,0,1240f,700f);
        } else {
            // Phone mode fills the whole virtual screen with an opaque backdrop and scales about
            // its centre.
            ui=u;VW=virtualW;VH=virtualH;Block(new Rect(0,0,virtualW,virtualH));UxDraw.Fill(new Rect(0,0,virtualW,virtualH),UxTokens.Navy900);
            Vector2 anchor=new Vector2(virtualW/2,virtualH/2);uxCardMatrix=Matrix4x4.Scale(new Vector3(u,u,1))*Matrix4x4.TRS(new Vector3(anchor.x*(1-scale),anchor.y*(1-scale),0),Quaternion.identity,new Vector3(scale,scale,1));
            panel=new Rect(0,0,virtualW,virtualH);
        }
        GUI.matrix=uxCardMatrix;
        // m00 holds the full pixel scale, u*rail*scale on the board or u*scale on phone, and is
        // published for other drawing code.
        socialDrawScale02=uxCardMatrix.m00;
        socialSafe01=new Rect(uxCardMatrix.m03,uxCardMatrix.m13,Screen.width,Screen.height);
        socialPanelPixels01=UxSocPixels(panel);
        mouse=UxSocPointer(uxCardMatrix);
        // Pushing the pointer far off-screen makes every hit test fail during animation.
        if(uxSocBusy){clicked=false;mouse=new Vector2(-10000,-10000);}
        // On the board, a primary click outside the panel closes the card, unless the social view
        // is releasing or already closed.
        if(board && clicked && clickButton==0 && !panel.Contains(mouse) && socialOpen01 && !socialRelease01){CloseSocial01();return;}
        float overlap=0,relayout=0;Rect head,relaid;
        if(board){
            uxSocM=UxSocDeskMetrics();
            // Board coordinates are in the fixed 1240×700 space: a 72-unit header and a body inset
            // 20 units from the sides.
            body=UnityEngine.Rect.MinMaxRect(20,88,1220,680);
            head=new Rect(28,0,1192,72);
            UxDraw.Panel(panel,uxSocM.Bracket);
            float line=UxDraw.Hair;UxDraw.Fill(UnityEngine.Rect.MinMaxRect(line,line,1240f-line,72),UxTokens.Navy900);
            UxDraw.HLine(line,1240f-line,72,UxTokens.Steel);
        } else {
            // Very short screens, under 320 units, get a tighter 4-unit frame overlap.
            overlap=virtualH<320?4:8;Rect inset=UxMetrics.Content(u,overlap);
            // Compact metrics are used when the usable inset is under 300 units tall.
            uxSocM=UxSocPhoneMetrics(inset.height<300);
            relayout=uxSocM.Compact?44:MobileTouch;
            head=UxDraw.Snap(new Rect(inset.x,inset.y,inset.width,relayout));
            body=UxDraw.Snap(UnityEngine.Rect.MinMaxRect(inset.x,head.yMax+uxSocM.Gap,inset.xMax,inset.yMax));
            relaid=UxDraw.Snap(new Rect(inset.x-6,inset.y-overlap/2,inset.width+UxSdSep,inset.height+overlap));
            UxDraw.Frame(relaid,UxTokens.Steel,UxDraw.Hair);UxDraw.HLine(relaid.x,relaid.xMax,head.yMax+uxSocM.Gap/2,UxTokens.Steel);UxDraw.Brackets(relaid,uxSocM.Bracket);
        }
        // Party chrome rects are rebuilt during each Repaint, so they are cleared only then.
        if(Event.current.type==EventType.Repaint)socialPartyChrome04.Clear();
        // These hit rects are reset each pass and are only filled again if the bar draws a back or
        // close control.
        socialEquipmentBack04=socialEquipmentClose04=default(Rect);
        UxCardBar(head,board);
        // The bar stays visible while the close animation runs; the page body stops once the phase
        // is effectively zero.
        if(!socialOpen01 && socialPhase01<=.001f)return;
        // If a bar click changed the page key during this pass, the stale page is not drawn.
        if(page!=UxCardPageKey || !UxSocialCardsRouted)return;
        GUI.color=new Color(1,1,1,shown*(pageRaw<1?UxMotion.Decelerate(pageRaw):1));
        if(UxCardRulesAlone)UxCardRulesPage(body);
        else if(socialView01==SocialView01.Bond)UxCardBondPage(body);
        else UxCardPlayerPage(body);
        GUI.color=new Color(1,1,1,shown);
    }
    /// <summary>
    /// A back control exists on any non-player view, when item details are open, or on the
    /// standalone rules page.
    /// </summary>
    bool UxCardHasBack{get{return socialView01!=SocialView01.Player || socialEquipmentDetails02 || UxCardRulesAlone;}}
    /// <summary>
    /// Lays out the header from the right edge leftwards: the close button (44) and drag gap (12)
    /// on desktop, then the options menu, then the status text, with the title taking what remains
    /// up to end.
    /// </summary>
    void UxCardBar(Rect bar,bool desk) {
        UxSocM m=uxSocM;
        bool player=!UxCardRulesAlone && (socialView01==SocialView01.Player || socialView01==SocialView01.Equipment);
        bool action=!UxCardRulesAlone && socialView01!=SocialView01.Bond;
        SocialProfile person=SocialShown01();bool another=UxCardAnother(person);
        string more=player?"More options":null;
        float close=desk?44:0, drag=desk?12:0;
        // Menu width is at least 170 on desktop or 110 on phone, otherwise text width plus 32
        // padding, rounded up.
        float menuW=more==null?0:Mathf.Ceil(Mathf.Max(desk?170:110,UxFont.DisplayWidth(more,Mathf.Max(m.LabelPx,UxSocialParts.MinPx))+32));
        float limit=bar.xMax-close-drag-menuW, end=more!=null?limit:bar.xMax-close-drag;
        string line=action?CoreSocial.Status:null;Rect status=default(Rect);
        if(!string.IsNullOrEmpty(line)){
            // Status text is capped at 34% of the bar on desktop or 30% on phone; e.g. a 1192 bar
            // allows at most about 405.
            float width=Mathf.Min(UxFont.Width(Loc.T(line),m.Small,false)+4,bar.width*(desk?.34f:.30f));
            // The status sits 16 units left of end, and the title's limit moves to 8 units before
            // it.
            status=new Rect(end-16-width,bar.y,width,bar.height);end=status.x-8;
        }
        Rect backHit=default(Rect),back=default(Rect);
        if(desk){
            Rect closeHit=UxDraw.Snap(new Rect(bar.xMax-44,bar.center.y-22,44,44));
            Rect title=bar;
            if(UxCardHasBack){
                back=UxDraw.Snap(new Rect(bar.x,bar.center.y-20,MobileTouch,40));backHit=UxMetrics.Hit(back);
                UxSocialParts.SmallPlate(back,UxSocState(backHit,true));UxDraw.PixelsCentered(back.center,"back",2);
                title=UnityEngine.Rect.MinMaxRect(back.xMax+16,bar.y,bar.xMax,bar.yMax);
            }
            UxSocialParts.DeskBar(title,closeHit,UxCardTitle,m.TitlePx,UxSocState(closeHit,true),end);
            socialEquipmentClose04=closeHit;
            // Closing returns at once, so nothing more of the bar is drawn or hit-tested.
            if(UxSocClick(closeHit)){CloseSocial01();return;}
        } else {
            UxDraw.TopBarLayout chrome=UxDraw.LayoutTopBar(bar,"",1,10,m.Compact);
            back=chrome.Back;backHit=chrome.BackHit;
            UxSocialParts.PhoneBar(bar,chrome.Back,UxCardTitle,m.TitlePx,UxSocState(chrome.BackHit,true),m.Compact,end);
        }
        if(backHit.width>0){
            socialEquipmentBack04=backHit;
            // On the rules page the back hit rect also becomes the party cancel target.
            if(UxCardRulesAlone)socialPartyCancel03=backHit;
            // Back may close the whole social view, in which case drawing stops here.
            if(UxSocClick(backHit)){UxCardBack();if(!socialOpen01)return;}
        }
        if(status.width>0)UxFont.Text(status,Loc.Raw(Loc.T(line)),m.Small,CoreSocial.Busy?UxTokens.Gold:UxTokens.Muted,TextAnchor.MiddleRight,false,13);
        if(more!=null) {
            float size=desk?44:m.Compact?34:36;
            Rect button=UxDraw.Snap(new Rect(limit,bar.center.y-size/2,menuW,size));
            // Opening the options view clears any pending confirmation and consumes the input.
            if(UxSocButton(button,more,UxDraw.Kind.Secondary,another,null)){socialView01=SocialView01.More;socialConfirm01=null;SocialConsume01();}
        }
    }
    /// <summary>
    /// Back first leaves the item detail view within the player view; anything else goes through
    /// the general social escape.
    /// </summary>
    void UxCardBack() {
        if(socialView01==SocialView01.Player && socialEquipmentDetails02) {
            socialEquipmentDetails02=false;socialDetailPage01=0;SocialConsume01();
        } else SocialEscape01();
    }
    /// <summary>
    /// True when a profile is loaded, the shown person has a real account id that is not the acting
    /// account, and the social service is ready, available and not busy.
    /// </summary>
    bool UxCardAnother(SocialProfile person) {
        return CoreSocial.Profile!=null && person!=null && person.accountId>0 &&
            !CoreSocial.Busy && CoreSocial.Ready &&
            CoreSocial.Available && person.accountId!=CoreSocial.Actor;
    }
    /// <summary>
    /// The hero column gets whatever width remains after the fixed equipment and action columns and
    /// two gaps; e.g. desktop body 1200 gives hero 1200-300-480-32=388.
    /// </summary>
    void UxCardPlayerPage(Rect body) {
        UxSocM m=uxSocM;SocialProfile person=SocialShown01();UxCardGear gear=UxCardGearState();
        float colGap=m.Desk?16f:m.Gap;
        // Desk: NPC-panel rhythm - identity, then equipment, then action.
        float leftW=m.Desk?300f:UnityEngine.Mathf.Round(UnityEngine.Mathf.Clamp(body.width*.26f,204,260));
        float middleW=m.Desk?480f:UnityEngine.Mathf.Round(UnityEngine.Mathf.Clamp(body.width*.375f,222,400));
        Rect hero=UxDraw.Snap(new Rect(body.x,body.y,body.width-leftW-middleW-colGap*2,body.height));
        Rect equipment=UxDraw.Snap(new Rect(hero.xMax+colGap,body.y,middleW,body.height));
        Rect action=UxDraw.Snap(UnityEngine.Rect.MinMaxRect(equipment.xMax+colGap,body.y,body.xMax,body.yMax));
        UxCardHero(hero,person,gear);
        // The options and report views replace both the equipment and action columns with one
        // panel.
        if(socialView01==SocialView01.More || socialView01==SocialView01.Report){UxCardMore(UxDraw.Snap(UnityEngine.Rect.MinMaxRect(equipment.x,body.y,body.xMax,body.yMax)));return;}
        // An equipment click that consumes input skips the action column for this pass.
        if(UxCardEquipment(equipment,gear))return;
        UxCardActions(action,person);
    }
    /// <summary>
    /// The loaded profile counts as current when it matches the requested account id, or, with no
    /// id requested, the handle compared case-insensitively; an empty handle matches any profile.
    /// </summary>
    UxCardGear UxCardGearState() {
        SocialProfile profile=CoreSocial.Profile;
        bool current=profile!=null && profile.accountId>0 &&
            (socialAccount01<=0 || profile.accountId==socialAccount01) &&
            (socialAccount01>0 || string.IsNullOrEmpty(socialHandle01) || string.Equals(profile.account,socialHandle01,StringComparison.OrdinalIgnoreCase));
        if(!current || !profile.inspectAllowed){
            // A full clear runs only when something was loaded; otherwise a lighter reset runs.
            if(socialEquipmentProfile01!=null || socialEquipment01.Count>0)SocialClearEquipment01();else ResetSocialEquipment02();
            // A current profile that forbids inspection shows as private; a profile that does not
            // match yet shows as loading.
            return current?UxCardGear.Private:UxCardGear.Loading;
        }
        PrepareSocialEquipment02(profile);return UxCardGear.Ready;
    }
    void UxCardHero(Rect r,SocialProfile person,UxCardGear gear) {
        UxSocM v=uxSocM;UxDraw.Panel(r,v.Bracket);Rect hero=UxSocInner(r);socialEquipmentHeader04=r;
        if(person==null){socialEquipmentHero04=hero;UxSocEmpty(hero,"friends",CoreSocial.ProfileLoading?"Loading player...":"Player");return;}
        string title=SocialDisplayName01(person);
        string status=person.level>0?UxSocClassLine(person):Loc.T(person.online?"Online":"Offline");
        // The footer reserves a name row, a status row and, only when badges exist, a badge row
        // with 6 units of spacing, so the figure gets the rest.
        int nameText=v.Name+(v.Desk?6:4),name=nameText+8,label=v.Body+6,meta=v.Small+8;
        bool any=person.vip || person.rank>0 || person.live;
        float footer=name+label+(any?meta+6:0);
        Rect art=UxDraw.Snap(UnityEngine.Rect.MinMaxRect(hero.x,hero.y,hero.xMax,hero.yMax-footer-6));
        UxCardFigure(art,person,gear);
        float y=art.yMax+6;
        UxFont.Text(new Rect(hero.x,y,hero.width,name),Loc.Raw(title),nameText,UxTokens.Ivory,TextAnchor.MiddleCenter,true,13);
        y+=name;UxFont.Text(new Rect(hero.x,y,hero.width,label),Loc.Raw(status),v.Body,UxTokens.Muted,TextAnchor.MiddleCenter,false,13);
        y+=label+6;
        // Badges are centred using their measured width, clamped to the hero width.
        if(any){float w=Mathf.Min(UxSocBadgesWidth(person),hero.width);UxSocBadges(hero.center.x-w/2,y,hero.xMax+1,person,meta);}
    }
    void UxCardFigure(Rect hero,SocialProfile person,UxCardGear gear) {
        // Areas under 24 units in either direction draw nothing; the hero rect is still recorded.
        if(hero.height<24 || hero.width<24) { socialEquipmentHero04=hero; return; }
        // sides is the pedestal size, the smaller of 40% of the width and half the height; the
        // feet sit max(6, 26% of sides) above the bottom.
        float sides=Mathf.Min(hero.width*.4f,hero.height*.5f);
        Vector2 feet=new Vector2(hero.center.x,hero.yMax-Mathf.Max(6,sides*.26f));
        UxSocialParts.Pedestal(feet,sides,UxMotion.Reduced || PauseReducedMotion);
        float bottom=feet.y+Mathf.Max(3,sides*.08f)-hero.y;
        // The figure is at most 0.8 times as wide as it is tall, measured from the top to just
        // below the feet.
        float width=Mathf.Min(hero.width,bottom*.8f);
        Rect art=UxDraw.Snap(new Rect(hero.center.x-width/2,hero.y,width,bottom));
        socialEquipmentHero04=art;
        bool paint=Event.current.type==EventType.Repaint;
        SocialProfile current=CoreSocial.Profile;
        // The rendered equipment pose is used only when equipment is ready for the current profile
        // and a weapon is equipped.
        if(gear==UxCardGear.Ready && current!=null && socialEquipmentProfile01==current && SocialEquippedSlot02(Slot.Weapon)!=null){
            // Non-repaint events return here, so no fallback portrait is drawn in their place.
            if(!paint)return;
            if(!socialStage01)socialStage01=gameObject.AddComponent<SocialHeroStage01>();
            // The cache key combines account, character and equipment version, so any change
            // requests a new render sized in real pixels (units × ui).
            Texture pose=socialStage01.RequestEquipment(current.accountId+":"+current.charId+":"+socialEquipmentVersion01,(PlayerClass)current.classId,Mathf.Max(1,current.level),socialPreviewEquipment01,Mathf.RoundToInt(art.width*ui),Mathf.RoundToInt(art.height*ui));
            if(pose)GUI.DrawTexture(art,pose,ScaleMode.ScaleToFit,true);
            return;
        }
        // Players with an account id and no rendered pose fall back to a portrait.
        if(person.accountId>0){UxSocPortrait(person,SocialDisplayName01(person),art,false);return;}
        RemotePlayer remote=SocialRemote01();
        if(remote){
            float face=Mathf.Round(Mathf.Min(art.width,art.height*.8f));
            // The remote player's face frame sits just above the pedestal, square, at most 80% of
            // the art height.
            Rect frame=UxDraw.Snap(new Rect(hero.center.x-face/2,feet.y-face-Mathf.Max(4,sides*.12f),face,face));
            UxSocialParts.PortraitFrame(frame,false,false);
            if(!socialStage01)socialStage01=gameObject.AddComponent<SocialHeroStage01>();
            float border=UxDraw.Hair*2;Rect image=new Rect(frame.x+border,frame.y+border,frame.width-border*2,frame.height-border*2);
            Texture pose=socialStage01.RequestRemote(remote,Mathf.RoundToInt(image.width*ui),Mathf.RoundToInt(image.height*ui));
            if(pose && paint)GUI.DrawTexture(image,pose,ScaleMode.ScaleToFit,true);
            return;
        }
        // Without an account or remote player, a name-only placeholder portrait is drawn.
        UxSocPortrait(null,SocialDisplayName01(person),art,false);
    }
    /// <summary>
    /// Returns true when a click changed the selection or opened details, so the caller skips the
    /// action column.
    /// </summary>
    bool UxCardEquipment(Rect r,UxCardGear gear) {
        UxSocM m=uxSocM;UxDraw.Panel(r,m.Bracket);Rect panel=UxSocInner(r);
        // A small mark and the group label, then a full rule beneath it.
        float displaySize=m.Desk?2.5f:m.Compact?1.5f:2f,markScale=m.Compact?1.25f:1.5f;
        Vector2 markSize=UxDraw.PixelsSize("gem",markScale);
        // The header row is tall enough for both the gem mark and the display text with its
        // accents.
        float mark=UnityEngine.Mathf.Max(markSize.y,UxFont.DisplayHeight(displaySize)+UxFont.DisplayAccent(displaySize)*2);
        UxDraw.Pixels(panel.x,panel.y+mark/2-markSize.y/2,"gem",markScale);
        UxSocialParts.Label(new Rect(panel.x+markSize.x+8,panel.y,panel.width-markSize.x-8,mark),"EQUIPMENT",displaySize,UxTokens.Ivory,TextAnchor.MiddleLeft,true);
        float rule=panel.y+mark+(m.Compact?3:5);
        UxDraw.HLine(panel.x,panel.xMax,rule,UxTokens.Steel);
        Rect body=UxDraw.Snap(UnityEngine.Rect.MinMaxRect(panel.x,rule+(m.Compact?6:m.Desk?14:9),panel.xMax,panel.yMax));
        // All equipment hit rects are cleared first, so states that return early leave no stale
        // targets.
        socialEquipmentGrid04=socialEquipmentCard04=socialEquipmentSelectedIcon04=socialEquipmentDetails04=default(Rect);for(int i=0;i<8;i++)socialEquipmentSlots04[i]=default(Rect);
        if(gear!=UxCardGear.Ready){UxSocEmpty(body,gear==UxCardGear.Private?"privacy":"armor",gear==UxCardGear.Private?"This player's equipment is private.":"Loading player...");return false;}
        SocialProfile person=CoreSocial.Profile;Item selected=SocialEquippedSlot02(socialEquipmentSlot02);
        // With nothing valid selected, the first equipped item becomes the selection and the slot
        // is synced to it.
        if(selected==null && socialEquipment01.Count>0){selected=socialEquipment01[0];socialEquipmentSlot02=selected.slot;}
        if(socialEquipmentDetails02 && selected!=null)return UxCardItemDetails(body,person,selected);
        // A details flag with no item to show is dropped back to the grid.
        if(socialEquipmentDetails02)socialEquipmentDetails02=false;
        float gap=m.Desk?12:m.Compact?6:8;
        // Four columns, two rows.
        float cellSize=Mathf.Max(44,Mathf.Floor(Mathf.Min((body.width-3*gap)/4,m.Desk?100:68)));
        float gridWidth=4*cellSize+3*gap;
        Rect grid=UxDraw.Snap(new Rect(body.center.x-gridWidth/2,body.y,gridWidth,cellSize*2+gap));
        socialEquipmentGrid04=grid;socialEquipmentSlotSize04=cellSize;
        for(int i=0;i<8;i++) {
            // Slots 0 to 7 fill row-major: i%4 is the column and i/4 the row.
            Slot slot=(Slot)i;Item item=SocialEquippedSlot02(slot);Rect cell=UxDraw.Snap(new Rect(grid.x+(i%4)*(cellSize+gap),grid.y+(i/4)*(cellSize+gap),cellSize,cellSize));
            socialEquipmentSlots04[i]=cell;bool contained=selected!=null && selected.slot==slot;
            // The pressed look shows only while the pointer is held over a filled slot on an open,
            // non-releasing card.
            bool pressed=item!=null && cell.Contains(mouse) && GameInput.UiPointerHeld && socialOpen01 && !socialRelease01;
            Color? accent=null;
            // Item colour is made fully opaque before use as the frame accent.
            if(item!=null){Color hue=item.Color;hue.a=1;accent=hue;}
            UxInventoryParts.SlotFrame(cell,accent,contained,pressed,false);
            UxCardItemIcon(person,item,slot,UxCardInset(cell,Mathf.Round(cellSize*.12f)));
            if(item==null)UxSocProbe(cell);
            else if(UxSocClick(cell)) {
                socialEquipmentSlot02=slot;socialEquipmentFactItem02=null;socialDetailPage01=0;
                // Selecting a slot drops the cached tooltip item and resets the detail page, so
                // facts rebuild for the new item.
                socialItem01=socialEquipment01.IndexOf(item);SocialConsume01();return true;
            }
        }
        // The summary fills the space below the grid, with 4 extra units of spacing on desktop.
        Rect summary=UxDraw.Snap(UnityEngine.Rect.MinMaxRect(body.x,grid.yMax+gap+(m.Desk?4:0),body.xMax,body.yMax));
        if(selected==null){UxSocEmpty(summary,"armor","No equipped items to display.");return false;}
        if(UxCardSummary(summary,person,selected))return true;
        return false;
    }
    /// <summary>
    /// Shrinks a rect by p on every side.
    /// </summary>
    static Rect UxCardInset(Rect r,float p) { return new Rect(r.x+p,r.y+p,r.width-p*2,r.height-p*2); }
    void UxCardItemIcon(SocialProfile person,Item item,Slot slot,Rect r) {
        // Icons draw only on Repaint; empty slots draw their placeholder at 30% alpha, and
        // GUI.color is restored afterwards.
        if(Event.current.type!=EventType.Repaint || person==null)return;
        Color old=GUI.color;if(item==null)GUI.color=new Color(old.r,old.g,old.b,old.a*.30f);
        GUI.DrawTexture(r,SocialEquipmentInventoryIcon04(item,slot,(PlayerClass)person.classId),ScaleMode.ScaleToFit,true);
        GUI.color=old;
    }
    /// <summary>
    /// Tooltip facts are cached and rebuilt only when the item reference or Loc.Pt changes.
    /// </summary>
    ItemTooltipData01 UxCardFacts(Item item) {
        if(socialEquipmentFacts02==null || !ReferenceEquals(item,socialEquipmentFactItem02) || socialEquipmentFactsPt02!=Loc.Pt) {
            socialEquipmentFactItem02=item;socialEquipmentFactsPt02=Loc.Pt;
            socialEquipmentFacts02=ItemTooltipData01.Build(item,null,false);
        }
        return socialEquipmentFacts02;
    }
    bool UxCardSummary(Rect r,SocialProfile person,Item item) {
        UxSocM m=uxSocM;ItemTooltipData01 facts=UxCardFacts(item);
        UxDraw.State state=UxSocState(r,true);
        // The box highlights on hover or press because the whole summary is clickable.
        UxSocialParts.InsetBox(r,state==UxDraw.State.Hover || state==UxDraw.State.Pressed);
        socialEquipmentCard04=socialEquipmentDetails04=r;
        float pad=m.Desk?14:m.Compact?6:8,chevronSize=m.Desk?2f:m.Compact?1.25f:1.5f;
        Vector2 chevronPixels=UxSocialParts.PixelsSize("chev-r",chevronSize);
        UxSocialParts.PixelsCentered(new Vector2(r.xMax-pad-chevronPixels.x/2,r.center.y),"chev-r",chevronSize);
        // The icon is capped at 96, 48 or 60 units by layout and by the padded height.
        float icon=Mathf.Min(r.height-pad*2,m.Desk?96:m.Compact?48:60);
        Rect tile=UxDraw.Snap(new Rect(r.x+pad,r.center.y-icon/2,icon,icon));
        Color hue=item.Color;hue.a=1;
        UxInventoryParts.SlotFrame(tile,hue,false,false,false);UxCardItemIcon(person,item,item.slot,UxCardInset(tile,Mathf.Round(icon*.12f)));
        socialEquipmentSelectedIcon04=tile;
        float x=tile.xMax+(m.Desk?16:10),width=Mathf.Max(20,(r.xMax-pad-chevronPixels.x-8)-x);
        int title=m.Desk?20:m.Lead+1,subline=m.Desk?15:m.Small,body=m.Desk?18:m.Body,detail=m.Desk?15:m.Small;
        float titleRow=title+4,subRow=subline+3,bonusRow=body+4,detailRow=detail+(m.Desk?8:5);
        string head=string.IsNullOrEmpty(facts.PrimaryValue)?null:Loc.T(facts.PrimaryLabel)+" "+Loc.T(facts.PrimaryValue);
        float fit=r.height-pad*2,stack=titleRow+subRow+(head!=null?bonusRow:0);
        // Detail rows are whatever fits after title, subline and bonus, up to 8 on desktop or 4 on
        // phone; e.g. desktop height 200 gives fit 172, stack 64, floor(108/23)=4 rows.
        int rows=Mathf.Clamp(Mathf.FloorToInt((fit-stack)/detailRow),0,Mathf.Min(facts.Rows.Count,m.Desk?8:4));
        // When even the header rows overflow, the bonus line is dropped; rows were counted with
        // it, so this only trims the header.
        if(stack>fit && head!=null){head=null;stack=titleRow+subRow;}
        stack+=rows*detailRow;
        // The text block is centred vertically, clamped to the padded height.
        float top=r.center.y-Mathf.Min(stack,fit)/2;
        UxFont.Text(new Rect(x,top,width,titleRow),facts.Name,title,UxTokens.Ivory,TextAnchor.MiddleLeft,true,13);top+=titleRow;
        UxFont.Text(new Rect(x,top,width,subRow),Loc.Raw(Loc.T(facts.Rarity)+" · "+Loc.T("Lv. ")+item.ilvl),subline,UxTokens.Muted,TextAnchor.MiddleLeft,false,13);top+=subRow;
        if(head!=null){UxFont.Text(new Rect(x,top,width,bonusRow),Loc.Raw(head),body,UxTokens.Gold,TextAnchor.MiddleLeft,true,13);top+=bonusRow;}
        float ds=m.Desk?16:14;
        for(int i=0;i<rows;i++) {
            ItemTooltipData01.Row stat=facts.Rows[i];
            Rect iconRect=new Rect(x,top+(detailRow-ds)/2,ds,ds);
            if(Event.current.type==EventType.Repaint)ItemTooltipArt01.StatIcon(iconRect,stat.Stat,1);
            UxFont.Text(new Rect(x+ds+6,top,width-ds-6,detailRow),stat.ShortText,detail,UxTokens.Ivory,TextAnchor.MiddleLeft,false,13);
            top+=detailRow;
        }
        // Clicking anywhere on the summary opens the item detail view at its first page.
        if(UxSocClick(r)){socialEquipmentDetails02=true;socialDetailPage01=0;SocialConsume01();return true;}
        return false;
    }
}
}
