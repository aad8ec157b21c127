/*
 * Renders hero previews into textures from a hidden studio on layer 31, made up of a disabled
 * orthographic camera and a directional key light that Ensure creates on first use. RequestRemote
 * and RequestEquipment set an identity key. When the key changes, the old model is cleared, a new
 * one is built and its bounds are captured. LateUpdate then renders into a reused RenderTexture,
 * at most 15 times a second, for as long as requests keep arriving within 0.2 seconds of each
 * other. RenderPublicOnce02 instead builds, frames and renders one profile straight into a
 * caller's texture, then tears it all down. Both render paths swap the global ambient settings and
 * hide layer 31 from every other light, restoring both in finally blocks.
 */
namespace Jalsafen
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.Rendering;
    using UnityEngine.Rendering.Universal;

    /// <summary>Renders hero previews off-screen in a hidden studio on its own layer, lit by its own key light.</summary>
    [DefaultExecutionOrder(230)]
    public sealed class SocialHeroStage01 : MonoBehaviour
    {
        /// <summary>
        /// Studio layer. Using int.MinValue as a culling mask equals 1 &lt;&lt; 31, so the camera
        /// and key light affect only this layer.
        /// </summary>
        const int Layer = 31;
        /// <summary>
        /// Root of the camera, light and models. It stays inactive except while building or
        /// rendering.
        /// </summary>
        GameObject studio;
        /// <summary>
        /// Meshes copied by BuildCopiedGraphics02. At most one of geometry and saved is filled per
        /// build, and Built is true while either exists.
        /// </summary>
        GameObject geometry;
        Camera camera01;
        Light light01;
        RenderTexture target;
        SavedHeroPreviewModel saved;
        /// <summary>
        /// Key of what is currently built. A different key rebuilds; Discard and RenderPublicOnce02
        /// set it to null.
        /// </summary>
        string identity;
        /// <summary>
        /// Earliest unscaled time of the next LateUpdate render. Setting it to 0 makes the next
        /// frame render.
        /// </summary>
        float nextRender;
        float visibleUntil;
        /// <summary>
        /// True for remote copies, which selects bust framing in LateUpdate.
        /// </summary>
        bool portrait;
        /// <summary>
        /// Bounds from CaptureBounds that all framing is derived from.
        /// </summary>
        Bounds bounds;
        /// <summary>
        /// Head box in world space from the last remote copy, used only when the flag beside it is
        /// true.
        /// </summary>
        Bounds remoteHeadBounds02;
        bool remoteHeadMeasured02;
        /// <summary>
        /// Head data kept by the latest RenderPublicOnce02 call that passed its size check.
        /// </summary>
        Bounds lastPortraitHeadBounds02;
        bool lastPortraitHeadMeasured02;

        /// <summary>
        /// Null before the first request and after Discard.
        /// </summary>
        public Texture Current { get { return target; } }

        public bool Built { get { return geometry != null || saved != null; } }

        /// <summary>
        /// Counts camera renders from both LateUpdate and RenderStaticCamera02.
        /// </summary>
        public int RenderCount { get; private set; }

        /// <summary>Copies a selected peer's visual-only clothing and graphics. Geometry/material references remain shared.</summary>
        public Texture RequestRemote(RemotePlayer remote, int width, int height)
        {
            // Without a peer or its visual root, null is returned and nothing is built.
            if (remote == null || remote.VisualRoot == null) return null;
            // The appearance revision is part of the key, so a changed appearance on the same peer
            // rebuilds while an unchanged one reuses the copy.
            string key = "remote:" + remote.id + ":" + remote.AppearanceRevision;
            Ensure();
            if (identity != key)
            {
                // Clearing first matters because BuildCopiedGraphics02 overwrites the geometry
                // field with a new object.
                ClearGeometry(); identity = key; portrait = true;
                // The head is measured only when the peer's rig exposes a head transform.
                remoteHeadMeasured02 = BuildCopiedGraphics02(remote.VisualRoot, remote.Rig?.head, out remoteHeadBounds02);
                CaptureBounds(); nextRender = 0f;
            }
            return Request(width, height);
        }

        /// <summary>Builds a preview hero wearing the given equipment; its pet stays hidden.</summary>
        public Texture RequestEquipment(string key, PlayerClass cls, int level,
            CharSave.SItem[] equipment, int width, int height)
        {
            // An empty key or a null equipment array returns null without touching the studio.
            if (string.IsNullOrEmpty(key) || equipment == null) return null;
            Ensure();
            if (identity != key)
            {
                ClearGeometry(); identity = key; portrait = false;
                // The Random state is saved and restored, so any random draws made during the
                // build leave the global sequence as it was.
                UnityEngine.Random.State old = UnityEngine.Random.state;
                bool wasActive = studio.activeSelf;
                // The studio is active during the build and set back to its earlier state in
                // finally, even if Build throws.
                studio.SetActive(true);
                try
                {
                    saved = SavedHeroPreviewModel.Build(cls, new CharSave.Data
                    {
                        cls = (int)cls, level = level, items = equipment
                    }, level, studio.transform, Layer);
                }
                finally
                {
                    studio.SetActive(wasActive);
                    UnityEngine.Random.state = old;
                }
                // The pet is hidden here and again before each render, and CaptureBounds skips it.
                if (saved != null && saved.Pet != null) saved.Pet.gameObject.SetActive(false);
                if (saved != null && saved.Hero != null)
                    saved.Hero.localRotation = Quaternion.Euler(0f, 180f, 0f);
                CaptureBounds(); nextRender = 0f;
            }
            return Request(width, height);
        }

        Texture Request(int width, int height)
        {
            // Each request keeps the preview rendering for another 0.2 seconds.
            visibleUntil = Time.unscaledTime + 0.2f;
            // Sizes are clamped, so a request for 1000×30 becomes 512×64.
            width = Mathf.Clamp(width, 64, 512);
            height = Mathf.Clamp(height, 64, 640);
            // The target is rebuilt only when the clamped size differs, and a new target forces an
            // immediate render.
            if (target == null || target.width != width || target.height != height)
            {
                if (target != null) { target.Release(); UnityEngine.Object.Destroy(target); }
                target = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
                {
                    name = "Social01 graphics preview", filterMode = FilterMode.Point,
                    hideFlags = HideFlags.DontSave
                };
                target.Create(); nextRender = 0f;
            }
            return target;
        }

        void Ensure()
        {
            // Idempotent: everything is created once and reused until OnDestroy.
            if (studio != null) return;
            studio = new GameObject("Social01 isolated studio") { layer = Layer };
            studio.hideFlags = HideFlags.DontSave;
            // The studio sits far from the origin, away from scene content.
            studio.transform.position = new Vector3(9000f, -7000f, 0f);
            GameObject cameraObject = new GameObject("Social01 camera") { layer = Layer };
            cameraObject.transform.SetParent(studio.transform, false);
            camera01 = cameraObject.AddComponent<Camera>();
            // A disabled camera draws only on the explicit Render calls in this class.
            camera01.enabled = false; camera01.orthographic = true;
            // The camera sits 6 units behind the focus, so the 0.1–12 clip range keeps content
            // roughly within 6 units of the focus plane.
            camera01.nearClipPlane = 0.1f; camera01.farClipPlane = 12f;
            camera01.cullingMask = int.MinValue;
            camera01.clearFlags = CameraClearFlags.SolidColor;
            camera01.backgroundColor = Color.clear;
            camera01.allowMSAA = camera01.allowHDR = camera01.useOcclusionCulling = false;
            // After this chain and the next line, only the depth texture stays requested, and
            // shadows, colour texture and post-processing are off.
            UniversalAdditionalCameraData data = camera01.GetUniversalAdditionalCameraData();
            data.renderShadows = data.requiresColorTexture =
                data.requiresDepthTexture = data.renderPostProcessing = false;
            data.antialiasing = AntialiasingMode.None;
            data.requiresDepthTexture = true;
            // Paired with AllowCamera(camera01, false) in OnDestroy.
            ItemAuraWorld17.AllowCamera(camera01, true);
            GameObject lightObject = new GameObject("Social01 portrait key") { layer = Layer };
            lightObject.transform.SetParent(studio.transform, false);
            lightObject.transform.rotation = Quaternion.LookRotation(
                new Vector3(0.4f, -0.7f, 1f));
            light01 = lightObject.AddComponent<Light>();
            light01.type = LightType.Directional; light01.cullingMask = int.MinValue;
            light01.color = new Color(1f, 0.9f, 0.78f);
            light01.intensity = 1.4f; light01.shadows = LightShadows.None;
            // Left inactive so its camera, light and models stay out of the scene until a render
            // turns it on.
            studio.SetActive(false);
        }

        void CaptureBounds()
        {
            // A saved model supplies its own rest bounds, which skips the renderer scan.
            if (saved != null && saved.Hero != null) { bounds = saved.RestHeroBounds; return; }
            // With nothing built, a 1-unit box at the studio position is used.
            if (geometry == null) { bounds = new Bounds(studio.transform.position, Vector3.one); return; }
            bool any = false;
            MeshRenderer[] renderers = geometry.GetComponentsInChildren<MeshRenderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                // Disabled renderers and renderers named "outline" don't widen the frame.
                if (!renderers[i].enabled || renderers[i].name == "outline") continue;
                if (saved != null && saved.Pet != null && renderers[i].transform.IsChildOf(saved.Pet)) continue;
                // If no renderer qualifies, bounds keeps its previous value.
                if (!any) { bounds = renderers[i].bounds; any = true; }
                else bounds.Encapsulate(renderers[i].bounds);
            }
        }

        void LateUpdate()
        {
            // Skips the frame when nothing is set up, no request arrived in the last 0.2 s, or the
            // throttle time hasn't come.
            if (studio == null || target == null || Time.unscaledTime > visibleUntil
                || Time.unscaledTime < nextRender) return;
            studio.SetActive(true);
            if (saved != null && saved.Pet != null) saved.Pet.gameObject.SetActive(false);
            Vector3 focus = bounds.center;
            float half = Mathf.Max(0.5f, bounds.extents.y * 1.08f);
            if (portrait)
            {
                // Head + torso only, framed from the visible top; a measured head refines the fit.
                half = Mathf.Max(0.3f, bounds.extents.y * 0.4f);
                // Example: extents.y 0.9 gives half max(0.3, 0.36) = 0.36, and the view centre
                // sits 0.26 below the top of the model.
                focus.y = bounds.max.y - half * 0.72f;
                if (remoteHeadMeasured02)
                    FitSocialHead02(remoteHeadBounds02, (float)target.width / target.height, ref half, ref focus);
            }
            else
            {
                // Vertical half is s; horizontal half is s * aspect. Keep the wider of both fits.
                float horizontalExtent = bounds.extents.x * 0.927f + bounds.extents.z * 0.375f;
                // Example: extents (0.4, 0.9, 0.3) at aspect 0.5 give a horizontal extent of
                // 0.483, then 0.483 / 0.5 × 1.08 ≈ 1.044, which beats 0.972, so half = 1.044.
                half = Mathf.Max(half,
                    horizontalExtent / Mathf.Max(0.2f, (float)target.width / target.height) * 1.08f);
                // Continuing that example, focus.y = min.y + 0.981, so the bottom of the view
                // falls about 0.06 below the feet.
                focus.y = bounds.min.y + half * 0.94f;
            }
            camera01.orthographicSize = half;
            camera01.aspect = (float)target.width / target.height;
            // A 7-degree pitch with 12 degrees of yaw for busts and 22 for full figures.
            // FitSocialHead02 assumes the bust angles.
            camera01.transform.rotation = Quaternion.Euler(7f, portrait ? 12f : 22f, 0f);
            camera01.transform.position = focus - camera01.transform.forward * 6f;
            camera01.targetTexture = target;

            AmbientMode oldAmbient = RenderSettings.ambientMode;
            Color oldLight = RenderSettings.ambientLight;
            SphericalHarmonicsL2 oldProbe = RenderSettings.ambientProbe;
            Light oldSun = RenderSettings.sun;
            // Every light in the scene loses layer 31 while the key light keeps it, so only the
            // key light reaches the studio.
            Light[] lights = FindObjectsByType<Light>(FindObjectsSortMode.None);
            int[] oldMasks = new int[lights.Length];
            try
            {
                for (int i = 0; i < lights.Length; i++)
                {
                    oldMasks[i] = lights[i].cullingMask;
                    if (lights[i] != light01) lights[i].cullingMask &= ~(1 << Layer);
                }
                // The key light is made the sun, and a flat ambient with a matching probe replaces
                // scene ambience for this render only.
                RenderSettings.sun = light01;
                RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientLight = new Color(0.4f, 0.42f, 0.5f);
                SphericalHarmonicsL2 probe = default;
                probe.AddAmbientLight(RenderSettings.ambientLight);
                RenderSettings.ambientProbe = probe;
                camera01.Render(); RenderCount++;
            }
            finally
            {
                // The finally block restores global lighting and light masks even if Render
                // throws. Lights destroyed in the meantime are skipped.
                RenderSettings.ambientMode = oldAmbient;
                RenderSettings.ambientLight = oldLight;
                RenderSettings.ambientProbe = oldProbe;
                RenderSettings.sun = oldSun;
                for (int i = 0; i < lights.Length; i++)
                    if (lights[i] != null) lights[i].cullingMask = oldMasks[i];
                studio.SetActive(false);
            }
            // Throttles renders to every 1/15 s, about 0.067 s.
            nextRender = Time.unscaledTime + 1f / 15f;
        }

        /// <summary>Stops repainting until the next request.</summary>
        public void Hide() { visibleUntil = -1f; }

        /// <summary>Drops the built preview and its render target; the next request rebuilds them.</summary>
        public void Discard()
        {
            Hide(); identity = null; ClearGeometry();
            // The target is destroyed too, so Current returns null until the next request.
            if (target != null) { target.Release(); UnityEngine.Object.Destroy(target); target = null; }
        }

        void ClearGeometry()
        {
            // The saved model's root is deactivated before disposal.
            if (saved != null && saved.Root != null) saved.Root.gameObject.SetActive(false);
            if (saved != null) saved.Dispose();
            saved = null;
            // Destroy is deferred to the end of the frame, so deactivating first keeps the object
            // out of any render later in the same frame.
            if (geometry != null) { geometry.SetActive(false); UnityEngine.Object.Destroy(geometry); }
            geometry = null;
        }

        void OnDestroy()
        {
            // Unregisters the camera registered in Ensure.
            if (camera01 != null) ItemAuraWorld17.AllowCamera(camera01, false);
            ClearGeometry();
            if (target != null) { target.Release(); UnityEngine.Object.Destroy(target); }
            if (studio != null) UnityEngine.Object.Destroy(studio);
        }

        /// <summary>Renders one public profile straight into the given texture, as a full figure or a bust. Returns false when nothing could be built.</summary>
        public bool RenderPublicOnce02(SocialProfile person, RemotePlayer remote, RenderTexture destination, bool bust)
        {
            // Rejects missing profiles, non-positive account ids, class ids outside 0–4, and
            // destinations that are null or not created.
            if (person == null || person.accountId <= 0 || person.classId < 0 || person.classId > 4
                || destination == null || !destination.IsCreated()) return false;
            Ensure();
            // The persistent preview is dropped and the identity cleared, so the next Request
            // rebuilds, and Hide stops LateUpdate from using the studio.
            ClearGeometry(); identity = null; Hide();
            UnityEngine.Random.State old = UnityEngine.Random.state;
            bool wasActive = studio.activeSelf;
            GameObject source = null;
            Vector3 headPoint = Vector3.zero;
            bool hasHeadPoint = false;
            Bounds headBounds = default;
            bool headMeasured = false;
            try
            {
                PlayerClass cls = (PlayerClass)person.classId;
                GearLook look;
                // Sources are tried in order: decoded appearance, then the matching live peer,
                // then public equipment. If none applies, false is returned.
                if (ReferenceAppearance.TryDecode(1, person.appearance, cls, out look))
                {
                    // The source root stays inactive. SocialActive02 doesn't check the root
                    // itself, so its meshes are still copied.
                    source = new GameObject("Inactive public social appearance");
                    source.SetActive(false);
                    ClassKit kit = SocialClass02(cls);
                    HumanoidStyle style = kit.Style;
                    style.weapon = kit.Weapon;
                    style.offhand = kit.Offhand;
                    HumanoidRig rig = HumanoidRig.Build(source.transform, style, look);
                    headMeasured = BuildCopiedGraphics02(source.transform, rig.head, out headBounds);
                    if (rig.head != null)
                    {
                        // Maps the head position from source space into the copied geometry,
                        // matching how BuildCopiedGraphics02 places copies.
                        headPoint = geometry.transform.TransformPoint(source.transform.InverseTransformPoint(rig.head.position));
                        hasHeadPoint = true;
                    }
                }
                else
                {
                    RemotePlayer live;
                    // The peer is used only when its class and account name (case-insensitive)
                    // match the profile and Net.Remotes still maps its id to this same object.
                    if (remote != null && remote.VisualRoot != null && (int)remote.cls == person.classId
                        && string.Equals(remote.accountName, person.account, StringComparison.OrdinalIgnoreCase)
                        && Net.Remotes.TryGetValue(remote.id, out live) && ReferenceEquals(live, remote))
                    {
                        headMeasured = BuildCopiedGraphics02(remote.VisualRoot, remote.Rig?.head, out headBounds);
                        if (remote.Rig != null && remote.Rig.head != null)
                        {
                            headPoint = geometry.transform.TransformPoint(remote.VisualRoot.InverseTransformPoint(remote.Rig.head.position));
                            hasHeadPoint = true;
                        }
                    }
                    else if (person.inspectAllowed && person.equipped != null && person.equipped.Length != 0)
                    {
                        CharSave.SItem[] items = SocialPortraitPool02.PublicEquipment(person.equipped);
                        // Returning here still runs the finally block, which destroys nothing new
                        // but restores the studio and Random state.
                        if (items.Length == 0) return false;
                        Inventory inventory = new Inventory { cls = cls };
                        foreach (CharSave.SItem item in items)
                            inventory.equipped[(Slot)item.slot] = CharSave.UnpackLook(item);
                        look = Player.BuildLook(inventory);
                        source = new GameObject("Inactive public equipment portrait");
                        source.SetActive(false);
                        ClassKit kit = SocialClass02(cls);
                        HumanoidStyle style = kit.Style;
                        style.weapon = kit.Weapon;
                        style.offhand = kit.Offhand;
                        HumanoidRig rig = HumanoidRig.Build(source.transform, style, look);
                        headMeasured = BuildCopiedGraphics02(source.transform, rig.head, out headBounds);
                        if (rig.head != null)
                        {
                            headPoint = geometry.transform.TransformPoint(source.transform.InverseTransformPoint(rig.head.position));
                            hasHeadPoint = true;
                        }
                    }
                    else return false;
                }

                // From here the studio stays active until finally restores wasActive.
                studio.SetActive(true);
                CaptureBounds();
                // Builds smaller than 0.05 in height or width count as failures.
                if (bounds.size.y < 0.05f || bounds.size.x < 0.05f) return false;
                lastPortraitHeadBounds02 = headBounds;
                lastPortraitHeadMeasured02 = headMeasured;
                float aspect = (float)destination.width / destination.height;
                Vector3 focus = bounds.center;
                float half = Mathf.Max(0.5f, bounds.extents.y * 1.08f);
                if (bust)
                {
                    half = Mathf.Max(0.3f, bounds.extents.y * 0.4f);
                    // Bust framing prefers the measured head box. Failing that, it uses the head
                    // point raised by 0.08, and failing that, a frame taken from the top of the
                    // bounds.
                    if (headMeasured) FitSocialHead02(headBounds, aspect, ref half, ref focus);
                    else focus = hasHeadPoint ? headPoint + Vector3.up * 0.08f
                        : new Vector3(focus.x, bounds.max.y - half * 0.72f, focus.z);
                }
                else
                {
                    float horizontalExtent = bounds.extents.x * 0.927f + bounds.extents.z * 0.375f;
                    half = Mathf.Max(half, horizontalExtent / Mathf.Max(0.2f, aspect) * 1.08f);
                    focus.y = bounds.min.y + half * 0.94f;
                }
                camera01.orthographicSize = half;
                camera01.aspect = aspect;
                camera01.transform.rotation = Quaternion.Euler(7f, bust ? 12f : 22f, 0f);
                camera01.transform.position = focus - camera01.transform.forward * 6f;
                camera01.targetTexture = destination;
                // Renders synchronously into the caller's texture, which is detached again in
                // finally.
                RenderStaticCamera02();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // Runs on every exit: the texture is detached, the models are removed, and the
                // studio active state and Random state are restored.
                camera01.targetTexture = null;
                ClearGeometry();
                if (source != null) UnityEngine.Object.Destroy(source);
                studio.SetActive(wasActive);
                UnityEngine.Random.state = old;
            }
        }

        /// <summary>Widens the frame so the whole head fits the view and centres slightly below it.</summary>
        static void FitSocialHead02(Bounds headBounds, float aspect, ref float half, ref Vector3 focus)
        {
            // Uses the bust camera angles from LateUpdate and RenderPublicOnce02.
            Quaternion view = Quaternion.Euler(7f, 12f, 0f);
            Vector3 right = view * Vector3.right;
            Vector3 up = view * Vector3.up;
            Vector3 extents = headBounds.extents;
            // Summing absolute axis components times the extents gives the box's half-size along
            // the camera's right and up axes.
            float horizontal = Mathf.Abs(right.x) * extents.x + Mathf.Abs(right.y) * extents.y + Mathf.Abs(right.z) * extents.z;
            float vertical = Mathf.Abs(up.x) * extents.x + Mathf.Abs(up.y) * extents.y + Mathf.Abs(up.z) * extents.z;
            // Example: head extents of 0.15 on each axis give vertical ≈ 0.17 and horizontal ≈
            // 0.18, so at aspect 0.8 half grows to at least about 0.25.
            half = Mathf.Max(half, vertical * 1.4f, horizontal / Mathf.Max(0.2f, aspect) * 1.12f);
            // The view centre sits 0.2 × half below the head centre along the camera's up axis.
            focus = headBounds.center - up * (half * 0.2f);
        }

        /// <summary>Copies the visible meshes under the source into fresh studio geometry and measures the head meshes.</summary>
        bool BuildCopiedGraphics02(Transform source, Transform headRoot, out Bounds headBounds)
        {
            headBounds = default;
            bool measured = false;
            // Precondition: any previous geometry must already be cleared, because the field is
            // overwritten here.
            geometry = new GameObject("Public social portrait graphics") { layer = Layer };
            geometry.transform.SetParent(studio.transform, false);
            geometry.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            Dictionary<Transform, Transform> copies = new Dictionary<Transform, Transform>();
            MeshFilter[] filters = source.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++)
            {
                MeshFilter filter = filters[i];
                MeshRenderer original = filter.GetComponent<MeshRenderer>();
                // Skips meshes without an enabled renderer, without a mesh, or under an inactive
                // node below the source.
                if (original == null || !original.enabled || filter.sharedMesh == null
                    || !SocialActive02(filter.transform, source)) continue;
                GameObject copy = new GameObject("Social public mesh") { layer = Layer };
                copy.transform.SetParent(geometry.transform, false);
                // The copy tree is flat: each copy is a direct child holding its source-relative
                // pose and its world scale.
                copy.transform.localPosition = source.InverseTransformPoint(filter.transform.position);
                copy.transform.localRotation = Quaternion.Inverse(source.rotation) * filter.transform.rotation;
                copy.transform.localScale = filter.transform.lossyScale;
                // Maps each source transform to its copy for CopyPreview18.
                copies[filter.transform] = copy.transform;
                // The mesh and materials are assigned by reference, not duplicated, and
                // per-renderer overrides carry over through the property block.
                copy.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                MeshRenderer copyRenderer = copy.AddComponent<MeshRenderer>();
                copyRenderer.sharedMaterials = original.sharedMaterials;
                copyRenderer.shadowCastingMode = ShadowCastingMode.Off;
                copyRenderer.receiveShadows = false;
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                original.GetPropertyBlock(block);
                copyRenderer.SetPropertyBlock(block);
                if (headRoot != null && filter.transform.IsChildOf(headRoot))
                {
                    Bounds meshBounds = filter.sharedMesh.bounds;
                    // Goes from mesh space to world, into source space, then out through the
                    // rotated geometry root into world space.
                    Matrix4x4 toStudio = geometry.transform.localToWorldMatrix * source.worldToLocalMatrix
                        * filter.transform.localToWorldMatrix;
                    for (int k = 0; k < 8; k++)
                    {
                        // The bits of k choose the sign on each axis. For example, k = 5 (binary
                        // 101) takes +x, −y, +z, so all 8 corners are visited.
                        Vector3 corner = toStudio.MultiplyPoint3x4(meshBounds.center + Vector3.Scale(meshBounds.extents,
                            new Vector3((k & 1) == 0 ? -1f : 1f, (k & 2) == 0 ? -1f : 1f, (k & 4) == 0 ? -1f : 1f)));
                        if (!measured) { headBounds = new Bounds(corner, Vector3.zero); measured = true; }
                        else headBounds.Encapsulate(corner);
                    }
                }
            }
            ItemAuraWorld17.CopyPreview18(source.GetComponentInChildren<HumanoidRig>(true), geometry.transform, copies);
            // True only if at least one head mesh was copied and measured.
            return measured;
        }

        static bool SocialActive02(Transform child, Transform root)
        {
            // Walks up from the child, stopping before the root, so the root's own active flag is
            // ignored.
            for (Transform node = child; node != null && node != root; node = node.parent)
                if (!node.gameObject.activeSelf) return false;
            return true;
        }

        static ClassKit SocialClass02(PlayerClass cls)
        {
            // Any other value falls through to RangerKit.
            switch (cls)
            {
                case PlayerClass.Warrior: return new WarriorKit();
                case PlayerClass.Duelist: return new DuelistKit();
                case PlayerClass.Taoist: return new TaoistKit();
                case PlayerClass.Soulreaper: return new SoulreaperKit();
                case PlayerClass.Awakened: return new AwakenedKit();
                default: return new RangerKit();
            }
        }

        /// <summary>
        /// Uses the same lighting swap as LateUpdate but leaves the studio's active state to the
        /// caller.
        /// </summary>
        void RenderStaticCamera02()
        {
            AmbientMode oldAmbient = RenderSettings.ambientMode;
            Color oldLight = RenderSettings.ambientLight;
            SphericalHarmonicsL2 oldProbe = RenderSettings.ambientProbe;
            Light oldSun = RenderSettings.sun;
            Light[] lights = FindObjectsByType<Light>(FindObjectsSortMode.None);
            int[] oldMasks = new int[lights.Length];
            try
            {
                for (int i = 0; i < lights.Length; i++)
                {
                    oldMasks[i] = lights[i].cullingMask;
                    if (lights[i] != light01) lights[i].cullingMask &= ~(1 << Layer);
                }
                RenderSettings.sun = light01;
                RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientLight = new Color(0.4f, 0.42f, 0.5f);
                SphericalHarmonicsL2 probe = default;
                probe.AddAmbientLight(RenderSettings.ambientLight);
                RenderSettings.ambientProbe = probe;
                camera01.Render(); RenderCount++;
            }
            finally
            {
                RenderSettings.ambientMode = oldAmbient;
                RenderSettings.ambientLight = oldLight;
                RenderSettings.ambientProbe = oldProbe;
                RenderSettings.sun = oldSun;
                for (int i = 0; i < lights.Length; i++)
                    if (lights[i] != null) lights[i].cullingMask = oldMasks[i];
            }
        }
    }
}
