/*
 * Renders one song slide as an Avalonia control in a logical space 1080 units tall, scaled to the
 * control's height, with a logical width of the aspect ratio times 1080. Every styled property
 * triggers a redraw, and the properties can be bound to a presentation state through the factory.
 * Render fills the theme background colour and draws the background picture. It then draws either
 * a centred splash number alone, or the layout that SongLayoutEngine computes for the current song
 * and slide. Lyric lines are shifted up by Offset and clipped to the text area, and a scroll bar
 * is drawn in screen pixels.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Lyra.Core.Markup;
using Lyra.Core.Model;

namespace Lyra.App.Presentation;

/// <summary>Vector canvas of a song: 1080 logical units tall, ratio × 1080 wide.</summary>
public sealed class SongCanvas : Control
{
    public static readonly StyledProperty<Song?> SongProperty =
        AvaloniaProperty.Register<SongCanvas, Song?>(nameof(Song));

    public static readonly StyledProperty<Theme?> SongThemeProperty =
        AvaloniaProperty.Register<SongCanvas, Theme?>(nameof(SongTheme));

    public static readonly StyledProperty<ColorMode> ModeProperty =
        AvaloniaProperty.Register<SongCanvas, ColorMode>(nameof(Mode), ColorMode.Dark);

    public static readonly StyledProperty<double> OffsetProperty =
        AvaloniaProperty.Register<SongCanvas, double>(nameof(Offset));

    public static readonly StyledProperty<double> TextOpacityProperty =
        AvaloniaProperty.Register<SongCanvas, double>(nameof(TextOpacity), 1.0);

    public static readonly StyledProperty<int?> SplashNumberProperty =
        AvaloniaProperty.Register<SongCanvas, int?>(nameof(SplashNumber));

    public static readonly StyledProperty<bool> ShowIndicatorProperty =
        AvaloniaProperty.Register<SongCanvas, bool>(nameof(ShowIndicator));

    public static readonly StyledProperty<int> SlideProperty =
        AvaloniaProperty.Register<SongCanvas, int>(nameof(Slide));

    static SongCanvas()
    {
        // Changing any listed property, including Offset while scrolling, invalidates the visual
        // and leads to a new Render.
        AffectsRender<SongCanvas>(SongProperty, SongThemeProperty, ModeProperty, OffsetProperty, TextOpacityProperty,
            SplashNumberProperty, ShowIndicatorProperty, SlideProperty);
    }

    public Song? Song { get => GetValue(SongProperty); set => SetValue(SongProperty, value); }
    public Theme? SongTheme { get => GetValue(SongThemeProperty); set => SetValue(SongThemeProperty, value); }
    public ColorMode Mode { get => GetValue(ModeProperty); set => SetValue(ModeProperty, value); }
    public double Offset { get => GetValue(OffsetProperty); set => SetValue(OffsetProperty, value); }
    public double TextOpacity { get => GetValue(TextOpacityProperty); set => SetValue(TextOpacityProperty, value); }
    public int? SplashNumber { get => GetValue(SplashNumberProperty); set => SetValue(SplashNumberProperty, value); }
    public bool ShowIndicator { get => GetValue(ShowIndicatorProperty); set => SetValue(ShowIndicatorProperty, value); }
    public int Slide { get => GetValue(SlideProperty); set => SetValue(SlideProperty, value); }

    /// <summary>A canvas bound to a PresentationState.</summary>
    public static SongCanvas For(PresentationState state)
    {
        var canvas = new SongCanvas();
        // Each binding uses the state object as its source, and Slide binds to SlideIndex.
        // ShowIndicator is not bound, so it stays false unless it is set separately.
        canvas.Bind(SongProperty, new Avalonia.Data.Binding(nameof(state.Song)) { Source = state });
        canvas.Bind(SongThemeProperty, new Avalonia.Data.Binding(nameof(state.Theme)) { Source = state });
        canvas.Bind(ModeProperty, new Avalonia.Data.Binding(nameof(state.Mode)) { Source = state });
        canvas.Bind(OffsetProperty, new Avalonia.Data.Binding(nameof(state.Offset)) { Source = state });
        canvas.Bind(TextOpacityProperty, new Avalonia.Data.Binding(nameof(state.TextOpacity)) { Source = state });
        canvas.Bind(SplashNumberProperty, new Avalonia.Data.Binding(nameof(state.SplashNumber)) { Source = state });
        canvas.Bind(SlideProperty, new Avalonia.Data.Binding(nameof(state.SlideIndex)) { Source = state });
        return canvas;
    }

    public event EventHandler? Drawn;

    public override void Render(DrawingContext context)
    {
        // Drawn fires at the start of every Render, before the size check, so it fires even when
        // nothing is drawn.
        Drawn?.Invoke(this, EventArgs.Empty);
        var bounds = new Rect(Bounds.Size);
        // The size check also keeps the scale and ratio below from dividing by a zero height.
        if (bounds.Width < 2 || bounds.Height < 2)
            return;
        var theme = SongTheme ?? BuiltInThemes.Night;
        var colors = theme.Colors(Mode);
        context.FillRectangle(SongLayoutEngine.Brush(colors.Background), bounds);
        DrawBackground(context, bounds, colors);
        // Worked example: a control 1280 by 720 pixels gives scale 0.6 and ratio about 1.778, so
        // the logical width is about 1920.
        var scale = bounds.Height / Lyra.Core.Model.Theme.ReferenceHeight;
        var ratio = bounds.Width / bounds.Height;
        // A splash number replaces all song content, so the title, lyrics and indicator are
        // skipped while it is set.
        if (SplashNumber is { } splash)
        {
            using (context.PushOpacity(Math.Clamp(TextOpacity, 0, 1)))
            using (context.PushTransform(Matrix.CreateScale(scale, scale)))
            {
                var typeface = new Typeface(SongLayoutEngine.FontOf(theme.FontFamily), weight: FontWeight.SemiBold);
                // The number is 300 logical units high and centred in both axes; at ratio 16/9 its
                // x position is (1920 - layout.Width) / 2.
                var layout = new TextLayout(splash.ToString(), typeface, 300, SongLayoutEngine.Brush(colors.Text), textAlignment: TextAlignment.Center);
                var width = Lyra.Core.Model.Theme.ReferenceHeight * ratio;
                layout.Draw(context, new Point((width - layout.Width) / 2, (Lyra.Core.Model.Theme.ReferenceHeight - layout.Height) / 2));
            }
            return;
        }
        if (Song is null)
            return;
        // Passing the ratio makes the layout's logical width match the screen, and every rectangle
        // it returns is drawn under the scale transform.
        var layoutResult = SongLayoutEngine.Layout(Song, Slide, theme, Mode, ratio);
        using (context.PushTransform(Matrix.CreateScale(scale, scale)))
        using (context.PushOpacity(Math.Clamp(TextOpacity, 0, 1)))
        {
            // A title band of zero height means no title area, so neither the band nor the number
            // and title are drawn.
            if (layoutResult.TitleBand.Height > 0)
            {
                context.FillRectangle(SongLayoutEngine.Brush(colors.TitleBackground), layoutResult.TitleBand);
                var titleX = layoutResult.TextArea.X;
                if (layoutResult.Number is { } number)
                {
                    number.Draw(context, new Point(titleX, (layoutResult.TitleBand.Height - number.Height) / 2));
                    // The title starts after the number, separated by a gap equal to the theme's
                    // title font size.
                    titleX += number.Width + theme.TitleFontSize;
                }
                if (layoutResult.Title is not null)
                    layoutResult.Title.Draw(context, new Point(titleX, (layoutResult.TitleBand.Height - layoutResult.Title.Height) / 2));
            }
            // The clip reaches 8 units above and below the text area and spans the full logical
            // width, so lines scrolling past the edges fade out of view instead of being cut
            // flush.
            using (context.PushClip(new Rect(0, layoutResult.TextArea.Y - 8, layoutResult.Width,
                layoutResult.TextArea.Height + 16)))
            {
                // The line Top values are relative to the start of the content, so subtracting
                // Offset scrolls every line up together.
                var y = layoutResult.TextArea.Y - Offset;
                var accent = SongLayoutEngine.Brush(colors.Accent);
                var bars = theme.RefrainStyle is RefrainStyle.AccentBar or RefrainStyle.BoldAndBar;
                foreach (var line in layoutResult.Lines)
                {
                    var top = y + line.Top;
                    // Lines wholly outside the clip band are skipped; for example, with TextArea.Y
                    // 200, a line whose bottom lies above 192 is not drawn.
                    if (top > layoutResult.TextArea.Bottom + 8 || top + line.Height < layoutResult.TextArea.Y - 8)
                        continue;
                    // The refrain bar sits at the left edge of the text area, is 0.09 of the font
                    // size wide, and covers the middle 76% of the line's height.
                    if (line.Refrain && bars)
                        context.FillRectangle(accent, new Rect(layoutResult.TextArea.X, top + line.Height * 0.12, theme.FontSize * 0.09, line.Height * 0.76));
                    // A picture takes precedence over text, and its PictureRect is relative to the
                    // text area's left edge and the line's top.
                    if (line.Picture is { } picture)
                        context.DrawImage(picture, new Rect(picture.Size), line.PictureRect.Translate(new Vector(layoutResult.TextArea.X, top)));
                    else if (line.Layout is not null)
                        line.Layout.Draw(context, new Point(layoutResult.TextArea.X + line.Left, top));
                }
            }
        }
        // Vertical position indicator: shown when the song text is taller than the text area.
        if (ShowIndicator && layoutResult.ContentHeight > layoutResult.TextArea.Height)
        {
            // The indicator is drawn after the transform and opacity scopes have ended, so it
            // ignores TextOpacity and converts logical units to pixels by hand.
            var trackTop = layoutResult.TextArea.Y * scale;
            var height = layoutResult.TextArea.Height * scale;
            var total = layoutResult.ContentHeight + layoutResult.TextArea.Height;
            // Worked example: with a text area 800 high, content 1600 high and scale 0.5, height
            // is 400 and total is 2400, so the bar is about 133 pixels high, with a minimum of 10.
            var barHeight = Math.Max(10, height * layoutResult.TextArea.Height / total);
            // The bar moves in proportion to Offset / MaxOffset, and Max(1, ...) keeps a zero
            // MaxOffset from dividing by zero.
            var barY = trackTop + (height - barHeight) * (Offset / Math.Max(1, layoutResult.MaxOffset));
            var accent = SongLayoutEngine.Brush(colors.Accent);
            // The track is translucent grey, 3 pixels wide and 5 pixels from the right edge.
            context.FillRectangle(new SolidColorBrush(Color.FromArgb(40, 128, 128, 128)), new Rect(bounds.Width - 5, trackTop, 3, height));
            context.FillRectangle(accent, new Rect(bounds.Width - 5, barY, 3, barHeight));
        }
    }

    // The background picture fills the whole canvas, keeping its aspect ratio, centred.
    private static void DrawBackground(DrawingContext context, Rect bounds, ThemeColors colors)
    {
        if (Pictures.Get(colors.BackgroundImage) is not { } source)
            return;
        var imageSize = source.Size;
        // Taking the larger ratio makes the image cover both dimensions; a 1000 by 1000 image on
        // 1920 by 1080 scales by 1.92 and is drawn at y = -420.
        var scale = Math.Max(bounds.Width / imageSize.Width, bounds.Height / imageSize.Height);
        var width = imageSize.Width * scale;
        var height = imageSize.Height * scale;
        // The theme's background opacity applies only to this image and is released when the
        // method returns.
        using var _ = context.PushOpacity(Math.Clamp(colors.BackgroundImageOpacity, 0, 1));
        context.DrawImage(source, new Rect(imageSize), new Rect((bounds.Width - width) / 2, (bounds.Height - height) / 2, width, height));
    }
}
