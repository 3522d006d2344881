/*
 * Tests UpdateClient against a local HttpListener. CheckAsync reads api/info below a source URL
 * and returns an offer only when the version there is newer than the given one. DownloadAsync
 * fetches the offered file and checks its size and SHA-256. Unreachable or unreadable sources
 * yield null here rather than an exception, and a download that fails its check leaves no file
 * behind.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Lyra.Core.Updates;

namespace Lyra.Tests.Core;

public class UpdateClientTests : TempFolder
{
    private static readonly byte[] Program = "the new program"u8.ToArray();
    private readonly HttpClient _http = new();

    /// <summary>
    /// Port 0 lets the OS choose, and the probe is stopped so the port can be handed to
    /// HttpListener.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>An update source on 127.0.0.1 serving <c>api/info</c> and <c>download/Lyra.exe</c> below <c>/lyra</c>.</summary>
    private static (HttpListener Server, string Source) Serve(string info)
    {
        var port = FreePort();
        var server = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        server.Start();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                // Only these two paths answer, and anything else gets 404 with no body.
                var body = context.Request.Url!.AbsolutePath switch
                {
                    "/lyra/api/info" => System.Text.Encoding.UTF8.GetBytes(info),
                    "/lyra/download/Lyra.exe" => Program,
                    _ => null,
                };
                context.Response.StatusCode = body is null ? 404 : 200;
                if (body is not null) await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        // The source has no trailing slash, and the client builds api/info and the download path
        // below it.
        return (server, $"http://127.0.0.1:{port}/lyra");
    }

    private static string Info(string version = "2.0.0") =>
        $$"""{ "version": "{{version}}", "file": "Lyra.exe", "bytes": {{Program.Length}}, "sha256": "{{Convert.ToHexString(SHA256.HashData(Program))}}" }""";

    [Fact]
    public async Task Offers_a_newer_version_and_downloads_it_verified()
    {
        var (server, source) = Serve(Info());
        using var _ = server;
        var client = new UpdateClient(_http);

        var offer = await client.CheckAsync(source, new AppVersion(1, 2, 3));
        Assert.Equal(new AppVersion(2, 0, 0), offer!.Version);
        Assert.Equal("", offer.NotesFor("de"));
        // Same version with a trailing slash on the source: no offer, and the extra slash does not
        // break the path.
        Assert.Null(await client.CheckAsync(source + "/", new AppVersion(2, 0, 0)));

        await client.DownloadAsync(offer, PathOf("Lyra.exe"));
        Assert.Equal(Program, File.ReadAllBytes(PathOf("Lyra.exe")));
    }

    [Fact]
    public async Task Bad_sources_offer_nothing_and_a_download_that_fails_its_check_is_discarded()
    {
        var client = new UpdateClient(_http);
        // Nothing listens on a fresh free port, so the check returns null.
        Assert.Null(await client.CheckAsync($"http://127.0.0.1:{FreePort()}", default));
        // A body that is not JSON also yields null.
        var (server, source) = Serve("not json");
        using (server)
            Assert.Null(await client.CheckAsync(source, default));

        (server, source) = Serve(Info());
        using var _ = server;
        var offer = (await client.CheckAsync(source, default))!;
        var target = PathOf("Lyra.exe");
        // One case breaks the hash with 64 zeros, the other the size, 3 instead of 15 bytes.
        foreach (var wrong in new[] { offer.Info with { Sha256 = new string('0', 64) }, offer.Info with { Bytes = 3 } })
        {
            await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadAsync(offer with { Info = wrong }, target));
            // Root holds no file afterwards, so neither the target nor a leftover download stays.
            Assert.Empty(Directory.GetFiles(Root));
        }
    }
}
