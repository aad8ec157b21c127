/*
 * Computes point boxes for a sign-in card inside a landscape safe frame and tests that arithmetic
 * against itself. Compute takes the frame size, a view, which optional buttons exist and a top
 * offset. It sizes the card to fit the view's content and centers it. When space is short, it
 * first drops the subtitle and then shortens the email status line. Boxes a view does not use stay
 * all-zero and count as empty. Controls turns a layout into an ordered list of its non-empty
 * tappable boxes. SelfCheck runs Compute over a grid of screen sizes, insets, views and states,
 * checking containment, minimum size and overlap with the Overlap and Inside helpers.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Jalsafen {
    /// <summary>
    /// Layout of the landscape email sign-in card: the card, its close button,
    /// title, rule, subtitle, sign-in buttons, fields, status and actions.
    /// </summary>
    public static class EmailPopupLayout62 {
        /// <summary>
        /// Smallest frame Compute accepts. SelfCheck skips any size combination below it, so its
        /// Compute calls do not throw.
        /// </summary>
        public const float MinWidth = 500f;
        public const float MinHeight = 264f;
        /// <summary>
        /// Minimum edge of a tappable control. It is also the height of the header band, the
        /// buttons and the fields.
        /// </summary>
        public const float Target = 44f;
        public enum View { Choose, Email, Code, Wait }
        /// <summary>
        /// Compute stacks rows by adding to y, and Bottom is y + h, so y grows downward. A box with
        /// zero or negative width or height is Empty, which is how unused slots are skipped.
        /// </summary>
        public struct Box {
            public float x, y, w, h;
            public Box(float x, float y, float w, float h) { this.x=x; this.y=y; this.w=w; this.h=h; }
            public float Right { get { return x + w; } }
            public float Bottom { get { return y + h; } }
            public bool Empty { get { return w <= 0f || h <= 0f; } }
        }
        public sealed class Layout {
            public View view;
            public Box card, closeHit, close, title, rule, sub;
            public Box apple, google, email, code, status;
            /// <summary>
            /// Fixed slots; only the first fieldCount and actionCount entries are set for the
            /// current view.
            /// </summary>
            public readonly Box[] fields = new Box[2];
            public readonly Box[] actions = new Box[3];
            public int fieldCount, actionCount;
            /// <summary>
            /// Set when the subtitle was dropped or the email status line was shortened to fit.
            /// </summary>
            public bool compact;
        }
        public static Layout Compute(float width, float height, View view, bool apple,
                                     bool google, bool twoFields, int actions, float top) {
            // NaN fails every comparison, so it is checked explicitly. A top offset that is NaN or
            // negative becomes 0 instead of being rejected.
            if (float.IsNaN(width) || float.IsNaN(height) ||
                width < MinWidth || height < MinHeight)
                throw new ArgumentException("A landscape safe frame of at least " +
                    MinWidth.ToString() + " x " + MinHeight.ToString() +
                    " points is required.");
            if (float.IsNaN(top) || top < 0f) top = 0f;

            Layout l = new Layout { view=view };
            // Up to 520 wide with at least 6 points of margin on each side, floored to whole
            // points; a 500-wide frame gives 488, with inner 456.
            float cardW = (float)Math.Floor(Math.Min(520f, width - 12f));
            float pad = 16f, inner = cardW - pad * 2f;
            // Height available below the top offset, less 8 points; the card is centered in it.
            float cardH = height - top - 8f;
            float sub = view == View.Choose ? 18f : view == View.Code ? 18f : 0f;
            float gap = view == View.Choose ? 10f : 8f;
            bool social = view == View.Choose && (apple || google);
            float body;
            switch (view) {
            case View.Choose:
                // Body heights below the 54-point header: Choose with a social row is 52 + 44 + 6
                // + 18 = 120, Email 136, Code 122 and Wait 94.
                body = (social ? Target + 8f : 0f) + Target + 6f + 18f; break;
            case View.Email: body = Target + 8f + 32f + 8f + Target; break;
            case View.Code: body = Target + 8f + 26f + Target; break;
            default: body = 40f + 10f + Target; break;
            }
            // Header 54, optional subtitle plus gap, body, then 12 of bottom padding. Choose with
            // both social buttons needs 54 + 28 + 120 + 12 = 214. In a 280-high frame with top 0,
            // cardH is 272 and the card starts at y = 4 + 29 = 33.
            float need = 54f + (sub > 0f ? sub + gap : 0f) + body + 12f;
            // First fallback drops the subtitle. For Code in a 264-high frame with top 52, cardH
            // is 204, which is less than 214, so need falls to 188.
            if (need > cardH && sub > 0f) {
                l.compact = true;
                need -= sub + gap;
                sub = 0f;
            }
            float status = 32f;
            // Second fallback applies only to Email, which has no subtitle: status shrinks from 32
            // to 18, taking need from 202 to 188. The card height is need even if that still
            // exceeds cardH.
            if (need > cardH && view == View.Email) {
                l.compact = true;
                need -= 14f;
                status = 18f;
            }
            float x = (float)Math.Round((width - cardW) * 0.5f);
            // Centering adds nothing when the card is taller than the space, which keeps the card
            // 4 points below top.
            float y = (float)Math.Round(top + 4f + Math.Max(0f, (cardH - need) * 0.5f));
            l.card = new Box(x, y, cardW, need);
            // The hit area is the full 44-point top-right corner; the drawn 28-point button sits 8
            // points inside it.
            l.closeHit = new Box(x + cardW - Target, y, Target, Target);
            l.close = new Box(x + cardW - 8f - 28f, y + 8f, 28f, 28f);
            // Inset 48 on both sides, so the centered title never reaches the 44-wide close hit
            // area.
            l.title = new Box(x + 48f, y + 13f, cardW - 96f, 18f);
            l.rule = new Box(x + pad, y + Target, inner, 2f);
            float cx = x + pad, cy = y + 54f;
            if (sub > 0f) { l.sub = new Box(x + 48f, cy, cardW - 96f, sub); cy += sub + gap; }
            switch (view) {
            case View.Choose:
                if (social) {
                    // Two buttons share inner minus an 8-point gap. The second is right-aligned,
                    // so flooring widens the gap rather than overflowing; inner 456 gives 224-wide
                    // buttons 8 apart.
                    float w = (float)Math.Floor((inner - 8f) * 0.5f);
                    if (apple && google) { l.apple = new Box(cx, cy, w, Target); l.google = new Box(cx + inner - w, cy, w, Target); }
                    else if (apple) l.apple = new Box(cx, cy, inner, Target);
                    else l.google = new Box(cx, cy, inner, Target);
                    cy += Target + 8f;
                }
                l.email = new Box(cx, cy, inner, Target);
                cy += Target + 6f;
                l.status = new Box(cx, cy, inner, 18f);
                break;
            case View.Email: {
                l.fieldCount = twoFields ? 2 : 1;
                if (twoFields) {
                    float w = (float)Math.Floor((inner - 8f) * 0.5f);
                    l.fields[0] = new Box(cx, cy, w, Target);
                    l.fields[1] = new Box(cx + inner - w, cy, w, Target);
                } else {
                    l.fields[0] = new Box(cx, cy, inner, Target);
                }
                cy += Target + 8f;
                l.status = new Box(cx, cy, inner, status);
                cy += status + 8f;
                l.actionCount = 2;
                // The first button is a fixed 120 wide; the second takes the rest of the row after
                // an 8-point gap.
                l.actions[0] = new Box(cx, cy, 120f, Target);
                l.actions[1] = new Box(cx + 120f + 8f, cy, inner - 120f - 8f, Target);
                break; }
            case View.Code: {
                // At most 282 wide, centered on the card rather than on the inner area.
                float w = Math.Min(inner, 282f);
                l.code = new Box((float)Math.Round(x + (cardW - w) * 0.5f), cy, w, Target);
                cy += Target + 8f;
                l.status = new Box(cx, cy, inner, 18f);
                // Status height 18 plus an 8-point gap.
                cy += 26f;
                l.actionCount = 3;
                // The outer two buttons get the floored third and the middle one takes the
                // remainder, so the row fills inner exactly; inner 456 with gap 8 gives 146, 148
                // and 146.
                float wb = (float)Math.Floor((inner - gap * 2f) / 3f);
                l.actions[0] = new Box(cx, cy, wb, Target);
                l.actions[1] = new Box(cx + wb + gap, cy, inner - wb * 2f - gap * 2f, Target);
                l.actions[2] = new Box(cx + inner - wb, cy, wb, Target);
                break; }
            default:
                l.status = new Box(cx, cy, inner, 40f);
                cy += 50f;
                // Any actions value below 2, including zero or negative, yields one button, 200
                // wide and centered.
                l.actionCount = actions >= 2 ? 2 : 1;
                if (l.actionCount == 2) {
                    float w = (float)Math.Floor((inner - 8f) * 0.5f);
                    l.actions[0] = new Box(cx, cy, w, Target);
                    l.actions[1] = new Box(cx + inner - w, cy, w, Target);
                } else {
                    l.actions[0] = new Box((float)Math.Round(x + (cardW - 200f) * 0.5f), cy, 200f, Target);
                }
                break;
            }
            return l;
        }
        /// <summary>All tappable native controls in a deterministic order.</summary>
        public static List<KeyValuePair<string, Box>> Controls(Layout l) {
            List<KeyValuePair<string, Box>> r = new List<KeyValuePair<string, Box>>();
            Action<string, Box> add = delegate(string id, Box b) { if (!b.Empty) r.Add(new KeyValuePair<string, Box>(id, b)); };
            add("close", l.closeHit); add("apple", l.apple); add("google", l.google);
            add("email", l.email); add("code", l.code);
            for (int i = 0; i < l.fieldCount; i++) add("field" + i.ToString(), l.fields[i]);
            for (int i = 0; i < l.actionCount; i++) add("action" + i.ToString(), l.actions[i]);
            return r;
        }
        /// <summary>
        /// Requires more than 0.01 of shared extent on both axes, so boxes that only touch at an
        /// edge do not count as overlapping.
        /// </summary>
        private static bool Overlap(Box a, Box b) {
            return a.x < b.Right - 0.01f && b.x < a.Right - 0.01f &&
                   a.y < b.Bottom - 0.01f && b.y < a.Bottom - 0.01f;
        }
        /// <summary>
        /// Allows 0.01 of slack on each edge for float rounding.
        /// </summary>
        private static bool Inside(Box a, Box outer) {
            return a.x >= outer.x - 0.01f && a.y >= outer.y - 0.01f &&
                   a.Right <= outer.Right + 0.01f && a.Bottom <= outer.Bottom + 0.01f;
        }
        /// <summary>
        /// Checks the layout across display sizes, side insets, bottom insets, views
        /// and top offsets: everything inside the safe frame and the card, controls
        /// at least 44 points, nothing overlapping. Returns the failing cases.
        /// </summary>
        public static int SelfCheck(out int checks, out string report) {
            StringBuilder bad = new StringBuilder();
            int failures = 0;
            checks = 0;
            float[][] displays = new float[][] {
                new float[] { 640f, 280f }, new float[] { 667f, 375f },
                new float[] { 844f, 390f }, new float[] { 932f, 430f }
            };
            float[] insets = new float[] { 0f, 47f };
            float[] bottoms = new float[] { 0f, 21f };
            float[] tops = new float[] { 0f, 52f, 72f };
            foreach (float[] display in displays)
            foreach (float inset in insets)
            foreach (float bottom in bottoms) {
                // Side insets come off both sides of the width and the bottom inset off the
                // height. For example, 640 x 280 with bottom 21 leaves 259, below the minimum, so
                // that case is skipped.
                float w = display[0] - inset * 2f, h = display[1] - bottom;
                if (w < MinWidth || h < MinHeight) continue;
                foreach (View view in new View[] { View.Choose, View.Email, View.Code, View.Wait })
                for (int state = 0; state < 4; state++)
                foreach (float top in tops) {
                    // Two state bits drive the options. Bit 0 is passed as Compute's apple flag
                    // for Choose and as twoFields for Email, and it sets actions to 2. Bit 1 is
                    // passed as the google flag for Choose.
                    bool emailError = view == View.Choose && (state & 1) != 0;
                    bool appleGoogle = view == View.Choose && (state & 2) != 0;
                    bool code = view == View.Email && (state & 1) != 0;
                    int actions = 1 + (state & 1);
                    // Filters the grid per view: Choose runs its four states only at top 0, Wait
                    // states 0 and 1 at top 0, Code state 0 at each top, and Email states 0 and 1
                    // at each top. That makes 15 layouts per frame size.
                    if (view == View.Choose && top > 0f) continue;
                    if (view == View.Wait && (top > 0f || state > 1)) continue;
                    if (view == View.Code && state > 0) continue;
                    if (view == View.Email && state > 1) continue;
                    Layout l = Compute(w, h, view, emailError, appleGoogle, code, actions, top);
                    string id = display[0].ToString() + "x" + display[1].ToString() +
                                " inset " + inset.ToString() + " bottom " +
                                bottom.ToString() + " " + view.ToString() + " v" +
                                state.ToString() + " top " + top.ToString() + ": ";
                    // The safe frame starts at x 0 because side insets were already taken off w,
                    // and at y equal to the top offset.
                    Box safe = new Box(0, top, w, h - top);
                    // Comparing the report length with this value afterwards tells whether the
                    // case added any failure.
                    int before = bad.Length;
                    int localChecks = 0;
                    Action<bool, string> check = delegate(bool ok, string what) {
                        if (!ok) bad.Append(id).Append(what).Append('\n');
                    };
                    localChecks++; check(Inside(l.card, safe), "card outside the safe frame");
                    List<KeyValuePair<string, Box>> ctrls = Controls(l);
                    foreach (KeyValuePair<string, Box> c in ctrls) {
                        localChecks++; check(Inside(c.Value, l.card), c.Key + " outside the card");
                        localChecks++; check((c.Value.w >= Target - 0.01f) && (c.Value.h >= Target - 0.01f),
                                   c.Key + " smaller than 44");
                    }
                    // Each unordered pair of controls is checked once.
                    for (int i = 0; i < ctrls.Count; i++)
                    for (int j = i + 1; j < ctrls.Count; j++) {
                        localChecks++;
                        check(!Overlap(ctrls[i].Value, ctrls[j].Value), ctrls[i].Key + " overlaps " + ctrls[j].Key);
                    }
                    KeyValuePair<string, Box>[] text = new KeyValuePair<string, Box>[] {
                        new KeyValuePair<string, Box>("title", l.title),
                        new KeyValuePair<string, Box>("sub", l.sub),
                        new KeyValuePair<string, Box>("status", l.status),
                        new KeyValuePair<string, Box>("rule", l.rule)
                    };
                    // Empty text boxes, such as a dropped subtitle, are skipped. Text is tested
                    // against the close hit area on its own line, so close is left out of the
                    // control loop.
                    foreach (KeyValuePair<string, Box> t in text)
                    if (!t.Value.Empty) {
                        localChecks++; check(Inside(t.Value, l.card), t.Key + " outside the card");
                        localChecks++; check(!Overlap(t.Value, l.closeHit), t.Key + " under the close button");
                        foreach (KeyValuePair<string, Box> c in ctrls)
                        if (c.Key != "close") { localChecks++; check(!Overlap(t.Value, c.Value), t.Key + " overlaps " + c.Key); }
                    }
                    // A Choose layout fails without the email button.
                    localChecks++; check(view != View.Choose || !l.email.Empty, "no email action");
                    checks += localChecks;
                    // Counts cases with at least one failed check, not individual checks; checks
                    // holds the total number of checks made.
                    if (bad.Length != before) failures++;
                }
            }
            report = bad.ToString();
            return failures;
        }
    }
}
