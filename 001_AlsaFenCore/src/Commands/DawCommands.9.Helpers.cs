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
