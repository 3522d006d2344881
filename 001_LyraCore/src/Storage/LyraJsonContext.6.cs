using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Lyra.Core.Backup;
using Lyra.Core.Model;
using Lyra.Core.Settings;
using Lyra.Core.Updates;

#nullable enable annotations
#nullable disable warnings

namespace Lyra.Core.Storage
{
    /// <summary>
    /// Source-generated metadata and serialization for every type Lyra-core round-trips.
    /// </summary>
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        UseStringEnumConverter = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true)]
    [JsonSerializable(typeof(SongsFile))]
    [JsonSerializable(typeof(ThemesFile))]
    [JsonSerializable(typeof(ListsFile))]
    [JsonSerializable(typeof(BackupManifest))]
    [JsonSerializable(typeof(AppSettings))]
    [JsonSerializable(typeof(UpdateInfo))]
    [JsonSerializable(typeof(DataInfo))]
    [JsonSerializable(typeof(Dictionary<string, string>))]
    internal sealed partial class LyraJsonContext : JsonSerializerContext;
}
