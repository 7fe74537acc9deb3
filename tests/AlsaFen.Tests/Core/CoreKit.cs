using System.Text.Json.Nodes;
using AlsaFen.Core;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Model;
using AlsaFen.Engine;
using Xunit;

[assembly: AssemblyFixture(typeof(AlsaFen.Tests.Core.DataDirectory))]

namespace AlsaFen.Tests.Core;

/// <summary>Points the program's data folder (templates, structures, autosave) at a temp folder
/// for the whole run; AppPaths reads the variable once.</summary>
public sealed class DataDirectory : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("alsafen-data-").FullName;
    public DataDirectory() => Environment.SetEnvironmentVariable(AppPaths.OverrideVariable, _dir);
    public void Dispose() { try { Directory.Delete(_dir, true); } catch (IOException) { } }
}

/// <summary>A session over the engine stand-in with the app's command registry, in a temp folder.</summary>
public sealed class Studio : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("alsafen-core-").FullName;
    public readonly DawSession Session = new(new AudioEngine(), ownsEngine: true);
    public readonly CommandRegistry Commands;

    public Studio() => Commands = DawCommands.CreateRegistry(Session);

    public JsonNode? Run(string name, JsonObject? args = null) => Commands.Execute(name, args ?? []);

    /// <summary>Imports a WAV onto a new audio track at beat 0, as a file dropped on the lanes.</summary>
    public ulong Import(string wav)
    {
        var track = NewTrack("audio");
        Run("audio.import", new() { ["path"] = wav, ["start"] = 0, ["trackId"] = track });
        return track;
    }

    /// <summary>The track's audio clips in timeline order.</summary>
    public AudioClipModel[] AudioClips(ulong track) =>
        Session.Project.FindTrack(track)!.Clips.OfType<AudioClipModel>().OrderBy(c => c.Start).ToArray();

    public ulong NewTrack(string type = "midi") => (ulong)Run("track.create", new() { ["type"] = type })!["trackId"]!;

    /// <summary>A mono 16-bit 48 kHz WAV of a 441 Hz square wave at half scale.</summary>
    public string Wav(string name, int frames = 48000) => SquareWav(Path.Combine(Dir, name), frames);

    /// <summary>A mono 16-bit 48 kHz WAV of a 441 Hz square wave at the given level.</summary>
    public static string SquareWav(string path, int frames = 48000, short level = 16384) =>
        WriteWav(path, Enumerable.Range(0, frames).Select(i => (short)(i / 54 % 2 == 0 ? level : -level)).ToArray());

    /// <summary>Writes the samples as a mono 16-bit 48 kHz WAV.</summary>
    public static string WriteWav(string path, short[] samples)
    {
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF"u8); w.Write(36 + samples.Length * 2); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(48000); w.Write(96000); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(samples.Length * 2);
        foreach (var sample in samples) w.Write(sample);
        return path;
    }

    public void Dispose()
    {
        Session.Dispose();
        Directory.Delete(Dir, true);
    }
}
