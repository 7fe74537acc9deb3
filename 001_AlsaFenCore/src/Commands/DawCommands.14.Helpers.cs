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
