/*
 * Presents one send from a track to a return. Its letter, return name and level change only when
 * Update pushes them in, while level edits and drag gestures are forwarded to the owning track.
 */
using System;
using AlsaFen.App.Infrastructure;

namespace AlsaFen.App.ViewModels;

/// <summary>One live SEND channel on a track's CHANNEL editor.</summary>
public sealed class SendViewModel : ObservableObject
{
    private TrackViewModel track;

    public SendViewModel(TrackViewModel track, ulong returnId)
    {
        this.track = track;
        _letter = "";
        _returnName = "";
        // Placeholder values until the first Update; the level starts at -70 dB.
        _db = -70;
        ReturnId = returnId;
    }

    public ulong ReturnId { get; }
    public ulong TrackId => track.Id;

    private string _letter;
    public string Letter
    {
        get => _letter;
        private set => Set(ref _letter, value);
    }

    private string _returnName;
    public string ReturnName
    {
        get => _returnName;
        private set => Set(ref _returnName, value);
    }

    private double _db;
    public double Db
    {
        get => _db;
        private set => Set(ref _db, value);
    }

    /// <summary>Refreshes the send's letter, return name and level.</summary>
    internal void Update(string letter, string returnName, double db)
    {
        // All three values are replaced together on each call, and this is the only place they
        // change.
        Letter = letter;
        ReturnName = returnName;
        Db = db;
    }

    /// <summary>
    /// Db is not changed here; the new level shows only once Update is called with it, and
    /// BeginGesture likewise labels the gesture with whatever Letter holds at call time.
    /// </summary>
    public void SetDb(double db) => track.SetSend(ReturnId, db);

    /// <summary>Framed automation gesture for dragging this send.</summary>
    public IDisposable BeginGesture() => track.BeginGesture($"Set Send {Letter}");
}
