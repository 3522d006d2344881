/*
 * Turns typed text into the stored tag form, merges it into a tag set, and adds '#' for display.
 */
namespace Lyra.Core.Model;

/// <summary>The tag vocabulary the editor and the filter agree on.</summary>
public static class SongTags
{
    /// <summary>Without the '#'; free to type, so it has to be made safe.</summary>
    public static string Normalize(string text)
    {
        // For example, " #Advent Hymns! " is trimmed, loses the '#', is lowercased, has its space
        // turned into '-' and loses the '!', giving "advent-hymns".
        var cleaned = new string((text ?? "").Trim().TrimStart('#').Trim().ToLowerInvariant()
            .Select(c => char.IsWhiteSpace(c) ? '-' : c)
            .Where(c => char.IsLetterOrDigit(c) || c is '-' or '_')
            .ToArray());
        return cleaned.Trim('-');
    }

    public static IReadOnlyList<string> Add(IEnumerable<string> tags, string text)
    {
        var normalized = Normalize(text);
        var result = tags.ToList();
        if (normalized.Length > 0 && !result.Contains(normalized))
            result.Add(normalized);
        // Empty or duplicate input leaves the set unchanged, but the set is still returned in
        // ordinal order.
        return result.Order(StringComparer.Ordinal).ToList();
    }

    public static string Label(string tag) => '#' + tag;
}
