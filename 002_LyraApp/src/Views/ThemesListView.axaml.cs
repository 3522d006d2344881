/*
 * The themes list in the left column: pick a theme, add a new one or duplicate the picked one.
 */
using Avalonia.Controls;

namespace Lyra.App.Views;

public partial class ThemesListView : UserControl
{
    public ThemesListView() => InitializeComponent();
}
