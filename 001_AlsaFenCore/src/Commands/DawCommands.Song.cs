/*
 * SongJson builds a JSON snapshot of the project's song settings, master strip and per-track mixer
 * and routing values. TimeTracks decides which tracks a time-range command acts on: the explicit
 * trackIds argument, checked against the project, or else the tracks of the current time
 * selection.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    private static JsonObject SongJson(DawSession s)
    {
        var project = s.Project;
        var tracks = new JsonArray();
        foreach (TrackModel track in project.Tracks)
        {
            // Output 0 is reported as "master", ulong.MaxValue as "none" and any other value as
            // its invariant decimal id. Send keys become invariant strings because JSON object
            // keys are strings. preFader is set only for return tracks.
            tracks.Add(new JsonObject
            {
                ["id"] = track.Id,
                ["type"] = track.Type.ToString().ToLowerInvariant(),
                ["name"] = track.Name,
                ["color"] = track.Color,
                ["volumeDb"] = track.VolumeDb,
                ["pan"] = track.Pan,
                ["mute"] = track.Mute,
                ["solo"] = track.Solo,
                ["arm"] = track.Arm,
                ["midiInputChannel"] = track.Type == TrackType.Midi ? (int?)(track.MidiInputChannel + 1) : null,
                ["midiInputPortId"] = track.Type == TrackType.Midi ? track.MidiInputPortId : null,
                ["midiInputPortName"] = track.Type == TrackType.Midi ? track.MidiInputPortName : null,
                ["output"] = track.Output switch
                {
                    0UL => "master",
                    ulong.MaxValue => "none",
                    var id => id.ToString(CultureInfo.InvariantCulture),
                },
                ["sends"] = new JsonObject(track.Sends.Select(kv =>
                    KeyValuePair.Create(kv.Key.ToString(CultureInfo.InvariantCulture), (JsonNode?)kv.Value))),
                ["preFader"] = track.IsReturn ? (JsonNode)track.PreFader : null,
            });
        }
        return new JsonObject
        {
            ["tempo"] = project.Tempo,
            ["numerator"] = project.TimeSignature.Numerator,
            ["denominator"] = project.TimeSignature.Denominator,
            ["loop"] = new JsonObject
            {
                ["enabled"] = project.Loop.Enabled,
                ["start"] = project.Loop.Start,
                ["end"] = project.Loop.End,
                ["skip"] = project.Loop.Skip,
            },
            ["rootNote"] = project.RootNote,
            ["scale"] = ScaleName(project.Scale),
            ["scaleMode"] = project.ScaleMode,
            ["master"] = new JsonObject
            {
                ["volumeDb"] = project.Master.VolumeDb,
                ["pan"] = project.Master.Pan,
            },
            ["tracks"] = tracks,
        };
    }

    private static IEnumerable<ulong>? TimeTracks(CommandArgs a, DawSession s)
    {
        // With no trackIds argument, the current selection's ids are returned. The result is null
        // when there is no selection.
        if (!a.Has("trackIds"))
            return s.TimeSelection?.TrackIds;
        var ids = a.IntegerList("trackIds").Select(id =>
        {
            // Negative ids are rejected before the cast, because -1 cast to ulong would wrap
            // around to ulong.MaxValue.
            if (id < 0) throw new ArgumentException("trackIds must be track ids.");
            return (ulong)id;
        }).ToList();
        // Every id must name an existing track, and the first unknown one throws. Duplicate ids
        // are kept as given.
        foreach (ulong id in ids)
            if (s.Project.FindTrack(id) is null)
                throw new ArgumentException($"Unknown track id {id}.");
        return ids;
    }
}
