using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace DrariRa.Launcher {
	/// <summary>
	/// The signed build-info.json of a release folder, in the same envelope as the update manifest
	/// (see Update). Its payload is {"schema":1,"sequence":N,"launcherVersion":N,"files":[{"path":
	/// "DrariRa.exe","bytes":N,"sha256":"&lt;hex&gt;"},…]}; Sha256 is the hash of the whole file.
	/// </summary>
	public sealed class Catalog {
		public sealed class Entry {
			public string Path;
			public long Bytes;
			public string Sha256;
		}

		public long Sequence { get; private set; }
		public long LauncherVersion { get; private set; }
		public string Sha256 { get; private set; }
		public IList<Entry> Files { get; private set; }
		/// <summary>
		/// The folder that VerifyDirectory last checked, as a full path.
		/// </summary>
		public string Root { get; set; }

		public string Id {
			get { return Sequence.ToString(CultureInfo.InvariantCulture) + "-" + Sha256.Substring(0, 16); }
		}

		/// <summary>
		/// Listed paths are relative, unique ignoring case, never build-info.json itself, at most
		/// Policy.MaxFiles, and add up to at most Policy.MaxUnpacked bytes.
		/// </summary>
		public static Catalog Read(byte[] bytes, ISignature signature) {
			var root = Json.Object(Json.Parse(Update.Payload(bytes, signature)), "schema", "sequence", "launcherVersion", "files");
			var catalog = new Catalog { Sequence = Json.Number(root, "sequence"), LauncherVersion = Json.Number(root, "launcherVersion"), Sha256 = Policy.Sha(bytes), Files = new List<Entry>() };
			Policy.Require(Json.Number(root, "schema") == 1 && catalog.Sequence >= 1 && catalog.Sequence <= 9999999999999999L, "Release catalog invalid.");
			var files = root["files"] as List<object>;
			Policy.Require(files != null && files.Count >= 1 && files.Count <= Policy.MaxFiles, "Release file list invalid.");
			var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "build-info.json" };
			long total = 0;
			foreach (object value in files) {
				var file = Json.Object(value, "path", "bytes", "sha256");
				var entry = new Entry { Path = Policy.RelativePath(Json.Text(file, "path")), Bytes = Json.Number(file, "bytes"), Sha256 = Json.Text(file, "sha256") };
				Policy.Require(names.Add(entry.Path) && entry.Bytes >= 0 && Policy.Hash(entry.Sha256), "Release file entry invalid.");
				total += entry.Bytes;
				Policy.Require(total <= Policy.MaxUnpacked, "Release exceeds the unpacked limit.");
				catalog.Files.Add(entry);
			}
			return catalog;
		}

		/// <summary>
		/// Checks every listed file under root (no reparse points, exact size and hash) and then
		/// records root as the release's folder.
		/// </summary>
		public void VerifyDirectory(string root) {
			string full = Path.GetFullPath(root);
			foreach (var file in Files) {
				string path = Policy.Under(full, file.Path);
				Policy.NoReparse(path);
				Policy.Require(File.Exists(path) && new FileInfo(path).Length == file.Bytes && Policy.ShaFile(path) == file.Sha256, "Release file failed verification: " + file.Path);
			}
			Root = full;
		}
	}
}
