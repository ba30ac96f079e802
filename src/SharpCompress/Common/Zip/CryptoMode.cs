/*
 * Internal two-value enum choosing the encryption or decryption direction for zip crypto.
 */
namespace SharpCompress.Common.Zip {
	internal enum CryptoMode {
		Encrypt,
		Decrypt
	}
}
