/*
 * Exercises MIDI input through the app harness. With the computer keyboard on, letter keys play
 * notes instead of running their commands. A controller learned for a track's volume only records
 * the mapping while map mode is on, and moves the fader between the mapping's Min and Max once map
 * mode is left.
 */
using AlsaFen.Core.Model;
using AlsaFen.Engine;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Xunit;

namespace AlsaFen.Tests.App;

public sealed class MidiInputTests
{
    [AvaloniaFact]
    public void WithTheComputerKeyboardOnLetterKeysPlayNotesInsteadOfTheirCommands()
    {
        using var app = new AppStudio();
        var main = app.Window();
        void Press(PhysicalKey key) => AppStudio.Press(main, key);

        Press(PhysicalKey.A);
        Assert.True(app.Vm.AutomationMode);
        app.Vm.ComputerKeyboard = true;
        // If A still ran its command, this second press would switch Automation Mode back off, so
        // the flag staying true shows the key went to the note input.
        Press(PhysicalKey.A);
        Assert.True(app.Vm.AutomationMode);
        Press(PhysicalKey.Z);
        Assert.Equal("Computer MIDI keyboard: octave C2, velocity 100", app.Vm.InfoText);
        main.Close();
    }

    [AvaloniaFact]
    public void ALearnedControllerMovesTheTrackVolumeOnceMapModeIsLeft()
    {
        using var app = new AppStudio();
        var track = app.NewTrack("audio");
        app.Vm.StartMidiLearn(track, MidiMapTarget.Volume);
        // Status byte 0xB0 is a MIDI control change on the first channel, here controller 7 with
        // value 100, which is why the learned source reads back as cc:1:7.
        app.Session.HandleMidiInput(new MidiMessage(0xB0, 7, 100));
        var mapping = app.Session.FindMidiMapping(track, MidiMapTarget.Volume)!;
        Assert.Equal("cc:1:7", mapping.Source.ToString());
        // While map mode is on, the controller only maps.
        Assert.Equal(0, app.Session.Project.FindTrack(track)!.VolumeDb);

        app.Vm.ToggleMidiMapMode();
        app.Session.HandleMidiInput(new MidiMessage(0xB0, 7, 127));
        // Controller value 127 is the top of the range, so the volume lands on the mapping's Max
        // to three decimal places, and value 0 below lands on Min.
        Assert.Equal(mapping.Max, app.Session.Project.FindTrack(track)!.VolumeDb, 3);
        app.Session.HandleMidiInput(new MidiMessage(0xB0, 7, 0));
        Assert.Equal(mapping.Min, app.Session.Project.FindTrack(track)!.VolumeDb, 3);
    }
}
