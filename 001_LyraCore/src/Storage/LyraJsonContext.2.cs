/*
 * Supplies System.Text.Json metadata for the backup records: the counts object, each file entry
 * and the manifest. A public property such as BackupFileEntry caches its JsonTypeInfo after asking
 * Options.GetTypeInfo, which comes back into this context and reaches the matching Create_ method.
 * Each Create_ method first yields to any custom converter registered on the options. Otherwise it
 * builds object metadata from a creator, a direct write handler and a property list that is built
 * only when first needed. Writing emits members in a fixed order under camel-case names, and
 * reading passes a file entry's required Path in as a creator argument.
 */
#nullable enable
#pragma warning disable CS0618 // Type or member is obsolete
#pragma warning disable CS0649 // Field is never assigned and will always have its default value
#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS8603,CS8604,CS8605,CS1591,SYSLIB1100,SYSLIB1101
#pragma warning disable CA1507
#pragma warning disable CA1861

namespace Lyra.Core.Storage
{
    using System.Collections.Generic;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    using Lyra.Core.Backup;
    using Lyra.Core.Settings;
    using Lyra.Core.Updates;

    ///<inheritdoc cref="global::Lyra.Core.Storage.LyraJsonContext" />
    [JsonSerializable(typeof(global::Lyra.Core.Storage.DataInfo))]
    [JsonSerializable(typeof(global::Lyra.Core.Storage.SongsFile))]
    [JsonSerializable(typeof(global::Lyra.Core.Storage.ThemesFile))]
    [JsonSerializable(typeof(global::Lyra.Core.Storage.ListsFile))]
    [JsonSerializable(typeof(global::Lyra.Core.Backup.BackupManifest))]
    [JsonSerializable(typeof(global::Lyra.Core.Settings.AppSettings))]
    [JsonSerializable(typeof(global::Lyra.Core.Updates.UpdateInfo))]
    [JsonSerializable(typeof(global::System.Collections.Generic.Dictionary<string, string>))]
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = true, UseStringEnumConverter = true, DefaultIgnoreCondition = JsonIgnoreCondition.Never, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true)]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "11.0.15.7004")]
    internal sealed partial class LyraJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the metadata for BackupCounts, whose three integers become a JSON object. For
        /// example, 12 songs, 3 themes and 2 lists come out as songs, themes and lists members
        /// holding 12, 3 and 2.
        /// </summary>
        private JsonTypeInfo<global::Lyra.Core.Backup.BackupCounts> Create_BackupCounts(JsonSerializerOptions options)
        {
            // When the options hold a custom converter for BackupCounts, that converter's metadata
            // is returned as is and none of the object setup below runs, so the handler and
            // property list here apply only without such a converter.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Lyra.Core.Backup.BackupCounts>(options, out JsonTypeInfo<global::Lyra.Core.Backup.BackupCounts> jsonTypeInfo))
            {
                // The property initializer lambda captures options, so the member metadata is
                // built lazily, against these same options, the first time it is asked for.
                var objectInfo = new JsonObjectInfoValues<global::Lyra.Core.Backup.BackupCounts>
                {
                    // Reading starts from the parameterless constructor and then sets each member
                    // found in the JSON, so a count absent from the input keeps whatever the
                    // constructor leaves.
                    ObjectCreator = static () => new global::Lyra.Core.Backup.BackupCounts(),
                    SerializeHandler = BackupCountsSerializeHandler,
                    PropertyMetadataInitializer = _ => BackupCountsPropInit(options),
                    ConstructorAttributeProviderFactory = static () => typeof(global::Lyra.Core.Backup.BackupCounts).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    PolymorphismOptions = new JsonPolymorphismOptions(),
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Lyra.Core.Backup.BackupCounts>(options, objectInfo);
                // With default number handling, counts must appear as JSON numbers: a quoted "12"
                // for songs fails on read instead of being parsed from the string.
                jsonTypeInfo.NumberHandling = default;
            }

            // Set on both paths, including metadata that came from a custom converter, so every
            // result records this context as its source.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Returns one entry per serialized member. The array length of 3 must match the entries
        /// filled below, and this order is the order the metadata keeps.
        /// </summary>
        private static JsonPropertyInfo[] BackupCountsPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[3];

            // PropertyName holds the CLR name. With JsonPropertyName null, the context's
            // camel-case policy turns "Songs" into "songs" in JSON. The setter goes through the
            // __set_BackupCounts_Songs helper rather than assigning directly.
            var info0 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lyra.Core.Backup.BackupCounts),
                Converter = null,
                Getter = static (obj) => ((global::Lyra.Core.Backup.BackupCounts)obj).Songs,
                Setter = static (obj, value) => __set_BackupCounts_Songs((global::Lyra.Core.Backup.BackupCounts)obj, value),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Songs",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Lyra.Core.Backup.BackupCounts).GetProperty("Songs", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Converter is null, so the property uses the int converter that the options resolve.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<int>(options, info0);

            // Same shape as Songs, for Themes, which appears as "themes".
            var info1 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lyra.Core.Backup.BackupCounts),
                Converter = null,
                Getter = static (obj) => ((global::Lyra.Core.Backup.BackupCounts)obj).Themes,
                Setter = static (obj, value) => __set_BackupCounts_Themes((global::Lyra.Core.Backup.BackupCounts)obj, value),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Themes",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Lyra.Core.Backup.BackupCounts).GetProperty("Themes", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo<int>(options, info1);

            // IgnoreCondition is left unset, so the context-wide Never condition applies and a
            // zero count for lists is still written rather than skipped.
            var info2 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lyra.Core.Backup.BackupCounts),
                Converter = null,
                Getter = static (obj) => ((global::Lyra.Core.Backup.BackupCounts)obj).Lists,
                Setter = static (obj, value) => __set_BackupCounts_Lists((global::Lyra.Core.Backup.BackupCounts)obj, value),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Lists",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Lyra.Core.Backup.BackupCounts).GetProperty("Lists", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo<int>(options, info2);

            return properties;
        }
        /// <summary>
        /// Writes the object directly instead of walking the property metadata. The names and order
        /// here must stay in step with BackupCountsPropInit, which is used whenever this handler is
        /// not.
        /// </summary>
        private void BackupCountsSerializeHandler(Utf8JsonWriter writer, global::Lyra.Core.Backup.BackupCounts value)
        {
            // A null reference becomes the JSON literal null, not an empty object.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // The PropName_ values already hold the camel-cased names, so the naming policy is not
            // applied again here.
            writer.WriteNumber(PropName_songs, value.Songs);
            writer.WriteNumber(PropName_themes, value.Themes);
            writer.WriteNumber(PropName_lists, value.Lists);

            writer.WriteEndObject();
        }

        ///<inheritdoc/>
        public JsonTypeInfo<global::Lyra.Core.Backup.BackupFileEntry> BackupFileEntry
        {
            // The field stays null until the first read. After that, ??= returns the stored
            // metadata, and Options.GetTypeInfo is not consulted again.
            get => _BackupFileEntry ??= (JsonTypeInfo<global::Lyra.Core.Backup.BackupFileEntry>)Options.GetTypeInfo(typeof(global::Lyra.Core.Backup.BackupFileEntry));
        }

        /// <summary>
        /// Builds the metadata for a single backed-up file: its path, size and checksum.
        /// </summary>
        private JsonTypeInfo<global::Lyra.Core.Backup.BackupFileEntry> Create_BackupFileEntry(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Lyra.Core.Backup.BackupFileEntry>(options, out JsonTypeInfo<global::Lyra.Core.Backup.BackupFileEntry> jsonTypeInfo))
            {
                // Unlike BackupCounts, this type is created from collected arguments.
                // ConstructorParameterMetadataInitializer describes the one argument that ties the
                // path member to its slot.
                var objectInfo = new JsonObjectInfoValues<global::Lyra.Core.Backup.BackupFileEntry>
                {
                    // On read, the value of path is gathered into argument slot 0 and the entry is
                    // created with Path already set. Bytes and Sha256 are then assigned through
                    // their setters.
                    ObjectWithParameterizedConstructorCreator = static args => new global::Lyra.Core.Backup.BackupFileEntry { Path = (string)args[0] },
                    SerializeHandler = BackupFileEntrySerializeHandler,
                    PropertyMetadataInitializer = _ => BackupFileEntryPropInit(options),
                    ConstructorParameterMetadataInitializer = BackupFileEntryCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Lyra.Core.Backup.BackupFileEntry).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    PolymorphismOptions = new JsonPolymorphismOptions(),
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Lyra.Core.Backup.BackupFileEntry>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Three members, in the order Path, Bytes, Sha256; only Path is marked required.
        /// </summary>
        private static JsonPropertyInfo[] BackupFileEntryPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[3];

            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lyra.Core.Backup.BackupFileEntry),
                Converter = null,
                Getter = static (obj) => ((global::Lyra.Core.Backup.BackupFileEntry)obj).Path,
                Setter = static (obj, value) => __set_BackupFileEntry_Path((global::Lyra.Core.Backup.BackupFileEntry)obj, value),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Path",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Lyra.Core.Backup.BackupFileEntry).GetProperty("Path", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            // A JSON object without a path member fails to deserialize with a JsonException
            // instead of yielding an entry that has no path.
            properties[0].IsRequired = true;
            // These flags mark Path as non-nullable for both reading and writing. They take effect
            // when the options respect nullable annotations.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            // Bytes is a long, so a file size of 3,000,000,000, which is past int's limit of
            // 2,147,483,647, still fits.
            var info1 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lyra.Core.Backup.BackupFileEntry),
                Converter = null,
                Getter = static (obj) => ((global::Lyra.Core.Backup.BackupFileEntry)obj).Bytes,
                Setter = static (obj, value) => __set_BackupFileEntry_Bytes((global::Lyra.Core.Backup.BackupFileEntry)obj, value),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Bytes",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Lyra.Core.Backup.BackupFileEntry).GetProperty("Bytes", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Like the counts, the size takes the options' default number handling, so it must be
            // a JSON number on read.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<long>(options, info1);

            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Lyra.Core.Backup.BackupFileEntry),
                Converter = null,
                Getter = static (obj) => ((global::Lyra.Core.Backup.BackupFileEntry)obj).Sha256,
                Setter = static (obj, value) => __set_BackupFileEntry_Sha256((global::Lyra.Core.Backup.BackupFileEntry)obj, value),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Sha256",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Lyra.Core.Backup.BackupFileEntry).GetProperty("Sha256", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Sha256 is not required, so input without a sha256 member still yields an entry, and
            // its value is whatever the type's initialization leaves.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            // Sha256 carries the same non-nullable marking as Path, but missing input is allowed.
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            return properties;
        }
        /// <summary>
        /// Writes path, bytes and sha256 in that order. For example, a 1,024-byte file comes out
        /// with bytes set to 1024 between the two strings.
        /// </summary>
        private void BackupFileEntrySerializeHandler(Utf8JsonWriter writer, global::Lyra.Core.Backup.BackupFileEntry value)
        {
            // A null entry is written as the JSON literal null, as with the counts.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteString(PropName_path, value.Path);
            writer.WriteNumber(PropName_bytes, value.Bytes);
            writer.WriteString(PropName_sha256, value.Sha256);

            writer.WriteEndObject();
        }
        /// <summary>
        /// Describes the single argument read by the creator in Create_BackupFileEntry. Position 0
        /// must match the args[0] cast there, or Path would receive the wrong value.
        /// </summary>
        private static JsonParameterInfoValues[] BackupFileEntryCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                // Name ties this argument to the Path property. IsMemberInitializer marks it as
                // set by an object initializer rather than a real constructor parameter, which is
                // why the creator assigns Path inside braces.
                Name = "Path",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        };

        ///<inheritdoc/>
        public JsonTypeInfo<global::Lyra.Core.Backup.BackupManifest> BackupManifest
        {
            // Same lazy caching as BackupFileEntry, kept in _BackupManifest.
            get => _BackupManifest ??= (JsonTypeInfo<global::Lyra.Core.Backup.BackupManifest>)Options.GetTypeInfo(typeof(global::Lyra.Core.Backup.BackupManifest));
        }

        /// <summary>
        /// Builds the manifest metadata the same way as BackupCounts: a parameterless creator and
        /// no constructor arguments.
        /// </summary>
        private JsonTypeInfo<global::Lyra.Core.Backup.BackupManifest> Create_BackupManifest(JsonSerializerOptions options)
        {
            // A converter registered on the options for BackupManifest again takes precedence over
            // the metadata built here.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Lyra.Core.Backup.BackupManifest>(options, out JsonTypeInfo<global::Lyra.Core.Backup.BackupManifest> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Lyra.Core.Backup.BackupManifest>
                {
                    // The manifest is created empty, and members present in the JSON are assigned
                    // afterwards through the property metadata.
                    ObjectCreator = static () => new global::Lyra.Core.Backup.BackupManifest(),
                    SerializeHandler = BackupManifestSerializeHandler,
                    PropertyMetadataInitializer = _ => BackupManifestPropInit(options),
                    ConstructorAttributeProviderFactory = static () => typeof(global::Lyra.Core.Backup.BackupManifest).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    PolymorphismOptions = new JsonPolymorphismOptions(),
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Lyra.Core.Backup.BackupManifest>(options, objectInfo);
                // Default number handling here too, so numeric members of the manifest are read
                // only from JSON numbers.
                jsonTypeInfo.NumberHandling = default;
            }

            // Tags the manifest metadata with this context on both the converter and the object
            // path, as for the other types.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
