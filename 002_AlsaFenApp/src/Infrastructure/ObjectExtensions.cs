using System;

namespace AlsaFen.App.Infrastructure;

/// <summary>Small helpers for building controls in code.</summary>
public static class ObjectExtensions
{
    /// <summary>Runs <paramref name="action"/> on the value and returns it (to wire a control inside an expression).</summary>
    public static T Also<T>(this T value, Action<T> action)
    {
        action(value);
        return value;
    }
}
