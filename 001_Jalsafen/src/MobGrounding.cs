/*
 * Keeps an enemy's visible mesh resting on the floor while it plays a death pose. The constructor
 * collects the deduplicated local vertices of each eligible mesh renderer under root, groups limb
 * subtrees into fold joints, and records the starting height gaps. Each Apply samples the floor,
 * measures the lowest visible vertex, lowers the root toward the floor along a death curve, lays
 * held items flat, rotates limbs that would sink through the floor, and then lifts the root by any
 * remaining overlap. Every transform it changes is snapshotted once in edits, so Restore can undo
 * a frame's changes in reverse order, while FreshSample drops the snapshots and keeps the current
 * pose.
 */
using UnityEngine;

namespace Jalsafen
{
    public sealed class MobGrounding
    {
        /// <summary>
        /// Chooses which transform name counts as the main body. Golem uses separately grounded
        /// pieces, and Golem and Totem skip limb folding.
        /// </summary>
        public enum Profile
        {
            Human,
            Wolf,
            Spider,
            Serpent,
            Wisp,
            Bird,
            Treant,
            Golem,
            Eye,
            Crystal,
            Moth,
            Mask,
            Totem
        }

        /// <summary>
        /// One renderer's unique local-space vertices. primary marks the principal or its direct
        /// children, piece is the index into pieces (or -1), and label is the parent name reported
        /// through LimitingBranch.
        /// </summary>
        private struct Surface
        {
            public MeshRenderer renderer;
            public Transform transform;
            public Vector3[] points;
            public bool primary;
            public int piece;
            public string label;
        }

        /// <summary>
        /// Local pose captured before the first change to a transform in a frame, which Restore
        /// writes back.
        /// </summary>
        private struct Edit
        {
            public Transform transform;
            public Vector3 position;
            public Quaternion rotation;
        }

        /// <summary>
        /// A foldable subtree. surfaces indexes the surfaces array, and scratch is sized to the
        /// total vertex count so FoldPoints can fill it without allocating. backCloth marks the
        /// pieces that SettleBackCloth tilts.
        /// </summary>
        private sealed class FoldJoint
        {
            public Transform transform;
            public int[] surfaces;
            public Vector3[] scratch;
            public bool backCloth;
        }

        private readonly Enemy enemy;
        private readonly Transform visual;
        private readonly Transform root;
        private readonly Profile profile;
        private readonly Surface[] surfaces;
        private readonly Transform principal;
        private readonly FoldJoint[] folds;
        private readonly Transform[] pieces;
        private readonly float[] initialPieceGap;
        private readonly Transform weapon;
        private readonly Transform offhand;
        private readonly MobWeaponFit equipmentFit;
        private readonly Quaternion weaponFlat;
        private readonly Quaternion offhandFlat;
        /// <summary>
        /// Remember stops recording once 96 distinct transforms are stored.
        /// </summary>
        private readonly Edit[] edits = new Edit[96];
        private readonly float scale;
        /// <summary>
        /// Height of the lowest main-body vertex above enemy.Pos.y at construction, never negative,
        /// and used as the starting gap in study mode.
        /// </summary>
        private readonly float initialMainGap;

        private int editCount;
        /// <summary>
        /// Index of the surface that held the lowest vertex in the last Measure, or -1 when nothing
        /// was visible.
        /// </summary>
        private int lowestSurface = -1;
        /// <summary>
        /// Latched on the first non-study Apply so runtimeMainGap is learned once per death, and
        /// cleared again by EndDeath.
        /// </summary>
        private bool runtimeDeathReady;
        private float runtimeMainGap;
        /// <summary>
        /// Cached floor height, refreshed by Floor at most every 0.1 s unless the enemy moves.
        /// </summary>
        private float floorY;
        private float nextFloorQuery;
        private Vector3 floorQueryPosition;
        /// <summary>
        /// Sum of deduplicated vertices over all collected surfaces, counted at construction
        /// whether or not they are visible later.
        /// </summary>
        public int SupportVertexCount { get; private set; }
        public float LastCorrection { get; private set; }
        public string LimitingBranch { get; private set; }

        /// <summary>
        /// Construction order matters: principal must be set before Primary runs, pieces before
        /// surface ownership is assigned, and surfaces before the fold joints and the initial gaps
        /// are measured.
        /// </summary>
        public MobGrounding(Enemy enemy, Transform visual, Transform root,
                            Profile profile, float scale, HumanoidRig human)
        {
            this.enemy = enemy;
            this.visual = visual;
            this.root = root;
            this.profile = profile;
            // floorGap is 0.005 * scale, so with this clamp the clearance is never below 0.0005.
            this.scale = Mathf.Max(0.1f, scale);
            // Held items are only known when a humanoid rig is supplied. Both items are later left
            // out of the surfaces and turned by FlattenItem.
            weapon = human ? human.weapon : null;
            offhand = human ? human.offhand : null;
            equipmentFit = human ? visual.GetComponentInChildren<MobWeaponFit>(true) : null;
            principal = human ? human.torso : Named(root, profile switch
            {
                Profile.Golem => "torso",
                Profile.Treant => "trunk",
                Profile.Serpent => "seg0",
                Profile.Totem => "body",
                Profile.Mask => "mask",
                Profile.Eye => "eye",
                Profile.Wisp => "core",
                _ => "body"
            });
            // When a Totem has no child named body, the child named totem is tried instead.
            if (!principal && profile == Profile.Totem) principal = Named(root, "totem");
            weaponFlat = FlatItem(weapon);
            offhandFlat = FlatItem(offhand);
            // Order matters: Surface.piece and initialPieceGap use these indices, and because the
            // torso is checked first it claims a renderer before the head or fists could.
            pieces = profile == Profile.Golem
                ? new[] { Named(root, "torso"), Named(root, "head"), Named(root, "fistL"),
                          Named(root, "fistR") }
                : new Transform[0];
            System.Collections.Generic.List<Surface> list =
                new System.Collections.Generic.List<Surface>(24);
            if (root)
            {
                // Inactive children are included here. Whether a surface counts is decided again
                // each frame by Visible.
                MeshRenderer[] rendered = visual.GetComponentsInChildren<MeshRenderer>(true);
                for (int i = 0; i < rendered.Length; i++)
                {
                    MeshRenderer candidate = rendered[i];
                    // Skips disabled renderers, outlines, renderers outside root, excluded items
                    // and effects, and renderers with any transparent-queue material.
                    if (!candidate.enabled || candidate.name == "outline"
                        || !candidate.transform.IsChildOf(root) || Excluded(candidate.transform)
                        || Transparent(candidate)) continue;
                    MeshFilter filter = candidate.GetComponent<MeshFilter>();
                    // Vertex positions can only be read from readable meshes, so other meshes take
                    // no part in grounding.
                    if (!filter || !filter.sharedMesh || !filter.sharedMesh.isReadable) continue;
                    // Merging exactly equal positions drops duplicated seam vertices, which cuts
                    // the per-frame transform work in Measure and FoldPoints.
                    System.Collections.Generic.HashSet<Vector3> unique =
                        new System.Collections.Generic.HashSet<Vector3>(filter.sharedMesh.vertices);
                    Vector3[] points = new Vector3[unique.Count];
                    unique.CopyTo(points);
                    int owner = -1;
                    for (int p = 0; p < pieces.Length; p++)
                        if (pieces[p] && (candidate.transform == pieces[p]
                                         || candidate.transform.IsChildOf(pieces[p])))
                        {
                            owner = p; break;
                        }
                    list.Add(new Surface
                    {
                        renderer = candidate,
                        transform = candidate.transform,
                        points = points,
                        primary = Primary(candidate.transform),
                        piece = owner,
                        label = candidate.transform.parent
                            ? candidate.transform.parent.name
                            : candidate.name
                    });
                    SupportVertexCount += points.Length;
                }
            }
            surfaces = list.ToArray();
            System.Collections.Generic.List<FoldJoint> foldList =
                new System.Collections.Generic.List<FoldJoint>(24);
            // Golem pieces are moved whole and Totems stay rigid, so neither gets fold joints.
            if (root && profile != Profile.Golem && profile != Profile.Totem)
            {
                Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < transforms.Length; i++)
                {
                    Transform section = transforms[i];
                    // Nested foldable names each become a separate joint, so one surface can
                    // belong to several joints.
                    if (section == root || section == principal
                        || !Foldable(section.name, human)) continue;
                    System.Collections.Generic.List<int> indices = new System.Collections.Generic.List<int>();
                    int totalPoints = 0;
                    bool containsPrimary = false;
                    for (int s = 0; s < surfaces.Length; s++)
                    {
                        Surface surface = surfaces[s];
                        if (surface.transform != section
                            && !surface.transform.IsChildOf(section)) continue;
                        containsPrimary |= surface.primary;
                        indices.Add(s);
                        totalPoints += surface.points.Length;
                    }
                    // A subtree that holds any main-body surface is never rotated, and a subtree
                    // with no vertices is skipped.
                    if (totalPoints <= 0 || containsPrimary) continue;
                    foldList.Add(new FoldJoint
                    {
                        transform = section,
                        surfaces = indices.ToArray(),
                        scratch = new Vector3[totalPoints],
                        backCloth = section.name == "anatomy_director_coattail"
                            && enemy.kind == EnemyKind.Puppeteer
                            || section.name == "anatomy_robe_back" && (
                               enemy.kind == EnemyKind.Wraith || enemy.kind == EnemyKind.Banshee
                            || enemy.kind == EnemyKind.AstralSeer
                            || enemy.kind == EnemyKind.SandWraith)
                    });
                }
            }
            folds = foldList.ToArray();
            // Using piece -1 measures every surface. main falls back to body, so it is finite
            // whenever any vertex is visible.
            Measure(out float body, out float main, -1);
            initialMainGap = float.IsFinite(main)
                ? Mathf.Max(0f, main - enemy.Pos.y) : 0f;
            // Each Golem piece keeps its own starting height above enemy.Pos.y from its own lowest
            // vertex, and a piece with nothing visible gets 0.
            initialPieceGap = new float[pieces.Length];
            for (int p = 0; p < pieces.Length; p++)
            {
                Measure(out float pieceBody, out float pieceMain, p);
                initialPieceGap[p] = float.IsFinite(pieceBody)
                    ? Mathf.Max(0f, pieceBody - enemy.Pos.y) : 0f;
            }
        }

        /// <summary>
        /// Searches depth-first from root, including inactive objects and root itself, and returns
        /// the first exact name match.
        /// </summary>
        private static Transform Named(Transform root, string name)
        {
            if (!root) return null;
            Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
                if (transforms[i].name == name) return transforms[i];
            return null;
        }

        /// <summary>
        /// Substring matches choose a rotation offset: staff or bow gets 90 degrees about X and
        /// shield gets 90 degrees about Z. FlattenItem combines this offset with the enemy's yaw.
        /// </summary>
        private static Quaternion FlatItem(Transform item)
        {
            if (!item) return Quaternion.identity;
            string name = item.name.ToLowerInvariant();
            if (name.Contains("staff") || name.Contains("bow")) return Quaternion.Euler(90f,0f,0f);
            if (name.Contains("shield")) return Quaternion.Euler(0f,0f,90f);
            return Quaternion.identity;
        }

        /// <summary>
        /// Render queue 3000 and above is Unity's transparent range, and a single such material
        /// excludes the whole renderer.
        /// </summary>
        private static bool Transparent(Renderer renderer)
        {
            Material[] materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
                if (materials[i] && materials[i].renderQueue >= 3000) return true;
            return false;
        }

        /// <summary>
        /// Walks from t up to root, without checking root, so an excluded name on any ancestor
        /// excludes every mesh below it.
        /// </summary>
        private bool Excluded(Transform t)
        {
            if ((weapon && (t == weapon || t.IsChildOf(weapon)))
                || (offhand && (t == offhand || t.IsChildOf(offhand)))) return true;
            for (Transform cursor = t; cursor && cursor != root; cursor = cursor.parent)
            {
                string name = cursor.name.ToLowerInvariant();
                if (name == "outline" || name == "orb" || name == "shard"
                    || name == "debris" || name.StartsWith("aura")) return true;
                if (name.StartsWith("anatomy_")
                    && (name.Contains("planet") || name.Contains("orbital")
                        || name.Contains("spear") || name.Contains("weapon")
                        || name.Contains("rider_lance") || name.Contains("quiver")))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Only the principal and its direct children count. Grandchildren are treated as limbs and
        /// can be folded.
        /// </summary>
        private bool Primary(Transform t)
        {
            return principal && (t == principal || t.parent == principal);
        }

        /// <summary>
        /// The anatomy_ prefix is matched case-sensitively and is 8 characters long, and only the
        /// remainder is lowercased. For humans, joint-level pieces such as elbows and knees are
        /// rejected, so folding happens at coarser sections.
        /// </summary>
        private static bool Foldable(string name, bool human)
        {
            if (name.StartsWith("anatomy_"))
            {
                string piece = name.Substring(8).ToLowerInvariant();
                if (piece == "surface") return false;
                if (human && (piece.Contains("elbow") || piece.Contains("knee")
                              || piece.Contains("wrist") || piece.Contains("hand")
                              || piece.Contains("upper_arm") || piece.Contains("thigh")
                              || piece.Contains("bow_palm"))) return false;
                return !piece.Contains("weapon") && !piece.Contains("spear")
                    && !piece.Contains("lance") && !piece.Contains("planet")
                    && !piece.Contains("orbit");
            }
            // Names without the prefix need an exact match or one of the listed prefixes, and the
            // check is case-sensitive.
            return name == "head" || name == "armL" || name == "armR"
                || name.StartsWith("leg") || name == "shin" || name.StartsWith("wing")
                || name == "tip" || name == "tail" || name == "canopy"
                || name == "rootLeg" || name.StartsWith("ant") || name == "jaw"
                || name.StartsWith("seg") || name == "tentacle" || name == "ribbon";
        }

        /// <summary>
        /// Uses activeSelf on each ancestor up to, but not including, visual. Objects above visual
        /// do not affect the result.
        /// </summary>
        private bool Visible(Surface surface)
        {
            if (!surface.renderer || !surface.renderer.enabled || !surface.transform) return false;
            for (Transform cursor = surface.transform; cursor && cursor != visual; cursor = cursor.parent)
                if (!cursor.gameObject.activeSelf) return false;
            return true;
        }

        /// <summary>
        /// Transforms every stored vertex of the visible surfaces to world space. For example, if
        /// the main-body minimum is 1.2 and an arm reaches 0.9, the result is body 0.9 and main
        /// 1.2. If no main-body surface is visible, main becomes 0.9. Both stay infinite when
        /// nothing is visible.
        /// </summary>
        private void Measure(out float body, out float main, int piece)
        {
            body = main = float.PositiveInfinity;
            lowestSurface = -1;
            for (int s = 0; s < surfaces.Length; s++)
            {
                Surface surface = surfaces[s];
                if (!Visible(surface) || (piece >= 0 && surface.piece != piece)) continue;
                Matrix4x4 world = surface.transform.localToWorldMatrix;
                for (int i = 0; i < surface.points.Length; i++)
                {
                    float y = world.MultiplyPoint3x4(surface.points[i]).y;
                    if (y < body) { body = y; lowestSurface = s; }
                    if (surface.primary) main = Mathf.Min(main, y);
                }
            }
            if (!float.IsFinite(main)) main = body;
        }

        /// <summary>
        /// A support more than 0.8 above the enemy is ignored and the floor becomes 0. For example,
        /// with the enemy at y 1.0, a support at 2.0 exceeds 1.8, so 0 is used.
        /// </summary>
        private float Floor(bool study, float studyFloor)
        {
            if (study) return studyFloor;
            Vector3 position = enemy.Pos;
            if (Time.unscaledTime >= nextFloorQuery
                || (position - floorQueryPosition).sqrMagnitude > 0.25f)
            {
                SurfaceSample sample = SurfaceQuery.Sample(position);
                floorY = sample.HasSupport && sample.SupportHeight <= 0.8f + position.y
                    ? sample.SupportHeight : 0f;
                floorQueryPosition = position;
                nextFloorQuery = Time.unscaledTime + 0.1f;
            }
            return floorY;
        }

        private void Remember(Transform t)
        {
            if (!t) return;
            // Only the first snapshot per transform is kept, so Restore returns to the pose from
            // before any edit, even if a transform moved several times.
            for (int i = 0; i < editCount; i++) if (edits[i].transform == t) return;
            if (editCount >= edits.Length) return;
            edits[editCount++] = new Edit{transform=t, position=t.localPosition,
                                          rotation=t.localRotation};
        }

        private void Move(Transform t, float worldY)
        {
            // Offsets below 1e-6 are ignored and not recorded.
            if (!t || Mathf.Abs(worldY) < 0.000001f) return;
            Remember(t);
            // Converting the world offset into the parent's space keeps the move vertical in world
            // space under a rotated or scaled parent.
            t.localPosition += t.parent
                ? t.parent.InverseTransformVector(Vector3.up * worldY)
                : Vector3.up * worldY;
        }

        public void Restore()
        {
            // Runs in reverse order so the earliest snapshot wins, and skips destroyed transforms.
            for (int i = editCount - 1; i >= 0; i--)
            {
                Edit edit = edits[i];
                if (!edit.transform) continue;
                edit.transform.localPosition = edit.position;
                edit.transform.localRotation = edit.rotation;
            }
            editCount = 0;
        }

        /// <summary>
        /// Drops the snapshots without reverting anything, so the current pose becomes the baseline
        /// that a later Restore returns to.
        /// </summary>
        public void FreshSample() { editCount = 0; }

        public void EndDeath()
        {
            // Makes the next runtime Apply learn runtimeMainGap again from its own first frame.
            runtimeDeathReady = false;
            LastCorrection = 0f;
        }

        public bool TryMeasure(bool study, float studyFloor, out float bodyMinY,
                               out float mainBodyMinY, out float supportY)
        {
            Measure(out bodyMinY, out mainBodyMinY, -1);
            supportY = Floor(study, studyFloor);
            // Returns false when no vertex is visible or when the floor value is not finite.
            return float.IsFinite(bodyMinY) && float.IsFinite(mainBodyMinY)
                && float.IsFinite(supportY);
        }

        /// <summary>
        /// Builds the target from the enemy's yaw only, so pitch and roll are ignored, and blends
        /// the item's world rotation toward it. A weight of 1 sets it fully.
        /// </summary>
        private void FlattenItem(Transform item, Quaternion flat, float weight)
        {
            if (!item || weight <= 0f) return;
            Remember(item);
            Quaternion level = Quaternion.Euler(0f,
                enemy.transform.eulerAngles.y, 0f);
            item.rotation = Quaternion.Slerp(item.rotation, level * flat, weight);
        }

        /// <summary>
        /// Fills scratch with the visible vertices expressed in the joint's own local space, so
        /// FoldBottom can test candidate rotations without walking the hierarchy. The count is
        /// smaller than scratch when some surfaces are hidden.
        /// </summary>
        private int FoldPoints(FoldJoint joint)
        {
            int count = 0;
            Matrix4x4 toParent = joint.transform.worldToLocalMatrix;
            for (int i = 0; i < joint.surfaces.Length; i++)
            {
                Surface surface = surfaces[joint.surfaces[i]];
                if (!Visible(surface)) continue;
                Matrix4x4 matrix = toParent * surface.transform.localToWorldMatrix;
                for (int p = 0; p < surface.points.Length; p++)
                    joint.scratch[count++] = matrix.MultiplyPoint3x4(surface.points[p]);
            }
            return count;
        }

        private static float FoldBottom(FoldJoint joint, int count,
                                        Matrix4x4 parent, Quaternion rotation)
        {
            Transform t = joint.transform;
            // Rebuilds the joint's world matrix from its current local position and scale with the
            // candidate rotation. Only the matrix's Y row is evaluated, which is enough for the
            // lowest world height of the rigidly carried points.
            Matrix4x4 matrix = parent * Matrix4x4.TRS(t.localPosition, rotation, t.localScale);
            float bottom = float.PositiveInfinity;
            for (int i = 0; i < count; i++)
            {
                Vector3 p = joint.scratch[i];
                bottom = Mathf.Min(bottom,
                    matrix.m10 * p.x + matrix.m11 * p.y + matrix.m12 * p.z + matrix.m13);
            }
            return bottom;
        }

        private static void ConsiderFold(FoldJoint joint, int count,
                                         Matrix4x4 parent, Quaternion original,
                                         Quaternion candidate, float floor,
                                         ref Quaternion best, ref float bestError,
                                         ref float bestAngle)
        {
            // error is how far the lowest point falls below the floor, and 0 when the point is at
            // or above it. A lower error wins unless the difference is within tie, in which case
            // the smaller angle from the original pose wins. For example, error 0.02 at 30 degrees
            // loses to error 0.02 at 15 degrees.
            float error = Mathf.Max(0f, floor - FoldBottom(joint, count, parent, candidate));
            float angle = Quaternion.Angle(original, candidate);
            const float tie = 0.00001f;
            if (error + tie < bestError || (Mathf.Abs(error - bestError) <= tie
                                           && angle < bestAngle))
            {
                best = candidate;
                bestError = error;
                bestAngle = angle;
            }
        }

        /// <summary>
        /// Joints are handled in folds order, and each one reads its parent's current matrix, so
        /// rotations already committed to earlier joints are included.
        /// </summary>
        private void FoldAttachedParts(float floor)
        {
            for (int j = 0; j < folds.Length; j++)
            {
                FoldJoint joint = folds[j];
                Transform t = joint.transform;
                if (!t) continue;
                int count = FoldPoints(joint);
                if (count == 0) continue;
                Matrix4x4 parentMatrix = t.parent ? t.parent.localToWorldMatrix
                                                  : Matrix4x4.identity;
                Quaternion original = t.localRotation;
                Quaternion best = original;
                float bestError = Mathf.Max(0f,
                    floor - FoldBottom(joint, count, parentMatrix, original));
                float bestAngle = 0f;
                // A joint already clearing the floor is left untouched.
                if (bestError <= 0.0001f) continue;

                Vector3 center = Vector3.zero;
                for (int i = 0; i < count; i++) center += joint.scratch[i];
                center /= count;
                // The first candidate turns the direction to the scaled vertex centroid onto world
                // up, expressed in the parent's space.
                Vector3 parentDown = t.parent
                    ? t.parent.InverseTransformDirection(Vector3.up).normalized
                    : Vector3.up;
                if (center.sqrMagnitude > 0.000001f)
                {
                    Quaternion centered = Quaternion.FromToRotation(
                        original * Vector3.Scale(center, t.localScale), parentDown) * original;
                    ConsiderFold(joint, count, parentMatrix, original, centered, floor,
                                 ref best, ref bestError, ref bestAngle);
                }

                // Search every parent axis from the same pose. No intermediate bias:
                // the lowest vertex decides, then the smallest physical rotation wins.
                for (int axisIndex = 0; axisIndex < 3; axisIndex++)
                {
                    Vector3 axis = axisIndex == 0 ? Vector3.right
                        : axisIndex == 1 ? Vector3.up : Vector3.forward;
                    // Tries 15 to 180 degrees in both directions about each axis. At 180 degrees
                    // both directions are the same rotation, so only one is tried. Once error is
                    // zero, a larger angle can no longer win, so the loop breaks.
                    for (int step = 1; step <= 12; step++)
                    {
                        float angle = step * 15f;
                        if (bestError <= 0.00001f && angle > bestAngle + 0.001f) break;
                        ConsiderFold(joint, count, parentMatrix, original,
                            original * Quaternion.AngleAxis(angle, axis), floor,
                            ref best, ref bestError, ref bestAngle);
                        if (step < 12)
                            ConsiderFold(joint, count, parentMatrix, original,
                                original * Quaternion.AngleAxis(-angle, axis), floor,
                                ref best, ref bestError, ref bestAngle);
                    }
                }
                // Refine around the best pose with shrinking steps.
                for (float refine = 7.5f; bestError > 0.00001f && refine >= 0.234f;
                     refine *= 0.5f)
                {
                    for (int round = 0; round < 2; round++)
                    {
                        for (int axisIndex = 0; axisIndex < 3; axisIndex++)
                        {
                            Vector3 axis = axisIndex == 0 ? Vector3.right
                                : axisIndex == 1 ? Vector3.up : Vector3.forward;
                            Quaternion baseline = best;
                            ConsiderFold(joint, count, parentMatrix, original,
                                baseline * Quaternion.AngleAxis(refine, axis), floor,
                                ref best, ref bestError, ref bestAngle);
                            ConsiderFold(joint, count, parentMatrix, original,
                                baseline * Quaternion.AngleAxis(-refine, axis), floor,
                                ref best, ref bestError, ref bestAngle);
                        }
                    }
                }
                // The rotation is recorded and written only when it actually changed.
                if (Quaternion.Angle(original, best) > 0.0001f)
                {
                    Remember(t);
                    t.localRotation = best;
                }
            }
        }

        /// <summary>
        /// The tilt multiplies onto the current local rotation, so at weight 1 the total is 35
        /// degrees only when the pose was restored before this call.
        /// </summary>
        private void SettleBackCloth(float weight)
        {
            if (weight <= 0f) return;
            for (int i = 0; i < folds.Length; i++)
            {
                FoldJoint joint = folds[i];
                if (!joint.backCloth || !joint.transform) continue;
                Remember(joint.transform);
                joint.transform.localRotation *= Quaternion.Euler(-35f * weight, 0f, 0f);
            }
        }

        /// <summary>
        /// Expects the previous frame's edits to be restored or dropped first, because Move and
        /// FoldAttachedParts work from the current pose.
        /// </summary>
        public void Apply(float progress, bool study, float studyFloor)
        {
            LastCorrection = 0f;
            if (!root || surfaces.Length == 0) return;
            float floor = Floor(study, studyFloor);
            float p = Mathf.Clamp01(progress);
            float floorGap = 0.005f * scale;
            Measure(out float bodyBefore, out float mainBefore, -1);
            // When no vertex is visible, nothing moves and LastCorrection stays 0.
            if (!float.IsFinite(bodyBefore)) return;
            // Learn the death height from the first runtime death frame.
            if (!study && !runtimeDeathReady)
            {
                runtimeDeathReady = true;
                // The main-body height above the floor on the first runtime frame becomes the
                // starting gap that the death curve shrinks.
                runtimeMainGap = Mathf.Max(0f, mainBefore - floor);
            }
            // Let the reducing death pose finish and physically settle first;
            // only then measure its shrunken mesh and correct the root once.
            bool corpseTransition = !study && enemy.CorpseInFlight;
            // A settled corpse is detected from a squashed visual scale, with Y below 0.98 and X
            // and Z above 1.02.
            bool settledCorpse = visual.localScale.y < 0.98f
                && visual.localScale.x > 1.02f && visual.localScale.z > 1.02f;
            if (corpseTransition || settledCorpse)
            {
                // This branch only lifts and then returns before flattening or folding. For
                // example, with floor 0, gap 0.005 and bodyBefore -0.03, the raise is 0.035.
                float raise = Mathf.Max(0f, floor + floorGap - bodyBefore);
                Move(root, raise);
                LastCorrection = raise;
                return;
            }
            // The death curve maps progress 0.08 to 0.85 onto 0 to 1 and squares it. For example,
            // p 0.465 gives 0.5, which becomes 0.25.
            float death = Mathf.Clamp01((p - 0.08f) / 0.77f);
            death *= death;
            // Equipment weight eases over progress 0.25 to 0.8, so p 0.525 gives 0.5.
            float equipmentWeight = Mathf.SmoothStep(0f, 1f,
                Mathf.Clamp01((p - 0.25f) / 0.55f));
            FlattenItem(weapon, weaponFlat, equipmentWeight);
            FlattenItem(offhand, offhandFlat, equipmentWeight);
            if (equipmentFit) equipmentFit.AlignHeldGripsOnly();
            SettleBackCloth(equipmentWeight);
            if (profile == Profile.Golem)
            {
                for (int i = 0; i < pieces.Length; i++)
                {
                    if (!pieces[i]) continue;
                    Measure(out float body, out float main, i);
                    if (!float.IsFinite(body)) continue;
                    // Every trunk/head/fist touches the same collapsed floor.
                    float targetGap = floorGap;
                    // For example, with initial gap 0.4, death 0.25, floor 0 and gap 0.005, the
                    // target is 0.30125, and the piece moves by target minus its lowest vertex.
                    float target = floor
                        + Mathf.Lerp(initialPieceGap[i], targetGap, death);
                    Move(pieces[i], target - body);
                }
            }
            Measure(out float currentBody, out float currentMain, -1);
            float sourceMain = study ? initialMainGap : runtimeMainGap;
            float mainTarget = floor + Mathf.Lerp(sourceMain, floorGap, death);
            // Can be negative, which lowers the root. For example, with floor 0, source gap 0.6
            // and death 0.25, the target is 0.45125. A current main of 0.7 gives -0.24875.
            float root01 = mainTarget - currentMain;
            Move(root, root01);
            // Folding starts once death exceeds 0.025, which is about progress 0.2.
            if (death > 0.025f && profile != Profile.Golem && profile != Profile.Totem)
                FoldAttachedParts(floor + floorGap);
            // Folding changes the lowest visible vertex; measure once and restore
            // the exact allowed clearance without breaking the residual pose.
            Measure(out currentBody, out currentMain, -1);
            LimitingBranch = lowestSurface < 0 ? "Unavailable" : surfaces[lowestSurface].label;
            // Only lifts. Any part still below floor plus gap after folding raises the whole root
            // by exactly that overlap.
            float root02 = Mathf.Max(0f, floor + floorGap - currentBody);
            Move(root, root02);
            // The sum of the death-curve move and the clearance lift.
            LastCorrection = root01 + root02;
            // Called again because the root and the limbs have moved since the first call.
            if (equipmentFit) equipmentFit.AlignHeldGripsOnly();
        }
    }
}
