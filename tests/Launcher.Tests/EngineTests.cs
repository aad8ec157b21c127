/*
 * Drives the launcher's Engine against a Lab: a temp cache, releases signed with a key made for
 * the run, and doubles for the update server and the game process. Each test sets up a bundled
 * package folder, installed versions, state.json or a published update, then calls Run, which
 * answers "handoff" after starting the selected release's launcher and recording a token. Some
 * tests then pass that token to Handoff on an Engine rooted at the selected version, which starts
 * the game. Results are read back from state.json, the process double's recorded roots and
 * arguments, the status and progress callbacks, and launcher.log.
 */
using System;
using System.IO;
using System.Linq;
using DrariRa.Launcher;
using Xunit;

namespace Launcher.Tests {
	/// <summary>
	/// Each job behind the signature check, through Engine as the launcher joins it. Under Mono and
	/// in tests the running process is never the selected release's launcher, so a launch goes
	/// through the handoff as it would from the bundled package.
	/// </summary>
	public class EngineTests {
		[Fact]
		public void ImportsTheBundledPackageAndHandsOffToIt() {
			using (var lab = new Lab()) {
				// No manifest is published, so UpdateServer.Manifest throws "Server unreachable.",
				// yet the package is still imported; the id is the sequence, a dash and the first
				// 16 hex digits of the catalog's SHA-256.
				string source = Path.Combine(lab.Root, "package"), id = lab.Release(source, 3);
				Assert.Equal("handoff", lab.Engine(source).Run(new string[0]));
				Assert.Equal(id, lab.State.Current);
				Assert.Equal(3, lab.State.Highest);
				Assert.Equal("data 3", File.ReadAllText(Path.Combine(lab.Version(id), "data", "readme.txt")));
				Assert.Equal(new[] { lab.Version(id) }, lab.Game.Launchers);
				Assert.Contains("Update check unavailable: Server unreachable.", lab.Log);
			}
		}

		[Fact]
		public void PicksThePreviousReleaseWhenTheCurrentOneFailsVerification() {
			using (var lab = new Lab()) {
				string older = lab.Installed(1), newer = lab.Installed(2);
				// The source "none" does not exist, so only the two cached versions can be chosen;
				// Tamper keeps the file's size, so only its sha256 entry in the catalog rejects
				// it.
				lab.SetState(newer, older, 2);
				Lab.Tamper(Path.Combine(lab.Version(newer), "DrariRa.exe"));
				Assert.Equal("handoff", lab.Engine(Path.Combine(lab.Root, "none")).Run(new string[0]));
				Assert.Equal(new[] { lab.Version(older) }, lab.Game.Launchers);
				Assert.Equal(older, lab.State.Current);
				Assert.Contains("Cached release rejected: Release file failed verification: DrariRa.exe", lab.Log);
			}
		}

		[Fact]
		public void InstallsASignedUpdateWithProgress() {
			using (var lab = new Lab()) {
				string current = lab.Installed(1), build = Path.Combine(lab.Root, "build"), next = lab.Release(build, 2);
				lab.SetState(current, "", 1);
				// Publish zips the build folder and signs a manifest with Lab.Key at sequence 2,
				// above the state's highest of 1, so the engine downloads it.
				lab.Publish(build, 2);
				Assert.Equal("handoff", lab.Engine(Path.Combine(lab.Root, "none")).Run(new string[0]));
				Assert.Equal(next, lab.State.Current);
				Assert.Equal(current, lab.State.Previous);
				Assert.Equal(new[] { lab.Version(next) }, lab.Game.Launchers);
				long size = lab.Server.ZipBytes.Length;
				// The double reports half, then all, of the ZIP; the total comes from the
				// manifest's zipBytes, which Publish set to the same length, so the last pair is
				// (size, size).
				Assert.Equal(new long[] { size, size }, lab.Progress.Last());
				// "1.0.2" is the version string Publish writes as "1.0." plus the sequence.
				Assert.Contains("Baixando atualização 1.0.2…", lab.Status);
				Assert.Empty(Directory.GetFiles(lab.Cache, "download-*"));
			}
		}

		[Fact]
		public void TheSelectedLauncherAcceptsTheHandoffAndStartsTheGameWithItsArguments() {
			using (var lab = new Lab()) {
				string source = Path.Combine(lab.Root, "package"), id = lab.Release(source, 1);
				// Quotes, backslashes, non-ASCII text and an emoji outside the BMP show that
				// arguments reach the game exactly as given.
				string[] args = { "--map", "C:\\Jogos\\\"Ilha\\", "coração 🐉" };
				lab.Engine(source).Run(args);
				string token = lab.Game.Token;
				Assert.Equal("game-started", lab.Engine(lab.Version(id)).Handoff(token));
				Assert.Equal(new[] { lab.Version(id) }, lab.Game.Games);
				Assert.Equal(args, lab.Game.Arguments);
				// A token works once, and only for the launcher of the selected release.
				Assert.Throws<FileNotFoundException>(() => lab.Engine(lab.Version(id)).Handoff(token));
				// A new Run issues a fresh token; an Engine rooted at the package folder is not
				// the selected release's launcher and throws InvalidDataException.
				lab.Engine(source).Run(args);
				Assert.Throws<InvalidDataException>(() => lab.Engine(source).Handoff(lab.Game.Token));
			}
		}

		[Fact]
		public void RollsBackToThePreviousReleaseWhenTheGameFailsToStart() {
			using (var lab = new Lab()) {
				string older = lab.Installed(1), newer = lab.Installed(2);
				lab.SetState(newer, older, 2);
				lab.Engine(Path.Combine(lab.Root, "none")).Run(new[] { "-windowed" });
				// FailRoot makes GameProcess.Game throw for the newer release, as a crash during
				// startup would; Handoff then records it as Failed and starts the older one with
				// the same arguments.
				lab.Game.FailRoot = lab.Version(newer);
				Assert.Equal("rollback-started", lab.Engine(lab.Version(newer)).Handoff(lab.Game.Token));
				Assert.Equal(new[] { lab.Version(older) }, lab.Game.Games);
				Assert.Equal(new[] { "-windowed" }, lab.Game.Arguments);
				Assert.Equal(newer, lab.State.Failed);
				Assert.Equal(older, lab.State.Current);
				// The failed release is not picked again, even though it is the highest.
				lab.Engine(Path.Combine(lab.Root, "none")).Run(new string[0]);
				// Launchers.Last() is the launcher started by the second Run, after the rollback.
				Assert.Equal(lab.Version(older), lab.Game.Launchers.Last());
			}
		}

		[Fact]
		public void RefreshesTheShortcutIconFromTheCurrentVerifiedRelease() {
			using (var lab = new Lab()) {
				string older = lab.Installed(1), newer = lab.Installed(2), icon = Path.Combine(lab.Cache, "DrariRa.ico");
				lab.SetState(newer, older, 2);
				// The older release is intact but is not current in state.json, so Refresh throws
				// and writes no icon.
				Assert.Throws<InvalidDataException>(() => ShortcutIconUpdater.Refresh(lab.Cache, lab.Version(older), Lab.Verifier, null));
				Assert.False(File.Exists(icon));
				// With a null target, the icon lands at the cache's DrariRa.ico.
				ShortcutIconUpdater.Refresh(lab.Cache, lab.Version(newer), Lab.Verifier, null);
				Assert.True(new FileInfo(icon).Length > 0);
				Lab.Tamper(Path.Combine(lab.Version(newer), "DrariRa.exe"));
				// After tampering, even the current release is refused, and the explicit target
				// file is never created.
				Assert.Throws<InvalidDataException>(() => ShortcutIconUpdater.Refresh(lab.Cache, lab.Version(newer), Lab.Verifier, Path.Combine(lab.Cache, "other.ico")));
				Assert.False(File.Exists(Path.Combine(lab.Cache, "other.ico")));
			}
		}

		[Fact]
		public void RejectsBadArguments() {
			using (var lab = new Lab()) {
				var engine = lab.Engine(Path.Combine(lab.Root, "none"));
				// A NUL character, 65 arguments, a 4097-character argument and a lone surrogate
				// are each refused before any process starts.
				Assert.Throws<InvalidDataException>(() => engine.Run(new[] { "a\0b" }));
				Assert.Throws<InvalidDataException>(() => engine.Run(new string[65]));
				Assert.Throws<InvalidDataException>(() => engine.Run(new[] { new string('x', 4097) }));
				Assert.ThrowsAny<ArgumentException>(() => engine.Run(new[] { "\ud800" }));
				Assert.Empty(lab.Game.Launchers);
			}
		}

		[Fact]
		public void RejectsAPackageWhosePathsLeaveTheReleaseFolder() {
			using (var lab = new Lab()) {
				string source = Path.Combine(lab.Root, "package", "inner");
				// The catalog lists the path "../escape.txt"; the file lands beside "inner", still
				// inside the Lab root.
				lab.Release(source, 1, "../escape.txt");
				Assert.Throws<InvalidDataException>(() => lab.Engine(source).Run(new string[0]));
				Assert.Contains("Local package unavailable: Unsafe path segment.", lab.Log);
				// No folder is left under versions, so a refused package is not partly imported.
				Assert.Empty(Directory.GetDirectories(Path.Combine(lab.Cache, "versions")));
			}
		}

		[Theory]
		[InlineData("other key", 3, "Signature rejected.")]
		[InlineData("pinned key", 3, "Signature rejected.")]
		[InlineData("test key", 1, "Older signed update ignored.")]
		public void IgnoresUpdatesWithABadSignatureOrAnOlderSequence(string signer, long sequence, string reason) {
			using (var lab = new Lab()) {
				string current = lab.Installed(2), build = Path.Combine(lab.Root, "build");
				lab.SetState(current, "", 2);
				lab.Release(build, sequence);
				// A null key means Lab.Key signs; "other key" signs with a fresh 1024-bit key the
				// verifier does not know.
				lab.Publish(build, sequence, signer == "test key" ? null : new System.Security.Cryptography.RSACryptoServiceProvider(1024));
				var engine = signer == "pinned key"
					? new Engine(lab.Cache, Path.Combine(lab.Root, "none"), new PublicSignature(RuleTests.PinnedModulus, "AQAB"), lab.Server, lab.Game, lab.Status.Add, null, System.Threading.CancellationToken.None)
					: lab.Engine(Path.Combine(lab.Root, "none"));
				if (signer == "pinned key") {
					// The real key verifies nothing signed here, so even the cached release is refused.
					Assert.Throws<InvalidDataException>(() => engine.Run(new string[0]));
				} else {
					Assert.Equal("handoff", engine.Run(new string[0]));
					Assert.Equal(current, lab.State.Current);
				}
				// No case reaches Download: the manifest is refused before any ZIP is fetched.
				Assert.Equal(0, lab.Server.Downloads);
				Assert.Contains("Update check unavailable: " + reason, lab.Log);
			}
		}
	}
}
