/*
 * Edits Room Correction devices (measurements, microphone calibration, target curve and correction
 * bands) and Sampler slicing and tempo on a track. Room Correction edits read the current
 * immutable state, build a changed copy with `with`, and commit it through SetRoomCorrection or
 * UpdateRoomCorrection with an undo label and a flag; FitRoomCorrection is the only caller here
 * that passes true. Curves are computed by AudioEngine from the serialized state text and
 * RoomRate. Sampler methods resolve the sampler from the track instrument (device id 0) or a
 * device, validate, write slice parameters into its parameter map, touch automation, and commit
 * through UpdateTrack or UpdateDevices. Onset detection runs its audio analysis on a background
 * task.
 */
using System.Collections.Immutable;
using AlsaFen.Core.Editing;
using AlsaFen.Core.Music;
using AlsaFen.Core.RoomCorrection;
using AlsaFen.Core.Model;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AlsaFen.Engine;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    public void AddRoomMeasurements(ulong trackId, ulong deviceId, IReadOnlyList<string> lines)
    {
        // An empty list returns before any edit is created.
        if (lines.Count == 0) return;
        // The lines are joined and parsed as one state text; only its Measurements are kept and
        // appended to the existing ones, with no duplicate check.
        var parsed = RoomCorrectionState.Parse(string.Join('\n', lines)).Measurements;
        UpdateRoomCorrection(trackId, deviceId, s => s with { Measurements = s.Measurements.AddRange(parsed) },
            parsed.Count == 1 ? "Add Room Measurement" : "Add Room Measurements", false);
    }

    /// <summary>
    /// EngineException is swallowed, so a failed cancel does not reach the caller.
    /// </summary>
    private void TryCancelRoomMeasurement(ulong trackId, int slot)
    {
        try { Engine.CancelRoomMeasurement(trackId, slot); }
        catch (EngineException) { }
    }

    public void CancelRoomMeasurement(ulong trackId, ulong deviceId)
    {
        // Called only for its check, which throws ArgumentException when the device is not a Room
        // Correction device; the cancel is sent only when DeviceSlot yields a slot.
        RoomCorrectionDevice(trackId, deviceId);
        if (DeviceSlot(trackId, deviceId) is { } slot) TryCancelRoomMeasurement(trackId, slot);
    }

    public void RemoveRoomMeasurement(ulong trackId, ulong deviceId, int index)
    {
        var state = RoomCorrectionOf(trackId, deviceId);
        // The index must lie in 0…Count-1 of the current list, otherwise the call throws instead
        // of doing nothing.
        if (index < 0 || index >= state.Measurements.Count) throw new ArgumentException($"No measurement {index}.");
        SetRoomCorrection(trackId, deviceId, state with { Measurements = state.Measurements.RemoveAt(index) },
            "Remove Room Measurement", false);
    }

    /// <summary>
    /// With a channel, only measurements on that channel are removed; with null, all are cleared.
    /// </summary>
    public void ClearRoomMeasurements(ulong trackId, ulong deviceId, int? channel = null)
        => UpdateRoomCorrection(trackId, deviceId,
            s => s with { Measurements = channel is { } ch
                ? s.Measurements.RemoveAll(m => m.Channel == ch)
                : ImmutableList<RoomMeasurement>.Empty },
            "Clear Room Measurements", false);

    public void LoadRoomCalibration(ulong trackId, ulong deviceId, string path)
    {
        // The path is resolved to a full path, so the error message and the stored name come from
        // the resolved file.
        var full = Path.GetFullPath(path);
        var info = new FileInfo(full);
        if (!info.Exists) throw new ArgumentException($"File not found: {full}");
        // 4L << 20 is 4,194,304 bytes; larger files are rejected before any reading.
        if (info.Length > 4L << 20) throw new ArgumentException("The calibration file is too large.");
        // The file name without its directory becomes CalibrationName.
        SetRoomCalibration(trackId, deviceId, File.ReadAllText(full), Path.GetFileName(full));
    }

    public void SetRoomCalibration(ulong trackId, ulong deviceId, string text, string name)
    {
        string csv;
        // The engine turns the calibration text into text that RoomCorrectionState.Parse reads;
        // engine errors become ArgumentException with the engine detail and the original as inner
        // exception.
        try { csv = AudioEngine.ParseRoomCalibration(text); }
        catch (EngineException e) { throw new ArgumentException($"Calibration: {e.Detail}", e); }
        // Only the parsed Calibration points are used, and they replace the old calibration rather
        // than adding to it.
        var points = RoomCorrectionState.Parse(csv).Calibration;
        UpdateRoomCorrection(trackId, deviceId, s => s with { Calibration = points, CalibrationName = name },
            "Load Microphone Calibration", false);
    }

    public void ClearRoomCalibration(ulong trackId, ulong deviceId)
        => UpdateRoomCorrection(trackId, deviceId,
            s => s with { Calibration = ImmutableList<RoomPoint>.Empty, CalibrationName = "" },
            "Clear Microphone Calibration", false);

    public void LoadRoomTarget(ulong trackId, ulong deviceId, string path)
    {
        var full = Path.GetFullPath(path);
        if (!File.Exists(full)) throw new ArgumentException($"File not found: {full}");
        // The two-point check counts points before SetRoomTargetPoints drops non-positive,
        // non-finite or repeated ones.
        var points = RoomCorrectionState.ParsePoints(File.ReadAllText(full));
        if (points.Count < 2) throw new ArgumentException("The target file has no “frequency dB” lines.");
        SetRoomTargetPoints(trackId, deviceId, points);
    }

    public void SetRoomTargetPoints(ulong trackId, ulong deviceId, IReadOnlyList<RoomPoint> points)
    {
        // The count limit is applied to the raw input, before filtering.
        if (points.Count > MaxTakeLanes) throw new ArgumentException("At most 256 target points.");
        // Keeps positive Hz with finite dB, sorts stably by Hz and keeps the first point per Hz:
        // (100,2),(50,1),(100,-3),(0,5) becomes (50,1),(100,2); the target is then marked
        // "custom".
        var sorted = points.Where(p => p.Hz > 0 && double.IsFinite(p.Db)).OrderBy(p => p.Hz)
            .DistinctBy(p => p.Hz).ToImmutableList();
        UpdateRoomCorrection(trackId, deviceId, s => s with { Target = "custom", TargetPoints = sorted },
            "Set Target Curve", false);
    }

    public void FitRoomCorrection(ulong trackId, ulong deviceId)
    {
        // The unchanged state is committed with the flag set to true.
        var state = RoomCorrectionOf(trackId, deviceId);
        SetRoomCorrection(trackId, deviceId, state, "Fit Room Correction", true);
    }

    public void SetRoomBand(ulong trackId, ulong deviceId, int channel, int index,
        bool? on = null, double? hz = null, double? gain = null, double? q = null)
    {
        var state = RoomCorrectionOf(trackId, deviceId);
        // Index counts only this channel's bands, not positions in the shared Peq list.
        var bands = state.BandsOf(channel).ToList();
        if (index < 0 || index >= bands.Count) throw new ArgumentException($"No band {index} on channel {channel}.");
        var old = bands[index];
        // Only supplied values change, but every field is clamped, old ones too: Hz 10…22000, gain
        // −MaxCut…MaxBoost, Q 0.1…40; a requested 30000 Hz is stored as 22000.
        var band = old with
        {
            On = on ?? old.On,
            Hz = Math.Clamp(hz ?? old.Hz, 10, 22000),
            Gain = Math.Clamp(gain ?? old.Gain, -state.MaxCut, state.MaxBoost),
            Q = Math.Clamp(q ?? old.Q, 0.1, 40),
        };
        var peq = ReplaceBand(state.Peq, channel, index, band);
        // With Link on, the same band goes to the other channel (1 − channel maps 0↔1) at the same
        // index; if that channel has fewer bands, ReplaceBand leaves it unchanged. Any manual band
        // edit turns AutoFit off.
        if (state.Link) peq = ReplaceBand(peq, 1 - channel, index, band with { Channel = 1 - channel });
        SetRoomCorrection(trackId, deviceId, state with { Peq = peq, AutoFit = false }, "Edit Correction Band", false);
    }

    public void AddRoomBand(ulong trackId, ulong deviceId, int channel, double hz, double gain, double q)
    {
        var state = RoomCorrectionOf(trackId, deviceId);
        // The 20-band limit is checked on the edited channel only; a linked copy is added without
        // checking the other channel.
        if (state.BandsOf(channel).Count() >= 20)
            throw new ArgumentException("At most 20 bands per channel.");
        var band = new RoomBand(channel, true, Math.Clamp(hz, 10, 22000), Math.Clamp(gain, -state.MaxCut, state.MaxBoost), Math.Clamp(q, 0.1, 40));
        var peq = state.Peq.Add(band);
        // The mirrored band is appended after the original, at the end of Peq.
        if (state.Link) peq = peq.Add(band with { Channel = 1 - channel });
        SetRoomCorrection(trackId, deviceId, state with { Peq = peq, AutoFit = false }, "Add Correction Band", false);
    }

    public void RemoveRoomBand(ulong trackId, ulong deviceId, int channel, int index)
    {
        var state = RoomCorrectionOf(trackId, deviceId);
        if (index < 0 || index >= state.BandsOf(channel).Count()) throw new ArgumentException($"No band {index} on channel {channel}.");
        var peq = RemoveBand(state.Peq, channel, index);
        // The mirror is removed only when the other channel has a band at that index.
        if (state.Link && index < state.BandsOf(1 - channel).Count()) peq = RemoveBand(peq, 1 - channel, index);
        SetRoomCorrection(trackId, deviceId, state with { Peq = peq, AutoFit = false }, "Remove Correction Band", false);
    }

    private static ImmutableList<RoomBand> ReplaceBand(ImmutableList<RoomBand> peq, int channel, int index, RoomBand band)
    {
        // Maps a per-channel index to a position in the flat list; when none matches, the list
        // comes back unchanged.
        var at = IndexOfBand(peq, channel, index);
        return at < 0 ? peq : peq.SetItem(at, band);
    }

    private static ImmutableList<RoomBand> RemoveBand(ImmutableList<RoomBand> peq, int channel, int index)
    {
        var at = IndexOfBand(peq, channel, index);
        return at < 0 ? peq : peq.RemoveAt(at);
    }

    private static int IndexOfBand(ImmutableList<RoomBand> peq, int channel, int index)
    {
        var count = 0;
        // count++ == index compares before incrementing, so index 0 is the first band of the
        // channel; for Peq [ch0, ch1, ch0], channel 0 index 1 gives position 2.
        for (var i = 0; i < peq.Count; i++)
            if (peq[i].Channel == channel && count++ == index) return i;
        return -1;
    }

    public RoomCurves RoomCorrectionCurves(ulong trackId, ulong deviceId, int channel)
    {
        // All curves are built from one serialized text and one rate, so they describe the same
        // state; −1 is passed where RoomMeasurementCurve passes a measurement index.
        var text = RoomCorrectionText(trackId, deviceId);
        var rate = RoomRate;
        return new RoomCurves(
            AudioEngine.RoomCorrectionGrid(),
            AudioEngine.RoomCorrectionCurve(text, rate, channel, RoomCurve.Measured, -1),
            AudioEngine.RoomCorrectionCurve(text, rate, channel, RoomCurve.Target, -1),
            AudioEngine.RoomCorrectionCurve(text, rate, channel, RoomCurve.Correction, -1),
            AudioEngine.RoomCorrectionCurve(text, rate, channel, RoomCurve.Predicted, -1),
            AudioEngine.RoomCorrectionSummaryOf(text, rate, channel));
    }

    /// <summary>
    /// Always reads channel 0 and the measurement at the given index.
    /// </summary>
    public float[] RoomMeasurementCurve(ulong trackId, ulong deviceId, int index)
        => AudioEngine.RoomCorrectionCurve(RoomCorrectionText(trackId, deviceId), RoomRate, 0, RoomCurve.Measured, index);

    private string? DeviceTypeOrNull(ulong trackId, ulong deviceId)
    {
        // An ArgumentException from DeviceType becomes null.
        try { return DeviceType(trackId, deviceId); }
        catch (ArgumentException) { return null; }
    }

    private DeviceModel RoomCorrectionDevice(ulong trackId, ulong deviceId)
    {
        var device = RequireDevice(trackId, deviceId);
        // The check uses the device Type; the name appears only in the message.
        if (!IsRoomCorrection(device.Type)) throw new ArgumentException($"“{device.Name}” is not a Room Correction device.");
        return device;
    }

    public IReadOnlyList<double> SamplerSlices(ulong trackId, ulong deviceId = 0)
    {
        RequireSampler(trackId, deviceId);
        // slice_count is stored as a double and truncated; its value minus one interior boundaries
        // are read as slice_01, slice_02, and so on.
        var count = (int)GetDeviceParam(trackId, deviceId, "slice_count");
        return Enumerable.Range(1, count - 1).Select(i => GetDeviceParam(trackId, deviceId, $"slice_{i:00}")).ToArray();
    }

    private InstrumentModel RequireSampler(ulong trackId, ulong deviceId = 0)
    {
        InstrumentModel source;
        // Device id 0 means the track instrument; otherwise the device Source is used with the
        // device Params swapped in, so parameters come from the device.
        if (deviceId != 0)
        {
            var device = RequireDevice(trackId, deviceId);
            source = device?.Source ?? throw new ArgumentException("Choose a branch Sampler.");
            source = source with { Params = device.Params };
        }
        else source = RequireInstrument(trackId);
        // Either path must end at a source of type "sampler".
        if (source.Type != "sampler") throw new ArgumentException("Select a Sampler instrument.");
        return source;
    }

    public void SetSamplerSlices(ulong trackId, IReadOnlyList<double> boundaries, ulong deviceId = 0)
    {
        var source = RequireSampler(trackId, deviceId);
        // At most 31 boundaries, each finite and strictly inside 0…1, each at least 1e-5 above the
        // one before; an empty list is allowed and gives one slice.
        if (boundaries.Count >= 32 || boundaries.Any(p => !double.IsFinite(p) || p <= 0 || p >= 1) ||
            boundaries.Zip(boundaries.Skip(1)).Any(pair => pair.Second - pair.First < 1e-5))
            throw new ArgumentException("Slice boundaries must be strictly increasing within 0…1 (at most 31).");
        // mode is set to 2 and slice_count to the boundary count plus one.
        var parameters = source.Params.SetItem("mode", 2).SetItem("slice_count", boundaries.Count + 1);
        // All 31 slots are written and unused ones are set to 1, so no boundary from an earlier
        // slicing remains: [0.25, 0.5] gives slice_01 0.25, slice_02 0.5, slice_03…slice_31 1,
        // slice_count 3.
        for (var i = 1; i < 32; i++)
            parameters = parameters.SetItem($"slice_{i:00}", i <= boundaries.Count ? boundaries[i - 1] : 1);
        // Every mode and slice_ key in the map, including unchanged ones and slice_count, is
        // passed to TouchAutomated.
        foreach (var (name, value) in parameters.Where(p => p.Key == "mode" || p.Key.StartsWith("slice_", StringComparison.Ordinal)))
            TouchAutomated(trackId, AutomationTarget.Device(deviceId, name), value);
        if (deviceId == 0) UpdateTrack(trackId, t => t with { Instrument = t.Instrument with { Params = parameters } }, "Set Sampler Slices");
        else UpdateDevices(trackId, ds => MapList(ds, d => d.Id == deviceId ? d with { Params = parameters } : d), "Set Sampler Slices");
    }

    public void GridSamplerSlices(ulong trackId, int count, ulong deviceId = 0)
    {
        if (count is < 1 or > 32) throw new ArgumentException("Slice count must be 1…32.");
        // Evenly spaced interior points: count 4 gives 0.25, 0.5, 0.75, count 1 gives none; they
        // are snapped before being set.
        var interior = Enumerable.Range(1, count - 1).Select(i => (double)i / count).ToArray();
        SetSamplerSlices(trackId, SnapSliceBoundaries(trackId, interior, deviceId), deviceId);
    }

    public Task<IReadOnlyList<double>> DetectSamplerSlicesAsync(ulong trackId, double sensitivity, ulong deviceId = 0)
    {
        // Validation runs on the caller's thread, so its ArgumentException is thrown directly
        // rather than through the task.
        var source = RequireSampler(trackId, deviceId);
        var path = source.SamplePath ?? throw new ArgumentException("Load a sample first.");
        var start = GetDeviceParam(trackId, deviceId, "start");
        var end = GetDeviceParam(trackId, deviceId, "end");
        if (!double.IsFinite(sensitivity) || sensitivity < 0 || sensitivity > 1) throw new ArgumentException("Sensitivity must be 0…1.");
        return Task.Run<IReadOnlyList<double>>(() =>
        {
            var (handle, info) = Samples.Load(path);
            // Start and end fractions become frame positions clamped so that 0 ≤ first ≤ last ≤
            // Frames.
            var first = Math.Clamp((long)(start * info.Frames), 0, (long)info.Frames);
            var last = Math.Clamp((long)(end * info.Frames), first, (long)info.Frames);
            // Regions shorter than 4 frames yield no slices.
            if (last - first < 4) return Array.Empty<double>();
            // The hop is 5 ms of frames but at least 64: 240 at 48000 Hz, 64 at 8000 Hz.
            var hop = Math.Max(64, (int)(info.SampleRate * 0.005));
            // Rounds up so a partial last hop gets its own envelope frame; checked throws
            // OverflowException if the count exceeds int.
            var frameCount = checked((int)((last - first + hop - 1) / hop));
            var envelope = new double[frameCount];
            var buffer = new float[1 << 16];
            // Each channel gets its own RMS per hop, and the envelope keeps the loudest channel
            // for each hop.
            for (var channel = 0; channel < info.Channels; channel++)
            {
                var sum = new double[frameCount];
                for (var at = first; at < last; at += buffer.Length)
                {
                    // Reads at most 65536 frames per call and uses only the count actually
                    // returned.
                    var count = Engine.ReadFrames(handle, channel, at, buffer.AsSpan(0, (int)Math.Min(buffer.Length, last - at)));
                    for (var i = 0; i < count; i++) sum[(at + i - first) / hop] += (double)buffer[i] * buffer[i];
                }
                for (var i = 0; i < frameCount; i++)
                    envelope[i] = Math.Max(envelope[i], Math.Sqrt(sum[i] / Math.Min(hop, (last - first) - (long)i * hop)));
            }
            var max = envelope.Max();
            // A near-silent region yields no slices.
            if (max < 1e-5) return Array.Empty<double>();
            var candidates = new List<(int Frame, double Rise)>();
            // The threshold runs from 2% of the peak at sensitivity 1 to 22% at sensitivity 0.
            var threshold = max * (0.02 + 0.2 * (1 - sensitivity));
            // Minimum onset spacing is 30 ms in hops (6 at 48000 Hz with hop 240); the scan starts
            // there and skips the last envelope frame.
            var minimum = Math.Max(1, (int)(info.SampleRate * 0.03 / hop));
            for (var i = minimum; i < frameCount - 1; i++)
            {
                var before = 0.0;
                // before is the mean of up to four preceding frames; i is at least 1, so the
                // divisor is never zero.
                for (var j = Math.Max(0, i - 4); j < i; j++) before += envelope[j];
                before /= Math.Min(4, i);
                var rise = envelope[i] - before;
                // An onset needs a rise above the threshold, a level at least 1.4 times the
                // preceding mean, and no drop from the previous frame.
                if (rise <= threshold || envelope[i] < before * 1.4 ||
                    envelope[i] < envelope[i - 1]) continue;
                // Onsets closer than the minimum spacing merge, keeping whichever rose more.
                if (candidates.Count > 0 && i - candidates[^1].Frame < minimum)
                {
                    if (rise > candidates[^1].Rise) candidates[^1] = (i, rise);
                    continue;
                }
                candidates.Add((i, rise));
            }
            // The 31 strongest rises are kept, put back in time order and converted to fractions
            // of the start…end region, not of the whole sample.
            return candidates.OrderByDescending(c => c.Rise).Take(31)
                .OrderBy(c => c.Frame).Select(c => (double)c.Frame * hop / (last - first)).ToArray();
        });
    }

    public Music.LoopTempoGuess? DetectSamplerTempo(ulong trackId, ulong deviceId = 0)
    {
        var source = RequireSampler(trackId, deviceId);
        var path = source.SamplePath ?? throw new ArgumentException("Load a sample first.");
        // The region comes from the sampler's start and end parameters.
        return GuessLoopTempo(path, GetDeviceParam(trackId, deviceId, "start"), GetDeviceParam(trackId, deviceId, "end"));
    }

    /// <summary>
    /// Guess the tempo of a sample's region: a beat analysis counts when the region is one to sixty
    /// seconds long and its grid is confident enough; the guess falls back on the project's tempo.
    /// </summary>
    private Music.LoopTempoGuess? GuessLoopTempo(string path, double start, double end)
    {
        var info = Samples.Load(path).Info;
        var offset = Math.Clamp(start, 0, 1) * info.Duration;
        // An end before the start gives length 0, which the beat analysis skips.
        var length = Math.Max(0, Math.Clamp(end, 0, 1) * info.Duration - offset);
        double? detected = length is >= 1 and <= 60 &&
            Samples.BeatAnalysis(path, offset, length)?.Grid is { Confidence: >= 6 } grid
            ? grid.Bpm
            : null;
        return LoopTempo.Guess(path, length, detected, Project.Tempo);
    }

    /// <summary>
    /// How long the sampler's region is in beats, in the sample's own tempo: `sample_bpm` when it has
    /// been set, else a guess from the audio, else the project's tempo.
    /// </summary>
    private double SamplerRegionBeats(ulong trackId, ulong deviceId)
    {
        var path = RequireSampler(trackId, deviceId).SamplePath ?? throw new ArgumentException("Load a sample first.");
        var start = GetDeviceParam(trackId, deviceId, "start");
        var end = GetDeviceParam(trackId, deviceId, "end");
        // A region 0.25…0.75 of an 8-second sample is 4 seconds, which at 120 BPM is 8 beats.
        var seconds = Math.Max(0, end - start) * Samples.Load(path).Info.Duration;
        var measured = GetDeviceParam(trackId, deviceId, "sample_bpm");
        // A stored sample_bpm below 20, including 0, counts as unset.
        var sourceTempo = measured >= 20 ? measured : GuessLoopTempo(path, start, end)?.Bpm ?? Project.Tempo;
        return seconds * sourceTempo / 60;
    }

    /// <summary>
    /// Cut the region into slices of the given length in beats. While the division would leave more
    /// than thirty-two slices, every piece is made twice as long.
    /// <para>The beat count is the region's own — see <see cref="SamplerRegionBeats"/>.</para>
    /// <para>Returns the number of slices, so the editor can say what the region arrived as.</para>
    /// </summary>
    public int SliceSamplerBeats(ulong trackId, double beats, ulong deviceId = 0)
    {
        // 1/16 beat is 0.0625 and 16 bars of four beats is 64.
        if (!double.IsFinite(beats) || beats is < 0.0625 or > 64)
            throw new ArgumentException("Slice length must be 1/16 beat…16 bars.");
        var total = SamplerRegionBeats(trackId, deviceId);
        if (total < 0.0625) throw new ArgumentException("The sample region is too short to slice.");
        while (Math.Ceiling(total / beats - TransitionBeatTolerance) > 32) beats *= 2;
        // The slice length doubles until at most 32 slices fit: 40 beats at 1 beat per slice
        // becomes 2 beats and 20 slices; the tolerance keeps a ratio just above a whole number
        // from adding a slice.
        var count = Math.Max(1, (int)Math.Ceiling(total / beats - TransitionBeatTolerance));
        // Boundaries sit at i·beats/total; any at 0.999999 or more are dropped and the rest
        // snapped before being set.
        SetSamplerSlices(trackId, SnapSliceBoundaries(trackId, Enumerable.Range(1, count - 1).Select(i => i * beats / total)
            .Where(p => p < 0.999999).ToArray(), deviceId), deviceId);
        // The count is read back from the stored parameters, so it reflects the snapped
        // boundaries.
        return SamplerSlices(trackId, deviceId).Count + 1;
    }

    /// <summary>Set the sample's own tempo and its sync switch in one edit.</summary>
    public void SetSamplerTempo(ulong trackId, double bpm, bool sync, ulong deviceId = 0)
    {
        RequireSampler(trackId, deviceId);
        // 0 is accepted as unknown tempo; any other value must be 20…999.
        if (!double.IsFinite(bpm) || (bpm != 0 && (bpm < 20 || bpm > 999)))
            throw new ArgumentException("Sample tempo must be 20…999 BPM (0 — unknown).");
        // The sync switch is stored as 1 or 0.
        SetSamplerParams(trackId, deviceId, [
            ("sample_bpm", bpm),
            ("sync", sync ? 1 : 0),
        ], "Set Sample Tempo");
    }

    /// <summary>
    /// Set several sampler parameters as one model change, so they reach the engine together.
    /// </summary>
    private void SetSamplerParams(ulong trackId, ulong deviceId, IReadOnlyList<(string Name, double Value)> values, string label)
    {
        var instrument = RequireSampler(trackId, deviceId);
        var parameters = instrument.Params;
        // Each value is applied in order and touched for automation, then the map is committed as
        // one change.
        foreach (var parameter in values)
        {
            parameters = parameters.SetItem(parameter.Name, parameter.Value);
            TouchAutomated(trackId, AutomationTarget.Device(deviceId, parameter.Name), parameter.Value);
        }
        // Device id 0 writes the track instrument; otherwise only the matching device gets the new
        // parameters.
        if (deviceId == 0) UpdateTrack(trackId, t => t with { Instrument = t.Instrument with { Params = parameters } }, label);
        else UpdateDevices(trackId, ds => MapList(ds, d => d.Id == deviceId ? d with { Params = parameters } : d), label);
    }
}
