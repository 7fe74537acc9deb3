/*
 * Supplies System.Text.Json metadata for the persistence records FinishLineDto, FinishMarkDto,
 * FollowDto and GrooveDto, so they can be read and written from precomputed descriptions instead
 * of property discovery at run time. Each public JsonTypeInfo property asks Options.GetTypeInfo
 * once and caches the result in a backing field. The resolver then reaches the matching Create_
 * method, which either uses a converter registered on the options or builds object info from a
 * PropInit property table and a SerializeHandler. The handlers write JSON directly with the shared
 * PropName_ encoded names, and hand nested lists and nullable numbers to other type infos or
 * handlers.
 */
#pragma warning disable 1591
namespace AlsaFen.Core.Persistence {
    using System;
    using System.Buffers;
    using System.Buffers.Text;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Nodes;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Converters;
    using System.Text.Json.Serialization.Metadata;
    
    internal sealed partial class ProjectJsonContext : System.Text.Json.Serialization.JsonSerializerContext, System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Describes FinishLineDto's three properties in slot order Marks, Deadline, TargetPercent.
        /// The serializer uses this table for deserialization and for serialization whenever the
        /// fast handler is not used, and it writes properties in array order. A reorder here can
        /// therefore change the output of that path without changing FinishLineDtoSerializeHandler.
        /// </summary>
        private static System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] FinishLineDtoPropInit(System.Text.Json.JsonSerializerOptions options)
        {
            // The array size must equal the number of slots filled below. A new property on
            // FinishLineDto needs a larger size, a new info block and a matching write in the
            // serialize handler, or the two write paths drift apart.
            System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];
            
            // Converter = null makes CreatePropertyInfo take the List<FinishMarkDto> converter
            // from the options. The getter and setter cast obj to FinishLineDto, so they are only
            // valid for instances of that type. AttributeProviderFactory finds the property again
            // by name and exact type only when attributes are asked for, so a rename or type
            // change on the class must also change the string and typeof here.
            var info0 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<System.Collections.Generic.List<AlsaFen.Core.Persistence.FinishMarkDto>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(AlsaFen.Core.Persistence.FinishLineDto),
                Converter = null,
                Getter = static obj => ((AlsaFen.Core.Persistence.FinishLineDto)obj).Marks,
                Setter = static (obj, value) => ((AlsaFen.Core.Persistence.FinishLineDto)obj).Marks = value,
                IgnoreCondition = default(System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Marks",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(AlsaFen.Core.Persistence.FinishLineDto).GetProperty("Marks", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(System.Collections.Generic.List<AlsaFen.Core.Persistence.FinishMarkDto>), Type.EmptyTypes, modifiers: null),
            };
            // Binding to options is what attaches the naming policy and converter lookup. Because
            // JsonPropertyName is null, the JSON name comes from PropertyName passed through the
            // options' naming policy.
            properties[0] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<System.Collections.Generic.List<AlsaFen.Core.Persistence.FinishMarkDto>>(options, info0);
            
            // Deadline is typed string? here, and the setter's null-forgiving operator lets a JSON
            // null be stored in the property as null.
            var info1 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(AlsaFen.Core.Persistence.FinishLineDto),
                Converter = null,
                Getter = static obj => ((AlsaFen.Core.Persistence.FinishLineDto)obj).Deadline,
                Setter = static (obj, value) => ((AlsaFen.Core.Persistence.FinishLineDto)obj).Deadline = value!,
                IgnoreCondition = default(System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Deadline",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(AlsaFen.Core.Persistence.FinishLineDto).GetProperty("Deadline", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(string), Type.EmptyTypes, modifiers: null),
            };
            properties[1] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info1);
            
            // With NumberHandling left at default, the options' number handling decides whether a
            // quoted value such as "80" is accepted for this int. Under the default strict
            // handling only a bare number like 80 reads.
            var info2 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(AlsaFen.Core.Persistence.FinishLineDto),
                Converter = null,
                Getter = static obj => ((AlsaFen.Core.Persistence.FinishLineDto)obj).TargetPercent,
                Setter = static (obj, value) => ((AlsaFen.Core.Persistence.FinishLineDto)obj).TargetPercent = value,
                IgnoreCondition = default(System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "TargetPercent",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(AlsaFen.Core.Persistence.FinishLineDto).GetProperty("TargetPercent", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(int), Type.EmptyTypes, modifiers: null),
            };
            // This is the last of the three slots, so all of properties[0..2] are filled before
            // the array is returned.
            properties[2] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info2);
            
            return properties;
        }
        
        /// <summary>
        /// Fast path for FinishLineDto: it writes the object straight to the writer, without going
        /// through the property table above. A null instance becomes the JSON literal null rather
        /// than an empty object.
        /// </summary>
        private void FinishLineDtoSerializeHandler(System.Text.Json.Utf8JsonWriter writer, AlsaFen.Core.Persistence.FinishLineDto? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            
            writer.WriteStartObject();
            // The name is written here because the list handler writes only the value that follows
            // it. Without this call the writer would see a value with no property name inside an
            // object and throw.
            writer.WritePropertyName(PropName_marks);
            ListFinishMarkDtoSerializeHandler(writer, value.Marks);
            // WriteString with a null string writes JSON null. A FinishLineDto whose Deadline is
            // null therefore still gets the key, and it is not left out.
            writer.WriteString(PropName_deadline, value.Deadline);
            // The int goes out as a plain JSON number, for example 75 and not "75". Options-level
            // number handling is not consulted on this path.
            writer.WriteNumber(PropName_targetPercent, value.TargetPercent);
            writer.WriteEndObject();
        }
        
        /// <summary>
        /// Lazy accessor: the first call goes through Options.GetTypeInfo, which reaches
        /// Create_FinishMarkDto through the resolver, and the result is cached in _FinishMarkDto.
        /// Later calls return the cached instance. The cast holds because the info was requested
        /// for exactly typeof(FinishMarkDto).
        /// </summary>
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<AlsaFen.Core.Persistence.FinishMarkDto> FinishMarkDto
        {
            get => _FinishMarkDto ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<AlsaFen.Core.Persistence.FinishMarkDto>)Options.GetTypeInfo(typeof(AlsaFen.Core.Persistence.FinishMarkDto));
        }
        
        /// <summary>
        /// If the options carry a converter for FinishMarkDto added at run time, that converter's
        /// type info is used and the object description below is skipped. On either path the
        /// returned info is tagged with this context as its originating resolver.
        /// </summary>
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<AlsaFen.Core.Persistence.FinishMarkDto> Create_FinishMarkDto(System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<AlsaFen.Core.Persistence.FinishMarkDto>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<AlsaFen.Core.Persistence.FinishMarkDto> jsonTypeInfo))
            {
                // Deserialization first builds an empty FinishMarkDto with the parameterless
                // constructor and then assigns each property through the setters from
                // FinishMarkDtoPropInit. No constructor parameters are described. The property
                // initializer ignores its argument and uses the options captured from the
                // enclosing call.
                var objectInfo = new System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<AlsaFen.Core.Persistence.FinishMarkDto>
                {
                    ObjectCreator = static () => new AlsaFen.Core.Persistence.FinishMarkDto(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => FinishMarkDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(AlsaFen.Core.Persistence.FinishMarkDto).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, Type.EmptyTypes, modifiers: null),
                    SerializeHandler = FinishMarkDtoSerializeHandler
                };
            
                // CreateObjectInfo ties the description to these options. SerializeHandler can
                // then be used as the fast write path when the options allow it.
                jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<AlsaFen.Core.Persistence.FinishMarkDto>(options, objectInfo);
                // Null here means the type sets no number handling of its own, so the
                // options-level setting applies to its numeric members.
                jsonTypeInfo.NumberHandling = null;
          }
          
          // Set after both branches, so the converter-based info and the object-based info report
          // the same resolver.
          jsonTypeInfo.OriginatingResolver = this;
          return jsonTypeInfo;
        }

        /// <summary>
        /// Same pattern as FinishLineDtoPropInit, for FinishMarkDto's three string properties Item,
        /// Kind and Until in that slot order. None of them has its nullability flags changed, so
        /// null is accepted for each.
        /// </summary>
        private static System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] FinishMarkDtoPropInit(System.Text.Json.JsonSerializerOptions options)
        {
            System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];
            
            var info0 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(AlsaFen.Core.Persistence.FinishMarkDto),
                Converter = null,
                Getter = static obj => ((AlsaFen.Core.Persistence.FinishMarkDto)obj).Item,
                Setter = static (obj, value) => ((AlsaFen.Core.Persistence.FinishMarkDto)obj).Item = value!,
                IgnoreCondition = default(System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Item",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(AlsaFen.Core.Persistence.FinishMarkDto).GetProperty("Item", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(string), Type.EmptyTypes, modifiers: null),
            };
            // With no converter given, the options' string converter is used for Item.
            properties[0] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info0);
            
            var info1 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(AlsaFen.Core.Persistence.FinishMarkDto),
                Converter = null,
                Getter = static obj => ((AlsaFen.Core.Persistence.FinishMarkDto)obj).Kind,
                Setter = static (obj, value) => ((AlsaFen.Core.Persistence.FinishMarkDto)obj).Kind = value!,
                IgnoreCondition = default(System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Kind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(AlsaFen.Core.Persistence.FinishMarkDto).GetProperty("Kind", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(string), Type.EmptyTypes, modifiers: null),
            };
            // Kind is a plain string as well. No enum or custom converter is involved, so any JSON
            // string is stored unchanged.
            properties[1] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info1);
            
            var info2 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(AlsaFen.Core.Persistence.FinishMarkDto),
                Converter = null,
                Getter = static obj => ((AlsaFen.Core.Persistence.FinishMarkDto)obj).Until,
                Setter = static (obj, value) => ((AlsaFen.Core.Persistence.FinishMarkDto)obj).Until = value!,
                IgnoreCondition = default(System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Until",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(AlsaFen.Core.Persistence.FinishMarkDto).GetProperty("Until", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(string), Type.EmptyTypes, modifiers: null),
            };
            // Until is the third and last slot, which matches the array size of 3.
            properties[2] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info2);
            
            return properties;
        }
        
        /// <summary>
        /// Writes a FinishMarkDto as an object with three string members in fixed order Item, Kind,
        /// Until. A null instance becomes JSON null. A null member becomes a JSON null value under
        /// its key.
        /// </summary>
        private void FinishMarkDtoSerializeHandler(System.Text.Json.Utf8JsonWriter writer, AlsaFen.Core.Persistence.FinishMarkDto? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            
            writer.WriteStartObject();
            writer.WriteString(PropName_item, value.Item);
            writer.WriteString(PropName_kind, value.Kind);
            writer.WriteString(PropName_until, value.Until);
            writer.WriteEndObject();
        }
        
        /// <summary>
        /// Cached accessor for FollowDto's type info, resolved through Options on first use in the
        /// same way as FinishMarkDto.
        /// </summary>
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<AlsaFen.Core.Persistence.FollowDto> FollowDto
        {
            get => _FollowDto ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<AlsaFen.Core.Persistence.FollowDto>)Options.GetTypeInfo(typeof(AlsaFen.Core.Persistence.FollowDto));
        }
        
        /// <summary>
        /// Same two-branch construction as Create_FinishMarkDto. A runtime converter for FollowDto
        /// takes precedence; otherwise the info is built from FollowDtoPropInit and
        /// FollowDtoSerializeHandler.
        /// </summary>
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<AlsaFen.Core.Persistence.FollowDto> Create_FollowDto(System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<AlsaFen.Core.Persistence.FollowDto>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<AlsaFen.Core.Persistence.FollowDto> jsonTypeInfo))
            {
                var objectInfo = new System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<AlsaFen.Core.Persistence.FollowDto>
                {
                    ObjectCreator = static () => new AlsaFen.Core.Persistence.FollowDto(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => FollowDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(AlsaFen.Core.Persistence.FollowDto).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, Type.EmptyTypes, modifiers: null),
                    SerializeHandler = FollowDtoSerializeHandler
                };
            
                // From here the info is bound to the same options object whose converters and
                // naming policy the property table uses.
                jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<AlsaFen.Core.Persistence.FollowDto>(options, objectInfo);
                // FollowDto therefore sets no number handling of its own, and the options decide
                // whether its doubles and ulongs may be read from strings.
                jsonTypeInfo.NumberHandling = null;
          }
          
          // Set on both branches, as in Create_FinishMarkDto.
          jsonTypeInfo.OriginatingResolver = this;
          return jsonTypeInfo;
        }

        /// <summary>
        /// Describes FollowDto's six properties in slot order: Time, A, B, ChanceA, JumpA, JumpB.
        /// The order matches the writes in FollowDtoSerializeHandler.
        /// </summary>
        private static System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] FollowDtoPropInit(System.Text.Json.JsonSerializerOptions options)
        {
            System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];
            
            // Time is a double. Under default number handling, NaN or Infinity cannot be written
            // unless the options allow named floating-point literals.
            var info0 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(AlsaFen.Core.Persistence.FollowDto),
                Converter = null,
                Getter = static obj => ((AlsaFen.Core.Persistence.FollowDto)obj).Time,
                Setter = static (obj, value) => ((AlsaFen.Core.Persistence.FollowDto)obj).Time = value,
                IgnoreCondition = default(System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Time",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(AlsaFen.Core.Persistence.FollowDto).GetProperty("Time", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(double), Type.EmptyTypes, modifiers: null),
            };
            properties[0] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info0);
            
            var info1 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(AlsaFen.Core.Persistence.FollowDto),
                Converter = null,
                Getter = static obj => ((AlsaFen.Core.Persistence.FollowDto)obj).A,
                Setter = static (obj, value) => ((AlsaFen.Core.Persistence.FollowDto)obj).A = value!,
                IgnoreCondition = default(System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "A",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(AlsaFen.Core.Persistence.FollowDto).GetProperty("A", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(string), Type.EmptyTypes, modifiers: null),
            };
            // A is declared string? for the setter, but the two flags below mark it as
            // non-nullable.
            properties[1] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info1);
            // Setting both nullability flags to false makes A and B non-nullable to the
            // serializer. When the options respect nullable annotations, writing a null A or
            // reading "A": null then throws JsonException; otherwise the flags have no effect.
            // FinishMarkDto's strings and Deadline do not get this treatment.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            
            var info2 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(AlsaFen.Core.Persistence.FollowDto),
                Converter = null,
                Getter = static obj => ((AlsaFen.Core.Persistence.FollowDto)obj).B,
                Setter = static (obj, value) => ((AlsaFen.Core.Persistence.FollowDto)obj).B = value!,
                IgnoreCondition = default(System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "B",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(AlsaFen.Core.Persistence.FollowDto).GetProperty("B", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(string), Type.EmptyTypes, modifiers: null),
            };
            // B mirrors A: the same type and the same non-nullable flags that follow.
            properties[2] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            
            // ChanceA is a plain double with no range check. Any finite value, such as -3 or 1.5,
            // is stored as read.
            var info3 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(AlsaFen.Core.Persistence.FollowDto),
                Converter = null,
                Getter = static obj => ((AlsaFen.Core.Persistence.FollowDto)obj).ChanceA,
                Setter = static (obj, value) => ((AlsaFen.Core.Persistence.FollowDto)obj).ChanceA = value,
                IgnoreCondition = default(System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "ChanceA",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(AlsaFen.Core.Persistence.FollowDto).GetProperty("ChanceA", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(double), Type.EmptyTypes, modifiers: null),
            };
            properties[3] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info3);
            
            // JumpA is a nullable ulong. JSON null reads as null, and a number from 0 to
            // 18446744073709551615 reads as a value. A negative number or a fraction fails to
            // read.
            var info4 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<ulong?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(AlsaFen.Core.Persistence.FollowDto),
                Converter = null,
                Getter = static obj => ((AlsaFen.Core.Persistence.FollowDto)obj).JumpA,
                Setter = static (obj, value) => ((AlsaFen.Core.Persistence.FollowDto)obj).JumpA = value,
                IgnoreCondition = default(System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "JumpA",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(AlsaFen.Core.Persistence.FollowDto).GetProperty("JumpA", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(ulong?), Type.EmptyTypes, modifiers: null),
            };
            // CreatePropertyInfo<ulong?> uses the options' nullable converter, which wraps the
            // ulong converter.
            properties[4] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<ulong?>(options, info4);
            
            var info5 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<ulong?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(AlsaFen.Core.Persistence.FollowDto),
                Converter = null,
                Getter = static obj => ((AlsaFen.Core.Persistence.FollowDto)obj).JumpB,
                Setter = static (obj, value) => ((AlsaFen.Core.Persistence.FollowDto)obj).JumpB = value,
                IgnoreCondition = default(System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "JumpB",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(AlsaFen.Core.Persistence.FollowDto).GetProperty("JumpB", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(ulong?), Type.EmptyTypes, modifiers: null),
            };
            // This sixth slot fills the array sized 6 above.
            properties[5] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<ulong?>(options, info5);
            
            return properties;
        }
        
        /// <summary>
        /// Fast write for FollowDto, in the same slot order as FollowDtoPropInit. The nullability
        /// flags on A and B are not checked here, so a null A or B is written as JSON null on this
        /// path.
        /// </summary>
        private void FollowDtoSerializeHandler(System.Text.Json.Utf8JsonWriter writer, AlsaFen.Core.Persistence.FollowDto? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            
            writer.WriteStartObject();
            // Utf8JsonWriter.WriteNumber throws ArgumentException for NaN or infinite doubles, so
            // a non-finite Time or ChanceA aborts the write on this path.
            writer.WriteNumber(PropName_time, value.Time);
            writer.WriteString(PropName_a, value.A);
            writer.WriteString(PropName_b, value.B);
            writer.WriteNumber(PropName_chanceA, value.ChanceA);
            // A nullable ulong cannot be written with WriteNumber directly. The name is written
            // first, and the value then goes through the NullableUInt64 type info, which emits
            // null or the number.
            writer.WritePropertyName(PropName_jumpA);
            // Traced: JumpA = null writes the null literal after the name; JumpA = 42 writes 42.
            System.Text.Json.JsonSerializer.Serialize(writer, value.JumpA, NullableUInt64);
            writer.WritePropertyName(PropName_jumpB);
            // JumpB is written the same way as JumpA, with the same NullableUInt64 type info.
            System.Text.Json.JsonSerializer.Serialize(writer, value.JumpB, NullableUInt64);
            writer.WriteEndObject();
        }
        
        /// <summary>
        /// Cached accessor for GrooveDto, resolved through Options on first use and stored in
        /// _GrooveDto.
        /// </summary>
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<AlsaFen.Core.Persistence.GrooveDto> GrooveDto
        {
            get => _GrooveDto ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<AlsaFen.Core.Persistence.GrooveDto>)Options.GetTypeInfo(typeof(AlsaFen.Core.Persistence.GrooveDto));
        }
        
        /// <summary>
        /// Same construction as the other Create_ methods. A runtime converter for GrooveDto wins;
        /// otherwise GrooveDtoPropInit supplies the property table and GrooveDtoSerializeHandler
        /// the fast write path.
        /// </summary>
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<AlsaFen.Core.Persistence.GrooveDto> Create_GrooveDto(System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<AlsaFen.Core.Persistence.GrooveDto>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<AlsaFen.Core.Persistence.GrooveDto> jsonTypeInfo))
            {
                // GrooveDto is likewise created through its parameterless constructor and filled
                // through setters, with no constructor parameters described.
                var objectInfo = new System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<AlsaFen.Core.Persistence.GrooveDto>
                {
                    ObjectCreator = static () => new AlsaFen.Core.Persistence.GrooveDto(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => GrooveDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(AlsaFen.Core.Persistence.GrooveDto).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, Type.EmptyTypes, modifiers: null),
                    SerializeHandler = GrooveDtoSerializeHandler
                };
            
                // Binds the GrooveDto description to these options, as with the other types.
                jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<AlsaFen.Core.Persistence.GrooveDto>(options, objectInfo);
                // No type-level number handling for GrooveDto, so the options-level setting
                // governs its numeric members.
                jsonTypeInfo.NumberHandling = null;
          }
          
          // Tags either branch's result with this context before it is returned and cached by the
          // accessor.
          jsonTypeInfo.OriginatingResolver = this;
          return jsonTypeInfo;
        }

    }
}
#pragma warning restore 1591
