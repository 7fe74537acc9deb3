using System.Text.Json.Nodes;
using AlsaFen.App.ViewModels;
using AlsaFen.Engine;

namespace AlsaFen.App.Views;

/// <summary>
/// The Match EQ's capture controls, through the session's Match EQ commands: the reference comes
/// from the device's sidechain (Audio From), the input from the track itself.
/// </summary>
public static class MatchCapture
{
    /// <summary>Shows (or folds) the device's sidechain settings, where the reference track is routed.</summary>
    public static void Route(DeviceBoxViewModel box, bool on) => box.SidechainExpanded = on;

    /// <summary>
    /// Press once to start capturing the target (1 reference, 2 input, 3 both), press again to
    /// stop and store the captured spectra (one undo step).
    /// </summary>
    public static void Arm(DeviceBoxViewModel box, int target)
    {
        var targets = Target(target);
        if (targets == MatchCaptureTarget.None) return;
        var running = Status(box)?.Running ?? MatchCaptureTarget.None;
        if ((running & targets) != 0)
            _ = box.Owner.ExecuteAsync("matcheq.stopCapture", Args(box, targets));
        else
            box.Owner.Execute("matcheq.startCapture", Args(box, targets));
    }

    /// <summary>Forgets both captures (the filter becomes flat).</summary>
    public static void Clear(DeviceBoxViewModel box) => box.Owner.Execute("matcheq.clear", Args(box, MatchCaptureTarget.Both));

    /// <summary>Uses the long-term spectrum of an audio file as the reference.</summary>
    public static void UseFile(DeviceBoxViewModel box, string path) =>
        box.Owner.Execute("matcheq.loadReferenceFile", new JsonObject { ["trackId"] = box.TrackId, ["deviceId"] = box.DeviceId, ["path"] = path });

    /// <summary>The running capture, or null while the device has no loaded slot.</summary>
    public static MatchCaptureStatus? Status(DeviceBoxViewModel box)
    {
        try { return box.Owner.Session.MatchCaptureStatusOf(box.TrackId, box.DeviceId); }
        catch (ArgumentException) { return null; }
    }

    private static MatchCaptureTarget Target(int target) => target switch
    {
        1 => MatchCaptureTarget.Reference,
        2 => MatchCaptureTarget.Input,
        3 => MatchCaptureTarget.Both,
        _ => MatchCaptureTarget.None,
    };

    private static JsonObject Args(DeviceBoxViewModel box, MatchCaptureTarget targets) => new()
    {
        ["trackId"] = box.TrackId,
        ["deviceId"] = box.DeviceId,
        ["target"] = targets switch
        {
            MatchCaptureTarget.Reference => "reference",
            MatchCaptureTarget.Input => "input",
            _ => "both",
        },
    };
}
