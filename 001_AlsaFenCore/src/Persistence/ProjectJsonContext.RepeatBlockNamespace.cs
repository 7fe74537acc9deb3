namespace AlsaFen.Core.Persistence
{
    using global::System.Text.Json.Serialization;

    /// <summary>
    /// Source-generated serializer context for the project DTO tree. Provides
    /// AOT / trimming-safe JSON I/O without relying on
    /// <c>System.Text.Json</c> reflection at runtime.
    /// </summary>
    [JsonSourceGenerationOptions(
        WriteIndented = true,
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals)]
    [JsonSerializable(typeof(ProjectDto))]
    internal sealed partial class ProjectJsonContext : JsonSerializerContext
    {
    }
}
