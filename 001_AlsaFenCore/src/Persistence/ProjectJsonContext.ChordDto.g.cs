#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable assigned but never used
#pragma warning disable CS8603 // Possible null reference return
#pragma warning disable CS8604 // Possible null reference argument
#pragma warning disable IL2026 // Suppress warnings about functionality that uses Reflection and is incompatible with trimming
#pragma warning disable IL3050 // Suppress warnings about functionality that uses Reflection and is incompatible with AOT
namespace AlsaFen.Core.Persistence {
    using System;
    using System.Reflection;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;

    /// <summary>
    /// Provide System.Text.Json-generated metadata for type <see cref="global::AlsaFen.Core.Persistence.ProjectJsonContext"/>.
    /// </summary>
    [System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(WriteIndented = true, PropertyNamingPolicy = System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals)]
    [System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::AlsaFen.Core.Persistence.ProjectDto))]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
    internal sealed partial class ProjectJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private static JsonPropertyInfo[] ChordDtoPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[4];
            var info0 = new JsonPropertyInfoValues<ulong>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.ChordDto),
                Converter = null,
                Getter = static (obj) => ((global::AlsaFen.Core.Persistence.ChordDto)obj).Id,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.ChordDto)obj).Id = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.ChordDto).GetProperty("Id", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(ulong), Array.Empty<Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            var info1 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.ChordDto),
                Converter = null,
                Getter = static (obj) => ((global::AlsaFen.Core.Persistence.ChordDto)obj).Start,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.ChordDto)obj).Start = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Start",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.ChordDto).GetProperty("Start", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(double), Array.Empty<Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            var info2 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.ChordDto),
                Converter = null,
                Getter = static (obj) => ((global::AlsaFen.Core.Persistence.ChordDto)obj).Length,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.ChordDto)obj).Length = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Length",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.ChordDto).GetProperty("Length", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(double), Array.Empty<Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.ChordDto),
                Converter = null,
                Getter = static (obj) => ((global::AlsaFen.Core.Persistence.ChordDto)obj).Symbol,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.ChordDto)obj).Symbol = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Symbol",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.ChordDto).GetProperty("Symbol", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;
            return properties;
        }

        private void ChordDtoSerializeHandler(Utf8JsonWriter writer, global::AlsaFen.Core.Persistence.ChordDto? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_id, value.Id);
            if (double.IsFinite(value.Start))
                writer.WriteNumber(PropName_start, value.Start);
            else
                writer.WriteString(PropName_start, value.Start.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (double.IsFinite(value.Length))
                writer.WriteNumber(PropName_length, value.Length);
            else
                writer.WriteString(PropName_length, value.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteString(PropName_symbol, value.Symbol);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::AlsaFen.Core.Persistence.ClipDto> ClipDto
        {
            get => _ClipDto ??= (JsonTypeInfo<global::AlsaFen.Core.Persistence.ClipDto>)Options.GetTypeInfo(typeof(global::AlsaFen.Core.Persistence.ClipDto));
        }

        private JsonTypeInfo<global::AlsaFen.Core.Persistence.ClipDto> Create_ClipDto(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::AlsaFen.Core.Persistence.ClipDto>(options, out JsonTypeInfo<global::AlsaFen.Core.Persistence.ClipDto> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::AlsaFen.Core.Persistence.ClipDto>
                {
                    ObjectCreator = static () => new global::AlsaFen.Core.Persistence.ClipDto(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ClipDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.ClipDto).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Array.Empty<Type>(), null),
                    SerializeHandler = ClipDtoSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::AlsaFen.Core.Persistence.ClipDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0162
#pragma warning restore CS0219
#pragma warning restore CS8603
#pragma warning restore CS8604
#pragma warning restore IL2026
#pragma warning restore IL3050
