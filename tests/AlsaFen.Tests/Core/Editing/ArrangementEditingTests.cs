/*
 * Drives clip editing through commands on an imported four-second WAV, plus one direct
 * ClipEditing.Place call. The tests split, crossfade and duplicate clips, then undo back. They
 * also check that a small overlap is cut and cover the cases a crossfade refuses. Finally, they
 * resize an existing crossfade about its centre, remove it with length 0, and move two clips to
 * another track in one call.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Model;
using Xunit;

namespace AlsaFen.Tests.Core.Editing;

public sealed class ArrangementEditingTests : IDisposable
{
    private readonly Studio _s = new();
    public void Dispose() => _s.Dispose();

    [Fact]
    public void SplitCrossfadeAndDuplicateEditTheClipsAndUndoWalksBack()
    {
        // Four seconds: eight beats at 120 BPM.
        var track = _s.Import(_s.Wav("four.wav", 4 * 48000));
        var whole = Assert.Single(_s.AudioClips(track));
        // Splitting at beat 4 leaves the left clip at 0..4 and returns the new right clip's id.
        var right = (ulong)_s.Run("clip.split", new() { ["trackId"] = track, ["clipId"] = whole.Id, ["beat"] = 4 })!["clipId"]!;
        Assert.Equal([(0.0, 4.0), (4.0, 4.0)], _s.AudioClips(track).Select(c => (c.Start, c.Length)));
        // The right half starts 2.0 into the source, because beat 4 at 120 BPM is two seconds.
        Assert.Equal(2.0, _s.AudioClips(track)[1].SourceStart, 6);

        _s.Run("clip.setCrossfade", new() { ["trackId"] = track, ["leftClipId"] = whole.Id, ["rightClipId"] = right, ["length"] = 1 });
        var (l, r) = (_s.AudioClips(track)[0], _s.AudioClips(track)[1]);
        // Centred on the cut: the left clip runs on to 4.5, the right one starts at 3.5.
        Assert.Equal((4.5, 1.0, 3.5, 1.0), (l.End, l.FadeOut, r.Start, r.FadeIn));

        var copy = (ulong)_s.Run("clip.duplicate", new() { ["trackId"] = track, ["clipId"] = right })!["clipId"]!;
        // The copy is placed exactly where the clip it copies ends.
        Assert.Equal(r.End, _s.AudioClips(track).Single(c => c.Id == copy).Start, 6);

        // Three undos take back the duplicate, the crossfade and the split, returning to the
        // single eight-beat clip.
        for (int i = 0; i < 3; i++) _s.Run("edit.undo");
        Assert.Equal((0.0, 8.0), (Assert.Single(_s.AudioClips(track)).Start, _s.AudioClips(track)[0].Length));
    }

    [Fact]
    public void APlacedClipCutsAClipThatReachesIntoItByLessThanASixteenth()
    {
        var existing = new MidiClipModel(1, "a", 0, 4, [], 0);
        // The existing clip reaches 0.03 beats into the new one, which is less than a sixteenth.
        // So it is trimmed to end at 3.97, and both clips are kept.
        var placed = ClipEditing.Place([existing], new MidiClipModel(2, "b", 3.97, 4, [], 0), () => 3, 120);
        Assert.Equal([(0.0, 3.97), (3.97, 4.0)], placed.Select(c => (c.Start, c.Length)));
    }

    [Fact]
    public void CrossfadesNeedTouchingNeighboursAndRoomInBothClips()
    {
        var track = _s.Import(_s.Wav("four.wav", 4 * 48000));
        var left = _s.AudioClips(track)[0].Id;
        var right = (ulong)_s.Run("clip.split", new() { ["trackId"] = track, ["clipId"] = left, ["beat"] = 4 })!["clipId"]!;
        var far = (ulong)_s.Run("clip.split", new() { ["trackId"] = track, ["clipId"] = right, ["beat"] = 6 })!["clipId"]!;
        // left and far do not touch, because right lies between them.
        Assert.Throws<CommandException>(() => _s.Run("clip.setCrossfade", new() { ["trackId"] = track, ["leftClipId"] = left, ["rightClipId"] = far, ["length"] = 1 }));
        // Neighbours given in reverse order are refused.
        Assert.Throws<CommandException>(() => _s.Run("clip.setCrossfade", new() { ["trackId"] = track, ["leftClipId"] = right, ["rightClipId"] = left, ["length"] = 1 }));
        // The middle clip is two beats long: a four-beat fade leaves it no room.
        Assert.Throws<CommandException>(() => _s.Run("clip.setCrossfade", new() { ["trackId"] = track, ["leftClipId"] = right, ["rightClipId"] = far, ["length"] = 4 }));
        var midi = _s.NewTrack();
        // A MIDI track has no audio clips to crossfade.
        Assert.Throws<CommandException>(() => _s.Run("clip.setCrossfade", new() { ["trackId"] = midi, ["leftClipId"] = left, ["rightClipId"] = right, ["length"] = 1 }));
        // None of the refused calls left a fade on any clip.
        Assert.All(_s.AudioClips(track), c => Assert.Equal((0.0, 0.0), (c.FadeIn, c.FadeOut)));
    }

    [Fact]
    public void AnExistingCrossfadeResizesAboutItsCentreAndZeroRestoresTheCut()
    {
        var track = _s.Import(_s.Wav("four.wav", 4 * 48000));
        var left = _s.AudioClips(track)[0].Id;
        var right = (ulong)_s.Run("clip.split", new() { ["trackId"] = track, ["clipId"] = left, ["beat"] = 4 })!["clipId"]!;
        JsonObject Fade(double length) => new() { ["trackId"] = track, ["leftClipId"] = left, ["rightClipId"] = right, ["length"] = length };

        _s.Run("clip.setCrossfade", Fade(1));
        _s.Run("clip.setCrossfade", Fade(2));
        // A 2-beat fade centred on beat 4: the left clip ends at 5 and the right clip starts at 3.
        // The right clip's source start moves back to 1.5 seconds, since beat 3 at 120 BPM is 1.5
        // seconds.
        Assert.Equal((5.0, 3.0, 1.5), (_s.AudioClips(track)[0].End, _s.AudioClips(track)[1].Start, _s.AudioClips(track)[1].SourceStart));
        _s.Run("clip.setCrossfade", Fade(0));
        // Length 0 puts both clips back on the cut at beat 4, with the right clip's source start
        // at 2.0 again.
        Assert.Equal([(0.0, 4.0, 0.0), (4.0, 8.0, 2.0)], _s.AudioClips(track).Select(c => (c.Start, c.End, c.SourceStart)));
        // A shape needs a crossfade to reshape.
        Assert.Throws<CommandException>(() => _s.Run("clip.setCrossfadeShape", new() { ["trackId"] = track, ["leftClipId"] = left, ["rightClipId"] = right, ["shape"] = "linear", ["curve"] = 0 }));
    }

    [Fact]
    public void ClipsMovedTogetherToAnotherTrackAtTheSameStartLeaveTheirTrack()
    {
        var (from, to) = (_s.NewTrack(), _s.NewTrack());
        var a = (ulong)_s.Run("clip.create", new() { ["trackId"] = from, ["start"] = 0, ["length"] = 4 })!["clipId"]!;
        var b = (ulong)_s.Run("clip.create", new() { ["trackId"] = from, ["start"] = 4, ["length"] = 4 })!["clipId"]!;
        // Both clips keep their starts and go to the same target track in one move call.
        _s.Run("clips.move", new() { ["moves"] = new JsonArray(
            new JsonObject { ["trackId"] = from, ["clipId"] = a, ["start"] = 0.0, ["toTrackId"] = to },
            new JsonObject { ["trackId"] = from, ["clipId"] = b, ["start"] = 4.0, ["toTrackId"] = to }) });
        Assert.Empty(_s.Session.Project.FindTrack(from)!.Clips);
        // The source track is left empty, and both ids are now on the target track.
        Assert.Equal([a, b], _s.Session.Project.FindTrack(to)!.Clips.Select(c => c.Id).Order());
    }
}
