using Jalsafen;
using UnityEngine;

namespace Jalsafen
{
// Purple point light at the reaper's eyes. The eye pulse is quantized to
// steps of 1/3; with ReferenceCharacterArt.Reaper20Active the light is dimmed.
public class ReaperEyeGlow : MonoBehaviour
{
    Light lamp;
    float t;
    float dim = 1f;

    void Start()
    {
        // Only characters under a Player get the light; elsewhere lamp stays null, which Update
        // checks before use.
        if (!GetComponentInParent<Player>()) return;
        if (ReferenceCharacterArt.Reaper20Active) dim = 0.12f;
        var g = new GameObject("eyeLight");
        g.transform.SetParent(transform, false);
        g.transform.localPosition = new Vector3(0, 0.245f, 0.30f);
        lamp = g.AddComponent<Light>();
        lamp.type = LightType.Point;
        lamp.color = Art.Hex("b45cff");
        lamp.range = 1.4f;
        lamp.intensity = 0.9f;
        lamp.shadows = LightShadows.None;
    }

    void Update()
    {
        t += Time.deltaTime;
        // The sine times 3, rounded, gives seven levels from -1 to 1 in thirds, so p steps between
        // 0.70 and 1.00.
        float p = 0.85f + 0.15f * Mathf.Round(Mathf.Sin(t * 2.4f) * 3f) / 3f;
        // Y scale is rebuilt from the x scale every frame, so any y scale set elsewhere is
        // overwritten.
        transform.localScale = new Vector3(transform.localScale.x,
            transform.localScale.x * p, transform.localScale.z);
        // At p = 1 the intensity is 1.1 times dim; with the 0.12 dim that is about 0.13.
        if (lamp) lamp.intensity = (0.7f + 0.4f * p) * dim;
    }
}

// Lantern flame flicker. The flame is quantized to a small number of scale
// levels, never zero, so nothing winks or inverts.
public class SoulLanternFlame : MonoBehaviour
{
    public Transform flame;
    public Color color;
    Light lamp;
    float t;

    void Start()
    {
        // Same Player check as the eye glow: no light is made off a character, and lamp stays
        // null.
        if (!GetComponentInParent<Player>()) return;
        var g = new GameObject("lanternLight");
        g.transform.SetParent(transform, false);
        g.transform.localPosition = new Vector3(0, -0.38f, 0);
        lamp = g.AddComponent<Light>();
        lamp.type = LightType.Point;
        lamp.color = color;
        lamp.range = 3.2f;
        lamp.intensity = 1.1f;
        lamp.shadows = LightShadows.None;
    }

    void Update()
    {
        t += Time.deltaTime;
        // The two sines sum to between -2 and 2, so the floored value runs 0 to 8 and f runs 0.85
        // to 1.00.
        float f = 0.85f + 0.15f *
            (Mathf.Floor((Mathf.Sin(t * 9f) + Mathf.Sin(t * 13.7f)) * 2f + 4f) / 8f);
        // f is snapped again to eighths, then stretched by 1.1, so the flame height stays between
        // about 0.96 and 1.1.
        if (flame) flame.localScale = new Vector3(1, Mathf.Round(f * 8f) / 8f * 1.1f, 1);
        if (lamp) lamp.intensity = 0.8f + f * 0.5f;
    }
}

public sealed class ReaperSkinMark : MonoBehaviour
{
    public ReaperSkin skin;
}
}
