/*
 * Checks, clamps and sorts the new points for one Arrangement clip's envelope, then passes the
 * resulting lane for that target to UpdateClip under the given label; an empty result removes the
 * lane instead.
 */
using AlsaFen.Core.Model;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AutomationPoint = AlsaFen.Core.Model.AutomationPoint;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    /// <summary>
    /// Replaces the points of an Arrangement clip's envelope (beats from the clip start); an empty
    /// list deletes the envelope. Values are clamped to the target's range, as for Session clips.
    /// </summary>
    public void SetClipEnvelopePoints(ulong trackId, ulong clipId, AutomationTarget target,
        IEnumerable<AutomationPoint> points, string label = "Edit Clip Envelope")
    {
        var clip = RequireClip(trackId, clipId);
        var range = AutomationRange(trackId, target);
        var list = points.ToList();
        // One bad point rejects the whole list before anything changes: a beat outside 0..clip
        // length, or a non-finite beat, value or curve.
        if (list.Any(p => p is null || !double.IsFinite(p.Beat) || p.Beat < 0 || p.Beat > clip.Length
            || !double.IsFinite(p.Value) || !double.IsFinite(p.Curve)))
            throw new ArgumentException("Clip envelope points must be inside the clip with finite values.");
        // For a stepped target, the value is rounded after clamping, so 3.6 in a 0..3 range
        // becomes 3; curves are kept within -1..1.
        var sorted = AutomationLane.Sort(list.Select(p => p with
        {
            Value = range.Stepped ? Math.Round(Math.Clamp(p.Value, range.Min, range.Max)) : Math.Clamp(p.Value, range.Min, range.Max),
            Curve = Math.Clamp(p.Curve, -1, 1)
        }));
        int i = clip.Envelopes.FindIndex(l => l.Target == target);
        // Clearing a lane the clip does not have changes nothing.
        if (sorted.Count == 0 && i < 0) return;
        // If the points match the existing lane exactly, UpdateClip is skipped and no edit is
        // made.
        if (i >= 0 && sorted.Count > 0 && clip.Envelopes[i].Points.SequenceEqual(sorted)) return;
        UpdateClip(trackId, clipId, c =>
        {
            // The lane index is looked up again on the clip the update receives, not taken from
            // the clip read above.
            int index = c.Envelopes.FindIndex(l => l.Target == target);
            if (sorted.Count == 0) return c with { Envelopes = c.Envelopes.RemoveAt(index) };
            // A replaced lane keeps its Enabled flag; a new lane starts enabled.
            var lane = new AutomationLane(target, sorted) { Enabled = index < 0 || c.Envelopes[index].Enabled };
            return c with { Envelopes = index < 0 ? c.Envelopes.Add(lane) : c.Envelopes.SetItem(index, lane) };
        }, label);
    }
}
