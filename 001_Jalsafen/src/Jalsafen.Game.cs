/*
 * Draws an activities shortcut icon in immediate-mode GUI, optionally overlaid with a pulsing red
 * badge for a pending reward. The icon is loaded from Resources and the badge is built in code;
 * both are cached in static fields that Reset clears.
 */
using UnityEngine;

namespace Jalsafen
{
	public static class ActivitiesShortcutArt
	{
		const string Resource = "JalsafenArt/Activities/activities-shortcut-reward";
		static Texture2D icon, notification;
		/// <summary>
		/// Set even when loading returns null, so a missing resource is not reloaded on every draw.
		/// </summary>
		static bool resolved;
		public static Texture2D Texture
		{
			get
			{
				if(!resolved)
				{
					icon = Resources.Load<Texture2D>(Resource);
					resolved = true;
				}
				return icon;
			}
		}
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void Reset()
		{
			// The generated badge is destroyed, not just dropped, because HideAndDontSave keeps it
			// alive otherwise.
			if(notification)
			{
				if(Application.isPlaying)
				{
					UnityEngine.Object.Destroy(notification);
				}
				else
				{
					UnityEngine.Object.DestroyImmediate(notification);
				}
			}
			icon = null;
			notification = null;
			resolved = false;
		}
		static Texture2D Notification()
		{
			if(notification)
			{
				return notification;
			}
			const int W = 64;
			Color32[] p = new Color32[W * W];
			Vector2 center = new Vector2(53.5f, 10.5f);
			for(int y = 0; y < W; y++)
			{
				for(int x = 0; x < W; x++)
				{
					float distance = (x - center.x) * (x - center.x) + (y - center.y) * (y - center.y);
					// Dark disc of radius 9 (81 = 9²), then a red core of radius 6.5 (42.25) over
					// it; rows are flipped because texture rows start at the bottom, so the badge
					// sits near the top-right.
					if(distance <= 81f)
					{
						p[(W - y - 1) * W + x] = new Color32(7, 11, 19, 255);
					}
					if(distance <= 42.25f)
					{
						p[(W - y - 1) * W + x] = new Color32(255, 16, 24, 255);
					}
				}
			}
			notification = new Texture2D(W, W, TextureFormat.RGBA32, false, false)
			{
				name = "Activities / pending reward",
				filterMode = FilterMode.Point,
				wrapMode = TextureWrapMode.Clamp,
				hideFlags = HideFlags.HideAndDontSave,
				anisoLevel = 0
			};
			notification.SetPixels32(p);
			notification.Apply(false, true);
			return notification;
		}
		public static float NotificationOpacity(float unscaledTime)
		{
			// Example: at 0.8 s the phase is 0.5 and the cosine is -1, giving 0.64; at 0 s or 1.6
			// s it is 1.
			float phase = Mathf.Repeat(unscaledTime, 1.6f) / 1.6f;
			return 0.64f + 0.36f * (0.5f + 0.5f * Mathf.Cos(phase * Mathf.PI * 2f));
		}
		public static void Draw(Rect r, bool over, bool pending)
		{
			if(Event.current.type != EventType.Repaint || !Texture)
			{
				return;
			}
			Color prior = GUI.color;
			GUI.color = over ? new Color(1.08f, 1.06f, 1.12f, 1f) : Color.white;
			GUI.DrawTexture(r, Texture, ScaleMode.ScaleToFit, true);
			if(pending)
			{
				GUI.color = new Color(1f, 1f, 1f, NotificationOpacity(Time.unscaledTime));
				GUI.DrawTexture(r, Notification());
			}
			GUI.color = prior;
		}
	}
}
