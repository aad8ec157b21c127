using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    // The VIP store's catalogue copy, icon pixel maps and caches.
    public partial class Hud : MonoBehaviour
    {
        /// <summary>The VIP tab a locked feature opens on: the tab that lists the feature.</summary>
        static class VipFeature
        {
            internal const int ReforgeAuto = 1;
        }

        const string VipArt09Root = "JalsafenArt/VipStore09/";
        const string VipNewsPreference = "ps_vipnews_hide";

        // Offers in store order: 0 soulreaper, 1 monthly, 2 30-day pass, 3 gift.
        static readonly string[] VipCompactProducts = { "SOULREAPER FOREVER", "MONTHLY VIP", "30 DAYS OF VIP", "GIFT VIP" };
        static readonly string[] VipCompactProductIcons = { "swords", "crown", "rune", "gift" };
        static readonly string[] VipCompactTags = { "Permanent class access", "All VIP benefits", "No automatic renewal", "30 days of VIP for a friend" };

        // Benefit groups, as on the desktop benefits tab: access, convenience, VIP style.
        static readonly string[] VipCompactPerkTitles = { "ACCESS", "CONVENIENCE", "VIP STYLE" };
        static readonly string[] VipCompactPerkIcons = { "key", "chest", "crown" };
        static readonly string[][] VipCompactPerks =
        {
            new[] { "Play the Soulreaper while VIP is active.", "Taoist at any level.", "Without VIP, the Taoist unlocks at level 50.", "90 VIP days in total", "The Soulreaper forever.", "Consecutive days are not required." },
            new[] { "Auto-reforge: minimum attribute % + gold limit", "Same cost and odds as manual reforging", "+3 inventory pages", "8 hero slots instead of 4", "3 saved equipment sets; switch in one click", "Auto-collect gold and materials in a larger radius", "Auto-sell junk as you pick it up", "Deposit in your stash outside town", "Damage panel: skill, element and target" },
            new[] { "VIP rune circle with an exclusive color", "Wardrobe: appearances of items you have found", "Kill, death and travel effects", "Elemental and Pip colors", "VIP badge on your name, chat and rankings", "VIP role and channel on Discord" },
        };

        // What VIP ending leaves behind, as on the desktop "my VIP" tab.
        static readonly string[] VipCompactEndTitles = { "Extra inventory pages", "Heroes in slots 5-8", "Taoists you have already created", "Soulreaper without permanent ownership", "Other VIP visual effects become inactive" };
        static readonly string[] VipCompactEndCopy = { "Withdraw items only. Nothing is lost.", "Stay safely stored until you renew VIP.", "Remain playable below level 50. Extra slots still require VIP.", "Progress cannot be saved until you renew VIP or buy the class. Your hero is kept.", "Your saved equipment sets are preserved. After January 3, your earned aura remains usable without VIP." };

        // The three headline benefits: hero slots, inventory pages, equipment sets.
        static readonly string[] VipBenefitIcons = { "people", "backpack", "bookmark" };
        static readonly string[] VipBenefitValues = { "+4", "+3", "3" };
        static readonly string[] VipBenefitLabels = { "Extra hero slots", "Extra inventory pages", "Saved equipment sets" };

        /// <summary>Kill counts of the three aura evolution examples: none, half way, full gold.</summary>
        static readonly int[] VipAuraExampleKills = { 0, 10000, 20000 };

        // Card plans, parallel to StripeVipPlanKeys: monthly, quarterly, yearly.
        static readonly string[] VipPlanDurations = { "1 MONTH", "3 MONTHS", "12 MONTHS" };
        static readonly string[] VipPlanCycles = { "Billed monthly", "Billed every 3 months", "Billed yearly" };
        static readonly string[] VipPlanIllustrations = { "vip-plan-month", "vip-plan-quarter", "vip-plan-year" };
        static readonly Color VipPlanGoldRim = Art.Hex("f2c96b");
        static readonly Color VipPlanPurpleRim = Art.Hex("b48cff");

        // Mobile dock, one entry per VIP tab: store, benefits, my VIP, gift, aura.
        static readonly string[] VipDockIcons07 = { "crown", "star", "user", "gift", "flame" };
        static readonly string[] VipDockLabels07 = { "Store", "Benefits", "My VIP", "Gift", "Aura" };
        static readonly string[] VipPlanIcons07 = { "skull", "crown", "calendar", "gift" };

        readonly Dictionary<int, Texture2D> vipSwatches = new Dictionary<int, Texture2D>();
        static readonly Dictionary<string, Texture2D> VipIconTextures = new Dictionary<string, Texture2D>();

        /// <summary>Palette of the VIP pixel icons, shared with the 32px glyph art.</summary>
        static readonly Dictionary<char, Color> VipInk = new Dictionary<char, Color>
        {
            { 'o', Art.Hex("171126") }, { 'G', Art.Hex("c18b43") }, { 'L', Art.Hex("f6d58d") }, { 'I', Art.Hex("fff1ce") },
            { 'P', Art.Hex("7842c5") }, { 'l', Art.Hex("c4a0ff") }, { 'S', Art.Hex("47246f") }, { 'B', Art.Hex("704323") },
            { 'R', Art.Hex("ff6a3d") }, { 'Y', Art.Hex("ffd34a") }, { 'T', Art.Hex("a9b0c8") },
        };

        /// <summary>12x12 VIP icons, one character per pixel, top row first; '.' is transparent.</summary>
        static readonly Dictionary<string, string[]> VipIcons = new Dictionary<string, string[]>
        {
ok
            { "flame", new[] { ".....oo.....", "....oRRo....", "....oRRRo...", "...oRRYRo...", "..oRRYYRRo..", "..oRYYYYRo..", ".oRRYIIYRRo.", ".oRYYIIYYRo.", ".oRYIIIIYRo.", "..oRYIIYRo..", "...oRRRRo...", "....oooo...." } },
            { "rune", new[] { "...oooooo...", "..oPPPPPPo..", ".oPlIIPPPSo.", "oPlPIPIPPPSo", "oPlPIIPPPPSo", "oPPPIPIPPPSo", "oPPPIPPIPPSo", "oPPPPPPPPPSo", ".oPPPPPPPSo.", "..oSSSSSSo..", "...oooooo...", "............" } },
            { "crown", new[] { "............", "............", ".o...oo...o.", "oYo.oYYo.oYo", "oGGoGGGGoGGo", "oGGGGLLGGGGo", "oGGGLIILGGGo", "oGGGGLLGGGGo", "oLLLLLLLLLLo", "oBBBBBBBBBBo", ".oooooooooo.", "............" } },
            { "key", new[] { "............", "............", "............", ".oooo.......", "oGLLGo......", "oLooLGo.....", "oLooLGoooooo", "oGLLGGGGGGGo", ".oooooGoGoGo", "......o.o.o.", "............", "............" } },
            { "gear", new[] { "....oooo....", ".oo.oTTo.oo.", ".oToTTTToTo.", "..oTTTTTTo..", "ooTTTooTTToo", "oTTTo..oTTTo", "oTTTo..oTTTo", "ooTTTooTTToo", "..oTTTTTTo..", ".oToTTTToTo.", ".oo.oTTo.oo.", "....oooo...." } },
            { "coins", new[] { "............", "..oooooooo..", ".oLLLLLLLGo.", ".oGGGGGGGGo.", ".oBBBBBBBBo.", ".oLLLLLLLGo.", ".oGGGGGGGGo.", ".oBBBBBBBBo.", ".oLLLLLLLGo.", ".oGGGGGGGGo.", ".oBBBBBBBBo.", "..oooooooo.." } },
            { "swords", new[] { "oo........oo", "oIo......oIo", ".oIo....oIo.", "..oIo..oIo..", "...oIooIo...", "....oIIo....", "....oIIo....", "...oIooIo...", ".ooBo..oBoo.", ".oGBo..oBGo.", "oGo......oGo", "oo........oo" } },
            { "armor", new[] { "............", ".ooo....ooo.", "oTTTo..oTTTo", "oTTTToooTTTo", "oTTTTTTTTTTo", ".oTTTllTTTo.", ".oTTlPPlTTo.", ".oTTTllTTTo.", ".oTTTTTTTTo.", ".oSTTTTTTSo.", "..oooooooo..", "............" } },
            { "burst", new[] { ".....oo.....", ".o..oYYo..o.", ".oo.oYYo.oo.", "..ooYYYYoo..", "..oYYIIYYo..", "ooYYIIIIYYoo", "ooYYIIIIYYoo", "..oYYIIYYo..", "..ooYYYYoo..", ".oo.oYYo.oo.", ".o..oYYo..o.", ".....oo....." } },
            { "chat", new[] { "............", ".oooooooooo.", "oIIIIIIIIIIo", "oIIIIIIIIIIo", "oIPPIPPIPPIo", "oIIIIIIIIIIo", "oIIIIIIIIIIo", ".ooIooooooo.", "..oIo.......", "..oo........", "............", "............" } },
        };

        static readonly Dictionary<string, int> vipMobileTiles07 = new Dictionary<string, int>();
        static readonly Dictionary<char, Color32> vipMobileInk07 = new Dictionary<char, Color32>
        {
            { 'o', Art.Hex("171126") }, { 'G', Art.Hex("c18b43") }, { 'L', Art.Hex("f6d58d") }, { 'I', Art.Hex("fff1ce") },
            { 'P', Art.Hex("7842c5") }, { 'l', Art.Hex("c4a0ff") }, { 'S', Art.Hex("47246f") }, { 'B', Art.Hex("704323") },
            { 'R', Art.Hex("ff6a3d") }, { 'Y', Art.Hex("ffd34a") }, { 'T', Art.Hex("a9b0c8") },
        };

        /// <summary>24x24 mobile VIP glyphs (at most 12: each takes a colour and a white tile of the
        /// 6x4 atlas), top row first; '.' is transparent.</summary>
        static readonly Dictionary<string, string[]> vipMobileGlyphs07 = new Dictionary<string, string[]>
        {
ok
            { "close", new[] {
                "........................", "........................", "..oooo............oooo..", "..oooo............oooo..",
                "ooIIIIoo........ooIIIIoo", "ooIIIIoo........ooIIIIoo", "..ooIIIIoo....ooIIIIoo..", "..ooIIIIoo....ooIIIIoo..",
                "....ooIIIIooooIIIIoo....", "....ooIIIIooooIIIIoo....", "......ooIIIIIIIIoo......", "......ooIIIIIIIIoo......",
                "......ooIIIIIIIIoo......", "......ooIIIIIIIIoo......", "....ooIIIIooooIIIIoo....", "....ooIIIIooooIIIIoo....",
                "..ooIIIIoo....ooIIIIoo..", "..ooIIIIoo....ooIIIIoo..", "ooIIIIoo........ooIIIIoo", "ooIIIIoo........ooIIIIoo",
                "..oooo............oooo..", "..oooo............oooo..", "........................", "........................" } },
            { "gift", new[] {
                "........................", "........................", "....oooo........oooo....", "....oooo........oooo....",
                "..ooLLGGoo....ooGGLLoo..", "..ooLLGGoo....ooGGLLoo..", "....ooooGGooooGGoooo....", "....ooooGGooooGGoooo....",
                "..ooooooooooGGoooooooo..", "..ooooooooooGGoooooooo..", "..ooPPllPPooGGooPPPPoo..", "..ooPPllPPooGGooPPPPoo..",
                "..ooooooooooGGoooooooo..", "..ooooooooooGGoooooooo..", "....ooPPllooGGooPPSSoo..", "....ooPPllooGGooPPSSoo..",
                "....ooPPllooGGooPPSSoo..", "....ooPPllooGGooPPSSoo..", "....ooPPPPooGGooPPSSoo..", "....ooPPPPooGGooPPSSoo..",
                "....oooooooooooooooooo..", "....oooooooooooooooooo..", "........................", "........................" } },
            { "skull", new[] {
                "........................", "........................", "......oooooooooooo......", "......oooooooooooo......",
                "....ooIIIIIIIIIIIIoo....", "....ooIIIIIIIIIIIIoo....", "..ooIIIIIIIIIIIIIIIIoo..", "..ooIIIIIIIIIIIIIIIIoo..",
                "..ooIIooooIIIIooooIIoo..", "..ooIIooooIIIIooooIIoo..", "..ooIIooooIIIIooooIIoo..", "..ooIIooooIIIIooooIIoo..",
                "..ooIIIIIIooooIIIIIIoo..", "..ooIIIIIIooooIIIIIIoo..", "....ooIIIIIIIIIIIIoo....", "....ooIIIIIIIIIIIIoo....",
                "......ooIIooIIooIIoo....", "......ooIIooIIooIIoo....", "......ooIIIIIIIIIIoo....", "......ooIIIIIIIIIIoo....",
                "........oooooooooo......", "........oooooooooo......", "........................", "........................" } },
            { "crown", new[] {
                "........................", "........................", "........................", "........................",
                "..oo......oooo......oo..", "..oo......oooo......oo..", "ooYYoo..ooYYYYoo..ooYYoo", "ooYYoo..ooYYYYoo..ooYYoo",
                "ooGGGGooGGGGGGGGooGGGGoo", "ooGGGGooGGGGGGGGooGGGGoo", "ooGGGGGGGGLLLLGGGGGGGGoo", "ooGGGGGGGGLLLLGGGGGGGGoo",
                "ooGGGGGGLLIIIILLGGGGGGoo", "ooGGGGGGLLIIIILLGGGGGGoo", "ooGGGGGGGGLLLLGGGGGGGGoo", "ooGGGGGGGGLLLLGGGGGGGGoo",
                "ooLLLLLLLLLLLLLLLLLLLLoo", "ooLLLLLLLLLLLLLLLLLLLLoo", "ooBBBBBBBBBBBBBBBBBBBBoo", "ooBBBBBBBBBBBBBBBBBBBBoo",
                "..oooooooooooooooooooo..", "..oooooooooooooooooooo..", "........................", "........................" } },
            { "inventory", new[] {
                "........................", "........................", "........oooooooo........", "........oooooooo........",
                "......ooBBooooBBoo......", "......ooBBooooBBoo......", "....oooooooooooooooo....", "....oooooooooooooooo....",
                "..ooGGLLLLLLLLLLLLGGoo..", "..ooGGLLLLLLLLLLLLGGoo..", "..ooGGGGGGGGGGGGGGGGoo..", "..ooGGGGGGGGGGGGGGGGoo..",
                "..ooBBBBooooooooBBBBoo..", "..ooBBBBooooooooBBBBoo..", "..ooGGGGooLLLLooGGGGoo..", "..ooGGGGooLLLLooGGGGoo..",
                "..ooGGGGooooooooGGGGoo..", "..ooGGGGooooooooGGGGoo..", "..ooGGGGGGGGGGGGGGGGoo..", "..ooGGGGGGGGGGGGGGGGoo..",
                "..ooBBBBBBBBBBBBBBBBoo..", "..ooBBBBBBBBBBBBBBBBoo..", "....oooooooooooooooo....", "....oooooooooooooooo...." } },
            { "taoist", new[] {
                "........................", "........................", "........oooooooo........", "........oooooooo........",
                "....ooooIIIIIIPPoooo....", "....ooooIIIIIIPPoooo....", "..ooIIIIIIIIIIPPPPPPoo..", "..ooIIIIIIIIIIPPPPPPoo..",
                "..ooIIIIooIIPPPPPPPPoo..", "..ooIIIIooIIPPPPPPPPoo..", "ooIIIIIIIIIIPPPPPPPPPPoo", "ooIIIIIIIIIIPPPPPPPPPPoo",
                "ooIIIIIIIIPPPPPPPPPPPPoo", "ooIIIIIIIIPPPPPPPPPPPPoo", "..ooIIIIIIPPPPooPPPPoo..", "..ooIIIIIIPPPPooPPPPoo..",
                "..ooIIIIIIPPPPPPPPPPoo..", "..ooIIIIIIPPPPPPPPPPoo..", "....ooooIIPPPPPPoooo....", "....ooooIIPPPPPPoooo....",
                "........oooooooo........", "........oooooooo........", "........................", "........................" } },
            { "flame", new[] {
                "..........oooo..........", "..........oooo..........", "........ooRRRRoo........", "........ooRRRRoo........",
                "........ooRRRRRRoo......", "........ooRRRRRRoo......", "......ooRRRRYYRRoo......", "......ooRRRRYYRRoo......",
                "....ooRRRRYYYYRRRRoo....", "....ooRRRRYYYYRRRRoo....", "....ooRRYYYYYYYYRRoo....", "....ooRRYYYYYYYYRRoo....",
                "..ooRRRRYYIIIIYYRRRRoo..", "..ooRRRRYYIIIIYYRRRRoo..", "..ooRRYYYYIIIIYYYYRRoo..", "..ooRRYYYYIIIIYYYYRRoo..",
                "..ooRRYYIIIIIIIIYYRRoo..", "..ooRRYYIIIIIIIIYYRRoo..", "....ooRRYYIIIIYYRRoo....", "....ooRRYYIIIIYYRRoo....",
                "......ooRRRRRRRRoo......", "......ooRRRRRRRRoo......", "........oooooooo........", "........oooooooo........" } },
            { "cart", new[] {
                "........................", "........................", "oooo....................", "oooo....................",
                "ooTToooooooooooooooooooo", "ooTToooooooooooooooooooo", "..ooTTIIIIIIIIIIIIIIIIoo", "..ooTTIIIIIIIIIIIIIIIIoo",
                "..ooTTIIIIIIIIIIIIIIoo..", "..ooTTIIIIIIIIIIIIIIoo..", "....ooTTIIIIIIIIIIIIoo..", "....ooTTIIIIIIIIIIIIoo..",
                "....ooTTTTTTTTTTTTTToo..", "....ooTTTTTTTTTTTTTToo..", "......oooooooooooooooo..", "......oooooooooooooooo..",
                "......ooTToo....ooTToo..", "......ooTToo....ooTToo..", "......oooooo....oooooo..", "......oooooo....oooooo..",
                "........................", "........................", "........................", "........................" } },
            { "details", new[] {
                "........................", "........................", "....oooooooooooooo......", "....oooooooooooooo......",
                "..ooIIIIIIIIIIIIIIoo....", "..ooIIIIIIIIIIIIIIoo....", "..ooIIooooooooIIIIoo....", "..ooIIooooooooIIIIoo....",
                "..ooIIIIIIIIIIIIIIoo....", "..ooIIIIIIIIIIIIIIoo....", "..ooIIooooooIIoooooooooo", "..ooIIooooooIIoooooooooo",
                "..ooIIIIIIIIIIooPPllPPoo", "..ooIIIIIIIIIIooPPllPPoo", "..ooIIooooooIIooPPllPPoo", "..ooIIooooooIIooPPllPPoo",
                "..ooIIIIIIIIIIIIoooooooo", "..ooIIIIIIIIIIIIoooooooo", "..ooooooooooooooooSSSSoo", "..ooooooooooooooooSSSSoo",
                "................ooSSSSoo", "................ooSSSSoo", "................oooooooo", "................oooooooo" } },
            { "star", new[] {
                "........................", "........................", "..........oooo..........", "..........oooo..........",
                "........ooYYYYoo........", "........ooYYYYoo........", "........ooYYYYoo........", "........ooYYYYoo........",
                "ooooooooYYYYYYYYoooooooo", "ooooooooYYYYYYYYoooooooo", "ooYYYYYYYYIIIIYYYYYYYYoo", "ooYYYYYYYYIIIIYYYYYYYYoo",
                "..ooYYYYYYIIIIYYYYYYoo..", "..ooYYYYYYIIIIYYYYYYoo..", "....ooYYYYYYYYYYYYoo....", "....ooYYYYYYYYYYYYoo....",
                "....ooYYYYooooYYYYoo....", "....ooYYYYooooYYYYoo....", "..ooYYYYoo....ooYYYYoo..", "..ooYYYYoo....ooYYYYoo..",
                "..oooooo........oooooo..", "..oooooo........oooooo..", "........................", "........................" } },
            { "user", new[] {
                "........................", "........................", "........oooooooo........", "........oooooooo........",
                "......ooIIIIIIIIoo......", "......ooIIIIIIIIoo......", "......ooIIIIIIIIoo......", "......ooIIIIIIIIoo......",
                "......ooIIIIIIIIoo......", "......ooIIIIIIIIoo......", "........oooooooo........", "........oooooooo........",
                "......oooooooooooo......", "......oooooooooooo......", "....ooPPllllllPPPPoo....", "....ooPPllllllPPPPoo....",
                "..ooPPllllllllPPPPPPoo..", "..ooPPllllllllPPPPPPoo..", "..ooPPllllllPPPPPPPPoo..", "..ooPPllllllPPPPPPPPoo..",
                "..oooooooooooooooooooo..", "..oooooooooooooooooooo..", "........................", "........................" } },
            { "calendar", new[] {
                "........................", "........................", "..oooo..oooo..oooo..oo..", "..oooo..oooo..oooo..oo..",
                "..oooooooooooooooooooo..", "..oooooooooooooooooooo..", "..ooPPPPPPPPPPPPPPPPoo..", "..ooPPPPPPPPPPPPPPPPoo..",
                "..oooooooooooooooooooo..", "..oooooooooooooooooooo..", "..ooIIIIIIIIIIIIIIIIoo..", "..ooIIIIIIIIIIIIIIIIoo..",
                "..ooIIooIIooIIooIIIIoo..", "..ooIIooIIooIIooIIIIoo..", "..ooIIIIIIIIIIIIIIIIoo..", "..ooIIIIIIIIIIIIIIIIoo..",
                "..ooIIooIIooIIPPPPIIoo..", "..ooIIooIIooIIPPPPIIoo..", "..ooIIIIIIIIIIPPPPIIoo..", "..ooIIIIIIIIIIPPPPIIoo..",
                "..oooooooooooooooooooo..", "..oooooooooooooooooooo..", "........................", "........................" } },
        };
    }
}
