/*
 * Declares immutable nested record types inside the partial DawSession class for per-track
 * measurements, plane power shares, change-log entries, past placements, preflight check results
 * and role points, each holding data only.
 */
using System.Security.Cryptography;
using System.Text.Json;
using AlsaFen.Engine;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    /// <summary>
    /// Bands is an array, so record equality and hashing compare it by reference, not by its
    /// elements.
    /// </summary>
    public sealed record TrackSide(ulong TrackId, string Name, double Lufs, double PeakDb, double CrestDb,
        double Range, double Correlation, double[] Bands);

    public sealed partial record AutoMixWhatIf;

    public sealed record PlaneShare(int Plane, string Name, int Tracks, double PowerShare);

    public sealed record LogChange(string Track, string What, string From, string To);

    public sealed record PastPlace(int Steps, double Azimuth, double Distance, double Height, double Width);

    public sealed record PreflightCheck(string Id, string Title, bool Ok, string Detail, string Card = "");

    public sealed partial record RolePoints(string Group, string Label, double Points, int Cards);
}
