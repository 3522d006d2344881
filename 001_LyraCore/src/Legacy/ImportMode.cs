namespace Lyra.Core.Legacy;

/// <summary>Import modes.</summary>
public enum ImportMode
{
    /// <summary>Replace: songs missing from the import are moved to Trash.</summary>
    Replace,

    /// <summary>Merge: existing songs are kept, same ids are updated.</summary>
    Merge,
}
