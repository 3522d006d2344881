/*
 * Scans bracket markup with one regex and returns the spans for the editor to color, sorted by
 * start. Every tag match becomes a span whose kind comes from its name. An opening style tag
 * pushes the position where its content begins onto a stack kept per name, and a matching closing
 * tag pops that stack to emit the style span between the two. Names are compared
 * case-insensitively, so "<B>" pairs with "</b>".
 */
using System.Text.RegularExpressions;

namespace Lyra.Core.Markup;

/// <summary>
/// Where the editable song's bracket markup is, for the editor to color.
///
/// Every tag is highlighted as a whole tag. Only the <c>b</c>, <c>i</c>, <c>refrain</c>,
/// <c>aside</c> and <c>special</c> pairs also get a style span between their own opening
/// and closing tags.
/// </summary>
public static partial class MarkupHighlighter
{
    private static readonly Dictionary<string, MarkupSpanKind> Styles = new(StringComparer.OrdinalIgnoreCase)
    {
        ["b"] = MarkupSpanKind.Bold,
        ["i"] = MarkupSpanKind.Italic,
        ["refrain"] = MarkupSpanKind.Refrain,
        ["aside"] = MarkupSpanKind.Aside,
        ["special"] = MarkupSpanKind.Aside,
    };

    public static IReadOnlyList<MarkupSpan> Spans(string text)
    {
        var result = new List<MarkupSpan>();
        if (string.IsNullOrEmpty(text))
            return result;

        // One stack per style name makes nested same-name pairs close innermost first. A closing
        // tag with no open partner adds only its own tag span.
        var open = new Dictionary<string, Stack<int>>(StringComparer.OrdinalIgnoreCase);
        foreach (Match tag in TagRegex().Matches(text))
        {
            bool closing = tag.Groups[1].Length > 0;
            string name = tag.Groups[2].Value;
            result.Add(new(tag.Index, tag.Length, TagKind(name)));

            if (!Styles.TryGetValue(name, out var kind))
                continue;

            if (!closing)
            {
                if (!open.TryGetValue(name, out var stack))
                    open[name] = stack = [];
                stack.Push(tag.Index + tag.Length);
            }
            else if (open.TryGetValue(name, out var stack) && stack.Count > 0)
            {
                int start = stack.Pop();
                // The span stops before the closing tag. For example, "<b>hi</b>" gives a Bold
                // span starting at 3 with length 2.
                result.Add(new(start, tag.Index - start, kind));
            }
        }

        // A style that is still open runs to the end of the text.
        foreach (var (name, stack) in open)
            foreach (int start in stack)
                result.Add(new(start, text.Length - start, Styles[name]));

        // Empty pairs such as <b></b> leave zero-length spans; drop them.
        result.RemoveAll(s => s.Length <= 0);
        // Orders by start only. List.Sort is unstable, so spans with the same start have no
        // defined order.
        result.Sort((a, b) => a.Start.CompareTo(b.Start));
        return result;
    }

    /// <summary>
    /// Names outside this switch, the style tags included, get the plain Tag kind. "jumpmark" is
    /// colored like "anchor".
    /// </summary>
    private static MarkupSpanKind TagKind(string name) => name.ToLowerInvariant() switch
    {
        "anchor" or "jumpmark" => MarkupSpanKind.AnchorTag,
        "slide" => MarkupSpanKind.SlideTag,
        "image" => MarkupSpanKind.ImageTag,
        _ => MarkupSpanKind.Tag,
    };

    /// <summary>
    /// Group 1 holds the slash of a closing tag, or is empty; group 2 holds the name. The tag body
    /// may contain no '&lt;' or '&gt;'.
    /// </summary>
    [GeneratedRegex("<(/?)([A-Za-z][A-Za-z0-9]*)\\b[^<>]*>")]
    private static partial Regex TagRegex();
}
