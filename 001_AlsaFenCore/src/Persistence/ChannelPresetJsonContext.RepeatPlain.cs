using System.Text.Json.Serialization;

namespace AlsaFen.Core.Persistence;

[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals)]
[JsonSerializable(typeof(ChannelPresetDto))]
internal sealed partial class ChannelPresetJsonContext : JsonSerializerContext;
