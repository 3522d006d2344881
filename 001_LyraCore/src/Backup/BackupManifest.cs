/*
 * Describes a backup: format identity and version, creation time, app and data schema versions, an
 * optional label, the machine, counts and per-file entries.
 */
namespace Lyra.Core.Backup;

/// <summary>
/// The manifest of a backup: what was backed up, from which version, with
/// what sizes and fingerprints.
/// </summary>
public sealed record BackupManifest
{
    /// <summary>
    /// A freshly constructed manifest claims this format and the current version by default, so
    /// readers can compare Format and FormatVersion against these constants.
    /// </summary>
    public const string FormatName = "lyra-backup";
    public const int CurrentFormatVersion = 1;

    public string Format { get; init; } = FormatName;
    public int FormatVersion { get; init; } = CurrentFormatVersion;
    public DateTimeOffset CreatedUtc { get; init; }
    public string AppVersion { get; init; } = "";

    /// <summary>The schema version of the copied database.</summary>
    public int DataVersion { get; init; }

    /// <summary>From the user ("before the migration", "weekly") or empty.</summary>
    public string Label { get; init; } = "";

    public string Machine { get; init; } = "";
    public BackupCounts Counts { get; init; } = new();
    public IReadOnlyList<BackupFileEntry> Files { get; init; } = [];
}
