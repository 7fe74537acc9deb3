using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.Core;

namespace AlsaFen.App.Controls;

/// <summary>
/// The song's energy by section: one bar per section, as wide as the section is long and as
/// tall as its energy. A click on a bar raises <see cref="SectionClicked"/>.
/// </summary>
public sealed class EnergyBar : Control
{
    public static readonly StyledProperty<IReadOnlyList<SectionEnergy>?> SectionsProperty =
        AvaloniaProperty.Register<EnergyBar, IReadOnlyList<SectionEnergy>?>(nameof(Sections));

    static EnergyBar() => AffectsRender<EnergyBar>(SectionsProperty);

    public EnergyBar()
    {
        Height = 18;
        MinWidth = 60;
        Cursor = new Cursor(StandardCursorType.Hand);
    }

    public IReadOnlyList<SectionEnergy>? Sections { get => GetValue(SectionsProperty); set => SetValue(SectionsProperty, value); }

    /// <summary>A section's bar was clicked.</summary>
    public event Action<SectionEnergy>? SectionClicked;

    private IBrush Brush(string key, IBrush fallback) =>
        this.TryFindResource(key, ActualThemeVariant, out var value) && value is IBrush brush ? brush : fallback;

    private (double Start, double Span) Extent()
    {
        if (Sections is not { Count: > 0 } sections) return (0, 1);
        double start = double.MaxValue, end = double.MinValue;
        foreach (var s in sections) { start = Math.Min(start, s.Start); end = Math.Max(end, s.End); }
        return (start, Math.Max(1e-9, end - start));
    }

    public override void Render(DrawingContext context)
    {
        var size = Bounds.Size;
        context.DrawRectangle(Brush("Nd.Brush.Display", Brushes.Black), null, new Rect(size));
        if (Sections is not { Count: > 0 } sections) return;
        var (start, span) = Extent();
        var fill = Brush("Nd.Brush.Range", Brushes.SeaGreen);
        foreach (var s in sections)
        {
            double x = (s.Start - start) / span * size.Width, w = Math.Max(1, s.Length / span * size.Width - 1);
            double h = Math.Clamp(s.Energy, 0, 1) * (size.Height - 2);
            context.DrawRectangle(fill, null, new Rect(x, size.Height - 1 - h, w, h));
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (Sections is not { Count: > 0 } sections || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        var (start, span) = Extent();
        double at = start + e.GetPosition(this).X / Math.Max(1, Bounds.Width) * span;
        foreach (var s in sections)
            if (at >= s.Start && at < s.End) { SectionClicked?.Invoke(s); e.Handled = true; return; }
    }
}
