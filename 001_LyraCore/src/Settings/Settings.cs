/*
 * Holds the app's preferences as an immutable record and reads or writes them as a single JSON
 * file through SettingsStore. Load never throws: a missing file or any read or parse failure
 * yields a fresh record with the property defaults, so callers always get usable settings. Save
 * serializes the whole record and hands it to AtomicFile for writing.
 */
using Lyra.Core.Model;
using Lyra.Core.Storage;

namespace Lyra.Core.Settings;

/// <summary>App settings. Immutable record; serialization is plain JSON properties.</summary>
public sealed record AppSettings {
    public string Language { get; init; } = "";
    /// <summary>Light, Dark, or following the OS theme.</summary>
    public AppThemeMode AppTheme { get; init; } = AppThemeMode.Dark;
    public ColorMode PresentationMode { get; init; } = ColorMode.Dark;
    /// <summary>Empty means the default data folder.</summary>
    public string DataFolder { get; init; } = "";
    /// <summary>Empty means the default backup folder.</summary>
    public string BackupFolder { get; init; } = "";
    public string PresentationScreen { get; init; } = "";
    public bool ReversePageKeys { get; init; }
    public bool ShowNumberSplash { get; init; }
    public double NumberSplashSeconds { get; init; } = 2.0;
    /// <summary>Empty means the built-in default feed.</summary>
    public string UpdateSource { get; init; } = "";
    /// <summary>Check the update feed on launch.</summary>
    public bool CheckForUpdates { get; init; } = true;
    public string CrashMailAddress { get; init; } = "";
    public string WindowPlacement { get; init; } = "";
    public string ProjectorWindowPlacement { get; init; } = "";
    /// <summary>
    /// Column widths default to 330 and 400; a change is kept by building a modified copy with a
    /// with-expression and passing it to Save.
    /// </summary>
    public double LeftColumnWidth { get; init; } = 330;
    public double LiveColumnWidth { get; init; } = 400;
}

/// <summary>Loads and saves <see cref="AppSettings"/> from one JSON file.</summary>
public sealed class SettingsStore {
    public SettingsStore(string path) => Path = path;

    public string Path { get; }

    public AppSettings Load() {
        try {
            return File.Exists(Path)
                ? LyraJson.Deserialize<AppSettings>(File.ReadAllText(Path))
                : new AppSettings();
        } catch (Exception) {
            // Because every exception is caught here, an unreadable file yields defaults, and the
            // next Save writes over it with the whole record.
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings) =>
        AtomicFile.WriteAllText(Path, LyraJson.Serialize(settings));
}
