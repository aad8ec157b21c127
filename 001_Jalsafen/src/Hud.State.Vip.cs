/*
 * Holds the state of the VIP store, the aura news panel and the VIP pages as fields of the partial
 * Hud class, together with the static tables those pages read. Most tables are parallel arrays of
 * labels, icon ids and copy, where index i of each describes the same card, tab or row, so entries
 * have to be added, removed or reordered in all of them at once. Pixel icons are grids of
 * characters that VipInk maps to colours; vipMobileInk07 is built from VipInk during static
 * initialisation, and the static texture caches and tab state are shared by every Hud instance.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Jalsafen
{
    // Hud state: VIP store, aura news and VIP pages, and their glyph tables.
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// A 1280 by 720 reference frame for the desktop plan page, a 16:9 shape.
        /// </summary>
        const float VipPlanDesktopHeight=720f;
        const float VipPlanDesktopWidth=1280f;
        const float VipPlanPlateHeight=120f;
        /// <summary>
        /// The atlas holds 192/32 = 6 columns and 128/32 = 4 rows, 24 cells in all. A 24-pixel
        /// glyph in a 32-pixel cell leaves 8 pixels of slack on each axis.
        /// </summary>
        const int VipAtlasHeight07=128;
        const int VipAtlasWidth07=192;
        const int VipGlyphPitch07=32;
        /// <summary>
        /// Matches the glyph table: every entry has 24 rows of 24 characters. Each row is written
        /// twice and each character doubled, so the glyphs are 12 by 12 pixel art at twice the
        /// size.
        /// </summary>
        const int VipGlyphSize07=24;
        /// <summary>
        /// Color is a struct, so these fields hold copies of the AwakenedFx values taken when Hud's
        /// statics initialise; AwNavy is parsed from hex here instead.
        /// </summary>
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
        /// <summary>
        /// Static, so one mobile atlas is shared by every Hud instance; it stays null until
        /// something assigns it.
        /// </summary>
        static Texture2D vipMobileAtlas07;
        /// <summary>
        /// The open flag, open time and tab fields are static. They are shared across Hud instances
        /// and keep their values when one Hud is destroyed and another created, for as long as the
        /// class stays loaded.
        /// </summary>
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
        // 12x12 VIP icons, one character per pixel, top row first; '.' is clear. The ids are the ones the VIP
        // pages draw; "gift", "chest", "people", "backpack" and "bookmark" come from VipGlyphArt27.
        static readonly Dictionary<string,string[]> VipIcons=new Dictionary<string,string[]>{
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
            { "taoist", new[] { "............", "....oooo....", "..ooIIIPoo..", ".oIIIIIPPPo.", ".oIIoIPPPPo.", "oIIIIIPPPPPo", "oIIIIPPPPPPo", ".oIIIPPoPPo.", ".oIIIPPPPPo.", "..ooIPPPoo..", "....oooo....", "............" } },
            { "reaper", new[] { "............", "...oooooo...", "..oIIIIIIo..", ".oIIIIIIIIo.", ".oIooIIooIo.", ".oIooIIooIo.", ".oIIIooIIIo.", "..oIIIIIIo..", "...oIoIoIo..", "...oIIIIIo..", "....ooooo...", "............" } },
            { "ticket", new[] { "............", "............", ".oooooooooo.", "oLLLLoLLLLLo", "oLGGLoLGGGLo", ".oGGLoLGLGo.", ".oGGLoLGGGo.", "oLGGLoLGLGLo", "oLLLLoLLLLLo", ".oooooooooo.", "............", "............" } },
        };
        // Palette of the VIP pixel icons, the same inks as the 32px glyph art (VipGlyphArt27).
        static readonly Dictionary<char,Color> VipInk=new Dictionary<char,Color>{
            {'o',Art.Hex("171126")},{'G',Art.Hex("c18b43")},{'L',Art.Hex("f6d58d")},{'I',Art.Hex("fff1ce")},
            {'P',Art.Hex("7842c5")},{'l',Art.Hex("c4a0ff")},{'S',Art.Hex("47246f")},{'B',Art.Hex("704323")},
            {'R',Art.Hex("ff6a3d")},{'Y',Art.Hex("ffd34a")},{'T',Art.Hex("a9b0c8")}};
        /// <summary>
        /// Starts empty. Being static, it keeps whatever textures are stored in it for the life of
        /// the loaded class, across Hud instances.
        /// </summary>
        static readonly Dictionary<string,Texture2D> VipIconTextures=new Dictionary<string,Texture2D>();
        // 24x24 mobile glyphs: the ids the mobile VIP pages draw. At most 12, since each takes a colour and a
        // white tile of the 6x4 atlas (192x128, pitch 32).
        static readonly Dictionary<string,string[]> vipMobileGlyphs07=new Dictionary<string,string[]>{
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
        /// <summary>
        /// Built from VipInk through VipInk32. C# runs static field initialisers in textual order,
        /// and VipInk is declared above, so it already exists here; moving this line above VipInk
        /// would pass null and make the foreach in VipInk32 throw during type initialisation. The
        /// palette's eleven inks cover every character except '.' in both the 12x12 icons and the
        /// mobile glyphs.
        /// </summary>
        static readonly Dictionary<char,Color32> vipMobileInk07=VipInk32(VipInk);
        /// <summary>
        /// Empty at start. The glyph table above has twelve ids, and with a colour tile and a white
        /// tile each they fill all 24 cells of the 6 by 4 atlas, leaving no free cell for another
        /// glyph.
        /// </summary>
        static readonly Dictionary<string,int> vipMobileTiles07=new Dictionary<string,int>();
        /// <summary>
        /// Returns a new dictionary with the same keys, each colour passed through Unity's implicit
        /// Color-to-Color32 conversion, which maps every 0..1 channel to a byte, so a channel of
        /// 1.0 becomes 255.
        /// </summary>
        static Dictionary<char,Color32> VipInk32(Dictionary<char,Color> ink)
        {
            var ink32=new Dictionary<char,Color32>();
            // Assignment through the indexer copies every key of the source; the source is itself
            // a dictionary, so its keys are already distinct and nothing is overwritten.
            foreach(var c in ink)ink32[c.Key]=c.Value;
            return ink32;
        }
        // Offers, indexed 0 = soulreaper, 1 = monthly VIP, 2 = 30-day pass, 3 = gift.
        static readonly string[] MobileOfferKeys06={"soulreaper","vip_month","vip_pass","vip_gift"};
        /// <summary>
        /// Label i names offer i of MobileOfferKeys06; both hold four entries in the order
        /// soulreaper, monthly, 30 days, gift.
        /// </summary>
        static readonly string[] MobileOfferLabels06={"Soulreaper","Monthly VIP","30 days","Gift"};
        // Names, notes and icons of the desktop store's cards (Hud.68).
        static readonly string[] VipCompactProducts={"SOULREAPER","MONTHLY VIP","VIP PASS - 30 DAYS","GIFT VIP"};
        /// <summary>
        /// Icon ids for the four desktop cards, parallel with VipCompactProducts and
        /// VipCompactTags. The order soulreaper, monthly, pass, gift is the same as in
        /// MobileOfferKeys06 and VipPlanIcons07.
        /// </summary>
        static readonly string[] VipCompactProductIcons={"reaper","crown","ticket","gift"};
        /// <summary>
        /// Tag i is the note for product i; four entries, like the products.
        /// </summary>
        static readonly string[] VipCompactTags={"Forever","Renews automatically","No automatic renewal","30 days for a friend"};
        // Benefit groups and their lines, as the desktop benefits tab draws them.
        static readonly string[] VipCompactPerkTitles={"ACCESS","CONVENIENCE","VIP STYLE"};
        /// <summary>
        /// One icon per benefit group, parallel with VipCompactPerkTitles and with the outer array
        /// of VipCompactPerks; all three hold three groups.
        /// </summary>
        static readonly string[] VipCompactPerkIcons={"key","chest","crown"};
        /// <summary>
        /// The groups hold 6, 9 and 6 lines. The same sentences reappear in UxVtPerks, where some
        /// pairs become one card's Lead and Detail, such as the Taoist line and its level-50 note,
        /// so a wording change in one table is not carried to the other.
        /// </summary>
        static readonly string[][] VipCompactPerks={
            new[]{"Play the Soulreaper while VIP is active.","Taoist at any level.","Without VIP, the Taoist unlocks at level 50.","90 VIP days in total","The Soulreaper forever.","Consecutive days are not required."},
            new[]{"Auto-reforge: minimum attribute % + gold limit","Same cost and odds as manual reforging","+3 inventory pages","8 hero slots instead of 4","3 saved equipment sets; switch in one click","Auto-collect gold and materials in a larger radius","Auto-sell junk as you pick it up","Deposit in your stash outside town","Damage panel: skill, element and target"},
            new[]{"VIP rune circle with an exclusive color","Wardrobe: appearances of items you have found","Kill, death and travel effects","Elemental and Pip colors","VIP badge on your name, chat and rankings","VIP role and channel on Discord"}};
        // What VIP ending leaves, as the "my VIP" tab draws it (labels and details).
        static readonly string[] VipCompactEndTitles={"Extra inventory pages","Heroes in slots 5-8","Taoists you have already created","Soulreaper without permanent ownership","Other VIP visual effects become inactive"};
        /// <summary>
        /// Row i is the detail under row i of VipCompactEndTitles; both hold five rows.
        /// </summary>
        static readonly string[] VipCompactEndCopy={"Withdraw items only. Nothing is lost.","Stay safely stored until you renew VIP.","Remain playable below level 50. Extra slots still require VIP.","Progress cannot be saved until you renew VIP or buy the class. Your hero is kept.","Your saved equipment sets are preserved. After January 3, your earned aura remains usable without VIP."};
        // The three headline benefits (the 32px art of VipGlyphArt27).
        static readonly string[] VipBenefitIcons={"people","backpack","bookmark"};
        /// <summary>
        /// The values match the benefit lines: 8 hero slots instead of 4 gives +4, the +3 inventory
        /// pages give +3, and 3 saved equipment sets give 3. Index i pairs with VipBenefitIcons and
        /// VipBenefitLabels.
        /// </summary>
        static readonly string[] VipBenefitValues={"+4","+3","3"};
        static readonly string[] VipBenefitLabels={"Extra hero slots","Extra inventory pages","Saved equipment sets"};
        // Aura examples by account kills: none, half way (10,000 gives 0.5), full gold at 20,000.
        static readonly int[] VipAuraExampleKills={0,10000,20000};
        // Mobile dock, one entry per VIP tab: 0 store, 1 benefits, 2 my VIP, 3 gift, 4 aura.
        static readonly string[] VipDockIcons07={"crown","star","user","gift","flame"};
        /// <summary>
        /// Label i goes with dock icon i. There are five entries, one per VIP tab, in the same
        /// order as UxVipTabLabels.
        /// </summary>
        static readonly string[] VipDockLabels07={"Store","Benefits","My VIP","Gift","Aura"};
        // Card plans, in the order of StripeVipPlanKeys.
        static readonly string[] StripeVipPlanKeys={"vip_month","vip_quarter","vip_year"};
        /// <summary>
        /// Month count of plan i in the plan key array above, stored as decimal. For example, index
        /// 1 pairs vip_quarter with 3 months and index 2 pairs vip_year with 12.
        /// </summary>
        static readonly decimal[] StripeVipPlanMonths={1m,3m,12m};
        /// <summary>
        /// The durations, billing cycles and illustrations here are parallel with the plan keys:
        /// three entries each, for month, quarter and year.
        /// </summary>
        static readonly string[] VipPlanDurations={"1 MONTH","3 MONTHS","12 MONTHS"};
        static readonly string[] VipPlanCycles={"billed monthly","billed every 3 months","billed yearly"};
        static readonly string[] VipPlanIllustrations={"plan-month","plan-quarter","plan-year"};
        // Mobile plan cards, by offer: 0 soulreaper, 1 monthly, 2 30 days, 3 gift.
        static readonly string[] VipPlanIcons07={"skull","crown","calendar","gift"};
        /// <summary>
        /// Two rim colours in one declaration, each parsed by Art.Hex once with the other statics.
        /// </summary>
        static readonly Color VipPlanGoldRim=Art.Hex("ffd34a"), VipPlanPurpleRim=Art.Hex("8a5cff");
        /// <summary>
        /// Three wordings of the buy button, 16, 9 and 3 characters long, longest first.
        /// </summary>
        static readonly string[] UxVipBuyWordings={"SUBSCRIBE TO VIP","SUBSCRIBE","BUY"};
        // Desktop tabs and dock, one per VIP tab: 0 store, 1 benefits, 2 my VIP, 3 gift, 4 aura (UxArt ids).
        static readonly string[] UxVipTabLabels={"Store","Benefits","My VIP","Gift","Aura"};
        /// <summary>
        /// Parallel with UxVipTabLabels. These are UxArt ids, a separate set from VipDockIcons07,
        /// so the same tab uses "gem" here and "star" on the mobile dock.
        /// </summary>
        static readonly string[] UxVipTabIcons={"store","gem","person","gift","crystal"};
        /// <summary>
        /// Group titles indexed by UxVtPerk.Group. Every perk in UxVtPerks uses group 0, 1 or 2,
        /// and the titles match VipCompactPerkTitles word for word.
        /// </summary>
        static readonly string[] UxVtGroups={"ACCESS","CONVENIENCE","VIP STYLE"};
        // The benefit lines of the benefits tab, one card each; "scythe" and "taoist" show the class portrait.
        static readonly UxVtPerk[] UxVtPerks={
            new UxVtPerk{Group=0,Icon="scythe",Title="Soulreaper",Lead="Play the Soulreaper while VIP is active."},
            new UxVtPerk{Group=0,Icon="taoist",Title="Taoist",Lead="Taoist at any level.",Detail="Without VIP, the Taoist unlocks at level 50."},
            new UxVtPerk{Group=0,Icon="crown",Title="90 VIP days in total",Lead="The Soulreaper forever.",Detail="Consecutive days are not required."},
            new UxVtPerk{Group=1,Icon="gear",Title="Auto-reforge",Lead="Auto-reforge: minimum attribute % + gold limit",Detail="Same cost and odds as manual reforging"},
            new UxVtPerk{Group=1,Icon="backpack",Title="Inventory",Lead="+3 inventory pages"},
            new UxVtPerk{Group=1,Icon="people",Title="Hero slots",Lead="8 hero slots instead of 4"},
            new UxVtPerk{Group=1,Icon="sets",Title="Equipment sets",Lead="3 saved equipment sets; switch in one click"},
            new UxVtPerk{Group=1,Icon="magnet",Title="Auto-collect",Lead="Auto-collect gold and materials in a larger radius"},
            new UxVtPerk{Group=1,Icon="sell",Title="Auto-sell",Lead="Auto-sell junk as you pick it up"},
            new UxVtPerk{Group=1,Icon="chest",Title="Stash",Lead="Deposit in your stash outside town"},
            new UxVtPerk{Group=1,Icon="swords",Title="Damage panel",Lead="Damage panel: skill, element and target"},
            new UxVtPerk{Group=2,Icon="rune",Title="Rune circle",Lead="VIP rune circle with an exclusive color"},
            new UxVtPerk{Group=2,Icon="shirt",Title="Wardrobe",Lead="Wardrobe: appearances of items you have found"},
            new UxVtPerk{Group=2,Icon="burst",Title="Effects",Lead="Kill, death and travel effects"},
            new UxVtPerk{Group=2,Icon="flame",Title="Colors",Lead="Elemental and Pip colors"},
            new UxVtPerk{Group=2,Icon="crown",Title="VIP badge",Lead="VIP badge on your name, chat and rankings"},
            new UxVtPerk{Group=2,Icon="discord",Title="Discord",Lead="VIP role and channel on Discord"}};
        /// <summary>
        /// One subtitle per benefit group, in group order 0 to 2.
        /// </summary>
        static readonly string[] UxTabsBenefitSubs={"More classes, more possibilities","Less routine, more adventure","Your style, everywhere"};
        // When VIP ends: the five rows of the "my VIP" tab.
        static readonly string[] UxVtEndTitles=VipCompactEndTitles;
        /// <summary>
        /// UxVtEndTitles, UxVtEndCopy, UxTabsEndTitles and UxTabsEndCopy are the same array objects
        /// as the VipCompactEnd tables, not copies. Changing an element through any of these names
        /// changes every page that reads them.
        /// </summary>
        static readonly string[] UxVtEndCopy=VipCompactEndCopy;
        static readonly string[] UxTabsEndTitles=VipCompactEndTitles;
        static readonly string[] UxTabsEndCopy=VipCompactEndCopy;
        /// <summary>
        /// Five icons, one per end row; the taoist and reaper ids sit on rows 2 and 3, the rows
        /// whose portrait entry below is not -1.
        /// </summary>
        static readonly string[] UxTabsEndIcons={"chest","people","taoist","reaper","armor"};
        // Class portrait per end row (-1: the icon is drawn instead); rows 2 and 3 show the Taoist and Soulreaper.
        static readonly int[] UxTabsEndPortraits={-1,-1,3,4,-1};
        // The aura facts, as VipAuraFacts draws them (HUD.70): deadline, full gold, combos, equippable.
        static readonly string[] UxTabsAuraFactIcons={"flame","crown","burst","rune"};
        // VIP day track: the 30, 60 and 90-day nodes as fractions of the 90-day rail ("0" is drawn apart).
        static readonly float[] UxVtDayNodes={1f/3f,2f/3f,1f};
        // Aura ladder: one node per kill example (VipAuraExampleKills), as fractions of 20,000 account kills.
        static readonly float[] UxVtAuraNodes={0f,.5f,1f};
        /// <summary>
        /// Three gift steps; UxTabsGiftSteps below names the same steps in shorter words.
        /// </summary>
        static readonly string[] UxVtGiftSteps={"Find a friend","Pay","Sent"};
        static readonly string[] UxTabsGiftSteps={"Find","Pay","Sent"};
        // Lead lines, longest first; the first that fits is drawn.
        static readonly string[] UxVtLeadDays={"Every VIP day counts toward the Soulreaper.","Every day counts toward the Soulreaper."};
        /// <summary>
        /// Like UxVtLeadDays, the full wording comes first and the shorter fallback second.
        /// </summary>
        static readonly string[] UxVtLeadForever={"The Soulreaper is yours forever.","Soulreaper: yours forever."};
        // Renewal terms as the plan page words them (VipPlanRenewal); plans renew monthly, quarterly or yearly.
        static readonly string[] UxVtTermsRenew={"Renews automatically. Manage or cancel anytime.","Renews automatically."};
        /// <summary>
        /// Same two-step order as the renewal terms: the full sentence first, the short fallback
        /// second.
        /// </summary>
        static readonly string[] UxVtTermsCancelled={"Your subscription is cancelled. VIP stays active until the end of the paid period.","Cancelled. VIP runs to the end of the period."};
        // Aura news art: source rects in the news atlas (pixels) and the matching copy.
        static readonly Rect[] AuraNewsBadgeSources11={new Rect(0,0,96,96),new Rect(96,0,96,96),new Rect(192,0,96,96)};
        /// <summary>
        /// Stage sources are 160 pixels square, in a row starting at y 96 just below the 96-pixel
        /// badge row. They reach x 480 while the badges reach x 288, so the news atlas has to be at
        /// least 480 by 256 pixels.
        /// </summary>
        static readonly Rect[] AuraNewsStageSources11={new Rect(0,96,160,160),new Rect(160,96,160,160),new Rect(320,96,160,160)};
        /// <summary>
        /// Three promises and three stage names, matching the three badge rects and three stage
        /// rects by index.
        /// </summary>
        static readonly string[] AuraNewsPromises11={"Grows with every kill","Yours to keep","Seen by every player"};
        static readonly string[] AuraNewsStages11={"Spark","Flame","Crown"};
    }
}
