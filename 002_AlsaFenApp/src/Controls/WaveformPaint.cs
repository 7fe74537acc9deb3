using Avalonia.Media;

namespace AlsaFen.App.Controls;

/// <summary>
/// How a waveform is painted: the peak envelope's and the RMS body's fills, the optional 1 px
/// centre line, and optional outlines for both shapes.
/// </summary>
public readonly record struct WaveformPaint(IBrush Peak, IBrush Rms, IBrush? CenterLine, IPen? PeakPen, IPen? RmsPen);
