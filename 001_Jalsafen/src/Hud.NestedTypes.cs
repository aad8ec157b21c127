/*
 * Declares the nested data types, enums and small static helpers that the partial Hud class uses
 * for drawing, layout measurement, caching and art loading. The helpers take their working state
 * as a struct passed by ref: IconInk for pixel plotting, FadeInk for alpha fading, TabRow for tab
 * measurement and LootLogSize for loot-entry height. TabRow is filled through repeated AddTab
 * calls before TabsWidth measures it. Gate03Art and Gate24Art load their textures from Resources
 * on the first read of Ready and then reuse the cached references.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        // Plots one opaque pixel into a 48x48 icon buffer; coordinates
        // outside the buffer are ignored.
        static void PlotIcon(int x, int y, Color c, ref IconInk a)
        {
            // The 48 bound is fixed, so the px and cover arrays must hold at least 48*48 entries,
            // indexed row-major: (3, 2) lands at 2*48+3 = 99.
            if (x < 0 || y < 0 || x >= 48 || y >= 48) return;
            // Alpha is forced to 1 before storing, so a plotted pixel is always fully opaque
            // whatever alpha the caller passed. The cover flag records that the pixel was written,
            // separately from its colour.
            c.a = 1f; a.px[y * 48 + x] = c; a.cover[y * 48 + x] = true;
        }

        // Scales a colour's alpha by the current fade and a multiplier.
        static Color Faded(Color c, float m, ref FadeInk a)
        {
            // The result is not clamped: with c.a 0.8, fade 0.5 and m 2 the alpha is 0.8, but m 4
            // gives 1.6.
            return new Color(c.r, c.g, c.b, c.a * a.a * m);
        }

        /// <summary>
        /// Appends one entry to each of the four parallel lists, so the same index identifies a
        /// tab's label, kind, id and ok flag. All four lists must already exist and must only be
        /// grown together through this method.
        /// </summary>
        static void AddTab(string l, UxDraw.Kind k, int id, bool ok, ref TabRow a)
        {
            a.labels.Add(l); a.kinds.Add(k); a.ids.Add(id); a.oks.Add(ok);
        }

        /// <summary>
        /// Writes each tab's width into a.ws and returns the row total, adding the gap bg only
        /// between tabs and never before the first. a.ws must have at least labels.Count slots.
        /// Each width is the label's display width at px plus UxPauseSessionTitle, rounded up and
        /// raised to at least UxTabsButtonH. Three tabs of 80, 90 and 100 with bg 4 give 80 + 94 +
        /// 104 = 278. With no labels the result is 0.
        /// </summary>
        static float TabsWidth(float px, ref TabRow a)
        {
            float t = 0;
            for (int i = 0; i < a.labels.Count; i++) { a.ws[i] = Mathf.Max(UxTabsButtonH, Mathf.Ceil(UxFont.DisplayWidth(a.labels[i], px) + UxPauseSessionTitle)); t += a.ws[i] + (i > 0 ? a.bg : 0f); }
            return t;
        }

        // One Loot-log entry's measured height: pad + head + the row
        // block's inset above/below and its rows at rowH apiece + drop
        // header + shown drops + the tip block + the account strip +
        // bottom pad.
        static float LootEntryHeight(int rows, int dShown, ref LootLogSize a)
        {
            // The drop block is added only when a.drops > 0, and it reserves one extra line
            // whenever fewer drops are shown than exist. With drops 5 and dShown 3 that term is (3
            // + 1) * line, but with dShown 5 it is 5 * line.
            return a.pad + a.headH + 6f + rows * a.rowH + 4f + a.line
                + (a.drops > 0 ? 6f + a.line + (dShown + (dShown < a.drops ? 1 : 0)) * a.line : 0f)
                + 8f + a.tipH + 8f + UxHdAccount + a.pad;
        }

        /// <summary>
        /// px and cover are parallel buffers written by PlotIcon. px holds Color32, so the float
        /// Color that PlotIcon stores is converted on assignment.
        /// </summary>
        struct IconInk { public Color32[] px; public bool[] cover; }
        struct FadeInk { public float a; }
        /// <summary>
        /// labels, kinds, ids and oks are filled in step by AddTab. ws receives the per-tab widths
        /// computed by TabsWidth, and bg is the gap placed between neighbouring tabs.
        /// </summary>
        struct TabRow
        {
            public List<string> labels;
            public List<UxDraw.Kind> kinds;
            public List<int> ids;
            public List<bool> oks;
            public float[] ws;
            public float bg;
        }
        /// <summary>
        /// Supplies the spacing inputs for LootEntryHeight. drops is the total drop count, compared
        /// there against the number actually shown.
        /// </summary>
        struct LootLogSize { public float pad, headH, rowH, line; public int drops; public float tipH; }

        class FloatText
        {
            public Vector3 pos; public string text; public Color color;
            public float t, life, scale; public Vector2 drift; public bool crit;
            public bool number, hurt, speech; public float value, bump;
            public int hits;
        }

        class LogLine { public string text; public Color color; public float t; }
        /// <summary>
        /// Serializable lets Unity's serializer fill these plain float fields. ToRect then turns
        /// them into a Rect.
        /// </summary>
        [Serializable]
        struct Aw27AtlasRect
        {
            public float x, y, width, height;
            public Rect ToRect() { return new Rect(x, y, width, height); }
        }
        [Serializable]
        sealed class Aw27AtlasSpec
        {
            public Aw27AtlasRect titlePt, titleEn, button, ribbon, price, close;
            public string displayNamePt, displayNameEn;
        }
        class Chat09BubbleCached
        {
            public string text;
            public ChatText09.Layout layout;
            public float width, height, used;
        }
        class Chat09Cached
        {
            public string raw, name, locale, text;
            public bool vip, system;
            public float width;
            public int size;
            public ChatText09.Layout layout, one, two;
        }
        struct Chat09BubbleContext
        {
            public object font;
            public int size, maxLines, locale;
            public float width, pad, lineHeight, density;
            /// <summary>
            /// Two contexts match only when all eight fields are equal. font is compared by
            /// reference because it is typed as object, and the float fields use exact equality, so
            /// any tiny difference in width or density counts as a change.
            /// </summary>
            public bool Same(Chat09BubbleContext other)
            {
                return font == other.font && size == other.size &&
                    maxLines == other.maxLines && locale == other.locale &&
                    width == other.width && pad == other.pad &&
                    lineHeight == other.lineHeight && density == other.density;
            }
        }
        /// <summary>
        /// The first read of Ready sets tried and loads every texture once. Later reads only
        /// re-check the cached references, so a texture missing at that first attempt is never
        /// loaded again. Ready is true only when all seven textures are present, and the fields
        /// stay null until Ready has been read.
        /// </summary>
        static class Gate03Art
        {
            internal static Texture2D scenery, logo, panel, input, primary, google, guest;
            static bool tried;
            internal static bool Ready
            {
                get
                {
                    if (!tried)
                    {
                        tried = true;
                        // When Gate24Art is ready, its scenery texture is reused instead of
                        // loading this screen's own scenery asset.
                        scenery = Gate24Art.Ready ? Gate24Art.scenery : Load("scenery"); logo = Load("logo");
                        panel = Load("panel"); input = Load("input");
                        primary = Load("primary"); google = Load("google"); guest = Load("guest");
                    }
                    return scenery && logo && panel && input && primary && google && guest;
                }
            }
            static Texture2D Load(string name)
            {
                // Resources.Load resolves the name relative to a Resources folder. It returns null
                // when no Texture2D exists at that path, which makes Ready report false.
                return Resources.Load<Texture2D>("JalsafenArt/Login03/" + name);
            }
        }
        sealed class Gate03Motion { internal float hover, press, flash = -9f, time; internal int frame = -1; }
        static class IC
        {
            /// <summary>
            /// Each colour is parsed from a hex string by Art.Hex and converted to linear space.
            /// Because the fields are static readonly, this conversion runs once, when the class is
            /// first used.
            /// </summary>
            static Color L(string h) { return Art.Hex(h).linear; }
            public static readonly Color shade = L("04060b"), panel = L("0f1626"), header = L("131c31"), section = L("111a2c"), slot = L("0a101c"),
                slotEdge = L("2b3753"), slotHover = L(""), slate = L("3a4866"), slateHi = L("55668c"), frameIn = L("1a2338"), card = L("0c1220"),
                gold = L("c9a45b"), goldDark = L("5e4826"), goldHi = L("f3d995"), violet = L(""), violetHi = L(""), violetDark = L(""),
                text = L("e8ebf4"), label = L(""), dim = L("7a849e"), good = L("6ff08f"), bad = L("ff7070");
        }
        class ClassicItemTooltipData
        {
            public Item Item;
            public string SlotName;
            public List<KeyValuePair<string, Color>> Lines;
            public Dictionary<int, KeyValuePair<string, Color>> Deltas;
            public Dictionary<int, float> Quality;
            public float[] Heights;
            public float Width, ContentHeight;
            public int WrapIndex;
            public bool Mobile;
        }
        /// <summary>
        /// Uses the same load-once pattern as Gate03Art, but for a single texture. Gate03Art reads
        /// Ready here before it falls back to its own scenery asset.
        /// </summary>
        static class Gate24Art
        {
            internal static Texture2D scenery;
            static bool tried;
            internal static bool Ready
            {
                get
                {
                    if (!tried)
                    {
                        tried = true;
                        scenery = Resources.Load<Texture2D>("JalsafenArt/LoginGarden24/scenery");
                    }
                    return scenery;
                }
            }
        }
        sealed class PlateTex16 { public Texture2D tex; public int w, h, rgb, style, well, used; }
        class Notice10
        {
            public string title, sub, sound;
            public Color color;
            public float volume;
            public int region = -1;
        }
        class PipSpeechLayout09
        {
            public float width, height, pad, header, gap, lineHeight, tail, badgeWidth;
            public float textX, textY, nameX, headerY, portrait, lift, overhang;
            public float vectorScale, inkHeight, nameInkHeight, nameInkWidth;
            public float nameWidth, bodyOffset, nameOffset, horizontalInset;
            public float nativeBaseHeight;
            public string[] lines, prefixes;
            public string[][] prefixLines;
            public string sender;
            public bool clipped, card;
            public float[][] prefixExtraHeight;
            public int windowRows, pageCount;
            public float[] pageInkHeights, pageBodyOffsets, pageTextYs;
        }
        struct PipInkMetrics10
        {
            public float top, bottom, ascent;
            /// <summary>
            /// Derived from top minus bottom: top 12 and bottom -3 give a height of 15.
            /// </summary>
            public float height { get { return top - bottom; } }
        }
        struct PipSpeechPose10
        {
            public Rect body, portrait, bounds, tailBounds;
            public Vector2 tip, tailOrigin;
            public int turns;
            public bool mirror;
            public PipSpeechVector10.Raster tail;
        }
        struct Card16
        {
            public Rect r, well;
            public int k, wellL, style, region;
            public string glyph;
            public Color accent, emblemAccent;
            public float t, alpha, reveal, emblem, textX;
        }
        struct Chat09Row { public Net.ChatLine source; public string text, original; }
        struct Chip { public string key, glyph, name, desc; public float t; public Color c; public bool bad, aura; }
        enum InventoryTab { Equipment, Skins, Portrait }
        enum NpcFadePhase { Hidden, Entering, Visible, Leaving }
        enum NpcFadeTarget { None, Close, Services }
        enum PassMissionScope { Daily, Weekly, Season }
        enum PassMobileDetailAction { None, Claim, UseBoost, Missions, Collection, Wardrobe, Checkout }
        enum PassTab { Rewards, Missions, Sets, Shop }
        public struct PushTextCheck { public Rect pixels; public string text; public float css; public bool title, clipped; }
        public struct SocialInviteNoticeTextProbe07 { public string role, text, fullText; public Rect pixels; public float fontCss; public bool fits; }
        public struct SocialPartyChromeProbe04 { public string role, label; public Rect pixels, labelPixels; public TextAnchor alignment; public float fontCss; }
        enum SocialPartyCommand03 { None, LootMode, Leader }
        public struct SocialPartyHudProbe06 { public string role, text; public Rect pixels, labelPixels; public float fontCss; }
        enum SocialPartyNotice03 { None, GroupChanged, RequestFailed, RulesApplied, LeaderTransferred }
        struct SocialPartyRequest03
        {
            public SocialPartyCommand03 command;
            public string partyId, lootMode;
            public long partyRevision, lootPolicyRevision;
            public int targetAccountId;
        }
        enum SocialPartySheet03 { None, Rules, Member, Transfer }
        public struct SocialTextProbe01 { public Rect pixels; public string text; public float cssSize; public bool fits; }
        class SocialChronicleEntry02
        {
            public string id, kind, map, title;
            public int accountId, tier;
            public long at;
        }
        enum SocialView01 { Player, Hub, Equipment, Bond, More, Privacy, Report, Chat }
        class SocialListRow01
        {
            public string name, detail, op, reject, entity, label;
            public int accountId;
        }
        struct SpellbookLayout27
        {
            public bool compact, clear;
            public float cell, gap, groupGap, rowGap, cx, y, x0, width, freeLeft, freeRight;
        }
        struct Tip01Block { public int Kind, Index; public float Y, Height; public string Text; }
        /// <summary>
        /// Signature is stored alongside the built tooltip data so that a cached entry can be
        /// matched against a newly computed signature.
        /// </summary>
        struct Tip01Cached { public int Signature; public ItemTooltipData01 Data; }
        public struct Tooltip01TextRecord { public Rect Rect; public string Role, Text; public int FontSize; }
        enum TouchEditAction26 { None, Save, Cancel, ResetAll, ConfirmReset, DismissReset, Previous, Next, Smaller, Larger, ResetSelected, HideTools, ShowTools }
        struct TouchEditContact26 { public int id; public Vector2 screen; public bool began, ended, canceled, held; }
        struct TouchEditControl26 { public int id; public Vector2 center; public float radius; public int slot; public bool customized; }
        enum TouchEditGesture26 { None, Tap, Move, Slider }
        struct TrialLayout26
        {
            public Rect panel, leave, indicator, title, subtitle, progress, action;
            public string titleText, subtitleText, progressText, actionText;
            public GUIStyle titleStyle, bodyStyle, actionStyle;
            public float density;
            public bool compactTitle, valid;
        }
        class UxChatLayout
        {
            public string text, name; public bool vip, system; public float width; public int size, loc;
            public string[] rows; public int prefix; public string head, tail; public float headW;
        }
        class UxChatBubbleLayout
        {
            public string[] rows; public float width; public int size, loc; public float used;
        }
        /// <summary>
        /// Used as a dictionary key for cached VIP line layouts. It implements IEquatable so
        /// lookups compare keys without boxing.
        /// </summary>
        struct UxVipLinesKey : IEquatable<UxVipLinesKey>
        {
            public string Label;
            public bool Pt;
            public int Width, Height;
            public int Phys;
            /// <summary>
            /// Label is compared by reference through the object casts, so two equal strings held
            /// in different instances count as different keys, while the other four fields are
            /// compared by value.
            /// </summary>
            public bool Equals(UxVipLinesKey o)
            { return ((object)Label == (object)o.Label) && Pt == o.Pt && Width == o.Width
                && Height == o.Height && Phys == o.Phys; }
            public override bool Equals(object obj)
            { return obj is UxVipLinesKey && Equals((UxVipLinesKey)obj); }
            /// <summary>
            /// Combines the label's content hash with Width, Height and Phys using multiplier 31,
            /// then doubles the result and adds 1 when Pt is set. Keys that are equal under Equals
            /// share the same label reference, so they always produce the same hash.
            /// </summary>
            public override int GetHashCode()
            { return (((((Label == null ? 0 : Label.GetHashCode()) * 31 + Width) * 31 + Height) * 31 + Phys) * 2 + (Pt ? 1 : 0)); }
        }
        enum UxCardGear { Loading, Private, Ready }
        struct UxCdGrid { public Rect Content, Bar, Body, Frame, Roster, Center, Card; }
        struct UxChatRow { public UxChatLayout layout; public int index; public Net.ChatLine line; public SocialChat group; }
        struct UxClassAccess { public bool Locked, Premium, Unowned, Guest, Store, ReaperSignIn, AwakenedStore, Trial; }
        struct UxClassGrid
        {
            public Rect Content, Bar, Body, Frame, Roster, Center, Card;
            public bool Compact, List;
            public float Vm, Gap;
        }
        struct UxGateField { public string Id, Label, Icon; public MobileText.Kind Kind; public int Max; }
        struct UxGateState
        {
            public string Title, Status, Primary, Short, Secondary, Back;
            public bool Bad, Can, SecondaryOn, GoogleOnly;
        }
        struct UxHeroGrid { public Rect Content, Bar, Body, Frame; public bool Compact; public float Vm, Gap, Col; }
        struct UxJSurf { public Rect Content, Frame; public bool Desk, Compact; }
        struct UxPauseFrame
        {
            public Rect Panel, Bar, Hero, Rows, Session, Footer, Close, CloseHit, Portrait;
            public bool Desk, Merged, Info, Tight;
            public int SessionMode, PerPage, Pages;
            public float RowH, GroupGap, Gap;
        }
        struct UxPnSurf { public Rect Content, Frame; public bool Desk, Compact; }
        enum UxSetCtl { None, Toggle, Slider, Segments, Stepper, Button, Preview, Stats, Field }
        struct UxSetSpec { public UxSetCtl Ctl; public string Title, Desc, Desc2, Label, Tag, Icon; public string[] Options; public Color TitleInk, DescInk, Desc2Ink, TagInk; public int Index, TagKind; public float Value, Max; public bool On, Enabled, Wide, CardTap, Primary; }
        struct UxSocM
        {
            public bool Desk, Compact;
            public float Gap, Pad, BtnH, SegH, RowMin, Bracket, TitlePx, LabelPx, SegPx, IconT, RowGap;
            public int Body, Lead, Small, Name;
        }
        struct UxVipOffer
        {
            public string Title, Price, Suffix, Label, Kind;
            public string[] Terms;
            public bool Active, SignIn, Awakened, Dim;
            public Color? Tone;
        }
        struct UxVtAuraAction { public string Label; public bool Toggle, Enabled, Equipped, Store, Refresh; }
        struct UxVtPerk { public int Group; public string Icon, Title, Lead, Detail; }

        struct VipMobileIapState06
        { internal bool platform, classCanBuy, passCanBuy, classRetry, passRetry, canRestore, busy; internal string classPrice, passPrice, message; }
        enum VipMobileSheet06 { None, Product, Journey, Expiry, AuraRules, AuraEvolution }
        struct VipPlanOffer { public string Price, Status; public int Savings; }
    }
}
