using System.Text.Json.Serialization;

namespace AlsaFen.Core.Persistence;

/// <summary>
/// Source-gen context for <see cref="ProjectDto"/>. Covers every leaf.
/// </summary>
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals)]
[JsonSerializable(typeof(ProjectDto))]
internal sealed partial class ProjectJsonContext : JsonSerializerContext;
