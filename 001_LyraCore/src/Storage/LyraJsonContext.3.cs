using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lyra.Core.Storage;

[JsonSerializable(typeof(SongsFile))]
[JsonSerializable(typeof(ThemesFile))]
[JsonSerializable(typeof(ListsFile))]
[JsonSerializable(typeof(DataInfo))]
[JsonSerializable(typeof(Lyra.Core.Backup.BackupManifest))]
[JsonSerializable(typeof(Lyra.Core.Settings.AppSettings))]
[JsonSerializable(typeof(Lyra.Core.Updates.UpdateInfo))]
[JsonSerializable(typeof(Dictionary<string, string>))]

[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    UseStringEnumConverter = true,
    ReadCommentHandling = JsonCommentHandling.Skip,
    AllowTrailingCommas = true)]
internal sealed partial class LyraJsonContext : JsonSerializerContext;
