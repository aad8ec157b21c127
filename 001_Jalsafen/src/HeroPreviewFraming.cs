/*
 * Builds a side profile of a hero model and uses it to fit an orthographic preview camera to a
 * render texture. Each profile sample is a pair (height, horizontal distance from a vertical
 * axis). Capture takes the pairs from the bounds corners of every enabled, locally active mesh.
 * Body instead scales a fixed four-row body outline by the rest hip height and can add one named
 * mesh's corners. Apply projects the samples for a camera pitch, caches the bottom and top for the
 * last pitch seen, and then sets the camera's size, aspect, target, rotation and position.
 * PoseReaper stands apart from the rest: it only turns and moves one weapon transform.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
  // Framing for a reusable articulated preview.
  // The rig axis keeps the selected root centered while animation swings around it.
  public sealed class HeroPreviewFraming {
    /// <summary>
    /// Each entry is (height, horizontal distance from axis) in root space, with root.localScale
    /// applied; Apply reads them again whenever the pitch changes.
    /// </summary>
    readonly Vector2[] heightsAndRadii;
    /// <summary>
    /// This is the horizontal offset of the rig axis from the root, with y always zero; Apply
    /// rotates it and adds it to origin so the camera centers on the rig rather than on the root.
    /// </summary>
    readonly Vector3 axis;
    /// <summary>
    /// This is the largest horizontal distance of any sample, and only Apply's width term uses it.
    /// </summary>
    readonly float radius;
    /// <summary>
    /// The NaN start makes the first Apply always recompute, because NaN != pitch is true for any
    /// pitch.
    /// </summary>
    float bottom, top, measuredPitch = float.NaN;

    HeroPreviewFraming(Vector2[] heightsAndRadii, Vector3 axis, float radius) {
      this.heightsAndRadii = heightsAndRadii;
      this.axis = axis;
      this.radius = radius;
    }

    public Vector3 LocalAxis => axis;

    /// <summary>
    /// It returns with nothing changed when the hero, the weapon, the weapon's parent or the tip is
    /// missing.
    /// </summary>
    public static void PoseReaper(Transform hero) {
      // Keep the authored attachment point and only reorient the spear
      // onto a shoulder-carry line.
      var poseWeapon = hero ? hero.Find("Rig/hips/torso/armR/weapon") : null;
      var poseTip = poseWeapon ? poseWeapon.Find("tip") : null;
      if (!poseWeapon || !poseWeapon.parent || !poseTip) return;
      // Offsets grow with the tip's local height; a tip at y 1.6 gives a ratio of 2.
      float poseVisualRatio = poseTip.localPosition.y / 0.8f;
      Vector3 spearUp = new Vector3(0.17f, 1f, -0.1f).normalized;
      Vector3 poseHorizontalRight = new Vector3(-1f, 0, -0.06f);
      // Removing the spearUp component makes the right vector perpendicular to the spear. The
      // cross product then gives a forward for LookRotation, so the weapon's local up lies along
      // spearUp.
      poseHorizontalRight = (poseHorizontalRight - spearUp * Vector3.Dot(poseHorizontalRight, spearUp)).normalized;
      // The inverse of the arm's local rotation cancels the arm's own turn, so the resulting
      // orientation is held relative to the arm's parent.
      Quaternion poseLocalRotation = Quaternion.Inverse(poseWeapon.parent.localRotation);
      poseWeapon.localRotation = poseLocalRotation *
        Quaternion.LookRotation(Vector3.Cross(poseHorizontalRight, spearUp), spearUp);
      // The lift of 0.18 × ratio along spearUp goes through the same inverse rotation, so it is
      // measured in the arm's parent frame.
      poseWeapon.localPosition = new Vector3(0.05f, -0.61f, 0.08f) * poseVisualRatio +
        poseLocalRotation * (spearUp * (0.18f * poseVisualRatio));
    }

    // Measures the authored setup posture from every enabled, locally active mesh.
    public static HeroPreviewFraming Capture(Transform root, Transform rigAxis = null) {
      if (!root) return null;
      // The axis falls back from hips to torso; with neither, it is zero and radii are measured
      // from the root's origin.
      if (!rigAxis) rigAxis = root.Find("Rig/hips");
      if (!rigAxis) rigAxis = root.Find("Rig/hips/torso");
      Vector3 scale = root.localScale;
      // InverseTransformPoint removes the root's scale, and multiplying by localScale puts it
      // back, so axis and samples use the same units.
      Vector3 axis = rigAxis ? Vector3.Scale(root.InverseTransformPoint(rigAxis.position), scale) : Vector3.zero;
      axis.y = 0;
      var points = new List<Vector2>(256);
      float radius = 0;
      Matrix4x4 frame = root.worldToLocalMatrix;
      // Inactive children are included here and then filtered by LocallyActive, which ignores the
      // root's own active state.
      foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true)) {
        var renderer = filter.GetComponent<MeshRenderer>();
        if (!filter.sharedMesh || !renderer || !renderer.enabled || !LocallyActive(filter.transform, root)) continue;
        Bounds b = filter.sharedMesh.bounds;
        Matrix4x4 m = frame * filter.transform.localToWorldMatrix;
        // Bits 0–2 of i choose the sign on x, y and z; i = 5 gives the corner (+x, −y, +z).
        for (int i = 0; i < 8; i++) { Vector3 p = b.center + Vector3.Scale(b.extents,
          new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
          // The corner goes from mesh space through world into root space, then the root's scale
          // is applied.
          p = Vector3.Scale(m.MultiplyPoint3x4(p), scale);
          float r = new Vector2(p.x - axis.x, p.z - axis.z).magnitude;
          points.Add(new Vector2(p.y, r)); radius = Mathf.Max(radius, r);
        }
      }
      // When no mesh qualifies, a column of radius 0.6 from height 0 to 2.3 stands in.
      if (points.Count == 0) { points.Add(new Vector2(0, 0.60f)); points.Add(new Vector2(2.30f, 0.60f)); radius = 0.6f; }
      return new HeroPreviewFraming(points.ToArray(), axis, radius);
    }

    // A tighter motion envelope built from a body shape scaled by the rest hip
    // height. An optional named mesh is added to the envelope.
    public static HeroPreviewFraming Body(Transform root, Transform rigAxis, float restHipY, string fitMeshName = null) {
      // A missing root or a restHipY of zero or below falls back to Capture, which returns null
      // for a null root.
      if (!root || restHipY <= 0) return Capture(root, rigAxis);
      // A restHipY of 0.78 gives a scale of 1, and 1.56 gives 2.
      float uniformBodyScale = restHipY / 0.78f;
      Vector3 scale = root.localScale;
      Vector3 axis = rigAxis ? Vector3.Scale(root.InverseTransformPoint(rigAxis.position), scale) : Vector3.zero;
      axis.y = 0;
      // The larger of the x and z scales sets the width, so the radius covers the wider axis.
      float verticalScale = uniformBodyScale * scale.y, horizontalScale = uniformBodyScale * Mathf.Max(scale.x, scale.z);
      var shape = new Vector2[] {
        // Feet, hips, chest, and head.
        new Vector2(0, 0.34f * horizontalScale),
        new Vector2(0.90f * verticalScale, 0.50f * horizontalScale),
        new Vector2(1.45f * verticalScale, 0.52f * horizontalScale),
        new Vector2(2.10f * verticalScale, 0.30f * horizontalScale),
      };
      float bodyRadius = 0.55f * horizontalScale;
      // With no mesh name the outline alone is used, and the radius stays 0.55 × horizontalScale.
      if (fitMeshName == null) return new HeroPreviewFraming(shape, axis, bodyRadius);

      var points = new List<Vector2>(shape);
      Matrix4x4 frame = root.worldToLocalMatrix;
      // Only active children are searched, any GameObject whose name matches exactly is used, and
      // no renderer check applies.
      foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>()) {
        if (filter.name != fitMeshName || !filter.sharedMesh) continue;
        Bounds b = filter.sharedMesh.bounds;
        Matrix4x4 m = frame * filter.transform.localToWorldMatrix;
        for (int i = 0; i < 8; i++) {
          Vector3 p = b.center + Vector3.Scale(b.extents,
            new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
          p = Vector3.Scale(m.MultiplyPoint3x4(p), scale);
          float r = new Vector2(p.x - axis.x, p.z - axis.z).magnitude;
          points.Add(new Vector2(p.y, r)); bodyRadius = Mathf.Max(bodyRadius, r);
        }
      }
      return new HeroPreviewFraming(points.ToArray(), axis, bodyRadius);
    }

    /// <summary>
    /// It walks from child up to the root but stops before checking the root, so a child equal to
    /// root counts as active.
    /// </summary>
    static bool LocallyActive(Transform child, Transform root) {
      for (Transform t = child; t && t != root; t = t.parent)
        if (!t.gameObject.activeSelf) return false;
      return true;
    }

    // The insets define silhouette clearance within the target texture.
    public void Apply(Camera camera, RenderTexture target, Vector3 origin, Quaternion rotation, float pitch, float upwardMotion = 0, float bottomInset = 0.04f, float topInset = 0.04f, float sideInset = 0.04f) {
      if (!camera || !target) return;
      // Exact float comparison means any change in pitch, however small, triggers a new
      // projection.
      if (measuredPitch != pitch) {
        // Recompute the projected extents only when the pitch changes.
        measuredPitch = pitch; bottom = float.PositiveInfinity; top = float.NegativeInfinity;
        // Seen at pitch p, a ring of height h and radius r spans h·cos p ± r·|sin p| vertically.
        // For p = 30°, h = 2 and r = 0.5, the top is 1.732 + 0.25 ≈ 1.98.
        float p = pitch * Mathf.Deg2Rad, c = Mathf.Cos(p), s = Mathf.Abs(Mathf.Sin(p));
        foreach (Vector2 v in heightsAndRadii) { bottom = Mathf.Min(bottom, v.x * c - v.y * s);
          top = Mathf.Max(top, v.x * c + v.y * s); }
      }
      // Upward motion (jump/walk bob) extends the framed top.
      float bottomMargin = 0.08f, topMargin = 0.08f + Mathf.Max(0f, upwardMotion), b = bottom - bottomMargin, t = top + topMargin;
      float aspect = (float)target.width / target.height;
      // The size is the larger of two needs: half the padded height over the share left by the
      // vertical insets, and the padded radius over aspect times the share left by the side
      // insets. A span of 2.4 with insets of 0.04 needs 2.4 / 1.84 ≈ 1.30.
      float orthographicSize = Mathf.Max((t - b) / (2 * (1 - bottomInset - topInset)),
        (radius + 0.08f) / (aspect * (1 - sideInset * 2)));
      // The size never drops below 0.8, so a small or empty profile still gets a usable view.
      orthographicSize = Mathf.Max(0.8f, orthographicSize);
      var rot = Quaternion.Euler(pitch, 0, 0);
      // The center is placed so that the padded bottom b sits bottomInset of the full view height
      // above the lower edge, because the center minus the size equals b − 2·bottomInset·size.
      var pos = origin + rotation * axis + rot * new Vector3(0, b + orthographicSize * (1 - bottomInset * 2), 0);
      camera.orthographicSize = orthographicSize; camera.aspect = aspect; camera.targetTexture = target;
      // The camera backs off 9 units along its view direction; in an orthographic view this
      // changes only clipping, not framing.
      camera.transform.rotation = rot; camera.transform.position = pos - rot * Vector3.forward * 9;
    }
  }
}
