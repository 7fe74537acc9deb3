namespace AlsaFen.Core;

/// <summary>
/// The saved work-time tally of a project (kept with <see cref="TransportSettings"/>): all seconds spent
/// on it, and the seconds of the last day worked, <see cref="Day"/> being that day's date text.
/// </summary>
public sealed record WorkTimeRecord(double TotalSeconds, string Day, double DaySeconds);
