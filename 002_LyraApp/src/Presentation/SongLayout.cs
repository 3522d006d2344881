/*
 * Holds the layout of one song slide in logical units: each line's position, height, left offset,
 * refrain flag and optional picture, plus the title band, the text area and the slide anchors.
 * SongCanvas draws from it and sizes its scroll indicator from the derived scroll limits.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Lyra.Core.Markup;
using Lyra.Core.Model;

namespace Lyra.App.Presentation;

/// <summary>A song line in logical units: a text layout or a picture.</summary>
public sealed record LaidOutLine(DocLine Source, TextLayout? Layout, double Top, double Height, double Left, bool Refrain,
    Bitmap? Picture = null, Rect PictureRect = default);

public sealed class SongLayout
{
    /// <summary>Logical width of the canvas.</summary>
    public required double Width { get; init; }
    /// <summary>Logical height: 1080 units.</summary>
    public double Height => Theme.ReferenceHeight;
    /// <summary>
    /// SongCanvas treats a band of zero height as having no title.
    /// </summary>
    public required Rect TitleBand { get; init; }
    public required Rect TextArea { get; init; }
    public required IReadOnlyList<LaidOutLine> Lines { get; init; }
    /// <summary>The slide's anchors with their positions.</summary>
    public required IReadOnlyList<(Anchor Anchor, double Position)> Anchors { get; init; }
    /// <summary>Height of the song text.</summary>
    public required double ContentHeight { get; init; }
    public TextLayout? Title { get; init; }
    /// <summary>
    /// The number is laid out separately from Title and is drawn before it.
    /// </summary>
    public TextLayout? Number { get; init; }
    /// <summary>Largest offset.</summary>
    public double MaxOffset => System.Math.Max(0, ContentHeight - LineStep * 2);
    /// <summary>Height of one line.</summary>
    public required double LineStep { get; init; }

    /// <summary>
    /// MaxOffset lets the text scroll until two line steps remain. EndOffset puts the last line at
    /// the text area's bottom; with content 1600, an area 800 high and a step of 60, MaxOffset is
    /// 1480 and EndOffset is 800.
    /// </summary>
    public double EndOffset => System.Math.Clamp(ContentHeight - TextArea.Height, 0, MaxOffset);
    /// <summary>
    /// A page is 80% of the text area's height but at least one line; an area 800 high gives 640.
    /// </summary>
    public double PageStep => System.Math.Max(LineStep, TextArea.Height * 0.8);
}
