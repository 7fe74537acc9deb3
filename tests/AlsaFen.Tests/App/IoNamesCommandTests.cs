/*
 * Sends audio pair and MIDI port naming commands one field per call and checks that each call
 * changes only the field it carries, while the values set before stay.
 */
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.Persistence;
using AlsaFen.Engine;
using Xunit;

namespace AlsaFen.Tests.App;

public sealed class IoNamesCommandTests
{
    /// <summary>The Preferences I/O pages send one changed field at a time; the others keep their values.</summary>
    [AvaloniaFact]
    public void ChannelAndPortNamesAreSetOneFieldAtATime()
    {
        var dir = Directory.CreateTempSubdirectory("alsafen-io-").FullName;
        using var session = new DawSession(new AudioEngine(), ownsEngine: true);
        using var vm = new MainViewModel(session, new AppSettings(), new SettingsStore(Path.Combine(dir, "settings.json")));

        vm.Commands.Execute("io.setAudioPair", new JsonObject { ["direction"] = "output", ["pair"] = 0, ["monoA"] = false });
        vm.Commands.Execute("io.setAudioPair", new JsonObject { ["direction"] = "output", ["pair"] = 0, ["stereoName"] = "Mains" });
        // Pairs are stored per device id, and a null device id is read under the empty key; output
        // 0 is the pair just named.
        var pair = vm.Settings.AudioIo![vm.Settings.Audio.DeviceId ?? ""].Outputs[0];
        // MonoA stays false from the first call, and Stereo, which neither call sent, stays true.
        Assert.Equal(("Mains", false, true), (pair.StereoName, pair.MonoA, pair.Stereo));

        vm.Commands.Execute("io.setMidiNames", new JsonObject { ["portId"] = "keys", ["alias"] = "Keys" });
        vm.Commands.Execute("io.setMidiNames", new JsonObject { ["portId"] = "keys", ["channel"] = 2, ["name"] = "Bass" });
        // Channel 2 is stored at index 1, so channel numbers count from one.
        Assert.Equal(("Keys", "Bass"), (vm.MidiNames["keys"].Alias, vm.MidiNames["keys"].Channels[1]));
        Directory.Delete(dir, true);
    }
}
