/*
 * Applies audio preferences through the command layer, then checks that the running engine and the
 * saved settings file both hold the new rate and buffer, and that a refused buffer size leaves the
 * file unchanged.
 */
using AlsaFen.Core.Commands;
using Avalonia.Headless.XUnit;
using Xunit;

namespace AlsaFen.Tests.App;

public sealed class AudioSetupTests
{
    [AvaloniaFact]
    public void AppliedSampleRateAndBufferReachTheEngineAndTheSettingsFile()
    {
        using var app = new AppStudio();
        app.Run("preferences.applyAudio", new() { ["deviceId"] = "", ["sampleRate"] = 44100, ["bufferSize"] = 256, ["inputs"] = 0, ["outputs"] = 0, ["cvFullScale"] = 10 });

        var status = app.Session.Engine.GetAudioStatus();
        Assert.True(status.Running);
        Assert.Equal((44100, 256), (status.SampleRate, status.BufferSize));
        // Reloads the settings from disk rather than reading the view model, so this checks what
        // was actually written.
        Assert.Equal((44100, 256), (app.Store.Load().Audio.SampleRate, app.Store.Load().Audio.BufferSize));
        // A buffer size off the list is refused and the saved settings stay.
        Assert.Throws<CommandException>(() => app.Run("preferences.applyAudio", new() { ["deviceId"] = "", ["sampleRate"] = 48000, ["bufferSize"] = 100, ["inputs"] = 0, ["outputs"] = 0, ["cvFullScale"] = 10 }));
        Assert.Equal(44100, app.Store.Load().Audio.SampleRate);
    }
}
