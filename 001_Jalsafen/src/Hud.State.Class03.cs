/*
 * Fields and constant tables for the Hud's class select, hero select and account gate screens.
 * Palette colours, parsed once from hex, sit beside the layout rectangles, flags, timers, request
 * counters and online lookups that these screens keep between frames. The file also holds the
 * gate's form field definitions, the fallback button wordings, and the per-class copy, banner
 * colours and emblems. The per-class tables each have six entries: the roles, compact roles,
 * stories and features are indexed by PlayerClass, and the banner arrays have the same count, so a
 * new class needs an entry in every one of them.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Jalsafen
{
    // Hud state: class select, hero select and the account gate.
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Art.Hex takes six hex digits with no leading '#'. As static readonly fields, these
        /// colours are parsed once when the Hud type initialises, not on every draw.
        /// </summary>
        static readonly Color Class03Ink=Art.Hex("f4ead8");
        static readonly Color Class03Ivory=Art.Hex("fff3dc");
        static readonly Color Class03Muted=Art.Hex("8f88a3");
        static readonly Color Class03Purple=Art.Hex("b48cff");
        /// <summary>
        /// The Ep62 group is a second palette of seven colours, separate from the four Class03
        /// colours above and the one Gate03 colour below.
        /// </summary>
        static readonly Color Ep62Body=Art.Hex("cfc8e0");
        static readonly Color Ep62Deep=Art.Hex("0c0b1c");
        static readonly Color Ep62Edge=Art.Hex("5b5380");
        static readonly Color Ep62Ink=Art.Hex("1a1030");
        static readonly Color Ep62Ivory=Art.Hex("f5efe2");
        static readonly Color Ep62Navy=Art.Hex("121430");
        static readonly Color Ep62Violet=Art.Hex("9d6bff");
        static readonly Color Gate03Ivory=Art.Hex("f7f0e1");
        ClassSelectionStage03 class03Stage;
        GUISkin class03ScrollSkin;
        GUIStyle class03FieldStyle;
        GUIStyle class03HeadingStyle;
        GUIStyle class03TextStyle;
        GUIStyle ep62Style;
        GUIStyle gate24ButtonStyle;
        HeroSelectionStage csStage;
        HudCharacterPortrait heroPortrait;
        InventoryHeroStage heroStage;
        Online.Board heroRankBoard;
        Online.Lookup gateLook;
        Online.Lookup nameLook;
        Rect class03Back;
        Rect class03Clip;
        Rect class03Close;
        Rect class03Details;
        Rect class03Hero;
        Rect class03HeroFull;
        Rect class03NameField;
        Rect class03NamePlate;
        Rect class03NameRect;
        Rect class03Primary;
        Rect class03RandomName;
        Rect class03Roster;
        Rect class03Safe;
        Rect class03Store;
        Rect class03Trial;
        Rect class03Window;
        Rect gateFieldRect;
        Rect gateMainRect;
        Rect gatePrimaryRect;
        Rect gateStatusRect;
        Texture2D csCampBackground;
        Vector2 class03DrawOffset;
        Vector2 class03RotateStart;
        Vector2 class03Scroll;
        Vector2 gate03Scroll;
        bool class03CanInteract;
        bool class03Compact;
        bool class03InsideScroll;
        bool class03PrimaryEnabled;
        bool class03Rotating;
        bool class03Short;
        bool csBusy;
        bool csManageOpen;
        bool csNameFocus;
        bool ep62Email;
        bool gate03RailHeld;
        bool gate03Scrolling;
        bool gate03Style;
        bool gate03WasOpen;
        bool gateExists;
        bool gateMsgBad;
        bool gateStyle;
        bool heroDragging;
        bool heroRankLoading;
        float class03Born;
        float class03NameHelperHeight;
        float class03PickedAt;
        float class03PrimaryHover;
        float class03Scale;
        /// <summary>
        /// csLastClick starts at -9 instead of 0; it is the only float field here given a start
        /// value.
        /// </summary>
        float csLastClick=-9f;
        float csRetry;
        float gateLayoutScale;
        float gateOpenT;
        float gateShake;
        float heroRankNext;
        float heroRankSeenPost;
        int class03CreateRequest;
        int class03RotateControl;
        int csClass;
        int csEnterRequest;
        int csHeroPage;
        int gateStep;
        int guestClass;
        int heroRankRequest;
        /// <summary>
        /// These three are static, unlike the fields above, so a single copy is shared by every Hud
        /// instance and outlives any one instance.
        /// </summary>
        static Texture2D gateBg;
        static Texture2D gateLogo;
        static bool gateArtTried;
        string class03NameHelper;
        string class03PrimaryAction;
        string class03PrimaryLabel;
        string csAccountIdentity;
        string heroRankAccount;
        // Credential fields of the account gate, one per form input (same labels and limits as the Auth21 fields).
        static readonly UxGateField UxGateId=new UxGateField{Id="uxgate-id",Label="Hero name or email",Icon="person",Kind=MobileText.Kind.Email,Max=64};
        /// <summary>
        /// The 128-character cap is shared by the login, signup and reset password fields; keep all
        /// three in step when changing it.
        /// </summary>
        static readonly UxGateField UxGateLogin=new UxGateField{Id="uxgate-login",Label="Password",Icon="lock",Kind=MobileText.Kind.Password,Max=128};
        /// <summary>
        /// Max 16 matches the longest name Class03NamePattern accepts: one leading letter plus up
        /// to fifteen more characters.
        /// </summary>
        static readonly UxGateField UxGateName=new UxGateField{Id="uxgate-name",Label="Account name",Icon="person",Kind=MobileText.Kind.Text,Max=16};
        /// <summary>
        /// 254 is also the cap of the recovery field, which takes an email as well.
        /// </summary>
        static readonly UxGateField UxGateMail=new UxGateField{Id="uxgate-mail",Label="Email",Icon="mail",Kind=MobileText.Kind.Email,Max=254};
        static readonly UxGateField UxGateSignupPass=new UxGateField{Id="uxgate-signup-pass",Label="Password",Icon="lock",Kind=MobileText.Kind.Password,Max=128};
        /// <summary>
        /// Max 6 matches the six digits that the label asks for.
        /// </summary>
        static readonly UxGateField UxGateCode=new UxGateField{Id="uxgate-code",Label="6-digit code",Icon="lock",Kind=MobileText.Kind.Code,Max=6};
        static readonly UxGateField UxGateResetPass=new UxGateField{Id="uxgate-reset-pass",Label="New password",Icon="lock",Kind=MobileText.Kind.Password,Max=128};
        static readonly UxGateField UxGateRecover=new UxGateField{Id="uxgate-recover",Label="Email or account name",Icon="mail",Kind=MobileText.Kind.Email,Max=254};
        // Button wordings, longest first; the button takes the first one that fits.
        static readonly string[] UxGateGoogleLabels={"Continue with Google","Google"};
        /// <summary>
        /// Each wording list holds two or three entries and ends with its shortest wording.
        /// </summary>
        static readonly string[] UxGateGuestLabels={"Play as guest","Guest"};
        static readonly string[] UxClassRetryWordings={"Try the purchase again","Try again","Retry"};
        static readonly string[] UxClassVipLabels={"Unlock with VIP","VIP"};
        static readonly string[] UxClassSignInBuy={"Sign in to buy","Sign in"};
        static readonly string[] UxClassReaperDays={"90 VIP days unlock the Soulreaper forever","90 VIP days = Soulreaper"};
        /// <summary>
        /// A per-instance buffer with two slots; readonly fixes only the array reference, so its
        /// slots start null and can be overwritten.
        /// </summary>
        readonly string[] uxClassAwLabels=new string[2];
        /// <summary>
        /// A static one-slot array, shared by every Hud instance.
        /// </summary>
        static readonly string[] uxGateOne=new string[1];
        // Class-select copy, indexed by PlayerClass: each kit's Role and Lore (RangerKit, WarriorKit, DuelistKit,
        // TaoistKit, SoulreaperKit, AwakenedKit); the compact role is the Role's first two parts, the features its three.
        static readonly string[] Class03Roles={"Ranged · Kiting · Control","Melee · Bruiser · Berserk","Melee · Assassin · Mobility","Invoker · 3 Orbs · 10 Spells","Souls · Thralls · Shapeshift","Melee · Ki · Combos"};
        /// <summary>
        /// These are literal strings, so changing a Role in Class03Roles means editing its compact
        /// entry here and its Class03Features row by hand.
        /// </summary>
        static readonly string[] Class03CompactRoles={"Ranged · Kiting","Melee · Bruiser","Melee · Assassin","Invoker · 3 Orbs","Souls · Thralls","Melee · Ki"};
        /// <summary>
        /// Six stories in PlayerClass order, one per kit; index 5 is the Awakened entry, matching
        /// the sixth Role.
        /// </summary>
        static readonly string[] Class03Stories={
            "A hunter of the Lumen woods. Strikes from afar, slips away with a vault, and pins foes with thorn traps.",
            "A berserker of the Citadel. Every blow steps into the enemy and fills the FURY meter — unleash it to go Berserk: faster, stronger, burning.",
            "A shadowblade of the southern courts. Lunges through foes, blinks behind them, and fights beside a Living Shadow that mirrors every strike.",
            "A sage of the three breaths. Weave Frost, Storm and Flame orbs, INVOKE one of ten spells and chain them - lift a pack with a Sky Cyclone, drop a Falling Star on it, finish with a Bagua Blast.",
            "A reaper of the lantern. Every monster you fell can leave its soul: raise it to fight at your side as a ghost of itself, or wear it and BECOME the beast for a few heartbeats.",
            "When the Violet Rift opened, more than monsters spilled out: echoes of heroes from other worlds. The Awakened sees those echoes and learns every technique just by watching."};
        /// <summary>
        /// Each inner array is its Role split on ' · '; for example, 'Melee · Ki · Combos' gives
        /// Melee, Ki and Combos.
        /// </summary>
        static readonly string[][] Class03Features={
            new[]{"Ranged","Kiting","Control"},
            new[]{"Melee","Bruiser","Berserk"},
            new[]{"Melee","Assassin","Mobility"},
            new[]{"Invoker","3 Orbs","10 Spells"},
            new[]{"Souls","Thralls","Shapeshift"},
            new[]{"Melee","Ki","Combos"}};
        // Hero names, as the classic create screen checks them: 2-16 characters, a letter first, then
        // letters, digits, spaces, underscores or hyphens.
        static readonly Regex Class03NamePattern=new Regex(@"^[A-Za-z][A-Za-z0-9 _-]{1,15}$",RegexOptions.CultureInvariant);
        /// <summary>
        /// A const string, so its text is compiled into each place that reads it.
        /// </summary>
        const string SealText="This class is sealed. Reach level 50 with a hero on your account to break the seal.";
        // Class banners: cloth, lit cloth and emblem ink per class, and the 7-row pixel emblem.
        static readonly string[] ClassCloth={"2f6b3a","6b2a24","3b2a6b","6b4a1c","1d4a44","6b5a1c"};
        static readonly string[] ClassClothLit={"5fbf6e","c25a48","7a5ad6","e0a040","3fa896","e8c850"};
        static readonly string[] ClassMark={"d9ffd0","ffe0c8","e8dcff","fff0c0","a8fff0","fff6c8"};
        /// <summary>
        /// Each emblem is seven strings of seven characters that use only 'G' and '.', with six
        /// emblems in all.
        /// </summary>
        static readonly string[][] Emblems={
            new[]{"...G...","..GGG..",".G.G.G.","G..G..G","...G...","...G...","..GGG.."},
            new[]{"...G...","...G...","GGGGGGG","...G...","...G...","...G...","..GGG.."},
            new[]{"G.....G",".G...G.","..G.G..","...G...","..G.G..",".G...G.","G.....G"},
            new[]{"..GGG..",".G...G.","G..G..G","G.GGG.G","G..G..G",".G...G.","..GGG.."},
            new[]{"GGGGG..","....GG.",".....G.","....GG.","...GG..","..GG...",".GG...."},
            new[]{"..G.G..",".GGGGG.","GGGGGGG","GGGGGGG",".GGGGG.","..GGG..","...G..."}};
    }
}
