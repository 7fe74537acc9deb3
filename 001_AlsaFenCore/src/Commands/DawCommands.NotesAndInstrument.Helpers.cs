using AlsaFen.Engine;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    /// <summary>The note ids a note command names ("noteIds"); null means every note of the clip.</summary>
    private static IReadOnlyList<int>? NoteIds(CommandArgs a) => a.IntegerList("noteIds");

    /// <summary>An optional flag: false when left out.</summary>
    private static bool Boolean(CommandArgs a, string name) => a.Has(name) && a.Boolean(name);

    /// <summary>A MIDI2 per-note expression lane by name: pitch, slide or pressure.</summary>
    private static NoteExpressionKind ExpressionLane(string lane) => lane.Trim().ToLowerInvariant() switch
    {
        "pitch" => NoteExpressionKind.Pitch,
        "slide" => NoteExpressionKind.Slide,
        "pressure" => NoteExpressionKind.Pressure,
        _ => throw new ArgumentException("lane is pitch, slide or pressure."),
    };
}

public static partial class DawCommands
{
    /// <summary>A 0..1 score as a whole percentage; null when it could not be scored.</summary>
    private static System.Text.Json.Nodes.JsonNode? ScoreValue(double? score) =>
        score is double v && double.IsFinite(v) ? Math.Round(v * 100) : null;
}

/// <summary>JSON building helpers of the command groups.</summary>
internal static class JsonObjectForms
{
    /// <summary>Adds the field only when it has a value.</summary>
    public static System.Text.Json.Nodes.JsonObject WithOptional(this System.Text.Json.Nodes.JsonObject o, string name, System.Text.Json.Nodes.JsonNode? value)
    {
        if (value is not null) o[name] = value;
        return o;
    }
}
