/*
 * Exports a project through IsolatedAudioExport, which renders in a separate worker process, and
 * checks the files it writes. The first test writes a one-second mono WAV by hand and imports it
 * on a track. It then renders the master alone, and then the master and that track's stem together
 * in one run, checking each file's header, size and level. The second test replaces the worker
 * with a shell script that answers with an error frame, so the host's failure path runs without a
 * real render.
 */
using AlsaFen.Core;
using AlsaFen.Core.Model;
using AlsaFen.Engine;
using Xunit;

namespace AlsaFen.Tests.Workers;

public sealed class AudioExportWorkerTests
{
    [Fact]
    public async Task IsolatedExportRendersTheProjectInTheWorker()
    {
        var dir = Directory.CreateTempSubdirectory("alsafen-export-").FullName;
        try
        {
            // One second of a 16-bit mono square wave on an audio track.
            var wav = Path.Combine(dir, "tone.wav");
            using (var w = new BinaryWriter(File.Create(wav)))
            {
                // The RIFF size counts the 36 header bytes after this field plus 96000 data bytes:
                // 48000 frames of one 2-byte sample.
                w.Write("RIFF"u8); w.Write(36 + 96000); w.Write("WAVE"u8);
                // PCM tag 1, one channel, 48000 Hz, byte rate 48000 × 2 = 96000, block align 2, 16
                // bits.
                w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(48000); w.Write(96000); w.Write((short)2); w.Write((short)16);
                w.Write("data"u8); w.Write(96000);
                // The sign flips every 54 samples, a period of 108 samples (about 444 Hz), at half
                // of full scale.
                for (int i = 0; i < 48000; i++) w.Write((short)(i / 54 % 2 == 0 ? 16384 : -16384));
            }
            using var session = new DawSession(new AudioEngine(), ownsEngine: true);
            var (track, _) = session.ImportAudio(wav, 0);
            var export = new IsolatedAudioExport(WorkerProcess.Start,
                new AudioExportWorkerLimits(TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(30)));
            // 120 BPM: beats 0..2 are one second, 48000 frames of 16-bit stereo.
            var options = new AudioExportOptions(0, 2, 48000, AudioExportFormat.Wav, AudioExportEncoding.Pcm16, TailSeconds: 0, Dither: false);
            var progress = new List<double>();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(90));

            var master = Path.Combine(dir, "mix.wav");
            await export.RenderAsync(session.Project, master, options, new SyncProgress(progress), timeout.Token);
            Assert.Equal(1, progress[^1]);
            AssertTone(master);

            // Protocol 3: the master and a stem in one worker run, each checked and moved out.
            var stem = Path.Combine(dir, "stems", "tone-stem.wav");
            await export.RenderOutputsAsync(session.Project, [new RenderOutput(null, master), new RenderOutput(track, stem)],
                options, StemTap.PostFader, null, timeout.Token);
            AssertTone(master);
            AssertTone(stem);
            // The render is staged in a folder beside the outputs, and no such folder may remain
            // once the files are moved out.
            Assert.DoesNotContain(Directory.GetDirectories(dir), d => Path.GetFileName(d).StartsWith(".vibedaw-render-"));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task AWorkerErrorFrameFailsTheExportWithTheWorkersMessage()
    {
        var dir = Directory.CreateTempSubdirectory("alsafen-export-").FullName;
        try
        {
            // A worker that answers with an error frame and then stalls until it is killed.
            var export = new IsolatedAudioExport(() => new System.Diagnostics.ProcessStartInfo("/bin/sh")
            {
                ArgumentList = { "-c", """read -r line; t=$(printf '%s' "$line" | sed 's/.*"token":"\([0-9a-f]*\)".*/\1/'); printf 'NDRENDER %s {"protocol":1,"kind":"error","message":"boom"}\n' "$t"; exec sleep 30""" }
            });
            var options = new AudioExportOptions(0, 2, 48000, AudioExportFormat.Wav, AudioExportEncoding.Pcm16, TailSeconds: 0, Dither: false);
            // The script copies the token from the request line into its reply. The frame's
            // message must become the exception's message.
            var error = await Assert.ThrowsAsync<AudioExportWorkerException>(() => export.RenderAsync(Project.CreateDefault(), Path.Combine(dir, "mix.wav"), options));
            Assert.Equal("boom", error.Message);
        }
        finally { Directory.Delete(dir, true); }
    }

    /// <summary>
    /// 192000 is 48000 frames × 2 channels × 2 bytes, with 44 to 256 bytes allowed for headers. The
    /// trailing 192000 bytes are read as 16-bit samples, so silence fails the peak check.
    /// </summary>
    static void AssertTone(string path)
    {
        var bytes = File.ReadAllBytes(path);
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
        Assert.InRange(bytes.Length, 192000 + 44, 192000 + 256);
        var samples = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, short>(bytes.AsSpan(bytes.Length - 192000));
        short peak = 0;
        foreach (var s in samples) peak = Math.Max(peak, Math.Abs(s));
        Assert.True(peak > 4000);
    }

    /// <summary>
    /// Adds each value under a lock at the moment Report is called. Progress&lt;T&gt; would post to
    /// a captured context instead, so progress[^1] is already set when RenderAsync returns.
    /// </summary>
    sealed class SyncProgress(List<double> values) : IProgress<double>
    {
        public void Report(double value) { lock (values) values.Add(value); }
    }
}
