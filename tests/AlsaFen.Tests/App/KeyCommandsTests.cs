/*
 * Checks, through the headless app harness, that assigning a key command works end to end. The new
 * gesture is taken from the command that held it and is saved to the settings store. A key press
 * then runs the new command. Unknown gestures and ids are refused, and both a single reset and a
 * reset of all restore the defaults.
 */
using AlsaFen.Core.Commands;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Xunit;

namespace AlsaFen.Tests.App;

public sealed class KeyCommandsTests
{
    [AvaloniaFact]
    public void AnAssignedShortcutRunsItsCommandTakesItFromTheOtherAndResetsBack()
    {
        using var app = new AppStudio();
        var main = app.Window();
        void Press(PhysicalKey key) => AppStudio.Press(main, key);
        // Reads a command's current gesture from the JSON array returned by the list command.
        // Single fails the test if the id is absent or listed twice, and a command with no key
        // yields null.
        string? Gesture(string id) => (string?)app.Run("keycommands.list")!.AsArray().Single(k => (string)k!["id"]! == id)!["gesture"];

        // H zooms in by default; given to Automation Mode it leaves Zoom In without a key.
        app.Run("keycommands.assign", new() { ["id"] = "view.automationMode", ["gesture"] = "H" });
        Assert.Equal(("H", null), (Gesture("view.automationMode"), Gesture("zoom.in")));
        Assert.Equal("H", app.Store.Load().KeyCommands!["view.automationMode"]);
        Press(PhysicalKey.H);
        Assert.True(app.Vm.AutomationMode);
        Assert.Throws<CommandException>(() => app.Run("keycommands.assign", new() { ["id"] = "view.automationMode", ["gesture"] = "Mod+Nope" }));
        Assert.Throws<CommandException>(() => app.Run("keycommands.reset", new() { ["id"] = "no.such" }));

        app.Run("keycommands.reset", new() { ["id"] = "view.automationMode" });
        Assert.Equal("A", Gesture("view.automationMode"));
        app.Run("keycommands.resetAll");
        Assert.Equal("H", Gesture("zoom.in"));
        main.Close();
    }
}
