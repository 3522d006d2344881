/*
 * Carries one crash report as an immutable record. Only AppVersion must be set; every other field
 * defaults to empty, except Time, which defaults to the moment of creation.
 */
namespace Lyra.Core.Diagnostics;

/// <summary>
/// Crash-report data. The UI does the collecting (the control tree, the window's own
/// settings file).
/// </summary>
public sealed record CrashContext
{
    public required string AppVersion { get; init; }
    public string Exception { get; init; } = "";
    public string Source { get; init; } = "";
    /// <summary>
    /// Local time with its offset, taken when the record is built unless an initializer sets it.
    /// </summary>
    public DateTimeOffset Time { get; init; } = DateTimeOffset.Now;

    /// <summary>Deepest screen first, e.g. <c>["EditorWindow","MenuWindow","MainWindow"]</c>.</summary>
    public IReadOnlyList<string> Screens { get; init; } = [];

    /// <summary>The window's own settings file, raw.</summary>
    public string SettingsJson { get; init; } = "";

    public IReadOnlyList<string> RecentActions { get; init; } = [];
    public IReadOnlyList<string> RecentLog { get; init; } = [];
    public string LogDir { get; init; } = "";

    /// <summary>File name + length + leading bytes for each open document, never contents.</summary>
    public IReadOnlyList<string> DataFiles { get; init; } = [];
}
