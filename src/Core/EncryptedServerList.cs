/*
 * Seals a plaintext string under a password and opens it again, keeping the parameters as JSON
 * fields. Seal draws a fresh 16-byte salt and 12-byte nonce and derives a 256-bit key with PBKDF2
 * over SHA-256. It encrypts with AES-GCM and stores nonce, ciphertext and tag together as base64
 * in Sealed. Decode accepts only a JSON object whose format field equals FormatName, and Encode
 * writes indented JSON. Open checks the parameters, splits off the nonce and decrypts, so Seal,
 * Encode, Decode and Open round-trip the text.
 */
namespace Ralmelix.Core
{
    using System;
    using System.Text;
    using Org.BouncyCastle.Crypto;
    using Org.BouncyCastle.Crypto.Digests;
    using Org.BouncyCastle.Crypto.Engines;
    using Org.BouncyCastle.Crypto.Generators;
    using Org.BouncyCastle.Crypto.Modes;
    using Org.BouncyCastle.Crypto.Parameters;

    // Password-protected, shareable export of a server list:
    // PBKDF2-HMAC-SHA256 key derivation feeding AES-256-GCM.
    using global::System.Security.Cryptography;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public class EncryptedServerList
    {
        public const string FormatName = "ralmelix-servers-encrypted";
        private const int DefaultIterations = 600000;
        private const int MaxIterations = 10000000;
        private const int NonceSize = 12;
        private const int TagBits = 128;

        [JsonProperty("format")] public string Format { get; set; } = FormatName;
        [JsonProperty("version")] public int Version { get; set; } = 1;
        [JsonProperty("kdf")] public string Kdf { get; set; } = "pbkdf2-sha256";
        [JsonProperty("iterations")] public int Iterations { get; set; }
        [JsonProperty("salt")] public string Salt { get; set; }
        [JsonProperty("sealed")] public string Sealed { get; set; }

        public static EncryptedServerList Seal(string plaintext, string password, int iterations = DefaultIterations)
        {
            // A new salt and nonce on every call means sealing the same text twice gives different
            // output, and GCM never sees a repeated nonce for one key.
            var salt = RandomBytes(16);
            var nonce = RandomBytes(NonceSize);
            var cipher = NewCipher(true, DeriveKey(password, salt, iterations), nonce);
            var data = Encoding.UTF8.GetBytes(plaintext);
            // GetOutputSize covers the ciphertext plus the 16-byte tag: a 100-byte plaintext gives
            // 116 bytes, so the blob below is 128.
            var ciphertextAndTag = new byte[cipher.GetOutputSize(data.Length)];
            int length = cipher.ProcessBytes(data, 0, data.Length, ciphertextAndTag, 0);
            cipher.DoFinal(ciphertextAndTag, length);

            var blob = new byte[NonceSize + ciphertextAndTag.Length];
            Buffer.BlockCopy(nonce, 0, blob, 0, NonceSize);
            Buffer.BlockCopy(ciphertextAndTag, 0, blob, NonceSize, ciphertextAndTag.Length);
            return new EncryptedServerList
            {
                Iterations = iterations,
                Salt = Convert.ToBase64String(salt),
                Sealed = Convert.ToBase64String(blob),
            };
        }

        public static EncryptedServerList Decode(string text)
        {
            try
            {
                // Returns null for valid JSON that is not an object or carries another format
                // value, so callers can go on to try other formats.
                if (JToken.Parse(text) is JObject json &&
                    (string)json["format"] == FormatName)
                {
                    return json.ToObject<EncryptedServerList>();
                }
            }
            catch (Exception e) when (e is JsonException || e is FormatException || e is ArgumentException)
            {
                // Not an encrypted document: let other formats have the text.
            }
            return null;
        }

        public string Encode() => JsonConvert.SerializeObject(this, Formatting.Indented);

        // A wrong password (or tampered data) versus an unrecognized format or
        // parameter stay distinguishable for the caller.
        public class WrongPasswordException : Exception { }
        public class UnsupportedException : Exception { }

        public string Open(string password)
        {
            // The parameters are checked before key derivation, so the iteration cap limits the
            // work a crafted document can demand.
            if (Version != 1 || Kdf != "pbkdf2-sha256" ||
                Iterations < 1 || Iterations > MaxIterations)
            {
                throw new UnsupportedException();
            }
            byte[] salt, blob;
            try
            {
                salt = Convert.FromBase64String(Salt ?? string.Empty);
                blob = Convert.FromBase64String(Sealed ?? string.Empty);
            }
            catch (FormatException) { throw new UnsupportedException(); }
            // The smallest accepted blob is 28 bytes: 12 for the nonce and 16 for the tag, with
            // empty ciphertext.
            if (blob.Length < NonceSize + TagBits / 8) throw new UnsupportedException();

            var nonce = new byte[NonceSize];
            Buffer.BlockCopy(blob, 0, nonce, 0, NonceSize);
            var cipher = NewCipher(false, DeriveKey(password, salt, Iterations), nonce);
            // When decrypting, GetOutputSize subtracts the tag: a 128-byte blob leaves 116 bytes
            // of input and at most 100 of plaintext.
            var plain = new byte[cipher.GetOutputSize(blob.Length - NonceSize)];
            try
            {
                int length = cipher.ProcessBytes(blob, NonceSize, blob.Length - NonceSize, plain, 0);
                // DoFinal verifies the tag. Only its failure maps to WrongPasswordException,
                // because encoding and parameter problems were already turned into
                // UnsupportedException above.
                length += cipher.DoFinal(plain, length);
                return Encoding.UTF8.GetString(plain, 0, length);
            }
            catch (InvalidCipherTextException) { throw new WrongPasswordException(); }
        }

        /// <summary>
        /// A null password is treated as empty, and the 256-bit output makes NewCipher run AES-256.
        /// </summary>
        private static KeyParameter DeriveKey(string password, byte[] salt, int iterations)
        {
            var generator = new Pkcs5S2ParametersGenerator(new Sha256Digest());
            generator.Init(Encoding.UTF8.GetBytes(password ?? string.Empty), salt, iterations);
            return (KeyParameter)generator.GenerateDerivedMacParameters(256);
        }

        private static GcmBlockCipher NewCipher(bool forEncryption, KeyParameter key, byte[] nonce)
        {
            var cipher = new GcmBlockCipher(new AesEngine());
            // Seal and Open must use the same tag length, because Open's minimum-size check
            // assumes a 16-byte tag.
            cipher.Init(forEncryption, new AeadParameters(key, TagBits, nonce));
            return cipher;
        }

        private static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            // Uses the system cryptographic random number generator, not System.Random, for both
            // salt and nonce.
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return bytes;
        }
    }
}
