using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.Core;

namespace AlsaFen.App.Controls;

/// <summary>
/// The song's energy by section: one bar per section, as wide as the section is long and as
/// tall as its energy, its energy target a thin line across it. A click on a bar raises
/// <see cref="SectionClicked"/>; a vertical drag on a bar sets that section's target
/// (<see cref="TargetDragging"/> while dragging, <see cref="TargetChanged"/> on release) and a
/// double-click takes it off (<see cref="TargetCleared"/>).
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

    /// <summary>A target drag moved: the section and the target 0..1 it would get.</summary>
    public event Action<SectionEnergy, double>? TargetDragging;

    /// <summary>A target drag ended: the section and its new target 0..1.</summary>
    public event Action<SectionEnergy, double>? TargetChanged;

    /// <summary>A section's target was taken off (double-click on its bar).</summary>
    public event Action<SectionEnergy>? TargetCleared;

    /// <summary>The reference track the sections were last compared with, or null.</summary>
    public string? ReferenceFile
    {
        get => _referenceFile;
        set { _referenceFile = value; UpdateTip(); }
    }

    /// <summary>A line of status shown as the bar's tooltip (e.g. the target being dragged).</summary>
    public string? StatusText
    {
        get => _statusText;
        set { _statusText = value; UpdateTip(); }
    }

    /// <summary>Forgets the reference track the sections were compared with.</summary>
    public void ClearReferenceFile() => ReferenceFile = null;

    private string? _referenceFile, _statusText;
    private SectionEnergy? _pressed;
    private Point _pressPoint;
    private double? _dragTarget;

    private void UpdateTip() => ToolTip.SetTip(this, _statusText is null && _referenceFile is null ? null
        : string.Join("\n", new[] { _statusText, _referenceFile is null ? null : "Reference: " + System.IO.Path.GetFileName(_referenceFile) }
            .Where(t => t is not null)));

    private double TargetAt(double y) => Math.Clamp(1 - (y - 1) / Math.Max(1, Bounds.Height - 2), 0, 1);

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
            // The target line: the dragged value while this section's target is being dragged.
            double? target = ReferenceEquals(s, _pressed) && _dragTarget is { } dragged ? dragged : s.HasTarget ? s.Target : null;
            if (target is { } t)
            {
                double y = size.Height - 1 - Math.Clamp(t, 0, 1) * (size.Height - 2);
                context.DrawLine(new Pen(s.MissesTarget ? Brushes.OrangeRed : Brushes.White, 1), new Point(x, y), new Point(x + w, y));
            }
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (Sections is not { Count: > 0 } sections || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        var (start, span) = Extent();
        double at = start + e.GetPosition(this).X / Math.Max(1, Bounds.Width) * span;
        foreach (var s in sections)
        {
            if (at < s.Start || at >= s.End) continue;
            e.Handled = true;
            if (e.ClickCount == 2)
            {
                _pressed = null;
                if (s.HasTarget) TargetCleared?.Invoke(s);
                return;
            }
            // The click is decided on release: a press that moves vertically becomes a target drag.
            _pressed = s;
            _pressPoint = e.GetPosition(this);
            _dragTarget = null;
            e.Pointer.Capture(this);
            return;
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_pressed is not { } s) return;
        var p = e.GetPosition(this);
        if (_dragTarget is null && Math.Abs(p.Y - _pressPoint.Y) < 3) return;
        _dragTarget = TargetAt(p.Y);
        TargetDragging?.Invoke(s, _dragTarget.Value);
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_pressed is not { } s) return;
        var target = _dragTarget;
        _pressed = null;
        _dragTarget = null;
        e.Pointer.Capture(null);
        StatusText = null;
        if (target is { } t) TargetChanged?.Invoke(s, t);
        else SectionClicked?.Invoke(s);
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // A lost capture abandons the press: neither a click nor a target change.
        if (_pressed is null) return;
        _pressed = null;
        _dragTarget = null;
        InvalidateVisual();
    }
}
