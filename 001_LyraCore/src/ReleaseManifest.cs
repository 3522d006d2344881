using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Lyra.Core
{
    /// <summary>What a signed <c>lyra-release.json</c> offers.</summary>
    public sealed record ReleaseInfo(string Version, string Channel, string Notes, string InstallerUrl, string InstallerSha256, long InstallerSize);

    /// <summary>
    /// The desktop release feed: <c>lyra-release.json</c>, signed with the release key (RSA PKCS#1 v1.5, SHA-256),
    /// names the installer by address, SHA-256 and size. Nothing is trusted before the signature is checked.
    /// </summary>
    public static class ReleaseManifest
    {
        // The public half of the release key.
        private const string Modulus = "oib3keKTMB/QO6CAikLrmRdyyBlFp68DzvgnFuimCQY2FqAc/w3VWigBc6La9QbpX7YDx5rYeWEcSeIJ6Uf4/gHyIA4y0cEPDnWU+iULBk1qzwDMrSEcwYeyBfPYDdstrEmb6IjvewFkRx4fudlWRxTLhyt6uWX9gGS1/qbGv1Ej5KPLIqSiJw+SWcSzFqNgXMe1IdjY++1/jfVpyWbaoskPRjGwk1KJ2c/uc/MOItP33VUHx/ZyK92QNa28rPHCoJAng7gPvL9bFi7ok+ybK/fEc1txtDTzNooMzkPT8BaIVPOaGz6kne981O4GoZKLJutjmgZddmyHunlhm7tW4w==";
        private const string Exponent = "AQAB";

        /// <summary>The release the manifest offers; throws with a readable message when the signature or manifest is bad.</summary>
        public static ReleaseInfo Verify(byte[] manifest, byte[] signature)
        {
            using (var rsa = RSA.Create())
            {
                rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(Modulus), Exponent = Convert.FromBase64String(Exponent) });
                bool valid;
                try { valid = rsa.VerifyData(manifest, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1); }
                catch (CryptographicException) { valid = false; }
                if (!valid) throw new InvalidDataException("the release signature does not match, so the release was not trusted.");
            }
            try
            {
                using var doc = JsonDocument.Parse(manifest);
                var r = doc.RootElement;
                string S(string k) => r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
                var size = r.TryGetProperty("installer_size", out var n) && n.TryGetInt64(out var bytes) ? bytes : -1;
                var info = new ReleaseInfo(S("version"), S("channel"), S("notes"), S("installer_url"), S("installer_sha256"), size);
                if (info.Version.Length == 0 || info.InstallerUrl.Length == 0 || info.InstallerSha256.Length == 0 || size < 0)
                    throw new InvalidDataException("the release manifest is incomplete.");
                return info;
            }
            catch (Exception e) when (e is JsonException || e is InvalidOperationException)
            {
                throw new InvalidDataException("the release manifest is not readable.");
            }
        }

        /// <summary>Compares dotted version numbers part by part (a missing part counts as 0).</summary>
        public static int CompareVersions(string a, string b)
        {
            var x = a.Split('.');
            var y = b.Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int p = i < x.Length && int.TryParse(x[i], out var px) ? px : 0;
                int q = i < y.Length && int.TryParse(y[i], out var qy) ? qy : 0;
                if (p != q) return p.CompareTo(q);
            }
            return 0;
        }

        /// <summary>Throws unless the downloaded installer is the one the signed manifest names.</summary>
        public static void CheckInstaller(ReleaseInfo info, byte[] installer)
        {
            if (installer.Length != info.InstallerSize)
                throw new InvalidDataException("the installer's size does not match the signed release.");
            using var sha = SHA256.Create();
            var hex = BitConverter.ToString(sha.ComputeHash(installer)).Replace("-", "");
            if (!string.Equals(hex, info.InstallerSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("the installer does not match the signed release.");
        }
    }
}
