using System.Text.Json;
using System.Text.Json.Serialization;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.Core.Persistence;

[JsonSerializable(typeof(ProjectDto))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    WriteIndented = true)]
sealed partial class ProjectJsonContext : JsonSerializerContext;
