/*
 * Registers the take-lane, audio-crossfade, template and tempo-map commands on a CommandRegistry.
 * Each handler reads its named arguments, turns string options into enum values here, and passes
 * everything else to the DawSession. Parse failures throw ArgumentException before the session is
 * called. Handlers return a JsonObject or JsonArray when they have something to report, and null
 * otherwise. The three Register methods share nothing except the registry and session they are
 * given. Every template command sets AllowInScripts = false.
 */
using System.Linq;
using System.Text.Json.Nodes;
using AlsaFen.Core.Model;
using AlsaFen.Core.Persistence;
using AlsaFen.Engine;
using Size = AlsaFen.Core.Commands.CommandParamType;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    /// <summary>
    /// Adds the commands that list, audition, capture, rename, delete and comp take lanes, plus the
    /// two crossfade edits on neighbouring audio clips.
    /// </summary>
    private static void RegisterTakes(CommandRegistry r, DawSession s)
    {
        // One trackId parameter definition is shared by every take and crossfade command, so all
        // of them describe the id the same way.
        CommandParameter trackIdParam = TrackIdParam;
        r.Register(new("takes.state", "Take Lanes", "Archived arrangement takes for a track.",
            [trackIdParam], "{takes}"), a =>
        {
            // A missing track is reported as an ArgumentException rather than returning an empty
            // list, so callers can tell a bad id from a track with no takes.
            TrackModel track = s.Project.FindTrack(a.Id("trackId")) ?? throw new ArgumentException("Unknown track.");
            return new JsonObject { ["takes"] = new JsonArray(track.TakeLanes.Select(l => (JsonNode)new JsonObject
            {
                ["id"] = l.Id,
                ["name"] = l.Name,
                ["start"] = l.Start,
                ["end"] = l.End,
                ["clips"] = l.Clips.Count,
                ["auditioning"] = s.AuditioningTake is { } info && info.TrackId == track.Id && info.TakeId == l.Id
            }).ToArray()) };
        });
        r.Register(new("takes.audition", "Audition Take",
            "Hear a take through its channel without changing the comp or Undo.",
            [trackIdParam, Param("takeId", Size.Integer, "Take id.", true), Param("start", Size.Number, "Optional range start.", false), Param("end", Size.Number, "Optional range end.", false)]),
            a =>
            {
                // Start and end are optional on their own. An omitted bound reaches AuditionTake
                // as null, so either end of the range can be left open.
                s.AuditionTake(a.Id("trackId"), a.Id("takeId"),
                    a.Has("start") ? a.Number("start") : null, a.Has("end") ? a.Number("end") : null);
                return null;
            });
        r.Register(new("takes.stopAudition", "Stop Take Audition", "Restore arrangement playback; the comp remains unchanged."),
            _ => { s.StopTakeAudition(); return null; });
        r.Register(new("clip.setCrossfade", "Set Audio Crossfade",
            "Set a linked crossfade between neighbouring audio clips; zero removes it.",
            [trackIdParam, Param("leftClipId", Size.Integer, "Left clip id.", true), Param("rightClipId", Size.Integer, "Right clip id.", true), Param("length", Size.Number, "Length in beats;0 removes.", true)],
            Undoable: true), a =>
            {
                // All four values go to SetAudioCrossfade unchanged. The length, including the
                // zero that the command text says removes the fade, is interpreted by the session.
                s.SetAudioCrossfade(a.Id("trackId"), a.Id("leftClipId"), a.Id("rightClipId"), a.Number("length"));
                return null;
            });
        r.Register(new("clip.setCrossfadeShape", "Crossfade Shape",
            "Set matching linear/equal-power fade curves on a linked audio pair.",
            [trackIdParam, Param("leftClipId", Size.Integer, "Left clip id.", true), Param("rightClipId", Size.Integer, "Right clip id.", true),
             Param("shape", Size.String, "linear or equalPower.", true), Param("curve", Size.Number, "Symmetric easing-1..1; omit to retain.", false)],
            Undoable: true), a =>
        {
            // The match is exact and case-sensitive, so "Linear" or "equal-power" are rejected
            // here and the session is never called.
            AudioFadeShape shape = a.String("shape") switch
            {
                "linear" => AudioFadeShape.Linear,
                "equalPower" => AudioFadeShape.EqualPower,
                _ => throw new ArgumentException("Choose linear or equalPower.")
            };
            // OptionalNumber gives null when curve is omitted, which the command text describes as
            // keeping the pair's current easing.
            s.SetAudioCrossfadeShape(a.Id("trackId"), a.Id("leftClipId"), a.Id("rightClipId"), shape, a.OptionalNumber("curve"));
            return null;
        });
        r.Register(new("takes.capture", "Capture Take", "Preserve current arrangement clips in a take lane.",
            [trackIdParam, Param("name", Size.String, "Optional name.", false)], "{id}", true), a =>
            new JsonObject { ["id"] = s.CaptureTake(a.Id("trackId"), a.Has("name") ? a.String("name") : null) });
        r.Register(new("takes.rename", "Rename Take", "Rename an archived take.",
            [trackIdParam, Param("takeId", Size.Integer, "Take id.", true), Param("name", Size.String, "Name.", true)], Undoable: true), a =>
        {
            // RenameTake receives the track and take ids plus the new name. Unlike capture, the
            // name is required here.
            s.RenameTake(a.Id("trackId"), a.Id("takeId"), a.String("name"));
            return null;
        });
        r.Register(new("takes.delete", "Delete Take", "Remove a lane; promoted clips remain in the arrangement.",
            [trackIdParam, Param("takeId", Size.Integer, "Take id.", true)], Undoable: true), a =>
        {
            // Only the track and take ids are passed. The command text says clips already promoted
            // into the arrangement stay there.
            s.DeleteTake(a.Id("trackId"), a.Id("takeId"));
            return null;
        });
        r.Register(new("takes.comp", "Comp Take Range", "Replace an arrangement range from a take, preserving originals and gaps.",
            [trackIdParam, Param("takeId", Size.Integer, "Take id.", true), Param("start", Size.Number, "Range start beat.", true),
             Param("end", Size.Number, "Range end beat.", true)], Undoable: true), a =>
        {
            // Both range bounds are required here, unlike takes.audition where either may be
            // omitted.
            s.CompTakeRange(a.Id("trackId"), a.Id("takeId"), a.Number("start"), a.Number("end"));
            return null;
        });
    }

    /// <summary>
    /// Adds the commands that list, save, insert and delete templates, start a project from one,
    /// and choose the default project template.
    /// </summary>
    private static void RegisterTemplates(CommandRegistry r, DawSession s)
    {
        r.Register(new("template.list", "List Templates",
            "Track or project templates: factory ones first, then the user library.",
            [Param("kind", Size.String, "track or project (default project).", false)],
            "[{ id, name, kind, factory, description, tracks, includesClips, default }]"), a =>
        {
            // With no kind argument, the project templates are listed.
            TemplateKind kind = ParseKind(a.Has("kind") ? a.String("kind") : "project");
            // When no default is stored, "factory:default" stands in. For example, with nothing
            // set, the factory default entry is the one reported with default = true. Track
            // listings use null, so no entry there is compared against a default.
            string? defaultId = kind == TemplateKind.Project ? s.Templates.DefaultProjectTemplate ?? "factory:default" : null;
            return new JsonArray(s.ListTemplates(kind).Select(t => (JsonNode)new JsonObject
            {
                ["id"] = t.Id, ["name"] = t.Name, ["kind"] = kind == TemplateKind.Track ? "track" : "project",
                ["factory"] = t.IsFactory, ["description"] = t.Description, ["tracks"] = t.Tracks,
                ["includesClips"] = t.IncludesClips, ["default"] = t.Id == defaultId
            }).ToArray());
        });
        r.Register(new("template.saveTracks", "Save as Track Template",
            "Save tracks (groups with their contents) as a track template: devices, presets, routing, sends with "
            + "their returns, colors and names. Clips only with includeClips.",
            [Param("name", Size.String, "Template name (the same name replaces it).", true),
             Param("trackIds", Size.IntegerList, "Tracks; default the selected track.", false),
             Param("includeClips", Size.Boolean, "Also save clips, takes, Session clips with clip effects and automation.", false),
             Param("description", Size.String, "Short description.", false)], "{ id, name }") { AllowInScripts = false }, a =>
        {
            // Ids from trackIds are cast to ulong one by one. Without the argument, the list holds
            // only the selected track, and having no selection throws.
            List<ulong> tracks = a.Has("trackIds")
                ? a.IntegerList("trackIds").Select(i => (ulong)i).ToList()
                : [s.SelectedTrackId ?? throw new ArgumentException("Select a track first.")];
            TemplateInfo info = s.SaveTrackTemplate(a.String("name"), tracks,
                a.Has("includeClips") && a.Boolean("includeClips"), a.Has("description") ? a.String("description") : "");
            return new JsonObject { ["id"] = info.Id, ["name"] = info.Name };
        });
        r.Register(new("template.insertTracks", "Insert Track Template",
            "Insert a track template after the selected track; its sends join returns of the same name or bring their own.",
            [Param("id", Size.String, "Template id (see template.list kind=track).", true),
             Param("index", Size.Integer, "Position among the non-return tracks.", false)], "{ trackIds }", true) { AllowInScripts = false },
            a => new JsonObject
            {
                ["trackIds"] = new JsonArray(s.InsertTrackTemplate(a.String("id"),
                    a.Has("index") ? a.Integer("index") : null).Select(id => (JsonNode)JsonValue.Create(id)).ToArray())
            });
        r.Register(new("template.saveProject", "Save as Project Template",
            "Save the project as a project template: tempo, time signature, tracks, returns, Master chain, markers, scale. "
            + "Clips only with includeClips.",
            [Param("name", Size.String, "Template name (the same name replaces it).", true),
             Param("includeClips", Size.Boolean, "Also save clips, chords and automation.", false),
             Param("description", Size.String, "Short description.", false),
             Param("makeDefault", Size.Boolean, "Start new projects from it.", false)], "{ id, name }") { AllowInScripts = false }, a =>
        {
            TemplateInfo info = s.SaveProjectTemplate(a.String("name"),
                a.Has("includeClips") && a.Boolean("includeClips"), a.Has("description") ? a.String("description") : "");
            // The default is set only after SaveProjectTemplate returns, because it needs the id
            // that the save produced.
            if (a.Has("makeDefault") && a.Boolean("makeDefault"))
            {
                s.Templates.DefaultProjectTemplate = info.Id;
            }
            return new JsonObject { ["id"] = info.Id, ["name"] = info.Name };
        });
        r.Register(new("template.newProject", "New Project from Template",
            "Close the current project and start a new, unsaved one from a project template.",
            [Param("id", Size.String, "Project template id (see template.list).", true)])
            { AllowInScripts = false, MacroBoundary = ActionMacroBoundary.Project }, a =>
        {
            // Only the template id is passed. The MacroBoundary setting above marks this command
            // with the Project boundary.
            s.NewProjectFromTemplate(a.String("id"));
            return null;
        });
        r.Register(new("template.setDefault", "Set Default Template",
            "The project template New Project starts from; empty — the built-in default set.",
            [Param("id", Size.String, "Project template id, or empty.", true)]) { AllowInScripts = false }, a =>
        {
            string id = a.String("id");
            s.Templates.DefaultProjectTemplate = id.Length == 0 || id == "factory:default" ? null : id;
            return null;
        });
        r.Register(new("template.delete", "Delete Template", "Delete one of your track or project templates.",
            [Param("id", Size.String, "User template id.", true)]) { AllowInScripts = false }, a =>
        {
            // The id is passed as given; the session decides which templates it can delete.
            s.DeleteTemplate(a.String("id"));
            return null;
        });
    }

    /// <summary>
    /// Accepts the singular or plural word, matched case-sensitively. For example, "Track" throws.
    /// </summary>
    private static TemplateKind ParseKind(string kind) => kind switch
    {
        "track" or "tracks" => TemplateKind.Track,
        "project" or "projects" => TemplateKind.Project,
        _ => throw new ArgumentException("kind must be track or project.")
    };

    /// <summary>
    /// TryParse ignores case, so "linear" gives Linear. IsDefined is needed because TryParse also
    /// accepts numeric text such as "7", producing a value with no named member. Such values are
    /// rejected here.
    /// </summary>
    private static TempoShape TempoShapeOf(string text) => Enum.TryParse(text, true, out TempoShape shape)
        && Enum.IsDefined(shape)
        ? shape : throw new ArgumentException("Tempo shape must be Step, Linear, Exponential or Bezier.");

    /// <summary>
    /// Adds the commands that read, toggle, edit, clear and replace the project's tempo map.
    /// </summary>
    private static void RegisterTempoMap(CommandRegistry r, DawSession s)
    {
        r.Register(new("tempo.state", "Tempo Map", "Tempo points/shapes and audible tempo."), _ =>
            new JsonObject
            {
                ["enabled"] = s.Project.TempoMap.Enabled,
                ["baseBpm"] = s.Project.Tempo,
                ["bpm"] = s.Engine.GetTransportState().Tempo,
                ["points"] = new JsonArray(s.Project.TempoMap.Points.Select(p => (JsonNode)new JsonObject
                {
                    ["id"] = p.Id,
                    ["beat"] = p.Beat,
                    ["bpm"] = p.Bpm,
                    ["shape"] = p.Shape.ToString(),
                    ["control1X"] = p.Control1X,
                    ["control1Bpm"] = p.Control1Bpm,
                    ["control2X"] = p.Control2X,
                    ["control2Bpm"] = p.Control2Bpm
                }).ToArray())
            });
        r.Register(new("tempo.setEnabled", "Enable Tempo Map",
            "Toggle the map; enabling an empty map creates beat 0.",
            [Param("enabled", Size.Boolean, "Enable.", true)], Undoable: true), a =>
        {
            // The flag goes straight to the session. The command text says enabling an empty map
            // creates a point at beat 0.
            s.SetTempoMapEnabled(a.Boolean("enabled"));
            return null;
        });
        r.Register(new("tempo.addPoint", "Add Tempo Point",
            "Add a BPM point with an outgoing transition.",
            [Param("beat", Size.Number, "Beat 0..1e9.", true), Param("bpm", Size.Number, "BPM 20..999.", true),
             Param("shape", Size.String, "Step / Linear / Exponential / Bezier to next point.", false)], "{id}", true), a =>
            new JsonObject { ["id"] = s.AddTempoPoint(a.Number("beat"), a.Number("bpm"), TempoShapeOf(a.String("shape", nameof(TempoShape.Step)))) });
        r.Register(new("tempo.movePoint", "Move Tempo Point",
            "Move a point or edit BPM; beat 0 is pinned.",
            [Param("id", Size.Integer, "Point id.", true), Param("beat", Size.Number, "Beat.", false), Param("bpm", Size.Number, "BPM.", false),
             Param("shape", Size.String, "Step / Linear / Exponential / Bezier.", false)],
            Undoable: true), a =>
        {
            // Each omitted field goes to MoveTempoPoint as null, so one call can change the beat,
            // the bpm or the shape alone.
            s.MoveTempoPoint(a.Id("id"), a.Has("beat") ? a.Number("beat") : null, a.Has("bpm") ? a.Number("bpm") : null,
                a.Has("shape") ? TempoShapeOf(a.String("shape")) : null);
            return null;
        });
        r.Register(new("tempo.setCurve", "Edit Tempo Bezier",
            "Set outgoing Bezier handles; X is segment fraction 0..1, BPM 20..999. Reset restores a straight control polygon.",
            [Param("id", Size.Integer, "Point id.", true), Param("control1X", Size.Number, "First handle fraction.", false),
             Param("control1Bpm", Size.Number, "First handle BPM.", false), Param("control2X", Size.Number, "Second handle fraction.", false),
             Param("control2Bpm", Size.Number, "Second handle BPM.", false), Param("reset", Size.Boolean, "Restore default handles.", false)], Undoable: true), a =>
        {
            // Each handle value is null when omitted, and reset defaults to false, so a call may
            // set any subset of the four handle values.
            s.SetTempoCurve(a.Id("id"), a.Has("control1X") ? a.Number("control1X") : null,
                a.Has("control1Bpm") ? a.Number("control1Bpm") : null, a.Has("control2X") ? a.Number("control2X") : null,
                a.Has("control2Bpm") ? a.Number("control2Bpm") : null, a.Boolean("reset", false));
            return null;
        });
        r.Register(new("tempo.removePoint", "Delete Tempo Point",
            "Delete a point after beat 0.", [Param("id", Size.Integer, "Point id.", true)], Undoable: true), a =>
        {
            // Only the point id is passed; the command text says the beat-0 point cannot be
            // removed.
            s.RemoveTempoPoint(a.Id("id"));
            return null;
        });
        r.Register(new("tempo.clear", "Clear Tempo Map",
            "Remove points and disable automation.", Undoable: true), _ =>
        {
            // Takes no arguments. The command text says it removes the points and disables the
            // map.
            s.ClearTempoMap();
            return null;
        });
        r.Register(new("tempo.setPoints", "Set Tempo Map",
            "Replace map with sorted points starting at 0.", [Param("points", Size.Json, "[{beat,bpm,shape?}]", true)], Undoable: true), a =>
        {
            // Every point is built with id 0, and the new ids are left to the session. Beat and
            // bpm are required through NumberOf. Handle X values default to 1/3 and 2/3, and
            // handle BPMs to null. For example, {beat:4,bpm:140} becomes a Step point with handles
            // at 1/3 and 2/3 and no handle BPMs.
            TempoMapPoint[] points = (a.Json("points") as JsonArray ?? throw new ArgumentException("points must be an array."))
                .Select(p => new TempoMapPoint(
                    0, a.NumberOf(p?["beat"], "beat"), a.NumberOf(p?["bpm"], "bpm"),
                    TempoShapeOf((p?["shape"]?.GetValue<string>()) ?? nameof(TempoShape.Step)),
                    p?["control1X"] is { } c1x ? a.NumberOf(c1x, "control1X") : 1.0 / 3.0, p?["control1Bpm"] is { } c1b ? a.NumberOf(c1b, "control1Bpm") : null,
                    p?["control2X"] is { } c2x ? a.NumberOf(c2x, "control2X") : 2.0 / 3.0, p?["control2Bpm"] is { } c2b ? a.NumberOf(c2b, "control2Bpm") : null))
                .ToArray();
            // The whole array is handed over in one call, so the old map is replaced at once
            // rather than point by point.
            s.SetTempoPoints(points);
            return null;
        });
    }
}
