/*
 * Wraps one stored backup for the restore list, turning its manifest into a local-time heading and
 * a localized summary line.
 */
using Lyra.App.Services;
using Lyra.Core.Backup;

namespace Lyra.App.ViewModels;

/// <summary>
/// One row in the backup restore list.
/// </summary>
public sealed record BackupEntry(BackupInfo Info)
{
    /// <summary>
    /// When it was made, in local time, in the active language.
    /// </summary>
    public string DisplayName =>
        Info.Manifest.CreatedUtc.ToLocalTime().ToString("dddd, d. MMMM yyyy, HH:mm", Loc.Instance.Culture);

    /// <summary>
    /// The template receives song count, list count, machine, app version and label in this order.
    /// </summary>
    public string Summary => Loc.F(
        "settings.backup.summary",
        Info.Manifest.Counts.Songs,
        Info.Manifest.Counts.Lists,
        Info.Manifest.Machine,
        Info.Manifest.AppVersion,
        Info.Manifest.Label);
}
