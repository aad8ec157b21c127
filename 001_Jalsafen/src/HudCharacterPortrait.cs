/*
 * Renders a live portrait of a player's character into a 256×256 render texture for the HUD. Each
 * frame the HUD calls Request, which keeps the portrait wanted for 0.2 s. LateUpdate then lazily
 * builds a hidden studio on layer 31 and copies the player's visual hierarchy into it as a
 * mesh-only proxy. It poses the proxy, frames the head with an orthographic camera and renders at
 * a capped rate. The proxy is rebuilt when the player, the visual or the pose changes, and the
 * studio is deactivated once requests stop.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.Rendering;

namespace Jalsafen
{
	[DefaultExecutionOrder(200)]
	public sealed class HudCharacterPortrait : MonoBehaviour
	{
		public const int PortraitLayer = 31;
		Player owner;
		Player builtOwner;
		string pose;
		string builtPose;
		GameObject studio;
		Transform proxyHead;
		Transform proxyTorso;
		Vector3 torsoRest;
		/// <summary>
		/// Maps each copied source transform to its proxy. CopyGraphics fills it, and Rebuild uses
		/// it to find the proxy copies of rig bones.
		/// </summary>
		readonly Dictionary<Transform, Transform> copied = new Dictionary<Transform, Transform>(256);
		/// <summary>
		/// A nextRender of 0 forces a render on the next LateUpdate; infinity stops further renders
		/// until something resets it.
		/// </summary>
		float visibleUntil, nextRender;
		bool reducedMotion;
		public Transform SourceVisual { get; private set; }
		public Transform ProxyRoot { get; private set; }
		public Camera Camera { get; private set; }
		public RenderTexture Target { get; private set; }
		public int Revision { get; private set; }
		public int RenderCount { get; private set; }
		public Rect LastHudRect { get; private set; }
		/// <summary>
		/// Changing the setting clears nextRender so the next frame redraws, either settling to the
		/// still pose or resuming motion.
		/// </summary>
		public bool ReducedMotion { get => reducedMotion; set { if (reducedMotion != value) { reducedMotion = value; nextRender = 0f; } } }

		public Texture Request(Player player, Rect screenRect, string poseId = null)
		{
			// A new player, or a portrait whose requests had lapsed, gets a fresh render at once
			// instead of showing a stale image.
			if (owner != player || Time.unscaledTime > visibleUntil) nextRender = 0f;
			owner = player;
			pose = poseId;
			LastHudRect = screenRect;
			visibleUntil = Time.unscaledTime + 0.2f;
			// Target stays null until the first LateUpdate that wants a portrait has built the
			// studio.
			return Target;
		}

		void EnsureStudio()
		{
			if (studio) return;
			studio = new GameObject("HUD portrait studio") { hideFlags = HideFlags.DontSave };
			studio.transform.position = new Vector3(5000f, -5000f, 0f);
			studio.layer = PortraitLayer;
			GameObject cam = new GameObject("Portrait camera") { layer = PortraitLayer };
			cam.transform.SetParent(studio.transform, false);
			Camera = cam.AddComponent<Camera>();
			// The camera is disabled so it renders only through the explicit Camera.Render call in
			// LateUpdate.
			Camera.enabled = false;
			Camera.orthographic = true;
			Camera.nearClipPlane = .1f;
			Camera.farClipPlane = 15f;
			// Layers are not inherited, so the studio, the camera, the lights and each proxy
			// object are set to PortraitLayer one by one. This keeps the camera and lights limited
			// to the proxy.
			Camera.cullingMask = 1 << PortraitLayer;
			Camera.clearFlags = CameraClearFlags.SolidColor;
			// The zero alpha makes the background transparent wherever the proxy does not cover
			// it.
			Camera.backgroundColor = new Color(.03f, .025f, .05f, 0f);
			Camera.allowHDR = false;
			Camera.allowMSAA = false;
			Camera.useOcclusionCulling = false;
			UniversalAdditionalCameraData cameraData = Camera.GetUniversalAdditionalCameraData();
			cameraData.renderPostProcessing = false;
			cameraData.renderShadows = false;
			cameraData.requiresDepthTexture = false;
			cameraData.requiresColorTexture = false;
			cameraData.antialiasing = AntialiasingMode.None;
			Target = new RenderTexture(256, 256, 16, RenderTextureFormat.ARGB32)
			{
				name = "Live hero portrait 256",
				filterMode = FilterMode.Bilinear,
				wrapMode = TextureWrapMode.Clamp,
				antiAliasing = 1,
				useMipMap = false,
				autoGenerateMips = false,
				hideFlags = HideFlags.DontSave
			};
			Target.Create();
			Camera.targetTexture = Target;
			AddLight("Portrait key", new Vector3(-2f, 3.5f, -3f), new Color(1f, .91f, .77f), 4f);
			AddLight("Portrait fill", new Vector3(2f, 2f, -2f), new Color(.65f, .79f, 1f), 2f);
		}
		void AddLight(string name, Vector3 position, Color color, float intensity)
		{
			GameObject go = new GameObject(name) { layer = PortraitLayer };
			go.transform.SetParent(studio.transform, false);
			go.transform.localPosition = position;
			Light light = go.AddComponent<Light>();
			light.type = LightType.Point;
			light.color = color;
			light.intensity = intensity;
			light.range = 12f;
			light.cullingMask = 1 << PortraitLayer;
			light.shadows = LightShadows.None;
		}
		Transform CopyGraphics(Transform source, Transform parent)
		{
			GameObject go = new GameObject(source.name) { layer = PortraitLayer };
			Transform t = go.transform;
			t.SetParent(parent, false);
			t.localPosition = source.localPosition;
			t.localRotation = source.localRotation;
			t.localScale = source.localScale;
			// Every copied transform is recorded here, including ones without meshes, so bone
			// lookups in Rebuild succeed.
			copied[source] = t;
			MeshFilter meshFilter = source.GetComponent<MeshFilter>();
			MeshRenderer meshRenderer = source.GetComponent<MeshRenderer>();
			// Only meshes with an enabled renderer that is not forced off get drawn. Their mesh
			// and materials are shared rather than duplicated, and shadows and probes are turned
			// off.
			if (meshFilter && meshFilter.sharedMesh && meshRenderer && meshRenderer.enabled && !meshRenderer.forceRenderingOff)
			{
				MeshFilter target = go.AddComponent<MeshFilter>();
				target.sharedMesh = meshFilter.sharedMesh;
				MeshRenderer renderer = go.AddComponent<MeshRenderer>();
				renderer.sharedMaterials = meshRenderer.sharedMaterials;
				renderer.shadowCastingMode = ShadowCastingMode.Off;
				renderer.receiveShadows = false;
				renderer.lightProbeUsage = LightProbeUsage.Off;
				renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
				// The property block is copied so per-renderer overrides, such as tints, match the
				// source.
				if (meshRenderer.HasPropertyBlock())
				{
					MaterialPropertyBlock block = new MaterialPropertyBlock();
					meshRenderer.GetPropertyBlock(block);
					renderer.SetPropertyBlock(block);
				}
			}
			foreach (Transform child in source)
				if (child.gameObject.activeSelf) CopyGraphics(child, t);
			return t;
		}
		void Rebuild()
		{
			EnsureStudio();
			if (ProxyRoot)
			{
				// Destroy is deferred to the end of the frame, so the old proxy is hidden first;
				// otherwise it would render alongside the new one.
				ProxyRoot.gameObject.SetActive(false);
				Destroy(ProxyRoot.gameObject);
			}
			copied.Clear();
			builtOwner = owner;
			builtPose = pose;
			SourceVisual = owner.visual;
			ProxyRoot = CopyGraphics(SourceVisual, studio.transform);
			ProxyRoot.localPosition = Vector3.zero;
			ProxyRoot.localRotation = Quaternion.Euler(0f, 198f, 0f);
			proxyHead = null; proxyTorso = null;
			if (owner.rig)
			{
				// The proxy copies the source's local pose at copy time. The rig root and bones
				// are reset here to a neutral pose so the portrait does not freeze mid-animation.
				if (copied.TryGetValue(owner.rig.transform, out Transform proxyRig)) { proxyRig.localPosition = Vector3.zero; proxyRig.localRotation = Quaternion.identity; proxyRig.localScale = Vector3.one; }
				if (owner.rig.hips && copied.TryGetValue(owner.rig.hips, out Transform proxyHips)) proxyHips.localRotation = Quaternion.identity;
				if (owner.rig.head) copied.TryGetValue(owner.rig.head, out proxyHead);
				if (owner.rig.torso) copied.TryGetValue(owner.rig.torso, out proxyTorso);
				if (proxyHead) proxyHead.localRotation = Quaternion.identity;
				if (proxyTorso) { proxyTorso.localRotation = Quaternion.identity; torsoRest = proxyTorso.localPosition; }
				if (owner.rig.armL && copied.TryGetValue(owner.rig.armL, out Transform proxyArmL)) proxyArmL.localRotation = Quaternion.Euler(0f, 0f, -8f);
				// Taoist characters get the right arm raised to 20° instead of 8°.
				if (owner.rig.armR && copied.TryGetValue(owner.rig.armR, out Transform proxyArmR)) proxyArmR.localRotation = Quaternion.Euler(0f, 0f, owner.cls == PlayerClass.Taoist ? 20f : 8f);
				if (owner.rig.cape && copied.TryGetValue(owner.rig.cape, out Transform proxyCape)) proxyCape.localRotation = Quaternion.identity;
				// Two pose ids override the default 198° yaw and the torso tilt; any other id
				// keeps the neutral pose.
				if (pose == "premium:10")
				{
					ProxyRoot.localRotation = Quaternion.Euler(0f, 170f, 0f);
					if (proxyTorso) proxyTorso.localRotation = Quaternion.Euler(3f, -9f, 0f);
				}
				else if (pose == "premium:18")
				{
					ProxyRoot.localRotation = Quaternion.Euler(0f, 205f, 0f);
					if (proxyTorso) proxyTorso.localRotation = Quaternion.Euler(2f, 4f, -4f);
					if (owner.rig.armL && copied.TryGetValue(owner.rig.armL, out Transform proxyArm)) proxyArm.localRotation = Quaternion.Euler(-40f, -23f, 44f);
				}
			}
			FrameBust();
			// Revision lets readers detect that the proxy was replaced, and clearing nextRender
			// makes the new proxy render this frame.
			Revision++; nextRender = 0f;
		}
		void FrameBust()
		{
			// Bounds are gathered in camera-aligned space: positions are taken relative to the
			// studio and undone by the camera's 8° downward tilt.
			Quaternion lookRot = Quaternion.Euler(8f, 0f, 0f), inv = Quaternion.Inverse(lookRot);
			Vector3 studioOrigin = studio.transform.position;
			// The fallback is a 0.8 box at head height. It is used when there is no head bone or
			// no enabled renderer under it.
			Bounds bounds = new Bounds(inv * (ProxyRoot.position + Vector3.up * 1.6f - studioOrigin), Vector3.one * .8f);
			bool initialized = true;
			if (proxyHead)
				foreach (MeshRenderer r in proxyHead.GetComponentsInChildren<MeshRenderer>())
					if (r.enabled)
					{
						Bounds b = r.bounds;
						for (int k = 0; k < 8; k++)
						{
							// The k bits pick each of the eight corners of the renderer's
							// world-space box.
							Vector3 p = b.center + Vector3.Scale(b.extents, new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1));
							p = inv * (p - studioOrigin);
							if (initialized) { bounds = new Bounds(p, Vector3.zero); initialized = false; }
							else bounds.Encapsulate(p);
						}
					}
			// Worked example: a head 0.4 tall gives a margin of 0.176, clamped to 0.22. The span
			// is 0.4 + 0.055 + 0.22 = 0.675, raised to 0.9, so halfHeight is 0.45, unless the
			// width times 0.54 is larger.
			float bottomMargin = Mathf.Clamp(bounds.size.y * .44f, .22f, .3f);
			float top = bounds.max.y + .055f, bottom = bounds.min.y - bottomMargin;
			float halfHeight = Mathf.Max(Mathf.Max(.9f, top - bottom) * .5f, bounds.size.x * .54f);
			// Centring at top minus halfHeight pins the frame's top edge just above the head, so
			// any extra height goes below, toward the shoulders.
			Vector3 center = studioOrigin + lookRot * new Vector3(bounds.center.x, top - halfHeight, bounds.center.z);
			Camera.orthographicSize = halfHeight;
			Camera.aspect = 1f;
			Camera.transform.rotation = lookRot;
			// The camera sits 6 units back along its view direction, well inside the 15-unit far
			// clip.
			Camera.transform.position = center - lookRot * Vector3.forward * 6f;
		}
		void LateUpdate()
		{
			bool want = owner && owner.visual && Time.unscaledTime <= visibleUntil && Hud.I && Hud.I.isActiveAndEnabled;
			// When nothing wants the portrait, the studio is hidden but kept, so a later request
			// does not rebuild it.
			if (!want) { if (studio && studio.activeSelf) studio.SetActive(false); return; }
			EnsureStudio();
			if (!studio.activeSelf) { studio.SetActive(true); nextRender = 0f; }
			// The !ProxyRoot check also rebuilds if the proxy was destroyed from elsewhere.
			if (SourceVisual != owner.visual || builtOwner != owner || builtPose != pose || !ProxyRoot) Rebuild();
			if (Time.unscaledTime < nextRender) return;
			float now = Time.unscaledTime;
			// The slight head sway and the torso bob run only without reduced motion; with reduced
			// motion the proxy stays in its rest pose.
			if (proxyHead) proxyHead.localRotation = reducedMotion ? Quaternion.identity : Quaternion.Euler(Mathf.Sin(now * .7f) * 1.2f, Mathf.Sin(now * .43f) * 3.5f, 0f);
			if (proxyTorso) proxyTorso.localPosition = torsoRest + (reducedMotion ? Vector3.zero : Vector3.up * (Mathf.Sin(now * 1.8f) * .012f));
			Camera.Render(); RenderCount++;
			// The frame rate is capped at 12 fps with touch controls and 24 fps otherwise; for
			// example, at 24 fps the next render comes about 41.7 ms later. With reduced motion,
			// renders happen only after a rebuild, a reactivation or a player change.
			nextRender = reducedMotion ? float.PositiveInfinity : now + 1f / (TouchControls.Active ? 12f : 24f);
		}
		/// <summary>
		/// Setting visibleUntil to -1 keeps the portrait hidden after re-enabling until Request is
		/// called again.
		/// </summary>
		void OnDisable() { visibleUntil = -1f; if (studio) studio.SetActive(false); }
		void OnDestroy()
		{
			// The camera is detached before its texture is released; destroying the studio also
			// removes the camera, the lights and the proxy.
			if (Camera) Camera.targetTexture = null;
			if (Target) { Target.Release(); Destroy(Target); }
			if (studio) Destroy(studio);
			copied.Clear();
		}
	}
}
