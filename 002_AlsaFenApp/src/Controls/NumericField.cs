using System;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Controls;

/// <summary>
/// One value of a typed-entry pocket (<see cref="NumericEntry"/>): the text it opens with, how
/// typed text reads (null: not a value) and what a read value does, with an optional caption.
/// </summary>
public sealed record NumericField(string Text, Func<string, double?> Parse, Action<double> Apply, string? Label = null)
{
    /// <summary>A parameter's field: its own text and reading, each typed value one undo step.</summary>
    public static NumericField For(ParamViewModel parameter, string? label = null) => new(
        parameter.Format(parameter.Value),
        text => parameter.Parse(text) is { } position ? parameter.FromPosition(position) : null,
        value =>
        {
            using var gesture = parameter.BeginGesture();
            parameter.SetValue(value);
        },
        label);
}
