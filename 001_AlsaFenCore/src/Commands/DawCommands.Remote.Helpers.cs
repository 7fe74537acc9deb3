using System.Collections.Immutable;
using System.Text.Json.Nodes;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    /// <summary>A list of track ids in a render job; null (or JSON null) means "the default".</summary>
    private static ImmutableList<ulong>? ReadTrackList(JsonNode? node) => node switch
    {
        null => null,
        JsonArray ids => [.. ids.Select(id => ReadId(id))],
        _ => throw new ArgumentException("A track list is an array of track ids."),
    };

    /// <summary>A whole, non-negative id.</summary>
    private static ulong ReadId(JsonNode? node)
    {
        if (node is JsonValue v)
        {
            if (v.TryGetValue(out ulong id)) return id;
            if (v.TryGetValue(out double d) && d >= 0 && d == Math.Floor(d) && d < 9_007_199_254_740_992) return (ulong)d;
        }
        throw new ArgumentException("An id is a whole number from 0.");
    }

    /// <summary>A render-queue index as given; the queue itself refuses one past its end.</summary>
    private static int ParseIndex(int index) => index >= 0 ? index : throw new ArgumentException("A job index is 0 or more.");

    /// <summary>A finite number.</summary>
    private static double ReadNumber(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue(out double d) && double.IsFinite(d) ? d : throw new ArgumentException("Expected a number.");

    /// <summary>An enum value by its name, case-insensitive ("wav", "pcm24", ...).</summary>
    private static T ReadEnum<T>(JsonNode? node, string what) where T : struct, Enum =>
        node is JsonValue v && v.TryGetValue(out string? text) && Enum.TryParse<T>(text, true, out var value) && Enum.IsDefined(value)
            ? value
            : throw new ArgumentException($"Unknown {what} {node?.ToJsonString()} ({string.Join(", ", Enum.GetNames<T>().Select(n => n.ToLowerInvariant()))}).");
}
