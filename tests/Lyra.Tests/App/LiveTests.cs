/*
 * Builds a host, the main view model and a shown main window with the projector attached. The
 * tests then check presenting, scrolling, slide and song steps, blanking, output placement, theme
 * overrides, colour mode and the live keys. Scroll steps are animated, so each offset check
 * follows Settle, while slide and song steps are checked at once.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lyra.App.Presentation;
using Lyra.App.Services;
using Lyra.App.ViewModels;
using Lyra.App.Views;
using Lyra.Core.Model;

namespace Lyra.Tests.App;

/// <summary>The live song through LiveViewModel and the host's PresentationState, as the main window drives them.</summary>
public class LiveTests
{
    private static (MainViewModel Vm, LiveViewModel Live, PresentationState State, MainWindow Window) Start(
        Func<Lyra.Core.Settings.AppSettings, Lyra.Core.Settings.AppSettings>? settings = null)
    {
        var host = AppTestHost.Start();
        if (settings is not null) host.UpdateSettings(settings);
        var projector = new ProjectorService(host);
        var vm = new MainViewModel(host, projector, new UpdateService(host));
        var window = new MainWindow { DataContext = vm };
        projector.Attach(window);
        window.Show();
        return (vm, vm.Live, host.Presentation, window);
    }

    /// <summary>
    /// The sample songs supply the numbers 5, 7, 8 and 10 used here.
    /// </summary>
    private static Song Song(MainViewModel vm, int number) => vm.Host.Store.Songs.First(s => s.Number == number);

    /// <summary>Lets the scroll and fade animations run to their end.</summary>
    private static void Settle()
    {
        // Runs the UI loop until the 400 ms token cancels it; the offsets asserted afterwards
        // assume the animations have finished by then.
        using var wait = new CancellationTokenSource(400);
        Dispatcher.UIThread.MainLoop(wait.Token);
    }

    /// <summary>
    /// Calls the window's live key handler directly, and the result says whether it handled the
    /// key.
    /// </summary>
    private static bool Press(MainWindow window, Key key, KeyModifiers modifiers = KeyModifiers.None) =>
        window.HandleLiveKey(new KeyEventArgs { Key = key, KeyModifiers = modifiers });

    [AvaloniaFact]
    public void Presenting_a_song_opens_the_projector_as_a_window_on_the_only_screen()
    {
        var (vm, live, state, _) = Start();
        vm.Present(Song(vm, 5));
        Assert.True(live.IsWindow && live.IsOnAir);
        Assert.Equal(5, state.Song!.Number);
        Assert.Equal(["Str. 1", "Str. 2", "Str. 4"], live.Anchors.Select(a => a.Name));

        vm.Present(vm.Host.Store.SaveSong(Lyra.Core.Model.Song.Create(900, "Indented", "<indent n=\"2\">deep</indent>\nflat")));
        // Indentation is counted in font sizes: n="2" puts the first line two font sizes from the
        // left, and the plain line starts at 0.
        Assert.Equal([2 * state.Theme!.FontSize, 0], state.Layout!.Lines.Select(l => l.Left));
    }

    [AvaloniaFact]
    public void Lines_pages_top_end_and_anchors_move_the_text()
    {
        var (vm, live, state, _) = Start();
        vm.Present(Song(vm, 5));
        var layout = state.Layout!;
        live.LineDownCommand.Execute(null); Settle();
        // Line and page steps add up, End goes to the layout's end offset and Top goes back to 0;
        // each offset is compared to three decimals.
        Assert.Equal(layout.LineStep, state.Offset, 3);
        live.PageDownCommand.Execute(null); Settle();
        Assert.Equal(layout.LineStep + layout.PageStep, state.Offset, 3);
        live.EndCommand.Execute(null); Settle();
        Assert.Equal(layout.EndOffset, state.Offset, 3);
        live.TopCommand.Execute(null); Settle();
        Assert.Equal(0, state.Offset);
        live.JumpToCommand.Execute(live.Anchors[2]); Settle();
        Assert.True(live.Anchors[2].IsCurrent);
        Assert.Equal(layout.Anchors[2].Position, state.Offset, 3);
    }

    [AvaloniaFact]
    public void Slides_and_songs_of_the_source_step_and_jump()
    {
        var (vm, live, state, _) = Start();
        // The source holds 7, 10 and 8 in that order. From 7, the previous song wraps to 8 and
        // resets the slide to 0, and two next steps then go from 8 to 7 to 10.
        vm.Present(Song(vm, 7), new PresentationSource("List", [Song(vm, 7), Song(vm, 10), Song(vm, 8)]));
        live.NextSlideCommand.Execute(null);
        Assert.Equal(1, state.SlideIndex);
        live.ShowSlideCommand.Execute(live.Slides[2]);
        Assert.True(live.Slides[2].IsCurrent);
        live.PreviousSongCommand.Execute(null);
        Assert.Equal((8, 0), (state.Song!.Number, state.SlideIndex));
        live.NextSongCommand.Execute(null);
        live.NextSongCommand.Execute(null);
        Assert.Equal("10 · So nimm denn meine Hände", live.Title);
    }

    [AvaloniaFact]
    public void Blank_controls_and_the_output_here_window_off_and_stop()
    {
        var (vm, live, state, _) = Start();
        vm.Present(Song(vm, 5));
        live.ToggleBlankCommand.Execute(null);
        live.ToggleControlsCommand.Execute(null);
        Assert.True(state.IsBlank && !state.ControlsOn);
        // The output moves between the main window, its own window and nowhere, one place at a
        // time, and nowhere hides the live view.
        live.ShowHereCommand.Execute(null);
        Assert.True(live.IsHere && !live.IsWindow);
        live.ShowWindowCommand.Execute(null);
        Assert.True(live.IsWindow && !live.IsHere);
        live.ShowNowhereCommand.Execute(null);
        Assert.True(live.IsOff && live.IsLiveHidden);
        live.StopCommand.Execute(null);
        Assert.False(live.IsLive);
    }

    [AvaloniaFact]
    public void Number_splash_theme_override_and_its_reset_and_the_colour_mode()
    {
        var (vm, live, state, _) = Start(s => s with { ShowNumberSplash = true });
        vm.Present(Song(vm, 5));
        Assert.Equal(5, state.SplashNumber);
        var own = state.Theme!.Id;
        // Any theme other than the song's own becomes a live override, and reset returns to the
        // song's own theme.
        live.LiveTheme = live.ThemeChoices.First(c => c.Id != own);
        Assert.True(live.HasThemeOverride && state.Theme.Id != own);
        live.ResetThemeCommand.Execute(null);
        Assert.Equal(own, state.Theme.Id);
        var dark = live.IsDarkMode;
        live.ToggleModeCommand.Execute(null);
        Assert.NotEqual(dark, live.IsDarkMode);
        // The toggled colour mode is also saved in the settings.
        Assert.Equal(state.Mode, vm.Host.Settings.PresentationMode);
    }

    [AvaloniaFact]
    public void The_live_keys_work_in_the_main_and_the_projector_window_with_page_keys_swapped()
    {
        var (vm, live, state, window) = Start(s => s with { ReversePageKeys = true });
        vm.Present(Song(vm, 5), new PresentationSource("List", [Song(vm, 5), Song(vm, 7)]));
        // D3 jumps to the third anchor, and with the page keys swapped, PageUp goes to the next
        // song of the source, from 5 to 7.
        Assert.True(Press(window, Avalonia.Input.Key.D3));
        Settle();
        Assert.True(live.Anchors[2].IsCurrent);
        Assert.True(Press(window, Avalonia.Input.Key.PageUp));
        Assert.Equal(7, state.Song!.Number);
        // A second projector window with the projector's key handler drives the same state, so
        // Right pressed there moves to slide 1.
        var projector = new PresentationWindow(state);
        projector.ShowWindowed(null, vm.Projector.KeyHandler, null);
        projector.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Avalonia.Input.Key.Right });
        Assert.Equal(1, state.SlideIndex);
    }

    [AvaloniaFact]
    public void Space_after_a_click_on_a_live_button_pages_instead_of_pressing_the_button_again()
    {
        var (vm, _, state, window) = Start();
        vm.Present(Song(vm, 5));
        // The blank button is found in the live pane by its bound command, then focused and
        // clicked.
        var blank = window.Live.GetVisualDescendants().OfType<Button>().First(b => b.Command == vm.Live.ToggleBlankCommand);
        blank.Focus();
        blank.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Had Space pressed the focused button, blank would be on; instead the text has scrolled
        // down.
        window.KeyPressQwerty(PhysicalKey.Space, RawInputModifiers.None);
        Settle();
        Assert.False(state.IsBlank);
        Assert.True(state.Offset > 0);
    }
}
