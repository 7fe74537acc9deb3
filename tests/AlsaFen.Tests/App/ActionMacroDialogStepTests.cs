/*
 * Runs a saved action macro whose first step is a file dialog, answered by a fake, and checks that
 * its later track.create step still changes the session behind a MainWindow.
 */
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.App.Views;
using AlsaFen.Core;
using AlsaFen.Core.Persistence;
using AlsaFen.Engine;
using Xunit;

namespace AlsaFen.Tests.App;

public sealed class ActionMacroDialogStepTests
{
    /// <summary>
    /// Ignores the request and answers every dialog with the one path it was given, so the dialog
    /// step finishes without user input.
    /// </summary>
    private sealed class ChosenFile(string path) : IActionMacroDialogs
    {
        public Task<string?> ShowAsync(ActionMacroDialogRequest request) => Task.FromResult<string?>(path);
    }

    /// <summary>A macro that asks for a file and then creates a track runs in its project tab.</summary>
    [AvaloniaFact]
    public async Task AMacroWithADialogStepRunsItsLaterSteps()
    {
        var dir = Directory.CreateTempSubdirectory("alsafen-macro-").FullName;
        using var session = new DawSession(new AudioEngine(), ownsEngine: true);
        var vm = new MainViewModel(session, new AppSettings(), new SettingsStore(Path.Combine(dir, "settings.json")));
        var window = new MainWindow { DataContext = vm };
        window.Workspace!.MacroDialogs = new ChosenFile(Path.Combine(dir, "in.wav"));
        var id = (string)vm.Execute("actionMacros.save", new JsonObject { ["name"] = "Ask and add", ["steps"] = new JsonArray(
            new JsonObject { ["operationId"] = "dialog.openFile", ["arguments"] = new JsonObject() },
            new JsonObject { ["operationId"] = "track.create", ["arguments"] = new JsonObject { ["type"] = "midi" } }) })!["id"]!;
        // Counted after the macro is saved, so the assertion measures only what the run adds: one
        // midi track from the second step.
        int before = session.Project.Tracks.Count;

        var results = await vm.ExecuteAsync("actionMacros.runAsync", new JsonObject { ["id"] = id });

        // On failure the message is the view model's InfoText, so a refused run shows the app's
        // own status text.
        Assert.True(results is not null, vm.InfoText);
        Assert.Equal(before + 1, session.Project.Tracks.Count);
        window.Close();
        // Runs the queued close work before the temporary folder is deleted.
        Dispatcher.UIThread.RunJobs();
        Directory.Delete(dir, true);
    }
}
