/*
 * Converts two settings types, AudioPreferences and CvCalibrationProfile, to and from JSON through
 * a System.Text.Json serializer context, reading and writing members with typed delegates instead
 * of reflection. For each type, a PropInit method builds per-property metadata: getter, setter,
 * CLR name and nullability. The serializer uses that metadata when reading and on its general
 * write path. A SerializeHandler writes the same members straight to a Utf8JsonWriter in a fixed
 * order, giving the serializer a faster write path it can choose. Create_CvCalibrationProfile
 * combines both into one JsonTypeInfo, and the public type-info properties fetch that metadata
 * once through the context's Options and cache it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
namespace AlsaFen.Core.Persistence
{
    internal sealed partial class SettingsJsonContext
        : JsonSerializerContext
        , IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the read and write metadata for AudioPreferences, one JsonPropertyInfo per
        /// member. The member order here is DeviceId, SampleRate, BufferSize, InputChannels,
        /// OutputChannels, CvFullScale, CvCompensate, CvOffsetMs, RecordOffsetMs, Threads, which is
        /// the order AudioPreferencesSerializeHandler writes them. A member added to the type needs
        /// an entry here and a write call there, or the two paths will disagree.
        /// </summary>
        private static JsonPropertyInfo[] AudioPreferencesPropInit(JsonSerializerOptions options)
        {
            // The length must equal the number of entries filled below. Adding an eleventh member
            // without raising it to 11 throws IndexOutOfRangeException when the metadata is first
            // built.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[10];
            // The getter and setter are static lambdas that cast the boxed object and touch the
            // property directly, so no reflection runs per value. PropertyName is the CLR name,
            // and JsonPropertyName null means no attribute override, so the JSON name follows the
            // options' naming policy. AttributeProviderFactory reflects only if something asks for
            // the property's attributes.
            JsonPropertyInfoValues<string> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.AudioPreferences),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.AudioPreferences)obj).DeviceId,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.AudioPreferences)obj).DeviceId = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DeviceId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.AudioPreferences).GetProperty("DeviceId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // CreatePropertyInfo binds these values to the given options, so the same options
            // supply converters and naming for every member.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            // DeviceId is a reference type, so it gets explicit nullability. Marking both
            // directions non-nullable lets the serializer reject a null getter result or a JSON
            // null for this member when the options enforce nullable annotations.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            // Int members get no nullability flags because a value type cannot hold null. The
            // null-forgiving value! in the setter has no effect on an int.
            JsonPropertyInfoValues<int> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.AudioPreferences),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.AudioPreferences)obj).SampleRate,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.AudioPreferences)obj).SampleRate = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SampleRate",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.AudioPreferences).GetProperty("SampleRate", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Stored at index 1 to match the position SampleRate has in the write handler.
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            JsonPropertyInfoValues<int> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.AudioPreferences),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.AudioPreferences)obj).BufferSize,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.AudioPreferences)obj).BufferSize = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BufferSize",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.AudioPreferences).GetProperty("BufferSize", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            JsonPropertyInfoValues<int> info3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.AudioPreferences),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.AudioPreferences)obj).InputChannels,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.AudioPreferences)obj).InputChannels = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "InputChannels",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.AudioPreferences).GetProperty("InputChannels", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            JsonPropertyInfoValues<int> info4 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.AudioPreferences),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.AudioPreferences)obj).OutputChannels,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.AudioPreferences)obj).OutputChannels = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "OutputChannels",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.AudioPreferences).GetProperty("OutputChannels", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);
            // CvFullScale is a float, so it is read and written as a JSON number with the options'
            // default number handling, since NumberHandling is null.
            JsonPropertyInfoValues<float> info5 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.AudioPreferences),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.AudioPreferences)obj).CvFullScale,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.AudioPreferences)obj).CvFullScale = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CvFullScale",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.AudioPreferences).GetProperty("CvFullScale", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);
            // CvCompensate maps to a JSON true or false literal, not a number or string.
            JsonPropertyInfoValues<bool> info6 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.AudioPreferences),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.AudioPreferences)obj).CvCompensate,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.AudioPreferences)obj).CvCompensate = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CvCompensate",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.AudioPreferences).GetProperty("CvCompensate", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);
            // CvOffsetMs and RecordOffsetMs below follow the same float pattern as CvFullScale,
            // only at indexes 7 and 8.
            JsonPropertyInfoValues<float> info7 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.AudioPreferences),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.AudioPreferences)obj).CvOffsetMs,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.AudioPreferences)obj).CvOffsetMs = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CvOffsetMs",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.AudioPreferences).GetProperty("CvOffsetMs", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);
            JsonPropertyInfoValues<float> info8 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.AudioPreferences),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.AudioPreferences)obj).RecordOffsetMs,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.AudioPreferences)obj).RecordOffsetMs = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RecordOffsetMs",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.AudioPreferences).GetProperty("RecordOffsetMs", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[8] = JsonMetadataServices.CreatePropertyInfo(options, info8);
            // Threads is the last member, index 9, which fills the ten-slot array exactly.
            JsonPropertyInfoValues<int> info9 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.AudioPreferences),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.AudioPreferences)obj).Threads,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.AudioPreferences)obj).Threads = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Threads",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.AudioPreferences).GetProperty("Threads", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[9] = JsonMetadataServices.CreatePropertyInfo(options, info9);
            // Returns the array; the serializer calls this lazily through the type's property
            // initializer, not at context construction.
            return properties;
        }
        /// <summary>
        /// Writes an AudioPreferences directly, without consulting the metadata built above. A null
        /// instance becomes the JSON literal null rather than an empty object.
        /// </summary>
        private void AudioPreferencesSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::AlsaFen.Core.Persistence.AudioPreferences? value)
        {
            if (value == null)
            {
                // Returning right after the null literal keeps the writer from opening an object
                // for a missing instance.
                writer.WriteNullValue();
                return;
            }
            // Opens the object; every member below is written unconditionally, so the output
            // always carries all ten members, even when they hold default values such as 0 or
            // false.
            writer.WriteStartObject();
            // The PropName_ fields hold the pre-encoded JSON names, so the writer does not
            // re-escape the names on each call.
            writer.WriteString(PropName_deviceId, value.DeviceId);
            writer.WriteNumber(PropName_sampleRate, value.SampleRate);
            writer.WriteNumber(PropName_bufferSize, value.BufferSize);
            writer.WriteNumber(PropName_inputChannels, value.InputChannels);
            writer.WriteNumber(PropName_outputChannels, value.OutputChannels);
            // Utf8JsonWriter rejects NaN and infinities with an ArgumentException, so the float
            // members written here and below must hold finite values for this path to succeed.
            writer.WriteNumber(PropName_cvFullScale, value.CvFullScale);
            writer.WriteBoolean(PropName_cvCompensate, value.CvCompensate);
            writer.WriteNumber(PropName_cvOffsetMs, value.CvOffsetMs);
            writer.WriteNumber(PropName_recordOffsetMs, value.RecordOffsetMs);
            writer.WriteNumber(PropName_threads, value.Threads);
            // Closing the object here pairs with WriteStartObject above. The writer needs them
            // balanced before the JSON is complete.
            writer.WriteEndObject();
        }
        /// <summary>
        /// Exposes the metadata for CvCalibrationProfile. The first read asks Options for the type
        /// info and stores it in _CvCalibrationProfile, and later reads return the stored instance
        /// without another lookup.
        /// </summary>
        public JsonTypeInfo<global::AlsaFen.Core.Persistence.CvCalibrationProfile> CvCalibrationProfile
        {
            get => _CvCalibrationProfile ??= (JsonTypeInfo<global::AlsaFen.Core.Persistence.CvCalibrationProfile>)Options.GetTypeInfo(typeof(global::AlsaFen.Core.Persistence.CvCalibrationProfile));
        }
        /// <summary>
        /// Builds the JsonTypeInfo for CvCalibrationProfile. If the options carry a custom
        /// converter registered at runtime for this type, TryGetTypeInfoForRuntimeCustomConverter
        /// returns type info built from that converter, and none of the object metadata below is
        /// created.
        /// </summary>
        private JsonTypeInfo<global::AlsaFen.Core.Persistence.CvCalibrationProfile> Create_CvCalibrationProfile(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::AlsaFen.Core.Persistence.CvCalibrationProfile>(options, out JsonTypeInfo<global::AlsaFen.Core.Persistence.CvCalibrationProfile> jsonTypeInfo))
            {
                // Instances are made with the parameterless constructor, and members are filled
                // through setters afterwards. ObjectWithParameterizedConstructorCreator and
                // ConstructorParameterMetadataInitializer are null because no constructor
                // parameters are bound.
                JsonObjectInfoValues<global::AlsaFen.Core.Persistence.CvCalibrationProfile> objectInfo = new()
                {
                    ObjectCreator = static () => new global::AlsaFen.Core.Persistence.CvCalibrationProfile(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => CvCalibrationProfilePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.CvCalibrationProfile).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = CvCalibrationProfileSerializeHandler
                };
                // CreateObjectInfo combines the constructor, the lazy property list and the direct
                // write handler into one type info tied to these options.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::AlsaFen.Core.Persistence.CvCalibrationProfile>(options, objectInfo);
                // A null NumberHandling leaves number handling to the options rather than fixing
                // it for this type.
                jsonTypeInfo.NumberHandling = null;
            }
            // Both branches, converter-based or object-based, are stamped with this context as
            // their resolver, so the result records where it came from.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Builds metadata for CvCalibrationProfile: four List&lt;float&gt; members, From, To,
        /// Volts and Hz, then the Measured DateTime. The order matches
        /// CvCalibrationProfileSerializeHandler.
        /// </summary>
        private static JsonPropertyInfo[] CvCalibrationProfilePropInit(JsonSerializerOptions options)
        {
            // Five slots, one per member; adding a member requires raising this count as well.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[5];
            // Each list member is read and written as a JSON array of numbers, using the options'
            // converter for List<float>, because Converter is null.
            JsonPropertyInfoValues<global::System.Collections.Generic.List<float>> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.CvCalibrationProfile),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.CvCalibrationProfile)obj).From,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.CvCalibrationProfile)obj).From = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "From",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.CvCalibrationProfile).GetProperty("From", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public, null, typeof(global::System.Collections.Generic.List<float>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            // The lists are marked non-nullable both ways, so when the options enforce nullable
            // annotations, a JSON null for From is refused on read and a null list is refused on
            // write.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            JsonPropertyInfoValues<global::System.Collections.Generic.List<float>> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.CvCalibrationProfile),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.CvCalibrationProfile)obj).To,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.CvCalibrationProfile)obj).To = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "To",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.CvCalibrationProfile).GetProperty("To", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public, null, typeof(global::System.Collections.Generic.List<float>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            // To gets the same non-nullable treatment as From.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            JsonPropertyInfoValues<global::System.Collections.Generic.List<float>> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.CvCalibrationProfile),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.CvCalibrationProfile)obj).Volts,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.CvCalibrationProfile)obj).Volts = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Volts",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.CvCalibrationProfile).GetProperty("Volts", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public, null, typeof(global::System.Collections.Generic.List<float>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            // Volts gets the same non-nullable treatment as From.
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            JsonPropertyInfoValues<global::System.Collections.Generic.List<float>> info3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.CvCalibrationProfile),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.CvCalibrationProfile)obj).Hz,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.CvCalibrationProfile)obj).Hz = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Hz",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.CvCalibrationProfile).GetProperty("Hz", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public, null, typeof(global::System.Collections.Generic.List<float>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            // Hz gets the same non-nullable treatment as From.
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;
            // Measured is a DateTime value type, so unlike the lists it needs no nullability flags
            // and is read from a JSON string.
            JsonPropertyInfoValues<global::System.DateTime> info4 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.CvCalibrationProfile),
                Converter = null,
                Getter = static obj => ((global::AlsaFen.Core.Persistence.CvCalibrationProfile)obj).Measured,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.CvCalibrationProfile)obj).Measured = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Measured",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.CvCalibrationProfile).GetProperty("Measured", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public, null, typeof(global::System.DateTime), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Filling index 4 completes the five-slot array; the method then hands the finished
            // list back to the object metadata.
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);
            return properties;
        }
        /// <summary>
        /// Writes a CvCalibrationProfile directly: a null instance becomes JSON null. Otherwise the
        /// object holds the four lists as arrays, then Measured as a string. Each list is handed to
        /// ListSingleSerializeHandler, which writes the array value for it.
        /// </summary>
        private void CvCalibrationProfileSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::AlsaFen.Core.Persistence.CvCalibrationProfile? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            // The property name must be written before ListSingleSerializeHandler writes the
            // value, because inside an object the writer needs a name before each value.
            writer.WritePropertyName(PropName_from);
            ListSingleSerializeHandler(writer, value.From);
            // The same name-then-array pairing is repeated for To, Volts and Hz, in the order the
            // metadata lists them.
            writer.WritePropertyName(PropName_to);
            ListSingleSerializeHandler(writer, value.To);
            writer.WritePropertyName(PropName_volts);
            ListSingleSerializeHandler(writer, value.Volts);
            writer.WritePropertyName(PropName_hz);
            ListSingleSerializeHandler(writer, value.Hz);
            // The DateTime is written as ISO 8601 text. Its Kind decides the suffix: Utc adds Z,
            // Local adds the machine's offset, and Unspecified adds none. A Local value read on
            // another machine can therefore carry a different offset.
            writer.WriteString(PropName_measured, value.Measured);
            // Closing the object here balances WriteStartObject; the four lists were each written
            // as complete arrays before it.
            writer.WriteEndObject();
        }
        /// <summary>
        /// Exposes the metadata for ExternalControlPreferences with the same lazy lookup as
        /// CvCalibrationProfile. The first read fetches the type info from Options and caches it in
        /// _ExternalControlPreferences for later reads.
        /// </summary>
        public JsonTypeInfo<global::AlsaFen.Core.Persistence.ExternalControlPreferences> ExternalControlPreferences
        {
            get => _ExternalControlPreferences ??= (JsonTypeInfo<global::AlsaFen.Core.Persistence.ExternalControlPreferences>)Options.GetTypeInfo(typeof(global::AlsaFen.Core.Persistence.ExternalControlPreferences));
        }
    }
}
