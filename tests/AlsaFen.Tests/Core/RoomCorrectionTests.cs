/*
 * Loads a microphone calibration text into a room correction device and saves the project as a
 * bundle. The bundle is then opened in a second Studio to check that the file name and the points
 * were kept.
 */
using AlsaFen.Core.Persistence;
using Xunit;

namespace AlsaFen.Tests.Core;

public sealed class RoomCorrectionTests
{
    [Fact]
    public void AMicrophoneCalibrationFileLoadsAndStaysAfterSaveAndReopen()
    {
        using var a = new Studio();
        var track = a.NewTrack("audio");
        var device = (ulong)a.Run("device.add", new() { ["trackId"] = track, ["type"] = "roomcorrection" })!["deviceId"]!;
        // The text has a quoted header, space, tab and comma separators, and a line that is not
        // numbers. Only the three frequency and level pairs are kept.
        a.Session.SetRoomCalibration(track, device, "\"Sens Factor =-1.2dB\"\n20 -1.5\n1000\t0.25\nn/a\n20000, 2\n", "umik.txt");

        // A text with no "Hz dB" line is refused.
        Assert.Throws<ArgumentException>(() => a.Session.SetRoomCalibration(track, device, "Frequency Level\n", "empty.txt"));

        var bundle = Path.Combine(a.Dir, "Room" + ProjectFile.BundleExtension);
        a.Run("project.save", new() { ["path"] = bundle });
        using var b = new Studio();
        b.Run("project.open", new() { ["path"] = bundle });
        // The track and device ids from the first Studio still work in the second one, because the
        // bundle keeps them.
        var state = b.Session.RoomCorrectionOf(track, device);
        Assert.Equal("umik.txt", state.CalibrationName);
        Assert.Equal([(20, -1.5), (1000, 0.25), (20000, 2)], state.Calibration.Select(p => (p.Hz, p.Db)));
    }
}
