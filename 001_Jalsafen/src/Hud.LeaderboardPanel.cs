/*
 * Draws several IMGUI parts of the HUD. The first is a two-step email-protection popup: step 0
 * sends a code, and step 1 takes a six-digit code that can auto-submit and offers a resend after
 * 30 seconds. The second is a leaderboard panel with board tabs and an all-time/today filter. The
 * third is a set of event trackers: the nearest rare with an off-screen edge arrow, the Shadow
 * Rift banner and the Daily Gauntlet clock. The rest are an account tag, a 9x9 pixel glyph and
 * number-highlighted rich text. DrawLinkEmail, SendLinkCode and their Online.Call callbacks share
 * the prot* fields, while DrawLeaderboard and the static RefreshBoard share the lb* fields, so
 * results change what the next GUI pass draws.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>Protect-account popup: an email + a 6-digit code, confirms own email. Done from the app.</summary>
        void DrawLinkEmail()
        {
            Rect(new Rect(0, 0, VW, VH), new Color(0.02f, 0.01f, 0.05f, 0.78f));
            // A null Account counts as having no password, so the password row is hidden and not
            // required.
            bool hasPw = Online.Account != null && Online.Account.password;
            // Height fits the content: step 0 is 280 tall, plus one 76px password row when the
            // account has a password (280 + 76 = 356); step 1 is a fixed 324.
            float ph = protStep == 0 ? (hasPw ? 356f : 280f) : 324f;
            Rect pr = new Rect(VW / 2f - 260f, 300f, 520, ph);
            Frame(new Rect(pr.x - 4, pr.y - 4, pr.width + 8, pr.height + 8), Art.Hex("b77bff"), 3);
            Panel(pr, 0.97f);

            bool esc = Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape;
            // Closing is handled before any field is drawn, and the return skips the rest of the
            // popup for this event.
            if (CloseX(pr) || esc) { CloseEmailLinkUi08(); return; }
            // Enter comes from a KeyDown of Return or keypad Enter, or from TakeMobileEnter; it
            // only acts below when the current step's button would be enabled.
            bool enter = (Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter)) || TakeMobileEnter();
            float fx = pr.x + 30, fw = pr.width - 60;

            if (protStep == 0)
            {
                PixelFont.Draw(pr.center.x, pr.y + 24, "PROTECT YOUR HERO", 2.6f, GGold, true, true);
                Text(new Rect(pr.x, pr.y + 54, pr.width, 22), "We'll send a 6-digit code to confirm it's yours.", 15, GDim, TextAnchor.MiddleCenter, true);
                float y = pr.y + 90;
                Text(new Rect(fx, y, fw, 18), "EMAIL", 12, GDim, TextAnchor.UpperLeft, true);
                // The name is set just before the field so that GUI.FocusControl can target it by
                // name.
                GUI.SetNextControlName("pemail");
                protEmail = TF(new Rect(fx, y + 20, fw, 44), protEmail, 254, MobileText.Kind.Email, "pemail", false, "Email");
                // protFocus is a one-shot request set by callbacks and "change email"; it is
                // cleared once focus is given so the field can be left afterwards.
                if (protFocus) { GUI.FocusControl("pemail"); protFocus = false; }
                y += 76;
                if (hasPw)
                {
                    Text(new Rect(fx, y, fw, 18), "YOUR PASSWORD", 12, GDim, TextAnchor.UpperLeft, true);
                    protPass = PassInput(new Rect(fx, y + 20, fw, 44), protPass, "ppass");
                    y += 76;
                }
                Text(new Rect(fx, y, fw, 22), protMsg, 15, protBad ? GRed : GMint, TextAnchor.UpperLeft, true);
                // The email is trimmed before checking and sending, so surrounding spaces never
                // reach the server.
                string em = (protEmail ?? "").Trim();
                // The button and Enter share one gate: a valid-looking email, a non-empty password
                // only when the account has one, and no request already in flight.
                bool ok = IsMail(em) && (!hasPw || (protPass ?? "").Length > 0) && !Online.Busy;
                if (Button(new Rect(fx, y + 30, fw, 52), Online.Busy ? "SENDING..." : "SEND CODE", 18, ok) || (enter && ok))
                    SendLinkCode(em);
            }
            else
            {
                PixelFont.Draw(pr.center.x, pr.y + 24, "CHECK YOUR INBOX", 2.6f, GGold, true, true);
                Text(new Rect(pr.x, pr.y + 52, pr.width, 20), "Enter the code we sent to", 15, GDim, TextAnchor.MiddleCenter, true);
                Text(new Rect(pr.x, pr.y + 72, pr.width, 22), protEmail, 17, GCyan, TextAnchor.MiddleCenter, true);
                // CodeBoxes gets the focus request for this draw only, and the flag is cleared
                // right after, whatever CodeBoxes did.
                protCode = CodeBoxes(new Rect(pr.center.x - 206, pr.y + 108, 412, 66), protCode, "pcode", protFocus);
                protFocus = false;
                Text(new Rect(fx, pr.y + 186, fw, 22), protMsg, 15, protBad ? GRed : GMint, TextAnchor.MiddleCenter, true);
                bool full = protCode.Length == 6;
                bool confirm = full && !Online.Busy;
                // Auto-submit fires once per distinct code: protLastAuto records the submitted
                // code. For example, if "123456" is rejected, protCode is cleared, and retyping
                // "123456" does not auto-send again, though CONFIRM still works.
                bool auto = full && protCode != protLastAuto && !Online.Busy; // last digit typed, once per code
                if (Button(new Rect(fx, pr.y + 214, fw, 52), Online.Busy ? "CHECKING..." : "CONFIRM", 18, confirm) || (enter && confirm) || auto)
                {
                    protLastAuto = protCode;
                    // On success the popup closes; on failure the server's detail (or "Wrong
                    // code.") shows in red, and the boxes are emptied and refocused for a new try.
                    Online.Call("/api/account/email/verify",
                        new Online.Body { email = (protEmail ?? "").Trim(), code = protCode },
                        res => { if (res.ok) protOpen = false; else { protMsg = res.detail ?? "Wrong code."; protBad = true; protCode = ""; protFocus = true; } });
                }
                // Going back keeps the typed email, so step 0 shows it again for editing.
                if (Button(new Rect(fx, pr.y + 278, 170, 28), "< change email", 13, true))
                { protStep = 0; protMsg = ""; protFocus = true; }
                // The cooldown counts from protCodeAt, set when a send succeeds. For example,
                // 12.3s later cool is 17.7 and the text reads "resend in 18s"; at zero or below
                // the resend button appears instead.
                float cool = 30f - (Time.unscaledTime - protCodeAt);
                if (cool > 0) Text(new Rect(fx + fw - 260, pr.y + 282, 260, 22), "no email? check spam - resend in " + Mathf.CeilToInt(cool) + "s", 13, GDim, TextAnchor.UpperRight, true);
                else if (Button(new Rect(fx + fw - 180, pr.y + 278, 180, 28), "resend code", 13, !Online.Busy)) SendLinkCode((protEmail ?? "").Trim());
            }
        }

        /// <summary>
        /// Posts the email together with protPass, which may be empty when no password row was
        /// shown. Only a response with verify set moves to step 1. That switch resets the code,
        /// auto-submit memory and message, and stamps the time for the resend cooldown.
        /// </summary>
        void SendLinkCode(string em)
        {
            Online.Call("/api/account/email", new Online.Body { email = em, password = protPass }, res =>
            {
                if (res.verify) { protStep = 1; protCode = ""; protLastAuto = ""; protMsg = ""; protBad = false; protFocus = true; protCodeAt = Time.unscaledTime; }
                else { protMsg = res.detail ?? "Could not send the code."; protBad = true; }
            });
        }

        /// <summary>
        /// Built lazily on first use and cached in fieldStyle. The 1x1 texture gives a flat
        /// background for normal, focused and hover states, and DontUnloadUnusedAsset keeps it from
        /// being freed by Unity's unused-asset unloading.
        /// </summary>
        GUIStyle FieldStyle()
        {
            if (fieldStyle == null)
            {
                fieldStyle = new GUIStyle(GUI.skin.textField) { fontSize = 18, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(10, 10, 4, 4) };
                var t = new Texture2D(1, 1) { hideFlags = HideFlags.DontUnloadUnusedAsset };
                t.SetPixel(0, 0, new Color(0.1f, 0.1f, 0.15f)); t.Apply();
                fieldStyle.normal.background = fieldStyle.focused.background = fieldStyle.hover.background = t;
                fieldStyle.normal.textColor = fieldStyle.focused.textColor = fieldStyle.hover.textColor = Art.Hex("f0e8d8");
            }
            return fieldStyle;
        }

        /// <summary>
        /// Fetches the selected board with the today/all-time flag and schedules the next automatic
        /// refresh 3 seconds out. Whatever the callback delivers replaces lbData; a null there
        /// makes the panel show the server error text.
        /// </summary>
        static void RefreshBoard(bool clear = true)
        {
            // clear=false, used by the periodic refresh, keeps the old rows on screen while
            // loading.
            if (clear) lbData = null; // a tab switch must not flash the previous board's rows
            lbNext = Time.unscaledTime + 3f;
            lbLoading = true;
            Online.FetchBoard(lbBoards[lbBoard], lbDaily, b => { lbData = b; lbLoading = false; });
        }

        /// <summary>The leaderboard panel over the pause screen. Returns true if the cursor is over it.</summary>
        bool DrawLeaderboard()
        {
            // When UxRkRoute is set, DrawRankUnified draws the panel and none of the code below
            // runs.
            if (UxRkRoute)
                return DrawRankUnified();
            Rect r = new Rect(VW / 2f - 360f, 110f, 720f, 720f);
            // Auto-refresh runs when nothing is loading and either the 3-second timer has passed
            // or Online.LastPost is newer than the last post seen. lbSeenPost is updated first, so
            // one post triggers one fetch.
            if (!lbLoading && (Time.unscaledTime > lbNext || Online.LastPost > lbSeenPost)) { lbSeenPost = Online.LastPost; RefreshBoard(false); }

            Panel(r, 0.96f);
            // a marquee banner behind the title
            Color gold = Art.Hex("ffe08a");
            Rect head = new Rect(r.x + 6, r.y + 6, r.width - 12, 56);
            Rect(head, new Color(0.10f, 0.08f, 0.05f, 1f));
            // Six centred bands 600, 500, 400, 300, 200 and 100 px wide, each at alpha 0.025; they
            // overlap most in the middle, where the stack reaches about 0.15, giving a soft glow.
            for (int b = 0; b < 6; b++)
                Rect(new Rect(head.x + head.width / 2f - (300 - b * 50), head.y, (300 - b * 50) * 2, head.height), new Color(gold.r, gold.g, gold.b, 0.025f));
            Rect(new Rect(head.x, head.yMax - 2, head.width, 2), new Color(gold.r, gold.g, gold.b, 0.45f));
            // a blinking pixel lamp
            Rect(new Rect(r.xMax - 70, r.y + 26, 8, 8), (Mathf.Repeat(Time.unscaledTime, 1f) < 0.5f) ? Art.Hex("8affc0") : Art.Hex("2a5a3a"));
            Text(new Rect(r.xMax - 58, r.y + 19, 50, 20), "LIVE", 12, Art.Hex("8affc0"), TextAnchor.UpperLeft, true);
            PixelFont.Draw(r.center.x, r.y + 18, "LEADERBOARDS", 5, Art.Hex("ffe08a"), true, true);
            // The 680px between the margins is split evenly across the tabs. The active tab's
            // button is disabled, so a click always changes the board, and a change clears the
            // rows.
            float bw = (r.width - 40f) / lbBoards.Length;
            for (int i = 0; i < lbBoards.Length; i++)
                if (Button(new Rect(r.x + 20 + i * bw, r.y + 70, bw - 6, 36), Online.BoardTitle(lbBoards[i]), 12, lbBoard != i))
                { lbBoard = i; RefreshBoard(); }
            // The ALL TIME/TODAY filter appears only on boards other than "daily"; each button is
            // disabled while its mode is already selected.
            if (lbBoards[lbBoard] != "daily")
            {
                // practice boards support a daily breakdown
                if (Button(new Rect(r.x + 20, r.y + 112, 140, 30), "ALL TIME", 12, lbDaily)) { lbDaily = false; RefreshBoard(); }
                if (Button(new Rect(r.x + 166, r.y + 112, 140, 30), "TODAY", 12, !lbDaily)) { lbDaily = true; RefreshBoard(); }
            }

            float y = r.y + 156;
            // The checks run in order: loading with no rows shows "Loading...", no rows and not
            // loading shows the error with BaseUrl, an empty list shows the invitation, and
            // anything else draws rows.
            if (lbLoading && lbData == null)
                Text(new Rect(r.x, y, r.width, 24), "Loading...", 16, Color.white, TextAnchor.MiddleCenter, true);
            else if (lbData == null)
                Text(new Rect(r.x, y, r.width, 48), "Can't reach the server.\n" + Online.BaseUrl, 15, Art.Hex("ff8a7a"), TextAnchor.MiddleCenter, true);
            else if (lbData.top == null || lbData.top.Length == 0)
                Text(new Rect(r.x, y, r.width, 24), "No scores yet - be the first!", 16, Art.Hex("c8c0b0"), TextAnchor.MiddleCenter, true);
            else
                for (int n = 0; n < lbData.top.Length && n < 20; n++)
                {
                    var row = lbData.top[n];
                    // Your own row is matched by name, and only while signed in.
                    bool me = Online.SignedIn && row.name == Online.UserName;
                    // Rank colours win: ranks 1 to 3 keep gold, silver and bronze even on your own
                    // row, which turns green only below the top three.
                    Color col = row.rank == 1 ? Art.Hex("ffd34a") : row.rank == 2 ? Art.Hex("e0e8f0") : row.rank == 3 ? Art.Hex("e0a070") : me ? Art.Hex("8affc0") : Art.Hex("e8e0d0");
                    // Even rows get a faint stripe; your own row adds a green band over it.
                    if (n % 2 == 0) Rect(new Rect(r.x + 16, y - 2, r.width - 32, 24), new Color(1, 1, 1, 0.025f));
                    if (me) Rect(new Rect(r.x + 16, y - 2, r.width - 32, 24), new Color(0.2f, 0.5f, 0.3f, 0.35f));
                    // top 3: a trophy before the rank
                    if (row.rank <= 3)
                    {
                        // The trophy is pixel art: two ribbon marks, a black outline, a cup in the
                        // rank colour and a white glint. The rank text moves right to x+50 to make
                        // room for it.
                        float tx = r.x + 30, ty = y + 1;
                        Rect(new Rect(tx + 2, ty - 3, 3, 6), Art.Hex("c84a4a")); Rect(new Rect(tx + 7, ty - 3, 3, 6), Art.Hex("4a6ac8"));
                        Rect(new Rect(tx + 1, ty + 3, 10, 12), Color.black); Rect(new Rect(tx - 1, ty + 5, 14, 8), Color.black);
                        Rect(new Rect(tx + 2, ty + 4, 8, 10), col);
                        Rect(new Rect(tx, ty + 6, 12, 6), col);
                        Rect(new Rect(tx + 3, ty + 6, 2, 2), Color.white);
                        PixelFont.Draw(r.x + 50, y + 3, "#" + row.rank, 2, col, false, true);
                    }
                    else
                        PixelFont.Draw(r.x + 30, y + 3, "#" + row.rank, 2, col, false, true);
                    Text(new Rect(r.x + 90, y, 300, 22), Loc.Raw(row.name), 16, col, TextAnchor.UpperLeft, true);
                    if (row.vip == 1)
                    {
                        // CalcSize depends on the font size, so it is set on the shared style
                        // before measuring.
                        style.fontSize = 16;
                        // The chip goes after the name. The name's width is measured with the
                        // shared style at size 16, capped at 290 to match the 300px name rect,
                        // plus an 8px gap. For example, a 120px name puts the chip at r.x + 218.
                        float chipX = r.x + 90 + Mathf.Min(style.CalcSize(new GUIContent(row.name)).x, 290f) + 8;
                        Rect(new Rect(chipX, y + 5, 26, 12), new Color(0.29f, 0.17f, 0.52f, 0.95f));
                        PixelFont.Draw(chipX + 13, y + 8, "VIP", 1.1f, Art.Hex("fae08c"), true, true);
                    }
                    string ds = TwitchLink.LiveChannel(row.name);
                    if (ds != null)
                    {
                        style.fontSize = 16;
                        float nameW = style.CalcSize(new GUIContent(row.name)).x;
                        float dw = LiveBadgeWidth(1.5f);
                        // The badge centre sits half its width past the name's end plus a 14px
                        // gap, using the same capped name width as the VIP chip.
                        LiveBadge(r.x + 90 + Mathf.Min(nameW, 290f) + 14 + dw / 2f, y + 20, ds, 1f, 1.5f, true, TwitchLink.LiveSite(row.name));
                    }
                    string val = FormatScore(lbBoards[lbBoard], row.value);
                    // Scores are right-aligned 30px inside the panel by subtracting the pixel
                    // width of the text.
                    PixelFont.Draw(r.xMax - 30 - PixelFont.Width(val, 2), y + 3, val, 2, col, false, true);
                    y += 26;
                }
            // The footer shows your rank when the server returned one above zero, a guest hint
            // when signed out, and nothing for a signed-in player without a rank.
            if (lbData != null && lbData.me != null && lbData.me.rank > 0)
                Text(new Rect(r.x, r.yMax - 64, r.width, 22), "You: #" + lbData.me.rank + "  ·  " + FormatScore(lbBoards[lbBoard], lbData.me.value), 15, Art.Hex("8affc0"), TextAnchor.MiddleCenter, true);
            else if (!Online.SignedIn)
                Text(new Rect(r.x, r.yMax - 64, r.width, 22), "Playing as guest - sign in from the pause menu to compete", 14, Art.Hex("c8c0b0"), TextAnchor.MiddleCenter, true);

            if (Button(new Rect(r.center.x - 70, r.yMax - 38, 140, 28), "CLOSE (K)", 12, true)) lbOpen = false;
            // The panel still reports hover for this event even when CLOSE was just pressed.
            return r.Contains(mouse);
        }

        static string FormatScore(string board, long v)
        {
            // Daily values are milliseconds, turned into seconds for Rift.FormatTime.
            if (board == "daily") return Rift.FormatTime(v / 1000f);
            // Style values are seconds: 125 becomes "2m 5s".
            if (board == "style") return (v / 60) + "m " + (v % 60) + "s";
            if (board == "level") return "LV " + v;
            return v.ToString();
        }

        // ---------------- events --------------------------------------

        /// <summary>
        /// The nearest rare, always on, with an escape countdown once it starts to flee.
        /// </summary>
        void DrawRareCard(Player p, float y)
        {
            // A linear scan over Unit.All keeps the closest living, non-boss rare that is not on
            // the player's team. Squared distances are compared, so no square root is taken inside
            // the loop.
            Unit hot = null;
            float best = float.MaxValue;
            foreach (var u in Unit.All)
                if (u && !u.dead && u.rare && !u.isBoss && u.team != Team.Player)
                {
                    float d = (u.Pos - p.Pos).sqrMagnitude;
                    if (d < best) { best = d; hot = u; }
                }
            if (hot == null) return;

            var e = hot as Enemy;
            // A negative EscapesIn means the rare is not fleeing; rares that are not Enemy get -1
            // and never show the chase.
            float esc = e != null ? e.EscapesIn : -1f;
            bool escaping = esc >= 0f;
            bool hunt = e != null && e.rareId == RareId.Vagrant;
            // The card grows to 64px while escaping to fit the countdown row.
            var card = new Rect(18, y, 300, escaping ? 64f : 50f);
            Rect(card, new Color(0.06f, 0.045f, 0.01f, 0.82f));
            Frame(card, new Color(1f, 0.83f, 0.29f, escaping ? 1f : 0.7f), escaping ? 2 : 1);
            PixelFont.Draw(card.x + 10, card.y + 8, escaping ? "TREASURE CHASE" : hunt ? "TREASURE HUNT" : "RARE HUNT", 1.8f, Art.Hex("ffd34a"), false, true);
            // The square root is taken only for the winner: a best of 400 shows "20m".
            string dist = Mathf.RoundToInt(Mathf.Sqrt(best)) + "m";
            PixelFont.Draw(card.xMax - 10 - PixelFont.Width(dist, 1.6f), card.y + 9, dist, 1.6f, Art.Hex("e8dcc8"), false, true);
            Text(new Rect(card.x + 10, card.y + 24, card.width - 20, 18), hot.displayName + "  ·  Lv " + hot.level, 12, Art.Hex("f0e0b0"), TextAnchor.UpperLeft, true);
            Rect(new Rect(card.x + 1, card.y + 46, (card.width - 2) * Mathf.Clamp01(hot.HpFrac), 3), Art.Hex("ffb02a"));
            if (escaping)
            {
                // The bar is scaled against 24 seconds over its 170px track: 12s left draws 85px.
                float frac = esc / 24f;
                // Under 6 seconds the text and bar flash red four times a second, on for 0.125s
                // and off for 0.125s.
                bool urgent = esc < 6f && (Mathf.Repeat(Time.unscaledTime * 4f, 1f) < 0.5f);
                PixelFont.Draw(card.x + 10, card.y + 52, "ESCAPES IN " + Mathf.CeilToInt(esc) + "S", 1.4f, urgent ? Art.Hex("ff6a5a") : Art.Hex("ffe8b0"), false, true);
                Rect(new Rect(card.x + 120, card.y + 54, (card.width - 130) * frac, 5), urgent ? Art.Hex("ff6a5a") : Art.Hex("ffd34a"));
            }
            // Fleeing rares and Vagrant hunts get a gold TREASURE arrow; other rares get a RARE
            // arrow.
            EdgeArrow(hot.Pos, (escaping || hunt) ? Art.Hex("ffd34a") : Art.Hex("ffb02a"), (escaping || hunt) ? "TREASURE" : "RARE");
        }

        /// <summary>If a world point is off-screen, draw an edge arrow toward it.</summary>
        void EdgeArrow(Vector3 world, Color col, string label)
        {
            Vector2 g = ToGUI(world);
            // A point counts as off-screen within 40px of any edge; points whose GUI x is below
            // -900 get no arrow.
            if (g.x >= -900f && (g.x <= 40 || g.x >= VW - 40 || g.y <= 40 || g.y >= VH - 40))
            {
                Vector2 c = new Vector2(VW / 2, VH / 2);
                Vector2 d = (g - c).normalized;
                // s is the distance along d to the rectangle inset 60px from the screen edges. The
                // 0.001 floor avoids division by zero on a pure horizontal or vertical direction.
                // With VW 1920, VH 1080 and d = (1,0), s = 900 and the arrow sits at (1860, 540).
                float s = Mathf.Min((VW / 2 - 60) / Mathf.Max(0.001f, Mathf.Abs(d.x)), (VH / 2 - 60) / Mathf.Max(0.001f, Mathf.Abs(d.y)));
                Vector2 p = c + d * s;
                // bp alternates between 0 and 2 each half second, so the marker pulses by 2px.
                float bp = Mathf.Floor(Mathf.Repeat(Time.unscaledTime * 2f, 1f) * 2) * 2f;
                Rect(new Rect(p.x - 7 - bp / 2, p.y - 7 - bp / 2, 14 + bp, 14 + bp), Color.black);
                Rect(new Rect(p.x - 5 - bp / 2, p.y - 5 - bp / 2, 10 + bp, 10 + bp), col);
                Vector2 tip = p + d * 14f;
                Rect(new Rect(tip.x - 3, tip.y - 3, 6, 6), col);
                // The label sits on the opposite side of the marker from the tip, so it does not
                // cover the arrow.
                PixelFont.Draw(p.x - d.x * 34, p.y - d.y * 24 - 4, label, 1.4f, col, true, true);
            }
        }

        /// <summary>
        /// Event trackers: the nearest rare, the Shadow Rift banner and the Daily Gauntlet clock.
        /// </summary>
        void DrawGauntletTimer()
        {
            // Notices16On routes to DrawTrackers16, and Show12 or wkVisible can hide the trackers
            // entirely.
            if (Notices16On) { DrawTrackers16(); return; }
            if (!Show12(HudPart12.Events))
                return;

            if (wkVisible) return;
            var rift = Rift.Current;

            // Nearest rare, while the player is alive; it moves below the rift banner when that shows.
            if (Player.I && !Player.I.dead && ShowDetail12(HudPart12.Events) && !JourneyFocus)
                DrawRareCard(Player.I, rift && !rift.daily && !rift.Completed ? 356 : 300);

            // The rift banner, only while the rift is open and not yet completed.
            if (rift && !rift.daily && !rift.Completed && Player.I && !JourneyFocus)
            {
                var p = Player.I;
                // Before the first wave, beyond 17m the banner shows the distance and closer in it
                // prompts the player to approach.
                float d = (rift.transform.position - p.Pos).magnitude;
                var r = new Rect(18, 300, 300, 50);
                Rect(r, new Color(0.04f, 0.02f, 0.06f, 0.82f));
                Frame(r, new Color(0.75f, 0.5f, 1f, 0.7f), 1);
                PixelFont.Draw(r.x + 10, r.y + 8, "SHADOW RIFT", 1.8f, Art.Hex("c080ff"), false, true);
                string state = rift.Wave == 0
                    ? (d > 17f ? Mathf.RoundToInt(d) + "m away" : "step closer to open it")
                    : "Wave " + rift.Wave + "/3  ·  " + rift.Alive + " left";
                Text(new Rect(r.x + 10, r.y + 24, r.width - 20, 18), state, 12, Art.Hex("d8c8f0"), TextAnchor.UpperLeft, true);
                if (rift.Wave == 0)
                {
                    // The close timer is clamped at zero and turns red under 30 seconds; the bar
                    // below is scaled against 210 seconds.
                    string t = Mathf.CeilToInt(Mathf.Max(0, rift.ClosesIn)) + "s";
                    PixelFont.Draw(r.xMax - 10 - PixelFont.Width(t, 1.6f), r.y + 9, t, 1.6f, rift.ClosesIn < 30 ? Art.Hex("ff8a6a") : Art.Hex("e8dcc8"), false, true);
                    Rect(new Rect(r.x + 1, r.yMax - 4, (r.width - 2) * Mathf.Clamp01(rift.ClosesIn / 210f), 3), Art.Hex("c080ff"));
                }
                else
                    for (int i = 0; i < 3; i++) Rect(new Rect(r.xMax - 40 + i * 10, r.y + 10, 7, 7), i < rift.Wave ? Art.Hex("c080ff") : new Color(1, 1, 1, 0.15f));
            }
            if (!Rift.DailyRunning) return;
            var dr = Rift.Current;
            // The clock is gold while dailyT is above zero and grey otherwise.
            PixelFont.Draw(VW / 2, 70, Rift.FormatTime(dr.dailyT), 5, dr.dailyT > 0 ? Art.Hex("ffd34a") : Art.Hex("c8c0b0"), true, true);
            PixelFont.Draw(VW / 2, 112, "DAILY GAUNTLET", 2, Art.Hex("c080ff"), true, true);
        }

        // ---------------- account -------------------------------------

        /// <summary>
        /// Bottom-right of the screen: the signed-in user name, green while the server answers
        /// and light red while <see cref="Online.ServerUp"/> is false; GUEST when signed out.
        /// </summary>
        void DrawAccountTag()
        {
            // When UxOvOn is set, UxOvAccountTag draws the tag instead.
            if (UxOvOn) { UxOvAccountTag(); return; }
            string s = Online.SignedIn ? Online.UserName : "GUEST";
            Color c = Online.SignedIn ? (Online.ServerUp ? Art.Hex("8affc0") : Art.Hex("ffb08a")) : Art.Hex("a09880");
            // The name is right-aligned 18px from the right edge using its pixel-font width.
            PixelFont.Draw(VW - 18 - PixelFont.Width(s, 2), VH - 18, s, 2, c, false, true);
        }

        /// <summary>Pixel 9x9 glyph, scaled to px, with a drop shadow.</summary>
        void Glyph(Patron p, float cx, float cy, float px, Color c)
        {
            // A patron without an entry in patronGlyph falls back to the Duo glyph.
            if (!patronGlyph.TryGetValue(p, out string[] g)) g = patronGlyph[Patron.Duo];
            // Centres the 9x9 grid on (cx, cy): half of nine cells is 4.5 cells.
            float x0 = cx - 4.5f * px, y0 = cy - 4.5f * px;
            for (int row = 0; row < 9; row++)
                for (int col = 0; col < 9; col++)
                    if (g[row][col] == '#') Rect(new Rect(x0 + col * px + px * 0.5f, y0 + row * px + px * 0.5f, px, px), new Color(0, 0, 0, c.a * 0.6f));
            for (int row = 0; row < 9; row++)
                for (int col = 0; col < 9; col++)
                    // top four glyph rows lean toward white so the icon reads as a light, not a flat disc
                    if (g[row][col] == '#') { var cc = row < 4 ? Color.Lerp(c, Color.white, 0.35f) : c; Rect(new Rect(x0 + col * px, y0 + row * px, px, px), cc); }
        }

        /// <summary>
        /// Wraps numbers in a gold colour tag: an optional sign, digits and an optional decimal,
        /// then an optional space and %, or an s or x ending a word. For example, "+15% for 3s"
        /// colours "+15%" and "3s".
        /// </summary>
        static string Highlight(string s)
            => System.Text.RegularExpressions.Regex.Replace(s ?? "", @"([+\-]?\d+(\.\d+)?\s?(%|s\b|x\b)?)", "<color=#ffd34a>$1</color>");

        void RichText(Rect r, string text, int size, Color c)
        {
            // Built once as a rich-text, word-wrapped copy of style; only the font size changes
            // per call.
            if (richStyle == null) richStyle = new GUIStyle(style) { richText = true, wordWrap = true, alignment = TextAnchor.UpperCenter };
            richStyle.fontSize = size;
            text = Loc.T(text); // localize before the number highlight (colours are markup, not prose)
            // The shadow uses text with every <...> tag stripped, because colour markup in it
            // would override the near-black shadow colour.
            string plain = System.Text.RegularExpressions.Regex.Replace(text, "<.*?>", "");
            richStyle.normal.textColor = new Color(0, 0, 0, 0.85f);
            GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), plain, richStyle);
            richStyle.normal.textColor = c;
            GUI.Label(r, Highlight(text), richStyle);
        }
    }
}
