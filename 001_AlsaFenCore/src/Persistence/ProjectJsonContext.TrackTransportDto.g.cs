#nullable disable annotations // Nullability info is emitted explicitly in metadata.

namespace AlsaFen.Core.Persistence
{
    internal sealed partial class ProjectJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private void TrackDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::AlsaFen.Core.Persistence.TrackDto? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_id, value.Id);
            writer.WriteString(PropName_type, value.Type);
            writer.WriteString(PropName_name, value.Name);
            writer.WriteString(PropName_color, value.Color);
            writer.WriteNumber(PropName_volumeDb, value.VolumeDb);
            writer.WriteNumber(PropName_pan, value.Pan);
            writer.WriteBoolean(PropName_mute, value.Mute);
            writer.WriteBoolean(PropName_solo, value.Solo);
            writer.WriteBoolean(PropName_arm, value.Arm);
            writer.WritePropertyName(PropName_instrument);
            InstrumentDtoSerializeHandler(writer, value.Instrument);
            writer.WritePropertyName(PropName_devices);
            ListDeviceDtoSerializeHandler(writer, value.Devices);
            writer.WritePropertyName(PropName_clipEffects);
            ListDeviceDtoSerializeHandler(writer, value.ClipEffects);
            writer.WritePropertyName(PropName_racks);
            ListDeviceRackModelSerializeHandler(writer, value.Racks);
            writer.WriteNumber(PropName_nextDeviceId, value.NextDeviceId);
            writer.WritePropertyName(PropName_clips);
            ListClipDtoSerializeHandler(writer, value.Clips);
            writer.WritePropertyName(PropName_takeLanes);
            ListTakeLaneDtoSerializeHandler(writer, value.TakeLanes);
            writer.WriteNumber(PropName_nextTakeId, value.NextTakeId);
            writer.WritePropertyName(PropName_disabled);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Disabled, NullableBoolean);
            writer.WritePropertyName(PropName_hidden);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Hidden, NullableBoolean);
            writer.WriteString(PropName_mixRole, value.MixRole);
            writer.WriteString(PropName_mixPlane, value.MixPlane);
            writer.WritePropertyName(PropName_mixLocked);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.MixLocked, NullableBoolean);
            writer.WritePropertyName(PropName_spacePinned);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.SpacePinned, NullableBoolean);
            writer.WritePropertyName(PropName_spaceLink);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.SpaceLink, NullableUInt64);
            writer.WritePropertyName(PropName_mixLockParts);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.MixLockParts, NullableInt32);
            writer.WritePropertyName(PropName_spaceLinkMotionOff);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.SpaceLinkMotionOff, NullableBoolean);
            writer.WritePropertyName(PropName_spaceFollow);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.SpaceFollow, NullableUInt64);
            writer.WritePropertyName(PropName_spaceFollowAzimuth);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.SpaceFollowAzimuth, NullableDouble);
            writer.WritePropertyName(PropName_spaceFollowDistance);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.SpaceFollowDistance, NullableDouble);
            writer.WritePropertyName(PropName_spaceFollowLag);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.SpaceFollowLag, NullableDouble);
            writer.WritePropertyName(PropName_alternatives);
            ListTrackAlternativeDtoSerializeHandler(writer, value.Alternatives);
            writer.WriteNumber(PropName_activeAlternative, value.ActiveAlternative);
            writer.WriteNumber(PropName_nextAlternativeId, value.NextAlternativeId);
            writer.WriteNumber(PropName_inputChannel, value.InputChannel);
            writer.WriteNumber(PropName_inputChannels, value.InputChannels);
            writer.WriteNumber(PropName_midiInputChannel, value.MidiInputChannel);
            writer.WriteString(PropName_midiInputPortId, value.MidiInputPortId);
            writer.WriteString(PropName_midiInputPortName, value.MidiInputPortName);
            writer.WriteString(PropName_monitor, value.Monitor);
            writer.WriteString(PropName_tuningRetune, value.TuningRetune);
            writer.WriteNumber(PropName_tuningBendRange, value.TuningBendRange);
            writer.WriteNumber(PropName_output, value.Output);
            writer.WriteBoolean(PropName_outputNone, value.OutputNone);
            writer.WritePropertyName(PropName_sends);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Sends, DictionaryUInt64Double);
            writer.WritePropertyName(PropName_automation);
            ListAutomationDtoSerializeHandler(writer, value.Automation);
            writer.WriteBoolean(PropName_preFader, value.PreFader);
            writer.WritePropertyName(PropName_channel);
            ChannelDtoSerializeHandler(writer, value.Channel);
            writer.WritePropertyName(PropName_frozen);
            ProjectDtoSerializeHandler(writer, value.Frozen);
            writer.WritePropertyName(PropName_sessionClips);
            ListSessionClipDtoSerializeHandler(writer, value.SessionClips);
            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.TransportDto> TransportDto
        {
            get => _TransportDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.TransportDto>)Options.GetTypeInfo(typeof(global::AlsaFen.Core.Persistence.TransportDto));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.TransportDto> Create_TransportDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::AlsaFen.Core.Persistence.TransportDto>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.TransportDto> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::AlsaFen.Core.Persistence.TransportDto> objectInfo = new()
                {
                    ObjectCreator = static () => new global::AlsaFen.Core.Persistence.TransportDto(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => TransportDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::AlsaFen.Core.Persistence.TransportDto).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = TransportDtoSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::AlsaFen.Core.Persistence.TransportDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] TransportDtoPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[10];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::AlsaFen.Core.Persistence.DjSettings?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.TransportDto),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.TransportDto)obj).Dj,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.TransportDto)obj).Dj = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Dj",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.TransportDto).GetProperty("Dj", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::AlsaFen.Core.Persistence.DjSettings), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::AlsaFen.Core.Persistence.DjSettings?>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::AlsaFen.Core.Persistence.WorkTimeRecord?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.TransportDto),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.TransportDto)obj).WorkTime,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.TransportDto)obj).WorkTime = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WorkTime",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.TransportDto).GetProperty("WorkTime", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::AlsaFen.Core.Persistence.WorkTimeRecord), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::AlsaFen.Core.Persistence.WorkTimeRecord?>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<string>?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.TransportDto),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.TransportDto)obj).AutoMixDismissed,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.TransportDto)obj).AutoMixDismissed = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AutoMixDismissed",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.TransportDto).GetProperty("AutoMixDismissed", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.Collections.Generic.List<string>), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<string>?>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<string>?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.TransportDto),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.TransportDto)obj).AutoMixLog,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.TransportDto)obj).AutoMixLog = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AutoMixLog",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.TransportDto).GetProperty("AutoMixLog", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.Collections.Generic.List<string>), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<string>?>(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.TransportDto),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.TransportDto)obj).Metronome,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.TransportDto)obj).Metronome = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Metronome",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.TransportDto).GetProperty("Metronome", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.TransportDto),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.TransportDto)obj).MetronomeVolume,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.TransportDto)obj).MetronomeVolume = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MetronomeVolume",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.TransportDto).GetProperty("MetronomeVolume", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(double), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info5);

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.TransportDto),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.TransportDto)obj).CountInBars,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.TransportDto)obj).CountInBars = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CountInBars",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.TransportDto).GetProperty("CountInBars", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info6);

            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.TransportDto),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.TransportDto)obj).PreRollBars,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.TransportDto)obj).PreRollBars = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PreRollBars",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.TransportDto).GetProperty("PreRollBars", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info7);

            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.TransportDto),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.TransportDto)obj).AuditionBars,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.TransportDto)obj).AuditionBars = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AuditionBars",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.TransportDto).GetProperty("AuditionBars", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info8);

            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.TransportDto),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.TransportDto)obj).EnergyProfile,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.TransportDto)obj).EnergyProfile = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EnergyProfile",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.TransportDto).GetProperty("EnergyProfile", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info9);

            return properties;
        }

        private void TransportDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::AlsaFen.Core.Persistence.TransportDto? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WritePropertyName(PropName_dj);
            DjSettingsSerializeHandler(writer, value.Dj);
            writer.WritePropertyName(PropName_workTime);
            WorkTimeRecordSerializeHandler(writer, value.WorkTime);
            writer.WritePropertyName(PropName_autoMixDismissed);
            ListStringSerializeHandler(writer, value.AutoMixDismissed);
            writer.WritePropertyName(PropName_autoMixLog);
            ListStringSerializeHandler(writer, value.AutoMixLog);
            writer.WriteBoolean(PropName_metronome, value.Metronome);
            writer.WriteNumber(PropName_metronomeVolume, value.MetronomeVolume);
            writer.WriteNumber(PropName_countInBars, value.CountInBars);
            writer.WriteNumber(PropName_preRollBars, value.PreRollBars);
            writer.WriteNumber(PropName_auditionBars, value.AuditionBars);
            writer.WriteString(PropName_energyProfile, value.EnergyProfile);
            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.TuningDto> TuningDto
        {
            get => _TuningDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.TuningDto>)Options.GetTypeInfo(typeof(global::AlsaFen.Core.Persistence.TuningDto));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.TuningDto> Create_TuningDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::AlsaFen.Core.Persistence.TuningDto>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.TuningDto> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::AlsaFen.Core.Persistence.TuningDto> objectInfo = new()
                {
                    ObjectCreator = static () => new global::AlsaFen.Core.Persistence.TuningDto(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => TuningDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::AlsaFen.Core.Persistence.TuningDto).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = TuningDtoSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::AlsaFen.Core.Persistence.TuningDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#nullable restore
