using AlsaFen.Core.AutoMix;

namespace AlsaFen.Core;

/// <summary>One device's effect on one band: how many decibels the band lowers with the
/// device in place, and whether that clears the noise floor.</summary>
public sealed record ExplainCulprit(ulong Id, string Name, double LowersDb, bool Significant)
{
    /// <summary>
    /// The sign is flipped so a device that lowers the band reads as a rise without it; band must
    /// index AutoMixBands.Names, and only significant results get a number.
    /// </summary>
    public string Text(int band) =>
        Significant
            ? ExplainCards.Signed(-LowersDb, "0.0") + " dB " + AutoMixBands.Names[band] + " without it"
            : "no measurable change";
}

/// <summary>A chain device the cards cannot name specifically. <c>Why</c> is the reason
/// code.</summary>
public sealed record ExplainSkipped(ulong Id, string Name, string Why);
