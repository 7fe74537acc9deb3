using System.Text.Json.Serialization;

namespace AlsaFen.Core.Persistence;

[JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(LfoPreset))]
internal sealed partial class LfoPresetJsonContext : JsonSerializerContext
{
}
