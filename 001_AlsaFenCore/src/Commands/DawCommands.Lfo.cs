/*
 * Registers lfo.setStep, which writes the level and gate of one step of an LFO shape as device
 * parameters.
 */
using System.Text.Json.Nodes;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands {
    /// <summary>LFO shape edit commands: per-step level and gate writes.</summary>
    internal static void RegisterLfo(CommandRegistry r, DawSession s) {
        r.Register("lfo.setStep", "Write one LFO shape step",
            [I("trackId", "uint64"), I("deviceId", "uint64"), I("step", "integer"), D("level?"), D("gate?")],
            NoOut, j => {
                // LfoTarget reads the track and device ids from the request.
                var (track, device) = LfoTarget(j);
                int step = j.Integer("step");
                // Callers number steps from 1, and only 1 through 32 are accepted; any other value
                // throws before anything is written.
                if (step is < 1 or > 32)
                    throw new ArgumentException("step must be 1…32.");
                // The layout ids count from 0, so step 1 writes StepLevelId(0). Level and gate are
                // each optional and written only when given, so omitting both changes nothing.
                if (j.OptionalNumber("level") is { } level)
                    s.SetDeviceParam(track, device,
                        AlsaFen.Core.Model.VolumeShaperLayout.StepLevelId(step - 1), level);
                if (j.OptionalNumber("gate") is { } gate)
                    s.SetDeviceParam(track, device,
                        AlsaFen.Core.Model.VolumeShaperLayout.StepGateId(step - 1), gate);
                return null;
            },
            rollback: "Write the step back");
    }
}
