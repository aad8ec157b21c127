/*
 * Gives a hero preview an idle motion by moving its hips and torso transforms directly, with no
 * Animator. The constructor finds Rig/hips and its torso child and bends each leg by swapping its
 * readable meshes for deformed copies. It then lowers the hips by the smaller foot rise, records
 * the rest pose, and stores the feet's ground point in hips space. Tick sets the hips and torso
 * from that rest pose plus small sine offsets of the given time. Dispose destroys the copied
 * meshes this instance made.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
  // Script-driven preview idle, deliberately not Animator playback: a bounded
  // sway of hips and torso driven by the supplied time.
  public sealed class HeroPreviewIdle : System.IDisposable {
    /// <summary>
    /// When hips is null the constructor stops early, and Tick and FeetWorld do nothing.
    /// </summary>
    readonly Transform hips, torso;
    /// <summary>
    /// This list holds the relaxed mesh copies, which belong to this instance until Dispose runs.
    /// </summary>
    readonly List<Mesh> meshes = new(8);
    readonly Vector3 hipsRest; readonly Quaternion hipsRotation, torsoRotation;
    /// <summary>
    /// It stays at zero when no leg mesh is found.
    /// </summary>
    Vector3 feetLocal; // ground-contact point in hips space
    public int FlexedMeshCount => meshes.Count;
    // Ground-contact point in world space.
    public Vector3 FeetWorld => hips ? hips.TransformPoint(feetLocal) : Vector3.zero;
    public HeroPreviewIdle(Transform hero) {
      hips = hero ? hero.Find("Rig/hips") : null; torso = hips ? hips.Find("torso") : null;
      if (!hips) return;
      // The legs bend by different angles, and the hips drop by the smaller rise; rises of 0.02
      // and 0.015 give a drop of 0.015.
      float leftFoot = FlexLeg(hips.Find("legL"), 13), rightFoot = FlexLeg(hips.Find("legR"), 11);
      hipsRest = hips.localPosition - Vector3.up * Mathf.Min(leftFoot, rightFoot);
      hipsRotation = hips.localRotation; torsoRotation = torso ? torso.localRotation : Quaternion.identity;
      // The lowered position is applied right away, so the model stands lower even before the
      // first Tick.
      hips.localPosition = hipsRest;
      CaptureFeet();
    }
    // The bounding box of the leg meshes (legL/legR), computed once in the hips
    // frame: the idle sway never changes where the feet touch the ground.
    void CaptureFeet() {
      var min = Vector3.one * float.PositiveInfinity; var max = -min; bool any = false;
      foreach (string socket in new[] { "legL", "legR" }) {
        Transform foot = hips.Find(socket);
        if (!foot) continue;
        foreach (MeshFilter f in foot.GetComponentsInChildren<MeshFilter>(true)) {
          if (!f.sharedMesh) continue;
          Matrix4x4 m = hips.worldToLocalMatrix * f.transform.localToWorldMatrix;
          Bounds b = f.sharedMesh.bounds;
          for (int i = 0; i < 8; i++) {
            Vector3 p = m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
              new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
            min = Vector3.Min(min, p); max = Vector3.Max(max, p); any = true;
          }
        }
      }
      // The contact point is the x/z center of the leg box at its lowest y.
      if (any) feetLocal = new Vector3((min.x + max.x) * .5f, min.y, (min.z + max.z) * .5f);
    }
    // Bends readable leg meshes about their knee height into a relaxed pose and
    // returns how much the foot rises as a result.
    float FlexLeg(Transform leg, float angle) {
      if (!leg) return 0; var filters = leg.GetComponentsInChildren<MeshFilter>(true);
      // Because lowest starts at 0, only vertices below the leg's origin count.
      float lowest = 0;
      foreach (MeshFilter f in filters) { Mesh m = f.sharedMesh; if (!m || !m.isReadable) continue;
        Matrix4x4 local = leg.worldToLocalMatrix * f.transform.localToWorldMatrix;
        foreach (Vector3 v in m.vertices) lowest = Mathf.Min(lowest, local.MultiplyPoint3x4(v).y); }
      // A leg whose depth is 0.05 or less is not bent, and it adds a rise of 0.
      if (lowest >= -.05f) return 0; // too short to bend
      // The knee pivot sits at 49% of the leg's depth below its origin.
      Vector3 pivot = new Vector3(0, lowest * .49f, 0);
      var inward = Quaternion.Euler(-angle, 0, 0); var outward = Quaternion.Euler(angle, 0, 0);
      // The blend band's half-width is 10% of the depth. With a depth of 0.8, the band runs from
      // −0.472 to −0.312 around a pivot at −0.392.
      float blend = Mathf.Abs(lowest) * .1f;
      foreach (MeshFilter f in filters) { Mesh source = f.sharedMesh; if (!source || !source.isReadable) continue;
        Matrix4x4 local = leg.worldToLocalMatrix * f.transform.localToWorldMatrix, inverse = local.inverse,
          normalInverse = inverse.transpose, normalForward = local.transpose; var copy = Object.Instantiate(source);
        // DontSave keeps the copy out of saved scenes and assets.
        copy.name = source.name + " / relaxed preview"; copy.hideFlags = HideFlags.DontSave;
        var vertices = copy.vertices; var normals = copy.normals; var tangents = copy.tangents;
        // Normals and tangents are changed only when their counts match the vertex count.
        bool hasNormals = normals.Length == vertices.Length, hasTangents = tangents.Length == vertices.Length;
        for (int i = 0; i < vertices.Length; i++) { Vector3 v = local.MultiplyPoint3x4(vertices[i]);
          // The weight u is 1 below the band, on the shin, and 0 above it, on the thigh, with a
          // smooth change between.
          float u = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(pivot.y - blend, pivot.y + blend, v.y));
          // The thigh, a, turns inward about the leg origin. The shin, b, follows the moved knee
          // but takes the outward rotation about it.
          Vector3 a = inward * v, b = inward * pivot + outward * (v - pivot);
          vertices[i] = inverse.MultiplyPoint3x4(Vector3.Lerp(a, b, u));
          if (hasNormals) { Vector3 n = normalInverse.MultiplyVector(normals[i]).normalized;
            normals[i] = normalForward.MultiplyVector(Quaternion.Slerp(inward, outward, u) * n).normalized; }
          if (hasTangents) { Vector3 t = local.MultiplyVector(new Vector3(tangents[i].x, tangents[i].y, tangents[i].z));
            t = inverse.MultiplyVector(Quaternion.Slerp(inward, outward, u) * t).normalized;
            // The w component carries the tangent's handedness and is kept as it was.
            tangents[i] = new Vector4(t.x, t.y, t.z, tangents[i].w); } }
        copy.vertices = vertices;
        if (hasNormals) copy.normals = normals; if (hasTangents) copy.tangents = tangents;
        // The filter now shows the copy, and the copy is recorded for Dispose.
        copy.RecalculateBounds(); f.sharedMesh = copy; meshes.Add(copy); }
      // The foot rise is depth × (1 − cos angle); a depth of 0.8 at 13° gives about 0.021.
      return Mathf.Abs(lowest) * (1 - Mathf.Cos(angle * Mathf.Deg2Rad));
    }
    /// <summary>
    /// Offsets stay bounded: the hips move ±0.012 in x and ±0.005 in y and turn ±1.1° and ±0.55°,
    /// while the torso leans 1.4 ± 0.45°.
    /// </summary>
    public void Tick(float time) {
      if (!hips) return; float s1 = Mathf.Sin(time * .72f), s2 = Mathf.Sin(time * 1.7f);
      hips.localPosition = hipsRest + new Vector3(s1 * .012f, s2 * .005f, 0);
      hips.localRotation = hipsRotation * Quaternion.Euler(0, s1 * 1.1f, s1 * .55f);
      if (torso) torso.localRotation = torsoRotation * Quaternion.Euler(1.4f + s2 * .45f, -s1 * .45f, -s1 * .35f);
    }
    /// <summary>
    /// Destroy is used in play mode and DestroyImmediate in the editor; clearing the list makes a
    /// second call do nothing.
    /// </summary>
    public void Dispose() { foreach (Mesh m in meshes) if (m) {
      if (Application.isPlaying) Object.Destroy(m); else Object.DestroyImmediate(m); } meshes.Clear(); }
  }
}
