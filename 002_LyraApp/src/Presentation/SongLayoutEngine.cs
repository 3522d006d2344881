/*
 * Builds a fixed 1080 px tall picture of one song slide whose width follows the clamped aspect
 * ratio. Layout first checks a locked dictionary keyed on song identity, modification time, text,
 * slide, theme, colour mode and rounded aspect, and only then calls Build. Build sizes the title
 * band first, because its height sets where the text area starts. It then parses the song text and
 * stacks every line of the chosen slide top to bottom, through PictureLine for pictures and
 * BuildLine for styled text. Each line's offset is relative to the text area, and their running
 * total becomes ContentHeight.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using System.Text;
using Avalonia.Utilities;
using Lyra.Core.Markup;
using Lyra.Core.Model;

namespace Lyra.App.Presentation;

/// <summary>
/// Pure layout of one song slide onto a 1080 px tall canvas whose width follows the aspect ratio:
/// title band on top, lines filling the rest. Memoised.
/// </summary>
public static class SongLayoutEngine
{
    /// <summary>
    /// Fraction of the canvas width left empty on each side; at 1920 px wide this is 134.4 px.
    /// </summary>
    private const double SideMargin = 0.07;
    private const double TopPadding = 54;
    private const double BottomPadding = 40;

    /// <summary>
    /// Shared by all callers, so every read and write happens under a lock on the dictionary
    /// itself.
    /// </summary>
    private static readonly Dictionary<(Guid, DateTimeOffset, string, int, Theme, ColorMode, double), SongLayout> Cache = [];

    /// <summary>Lays out one slide (wrapped into the text area at that width); memoised, so safe to ask every frame.</summary>
    public static SongLayout Layout(Song song, int slide, Theme theme, ColorMode mode, double aspect)
    {
        // Clamping first keeps both the key and the width within 1080 to 3240 px; an aspect of
        // 16/9 gives a width of 1920.
        aspect = Math.Clamp(aspect, 1.0, 3.0);
        // Rounding to three decimals lets aspects that differ only by floating-point noise share
        // one entry.
        var key = (song.Id, song.Modified, song.Text, slide, theme, mode, Math.Round(aspect, 3));
        lock (Cache)
        {
            if (Cache.TryGetValue(key, out var hit) && hit is not null)
                return hit;
        }
        // Build runs outside the lock, so two callers missing on the same key may both build, and
        // the later write replaces the earlier one.
        var result = Build(song, slide, theme, mode, aspect);
        lock (Cache)
        {
            // Rather than evicting single entries, the whole cache is dropped once it holds more
            // than 64 layouts.
            if (Cache.Count > 64)
                Cache.Clear();
            Cache[key] = result;
        }
        return result;
    }

    /// <summary>Font named by the theme, falling back to the app's bundled font.</summary>
    public static FontFamily FontOf(string name) => string.IsNullOrWhiteSpace(name)
        ? new FontFamily("fonts:Inter#Inter, $Default")
        : new FontFamily(name + ", fonts:Inter#Inter, $Default");

    private static SongLayout Build(Song song, int slideIndex, Theme theme, ColorMode mode, double aspect)
    {
        var colors = theme.Colors(mode);
        var width = Theme.ReferenceHeight * aspect;
        var sideMargin = width * SideMargin;

        // Title band. With the setting off it collapses to zero, so the text takes the whole area.
        TextLayout? title = null, number = null;
        var band = new Rect(0, 0, width, 0);
        if (theme.TitleMode != TitleMode.None)
        {
            var family = FontOf(string.IsNullOrWhiteSpace(theme.TitleFontFamily) ? theme.FontFamily : theme.TitleFontFamily);
            var titleBrush = Brush(colors.TitleText);
            var size = theme.TitleFontSize;
            // The band is 2.1 font sizes tall, so a 40 px title gives an 84 px band.
            var height = size * 2.1;
            var numberWidth = 0.0;
            if (theme.TitleMode == TitleMode.NumberAndTitle)
            {
                var digits = song.Number.ToString();
                number = Simple(digits, new Typeface(family, weight: FontWeight.SemiBold, stretch: FontStretch.Normal), size, titleBrush, double.PositiveInfinity);
                // One font size is added after the number as a gap, and the title's width budget
                // shrinks by that total.
                numberWidth = number.Width + size;
            }
            title = Simple(song.Title, new Typeface(family, weight: FontWeight.Medium, stretch: FontStretch.Normal), size, titleBrush, width - 2 * sideMargin - numberWidth, TextTrimming.CharacterEllipsis);
            band = new Rect(0, 0, width, height);
        }

        // With an 84 px band, the text starts at 138 and the area is 1080 − 138 − 40 = 902 px
        // tall.
        var top = band.Height + TopPadding;
        var area = new Rect(sideMargin, top, width - 2 * sideMargin, Theme.ReferenceHeight - top - BottomPadding);

        var textFamily = FontOf(theme.FontFamily);
        var textSize = theme.FontSize;
        var lineStep = textSize * theme.LineHeight;
        var doc = SongDocument.Parse(song.Text);
        // An out-of-range slide index snaps to the first or last slide, and a song with no slides
        // gives an empty slide.
        var current = doc.Slides.Count > 0 ? doc.Slides[Math.Clamp(slideIndex, 0, doc.Slides.Count - 1)] : new Lyra.Core.Markup.Slide("", []);

        var laid = new List<LaidOutLine>();
        var anchors = new List<(Anchor, double)>();
        // One refrain indent shared by the whole page.
        var refrainIndent = theme.RefrainStyle is RefrainStyle.AccentBar or RefrainStyle.BoldAndBar
            ? textSize * 0.6
            : 0.0;

        var lineTop = 0.0;
        for (var i = 0; i < current.Lines.Count; i++)
        {
            var line = current.Lines[i];
            // An anchor stores the running offset before its line is added, which is the top of
            // that line within the text area.
            foreach (var anchor in current.Anchors.Where(a => a.LineIndex == i))
                anchors.Add((anchor, lineTop));

            // A picture line is a line like any other: it is laid out into the same flow, and
            // its height is part of ContentHeight.
            if (line.Image is { } picture)
            {
                var laidPicture = PictureLine(line, picture, area, lineStep, lineTop);
                laid.Add(laidPicture);
                lineTop += laidPicture.Height;
                continue;
            }
            if (line.IsBlank)
            {
                // A blank line takes 0.6 of a line step and has no text layout.
                laid.Add(new LaidOutLine(line, null, lineTop, lineStep * 0.6, 0, false, null, default));
                lineTop += lineStep * 0.6;
                continue;
            }
            var refrain = line.Has(RunStyle.Refrain);
            var aside = line.Has(RunStyle.Aside);
            var indent = line.Indent * textSize + (refrain ? refrainIndent : 0);
            // The wrap width never drops below four font sizes, so a deep indent cannot squeeze
            // the text to nothing.
            var wrap = Math.Max(textSize * 4, area.Width - indent);
            var layout = BuildLine(line, theme, colors, textFamily, textSize, wrap);
            // A line is never shorter than one line step, or the scaled step when it contains an
            // aside, even when its text layout is shorter.
            var height = Math.Max(layout.Height, aside ? lineStep * theme.AsideScale : lineStep);
            laid.Add(new LaidOutLine(line, layout, lineTop, height, indent, refrain, null, default));
            lineTop += height;
        }

        return new SongLayout
        {
            Width = width,
            TitleBand = band,
            TextArea = area,
            Lines = laid,
            Anchors = anchors,
            ContentHeight = lineTop,
            LineStep = lineStep,
            Title = title,
            Number = number
        };
    }

    /// <summary>Scales the picture to the text column's width, capped at the text area's height
    /// so a huge file can't swallow the whole canvas; horizontal placement per the line's align.</summary>
    private static LaidOutLine PictureLine(DocLine line, SongImage image, Rect textArea, double lineStep, double top)
    {
        // A quarter of a line step is left above and below the picture, and both margins count
        // toward the line's height.
        var margin = lineStep * 0.25;
        var bitmap = Pictures.Get(image.Key);
        // When the bitmap is missing, a 16:9 shape is used so the slot still has a sensible size.
        var natural = bitmap?.Size ?? new Size(16, 9);
        // The width is either a percentage of the column or an absolute value, and never wider
        // than the column; 50% of a 1651.2 px column gives 825.6.
        var width = Math.Min(textArea.Width, image.WidthIsPercent ? textArea.Width * image.Width / 100 : image.Width);
        var height = width * natural.Height / natural.Width;
        var cap = textArea.Height - 2 * margin;
        // Shrinking to the cap recomputes the width from the natural ratio, so the picture keeps
        // its proportions.
        if (height > cap) { height = cap; width = height * natural.Width / natural.Height; }
        // x is measured from the text area's left edge, not the canvas.
        var x = image.Align switch
        {
            ImageAlign.Left => 0,
            ImageAlign.Right => textArea.Width - width,
            _ => (textArea.Width - width) / 2,
        };
        return new LaidOutLine(line, null, top, height + 2 * margin, 0, false, bitmap, new Rect(x, margin, width, height));
    }

    private static TextLayout BuildLine(DocLine line, Theme theme, ThemeColors colors, FontFamily family, double size, double maxWidth)
    {
        var text = new StringBuilder();
        var runs = new List<ValueSpan<TextRunProperties>>();
        var refrainIsBold = theme.RefrainStyle is RefrainStyle.Bold or RefrainStyle.BoldAndBar;

        // Anchor runs and empty runs add no text, so span offsets count only characters that are
        // actually drawn.
        foreach (var run in line.Runs.Where(r => !r.IsAnchor && r.Text.Length > 0))
        {
            var aside = run.Style.HasFlag(RunStyle.Aside);
            // An aside never takes the refrain's bold.
            var bold = run.Style.HasFlag(RunStyle.Bold) || run.Style.HasFlag(RunStyle.Refrain) && refrainIsBold && !aside;
            var italic = run.Style.HasFlag(RunStyle.Italic) || aside;
            var typeface = new Typeface(family,
                italic ? FontStyle.Italic : FontStyle.Normal,
                bold ? FontWeight.Bold : FontWeight.Normal,
                FontStretch.Normal);
            var runSize = aside ? size * theme.AsideScale : size;
            var properties = new GenericTextRunProperties(typeface, runSize, null, aside ? Brush(colors.Aside) : Brush(colors.Text));
            // The span starts at the builder's length before the append, so each override covers
            // exactly its own characters.
            runs.Add(new ValueSpan<TextRunProperties>(text.Length, run.Text.Length, properties));
            text.Append(run.Text);
        }

        // The base typeface and brush only apply where no run override exists.
        var baseTypeface = new Typeface(family, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);
        return new TextLayout(
            text.ToString(),
            baseTypeface,
            size,
            Brush(colors.Text),
            textAlignment: theme.CenterText ? TextAlignment.Center : TextAlignment.Left,
            textWrapping: TextWrapping.Wrap,
            textTrimming: TextTrimming.None,
            textDecorations: null,
            flowDirection: FlowDirection.LeftToRight,
            maxWidth: maxWidth,
            maxHeight: double.PositiveInfinity,
            lineHeight: size * theme.LineHeight,
            letterSpacing: 0,
            maxLines: 0,
            fontFeatures: null,
            textStyleOverrides: runs);
    }

    private static TextLayout Simple(string text, Typeface typeface, double size, IBrush brush, double maxWidth,
        TextTrimming? trimming = null)
        => new(text, typeface, size, brush, TextAlignment.Left, TextWrapping.NoWrap,
               trimming ?? TextTrimming.None, null, FlowDirection.LeftToRight,
               Math.Max(1, maxWidth), double.PositiveInfinity, 0, 0, 1, null, null);

    /// <summary>
    /// A colour string that fails to parse is drawn gray instead of throwing.
    /// </summary>
    public static IBrush Brush(string hex) => Color.TryParse(hex, out var c) ? new SolidColorBrush(c) : Brushes.Gray;
}
