/*
 * Builds a breakable brazier prop and runs its down-and-relight cycle. A hit never lowers its hp:
 * Damage topples it and reports it to the boss through SendBrazier, while ToppleShared topples it
 * through a visual-only path. Toppling drops three spill points toward spillTo. A direct hit turns
 * them into real fire fields on the player's team, while the shared topple only shows effects
 * there. Update tilts a down brazier and relights it after a LiveConfig-set time; a standing
 * brazier instead flickers its light and throws sparks.
 */
using UnityEngine;

namespace Jalsafen
{
    // A CLAY BRAZIER — the arena's burnable scenery. Any hit tips it over;
    // the honey it carried spills toward its target and burns for the
    // player's side. It relights after a while.
    public class EmberBrazier : Unit
    {
        Vector3 spillTo;
        Transform model, flame;
        Light lamp;
        bool down;  // tipped over
        /// <summary>
        /// Seconds since the brazier toppled; it is reset on every topple and compared against the
        /// relight time in Update.
        /// </summary>
        float downT;
        /// <summary>
        /// Receives the hits this brazier reports; it may be missing, which Damage checks before
        /// calling it.
        /// </summary>
        Boss boss;

        public static EmberBrazier Spawn(Vector3 p, Vector3 spill, Boss b)
        {
            var go = new GameObject("EmberBrazier"); go.transform.position = p;
            var e = go.AddComponent<EmberBrazier>();
            e.spillTo = spill;
            e.boss = b;
            e.team = Team.Enemy; e.isProp = true; e.level = b.level;
            // The hp of 1 is only ever restored by Relight; Damage never subtracts from it.
            e.maxHp = e.hp = 1f; e.radius = .7f; e.height = 1.6f; e.displayName = "Brazier";
            var vis = new GameObject("Visual").transform; vis.SetParent(go.transform, false);
            e.visual = vis;
            e.model = new GameObject("brazier").transform; e.model.SetParent(vis, false);
            // Facing the spill point, so it tips that way.
            e.model.rotation = Quaternion.LookRotation(new Vector3(spill.x - p.x, 0f, spill.z - p.z));
            // Sub-mesh indices select the materials in order: 0 is the bronze base and legs, 1 the
            // gold bowl, and 2 the bright rim.
            var mb = new MeshBuilder().Tex(32);
            mb.Sub(0);
            mb.Prism(Vector3.zero, .5f, .42f, .2f, 6);
            for (int i = 0; i < 3; i++)
            {
                // The frame's legs.
                float a = i * 2.09f;
                // Steps of 2.09 radians, about a third of a turn, spread the three legs 0.3 from
                // the centre, and each leg is tilted 10 degrees according to its angle.
                mb.Box(new Vector3(Mathf.Cos(a) * .3f, .55f, Mathf.Sin(a) * .3f),
                       new Vector3(.08f, .9f, .08f),
                       Quaternion.Euler(Mathf.Sin(a) * 10f, 0f, -Mathf.Cos(a) * 10f));
            }
            mb.Sub(1);
            mb.Prism(new Vector3(0, 1f, 0), .32f, .62f, .4f, 8);
            mb.Sub(2);
            mb.Prism(new Vector3(0, 1.36f, 0), .55f, .5f, .06f, 8);
            Art.MeshObject("brazier", mb.Build("emberBrazier"), new[]
            {
                Art.Metal("bronze", Art.Hex("8a5a2a")),
                Art.Metal("gold", Art.Hex("e8b860")),
                Art.Mat("white", Art.Hex("ffb040"), new Color(2.6f, 1.2f, .2f), .05f),
            }, e.model);

            e.flame = new GameObject("flame").transform;
            e.flame.SetParent(e.model, false); e.flame.localPosition = Vector3.up * 1.5f;
            var lg = new GameObject("lamp");
            lg.transform.SetParent(e.flame, false);
            e.lamp = lg.AddComponent<Light>();
            e.lamp.type = LightType.Point;
            e.lamp.color = Art.Hex("ff9a30");
            e.lamp.range = 7f; e.lamp.intensity = 1.6f; e.lamp.shadows = LightShadows.None;
            e.CacheRenderers();
            return e;
        }

        public void Relight()
        {
            // The down guard means calling this on a standing brazier changes nothing; on a down
            // one it also clears dead.
            if (!down) return;
            down = false; dead = false; hp = maxHp;
            if (model) model.localRotation = Quaternion.identity;
            if (flame) flame.gameObject.SetActive(true);
            Fx.Fire(Pos + Vector3.up * 1.5f, 8, .4f, 1.6f, .2f);
        }

        // Any blow tips it over instead of breaking it, and the boss shares it.
        public override bool Damage(Hit h)
        {
            if (Ghosts.Is(h.source)) return false;
            // A down brazier ignores further hits and returns false until Relight, so one topple
            // cannot repeat or be sent to the boss twice.
            if (down) return false;
            Topple(false);
            if (boss) boss.SendBrazier(this);
            // Returns true even though hp is untouched.
            return true;
        }

        /// <summary>
        /// This is the path for topples relayed by the boss. It does nothing if the brazier is
        /// already down, and it never calls SendBrazier back.
        /// </summary>
        public void ToppleShared() { if (!down) Topple(true); }

        void Topple(bool shown)
        {
            down = true; downT = 0f;
            if (flame) flame.gameObject.SetActive(false);
            Sfx.PlayAt("clank", Pos, 0.8f);
            Sfx.PlayAt("fire", Pos, 0.7f);
            // The honey it carried lands where it was sent, and BURNS.
            for (int i = 0; i < 3; i++)
            {
                // The spill points fall at 0.35, 0.67 and 0.99 of the way from the brazier to
                // spillTo.
                Vector3 m = Vector3.Lerp(Pos, spillTo, 0.35f + i * 0.32f);
                m.y = 0f;
                if (shown)
                {
                    Fx.Fire(m, 12, 2f, 1.6f, .2f);
                    Boss.CaramelizeShown(m, 2.4f);
                }
                else
                {
                    // Field damage is 40% of the player's weapon damage, or 50 when no player
                    // exists. Any field spawned is parented under DynRoot and keeps its world
                    // position.
                    var f = GroundField.Spawn(m, 2.4f, Player.I ? Player.I.WeaponDamage * .4f : 50f,
                                              6f, Element.Fire, Team.Player, Player.I);
                    if (f) f.transform.SetParent(WorldGen.DynRoot, true);
                }
            }
            Fx.FireSpray(Pos + Vector3.up * 1.2f, (spillTo - Pos).normalized, 18, 7f, .6f, .22f);
            Hud.Float(Pos + Vector3.up * 2.4f, "THE HONEY BURNS!", Art.Hex("ffb040"), 1f);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            if (down)
            {
                downT += dt;
                // Eases the model toward an 80 degree tilt; the factor 1 - exp(-8 dt) keeps the
                // ease rate the same at any frame rate.
                if (model) model.localRotation = Quaternion.Slerp(model.localRotation,
                                                 Quaternion.Euler(80f, 0f, 0f), 1f - Mathf.Exp(-dt * 8f));
                // The relight time comes from LiveConfig under amber.brazier, which is called with
                // 18, 4 and 60.
                if (downT > LiveConfig.F("amber.brazier", 18f, 4f, 60f)) Relight();
                return;
            }
            if (lamp)
                lamp.intensity = 1.4f + Mathf.PerlinNoise(Time.time * 6f, Pos.x) * .5f;
            // About 30% of frames add a spark, but only when the player is absent or within 50
            // units (2500 is 50 squared).
            if (Random.value < 0.3f)
                if (!Player.I || (Player.I.Pos - Pos).sqrMagnitude < 2500f)
                    Fx.Fire(Pos + Vector3.up * 1.45f, 1, .25f, 1.4f, .16f);
        }
    }
}
