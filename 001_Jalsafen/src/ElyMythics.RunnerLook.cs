/*
 * A per-frame driver advances ElyMythics by the frame time, while ElyMythicLook keeps registered
 * renderers on day or night materials. Begin resets the list, Add fills four parallel arrays, and
 * Update re-reads state at most every 0.2 seconds. The local wearer's sun and lantern state come
 * from ElyMythics, and others get a position-based sun and a counter-driven lantern. A later sun
 * change holds non-lantern renderers on the glint material for 0.4 seconds.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    // Drives the mythic perks once per frame.
    public sealed class ElyMythicsRunner : MonoBehaviour
    {
        void Update()
        {
            ElyMythics.Tick(Time.deltaTime);
        }
    }

    // Swaps each registered renderer between its day and night material. Renderers
    // that follow the lantern use the lantern state instead of the sun state. When
    // the sun state flips, the non-lantern renderers show the glint material briefly.
    public sealed class ElyMythicLook : MonoBehaviour
    {
        public void Begin(Player p, Material glintMat)
        {
            owner = p;
            glint = glintMat;
            // Resetting the count reuses the arrays, and later Add calls overwrite the old
            // entries.
            n = 0;
            applied = false;
            glintUntil = 0f;
        }
        public void Add(Renderer r, Material daySide, Material nightSide, bool followsLantern)
        {
            if (!r)
            {
                return;
            }
            // The four arrays stay parallel and grow together by doubling, so the ninth Add takes
            // them from 8 slots to 16.
            if (n == rs.Length)
            {
                Array.Resize(ref rs, n * 2);
                Array.Resize(ref sun, n * 2);
                Array.Resize(ref ember, n * 2);
                Array.Resize(ref lantern, n * 2);
            }
            rs[n] = r;
            sun[n] = daySide;
            ember[n] = nightSide;
            lantern[n] = followsLantern;
            n++;
        }
        public void Apply()
        {
            // external nudge: re-evaluate right away.
            checkAt = 0f;
            Update();
        }
        void Update()
        {
            if (n == 0)
            {
                return;
            }
            float t = Time.time;
            if (t >= checkAt)
            {
                checkAt = t + 0.2f;
                // Local state is read only for an owner who is the local player, not a ghost, and
                // wearing the set.
                bool mine = owner && owner == Player.I && !owner.ghost && ElyMythics.Worn;
                bool sun = mine ? ElyMythics.FaceSunLocal : ElyMythics.ComputeSun(transform.position);
                if (!mine)
                {
                    ghostSwing += 0.2f;
                }
                // Off the local path ghostSwing grows 0.2 per check, so the lantern reads lit for
                // values from 0 to under 10 and unlit from 10 to under 20.
                bool lit = mine ? ElyMythics.LanternSunLocal : ((int)(ghostSwing / FLASH_PERIOD) & 1) == 0;
                if (!applied || sun != lastSun || lit != lastLantern)
                {
                    // The first application never glints, and only a later sun change does.
                    if (applied && sun != lastSun)
                    {
                        glintUntil = t + GLINT_TIME;
                    }
                    lastSun = sun;
                    lastLantern = lit;
                    // While a glint runs, the plain swap waits, and the block below applies it
                    // when the glint ends.
                    if (glintUntil <= t)
                    {
                        Set(false); // swap state
                    }
                    applied = true;
                }
            }
            if (glintUntil > 0f)
            {
                if (t < glintUntil)
                {
                    Set(true);
                    return;
                }
                glintUntil = 0f;
                Set(false); // glint over: back to the current material
            }
        }
        void Set(bool glint)
        {
            for (int i = 0; i < n; i++)
            {
                if (rs[i])
                {
                    // True selects the day material in sun[i] and false the night one in ember[i].
                    // Lantern renderers never take the glint.
                    bool l = lantern[i] ? lastLantern : lastSun;
                    rs[i].sharedMaterial = glint && !lantern[i] && this.glint
                        ? this.glint
                        : l ? sun[i] : ember[i];
                }
            }
        }

        int n;
        Renderer[] rs = new Renderer[8];
        Material[] sun = new Material[8];
        Material[] ember = new Material[8];
        bool[] lantern = new bool[8];
        Player owner;
        Material glint;
        bool lastSun;
        bool lastLantern;
        bool applied;
        float glintUntil;
        float checkAt;
        float ghostSwing;
        const float FLASH_PERIOD = 10f;
        const float GLINT_TIME = 0.4f;
    }
}
