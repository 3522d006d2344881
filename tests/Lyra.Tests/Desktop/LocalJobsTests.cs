/*
 * Tests rules behind the desktop companion that need no network. These cover the memory mirror's
 * recall and prompt text, the passphrase vault, and the local chat log kept on disk. They also
 * cover which models can chat, checking a chosen data home through an injectable file system, and
 * picking a voice. Each instance gets its own temp home folder, removed on Dispose.
 */
using System.Text;
using Lyra.Core;
using Lyra.Desktop;

namespace Lyra.Tests.Desktop;

/// <summary>The rules under the desktop companion's local jobs.</summary>
public class LocalJobsTests : IDisposable {
    private readonly string home = Directory.CreateTempSubdirectory("lyra-desk-").FullName;

    public void Dispose() => Directory.Delete(home, true);

    /// <summary>
    /// The mirror is built over the temp home, and ParseBridge's out value is passed straight on to
    /// Import.
    /// </summary>
    private MemoryMirror MirrorWith(string json) {
        var mirror = new MemoryMirror(home);
        mirror.Import(MemoryMirror.ParseBridge(json, out var refl), refl);
        return mirror;
    }

    [Fact]
    public void Recall_ranks_matching_memories_and_falls_back_to_system_ones() {
        var mirror = MirrorWith("""
            {"ok":true,"memories":[
            {"id":"s","kind":"system","content":"Lyra speaks gently.","provenance":"observed","created_at":"2026-01-01"},
            {"id":"a","kind":"fact","content":"Tomatoes grow in the greenhouse.","provenance":"observed","created_at":"2026-02-01"},
            {"id":"b","kind":"fact","content":"Tea without sugar.","provenance":"speculative","created_at":"2026-03-01"}]}
            """);

        // The matching fact ranks first and the system memory follows, while the speculative note
        // does not match.
        Assert.Equal(new[] { "a", "s" }, mirror.Recall("the greenhouse tomatoes?").Select(m => m.Id));
        // With no match, only the system memory comes back.
        Assert.Equal(new[] { "s" }, mirror.Recall("what is this?").Select(m => m.Id));
        // The count shown in the prompt is the second argument, not the number recalled.
        var prompt = MemoryMirror.IdentityPrompt(mirror.Recall("greenhouse"), 3);
        Assert.Contains("Local mirror holds 3 memories", prompt);
        // Each memory is a bullet giving kind/provenance and its created date, with the content in
        // quotes.
        Assert.Contains("- [fact/observed 2026-02-01] \"Tomatoes grow in the greenhouse.\"", prompt);
        Assert.Contains("(none matched this message)", MemoryMirror.IdentityPrompt([], 0));
    }

    [Fact]
    public void Vault_opens_with_its_passphrase_only() {
        var sealed_ = LocalVault.Seal("correct horse", Encoding.UTF8.GetBytes("chat"));
        // The right passphrase restores the sealed bytes.
        Assert.Equal("chat", Encoding.UTF8.GetString(LocalVault.Open("correct horse", sealed_)!));
        // A wrong passphrase, or data not made by Seal, gives null rather than an exception.
        Assert.Null(LocalVault.Open("wrong horse!", sealed_));
        Assert.Null(LocalVault.Open("correct horse", Encoding.UTF8.GetBytes("{\"schema\":\"other\"}")));
        // Fewer than 8 characters is refused, the repeat must match exactly including case, and
        // null means accepted.
        Assert.Equal("Use at least 8 characters.", LocalVault.ValidatePassphrase("short", "short"));
        Assert.Equal("The two passphrases don't match.", LocalVault.ValidatePassphrase("long enough", "long enougH"));
        Assert.Null(LocalVault.ValidatePassphrase("long enough", "long enough"));
    }

    [Fact]
    public void Chat_log_keeps_the_last_lines_oldest_first() {
        var log = new LocalChatLog(home);
        // A log with no file yet yields an empty list.
        Assert.Empty(log.Recent(12));
        for (int i = 0; i < 5; i++) log.Append(new ChatLine($"t{i}", i % 2 == 0 ? "user" : "assistant", "m", $"line {i}"));
        // A new LocalChatLog reads the file back, so lines persist. Recent(3) of five lines gives
        // the last three, oldest first.
        Assert.Equal(new[] { "line 2", "line 3", "line 4" }, new LocalChatLog(home).Recent(3).Select(l => l.Text));
        Assert.True(File.Exists(Path.Combine(home, "Mind", "desktop", "local_chat.jsonl")));
    }

    /// <summary>
    /// Only a "completion" entry in capabilities allows chat, and JSON without capabilities means
    /// no chat.
    /// </summary>
    [Theory]
    [InlineData("""{"capabilities":["completion","tools"]}""", true)]
    [InlineData("""{"capabilities":["embedding"]}""", false)]
    [InlineData("""{"details":{}}""", false)]
    public void Only_models_reporting_completion_can_chat(string show, bool chat) =>
        Assert.Equal(chat, OllamaModels.SupportsChat(show));

    [Fact]
    public void Home_check_refuses_drive_roots_and_creates_folders_only_when_asked() {
        var fs = new DataHome.RealFs();
        // A relative path is refused, and so is the drive root of the temp folder.
        Assert.Equal(HomeStatus.Refused, DataHome.Check("relative/path", fs).Status);
        Assert.Equal(HomeStatus.Refused, DataHome.Check(Path.GetPathRoot(home)!, fs).Status);

        var chosen = Path.Combine(home, "Lyra");
        Directory.CreateDirectory(Path.Combine(chosen, "Mind"));
        // The folder exists with only Mind, so the check asks for confirmation.
        var check = DataHome.Check(chosen, fs);
        Assert.Equal(HomeStatus.NeedsCreateConfirmation, check.Status);
        // The four missing folders are listed in this order, and Check creates none of them.
        Assert.Equal(new[] { "Models", "Embeddings", "Cairn", "Reports" }, check.MissingFolders);
        Assert.False(Directory.Exists(Path.Combine(chosen, "Models")));

        // CreateMissing works from the check's list, and afterwards the folder is Ready.
        DataHome.CreateMissing(check, fs);
        Assert.Equal(HomeStatus.Ready, DataHome.Check(chosen, fs).Status);
        // A check that needs nothing cannot be passed to CreateMissing, which throws
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => DataHome.CreateMissing(DataHome.Check(chosen, fs), fs));
    }

    /// <summary>
    /// NoDrive reports every drive as not ready, so the check ends at DriveUnavailable.
    /// </summary>
    [Fact]
    public void Home_check_reports_a_drive_that_is_not_ready() =>
        Assert.Equal(HomeStatus.DriveUnavailable, DataHome.Check(Path.Combine(home, "x"), new NoDrive()).Status);

    /// <summary>
    /// In this fake file system nothing exists and CreateDirectory throws, so any attempt to create
    /// would fail the test.
    /// </summary>
    private sealed class NoDrive : DataHome.IFs {
        public bool DriveReady(string root) => false;
        public bool DirectoryExists(string path) => false;
        public bool IsReparsePoint(string path) => false;
        public void CreateDirectory(string path) => throw new InvalidOperationException();
    }

    [Fact]
    public void Voice_picker_keeps_the_saved_voice_while_installed() {
        var voices = new List<InstalledVoice> { new("David", "Male"), new("Zira", "Female") };
        // The saved voice is kept while installed. Once it is gone another installed voice is
        // picked, and with none installed the result is null.
        Assert.Equal("David", VoicePicker.Pick(voices, "David"));
        Assert.Equal("Zira", VoicePicker.Pick(voices, "Gone"));
        Assert.Null(VoicePicker.Pick([], "David"));
    }
}
