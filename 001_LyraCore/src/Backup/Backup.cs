/*
 * Declares the backup failure exception, which carries its BackupProblem kind, and a record
 * pairing a backup file's path with its manifest.
 */
namespace Lyra.Core.Backup;

/// <summary>A backup failure, with the kind of problem behind it.</summary>
public sealed class BackupException(BackupProblem problem, string message) : Exception(message)
{
    public BackupProblem Problem { get; } = problem;
}

/// <summary>What a backup file promises about itself, without the file
/// having to be restored to be inspected.</summary>
public sealed record BackupInfo(string FilePath, BackupManifest Manifest)
{
    /// <summary>
    /// Directory stripped; the extension is kept.
    /// </summary>
    public string FileName => Path.GetFileName(FilePath);
}
