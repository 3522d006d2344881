using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Lyra.App.Services;

[assembly: AvaloniaTestApplication(typeof(Lyra.Tests.App.AppTestHost))]

namespace Lyra.Tests.App;

/// <summary>
/// Points the per-user folders (settings, logs, default data) at a fresh temporary folder before any
/// test touches them, runs the song presenter's Avalonia app headless for [AvaloniaFact] tests, and
/// starts its host on a new data folder.
/// </summary>
public static class AppTestHost
{
    [ModuleInitializer]
    internal static void UseTemporaryUserFolders() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("lyra-user-").FullName);

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<Lyra.App.App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>A host on a new, empty data folder (seeded with the sample songs), as the program starts it.</summary>
    public static AppHost Start()
    {
        var settings = new Lyra.Core.Settings.SettingsStore(Lyra.Core.LyraPaths.SettingsFile);
        settings.Save(settings.Load() with { DataFolder = Directory.CreateTempSubdirectory("lyra-data-").FullName });
        return AppHost.Start("1.2.3");
    }
}
