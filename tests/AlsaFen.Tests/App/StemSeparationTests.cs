using AlsaFen.Core;
using AlsaFen.Core.Stems;
using AlsaFen.Tests.Core;
using AlsaFen.Tests.Workers;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Xunit;

namespace AlsaFen.Tests.App;

/// <summary>Separate Stems from the main view model with its window showing the status line,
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
}
