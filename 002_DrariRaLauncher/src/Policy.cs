/*
 * Picks one verified release of the game from a cache of versioned directories and launches it.
 * Run reads the persisted State, loads the cached current and previous releases, imports a newer
 * local package, checks a signed remote manifest, and installs a newer update through a staged
 * directory that is moved into place only after verification. Highest only rises, so older
 * packages and manifests are refused, and a release id recorded as Failed is skipped. When the
 * running executable is not the selected release's launcher, Launch writes a token file and
 * Handoff, running in that release's launcher, consumes it and starts the game, falling back to
 * Previous if startup fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace DrariRa.Launcher {
	/// <summary>
	/// Release ids look like "12-0123456789abcdef" (sequence, hyphen, 16 lowercase hex digits), and
	/// an empty string means none.
	/// </summary>
	public sealed class State {
		public long Highest;
		public string Current = "";
		public string Previous = "";
		public string Failed = "";

		/// <summary>
		/// The JSON is built by hand with a fixed key order and schema 1, which Read checks before
		/// accepting anything.
		/// </summary>
		public byte[] Bytes() {
			string json = "{\"schema\":1,\"current\":" + Json.Quote(Current) + ",\"previous\":" + Json.Quote(Previous)
				+ ",\"failed\":" + Json.Quote(Failed) + ",\"highest\":" + Highest.ToString(CultureInfo.InvariantCulture) + "}";
			return Policy.Utf8.GetBytes(json);
		}

		public static State Read(byte[] bytes) {
			var root = Json.Object(Json.Parse(bytes), "schema", "current", "previous", "failed", "highest");
			var state = new State { Current = Json.Text(root, "current"), Previous = Json.Text(root, "previous"), Failed = Json.Text(root, "failed"), Highest = Json.Number(root, "highest") };
			Policy.Require(Json.Number(root, "schema") == 1 && ValidId(state.Current) && ValidId(state.Previous) && ValidId(state.Failed) && state.Highest >= 0, "Launcher state invalid.");
			return state;
		}

		/// <summary>
		/// The sequence has 1 to 16 digits with no leading zero, and \A and \z anchor the whole
		/// string. Since only digits, a hyphen and hex can pass, a valid id can never contain a
		/// path separator.
		/// </summary>
		public static bool ValidId(string value) {
			return value == "" || Regex.IsMatch(value, @"\A[1-9][0-9]{0,15}-[a-f0-9]{16}\z");
		}
	}

	public sealed class Engine {
		readonly string cache, versions, source;
		readonly ISignature signature;
		readonly ITransport transport;
		readonly IRuntime runtime;
		readonly Action<string> status;
		readonly Action<long, long> progress;
		readonly CancellationToken cancel;

		/// <summary>
		/// Both roots are made absolute, so later path comparisons and Policy.Under checks work on
		/// full paths.
		/// </summary>
		public Engine(string cacheRoot, string sourceRoot, ISignature verifier, ITransport downloader, IRuntime process, Action<string> message, Action<long, long> percent, CancellationToken cancellation) {
			cache = Path.GetFullPath(cacheRoot);
			versions = Path.Combine(cache, "versions");
			source = Path.GetFullPath(sourceRoot);
			signature = verifier;
			transport = downloader;
			runtime = process;
			status = message;
			progress = percent;
			cancel = cancellation;
		}

		public static void RestrictCache(string root) {
			Policy.CreateDirectory(root);
			var security = new System.Security.AccessControl.DirectorySecurity();
			// Blocks inheritance from the parent and drops inherited rules, so only the rules
			// added below apply.
			security.SetAccessRuleProtection(true, false);
			// Mono has neither a Windows user SID nor directory ACLs (SetAccessControl is unsupported), so there is nothing to restrict.
			System.Security.Principal.SecurityIdentifier user; try { user = System.Security.Principal.WindowsIdentity.GetCurrent().User; } catch (NotImplementedException) { return; }
			var system = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null);
			foreach (var owner in new[] { user, system }) {
				// Full control for the current user and LocalSystem only, inherited by every
				// subdirectory and file.
				security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(owner, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
			}
			Directory.SetAccessControl(root, security);
		}

		string VersionPath(string id) {
			// Empty ids are refused here, so the result is always a child of the versions folder.
			Policy.Require(State.ValidId(id) && id != "", "Invalid cached release id.");
			return Path.Combine(versions, id);
		}

		Catalog ReadRelease(string root) {
			// The catalog is capped at 256 KiB (262144 bytes) and checked with the signature
			// before the directory contents are verified against it.
			var catalog = Catalog.Read(Policy.ReadBounded(Policy.Under(root, "build-info.json"), 262144), signature);
			catalog.VerifyDirectory(root);
			return catalog;
		}

		Catalog TryRelease(string id) {
			if (id == "") {
				return null;
			}
			try {
				var release = ReadRelease(VersionPath(id));
				// A catalog whose own id differs from its folder name is refused, so a release
				// cannot load under another id.
				Policy.Require(release.Id == id, "Cached identity mismatch.");
				return release;
			} catch (Exception failure) {
				Log("Cached release rejected: " + failure.Message);
				return null;
			}
		}

		State ReadState() {
			// state.json is tried first and state.previous.json, the backup kept by WriteState, is
			// the fallback. If neither exists or both fail, an empty State is used.
			foreach (var name in new[] { "state.json", "state.previous.json" }) {
				try {
					var path = Path.Combine(cache, name);
					if (File.Exists(path)) {
						return State.Read(Policy.ReadBounded(path, 4096));
					}
				} catch (Exception failure) {
					Log("State rejected: " + failure.Message);
				}
			}
			return new State();
		}

		void WriteState(State state) {
			// The temp name is unique and opened with CreateNew, so a leftover or concurrent file
			// is never reused.
			string path = Path.Combine(cache, "state.json"), temp = Path.Combine(cache, "state-" + Guid.NewGuid().ToString("N") + ".tmp");
			Policy.NoReparse(path);
			Policy.NoReparse(Path.Combine(cache, "state.previous.json"));
			using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
				byte[] bytes = state.Bytes();
				stream.Write(bytes, 0, bytes.Length);
				// Flush(true) forces the bytes to disk before the swap, so a crash cannot leave a
				// half-written state.json in place.
				stream.Flush(true);
			}
			if (File.Exists(path)) {
				// Swaps the new file in and keeps the old one as state.previous.json, which
				// ReadState falls back to.
				File.Replace(temp, path, Path.Combine(cache, "state.previous.json"), true);
			} else {
				File.Move(temp, path);
			}
		}

		void Log(string line) {
			try {
				string path = Path.Combine(cache, "launcher.log");
				Policy.NoReparse(path);
				// Appending stops once the log passes 1 MiB. Line breaks are flattened so each
				// entry stays on one line.
				if (File.Exists(path) && new FileInfo(path).Length > 1048576L) {
					return;
				}
				File.AppendAllText(path, DateTime.UtcNow.ToString("o") + " " + line.Replace('\r', ' ').Replace('\n', ' ') + Environment.NewLine, Policy.Utf8);
			} catch {
			}
		}

		Catalog ImportSource(State state) {
			try {
				Catalog local = ReadRelease(source);
				// A source package older than Highest, or one already marked Failed, is ignored.
				if (local.Sequence < state.Highest || local.Id == state.Failed) {
					return null;
				}
				string final = VersionPath(local.Id);
				if (Directory.Exists(final)) {
					Catalog cached = ReadRelease(final);
					// The same id cached with a different hash is an error, so one id can never
					// stand for two builds.
					Policy.Require(cached.Sha256 == local.Sha256, "Cached source conflict.");
					return cached;
				}
				string stage = Path.Combine(cache, "stage-" + Guid.NewGuid().ToString("N"));
				Policy.CreateDirectory(stage);
				// Only files listed in the catalog are copied, so extra files in the source folder
				// are not imported.
				foreach (var record in local.Files) {
					cancel.ThrowIfCancellationRequested();
					string destination = Policy.Under(stage, record.Path);
					Policy.CreateDirectory(Path.GetDirectoryName(destination));
					File.Copy(Policy.Under(source, record.Path), destination, false);
				}
				File.Copy(Policy.Under(source, "build-info.json"), Policy.Under(stage, "build-info.json"), false);
				// The staged copy is verified again, because the source could change between the
				// first read and the copy.
				Catalog staged = ReadRelease(stage);
				Directory.Move(stage, final);
				staged.Root = final;
				return staged;
			} catch (OperationCanceledException) {
				throw;
			} catch (Exception failure) {
				Log("Local package unavailable: " + failure.Message);
				return null;
			}
		}

		Catalog Install(Update update) {
			// Same id format as wanted in Run, so an update recorded as Failed can be matched.
			string id = update.Sequence.ToString(CultureInfo.InvariantCulture) + "-" + update.CatalogSha256.Substring(0, 16);
			string final = VersionPath(id);
			if (Directory.Exists(final)) {
				Catalog cached = ReadRelease(final);
				update.Match(cached);
				return cached;
			}
			var cacheDrive = new DriveInfo(Path.GetPathRoot(cache));
			// Requires the zip plus the unpacked size plus 128 MiB of headroom. For example, a 50
			// MiB zip that unpacks to 200 MiB needs more than 378 MiB free. The checked sum throws
			// on overflow, and Run logs that like any other install failure.
			Policy.Require(cacheDrive.AvailableFreeSpace > checked(update.ZipBytes + update.UnpackedBytes + 134217728L), "Not enough disk space for a safe update.");
			string name = Guid.NewGuid().ToString("N"), zip = Path.Combine(cache, "download-" + name + ".zip"), stage = Path.Combine(cache, "stage-" + name);
			status("Baixando atualização " + update.Version + "…");
			Catalog release;
			try {
				transport.Download(update, zip, progress, cancel);
				cancel.ThrowIfCancellationRequested();
				Policy.NoReparse(zip);
				// Both size and SHA-256 must match before anything is extracted.
				Policy.Require(new FileInfo(zip).Length == update.ZipBytes && Policy.ShaFile(zip) == update.ZipSha256, "Downloaded ZIP failed integrity verification.");
				status("Verificando os arquivos…");
				SafeZip.Extract(zip, stage, update.UnpackedBytes, cancel);
				cancel.ThrowIfCancellationRequested();
				release = ReadRelease(stage);
				update.Match(release);
				Policy.Require(release.LauncherVersion >= 1, "Unsupported older bootstrapper.");
				Directory.Move(stage, final);
			} catch {
				try {
					if (File.Exists(zip)) {
						File.Delete(zip);
					}
					if (Directory.Exists(stage)) {
						Directory.Delete(stage, true);
					}
				} catch (Exception cleanup) {
					Log("Update cleanup failed: " + cleanup.Message);
				}
				throw;
			}
			release.Root = final;
			Policy.NoReparse(zip);
			File.Delete(zip);
			return release;
		}

		/// <summary>
		/// Previous shifts only when the id changes, so selecting the same release again keeps the
		/// real fallback. The state is written at once.
		/// </summary>
		void Select(State state, Catalog release) {
			if (state.Current != release.Id) {
				state.Previous = state.Current;
				state.Current = release.Id;
			}
			state.Highest = Math.Max(state.Highest, release.Sequence);
			WriteState(state);
		}

		public string Run(string[] args) {
			WindowsRuntime.ValidateArguments(args);
			Policy.CreateDirectory(cache);
			Policy.CreateDirectory(versions);
			State state = ReadState();
			status("Verificando DrariRa…");
			// Releases marked Failed are never loaded as current or previous.
			Catalog current = state.Current == state.Failed ? null : TryRelease(state.Current);
			Catalog previous = state.Previous == state.Failed ? null : TryRelease(state.Previous);
			if (current == null && previous == null) {
				// With no usable recorded release, the highest valid cached sequence wins.
				// previous ends up as whatever was best before the last replacement: scanning 3,
				// 5, 4 gives current 5 and previous 3.
				foreach (var directory in Directory.EnumerateDirectories(versions)) {
					string id = Path.GetFileName(directory);
					if (State.ValidId(id) && id != state.Failed) {
						Catalog release = TryRelease(id);
						if (release != null && (current == null || release.Sequence > current.Sequence)) {
							previous = current;
							current = release;
						}
					}
				}
			}
			// Highest is raised to every loaded sequence, so anything older is refused later.
			if (current != null) {
				state.Highest = Math.Max(state.Highest, current.Sequence);
			}
			if (previous != null) {
				state.Highest = Math.Max(state.Highest, previous.Sequence);
			}
			bool running = runtime.GameRunning();
			if (!running) {
				Catalog local = ImportSource(state);
				if (local != null && (current == null || local.Sequence > current.Sequence)) {
					previous = current ?? previous;
					current = local;
					Select(state, current);
				}
			}
			Update update = null;
			try {
				status("Consultando atualizações…");
				Update remote = Update.Read(transport.Manifest(cancel), signature);
				// The check is non-fatal. A manifest older than Highest or an unreadable one
				// leaves update null, while cancellation still propagates.
				Policy.Require(remote.Sequence >= state.Highest, "Older signed update ignored.");
				update = remote;
			} catch (OperationCanceledException) {
				throw;
			} catch (Exception failure) {
				Log("Update check unavailable: " + failure.Message);
			}
			cancel.ThrowIfCancellationRequested();
			// Checked again after the network call, since the game may have started meanwhile. No
			// install happens while it runs.
			if (running || runtime.GameRunning()) {
				status("DrariRa já está aberto. A atualização será aplicada na próxima abertura.");
				return "already-running";
			}
			string wanted = update == null ? "" : update.Sequence.ToString(CultureInfo.InvariantCulture) + "-" + update.CatalogSha256.Substring(0, 16);
			// Installs only when the update is newer than current and not the failed id.
			if (update != null && wanted != state.Failed && (current == null || update.Sequence > current.Sequence)) {
				try {
					Catalog installed = Install(update);
					previous = current ?? previous;
					current = installed;
					Select(state, current);
				} catch (OperationCanceledException) {
					throw;
				} catch (Exception failure) {
					Log("Update failed; keeping verified release: " + failure.Message);
					status("Atualização indisponível. Usando a versão verificada…");
				}
			}
			// A different catalog at the same sequence is only logged, and the current release
			// stays selected.
			if (update != null && current != null && update.Sequence == current.Sequence && update.CatalogSha256 != current.Sha256) {
				Log("Conflicting manifest at the same sequence rejected.");
			}
			Policy.Require(current != null || previous != null, "Nenhuma versão verificada está disponível. Extraia novamente o pacote oficial e tente de novo.");
			if (current == null) {
				current = previous;
			}
			// Persists the choice when the scan or fallback picked a different id than the
			// recorded one.
			if (state.Current != current.Id) {
				Select(state, current);
			}
			try {
				return Launch(current ?? previous, state, args);
			} catch (OperationCanceledException) {
				throw;
			} catch (Exception failure) {
				Log("Current release could not start: " + failure.Message);
				state.Failed = current == null ? "" : current.Id;
				WriteState(state);
				Policy.Require(previous != null && (current == null || previous.Id != current.Id), "A versão verificada não pôde ser iniciada. Os arquivos anteriores foram preservados.");
				state.Current = previous.Id;
				state.Previous = current == null ? "" : current.Id;
				WriteState(state);
				status("Usando a versão anterior verificada…");
				return Launch(previous, state, args);
			}
		}

		string Launch(Catalog release, State state, string[] args) {
			cancel.ThrowIfCancellationRequested();
			// The directory is re-verified right before launch, after all selection steps.
			release.VerifyDirectory(release.Root);
			if (runtime.GameRunning()) {
				return "already-running";
			}
			string launcher = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName, selected = Policy.Under(release.Root, "DrariRaLauncher.exe");
			// If this process is not the selected release's launcher, control passes to that
			// launcher through a handoff file.
			if (!string.Equals(Path.GetFullPath(launcher), selected, StringComparison.OrdinalIgnoreCase)) {
				string token = Guid.NewGuid().ToString("N"), requestRoot = Path.Combine(cache, "handoffs");
				Policy.CreateDirectory(requestRoot);
				// The request holds the release id, the creation time in UTC ticks and the
				// arguments, and is capped at 256 KiB.
				var json = new StringBuilder("{\"schema\":1,\"release\":").Append(Json.Quote(release.Id)).Append(",\"createdUtcTicks\":").Append(DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture)).Append(",\"args\":[");
				for (int i = 0; i < args.Length; i++) {
					if (i > 0) {
						json.Append(',');
					}
					json.Append(Json.Quote(args[i]));
				}
				json.Append("]}");
				byte[] requestBytes = Policy.Utf8.GetBytes(json.ToString());
				Policy.Require(requestBytes.Length <= 262144, "Launch handoff exceeds size limit.");
				string requestPath = Path.Combine(requestRoot, token + ".json");
				// CreateNew plus a fresh GUID token means an existing request is never
				// overwritten.
				using (var writer = new FileStream(requestPath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
					writer.Write(requestBytes, 0, requestBytes.Length);
					writer.Flush(true);
				}
				runtime.Bootstrapper(release.Root, token);
				return "handoff";
			}
			status("Abrindo DrariRa…");
			runtime.Game(release.Root, args);
			return "game-started";
		}

		public string Handoff(string token) {
			// The token must be 32 lowercase hex digits, the Guid "N" form that Launch generates.
			Policy.Require(Regex.IsMatch(token ?? "", @"\A[a-f0-9]{32}\z"), "Invalid handoff token.");
			string path = Path.Combine(cache, "handoffs", token + ".json");
			var request = Json.Object(Json.Parse(Policy.ReadBounded(path, 262144)), "schema", "release", "createdUtcTicks", "args");
			// The checked subtraction throws on overflow. A negative age, from a timestamp in the
			// future, fails the freshness test below.
			long age = checked(DateTime.UtcNow.Ticks - Json.Number(request, "createdUtcTicks"));
			State state = ReadState();
			string releaseId = Json.Text(request, "release");
			// The request must use schema 1, be under two minutes old and name the release that
			// state.json currently selects.
			bool fresh = Json.Number(request, "schema") == 1 && age >= 0 && age < TimeSpan.FromMinutes(2).Ticks;
			Policy.Require(fresh && state.Current == releaseId, "Expired or stale launch handoff.");
			Catalog release = TryRelease(releaseId);
			// This launcher must run from the selected release's own directory.
			Policy.Require(release != null && Policy.SameDirectory(source, release.Root), "Handoff executable is not the selected release.");
			var rawArguments = request["args"] as List<object>;
			Policy.Require(rawArguments != null && rawArguments.Count <= 64, "Handoff arguments invalid.");
			var arguments = new List<string>();
			foreach (object value in rawArguments) {
				// Applies the same limits as ValidateArguments: at most 64 arguments, each at most
				// 4096 characters.
				Policy.Require(value is string && ((string)value).Length <= 4096, "Handoff argument invalid.");
				arguments.Add((string)value);
			}
			WindowsRuntime.ValidateArguments(arguments.ToArray());
			// The request file is deleted once all checks pass, before the game starts.
			File.Delete(path);
			cancel.ThrowIfCancellationRequested();
			if (runtime.GameRunning()) {
				return "already-running";
			}
			status("Abrindo DrariRa…");
			try {
				runtime.Game(release.Root, arguments.ToArray());
				return "game-started";
			} catch (Exception failure) {
				Log("Handoff game startup failed: " + failure.Message);
			}
			cancel.ThrowIfCancellationRequested();
			// A failed start marks this release Failed and persists that, then switches to
			// Previous, re-verifies it and starts it.
			state.Failed = release.Id;
			WriteState(state);
			Catalog previous = TryRelease(state.Previous);
			Policy.Require(previous != null && previous.Id != release.Id, "A versão verificada não pôde ser iniciada. Os arquivos anteriores foram preservados.");
			state.Current = previous.Id;
			state.Previous = release.Id;
			WriteState(state);
			if (runtime.GameRunning()) {
				return "already-running";
			}
			status("Usando a versão anterior verificada…");
			previous.VerifyDirectory(previous.Root);
			runtime.Game(previous.Root, arguments.ToArray());
			return "rollback-started";
		}
	}
}
