using System;
using System.Globalization;
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// The privacy page's four switches, in the order SocialPrivacyValue02 reads them
        /// (inspect, friend requests, party invites, presence): title and help line.
        /// </summary>
        static readonly string[] SocialPrivacyNames02 = { "Equipment inspection", "Friend requests", "Group invitations", "Online status" };
        static readonly string[] SocialPrivacyHelp02 =
        {
            "Let other players view the equipment you wear.",
            "Let other players send you friend requests.",
            "Let other players invite you to their group.",
            "Show your friends when you are online."
        };
        /// <summary>Chronicle dates ("dd MMM yyyy") in the reader's language.</summary>
        static readonly CultureInfo SocialDateEn02 = CultureInfo.GetCultureInfo("en-US");
        static readonly CultureInfo SocialDatePt02 = CultureInfo.GetCultureInfo("pt-BR");
        /// <summary>
        /// The pause menu's two social links as 8x8 glyphs ('#' is a lit cell): the X mark and
        /// the photo camera.
        /// </summary>
        static readonly string[][] socialIcons =
        {
            new[] { "##....##", "###..###", ".######.", "..####..", "..####..", ".######.", "###..###", "##....##" },
            new[] { "..####..", "########", "#......#", "#..##..#", "#.#..#.#", "#..##..#", "#......#", "########" }
        };

        // ---------- notice, group invitation: state -------------------------------------------
        /// <summary>The invite shown (a copy), whether the social state still lists it, and whether the notice draws this frame.</summary>
        SocialInvite socialInviteCurrent07;
        bool socialInviteKnown07;
        bool socialInviteDraw07;
        /// <summary>The banner rect and the pointer, in banner units (safe-frame pixels / socialInviteDensity07).</summary>
        Rect socialInviteFrame07;
        Vector2 socialInvitePointer07;
        bool socialInviteOver07;
        /// <summary>Set by a press on the banner; held until every pointer is up.</summary>
        bool socialInviteRelease07;
        /// <summary>The account, character, login token and seat the queued invites belong to.</summary>
        int socialInviteOwner07;
        int socialInviteCharacter07;
        string socialInviteSession07;
        string socialInviteSeat07;
        /// <summary>The invite whose accept or reject is in flight, and the last failure's text.</summary>
        string socialInvitePendingId07;
        string socialInviteError07;
        /// <summary>Review fixture: replaces the social state, server clock, busy flag, requests view and context.</summary>
        bool socialInviteFixture07;
        SocialState socialInviteFixtureState07;
        long socialInviteFixtureNow07;
        bool socialInviteFixtureBusy07;
        bool socialInviteFixtureRequests07;
        string socialInviteFixtureSession07;
        string socialInviteFixtureSeat07;

        // ---------- notice, group invitation: flow --------------------------------------------
        /// <summary>
        /// Once per frame: releases the press latch, follows the account context, settles the
        /// answer in flight, queues invites not yet seen and picks the next one to show. An
        /// expired or withdrawn invite stays up for 4 s with its status, then goes.
        /// </summary>
        private void TickSocialInviteNotice07()
        {
            if (socialInviteRelease07 && !GameInput.UiPointerHeld && !GameInput.LMB && !GameInput.RMB) socialInviteRelease07 = false;
            int owner = socialInviteFixture07 ? socialInviteFixtureState07?.self?.accountId ?? 0 : CoreSocial.Actor;
            int character = socialInviteFixture07 ? socialInviteFixtureCharacter07 : Online.CharId;
            string session = socialInviteFixture07 ? socialInviteFixtureSession07 : Online.Token;
            string seat = socialInviteFixture07 ? socialInviteFixtureSeat07 : Online.Seat;
            // Invites belong to one account, hero, login and seat; any change drops them all.
            if (owner != socialInviteOwner07 || character != socialInviteCharacter07 || session != socialInviteSession07 || seat != socialInviteSeat07)
            {
                SocialInviteReset07();
                socialInviteOwner07 = owner; socialInviteCharacter07 = character;
                socialInviteSession07 = session; socialInviteSeat07 = seat;
            }
            socialInviteDraw07 = false;
            if (!SocialInviteContextCurrent07()) return;
            long now = SocialInviteNow07;
            if (socialInvitePendingId07 != null && !SocialInviteBusy07)
            {
                // Send clears OperationSucceeded, so once the request is over it tells this
                // answer's outcome. An answered invite leaves the notice.
                if (CoreSocial.OperationSucceeded) SocialInviteDismiss07();
                else
                {
                    socialInviteError07 = string.IsNullOrEmpty(CoreSocial.OperationStatus) ? "Could not connect. Your changes were not confirmed." : CoreSocial.OperationStatus;
                    socialInvitePendingId07 = null;
                }
            }
            // Each valid invite is queued once; its id is remembered until it expires.
            var invites = SocialInviteState07?.partyInvites;
            if (invites != null)
                foreach (var invite in invites)
                    if (SocialInviteValid07(invite, socialInviteOwner07) && invite.expiresAt > now && !socialInviteSeen07.ContainsKey(invite.id))
                    {
                        socialInviteSeen07[invite.id] = invite.expiresAt;
                        socialInviteQueue07.Enqueue(SocialInviteCopy07(invite));
                    }
            socialInvitePrune07.Clear();
            foreach (var seen in socialInviteSeen07) if (seen.Value <= now) socialInvitePrune07.Add(seen.Key);
            foreach (var id in socialInvitePrune07) socialInviteSeen07.Remove(id);
            while (socialInviteCurrent07 == null && socialInviteQueue07.Count > 0)
            {
                var next = socialInviteQueue07.Dequeue();
                if (next.expiresAt <= now || SocialInviteFind07(next.id) == null) continue;
                socialInviteCurrent07 = next; socialInviteAnnounced07 = false;
                socialInviteError07 = null; socialInviteStaleAt07 = -1f;
            }
            if (socialInviteCurrent07 == null) return;
            socialInviteKnown07 = SocialInviteFind07(socialInviteCurrent07.id) != null;
            var state = SocialInviteNoticeState07;
            if (state == "expired" || state == "unavailable")
            {
                if (socialInviteStaleAt07 < 0f) socialInviteStaleAt07 = Time.unscaledTime;
                else if (Time.unscaledTime - socialInviteStaleAt07 >= 4f) { SocialInviteDismiss07(); return; }
            }
            else socialInviteStaleAt07 = -1f;
            // The requests list shows the same invites, so the notice gives way to it.
            socialInviteDraw07 = !SocialInviteRequestsVisible07 && !Game.ChoosingClass && !Game.Traveling;
        }

        /// <summary>
        /// Lays the banner out for this event pass and takes a press that lands on it; returns
        /// true when the pass's click (worldClaimed) was taken.
        /// </summary>
        private bool PrepareSocialInviteNotice07(bool worldClaimed)
        {
            socialInviteTap07 = false; socialInviteOver07 = false;
            if (!SocialInviteNoticeVisible07) return false;
            var f = SafeFrame.Frame;
            float d = NoticeDensity19, w = f.width / d, h = f.height / d;
            socialInviteDensity07 = d;
            // Desktop: a wide banner under the top bar. Touch: a strip in landscape, a card
            // across the top in portrait.
            Rect r;
            if (!TouchControls.Active) { float bw = Mathf.Min(1040f, w - 48f); r = new Rect((w - bw) / 2f, Mathf.Min(96f, h * 0.1f), bw, bw >= 1000f ? 264f : 236f); }
            else if (UxInviteRouted) { float bw = Mathf.Min(640f, w - 32f); r = new Rect((w - bw) / 2f, 12f, bw, 184f); }
            else r = new Rect(12f, 12f, w - 24f, 224f);
            socialInviteFrame07 = new Rect(Mathf.Round(r.x), Mathf.Round(r.y), Mathf.Round(r.width), Mathf.Round(r.height));
            // mouse is in GUI units of the current scale (ui safe-frame pixels each).
            socialInvitePointer07 = mouse * (ui / d);
            socialInviteOver07 = socialInviteFrame07.Contains(socialInvitePointer07);
            float k = d / ui;
            Block(new Rect(socialInviteFrame07.x * k, socialInviteFrame07.y * k, socialInviteFrame07.width * k, socialInviteFrame07.height * k));
            if (!worldClaimed || !socialInviteOver07) return false;
            socialInviteTap07 = clickButton == 0;
            socialInviteRelease07 = true;
            clicked = false;
            TouchControls.CancelGameplayTouches();
            GameInput.SuppressPrimaryUntilRelease();
            return true;
        }

        /// <summary>Draws the banner over everything else; the tap taken in Prepare is handled inside.</summary>
        private void DrawSocialInviteNotice07()
        {
            if (!SocialInviteNoticeVisible07) { socialInviteTap07 = false; return; }
            DrawSocialInviteUnified();
        }

        /// <summary>Esc closes the notice, once per frame and not on the frame the social menu took it.</summary>
        private bool ConsumeSocialInviteEscape08()
        {
            if (!SocialInviteNoticeVisible07 || socialInviteEscapeFrame08 == Time.frameCount || socialEscapeFrame01 == Time.frameCount) return false;
            if (!GameInput.Down(GameInput.K.Esc)) return false;
            socialInviteEscapeFrame08 = Time.frameCount;
            SocialInviteDismiss07();
            return true;
        }

        /// <summary>Answers the shown invite ("party_accept" or "party_reject"); a review fixture records the answer and sends nothing.</summary>
        private void SocialInviteAct07(string op)
        {
            var invite = socialInviteCurrent07;
            if (invite == null || !SocialInviteContextCurrent07()) return;
            SocialInviteNoticeLastAction07 = op;
            SocialInviteNoticeLastActionInviteId07 = invite.id;
            ++SocialInviteNoticeActionCount07;
            socialInviteError07 = null;
            if (socialInviteFixture07) return;
            // A refusal that CoreSocial explains (e.g. already in a group) shows its text.
            int version = CoreSocial.OperationStatusVersion;
            if (CoreSocial.Act(op, 0, invite.id)) socialInvitePendingId07 = invite.id;
            else socialInviteError07 = CoreSocial.OperationStatusVersion != version && !string.IsNullOrEmpty(CoreSocial.OperationStatus)
                ? CoreSocial.OperationStatus : "This action is unavailable.";
        }

        /// <summary>Closes the shown invite; it stays seen, so it does not come back, and the next queued one follows.</summary>
        private void SocialInviteDismiss07()
        {
            socialInviteCurrent07 = null; socialInviteKnown07 = false; socialInviteDraw07 = false;
            socialInvitePendingId07 = null; socialInviteError07 = null;
            socialInviteStaleAt07 = -1f; socialInviteTap07 = false;
        }

        /// <summary>Forgets every invite, for a new account context.</summary>
        private void SocialInviteReset07()
        {
            SocialInviteDismiss07();
            socialInviteQueue07.Clear();
            socialInviteSeen07.Clear();
            socialInviteAnnounced07 = false;
        }

        /// <summary>Other live group invitations are waiting besides the one shown, so decline turns into "View requests".</summary>
        private bool SocialInviteSecondaryRequests07()
        {
            var current = socialInviteCurrent07;
            var invites = SocialInviteState07?.partyInvites;
            if (current == null || invites == null) return false;
            foreach (var invite in invites)
                if (SocialInviteValid07(invite, socialInviteOwner07) && invite.id != current.id && invite.expiresAt > SocialInviteNow07) return true;
            return false;
        }

        /// <summary>Opens the social hub on its requests tab (the fixture only marks it shown).</summary>
        private void OpenSocialInviteRequests07()
        {
            if (socialInviteFixture07) { socialInviteFixtureRequests07 = true; return; }
            OpenSocialHub();
            socialTab01 = 1;
        }

        /// <summary>A banner rect in screen pixels (y down), as the banner's matrix places it.</summary>
        private Rect SocialInvitePixels07(Rect r)
        {
            var f = SafeFrame.Frame; float d = socialInviteDensity07;
            return new Rect(f.x + r.x * d, f.y + r.y * d, r.width * d, r.height * d);
        }
    }
}
