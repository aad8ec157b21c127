using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace Jalsafen {
    // Talks to the hub: the installed-build number, the latest build the
    // hub publishes, and a notice when a newer one is waiting. The app file
    // is a plain download, with no store.
    public class AppUpdate : MonoBehaviour {
        public static bool Available;   // a newer build than the one running
        public static bool Required;    // installed build is below the min
        public static bool Dismissed;
        public static int Installed;    // this build's number
        public static int Latest;       // the newest build the hub offers
        public static string Version = "";
        public static bool Downloading;
        public static bool Ready;
        public static float Progress = -1f;

        static AppUpdate I;
        static bool autoStarted;
        float nextCheck;

        // Loading-screen art: a fixed set of paintings, one picked at
        // random each run.
        public static readonly string[] SceneNames = {
            "THE MIRE REMEMBERS", "BLOSSOMS AND BLADES", "WHERE THE DEAD KEEP WATCH",
            "THE FURNACE AWAKENS", "WHERE THE WIND HAS TEETH", "FIRST LIGHT OVER LUMEN"
        };
        // The map-select name for the scene in each backdrop slot.
        public static readonly string[] SceneRegions = {
            "Sunken Mire", "Petalfall Shrines", "Hollowcrown Necropolis",
            "Hellforge Bastion", "Frostfang Peaks", "Lumen Vale"
        };
        public static int Scene = -1;
        public static Texture2D Wallpaper;    // pulled from the hub's /play folder
        static bool wallpaperAsked;

        [System.Serializable] class Info { public AndroidInfo android; }
        [System.Serializable] class AndroidInfo {
            public string version; public string url;
            public int code; public int min; public long size;
        }

        public static void Boot() {
        }

        // Loading-screen art from the hub: a random one from the six.
        public static void WantWallpaper() {
            // Returns early until an instance has set I, because the fetch runs as a coroutine on
            // it; the flag keeps it to one request per run.
            if (wallpaperAsked || !I) return;
            wallpaperAsked = true;
            Scene = Random.Range(0, SceneNames.Length);
            I.StartCoroutine(I.FetchWallpaper());
        }

        IEnumerator FetchWallpaper() {
            // Scene is zero-based while the hub files are numbered from one, so slot 0 fetches
            // 1.jpg.
            using (var r = UnityWebRequest.Get(Online.BaseUrl + "/play/loading/" + (Scene + 1) + ".jpg")) {
                r.timeout = 20;
                yield return r.SendWebRequest();
                if (r.result != UnityWebRequest.Result.Success)
                    yield break;
                var t = new Texture2D(2, 2, TextureFormat.RGB24, false);
                if (t.LoadImage(r.downloadHandler.data, true)) {
                    t.filterMode = FilterMode.Bilinear;
                    t.wrapMode = TextureWrapMode.Clamp;
                    Wallpaper = t;   // scenes repaint the art on their own
                } else Object.Destroy(t);
            }
        }

        public static void Download() {
            Application.OpenURL(Online.BaseUrl + "/download/android");
        }

        // Looks at the hub every twenty minutes. Back on foreground we look
        // again right away.
        void Update() {
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 1200;
            StartCoroutine(Check());
        }
        /// <summary>
        /// Only pulls the next check earlier, never later, and skips the first minute after launch.
        /// </summary>
        void OnApplicationFocus(bool focus) { if (focus && Time.unscaledTime > 60) nextCheck = Mathf.Min(nextCheck, Time.unscaledTime + 1); }

        IEnumerator Check() {
            // Zero or below means no build number was set, so no check runs and the flags keep
            // their defaults.
            if (Installed <= 0) yield break;   // editor / dev build
            using (var r = UnityWebRequest.Get(Online.BaseUrl + "/api/app")) {
                r.timeout = 8;
                yield return r.SendWebRequest();
                if (r.result != UnityWebRequest.Result.Success) yield break;
                Info info = null;
                try { info = JsonUtility.FromJson<Info>(r.downloadHandler.text); } catch { }
                var a = info != null ? info.android : null;
                if (a == null || a.code <= 0) yield break;
                bool was = Available;
                // Available and Required are recomputed on every successful check, so a hub that
                // lowers its code or floor clears them again.
                Available = a.code > Installed;
                Latest = a.code;
                // Required needs Available too: with code 12 and min 15, build 10 is required, but
                // if code were 9 a min of 15 alone would not set it.
                Required = Available && a.min > Installed;
                Version = a.version ?? "";
                // The notice fires only on the false-to-true change, so repeated checks every
                // twenty minutes don't repeat it.
                if (Available && !was) Hud.Log("A new version of the app is out (v" + Version + "). Update it from the hero screen.", Art.Hex("ffd34a"));
                // autoStarted is static and never reset, so the automatic download opens at most
                // once per run even if later checks still find it required.
                if (Required && !Downloading && !Ready && !autoStarted) {
                    // A build below the floor is not playable - download
                    // on its own, not at the player's convenience
                    autoStarted = true;
                    WantWallpaper();
                    Download();
                }
            }
        }
    }
}
