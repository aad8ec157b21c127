/*
 * Builds a glowing crystal on a raised core pivot with four small shards parented to it, then
 * animates it in LateUpdate. Each throttled tick bobs and spins the core, orbits the shards wider
 * and faster as cast rises, eases flinch back to zero and sometimes emits a magic effect. A
 * positive hitFreeze pauses all of this, and deadPose shrinks the core instead.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public class WispRig : MonoBehaviour
    {
        public Transform core;
        public float cast, flinch;        // 0..1 casting swell, flinch
        public float hitFreeze;
        public bool deadPose;
        /// <summary>
        /// t drives the bob, spin and orbit; deathT times the shrink; acc is the time since the
        /// last animation tick.
        /// </summary>
        float t, deathT, acc;
        long beat;
        Color col;
        readonly List<Transform> shards = new List<Transform>();
        float s = 1f;

        public static WispRig Build(Transform parent, Color c, float scale)
        {
            var root = new GameObject("WispRig");
            root.transform.SetParent(parent, false);
            var r = root.AddComponent<WispRig>(); r.s = scale; r.col = c;
            r.core = HumanoidRig.Pivot("core", root.transform, new Vector3(0f,1.3f,0f)*scale);
            var mb = new MeshBuilder();
            mb.Blob(Vector3.zero, new Vector3(0.28f,0.5f,0.28f)*scale, 31, 0.1f, false);
            Art.AddOutline(Art.MeshObject("crystal", mb.Build("wisp"),
                Art.Mat("white", Color.Lerp(Color.white, c, .5f), new Color(c.r*1.8f,c.g*1.8f,c.b*1.8f), 0.6f),
                r.core, Vector3.zero, false), 0.04f);
            for (int i=0;i<4;i++){
                var m2 = new MeshBuilder();
                m2.Blob(Vector3.zero, new Vector3(0.08f,0.2f,0.08f)*scale, 40+i, 0.1f, false);
                var o = Art.MeshObject("shard", m2.Build("shard"),
                    Art.Mat("white", Color.Lerp(Color.white,c,.3f), new Color(c.r,c.g,c.b), 0.05f), r.core, Vector3.zero, false);
                r.shards.Add(o.transform);
            }
            return r;
        }

        void LateUpdate()
        {
            if (hitFreeze>0f && !deadPose) { hitFreeze-=Time.deltaTime; return; }
            // Shrinks at 3 per second down to a 0.01 floor, so the core is nearly gone after about
            // a third of a second.
            if (deadPose) { deathT+=Time.deltaTime; core.localScale = Vector3.one * Mathf.Max(0.01f,1f-deathT*3f); return; }
            t += Time.deltaTime;
            float rate = AnimClock.MobRate(transform.position, 12f);
            acc += Time.deltaTime;
            if (!AnimClock.Due(acc, rate, ref beat, 0.099f)) return;
            // lr scales per-tick steps by 12 over the tick rate, so a tick rate of 6 doubles both
            // the flinch decrement and the effect chance.
            acc = 0f; float lr = 12f / rate;
            core.localPosition = new Vector3(0f, 1.3f + Mathf.Sin(t*2.5f)*0.15f, 0f)*s;
            core.localRotation = Quaternion.Euler(0f, t*60f, flinch*20f);
            // Orbit radius runs from 0.55 at cast 0 to 0.9 at cast 1, times scale.
            float r = (0.55f+cast*0.35f)*s;
            for (int i=0;i<shards.Count;i++){
                // Adding i*pi/2 spaces the four shards 90 degrees apart; angular speed grows from
                // 2 to 8 radians per second with cast.
                float a = t*(2f+cast*6f) + i*Mathf.PI/2f;
                shards[i].localPosition = new Vector3(Mathf.Cos(a)*r, Mathf.Sin(t*3f+i)*0.15f*s, Mathf.Sin(a)*r);
            }
            flinch = Mathf.MoveTowards(flinch, 0, 0.3f*lr);
            if(UnityEngine.Random.value<0.3f*lr) Fx.Magic(core.position, col, 1, 0.3f,-0.4f, 0.07f);
        }
    }
}
