namespace AlsaFen.Core;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A cue on the DJ tempo grid: from <paramref name="Beat"/> onwards the beat — and quantization —
/// runs at <paramref name="Bpm"/>.
/// </summary>
public sealed record DjTempoMarker(double Beat, double Bpm);

/// <summary>
/// A DJ track's beat grid: a sequence of constant-tempo sections describing how the project's music
/// runs relative to the clip's file.
///
/// The two axes: music — project beats — and clip — which beat of the file the engine plays. The
/// first marker anchors music beat 0 at its clip beat; before it, the first section's tempo is
/// extended, so <see cref="Music"/> goes negative there.
/// </summary>
public sealed class DjBeatGrid
{
    private const double Tolerance = 1e-9;

    private readonly DjTempoMarker[] _markers;

    public DjBeatGrid(double baseTempo, IReadOnlyList<DjTempoMarker> markers)
    {
        Base = baseTempo;
        // With no markers the grid falls back to a single section at base tempo anchored at clip
        // beat 0, so every method can index the first marker.
        _markers = markers.Count > 0 ? markers.ToArray() : new[] { new DjTempoMarker(0, baseTempo) };
    }

    /// <summary>The clip's tempo — what the engine stretches by, and the tempo line's baseline.</summary>
    public double Base { get; }

    public IReadOnlyList<DjTempoMarker> Markers => _markers;

    /// <summary>The music (project) beats at a clip beat; piecewise linear in both directions.</summary>
    public double Music(double beat)
    {
        if (beat < _markers[0].Beat)
        {
            // Before the anchor the first section's tempo is extended backwards, giving negative
            // music beats; for example, anchor at clip beat 4 with Bpm equal to Base puts clip
            // beat 2 at music -2.
            return (beat - _markers[0].Beat) * _markers[0].Bpm / Base;
        }

        var music = 0.0;
        for (var i = 0; i < _markers.Length; i++)
        {
            var end = i + 1 < _markers.Length ? _markers[i + 1].Beat : double.PositiveInfinity;
            if (beat < end)
            {
                return music + (beat - _markers[i].Beat) * _markers[i].Bpm / Base;
            }

            // Each passed section adds its clip length scaled by Bpm/Base; at 120 over a base of
            // 100, 10 clip beats become 12 music beats.
            music += (end - _markers[i].Beat) * _markers[i].Bpm / Base;
        }

        return music; // unreachable: the last section extends to infinity
    }

    /// <summary>The clip beat at a music (project) beat — the inverse of <see cref="Music"/>.</summary>
    public double Clip(double music)
    {
        if (music < 0)
        {
            return _markers[0].Beat + music * Base / _markers[0].Bpm;
        }

        var end = 0.0;
        for (var i = 0; i < _markers.Length; i++)
        {
            var next = i + 1 < _markers.Length ? _markers[i + 1].Beat : double.PositiveInfinity;
            var sectionEnd = end + (next - _markers[i].Beat) * _markers[i].Bpm / Base;
            // The last section always answers, which keeps the infinite end from entering the
            // arithmetic.
            if (music < sectionEnd || i + 1 == _markers.Length)
            {
                return _markers[i].Beat + (music - end) * Base / _markers[i].Bpm;
            }

            end = sectionEnd;
        }

        return music; // unreachable
    }

    /// <summary>The index of the section containing the beat: the last marker at or before it.</summary>
    public int Segment(double beat)
    {
        var i = 0;
        while (i + 1 < _markers.Length && beat >= _markers[i + 1].Beat)
        {
            i++;
        }

        return i;
    }

    /// <summary>The project tempo at a clip beat.</summary>
    public double Bpm(double beat) => _markers[Segment(beat)].Bpm;

    /// <summary>The nearest whole project beat's clip beat — where a quantized press lands.</summary>
    public double Snap(double beat) => Clip(Math.Round(Music(beat)));

    /// <summary>The last whole project beat at or before a clip beat — where the playhead step-seeks land.</summary>
    public double Floor(double beat) => Clip(Math.Floor(Music(beat) + Tolerance));

    /// <summary>
    /// Cues normalized for a clip of the given length. The first cue is the anchor and stays as given;
    /// later cues, ordered by beat, snap to the nearest whole project beat and are dropped when they
    /// land at or past the clip's length or less than one project beat after the previous kept cue.
    /// </summary>
    public static DjTempoMarker[] Normalize(double baseTempo, IReadOnlyList<DjTempoMarker> markers, double length)
    {
        if (markers.Count == 0)
        {
            return [];
        }

        var result = new List<DjTempoMarker> { markers[0] };
        foreach (var marker in markers.Skip(1).OrderBy(m => m.Beat))
        {
            // The grid is rebuilt from the cues kept so far, so each cue is placed against the
            // tempo of the sections before it rather than the raw input.
            var grid = new DjBeatGrid(baseTempo, result);
            var music = Math.Round(grid.Music(marker.Beat));
            var beat = grid.Clip(music);
            // A cue must end up at least one project beat after the previous kept cue, less the
            // tolerance, and inside the clip.
            if (beat >= length || music < grid.Music(result[^1].Beat) + 1 - Tolerance)
            {
                continue;
            }

            result.Add(marker with { Beat = beat });
        }

        return result.ToArray();
    }
}
