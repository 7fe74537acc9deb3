/*
 * Converts between performance beats and distance through repitched source for pitch points sorted
 * by beat. The constructor precomputes per-point tables, and one instance is cached per list
 * object. Distance integrates the rate up to a beat, BeatAtDistance inverts it through the
 * cumulative table, and Pitch interpolates semitones. An empty list makes both mappings the
 * identity.
 */
using System;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;

namespace AlsaFen.Core.Model;

/// <summary>
/// Closed-form mapping between performance beats and repitched source distance.
/// Each segment is the exponential rate 2^(Δsemitones/12), so distance and its
/// inverse are exact regardless of playback speed or the overlay resampler.
/// </summary>
public sealed class RepitchMath
{
    readonly ImmutableList<ClipPitchPoint> _points;
    /// <summary>
    /// Per point, these hold the rate 2^(semitones/12), the log growth per beat toward the next
    /// point (zero for a Hold or the last point), and the raw distance accumulated up to that
    /// point's beat.
    /// </summary>
    readonly double[] _rate, _slope, _prefix;
    readonly double _origin;

    /// <summary>
    /// Keyed by list instance, so an equal but separate list builds its own entry, and each entry
    /// lives as long as its list.
    /// </summary>
    static readonly ConditionalWeakTable<ImmutableList<ClipPitchPoint>, RepitchMath> Cache = new();

    public static RepitchMath For(ImmutableList<ClipPitchPoint> points)
        => Cache.GetValue(points, static p => new RepitchMath(p));

    RepitchMath(ImmutableList<ClipPitchPoint> points)
    {
        _points = points;
        _rate = new double[points.Count];
        _slope = new double[points.Count];
        _prefix = new double[points.Count];
        for (var i = 0; i < points.Count; i++)
        {
            _rate[i] = Math.Pow(2.0, points[i].Semitones / 12.0);
            // The first entry extends the first rate back to beat 0. _origin, taken at beat 0,
            // then shifts Distance so that Distance(0) is 0 in every case.
            _prefix[i] = i == 0 ? points[i].Beat * _rate[i] :
                _prefix[i - 1] + Integral(i - 1, points[i].Beat - points[i - 1].Beat);
            if (i + 1 < points.Count && !points[i].Hold)
                _slope[i] = Math.Log(2.0) * (points[i + 1].Semitones - points[i].Semitones)
                            / (12.0 * (points[i + 1].Beat - points[i].Beat));
        }
        _origin = RawDistance(0.0);
    }

    /// <summary>
    /// This is the distance covered t beats into segment i. The rate grows as rate·e^(slope·t),
    /// which integrates to rate·(e^(slope·t)−1)/slope; a near-zero slope falls back to rate·t. For
    /// example, going from 0 to 12 semitones over 4 beats gives slope ln2/4 and a distance of 4/ln2
    /// ≈ 5.77.
    /// </summary>
    double Integral(int i, double t)
        => Math.Abs(_slope[i]) < 1e-12 ? _rate[i] * t : _rate[i] * double.ExpM1(_slope[i] * t) / _slope[i];

    int Index(double beat)
    {
        var lo = 0;
        var hi = _points.Count;
        while (lo < hi)
        {
            var mid = (lo + hi) / 2;
            if (_points[mid].Beat <= beat) lo = mid + 1;
            else hi = mid;
        }
        // Returns the last point at or before beat, and 0 for beats before the first point.
        return Math.Max(0, lo - 1);
    }

    public double Pitch(double beat)
    {
        if (_points.Count == 0) return 0;
        var i = Index(beat);
        // Pitch stays flat before the first point, from the last point on, and on Hold segments.
        // Elsewhere semitones interpolate linearly, which is what the exponential rate assumes.
        if (beat < _points[0].Beat || i == _points.Count - 1 || _points[i].Hold)
            return _points[i].Semitones;
        return _points[i].Semitones + (_points[i + 1].Semitones - _points[i].Semitones)
                                            * (beat - _points[i].Beat) / (_points[i + 1].Beat - _points[i].Beat);
    }

    public bool HoldAt(double beat) => _points.Count > 0 && _points[Index(beat)].Hold;

    double RawDistance(double beat)
    {
        if (_points.Count == 0) return beat;
        var i = Index(beat);
        return _prefix[i] + (beat < _points[0].Beat
            ? _rate[i] * (beat - _points[i].Beat)
            : Integral(i, beat - _points[i].Beat));
    }

    public double Distance(double beat) => RawDistance(beat) - _origin;

    public double BeatAtDistance(double distance)
    {
        if (_points.Count == 0) return distance;
        distance += _origin;
        // Before the first point the mapping is linear at the first rate, mirroring RawDistance.
        if (distance < _prefix[0]) return _points[0].Beat + (distance - _prefix[0]) / _rate[0];
        var lo = 0;
        var hi = _prefix.Length;
        while (lo < hi)
        {
            var mid = (lo + hi) / 2;
            if (_prefix[mid] <= distance) lo = mid + 1;
            else hi = mid;
        }
        var i = Math.Max(0, lo - 1);
        var within = distance - _prefix[i];
        // Inverts Integral as t = ln(1 + within·slope/rate)/slope.
        return _points[i].Beat + (Math.Abs(_slope[i]) < 1e-12
            ? within / _rate[i]
            : double.LogP1(within * _slope[i] / _rate[i]) / _slope[i]);
    }
}
