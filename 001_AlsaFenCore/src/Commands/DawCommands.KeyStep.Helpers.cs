/*
 * Builds the JSON answer of keystep.status. It places the KeyStep connection's own fields next to
 * the session's KeyStep choices: the other-tab flag, the sync mode as lower-case text, transport
 * following, the knobs, and the device the knobs drive.
 */
using System.Text.Json.Nodes;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    /// <summary>The KeyStep connection and the session's KeyStep choices, as keystep.status answers.</summary>
    private static JsonObject KeyStepStatus(DawSession s)
    {
        // Read once, so every connection field below comes from one instance.
        var keyStep = s.KeyStep;
        // knobDevice is null when no knob device is set. Otherwise its RackId appears as
        // "deviceId", and "assigned" is true only when a knob override exists.
        return new JsonObject
        {
            ["enabled"] = keyStep.Enabled,
            ["connected"] = keyStep.Connected,
            ["port"] = keyStep.Port,
            ["inputId"] = keyStep.InputId,
            ["outputId"] = keyStep.OutputId,
            ["busy"] = keyStep.Busy,
            ["status"] = keyStep.Status,
            ["otherTab"] = s.KeyStepInOtherTab,
            ["sync"] = s.KeyStepSync.ToString().ToLowerInvariant(),
            ["followTransport"] = s.KeyStepFollowTransport,
            ["knobs"] = s.KeyStepKnobs,
            ["knobDevice"] = s.KeyStepKnobDevice is { } device
                ? new JsonObject
                {
                    ["trackId"] = device.TrackId,
                    ["deviceId"] = device.RackId,
                    ["type"] = s.KeyStepKnobDeviceType,
                    ["assigned"] = s.KeyStepKnobOverride is not null,
                }
                : null,
        };
    }
}
