using AlsaFen.Core;
using AlsaFen.Core.Stems;
using AlsaFen.Tests.Core;
using AlsaFen.Tests.Workers;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Xunit;

namespace AlsaFen.Tests.App;

/// <summary>Separate Stems, the From the Mix choices and Deconstruct from the main view model with its window showing the status line,
/// over the stem worker and the stand-in model of <see cref="StemWorkerTests"/>.</summary>
public sealed class StemSeparationTests
{
    [AvaloniaFact]
    public async Task SeparatingAClipLeavesItsStemTracksAndSaysSoOnTheStatusLine()
    {
        using var studio = new AppStudio();
        var main = studio.Window();
        var saved = Environment.GetEnvironmentVariable(DawSession.StemModelVariable);
        try
        {
            var model = Path.Combine(studio.Dir, "stand-in.onnx");
            File.WriteAllBytes(model, StemWorkerTests.ScaleModel());
            Environment.SetEnvironmentVariable(DawSession.StemModelVariable, model);
            studio.Session.StemSeparation = new IsolatedStemSeparation(WorkerProcess.Start);
            var (track, clip) = studio.Session.ImportAudio(Studio.SquareWav(Path.Combine(studio.Dir, "mix.wav")), 0);
            var tracks = studio.Session.Project.Tracks.Count;

            await studio.Vm.SeparateStemsAsync(track, clip);

            // Four stem tracks and the group holding them.
            Assert.Equal(tracks + 5, studio.Session.Project.Tracks.Count);
            Assert.StartsWith("Stems of", studio.Vm.InfoText);
        }
        finally
        {
            main.Close();
            // The closed window's last frame draws the clips' waveforms while the engine is still open.
            Dispatcher.UIThread.RunJobs();
            Environment.SetEnvironmentVariable(DawSession.StemModelVariable, saved);
        }
    }

    [AvaloniaFact]
    public async Task FromTheMixChoicesAndDeconstructFinishWithTheirTracksAndStatusLine()
    {
        using var studio = new AppStudio();
        var main = studio.Window();
        var saved = Environment.GetEnvironmentVariable(DawSession.StemModelVariable);
        try
        {
            var model = Path.Combine(studio.Dir, "stand-in.onnx");
            File.WriteAllBytes(model, StemWorkerTests.ScaleModel());
            Environment.SetEnvironmentVariable(DawSession.StemModelVariable, model);
            studio.Session.StemSeparation = new IsolatedStemSeparation(WorkerProcess.Start);
            // Each choice gets a clip of its own file, so each separates rather than reading a cache:
            // a click every half second over a 55 Hz tone.
            (ulong, ulong) Mix(string name) => studio.Session.ImportAudio(Studio.WriteWav(Path.Combine(studio.Dir, name + ".wav"),
                Enumerable.Range(0, 96000).Select(i => (short)((i % 24000 < 240 ? 12000 : 0) + 6000 * Math.Sin(i * 2 * Math.PI * 55 / 48000))).ToArray()), 0);
            var runs = new (string Clip, Func<ulong, ulong, Task> Run, string Status)[]
            {
                ("drums", (t, c) => studio.Vm.DrumsToDrumRackAsync(t, c), "Drums of drums on a Drum Rack"),
                ("bass", (t, c) => studio.Vm.BassToMidiAsync(t, c), "Bass of bass on Psy Bass"),
                ("chords", (t, c) => studio.Vm.ChordsToMidiAsync(t, c), "Chords of chords"),
                ("mix", (t, c) => studio.Vm.DeconstructTrackAsync(t, c), "mix deconstructed"),
            };
            foreach (var (name, run, status) in runs)
            {
                var (track, clip) = Mix(name);
                var tracks = studio.Session.Project.Tracks.Count;
                await run(track, clip);
                Assert.StartsWith(status, studio.Vm.InfoText);
                Assert.True(studio.Session.Project.Tracks.Count > tracks, studio.Vm.InfoText);
            }
        }
        finally
        {
            main.Close();
            Dispatcher.UIThread.RunJobs();
            Environment.SetEnvironmentVariable(DawSession.StemModelVariable, saved);
        }
    }
}
