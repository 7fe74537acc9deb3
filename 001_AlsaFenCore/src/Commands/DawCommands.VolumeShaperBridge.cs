/*
 * Provides the Volume Shaper's lane, shape and step handlers. Each handler first confirms the
 * device type through VolumeShaperContext. Lane points are decoded from device parameters by
 * VolumeShaperLayout.Read and edited as a list copy. VolumeShaperLayout.Write then re-encodes the
 * list into (parameter id, value) pairs, and each pair is set separately. Lanes are named by
 * strings that VolumeShaperLayout.Lane converts to numbers.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Commands;

/// <summary>Bridge wrappers for the Volume Shaper's lanes, shapes and steps.</summary>
public static partial class DawCommands
{
    static (ulong track, ulong id) VolumeShaperContext(DawSession s, CommandArgs a)
    {
        ulong track = a.Id("trackId"), id = a.Id("deviceId");
        // Track id 0 selects the master track. If the device is not found, dev?.Type is null and
        // the type check throws.
        var dev = track == 0 ? s.Project.Master.FindDevice(id) : s.Project.FindTrack(track)?.FindDevice(id);
        if (dev?.Type != "volumeshaper")
            throw new ArgumentException("The device is not a Volume Shaper.");
        return (track, id);
    }

    static IReadOnlyList<ShaperPoint> ShaperLane(DawSession s, ulong track, ulong id, int lane) =>
        VolumeShaperLayout.Read(p => s.GetDeviceParam(track, id, p), lane);

    static void WriteShaperLane(DawSession s, ulong track, ulong id, int lane, IReadOnlyList<ShaperPoint> points)
    {
        foreach (var (pid, value) in VolumeShaperLayout.Write(lane, points))
            s.SetDeviceParam(track, id, pid, value);
    }

    /// <summary>Reads a Volume Shaper lane's points.</summary>
    public static JsonNode VolumeShaperGet(DawSession s, CommandArgs a)
    {
        var (track, id) = VolumeShaperContext(s, a);
        return new JsonObject
        {
            ["points"] = ShaperPointsJson(ShaperLane(s, track, id, VolumeShaperLayout.Lane(a.String("lane"))))
        };
    }

    /// <summary>Replaces a Volume Shaper lane's points, one `[x, y, curve]` per entry.</summary>
    public static JsonNode VolumeShaperSetPoints(DawSession s, CommandArgs a)
    {
        var (track, id) = VolumeShaperContext(s, a);
        if (a.Json("points") is not JsonArray pts)
            throw new ArgumentException("points must be an array of [x, y, curve].");
        var points = pts.Select(n =>
        {
            if (n is not JsonArray p || p.Count < 2) throw new ArgumentException("Each point is [x, y, curve?].");
            // The curve is optional and defaults to 0, and elements after the third are ignored.
            // Unlike the move and add handlers, this one neither clamps nor sorts the points.
            return new ShaperPoint(a.NumberOf(p[0], "x"), a.NumberOf(p[1], "y"), p.Count > 2 ? a.NumberOf(p[2], "curve") : 0);
        }).ToList();
        WriteShaperLane(s, track, id, VolumeShaperLayout.Lane(a.String("lane")), points);
        return null;
    }

    /// <summary>Moves one Volume Shaper point, guarding its neighbours' horizontal order.</summary>
    public static JsonNode VolumeShaperMovePoint(DawSession s, CommandArgs a)
    {
        var (track, id) = VolumeShaperContext(s, a);
        int lane = VolumeShaperLayout.Lane(a.String("lane"));
        var points = ShaperLane(s, track, id, lane).ToList();
        int index = a.Integer("index");
        // On an empty lane every index is rejected, and the message reads "0…-1".
        if (index < 0 || index >= points.Count) throw new ArgumentException($"index must be 0…{points.Count - 1}.");
        // The new x is bounded by its neighbours' x values, so the points stay in horizontal
        // order; the first and last points are bounded by 0 and 1. For example, with neighbours at
        // 0.2 and 0.5, a request for x=0.9 is stored as 0.5.
        double lo = index > 0 ? points[index - 1].X : 0, hi = index + 1 < points.Count ? points[index + 1].X : 1;
        var current = points[index];
        points[index] = new ShaperPoint(Math.Clamp(a.OptionalNumber("x") ?? current.X, lo, hi),
            Math.Clamp(a.OptionalNumber("y") ?? current.Y, 0, 1),
            Math.Clamp(a.OptionalNumber("curve") ?? current.Curve, -1, 1));
        WriteShaperLane(s, track, id, lane, points);
        return null;
    }

    /// <summary>Adds one point at `x`/`y` and, optionally, a curve.</summary>
    public static JsonNode VolumeShaperAddPoint(DawSession s, CommandArgs a)
    {
        var (track, id) = VolumeShaperContext(s, a);
        int lane = VolumeShaperLayout.Lane(a.String("lane"));
        var points = ShaperLane(s, track, id, lane).ToList();
        // The 16-point cap is checked before the insert, so a full lane throws and nothing is
        // written.
        if (points.Count >= 16)
            throw new ArgumentException("A lane holds at most 16 points.");
        var point = new ShaperPoint(Math.Clamp(a.Number("x"), 0, 1), Math.Clamp(a.Number("y"), 0, 1),
            Math.Clamp(a.OptionalNumber("curve") ?? 0, -1, 1));
        // The new point goes after the last point whose X is at most its own. With Xs 0, 0.5 and
        // 1, adding x=0.5 gives 1 + 1 = 2. If no point qualifies, -1 + 1 places it first. The
        // reply returns this index.
        int at = points.FindLastIndex(p => p.X <= point.X) + 1;
        points.Insert(at, point);
        WriteShaperLane(s, track, id, lane, points);
        return new JsonObject { ["index"] = at };
    }

    /// <summary>Removes one Volume Shaper point.</summary>
    public static JsonNode VolumeShaperRemovePoint(DawSession s, CommandArgs a)
    {
        var (track, id) = VolumeShaperContext(s, a);
        int lane = VolumeShaperLayout.Lane(a.String("lane"));
        var points = ShaperLane(s, track, id, lane).ToList();
        int index = a.Integer("index");
        if (index < 0 || index >= points.Count) throw new ArgumentException($"index must be 0…{points.Count - 1}.");
        // The single-point check runs after the range check, so a lane never drops to zero points.
        if (points.Count == 1) throw new ArgumentException("A lane keeps at least one point.");
        points.RemoveAt(index);
        WriteShaperLane(s, track, id, lane, points);
        return null;
    }

    /// <summary>Writes one built-in Volume Shaper shape onto a lane.</summary>
    public static JsonNode VolumeShaperApplyShape(DawSession s, CommandArgs a)
    {
        var (track, id) = VolumeShaperContext(s, a);
        var shape = VolumeShaperLayout.Shape(a.String("shape"));
        WriteShaperLane(s, track, id, VolumeShaperLayout.Lane(a.String("lane")), shape.Points);
        // A missing setRate counts as yes; only an explicit false skips the rate. Sync is switched
        // on before the shape's rate is written.
        if (shape.Rate is { } rate && a.OptionalBoolean("setRate") != false)
        {
            s.SetDeviceParam(track, id, "sync", 1);
            s.SetDeviceParam(track, id, "rate", rate);
        }
        return null;
    }

    /// <summary>Writes a step pattern into a Volume Shaper and switches its volume mode.</summary>
    public static JsonNode VolumeShaperApplySteps(DawSession s, CommandArgs a)
    {
        var (track, id) = VolumeShaperContext(s, a);
        foreach (var (pid, value) in VolumeShaperLayout.WriteSteps(VolumeShaperLayout.StepPattern(a.String("pattern"))))
            s.SetDeviceParam(track, id, pid, value);
        // Volume mode is set to 1 after every step parameter has been written.
        s.SetDeviceParam(track, id, "vol_mode", 1);
        return null;
    }
}
