namespace Lyra.Core.Markup;

/// <summary>
/// A run of text sharing one style and indent. An anchor run carries the
/// anchor's name and an empty <see cref="Text"/>, so it counts as no word.
/// </summary>
/// <remarks>
/// An anchor is a run rather than a field so that an edit that splits or
/// merges a line carries the anchor's tag with its words.
/// </remarks>
public sealed record Run(string Text, RunStyle Style, int Indent = 0, string? AnchorName = null)
{
    /// <summary>This run carries a nav anchor rather than text of its own.</summary>
    public bool IsAnchor => AnchorName != null;
}

/// <summary>
/// One slide of a song: its name — <c>&lt;slide name="…"&gt;</c>, empty when
/// untagged — and its lines, in order, with the styling each one carries.
/// </summary>
public sealed record Slide(string Name, IReadOnlyList<DocLine> Lines)
{
    /// <summary>
    /// The anchors a slide's lines carry, in the order their tags stand.
    /// Read off the runs, so they move with their lines.
    /// </summary>
    public IReadOnlyList<Anchor> Anchors { get; } = Lines
        .SelectMany((line, index) => line.Runs
            .Where(r => r.IsAnchor)
            .Select(r => new Anchor(r.AnchorName!, index)))
        .ToList();
}
