/*
 * Builds the fixed catalogue of built-in tunings once, when the class is first used, and serves it
 * through All and Find by id. Build fills one list in a set order, using two local helpers that
 * append to it. Cents hands a list of cents values to ScalaScale.Write, while Ratios writes the
 * scale text itself from ratio strings. Each entry pairs a string id and a category label with a
 * TuningModel. Equal temperaments come from Tuning.EqualTemperament, and meantone steps come from
 * MeantoneChain.
 */
namespace AlsaFen.Core.Model;

public static class FactoryTunings
{
    public sealed record Entry(string Id, string Category, TuningModel Tuning);

    /// <summary>
    /// Evaluated once by the static initializer, so the list and its order stay fixed for the life
    /// of the process. Find scans it in that order, returns the first entry whose id matches
    /// exactly and case-sensitively, and returns null when none does.
    /// </summary>
    public static IReadOnlyList<Entry> All { get; } = Build();

    /// <summary>Looks up a factory tuning by its id.</summary>
    public static Entry? Find(string id)
        => All.FirstOrDefault(e => e.Id == id);

    private static IReadOnlyList<Entry> Build()
    {
        var list = new List<Entry>();

        // --- Equal temperaments -------------------------------------------------
        foreach (var n in new[] { 5, 7, 10, 15, 17, 19, 22, 24, 31, 41, 53, 72 })
        {
            // Ids follow edo-{n}, e.g. edo-31. Only n = 24 gets a replacement name through a with
            // copy; the rest keep the name Tuning.EqualTemperament gives them.
            var e = Tuning.EqualTemperament(n);
            list.Add(new Entry(
                $"edo-{n}",
                "Equal Temperament",
                n == 24 ? e with { Name = "24-TET (Quarter Tones)" } : e));
        }

        // --- Just intonation ----------------------------------------------------
        Ratios("ji-5-limit", "Just Intonation", "Just Intonation (5-limit)",
               "5-limit just intonation, Ptolemy/Zarlino major on C",
               ["16/15","9/8","6/5","5/4","4/3","45/32","3/2","8/5","5/3","9/5","15/8","2/1"]);

        Ratios("ji-7-limit", "Just Intonation", "Just Intonation (7-limit)",
               "7-limit just intonation with septimal minor third and seventh",
               ["15/14","8/7","7/6","5/4","4/3","7/5","3/2","8/5","5/3","7/4","15/8","2/1"]);

        // The ratios over 8 give partials 9 to 16 above a fundamental taken as partial 8, so the
        // scale has eight steps and ends at 16/8 = 2/1.
        Ratios("harmonic-16", "Just Intonation", "Harmonics 8–16",
               "Harmonic series, partials 8 to 16",
               ["9/8","10/8","11/8","12/8","13/8","14/8","15/8","2/1"]);

        // --- Historical ---------------------------------------------------------
        Ratios("pythagorean", "Historical", "Pythagorean",
               "Pythagorean tuning, pure fifths from Eb to G#",
               ["2187/2048","9/8","32/27","81/64","4/3","729/512","3/2",
                "6561/4096","27/16","16/9","243/128","2/1"]);

        // A pure fifth is about 701.955 cents and the 81/80 comma about 21.506 cents, so narrowing
        // by a quarter comma gives roughly 696.578 cents per fifth.
        double fifthQ = 1200 * Math.Log2(3.0 / 2.0)
                      - 1200 * Math.Log2(81.0 / 80.0) / 4; // quarter-comma fifth
        Cents("meantone-quarter", "Historical", "Meantone (1/4 comma)",
              "Quarter-comma meantone, Eb to G#", MeantoneChain(fifthQ));

        // Same construction, but the pure fifth is narrowed by a sixth of the 531441/524288 comma
        // (about 23.46 / 6 ≈ 3.91 cents), giving roughly 698.04 cents.
        Cents("meantone-sixth", "Historical", "Meantone (1/6 comma)",
              "Sixth-comma meantone, Eb to G#",
              MeantoneChain(1200 * Math.Log2(3.0 / 2.0)
                            - 1200 * Math.Log2(531441.0 / 524288.0) / 6));

        Cents("werckmeister-3", "Historical", "Werckmeister III",
              "Werckmeister III well temperament (1691)",
              [90.225,192.18,294.135,390.225,498.045,588.27,
               696.09,792.18,888.27,996.09,1092.18,1200]);

        // --- Maqam scales -------------------------------------------------------
        Cents("maqam-rast", "Maqam", "Maqam Rast",
              "Rast: whole, ¾, ¾, whole, whole, ¾, ¾",
              [200,350,500,700,900,1050,1200]);
        Cents("maqam-bayati", "Maqam", "Maqam Bayati",
              "Bayati: ¾, ¾, whole, whole, half, whole, whole",
              [150,300,500,700,800,1000,1200]);
        Cents("maqam-saba", "Maqam", "Maqam Saba",
              "Saba: ¾, ¾, half, 1½, half, whole, whole",
              [150,300,400,700,800,1000,1200]);
        Cents("maqam-hijaz", "Maqam", "Maqam Hijaz",
              "Hijaz: half, 1½, half, whole, half, whole, whole",
              [100,400,500,700,800,1000,1200]);
        Cents("maqam-sikah", "Maqam", "Maqam Sikah",
              "Sikah: ¾, whole, whole, ¾, whole, ¾, ¾",
              [150,350,550,700,900,1050,1200]);

        // --- World --------------------------------------------------------------
        Cents("slendro", "World", "Slendro (Gamelan)",
              "Javanese slendro, five nearly equal steps",
              [228,484,728,960,1200]);
        Cents("pelog", "World", "Pelog (Gamelan)",
              "Javanese pelog, seven unequal steps",
              [120,270,540,670,785,950,1200]);
        Ratios("shruti-22", "World", "Indian 22 Shruti",
               "22 shrutis of Indian classical music (just ratios)",
               ["256/243","16/15","10/9","9/8","32/27","6/5","5/4","81/64",
                "4/3","27/20","45/32","729/512","3/2","128/81",
                "8/5","5/3","27/16","16/9","9/5","15/8","243/128","2/1"]);
        Cents("thai-7", "World", "Thai (7 equal)",
              "Thai classical tuning, seven equal steps",
              Enumerable.Range(1, 7).Select(i => 1200.0 * i / 7));

        // --- Experimental -------------------------------------------------------
        Cents("bohlen-pierce", "Experimental", "Bohlen–Pierce",
              "Bohlen–Pierce: 13 equal steps of the tritave 3/1",
              Enumerable.Range(1, 13).Select(i => 1200.0 * Math.Log2(3) * i / 13));
        // Steps are 78·i, so the last is 702 cents and no degree lands on 1200. The Bohlen–Pierce
        // entry above likewise ends at 1200·log2 3 ≈ 1901.96 cents, its 3/1 period.
        Cents("carlos-alpha", "Experimental", "Carlos Alpha",
              "Wendy Carlos' alpha scale: 78-cent steps, no octave",
              Enumerable.Range(1, 9).Select(i => 78.0 * i));

        // The Cents and Ratios calls above run the local functions below, which add to list as a
        // side effect, so the returned list holds entries in call order.
        return list;

        // The number of degrees and the text layout come from ScalaScale.Write; this helper only
        // wraps its result with the given name.
        void Cents(string id, string category, string name,
                   string description, IEnumerable<double> cents)
        {
            list.Add(new Entry(id, category, new TuningModel(
                name, ScalaScale.Write(description, cents))));
        }

        void Ratios(string id, string category, string name,
                    string description, string[] ratios)
        {
            var sb = new System.Text.StringBuilder();
            // Header lines are a '!' line with the name, the description, the note count and a
            // lone '!'. The count is ratios.Length, so the closing 2/1 counts as a degree: 12 for
            // the 5-limit scale, 22 for the shrutis.
            sb.Append($"! {name}\n{description}\n{ratios.Length}\n!\n");
            foreach (var r in ratios) sb.Append(r).Append('\n');
            list.Add(new Entry(id, category, new TuningModel(name, sb.ToString())));
        }
    }

    /// <summary>
    /// Stacks the given fifth up or down from C to reach Eb (−3) through G# (+8), then folds each
    /// result into one octave.
    /// </summary>
    private static IEnumerable<double> MeantoneChain(double fifth)
    {
        // Eb..G# around a central C, folded into one octave.
        var degrees = new[] { -3, -2, -1, 1, 2, 3, 4, 5, 6, 7, 8 };
        // C#'s % keeps the dividend's sign. For example, −3 × 696.578 = −2089.73 gives −889.73,
        // plus 1200 is 310.27, and the outer % keeps that within 0 to 1200. Position 0 (C itself)
        // is absent, so 11 sorted notes come out, and 1200 is appended as the octave.
        return degrees
            .Select(p => ((p * fifth) % 1200 + 1200) % 1200)
            .Order()
            .Append(1200);
    }
}
