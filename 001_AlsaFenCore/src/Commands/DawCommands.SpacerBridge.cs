/*
 * Reads the Spacer's meters after checking that the device type is "spacer". For each band it
 * takes two modulator outputs, level and reduction, at indices given by SpacerLayout. It returns
 * each band's frequency rounded to 0.1 Hz along with both readings passed through SpacerLevel.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Commands;

/// <summary>Bridge wrappers for the Spacer's modulator samples.</summary>
public static partial class DawCommands
{
    /// <summary>Reads the Spacer's level and reduction outputs for every band.</summary>
    public static JsonNode SpacerModulatorSamples(DawSession s, CommandArgs a)
    {
        ulong track = a.Id("trackId"), id = a.Id("deviceId");
        if (s.DeviceTypeOf(track, id) != "spacer")
            throw new ArgumentException($"Device {id} is not a Spacer.");
        // An output with no value becomes NaN before it reaches SpacerLevel.
        double Output(int i) => s.ModulatorOutput(track, id, i) ?? double.NaN;
        var bands = new JsonArray();
        // The band count is fixed at 32 and is not read from the device.
        for (int band = 0; band < 32; band++)
        {
            bands.Add(new JsonObject
            {
                ["hz"] = Math.Round(SpacerLayout.BandFrequency(band), 1),
                ["levelDb"] = SpacerLevel(Output(SpacerLayout.LevelOutput(band))),
                ["reductionDb"] = SpacerLevel(Output(SpacerLayout.ReductionOutput(band)))
            });
        }
        return new JsonObject { ["bands"] = bands };
    }
}
