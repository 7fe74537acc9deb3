/*
 * Tests action macros end to end: saving a named list of command steps, running it, binding it to
 * a key gesture and deleting it. Each step is a JSON object with an operation id and arguments. An
 * argument can be a reference object that reads a field from the result of an earlier step, so
 * later steps can act on what an earlier step created. One test calls ActionMacroRunner directly
 * with two core studios to check which project's variables a moved step resolves against.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core.Commands;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Xunit;

namespace AlsaFen.Tests.App;

public sealed class ActionMacrosTests
{
    /// <summary>
    /// Builds one step in the JSON shape actionMacros.save accepts: the command's operation id plus
    /// its argument object.
    /// </summary>
    private static JsonObject Step(string op, JsonObject args) => new() { ["operationId"] = op, ["arguments"] = args };
    /// <summary>
    /// Refers to the trackId field of step number `step`'s result, counting from 1. In the first
    /// test, Ref(1) in steps two and three points at the track.create step, so the rename and the
    /// clip both land on the new track.
    /// </summary>
    private static JsonObject Ref(int step) => new() { ["$result"] = step, ["path"] = "/trackId" };

    [AvaloniaFact]
    public void ASavedMacroRunsItsStepsWithEarlierResultsAsOneUndoStep()
    {
        using var app = new AppStudio();
        var before = app.Session.Project.Tracks.Count;
        // The name is saved with its surrounding spaces trimmed, as the assertion on the store
        // below checks.
        var id = (string)app.Run("actionMacros.save", new()
        {
            ["name"] = " Bass Setup ",
            ["steps"] = new JsonArray(
                Step("track.create", new() { ["type"] = "midi" }),
                Step("track.rename", new() { ["trackId"] = Ref(1), ["name"] = "Bass" }),
                Step("clip.create", new() { ["trackId"] = Ref(1), ["start"] = 4, ["length"] = 8, ["name"] = "Line" })),
        })!["id"]!;
        Assert.Equal("Bass Setup", app.Store.Load().ActionMacros.Single(m => m.Id == id).Name);

        // The run is checked as a single undo step: after one edit.undo the track count is back to
        // its value before the run, so the created track is gone.
        app.Run("actionMacros.run", new() { ["id"] = id });
        var bass = app.Session.Project.Tracks.Single(t => t.Name == "Bass");
        Assert.Equal((4.0, 8.0), (bass.Clips[0].Start, bass.Clips[0].Length));
        app.Run("edit.undo");
        Assert.Equal(before, app.Session.Project.Tracks.Count);

        // A step may only cite an earlier one, and only operations that exist.
        Assert.Throws<CommandException>(() => app.Run("actionMacros.save", new() { ["name"] = "x", ["steps"] = new JsonArray(Step("track.rename", new() { ["trackId"] = Ref(1), ["name"] = "x" })) }));
        Assert.Throws<CommandException>(() => app.Run("actionMacros.save", new() { ["name"] = "x", ["steps"] = new JsonArray(Step("no.such", new())) }));
        // Both rejected saves left nothing behind: the view model still lists only the first
        // macro.
        Assert.Single(app.Vm.ActionMacros);
    }

    [Fact]
    public async Task AStepMovedToAnotherProjectUsesThatProjectsSelection()
    {
        using var first = new AlsaFen.Tests.Core.Studio();
        using var other = new AlsaFen.Tests.Core.Studio();
        var selected = first.NewTrack();
        other.NewTrack();
        var target = other.NewTrack();
        // A rename that accepts the project argument the runner writes into a step it moves.
        foreach (var studio in new[] { first, other })
            studio.Commands.Register(new CommandInfo("tab.renameTrack", "Rename Track", "Rename a track.",
                [new("trackId", CommandParamType.Integer, "Track."), new("name", CommandParamType.String, "Name."),
                    new("project", CommandParamType.String, "Project tab.", false)]),
                a => { studio.Session.RenameTrack(a.Id("trackId"), a.String("name")); return null; });
        // "$trackId" is a placeholder that the runner replaces from the variable dictionary of
        // whichever project the step runs in.
        var macro = new ActionMacroDefinition(ActionMacroDefinition.NewId(), "Name",
            [new("tab.renameTrack", new() { ["trackId"] = "$trackId", ["name"] = "Lead" })]);
        // The workspace resolver ignores its three arguments and sends every step to the other
        // studio, whose $trackId is bound to target and whose project id is "other".
        var workspace = new ActionMacroWorkspace((_, _, _) => new ActionMacroTarget(other.Session, other.Commands,
            new Dictionary<string, JsonNode?> { ["$trackId"] = target }, "other"));

        // The run starts in the first studio with $trackId bound to selected. The assertions check
        // that the moved step used the other studio's binding and renamed no second track there.
        await ActionMacroRunner.RunAsync(first.Session, first.Commands, macro,
            new Dictionary<string, JsonNode?> { ["$trackId"] = selected }, workspace: workspace, projectId: "first");

        Assert.Equal("Lead", other.Session.Project.FindTrack(target).Name);
        Assert.DoesNotContain(other.Session.Project.Tracks, t => t.Id != target && t.Name == "Lead");
    }

    [AvaloniaFact]
    public void AMacrosShortcutRunsItAndIsRemovedWithIt()
    {
        using var app = new AppStudio();
        var main = app.Window();
        var id = (string)app.Run("actionMacros.save", new() { ["name"] = "Add", ["steps"] = new JsonArray(Step("track.create", new() { ["type"] = "midi" })) })!["id"]!;
        // The gesture uses Mod, and the key press below uses Control, so in this headless run Mod
        // maps to Control.
        app.Run("keycommands.assign", new() { ["id"] = id, ["gesture"] = "Mod+Alt+B" });
        var before = app.Session.Project.Tracks.Count;

        AppStudio.Press(main, PhysicalKey.B, RawInputModifiers.Control | RawInputModifiers.Alt);
        Assert.Equal(before + 1, app.Session.Project.Tracks.Count);

        // Deleting the macro also removes its key binding, both from the stored key commands and
        // from keycommands.list.
        app.Run("actionMacros.delete", new() { ["id"] = id });
        Assert.False(app.Store.Load().KeyCommands!.ContainsKey(id));
        Assert.DoesNotContain(app.Run("keycommands.list")!.AsArray(), k => (string)k!["id"]! == id);
        main.Close();
    }
}
