/*
 * Code-behind for the theme editor that sets translated item templates on the refrain and
 * title-mode combo boxes and handles two clicks raised inside the per-mode templates. Each handler
 * finds its target through the clicked control's DataContext, either a ModeFields or a ColorField,
 * so one handler serves every colour row and both the dark and light blocks. A chosen image path
 * goes to the view model, and a colour is written back only through the flyout's Apply button.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Lyra.App.Services;
using Lyra.App.ViewModels;
using Lyra.Core.Model;

namespace Lyra.App.Views;

public partial class ThemeEditorView : UserControl
{
    public ThemeEditorView()
    {
        InitializeComponent();
        // By default the ItemTemplate shows the enum's ToString(), English in every interface
        // language, so each value's translation is looked up here.
        RefrainBox.ItemTemplate = new FuncDataTemplate<RefrainStyle>(
            (v, _) => new TextBlock { Text = Loc.T("themes.refrain." + v) });
        TitleModeBox.ItemTemplate = new FuncDataTemplate<TitleMode>(
            (v, _) => new TextBlock { Text = Loc.T("themes.titleMode." + v) });
    }

    /// <summary>
    /// The method is async void because it is an event handler. It returns without doing anything
    /// if there is no top level, no ThemesViewModel, or no ModeFields behind the sender.
    /// </summary>
    private async void OnChooseImage(object? sender, RoutedEventArgs e)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;
        var vm = DataContext as ThemesViewModel;
        var mode = (sender as Control)?.DataContext as ModeFields;
        if (vm is null || mode is null) return;
        var files = await top.StorageProvider.OpenFilePickerAsync(ImageDialogs.Open());
        // Only the first picked file is used. A cancelled dialog, or a file with no local path,
        // leaves path null, so nothing changes.
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        if (path != null) vm.SetImage(mode, path);
    }

    private void OnPickColor(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.DataContext is not ColorField field) return;
        // The picker starts from the field's current value, with alpha editing turned off.
        var view = new ColorView { Color = field.Value, IsAlphaEnabled = false, IsAlphaVisible = false,
                                   IsColorPaletteVisible = false, Width = 320 };
        var flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        var cancel = new Button { Content = Loc.T("dialog.cancel") };
        var apply = new Button { Content = Loc.T("themes.pick.apply"), Classes = { "primary" } };
        cancel.Click += (_, _) => flyout.Hide();
        // A fresh flyout is built on every click. Cancel only hides it, so the field changes only
        // through Pick when Apply is pressed.
        apply.Click += (_, _) => { field.Pick(view.Color); flyout.Hide(); };
        flyout.Content = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                view,
                new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                    Spacing = 6,
                    Children = { cancel, apply },
                },
            },
        };
        flyout.ShowAt(btn);
    }
}
