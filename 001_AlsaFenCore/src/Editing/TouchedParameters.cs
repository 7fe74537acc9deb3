using AlsaFen.Core.Model;

namespace AlsaFen.Core.Editing;

/// <summary>The parameters the producer has been adjusting, in the order they were touched. Bounded so a long session cannot grow it without limit.</summary>
public sealed class TouchedParameters
{
    public const int Capacity = 12;

    private readonly List<(ulong TrackId, AutomationTarget Target)> _items = new();
    private readonly Dictionary<ulong, AutomationTarget> _sinceMark = new();

    /// <summary>Most-recent first.</summary>
    public IReadOnlyList<(ulong TrackId, AutomationTarget Target)> Items => _items;

    public void Note(ulong trackId, AutomationTarget target)
    {
        // Removing first means touching an existing entry moves it to the front instead of
        // duplicating it.
        _items.Remove((trackId, target));
        _items.Insert(0, (trackId, target));
        // Only one item is added per call, so dropping the oldest keeps the count at Capacity.
        if (_items.Count > Capacity) _items.RemoveAt(_items.Count - 1);
        // The mark keeps only the latest target per track and is unbounded by Capacity.
        _sinceMark[trackId] = target;
    }

    /// <summary>Targets touched since the last call, one per track, most recent value. Used to infer automation on generate.</summary>
    public IReadOnlyDictionary<ulong, AutomationTarget> TakeSinceMark()
    {
        // Copies before clearing so the caller's result is unaffected by later Note calls.
        var taken = new Dictionary<ulong, AutomationTarget>(_sinceMark);
        _sinceMark.Clear();
        return taken;
    }

    public void Clear()
    {
        _items.Clear();
        _sinceMark.Clear();
    }
}
