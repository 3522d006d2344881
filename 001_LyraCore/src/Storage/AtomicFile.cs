using System.Text;

namespace Lyra.Core.Storage;

/// <summary>Writes files in such a way that no one can see a half-finished version.</summary>
public static class AtomicFile
{
    private static readonly Encoding Utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

    /// <summary>
    /// Goes first into a neighbouring file, is pushed onto the disk, and only then does everything
    /// switch over with one move. There is never an empty or mangled file — at most a
    /// leftover <c>.tmp</c>, which no one reads.
    /// </summary>
    public static void WriteAllText(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temp = path + ".tmp";
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var writer = new StreamWriter(stream, Utf8))
        {
            writer.Write(content);
            writer.Flush();
            stream.Flush(flushToDisk: true);
        }
        File.Move(temp, path, overwrite: true);
    }
}
