/*
 * Turns tagged lyric text into slides of lines made of styled runs, and writes such a document
 * back as tags. Parse unifies line endings and hands the text to a Parser, which walks it one
 * character at a time. Whenever a known tag changes the styles, the indent stack or the block, it
 * flushes the buffered text into a run. Write walks slides and lines with a stack of open tags and
 * opens or closes tags only where a run's level changes, so Normalize is simply a parse followed
 * by a write.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Lyra.Core.Markup;

/// <summary>
/// Parses the MARKUP song text into a <see cref="SongDocument"/>. Tags are
/// <c>&lt;b&gt;</c>, <c>&lt;i&gt;</c>, <c>&lt;refrain&gt;</c>, <c>&lt;special&gt;</c>,
/// <c>&lt;indent n=".."&gt;</c> and legacy <c>&lt;pN&gt;</c>.
/// </summary>
/// <remarks>
/// One pass over the text. Everything a run needs — the style, the indent and
/// the anchor — is captured when the text is read, so no later step has to
/// follow the tags again.
/// </remarks>
public static partial class MarkupParser
{
    /// <summary>
    /// CRLF is replaced before a lone CR, so a Windows line ending becomes one newline rather than
    /// two. Null input parses as empty text.
    /// </summary>
    public static SongDocument Parse(string text) =>
        new Parser((text ?? "").Replace("\r\n", "\n").Replace('\r', '\n')).Run();

    /// <summary>
    /// Style tags count nesting depth rather than toggling, so in
    /// &lt;b&gt;&lt;b&gt;x&lt;/b&gt;y&lt;/b&gt; the y is still bold at depth 1. A closing tag at
    /// depth 0 stays at 0, so a stray one cannot cancel a later opening tag.
    /// </summary>
    private static int Step(int counter, bool closing)
        => closing ? Math.Max(0, counter - 1) : counter + 1;

    /// <summary>An image line: the attachment key, where it sits and how wide.</summary>
    private static SongImage? Image(string attrs)
    {
        // A missing or whitespace-only key means no image, and Apply then consumes the tag without
        // adding a line.
        var key = Attribute(attrs, "key")?.Trim();
        if (string.IsNullOrEmpty(key)) return null;
        // Any align other than left or right, including none, centres the image.
        var align = Attribute(attrs, "align")?.Trim().ToLowerInvariant() switch
        {
            "left" => ImageAlign.Left,
            "right" => ImageAlign.Right,
            _ => ImageAlign.Center,
        };
        // A missing or unreadable width falls back to 100 percent. Only '%' sets percent, so a
        // bare number is pixels: '250' gives 250 px, '150%' is clamped to 100, '0.5px' is raised
        // to 1, and pixels are capped at 4000.
        var match = WidthPattern().Match(Attribute(attrs, "width") ?? "");
        if (!match.Success)
            return new SongImage(key, align, 100, true);
        // The pattern admits only digits with an optional dot fraction, so this parse succeeds,
        // and the invariant culture keeps the dot as the decimal separator.
        var value = double.Parse(match.Groups["value"].Value, CultureInfo.InvariantCulture);
        var percent = match.Groups["unit"].Value == "%";
        return new SongImage(key, align, Math.Clamp(value, 1, percent ? 100 : 4000), percent);
    }

    /// <summary>
    /// One attribute's value, whatever the quotes — single or double.
    /// </summary>
    private static string? Attribute(string attrs, string key)
    {
        // The leading word boundary keeps key 'n' from matching the tail of 'align'. When an
        // attribute appears twice, the first one wins. A value cannot contain its own quote
        // character, and an unquoted value does not match, so it yields null.
        var match = Regex.Match(
            attrs, @"\b" + key + @"\s*=\s*(?:""(?<v>[^""]*)""|'(?<v>[^']*)')");
        return match.Success ? match.Groups["v"].Value : null;
    }

    /// <summary>
    /// A missing, unquoted or non-numeric value gives 0, and any other value is clamped to 0..400,
    /// so '-5' becomes 0 and '900' becomes 400.
    /// </summary>
    private static int ReadInt(string attrs, string key)
        => int.TryParse(Attribute(attrs, key), out var value)
            ? Math.Clamp(value, 0, 400) : 0;

    /// <summary>A tag: an opening name, a closing one with "/", or lone.</summary>
    [GeneratedRegex(
        @"<(?<close>/)?(?<name>[a-zA-Z][a-zA-Z0-9]*)(?<attrs>(?:\s+[^<>]*?)?)\s*/?>")]
    private static partial Regex TagPattern();

    /// <summary>Old songs wrote a line's indent as a tag: `&lt;p4&gt;`.</summary>
    [GeneratedRegex(@"^p(\d{1,3})$")]
    private static partial Regex LegacyIndentPattern();

    /// <summary>
    /// Spaces around the number and the unit are allowed. A comma decimal or another unit fails,
    /// and the caller falls back to the default width.
    /// </summary>
    [GeneratedRegex(@"^\s*(?<value>\d+(?:\.\d+)?)\s*(?<unit>%|px)?\s*$")]
    private static partial Regex WidthPattern();

    /// <summary>
    /// Holds all state for one parse. Run advances _pos to the end of the text, so one Parser
    /// yields one document.
    /// </summary>
    private sealed class Parser
    {
        private readonly string _text;
        private readonly List<Slide> _slides = [];
        /// <summary>
        /// Holds the characters of the current run, turned into a Run whenever the style, the
        /// indent or the line changes.
        /// </summary>
        private readonly StringBuilder _buffer = new();
        /// <summary>
        /// The slide being built. Slide keeps the list it is given, so EndSlide replaces this list
        /// rather than clearing it.
        /// </summary>
        private List<DocLine> _lines = [];
        private List<Run> _runs = [];
        private string _slideName = "";
        private Styles _styles = new();
        private int _pos;
        /// <summary>
        /// Stays true from a block tag until the next plain character, and tells Run whether a
        /// final empty line is real content.
        /// </summary>
        private bool _afterBlock;
        // The newline right after a block tag is the author's line ending.
        private bool _skipBreak;

        public Parser(string text) => _text = text;

        /// <summary>
        /// A '&lt;' that starts no known tag is kept as text, so '&lt;3' or an unknown '&lt;x&gt;'
        /// survive literally. The text always ends one more line unless it stopped right after a
        /// block tag: 'a\nb' gives two lines, and 'a\n' gives 'a' plus an empty line.
        /// </summary>
        public SongDocument Run()
        {
            while (_pos < _text.Length)
            {
                var ch = _text[_pos];
                // On success TryTag has already advanced _pos, which is why the increment below is
                // skipped.
                if (ch == '<' && TryTag())
                    continue;
                // Any plain character, a newline included, ends the after-block state.
                _afterBlock = false;
                if (ch == '\n')
                    EndLine();
                else
                    _buffer.Append(ch);
                _pos++;
            }
            // A newline right after a block tag is already represented by the
            // line break the writer wrote; anything else is content.
            if (!_afterBlock || _buffer.Length > 0 || _runs.Count > 0)
                EndLine();
            EndSlide();
            return new SongDocument(_slides);
        }

        private bool TryTag()
        {
            // A match from a start position may find a tag further on. The index check rejects
            // that, so only a tag beginning at this '<' counts.
            var match = TagPattern().Match(_text, _pos);
            if (!match.Success || match.Index != _pos) return false;
            var closing = match.Groups["close"].Success;
            // Lowercased, so <B> and <Refrain> are accepted.
            var name = match.Groups["name"].Value.ToLowerInvariant();
            var attrs = match.Groups["attrs"].Value;
            // For an unknown name nothing is consumed, and the whole tag is then read as text one
            // character at a time.
            if (!Apply(name, closing, attrs)) return false;
            _pos += match.Length;
            // At most one newline is swallowed, and only after block tags, because only EndBlock
            // sets _skipBreak. So '<slide />\nverse' starts the slide with 'verse' and not with an
            // empty line. The flag is reset either way so that the next tag does not inherit it.
            if (_skipBreak && _pos < _text.Length && _text[_pos] == '\n')
                _pos++;
            _skipBreak = false;
            return true;
        }

        /// <summary>True when the tag is one the parser knows.</summary>
        private bool Apply(string name, bool closing, string attrs)
        {
            switch (name)
            {
                case "b":
                    // Flushing before the counter changes gives the text read so far the style
                    // that was open while it was read. Each tag name keeps its own depth.
                    Flush();
                    _styles.Bold = Step(_styles.Bold, closing);
                    return true;
                case "i":
                    Flush();
                    _styles.Italic = Step(_styles.Italic, closing);
                    return true;
                case "refrain":
                    Flush();
                    _styles.Refrain = Step(_styles.Refrain, closing);
                    return true;
                // `<aside>` and `<special>` name the same style.
                case "special":
                case "aside":
                    Flush();
                    _styles.Aside = Step(_styles.Aside, closing);
                    return true;
                case "indent":
                    Flush();
                    // An <indent> without a usable n pushes 0. A closing tag pops whatever was
                    // pushed last, so <indent> and <pN> close each other interchangeably.
                    Indent(closing, ReadInt(attrs, "n"));
                    return true;
                // An anchor belongs where it stands. Keeping it as a run is
                // what lets a toggle or an edit move it with its line.
                case "anchor":
                case "jumpmark":
                    // A closing anchor tag is consumed and ignored. The anchor run takes the
                    // current style and indent with empty text, and the flush keeps it between the
                    // words around it. A missing name becomes "", which is still an anchor because
                    // AnchorName is not null.
                    if (!closing)
                    {
                        Flush();
                        _runs.Add(new Run("", _styles.Style, _styles.Indent,
                            Attribute(attrs, "name")?.Trim() ?? ""));
                    }
                    return true;
                case "slide":
                    if (!closing)
                    {
                        // StartBlock first ends a line that has content, so text before the tag
                        // stays on the old slide. The new name is set only after EndSlide has used
                        // the old one.
                        StartBlock();
                        EndSlide();
                        _slideName = Attribute(attrs, "name")?.Trim() ?? "";
                        // Resetting also empties the indent stack, so tags left open on one slide
                        // do not carry into the next.
                        _styles = new(); // A slide starts plain.
                        EndBlock();
                    }
                    return true;
                // An image lands on its own line.
                case "image":
                    // An image without a key is dropped, but its tag is still consumed.
                    if (!closing && Image(attrs) is { } image)
                    {
                        StartBlock();
                        _lines.Add(DocLine.Picture(image));
                        EndBlock();
                    }
                    return true;
                // An old page break is accepted and has no effect.
                case "pagebreak":
                    // Returning true swallows the tag, so it never appears as text.
                    return true;
            }
            // Legacy `<pN>`: an indent, opening or closing.
            var indent = LegacyIndentPattern().Match(name);
            // A bare <p> or a name with more than three digits fails here and is read as text.
            if (!indent.Success) return false;
            Flush();
            // The value goes on the stack without the 0..400 clamp that <indent> gets, so <p999>
            // indents by 999. A closing </pN> pops regardless of its number.
            Indent(closing, int.Parse(indent.Groups[1].Value, CultureInfo.InvariantCulture));
            return true;
        }

        private void Flush()
        {
            // An empty buffer adds no run, so adjacent tags never produce empty runs, and anchors
            // remain the only runs with empty text.
            if (_buffer.Length == 0) return;
            _runs.Add(new Run(_buffer.ToString(), _styles.Style, _styles.Indent));
            _buffer.Clear();
        }

        private void EndLine()
        {
            Flush();
            // A line with no runs is still added, which is how blank lines are kept.
            _lines.Add(new DocLine(_runs));
            _runs = [];
        }

        /// <summary>A block opens: whatever was on the line is its own.</summary>
        private void StartBlock()
        {
            Flush();
            // Only a line with content is ended, so a block at the start of a line leaves no empty
            // line behind.
            if (_runs.Count > 0)
                EndLine();
        }

        private void EndSlide()
        {
            // An empty, unnamed slide is dropped only when it would be the first one, so text that
            // opens with <slide> gets no empty leading slide. Later empty slides are kept.
            if (_lines.Count > 0 || _slides.Count > 0 || _slideName.Length > 0)
                _slides.Add(new Slide(_slideName, _lines));
            _lines = [];
        }

        /// <summary>What follows a block tag until the break it ends with is the author's line ending.</summary>
        private void EndBlock()
        {
            _afterBlock = true;
            _skipBreak = true;
        }

        private void Indent(bool closing, int value)
        {
            // TryPop turns a surplus closing indent into a no-op.
            if (closing) _styles.Indents.TryPop(out _);
            else _styles.Indents.Push(value);
        }
    }

    /// <summary>The open style and indent tags, as the parse nests them.</summary>
    private sealed class Styles
    {
        public int Bold, Italic, Refrain, Aside;
        public readonly Stack<int> Indents = new();

        /// <summary>
        /// A style is on while its counter is above zero, and the flags combine, so
        /// &lt;b&gt;&lt;i&gt;x&lt;/i&gt;&lt;/b&gt; gives Bold | Italic.
        /// </summary>
        public RunStyle Style =>
            (Bold > 0 ? RunStyle.Bold : RunStyle.None)
            | (Italic > 0 ? RunStyle.Italic : RunStyle.None)
            | (Refrain > 0 ? RunStyle.Refrain : RunStyle.None)
            | (Aside > 0 ? RunStyle.Aside : RunStyle.None);

        /// <summary>
        /// The innermost indent wins and indents do not add up, so &lt;indent n='4'&gt;&lt;indent
        /// n='2'&gt; gives 2.
        /// </summary>
        public int Indent => Indents.Count > 0 ? Indents.Peek() : 0;
    }
}

/// <summary>
/// Writes a <see cref="SongDocument"/> back as text, in the tag grammar
/// <see cref="MarkupParser"/> reads.
/// </summary>
/// <remarks>
/// Every run knows its own style and indent, so the text is produced in one
/// pass down the runs — each tag opened where its run starts and closed where
/// it ends. The only comparison left is with what was written last, and only
/// so that runs of one level share one pair of tags rather than opening a new
/// one on every word.
/// </remarks>
public static class MarkupWriter
{
    /// <summary>
    /// Every slide after the first gets a newline and a slide tag, even when unnamed, so the parser
    /// splits the slides again. The first slide's tag is written only when it has a name, which
    /// matches EndSlide dropping an empty unnamed first slide.
    /// </summary>
    public static string Write(SongDocument document)
    {
        var sb = new StringBuilder();
        for (var s = 0; s < document.Slides.Count; s++)
        {
            var slide = document.Slides[s];
            if (s > 0) sb.Append('\n');
            // The first slide needs no tag when it has no name.
            if (s > 0 || slide.Name.Length > 0)
            {
                sb.Append(SlideTag(slide.Name));
                // This newline is the one the parser swallows after a block tag.
                if (slide.Lines.Count > 0) sb.Append('\n');
            }
            WriteLines(sb, slide.Lines);
        }
        return sb.ToString();
    }

    private static void WriteLines(StringBuilder sb, IReadOnlyList<DocLine> lines)
    {
        // Every tag open right now, in the order they were opened. Between two
        // lines there is only the newline: a line that opens nothing itself
        // rides on what the last one left open, so a break costs no tags —
        // only a change of level does.
        var stack = new List<OpenTag>();

        for (var i = 0; i < lines.Count; i++)
        {
            if (i > 0)
            {
                // The next real line speaks first: an empty line between two
                // indents is no reason to close one and open the other.
                var next = NextText(i - 1);
                // Before the newline, any tag the next line with text does not need is closed.
                // Nothing is opened here, and opening waits for OpenTo. So a bold line, a blank
                // line and another bold line share one <b> across both breaks.
                Reconcile(next?.Style ?? RunStyle.None, next?.Indent ?? 0);
                sb.Append('\n');
            }
            // An image is the whole line: the tag is the picture.
            if (lines[i].Image is { } image)
            {
                // Tags left open by earlier lines stay open around the image.
                sb.Append(image.Tag);
                continue;
            }
            foreach (var run in lines[i].Runs)
            {
                // An anchor is a tag of its own: it stands where it is
                // and leaves the level of the runs around it untouched.
                if (run.AnchorName is { } name)
                {
                    // Written in place without reconciling, so an anchor between two bold words
                    // sits inside their <b> pair.
                    sb.Append("<anchor name=\"").Append(Quote(name)).Append("\" />");
                    continue;
                }
                if (run.Text.Length == 0) continue;
                // Whitespace doesn't demand a tag — a bold field keeps its
                // style across its spaces rather than cutting a tag around
                // each word. The change of level waits for the first real
                // character.
                if (!string.IsNullOrWhiteSpace(run.Text))
                    OpenTo(run.Style, run.Indent);
                sb.Append(run.Text);
            }
        }

        // When no lines were written the stack is empty and this writes nothing.
        OpenTo(RunStyle.None, 0); // Close what's open at the end of the text.

        // Closes tags down to the level this run belongs to. One that stays
        // open is one this run needs as well, so nothing gets re-opened.
        void Reconcile(RunStyle style, int indent)
        {
            // Finds the first open tag the target does not need, then closes it and everything
            // opened after it, innermost first, to keep the nesting. For stack [indent 4, refrain,
            // b] and target Refrain at indent 4, only </b> is written. When keep is -1, every open
            // tag is still needed.
            var keep = stack.FindIndex(tag => !SameTag(tag, style, indent));
            if (keep < 0) return;
            for (var j = stack.Count - 1; j >= keep; j--)
                sb.Append(CloseTag(stack[j]));
            stack.RemoveRange(keep, stack.Count - keep);
        }

        // The first run with text on a line after the given one. Anchor runs
        // carry no text of their own, so they are skipped.
        Run? NextText(int line)
        {
            for (var n = line + 1; n < lines.Count; n++)
            {
                // Anchors and whitespace-only runs are skipped. Null, when no text follows, makes
                // the caller close every open tag before the newline.
                var run = lines[n].Runs.FirstOrDefault(r => !r.IsAnchor && !string.IsNullOrWhiteSpace(r.Text));
                if (run != null) return run;
            }
            return null;
        }

        // Brings the open tags to a new style and indent. An indent tag is
        // opened outside the styles, so when one is needed and none is open,
        // everything open is closed first. A style already open stays put.
        void OpenTo(RunStyle style, int indent)
        {
            // After this only needed tags remain, and at most one of them is an indent, holding
            // the right value.
            Reconcile(style, indent);

            // An indent must be the outermost tag, so styles that are open without one are closed
            // and reopened inside it. From stack [b], a Bold run at indent 2 writes </b><indent
            // n="2"><b>.
            if (indent > 0 && !stack.Any(t => t.Style == RunStyle.None))
            {
                // Start over from the left edge so the indent encloses the styles.
                for (var j = stack.Count - 1; j >= 0; j--)
                    sb.Append(CloseTag(stack[j]));
                stack.Clear();
                var tag = new OpenTag(RunStyle.None, indent);
                sb.Append(OpenTagText(tag));
                stack.Add(tag);
            }
            // Missing styles open in Order, so a new Refrain | Bold run gets <refrain><b>. A style
            // already open is never reopened.
            foreach (var flag in Order)
                if (style.HasFlag(flag) && !stack.Any(t => t.Style == flag))
                {
                    var tag = new OpenTag(flag, 0);
                    sb.Append(OpenTagText(tag));
                    stack.Add(tag);
                }
        }
    }

    /// <summary>Normalises text to the canonical tag form.</summary>
    public static string Normalize(string text) => Write(MarkupParser.Parse(text));

    /// <summary>One open tag, as it is written into the text.</summary>
    private readonly record struct OpenTag(RunStyle Style, int Indent);

    /// <summary>Outermost to innermost when a run has several styles at once.</summary>
    private static readonly RunStyle[] Order =
        [RunStyle.Refrain, RunStyle.Aside, RunStyle.Bold, RunStyle.Italic];

    /// <summary>Whether an open tag is the one this run needs already.</summary>
    private static bool SameTag(OpenTag tag, RunStyle style, int indent)
        => tag.Style == RunStyle.None ? tag.Indent == indent : style.HasFlag(tag.Style);

    /// <summary>
    /// Self-closing, since the parser treats a slide as a block that needs no closing tag.
    /// </summary>
    private static string SlideTag(string name)
        => name.Length > 0 ? $"<slide name=\"{Quote(name)}\" />" : "<slide />";

    /// <summary>Double quotes in a name become single ones, so the attribute stays closed.</summary>
    private static string Quote(string value) => value.Replace('"', '\'');

     /// <summary>
     /// None stands for an indent tag. The stack only ever holds None or single flags from Order,
     /// so the empty case is never written.
     /// </summary>
     private static string OpenTagText(OpenTag tag) => tag.Style switch
    {
        RunStyle.None => $"<indent n=\"{tag.Indent}\">",
        RunStyle.Refrain => "<refrain>",
        RunStyle.Aside => "<aside>",
        RunStyle.Bold => "<b>",
        RunStyle.Italic => "<i>",
        _ => "",
    };

    /// <summary>
    /// Mirrors OpenTagText, so every tag on the stack closes with its own name.
    /// </summary>
    private static string CloseTag(OpenTag tag) => tag.Style switch
    {
        RunStyle.None => "</indent>",
        RunStyle.Refrain => "</refrain>",
        RunStyle.Aside => "</aside>",
        RunStyle.Bold => "</b>",
        RunStyle.Italic => "</i>",
        _ => "",
    };
}
