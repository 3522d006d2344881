using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lyra.Core.Backup;
using Lyra.Core.Settings;


namespace Lyra.Core.Storage;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = true, UseStringEnumConverter = true, DefaultIgnoreCondition = JsonIgnoreCondition.Never, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true)]
[JsonSerializable(typeof(DataInfo))]
[JsonSerializable(typeof(SongsFile))]
[JsonSerializable(typeof(ThemesFile))]
[JsonSerializable(typeof(ListsFile))]
[JsonSerializable(typeof(BackupManifest))]
[JsonSerializable(typeof(AppSettings))]
[JsonSerializable(typeof(Lyra.Core.Updates.UpdateInfo))]
[JsonSerializable(typeof(Dictionary<string, string>))]
internal sealed partial class LyraJsonContext : JsonSerializerContext
{
}
