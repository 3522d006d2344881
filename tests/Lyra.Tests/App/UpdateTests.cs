/*
 * Checks the app's update flow against a local HTTP server. UpdateService and UpdateViewModel
 * share one AppTestHost, and that host's settings decide whether a check runs at all. The view
 * model's command turns the server's answer into English text. A second test shows that an error
 * text left in the logs folder by an install is handed out a single time.
 */
using System.Net;
using System.Net.Sockets;
using Avalonia.Headless.XUnit;
using Lyra.App.Services;
using Lyra.App.ViewModels;
using Lyra.Core;

namespace Lyra.Tests.App;

public class UpdateTests
{
    /// <summary>An update source on 127.0.0.1 offering 2.0.0.</summary>
    private static (HttpListener Server, string Source) Serve()
    {
        // Binding to port 0 lets the OS pick a free port, and the probe is stopped so HttpListener
        // can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var source = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var server = new HttpListener { Prefixes = { source } };
        server.Start();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                // Every request gets the same offer, whatever its path, with notes in two
                // languages.
                var body = """{ "version": "2.0.0", "file": "Lyra", "bytes": 4, "sha256": "00", "notes": { "de": "Neu", "en": "New" } }""";
                await context.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            }
        });
        return (server, source);
    }

    [AvaloniaFact]
    public async Task The_check_needs_a_source_and_the_setting_and_offers_the_newer_version()
    {
        var host = AppTestHost.Start();
        var service = new UpdateService(host);
        var update = new UpdateViewModel(service);
        host.UpdateSettings(s => s with { CheckForUpdates = true, UpdateSource = "" });
        // CheckForUpdates is on but the source is empty, so no offer comes back.
        Assert.Null(await service.CheckAsync(false));

        var (server, source) = Serve();
        using var _ = server;
        host.UpdateSettings(s => s with { CheckForUpdates = false, UpdateSource = source });
        // Now the source is set but the setting is off, and CheckAsync(false) again returns null.
        Assert.Null(await service.CheckAsync(false));
        // Loc.Instance is shared state, and setting English first makes the result text English
        // and selects the "en" notes.
        Loc.Instance.SetLanguage("en");
        // The command still finds the offer although CheckForUpdates is off.
        await update.CheckCommand.ExecuteAsync(null);
        Assert.Equal(("Lyra 2.0.0 is available", "New", true), (update.CheckResult, update.Notes, update.HasOffer));
    }

    [Fact]
    public void The_error_an_install_left_is_reported_once()
    {
        Directory.CreateDirectory(LyraPaths.LogsDir);
        File.WriteAllText(Path.Combine(LyraPaths.LogsDir, "update-error.txt"), "access denied\n");
        Assert.Equal("access denied", UpdateService.TakeLastError());
        // The second call returns null, so the same error is not reported twice.
        Assert.Null(UpdateService.TakeLastError());
    }
}
