using System.Net.Http.Json;
using System.Security.Cryptography;
using Lyra.Core.Storage;

namespace Lyra.Core.Updates;

/// <summary>Asks an update source whether a newer version is available and downloads it.</summary>
/// <remarks>
/// The source is any address that serves the `api/info` and `download/…` routes. Without a
/// configured source the check simply does not happen.
/// </remarks>
public sealed class UpdateClient(HttpClient http)
{
    /// <summary>How long the check at startup may take. The program must not wait on a server that is down.</summary>
    public static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(4);

    /// <summary>The source from the setting, or — when that has none — from <paramref name="sourceFile"/>.</summary>
    public static string? ResolveSource(string? setting, string sourceFile)
    {
        if (!string.IsNullOrWhiteSpace(setting)) return setting.Trim();
        try
        {
            if (File.Exists(sourceFile))
            {
                var read = File.ReadAllText(sourceFile).Trim();
                return read.Length == 0 ? null : read;
            }
        }
        catch (IOException) { /* no reading → no source */ }
        return null;
    }

    /// <summary>
    /// Interrogates the source. <c>null</c> stands for every reason not to offer an update —
    /// unreachable, wrong API version, old, or simply no info file yet.
    /// </summary>
    public async Task<UpdateOffer?> CheckAsync(string source, AppVersion current, CancellationToken ct = default)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(CheckTimeout);
            var uri = new Uri(new Uri(source.TrimEnd('/') + "/"), "api/info");
            var info = await http.GetFromJsonAsync(uri, LyraJson.Context.UpdateInfo, timeout.Token);
            if (info is null || string.IsNullOrEmpty(info.File) || !AppVersion.TryParse(info.Version, out var offered))
                return null;
            return offered > current ? new UpdateOffer(source, info, offered, current) : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or
                                      System.Text.Json.JsonException or UriFormatException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Downloads the offered update to <paramref name="targetPath"/> — always as a new file on the
    /// side, reported, verified against size and SHA-256; only then does it move into place. A
    /// cut-off or tampered download never becomes the Lyra.exe.
    /// </summary>
    public async Task DownloadAsync(UpdateOffer offer, string targetPath,
                                    IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var temp = targetPath + ".part";
        using (var response = await http.GetAsync(offer.DownloadUri, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? offer.Info.Bytes;
            await using var input = await response.Content.ReadAsStreamAsync(ct);
            await using var output = File.Create(temp);
            var buffer = new byte[80 * 1024];
            long done = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, ct)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                done += read;
                if (total > 0) progress?.Report((double)done / total);
            }
        }

        var written = new FileInfo(temp);
        if (offer.Info.Bytes > 0 && written.Length != offer.Info.Bytes)
        {
            File.Delete(temp);
            throw new InvalidDataException($"The download has {written.Length} bytes, the server said {offer.Info.Bytes}.");
        }
        if (!string.IsNullOrEmpty(offer.Info.Sha256))
        {
            await using var check = File.OpenRead(temp);
            var hash = Convert.ToHexStringLower(await SHA256.HashDataAsync(check, ct));
            if (!hash.Equals(offer.Info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                check.Close();
                File.Delete(temp);
                throw new InvalidDataException("The SHA-256 value of the download is not correct.");
            }
        }
        File.Move(temp, targetPath, overwrite: true);
    }
}
