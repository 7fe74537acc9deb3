using System.Text.Json.Nodes;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    /// <summary>The device a device command names: its track and device id.</summary>
    private static (ulong Track, ulong Device) Owner(CommandArgs a) => (a.Id("trackId"), a.Id("deviceId"));

    /// <summary>A Match EQ "target": reference, input or both.</summary>
    private static MatchCaptureTarget MatchTargetOf(CommandArgs a) => a.String("target").Trim().ToLowerInvariant() switch
    {
        "reference" => MatchCaptureTarget.Reference,
        "input" => MatchCaptureTarget.Input,
        "both" => MatchCaptureTarget.Both,
        _ => throw new ArgumentException("target is reference, input or both."),
    };

    /// <summary>One captured spectrum as the API shows it; null when none was captured.</summary>
    private static JsonNode? CaptureJson(MatchSpectrum? capture) => capture is null ? null : new JsonObject
    {
        ["kind"] = capture.Kind,
        ["seconds"] = Math.Round(capture.Seconds, 2),
        ["label"] = capture.Label,
    };

    /// <summary>A curve as a JSON array of rounded values; null when there is none.</summary>
    private static JsonArray? Values(IReadOnlyList<float>? values) =>
        values is null ? null : new JsonArray([.. values.Select(v => (JsonNode?)(float.IsFinite(v) ? Math.Round(v, 2) : null))]);

    /// <summary>Meter values for machine readers: finite and rounded, or null.</summary>
    private static class MachineJson
    {
        public static JsonNode? Value(float value, int digits) => float.IsFinite(value) ? Math.Round(value, digits) : null;
    }
}
