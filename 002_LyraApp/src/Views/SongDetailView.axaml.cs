/*
 * Builds the "more" menu from the main view model each time the button is clicked, so the
 * add-to-list entries match the lists that exist at that moment. Duplicate and delete use the view
 * model's commands; each list entry calls AddToList.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Lyra.App.ViewModels;
using Lyra.App.Services;
using Lyra.Core.Markup;
using Lyra.Core.Model;

namespace Lyra.App.Views;

public partial class SongDetailView : UserControl
{
    public SongDetailView() => InitializeComponent();

    private void OnMore(object? sender, RoutedEventArgs e)
    {
        // Without a MainViewModel there is nothing to act on, so no menu opens.
        if (DataContext is not MainViewModel vm) return;
        var flyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        flyout.Items.Add(new MenuItem { Header = Loc.T("detail.duplicate"), Command = vm.DuplicateSelectedCommand });
        var add = new MenuItem { Header = Loc.T("detail.addToList") };
        foreach (SongList list in vm.AllLists)
        {
            var item = new MenuItem { Header = list.Name };
            item.Click += (_, _) => vm.AddToList(list);
            add.Items.Add(item);
        }
        // With no lists, the submenu stays visible but disabled.
        add.IsEnabled = add.Items.Count > 0;
        flyout.Items.Add(add);
        flyout.Items.Add(new Separator());
        flyout.Items.Add(new MenuItem { Header = Loc.T("detail.delete"), Command = vm.DeleteSelectedCommand });
        // Opens below MoreButton, aligned to its right edge.
        flyout.ShowAt(MoreButton);
    }
}
