using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace DrariRa.Launcher {
	public static class SafeZip {
		/// <summary>
		/// Unpacks the ZIP into a new stage folder. Every entry goes through Policy.Under, names are
		/// unique ignoring case, there are at most Policy.MaxFiles files plus build-info.json, and the
		/// bytes actually written (not the sizes the headers claim) stop at maxUnpacked.
		/// </summary>
		public static void Extract(string zip, string stage, long maxUnpacked, CancellationToken cancel) {
			Policy.CreateDirectory(stage);
			var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			byte[] buffer = new byte[81920];
			long written = 0;
			int files = 0;
			Policy.NoReparse(zip);
			using (var stream = File.OpenRead(zip))
			using (var archive = new ZipArchive(stream, ZipArchiveMode.Read)) {
				foreach (var entry in archive.Entries) {
					cancel.ThrowIfCancellationRequested();
					Policy.Require(names.Add(entry.FullName.TrimEnd('/')), "Duplicate name in update archive.");
					if (entry.FullName.EndsWith("/", StringComparison.Ordinal)) {
						Policy.CreateDirectory(Policy.Under(stage, entry.FullName.TrimEnd('/')));
						continue;
					}
					Policy.Require(++files <= Policy.MaxFiles + 1, "Too many files in update archive.");
					string target = Policy.Under(stage, entry.FullName);
					Policy.CreateDirectory(Path.GetDirectoryName(target));
					using (var input = entry.Open())
					using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
						for (int read; (read = input.Read(buffer, 0, buffer.Length)) > 0;) {
							written += read;
							Policy.Require(written <= maxUnpacked, "Update archive exceeds its unpacked size.");
							output.Write(buffer, 0, read);
							cancel.ThrowIfCancellationRequested();
						}
					}
				}
			}
		}
	}
}
