/*
 * Tests the arrangement assistants on a core Studio. Each test builds looping tracks with the Loop
 * helper, sets a source range or markers, runs a command, then checks the markers and clips it
 * produced. autoArrange returns a plan with the sections, the per-track flags for the sections
 * each layer plays in, and the total length in beats. The advice test reads the genre norm from
 * the report and applies its shorten fix.
 */
using AlsaFen.Core.Model;
using Xunit;

namespace AlsaFen.Tests.Core.Arrangement;

/// <summary>
/// Each test gets its own Studio, which xUnit disposes after the test through IDisposable.
/// </summary>
public sealed class ArrangementAssistantsTests : IDisposable
{
    private readonly Studio _s = new();
    public void Dispose() => _s.Dispose();

    /// <summary>
    /// Makes a named track with one clip that always ends at beat 16, plus one note so the clip is
    /// not empty. For example, start 12 gives a 4-beat clip covering the last bar of the 16-beat
    /// source.
    /// </summary>
    private ulong Loop(string name, double start = 0)
    {
        var track = _s.NewTrack();
        _s.Run("track.rename", new() { ["trackId"] = track, ["name"] = name });
        var clip = (ulong)_s.Run("clip.create", new() { ["trackId"] = track, ["start"] = start, ["length"] = 16 - start, ["name"] = name })!["clipId"]!;
        _s.Run("note.add", new() { ["trackId"] = track, ["clipId"] = clip, ["pitch"] = 36, ["start"] = 0, ["duration"] = 1, ["velocity"] = 100 });
        return track;
    }

    [Fact]
    public void AutoArrangeLaysTheSectionsAndRepeatsThePeakLayersInOneUndoStep()
    {
        var kick = Loop("Kick");
        var bass = Loop("Bass", 12);
        // The 0–16 song loop is the source range that auto-arrange repeats into its sections.
        _s.Run("song.setLoop", new() { ["enabled"] = true, ["start"] = 0, ["end"] = 16 });
        // What AutoArrangeWindow sends for one minute; the filter build-ups read device
        // parameters of the engine stand-in and stay off here.
        var plan = _s.Run("arrangement.autoArrange", new()
        {
            ["structureId"] = (string)_s.Run("structure.list")![0]!["id"]!, ["targetMinutes"] = 1, ["progressive"] = true,
            ["transitions"] = false, ["buildUps"] = false, ["variation"] = 0, ["sends"] = true, ["fills"] = false, ["genre"] = "techno",
        })!;

        // Each planned section as a tuple of name, start, length and kind, in plan order.
        var planned = plan["sections"]!.AsArray().Select(x => ((string)x!["name"]!, (double)x["start"]!, (double)x["length"]!, (string)x["kind"]!)).ToList();
        var sections = _s.Session.Project.Markers.Where(m => m.IsSection).ToList();
        // One section marker per planned section, with the same names and starts in the same
        // order.
        Assert.Equal(planned.Select(x => (x.Item1, x.Item2)), sections.Select(m => (m.Name, m.Start)));
        // The total length equals the end of the last section.
        Assert.Equal(planned[^1].Item2 + planned[^1].Item3, (double)plan["totalBeats"]!);
        // A track's per-section play flags, indexed like planned.
        bool[] Plays(ulong track) => plan["layers"]!.AsArray().Single(l => (ulong)l!["trackId"]! == track)!["plays"]!.AsArray().Select(p => (bool)p!).ToArray();
        Assert.True(Plays(kick).Count(p => p) > 1);
        // The kick needs at least one clip for each section it plays in.
        Assert.True(_s.Session.Project.FindTrack(kick)!.Clips.Count >= Plays(kick).Count(p => p));
        // The bass riff in the last bar of the source comes back in the last bar of each drop it plays in.
        var drops = planned.Where((x, i) => x.Item4 == "drop" && Plays(bass)[i]).Select(x => x.Item2 + 12).ToHashSet();
        Assert.NotEmpty(drops);
        // Every expected drop position must be among the bass clip starts. Clips elsewhere are
        // allowed.
        Assert.Subset(_s.Session.Project.FindTrack(bass)!.Clips.Select(c => c.Start).ToHashSet(), drops);

        // A single undo removes every section marker and every repeated clip, leaving the kick
        // with its one original clip.
        _s.Run("edit.undo");
        Assert.DoesNotContain(_s.Session.Project.Markers, m => m.IsSection);
        Assert.Single(_s.Session.Project.FindTrack(kick)!.Clips);
    }

    [Fact]
    public void OnlyTheLabelsOfTheSourceRangeAreCopiedIntoTheDrops()
    {
        Loop("Kick");
        _s.Run("song.setLoop", new() { ["enabled"] = true, ["start"] = 0, ["end"] = 16 });
        // Hit lies inside the 0–16 source range. Later, at beat 40, lies outside it.
        _s.Run("marker.add", new() { ["name"] = "Hit", ["start"] = 4 });
        _s.Run("marker.add", new() { ["name"] = "Later", ["start"] = 40 });

        var plan = _s.Run("arrangement.autoArrange", new()
        {
            ["structureId"] = (string)_s.Run("structure.list")![0]!["id"]!, ["targetMinutes"] = 1, ["progressive"] = true,
            ["transitions"] = false, ["buildUps"] = false, ["variation"] = 0, ["sends"] = true, ["fills"] = false, ["genre"] = "techno",
        })!;

        var drops = plan["sections"]!.AsArray().Where(x => (string)x!["kind"]! == "drop").Select(x => (double)x!["start"]! + 4).ToList();
        Assert.NotEmpty(drops);
        // The Hit markers are exactly one per drop, each at the drop's start + 4, in section
        // order.
        Assert.Equal(drops, _s.Session.Project.Markers.Where(m => m.Name == "Hit").Select(m => m.Start));
        // No marker named Later remains after the run.
        Assert.DoesNotContain(_s.Session.Project.Markers, m => m.Name == "Later");
    }

    [Fact]
    public void AnIntroFarPastTheGenreNormIsAdvisedAndShortenedByItsFix()
    {
        Loop("Kick");
        _s.Run("arrangement.setEnergyProfile", new() { ["genre"] = "techno" });
        // Marker lengths are in beats: 4 * 64 beats is 64 bars, far past a techno intro norm.
        _s.Run("marker.add", new() { ["name"] = "Intro", ["start"] = 0, ["length"] = 4 * 64 });
        _s.Run("marker.add", new() { ["name"] = "Drop", ["start"] = 4 * 64, ["length"] = 64 });

        var report = _s.Run("arrangement.advice")!;
        // The norm is given in bars; the assertion below multiplies it by 4 to compare it with the
        // marker's length in beats.
        var norm = (double)report["sections"]![0]!["normBars"]!;
        var advice = report["advice"]!.AsArray();
        var shorten = advice.Single(a => (string?)a!["fix"]?["kind"] == "shorten")!;
        // As MainViewModel.ApplyAdvice sends it.
        _s.Run("arrangement.applyAdvice", new() { ["id"] = (string)shorten["id"]! });

        var intro = _s.Session.Project.Markers.Single(m => m.Name == "Intro");
        Assert.Equal(norm * 4, intro.Length);
        // The Drop marker now starts where the shortened Intro ends, so no gap is left between
        // them.
        Assert.Equal(intro.End, _s.Session.Project.Markers.Single(m => m.Name == "Drop").Start);
    }
}
