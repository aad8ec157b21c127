using System;
using System.Text.RegularExpressions;

namespace DrariRa.Launcher {
	/// <summary>
	/// The signed update manifest. The server sends {"payload":"&lt;base64&gt;","signature":"&lt;base64&gt;"},
	/// where the signature covers Policy.Domain followed by the payload bytes, and the payload is
	/// {"schema":1,"sequence":N,"version":"1.2.3","zip":"&lt;url&gt;","zipBytes":N,"zipSha256":"&lt;hex&gt;",
	/// "unpackedBytes":N,"catalogSha256":"&lt;hex&gt;"}.
	/// </summary>
	public sealed class Update {
		public long Sequence { get; private set; }
		public string Version { get; private set; }
		public string Zip { get; private set; }
		public long ZipBytes { get; private set; }
		public string ZipSha256 { get; private set; }
		public long UnpackedBytes { get; private set; }
		public string CatalogSha256 { get; private set; }

		public static Update Read(byte[] manifest, ISignature signature) {
			var root = Json.Object(Json.Parse(Payload(manifest, signature)), "schema", "sequence", "version", "zip", "zipBytes", "zipSha256", "unpackedBytes", "catalogSha256");
			var update = new Update { Sequence = Json.Number(root, "sequence"), Version = Json.Text(root, "version"), Zip = Json.Text(root, "zip"), ZipBytes = Json.Number(root, "zipBytes"), ZipSha256 = Json.Text(root, "zipSha256"), UnpackedBytes = Json.Number(root, "unpackedBytes"), CatalogSha256 = Json.Text(root, "catalogSha256") };
			Policy.Require(Json.Number(root, "schema") == 1 && update.Sequence >= 1 && update.Sequence <= 9999999999999999L && Regex.IsMatch(update.Version, @"\A[0-9]{1,4}\.[0-9]{1,4}\.[0-9]{1,4}\z"), "Update manifest invalid.");
			Policy.Require(update.ZipBytes >= 1 && update.ZipBytes <= Policy.MaxZip && update.UnpackedBytes >= 1 && update.UnpackedBytes <= Policy.MaxUnpacked && Policy.Hash(update.ZipSha256) && Policy.Hash(update.CatalogSha256), "Update manifest limits invalid.");
			Policy.ZipUri(update.Zip);
			return update;
		}

		/// <summary>
		/// Throws unless the release is the one this manifest names.
		/// </summary>
		public void Match(Catalog release) {
			Policy.Require(release.Sequence == Sequence && release.Sha256 == CatalogSha256, "Release does not match the signed update.");
		}

		/// <summary>
		/// Opens a signed envelope {"payload","signature"} (both base64) and returns the payload
		/// bytes once the signature over Policy.Domain + payload checks out.
		/// </summary>
		internal static byte[] Payload(byte[] bytes, ISignature signature) {
			var envelope = Json.Object(Json.Parse(bytes), "payload", "signature");
			byte[] payload = Convert.FromBase64String(Json.Text(envelope, "payload"));
			byte[] domain = Policy.Utf8.GetBytes(Policy.Domain), signed = new byte[domain.Length + payload.Length];
			Buffer.BlockCopy(domain, 0, signed, 0, domain.Length);
			Buffer.BlockCopy(payload, 0, signed, domain.Length, payload.Length);
			Policy.Require(signature.Verify(signed, Convert.FromBase64String(Json.Text(envelope, "signature"))), "Signature rejected.");
			return payload;
		}
	}
}
