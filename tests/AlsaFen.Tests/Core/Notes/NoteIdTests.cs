using System.Text.Json.Nodes;
using AlsaFen.Core.Model;
using Xunit;

namespace AlsaFen.Tests.Core.Notes;

public sealed class NoteIdTests
{
    /// <summary>Notes added one at a time or several at once each get their own id, so an edit of
    /// one of them (a drag) changes that note only.</summary>
    [Fact]
    public void NotesAddedOneAfterAnotherGetTheirOwnIds()
    {
        using var studio = new Studio();
        var track = studio.NewTrack();
        var clip = (ulong)studio.Run("clip.create", new() { ["trackId"] = track, ["start"] = 0, ["length"] = 4 })!["clipId"]!;
        MidiClipModel Clip() => (MidiClipModel)studio.Session.Project.FindTrack(track)!.FindClip(clip)!;

        int Add(int pitch) => (int)studio.Run("note.add", new()
            { ["trackId"] = track, ["clipId"] = clip, ["pitch"] = pitch, ["start"] = 0, ["duration"] = 1 })!["noteId"]!;
        var (first, second) = (Add(60), Add(64));
        studio.Run("note.addMany", new()
            { ["trackId"] = track, ["clipId"] = clip, ["notes"] = new JsonArray(new JsonArray(67, 1.0, 1.0), new JsonArray(72, 2.0, 1.0)) });
        Add(76);
        Assert.Equal(5, Clip().Notes.Select(n => n.Id).Distinct().Count());

        // Moving the second note leaves the first where it was.
        studio.Session.UpdateNotes(track, clip, [Clip().Notes.Single(n => n.Id == second) with { Start = 2 }], "Move Notes");
        Assert.Equal((0.0, 2.0), (Clip().Notes.Single(n => n.Id == first).Start, Clip().Notes.Single(n => n.Id == second).Start));
    }
}
