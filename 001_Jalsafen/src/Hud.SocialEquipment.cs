/*
 * Shows an inspected player's equipment inside the social panel: an identity header, a hero
 * preview, a two-by-four slot grid and a card for the selected item, with a paged details mode.
 * DrawSocialEquipment04 runs on every GUI event: it calls LayoutSocialEquipment04 to fill the
 * shared layout rects, then PrepareSocialEquipment02, which validates and copies the profile's
 * packed items into socialEquipment01 and socialPreviewEquipment01 only when a different profile
 * object arrives. The selected slot lives in socialEquipmentSlot02, and detail mode in
 * socialEquipmentDetails02. Tooltip facts are cached per item object and language flag. The public
 * Pixels properties turn the layout rects into screen rects by scaling with socialDrawScale02 and
 * offsetting by socialSafe01.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Uses the profile's display name when a profile is found for the account, and otherwise
        /// falls back to a name looked up from the id alone.
        /// </summary>
        private string SocialChroniclePerson02(int accountId)
        {
            SocialProfile profile = SocialChronicleProfile02(accountId);
            return profile == null ? SocialPersonName01(accountId) : SocialDisplayName01(profile);
        }

        /// <summary>
        /// Enum.TryParse also accepts numeric strings, so the IsDefined check is what rejects
        /// numbers outside MapId. For example, "999" parses but is not defined, so it shows the
        /// localized "Unknown region". Matching is case-sensitive because ignoreCase is false.
        /// </summary>
        private static string SocialChronicleMap02(string value)
        {
            MapId mapId;
            return !Enum.TryParse(value, false, out mapId) ||
                !Enum.IsDefined(typeof(MapId), mapId) ? Loc.T("Unknown region") : Loc.T(Regions.Meta(mapId).title);
        }

        private static string SocialChronicleDate02(long value, bool shortDate)
        {
            // Zero and negative timestamps are treated as unset and shown as a dash.
            if (value <= 0) return "—";
            // UNIX millisecond timestamps must be shown in the viewer's clock.
            try
            {
                // FromUnixTimeMilliseconds throws ArgumentOutOfRangeException for values outside
                // the DateTimeOffset range, and the catch below turns that into the same dash.
                DateTimeOffset time = DateTimeOffset.FromUnixTimeMilliseconds(value);
                time = time.ToLocalTime();
                // The short form drops the year. The format culture is picked by the Loc.Pt
                // language flag.
                return time.ToString(shortDate ? "dd MMM" : "dd MMM yyyy", Loc.Pt ? SocialDatePt02 : SocialDateEn02);
            }
            catch (ArgumentOutOfRangeException)
            {
                return "—";
            }
        }

        /// <summary>
        /// Returns the view to its overview state: leaves detail mode, selects Weapon, drops the
        /// cached facts and portrait copy, and resets the detail page. It does not touch
        /// socialEquipmentProfile01 or the item lists; PrepareSocialEquipment02 handles those.
        /// </summary>
        private void ResetSocialEquipment02()
        {
            socialEquipmentDetails02 = false;
            socialEquipmentSlot02 = Slot.Weapon;
            socialEquipmentFactItem02 = null;
            socialEquipmentFacts02 = null;
            socialDetailPage01 = 0;
            socialEquipmentPortraitSource04 = socialEquipmentPortrait04 = null;
        }

        private void PrepareSocialEquipment02(SocialProfile person)
        {
            // This is a reference comparison, so the lists are rebuilt only when a different
            // SocialProfile object is passed. Changes made inside the same object are not picked
            // up until the object is replaced.
            if (socialEquipmentProfile01 == person) return;
            ResetSocialEquipment02();
            socialEquipmentProfile01 = person;
            socialEquipment01.Clear();
            socialPreviewEquipment01 = null;
            List<CharSave.SItem> previewItems =
                new List<CharSave.SItem>(8);
            // A null equipped array or a class id outside PlayerClass leaves both lists empty.
            if (person.equipped != null &&
                Enum.IsDefined(typeof(PlayerClass), person.classId))
            {
                // The outer loop walks slot numbers 0 to 7, and the inner loop scans at most eight
                // entries for the first valid item in that slot. Later duplicates for the same
                // slot are ignored. The lists therefore end up ordered by slot number: equipped
                // entries for slots 3 and 0, in that order, produce the slot 0 item first.
                for (int slot = 0; slot < 8; slot++)
                {
                    for (int i = 0; i < Math.Min(8, person.equipped.Length); i++)
                    {
                        CharSave.SItem packed = person.equipped[i];
                        CharSave.SItem copy;
                        Item item;
                        // Only one fully legal item can represent each durable slot.
                        if (packed == null || packed.slot != slot ||
                            !TrySocialEquipmentCopy02(packed, out copy, out item))
                            continue;
                        // Both lists are appended together, so index i in previewItems and
                        // socialEquipment01 always refers to the same item.
                        previewItems.Add(copy);
                        socialEquipment01.Add(item);
                        break;
                    }
                }
            }
            // This is an empty array, not null, when nothing qualifies.
            socialPreviewEquipment01 = previewItems.ToArray();
            // The version is part of the hero stage request key, so a rebuilt set asks for a fresh
            // render.
            socialEquipmentVersion01++;
            // The default selection is the lowest occupied slot.
            if (socialEquipment01.Count > 0) socialEquipmentSlot02 = socialEquipment01[0].slot;
            socialItem01 = 0;
            socialItemData01 = null;
            socialItemLines01.Clear();
        }

        /// <summary>
        /// Rejects the item, leaving both outputs null, if any enum field is undefined, the level
        /// or tier is negative, there are more stat lines than VipGlyphPitch07, any colour channel
        /// is not finite, or any stat line is null, undefined or not finite.
        /// </summary>
        private static bool TrySocialEquipmentCopy02(CharSave.SItem source,
                                                     out CharSave.SItem copy,
                                                     out Item item)
        {
            copy = null;
            item = null;
            if (!Enum.IsDefined(typeof(Slot), source.slot) || !Enum.IsDefined(typeof(Rarity), source.rar) ||
                !Enum.IsDefined(typeof(Power), source.pow) ||
                !Enum.IsDefined(typeof(PlayerClass), source.fc) ||
                source.ilvl < 0 || source.tier < 0 ||
                (source.st != null && source.st.Length > VipGlyphPitch07) ||
                !SocialFinite02(source.r) || !SocialFinite02(source.g) ||
                !SocialFinite02(source.b) || !SocialFinite02(source.a))
                return false;
            // A null stat list is accepted; only the lines that are present are checked.
            if (source.st != null)
            {
                foreach (CharSave.SStat line in source.st)
                {
                    if (line == null || !Enum.IsDefined(typeof(Stat), line.s) || !SocialFinite02(line.v))
                        return false;
                }
            }
            try
            {
                // A JSON roundtrip makes a detached copy of the packed item.
                string json = JsonUtility.ToJson(source);
                copy = JsonUtility.FromJson<CharSave.SItem>(json);
                if (copy == null) return false;
                // The copy's eq flag is set and its sh and gr flags are cleared whatever the
                // source held, and only then is it unpacked.
                copy.eq = true; copy.sh = false; copy.gr = false;
                item = CharSave.UnpackLook(copy);
                // An unpack that yields null counts as a failure, even though copy has already
                // been assigned.
                return item != null;
            }
            catch
            {
                // Any exception from serializing or unpacking also rejects the item, with both
                // outputs reset.
                copy = null;
                item = null;
                return false;
            }
        }

        private static bool SocialFinite02(float value)
        {
            // Negative values and zero pass; only NaN and the two infinities are rejected.
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private Item SocialEquippedSlot02(Slot slot)
        {
            // This is a linear search in list order that returns the first match, or null when the
            // slot is not occupied.
            foreach (Item item in socialEquipment01) if (item != null && item.slot == slot) return item;
            return null;
        }

        /// <summary>
        /// These getters map the layout rects that LayoutSocialEquipment04 and the draw pass stored
        /// into screen pixels. Any rect cleared at the start of a draw pass reports as zero-sized.
        /// </summary>
        public Rect SocialEquipmentHeroPixels04 {
            get { return SocialEquipmentPixels04(socialEquipmentHero04); }
        }

        public Rect SocialEquipmentHeaderPixels04 {
            get { return SocialEquipmentPixels04(socialEquipmentHeader04); }
        }

        public Rect SocialEquipmentGridPixels04 {
            get { return SocialEquipmentPixels04(socialEquipmentGrid04); }
        }

        public Rect SocialEquipmentCardPixels04 {
            get { return SocialEquipmentPixels04(socialEquipmentCard04); }
        }

        public Rect SocialEquipmentSelectedIconPixels04 {
            get { return SocialEquipmentPixels04(socialEquipmentSelectedIcon04); }
        }

        public Rect SocialEquipmentDetailsPixels04 {
            get { return SocialEquipmentPixels04(socialEquipmentDetails04); }
        }

        public Rect SocialEquipmentClosePixels04 {
            get { return SocialEquipmentPixels04(socialEquipmentClose04); }
        }

        public Rect SocialEquipmentBackPixels04 {
            get { return SocialEquipmentPixels04(socialEquipmentBack04); }
        }

        public bool SocialEquipmentDetailsVisible04 { get { return socialEquipmentDetails02; } }

        /// <summary>
        /// Allocates a new array on every get, so callers can keep or change it without affecting
        /// the layout.
        /// </summary>
        public Rect[] SocialEquipmentSlotPixels04 {
            get {
                Rect[] result = new Rect[8];
                for (int i = 0; i < 8; i++)
                    result[i] = SocialEquipmentPixels04(socialEquipmentSlots04[i]);
                return result;
            }
        }

        private Rect SocialEquipmentPixels04(Rect r)
        {
            // Scales both position and size, then offsets by the safe area. For example, with
            // socialSafe01 at (100, 50), a scale of 2 and r = (10, 20, 30, 40), the result is
            // (120, 90, 60, 80).
            return new Rect(socialSafe01.position + r.position * socialDrawScale02, r.size * socialDrawScale02);
        }

        private void OpenSocialEquipment04()
        {
            // Records the current view and tab, and sets the flag, so Back can restore the hub
            // exactly.
            socialEquipmentReturn04 = socialView01;
            socialEquipmentReturnTab04 = socialTab01;
            socialEquipmentReturnSet04 = true;
            socialView01 = SocialView01.Equipment;
            // Entering always starts from the overview with the item index reset.
            socialItem01 = 0; socialEquipmentDetails02 = false;
            SocialConsume01();
        }

        private void BackSocialEquipment04()
        {
            // Detail mode is a second step within the same wardrobe. Back therefore
            // returns first to that account's equipment overview rather than leaving
            // a focused item by accident.
            if (socialEquipmentDetails02) { socialEquipmentDetails02 = false; SocialConsume01(); return; }
            // Only a recorded hub origin restores that hub and its tab. Otherwise Back goes to the
            // player card when an account id or a remote name is still set, and to the hub when neither
            // is.
            bool returnHome = socialEquipmentReturnSet04 && socialEquipmentReturn04 == SocialView01.Hub;
            socialView01 = returnHome ? SocialView01.Hub :
                socialAccount01 > 0 || !string.IsNullOrEmpty(socialRemote01) ? SocialView01.Player : SocialView01.Hub;
            // The tab is restored only on a return to the hub; the player card keeps whatever tab
            // is current.
            if (returnHome) socialTab01 = socialEquipmentReturnTab04;
            // Clears socialFrozen01 and socialConfirm01 so neither carries over into the view
            // being returned to.
            socialFrozen01 = new Rect(); socialConfirm01 = null;
            SocialConsume01();
        }

        private void LayoutSocialEquipment04(Rect panel, bool mobile)
        {
            // Dense mode applies only on mobile with a short viewport. DrawSocialEquipment04
            // recomputes it with the same rule.
            bool dense = mobile && VH < 330;
            float pad = mobile ? 16 : 18;
            float top = mobile ? 10 : 18;
            float gap = dense ? 8 : 12;
            // Horizontal padding is taken from both sides, and the top inset is also taken from
            // the bottom.
            Rect inner = new Rect(
                panel.x + pad, panel.y + top,
                panel.width - pad * 2, panel.height - top * 2);
            // The hero column gets 39% of the width that remains after the gap. For an inner width
            // of 800 and a gap of 12, heroW is 788 × 0.39 = 307.32, which leaves 480.68 for the
            // right column.
            float heroW = (inner.width - gap) * 0.39f;
            float identityH = dense ? 68 : 78;
            socialEquipmentHeader04 = new Rect(inner.x, inner.y, heroW, identityH);
            socialEquipmentHero04 = new Rect(
                inner.x, inner.y + identityH + (dense ? 4 : 8),
                heroW, inner.height - identityH - (dense ? 4 : 8));

            Rect right = new Rect(
                inner.x + heroW + gap, inner.y,
                inner.width - heroW - gap, inner.height);
            // A two-by-four inventory grid gives every item an explicit click target.
            // Slot size is capped by the available width.
            float slotSize = dense ? 56 : mobile ? 74 : TouchJoystick26;
            float innerGap = dense ? 6 : 8;
            // Caps the slot size so four slots, three gaps and UxTabsButtonH fit across the right
            // column.
            slotSize = Mathf.Min(slotSize,
                (right.width - UxTabsButtonH - 3 * innerGap) / 4);
            // The 44 floor applies after the width cap, so on a very narrow right column the grid
            // can be wider than the cap allows.
            slotSize = Mathf.Max(44, slotSize);
            socialEquipmentSlotSize04 = slotSize;
            float contentW = slotSize * 4 + innerGap * 3;
            float contentH = slotSize * 2 + innerGap;
            socialEquipmentGrid04 = new Rect(right.x, right.y, contentW, contentH);
            // The index maps to column i % 4 and row i / 4. With slotSize 74 and innerGap 8, slot
            // 5 sits at column 1, row 1, offset by 82 on both axes from the grid origin.
            for (int i = 0; i < 8; i++)
                socialEquipmentSlots04[i] = new Rect(
                    socialEquipmentGrid04.x + (i % 4) * (slotSize + innerGap),
                    right.y + (i / 4) * (slotSize + innerGap), slotSize, slotSize);

            // The card fills the rest of the right column below the grid.
            float cardY = socialEquipmentGrid04.yMax + (dense ? 6 : 10);
            socialEquipmentCard04 = new Rect(right.x, cardY, right.width, right.yMax - cardY);
            SocialBody02 = inner;
            // The footer and header options are emptied, so SocialFooterPixels02 reports a
            // zero-sized rect while this view is laid out.
            SocialFooter02 = new Rect();
            SocialHeaderOptions02 = new Rect();

            // The backdrop deck starts 8 units left of the right column and runs to 4 units short
            // of the panel's right edge, covering nearly the full panel height.
            socialEquipmentRightDeck04 = new Rect(
                right.x - 8f, panel.y + 2,
                (panel.xMax - 4) - (right.x - 8f), panel.height - 6);
        }

        private void DrawSocialEquipment04(Rect panel, bool mobile)
        {
            LayoutSocialEquipment04(panel, mobile);
            bool dense = mobile && VH < 330;
            // The details button and selected-icon rects are cleared each pass, so their Pixels
            // properties stay empty unless this pass draws them.
            socialEquipmentDetails04 = socialEquipmentSelectedIcon04 = new Rect();
            SocialProfile person = CoreSocial.Profile;
            SocialEquipmentArt04.Panel(
                socialEquipmentRightDeck04, false);
            // The loaded profile counts as the target when its id is positive and, if
            // socialAccount01 is set, the ids match. When socialAccount01 is not set,
            // socialHandle01 must be empty or equal the account ignoring case, so "abc" matches
            // "ABC".
            bool same = person != null && person.accountId > 0 &&
                        (socialAccount01 <= 0 || person.accountId == socialAccount01) &&
                        (socialAccount01 > 0 || string.IsNullOrEmpty(socialHandle01) ||
                         string.Equals(person.account, socialHandle01, StringComparison.OrdinalIgnoreCase));
            SocialEquipmentArt04.Panel(
                socialEquipmentHeader04, false);
            DrawSocialEquipmentIdentity04(
                socialEquipmentHeader04, same ? person : null, dense);
            // A mismatched profile or one without inspect permission draws only the header and a
            // message. Any items from an earlier profile are cleared, so they cannot show under
            // the wrong player.
            if (!same || !person.inspectAllowed)
            {
                // The full SocialClearEquipment01 runs only when something was loaded; otherwise
                // resetting the view state is enough.
                if (socialEquipmentProfile01 != null || socialEquipment01.Count > 0)
                    SocialClearEquipment01();
                else ResetSocialEquipment02();
                SocialEquipmentArt04.HeroBackdrop(socialEquipmentHero04);
                DrawSocialEquipmentEmpty04(same ? "This player's equipment is private." : "Loading player...", dense);
            }
            else
            {
                // This is cheap after the first pass, because PrepareSocialEquipment02 returns
                // early for the same profile object.
                PrepareSocialEquipment02(person);
                // If the remembered slot is empty in this profile, selection falls back to the
                // first listed item, which is the lowest occupied slot.
                Item selected = SocialEquippedSlot02(socialEquipmentSlot02);
                if (selected == null && socialEquipment01.Count > 0)
                {
                    selected = socialEquipment01[0];
                    socialEquipmentSlot02 = selected.slot;
                }
                DrawSocialEquipmentHero04(person, socialEquipmentHero04);
                // Detail mode needs a selection; with no items, the grid and the empty message
                // show even if the detail flag is set.
                if (socialEquipmentDetails02 && selected != null)
                    DrawSocialEquipmentDetails04(person, selected, dense);
                else
                {
                    DrawSocialEquipmentGrid04(person, selected);
                    if (selected == null)
                        DrawSocialEquipmentEmpty04("No equipped items to display.", dense);
                    else
                    {
                        // Facts are rebuilt when none are cached, the selected item object differs
                        // from the cached one, or the language flag has changed since they were
                        // built.
                        if (socialEquipmentFacts02 == null || selected != socialEquipmentFactItem02 ||
                            socialEquipmentFactsPt02 != Loc.Pt)
                        {
                            socialEquipmentFactItem02 = selected; socialEquipmentFactsPt02 = Loc.Pt;
                            // Pure factual read model: no live player is supplied.
                            socialEquipmentFacts02 = ItemTooltipData01.Build(selected, null, false);
                        }
                        DrawSocialEquipmentSelected04(person, selected, socialEquipmentCard04, dense);
                    }
                }
            }
            // One frame spans the header and hero together, from the header's top to the hero's
            // bottom.
            SocialEquipmentArt04.HeroFrame(
                new Rect(socialEquipmentHeader04.x, socialEquipmentHeader04.y,
                    socialEquipmentHeader04.width,
                    socialEquipmentHero04.yMax - socialEquipmentHeader04.y));
            Rect close = new Rect(
                panel.xMax - (mobile ? 56 : 58), panel.y + (mobile ? 8 : 12), 44, 44);
            socialEquipmentClose04 = close;
            // Close is checked before Back and returns at once, so a single click cannot trigger
            // both.
            if (SocialEquipmentContact04(close, "X")) { CloseSocial01(); return; }
            Rect back = new Rect(
                socialEquipmentHero04.x + 5f,
                socialEquipmentHero04.yMax - 49, 44, 44);
            socialEquipmentBack04 = back;
            // The Back button sits in the hero's bottom-left corner, 5 units in and 49 units up
            // from the bottom.
            if (SocialEquipmentContact04(back, "<")) BackSocialEquipment04();
        }

        private void DrawSocialEquipmentIdentity04(Rect r,
                                                   SocialProfile person, bool dense)
        {
            // Without a matching profile, only the loading text is shown in place of the portrait
            // and name.
            if (person == null)
            {
                SocialText01(new Rect(r.x + UxSdSep, r.y + 8, r.width - 24, r.height - 16),
                    "Loading player...", dense ? 17 : 20, SocialArt02.Ivory, false, false,
                    TextAnchor.MiddleLeft);
                return;
            }
            float size = dense ? 52 : 64;
            Rect portrait = new Rect(r.x + 6, r.center.y - size * 0.5f, size, size);
            SocialProfile bustProfile = person;
            // An inspect-approved profile is rendered with its equipped items.
            if (person.inspectAllowed && person.equipped != null)
            {
                // A new copy is made only when the source object changes, so the portrait pool
                // receives the same object on every frame. The copy carries only the listed fields
                // and shares the source's equipped array.
                if (socialEquipmentPortraitSource04 != person)
                {
                    socialEquipmentPortraitSource04 = person;
                    socialEquipmentPortrait04 = new SocialProfile {
                        accountId = person.accountId, charId = person.charId, account = person.account,
                        classId = person.classId, level = person.level, inspectAllowed = true,
                        inspectKnown = person.inspectKnown, equipped = person.equipped };
                }
                bustProfile = socialEquipmentPortrait04;
            }
            SocialEquipmentArt04.PortraitFrame(portrait);
            SocialDrawPortrait02(bustProfile,
                new Rect(portrait.x + 3, portrait.y + 3,
                         portrait.width - 6, portrait.height - 6), true);
            float tx = portrait.xMax + 8;
            float w = r.xMax - tx - 7;
            SocialText01(new Rect(tx, r.y + 3, w, dense ? VipGlyphSize07 : 29), SocialDisplayName01(person),
                         dense ? 18 : 22, SocialArt02.Ivory, true, false, TextAnchor.MiddleLeft);
            // The class id is clamped to 0 to 5 before the cast, so any out-of-range id still
            // yields a name.
            string pClass = Loc.T(((PlayerClass)Mathf.Clamp(person.classId, 0, 5)).ToString()) +
                            " · " + Loc.T("LV ") + person.level;
            SocialText01(new Rect(tx, r.y + (dense ? 25 : VipGlyphPitch07), w, 19), pClass,
                         13, SocialArt02.Muted, true, false, TextAnchor.MiddleLeft);
            Rect badges = new Rect(tx, r.y + (dense ? 44 : 52), w, 22);
            // Desktop and regular layouts use the full badge row; dense layouts use the compact
            // drawing below.
            if (!dense) SocialBadges02(badges, person);
            else DrawSocialEquipmentBadges04(badges, person);
        }

        private void DrawSocialEquipmentBadges04(Rect r, SocialProfile person)
        {
            // Compact vector badges keep all three states distinct in a 22 px row.
            float x = r.x;
            // Each badge that is shown advances x, so the badges that are present pack to the
            // left. A player without VIP but with a rank gets the rank badge at r.x.
            if (person.vip)
            {
                SocialArt02.Icon(
                    new Rect(x, r.y + 3, UxDeskReadPx, 16), "vip", Color.white);
                SocialText01(new Rect(x + UxPauseSessionTitle, r.y, 24, 22), "VIP", 13, SocialArt02.Gold, true, false, TextAnchor.MiddleLeft);
                x += 43;
            }
            if (person.rank > 0)
            {
                SocialArt02.Icon(new Rect(x, r.y + 4, 13, UxDeskReadPx), "rank", Color.white);
                SocialText01(new Rect(x + 16, r.y, 42, 22), "#" + person.rank, 13, SocialArt02.Ivory, true, false, TextAnchor.MiddleLeft);
                x += 59;
            }
            if (person.live)
            {
                SocialArt02.Icon(new Rect(x, r.y + 6, 8, UxSdSep), "live", Color.white);
                SocialText01(new Rect(x + 11, r.y, 33, 22), "LIVE", 13, new Color(1, .46f, .53f), true, false, TextAnchor.MiddleLeft);
            }
        }

        private void DrawSocialEquipmentHero04(SocialProfile person, Rect r)
        {
            // Persistent frame: backdrop it before the repaint-only branch.
            SocialEquipmentArt04.HeroBackdrop(r);
            // Layout and input passes stop here; the model texture is only drawn on repaint.
            if (Event.current.type != EventType.Repaint) return;
            Rect model = new Rect(r.x + 5, r.y + 3, r.width - 10, r.height - 8);
            Texture tex = null;
            // An equipped weapon switches to the rendered stage. Its key joins account id, char id
            // and list version, for example "42:7:3". The level is raised to at least 1, and the
            // size is converted to pixels with ui.
            if (SocialEquippedSlot02(Slot.Weapon) != null)
            {
                if (!socialStage01) socialStage01 =
                        gameObject.AddComponent<SocialHeroStage01>();
                tex = socialStage01.RequestEquipment(
                    person.accountId + ":" + person.charId + ":" + socialEquipmentVersion01,
                    (PlayerClass)person.classId, Mathf.Max(1, person.level),
                    socialPreviewEquipment01, Mathf.RoundToInt(model.width * ui),
                    Mathf.RoundToInt(model.height * ui));
            }
            else
            {
                // Without a weapon, the stage is hidden and a portrait is used only if the
                // appearance decodes; the decoded look itself is not used further.
                if (socialStage01) socialStage01.Hide();
                GearLook look;
                if (ReferenceAppearance.TryDecode(1, person.appearance, (PlayerClass)person.classId, out look))
                    tex = SocialPortrait02(person, model, false);
            }
            // Unity's object bool conversion is false for a null or destroyed texture, which leads
            // to the fallback text.
            if (tex)
            {
                GUI.DrawTexture(model, tex, ScaleMode.ScaleToFit, true);
                return;
            }
            SocialText01(new Rect(r.x + 10, r.center.y - 22, r.width - 20, 44),
                "Preview unavailable.", 13, SocialArt02.Muted, false, false, TextAnchor.MiddleCenter);
        }

        private void DrawSocialEquipmentGrid04(SocialProfile person, Item selected)
        {
            for (int si = 0; si < 8; si++)
            {
                // Grid position si is cast straight to Slot, so position and slot number are tied
                // together for all eight cells.
                Slot slot = (Slot)si;
                Item item = SocialEquippedSlot02(slot);
                Rect r = socialEquipmentSlots04[si];
                bool active = selected != null && selected.slot == slot;
                // The hover highlight shows only while socialRelease01 is false and the mouse is
                // inside the cell.
                SocialEquipmentArt04.Slot(
                    r, active, !socialRelease01 && r.Contains(mouse) ? .7f : 0f);
                if (Event.current.type == EventType.Repaint)
                {
                    // No separate slot-name rendering: the item artwork or the
                    // empty slot emblem identifies the location instead.
                    Rect icon = new Rect(r.x + 6, r.y + 6, r.width - UxSdSep, r.height - UxSdSep);
                    DrawSocialEquipmentIcon04(person, item, slot, icon);
                }
                // Only occupied cells respond to clicks. Clearing the fact item forces a rebuild,
                // and the detail page resets for the new item.
                if (item != null && SocialCardHit02(r))
                {
                    socialEquipmentSlot02 = slot; socialEquipmentFactItem02 = null; socialDetailPage01 = 0;
                    socialItem01 = socialEquipment01.IndexOf(item); SocialConsume01();
                }
            }
        }

        private void DrawSocialEquipmentIcon04(SocialProfile person, Item item, Slot slot, Rect r)
        {
            if (Event.current.type != EventType.Repaint) return;
            // Empty slots are drawn at 30% alpha. The prior GUI colour is restored afterwards, so
            // the tint does not leak into later drawing.
            Color prior = GUI.color; if (item == null) GUI.color = prior * new Color(1, 1, 1, .30f);
            // Use the inventory card renderer.
            GUI.DrawTexture(r, SocialEquipmentInventoryIcon04(item, slot, (PlayerClass)person.classId),
                ScaleMode.ScaleToFit, true);
            GUI.color = prior;
        }

        // Icons.Item draws occupied slots and Icons.Slot draws empty slots.
        private static Texture2D SocialEquipmentInventoryIcon04(Item item, Slot slot, PlayerClass ownerClass)
        {
            // Items usable by any class are drawn with the owner's class; others use their own
            // forClass.
            return item == null ? Icons.Slot(slot) :
                Icons.Item(item, item.anyClass ? ownerClass : item.forClass);
        }

        private void DrawSocialEquipmentSelected04(SocialProfile person, Item item, Rect r, bool dense)
        {
            SocialEquipmentArt04.Panel(r, true);
            // Facts are non-null here because DrawSocialEquipment04 builds them before calling
            // this method.
            ItemTooltipData01 facts = socialEquipmentFacts02;
            float pad = dense ? 10 : 12;
            float titleH = dense ? VipGlyphSize07 : SocialDesktopBoard02 ? 34 : 30;
            float typeH = dense ? 18 : 20;
            SocialText01(new Rect(r.x + pad, r.y + 3, r.width - pad * 2, titleH), facts.Name,
                         dense ? 17 : SocialDesktopBoard02 ? 22 : 20, item.Color,
                         false, false, TextAnchor.MiddleLeft);
            SocialText01(new Rect(r.x + pad, r.y + titleH + 3, r.width - pad * 2, typeH),
                         Loc.T(facts.Rarity) + " · " + Loc.T("Lv. ") + item.ilvl,
                         13, SocialArt02.Muted, true, false, TextAnchor.MiddleLeft);

            float iconTop = r.y + titleH + typeH + 5f;
            float iconAvailable = r.yMax - iconTop - (dense ? 6 : pad);
            // Non-dense layouts cap the icon at 112 or 92 units but shrink it to the height
            // available.
            float iconSize = dense ? UxSdBar : Mathf.Min(SocialDesktopBoard02 ? 112 : 92, iconAvailable);
            Rect icon = new Rect(r.x + pad, iconTop + (iconAvailable - iconSize) * .5f,
                                 iconSize, iconSize);
            socialEquipmentSelectedIcon04 = icon;
            DrawSocialEquipmentIcon04(person, item, item.slot, icon);

            float metricX = icon.xMax + (dense ? 8 : 12);
            // Dense layouts fix the metric column at 92 units; otherwise it takes 39% of the width
            // left after the icon and three paddings, never less than 104.
            float metricW = dense ? 92 : Mathf.Max(104, (r.width - iconSize - pad * 3) * .39f);
            Rect metric = new Rect(metricX, iconTop, metricW, iconAvailable);
            float topLabelH = dense ? 18 : 22;
            float valueH = dense ? 30 : SocialDesktopBoard02 ? 48 : 40;
            // Centres the label and value pair vertically in the icon band, clamped so it never
            // starts above iconTop.
            float focusY = iconTop + Mathf.Max(0, (iconAvailable - topLabelH - valueH) * .5f);
            SocialText01(new Rect(metric.x, focusY, metric.width, topLabelH),
                         facts.PrimaryLabel, 13, SocialArt02.Ivory, false, false,
                         TextAnchor.MiddleLeft);
            // Keep the total as a separate, comfortably sized read.
            SocialText01(new Rect(metric.x, focusY + topLabelH, metric.width, valueH),
                         facts.PrimaryValue, dense ? 22 : (SocialDesktopBoard02 ? 36 : 28),
                         SocialArt02.Ivory, false, false, TextAnchor.MiddleLeft);

            float statsX = metric.xMax + (dense ? 8 : 12);
            float statsW = r.xMax - pad - statsX;
            Rect detailButton = new Rect(r.xMax - pad - (dense ? 136 : 154),
                                         r.yMax - (dense ? 6 : pad) - 44, dense ? 136 : 154, 44);
            socialEquipmentDetails04 = detailButton;
            int budget = dense ? 1 : 3;
            float rowH = dense ? 20 : SocialDesktopBoard02 ? 22 : 18;
            float statY = iconTop;
            // Shows the fewest of the available rows, the budget (1 when dense, 3 otherwise) and
            // the rows that fit above the Details button. For example, with iconTop 200, button.y
            // 260 and rowH 18, floor(58 / 18) = 3 rows fit, so two available rows show both.
            int fit = Math.Min(facts.Rows.Count, Math.Min(budget, Math.Max(0, Mathf.FloorToInt((detailButton.y - iconTop - 2) / rowH))));
            for (int i = 0; i < fit; i++)
            {
                ItemTooltipData01.Row row = facts.Rows[i];
                // Give the label column the full remaining width.
                ItemTooltipArt01.StatIcon(new Rect(statsX, statY + 3, 14, 14), row.Stat, 1f);
                SocialText01(new Rect(statsX + 19, statY, statsW - 19, rowH),
                             row.ShortText, SocialDesktopBoard02 ? 14 : 13, SocialArt02.Ivory,
                             false, false, TextAnchor.MiddleLeft);
                statY += rowH;
            }
            // Opening details starts from the first page.
            if (SocialEquipmentContact04(detailButton, "Details", "journal", true))
            {
                socialEquipmentDetails02 = true; socialDetailPage01 = 0; SocialConsume01();
            }
        }

        private void DrawSocialEquipmentDetails04(SocialProfile person, Item item, bool dense)
        {
            // The details card reuses the card's width but starts at the grid's top, covering the
            // grid as well.
            Rect card = new Rect(socialEquipmentCard04.x, socialEquipmentGrid04.y,
                                 socialEquipmentCard04.width, socialEquipmentCard04.yMax - socialEquipmentGrid04.y);
            SocialEquipmentArt04.Panel(card, true);
            float pad = dense ? 10 : 14;
            SocialText01(new Rect(card.x + pad, card.y + 5, card.width - pad * 2, UxHdAccount), item.name,
                         SocialDesktopBoard02 ? 20 : 18, item.Color, false, false, TextAnchor.MiddleLeft);
            SocialText01(new Rect(card.x + pad, card.y + 36, card.width - pad * 2, 20),
                         Loc.T(item.rarity.ToString()) + " · " + Loc.T("Lv. ") + item.ilvl,
                         13, SocialArt02.Muted, true, false, TextAnchor.MiddleLeft);
            SocialEquipmentArt04.Divider(
                new Rect(card.x + pad, card.y + 59, card.width - pad * 2, 1));
            SocialItemLines01(item, card.width - pad * 2);
            float rowH = SocialDesktopBoard02 ? 22 : 19;
            // Rows per page take what remains after 116 units of heading and footer, with at least
            // one row.
            int rows = Mathf.Max(1, Mathf.FloorToInt((card.height - 116) / rowH));
            // The page is passed through SocialClientState.Page with the line count and rows per
            // page, and the returned value is stored.
            socialDetailPage01 = SocialClientState.Page(socialDetailPage01, socialItemLines01.Count,
                rows);
            for (int i = 0; i < rows; i++)
            {
                int line = socialDetailPage01 * rows + i;
                if (line >= socialItemLines01.Count) break;
                SocialText01(new Rect(card.x + pad, card.y + UxSdBar + i * rowH,
                                      card.width - pad * 2, rowH), socialItemLines01[line],
                             13, SocialArt02.Ivory, true, false, TextAnchor.MiddleLeft);
            }
            Rect foot = new Rect(card.x + pad, card.yMax - MobileTouch, card.width - pad * 2, 44);
            // Summary returns to the overview card without changing the selection.
            if (SocialEquipmentContact04(new Rect(foot.x, foot.y, 108, 44), "Summary"))
            { socialEquipmentDetails02 = false; SocialConsume01(); }
            // The previous-page button is disabled on the first page, and the next-page button is
            // enabled only while another page remains.
            if (SocialEquipmentContact04(new Rect(foot.xMax - 148, foot.y, 44, 44), "<", null,
                                          false, socialDetailPage01 > 0)) socialDetailPage01--;
            SocialText01(new Rect(foot.xMax - 102, foot.y, UxCdBar, 44),
                         (socialDetailPage01 + 1) + " / " +
                         SocialClientState.PageCount(socialItemLines01.Count, rows),
                         13, SocialArt02.Muted, true, false, TextAnchor.MiddleCenter);
            if (SocialEquipmentContact04(new Rect(foot.xMax - 44, foot.y, 44, 44), ">", null, false,
                socialDetailPage01 + 1 < SocialClientState.PageCount(socialItemLines01.Count, rows)))
                socialDetailPage01++;
        }

        private void DrawSocialEquipmentEmpty04(string message, bool dense)
        {
            // The message panel covers the grid area as well as the card, matching the details
            // card's extent.
            Rect r = new Rect(socialEquipmentCard04.x, socialEquipmentGrid04.y,
                              socialEquipmentCard04.width, socialEquipmentCard04.yMax - socialEquipmentGrid04.y);
            SocialEquipmentArt04.Panel(r, false);
            float icon = dense ? 60 : 92;
            SocialArt02.Icon(new Rect(r.center.x - icon * .5f, r.center.y - icon * .5f - 20, icon, icon),
                             "privacy", Color.white);
            SocialText01(new Rect(r.x + UxSdSep, r.yMax - UxSdBar, r.width - 24, UxTabsButtonH),
                         message, UxDeskReadPx, SocialArt02.Muted, false, false, TextAnchor.MiddleCenter);
        }

        /// <summary>
        /// Draws a button and returns true only when it is enabled and hit. The label "X" draws a
        /// close icon instead of text, and an icon name moves the text 38 units to the right.
        /// </summary>
        private bool SocialEquipmentContact04(Rect r, string label, string icon = null,
                                              bool selected = false, bool enabled = true)
        {
            SocialEquipmentArt04.Button(r, selected && enabled);
            if (!string.IsNullOrEmpty(icon))
                SocialArt02.Icon(new Rect(r.x + 8, r.center.y - UxSdSep, 24, 24),
                                 icon, enabled ? Color.white : SocialArt02.Muted);
            float textX = string.IsNullOrEmpty(icon) ? 5 : 38;
            if (label == "X")
                SocialArt02.Icon(new Rect(r.x + 9, r.y + 9, r.width - UxPauseSessionTitle, r.height - UxPauseSessionTitle),
                                 "close", SocialArt02.Ivory);
            else
                SocialText01(new Rect(r.x + textX, r.y + 2, r.width - textX - 5, r.height - 4),
                             label, 14, enabled ? SocialArt02.Ivory : SocialArt02.Muted,
                             false, false, TextAnchor.MiddleCenter);
            return enabled && SocialCardHit02(r);
        }

        /// <summary>
        /// Assigned by LayoutSocialEquipment04 and read through the pixel properties below.
        /// </summary>
        private Rect SocialBody02 { get; set; }

        private Rect SocialFooter02 { get; set; }

        private Rect SocialHeaderOptions02 { get; set; }

        /// <summary>
        /// Uses the same mapping as SocialEquipmentPixels04: scale by socialDrawScale02, then
        /// offset by socialSafe01.
        /// </summary>
        public Rect SocialBodyPixels02 {
            get {
                return new Rect(socialSafe01.position + SocialBody02.position * socialDrawScale02, SocialBody02.size * socialDrawScale02);
            }
        }

        public Rect SocialFooterPixels02 {
            get {
                return new Rect(socialSafe01.position + SocialFooter02.position * socialDrawScale02, SocialFooter02.size * socialDrawScale02);
            }
        }

        public int SocialPortraitCount02 {
            // Reports 0 until the first portrait request creates the pool.
            get { return socialPortraitPool02 ? socialPortraitPool02.Count : 0; }
        }

        private Texture SocialPortrait02(SocialProfile profile, Rect r, bool bust = true)
        {
            // Returns null outside repaint or for a null profile. Callers treat that as no texture
            // and draw a fallback.
            if (Event.current.type != EventType.Repaint || profile == null) return null;
            // The pool component is added lazily, on the first repaint that needs a portrait.
            if (!socialPortraitPool02) socialPortraitPool02 = gameObject.AddComponent<SocialPortraitPool02>();
            return socialPortraitPool02.Request(profile, r, bust, ui);
        }

        private void SocialDrawPortrait02(SocialProfile profile, Rect r, bool bust = true)
        {
            // Without a texture, a muted friend icon is centred in the rect, sized to at most 48
            // units or 48% of the height.
            Texture portrait = SocialPortrait02(profile, r, bust);
            if (portrait) GUI.DrawTexture(r, portrait, ScaleMode.ScaleToFit, true);
            else SocialArt02.Icon(new Rect(r.center - Vector2.one * Mathf.Min(24, r.height * .24f),
                                           Vector2.one * Mathf.Min(MobileTouch, r.height * .48f)),
                                  "friend", SocialArt02.Muted);
            // Season cosmetics are drawn only for bust portraits and only on repaint.
            if (bust && Event.current.type == EventType.Repaint)
            {
                SeasonProfileCosmetics.Decor cosmetic = SeasonProfileCosmetics.ForProfile(profile);
                SeasonProfileCosmetics.DrawFrame(r, cosmetic.frame);
                SeasonProfileCosmetics.DrawProfileMarks(r, cosmetic);
            }
        }
    }
}
