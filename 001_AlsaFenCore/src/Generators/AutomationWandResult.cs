/*
 * Carries the result of an automation wand pass and renders it as a short phrase chosen by its
 * kind.
 */
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Generators;

public sealed record AutomationWandResult(
    double Period,
    double PeriodScore,
    bool PeriodVerified,
    IReadOnlyList<AutomationPoint> Points,
    AutomationWandKind Kind = AutomationWandKind.Repeat,
    double SlopePerBar = 0.0,
    bool ToMarker = false)
{
    public string Describe()
    {
        // Repeat and unlisted kinds take the default arm; for example, Period 4, unverified, with
        // SlopePerBar -0.5 yields "envelope period 4 beats (assumed), falling".
        return Kind switch
        {
            AutomationWandKind.Hold => "holds the value",
            AutomationWandKind.Bridge => "bridges to the next point",
            AutomationWandKind.Trend => $"{(SlopePerBar >= 0 ? "rises" : "falls")} {System.Math.Abs(SlopePerBar):0.###} per bar{(ToMarker ? " to the marker" : "")}",
            AutomationWandKind.Gesture => "finishes the gesture",
            _ => $"envelope period {Period:0.##} beats{(PeriodVerified ? "" : " (assumed)")}{(System.Math.Abs(SlopePerBar) > 0 ? ", " + (SlopePerBar >= 0 ? "rising" : "falling") : "")}",
        };
    }
}
