/*
 * Builds the desktop window at startup. Start opens the data through AppHost; if that fails with
 * one of four known exception types, it shows a small error window in the default language in
 * place of the main window. On success it applies the saved language and theme, creates the main
 * window with its view model, projector and update service, and restores its placement. It then
 * wires up the closing save, crash reporting, bringing the window forward on a second start, and
 * the checks run when the window first opens. The handlers capture window, vm, host and updates,
 * so these live as long as the window does.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using Avalonia.Markup.Xaml;
using Lyra.Core;
using Lyra.Core.Diagnostics;
using Lyra.App.Services;
using Lyra.App.ViewModels;
using Lyra.App.Views;
using System;
using System.Linq;

namespace Lyra.App;

/// <summary>Avalonia application startup. Creates views with its view models (MVVM).</summary>
public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Runs before Start, so whatever it installs is already in place while the main window
            // is being built.
            CrashHandler.InstallUiThread();
            // Both the main window and the error window are assigned as MainWindow, so closing
            // either one ends the application.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            desktop.MainWindow = Start();
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Opens the data folder and builds the main window. If the data cannot be read or is from a newer Lyra, an own small window explains this instead.
    /// </summary>
    private static Avalonia.Controls.Window Start()
    {
        AppHost host;
        // Only the four listed exception types lead to the error window. Any other exception from
        // AppHost.Start propagates out of this method.
        try { host = AppHost.Start(Program.Version); }
        catch (Exception ex) when (ex is Lyra.Core.Storage.DataTooNewException
                                       or System.IO.InvalidDataException
                                       or System.IO.IOException
                                       or UnauthorizedAccessException)
        {
            // The saved settings could not be read, so the default language is used here.
            Log.Error("Cannot open the data folder.", ex);
            Services.Loc.Instance.SetLanguage(null);
            return StartupError(ex.Message);
        }

        // The language is set before any window is created, so texts looked up while the views are
        // built use the saved language.
        Services.Loc.Instance.SetLanguage(host.Settings.Language);
        Services.ThemeSwitcher.Apply(host.Settings.AppTheme);

        var (window, vm, updates) = CreateMainWindow(host);
        // The placement is restored before the window is returned and shown.
        WindowPlacement.Restore(window, host.Settings.WindowPlacement);

        // The placement is only written when it really changed.
        window.Closing += (_, _) =>
        {
            var placement = WindowPlacement.Capture(window);
            if (placement != host.Settings.WindowPlacement)
                host.UpdateSettings(s => s with { WindowPlacement = placement });
        };

        // From now on a crash report can list the screens and show its dialog over the main window.
        CrashHandler.Screens = () => window.Screens.All
            .Select(s => $"{s.DisplayName} {s.Bounds} scale {s.Scaling} primary={s.IsPrimary}")
            .ToList();
        // The crash dialog is shown with the main window as its owner.
        CrashHandler.ShowDialog = (path, lastRun) => new CrashWindow(path, lastRun).Show(window);

        // A second start does not open a second window: the main window comes to the front.
        SingleInstance.ActivationRequested += (_, _) =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // Post moves this work onto the UI thread, where window properties may be changed.
                // A minimized window is restored first so that activating it makes it visible.
                if (window.WindowState == Avalonia.Controls.WindowState.Minimized)
                    window.WindowState = Avalonia.Controls.WindowState.Normal;
                window.Activate();
            });

        // This handler runs in a fixed order: a pending crash report from an earlier run, then the
        // last update error, then the update check.
        window.Opened += async (_, _) =>
        {
            // A pending report is passed with lastRun set to true, unlike reports raised during
            // this run.
            var pending = CrashHandler.TakePending();
            if (pending is not null)
                CrashHandler.ShowDialog?.Invoke(pending, true);

            // A failure of the previous update is reported once.
            var failed = UpdateService.TakeLastError();
            if (failed is not null)
                vm.Update.ShowError(failed);

            // An automatic check is silent: a failure (no connection, website down) must not bother anyone.
            try
            {
                // The await lets the window stay responsive during the check. Any exception from
                // it is only logged.
                var offer = await updates.CheckAsync(false);
                if (offer is not null)
                    vm.Update.ShowOffer(offer);
            }
            catch (Exception ex) { Log.Info("Update check failed: " + ex.Message); }
        };

        return window;
    }

    /// <summary>Creates the main window with its view model.</summary>
    public static (MainWindow Window, MainViewModel ViewModel, UpdateService Updates) CreateMainWindow(AppHost host)
    {
        // The projector and the update service must exist before the view model, which receives
        // both. Attach can run only once the window exists.
        var projector = new Presentation.ProjectorService(host);
        var updates = new UpdateService(host);
        var vm = new MainViewModel(host, projector, updates);
        var window = new MainWindow { DataContext = vm };
        projector.Attach(window);
        return (window, vm, updates);
    }

    /// <summary>
    /// Shows why the data cannot be used. No main window: there is nothing sensible to do in it.
    /// </summary>
    private static Avalonia.Controls.Window StartupError(string message)
    {
        // The width is fixed at 520 and the height follows the content.
        var window = new Avalonia.Controls.Window
        {
            Title = "Lyra",
            Width = 520, SizeToContent = Avalonia.Controls.SizeToContent.Height,
            WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterScreen
        };

        var close = new Avalonia.Controls.Button { Content = Loc.T("dialog.close"), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        close.Click += (_, _) => window.Close();

        // The exception message goes in a SelectableTextBlock so that it can be selected and
        // copied.
        window.Content = new Avalonia.Controls.StackPanel
        {
            Margin = new Avalonia.Thickness(28), Spacing = 14,
            Children =
            {
                new Avalonia.Controls.TextBlock { Text = Loc.T("startup.error.title"), Classes = { "h2" } },
                new Avalonia.Controls.TextBlock { Text = Loc.T("startup.error.text"), TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                new Avalonia.Controls.SelectableTextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Classes = { "quiet" } },
                close
            }
        };
        return window;
    }
}
