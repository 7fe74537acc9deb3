using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    /// <summary>The span a time edit works on by default: the time selection, else the loop.</summary>
    public (double Start, double End) DefaultOperationSpan() =>
        TimeSelection is { } selection && selection.To > selection.From
            ? (selection.From, selection.To)
            : (Project.Loop.Start, Project.Loop.End);

    /// <summary>A time edit's span: each bound as given, the missing one from <see cref="DefaultOperationSpan"/>.</summary>
    public (double Start, double End) OperationSpan(double? start, double? end)
    {
        var (defaultStart, defaultEnd) = DefaultOperationSpan();
        double from = start ?? defaultStart, to = end ?? defaultEnd;
        if (!double.IsFinite(from) || !double.IsFinite(to) || from < 0 || !(to > from))
            throw new ArgumentException("The range must start at 0 or later and end after it starts.");
        return (from, to);
    }

    /// <summary>The position an edit lands on: the given beat, else the play position.</summary>
    public double ClosestPositionOrPlayhead(double? beat) =>
        beat is { } at ? (double.IsFinite(at) && at >= 0 ? at : throw new ArgumentException("A position is a beat from 0."))
            : Math.Max(0, GetTransportState().Beat);
}
