/*
 * Declares immutable positional records nested in DawSession that carry section scores, per-part
 * levels, auto-mix measurements, score moves and delivery checks; they hold data only and compare
 * by value.
 */
namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    public sealed partial record RolePoints;
    public sealed record SectionScore(string Name, double Start, double End, int Score, string Worst);
    public sealed record PartRow(double Start, double End, string Name,
        double LevelDb, double FromLoudestDb, double Lows, double Mids, double Highs);

    public sealed record AutoMixHeard(int Index, double Lufs, double TruePeakDb,
        double LoudnessRange, double Correlation, int Tracks);

    public sealed record ScoreMove(string Id, string Title, int Points, string What);

    /// <summary>
    /// OverCeiling is stored as passed in and is not derived here from TruePeakDb and CeilingDb, so
    /// nothing in the record keeps the three consistent.
    /// </summary>
    public sealed record DeliveryCheck(string Job, double Lufs, double TruePeakDb,
        double Seconds, double CeilingDb, bool OverCeiling);
}
