using System;
using Avalonia.Controls;
using Avalonia.Input;

namespace AlsaFen.App.Controls;

/// <summary>
/// A readout (position, time) whose digits can be typed over: a click, Enter or a typed digit
/// opens typed entry on the field <see cref="Field"/> builds at that moment.
/// </summary>
public sealed class NumericReadout : TextBlock, INumericEntryTarget
{
    public NumericReadout()
    {
        Focusable = true;
        Cursor = new Cursor(StandardCursorType.Ibeam);
    }

    /// <summary>Builds the field to edit (its current text, reading and action).</summary>
    public Func<NumericField>? Field { get; set; }

    public bool BeginNumericEntry(string? typed = null) =>
        Field is { } field && NumericEntry.Open(this, field(), typed);

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed && BeginNumericEntry()) e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (!e.Handled && e.Key == Key.Enter && BeginNumericEntry()) e.Handled = true;
    }
}
