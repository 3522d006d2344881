/*
 * Paints markup-tag spans over the editor's lines without changing the text. Update turns the
 * whole document into a span list. ColorizeLine then clips each stored span to the current line
 * and hands the overlap to ApplySpan, which sets the brush and typeface by span kind. Call Update
 * after every edit, or old offsets get painted.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using Lyra.Core.Markup;

namespace Lyra.App.Views;

/// <summary>
/// Colours structural-markup tags in the editor. The tag tokens are identified by
/// the shared core <see cref="MarkupHighlighter"/>; here they are painted with the
/// current theme's UI brushes. Non-invasive — the document text is unchanged.
/// </summary>
public sealed class MarkupColorizer : DocumentColorizingTransformer
{
    public ThemeVariant Theme { get; set; }
    /// <summary>
    /// Starts empty, so ColorizeLine paints nothing until the first Update.
    /// </summary>
    public IReadOnlyList<MarkupSpan> Spans { get; private set; } = Array.Empty<MarkupSpan>();

    /// <summary>Recompute spans for the whole document. Call before a redraw.</summary>
    public void Update(TextDocument document)
        => Spans = MarkupHighlighter.Spans(document.Text);

    protected override void ColorizeLine(DocumentLine line)
    {
        // Brushes are looked up once per line, not once per span. Tag and aside use the same
        // resource key.
        IBrush tag   = Brush("Lyra.TextQuiet");
        IBrush anchor = Brush("Lyra.WarmBase");
        IBrush aside = Brush("Lyra.TextQuiet");
        IBrush refrain = Brush("Lyra.AccentStrong");
        IBrush image = Brush("Lyra.AccentBase");
        foreach (var span in Spans)
        {
            // Clips the span to this line. A span from 10 to 30 on a line covering 20 to 40 paints
            // only 20 to 30. A span wholly outside the line gives start >= end and is skipped.
            int start = Math.Max(span.Start, line.Offset);
            int end = Math.Min(span.End, line.EndOffset);
            if (start >= end) continue;
            ChangeLinePart(start, end, el => ApplySpan(el, span, tag, anchor, aside, refrain, image));
        }
    }

    /// <summary>
    /// Spans are applied in list order. Where spans overlap, a later one overrides the brush or
    /// typeface, and properties it doesn't set are kept: a heading span followed by an emphasis
    /// span gives bold italic. Kinds not listed change nothing.
    /// </summary>
    private static void ApplySpan(VisualLineElement element, MarkupSpan span,
        IBrush tag, IBrush anchor, IBrush aside, IBrush refrain, IBrush image)
    {
        var properties = element.TextRunProperties;
        Typeface typeface = properties.Typeface;

        switch (span.Kind)
        {
            case MarkupSpanKind.Tag:
                properties.SetForegroundBrush(tag);
                break;
            case MarkupSpanKind.AnchorTag:
                properties.SetForegroundBrush(anchor);
                // Each new typeface keeps the family and resets the stretch to Normal.
                properties.SetTypeface(new Typeface(typeface.FontFamily, typeface.Style, FontWeight.SemiBold, FontStretch.Normal));
                break;
            case MarkupSpanKind.SlideTag:
                properties.SetForegroundBrush(refrain);
                properties.SetTypeface(new Typeface(typeface.FontFamily, typeface.Style, FontWeight.Bold, FontStretch.Normal));
                break;
            case MarkupSpanKind.ImageTag:
                properties.SetForegroundBrush(image);
                break;
            case MarkupSpanKind.Bold:
                properties.SetTypeface(new Typeface(typeface.FontFamily, typeface.Style, FontWeight.Bold, FontStretch.Normal));
                break;
            case MarkupSpanKind.Italic:
                properties.SetTypeface(new Typeface(typeface.FontFamily, FontStyle.Italic, typeface.Weight, FontStretch.Normal));
                break;
            case MarkupSpanKind.Refrain:
                properties.SetForegroundBrush(refrain);
                break;
            case MarkupSpanKind.Aside:
                properties.SetForegroundBrush(aside);
                properties.SetTypeface(new Typeface(typeface.FontFamily, FontStyle.Italic, typeface.Weight, FontStretch.Normal));
                break;
        }
    }

    /// <summary>
    /// Resolves the key against the Theme variant. Falls back to gray when there is no application
    /// or the resource is not a brush.
    /// </summary>
    private IBrush Brush(string key)
        => Application.Current?.TryGetResource(key, Theme, out var value) == true && value is IBrush brush
            ? brush : Brushes.Gray;
}
