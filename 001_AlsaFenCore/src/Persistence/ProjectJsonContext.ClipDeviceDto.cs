/*
 * Writes a clip DTO as a JSON object through a Utf8JsonWriter and supplies cached serialization
 * metadata for DeviceDto. The clip handler emits each property in a fixed order and hands lists,
 * the pattern and nullable values to sibling handlers or type-info fields on the same context. The
 * DeviceDto property builds its metadata on first read from the context's Options and stores it in
 * _DeviceDto. Create_DeviceDto uses a runtime custom converter when the options provide one, and
 * otherwise describes a parameterless-constructed object whose fast-path writer is
 * DeviceDtoSerializeHandler.
 */
#nullable disable

using System;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using AlsaFen.Engine;

namespace AlsaFen.Core.Persistence
{
    internal sealed partial class ProjectJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Every property is written on every call, even when its value is null or default, so the
        /// output always carries the full set of keys; the order of these calls is the order of
        /// keys in the JSON.
        /// </summary>
        private void ClipDtoSerializeHandler(Utf8JsonWriter writer, global::AlsaFen.Core.Persistence.ClipDto value)
        {
            // A null clip becomes a JSON null rather than an empty object, so whatever reads this
            // must accept null in a clip slot.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();        
            writer.WriteBoolean(PropName_enabled, value.Enabled);
            writer.WriteNumber(PropName_id, value.Id);
            // WriteString with a null string value writes a JSON null, so a missing kind, name,
            // color or file still produces its key.
            writer.WriteString(PropName_kind, value.Kind);
            writer.WriteString(PropName_name, value.Name);
            writer.WriteNumber(PropName_start, value.Start);
            writer.WriteNumber(PropName_length, value.Length);
            writer.WriteString(PropName_color, value.Color);
            // Composite values need their key written first, and the delegated handler must then
            // write exactly one JSON value; a handler that wrote nothing or several values would
            // leave the object malformed.
            writer.WritePropertyName(PropName_notes);
            ListNoteDtoSerializeHandler(writer, value.Notes);
            writer.WritePropertyName(PropName_messages);
            ListMidiClipMessageSerializeHandler(writer, value.Messages);
            writer.WritePropertyName(PropName_pattern);
            PatternModelSerializeHandler(writer, value.Pattern);
            writer.WritePropertyName(PropName_grooveId);
            // Nullable numbers go through JsonSerializer with this context's nullable type info,
            // so a missing groove id is written as JSON null and a present one as a plain number.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.GrooveId, NullableUInt64);
            writer.WritePropertyName(PropName_envelopes);
            ListAutomationDtoSerializeHandler(writer, value.Envelopes);
            writer.WriteString(PropName_file, value.File);
            writer.WriteNumber(PropName_sourceStart, value.SourceStart);
            writer.WriteNumber(PropName_gainDb, value.GainDb);
            writer.WriteNumber(PropName_pitchSemitones, value.PitchSemitones);
            writer.WriteBoolean(PropName_repitch, value.Repitch);
            writer.WritePropertyName(PropName_pitchEnvelope);
            ListDoubleArraySerializeHandler(writer, value.PitchEnvelope);
            writer.WritePropertyName(PropName_pitchSourceEnvelope);
            ListDoubleArraySerializeHandler(writer, value.PitchSourceEnvelope);
            writer.WriteBoolean(PropName_pitchEnvelopeEnabled, value.PitchEnvelopeEnabled);
            writer.WriteNumber(PropName_repitchSourceSpanSeconds, value.RepitchSourceSpanSeconds);
            writer.WriteBoolean(PropName_stretch, value.Stretch);
            writer.WriteBoolean(PropName_formant, value.Formant);
            writer.WritePropertyName(PropName_gainEnvelope);
            ListDoubleArraySerializeHandler(writer, value.GainEnvelope);
            writer.WriteNumber(PropName_fadeIn, value.FadeIn);
            writer.WriteNumber(PropName_fadeOut, value.FadeOut);
            writer.WritePropertyName(PropName_fadeInShape);
            // Both fade shapes use the AudioFadeShape type info, so whether a shape appears as a
            // number or a name depends on that metadata, not on this method.
            System.Text.Json.JsonSerializer.Serialize(writer, value.FadeInShape, AudioFadeShape);
            writer.WritePropertyName(PropName_fadeOutShape);
            System.Text.Json.JsonSerializer.Serialize(writer, value.FadeOutShape, AudioFadeShape);
            writer.WriteNumber(PropName_fadeInCurve, value.FadeInCurve);
            writer.WriteNumber(PropName_fadeOutCurve, value.FadeOutCurve);
            writer.WriteBoolean(PropName_reverse, value.Reverse);
            writer.WriteBoolean(PropName_warp, value.Warp);
            writer.WritePropertyName(PropName_warpMarkers);
            ListWarpMarkerDtoSerializeHandler(writer, value.WarpMarkers);
            writer.WritePropertyName(PropName_warpMode);
            // The warp and beats settings are nullable, so each is written as either a value or an
            // explicit null.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.WarpMode, NullableInt32);
            writer.WritePropertyName(PropName_beatsPreserve);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.BeatsPreserve, NullableDouble);
            writer.WritePropertyName(PropName_beatsLoop);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.BeatsLoop, NullableInt32);
            writer.WritePropertyName(PropName_beatsEnvelope);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.BeatsEnvelope, NullableDouble);
            writer.WritePropertyName(PropName_sampleEdits);
            ListSampleEditDtoSerializeHandler(writer, value.SampleEdits);
            writer.WritePropertyName(PropName_hitpointSensitivity);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.HitpointSensitivity, NullableDouble);
            writer.WritePropertyName(PropName_hitpointGrid);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.HitpointGrid, NullableDouble);
            writer.WritePropertyName(PropName_hitpointsAdded);
            ListDoubleSerializeHandler(writer, value.HitpointsAdded);
            writer.WritePropertyName(PropName_hitpointsRemoved);
            ListDoubleSerializeHandler(writer, value.HitpointsRemoved);
            writer.WriteBoolean(PropName_variAudio, value.VariAudio);
            writer.WritePropertyName(PropName_variAudioSegments);
            ListVariAudioSegmentDtoSerializeHandler(writer, value.VariAudioSegments);
            // Closes the object opened at the start; every property above must sit between the two
            // calls.
            writer.WriteEndObject();
        }

        public JsonTypeInfo<global::AlsaFen.Core.Persistence.DeviceDto> DeviceDto
        {
            // The ??= caches the first result in _DeviceDto, so later reads return the same
            // metadata instance.
            get => _DeviceDto ??= (JsonTypeInfo<global::AlsaFen.Core.Persistence.DeviceDto>)Options.GetTypeInfo(typeof(global::AlsaFen.Core.Persistence.DeviceDto));
        }
        private JsonTypeInfo<global::AlsaFen.Core.Persistence.DeviceDto> Create_DeviceDto(JsonSerializerOptions options)
        {
            // When the options carry a converter for DeviceDto, that converter's metadata is
            // returned and the object description below is never built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::AlsaFen.Core.Persistence.DeviceDto>(options, out JsonTypeInfo<global::AlsaFen.Core.Persistence.DeviceDto> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::AlsaFen.Core.Persistence.DeviceDto> objectInfo = new()
                {
                    ObjectCreator = () => new global::AlsaFen.Core.Persistence.DeviceDto(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => DeviceDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::AlsaFen.Core.Persistence.DeviceDto).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = DeviceDtoSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::AlsaFen.Core.Persistence.DeviceDto>(options, objectInfo);
                // A null NumberHandling adds no type-level number rule, so numbers follow the
                // general options.
                jsonTypeInfo.NumberHandling = null;
            }
            // Set on both paths, so the returned metadata always names this context as the
            // resolver it came from.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
