/*
 * Formats numbers, prices and rarity-qualified item names for display, switching between English
 * and Portuguese conventions on Loc.Pt. Numbers lazily builds one cached NumberFormatInfo per
 * language, and Num and Int format through it. Price builds its own separators from its pt
 * argument. Decimals rewrites text that was already rendered with invariant dots. RarityItem
 * reorders Portuguese phrases so the noun comes first, with an adjective that agrees with it.
 */
using System;
using System.Globalization;
using System.Text;

namespace Jalsafen
{
    public static class UxFormat
    {
        /// <summary>
        /// Both formats are clones of the invariant format, so changing their separators leaves
        /// CultureInfo.InvariantCulture untouched.
        /// </summary>
        private static NumberFormatInfo en;
        private static NumberFormatInfo pt;

        public static NumberFormatInfo Numbers
        {
            get
            {
                if (Loc.Pt)
                {
                    if (pt == null)
                    {
                        pt = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
                        pt.NumberDecimalSeparator = ",";
                        pt.NumberGroupSeparator = ".";
                        pt.PercentDecimalSeparator = ",";
                        pt.PercentGroupSeparator = ".";
                    }
                    return pt;
                }
                if (en == null) en = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
                return en;
            }
        }

        /// <summary>
        /// A negative amount gives an empty string, and an empty currency means BRL. Tracing 123456
        /// cents in BRL with pt gives "R$", a non-breaking space, then "1.234,56". In USD without
        /// pt it gives "$1,234.56". An unknown code such as "XYZ" is written as the symbol itself,
        /// followed by the space.
        /// </summary>
        public static string Price(int cents, string currency, bool pt)
        {
            if (cents < 0) return "";
            string code = string.IsNullOrEmpty(currency) ? "BRL" : currency.ToUpperInvariant();
            long units = cents / 100;
            int fraction = cents % 100;

            StringBuilder sb = new StringBuilder(16);
            string symbol = code == "BRL" ? "R$" : code == "USD" ? (pt ? "US$" : "$") : code == "EUR" ? "€" : code == "GBP" ? "£" : code;
            sb.Append(symbol);
            // The non-breaking space keeps the symbol and the amount on the same line.
            if (pt || symbol == code) sb.Append('\u00A0');

            string digits = units.ToString(CultureInfo.InvariantCulture);
            for (int i = 0; i < digits.Length; i++)
            {
                // A separator goes before each digit that has a multiple of three digits after it:
                // for "1234" that is only at i = 1.
                if (i > 0 && (digits.Length - i) % 3 == 0) sb.Append(pt ? '.' : ',');
                sb.Append(digits[i]);
            }
            sb.Append(pt ? ',' : '.');
            // Two digits are always written, so 5 cents prints as 0,05 or 0.05.
            sb.Append((char)('0' + fraction / 10)).Append((char)('0' + fraction % 10));
            return sb.ToString();
        }

        public static string Num(float v, string format) { return v.ToString(format, Numbers); }

        /// <summary>
        /// N0 groups thousands and drops decimals.
        /// </summary>
        public static string Int(int v) { return v.ToString("N0", Numbers); }

        public static string Decimals(string rendered)
        {
            if (!Loc.Pt || String.IsNullOrEmpty(rendered)) return rendered;
            if (rendered.IndexOf('.') < 0) return rendered;

            StringBuilder sb = null;
            int n = rendered.Length;
            // The loop starts at 1 and stops one character early, so a dot always has a character
            // on each side to test.
            for (int i = 1; i < n - 1; i++)
            {
                char c = rendered[i];
                if (c != '.') continue;
                if (!Char.IsDigit(rendered[i - 1]) || !Char.IsDigit(rendered[i + 1])) continue;

                int before = i - 1;
                while (before > 0 && Char.IsDigit(rendered[before - 1])) before--;
                // A dot is skipped when its digit run is preceded by a separator and a digit, or
                // followed by one. This leaves "1.2.3" unchanged.
                if (before > 0 && (rendered[before - 1] == '.' || rendered[before - 1] == ',') && before > 1 && Char.IsDigit(rendered[before - 2])) continue;
                int after = i + 1;
                while (after < n && Char.IsDigit(rendered[after])) after++;
                if (after < n - 1 && (rendered[after] == '.' || rendered[after] == ',') && Char.IsDigit(rendered[after + 1])) continue;
                // Exactly three digits after the dot read as thousands grouping, so "1.000" stays
                // as it is while "2.5x" becomes "2,5x".
                if (after - (i + 1) == 3) continue;

                // The builder is created only on the first change, so unchanged input is returned
                // as the same string.
                if (sb == null) sb = new StringBuilder(rendered);
                sb[i] = ',';
            }
            return sb == null ? rendered : sb.ToString();
        }

        public static string RarityItem(string rarity, string item)
        {
            if (string.IsNullOrEmpty(item)) return Loc.Raw(Loc.T(rarity) ?? "");
            if (!Loc.Pt) return Loc.Raw(rarity + " " + item);

            string full = Loc.T(rarity + " " + item) ?? "";
            string adj = Loc.T(rarity) ?? rarity;
            // A combined translation that does not begin with the translated adjective and a space
            // is used as it is.
            if (!full.StartsWith(adj + " ")) return Loc.Raw(full);

            string noun = Loc.T(item) ?? item;
            string head = noun.Split(' ')[0];
            // Gender and number come from suffixes of the translated noun's first word. For
            // example, "Espadas" ends in "as", so it is feminine plural, and Rare then gives
            // "Raras".
            bool plural = head.EndsWith("as") || head.EndsWith("os");
            bool fem = head.EndsWith("a") || head.EndsWith("as") || head.EndsWith("ã") || head.EndsWith("ção") || head.EndsWith("dade") || head.EndsWith("gem") || head == "Foice" || head == "Luvas";
            return Loc.Raw(noun + " " + Agree(rarity, adj, fem, plural));
        }

        /// <summary>
        /// The switch matches the untranslated rarity key. Common and Relic vary only by number,
        /// and any other key falls back to the translated adjective passed in as masc.
        /// </summary>
        private static string Agree(string rarity, string masc, bool fem, bool plural)
        {
            switch (rarity)
            {
                case "Common": return plural ? "Comuns" : "Comum";
                case "Magic": return (fem ? "Mágica" : "Mágico") + (plural ? "s" : "");
                case "Rare": return (fem ? "Rara" : "Raro") + (plural ? "s" : "");
                case "Legendary": return (fem ? "Lendária" : "Lendário") + (plural ? "s" : "");
                case "Mythic": return (fem ? "Mítica" : "Mítico") + (plural ? "s" : "");
                case "Relic": return plural ? "Relíquias" : "Relíquia";
                default: return masc;
            }
        }

        /// <summary>
        /// A missing translation is uppercased as an empty string.
        /// </summary>
        public static string UpperRaw(string raw) { return Loc.Raw(Loc.Upper(Loc.T(raw) ?? "")); }
    }
}
