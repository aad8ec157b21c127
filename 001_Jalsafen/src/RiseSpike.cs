/*
 * Spawns a randomly sized, tilted spike mesh at floor level and animates its height: it grows over
 * 0.1 seconds, holds, shrinks over the final 0.25 seconds, then destroys itself.
 */
using UnityEngine;
using System.Linq;

namespace Jalsafen {
/// <summary>Spike hazard that thrusts from the floor, holds its height for a
/// beat, then draws back under.</summary>
public class RiseSpike : MonoBehaviour {
    float t, life, h;
    public static void Spawn(Vector3 at, Material m, float height, float life){
        var b = new MeshBuilder().Tex(32);
        b.Prism(Vector3.zero, Random.Range(0.18f,0.3f), 0.02f, 1f, 4, Random.value*3f);
        var go = Art.MeshObject("spike", b.Build("spike"), m, null, new Vector3(at.x,0,at.z));
        Art.Owns(go);
        go.transform.rotation = Quaternion.Euler(Random.Range(-14f,14f), Random.value*360f, Random.Range(-14f,14f));
        var s = go.AddComponent<RiseSpike>(); s.life = life; s.h = height;
        go.transform.localScale = new Vector3(1,0.01f,1);
    }
    void Update(){
        t += Time.deltaTime;
        // Example with life 1: at t 0.05 frac is 0.5; at t 0.95 it is 0.2.
        float frac = t<0.1f ? t/0.1f : t>life-0.25f ? Mathf.Clamp01((life-t)/0.25f) : 1f;
        // Rounds down to fifths, so 0.47 becomes 0.4.
        frac = Mathf.Floor(frac*5)/5f;                       // discrete steps
        // The 0.01 floor keeps the Y scale from reaching zero.
        transform.localScale = new Vector3(1, Mathf.Max(0.01f, frac*h), 1);
        if(t>=life) Destroy(gameObject);
    }
}
}
