using System.Collections.Immutable;
using System.Text.Json.Serialization;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.Core.Persistence;

// Source-generated JSON context for the ProjectDto graph, so trimming can't
// strip the serializer metadata. Property names are camelCase, output is
// indented, and named floating-point literals (NaN, Infinity) are allowed.
//
// No JsonStringEnumConverter is registered: enums are written as their integer values.
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals)]
[JsonSerializable(typeof(ProjectDto))]
internal sealed partial class ProjectJsonContext : JsonSerializerContext { }
