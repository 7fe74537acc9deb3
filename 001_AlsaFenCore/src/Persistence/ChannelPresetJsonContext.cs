using System.Text.Json.Serialization;

namespace AlsaFen.Core.Persistence;

[JsonSerializable(typeof(ChannelPresetDto))]
[JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals)]
internal sealed partial class ChannelPresetJsonContext : JsonSerializerContext;
