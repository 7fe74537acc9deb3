using System.Globalization;
using AlsaFen.Core.External;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.AutoMix;

/// <summary>
/// The register of the sound a return holds. A reverb's lows pile up under the bass and the kick and blur them, and its highest top hisses over the cymbals. When a return's own spectrum holds too large a share of its energy below <see cref="LowHz" /> or above <see cref="HighHz" />, the finding offers a Parametric EQ at the end of the return's chain with a low shelf, a high shelf, or both, at those edges.
/// </summary>
public static class AutoMixReturnTone
    {
    /// <summary>
    /// The name of the device the fix adds at the end of the return's chain.
    /// </summary>
    public const string DeviceName = "Auto Mix Return EQ";

    /// <summary>
    /// The edge of the low cut, in Hz.
    /// </summary>
    public const double LowHz = 200;

    /// <summary>
    /// The edge of the high cut, in Hz.
    /// </summary>
    public const double HighHz = 12_000;

    /// <summary>
    /// The share of the sound's energy below <see cref="LowHz" /> at or above which the return reads as muddy.
    /// </summary>
    public const double MuddyShare = .2;

    /// <summary>
    /// The share of the sound's energy above <see cref="HighHz" /> at or above which the return reads as fizzy.
    /// </summary>
    public const double FizzyShare = .15;

    // Every number here is interpolated into a sentence the listener reads beside a mixer.

    private static string T(FormattableString s)
        {
        return s.ToString(CultureInfo.InvariantCulture);
        }

    /// <summary>
    /// The two shares of a return's third-octave spectrum (in dB per band, on <see cref="ThirdOctaveAnalyzer.Centers" />): the share of its energy in bands centred below <see cref="LowHz" />, and the share in bands centred above <see cref="HighHz" />. Both are zero for a spectrum without energy.
    /// </summary>
    public static (double Muddy, double Fizzy) Shares(IReadOnlyList<double> spectrum)
        {
        double[] centers = ThirdOctaveAnalyzer.Centers;
        double total = 0;
        double low = 0;
        double high = 0;
        // Only as many bands as both the centres and the spectrum hold are read, so a shorter or
        // longer spectrum never indexes out of range.
        for (int k = 0; k < centers.Length && k < spectrum.Count; k++)
            {
            // Bands arrive in dB; each is turned back into power before summing, since dB values
            // cannot be added. For example, 0 dB is 1 and 10 dB is 10.
            double p = Math.Pow(10, spectrum[k] / 10);
            total += p;
            if (centers[k] < LowHz)
                low += p;
            // The comparisons are strict, so a band centred exactly on 200 Hz or 12 kHz counts
            // toward the total but toward neither share.
            if (centers[k] > HighHz)
                high += p;
            }

        // An empty spectrum sums to zero, and this guard returns (0, 0) instead of dividing by
        // zero.
        return total <= 0 ? (0, 0) : (low / total, high / total);
        }

    /// <summary>
    /// The returns of a song which are muddy, fizzy or both: one finding each, offering a low cut, a high cut, or both, naming the return and its shares.
    ///
    /// A return whose spectrum meets neither share is left alone.
    /// </summary>
    public static IEnumerable<AutoMixFinding> Find(IReadOnlyDictionary<ulong, double[]>? spectra, Func<ulong, (string Name, bool UserNamed)?> returns)
        {
        if (spectra is null)
            yield break;

        foreach ((ulong returnId, double[] spectrum) in spectra)
            {
            (string Name, bool UserNamed)? ret = returns(returnId);
            // A return the user has named is never touched.
            if (ret is null || ret.Value.UserNamed)
                continue; // not a return, or one left alone

            (double muddy, double fizzy) = Shares(spectrum);
            bool lows = muddy >= MuddyShare;
            bool highs = fizzy >= FizzyShare;
            if (!lows && !highs)
                continue;

            List<string> why = new ();
            if (lows)
                why.Add(T($"{muddy * 100:0} % of it under {LowHz:0} Hz"));
            if (highs)
                why.Add(T($"{fizzy * 100:0} % over {HighHz / 1000:0} kHz"));

            // Eight bands, all off but the first for the low cut and the eighth for the high cut.
            Dictionary<string, double> bands = new ();
            // Every band is written off first so that only the bands set below end up active in
            // the added EQ.
            for (int i = 1; i <= 8; i++)
                bands[$"b{i}_on"] = 0;

            if (lows)
                {
                bands["b1_on"] = 1;
                // The type numbers are the EQ device's own codes for low shelf and high shelf; the
                // comments carry their meaning.
                bands["b1_type"] = 1; // low shelf
                bands["b1_freq"] = LowHz;
                bands["b1_q"] = 0.7;
                }

            if (highs)
                {
                bands["b8_on"] = 1;
                bands["b8_type"] = 6; // high shelf
                bands["b8_freq"] = HighHz;
                bands["b8_q"] = 0.7;
                }

            (string name, bool _) = ret.Value;
            // When both edges are flagged, the explanation speaks of the lows only, while the
            // sentence and the fix name both.
            yield return new AutoMixFinding($"returntone:{returnId}", AutoMixFindingKind.Return, .3, T($"{name}: {(lows && highs ? "muddy and fizzy" : lows ? "muddy" : "fizzy")} ({string.Join(", ", why)})"), lows ? "A reverb's lows pile up under the bass and the kick and blur them; the room is heard in the mids." : "A reverb's highest top hisses over the cymbals; the room is heard below it.",
                new[]
                    {
                    returnId
                    },
                new[]
                    {
                    new AutoMixFix("tidy", T($"Tidy {name}: {(lows ? T($"low cut at {LowHz:0} Hz") : "")}{(lows && highs ? ", " : "")}{(highs ? T($"high cut at {HighHz / 1000:0} kHz") : "")}"), "A Parametric EQ at the end of the return's chain: only the room's sound changes, the tracks sending into it stay; checked on a new render.",
                        new[]
                            {
                            new AutoMixAddDevice(returnId, "eq8", AutoMixReturnTone.DeviceName, bands)
                            })
                    });
            }
        }
    }
