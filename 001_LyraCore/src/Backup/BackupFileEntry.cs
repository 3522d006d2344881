namespace Lyra.Core.Backup;

/// <summary>One file inside a backup, with its size and checksum.</summary>
public sealed record BackupFileEntry
{
    /// <summary>Path inside the zip, always with forward slashes.</summary>
    public required string Path { get; init; }

    /// <summary>Size of the file in bytes.</summary>
    public long Bytes { get; init; }

    /// <summary>Lowercase hex SHA-256 of the file.</summary>
    public string Sha256 { get; init; } = "";
}
