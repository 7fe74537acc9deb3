#pragma warning disable 618, 649, 169, 219, 162
#nullable enable
namespace AlsaFen.Core.Persistence;

internal sealed partial class ProjectJsonContext
    : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Gets the source-generated <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for <see cref="global::AlsaFen.Core.Persistence.RenderJobDto"/>.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.RenderJobDto> RenderJobDto { get; }

    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] RenderJobDtoPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[21];

        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::AlsaFen.Core.Persistence.RenderJobDto),
            Converter = null,
            Getter = static obj => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).Name,
            Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).Name = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Name",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.RenderJobDto).GetProperty("Name", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;


        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::AlsaFen.Core.Persistence.RenderJobDto),
            Converter = null,
            Getter = static obj => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).Enabled,
            Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).Enabled = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Enabled",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.RenderJobDto).GetProperty("Enabled", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info1);


        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::AlsaFen.Core.Persistence.RenderJobDto),
            Converter = null,
            Getter = static obj => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).Master,
            Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).Master = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Master",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.RenderJobDto).GetProperty("Master", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info2);


        var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::AlsaFen.Core.Persistence.RenderJobDto),
            Converter = null,
            Getter = static obj => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).Stems,
            Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).Stems = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Stems",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.RenderJobDto).GetProperty("Stems", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info3);


        var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<ulong>?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::AlsaFen.Core.Persistence.RenderJobDto),
            Converter = null,
            Getter = static obj => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).StemTrackIds,
            Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).StemTrackIds = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "StemTrackIds",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.RenderJobDto).GetProperty("StemTrackIds", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.List<ulong>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<ulong>?>(options, info4);


        var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::AlsaFen.Core.Persistence.RenderJobDto),
            Converter = null,
            Getter = static obj => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).Tap,
            Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).Tap = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Tap",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.RenderJobDto).GetProperty("Tap", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info5);


        var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<ulong>?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::AlsaFen.Core.Persistence.RenderJobDto),
            Converter = null,
            Getter = static obj => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).Muted,
            Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).Muted = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Muted",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.RenderJobDto).GetProperty("Muted", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.List<ulong>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<ulong>?>(options, info6);


        var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.Dictionary<ulong, double>?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::AlsaFen.Core.Persistence.RenderJobDto),
            Converter = null,
            Getter = static obj => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).Gains,
            Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).Gains = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Gains",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.RenderJobDto).GetProperty("Gains", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.Dictionary<ulong, double>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.Dictionary<ulong, double>?>(options, info7);


        var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::AlsaFen.Core.Persistence.RenderJobDto),
            Converter = null,
            Getter = static obj => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).Range,
            Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).Range = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Range",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.RenderJobDto).GetProperty("Range", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info8);


        var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::AlsaFen.Core.Persistence.RenderJobDto),
            Converter = null,
            Getter = static obj => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).Start,
            Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).Start = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Start",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.RenderJobDto).GetProperty("Start", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, binder: null, typeof(double), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info9);


        var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::AlsaFen.Core.Persistence.RenderJobDto),
            Converter = null,
            Getter = static obj => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).End,
            Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).End = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "End",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.RenderJobDto).GetProperty("End", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, binder: null, typeof(double), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info10);


        var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<ulong>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::AlsaFen.Core.Persistence.RenderJobDto),
            Converter = null,
            Getter = static obj => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).SectionId,
            Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).SectionId = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "SectionId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.RenderJobDto).GetProperty("SectionId", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, binder: null, typeof(ulong), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<ulong>(options, info11);


        var info12 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::AlsaFen.Core.Persistence.RenderJobDto),
            Converter = null,
            Getter = static obj => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).Format,
            Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).Format = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Format",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.RenderJobDto).GetProperty("Format", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info12);


        var info13 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::AlsaFen.Core.Persistence.RenderJobDto),
            Converter = null,
            Getter = static obj => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).Encoding,
            Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).Encoding = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Encoding",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.RenderJobDto).GetProperty("Encoding", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[13] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info13);


        var info14 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<uint>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::AlsaFen.Core.Persistence.RenderJobDto),
            Converter = null,
            Getter = static obj => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).SampleRate,
            Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).SampleRate = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "SampleRate",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.RenderJobDto).GetProperty("SampleRate", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, binder: null, typeof(uint), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[14] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<uint>(options, info14);


        var info15 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::AlsaFen.Core.Persistence.RenderJobDto),
            Converter = null,
            Getter = static obj => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).TailSeconds,
            Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).TailSeconds = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "TailSeconds",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.RenderJobDto).GetProperty("TailSeconds", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, binder: null, typeof(double), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[15] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info15);


        var info16 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::AlsaFen.Core.Persistence.RenderJobDto),
            Converter = null,
            Getter = static obj => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).Dither,
            Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).Dither = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Dither",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.RenderJobDto).GetProperty("Dither", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[16] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info16);


        var info17 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::AlsaFen.Core.Persistence.RenderJobDto),
            Converter = null,
            Getter = static obj => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).Realtime,
            Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).Realtime = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Realtime",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.RenderJobDto).GetProperty("Realtime", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[17] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info17);


        var info18 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::AlsaFen.Core.Persistence.RenderJobDto),
            Converter = null,
            Getter = static obj => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).Normalize,
            Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).Normalize = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Normalize",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.RenderJobDto).GetProperty("Normalize", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[18] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info18);


        var info19 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::AlsaFen.Core.Persistence.RenderJobDto),
            Converter = null,
            Getter = static obj => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).Target,
            Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).Target = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Target",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.RenderJobDto).GetProperty("Target", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, binder: null, typeof(double), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[19] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info19);


        var info20 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::AlsaFen.Core.Persistence.RenderJobDto),
            Converter = null,
            Getter = static obj => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).Ceiling,
            Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.RenderJobDto)obj).Ceiling = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Ceiling",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.RenderJobDto).GetProperty("Ceiling", global::System.Reflection.BindingFlags.Public|global::System.Reflection.BindingFlags.NonPublic|global::System.Reflection.BindingFlags.Instance, binder: null, typeof(double), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[20] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info20);

        return properties;
    }
}
