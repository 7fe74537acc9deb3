/*
 * Registers the DAW commands for track state, track alternatives, transition review and audition,
 * generated transition sounds, and project tuning. Each registration pairs a CommandInfo (name,
 * title, description, parameters, result shape) with a handler lambda. The handler reads typed
 * arguments, calls one DawSession method on the captured session `s`, and returns a JSON node, or
 * null when there is nothing to report. Two helpers build the JSON for a joint and for the
 * audition state. The transition listing and every audition command share them, so all of these
 * return the same shape.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    /// <summary>
    /// Handlers here that only change state return null, so the caller gets no result body.
    /// Validation of ids and of the alternative's ownership is left to the DawSession methods.
    /// </summary>
    private static void RegisterTrackStates(CommandRegistry r, DawSession s)
    {
        r.Register(new CommandInfo("track.setDisabled", "Disable Track",
            "Disable or enable a track (as in Cubase): a disabled track is silent, costs no CPU and unloads its plug-ins; a disabled group switches off its tracks.",
            [TrackIdParam, Param("disabled", CommandParamType.Boolean, "Disabled.", required: true)]),
            a => { s.SetTrackDisabled(a.Id("trackId"), a.Boolean("disabled")); return null; });
        r.Register(new CommandInfo("track.setHidden", "Hide Track",
            "Hide or show a track in the arrangement, Session and mixer; tracks in a hidden group are hidden too.",
            [TrackIdParam, Param("hidden", CommandParamType.Boolean, "Hidden.", required: true)]),
            a => { s.SetTrackHidden(a.Id("trackId"), a.Boolean("hidden")); return null; });
        // The reported count is whatever ShowAllTracks returns, wrapped as { count }.
        r.Register(new CommandInfo("track.showAll", "Show All Tracks",
            "Show every hidden track.", [], Result: "{ count }"), _ => new JsonObject { ["count"] = s.ShowAllTracks() });
        // Builds one entry per alternative in the track's Alternatives order. `active` marks the
        // one whose id equals ActiveAlternative.
        r.Register(new CommandInfo("track.alternatives", "Track Alternatives",
            "The track's alternatives (as in Logic): other versions of its arrangement clips.",
            [TrackIdParam], "{ alternatives: [{ id, name, clips, active }] }", false),
            a =>
            {
                // An unknown track id becomes an ArgumentException here, before any JSON is built,
                // instead of a null dereference inside the projection.
                var track = s.Project.FindTrack(a.Id("trackId")) ?? throw new ArgumentException("Unknown track.");
                return new JsonObject
                {
                    ["alternatives"] = new JsonArray(track.Alternatives.Select<TrackAlternative, JsonNode>(x => new JsonObject
                    {
                        ["id"] = x.Id,
                        ["name"] = x.Name,
                        // the current one's clips are live, an alternative's are stashed
                        ["clips"] = x.Id == track.ActiveAlternative ? track.Clips.Count : x.Clips.Count,
                        ["active"] = x.Id == track.ActiveAlternative,
                    }).ToArray()),
                };
            });
        // `duplicate` falls back to true when absent, so a bare call copies the current clips. A
        // missing name is passed as null, so the session chooses the name. The new alternative's
        // id is returned so a caller can select or rename it later.
        r.Register(new CommandInfo("track.newAlternative", "New Track Alternative",
            "Start a new version of the track's arrangement clips, empty or as a copy of the current one; the current clips stay as an alternative.",
            [TrackIdParam,
             Param("duplicate", CommandParamType.Boolean, "Copy the current clips (default true).", required: false),
             Param("name", CommandParamType.String, "Name (default A, B, C…).", required: false)],
            Result: "{ id }"),
            a => new JsonObject
            {
                ["id"] = s.NewTrackAlternative(a.Id("trackId"),
                    a.Boolean("duplicate", true), a.Has("name") ? a.String("name") : null),
            });
        // Both ids go through a.Id, so the alternative id is read the same way as the track id,
        // although it is declared as an Integer parameter.
        r.Register(new CommandInfo("track.selectAlternative", "Select Track Alternative",
            "Switch the track to another alternative.",
            [TrackIdParam, Param("alternativeId", CommandParamType.Integer, "Alternative id.", required: true)]),
            a => { s.SelectTrackAlternative(a.Id("trackId"), a.Id("alternativeId")); return null; });
        r.Register(new CommandInfo("track.renameAlternative", "Rename Track Alternative",
            "Rename an alternative.",
            [TrackIdParam,
             Param("alternativeId", CommandParamType.Integer, "Alternative id.", required: true),
             Param("name", CommandParamType.String, "Name.", required: true)]),
            a => { s.RenameTrackAlternative(a.Id("trackId"), a.Id("alternativeId"), a.String("name")!); return null; });
        // Choosing a neighbour when the active alternative is deleted happens inside
        // DeleteTrackAlternative; this handler only forwards the two ids.
        r.Register(new CommandInfo("track.deleteAlternative", "Delete Track Alternative",
            "Delete an alternative; deleting the active one switches to its neighbour.",
            [TrackIdParam, Param("alternativeId", CommandParamType.Integer, "Alternative id.", required: true)]),
            a => { s.DeleteTrackAlternative(a.Id("trackId"), a.Id("alternativeId")); return null; });
    }

    /// <summary>
    /// Registers the commands that list section joints, record a review per joint, and step through
    /// a timed audition of them. The audition commands return the state from TransitionAuditionJson
    /// after acting, so each reply already shows where the audition now stands.
    /// </summary>
    private static void RegisterTransitionAudition(CommandRegistry r, DawSession s)
    {
        r.Register(new CommandInfo("arrangement.transitions", "Transitions",
            "The joints between the arrangement sections (the start of every section after the first) with the review of each: none, weak or ok.",
            [Param("mode", CommandParamType.String, "all (default), unreviewed, weak or drops.", required: false)],
            "[{ id, number, beat, bar, position, from, to, fromKind, toKind, drop, state }]", false),
            a =>
            {
                // The default text is the lowercased name of TransitionAuditionMode.All, so an
                // absent `mode` takes the same path through ParseMode as an explicit "all".
                var mode = TransitionAuditionPlan.ParseMode(a.String("mode", TransitionAuditionMode.All.ToString().ToLowerInvariant()));
                // Joints are filtered by TransitionAuditionPlan.Matches against the parsed mode
                // and then serialized one by one. If nothing matches, the result is an empty
                // array, not an error.
                return new JsonArray(s.TransitionJoints()
                    .Where(j => TransitionAuditionPlan.Matches(j, mode))
                    .Select(j => (JsonNode)TransitionJointJson(s, j)).ToArray());
            });
        // The id is the marker id of the section the transition leads into, the same value
        // TransitionJointJson emits as `id`. The state text is parsed before the session is
        // called, so the session never sees raw text.
        r.Register(new CommandInfo("marker.setTransitionState", "Mark Transition",
            "Review of the transition into a section: weak (needs work), ok or none. One Undo step.",
            [Param("id", CommandParamType.Integer, "Id of the section the transition leads into (arrangement.transitions).", required: true),
             Param("state", CommandParamType.String, "none, weak or ok.", required: true)]),
            a => { s.SetTransitionReview(a.Id("id"), TransitionAuditionPlan.ParseReview(a.String("state")!)); return null; });
        r.Register(new CommandInfo("transport.auditionTransitions", "Audition Transitions",
            "Play a few bars before and after every section boundary, one after another, then stop and return to where the play position was. The song loop is off meanwhile.",
            [Param("mode", CommandParamType.String, "all (default), unreviewed, weak or drops (into or out of a Drop, Peak or Chorus section).", required: false),
             Param("bars", CommandParamType.Integer, "Bars before and after the boundary, 1..8 (default: the project's setting, 2); remembered.", required: false),
             Param("startId", CommandParamType.Integer, "Start from the transition into this section (default: the first one).", required: false)],
            "{ active, bars, mode, index, count, from, to, joint: { id, number, beat, bar, position, from, to, fromKind, toKind, drop, state } }", false),
            a =>
            {
                // Absent `bars` and `startId` are passed as null so the session applies its own
                // fallbacks: the stored audition bars and the first matching joint. The mode text
                // is parsed the same way as in arrangement.transitions.
                s.AuditionTransitions(TransitionAuditionPlan.ParseMode(a.String("mode", TransitionAuditionMode.All.ToString().ToLowerInvariant())),
                    a.Has("bars") ? a.Integer("bars") : null, a.Has("startId") ? a.Id("startId") : null);
                // The state is read back right after starting, so the reply reflects the audition
                // the session actually set up.
                return TransitionAuditionJson(s);
            });
        // Advancing past the last joint is handled by the session; the JSON built afterwards then
        // reports whatever state remains, possibly inactive.
        r.Register(new CommandInfo("transport.auditionNext", "Next Transition",
            "While auditioning transitions: skip to the next one now (after the last one the audition ends).",
            [], "{ active, bars, mode, index, count, from, to, joint: { id, number, beat, bar, position, from, to, fromKind, toKind, drop, state } }", false),
            _ => { s.AuditionNextTransition(); return TransitionAuditionJson(s); });
        r.Register(new CommandInfo("transport.auditionPrevious", "Previous Transition",
            "While auditioning transitions: go back to the previous one.",
            [], "{ active, bars, mode, index, count, from, to, joint: { id, number, beat, bar, position, from, to, fromKind, toKind, drop, state } }", false),
            _ => { s.AuditionPreviousTransition(); return TransitionAuditionJson(s); });
        // Replay only asks the session to restart the current joint, and the reply is the
        // unchanged audition state.
        r.Register(new CommandInfo("transport.auditionReplay", "Replay Transition",
            "While auditioning transitions: play the current one again from its lead-in.",
            [], "{ active, bars, mode, index, count, from, to, joint: { id, number, beat, bar, position, from, to, fromKind, toKind, drop, state } }", false),
            _ => { s.ReplayTransition(); return TransitionAuditionJson(s); });
        // `stopped` carries the return value of StopTransitionAudition, not a fixed true.
        r.Register(new CommandInfo("transport.auditionStop", "Stop Auditioning Transitions",
            "Stop the audition and playback and return to where the play position was.",
            [], "{ stopped }", false),
            _ => new JsonObject { ["stopped"] = s.StopTransitionAudition() });
        r.Register(new CommandInfo("transport.auditionState", "Transition Audition State",
            "Whether transitions are being auditioned, and which one plays.",
            [], "{ active, bars, mode, index, count, from, to, joint: { id, number, beat, bar, position, from, to, fromKind, toKind, drop, state } }", false),
            _ => TransitionAuditionJson(s));
        // The declared range 1..8 is the documented contract; this handler forwards the integer
        // unchanged and leaves checking to SetAuditionBars.
        r.Register(new CommandInfo("transport.setAuditionBars", "Set Audition Bars",
            "Bars played before and after a section boundary by Audition Transitions (1..8); kept in the project.",
            [Param("bars", CommandParamType.Integer, "1..8 bars.", required: true)], "null", false),
            a => { s.SetAuditionBars(a.Integer("bars")); return null; });
    }

    /// <summary>
    /// Converts the joint's beat to a bar and beat using the project's current time signature, so
    /// `bar` and `position` change if the signature changes while `beat` does not. Section kinds
    /// are lowercased enum names, and the review is rendered by TransitionAuditionPlan.Name, so it
    /// uses the same words that ParseReview accepts.
    /// </summary>
    internal static JsonObject TransitionJointJson(DawSession s, TransitionJoint j)
    {
        var p = MusicalPosition.FromBeats(j.Beat, s.Project.TimeSignature);
        return new JsonObject
        {
            ["id"] = j.MarkerId,
            ["number"] = j.Number,
            ["beat"] = j.Beat,
            ["bar"] = p.Bar,
            ["position"] = $"{p.Bar}.{p.Beat}",
            ["from"] = j.From,
            ["to"] = j.To,
            ["fromKind"] = j.FromKind.ToString().ToLowerInvariant(),
            ["toKind"] = j.ToKind.ToString().ToLowerInvariant(),
            ["drop"] = j.IsDrop,
            ["state"] = TransitionAuditionPlan.Name(j.Review),
        };
    }

    /// <summary>The audition state as JSON (the CLI renders it from this).</summary>
    public static JsonObject TransitionAuditionJson(DawSession s)
    {
        // The property pattern only checks for a non-null audition; `status` is either that object
        // or null.
        var status = s.TransitionAudition is { } a ? a : null;
        // When no audition runs, only `active` and the project's stored AuditionBars are reported,
        // so a client can show the bar setting before starting. During an audition the zero-based
        // Index is shifted for display: Index 0 of Count 5 is reported as index 1, and Index 4 as
        // index 5.
        return status is null ? new JsonObject { ["active"] = false, ["bars"] = s.TransportSettings.AuditionBars }
            : new JsonObject
            {
                ["active"] = true,
                ["bars"] = status.Bars,
                ["mode"] = TransitionAuditionPlan.Name(status.Mode),
                ["index"] = status.Index + 1,
                ["count"] = status.Count,
                ["from"] = status.From,
                ["to"] = status.To,
                ["joint"] = TransitionJointJson(s, status.Joint),
            };
    }

    /// <summary>
    /// Both commands here are marked AllowInScripts = false, so they are excluded wherever the
    /// registry honours that flag.
    /// </summary>
    private static void RegisterTransitionFx(CommandRegistry r, DawSession s)
    {
        // Lists TransitionFx.Names as plain strings; these are the kind names fx.generate expects.
        r.Register(new CommandInfo("fx.kinds", "Transition FX Kinds",
            "The transition sounds the generator makes.",
            [], "[name]", false),
            _ => new JsonArray(TransitionFx.Names.Select(n => (JsonNode)n).ToArray()));
        r.Register(new CommandInfo("fx.generate", "Generate Transition",
            "Generate a riser, impact or sweep — a Riser preset played by a note on a MIDI track (or bounced to audio); a riser ends at `at`, the others start there.",
            [Param("kind", CommandParamType.String, "Noise Riser, Synth Riser, Shepard Riser, Downlifter, Whoosh, Impact or Reverse Swell.", required: true),
             Param("bars", CommandParamType.Number, "Length in bars (0.25…32).", required: true),
             Param("at", CommandParamType.Number, "Beat (default: the insert marker).", required: false),
             Param("trackId", CommandParamType.Integer, "A MIDI track with a Riser to use (default: the kind's track, created when missing).", required: false),
             Param("audio", CommandParamType.Boolean, "Bounce it to an audio track (default false: a playable Riser).", required: false)],
            Result: "{ trackId, clipId }") { AllowInScripts = false },
            a =>
            {
                // An absent `at` falls back to the session's StartMarker. A missing track id is
                // passed as null so the session picks or creates the kind's track. `audio` is true
                // only when the argument is present and true. The result tuple is unpacked into
                // the two ids of the JSON reply.
                var (trackId, clipId) = s.GenerateTransition(a.String("kind")!, a.Number("bars"),
                    a.OptionalNumber("at") ?? s.StartMarker,
                    a.Has("trackId") ? a.Id("trackId") : null,
                    audio: a.Has("audio") && a.Boolean("audio"));
                return new JsonObject { ["trackId"] = trackId, ["clipId"] = clipId };
            });
        r.Register(new CommandInfo("fx.addToStructure", "Add Transitions to Structure",
            "A riser into every Drop/Peak/Chorus section and an impact on it.",
            [Param("riserBars", CommandParamType.Number, "Longest riser in bars (default 8).", required: false),
             Param("riser", CommandParamType.String, "Riser kind (default Noise Riser; empty — none).", required: false),
             Param("impact", CommandParamType.String, "Impact kind (default Impact; empty — none).", required: false)],
            Result: "{ drops }") { AllowInScripts = false },
            a =>
            {
                // Absent arguments fall back to 8 bars, "Noise Riser" and "Impact". A present
                // empty string is passed through unchanged, so turning a part off (as the
                // description states) is handled inside AddTransitionsToStructure. `drops` is
                // whatever that method returns.
                var drops = s.AddTransitionsToStructure(a.OptionalNumber("riserBars") ?? 8,
                    a.Has("riser") ? a.String("riser") : "Noise Riser",
                    a.Has("impact") ? a.String("impact") : "Impact");
                return new JsonObject { ["drops"] = drops };
            });
    }

    /// <summary>
    /// Registers tuning commands. A null ProjectTuning stands for standard 12-TET at A4 = 440 Hz,
    /// and every reader here falls back to those values.
    /// </summary>
    private static void RegisterTuning(CommandRegistry r, DawSession s)
    {
        r.Register(new CommandInfo("tuning.list", "List Tunings",
            "Factory tunings by category (ids for tuning.set), plus standard and edo:<steps>.",
            [], "[{ id, name, category, degrees }]", false),
            _ =>
            {
                // The standard entry is a fixed first item with 12 degrees; the factory tunings
                // follow in FactoryTunings.All order, each with its degree count computed from the
                // tuning.
                var items = new List<JsonNode>
                { new JsonObject { ["id"] = "standard", ["name"] = "Standard (12-TET, A4 = 440 Hz)",
                    ["category"] = "Standard", ["degrees"] = 12 } };
                items.AddRange(FactoryTunings.All.Select<FactoryTunings.Entry, JsonNode>(
                    e => new JsonObject { ["id"] = e.Id, ["name"] = e.Tuning.Name,
                        ["category"] = e.Category, ["degrees"] = Tuning.DegreeCount(e.Tuning) }));
                return new JsonArray([.. items]);
            });
        r.Register(new CommandInfo("tuning.get", "Get Tuning",
            "The project tuning and the pitch of every key (fractional 12-TET notes, cents from the nearest semitone).",
            [], "{ name, standard, degrees, concertA, keyboard, scale, keys: [{ key, pitch, cents, degree, mapped }] }",
            false),
            _ =>
            {
                // The tuning is read once, and each field below uses null-conditional access with
                // a standard fallback: name "Standard", concertA 440, standard true, keyboard
                // false.
                var t = s.ProjectTuning;
                // Per-key values come from s.TunedKeys. Pitch is rounded to 6 decimals and cents
                // to 2, so a key at 60.0012345 is reported as pitch 60.001235. Tuning.DegreeCount
                // is given the tuning even when it is null.
                return new JsonObject
                {
                    ["name"] = t?.Name ?? "Standard",
                    ["standard"] = t is null,
                    ["degrees"] = Tuning.DegreeCount(t),
                    ["concertA"] = t?.ConcertA ?? 440,
                    ["keyboard"] = t?.Keyboard is not null,
                    ["scale"] = t?.Scale,
                    ["keys"] = new JsonArray(s.TunedKeys.Select<TunedKey, JsonNode>(k => new JsonObject
                    {
                        ["key"] = k.Key,
                        ["pitch"] = Math.Round(k.Pitch, 6),
                        ["cents"] = Math.Round(k.Cents, 2),
                        ["degree"] = k.Degree,
                        ["mapped"] = k.Mapped,
                    }).ToArray()),
                };
            });
        // The id text is forwarded as is; recognising standard, a factory id or edo:<steps> is
        // done by SetTuningById.
        r.Register(new CommandInfo("tuning.set", "Set Tuning",
            "Set the project tuning: standard, a factory id (see tuning.list) or edo:<steps> (equal divisions of the octave).",
            [Param("id", CommandParamType.String, "Tuning id.", required: true)]),
            a => { s.SetTuningById(a.String("id")!); return null; });
        r.Register(new CommandInfo("tuning.setScala", "Set Scala Tuning",
            "Set the project tuning from Scala text: a scale (.scl) and an optional keyboard mapping (.kbm).",
            [Param("scale", CommandParamType.String, ".scl text.", required: true),
             Param("keyboard", CommandParamType.String, ".kbm text.", required: false),
             Param("name", CommandParamType.String, "Name (default: the scale description).", required: false)]),
            a =>
            {
                // The scale text is parsed only to get its description for the default name; the
                // raw text itself is what gets stored in the TuningModel. If parsing throws,
                // SetTuning is never reached and the current tuning stays.
                var scl = a.String("scale")!;
                var desc = ScalaScale.Parse(scl).Description;
                // The name is chosen in order: an explicit name, then a non-empty description,
                // then "Scala tuning". The concert A of the current tuning is carried over, or 440
                // without one, so loading a new scale keeps the A4 setting.
                s.SetTuning(new TuningModel(a.Has("name") ? a.String("name")!
                        : desc.Length > 0 ? desc : "Scala tuning",
                    scl, a.Has("keyboard") ? a.String("keyboard") : null,
                    s.ProjectTuning?.ConcertA ?? 440));
                return null;
            });
        // Reads files from disk and returns the name of the tuning ImportScala produced. This is
        // one reason it is barred from scripts.
        r.Register(new CommandInfo("tuning.importScala", "Import Scala Tuning",
            "Read a Scala scale file (.scl) and an optional keyboard mapping (.kbm) as the project tuning.",
            [Param("path", CommandParamType.String, "Path of the .scl file.", required: true),
             Param("keyboard", CommandParamType.String, "Path of a .kbm file.", required: false)],
            Result: "{ name }") { AllowInScripts = false },
            a => new JsonObject
            {
                ["name"] = s.ImportScala(a.String("path")!, a.Has("keyboard") ? a.String("keyboard") : null).Name,
            });
        r.Register(new CommandInfo("tuning.importKeyboard", "Import Keyboard Mapping",
            "Read a Scala keyboard mapping (.kbm) for the project tuning; an empty path removes it.",
            [Param("path", CommandParamType.String, "Path of the .kbm file, or empty.", required: true)]) { AllowInScripts = false },
            a =>
            {
                // An empty path is turned into null, which is how ImportKeyboardMapping is told to
                // drop the mapping instead of reading a file.
                var p = a.String("path")!;
                s.ImportKeyboardMapping(p.Length == 0 ? null : p);
                return null;
            });
        // The 380…500 Hz range is stated in the description only; the value goes to
        // SetConcertPitch unchecked here.
        r.Register(new CommandInfo("tuning.setConcertPitch", "Set Concert Pitch",
            "Frequency of A4 (380…500 Hz) for the project tuning.",
            [Param("hz", CommandParamType.Number, "A4 in Hz.", required: true)]),
            a => { s.SetConcertPitch(a.Number("hz")); return null; });
        r.Register(new CommandInfo("track.setTuningRetune", "Set Tuning Retune",
            "How a plug-in or External Instrument on a MIDI track plays the project tuning: off, mpe (a channel per note) or pitchbend (one channel).",
            [TrackIdParam, Param("mode", CommandParamType.String, "off, mpe or pitchbend.", required: true),
             Param("bendRange", CommandParamType.Number, "Pitch-bend range of the instrument, semitones (MPE 48, pitch bend 2).", required: false)]),
            a =>
            {
                // The mode text must match exactly and in lowercase; any other value, including
                // "MPE", throws before the track is touched. An absent bend range goes through as
                // null so the session picks a default.
                var mode = a.String("mode")! switch
                {
                    "off" => TuningRetune.Off,
                    "mpe" => TuningRetune.Mpe,
                    "pitchbend" => TuningRetune.PitchBend,
                    _ => throw new ArgumentException("mode must be off, mpe or pitchbend."),
                };
                s.SetTrackTuningRetune(a.Id("trackId"), mode, a.Has("bendRange") ? a.Number("bendRange") : null);
                return null;
            });
    }
}
