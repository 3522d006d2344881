/*
 * Hooks the Results list so a double-click or an Enter press runs the view model's
 * present-selected command, and does nothing when the data context is not a MainViewModel.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Lyra.App.ViewModels;

namespace Lyra.App.Views;

public partial class LibraryPane : UserControl
{
    public LibraryPane()
    {
        InitializeComponent();
        Results.DoubleTapped += (_, _) =>
            (DataContext as MainViewModel)?.PresentSelectedCommand.Execute(null);
        // The row marks Enter handled itself, so handled events are taken too.
        Results.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Enter)
                return;
            if (DataContext is not MainViewModel vm)
                return;
            vm.PresentSelectedCommand.Execute(null);
            // Marking Enter handled stops it from bubbling to parent controls.
            e.Handled = true;
        }, RoutingStrategies.Bubble, handledEventsToo: true);
    }
}
