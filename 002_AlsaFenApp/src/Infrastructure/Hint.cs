/*
 * Declares an attached nullable string property Text for any Control, with static accessors that
 * read and write it.
 */
using Avalonia;
using Avalonia.Controls;

namespace AlsaFen.App.Infrastructure;

public sealed class Hint : AvaloniaObject
{
    public static readonly AttachedProperty<string?> TextProperty =
        AvaloniaProperty.RegisterAttached<Hint, Control, string?>("Text");

    public static string? GetText(Control control) => control.GetValue(TextProperty);
    public static void SetText(Control control, string? value) => control.SetValue(TextProperty, value);
}
