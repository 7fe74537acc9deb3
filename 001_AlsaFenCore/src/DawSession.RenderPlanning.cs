/*
 * Plans and runs audio renders, records repitch automation onto audio clips, and stores
 * room-correction device state. Render planning is pure: RenderVariant derives an adjusted project
 * copy, PlanRender turns one job into export options and output paths, and RunRenderJobsAsync
 * plans every job before rendering them one at a time through the private ExportOutputsAsync.
 * Pitch recording pairs CanRecordClipPitch, which checks transport and launcher state and builds a
 * write position, with RecordClipPitch, which compares that position against the last one kept per
 * (track, clip) in _pitchAutomationWrite to tell whether a write continues a pass. Room-correction
 * state is normalised by the engine and stored on the device as UTF-8 bytes, and MeasureRoomAsync
 * polls the engine once per speaker channel before adding all results together.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AlsaFen.Core.Model;
using AlsaFen.Core.RoomCorrection;
using AlsaFen.Engine;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    /// <summary>
    /// A render variant: the project with the job's muted tracks silenced and its per-track
    /// gains applied. Pure: the shared project is untouched. A job with neither is the
    /// project itself.
    /// </summary>
    public static Project RenderVariant(Project project, RenderJob job)
    {
        // Muting runs first, so a track listed in both Muted and Gains ends up unmuted, because
        // the gain step below sets Mute = false.
        if (job.Muted is { } muted)
            project = project with { Tracks = project.Tracks
                .Select(t => muted.Contains(t.Id) ? t with { Mute = true } : t).ToImmutableList() };
        // Gains are dB offsets added to the track volume, e.g. VolumeDb -6 with a gain of 3 gives
        // -3; an empty dictionary skips this step.
        if (job.Gains is { Count: > 0 } gains)
            project = project with { Tracks = project.Tracks.Select(t => gains.TryGetValue(t.Id, out var g) ? t with
            {
                Mute = false, VolumeDb = t.VolumeDb + g,
                // The volume lane moves by the same offset, so automation keeps its shape.
                Automation = [.. t.Automation.Select(l => l.Target.Kind == AutomationKind.Volume
                    ? l with { Points = [.. OffsetVolumePoints(l.Points, g)] } : l)],
            } : t).ToImmutableList() };
        return project;
    }

    /// <summary>
    /// Plan one render job: the range it spans, the output(s) it produces, and how each
    /// is encoded — everything except running the render. `folder` is where the files go;
    /// `projectName` prefixes the output's file name. Throws for a Stems job with no
    /// tracks to render.
    /// </summary>
    public static RenderPlan PlanRender(Project project, RenderJob job, string folder, string projectName)
    {
        // The validated job is used for everything below, including the job stored in the returned
        // plan.
        job = job.Validated();
        var (start, duration) = RenderRange(project, job);
        var variant = RenderVariant(project, job);
        var options = new AudioExportOptions(
            start, duration, job.SampleRate, job.Format, job.Encoding, job.Realtime,
            job.TailSeconds, job.Dither, job.Normalize, job.Target, job.Ceiling, job.Master);
        options.FrameCount(variant);
        var extension = FileExtension(job.Format);
        // For example, project "Song" and job "Mix/Final" give the base name "Song - Mix_Final".
        var baseName = SafeFileName($"{projectName} - {job.Name}", "Render");
        var outputs = new List<RenderOutput>();
        // A null track id marks the full mix; a non-stem job writes a single file directly in the
        // folder.
        if (!job.Stems)
            outputs.Add(new(null, Path.Combine(folder, $"{baseName}.{extension}")));
        else
        {
            var directory = Path.Combine(folder, baseName);
            // The master is numbered 00 so that it sorts ahead of the track stems, which start at
            // 01.
            if (job.Master)
                outputs.Add(new(null, Path.Combine(directory, $"00 Master.{extension}")));
            // Explicit stem ids keep project track order, not the order of the id list, and ids
            // that match no track are dropped.
            var tracks = job.StemTrackIds is { } ids
                ? project.Tracks.Where(t => ids.Contains(t.Id)).ToList()
                : DefaultStemTracks(project);
            if (tracks.Count == 0) throw new ArgumentException($"Render job \"{job.Name}\" has no tracks to render as stems.");
            foreach (var track in tracks)
            {
                // The number is the track's 1-based position in the whole project, not among the
                // stems: stems of tracks 2 and 5 become "02 …" and "05 …".
                var index = project.Tracks.IndexOf(track) + 1;
                outputs.Add(new(track.Id, Path.Combine(directory, $"{index:D2} {SafeFileName(track.Name, $"Track {index}")}.{extension}")));
            }
        }
        return new(job, variant, options, outputs);
    }

    /// <summary>The file extension a format is named with.</summary>
    public static string FileExtension(AudioExportFormat format) => format switch
    {
        AudioExportFormat.Aiff => "aiff",
        AudioExportFormat.Flac => "flac",
        _ => "wav",
    };

    /// <summary>
    /// A file-name component: runs of the running platform's invalid file-name characters,
    /// and of '/', '\' and ':', are replaced with _. Never empty; never ends with a dot;
    /// at most 120 characters.
    /// </summary>
    internal static string SafeFileName(string name, string fallback)
    {
        // RemoveEmptyEntries makes a run of separators become a single _ and drops leading and
        // trailing ones, e.g. "a::b/" becomes "a_b"; trailing dots are then stripped, so "Take
        // 1..." becomes "Take 1".
        var safe = string.Join("_", name.Split([.. Path.GetInvalidFileNameChars(), '/', '\\', ':'],
            StringSplitOptions.RemoveEmptyEntries)).Trim().TrimEnd('.');
        // The fallback covers names made only of separators, spaces or dots, e.g. "///"; longer
        // results keep their first 120 characters.
        return safe.Length == 0 ? fallback : (safe.Length > 120 ? safe[..120] : safe);
    }

    /// <summary>Render planned outputs of the current project with the given options.</summary>
    public Task<AudioExportReport> ExportOutputsAsync(IReadOnlyList<RenderOutput> outputs,
        AudioExportOptions options, StemTap tap = StemTap.PostFader,
        IProgress<double> progress = null, CancellationToken cancellationToken = default) =>
        ExportOutputsAsync(Project, outputs, options, tap, progress, cancellationToken);

    /// <summary>Render a planned job with its own variant project.</summary>
    public Task<AudioExportReport> ExportPlanAsync(RenderPlan plan, IProgress<double> progress = null, CancellationToken cancellationToken = default) =>
        ExportOutputsAsync(plan.Project, plan.Outputs, plan.Options, plan.Job.Tap, progress, cancellationToken);

    /// <summary>
    /// Both public export methods and the job runner end up here, so the frame count, the
    /// plugin-state capture and the offline warning happen for every render.
    /// </summary>
    Task<AudioExportReport> ExportOutputsAsync(Project project, IReadOnlyList<RenderOutput> outputs,
        AudioExportOptions options, StemTap tap, IProgress<double> progress, CancellationToken cancellationToken)
    {
        options.FrameCount(project);
        CapturePluginStates();
        // The warning goes out through the Warning event and the render still proceeds offline.
        if (!options.Realtime && HasRoutedExternalDevices())
            Warning?.Invoke(this, "External Instrument / External Audio Effect cannot render offline: the export has silence for instruments and the dry signal for effects. Choose Realtime export to include the hardware.");
        return AudioExport.RenderOutputsAsync(project, outputs, options, tap, progress, cancellationToken, AudioExportIsolation);
    }

    /// <summary>
    /// Plan every job into a folder, then render them one after another; throws when two
    /// jobs would write the same file.
    /// </summary>
    public async Task<IReadOnlyList<RenderJobResult>> RunRenderJobsAsync(
        string folder, IReadOnlyList<RenderJob> jobs,
        IProgress<(int Job, double Progress)> progress = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(folder)) throw new ArgumentException("Choose a folder to render into.");
        if (jobs.Count == 0) throw new ArgumentException("No render jobs to run.");
        // Resolving the folder to a full path here makes every planned output path absolute before
        // the collision check.
        folder = Path.GetFullPath(folder);
        // Every job is planned before anything renders, so a stem job with no tracks fails before
        // any file is written.
        var plans = jobs.Select(j => PlanRender(Project, j, folder, ProjectName)).ToList();
        var paths = plans.SelectMany(p => p.Outputs).Select(o => Path.GetFullPath(o.Path)).ToList();
        // Paths are compared case-sensitively on Linux and case-insensitively elsewhere, so
        // "Mix.wav" and "mix.wav" collide except on Linux.
        var comparison = OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
        // The check spans the outputs of all jobs, so a collision is rejected before the first
        // render starts.
        if (paths.Distinct(comparison).Count() != paths.Count)
            throw new ArgumentException("Two render jobs write the same file; give them different names.");
        var results = new List<RenderJobResult>();
        for (var i = 0; i < plans.Count; i++)
        {
            // Cancellation is checked between jobs; throwing here discards the results gathered so
            // far.
            cancellationToken.ThrowIfCancellationRequested();
            var plan = plans[i];
            // The loop variable is copied because the progress lambda runs later and would
            // otherwise read whatever i held by then.
            var index = i;
            // Each job's progress is tagged with its index, so one reporter can follow a whole
            // batch.
            var report = await ExportOutputsAsync(plan.Project, plan.Outputs, plan.Options, plan.Job.Tap,
                progress is null ? null : new Progress<double>(v => progress.Report((index, v))),
                cancellationToken);
            results.Add(new(plan.Job.Name, [.. plan.Outputs.Select(o => o.Path)], report));
        }
        return results;
    }

    // ---- pitch-envelope recording ------------

    /// <summary>Replace a clip's repitch curve.</summary>
    public void SetClipPitchEnvelope(ulong trackId, ulong clipId, IEnumerable<ClipPitchPoint> points)
    {
        var clip = RequireAudioClip(trackId, clipId);
        var list = points.ToImmutableList();
        // Allowed: at most 16384 points, beats from 0 up to but not including the clip length (a
        // beat of 8 fails on a clip 8 beats long), finite semitones within -24..24, and no
        // repeated beat.
        if (list.Count > 16384
            || list.Any(p => p.Beat is < 0 or >= double.PositiveInfinity || p.Beat >= clip.Length
                || p.Semitones is < -24.0 or > 24.0 or double.NaN or double.PositiveInfinity or double.NegativeInfinity)
            || list.Select(p => p.Beat).Distinct().Count() != list.Count)
            throw new ArgumentException("Pitch points need unique beats inside the clip and semitones in -24..24.");
        // Sorting happens after validation, so callers may pass points in any order.
        list = [.. list.OrderBy(p => p.Beat)];
        // Replacing the curve also clears the source envelope and switches the envelope on.
        UpdateClip(trackId, clipId, c => c is AudioClipModel a
            ? a with { PitchEnvelope = list, PitchSourceEnvelope = [], PitchEnvelopeEnabled = true } : c, "Edit Pitch Envelope");
    }

    /// <summary>Turn an existing repitch curve on or off without changing that curve.</summary>
    public void SetClipPitchEnvelopeEnabled(ulong trackId, ulong clipId, bool enabled)
    {
        var clip = RequireAudioClip(trackId, clipId);
        // Returns early, making no edit, when the envelope is already in the requested state.
        if (clip.PitchEnvelopeEnabled == enabled) return;
        UpdateClip(trackId, clipId, c => c.WithPitchEnvelopeEnabled(enabled), "Enable Repitch Envelope");
    }

    /// <summary>Remove every automation point and re-anchor to the constant pitch (undoable, like the rest).</summary>
    public void ClearClipPitchEnvelope(ulong trackId, ulong clipId)
    {
        var clip = RequireAudioClip(trackId, clipId);
        // An empty envelope has nothing to clear, so no edit is made.
        if (clip.PitchEnvelope.Count == 0) return;
        var cleared = clip with { PitchEnvelope = [], PitchSourceEnvelope = [], PitchEnvelopeEnabled = true };
        // Only a clip with a nonzero repitch source span is re-pitched to its constant
        // PitchSemitones at the current project tempo.
        if (clip.RepitchSourceSpanSeconds != 0)
            cleared = cleared.WithPitch(clip.PitchSemitones, tempo: Project.Tempo);
        PlaceClip(trackId, cleared, "Clear Repitch Envelope");
    }

    /// <summary>
    /// Recording is allowed only for an edit that sets pitch without changing Repitch, on an
    /// enabled repitch clip, while automation is armed, the transport is both playing and
    /// recording, no slot recording is running and the track exists.
    /// </summary>
    bool CanRecordClipPitch(ulong trackId, AudioClipModel clip, AudioClipEdit edit, out PitchWritePosition position)
    {
        position = default;
        var transport = _engine.GetTransportState();
        if (edit.PitchSemitones is null || edit.Repitch is not null || !clip.Repitch || !clip.Enabled
            || !AutomationArm || !transport.Recording || !transport.Playing || _slotRecording is not null
            || Project.FindTrack(trackId) is not { } track) return false;
        var launcher = _engine.GetLauncherState(trackId);
        // In the arrangement the clip-local beat is the transport beat minus the clip start, e.g.
        // beat 10 on a clip starting at 8 gives 2.
        var localBeat = transport.Beat - clip.Start;
        ulong? scene = null;
        var tolerance = TransitionBeatTolerance;
        // While the launcher overrides the arrangement, the playing scene's slot must hold this
        // very clip, and the beat comes from the launcher position instead.
        if (launcher.Overriding)
        {
            if (launcher.Playing < 0 || launcher.Playing >= Project.Scenes.Count) return false;
            scene = Project.Scenes[launcher.Playing].Id;
            if (track.SessionClips.GetValueOrDefault(scene.Value) is not { } slot || slot.Clip.Id != clip.Id) return false;
            // A looping slot wraps the position, e.g. 9.5 on a 4-beat clip gives 1.5; a one-shot
            // slot keeps the raw position, which fails the range check once it passes the clip
            // end.
            localBeat = slot.Loop ? launcher.Position % clip.Length : launcher.Position;
            var engine = _engine.GetAudioStatus();
            // Tolerance grows by two audio buffers expressed in beats, capped at a quarter of the
            // clip: 512 frames at 48000 Hz and 120 BPM add 2·512/48000·2 ≈ 0.043 beats.
            if (engine.Running && engine.SampleRate > 0)
                tolerance += Math.Min(clip.Length / 4, 2.0 * engine.BufferSize / engine.SampleRate * transport.Tempo / 60.0);
        }
        else if (track.FindClip(clip.Id) is null) return false;
        // Positions outside the clip, before its start or at or after its end, cannot be written.
        if (localBeat < 0 || localBeat >= clip.Length) return false;
        position = new(localBeat, transport.ClockBeat, transport.TimelineRevision, scene, clip.Length, tolerance);
        return true;
    }

    AudioClipModel RecordClipPitch(ulong trackId, AudioClipModel clip, double pitch, PitchWritePosition position)
    {
        if (!_recordingActive) PollRecording();
        var beat = position.Beat;
        var automationKey = (trackId, clip.Id);
        // A write continues the previous one only with the same timeline revision, scene and clip
        // length and a beat that has not moved back; for session clips the beat advance must also
        // match the clock advance within tolerance, so a loop wrap or a jump starts a new pass.
        var continues = _pitchAutomationWrite.TryGetValue(automationKey, out var previous)
            && previous.Beat <= beat && previous.Revision == position.Revision
            && previous.Scene == position.Scene && previous.Length == position.Length
            && (position.Scene is null || Math.Abs(beat - previous.Beat - (position.ClockBeat - previous.ClockBeat)) <
                Math.Max(previous.ClockTolerance, position.ClockTolerance));
        // A continued write spans from the previous written beat; otherwise it starts here.
        var from = continues ? previous.Beat : beat;
        // Points inside the span being written are replaced; a point at its start survives.
        var points = clip.PitchEnvelope.Where(p => p.Beat < from || p.Beat > beat || (p.Beat == from && from < beat)).ToList();
        // On an empty or disabled envelope, points up to the write are dropped and beat 0 is
        // anchored at the clip's constant pitch, so the curve holds the old pitch until the first
        // written point.
        if (clip.PitchEnvelope.Count == 0 || !clip.PitchEnvelopeEnabled)
        {
            points.RemoveAll(p => p.Beat <= beat);
            if (beat > 0) points.Add(new(0, clip.PitchSemitones));
        }
        else if (!continues && beat > 0)
        {
            // A new pass inside an existing curve adds a point 1e-9 beats earlier that carries the
            // curve's current value there, so the curve steps to the new pitch at the write
            // instead of ramping toward it from an earlier point.
            var boundary = Math.Max(0, beat - 1e-9);
            points.RemoveAll(p => p.Beat >= boundary && p.Beat <= beat);
            points.Add(new(boundary, clip.PitchAt(boundary)));
        }
        points.Add(new(beat, pitch));
        // This is the same cap that SetClipPitchEnvelope enforces.
        if (points.Count > 16384)
            throw new ArgumentException("Repitch envelope has reached 16384 points. Stop recording and simplify the envelope.");
        // The stored position is what the next call tests for continuity.
        _pitchAutomationWrite[automationKey] = position;
        // PitchSemitones also takes the latest written pitch, and the source span is recomputed at
        // the current tempo.
        return clip.WithEditedPitchEnvelope(points.OrderBy(p => p.Beat).ToImmutableList())
            with
        { PitchEnvelopeEnabled = true, PitchSemitones = pitch, RepitchSourceSpanSeconds = clip.SourceSpanSeconds(Project.Tempo) };
    }

    /// <summary>Every audio clip of the document, arrangement and session slots alike.</summary>
    IEnumerable<AudioClipModel> PitchClips =>
        Project.Tracks.SelectMany(t => t.Clips.Concat(t.SessionClips.Values.Select(s => s.Clip))).OfType<AudioClipModel>();

    /// <summary>Re-enable every disabled repitch envelope, in arrangement and session
    /// clips alike, as one edit.</summary>
    void ReEnableClipPitchEnvelopes()
    {
        // Without a disabled envelope anywhere the method returns early and makes no edit.
        if (!PitchClips.Any(c => c.PitchEnvelope.Count > 0 && !c.PitchEnvelopeEnabled)) return;
        // Arrangement clips and session slots change inside one Update, so the whole change is a
        // single edit under one label.
        Update(p => p with { Tracks = MapTracks(p.Tracks, t => t with
        {
            Clips = MapList(t.Clips, c => c is AudioClipModel a && a.PitchEnvelope.Count > 0 && !a.PitchEnvelopeEnabled
                ? a.WithPitchEnvelopeEnabled(true) : c),
            SessionClips = t.SessionClips.ToImmutableDictionary(kv => kv.Key, kv => kv.Value with
            { Clip = kv.Value.Clip is AudioClipModel a && a.PitchEnvelope.Count > 0 && !a.PitchEnvelopeEnabled
                ? a.WithPitchEnvelopeEnabled(true) : kv.Value.Clip })
        }) }, "Re-enable Repitch Automation");
    }

    // ---- room correction ------------

    /// <summary>Whether a device type is the room-correction device.</summary>
    public static bool IsRoomCorrection(string type) => type == "roomcorrection";

    /// <summary>The engine's sample rate, or 48 kHz while it has none.</summary>
    double RoomRate => Engine.SampleRate > 0 ? Engine.SampleRate : 48000u;

    /// <summary>A room-correction device's state, parsed.</summary>
    public RoomCorrectionState RoomCorrectionOf(ulong trackId, ulong deviceId) =>
        RoomCorrectionState.FromState(RoomCorrectionDevice(trackId, deviceId).State);

    /// <summary>A room-correction device's state as text; the normalised default when it has none.</summary>
    public string RoomCorrectionText(ulong trackId, ulong deviceId)
    {
        var state = RoomCorrectionDevice(trackId, deviceId).State;
        // With no stored state, the default is normalised and returned as text without being
        // stored on the device.
        return state is null ? Normalise(RoomCorrectionState.Default, false) : Encoding.UTF8.GetString(state);
    }

    /// <summary>
    /// The engine turns the state's text into normalised text at the current rate, fitting it as
    /// well when fit is true.
    /// </summary>
    string Normalise(RoomCorrectionState state, bool fit) =>
        AudioEngine.ProcessRoomCorrection(state.ToText(), RoomRate, fit);

    /// <summary>Store a room-correction state on its device, normalised (and fitted if asked) by the engine.</summary>
    public void SetRoomCorrection(ulong trackId, ulong deviceId, RoomCorrectionState state, string label, bool fit = false)
    {
        var device = RoomCorrectionDevice(trackId, deviceId);
        // The measurement limit is checked before any engine work.
        if (state.Measurements.Count > 32)
            throw new ArgumentException("At most 32 measurements per device.");
        string text;
        try
        {
            text = Normalise(state, fit);
        }
        catch (EngineException e)
        {
            // Engine rejections become ArgumentException carrying the engine's detail, so callers
            // see them as bad input.
            throw new ArgumentException(e.Detail, e);
        }
        var bytes = Encoding.UTF8.GetBytes(text);
        // When the normalised bytes equal the stored ones, no edit is made.
        if (device.State is { } old && old.AsSpan().SequenceEqual(bytes)) return;
        // Only the device with a matching id is replaced; the other devices on the track keep
        // their state.
        UpdateDevices(trackId, d => MapList(d, x => x.Id != deviceId ? x : x with { State = bytes }), label);
    }

    /// <summary>Change a room-correction state through a function of the current one.</summary>
    public void UpdateRoomCorrection(ulong trackId, ulong deviceId, Func<RoomCorrectionState, RoomCorrectionState> change, string label, bool fit = false) =>
        SetRoomCorrection(trackId, deviceId, change(RoomCorrectionOf(trackId, deviceId)), label, fit);

    /// <summary>Store a room-correction state given as text.</summary>
    public void SetRoomCorrectionText(ulong trackId, ulong deviceId, string text, string label = "Set Room Correction")
    {
        RoomCorrectionState state;
        try
        {
            state = RoomCorrectionState.Parse(text);
        }
        catch (FormatException e)
        {
            // Parse errors become ArgumentException, the same exception type as the other
            // rejections of SetRoomCorrection.
            throw new ArgumentException(e.Message, e);
        }
        SetRoomCorrection(trackId, deviceId, state, label);
    }

    /// <summary>The engine's measurement status for a room-correction device, or null while it is not loaded.</summary>
    public RoomMeasureStatus? RoomMeasureStatusOf(ulong trackId, ulong deviceId)
    {
        RoomCorrectionDevice(trackId, deviceId);
        // A device without a slot is not loaded in the engine, so there is no status to report.
        if (DeviceSlot(trackId, deviceId) is not { } slot) return null;
        return Engine.GetRoomMeasurement(trackId, slot);
    }

    /// <summary>
    /// Measure the room with a sweep per speaker (0, 1 or both; the device's own setting
    /// when negative) and add the measurements to the device. Returns how many were added.
    /// </summary>
    public async Task<int> MeasureRoomAsync(ulong trackId, ulong deviceId, int speakers = -1,
        IProgress<RoomMeasureStatus> progress = null, CancellationToken cancellationToken = default)
    {
        RoomCorrectionDevice(trackId, deviceId);
        if (DeviceSlot(trackId, deviceId) is not { } slot)
            throw new InvalidOperationException("The device is not loaded.");
        if (!Engine.GetAudioStatus().Running)
            throw new InvalidOperationException("Measuring needs running audio: start the audio device in Preferences → Audio.");
        // A negative count reads the device's "speakers" parameter, rounded to the nearest whole
        // number.
        if (speakers < 0)
            speakers = (int)Math.Round(GetDeviceParam(trackId, deviceId, "speakers"));
        // 0 measures channel 0 only, 1 measures channel 1 only, and any other value, 2 included,
        // measures both.
        int[] channels = speakers switch
        {
            0 => new[] { 0 },
            1 => new[] { 1 },
            _ => new[] { 0, 1 },
        };
        // The limit counts the planned sweeps too: 31 stored measurements plus 2 channels makes 33
        // and is refused before measuring.
        if (RoomCorrectionOf(trackId, deviceId).Measurements.Count + channels.Length > 32)
            throw new InvalidOperationException("At most 32 measurements: remove some first.");
        // The sweep length in seconds sets the timeout for each channel.
        var seconds = GetDeviceParam(trackId, deviceId, "sweep_length");
        var lines = new List<string>();
        foreach (var channel in channels)
        {
            try
            {
                Engine.StartRoomMeasurement(trackId, slot, channel);
            }
            catch (EngineException e)
            {
                throw new InvalidOperationException(e.Detail, e);
            }
            // The clock restarts for each channel, so each sweep gets its own time budget.
            var clock = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    // Polls every 40 ms; when cancelled during the wait, the engine measurement is
                    // cancelled before the exception is rethrown.
                    await Task.Delay(40, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    TryCancelRoomMeasurement(trackId, slot);
                    throw;
                }
                if (IsDisposed) throw new OperationCanceledException();
                // The device must still be a room-correction device in the same slot, because the
                // measurement is read back from that slot.
                if (!IsRoomCorrection(DeviceTypeOrNull(trackId, deviceId)) || DeviceSlot(trackId, deviceId) != slot)
                    throw new InvalidOperationException("The device was removed or moved during the measurement.");
                var status = Engine.GetRoomMeasurement(trackId, slot);
                progress?.Report(status);
                if (status.State == RoomMeasureState.Done)
                {
                    try
                    {
                        lines.Add(Engine.TakeRoomMeasurement(trackId, slot));
                    }
                    catch (EngineException e)
                    {
                        throw new InvalidOperationException("Measurement failed: " + e.Detail, e);
                    }
                    break;
                }
                if (status.State == RoomMeasureState.Failed)
                {
                    if (status.Error == RoomMeasureError.Cancelled)
                        throw new OperationCanceledException(status.ErrorMessage);
                    throw new InvalidOperationException("Measurement failed: " + status.ErrorMessage);
                }
                // Each channel may take its sweep length plus 10 seconds, e.g. 15 s for a 5 s
                // sweep, before it is cancelled and reported as timed out.
                if (clock.Elapsed > TimeSpan.FromSeconds(seconds + 10))
                {
                    TryCancelRoomMeasurement(trackId, slot);
                    throw new TimeoutException("The measurement did not finish; audio may have stopped.");
                }
            }
        }
        if (IsDisposed) throw new OperationCanceledException();
        // Measurements are added only after every channel succeeds, so a failure on a later
        // channel discards the earlier ones.
        AddRoomMeasurements(trackId, deviceId, lines);
        return lines.Count;
    }
}
