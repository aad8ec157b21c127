/*
 * Times the HUD's overlay effects: flashes, speed lines, a text cut-in and a quiet dip. Callers
 * start an effect with a duration and colour, and the HUD polls the read-only properties each
 * frame to get each effect's current strength. All timing uses Time.unscaledTime, so effects keep
 * playing while game time is paused or scaled. Flashes share four slots and are also capped per
 * one-second window.
 */
using UnityEngine;
namespace Jalsafen
{
// Stateless statics the HUD reads each frame.
public static class HudAwakenedFx
{
	struct Flash { public float at, dur; public Color c; }
	/// <summary>
	/// A slot can be reused once the current time has passed its start plus its duration; a delayed
	/// flash holds its slot until it ends.
	/// </summary>
	static readonly Flash[] flashes = new Flash[4];
	static float linesUntil, linesStart; static Color linesC;
	static string cutText; static float cutStart = -9f, cutDur; static Color cutC;
	static float quietUntil, quietStart;

	public static bool ReduceFlashes
	{ get { try { return PlayerPrefs.GetInt("ps_reduce_flash", 0) == 1; } catch { return false; } } }
	/// <summary>
	/// lastFlash marks the start of the current one-second counting window, and flashesThisSecond
	/// counts the calls made inside it.
	/// </summary>
	static float lastFlash = -9f; static int flashesThisSecond;  // cap ~3/s rolling

	public static void ImpactFrame(float dur, Color c, float delay = 0f)
	{
		float now = Time.unscaledTime;
		if (now - lastFlash > 1f) { flashesThisSecond = 0; lastFlash = now; }
		// The fourth call in a window and every call after it are dropped; the count also rises
		// when no slot turns out to be free.
		if (++flashesThisSecond > 3) return;
		// If every slot is still pending or playing, the new flash is dropped.
		for (int i = 0; i < flashes.Length; i++) if (Time.unscaledTime > flashes[i].at + flashes[i].dur)
		{ flashes[i] = new Flash { at = now + delay, dur = dur, c = c }; return; }
	}
	public static void SpeedLines(float dur, Color c)
	{ linesStart = Time.unscaledTime; linesUntil = linesStart + dur; linesC = c; }
	public static void CutIn(string text, Color c, float dur)
	{ cutText = text; cutC = c; cutStart = Time.unscaledTime; cutDur = Mathf.Max(0.3f, dur); }
	public static void Quiet(float dur) { quietStart = Time.unscaledTime; quietUntil = quietStart + dur; }

	/// <summary>
	/// Fades linearly from 1 to 0; for example, with a duration of 0.5 s, 0.25 s in gives k = 0.5.
	/// </summary>
	public static float LinesK { get { float t = Time.unscaledTime, k = t >= linesUntil ? 0f : 1f - (t - linesStart) / Mathf.Max(0.01f, linesUntil - linesStart); return k; } } // 0..1 peak→ended
	public static bool CutActive => Time.unscaledTime < cutStart + cutDur;
	public static float CutT => Time.unscaledTime - cutStart;
	public static float CutDur => cutDur;
	public static string CutText => cutText;
	public static Color CutColor => cutC;
	/// <summary>
	/// Ramps from 0 to 1 over the first 0.12 s, holds at 1, then drops straight to 0 when the quiet
	/// ends.
	/// </summary>
	public static float QuietK { get { float t = Time.unscaledTime; if (t >= quietUntil) return 0f; return Mathf.Clamp01((t - quietStart) / 0.12f); } } // attack-then-hold

	// Current flash overlay, if any, with its strength k.
	public static bool FlashNow(out Color c, out float k)
	{
		float t = Time.unscaledTime;
		// The first matching slot wins. k fades only from 1 to 0.7, so halfway through gives 0.85.
		for (int i = 0; i < flashes.Length; i++) if (t >= flashes[i].at && t <= flashes[i].at + flashes[i].dur)
		{ c = flashes[i].c; k = 1f - (t - flashes[i].at) / Mathf.Max(0.001f, flashes[i].dur) * 0.3f; return true; }
		c = Color.clear; k = 0f; return false;
	}
}
}
