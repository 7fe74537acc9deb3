namespace AlsaFen.Core.Plugins;

[System.Text.Json.Serialization.JsonSourceGenerationOptions(
    WriteIndented = false,
    PropertyNamingPolicy = System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase)]
[System.Text.Json.Serialization.JsonSerializable(typeof(PluginCacheDto))]
internal sealed partial class PluginCacheContext : System.Text.Json.Serialization.JsonSerializerContext;
