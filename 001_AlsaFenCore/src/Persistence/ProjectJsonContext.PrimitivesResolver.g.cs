#nullable disable annotations
#nullable enable warnings

namespace AlsaFen.Core.Persistence
{
    using global::AlsaFen.Core.Model;
    using global::System;
    using global::System.Collections.Immutable;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(WriteIndented = true, PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, NumberHandling = global::System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::AlsaFen.Core.Persistence.ProjectDto))]
    internal sealed partial class ProjectJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> _Int64;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> _String;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<uint> _UInt32;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<uint>> _NullableUInt32;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ulong> _UInt64;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<ulong>> _NullableUInt64;

#pragma warning disable CS0169, IDE0051, IDE0250 // unused members
        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<int>> Create_NullableInt32(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<int?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<int>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<int?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> Int64
        {
            [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
            get => _Int64 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Int64>)Options.GetTypeInfo(typeof(global::System.Int64));
        }

        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> Create_Int64(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Int64>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Int64> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Int64>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int64Converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> String
        {
            [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
            get => _String ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.String>)Options.GetTypeInfo(typeof(global::System.String));
        }

        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> Create_String(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.String>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.String> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.String>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.StringConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<uint> UInt32
        {
            [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
            get => _UInt32 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.UInt32>)Options.GetTypeInfo(typeof(global::System.UInt32));
        }

        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.UInt32> Create_UInt32(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.UInt32>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.UInt32> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.UInt32>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.UInt32Converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<uint>> NullableUInt32
        {
            [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
            get => _NullableUInt32 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.UInt32?>)Options.GetTypeInfo(typeof(global::System.Nullable<global::System.UInt32>));
        }

        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<uint>> Create_NullableUInt32(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Nullable<uint>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<uint>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<uint>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Nullable<uint>>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.UInt64> UInt64
        {
            [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
            get => _UInt64 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.UInt64>)Options.GetTypeInfo(typeof(global::System.UInt64));
        }

        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.UInt64> Create_UInt64(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.UInt64>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.UInt64> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.UInt64>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.UInt64Converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<ulong>> NullableUInt64
        {
            [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
            get => _NullableUInt64 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.UInt64?>)Options.GetTypeInfo(typeof(global::System.Nullable<global::System.UInt64>));
        }

        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<ulong>> Create_NullableUInt64(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Nullable<ulong>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<ulong>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<ulong>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Nullable<ulong>>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

#pragma warning restore CS0169, IDE0051, IDE0250

        [System.Runtime.CompilerServices.CompilerGenerated]
        protected override global::System.Text.Json.JsonSerializerOptions GeneratedSerializerOptions { get; } = s_defaultOptions;

        /// <summary>
        /// The default <see cref="JsonSerializerContext"/> associated with a default <see cref="JsonSerializerOptions"/> instance.
        /// </summary>
        [System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
        public ProjectJsonContext() : base(null)
        {
        }

        /// <summary>
        /// An instance of <see cref="JsonSerializerContext"/> configured using the provided <paramref name="options"/>.
        /// </summary>
        [System.Runtime.CompilerServices.CompilerGenerated]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
        public ProjectJsonContext(global::System.Text.Json.JsonSerializerOptions options) : base(options)
        {
        }

        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("Trimming", "IL2026:RequiresUnreferencedCode",
            Justification = "The JsonSerializerOptions instance is checked for explicitly registered converters for the type.")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("AotAnalysis", "IL3050:RequiresDynamicCode",
            Justification = "The JsonSerializerOptions instance is checked for explicitly registered converters for the type.")]
        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(JsonSerializerOptions options, out JsonTypeInfo<TJsonMetadataType>? jsonTypeInfo)
        {
            global::System.Text.Json.Serialization.JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            if (converter != null)
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
                return true;
            }

            jsonTypeInfo = null;
            return false;
        }

        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("AotAnalysis", "IL3050")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("Trimming", "IL2026")]
        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
        private static global::System.Text.Json.Serialization.JsonConverter? GetRuntimeConverterForType(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            for (int i = 0; i < options.Converters.Count; i++)
            {
                global::System.Text.Json.Serialization.JsonConverter? converter = options.Converters[i];
                if (converter != null && converter.CanConvert(type))
                {
                    return ExpandConverter(type, converter, options, validateCanConvert: false);
                }
            }

            return null;
        }

        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("AotAnalysis", "IL3050")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("Trimming", "IL2026")]
        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
        private static global::System.Text.Json.Serialization.JsonConverter ExpandConverter(global::System.Type type, global::System.Text.Json.Serialization.JsonConverter converter, global::System.Text.Json.JsonSerializerOptions options, bool validateCanConvert = true)
        {
            if (validateCanConvert && !converter.CanConvert(type))
            {
                throw new global::System.InvalidOperationException(global::System.String.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
            }

            if (converter is global::System.Text.Json.Serialization.JsonConverterFactory factory)
            {
                converter = factory.CreateConverter(type, options);
                if (converter is null or global::System.Text.Json.Serialization.JsonConverterFactory)
                {
                    throw new global::System.InvalidOperationException(global::System.String.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
                }
            }

            return converter;
        }

        /// <inheritdoc/>
        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
        public override global::System.Text.Json.Serialization.Metadata.JsonTypeInfo GetTypeInfo(global::System.Type type)
        {
            Options.TryGetTypeInfo(type, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? typeInfo);
            return typeInfo!;
        }

        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver.GetTypeInfo(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            if (type == typeof(global::System.Boolean))
            {
                return Create_Boolean(options);
            }

            if (type == typeof(global::System.Nullable<global::System.Boolean>))
            {
                return Create_NullableBoolean(options);
            }

            if (type == typeof(global::System.Byte[]))
            {
                return Create_ByteArray(options);
            }

            if (type == typeof(global::System.Double))
            {
                return Create_Double(options);
            }

            if (type == typeof(global::System.Nullable<global::System.Double>))
            {
                return Create_NullableDouble(options);
            }

            if (type == typeof(global::System.Double[]))
            {
                return Create_DoubleArray(options);
            }

            if (type == typeof(global::AlsaFen.Core.AutoMix.AutoMixUserTemplate))
            {
                return Create_AutoMixUserTemplate(options);
            }

            if (type == typeof(global::AlsaFen.Core.Persistence.DjDeckSettings))
            {
                return Create_DjDeckSettings(options);
            }

            if (type == typeof(global::AlsaFen.Core.Persistence.DjFxType))
            {
                return Create_DjFxType(options);
            }

            if (type == typeof(global::AlsaFen.Core.Persistence.DjSettings))
            {
                return Create_DjSettings(options);
            }

            if (type == typeof(global::AlsaFen.Core.Persistence.DjTempoMarker))
            {
                return Create_DjTempoMarker(options);
            }

            if (type == typeof(global::AlsaFen.Core.Model.ArrangementMarker))
            {
                return Create_ArrangementMarker(options);
            }

            if (type == typeof(global::AlsaFen.Core.Model.ArrangerEntry))
            {
                return Create_ArrangerEntry(options);
            }

            if (type == typeof(global::AlsaFen.Core.Model.DeviceRackModel))
            {
                return Create_DeviceRackModel(options);
            }

            if (type == typeof(global::AlsaFen.Core.Model.InstrumentModel))
            {
                return Create_InstrumentModel(options);
            }

            if (type == typeof(global::AlsaFen.Core.Model.MidiClipMessage))
            {
                return Create_MidiClipMessage(options);
            }

            if (type == typeof(global::AlsaFen.Core.Model.MidiZoneModel))
            {
                return Create_MidiZoneModel(options);
            }

            if (type == typeof(global::AlsaFen.Core.Model.MixSpaceScenePlace))
            {
                return Create_MixSpaceScenePlace(options);
            }

            if (type == typeof(global::AlsaFen.Core.Model.PatternDirection))
            {
                return Create_PatternDirection(options);
            }

            if (type == typeof(global::AlsaFen.Core.Model.PatternModel))
            {
                return Create_PatternModel(options);
            }

            if (type == typeof(global::AlsaFen.Core.Model.PatternRow))
            {
                return Create_PatternRow(options);
            }

            if (type == typeof(global::AlsaFen.Core.Model.RackChainModel))
            {
                return Create_RackChainModel(options);
            }

            if (type == typeof(global::AlsaFen.Core.Model.TempoMapModel))
            {
                return Create_TempoMapModel(options);
            }

            if (type == typeof(global::AlsaFen.Core.Model.TempoMapPoint))
            {
                return Create_TempoMapPoint(options);
            }

            if (type == typeof(global::AlsaFen.Core.Model.TempoShape))
            {
                return Create_TempoShape(options);
            }

            if (type == typeof(global::AlsaFen.Core.Model.TransitionReview))
            {
                return Create_TransitionReview(options);
            }

            if (type == typeof(global::AlsaFen.Core.Persistence.AnnotationDto))
            {
                return Create_AnnotationDto(options);
            }

            if (type == typeof(global::AlsaFen.Core.Persistence.AnnotationFixDto))
            {
                return Create_AnnotationFixDto(options);
            }

            if (type == typeof(global::AlsaFen.Core.Persistence.AutomationDto))
            {
                return Create_AutomationDto(options);
            }

            if (type == typeof(global::AlsaFen.Core.Persistence.ChannelDto))
            {
                return Create_ChannelDto(options);
            }

            if (type == typeof(global::AlsaFen.Core.Persistence.ChordDto))
            {
                return Create_ChordDto(options);
            }

            if (type == typeof(global::AlsaFen.Core.Persistence.ClipDto))
            {
                return Create_ClipDto(options);
            }

            if (type == typeof(global::AlsaFen.Core.Persistence.DeviceDto))
            {
                return Create_DeviceDto(options);
            }

            if (type == typeof(global::AlsaFen.Core.Persistence.FinishLineDto))
            {
                return Create_FinishLineDto(options);
            }

            if (type == typeof(global::AlsaFen.Core.Persistence.FinishMarkDto))
            {
                return Create_FinishMarkDto(options);
            }

            if (type == typeof(global::AlsaFen.Core.Persistence.FollowDto))
            {
                return Create_FollowDto(options);
            }

            if (type == typeof(global::AlsaFen.Core.Persistence.GrooveDto))
            {
                return Create_GrooveDto(options);
            }

            if (type == typeof(global::AlsaFen.Core.Persistence.InstrumentDto))
            {
                return Create_InstrumentDto(options);
            }

            if (type == typeof(global::AlsaFen.Core.Persistence.LoopDto))
            {
                return Create_LoopDto(options);
            }

            if (type == typeof(global::AlsaFen.Core.Persistence.MasterDto))
            {
                return Create_MasterDto(options);
            }

            if (type == typeof(global::AlsaFen.Core.Persistence.MidiMappingDto))
            {
                return Create_MidiMappingDto(options);
            }

            if (type == typeof(global::AlsaFen.Core.Persistence.MixSpaceSceneDto))
            {
                return Create_MixSpaceSceneDto(options);
            }

            if (type == typeof(global::AlsaFen.Core.Persistence.ModulationDto))
            {
                return Create_ModulationDto(options);
            }

            if (type == typeof(global::AlsaFen.Core.Persistence.NoteDto))
            {
                return Create_NoteDto(options);
            }

            if (type == typeof(global::AlsaFen.Core.Persistence.ProjectDto))
            {
                return Create_ProjectDto(options);
            }

            if (type == typeof(global::AlsaFen.Core.Persistence.RenderJobDto))
            {
                return Create_RenderJobDto(options);
            }

            if (type == typeof(global::AlsaFen.Core.Persistence.SampleEditDto))
            {
                return Create_SampleEditDto(options);
            }

            if (type == typeof(global::AlsaFen.Core.Persistence.SceneDto))
            {
                return Create_SceneDto(options);
            }

            if (type == typeof(global::AlsaFen.Core.Persistence.SessionClipDto))
            {
                return Create_SessionClipDto(options);
            }

            if (type == typeof(global::AlsaFen.Core.Persistence.SongDto))
            {
                return Create_SongDto(options);
            }

            if (type == typeof(global::AlsaFen.Core.Persistence.TakeLaneDto))
            {
                return Create_TakeLaneDto(options);
            }

            if (type == typeof(global::AlsaFen.Core.Persistence.TimeSignatureDto))
            {
                return Create_TimeSignatureDto(options);
            }

            if (type == typeof(global::AlsaFen.Core.Persistence.TrackAlternativeDto))
            {
                return Create_TrackAlternativeDto(options);
            }

            if (type == typeof(global::AlsaFen.Core.Persistence.TrackDto))
            {
                return Create_TrackDto(options);
            }

            if (type == typeof(global::AlsaFen.Core.Persistence.TransportDto))
            {
                return Create_TransportDto(options);
            }

            if (type == typeof(global::AlsaFen.Core.Persistence.TuningDto))
            {
                return Create_TuningDto(options);
            }

            if (type == typeof(global::AlsaFen.Core.Persistence.VariAudioSegmentDto))
            {
                return Create_VariAudioSegmentDto(options);
            }

            if (type == typeof(global::AlsaFen.Core.Persistence.WarpMarkerDto))
            {
                return Create_WarpMarkerDto(options);
            }

            if (type == typeof(global::AlsaFen.Core.Persistence.WorkTimeRecord))
            {
                return Create_WorkTimeRecord(options);
            }

            if (type == typeof(global::AlsaFen.Engine.AudioFadeShape))
            {
                return Create_AudioFadeShape(options);
            }

            if (type == typeof(global::System.Collections.Generic.Dictionary<global::System.Int32, global::System.String>))
            {
                return Create_DictionaryInt32String(options);
            }

            if (type == typeof(global::System.Collections.Generic.Dictionary<global::System.String, global::System.Double>))
            {
                return Create_DictionaryStringDouble(options);
            }

            if (type == typeof(global::System.Collections.Generic.Dictionary<global::System.String, global::System.Collections.Generic.List<global::System.UInt64>>))
            {
                return Create_DictionaryStringListUInt64(options);
            }

            if (type == typeof(global::System.Collections.Generic.Dictionary<global::System.String, global::System.String>))
            {
                return Create_DictionaryStringString(options);
            }

            if (type == typeof(global::System.Collections.Generic.Dictionary<global::System.UInt64, global::System.Double>))
            {
                return Create_DictionaryUInt64Double(options);
            }

            if (type == typeof(global::System.Collections.Generic.Dictionary<global::System.UInt64, global::AlsaFen.Core.Model.MixSpaceScenePlace>))
            {
                return Create_DictionaryUInt64MixSpaceScenePlace(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::System.Nullable<global::System.Double>>))
            {
                return Create_IReadOnlyListNullableDouble(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::AlsaFen.Core.Persistence.DjDeckSettings>))
            {
                return Create_IReadOnlyListDjDeckSettings(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::AlsaFen.Core.Persistence.DjTempoMarker>))
            {
                return Create_IReadOnlyListDjTempoMarker(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::System.Double[]>))
            {
                return Create_ListDoubleArray(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::System.Double>))
            {
                return Create_ListDouble(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::AlsaFen.Core.Model.ArrangementMarker>))
            {
                return Create_ListArrangementMarker(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::AlsaFen.Core.Model.ArrangerEntry>))
            {
                return Create_ListArrangerEntry(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::AlsaFen.Core.Model.DeviceRackModel>))
            {
                return Create_ListDeviceRackModel(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::AlsaFen.Core.Model.MidiClipMessage>))
            {
                return Create_ListMidiClipMessage(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::AlsaFen.Core.Persistence.AnnotationDto>))
            {
                return Create_ListAnnotationDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::AlsaFen.Core.Persistence.AutomationDto>))
            {
                return Create_ListAutomationDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::AlsaFen.Core.Persistence.ChordDto>))
            {
                return Create_ListChordDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::AlsaFen.Core.Persistence.ClipDto>))
            {
                return Create_ListClipDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::AlsaFen.Core.Persistence.DeviceDto>))
            {
                return Create_ListDeviceDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::AlsaFen.Core.Persistence.FinishMarkDto>))
            {
                return Create_ListFinishMarkDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::AlsaFen.Core.Persistence.GrooveDto>))
            {
                return Create_ListGrooveDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::AlsaFen.Core.Persistence.MidiMappingDto>))
            {
                return Create_ListMidiMappingDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::AlsaFen.Core.Persistence.MixSpaceSceneDto>))
            {
                return Create_ListMixSpaceSceneDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::AlsaFen.Core.Persistence.ModulationDto>))
            {
                return Create_ListModulationDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::AlsaFen.Core.Persistence.NoteDto>))
            {
                return Create_ListNoteDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::AlsaFen.Core.Persistence.RenderJobDto>))
            {
                return Create_ListRenderJobDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::AlsaFen.Core.Persistence.SampleEditDto>))
            {
                return Create_ListSampleEditDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::AlsaFen.Core.Persistence.SceneDto>))
            {
                return Create_ListSceneDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::AlsaFen.Core.Persistence.SessionClipDto>))
            {
                return Create_ListSessionClipDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::AlsaFen.Core.Persistence.TakeLaneDto>))
            {
                return Create_ListTakeLaneDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::AlsaFen.Core.Persistence.TrackAlternativeDto>))
            {
                return Create_ListTrackAlternativeDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::AlsaFen.Core.Persistence.TrackDto>))
            {
                return Create_ListTrackDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::AlsaFen.Core.Persistence.VariAudioSegmentDto>))
            {
                return Create_ListVariAudioSegmentDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::AlsaFen.Core.Persistence.WarpMarkerDto>))
            {
                return Create_ListWarpMarkerDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::System.String>))
            {
                return Create_ListString(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::System.UInt64>))
            {
                return Create_ListUInt64(options);
            }

            if (type == typeof(global::System.Collections.Immutable.ImmutableDictionary<global::System.Int32, global::System.String>))
            {
                return Create_ImmutableDictionaryInt32String(options);
            }

            if (type == typeof(global::System.Collections.Immutable.ImmutableDictionary<global::System.String, global::System.Double>))
            {
                return Create_ImmutableDictionaryStringDouble(options);
            }

            if (type == typeof(global::System.Collections.Immutable.ImmutableList<global::AlsaFen.Core.Model.PatternRow>))
            {
                return Create_ImmutableListPatternRow(options);
            }

            if (type == typeof(global::System.Collections.Immutable.ImmutableList<global::AlsaFen.Core.Model.RackChainModel>))
            {
                return Create_ImmutableListRackChainModel(options);
            }

            if (type == typeof(global::System.Collections.Immutable.ImmutableList<global::AlsaFen.Core.Model.TempoMapPoint>))
            {
                return Create_ImmutableListTempoMapPoint(options);
            }

            if (type == typeof(global::System.Collections.Immutable.ImmutableList<global::System.String>))
            {
                return Create_ImmutableListString(options);
            }

            if (type == typeof(global::System.Collections.Immutable.ImmutableList<global::System.UInt64>))
            {
                return Create_ImmutableListUInt64(options);
            }

            if (type == typeof(global::System.DateTimeOffset))
            {
                return Create_DateTimeOffset(options);
            }

            if (type == typeof(global::System.Int32))
            {
                return Create_Int32(options);
            }

            if (type == typeof(global::System.Nullable<global::System.Int32>))
            {
                return Create_NullableInt32(options);
            }

            if (type == typeof(global::System.Int64))
            {
                return Create_Int64(options);
            }

            if (type == typeof(global::System.String))
            {
                return Create_String(options);
            }

            if (type == typeof(global::System.UInt32))
            {
                return Create_UInt32(options);
            }

            if (type == typeof(global::System.Nullable<global::System.UInt32>))
            {
                return Create_NullableUInt32(options);
            }

            if (type == typeof(global::System.UInt64))
            {
                return Create_UInt64(options);
            }

            if (type == typeof(global::System.Nullable<global::System.UInt64>))
            {
                return Create_NullableUInt64(options);
            }

            return null;
        }
    }
}
