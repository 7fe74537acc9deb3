namespace AlsaFen.Core.Model;

/// <summary>
/// A chord lane entry: when it starts and how long it lasts, its root and
/// quality, and an optional slash-bass pitch class.
/// </summary>
public sealed record ChordModel(
    ulong Id,
    double Start,
    double Length,
    int Root,            // pitch class 0..11
    ChordQuality Quality,
    int Bass = -1)       // slash-bass pitch class, -1 for none
{
    /// <summary>
    /// Start and Length share the same units, so End is in those units too.
    /// </summary>
    public double End => Start + Length;

    /// Sharps by default; use SymbolIn for a lane whose key prefers flats.
    public string Symbol => ChordSymbol.Format(Root, Quality, Bass, false);

    public string SymbolIn(bool flats) => ChordSymbol.Format(Root, Quality, Bass, flats);

    /// The chord's pitch classes with the bass (when there is one) leading.
    public IReadOnlyList<int> PitchClasses
    {
        get
        {
            // Intervals are wrapped into 0..11, so a root of 9 with a 4-semitone third gives 1.
            var pcs = ChordSymbol.Intervals(Quality).Select(i => (Root + i) % 12).ToList();
            // The bass moves to the front and appears only once; if it isn't a chord tone it's
            // added as an extra pitch class.
            if (Bass >= 0) { pcs.Remove(Bass); pcs.Insert(0, Bass); }
            return pcs;
        }
    }
}
