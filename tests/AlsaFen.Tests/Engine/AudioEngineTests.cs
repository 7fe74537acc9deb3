using AlsaFen.Engine;
using Xunit;

namespace AlsaFen.Tests.Engine;

public sealed class AudioEngineTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("alsafen-engine-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>Writes a mono 16-bit WAV holding a constant level.</summary>
    private string WriteWav(string name, int rate, int frames, short level)
    {
        var path = Path.Combine(_dir, name);
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF"u8); w.Write(36 + frames * 2); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(frames * 2);
        for (int i = 0; i < frames; i++) w.Write(level);
        return path;
    }

    [Fact]
    public void PlaysALoadedClipAndAdvancesTheTransport()
    {
        using var engine = new AudioEngine(new EngineOptions(SampleRate: 48000, MaxBlockSize: 512, OutputChannels: 2));
        // Half of full scale for one second; the clip sits at beats 1..3 (0.5 s..1.5 s at 120 BPM).
        var sample = engine.LoadSampleFile(WriteWav("half.wav", 48000, 48000, 16384));
        Assert.Equal(48000ul, engine.GetSampleInfo(sample).Frames);
        engine.SetTracks([new TrackDescriptor(1, TrackKind.Audio, Volume: 0.5f, Pan: 1f)]);
        engine.SetTrackAudioClips(1, [new AudioClipDescriptor(sample, Start: 1, Length: 2, Gain: 0.8f)]);
        engine.SetTempo(120);
        engine.Play();

        var block = new float[512 * 2];
        var peaks = new List<(float Left, float Right)>();
        for (int i = 0; i < 94; i++) // 94 blocks of 512 frames: just over one second
        {
            engine.Render(block);
            peaks.Add((block.Where((_, k) => k % 2 == 0).Max(Math.Abs), block.Where((_, k) => k % 2 == 1).Max(Math.Abs)));
        }

        var state = engine.GetTransportState();
        Assert.True(state.Playing);
        Assert.Equal(94ul * 512, state.SampleTime);
        Assert.Equal(94 * 512 / 48000.0 * 2, state.Beat, 6);
        // Before beat 1 there is silence; inside the clip the right side carries
        // 0.5 (sample) x 0.8 (clip gain) x 0.5 (volume), and full right pan silences the left.
        Assert.Equal((0f, 0f), peaks[10]);
        Assert.Equal(0f, peaks[60].Left);
        Assert.Equal(0.2f, peaks[60].Right, 3);
    }

    [Fact]
    public void WrapperRejectsBadBuffersAndReportsNativeErrors()
    {
        using var engine = new AudioEngine();
        Assert.Throws<ArgumentException>(() => engine.Render(new float[3]));
        var missing = Assert.Throws<EngineException>(() => engine.LoadSampleFile(Path.Combine(_dir, "none.wav")));
        Assert.Equal(EngineResult.InvalidArgument, missing.Result);
        Assert.Contains("none.wav", missing.Detail);
        // A note-on needs two data bytes, and stems need one stereo block per track.
        Assert.Throws<ArgumentException>(() => engine.SendMidiShort("out", [0x90, 0x3C]));
        Assert.Throws<ArgumentException>(() => engine.RenderStems([1, 2], new float[2 * 64], true, new float[2 * 64]));
    }
}
