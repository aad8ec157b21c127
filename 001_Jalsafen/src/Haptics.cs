using UnityEngine;

namespace Jalsafen {
    // Haptic pulses derived from the camera shake, so strong hits map to a pulse
    // length and strength. Pulse itself is a no-op.
    public static class Haptics {
        public static void FromShake(float amount) {
            if (amount < .12f) return;
            // With ShakeMul at 1, an amount of 0.37 gives k = 0.5, which yields a 34 ms pulse at
            // amplitude 162. Amounts of 0.62 and above saturate at k = 1.
            float k = Mathf.Clamp01((amount - .12f) / .5f) * PixelCamera.ShakeMul;
            if (k <= .02f) return;
            Pulse(Mathf.RoundToInt(Mathf.Lerp(14f, 55f, k)), Mathf.RoundToInt(Mathf.Lerp(70f, 255f, k)));
        }

        public static void Pulse(int ms, int amplitude) { _ = ms; _ = amplitude; }
    }
}
