/*
 * Entry point of the process. A recognised command-line task runs and returns at once. Otherwise
 * Main takes the single-instance guard, or hands activation to the running copy and exits with 0.
 * While holding the guard it starts logging and global crash handling, deletes run markers left
 * behind by runs that did not end normally, and creates its own marker. It then runs Avalonia
 * until the main window closes, returning 1 if an exception escapes.
 */
using Avalonia;
using Lyra.Core;
using Lyra.Core.Diagnostics;
using Lyra.App.Services;
using System;
using System.IO;
using System.Reflection;

namespace Lyra.App;

internal static class Program
{
    /// <summary>The assembly's informational version, without build metadata.</summary>
    public static string Version { get; } = ReadVersion();

    [STAThread]
    public static int Main(string[] args)
    {
        // A command line task runs without any window or protection against a second start.
        if (args.Length > 0 && Cli.IsCommand(args[0]))
            return Cli.Run(args, Version);

        // Disposed when Main returns, so the guard is held for the whole run.
        using var guard = SingleInstance.TryAcquire();
        if (guard is null)
        {
            // A second start only calls the first one instead of opening a second window.
            SingleInstance.ActivateRunning();
            return 0;
        }

        Log.Initialize(LyraPaths.LogsDir);
        Log.Info("Lyra " + Version + " starts.");
        CrashHandler.InstallGlobal();

        // Each leftover marker is logged and deleted. TryDelete ignores an IOException, so a file
        // that cannot be deleted does not stop the start.
        foreach (var abandoned in RunMarker.FindAbandoned(LyraPaths.RunningDir))
        {
            Log.Warn("The last run did not end normally (" + Path.GetFileName(abandoned) + ").");
            TryDelete(abandoned);
        }

        // Disposed on every return from Main, including the path where an exception is caught.
        using var marker = RunMarker.Create(LyraPaths.RunningDir, $"Lyra {Version}, started {DateTimeOffset.Now:O}");
        try
        {
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            CrashHandler.WriteFatal(ex, "Main");
            return 1;
        }
        finally { Log.Info("Lyra ends."); }
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .WithInterFont()
        .LogToTrace();

    /// <summary>
    /// For example, "1.2.3+abc" becomes "1.2.3". A missing attribute gives "0.0.0".
    /// </summary>
    private static string ReadVersion()
    {
        var attribute = typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
        var version = attribute?.InformationalVersion ?? "0.0.0";
        var plus = version.IndexOf('+');
        return plus >= 0 ? version[..plus] : version;
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
    }
}
