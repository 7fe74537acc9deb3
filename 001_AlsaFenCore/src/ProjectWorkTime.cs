using System.Globalization;
using AlsaFen.Core.Persistence;

namespace AlsaFen.Core;

/// <summary>
/// The project's work clock: time counts while the user is at it — the transport plays or
/// records, or there was input within <see cref="IdleTimeout"/> — and stops while the project
/// sits idle. It keeps the total over the project's life and the seconds of the current day;
/// <see cref="Snapshot"/> and <see cref="Load"/> carry both through the project file.
/// </summary>
public sealed class ProjectWorkTime
{
    /// <summary>How long after the last input the clock keeps running.</summary>
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(3);

    /// <summary>A single tick longer than this (a suspended machine, a stalled UI) counts only this much.</summary>
    private static readonly TimeSpan MaxStep = TimeSpan.FromSeconds(5);

    private readonly object _gate = new();
    private readonly Func<DateTime> _now;
    private double _total, _day;
    private string _dayKey;
    private DateTime? _lastTick;
    private DateTime? _lastActivity;
    private bool _playing;

    public ProjectWorkTime() : this(() => DateTime.Now) { }

    internal ProjectWorkTime(Func<DateTime> now)
    {
        _now = now;
        _dayKey = DayKey(now());
    }

    /// <summary>All seconds worked on the project.</summary>
    public double TotalSeconds { get { lock (_gate) return _total; } }

    /// <summary>Seconds worked today (local date); 0 when the last work was on another day.</summary>
    public double TodaySeconds
    {
        get
        {
            lock (_gate) return _dayKey == DayKey(_now()) ? _day : 0;
        }
    }

    /// <summary>Whether the clock runs right now.</summary>
    public bool Active
    {
        get { lock (_gate) return IsActive(_now()); }
    }

    /// <summary>Marks user input: the clock runs for <see cref="IdleTimeout"/> from now.</summary>
    public void NoteActivity()
    {
        lock (_gate) _lastActivity = _now();
    }

    /// <summary>
    /// Advances the clock by the time since the previous tick when it was active; called
    /// regularly from the UI timer with whether the transport plays or records.
    /// </summary>
    public void Tick(bool playing)
    {
        lock (_gate)
        {
            var now = _now();
            if (_lastTick is { } last && IsActive(now))
            {
                var step = now - last;
                if (step > MaxStep) step = MaxStep;
                if (step > TimeSpan.Zero) Add(now, step.TotalSeconds);
            }
            _playing = playing;
            _lastTick = now;
        }
    }

    /// <summary>The clock as it goes into a save.</summary>
    public WorkTimeRecord Snapshot()
    {
        lock (_gate)
        {
            RollDay(_now());
            return new WorkTimeRecord(_total, _dayKey, _day);
        }
    }

    /// <summary>Starts from a saved clock (null: a project never timed), with no activity yet.</summary>
    public void Load(WorkTimeRecord? record)
    {
        lock (_gate)
        {
            _total = record is { } r && double.IsFinite(r.TotalSeconds) ? Math.Max(0, r.TotalSeconds) : 0;
            _dayKey = record?.Day is { Length: > 0 } day ? day : DayKey(_now());
            _day = record is { } d && double.IsFinite(d.DaySeconds) ? Math.Clamp(d.DaySeconds, 0, _total) : 0;
            _lastTick = null;
            _lastActivity = null;
            _playing = false;
            RollDay(_now());
        }
    }

    /// <summary>Seconds as hours and minutes: "0:00", "1:05", "27:40".</summary>
    public static string Format(double seconds)
    {
        if (!double.IsFinite(seconds) || seconds < 0) seconds = 0;
        long minutes = (long)Math.Floor(seconds / 60);
        return string.Create(CultureInfo.InvariantCulture, $"{minutes / 60}:{minutes % 60:00}");
    }

    private bool IsActive(DateTime now) =>
        _playing || _lastActivity is { } at && now - at <= IdleTimeout && now >= at;

    private void Add(DateTime now, double seconds)
    {
        RollDay(now);
        _total += seconds;
        _day += seconds;
    }

    private void RollDay(DateTime now)
    {
        var key = DayKey(now);
        if (key == _dayKey) return;
        _dayKey = key;
        _day = 0;
    }

    private static string DayKey(DateTime time) => time.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
