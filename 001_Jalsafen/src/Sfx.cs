/*
 * Builds a table of short mono audio clips when `Init` runs, then plays them on demand through a
 * fixed ring of 2D audio sources on a host object. `Init` must run before any playback; until it
 * does, `Play` and `PlayPitch` return without sound. Each clip comes from a formula of time and
 * progress, sampled by `Make` and clamped to [-1, 1], using the helpers `Noise`, `Sq` and `Env`.
 * `PlayAt` scales volume by horizontal distance to the listener, and `Play` can redirect a sound
 * to `PlayAt` at a ghost's position, guarded against re-entry by `ghostRouted`.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>Procedural sound effects, synthesized once at startup.</summary>
    public static class Sfx
    {
        /// <summary>
        /// Static, so generated clips outlive any single `Init` call and are keyed by the id passed
        /// to `Make`; a repeated id would overwrite.
        /// </summary>
        static Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Ring of sources shared by `Play` and `PlayPitch`; `next` is the index of the source the
        /// next sound will use.
        /// </summary>
        static AudioSource[] pool;
        static int next;
        const int Rate = 44100;
        const float Tau = 6.283f;

        /// <summary>
        /// Global multiplier applied on top of every per-call volume in `PlayOneShot`.
        /// </summary>
        public static float Volume = 0.55f;

        /// <summary>
        /// Each call adds 20 fresh `AudioSource` components to `host` and replaces the ring, but
        /// synthesis runs only on the first call, when `clips` is still empty.
        /// </summary>
        public static void Init(GameObject host)
        {
            pool = new AudioSource[20];
            for (int i = 0; i < pool.Length; i++)
            {
                pool[i] = host.AddComponent<AudioSource>();
                pool[i].playOnAwake = false;
                pool[i].spatialBlend = 0f;
            }
            if (clips.Count > 0) return;
            // Each lambda gets `t` in seconds and `p = t / len` in [0, 1); `Sq(t * f)` is a square
            // wave at f Hz, and `Lerp` on `p` sweeps pitch across the clip.
            Make("shoot", 0.13f, (t, p) => Noise() * Env(t, 0.13f, 0.002f) * 0.25f + Sq(t * Mathf.Lerp(900, 300, p)) * Env(t, 0.1f, 0.001f) * 0.18f);
            Make("charge", 0.22f, (t, p) => Sq(t * Mathf.Lerp(500f, 1200f, p)) * Env(t, 0.22f, 0.003f) * 0.18f + Noise() * 0.1f * (1f - p));
            Make("hit", 0.1f, (t, p) => Noise() * Env(t, 0.08f, 0.001f) * 0.4f + Mathf.Sin(t * Mathf.Lerp(220, 80, p) * Tau) * Env(t, 0.1f, 0.001f) * 0.5f);
            Make("crit", 0.16f, (t, p) => Noise() * Env(t, 0.1f, 0.001f) * 0.45f + Sq(t * Mathf.Lerp(1400f, 600f, p)) * Env(t, 0.16f, 0.001f) * 0.2f);
            Make("dash", 0.22f, (t, p) => Noise() * Mathf.Sin(p * Mathf.PI) * 0.32f * (0.5f + 0.5f * Mathf.Sin(t * 300)));
            Make("slash", 0.12f, (t, p) => Noise() * Mathf.Sin(p * Mathf.PI) * 0.35f * (0.6f + 0.4f * Mathf.Sin(t * Mathf.Lerp(2400f, 600f, p))));
            Make("heavy", 0.25f, (t, p) => Noise() * Mathf.Sin(p * Mathf.PI) * 0.4f + Mathf.Sin(t * Mathf.Lerp(160f, 50f, p) * Tau) * Env(t, 0.25f, 0.005f) * 0.5f);
            Make("block", 0.2f, (t, p) => (Sq(t * 330) * 0.3f + Mathf.Sin(t * 990 * Tau) * 0.3f) * Env(t, 0.2f, 0.001f) + Noise() * 0.2f * Env(t, 0.04f, 0.001f));
            Make("fire", 0.45f, (t, p) => Noise() * 0.35f * Mathf.Sin(p * Mathf.PI) * (0.7f + 0.3f * Mathf.Sin(t * 40)) + Mathf.Sin(t * Mathf.Lerp(90f, 50f, p) * Tau) * 0.25f * Env(t, 0.45f, 0.01f));
            Make("ice", 0.3f, (t, p) => (Mathf.Sin(t * 2800 * Tau) * 0.2f + Mathf.Sin(t * 3700 * Tau) * 0.15f) * Env(t, 0.3f, 0.001f) + Noise() * 0.3f * Env(t, 0.06f, 0.001f));
            Make("water", 0.35f, (t, p) => Noise() * 0.3f * Mathf.Sin(p * Mathf.PI) * (0.5f + 0.5f * Mathf.Sin(t * 60)) + Mathf.Sin(t * Mathf.Lerp(400f, 200f, p) * Tau) * 0.1f * Env(t, 0.35f, 0.01f));
            Make("magic", 0.35f, (t, p) => (Mathf.Sin(t * Mathf.Lerp(600f, 1600f, p) * Tau) * 0.25f + Sq(t * Mathf.Lerp(300f, 800f, p)) * 0.06f) * Env(t, 0.35f, 0.01f));
            Make("teleport", 0.25f, (t, p) => Mathf.Sin(t * Mathf.Lerp(1800f, 200f, p) * Tau) * 0.25f * Env(t, 0.25f, 0.002f) + Noise() * 0.12f * (1f - p));
            Make("pickup", 0.14f, (t, p) => Sq(t * (p < 0.5f ? 880 : 1320)) * Env(t, 0.14f, 0.002f) * 0.16f);
            Make("yelp", 0.16f, (t, p) => Sq(t * Mathf.Lerp(900f, 520f, p)) * Mathf.Sin(p * Mathf.PI) * 0.18f + Noise() * Env(t, 0.05f, 0.001f) * 0.1f);
            Make("squelch", 0.16f, (t, p) => (Noise() * 0.4f + Mathf.Sin(t * Mathf.Lerp(260f, 90f, p) * Tau) * 0.6f) * Mathf.Sin(p * Mathf.PI) * 0.3f);
            Make("grunt", 0.14f, (t, p) => (Sq(t * Mathf.Lerp(150f, 110f, p)) * 0.5f + Noise() * 0.3f) * Mathf.Sin(p * Mathf.PI) * 0.22f);
            Make("clank", 0.2f, (t, p) => (Mathf.Sin(t * 1240 * Tau) * 0.5f + Mathf.Sin(t * 1870 * Tau) * 0.3f + Noise() * Env(t, 0.03f, 0.001f) * 0.5f) * Env(t, 0.2f, 0.001f) * 0.25f);
            // surface footstep voices — the land under the soles is audible
            Make("step", 0.07f, (t, p) => (Noise() * 0.5f + Mathf.Sin(t * Mathf.Lerp(140f, 70f, p) * Tau)) * Env(t, 0.07f, 0.001f) * 0.35f);
            Make("stepSnow", 0.11f, (t, p) => Noise() * (0.5f + 0.5f * Sq(t * 90f)) * Env(t, 0.11f, 0.004f) * 0.3f);
            Make("stepMud", 0.14f, (t, p) => (Noise() * 0.3f + Mathf.Sin(t * Mathf.Lerp(90f, 40f, p) * Tau) * 0.7f) * Mathf.Sin(p * Mathf.PI) * 0.35f);
            Make("stepIce", 0.08f, (t, p) => (Noise() * 0.25f + Mathf.Sin(t * 1900 * Tau) * 0.25f) * Env(t, 0.08f, 0.001f) * 0.3f);
            Make("stepStone", 0.06f, (t, p) => (Noise() * 0.6f + Sq(t * 320f) * 0.2f) * Env(t, 0.06f, 0.001f) * 0.3f);
            Make("gold", 0.1f, (t, p) => Mathf.Sin(t * (p < 0.4f ? 1568 : 2093) * Tau) * Env(t, 0.1f, 0.001f) * 0.25f);
            Make("chime", 0.7f, (t, p) => (Mathf.Sin(t * 880 * Tau) * 0.5f + Mathf.Sin(t * 1320 * Tau) * 0.22f + Mathf.Sin(t * 1760 * Tau) * 0.14f + Mathf.Sin(t * 2637 * Tau) * 0.06f * Env(t, 0.12f, 0.001f)) * Env(t, 0.7f, 0.002f) * 0.32f);
            Make("legendary", 0.9f, (t, p) =>
            {
                float[] n = { 523, 659, 784, 1047, 1319 };
                // `p * 6` spans 0..5, so clamping to 4 holds the top note for the last two sixths
                // of the clip.
                int idx = Mathf.Min(4, (int)(p * 6));
                return (Mathf.Sin(t * n[idx] * Tau) * 0.6f + Sq(t * n[idx] * 0.5f) * 0.15f) * Env(t, 0.9f, 0.005f) * 0.35f;
            });
            Make("rare", 1.6f, (t, p) =>
            {
                float[] n = { 330, 392, 494, 330, 587, 659 };
                // Six notes over six equal slices of the 1.6 s clip, each about 0.27 s.
                int idx = Mathf.Min(5, (int)(p * 6));
                return (Sq(t * n[idx]) * 0.12f + Mathf.Sin(t * n[idx] * 2f * Tau) * 0.22f) * Env(t, 1.6f, 0.01f)
                     + Mathf.Sin(t * 55 * Tau) * 0.15f * (1f - p);
            });
            Make("levelup", 0.8f, (t, p) =>
            {
                float[] n = { 392, 523, 659, 784 };
                // `p * 4.5` reaches 4 from p ≈ 0.89, so clamping to 3 makes the last note run from
                // p ≈ 0.67 to the end.
                int idx = Mathf.Min(3, (int)(p * 4.5f));
                return Sq(t * n[idx]) * 0.14f * Env(t, 0.8f, 0.005f) + Mathf.Sin(t * n[idx] * 2 * Tau) * 0.2f * Env(t, 0.8f, 0.005f);
            });
            Make("boom", 0.5f, (t, p) => (Noise() * 0.6f + Mathf.Sin(t * Mathf.Lerp(120f, 40f, p) * Tau)) * Env(t, 0.5f, 0.002f) * 0.5f);
            Make("hurt", 0.14f, (t, p) => Sq(t * Mathf.Lerp(300f, 120f, p)) * Env(t, 0.14f, 0.001f) * 0.25f + Noise() * 0.12f * (1f - p));
            Make("die", 0.35f, (t, p) => Sq(t * Mathf.Lerp(400f, 60f, p)) * Env(t, 0.35f, 0.002f) * 0.2f + Noise() * 0.15f * (1f - p));
            Make("ui", 0.05f, (t, p) => Sq(t * 1200) * Env(t, 0.05f, 0.001f) * 0.12f);
            Make("parry", 0.4f, (t, p) => (Mathf.Sin(t * 1760 * Tau) + Mathf.Sin(t * 2637 * Tau)) * 0.25f * Env(t, 0.4f, 0.001f) + Noise() * 0.3f * Env(t, 0.05f, 0.001f));
            Make("telegraph", 0.18f, (t, p) => Sq(t * 180) * 0.12f * Env(t, 0.18f, 0.003f));
            Make("roar", 1.0f, (t, p) => (Noise() * 0.5f + Sq(t * (70 + 20 * Mathf.Sin(t * 30)))) * 0.35f * Mathf.Sin(p * Mathf.PI));
            Make("trap", 0.16f, (t, p) => Noise() * Env(t, 0.06f, 0.001f) * 0.3f + Sq(t * 700) * Env(t, 0.16f, 0.001f) * 0.12f);
            Make("thud", 0.2f, (t, p) => Noise() * Env(t, 0.05f, 0.001f) * 0.45f + Mathf.Sin(t * Mathf.Lerp(110f, 52f, p) * Tau) * Env(t, 0.2f, 0.002f) * 0.7f + Mathf.Sin(t * 1650 * Tau) * Env(t, 0.1f, 0.001f) * 0.1f);
            Make("slice", 0.08f, (t, p) => Noise() * Env(t, 0.07f, 0.001f) * 0.32f * (0.5f + 0.5f * Mathf.Sin(t * Mathf.Lerp(5200f, 2400f, p) * Tau))
                                         + Mathf.Sin(t * Mathf.Lerp(3400f, 1800f, p) * Tau) * Env(t, 0.06f, 0.001f) * 0.08f);
            Make("soulwail", 0.6f, (t, p) => (Mathf.Sin(t * Mathf.Lerp(520f, 260f, p) * Tau) * (0.6f + 0.4f * Mathf.Sin(t * 38)) * 0.22f + Noise() * 0.07f) * Mathf.Sin(p * Mathf.PI));
            // Spectral trickster laugh — a stack of formant peaks (bright whistle band + a low chuckle
            // band), phase-continuous through the syllables so the pitch changes never
            // click, with a little breath noise. p = whole-clip progress, gigglePhase = phase accumulator.
            float gigglePhase = 0f;
            Make("giggle", 0.74f, (t, p) => {
                // Example: at t = 0.3, `syl` = 2 and `lt` = 0.05, inside the 0.09 s syllable; from
                // t = 0.5 `syl` stays 4, whose 0.20 s tail ends at 0.70 of the 0.74 s clip.
                int syl = Mathf.Min(4, (int)(t / 0.125f));      // syllables 0..3, then the longer tail
                float lt = t - syl * 0.125f;
                float sylLen = syl == 4 ? 0.20f : 0.09f;
                float f = Mathf.Lerp(700f, 470f, p) * (1f + 0.04f * Mathf.Sin(t * 70f));     // descending, subtle vibrato
                // The phase advances on every sample, including silent gaps, before the early
                // return, so each syllable resumes mid-cycle instead of restarting the wave.
                gigglePhase += f / Rate; gigglePhase -= Mathf.Floor(gigglePhase);
                if (lt > sylLen) return 0f;
                float h = 0f;
                for (int k = 1; k <= 8; k++) {
                    float freq = f * k;
                    float a = (freq - 760f) / 420f, b = (freq - 2200f) / 560f;     // formant bands: chuckle + whistle
                    // Harmonics 1 to 8 are weighted by Gaussian bands centred at 760 Hz and 2200
                    // Hz and tapered by 1 / (0.6 + 0.15k), so whichever harmonics fall near those
                    // bands dominate as `f` falls.
                    h += Mathf.Sin(gigglePhase * k * Tau) * (Mathf.Exp(-a * a) + 0.55f * Mathf.Exp(-b * b)) / (0.6f + k * 0.15f);
                }
                float breath = Noise() * Mathf.Clamp01(1f - lt / 0.022f);
                // 12 ms linear fade-in and 45 ms fade-out inside each syllable.
                float env = Mathf.Clamp01(lt / 0.012f) * Mathf.Clamp01((sylLen - lt) / 0.045f);
                return (h * 0.20f + breath * 0.18f) * env;
            });
            Make("seal", 0.12f, (t, p) => Mathf.Sin(t * Mathf.Lerp(700f, 1100f, p) * Tau) * 0.22f * Env(t, 0.12f, 0.002f));
            // `Sq(t * 60)` toggles the noise level between 0.5 and 0.15 sixty times a second.
            Make("zap", 0.22f, (t, p) => (Noise() * (Sq(t * 60) > 0 ? 0.5f : 0.15f) + Sq(t * Mathf.Lerp(2200f, 900f, p)) * 0.12f) * Env(t, 0.22f, 0.001f) * 0.6f);
            Make("invoke", 0.5f, (t, p) =>
            {
                float[] n = { 440, 554, 659 };
                // Chord builds up: one note while p < 0.2, two while p < 0.4, then all three.
                int cnt = Mathf.Min(2, (int)(p * 5));
                float s = 0;
                for (int i = 0; i <= cnt; i++) s += Mathf.Sin(t * n[i] * Tau) * 0.22f;
                return (s + Sq(t * n[cnt] * 2) * 0.04f) * Env(t, 0.5f, 0.004f) + Noise() * 0.08f * Env(t, 0.06f, 0.001f);
            });
        }

        /// <summary>
        /// Uniform in [-1, 1]; because it is called during synthesis, each noise clip is fixed once
        /// generated.
        /// </summary>
        static float Noise() { return Random.value * 2f - 1f; }
        /// <summary>
        /// Takes the fractional part of the phase, so the output is +1 for the first half of each
        /// cycle and -1 for the second.
        /// </summary>
        static float Sq(float phase) { return (phase - Mathf.Floor(phase)) < 0.5f ? 1f : -1f; }
        /// <summary>
        /// Linear rise to 1 over `attack`, then linear fall to 0 at `len`. Example: `Env(0.001,
        /// 0.13, 0.002)` = 0.5, and any `t` past `len` clamps to 0.
        /// </summary>
        static float Env(float t, float len, float attack)
        {
            if (t < attack) return t / attack;
            return Mathf.Clamp01(1f - (t - attack) / (len - attack));
        }
        /// <summary>
        /// Samples `f` at 44100 Hz into one mono clip and stores it under `id`.
        /// </summary>
        static void Make(string id, float len, System.Func<float, float, float> f)
        {
            // Rounded up, so a 0.13 s clip holds about 5733 samples.
            int n = Mathf.CeilToInt(len * Rate);
            var data = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // Clamping keeps layered terms, such as the summed sines in "chime", inside the
                // valid sample range.
                data[i] = Mathf.Clamp(f(t, t / len), -1f, 1f);
            }
            var clip = AudioClip.Create(id, n, 1, Rate, false);
            clip.SetData(data, 0);
            clips[id] = clip;
        }

        /// <summary>Positional SFX – quiet/muted the further from the player.</summary>
        public static void PlayAt(string id, Vector3 pos, float vol = 1f, float pitchVar = 0.08f)
        {
            // Sounds scaled below 2% of full volume are skipped entirely and do not consume a pool
            // source.
            float f = Falloff(pos);
            if (f > 0.02f) Play(id, vol * f, pitchVar);
        }

        /// <summary>0 (far) .. 1 (close) — flat blast out to 12m, smooth floor to 45m.</summary>
        public static float Falloff(Vector3 pos)
        {
            // Listener falls back from the player to the camera, then to `pos` itself, giving
            // distance 0 and full volume.
            Vector3 listener = Player.I ? Player.I.Pos
                               : PixelCamera.I ? PixelCamera.I.transform.position : pos;
            // Only x and z count, so height differences never reduce volume.
            float dx = pos.x - listener.x, dz = pos.z - listener.z;
            float d = Mathf.Sqrt(dx * dx + dz * dz);
            if (d <= 12f) return 1f;
            float t = Mathf.Clamp01((d - 12f) / 33f);
            // Smoothstep between 12 m and 45 m. Example: d = 28.5 gives t = 0.5 and a falloff of
            // 0.5; at 45 m or beyond it is 0.
            return 1f - t * t * (3f - 2f * t);
        }

        /// <summary>Scripted pitch — musical notes, not jitter.</summary>
        public static void PlayPitch(string id, float vol, float pitch)
        {
            // Quietly returns if `Init` hasn't run or the id was never made.
            if (pool == null || !clips.TryGetValue(id, out var clip)) return;
            // `next` advances even when the chosen source is gone, so one missing component just
            // skips its turn in the ring.
            var s = pool[next]; next = (next + 1) % pool.Length;
            // Unity's implicit bool is false for a destroyed component.
            if (!s) return;
            s.pitch = pitch;
            s.PlayOneShot(clip, vol * Volume);
        }

        /// <summary>
        /// True only while `Play` is re-entered through `PlayAt` below; without it the nested
        /// `Play` would route to the ghost again and recurse without end.
        /// </summary>
        static bool ghostRouted;
        public static void Play(string id, float vol = 1f, float pitchVar = 0.08f)
        {
            if (pool == null || !clips.TryGetValue(id, out var clip)) return;
            // Routed sounds pass through `Falloff`, so a distant ghost may be silent; the 0.7
            // factor makes them quieter still.
            if (Ghosts.Active && !ghostRouted)
            {
                // while a ghost is active, the sound comes from the ghost's position, a bit quieter
                var a = Ghosts.Current;
                if (!a) return;
                ghostRouted = true;
                try { PlayAt(id, a.Pos, vol * 0.7f, pitchVar); }
                finally { ghostRouted = false; }
                return;
            }
            // Called with the sound id before the source is chosen, and only on the direct path,
            // not when the sound is routed to a ghost.
            CityMusic.Duck(id);
            var s = pool[next]; next = (next + 1) % pool.Length;
            if (!s) return;
            // Random pitch in [1 - pitchVar, 1 + pitchVar]; with the default 0.08 that is 0.92 to
            // 1.08.
            s.pitch = 1f + Random.Range(-pitchVar, pitchVar);
            s.PlayOneShot(clip, vol * Volume);
        }
    }
}
