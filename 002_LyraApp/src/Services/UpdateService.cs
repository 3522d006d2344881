/*
 * Checks the update source and installs an offered version. The source comes from the settings or
 * the source file; without one there is no check. The download lands beside the temp folder,
 * checked against size and SHA-256 by UpdateClient; the install writes UpdateScript's PowerShell
 * script, starts it and closes the program, so the script can put the new file in place and start
 * it. A failed install leaves its reason in the error file, which TakeLastError reports once.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Lyra.Core;
using Lyra.Core.Diagnostics;
using Lyra.Core.Updates;

namespace Lyra.App.Services;

public sealed class UpdateService(AppHost host)
{
    private static readonly HttpClient Http = new();

    private static string ErrorFile => Path.Combine(LyraPaths.LogsDir, "update-error.txt");
    private static string LogFile => Path.Combine(LyraPaths.LogsDir, "update.log");

    public string? Source => UpdateClient.ResolveSource(host.Settings.UpdateSource, LyraPaths.SourceFile);

    /// <summary>The error the last update script left, once; null when there is none.</summary>
    public static string? TakeLastError()
    {
        try
        {
            if (!File.Exists(ErrorFile)) return null;
            var text = File.ReadAllText(ErrorFile).Trim();
            File.Delete(ErrorFile);
            return text;
        }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// A newer version, or null. An automatic check (<paramref name="manual"/> false) happens only
    /// with CheckForUpdates on.
    /// </summary>
    public async Task<UpdateOffer?> CheckAsync(bool manual)
    {
        if (!manual && !host.Settings.CheckForUpdates) return null;
        if (Source is not { } source || !AppVersion.TryParse(host.Version, out var current)) return null;
        return await new UpdateClient(Http).CheckAsync(source, current);
    }

    /// <summary>Downloads the offer, starts the install script and closes the program.</summary>
    public async Task InstallAsync(UpdateOffer offer, IProgress<double> progress)
    {
        var target = Environment.ProcessPath ?? throw new InvalidOperationException("The program's file is unknown.");
        var download = Path.Combine(Path.GetTempPath(), "Lyra-" + offer.Version + "-" + offer.Info.File);
        await new UpdateClient(Http).DownloadAsync(offer, download, progress);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(download, File.GetUnixFileMode(target));
        // Run as "dotnet Lyra.dll" the process is the dotnet host, which must not be replaced.
        if (Path.GetFileNameWithoutExtension(target) == "dotnet")
            throw new InvalidOperationException("Only the published program can update itself.");
        Directory.CreateDirectory(LyraPaths.LogsDir);
        var script = Path.Combine(Path.GetTempPath(), "Lyra-update.ps1");
        await File.WriteAllTextAsync(script,
            UpdateScript.Build(Environment.ProcessId, download, target, ErrorFile, LogFile));
        Log.Info("Update to " + offer.Version + ": starting the install script.");
        Process.Start(new ProcessStartInfo(OperatingSystem.IsWindows() ? "powershell.exe" : "pwsh")
        {
            ArgumentList = { "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", script },
            UseShellExecute = false
        });
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }
}
