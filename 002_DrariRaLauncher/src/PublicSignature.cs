using System;
using System.Security.Cryptography;

namespace DrariRa.Launcher {
	/// <summary>
	/// Checks RSA signatures (SHA-256, PKCS#1 v1.5) with one public key given as base64 modulus and
	/// exponent. KeyId is the SHA-256 of the UTF-8 text "modulus.exponent", exactly as passed.
	/// </summary>
	public sealed class PublicSignature : ISignature {
		readonly RSAParameters key;

		public PublicSignature(string modulusBase64, string exponentBase64) {
			key = new RSAParameters { Modulus = Convert.FromBase64String(modulusBase64), Exponent = Convert.FromBase64String(exponentBase64) };
			KeyId = Policy.Sha(Policy.Utf8.GetBytes(modulusBase64 + "." + exponentBase64));
		}

		public string KeyId { get; private set; }

		/// <summary>
		/// A signature of the wrong length, or any bytes the key cannot check, give false rather
		/// than an exception.
		/// </summary>
		public bool Verify(byte[] data, byte[] signature) {
			if (data == null || signature == null || signature.Length != key.Modulus.Length) {
				return false;
			}
			try {
				using (var rsa = RSA.Create()) {
					rsa.ImportParameters(key);
					return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				}
			} catch (CryptographicException) {
				return false;
			}
		}
	}
}
