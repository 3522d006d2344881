/*
 * Describes a line's image placeholder and renders it back into tag form; a new placeholder
 * defaults to centered at full width.
 */
namespace Lyra.Core.Markup;

/// <summary>
/// Bild-Platzhalter einer Zeile (<c>&lt;image&gt;</c>) mit Schluessel, horizontaler Ausrichtung und Breite
/// (in Pixeln oder Prozent).
/// </summary>
public sealed record SongImage(string Key, ImageAlign Align, double Width, bool WidthIsPercent)
{
  public static SongImage Create(string key) => new(key, ImageAlign.Center, 100, true);

  /// <summary>
  /// Uses invariant culture with up to two decimals, e.g. 33.333 as a percentage gives "33.33%" and
  /// 640 otherwise gives "640px".
  /// </summary>
  public string WidthText =>
    Width.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) +
    (WidthIsPercent ? "%" : "px");

  /// <summary>Tag wie der exportierte Text ihn traegt, mit <c>align</c> und <c>width</c>.</summary>
  public string Tag =>
    $"<image key=\"{Key.Replace('"', '\'')}\" " +
    $"align=\"{Align.ToString().ToLowerInvariant()}\" " +
    $"width=\"{WidthText}\" />";
}
