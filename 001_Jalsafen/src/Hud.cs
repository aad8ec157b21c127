/*
 * Draws parts of the game's immediate-mode HUD and routes its keyboard input, sharing one frame's
 * pointer state (`mouse`, `clicked`, `clickButton`) among all widgets. A widget that handles a
 * click sets `clicked` to false, so later widgets in the same frame ignore that click. The
 * settings window draws a grid of tab buttons and hands its body to one panel per tab. The
 * nameplate tab may temporarily rescale `GUI.matrix` and `mouse`. Static lists collect floating
 * combat text and log lines for other code to draw. `Update` runs input through a chain of early
 * returns, so whichever open overlay comes first decides who gets the keys. `Rect`, `Frame` and
 * `Panel` are the drawing primitives; they paint only during Repaint events.
 */
using UnityEngine;
using System;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Draws the title, a close button and the tab grid, then hands the body to one panel
        /// chosen by `settingsTab`: 4 is nameplates, 0 game, 1 controls, 3 live, and any other
        /// value, including 2, falls through to graphics.
        /// </summary>
        private void DrawCompactSettingsNavigation06(Player p,Rect window,Color accent,Color dim)
        {
            Text(new Rect(window.x+UxPauseSessionTitle,window.y+UxDeskReadPx,window.width-88f,UxPauseSessionTile),"SETTINGS",24,Art.Hex("ffd34a"));
            Rect close=new Rect(window.xMax-62f,window.y+13f,MobileTouch,MobileTouch);
            // Closing also cancels any pending keybind capture, so capture cannot outlive the
            // panel. The return skips drawing the rest of the window this frame.
            if(Button(close,"X",21))
            {
                settingsOpen=false;
                Keybinds.CancelCapture();
                return;
            }
            // Three buttons and two gaps fill the width minus 16px margins on each side; for a
            // 392px window each button is (392-32-16)/3 ≈ 114.7px.
            float gap=8f,buttonWidth=(window.width-32f-gap*2f)/3f;
            for(int tab=0;tab<CompactSettingsTabs06.Length;tab++)
            {
                // `tab%3` picks the column and `tab/3` the row on a 52px pitch (44px button plus
                // 8px); tab 4 lands at column 1, row 1.
                Rect button=new Rect(window.x+16f+tab%3*(buttonWidth+gap),window.y+76f+tab/3*52,buttonWidth,44f);
                bool selected=settingsTab==tab;
                Rect(button,selected?new Color(accent.r*NpcFadeInTime,accent.g*NpcFadeInTime,accent.b*NpcFadeInTime,1f):Art.Hex("171426"));
                Frame(button,selected?accent:Art.Hex("4b415d"),selected?2:1);Text(button,CompactSettingsTabs06[tab],13,selected?Color.white:Art.Hex("b8b0c8"),TextAnchor.MiddleCenter);
                Block(button);
                // Only button index 0 counts. The click is consumed even when the tab is already
                // selected, but then no sound plays.
                if(button.Contains(mouse)&&clicked&&clickButton==0)
                {
                    clicked=false;
                    if(!selected){settingsTab=tab;Sfx.Play("ui",.5f,.08f);}
                }
            }
            // The body starts 194px down, below two tab rows that end at 76+52+44=172.
            Rect body=new Rect(window.x+16f,window.y+194f,window.width-32f,window.height-214f);
            // The nameplate panel draws its own heading, so it returns before the generic tab
            // title.
            if(settingsTab==4){DrawNameplateSettings06(body,accent);return;}
            Text(new Rect(body.x,body.y,body.width,28f),CompactSettingsTabs06[settingsTab],20,Color.white);
            Rect content=new Rect(body.x,body.y+40f,body.width,body.height-40f);
            if(settingsTab==0)DrawMobileGame(content,accent);
            else if(settingsTab==1)DrawMobileControls(content,accent);
            else if(settingsTab==3)DrawMobileLive(content,accent);
            else DrawMobileGraphics(content,accent);
        }
        /// <summary>
        /// Scales the nameplate content up when the GUI's current x-scale is below about 0.9× the
        /// display pixel ratio; for example, ratio 2 and scale 1 give 1.8. The absolute value and
        /// the .01 floor keep the division finite, and the scale never drops below 1.
        /// </summary>
        void DrawNameplateSettings06(Rect surface,Color accent)
        {
            float localScale=Mathf.Max(.01f,Mathf.Abs(GUI.matrix.m00));
            float desiredScale=Mathf.Max(1f,PauseDisplayMetrics.PixelRatio*.9f/localScale);
            Matrix4x4 saved=GUI.matrix;Vector2 savedMouse=mouse;
            Block(surface);
            try
            {
                if(desiredScale>1f)
                {
                    Vector2 origin=surface.position;
                    // Post-multiplying translates to the surface origin and then scales, so local
                    // point (0,0) lands on the surface's top-left corner.
                    GUI.matrix=saved*Matrix4x4.TRS(new Vector3(origin.x,origin.y),Quaternion.identity,new Vector3(desiredScale,desiredScale,1f));
                    // The pointer is mapped the inverse way so hit tests compare in local units: a
                    // mouse at (300,250) with origin (100,200) and scale 2 becomes (100,25).
                    mouse=(savedMouse-origin)/desiredScale;
                    // The surface shrinks by the same factor and moves to the origin, so the
                    // content fills exactly the original on-screen area.
                    surface=new Rect(0,0,surface.width/desiredScale,surface.height/desiredScale);
                }
                DrawNameplateSettingsContent06(surface,accent);
            }
            finally{GUI.matrix=saved;mouse=savedMouse;}
        }
        /// <summary>
        /// Lays out two selectable style cards. With a height under 300 the description is dropped
        /// and rows get tighter; with a width under 620 and a height of at least 500 the cards
        /// stack vertically, otherwise they sit side by side.
        /// </summary>
        void DrawNameplateSettingsContent06(Rect body,Color accent)
        {
            bool compactHeight=body.height<300f,stack=body.width<620f&&body.height>=500f;
            Text(new Rect(body.x,body.y,body.width,UxHdAccount),"Hero names",23,Art.Hex("fff1d5"));
            if(!compactHeight){style.wordWrap=true;Text(new Rect(body.x,body.y+36f,body.width,44f),"Choose how names, rank and status appear above heroes.",15,Art.Hex("b8b0c8"));style.wordWrap=false;}
            float headerHeight=compactHeight?42f:body.height<390f?78f:92f,top=body.y+headerHeight;
            float gap=16f,columnWidth=stack?body.width:(body.width-gap)/2f;
            float rowHeight=compactHeight?30f:48f,rowGap=compactHeight?12f:16f;
            // Stacked cards use a fixed height. Side-by-side cards fill what remains after the
            // header and one note row, clamped to 140..218; a 400px body gives 400-92-16-48=244,
            // clamped to 218.
            float cardHeight=stack?164f:Mathf.Min(218f,Mathf.Max(140f,body.height-headerHeight-rowGap-rowHeight));
            // The loop index is cast to `HeroNameplateStyle06`, so enum values 0 and 1 match the
            // cards and the same indices in the title and description arrays.
            for(int index=0;index<2;index++)
            {
                Rect card=new Rect(body.x+(stack?0:index*(columnWidth+gap)),top+(stack?index*(cardHeight+gap):0),columnWidth,cardHeight);
                HeroNameplateStyle06 nameplateStyle=(HeroNameplateStyle06)index;bool selected=HeroNameplateSettings06.Style==nameplateStyle,hovered=card.Contains(mouse);
                Color border=selected?Art.Hex("c48aff"):hovered?Art.Hex("8e83a8"):Art.Hex("454363");
                // The shadow, offset by (3,4), is drawn first so the card covers all of it except
                // that edge.
                Rect(new Rect(card.x+3,card.y+4,card.width,card.height),new Color(0,0,0,.3f));Rect(card,selected?Art.Hex("201c38"):Art.Hex("111b2c"));Frame(card,border,selected?2:1);
                Rect(new Rect(card.x+2,card.y+2,card.width-4,2f),new Color(border.r,border.g,border.b,.5f));
                Text(new Rect(card.x+16f,card.y+UxSdSep,card.width-32f,MobileTrackDivider),NameplateOptionTitles06[index],18,Art.Hex("fff1d5"));
                // The preview is capped at 94px and at cardHeight-112, leaving space for the title
                // and for the description and select rows; a 140px card gets a 28px preview.
                Rect preview=new Rect(card.x+UxSdSep,card.y+47f,card.width-24f,Mathf.Min(94f,card.height-112f));
                DrawHeroNameplatePreview06(preview,nameplateStyle);
                // `style` is shared, so word wrap is switched on only for this call and then
                // restored.
                style.wordWrap=true;Text(new Rect(card.x+16f,card.yMax-62f,card.width-32f,UxHdAccount),NameplateOptionDescriptions06[index],13,Art.Hex("b8b0c8"));style.wordWrap=false;
                Text(new Rect(card.x+16f,card.yMax-28f,card.width-32f,22f),selected?"Selected":"Select",13,selected?Art.Hex("ead6ff"):Art.Hex("d1c8df"),TextAnchor.MiddleRight);
                // `hovered` uses `mouse`, which is in local units while the content is scaled, so
                // the test matches the drawn card.
                if(hovered&&clicked&&clickButton==0)
                {
                    clicked=false;
                    if(!selected)
                    {
                        HeroNameplateSettings06.Style=nameplateStyle;Sfx.Play("ui",.5f,.08f);
                    }
                }
            }
            // The note goes below both cards plus the gap when stacked, otherwise below the single
            // row.
            float noteY=top+(stack?cardHeight*2f+gap:cardHeight)+rowGap;
            style.wordWrap=true;Text(new Rect(body.x,noteY,body.width,rowHeight),"Only changes how you see hero nameplates on this device.",13,Art.Hex("8f87a6"));style.wordWrap=false;
        }
        /// <summary>
        /// Right-aligns the PK toggle at 52% of the row, clamped to 154..224px (a 400px row gives
        /// 208px), and fills the remainder minus 8px with the vitals bar. Returns whether the
        /// pointer is over the toggle.
        /// </summary>
        bool DrawDepthsPvpControls(Player player,Rect row,int hp,int maxHp)
        {
            float width=Mathf.Min(Mathf.Max(row.width*.52f,154f),224f);
            Rect control=new Rect(row.xMax-width,row.y,width,row.height),vitals=new Rect(row.x,row.center.y-11f,row.width-width-8f,22f);
            DrawDepthsPvpVitals(vitals,hp,maxHp);Block(control);
            bool armed=Net.DepthsPkArmed;int exposureLeft=Net.DepthsPkExposureLeft;bool pending=Net.DepthsPkPending;bool safe=WorldGen.DepthsPvpSanctuary(player.Pos);
            // Toggling needs all of these: outside a sanctuary, alive, hp above zero, no exposure
            // countdown, no pending request and no overlay blocking input.
            bool usable=!safe&&!player.dead&&hp>0&&exposureLeft==0&&!pending&&!BlockingInput;
            bool hovered=control.Contains(mouse);
            bool retaliationReady=!safe&&!armed&&Net.DepthsPkHasRetaliationTarget(player);
            // Accent precedence is safe, then exposed, then armed, then retaliation-ready, then
            // off. The fill has no retaliation case.
            Color accent=safe?Art.Hex("91c4e2"):exposureLeft>0?Art.Hex("ff826f"):armed?Art.Hex("f4c880"):retaliationReady?Art.Hex("d9a6f0"):Art.Hex("9883aa");
            Color fill=safe?Art.Hex("202b43"):exposureLeft>0?Art.Hex("461d33"):armed?Art.Hex("3e2935"):Art.Hex("281c37");
            Rect(control,Art.Hex("131220"));Rect(new Rect(control.x+2,control.y+2,control.width-4,control.height-4),fill);Frame(control,hovered&&usable?Color.white:accent,hovered&&usable?2f:1f);
            Rect(new Rect(control.x+3,control.y+3,9,2),accent);Rect(new Rect(control.xMax-UxSdSep,control.yMax-5,9,2),accent);
            // Loads lazily and caches the texture; Unity's object truth test also reloads it if
            // the cached texture was destroyed.
            if(!pkSword)pkSword=Resources.Load<Texture2D>("JalsafenArt/Textures/ui_ability_sword");
            float iconSize=Mathf.Min(control.height-10f,40f),textX=control.x+iconSize+UxSdSep;
            // Like `Rect`, the icon is drawn only on Repaint. The tint is saved and restored so
            // later widgets keep the previous `GUI.color`.
            if(pkSword&&Event.current.type==EventType.Repaint)
            {
                Color savedColor=GUI.color;GUI.color=armed||retaliationReady?accent:new Color(.72f,.67f,.8f);
                GUI.DrawTexture(new Rect(control.x+5,control.center.y-iconSize*.5f,iconSize,iconSize),pkSword,ScaleMode.ScaleToFit,true);
                GUI.color=savedColor;
            }
            string title=safe?"SAFE AREA":exposureLeft>0?"PK EXPOSED":armed?"PK ON":"PK OFF";
            // The action text checks pending before exposure, so a pending request shows
            // "Waiting..." even while a countdown runs.
            string action=safe?"PvP disabled":pending?"Waiting...":exposureLeft>0?Loc.Raw(string.Format(Loc.T("Locked {0}s"),exposureLeft)):armed?"Disarm":retaliationReady?"Can retaliate":"Arm";
            Text(new Rect(textX,control.center.y-17f,control.xMax-textX-4f,17f),title,15,accent,TextAnchor.UpperLeft);
            Text(new Rect(textX,control.center.y+1f,control.xMax-textX-4f,17f),action,13,Art.Hex("fff1df"),TextAnchor.UpperLeft);
            if(hovered&&usable&&clicked&&clickButton==0)
            {
                clicked=false;
                // The sound plays only when `Net.SetDepthsPkArmed` returns true for the flipped
                // state.
                if(Net.SetDepthsPkArmed(player,!armed))Sfx.Play("ui",.5f,.08f);
            }
            return hovered;
        }
        void DrawDepthsPvpVitals(Rect r,int hp,int maxHp)
        {
            // Fill is hp/maxHp clamped to 0..1; 30 of 120 fills a quarter of the inset.
            float ratio=Mathf.Clamp01(hp/(float)maxHp);
            Rect(r,Art.Hex("2b161f"));
            Rect inset=new Rect(r.x+2,r.y+2,r.width-4,r.height-4);
            Rect(new Rect(inset.x,inset.y,inset.width*ratio,inset.height),Art.Hex("a33554"));
            Frame(r,Art.Hex("da8878"),1f);
            string value="PVP "+hp+"/"+maxHp;
            // The label is scaled to fit the bar width minus 6px, but never beyond 1.5.
            float textScale=Mathf.Min(1.5f,(r.width-6f)/PixelFont.Width(value));
            PixelFont.Draw(r.center.x,r.y+6f,value,textScale,Art.Hex("fff3e1"),true,true,true);
        }
        /// <summary>
        /// Draws a "PK" tag right of a rival's nameplate when `Net.ShowDepthsPkRival` allows it.
        /// The caller's opacity fades both the text color and the background, which is kept at 90%
        /// of it.
        /// </summary>
        void DrawDepthsRemotePk(Player player,RemotePlayer rival,Rect plate,float opacity)
        {
            if(!Net.ShowDepthsPkRival(player,rival))return;
            Rect marker=new Rect(plate.xMax+3f,plate.center.y-10f,22f,20f);
            Color color=rival.DepthsPvpExposed?Art.Hex("ff826f"):Art.Hex("f4c880");color.a=opacity;
            Rect(marker,new Color(.09f,.06f,.13f,opacity*.9f));Frame(marker,color,1f);
            PixelFont.Draw(marker.center.x,marker.y+6f,"PK",1.25f,color,true,true,true);
        }
        /// <summary>
        /// True while any overlay, menu, pause, travel, class choice, chat, seat loss, required
        /// update or key capture is active. Flags that belong to the instance are read only once
        /// `I` is non-null.
        /// </summary>
        public static bool BlockingInput { get {
            return TouchLayout26.Editing||SocialInputBlocking||Game.Paused||Game.ChoosingClass||Game.Traveling||Boons.Choosing||chatOpen
                ||EmailLinkInputActive08||(I!=null&&I.mobilePlayersOpen)||settingsOpen||vipOpen||(I!=null&&(I.RelicPanelInputBlocking28
                ||I.ActivitiesInputBlocking||I.BattlePassInputBlocking||I.SocialInviteNoticePointerHeld07
                ||I.NpcModalVisible||I.NpcPointerHeld||I.PauseInputBlocking||I.VipNewsInputBlocking||I.StreamEntryInputBlocking))
                ||Online.SeatLost||AppUpdate.Required||Keybinds.Capturing!=null;
        } }
        /// <summary>
        /// Registers this component as `I`, adds the portrait component and caches the white
        /// texture and eight slot icons for `Slot` values 0 through 7. `useGUILayout=false` makes
        /// Unity skip the GUI layout event.
        /// </summary>
        void Awake()
        {
            I=this;heroPortrait=gameObject.AddComponent<HudCharacterPortrait>();
            useGUILayout=false;white=Art.Tex("white");
            slotIcons=new Texture2D[8];for(int i=0;i<8;i++)slotIcons[i]=Icons.Slot((Slot)i);
        }
        /// <summary>
        /// Prefers the weapon-tier skill icon. Otherwise it caches one texture per icon name and
        /// colour: RGBA is packed into one int, low byte red, so (255,0,0,255) becomes 0xFF0000FF.
        /// </summary>
        Texture2D Icon(Ability a)
        {
            Texture2D weapon=SkillIcon16.Get(a.icon,a.color,SkillIcon16.WeaponTier(Player.I));
            if(weapon)return weapon;
            Texture2D tex;Color32 c=a.color;(string i,int col) key=(a.icon,c.r|c.g<<8|c.b<<16|c.a<<24);
            if(!abilityIcons.TryGetValue(key,out tex))
            {
                tex=Icons.Ability(a.icon,a.color);
                abilityIcons[key]=tex;
            }
            return tex;
        }
        /// <summary>
        /// Queues a floating damage number. The colour is chosen as player hurt, then crit, then
        /// element, and damage over time is greyed by 30%.
        /// </summary>
        public static void DamageNumber(Vector3 pos,float dmg,bool crit,bool playerHurt,Element el=Element.Physical,bool dot=false)
        {
            Color c=playerHurt?Art.Hex("ff4a4a"):crit?Art.Hex("ffd34a"):el==Element.Physical?Color.white:Color.Lerp(Elements.Color(el),Color.white,0.25f);
            if(dot)c=Color.Lerp(c,Color.gray,0.3f);
            if(!crit&&!dot)
            {
                // Only the 20 newest floats are scanned for a merge target.
                for(int i=floats.Count-1;i>=0&&i>=floats.Count-20;i--)
                {
                    FloatText f=floats[i];
                    // A plain hit merges into a non-crit number on the same side (hurt or not)
                    // that is no older than 0.45 and lies within √1.2 ≈ 1.1 units.
                    if(f.number&&!f.crit&&f.hurt==playerHurt&&!(f.t>0.45f)&&!((f.pos-pos).sqrMagnitude>1.2f))
                    {
                        // Merging sums the damage, restarts the float at 0.06, shows "xN" from the
                        // third hit on, and grows the scale 0.06 per hit up to 1.6; three hits
                        // give 1.18.
                        f.value+=dmg;f.hits++;f.t=0.06f;f.bump=1f;f.text=Fmt(f.value)+(f.hits>=3?" x"+f.hits:"");
                        if(playerHurt)f.text="-"+f.text;
                        f.scale=Mathf.Min(1.6f,1f+f.hits*0.06f);
                        return;
                    }
                }
            }
            // 999 shows as "999", 2500 as "2.5K" and 12345 as "12K" (integer division). Crits
            // append "!".
            int v=Mathf.RoundToInt(dmg);string t=(v>=10000?(v/1000)+"K":v>=1000?(v/1000f).ToString("0.0")+"K":v.ToString())+(crit?"!":"");
            if(playerHurt)t="-"+t;
            floats.Add(new FloatText{pos=pos+UnityEngine.Random.insideUnitSphere*0.3f,text=t,color=c,life=crit?1.0f:0.75f,scale=dot?0.75f:crit?1.5f:playerHurt?1.1f:1f,drift=new Vector2(UnityEngine.Random.Range(-40f,40f),-70f),crit=crit,number=true,hurt=playerHurt,value=dmg,hits=1});
            // At most 140 floats are kept; the oldest is dropped first.
            if(floats.Count>140)floats.RemoveAt(0);
        }
        /// <summary>
        /// Uses the same thresholds as `DamageNumber`, without the crit mark, for merged totals.
        /// </summary>
        static string Fmt(float v){int n=Mathf.RoundToInt(v);return n<10000?(n<1000?n.ToString():(n/1000f).ToString("0.0")+"K"):(n/1000)+"K";}
        /// <summary>
        /// Callouts are flagged crit and plain floats are not numbers, so neither can absorb a
        /// merged hit. These and barks are skipped while `Ghosts.Active`.
        /// </summary>
        public static void Callout(Vector3 pos,string text,Color c,float scale=1.6f)
        {
            if(Ghosts.Active)return;
            floats.Add(new FloatText{pos=pos,text=text,color=c,life=0.9f,scale=scale,drift=new Vector2(0,-26),crit=true});
        }
        public static void Float(Vector3 pos,string text,Color c,float scale=1f)
        {
            if(Ghosts.Active)return;
            floats.Add(new FloatText{pos=pos,text=text,color=c,life=1.4f,scale=scale,drift=new Vector2(0,-40)});
        }
        public static void PipBark(Vector3 pos,string text)
        {
            if(Ghosts.Active)return;
            floats.Add(new FloatText{pos=pos,text=text,color=Art.Hex("ffd0a0"),life=2f,scale=0.7f,drift=new Vector2(0,-20),speech=true});
        }
        /// <summary>
        /// Keeps the eight newest lines, stamped with unscaled time so pausing does not age them.
        /// </summary>
        public static void Log(string text,Color c)
        {
            log.Add(new LogLine{text=text,color=c,t=Time.unscaledTime});
            if(log.Count>8)log.RemoveAt(0);
        }
        public static void Banner(string title,string sub,Color c){if(!Ghosts.Active)ShowBanner(title,sub,c,null);}
        /// <summary>
        /// Resets the glyph and the banner clock. `Update` later derives `bannerT` from
        /// `urgentBorn10`.
        /// </summary>
        static void ShowBanner(string title,string sub,Color c,MapId? region)
        {
            NoticeOwner10();
            bannerTitle=title;bannerSub=sub;bannerColor=c;bannerRegion=region;bannerGlyph16=null;urgentBorn10=Time.unscaledTime;bannerT=0f;
        }
        static bool QaAllowed=>GameInput.Dev;
        /// <summary>
        /// Each early return ends input handling for the frame, so the order sets priority: touch
        /// editing, intro, hero exit, social and battle pass, stream entry, VIP news, key capture,
        /// class choice, chat, email, pause, settings, relic panel, then hotkeys and the Esc chain.
        /// </summary>
        void Update()
        {
            if(TickMobileContracts29())return;
            if(relicPanelOpen28&&!RelicPanelContext28())CloseRelicPanel28();
            if(TouchLayout26.Editing){TickTouchLayoutEditor26();return;}
            if(StudioIntro21.BlocksInput)return;
            if(Online.HeroExitActive)return;
            ApplyHudVisibility12();
            TickNoticeGuard10();
            TickSocial01();TickSocialInviteNotice07();if(ConsumeSocialInviteEscape08())return;TickActivities();TickBattlePass();
            if(BattlePassInputBlocking) return;
            DismissCoveredEmail08();
            if(SocialMenuVisible) return;
            if(ActivitiesInputBlocking&&ActivitiesVisible) return;
            AutoSell.Flush();
            TickStreamEntry01();
            if(StreamEntryInputBlocking)
            {
                TickVipNews();
                if(StreamEntryVisible&&GameInput.Down(GameInput.K.Esc))CloseStreamEntry01();
                return;
            }
            TickItemTooltip01();
            Class03TickInput();
            TickPauseMenu();
            TickVipNews();
            if(VipNewsInputBlocking)
            {
                if(GameInput.Down(GameInput.K.Esc))DismissVipNews("close");
                return;
            }
            if(npcWaitForRelease&&!GameInput.LMB)npcWaitForRelease=false;
            if(QaAllowed&&Input.GetKeyDown(KeyCode.F9))QaClean=!QaClean;
            if(QaAllowed&&Input.GetKeyDown(KeyCode.F8)&&Game.I)Game.I.QaFx(Input.GetKey(KeyCode.LeftControl)?"goblin=kill":Input.GetKey(KeyCode.LeftShift)?"goblin=pose":"goblin=run");
            if(Keybinds.Capturing!=null){Keybinds.TickCapture();return;}
            if(Game.ChoosingClass)return;
            // Derived from a timestamp instead of accumulated, so frames skipped by earlier
            // returns lose no banner time.
            bannerT=Time.unscaledTime-urgentBorn10;
            if(mobileChatSheet&&GameInput.Down(GameInput.K.Esc)){mobileChatSheet=false;return;}
            if(chatOpen)
            {
                // Enter sends only two or more frames after opening, so the Enter that opened chat
                // cannot also send it.
                if(Time.frameCount-chatOpenedFrame>1&&GameInput.Down(GameInput.K.Enter)){SendChat();return;}
                // Esc discards the draft and drops keyboard focus.
                if(GameInput.Down(GameInput.K.Esc)){chatOpen=false;chatDraft="";GUI.FocusControl(null);}
                return;
            }
            if(EmailLinkInputActive08)
            {
                if(GameInput.Down(GameInput.K.Esc))CloseEmailLinkUi08();
                return;
            }
            if(PauseKeyboardInput())return;
            // Inside settings, Esc first closes only the HUD editor.
            if(settingsOpen&&hudEditorOpen12&&GameInput.Down(GameInput.K.Esc)){hudEditorOpen12=false;return;}
            if(vipOpen||settingsOpen)
            {
                if(GameInput.Down(GameInput.K.Esc))
                {
                    if(vipOpen)vipOpen=false;
                    else settingsOpen=false;
                    MobileText.Close();
                }
                return;
            }
            if(RelicPanelKeyboard28())return;
            if(Show12(HudPart12.Chat)&&GameInput.Down(GameInput.K.Enter)&&!Game.Paused&&!invOpen&&!talentsOpen&&!NpcModalVisible)
            {
                chatOpen=true;chatFocus=true;chatDraft="";chatOpenedFrame=Time.frameCount;return;
            }
            if(GameInput.Down(GameInput.K.I)||GameInput.Down(GameInput.K.B)||GameInput.Down(GameInput.K.Tab)){invOpen=!invOpen;Sfx.Play("ui",.6f,.08f);}
            if(GameInput.Down(GameInput.K.H))helpOpen=!helpOpen;
            if(GameInput.Down(GameInput.K.L))LootDrop.CycleFilter();
            if(GameInput.Down(GameInput.K.Lb)){lbOpen=!lbOpen;if(lbOpen)RefreshBoard(true);}
            if(GameInput.Down(GameInput.K.T)){talentsOpen=!talentsOpen;Sfx.Play("ui",.5f,.08f);}
            if(GameInput.Down(GameInput.K.J)){featsOpen=!featsOpen;Sfx.Play("ui",.5f,.08f);}
            if(GameInput.Down(GameInput.K.P)&&Player.I)Companion.Toggle(Player.I);
            if(GameInput.Down(GameInput.K.M))mapOpen=!mapOpen;
            // X toggles the emote bar between closed and 4. While it is open, an emote key sends
            // that index and closes the bar.
            if(GameInput.Down(GameInput.K.X)&&!Game.Paused)emoteBarT=emoteBarT>0?0:4f;
            if(emoteBarT>0f)
            {
                for(int i=0;i<EmoteKeys.Length;i++)
                    if(GameInput.Down(EmoteKeys[i])){Net.Emote(i);emoteBarT=0f;}
            }
            // Esc closes only the first open panel in this order and returns; pause toggles only
            // when none of them is open.
            if(GameInput.Down(GameInput.K.Esc))
            {
                if(UxOrrinEscBack())return;
                if(NpcModalVisible&&!NpcPanelsCovered){DismissNpcInteraction();return;}
                if(vipOpen){vipOpen=false;return;}
                if(settingsOpen){settingsOpen=false;return;}
                if(notesOpen){notesOpen=false;
                    // Closing the notes stores `NotesVersion`; storage errors are swallowed so the
                    // panel still closes.
                    try{PlayerPrefs.SetString("ps_notes",NotesVersion);PlayerPrefs.Save();}catch(System.Exception){}
                    return;}
                if(discordOpen){discordOpen=false;return;}
                if(elementalsOpen){elementalsOpen=false;return;}
                if(lbOpen){lbOpen=false;return;}
                if(featsOpen){featsOpen=false;return;}
                if(talentsOpen){talentsOpen=false;return;}
                // With the sell modal up, Esc clears the sell state before touching the inventory.
                if(invOpen&&SellModal){sellAsk=null;sellOpen=false;autoOpen=false;return;}
                if(invOpen&&CloseItemTooltip01First())return;
                if(invOpen){invOpen=false;return;}
                if(mapOpen){mapOpen=false;return;}
                if(helpOpen){helpOpen=false;return;}
                Game.Paused=!Game.Paused;
            }
        }
        /// <summary>
        /// Lazily caches strings for 0..499 so repeated numbers do not allocate; other values are
        /// formatted on each call.
        /// </summary>
        static readonly string[] numTexts=new string[500];
        static string Num(int n)=>n>=0&&n<numTexts.Length?(numTexts[n]??=n.ToString()):n.ToString();
        /// <summary>
        /// Paints only on Repaint, or when there is no current event, so input and layout passes
        /// draw nothing. The previous `GUI.color` is restored afterwards.
        /// </summary>
        void Rect(Rect r,Color c)
        {
            if(Event.current!=null&&Event.current.type!=EventType.Repaint)return;
            Color o=GUI.color;GUI.color=c;GUI.DrawTexture(Bleed(r),white);GUI.color=o;
        }
        /// <summary>
        /// Four strips of thickness `t` lie inside the edges of `r`; the corners overlap.
        /// </summary>
        void Frame(Rect r,Color c,float t=2)
        {
            Rect(new Rect(r.x,r.y,r.width,t),c);Rect(new Rect(r.x,r.yMax-t,r.width,t),c);
            Rect(new Rect(r.x,r.y,t,r.height),c);Rect(new Rect(r.xMax-t,r.y,t,r.height),c);
        }
        /// <summary>
        /// Nine-slices the panel texture with 8px borders: corner cells use a quarter of the UV
        /// range and the centre uses half. Borders use Lerp(alpha,1,.75), for example .82 gives
        /// .955, and the centre uses alpha.
        /// </summary>
        void Panel(Rect r,float alpha=0.82f)
        {
            Texture2D t=ArtAssets.Texture("ui_panel");
            // Below 16px in either dimension the borders would overlap, so the procedural fallback
            // is used instead.
            if(t&&r.width>=16&&r.height>=16)
            {
                Color o=GUI.color;
                for(int gy=0;gy<3;gy++)
                for(int gx=0;gx<3;gx++)
                {
                    float x=gx==0?r.x:gx==1?r.x+8:r.xMax-8;
                    float y=gy==0?r.y:gy==1?r.y+8:r.yMax-8;
                    float w=gx==1?r.width-16:8;
                    float h=gy==1?r.height-16:8;
                    float u=gx==0?0:gx==1?0.25f:0.75f;
                    // Texture v runs bottom-up while GUI y runs down, so the top row samples v
                    // .75.
                    float v=gy==0?0.75f:gy==1?0.25f:0;
                    float a=gx==1&&gy==1?alpha:Mathf.Lerp(alpha,1,0.75f);
                    GUI.color=new Color(o.r,o.g,o.b,o.a*a);
                    GUI.DrawTextureWithTexCoords(new Rect(x,y,w,h),t,new Rect(u,v,gx==1?0.5f:0.25f,gy==1?0.5f:0.25f));
                }
                GUI.color=o;
                return;
            }
            // The fallback draws a dark fill, a top gradient, a 3px outer frame, an inset trim, a
            // highlight line and, when the panel is larger than 60×40, corner studs.
            Rect(r,new Color(0.05f,0.05f,0.085f,alpha));
            float band=Mathf.Min(r.height*0.35f,UxSdTextMin);
            // Four bands, 100%, 75%, 50% and 25% of `band` high, all start at the top and overlap,
            // so the faint tint builds up to four layers at the top edge.
            for(int i=0;i<4;i++)Rect(new Rect(r.x,r.y,r.width,band*(4-i)/4f),new Color(0.6f,0.62f,0.85f,0.012f*alpha));
            Frame(r,new Color(0.015f,0.015f,0.03f,1),3);
            Color trim=new Color(0.62f,0.5f,0.32f,0.7f);
            Frame(new Rect(r.x+3,r.y+3,r.width-6,r.height-6),trim,1);
            Rect(new Rect(r.x+4,r.y+4,r.width-8,1),new Color(1,1,1,0.07f));
            if(r.width>60&&r.height>40)
            {
                Color orn=new Color(0.85f,0.7f,0.45f,0.9f);
                Rect(new Rect(r.x+3,r.y+3,3,3),orn);Rect(new Rect(r.xMax-6,r.y+3,3,3),orn);
                Rect(new Rect(r.x+3,r.yMax-6,3,3),orn);Rect(new Rect(r.xMax-6,r.yMax-6,3,3),orn);
            }
        }
    }
}
