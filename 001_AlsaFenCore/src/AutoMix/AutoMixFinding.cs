using System.Collections.Generic;

namespace AlsaFen.Core.AutoMix;

/// <summary>A problem the session appears to have, with the fixes it offers.</summary>
public sealed record AutoMixFinding(
    string Id,
    AutoMixFindingKind Kind,
    double Severity,
    string Title,
    string Why,
    IReadOnlyList<ulong> Tracks,
    IReadOnlyList<AutoMixFix> Fixes,
    int Band = -1);
