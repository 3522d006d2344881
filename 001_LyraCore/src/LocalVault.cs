/*
 * Seals a byte payload under a passphrase into a UTF-8 JSON document and opens it again. Seal
 * draws a fresh salt and IV, derives separate AES and HMAC keys from the passphrase and salt
 * through Derive, encrypts with AES-CBC, then tags iv followed by ciphertext with HMAC-SHA256.
 * Open recomputes and compares that tag before decrypting, and reports every failure as null.
 * Changing Schema or Iterations makes earlier vaults fail to open, because Open checks the schema
 * string and always derives with the current Iterations, never reading the stored kdf field.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lyra.Core
{
    /// <summary>
    /// Lyra's own sealed vault. PBKDF2-SHA256 -> Encrypt-then-MAC AES-CBC,
    /// where the HMAC covers iv|ciphertext.
    /// The passphrase is never stored.
    /// </summary>
    public static class LocalVault
    {
        public const string Schema = "lyra.local-vault/1";
        public const int MinPassphrase = 8;
        /// <summary>
        /// Each Derive call runs this many HMAC computations; the kdf field only labels the count.
        /// </summary>
        private const int Iterations = 100_000;
        private const int SaltLen = 16;
        private const int IvLen = 16;
        private const int KeyLen = 32;

        /// <summary>
        /// Returns a user-facing message, or null when the pair is acceptable. Length is checked
        /// first, so a short passphrase reports the length message even if the two differ, and a
        /// null passphrase counts as empty.
        /// </summary>
        public static string ValidatePassphrase(string passphrase, string confirmation)
        {
            passphrase ??= "";
            if (passphrase.Length < MinPassphrase) return $"Use at least {MinPassphrase} characters.";
            if (passphrase != confirmation) return "The two passphrases don't match.";
            return null;
        }

        public static byte[] Seal(string passphrase, byte[] plaintext)
        {
            // A new salt and IV on every call mean sealing the same plaintext twice gives
            // different output.
            byte[] salt = RandomBytes(SaltLen), iv = RandomBytes(IvLen);
            byte[] ciphertext;
            using (var aes = Aes.Create())
            {
                // Purpose 1 yields the encryption key and purpose 2 the MAC key, so both come from
                // one salt yet differ.
                aes.Key = Derive(passphrase, salt, 1);
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                using var enc = aes.CreateEncryptor();
                ciphertext = enc.TransformFinalBlock(plaintext, 0, plaintext.Length);
            }
            byte[] tag = Hmac(Derive(passphrase, salt, 2),
                              Concat(iv, ciphertext));
            var doc = new
            {
                schema = Schema,
                kdf = $"pbkdf2-sha256-{Iterations}",
                salt = B64(salt),
                iv = B64(iv),
                hmac = B64(tag),
                ciphertext = B64(ciphertext)
            };
            return Encoding.UTF8.GetBytes(JsonSerializer.Serialize(doc));
        }

        /// <summary>Returns plaintext, or null for any wrong-passphrase/corrupt case.</summary>
        public static byte[] Open(string passphrase, byte[] vaultBytes)
        {
            try
            {
                // A missing property or bad base64 throws here, and the catch below turns it into
                // null.
                using var doc = JsonDocument.Parse(vaultBytes);
                var r = doc.RootElement;
                if (r.GetProperty("schema").GetString() != Schema) return null;
                byte[] salt = UnB64(r.GetProperty("salt").GetString());
                byte[] iv = UnB64(r.GetProperty("iv").GetString());
                byte[] tag = UnB64(r.GetProperty("hmac").GetString());
                byte[] ciphertext = UnB64(r.GetProperty("ciphertext").GetString());

                byte[] expect = Hmac(Derive(passphrase, salt, 2),
                                     Concat(iv, ciphertext));
                // The tag is checked before decrypting, so a wrong passphrase or altered file is
                // rejected without running AES.
                if (!FixedTimeEquals(tag, expect)) return null;

                using var aes = Aes.Create();
                aes.Key = Derive(passphrase, salt, 1);
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                using var dec = aes.CreateDecryptor();
                // Padding errors also throw and become null through the catch.
                return dec.TransformFinalBlock(ciphertext, 0, ciphertext.Length);
            }
            catch { return null; }
        }

        /// <summary>Domain-separated fixed-32-byte PBKDF2 block.</summary>
        private static byte[] Derive(string passphrase, byte[] salt, byte purpose)
        {
            // Computes one PBKDF2-HMAC-SHA256 block over salt followed by the purpose byte. With a
            // 16-byte salt the first HMAC input is 16 + 1 + 4 = 21 bytes.
            byte[] input = Concat(salt, new[] { purpose });
            using var h = new HMACSHA256(Encoding.UTF8.GetBytes(passphrase));
            // U_1 = HMAC(P, salt || INT(1))
            byte[] u = h.ComputeHash(Concat(input, new byte[] { 0, 0, 0, 1 }));
            byte[] result = (byte[])u.Clone();
            // Runs Iterations − 1 more times, so Iterations HMACs in total, each XORed into the
            // 32-byte result.
            for (int i = 1; i < Iterations; i++)
            {
                u = h.ComputeHash(u);
                for (int j = 0; j < result.Length; j++) result[j] ^= u[j];
            }
            return result;
        }

        private static byte[] Hmac(byte[] key, byte[] data)
        {
            using var h = new HMACSHA256(key);
            return h.ComputeHash(data);
        }

        private static byte[] Concat(byte[] a, byte[] b)
        {
            // Example: 16 bytes and 1 byte give 17 bytes, with b starting at index 16.
            var r = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, r, 0, a.Length);
            Buffer.BlockCopy(b, 0, r, a.Length, b.Length);
            return r;
        }

        private static bool FixedTimeEquals(byte[] a, byte[] b)
        {
            // Equal-length inputs are scanned to the end with no early exit, so timing does not
            // reveal where the first difference lies.
            if (a.Length != b.Length) return false;
            int diff = 0;
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }

        private static byte[] RandomBytes(int n)
        {
            using var rng = RandomNumberGenerator.Create();
            var b = new byte[n];
            rng.GetBytes(b);
            return b;
        }

        private static string B64(byte[] b) => Convert.ToBase64String(b);
        private static byte[] UnB64(string s) => Convert.FromBase64String(s);
    }
}
