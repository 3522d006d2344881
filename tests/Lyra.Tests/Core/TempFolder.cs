namespace Lyra.Tests.Core;

/// <summary>A fresh folder under the temp path for one test class instance, deleted afterwards.</summary>
public abstract class TempFolder : IDisposable
{
    protected readonly string Root = Directory.CreateTempSubdirectory("lyra-test-").FullName;

    protected string PathOf(string name) => Path.Combine(Root, name);

    protected string Write(string name, string text)
    {
        var path = PathOf(name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
