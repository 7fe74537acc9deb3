/*
 * Registers two groups of commands against one session: project notes and the audio editor
 * (hitpoints, pencil drawing, VariAudio). Each command pairs a CommandInfo, which holds its name,
 * title, help text, parameter list, result shape and undo flag, with a handler lambda. The handler
 * reads typed arguments through a.Params and a.Id, fills in defaults for omitted ones, calls one
 * session method, and returns a JsonObject or null when there is nothing to report. ParseLabel and
 * ParseStatus turn user text into enums, and AnnotationJson renders a stored note as JSON for the
 * list command.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Commands;

/// <summary>The commands the app, scripts and remote control share — everything the GUI does goes through the session.</summary>
public static partial class DawCommands
{
    /// <summary>Cap on the whole params JSON of a device state — well past any plugin's state.</summary>
    private const int ParamsPageChars = 153_600;

    /// <summary>
    /// The usual label of a fix to a Finish Line check — so a note under the check on Notes
    /// is found and refreshed when the check reruns after a fix.
    /// </summary>
    public const string FinishToNotesLabel = "Finish Line to Notes";

    /// <summary>The author a check gives the notes it writes.</summary>
    public const string FinishAuthor = "Finish Line";

    /// <summary>Cap on rows*cols of a matrix the session stores or returns.</summary>
    public const int MaxMatrixCells = 4096;

    /// <summary>The floor of the dB axis of meters and identify output (-120 dB).</summary>
    private const double MeterFloorDb = -120;

    /// <summary>The shape of one render target in the JSON of the render commands.</summary>
    private const string RenderJobShape =
        "{ name, enabled?, master?, stems?, tracks?: [trackId] (default: tracks with clips and returns), tap?: post|pre, mute?: [trackId] (default: the mix as it is), " +
        "range?: project|loop|custom|section, start?, end?, section?: markerId, format?: wav|aiff|flac, encoding?: pcm16|pcm24|pcm32|float32, sampleRate?, tail?, " +
        "dither?, realtime?, normalize?: none|peak|loudness, target?, ceiling? }";

    /// <summary>
    /// Registers the project-notes commands: the time and place fields every note add and edit share, the label/status parsers, the note JSON both App and API show,
    /// and the commands themselves — all one Undo step, and scripts, the API and saved Undo steps can all make notes.
    /// </summary>
    private static void RegisterAnnotations(CommandRegistry r, DawSession s)
    {
        // The same four optional place parameters are spread into both notes.add and notes.update.
        // Both commands therefore advertise identical names, types and help for start, length,
        // trackId and deviceId.
        var placeParams = new[]
        {
            Param("start", CommandParamType.Number, "Beat of the note (from 0).", false),
            Param("length", CommandParamType.Number, "Length in beats: a range (0 — a point).", false),
            Param("trackId", CommandParamType.Integer, "Track the note is about (0 — the master).", false),
            Param("deviceId", CommandParamType.Integer, "Device on that track (0 — its instrument).", false),
        };

        // Marked Undoable: false because it only reads the project's notes. It builds a filtered
        // JSON array and never changes the session.
        r.Register(new CommandInfo("notes.list", "List Project Notes",
            "The project's notes in song order, with filters: status (open, done), label (idea, todo, blocker), trackId, from/to (beats: notes whose time overlaps). Also how many blockers are open.",
            [
                Param("status", CommandParamType.String, "open or done.", false),
                Param("label", CommandParamType.String, "idea, todo or blocker.", false),
                Param("trackId", CommandParamType.Integer, "Only notes on this track.", false),
                Param("from", CommandParamType.Number, "Start of the time range (beats).", false),
                Param("to", CommandParamType.Number, "End of the time range (beats).", false),
            ],
            "{ notes: [{ id, text, label, status, author, origin, created, start, length, bar, position, trackId, deviceId, fix: { operation, title, args } | null }], openBlockers }",
            Undoable: false), a =>
        {
            var now = s.Project.Annotations;
            // The from/to range is only checked, and later only applied, when both bounds are
            // given. With only one bound the time filter is skipped entirely. Example: from 8, to
            // 4 throws, while from 8 alone lists every note.
            if (a.Params.Has("from") && a.Params.Has("to") && a.Params.Num("from") > a.Params.Num("to"))
                throw new ArgumentException($"from {a.Params.Num("from")} is past to {a.Params.Num("to")}.");
            // An absent label or status stays null, meaning "no filter on this field". A present
            // one that is not a known word makes the parser throw before any note is read.
            var label = a.Params.Has("label") ? ParseLabel(a.Params.Str("label")!) : (AnnotationLabel?)null;
            var status = a.Params.Has("status") ? ParseStatus(a.Params.Str("status")!) : (AnnotationStatus?)null;
            // Track 0 is taken as the master and skips the lookup. Any other id must name an
            // existing track, or the call fails, so a typo is not silently read as "no notes".
            var track = a.Params.Has("trackId") ? a.Id("trackId") : (ulong?)null;
            if (track is not (null or 0UL) && s.Project.FindTrack(track.Value) is null)
                throw new ArgumentException($"Unknown track id {track}.");
            // The open-blocker count is kept apart from the shown list.
            var open = 0;
            var shown = new JsonArray();
            foreach (var n in now)
            {
                // This runs before any filter can skip the note, so openBlockers counts every open
                // blocker in the project. Example: listing with label=idea still reports, say, 2
                // open blockers even though none of them is shown.
                if (n.Label is AnnotationLabel.Blocker && n.Status is AnnotationStatus.Open) open++;
                // Because && binds tighter than ||, each filter is its own "given and mismatched"
                // test. A note is dropped as soon as any requested filter disagrees with it.
                if (label is not null && n.Label != label || status is not null && n.Status != status || track is not null && n.TrackId != track)
                    continue;
                // Whether a note's time overlaps the range is decided by OverlapsRange, and only
                // when both bounds were supplied.
                if (a.Params.Has("from") && a.Params.Has("to") && !OverlapsRange(n, a.Params.Num("from"), a.Params.Num("to")))
                    continue;
                shown.Add(AnnotationJson(s, n));
            }
            // The reply holds the filtered notes plus the unfiltered open-blocker total.
            return new JsonObject { ["notes"] = shown, ["openBlockers"] = open };
        });

        // Help text promises the Fix is only stored, not run, and that origin is set by the path
        // of the call. Building and checking the note is left to NewAnnotation, which is handed
        // the registry as well as the arguments.
        r.Register(new CommandInfo("notes.add", "Add Project Note",
            "Add a note: text, label (idea, todo, blocker; default todo), author (who wrote it; default me in the app), an optional place (start, length, trackId, deviceId) and an optional fix { operation, args, title }: an operation the user runs with one press in the Notes window (never run by this call). A Fix must be one Undo step that both scripts and remote control may call and that does not delete music; its args are checked now and again when pressed. One Undo step.",
            [
                Param("text", CommandParamType.String, "The note (plain text, up to 2000 characters).", true),
                Param("label", CommandParamType.String, "idea, todo or blocker.", false),
                Param("status", CommandParamType.String, "open (default) or done.", false),
                Param("author", CommandParamType.String, "Who wrote it (up to 60 characters).", false),
                .. placeParams,
                Param("fix", CommandParamType.Json, "{ operation, args, title }: the Fix the user may run.", false),
                Param("origin", CommandParamType.String, "local, script or remote — set by the path of the call (scripts and remote control cannot choose it).", false),
            ], "{ id }"), a =>
        {
            // Begin and End bracket the session call so the whole edit is one Undo step. If
            // AddAnnotation throws, EndUndoStep is never reached, so how an open step gets closed
            // is left to the session.
            // The same place fields and parsers serve both add and update, so add and edit always
            // read and check start, length, trackId and deviceId the same way. The registry makes
            // the call one Undo step.
            var id = s.AddAnnotation(NewAnnotation(r, a));
            // The caller gets back the id the session assigned to the new note.
            return new JsonObject { ["id"] = id };
        });

        // Editing builds an edit description from the arguments with AnnotationEditOf and hands it
        // to the session with the note id. By the help text, the Fix and author are not part of an
        // edit.
        r.Register(new CommandInfo("notes.update", "Edit Project Note",
            "Edit a note: text, label, status, its place (start, length, trackId, deviceId; clearTime, clearTrack, clearDevice take that part away). Its Fix and author stay. One Undo step.",
            [
                Param("id", CommandParamType.Integer, "Note id.", true),
                Param("text", CommandParamType.String, "New text.", false),
                Param("label", CommandParamType.String, "idea, todo or blocker.", false),
                Param("status", CommandParamType.String, "open or done.", false),
                .. placeParams,
                Param("clearTime", CommandParamType.Boolean, "The note no longer has a time.", false),
                Param("clearTrack", CommandParamType.Boolean, "No track (and so no device).", false),
                Param("clearDevice", CommandParamType.Boolean, "No device.", false),
            ]), a =>
        {
            // The id is read with a.Id, the same reader the list command uses for trackId.
            s.EditAnnotation(a.Id("id"), AnnotationEditOf(a));
            return null;
        });

        // Status is a required parameter here, unlike notes.update, where it is optional.
        r.Register(new CommandInfo("notes.setStatus", "Set Project Note Status",
            "Mark a note done or open it again (Done does not run its Fix). One Undo step.",
            [Param("id", CommandParamType.Integer, "Note id.", true), Param("status", CommandParamType.String, "open or done.", true)]), a =>
        {
            // ParseStatus runs before the session call, so a bad word throws without touching the
            // note. Parsing trims and lowercases, so " Done " counts as done.
            s.SetAnnotationStatus(a.Id("id"), ParseStatus(a.Params.Text("status")));
            return null;
        });

        r.Register(new CommandInfo("notes.remove", "Remove Project Note", "Remove a note. One Undo step.",
            [Param("id", CommandParamType.Integer, "Note id.", true)]), a =>
        {
            // The command returns null, so callers get no result body for a removal.
            s.RemoveAnnotation(a.Id("id"));
            return null;
        });
    }

    /// <summary>The annotation label of a note's <c>label</c> (idea, todo or blocker).</summary>
    public static AnnotationLabel ParseLabel(string text) => text.Trim().ToLowerInvariant() switch
    {
        "idea" => AnnotationLabel.Idea,
        "todo" => AnnotationLabel.Todo,
        "blocker" => AnnotationLabel.Blocker,
        _ => throw new ArgumentException("label is idea, todo or blocker."),
    };

    /// <summary>The annotation state of a note's <c>status</c> (open or done).</summary>
    public static AnnotationStatus ParseStatus(string text) => text.Trim().ToLowerInvariant() switch
    {
        "open" => AnnotationStatus.Open,
        "done" => AnnotationStatus.Done,
        _ => throw new ArgumentException("status is open or done."),
    };

    /// <summary>One note as the API and App show it: its words, who and where it is, and its Fix (the command it calls, for doing, shown but not run).</summary>
    internal static JsonObject AnnotationJson(DawSession s, Annotation n)
    {
        // The project's time signature turns the note's start beat into a bar and beat.
        var ts = s.Project.TimeSignature;
        // A note without a start gets a default position. The fields built from it below are
        // nulled in that case, so the default is never shown.
        var here = n.Start is { } start ? MusicalPosition.FromBeats(start, ts) : default;
        JsonNode? fixArgs = null;
        // The Fix arguments are stored as text and parsed back into JSON for display. Text that
        // fails to parse becomes null args, so one damaged Fix does not make the whole notes.list
        // call fail.
        if (n.Fix is { } fix)
            try { fixArgs = JsonNode.Parse(fix.Arguments); }
            catch (System.Text.Json.JsonException) { fixArgs = null; }

        // Label, status and origin are written as lowercased enum names, so Blocker becomes
        // "blocker", the same words ParseLabel and ParseStatus accept. Created is written in UTC
        // in the round-trip "O" format with invariant culture. Length, bar and position are null
        // whenever the note has no start, and position joins bar and beat with a dot, e.g. bar 3,
        // beat 2 gives "3.2".
        return new JsonObject
        {
            ["id"] = n.Id,
            ["text"] = n.Text,
            ["label"] = n.Label.ToString().ToLowerInvariant(),
            ["status"] = n.Status.ToString().ToLowerInvariant(),
            ["author"] = n.Author,
            ["origin"] = n.Origin.ToString().ToLowerInvariant(),
            ["created"] = n.Created.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            ["start"] = n.Start,
            ["length"] = n.Start is null ? null : n.Length,
            ["bar"] = n.Start is null ? null : here.Bar,
            ["position"] = n.Start is null ? null : $"{here.Bar}.{here.Beat}",
            ["trackId"] = n.TrackId,
            ["deviceId"] = n.DeviceId,
            ["fix"] = n.Fix is null ? null : new JsonObject { ["operation"] = n.Fix.Operation, ["title"] = n.Fix.Title, ["args"] = fixArgs },
        };
    }

    /// <summary>Registers the audio editor commands: hitpoints, drawing, VariAudio.</summary>
    private static void RegisterAudioEditor(CommandRegistry r, DawSession s)
    {
        // Every audio-editor command takes the same track and clip parameters, and the longer
        // parameter lists spread this pair in first.
        var clipParams = new[] { TrackIdParam, ClipIdParam };
        // This command reads the ids with a.Id, while the commands below read them with
        // a.Params.Int.
        r.Register(new CommandInfo("hitpoints.list", "List Hitpoints", "Hitpoints of an audio clip after the sensitivity and grid filters, plus manual ones.",
            clipParams, "{ sensitivity, grid, hitpoints: [{ seconds, beat, manual, levelDb }] }", Undoable: false),
            a => HitpointsJson(s, a.Id("trackId"), a.Id("clipId")));
        // An omitted grid is passed as 0, which the help text defines as "no grid filter, keep
        // all".
        r.Register(new CommandInfo("hitpoints.setDetection", "Set Hitpoint Threshold", "Hitpoint sensitivity (0 — only the strongest attacks, 1 — all) and the grid filter (0 — all, otherwise beats, e.g. 0.25 = 1/16).",
            [.. clipParams, Param("sensitivity", CommandParamType.Number, "0..1.", true),
                Param("grid", CommandParamType.Number, "0 or 1/32..4 beats.", false)]),
            a => { s.SetHitpointDetection(a.Params.Int("trackId"), a.Params.Int("clipId"), a.Params.Num("sensitivity"), a.Params.Has("grid") ? a.Params.Num("grid") : 0); return null; });
        // The reply is the file position in seconds that the session gives the new manual
        // hitpoint.
        r.Register(new CommandInfo("hitpoints.add", "Add Hitpoint", "Add a manual hitpoint at a beat from the clip start.",
            [.. clipParams, Param("beat", CommandParamType.Number, "Beat from the clip start.", true)],
            "{ seconds }"), a => new JsonObject { ["seconds"] = s.AddHitpoint(a.Params.Int("trackId"), a.Params.Int("clipId"), a.Params.Num("beat")) });
        // The hitpoint is found by its current file position in seconds, and the reply is its new
        // position after the move.
        r.Register(new CommandInfo("hitpoints.move", "Move Hitpoint", "Move the hitpoint at a file position (seconds) to a beat from the clip start.",
            [.. clipParams, Param("seconds", CommandParamType.Number, "Current file position of the hitpoint.", true),
                Param("beat", CommandParamType.Number, "New beat from the clip start.", true)],
            "{ seconds }"), a => new JsonObject { ["seconds"] = s.MoveHitpoint(a.Params.Int("trackId"), a.Params.Int("clipId"), a.Params.Num("seconds"), a.Params.Num("beat")) });
        // By the help text, a manual hitpoint is deleted but a detected one is only disabled, so
        // hitpoints.reset can bring it back.
        r.Register(new CommandInfo("hitpoints.remove", "Delete Hitpoint", "Delete a manual hitpoint or disable a detected one.",
            [.. clipParams, Param("seconds", CommandParamType.Number, "File position of the hitpoint.", true)]),
            a => { s.RemoveHitpoint(a.Params.Int("trackId"), a.Params.Int("clipId"), a.Params.Num("seconds")); return null; });
        // This clears manual hitpoints and re-enables detected ones, undoing what add, move and
        // remove did to this clip.
        r.Register(new CommandInfo("hitpoints.reset", "Reset Hitpoints", "Remove manual hitpoints and re-enable all detected ones.", clipParams),
            a => { s.ResetHitpoints(a.Params.Int("trackId"), a.Params.Int("clipId")); return null; });
        // Each new clip id is cast to JsonNode? so the sequence fits the JsonArray constructor,
        // and the reply lists the ids of the clips made by the slice.
        r.Register(new CommandInfo("hitpoints.slice", "Slice at Hitpoints", "Divide an Arrangement audio clip into clips at its hitpoints.", clipParams, "{ clipIds }"),
            a => { var ids = s.SliceAtHitpoints(a.Params.Int("trackId"), a.Params.Int("clipId")); return new JsonObject { ["clipIds"] = new JsonArray(ids.Select(x => (JsonNode?)x).ToArray()) }; });
        // Omitted quantize is passed as 0, which means markers only, and omitted strength as 1,
        // meaning full snap to the grid. The reply is how many markers were added.
        r.Register(new CommandInfo("hitpoints.toWarpMarkers", "Create Warp Markers", "Put warp markers at the hitpoints; with quantize (beats) they move toward the grid by strength (0..1) — audio quantize.",
            [.. clipParams, Param("quantize", CommandParamType.Number, "Grid in beats; 0 or omitted — markers only.", false),
                Param("strength", CommandParamType.Number, "0..1, default 1.", false)], "{ added }"),
            a => new JsonObject { ["added"] = s.HitpointsToWarpMarkers(a.Params.Int("trackId"), a.Params.Int("clipId"), a.Params.Has("quantize") ? a.Params.Num("quantize") : 0, a.Params.Has("strength") ? a.Params.Num("strength") : 1) });
        // The defaults are pitch 36, velocity from the attack level, and a longest note of 0.25
        // beats. The reply names the new track and clip the session created.
        r.Register(new CommandInfo("hitpoints.toMidi", "Create MIDI Notes from Hitpoints", "A new MIDI track with a note at every hitpoint; velocity follows the attack level unless fixed.",
            [.. clipParams, Param("pitch", CommandParamType.Integer, "Note 0..127, default 36 (C1).", false),
                Param("dynamicVelocity", CommandParamType.Boolean, "Velocity from the attack level (default true); false — 100.", false),
                Param("noteLength", CommandParamType.Number, "Longest note in beats, default 0.25.", false)], "{ trackId, clipId }"),
            a => { var (track, clip) = s.HitpointsToMidi(a.Params.Int("trackId"), a.Params.Int("clipId"), a.Params.Has("pitch") ? a.Params.Int("pitch") : 36, a.Params.Has("dynamicVelocity") ? a.Params.Bool("dynamicVelocity") : true, a.Params.Has("noteLength") ? a.Params.Num("noteLength") : 0.25); return new JsonObject { ["trackId"] = track, ["clipId"] = clip }; });
        // The reply is the number of markers the session placed.
        r.Register(new CommandInfo("hitpoints.toMarkers", "Create Markers from Hitpoints", "An Arrangement marker at every hitpoint of the clip.", clipParams, "{ count }"),
            a => new JsonObject { ["count"] = s.HitpointsToMarkers(a.Params.Int("trackId"), a.Params.Int("clipId")) });

        // Values are read as numbers and narrowed to float before being passed on. Range checks on
        // channel, frame and values are left to the session.
        r.Register(new CommandInfo("clip.drawWaveform", "Draw Waveform", "Replace samples of one channel from a file frame (the pencil of the audio editor). The file stays unchanged.",
            [.. clipParams, Param("channel", CommandParamType.Integer, "0 — left/mono, 1 — right.", true),
                Param("frame", CommandParamType.Integer, "First file frame.", true),
                Param("values", CommandParamType.Json, "Sample values, -4..4 (1 = 0 dBFS).", true)]),
            a => { s.DrawWaveform(a.Params.Int("trackId"), a.Params.Int("clipId"), a.Params.Int("channel"), a.Params.Int("frame"), a.Params.Numbers("values").Select(v => (float)v).ToArray()); return null; });
        // This drops all pencil edits on the clip; the help text says the file itself was never
        // changed.
        r.Register(new CommandInfo("clip.restoreOriginalAudio", "Restore Original Audio", "Remove all samples drawn with the pencil from an audio clip.", clipParams),
            a => { s.ClearWaveformEdits(a.Params.Int("trackId"), a.Params.Int("clipId")); return null; });

        // Commands for VariAudio operations
        r.Register(new CommandInfo("clip.setVariAudio", "Set VariAudio", "Enable or disable VariAudio pitch editing on an audio clip.",
            [.. clipParams, Param("enabled", CommandParamType.Boolean, "True to enable VariAudio, false to disable.", true)]),
            a => { s.SetVariAudioEnabled(a.Params.Int("trackId"), a.Params.Int("clipId"), a.Params.Bool("enabled")); return null; });
        // One shared segment-list parameter serves quantize, straighten, reset and transpose. It
        // is read with GetVariAudioSegmentIds and passed next to the single segmentId where a
        // command has one.
        var segmentIdParam = Param("segmentIds", CommandParamType.IntegerList, "Optional segment IDs (the selected notes); with segmentId — both; omit both for all.", false);
        // An absent segmentId becomes null. The single id and the list are both handed to the
        // session, which, by the help text, acts on all segments when both are missing.
        r.Register(new CommandInfo("clip.quantizePitch", "Quantize Pitch", "Snap VariAudio note segments to the nearest semitone, or to the project scale when Scale Mode is on.",
            [.. clipParams, Param("segmentId", CommandParamType.Integer, "Optional segment ID to quantize; omits for all.", false), segmentIdParam]),
            a => { var segId = a.Params.Has("segmentId") ? (int?)a.Params.Int("segmentId") : null; s.QuantizeVariAudioPitch(a.Params.Int("trackId"), a.Params.Int("clipId"), segId, GetVariAudioSegmentIds(a.Params)); return null; });
        // Amount defaults to 1.0, full straightening, when omitted.
        r.Register(new CommandInfo("clip.straightenPitch", "Straighten Pitch", "Flatten vibrato / micro-pitch variations in VariAudio note segments.",
            [.. clipParams, Param("amount", CommandParamType.Number, "Straighten amount 0..1, default 1.0.", false),
                Param("segmentId", CommandParamType.Integer, "Optional segment ID; omits for all.", false), segmentIdParam]),
            a => { var amount = a.Params.Has("amount") ? a.Params.Num("amount") : 1.0; var segId = a.Params.Has("segmentId") ? (int?)a.Params.Int("segmentId") : null; s.StraightenVariAudioPitch(a.Params.Int("trackId"), a.Params.Int("clipId"), amount, segId, GetVariAudioSegmentIds(a.Params)); return null; });
        // The same optional single id and list let a reset cover chosen segments or, by the help
        // text, all of them.
        r.Register(new CommandInfo("clip.resetVariAudio", "Reset VariAudio", "Reset all VariAudio pitch offsets and straightening to zero.",
            [.. clipParams, Param("segmentId", CommandParamType.Integer, "Optional segment ID; omits for all.", false), segmentIdParam]),
            a => { var segId = a.Params.Has("segmentId") ? (int?)a.Params.Int("segmentId") : null; s.ResetVariAudio(a.Params.Int("trackId"), a.Params.Int("clipId"), segId, GetVariAudioSegmentIds(a.Params)); return null; });
        // Snap is true when the parameter is absent and otherwise takes its given value. So only
        // an explicit false keeps fractional target pitches such as a 0.5 semitone move.
        r.Register(new CommandInfo("clip.transposeVariAudio", "Transpose VariAudio Notes", "Move the target pitch of VariAudio notes by semitones; snapped, each lands on the nearest semitone.",
            [.. clipParams, Param("semitones", CommandParamType.Number, "Semitones to move (fractions for cents).", true), segmentIdParam,
                Param("snap", CommandParamType.Boolean, "Snap each target pitch to the nearest semitone, default true.", false)]),
            a => { var snap = !a.Params.Has("snap") || a.Params.Bool("snap"); s.TransposeVariAudioNotes(a.Params.Int("trackId"), a.Params.Int("clipId"), a.Params.Num("semitones"), GetVariAudioSegmentIds(a.Params), snap); return null; });
        // The reply names the MIDI track and clip the session created from the clip's VariAudio
        // segments.
        r.Register(new CommandInfo("clip.variAudioToMidi", "Extract MIDI from VariAudio", "Export VariAudio note segments to a new MIDI track.",
            clipParams, "{ trackId, clipId }"), a => { var (track, clip) = s.VariAudioToMidi(a.Params.Int("trackId"), a.Params.Int("clipId")); return new JsonObject { ["trackId"] = track, ["clipId"] = clip }; });
    }
}
