using System.Text.Json.Nodes;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    /// <summary>One meter reading: finite and rounded to 0.1, or null (no signal yet).</summary>
    private static JsonNode? ReadingJson(double value) => double.IsFinite(value) ? Math.Round(value, 1) : null;

    /// <summary>A block of loudness meter readings (input at 0, reference at 12) as JSON.</summary>
    private static JsonObject LoudnessJson(IReadOnlyList<double> readings, int block) => new()
    {
        ["momentary"] = ReadingJson(readings[block + LoudnessMeterLayout.Momentary]),
        ["shortTerm"] = ReadingJson(readings[block + LoudnessMeterLayout.ShortTerm]),
        ["integrated"] = ReadingJson(readings[block + LoudnessMeterLayout.Integrated]),
        ["range"] = ReadingJson(readings[block + LoudnessMeterLayout.Range]),
        ["truePeak"] = ReadingJson(readings[block + LoudnessMeterLayout.TruePeak]),
        ["peakLeft"] = ReadingJson(readings[block + LoudnessMeterLayout.PeakLeft]),
        ["peakRight"] = ReadingJson(readings[block + LoudnessMeterLayout.PeakRight]),
        ["correlation"] = double.IsFinite(readings[block + LoudnessMeterLayout.Correlation]) ? Math.Round(readings[block + LoudnessMeterLayout.Correlation], 2) : null,
        ["width"] = double.IsFinite(readings[block + LoudnessMeterLayout.Width]) ? Math.Round(readings[block + LoudnessMeterLayout.Width], 2) : null,
        ["balance"] = double.IsFinite(readings[block + LoudnessMeterLayout.Balance]) ? Math.Round(readings[block + LoudnessMeterLayout.Balance], 2) : null,
        ["maxMomentary"] = ReadingJson(readings[block + LoudnessMeterLayout.MaxMomentary]),
        ["maxShortTerm"] = ReadingJson(readings[block + LoudnessMeterLayout.MaxShortTerm]),
    };
}

public static partial class DawCommands
{
    /// <summary>The module ids of a modular command ("moduleIds": a JSON array of whole numbers).</summary>
    private static IReadOnlyList<int> IntList(CommandArgs a) => a.Json("moduleIds") is JsonArray ids
        ? [.. ids.Select(n => (int)a.NumberOf(n!, "moduleIds") is var id && id == a.NumberOf(n!, "moduleIds") ? id : throw new ArgumentException("moduleIds holds whole numbers."))]
        : throw new ArgumentException("moduleIds must be an array of module ids.");
}

public static partial class DawCommands
{
    /// <summary>One side of an Auto Mix track comparison.</summary>
    private static JsonObject Side(DawSession.TrackSide t) => new()
    {
        ["trackId"] = t.TrackId,
        ["name"] = t.Name,
        ["lufs"] = ReadingJson(t.Lufs),
        ["peakDb"] = ReadingJson(t.PeakDb),
        ["crestDb"] = ReadingJson(t.CrestDb),
        ["range"] = ReadingJson(t.Range),
        ["correlation"] = double.IsFinite(t.Correlation) ? Math.Round(t.Correlation, 2) : null,
        ["bands"] = new JsonArray([.. t.Bands.Select(b => ReadingJson(b))]),
    };
}

public static partial class DawCommands
{
    /// <summary>A lane's shaper points as [[x, y, curve], …].</summary>
    private static JsonArray ShaperPointsJson(IReadOnlyList<ShaperPoint> points) =>
        new([.. points.Select(p => (JsonNode?)new JsonArray(p.X, p.Y, p.Curve))]);

    /// <summary>A Spacer band level in dB; null while silent or unknown.</summary>
    private static JsonNode? SpacerLevel(double db) => double.IsFinite(db) && db > -120 ? Math.Round(db, 1) : null;

    /// <summary>A left/right pair of meter gains as dB, -90 for silence.</summary>
    private static JsonArray MeterPair(float left, float right)
    {
        static double Db(float gain) => !(gain > 3.2e-05f) ? -90.0 : Math.Round(20.0 * Math.Log10(gain), 1);
        return new JsonArray(Db(left), Db(right));
    }
}

public static partial class DawCommands
{
    /// <summary>Runs an action for a command that answers nothing.</summary>
    private static JsonNode? RunNull(Action action)
    {
        action();
        return null;
    }

    /// <summary>A song structure template as structure.list shows it.</summary>
    private static JsonObject JsonOf(SongStructure t) => new()
    {
        ["id"] = t.Id,
        ["name"] = t.Name,
        ["genre"] = t.Genre,
        ["tempo"] = t.Tempo,
        ["bars"] = t.TotalBars,
        ["factory"] = t.IsFactory,
        ["parts"] = new JsonArray([.. t.Parts.Select(p => (JsonNode?)new JsonObject { ["name"] = p.Name, ["bars"] = p.Bars })]),
    };

    /// <summary>A finite reading rounded to 0.1; null otherwise.</summary>
    private static JsonNode? FiniteJson(double value) => double.IsFinite(value) ? Math.Round(value, 1) : null;

    /// <summary>Band levels in dB, rounded; null when there are none.</summary>
    private static JsonArray? Band(double[]? db) => db is null ? null : new([.. db.Select(v => ReadingJson(v))]);
}

public static partial class DawCommands
{
    /// <summary>The loudness figures of a mix analysis (before or after mastering).</summary>
    private static JsonObject MetricsJson(AlsaFen.Core.Mastering.MixAnalysis m) => new()
    {
        ["lufs"] = ReadingJson(m.IntegratedLufs),
        ["truePeak"] = ReadingJson(m.TruePeakDb),
        ["lra"] = ReadingJson(m.LoudnessRange),
        ["seconds"] = Math.Round(m.Seconds, 2),
        ["lowCorrelation"] = double.IsFinite(m.LowCorrelation) ? Math.Round(m.LowCorrelation, 2) : null,
    };
}

public static partial class DawCommands
{
    /// <summary>Pattern cells as [[pitch, step], …] (or {pitch, step} objects), at most 4096.</summary>
    private static IReadOnlyList<(int pitch, int step)> PatternCells(CommandArgs a, string name) =>
        [.. PatternCellNodes(a, name).Select(c => ((int)a.NumberOf(c[0], "pitch"), (int)a.NumberOf(c[1], "step")))];

    /// <summary>Pattern cells with a value: [[pitch, step, value], …] (or {pitch, step, value} objects).</summary>
    private static IReadOnlyList<(int pitch, int step, double value)> PatternLayerCells(CommandArgs a, string name) =>
        [.. PatternCellNodes(a, name).Select(c => ((int)a.NumberOf(c[0], "pitch"), (int)a.NumberOf(c[1], "step"),
            a.NumberOf(c.Length > 2 ? c[2] : throw new ArgumentException("Each cell needs a value."), "value")))];

    private static IEnumerable<JsonNode[]> PatternCellNodes(CommandArgs a, string name)
    {
        if (a.Json(name) is not JsonArray cells || cells.Count is < 1 or > MaxMatrixCells)
            throw new ArgumentException($"{name}: expected 1..{MaxMatrixCells} cells.");
        foreach (var cell in cells)
            yield return cell switch
            {
                JsonArray values when values.Count >= 2 => [.. values.Select(v => v ?? throw new ArgumentException("A cell value is missing."))],
                JsonObject o => [o["pitch"] ?? throw new ArgumentException("A cell needs pitch."), o["step"] ?? throw new ArgumentException("A cell needs step."), .. o["value"] is { } v ? new[] { v } : []],
                _ => throw new ArgumentException("A cell is [pitch, step] or { pitch, step }."),
            };
    }
}

public static partial class DawCommands
{
    /// <summary>A Stereo Imager's live output meters, overall and per band.</summary>
    private static JsonObject ImagerMetersJson(DawSession s, ulong track, ulong id)
    {
        if (s.DeviceTypeOf(track, id) != StereoImagerLayout.Type)
            throw new ArgumentException($"Device {id} is not a Stereo Imager.");
        double Output(int i) => s.ModulatorOutput(track, id, i) ?? double.NaN;
        static JsonNode? Value(double v, int digits) => double.IsFinite(v) ? Math.Round(v, digits) : null;
        int bands = StereoImagerLayout.BandCountOf(s.GetDeviceParam(track, id, "bands"));
        return new JsonObject
        {
            ["correlation"] = Value(Output(StereoImagerLayout.Correlation), 2),
            ["width"] = Value(Output(StereoImagerLayout.Width), 2),
            ["balance"] = Value(Output(StereoImagerLayout.Balance), 2),
            ["levelDb"] = Value(Output(StereoImagerLayout.Level), 1),
            ["bands"] = new JsonArray([.. Enumerable.Range(1, bands).Select(b => (JsonNode?)new JsonObject
            {
                ["band"] = b,
                ["correlation"] = Value(Output(StereoImagerLayout.BandOutput(b, StereoImagerLayout.BandCorrelation)), 2),
                ["width"] = Value(Output(StereoImagerLayout.BandOutput(b, StereoImagerLayout.BandWidth)), 2),
                ["balance"] = Value(Output(StereoImagerLayout.BandOutput(b, StereoImagerLayout.BandBalance)), 2),
                ["levelDb"] = Value(Output(StereoImagerLayout.BandOutput(b, StereoImagerLayout.BandLevel)), 1),
            })]),
        };
    }
}

public static partial class DawCommands
{
    /// <summary>Sets the level and/or gate length of one trance-gate step (1…32) of a Volume Shaper.</summary>
    private static JsonNode? VolumeShaperSetStep(DawSession s, CommandArgs a)
    {
        var (track, id) = VolumeShaperContext(s, a);
        int step = a.Integer("step");
        if (step is < 1 or > 32) throw new ArgumentException("step must be 1…32.");
        if (a.OptionalNumber("level") is { } level)
            s.SetDeviceParam(track, id, VolumeShaperLayout.StepLevelId(step - 1), Math.Clamp(level, 0, 1));
        if (a.OptionalNumber("gate") is { } gate)
            s.SetDeviceParam(track, id, VolumeShaperLayout.StepGateId(step - 1), Math.Clamp(gate, 0, 1));
        return null;
    }
}
