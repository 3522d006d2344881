using System.Text.Json.Serialization;
using Lyra.Core.Backup;
using Lyra.Core.Settings;
using Lyra.Core.Updates;

namespace Lyra.Core.Storage;

/// <summary>Trim/AOT-safe System.Text.Json context for all lyra-data DTOs (envelopes + entities).</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    WriteIndented = true, UseStringEnumConverter = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true)]
[JsonSerializable(typeof(DataInfo))]
[JsonSerializable(typeof(SongsFile))]
[JsonSerializable(typeof(ThemesFile))]
[JsonSerializable(typeof(ListsFile))]
[JsonSerializable(typeof(BackupManifest))]
[JsonSerializable(typeof(AppSettings))]
[JsonSerializable(typeof(UpdateInfo))]
[JsonSerializable(typeof(Dictionary<string, string>))]
internal sealed partial class LyraJsonContext : JsonSerializerContext
{
}
