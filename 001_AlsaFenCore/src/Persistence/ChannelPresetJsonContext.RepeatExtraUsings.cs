using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Persistence;

[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
)]
[JsonSerializable(typeof(ChannelPresetDto))]
internal sealed partial class ChannelPresetJsonContext : JsonSerializerContext
{
}
