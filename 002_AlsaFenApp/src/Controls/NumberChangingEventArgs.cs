/*
 * Routed event arguments that carry a number as it is changing.
 */
using Avalonia.Interactivity;

namespace AlsaFen.App.Controls;

public sealed class NumberChangingEventArgs(RoutedEvent routedEvent, double value) : RoutedEventArgs(routedEvent)
{
    public double Value { get; } = value;
}
