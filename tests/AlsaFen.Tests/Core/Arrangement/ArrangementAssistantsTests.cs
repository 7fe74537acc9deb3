using AlsaFen.Core;
using AlsaFen.Core.Model;
using Xunit;

namespace AlsaFen.Tests.Core.Arrangement;

public sealed class ArrangementAssistantsTests : IDisposable
{
    private readonly Studio _s = new();
    public void Dispose() => _s.Dispose();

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
        // What AutoArrangeWindow sends, with a bar count and the loop as the source; the filter
        // build-ups read device parameters of the engine stand-in and stay off here.
        var plan = _s.Session.AutoArrange(new AutoArrangeOptions
        {
            StructureId = (string)_s.Run("structure.list")![0]!["id"]!, TargetBars = 32, From = 0, To = 16,
            Genre = "techno", Transitions = false, Variation = 0, Fills = false, BuildUps = false,
        });

        var sections = _s.Session.Project.Markers.Where(m => m.IsSection).ToList();
        Assert.Equal(plan.Sections.Select(x => (x.Name, x.Start)), sections.Select(m => (m.Name, m.Start)));
        Assert.Equal(plan.Sections[^1].End, plan.TotalBeats);
        var kickPlays = plan.Layers.Single(l => l.TrackId == kick).Plays.Count(p => p);
        Assert.True(kickPlays > 1);
        Assert.True(_s.Session.Project.FindTrack(kick)!.Clips.Count >= kickPlays);
        // The bass riff in the last bar of the source comes back in the last bar of each drop.
        var drops = plan.Sections.Where(x => x.Kind == SectionKind.Drop).Select(x => x.Start + 12);
        Assert.Subset(_s.Session.Project.FindTrack(bass)!.Clips.Select(c => c.Start).ToHashSet(), drops.ToHashSet());

        _s.Run("edit.undo");
        Assert.DoesNotContain(_s.Session.Project.Markers, m => m.IsSection);
        Assert.Single(_s.Session.Project.FindTrack(kick)!.Clips);
    }

    [Fact]
    public void AnIntroFarPastTheGenreNormIsAdvisedAndShortenedByItsFix()
    {
        Loop("Kick");
        _s.Run("arrangement.setEnergyProfile", new() { ["genre"] = "techno" });
        _s.Run("marker.add", new() { ["name"] = "Intro", ["start"] = 0, ["length"] = 4 * 64 });
        _s.Run("marker.add", new() { ["name"] = "Drop", ["start"] = 4 * 64, ["length"] = 64 });

        // The genre the project has, passed as the command now requires it.
        var report = _s.Run("arrangement.advice", new() { ["genre"] = "techno" })!;
        var norm = (double)report["sections"]![0]!["normBars"]!;
        var advice = report["advice"]!.AsArray();
        var shorten = advice.Single(a => (string?)a!["fix"]?["kind"] == "shorten")!;
        _s.Run("arrangement.applyAdvice", new() { ["id"] = (string)shorten["id"]!, ["genre"] = "techno", ["generate"] = false });

        var intro = _s.Session.Project.Markers.Single(m => m.Name == "Intro");
        Assert.Equal(norm * 4, intro.Length);
        Assert.Equal(intro.End, _s.Session.Project.Markers.Single(m => m.Name == "Drop").Start);
    }
}
