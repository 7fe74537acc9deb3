namespace AlsaFen.Core.AutoMix;

/// <summary>
/// A named region of the mix timeline (verse, chorus, drop).
/// </summary>
public sealed record AutoMixSection(string Name, double Start, double End);
