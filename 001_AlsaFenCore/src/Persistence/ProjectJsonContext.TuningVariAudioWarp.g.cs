#pragma warning disable CS8669
#nullable enable annotations
namespace AlsaFen.Core.Persistence
{
    internal sealed partial class ProjectJsonContext
        : global::System.Text.Json.Serialization.JsonSerializerContext
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] TuningDtoPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.TuningDto),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.TuningDto)obj).Name,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.TuningDto)obj).Name = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.TuningDto).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.TuningDto),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.TuningDto)obj).Scale,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.TuningDto)obj).Scale = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Scale",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.TuningDto).GetProperty("Scale", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.TuningDto),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.TuningDto)obj).Keyboard,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.TuningDto)obj).Keyboard = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Keyboard",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.TuningDto).GetProperty("Keyboard", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.TuningDto),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.TuningDto)obj).ConcertA,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.TuningDto)obj).ConcertA = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ConcertA",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.TuningDto).GetProperty("ConcertA", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(double), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info3);
            return properties;
        }

        private void TuningDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::AlsaFen.Core.Persistence.TuningDto? value)
        {
            if (value is null) { writer.WriteNullValue(); return; }
            writer.WriteStartObject();
            writer.WriteString(PropName_name, value.Name);
            writer.WriteString(PropName_scale, value.Scale);
            writer.WriteString(PropName_keyboard, value.Keyboard);
            writer.WriteNumber(PropName_concertA, value.ConcertA);

            writer.WriteEndObject();
        }

        /// <summary>
        /// The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo`1"/> for <see cref="global::AlsaFen.Core.Persistence.VariAudioSegmentDto"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.VariAudioSegmentDto> VariAudioSegmentDto
        {
            get => _VariAudioSegmentDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.VariAudioSegmentDto>)Options.GetTypeInfo(typeof(global::AlsaFen.Core.Persistence.VariAudioSegmentDto));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.VariAudioSegmentDto> Create_VariAudioSegmentDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::AlsaFen.Core.Persistence.VariAudioSegmentDto>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.VariAudioSegmentDto> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::AlsaFen.Core.Persistence.VariAudioSegmentDto>
                {
                    ObjectCreator = static () => new global::AlsaFen.Core.Persistence.VariAudioSegmentDto(),
                    PropertyMetadataInitializer = _ => VariAudioSegmentDtoPropInit(options),
                    ConstructorAttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.VariAudioSegmentDto).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = VariAudioSegmentDtoSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::AlsaFen.Core.Persistence.VariAudioSegmentDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] VariAudioSegmentDtoPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[8];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.VariAudioSegmentDto),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.VariAudioSegmentDto)obj).Id,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.VariAudioSegmentDto)obj).Id = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.VariAudioSegmentDto).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info0);
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.VariAudioSegmentDto),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.VariAudioSegmentDto)obj).StartBeat,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.VariAudioSegmentDto)obj).StartBeat = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "StartBeat",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.VariAudioSegmentDto).GetProperty("StartBeat", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(double), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info1);
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.VariAudioSegmentDto),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.VariAudioSegmentDto)obj).LengthBeats,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.VariAudioSegmentDto)obj).LengthBeats = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LengthBeats",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.VariAudioSegmentDto).GetProperty("LengthBeats", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(double), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info2);
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.VariAudioSegmentDto),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.VariAudioSegmentDto)obj).DetectedPitch,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.VariAudioSegmentDto)obj).DetectedPitch = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DetectedPitch",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.VariAudioSegmentDto).GetProperty("DetectedPitch", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(double), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info3);
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.VariAudioSegmentDto),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.VariAudioSegmentDto)obj).PitchOffset,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.VariAudioSegmentDto)obj).PitchOffset = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PitchOffset",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.VariAudioSegmentDto).GetProperty("PitchOffset", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(double), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info4);
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.VariAudioSegmentDto),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.VariAudioSegmentDto)obj).Straighten,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.VariAudioSegmentDto)obj).Straighten = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Straighten",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.VariAudioSegmentDto).GetProperty("Straighten", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(double), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info5);
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<double>?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.VariAudioSegmentDto),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.VariAudioSegmentDto)obj).MicroPitch,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.VariAudioSegmentDto)obj).MicroPitch = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MicroPitch",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.VariAudioSegmentDto).GetProperty("MicroPitch", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.List<double>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<double>?>(options, info6);
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.VariAudioSegmentDto),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.VariAudioSegmentDto)obj).MicroPitchHopSeconds,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.VariAudioSegmentDto)obj).MicroPitchHopSeconds = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MicroPitchHopSeconds",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.VariAudioSegmentDto).GetProperty("MicroPitchHopSeconds", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(double?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double?>(options, info7);
            return properties;
        }

        private void VariAudioSegmentDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::AlsaFen.Core.Persistence.VariAudioSegmentDto? value)
        {
            if (value is null) { writer.WriteNullValue(); return; }
            writer.WriteStartObject();
            writer.WriteNumber(PropName_id, value.Id);
            writer.WriteNumber(PropName_startBeat, value.StartBeat);
            writer.WriteNumber(PropName_lengthBeats, value.LengthBeats);
            writer.WriteNumber(PropName_detectedPitch, value.DetectedPitch);
            writer.WriteNumber(PropName_pitchOffset, value.PitchOffset);
            writer.WriteNumber(PropName_straighten, value.Straighten);
            writer.WritePropertyName(PropName_microPitch);
            ListDoubleSerializeHandler(writer, value.MicroPitch);
            writer.WritePropertyName(PropName_microPitchHopSeconds);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.MicroPitchHopSeconds, NullableDouble);

            writer.WriteEndObject();
        }

        /// <summary>
        /// The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo`1"/> for <see cref="global::AlsaFen.Core.Persistence.WarpMarkerDto"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.WarpMarkerDto> WarpMarkerDto
        {
            get => _WarpMarkerDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.WarpMarkerDto>)Options.GetTypeInfo(typeof(global::AlsaFen.Core.Persistence.WarpMarkerDto));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.WarpMarkerDto> Create_WarpMarkerDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::AlsaFen.Core.Persistence.WarpMarkerDto>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.WarpMarkerDto> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::AlsaFen.Core.Persistence.WarpMarkerDto>
                {
                    ObjectCreator = static () => new global::AlsaFen.Core.Persistence.WarpMarkerDto(),
                    PropertyMetadataInitializer = _ => WarpMarkerDtoPropInit(options),
                    ConstructorAttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.WarpMarkerDto).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = WarpMarkerDtoSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::AlsaFen.Core.Persistence.WarpMarkerDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] WarpMarkerDtoPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.WarpMarkerDto),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.WarpMarkerDto)obj).Beat,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.WarpMarkerDto)obj).Beat = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Beat",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.WarpMarkerDto).GetProperty("Beat", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(double), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info0);
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.WarpMarkerDto),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.WarpMarkerDto)obj).Seconds,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.WarpMarkerDto)obj).Seconds = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Seconds",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.WarpMarkerDto).GetProperty("Seconds", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(double), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info1);
            return properties;
        }

        private void WarpMarkerDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::AlsaFen.Core.Persistence.WarpMarkerDto? value)
        {
            if (value is null) { writer.WriteNullValue(); return; }
            writer.WriteStartObject();
            writer.WriteNumber(PropName_beat, value.Beat);
            writer.WriteNumber(PropName_seconds, value.Seconds);

            writer.WriteEndObject();
        }

        /// <summary>
        /// The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo`1"/> for <see cref="global::AlsaFen.Core.Persistence.WorkTimeRecord"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.WorkTimeRecord> WorkTimeRecord
        {
            get => _WorkTimeRecord ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.WorkTimeRecord>)Options.GetTypeInfo(typeof(global::AlsaFen.Core.Persistence.WorkTimeRecord));
        }
    }
}
#pragma warning restore CS8669
