#pragma warning disable CS8618, CS1591, SYSLIB1222
namespace AlsaFen.Core.Persistence
{
    internal sealed partial class SettingsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.ExternalControlPreferences> Create_ExternalControlPreferences(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::AlsaFen.Core.Persistence.ExternalControlPreferences>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.ExternalControlPreferences> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::AlsaFen.Core.Persistence.ExternalControlPreferences> objectInfo = new()
                {
                    ObjectCreator = static () => new global::AlsaFen.Core.Persistence.ExternalControlPreferences(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ExternalControlPreferencesPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.ExternalControlPreferences).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = ExternalControlPreferencesSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::AlsaFen.Core.Persistence.ExternalControlPreferences>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ExternalControlPreferencesPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[11];
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.ExternalControlPreferences),
                Converter = null,
                Getter = static (obj) => ((global::AlsaFen.Core.Persistence.ExternalControlPreferences)obj).Enabled,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.ExternalControlPreferences)obj).Enabled = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Enabled",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.ExternalControlPreferences).GetProperty("Enabled", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info0);
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.ExternalControlPreferences),
                Converter = null,
                Getter = static (obj) => ((global::AlsaFen.Core.Persistence.ExternalControlPreferences)obj).McpEnabled,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.ExternalControlPreferences)obj).McpEnabled = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "McpEnabled",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.ExternalControlPreferences).GetProperty("McpEnabled", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info1);
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.ExternalControlPreferences),
                Converter = null,
                Getter = static (obj) => ((global::AlsaFen.Core.Persistence.ExternalControlPreferences)obj).McpFullTools,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.ExternalControlPreferences)obj).McpFullTools = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "McpFullTools",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.ExternalControlPreferences).GetProperty("McpFullTools", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info2);
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool> info3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.ExternalControlPreferences),
                Converter = null,
                Getter = static (obj) => ((global::AlsaFen.Core.Persistence.ExternalControlPreferences)obj).AllowNetwork,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.ExternalControlPreferences)obj).AllowNetwork = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AllowNetwork",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.ExternalControlPreferences).GetProperty("AllowNetwork", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info3);
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool> info4 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.ExternalControlPreferences),
                Converter = null,
                Getter = static (obj) => ((global::AlsaFen.Core.Persistence.ExternalControlPreferences)obj).UseIpv6,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.ExternalControlPreferences)obj).UseIpv6 = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UseIpv6",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.ExternalControlPreferences).GetProperty("UseIpv6", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info4);
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool> info5 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.ExternalControlPreferences),
                Converter = null,
                Getter = static (obj) => ((global::AlsaFen.Core.Persistence.ExternalControlPreferences)obj).TlsEnabled,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.ExternalControlPreferences)obj).TlsEnabled = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TlsEnabled",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.ExternalControlPreferences).GetProperty("TlsEnabled", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info5);
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info6 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.ExternalControlPreferences),
                Converter = null,
                Getter = static (obj) => ((global::AlsaFen.Core.Persistence.ExternalControlPreferences)obj).TlsCertificatePath,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.ExternalControlPreferences)obj).TlsCertificatePath = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TlsCertificatePath",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.ExternalControlPreferences).GetProperty("TlsCertificatePath", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info6);
            properties[6].IsGetNullable = false;
            properties[6].IsSetNullable = false;
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info7 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.ExternalControlPreferences),
                Converter = null,
                Getter = static (obj) => ((global::AlsaFen.Core.Persistence.ExternalControlPreferences)obj).TlsPrivateKeyPath,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.ExternalControlPreferences)obj).TlsPrivateKeyPath = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TlsPrivateKeyPath",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.ExternalControlPreferences).GetProperty("TlsPrivateKeyPath", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info7);
            properties[7].IsGetNullable = false;
            properties[7].IsSetNullable = false;
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int> info8 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.ExternalControlPreferences),
                Converter = null,
                Getter = static (obj) => ((global::AlsaFen.Core.Persistence.ExternalControlPreferences)obj).WebSocketPort,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.ExternalControlPreferences)obj).WebSocketPort = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WebSocketPort",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.ExternalControlPreferences).GetProperty("WebSocketPort", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info8);
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int> info9 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.ExternalControlPreferences),
                Converter = null,
                Getter = static (obj) => ((global::AlsaFen.Core.Persistence.ExternalControlPreferences)obj).OscPort,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.ExternalControlPreferences)obj).OscPort = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "OscPort",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.ExternalControlPreferences).GetProperty("OscPort", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info9);
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info10 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.ExternalControlPreferences),
                Converter = null,
                Getter = static (obj) => ((global::AlsaFen.Core.Persistence.ExternalControlPreferences)obj).Token,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.ExternalControlPreferences)obj).Token = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Token",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.ExternalControlPreferences).GetProperty("Token", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info10);
            properties[10].IsGetNullable = false;
            properties[10].IsSetNullable = false;
            return properties;
        }
        private void ExternalControlPreferencesSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::AlsaFen.Core.Persistence.ExternalControlPreferences? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WriteBoolean(PropName_enabled, value.Enabled);
            writer.WriteBoolean(PropName_mcpEnabled, value.McpEnabled);
            writer.WriteBoolean(PropName_mcpFullTools, value.McpFullTools);
            writer.WriteBoolean(PropName_allowNetwork, value.AllowNetwork);
            writer.WriteBoolean(PropName_useIpv6, value.UseIpv6);
            writer.WriteBoolean(PropName_tlsEnabled, value.TlsEnabled);
            writer.WriteString(PropName_tlsCertificatePath, value.TlsCertificatePath);
            writer.WriteString(PropName_tlsPrivateKeyPath, value.TlsPrivateKeyPath);
            writer.WriteNumber(PropName_webSocketPort, value.WebSocketPort);
            writer.WriteNumber(PropName_oscPort, value.OscPort);
            writer.WriteString(PropName_token, value.Token);
            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.FavoriteGroup> FavoriteGroup
        {
            get => _FavoriteGroup ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.FavoriteGroup>)Options.GetTypeInfo(typeof(global::AlsaFen.Core.Persistence.FavoriteGroup));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.FavoriteGroup> Create_FavoriteGroup(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::AlsaFen.Core.Persistence.FavoriteGroup>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.FavoriteGroup> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::AlsaFen.Core.Persistence.FavoriteGroup> objectInfo = new()
                {
                    ObjectCreator = static () => new global::AlsaFen.Core.Persistence.FavoriteGroup(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => FavoriteGroupPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.FavoriteGroup).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = FavoriteGroupSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::AlsaFen.Core.Persistence.FavoriteGroup>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] FavoriteGroupPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.FavoriteGroup),
                Converter = null,
                Getter = static (obj) => ((global::AlsaFen.Core.Persistence.FavoriteGroup)obj).Name,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.FavoriteGroup)obj).Name = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.FavoriteGroup).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<string>> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlsaFen.Core.Persistence.FavoriteGroup),
                Converter = null,
                Getter = static (obj) => ((global::AlsaFen.Core.Persistence.FavoriteGroup)obj).Items,
                Setter = static (obj, value) => ((global::AlsaFen.Core.Persistence.FavoriteGroup)obj).Items = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Items",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.FavoriteGroup).GetProperty("Items", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.List<string>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<string>>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            return properties;
        }
        private void FavoriteGroupSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::AlsaFen.Core.Persistence.FavoriteGroup? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WriteString(PropName_name, value.Name);
            writer.WritePropertyName(PropName_items);
            ListStringSerializeHandler(writer, value.Items);
            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.IoPair> IoPair
        {
            get => _IoPair ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.IoPair>)Options.GetTypeInfo(typeof(global::AlsaFen.Core.Persistence.IoPair));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.IoPair> Create_IoPair(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::AlsaFen.Core.Persistence.IoPair>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AlsaFen.Core.Persistence.IoPair> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::AlsaFen.Core.Persistence.IoPair> objectInfo = new()
                {
                    ObjectCreator = static () => new global::AlsaFen.Core.Persistence.IoPair(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => IoPairPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::AlsaFen.Core.Persistence.IoPair).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = IoPairSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::AlsaFen.Core.Persistence.IoPair>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS8618, CS1591, SYSLIB1222
