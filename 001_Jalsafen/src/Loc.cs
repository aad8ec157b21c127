/*
 * Translates English display strings to Brazilian Portuguese at runtime. The language is resolved
 * lazily from a saved preference, a URL query or the system language, and a country code can
 * change it only while the player has not chosen. Load fills exact-match dictionaries, two
 * character tries and noun and adjective tables from a bundled resource plus optional extra rows.
 * T passes strings through a cache into Translate, which tries exact matches, then a composed item
 * name, then a left-to-right scan that replaces the longest phrase found at each word boundary.
 * Any change to the language or the table clears the cache and bumps Version, and Reload defers a
 * new table during live play until ApplyPending.
 */
namespace Jalsafen
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using UnityEngine;

    /// <summary>Runtime translation (EN source -> PT-BR).
    /// Rows are tab-separated: F en pt, N en pt gender number, A en and four
    /// forms; \n, \t and \\ are escaped.</summary>
    public static partial class Loc
    {
        public enum Lang { En, Pt }

        /// <summary>
        /// Raw prefixes this mark, and T strips it and returns the rest untranslated, even in
        /// Portuguese.
        /// </summary>
        private const char RawMark = '\u2060';

        /// <summary>
        /// pt maps English to Portuguese for F and N rows. upper holds derived all-caps keys and
        /// their all-caps translations.
        /// </summary>
        private static Dictionary<string, string> pt;
        private static Dictionary<string, string> upper;
        /// <summary>
        /// root indexes the keys of pt and rootUp indexes the keys of upper. Translate walks them
        /// character by character.
        /// </summary>
        private static Node root;
        private static Node rootUp;
        private static string pendingText;
        private static bool pending;
        /// <summary>
        /// Memoizes T results per input string. It is cleared on every change and whenever it grows
        /// past 8000 entries.
        /// </summary>
        private static readonly Dictionary<string, string> cache = new Dictionary<string, string>();
        private static readonly Dictionary<string, Noun> nouns = new Dictionary<string, Noun>();
        private static readonly Dictionary<string, string[]> adjectives = new Dictionary<string, string[]>();
        /// <summary>
        /// The word count of the longest noun key, which bounds how far ItemNamePrefix looks for a
        /// noun.
        /// </summary>
        private static int maxNounWords = 1;

        private sealed class Node
        {
            public Dictionary<char, Node> next;
            /// <summary>
            /// Non-null only on the node where a complete key ends, and holds that whole key.
            /// </summary>
            public string key;
        }

        private sealed class Noun
        {
            public string pt;
            public bool fem;
            public bool plural;
        }

        private static bool resolved;
        private static bool chosenByPlayer;
        private static Lang current = Lang.En;
        public static Lang Current
        {
            get
            {
                if (!resolved) Resolve();
                return current;
            }
        }
        public static bool Pt { get { return Current == Lang.Pt; } }

        /// <summary>Bumps when the language or the table changes, so UI labels
        /// built from T() rebuild.</summary>
        public static int Version { get; private set; }

        // A player who picked a language is heard forever.
        private static void Resolve()
        {
            // Set first so the lookup runs only once, even if the PlayerPrefs or URL reads throw
            // and leave the defaults.
            resolved = true;
            string stored = "";
            try { stored = PlayerPrefs.GetString("ps_lang", ""); } catch { }
            string url = "";
            try { url = Application.absoluteURL ?? ""; } catch { }
            // A URL query overrides the stored value and counts as a player choice. For example,
            // stored "pt" with "lang=en" in the URL gives En and blocks FromCountry. The URL value
            // is not saved.
            if (url.Contains("lang=pt")) stored = "pt";
            else if (url.Contains("lang=en")) stored = "en";
            if (stored == "pt" || stored == "en")
            {
                chosenByPlayer = true;
                current = stored == "pt" ? Lang.Pt : Lang.En;
                return;
            }
            // No choice persisted and no URL override: use the system language.
            current = Application.systemLanguage == SystemLanguage.Portuguese
                ? Lang.Pt : Lang.En;
        }

        private static readonly string[] PtCountries =
            { "BR", "PT", "AO", "MZ", "CV", "GW", "ST", "TL", "MO" };

        /// <summary>IP-geo fallback for players with no saved choice and no URL
        /// override; ignored once the player has picked a language.</summary>
        public static void FromCountry(string country)
        {
            if (!resolved) Resolve();
            if (chosenByPlayer || string.IsNullOrEmpty(country)) return;
            // The country code is compared after uppercasing against the Portuguese-speaking codes
            // in PtCountries.
            Lang l = System.Array.IndexOf(PtCountries, country.ToUpperInvariant()) >= 0
                ? Lang.Pt : Lang.En;
            if (l != current) { current = l; Changed(); }
        }

        public static void Set(Lang l)
        {
            chosenByPlayer = true;
            resolved = true;
            // Saving is best effort: a PlayerPrefs failure is swallowed, and the in-memory switch
            // still happens.
            try { PlayerPrefs.SetString("ps_lang", l == Lang.Pt ? "pt" : "en"); PlayerPrefs.Save(); } catch { }
            if (l != current) { current = l; Changed(); }
        }

        private static void Changed()
        {
            cache.Clear();
            Version++;
        }

        /// <summary>Installs a new table; during live play the swap waits
        /// until ApplyPending().</summary>
        public static void Reload(string text)
        {
            // During live play the text is only stored, and a later Reload before ApplyPending
            // replaces it, so only the last table is applied.
            if (Player.I && !Game.ChoosingClass && !Game.Paused && !Game.Traveling)
            {
                pendingText = text;
                pending = true;
                return;
            }
            Load(text);
            Changed();
        }

        public static bool HasPending { get { return pending; } }

        public static void ApplyPending()
        {
            if (!pending) return;
            // Clears the flag before loading, so the same table is not applied twice.
            pending = false;
            string text = pendingText;
            pendingText = null;
            Load(text);
            Changed();
        }

        /// <summary>
        /// Loads only the bundled rows, and T calls it lazily the first time pt is still null.
        /// </summary>
        private static void Load() => Load((string)null);
        private static void Load(string text)
        {
            // Rebuilds everything from scratch. Bundled rows are read first, so extra rows with
            // the same English key overwrite them.
            pt = new Dictionary<string, string>();
            upper = new Dictionary<string, string>();
            root = new Node(); rootUp = new Node();
            nouns.Clear(); adjectives.Clear();
            maxNounWords = 1;
            TextAsset bundled = Resources.Load<TextAsset>("Loc/pt");
            if (bundled != null) ReadRows(bundled.text);
            if (text != null) ReadRows(text);
            // Second trie: capitalized text matches ITSELF, uppercased — so
            // LIFE never inherits a lowercase row, and PT diacritics survive
            foreach (var kv in pt)
            {
                // Skips keys with no letter case, keys whose all-caps form is already a real row,
                // and forms already derived. For example, "Life" -> "Vida" adds "LIFE" -> "VIDA".
                string up = Upper(kv.Key);
                if (up == kv.Key.ToLowerInvariant() || pt.ContainsKey(up) || upper.ContainsKey(up)) continue;
                upper[up] = Upper(kv.Value);
                Insert(rootUp, up);
            }
            // all-caps rows map to their own translation
            foreach (var kv in pt)
            {
                // Covers rows that are already all-caps, which the first pass skips because their
                // uppercase form is a pt key.
                if (kv.Key != Upper(kv.Key) || kv.Key == kv.Key.ToLowerInvariant() || upper.ContainsKey(kv.Key)) continue;
                upper[kv.Key] = kv.Value;
                Insert(rootUp, kv.Key);
            }
        }

        private static void ReadRows(string text)
        {
            foreach (string ln in text.Split('\n'))
            {
                if (ln.Length == 0) continue;
                // Blank lines, lines with fewer than two fields and unknown tags are ignored. A
                // trailing CR is trimmed first, so CRLF files work.
                string[] f = ln.TrimEnd('\r').Split('\t');
                if (f.Length < 2) continue;
                if (f[0] == "F" && f.Length >= 3)
                {
                    string en = Unesc(f[1]), v = Unesc(f[2]);
                    if (en.Length > 0 && v.Length > 0)
                    {
                        pt[en] = v; Insert(root, en);
                    }
                }
                else if (f[0] == "N" && f.Length >= 5)
                {
                    string en = Unesc(f[1]);
                    // Gender is feminine only for "f" and number is plural only for "p". A noun
                    // also becomes a plain exact-match row.
                    nouns[en] = new Noun { pt = Unesc(f[2]), fem = f[3] == "f", plural = f[4] == "p" };
                    maxNounWords = Mathf.Max(maxNounWords, en.Split(' ').Length);
                    pt[en] = Unesc(f[2]); Insert(root, en);
                }
                else if (f[0] == "A" && f.Length >= 6)
                {
                    // The four forms are read in ItemNamePrefix by plural * 2 + feminine, that is
                    // masculine singular, feminine singular, masculine plural, feminine plural.
                    adjectives[Unesc(f[1])] = new[] { Unesc(f[2]), Unesc(f[3]), Unesc(f[4]), Unesc(f[5]) };
                }
            }
        }

        private static string Unesc(string s) =>
            s.IndexOf('\\') < 0 ? s : s.Replace("\\n", "\n").Replace("\\t", "\t").Replace("\\\\", "\\");

        /// <summary>
        /// Treats apostrophes as part of a word, so "don't" is matched and copied as one word.
        /// </summary>
        private static bool Letter(char c) => char.IsLetterOrDigit(c) || c == '\'';

        private static void Insert(Node top, string key)
        {
            Node n = top;
            foreach (char c in key)
            {
                if (n.next == null) n.next = new Dictionary<char, Node>();
                if (!n.next.TryGetValue(c, out Node child)) n.next[c] = child = new Node();
                n = child;
            }
            n.key = key;
        }

        public static string T(this string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            if (s[0] == RawMark) return s.Substring(1);
            // Strings with no letter at all are returned unchanged and are not cached.
            if (!Pt) return s;
            bool hasLetter = false;
            for (int i = 0; i < s.Length; i++) if (char.IsLetter(s[i])) { hasLetter = true; break; }
            if (!hasLetter) return s;
            if (pt == null) Load();
            if (cache.TryGetValue(s, out var v)) return v;
            v = Translate(s);
            if (cache.Count > 8000) cache.Clear();
            cache[s] = v;
            return v;
        }

        private static string Translate(string s)
        {
            // A whole-string match wins first, then an all-caps match, then a name made entirely
            // of adjectives and a noun.
            if (pt.TryGetValue(s, out var stamped)) return stamped;
            if (upper.TryGetValue(s, out stamped)) return stamped;
            string item = ItemName(s);
            if (item != null) return item;
            var sb = new StringBuilder(s.Length + 16);
            int i = 0, n = s.Length;
            while (i < n)
            {
                Node node = root; string best = null; int bestEnd = -1;
                // Matching starts only at the start of the string, after a non-letter, or on a
                // non-letter, so a key never matches inside a word.
                bool boundary = i == 0 || !Letter(s[i - 1]) || !Letter(s[i]);
                if (boundary && Letter(s[i]))
                {
                    string rest = s.Substring(i);
                    // FirstWord splits only on spaces, so a word carrying punctuation, as in
                    // "Ancient,", is not looked up as an adjective.
                    if (adjectives.ContainsKey(FirstWord(rest)))
                    {
                        string composed = ItemNamePrefix(rest, out int used);
                        if (composed != null)
                        {
                            sb.Append(composed);
                            i += used;
                            continue;
                        }
                    }
                }
                if (boundary)
                    for (int j = i; j < n && node.next != null && node.next.TryGetValue(s[j], out node); j++)
                        if (node.key != null && (j + 1 == n || !Letter(s[j + 1]) || !Letter(s[j])))
                        { best = node.key; bestEnd = j + 1; }
                if (boundary && char.IsUpper(s[i]))
                {
                    Node up = rootUp; string bestUp = null; int bestUpEnd = -1;
                    for (int j = i; j < n && up.next != null && up.next.TryGetValue(s[j], out up); j++)
                        if (up.key != null && (j + 1 == n || !Letter(s[j + 1]) || !Letter(s[j])))
                        { bestUp = up.key; bestUpEnd = j + 1; }
                    // The capitalized trie replaces the lowercase match only when its match is
                    // strictly longer.
                    if (bestUp != null && bestUpEnd > bestEnd)
                    {
                        sb.Append(upper[bestUp]);
                        i = bestUpEnd;
                        continue;
                    }
                }
                if (best != null) { sb.Append(pt[best]); i = bestEnd; }
                else
                {
                    // With no match, copies one whole word or one single non-letter character
                    // unchanged.
                    int wend = i;
                    if (Letter(s[wend]))
                        while (wend < n && Letter(s[wend])) wend++;
                    else wend++;
                    string word = s.Substring(i, wend - i);
                    // An all-caps word of three or more letters is retried in capitalized form.
                    // For example, "SWORD" uses the row for "Sword" and is uppercased again.
                    if (word.Length > 2 && word == Upper(word)
                        && word != word.ToLowerInvariant())
                    {
                        string cap = word.Substring(0, 1)
                            + word.Substring(1).ToLowerInvariant();
                        if (pt.TryGetValue(cap, out var low))
                            word = Upper(low);
                    }
                    sb.Append(word);
                    i = wend;
                }
            }
            return sb.ToString();
        }

        private static string FirstWord(string s)
        {
            int end = 0;
            while (end < s.Length && s[end] != ' ') end++;
            return s.Substring(0, end);
        }

        /// <summary>
        /// Composes an English item name at the start of s, one or more adjectives then the
        /// longest known noun ("Ancient Iron Sword"), in Portuguese order: the noun, then each
        /// adjective in the form that agrees with its gender and number. used is the length of s
        /// consumed; null when no noun follows the adjectives.
        /// </summary>
        private static string ItemNamePrefix(string s, out int used)
        {
            used = 0;
            var adj = new List<string[]>();
            int pos = 0;
            while (pos < s.Length)
            {
                string w = FirstWord(s.Substring(pos));
                if (!adjectives.TryGetValue(w, out string[] forms)) break;
                adj.Add(forms);
                pos += w.Length;
                if (pos < s.Length && s[pos] == ' ') pos++;
            }
            if (adj.Count == 0) return null;
            // The longest noun of up to maxNounWords words that ends on a word boundary.
            Noun noun = null; int nounEnd = pos;
            int end = pos;
            // Tries spans of one up to maxNounWords words after the adjectives, and keeps the
            // longest span that names a noun.
            for (int k = 0; k < maxNounWords && end < s.Length; k++)
            {
                int e = end;
                while (e < s.Length && s[e] != ' ') e++;
                if (nouns.TryGetValue(s.Substring(pos, e - pos), out Noun n)) { noun = n; nounEnd = e; }
                // Adding 1 steps over the separating space, so the next span includes the
                // following word.
                end = e + 1;
            }
            if (noun == null) return null;
            int form = (noun.plural ? 2 : 0) + (noun.fem ? 1 : 0);
            var sb = new StringBuilder(noun.pt);
            foreach (var forms in adj) sb.Append(' ').Append(forms[form]);
            used = nounEnd;
            return sb.ToString();
        }

        private static string ItemName(string s)
        {
            string name = ItemNamePrefix(s, out int pos);
            // Accepts the composition only when it consumes the whole string.
            if (name == null || pos != s.Length) return null;
            return name;
        }

        public static string Raw(string s) => string.IsNullOrEmpty(s) ? s : RawMark + s;

        public static string Upper(string s)
        {
            if (s == null) return null;
            var sb = new StringBuilder(s.Length);
            foreach (char c in s) sb.Append(UpperChar(c));
            return sb.ToString();
        }

        public static char UpperChar(char c)
        {
            if (c < 128) return char.ToUpperInvariant(c);
            // Lowercase Latin-1 letters from 0xE0 to 0xFE, except the division sign, sit 32 above
            // their capitals. For example, 'ã' (0xE3) becomes 'Ã' (0xC3).
            if (c >= 0xE0 && c <= 0xFE && c != '÷') return (char)(c - 32);
            return char.ToUpperInvariant(c);
        }
    }
}
