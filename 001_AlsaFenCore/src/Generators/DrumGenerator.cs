/*
 * Builds a drum pattern as a list of timed notes from per-style templates written on a 16-step
 * bar, scaled to the caller's step size. Options are clamped first. A Dice seeded from the options
 * then picks which optional kick, ghost and percussion positions the whole run uses. Each bar lays
 * down crash, kick, snare, hats and percussion in that order, and the end of phrase-closing bars
 * is replaced by a tom or snare fill. A cell set drops a repeated pitch on the same cell, and the
 * notes are returned sorted by start, then pitch. KitRows lists the kit pitches with display
 * names.
 */
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Generators;

/// <summary>
/// Options for the pattern based drum generator: the parts are laid out one by one, varied
/// procedurally from the seed.
/// </summary>
public sealed record DrumOptions
{
    public DrumStyle Style { get; init; }
    /// <summary>
    /// Clamped to 0..1 in Generate, where it decides which optional hits are kept, hat density,
    /// fill length and fill density.
    /// </summary>
    public double Complexity { get; init; } = 0.45;
    /// <summary>
    /// Clamped to 0..1 and used as the base velocity 52 + 66 * loud, so 0.6 gives 91.6 before
    /// weighting and jitter.
    /// </summary>
    public double Loudness { get; init; } = 0.6;

    /// <summary>
    /// How often a fill rolls in at the end of a phrase.
    /// </summary>
    public double Fills { get; init; } = 0.4;

    /// <summary>
    /// Fraction of a step by which offbeat cells are delayed; 0 keeps it straight.
    /// </summary>
    public double Swing { get; init; }

    public bool Kick { get; init; } = true;
    public bool Snare { get; init; } = true;
    public bool HiHat { get; init; } = true;
    public bool Percussion { get; init; } = true;
    public bool Cymbals { get; init; } = true;
    public int Seed { get; init; } = 1;

    public bool KeepOtherParts { get; init; } = false;
}

public static class DrumGenerator
{
    // General MIDI drum map.
    public const int Kick = 36, Rim = 37, Snare = 38, Clap = 39, ClosedHat = 42, LowTom = 45,
        OpenHat = 46, MidTom = 47, Crash = 49, HighTom = 50, Ride = 51;

    /// <summary>
    /// The int arrays are sixteenth positions 0..15 in a bar. Backbeat is the pitch used for the
    /// main snare hits. FourFloor turns off sparse hats. HatsFrom is the complexity above which
    /// hats play every sixteenth.
    /// </summary>
    private sealed record Style(
        int[] Kick, int[] KickExtra, int[] Snare, int[] Ghost, int Backbeat, bool FourFloor,
        bool OffbeatOpen, int[] Perc, int PercPitch, double HatsFrom = 0.62);

    /// <summary>
    /// Any style not listed falls to the last default template.
    /// </summary>
    private static Style For(DrumStyle style) => style switch
    {
        DrumStyle.Pop   => new([0, 8], [10, 7, 14], [4, 12], [7, 15], Snare, false, false, [4, 12], Clap, 0.62),
        DrumStyle.Funk   => new Style([0, 3, 10], [6, 13, 8], [4, 12], [2, 7, 9, 11, 14, 15], Snare, false, false, [6, 14], OpenHat),
        DrumStyle.HipHop => new([0, 7, 10], [3, 15, 13], [4, 12], [11, 14], Snare, false, false, [2, 14], Rim),
        DrumStyle.House  => new([0, 4, 8, 12], [14, 7], [4, 12], [15], Clap, true, true, [3, 7, 11, 13], Rim),
        DrumStyle.Trap   => new Style([0, 7, 10], [3, 14, 6], [8], [15, 11], Clap, false, false, [2, 6, 10, 14], Rim),
        DrumStyle.Breakbeat => new Style([0, 10], [7, 13, 3], [4, 12], [6, 9, 15], Snare, false, false, [14], OpenHat),
        DrumStyle.Latin  => new([0, 3, 8, 11], [6, 14], [12], [7, 15], Rim, false, false, [0, 3, 6, 10, 12], Rim),
        DrumStyle.Techno => new([0, 4, 8, 12], [14, 3], [4, 12], [15, 7], Clap, true, true, [3, 6, 11, 13], Rim, 0.4),
        DrumStyle.Psytrance => new([0, 4, 8, 12], [], [4, 12], [], Clap, true, true, [1, 7, 9, 15], Rim, 0.25),
        DrumStyle.Trance => new([0, 4, 8, 12], [14], [4, 12], [15], Clap, true, true, [6, 14], Rim, 0.5),
        DrumStyle.DnB      => new([0, 10], [7, 13], [4, 12], [2, 7, 9, 14, 15], Snare, false, false, [6, 14], Rim, 0.45),
        DrumStyle.Garage   => new([0, 10], [7, 13, 3], [4, 12], [11, 15], Clap, false, false, [3, 7, 14], Rim),
        DrumStyle.Dubstep  => new([0, 10], [3, 14], [8], [15, 11], Snare, false, false, [6, 14], Rim),
        _        => new([0, 8], [10, 7, 3], [4, 12], [6, 14, 15], Snare, false, false, [14], OpenHat),
    };

    /// <summary>
    /// Lays out drum notes over the given length, ordered by start and pitch.
    /// </summary>
    public static IReadOnlyList<GeneratedNote> Generate(double lengthBeats, DrumOptions o, double stepBeats = 0.25)
    {
        var dice = new Dice(o.Seed);
        Style style = For(o.Style);
        double c = System.Math.Clamp(o.Complexity, 0, 1), loud = System.Math.Clamp(o.Loudness, 0, 1);
        // A bar is taken as four beats, and the step is never finer than 1/12 beat. For example,
        // step 0.25 gives 16 cells and scale 1, while step 0.5 gives 8 cells and scale 0.5, so
        // sixteenth 6 lands on cell 3.
        double step = System.Math.Max(1 / 12.0, stepBeats); // finest grid
        int perBar = System.Math.Max(1, (int)System.Math.Round(4 / step));
        double scale = perBar / 16.0; // style grids are 16ths

        // With loud 0.6 and weight 1, round(91.6) = 92, plus a Dice.Range(-5, 5) jitter, clamped
        // to 1..127.
        int Velocity(double weight) => System.Math.Clamp((int)System.Math.Round((52 + 66 * loud) * weight) + dice.Range(-5, 5), 1, 127);

        var notes = new List<GeneratedNote>();
        // Keyed by pitch and absolute cell index, so the first hit on a cell wins. Reordering the
        // parts below changes which duplicate survives.
        var cells = new HashSet<(int Pitch, int Bar)>();
        void Hit(int bar, int sixteenth, int pitch, double weight, double gate = 0.5)
        {
            int cell = (int)System.Math.Round(sixteenth * scale);
            if (cell < 0 || cell >= perBar || !cells.Add((pitch, bar * perBar + cell))) return;
            // Odd cells are delayed by Swing steps; swing 0.5 at step 0.25 moves cell 1 from 0.25
            // to 0.375. Late notes are dropped, and a length is cut at lengthBeats.
            double start = bar * 4 + cell * step + (cell % 2 == 1 ? o.Swing * step : 0);
            if (start >= lengthBeats - 1e-9) return;
            notes.Add(new(start, System.Math.Min(step * gate, lengthBeats - start), pitch, Velocity(weight)));
        }

        // Chosen once before the bar loop, so the same extras repeat in every bar.
        int[] kickExtras = [.. style.KickExtra.Where(_ => dice.Chance(c))];
        int[] ghost = [.. style.Ghost.Where(_ => dice.Chance(c * 0.85))];
        bool fast = c > style.HatsFrom;
        // Sparse means hats only on quarter notes.
        bool sparse = c < 0.18 && !style.FourFloor;
        int[] perc = [.. style.Perc.Where(_ => dice.Chance(0.35 + 0.65 * c))];

        // The 1e-9 keeps exactly 8 beats at 2 bars. At least one bar is looped, though with zero
        // length Hit drops every note.
        int bars = System.Math.Max(1, (int)System.Math.Ceiling(lengthBeats / 4 - 1e-9));
        for (int bar = 0; bar < bars; bar++)
        {
            // A phrase is four bars, and the last bar also counts as an end. Fills need more than
            // one bar.
            bool barEnd = bar % 4 == 3 || bar == bars - 1;
            bool fill = barEnd && bars > 1 && dice.Chance(o.Fills);
            // Ordinary parts only play before fillFrom; the fill takes the rest.
            int fillFrom = fill ? (c > 0.6 ? 8 : 12) : 16; // half-bar or quarter-bar fill

            // Crash on the first step of bars 4, 8 and so on. It is certain when nothing has been
            // placed yet, otherwise it grows likelier with Fills.
            if (o.Cymbals && bar % 4 == 0 && bar > 0 && (notes.Count == 0 || dice.Chance(0.5 + 0.5 * o.Fills)))
                Hit(bar, 0, Crash, 1.05, 2);

            if (o.Kick)
            {
                foreach (int n in style.Kick)
                    if (n < fillFrom) Hit(bar, n, Kick, n == 0 ? 1.1 : 1);
                // In phrase-end bars each extra kick survives with chance 0.8.
                foreach (int n in kickExtras) if (n < fillFrom && (!barEnd || dice.Chance(0.8))) Hit(bar, n, Kick, 0.85);
            }

            if (o.Snare)
            {
                foreach (int n in style.Snare) if (n < fillFrom) Hit(bar, n, style.Backbeat, 1.05);
                foreach (int n in ghost) if (n < fillFrom) Hit(bar, n, Snare, 0.38);
            }

            if (o.HiHat)
            {
                int step16 = sparse ? 4 : fast ? 1 : 2;
                for (int n = 0; n < System.Math.Min(16, fillFrom); n += step16)
                {
                    // The && binds before ||: open offbeats apply only to OffbeatOpen styles, and
                    // other styles may open sixteenth 14 when complexity is over 0.4.
                    bool open = style.OffbeatOpen && n % 4 == 2 || (!style.OffbeatOpen && c > 0.4 && n == 14 && dice.Chance(0.5));
                    if (style.OffbeatOpen && !open && n % 4 == 2) continue; // disco: closed on the downbeat, open on offbeats
                    double weight = n % 4 == 0 ? 0.95 : n % 2 == 0 ? 0.8 : 0.6;
                    // Four-on-the-floor styles keep hats off quarter steps unless hats are fast.
                    if (style.FourFloor && n % 4 == 0 && !fast) continue; // four on the floor: hats stay off the kick
                    Hit(bar, n, open ? OpenHat : (o.Style == DrumStyle.Latin && c > 0.5 ? Ride : ClosedHat), weight * (open ? 0.9 : 1));
                }
            }

            // Percussion skips the style's first snare position so it doesn't sit on the backbeat.
            if (o.Percussion)
                foreach (int n in perc) if (n < fillFrom && n != style.Snare.FirstOrDefault())
                        Hit(bar, n, style.PercPitch, 0.7);

            if (fill)
            {
                int[] toms = [Snare, HighTom, MidTom, LowTom];
                int fillStep = c > 0.55 ? 1 : 2;
                for (int n = fillFrom; n < 16; n += fillStep)
                {
                    // Rise climbs from 0 toward 1 across the fill and picks toms in order. For
                    // fillFrom 8 at step 2, it gives snare at 8, high tom at 10, mid tom at 12 and
                    // low tom at 14, with weights 0.75 to about 1.01.
                    double rise = (double)(n - fillFrom) / System.Math.Max(1, 16 - fillFrom);
                    int hit = o.Percussion ? toms[System.Math.Min(3, (int)(rise * 4))] : Snare;
                    if (o.Snare || o.Percussion) Hit(bar, n, hit, 0.75 + 0.35 * rise);
                }
                // A kick marks the start of the fill.
                if (o.Kick) Hit(bar, fillFrom, Kick, 0.95);
            }
        }

        return [.. notes.OrderBy(n => n.Start).ThenBy(n => n.Pitch)];
    }

    /// <summary>
    /// Pitches match the General MIDI constants above, giving each kit piece a display name.
    /// </summary>
    public static IReadOnlyList<PatternRow> KitRows { get; } =
    [
        new(36, "Kick"), new(38, "Snare"), new(39, "Clap"), new(37, "Rim"),
        new(42, "Closed Hat"), new(46, "Open Hat"), new(45, "Low Tom"), new(47, "Mid Tom"),
        new(50, "High Tom"), new(49, "Crash"), new(51, "Ride"),
    ];
}
