using System.Text.Json.Nodes;
using AlsaFen.Core.External;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    /// <summary>The note notes.add describes: text, label, status, author, origin, place and Fix.</summary>
    private static Annotation NewAnnotation(CommandRegistry registry, CommandArgs a)
    {
        AnnotationFix? fix = null;
        if (a.Json("fix") is { } node)
        {
            if (node is not JsonObject o || o["operation"] is not JsonValue op || !op.TryGetValue(out string? operation))
                throw new ArgumentException("fix is { operation, args, title }.");
            var title = o["title"] is JsonValue t && t.TryGetValue(out string? text) ? text : null;
            // The Fix is checked now, so a note never holds an operation that could not run.
            fix = AnnotationFixPolicy.Validate(registry, operation, o["args"]?.DeepClone(), title);
        }
        return new Annotation(0, a.String("text"))
        {
            Label = a.Has("label") ? ParseLabel(a.String("label")) : AnnotationLabel.Todo,
            Status = a.Has("status") ? ParseStatus(a.String("status")) : AnnotationStatus.Open,
            Author = a.Has("author") ? a.String("author") : "me",
            Origin = a.Has("origin") ? ParseOrigin(a.String("origin")) : AnnotationOrigin.Local,
            Start = a.OptionalNumber("start"),
            Length = a.Has("start") ? a.Number("length", 0) : 0,
            TrackId = a.Has("trackId") ? a.Id("trackId") : null,
            DeviceId = a.Has("deviceId") ? a.Id("deviceId") : null,
            Fix = fix,
        };
    }

    /// <summary>The edit notes.update describes; fields left out stay as they are.</summary>
    private static DawSession.AnnotationEdit AnnotationEditOf(CommandArgs a) => new()
    {
        Text = a.Has("text") ? a.String("text") : null,
        Label = a.Has("label") ? ParseLabel(a.String("label")) : null,
        Status = a.Has("status") ? ParseStatus(a.String("status")) : null,
        Start = a.OptionalNumber("start"),
        Length = a.OptionalNumber("length"),
        TrackId = a.Has("trackId") ? a.Id("trackId") : null,
        DeviceId = a.Has("deviceId") ? a.Id("deviceId") : null,
        ClearTime = a.Boolean("clearTime", false),
        ClearTrack = a.Boolean("clearTrack", false),
        ClearDevice = a.Boolean("clearDevice", false),
    };

    /// <summary>The origin of a note: local, script or remote.</summary>
    private static AnnotationOrigin ParseOrigin(string text) => text.Trim().ToLowerInvariant() switch
    {
        "local" => AnnotationOrigin.Local,
        "script" => AnnotationOrigin.Script,
        "remote" => AnnotationOrigin.Remote,
        _ => throw new ArgumentException("origin is local, script or remote."),
    };

    /// <summary>Whether a note's time touches from..to; a note without a time never does.</summary>
    private static bool OverlapsRange(Annotation note, double from, double to) =>
        note.Start is { } start && start <= to && start + Math.Max(0, note.Length) >= from;

    /// <summary>The VariAudio segments a command names ("segmentIds"); null means all.</summary>
    private static IReadOnlyCollection<int>? GetVariAudioSegmentIds(CommandArgs.ParameterReader p) => p.IntegerList("segmentIds");

    /// <summary>An audio clip's hitpoints with the detection settings they were found with.</summary>
    private static JsonObject HitpointsJson(DawSession s, ulong trackId, ulong clipId)
    {
        var clip = s.Project.FindTrack(trackId)?.FindClip(clipId) as AudioClipModel
            ?? throw new ArgumentException("This operation needs an audio clip.");
        return new JsonObject
        {
            ["sensitivity"] = clip.HitpointSensitivity,
            ["grid"] = clip.HitpointGrid,
            ["hitpoints"] = new JsonArray([.. s.Hitpoints(trackId, clipId).Select(h => (JsonNode?)new JsonObject
            {
                ["seconds"] = Math.Round(h.Seconds, 4),
                ["beat"] = Math.Round(h.Beat, 4),
                ["manual"] = h.Manual,
                ["levelDb"] = double.IsFinite(h.LevelDb) ? Math.Round(h.LevelDb, 1) : null,
            })]),
        };
    }
}
