using System;
using System.Security.Cryptography;
using System.Text;

namespace Ralmelix.Core
{
    public static class Cryptography
    {
        /// <summary>
        /// Decrypts base64 AES-128 ECB (PKCS7) ciphertext with the UTF-8 bytes of key as the key.
        /// Null when the key, the data or the padding is not valid.
        /// </summary>
        public static string? DecryptAES128ECB(string base64Data, string key)
        {
            try
            {
                using var aes = Aes.Create();
                aes.Key = Encoding.UTF8.GetBytes(key);
                var plain = aes.DecryptEcb(Convert.FromBase64String(base64Data), PaddingMode.PKCS7);
                return Encoding.UTF8.GetString(plain);
            }
            catch (Exception ex) when (ex is CryptographicException || ex is FormatException || ex is ArgumentException)
            {
                return null;
            }
        }
    }
}
