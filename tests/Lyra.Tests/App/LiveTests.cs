using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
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

    private static Song Song(MainViewModel vm, int number) => vm.Host.Store.Songs.First(s => s.Number == number);

    /// <summary>Lets the scroll and fade animations run to their end.</summary>
    private static void Settle()
    {
        using var wait = new CancellationTokenSource(400);
        Dispatcher.UIThread.MainLoop(wait.Token);
    }

    private static bool Key(MainWindow window, Key key, KeyModifiers modifiers = KeyModifiers.None) =>
        window.HandleLiveKey(new KeyEventArgs { Key = key, KeyModifiers = modifiers });

    [AvaloniaFact]
    public void Presenting_a_song_opens_the_projector_as_a_window_on_the_only_screen()
    {
        var (vm, live, state, _) = Start();
        vm.Present(Song(vm, 5));
        Assert.True(live.IsWindow && live.IsOnAir);
        Assert.Equal(5, state.Song!.Number);
        Assert.Equal(["Str. 1", "Str. 2", "Str. 4"], live.Anchors.Select(a => a.Name));
    }

    [AvaloniaFact]
    public void Lines_pages_top_end_and_anchors_move_the_text()
    {
        var (vm, live, state, _) = Start();
        vm.Present(Song(vm, 5));
        var layout = state.Layout!;
        live.LineDownCommand.Execute(null); Settle();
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
}
