/*
 * Tells System.Text.Json how to read and write three model types: ArrangementMarker, ArrangerEntry
 * and DeviceRackModel. For each type it gives property metadata (name, CLR type, getter and how
 * setting is handled) and a list of constructor parameters, which the deserializer fills by
 * matching JSON property names. ArrangementMarker and ArrangerEntry also get a direct writer that
 * emits properties in a fixed order. Public accessors resolve a type's metadata lazily through
 * Options and cache it, while the Create_ methods build it, deferring first to any custom
 * converter found in the runtime options. ArrangerEntry and DeviceRackModel have a null
 * ObjectCreator, so they can only be built through their parameterized constructors.
 */
using System;
using System.CodeDom.Compiler;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Persistence;

/// <summary>
/// Source-generated JSON context for project persistence.
/// </summary>
internal sealed partial class ProjectJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
    /// <summary>
    /// Builds the property table for ArrangementMarker, one JsonPropertyInfo per property, in the
    /// same order the serialize handler writes them. Setters here either throw or are null, so
    /// reading JSON relies on the constructor parameters in ArrangementMarkerCtorParamInit to
    /// populate the object.
    /// </summary>
    private static JsonPropertyInfo[] ArrangementMarkerPropInit(JsonSerializerOptions options)
    {
        // Eight slots, one each for Id, Name, Start, Length, End, IsSection, Review and
        // EnergyTarget; adding a property to the model means growing this array and adding a
        // matching block below.
        var properties = new JsonPropertyInfo[8];
        // Each values block supplies a static getter and a setter that throws
        // InvalidOperationException, because the property is init-only. The
        // AttributeProviderFactory looks the property up by reflection only when its custom
        // attributes are requested.
        var info0 = new JsonPropertyInfoValues<ulong>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ArrangementMarker),
            Converter = null,
            Getter = static obj => ((ArrangementMarker)obj).Id,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Id",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ArrangementMarker).GetProperty("Id", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(ulong), [], null)
        };
        // CreatePropertyInfo binds the description to these options, so naming policy and similar
        // settings are applied to this property.
        properties[0] = JsonMetadataServices.CreatePropertyInfo<ulong>(options, info0);
        var info1 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ArrangementMarker),
            Converter = null,
            Getter = static obj => ((ArrangementMarker)obj).Name,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Name",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ArrangementMarker).GetProperty("Name", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), [], null)
        };
        properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
        // Marks Name as non-nullable in both directions, so a null Name is rejected only when the
        // options enforce nullable annotations; otherwise these flags have no effect.
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;
        var info2 = new JsonPropertyInfoValues<double>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ArrangementMarker),
            Converter = null,
            Getter = static obj => ((ArrangementMarker)obj).Start,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Start",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ArrangementMarker).GetProperty("Start", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(double), [], null)
        };
        properties[2] = JsonMetadataServices.CreatePropertyInfo<double>(options, info2);
        var info3 = new JsonPropertyInfoValues<double>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ArrangementMarker),
            Converter = null,
            Getter = static obj => ((ArrangementMarker)obj).Length,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Length",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ArrangementMarker).GetProperty("Length", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(double), [], null)
        };
        properties[3] = JsonMetadataServices.CreatePropertyInfo<double>(options, info3);
        // End has a null Setter and no matching constructor parameter, so it is written out but an
        // incoming End value has nowhere to be stored on read.
        var info4 = new JsonPropertyInfoValues<double>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ArrangementMarker),
            Converter = null,
            Getter = static obj => ((ArrangementMarker)obj).End,
            Setter = null,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "End",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ArrangementMarker).GetProperty("End", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(double), [], null)
        };
        properties[4] = JsonMetadataServices.CreatePropertyInfo<double>(options, info4);
        // IsSection, like End, has no setter and no constructor parameter, making it output-only
        // in the JSON.
        var info5 = new JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ArrangementMarker),
            Converter = null,
            Getter = static obj => ((ArrangementMarker)obj).IsSection,
            Setter = null,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "IsSection",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ArrangementMarker).GetProperty("IsSection", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(bool), [], null)
        };
        properties[5] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info5);
        // Review is a nested object; with Converter null, its reading and writing go through the
        // TransitionReview type's own metadata.
        var info6 = new JsonPropertyInfoValues<TransitionReview>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ArrangementMarker),
            Converter = null,
            Getter = static obj => ((ArrangementMarker)obj).Review,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Review",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ArrangementMarker).GetProperty("Review", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(TransitionReview), [], null)
        };
        properties[6] = JsonMetadataServices.CreatePropertyInfo<TransitionReview>(options, info6);
        // EnergyTarget is the only nullable value here; a missing target is represented by a null
        // double?.
        var info7 = new JsonPropertyInfoValues<double?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ArrangementMarker),
            Converter = null,
            Getter = static obj => ((ArrangementMarker)obj).EnergyTarget,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "EnergyTarget",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ArrangementMarker).GetProperty("EnergyTarget", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(double?), [], null)
        };
        // Slot 7 completes the table; the final order is what the resolver sees when matching
        // names.
        properties[7] = JsonMetadataServices.CreatePropertyInfo<double?>(options, info7);
        return properties;
    }

    /// <summary>
    /// Writes an ArrangementMarker straight to the writer without consulting the property table, so
    /// its property order and names must be kept in step with ArrangementMarkerPropInit by hand.
    /// </summary>
    private void ArrangementMarkerSerializeHandler(Utf8JsonWriter writer, ArrangementMarker? value)
    {
        // Casting to object makes this a pure reference check that no == operator declared on the
        // model type can change.
        if ((object?)value == null)
        {
            // A null marker becomes a JSON null literal rather than an empty object.
            writer.WriteNullValue();
            return;
        }
        // Fields are written in declaration order, for example
        // {"Id":3,"Name":"Intro","Start":0,"Length":16,"End":16,"IsSection":true,...}, with names
        // taken from the PropName_ values.
        writer.WriteStartObject();
        writer.WriteNumber(PropName_id, value.Id);
        writer.WriteString(PropName_name, value.Name);
        writer.WriteNumber(PropName_start, value.Start);
        writer.WriteNumber(PropName_length, value.Length);
        // End and IsSection are written even though reading ignores them, so the output carries
        // values the reader will not restore.
        writer.WriteNumber(PropName_end, value.End);
        writer.WriteBoolean(PropName_isSection, value.IsSection);
        // The property name has to be written before handing the value to JsonSerializer, because
        // the nested call only writes a value.
        writer.WritePropertyName(PropName_review);
        // Delegates to the TransitionReview metadata so its converter or handler writes the nested
        // object, including null if Review is null.
        JsonSerializer.Serialize(writer, value.Review, TransitionReview);
        writer.WritePropertyName(PropName_energyTarget);
        // The NullableDouble metadata writes either a number or null, for example
        // "EnergyTarget":null when no target is set.
        JsonSerializer.Serialize(writer, value.EnergyTarget, NullableDouble);
        writer.WriteEndObject();
    }
    /// <summary>
    /// Lists the constructor inputs the deserializer collects before creating an ArrangementMarker;
    /// Position is the index into the args array the creator receives.
    /// </summary>
    private static JsonParameterInfoValues[] ArrangementMarkerCtorParamInit() => new JsonParameterInfoValues[]
    {
        new JsonParameterInfoValues
        {
            // Id, Name and Start have no default, so each must be present in the JSON. Length
            // defaults to 0, so {"Id":1,"Name":"A","Start":4} yields Length 0.
            Name = "Id",
            ParameterType = typeof(ulong),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new JsonParameterInfoValues
        {
            Name = "Name",
            ParameterType = typeof(string),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new JsonParameterInfoValues
        {
            Name = "Start",
            ParameterType = typeof(double),
            Position = 2,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new JsonParameterInfoValues
        {
            Name = "Length",
            ParameterType = typeof(double),
            Position = 3,
            HasDefaultValue = true,
            DefaultValue = 0d,
            IsNullable = false
        },
        new JsonParameterInfoValues
        {
            Name = "Review",
            ParameterType = typeof(TransitionReview),
            Position = 4,
            IsNullable = false,
            IsMemberInitializer = true
        },
        new JsonParameterInfoValues
        {
            Name = "EnergyTarget",
            ParameterType = typeof(double?),
            Position = 5,
            IsNullable = true,
            IsMemberInitializer = true
        }
    };

    /// <summary>
    /// Resolves metadata through Options on first access and caches it in _ArrangerEntry; the cast
    /// succeeds because the request is for exactly the ArrangerEntry type.
    /// </summary>
    public JsonTypeInfo<ArrangerEntry> ArrangerEntry => _ArrangerEntry ??= (JsonTypeInfo<ArrangerEntry>)Options.GetTypeInfo(typeof(global::AlsaFen.Core.Model.ArrangerEntry));

    /// <summary>
    /// Builds ArrangerEntry metadata for the given options; it is reached through the resolver
    /// rather than called directly.
    /// </summary>
    private JsonTypeInfo<ArrangerEntry> Create_ArrangerEntry(JsonSerializerOptions options)
    {
        // If the runtime options carry a custom converter for ArrangerEntry, that converter's
        // metadata is used as-is and everything in this block is skipped.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::AlsaFen.Core.Model.ArrangerEntry>(options, out JsonTypeInfo<ArrangerEntry> jsonTypeInfo))
        {
            // With ObjectCreator null, creation goes through the two-argument constructor, where
            // args[0] is SectionId and args[1] is Repeats, in the order set by
            // ArrangerEntryCtorParamInit.
            var objectInfo = new JsonObjectInfoValues<ArrangerEntry>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::AlsaFen.Core.Model.ArrangerEntry(
                    (ulong)args[0],
                    (int)args[1]),
                PropertyMetadataInitializer = _ => ArrangerEntryPropInit(options),
                ConstructorParameterMetadataInitializer = ArrangerEntryCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(ArrangerEntry).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new Type[] { typeof(ulong), typeof(int) }, null),
                SerializeHandler = ArrangerEntrySerializeHandler
            };
            // The property table and constructor parameters are given as callbacks, so
            // ArrangerEntryPropInit runs only when the metadata is first needed.
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<ArrangerEntry>(options, objectInfo);
            // Null number handling lets the options' global setting govern how SectionId and
            // Repeats are read and written.
            jsonTypeInfo.NumberHandling = null;
        }

        // Both branches mark this context as the resolver, including when a custom converter's
        // metadata was chosen.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Describes ArrangerEntry's two properties, SectionId and Repeats; both setters throw, so
    /// their values arrive through the constructor.
    /// </summary>
    private static JsonPropertyInfo[] ArrangerEntryPropInit(JsonSerializerOptions options)
    {
        // Two slots, matching the two properties the serialize handler writes.
        var properties = new JsonPropertyInfo[2];
        var info0 = new JsonPropertyInfoValues<ulong>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ArrangerEntry),
            Converter = null,
            Getter = static obj => ((ArrangerEntry)obj).SectionId,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "SectionId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ArrangerEntry).GetProperty("SectionId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(ulong), [], null)
        };
        properties[0] = JsonMetadataServices.CreatePropertyInfo<ulong>(options, info0);
        var info1 = new JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ArrangerEntry),
            Converter = null,
            Getter = static obj => ((ArrangerEntry)obj).Repeats,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Repeats",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ArrangerEntry).GetProperty("Repeats", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(int), [], null)
        };
        properties[1] = JsonMetadataServices.CreatePropertyInfo<int>(options, info1);
        return properties;
    }

    /// <summary>
    /// Writes an ArrangerEntry as {"SectionId":n,"Repeats":m}, or null for a null reference; it
    /// must change together with ArrangerEntryPropInit.
    /// </summary>
    private void ArrangerEntrySerializeHandler(Utf8JsonWriter writer, ArrangerEntry? value)
    {
        if ((object?)value == null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartObject();
        writer.WriteNumber(PropName_sectionId, value.SectionId);
        writer.WriteNumber(PropName_repeats, value.Repeats);
        writer.WriteEndObject();
    }
    /// <summary>
    /// SectionId is required, while Repeats defaults to 1, so {"SectionId":7} is read as entry 7
    /// played once.
    /// </summary>
    private static JsonParameterInfoValues[] ArrangerEntryCtorParamInit() => new JsonParameterInfoValues[]
    {
        new JsonParameterInfoValues
        {
            Name = "SectionId",
            ParameterType = typeof(ulong),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new JsonParameterInfoValues
        {
            Name = "Repeats",
            ParameterType = typeof(int),
            Position = 1,
            HasDefaultValue = true,
            DefaultValue = 1,
            IsNullable = false
        }
    };

    /// <summary>
    /// Same lazy, cached lookup as ArrangerEntry, stored in _DeviceRackModel.
    /// </summary>
    public JsonTypeInfo<DeviceRackModel> DeviceRackModel => _DeviceRackModel ??= (JsonTypeInfo<DeviceRackModel>)Options.GetTypeInfo(typeof(global::AlsaFen.Core.Model.DeviceRackModel));

    private JsonTypeInfo<DeviceRackModel> Create_DeviceRackModel(JsonSerializerOptions options)
    {
        // A custom converter registered at runtime for DeviceRackModel takes precedence over the
        // metadata built below.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::AlsaFen.Core.Model.DeviceRackModel>(options, out JsonTypeInfo<DeviceRackModel> jsonTypeInfo))
        {
            // The constructor takes the first four args (id, name, a list of ulong and a bool);
            // args 4 through 7 are applied afterwards through an object initializer.
            var objectInfo = new JsonObjectInfoValues<DeviceRackModel>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::AlsaFen.Core.Model.DeviceRackModel(
                    (ulong)args[0],
                    (string)args[1],
                    (global::System.Collections.Immutable.ImmutableList<ulong>)args[2],
                    (bool)args[3])
                {
                    // Because the initializer assigns InstrumentRack, ParentRackId, Chains and
                    // MacroNames unconditionally, each of them receives whatever value the
                    // deserializer left in its args slot.
                    InstrumentRack = (bool)args[4],
                    ParentRackId = (ulong?)args[5],
                    Chains = (global::System.Collections.Immutable.ImmutableList<global::AlsaFen.Core.Model.RackChainModel>)args[6],
                    MacroNames = (global::System.Collections.Immutable.ImmutableList<string>)args[7]
                },
                PropertyMetadataInitializer = _ => DeviceRackModelPropInit(options),
                ConstructorParameterMetadataInitializer = DeviceRackModelCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(DeviceRackModel).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new Type[] { typeof(ulong), typeof(string), typeof(global::System.Collections.Immutable.ImmutableList<ulong>), typeof(bool) }, null),
                SerializeHandler = DeviceRackModelSerializeHandler
            };
            // Metadata is created against these options, with the constructor looked up by its
            // exact four-parameter signature when its attributes are requested.
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<DeviceRackModel>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        // This context is recorded as the origin whichever branch produced the metadata, then the
        // result is returned to the caller that created it.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
