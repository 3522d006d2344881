/*
 * Routes input on the lists pane to commands. Double-tap or Enter on an entry presents it through
 * the enclosing window's MainViewModel. Alt+Up, Alt+Down and Delete reorder or remove song-list
 * entries on this pane's ListsViewModel. Enter in the add box adds a song by number.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lyra.App.ViewModels;

namespace Lyra.App.Views;

public partial class ListsPane : UserControl
{
    public ListsPane()
    {
        InitializeComponent();

        Items.DoubleTapped += (_, _) => Present();

        // The row marks Enter handled itself, so handled events are taken too.
        Items.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                Present();
                e.Handled = true;
            }
        }, RoutingStrategies.Bubble, handledEventsToo: true);

        // Tunnel routing runs this before the ListBox handles the keys itself, so Alt+arrows
        // reorder entries instead of moving the selection. Unhandled keys such as Enter fall
        // through.
        Items.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (DataContext is not ListsViewModel vm || !vm.IsSongList)
                return;

            var alt = e.KeyModifiers == KeyModifiers.Alt;
            if (alt && e.Key == Key.Up)
                vm.MoveUpCommand.Execute(null);
            else if (alt && e.Key == Key.Down)
                vm.MoveDownCommand.Execute(null);
            else if (e.Key == Key.Delete && e.KeyModifiers == KeyModifiers.None)
                vm.RemoveItemCommand.Execute(null);
            else
                return;

            e.Handled = true;
            // Keeps keyboard focus on the list so repeated shortcuts keep working: on the selected
            // row, once the rows are rebuilt (the list itself takes no focus).
            Dispatcher.UIThread.Post(() => Items.ContainerFromIndex(Items.SelectedIndex)?.Focus(), DispatcherPriority.Loaded);
        }, RoutingStrategies.Tunnel);

        AddBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && DataContext is ListsViewModel vm)
            {
                vm.AddByNumberCommand.Execute(null);
                e.Handled = true;
            }
        };
    }

    private void Present()
    {
        // Does nothing when the pane has no Window ancestor or that window's DataContext is not a
        // MainViewModel.
        if (this.FindAncestorOfType<Window>()?.DataContext is MainViewModel main)
            main.PresentSelectedCommand.Execute(null);
    }
}
