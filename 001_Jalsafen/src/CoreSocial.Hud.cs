/*
 * Draws and drives the party-rules and privacy parts of the social panel as immediate-mode GUI
 * code that runs on every GUI event. Opening a party sheet captures the session, map, party id and
 * revisions. A selection builds a request, MarkSocialPartyPending03 records it once CoreSocial is
 * busy, and ObserveSocialPartyUI03 later checks the server state against it to pick a notice. The
 * privacy code shows either four preference switches or a paged list of blocked or muted players.
 * A toggle, unblock or unmute stores what was sent, and ObserveSocialPrivacy02 confirms it after
 * CoreSocial stops being busy.
 */
using System;
using UnityEngine;
using static Jalsafen.SocialPrivacy02;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Builds a 1x64 vertical alpha gradient once, caches it in partyRuleFade06 and stretches
        /// it over r, only during Repaint.
        /// </summary>
        void PartyRuleFade06(Rect r)
        {
            // Layout and input events skip both the texture build and the draw, because only
            // Repaint actually paints.
            if (Event.current.type != EventType.Repaint) return;
            if (!partyRuleFade06)
            {
                var pixels = new Color[64]; var c = Art.Hex("020d1d");
                // Alpha is (1 - i/63) * 2.5 clamped to 0..1. Rows 0 to 37 stay opaque (i = 37
                // gives 1.03), i = 50 gives about .52, and i = 63 gives 0. SetPixels fills from
                // the bottom row up, so the lower part of the rect is solid and it fades out
                // toward the top.
                for (var i = 0; i < 64; i += 1) { c.a = Mathf.Clamp01((1f - i / 63f) * 2.5f); pixels[i] = c; }
                partyRuleFade06 = new Texture2D(1, 64, TextureFormat.RGBA32, false)
                { name = "Party rules / artwork fade", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
                // Apply(false, true) builds no mipmaps and drops the CPU-side copy, so the pixels
                // cannot be read or changed again. HideAndDontSave keeps the texture out of saved
                // scenes.
                partyRuleFade06.SetPixels(pixels); partyRuleFade06.Apply(false, true);
            }
            GUI.DrawTexture(r, partyRuleFade06);
        }
        /// <summary>
        /// Draws one rule button and returns true only for the single event that carries a valid
        /// left click inside it. It advances a per-button hover value on Repaint, centres the label
        /// and an optional icon as one group, and registers the rect with socialActionPixels01 on
        /// every event.
        /// </summary>
        bool PartyRuleAction06(Rect r, string label, bool primary, bool enabled, string role)
        {
            // The key mixes the rect's hash and the label's hash, so the same button keeps its
            // hover value from frame to frame. If the rect moves, the key changes and the hover
            // starts again from 0.
            var key = 286720 + r.GetHashCode() * 397 + (label ?? "").GetHashCode();
            socialHover01.TryGetValue(key, out var hover);
            if (Event.current.type == EventType.Repaint)
            {
                var target = enabled && socialOpen01 && !socialRelease01 && r.Contains(mouse) ? 1f : 0f;
                // Hover moves toward 1 while the mouse is over an enabled button in an open panel,
                // and toward 0 otherwise. A full change takes NpcPromptOutTime seconds of unscaled
                // time, and it only steps on Repaint, so the rate is once per frame rather than
                // once per event.
                hover = Mathf.MoveTowards(hover, target, Time.unscaledDeltaTime / NpcPromptOutTime);
                // Caps the cache size. Clearing it resets every button's hover value to 0 at once.
                if (socialHover01.Count > 512) socialHover01.Clear();
                socialHover01[key] = hover;
            }
            // Disabled buttons are always drawn with zero hover.
            PartyLootArt06.Action(r, primary, enabled, enabled ? hover : 0f);
            var text = Loc.Upper(Loc.T(label));
            // Only the untranslated labels "Back" and "Apply" get an icon. The test uses label,
            // not the translated text.
            var icon = label == "Back" || label == "Apply";
            var gap = primary ? 22f : 18f;
            var inner = icon ? 8f : 0f;
            SocialFonts01();
            socialStyle01.font = socialReading01;
            socialStyle01.fontSize = 18;
            socialStyle01.fontStyle = FontStyle.Bold;
            socialStyle01.wordWrap = false;
            // Text width is limited to the rect minus 12 px of padding and the icon space. For
            // example, r.width 200 with a primary icon (gap 22, inner 8) caps it at 158; text
            // measuring 120 stays 120, and the group is 150 wide and centred.
            var width = Mathf.Min(r.width - 12f - (icon ? gap : 0f) - inner, socialStyle01.CalcSize(new GUIContent(text)).x);
            var assembly = width + (icon ? gap : 0f) + inner;
            var button = new Rect(r.center.x - assembly * .5f, r.center.y - 12f, assembly, 24f);
            var label01 = new Rect(button.x + (icon ? gap + inner : 0f), button.y, width, button.height);
            if (icon)
            {
                var oldColor = GUI.color;
                // The icon is dimmed to 45% alpha when disabled, and the previous GUI.color is
                // restored right after drawing it.
                GUI.color = oldColor * new Color(1f, 1f, 1f, enabled ? 1f : .45f);
                var ic = new Rect(button.x, r.center.y - gap * .5f, gap, gap);
                // The icon follows primary, not the label: primary buttons draw the check icon and
                // the others draw the back icon.
                if (primary) PartyLootArt06.CheckIcon(ic);
                else PartyLootArt06.BackIcon(ic);
                GUI.color = oldColor;
            }
            SocialText01(label01, text, 18, enabled ? SocialArt02.Ivory : SocialArt02.Muted, true, false, TextAnchor.MiddleCenter);
            PartyChromeProbe04(role, r, label01, text, 18, TextAnchor.MiddleCenter); PartyChromeProbe04("rule-action-content", r, button, "", 18, TextAnchor.MiddleCenter);
            socialActionPixels01.Add(PartyPixels03(r));
            // Clicks count only for an enabled button in an open panel that is not releasing and
            // whose socialPhase01 has reached .95. The click must be a left click (button 0)
            // inside r.
            if (!socialOpen01 || !enabled || !clicked || clickButton != 0 || !r.Contains(mouse) || socialRelease01 || socialPhase01 < .95f) return false;
            // Clearing clicked consumes the click, so later controls in the same event cannot also
            // fire. The primary input stays suppressed until release, and validation mode plays no
            // sound.
            clicked = false; GameInput.SuppressPrimaryUntilRelease(); if (!ArtAssets.ValidationMode) Sfx.Play("ui", .4f, .08f); return true;
        }
        /// <summary>
        /// Draws the fixed "New rules apply to new fights." note with an info icon, optionally
        /// framed, and an optional gold notice line at the top of r.
        /// </summary>
        void PartyRuleInfo06(Rect r, string notice, bool framed)
        {
            if (framed) PartyLootArt06.InfoStrip(r);
            var has = !string.IsNullOrEmpty(notice);
            var textHeight = has ? 18f : Mathf.Min(24f, r.height);
            // With a notice, the note sits in an 18 px strip 20 px above the bottom. Without one,
            // it is centred vertically at a height of at most 24 px.
            var textArea = new Rect(r.x + 8f, has ? r.yMax - 20f : r.center.y - textHeight * .5f, r.width - 16f, textHeight);
            var copy = Loc.T("New rules apply to new fights."); var copySize = SocialDesktopBoard02 ? 15 : 13;
            SocialFonts01(); socialStyle01.font = socialReading01; socialStyle01.fontSize = copySize; socialStyle01.fontStyle = FontStyle.Bold; socialStyle01.wordWrap = false;
            var copyWidth = Mathf.Min(textArea.width - MobileTrackDivider, socialStyle01.CalcSize(new GUIContent(copy)).x);
            // The icon and the copy are centred as one group, with MobileTrackDivider reserved for
            // the icon and its spacing. The copy then starts 8 px after the 18 px dot.
            var copyLeft = textArea.center.x - (copyWidth + MobileTrackDivider) * .5f;
            var dot = new Rect(copyLeft, textArea.center.y - 9f, 18f, 18f);
            var copyRect = new Rect(dot.xMax + 8f, textArea.y, copyWidth, textArea.height);
            PartyLootArt06.InfoIcon(dot);
            SocialText01(copyRect, copy, copySize, SocialArt02.Muted, true, false, TextAnchor.MiddleCenter);
            PartyChromeProbe04("rule-note", r, copyRect, copy, copySize, TextAnchor.MiddleCenter);
            if (has)
            {
                var n = new Rect(r.x + 8f, r.y + 1f, r.width - 16f, 18f);
                SocialText01(n, notice, 13, SocialArt02.Gold, true, false, TextAnchor.MiddleCenter); PartyChromeProbe04("rule-notice", r, n, notice, 13, TextAnchor.MiddleCenter);
            }
        }
        /// <summary>
        /// Exactly three mode strings are accepted, compared ordinally and case-sensitively. Null
        /// or any other value is invalid.
        /// </summary>
        static bool SocialPartyModeValid03(string mode) => mode == "round_robin" || mode == "random" || mode == "free";
        /// <summary>
        /// Closes every party sheet and forgets the captured scope, target, revisions, draft and
        /// any pending request.
        /// </summary>
        void ResetSocialPartyUI03()
        { socialPartySheet03 = SocialPartySheet03.None; socialPartyNotice03 = SocialPartyNotice03.None; socialPartyOwnerToken03 = socialPartyOwnerSeat03 = socialPartyId03 = socialPartyCanonicalMode03 = socialPartyDraftMode03 = null; socialPartyOwnerActor03 = socialPartyOwnerChar03 = socialPartyTarget03 = socialPartyLeader03 = 0; socialPartyRevision03 = socialPartyPolicyRevision03 = 0; socialPartyPending03 = false; socialPartyRequest03 = default; }
        /// <summary>
        /// True only while the panel is open and the session, character, seat, map and party id all
        /// still equal what SocialPartyCaptureScope03 recorded. Travel, class choice or a lost seat
        /// also ends the scope, and ObserveSocialPartyUI03 then resets the sheet.
        /// </summary>
        bool SocialPartyScopeCurrent03() => socialOpen01 && CoreSocial.Ready && CoreSocial.HasParty && CoreSocial.Actor == socialPartyOwnerActor03 && Online.Token == socialPartyOwnerToken03 && Online.CharId == socialPartyOwnerChar03 && Online.Seat == socialPartyOwnerSeat03 && World.Map == socialPartyMap03 && !Game.Traveling && !Game.ChoosingClass && !Online.SeatLost && string.Equals(CoreSocial.State.party.id, socialPartyId03, StringComparison.Ordinal);
        void SocialPartyCaptureScope03(string canonicalMode, long policyRevision)
        {
            // Resets first, so nothing from an earlier sheet survives, then records who is acting
            // and where.
            ResetSocialPartyUI03(); socialPartyOwnerActor03 = CoreSocial.Actor; socialPartyOwnerToken03 = Online.Token; socialPartyOwnerChar03 = Online.CharId; socialPartyOwnerSeat03 = Online.Seat; socialPartyMap03 = World.Map;
            socialPartyId03 = CoreSocial.State.party.id; socialPartyRevision03 = CoreSocial.State.party.revision; socialPartyLeader03 = CoreSocial.State.party.leaderAccountId; socialPartyPolicyRevision03 = policyRevision;
            // An unknown mode is stored as null. Because the draft starts equal to the canonical
            // mode, no loot request can be built until a different valid mode is selected.
            socialPartyCanonicalMode03 = SocialPartyModeValid03(canonicalMode) ? canonicalMode : null; socialPartyDraftMode03 = socialPartyCanonicalMode03;
        }
        /// <summary>
        /// Linear search of the live member list. Returns null when the state or the list is
        /// missing, or when the account is not present.
        /// </summary>
        SocialProfile SocialPartyMember03(int accountId) { var members = CoreSocial.State?.members; if (members != null) foreach (var member in members) if (member != null && member.accountId == accountId) return member; return null; }
        /// <summary>
        /// Managing needs the captured scope, an available and idle CoreSocial, no request in
        /// flight, and the local actor as the current leader in live state.
        /// </summary>
        bool SocialPartyCanManage03() => SocialPartyScopeCurrent03() && CoreSocial.Available && !CoreSocial.Busy && !socialPartyPending03 && CoreSocial.State.party.leaderAccountId == CoreSocial.Actor;
        /// <summary>
        /// Refuses while the panel is closed, social is not ready, there is no party, or a call is
        /// running. On refusal nothing changes.
        /// </summary>
        bool OpenSocialPartyRules03(string canonicalMode, long policyRevision) { if (!socialOpen01 || !CoreSocial.Ready || !CoreSocial.HasParty || CoreSocial.Busy) return false; SocialPartyCaptureScope03(canonicalMode, policyRevision); socialPartySheet03 = SocialPartySheet03.Rules; return true; }
        /// <summary>
        /// A member sheet cannot open for the local actor or for an account missing from the member
        /// list.
        /// </summary>
        bool OpenSocialPartyMember03(int accountId, string canonicalMode, long policyRevision) { if (!socialOpen01 || !CoreSocial.Ready || !CoreSocial.HasParty || CoreSocial.Busy || accountId == CoreSocial.Actor || SocialPartyMember03(accountId) == null) return false; SocialPartyCaptureScope03(canonicalMode, policyRevision); socialPartyTarget03 = accountId; socialPartySheet03 = SocialPartySheet03.Member; return true; }
        /// <summary>
        /// Transfer can only be confirmed from the Member sheet, and only while the target is still
        /// a member and management is allowed.
        /// </summary>
        bool ConfirmSocialPartyTransfer03() { if (socialPartySheet03 != SocialPartySheet03.Member || !SocialPartyCanManage03() || SocialPartyMember03(socialPartyTarget03) == null || socialPartyTarget03 == CoreSocial.Actor) return false; socialPartySheet03 = SocialPartySheet03.Transfer; socialPartyNotice03 = SocialPartyNotice03.None; return true; }
        /// <summary>
        /// Only changes the draft. Nothing is sent until PrepareSocialPartyRequest03 turns the
        /// draft into a request.
        /// </summary>
        bool SelectSocialPartyRule03(string mode) { if (socialPartySheet03 != SocialPartySheet03.Rules || !SocialPartyCanManage03() || !SocialPartyModeValid03(mode)) return false; socialPartyDraftMode03 = mode; socialPartyNotice03 = SocialPartyNotice03.None; return true; }
        /// <summary>
        /// Builds the request for the open sheet from the captured ids and revisions, so the result
        /// can later be matched against server state. Returns false when no change applies.
        /// </summary>
        bool PrepareSocialPartyRequest03(out SocialPartyRequest03 request)
        {
            request = default; if (!SocialPartyCanManage03()) return false;
            // If the party revision moved since capture, the request is refused with GroupChanged
            // instead of sending stale choices.
            if (CoreSocial.State.party.revision != socialPartyRevision03) { socialPartyNotice03 = SocialPartyNotice03.GroupChanged; return false; }
            request.partyId = socialPartyId03; request.partyRevision = socialPartyRevision03; request.lootPolicyRevision = socialPartyPolicyRevision03;
            // A loot request is built only when the draft differs from the captured canonical
            // mode. For example, canonical "random" with draft "random" returns false.
            if (socialPartySheet03 == SocialPartySheet03.Rules && SocialPartyModeValid03(socialPartyDraftMode03) && !string.Equals(socialPartyDraftMode03, socialPartyCanonicalMode03, StringComparison.Ordinal)) { request.command = SocialPartyCommand03.LootMode; request.lootMode = socialPartyDraftMode03; return true; }
            // A leader request is built only from the Transfer sheet, so a member must first pass
            // ConfirmSocialPartyTransfer03.
            if (socialPartySheet03 == SocialPartySheet03.Transfer && socialPartyTarget03 != CoreSocial.Actor && SocialPartyMember03(socialPartyTarget03) != null) { request.command = SocialPartyCommand03.Leader; request.targetAccountId = socialPartyTarget03; return true; }
            return false;
        }
        /// <summary>
        /// Requires CoreSocial.Busy to already be true, so it must be called after the send has
        /// started. It refuses a request built for another party id or revision.
        /// </summary>
        bool MarkSocialPartyPending03(SocialPartyRequest03 request)
        {
            if (!SocialPartyScopeCurrent03() || !CoreSocial.Busy || request.command == SocialPartyCommand03.None || request.partyId != socialPartyId03 || request.partyRevision != socialPartyRevision03) return false;
            socialPartyRequest03 = request; socialPartyPending03 = true; socialPartyNotice03 = SocialPartyNotice03.None; return true;
        }
        /// <summary>
        /// Meant to run each frame with the current canonical mode and policy revision. It settles
        /// a pending request, drops sheets whose scope or target is gone, and adopts external
        /// changes.
        /// </summary>
        void ObserveSocialPartyUI03(string canonicalMode, long policyRevision)
        {
            if (socialPartySheet03 == SocialPartySheet03.None) return;
            if (!SocialPartyScopeCurrent03()) { ResetSocialPartyUI03(); return; }
            var party = CoreSocial.State.party;
            if (socialPartyPending03)
            {
                // Waits while the send is still running.
                if (CoreSocial.Busy) return;
                // A send counts as saved only if the party revision moved past the one sent and
                // the server state matches the request: the new loot mode with a newer policy
                // revision, or the target as leader and still a member. Anything else, including
                // an unchanged revision, ends as RequestFailed.
                var success = party.revision > socialPartyRequest03.partyRevision && (socialPartyRequest03.command == SocialPartyCommand03.LootMode ? policyRevision > socialPartyRequest03.lootPolicyRevision && canonicalMode == socialPartyRequest03.lootMode : party.leaderAccountId == socialPartyRequest03.targetAccountId && SocialPartyMember03(socialPartyRequest03.targetAccountId) != null);
                // Success closes the sheet with RulesApplied or LeaderTransferred. Failure leaves
                // it open with RequestFailed and continues with the checks below. Example: a
                // leader change sent at revision 7 that comes back as revision 8 with the target
                // as leader succeeds; revision 7 fails.
                socialPartyPending03 = false; socialPartyNotice03 = success ? socialPartyRequest03.command == SocialPartyCommand03.LootMode ? SocialPartyNotice03.RulesApplied : SocialPartyNotice03.LeaderTransferred : SocialPartyNotice03.RequestFailed; socialPartyRequest03 = default; if (success) { socialPartySheet03 = SocialPartySheet03.None; return; }
            }
            // socialPartyTarget03 is 0 on the Rules sheet, so only member and transfer sheets
            // close when their target leaves.
            if (socialPartyTarget03 > 0 && SocialPartyMember03(socialPartyTarget03) == null) { ResetSocialPartyUI03(); return; }
            // Any outside change adopts the new revisions and mode, discards the draft and shows
            // GroupChanged, which replaces a RequestFailed set just above. Transfer steps back to
            // Member so the choice must be confirmed again.
            if (party.revision != socialPartyRevision03 || policyRevision != socialPartyPolicyRevision03)
            {
                socialPartyRevision03 = party.revision; socialPartyPolicyRevision03 = policyRevision; socialPartyLeader03 = party.leaderAccountId; socialPartyCanonicalMode03 = SocialPartyModeValid03(canonicalMode) ? canonicalMode : null; socialPartyDraftMode03 = socialPartyCanonicalMode03; socialPartyNotice03 = SocialPartyNotice03.GroupChanged; if (socialPartySheet03 == SocialPartySheet03.Transfer) socialPartySheet03 = SocialPartySheet03.Member;
            }
        }
        /// <summary>
        /// Three equal-width tab buttons with 4 px gaps. For options.width 300, each is about 97.3
        /// px wide, starting at 0, 101.3 and 202.7.
        /// </summary>
        void SocialPrivacyTabs02(Rect options)
        {
            ObserveSocialPrivacy02();
            const float gap = 4; var width = (options.width - gap * 2) / 3;
            for (var i = 0; i < SocialPrivacySections02.Length; i += 1)
            {
                if (!SocialButton01(new Rect(options.x + i * (width + gap), options.y, width, 44), SocialPrivacySections02[i], null, socialPrivacyList01 == i, true, 14, false, 30, false, false)) continue;
                // Switching tabs returns to local page 0 and asks CoreSocial for the first server
                // page.
                socialPrivacyList01 = i; socialPage01 = 0; CoreSocial.FirstPage(); SocialConsume01();
            }
        }
        void DrawSocialPrivacy02(Rect body, bool compact)
        {
            ObserveSocialPrivacy02();
            // Tab 0 shows preferences; any other tab shows the blocked or muted list.
            if (socialPrivacyList01 != 0) { DrawSocialPrivacyPeople02(body, compact); return; }
            var prefs = CoreSocial.State?.prefs;
            // Until prefs arrive, a loading card shows CoreSocial.Status, or a loading line when
            // the status is empty.
            if (prefs == null)
            {
                SocialArt02.Card(body, false, false); SocialArt02.Icon(new Rect(body.center.x - 42, body.y + 5, 84, Mathf.Min(84, body.height - 42)), "privacy", Color.white);
                SocialText01(new Rect(body.x + 16, body.yMax - 40, body.width - 32, 32),
                             string.IsNullOrEmpty(CoreSocial.Status) ? "Loading social features..." : CoreSocial.Status,
                             15, SocialArt02.Muted, false, false, TextAnchor.MiddleCenter);
                DrawSocialPrivacyStatus02(SocialFooter02);
                return;
            }
            var gap = compact ? 8f : 12f; var width = (body.width - gap) * .5f; var height = (body.height - gap) * .5f;
            for (var i = 0; i < 4; i += 1)
            {
                // 2x2 grid: i % 2 picks the column and i / 2 the row, so i = 3 lands bottom right.
                var row = new Rect(body.x + i % 2 * (width + gap), body.y + i / 2 * (height + gap), width, height);
                SocialArt02.Card(row, false, false);
                var iconSize = Mathf.Min(compact ? 60 : 92, row.height - (compact ? 10 : 14));
                var icon = new Rect(row.x + (compact ? 6 : 10), row.center.y - iconSize * .5f, iconSize, iconSize);
                SocialArt02.Icon(icon, SocialPrivacyArt02[i], Color.white);
                var control = new Rect(row.xMax - (compact ? 7 : 12) - 44, row.center.y - 22, 44, 44);
                var copyLeft = icon.xMax + (compact ? 6 : 12); var copyWidth = Mathf.Max(44, control.x - copyLeft - 6);
                // "Saving..." shows only on the switch that was sent, and only while the call is
                // running.
                var pending = socialPrivacyPending02 == i && CoreSocial.Busy;
                var value = SocialPrivacyValue02(prefs, i); var ready = CoreSocial.Ready && CoreSocial.Available && !CoreSocial.Busy;
                SocialText01(new Rect(copyLeft, row.y + (compact ? 5 : 10), copyWidth, compact ? 36 : 32), SocialPrivacyNames02[i], compact ? 14 : 16, SocialArt02.Ivory, false, false, TextAnchor.MiddleLeft);
                if (compact)
                    SocialText01(new Rect(copyLeft, row.yMax - 25, copyWidth, 20), pending ? "Saving..." : value ? "On" : "Off", 13, pending ? SocialArt02.Gold : value ? SocialArt02.Violet : SocialArt02.Muted, false, false, TextAnchor.MiddleLeft);
                else
                {
                    SocialText01(new Rect(copyLeft, row.y + 44, Math.Max(44, copyWidth - 18), Mathf.Max(32, row.height - 53)), SocialPrivacyHelp02[i], 13, SocialArt02.Muted, false, false, TextAnchor.MiddleLeft);
                    SocialText01(new Rect(control.x - 18, control.yMax + 1, 68, 19), pending ? "Saving..." : value ? "On" : "Off", 13, pending ? SocialArt02.Gold : value ? SocialArt02.Violet : SocialArt02.Muted, false, false, TextAnchor.MiddleCenter);
                }
                SocialArt02.Switch(new Rect(control.x, control.center.y - 11, control.width, 22), value, pending, ready);
                if (!SocialPrivacyHit02(control, ready)) continue;
                // Toggles a copy, so the shown state changes only when the server returns new
                // prefs. The revision is not copied.
                var next = new SocialPrefs { inspect = prefs.inspect, friendRequests = prefs.friendRequests, partyInvites = prefs.partyInvites, presence = prefs.presence };
                SetSocialPrivacyValue02(next, i, !value);
                // If CoreSocial.Preferences refuses the change, nothing is recorded as pending.
                if (!CoreSocial.Preferences(next)) continue;
                // Stores the index, the wanted value and the base revision so that
                // ObserveSocialPrivacy02 can confirm the result.
                socialPrivacyPending02 = i; socialPrivacyDesired02 = !value; socialPrivacyBaseRevision02 = prefs.revision; socialPrivacyConfirmed02 = false;
            }
            DrawSocialPrivacyStatus02(SocialFooter02);
        }
        /// <summary>
        /// On a new token or actor, it drops pending and managed tracking so results from another
        /// session never show as confirmed. After a call ends, it settles the confirmation flag
        /// once.
        /// </summary>
        void ObserveSocialPrivacy02()
        {
            if (socialPrivacyToken02 != Online.Token || socialPrivacyActor02 != CoreSocial.Actor)
            {
                socialPrivacyToken02 = Online.Token; socialPrivacyActor02 = CoreSocial.Actor; socialPrivacyPending02 = -1;
                socialPrivacyManagedAccount02 = 0; socialPrivacyConfirmed02 = false;
            }
            if (CoreSocial.Busy) return;
            if (socialPrivacyPending02 >= 0)
            {
                var prefs = CoreSocial.State?.prefs;
                // Confirmed only if the prefs revision grew, the flag now has the wanted value,
                // and there is no status text. Example: base 4 with presence sent as off is
                // confirmed by revision 5 with presence off.
                socialPrivacyConfirmed02 = prefs != null && prefs.revision > socialPrivacyBaseRevision02 &&
                    SocialPrivacyValue02(prefs, socialPrivacyPending02) == socialPrivacyDesired02 &&
                    string.IsNullOrEmpty(CoreSocial.Status);
                socialPrivacyPending02 = -1;
            }
            if (socialPrivacyManagedAccount02 <= 0) return;
            var managed = socialPrivacyManagedMode02 == 1 ? CoreSocial.State?.blockedIds : CoreSocial.State?.mutedIds;
            // Unblock and unmute count as confirmed when the account is gone from the matching id
            // list (mode 1 is blocked, any other mode is muted).
            socialPrivacyConfirmed02 = managed != null && !SocialClientState.Contains(managed, socialPrivacyManagedAccount02) && string.IsNullOrEmpty(CoreSocial.Status);
            socialPrivacyManagedAccount02 = 0;
        }
        /// <summary>
        /// Index 0 is inspect, 1 friend requests, 2 party invites, and any other index presence.
        /// This matches SetSocialPrivacyValue02, so a toggle reads and writes the same flag.
        /// </summary>
        static bool SocialPrivacyValue02(SocialPrefs prefs, int index)
        {
            switch (index)
            {
                case 2: return prefs.partyInvites;
                case 1: return prefs.friendRequests;
                case 0: return prefs.inspect;
                default: return prefs.presence;
            }
        }

        static void SetSocialPrivacyValue02(SocialPrefs prefs, int index, bool value)
        {
            if (index == 0) prefs.inspect = value;
            else if (index == 1) prefs.friendRequests = value;
            else if (index == 2) prefs.partyInvites = value;
            else prefs.presence = value;
        }
        /// <summary>
        /// Registers r in screen pixels even when disabled, then applies the same click gate as
        /// PartyRuleAction06. Example: safe origin (100,50), scale 2 and r (10,20,44,44) give
        /// (120,90,88,88).
        /// </summary>
        bool SocialPrivacyHit02(Rect r, bool enabled)
        {
            socialActionPixels01.Add(new Rect(socialSafe01.position + r.position * socialDrawScale02, r.size * socialDrawScale02));
            if (!enabled || !socialOpen01 || socialRelease01 || socialPhase01 < .95f || !clicked || clickButton != 0 || !r.Contains(mouse))
                return false;
            clicked = false; GameInput.SuppressPrimaryUntilRelease(); if (!ArtAssets.ValidationMode) Sfx.Play("ui", .4f, .08f); return true;
        }
        /// <summary>
        /// Pages on two levels: CoreSocial.PageCursor selects a server page of 30 ids, and
        /// socialPage01 selects rows within that page.
        /// </summary>
        void DrawSocialPrivacyPeople02(Rect body, bool compact)
        {
            var blocked = socialPrivacyList01 == 1;
            var people = blocked ? CoreSocial.State?.blocked : CoreSocial.State?.muted;
            var ids = blocked ? CoreSocial.State?.blockedIds : CoreSocial.State?.mutedIds;
            // Long arithmetic with the cursor floored at 0 and the result clamped to the list
            // length. Example: cursor 2 with 75 ids gives base 60.
            var baseIndex = (int)Math.Min(ids?.Length ?? 0, Math.Max(0L, CoreSocial.PageCursor) * 30L);
            // Rows in the current server page, zero while a page is loading. Continuing the
            // example, min(30, 75 - 60) gives 15.
            var available = CoreSocial.PagePending || ids == null ? 0 : Math.Max(0, Math.Min(30, ids.Length - baseIndex));
            // About 64 px per row including the gap, with at least one row. A body height of 250
            // gives floor(256 / 64) = 4 rows.
            var page = Mathf.Max(1, Mathf.FloorToInt((body.height + 6) / 64f));
            socialPage01 = SocialClientState.Page(socialPage01, available, page);
            var gap = compact ? 6f : 8f;
            var height = (body.height - gap * (page - 1)) / page;
            // Stops at the last available row. With 15 rows and 4 per page, local page 3 shows
            // only rows 12 to 14.
            for (var row = 0; row < page && socialPage01 * page + row < available; row += 1)
            {
                var accountId = ids[baseIndex + socialPage01 * page + row];
                // The profile can be missing, in which case the row falls back to "?",
                // "Adventurer" and "Unavailable".
                var profile = SocialPrivacyPerson02(people, accountId);
                var r = new Rect(body.x, body.y + row * (height + gap), body.width, height);
                SocialArt02.Card(r, false, false);
                var avatarSize = Mathf.Min(56, r.height - 12);
                var avatar = new Rect(r.x + 8, r.center.y - avatarSize * .5f, avatarSize, avatarSize);
                SocialArt02.Card(avatar, false, false);
                if (Event.current.type == EventType.Repaint)
                {
                    var portrait = profile != null ? SocialPortrait02(profile, avatar, true) : null;
                    if (portrait) GUI.DrawTexture(new Rect(avatar.x + 3, avatar.y + 3, avatar.width - 6, avatar.height - 6), portrait, ScaleMode.ScaleAndCrop);
                    else
                    {
                        var name = profile != null ? SocialDisplayName01(profile) : "?";
                        // Takes the first text element rather than the first char, so a combined
                        // character or surrogate pair stays whole.
                        var initial = string.IsNullOrEmpty(name) ? "?" : System.Globalization.StringInfo.GetNextTextElement(name);
                        SocialText01(avatar, initial, 20, SocialArt02.Ivory, true, false, TextAnchor.MiddleCenter);
                    }
                }
                var action = new Rect(r.xMax - (compact ? 136 : 156) - 8, r.center.y - 22, compact ? 136 : 156, 44);
                var left = avatar.xMax + 12; var copyWidth = Math.Max(44, action.x - left - 12);
                SocialText01(new Rect(left, r.center.y - 23, copyWidth, 25), profile != null ? SocialDisplayName01(profile) : Loc.T("Adventurer"), 16, SocialArt02.Ivory, true, false, TextAnchor.MiddleLeft);
                SocialText01(new Rect(left, r.center.y + 3, copyWidth, 22), string.IsNullOrEmpty(profile?.account) ? Loc.T("Unavailable") : "@" + profile.account, 13, SocialArt02.Muted, true, false, TextAnchor.MiddleLeft);
                var busy = CoreSocial.Busy && socialPrivacyManagedAccount02 == accountId && socialPrivacyManagedMode02 == socialPrivacyList01;
                // The button is live only when no call or page load is running and the id is still
                // in the list.
                var enabled = CoreSocial.Ready && CoreSocial.Available && !CoreSocial.Busy && !CoreSocial.PagePending && accountId > 0 && SocialClientState.Contains(ids, accountId);
                if (!SocialButton01(action, busy ? "Sending..." : blocked ? "Unblock player" : "Unmute player", null, false, enabled, 14, false, 30, false, false)) continue;
                // If CoreSocial.Act refuses, nothing is tracked for confirmation.
                if (!CoreSocial.Act(blocked ? "unblock" : "unmute", accountId, null, null, null)) continue;
                socialPrivacyManagedAccount02 = accountId; socialPrivacyManagedMode02 = socialPrivacyList01; socialPrivacyConfirmed02 = false;
            }
            if (available == 0)
            {
                SocialArt02.Card(body, false, false); SocialArt02.Icon(new Rect(body.x + 14, body.center.y - 40, 80, 80), "privacy", Color.white);
                // Loading text wins while a page or the first read is pending. Otherwise, a ready
                // and available service shows the empty-list line, and any other state shows the
                // status.
                var empty = CoreSocial.PagePending || (!CoreSocial.Ready && CoreSocial.Reading)
                    ? "Loading social features..." : CoreSocial.Ready && CoreSocial.Available
                    ? blocked ? "No blocked players." : "No muted players." : CoreSocial.Status;
                SocialText01(new Rect(body.x + 110, body.y + 12, body.width - 128, body.height - 24), empty, 16, SocialArt02.Muted, false, false, TextAnchor.MiddleLeft);
            }
            var footer = SocialFooter02; var privacyCount = ids?.Length ?? 0;
            var firstAccount = baseIndex + socialPage01 * page;
            if (SocialButton01(new Rect(footer.x, footer.y, 44, 44), "<", null, false, !CoreSocial.PagePending && !CoreSocial.Busy && (socialPage01 > 0 || CoreSocial.PreviousPageAvailable), 16, false, 30, false, false))
            {
                // Below local page 0, it asks for the previous server page and opens it at its
                // first rows.
                if (socialPage01 > 0) socialPage01--; else { CoreSocial.PreviousPage(); socialPage01 = 0; }
            }
            // Shows 1-based absolute positions. With 75 ids, base 60, local page 1 and 4 rows: "65
            // - 68 / 75".
            SocialText01(new Rect(footer.x + 50, footer.y, 132, 44), privacyCount == 0 ? "0 / 0" : Math.Min(privacyCount, firstAccount + 1) + " - " + Math.Min(privacyCount, firstAccount + page) + " / " + privacyCount, 14, SocialArt02.Muted, true, false, TextAnchor.MiddleCenter);
            var localHasNext = socialPage01 + 1 < SocialClientState.PageCount(available, page);
            // More server pages exist when the total passes the end of the current one. With 75
            // ids and cursor 2, 75 > 90 is false.
            var hasRemote = privacyCount > (Math.Max(0L, CoreSocial.PageCursor) + 1L) * 30L;
            if (SocialButton01(new Rect(footer.x + 188, footer.y, 44, 44), ">", null, false, !CoreSocial.PagePending && !CoreSocial.Busy && (localHasNext || hasRemote), 16, false, 30, false, false))
            {
                if (localHasNext) socialPage01++; else { CoreSocial.NextPage(); socialPage01 = 0; }
            }
            DrawSocialPrivacyStatus02(new Rect(footer.x + 244, footer.y, Math.Max(44, footer.width - 244), 44));
        }
        /// <summary>
        /// Linear search; returns null for a null list or an id that is not present.
        /// </summary>
        static SocialProfile SocialPrivacyPerson02(SocialProfile[] people, int accountId)
        {
            if (people != null) foreach (var profile in people) if (profile != null && profile.accountId == accountId) return profile;
            return null;
        }
        /// <summary>
        /// Footer line. While busy it shows "Saving..." for a preference or "Sending..." for
        /// anything else; otherwise it shows the status text, then "Changes confirmed", then the
        /// default line. An error tint applies only to a status shown once reading is done.
        /// </summary>
        void DrawSocialPrivacyStatus02(Rect footer)
        {
            var busy = CoreSocial.Busy;
            var appError = !busy && CoreSocial.Ready && !CoreSocial.Reading && !string.IsNullOrEmpty(CoreSocial.Status);
            var message = busy ? socialPrivacyPending02 >= 0 ? "Saving..." : "Sending..."
                : !string.IsNullOrEmpty(CoreSocial.Status) ? CoreSocial.Status
                : socialPrivacyConfirmed02 ? "Changes confirmed" : "Your privacy, your choice.";
            SocialArt02.Icon(new Rect(footer.x + 5, footer.center.y - 12, 24, 24), appError ? "privacy" : busy ? "days" : "seal", Color.white);
            SocialText01(new Rect(footer.x + 36, footer.y, footer.width - 42, 44), message, 13, appError ? Art.Hex("ff8e95") : busy ? SocialArt02.Gold : socialPrivacyConfirmed02 ? SocialArt02.Violet : SocialArt02.Muted, false, false, TextAnchor.MiddleLeft);
        }
    }
}
