/*
 * Code-behind for the settings page that handles what bindings cannot: it fills the
 * presentation-screen picker from the projector, opens folders in the file manager, picks folders
 * and backup files, and confirms restores before handing them to the view model. A screen choice
 * is written straight into the app settings and the projector is reopened. Everything else goes
 * through the SettingsViewModel taken from DataContext. The projector is reached through the
 * owning window's MainViewModel, so screens load only once the control sits inside such a window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lyra.App.Presentation;
using Lyra.App.Services;
using Lyra.App.ViewModels;
using Lyra.Core;
using Lyra.Core.Settings;
using System.Linq;
using System.Threading.Tasks;

namespace Lyra.App.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// True while LoadScreens replaces the items and selection, so the SelectionChanged handler
    /// ignores those changes instead of saving a setting and reopening the projector.
    /// </summary>
    private bool _loadingScreens;

    public SettingsView()
    {
        InitializeComponent();

        // Fill the screen list once the control is shown, then on user refresh.
        AttachedToVisualTree += (_, _) => LoadScreens();
        // The "auto" entry is a text in the UI language.
        Loc.Instance.LanguageChanged += (_, _) => LoadScreens();

        ScreenBox.SelectionChanged += (_, _) =>
        {
            if (_loadingScreens || ScreenBox.SelectedItem is not ScreenOption selected) return;
            AppHost.Current.UpdateSettings(s => s with { PresentationScreen = selected.Id });
            // Reopening moves the projector to the chosen screen; with no reachable projector only
            // the setting is saved.
            Projector?.Reopen();
        };
    }

    /// <summary>
    /// Null until the control is attached to a window whose DataContext is a MainViewModel, so
    /// every caller checks for null.
    /// </summary>
    private ProjectorService? Projector =>
        (this.FindAncestorOfType<Window>()?.DataContext as MainViewModel)?.Projector;

    private SettingsViewModel? Vm => DataContext as SettingsViewModel;

    private void LoadScreens()
    {
        var projector = Projector;
        if (projector == null) return;
        _loadingScreens = true;
        // The first entry has an empty Id and the "auto" label, so an empty saved setting selects
        // it.
        var options = new System.Collections.Generic.List<ScreenOption>
        {
            new(string.Empty, Loc.T("settings.screen.auto"), false)
        };
        options.AddRange(projector.Screens());
        ScreenBox.ItemsSource = options;
        var currentId = AppHost.Current.Settings.PresentationScreen;
        // If the saved id matches none of the current screens, the selection falls back to the
        // "auto" entry; the guard flag keeps this from being saved.
        ScreenBox.SelectedItem = options.FirstOrDefault(o => o.Id == currentId) ?? options[0];
        _loadingScreens = false;
    }

    private void OnRefreshScreens(object? sender, RoutedEventArgs e) => LoadScreens();

    /// <summary>
    /// Open a folder in the system file manager (Windows: explorer.exe, with the
    /// path passed as an argument so it survives spaces and parentheses).
    /// </summary>
    public static void OpenFolder(string path)
    {
        // Paths that do not exist are ignored, so explorer is never started with them.
        if (!System.IO.Directory.Exists(path)) return;
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = "explorer.exe",
            ArgumentList = { Lyra.Core.LyraPaths.Display(path) },
            UseShellExecute = false
        });
    }

    private void OnOpenDataFolder(object? sender, RoutedEventArgs e)
        => OpenFolder(AppHost.Current.DataFolder);

    private void OnOpenBackupFolder(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm?.HasBackupFolder == true) OpenFolder(vm.BackupFolder);
    }

    /// <summary>Open the diagnostic log in a small read-only window (newest last).</summary>
    private async void OnShowLog(object? sender, RoutedEventArgs e)
    {
        // The log window is shown only when the view is hosted in a Window, because it needs an
        // owner.
        if (TopLevel.GetTopLevel(this) is Window owner)
            await new LogWindow().ShowDialog(owner);
    }

    private async Task<string?> PickFolder(string title)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top == null) return null;
        var folders = await top.StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions { Title = title, AllowMultiple = false });
        // Returns null when the picker is cancelled or the chosen folder has no local file-system
        // path.
        return folders.FirstOrDefault()?.TryGetLocalPath();
    }

    private async void OnChangeDataFolder(object? sender, RoutedEventArgs e)
    {
        var path = await PickFolder(Loc.T("settings.changeFolder"));
        var vm = Vm;
        // The data folder changes only after the user confirms the target, and the path is passed
        // through LyraPaths.Display first.
        if (path == null || vm == null) return;
        if (!await Dialogs.Confirm(this,
                Loc.T("settings.changeFolder.title"),
                Loc.F("settings.changeFolder.text", path),
                Loc.T("settings.changeFolder.ok"))) return;
        vm.SetDataFolder(LyraPaths.Display(path));
    }

    private async void OnChooseBackupFolder(object? sender, RoutedEventArgs e)
    {
        var path = await PickFolder(Loc.T("settings.chooseBackupFolder"));
        if (path != null && Vm != null)
        {
            Vm.BackupFolder = LyraPaths.Display(path);
        }
    }

    /// <summary>Restore the backup selected in the list (after confirmation).</summary>
    private async void OnRestore(object? sender, RoutedEventArgs e)
    {
        if (Vm is { } vm && vm.SelectedBackup is { } entry)
            await Restore(vm, entry.Info.FilePath, entry.DisplayName);
    }

    /// <summary>Restore a backup file picked from disk (for a backup copied off another machine).</summary>
    private async void OnRestoreFile(object? sender, RoutedEventArgs e)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top is null || Vm is not { } vm) return;
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("settings.restoreFile"),
            FileTypeFilter = new[] { new FilePickerFileType("Lyra Backup") { Patterns = new[] { "*.zip" } } }
        });
        // A cancelled picker or a file with no local path leads to no confirmation and no restore.
        if (files.FirstOrDefault()?.TryGetLocalPath() is { } path)
            await Restore(vm, path, System.IO.Path.GetFileName(path));
    }

    /// <summary>
    /// Both restore buttons end here. The name is used only in the confirmation text and the path
    /// goes to the view model; declining leaves everything unchanged.
    /// </summary>
    private async Task Restore(SettingsViewModel vm, string path, string name)
    {
        if (!await Dialogs.Confirm(this,
                Loc.T("settings.restore.title"),
                Loc.F("settings.restore.text", name),
                Loc.T("settings.restore.ok"))) return;
        vm.Restore(path);
    }
}
