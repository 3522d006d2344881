/*
 * The store's images as bitmaps, read once per file and kept while the file is unchanged.
 * A missing or unreadable file gives null, so the layout keeps an empty slot instead of failing.
 */
using Avalonia.Media.Imaging;
using Lyra.App.Services;

namespace Lyra.App.Presentation;

public static class Pictures
{
    private static readonly Dictionary<string, (DateTime Written, Bitmap Bitmap)> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The bitmap of an image key (a file name in the data folder's images), or null.</summary>
    public static Bitmap? Get(string? key)
    {
        if (AppHost.Current?.Store.ImagePath(key) is not { } path || !File.Exists(path)) return null;
        try
        {
            var written = File.GetLastWriteTimeUtc(path);
            if (Cache.TryGetValue(path, out var hit) && hit.Written == written) return hit.Bitmap;
            var bitmap = new Bitmap(path);
            Cache[path] = (written, bitmap);
            return bitmap;
        }
        catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }
}
