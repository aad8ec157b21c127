/*
 * Fades in the base-colour alpha of the shared materials on the parent's "outline" and "fill"
 * children, which are found once in Start and stepped in LateUpdate.
 */
using UnityEngine;

namespace Jalsafen {

// Raises the alpha of the sibling "outline" and "fill" materials every frame.
public class CyviraTelegraphNight : MonoBehaviour {
    static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    Material outline, fill;

    void Start() {
        Transform root = transform.parent;
        // With no parent or no matching child, the material stays null and LateUpdate skips it.
        Transform outlineTf = root ? root.Find("outline") : null, fillTf = root ? root.Find("fill") : null;
        MeshRenderer out0 = outlineTf ? outlineTf.GetComponent<MeshRenderer>() : null;
        MeshRenderer fill0 = fillTf ? fillTf.GetComponent<MeshRenderer>() : null;
        // Shared materials: renderer.material would create a copy per instance.
        outline = out0 ? out0.sharedMaterial : null;
        fill = fill0 ? fill0.sharedMaterial : null;
    }

    void LateUpdate() {
        if (outline) {
            Color c = outline.GetColor(BaseColorId);
            // Steps are per frame, not per second: from alpha 0 the outline reaches 1 after 8
            // frames (8 × 0.13 = 1.04, clamped to 1), the fill after 25.
            c.a = Mathf.Min(1f, c.a + 0.13f);
            outline.SetColor(BaseColorId, c);
        }
        if (fill) {
            Color c = fill.GetColor(BaseColorId);
            c.a = Mathf.Min(1f, c.a + 0.04f);
            fill.SetColor(BaseColorId, c);
        }
    }
}
}
