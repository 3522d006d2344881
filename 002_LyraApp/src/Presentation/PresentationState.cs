/*
 * Holds everything the projector output binds to and animates it from one shared 15 ms timer.
 * Show, ShowNeighbor and Clear change the song. ShowSlide, the Scroll methods and the anchor jumps
 * move within it. ToggleBlank fades the text out and in. Scrolling and fading each record a start
 * value, a target and a start time, and Tick eases both until they finish. Layout is rebuilt on
 * every read rather than stored, so each change to its inputs must raise a Layout notification.
 * Per-song theme overrides live in a dictionary for as long as this object does, so a song keeps
 * its override when it is shown again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Lyra.Core.Markup;
using Lyra.Core.Model;

namespace Lyra.App.Presentation;

/// <summary>
/// Was auf dem Beamer steht: Lied, Folie, Theme, Versatz und Deckkraft des
/// Textes, samt einer kurz eingeblendeten Liednummer.
/// </summary>
public sealed partial class PresentationState : ObservableObject
{
    /// <summary>
    /// Each duration runs from its own start time, so a scroll and a fade can overlap without
    /// resetting each other.
    /// </summary>
    private static readonly TimeSpan ScrollTime = TimeSpan.FromMilliseconds(260);
    private static readonly TimeSpan FadeTime = TimeSpan.FromMilliseconds(220);

    /// <summary>
    /// A single timer drives both animations and runs until both have reached their targets.
    /// </summary>
    private readonly DispatcherTimer _timer;
    private double _fromOffset, _targetOffset;
    private double _targetOpacity = 1;
    private DateTime _scrollStart;
    private double _fromOpacity;
    private DateTime _fadeStart;
    private DispatcherTimer? _splashTimer;
    /// <summary>
    /// Maps a song id to a theme id. Once set, an override outlives Show and Clear for that song.
    /// </summary>
    private readonly Dictionary<Guid, Guid> _themeOverrides = [];

    public PresentationState()
    {
        // Render priority keeps the ticks in step with drawing; 15 ms gives roughly 66 frames a
        // second.
        _timer = new DispatcherTimer(
            TimeSpan.FromMilliseconds(15),
            DispatcherPriority.Render,
            (_, _) => Tick());
    }

    [ObservableProperty] public partial Song? Song { get; private set; }
    [ObservableProperty] public partial Theme? Theme { get; private set; }
    [ObservableProperty] public partial ColorMode Mode { get; set; } = ColorMode.Light;
    /// <summary>
    /// Seitenformat des Ausgabefensters (Breite/Höhe); das Layout rechnet damit.
    /// </summary>
    [ObservableProperty] public partial double Aspect { get; set; } = 16.0 / 9;
    [ObservableProperty] public partial bool ControlsOn { get; set; } = true;
    [ObservableProperty] public partial double Offset { get; private set; }
    [ObservableProperty] public partial double TextOpacity { get; private set; } = 1;
    [ObservableProperty] public partial bool IsBlank { get; private set; }
    /// <summary>
    /// Die eingeblendete Liednummer; null, wenn keine Tafel steht.
    /// </summary>
    [ObservableProperty] public partial int? SplashNumber { get; private set; }
    [ObservableProperty] public partial PresentationSource? Source { get; private set; }
    [ObservableProperty] public partial int SourceIndex { get; private set; }
    [ObservableProperty] public partial DateTimeOffset? ShownSince { get; private set; }

    public bool HasThemeOverride => Song is not null && _themeOverrides.ContainsKey(Song.Id);
    public bool IsLive => Song is not null;
    public Song? Next => Neighbor(1);
    public Song? Previous => Neighbor(-1);

    /// <summary>
    /// Returns null until both a song and a theme are set. A new layout is built on each read, so
    /// cache it in a local when it is used more than once.
    /// </summary>
    public SongLayout? Layout =>
        Song is not null && Theme is not null
            ? SongLayoutEngine.Layout(Song, SlideIndex, Theme, Mode, Aspect)
            : null;

    /// <summary>
    /// Welche der Folien des Liedes gerade im Beamer steht.
    /// </summary>
    [ObservableProperty] public partial int SlideIndex { get; private set; }

    /// <summary>
    /// Die Namen der Folien des aktuellen Liedes.
    /// </summary>
    [ObservableProperty] public partial IReadOnlyList<string> SlideNames { get; private set; } = [];

    public Func<Song, Theme>? ThemeResolver { get; set; }
    public Func<Guid, Theme?>? ThemeById { get; set; }

    public event EventHandler<Song>? SongShown;

    public void OverrideTheme(Guid themeId)
    {
        if (Song is null) return;
        _themeOverrides[Song.Id] = themeId;
        ApplyTheme();
    }

    public void ResetTheme()
    {
        if (Song is not null && _themeOverrides.Remove(Song.Id))
            ApplyTheme();
    }

    private Theme ThemeOf(Song song)
    {
        // An override applies only if ThemeById finds the theme. Otherwise the resolver decides,
        // and BuiltInThemes.Night is the fallback when no resolver is set.
        if (_themeOverrides.TryGetValue(song.Id, out var id) && ThemeById?.Invoke(id) is { } chosen)
            return chosen;
        return ThemeResolver?.Invoke(song) ?? BuiltInThemes.Night;
    }

    private void ApplyTheme()
    {
        Theme = Song is null ? Theme : ThemeOf(Song);
        OnPropertyChanged(nameof(HasThemeOverride));
        OnPropertyChanged(nameof(Layout));
        // A new theme can shorten the text, so the target is pulled back within MaxOffset without
        // animation.
        ScrollTo(Math.Min(_targetOffset, Layout?.MaxOffset ?? 0), animate: false);
    }

    public void Show(Song song, PresentationSource? source = null, bool splash = false, double splashSeconds = 2)
    {
        source ??= PresentationSource.Single(song);
        var index = IndexOf(source, song);
        Source = source;
        // IndexOf returns -1 when the song is not in the source; that case falls back to position
        // 0.
        SourceIndex = Math.Max(0, index);
        Song = song;
        // DefaultIfEmpty keeps at least one entry, so a song without slides still has slide 0 and
        // Count - 1 never goes below 0.
        SlideNames = SongDocument.Parse(song.Text).Slides
            .Select(s => s.Name).DefaultIfEmpty("").ToList();
        SlideIndex = 0;
        Theme = ThemeOf(song);
        OnPropertyChanged(nameof(HasThemeOverride));
        ShownSince = DateTimeOffset.Now;
        // Stopping here and then setting Offset and TextOpacity directly makes the new song start
        // at the top and fade in from invisible.
        _timer.Stop();
        Offset = 0;
        _fromOffset = 0;
        _targetOffset = 0;
        IsBlank = false;
        TextOpacity = 0;
        FadeTo(1);
        if (splash)
        {
            SplashNumber = song.Number;
            // The previous splash timer is stopped so its pending tick cannot clear the new number
            // early.
            _splashTimer?.Stop();
            _splashTimer = new DispatcherTimer(
                TimeSpan.FromSeconds(Math.Clamp(splashSeconds, 0.5, 10)),
                DispatcherPriority.Normal,
                (_, _) =>
                {
                    SplashNumber = null;
                    _splashTimer?.Stop();
                });
            _splashTimer.Start();
        }
        else
        {
            SplashNumber = null;
        }
        NotifyNeighbors();
        SongShown?.Invoke(this, song);
    }

    public void Refresh(Song? changed = null)
    {
        if (Song is null) return;
        // Only a song with the same Id replaces the current one. The theme is resolved again in
        // every case.
        var replaced = changed is not null && changed.Id == Song.Id;
        if (replaced)
        {
            Song = changed;
            SlideNames = SongDocument.Parse(changed!.Text).Slides
                .Select(s => s.Name).DefaultIfEmpty("").ToList();
            // An edit may remove slides. For example, index 4 with 3 slides becomes 2.
            SlideIndex = Math.Min(SlideIndex, SlideNames.Count - 1);
        }
        Theme = ThemeOf(Song);
        OnPropertyChanged(nameof(Layout));
        ScrollTo(Math.Min(_targetOffset, Layout?.MaxOffset ?? 0), animate: false);
    }

    public void Clear()
    {
        _timer.Stop();
        Song = null;
        SlideNames = [];
        SlideIndex = 0;
        Source = null;
        ShownSince = null;
        SplashNumber = null;
        IsBlank = false;
        Offset = 0;
        _targetOffset = 0;
        OnPropertyChanged(nameof(HasThemeOverride));
        NotifyNeighbors();
    }
    public void ScrollLines(int lines)
    {
        var layout = Layout;
        if (layout is not null) ScrollTo(_targetOffset + lines * layout.LineStep);
    }

    public void ScrollPage(int pages)
    {
        var layout = Layout;
        if (layout is not null) ScrollTo(_targetOffset + pages * layout.PageStep);
    }

    public void ScrollToTop() => ScrollTo(0);
    public void ScrollToEnd()
    {
        var layout = Layout;
        if (layout is not null) ScrollTo(layout.EndOffset);
    }

    /// <summary>
    /// Die letzte Sprungmarke, die der Zielversatz (plus eine Zeile Luft)
    /// schon erreicht hat; -1, wenn keine.
    /// </summary>
    public int CurrentAnchorIndex
    {
        get
        {
            var layout = Layout;
            if (layout is null) return -1;
            var found = -1;
            // Takes the last anchor whose offset is at most one unit below the target, so a target
            // resting exactly on an anchor counts as reaching it.
            for (var i = 0; i < layout.Anchors.Count; i++)
                if (layout.Anchors[i].Position <= _targetOffset + 1)
                    found = i;
            return found;
        }
    }

    public void NextAnchor(int direction)
    {
        var layout = Layout;
        if (layout is null || layout.Anchors.Count == 0) return;
        var under = CurrentAnchorIndex;
        // Moving back from partway into a section returns to that section's start. Only when the
        // target already sits on the anchor does it go to the one before.
        var next = direction > 0
            ? under + 1
            : (layout.Anchors.ElementAtOrDefault(under).Position < _targetOffset - 1 ? under : under - 1);
        // Clamping stops at the first and last anchors instead of wrapping.
        JumpToAnchor(Math.Clamp(next, 0, layout.Anchors.Count - 1));
    }

    public void JumpToAnchor(int index)
    {
        var layout = Layout;
        if (layout is null || index < 0 || index >= layout.Anchors.Count) return;
        ScrollTo(layout.Anchors[index].Position);
    }

    public void ShowNeighbor(int direction, bool splash = false, double splashSeconds = 2)
    {
        if (Source is null || Source.Songs.Count == 0) return;
        var count = Source.Songs.Count;
        // Wraps in both directions. With 5 songs at index 0 and direction -1, (-1 % 5 + 5) % 5
        // gives 4.
        var index = ((SourceIndex + direction) % count + count) % count;
        Show(Source.Songs[index], Source, splash, splashSeconds);
        // Show looks the song up by Id and takes the first match. Setting the index afterwards
        // keeps the position exact when a song appears twice in the list.
        SourceIndex = index;
        NotifyNeighbors();
    }

    public void ShowSlide(int index)
    {
        // Reselecting the current slide does nothing, so its scroll position is kept.
        if (Song is null || index < 0 || index >= SlideNames.Count || index == SlideIndex)
            return;
        SlideIndex = index;
        SplashNumber = null;
        Offset = 0;
        _fromOffset = 0;
        _targetOffset = 0;
        // While blanked, the opacity stays where it is, so the new slide remains hidden until
        // ToggleBlank.
        if (!IsBlank)
        {
            TextOpacity = 0;
            FadeTo(1);
        }
        OnPropertyChanged(nameof(Layout));
    }

    public void NextSlide(int direction) => ShowSlide(SlideIndex + direction);

    public void ToggleBlank()
    {
        IsBlank = !IsBlank;
        // Only the opacity changes. Song, slide and offset are kept, so unblanking shows the same
        // view again.
        FadeTo(IsBlank ? 0 : 1);
    }

    public void ScrollTo(double target, bool animate = true)
    {
        var max = Layout?.MaxOffset ?? 0;
        // Without a layout, max is 0 and every target collapses to the top.
        target = Math.Clamp(target, 0, max);
        _targetOffset = target;
        // The non-animated path leaves the timer alone, so a fade that is running continues.
        if (!animate)
        {
            Offset = target;
            return;
        }
        _fromOffset = Offset;
        _scrollStart = DateTime.UtcNow;
        _timer.Start();
    }

    private void FadeTo(double target)
    {
        _fromOpacity = TextOpacity;
        _targetOpacity = target;
        _fadeStart = DateTime.UtcNow;
        _timer.Start();
    }

    private void Tick()
    {
        var now = DateTime.UtcNow;
        // Dividing one TimeSpan by another gives the fraction of elapsed time. Clamping makes a
        // finished or never-started animation hold its target.
        var t = Math.Clamp((now - _scrollStart) / ScrollTime, 0, 1);
        var f = Math.Clamp((now - _fadeStart) / FadeTime, 0, 1);
        Offset = _fromOffset + (_targetOffset - _fromOffset) * Ease(t);
        TextOpacity = _fromOpacity + (_targetOpacity - _fromOpacity) * Ease(f);
        // When both are done, the exact targets are written so that easing rounding leaves no
        // remainder, and the timer stops.
        if (t >= 1 && f >= 1)
        {
            Offset = _targetOffset;
            TextOpacity = _targetOpacity;
            _timer.Stop();
        }
    }

    /// <summary>
    /// Cubic ease-out: fast at first, slowing at the end. For example, t = 0.5 gives 1 - 0.5³ =
    /// 0.875.
    /// </summary>
    private static double Ease(double t) => 1 - Math.Pow(1 - t, 3);

    private Song? Neighbor(int direction)
    {
        // A list of one song has no neighbours, so Next and Previous are null. ShowNeighbor would
        // still redisplay that song.
        if (Source is null || Source.Songs.Count < 2) return null;
        var count = Source.Songs.Count;
        var index = ((SourceIndex + direction) % count + count) % count;
        return Source.Songs[index];
    }

    private void NotifyNeighbors()
    {
        OnPropertyChanged(nameof(Next));
        OnPropertyChanged(nameof(Previous));
        OnPropertyChanged(nameof(IsLive));
        OnPropertyChanged(nameof(Layout));
    }

    partial void OnModeChanged(ColorMode value) => OnPropertyChanged(nameof(Layout));
    partial void OnAspectChanged(double value) => OnPropertyChanged(nameof(Layout));

    private static IReadOnlyList<string> ReadSlideNames(Song song) =>
        SongDocument.Parse(song.Text).Slides.Select(s => s.Name).DefaultIfEmpty("").ToList();

    /// <summary>
    /// Matches by Id rather than by reference and returns the first hit, or -1 when the song is
    /// absent.
    /// </summary>
    private static int IndexOf(PresentationSource source, Song song)
    {
        for (var i = 0; i < source.Songs.Count; i++)
            if (source.Songs[i].Id == song.Id) return i;
        return -1;
    }
}
