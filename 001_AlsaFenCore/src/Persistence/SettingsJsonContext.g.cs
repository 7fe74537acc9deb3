#nullable disable annotations
#nullable enable warnings

namespace AlsaFen.Core.Persistence
{
    using global::AlsaFen.Core.Persistence;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Text.Encodings.Web;
    using System.Text.Json;

    internal sealed partial class SettingsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private void AppSettingsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::AlsaFen.Core.Persistence.AppSettings? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WritePropertyName(PropName_audio);
            AudioPreferencesSerializeHandler(writer, value.Audio);
            writer.WritePropertyName(PropName_keyStep);
            KeyStepPreferencesSerializeHandler(writer, value.KeyStep);
            writer.WritePropertyName(PropName_recovery);
            RecoveryPreferencesSerializeHandler(writer, value.Recovery);
            writer.WritePropertyName(PropName_externalControl);
            ExternalControlPreferencesSerializeHandler(writer, value.ExternalControl);
            writer.WritePropertyName(PropName_remote);
            RemotePreferencesSerializeHandler(writer, value.Remote);
            writer.WritePropertyName(PropName_updates);
            UpdatePreferencesSerializeHandler(writer, value.Updates);
            writer.WritePropertyName(PropName_recentProjects);
            ListStringSerializeHandler(writer, value.RecentProjects);
            writer.WritePropertyName(PropName_mixTemplates);
            ListAutoMixUserTemplateSerializeHandler(writer, value.MixTemplates);
            writer.WritePropertyName(PropName_autoMixRoleChains);
            DictionaryStringListAutoMixSavedDeviceSerializeHandler(writer, value.AutoMixRoleChains);
            writer.WritePropertyName(PropName_autoMixReferences);
            ListStringSerializeHandler(writer, value.AutoMixReferences);
            writer.WritePropertyName(PropName_autoMixChoices);
            DictionaryStringInt32ArraySerializeHandler(writer, value.AutoMixChoices);
            writer.WriteBoolean(PropName_autoMixTourSeen, value.AutoMixTourSeen);
            writer.WritePropertyName(PropName_mixSpaceLayouts);
            DictionaryStringDictionaryStringListMixSpaceScenePlaceSerializeHandler(writer, value.MixSpaceLayouts);
            writer.WritePropertyName(PropName_disabledMidiInputs);
            ListStringSerializeHandler(writer, value.DisabledMidiInputs);
            writer.WriteNumber(PropName_detailPanelHeight, value.DetailPanelHeight);
            writer.WriteNumber(PropName_mixerPanelHeight, value.MixerPanelHeight);
            writer.WriteNumber(PropName_hybridWidth, value.HybridWidth);
            writer.WriteNumber(PropName_trackHeaderWidth, value.TrackHeaderWidth);
            writer.WriteNumber(PropName_browserPlacesWidth, value.BrowserPlacesWidth);
            writer.WriteNumber(PropName_expandedPanelHeight, value.ExpandedPanelHeight);
            writer.WritePropertyName(PropName_secondWindow);
            SecondWindowPreferencesSerializeHandler(writer, value.SecondWindow);
            writer.WritePropertyName(PropName_sliceShuffle);
            SliceShuffleOptionsSerializeHandler(writer, value.SliceShuffle);
            writer.WritePropertyName(PropName_stripSilence);
            StripSilenceOptionsSerializeHandler(writer, value.StripSilence);
            writer.WriteString(PropName_mixSpaceCamera, value.MixSpaceCamera);
            writer.WritePropertyName(PropName_magicWand);
            MagicWandPreferencesSerializeHandler(writer, value.MagicWand);
            writer.WritePropertyName(PropName_audioIo);
            DictionaryStringAudioIoConfigSerializeHandler(writer, value.AudioIo);
            writer.WritePropertyName(PropName_midiNames);
            DictionaryStringMidiPortNamesSerializeHandler(writer, value.MidiNames);
            writer.WritePropertyName(PropName_cvCalibrations);
            DictionaryStringDictionaryInt32CvCalibrationProfileSerializeHandler(writer, value.CvCalibrations);
            writer.WriteString(PropName_theme, value.Theme);
            writer.WriteString(PropName_language, value.Language);
            writer.WriteString(PropName_accentColor, value.AccentColor);
            writer.WritePropertyName(PropName_themeAccentColors);
            DictionaryStringStringSerializeHandler(writer, value.ThemeAccentColors);
            writer.WriteString(PropName_waveformColor, value.WaveformColor);
            writer.WriteString(PropName_smartTempoOnImport, value.SmartTempoOnImport);
            writer.WriteBoolean(PropName_autoNameTracks, value.AutoNameTracks);
            writer.WriteBoolean(PropName_ghostNotes, value.GhostNotes);
            writer.WriteString(PropName_ghostNotesSource, value.GhostNotesSource);
            writer.WriteNumber(PropName_interfaceScalePercent, value.InterfaceScalePercent);
            writer.WritePropertyName(PropName_pluginFolders);
            ListStringSerializeHandler(writer, value.PluginFolders);
            writer.WriteBoolean(PropName_showSelectedPluginsOnly, value.ShowSelectedPluginsOnly);
            writer.WritePropertyName(PropName_selectedPluginTypes);
            ListStringSerializeHandler(writer, value.SelectedPluginTypes);
            writer.WriteBoolean(PropName_showBrowser, value.ShowBrowser);
            writer.WriteBoolean(PropName_samplerZeroSnap, value.SamplerZeroSnap);
            writer.WriteBoolean(PropName_browserPluginPictures, value.BrowserPluginPictures);
            writer.WriteBoolean(PropName_browserPluginsByCategory, value.BrowserPluginsByCategory);
            writer.WriteBoolean(PropName_showStartScreen, value.ShowStartScreen);
            writer.WriteBoolean(PropName_openLastProjectAtStart, value.OpenLastProjectAtStart);
            writer.WritePropertyName(PropName_hiddenTrackControls);
            ListStringSerializeHandler(writer, value.HiddenTrackControls);
            writer.WriteBoolean(PropName_transportAtBottom, value.TransportAtBottom);
            writer.WriteBoolean(PropName_automationFollowsTouched, value.AutomationFollowsTouched);
            writer.WriteBoolean(PropName_parameterUsageEnabled, value.ParameterUsageEnabled);
            writer.WriteString(PropName_projectTabs, value.ProjectTabs);
            writer.WriteBoolean(PropName_showMasterZone, value.ShowMasterZone);
            writer.WriteBoolean(PropName_showDisabledTracks, value.ShowDisabledTracks);
            writer.WriteBoolean(PropName_showTrackCpu, value.ShowTrackCpu);
            writer.WriteString(PropName_deviceStyle, value.DeviceStyle);
            writer.WriteBoolean(PropName_djStackedWaves, value.DjStackedWaves);
            writer.WriteBoolean(PropName_djAutoGain, value.DjAutoGain);
            writer.WriteBoolean(PropName_isolateNewEffects, value.IsolateNewEffects);
            writer.WritePropertyName(PropName_trustedPlugins);
            ListStringSerializeHandler(writer, value.TrustedPlugins);
            writer.WriteBoolean(PropName_isolationSafeLatency, value.IsolationSafeLatency);
            writer.WriteBoolean(PropName_exclusiveSolo, value.ExclusiveSolo);
            writer.WriteBoolean(PropName_exclusiveArm, value.ExclusiveArm);
            writer.WriteNumber(PropName_newTrackVolumeDb, value.NewTrackVolumeDb);
            writer.WriteNumber(PropName_undoSteps, value.UndoSteps);
            writer.WriteString(PropName_playheadFollow, value.PlayheadFollow);
            writer.WriteString(PropName_preferredPluginFormat, value.PreferredPluginFormat);
            writer.WriteBoolean(PropName_autoOpenPluginEditors, value.AutoOpenPluginEditors);
            writer.WriteString(PropName_controllerTakeover, value.ControllerTakeover);
            writer.WritePropertyName(PropName_favoriteLfoPresets);
            ListStringSerializeHandler(writer, value.FavoriteLfoPresets);
            writer.WritePropertyName(PropName_favoriteGroups);
            ListFavoriteGroupSerializeHandler(writer, value.FavoriteGroups);
            writer.WritePropertyName(PropName_samplePlaces);
            ListStringSerializeHandler(writer, value.SamplePlaces);
            writer.WriteNumber(PropName_previewVolume, value.PreviewVolume);
            writer.WriteBoolean(PropName_autoPreview, value.AutoPreview);
            writer.WriteBoolean(PropName_previewLoop, value.PreviewLoop);
            writer.WritePropertyName(PropName_keyCommands);
            DictionaryStringStringSerializeHandler(writer, value.KeyCommands);
            writer.WritePropertyName(PropName_actionMacros);
            ListActionMacroDefinitionSerializeHandler(writer, value.ActionMacros);
            writer.WriteEndObject();
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.AudioIoConfig> AudioIoConfig
        {
            get => _AudioIoConfig ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.AudioIoConfig>)Options.GetTypeInfo(typeof(global::AlsaFen.Core.Persistence.AudioIoConfig));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.AudioIoConfig> Create_AudioIoConfig(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::AlsaFen.Core.Persistence.AudioIoConfig>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.AudioIoConfig> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::AlsaFen.Core.Persistence.AudioIoConfig> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::AlsaFen.Core.Persistence.AudioIoConfig>
                {
                    ObjectCreator = static () => new global::AlsaFen.Core.Persistence.AudioIoConfig(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => AudioIoConfigPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.AudioIoConfig).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = AudioIoConfigSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] AudioIoConfigPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var
            properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::AlsaFen.Core.Persistence.IoPair>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.AudioIoConfig),
                Converter = null,
                Getter = static (obj) => ((global::AlsaFen.Core.Persistence.AudioIoConfig)obj).Inputs,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.AudioIoConfig)obj).Inputs = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Inputs",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.AudioIoConfig).GetProperty("Inputs", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.List<global::AlsaFen.Core.Persistence.IoPair>), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::AlsaFen.Core.Persistence.IoPair>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.AudioIoConfig),
                Converter = null,
                Getter = static (obj) => ((global::AlsaFen.Core.Persistence.AudioIoConfig)obj).Outputs,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.AudioIoConfig)obj).Outputs = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Outputs",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.AudioIoConfig).GetProperty("Outputs", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.List<global::AlsaFen.Core.Persistence.IoPair>), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            return properties;
        }

        private void AudioIoConfigSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::AlsaFen.Core.Persistence.AudioIoConfig? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WritePropertyName(PropName_inputs);
            ListIoPairSerializeHandler(writer, value.Inputs);
            writer.WritePropertyName(PropName_outputs);
            ListIoPairSerializeHandler(writer, value.Outputs);
            writer.WriteEndObject();
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.AudioPreferences> AudioPreferences
        {
            get => _AudioPreferences ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.AudioPreferences>)Options.GetTypeInfo(typeof(global::AlsaFen.Core.Persistence.AudioPreferences));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.AudioPreferences> Create_AudioPreferences(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::AlsaFen.Core.Persistence.AudioPreferences>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.AudioPreferences> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::AlsaFen.Core.Persistence.AudioPreferences> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::AlsaFen.Core.Persistence.AudioPreferences>
                {
                    ObjectCreator = static () => new global::AlsaFen.Core.Persistence.AudioPreferences(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => AudioPreferencesPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.AudioPreferences).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = AudioPreferencesSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
