using System;

namespace AlsaFen.App.Views;

/// <summary>Builds a value and wires it in one expression: <c>new MenuItem { … }.Also(i => i.Click += …)</c>.</summary>
internal static class AlsoExtension
{
    /// <summary>Runs <paramref name="action"/> on the value and returns the value.</summary>
    public static T Also<T>(this T value, Action<T> action)
    {
        action(value);
        return value;
    }
}
