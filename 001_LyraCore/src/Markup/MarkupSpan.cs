/*
 * Marks a region of markup source by start offset and length in UTF-16 units, along with its kind.
 */
namespace Lyra.Core.Markup;

/// <summary>
/// A region of MARKUP source, in UTF-16 offsets over the whole text.
/// </summary>
public readonly record struct MarkupSpan(int Start, int Length, MarkupSpanKind Kind)
{
    public int End => Start + Length;
}
