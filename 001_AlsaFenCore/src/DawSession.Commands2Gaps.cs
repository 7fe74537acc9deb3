using System.Collections.Immutable;
using AlsaFen.Core.Model;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AutomationPoint = AlsaFen.Core.Model.AutomationPoint;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    /// <summary>Replaces the points of an Arrangement clip's envelope (beats in the clip's own
    /// time); an empty list removes the envelope. Works like <see cref="SetSessionAutomationPoints"/>
    /// for session clips.</summary>
    public void SetClipEnvelopePoints(ulong trackId, ulong clipId, AutomationTarget target,
        IEnumerable<AutomationPoint> points, string label = "Edit Clip Envelope")
    {
        var clip = RequireClip(trackId, clipId);
        var range = AutomationRange(trackId, target);
        var list = points.ToList();
        if (list.Any(p => p is null || !double.IsFinite(p.Beat) || p.Beat < 0 || p.Beat > clip.Length
            || !double.IsFinite(p.Value) || !double.IsFinite(p.Curve)))
            throw new ArgumentException("Clip envelope points must be inside the clip with finite values.");
        var sorted = AutomationLane.Sort(list.Select(p => p with
        {
            Value = range.Stepped ? Math.Round(Math.Clamp(p.Value, range.Min, range.Max)) : Math.Clamp(p.Value, range.Min, range.Max),
            Curve = Math.Clamp(p.Curve, -1, 1)
        }));
        var envelopes = clip.Envelopes;
        int i = envelopes.FindIndex(l => l.Target == target);
        if (sorted.Count == 0)
        {
            if (i < 0) return;
            envelopes = envelopes.RemoveAt(i);
        }
        else
        {
            if (i >= 0 && envelopes[i].Points.SequenceEqual(sorted)) return;
            var lane = new AutomationLane(target, sorted) { Enabled = i < 0 || envelopes[i].Enabled };
            envelopes = i < 0 ? envelopes.Add(lane) : envelopes.SetItem(i, lane);
        }
        UpdateClip(trackId, clipId, c => c with { Envelopes = envelopes }, label);
    }
}
