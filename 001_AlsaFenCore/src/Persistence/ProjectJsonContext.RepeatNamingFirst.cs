using AlsaFen.Core.Model;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlsaFen.Core.Persistence;

[JsonSourceGenerationOptions(
  PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
  NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
  WriteIndented = true)]
[JsonSerializable(typeof(ProjectDto))]
internal sealed partial class ProjectJsonContext : JsonSerializerContext
{
}
