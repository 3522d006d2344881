/*
 * Turns unhandled errors into crash reports along two paths. Errors on the UI loop are marked
 * handled so the app keeps running; Report writes a report for each one, and a shared flag lets
 * only one dialog be open until DialogClosed resets it. Errors that end the process go through
 * WriteFatal, which also leaves a marker file holding the report path, and TakePending reads and
 * removes that marker on the next start. Context gathers the data for every report, and AddData
 * builds a copy of a report that also carries the user's data files.
 */
namespace Lyra.App.Services;

using System.IO.Compression;
using System.Linq;
using Avalonia.Threading;
using Lyra.Core;
using Lyra.Core.Diagnostics;

/// <summary>
/// Catches unhandled errors, writes a crash report and, if possible, lets the user know.
/// </summary>
public static class CrashHandler
{
    /// <summary>
    /// Marker file in the crash folder: WriteFatal writes the report path into it and TakePending
    /// deletes it after reading, so a fatal report is offered once.
    /// </summary>
    private const string PendingFile = "pending.txt";
    /// <summary>
    /// Is 0 while no dialog is claimed and 1 once Report has claimed it. It is changed only through
    /// Interlocked.Exchange, so two threads reporting at once still show one dialog.
    /// </summary>
    private static int _shown;

    /// <summary>
    /// Shows a dialog that tells the user about a report. The second value tells whether the app restarts after it.
    /// </summary>
    public static System.Action<string, bool>? ShowDialog { get; set; }

    /// <summary>What is visible right now.</summary>
    public static System.Func<System.Collections.Generic.IReadOnlyList<string>>? Screens { get; set; }

    /// <summary>Install handler that do not need the UI loop.</summary>
    public static void InstallGlobal()
    {
        System.AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // The process is ending here, so the report goes through WriteFatal and is picked up
            // on the next start rather than shown in a dialog.
            if (e.ExceptionObject is System.Exception ex) WriteFatal(ex, "AppDomain");
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // Such errors only reach the log; no report or dialog is made for them.
            Log.Error("Unobserved task exception.", e.Exception);
            e.SetObserved();
        };
    }

    /// <summary>Install handler that use the UI loop.</summary>
    public static void InstallUiThread()
    {
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            // Marking the error handled keeps the UI loop, and so the app, running after the
            // report.
            e.Handled = true;
            Report(e.Exception, "UI thread");
        };
    }

    /// <summary>Write a report and show the dialog once (when the app stay alive).</summary>
    public static void Report(System.Exception ex, string source)
    {
        Log.Error($"Unhandled error ({source}).", ex);
        string path;
        try { path = CrashReport.Write(LyraPaths.CrashDir, Context(ex, source)); }
        catch (System.Exception writeEx)
        {
            Log.Error("Cannot write the crash report.", writeEx);
            // Without a report file there is nothing to point the dialog at, so the dialog is
            // skipped as well.
            return;
        }

        // Only the caller that turns the flag from 0 to 1 goes on. Later errors still get a report
        // each, but no dialog, until DialogClosed sets the flag back.
        if (System.Threading.Interlocked.Exchange(ref _shown, 1) != 0) return;
        // The delegate is read once into a local so the posted callback uses the same one that was
        // checked for null. Post queues the dialog on the UI loop after the current handler
        // returns, and false tells it the app does not restart.
        var show = ShowDialog;
        if (show != null) Dispatcher.UIThread.Post(() => show(path, false));
    }

    /// <summary>The dialog was closed. Show for the next error again.</summary>
    public static void DialogClosed() => System.Threading.Interlocked.Exchange(ref _shown, 0);

    /// <summary>Write a report when the process do not live anymore (<c>OnExit</c>, <c>Main</c>).</summary>
    public static void WriteFatal(System.Exception ex, string source)
    {
        // Every failure, logging included, is swallowed, since the process is already ending and a
        // second error here would only hide the first.
        try
        {
            Log.Error($"Fatal error ({source}).", ex);
            var path = CrashReport.Write(LyraPaths.CrashDir, Context(ex, source));
            // If writing the report throws, this line is not reached and no marker is left for the
            // next start.
            System.IO.File.WriteAllText(System.IO.Path.Combine(LyraPaths.CrashDir, PendingFile), path);
        }
        catch { }
    }

    /// <summary>The report that the last run left for.</summary>
    public static string? TakePending()
    {
        var pending = System.IO.Path.Combine(LyraPaths.CrashDir, PendingFile);
        // Only I/O errors become null; other exceptions propagate to the caller.
        try
        {
            if (!System.IO.File.Exists(pending)) return null;
            var reportPath = System.IO.File.ReadAllText(pending).Trim();
            // The marker is deleted before the report is checked, so a marker whose report has
            // gone yields null once and is then removed.
            System.IO.File.Delete(pending);
            return System.IO.File.Exists(reportPath) ? reportPath : null;
        }
        catch (System.IO.IOException) { return null; }
    }

    /// <summary>
    /// Every source is best effort: a missing or unreadable settings file gives an empty string, a
    /// throwing Screens callback gives an empty list, a null exception gives an empty text, and no
    /// dataFiles gives an empty list.
    /// </summary>
    public static CrashContext Context(
        System.Exception ex,
        string source,
        System.Collections.Generic.IReadOnlyList<string>? dataFiles = null)
    {
        var settingsJson = "";
        try { settingsJson = System.IO.File.Exists(LyraPaths.SettingsFile) ? System.IO.File.ReadAllText(LyraPaths.SettingsFile) : ""; }
        catch (System.IO.IOException) { }

        System.Collections.Generic.IReadOnlyList<string> screens = [];
        try { screens = Screens?.Invoke() ?? []; } catch { }

        return new CrashContext
        {
            AppVersion = Program.Version,
            Exception = ex?.ToString() ?? "",
            Source = source,
            Screens = screens,
            SettingsJson = settingsJson,
            RecentActions = ActionTrail.Recent,
            RecentLog = Log.RecentLines,
            LogDir = Log.LogDir,
            DataFiles = dataFiles ?? [],
        };
    }

    /// <summary>Copy the report and the personal data files into an extra zip next to the report.</summary>
    public static string? AddData(string reportPath)
    {
        // Falls back to the default data folder when there is no current app host.
        var dataDir = AppHost.Current?.DataFolder ?? LyraPaths.DefaultDataFolder;
        var candidates = new System.Collections.Generic.List<string>(
            new[] { "lyra.json", "songs.json", "themes.json", "lists.json" }
                .Select(f => System.IO.Path.Combine(dataDir, f)));
        var dir = System.IO.Path.GetDirectoryName(reportPath)!;
        var zipPath = System.IO.Path.Combine(dir,
            System.IO.Path.GetFileNameWithoutExtension(reportPath) + "-with-data.zip");
        // The zip starts as a copy of the report and is then opened in update mode, so the report
        // must itself be a zip archive. An existing file of that name is replaced; for example,
        // crash.zip gives crash-with-data.zip next to it.
        System.IO.File.Copy(reportPath, zipPath, overwrite: true);
        using var zip = System.IO.Compression.ZipFile.Open(zipPath, System.IO.Compression.ZipArchiveMode.Update);
        // Data files that do not exist are skipped. The others go into a data/ folder inside the
        // zip, for example data/songs.json.
        foreach (var file in candidates.Where(System.IO.File.Exists))
            zip.CreateEntryFromFile(file, "data/" + System.IO.Path.GetFileName(file));
        return zipPath;
    }
}
