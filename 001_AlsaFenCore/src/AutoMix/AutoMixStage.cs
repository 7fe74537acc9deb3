using AlsaFen.Core.External;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.AutoMix;

/// <summary>
/// Where things sit, as data the staging pass applies: the three planes with
/// their distance, room and level (<see cref="Rules" />), the reverb of a role
/// on a plane as the product of the plane's room and the role's wet share,
/// the plane each stem is given and why, and the height each stem takes.
/// Also the statement of what the mix reaches on each plane after the pass.
/// </summary>
public static class AutoMixStage
{
    /// <summary>The level one plane sits below the other, as drawn in the design.</summary>
    public const double PlaneStepDb = 3;

    /// <summary>The overlap between two tracks' focal bands above which only one is brought to the front.</summary>
    public const double FocalOverlap = 0.5;

    /// <summary>The band the spectral balance is read over.</summary>
    public const double LowHz = 60, HighHz = 8000;

    /// <summary>The lowest and the highest height a stem is placed at.</summary>
    public const double LowestM = -0.3, HighestM = 1.2;

    /// <summary>
    /// Formats with the invariant culture so the distances read with a point as the decimal mark
    /// whatever the machine's locale.
    /// </summary>
    private static string T(FormattableString s) => s.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The overall reverb of a plane.</summary>
    public static double Room(AutoMixRole role, AutoMixPlane plane, AutoMixStyle? style = null) =>
        Rules[plane].Room * (style?.Wet.TryGetValue(role, out var w) == true ? w : AutoMixChains.Table[role].Wet);

    /// <summary>The plane a distance falls in, in the design's geometric steps.</summary>
    public static AutoMixPlane Nearest(double distance) =>
        AutoMixPlanes.All.MinBy(p => Math.Abs(Math.Log(Math.Max(distance, 0.1) / Rules[p].Distance)));

    /// <summary>
    /// The plane every role is found in and why. Your choices come first; a
    /// focal part that would sound the same as a focal part already in front
    /// is moved to the middle (only one voice is in front at a time).
    /// </summary>
    public static Dictionary<ulong, (AutoMixPlane Plane, string Why)> Assign(
        IReadOnlyList<AutoMixStem> stems, IReadOnlyDictionary<ulong, AutoMixRole> roles, AutoMixTemplate template,
        Func<ulong, AutoMixPlace> placeNow, IReadOnlyDictionary<ulong, AutoMixPlane> chosen)
    {
        // Every stem gets an entry here, so the result always covers all of the stems passed in; a
        // stem whose id is missing from roles throws.
        var planes = new Dictionary<ulong, (AutoMixPlane, string)>();
        var free = new List<AutoMixStem>();
        // Your choices first: every plane you picked stays. Two focal parts
        // you both picked share the front by themselves.
        var fromOutside = new List<AutoMixStem>();
        foreach (var s in stems)
        {
            var role = roles[s.TrackId];
            // A null chosen is read as no choices at all, so every stem takes its plane from the
            // template.
            if (chosen != null && chosen.TryGetValue(s.TrackId, out var pick))
            {
                planes[s.TrackId] = (pick, "Your choice.");
                fromOutside.Add(s);
            }
            else
            {
                planes[s.TrackId] = (template.Roles[role].Plane, $"{AutoMixRoles.Name(role)} in {template.Name}.");
                free.Add(s);
            }
        }

        // Chosen focal parts in front are seeded first and never moved, so a free focal part
        // yields to them, never the other way round.
        var inFront = fromOutside.Where(s => planes[s.TrackId].Item1 == AutoMixPlane.Near && FocalRoles.Contains(roles[s.TrackId])).ToList();
        // In the order of the focal roles, then louder first; the id keeps it deterministic.
        foreach (var s in free.Where(s => planes[s.TrackId].Item1 == AutoMixPlane.Near && FocalRoles.Contains(roles[s.TrackId]))
            .OrderBy(s => Array.IndexOf(FocalRoles, roles[s.TrackId]))
            .ThenByDescending(s => s.LevelLufs)
            .ThenBy(s => s.TrackId))
        {
            // Only a part that overlaps a part already in front is moved; the first of a pair
            // keeps the front because of the ordering above.
            var talks = inFront.FirstOrDefault(f => Together(s, f) >= FocalOverlap);
            if (talks == null) inFront.Add(s);
            else planes[s.TrackId] = (AutoMixPlane.Middle,
                $"Sounds together with {talks.Name}, and only one voice is in front at a time.");
        }
        return planes;
    }

    /// <summary>The overlap of two tracks where each is loudest: how much of one plays over where the other is heard.</summary>
    private static double Together(AutoMixStem a, AutoMixStem b)
    {
        // The band is taken from a alone, so the overlap is not symmetric: Together(a, b) can
        // differ from Together(b, a).
        var band = Array.IndexOf(a.Features.BandLevelDb, a.Features.BandLevelDb.Max());
        return StemFeatures.Overlap(a.Features, b.Features, band).Item1;
    }

    /// <summary>The rule of each plane: its distance, its room, its level and the rest.</summary>
    public static readonly IReadOnlyDictionary<AutoMixPlane, AutoMixPlaneRule> Rules = new Dictionary<AutoMixPlane, AutoMixPlaneRule>
    {
        [AutoMixPlane.Near] = new(1.5, 0.6, 0, true, 0),
        [AutoMixPlane.Middle] = new(4.0, 0.8, -6, true, 0),
        [AutoMixPlane.Far] = new(10.0, 1.0, -14, false, -0.4),
    };

    /// <summary>The roles of which only one is brought to the front at a time.</summary>
    private static readonly AutoMixRole[] FocalRoles = { AutoMixRole.Vocal, AutoMixRole.Lead };

    /// <summary>The height a stem sits at: the power-weighted centre of its spectrum, as a fraction between <see cref="LowHz" /> and <see cref="HighHz" />, mapped between the lowest and the highest height; the fallback if it has no level.</summary>
    public static double Height(AutoMixStem stem, double fallback)
    {
        var bands = stem.Audio.SpectrumDb;
        double logSum = 0, power = 0;
        // Stops at the shorter of the two lengths, so a spectrum with fewer bands than the
        // analyser's centres is read only as far as it goes.
        for (var i = 0; i < ThirdOctaveAnalyzer.Centers.Length && i < bands.Length; i++)
        {
            // Silent bands (negative infinity) and NaN are skipped; they add nothing to the
            // weighting.
            if (!double.IsFinite(bands[i])) continue;
            // Decibels back to power, so a band 10 dB louder weighs ten times as much.
            var p = Math.Pow(10, bands[i] / 10);
            // Frequencies are positive; the log is how it reads in octaves, which is what a height in the mix is.
            logSum += p * Math.Log(ThirdOctaveAnalyzer.Centers[i]);
            power += p;
        }
        // With no finite band there is no centre to weigh, and the fallback is returned as given.
        if (power <= 0) return fallback;
        // Log-frequency fraction of the way from LowHz to HighHz, clamped: a centre at about 693
        // Hz is half way (the geometric mean of 60 and 8000) and gives 0.5, height -0.3 + 0.5 ×
        // 1.5 = 0.45 m.
        var fraction = Math.Clamp((logSum / power - Math.Log(LowHz)) / Math.Log(HighHz / LowHz), 0, 1);
        return Math.Round(LowestM + fraction * (HighestM - LowestM), 2);
    }

    /// <summary>What the whole mix comes to on each plane once the pass has placed every stem: how many stems, their summed level now and after, and the mean level of their room send.</summary>
    public static List<AutoMixPlaneLevel> Report(AutoMixPlan plan) => AutoMixPlanes.All.Select(plane =>
    {
        var moves = plan.Moves.Where(m => m.Plane == plane).ToList();
        var roomDb = moves.Select(m =>
        {
            // The planned place if there is one, otherwise the place the stem has now.
            var place = m.Place ?? m.PlaceNow;
            // Room send uses the straight-line distance from distance and height; the gain is
            // floored at 0.001 (-60 dB) so the log never sees zero.
            return 20 * Math.Log10(Math.Max(MixSpaceLayout.RoomSendGain(
                Math.Sqrt(place.Distance * place.Distance + place.Height * place.Height), m.Room), 0.001));
        }).DefaultIfEmpty(double.NegativeInfinity).Average();
        return new AutoMixPlaneLevel(plane, moves.Count,
            AutoMixPlanner.PowerSum(moves.Select(m => m.LevelNow)),
            AutoMixPlanner.PowerSum(moves.Select(m => m.LevelTarget)),
            roomDb);
    }).ToList();

    /// <summary>
    /// The design's one-sentence description of a plane, with the numbers from
    /// <see cref="Rules" />.
    /// </summary>
    public static string Describe(AutoMixPlane plane) => plane switch
    {
        AutoMixPlane.Near => T($"{Rules[plane].Distance:0.#} m: dry, with its full top and attack"),
        AutoMixPlane.Middle => T($"{Rules[plane].Distance:0.#} m: some room, a top that does not stand out"),
        _ => T($"{Rules[plane].Distance:0.#} m: mostly room, a softer top and attack"),
    };
}
