namespace AlsaFen.Core;

/// <summary>Where a section's energy target came from: none, the genre's profile or a manual
/// value on the section marker.</summary>
public enum EnergyTargetSource { None, Genre, Manual }
