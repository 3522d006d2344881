/*
 * Runs the crash dialog: the constructor shows the report path, switches the intro for a crash
 * from the last run and preloads the remembered mail address. The show-file and mail buttons both
 * go through CurrentFile, which may add extra data to the report first. Every way of closing
 * notifies CrashHandler.
 */
using System;
using System.IO;

using Avalonia.Controls;

using Lyra.App.Services;

using Lyra.Core.Diagnostics;

namespace Lyra.App.Views;

/// <summary>
/// Lightweight report window for a crash: what happened, where the reports
/// live, optional e-mail submission.
/// </summary>
public sealed partial class CrashWindow : Window
{
    private readonly string _report;

    public CrashWindow() : this("", false) { }

    public CrashWindow(string reportPath, bool fromLastRun)
    {
        InitializeComponent();
        _report = reportPath;
        FileText.Text = reportPath;
        if (fromLastRun)
            Intro.Text = Loc.T("crash.introLastRun");

        MailBox.Text = AppHost.Current?.Settings.CrashMailAddress ?? "";
        // Fires on every close, including the Close button and a successful mail.
        Closed += (_, _) => CrashHandler.DialogClosed();
    }

    private string CurrentFile()
    {
        if (WithData.IsChecked == true)
        {
            try
            {
                // Uses the path AddData returns, while _report stays unchanged, so AddData runs
                // again on each click while the box is checked.
                return CrashHandler.AddData(_report);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // On a file error the plain report is used, so the action still goes ahead.
                Log.Warn("Cannot add the data to the crash report: " + ex.Message);
            }
        }
        return _report;
    }

    private void OnShowFile(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => MailService.ShowInExplorer(CurrentFile());

    private void OnClose(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => Close();

    private void OnMail(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var to = MailBox.Text?.Trim() ?? "";
        var host = AppHost.Current;
        // The address is saved before sending, so it is kept even if mailing fails.
        if (host != null && to != host.Settings.CrashMailAddress)
            host.UpdateSettings(s => s with { CrashMailAddress = to });

        var file = CurrentFile();
        var result = MailService.SendWithAttachment(to,
            Loc.F("crash.mailSubject", Program.Version), Loc.T("crash.mailBody"), file);
        if (result == MailService.Result.MailOpened)
        {
            Close();
            return;
        }
        // Any result other than MailOpened keeps the window open and shows a note.
        Status.Text = Loc.T(result == MailService.Result.FallbackOpened ? "crash.fallback" : "crash.failed");
        Status.IsVisible = true;
    }
}
