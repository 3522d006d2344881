/*
 * Shows the tail of the saved log files in a read-only text box. Opening the window or pressing
 * refresh lists the log folder and selects the newest file, and each selection rereads that file
 * from disk, so the text shows whatever has been written by then. An I/O failure is shown in place
 * of the text instead of being thrown.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Lyra.App.Services;
using Lyra.Core;

namespace Lyra.App.Views;

public partial class LogWindow : Window
{
    // The viewer shows only this much of each file — a post-mortem needs the last
    // few thousand lines, and TextBox performance is the binding constraint.
    private const int MaxLines = 3000;

    public LogWindow()
    {
        InitializeComponent();

        // Every selection change, including the one LoadFiles makes, rereads the file.
        FileBox.SelectionChanged += (_, _) => ShowSelected();
        Opened += (_, _) => LoadFiles();
    }

    private void LoadFiles()
    {
        // Newest first — a fresh launch is the thing that went wrong.
        var files = Directory.Exists(LyraPaths.LogsDir)
            ? new DirectoryInfo(LyraPaths.LogsDir).GetFiles("*.log")
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Select(f => f.Name)
                .ToList()
            : new System.Collections.Generic.List<string>();

        FileBox.ItemsSource = files;
        FileBox.IsVisible = files.Count > 1;   // one file needs no selector

        if (files.Count == 0)
        {
            LogText.Text = Loc.T("log.empty");
            return;
        }
        // The explicit ShowSelected call below reloads the text even when setting the index raises
        // no selection change, such as a refresh with index 0 already chosen.
        FileBox.SelectedIndex = 0;
        ShowSelected();
    }

    private void ShowSelected()
    {
        // With nothing selected, the previous text stays.
        if (FileBox.SelectedItem is not string name) return;
        LogText.Text = Read(Path.Combine(LyraPaths.LogsDir, name));
        // Scroll after layout, so the caret lands at the end of the new text.
        Dispatcher.UIThread.Post(() => LogText.CaretIndex = LogText.Text?.Length ?? 0,
            DispatcherPriority.Background);
    }

    private static string Read(string path)
    {
        try
        {
            // The app is probably still writing this file; it may even be the
            // current session's log.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var reader = new StreamReader(stream);
            // A 5000-line file ending in a newline splits into 5001 parts with the last one empty,
            // so the tail is 2999 lines plus that empty part, which TrimEnd drops; any '\r' stays
            // on its line.
            var all = reader.ReadToEnd().Split('\n');
            var tail = all.Length > MaxLines ? all[^MaxLines..] : all;
            return string.Join('\n', tail).TrimEnd();
        }
        catch (IOException ex)
        {
            // A file deleted after listing, or otherwise unreadable, shows its error message in
            // the text box.
            return ex.Message;
        }
    }

    private async void OnCopy(object? sender, RoutedEventArgs e)
    {
        // Nothing is copied when there is no clipboard or no text.
        if (Clipboard is { } clipboard && LogText.Text is { } text)
            await clipboard.SetTextAsync(text);
    }

    private void OnOpenFolder(object? sender, RoutedEventArgs e)
        => SettingsView.OpenFolder(LyraPaths.LogsDir);

    private void OnRefresh(object? sender, RoutedEventArgs e) => LoadFiles();

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
