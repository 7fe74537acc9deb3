namespace AlsaFen.Core.Model;

/// <summary>One envelope breakpoint with an optional curve amount.</summary>
public readonly record struct ShaperPoint(double X, double Y, double Curve = 0.0);

/// <summary>A named shape of points with an optional rate.</summary>
public sealed record ShaperShape(string Name, IReadOnlyList<ShaperPoint> Points, int? Rate = null);

/// <summary>A named stepped pattern: step count, levels, gates and rate.</summary>
public sealed record ShaperStepPattern(string Name, int Steps, IReadOnlyList<double> Levels, IReadOnlyList<double> Gates, int Rate = 4);
