using AlsaFen.Engine;

namespace AlsaFen.Core;

/// <summary>
/// Per-frame normalised posture shared by the gesture controls. Raised events
/// are carried directly so consumers do not need to diff the state themselves.
/// </summary>
public sealed record HandGestureState(
    bool Present,
    double X,
    double Y,
    bool Pinching,
    bool TwoHands,
    double Spread,
    IReadOnlyList<HandGestureEvent> Events)
{
    /// <summary>
    /// The single idle state used while no hand is tracked.
    /// </summary>
    public static readonly HandGestureState None = new(
        false, 0.5, 0.5, false, false, 0, []);

    /// <summary>Time of the frame this state was assessed from.</summary>
    public double Seconds { get; init; }

    /// <summary>The usable hands of the frame, the tracked hand first.</summary>
    public IReadOnlyList<HandPose> Hands { get; init; } = [];
}

/// <summary>
/// Turns a 21-joint hand skeleton into normalised gestures, together with
/// low-latency discrete events. The palm anchor drives cursor movement, a
/// thumb-index pinch is reversible, two pinching hands form a spread, and a
/// briefly held closed fist raises an event.
/// </summary>
public sealed class HandGestures
{
    // A pinch is the thumb tip meeting the index tip. The distance is
    // normalised by a principal hand dimension, with hysteresis between the
    // hold and release thresholds.
    public const double PinchOn = 0.38;
    public const double PinchOff = 0.60;
    public const double FistSeconds = 0.6;
    public const double LostSeconds = 0.25;

    // Joints below this confidence are ignored, and a hand with either anchor
    // below it is not usable at all.
    public const double MinConfidence = 0.30;
    // A fingertip may be confidently visible while the palm anchor is weak.
    public const double TipConfidence = 0.20;

    // Only the central region of the frame addresses zero to one.
    public const double Margin = 0.15;

    /// <summary>
    /// Low-pass filter shared by the smoothed coordinates. Its cutoff rises
    /// with speed, which removes detector jitter without slowing deliberate
    /// motion, so the control does not inherit placement shake.
    /// </summary>
    private sealed class OneEuro
    {
        private const double MinCutoff = 1.2;
        private const double Beta = 4.0;
        private const double DerivativeCutoff = 1.0;

        private double _value = double.NaN;
        private double _derivative;
        private double _time;

        public void Reset() => _value = double.NaN;

        public double Filter(double x, double time)
        {
            // An idle filter, or a timestamp that does not advance, passes the sample through
            // unchanged and avoids dividing by a zero or negative step.
            if (double.IsNaN(_value) || time <= _time)
            {
                _value = x;
                _derivative = 0;
                _time = time;
                return x;
            }

            var step = time - _time;
            _time = time;

            static double Alpha(double cutoff, double step)
            {
                var tau = 1 / (2 * Math.PI * cutoff);
                // With a 1 / 30 s step and the 1.2 Hz minimum cutoff, tau is about 0.133, so alpha
                // is about 0.2 and each frame moves the output a fifth of the way.
                return 1 / (1 + tau / step);
            }

            _derivative += Alpha(DerivativeCutoff, step) * ((x - _value) / step - _derivative);
            // Faster motion raises the cutoff, which pushes alpha towards one and reduces lag.
            _value += Alpha(MinCutoff + Beta * Math.Abs(_derivative), step) * (x - _value);
            return _value;
        }
    }

    private readonly OneEuro _x = new();
    private readonly OneEuro _y = new();
    private bool _pinching;
    private bool _spreading;
    private bool _fistFired;
    private bool _secondPinching;
    private int _chirality;
    private ulong _sequence;
    private double _fistSince = double.NaN;
    private double _lastSeen = double.NaN;
    private HandGestureState _state = HandGestureState.None;

    /// <summary>Latest state, holding the last posture while momentarily lost.</summary>
    public HandGestureState State => _state;

    /// <summary>Assesses a hand frame.
    ///
    /// X is mirrored and Y is inverted, so a hand moving up in a natural
    /// camera view increases Y.
    /// </summary>
    public HandGestureState Update(HandFrame frame)
    {
        // A repeated frame carries an event that has already been reported.
        // Re-raising those rising edges would replay a gesture to every
        // subscriber, so the same assessment is served without them. The
        // continuous posture is kept so a consumer can still track the last
        // hand.
        if (frame.Sequence == _sequence && frame.Sequence != 0)
        {
            // Clearing only the events keeps the posture and time of the first assessment, so a
            // repeated frame can never raise a start or end edge twice. Sequence zero is always
            // assessed again.
            return _state with { Events = [] };
        }

        _sequence = frame.Sequence;
        var events = new List<HandGestureEvent>();

        // Prefer the more confident usable hand, with a slight bias towards
        // positive chirality.
        var hands = frame.Hands
            .Where(Usable)
            .OrderByDescending(h => h.Score + (h.Chirality > 0 ? 0.01 : 0))
            .ToList();
        if (hands.Count == 0)
        {
            // Only a sustained blackout should forget the grip.
            if (!double.IsNaN(_lastSeen) &&
                frame.Seconds - _lastSeen < LostSeconds &&
                frame.Sequence != 0ul)
            {
                // Inside the grace window the grip, pinch and filters are left alone and no end
                // events fire. A frame with sequence zero skips this and is treated as a real
                // loss.
                _state = _state with { Events = [], Seconds = frame.Seconds };
                return _state;
            }

            // End edges are raised only for gestures that were active, so a long absence reports
            // each release once and then returns the idle state.
            if (_spreading)
            {
                _spreading = false;
                events.Add(HandGestureEvent.SpreadEnd);
            }

            if (_pinching)
            {
                _pinching = false;
                events.Add(HandGestureEvent.PinchEnd);
            }

            _fistSince = double.NaN;
            _fistFired = false;
            _secondPinching = false;
            _chirality = 0;
            _x.Reset();
            _y.Reset();
            // Filters are reset so the next sighting starts from its raw position instead of
            // sliding in from where the hand was lost.
            _state = HandGestureState.None with { Events = events, Seconds = frame.Seconds };
            return _state;
        }

        _lastSeen = frame.Seconds;

        // Once a grip has claimed a hand, keep that identity as long as it
        // remains visible, even when a second hand pushes it down the order.
        if (_chirality != 0)
        {
            // Only a hand with the same chirality keeps the grip. If none is visible, the
            // top-ranked hand takes over and its chirality is recorded.
            var held = hands.FindIndex(h => h.Chirality == _chirality);
            if (held > 0)
            {
                (hands[held], hands[0]) = (hands[0], hands[held]);
            }
        }

        var hand = hands[0];
        _chirality = hand.Chirality;

        var (anchorX, anchorY) = Anchor(hand);

        // Mirror and invert the anchor, then stretch the central region of
        // the frame onto zero to one.
        var x = _x.Filter(Math.Clamp((1 - anchorX - Margin) / 0.7, 0, 1), frame.Seconds);
        var y = _y.Filter(Math.Clamp((1 - anchorY - Margin) / 0.7, 0, 1), frame.Seconds);

        var pinching = Pinch(hand, _pinching);
        if (pinching != _pinching)
        {
            events.Add(pinching ? HandGestureEvent.PinchStart : HandGestureEvent.PinchEnd);
        }
        _pinching = pinching;

        // Track the second hand with its own hysteresis, independently of
        // whether the first hand composes with it into a spread.
        _secondPinching = hands.Count > 1 && Pinch(hands[1], _secondPinching);

        var twoHands = pinching && _secondPinching;
        var spread = 0.0;
        if (twoHands)
        {
            var (otherX, otherY) = Anchor(hands[1]);
            var dx = anchorX - otherX;
            var dy = anchorY - otherY;
            // Spread is measured on raw, unfiltered anchors in camera units, and it is zero
            // whenever two hands are not both pinching.
            spread = Math.Sqrt(dx * dx + dy * dy);
        }

        if (twoHands != _spreading)
        {
            events.Add(twoHands ? HandGestureEvent.SpreadStart : HandGestureEvent.SpreadEnd);
        }
        _spreading = twoHands;

        // A fist is a sustained, context-free gesture: every finger curled.
        if (!pinching && IsFist(hand))
        {
            if (double.IsNaN(_fistSince))
            {
                _fistSince = frame.Seconds;
            }

            if (!_fistFired && frame.Seconds - _fistSince >= FistSeconds)
            {
                _fistFired = true;
                events.Add(HandGestureEvent.Fist);
            }
        }
        else
        {
            _fistSince = double.NaN;
            _fistFired = false;
        }

        _state = new HandGestureState(true, x, y, pinching, twoHands, spread, events)
        {
            Seconds = frame.Seconds,
            Hands = hands,
        };
        return _state;
    }

    /// <summary>
    /// Only joints 0, 5 and 9 are required, and arrays shorter than 21 are rejected before any
    /// joint is indexed.
    /// </summary>
    private static bool Usable(HandPose h) =>
        h.Confidence.Length >= 21 &&
        new[] { 0, 5, 9 }
            .All(j => h.Confidence[j] >= MinConfidence);

    /// <summary>
    /// Planar distance between two joints.
    /// </summary>
    private static double Distance(HandPose h, int a, int b) =>
        Math.Sqrt((h.X[a] - h.X[b]) * (h.X[a] - h.X[b]) + (h.Y[a] - h.Y[b]) * (h.Y[a] - h.Y[b]));

    /// <summary>
    /// Palm control point: the midpoint of joints 5 and 2, or joint 5 alone
    /// when joint 2 is not confident.
    /// </summary>
    public static (double X, double Y) Anchor(HandPose h)
    {
        // Joint 5 must be confident, because Usable has already checked it. Joint 2 is optional.
        return h.Confidence[2] >= MinConfidence
            ? ((h.X[5] + h.X[2]) / 2,
               (h.Y[5] + h.Y[2]) / 2)
            : (h.X[5], h.Y[5]);
    }

    /// <summary>
    /// Thumb-index tip distance divided by the wrist to middle base length.
    /// </summary>
    public static double PinchRatio(HandPose h)
    {
        return Distance(h, 4, 8) /
               // A collapsed hand remains pinchable rather than dividing by zero.
               Math.Max(1e-4, Distance(h, 0, 9));
    }

    /// <summary>Reversible pinch with hysteresis against landmark jitter.</summary>
    public static bool Pinch(HandPose h, bool before)
    {
        // A weak fingertip keeps the previous decision, so a brief occlusion neither starts nor
        // ends a pinch.
        if (h.Confidence[4] < TipConfidence ||
            h.Confidence[8] < TipConfidence)
        {
            return before;
        }

        // A pinch starts below a ratio of 0.38 and holds until the ratio reaches 0.60. A ratio
        // between these values keeps the current state.
        return before ? PinchRatio(h) < PinchOff : PinchRatio(h) < PinchOn;
    }

    /// <summary>A fist curls the four fingertips inward at once.</summary>
    public static bool IsFist(HandPose h) =>
        new[] { (8, 5), (12, 9), (16, 13), (20, 17) }
            .All(f => h.Confidence[f.Item1] >= MinConfidence && Distance(h, f.Item1, 0) < Distance(h, f.Item2, 0) * 1.10);
}
