using System.Text.Json.Serialization;

namespace AlsaFen.Core.Persistence;

/// <summary>
/// Source-generated JSON serializer context for project DTOs. Required for AOT-safe serialization.
/// </summary>
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals)]
[JsonSerializable(typeof(ProjectDto))]
internal sealed partial class ProjectJsonContext : JsonSerializerContext { }
