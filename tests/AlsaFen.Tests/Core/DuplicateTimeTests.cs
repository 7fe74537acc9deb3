using System.Text.Json.Nodes;
using Xunit;

namespace AlsaFen.Tests.Core;

public sealed class DuplicateTimeTests
{
    /// <summary>Edit ▸ Duplicate Time over a section: the copy follows it, the sections and tempo
    /// points after it move right by the span once, and the duplicated section keeps its length.</summary>
    [Fact]
    public void DuplicatingASectionMovesTheTimelineAfterItOnce()
    {
        using var studio = new Studio();
        var track = studio.NewTrack();
        studio.Run("clip.create", new() { ["trackId"] = track, ["start"] = 0, ["length"] = 4 });
        studio.Run("marker.add", new() { ["name"] = "Intro", ["start"] = 0, ["length"] = 16 });
        studio.Run("marker.add", new() { ["name"] = "Drop", ["start"] = 16, ["length"] = 16 });
        studio.Run("tempo.addPoint", new() { ["beat"] = 16, ["bpm"] = 140 });

        studio.Run("edit.duplicateTime", new() { ["start"] = 0.0, ["end"] = 16.0 });

        var project = studio.Session.Project;
        var intro = project.Markers.Single(m => m.Name == "Intro");
        var drop = project.Markers.Single(m => m.Name == "Drop");
        Assert.Equal((0.0, 16.0), (intro.Start, intro.Length));
        Assert.Equal((32.0, 16.0), (drop.Start, drop.Length));
        Assert.Equal([0.0, 32.0], project.TempoMap.Points.Select(p => p.Beat));
        Assert.Equal([0.0, 16.0], project.FindTrack(track)!.Clips.Select(c => c.Start));
    }
}
