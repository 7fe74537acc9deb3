using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlsaFen.Core.Persistence;

/// <summary>
/// The settings document's source-generated JSON metadata, so loading and saving preferences needs no reflection. The root <see cref="AppSettings"/> is registered here and the types reachable from it are generated with it; output is indented and camelCase.
/// </summary>
[JsonSerializable(typeof(AppSettings))]
[JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
internal sealed partial class SettingsJsonContext : JsonSerializerContext;
