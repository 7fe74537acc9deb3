using System.Text.Json.Serialization;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Persistence;

[JsonSerializable(typeof(AppSettings))]
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
internal sealed partial class SettingsJsonContext : JsonSerializerContext;
