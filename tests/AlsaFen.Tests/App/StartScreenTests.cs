/*
 * Tests the start window's tiles on the headless platform. A recent-project tile is enabled only
 * when its path exists. Clicking a template tile starts a project from that template in the
 * current tab after project.new, or in a new tab when the current project has edits, which then
 * keeps its own tempo.
 */
using AlsaFen.App.Views;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;

namespace AlsaFen.Tests.App;

public sealed class StartScreenTests
{
    /// <summary>
    /// Finds a tile by name among the window's visual descendants; Single fails if the name is
    /// missing or appears twice.
    /// </summary>
    private static Button Tile(Window w, string name) =>
        w.GetVisualDescendants().OfType<Button>().Single(b => b.Name == name);

    [AvaloniaFact]
    public void ATemplateTileStartsTheProjectFromItAndRecentTilesShowWhatExists()
    {
        using var app = new AppStudio();
        app.NewTrack("audio"); app.NewTrack("midi");
        app.Run("song.setTempo", new() { ["bpm"] = 97 });
        var tracks = app.Session.Project.Tracks.Count;
        // The GUID suffix keeps the template name distinct from any other saved template. The
        // project is stored without clips and is not made the default.
        var id = (string)app.Run("template.saveProject", new() { ["name"] = "Start Band " + Guid.NewGuid().ToString("N"), ["includeClips"] = false, ["makeDefault"] = false })!["id"]!;
        var saved = (string)app.Run("project.save", new() { ["path"] = Path.Combine(app.Dir, "Song") })!["path"]!;
        app.Run("project.new");
        app.Vm.Settings.AddRecent(Path.Combine(app.Dir, "Gone"));
        // Saved is added last, so it appears as StartRecent0 and is enabled, while the missing
        // Gone path is StartRecent1 and disabled.
        app.Vm.Settings.AddRecent(saved);
        var main = app.Window();

        var start = StartWindow.ShowFor(main, app.Vm);
        Dispatcher.UIThread.RunJobs();
        Assert.True(Tile(start, "StartRecent0").IsEnabled);
        Assert.False(Tile(start, "StartRecent1").IsEnabled);
        // Template tiles carry their template id in Tag, which is how the tile for the just-saved
        // template is picked out.
        var tile = start.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Tag, id));
        tile.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(97, app.Session.Project.Tempo, 3);
        // The 97 BPM tempo and the track count come from the template, and the project has no path
        // because the template start was never saved.
        Assert.Equal(tracks, app.Session.Project.Tracks.Count);
        Assert.Null(app.Session.ProjectPath);
        start.Close(); main.Close();
    }

    [AvaloniaFact]
    public void WithChangesOpenATemplateTileStartsItInANewTabAndKeepsTheProject()
    {
        using var app = new AppStudio();
        app.Run("song.setTempo", new() { ["bpm"] = 140 });
        var id = (string)app.Run("template.saveProject", new() { ["name"] = "Start Tab " + Guid.NewGuid().ToString("N"), ["includeClips"] = false, ["makeDefault"] = false })!["id"]!;
        app.Run("song.setTempo", new() { ["bpm"] = 90 });
        var main = app.Window();

        var start = StartWindow.ShowFor(main, app.Vm);
        Dispatcher.UIThread.RunJobs();
        start.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Tag, id)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();

        var tabs = main.Workspace!;
        Assert.Equal(2, tabs.Projects.Count);
        // The template's 140 BPM opens in the new active tab, while the edited first project keeps
        // its 90 BPM.
        Assert.Equal(140, tabs.Active!.ViewModel.Session.Project.Tempo, 3);
        Assert.Equal(90, app.Session.Project.Tempo, 3);
        start.Close(); main.Close();
    }
}
