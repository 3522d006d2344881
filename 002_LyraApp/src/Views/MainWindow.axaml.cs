/*
 * The main window: top bar, three columns and the live keys. The keys drive the live song here and,
 * through ProjectorService.KeyHandler, in the projector window; while a text box or the song editor
 * has the focus they are left to it, except Ctrl+N and F1. The column widths come from the
 * settings and are saved when the window closes.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using AvaloniaEdit.Editing;
using Lyra.App.Services;
using Lyra.App.ViewModels;

namespace Lyra.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        AddHandler(KeyDownEvent, OnKeyDownAnywhere, RoutingStrategies.Bubble);
        KeyUp += (_, e) => { if (e.Key is Key.LeftAlt or Key.RightAlt) KeyHints.Instance.Hide(); };
        Closing += (_, _) => SaveColumnWidths();
    }

    private MainViewModel? Vm => DataContext as MainViewModel;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (Vm is not { } vm) return;
        vm.FocusSearchRequested += (_, _) => SearchBox.Focus();
        vm.FocusLiveRequested += (_, _) => Live.Focus();
        vm.Projector.KeyHandler = HandleLiveKey;
        Columns.ColumnDefinitions[0].Width = new GridLength(vm.Host.Settings.LeftColumnWidth);
        Columns.ColumnDefinitions[4].Width = new GridLength(vm.Host.Settings.LiveColumnWidth);
        vm.PropertyChanged += (_, args) =>
        {
            // Settings and help take the whole middle: the left column folds away.
            if (args.PropertyName == nameof(MainViewModel.HasLeftColumn))
                Columns.ColumnDefinitions[0].Width = vm.HasLeftColumn
                    ? new GridLength(vm.Host.Settings.LeftColumnWidth) : new GridLength(0);
        };
    }

    private void SaveColumnWidths()
    {
        if (Vm is not { } vm) return;
        var left = vm.HasLeftColumn ? Columns.ColumnDefinitions[0].ActualWidth : vm.Host.Settings.LeftColumnWidth;
        var live = Columns.ColumnDefinitions[4].ActualWidth;
        if (left != vm.Host.Settings.LeftColumnWidth || live != vm.Host.Settings.LiveColumnWidth)
            vm.Host.UpdateSettings(s => s with { LeftColumnWidth = left, LiveColumnWidth = live });
    }

    private void OnKeyDownAnywhere(object? sender, KeyEventArgs e)
    {
        if (Vm is not { } vm || e.Handled) return;
        if (e.Key is Key.LeftAlt or Key.RightAlt)
        {
            KeyHints.Instance.AltDown(e.KeyModifiers.HasFlag(KeyModifiers.Control));
            return;
        }
        KeyHints.Instance.Hide();
        if (e.Key == Key.N && e.KeyModifiers == KeyModifiers.Control)
            vm.NewSongCommand.Execute(null);
        else if (e.Key == Key.F1)
            vm.ShowHelp(null);
        else if (FocusManager?.GetFocusedElement() is TextBox or TextArea)
            return;
        else if (!HandleLiveKey(e))
            return;
        e.Handled = true;
    }

    /// <summary>The live keys, shared with the projector window; true when the key was used.</summary>
    public bool HandleLiveKey(KeyEventArgs e)
    {
        if (Vm?.Live is not { } live) return false;
        var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        if (e.KeyModifiers is not (KeyModifiers.None or KeyModifiers.Shift)) return false;
        switch (e.Key)
        {
            case Key.PageDown: Run(live.NextKey == "PgDn" ? live.NextSongCommand : live.PreviousSongCommand); break;
            case Key.PageUp: Run(live.NextKey == "PgUp" ? live.NextSongCommand : live.PreviousSongCommand); break;
            case Key.Space: Run(shift ? live.PageUpCommand : live.PageDownCommand); break;
            case Key.Down: Run(live.LineDownCommand); break;
            case Key.Up: Run(live.LineUpCommand); break;
            case Key.Home: Run(live.TopCommand); break;
            case Key.End: Run(live.EndCommand); break;
            case Key.Right: Run(live.NextSlideCommand); break;
            case Key.Left: Run(live.PreviousSlideCommand); break;
            case Key.B: Run(live.ToggleBlankCommand); break;
            case Key.C: Run(live.ToggleControlsCommand); break;
            case Key.F5: Run(live.ToggleHereCommand); break;
            case Key.Escape: Run(live.StopCommand); break;
            case >= Key.D1 and <= Key.D9:
                var anchor = live.Anchors.FirstOrDefault(a => a.Index == e.Key - Key.D1);
                if (anchor is null) return false;
                live.JumpToCommand.Execute(anchor);
                break;
            default: return false;
        }
        return true;
    }

    private static void Run(System.Windows.Input.ICommand command) => command.Execute(null);
}
