/*
 * Tracks live MIDI input and turns it into performance state and arpeggiator settings. NoteOn and
 * NoteOff keep a capped note log and a map of held pitches, sharing one note object between them
 * so a release stamps its end into the log. RealTime counts 24-per-beat clock ticks to measure
 * tempo, and Tick drops that tempo once ticks stop arriving. The static Analyze groups a phrase
 * into clusters and derives a repeating cycle, direction, octave span, rate and gate from it.
 * Every visible change bumps Revision, except clock ticks and tempo updates from ticks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlsaFen.Core.KeyStep;

public sealed record KeyStepPlayedNote(int Pitch, int Velocity, double Start)
{

    /// <summary>
    /// Mutable on a reference record, so setting it through the sounding map also updates the same
    /// entry in History.
    /// </summary>
    public double? End { get; set; }

}

public sealed record KeyStepArpView(
    KeyStepArpDirection Direction,
    int Octaves,
    int CycleLength,
    string? Division,
    double? Gate,
    IReadOnlyList<int> Cycle
);

/// <summary>
/// The performed side of KeyStep.  MIDI in → parameters out: a note log windowed by
/// the performance clock, MIDI transport and a measured tempo from its 24ppq ticks, mod wheel and
/// pitch bend, sounding-note tracking, and the tie-break analysis that turns a played phrase back
/// into arpeggiator settings.
/// </summary>
public sealed class KeyStepLive
{

    /// <summary>
    /// Once the log grows past this, NoteOn drops the oldest note.
    /// </summary>
    public const int HistoryLimit = 128;

    readonly List<KeyStepPlayedNote> _history = new();

    /// <summary>
    /// Keyed by pitch, so a pitch holds at most one open note.
    /// </summary>
    readonly Dictionary<int, KeyStepPlayedNote> _sounding = new();

    public IReadOnlyCollection<int> Sounding => _sounding.Keys;

    public IReadOnlyList<KeyStepPlayedNote> History => _history;

    public bool Running { get; private set; }

    public double? ClockTempo { get; private set; }

    public long Ticks { get; private set; }

    public int ModWheel { get; private set; }

    /// <summary>
    /// The centre of the 14-bit bend range, meaning no bend.
    /// </summary>
    public int PitchBend { get; private set; } = 8192;

    /// <summary>
    /// Increases on each visible state change so readers can cheaply detect that something moved.
    /// </summary>
    public long Revision { get; private set; }

    /// <summary>
    /// Recent gaps between clock ticks, in performance seconds, at most 48.
    /// </summary>
    readonly Queue<double> _ticks = new();

    double _lastTick = double.NaN;

    double _lastTickWall = double.NaN;

    public void NoteOn(int pitch, int velocity, double seconds)
    {
        // Velocity 0 is the MIDI running-status form of note off.
        if (velocity == 0)
        {
            NoteOff(pitch, seconds);
            return;
        }
        // A retrigger of a held pitch ends the earlier note at this time instead of leaving it
        // open.
        if (_sounding.Remove(pitch, out var old))
            old.End = seconds;
        var note = new KeyStepPlayedNote(pitch, velocity, seconds);
        _sounding[pitch] = note;
        _history.Add(note);
        if (_history.Count > HistoryLimit)
            _history.RemoveAt(0);
        Revision++;
    }

    public void NoteOff(int pitch, double seconds)
    {
        if (_sounding.Remove(pitch, out var note))
        {
            note.End = seconds;
            Revision++;
        }
    }

    public void Controller(int number, int value)
    {
        if (number == 1)
        {
            ModWheel = value;
            Revision++;
        }
    }

    public void Bend(int value)
    {
        PitchBend = value;
        Revision++;
    }

    /// <param name="seconds">Event time on the performance clock.</param>
    /// <param name="wall">Wall clock, for aging ticks out between runs.</param>
    public void RealTime(byte status, double seconds, double wall)
    {
        switch (status)
        {
            case 0xF8:
                Ticks++;
                _lastTickWall = wall;
                if (!double.IsNaN(_lastTick))
                {
                    var interval = seconds - _lastTick;
                    // Gaps of 0.25 s or more, or non-positive ones, break the run and restart
                    // measurement. Example: a steady 0.0208 s gap gives 60 / (0.0208 × 24) ≈ 120
                    // BPM.
                    if (interval > 0 && interval < 0.25)
                    {
                        _ticks.Enqueue(interval);
                        while (_ticks.Count > 48)
                            _ticks.Dequeue();
                        // At least 12 gaps, half a beat, are needed before any tempo is reported.
                        if (_ticks.Count >= 12)
                            ClockTempo = 60 / (_ticks.Average() * 24);
                    }
                    else
                        _ticks.Clear();
                }
                else
                    _ticks.Clear();
                _lastTick = seconds;
                return;
            // Start rewinds the tick count; continue (0xFB) resumes without it.
            case 0xFA:
                Running = true;
                Ticks = 0;
                Revision++;
                return;
            case 0xFB:
                Running = true;
                Revision++;
                return;
            case 0xFC:
                Running = false;
                Revision++;
                return;
        }
    }

    public void Tick(double wall)
    {
        // A run that has stopped sending ticks has stopped for good; let the next one find its own tempo.
        if (ClockTempo is not null && !double.IsNaN(_lastTickWall) && wall - _lastTickWall > 0.5)
        {
            ClockTempo = null;
            _ticks.Clear();
            Revision++;
        }
    }

    /// <summary>
    /// Leaves transport, tempo and controller values as they are.
    /// </summary>
    public void Clear()
    {
        _history.Clear();
        _sounding.Clear();
        Revision++;
    }

    /// <summary>
    /// Keeps notes that started no earlier than windowSeconds before now, then analyses them with
    /// the measured tempo.
    /// </summary>
    public KeyStepArpView Analyze(double now, double windowSeconds = 4)
        => Analyze(_history.Where(n => n.Start >= now - windowSeconds).ToList(), ClockTempo);

    /// <summary>
    /// The tie-break: phrases chord into clusters, single lines give the fastest
    /// repeating cycle, the cycle's order gives the direction, and the note spacing gives the rate.
    /// </summary>
    public static KeyStepArpView Analyze(IReadOnlyList<KeyStepPlayedNote> notes, double? tempo)
    {
        // Fewer than three notes give an empty view with direction None.
        if (notes.Count < 3)
            return new KeyStepArpView(KeyStepArpDirection.None, 0, 0, null, null, Array.Empty<int>());
        var clusters = new List<List<KeyStepPlayedNote>>();
        foreach (var n in notes.OrderBy(n => n.Start))
        {
            // A note joins the open cluster when it starts within 15 ms of that cluster's first
            // note.
            if (clusters.Count > 0 && n.Start - clusters[^1][0].Start < 0.015)
                clusters[^1].Add(n);
            else
                clusters.Add(new List<KeyStepPlayedNote> { n });
        }
        // Counts as chorded when at least half the clusters hold several notes, e.g. 3 of 6.
        var chorded = clusters.Count(s => s.Count > 1) * 2 >= clusters.Count;
        var pitches = clusters.Select(s => s.Min(n => n.Pitch)).ToList();
        var cycle = FindCycle(pitches);
        // Span rounded up to whole octaves, clamped to 1–4: a span of 12 gives 1, a span of 13
        // gives 2.
        var octaves = Math.Clamp((pitches.Max() - pitches.Min() + 11) / 12, 1, 4);

        var intervals = clusters.Zip(clusters.Skip(1), (a, b) => b[0].Start - a[0].Start).Where(i => i > 0.005).OrderBy(i => i).ToList();
        // The upper median of the sorted gaps over 5 ms, or 0 when there are none.
        var typical = intervals.Count > 0 ? intervals[intervals.Count / 2] : 0;
        // Gaps of 1.6× typical or more count as pauses and are left out of the step period.
        var steady = intervals.Where(i => i < typical * 1.6).ToList();
        var period = steady.Count > 0 ? steady.Average() : 0;
        // Only released notes count, and holds of four typical steps or more are ignored.
        var lengths = notes.Where(n => n.End is not null).Select(n => n.End!.Value - n.Start).Where(d => d < typical * 4).ToList();
        double? gate = null;
        if (period > 0 && lengths.Count > 0)
            gate = Math.Clamp(lengths.Average() / period, 0, 1);

        string? division = null;
        if (tempo is > 0 && period > 0)
        {
            // Step length in beats, e.g. 0.125 s at 120 BPM is 0.25. The loop then picks the
            // division nearest by ratio, and the strict comparison keeps the earlier index on a
            // tie.
            var beats = period * tempo.Value / 60;
            var best = 0;
            for (var i = 1; i < KeyStepParameters.TimeDivisionBeats.Length; i++)
                if (Math.Abs(Math.Log(KeyStepParameters.TimeDivisionBeats[i] / beats)) < Math.Abs(Math.Log(KeyStepParameters.TimeDivisionBeats[best] / beats)))
                    best = i;
            division = KeyStepParameters.TimeDivisions[best];
        }

        var direction = chorded
            ? KeyStepArpDirection.Poly
            : Direction(cycle.Count >= 2 ? cycle : pitches);
        return new KeyStepArpView(direction, octaves, cycle.Count, division, gate, cycle);
    }

    /// <summary>The repeating cycle at the end of a performance: the shortest tail each preceding note agrees with.</summary>
    static List<int> FindCycle(List<int> pitches)
    {
        // The whole line must repeat with this period, not only its tail. For 60,64,67,60,64,67
        // length 3 is the first to pass.
        for (var length = 1; length <= pitches.Count / 2; length++)
        {
            var repeats = true;
            for (var i = pitches.Count - 1; i >= length && repeats; i--)
                repeats = pitches[i] == pitches[i - length];
            if (repeats)
            {
                var tail = pitches.Skip(pitches.Count - length).ToList();
                var low = tail.IndexOf(tail.Min());
                // The cycle is rotated to begin at its first lowest pitch, so equal cycles compare
                // alike.
                return tail.Skip(low).Concat(tail.Take(low)).ToList();
            }
        }
        return new List<int>();
    }

    static KeyStepArpDirection Direction(List<int> pitches)
    {
        if (pitches.Count < 2)
            return KeyStepArpDirection.None;
        var low = pitches.IndexOf(pitches.Min());
        var rise = pitches.Skip(low).Concat(pitches.Take(low)).ToList();
        var ups = 0;
        var downs = 0;
        for (var i = 1; i < rise.Count; i++)
        {
            if (rise[i] > rise[i - 1])
                ups++;
            else if (rise[i] < rise[i - 1])
                downs++;
        }
        // Up allows repeated pitches but needs at least one rise.
        if (downs == 0 && ups > 0)
            return KeyStepArpDirection.Up;
        var high = pitches.IndexOf(pitches.Max());
        var fall = pitches.Skip(high).Concat(pitches.Take(high)).ToList();
        // Down needs every step from the first highest pitch to fall strictly.
        if (fall.Zip(fall.Skip(1), (a, b) => b < a).All(x => x))
            return KeyStepArpDirection.Down;
        var peak = rise.IndexOf(rise.Max());
        // UpDown needs a non-falling climb to the first peak and a non-rising descent after it,
        // with the peak strictly inside. For 60,64,67,64 the peak is at index 2, so it qualifies.
        var climb = rise.Take(peak + 1).Zip(rise.Skip(1).Take(peak), (a, b) => b >= a).All(x => x);
        var top = rise.Skip(peak).Zip(rise.Skip(peak + 1), (a, b) => b <= a).All(x => x);
        if (climb && top && peak > 0 && peak < rise.Count - 1)
            return KeyStepArpDirection.UpDown;
        // Anything else is Random when a pitch repeats, otherwise Order.
        return pitches.Distinct().Count() != pitches.Count ? KeyStepArpDirection.Random : KeyStepArpDirection.Order;
    }

}
