/*
 * Exposes room-correction device operations as command handlers. Each handler resolves a track and
 * device id from the arguments through Owner, validates or clamps the argument values, and passes
 * them to one DawSession method. Only RoomCorrectionGet and RoomCorrectionMeasureAsync return
 * data; every other handler returns null. RoomCorrectionSet checks the enumerated values before it
 * calls UpdateRoomCorrection. It then lays the supplied fields over the current state with a
 * record `with` expression, so any argument that is left out keeps its stored value.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Commands;

/// <summary>Command wrappers for the room-correction design state and its measurement run.</summary>
public static partial class DawCommands
{
    /// <summary>Reads a room-correction device's state.</summary>
    public static JsonNode RoomCorrectionGet(DawSession s, CommandArgs a)
    {
        var (track, id) = Owner(a);
        return StateJson(s, track, id);
    }

    /// <summary>Sets a room-correction device's analysis, target and limit state.</summary>
    public static JsonNode RoomCorrectionSet(DawSession s, CommandArgs a)
    {
        var (track, id) = Owner(a);
        // A missing mode stays null, which means "keep the current mode". The pattern match is
        // case-sensitive, so "FIR" is rejected even though NormalizeMode would accept it.
        string? mode = a.Has("mode") ? a.String("mode") : null;
        if (mode is not null && mode is not ("peq" or "fir"))
            throw new ArgumentException("mode must be peq or fir.");
        string? target = a.Has("target") ? a.String("target") : null;
        if (target is not null && target is not ("flat" or "house" or "custom"))
            throw new ArgumentException("target must be flat, house or custom.");
        // Smoothing and firTaps are checked against the state's allowed sets before
        // UpdateRoomCorrection is called, so a bad value throws before any state change is
        // requested.
        if (a.Has("smoothing") && !RoomCorrection.RoomCorrectionState.Smoothings.Contains(a.Integer("smoothing")))
            throw new ArgumentException("smoothing must be 3, 6, 12, 24 or 48.");
        if (a.Has("firTaps") && !RoomCorrection.RoomCorrectionState.FirLengths.Contains(a.Integer("firTaps")))
            throw new ArgumentException("firTaps must be 4096, 8192, 16384 or 32768.");
        s.UpdateRoomCorrection(track, id, st =>
        {
            // The range is checked inside the update because an end that is left out falls back to
            // the stored value. For example, sending only lowHz=100 against a stored high of 20000
            // passes. Sending lowHz=100 with highHz=120 fails, because 120 is less than 100 × 1.25
            // = 125. The comparisons are negated so that NaN, which fails every comparison, is
            // rejected too.
            double low = a.OptionalNumber("lowHz") ?? st.LowHz;
            double high = a.OptionalNumber("highHz") ?? st.HighHz;
            if (!(low >= 10) || !(high <= 22000) || !(high >= low * 1.25))
                throw new ArgumentException("The range must lie in 10 Hz…22 kHz and span at least a third of an octave.");
            // Numeric limits are clamped rather than rejected: maxBoost 25 becomes 18, bands 0
            // becomes 1, and bassHz 10 becomes 20.
            return st with
            {
                Mode = mode ?? st.Mode,
                Smoothing = a.Has("smoothing") ? a.Integer("smoothing") : st.Smoothing,
                LowHz = low,
                HighHz = high,
                MaxBoost = Math.Clamp(a.OptionalNumber("maxBoost") ?? st.MaxBoost, 0, 18),
                MaxCut = Math.Clamp(a.OptionalNumber("maxCut") ?? st.MaxCut, 0, 30),
                Bands = Math.Clamp(a.Has("bands") ? a.Integer("bands") : st.Bands, 1, 20),
                FirTaps = a.Has("firTaps") ? a.Integer("firTaps") : st.FirTaps,
                Link = a.OptionalBoolean("link") ?? st.Link,
                AutoFit = a.OptionalBoolean("autoFit") ?? st.AutoFit,
                Target = target ?? st.Target,
                Tilt = Math.Clamp(a.OptionalNumber("tilt") ?? st.Tilt, -3, 3),
                BassDb = Math.Clamp(a.OptionalNumber("bassDb") ?? st.BassDb, -12, 18),
                BassHz = Math.Clamp(a.OptionalNumber("bassHz") ?? st.BassHz, 20, 500)
            };
        }, "Room Correction Settings");
        return null;
    }

    /// <summary>Replaces a room-correction device's state from text.</summary>
    public static JsonNode RoomCorrectionSetText(DawSession s, CommandArgs a)
    {
        var (track, id) = Owner(a);
        // The text is passed unparsed, with "Set Room Correction" as the action name.
        s.SetRoomCorrectionText(track, id, a.String("text"), "Set Room Correction");
        return null;
    }

    /// <summary>Runs a room measurement into a room-correction device.</summary>
    public static async Task<JsonNode> RoomCorrectionMeasureAsync(DawSession s, CommandArgs a)
    {
        var (track, id) = Owner(a);
        // The speaker code is 0 for left, 1 for right and 2 for both. When the argument is absent,
        // -1 is passed to MeasureRoomAsync; any other string throws before the measurement starts.
        int speaker = a.Has("speakers")
            ? a.String("speakers") switch
            {
                "left" => 0,
                "right" => 1,
                "both" => 2,
                _ => throw new ArgumentException("speakers must be left, right or both.")
            }
            : -1;
        // After the await, the measurement list is read again, so the reply gives both the count
        // just added and the total count on the device.
        int added = await s.MeasureRoomAsync(track, id, speaker);
        return new JsonObject
        {
            ["added"] = added,
            ["measurements"] = s.RoomCorrectionOf(track, id).Measurements.Count
        };
    }

    /// <summary>Cancels a running room measurement.</summary>
    public static JsonNode RoomCorrectionMeasureCancel(DawSession s, CommandArgs a)
    {
        var (track, id) = Owner(a);
        s.CancelRoomMeasurement(track, id);
        return null;
    }

    /// <summary>Removes one measurement by its row index.</summary>
    public static JsonNode RoomCorrectionRemoveMeasurement(DawSession s, CommandArgs a)
    {
        var (track, id) = Owner(a);
        // The row index goes to the session without a range check here.
        s.RemoveRoomMeasurement(track, id, a.Integer("index"));
        return null;
    }

    /// <summary>Drops every measurement, or one channel's.</summary>
    public static JsonNode RoomCorrectionClearMeasurements(DawSession s, CommandArgs a)
    {
        var (track, id) = Owner(a);
        // Any channel value is clamped into 0…1, so 5 becomes 1. When channel is absent, null is
        // passed, which clears measurements for both channels.
        s.ClearRoomMeasurements(track, id,
            a.Has("channel") ? Math.Clamp(a.Integer("channel"), 0, 1) : null);
        return null;
    }

    /// <summary>Loads a calibration file.</summary>
    public static JsonNode RoomCorrectionLoadCalibration(DawSession s, CommandArgs a)
    {
        var (track, id) = Owner(a);
        s.LoadRoomCalibration(track, id, a.String("path"));
        return null;
    }

    /// <summary>Drops the calibration file.</summary>
    public static JsonNode RoomCorrectionClearCalibration(DawSession s, CommandArgs a)
    {
        var (track, id) = Owner(a);
        s.ClearRoomCalibration(track, id);
        return null;
    }

    /// <summary>Loads a custom target curve from a file.</summary>
    public static JsonNode RoomCorrectionLoadTarget(DawSession s, CommandArgs a)
    {
        var (track, id) = Owner(a);
        s.LoadRoomTarget(track, id, a.String("path"));
        return null;
    }

    /// <summary>Replaces the custom target curve with drawn anchors.</summary>
    public static JsonNode RoomCorrectionSetTargetPoints(DawSession s, CommandArgs a)
    {
        var (track, id) = Owner(a);
        // The points argument must be a JSON array. An empty array gets through and becomes an
        // empty list.
        if (a.Json("points") is not JsonArray pts)
            throw new ArgumentException("points must be an array of [hz, dB] pairs.");
        var points = pts.Select(p =>
        {
            if (p is not JsonArray pair || pair.Count != 2)
                throw new ArgumentException("points must be an array of [hz, dB] pairs.");
            // Each pair must hold exactly two numbers, [hz, dB]. NumberOf receives the field name
            // so it can report which element is wrong, and the input order is kept.
            return new RoomCorrection.RoomPoint(a.NumberOf(pair[0], "hz"), a.NumberOf(pair[1], "dB"));
        }).ToList();
        s.SetRoomTargetPoints(track, id, points);
        return null;
    }

    /// <summary>Fits the room correction now.</summary>
    public static JsonNode RoomCorrectionFit(DawSession s, CommandArgs a)
    {
        var (track, id) = Owner(a);
        s.FitRoomCorrection(track, id);
        return null;
    }

    /// <summary>Edits one explicit parametric band's enabled, frequency, gain or Q.</summary>
    public static JsonNode RoomCorrectionSetBand(DawSession s, CommandArgs a)
    {
        var (track, id) = Owner(a);
        // The channel is clamped to 0…1, but the band index is not checked here. Optional fields
        // that are absent are passed as null.
        s.SetRoomBand(track, id, Math.Clamp(a.Integer("channel"), 0, 1),
            a.Integer("index"), a.OptionalBoolean("on"), a.OptionalNumber("hz"),
            a.OptionalNumber("gain"), a.OptionalNumber("q"));
        return null;
    }

    /// <summary>Adds an explicit peaking band to one channel.</summary>
    public static JsonNode RoomCorrectionAddBand(DawSession s, CommandArgs a)
    {
        var (track, id) = Owner(a);
        // The hz value is required. Gain defaults to 0 dB and Q to 2 when they are left out.
        s.AddRoomBand(track, id, Math.Clamp(a.Integer("channel"), 0, 1),
            a.Number("hz"), a.OptionalNumber("gain") ?? 0, a.OptionalNumber("q") ?? 2);
        return null;
    }

    /// <summary>Removes an explicit parametric band.</summary>
    public static JsonNode RoomCorrectionRemoveBand(DawSession s, CommandArgs a)
    {
        var (track, id) = Owner(a);
        // The channel is clamped to 0…1, while the band index is passed unchecked.
        s.RemoveRoomBand(track, id, Math.Clamp(a.Integer("channel"), 0, 1), a.Integer("index"));
        return null;
    }
}
