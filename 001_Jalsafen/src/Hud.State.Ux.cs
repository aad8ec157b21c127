using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Jalsafen
{
    // Hud state: the UX pages (settings, journal, inventory, VIP desk, overlay, game HUD) and their tables.
    public partial class Hud : MonoBehaviour
    {
        const float UxActDeskH=720f;
        const float UxActDeskW=1280f;
        const float UxCdFeatureRowsH=72f;
        const float UxCdFeatureTilesH=48f;
        const float UxDcDeskH=560f;
        const float UxDcDeskW=720f;
        const float UxDeskPriceFromBottom=200f;
        const float UxDeskReadPx=15f;
        const float UxDhudWing=150f;
        const float UxHdAccount=30f;
        const float UxHdZoom=1.5f;
        const float UxOrDeskH=640f;
        const float UxSdBar=64f;
        const float UxSdH=720f;
        const float UxSdSep=12f;
        const float UxSdTextMin=120f;
        const float UxSdW=1280f;
        const float UxStDeskH=470f;
        const float UxStDeskW=940f;
        const float UxTabsButtonH=52f;
        const float UxTabsPrimaryY=704f;
        const float UxTabsSecondaryY=768f;
        const float UxTabsX1=1456f;
        const float UxTabsY1=836f;
        const int UxCdBar=56;
        Color uxDhudTipColor;
        Dictionary<char, Color> uxHeroGoogleInk;
        Font uxChatFieldFont;
        GUIStyle uxChatFieldStyle;
        Item uxCardDetailItem;
        Item uxOrTipItem;
        Player uxJrKindsOf;
        PlayerClass uxJrCodexCls;
        PushPreferences uxSetPush;
        Rect uxActMotionRect;
        Rect uxInvHintAt;
        Vector2 uxDhudTipAt;
        bool uxActCompact;
        bool uxActDesk;
        bool uxActMotionHover;
        bool uxActShownCalendar;
        bool uxActShownOpen;
        bool uxCardDetailPt;
        bool uxCardWasOpen;
        bool uxChatDragging;
        bool uxChatSheetSeen;
        bool uxDcClosing;
        bool uxDeskClosing;
        bool uxDhudTipOn;
        bool uxHeroSheetClosing;
        bool uxHeroSheetOn;
        bool uxInvClosing;
        bool uxInvDeskClosing;
        bool uxJrClosing;
        bool uxJrHadFeats;
        bool uxJrHadTalents;
        bool uxObExpanded;
        bool uxOrCloseBack;
        bool uxOrClosing;
        bool uxPetsClosing;
        bool uxPnOrrinDue;
        bool uxPnTravelDue;
        bool uxRkClosing;
        bool uxSdClosing;
        bool uxSetClosing;
        bool uxStClosing;
        bool uxTabsKillsPt;
        bool uxTabsKillsReady;
        bool uxTabsUntilPt;
        bool uxTabsUntilShown;
        bool uxTrCloseBack;
        bool uxTrClosing;
        bool uxTrGoals;
        bool uxVipClosing;
        bool uxVtAuraPackPt;
        bool uxVtUntilPt;
        float uxChatDragY;
        float uxDhudDockLeft;
        float uxDhudDockTop;
        float uxDhudLogTop;
        float uxDhudXpTop;
        float uxInvDragX;
        float uxOvBossBottom;
        float uxOvChipsTop;
        float uxOvEventBottom;
        int uxActInfoSize;
        int uxCardDetailSize;
        int uxCardDetailWidth;
        int uxChatDragFrom;
        int uxChatGroupConfirm;
        int uxChatTab;
        int uxChatTabPrev;
        int uxClassPage;
        int uxDeskTitleMode;
        int uxInvBagView;
        int uxInvStashView;
        int uxJrMastered;
        int uxJrPrevPage;
        int uxJrShownPage;
        int uxJrTalentPage;
        int uxOrPrevTab;
        int uxPetsPage;
        int uxPetsPrevPage;
        int uxRkPage;
        int uxRkPrevPage;
        int uxSdPrevPage;
        int uxSdShownPage;
        int uxSetPrevPage;
        int uxSetShownPage;
        int uxTabsGroup;
        int uxTrPrevPage;
        int uxVtAuraPage;
        int uxVtAuraPages;
        int uxVtBenefitPage;
        int uxVtEndPage;
        int uxVtEndPages;
        int uxVtPages;
        static Dictionary<char, Color> uxGateGoogleInk;
        static bool uxDhudOnValue;
        static bool uxOvValue;
        static int uxDhudOnFrame;
        static int uxOvFrame;
        static string[] uxRkTitles;
        string uxActClockText;
        string uxActInfoKey;
        string uxChatGroupOwner;
        string uxChatGroupPending;
        string uxDhudLvCur;
        string uxDhudLvNext;
        string uxDhudName;
        string uxDhudNameSource;
        string uxDhudOrbs;
        string uxDhudTipText;
        string uxHeroPlayedData;
        string uxHeroPlayedText;
        string uxInvHint;
        string uxObLineKey;
        string uxOrHowText;
        string uxOrNeedText;
        string uxSetFpsText;
        string[][] uxClassRoleChoices;
        // Pointer positions far off every panel, used to mask hover while a layer above owns input.
        static readonly Vector2 UxInvFar=new Vector2(-10000f,-10000f), UxInvDeskFar=new Vector2(-10000f,-10000f), UxJFar=new Vector2(-10000f,-10000f);
        const string UxInvSep="  ·  ";
        static readonly string[] UxInvRoman={"I","II","III","IV","V","VI","VII","VIII"};
        static readonly string[] UxInvDeskRoman={"I","II","III","IV","V","VI","VII","VIII"};
        static readonly string[] UxInvDeskTabs={"Gear","Skins","Portrait","Stash"};
        static readonly string[] UxInvDeskPowerWords={"Gear power","Power"};
        static readonly string[] UxInvDeskStashWords={"Shared stash","Stash"};
        const string UxInvDeskShortHint="Tap an item to inspect it";
        static readonly string[] UxJrTabs={"Talents","Feats","Codex"};
        static readonly string[] UxJrIcons={"talents","feats","codex"};
        static readonly string[] UxOrTabs={"Reforge","Odds"};
        // Orrin's sealed curio odds, as Curio rolls them (and the classic station labels them).
        static readonly Rarity[] UxOrOdds={Rarity.Magic,Rarity.Rare,Rarity.Legendary};
        static readonly string[] UxOrChance={"60%","38%","2%"};
        static readonly string[] UxOvLegendNames={"You","Group","Players","Bosses","Portals"};
        static readonly string[] UxPetsPageNames={"Companions","Elementals"};
        // Leaderboards, in the order of lbBoards.
        static readonly string[] UxRkIcons={"level","rares","style","daily","bosses","feats"};
        static readonly string[] UxRkRailNames={"Level","Rares","Style","Daily","Bosses","Feats"};
        static readonly string[] UxRkValueHead={"Level","Rares","Style","Score","Bosses","Feats"};
        static readonly string[] UxRkPeriods={"Today","All time"};
        // Desk settings rail; row 3 opens the HUD editor instead of a page.
        static readonly string[] UxSdTabs={"Game","Controls","Graphics","HUD"};
        static readonly string[] UxSdIcons={"game","controls","graphics","hud"};
        static readonly string[] UxSetTabs={"Game","Controls","Graphics","Live","HUD"};
        static readonly string[] UxSetTabIcons={"game","controls","graphics","live","hud"};
        static readonly string[] UxSetLanguages={"English","Português"};
        static readonly string[] UxSetLoot={"Everything","Hide common","Hide magic"};
        static readonly string[] UxSetQuality={"Auto","High","Balanced","Fast"};
        static readonly int[] UxSetQualityOrder={(int)MobilePerf.Quality.Auto,(int)MobilePerf.Quality.High,(int)MobilePerf.Quality.Balanced,(int)MobilePerf.Quality.Fast};
        static readonly string[] UxSetFrameRates={"60","30"};
        static readonly string[] UxSetVoice={"Off","Viewer","Chat"};
        static readonly string[] UxSetOthers={"Full","Simple","None"};
        // The streamer bonus the Live tab shows: the live.xp and live.mythic values TwitchLink applies while live.
        static string UxSetXpText=>"+"+Mathf.RoundToInt(LiveConfig.F("live.xp",0.05f,0f,0.5f)*100f)+"%";
        static string UxSetMythicText=>"x"+LiveConfig.F("live.mythic",1.10f,1.0f,3f).ToString("0.00",System.Globalization.CultureInfo.GetCultureInfo(Loc.Pt?"pt-BR":"en-US"));
        // UxPauseParts glyphs, one per pause row.
        static readonly string[] UxPauseIcons={"play","bag","talent","map","trophy","star","help","switch","social","gear","exit"};
        static readonly string[] UxPauseSessionLabels={"Level","Kills","Gold","Time played"};
        static readonly string[] UxPauseSessionShort={"Lv","Kills","Gold","Time"};
        // The two outward links of the pause footer, as the classic pause menu opens them (DrawPauseSocial).
        static readonly string[] UxPauseLinks={"https://x.example/drarira","https://photos.example/drarira"};
        static readonly string[] UxPauseLinkGlyphs={"xmark","insta"};
        static readonly string[] UxChatTabLabels={"World","Group"};
        const string UxChatGroupField="uxchat-group";
        static readonly string[] UxHdRosterKeys={"roster","roster-list","roster-new"};
        static readonly string[] UxHdProfileKeys={"profile","profile-stats","profile-gear"};
        // Discord rewards; row 0 shows the Echo pet itself instead of an icon.
        static readonly string[] UxDcRewards={"Echo, an Elemental only linked heroes get (+XP)","The role of your strongest class","Your level role, and Top 10 if you get there","Your mythic drops and new Elementals in the Hall of Fame"};
        static readonly string[] UxDcRewardIcons={"pip","combat","level","medal"};
        // Desk store cards: 0 VIP monthly, 1 30-day pass, 2 Awakened, 3 Soulreaper (UxVipDeskParts glyphs).
        static readonly string[] UxDeskIcons={"crown","pass","awakened","scythe"};
        // The VIP benefits the cards list (at most three are drawn), in the benefits tab's own words.
        static readonly string[] UxDeskVipPerks={"8 hero slots instead of 4","+3 inventory pages","3 saved equipment sets; switch in one click"};
        // The Awakened offer, in the Awakened shop card's own words.
        static readonly string[] UxDeskAwakenedPerks={"Permanent class","Chain techniques. Unleash your ki.","Free trial in class selection"};
        const string UxDeskReaperDaysLong="90 accumulated VIP days: the Soulreaper forever.";
        const string UxDeskReaperDaysShort="90 VIP days: Soulreaper";
        static readonly string[] UxCardBondStats={"Together","Kills","Bosses","Chests"};
        static readonly string[] UxCardBondTabs={"Progress","Benefits","Milestones"};
        // Report reasons, as CoreSocial accepts them (spam, abuse, cheat, other) and the classic card labels them.
        static readonly string[] UxCardReasonLabels={"Spam","Harassment","Cheating","Other"};
        static readonly string[] UxCardReasons={"spam","abuse","cheat","other"};
        static readonly string[] UxCardRuleNames={"Round robin","Random loot","Free pickup"};
        // The touch HUD in the UX look, switched by live config like the desk HUD.
        static bool UxHudOn=>TouchControls.Active&&LiveConfig.F("ux.hud",0f,0f,1f)>0.5f;
        // The UX settings pages draw their own close button while they are showing (drawn this frame
        // or the last).
        bool UxSettingsOwnsClose=>settingsOpen&&(uxSdFrame>=Time.frameCount-1||uxSetFrame>=Time.frameCount-1);
        // UX game HUD space: CSS pixels of the safe frame. UxGhUnit is frame pixels per CSS pixel;
        // UxGhCss is GUI units per CSS pixel under the HUD scale.
        static float UxGhUnit=>UxMetrics.Unit;
        float UxGhCss=>UxGhUnit/ui;
        static Matrix4x4 UxGhCssMatrix=>Matrix4x4.TRS(new Vector3(SafeFrame.Frame.x,SafeFrame.Frame.y,0f),Quaternion.identity,new Vector3(UxGhUnit,UxGhUnit,1f));
        Vector2 UxGhToCss(Vector2 gui)=>gui*(ui/UxGhUnit);
        Rect UxGhToCss(Rect gui){float k=ui/UxGhUnit;return new Rect(gui.x*k,gui.y*k,gui.width*k,gui.height*k);}
        // Frame pixels (relative to the safe frame) back to GUI units.
        Rect UxGhFromFramePixels(Rect px)=>new Rect(px.x/ui,px.y/ui,px.width/ui,px.height/ui);
        static Color UxGhAlpha(Color c,float alpha){c.a*=alpha;return c;}
        // Legacy HUD colours were GUI.color tints; UxDraw bakes colours into sRGB swatches, so under the
        // linear colour space a legacy colour is encoded back to gamma to keep its old look.
        static Color UxGhLegacy(Color c)=>QualitySettings.activeColorSpace==ColorSpace.Linear
            ?new Color(Mathf.LinearToGammaSpace(c.r),Mathf.LinearToGammaSpace(c.g),Mathf.LinearToGammaSpace(c.b),c.a):c;
        // The UX HUD draws the system touch buttons (menu, chat, emote, bag, app) as ringed discs with
        // their pixel glyph; ability buttons keep the default drawing.
        bool UxGhTouchButton(Player p,TouchControls.Btn cb,float k,float unT)
        {
            string glyph=cb.b==TouchControls.B.Menu?"menu":cb.b==TouchControls.B.Chat?"chat":cb.b==TouchControls.B.Emote?"emote"
                :cb.b==TouchControls.B.Bag?"bag":cb.b==TouchControls.B.App?"app":null;
            if(glyph==null)return false;
            Vector2 at=cb.c*k;float rr=cb.r*k;
            bool held=TouchControls.Pressed(cb.b);
            if(held)rr*=0.92f;
            UxGameHudParts.RingedDisc(at,rr,Mathf.Max(1f,2f*k),held?UxTokens.Gold:UxTokens.Steel,UxTokens.Navy900,held?0.92f:0.78f);
            // The glyph is about ten cells wide, so a texel of a fifth of the radius fills the disc.
            UxGameHudParts.PixelsCentered(at,glyph,Mathf.Max(1f,Mathf.Round(rr/5f)));
            return true;
        }
        // The guest strip takes the notice slot under the region HUD (the link-email card yields to it).
        bool uxGuestUp;
        void UxGhGuestLayout(Player p)
        {
            uxGuestUp=UxHudOn&&p&&!p.dead&&Online.Guest&&!Online.SignedIn&&!Game.Trial&&!invOpen&&Show12(HudPart12.Notices);
            if(!uxGuestUp)return;
            float unit=UxGhUnit;
            Rect safe=SafeFrame.Frame;
            Rect header=NoticeFrameRelative10(new Rect(regionHudRect.x*regionHudScale,regionHudRect.y*regionHudScale,regionHudRect.width*regionHudScale,regionHudRect.height*regionHudScale));
            float w=Mathf.Min(300f*unit,safe.width-16f*unit);
            noticeProtect10=new Rect(Mathf.Clamp(header.x,safe.x+8f*unit,safe.xMax-w-8f*unit),header.yMax+6f*unit,w,44f*unit);
        }
    }
}
