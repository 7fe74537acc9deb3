/*
 * Describes two model types, MidiClipMessage and MidiZoneModel, to System.Text.Json so they can be
 * read and written without reflection-based discovery. For MidiClipMessage,
 * MidiClipMessagePropInit lists every public property and marks which ones are skipped.
 * MidiClipMessageCtorParamInit tells the reader how to build an instance from parsed values.
 * MidiClipMessageSerializeHandler writes instances directly, bypassing per-property metadata. For
 * MidiZoneModel, the MidiZoneModel accessor caches metadata obtained through Options, and
 * Create_MidiZoneModel builds that metadata around an eight-int constructor unless a runtime
 * custom converter claims the type.
 */
using System;
using System.CodeDom.Compiler;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Converters;
using System.Text.Json.Serialization.Metadata;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Persistence
{
    internal sealed partial class ProjectJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds one JsonPropertyInfo per public MidiClipMessage property, each tied to the given
        /// options. Beat, Status, Data1 and Data2 are always serialized. Value is serialized only
        /// when it is non-null. HasHiResValue, Value32, Channel and IsParameterController are
        /// listed only to mark them ignored.
        /// </summary>
        private static JsonPropertyInfo[] MidiClipMessagePropInit(JsonSerializerOptions options)
        {
            // The array holds nine slots: five properties that take part in JSON plus four marked
            // ignored. Each info below fills a fixed index, so adding a property means growing
            // this length too.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[9];

            // The getter casts the boxed object back to MidiClipMessage to read Beat. The setter
            // always throws, so deserialization cannot assign Beat after construction and must
            // supply it through the constructor parameter metadata below.
            var info0 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Model.MidiClipMessage),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Model.MidiClipMessage)obj).Beat,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Beat",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Model.MidiClipMessage).GetProperty("Beat", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(double), Array.Empty<Type>(), null),
            };
            // CreatePropertyInfo ties the description to these options, so converters for double
            // are resolved against the same options instance.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<double>(options, info0);

            // Status follows the Beat pattern: read through the getter, written never, and
            // supplied at construction as parameter position 1.
            var info1 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Model.MidiClipMessage),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Model.MidiClipMessage)obj).Status,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Status",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Model.MidiClipMessage).GetProperty("Status", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(int), Array.Empty<Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<int>(options, info1);

            var info2 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Model.MidiClipMessage),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Model.MidiClipMessage)obj).Data1,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Data1",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Model.MidiClipMessage).GetProperty("Data1", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(int), Array.Empty<Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<int>(options, info2);

            var info3 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Model.MidiClipMessage),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Model.MidiClipMessage)obj).Data2,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Data2",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Model.MidiClipMessage).GetProperty("Data2", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(int), Array.Empty<Type>(), null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<int>(options, info3);

            // WhenWritingNull drops the property from output when Value is null. For example, a
            // message with Value null produces an object with only the four numeric properties,
            // which matches the null check in MidiClipMessageSerializeHandler.
            var info4 = new JsonPropertyInfoValues<uint?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Model.MidiClipMessage),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Model.MidiClipMessage)obj).Value,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Value",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Model.MidiClipMessage).GetProperty("Value", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(uint?), Array.Empty<Type>(), null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<uint?>(options, info4);

            // With IgnoreCondition Always and no getter or setter, HasHiResValue is never read
            // from an instance or written to JSON. Incoming JSON values for it are discarded.
            var info5 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Model.MidiClipMessage),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HasHiResValue",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Model.MidiClipMessage).GetProperty("HasHiResValue", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(bool), Array.Empty<Type>(), null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info5);

            // Value32 is excluded the same way as HasHiResValue, so only Value carries the number
            // in JSON.
            var info6 = new JsonPropertyInfoValues<uint>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Model.MidiClipMessage),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Value32",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Model.MidiClipMessage).GetProperty("Value32", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(uint), Array.Empty<Type>(), null),
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo<uint>(options, info6);

            // Channel is excluded and never written, so any value it exposes is not stored in
            // JSON.
            var info7 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Model.MidiClipMessage),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Channel",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Model.MidiClipMessage).GetProperty("Channel", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(int), Array.Empty<Type>(), null),
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo<int>(options, info7);

            // IsParameterController is the last excluded property and fills the final slot, index
            // 8.
            var info8 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Model.MidiClipMessage),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsParameterController",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Model.MidiClipMessage).GetProperty("IsParameterController", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(bool), Array.Empty<Type>(), null),
            };
            properties[8] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info8);

            // The caller receives all nine entries, including the ignored ones, in the order
            // filled above.
            return properties;
        }

        /// <summary>
        /// Writes a message straight to the Utf8JsonWriter in a fixed order. The property names
        /// come from the PropName_ fields rather than from the PropertyName strings in the
        /// metadata.
        /// </summary>
        private void MidiClipMessageSerializeHandler(Utf8JsonWriter writer, global::AlsaFen.Core.Model.MidiClipMessage? value)
        {
            // A null reference becomes a JSON null literal instead of an empty object, and nothing
            // else is written.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // These four numbers are written unconditionally, with no null or range checks,
            // because their types are non-nullable.
            writer.WriteNumber(PropName_beat, value.Beat);
            writer.WriteNumber(PropName_status, value.Status);
            writer.WriteNumber(PropName_data1, value.Data1);
            writer.WriteNumber(PropName_data2, value.Data2);
            // Reading Value once into a local ensures the checked value and the written value are
            // the same read.
            uint? valueValue = value.Value;
            // Skipping a null Value here keeps the output consistent with the WhenWritingNull rule
            // in the property metadata.
            if (valueValue != null)
            {
                writer.WritePropertyName(PropName_value);
                // The nullable value goes through the NullableUInt32 type info instead of
                // WriteNumber, so any converter or options tied to that metadata apply.
                JsonSerializer.Serialize(writer, valueValue, NullableUInt32);
            }
            // Closes the object opened above; the ignored properties never appear between the two
            // calls.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Describes how deserialization builds a MidiClipMessage. Four values are constructor
        /// arguments in positions 0 to 3. Value is applied as a member initializer after
        /// construction.
        /// </summary>
        private static JsonParameterInfoValues[] MidiClipMessageCtorParamInit() => new JsonParameterInfoValues[]
        {
            new ()
            {
                // Beat, Status, Data1 and Data2 have no default and are not nullable, so each must
                // be bound from the incoming JSON as a constructor argument.
                Name = "Beat",
                ParameterType = typeof(double),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new ()
            {
                Name = "Status",
                ParameterType = typeof(int),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new ()
            {
                Name = "Data1",
                ParameterType = typeof(int),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new ()
            {
                Name = "Data2",
                ParameterType = typeof(int),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new ()
            {
                Name = "Value",
                ParameterType = typeof(uint?),
                Position = 4,
                IsNullable = true,
                IsMemberInitializer = true,
            },
        };

        /// <summary>
        /// Public accessor for MidiZoneModel metadata, filled on first use and reused afterwards.
        /// </summary>
        public JsonTypeInfo<global::AlsaFen.Core.Model.MidiZoneModel> MidiZoneModel
        {
            // The first access asks Options for the metadata and stores the result in
            // _MidiZoneModel. The cast throws InvalidCastException if Options returns metadata of
            // a different generic type.
            get => _MidiZoneModel ??= (JsonTypeInfo<global::AlsaFen.Core.Model.MidiZoneModel>)Options.GetTypeInfo(typeof(global::AlsaFen.Core.Model.MidiZoneModel));
        }

        /// <summary>
        /// Produces MidiZoneModel metadata for the given options. It uses a registered runtime
        /// custom converter when one exists and otherwise builds constructor-based object metadata.
        /// </summary>
        private JsonTypeInfo<global::AlsaFen.Core.Model.MidiZoneModel> Create_MidiZoneModel(JsonSerializerOptions options)
        {
            // When TryGetTypeInfoForRuntimeCustomConverter succeeds, its jsonTypeInfo is used as
            // is and none of the object metadata below is built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::AlsaFen.Core.Model.MidiZoneModel>(options, out JsonTypeInfo<global::AlsaFen.Core.Model.MidiZoneModel> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::AlsaFen.Core.Model.MidiZoneModel>
                {
                    // With ObjectCreator null there is no parameterless path, so every instance is
                    // created through the eight-int constructor. Each args entry is unboxed as
                    // int, so args[i] must line up with position i from
                    // MidiZoneModelCtorParamInit; a value of another boxed type would throw
                    // InvalidCastException.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::AlsaFen.Core.Model.MidiZoneModel(
                        (int)args[0],
                        (int)args[1],
                        (int)args[2],
                        (int)args[3],
                        (int)args[4],
                        (int)args[5],
                        (int)args[6],
                        (int)args[7]),
                    PropertyMetadataInitializer = _ => MidiZoneModelPropInit(options),
                    ConstructorParameterMetadataInitializer = MidiZoneModelCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(global::AlsaFen.Core.Model.MidiZoneModel).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new Type[] { typeof(int), typeof(int), typeof(int), typeof(int), typeof(int), typeof(int), typeof(int), typeof(int) }, null)!,
                    SerializeHandler = MidiZoneModelSerializeHandler
                };

                // CreateObjectInfo combines the creators, the lazily supplied property and
                // parameter metadata, and MidiZoneModelSerializeHandler into one type info for
                // these options.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::AlsaFen.Core.Model.MidiZoneModel>(options, objectInfo);
                // A null NumberHandling adds no per-type override, so number handling for this
                // type follows the options.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set in both branches, so metadata from a custom converter is also recorded as coming
            // from this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
