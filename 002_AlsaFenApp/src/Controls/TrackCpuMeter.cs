using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace AlsaFen.App.Controls;

/// <summary>
/// A channel's DSP load (<see cref="Percent"/>, 0..100) as a thin horizontal bar with its
/// percentage: green, then hot above 50 % and red above 80 %.
/// </summary>
public sealed class TrackCpuMeter : Control
{
    public static readonly StyledProperty<double> PercentProperty =
        AvaloniaProperty.Register<TrackCpuMeter, double>(nameof(Percent));

    static TrackCpuMeter() => AffectsRender<TrackCpuMeter>(PercentProperty);

    public TrackCpuMeter()
    {
        MinHeight = 8;
        MinWidth = 20;
    }

    public double Percent { get => GetValue(PercentProperty); set => SetValue(PercentProperty, value); }

    private IBrush Brush(string key, IBrush fallback) =>
        this.TryFindResource(key, ActualThemeVariant, out var value) && value is IBrush brush ? brush : fallback;

    public override void Render(DrawingContext context)
    {
        var size = Bounds.Size;
        context.FillRectangle(Brush("Nd.Brush.Display", Brushes.Black), new Rect(size));
        double p = Math.Clamp(Percent, 0, 100);
        var fill = p > 80 ? Brush("Nd.Brush.MeterClip", Brushes.Red)
            : p > 50 ? Brush("Nd.Brush.MeterHot", Brushes.Yellow)
            : Brush("Nd.Brush.MeterOk", Brushes.Green);
        context.FillRectangle(fill, new Rect(0, 0, size.Width * p / 100, size.Height));
        var text = new FormattedText(p.ToString("0", CultureInfo.InvariantCulture) + "%", CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, Typeface.Default, Math.Max(6, Math.Min(9, size.Height - 2)), Brush("Nd.Brush.Text", Brushes.White));
        context.DrawText(text, new Point(Math.Max(0, (size.Width - text.Width) / 2), Math.Max(0, (size.Height - text.Height) / 2)));
    }
}
