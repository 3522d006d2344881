/*
 * Builds and refreshes the pane's jump buttons by hand from a LiveViewModel. The pane subscribes
 * to the view model's PropertyChanged only while it is loaded. Whenever Rows changes, it rebuilds
 * both button rows on the UI thread. Each button takes its item as DataContext and sends that item
 * to the JumpCommand found on the nearest ItemsControl ancestor's DataContext. Its "current" class
 * follows the item's Current flag.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Lyra.App.ViewModels;

namespace Lyra.App.Views;


public partial class LivePane : UserControl
{
    /// <summary>
    /// The view model whose PropertyChanged is hooked, or null when none is, so Detach never
    /// unsubscribes twice.
    /// </summary>
    private LiveViewModel? _attached;
    private bool _loaded;

    // Items panel of the place chips.
    internal static readonly FuncTemplate<Panel?> PlacePanel =
        new(() => new WrapPanel { ItemSpacing = 4, LineSpacing = 4 });

    // Items panel of the anchor rows.
    internal static readonly FuncTemplate<Panel?> AnchorPanel =
        new(() => new StackPanel { Spacing = 2 });

    public LivePane() => InitializeComponent();

    protected override void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Guards repeated loads; Attach also skips a view model it already holds.
        if (_loaded) return;
        _loaded = true;
        Attach();
    }

    protected override void OnUnloaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnUnloaded(e);
        _loaded = false;
        Detach();
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Unhook the old view model first so it stops driving rebuilds; the new one is hooked now
        // only if loaded, otherwise OnLoaded does it.
        Detach();
        if (_loaded) Attach();
    }

    private void Attach()
    {
        // Any other DataContext, including null, leaves the pane unhooked and its rows as they
        // were.
        if (DataContext is not LiveViewModel vm || ReferenceEquals(vm, _attached)) return;
        _attached = vm;
        vm.PropertyChanged += OnVmChanged;
        RebuildRows();
    }

    private void Detach()
    {
        if (_attached is null) return;
        _attached.PropertyChanged -= OnVmChanged;
        _attached = null;
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only Rows triggers a rebuild; posting defers it and keeps the control changes on the UI
        // thread whichever thread raised the event.
        if (e.PropertyName == nameof(LiveViewModel.Rows))
            Avalonia.Threading.Dispatcher.UIThread.Post(RebuildRows);
    }

    private void RebuildRows()
    {
        // DataContext is read again here, so a rebuild posted before a context change uses the
        // current view model.
        if (DataContext is not LiveViewModel vm) return;
        PlaceRow.Children.Clear();
        foreach (PlaceButton b in vm.Places) PlaceRow.Children.Add(Column(b));
        AnchorRow.Children.Clear();
        foreach (AnchorButton b in vm.Anchors) AnchorRow.Children.Add(AnchorColumn(b));
    }

    // Place chip: the slide name.
    private static Button Column(PlaceButton b)
    {
        var button = new Button
        {
            DataContext = b,
            Classes = { "chip" },
            [!Button.CommandProperty] = new Binding("DataContext.JumpCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
            },
            [!Button.CommandParameterProperty] = new Binding(),
            Content = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Header"),
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                MaxWidth = 160,
            },
        };
        // Adds or removes the "current" class as the item's Current value changes.
        button.BindClass("current", new Binding("Current"), null!);
        return button;
    }

    // Anchor: a key hint, then the slide name.
    private static Button AnchorColumn(AnchorButton b)
    {
        // Same wiring as a place chip, plus the item's Hint bound to KeyHints.Keys for the key
        // hint.
        var button = new Button
        {
            DataContext = b,
            Classes = { "anchorRow" },
            [!Services.KeyHints.KeysProperty] = new Binding("Hint"),
            [!Button.CommandProperty] = new Binding("DataContext.JumpCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
            },
            [!Button.CommandParameterProperty] = new Binding(),
            Content = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Header"),
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            },
        };
        button.BindClass("current", new Binding("Current"), null!);
        return button;
    }
}
