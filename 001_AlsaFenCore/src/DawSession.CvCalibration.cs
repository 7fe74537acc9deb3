/*
 * Keeps CV pitch calibrations in step between the session and the engine, drives the engine's
 * calibration sweep by polling, lists which CV ports the project's devices use, and estimates
 * musical key and song sections for track analysis. Calibration profiles are stored per output
 * number in a shared dictionary, and every change goes to the engine first so that a failed engine
 * call leaves the stored profile unchanged. DeconstructTrackAsync gathers stem analyses
 * concurrently and then applies them as one undoable step. The remaining private helpers validate
 * note and clip input, map immutable lists without copying when nothing changes, and read device
 * state.
 */
using System.Collections.Immutable;
using AlsaFen.Core.Model;
using AlsaFen.Core.Persistence;
using AlsaFen.Core.Stems;
using AlsaFen.Engine;
using ModularCatalog = AlsaFen.Core.Modular.ModularCatalog;

namespace AlsaFen.Core;

/// <summary>
/// The app's core session: a project plus an <see cref="AudioEngine"/>, kept in sync.
/// </summary>
public sealed partial class DawSession : IDisposable
{
    /// <summary>
    /// Raised by SetCvCalibration, and so also by SaveCvCalibration; LoadCvCalibrations does not
    /// raise it.
    /// </summary>
    public event EventHandler? CvCalibrationsChanged;

    /// <summary>
    /// Read-only view of the live profile dictionary, keyed by output number, not a snapshot.
    /// </summary>
    public IReadOnlyDictionary<int, CvCalibrationProfile> CvCalibrations => _cvCalibrations;

    private ImmutableDictionary<string, double> WithAutomationBaseValues(
        ulong trackId, ulong deviceId, ImmutableDictionary<string, double> parameters)
    {
        // SetItem overwrites keys that are already present, so the automation base values win over
        // the stored parameter values; the input dictionary itself is not changed.
        foreach (var (path, value) in _sync.AutomationBaseValues(trackId, deviceId))
            parameters = parameters.SetItem(path, value);
        return parameters;
    }
    /// <summary>The engine's codec-owned state blob for one slot; null when it has no state (or is not loaded).</summary>
    private byte[]? ReadState(ulong trackId, int slot)
    {
        try
        {
            var state = _engine.SaveDeviceState(trackId, slot, int.MaxValue);
            // An empty blob is reported as null, and so is an EngineException, so callers see one
            // "no state" case.
            return state.Length == 0 ? null : state;
        }
        catch (EngineException) { return null; }
    }

    /// <summary>
    /// A null a becomes an empty span, so it matches an empty b; a null b never matches.
    /// </summary>
    private static bool SameBytes(byte[]? a, byte[]? b) => b is not null && a.AsSpan().SequenceEqual(b);

    private InstrumentModel RequireInstrument(ulong trackId)
        => RequireMidiTrack(trackId).Instrument ?? throw new ArgumentException("The track has no instrument.");

    private static void ValidateClipRange(double start, double length)
    {
        if (!double.IsFinite(start) || !double.IsFinite(length) || start < 0 || length < 0.0625)
            throw new ArgumentException("Clip start must be >= 0 and length >= 1/16 beat.");
    }

    private static void ValidateNote(int pitch, double start, double duration, int velocity, double chance = 1.0, int velocityRange = 0)
    {
        if (!double.IsFinite(chance) || chance is < 0 or > 1 ||
            velocityRange is < 0 or > 126)
            throw new ArgumentException("Note chance must be 0..1 and velocity range 0..126.");
        if (!NoteModel.IsValidPitch(pitch)) throw new ArgumentException("Note pitch must be 0..127.");
        if (!double.IsFinite(start) || start < 0) throw new ArgumentException("Note start must be >= 0.");
        // Durations below 0.0078125 (1/128) are rejected, and NaN or infinity fails the IsFinite
        // check before any comparison.
        if (!double.IsFinite(duration) || duration < 0.0078125) throw new ArgumentException("Note duration is too short.");
        if (velocity is < 1 or > 127) throw new ArgumentException("Note velocity must be 1..127.");
    }

    private int RequireTrackIndex(ulong id)
    {
        var i = Project.IndexOfTrack(id);
        // IndexOfTrack signals a missing id with a negative index.
        return i >= 0 ? i : throw new ArgumentException($"Unknown track id {id}.");
    }

    private static ImmutableList<TrackModel> MapTracks(
        ImmutableList<TrackModel> tracks, Func<TrackModel, TrackModel> map)
        => MapList(tracks, map);

    private static ImmutableList<T> MapList<T>(ImmutableList<T> list, Func<T, T> map) where T : class
    {
        // The builder is created only on the first changed element, so an all-unchanged pass
        // returns the same list instance. For example, with [a, b, c] where only b maps to b2, one
        // builder is made, index 1 is set, and a new list is returned.
        ImmutableList<T>.Builder? builder = null;
        for (var i = 0; i < list.Count; i++)
        {
            var mapped = map(list[i]);
            // Change is detected with T's default equality, which is reference equality unless T
            // overrides Equals.
            if (!EqualityComparer<T>.Default.Equals(mapped, list[i]))
                (builder ??= list.ToBuilder())[i] = mapped;
        }
        return builder?.ToImmutable() ?? list;
    }

    /// <summary>
    /// NaN maps to centre (0.0); other values are clamped, for example 1.7 becomes 1.0 and -3
    /// becomes -1.0.
    /// </summary>
    private static double ClampPan(double pan) => double.IsNaN(pan) ? 0.0 : Math.Clamp(pan, -1.0, 1.0);

    /// <summary>#RRGGBB.</summary>
    private static bool IsHexColor(string color)
        => color.Length == 7 && color[0] == '#' && color.Skip(1).All(Uri.IsHexDigit);

    private void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);

    /// <summary>Apply saved calibrations to the engine, clearing outputs that are not in the given set.</summary>
    public void LoadCvCalibrations(IReadOnlyDictionary<int, CvCalibrationProfile> profiles)
    {
        // The keys are materialised with ToList before the loop removes entries, because removing
        // from the dictionary while enumerating its keys would throw.
        foreach (var output in _cvCalibrations.Keys.Except(profiles.Keys).ToList())
        {
            _engine.SetCvCalibration(output, [], []);
            _cvCalibrations.Remove(output);
        }
        // No 1..64 check is made here. An entry the engine rejects is skipped, and any profile
        // already stored for that output is kept.
        foreach (var (output, profile) in profiles)
        {
            try
            {
                _engine.SetCvCalibration(output, profile.From, profile.To);
                _cvCalibrations[output] = profile;
            }
            catch (EngineException) { /* skip a bad / out-of-range entry */ }
        }
    }

    /// <summary>Store a calibration profile, or clear it (null) for one output back to nominal.</summary>
    public void SetCvCalibration(int output, CvCalibrationProfile? profile)
    {
        // The range check comes before any engine call, so an out-of-range output changes nothing.
        if (output is < 1 or > 64) throw new ArgumentException("CV output must be 1..64.");
        if (profile is null)
        {
            // Empty from/to lists reset the output to nominal in the engine before the stored
            // profile is removed.
            _engine.SetCvCalibration(output, [], []);
            _cvCalibrations.Remove(output);
        }
        else
        {
            _engine.SetCvCalibration(output, profile.From, profile.To);
            _cvCalibrations[output] = profile;
        }
        CvCalibrationsChanged?.Invoke(this, EventArgs.Empty);
    }

    private int CalibratorSlot(ulong trackId, ulong deviceId)
    {
        if (DeviceType(trackId, deviceId) != "cvcalibrator")
            throw new ArgumentException("The device is not a CV Calibrator.");
        // A matching type alone is not enough: a device without an engine slot is treated as not
        // loaded.
        return DeviceSlot(trackId, deviceId) ?? throw new InvalidOperationException("The device is not loaded.");
    }

    public CvCalibrationStatus CvCalibrationStatus(ulong trackId, ulong deviceId)
        => Engine.GetCvCalibrationStatus(trackId, CalibratorSlot(trackId, deviceId));

    public void StartCvCalibration(ulong trackId, ulong deviceId)
        => Engine.StartCvCalibration(trackId, CalibratorSlot(trackId, deviceId));

    public void CancelCvCalibration(ulong trackId, ulong deviceId)
        => Engine.CancelCvCalibration(trackId, CalibratorSlot(trackId, deviceId));

    /// <summary>Start the native CV Calibrator sweep, poll until it finishes, and return its fitted profile, saving it
    /// unless <paramref name="save"/> is false.</summary>
    public async Task<(int Output, CvCalibrationProfile Profile)> CalibrateCvAsync(
        ulong trackId, ulong deviceId, bool save = true, CancellationToken cancellationToken = default)
    {
        // The slot is captured once; each poll checks that the device still occupies this slot.
        var slot = CalibratorSlot(trackId, deviceId);
        Engine.StartCvCalibration(trackId, slot);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var finished = false;
        try
        {
            do
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Polls about every 50 ms; the delay also ends early with
                // OperationCanceledException when the token fires.
                await Task.Delay(50, cancellationToken);
                if (IsDisposed) throw new OperationCanceledException();
                string? current;
                // DeviceType throwing ArgumentException is treated like a device of another type,
                // which leads to the removed-or-moved error below.
                try { current = DeviceType(trackId, deviceId); }
                catch (ArgumentException) { current = null; }
                if (current != "cvcalibrator" || DeviceSlot(trackId, deviceId) != slot)
                    throw new InvalidOperationException("The device was removed or moved during calibration.");
                var status = _engine.GetCvCalibrationStatus(trackId, slot);
                if (status.State == CvCalibrationState.Error)
                    throw new InvalidOperationException($"Calibration failed: {status.ErrorMessage}");
                if (status.State == CvCalibrationState.Complete)
                {
                    // Set before the return expression runs, so the finally block does not cancel
                    // a sweep that completed.
                    finished = true;
                    return save ? SaveCvCalibration(trackId, deviceId) : (OutputOf(trackId, deviceId), ProfileOf(status));
                }
                // Idle is tolerated only during the first second after starting; after that it is
                // read as a cancellation made elsewhere.
                if (status.State == CvCalibrationState.Idle && clock.Elapsed > TimeSpan.FromSeconds(1))
                    throw new OperationCanceledException("Calibration was cancelled.");
            } while (clock.Elapsed <= TimeSpan.FromMinutes(2));
            throw new TimeoutException("Calibration did not finish; audio may have stopped.");
        }
        finally
        {
            // Stop the sweep when leaving without a result.
            if (!finished) try { _engine.CancelCvCalibration(trackId, slot); }
                catch (EngineException) { }
        }
    }

    /// <summary>Save the finished sweep's fit under the calibrator's Pitch Out, keeping the raw V/Hz pairs in the profile.</summary>
    public (int Output, CvCalibrationProfile Profile) SaveCvCalibration(ulong trackId, ulong deviceId)
    {
        var status = CvCalibrationStatus(trackId, deviceId);
        // The fit needs at least two points; a Complete status with fewer points is refused.
        if (status.State != CvCalibrationState.Complete || status.FitFrom.Length < 2)
            throw new InvalidOperationException("No finished calibration to save: run Calibrate first.");
        var output = OutputOf(trackId, deviceId);
        var profile = ProfileOf(status);
        // Goes through SetCvCalibration, so the engine is updated and CvCalibrationsChanged fires.
        SetCvCalibration(output, profile);
        return (output, profile);
    }

    private int OutputOf(ulong trackId, ulong deviceId)
    {
        // The parameter is rounded to the nearest whole number, so 3.4 gives output 3; values
        // below 1 mean no output is selected.
        var output = (int)Math.Round(GetDeviceParam(trackId, deviceId, "pitch_out"));
        if (output < 1) throw new InvalidOperationException("Choose the calibrator's Pitch Out first.");
        return output;
    }

    /// <summary>
    /// The status arrays are copied into new lists, and the timestamp is taken in UTC at save time.
    /// </summary>
    private static CvCalibrationProfile ProfileOf(CvCalibrationStatus status) => new()
    {
        From = status.FitFrom.ToList(),
        To = status.FitTo.ToList(),
        Volts = status.Volts.ToList(),
        Hz = status.Hz.ToList(),
        Measured = DateTime.UtcNow,
    };

    /// <summary>Every CV port, input and output, addressed by a non-bypassed device, with the devices that use it.</summary>
    public IReadOnlyList<CvRoute> CvRoutes()
    {
        var uses = new List<(bool Input, int Port, CvRouteUse Use)>();

        void Scan(ulong trackId, string track, ulong deviceId, string type, string name, IReadOnlyDictionary<string, double> values)
        {
            // Plugins are skipped. A failed parameter lookup also skips the device instead of
            // failing the whole scan.
            if (DeviceTypes.IsPlugin(type)) return;
            IReadOnlyList<DeviceParamInfo> parameters;
            try
            {
                parameters = ModularCatalog.IsModular(type) ? DeviceParameters(trackId, deviceId) : EngineSync.Parameters(type);
            }
            catch (Exception e) when (e is ArgumentException or EngineException) { return; }
            foreach (var parameter in parameters)
            {
                if (parameter.Unit is not ("out" or "in" or "extout" or "extin")) continue;
                // An unset parameter falls back to its default value, and port 0 or below means
                // unused.
                var port = (int)Math.Round(values.TryGetValue(parameter.Id, out var value) ? value : parameter.DefaultValue);
                if (port <= 0) continue;
                var input = parameter.Unit is "in" or "extin";
                // An external port above 100 stands for a pair: 103 becomes ports 3 and 4, while 3
                // stays the single port 3.
                var (first, count) = parameter.Unit is "extin" or "extout" && port > 100 ? (port - 100, 2) : (port, 1);
                for (var n = first; n < first + count; n++)
                    uses.Add((input, n, new CvRouteUse(trackId, track, deviceId, name, parameter.Name)));
            }
        }

        foreach (var track in Project.Tracks)
        {
            // The instrument is scanned with device id 0 and is not filtered by bypass.
            if (track.Instrument is { } instrument)
                Scan(track.Id, track.Name, 0, instrument.Type, instrument.Name ?? DeviceTypes.DefaultName(instrument.Type), instrument.Params);
            foreach (var device in track.Devices.Concat(track.ClipEffects).Where(d => !d.Bypass))
                Scan(track.Id, track.Name, device.Id, device.Type, device.Name, device.Params);
        }
        foreach (var device in Project.Master.Devices.Where(d => !d.Bypass))
            Scan(0, "Master", device.Id, device.Type, device.Name, device.Params);

        // Outputs (Input false) sort before inputs, then by ascending port; each route lists every
        // device that uses that port.
        return uses
            .GroupBy(u => (u.Input, u.Port))
            .OrderBy(g => g.Key.Input)
            .ThenBy(g => g.Key.Port)
            .Select(g => new CvRoute(g.Key.Input, g.Key.Port, g.Select(u => u.Use).ToList()))
            .ToList();
    }

    /// <summary>Krumhansl-Schmuckler key estimate: correlate the pitch-class distribution with every rotation of the major and
    /// minor profiles. Returns (tonic pitch class, minor, strength) or null for an empty distribution.</summary>
    internal static (int Tonic, bool Minor, double Strength)? Key(IEnumerable<(int Pitch, double Weight)> notes)
    {
        // Pearson correlation over the 12 bins; a profile with zero variance yields 0 instead of
        // dividing by zero.
        static double Correlate(double[] x, double[] y)
        {
            var meanX = x.Average();
            var meanY = y.Average();
            double sum = 0, varianceX = 0, varianceY = 0;
            for (var i = 0; i < 12; i++)
            {
                sum += (x[i] - meanX) * (y[i] - meanY);
                varianceX += (x[i] - meanX) * (x[i] - meanX);
                varianceY += (y[i] - meanY) * (y[i] - meanY);
            }
            return varianceX <= 0 || varianceY <= 0 ? 0 : sum / Math.Sqrt(varianceX * varianceY);
        }

        var chroma = new double[12];
        foreach (var (pitch, weight) in notes)
            chroma[(pitch % 12 + 12) % 12] += weight;
        // Returns null when the weights sum to zero or less, which also covers negative totals.
        if (chroma.Sum() <= 0) return null;

        (int Tonic, bool Minor, double Strength)? best = null;
        for (var root = 0; root < 12; root++)
        {
            foreach (var minor in new[] { false, true })
            {
                var profile = minor ? MinorProfile : MajorProfile;
                // rotated[i] = profile[(i - root) mod 12], so the profile's first entry lands on
                // bin root; with root 2, rotated[2] = profile[0].
                var rotated = Enumerable.Range(0, 12).Select(i => profile[((i - root) % 12 + 12) % 12]).ToArray();
                var strength = Correlate(chroma, rotated);
                // The comparison is strict, so on a tie the earlier candidate wins: the lower root
                // first, and major before minor at the same root.
                if (best is null || strength > best.Value.Strength)
                    best = (root, minor, strength);
            }
        }
        return best;
    }

    /// <summary>Song sections from kicks per bar: runs of driving and sparse bars, merged until none is shorter than four bars,
    /// with boundaries snapped to four-bar phrases. Returns (name, start bar, length in bars).</summary>
    internal static IReadOnlyList<(string Name, int Start, int Length)> Sections(IReadOnlyList<int> kicksPerBar, int beatsPerBar)
    {
        var bars = kicksPerBar.Count;
        if (bars < 8) return [];
        // A bar counts as driving with at least max(2, beatsPerBar/2) kicks, using integer
        // division: in 4/4 that is 2 kicks, and with 7 beats it is 3.
        var driving = kicksPerBar.Select(k => k >= Math.Max(2, beatsPerBar / 2)).ToArray();

        var runs = new List<(bool Driving, int Start, int Length)>();
        for (var bar = 0; bar < bars; bar++)
        {
            if (runs.Count > 0 && runs[^1].Driving == driving[bar])
                runs[^1] = (runs[^1].Driving, runs[^1].Start, runs[^1].Length + 1);
            else
                runs.Add((driving[bar], bar, 1));
        }

        var merged = true;
        while (merged && runs.Count > 1)
        {
            merged = false;
            for (var i = 0; i < runs.Count; i++)
            {
                // The first run shorter than four bars is merged into the run before it, or into
                // the next run when it is first, and takes that neighbour's type.
                if (runs[i].Length >= 4) continue;
                var neighbour = i > 0 ? i - 1 : i + 1;
                runs[neighbour] = (runs[neighbour].Driving,
                    Math.Min(runs[i].Start, runs[neighbour].Start),
                    runs[i].Length + runs[neighbour].Length);
                runs.RemoveAt(i);
                // After a merge, adjacent runs of the same type are joined and the scan restarts.
                // It stops when no run is shorter than four bars or only one run is left.
                for (var j = runs.Count - 1; j > 0; j--)
                {
                    if (runs[j].Driving == runs[j - 1].Driving)
                    {
                        runs[j - 1] = (runs[j - 1].Driving, runs[j - 1].Start, runs[j - 1].Length + runs[j].Length);
                        runs.RemoveAt(j);
                    }
                }
                merged = true;
                break;
            }
        }

        // Run starts are rounded to multiples of four with Math.Round's default to-even rounding:
        // 6 goes to 8, 10 goes to 8 (2.5 rounds to 2), and 14 goes to 16.
        var boundaries = runs.Select(r => r.Start).Skip(1).Select(b => (int)Math.Round(b / 4.0) * 4).ToList();
        var sections = new List<(string Name, int Start, int Length)>();
        var starts = new List<int> { 0 };
        // Rounding can push a boundary to 0 or to the bar count, or make two boundaries equal;
        // these cases are dropped or deduplicated here.
        starts.AddRange(boundaries.Where(b => b > 0 && b < bars));
        starts = starts.Distinct().Order().ToList();
        for (var i = 0; i < starts.Count; i++)
        {
            var start = starts[i];
            var end = i + 1 < starts.Count ? starts[i + 1] : bars;
            if (end <= start) continue;
            // A section counts as driving when at least half its bars are driving: 4 of 8 passes,
            // 3 of 8 does not.
            var isDriving = driving.Skip(start).Take(end - start).Count(x => x) * 2 >= end - start;
            var previous = sections.Count > 0 ? sections[^1].Name : null;
            // A driving section that follows a Break is a Drop, otherwise Main; a non-driving
            // section is Intro at bar 0, Outro when it reaches the end, and Break otherwise.
            var name = isDriving
                ? previous == "Break" ? "Drop" : "Main"
                : start == 0 ? "Intro" : end == bars ? "Outro" : "Break";
            sections.Add((name, start, end - start));
        }
        return sections;
    }

    /// <summary>A stem file's RMS level over its whole length, in dB.</summary>
    private static double StemRmsDb(string path)
    {
        using var reader = new FloatWavReader(path);
        double sum = 0;
        long count = 0;
        var left = new float[65536];
        var right = new float[65536];
        // Reads in blocks of 65536 frames, and the last block is shortened to the frames that
        // remain.
        for (long frame = 0; frame < reader.Frames; frame += left.Length)
        {
            var n = (int)Math.Min(left.Length, reader.Frames - frame);
            reader.Read(frame, left.AsSpan(0, n), right.AsSpan(0, n));
            for (var i = 0; i < n; i++)
                sum += (left[i] * left[i] + right[i] * right[i]) / 2f;
            count += n;
        }
        // Max(1, count) guards an empty file, and the 1e-12 floor keeps silence finite at -120 dB
        // instead of negative infinity.
        return 10 * Math.Log10(sum / Math.Max(1L, count) + 1e-12);
    }

    /// <summary>Analyse one audio clip from its separated stems and apply the result as one undoable step.</summary>
    public async Task<DeconstructResult> DeconstructTrackAsync(
        ulong trackId, ulong clipId, IProgress<double>? progress = null, CancellationToken cancel = default)
    {
        var clip = RequireAudioClip(trackId, clipId);
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // The project generation is captured before any await so that edits made during analysis
        // can be detected afterwards.
        var generation = _captureProjectGeneration;
        var (folder, cached) = await EnsureStemsAsync(clip, progress, cancel);
        var bassTask = TranscribeAsync(StemFile(folder, "Bass"), BassTranscriber.Range.Bass, cancel);
        // The bass result is awaited before PlanDrumsAsync is called, because its note starts are
        // passed to drum planning; the lead, level and chroma tasks start only after that.
        var drumsTask = PlanDrumsAsync(clip, StemFile(folder, "Drums"), true, cancel,
            (await bassTask).Select(n => n.Start).ToList());
        var leadTask = TranscribeAsync(StemFile(folder, "Other"), BassTranscriber.Range.Lead, cancel);
        var levelsTask = Task.Run(() => StemLevels(folder), cancel);
        var harmonyTask = ChromaAsync(StemFile(folder, "Other"), cancel);
        var bassChromaTask = ChromaAsync(StemFile(folder, "Bass"), cancel);

        var notes = new List<string>();
        DrumPlan? drums = null;
        // An ArgumentException from drum planning is turned into a message in the result, and the
        // analysis continues without drums.
        try { drums = await drumsTask; }
        catch (ArgumentException e) { notes.Add(e.Message); }
        var bass = await bassTask;
        var lead = await leadTask;
        var levels = await levelsTask;
        var harmony = WithBass(await harmonyTask, await bassChromaTask);
        cancel.ThrowIfCancellationRequested();
        // Nothing is applied if the generation changed or the clip is no longer an audio clip on
        // that track.
        if (generation != _captureProjectGeneration || Project.FindTrack(trackId)?.FindClip(clipId) is not AudioClipModel)
            throw new InvalidOperationException("The project changed while the track was analysed.");
        // Tempo is detected only for clips that are neither warped nor reversed.
        var tempo = clip.IsWarped || clip.Reverse ? null : DetectTempo(trackId, clipId);
        return Atomically(DeconstructTrackLabel, () => ApplyDeconstruction(
            trackId, clipId, folder, tempo, bass, lead, drums, harmony, levels, cached, notes, watch));
    }
}
