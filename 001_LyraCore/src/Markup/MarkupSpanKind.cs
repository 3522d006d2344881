/*
 * Names the span kinds parsed markup yields: four tag forms, with the syntax shown, and four text
 * styles.
 */
namespace Lyra.Core.Markup;

/// <summary>The kind of a span in the parsed markup.</summary>
public enum MarkupSpanKind
{
    /// <summary>A line tag: <c>*Refrain*</c>, <c>##Title</c>, <c>T:0:12</c>.</summary>
    Tag,

    /// <summary>A jump anchor name: <c>&gt;name</c>.</summary>
    AnchorTag,

    /// <summary>A jump to an anchor: <c>name&lt;</c>, <c>name&lt;3</c>, <c>&lt;0:00:23</c>.</summary>
    SlideTag,

    /// <summary>An image: <c>$[file:l:t:r:b]alt$</c>.</summary>
    ImageTag,

    /// <summary>
    /// Text style spans; RunStyle has flags with the same four names.
    /// </summary>
    Bold,
    Italic,
    Refrain,
    Aside,
}
