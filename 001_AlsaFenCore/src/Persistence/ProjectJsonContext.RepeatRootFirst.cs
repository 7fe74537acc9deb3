using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlsaFen.Core.Persistence;

[JsonSerializable(typeof(ProjectDto))]
[JsonSourceGenerationOptions(WriteIndented = true, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
internal sealed partial class ProjectJsonContext : JsonSerializerContext;
