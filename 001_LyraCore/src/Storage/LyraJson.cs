/*
 * One entry point for reading and writing Lyra's JSON files through the source-generated context,
 * so every file uses the same options (camel case, enums by name, comments and trailing commas allowed).
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Lyra.Core.Storage;

internal static class LyraJson
{
    public static LyraJsonContext Context => LyraJsonContext.Default;

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, TypeInfo<T>());

    /// <summary>Throws <see cref="JsonException"/> when the text is not valid JSON for <typeparamref name="T"/>.</summary>
    public static T Deserialize<T>(string json) => JsonSerializer.Deserialize(json, TypeInfo<T>())!;

    private static JsonTypeInfo<T> TypeInfo<T>() => (JsonTypeInfo<T>)Context.GetTypeInfo(typeof(T))!;
}
