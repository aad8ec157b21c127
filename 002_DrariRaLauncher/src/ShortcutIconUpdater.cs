using System;
using System.Drawing;
using System.IO;

namespace DrariRa.Launcher {
	/// <summary>
	/// Keeps the icon file that the DrariRa shortcuts show in step with the release that was
	/// started: once the game runs, it is the icon of that release's DrariRa.exe.
	/// </summary>
	public static class ShortcutIconUpdater {
		/// <summary>
		/// sourceRoot is the folder of the running launcher, which is the current release's own
		/// folder whenever the game was started. Its catalog is verified, and must be the current
		/// release in the cache's state, before the icon of its DrariRa.exe is written to iconPath
		/// (by default DrariRa.ico in the cache). Nothing is written when the icon is unchanged.
		/// </summary>
		public static void Refresh(string cacheRoot, string sourceRoot, ISignature verifier, string iconPath) {
			var release = Catalog.Read(Policy.ReadBounded(Policy.Under(sourceRoot, "build-info.json"), 262144), verifier);
			release.VerifyDirectory(sourceRoot);
			var state = State.Read(Policy.ReadBounded(Path.Combine(cacheRoot, "state.json"), 4096));
			Policy.Require(state.Current == release.Id, "The running release is not the current one.");
			byte[] icon;
			using (var extracted = Icon.ExtractAssociatedIcon(Policy.Under(release.Root, "DrariRa.exe")))
			using (var memory = new MemoryStream()) {
				extracted.Save(memory);
				icon = memory.ToArray();
			}
			string target = iconPath ?? Path.Combine(cacheRoot, "DrariRa.ico");
			Policy.NoReparse(target);
			if (File.Exists(target) && Policy.Sha(File.ReadAllBytes(target)) == Policy.Sha(icon)) {
				return;
			}
			string temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
			File.WriteAllBytes(temp, icon);
			if (File.Exists(target)) {
				File.Replace(temp, target, null);
			} else {
				File.Move(temp, target);
			}
		}
	}
}
