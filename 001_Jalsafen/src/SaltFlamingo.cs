/*
 * Drives one flamingo built from cube primitives. Init builds a rig of pivots and parts. Each
 * frame, Update runs a state machine that moves a private position, yaw and flight height, and
 * reduces the state to five pose numbers. Place alone writes the transform and joint rotations
 * from those numbers. Pick chooses wading goals and NewHome chooses flight destinations, both
 * probing World.Walkable. A close player sets off running, then flying, then landing at a new
 * home, before the bird rests and wades again.
 */
using UnityEngine;

namespace Jalsafen
{
    public class SaltFlamingo : MonoBehaviour
    {
        /// <summary>
        /// Wade walks to a goal, Feed and Rest are timed idles, Run flees the player, Fly crosses
        /// to a new home and Land descends onto it; each change goes through Pick, which resets
        /// stT.
        /// </summary>
        enum St { Wade, Feed, Rest, Run, Fly, Land }
        St st; Transform body, neckA, neckB, head, legL, legR, shinL, shinR, wingL, wingR, mirror;
        /// <summary>
        /// pos is the logical position; Place derives the transform from it, replacing height with
        /// a fixed base plus bob and flight height. home anchors wading goals and moves to each
        /// landing goal.
        /// </summary>
        Vector3 pos, goal, vel, home;
        /// <summary>
        /// t is total age and stT the time since the last Pick; seed offsets the sine waves so
        /// birds do not move in step; flap accumulates wing phase at a state-dependent rate.
        /// </summary>
        float t, stT, yaw, seed, flyH, flap;
        /// <summary>
        /// Shared by every flamingo and created once, by whichever Init runs while pink is still
        /// unset.
        /// </summary>
        static Material pink, white, beak, black;

        public void Init(Vector3 p)
        {
            pos = home = p; seed = Random.value * 10f; yaw = Random.value * 360f;
            if (!pink)
            {
                pink = Art.Mat("fur", Art.Hex("f4b8c8"));
                white = Art.Mat("fur", Art.Hex("fbeef2"));
                beak = Art.Mat("white", Art.Hex("2a2232"));
                black = Art.Mat("white", Art.Hex("e88aa4"));
            }
            // Rig must run before Pick and the first Update, because Place rotates every joint it
            // assigns.
            body = Rig(transform, out mirror);
            Pick(St.Wade);
        }

        Transform Rig(Transform parent, out Transform refl)
        {
            var r = new GameObject("flamingo").transform; r.SetParent(parent, false);
            body = Part(r, new Vector3(0f, 1.25f, 0f), new Vector3(0.42f, 0.36f, 0.7f), pink);
            Part(body, new Vector3(0f, 0.08f, -0.42f), new Vector3(0.3f,0.2f,0.3f), white); // back plume
            wingL = Pivot(body, new Vector3(-0.2f, 0.12f, 0.12f)); // folded near body accent
            Part(wingL, new Vector3(-0.05f, 0f, -0.2f), new Vector3(0.10f, 0.24f, 0.6f), white);
            Part(wingL, new Vector3(-0.06f, -0.04f, -0.5f), new Vector3(0.08f, 0.14f, 0.24f), black);
            wingR = Pivot(body, new Vector3(0.2f, 0.12f, 0.12f));
            Part(wingR, new Vector3(0.05f, 0f, -0.2f), new Vector3(0.10f, 0.24f, 0.6f), white);
            Part(wingR, new Vector3(0.06f, -0.04f, -0.5f), new Vector3(0.08f, 0.14f, 0.24f), black);
            // The neck is two chained pivots with the head on the second, so Place can bend neckA
            // and neckB separately into an S shape.
            neckA = Pivot(body, new Vector3(0f, 0.12f, 0.30f));
            Part(neckA, new Vector3(0f, 0.30f, 0.04f), new Vector3(0.12f, 0.6f, 0.12f), pink);
            neckB = Pivot(neckA, new Vector3(0f, 0.58f, 0.06f));
            Part(neckB, new Vector3(0f, 0.26f, -0.04f), new Vector3(0.11f, 0.52f, 0.11f), pink);
            head = Pivot(neckB, new Vector3(0f, 0.52f, -0.02f));
            Part(head, new Vector3(0, 0.02f, 0.04f), new Vector3(0.16f,0.16f,0.22f), white);
            Part(head, new Vector3(0, -0.02f, 0.20f), new Vector3(0.07f,0.08f,0.14f), black);
            Part(head, new Vector3(0, -0.07f, 0.28f), new Vector3(0.06f,0.08f,0.06f), beak);
            // legs (two thin pink shins)
            legL = Pivot(r, new Vector3(-0.1f, 1.1f, 0f));
            // Each leg is a hip pivot at height 1.1 with a shin pivot 0.56 below it and the foot
            // at the shin's end, so rotating a pivot swings the whole segment about its joint.
            Part(legL, new Vector3(0f, -0.28f, 0f), new Vector3(0.05f, 0.56f, 0.05f), black);
            shinL = Pivot(legL, new Vector3(0f, -0.56f, 0f));
            Part(shinL, new Vector3(0f, -0.27f, 0f), new Vector3(0.045f, 0.54f, 0.045f), black);
            Part(shinL, new Vector3(0f, -0.55f, 0.06f), new Vector3(0.12f, 0.03f, 0.16f), black);
            legR = Pivot(r, new Vector3(0.1f, 1.1f, 0f));
            Part(legR, new Vector3(0f, -0.28f, 0f), new Vector3(0.05f, 0.56f, 0.05f), black);
            shinR = Pivot(legR, new Vector3(0f, -0.56f, 0f));
            Part(shinR, new Vector3(0f, -0.27f, 0f), new Vector3(0.045f, 0.54f, 0.045f), black);
            Part(shinR, new Vector3(0f, -0.55f, 0.06f), new Vector3(0.12f, 0.03f, 0.16f), black);
            refl = null;
            return body;
        }

        static Transform Pivot(Transform parent, Vector3 p)
        {
            var g = new GameObject("pivot").transform; g.SetParent(parent, false); g.localPosition = p; return g;
        }

        static Transform Part(Transform parent, Vector3 p, Vector3 s, Material m)
        {
            // The collider is removed so the decorative cubes take no part in physics.
            var g = GameObject.CreatePrimitive(PrimitiveType.Cube); Object.Destroy(g.GetComponent<Collider>());
            g.transform.SetParent(parent, false); g.transform.localPosition = p; g.transform.localScale = s;
            var r = g.GetComponent<Renderer>(); r.sharedMaterial = m; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            return g.transform;
        }

        /// <summary>
        /// Only Wade picks a goal: up to eight random points within 4 units of home per axis,
        /// taking the first that World.Walkable rejects; if all eight are walkable the goal is home
        /// itself.
        /// </summary>
        void Pick(St s) { st = s; stT = 0f;
            if (s == St.Wade)
            {
                for (int i = 0; i < 8; i++) { var c = home + new Vector3(Random.Range(-4f,4f),0,Random.Range(-4f,4f)); if (!World.Walkable(c)) { goal = c; return; } }
                goal = home;
            }
        }

        void Update()
        {
            float dt = Time.deltaTime; t += dt; stT += dt;
            // Distance ignores height so a flying bird is measured on the ground plane; with no
            // player it is 999, beyond the 70 cutoff.
            var player = Player.I; float pd = player ? Vector3.Distance(new Vector3(player.Pos.x,0,player.Pos.z), new Vector3(pos.x,0,pos.z)) : 999;
            // Past 70 units the state machine freezes and the bird is posed neutrally, except in
            // flight, which carries on.
            if (pd > 70f && st != St.Fly) { Place(0,0,0,0,0); return; }
            float stride = 0, bob = 0, neckDip = 0, wing = 0, legFold = 0;
            switch (st)
            {
                case St.Wade: case St.Feed: case St.Rest:
                    // Any calm state flees once the player is within 7.5 units, starting at 3.5
                    // units per second directly away on the ground plane.
                    if (pd < 7.5f) { Pick(St.Run); vel = new Vector3(pos.x - player.Pos.x, 0, pos.z - player.Pos.z).normalized * 3.5f; }
                    else if (st == St.Wade)
                    {
                        var d = goal - pos; d.y = 0;
                        // Within 0.3 units of the goal wading ends: Feed with probability 0.55,
                        // otherwise Rest.
                        if (d.magnitude < 0.3f) Pick(Random.value < 0.55f ? St.Feed : St.Rest);
                        else { var v = d.normalized * 0.9f; pos += v * dt;
                            yaw = Mathf.LerpAngle(yaw, Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg, dt * 3f);
                            stride = Mathf.Sin(t * 4.2f + seed); bob = Mathf.Abs(stride) * 0.04f; neckDip = 0.12f + Mathf.Sin(t * 4.2f + seed + 1.2f) * 0.06f; }
                    }
                    else if (st == St.Feed)
                    {
                        // Envelope rising over the first 0.625 s and falling over the last 0.625 s
                        // of a 4.5 s feed; at stT 0.3 it is 0.3*1.6 = 0.48, at stT 2 both factors
                        // clamp to 1.
                        float k = Mathf.Clamp01(stT * 1.6f) * Mathf.Clamp01((4.5f - stT) * 1.6f);
                        // Feed sets the head rotation directly; Place skips its head smoothing in
                        // this state so the sweep survives.
                        neckDip = k * 1.0f; head.localRotation = Quaternion.Euler(0, Mathf.Sin(t * 5f) * 25f * k, 0);
                        if (k > 0.8f && Random.value < dt * 3f) Fx.Glow(new Vector3(pos.x, -0.30f, pos.z) + transform.forward*0.9f, Color.white, 2, 0.06f, 0.4f, 0.12f, 0.4f);
                        if (stT > 4.5f) Pick(St.Wade);
                    }
                    else
                    {   // rest: tuck head back, fold one leg up
                        // Same envelope over 7 s with a ramp of about 0.83 s; positive legFold
                        // tucks the right leg and negative neckDip draws the neck back.
                        float k = Mathf.Clamp01(stT * 1.2f) * Mathf.Clamp01((7f - stT) * 1.2f);
                        legFold = k; neckDip = -0.35f * k; bob = Mathf.Sin(t*1.4f)*0.015f;
                        if (stT > 7f) Pick(St.Wade);
                    }
                    break;
                case St.Run:
                    // Speed grows by 4 units per second each second along the flee direction, so
                    // from 3.5 it reaches about 6.3 after the 0.7 s run.
                    vel += vel.normalized * 4f * dt; pos += vel * dt;
                    yaw = Mathf.LerpAngle(yaw, Mathf.Atan2(vel.x, vel.z) * Mathf.Rad2Deg, dt * 8f);
                    stride = Mathf.Sin(t * 13f) * 1.4f; bob = Mathf.Abs(Mathf.Sin(t*13f)) * 0.10f; neckDip = 0.3f;
                    wing = Mathf.Sin(t * 16f) * Mathf.Clamp01(stT * 2f); // wings slightly open sprinting
                    if (Random.value < dt * 10f) Fx.Glow(new Vector3(pos.x, -0.30f, pos.z), Color.white, 3, 0.07f, 0.8f, 0.1f, 0.35f);
                    // After 0.7 s the run becomes flight from ground height; the splash is heard
                    // only within 24 units, fading linearly, e.g. at 12 units 0.18*0.5 = 0.09.
                    if (stT > 0.7f) { Pick(St.Fly); flyH = 0; if (pd < 24f) Sfx.Play("water", 0.18f * (1f - pd/24f), 0.08f); }
                    break;
                case St.Fly:
                {
                    // True only on the first flight frame, since Pick zeroed stT and one dt has
                    // been added, so the destination is chosen once per flight.
                    if (stT <= dt) goal = NewHome();
                    flyH = Mathf.MoveTowards(flyH, 9f, dt * 5f);
                    var d = goal - pos; d.y = 0; var v = d.normalized * 7f;
                    // Velocity eases toward 7 units per second aimed at the goal, so the bird
                    // turns gradually out of its running direction.
                    vel = Vector3.Lerp(vel, v, dt * 0.9f); pos += vel * dt;
                    yaw = Mathf.LerpAngle(yaw, Mathf.Atan2(vel.x, vel.z) * Mathf.Rad2Deg, dt * 2.5f);
                    bool climb = flyH < 8.5f; flap += dt * (climb ? 11f : 6.5f); wing = Mathf.Sin(flap);
                    legFold = -1f;                       // legs up back
                    neckDip = -0.9f;                     // neck stretch (crane)
                    // Landing begins 8 units short of the goal, which becomes the new home for
                    // later wading.
                    if (d.magnitude < 8f) { Pick(St.Land); home = goal; }
                    // After 18 s the bird is placed on the goal, so a flight that cannot reach it
                    // still ends.
                    if (stT > 18f) { pos = goal; Pick(St.Land); home = goal; }
                    break;
                }
                case St.Land:
                {
                    flyH = Mathf.MoveTowards(flyH, 0f, dt * 3.2f);
                    var d = goal - pos; d.y = 0;
                    // Target velocity is 0.9 times the remaining offset, so the bird slows as it
                    // closes in.
                    vel = Vector3.Lerp(vel, d * 0.9f, dt * 2f); pos += vel * dt;
                    // Wing amplitude shrinks with height, from 0.4+9*0.08 = 1.12 at the top to 0.4
                    // near the ground.
                    flap += dt * 9f; wing = Mathf.Sin(flap) * (0.4f + flyH * 0.08f);
                    legFold = flyH > 0.8f ? -Mathf.Clamp01(flyH/3f) : 0f;
                    neckDip = -0.4f * Mathf.Clamp01(flyH/3f);
                    // Descending from 9 units at 3.2 per second takes about 2.8 s and ends in Rest
                    // with motion stopped.
                    if (flyH <= 0.01f) { Pick(St.Rest); vel = Vector3.zero; }
                    break;
                }
            }
            Place(stride, bob, neckDip, wing, legFold);
        }

        void Place(float stride, float bob, float neckDip, float wing, float legFold = 0f)
        {
            float extra = (st == St.Fly || st == St.Land) ? flyH : 0f;
            transform.position = new Vector3(pos.x, -0.90f + extra + bob, pos.z);
            // Nose up 12 degrees in flight; while landing the pitch eases from -8 toward 0 as flyH
            // drops below 3.
            float pitch = st == St.Fly ? 12f : (st == St.Land ? -8f * Mathf.Clamp01(flyH/3f) : 0f);
            transform.rotation = Quaternion.Euler(pitch, yaw, 0);
            body.localRotation = Quaternion.Euler(Mathf.Sin(t*1.3f+seed)*2f + neckDip*6f, 0, stride * 2.5f);
            // Positive neckDip bends both neck joints forward; negative bends them opposite ways
            // for a crane shape, e.g. -0.9 gives 36 and -63 degrees.
            neckA.localRotation = Quaternion.Euler(neckDip > 0 ? neckDip * 70f : neckDip * -40f, 0, 0);
            neckB.localRotation = Quaternion.Euler(neckDip > 0 ? neckDip * 60f : neckDip * 70f, 0, 0);
            // Eases 20 percent of the way each frame toward a pose that counters the neck dip and
            // slowly looks side to side.
            if (st != St.Feed) head.localRotation = Quaternion.Slerp(head.localRotation, Quaternion.Euler(-neckDip * 20f, Mathf.Sin(t*0.7f+seed)*15f, 0), 0.2f);
            // legFold is split by sign: positive (rest) tucks the right leg, negative (flight)
            // swings both legs back by up to 80 degrees.
            float fold = Mathf.Clamp01(legFold), inner = Mathf.Clamp01(-legFold);
            legL.localRotation = Quaternion.Euler(stride * 24f - inner*80f, 0, 0);
            legR.localRotation = Quaternion.Euler(-stride * 24f - inner*80f + fold*35f, 0, 0);
            shinL.localRotation = Quaternion.Euler(Mathf.Max(0, -stride) * 30f, 0, 0);
            shinR.localRotation = Quaternion.Euler(Mathf.Max(0, stride) * 30f - fold*150f, 0, 0); // tucked while resting
            // Any nonzero beat opens the wings; with wing exactly zero both stay at their folded
            // rotation.
            float w = Mathf.Abs(wing) > 0.001f ? 1f : 0f;
            // When open, roll is 50 plus 45 per unit of wing, so wing from -1 to 1 spans 5 to 95
            // degrees, mirrored between sides.
            wingL.localRotation = Quaternion.Euler(0, 0, -w*(50f + wing*45f)) * Quaternion.Euler(0,-w*70f,0);
            wingR.localRotation = Quaternion.Euler(0, 0, w*(50f + wing*45f)) * Quaternion.Euler(0, w*70f,0);
        }

        Vector3 NewHome()
        {
            for (int i = 0; i < 30; i++)
            {
                // Candidate 24 to 46 units ahead within 70 degrees of the heading, or of world
                // forward when the bird is nearly still.
                Vector3 c = pos + Quaternion.Euler(0, Random.Range(-70f,70f), 0) * (vel.sqrMagnitude > 0.01f ? vel.normalized : Vector3.forward) * Random.Range(24f,46f);
                // Rejects candidates within 6 units of the world edge on either axis, and any that
                // World.Walkable accepts.
                if (Mathf.Abs(c.x) > World.Half-6 || Mathf.Abs(c.z) > World.Half-6 || World.Walkable(c)) continue;
                // Keeps a candidate only if a walkable point lies 6 units away in one of eight 45
                // degree directions.
                bool near=false; for (int k=0;k<8;k++) if (World.Walkable(c + Quaternion.Euler(0,k*45,0)*Vector3.forward*6f)) { near=true;break; }
                if (near) return c;
            }
            // After 30 failed tries the bird heads back toward its current home.
            return home;
        }
    }
}
