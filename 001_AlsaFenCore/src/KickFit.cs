/*
 * Holds the outcome of fitting kick parameters to a source sound, with its error measures and
 * notes, plus a rounded fit percentage and a one-line summary.
 */
using System.Globalization;

namespace AlsaFen.Core;

/// <summary>The fitted kit parameters and how well they reproduce the source.</summary>
public sealed record KickFit(
    KickParams Params,
    double Quality,
    double PitchErrorSemitones,
    double EnvelopeError,
    double TailHz,
    double StartHz,
    double OffsetSeconds,
    double LengthSeconds,
    bool DriveEstimated,
    bool ClickFound,
    IReadOnlyList<string> Notes)
{
    public int Percent => (int)Math.Round(Quality * 100);

    /// <summary>
    /// Formats with the invariant culture so the summary reads the same in every locale, with tail
    /// and decay rounded to whole numbers.
    /// </summary>
    public string Summary => string.Create(CultureInfo.InvariantCulture, $"{Params.TailHz:0} Hz, decay {Params.Decay:0} ms, fit "
                             + $"{Percent} %");
}

public sealed class KickFitException(string message) : Exception(message);
