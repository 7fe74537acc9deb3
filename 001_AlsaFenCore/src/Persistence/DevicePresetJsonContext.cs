using System.Text.Json.Serialization;

namespace AlsaFen.Core.Persistence;

/// <summary>Source-generated JSON metadata for a user device preset file (<see cref="DevicePresetDto"/>):
/// indented, camelCase, no reflection.</summary>
[JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(DevicePresetDto))]
internal sealed partial class DevicePresetJsonContext : JsonSerializerContext;
