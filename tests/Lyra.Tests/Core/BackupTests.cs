/*
 * Exercises BackupService over a LyraStore's data folder. Create zips the folder into a target
 * directory with an app version and an optional label, List reads each zip's manifest, and Restore
 * writes a zip back over the folder. Restore rejects zips that are too new, altered or not backups
 * by throwing BackupException with a BackupProblem, and the current data stays as it was.
 */
using System.IO.Compression;
using Lyra.Core.Backup;
using Lyra.Core.Model;
using Lyra.Core.Storage;

namespace Lyra.Tests.Core;

public class BackupTests : TempFolder
{
    private LyraStore Open() => LyraStore.Open(PathOf("data"), "1.0.0");

    [Fact]
    public void A_backup_is_listed_and_restores_the_data_folder()
    {
        var store = Open();
        var song = store.SaveSong(Song.Create(1, "Kept"));
        // The backup is taken before the delete, so restoring brings the song back.
        var zip = BackupService.Create(store.Folder, PathOf("saved"), "1.0.0", "manual");
        store.DeleteSong(song.Id);

        var listed = Assert.Single(BackupService.List(PathOf("saved")));
        Assert.Equal(("manual", 1), (listed.Manifest.Label, listed.Manifest.Counts.Songs));
        Assert.NotNull(BackupService.Restore(zip, store.Folder, "1.0.0"));
        // A freshly opened store reads the restored folder from disk.
        Assert.Equal("Kept", Assert.Single(Open().Songs).Title);
    }

    [Fact]
    public void Restore_refuses_newer_damaged_or_foreign_files_and_leaves_the_data_alone()
    {
        var store = Open();
        store.SaveSong(Song.Create(1, "Current"));

        var newer = new DataFolder(PathOf("newer"));
        Write("newer/lyra.json", """{ "dataVersion": 2 }""");
        // The folder claims data version 2, which app version 1.0.0 cannot restore, giving
        // DataTooNew.
        var tooNew = BackupService.Create(newer, PathOf("saved"), "9.0.0");

        var damaged = BackupService.Create(store.Folder, PathOf("saved"), "1.0.0");
        // Replacing songs.json inside the zip after creation is enough for Restore to report
        // Damaged.
        using (var archive = ZipFile.Open(damaged, ZipArchiveMode.Update))
        {
            archive.GetEntry("songs.json")!.Delete();
            using var writer = new StreamWriter(archive.CreateEntry("songs.json").Open());
            writer.Write("""{ "songs": [] }""");
        }

        var foreign = Write("saved/lyra-backup-foreign.zip", "not a zip");

        Assert.Equal(BackupProblem.DataTooNew, Problem(tooNew));
        Assert.Equal(BackupProblem.Damaged, Problem(damaged));
        Assert.Equal(BackupProblem.NotABackup, Problem(foreign));
        // The file that is not a zip is left out of the listing, so only the two real backups
        // count.
        Assert.Equal(2, BackupService.List(PathOf("saved")).Count);
        Assert.Equal("Current", Assert.Single(Open().Songs).Title);

        BackupProblem Problem(string zip) =>
            Assert.Throws<BackupException>(() => BackupService.Restore(zip, store.Folder, "1.0.0")).Problem;
    }
}
