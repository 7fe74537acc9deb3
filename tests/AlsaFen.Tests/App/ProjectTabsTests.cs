/*
 * Tests the main window's workspace of project tabs. Each new tab owns a separate session, and
 * opening a path that a tab already holds returns that tab. The second window opens on a view and
 * closes again, with its state kept in settings. Closing a tab activates the remaining one, and
 * closing the last replaces it with a fresh project while the old session is disposed.
 */
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Xunit;

namespace AlsaFen.Tests.App;

public sealed class ProjectTabsTests
{
    [AvaloniaFact]
    public void ANewTabHasItsOwnProjectAndTheSecondWindowTogglesOnItsView()
    {
        using var app = new AppStudio();
        // The project is saved first so its path can be reopened as a tab below; the path returned
        // by the save is the one used.
        var saved = (string)app.Run("project.save", new() { ["path"] = Path.Combine(app.Dir, "First") })!["path"]!;
        var main = app.Window();
        var tabs = main.Workspace!;

        var tab = tabs.NewProject();
        tab.ViewModel.Commands.Execute("track.create", new JsonObject { ["type"] = "audio" });
        Assert.Same(tab, tabs.Active);
        // The new tab's project has exactly one track more than the first tab's, so the command
        // ran on the new tab's session only.
        Assert.Equal(app.Session.Project.Tracks.Count + 1, tab.ViewModel.Session.Project.Tracks.Count);
        // Opening a project that a tab already holds goes back to that tab.
        Assert.Same(tabs.Projects[0], tabs.NewProject(saved));
        Assert.Equal(2, tabs.Projects.Count);

        main.ToggleSecondWindow("mixer");
        Assert.Equal((true, "mixer"), (app.Vm.Settings.SecondWindow.Open, app.Vm.Settings.SecondWindow.View));
        main.ToggleSecondWindow("mixer");
        // Runs the queued UI jobs so the second window finishes closing before its Open setting is
        // read.
        Dispatcher.UIThread.RunJobs();
        Assert.False(app.Vm.Settings.SecondWindow.Open);
        main.Close();
    }

    [AvaloniaFact]
    public async Task ClosingATabActivatesTheOtherAndClosingTheLastOpensAFreshProject()
    {
        using var app = new AppStudio();
        var main = app.Window();
        var tabs = main.Workspace!;
        var first = tabs.Projects[0];

        Assert.True(await tabs.CloseAsync(tabs.NewProject()));
        Assert.Same(first, Assert.Single(tabs.Projects));
        Assert.Same(first, tabs.Active);
        Assert.True(await tabs.CloseAsync(first));
        // The single tab left is a new one rather than the closed one, and the harness's own
        // session has been disposed with it.
        Assert.NotSame(first, Assert.Single(tabs.Projects));
        Assert.True(app.Session.IsDisposed);
        main.Close();
    }
}
