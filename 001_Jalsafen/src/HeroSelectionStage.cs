/*
 * Renders saved heroes and their pet into offscreen render textures for the class-selection
 * screen, keeping one cached Entry per character id. Callers poll Request and RequestThumbnail
 * every frame; each poll extends a short visibility window, records the selected entry and returns
 * whichever texture is already finished. Get brings each entry in line with the latest row and may
 * start an asynchronous full-character load. While the window is open, LateUpdate runs at most
 * about thirty times a second: it prunes unlisted characters, rebuilds dirty models, renders
 * pending thumbnails and then the large selected view, and Render swaps in studio lighting around
 * each Camera.Render call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Jalsafen
{
    // A pooled offscreen campfire studio. Saved hero state is copied into model
    // roots that are active only during stage capture.
    [DefaultExecutionOrder(210)]
    public sealed class HeroSelectionStage : MonoBehaviour
    {
        /// <summary>
        /// Every studio object, light and camera mask targets this one layer; 1 &lt;&lt; 31 is the
        /// sign bit, which is why the masks below are written as int.MinValue.
        /// </summary>
        private const int Layer = 31;
        /// <summary>
        /// Keyed by CharRow.id, and emptied whenever the account key computed in Get changes.
        /// </summary>
        private readonly Dictionary<int,Entry> entries = new Dictionary<int,Entry>();
        /// <summary>
        /// The studio's own lights, which Render skips when it looks for scene directional lights
        /// to exclude.
        /// </summary>
        private readonly List<Light> localLights = new List<Light>();
        /// <summary>
        /// Parallel to excludedMasks: index i holds a light whose original cullingMask is
        /// excludedMasks[i], restored after each capture.
        /// </summary>
        private readonly List<Light> excludedLights = new List<Light>();
        private readonly List<int> excludedMasks = new List<int>();
        private Light keyLight;
        private string account;
        private GameObject studio;
        /// <summary>
        /// selected is the entry last passed to Request; rendered is the entry whose image
        /// currently sits in Target, so Request can tell whether Target shows the selected hero.
        /// </summary>
        private Entry selected, rendered;
        /// <summary>
        /// Each request pushes visibleUntil 0.25 s ahead, and nextRender throttles captures in
        /// LateUpdate.
        /// </summary>
        private float visibleUntil, nextRender;
        /// <summary>
        /// The last requested size in physical pixels, used to size Target.
        /// </summary>
        private Rect viewport;
        private Texture2D shadowTexture;
        private Material shadowMaterial;
        public Camera Camera { get; private set; }
        public RenderTexture Target { get; private set; }
        public SavedHeroPreviewModel CurrentModel => selected == null ? null : selected.Model;
        public int RenderCount { get; private set; }
        /// <summary>
        /// Incremented by each Rebuild, so a caller can detect that the model behind CurrentModel
        /// was replaced.
        /// </summary>
        public int Revision { get; private set; }
        /// <summary>
        /// True only while a request arrived within the last 0.25 s and the game is in class
        /// choice.
        /// </summary>
        public bool Visible => Time.unscaledTime <= visibleUntil && Game.ChoosingClass;

        /// <summary>
        /// Per-character cache holding the model, its root, the thumbnail and the load state.
        /// </summary>
        private sealed class Entry
        {
            public Online.CharRow Summary, Full;
            public GameObject Root;
            public SavedHeroPreviewModel Model;
            public RenderTexture Thumbnail;
            /// <summary>
            /// Mirrors row.updated; when a row arrives with a different value, the cached data is
            /// discarded.
            /// </summary>
            public long Version;
            public string Data;
            public Bounds PetAuraBounds;
            public bool HasPetAura;
            /// <summary>
            /// The earliest unscaled time at which another load may start after an attempt
            /// finishes.
            /// </summary>
            public float RetryAt;
            /// <summary>
            /// New entries start dirty, so the first capture pass builds both the model and the
            /// thumbnail.
            /// </summary>
            public bool Dirty = true, ThumbnailDirty = true, Loading, Failed;
        }

        /// <summary>
        /// Returns Target only when it already shows a clean model of this same row; otherwise it
        /// returns null, so the caller shows something else. For example, after switching rows it
        /// returns null until the next LateUpdate capture sets rendered.
        /// </summary>
        public Texture Request(Online.CharRow row, Rect physicalPixels)
        {
            visibleUntil = Time.unscaledTime + 0.25f;
            viewport = physicalPixels;
            // A null row makes selected null, and LateUpdate then skips the large render.
            selected = Get(row);
            return selected != null && selected == rendered && selected.Model != null && !selected.Dirty ? Target : null;
        }

        public Texture RequestThumbnail(Online.CharRow row)
        {
            visibleUntil = Time.unscaledTime + 0.25f;
            // The thumbnail stays null until a LateUpdate pass has rendered it.
            return Get(row)?.Thumbnail;
        }

        public string GetPetName(Online.CharRow row)
        {
            // Returns a fixed name whatever row is passed.
            return "PIP";
        }

        public string GetPetKind(Online.CharRow row)
        {
            Entry entry = Get(row);
            // Without a built model, the stage is derived from the row level, clamped to at least
            // 1; a null row counts as level 1.
            if (entry == null || entry.Model == null) return Companion.StageName[Companion.StageFor(Mathf.Max(1, row != null ? row.level : 1))].ToUpperInvariant();
            return Companion.StageName[entry.Model.PetStage].ToUpperInvariant();
        }

        public string SavedData(Online.CharRow row) { return Get(row)?.Data; }
        public bool Loading(Online.CharRow row) { return Get(row)?.Loading ?? false; }
        public bool LoadFailed(Online.CharRow row) { return Get(row)?.Failed ?? false; }

        /// <summary>
        /// Finds or creates the entry for a row, invalidates it when the version or class changes,
        /// and then either adopts inline saved data or starts a load.
        /// </summary>
        private Entry Get(Online.CharRow row)
        {
            if (row == null) return null;
            // Review mode uses a fixed key, so switching between review and a signed-in user
            // flushes every entry; a null user name maps to "".
            string expectedAccount = HeroSelectionReview.Active ? "local-hero-selection" : Online.UserName ?? "";
            if (account!=expectedAccount)
            {
                ClearEntries();
                account=expectedAccount;
            }
            Entry entry;
            if (!entries.TryGetValue(row.id, out entry))
            {
                entry = new Entry { Summary = row, Version = row.updated };
                entries.Add(row.id, entry);
            }
            // Compares against the previous summary before it is overwritten on the next step.
            if (entry.Version != row.updated || entry.Summary.cls != row.cls)
            {
                entry.Version = row.updated;
                entry.Full = null;
                entry.Data = null;
                entry.Dirty = entry.ThumbnailDirty = true;
                entry.Loading = entry.Failed = false;
            }
            entry.Summary = row;
            // Inline data takes priority, and "{}" counts as none. Data is reassigned and marked
            // dirty only when the string changes, so repeated polls with the same row trigger no
            // rebuild.
            if (!string.IsNullOrEmpty(row.data) && row.data != "{}")
            {
                if (entry.Data != row.data)
                {
                    entry.Data = row.data;
                    entry.Full = row;
                    entry.Dirty = entry.ThumbnailDirty = true;
                }
            }
            else if (entry.Full == null && !entry.Loading && Time.unscaledTime >= entry.RetryAt
                     && !ArtAssets.ValidationMode && !Online.LocalArtReview && Online.SignedIn)
            {
                // Set before the call so that polls arriving while the request is pending do not
                // start duplicate loads.
                entry.Loading = true;
                // Account and version are captured so the callback can recognise a stale reply.
                string requestedAccount = account;
                long version = entry.Version;
                Online.LoadChar(row.id, full =>
                {
                    // Drops the reply if the component is destroyed, the account changed, the row
                    // version moved on, or the entry was pruned or replaced.
                    if (!this || account != requestedAccount || entry.Version != version || !entries.TryGetValue(row.id, out Entry current) || current != entry) return;
                    entry.Loading = false;
                    // A null reply or one with empty data counts as failure. Because Full then
                    // stays null, Get tries again once RetryAt passes, 10 s later.
                    entry.Failed = full == null || string.IsNullOrEmpty(full.data);
                    entry.RetryAt = Time.unscaledTime + 10f;
                    if (!entry.Failed)
                    {
                        entry.Full = full;
                        entry.Data = full.data;
                        entry.Dirty = entry.ThumbnailDirty = true;
                    }
                });
            }
            return entry;
        }

        /// <summary>
        /// Builds the studio root, camera and lights once; later calls return early while the
        /// studio still exists.
        /// </summary>
        private void EnsureStudio()
        {
            if (studio) return;
            studio = new GameObject("Saved hero selection studio");
            studio.hideFlags = HideFlags.DontSave;
            studio.layer = Layer;
            // Place it far away from the camp scene.
            studio.transform.position = new Vector3(7000f, -5000f, 0f);

            GameObject cameraGo = new GameObject("Hero selection camera") { layer = Layer };
            cameraGo.transform.SetParent(studio.transform, false);
            Camera = cameraGo.AddComponent<Camera>();
            // Kept disabled so it renders only through the explicit Camera.Render call in Render.
            Camera.enabled = false;
            Camera.orthographic = true;
            Camera.nearClipPlane = 0.1f;
            // Frame places the camera 7 units back, so content must lie within 0.1 to 20 units
            // along the view.
            Camera.farClipPlane = 20f;
            Camera.cullingMask = int.MinValue;      // studio layer only
            Camera.clearFlags = CameraClearFlags.SolidColor;
            Camera.backgroundColor = Color.clear;
            Camera.allowMSAA = Camera.useOcclusionCulling = Camera.allowHDR = false;
            UniversalAdditionalCameraData data = Camera.GetUniversalAdditionalCameraData();
            // Shadows, post-processing and the extra color and depth textures are turned off for
            // this capture camera.
            data.renderShadows = data.renderPostProcessing = data.requiresColorTexture = data.requiresDepthTexture = false;
            data.antialiasing = AntialiasingMode.None;

            // A soft warm directional key plus camp-colored point fills light the
            // hero while the camp sun and ambient are restored after each capture.
            GameObject lightGo = new GameObject("Campfire directional key") { layer = Layer };
            lightGo.transform.SetParent(studio.transform, false);
            lightGo.transform.localRotation = Quaternion.LookRotation(new Vector3(0.55f,-0.65f,1f));
            keyLight = lightGo.AddComponent<Light>();
            keyLight.type = LightType.Directional; keyLight.color = new Color(1f,.87f,.69f);
            keyLight.intensity = 1.65f; keyLight.cullingMask = int.MinValue; keyLight.shadows = LightShadows.None;
            // Registered as local so Render does not strip the studio layer from it the way it
            // does for scene directional lights.
            localLights.Add(keyLight);
            AddLight("Moon fill", new Vector3(2.3f,3.6f,-2.2f), new Color(.66f,.78f,1f), 4f);
            AddLight("Camp rim", new Vector3(-1.2f,3.2f,2.4f), new Color(1f,.69f,.31f), 5f);
        }

        /// <summary>
        /// Adds a shadowless point light with a range of 9, lighting only the studio layer.
        /// </summary>
        private void AddLight(string name, Vector3 position, Color color, float intensity)
        {
            GameObject go = new GameObject(name) { layer = Layer };
            go.transform.SetParent(studio.transform, false);
            go.transform.localPosition = position;
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point; light.color = color; light.intensity = intensity; light.range = 9f;
            light.cullingMask = int.MinValue; light.shadows = LightShadows.None;
            localLights.Add(light);
        }

        /// <summary>
        /// Targets get a 24-bit depth buffer, no mips and no MSAA, and are created immediately;
        /// callers must Release and Destroy them.
        /// </summary>
        private RenderTexture MakeTarget(string name, int width, int height)
        {
            RenderTexture texture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
            texture.name = name; texture.filterMode = FilterMode.Bilinear; texture.wrapMode = TextureWrapMode.Clamp;
            texture.useMipMap = false; texture.autoGenerateMips = false; texture.antiAliasing = 1;
            texture.hideFlags = HideFlags.DontSave; texture.Create(); return texture;
        }

        /// <summary>
        /// Replaces the entry's root and model, using Full when it has loaded and otherwise
        /// Summary, then poses hero and pet, measures the pet aura and adds contact shadows.
        /// </summary>
        private void Rebuild(Entry entry)
        {
            // Destroy is deferred to the end of the frame, so the root is deactivated first to
            // keep it out of this frame's captures.
            if (entry.Root) { entry.Root.SetActive(false); Destroy(entry.Root); }
            if (entry.Model != null) entry.Model.Dispose();
            entry.Root = new GameObject("Saved hero " + entry.Summary.id) { layer = Layer };
            entry.Root.transform.SetParent(studio.transform, false);
            entry.Model = SavedHeroPreviewModel.Build(entry.Full ?? entry.Summary, entry.Root.transform, Layer);
            // The hero offset of -0.35 and the pet offset of 0.55 match the x positions of the two
            // contact shadows added below.
            entry.Model.Hero.localPosition = new Vector3(-.35f,0f,0f);
            entry.Model.Hero.localRotation = Quaternion.Euler(0,198f,0);
            entry.Model.Pet.localPosition = new Vector3(.55f,0,-.08f);
            entry.Model.Pet.localRotation = Quaternion.Euler(0,198f,0);
            entry.Model.Pet.localScale *= .62f;
            // The pet's aura ring is flat, so keep its explicit center/radius in
            // the capture composition.
            Transform petAura = entry.Model.Pet.Find("Visual/petAura");
            MeshFilter auraFilter = petAura ? petAura.GetComponent<MeshFilter>() : null;
            entry.HasPetAura = auraFilter && auraFilter.sharedMesh;
            if (entry.HasPetAura)
            {
                Bounds local = auraFilter.sharedMesh.bounds;
                // Takes the larger of the aura's world half-widths in x and z; for example,
                // extents of 1 and 0.8 with lossy scale 0.62 give radius 0.62 and bounds of 1.24 ×
                // 0.04 × 1.24.
                float radius = Mathf.Max(local.extents.x*Mathf.Abs(petAura.lossyScale.x), local.extents.z*Mathf.Abs(petAura.lossyScale.z));
                entry.PetAuraBounds = new Bounds(petAura.TransformPoint(local.center), new Vector3(radius*2,.04f,radius*2));
            }
            AddShadow(entry.Root.transform,new Vector3(-.35f,.008f,0),new Vector3(1.2f,1,.72f));
            AddShadow(entry.Root.transform,new Vector3(.55f,.009f,-.08f),new Vector3(.8f,1,.62f));
            // The model is now current, but the thumbnail must be captured again.
            entry.Dirty = false; entry.ThumbnailDirty = true; Revision++;
        }

        /// <summary>
        /// Adds a flat blob-shadow quad; the texture and material are created on the first call and
        /// shared by every quad afterwards.
        /// </summary>
        private void AddShadow(Transform parent, Vector3 position, Vector3 scale)
        {
            if (!shadowMaterial)
            {
                shadowTexture = new Texture2D(64,64,TextureFormat.RGBA32,false) { name="Camp contact shadow", wrapMode=TextureWrapMode.Clamp };
                Color[] pixels = new Color[64*64];
                for (int y=0;y<64;y++) for (int x=0;x<64;x++)
                {
                    // d is the normalised distance from the texture centre, 0 at the centre and 1
                    // at the edge midpoints. Alpha is (1-d)^1.8 × 0.65, so it is 0.65 at the
                    // centre, about 0.19 at d = 0.5 and 0 at d ≥ 1, including the corners.
                    float d = new Vector2((x-31.5f)/31.5f,(y-31.5f)/31.5f).magnitude;
                    pixels[y*64+x] = new Color(.015f,.02f,.027f,Mathf.Pow(Mathf.Clamp01(1f-d),1.8f)*.65f);
                }
                // Uploads without mips and marks the texture non-readable, which releases its
                // CPU-side copy.
                shadowTexture.SetPixels(pixels); shadowTexture.Apply(false,true);
                shadowMaterial = new Material(Shader.Find("Universal Render Pipeline/Unlit")) { name="Camp shadow", hideFlags=HideFlags.DontSave };
                shadowMaterial.SetTexture("_BaseMap",shadowTexture); shadowMaterial.SetColor("_BaseColor",Color.white);
                // These properties, together with the keyword and render queue below, make URP
                // Unlit draw as an alpha-blended transparent surface without depth writes.
                shadowMaterial.SetFloat("_Surface",1f); shadowMaterial.SetFloat("_Blend",0f); shadowMaterial.SetFloat("_SrcBlend",(float)BlendMode.SrcAlpha); shadowMaterial.SetFloat("_DstBlend",(float)BlendMode.OneMinusSrcAlpha); shadowMaterial.SetFloat("_ZWrite",0f);
                shadowMaterial.EnableKeyword("_SURFACE_TYPE_TRANSPARENT"); shadowMaterial.renderQueue=(int)RenderQueue.Transparent;
            }
            GameObject shadow = Art.Quad("Contact shadow");
            shadow.layer = Layer; shadow.transform.SetParent(parent,false);
            // A 90° rotation about X lays the quad flat, so its local Y now runs along the
            // ground's Z and receives scale.z.
            shadow.transform.localPosition = position; shadow.transform.localRotation = Quaternion.Euler(90f,0,0);
            shadow.transform.localScale = new Vector3(scale.x,scale.z,1f);
            shadow.GetComponent<MeshRenderer>().sharedMaterial = shadowMaterial;
        }

        private void LateUpdate()
        {
            // With no request in the last 0.25 s, the studio is hidden and nothing is captured.
            if (!Visible)
            {
                if (studio) studio.SetActive(false);
                return;
            }
            EnsureStudio(); studio.SetActive(true);
            if (Time.unscaledTime < nextRender) return;
            // Pruning runs first so that characters no longer listed are not rebuilt.
            PruneEntries();
            foreach (Entry entry in entries.Values)
            {
                if ((entry.Dirty || entry.Model == null)) Rebuild(entry);
                // Every root is left inactive, so each capture includes only the entry it
                // activates.
                entry.Root.SetActive(false);
            }
            // Thumbnails show the hero alone and centred with the pet hidden; the pose is restored
            // afterwards for the large view.
            foreach (Entry entry in entries.Values) if (entry.ThumbnailDirty)
            {
                entry.Root.SetActive(true);
                entry.Model.Hero.localPosition = Vector3.zero;
                entry.Model.Pet.gameObject.SetActive(false);
                // Allocated once per entry at a fixed 120×152 and reused on later captures.
                if (!entry.Thumbnail) entry.Thumbnail = MakeTarget("Saved hero thumbnail " + entry.Summary.id, 120, 152);
                Frame(entry, entry.Thumbnail, true); Render();
                entry.Model.Hero.localPosition = new Vector3(-.35f,0f,0f);
                entry.Model.Pet.gameObject.SetActive(true);
                entry.Root.SetActive(false);
                entry.ThumbnailDirty = false;
            }
            if (selected != null && selected.Model != null)
            {
                // The viewport is clamped to 512–1200 wide and 512–1080 high; for example, a
                // 300×2000 request gives a 512×1080 target.
                int height = Mathf.Clamp(Mathf.CeilToInt(viewport.height), 512, 1080);
                int width = Mathf.Clamp(Mathf.CeilToInt(viewport.width), 512, 1200);
                if (!Target || Target.width != width || Target.height != height)
                {
                    if (Target) { Target.Release(); Destroy(Target); }
                    Target = MakeTarget("Campfire equipped hero and Pip", width, height);
                }
                selected.Root.SetActive(true);
                // Only the large view is ticked with unscaled time; thumbnails are captured
                // without a Tick.
                selected.Model.Tick(Time.unscaledTime);
                Frame(selected, Target, false);
                // Setting rendered lets Request start returning Target for this entry.
                Render(); RenderCount++; rendered = selected;
                selected.Root.SetActive(false);
            }
            // Limits captures to about 30 per second regardless of frame rate.
            nextRender = Time.unscaledTime + 1f / 30f;
        }

        /// <summary>
        /// Fits the orthographic camera around the bounds, projected into a view tilted 7° down,
        /// then positions and aims it.
        /// </summary>
        private void Frame(Entry entry, RenderTexture target, bool thumbnail)
        {
            Bounds heroBounds = entry.Model.RestHeroBounds;
            // Ensures the frame covers at least 2 units of height above the studio origin.
            float requiredSize = Mathf.Max(2f, heroBounds.max.y - studio.transform.position.y);
            Quaternion viewRotation = Quaternion.Euler(7f,0f,0f);
            Quaternion inverse = Quaternion.Inverse(viewRotation);
            Vector2 viewMin = new Vector2(float.PositiveInfinity,float.PositiveInfinity), viewMax = new Vector2(float.NegativeInfinity,float.NegativeInfinity);
            ProjectBounds(heroBounds,inverse,ref viewMin,ref viewMax);
            // The hero-only extents are saved before the pet is added, so the large view can
            // anchor on the hero.
            Vector2 heroMin=viewMin, heroMax=viewMax;
            if (!thumbnail) ProjectBounds(entry.Model.RestPetBounds,inverse,ref viewMin,ref viewMax);
            if (!thumbnail && entry.HasPetAura) ProjectBounds(entry.PetAuraBounds,inverse,ref viewMin,ref viewMax);
            // The half-height is the larger of 53% of the required height and 52% of the projected
            // height, which leaves a small margin.
            float requiredHalf = Mathf.Max(requiredSize*.53f,(viewMax.y-viewMin.y)*.52f);
            float aspect = (float)target.width/target.height;
            // The projected width divided by aspect gives the height needed to fit horizontally;
            // with aspect 512/1080 and width 1.5, that is about 1.5 / 0.474 × 0.52 ≈ 1.65.
            requiredHalf = Mathf.Max(requiredHalf,(viewMax.x-viewMin.x)/aspect*.52f);
            Camera.orthographicSize = requiredHalf; Camera.aspect = aspect; Camera.targetTexture = target;
            float desiredX = (heroMin.x+heroMax.x)*.5f + requiredHalf*aspect*.03f;
            // The large view centres slightly right of the hero, clamped so the combined bounds
            // stay within 97% of the half-width on each side; thumbnails are centred on their
            // bounds.
            float viewX = thumbnail ? (viewMin.x+viewMax.x)*.5f : Mathf.Clamp(desiredX,viewMax.x-requiredHalf*aspect*.97f,viewMin.x+requiredHalf*aspect*.97f);
            // The view centre sits at heroMin.y + 0.96h, so the bottom edge lies at heroMin.y −
            // 0.04h and the feet sit 4% of the half-height above it.
            float viewY = thumbnail ? (viewMin.y+viewMax.y)*.5f : heroMin.y + requiredHalf*.96f;
            Vector3 center = studio.transform.position + viewRotation*new Vector3(viewX,viewY,0);
            Camera.transform.rotation = viewRotation;
            // Puts the camera 7 units back along its view, well inside the 20-unit far plane.
            Camera.transform.position = center - viewRotation*Vector3.forward*7f;
        }

        /// <summary>
        /// Grows the min/max by every corner projected into view space, discarding depth.
        /// </summary>
        private void ProjectBounds(Bounds bounds, Quaternion inverse, ref Vector2 minimum, ref Vector2 maximum)
        {
            for (int i=0;i<8;i++)
            {
                // Bits 0, 1 and 2 of i pick the sign for x, y and z; for example, i = 5 gives the
                // corner (+x, −y, +z).
                Vector3 corner = bounds.center + Vector3.Scale(bounds.extents,new Vector3((i&1)==0?-1:1,(i&2)==0?-1:1,(i&4)==0?-1:1));
                Vector3 camera = inverse*(corner - studio.transform.position);
                minimum = Vector2.Min(minimum,camera); maximum = Vector2.Max(maximum,camera);
            }
        }

        /// <summary>
        /// Swaps in studio lighting, removes the studio layer from scene directional lights and
        /// renders; the finally block restores every change even if the render throws.
        /// </summary>
        private void Render()
        {
            var ambientMode=RenderSettings.ambientMode; Color ambient=RenderSettings.ambientLight; SphericalHarmonicsL2 probe=RenderSettings.ambientProbe; Light sun=RenderSettings.sun;
            excludedLights.Clear(); excludedMasks.Clear();
            // Scene lights are looked up again on every capture, so lights added since the last
            // one are also excluded.
            Light[] sceneLights=FindObjectsByType<Light>();
            foreach (Light light in sceneLights)
                if (!localLights.Contains(light) && light.type == LightType.Directional && (light.cullingMask & (1 << Layer)) != 0)
                {
                    excludedLights.Add(light); excludedMasks.Add(light.cullingMask);
                    light.cullingMask &= ~(1 << Layer);
                }
            try
            {
                RenderSettings.sun = keyLight;
                RenderSettings.ambientMode=AmbientMode.Flat;
                RenderSettings.ambientLight=new Color(.37f,.40f,.49f);
                // A flat probe is built from the same color so that probe-lit shaders match the
                // flat ambient.
                SphericalHarmonicsL2 local=new SphericalHarmonicsL2();
                local.AddAmbientLight(RenderSettings.ambientLight);
                RenderSettings.ambientProbe=local;
                Camera.Render();
            }
            finally
            {
                RenderSettings.ambientMode=ambientMode; RenderSettings.ambientLight=ambient; RenderSettings.ambientProbe=probe; RenderSettings.sun=sun;
                // Lights destroyed in the meantime are skipped.
                for (int i=0;i<excludedLights.Count;i++) if (excludedLights[i]) excludedLights[i].cullingMask=excludedMasks[i];
            }
        }

        /// <summary>
        /// Collected ids are removed after the loop, because the dictionary cannot be changed while
        /// it is being enumerated.
        /// </summary>
        private readonly List<int> removedEntries=new List<int>();
        private void PruneEntries()
        {
            if (Online.Chars == null) return; // Preserve first-frame mannequins before the list loads.
            removedEntries.Clear();
            foreach (KeyValuePair<int,Entry> pair in entries)
            {
                bool exists = false;
                // Linear scan of the current list for each cached entry.
                foreach (Online.CharRow row in Online.Chars) if (row != null && row.id == pair.Key) { exists = true; break; }
                if (!exists) removedEntries.Add(pair.Key);
            }
            foreach (int id in removedEntries)
            {
                Entry entry=entries[id];
                // Clears these references so that Request and LateUpdate never touch a released
                // entry.
                if (selected==entry) selected=null;
                if (rendered==entry) rendered=null;
                Release(entry); entries.Remove(id);
            }
        }

        /// <summary>
        /// Frees an entry's model, root and thumbnail; removing it from the dictionary is left to
        /// the caller.
        /// </summary>
        private void Release(Entry entry)
        {
            if (entry.Model != null) entry.Model.Dispose();
            if (entry.Root) Destroy(entry.Root);
            if (entry.Thumbnail) { entry.Thumbnail.Release(); Destroy(entry.Thumbnail); }
        }

        /// <summary>
        /// Releases every entry and clears both references, used on account change and on destroy.
        /// </summary>
        private void ClearEntries()
        {
            foreach (Entry entry in entries.Values) Release(entry);
            entries.Clear(); selected = rendered = null;
        }

        private void OnDestroy()
        {
            ClearEntries();
            // Detaches the camera before its target texture is destroyed.
            if (Camera) Camera.targetTexture=null;
            if (Target) { Target.Release(); Destroy(Target); }
            if (studio) Destroy(studio);
            if (shadowMaterial) Destroy(shadowMaterial);
            if (shadowTexture) Destroy(shadowTexture);
        }
    }
}
