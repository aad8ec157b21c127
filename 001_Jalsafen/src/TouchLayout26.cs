/*
 * Stores custom positions and scales for touch controls, keyed by small integer ids, with one set
 * for portrait and one for landscape, and turns them into screen placements. The static facade
 * forwards every call to one Model backed by PlayerPrefs. The Model reads and decodes the stored
 * JSON once, keeps the two committed profiles, and edits a copy of one profile as a draft. Editing
 * runs Begin, then Set, ResetSelected or ResetAll, then Save or Cancel. Entries hold anchors as
 * 0..1 fractions of the safe bounds, so Resolve recomputes pixels for whatever bounds are current.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Jalsafen
{
    public static class TouchLayout26
    {
        /// <summary>
        /// Extra id that IsKnownId accepts besides 1..18.
        /// </summary>
        public const int Joystick = 100;
        /// <summary>
        /// Fixed virtual screen height: Whole and SafeBounds cap the top edge at it, and Profile
        /// compares width against it.
        /// </summary>
        public const float Height = 720f;
        public const float MinScale = 0.75f;
        public const float MaxScale = 1.6f;
        public const float ScaleStep = 0.05f;
        /// <summary>
        /// Pixel gap kept between a control's circle and the safe bounds, added to the radius to
        /// form the inset in Resolve and Set.
        /// </summary>
        public const float Padding = 14f;
        /// <summary>
        /// TryDecode rejects stored text longer than this, and Save refuses to write a longer
        /// encoding.
        /// </summary>
        public const int MaxJsonLength = 16384;
        /// <summary>
        /// Equals the number of ids IsKnownId accepts (16 from 1..18 plus Joystick), so a profile
        /// with unique known ids can never exceed it.
        /// </summary>
        public const int MaxEntriesPerProfile = 17;
        public const string PrefsKey = "ps_touchlayout26_v1";

        /// <summary>
        /// Holds the single encoded layout string; the Model calls Write then Flush on save, and
        /// TryDecode treats a null or empty Read result as no layout.
        /// </summary>
        public interface IStorage
        {
            string Read();
            void Write(string value);
            void Flush();
        }

        /// <summary>
        /// Maps storage onto one PlayerPrefs key; writing null deletes the key, so a later Read
        /// yields null.
        /// </summary>
        private sealed class Preferences : IStorage
        {
            public string Read()
            {
                return PlayerPrefs.HasKey(PrefsKey) ? PlayerPrefs.GetString(PrefsKey) : null;
            }

            public void Write(string value)
            {
                if (value == null)
                    PlayerPrefs.DeleteKey(PrefsKey);
                else
                    PlayerPrefs.SetString(PrefsKey, value);
            }

            public void Flush()
            {
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// Stored form of one control: x and y are fractions 0..1 of the safe bounds' width and
        /// height, and scale is a multiplier in 0.75..1.6 on steps of 0.05.
        /// </summary>
        private struct Entry
        {
            public float x;
            public float y;
            public float scale;
            public Entry(float px, float py, float s) { x = px; y = py; scale = s; }
        }

        /// <summary>
        /// Pixel result of Resolve; customized is true only when a stored entry was applied.
        /// </summary>
        public struct Placement
        {
            public Vector2 center;
            public float radius;
            public bool customized;
            public Placement(Vector2 c, float r, bool custom) { center = c; radius = r; customized = custom; }
        }

        /// <summary>
        /// Single model shared by the static facade; it reads PlayerPrefs on first use.
        /// </summary>
        static readonly Model local = new Model(new Preferences());

        public static bool IsKnownId(int id)
        {
            // Accepts 1 to 18 except 13 and 16, plus Joystick; for example 12 and 100 pass, while
            // 0, 13 and 19 fail.
            return (id >= 1 && id <= 18 && id != 13 && id != 16) || id == Joystick;
        }

        static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        static bool ValidWidth(float width) { return Finite(width) && width > 0f; }
        /// <summary>
        /// Index into committed: a width below 720 gives 0 (portrait), and 720 or more gives 1
        /// (landscape).
        /// </summary>
        static int Profile(float width) { return width >= Height ? 1 : 0; }
        static float Clamp(float value, float min, float max) { return value < min ? min : (value > max ? max : value); }

        /// <summary>
        /// Clamps to 0.75..1.6, then rounds to the nearest 1/20 with midpoints away from zero. For
        /// example, 1.12 gives 22.4, which rounds to 22, so 1.1; and 2.0 clamps to 1.6.
        /// </summary>
        static float Quantize(float scale)
        {
            float v = Clamp(scale, MinScale, MaxScale);
            return (float)(Math.Round(v * 20.0, MidpointRounding.AwayFromZero) / 20.0);
        }

        /// <summary>
        /// Full virtual screen rectangle, used when the caller passes no bounds.
        /// </summary>
        static Rect Whole(float width)
        {
            return new Rect(0f, 0f, width, Height);
        }

        public static bool Editing { get { return local.Editing; } }
        public static bool DraftPortrait { get { return local.DraftPortrait; } }
        public static bool Begin(float width) { return local.Begin(width); }
        public static bool MatchesViewport(float width) { return local.MatchesViewport(width); }
        public static Placement Resolve(int id, Vector2 defaultCenter, float defaultRadius, float width)
        {
            return local.Resolve(id, defaultCenter, defaultRadius, width, Whole(width));
        }
        public static Placement Resolve(int id, Vector2 defaultCenter, float defaultRadius, float width, Rect bounds)
        {
            return local.Resolve(id, defaultCenter, defaultRadius, width, bounds);
        }
        public static bool IsCustomized(int id, float width) { return local.IsCustomized(id, width); }
        public static float GetScale(int id, float width) { return local.GetScale(id, width); }
        public static bool Set(int id, Vector2 center, float defaultRadius, float scale, float width)
        {
            return local.Set(id, center, defaultRadius, scale, width, Whole(width));
        }
        public static bool Set(int id, Vector2 center, float defaultRadius, float scale, float width, Rect bounds)
        {
            return local.Set(id, center, defaultRadius, scale, width, bounds);
        }
        public static bool ResetSelected(int id) { return local.ResetSelected(id); }
        public static bool ResetAll() { return local.ResetAll(); }
        public static bool Save(float width) { return local.Save(width); }
        public static bool Save() { return local.Save(); }
        public static void Cancel() { local.Cancel(); }

        public sealed class Model
        {
            readonly IStorage storage;
            // committed[0] portrait, [1] landscape
            Dictionary<int, Entry>[] committed = Empty();
            /// <summary>
            /// Editable copy of committed[draftProfile]; it is non-null exactly while editing, and
            /// Save or Cancel sets it back to null.
            /// </summary>
            Dictionary<int, Entry> draft;
            int draftProfile;
            /// <summary>
            /// Last width passed to any width-taking method; the parameterless Save checks the
            /// draft profile against it.
            /// </summary>
            float observedWidth;
            /// <summary>
            /// Set before reading, so a storage that throws is tried only once per model.
            /// </summary>
            bool loaded;
            /// <summary>
            /// Records whether raw holds the text last read from or written to storage; it gates
            /// the rollback write in Save.
            /// </summary>
            bool rawKnown;
            string raw;

            public Model(IStorage store)
            {
                if (store == null) throw new ArgumentNullException("store");
                storage = store;
            }

            public bool Editing { get { return draft != null; } }
            public bool DraftPortrait { get { return Editing && draftProfile == 0; } }

            static Dictionary<int, Entry>[] Empty()
            {
                return new[] { new Dictionary<int, Entry>(), new Dictionary<int, Entry>() };
            }

            /// <summary>
            /// If the text fails TryDecode, committed stays empty. If Read throws, rawKnown stays
            /// false, so Save will not write raw back.
            /// </summary>
            void Load()
            {
                if (loaded) return;
                loaded = true;
                try
                {
                    raw = storage.Read();
                    rawKnown = true;
                    Dictionary<int, Entry>[] parsed;
                    if (TryDecode(raw, out parsed)) committed = parsed;
                }
                catch (Exception) { /* unavailable storage -> defaults, no crash */ }
            }

            void Observe(float width)
            {
                observedWidth = width;
            }

            /// <summary>
            /// Returns the draft when editing in the profile that width selects, otherwise the
            /// committed profile, and null for a non-finite or non-positive width; callers treat
            /// null as no customization.
            /// </summary>
            Dictionary<int, Entry> Current(float width)
            {
                Load();
                Observe(width);
                if (!ValidWidth(width)) return null;
                int profile = Profile(width);
                return Editing && draftProfile == profile ? draft : committed[profile];
            }

            /// <summary>
            /// Fails without touching an existing draft when already editing or when width is
            /// invalid; otherwise copies the committed entries of the profile width selects.
            /// </summary>
            public bool Begin(float width)
            {
                Load();
                Observe(width);
                if (Editing || !ValidWidth(width)) return false;
                draftProfile = Profile(width);
                draft = new Dictionary<int, Entry>(committed[draftProfile]);
                return true;
            }

            /// <summary>
            /// Set and Save use this to reject edits once the width selects a different profile
            /// than the draft.
            /// </summary>
            public bool MatchesViewport(float width)
            {
                Observe(width);
                return Editing && ValidWidth(width) && Profile(width) == draftProfile;
            }

            public bool IsCustomized(int id, float width)
            {
                Dictionary<int, Entry> d = Current(width);
                return IsKnownId(id) && d != null && d.ContainsKey(id);
            }

            public float GetScale(int id, float width)
            {
                Dictionary<int, Entry> d = Current(width);
                Entry e;
                // A control with no entry reports scale 1.
                return IsKnownId(id) && d != null && d.TryGetValue(id, out e) ? e.scale : 1f;
            }

            public Placement Resolve(int id, Vector2 defaultCenter, float defaultRadius, float width)
            {
                return Resolve(id, defaultCenter, defaultRadius, width, Whole(width));
            }

            /// <summary>
            /// Falls back to the defaults unless a stored entry exists and the bounds yield a
            /// usable safe rectangle; otherwise it scales the default radius and maps the stored
            /// fractions into the current safe rectangle.
            /// </summary>
            public Placement Resolve(int id, Vector2 defaultCenter, float defaultRadius, float width, Rect bounds)
            {
                Dictionary<int, Entry> d = Current(width);
                // Non-finite defaults or a non-positive radius make the fallback a zero placement.
                bool defaultsFinite = Finite(defaultCenter.x) && Finite(defaultCenter.y)
                    && Finite(defaultRadius) && defaultRadius > 0f;
                Placement fallback = defaultsFinite
                    ? new Placement(defaultCenter, defaultRadius, false)
                    : new Placement(Vector2.zero, 0f, false);
                Entry e;
                // No custom entry, or unsafe current bounds, returns exact defaults.
                if (!defaultsFinite || !IsKnownId(id) || d == null || !d.TryGetValue(id, out e)
                    || !SafeBounds(width, bounds, out Rect safe)) return fallback;

                // The radius is capped so the circle plus padding fits the shorter side. For
                // example, safe 1280x720 gives a limit of 360 - 14 = 346, so default 40 at scale
                // 1.5 keeps 60.
                double radiusD = defaultRadius * (double)e.scale;
                float limit = Math.Min(safe.width, safe.height) * 0.5f - Padding;
                // A safe side of 28 pixels or less leaves no room, so the defaults are returned.
                if (limit <= 0f) return fallback;
                float radius = (float)Math.Min(radiusD, limit);
                float inset = radius + Padding;

                // Because radius is at most limit, inset is at most half the shorter side, so the
                // clamp range is never inverted. For example, x 0.5 in a safe rectangle starting
                // at 0 and 1280 wide gives 640.
                float cx = Clamp(safe.x + e.x * safe.width, safe.x + inset, safe.x + safe.width - inset);
                float cy = Clamp(safe.y + e.y * safe.height, safe.y + inset, safe.y + safe.height - inset);
                return new Placement(new Vector2(cx, cy), radius, true);
            }

            // A wrong-viewport call is a false no-op and does not latch Editing.
            public bool Set(int id, Vector2 center, float defaultRadius, float scale, float width)
            {
                return Set(id, center, defaultRadius, scale, width, Whole(width));
            }

            /// <summary>
            /// Any invalid input, or a width from another profile, returns false and leaves the
            /// draft unchanged.
            /// </summary>
            public bool Set(int id, Vector2 center, float defaultRadius, float scale, float width, Rect bounds)
            {
                if (!MatchesViewport(width) || !IsKnownId(id) || !Finite(center.x) || !Finite(center.y)
                    || !Finite(defaultRadius) || defaultRadius <= 0f || !Finite(scale)
                    || !SafeBounds(width, bounds, out Rect safe)) return false;
                scale = Quantize(scale);
                double radiusD = defaultRadius * (double)scale;
                double inset = radiusD + Padding;
                // For example, radius 60 needs 2 x (60 + 14) = 148 pixels on both axes.
                if (inset * 2d > safe.width || inset * 2d > safe.height) return false; // cannot fit safe bounds
                float i = (float)inset;
                center.x = Clamp(center.x, safe.x + i, safe.x + safe.width - i);
                center.y = Clamp(center.y, safe.y + i, safe.y + safe.height - i);
                // Stores the clamped center as fractions, clamped to the same 0..1 range that
                // ReadEntries enforces. For example, center 960 in a safe rectangle at x 0 and
                // 1280 wide stores 0.75.
                draft[id] = new Entry(Clamp((center.x - safe.x) / safe.width, 0f, 1f),
                    Clamp((center.y - safe.y) / safe.height, 0f, 1f), scale);
                return true;
            }

            public bool ResetSelected(int id)
            {
                // True only when editing and an entry for id was actually removed.
                return Editing && IsKnownId(id) && draft.Remove(id);
            }

            public bool ResetAll()
            {
                // Returns false when there is nothing to clear.
                if (!Editing || draft.Count == 0) return false;
                draft.Clear();
                return true;
            }

            /// <summary>
            /// Committed profiles and storage stay as they were.
            /// </summary>
            public void Cancel()
            {
                draft = null;
            }

            /// <summary>
            /// Records width first, so the profile check in Save uses it.
            /// </summary>
            public bool Save(float width)
            {
                Observe(width);
                return Save();
            }

            public bool Save()
            {
                // When not editing, or when the last width selects another profile, this fails and
                // keeps the draft.
                if (!MatchesViewport(observedWidth)) return false;
                // An unchanged draft ends editing without touching storage.
                if (Equal(draft, committed[draftProfile])) { draft = null; return true; } // no-op, no write
                // The new pair keeps the other profile and takes a copy of the draft; committed is
                // replaced only after the write succeeds.
                Dictionary<int, Entry>[] next = { committed[0], committed[1] };
                next[draftProfile] = new Dictionary<int, Entry>(draft);
                string json = Encode(next);
                // An oversize encoding fails before any write, leaving the draft and committed
                // state as they were.
                if (json.Length > MaxJsonLength) return false;
                try
                {
                    storage.Write(json);
                    storage.Flush();
                }
                catch (Exception)
                {
                    // Preserve the prior committed and raw values.
                    if (rawKnown) { try { storage.Write(raw); } catch (Exception) { } }
                    return false;
                }
                // Adopted only after Write and Flush both returned.
                committed = next;
                raw = json;
                rawKnown = true;
                draft = null;
                return true;
            }

            /// <summary>
            /// Exact float comparison: equal counts plus every key of a present in b with identical
            /// values means the two hold the same entries.
            /// </summary>
            static bool Equal(Dictionary<int, Entry> a, Dictionary<int, Entry> b)
            {
                if (a.Count != b.Count) return false;
                foreach (KeyValuePair<int, Entry> kv in a)
                {
                    Entry other;
                    if (!b.TryGetValue(kv.Key, out other) || kv.Value.x != other.x
                        || kv.Value.y != other.y || kv.Value.scale != other.scale) return false;
                }
                return true;
            }

            // Current safe drawing rectangle: clamp to screen bounds and max fixed height before
            // deriving normalized anchors or resolving.
            static bool SafeBounds(float width, Rect bounds, out Rect safe)
            {
                safe = default(Rect);
                if (!ValidWidth(width) || !Finite(bounds.x) || !Finite(bounds.y)
                    || !Finite(bounds.width) || !Finite(bounds.height)
                    || bounds.width <= 0f || bounds.height <= 0f) return false;
                // Intersects bounds with the 0..width by 0..Height screen in doubles. For example,
                // bounds (-10, 0, 500, 800) at width 1280 give (0, 0, 490, 720).
                double left = Math.Max(0f, bounds.x);
                double bottom = Math.Max(0f, bounds.y);
                double right = Math.Min(width, (double)bounds.x + bounds.width);
                double top = Math.Min(Height, (double)bounds.y + bounds.height);
                if (right <= left || top <= bottom) return false;
                safe = new Rect((float)left, (float)bottom, (float)(right - left), (float)(top - bottom));
                // Float conversion can shrink a tiny positive span to zero, so width and height
                // are tested again.
                return safe.width > 0f && safe.height > 0f;
            }

            /// <summary>
            /// Writes the v:1 object with only non-empty profiles, each tagged by orientation
            /// index, and entries sorted by id so the output is deterministic. Floats use
            /// round-trip format with invariant culture, so TryDecode reads back the same values.
            /// An empty layout encodes an empty profiles array.
            /// </summary>
            static string Encode(Dictionary<int, Entry>[] profiles)
            {
                StringBuilder b = new StringBuilder(512);
                b.Append("{\"v\":1,\"profiles\":[");
                bool firstProfile = true;
                for (int p = 0; p < 2; p++)
                {
                    Dictionary<int, Entry> dict = profiles[p];
                    if (dict.Count == 0) continue; // only non-empty profiles are stored
                    if (!firstProfile) b.Append(',');
                    firstProfile = false;
                    b.Append("{\"orientation\":").Append(p).Append(",\"entries\":[");
                    List<int> ids = new List<int>(dict.Keys);
                    ids.Sort();
                    bool first = true;
                    foreach (int id in ids)
                    {
                        if (!first) b.Append(',');
                        first = false;
                        Entry e = dict[id];
                        b.Append("{\"id\":").Append(id)
                            .Append(",\"x\":").Append(e.x.ToString("R", CultureInfo.InvariantCulture))
                            .Append(",\"y\":").Append(e.y.ToString("R", CultureInfo.InvariantCulture))
                            .Append(",\"scale\":").Append(e.scale.ToString("R", CultureInfo.InvariantCulture))
                            .Append('}');
                    }
                    b.Append("]}");
                }
                return b.Append("]}").ToString();
            }

            // strict parse -> false on any bad input
            static bool TryDecode(string json, out Dictionary<int, Entry>[] profiles)
            {
                // Any failure leaves profiles as two empty dictionaries; null, empty or oversize
                // text fails without parsing.
                profiles = Empty();
                if (string.IsNullOrEmpty(json) || json.Length > MaxJsonLength) return false;
                try
                {
                    Reader r = new Reader(json);
                    profiles = r.Read();
                    return true;
                }
                catch (FormatException) { profiles = Empty(); return false; }
            }

            /// <summary>
            /// Hand-written parser for exactly the schema Encode writes. It allows whitespace
            /// between tokens, requires each known key exactly once in any order, and rejects
            /// unknown keys and trailing text. It reports errors by throwing the FormatException
            /// from Bad, which TryDecode catches.
            /// </summary>
            sealed class Reader
            {
                readonly string text;
                int pos;

                public Reader(string value)
                {
                    text = value;
                }

                static FormatException Bad()
                {
                    return new FormatException("Invalid touch layout v1");
                }

                void Space()
                {
                    while (pos < text.Length && (text[pos] == ' ' || text[pos] == '\r'
                        || text[pos] == '\n' || text[pos] == '\t')) pos++;
                }

                /// <summary>
                /// Skips whitespace, then consumes c only if it is the next character.
                /// </summary>
                bool Take(char c)
                {
                    Space();
                    if (pos < text.Length && text[pos] == c) { pos++; return true; }
                    return false;
                }

                void Need(char c)
                {
                    if (!Take(c)) throw Bad();
                }

                /// <summary>
                /// Reads a quoted key of at most 24 characters in the 'A'..'z' range, excluding
                /// backslash, so escapes never appear; it then requires the colon.
                /// </summary>
                string Key()
                {
                    Need('"');
                    int start = pos;
                    while (pos < text.Length && text[pos] != '"')
                    {
                        char ch = text[pos++];
                        if (ch < 'A' || ch > 'z' || ch == '\\' || pos - start > 24) throw Bad();
                    }
                    if (pos >= text.Length) throw Bad();
                    string k = text.Substring(start, pos - start);
                    pos++;
                    Need(':');
                    return k;
                }

                /// <summary>
                /// Scans the JSON number grammar: an optional minus, then a lone 0 or digits
                /// without a leading zero, then an optional fraction and an optional exponent, each
                /// needing at least one digit, so 1. and 1e throw. It then parses at most 64
                /// characters with invariant culture; 1e99 fails either the parse or the finiteness
                /// check.
                /// </summary>
                float Number()
                {
                    Space();
                    int start = pos;
                    if (pos < text.Length && text[pos] == '-') pos++;
                    if (pos >= text.Length) throw Bad();
                    if (text[pos] == '0') pos++;
                    else if (text[pos] >= '1' && text[pos] <= '9')
                        while (pos < text.Length && text[pos] >= '0' && text[pos] <= '9') pos++;
                    else throw Bad();
                    if (pos < text.Length && text[pos] == '.')
                    {
                        pos++;
                        int fraction = pos;
                        while (pos < text.Length && text[pos] >= '0' && text[pos] <= '9') pos++;
                        if (pos == fraction) throw Bad();
                    }
                    if (pos < text.Length && (text[pos] == 'e' || text[pos] == 'E'))
                    {
                        pos++;
                        if (pos < text.Length && (text[pos] == '+' || text[pos] == '-')) pos++;
                        int exponent = pos;
                        while (pos < text.Length && text[pos] >= '0' && text[pos] <= '9') pos++;
                        if (pos == exponent) throw Bad();
                    }
                    float value;
                    if (pos - start > 64 || !float.TryParse(text.Substring(start, pos - start),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out value) || !Finite(value)) throw Bad();
                    return value;
                }

                int Integer()
                {
                    // Skipping whitespace first makes start mark the number itself, since the
                    // Space inside Number then skips nothing.
                    Space();
                    int start = pos;
                    float n = Number();
                    for (int i = start; i < pos; i++)
                        if (text[i] < '0' || text[i] > '9') throw Bad(); // exact integer syntax
                    // Only plain digits from 0 to 100 pass, so -1, 1.0 and 1e2 all throw.
                    if (n < 0f || n > 100f || n != (int)n) throw Bad();
                    return (int)n;
                }

                /// <summary>
                /// Sets a key's bit in seen and throws on a repeated key; a full mask later proves
                /// every required key appeared.
                /// </summary>
                static void Field(ref int seen, int bit)
                {
                    if ((seen & bit) != 0) throw Bad();
                    seen |= bit;
                }

                /// <summary>
                /// Returns false on the closing character and otherwise demands a comma before
                /// every member after the first. An empty container is therefore accepted, and a
                /// trailing comma fails on the next key.
                /// </summary>
                bool More(char close, ref bool first)
                {
                    if (Take(close)) return false;
                    if (!first) Need(',');
                    first = false;
                    return true;
                }

                /// <summary>
                /// The top level must hold v equal to 1 and profiles, each once (mask 3), with only
                /// whitespace after the closing brace.
                /// </summary>
                public Dictionary<int, Entry>[] Read()
                {
                    Dictionary<int, Entry>[] result = Empty();
                    int top = 0;
                    Need('{');
                    bool first = true;
                    while (More('}', ref first))
                    {
                        string k = Key();
                        if (k == "v") { Field(ref top, 1); if (Integer() != 1) throw Bad(); }
                        else if (k == "profiles") { Field(ref top, 2); ReadProfiles(result); }
                        else throw Bad();
                    }
                    Space();
                    if (top != 3 || pos != text.Length) throw Bad();
                    return result;
                }

                /// <summary>
                /// Accepts at most two profile objects, each needing orientation and entries once;
                /// orientation must be 0 or 1 and unique, and its entries replace the empty
                /// dictionary.
                /// </summary>
                void ReadProfiles(Dictionary<int, Entry>[] profiles)
                {
                    Need('[');
                    bool first = true;
                    int seen = 0;
                    int count = 0;
                    while (More(']', ref first))
                    {
                        if (++count > 2) throw Bad();
                        Need('{');
                        bool innerFirst = true;
                        int innerSeen = 0;
                        int orientation = -1;
                        Dictionary<int, Entry> dict = null;
                        while (More('}', ref innerFirst))
                        {
                            string k = Key();
                            if (k == "orientation") { Field(ref innerSeen, 1); orientation = Integer(); if (orientation > 1) throw Bad(); }
                            else if (k == "entries") { Field(ref innerSeen, 2); dict = ReadEntries(); }
                            else throw Bad();
                        }
                        // A mask of 3 guarantees orientation was read, so the shift never uses -1.
                        if (innerSeen != 3 || (seen & (1 << orientation)) != 0) throw Bad();
                        seen |= 1 << orientation;
                        profiles[orientation] = dict;
                    }
                }

                /// <summary>
                /// Each entry needs id, x, y and scale exactly once (mask 15), with a known id not
                /// already seen. Out-of-range x, y and scale load clamped or quantized rather than
                /// failing.
                /// </summary>
                Dictionary<int, Entry> ReadEntries()
                {
                    Dictionary<int, Entry> map = new Dictionary<int, Entry>();
                    Need('[');
                    bool first = true;
                    while (More(']', ref first))
                    {
                        if (map.Count >= MaxEntriesPerProfile) throw Bad();
                        Need('{');
                        bool innerFirst = true;
                        int seen = 0;
                        int id = -1;
                        // These starting values are always overwritten, because the mask check
                        // requires every field.
                        float x = 0f, y = 0f, scale = 1f;
                        while (More('}', ref innerFirst))
                        {
                            string k = Key();
                            if (k == "id") { Field(ref seen, 1); id = Integer(); }
                            else if (k == "x") { Field(ref seen, 2); x = Number(); }
                            else if (k == "y") { Field(ref seen, 4); y = Number(); }
                            else if (k == "scale") { Field(ref seen, 8); scale = Number(); }
                            else throw Bad();
                        }
                        if (seen != 15 || !IsKnownId(id) || map.ContainsKey(id)) throw Bad();
                        map.Add(id, new Entry(Clamp(x, 0f, 1f), Clamp(y, 0f, 1f), Quantize(scale)));
                    }
                    return map;
                }
            }
        }
    }
}
