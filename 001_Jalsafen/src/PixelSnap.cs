using UnityEngine;
namespace Jalsafen {
// Snaps an object to the camera's texel grid in the camera plane.
// Runs late so it reads the current grid.
[DefaultExecutionOrder(1000)]
public class PixelSnap : MonoBehaviour {
  public Transform anchor;
  public Vector3 offset;
  void LateUpdate() {
    var cam = PixelCamera.I; if (!cam || !anchor) return;
    float t = cam.TexelsPerUnit; if (t <= 0f) return;
    // Rounding happens in camera-aligned space, so the grid follows the camera's own axes. Depth
    // is left unrounded.
    Vector3 p = Quaternion.Inverse(cam.rot) * (anchor.position + offset);
    // With 16 texels per unit, x = 1.03 gives 16.48, which rounds to 16 and becomes 1.0.
    p.x = Mathf.Round(p.x * t) / t; p.y = Mathf.Round(p.y * t) / t;
    transform.position = cam.rot * p;
  }
}
}
