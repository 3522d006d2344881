/*
 * Tests desktop rules around the Sanctuary page and its bridge. They cover which web messages are
 * accepted, how a signed release manifest and its installer are verified, and how pulled memory
 * pages merge into the local mirror. They also cover which hardware readings are sent and how
 * often, and how the bridge credential is kept. WebMessageGate.Sanctuary and an environment
 * variable are process-wide state, which the tests set themselves.
 */
using System.Security.Cryptography;
using System.Text;
using Lyra.Core;

namespace Lyra.Tests.Desktop;

/// <summary>The rules under the desktop companion's Sanctuary jobs.</summary>
public class SanctuaryJobsTests : IDisposable {
    /// <summary>
    /// Each instance gets its own temp folder, removed in Dispose.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("lyra-sanct-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void Web_messages_are_taken_only_from_the_sanctuary_origin() {
        // Sanctuary is static and shared. The origin must match its scheme, host and port, and the
        // trailing slash in the setting does not matter.
        WebMessageGate.Sanctuary = "http://127.0.0.1:8790/";
        Assert.True(WebMessageGate.IsTrustedOrigin("http://127.0.0.1:8790"));
        Assert.False(WebMessageGate.IsTrustedOrigin("https://127.0.0.1:8790"));
        Assert.False(WebMessageGate.IsTrustedOrigin("http://evil.example"));

        // Parse takes the full page URL, so a path such as /chat passes under the accepted origin.
        var speak = WebMessageGate.Parse("http://127.0.0.1:8790/chat", """{"type":"speak","text":"Hello"}""");
        Assert.Equal(("speak", "Hello"), (speak!.Name, speak.Text));
        Assert.Equal("stop-voice", WebMessageGate.Parse("http://127.0.0.1:8790/", """{"type":"stop-voice"}""")!.Name);
        // Null comes back for another origin, an unknown type, a speak without text, or a body
        // that is not JSON.
        Assert.Null(WebMessageGate.Parse("http://evil.example/", """{"type":"speak","text":"Hello"}"""));
        Assert.Null(WebMessageGate.Parse("http://127.0.0.1:8790/", """{"type":"run","text":"rm"}"""));
        Assert.Null(WebMessageGate.Parse("http://127.0.0.1:8790/", """{"type":"speak"}"""));
        Assert.Null(WebMessageGate.Parse("http://127.0.0.1:8790/", "not json"));
    }

    private static byte[] Sign(byte[] data) {
        // Walks up from the test binaries to stubs/release/release-key.pem and signs with SHA-256
        // and PKCS#1 v1.5 padding, the form Verify checks.
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d!.FullName, "stubs", "release", "release-key.pem"))) d = d.Parent;
        using var rsa = RSA.Create();
        rsa.ImportFromPem(File.ReadAllText(Path.Combine(d.FullName, "stubs", "release", "release-key.pem")));
        return rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    [Fact]
    public void Release_is_trusted_only_with_its_signature_and_installer() {
        var installer = Encoding.UTF8.GetBytes("setup");
        var hash = Convert.ToHexString(SHA256.HashData(installer));
        // The manifest carries the hex SHA-256 and the size 5 of "setup".
        var manifest = Encoding.UTF8.GetBytes($$"""{"version":"1.4.0","channel":"stable","notes":"n","installer_url":"http://h/s.exe","installer_sha256":"{{hash}}","installer_size":5}""");
        var sig = Sign(manifest);

        // Verify checks the signature over these exact bytes and returns the parsed fields.
        var info = ReleaseManifest.Verify(manifest, sig);
        Assert.Equal(("1.4.0", "stable", "http://h/s.exe"), (info.Version, info.Channel, info.InstallerUrl));
        ReleaseManifest.CheckInstaller(info, installer);
        // Same length but one byte different fails the hash.
        Assert.Throws<InvalidDataException>(() => ReleaseManifest.CheckInstaller(info, Encoding.UTF8.GetBytes("setuX")));
        // One byte longer fails as well.
        Assert.Throws<InvalidDataException>(() => ReleaseManifest.CheckInstaller(info, Encoding.UTF8.GetBytes("setup!")));

        var tampered = (byte[])manifest.Clone();
        // Byte 12 is the first digit of the version, so "1.4.0" becomes "5.4.0" and the old
        // signature no longer fits.
        tampered[12] = (byte)'5';
        Assert.Contains("signature", Assert.Throws<InvalidDataException>(() => ReleaseManifest.Verify(tampered, sig)).Message);
        var noInstaller = Encoding.UTF8.GetBytes("""{"version":"1.4.0"}""");
        // Correctly signed but lacking the installer fields, the manifest is refused as
        // incomplete.
        Assert.Contains("incomplete", Assert.Throws<InvalidDataException>(() => ReleaseManifest.Verify(noInstaller, Sign(noInstaller))).Message);
    }

    private static string Page(params string[] memories) => "{\"ok\":true,\"memories\":[" + string.Join(",", memories) + "]}";
    private static string Mem(string id, string content, string kind = "fact", string prov = "observed") =>
        $$"""{"id":"{{id}}","kind":"{{kind}}","content":"{{content}}","provenance":"{{prov}}"}""";

    [Fact]
    public void Pull_pages_merge_by_the_mirror_rules() {
        var mirror = new MemoryMirror(dir);
        Directory.CreateDirectory(Path.Combine(dir, "Mind", "desktop"));
        // "gone" is listed as forgotten, so a later memory with that id is suppressed.
        File.WriteAllText(Path.Combine(dir, "Mind", "desktop", "forgotten_ids.txt"), "gone\n");

        var first = MemoryMirror.ParseBridge(Page(Mem("a", "one"), Mem("r", "private", kind: "reflection"), Mem("b", "two", prov: "")), out var refl);
        var r1 = mirror.Import(first, refl);
        // Three memories arrive: the reflection is skipped, and b with empty provenance is added
        // with provenance assumed.
        Assert.Equal((3, 2, 1, 1), (r1.Received, r1.Added, r1.SkippedReflections, r1.ProvenanceAssumed));
        // The assumed provenance is "inferred".
        Assert.Equal("inferred", mirror.Load()["b"].Provenance);

        var second = MemoryMirror.ParseBridge(Page(Mem("a", "one"), Mem("b", "changed"), Mem("gone", "x"), Mem("c", "three")), out refl);
        var r2 = mirror.Import(second, refl);
        // a is unchanged, b with new content is quarantined, gone is suppressed and c is added.
        Assert.Equal((1, 1, 1, 1), (r2.Added, r2.Unchanged, r2.Quarantined, r2.Suppressed));
        // The mirror keeps b's old content, and the new content goes to the quarantine file.
        Assert.Equal("two", mirror.Load()["b"].Content);
        Assert.Contains("changed", File.ReadAllText(Path.Combine(dir, "Mind", "desktop", "cloud_memories.quarantine.jsonl")));
        // A page with ok false throws InvalidDataException.
        Assert.Throws<InvalidDataException>(() => MemoryMirror.ParseBridge("""{"ok":false}""", out _));
    }

    [Fact]
    public void Hardware_payload_sends_only_vetted_readings_and_marks_unknowns() {
        // Each reading gives an id, a number, a text, an availability and an optional detail.
        var json = HardwareShare.BuildPayload([
            new("cpu.usage", 12.5, null, Availability.Supported),
            new("mem.total", null, null, Availability.Unavailable, "Windows did not report it"),
            new("ollama.state", null, "online", Availability.Supported),
            new("cpu.usage", 99, null, Availability.Supported),
            new("user.files", 1, null, Availability.Supported),
            new("gpu.temp", null, null, Availability.PermissionNeeded, "token abcdefghijklmnopqrstuvwxyz"),
        ]);
        // The second cpu.usage and user.files do not appear. The value is the number, or else the
        // text. gpu.temp keeps its availability but sends no detail, while the unavailable
        // reading's detail is sent.
        Assert.Equal("""{"action":"push_sensors","device":"dell-7760-windows","sensors":[{"id":"cpu.usage","value":12.5,"availability":"supported"},{"id":"mem.total","value":null,"availability":"unavailable","detail":"Windows did not report it"},{"id":"ollama.state","value":"online","availability":"supported"},{"id":"gpu.temp","value":null,"availability":"permission-needed"}]}""", json);
        // The accepted count is read from the response, and a reply that cannot be read gives 0.
        Assert.Equal(4, HardwareShare.AcceptedFromResponse("""{"ok":true,"accepted":4}"""));
        Assert.Equal(0, HardwareShare.AcceptedFromResponse("<html>"));
    }

    [Fact]
    public void Hardware_share_follows_consent_and_interval() {
        var now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        // Both flags must be true.
        Assert.False(HardwareShare.ShouldShare(true, false, now, null, 5));
        Assert.False(HardwareShare.ShouldShare(false, true, now, null, 5));
        // With no earlier share, sharing happens now.
        Assert.True(HardwareShare.ShouldShare(true, true, now, null, 5));
        // Four minutes after the last share is too soon for a 5-minute interval, while five
        // minutes is enough.
        Assert.False(HardwareShare.ShouldShare(true, true, now, now.AddMinutes(-4), 5));
        Assert.True(HardwareShare.ShouldShare(true, true, now, now.AddMinutes(-5), 5));
        // A last time in the future does not block sharing.
        Assert.True(HardwareShare.ShouldShare(true, true, now, now.AddMinutes(3), 5));
        // Interval 0 never waits.
        Assert.True(HardwareShare.ShouldShare(true, true, now, now.AddMinutes(-1), 0));
        // Large intervals are capped, so 100000 gives 1440.
        Assert.Equal(1440, HardwareShare.IntervalMinutes(100_000));
    }

    /// <summary>
    /// Inverts each byte, so Unprotect can reuse Protect: 0x74 becomes 0x8B and back to 0x74.
    /// </summary>
    private sealed class Flip : ISecretProtector {
        public byte[] Protect(byte[] data) => data.Select(b => (byte)~b).ToArray();
        public byte[] Unprotect(byte[] data) => Protect(data);
    }

    [Fact]
    public void Credential_store_keeps_one_protected_token_and_falls_back_to_the_environment() {
        var store = new CredentialStore(dir, new Flip());
        // Validate returns a message for blank input, for spaces inside, and for 513 characters.
        Assert.Equal("The credential is empty.", CredentialStore.Validate(" "));
        Assert.Equal("The credential should be a single token with no spaces.", CredentialStore.Validate("two words"));
        Assert.Equal("The credential is unexpectedly long.", CredentialStore.Validate(new string('x', 513)));
        // Save refuses what Validate rejects.
        Assert.Throws<ArgumentException>(() => store.Save("two words"));

        // Surrounding spaces are trimmed before saving.
        store.Save(" token-1 ");
        Assert.Equal("token-1", store.Load());
        // The file holds the protected bytes, not the plain token.
        Assert.DoesNotContain("token-1", File.ReadAllText(Path.Combine(dir, "bridge-credential.bin")));

        // The variable is process-wide, so finally clears it for other tests.
        Environment.SetEnvironmentVariable("DELL_SYNC_SECRET", "from-env");
        try {
            // An empty credential file counts as nothing stored, so Load falls back to the
            // environment.
            File.WriteAllBytes(Path.Combine(dir, "bridge-credential.bin"), []);
            Assert.Equal("from-env", store.Load());
            store.Clear();
            // Clear removes the stored credential, and the environment value still answers Load.
            Assert.False(store.HasStored);
            Assert.Equal("from-env", store.Load());
        } finally { Environment.SetEnvironmentVariable("DELL_SYNC_SECRET", null); }
    }
}
