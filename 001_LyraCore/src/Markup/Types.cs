/*
 * Defines the records the markup editor shares: song lines built from runs or a single image,
 * named anchors, completion snippets and highlight spans. It also completes typed markup.
 * MarkupCompletion.At reads only the text before the caret. A '<' just before the caret yields the
 * fixed tag list, and an open quote after an image's align or width attribute yields that
 * attribute's values. Each result also carries the position where the replaced text starts, so the
 * editor splices the chosen item in rather than appending it.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Lyra.Core.Markup;

public sealed record Anchor(string Name, int LineIndex);

/// <summary>One insertable snippet for the text editor's completion popup. Caret is the
/// <c>|</c> position inside Insert.</summary>
public sealed record CompletionItem(string Label, string Insert, int Caret, string HelpKey, bool PicksImage = false);

/// <summary>A text line: flowing runs, or an image (which has no text at all).</summary>
public sealed record DocLine(IReadOnlyList<Run> Runs, SongImage? Image = null)
{
    public static DocLine Picture(SongImage image) => new([], image);

    /// <summary>
    /// Joins the text of every non-anchor run, so anchor runs never count as visible text.
    /// </summary>
    public string PlainText => string.Concat(Runs.Where(r => !r.IsAnchor).Select(r => r.Text));

    /// <summary>
    /// An image line is never blank, even though its PlainText is empty.
    /// </summary>
    public bool IsBlank => Image is null && string.IsNullOrWhiteSpace(PlainText);

    /// <summary>The saved <c>&lt;indent n=""&gt;</c> of this line's text. Folding an anchor line
    /// reparses onto the tag's own (often empty) line, so the indent is its dominant run, not the
    /// first — else a fold, or an edit anywhere in the document, silently eats an indent.</summary>
    public int Indent => (Runs.FirstOrDefault(r => !r.IsAnchor && !string.IsNullOrWhiteSpace(r.Text)) ?? Runs.FirstOrDefault(r => !r.IsAnchor))?.Indent ?? 0;

    public bool Has(RunStyle style)
    {
        var content = Runs.Where(r => !r.IsAnchor && !string.IsNullOrWhiteSpace(r.Text)).ToList();
        // True only when every run with visible text carries the flag, so a line with no such
        // runs, including an image line, returns false.
        return content.Count > 0 && content.All(r => r.Style.HasFlag(style));
    }
}

/// <summary>
/// Completion for the editor's bracket markup: <c>&lt;</c> opens the tag list, and the
/// <c>=\"</c> after an image's <c>align</c> or <c>width</c> attribute opens its values.
/// </summary>
public static partial class MarkupCompletion
{
    /// <summary>The <c>|</c> in a snippet marks where the caret lands; it is removed from the insert.</summary>
    private static CompletionItem Tag(string label, string snippet, string helpKey) =>
        new(label, snippet.Replace("|", ""), snippet.IndexOf('|'), helpKey);

    /// <summary>
    /// Items in the order the list offers them after '&lt;'. For example, "&lt;b&gt;|&lt;/b&gt;"
    /// becomes Insert "&lt;b&gt;&lt;/b&gt;" with Caret 3. The image entry has an empty insert and
    /// sets PicksImage instead.
    /// </summary>
    private static readonly CompletionItem[] Tags =
    [
        Tag("refrain", "<refrain>|</refrain>", "editor.tool.refrainTip"),
        Tag("aside", "<aside>|</aside>", "editor.tool.asideTip"),
        Tag("anchor", "<anchor name=\"|\" />", "editor.tool.anchorTip"),
        Tag("slide", "<slide name=\"|\" />", "editor.tool.slideTip"),
        new CompletionItem("image", "", 0, "editor.tool.imageTip", PicksImage: true),
        Tag("b", "<b>|</b>", "editor.tool.bold"),
        Tag("i", "<i>|</i>", "editor.tool.italic"),
        Tag("indent", "<indent n=\"1\">|</indent>", "editor.tool.indent"),
    ];

    /// <summary>The values an attribute accepts, by attribute name.</summary>
    private static readonly Dictionary<string, string[]> Values = new()
    {
        ["align"] = ["left", "center", "right"],
        ["width"] = ["100%", "75%", "50%", "25%"],
    };

    /// <summary>The items completing the text before the caret, and how much of that text they
    /// replace — so picking one splices it in rather than appending.</summary>
    public static (int Start, IReadOnlyList<CompletionItem> Items) At(string text, int caret)
    {
        // A caret at 0 or past the end offers nothing, which keeps text[caret - 1] below in range.
        if (caret < 1 || caret > text.Length)
            return (caret, []);

        // Start is caret - 1, so picking a tag also replaces the typed '<'. For example, "x<" with
        // caret 2 gives start 1.
        if (text[caret - 1] == '<')
            return (caret - 1, Tags);

        // Only the text before the caret is matched, and the regex needs the quote as its last
        // character, so typing a value's first letter ends the value list.
        var inside = ImageAttribute().Match(text[..caret]);
        if (inside.Success)
        {
            var name = inside.Groups[1].Value;
            // Group 1 can only be align or width, both keys of Values, so the lookup always finds
            // a list. Each item's caret lands after the value, nothing before the caret is
            // replaced, and the help key is, for example, "editor.align".
            return (caret, [.. Values[name].Select(v => new CompletionItem(v, v, v.Length, "editor." + name))]);
        }

        return (caret, []);
    }

    // Matches only right after an image attribute's opening quote.
    [GeneratedRegex("<image\\b[^<>]*\\b(align|width)=\"$")]
    private static partial Regex ImageAttribute();
}
