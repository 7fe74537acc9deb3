namespace AlsaFen.Core.Persistence
{
    internal sealed partial class SettingsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.AudioAlchemy.StripSilenceOptions> Create_StripSilenceOptions(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::AlsaFen.Core.AudioAlchemy.StripSilenceOptions>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.AudioAlchemy.StripSilenceOptions> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::AlsaFen.Core.AudioAlchemy.StripSilenceOptions> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::AlsaFen.Core.AudioAlchemy.StripSilenceOptions>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::AlsaFen.Core.AudioAlchemy.StripSilenceOptions { ThresholdDb = ((global::System.Double)args[0]), MinSilenceMs = ((global::System.Double)args[1]), MinSoundMs = ((global::System.Double)args[2]), PreRollMs = ((global::System.Double)args[3]), PostRollMs = ((global::System.Double)args[4]), FadeMs = ((global::System.Double)args[5]), CloseGaps = ((global::System.Boolean)args[6]) },
                    PropertyMetadataInitializer = _ => StripSilenceOptionsPropInit(options),
                    ConstructorParameterMetadataInitializer = StripSilenceOptionsCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::AlsaFen.Core.AudioAlchemy.StripSilenceOptions).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = StripSilenceOptionsSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::AlsaFen.Core.AudioAlchemy.StripSilenceOptions>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] StripSilenceOptionsPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[7];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.AudioAlchemy.StripSilenceOptions),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.AudioAlchemy.StripSilenceOptions)obj).ThresholdDb,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ThresholdDb",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.AudioAlchemy.StripSilenceOptions).GetProperty("ThresholdDb", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Double), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Double>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.AudioAlchemy.StripSilenceOptions),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.AudioAlchemy.StripSilenceOptions)obj).MinSilenceMs,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MinSilenceMs",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.AudioAlchemy.StripSilenceOptions).GetProperty("MinSilenceMs", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Double), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Double>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.AudioAlchemy.StripSilenceOptions),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.AudioAlchemy.StripSilenceOptions)obj).MinSoundMs,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MinSoundMs",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.AudioAlchemy.StripSilenceOptions).GetProperty("MinSoundMs", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Double), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Double>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.AudioAlchemy.StripSilenceOptions),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.AudioAlchemy.StripSilenceOptions)obj).PreRollMs,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PreRollMs",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.AudioAlchemy.StripSilenceOptions).GetProperty("PreRollMs", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Double), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Double>(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.AudioAlchemy.StripSilenceOptions),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.AudioAlchemy.StripSilenceOptions)obj).PostRollMs,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PostRollMs",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.AudioAlchemy.StripSilenceOptions).GetProperty("PostRollMs", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Double), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Double>(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.AudioAlchemy.StripSilenceOptions),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.AudioAlchemy.StripSilenceOptions)obj).FadeMs,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FadeMs",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.AudioAlchemy.StripSilenceOptions).GetProperty("FadeMs", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Double), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Double>(options, info5);

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.AudioAlchemy.StripSilenceOptions),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.AudioAlchemy.StripSilenceOptions)obj).CloseGaps,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CloseGaps",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.AudioAlchemy.StripSilenceOptions).GetProperty("CloseGaps", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Boolean), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Boolean>(options, info6);

            return properties;
        }

        private void StripSilenceOptionsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::AlsaFen.Core.AudioAlchemy.StripSilenceOptions? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_thresholdDb, value.ThresholdDb);
            writer.WriteNumber(PropName_minSilenceMs, value.MinSilenceMs);
            writer.WriteNumber(PropName_minSoundMs, value.MinSoundMs);
            writer.WriteNumber(PropName_preRollMs, value.PreRollMs);
            writer.WriteNumber(PropName_postRollMs, value.PostRollMs);
            writer.WriteNumber(PropName_fadeMs, value.FadeMs);
            writer.WriteBoolean(PropName_closeGaps, value.CloseGaps);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] StripSilenceOptionsCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "ThresholdDb",
                ParameterType = typeof(global::System.Double),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "MinSilenceMs",
                ParameterType = typeof(global::System.Double),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "MinSoundMs",
                ParameterType = typeof(global::System.Double),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "PreRollMs",
                ParameterType = typeof(global::System.Double),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "PostRollMs",
                ParameterType = typeof(global::System.Double),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "FadeMs",
                ParameterType = typeof(global::System.Double),
                Position = 5,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "CloseGaps",
                ParameterType = typeof(global::System.Boolean),
                Position = 6,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        };
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<int, global::AlsaFen.Core.Headphone.CvCalibrationProfile>> DictionaryInt32CvCalibrationProfile
        {
            get => _DictionaryInt32CvCalibrationProfile ?? (_DictionaryInt32CvCalibrationProfile = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<int, global::AlsaFen.Core.Headphone.CvCalibrationProfile>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<int, global::AlsaFen.Core.Headphone.CvCalibrationProfile>)));
        }
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<int, global::AlsaFen.Core.Headphone.CvCalibrationProfile>> Create_DictionaryInt32CvCalibrationProfile(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<int, global::AlsaFen.Core.Headphone.CvCalibrationProfile>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<int, global::AlsaFen.Core.Headphone.CvCalibrationProfile>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<int, global::AlsaFen.Core.Headphone.CvCalibrationProfile>> collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<int, global::AlsaFen.Core.Headphone.CvCalibrationProfile>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<int, global::AlsaFen.Core.Headphone.CvCalibrationProfile>(),
                    SerializeHandler = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<int, global::AlsaFen.Core.Headphone.CvCalibrationProfile>, global::System.Int32, global::AlsaFen.Core.Headphone.CvCalibrationProfile>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<global::System.String, global::System.Double>> DictionaryStringDouble
        {
            get => _DictionaryStringDouble ?? (_DictionaryStringDouble = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<global::System.String, global::System.Double>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<global::System.String, global::System.Double>)));
        }
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<global::System.String, global::System.Double>> Create_DictionaryStringDouble(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<global::System.String, global::System.Double>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<global::System.String, global::System.Double>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<global::System.String, global::System.Double>> collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<global::System.String, global::System.Double>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<global::System.String, global::System.Double>(),
                    SerializeHandler = DictionaryStringDoubleSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<global::System.String, global::System.Double>, global::System.String, global::System.Double>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void DictionaryStringDoubleSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.Dictionary<global::System.String, global::System.Double>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            foreach (global::System.Collections.Generic.KeyValuePair<global::System.String, global::System.Double> entry in value)
            {
                writer.WriteNumber(entry.Key, entry.Value);
            }

            writer.WriteEndObject();
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<global::System.String, global::AlsaFen.Core.Model.AudioIoConfig>> DictionaryStringAudioIoConfig
        {
            get => _DictionaryStringAudioIoConfig ?? (_DictionaryStringAudioIoConfig = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<global::System.String, global::AlsaFen.Core.Model.AudioIoConfig>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<global::System.String, global::AlsaFen.Core.Model.AudioIoConfig>)));
        }
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<global::System.String, global::AlsaFen.Core.Model.AudioIoConfig>> Create_DictionaryStringAudioIoConfig(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<global::System.String, global::AlsaFen.Core.Model.AudioIoConfig>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<global::System.String, global::AlsaFen.Core.Model.AudioIoConfig>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<global::System.String, global::AlsaFen.Core.Model.AudioIoConfig>> collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<global::System.String, global::AlsaFen.Core.Model.AudioIoConfig>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<global::System.String, global::AlsaFen.Core.Model.AudioIoConfig>(),
                    SerializeHandler = DictionaryStringAudioIoConfigSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<global::System.String, global::AlsaFen.Core.Model.AudioIoConfig>, global::System.String, global::AlsaFen.Core.Model.AudioIoConfig>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void DictionaryStringAudioIoConfigSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.Dictionary<global::System.String, global::AlsaFen.Core.Model.AudioIoConfig>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            foreach (global::System.Collections.Generic.KeyValuePair<global::System.String, global::AlsaFen.Core.Model.AudioIoConfig> entry in value)
            {
                writer.WritePropertyName(entry.Key);
                AudioIoConfigSerializeHandler(writer, entry.Value);
            }

            writer.WriteEndObject();
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<global::System.String, global::AlsaFen.Core.Model.MidiPortNames>> DictionaryStringMidiPortNames
        {
            get => _DictionaryStringMidiPortNames ?? (_DictionaryStringMidiPortNames = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<global::System.String, global::AlsaFen.Core.Model.MidiPortNames>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<global::System.String, global::AlsaFen.Core.Model.MidiPortNames>)));
        }
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<global::System.String, global::AlsaFen.Core.Model.MidiPortNames>> Create_DictionaryStringMidiPortNames(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<global::System.String, global::AlsaFen.Core.Model.MidiPortNames>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<global::System.String, global::AlsaFen.Core.Model.MidiPortNames>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<global::System.String, global::AlsaFen.Core.Model.MidiPortNames>> collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<global::System.String, global::AlsaFen.Core.Model.MidiPortNames>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<global::System.String, global::AlsaFen.Core.Model.MidiPortNames>(),
                    SerializeHandler = DictionaryStringMidiPortNamesSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<global::System.String, global::AlsaFen.Core.Model.MidiPortNames>, global::System.String, global::AlsaFen.Core.Model.MidiPortNames>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void DictionaryStringMidiPortNamesSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.Dictionary<global::System.String, global::AlsaFen.Core.Model.MidiPortNames>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            foreach (global::System.Collections.Generic.KeyValuePair<global::System.String, global::AlsaFen.Core.Model.MidiPortNames> entry in value)
            {
                writer.WritePropertyName(entry.Key);
                MidiPortNamesSerializeHandler(writer, entry.Value);
            }

            writer.WriteEndObject();
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<global::System.String, global::System.Collections.Generic.Dictionary<int, global::AlsaFen.Core.Headphone.CvCalibrationProfile>>> DictionaryStringDictionaryInt32CvCalibrationProfile
        {
            get => _DictionaryStringDictionaryInt32CvCalibrationProfile ?? (_DictionaryStringDictionaryInt32CvCalibrationProfile = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<global::System.String, global::System.Collections.Generic.Dictionary<int, global::AlsaFen.Core.Headphone.CvCalibrationProfile>>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<global::System.String, global::System.Collections.Generic.Dictionary<int, global::AlsaFen.Core.Headphone.CvCalibrationProfile>>)));
        }
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<global::System.String, global::System.Collections.Generic.Dictionary<int, global::AlsaFen.Core.Headphone.CvCalibrationProfile>>> Create_DictionaryStringDictionaryInt32CvCalibrationProfile(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<global::System.String, global::System.Collections.Generic.Dictionary<int, global::AlsaFen.Core.Headphone.CvCalibrationProfile>>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<global::System.String, global::System.Collections.Generic.Dictionary<int, global::AlsaFen.Core.Headphone.CvCalibrationProfile>>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<global::System.String, global::System.Collections.Generic.Dictionary<int, global::AlsaFen.Core.Headphone.CvCalibrationProfile>>> collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<global::System.String, global::System.Collections.Generic.Dictionary<int, global::AlsaFen.Core.Headphone.CvCalibrationProfile>>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<global::System.String, global::System.Collections.Generic.Dictionary<int, global::AlsaFen.Core.Headphone.CvCalibrationProfile>>(),
                    SerializeHandler = DictionaryStringDictionaryInt32CvCalibrationProfileSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<global::System.String, global::System.Collections.Generic.Dictionary<int, global::AlsaFen.Core.Headphone.CvCalibrationProfile>>, global::System.String, global::System.Collections.Generic.Dictionary<int, global::AlsaFen.Core.Headphone.CvCalibrationProfile>>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void DictionaryStringDictionaryInt32CvCalibrationProfileSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.Dictionary<global::System.String, global::System.Collections.Generic.Dictionary<int, global::AlsaFen.Core.Headphone.CvCalibrationProfile>>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            foreach (global::System.Collections.Generic.KeyValuePair<global::System.String, global::System.Collections.Generic.Dictionary<int, global::AlsaFen.Core.Headphone.CvCalibrationProfile>> entry in value)
            {
                writer.WritePropertyName(entry.Key);
                global::System.Text.Json.JsonSerializer.Serialize(writer, entry.Value, DictionaryInt32CvCalibrationProfile);
            }

            writer.WriteEndObject();
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<global::System.String, global::System.Collections.Generic.Dictionary<global::System.String, global::System.Collections.Generic.List<global::AlsaFen.Core.Model.MixSpaceScenePlace>>>> DictionaryStringDictionaryStringListMixSpaceScenePlace
        {
            get => _DictionaryStringDictionaryStringListMixSpaceScenePlace ?? (_DictionaryStringDictionaryStringListMixSpaceScenePlace = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<global::System.String, global::System.Collections.Generic.Dictionary<global::System.String, global::System.Collections.Generic.List<global::AlsaFen.Core.Model.MixSpaceScenePlace>>>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<global::System.String, global::System.Collections.Generic.Dictionary<global::System.String, global::System.Collections.Generic.List<global::AlsaFen.Core.Model.MixSpaceScenePlace>>>)));
        }
    }
}
#pragma warning restore CS0162, CS0219, CS1591, CS8073, CS8597, CS8600, CS8601, CS8602, CS8604, CS8609, CS8614, CS8618, CS8619, CS8620, CS8631, CS8634, CS8643, CS8644, CS8645, CS8647, SYSLIB1104
