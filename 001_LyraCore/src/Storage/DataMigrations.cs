/*
 * Reads the folder's recorded data version and, when it is behind the target, backs up the folder
 * and loads every data file as a JSON document. It then runs one step per version up to the target
 * and rewrites the data files. The info file is written last, so the version advances only after
 * every data file has been written.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Lyra.Core.Backup;

namespace Lyra.Core.Storage;

/// <summary>
/// Runs version migrations against a snapshot. App version != data version: a release that
/// doesn't change formats touches nothing; only a real DATA bump adds a
/// DataMigrations.Steps entry. A backup is taken before any step runs and its path is returned
/// to the caller.
/// </summary>
public static class DataMigrations
{
    public const int CurrentVersion = 1;

    /// <summary>Registered migration steps; empty in v1.</summary>
    public static IReadOnlyList<IDataMigration> Steps { get; } = [];

    /// <summary>
    /// BackupFile is null only when the data is already at the target version and nothing was
    /// touched.
    /// </summary>
    public sealed record Result(int FromVersion, int ToVersion, string? BackupFile);

    public static Result Run(
        DataFolder folder,
        string appVersion,
        IReadOnlyList<IDataMigration>? steps = null,
        int targetVersion = CurrentVersion)
    {
        steps ??= Steps;
        DataInfo info = LyraJson.Deserialize<DataInfo>(File.ReadAllText(folder.InfoFile))!;
        int from = info.DataVersion;

        // Newer data throws before any backup or write, and equal versions return without a
        // backup.
        if (from > targetVersion)
            throw new DataTooNewException(from, targetVersion);
        if (from == targetVersion)
            return new Result(from, from, null);

        string backup = BackupService.Create(folder, folder.BackupsDir, appVersion, $"before-migration-v{from}");

        var docs = new MigrationDocuments();
        foreach (string file in folder.DataFiles)
        {
            string name = Path.GetFileName(file);
            // A missing file is kept as a null entry, and null entries are skipped when writing.
            docs[name] = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) : null;
        }

        // Apply steps in sequence up to the target version.
        for (int version = from; version < targetVersion; version++)
        {
            // Steps are matched by FromVersion, so going from version 0 to 2 needs steps with
            // FromVersion 0 and 1. If two steps share a FromVersion, the first one listed wins.
            IDataMigration? step = steps.FirstOrDefault(s => s.FromVersion == version)
                ?? throw new InvalidOperationException($"No migration step from version {version}.");
            step.Apply(docs);
        }

        var output = new JsonSerializerOptions(LyraJson.Context.Options) { WriteIndented = true };
        foreach ((string name, JsonNode? doc) in docs.Files)
        {
            // A document named lyra.json is never written back from the step output, even if a
            // step changed it.
            if (doc is null || name.Equals("lyra.json", StringComparison.OrdinalIgnoreCase)) continue;
            AtomicFile.WriteAllText(Path.Combine(folder.Root, name), doc.ToJsonString(output));
        }

        AtomicFile.WriteAllText(folder.InfoFile, LyraJson.Serialize(info with
        {
            DataVersion = targetVersion,
            LastWrittenWith = appVersion,
        }));

        return new Result(from, targetVersion, backup);
    }
}

public sealed class DataTooNewException(int found, int supported)
    : Exception($"Data folder version {found} is newer than this app supports ({supported}). Update Lyra.")
{
    public int Found { get; } = found;
    public int Supported { get; } = supported;
}
