using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Ralmelix.Core
{
    public enum DomainListSignatureStatus
    {
        Unsigned,
        Valid,
        Invalid,
    }

    public sealed class DomainListSignatureResult
    {
        public DomainListSignatureStatus Status { get; internal set; }

        // The list's non-comment lines.
        public IList<string> Domains { get; internal set; }

        // Valid only: the verified header's key id and timestamp.
        public string Kid { get; internal set; }

        public long Ts { get; internal set; }
    }

    public static class DomainListSignature
    {
        private const string Prefix = "# ralmelix-sig ";

        // Fixed P-256 SubjectPublicKeyInfo DER head: SEQUENCE, AlgorithmIdentifier
        // (ecPublicKey, secp256r1), BIT STRING of a 65-byte uncompressed point.
        private static readonly byte[] P256SpkiHeader = new byte[]
        {
            0x30, 0x59, 0x30, 0x13, 0x06, 0x07, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x02,
            0x01, 0x06, 0x08, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x03, 0x01, 0x07, 0x03,
            0x42, 0x00, 0x04,
        };

        private static readonly Regex TsPattern = new Regex("^[0-9]{1,12}$");

        public static DomainListSignatureResult Verify(string plaintext, IDictionary<string, string> keys)
        {
            var lines = plaintext.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None)
                .Select(line => line.Trim())
                .Where(line => line.Length > 0)
                .ToList();

            var signed = lines.Where(line => !line.StartsWith("#", StringComparison.Ordinal)).ToList();
            var signature = lines.Where(line => line.StartsWith(Prefix, StringComparison.Ordinal)).ToList();
            var result = new DomainListSignatureResult { Status = DomainListSignatureStatus.Invalid, Domains = signed };

            if (signature.Count == 0)
            {
                result.Status = DomainListSignatureStatus.Unsigned;
                return result;
            }

            var parts = signature[0].Substring(Prefix.Length).Split(' ');
            if (signature.Count != 1 || parts.Length != 4 || parts[0] != "v1"
                || !TsPattern.IsMatch(parts[2]) || !keys.TryGetValue(parts[1], out var keyBase64))
            {
                return result;
            }

            try
            {
                var sig = Convert.FromBase64String(parts[3]);
                var spki = Convert.FromBase64String(keyBase64);
                if (sig.Length != 64 || spki.Length != P256SpkiHeader.Length + 64
                    || !spki.Take(P256SpkiHeader.Length).SequenceEqual(P256SpkiHeader))
                {
                    return result;
                }

                // ECCPUBLICBLOB carries raw x||y with no SPKI and no version
                // byte: magic "ECS1" (BCRYPT_ECDSA_PUBLIC_P256_MAGIC) || cbKey 32.
                var blob = BitConverter.GetBytes(827540293).Concat(BitConverter.GetBytes(32))
                    .Concat(spki.Skip(P256SpkiHeader.Length)).ToArray();
                var body = Encoding.UTF8.GetBytes(string.Join("\n", new[] { "ralmelix-domain-list", "v1", parts[1], parts[2] }.Concat(signed)));
                using (var key = System.Security.Cryptography.CngKey.Import(blob, System.Security.Cryptography.CngKeyBlobFormat.EccPublicBlob))
                using (var ecdsa = new System.Security.Cryptography.ECDsaCng(key))
                {
                    if (!ecdsa.VerifyData(body, sig, HashAlgorithmName.SHA256))
                    {
                        return result;
                    }
                }
            }
            // Any parse, import, or verify fault is just not Valid, never
            // a thrown exception into the caller.
            catch (FormatException) { return result; }
            catch (System.Security.Cryptography.CryptographicException) { return result; }

            result.Status = DomainListSignatureStatus.Valid;
            result.Kid = parts[1];
            result.Ts = long.Parse(parts[2]);
            return result;
        }
    }
}
