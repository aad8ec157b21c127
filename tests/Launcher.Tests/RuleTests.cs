/*
 * Checks the pieces the Engine rests on, each on its own: PublicSignature's key id and Verify, the
 * Json reader's refusal of anything beyond strict JSON together with its typed accessors and
 * Quote, and the limits of SafeZip.Extract. ZIP fixtures are built on the fly from zero-filled
 * entries of chosen sizes inside a Lab folder, which is deleted on dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using DrariRa.Launcher;
using Xunit;

namespace Launcher.Tests {
	/// <summary>
	/// The rules the jobs rest on: the signature check, the strict JSON reader and writer, and the
	/// limits of the ZIP extraction.
	/// </summary>
	public class RuleTests {
		/// <summary>
		/// Shared with the "pinned key" case in EngineTests, where it verifies nothing that Lab
		/// signs.
		/// </summary>
		public const string PinnedModulus = "vfLetl97a3plxb3fz/NbTp+aO9G5DXT5xwnfN7zcq47Ep54alMBhlBaQyKrN59a5OlwTuI7ZDWjJSvJMH7J/TA1YQNjiFE5dqRlNvSMJozpP/ckLK3BoFXayLcfqLVNLml42nUw3W4PQbx3VgZpITriaMNReGy+8b3cJiNGHyLWcvfMqsiavuuw0O7LjkIc9Vx+5tIjqtg+Frej1LtWuQ6oPzhKUcNQGSa3GE/S4m+roOTL9E6ppVBg1LfqG/qAeiYztRgL6F7//NWLoL+RMTbQl8LcmynaTnSfPZLtrDsQM9cnqPHGoT2bptZ0+fp0nMEargGmigK2tqSsJQckDP7HcM1NBxQXIEamQrVpi2XQWC7yWJDHfRthR+WKBIp50HB198VAObHCdtVZxavAe6NHnuY4KXh+Gej1JYChyGsspQMIDwutFWE5sUCFROGs4i/i2HQZoIP7hLV8HJChSJnClHggoI66uQ8NRJ8OufPwan1k1iVpXX3CYUpH8vVXR";

		[Fact]
		public void ThePinnedKeyHasThePinnedFingerprint() {
			Assert.Equal("ed55028b401dd064f370805c0509cd984ccb73cee273e02aea26d0dfcbe93e80", new PublicSignature(PinnedModulus, "AQAB").KeyId);
		}

		[Fact]
		public void SignatureCheckReturnsFalseOnGarbageOrOtherData() {
			// Verify answers false, not an exception, for changed data, an all-zero or all-0xff
			// signature of full length, and a three-byte signature.
			byte[] data = Encoding.UTF8.GetBytes("payload"), good = Lab.Key.SignData(data, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
			Assert.True(Lab.Verifier.Verify(data, good));
			Assert.False(Lab.Verifier.Verify(Encoding.UTF8.GetBytes("payloaD"), good));
			Assert.False(Lab.Verifier.Verify(data, new byte[good.Length]));
			Assert.False(Lab.Verifier.Verify(data, new byte[] { 1, 2, 3 }));
			byte[] high = new byte[good.Length];
			for (int i = 0; i < high.Length; i++) high[i] = 0xff;
			Assert.False(Lab.Verifier.Verify(data, high));
		}

		/// <summary>
		/// Each row breaks one rule: a duplicate key, trailing text, a fraction, a leading zero, a
		/// boolean, an integer past long, a lone surrogate escape, a raw tab, a trailing comma, a
		/// byte order mark.
		/// </summary>
		[Theory]
		[InlineData("{\"a\":1,\"a\":2}")]
		[InlineData("{\"a\":1} x")]
		[InlineData("{\"a\":1.5}")]
		[InlineData("{\"a\":01}")]
		[InlineData("{\"a\":true}")]
		[InlineData("{\"a\":99999999999999999999}")]
		[InlineData("{\"a\":\"\\ud800\"}")]
		[InlineData("{\"a\":\"tab\there\"}")]
		[InlineData("{\"a\":[1,]}")]
		[InlineData("\ufeff{\"a\":1}")]
		public void JsonRejectsWhatIsNotStrictJson(string text) {
			Assert.ThrowsAny<Exception>(() => Json.Parse(Encoding.UTF8.GetBytes(text)));
		}

		[Fact]
		public void JsonRejectsBadUtf8DeepNestingAndUnexpectedKeys() {
			// 0xc3 must be followed by a continuation byte; 0x28 is not one, so the UTF-8 is
			// invalid.
			Assert.ThrowsAny<Exception>(() => Json.Parse(new byte[] { 0x22, 0xc3, 0x28, 0x22 }));
			// Forty nested arrays are refused with InvalidDataException.
			Assert.Throws<InvalidDataException>(() => Json.Parse(Encoding.UTF8.GetBytes(new string('[', 40) + new string(']', 40))));
			var value = Json.Parse(Encoding.UTF8.GetBytes("{\"a\":1,\"b\":\"x\"}"));
			// Json.Object demands exactly the listed keys: a missing "b" or an extra "c" both
			// fail.
			Assert.Throws<InvalidDataException>(() => Json.Object(value, "a"));
			Assert.Throws<InvalidDataException>(() => Json.Object(value, "a", "c"));
			// Text on a number and Number on a string each throw rather than convert.
			Assert.Throws<InvalidDataException>(() => Json.Text(Json.Object(value, "a", "b"), "a"));
			Assert.Throws<InvalidDataException>(() => Json.Number(Json.Object(value, "a", "b"), "b"));
		}

		[Fact]
		public void JsonKeepsExactIntegersAndRoundTripsQuotedText() {
			string text = "aspas \" barra \\ nova\nlinha \u0001 \u007f coração 🐉 /";
			// 639000000000000001 lies above 2^53, where a double would lose its last digit, so
			// reading it back exactly shows that integers stay long; long.MinValue checks the
			// negative bound.
			var root = Json.Object(Json.Parse(Encoding.UTF8.GetBytes("{\"ticks\":639000000000000001,\"neg\":-9223372036854775808,\"list\":[" + Json.Quote(text) + ",\"\\u00e7\\/\"]}")), "ticks", "neg", "list");
			Assert.Equal(639000000000000001L, Json.Number(root, "ticks"));
			Assert.Equal(long.MinValue, Json.Number(root, "neg"));
			Assert.Equal(new List<object> { text, "ç/" }, root["list"] as List<object>);
		}

		static string ZipOf(string folder, params KeyValuePair<string, int>[] entries) {
			// A random file name keeps several archives in one Lab folder from clashing.
			string path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".zip");
			using (var archive = new ZipArchive(File.Create(path), ZipArchiveMode.Create)) {
				foreach (var entry in entries) {
					using (var stream = archive.CreateEntry(entry.Key).Open()) stream.Write(new byte[entry.Value], 0, entry.Value);
				}
			}
			return path;
		}

		static KeyValuePair<string, int> E(string name, int size) { return new KeyValuePair<string, int>(name, size); }

		[Fact]
		public void SafeZipExtractsWithinItsLimits() {
			using (var lab = new Lab()) {
				string stage = Path.Combine(lab.Root, "stage");
				// 10 + 20 bytes equals the budget of 30 exactly, and that passes; "a/b.txt"
				// creates its subfolder.
				SafeZip.Extract(ZipOf(lab.Root, E("a/b.txt", 10), E("c.bin", 20)), stage, 30, CancellationToken.None);
				Assert.Equal(10, new FileInfo(Path.Combine(stage, "a", "b.txt")).Length);
				Assert.Equal(20, new FileInfo(Path.Combine(stage, "c.bin")).Length);
			}
		}

		[Fact]
		public void SafeZipRejectsOverBudgetEscapingDuplicateAndTooManyEntries() {
			using (var lab = new Lab()) {
				Func<string> stage = () => Path.Combine(lab.Root, "stage-" + Guid.NewGuid().ToString("N"));
				// 10 + 21 = 31 bytes, one over the budget.
				Assert.Throws<InvalidDataException>(() => SafeZip.Extract(ZipOf(lab.Root, E("a", 10), E("b", 21)), stage(), 30, CancellationToken.None));
				Assert.Throws<InvalidDataException>(() => SafeZip.Extract(ZipOf(lab.Root, E("../a", 1)), stage(), 30, CancellationToken.None));
				// Names that differ only in case count as duplicates.
				Assert.Throws<InvalidDataException>(() => SafeZip.Extract(ZipOf(lab.Root, E("Game.exe", 1), E("game.EXE", 1)), stage(), 30, CancellationToken.None));
				var many = new List<KeyValuePair<string, int>>();
				// Counting from 0 to MaxFiles + 1 inclusive makes MaxFiles + 2 entries, past the
				// limit.
				for (int i = 0; i <= Policy.MaxFiles + 1; i++) many.Add(E("f" + i, 0));
				Assert.Throws<InvalidDataException>(() => SafeZip.Extract(ZipOf(lab.Root, many.ToArray()), stage(), 30, CancellationToken.None));
				// The escaping "../a" would resolve to lab.Root/a; it was not written.
				Assert.False(File.Exists(Path.Combine(lab.Root, "a")));
			}
		}

		[Fact]
		public void SafeZipStopsWhenCancelled() {
			using (var lab = new Lab()) {
				var cancel = new CancellationTokenSource();
				// The token is cancelled before Extract starts, so it throws
				// OperationCanceledException.
				cancel.Cancel();
				Assert.Throws<OperationCanceledException>(() => SafeZip.Extract(ZipOf(lab.Root, E("a", 1)), Path.Combine(lab.Root, "stage"), 30, cancel.Token));
			}
		}
	}
}
