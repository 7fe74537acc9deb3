namespace AlsaFen.Core;

/// <summary>
/// XY Pad target configurations for controlling multiple parameters simultaneously.
/// </summary>
public sealed record XyPadTarget(
    string DeviceType,
    string XLabel,
    string YLabel,
    IReadOnlyList<string> Corners,
    IReadOnlyList<string> Writes,
    Func<XyPadValues, (double X, double Y)> Read,
    Func<XyPadValues, double, double, IReadOnlyList<(string Key, double Value)>> Write,
    Func<XyPadValues, (string xLabel, string yLabel)> Describe
);
