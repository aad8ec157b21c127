using System;
using System.IO;
using System.Net.Http;
using System.Threading;

namespace DrariRa.Launcher {
	/// <summary>
	/// Fetches the manifest and the update ZIP over HTTPS. Redirects are not followed, so every
	/// byte comes from the address that was checked.
	/// </summary>
	public sealed class HttpsTransport : ITransport {
		public byte[] Manifest(CancellationToken cancel) {
			using (var memory = new MemoryStream()) {
				Fetch(new Uri(Policy.ManifestUrl), memory, Policy.MaxManifest, null, cancel);
				return memory.ToArray();
			}
		}

		public void Download(Update update, string destination, Action<long, long> progress, CancellationToken cancel) {
			Uri uri = Policy.ZipUri(update.Zip);
			using (var file = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
				Fetch(uri, file, update.ZipBytes, progress, cancel);
				file.Flush(true);
			}
		}

		/// <summary>
		/// Copies the response body into output and throws once it passes maximum bytes; progress
		/// gets (received, maximum) after each block.
		/// </summary>
		static void Fetch(Uri uri, Stream output, long maximum, Action<long, long> progress, CancellationToken cancel) {
			using (var handler = new HttpClientHandler { AllowAutoRedirect = false })
			using (var client = new HttpClient(handler))
			using (var response = client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancel).GetAwaiter().GetResult()) {
				response.EnsureSuccessStatusCode();
				using (var input = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult()) {
					byte[] buffer = new byte[81920];
					long received = 0;
					for (int read; (read = input.ReadAsync(buffer, 0, buffer.Length, cancel).GetAwaiter().GetResult()) > 0;) {
						received += read;
						Policy.Require(received <= maximum, "Download exceeds its limit.");
						output.Write(buffer, 0, read);
						if (progress != null) {
							progress(received, maximum);
						}
					}
				}
			}
		}
	}
}
