using UnityEngine;

namespace Jalsafen {
    // All gameplay input reads go through here instead of calling Input.* directly.
    // Canonical actions (K.*) resolve against Keybinds, which the player can rebind
    // in Settings. The mouse scroll wheel stays fixed.
    public static class GameInput {
        public enum K {
            W, A, S, D, Space, Q, E, R, F, Shift, I, Tab, H, M, Alt, Esc, Plus, Minus,
            F2, F3, F4, F5, Up, Down, Left, Right, B, L, P, F7, Lb, T, Enter, G,
            J, V, X, N1, N2, N3, N4, N5, Attack, Cast, Spell2
        }
        static bool broken;

        // Developer-only actions must be dead functions in a release player.
        static bool DevOnly(K k) =>
            k == K.F2 || k == K.F3 || k == K.F4 || k == K.F5 || k == K.F7;

        // Validation never reports a held primary button.
        static bool ReviewPrimary => false;

        public static bool Dev => Application.isEditor || Debug.isDebugBuild;
        // A UI gesture or focus change must end before gameplay may read a primary-button edge.
        static bool primaryNeedsRelease;
        /// <summary>
        /// After any Reset, every key stays blocked until it has been seen released once, and
        /// nothing passes on the boundary frame itself.
        /// </summary>
        internal sealed class GameplayFence {
            bool focused = true, paused;
            int boundaryFrame = -1;
            /// <summary>
            /// One flag per K value, indexed by the enum's integer value, so adding a K entry grows
            /// this array automatically.
            /// </summary>
            readonly bool[] release = new bool[System.Enum.GetValues(typeof(K)).Length];

            internal bool HasFocus => focused && !paused;

            internal void Reset(int frame) {
                boundaryFrame = frame;
                for (int i = 0; i < release.Length; i++) release[i] = true;
            }

            internal void SetFocus(bool value, int frame) {
                focused = value;
                Reset(frame);
            }

            internal void SetPaused(bool value, int frame) {
                paused = value;
                Reset(frame);
            }

            /// <summary>
            /// The comparison is strictly greater, so even a released key reads as nothing on the
            /// frame the boundary was set.
            /// </summary>
            internal bool Ready(int frame) => HasFocus && frame > boundaryFrame;

            internal bool Allow(K key, bool held, int frame) {
                if (!Ready(frame)) return false;
                int p = (int)key;
                if (p < 0 || p >= release.Length) return false;
                // A key held across a boundary stays blocked for as long as it is held. The first
                // frame it reads as not held clears the flag but still returns false.
                if (release[p]) {
                    if (!held) release[p] = false;
                    return false;
                }
                return true;
            }
        }

        static readonly GameplayFence gameplayFence = new GameplayFence();

        /// <summary>
        /// False on the frame of a reset, focus change or pause, and for as long as the app is
        /// unfocused or paused.
        /// </summary>
        public static bool GameplayReady => gameplayFence.Ready(Time.frameCount);
        public static bool HasGameplayFocus => gameplayFence.HasFocus;

        static void ClearGameplayBoundary() {
            // Closing or unfocusing ends both virtual touches and the local
            // player's current input intent.
            TouchControls.CancelGameplayTouches();
            if (Player.I && !Player.I.ghost) Player.I.CancelInputBoundary();
        }

        // Starts a new input boundary: every key must be released before gameplay reads it again.
        public static void ResetGameplayInput() {
            gameplayFence.Reset(Time.frameCount);
            ClearGameplayBoundary();
        }

        public static void SetApplicationFocus(bool focused) {
            gameplayFence.SetFocus(focused, Time.frameCount);
            ClearGameplayBoundary();
        }

        public static void SetApplicationPaused(bool paused) {
            gameplayFence.SetPaused(paused, Time.frameCount);
            ClearGameplayBoundary();
        }

        // Gameplay reads pass through the fence.
        public static bool GameplayHeld(K key) {
            bool held = Held(key);
            // Allow runs even when the key is not held, because it only clears a release flag
            // while seeing the key up.
            return gameplayFence.Allow(key, held, Time.frameCount) && held;
        }

        /// <summary>
        /// The fence gets the held state, not the edge, so a key pressed before the boundary must
        /// be let go before its next Down counts.
        /// </summary>
        public static bool GameplayDown(K key) => gameplayFence.Allow(key, Held(key), Time.frameCount) && Down(key);
        public static bool GameplayLMB {
            get { bool held = Touch ? TouchControls.Lmb : RawLMB; return gameplayFence.Allow(K.Attack, held, Time.frameCount) && LMB; }
        }
        public static bool GameplayRMBDown {
            get { bool held = Touch ? TouchControls.Rmb : RawRMB; return gameplayFence.Allow(K.Cast, held, Time.frameCount) && RMBDown; }
        }

        static KeyCode Map(K k) => Keybinds.Get(k);

        // Reading Input can throw InvalidOperationException if Active Input
        // Handling is "New Input System" only. Catch it once, warn once, and
        // return defaults so the game still runs (fix in Project Settings).
        static T Safe<T>(System.Func<T> f, T fallback) {
            // Validation never reads the real input state.
            if (ArtAssets.ValidationMode) return fallback;
            if (broken) return fallback;
            // The broken flag latches, so after the first failure every read returns its fallback
            // until the game restarts.
            try { return f(); } catch (System.InvalidOperationException) { Broke(); return fallback; }
        }
        static void Broke() {
            broken = true;
            Debug.LogError("[Jalsafen] Input desativado: em Edit > Project Settings > Player > Active Input Handling escolha 'Both' e reinicie a Unity.");
        }
        // 0=held 1=down 2=up
        static bool Key(KeyCode c, int how) {
            // Validation never reads the real input state.
            if (ArtAssets.ValidationMode || broken) return false;
            // A value of 1 reads the press edge, 2 the release edge, and anything else the held
            // state.
            try { return how == 1 ? Input.GetKeyDown(c) : how == 2 ? Input.GetKeyUp(c) : Input.GetKey(c); }
            catch (System.InvalidOperationException) { Broke(); return false; }
        }

        /// <summary>
        /// Developer-only keys read as never held or pressed outside the editor and debug builds.
        /// RawUp has no such gate.
        /// </summary>
        static bool RawHeld(K k) => DevOnly(k) && !Dev ? false : Key(Map(k), 0);
        static bool RawDown(K k) => DevOnly(k) && !Dev ? false : Key(Map(k), 1);
        static bool RawUp(K k) => Key(Map(k), 2);

        static Vector2 RawMousePos =>
            ArtAssets.ValidationMode ? new Vector2(Screen.width * .5f, Screen.height * .5f)
            : Safe(() => (Vector2)Input.mousePosition, Vector2.zero);
        // Validation never observes a desktop button.
        static bool RawLMB =>
            ArtAssets.ValidationMode ? ReviewPrimary :
            Safe(() => Input.GetKey(Map(K.Attack)), false);
        static bool RawLMBDown => Safe(() => Input.GetKeyDown(Map(K.Attack)), false);
        static bool RawRMB => Safe(() => Input.GetKey(Map(K.Cast)), false);
        static bool RawRMBDown => Safe(() => Input.GetKeyDown(Map(K.Cast)), false);
        static bool RawRMBUp => Safe(() => Input.GetKeyUp(Map(K.Cast)), false);

        // Mouse wheel is fixed, not rebindable.
        public static float Scroll => Safe(() => Input.mouseScrollDelta.y, 0f);

        // Raw left-mouse press, for UI.
        public static bool UiMouseDown => ArtAssets.ValidationMode ? false : Safe(() => Input.GetMouseButtonDown(0), false);
        // Left mouse button or any native touch still in contact.
        public static bool UiPointerHeld {
            get {
                if (ArtAssets.ValidationMode) return ReviewPrimary;
                return Safe(() => {
                    if (Input.GetMouseButton(0)) return true;
                    for (int i = 0; i < Input.touchCount; i++) {
                        var ph = Input.GetTouch(i).phase;
                        if (ph != TouchPhase.Ended && ph != TouchPhase.Canceled) return true;
                    }
                    return false;
                }, false);
            }
        }
        /// <summary>
        /// Unlike UiPointerHeld, this checks the bound Attack key rather than mouse button 0, plus
        /// any native touch still in contact.
        /// </summary>
        static bool PrimaryContact {
            get {
                if (RawLMB) return true;
                if (ArtAssets.ValidationMode) return false;
                return Safe(() => {
                    for (int i = 0; i < Input.touchCount; i++) {
                        var ph = Input.GetTouch(i).phase;
                        if (ph != TouchPhase.Ended && ph != TouchPhase.Canceled) return true;
                    }
                    return false;
                }, false);
            }
        }
        // Hiding a panel while its move gesture is still active must also own the
        // release edge. Otherwise a following frame delivers a raw mouse-up/touch-end
        // to gameplay even though no visible control remains under that release.
        public static void SuppressPrimaryUntilRelease() => primaryNeedsRelease = PrimaryContact || UiPointerHeld;
        static bool PrimaryReady {
            get {
                // This getter has a side effect: the suppression clears on the first read where
                // there is no contact at all.
                if (primaryNeedsRelease && !PrimaryContact && !UiPointerHeld) primaryNeedsRelease = false;
                return !primaryNeedsRelease;
            }
        }

        public static bool Touch => TouchControls.Active;

        public static bool Held(K k) => RawHeld(k) || (Touch && TouchControls.Held(k));
        public static bool Down(K k) {
            // Drain the rising-edge cache even if the caller touches Down first; otherwise the first
            // UI click can be consumed as an attack after its overlay closes.
            _ = PrimaryReady;
            return RawDown(k) || (Touch && TouchControls.Down(k));
        }
        public static bool Up(K k) => RawUp(k) || (Touch && TouchControls.Up(k));

        public static Vector2 MousePos => Touch ? TouchControls.PointerScreen : RawMousePos;
        /// <summary>
        /// Only the primary button honours the release suppression. RMB and RMBDown skip
        /// PrimaryReady.
        /// </summary>
        public static bool LMB => PrimaryReady && !LocalEquipmentReview.PointerOver && (Touch ? TouchControls.Lmb : RawLMB);
        public static bool RMB => !LocalEquipmentReview.PointerOver && (Touch ? TouchControls.Rmb : RawRMB);
        public static bool LMBDown => PrimaryReady && !LocalEquipmentReview.PointerOver && (Touch ? TouchControls.LmbDown : RawLMBDown);
        public static bool RMBDown => !LocalEquipmentReview.PointerOver && (Touch ? TouchControls.RmbDown : RawRMBDown);
        public static bool RMBUp => Touch ? TouchControls.RmbUp : RawRMBUp;

        // Held movement (bindable), optionally OR'd with the joystick.
        public static Vector2 Move {
            get {
                if (!GameplayReady) return Vector2.zero;
                Vector2 v = Touch ? TouchControls.Move : Vector2.zero;
                // The non-short-circuit | makes both bindings pass through the fence every frame,
                // so each key's release flag keeps updating.
                if (GameplayHeld(K.W) | GameplayHeld(K.Up))    v.y += 1;
                if (GameplayHeld(K.S) | GameplayHeld(K.Down))  v.y -= 1;
                if (GameplayHeld(K.D) | GameplayHeld(K.Right)) v.x += 1;
                if (GameplayHeld(K.A) | GameplayHeld(K.Left))  v.x -= 1;
                // Holding W and D gives (1,1) with squared length 2, which normalizes to about
                // (0.707, 0.707). A joystick vector inside the unit circle is kept as it is.
                return v.sqrMagnitude > 1f ? v.normalized : v;
            }
        }
        /// <summary>
        /// Flips y into GUI space, where the origin is top-left. On a 1080-pixel-high screen, y 100
        /// becomes 980.
        /// </summary>
        public static Vector2 MouseGUI { get { Vector2 m = MousePos; return new Vector2(m.x, Screen.height - m.y); } }
    }
}
