using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Jalsafen
{
    // Server-driven settings: tuning values, switched-off systems, a service notice and the
    // current pt text hash, fetched from /api/live every 10 minutes. The cached table is
    // applied before the first fetch; a failed fetch changes nothing.
    public static class LiveConfig
    {
        // A tuning value by key - the default when unset or not finite, clamped otherwise.
        public static float F(string key, float def = 0f, float min = float.MinValue, float max = float.MaxValue)
        {
            float v;
            // NaN or infinite values fall back to def, since Clamp cannot bring them into range.
            if (!tune.TryGetValue(key, out v) || float.IsNaN(v) || float.IsInfinity(v)) return def;
            return Mathf.Clamp(v, min, max);
        }

        // True when the server has switched the named system off.
        public static bool Off(string system) { return off.Contains(system); }

        // The announcement: one per id - `ps_notice` holds the id last shown here,
        // so the same service notice is not shown twice.
        static void ShowNotice()
        {
            // Waits until a player exists and class choice is over; the notice stays pending and
            // is retried on the next two-second tick.
            if (notice == null || string.IsNullOrEmpty(notice.id) || !Player.I || Game.ChoosingClass) return;
            string seen = "";
            try { seen = PlayerPrefs.GetString(NoticeKey, ""); } catch { }
            if (seen == notice.id) return;
            string msg = Loc.Pt && !string.IsNullOrEmpty(notice.pt) ? notice.pt : notice.en;
            if (string.IsNullOrEmpty(msg)) return;
            Hud.Banner(Loc.Raw("DRARIRA"), Loc.Raw(msg), Art.Hex("c9a8ff"));
            // The id is stored only after the banner is shown, so a skipped notice is offered
            // again.
            try { PlayerPrefs.SetString(NoticeKey, notice.id); PlayerPrefs.Save(); } catch { }
        }

        const string CacheKey = "ps_live", NoticeKey = "ps_notice";
        [System.Serializable] class TuneRow { public string k; public float v; }
        [System.Serializable] class Notice { public string id, en, pt; }
        [System.Serializable] class Data { public TuneRow[] tune; public string[] off; public Notice notice; public string locPt; }
        static Notice notice;
        static readonly Dictionary<string, float> tune = new Dictionary<string, float>();
        static readonly HashSet<string> off = new HashSet<string>();

        static string bundledLoc, appliedLoc;   // hashes: shipped client text / the cached file in memory
        static string latestLoc;                // the hash the last table named
        static bool booted;

        // Applies the cached table, then starts polling the server.
        public static void Boot(MonoBehaviour host)
        {
            if (booted || !host) return;
            booted = true;
            string raw = "";
            try { raw = PlayerPrefs.GetString(CacheKey, ""); } catch { }
            // The cached table is applied with save false, so it is not written back, and its
            // cached text is applied right away.
            if (!string.IsNullOrEmpty(raw)) Apply(raw, false);   // the last table is in force before frame 2
            host.StartCoroutine(Poll(host));
        }

        static IEnumerator Poll(MonoBehaviour host)
        {
            float next = 0f;
            while (true)
            {
                if (Time.realtimeSinceStartup >= next)
                {
                    // The next fetch is scheduled before sending, so a failed fetch waits the full
                    // 600 s too.
                    next = Time.realtimeSinceStartup + 600f;
                    using (var r = UnityWebRequest.Get(Online.BaseUrl + "/api/live"))
                    {
                        r.timeout = 8;
                        yield return r.SendWebRequest();
                        if (r.result == UnityWebRequest.Result.Success) LodeWorld.SyncDate(r.GetResponseHeader("Date"), r.GetResponseHeader("Age"));
                        // Text sync starts only when a fetched table parsed; a parse failure
                        // leaves the old values in force.
                        if (r.result == UnityWebRequest.Result.Success && Apply(r.downloadHandler.text, true)) host.StartCoroutine(SyncText());
                    }
                }
                ShowNotice();
                yield return new WaitForSecondsRealtime(2f);
            }
        }

        // Only a fresh fetch is stored; a table replayed from the cache also applies the
        // cached text it names.
        static bool Apply(string json, bool save)
        {
            Data d;
            try { d = JsonUtility.FromJson<Data>(json); } catch { return false; }
            if (d == null) return false;
            // Lists are replaced, not merged: a key missing from the new table goes back to its
            // caller's default.
            tune.Clear(); off.Clear();
            if (d.tune != null) foreach (var t in d.tune) if (t != null && !string.IsNullOrEmpty(t.k)) tune[t.k] = t.v;
            if (d.off != null) foreach (var k in d.off) if (!string.IsNullOrEmpty(k)) off.Add(k);
            notice = d.notice;
            latestLoc = d.locPt;
            if (save)
            {
                try { PlayerPrefs.SetString(CacheKey, json); PlayerPrefs.Save(); } catch { }
            }
            else UseCachedText();
            return true;
        }

        // Text swap. Bundled is the shipped table's hash; cached files are named by the hash they
        // contain, so reading by manifest hash is the integrity check (a truncated download can
        // never be swapped in).
        static string Bundled()
        {
            if (bundledLoc != null) return bundledLoc;
            TextAsset a = Resources.Load<TextAsset>("Loc/pt");
            // With no bundled asset the hash is "", never equal to a non-empty manifest hash.
            bundledLoc = a ? Hash(a.bytes) : "";
            return bundledLoc;
        }
        static string Hash(byte[] bytes)
        {
            using (var sha = System.Security.Cryptography.SHA1.Create())
            {
                byte[] h = sha.ComputeHash(bytes);
                var ident = new StringBuilder();
                // Only the first 8 bytes of the SHA-1 are kept, giving a 16-character hex name.
                for (int i = 0; i < 8; i++) ident.Append(h[i].ToString("x2"));
                return ident.ToString();
            }
        }
        static string CachePath(string hash) { return Path.Combine(Application.persistentDataPath, "loc_pt_" + hash + ".txt"); }
        static void UseCachedText()
        {
            // Nothing to load when the named text is bundled or already in use.
            if (string.IsNullOrEmpty(latestLoc) || latestLoc == Bundled() || latestLoc == appliedLoc) return;
            try
            {
                string path = CachePath(latestLoc);
                if (!File.Exists(path)) return;
                byte[] b = File.ReadAllBytes(path);
                if (Hash(b) != latestLoc) return;             // truncated/corrupt (e.g. killed mid-write): next fetch replaces it
                Loc.Reload(Encoding.UTF8.GetString(b));
                appliedLoc = latestLoc;
            }
            catch { }
        }
        static IEnumerator SyncText()
        {
            // latestLoc is captured now, because a later fetch can change it while this coroutine
            // waits.
            string want = latestLoc;
            if (string.IsNullOrEmpty(want)) yield break;
            if (want == appliedLoc) yield break;              // already in use
            if (want == Bundled())
            {
                // appliedLoc null means the bundled text is in use.
                if (appliedLoc != null) { Loc.Reload(null); appliedLoc = null; }   // back to bundled text
                yield break;
            }
            UseCachedText();
            if (appliedLoc == want) yield break;              // the cached file was valid and is now applied
            // The hash in the query names the wanted version of the file.
            using (var r = UnityWebRequest.Get(Online.BaseUrl + "/loc/pt.txt?v=" + want))
            {
                r.timeout = 20;
                yield return r.SendWebRequest();
                if (r.result != UnityWebRequest.Result.Success) yield break;
                byte[] b = r.downloadHandler.data;
                if (b == null || Hash(b) != want) yield break;   // a bad download never becomes text, or a cache file
                // A failed cache write still applies the text; only the next start must download
                // again.
                try { File.WriteAllBytes(CachePath(want), b); } catch { }
                Loc.Reload(Encoding.UTF8.GetString(b));
                appliedLoc = want;
            }
        }
    }
}
