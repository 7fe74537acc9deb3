using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Persistence;

#pragma warning disable MA0048, MA0002

/// <summary>The source generation context for the project file. Handles cases where types are <see cref="ImmutableList{T}" />.</summary>
[JsonSourceGenerationOptions(
  WriteIndented = true,
  PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
  NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals)]
[JsonSerializable(typeof(ProjectDto))]
internal sealed partial class ProjectJsonContext;
