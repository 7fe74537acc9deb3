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
