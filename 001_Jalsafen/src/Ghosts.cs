using System.Collections;
using UnityEngine;

namespace Jalsafen {
    public static class Ghosts {
        public static int OthersFx {
            // The value -1 marks the setting as not yet read, so PlayerPrefs is read once. Stored
            // values are clamped to 0..2.
            get { if (othersFx < 0) othersFx = Mathf.Clamp(PlayerPrefs.GetInt("ps_others_fx", 0), 0, 2); return othersFx; }
            set { othersFx = Mathf.Clamp(value, 0, 2); PlayerPrefs.SetInt("ps_others_fx", othersFx); }
        }
        static int othersFx = -1;

        public static bool OthersPets {
            get { if (othersPets < 0) othersPets = PlayerPrefs.GetInt("ps_others_pets", 1) != 0 ? 1 : 0; return othersPets == 1; }
            set { othersPets = value ? 1 : 0; PlayerPrefs.SetInt("ps_others_pets", othersPets); }
        }
        static int othersPets = -1;

        public static int QaReplays;

        // Nesting depth of open ghost scopes and the ghost that owns the innermost one.
        static int depth;
        static Player current;
        public static bool Active => depth > 0;
        public static Player Current => depth > 0 ? current : null;
        /// <summary>
        /// The cast to object makes this a plain reference check, so a destroyed Player still
        /// counts if its ghost flag is set.
        /// </summary>
        public static bool Is(Unit u) { var p = u as Player; return (object)p != null && p.ghost; }

        /// <summary>
        /// A non-ghost or null player opens no scope. Dispose restores the previous owner, so
        /// scopes must close in reverse order.
        /// </summary>
        public struct Scope : System.IDisposable {
            readonly Player prev;
            readonly bool on;
            public Scope(Player g) {
                on = (object)g != null && g.ghost;
                prev = current;
                if (on) { depth++; current = g; }
            }
            public void Dispose() { if (on) { depth--; current = prev; } }
        }

        public static Scope Enter(Player g) => new Scope(g);

        // Runs each step of a coroutine inside the ghost's scope. Nested enumerators
        // it yields are wrapped the same way; the walk stops once the ghost is gone.
        public static IEnumerator Wrap(Player g, IEnumerator inner) {
            while (true) {
                bool more;
                // The g check runs before every step, so the walk ends as soon as the ghost object
                // is destroyed.
                using (var _ = Enter(g)) more = g && inner.MoveNext();
                if (!more) yield break;
                var cur = inner.Current;
                // Nested enumerators are wrapped too, so their steps also run inside the scope.
                yield return cur is IEnumerator e ? Wrap(g, e) : cur;
            }
        }
    }
}
