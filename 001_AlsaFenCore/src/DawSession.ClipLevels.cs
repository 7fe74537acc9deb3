using AlsaFen.Core.Editing;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    /// <summary>
    /// Matches the audio clips' recorded levels: measures each one, then gives every clip a gain
    /// so they all land on the same level.
    /// </summary>
    /// <param name="options">How to measure and match. Unreported means the defaults.</param>
    /// <param name="clips">The clips to measure, as <c>trackId:clipId</c> pairs.</param>
    /// <param name="apply">False reports the planned gains and edits no clip.</param>
    public async Task<ClipLevelReport> MatchClipLevelsAsync(ClipLevelOptions? options = null, IEnumerable<(ulong TrackId, ulong ClipId)>? clips = null, bool apply = true)
    {
        // Options are validated once here, so the background measuring and the planning below both
        // use the same checked settings.
        options = (options ?? new ClipLevelOptions()).Validated();
        // Tempo and tempo map are captured before the await. They are compared afterwards to
        // detect a tempo change made during measuring.
        var tempo = Project.Tempo;
        var tempoMap = Project.TempoMap;

        // Duplicate pairs are removed so each clip is measured, reported and edited only once. The
        // entries array follows this order, so the report matches the request order.
        var requested = (clips ?? Enumerable.Empty<(ulong TrackId, ulong ClipId)>()).Distinct().ToList();
        var entries = new ClipLevelEntry[requested.Count];
        var audio = new List<(int Index, ulong TrackId, AudioClipModel Clip, bool InSession)>();
        for (var i = 0; i < requested.Count; i++)
        {
            var (trackId, clipId) = requested[i];
            var clip = RequireEditableClip(trackId, clipId);
            if (clip is not AudioClipModel audioClip)
            {
                // Not audio: reported and left alone.
                entries[i] = new ClipLevelEntry(trackId, clipId, clip.Name, ClipLevelStatus.SkippedNotAudio, null, null, 0.0, null);
                continue;
            }
            if (!audioClip.Enabled)
            {
                // A disabled clip is reported and left alone.
                entries[i] = new ClipLevelEntry(trackId, clipId, clip.Name, ClipLevelStatus.SkippedDisabled, null, null, 0.0, null);
                continue;
            }
            // A clip not found in the arrangement sits in a session slot.
            audio.Add((i, trackId, audioClip, Project.FindTrack(trackId).FindClip(clipId) is null));
        }

        // The sample library is read into a local before the work moves off this thread, so the
        // worker uses that one reference.
        var library = Samples;
        var measured = await Task.Run(() =>
        {
            var results = new ClipLevelMeasurement?[audio.Count];
            for (var i = 0; i < audio.Count; i++)
            {
                var (_, _, clip, inSession) = audio[i];
                // A source that cannot be read leaves the result null, which is reported as
                // Unavailable.
                try
                {
                    results[i] = library.MeasureClipLevel(clip, tempo, tempoMap);
                }
                catch (AlsaFen.Engine.EngineException)
                {
                }
            }
            return results;
        });

        // The session may have been disposed while the await was pending, so it is checked before
        // it is used again.
        if (IsDisposed)
        {
            throw new InvalidOperationException("The project was closed while its clips were measured.");
        }

        // If the tempo changed or a clip was replaced while this ran, its measurement no longer holds.
        var currentSong = Project.Tempo == tempo && ReferenceEquals(Project.TempoMap, tempoMap);
        var measurable = new List<(int Index, ulong TrackId, AudioClipModel Clip, ClipLevelMeasurement Measurement)>();
        foreach (var ((index, trackId, clip, _), measurement) in audio.Zip(measured))
        {
            // The clip is looked up again, first in the arrangement and then in the session slots.
            // An edit replaces the clip with a new record, so a reference mismatch means it
            // changed.
            var current = Project.FindTrack(trackId)?.FindClip(clip.Id) ??
                Project.FindTrack(trackId)?.SessionClips.Values.FirstOrDefault(slot => slot.Clip.Id == clip.Id)?.Clip;
            if (!ReferenceEquals(current, clip) || !currentSong)
            {
                entries[index] = new ClipLevelEntry(trackId, clip.Id, clip.Name, ClipLevelStatus.Stale, null, null, 0.0, null);
            }
            else if (measurement is null)
            {
                entries[index] = new ClipLevelEntry(trackId, clip.Id, clip.Name, ClipLevelStatus.Unavailable, null, null, 0.0, null);
            }
            else if (measurement.IsSilent)
            {
                entries[index] = new ClipLevelEntry(trackId, clip.Id, clip.Name, ClipLevelStatus.SkippedSilent, null, null, 0.0, null);
            }
            else
            {
                measurable.Add((index, trackId, clip, measurement));
            }
        }

        double? targetDb = null;
        // Without a fixed target, the shared level comes from the clips themselves, which takes at
        // least two. With a fixed target, one clip is enough.
        if (measurable.Count >= (options.TargetDb is null ? 2 : 1))
        {
            var (planTargetDb, plans) = ClipLevels.Plan(
                measurable.Select(clip => new ClipLevelInput(clip.Clip.GainDb, clip.Measurement.RmsDb, clip.Measurement.PeakDb, clip.Measurement.SoundingSeconds)).ToList(),
                options);
            targetDb = planTargetDb;

            var edits = new Dictionary<(ulong TrackId, ulong ClipId), AudioClipModel>();
            foreach (var ((index, trackId, clip, measurement), plan) in measurable.Zip(plans))
            {
                // The level heard is the measured RMS plus clip gain. For example, RMS -20 dB with
                // gain 3 dB gives -17 dB. A planned gain of 5 dB is a change of 2 dB, landing at
                // -15 dB.
                var currentDb = measurement.RmsDb + clip.GainDb;
                var changeDb = plan.GainDb - clip.GainDb;
                entries[index] = new ClipLevelEntry(trackId, clip.Id, clip.Name, plan.Status, currentDb, currentDb + changeDb, changeDb, plan.GainDb);
                // Clips whose gain stays the same are reported but not edited.
                if (changeDb != 0.0)
                {
                    edits[(trackId, clip.Id)] = clip with { GainDb = plan.GainDb };
                }
            }
            // All gain changes are applied in one call under one label.
            if (apply) ReplaceAudioClips(edits, MatchClipLevelsLabel);
        }
        else
        {
            // Too few clips to agree on a level: each one is reported as already level and left alone.
            foreach (var (index, trackId, clip, measurement) in measurable)
            {
                var currentDb = measurement.RmsDb + clip.GainDb;
                entries[index] = new ClipLevelEntry(trackId, clip.Id, clip.Name, ClipLevelStatus.AlreadyLevel, currentDb, currentDb, 0.0, clip.GainDb);
            }
        }

        return new ClipLevelReport(targetDb, entries.ToList());
    }

    /// <summary>
    /// The parts of a track's mix that can be locked.
    /// </summary>
    [Flags]
    public enum MixLockPart
    {
        /// <summary>
        /// Values are powers of two so parts can be combined.
        /// </summary>
        None = 0,
        Fader = 1,
        Devices = 2,
        Place = 4,
    }
}
