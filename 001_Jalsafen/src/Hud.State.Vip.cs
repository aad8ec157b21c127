using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Jalsafen
{
    // Hud state: VIP store, aura news and VIP pages, and their glyph tables.
    public partial class Hud : MonoBehaviour
    {
        const float VipPlanDesktopHeight=720f;
        const float VipPlanDesktopWidth=1280f;
        const float VipPlanPlateHeight=120f;
        const int VipAtlasHeight07=128;
        const int VipAtlasWidth07=192;
        const int VipGlyphPitch07=32;
        const int VipGlyphSize07=24;
        static readonly Color AwAmber=AwakenedFx.Amber;
        static readonly Color AwInk=AwakenedFx.Ink;
        static readonly Color AwKi=AwakenedFx.Ki;
        static readonly Color AwNavy=Art.Hex("161b33");
        static readonly Color AwPale=AwakenedFx.KiPale;
        static readonly Color VipPlanNight=Art.Hex("0b0a1c");
        Aw27AtlasSpec aw27Atlas;
        ClassSelectionStage03 vipStage;
        Font aw24BodyFont;
        Font aw24BoldFont;
        Font aw24HeadingFont;
        Font aw27BodyFont;
        Font aw27HeadingFont;
        Font vipArtBody09;
        Font vipArtFinancialFallback09;
        Font vipArtHeading09;
        GUISkin vipPreviousSkin;
        GUIStyle auraNewsMobileBody11;
        GUIStyle auraNewsMobileQuiet12;
        GUIStyle auraNewsMobileTitle11;
        GUIStyle aw24Text;
        GUIStyle vipArtStyle09;
        GUIStyle vipFieldStyle;
        GUIStyle vipHeadingStyle;
        GUIStyle vipNewsBold;
        GUIStyle vipNewsPixel;
        GUIStyle vipNewsSerif;
        GUIStyle vipNewsSlab;
        GUIStyle vipTextStyle;
        Rect auraTipPixels05;
        Rect vipClip;
        Texture2D auraNewsArtEn11;
        Texture2D auraNewsArtPt11;
        Texture2D auraNewsMobileFrame12;
        Texture2D auraNewsMobileHero12;
        Texture2D aw24Keyart;
        Texture2D aw27Components;
        Texture2D aw27Panel;
        Texture2D vipNewsPlate;
        Texture2D vipNewsTitleEn;
        Texture2D vipNewsTitlePt;
        Vector2 auraNewsDragAt11;
        Vector2 auraNewsDragPan11;
        Vector2 auraNewsPan11;
        Vector2 auraNewsView11;
        Vector2 auraTipScroll05;
        Vector2 vipDrawOffset;
        Vector2 vipNewsOrigin;
        Vector2 vipOrigin;
        Vector2 vipScroll;
        Vector2 vipScrollMouse;
        Vector3 auraTipAnchor05;
        VipAuraPreviewStage03 vipAuraStage03;
        VipMobileLayout09 vipArtLayout09;
        VipMobileSheet06 vipMobileSheet06;
        bool auraEquipmentHover05;
        bool auraEquipmentTip05;
        bool auraNewsDrag11;
        bool auraNewsGuest05;
        bool auraNewsHasIdentity05;
        bool auraNewsLocale11;
        bool auraNewsMode05;
        bool auraTipDismissed05;
        bool aw24Manual;
        bool aw24Open;
        bool aw24Seen;
        bool aw24WaitRelease;
        bool aw27Loaded;
        bool vipCompact;
        bool vipHeldClick;
        bool vipInsideScroll;
        bool vipMobileOfferInitialized06;
        bool vipNewsHide;
        bool vipNewsOpen;
        bool vipNewsSeen;
        bool vipNewsWaitRelease;
        bool vipScrollCandidate;
        bool vipScrollDragging;
        bool vipSessionKnown;
        float auraNewsDensity11;
        float vipCrownHover;
        float vipNewsOpenedAt;
        float vipPlanChosenAt;
        float vipScrollDragStart;
        float vipScrollDragY;
        int vipMobileCategory06;
        int vipMobileCharacter06;
        int vipMobilePage06;
        static Texture2D vipMobileAtlas07;
        static bool vipOpen;
        static float vipOpenedAt;
        static float vipTabAt;
        static int vipPrevTab;
        static int vipTab;
        string auraNewsToken05;
        string aw24AccountToken;
        string vipMobileIdentity06;
        string vipNewsPending;
        string vipSessionToken;
        // 12x12 VIP glyphs; each character is a VipInk colour, "." is clear.
        static readonly Dictionary<string,string[]> VipIcons=new Dictionary<string,string[]>{
            {"crown",new[]{"............","G....G....G.","GG..GGG..GG.","GGG.GGG.GGG.","GGGGGGGGGGG.","GgGGGVGGGgG.","GGGGVVVGGGG.","GGGGGVGGGGG.","ggggggggggg.","GGGGGGGGGGG.","............","............"}},
            {"flame",new[]{".....O......",".....OO.....","....OOO.....","...OOROO....","...ORROO.O..","..OORRROOO..","..ORRGRROO..",".OORGGGROO..",".ORRGWGRRO..",".ORGGWGGRO..","..ORGGGRO...","...OOOOO...."}},
            {"gift",new[]{"...V...V....","....V.V.....",".VVVVVVVVV..",".VVVVGVVVV..",".vvvvGvvvv..","..VVVGVVV...","..VVVGVVV...","..GGGGGGG...","..VVVGVVV...","..VVVGVVV...","..vvvGvvv...","............"}},
            {"rune",new[]{".....V......","....VVV.....","...VV.VV....","..VV.G.VV...",".VV.GGG.VV..","VV.GGWGG.VV.",".VV.GGG.VV..","..VV.G.VV...","...VV.VV....","....VVV.....",".....V......","............"}},
            {"skull",new[]{"...WWWWW....","..WWWWWWW...",".WWWWWWWWW..",".WWKKWKKWW..",".WWKKWKKWW..",".WWWWWWWWW..","..WWWKWWW...","..WWWWWWW...","...W.W.W....","...WWWWW....","............","............"}},
            {"star",new[]{".....G......",".....G......","....GGG.....","....GWG.....","GGGGGWGGGG..",".GGGWWWGG...","..GGGWGG....","..GGG.GGG...",".GGG...GG...",".GG.....G...","............","............"}},
            {"coin",new[]{"...GGGGG....","..GGggggG...",".GGgGGGgGG..",".GgGGWGGgG..",".GgGWWGGgG..",".GgGGWGGgG..",".GgGGWGGgG..",".GGgGGGgGG..","..GGggggG...","...GGGGG....","............","............"}},
            {"chest",new[]{"............","..gggggggg..",".gVVVVVVVVg.",".gVVVVVVVVg.",".gggggGgggg.",".gVVVGWGVVg.",".gVVVVGVVVg.",".gVVVVVVVVg.",".gggggggggg.","............","............","............"}},
            {"clock",new[]{"...VVVVV....","..VWWWWWV...",".VWWWGWWWV..",".VWWWGWWWV..",".VWWWGWWWV..",".VWWWGGGWV..",".VWWWWWWWV..","..VWWWWWV...","...VVVVV....","............","............","............"}},
            {"shield",new[]{".VVVVVVVVV..",".VWWWWWWWV..",".VWVVGVVWV..",".VWVGGGVWV..",".VWVVGVVWV..","..VWVGVWV...","..VWVVVWV...","...VWVWV....","....VWV.....",".....V......","............","............"}},
            {"heart",new[]{"............",".RRR...RRR..","RRWRR.RRRRR.","RWRRRRRRRRR.","RRRRRRRRRRR.",".RRRRRRRRR..","..RRRRRRR...","...RRRRR....","....RRR.....",".....R......","............","............"}},
            {"bolt",new[]{"......GG....",".....GG.....","....GG......","...GGGGGG...","......GG....",".....GG.....","....GG......","...GG.......","..G.........","............","............","............"}},
            {"close",new[]{"............",".WW......WW.",".WWW....WWW.","..WWW..WWW..","...WWWWWW...","....WWWW....","....WWWW....","...WWWWWW...","..WWW..WWW..",".WWW....WWW.",".WW......WW.","............"}},
        };
        static readonly Dictionary<char,Color> VipInk=new Dictionary<char,Color>{
            {'G',Art.Hex("ffd34a")},{'g',Art.Hex("b8860b")},{'V',Art.Hex("b48cff")},{'v',Art.Hex("6a3aa8")},
            {'W',Art.Hex("fff6e0")},{'R',Art.Hex("ff5a5a")},{'O',Art.Hex("ff9a3c")},{'K',Art.Hex("1a1030")}};
        static readonly Dictionary<string,Texture2D> VipIconTextures=new Dictionary<string,Texture2D>();
        // The mobile atlas draws the same glyphs at 24x24: every cell of the 12x12 grid doubled.
        static readonly Dictionary<string,string[]> vipMobileGlyphs07=VipGlyphs24(VipIcons);
        static readonly Dictionary<char,Color32> vipMobileInk07=VipInk32(VipInk);
        static readonly Dictionary<string,int> vipMobileTiles07=new Dictionary<string,int>();
        static Dictionary<string,string[]> VipGlyphs24(Dictionary<string,string[]> icons)
        {
            var glyphs=new Dictionary<string,string[]>();
            foreach(var icon in icons)
            {
                var rows=new string[icon.Value.Length*2];
                for(int y=0;y<icon.Value.Length;y++)
                {
                    var row=new System.Text.StringBuilder(icon.Value[y].Length*2);
                    foreach(char c in icon.Value[y])row.Append(c).Append(c);
                    rows[y*2]=rows[y*2+1]=row.ToString();
                }
                glyphs[icon.Key]=rows;
            }
            return glyphs;
        }
        static Dictionary<char,Color32> VipInk32(Dictionary<char,Color> ink)
        {
            var ink32=new Dictionary<char,Color32>();
            foreach(var c in ink)ink32[c.Key]=c.Value;
            return ink32;
        }
        // Offers, indexed 0 = soulreaper, 1 = monthly VIP, 2 = 30-day pass, 3 = gift.
        static readonly string[] MobileOfferKeys06={"soulreaper","vip_month","vip_pass","vip_gift"};
        static readonly string[] MobileOfferLabels06={"Soulreaper","VIP monthly","VIP 30 days","Gift"};
        static readonly string[] VipCompactProducts={"SOULREAPER CLASS","VIP MONTHLY","VIP 30-DAY PASS","GIFT VIP"};
        static readonly string[] VipCompactProductIcons={"skull","crown","clock","gift"};
        static readonly string[] VipCompactTags={"Permanent class unlock","Renews every month, cancel anytime","30 days, no renewal","Send 30 VIP days to a friend"};
        static readonly string[] VipCompactPerkTitles={"POWER","LOOT","STYLE"};
        static readonly string[] VipCompactPerkIcons={"bolt","chest","crown"};
        static readonly string[][] VipCompactPerks={
            new[]{"+100% XP on every kill","Faster flask and relic recharge"},
            new[]{"Double Mythic drop chance","Extra stash page"},
            new[]{"VIP aura that evolves with your kills","Gold name plate"}};
        static readonly string[] VipCompactEndTitles={"When VIP ends",null,"Soulreaper stays"};
        static readonly string[] VipCompactEndCopy={"Your heroes, items and progress are kept.","VIP bonuses stop until you renew.","90 total VIP days unlock the Soulreaper forever."};
        static readonly string[] VipBenefitIcons={"bolt","chest","flame","crown"};
        static readonly string[] VipBenefitValues={"x2","x2","+1","VIP"};
        static readonly string[] VipBenefitLabels={"XP on every kill","Mythic drop chance","Stash page","Aura and name plate"};
        // Example aura stages by account kills (the aura is complete at 20,000).
        static readonly int[] VipAuraExampleKills={1000,8000,20000};
        static readonly string[] VipDockIcons07={"crown","flame","skull","gift","rune"};
        static readonly string[] VipDockLabels07={"VIP","Aura","Soulreaper","Gift","Rules"};
        // Card plans, in the order of StripeVipPlanKeys.
        static readonly string[] StripeVipPlanKeys={"vip_month","vip_quarter","vip_year"};
        static readonly decimal[] StripeVipPlanMonths={1m,3m,12m};
        static readonly string[] VipPlanDurations={"1 MONTH","3 MONTHS","12 MONTHS"};
        static readonly string[] VipPlanCycles={"billed monthly","billed every 3 months","billed yearly"};
        static readonly string[] VipPlanIllustrations={"plan-month","plan-quarter","plan-year"};
        static readonly string[] VipPlanIcons07={"crown","star","gift"};
        static readonly Color VipPlanGoldRim=Art.Hex("ffd34a"), VipPlanPurpleRim=Art.Hex("8a5cff");
        static readonly string[] UxVipBuyWordings={"SUBSCRIBE TO VIP","SUBSCRIBE","BUY"};
        static readonly string[] UxVipTabLabels={"VIP","Aura","Soulreaper","Gift"};
        static readonly string[] UxVipTabIcons={"crown","flame","skull","gift"};
        static readonly string[] UxVtGroups={"Power","Loot","Style"};
        static readonly UxVtPerk[] UxVtPerks={
            new UxVtPerk{Group=0,Icon="bolt",Title="Double XP",Lead="+100% XP",Detail="Every kill gives twice the experience."},
            new UxVtPerk{Group=0,Icon="heart",Title="Quick recovery",Lead="Faster flask",Detail="Your flask and relic recharge faster."},
            new UxVtPerk{Group=1,Icon="star",Title="Mythic hunter",Lead="x2 Mythic",Detail="Mythic items drop twice as often."},
            new UxVtPerk{Group=1,Icon="chest",Title="Extra stash",Lead="+1 page",Detail="One more stash page for your collection."},
            new UxVtPerk{Group=2,Icon="flame",Title="VIP aura",Lead="Evolving aura",Detail="An aura that grows with your account kills."},
            new UxVtPerk{Group=2,Icon="crown",Title="Gold name",Lead="Name plate",Detail="A gold name plate above your hero."}};
        static readonly string[] UxTabsBenefitSubs={"Level faster and fight longer","Find better loot","Stand out in every world"};
        static readonly string[] UxVtEndTitles={"Your progress is kept",null,null,"Soulreaper",null};
        static readonly string[] UxVtEndCopy={"Heroes, items and gold stay yours when VIP ends.","XP and drop bonuses pause until you renew.","Your aura is kept but stops evolving.","90 total VIP days unlock the Soulreaper forever.","The days count across every renewal."};
        static readonly string[] UxTabsEndTitles={"Progress kept","Bonuses pause","Soulreaper"};
        static readonly string[] UxTabsEndCopy={"Heroes, items and gold stay yours when VIP ends.","XP and drop bonuses pause until you renew.","90 total VIP days unlock the Soulreaper forever."};
        static readonly string[] UxTabsEndIcons={"shield","clock","skull"};
        // Class portrait per end row (-1: the icon is drawn instead).
        static readonly int[] UxTabsEndPortraits={-1,-1,(int)PlayerClass.Soulreaper};
        static readonly string[] UxTabsAuraFactIcons={"flame","skull","clock","star"};
        // VIP day track: node positions as fractions of the 90-day rail.
        static readonly float[] UxVtDayNodes={0f,1f/3f,2f/3f,1f};
        // Aura track: node positions as fractions of 20,000 account kills.
        static readonly float[] UxVtAuraNodes={0f,.05f,.25f,.5f,1f};
        static readonly string[] UxVtGiftSteps={"Find a friend","Pay","Sent"};
        static readonly string[] UxTabsGiftSteps={"Find","Pay","Sent"};
        // Lead lines, longest first; the first that fits is drawn.
        static readonly string[] UxVtLeadDays={"Every VIP day counts toward the Soulreaper.","Every day counts toward the Soulreaper."};
        static readonly string[] UxVtLeadForever={"The Soulreaper is yours forever.","Soulreaper: yours forever."};
        static readonly string[] UxVtTermsRenew={"Your VIP renews every month until you cancel. Cancel anytime in the store.","Renews monthly. Cancel anytime."};
        static readonly string[] UxVtTermsCancelled={"Your subscription is cancelled. VIP stays active until the end of the paid period.","Cancelled. VIP runs to the end of the period."};
        // Aura news art: source rects in the news atlas (pixels) and the matching copy.
        static readonly Rect[] AuraNewsBadgeSources11={new Rect(0,0,96,96),new Rect(96,0,96,96),new Rect(192,0,96,96)};
        static readonly Rect[] AuraNewsStageSources11={new Rect(0,96,160,160),new Rect(160,96,160,160),new Rect(320,96,160,160)};
        static readonly string[] AuraNewsPromises11={"Grows with every kill","Yours to keep","Seen by every player"};
        static readonly string[] AuraNewsStages11={"Spark","Flame","Crown"};
    }
}
