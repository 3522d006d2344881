using System.Text.Json.Nodes;

namespace Lyra.Core.Storage;

/// <summary>The raw <c>JsonNode</c> form of the four data files – the starting point for older Format Versions.</summary>
public sealed class MigrationDocuments
{
    public Dictionary<string, JsonNode?> Files { get; } = new(StringComparer.OrdinalIgnoreCase);

    public JsonNode? this[string fileName]
    {
        get => Files.GetValueOrDefault(fileName);
        set => Files[fileName] = value;
    }
}
