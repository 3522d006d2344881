/*
 * The per-user places of the song presenter: settings, logs, run markers, crash reports and the
 * default data folder, all below the user's local application data folder.
 */
namespace Lyra.Core;

public static class LyraPaths
{
    private static readonly string Base = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Lyra");

    public static string LogsDir => Path.Combine(Base, "logs");
    public static string RunningDir => Path.Combine(Base, "running");
    public static string CrashDir => Path.Combine(Base, "crash");
    public static string SettingsFile => Path.Combine(Base, "settings.json");

    /// <summary>A text file holding the update source's address, used when the settings name none.</summary>
    public static string SourceFile => Path.Combine(Base, "update-source.txt");

    public static string DefaultDataFolder => Path.Combine(Base, "data");

    /// <summary>The full, normalised form of a path, as shown and stored; "" stays "".</summary>
    public static string Display(string path) =>
        string.IsNullOrWhiteSpace(path) ? "" : Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));
}
