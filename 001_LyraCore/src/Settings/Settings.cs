/*
 * Holds the app's preferences as an immutable record and reads or writes them as a single JSON
 * file through SettingsStore. Load never throws: a missing file or any read or parse failure
 * yields a fresh record with the property defaults, so callers always get usable settings. Save
 * serializes the whole record and hands it to AtomicFile for writing.
 */
using Lyra.Core.Model;
using Lyra.Core.Storage;

namespace Lyra.Core.Settings;

/// <summary>App settings; serialization is plain JSON properties. The setters are public because
/// the JSON source generator gives init-only members missing from the file default(T) rather than
/// their initial values; the app still changes settings through with-expressions.</summary>
public sealed record AppSettings {
    public string Language { get; set; } = "";
    /// <summary>Light, Dark, or following the OS theme.</summary>
    public AppThemeMode AppTheme { get; set; } = AppThemeMode.Dark;
    public ColorMode PresentationMode { get; set; } = ColorMode.Dark;
    /// <summary>Empty means the default data folder.</summary>
    public string DataFolder { get; set; } = "";
    /// <summary>Empty means the default backup folder.</summary>
    public string BackupFolder { get; set; } = "";
    public string PresentationScreen { get; set; } = "";
    public bool ReversePageKeys { get; set; }
    public bool ShowNumberSplash { get; set; }
    public double NumberSplashSeconds { get; set; } = 2.0;
    /// <summary>Empty means the built-in default feed.</summary>
    public string UpdateSource { get; set; } = "";
    /// <summary>Check the update feed on launch.</summary>
    public bool CheckForUpdates { get; set; } = true;
    public string CrashMailAddress { get; set; } = "";
    public string WindowPlacement { get; set; } = "";
    public string ProjectorWindowPlacement { get; set; } = "";
    /// <summary>
    /// Column widths default to 330 and 400; a change is kept by building a modified copy with a
    /// with-expression and passing it to Save.
    /// </summary>
    public double LeftColumnWidth { get; set; } = 330;
    public double LiveColumnWidth { get; set; } = 400;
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
