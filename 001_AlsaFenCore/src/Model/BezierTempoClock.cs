/*
 * Builds a table of nodes at Bezier parameter values, each holding the ramp position X(t), the
 * seconds elapsed from the start and the slope 60/tempo in seconds per unit position.
 * Position-to-seconds and seconds-to-position queries are answered by cubic Hermite interpolation
 * over that table. The constructor seeds the node at zero and refines sixteen equal parameter
 * intervals from left to right; each appended node adds to the previous node's seconds, so that
 * order is required. Parameter inverts the Bezier's x-coordinate, and Beat inverts the Hermite
 * curve, both by Newton steps held inside a bisection bracket.
 */
namespace AlsaFen.Core.Model;

/// <summary>A tempo ramp from <c>bpm</c> to <c>end</c> over the unit span,
/// shaped by a cubic Bezier; converts between normalised position and seconds
/// through a table of Hermite nodes refined by quadrature.</summary>
internal sealed class BezierTempoClock
{
    internal readonly record struct Node(double T, double X, double Seconds, double Slope);

    public IReadOnlyList<Node> Nodes => _nodes;
    private readonly List<Node> _nodes = [];
    private readonly double _bpm;
    private readonly double _end;
    private readonly double _x1;
    private readonly double _y1;
    private readonly double _x2;
    private readonly double _y2;

    public BezierTempoClock(double bpm, double end, double x1, double y1, double x2, double y2)
    {
        _bpm = bpm; _end = end; _x1 = x1; _y1 = y1; _x2 = x2; _y2 = y2;
        // Value(0) equals bpm, so the seed slope matches the curve's own start tempo.
        _nodes.Add(new Node(0, 0, 0, 60 / bpm));
        for (var i = 0; i < 16; i++) Refine(i / 16.0, (i + 1) / 16.0, 0);
    }

    public static double Cubic(double a, double b, double c, double d, double t)
    {
        var u = 1 - t;
        return u * u * u * a + 3 * u * u * t * b + 3 * u * t * t * c + t * t * t * d;
    }

    private double X(double t) => Cubic(0, _x1, _x2, 1, t);
    /// <summary>
    /// The control values y1 and y2 are in the same units as bpm and end.
    /// </summary>
    private double Value(double t) => Cubic(_bpm, _y1, _y2, _end, t);
    private double Dx(double t)
    {
        var u = 1 - t;
        return 3 * (_x1 * u * u + 2 * (_x2 - _x1) * u * t + (1 - _x2) * t * t);
    }

    public double Tempo(double x) => Value(Parameter(x));
    public double Parameter(double x)
    {
        x = Math.Clamp(x, 0, 1);
        if (x == 0 || x == 1) return x;
        var index = Interval(x, time: false);
        var a = _nodes[index];
        var b = _nodes[index + 1];
        var low = a.T;
        var high = b.T;
        // This is a linear first guess from the node pair's X values. A Newton step that leaves
        // [low, high], or a non-positive slope, falls back to bisection, so the search stays
        // inside the node interval.
        var t = low + (high - low) * (x - a.X) / (b.X - a.X);
        for (var i = 0; i < 48; i++)
        {
            var error = X(t) - x;
            var derivative = Dx(t);
            if (error == 0 || (derivative > 0 && Math.Abs(error) < 1e-14 * derivative)) break;
            if (error < 0) low = t; else high = t;
            var next = derivative > 0 ? t - error / derivative : (low + high) * 0.5;
            t = next > low && next < high ? next : (low + high) * 0.5;
        }
        return t;
    }

    public double Seconds(double x)
    {
        // Outside 0..1 the start or end tempo continues unchanged: at 120 bpm, x = -1 gives -0.5
        // seconds.
        if (x <= 0) return x * 60 / _bpm;
        if (x >= 1) return _nodes[^1].Seconds + (x - 1) * 60 / _end;
        var index = Interval(x, time: false);
        return Interpolate(_nodes[index], _nodes[index + 1], x);
    }

    public double Beat(double seconds)
    {
        if (seconds <= 0) return seconds * _bpm / 60;
        if (seconds >= _nodes[^1].Seconds) return 1 + (seconds - _nodes[^1].Seconds) * _end / 60;
        var index = Interval(seconds, time: true);
        var a = _nodes[index]; var b = _nodes[index + 1];
        var low = a.X; var high = b.X;
        // The value returned is a normalised position, found the same way as in Parameter but
        // against the Hermite curve between the two nodes.
        var x = low + (high - low) * (seconds - a.Seconds) / (b.Seconds - a.Seconds);
        for (var i = 0; i < 48; i++)
        {
            var error = Interpolate(a, b, x) - seconds;
            if (Math.Abs(error) < 1e-14) break;
            if (error < 0) low = x; else high = x;
            var next = x - error / Derivative(a, b, x);
            x = next > low && next < high ? next : (low + high) * 0.5;
        }
        return x;
    }

    private int Interval(double value, bool time)
    {
        var lo = 0;
        var hi = _nodes.Count;
        while (lo < hi)
        {
            var mid = (lo + hi) / 2;
            if ((time ? _nodes[mid].Seconds : _nodes[mid].X) <= value) lo = mid + 1; else hi = mid;
        }
        // Clamping keeps both index and index+1 valid. With node X values 0, 0.5 and 1, a value of
        // 0.5 stops the search at 2, giving interval 1; a value of 1 stops it at 3, which is
        // clamped to 1.
        return Math.Clamp(lo - 1, 0, _nodes.Count - 2);
    }

    // Four-point Gauss-Legendre integration of seconds per unit parameter
    // (60 Dx / Value) over [a, b].
    private double Quad(double a, double b)
    {
        double F(double t) => 60 * Dx(t) / Value(t);
        // c and d map the standard abscissae ±pa and ±pb from [-1, 1] onto [a, b].
        var c = (a + b) * 0.5;
        var d = (b - a) * 0.5;
        const double pa = 0.8611363115940526;
        const double pb = 0.3399810435848563;
        const double wa = 0.3478548451374538;
        const double wb = 0.6521451548625461;
        return d * (wa * (F(c - d * pa) + F(c + d * pa)) +
                    wb * (F(c - d * pb) + F(c + d * pb)));
    }

    private static double Interpolate(Node a, Node b, double x)
    {
        var span = b.X - a.X;
        var t = (x - a.X) / span;
        var t2 = t * t;
        var t3 = t2 * t;
        return (2 * t3 - 3 * t2 + 1) * a.Seconds +
            (t3 - 2 * t2 + t) * span * a.Slope +
            (-2 * t3 + 3 * t2) * b.Seconds +
            (t3 - t2) * span * b.Slope;
    }

    private static double Derivative(Node a, Node b, double x)
    {
        var span = b.X - a.X;
        var t = (x - a.X) / span;
        var t2 = t * t;
        return ((6 * t2 - 6 * t) * a.Seconds + (-6 * t2 + 6 * t) * b.Seconds) /
            span + (3 * t2 - 4 * t + 1) * a.Slope + (3 * t2 - 2 * t) * b.Slope;
    }

    private void Refine(double a, double b, int depth)
    {
        Span<double> sample = stackalloc double[5];
        sample.Clear();
        // sample[i] holds the seconds accumulated from a to the end of the i-th quarter, so
        // sample[4] covers the whole interval.
        for (var i = 1; i <= 4; i++) sample[i] = sample[i - 1] + Quad(a + (b - a) * (i - 1) / 4, a + (b - a) * i / 4);
        // The start node sits at zero seconds, so the Hermite check can be compared directly
        // against the local sums.
        var start = new Node(a, X(a), 0, 60 / Value(a));
        var end = new Node(b, X(b), sample[4], 60 / Value(b));
        var error = Math.Abs(Quad(a, b) - sample[4]);
        for (var i = 1; i < 4; i++)
            error = Math.Max(error, Math.Abs(Interpolate(start, end, X(a + (b - a) * i / 4)) - sample[i]));
        // Splitting stops at depth 8, so each of the sixteen starting intervals yields at most 256
        // nodes.
        if (error > 1e-12 && depth < 8)
        {
            var m = 0.5 * (a + b);
            Refine(a, m, depth + 1);
            Refine(m, b, depth + 1);
            return;
        }
        // Leaves are reached from left to right, so adding to the last node's seconds accumulates
        // the elapsed time from the start.
        _nodes.Add(new Node(b, end.X, _nodes[^1].Seconds + sample[4], end.Slope));
    }
}
