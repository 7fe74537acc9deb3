using System.Text.Json.Nodes;
using AlsaFen.Core.Model;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AutomationPoint = AlsaFen.Core.Model.AutomationPoint;

namespace AlsaFen.Core;

/// <summary>Session members the command groups call that the session did not hold yet.</summary>
public sealed partial class DawSession
{
    /// <summary>The notes of a MIDI clip (arrangement or Session); null when the clip has none to give.</summary>
    public IReadOnlyList<NoteModel>? NoteList(ulong trackId, ulong clipId) =>
        (RequireEditableClip(trackId, clipId) as MidiClipModel)?.Notes;

    /// <summary>
    /// Applies note edits given as JSON ([{ trackId, clipId, noteId, pitch, start, duration, velocity,
    /// chance?, velocityRange?, channel? }]) as one change; every entry is checked before anything moves.
    /// </summary>
    public void EditNotes(JsonArray edits)
    {
        var parsed = edits.Select(node =>
        {
            JsonObject o = node as JsonObject ?? throw new ArgumentException("Invalid note edit.");
            foreach (string field in new[] { "trackId", "clipId", "noteId", "pitch", "start", "duration", "velocity" })
                if (o[field] is null) throw new ArgumentException($"Missing note edit field '{field}'.");
            ulong trackId = o["trackId"]!.GetValue<ulong>(), clipId = o["clipId"]!.GetValue<ulong>();
            int noteId = o["noteId"]!.GetValue<int>();
            var old = (RequireEditableClip(trackId, clipId) as MidiClipModel)?.FindNote(noteId)
                ?? throw new ArgumentException("Unknown MIDI note.");
            return new MidiNoteEdit(trackId, clipId, old with
            {
                Pitch = o["pitch"]!.GetValue<int>(),
                Start = o["start"]!.GetValue<double>(),
                Duration = o["duration"]!.GetValue<double>(),
                Velocity = o["velocity"]!.GetValue<int>(),
                Chance = o["chance"]?.GetValue<double>() ?? old.Chance,
                VelocityRange = o["velocityRange"]?.GetValue<int>() ?? old.VelocityRange,
                Channel = o["channel"]?.GetValue<int>() ?? old.Channel,
            });
        }).ToArray();
        UpdateNotesMany(parsed);
    }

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
        if (list.Any(p => p is null || !double.IsFinite(p.Beat) || p.Beat < 0 || p.Beat > clip.Length
            || !double.IsFinite(p.Value) || !double.IsFinite(p.Curve)))
            throw new ArgumentException("Clip envelope points must be inside the clip with finite values.");
        var sorted = AutomationLane.Sort(list.Select(p => p with
        {
            Value = range.Stepped ? Math.Round(Math.Clamp(p.Value, range.Min, range.Max)) : Math.Clamp(p.Value, range.Min, range.Max),
            Curve = Math.Clamp(p.Curve, -1, 1)
        }));
        int i = clip.Envelopes.FindIndex(l => l.Target == target);
        if (sorted.Count == 0 && i < 0) return;
        if (i >= 0 && sorted.Count > 0 && clip.Envelopes[i].Points.SequenceEqual(sorted)) return;
        UpdateClip(trackId, clipId, c =>
        {
            int index = c.Envelopes.FindIndex(l => l.Target == target);
            if (sorted.Count == 0) return c with { Envelopes = c.Envelopes.RemoveAt(index) };
            var lane = new AutomationLane(target, sorted) { Enabled = index < 0 || c.Envelopes[index].Enabled };
            return c with { Envelopes = index < 0 ? c.Envelopes.Add(lane) : c.Envelopes.SetItem(index, lane) };
        }, label);
    }
}
