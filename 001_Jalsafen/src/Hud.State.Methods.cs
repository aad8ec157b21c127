using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Jalsafen
{
    // Hud methods the parts call: settings cards and pages, keybinds, the touch UX side column,
    // the Discord state block, account gate results and class select effects.
    public partial class Hud : MonoBehaviour
    {
        // ---- Touch UX HUD side column ----------------------------------------------------------
        /// <summary>Places and frames the side slot of the given kind on the touch UX HUD: a column left
        /// of the minimap, stacked below the earlier shown slots. False when the UX HUD is off or the slot
        /// is hidden, so the desk HUD (UxDhudSidePlace) or the legacy layout places it instead.</summary>
        bool UxSidePlace(Player p,int kind,ref Rect art,ref Rect hit)
        {
            if(!UxHudOn||!UxDhudSideShown(p,kind))return false;
            float right=UxSideRight();
            float size=MobileTouch+4f,pitch=size+6f,top=12f;
            int slot=0;
            for(int k=0;k<kind;k++)if(UxDhudSideShown(p,k))slot++;
            Rect box=UxDraw.Snap(new Rect(right-size,top+slot*pitch,size,size));
            art=new Rect(box.x+4f,box.y+4f,box.width-8f,box.height-8f);
            hit=box;
            float hair=UxDraw.Hair;
            UxDraw.Chamfer(box,UxTokens.Navy900,hair*2f);
            UxDraw.ChamferOutline(box,UxTokens.Steel,hair);
            return true;
        }
        /// <summary>Right edge of the side column: left of the minimap when it shows, else the screen edge.</summary>
        float UxSideRight()=>Show12(HudPart12.RegionMap)&&regionHudMinimapRectPixels.width>0f?regionHudMinimapRectPixels.xMin/ui-8f:VW-12f;
        /// <summary>Left edge of the side column in frame pixels while any of its slots shows (0 when none
        /// does), so lanes such as the item toasts keep clear of it.</summary>
        float UxSideColumnLeftPixels
        {
            get
            {
                Player p=Player.I;
                if(!UxHudOn||!p)return 0f;
                for(int k=0;k<5;k++)if(UxDhudSideShown(p,k))return(UxSideRight()-(MobileTouch+4f))*ui;
                return 0f;
            }
        }
        // ---- Discord desk: the link state block --------------------------------------------------
        /// <summary>The state block under the rewards: sign in, linked, connect with Discord, or the
        /// /link code steps, as in the legacy panel. With draw false it only measures and returns the
        /// height it needs; with draw true it draws into r and handles its buttons.</summary>
        float UxDcState(Player p,Rect r,bool compact,bool draw)
        {
            float line=compact?18f:22f,gap=compact?6f:8f,btnH=compact?38f:44f,px=compact?1.5f:1.75f;
            int body=compact?13:14;
            if(!Online.SignedIn)
            {
                float h=line+gap+line*2f+gap+btnH;
                if(!draw)return h;
                UxFont.Text(new Rect(r.x,r.y,r.width,line),"Sign in to link Discord",body+3,UxTokens.Ivory,TextAnchor.MiddleLeft,true);
                UxFont.Text(new Rect(r.x,r.y+line+gap,r.width,line*2f),"Create a free account to link your hero to Discord.",body,UxTokens.Muted,TextAnchor.UpperLeft,false);
                if(UxPnButton(new Rect(r.x,r.yMax-btnH,r.width,btnH),"CREATE ACCOUNT",UxDraw.Kind.Primary,true,px))
                {
                    discordOpen=false;
                    if(p&&!p.dead){p.transform.position=World.Spawn;p.vel=Vector3.zero;p.invuln=3f;if(PixelCamera.I)PixelCamera.I.SnapTo(p.transform.position);}
                    Online.Guest=false;Game.PendingMigration=true;Game.ChoosingClass=true;gateStep=0;gateFocus=true;Online.Status="";
                }
                return h;
            }
            if(DiscordLink.Linked)
            {
                float h=line*2f+gap+btnH;
                if(!draw)return h;
                UxFont.Text(new Rect(r.x,r.y,r.width,line),"LINKED",body+3,UxTokens.Success,TextAnchor.MiddleLeft,true);
                UxFont.Text(new Rect(r.x,r.y+line,r.width,line),string.IsNullOrEmpty(DiscordLink.Name)?"Your Discord account is linked.":"as @"+DiscordLink.Name,body,UxTokens.Ivory,TextAnchor.MiddleLeft,false);
                float unlinkW=compact?110f:136f;
                if(UxPnButton(new Rect(r.x,r.yMax-btnH,r.width-unlinkW-gap,btnH),"OPEN THE SERVER",UxDraw.Kind.Primary,true,px))Online.OpenLink(DiscordLink.Invite);
                if(UxPnButton(new Rect(r.xMax-unlinkW,r.yMax-btnH,unlinkW,btnH),"UNLINK",UxDraw.Kind.Secondary,!DiscordLink.Busy,px))DiscordLink.Unlink();
                return h;
            }
            if(DiscordLink.OAuth)
            {
                float h=line*2f+gap+btnH+gap+line;
                if(!draw)return h;
                // Runs every frame while the block shows, like the legacy panel.
                DiscordLink.PrepareStart();DiscordLink.Poll();
                UxFont.Text(new Rect(r.x,r.y,r.width,line*2f),"A Discord window opens: authorize DrariRa and you also join our server.",body,UxTokens.Ivory,TextAnchor.UpperLeft,false);
                bool ready=DiscordLink.StartReady;
                string action=!ready?"...":DiscordLink.Waiting?"OPEN DISCORD AGAIN":"CONNECT WITH DISCORD";
                if(UxPnButton(new Rect(r.x,r.y+line*2f+gap,r.width,btnH),action,UxDraw.Kind.Primary,ready,px)){Sfx.Play("ui",0.6f,0.08f);DiscordLink.Connect();}
                string status=DiscordLink.Waiting?"Waiting for Discord"+new string('.',1+(int)(Time.unscaledTime*3f)%3):DiscordLink.Error;
                if(!string.IsNullOrEmpty(status))UxFont.Text(new Rect(r.x,r.yMax-line,r.width,line),status,body,DiscordLink.Waiting?UxTokens.Ivory:UxTokens.DangerHi,TextAnchor.MiddleCenter,false);
                return h;
            }
            {
                float h=btnH+gap+line+gap+btnH;
                if(!draw)return h;
                DiscordLink.Poll();
                // A code is fetched when there is none yet.
                if(!DiscordLink.CodeFresh&&!DiscordLink.Busy&&string.IsNullOrEmpty(DiscordLink.Error))DiscordLink.RequestCode();
                if(UxPnButton(new Rect(r.x,r.y,r.width,btnH),"1  JOIN THE SERVER",UxDraw.Kind.Secondary,true,px))Online.OpenLink(DiscordLink.Invite);
                UxFont.Text(new Rect(r.x,r.y+btnH+gap,r.width,line),"2  In #link-account, type:",body,UxTokens.Ivory,TextAnchor.MiddleLeft,false);
                Rect code=new Rect(r.x,r.yMax-btnH,r.width,btnH);
                float copyW=compact?90f:110f;
                UxDraw.Chamfer(code,UxTokens.Navy900,UxDraw.Hair*2f);
                UxDraw.ChamferOutline(code,UxTokens.Violet500,UxDraw.Hair);
                string codeLine=DiscordLink.CodeFresh?"/link "+DiscordLink.Code:DiscordLink.Busy?"...":DiscordLink.Error;
                UxFont.Text(new Rect(code.x+10f,code.y,code.width-copyW-20f,code.height),codeLine??"",body+2,DiscordLink.CodeFresh||DiscordLink.Busy?UxTokens.Ivory:UxTokens.DangerHi,TextAnchor.MiddleLeft,true);
                if(DiscordLink.CodeFresh&&UxPnButton(new Rect(code.xMax-copyW-4f,code.y+4f,copyW,code.height-8f),copiedT>0?"COPIED!":"COPY",UxDraw.Kind.Primary,true,px))
                {DiscordLink.Copy("/link "+DiscordLink.Code);copiedT=2f;}
                return h;
            }
        }
        // ---- Touch settings cards ----------------------------------------------------------------
        /// <summary>One cell of the two-column settings grid: a 16-unit gutter between columns, span 2
        /// takes the full width.</summary>
        static Rect GridCell(Rect grid,float y,int col,int span,float h)
        {
            float gap=16f,colW=(grid.width-gap)/2f;
            return new Rect(grid.x+col*(colW+gap),y,span>1?grid.width:colW,h);
        }
        /// <summary>A settings card: panel, accent edge, title and a wrapped description kept clear of the
        /// controlW units on the right (the whole width when controlW is negative). Returns the control
        /// row along the bottom of the card. scale is the text and padding scale (0 means 1).</summary>
        Rect MCard(Rect r,string title,string desc,Color acc,float controlW,float scale)
        {
            float s=scale>0f?scale:1f,pad=12f*s,rowH=Mathf.Min(48f*s,r.height-pad*2f);
            Rect(r,Art.Hex("131020"));Frame(r,Art.Hex("40344f"),Mathf.Max(1f,s));
            Rect(new Rect(r.x,r.y+s,2f*s,r.height-2f*s),acc);
            float textW=controlW<0f?r.width-pad*2f:Mathf.Max(40f*s,r.width-pad*3f-controlW);
            Text(new Rect(r.x+pad,r.y+pad,textW,22f*s),title,Mathf.RoundToInt(17f*s),Art.Hex("f0e8d8"),TextAnchor.MiddleLeft,true);
            if(!string.IsNullOrEmpty(desc))
            {
                bool wrap=style.wordWrap;style.wordWrap=true;
                Text(new Rect(r.x+pad,r.y+pad+24f*s,textW,Mathf.Max(18f*s,r.height-pad*2f-24f*s-(controlW<0f?0f:rowH))),desc,Mathf.RoundToInt(13f*s),Art.Hex("8f87a6"),TextAnchor.UpperLeft,true);
                style.wordWrap=wrap;
            }
            return new Rect(r.x+pad,r.yMax-pad-rowH,r.width-pad*2f,rowH);
        }
        /// <summary>A settings card with an on/off switch at its right; true when the switch was tapped.</summary>
        bool MSwitchCard(Rect r,string title,string desc,bool on,Color acc,float scale)
        {
            float s=scale>0f?scale:1f,pad=12f*s,w=70f*s,h=30f*s;
            MCard(r,title,desc,acc,w+pad,scale);
            return Switch(new Rect(r.xMax-pad-w,r.center.y-h/2f,w,h),on,acc);
        }
        /// <summary>A slider filling rect, with its percentage on the right. drag is set while the value
        /// is being changed; the new value is returned.</summary>
        float MSlider(Rect r,float v,float max,Color c,ref bool drag)
        {
            float labelW=56f;
            v=Slider(new Rect(r.x+8f,r.center.y-5f,Mathf.Max(20f,r.width-labelW-16f),10f),v,max,c,ref drag);
            Text(new Rect(r.xMax-labelW,r.center.y-11f,labelW,22f),Mathf.RoundToInt(v*100)+"%",15,Color.white,TextAnchor.MiddleRight,true);
            return v;
        }
        // ---- UX settings pages -------------------------------------------------------------------
        static string UxSetPageLabel(int page,int pages)=>(page+1)+" / "+Mathf.Max(1,pages);
        static string UxSetPercent(float v)=>Mathf.RoundToInt(v*100f)+"%";
        /// <summary>Desk view 0 is the game rows followed by the graphics rows that apply on a desktop
        /// (quality and frame rate are phone settings, so graphics starts at its shadows item). Other
        /// views map one to one onto the UX settings views.</summary>
        void UxSdRow(int view,int i,out int setView,out int setRow)
        {
            int game=UxSetCount(0);
            if(view!=0||i<game){setView=view;setRow=i;return;}
            int item=i-game+2;
            setView=2;setRow=MobilePerf.AppPace?item:item-1;
        }
        void UxSdSpecFor(int view,int i,ref UxSetSpec s){UxSdRow(view,i,out int v,out int row);UxSetSpecFor(v,row,ref s);}
        void UxSdControl(int view,int i,Rect card,Rect ctl,ref UxSetSpec s){UxSdRow(view,i,out int v,out int row);UxSetControl(v,row,card,ctl,ref s,false);}
        // ---- Keybinds (desktop Controls tab, legacy and UX desk) ----------------------------------
        Vector2 settingsControlsScroll06;
        /// <summary>The Controls tab: every action of Keybinds.All by group, in two columns. Clicking a
        /// row starts a key capture for it (Keybinds.TickCapture takes the next key); right-clicking puts
        /// the default back. Scrolls when the list is taller than the body.</summary>
        void DrawSettingsControls(Player p,Rect body,Color acc)
        {
            bool taoist=p&&p.cls==PlayerClass.Taoist;
            float rowH=34f,headH=28f,colGap=16f,colW=(body.width-18f-colGap)/2f;
            float height=KeybindListHeight(rowH,headH);
            bool vscroll=height>body.height;
            settingsControlsScroll06.y=Mathf.Clamp(settingsControlsScroll06.y,0f,Mathf.Max(0f,height-body.height));
            Vector2 savedMouse=mouse;bool savedClicked=clicked;
            bool over=body.Contains(mouse);
            var oldSkin=GUI.skin;GUI.skin=Class03ScrollSkin();
            settingsControlsScroll06=GUI.BeginScrollView(body,settingsControlsScroll06,new Rect(0,0,body.width-18f,Mathf.Max(body.height,height)),false,vscroll,GUIStyle.none,GUI.skin.verticalScrollbar);
            try
            {
                // The pointer is moved into scroll space; outside the view it is parked off-screen.
                mouse=over?savedMouse-body.position+settingsControlsScroll06:new Vector2(-10000f,-10000f);
                if(!over||Event.current.type==EventType.Used)clicked=false;
                float[] y={0f,0f};
                string group=null;int col=0;
                foreach(var d in Keybinds.All)
                {
                    if(d.group!=group)
                    {
                        // Each group starts in the shorter column under its own heading.
                        group=d.group;col=y[0]<=y[1]?0:1;
                        PixelFont.Draw(col*(colW+colGap)+4f,y[col]+8f,group,1.8f,acc);
                        y[col]+=headH;
                    }
                    KeybindRow(new Rect(col*(colW+colGap),y[col],colW,rowH-4f),d,taoist,acc);
                    y[col]+=rowH;
                }
            }
            finally{GUI.EndScrollView();GUI.skin=oldSkin;mouse=savedMouse;if(!over&&Event.current.type!=EventType.Used)clicked=savedClicked;}
        }
        /// <summary>Height of the two-column keybind list: groups alternate into the shorter column.</summary>
        static float KeybindListHeight(float rowH,float headH)
        {
            float[] y={0f,0f};string group=null;int col=0;
            foreach(var d in Keybinds.All)
            {
                if(d.group!=group){group=d.group;col=y[0]<=y[1]?0:1;y[col]+=headH;}
                y[col]+=rowH;
            }
            return Mathf.Max(y[0],y[1]);
        }
        /// <summary>One keybind row: action name, and the keycap (or a prompt while capturing).</summary>
        void KeybindRow(Rect row,Keybinds.Def d,bool taoist,Color acc)
        {
            bool capturing=Keybinds.Capturing.HasValue&&Keybinds.Capturing.Value==d.k;
            bool editable=Keybinds.Editable(d.k),hover=row.Contains(mouse);
            Rect(row,capturing?new Color(acc.r*0.25f,acc.g*0.25f,acc.b*0.25f,1f):hover&&editable?new Color(0.12f,0.10f,0.16f,1f):new Color(0.07f,0.06f,0.10f,1f));
            Frame(row,capturing?acc:new Color(1f,1f,1f,hover&&editable?0.3f:0.1f),capturing?2:1);
            Text(new Rect(row.x+10f,row.y,row.width*0.6f,row.height),Keybinds.ActionName(d,taoist),14,editable?Art.Hex("f0e8d8"):Art.Hex("8f87a6"),TextAnchor.MiddleLeft,true);
            string key=capturing?"PRESS A KEY":Keybinds.Label(d.k);
            float keyW=Mathf.Min(row.width*0.38f,Mathf.Max(44f,PixelFont.Width(key,1.8f)+20f));
            Rect cap=new Rect(row.xMax-keyW-4f,row.y+3f,keyW,row.height-6f);
            Rect(cap,capturing?acc:Keybinds.IsDefault(d.k)?Art.Hex("1c1830"):Art.Hex("2a2046"));
            PixelFont.Draw(cap.center.x,cap.y+(cap.height-9f)/2f,key,1.8f,capturing?Color.black:Color.white,true);
            if(!editable||!hover||!clicked)return;
            clicked=false;
            if(clickButton==1){Keybinds.Reset(d.k);Sfx.Play("ui",0.4f,0.08f);}
            else if(clickButton==0){Keybinds.BeginCapture(d.k);Sfx.Play("ui",0.5f,0.08f);}
        }
        /// <summary>The UX desk settings Controls view: the same keybind list in the UX look, paged by
        /// the rows that fit.</summary>
        void UxSdControls(Player p,Rect inner)
        {
            bool taoist=p&&p.cls==PlayerClass.Taoist;
            float rowH=40f,gap=8f,colW=Mathf.Floor((inner.width-gap)/2f);
            int rows=Mathf.Max(1,Mathf.FloorToInt((inner.height+gap)/(rowH+gap)));
            int n=Keybinds.All.Length;
            for(int i=0;i<n&&i<rows*2;i++)
            {
                var d=Keybinds.All[i];
                int col=i/rows,row=i%rows;
                Rect r=UxDraw.Snap(new Rect(inner.x+col*(colW+gap),inner.y+row*(rowH+gap),colW,rowH));
                bool capturing=Keybinds.Capturing.HasValue&&Keybinds.Capturing.Value==d.k;
                bool editable=Keybinds.Editable(d.k);
                UxDraw.Card(r,capturing,1f);
                UxFont.Text(new Rect(r.x+12f,r.y,r.width*0.58f,r.height),Keybinds.ActionName(d,taoist),15,editable?UxTokens.Ivory:UxTokens.Muted,TextAnchor.MiddleLeft,true,13);
                string key=capturing?"PRESS A KEY":Keybinds.Label(d.k);
                float keyW=Mathf.Min(r.width*0.38f,Mathf.Max(48f,UxVipDeskParts.DisplayWidth(key,1.5f)+24f));
                Rect cap=UxDraw.Snap(new Rect(r.xMax-keyW-6f,r.y+5f,keyW,r.height-10f));
                UxVipDeskParts.Button(cap,key,capturing?UxDraw.Kind.Primary:UxDraw.Kind.Secondary,editable?UxSetState(r):UxDraw.State.Disabled,1.5f,null);
                if(!editable||!clicked||!r.Contains(mouse))continue;
                clicked=false;
                if(clickButton==1){Keybinds.Reset(d.k);Sfx.Play("ui",0.4f,0.08f);}
                else if(clickButton==0){Keybinds.BeginCapture(d.k);Sfx.Play("ui",0.5f,0.08f);}
            }
        }
        // ---- Touch settings tabs ------------------------------------------------------------------
        /// <summary>The compact settings window on touch: a full-height panel holding the tab grid and the
        /// selected tab (DrawCompactSettingsNavigation06).</summary>
        void DrawSettingsMobile(Player p)
        {
            Big();
            settingsT=Mathf.MoveTowards(settingsT,1f,GuiDt*5f);
            float o=1f-Mathf.Pow(1f-settingsT,3);
            Rect(new Rect(0,0,VW,VH),new Color(0.01f,0.01f,0.03f,0.7f*o));
            float w=Mathf.Min(980f,VW-24f),h=VH-24f;
            Rect window=new Rect(Mathf.Round(VW/2f-w/2f),Mathf.Round(12f+(1f-o)*UxHdAccount),w,h);
            Block(window);
            Panel(window,0.97f);
            Color acc=classAccent[Mathf.Clamp((int)p.cls,0,classAccent.Length-1)];
            Rect(new Rect(window.x+3,window.y+3,window.width-6,4),acc);
            DrawCompactSettingsNavigation06(p,window,acc,Art.Hex("8f87a6"));
            Small();
        }
        /// <summary>Height of the touch Game tab rows drawn by DrawMobileGame.</summary>
        static float MobileGameContentHeight29()=>(UxSdTextMin+16f)*4f+104f;
        /// <summary>The touch Game tab: volume and music, language, screen shake, loot filter, life and
        /// energy arcs, and the VIP companion colours and auto-sell.</summary>
        void DrawMobileGame(Rect grid,Color acc)
        {
            // A negative volume marks it as not loaded yet; the saved value is read once.
            if(volume<0f){volume=1f;try{volume=PlayerPrefs.GetFloat("ps_volume",1f);}catch{}AudioListener.volume=volume;}
            float y=grid.y;bool ch=false;
            Rect vc=MCard(GridCell(grid,y,0,1,UxSdTextMin),"Volume","All game sounds",acc,grid.width*0.2f,0);
            float v=MSlider(new Rect(vc.x+vc.width*0.44f,vc.y,vc.width*0.56f,vc.height),volume,1f,Art.Hex("b77bff"),ref ch);
            if(ch){volume=v;AudioListener.volume=volume;try{PlayerPrefs.SetFloat("ps_volume",volume);}catch{}ch=false;}
            Rect mc=MCard(GridCell(grid,y,1,1,UxSdTextMin),"Music","City music",acc,grid.width*0.2f,0);
            float m=MSlider(new Rect(mc.x+mc.width*0.44f,mc.y,mc.width*0.56f,mc.height),CityMusic.Volume,1f,Art.Hex("6ae8c8"),ref ch);
            if(ch){CityMusic.Volume=m;ch=false;}
            y+=UxSdTextMin+16f;
            Rect lc=MCard(GridCell(grid,y,0,1,UxSdTextMin),"Language","Game text",acc,grid.width*0.25f,0);
            int l=Segmented(new Rect(lc.x+lc.width*0.4f,lc.y,lc.width*0.6f,lc.height),UxSetLanguages,Loc.Pt?1:0,acc,16);
            if(l!=(Loc.Pt?1:0))Loc.Set(l==1?Loc.Lang.Pt:Loc.Lang.En);
            Rect sc=MCard(GridCell(grid,y,1,1,UxSdTextMin),"Screen shake","Camera kick on hits",acc,grid.width*0.2f,0);
            float shk=MSlider(new Rect(sc.x+sc.width*0.44f,sc.y,sc.width*0.56f,sc.height),PixelCamera.ShakeMul,1.5f,Art.Hex("ffb04a"),ref ch);
            if(ch){PixelCamera.ShakeMul=shk;ch=false;}
            y+=UxSdTextMin+16f;
            Rect fc=MCard(GridCell(grid,y,0,2,UxSdTextMin),"Loot filter","Which drops show on the ground",acc,grid.width*0.5f,0);
            int f=Segmented(new Rect(fc.x+fc.width*0.52f,fc.y,fc.width*0.48f,fc.height),UxSetLoot,Mathf.Clamp(LootDrop.Filter,0,2),acc,16);
            while(LootDrop.Filter!=f)LootDrop.CycleFilter();
            y+=UxSdTextMin+16f;
            if(MSwitchCard(GridCell(grid,y,0,1,UxSdTextMin),"Life and energy arcs","Blue glows when your ultimate is ready",VitalArcSettings06.Enabled,acc,0))
                VitalArcSettings06.Enabled=!VitalArcSettings06.Enabled;
            if(MSwitchCard(GridCell(grid,y,1,1,UxSdTextMin),"Auto-sell  (VIP)",Entitlements.Vip?"Drops you choose turn into gold":"A VIP comfort",Entitlements.Vip&&AutoSell.On,acc,0)&&Entitlements.Vip)
                AutoSell.On=!AutoSell.On;
            y+=UxSdTextMin+16f;
            Rect cc=MCard(GridCell(grid,y,0,2,88f),"Companion colours  (VIP)",Entitlements.Vip?"Your Elemental and the Pip":"A VIP look for your Elemental and the Pip",acc,grid.width*0.5f,0);
            if(Entitlements.Vip){int cl=Segmented(new Rect(cc.x+cc.width*0.52f,cc.y,cc.width*0.48f,cc.height),VipLook.Names,VipLook.Variant,acc,14);if(cl!=VipLook.Variant)VipLook.Variant=cl;}
        }
        /// <summary>The touch Controls tab: joystick style and size, auto-target, a live preview of the
        /// stick, and the layout editor.</summary>
        void DrawMobileControls(Rect grid,Color acc)
        {
            float y=grid.y;
            Rect st=MCard(GridCell(grid,y,0,1,UxSdTextMin),"Joystick","How your left thumb moves the hero",acc,grid.width*0.2f,0);
            int s=Segmented(st,TouchControls.StickStyleNames,(int)TouchControls.Style,acc,14);
            if(s!=(int)TouchControls.Style)TouchControls.Style=(TouchControls.StickStyle)s;
            Rect sz=MCard(GridCell(grid,y,1,1,UxSdTextMin),"Joystick size","Bigger is easier to hold",acc,grid.width*0.2f,0);
            int z=Segmented(sz,TouchControls.StickSizeNames,TouchControls.StickSize,acc,14);
            if(z!=TouchControls.StickSize)TouchControls.StickSize=z;
            y+=UxSdTextMin+16f;
            int mode=Mathf.Max(0,TouchControls.TargetModeIndex);
            Rect at=MCard(GridCell(grid,y,0,2,UxSdTextMin),"Auto-target",TouchControls.TargetModeInfo[mode],acc,grid.width*0.5f,0);
            int t=Segmented(new Rect(at.x+at.width*0.52f,at.y,at.width*0.48f,at.height),TouchControls.TargetModeNames,mode,acc,14);
            if(t!=mode)TouchControls.Mode=TouchControls.TargetModeOrder[t];
            y+=UxSdTextMin+16f;
            float previewH=Mathf.Max(120f,grid.yMax-y-60f);
            DrawStickPreview(GridCell(grid,y,0,2,previewH),TouchControls.Style==TouchControls.StickStyle.Fixed,acc);
            y+=previewH+12f;
            if(CanOpenTouchLayoutEditor26()&&Button(new Rect(grid.x,y,grid.width,44f),"EDIT BUTTON LAYOUT",16))OpenTouchLayoutEditor26();
        }
        // ---- Account gate results (UX login desk) -------------------------------------------------
        /// <summary>Signup answer: on to the code card (the email the server returns wins over the typed
        /// one, so the card shows where the code went), or the reason it failed.</summary>
        void UxLdSignupResult(string em,Online.Resp r)
        {
            if(r.verify){gateEmail=string.IsNullOrEmpty(r.email)?em:r.email;codeFor="signup";gateCode="";codeSentAt=Time.unscaledTime;uxGateFocus=-1;mobileAuthFocus21=0;GateGo(3);}
            else GateSay(r.detail??"Could not create the account. Try again.",true);
        }
        /// <summary>Recovery answer: on to the code card for a password reset, or the reason it failed.</summary>
        void UxLdRecoverResult(string id,Online.Resp r)
        {
            if(r.ok){gateRecover=id;gateEmail=string.IsNullOrEmpty(r.email)?id:r.email;codeFor="reset";gateCode="";resetPass=resetPass2="";codeSentAt=Time.unscaledTime;uxGateFocus=-1;mobileAuthFocus21=0;GateGo(3);}
            else GateSay(r.detail??"Could not send the code.",true);
        }
        // ---- Class select hero effects -----------------------------------------------------------
        /// <summary>The class glow under the shown hero, and for 0.6 s after a pick (age is the time since
        /// it) a ring that bursts out from the hero and fades.</summary>
        void DrawClass03Fx(Rect hero,int cls,float age)
        {
            if(Event.current.type!=EventType.Repaint)return;
            Color acc=classAccent[Mathf.Clamp(cls,0,classAccent.Length-1)];
            if(discTex==null)discTex=CircleTex(false);
            float pulse=(Mathf.Sin(Time.unscaledTime*1.8f)+1f)*0.5f;
            float w=hero.width*0.7f,h=hero.height*0.14f;
            DrawEllipse(new Rect(hero.center.x-w/2f,hero.yMax-h*0.8f,w,h),discTex,new Color(acc.r,acc.g,acc.b,0.10f+0.06f*pulse));
            if(age>=0f&&age<0.6f)
            {
                float t=age/0.6f;
                Ring(hero.center,Mathf.Lerp(hero.width*0.15f,hero.width*0.6f,UxMotion.Decelerate(t)),new Color(acc.r,acc.g,acc.b,(1f-t)*0.8f));
            }
        }
        /// <summary>A colour with its alpha scaled by mul and by the toast fade a.</summary>
        static Color S(Color c,float mul,float a){c.a*=mul*a;return c;}
        /// <summary>Inset by the same amount on every side.</summary>
        static Rect Inset03(Rect r,float d)=>Inset03(r,d,d);
        // ---- Login03 account gate ----------------------------------------------------------------
        /// <summary>The Login03 look of the account gate: on touch, with its art loaded, the email steps
        /// (password, signup, code, provider wait) use the mobile auth screens. True when they drew, so
        /// DrawLogin skips its default card.</summary>
        bool DrawLogin03()=>Gate03Art.Ready&&TryMobileEmailCommon21();
        /// <summary>The gate scenery in HUD units: the garden 24 or Login03 art cover-fitted to the bled
        /// screen (as UxGateScenery does in CSS units) and pushed in slightly as exit runs from 0 to 1;
        /// dim darkens it behind a form.</summary>
        void DrawGate03Scenery(bool dim,float exit)
        {
            if(Event.current.type!=EventType.Repaint)return;
            Rect s=Bleed(new Rect(0,0,VW,VH));
            // Reading Ready loads the Login03 art once; its scenery may exist even when other pieces are missing.
            _=Gate03Art.Ready;
            bool art24=Gate24Ready;
            Texture2D tex=art24?Gate24Art.scenery:Gate03Art.scenery;
            Color o=GUI.color;
            if(!tex){GUI.color=UxTokens.Navy900;GUI.DrawTexture(s,white);GUI.color=o;return;}
            float aspect=art24?(float)tex.width/tex.height:1.7768332f;
            float w=Mathf.Max(s.width,s.height*aspect),h=w/aspect;
            float zoom=1f+Gate03Ease(exit)*(art24?0.01f:0.015f);
            w*=zoom;h*=zoom;
            Rect r=new Rect(s.center.x-w/2f,s.center.y-h/2f,w,h);
            if(art24)GUI.DrawTexture(r,tex,ScaleMode.StretchToFill);
            else GUI.DrawTextureWithTexCoords(r,tex,new Rect(0f,0.003177966f,1f,0.99682206f));
            if(dim){GUI.color=new Color(0f,0f,0f,0.45f*o.a);GUI.DrawTexture(s,white);GUI.color=o;}
        }
    }
}
