using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlsaFen.Core.Persistence;

// Source-generated (AOT-friendly) JSON context for project persistence.
[JsonSourceGenerationOptions(
	WriteIndented = true,
	PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
	NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals)]
[JsonSerializable(typeof(ProjectDto))]
internal sealed partial class ProjectJsonContext : JsonSerializerContext;
