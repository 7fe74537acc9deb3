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

    [Fact]
    public void ControllerSeventyFourRecordsBrightnessAndOtherValuesOfSeventyFourDoNot()
    {
        var recorder = new MidiRecorder();
        recorder.Feed(new RecordedMidiEvent(0, 1, 0x90, 74, 100));
        // CC74 at value 90 is brightness; poly pressure on the same note at value 74 is pressure.
        recorder.Feed(new RecordedMidiEvent(0.5, 1, 0xB0, 74, 90) { Kind = MidiEventKind.ControlChange });
        recorder.Feed(new RecordedMidiEvent(1, 1, 0xA0, 74, 74) { Kind = MidiEventKind.Midi2Channel });
        recorder.Feed(new RecordedMidiEvent(2, 1, 0x80, 74, 0));
        var expression = recorder.NotesFor(1, 2).Single().Expression!;
        Assert.Equal(0.5, Assert.Single(expression.Slide).Time);
        Assert.Equal(1, Assert.Single(expression.Pressure).Time);
    }
}
