/*
 * A stationary target unit that takes hits without crowd control, reports damage per second over
 * 3-second windows, and refills its health 2 seconds after it was last hurt. Spawn builds the
 * object and its body parts. Damage adds to the window that Update turns into Dps, and it also
 * starts a wobble of the body pivot.
 */
using UnityEngine;

namespace Jalsafen
{
    // A target-dummy: never moves or attacks, shows DPS, respawns to full HP.
    public class TrainingDummy : Unit
    {
        /// <summary>
        /// dmgWindow sums the damage taken in the current window of windowT seconds; lastDps holds
        /// the average of the last finished window.
        /// </summary>
        float dmgWindow, windowT, lastDps;
        Transform body; float wobble;
        public float Dps => lastDps;
        public static TrainingDummy Spawn(Vector3 pos)
        {
            var go = new GameObject("Dummy"); go.transform.position = pos;
            go.transform.rotation = Quaternion.Euler(0, 180, 0);
            var d = go.AddComponent<TrainingDummy>();
            d.team = Team.Enemy;
            d.displayName = "Training Dummy";
            // Very large HP, so ordinary hits don't empty it between refills.
            d.level = 1; d.maxHp = d.hp = 999999; d.radius = 0.45f; d.height = 1.8f;
            var root = new GameObject("Visual"); root.transform.SetParent(go.transform, false);
            d.visual = root.transform;
            // post
            HumanoidRig.Part(root.transform, new Vector3(0, 0.6f, 0), new Vector3(0.14f, 1.2f, 0.14f), Art.Mat("wood"), true);
            d.body = HumanoidRig.Pivot("body", root.transform, new Vector3(0, 0.5f, 0));
            // torso padding
            HumanoidRig.Part(d.body, new Vector3(0, 0.8f, 0f), new Vector3(0.6f, 0.7f, 0.35f), Art.Mat("cloth", Art.Hex("d8c080")), true);
            // arms
            HumanoidRig.Part(d.body, new Vector3(0, 1.0f, 0f), new Vector3(1.2f, 0.14f, 0.14f), Art.Mat("wood"), true);
            // head
            HumanoidRig.Part(d.body, new Vector3(0, 1.38f, 0f), new Vector3(0.38f, 0.38f, 0.36f), Art.Mat("cloth", Art.Hex("e8d8a0")), true);
            // bullseye on the chest (purely visual)
            HumanoidRig.Part(d.body, new Vector3(0, 0.85f, 0.18f), new Vector3(0.3f, 0.30f, 0.02f), Art.Mat("white", Art.Hex("c0302a")), false);
            d.CacheRenderers();
            World.AddCircle(pos, 0.3f);
            return d;
        }
        public override bool Damage(Hit h)
        {
            // Hits from a source that Ghosts.Is matches are ignored.
            if (Ghosts.Is(h.source)) return false;
            float before = hp;
            // Unlike enemies, dummies do take status effects (so they can show DOT damage).
            h.knock = 0; h.stun = 0; h.root = 0; h.hitstop = Mathf.Min(h.hitstop, 0.03f);
            bool died = base.Damage(h);
            // Window damage is the HP drop across base.Damage, and it is counted only when that
            // call returns true.
            if (died) { dmgWindow += before - hp; wobble = 1; } // only count damage that actually landed
            // dead is cleared after every hit.
            dead = false; // dummies respawn; never leave them dead
            return died;
        }
        void Update()
        {
            TickStatus(Time.deltaTime);
            windowT += Time.deltaTime;
            // Example: 1500 damage over a 3.0 s window gives Dps 500, and the window then
            // restarts.
            if (windowT >= 3f) { lastDps = dmgWindow / windowT; dmgWindow = 0; windowT = 0; }
            // Besides hp, burn, bleed, wet, freeze and root are cleared.
            if (Time.time - lastHurtTime > 2f) { hp = maxHp; burnT = bleedT = wetT = 0f; frozen = false; rootT = 0f; }
            wobble = Mathf.MoveTowards(wobble, 0, Time.deltaTime * 3f);
            // Swings the body pivot up to 12 degrees about x; the amplitude falls from 1 to 0 over
            // a third of a second after each counted hit.
            body.localRotation = Quaternion.Euler(Mathf.Sin(Time.time * 25f) * 12f * wobble, 0, 0);
        }
    }
}
