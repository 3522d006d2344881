using System;

namespace Lyra.Core
{
    /// <summary>
    /// Localhost boundary for Ollama: fixed 127.0.0.1:11434 and an
    /// allowlist of paths.
    /// </summary>
    public static class OllamaEndpoint
    {
        public const string Base = "http://127.0.0.1:11434";

        public static readonly string[] AllowedPaths =
            { "/api/tags", "/api/chat", "/api/show" };

        public static Uri Build(string path)
        {
            if (Array.IndexOf(AllowedPaths, path) < 0)
                throw new ArgumentException("Path not allowed for local Ollama");
            return new Uri(Base + path);
        }

        public static bool IsAllowed(Uri u) =>
            u.Scheme == "http" && u.Host == "127.0.0.1" && u.Port == 11434 &&
            Array.IndexOf(AllowedPaths, u.AbsolutePath) >= 0;
    }

    /// <summary>Model capability gating the chat seam: only attempt chat
    /// when /api/show reports the completion capability.</summary>
    public static class OllamaModels
    {
        /// <summary>Examples: [completion, tools]; [embedding]; [] or missing
        /// capabilities is treated as unsupported.</summary>
        public static bool SupportsChat(string showJson)
        {
            using var doc = System.Text.Json.JsonDocument.Parse(showJson);
            if (!doc.RootElement.TryGetProperty("capabilities", out var caps) ||
                caps.ValueKind != System.Text.Json.JsonValueKind.Array)
                return false;
            foreach (var c in caps.EnumerateArray())
                if (c.ValueKind == System.Text.Json.JsonValueKind.String &&
                    c.GetString() == "completion")
                    return true;
            return false;
        }
    }
}
