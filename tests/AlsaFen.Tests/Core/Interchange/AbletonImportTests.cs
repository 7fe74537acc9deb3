using System.IO.Compression;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Model;
using Xunit;

namespace AlsaFen.Tests.Core.Interchange;

public sealed class AbletonImportTests : IDisposable
{
    private readonly Studio _s = new();
    public void Dispose() => _s.Dispose();

    /// <summary>
    /// A Live set is gzip-compressed XML; disposing the stream on return writes the gzip trailer
    /// before the import reads the file.
    /// </summary>
    private string Set(string name, string xml)
    {
        var path = Path.Combine(_s.Dir, name);
        using var gz = new GZipStream(File.Create(path), CompressionLevel.Fastest);
        gz.Write(System.Text.Encoding.UTF8.GetBytes(xml));
        return path;
    }

    [Fact]
    public void ALiveSetBecomesTheProjectWithItsTracksClipsNotesAndLocators()
    {
        var path = Set("Demo.als", """
            <Ableton Creator="Ableton Live 11.3"><LiveSet>
              <MasterTrack><DeviceChain><Mixer><Tempo><Manual Value="128"/></Tempo></Mixer></DeviceChain></MasterTrack>
              <Tracks>
                <MidiTrack Id="5"><Name><EffectiveName Value="Bass"/></Name><DeviceChain><MainSequencer><ClipTimeable><ArrangerAutomation><Events>
                  <MidiClip Time="8"><CurrentStart Value="8"/><CurrentEnd Value="12"/>
                    <Notes><KeyTracks><KeyTrack><MidiKey Value="40"/><Notes><MidiNoteEvent Time="1" Duration="0.5" Velocity="100"/></Notes></KeyTrack></KeyTracks></Notes>
                  </MidiClip>
                </Events></ArrangerAutomation></ClipTimeable></MainSequencer></DeviceChain></MidiTrack>
                <AudioTrack Id="6"><Name><EffectiveName Value="Vox"/></Name></AudioTrack>
              </Tracks>
              <Locators><Locators><Locator><Name Value="Drop"/><Time Value="16"/></Locator></Locators></Locators>
            </LiveSet></Ableton>
            """);

        var report = _s.Run("project.importAbleton", new() { ["path"] = path })!;

        var p = _s.Session.Project;
        // The name comes from the file name, and the counts are 2 tracks and 1 note.
        Assert.Equal(("Demo", 2, 1), ((string)report["name"]!, (int)report["tracks"]!, (int)report["notes"]!));
        Assert.Equal(128, p.Tempo, 6);
        Assert.Equal(["Bass", "Vox"], p.Tracks.Select(t => t.Name));
        var clip = Assert.IsType<MidiClipModel>(Assert.Single(p.Tracks[0].Clips));
        // Length is CurrentEnd minus CurrentStart, 12 - 8 = 4; the note's Time stays clip-relative
        // at 1.
        Assert.Equal((8.0, 4.0, 40, 1.0), (clip.Start, clip.Length, clip.Notes[0].Pitch, clip.Notes[0].Start));
        Assert.Equal(("Drop", 16.0), (p.Markers[0].Name, p.Markers[0].Start));
    }

    [Fact]
    public void ATempoJumpHoldsTheOldTempoUpToItsBeat()
    {
        // The tempo automation is linked through PointeeId 9 to Tempo's AutomationTarget Id 9; two
        // events at beat 8 make a jump.
        var path = Set("Jump.als", """
            <Ableton Creator="Ableton Live 11.3"><LiveSet><MasterTrack>
              <AutomationEnvelopes><Envelopes><AutomationEnvelope><EnvelopeTarget><PointeeId Value="9"/></EnvelopeTarget>
                <Automation><Events><FloatEvent Time="0" Value="120"/><FloatEvent Time="8" Value="120"/><FloatEvent Time="8" Value="140"/><FloatEvent Time="16" Value="160"/></Events></Automation>
              </AutomationEnvelope></Envelopes></AutomationEnvelopes>
              <DeviceChain><Mixer><Tempo><Manual Value="120"/><AutomationTarget Id="9"/></Tempo></Mixer></DeviceChain>
            </MasterTrack></LiveSet></Ableton>
            """);

        _s.Run("project.importAbleton", new() { ["path"] = path });

        var map = _s.Session.Project.TempoMap;
        // 120 holds up to beat 8, jumps to 140 there, then ramps to 160 at 16, so beat 12 is
        // halfway at 150.
        Assert.Equal((120.0, 140.0, 150.0), (map.BpmAt(6, 0), map.BpmAt(8, 0), map.BpmAt(12, 0)));
    }

    [Fact]
    public void AFileThatIsNotALiveSetIsRefusedAndTheProjectStays()
    {
        var before = _s.Session.Project;
        // A root other than Ableton is refused.
        Assert.Throws<CommandException>(() => _s.Run("project.importAbleton", new() { ["path"] = Set("Other.als", "<Bitwig><LiveSet/></Bitwig>") }));
        // XML that does not close is refused.
        Assert.Throws<CommandException>(() => _s.Run("project.importAbleton", new() { ["path"] = Set("Broken.als", "<Ableton><LiveSet>") }));
        // The same project instance means a refused import changed nothing.
        Assert.Same(before, _s.Session.Project);
    }

    [Fact]
    public void AudioClipsFindTheirSamplesBesideTheSetAndAMissingOneIsReported()
    {
        // The sample sits beside the set under Samples, so the relative path resolves while the
        // absolute Path points nowhere.
        Directory.CreateDirectory(Path.Combine(_s.Dir, "Samples"));
        var loop = Path.Combine(_s.Dir, "Samples", "loop.wav");
        File.Move(_s.Wav("loop.wav"), loop);
        var path = Set("Audio.als", """
            <Ableton Creator="Ableton Live 11.3"><LiveSet>
              <MasterTrack><DeviceChain><Mixer><TimeSignature><Manual Value="302"/></TimeSignature></Mixer></DeviceChain></MasterTrack>
              <Tracks>
                <AudioTrack Id="6"><Name><EffectiveName Value="Drums"/></Name><DeviceChain><Mixer><Volume><Manual Value="0.5"/></Volume><Pan><Manual Value="-0.5"/></Pan></Mixer><MainSequencer><Sample><ArrangerAutomation><Events>
                  <AudioClip Time="4"><CurrentStart Value="4"/><CurrentEnd Value="6"/><IsWarped Value="false"/><SampleRef><FileRef><RelativePath Value="Samples/loop.wav"/><Path Value="/nowhere/loop.wav"/></FileRef></SampleRef></AudioClip>
                  <AudioClip Time="8"><CurrentStart Value="8"/><CurrentEnd Value="10"/><IsWarped Value="false"/><SampleRef><FileRef><RelativePath Value="Samples/gone.wav"/></FileRef></SampleRef></AudioClip>
                </Events></ArrangerAutomation></Sample></MainSequencer></DeviceChain></AudioTrack>
              </Tracks>
              <Transport><LoopOn Value="true"/><LoopStart Value="8"/><LoopLength Value="8"/></Transport>
            </LiveSet></Ableton>
            """);

        var report = _s.Run("project.importAbleton", new() { ["path"] = path })!;

        var p = _s.Session.Project;
        var drums = p.Tracks.Single();
        // A missing sample is reported by its path resolved beside the set.
        var missing = Path.Combine(_s.Dir, "Samples", "gone.wav");
        Assert.Equal(missing, (string)Assert.Single(report["missingFiles"]!.AsArray())!);
        // The clip with the missing sample is still imported, keeping that path.
        Assert.Equal([(4.0, loop), (8.0, missing)], drums.Clips.OfType<AudioClipModel>().Select(c => (c.Start, c.FilePath)));
        // Live's 302 is 6/8; linear volume 0.5 is −6 dB.
        Assert.Equal(("6/8", -6.02, -0.5), (p.TimeSignature.ToString(), Math.Round(drums.VolumeDb, 2), drums.Pan));
        // Loop start 8 plus length 8 gives an end of 16.
        Assert.Equal((true, 8.0, 16.0), (p.Loop.Enabled, p.Loop.Start, p.Loop.End));
    }
}
