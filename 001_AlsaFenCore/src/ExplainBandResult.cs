/*
 * Holds the outcome of explaining one band of one track: the band's From and To values, its level,
 * culprits, skipped entries, render count and time, and notes.
 */
using System.Text.Json;
using AlsaFen.Core.AutoMix;

namespace AlsaFen.Core;

public sealed record ExplainBandResult(
    ulong TrackId,
    string TrackName,
    int Band,
    double From,
    double To,
    double BandDb,
    IReadOnlyList<ExplainCulprit> Culprits,
    IReadOnlyList<ExplainSkipped> Skipped,
    int Renders,
    double RenderSeconds,
    IReadOnlyList<string> Notes);
