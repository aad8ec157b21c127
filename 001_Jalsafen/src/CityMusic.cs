using UnityEngine;

namespace Jalsafen
{
    // Music for the first city, heard only while the local character is in its
    // safe zone. It plays a set number of passes of the tune, fades out at the
    // clip's end, then rests paused for a while before starting again from the
    // top. Loot and level-up sounds duck it briefly; NPC talk, death and a lost
    // window focus lower it, and the player's Music setting scales it all.
    public sealed class CityMusic : MonoBehaviour
    {
        static CityMusic I;
        AudioSource source; float cycle = 1f, presence, duck = 1f, duckTarget = 1f;
        float duckUntil, lastHeard = -999f, silentFor, restFor; int passes, lastSample;
        bool resting, closing;
        bool focused = true;   // set through OnApplicationFocus below
        static float volume = -1f;
        public static float Volume { get {
            // Read from PlayerPrefs once and then cached; -1 means not yet read, and a failed read
            // falls back to 0.7.
            if (volume < 0f) { volume = 0.7f; try { volume = PlayerPrefs.GetFloat("ps_music", 0.7f); } catch { } }
            return volume;
        } set { volume = Mathf.Clamp01(value);
            try { PlayerPrefs.SetFloat("ps_music", volume); } catch { } } }

        // Created once and kept across scene loads.
        public static void Tick()
        {
            if (I) return;
            var go = new GameObject("CityMusic"); DontDestroyOnLoad(go); I = go.AddComponent<CityMusic>();
        }

        public static void Duck(string sound)
        {
            if (!I) return; float level, seconds;
            switch (sound)
            {
                case "legendary":
                case "rare": level = 0.45f; seconds = 2.6f; break;
                case "levelup": level = 0.55f; seconds = 2.2f; break;
                case "chime": level = 0.75f; seconds = 1.2f; break;   // a prompt, not a fanfare
                default: return;
            }
            // Overlapping ducks keep the deepest level and the latest end time.
            I.duckTarget = Mathf.Min(I.duckTarget, level); I.duckUntil = Mathf.Max(I.duckUntil, Time.unscaledTime + seconds);
        }

        void Awake()
        {
            source = gameObject.AddComponent<AudioSource>();
            source.clip = Resources.Load<AudioClip>("Audio/Music/lumen_city"); if (source.clip) source.clip.LoadAudioData();
            source.loop = true; source.playOnAwake = false; source.spatialBlend = 0f; source.volume = 0f; source.priority = 0;
        }

        // Alt-tab counts as losing focus too: the music falls silent while the game is in the background.
        void OnApplicationFocus(bool on) { focused = on; }

        // In the first city, in its safe zone, and not travelling.
        static bool InFirstCity()
        {
            var p = Player.I;
            return p && World.Map == MapId.LumenVale && World.InSafeZone(p.Pos) && !Game.Traveling;
        }

        // Starts a new performance; fromTop rewinds the clip and fades in from silence.
        void StartSession(bool fromTop)
        {
            if (fromTop) { source.timeSamples = 0; lastSample = 0; }
            passes = 0; resting = false; closing = false; cycle = fromTop ? 0f : cycle;
            if (!source.isPlaying) source.Play();
        }

        void Update()
        {
            if (!source || !source.clip) return;
            float dt = Time.unscaledDeltaTime; float now = Time.unscaledTime;
            bool inCity = InFirstCity();
            float was = presence;
            presence = Mathf.MoveTowards(presence, inCity ? 1f : 0f, dt / (inCity ? 2.5f : 1.8f));
            // Coming back into the city after more than a configured quiet time, 30 seconds by
            // default, starts the tune from the top, at full envelope.
            if (was == 0f && presence > 0f && now - lastHeard > LiveConfig.F("music.fresh", 30f, 5f, 600f)) { StartSession(true); cycle = 1f; }
            if (presence > 0f && !resting)
            {
                int pos = source.timeSamples;
                // The sample position jumping backwards on a looping clip means it wrapped, which
                // counts as one pass.
                if (source.isPlaying && pos < lastSample) passes++;   // wrapped: one whole pass of the tune finished
                lastSample = pos;
                int allowance = Mathf.RoundToInt(LiveConfig.F("music.passes", 2f, 1f, 12f));
                float toEnd = (source.clip.samples - pos) / (float)source.clip.frequency;
                // The fade starts in the last 6 seconds of the final pass: with two passes
                // allowed, that is during the second.
                if (passes >= allowance - 1 && toEnd < 6f) closing = true;
                if (closing) cycle = Mathf.Clamp01(toEnd / 6f);
                else cycle = Mathf.MoveTowards(cycle, 1f, dt / 3f);
                // The 0.05 second margin ends the pass even if the wrap is never seen.
                if (closing && (passes >= allowance || toEnd < 0.05f))
                {
                    // The tune is heard through; now a rest, then it starts again from the top.
                    resting = true; closing = false; cycle = 0f; source.Pause();
                    restFor = Random.Range(LiveConfig.F("music.restMin", 45f, 0f, 900f), LiveConfig.F("music.restMax", 110f, 0f, 1800f));
                }
            }
            else if (resting && presence > 0f) { if ((restFor -= dt) <= 0f) StartSession(true); }

            if (now > duckUntil) duckTarget = 1f;
            // Ducking falls in 0.15 seconds and recovers over 1.4.
            duck = Mathf.MoveTowards(duck, duckTarget, dt / (duckTarget < duck ? 0.15f : 1.4f));
            var hero = Player.I;
            // `focused` is maintained through OnApplicationFocus (alt-tab, minimise, switching application).
            float art = (Hud.NpcTalking ? 0.7f : 1f) * (hero && hero.dead ? 0.35f : 1f) * (focused ? 1f : 0f);
            // Smoothstep, 3x² - 2x³: at 0.5 it gives 0.5, but it starts and ends flat, so fades
            // have no hard edges.
            float cityEnvelope = presence * presence * (3f - 2f * presence);
            float restEnvelope = cycle * cycle * (3f - 2f * cycle);
            float target = cityEnvelope * restEnvelope * duck * art * Volume * LiveConfig.F("music.city", 0.55f, 0f, 1f);
            source.volume = Mathf.MoveTowards(source.volume, target, dt * (focused ? 2f : 4f));
            if (source.volume > 0.002f) lastHeard = now;
            if (presence > 0f && !resting) { silentFor = 0; if (!source.isPlaying) source.UnPause(); }
            else if (source.isPlaying) { if ((silentFor += dt) > 4f) source.Pause(); }
        }
    }
}
