using System.Text.Json.Nodes;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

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
}
