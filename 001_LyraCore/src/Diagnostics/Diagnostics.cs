/*
 * Keeps a session trace and bundles it for crash reports. Log stamps each line, keeps the newest
 * 200 in memory and, after Initialize, appends them to a per-day lyra-<date>.log file. CrashReport
 * zips a CrashContext together with the newest three files of that same name pattern, so both must
 * agree on it. RunMarker holds a per-process file open for the session, so FindAbandoned can treat
 * any marker it can open exclusively as left by a process that has ended.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace Lyra.Core.Diagnostics;

/// <summary>
/// Bundles everything needed to diagnose a crash into one zip, for the user
/// to attach to a bug report. It contains a summary, the recent log, the
/// opened settings file, the latest log files and the opened data files —
/// nothing else. Nothing is sent anywhere.
/// </summary>
public static class CrashReport
{
    /// <summary>
    /// Returns the zip's full path; the archive is finalized when the using scope disposes it on
    /// return.
    /// </summary>
    public static string Write(string dir, CrashContext context)
    {
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "lyra-crash-" + context.Time.ToString("yyyy-MM-dd-HHmmss", CultureInfo.InvariantCulture) + ".zip");
        // ZipArchiveMode.Create needs a brand-new file, so a second report stamped with the same
        // second replaces the first instead of throwing.
        if (File.Exists(path)) File.Delete(path);

        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        Add(zip, "report.txt", Summary(context));
        // An empty settings string adds no entry rather than an empty file.
        if (context.SettingsJson.Length > 0)
            Add(zip, "settings.json", context.SettingsJson);
        Add(zip, "recent-log.txt", string.Join(Environment.NewLine, context.RecentLog));

        // Names embed yyyy-MM-dd, so descending ordinal order puts the newest day first; a null or
        // missing directory adds no logs/ entries.
        if (context.LogDir is { } logDir && Directory.Exists(logDir))
            // The three most recent files: enough for
            // "what happened in the last few minutes" without bloat.
            foreach (var file in Directory.EnumerateFiles(logDir, "lyra-*.log")
                         .OrderDescending().Take(3))
                AddFile(zip, file, "logs/" + Path.GetFileName(file));

        // Vanished paths are skipped, and only the file name is kept under data/.
        foreach (var file in context.DataFiles.Where(File.Exists))
            AddFile(zip, file, "data/" + Path.GetFileName(file));

        return path;
    }

    public static string Summary(CrashContext c)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Lyra crash report");
        sb.AppendLine($"Time:      {c.Time:yyyy-MM-dd HH:mm:ss zzz}");
        sb.AppendLine($"Version:   {c.AppVersion}");
        sb.AppendLine($"OS:        {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})");
        sb.AppendLine($"Runtime:   {RuntimeInformation.FrameworkDescription}");
        sb.AppendLine($"Culture:   {CultureInfo.CurrentUICulture.Name}");
        sb.AppendLine($"Source:    {c.Source}");
        sb.AppendLine();
        sb.AppendLine("Screens:");
        foreach (var s in c.Screens) sb.AppendLine("  " + s);
        sb.AppendLine();
        sb.AppendLine("Last actions:");
        foreach (var a in c.RecentActions) sb.AppendLine("  " + a);
        sb.AppendLine();
        sb.AppendLine("Exception:");
        sb.AppendLine(c.Exception);
        return sb.ToString();
    }

    private static void Add(ZipArchive zip, string name, string content)
    {
        // UTF-8 without a byte-order mark; disposing the writer closes the entry, which Create
        // mode requires before the next entry is opened.
        using var writer = new StreamWriter(zip.CreateEntry(name).Open(),
            new System.Text.UTF8Encoding(false));
        writer.Write(content);
    }

    private static void AddFile(ZipArchive zip, string path, string name)
    {
        // IO and access errors are caught, so a file that cannot be opened is left out while the
        // rest of the bundle is still written.
        try
        {
            // Share the file with the still-running app instead of failing:
            // the crash being reported may BE that instance's own log.
            using var source = new FileStream(path, FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite);
            using var target = zip.CreateEntry(name).Open();
            source.CopyTo(target);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* a file we cannot read is not worth the bundle */ }
    }
}

/// <summary>
/// Process-wide leveled file log with daily rotation.
/// </summary>
public static class Log
{
    /// <summary>
    /// Serializes directory changes and file appends; the queue is updated outside it because
    /// ConcurrentQueue is already thread-safe.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly ConcurrentQueue<string> Recent = new();
    private static string? _dir;

    /// <summary>Opens the log in <paramref name="dir"/> (created if missing)
    /// and prunes files beyond two weeks of retention.</summary>
    public static void Initialize(string dir)
    {
        lock (Gate)
        {
            _dir = dir;
            try
            {
                Directory.CreateDirectory(dir);
                // Keeps the 14 newest names, one per day that had logging, and deletes the rest;
                // _dir is set first, so a pruning failure still leaves logging on.
                foreach (var stale in Directory.EnumerateFiles(dir, "lyra-*.log")
                             .OrderDescending().Skip(14))
                    File.Delete(stale);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* logging must never take the app down */ }
        }
    }

    /// <summary>Directory of the log files, or null before <see cref="Initialize"/>.</summary>
    public static string? LogDir => _dir;

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message, Exception? ex = null) =>
        Write("ERROR", ex is null ? message : $"{message}\n{ex}");

    /// <summary>The most recent log lines, available even when the file
    /// cannot be created (read-only folder), for crash bundles.</summary>
    public static IReadOnlyList<string> RecentLines => Recent.ToArray();

    private static void Write(string level, string message)
    {
        // The level is left-aligned to five characters, so "INFO" becomes "INFO " and "ERROR"
        // fills the column.
        var line = $"{DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} {level,-5} {message}";
        Recent.Enqueue(line);
        // Concurrent writers can briefly push the count past 200, but each keeps dequeuing until
        // it is back at 200.
        while (Recent.Count > 200 && Recent.TryDequeue(out _)) { }

        lock (Gate)
        {
            if (_dir is null) return;
            try
            {
                // The name comes from the clock at each write, so the first line after local
                // midnight starts a new file with no rollover step.
                File.AppendAllText(
                    Path.Combine(_dir, $"lyra-{DateTime.Now:yyyy-MM-dd}.log"),
                    line + Environment.NewLine);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* disk full, permissions: keep the app running */ }
        }
    }
}

/// <summary>
/// Detects a previous session that ended without a clean shutdown —
/// power cut, forced kill, crash. The marker file is held open (shared
/// read-only) for the whole session; the OS releases it when the process
/// dies, however it dies, so a marker that can be opened exclusively is the
/// evidence. A clean shutdown deletes the marker.
/// </summary>
public sealed class RunMarker : IDisposable
{
    private readonly string _path;
    private FileStream? _stream;

    private RunMarker(string path, FileStream stream)
    {
        _path = path;
        _stream = stream;
    }

    /// <summary>Marker files whose owner is no longer alive. A file that
    /// cannot be opened exclusively is owned by some live process and
    /// therefore belongs to a running session, never to an abandoned one.</summary>
    public static IReadOnlyList<string> FindAbandoned(string dir)
    {
        if (!Directory.Exists(dir)) return Array.Empty<string>();
        var abandoned = new List<string>();
        foreach (var file in Directory.EnumerateFiles(dir, "run-*.txt"))
        {
            try
            {
                // FileShare.None succeeds only when no process holds the file; the stream closes
                // at once and the file is only reported, not deleted.
                using (new FileStream(file, FileMode.Open,
                    FileAccess.ReadWrite, FileShare.None)) { }
                abandoned.Add(file);
            }
            catch (IOException) { /* held open: a live session */ }
        }
        return abandoned;
    }

    /// <summary>
    /// The name combines process id and start second; FileShare.Read lets others read the content
    /// while an exclusive open fails for as long as this stream lives.
    /// </summary>
    public static RunMarker Create(string dir, string content)
    {
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir,
            $"run-{Environment.ProcessId}-{DateTime.Now:yyyyMMddHHmmss}.txt");
        var stream = new FileStream(path, FileMode.Create,
            FileAccess.ReadWrite, FileShare.Read);
        // leaveOpen keeps the marker stream, and with it the lock, alive after the writer is
        // disposed.
        using (var writer = new StreamWriter(stream, leaveOpen: true))
            writer.Write(content);
        stream.Flush();
        return new RunMarker(path, stream);
    }

    public void Dispose()
    {
        // The handle was opened without delete sharing, so it is closed first or the delete could
        // fail.
        _stream?.Dispose();
        _stream = null;
        try { File.Delete(_path); }
        catch (IOException) { /* it disappears with the directory anyway */ }
    }
}
