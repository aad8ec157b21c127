using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// Slow cloud shadows drifting on the wind — appear by day in the open, never over towns
    /// or dungeons. The ground breathes.
    /// </summary>
    public class CloudShadows : MonoBehaviour
    {
        static CloudShadows I;
        const int Count = 6;
        Transform[] clouds;
        Material mat; Vector3 wind; float alpha;

        // Elysium: same clouds, read at night. 1 while the Elysium night is past half and
        // the ember glow is live; 0 otherwise, exactly as on every other map. Written here
        // so every reader sees one source of truth.
        public static int Mode;

        Transform[] glow;      // the glowing copy of each cloud
        Material glowMat;
        float glowAlpha;
        bool glowDrawn;

        public static void Ensure()
        {
            if (I) return;
            I = new GameObject("CloudShadows").AddComponent<CloudShadows>();
        }

        void Start()
        {
            mat = Art.NewFadeMat("softdisc", new Color(0.05f, 0.06f, 0.12f, 0f));
            MeshBuilder mb = new MeshBuilder(); mb.DiscUV(1f, 24, 0f);
            Mesh m = mb.Build("cloudShadow");
            clouds = new Transform[Count];
            for (int i = 0; i < Count; i++)
            {
                GameObject c = Art.MeshObject("cloud", m, mat, transform, Vector3.zero, false);
                float s = Random.Range(9f, 17f);
                c.transform.localScale = new Vector3(s * Random.Range(1.1f, 1.6f), 1f, s);
                c.transform.rotation = Quaternion.Euler(0f, Random.value * 180f, 0f);
                clouds[i] = c.transform;
                Place(i, true);
            }
            // Wind speed is 1.1 units per second in one random direction, fixed for the object's
            // life.
            wind = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * 1.1f;
        }

        void Place(int i, bool anywhere)
        {
            Player p = Player.I;
            Vector3 at = p ? p.Pos : Vector3.zero;
            // Recycled clouds reappear upwind, about 42 units out, so they drift back across the
            // player.
            Vector2 o = anywhere ? Random.insideUnitCircle * 40f
                : (-new Vector2(wind.x, wind.z).normalized * 42f + Random.insideUnitCircle * 22f);
            clouds[i].position = new Vector3(at.x + o.x, 0.06f, at.z + o.y);
        }

        // Whether the cloud renderers are currently enabled.
        bool drawn = true;

        void Update()
        {
            Player p = Player.I;
            if (!p || clouds == null) return;
            float dt = Time.deltaTime;
            // Shadows fade out as darkness rises: full 0.13 alpha at darkness 0, none at 0.5 or
            // above.
            float target = DayNight.I && DayNight.I.Darkness < 0.5f
                && !World.InSafeZone(p.Pos) && !WorldGen.InDungeon(p.Pos) ? 0.13f * (1f - (DayNight.I ? DayNight.I.Darkness * 2f : 0f)) : 0f;
            // At 0.08 per second a fade to full strength takes about 1.6 seconds.
            alpha = Mathf.MoveTowards(alpha, target, dt * 0.08f);
            mat.SetColor("_BaseColor", new Color(0.05f, 0.06f, 0.12f, alpha));
            bool show = alpha > 0.002f;
            // Renderers are toggled only on change, so invisible clouds cost no draw calls.
            if (show != drawn)
            {
                drawn = show;
                for (int i = 0; i < Count; i++)
                {
                    Renderer r = clouds[i].GetComponent<Renderer>();
                    if (r) r.enabled = show;
                }
            }

            // Elysium only (mode 0 elsewhere): the amber inversion at night. LiveConfig mutes it.
            if (World.Map == MapId.Elysium || glow != null) EmberLight(p, dt);
            // Drift, and recycle any cloud that has floated too far away
            for (int i = 0; i < Count; i++)
            {
                clouds[i].position += wind * dt;
                Vector3 d = clouds[i].position - p.Pos; d.y = 0f;
                // Beyond 60 units a cloud is placed again upwind rather than drifting away
                // forever.
                if (d.magnitude > 60f) Place(i, false);
            }
        }

        void EmberLight(Player p, float dt)
        {
            bool active = World.Map == MapId.Elysium && !LiveConfig.Off("ely");
            Mode = active && ElyWorld.LocalNight01 > 0.5f ? 1 : 0;

            float target = Mode == 1 && MobilePerf.RenderTier < 3
                && !World.InSafeZone(p.Pos) && !WorldGen.InDungeon(p.Pos)
                ? 0.05f * ElyWorld.LocalNight01 : 0f;

            if (glow == null)
            {
                // Glow objects are built lazily, only once the glow first has a target above zero.
                if (target <= 0f) return;
                glowMat = Art.NewFadeMat("softdisc", new Color(1f, 0.604f, 0.227f, 0f));
                // The glow shares each dark cloud's own disc mesh, so it reads as the same
                // shape lit from below.
                Art.MakeGlow(glowMat);
                glow = new Transform[Count];
                for (int i = 0; i < Count; i++)
                {
                    MeshFilter fromDark = clouds[i].GetComponent<MeshFilter>();
                    GameObject gc = Art.MeshObject("emberCloud", fromDark ? fromDark.sharedMesh : null, glowMat,
                        clouds[i], Vector3.up * 0.01f, false);
                    // It lives on the cloud's own transform, so it drifts, recycles and keeps its
                    // rotation with it. It receives no shadows.
                    gc.GetComponent<MeshRenderer>().receiveShadows = false;
                    glow[i] = gc.transform;
                }
                glowDrawn = true;
            }

            // Leaving Elysium or muting it drops the glow to zero at once rather than fading.
            glowAlpha = active ? Mathf.MoveTowards(glowAlpha, target, dt * 0.04f) : 0f;
            glowMat.SetColor("_BaseColor", new Color(1f, 0.604f, 0.227f, glowAlpha));
            bool show = glowAlpha > 0.002f;
            if (show != glowDrawn)
            {
                glowDrawn = show;
                for (int i = 0; i < Count; i++)
                {
                    Renderer r = glow[i] ? glow[i].GetComponent<Renderer>() : null;
                    if (r) r.enabled = show;
                }
            }
        }

        void OnDestroy()
        {
            if (I == this) I = null;
            if (mat) Destroy(mat);
            if (glowMat) Destroy(glowMat);
            // Without this, a death or map change in Elysium left every NPC, relic and monster
            // wearing the amber cast of a map that no longer exists.
            Mode = 0;
        }
    }
}
