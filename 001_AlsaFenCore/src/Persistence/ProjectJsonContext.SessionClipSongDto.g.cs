namespace AlsaFen.Core.Persistence
{
    using System;
    using System.Buffers;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.CompilerServices;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Nodes;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Converters;
    using System.Text.Json.Serialization.Metadata;

    internal sealed partial class ProjectJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] SessionClipDtoPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[8];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.UInt64>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.SessionClipDto),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.SessionClipDto)obj).SceneId,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.SessionClipDto)obj).SceneId = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SceneId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.SessionClipDto).GetProperty("SceneId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.UInt64), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::AlsaFen.Core.Persistence.ClipDto>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.SessionClipDto),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.SessionClipDto)obj).Clip,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.SessionClipDto)obj).Clip = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Clip",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.SessionClipDto).GetProperty("Clip", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::AlsaFen.Core.Persistence.ClipDto), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.SessionClipDto),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.SessionClipDto)obj).Mode,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.SessionClipDto)obj).Mode = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Mode",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.SessionClipDto).GetProperty("Mode", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.SessionClipDto),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.SessionClipDto)obj).Quantization,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.SessionClipDto)obj).Quantization = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Quantization",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.SessionClipDto).GetProperty("Quantization", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Double?), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.SessionClipDto),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.SessionClipDto)obj).Loop,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.SessionClipDto)obj).Loop = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Loop",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.SessionClipDto).GetProperty("Loop", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Boolean), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::AlsaFen.Core.Persistence.FollowDto>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.SessionClipDto),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.SessionClipDto)obj).Follow,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.SessionClipDto)obj).Follow = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Follow",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.SessionClipDto).GetProperty("Follow", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::AlsaFen.Core.Persistence.FollowDto), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.Dictionary<global::System.UInt64, global::System.Double>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.SessionClipDto),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.SessionClipDto)obj).Sends,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.SessionClipDto)obj).Sends = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Sends",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.SessionClipDto).GetProperty("Sends", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.Dictionary<global::System.UInt64, global::System.Double>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);

            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::AlsaFen.Core.Persistence.AutomationDto>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.SessionClipDto),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.SessionClipDto)obj).Automation,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.SessionClipDto)obj).Automation = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Automation",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.SessionClipDto).GetProperty("Automation", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.List<global::AlsaFen.Core.Persistence.AutomationDto>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);

            return properties;
        }

        private void SessionClipDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::AlsaFen.Core.Persistence.SessionClipDto? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_sceneId, value.SceneId);
            writer.WritePropertyName(PropName_clip);
            this.ClipDtoSerializeHandler(writer, value.Clip);
            writer.WriteString(PropName_mode, value.Mode);
            writer.WritePropertyName(PropName_quantization);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Quantization, this.NullableDouble);
            writer.WriteBoolean(PropName_loop, value.Loop);
            writer.WritePropertyName(PropName_follow);
            this.FollowDtoSerializeHandler(writer, value.Follow);
            writer.WritePropertyName(PropName_sends);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Sends, this.DictionaryUInt64Double);
            writer.WritePropertyName(PropName_automation);
            this.ListAutomationDtoSerializeHandler(writer, value.Automation);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.SongDto> SongDto
            => this._SongDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.SongDto>)Options.GetTypeInfo(typeof(global::AlsaFen.Core.Persistence.SongDto));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.SongDto> Create_SongDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::AlsaFen.Core.Persistence.SongDto>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.SongDto> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::AlsaFen.Core.Persistence.SongDto>
                {
                    ObjectCreator = static () => new global::AlsaFen.Core.Persistence.SongDto(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => global::AlsaFen.Core.Persistence.ProjectJsonContext.SongDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.SongDto).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = this.SongDtoSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::AlsaFen.Core.Persistence.SongDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] SongDtoPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.SongDto),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.SongDto)obj).Tempo,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.SongDto)obj).Tempo = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Tempo",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.SongDto).GetProperty("Tempo", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Double), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::AlsaFen.Core.Persistence.TimeSignatureDto>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.SongDto),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.SongDto)obj).TimeSignature,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.SongDto)obj).TimeSignature = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TimeSignature",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.SongDto).GetProperty("TimeSignature", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::AlsaFen.Core.Persistence.TimeSignatureDto), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::AlsaFen.Core.Persistence.LoopDto>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.SongDto),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.SongDto)obj).Loop,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.SongDto)obj).Loop = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Loop",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.SongDto).GetProperty("Loop", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::AlsaFen.Core.Persistence.LoopDto), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            return properties;
        }

        private void SongDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::AlsaFen.Core.Persistence.SongDto? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_tempo, value.Tempo);
            writer.WritePropertyName(PropName_timeSignature);
            this.TimeSignatureDtoSerializeHandler(writer, value.TimeSignature);
            writer.WritePropertyName(PropName_loop);
            this.LoopDtoSerializeHandler(writer, value.Loop);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.TakeLaneDto> TakeLaneDto
            => this._TakeLaneDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.TakeLaneDto>)Options.GetTypeInfo(typeof(global::AlsaFen.Core.Persistence.TakeLaneDto));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.TakeLaneDto> Create_TakeLaneDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::AlsaFen.Core.Persistence.TakeLaneDto>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.TakeLaneDto> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::AlsaFen.Core.Persistence.TakeLaneDto>
                {
                    ObjectCreator = static () => new global::AlsaFen.Core.Persistence.TakeLaneDto(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => global::AlsaFen.Core.Persistence.ProjectJsonContext.TakeLaneDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.TakeLaneDto).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = this.TakeLaneDtoSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::AlsaFen.Core.Persistence.TakeLaneDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
