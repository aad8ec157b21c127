using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using DrariRa.Launcher;

namespace Launcher.Tests {
	/// <summary>
	/// A cache and package folders in a temp directory, releases signed with a key made here, and
	/// test doubles for the two hosts: the update server and the game process.
	/// </summary>
	sealed class Lab : IDisposable {
		public static readonly RSA Key = MakeKey();
		public static readonly PublicSignature Verifier = new PublicSignature(Convert.ToBase64String(Key.ExportParameters(false).Modulus), Convert.ToBase64String(Key.ExportParameters(false).Exponent));
		public readonly string Root = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));
		public string Cache { get { return Path.Combine(Root, "cache"); } }
		public readonly UpdateServer Server = new UpdateServer();
		public readonly GameProcess Game = new GameProcess();
		public readonly List<string> Status = new List<string>();
		public readonly List<long[]> Progress = new List<long[]>();

		public Lab() { Directory.CreateDirectory(Root); }

		static RSA MakeKey() { return new RSACryptoServiceProvider(2048); }

		public Engine Engine(string source) {
			return new Engine(Cache, source, Verifier, Server, Game, Status.Add, delegate (long value, long total) { Progress.Add(new[] { value, total }); }, CancellationToken.None);
		}

		/// <summary>
		/// The signed envelope: the signature covers the domain prefix and the payload bytes.
		/// </summary>
		public static byte[] Sign(string payload, RSA key = null) {
			byte[] body = Encoding.UTF8.GetBytes(payload), signed = Encoding.UTF8.GetBytes(Policy.Domain).Concat(body).ToArray();
			byte[] signature = (key ?? Key).SignData(signed, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			return Encoding.UTF8.GetBytes("{\"payload\":\"" + Convert.ToBase64String(body) + "\",\"signature\":\"" + Convert.ToBase64String(signature) + "\"}");
		}

		public static string Sha(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }

		/// <summary>
		/// Writes a release (game, launcher and one data file) with its signed build-info.json
		/// into folder and returns its id.
		/// </summary>
		public string Release(string folder, long sequence, string extraPath = "data/readme.txt") {
			var files = new Dictionary<string, byte[]> { { "DrariRa.exe", Encoding.UTF8.GetBytes("game " + sequence) }, { "DrariRaLauncher.exe", Encoding.UTF8.GetBytes("launcher " + sequence) }, { extraPath, Encoding.UTF8.GetBytes("data " + sequence) } };
			var entries = new List<string>();
			foreach (var file in files) {
				string path = Path.Combine(folder, file.Key);
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				File.WriteAllBytes(path, file.Value);
				entries.Add("{\"path\":\"" + file.Key + "\",\"bytes\":" + file.Value.Length + ",\"sha256\":\"" + Sha(file.Value) + "\"}");
			}
			byte[] catalog = Sign("{\"schema\":1,\"sequence\":" + sequence + ",\"launcherVersion\":1,\"files\":[" + string.Join(",", entries) + "]}");
			File.WriteAllBytes(Path.Combine(folder, "build-info.json"), catalog);
			return sequence + "-" + Sha(catalog).Substring(0, 16);
		}

		/// <summary>
		/// A release already in the cache's versions folder; returns its id.
		/// </summary>
		public string Installed(long sequence) {
			string temp = Path.Combine(Root, "build-" + sequence), id = Release(temp, sequence);
			Directory.CreateDirectory(Path.Combine(Cache, "versions"));
			Directory.Move(temp, Path.Combine(Cache, "versions", id));
			return id;
		}

		/// <summary>
		/// Changes a file's content but not its size, so only its hash gives it away.
		/// </summary>
		public static void Tamper(string path) { File.WriteAllText(path, File.ReadAllText(path).ToUpperInvariant()); }

		public string Version(string id) { return Path.Combine(Cache, "versions", id); }

		public void SetState(string current, string previous, long highest) {
			Directory.CreateDirectory(Cache);
			File.WriteAllBytes(Path.Combine(Cache, "state.json"), new State { Current = current, Previous = previous, Highest = highest }.Bytes());
		}

		public State State { get { return DrariRa.Launcher.State.Read(File.ReadAllBytes(Path.Combine(Cache, "state.json"))); } }

		public string Log { get { string path = Path.Combine(Cache, "launcher.log"); return File.Exists(path) ? File.ReadAllText(path) : ""; } }

		public static byte[] Zip(string folder) {
			using (var memory = new MemoryStream()) {
				using (var archive = new ZipArchive(memory, ZipArchiveMode.Create)) {
					foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories)) {
						using (var entry = archive.CreateEntry(file.Substring(folder.Length + 1).Replace('\\', '/')).Open()) {
							byte[] bytes = File.ReadAllBytes(file);
							entry.Write(bytes, 0, bytes.Length);
						}
					}
				}
				return memory.ToArray();
			}
		}

		/// <summary>
		/// Puts a signed update of the release in folder on the server: its ZIP and its manifest.
		/// </summary>
		public void Publish(string folder, long sequence, RSA key = null) {
			Server.ZipBytes = Zip(folder);
			string catalog = Sha(File.ReadAllBytes(Path.Combine(folder, "build-info.json")));
			Server.ManifestBytes = Sign("{\"schema\":1,\"sequence\":" + sequence + ",\"version\":\"1.0." + sequence + "\",\"zip\":\"https://drarira.example/download/windows/DrariRa-1.0." + sequence + "-windows-r" + sequence + ".zip\",\"zipBytes\":" + Server.ZipBytes.Length + ",\"zipSha256\":\"" + Sha(Server.ZipBytes) + "\",\"unpackedBytes\":1048576,\"catalogSha256\":\"" + catalog + "\"}", key);
		}

		public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
	}

	/// <summary>
	/// Stands in for the update server: serves a manifest and a ZIP, or fails when it has none.
	/// </summary>
	sealed class UpdateServer : ITransport {
		public byte[] ManifestBytes, ZipBytes;
		public int Downloads;

		public byte[] Manifest(CancellationToken cancel) {
			if (ManifestBytes == null) throw new IOException("Server unreachable.");
			return ManifestBytes;
		}

		public void Download(Update update, string destination, Action<long, long> progress, CancellationToken cancel) {
			Downloads++;
			File.WriteAllBytes(destination, ZipBytes);
			progress(ZipBytes.Length / 2, update.ZipBytes);
			progress(ZipBytes.Length, update.ZipBytes);
		}
	}

	/// <summary>
	/// Stands in for the game and launcher processes: records each start; a start from FailRoot
	/// fails as a crashing game would.
	/// </summary>
	sealed class GameProcess : IRuntime {
		public string FailRoot;
		public readonly List<string> Games = new List<string>(), Launchers = new List<string>();
		public string[] Arguments;
		public string Token;

		public bool GameRunning() { return false; }

		public void Game(string root, string[] args) {
			if (root == FailRoot) throw new InvalidOperationException("DrariRa stopped during startup.");
			Games.Add(root);
			Arguments = args;
		}

		public void Bootstrapper(string root, string token) { Launchers.Add(root); Token = token; }
	}
}
