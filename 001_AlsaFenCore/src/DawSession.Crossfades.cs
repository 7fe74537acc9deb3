/*
 * Handles two kinds of edit on a DawSession: loading impulse responses into convolution reverb
 * devices, and creating, resizing or reshaping linked audio crossfades between neighbouring clips.
 * Impulse edits check a factory name or a file path, encode it into device state, and commit it
 * through UpdateDevices. Crossfade edits pass through CrossfadedTrack, which checks clip geometry,
 * source handles and overlap with other clips. It then extends the left clip's end and trims the
 * right clip's start around one shared center. An edit that changes nothing returns before any
 * update is committed. Source positions are measured with Project.Tempo and Project.TempoMap, so
 * warped, reversed and pitch-automated clips each follow their own paths.
 */
using AlsaFen.Core.Model;
using AlsaFen.Engine;
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    string _tempRecordings => _temp.Folder;

    public void SetConvolutionImpulse(ulong trackId, ulong deviceId, string reference)
    {
        var device = ConvolutionDevice(trackId, deviceId);
        if (ConvolutionImpulse.IsFactory(reference))
        {
            if (ConvolutionImpulse.FindFactory(reference) is null)
                throw new ArgumentException($"No factory impulse response “{reference}”.");
        }
        else
        {
            // Resolving to an absolute path means the stored reference and the comparison below
            // both use the same normalized form, whether the input was relative or absolute.
            reference = Path.GetFullPath(reference);
            if (!File.Exists(reference))
                throw new FileNotFoundException("Impulse response file not found: " + reference, reference);
            if (!ConvolutionImpulse.IsSupportedFile(reference))
                throw new ArgumentException("Impulse responses load from WAV, AIFF, FLAC, MP3 or OGG files.");
        }
        // Choosing the impulse that is already loaded commits nothing.
        if (ConvolutionImpulse.Reference(device.State) == reference) return;
        byte[] state = ConvolutionImpulse.ToState(reference);
        // Only the device with a matching Id gets the new state; every other device is passed
        // through unchanged.
        UpdateDevices(trackId, devices => MapList(devices, d => d.Id == deviceId ? d with { State = state } : d),
            "Load " + ConvolutionImpulse.DisplayName(reference));
    }

    public ImpulseInfo? ConvolutionInfo(ulong trackId, ulong deviceId, int points = 256)
    {
        // This call is made only so that it throws on a missing or non-convolution device; its
        // result is discarded.
        ConvolutionDevice(trackId, deviceId);
        // Returns null when the device has no engine slot; points is passed to the engine with the
        // impulse request.
        return DeviceSlot(trackId, deviceId) is { } slot ? _engine.GetImpulse(trackId, slot, points) : null;
    }

    DeviceModel ConvolutionDevice(ulong trackId, ulong deviceId)
    {
        var device = RequireDevice(trackId, deviceId);
        if (!ConvolutionImpulse.Is(device.Type))
            throw new ArgumentException($"“{device.Name}” is not a Convolution Reverb.");
        return device;
    }

    public void SetAudioCrossfade(ulong trackId, ulong leftId, ulong rightId, double length)
    {
        RequireTakeEditing();
        var track = TakeTrack(trackId);
        var updated = CrossfadedTrack(track, leftId, rightId, length);
        // CrossfadedTrack returns the same instance when the requested length already matches, so
        // nothing is committed.
        if (ReferenceEquals(updated, track)) return;
        UpdateTrack(trackId, _ => updated, length == 0 ? "Remove Crossfade" : "Set Crossfade");
    }

    // Reshape an existing durable crossfade in place.
    public void SetAudioCrossfadeShape(ulong trackId, ulong leftId, ulong rightId,
        AudioFadeShape shape, double? curve = null)
    {
        RequireTakeEditing();
        var track = TakeTrack(trackId);
        if (track.IsFrozen) throw new ArgumentException("Unfreeze the track before editing crossfades.");
        // Only an existing crossfade whose left and right ids both match is accepted; the order
        // matters.
        var post = AudioCrossfade.Find(track.Clips).FirstOrDefault(p => p.LeftId == leftId && p.RightId == rightId)
            ?? throw new ArgumentException("Choose an existing linked audio crossfade.");
        // Leaving curve null keeps the crossfade's current curve, so only the shape changes.
        double resolvedCurve = curve ?? post.Curve;
        AudioFade.Validate(shape, resolvedCurve);
        if (shape == post.Shape && resolvedCurve == post.Curve) return;
        var left = (AudioClipModel)track.FindClip(leftId)!;
        var right = (AudioClipModel)track.FindClip(rightId)!;
        // Both clips get the same shape and curve, so the fade-out and the fade-in stay matched.
        var updated = track with
        {
            Clips = track.Clips.Replace(left, left with { FadeOutShape = shape, FadeOutCurve = resolvedCurve })
                .Replace(right, right with { FadeInShape = shape, FadeInCurve = resolvedCurve })
        };
        UpdateTrack(trackId, _ => updated, "Crossfade Shape");
    }

    TrackModel CrossfadedTrack(TrackModel track, ulong leftId, ulong rightId, double length)
    {
        if (track.IsFrozen) throw new ArgumentException("Unfreeze the track before editing crossfades.");
        if (track.Type != TrackType.Audio) throw new ArgumentException("Crossfades require an audio track.");
        if (!double.IsFinite(length) || length is < 0 or > 128)
            throw new ArgumentException("Crossfade length must be0..128 beats.");
        // Sorting by start means "neighbouring" refers to adjacent positions in time, whatever
        // order the clips are stored in.
        var clips = track.Clips.OrderBy(c => c.Start).ToArray();
        int i = Array.FindIndex(clips, c => c.Id == leftId);
        if (i < 0 || i + 1 == clips.Length || clips[i] is not AudioClipModel left || clips[i + 1] is not AudioClipModel right
            || clips[i + 1].Id != rightId) throw new ArgumentException("Choose two neighbouring audio clips, left then right.");
        var existing = AudioCrossfade.Between(left, right);
        // A new crossfade needs the clip ends to touch within 1e-8 beats; an existing one may be
        // resized even though the clips now overlap.
        if (existing is null && Math.Abs(left.End - right.Start) > 1e-8)
            throw new ArgumentException("Clips must touch or already form a linked crossfade.");
        // Each warped clip's warp markers must have strictly increasing Seconds; any equal or
        // decreasing pair rejects the edit.
        if (new[] { left, right }.Where(c => c.IsWarped).Any(c => c.WarpMarkers.Zip(c.WarpMarkers.Skip(1), (a, b) => b.Seconds > a.Seconds).Any(forward => !forward)))
            throw new ArgumentException("Warp crossfades need a forward source map.");
        // Requesting length 0 where no crossfade exists also returns the track unchanged.
        if (Math.Abs((existing?.Length ?? 0) - length) < 1e-9) return track;

        // The fade is centered: clips that touch at beat 8 with length 2 give from 7 and to 9. An
        // existing fade keeps its center, so resizing grows it evenly on both sides.
        double center = existing?.Center ?? (left.End + right.Start) / 2;
        double from = center - length / 2, to = center + length / 2;
        // Each clip must keep at least one grid step of its own material outside the fade.
        if (from < left.Start + CrossfadeGridStep || to > right.End - CrossfadeGridStep)
            throw new ArgumentException("Crossfade is too long for these clips.");

        // The left clip is extended to the fade's far edge and the right clip is trimmed back to
        // its near edge, so the two overlap by exactly length.
        var post = ResizeCrossfadeEnd(left, to);
        var pre = VisibleRepitchRegion((AudioClipModel)right.TrimStart(from, Project.Tempo, Project.TempoMap));
        // The trim must land on from exactly, and each clip's other fade plus the crossfade must
        // fit inside that clip.
        if (Math.Abs(pre.Start - from) > 1e-8 || post.FadeIn + length > post.Length + 1e-8 || pre.FadeOut + length > pre.Length + 1e-8)
            throw new ArgumentException("Insufficient source handles or conflicting outer fades.");
        foreach (var clip in new[] { post, pre })
        {
            if (CrossfadeSourceStart(clip) < -1e-8 || CrossfadeSourceSpan(clip) < 0)
                throw new ArgumentException("Insufficient source handles.");
            // This check runs only when the fade grows. The source read may not go past the file's
            // duration plus one sample period.
            if (length > (existing?.Length ?? 0) && CrossfadeSourceStart(clip) + CrossfadeSourceSpan(clip) > Samples.Load(clip.FilePath).Item2.Duration + 1d / Samples.Load(clip.FilePath).Item2.SampleRate)
                throw new ArgumentException("Insufficient audio at the edge of the source file. Use a shorter crossfade.");
        }
        // Skipped when removing a fade. Any other clip reaching into (from, to) by more than 1e-9
        // rejects the edit.
        if (length > 0 && clips.Where(c => c.Id != leftId && c.Id != rightId).Any(c => c.Start < to - 1e-9 && c.End > from + 1e-9))
            throw new ArgumentException("The crossfade would overlap a third clip.");

        // Removing a fade resets it to EqualPower with curve 0. A new fade also starts as
        // EqualPower, and a resized fade keeps its existing shape and curve.
        var shape = length > 0 ? existing?.Shape ?? AudioFadeShape.EqualPower : AudioFadeShape.EqualPower;
        var curve = length > 0 ? existing?.Curve ?? 0 : 0;
        post = post with { FadeOut = length, FadeOutShape = shape, FadeOutCurve = curve };
        pre = pre with
        {
            RepitchSourceSpanSeconds = pre.IsWarped ? -1 : pre.RepitchSourceSpanSeconds,
            FadeIn = length, FadeInShape = shape, FadeInCurve = curve,
            SourceStart = Math.Max(0, CrossfadeSourceStart(pre))
        };
        // SourceStart is clamped to zero. For warped clips it comes from the warp-mapped start
        // instead of the stored value.
        post = post with { SourceStart = Math.Max(0, CrossfadeSourceStart(post)) };
        return track with { Clips = track.Clips.Replace(left, post).Replace(right, pre) };
    }

    double CrossfadeSourceStart(AudioClipModel clip) => clip.IsWarped
        ? clip.SourceSeconds(0, Project.Tempo)
        : clip.SourceStart;

    double CrossfadeSourceSpan(AudioClipModel clip) => clip.IsWarped
        ? clip.SourceSeconds(clip.Length, Project.Tempo) - clip.SourceSeconds(0, Project.Tempo)
        : clip.SourceSpanSeconds(Project.Tempo);

    AudioClipModel ResizeCrossfadeEnd(AudioClipModel clip, double end)
    {
        double length = end - clip.Start;
        // growth is the number of extra source seconds used by lengthening the clip from
        // clip.Length to length, measured through the warp map or the tempo map.
        double growth = clip.IsWarped
            ? clip.SourceSeconds(length, Project.Tempo) - clip.SourceSeconds(clip.Length, Project.Tempo)
            : Project.TempoMap.SourceElapsedSeconds(clip, length, Project.Tempo)
              - Project.TempoMap.SourceElapsedSeconds(clip, clip.Length, Project.Tempo);
        double source = CrossfadeSourceSpan(clip) + growth;
        return VisibleRepitchRegion((clip with
        {
            Length = length,
            SourceStart = clip.Reverse ? clip.SourceStart - growth : clip.SourceStart,
            RepitchSourceSpanSeconds = clip.IsWarped ? -1 : source,
            FadeOut = Math.Min(clip.FadeOut, length)
        }).WithSourcePitchWindow(0, length));
    }

    // Preserve the visible region of pitch-automated audio.
    AudioClipModel VisibleRepitchRegion(AudioClipModel clip)
    {
        if (!clip.HasPitchAutomation) return clip;
        double visibleSource = Project.TempoMap.SourceElapsedSeconds(clip, clip.Length, Project.Tempo);
        // For reversed clips, the visible window is anchored at the end of the source span, not at
        // SourceStart.
        var start = clip.Reverse
            ? clip.SourceStart + clip.SourceSpanSeconds(Project.Tempo) - visibleSource
            : clip.SourceStart;
        return clip with
        {
            SourceStart = start,
            RepitchSourceSpanSeconds = visibleSource,
        };
    }
}
