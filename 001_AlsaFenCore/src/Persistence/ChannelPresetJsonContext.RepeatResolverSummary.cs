using System.Text.Json.Serialization;

using AlsaFen.Core.Model;

namespace AlsaFen.Core.Persistence;

/// <summary>Source-generated type info resolver for the channel preset types.</summary>
[JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals)]
[JsonSerializable(typeof(ChannelPresetDto))]
internal sealed partial class ChannelPresetJsonContext : JsonSerializerContext;
