using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using AlsaFen.Core.External;

namespace AlsaFen.App.Controls;

/// <summary>
/// One tiny vertical bar per third-octave band; the focused band is accented.
/// </summary>
public sealed class AutoMixBandBars : Avalonia.Controls.Control
{
    private readonly double[] _shares;
    private readonly int _band;

    public AutoMixBandBars(IReadOnlyList<double> shares, int band)
    {
        // Copies the shares so later changes to the caller's list don't change what gets drawn.
        _shares = shares.ToArray();
        _band = band;
        Width = 58;
        Height = 22;
    }

    internal IReadOnlyList<double> Shares => _shares;

    public override void Render(DrawingContext ctx)
    {
        var dim = Brush("Nd.Brush.TextDim");
        var accent = Brush("Nd.Brush.Accent");
        for (var i = 0; i < _shares.Length; i++)
        {
            // Height by the band's share in dB, floored at 5 % of the height.
            var db = _shares[i] > 0 ? 10 * Math.Log10(_shares[i]) : -40;
            // Maps -40 dB to 0 and 0 dB to the full height. For example, a share of 0.1 gives -10
            // dB, which is 0.75 of the height; zero or negative shares count as -40 dB.
            var h = Math.Clamp((db + 40) / 40, 0.05, 1) * Bounds.Height;
            // Each bar is 8 px wide on a 10 px pitch, so the 58 px width holds six bars without
            // clipping.
            ctx.FillRectangle(i == _band ? accent : new SolidColorBrush(dim is ISolidColorBrush s ? s.Color : Colors.Gray, 0.6), new Rect((i * 10), Bounds.Height - h, 8, h), 1);
        }
    }

    private IBrush Brush(string key) => this.TryFindResource(key, ActualThemeVariant, out var o) && o is IBrush b ? b : Brushes.Gray;
}
