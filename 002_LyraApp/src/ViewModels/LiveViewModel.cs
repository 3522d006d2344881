/*
 * Mirrors the app's shared PresentationState and ProjectorService onto the live control bar, and
 * turns bar actions into calls on them. State changes arrive through OnStateChanged, which raises
 * property notifications, keeps the theme selector in step and rebuilds the anchor and slide
 * buttons only when their names change. Projector, settings, language and store events each
 * refresh just the properties that depend on them. Theme picks flow back through
 * OnLiveThemeChanged. The _syncingTheme flag separates code-driven selection from operator
 * choices.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lyra.App.Presentation;
using Lyra.App.Services;
using Lyra.App.Views;
using Lyra.Core.Diagnostics;
using Lyra.Core.Markup;
using Lyra.Core.Model;

namespace Lyra.App.ViewModels;

/// <summary>
/// Drives the output. State, player and output window belong to the app, not
/// to a view: they outlive it. What is on air keeps being on air after you
/// leave the tab.
/// </summary>
public sealed partial class LiveViewModel : ObservableObject
{
    /// <summary>
    /// The host supplies settings, the theme store and the single presentation state; settings
    /// changes go back through it.
    /// </summary>
    private readonly AppHost _host;
    /// <summary>
    /// Set while ThemeChoices or LiveTheme are written from code, so OnLiveThemeChanged does not
    /// mistake that for an operator pick and record a session override.
    /// </summary>
    private bool _syncingTheme;

    public ObservableCollection<ThemeChoice> ThemeChoices { get; } = new();
    public ObservableCollection<AnchorButton> Anchors { get; } = new();
    public ObservableCollection<SlideButton> Slides { get; } = new();

    public LiveViewModel(AppHost host, ProjectorService projector)
    {
        _host = host;
        Projector = projector;

        // This is the host's PresentationState, so the bar reads and drives the same state that
        // the output renders.
        State = host.Presentation;
        State.PropertyChanged += OnStateChanged;
        // Projector changes only touch the where-it-shows flags; song texts do not depend on the
        // output location.
        projector.StateChanged += (_, _) => RefreshOutput();

        // The output uses these same controls as the editor. One set, so what
        // you see is what is projected. They are built lazily from this view
        // model, so they exist right before the output view needs them.
        projector.ControlsFactory = () => new PresentationControls { DataContext = this };

        // NextKey and PreviousKey read ReversePageKeys from settings on each access, so raising
        // these names makes bindings re-read them after a settings change.
        host.SettingsChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(IsDarkMode));
            OnPropertyChanged(nameof(NextKey));
            OnPropertyChanged(nameof(PreviousKey));
        };
        // Localized texts are computed on read, so a language change only needs fresh
        // notifications; RefreshTexts also covers WindowLabel through RefreshOutput.
        Loc.Instance.LanguageChanged += (_, _) => RefreshTexts();

        host.StoreChanged += (_, _) => RebuildThemes();
        host.StoreReplaced += (_, _) => RebuildThemes();
        // Filled once here so the selector has its items before any view binds.
        RebuildThemes();
    }

    /// <summary>
    /// Null when no theme is on air or the on-air theme's Id is not among the store's themes.
    /// </summary>
    [ObservableProperty] private ThemeChoice? _liveTheme;

    /// <summary>Is the theme that is on air overridden for this session?</summary>
    public bool HasThemeOverride => State.HasThemeOverride;

    [RelayCommand]
    private void ResetTheme()
    {
        ActionTrail.Add("Live: reset theme");
        State.ResetTheme();
    }

    private void RebuildThemes()
    {
        // Clearing and refilling can make a bound selector write to LiveTheme; the guard keeps
        // those writes from reaching State.
        _syncingTheme = true;
        ThemeChoices.Clear();
        foreach (var theme in _host.Store.Themes)
            ThemeChoices.Add(new ThemeChoice(theme.Id, theme.Name));
        _syncingTheme = false;

        // The choices are new ThemeChoice objects, so the selection must be found again by Id.
        SyncTheme();
    }

    private void SyncTheme()
    {
        _syncingTheme = true;
        // Matched by Id, not by reference: after a rebuild, the old ThemeChoice instances are no
        // longer in the list.
        LiveTheme = ThemeChoices.FirstOrDefault(c => c.Id == State.Theme?.Id);
        _syncingTheme = false;
        OnPropertyChanged(nameof(HasThemeOverride));
    }

    partial void OnLiveThemeChanged(ThemeChoice? value)
    {
        // Stops for code-driven syncs, a cleared selection, and a re-pick of the theme already on
        // air. For example, with theme 3 on air, picking 3 does nothing and picking 5 calls
        // OverrideTheme(5).
        if (_syncingTheme || value?.Id is not { } id || id == State.Theme?.Id) return;
        ActionTrail.Add("Live: theme for this session");
        State.OverrideTheme(id);
    }

    public PresentationState State { get; }
    public ProjectorService Projector { get; }

    public bool IsLive => State.Song is not null;
    public bool HasAnchors => Anchors.Count > 0;
    /// <summary>
    /// A single slide gives nothing to jump between, so one slide counts as none.
    /// </summary>
    public bool HasSlides => Slides.Count > 1;
    public bool HasJumps => HasAnchors || HasSlides;
    /// <summary>
    /// One-based for display: SlideIndex 0 of 4 slides reads "1 / 4".
    /// </summary>
    public string SlidePosition => $"{State.SlideIndex + 1} / {Slides.Count}";

    // The output has three states: here, in a window, or off.
    public bool IsHere => Projector.IsHere;

    /// <summary>
    /// Excludes the here case, so here and window never show as active together.
    /// </summary>
    public bool IsWindow => Projector.IsOpen && !Projector.IsHere;
    public bool IsOff => !Projector.IsOpen;

    /// <summary>Is something being projected right now?</summary>
    public bool IsOnAir => IsLive && Projector.IsOpen;

    /// <summary>
    /// A song is loaded but the output is shut, so what is on air is being
    /// shown nowhere. Open it again.
    /// </summary>
    public bool IsLiveHidden => IsLive && !Projector.IsOpen;

    /// <summary>"Window" when there is nowhere to run over, "Projector" when
    /// there is a second screen to use.</summary>
    public string WindowLabel => Projector.Screens().Count <= 1
        ? Loc.T("live.output.window")
        : Loc.T("live.output.projector");

    // The keys are kept in the settings, and the labels on the bar have to
    // follow them: "Next (PgDn)" would be a lie the moment the pedal sends
    // PgUp.
    public string NextKey => _host.Settings.ReversePageKeys ? "PgUp" : "PgDn";
    public string PreviousKey => _host.Settings.ReversePageKeys ? "PgDn" : "PgUp";

    public bool IsDarkMode => State.Mode == ColorMode.Dark;

    public string Title => State.Song is { } s ? $"{s.Number} · {s.Title}" : "";
    public string SourceLabel => State.Source?.Label ?? "";
    public bool HasSource => SourceLabel.Length > 0;
    public string NextLabel => State.Next is { } s ? $"{s.Number} {s.Title}" : "";
    public string PreviousLabel => State.Previous is { } s ? $"{s.Number} {s.Title}" : "";
    /// <summary>
    /// Only Next is checked; Previous alone does not count.
    /// </summary>
    public bool HasNeighbors => State.Next is not null;
    /// <summary>
    /// Formatted as 24-hour hours and minutes, such as "19:05".
    /// </summary>
    public string ShownSince => State.ShownSince is { } t
        ? Loc.F("live.since", t.ToString("HH:mm"))
        : "";

    private void OnStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // The scroll position moves continuously while a song is being
            // projected. Only the current anchor follows it; nothing else on
            // the bar depends on the offset.
            case nameof(PresentationState.Offset):
                // Offset changes often, so only the current-anchor marks are updated; the full
                // refresh below is skipped.
                UpdateCurrentAnchor();
                return;

            // Nothing on the bar depends on the text opacity.
            case nameof(PresentationState.TextOpacity):
                return;
        }

        // Every other property, including a null name, refreshes all texts and output flags.
        RefreshTexts();

        if (e.PropertyName is nameof(PresentationState.Theme) or nameof(PresentationState.HasThemeOverride))
            SyncTheme();

        if (e.PropertyName is nameof(PresentationState.Song)
            or nameof(PresentationState.Layout)
            or nameof(PresentationState.Theme)
            or nameof(PresentationState.SlideIndex))
        {
            // SlideIndex is in the list so the current mark moves. Replace keeps the buttons when
            // the names are unchanged, so stepping a slide only re-marks them.
            RebuildAnchors();
            RebuildSlides();
        }
    }

    private void RefreshTexts()
    {
        OnPropertyChanged(nameof(IsLive));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(SourceLabel));
        OnPropertyChanged(nameof(HasSource));
        OnPropertyChanged(nameof(NextLabel));
        OnPropertyChanged(nameof(PreviousLabel));
        OnPropertyChanged(nameof(HasNeighbors));
        OnPropertyChanged(nameof(ShownSince));
        OnPropertyChanged(nameof(IsDarkMode));
        RefreshOutput();
    }

    private void RefreshOutput()
    {
        OnPropertyChanged(nameof(IsHere));
        OnPropertyChanged(nameof(IsWindow));
        OnPropertyChanged(nameof(IsOff));
        OnPropertyChanged(nameof(IsOnAir));
        OnPropertyChanged(nameof(IsLiveHidden));
        OnPropertyChanged(nameof(WindowLabel));
    }

    private void RebuildAnchors()
    {
        // A null layout gives an empty list, which clears the buttons.
        var names = State.Layout?.Anchors.Select(a => a.Anchor.Name).ToList() ?? new List<string>();
        Replace(Anchors, names, (i, name) => new AnchorButton(i, name));
        // Marked after Replace so freshly built buttons also get their current flag.
        MarkCurrent(Anchors, State.CurrentAnchorIndex);
        OnPropertyChanged(nameof(HasAnchors));
        OnPropertyChanged(nameof(HasJumps));
    }

    private void RebuildSlides()
    {
        Replace(Slides, State.SlideNames, (i, name) => new SlideButton(i, name));
        MarkCurrent(Slides, State.SlideIndex);
        OnPropertyChanged(nameof(HasSlides));
        OnPropertyChanged(nameof(HasJumps));
        OnPropertyChanged(nameof(SlidePosition));
    }

    private void UpdateCurrentAnchor() => MarkCurrent(Anchors, State.CurrentAnchorIndex);

    // Keep the buttons when the list did not change, and rebuild them when it
    // did.
    private static void Replace<T>(ObservableCollection<T> buttons, IReadOnlyList<string> names,
        Func<int, string, T> create) where T : PlaceButton
    {
        // Names are compared in order. ["Verse 1","Chorus"] against the same list keeps the
        // existing objects. Any change in count, order or text rebuilds every button with indexes
        // from 0.
        if (buttons.Select(b => b.Name).SequenceEqual(names)) return;
        buttons.Clear();
        for (var i = 0; i < names.Count; i++) buttons.Add(create(i, names[i]));
    }

    private static void MarkCurrent<T>(IEnumerable<T> buttons, int current) where T : PlaceButton
    {
        // At most one button matches; an index outside the list, such as -1, leaves none marked.
        foreach (var button in buttons) button.IsCurrent = button.Index == current;
    }

    // ---------------------------------------------------------------- commands

    private bool Splash => _host.Settings.ShowNumberSplash;

    // ------------------------------------------------------------- navigation

    [RelayCommand]
    private void NextSong()
    {
        ActionTrail.Add("Live: next song");
        // The direction is +1 for the next song. The splash flag and its duration are read from
        // settings each time the command runs.
        State.ShowNeighbor(+1, Splash, _host.Settings.NumberSplashSeconds);
    }

    [RelayCommand]
    private void PreviousSong()
    {
        ActionTrail.Add("Live: previous song");
        State.ShowNeighbor(-1, Splash, _host.Settings.NumberSplashSeconds);
    }

    /// <summary>
    /// Scroll commands pass a direction: -1 moves up, +1 moves down.
    /// </summary>
    [RelayCommand]
    private void LineUp() => State.ScrollLines(-1);

    [RelayCommand]
    private void LineDown() => State.ScrollLines(+1);

    [RelayCommand]
    private void PageUp() => State.ScrollPage(-1);

    [RelayCommand]
    private void PageDown() => State.ScrollPage(+1);

    [RelayCommand]
    private void Top() => State.ScrollToTop();

    [RelayCommand]
    private void End() => State.ScrollToEnd();

    [RelayCommand]
    private void JumpTo(AnchorButton? anchor)
    {
        // A null parameter from the view is ignored.
        if (anchor is not null) State.JumpToAnchor(anchor.Index);
    }

    [RelayCommand]
    private void ShowSlide(SlideButton? slide)
    {
        if (slide is not null) State.ShowSlide(slide.Index);
    }

    /// <summary>
    /// The same State call serves both directions, with the sign choosing the way.
    /// </summary>
    [RelayCommand]
    private void NextSlide() => State.NextSlide(+1);

    [RelayCommand]
    private void PreviousSlide() => State.NextSlide(-1);

    // -------------------------------------------------------------- the output

    [RelayCommand]
    private void ToggleControls()
    {
        ActionTrail.Add("Live: controls");
        State.ControlsOn = !State.ControlsOn;
    }

    [RelayCommand]
    private void ToggleBlank()
    {
        ActionTrail.Add("Live: blank");
        State.ToggleBlank();
    }

    [RelayCommand]
    private void ToggleMode()
    {
        // Switching mode on stage is a change the next run ought to keep.
        var mode = State.Mode == ColorMode.Dark ? ColorMode.Light : ColorMode.Dark;
        _host.UpdateSettings(s => s with { PresentationMode = mode });
        ActionTrail.Add("Live: mode " + mode);
        // Raises IsDarkMode and the other texts so the bar follows the new mode.
        RefreshTexts();
    }

    // --------------------------------------------------------- where it shows

    [RelayCommand]
    private void ShowWindow()
    {
        ActionTrail.Add("Live: projector window");
        // Leaving here first moves the output out of this window before the separate window is
        // ensured open.
        Projector.LeaveHere();
        Projector.EnsureOpen();
    }

    [RelayCommand]
    private void ShowNowhere()
    {
        ActionTrail.Add("Live: projector off");
        // Only the output shuts; the song stays loaded, so IsLiveHidden becomes true.
        Projector.Close();
    }

    [RelayCommand]
    private void ShowHere()
    {
        // Unlike ToggleHere, this never leaves the here view.
        if (!Projector.IsHere) ToggleHere();
    }

    [RelayCommand]
    private void ToggleHere()
    {
        if (Projector.IsHere)
        {
            Projector.LeaveHere();
            return;
        }

        // There is nothing to project full screen without a song.
        if (!IsLive) return;

        ActionTrail.Add("Live: full screen here");
        // ControlsFactory is always set in the constructor; each call builds new
        // PresentationControls bound to this view model.
        Projector.OpenHere(Projector.ControlsFactory!());
    }

    [RelayCommand]
    private void Stop()
    {
        ActionTrail.Add("Live: stop");
        Projector.Close();
        // Unlike ShowNowhere, this also clears the state, so nothing remains on air to reopen.
        State.Clear();
    }
}
