using System.Text.Json.Serialization;

namespace AlsaFen.Core.Persistence
{
    internal sealed partial class ProjectJsonContext : JsonSerializerContext
    {
    }
}
