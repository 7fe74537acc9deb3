/*
 * Supplies System.Text.Json metadata to this serializer context for a three-value record, an enum,
 * several dictionary shapes and two read-only list shapes. Each Create_ method first asks
 * TryGetTypeInfoForRuntimeCustomConverter whether the options already hold a converter for the
 * type. Only when they don't does it build metadata through JsonMetadataServices. Both paths end
 * by setting this context as OriginatingResolver. Public properties read a type's metadata once
 * through Options.GetTypeInfo and keep it in a backing field. Serialize handlers write JSON
 * straight to a Utf8JsonWriter, and the nested ones call the handler or type info of their element
 * type so that one shape is written the same way everywhere.
 */
#nullable enable
#pragma warning disable 0162
#pragma warning disable 0219
#pragma warning disable 0414
#pragma warning disable 8603
#pragma warning disable 8604
namespace AlsaFen.Core.Persistence
{
    internal sealed partial class ProjectJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the metadata for WorkTimeRecord. A custom converter found in the options wins;
        /// otherwise the record is described as an object that is only ever built through its
        /// three-argument constructor and that has three read-only properties. The two initializers
        /// are handed over as delegates, so their work runs only when the library first asks for
        /// property or parameter data, not here.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.WorkTimeRecord> Create_WorkTimeRecord(global::System.Text.Json.JsonSerializerOptions options)
        {
            // If the options carry a converter for WorkTimeRecord, jsonTypeInfo comes from that
            // converter and the whole object description below is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::AlsaFen.Core.Persistence.WorkTimeRecord>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.WorkTimeRecord> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::AlsaFen.Core.Persistence.WorkTimeRecord> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::AlsaFen.Core.Persistence.WorkTimeRecord>
                {
                    // No parameterless creator exists, so deserialization must gather all values
                    // first and then call the parameterized creator below.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::AlsaFen.Core.Persistence.WorkTimeRecord((double)args[0], (string)args[1], (double)args[2]),
                    PropertyMetadataInitializer = _ => WorkTimeRecordPropInit(options),
                    ConstructorParameterMetadataInitializer = WorkTimeRecordCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.WorkTimeRecord).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[]{typeof(double), typeof(string), typeof(double)}, modifiers: null),
                    SerializeHandler = WorkTimeRecordSerializeHandler
                };

                // Turns the collected delegates into the object's JsonTypeInfo, bound to these
                // options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // Null here means the type sets no number-handling rule of its own, so the
                // options' rule applies.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set on both paths, including the custom-converter one, so the type info reports this
            // context as its source.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Returns exactly three property descriptions in the order TotalSeconds, Day, DaySeconds.
        /// Each one reads its value through a cast getter, and its setter throws, because the
        /// record's values enter only through the constructor. The options passed in are the ones
        /// captured by Create_WorkTimeRecord.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] WorkTimeRecordPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                // The entries describe a public, non-virtual property declared on WorkTimeRecord
                // itself, with no custom converter, ignore rule or number handling of its own.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.WorkTimeRecord),
                Converter = null,
                Getter = static (obj) => ((global::AlsaFen.Core.Persistence.WorkTimeRecord)obj).TotalSeconds,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TotalSeconds",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.WorkTimeRecord).GetProperty("TotalSeconds", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(double), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Slot 0 must line up with the constructor's Position 0.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info0);
            // Day is described as string? here, but the two flags set after it mark it as not
            // nullable for reads and writes.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.WorkTimeRecord),
                Converter = null,
                Getter = static (obj) => ((global::AlsaFen.Core.Persistence.WorkTimeRecord)obj).Day,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Day",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.WorkTimeRecord).GetProperty("Day", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Slot 1 holds Day, matching constructor Position 1.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info1);
            // With options that enforce nullable annotations, a null Day is rejected on write and
            // on read. Without such options these flags have no effect.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            // DaySeconds follows the same read-only pattern as TotalSeconds: a cast getter and a
            // setter that throws.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.WorkTimeRecord),
                Converter = null,
                Getter = static (obj) => ((global::AlsaFen.Core.Persistence.WorkTimeRecord)obj).DaySeconds,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DaySeconds",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.WorkTimeRecord).GetProperty("DaySeconds", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(double), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Slot 2 completes the array in the same order as the constructor parameters.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info2);
            return properties;
        }
        /// <summary>
        /// Writes one record as a JSON object with three members in a fixed order: TotalSeconds,
        /// Day, DaySeconds. It takes member names from the class's PropName_ values instead of the
        /// property metadata, so renaming a property changes the output only if those values change
        /// as well.
        /// </summary>
        private void WorkTimeRecordSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::AlsaFen.Core.Persistence.WorkTimeRecord? value)
        {
            // A null record becomes the JSON literal null instead of an object.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // Doubles pass straight to the writer, which throws ArgumentException for NaN or
            // infinity.
            writer.WriteNumber(PropName_totalSeconds, value.TotalSeconds);
            // Here a null Day is written as JSON null, since this line does not apply the
            // nullability flags set in WorkTimeRecordPropInit.
            writer.WriteString(PropName_day, value.Day);
            writer.WriteNumber(PropName_daySeconds, value.DaySeconds);
            writer.WriteEndObject();
        }
        /// <summary>
        /// Describes the constructor's three parameters in order. Name ties each one to a JSON
        /// value and Position picks its args slot.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] WorkTimeRecordCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // This name must equal PropertyName "TotalSeconds" in the property metadata, or
                // the value read for the property never reaches args[0].
                Name = "TotalSeconds",
                ParameterType = typeof(double),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // Slot 1 is cast to string in the creator, so a JSON null here reaches the
                // constructor as a null string.
                Name = "Day",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // Slot 2 feeds the third constructor argument, cast to double.
                Name = "DaySeconds",
                ParameterType = typeof(double),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            }
        };
        /// <summary>
        /// The first read asks Options for the enum's metadata and keeps it in _AudioFadeShape, so
        /// later reads skip the lookup.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Engine.AudioFadeShape> AudioFadeShape => _AudioFadeShape ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Engine.AudioFadeShape>)Options.GetTypeInfo(typeof(global::AlsaFen.Engine.AudioFadeShape));
        /// <summary>
        /// An enum is described as a plain value type, not an object, so this method needs no
        /// properties or constructor data.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Engine.AudioFadeShape> Create_AudioFadeShape(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::AlsaFen.Engine.AudioFadeShape>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Engine.AudioFadeShape> jsonTypeInfo))
            {
                // The default enum converter writes the underlying number. A string form needs a
                // converter in the options, and that converter would be picked up by the check
                // above instead.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::AlsaFen.Engine.AudioFadeShape>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::AlsaFen.Engine.AudioFadeShape>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Same caching pattern, for a dictionary with int keys.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<int, string>> DictionaryInt32String => _DictionaryInt32String ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<int, string>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<int, string>));
        /// <summary>
        /// No fast-path handler is given, so writes and reads go through the library's dictionary
        /// converter. That converter writes int keys as JSON property-name strings, so key 7
        /// becomes "7", and parses them back into ints when reading.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<int, string>> Create_DictionaryInt32String(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<int, string>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<int, string>>? jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<int, string>> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<int, string>>
                {
                    // Reading starts from an empty dictionary that the converter fills entry by
                    // entry. With the default converter, a repeated key in the JSON overwrites the
                    // earlier value.
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<int, string>(),
                    SerializeHandler = null
                };

                // The key and value types given here must match the dictionary's type arguments.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<int, string>, int, string>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Same caching pattern, for a string-to-double dictionary.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, double>> DictionaryStringDouble => _DictionaryStringDouble ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, double>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<string, double>));
        /// <summary>
        /// Builds the dictionary metadata and attaches DictionaryStringDoubleSerializeHandler as
        /// the direct write path.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, double>> Create_DictionaryStringDouble(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<string, double>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, double>>? jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, double>> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, double>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, double>(),
                    SerializeHandler = DictionaryStringDoubleSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<string, double>, string, double>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Writes one JSON object with one member per entry, in the dictionary's enumeration order;
        /// for example {"a": 1.5, "b": 2} is written as {"a":1.5,"b":2}. An empty dictionary gives
        /// {}.
        /// </summary>
        private void DictionaryStringDoubleSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.Dictionary<string, double>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            foreach(var entry in value)
            {
                // The key becomes the member name, which the writer escapes as needed. A NaN or
                // infinite value throws ArgumentException from the writer.
                writer.WriteNumber(entry.Key, entry.Value);
            }

            writer.WriteEndObject();
        }
        /// <summary>
        /// Same caching pattern, for a dictionary whose values are lists of ulong.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<ulong>>> DictionaryStringListUInt64 => _DictionaryStringListUInt64 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<ulong>>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<ulong>>));
        /// <summary>
        /// Builds the dictionary metadata with a direct write path that hands each list to the
        /// class's list handler.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<ulong>>> Create_DictionaryStringListUInt64(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<ulong>>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<ulong>>>? jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<ulong>>> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<ulong>>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<ulong>>(),
                    SerializeHandler = DictionaryStringListUInt64SerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<ulong>>, string, global::System.Collections.Generic.List<ulong>>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Writes an object whose members are arrays: an entry with key "k" and list [1, 2] becomes
        /// "k":[1,2]. The member name must be written before the value, because inside an object
        /// the writer requires a property name ahead of each value.
        /// </summary>
        private void DictionaryStringListUInt64SerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<ulong>>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            foreach(var entry in value)
            {
                writer.WritePropertyName(entry.Key);
                // The list handler writes the array itself, or null when the entry's list is null.
                this.ListUInt64SerializeHandler(writer, entry.Value);
            }

            writer.WriteEndObject();
        }
        /// <summary>
        /// Same caching pattern, for a string-to-string dictionary.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>> DictionaryStringString => _DictionaryStringString ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<string, string>));
        /// <summary>
        /// Builds the dictionary metadata with a direct write path that writes each entry as a
        /// string member.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>> Create_DictionaryStringString(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<string, string>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>>? jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, string>> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, string>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, string>(),
                    SerializeHandler = DictionaryStringStringSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<string, string>, string, string>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Writes each entry as a string member in enumeration order. An empty dictionary gives {}.
        /// </summary>
        private void DictionaryStringStringSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.Dictionary<string, string>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            foreach(var entry in value)
            {
                // A null value is written as the JSON literal null.
                writer.WriteString(entry.Key, entry.Value);
            }

            writer.WriteEndObject();
        }
        /// <summary>
        /// Same caching pattern, for a dictionary with ulong keys and double values.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<ulong, double>> DictionaryUInt64Double => _DictionaryUInt64Double ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<ulong, double>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<ulong, double>));
        /// <summary>
        /// No fast-path handler is given, so ulong keys go through the library converter, which
        /// writes them as strings: key 42 becomes "42". Non-numeric keys fail when read back.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<ulong, double>> Create_DictionaryUInt64Double(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<ulong, double>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<ulong, double>>? jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<ulong, double>> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<ulong, double>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<ulong, double>(),
                    SerializeHandler = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<ulong, double>, ulong, double>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Same caching pattern, for a dictionary from ulong keys to MixSpaceScenePlace values.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<ulong, global::AlsaFen.Core.Model.MixSpaceScenePlace>> DictionaryUInt64MixSpaceScenePlace => _DictionaryUInt64MixSpaceScenePlace ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<ulong, global::AlsaFen.Core.Model.MixSpaceScenePlace>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<ulong, global::AlsaFen.Core.Model.MixSpaceScenePlace>));
        /// <summary>
        /// No direct write path is given, so entries go through the dictionary converter and the
        /// metadata the options supply for MixSpaceScenePlace.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<ulong, global::AlsaFen.Core.Model.MixSpaceScenePlace>> Create_DictionaryUInt64MixSpaceScenePlace(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<ulong, global::AlsaFen.Core.Model.MixSpaceScenePlace>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<ulong, global::AlsaFen.Core.Model.MixSpaceScenePlace>>? jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<ulong, global::AlsaFen.Core.Model.MixSpaceScenePlace>> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<ulong, global::AlsaFen.Core.Model.MixSpaceScenePlace>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<ulong, global::AlsaFen.Core.Model.MixSpaceScenePlace>(),
                    SerializeHandler = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<ulong, global::AlsaFen.Core.Model.MixSpaceScenePlace>, ulong, global::AlsaFen.Core.Model.MixSpaceScenePlace>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Same caching pattern, for a read-only list of nullable doubles.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<double?>> IReadOnlyListNullableDouble => _IReadOnlyListNullableDouble ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<double?>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<double?>));
        /// <summary>
        /// Describes the list as a plain enumerable of double?, with a direct write path for
        /// serialization.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<double?>> Create_IReadOnlyListNullableDouble(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<double?>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<double?>>? jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<double?>> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<double?>>
                {
                    // No creator is given, because the declared type is an interface and cannot be
                    // built with new.
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListNullableDoubleSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<double?>, double?>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Writes a JSON array with one item per element, in list order. An empty list gives [] and
        /// a null list gives null.
        /// </summary>
        private void IReadOnlyListNullableDoubleSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<double?>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            foreach(var element in value)
            {
                // Each element goes through the NullableDouble type info, so a null element
                // becomes null: [2.5, null] is written as [2.5,null].
                global::System.Text.Json.JsonSerializer.Serialize(writer, element, NullableDouble);
            }

            writer.WriteEndArray();
        }
        /// <summary>
        /// Same caching pattern, for a read-only list of DjDeckSettings.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::AlsaFen.Core.Persistence.DjDeckSettings>> IReadOnlyListDjDeckSettings => _IReadOnlyListDjDeckSettings ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::AlsaFen.Core.Persistence.DjDeckSettings>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::AlsaFen.Core.Persistence.DjDeckSettings>));
        /// <summary>
        /// Builds the list metadata with a direct write path that writes each element through the
        /// class's DjDeckSettings handler.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::AlsaFen.Core.Persistence.DjDeckSettings>> Create_IReadOnlyListDjDeckSettings(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::AlsaFen.Core.Persistence.DjDeckSettings>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::AlsaFen.Core.Persistence.DjDeckSettings>>? jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::AlsaFen.Core.Persistence.DjDeckSettings>> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::AlsaFen.Core.Persistence.DjDeckSettings>>
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListDjDeckSettingsSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::AlsaFen.Core.Persistence.DjDeckSettings>, global::AlsaFen.Core.Persistence.DjDeckSettings>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Writes a JSON array with one item per deck settings element, in list order. An empty
        /// list gives [].
        /// </summary>
        private void IReadOnlyListDjDeckSettingsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::AlsaFen.Core.Persistence.DjDeckSettings>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            foreach(var element in value)
            {
                // Null elements are passed along as well, and the element handler decides how to
                // write them.
                this.DjDeckSettingsSerializeHandler(writer, element);
            }

            writer.WriteEndArray();
        }
        /// <summary>
        /// Same caching pattern, for a read-only list of DjTempoMarker.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::AlsaFen.Core.Persistence.DjTempoMarker>> IReadOnlyListDjTempoMarker => _IReadOnlyListDjTempoMarker ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::AlsaFen.Core.Persistence.DjTempoMarker>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::AlsaFen.Core.Persistence.DjTempoMarker>));
    }
}
#pragma warning restore 0162
#pragma warning restore 0219
#pragma warning restore 0414
#pragma warning restore 8603
#pragma warning restore 8604
