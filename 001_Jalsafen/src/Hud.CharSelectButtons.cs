/*
 * Draws the character-select screen's custom widgets and runs the actions behind them. The widgets
 * are a stepped rank badge, a pixel paw, two styles of clickable button, and the resets used when
 * creating, clearing and signing out. Each button is redrawn on every GUI pass. It reports a click
 * only when the pointer is over it and an unconsumed primary click is pending, and it consumes
 * that click by clearing `clicked`. EnterRow offers the row to HeroSelectionReview first;
 * otherwise it loads the full character online and guards the late callback with a request counter
 * and the signed-in account name. DrawMigrating starts the guest migration once, and
 * DrawGuestBanner is what switches a guest into that flow.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Jalsafen
{
    public partial class Hud
    {
        /// <summary>
        /// Builds a rhombus from six nested bands, each inset 2 px further than the last, drawing
        /// each band as 2 px horizontal strips. Over the diamond it places an emblem, a LEADERBOARD
        /// caption and the rank text. A rank of 0 or below shows "..." while loading and "UNRANKED"
        /// otherwise. Ranks 1 to 3 get their own plate colour and place label, and any higher rank
        /// shows "POSITION".
        /// </summary>
        private void SelectionRankDiamond(Rect r, int rank, bool loading)
        {
            Color[] bands =
            {
                Art.Hex("090f18"), Art.Hex("977047"), Art.Hex("f4d69d"),
                Art.Hex("785032"), Art.Hex("c99d61"), Art.Hex("121d2a")
            };
            for (int band = 0; band < bands.Length; band++)
            {
                float inset = band * 2f;
                float rx = r.width / 2f - inset;
                float ry = r.height / 2f - inset;
                // Only the inner four bands are shaded. Their upper half is blended 20% toward one
                // colour and their lower half 20% toward another, while the outermost and
                // innermost bands stay flat.
                bool metalic = band > 0 && band < bands.Length - 1;
                Color upper = metalic ? Color.Lerp(bands[band], Art.Hex("ffe8b7"), 0.20f) : bands[band];
                Color lower = metalic ? Color.Lerp(bands[band], Art.Hex("39291f"), 0.20f) : bands[band];
                for (float dy = -ry; dy <= ry; dy += 2f)
                {
                    // Half-width shrinks linearly from rx at the middle row to 0 at the tips. For
                    // example, rx = 50 and ry = 40 at dy = -20 give dx = 50 * (1 - 0.5) = 25, a 50
                    // px wide strip. Max keeps the width from going negative.
                    float dx = Mathf.Max(0f, rx * (1f - Mathf.Abs(dy) / ry));
                    Rect(new Rect(r.center.x - dx, r.center.y + dy, dx * 2f, 2f),
                        dy < 0f ? upper : lower);
                }
            }
            Color ink = Art.Hex("f1d49a");
            Vector2 med = new Vector2(r.center.x - UxSdSep, r.y + 36f);
            Rect(new Rect(med.x, med.y, 24f, 13f), ink);
            Rect(new Rect(med.x + 4f, med.y + 11f, 16f, 8f), ink);
            Rect(new Rect(med.x + 9f, med.y + UxPauseSessionTitle, 6f, 9f), ink);
            Rect(new Rect(med.x + 3f, med.y + 27f, UxPauseSessionTitle, 4f), ink);
            Frame(new Rect(med.x - 5f, med.y + 2f, 34f, 11f), ink, 3f);

            // Plate colour for the rank text: ranks 1, 2 and 3 each have a fixed colour, and
            // everything else reuses the emblem colour.
            Color plate = rank == 1 ? Art.Hex("ffd34a")
                : rank == 2 ? Art.Hex("dfe6f0")
                : rank == 3 ? Art.Hex("e8a066") : ink;
            SelectionPixel(new Rect(r.x + 35f, r.y + 80f, r.width - 70f, MobileTrackDivider),
                "LEADERBOARD", 2.1f, Art.Hex("e7e2dc"), true, false);
            // A real rank is drawn at scale 4.2 as "#n"; the wordier placeholders use the smaller
            // 2.2 so they fit the same box.
            SelectionPixel(new Rect(r.x + 24f, r.y + 112f, r.width - MobileTouch, 34f),
                rank > 0 ? "#" + rank : (loading ? "..." : "UNRANKED"),
                rank > 0 ? 4.2f : 2.2f, plate, true, false);
            if (rank > 0)
            {
                SelectionPixel(new Rect(r.x + UxTabsButtonH, r.y + 146f, r.width - 104f, UxPauseSessionTitle),
                    rank == 1 ? "1ST PLACE" : rank == 2 ? "2ND PLACE"
                    : rank == 3 ? "3RD PLACE" : "POSITION", 1.6f,
                    Art.Hex("b8ae98"), true, false);
            }
        }

        /// <summary>
        /// Treats selectionPawPixels as rows of characters. Each '#' becomes a size x size square
        /// at `at` plus (col, row) * size, and any other character leaves a gap. Because each row's
        /// own length is read, rows may differ in length.
        /// </summary>
        private void SelectionPaw(Vector2 at, float size, Color color)
        {
            for (int row = 0; row < selectionPawPixels.Length; row++)
            {
                for (int col = 0; col < selectionPawPixels[row].Length; col++)
                {
                    if (selectionPawPixels[row][col] != '#')
                    {
                        continue;
                    }
                    Rect(new Rect(at.x + col * size, at.y + row * size, size, size), color);
                }
            }
        }

        /// <summary>
        /// Large call-to-action button. Hover only counts when enabled, so a disabled button
        /// neither highlights nor fires. It returns true for a primary click (clickButton 0) made
        /// while hovered. Clearing `clicked` before returning means widgets drawn later in the same
        /// pass see no click, so one press triggers at most one button.
        /// </summary>
        private bool SelectionEnterButton(Rect r, string label, bool enabled)
        {
            bool hovered = enabled && r.Contains(mouse);
            SelectionPanel(r, enabled ? (hovered ? Art.Hex("173b31") : Art.Hex("0b251f"))
                : Art.Hex("202a2b"), enabled ? (hovered ? Art.Hex("ffe3a8") : Art.Hex("c4a574"))
                : Art.Hex("686456"), false);
            // The top highlight line drops to a faint alpha when disabled, so the same layout
            // reads as inactive.
            Rect(new Rect(r.x + 8f, r.y + 8f, r.width - 16f, 2f), new Color(.56f,.88f,.64f,enabled?.52f:.10f));
            Rect(new Rect(r.x + 9f, r.yMax - 14f, r.width - UxPauseSessionTitle, 5f), new Color(0,0,0,.24f));
            Rect(new Rect(r.x + UxSdSep, r.y + 14f, r.width - 24f, UxPauseSessionTitle), new Color(.55f,.9f,.68f,hovered?.08f:.035f));
            SelectionPixel(new Rect(r.x + MobileTrackDivider, r.y + UxPauseSessionTitle, r.width - UxTabsButtonH, r.height - 36f), label, 4f,
                enabled ? Art.Hex("f2e7c5") : Art.Hex("8d9185"), true, false);
            if (!hovered || !clicked || clickButton != 0)
            {
                return false;
            }
            clicked = false;
            Sfx.Play("ui", 0.6f, 0.08f);
            return true;
        }

        /// <summary>
        /// Low-key text button with one of two icons. With `gear`, four squares sit around a frame
        /// with the label left-aligned after 44 px. Otherwise a different drawn icon sits on the
        /// left and the label is right-aligned. The click rule matches SelectionEnterButton, with
        /// the sound played at a lower volume.
        /// </summary>
        private bool SelectionQuietButton(Rect r, string label, int size, bool enabled, bool gear = false)
        {
            bool hovered = enabled && r.Contains(mouse);
            Color ink = !enabled ? Art.Hex("626a72") : hovered ? Art.Hex("f5e6be")
                : Art.Hex("c2bdce");
            if (gear)
            {
                Vector2 c = new Vector2(r.x + 17f, r.center.y);
                for (int i = 0; i < 4; i++)
                {
                    // Angles 0, pi/2, pi and 3pi/2 place the squares 9 px right of, below, left of
                    // and above the icon centre; each is shifted by -5 so it is centred on that
                    // point.
                    float angle = i * Mathf.PI * 0.5f;
                    Rect(new Rect(c.x + Mathf.Cos(angle) * 9f - 5f, c.y + Mathf.Sin(angle) * 9f - 5f,
                        10f, 10f), ink);
                }
                Frame(new Rect(c.x - 9f, c.y - 9f, UxPauseSessionTitle, UxPauseSessionTitle), ink, 4f);
                Text(new Rect(r.x + 44f, r.y, r.width - 44f, r.height), label, size, ink,
                    TextAnchor.MiddleLeft, true);
            }
            else
            {
                Vector2 c = new Vector2(r.x + 24f, r.center.y - 13f);
                Frame(new Rect(c.x, c.y, 20f, MobileTrackDivider), ink, 3f);
                Rect(new Rect(c.x + 8f, c.y + 11f, 20f, 4f), ink);
                Rect(new Rect(c.x + 21f, c.y + 6f, 4f, 5f), ink);
                Rect(new Rect(c.x + 25f, c.y + 10f, 4f, 6f), ink);
                Rect(new Rect(c.x + 21f, c.y + UxDeskReadPx, 4f, 5f), ink);
                Text(new Rect(r.x + UxSdBar, r.y, r.width - UxSdBar, r.height), label, size, ink,
                    TextAnchor.MiddleRight, true);
            }
            if (!hovered || !clicked || clickButton != 0)
            {
                return false;
            }
            clicked = false;
            Sfx.Play("ui", 0.5f, 0.08f);
            return true;
        }

        /// <summary>
        /// Opens the create form for `slot`: a blank name, class 0, no error and focus requested on
        /// the name field. The manage panel is closed and the delete and last-click trackers return
        /// to the same sentinel values SelectionClearState uses.
        /// </summary>
        private void SelectionStartCreate(int slot)
        {
            csManageOpen = false;
            csCreateSlot = slot;
            csName = "";
            csClass = 0;
            csError = "";
            csNameFocus = true;
            csDeleteArm = -9f;
            csLastClickSlot = -1;
        }

        /// <summary>
        /// Returns the screen to nothing selected and nothing in progress. Incrementing
        /// csEnterRequest and class03CreateRequest makes any callback still holding the old value
        /// drop its result. EnterRow's load callback, for example, compares its captured request
        /// with csEnterRequest.
        /// </summary>
        private void SelectionClearState()
        {
            class03CreateRequest++;
            MobileText.Close();
            mobileEnter = false;
            csManageOpen = false;
            csCreateSlot = -1;
            csSel = -1;
            csBusy = false;
            csError = "";
            csDeleteArm = -9f;
            csLastClickSlot = -1;
            csLastClick = -9f;
            csEnterRequest++;
            protOpen = false;
            // FocusControl is an IMGUI call, so it only runs when there is a current GUI event,
            // letting this reset also run outside an OnGUI pass.
            if (Event.current != null)
            {
                GUI.FocusControl(null);
            }
        }

        /// <summary>
        /// Clears state first so in-flight enter requests are invalidated before the session ends.
        /// If HeroSelectionReview.SignOut reports it handled the sign-out, Online.Logout is not
        /// called.
        /// </summary>
        private void SelectionSignOut()
        {
            SelectionClearState();
            if (!HeroSelectionReview.SignOut())
            {
                Online.Logout();
            }
        }

        /// <summary>
        /// Ignores null rows and any request made while another load is busy. A locked row only
        /// sets an error message.
        /// </summary>
        private void EnterRow(Online.CharRow row)
        {
            if (row == null || csBusy)
            {
                return;
            }
            if (row.locked == 1)
            {
                csError = "This hero is in a VIP slot. Renew VIP to play it again - it is kept safe.";
                return;
            }
            csManageOpen = false;
            csCreateSlot = -1;
            csDeleteArm = -9f;
            csLastClickSlot = -1;
            protOpen = false;
            if (Event.current != null)
            {
                GUI.FocusControl(null);
            }
            // Holds back primary input until the button is released, so the press that chose the
            // hero is not read again as primary input. It is repeated at 221 just before the game
            // is entered.
            GameInput.SuppressPrimaryUntilRelease();
            // If HeroSelectionReview accepts the row, it takes over entirely and no online load or
            // busy state is started.
            if (HeroSelectionReview.Enter(row))
            {
                return;
            }

            csBusy = true;
            csError = "";
            // The captured request number and account name let the callback detect a newer
            // request, a clear, or a change of account that happened while loading.
            int request = ++csEnterRequest;
            string account = Online.UserName ?? "";
            // WithSeat takes two callbacks. The second clears csBusy only if no newer request has
            // started, so it cannot unlock a later load that is still running.
            Online.WithSeat(() =>
            {
                Online.LoadChar(row.id, (Online.CharRow full) =>
                {
                    // `!this` is true once the Unity object has been destroyed. A stale result
                    // returns here without touching csBusy, which leaves it to whoever bumped the
                    // counter.
                    if (!this || request != csEnterRequest || !Online.SignedIn
                        || account != (Online.UserName ?? ""))
                    {
                        return;
                    }
                    csBusy = false;
                    if (full == null)
                    {
                        csError = "Could not load " + row.name + " - try again";
                        return;
                    }
                    // The loaded data is checked with CharSave.Readable before entering; if
                    // unreadable, nothing is entered and only an error is shown.
                    if (!CharSave.Readable(full.data))
                    {
                        csError = "This hero could not be loaded. Nothing was changed. Try again later.";
                        return;
                    }
                    GameInput.SuppressPrimaryUntilRelease();
                    Game.EnterCharacter(full);
                });
            }, () =>
            {
                if (request == csEnterRequest)
                {
                    csBusy = false;
                }
            });
        }

        private void DrawCreateHero()
        {
            DrawClassBanners(false);
        }

        /// <summary>
        /// The migrateStarted latch makes Game.MigrateGuest run once across repeated frames. While
        /// migrateError is null the waiting message shows. Once it is set, the error and a fallback
        /// button appear, and that button cancels PendingMigration and resets the latch.
        /// </summary>
        private void DrawMigrating()
        {
            DrawGateBackdrop();
            if (!migrateStarted)
            {
                migrateStarted = true;
                migrateError = null;
                Game.MigrateGuest(err => migrateError = err);
            }
            if (migrateError != null)
            {
                PixelFont.Draw(VW / 2f, UxStDeskH, "COULD NOT LINK YOUR HERO", 2.5f,
                    Art.Hex("ff7a6a"), true, true, true);
                Text(new Rect(0, 510, VW, 22), migrateError, 15, Art.Hex("c8c0b0"), TextAnchor.MiddleCenter, true);
                if (Button(new Rect(VW / 2f - UxDhudWing, 560, 300, 44), "Choose a hero instead", 16, true))
                {
                    Game.PendingMigration = false;
                    migrateStarted = false;
                }
                return;
            }
            PixelFont.Draw(VW / 2f, 480f, "BINDING YOUR HERO TO YOUR ACCOUNT...", 2.5f,
                Art.Hex("8affc0"), true, true, true);
        }

        /// <summary>
        /// Returns true while the banner should take the pointer: when the mouse is over it, or
        /// when the email popup opened. It returns false and draws nothing for non-guests,
        /// signed-in users, trial play or an open inventory. While shown, it resets migrateStarted
        /// so a later migration starts fresh, and it defers to the HUD or overlay variants when
        /// those are on.
        /// </summary>
        private bool DrawGuestBanner(Player p)
        {
            if (!Online.Guest || Online.SignedIn || Game.Trial)
            {
                return false;
            }
            if (invOpen)
            {
                return false;
            }
            migrateStarted = false;
            if (UxHudOn)
            {
                return UxGhGuestPill(p);
            }
            if (UxOvOn)
            {
                return UxOvGuestDesk(p);
            }
            // Centred horizontally, but never further left than x = 452.
            Rect r = new Rect(Mathf.Max(VW / 2f - 330f, 452f), 14f, 660f, UxTabsButtonH);
            ReserveNotice10(r);
            Block(r);
            Rect(r, new Color(NpcPromptOutTime, 0.05f, 0.05f, 0.9f));
            Frame(r, Art.Hex("ff9a5a"), 2f);
            // Blinks the status dot: full alpha for the first 0.6 s of each 1.2 s cycle, then 0.4.
            float dotPulse = Mathf.Repeat(Time.unscaledTime, 1.2f) < 0.6f ? 1f : 0.4f;
            Rect(new Rect(r.x + 14, r.y + 20, UxSdSep, UxSdSep), new Color(1f, 0.6f, 0.3f, dotPulse));
            Text(new Rect(r.x + 36, r.y + 6, 380, 20), "Playing as a guest", 15, Art.Hex("ffd0a0"), TextAnchor.UpperLeft, true);
            Text(new Rect(r.x + 36, r.y + MobileTrackDivider, 400, 20),
                Online.GoogleSignInSupported ? "Keep it forever: free account with email or Google" : "Keep it forever: free account with email",
                13, Art.Hex("c8a890"), TextAnchor.UpperLeft, true);
            if (Button(new Rect(r.xMax - 226, r.y + 8, 214, 36), "CREATE ACCOUNT", 15, true))
            {
                // If the email popup handles account creation, the move to the gate below is
                // skipped.
                if (OpenEmailPopupForGuest62(p))
                {
                    return true;
                }
                // A living player is moved to spawn with zero velocity and 3 units of invuln, and
                // the camera is snapped there. The gate then opens at step 0 with PendingMigration
                // set, so the guest hero is linked after sign-in.
                if (p != null && !p.dead)
                {
                    p.transform.position = World.Spawn;
                    p.vel = Vector3.zero;
                    p.invuln = 3f;
                    if (PixelCamera.I)
                    {
                        PixelCamera.I.SnapTo(p.transform.position);
                    }
                }
                Online.Guest = false;
                Game.PendingMigration = true;
                Game.ChoosingClass = true;
                gateStep = 0;
                gateFocus = true;
                Online.Status = "";
            }
            return r.Contains(mouse);
        }
    }
}
