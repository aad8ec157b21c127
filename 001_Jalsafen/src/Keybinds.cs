/*
 * Keeps one key per game action. Actions listed in All are bindable and resolve to the player's
 * rebind or to Default. Every other action keeps its default key unless a bindable action has
 * claimed that key. Get, Set, Reset and the other lookups first call Load, which parses the saved
 * string once. Edits go through Save, which drops entries equal to their default, writes
 * PlayerPrefs and clears cache so the next Get runs Rebuild. The settings screen calls
 * BeginCapture, then TickCapture each frame until a key is taken or Escape cancels, and reads
 * Name, Label and LastNotice for display.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    // Custom key bindings as data: each action resolves to one key, either its built-in
    // default or the player's rebind, persisted in PlayerPrefs.
    public static class Keybinds
    {
        /// <summary>
        /// Set at the start of Load, so the saved string is parsed once per process.
        /// </summary>
        static bool loaded;
        static KeyCode[] cache;   // action -> resolved key, rebuilt on change
        public static float CaptureStarted;     // time the binder opened (see TickCapture)
        private static bool waitRelease;        // wait out the opening click
        static KeyCode[] scan;                  // keys polled while capturing
        /// <summary>
        /// Only rebinds are kept here; Normalize removes any entry equal to its Default, so an
        /// empty dictionary means every action is on its default.
        /// </summary>
        static readonly Dictionary<GameInput.K, KeyCode> custom = new Dictionary<GameInput.K, KeyCode>();
        // Player-editable set. Anything outside it keeps its built-in key.
        static readonly HashSet<GameInput.K> editable = new HashSet<GameInput.K>();

        // Built-in default key for every action.
        public static KeyCode Default(GameInput.K k)
        {
            // Any action without a case resolves to KeyCode.None, and Rebuild leaves such a fixed
            // action unbound.
            switch (k)
            {
                case GameInput.K.W: return KeyCode.W;
                case GameInput.K.A: return KeyCode.A;
                case GameInput.K.S: return KeyCode.S;
                case GameInput.K.D: return KeyCode.D;
                case GameInput.K.Space: return KeyCode.Space;
                case GameInput.K.Q: return KeyCode.Q;
                case GameInput.K.E: return KeyCode.E;
                case GameInput.K.R: return KeyCode.R;
                case GameInput.K.F: return KeyCode.F;
                case GameInput.K.Shift: return KeyCode.LeftShift;
                case GameInput.K.I: return KeyCode.I;
                case GameInput.K.Tab: return KeyCode.Tab;
                case GameInput.K.H: return KeyCode.H;
                case GameInput.K.M: return KeyCode.M;
                case GameInput.K.Alt: return KeyCode.LeftAlt;
                case GameInput.K.Esc: return KeyCode.Escape;
                case GameInput.K.Plus: return KeyCode.Equals;
                case GameInput.K.Minus: return KeyCode.Minus;
                case GameInput.K.F2: return KeyCode.F2;
                case GameInput.K.F3: return KeyCode.F3;
                case GameInput.K.F4: return KeyCode.F4;
                case GameInput.K.F5: return KeyCode.F5;
                case GameInput.K.F7: return KeyCode.F7;
                case GameInput.K.L: return KeyCode.L;
                case GameInput.K.P: return KeyCode.P;
                case GameInput.K.Lb: return KeyCode.K;
                case GameInput.K.T: return KeyCode.T;
                case GameInput.K.Enter: return KeyCode.Return;
                case GameInput.K.Up: return KeyCode.UpArrow;
                case GameInput.K.Down: return KeyCode.DownArrow;
                case GameInput.K.Left: return KeyCode.LeftArrow;
                case GameInput.K.Right: return KeyCode.RightArrow;
                case GameInput.K.B: return KeyCode.B;
                case GameInput.K.G: return KeyCode.G;
                case GameInput.K.J: return KeyCode.J;
                case GameInput.K.V: return KeyCode.V;
                case GameInput.K.X: return KeyCode.X;
                case GameInput.K.N1: return KeyCode.Alpha1;
                case GameInput.K.N2: return KeyCode.Alpha2;
                case GameInput.K.N3: return KeyCode.Alpha3;
                case GameInput.K.N4: return KeyCode.Alpha4;
                case GameInput.K.N5: return KeyCode.Alpha5;
                case GameInput.K.Attack: return KeyCode.Mouse0;
                case GameInput.K.Cast: return KeyCode.Mouse1;
                case GameInput.K.Spell2: return KeyCode.C;
                default: return KeyCode.None;   // unbound
            }
        }

        // Player-editable set - anything outside it keeps a fixed binding.
        public static bool Editable(GameInput.K k)
        {
            // Load fills the editable set from All on first use, so checking before Load would
            // find it empty.
            Load();
            return editable.Contains(k);
        }

        // Resolved key for an action (built-in default, or the player's rebind).
        public static KeyCode Get(GameInput.K k)
        {
            Load();
            int i = (int)k;
            // Load and Save null the cache, so the first Get after any change rebuilds the whole
            // table.
            if (cache == null) Rebuild();
            // An out-of-range enum value yields None instead of throwing.
            return (i >= 0 && i < cache.Length) ? cache[i] : KeyCode.None;
        }
        static void Rebuild()
        {
            // The cache is indexed by the action's integer value, one slot per enum member.
            int n = System.Enum.GetValues(typeof(GameInput.K)).Length;
            cache = new KeyCode[n];
            HashSet<KeyCode> taken = new HashSet<KeyCode>();
            // Bindable actions are resolved first, and their keys are collected so the fixed
            // actions below can yield to them.
            foreach (var d in All)
            {
                KeyCode c = Bound(d.k);
                cache[(int)d.k] = c;
                if (c != KeyCode.None) taken.Add(c);
            }
            for (int i = 0; i < n; i++)
            {
                var k = (GameInput.K)i;
                if (editable.Contains(k)) continue;   // editable: already resolved above
                KeyCode c = Default(k);
                // A fixed action whose default key a binding has claimed goes unbound;
                // Esc and Enter always keep theirs.
                switch (k)
                {
                    case GameInput.K.Esc: case GameInput.K.Enter: break;
                    // For example, if Move up is rebound to B, the fixed action whose default is B
                    // resolves to None for as long as that binding stands.
                    default: if (taken.Contains(c)) c = KeyCode.None; break;
                }
                cache[i] = c;
            }
        }
        // The single source of truth for a bindable action - with no custom entry it
        // resolves to the default.
        static KeyCode Bound(GameInput.K k)
        {
            // An entry in custom wins over the default, even when it is KeyCode.None.
            return custom.TryGetValue(k, out KeyCode c) ? c : Default(k);
        }

        public static bool IsDefault(GameInput.K k)
        {
            Load();
            // This is true when there is no custom entry, and also when an entry happens to equal
            // the default.
            return Bound(k) == Default(k);
        }

        public static bool AnyCustom
        {
            get
            {
                Load();
                // Only actions in All are checked, since only they can carry a rebind.
                foreach (var d in All) if (!IsDefault(d.k)) return true;
                return false;
            }
        }

        // Rebind. If the new key is held by another action the two SWAP - you never
        // end up with double bindings - and the bumped action is reported back.
        public static GameInput.K? Set(GameInput.K k, KeyCode c)
        {
            Load();
            // The action's current key is what any displaced action receives in the swap.
            KeyCode old = Bound(k);
            GameInput.K? bumped = null;
            foreach (var d in All)
            {
                if (d.k == k) continue;
                // For example, with W on W and D on D, Set(W, D) stores W for D, returns D as
                // bumped and then stores D for W. Only actions in All take part; a fixed action
                // using the same key is silenced later by Rebuild instead.
                if (Bound(d.k) == c) { custom[d.k] = old; bumped = d.k; }
            }
            // Setting an action back to its own default creates an entry that Save then removes
            // through Normalize.
            custom[k] = c;
            Save();
            return bumped;
        }

        public static void Reset(GameInput.K k)
        {
            Load();
            // Pulling a key back to its default can still collide with another action's
            // custom binding - that action takes over this one's current key.
            KeyCode def = Default(k);
            foreach (var d in All)
                if (d.k != k && Bound(d.k) == def) custom[d.k] = Bound(k);
            custom.Remove(k);
            Normalize();
            Save();
        }

        public static void ResetAll()
        {
            Load();
            // Clearing custom returns every bindable action to Default; Save clears the cache so
            // fixed actions regain any keys they had yielded.
            custom.Clear();
            Save();
        }

        // Drop entries that now match their default - a stored swap that has since been
        // swapped back must not linger as a ghost customisation.
        static void Normalize()
        {
            // The keys are copied to a list first, because removing from a Dictionary while
            // enumerating it would throw.
            foreach (var k in new List<GameInput.K>(custom.Keys))
                if (custom[k] == Default(k)) custom.Remove(k);
        }

        // ---- persistence ----
        static void Load()
        {
            if (loaded) return;
            loaded = true;
            // Every action listed in All is editable.
            foreach (var d in All) editable.Add(d.k);

            string raw = "";
            // If reading PlayerPrefs throws, raw stays empty and no rebinds are loaded.
            try { raw = PlayerPrefs.GetString("ps_binds", ""); } catch { }
            // The stored format is action-int=keycode-int pairs, each ended by ';'. Splitting
            // leaves an empty last part, which the eq check skips.
            foreach (string part in raw.Split(';'))
            {
                int eq = part.IndexOf('=');
                // An eq of 0 means there is no action number, and -1 means there is no '='; both
                // parts are ignored.
                if (eq <= 0) continue;
                int a, c;
                // A part that does not parse on either side is dropped without affecting the rest.
                if (!int.TryParse(part.Substring(0, eq), out a) || !int.TryParse(part.Substring(eq + 1), out c)) continue;
                GameInput.K k = (GameInput.K)a;
                if (!editable.Contains(k)) continue;          // pinned actions always revert
                // Integers that are not a defined KeyCode are discarded rather than cast into an
                // unknown key.
                if (!System.Enum.IsDefined(typeof(KeyCode), c)) continue;
                custom[k] = (KeyCode)c;
            }
            // The cache is cleared so the first Get uses the loaded rebinds.
            cache = null;
        }
        static void Save()
        {
            Normalize();
            var sb = new System.Text.StringBuilder();
            // Each remaining rebind is written as action=key; in the same format Load parses.
            foreach (var kv in custom) sb.Append((int)kv.Key).Append('=').Append((int)kv.Value).Append(';');
            // A failed write is swallowed, so the rebind still holds in memory for this session.
            try { PlayerPrefs.SetString("ps_binds", sb.ToString()); PlayerPrefs.Save(); } catch { }
            cache = null;
        }
        /// <summary>
        /// The label is built from the resolved key, so a fixed action that yielded its key shows
        /// "-".
        /// </summary>
        public static string Label(GameInput.K k) { return Name(Get(k)); }

        // Key label shown under a combat quickslot, so it always matches the bound key.
        public static string SlotLabel(int slot)
        {
            switch (slot)
            {
                // Slots 0 to 6 map to the combat actions, and any other slot gets an empty label.
                case 0: return Label(GameInput.K.Attack);
                case 1: return Label(GameInput.K.Cast);
                case 2: return Label(GameInput.K.Space);
                case 3: return Label(GameInput.K.Q);
                case 4: return Label(GameInput.K.E);
                case 5: return Label(GameInput.K.R);
                case 6: return Label(GameInput.K.F);
            }
            return "";
        }

        // Player-facing name of a bindable action. An action with no Taoist name keeps its
        // regular label for a Taoist as well.
        public static string ActionName(Keybinds.Def d, bool taoist) { return (taoist && d.taoist != null) ? d.taoist : d.label; }

        // Human name for a key, for the settings screen.
        public static string Name(KeyCode c)
        {
            switch (c)
            {
                case KeyCode.None: return "-";
                case KeyCode.Mouse0: return "LMB";
                case KeyCode.Mouse1: return "RMB";
                case KeyCode.Mouse2: return "MMB";
                case KeyCode.Mouse3: return "M4";
                case KeyCode.Mouse4: return "M5";
                case KeyCode.Mouse5: return "M6";
                case KeyCode.Mouse6: return "M7";
                case KeyCode.LeftShift: return "SHIFT";
                case KeyCode.RightShift: return "RSHIFT";
                case KeyCode.LeftControl: return "CTRL";
                case KeyCode.RightControl: return "RCTRL";
                case KeyCode.LeftAlt: return "ALT";
                case KeyCode.RightAlt: return "RALT";
                case KeyCode.Space: return "SPACE";
                case KeyCode.Return: return "ENTER";
                case KeyCode.KeypadEnter: return "NUMENTER";
                case KeyCode.Tab: return "TAB";
                case KeyCode.Backspace: return "BKSP";
                case KeyCode.CapsLock: return "CAPS";
                case KeyCode.BackQuote: return "`";
                case KeyCode.Minus: return "-";
                case KeyCode.Equals: return "=";
                case KeyCode.LeftBracket: return "[";
                case KeyCode.RightBracket: return "]";
                case KeyCode.Backslash: return "\\";
                case KeyCode.Semicolon: return ";";
                case KeyCode.Quote: return "'";
                case KeyCode.Comma: return ",";
                case KeyCode.Period: return ".";
                case KeyCode.Slash: return "/";
                case KeyCode.UpArrow: return "UP";
                case KeyCode.DownArrow: return "DOWN";
                case KeyCode.LeftArrow: return "LEFT";
                case KeyCode.RightArrow: return "RIGHT";
                case KeyCode.Insert: return "INS";
                case KeyCode.Delete: return "DEL";
                case KeyCode.Home: return "HOME";
                case KeyCode.End: return "END";
                case KeyCode.PageUp: return "PGUP";
                case KeyCode.PageDown: return "PGDN";
            }
            // Other names are built once per KeyCode and cached.
            string s;
            if (names.TryGetValue(c, out s)) return s;
            // For example, Alpha3 gives "3" and Keypad7 gives "NUM7", because both ranges are
            // consecutive in KeyCode.
            if ((int)c >= (int)KeyCode.Alpha0 && (int)c <= (int)KeyCode.Alpha9) s = ((int)c - (int)KeyCode.Alpha0).ToString();
            else if ((int)c >= (int)KeyCode.Keypad0 && (int)c <= (int)KeyCode.Keypad9) s = "NUM" + ((int)c - (int)KeyCode.Keypad0);
            else s = c.ToString().ToUpperInvariant();
            // Every computed name is cached, so each KeyCode is formatted at most once.
            names[c] = s;
            return s;
        }
        static readonly Dictionary<KeyCode, string> names = new Dictionary<KeyCode, string>();
        /// <summary>
        /// Non-null while the binder waits for a key; TickCapture does nothing otherwise.
        /// </summary>
        public static GameInput.K? Capturing { get; private set; }
        /// <summary>
        /// waitRelease makes TickCapture ignore the click that opened the binder.
        /// </summary>
        public static void BeginCapture(GameInput.K k) { Capturing = k; CaptureStarted = Time.unscaledTime; waitRelease = true; }
        public static void CancelCapture() { Capturing = null; }
        public static string LastNotice;
        public static float LastNoticeAt = -9f;

        public static void TickCapture()
        {
            // Returning here makes TickCapture cheap to call every frame.
            if (Capturing == null) return;
            // Every keyboard and mouse key, built once.
            if (scan == null)
            {
                var list = new List<KeyCode>();
                // Enum.GetValues can list the same value more than once, and the Contains check
                // keeps one copy. Values from JoystickButton0 upward are left out, so only
                // keyboard and mouse keys are polled.
                foreach (KeyCode c in System.Enum.GetValues(typeof(KeyCode)))
                    if (c != KeyCode.None && (int)c < (int)KeyCode.JoystickButton0 && !list.Contains(c)) list.Add(c);
                scan = list.ToArray();
            }
            bool held = false;
            // Mouse0 to Mouse2 are reached by offset from Mouse0, which relies on their being
            // consecutive in KeyCode.
            for (int b = 0; b < 3; b++) if (Pressed((KeyCode)((int)KeyCode.Mouse0 + b))) { held = true; break; }
            // For example, if the binder opened at t=10.00, it keeps returning until t is at least
            // 10.12 and all three mouse buttons are released. Only then does key-down polling
            // start.
            if (waitRelease) { if (held || Time.unscaledTime - CaptureStarted < .12f) return; waitRelease = false; }
            // Escape cancels without changing any binding, so it can never be captured.
            if (DownNow(KeyCode.Escape)) { Capturing = null; return; }
            foreach (KeyCode c in scan)
            {
                // Return and KeypadEnter are skipped along with Escape, so they cannot become a
                // binding.
                if (c == KeyCode.Escape || c == KeyCode.Return || c == KeyCode.KeypadEnter) continue;
                if ((int)c >= (int)KeyCode.F1 && (int)c <= (int)KeyCode.F12) continue;   // function keys are reserved
                // The first key pressed this frame, in scan order, is taken.
                if (DownNow(c))
                {
                    // Capturing is cleared before Set, so the binder is closed even though Set
                    // saves and rebuilds.
                    var k = Capturing.Value; Capturing = null;
                    GameInput.K? bumped = Set(k, c);
                    // LastNotice is set to null when nothing was bumped, so a notice only ever
                    // describes a swap.
                    LastNotice = bumped != null
                        ? Name(c) + " was on " + LabelOf(bumped.Value) + " - swapped (" + LabelOf(bumped.Value) + " is now " + Label(bumped.Value) + ")"
                        : null;
                    LastNoticeAt = Time.unscaledTime;
                    Sfx.Play("seal", 0.6f, 0.02f);
                    break;
                }
            }
        }
        /// <summary>
        /// This falls back to the enum name for an action not listed in All.
        /// </summary>
        static string LabelOf(GameInput.K k) { foreach (var d in All) if (d.k == k) return d.label; return k.ToString(); }
        // keydown-edge / held checks that treat a failing lookup as "not pressed".
        static bool DownNow(KeyCode c) { try { return Input.GetKeyDown(c); } catch { return false; } }
        /// <summary>
        /// A failing lookup reads as not held, so waitRelease cannot get stuck on an exception.
        /// </summary>
        static bool Pressed(KeyCode c) { try { return Input.GetKey(c); } catch { return false; } }
        /// <summary>
        /// The taoist name is read by ActionName, which falls back to label when it is null.
        /// </summary>
        public struct Def { public GameInput.K k; public string group; public string label; public string taoist;   // a Taoist's name for the action - null means "the same"
            public Def(GameInput.K k, string group, string label, string taoist = null) { this.k = k; this.group = group; this.label = label; this.taoist = taoist; } }
        /// <summary>
        /// This array defines the bindable set and its order. Set and Rebuild walk it in this
        /// order, so if several entries share a key, the last match becomes bumped.
        /// </summary>
        public static readonly Def[] All = new Def[] {
            new Def(GameInput.K.W, "MOVEMENT", "Move up"),
            new Def(GameInput.K.S, "MOVEMENT", "Move down"),
            new Def(GameInput.K.A, "MOVEMENT", "Move left"),
            new Def(GameInput.K.D, "MOVEMENT", "Move right"),
            new Def(GameInput.K.Space, "MOVEMENT", "Dash / mobility"),
            // COMBAT rows may carry a Taoist name, since the same keys drive that class's skills.
            new Def(GameInput.K.Attack, "COMBAT", "Basic attack"), new Def(GameInput.K.Cast, "COMBAT", "Secondary skill", "Cast spell I"),
            new Def(GameInput.K.Q, "COMBAT", "Skill Q", "Frost orb"), new Def(GameInput.K.E, "COMBAT", "Skill E", "Storm orb"), new Def(GameInput.K.R, "COMBAT", "Skill R / ultimate", "Flame orb"), new Def(GameInput.K.F, "COMBAT", "Counter stance", "INVOKE"),
            new Def(GameInput.K.Spell2, "COMBAT", "Taoist: cast spell II"), new Def(GameInput.K.Shift, "COMBAT", "EX modifier (hold)"), new Def(GameInput.K.G, "COMBAT", "Healing flask"), new Def(GameInput.K.V, "COMBAT", "Relic skill"),
            new Def(GameInput.K.I, "INTERFACE", "Inventory"), new Def(GameInput.K.M, "INTERFACE", "World map"), new Def(GameInput.K.T, "INTERFACE", "Talents"), new Def(GameInput.K.J, "INTERFACE", "Feats & Codex"), new Def(GameInput.K.Lb, "INTERFACE", "Leaderboards"), new Def(GameInput.K.H, "INTERFACE", "Help"), new Def(GameInput.K.P, "INTERFACE", "Companion"), new Def(GameInput.K.X, "INTERFACE", "Emotes"), new Def(GameInput.K.L, "INTERFACE", "Cycle loot filter"), new Def(GameInput.K.Alt, "INTERFACE", "Show loot labels (hold)"),
        };
    }
}
