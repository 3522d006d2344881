namespace Lyra.Core.Updates;

/// <summary>What an update source reports at <c>api/info</c>.</summary>
public sealed record UpdateInfo
{
    public string Name { get; init; } = "Lyra";

    public string Version { get; init; } = "";

    /// <summary>The file name below <c>download/</c>.</summary>
    public string File { get; init; } = "";

    public long Bytes { get; init; }

    public string Sha256 { get; init; } = "";

    /// <summary>Release notes by language. A setter, not init: the JSON source generator would give
    /// a reply without notes null here.</summary>
    public Dictionary<string, string> Notes { get; set; } = new();
}
