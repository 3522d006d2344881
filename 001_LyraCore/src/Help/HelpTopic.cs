namespace Lyra.Core.Help;

/// <summary>
/// One page of the per-application help: a title, a stable identifier (used by
/// <c>[topic]</c> links and from the code), and its blocks.
/// </summary>
public sealed record HelpTopic(string Id, string Title, IReadOnlyList<HelpBlock> Blocks)
{
    /// <summary>Whether a search finds this topic — title or any block text.</summary>
    public bool Matches(string text) =>
        text.Length == 0 ||
        Title.Contains(text, StringComparison.OrdinalIgnoreCase) ||
        Blocks.Any(b =>
            b.Text.Contains(text, StringComparison.OrdinalIgnoreCase) ||
            b.Keys.Contains(text, StringComparison.OrdinalIgnoreCase));
}
