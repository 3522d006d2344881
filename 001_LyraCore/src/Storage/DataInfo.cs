namespace Lyra.Core.Storage;

/// <summary>First look into a data folder: which version it belongs to, and who last wrote in it.</summary>
public sealed record DataInfo
{
    /// <summary>Own data folder version.</summary>
    public required int DataVersion { get; init; }

    /// <summary>Lyra version that founded this data folder.</summary>
    public string CreatedWith { get; init; } = "";

    /// <summary>Lyra version that last wrote here.</summary>
    public string LastWrittenWith { get; init; } = "";
}
