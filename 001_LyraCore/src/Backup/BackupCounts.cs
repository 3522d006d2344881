/*
 * Holds the three item totals recorded in a manifest; a zero may also mean the source file was
 * missing or unreadable.
 */
namespace Lyra.Core.Backup;

/// <summary>Entity counts of a backup, taken from its own snapshot.</summary>
public sealed record BackupCounts
{
    public int Songs { get; init; }

    public int Themes { get; init; }

    public int Lists { get; init; }
}
