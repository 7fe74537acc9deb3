#pragma warning disable CS8603 // Possible null reference return.
#pragma warning disable CS8604 // Possible null reference argument.
#nullable disable

using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Runtime.CompilerServices;

namespace AlsaFen.Core.Persistence
{
    internal sealed partial class ProjectJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private void ProjectDtoSerializeHandler(Utf8JsonWriter writer, global::AlsaFen.Core.Persistence.ProjectDto value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WriteString(PropName_format, value.Format);
            writer.WriteNumber(PropName_version, value.Version);
            writer.WritePropertyName(PropName_song);
            SongDtoSerializeHandler(writer, value.Song);
            writer.WritePropertyName(PropName_tempoMap);
            TempoMapModelSerializeHandler(writer, value.TempoMap);
            writer.WritePropertyName(PropName_transport);
            TransportDtoSerializeHandler(writer, value.Transport);
            writer.WritePropertyName(PropName_tracks);
            ListTrackDtoSerializeHandler(writer, value.Tracks);
            writer.WritePropertyName(PropName_scenes);
            ListSceneDtoSerializeHandler(writer, value.Scenes);
            writer.WriteNumber(PropName_nextSceneId, value.NextSceneId);
            writer.WritePropertyName(PropName_launchQuantization);
            JsonSerializer.Serialize(writer, value.LaunchQuantization, NullableDouble);
            writer.WriteString(PropName_sceneTransition, value.SceneTransition);
            writer.WritePropertyName(PropName_sceneTransitionBars);
            JsonSerializer.Serialize(writer, value.SceneTransitionBars, NullableDouble);
            writer.WriteNumber(PropName_rootNote, value.RootNote);
            writer.WriteString(PropName_scale, value.Scale);
            writer.WriteBoolean(PropName_scaleMode, value.ScaleMode);
            writer.WritePropertyName(PropName_tuning);
            TuningDtoSerializeHandler(writer, value.Tuning);
            writer.WritePropertyName(PropName_chords);
            ListChordDtoSerializeHandler(writer, value.Chords);
            writer.WriteNumber(PropName_nextChordId, value.NextChordId);
            writer.WritePropertyName(PropName_master);
            MasterDtoSerializeHandler(writer, value.Master);
            writer.WriteNumber(PropName_nextTrackId, value.NextTrackId);
            writer.WriteNumber(PropName_nextClipId, value.NextClipId);
            writer.WritePropertyName(PropName_midiMappings);
            ListMidiMappingDtoSerializeHandler(writer, value.MidiMappings);
            writer.WritePropertyName(PropName_modulations);
            ListModulationDtoSerializeHandler(writer, value.Modulations);
            writer.WritePropertyName(PropName_markers);
            ListArrangementMarkerSerializeHandler(writer, value.Markers);
            writer.WritePropertyName(PropName_arrangerChain);
            ListArrangerEntrySerializeHandler(writer, value.ArrangerChain);
            writer.WriteNumber(PropName_nextMarkerId, value.NextMarkerId);
            writer.WritePropertyName(PropName_annotations);
            ListAnnotationDtoSerializeHandler(writer, value.Annotations);
            writer.WriteNumber(PropName_nextAnnotationId, value.NextAnnotationId);
            writer.WritePropertyName(PropName_finishLine);
            FinishLineDtoSerializeHandler(writer, value.FinishLine);
            writer.WritePropertyName(PropName_renderQueue);
            ListRenderJobDtoSerializeHandler(writer, value.RenderQueue);
            writer.WritePropertyName(PropName_grooves);
            ListGrooveDtoSerializeHandler(writer, value.Grooves);
            writer.WriteNumber(PropName_grooveAmount, value.GrooveAmount);
            writer.WriteNumber(PropName_nextGrooveId, value.NextGrooveId);
            writer.WriteString(PropName_mixTemplate, value.MixTemplate);
            writer.WritePropertyName(PropName_exportTail);
            JsonSerializer.Serialize(writer, value.ExportTail, NullableDouble);
            writer.WritePropertyName(PropName_mixNotes);
            DictionaryStringStringSerializeHandler(writer, value.MixNotes);
            writer.WritePropertyName(PropName_mixTilt);
            DictionaryStringDoubleSerializeHandler(writer, value.MixTilt);
            writer.WritePropertyName(PropName_mixShowFrom);
            JsonSerializer.Serialize(writer, value.MixShowFrom, NullableDouble);
            writer.WritePropertyName(PropName_mixGoal);
            JsonSerializer.Serialize(writer, value.MixGoal, NullableInt32);
            writer.WritePropertyName(PropName_mixSpaceSelections);
            DictionaryStringListUInt64SerializeHandler(writer, value.MixSpaceSelections);
            writer.WritePropertyName(PropName_mixTemplateCopy);
            AutoMixUserTemplateSerializeHandler(writer, value.MixTemplateCopy);
            writer.WritePropertyName(PropName_mixSpaceScenes);
            ListMixSpaceSceneDtoSerializeHandler(writer, value.MixSpaceScenes);
            writer.WriteEndObject();
        }

        public JsonTypeInfo<global::AlsaFen.Core.Persistence.RenderJobDto> RenderJobDto
            => _RenderJobDto ?? (_RenderJobDto = (JsonTypeInfo<global::AlsaFen.Core.Persistence.RenderJobDto>)Options.GetTypeInfo(typeof(global::AlsaFen.Core.Persistence.RenderJobDto)));

        private JsonTypeInfo<global::AlsaFen.Core.Persistence.RenderJobDto> Create_RenderJobDto(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::AlsaFen.Core.Persistence.RenderJobDto>(options, out var jsonTypeInfo))
            {
                JsonObjectInfoValues<global::AlsaFen.Core.Persistence.RenderJobDto> objectInfo = new JsonObjectInfoValues<global::AlsaFen.Core.Persistence.RenderJobDto>
                {
                    ObjectCreator = static () => new global::AlsaFen.Core.Persistence.RenderJobDto(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => RenderJobDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.RenderJobDto).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = RenderJobDtoSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS8603 // Possible null reference return.
#pragma warning restore CS8604 // Possible null reference argument.
