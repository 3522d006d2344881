using System;
using System.IO;
using System.Text;

namespace Lyra.Core
{
    /// <summary>
    /// Stores one bridge credential; it never shows or logs it. Stored bytes are protected for the
    /// current user. The store cannot tell whether the credential is valid.
    /// </summary>
    public sealed class CredentialStore
    {
        public const int MaxSecretLength = 512;

        private readonly string file;
        private readonly ISecretProtector protector;

        public CredentialStore(string settingsDir, ISecretProtector protector)
        {
            this.protector = protector;
            file = Path.Combine(settingsDir, "bridge-credential.bin");
        }

        public bool HasStored => File.Exists(file);

        /// <summary>The credential, or null when none is stored. Garbled store is treated as empty.</summary>
        public string Load()
        {
            try
            {
                if (File.Exists(file))
                {
                    var bytes = protector.Unprotect(File.ReadAllBytes(file));
                    var text = Encoding.UTF8.GetString(bytes);
                    if (!string.IsNullOrWhiteSpace(text)) return text;
                }
            }
            catch
            {
                // could not read the store; act as if none is stored
            }
            // A pre-existing user environment variable is an optional bootstrap source.
            var env = Environment.GetEnvironmentVariable("DELL_SYNC_SECRET", EnvironmentVariableTarget.User)
                      ?? Environment.GetEnvironmentVariable("DELL_SYNC_SECRET");
            if (!string.IsNullOrWhiteSpace(env)) return env;
            return null;
        }

        /// <summary>An error message for an unusable credential, or null when it is acceptable.</summary>
        public static string Validate(string secret)
        {
            var t = (secret ?? "").Trim();
            if (t.Length == 0) return "The credential is empty.";
            if (t.Length > MaxSecretLength) return "The credential is unexpectedly long.";
            if (t.Contains(" ") || t.Contains("\t") || t.Contains("\r") || t.Contains("\n"))
                return "The credential should be a single token with no spaces.";
            return null;
        }

        public void Save(string secret)
        {
            var error = Validate(secret);
            if (error != null) throw new ArgumentException(error);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllBytes(file, protector.Protect(Encoding.UTF8.GetBytes(secret.Trim())));
        }

        public void Clear()
        {
            try
            {
                if (File.Exists(file)) File.Delete(file);
            }
            catch
            {
                // already absent or unreadable; nothing else to do
            }
        }
    }
}
