/*
 * Represents a parsed song as slides and gives flattened views over them in slide order: every
 * line, every anchor, the joined plain text, the first non-blank line and the image keys.
 */
namespace Lyra.Core.Markup;

/// <summary>
/// Ein geparstes Lied: Folien mit ihren Zeilen und Sprungmarken.
/// </summary>
public sealed record SongDocument(IReadOnlyList<Slide> Slides)
{
  public static SongDocument Parse(string text) => MarkupParser.Parse(text);

  /// <summary>
  /// Alle Zeilen ueber alle Folien hinweg.
  /// </summary>
  public IReadOnlyList<DocLine> Lines { get; } =
    Slides.SelectMany(s => s.Lines).ToList();

  /// <summary>
  /// Alle Sprungmarken (<c>&lt;anchor /&gt;</c>) ueber alle Folien hinweg, in Reihenfolge.
  /// </summary>
  public IReadOnlyList<Anchor> Anchors { get; } =
    Slides.SelectMany(s => s.Anchors).ToList();

  /// <summary>
  /// Joins each line's plain text with a single newline, so blank lines stay as empty entries and
  /// slide boundaries add no extra separator.
  /// </summary>
  public string PlainText =>
    string.Join('\n', Lines.Select(l => l.PlainText));

  /// <summary>
  /// Erste nicht-leere Zeile, getrimmt; leer wenn keine vorhanden ist.
  /// </summary>
  public string FirstLine =>
    Lines.FirstOrDefault(l => !l.IsBlank)?.PlainText.Trim() ?? "";

  /// <summary>
  /// Die <see cref="SongImage.Key"/>s aller <c>&lt;image&gt;</c>-Platzhalter in Reihenfolge.
  /// </summary>
  public IEnumerable<string> ImageKeys =>
    Lines.Where(l => l.Image is not null).Select(l => l.Image!.Key);
}
