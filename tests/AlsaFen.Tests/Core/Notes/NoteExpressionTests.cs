using AlsaFen.Core;
using AlsaFen.Engine;
using Xunit;

namespace AlsaFen.Tests.Core.Notes;

public sealed class NoteExpressionTests
{
    [Fact]
    public void TrimmingTheStartKeepsTheCurveInPlace()
    {
        var expression = NoteExpression.Empty.With(NoteExpressionKind.Pressure,
            [new ExpressionPoint(2, 1), new ExpressionPoint(0, 0)]);
        // Points come back in time order.
        Assert.Equal([0.0, 2.0], expression.Pressure.Select(p => p.Time));
        // Starting one beat later: the lane starts with its value at the cut, the rest moves back.
        var trimmed = expression.TrimStart(1)!;
        Assert.Equal([new ExpressionPoint(0, 0.5), new ExpressionPoint(1, 1)], trimmed.Pressure);
        // A lane whose last point lies before the cut holds its value from the new start.
        Assert.Equal([new ExpressionPoint(0, 1)], expression.TrimStart(3)!.Pressure);
        Assert.Null(NoteExpression.Empty.TrimStart(1));
    }
}
