/*
 * Serves the Stereo Imager's meters and its per-band reset, after RequireImager checks the device.
 * The samples handler returns overall outputs 0–3 and one row per active band, and the reset
 * handler writes parameter defaults inside one undo group.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Commands;

/// <summary>Bridge wrappers for the Stereo Imager's modulator samples and band reset.</summary>
public static partial class DawCommands
{
    /// <summary>Reads the Stereo Imager's modulator outputs, overall and per band.</summary>
    public static JsonNode StereoImagerModulatorSamples(DawSession s, CommandArgs a)
    {
        ulong track = a.Id("trackId"), id = a.Id("deviceId");
        RequireImager(s, track, id);
        // Modulator output 5 gives the band count when it is finite and at least 1; otherwise the
        // count comes from the "bands" parameter. The value is rounded, so 2.6 gives 3 bands.
        double count = s.ModulatorOutput(track, id, 5) is { } value && double.IsFinite(value) && value >= 1
            ? value : StereoImagerLayout.BandCountOf(s.GetDeviceParam(track, id, "bands"));
        int bands = (int)Math.Round(count);
        double Output(int i) => s.ModulatorOutput(track, id, i) ?? double.NaN;
        var rows = new JsonArray();
        // The loop bound is clamped, so a count of 0 still yields one row and a count of 7 yields
        // four.
        for (int band = 1; band <= Math.Clamp(bands, 1, 4); band++)
        {
            rows.Add(new JsonObject
            {
                ["band"] = band,
                ["correlation"] = Finite(Output(StereoImagerLayout.BandOutput(band, 0))),
                ["width"] = Finite(Output(StereoImagerLayout.BandOutput(band, 1))),
                ["balance"] = Finite(Output(StereoImagerLayout.BandOutput(band, 2))),
                ["levelDb"] = Finite(Output(StereoImagerLayout.BandOutput(band, 3)))
            });
        }
        return new JsonObject
        {
            ["correlation"] = Finite(Output(0)),
            ["width"] = Finite(Output(1)),
            ["balance"] = Finite(Output(2)),
            ["levelDb"] = Finite(Output(3)),
            ["bands"] = rows
        };
    }

    /// <summary>Restores one Stereo Imager band's written fields to their defaults.</summary>
    public static JsonNode StereoImagerResetBand(DawSession s, CommandArgs a)
    {
        ulong track = a.Id("trackId"), id = a.Id("deviceId");
        RequireImager(s, track, id);
        int band = a.Integer("band");
        if (band is < 1 or > 4) throw new ArgumentException("band must be 1…4.");
        var parameters = s.DeviceParameters(track, id);
        // The undo group stays open until the method returns, so all of the band's field writes
        // undo as one step.
        using var _ = s.BeginUndoGroup("Reset Stereo Imager Band");
        foreach (string field in StereoImagerLayout.BandFields)
        {
            var parameter = parameters.FirstOrDefault(p => p.Id == StereoImagerLayout.Param(band, field));
            // Fields with no matching parameter on the device are skipped without an error.
            if (parameter is not null) s.SetDeviceParam(track, id, parameter.Id, parameter.DefaultValue);
        }
        return null;
    }
}
