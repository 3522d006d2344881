using System;
using System.Text.Json;

namespace Lyra.Core
{
    /// <summary>One command from the Sanctuary page: speak (with its text), stop-voice or status.</summary>
    public sealed record WebCommand(string Name, string? Text);

    /// <summary>
    /// Between the Sanctuary web page and this computer: navigation stays on the Sanctuary's origin, and only
    /// speak, stop-voice and status are taken, and only from a page on that origin.
    /// </summary>
    public static class WebMessageGate
    {
        /// <summary>The Sanctuary's address; its origin is the trusted one (the desktop sets it from its settings).</summary>
        public static string Sanctuary { get; set; } = "https://sanctuary.example/";

        /// <summary>True for the Sanctuary's own origin, given as <c>scheme://host[:port]</c>.</summary>
        public static bool IsTrustedOrigin(string origin) =>
            Uri.TryCreate(Sanctuary, UriKind.Absolute, out var home) &&
            string.Equals(origin, home.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase);

        /// <summary>The command in a web message <c>{"type":..., "text":...}</c>, or null when it is untrusted or unknown.</summary>
        public static WebCommand? Parse(string source, string webMessageAsJson)
        {
            if (!Uri.TryCreate(source, UriKind.Absolute, out var from) || !IsTrustedOrigin(from.GetLeftPart(UriPartial.Authority)))
                return null;
            try
            {
                using var doc = JsonDocument.Parse(webMessageAsJson);
                var r = doc.RootElement;
                if (r.ValueKind != JsonValueKind.Object || !r.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String)
                    return null;
                var name = type.GetString();
                if (name == "stop-voice" || name == "status") return new WebCommand(name, null);
                if (name != "speak" || !r.TryGetProperty("text", out var text) || text.ValueKind != JsonValueKind.String ||
                    string.IsNullOrWhiteSpace(text.GetString()))
                    return null;
                return new WebCommand(name, text.GetString());
            }
            catch (JsonException) { return null; }
        }
    }
}
