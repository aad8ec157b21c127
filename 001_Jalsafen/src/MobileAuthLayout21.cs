/*
 * Computes the rectangles for a landscape sign-in screen from the safe frame size, the keyboard
 * top, the current form and two flags, and returns them in a new Layout that the caller draws.
 * Compute is the entry point. With garden set it hands everything to ComputeGarden24; otherwise it
 * builds a one-row compact strip when it judges a keyboard present, or a fixed-size card near the
 * top-left. The garden path builds either a short keyboard strip or a centred or right-aligned
 * column, dropping title, spacing and label space step by step until the content fits. Nothing is
 * kept between calls.
 */
using System;

namespace Jalsafen
{
    public static class MobileAuthLayout21
    {
        /// <summary>
        /// The field count follows from the form: Entry and ProviderWait have none, Signup has
        /// three, Reset has two and every other form has one. Both layout paths write out this same
        /// mapping.
        /// </summary>
        public enum Form { Entry, Identity, Password, Signup, Code, Reset, Recover, ProviderName, ProviderWait }

        /// <summary>
        /// Rejects NaN and both infinities. The garden path uses it to refuse such frame sizes and
        /// to sort keyboardTop into its cases.
        /// </summary>
        private static bool Finite24(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Garden variant of Compute. Unlike Compute it sets garden, leaves panelCap at zero, and
        /// fills keyboardEstimated, keyboardAvailable and insufficientSpace when a keyboard is
        /// used.
        /// </summary>
        private static Layout ComputeGarden24(float width, float height, float keyboardTop, Form form, bool editing)
        {
            if (!Finite24(width) || !Finite24(height) || width < 480f || height < 180f)
            {
                throw new ArgumentException("A landscape safe frame in points is required.");
            }
            var layout = new Layout
            {
                fieldCount = form == Form.Entry || form == Form.ProviderWait ? 0 : form == Form.Signup ? 3 : form == Form.Reset ? 2 : 1,
                garden = true,
                panelCap = 0
            };
            // keyboardTop has three readings. A positive finite value is a reported keyboard edge.
            // A negative or non-finite value leaves zero usable height. Exactly zero falls in
            // neither set and counts as an estimated keyboard with a 52-point strip.
            bool officialKeyboard = Finite24(keyboardTop) && keyboardTop > 0f;
            bool heuristicKeyboard = !Finite24(keyboardTop) || keyboardTop < 0f;
            // The keyboard layout applies only to forms with fields, and only when editing or when
            // the reported keyboard covers more than 50 points of the frame. For example, at
            // height 300 keyboardTop must be below 250.
            layout.keyboard = layout.fieldCount > 0 && (editing || (officialKeyboard && keyboardTop < height - 50f));
            if (layout.keyboard)
            {
                layout.keyboardEstimated = !officialKeyboard && !heuristicKeyboard;
                float available = heuristicKeyboard ? 0f : officialKeyboard
                    ? Math.Min(height, keyboardTop)
                    : Math.Min(height, 52f);
                layout.keyboardAvailable = available;
                // Below 52 points only the panel is set and every other box keeps its zero
                // default. The negative or non-finite case always lands here because its usable
                // height is 0.
                layout.insufficientSpace = available < 52f;
                float margin = width < 700 ? 12 : 20, contentWidth = width - margin * 2f;
                layout.panel = new Box(margin, 0, contentWidth, Math.Min(available, 128f));
                if (layout.insufficientSpace) { return layout; }
                // The fields share one row with the 120-point primary button, the 96-point back
                // button and two 8-point gaps, and every field gets the same box. At width 600 the
                // margin is 12 and the content 576, so the field is 344 wide, primary starts at x
                // 364 and back at x 492, ending at 588, which is the right margin.
                float garden = contentWidth - 96f - 120f - 16f;
                for (int i = 0; i < layout.fieldCount; i++)
                {
                    layout.fields[i] = new Box(margin, 4, garden, 44);
                }
                layout.primary = new Box(margin + garden + 8f, 4, 120, 44);
                layout.back = new Box(margin + garden + 8f + 120f + 8f, 4, 96, 44);
                // The title appears only from 76 points of usable height. The status appears from
                // 100 points, with its height capped at 40 and otherwise equal to the usable
                // height minus 80.
                if (available >= 76f)
                {
                    layout.title = new Box(margin, 54, garden, 18);
                }
                if (available >= 100f)
                {
                    layout.status = new Box(margin, 76, contentWidth, Math.Min(40f, available - 80f));
                }
                return layout;
            }
            // Without a keyboard, frames of at least 740 by 300 get a right-aligned column whose
            // width is 44% of the frame width clamped to 320–480. Other frames get a centred
            // column at most 560 wide.
            float gardenMargin = width < 700 ? 16 : 24;
            bool wide = width >= 740 && height >= 300;
            float gardenWidth = wide
                ? Math.Min(480, Math.Max(320, width * 0.44f))
                : Math.Min(560, width - gardenMargin * 2);
            float gardenX = wide ? width - gardenMargin - gardenWidth : (width - gardenWidth) * 0.5f;
            // Frames under 240 points keep only a 2-point top and bottom margin, so more rows
            // survive.
            float verticalMargin = height < 240f ? 2 : 12;
            float verticalAvailable = height - verticalMargin * 2f;
            // Entry stacks four equal provider buttons, then spends leftover height in a fixed
            // order: status (20 plus an 8 gap), then title (24 plus 8), then a logo of up to 72
            // plus a 12 gap. At height 360 the buttons are 44 high with 8 gaps and take 200 of
            // 336. The spare 136 funds the status, the title and a 64-point logo, totalling 336
            // and starting at y 12.
            if (form == Form.Entry)
            {
                float scalePreferred = height >= 400f ? 48 : height >= 300f ? 44 : 44f;
                float gap = height >= 300f ? 8 : height >= 220f ? 4 : 0;
                float editable = scalePreferred * 4f + gap * 3f;
                float spare = verticalAvailable - editable;
                float entryStatusHeight = spare >= 28f ? 20 : 0;
                if (entryStatusHeight > 0f)
                {
                    spare -= 28f;
                }
                float titleHeight = spare >= 32f ? 24 : 0;
                if (titleHeight > 0f)
                {
                    spare -= 32f;
                }
                float brandHeight = spare >= 36f
                    ? Math.Min(72f, spare - 12f)
                    : 0f;
                float entryHeight = editable + (entryStatusHeight > 0f ? 28 : 0) + (titleHeight > 0f ? 32 : 0) + (brandHeight > 0f ? brandHeight + 12f : 0f);
                float bottom = (height - entryHeight) * 0.5f;
                if (brandHeight > 0)
                {
                    float logoWidth = Math.Min(280f, gardenWidth * 0.8f);
                    layout.logo = new Box(gardenX + (gardenWidth - logoWidth) * 0.5f, bottom, logoWidth, brandHeight);
                    bottom += brandHeight + 12;
                }
                // The panel starts below the logo, so it covers the title, buttons and status
                // only.
                float panelTop = bottom;
                if (titleHeight > 0)
                {
                    layout.title = new Box(gardenX, bottom, gardenWidth, titleHeight);
                    bottom += titleHeight + 8;
                }
                layout.apple = new Box(gardenX, bottom, gardenWidth, scalePreferred);
                bottom += scalePreferred + gap;
                layout.google = new Box(gardenX, bottom, gardenWidth, scalePreferred);
                bottom += scalePreferred + gap;
                layout.primary = new Box(gardenX, bottom, gardenWidth, scalePreferred);
                bottom += scalePreferred + gap;
                layout.guest = new Box(gardenX, bottom, gardenWidth, scalePreferred);
                bottom += scalePreferred;
                if (entryStatusHeight > 0)
                {
                    bottom += 8;
                    layout.status = new Box(gardenX, bottom, gardenWidth, entryStatusHeight);
                    bottom += entryStatusHeight;
                }
                layout.panel = new Box(gardenX, panelTop, gardenWidth, bottom - panelTop);
                // dense marks that no title fitted.
                layout.dense = titleHeight <= 0f;
                return layout;
            }
            // Rows count field rows, not fields. Signup's first two fields share a row, giving two
            // rows for three fields; Reset stacks its two fields; ProviderWait has no rows.
            int rows = layout.fieldCount == 0
                ? 0
                : form == Form.Signup || form == Form.Reset ? 2 : 1;
            // Starting sizes before any shrinking: 16-point labels, a 24-point title band plus a
            // 12 gap, a 32-point status (64 for ProviderWait) and 8-point gaps.
            float titleHeightA = 16f;
            float gapA = 24f;
            float statusHeight = form == Form.ProviderWait ? 64 : 32;
            float buttonGap = 8f;
            float statusGap = 8f;
            float lowerGap = 8f;
            bool twoActions = form == Form.Password || form == Form.Code || form == Form.Reset;
            // Two-action forms in a column narrower than 420 put back and secondary in one row and
            // primary full-width below it, which raises the button area from 44 to 96.
            bool vertical = twoActions && gardenWidth < 420;
            float lower = vertical ? 96f : 44f;
            float fieldHeight = rows == 0 ? 0 : rows * (titleHeightA + 4f + 44f) + (rows - 1) * buttonGap;
            float verticalNeeded = gapA + 12f + fieldHeight + (rows > 0 ? statusGap : 0) + statusHeight + lowerGap + lower;
            // When the card does not fit it sheds space in order. First the title band goes, then
            // the status shrinks to 20 with 4-point gaps, then the labels go (only when there are
            // fields). The last total may still exceed the available height, and nothing further
            // is removed.
            if (verticalNeeded > verticalAvailable)
            {
                gapA = 0;
                verticalNeeded = fieldHeight + (rows > 0 ? statusGap : 0) + statusHeight + lowerGap + lower;
            }
            if (verticalNeeded > verticalAvailable)
            {
                statusHeight = 20f;
                statusGap = lowerGap = 4f;
                verticalNeeded = fieldHeight + (rows > 0 ? statusGap : 0) + statusHeight + lowerGap + lower;
            }
            if (verticalNeeded > verticalAvailable && rows > 0)
            {
                titleHeightA = 0;
                fieldHeight = rows * 44 + (rows - 1) * buttonGap;
                verticalNeeded = fieldHeight + statusGap + statusHeight + lowerGap + lower;
            }
            // Height left over buys a logo above the card, as in Entry. For Password at 600 by 300
            // the column is 560 wide at x 20 and the card needs 192 of 276. The remaining 84 gives
            // a 72-point logo, so the card starts at y 12 and ends at 288.
            float logoHeight = verticalAvailable - verticalNeeded >= 36f
                ? Math.Min(72f, verticalAvailable - verticalNeeded - 12f)
                : 0f;
            float cardHeight = verticalNeeded + (logoHeight > 0f ? logoHeight + 12f : 0f);
            float originY = (height - cardHeight) * 0.5f;
            if (logoHeight > 0)
            {
                float logoWidth = Math.Min(280f, gardenWidth * 0.8f);
                layout.logo = new Box(gardenX + (gardenWidth - logoWidth) * 0.5f, originY, logoWidth, logoHeight);
                originY += logoHeight + 12;
            }
            float panelY = originY;
            if (gapA > 0)
            {
                layout.title = new Box(gardenX, originY, gardenWidth, gapA);
                originY += gapA + 12;
            }
            // labelBand is the label plus its 4-point gap above each 44-point field. It is zero
            // once labels are dropped, and the label boxes then stay zero.
            float labelBand = titleHeightA > 0 ? titleHeightA + 4f : 0f;
            if (form == Form.Signup)
            {
                // Signup puts its first two fields side by side with a 12-point gap and the third
                // full-width beneath them.
                float halfWidth = (gardenWidth - 12f) * 0.5f;
                for (int i = 0; i < 2; i++)
                {
                    if (titleHeightA > 0)
                    {
                        layout.labels[i] = new Box(gardenX + i * (halfWidth + 12), originY, halfWidth, titleHeightA);
                    }
                    layout.fields[i] = new Box(gardenX + i * (halfWidth + 12), originY + labelBand, halfWidth, 44);
                }
                originY += labelBand + 44 + buttonGap;
                if (titleHeightA > 0)
                {
                    layout.labels[2] = new Box(gardenX, originY, gardenWidth, titleHeightA);
                }
                layout.fields[2] = new Box(gardenX, originY + labelBand, gardenWidth, 44);
                originY += labelBand + 44;
            }
            else
            {
                // Other forms stack their fields with buttonGap only between them, matching the
                // fieldHeight sum used above.
                for (int i = 0; i < layout.fieldCount; i++)
                {
                    if (titleHeightA > 0)
                    {
                        layout.labels[i] = new Box(gardenX, originY, gardenWidth, titleHeightA);
                    }
                    layout.fields[i] = new Box(gardenX, originY + labelBand, gardenWidth, 44f);
                    originY += labelBand + 44 + (i < layout.fieldCount - 1 ? buttonGap : 0);
                }
            }
            if (rows > 0)
            {
                originY += statusGap;
            }
            layout.status = new Box(gardenX, originY, gardenWidth, statusHeight);
            originY += statusHeight + lowerGap;
            float columnGap = 8;
            // Two-action forms laid out in one row split the width into three columns, and other
            // forms into two. Back takes the first column, secondary the middle one and primary
            // the last. At width 560, three columns are 181.33 each.
            int columns = twoActions && !vertical ? 3 : 2;
            float buttonWidth = (gardenWidth - columnGap * (columns - 1)) / columns;
            layout.back = new Box(gardenX, originY, buttonWidth, 44);
            if (twoActions)
            {
                layout.secondary = new Box(gardenX + buttonWidth + columnGap, originY, buttonWidth, 44);
            }
            // In the vertical arrangement primary sits 52 lower (44 plus an 8 gap) and spans the
            // whole column.
            layout.primary = vertical
                ? new Box(gardenX, originY + 52, gardenWidth, 44)
                : new Box(gardenX + (buttonWidth + columnGap) * (columns - 1), originY, buttonWidth, 44);
            // The panel runs from below the logo to the bottom of the button area.
            layout.panel = new Box(gardenX, panelY, gardenWidth, originY + lower - panelY);
            layout.dense = titleHeightA <= 0;
            return layout;
        }

        /// <summary>
        /// Frame sizes below 480 by 180, or NaN, throw ArgumentException. A positive keyboardTop
        /// caps the usable height; with no keyboard reported, editing assumes 80 points.
        /// </summary>
        public static Layout Compute(float width, float height, float keyboardTop, Form form, bool editing = false, bool garden = false)
        {
            if (garden)
            {
                return ComputeGarden24(width, height, keyboardTop, form, editing);
            }
            if (width < 480 || height < 180 || float.IsNaN(width) || float.IsNaN(height))
            {
                throw new ArgumentException("A landscape safe frame in points is required.");
            }
            float margin = width < 700 ? 12 : 20, padding = 24, gap = 12;
            float available = keyboardTop > 0
                ? Math.Min(height, keyboardTop)
                : (editing ? Math.Min(height, 80f) : height);
            var layout = new Layout { fieldCount = form == Form.Entry || form == Form.ProviderWait ? 0 : form == Form.Signup ? 3 : form == Form.Reset ? 2 : 1 };
            // The compact strip is used for forms with fields when editing, or when the usable
            // height is more than 50 below the frame height.
            layout.keyboard = (editing || available < height - 50f) && layout.fieldCount > 0;
            if (layout.keyboard)
            {
                // The field row moves down as room allows. It sits at y 54 from 128 points,
                // leaving room for a 26-point title at y 20; at 20 from 80 points; otherwise at 8.
                // The panel is never shorter than 60.
                float compactTop = available >= 128f ? 54f : available >= 80f ? 20f : 8;
                float compactWidth = width - margin * 2;
                layout.panel = new Box(margin, 0, compactWidth, Math.Max(60f, available));
                layout.panelCap = available >= 80f ? 12 : 8;
                layout.title = new Box(margin + padding, 20, compactWidth - padding * 2, available >= 128f ? 26 : 0);
                float compactActionWidth = 148f;
                float compactContentWidth = compactWidth - padding * 2f;
                float compactFieldWidth = compactContentWidth - compactActionWidth - gap;
                // All three field slots get the same box regardless of fieldCount, beside a
                // 148-point primary button.
                for (int i = 0; i < 3; i++)
                {
                    layout.fields[i] = new Box(margin + padding, compactTop, compactFieldWidth, 44);
                }
                layout.primary = new Box(margin + padding + compactFieldWidth + gap, compactTop, compactActionWidth, 44);
                // Back and a 40-point status need 104 points below the field row to fit on a
                // second row. Otherwise the status alone takes what remains after 64 points, or
                // zero height if that is under 24. With 100 points usable, the row sits at 20 and
                // 16 remain, so the status is hidden.
                if (available >= compactTop + 104f)
                {
                    layout.back = new Box(margin + padding, compactTop + 52f, 104f, 44f);
                    layout.status = new Box(margin + padding + 116, compactTop + 54, compactWidth - padding * 2 - 116, 40f);
                }
                else
                {
                    float extra = available - compactTop - 64f;
                    layout.status = new Box(margin + padding, compactTop + 52f, compactWidth - padding * 2, extra >= 24f ? extra : 0f);
                }
                return layout;
            }
            // The card is 62% of the width clamped to 440–620, then limited to the frame minus its
            // margins; at width 800 it is 496 wide. Its height is 320 for Signup, 244 for Entry
            // and 236 otherwise, limited to the frame.
            float panelWidth = Math.Min(width - margin * 2, Math.Min(620, Math.Max(440, width * 0.62f)));
            float panelHeight = Math.Min(form == Form.Signup ? 320 : form == Form.Entry ? 244 : 236, height - margin * 2);
            // Frames of 300 or more place the card at y 96, or higher if it would overrun the
            // bottom margin; shorter frames centre it. The logo fills the space above the card up
            // to 72 high, and its height becomes zero when panelY is 16 or less.
            float panelY = height >= 300f ? Math.Min(height - panelHeight - margin, 96) : margin + (height - margin * 2 - panelHeight) * 0.5f;
            layout.panel = new Box(margin, panelY, panelWidth, panelHeight);
            layout.logo = new Box(margin + 8, 8, Math.Min(300f, panelWidth - 16f), Math.Max(0f, Math.Min(72f, panelY - 16f)));
            // Only a full Signup card of 286 or more is non-dense. Dense cards give labels zero
            // height and place the buttons 60 rather than 64 above the card bottom.
            layout.dense = panelHeight < 286f;
            float x = margin + padding, contentWidth = panelWidth - padding * 2;
            // Cards under 196 give the title zero height, and content starts 24 below the card top
            // instead of 60 or 64.
            bool titleCompact = panelHeight < 196;
            layout.title = new Box(x, panelY + 24, contentWidth, titleCompact ? 0 : 28);
            if (form == Form.Entry)
            {
                // Entry lays its four buttons in a 2 by 2 grid, 52 high when the card is at least
                // 220. The status gets the rest of the card down to 20 above its bottom.
                float providerHeight = panelHeight >= 220 ? 52 : 44;
                float firstProvider = panelY + (titleCompact ? 24 : 64);
                float providerWidth = (contentWidth - gap) * 0.5f;
                layout.apple = new Box(x, firstProvider, providerWidth, providerHeight);
                layout.google = new Box(x + providerWidth + gap, firstProvider, providerWidth, providerHeight);
                layout.primary = new Box(x, firstProvider + providerHeight + 10, providerWidth, providerHeight);
                layout.guest = new Box(x + providerWidth + gap, firstProvider + providerHeight + 10, providerWidth, providerHeight);
                float statusY = firstProvider + providerHeight * 2f + 18f;
                float entryStatusHeight = panelY + panelHeight - statusY - 20f;
                layout.status = new Box(x, statusY, contentWidth, entryStatusHeight >= 24f ? entryStatusHeight : 0f);
                return layout;
            }
            float buttonY = panelY + panelHeight - (layout.dense ? 60 : 64);
            layout.back = new Box(x, buttonY, 100, 44);
            // Two-action forms fit back (100), secondary (128) and primary in one row with 8-point
            // gaps. Other forms use back and a wider primary.
            if (form == Form.Password || form == Form.Code || form == Form.Reset)
            {
                layout.secondary = new Box(x + 108, buttonY, 128, 44);
                layout.primary = new Box(x + 244, buttonY, contentWidth - 244, 44);
            }
            else
            {
                layout.primary = new Box(x + 112, buttonY, contentWidth - 112, 44);
            }
            float fieldY = panelY + (titleCompact ? 24 : 60);
            float labelHeight = layout.dense ? 0 : 22;
            float rowHeight = 52;
            // A Signup card under 256 puts all three fields in one unlabelled row, and a taller
            // one uses two labelled rows. Other forms lay their one or two fields side by side in
            // equal columns.
            if (form == Form.Signup && panelHeight < 256)
            {
                float thirdField = (contentWidth - gap * 2) / 3;
                for (int i = 0; i < 3; i++)
                {
                    layout.fields[i] = new Box(x + i * (thirdField + gap), fieldY, thirdField, 44f);
                }
                fieldY += rowHeight;
            }
            else if (form == Form.Signup)
            {
                float wide = (contentWidth - gap) * 0.5f;
                for (int i = 0; i < 2; i++)
                {
                    layout.labels[i] = new Box(x + i * (wide + gap), fieldY, wide, labelHeight);
                    layout.fields[i] = new Box(x + i * (wide + gap), fieldY + labelHeight, wide, 44f);
                }
                fieldY += labelHeight + rowHeight;
                layout.labels[2] = new Box(x, fieldY, contentWidth, labelHeight);
                layout.fields[2] = new Box(x, fieldY + labelHeight, contentWidth, 44f);
                fieldY += labelHeight + rowHeight;
            }
            else if (layout.fieldCount > 0)
            {
                float columnWidth = (contentWidth - gap * (layout.fieldCount - 1)) / layout.fieldCount;
                for (int i = 0; i < layout.fieldCount; i++)
                {
                    layout.labels[i] = new Box(x + i * (columnWidth + gap), fieldY, columnWidth, labelHeight);
                    layout.fields[i] = new Box(x + i * (columnWidth + gap), fieldY + labelHeight, columnWidth, 44f);
                }
                fieldY += labelHeight + rowHeight;
            }
            // The status fills the space from the last field row to 8 above the buttons, and is
            // hidden when that is under 24.
            float statusHeight = buttonY - fieldY - 8;
            layout.status = new Box(x, fieldY, contentWidth, statusHeight >= 24f ? statusHeight : 0f);
            return layout;
        }

        public struct Box { public float x, y, w, h; public Box(float x, float y, float w, float h) { this.x = x; this.y = y; this.w = w; this.h = h; } }
        public sealed class Layout
        {
            public Box panel, logo, title, status, primary, back, secondary, apple, google, guest;
            public bool keyboard, dense, garden, keyboardEstimated, insufficientSpace;
            /// <summary>
            /// panelCap stays 20 in the card path, becomes 12 or 8 in the compact strip and 0 in
            /// the garden path.
            /// </summary>
            public float keyboardAvailable, panelCap = 20;
            public int fieldCount;
            /// <summary>
            /// These are fixed three-slot arrays; any slot a path does not place stays a zero-sized
            /// box.
            /// </summary>
            public readonly Box[] fields = new Box[3];
            public readonly Box[] labels = new Box[3];
        }
    }
}
