using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lyra.Core.Backup;
using Lyra.Core.Settings;
using Lyra.Core.Updates;

namespace Lyra.Core.Storage
{
    /// <summary>
    /// Source-generated System.Text.Json context for the data files, the backup
    /// manifest, the application settings and the update information.
    /// </summary>
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        WriteIndented = true,
        UseStringEnumConverter = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true)]
    [JsonSerializable(typeof(SongsFile))]
    [JsonSerializable(typeof(ThemesFile))]
    [JsonSerializable(typeof(ListsFile))]
    [JsonSerializable(typeof(DataInfo))]
    [JsonSerializable(typeof(BackupManifest))]
    [JsonSerializable(typeof(Settings.AppSettings))]
    [JsonSerializable(typeof(UpdateInfo))]
    [JsonSerializable(typeof(Dictionary<string, string>))]
    internal sealed partial class LyraJsonContext : JsonSerializerContext;
}
