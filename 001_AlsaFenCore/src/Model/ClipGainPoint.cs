namespace AlsaFen.Core.Model;

/// <summary>One point on a clip's gain envelope: a dB offset at an offset from the clip's own start.</summary>
public sealed record ClipGainPoint(double Beat, double Db);
