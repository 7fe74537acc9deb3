/*
 * Holds the step-sequencer commands, each of which checks and unpacks its arguments and then calls
 * one DawSession method on a pattern clip named by trackId and clipId. Optional arguments are
 * passed as null when absent, so the session changes only the fields that were given. The bulk
 * commands, paintCells and setStepLayer, reject a cells array that is missing or outside
 * 1..MaxMatrixCells before any edit. pattern.get reads the model directly, looking for the clip in
 * the arrangement first and then among the session clips. HumanRandom and Humanized form a small
 * seeded random source that moves note starts and velocities by a bounded amount.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    /// <summary>Xorshift32 in [0,1).</summary>
    static double HumanRandom(ref uint seed)
    {
        // These three shift-and-xor steps update the seed in place, so each call advances the
        // caller's seed; a seed of 0 stays 0 and every draw is then 0.
        seed ^= seed << 13;
        seed ^= seed >> 17;
        seed ^= seed << 5;
        // Dividing the uint by 2^32 maps 0..4294967295 into [0,1); for example 2147483648 gives
        // 0.5, and the largest seed gives just under 1.
        return seed / 4294967296d;
    }

    /// <summary>Shifts a start by up to ±time (never below 0) and a velocity by up to ±amount
    /// (kept in 1..127), advancing the seed.</summary>
    static (double Start, int Velocity) Humanized(double start, int velocity, double time, int amount, ref uint seed) =>
        (Math.Max(0, start + (HumanRandom(ref seed) * 2 - 1) * time),
         Math.Clamp(velocity + (int)Math.Floor(HumanRandom(ref seed) * (2 * amount + 1)) - amount, 1, 127));

    /// <summary>Pattern (step sequencer) commands: create, configure and edit a pattern clip's
    /// grid, rows and cells, and read its whole model back.</summary>
    static Dictionary<string, Func<DawSession, CommandArgs, Task<JsonNode?>>> PatternDescriptors() => new()
    {
        ["pattern.create"] = (s, a) => Task.FromResult<JsonNode?>(new JsonObject
        {
            ["clipId"] = s.CreatePattern(a.Id("trackId"), a.Number("start", 0), a.OptionalNumber("length"), a.Has("sceneId") ? a.Id("sceneId") : null,
                a.Integer("steps", 16), a.Number("stepBeats", 0.25)),
        }),
        ["pattern.convert"] = (s, a) =>
        {
            // "pattern" has no default here, so the argument is required and gives the direction
            // of the conversion.
            s.ConvertPattern(a.Id("trackId"), a.Id("clipId"), a.Boolean("pattern"));
            return Task.FromResult<JsonNode?>(null);
        },
        // `steps`/`stepBeats`/`swing`; each only when given.
        ["pattern.configure"] = (s, a) =>
        {
            // steps is passed as null when absent, and OptionalNumber does the same for stepBeats
            // and swing, so ConfigurePattern receives only the fields that were given.
            s.ConfigurePattern(a.Id("trackId"), a.Id("clipId"), a.Has("steps") ? a.Integer("steps") : null,
                a.OptionalNumber("stepBeats"), a.OptionalNumber("swing"));
            return Task.FromResult<JsonNode?>(null);
        },
        // `step` / `velocity` (default 100) / `gate` (default 0.8) / `chance` (default 1).
        ["pattern.step"] = (s, a) =>
        {
            // pitch, step and enabled are required; a call that only sets enabled still resets
            // velocity, gate and chance to their defaults unless they are supplied.
            s.SetPatternStep(a.Id("trackId"), a.Id("clipId"), a.Integer("pitch"), a.Integer("step"), a.Boolean("enabled"),
                a.Integer("velocity", 100), a.Number("gate", 0.8), a.Number("chance", 1));
            return Task.FromResult<JsonNode?>(null);
        },
        // Paint a whole `cells` stroke ({pitch, step}) at once.
        ["pattern.paintCells"] = (s, a) =>
        {
            // An "as" cast yields null for a missing value or one that is not an array, which the
            // next check turns into an ArgumentException.
            var cells = a.Json("cells") as JsonArray;
            if (cells is null || cells.Count is < 1 or > MaxMatrixCells) throw new ArgumentException("Expected 1..4096 cells.");
            // Each cell object becomes a (pitch, step) pair; the whole stroke is handed over as
            // one array with a single enabled flag for every cell.
            s.PaintPatternSteps(a.Id("trackId"), a.Id("clipId"), cells.Select(n =>
                ((int)n!["pitch"]!, (int)n["step"]!)).ToArray(), a.Boolean("enabled"));
            return Task.FromResult<JsonNode?>(null);
        },
        // Retune a row's pitch and set its name.
        ["pattern.setRow"] = (s, a) =>
        {
            s.SetPatternRow(a.Id("trackId"), a.Id("clipId"), a.Integer("pitch"), a.Integer("newPitch"), a.String("name"));
            return Task.FromResult<JsonNode?>(null);
        },
        // Per-row options; only those given change.
        ["pattern.setRowOptions"] = (s, a) =>
        {
            // Each option is null when absent; the direction string goes through ParseDirection
            // only when present, so a missing direction is never parsed.
            s.SetPatternRowOptions(a.Id("trackId"), a.Id("clipId"), a.Integer("pitch"), a.Has("steps") ? a.Integer("steps") : null,
                a.OptionalNumber("stepBeats"), a.Has("direction") ? ParseDirection(a.String("direction")) : null,
                a.OptionalNumber("swing"), a.Has("muted") ? a.Boolean("muted") : null, a.Has("solo") ? a.Boolean("solo") : null);
            return Task.FromResult<JsonNode?>(null);
        },
        // `{layer, cells: [{pitch, step, value}]}` — one value lane.
        ["pattern.setStepLayer"] = (s, a) =>
        {
            // The "is not JsonArray" pattern rejects both a missing value and a wrong type, and
            // the count must fall in 1..MaxMatrixCells.
            if (a.Json("cells") is not JsonArray cells || cells.Count is < 1 or > MaxMatrixCells)
                throw new ArgumentException("Expected 1..4096 cells.");
            // The layer name is resolved through PatternLayerInfo.Find, and each cell becomes a
            // (pitch, step, value) triple with the value read as a double.
            s.SetPatternStepLayer(a.Id("trackId"), a.Id("clipId"), PatternLayerInfo.Find(a.String("layer")).Layer,
                cells.Select(n => ((int)n!["pitch"]!, (int)n["step"]!, (double)n["value"]!)).ToArray());
            return Task.FromResult<JsonNode?>(null);
        },
        // Rebuild the rows from the track's pads.
        ["pattern.seedFromPads"] = (s, a) =>
        {
            s.SetPatternRowsFromPads(a.Id("trackId"), a.Id("clipId"));
            return Task.FromResult<JsonNode?>(null);
        },
        ["pattern.addRow"] = (s, a) =>
        {
            s.AddPatternRow(a.Id("trackId"), a.Id("clipId"));
            return Task.FromResult<JsonNode?>(null);
        },
        // `{pitch}` — remove one row.
        ["pattern.removeRow"] = (s, a) =>
        {
            s.RemovePatternRow(a.Id("trackId"), a.Id("clipId"), a.Integer("pitch"));
            return Task.FromResult<JsonNode?>(null);
        },
        // Remove every cell.
        ["pattern.clear"] = (s, a) =>
        {
            s.ClearPattern(a.Id("trackId"), a.Id("clipId"));
            return Task.FromResult<JsonNode?>(null);
        },
        // A pattern clip's whole model — grid, rows (steps, direction and flags resolved) and every cell.
        ["pattern.get"] = (s, a) =>
        {
            // A missing track leaves track null, so both lookups on the next lines give null and
            // the request ends in the "Select a pattern clip." error.
            TrackModel? track = s.Project.FindTrack(a.Id("trackId"));
            ulong id = a.Id("clipId");
            // Looks among the arrangement clips first and falls back to the track's session clips
            // by id; a clip that is not a MidiClipModel, or one without a Pattern, also ends in
            // the error.
            MidiClipModel? clip = (track?.FindClip(id) ?? track?.SessionClips.Values.FirstOrDefault(c => c.Clip.Id == id)?.Clip) as MidiClipModel;
            PatternModel p = clip?.Pattern
                ?? throw new ArgumentException("Select a pattern clip.");
            return Task.FromResult<JsonNode?>(new JsonObject
            {
                ["steps"] = p.Steps,
                ["stepBeats"] = p.StepBeats,
                ["swing"] = p.Swing,
                ["phase"] = p.Phase,
                ["rows"] = new JsonArray(p.Rows.Select(row => (JsonNode?)new JsonObject
                {
                    // steps, stepBeats and swing come from the pattern's StepsOf, BeatsOf and
                    // SwingOf for this row rather than from the row's own fields; sound is null
                    // when the track has no instrument.
                    ["pitch"] = row.Pitch, ["name"] = row.Name, ["steps"] = p.StepsOf(row), ["stepBeats"] = p.BeatsOf(row), ["swing"] = p.SwingOf(row),
                    ["direction"] = DirectionId(row.Direction), ["muted"] = row.Muted, ["solo"] = row.Solo,
                    ["sound"] = track?.Instrument?.PadSoundName(row.Pitch),
                }).ToArray()),
                ["cells"] = new JsonArray(clip.Notes.Select(n => (JsonNode?)new JsonObject
                {
                    // Each note is reported as a cell: its step comes from p.Step(n), and gate is
                    // read from the Length layer through p.LayerValue.
                    ["pitch"] = n.Pitch,
                    ["step"] = p.Step(n),
                    ["velocity"] = n.Velocity,
                    ["gate"] = p.LayerValue(n, PatternStepLayer.Length),
                    ["chance"] = n.Chance,
                    ["offset"] = n.StepOffset,
                    ["repeat"] = n.StepRepeat,
                    ["pitchOffset"] = n.StepPitch,
                }).ToArray()),
            });
        },
    };

}
