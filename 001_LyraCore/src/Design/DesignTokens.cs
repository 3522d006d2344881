using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Lyra.Core.Design;

/// <summary>
/// The design tokens as data, parsed from <c>design/tokens.json</c> — THE
/// single source for the visual values. Built to be generated into more than
/// one target: <see cref="ToAxaml"/> produces the desktop ResourceDictionary,
/// and <see cref="ToCss"/> produces the web stylesheet from the same parsed
/// instance. Two hand-maintained copies of a color is two copies that
/// disagree; one source and two generated files cannot.
/// </summary>
public sealed class DesignTokens
{
    /// <summary>Colors as (name, light, dark), in source order.</summary>
    public required IReadOnlyList<(string Name, string Light, string Dark)> Colors { get; init; }

    /// <summary>Radii as (name, pixels), in source order.</summary>
    public required IReadOnlyList<(string Name, double Value)> Radius { get; init; }

    public required IReadOnlyList<(string Name, double Value)> Space { get; init; }

    /// <summary>Font values; numeric values are kept as invariant number
    /// text, the rest as font family strings.</summary>
    public required IReadOnlyList<(string Name, string Value)> Font { get; init; }

    public static DesignTokens Parse(string json)
    {
        using var document = JsonDocument.Parse(json,
            new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
        var root = document.RootElement;
        return new DesignTokens
        {
            Colors = root.GetProperty("color").EnumerateObject()
                .Select(p => (p.Name, p.Value.GetProperty("light").GetString()!,
                    p.Value.GetProperty("dark").GetString()!)).ToList(),
            Radius = root.GetProperty("radius").EnumerateObject()
                .Select(p => (p.Name, p.Value.GetDouble())).ToList(),
            Space = root.GetProperty("space").EnumerateObject()
                .Select(p => (p.Name, p.Value.GetDouble())).ToList(),
            Font = root.GetProperty("font").EnumerateObject()
                .Select(p => (p.Name, p.Value.ValueKind == JsonValueKind.Number
                    ? p.Value.GetDouble().ToString(CultureInfo.InvariantCulture)
                    : p.Value.GetString()!)).ToList(),
        };
    }

    /// <summary>Pascal-cases a kebab segment for the XAML keys:
    /// <c>danger-strong</c> -> <c>DangerStrong</c>.</summary>
    public static string Pascal(string name) =>
        string.Concat(name.Split('-').Select(p => char.ToUpperInvariant(p[0]) + p[1..]));

    /// <summary>The Avalonia ResourceDictionary, produced deterministically so
    /// it can be compared to the committed file byte for byte.</summary>
    public string ToAxaml()
    {
        var sb = new StringBuilder();
        sb.AppendLine("<!-- Generated from design/tokens.json by the Lyra.Tools command \"tokens\". Do not edit. -->");
        sb.AppendLine("<ResourceDictionary xmlns=\"https://github.com/avaloniaui\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\">");
        sb.AppendLine("  <ResourceDictionary.ThemeDictionaries>");
        foreach (var theme in new[] { "Light", "Dark" })
        {
            sb.AppendLine($"    <ResourceDictionary x:Key=\"{theme}\">");
            foreach (var (name, light, dark) in Colors)
            {
                var value = ToAxamlColor(theme == "Light" ? light : dark);
                sb.AppendLine($"      <Color x:Key=\"Lyra.{Pascal(name)}.Color\">{value}</Color>");
                sb.AppendLine($"      <SolidColorBrush x:Key=\"Lyra.{Pascal(name)}\" Color=\"{value}\" />");
            }
            // Avalonia's own accent keys take the token accent.
            var accent = Colors.First(c => c.Name == "accent-base");
            var accentValue = ToAxamlColor(theme == "Light" ? accent.Light : accent.Dark);
            sb.AppendLine($"      <Color x:Key=\"SystemAccentColor\">{accentValue}</Color>");
            sb.AppendLine($"      <Color x:Key=\"SystemAccentColorDark1\">{accentValue}</Color>");
            sb.AppendLine($"      <Color x:Key=\"SystemAccentColorLight1\">{accentValue}</Color>");
            sb.AppendLine("    </ResourceDictionary>");
        }
        sb.AppendLine("  </ResourceDictionary.ThemeDictionaries>");
        foreach (var (name, value) in Radius)
        {
            var number = value.ToString(CultureInfo.InvariantCulture);
            sb.AppendLine($"  <CornerRadius x:Key=\"Lyra.Radius.{Pascal(name)}\">{number}</CornerRadius>");
        }
        foreach (var (name, value) in Space)
            sb.AppendLine($"  <x:Double x:Key=\"Lyra.Space.{name}\">{value.ToString(CultureInfo.InvariantCulture)}</x:Double>");
        foreach (var (name, value) in Font.Where(f => f.Name.StartsWith("size-", StringComparison.Ordinal)))
            sb.AppendLine($"  <x:Double x:Key=\"Lyra.Font.{Pascal(name)}\">{value}</x:Double>");
        sb.AppendLine("</ResourceDictionary>");
        return sb.ToString().Replace("\r\n", "\n");
    }

    /// <summary>The web stylesheet: the color custom properties for both
    /// themes plus radius, space and font. Only what the tokens own is
    /// here.</summary>
    public string ToCss()
    {
        var sb = new StringBuilder();
        sb.AppendLine("/* Generated from design/tokens.json by `dotnet run --project src/Lyra.Tools -- tokens`. Do not edit. */");
        sb.AppendLine(":root {");
        foreach (var (name, value) in Radius)
            sb.AppendLine($"  --lyra-radius-{name}: {value.ToString(CultureInfo.InvariantCulture)}px;");
        foreach (var (name, value) in Space)
            sb.AppendLine($"  --lyra-space-{name}: {value.ToString(CultureInfo.InvariantCulture)}px;");
        foreach (var (name, value) in Font)
            sb.AppendLine(name.StartsWith("size-", StringComparison.Ordinal)
                ? $"  --lyra-font-{name}: {value}px;"
                : $"  --lyra-font-{name}: \"{value}\";");
        sb.AppendLine("}");

        void colors(string selector, Func<(string Name, string Light, string Dark), string> pick)
        {
            sb.AppendLine(selector + " {");
            foreach (var c in Colors)
                sb.AppendLine($"  --lyra-{c.Name}: {pick(c)};");
            sb.AppendLine("}");
        }

        colors(":root, :root[data-theme=\"light\"]", c => c.Light);
        sb.AppendLine("@media (prefers-color-scheme: dark) {");
        sb.Append("  ");
        colors(":root:not([data-theme=\"light\"])", c => c.Dark);
        sb.AppendLine("}");
        colors(":root[data-theme=\"dark\"]", c => c.Dark);
        return sb.ToString().Replace("\r\n", "\n");
    }

    /// <summary>#RRGGBBAA (the tokens' notation) to Avalonia's #AARRGGBB.</summary>
    public static string ToAxamlColor(string value) =>
        value.Length == 9 && value[0] == '#'
            ? "#" + value.Substring(7, 2) + value.Substring(1, 6)
            : value;
}
