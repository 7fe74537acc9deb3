/*
 * Immutable record of one crash: its id, UTC time, version, text and path.
 */
namespace AlsaFen.Core.Diagnostics;

public sealed record CrashReport(
    string Id,
    DateTime TimeUtc,
    string Version,
    string Text,
    string Path);
