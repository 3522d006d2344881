/*
 * Packs the data files and the top-level images into a zip, together with a manifest of per-file
 * sizes, SHA-256 checksums, item counts and versions. Listing and restoring both go through
 * ReadManifest, which turns zip, JSON and IO failures into a NotABackup problem. A restore first
 * checks the format and data versions. It then extracts every manifest entry into a private temp
 * folder and verifies it. Only after that does it save a before-restore backup, delete the current
 * data files and images, and copy the staged files in. The staging folder is removed whether the
 * restore succeeds or fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Lyra.Core.Storage;

namespace Lyra.Core.Backup;

/// <summary>
/// Creates, lists, prunes and restores versioned backups. A backup is a zip
/// with a <c>manifest.json</c> and the data folder files at their relative
/// paths.
/// </summary>
public static class BackupService
{
    /// <summary>The backup file name prefix.</summary>
    public const string FilePrefix = "lyra-backup-";
    private const string ManifestName = "manifest.json";
    /// <summary>
    /// Year-first, fixed-width and zero-padded with a 24-hour clock, so names sort in time order;
    /// HasBackupOf also relies on the leading yyyy-MM-dd part.
    /// </summary>
    private const string TimeFormat = "yyyy-MM-dd-HHmmss";

    /// <summary>Creates a backup of the data folder in the given location.</summary>
    public static string Create(
        DataFolder folder, string targetDir, string appVersion, string label = "manual",
        DateTimeOffset? now = null)
    {
        // The optional now lets callers fix the moment; the file name uses it in its own offset,
        // while the manifest stores it converted to UTC.
        var moment = now ?? DateTimeOffset.Now;
        Directory.CreateDirectory(targetDir);
        var name = FilePrefix + moment.ToString(TimeFormat, CultureInfo.InvariantCulture) + ".zip";
        var zipPath = Path.Combine(targetDir, name);
        // When the name is taken, a counter starting at 2 is added before .zip, e.g. a second
        // backup in the same second at 14:05:09 becomes ...-140509-2.zip, then -3 and so on.
        for (var n = 2; File.Exists(zipPath); n++)
        {
            zipPath = Path.Combine(targetDir, $"{FilePrefix}{moment.ToString(TimeFormat, CultureInfo.InvariantCulture)}-{n}.zip");
        }

        // Collect what goes in: the data files and the files in images/.
        var items = new List<(string Source, string Entry)>();
        // Data files go to the zip root under their bare file name; entries of DataFiles that
        // don't exist are skipped rather than failing.
        foreach (var file in folder.DataFiles.Where(File.Exists))
        {
            items.Add((file, Path.GetFileName(file)));
        }

        if (Directory.Exists(folder.ImagesDir))
        {
            // Only the top level of the images folder is read, with no subfolders; each image
            // lands under images/ with a forward slash, the separator Restore converts back.
            foreach (var image in Directory.EnumerateFiles(folder.ImagesDir))
            {
                items.Add((image, "images/" + Path.GetFileName(image)));
            }
        }

        var entries = new List<BackupFileEntry>();
        // The archive is built under a .tmp name and renamed only at the end, so the final .zip
        // name appears only once the archive is complete.
        var tmp = zipPath + ".tmp";
        using (var archive = ZipFile.Open(tmp, ZipArchiveMode.Create))
        {
            foreach (var (source, entry) in items)
            {
                // Each file is read whole so the same bytes are both stored and hashed; the
                // checksum therefore describes exactly what is in the entry.
                var bytes = File.ReadAllBytes(source);
                using (var stream = archive.CreateEntry(entry, CompressionLevel.Optimal).Open())
                {
                    stream.Write(bytes);
                }

                entries.Add(new BackupFileEntry
                {
                    Path = entry,
                    Bytes = bytes.Length,
                    Sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)),
                });
            }

            // The manifest is written after all file entries, so its Files list covers everything
            // stored above; the counts are read from the live files.
            var manifest = new BackupManifest
            {
                CreatedUtc = moment.ToUniversalTime(),
                AppVersion = appVersion,
                DataVersion = ReadDataVersion(folder),
                Label = label,
                Machine = Environment.MachineName,
                Counts = Count(folder),
                Files = entries,
            };
            // These using declarations end with the enclosing block, so the writer flushes and the
            // entry closes before the archive itself is disposed.
            using var manifestEntry = archive.CreateEntry(ManifestName, CompressionLevel.Optimal).Open();
            using var writer = new StreamWriter(manifestEntry);
            writer.Write(LyraJson.Serialize(manifest));
        }

        File.Move(tmp, zipPath);
        return zipPath;
    }

    /// <summary>Reads the manifest of a backup without extracting it.</summary>
    public static BackupManifest ReadManifest(string zipPath)
    {
        try
        {
            using var archive = ZipFile.OpenRead(zipPath);
            // A zip without manifest.json is rejected before anything is parsed.
            var entry = archive.GetEntry(ManifestName)
                ?? throw new BackupException(BackupProblem.NotABackup, "The file has no manifest.json.");
            using var stream = entry.Open();
            using var reader = new StreamReader(stream);
            var manifest = LyraJson.Deserialize<BackupManifest>(reader.ReadToEnd());
            // The marker is compared exactly and case-sensitively; any other value, null included,
            // counts as not a backup.
            if (manifest.Format != BackupManifest.FormatName)
            {
                throw new BackupException(BackupProblem.NotABackup, "The file is not a Lyra backup.");
            }

            return manifest;
        }
        catch (BackupException)
        {
            // BackupExceptions raised above keep their own problem kind; only zip, JSON and IO
            // errors are wrapped, and other exception types propagate unchanged.
            throw;
        }
        catch (Exception ex) when (ex is InvalidDataException or JsonException or IOException)
        {
            throw new BackupException(BackupProblem.NotABackup, "The file is not a Lyra backup: " + ex.Message);
        }
    }

    /// <summary>Lists the backups in a folder, newest first. Broken zips are skipped.</summary>
    public static IReadOnlyList<BackupInfo> List(string dir)
    {
        if (!Directory.Exists(dir))
        {
            return Array.Empty<BackupInfo>();
        }

        var result = new List<BackupInfo>();
        foreach (var zip in Directory.EnumerateFiles(dir, FilePrefix + "*.zip"))
        {
            try
            {
                result.Add(new BackupInfo(zip, ReadManifest(zip)));
            }
            catch (BackupException)
            {
                // An unreadable zip is not shown and not fatal.
            }
        }

        // Order comes from the manifest's CreatedUtc, not from the file name.
        return result.OrderByDescending(b => b.Manifest.CreatedUtc).ToList();
    }

    /// <summary>True when a backup with a creation date on that day exists (local time).</summary>
    public static bool HasBackupOf(string dir, DateOnly day)
    {
        // Matching is by file name only: the day must be followed by a dash, which every name from
        // Create has because the time part follows the date.
        return Directory.Exists(dir)
            && Directory.EnumerateFiles(dir, FilePrefix + day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "-*.zip").Any();
    }

    /// <summary>Keeps the newest <paramref name="keep"/> backups and deletes the rest.</summary>
    public static void Prune(string dir, int keep)
    {
        if (!Directory.Exists(dir))
        {
            return;
        }

        // Names without ".zip" are sorted descending as ordinal strings, which the fixed-width
        // timestamp makes newest first and which puts ...-140509-2 before ...-140509; Skip leaves
        // the first keep names, so a keep of 0 or less deletes every backup.
        var zips = Directory.EnumerateFiles(dir, FilePrefix + "*.zip")
            .OrderByDescending(Path.GetFileNameWithoutExtension, StringComparer.Ordinal)
            .Skip(keep);
        foreach (var zip in zips)
        {
            File.Delete(zip);
        }
    }

    /// <summary>
    /// Restores a backup: the archive is extracted and verified (checksum)
    /// before any file is deleted. Returns the path of the automatic
    /// before-restore backup, or null when the folder was empty.
    /// </summary>
    public static string? Restore(
        string zipPath, DataFolder folder, string appVersion, int supportedDataVersion = DataMigrations.CurrentVersion)
    {
        // ReadManifest runs first, so an unreadable file fails with NotABackup before any version
        // check.
        var manifest = ReadManifest(zipPath);
        if (manifest.FormatVersion > BackupManifest.CurrentFormatVersion)
        {
            throw new BackupException(BackupProblem.FormatTooNew,
                $"The backup has format version {manifest.FormatVersion}. Update Lyra first.");
        }

        // With the default of 1, a backup recording data version 2 is refused before anything is
        // extracted.
        if (manifest.DataVersion > supportedDataVersion)
        {
            throw new BackupException(BackupProblem.DataTooNew,
                $"The backup has data version {manifest.DataVersion}. Update Lyra first.");
        }

        // A fresh GUID-named folder under the temp path holds the extracted copy, so the data
        // folder stays untouched during verification.
        var staging = Path.Combine(Path.GetTempPath(), "lyra-restore-" + Guid.NewGuid().ToString("N"));
        try
        {
            ExtractVerified(zipPath, manifest, staging);

            // Everything is valid on disk. Now the current state is backed up
            // (unless the folder is empty) and replaced.
            string? safety = null;
            // The safety backup is made only after verification succeeded, so a broken archive
            // never causes one; an empty folder gets none and the method returns null.
            if (!folder.IsEmpty)
            {
                safety = Create(folder, folder.BackupsDir, appVersion, "before-restore");
            }

            // Only the known data files and the images folder are removed; other files in the root
            // stay.
            foreach (var file in folder.DataFiles.Where(File.Exists))
            {
                File.Delete(file);
            }

            if (Directory.Exists(folder.ImagesDir))
            {
                Directory.Delete(folder.ImagesDir, recursive: true);
            }

            // Files are copied from staging, not from the zip, so only bytes that passed
            // verification reach the data folder; zip entries absent from the manifest are
            // ignored.
            foreach (var entry in manifest.Files)
            {
                // Forward slashes become the platform separator, e.g. images/a.png becomes
                // images\a.png under Root on Windows.
                var target = Path.Combine(folder.Root, entry.Path.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(Path.Combine(staging, entry.Path.Replace('/', Path.DirectorySeparatorChar)), target, true);
            }

            return safety;
        }
        finally
        {
            // Runs on success and failure alike, so no staged copy survives the call.
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, recursive: true);
            }
        }
    }

    private static void ExtractVerified(string zipPath, BackupManifest manifest, string staging)
    {
        using var archive = ZipFile.OpenRead(zipPath);
        foreach (var entry in manifest.Files)
        {
            // Every manifest path is checked before its entry is looked up; a path containing ..
            // anywhere, or a rooted path, stops the whole restore as Damaged.
            if (entry.Path.Contains("..") || Path.IsPathRooted(entry.Path))
            {
                throw new BackupException(BackupProblem.Damaged, "Bad path in the backup: " + entry.Path);
            }

            var source = archive.GetEntry(entry.Path)
                ?? throw new BackupException(BackupProblem.Damaged, "The backup has no " + entry.Path + ".");
            // The entry is buffered in memory so it can be hashed and then written.
            using var ms = new MemoryStream();
            using (var stream = source.Open())
            {
                stream.CopyTo(ms);
            }

            var bytes = ms.ToArray();
            // An empty checksum skips the comparison; otherwise hex case is ignored, so upper- and
            // lowercase both match.
            if (!string.IsNullOrEmpty(entry.Sha256)
                && !Convert.ToHexStringLower(SHA256.HashData(bytes)).Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new BackupException(BackupProblem.Damaged, "The file " + entry.Path + " in the backup is damaged.");
            }

            var target = Path.Combine(staging, entry.Path.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllBytes(target, bytes);
        }

        // This check comes after extraction but still before Restore deletes anything, so a backup
        // lacking lyra.json leaves the data folder as it was.
        if (!manifest.Files.Any(f => f.Path == "lyra.json"))
        {
            throw new BackupException(BackupProblem.Damaged, "The backup has no lyra.json.");
        }
    }

    private static int ReadDataVersion(DataFolder folder)
    {
        // A folder without an info file reports data version 0.
        if (!File.Exists(folder.InfoFile))
        {
            return 0;
        }

        return LyraJson.Deserialize<DataInfo>(File.ReadAllText(folder.InfoFile)).DataVersion;
    }

    private static BackupCounts Count(DataFolder folder) => new()
    {
        Songs = Count<SongsFile>(folder.SongsFile, f => f.Songs.Count),
        Themes = Count<ThemesFile>(folder.ThemesFile, f => f.Themes.Count),
        Lists = Count<ListsFile>(folder.ListsFile, f => f.Lists.Count),
    };

    internal static int Count<T>(string path, Func<T, int> count)
    {
        try
        {
            // A missing file gives 0, and any failure while reading, parsing or counting is caught
            // and also gives 0, so counting never stops a backup.
            return File.Exists(path) ? count(LyraJson.Deserialize<T>(File.ReadAllText(path))) : 0;
        }
        catch (Exception)
        {
            return 0;
        }
    }
}

/// <summary>What a restore goes wrong with.</summary>
public enum BackupProblem
{
    /// <summary>The file is not a readable Lyra backup.</summary>
    NotABackup,

    /// <summary>The backup format is newer than this version of Lyra.</summary>
    FormatTooNew,

    /// <summary>The data version of the backup is newer than this version of Lyra.</summary>
    DataTooNew,

    /// <summary>The archive is damaged or incomplete (missing file, bad path or checksum).</summary>
    Damaged,
}
