using System.Text.Json;
using System.Text.Json.Serialization;
using AlsaFen.Core.AutoMix;

namespace AlsaFen.Core.Persistence;

[JsonSerializable(typeof(ProjectDto))]
[JsonSerializable(typeof(DjDeckSettings))]
[JsonSerializable(typeof(DjTempoMarker))]
[JsonSerializable(typeof(DjFxType))]
[JsonSerializable(typeof(AutoMixUserTemplate))]
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    // Accept named floating-point literals ("NaN", "Infinity", "-Infinity")
    // so such values deserialize under the source-generated resolver.
    NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals)]
internal sealed partial class ProjectJsonContext : JsonSerializerContext;
