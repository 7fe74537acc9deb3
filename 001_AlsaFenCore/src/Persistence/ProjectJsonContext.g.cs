namespace AlsaFen.Core.Persistence;

#pragma warning disable CS0618 // Suppress warnings about [Obsolete] member usage in generated code.
internal sealed partial class ProjectJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    private void DjDeckSettingsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::AlsaFen.Core.DjDeckSettings? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();

        writer.WriteNumber(PropName_trackId, value.TrackId);
        writer.WriteNumber(PropName_sceneId, value.SceneId);
        writer.WriteNumber(PropName_sourceTempo, value.SourceTempo);
        writer.WriteNumber(PropName_volume, value.Volume);
        writer.WriteNumber(PropName_trim, value.Trim);
        writer.WriteNumber(PropName_low, value.Low);
        writer.WriteNumber(PropName_mid, value.Mid);
        writer.WriteNumber(PropName_high, value.High);
        writer.WriteBoolean(PropName_cue, value.Cue);
        writer.WritePropertyName(PropName_points);
        IReadOnlyListNullableDoubleSerializeHandler(writer, value.Points);
        writer.WriteBoolean(PropName_loop, value.Loop);
        writer.WriteNumber(PropName_loopStart, value.LoopStart);
        writer.WriteNumber(PropName_loopLength, value.LoopLength);
        writer.WriteNumber(PropName_gridOffset, value.GridOffset);
        writer.WriteBoolean(PropName_keylock, value.Keylock);
        writer.WriteBoolean(PropName_quantize, value.Quantize);
        writer.WriteNumber(PropName_filter, value.Filter);
        writer.WritePropertyName(PropName_fx);
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.Fx, this.DjFxType);
        writer.WriteNumber(PropName_fxWet, value.FxWet);
        writer.WriteNumber(PropName_fxAmount, value.FxAmount);
        writer.WriteNumber(PropName_loopSize, value.LoopSize);
        writer.WritePropertyName(PropName_tempoMarkers);
        IReadOnlyListDjTempoMarkerSerializeHandler(writer, value.TempoMarkers);

        writer.WriteEndObject();
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] DjDeckSettingsCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            Name = "TrackId",
            ParameterType = typeof(global::System.UInt64),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "SceneId",
            ParameterType = typeof(global::System.UInt64),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "SourceTempo",
            ParameterType = typeof(global::System.Double),
            Position = 2,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "Volume",
            ParameterType = typeof(global::System.Double),
            Position = 3,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "Trim",
            ParameterType = typeof(global::System.Double),
            Position = 4,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "Low",
            ParameterType = typeof(global::System.Double),
            Position = 5,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "Mid",
            ParameterType = typeof(global::System.Double),
            Position = 6,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "High",
            ParameterType = typeof(global::System.Double),
            Position = 7,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "Cue",
            ParameterType = typeof(global::System.Boolean),
            Position = 8,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "Points",
            ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<double?>),
            Position = 9,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "Loop",
            ParameterType = typeof(global::System.Boolean),
            Position = 10,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "LoopStart",
            ParameterType = typeof(global::System.Double),
            Position = 11,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "LoopLength",
            ParameterType = typeof(global::System.Double),
            Position = 12,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "GridOffset",
            ParameterType = typeof(global::System.Double),
            Position = 13,
            HasDefaultValue = true,
            DefaultValue = default(global::System.Double),
            IsNullable = false,
        },
        new()
        {
            Name = "Keylock",
            ParameterType = typeof(global::System.Boolean),
            Position = 14,
            HasDefaultValue = true,
            DefaultValue = false,
            IsNullable = false,
        },
        new()
        {
            Name = "Quantize",
            ParameterType = typeof(global::System.Boolean),
            Position = 15,
            HasDefaultValue = true,
            DefaultValue = true,
            IsNullable = false,
        },
        new()
        {
            Name = "Filter",
            ParameterType = typeof(global::System.Double),
            Position = 16,
            HasDefaultValue = true,
            DefaultValue = default(global::System.Double),
            IsNullable = false,
        },
        new()
        {
            Name = "Fx",
            ParameterType = typeof(global::AlsaFen.Core.DjFxType),
            Position = 17,
            HasDefaultValue = true,
            DefaultValue = global::AlsaFen.Core.DjFxType.None,
            IsNullable = false,
        },
        new()
        {
            Name = "FxWet",
            ParameterType = typeof(global::System.Double),
            Position = 18,
            HasDefaultValue = true,
            DefaultValue = 0.5,
            IsNullable = false,
        },
        new()
        {
            Name = "FxAmount",
            ParameterType = typeof(global::System.Double),
            Position = 19,
            HasDefaultValue = true,
            DefaultValue = 0.5,
            IsNullable = false,
        },
        new()
        {
            Name = "LoopSize",
            ParameterType = typeof(global::System.Double),
            Position = 20,
            HasDefaultValue = true,
            DefaultValue = 4d,
            IsNullable = false,
        },
        new()
        {
            Name = "TempoMarkers",
            ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::AlsaFen.Core.DjTempoMarker>),
            Position = 21,
            HasDefaultValue = true,
            DefaultValue = default(global::System.Collections.Generic.IReadOnlyList<global::AlsaFen.Core.DjTempoMarker>?),
            IsNullable = true,
        },
    };

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.DjFxType> DjFxType
    {
        get => _DjFxType ?? (_DjFxType = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.DjFxType>)Options.GetTypeInfo(typeof(global::AlsaFen.Core.DjFxType)));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.DjFxType> Create_DjFxType(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::AlsaFen.Core.DjFxType>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.DjFxType> jsonTypeInfo))
        {
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::AlsaFen.Core.DjFxType>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::AlsaFen.Core.DjFxType>(options));
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.DjSettings> DjSettings
    {
        get => _DjSettings ?? (_DjSettings = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.DjSettings>)Options.GetTypeInfo(typeof(global::AlsaFen.Core.DjSettings)));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.DjSettings> Create_DjSettings(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::AlsaFen.Core.DjSettings>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.DjSettings> jsonTypeInfo))
        {
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::AlsaFen.Core.DjSettings>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::AlsaFen.Core.DjSettings((global::System.Collections.Generic.IReadOnlyList<global::AlsaFen.Core.DjDeckSettings>)args[0]!, (global::System.Double)args[1]!, (global::System.Double)args[2]!, (global::System.Double)args[3]!),
                PropertyMetadataInitializer = _ => DjSettingsPropInit(options),
                ConstructorParameterMetadataInitializer = DjSettingsCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::AlsaFen.Core.DjSettings).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, [typeof(global::System.Collections.Generic.IReadOnlyList<global::AlsaFen.Core.DjDeckSettings>), typeof(global::System.Double), typeof(global::System.Double), typeof(global::System.Double)], null),
                SerializeHandler = DjSettingsSerializeHandler,
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::AlsaFen.Core.DjSettings>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] DjSettingsPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::AlsaFen.Core.DjDeckSettings>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::AlsaFen.Core.DjSettings),
            Converter = null,
            Getter = static obj => ((global::AlsaFen.Core.DjSettings)obj).Decks,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Decks",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.DjSettings).GetProperty("Decks", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<global::AlsaFen.Core.DjDeckSettings>), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::AlsaFen.Core.DjDeckSettings>>(options, info0);
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Double>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::AlsaFen.Core.DjSettings),
            Converter = null,
            Getter = static obj => ((global::AlsaFen.Core.DjSettings)obj).Crossfader,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Crossfader",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.DjSettings).GetProperty("Crossfader", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Double), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Double>(options, info1);

        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Double>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::AlsaFen.Core.DjSettings),
            Converter = null,
            Getter = static obj => ((global::AlsaFen.Core.DjSettings)obj).PhonesMix,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "PhonesMix",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.DjSettings).GetProperty("PhonesMix", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Double), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Double>(options, info2);

        var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Double>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::AlsaFen.Core.DjSettings),
            Converter = null,
            Getter = static obj => ((global::AlsaFen.Core.DjSettings)obj).PhonesGain,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "PhonesGain",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.DjSettings).GetProperty("PhonesGain", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Double), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Double>(options, info3);

        return properties;
    }
    private void DjSettingsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::AlsaFen.Core.DjSettings? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WritePropertyName(PropName_decks);
        IReadOnlyListDjDeckSettingsSerializeHandler(writer, value.Decks);
        writer.WriteNumber(PropName_crossfader, value.Crossfader);
        writer.WriteNumber(PropName_phonesMix, value.PhonesMix);
        writer.WriteNumber(PropName_phonesGain, value.PhonesGain);
        writer.WriteEndObject();
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] DjSettingsCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            Name = "Decks",
            ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::AlsaFen.Core.DjDeckSettings>),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "Crossfader",
            ParameterType = typeof(global::System.Double),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "PhonesMix",
            ParameterType = typeof(global::System.Double),
            Position = 2,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "PhonesGain",
            ParameterType = typeof(global::System.Double),
            Position = 3,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
    };

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.DjTempoMarker> DjTempoMarker
    {
        get => _DjTempoMarker ?? (_DjTempoMarker = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.DjTempoMarker>)Options.GetTypeInfo(typeof(global::AlsaFen.Core.DjTempoMarker)));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.DjTempoMarker> Create_DjTempoMarker(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::AlsaFen.Core.DjTempoMarker>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.DjTempoMarker> jsonTypeInfo))
        {
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::AlsaFen.Core.DjTempoMarker>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::AlsaFen.Core.DjTempoMarker((global::System.Double)args[0]!, (global::System.Double)args[1]!),
                PropertyMetadataInitializer = _ => DjTempoMarkerPropInit(options),
                ConstructorParameterMetadataInitializer = DjTempoMarkerCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::AlsaFen.Core.DjTempoMarker).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, [typeof(global::System.Double), typeof(global::System.Double)], null),
                SerializeHandler = DjTempoMarkerSerializeHandler,
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::AlsaFen.Core.DjTempoMarker>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] DjTempoMarkerPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Double>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::AlsaFen.Core.DjTempoMarker),
            Converter = null,
            Getter = static obj => ((global::AlsaFen.Core.DjTempoMarker)obj).Beat,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Beat",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.DjTempoMarker).GetProperty("Beat", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Double), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Double>(options, info0);

        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Double>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::AlsaFen.Core.DjTempoMarker),
            Converter = null,
            Getter = static obj => ((global::AlsaFen.Core.DjTempoMarker)obj).Bpm,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Bpm",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.DjTempoMarker).GetProperty("Bpm", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Double), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Double>(options, info1);

        return properties;
    }
    private void DjTempoMarkerSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::AlsaFen.Core.DjTempoMarker? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteNumber(PropName_beat, value.Beat);
        writer.WriteNumber(PropName_bpm, value.Bpm);
        writer.WriteEndObject();
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] DjTempoMarkerCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            Name = "Beat",
            ParameterType = typeof(global::System.Double),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "Bpm",
            ParameterType = typeof(global::System.Double),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
    };

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Model.ArrangementMarker> ArrangementMarker
    {
        get => _ArrangementMarker ?? (_ArrangementMarker = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Model.ArrangementMarker>)Options.GetTypeInfo(typeof(global::AlsaFen.Core.Model.ArrangementMarker)));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Model.ArrangementMarker> Create_ArrangementMarker(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::AlsaFen.Core.Model.ArrangementMarker>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Model.ArrangementMarker> jsonTypeInfo))
        {
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::AlsaFen.Core.Model.ArrangementMarker>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::AlsaFen.Core.Model.ArrangementMarker((global::System.UInt64)args[0]!, (global::System.String)args[1]!, (global::System.Double)args[2]!, (global::System.Double)args[3]!) { Review = (global::AlsaFen.Core.Model.TransitionReview)args[4]!, EnergyTarget = (global::System.Nullable<global::System.Double>)args[5]! },
                PropertyMetadataInitializer = _ => ArrangementMarkerPropInit(options),
                ConstructorParameterMetadataInitializer = ArrangementMarkerCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Model.ArrangementMarker).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, [typeof(global::System.UInt64), typeof(global::System.String), typeof(global::System.Double), typeof(global::System.Double)], null),
                SerializeHandler = ArrangementMarkerSerializeHandler,
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::AlsaFen.Core.Model.ArrangementMarker>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
