/*
 * Turns help-file text into a list of topics in one pass over its lines. Each line first has host
 * variables filled, then is classed by its prefix as a topic title, heading, bullet, code, tagged
 * row or paragraph text. Paragraph text builds up across lines until a blank line or any other
 * block ends it. A new title, or the end of input, closes the current topic. Lines before the
 * first title are dropped.
 */
using System.Text.RegularExpressions;

namespace Lyra.Core.Help;

/// <summary>
/// Reads the help files: <c>#&#160;Title {#id}</c> opens a topic; on its own line
/// <c>[keys] a :: b</c> is a two-column row; <c>[link] url :: Label</c> opens a browser;
/// <c>[topic] id :: Label</c> jumps within the window; <c>{appVersion}</c> fills from the host.
/// Four spaces is code that keeps its whitespace; a blank line is a new paragraph.
/// </summary>
public static partial class HelpDocument
{
    public static IReadOnlyList<HelpTopic> Parse(
        string text, IReadOnlyDictionary<string, string>? variables = null)
    {
        var topics = new List<HelpTopic>();
        string? id = null;
        var title = "";
        var blocks = new List<HelpBlock>();
        var paragraph = new System.Text.StringBuilder();
        // Emits the gathered lines, already joined by single spaces, as one Paragraph block. It
        // does nothing when no lines have been gathered.
        void EndParagraph()
        {
            if (paragraph.Length == 0)
                return;
            blocks.Add(new HelpBlock(HelpBlockKind.Paragraph, paragraph.ToString()));
            paragraph.Clear();
        }
        void EndTopic()
        {
            EndParagraph();
            if (id is not null)
                topics.Add(new HelpTopic(id, title, blocks));
            // A fresh list is needed because the finished topic keeps a reference to the old one.
            blocks = [];
        }

        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            // Variables are filled before the line is classified, so a value that begins with a
            // prefix such as "- " changes how the line is read.
            var line = Fill(raw.TrimEnd(), variables);
            if (line.StartsWith("# ", StringComparison.Ordinal))
            {
                EndTopic();
                var m = TopicLine().Match(line);
                title = m.Success ? m.Groups["title"].Value.Trim() : line[2..].Trim();
                // Without a {#id} suffix, the id is the lowercased letters and digits of the
                // title; for example, "# Song Lists!" gives "songlists".
                id = m.Success ? m.Groups["id"].Value : Slug(title);
                continue;
            }
            if (id is null)
                continue;                       // preamble before the first topic
            if (line.Length == 0)
            {
                EndParagraph();
                continue;
            }
            if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                EndParagraph();
                blocks.Add(new HelpBlock(HelpBlockKind.Heading, line[3..].Trim()));
            }
            else if (line.StartsWith("- ", StringComparison.Ordinal))
            {
                EndParagraph();
                blocks.Add(new HelpBlock(HelpBlockKind.Bullet, line[2..].Trim()));
            }
            else if (line.StartsWith("    ", StringComparison.Ordinal))
            {
                EndParagraph();
                // Code keeps everything after the first four spaces, including deeper indentation;
                // trailing spaces were already trimmed.
                blocks.Add(new HelpBlock(HelpBlockKind.Code, line[4..]));
            }
            else if (Tagged().Match(line) is { Success: true } tagged)
            {
                EndParagraph();
                var left = tagged.Groups["left"].Value.Trim();
                var right = tagged.Groups["right"].Value.Trim();
                // Any tag other than keys or link is topic, since the regex allows only those
                // three.
                blocks.Add(tagged.Groups["tag"].Value switch
                {
                    "keys" => new HelpBlock(HelpBlockKind.Keys, right, Keys: left),
                    "link" => new HelpBlock(HelpBlockKind.Link, right, Target: left),
                    _ => new HelpBlock(HelpBlockKind.TopicLink, right, Target: left)
                });
            }
            else
            {
                if (paragraph.Length > 0) paragraph.Append(' ');
                paragraph.Append(line.Trim());
            }
        }
        EndTopic();
        return topics;
    }

    /// <summary>
    /// Unknown names stay as written; for example, {foo} remains "{foo}" when the dictionary has no
    /// foo.
    /// </summary>
    private static string Fill(string line, IReadOnlyDictionary<string, string>? variables)
        => variables is not null && line.Contains('{')
            ? Variable().Replace(line,
                m => variables.TryGetValue(m.Groups[1].Value, out var value) ? value : m.Value)
            : line;

    private static string Slug(string title) =>
        new(title.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    [GeneratedRegex(@"^#\s+(?<title>.+?)\s*\{#(?<id>[a-z0-9-]+)\}\s*$")]
    private static partial Regex TopicLine();

    [GeneratedRegex(@"^\[(?<tag>keys|link|topic)\]\s+(?<left>.+?)\s+::\s+(?<right>.+)$")]
    private static partial Regex Tagged();

    [GeneratedRegex(@"\{([a-zA-Z]+)\}")]
    private static partial Regex Variable();
}
