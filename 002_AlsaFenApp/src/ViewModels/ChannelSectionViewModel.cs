/*
 * Mirrors one channel device's bypass flag and parameters, and passes user edits to the owner as
 * channel commands. The constructor builds one ParamViewModel per parameter the session reports
 * for this track and device. Update later copies a DeviceModel's values into those view models.
 * Edits, bypass toggles and resets change no local state: each goes through the owner's Execute
 * with the track id and section. Bypass is set only in Update.
 */
using System.Text.Json.Nodes;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.App.ViewModels;

/// <summary>The mixer/inspector channel rack of one <c>pre</c> MFX slot or the
/// output strip. Its parameter bindings go straight through <c>channel.*</c> commands.</summary>
public sealed class ChannelSectionViewModel : ObservableObject, IParamOwner
{
    private readonly MainViewModel _owner;
    private bool _bypass;

    public ChannelSectionViewModel(MainViewModel owner, ulong trackId, ulong deviceId)
    {
        _owner = owner;
        TrackId = trackId;
        DeviceId = deviceId;
        foreach (var info in owner.Session.DeviceParameters(trackId, deviceId))
            Parameters[info.Id] = new ParamViewModel(this, info);
    }

    public ulong TrackId { get; }

    public ulong DeviceId { get; }

    /// <summary>Document section of the device: <c>pre</c> (a slot of the pre-MFX
    /// chain) or <c>strip</c> (the output strip).</summary>
    public string Section => DeviceId != ulong.MaxValue - 1 ? "strip" : "pre";

    public Dictionary<string, ParamViewModel> Parameters { get; } = new();

    (ulong, ulong)? IParamOwner.ParamDevice => (TrackId, DeviceId);

    public ParamViewModel this[string id] => Parameters[id];

    public bool Bypass
    {
        get => _bypass;
        private set => Set(ref _bypass, value);
    }

    internal void Update(DeviceModel device)
    {
        Bypass = device.Bypass;
        // A parameter the device holds no value for is set to its declared default rather than
        // keeping its previous value.
        foreach (var p in Parameters.Values)
            p.Value = device.Param(p.Info.Id) is { } v
                ? v
                : p.Info.DefaultValue;
    }

    public void SetParam(string paramId, double value) =>
        _owner.Execute("channel.setParam", new JsonObject
        {
            ["trackId"] = TrackId,
            ["section"] = Section,
            ["param"] = paramId,
            ["value"] = value
        });

    public IDisposable BeginGesture(string label) => _owner.BeginGesture(label);

    /// <summary>
    /// Sends the negation of the bypass value last copied in by Update.
    /// </summary>
    public void ToggleBypass() =>
        _owner.Execute("channel.setBypass", new JsonObject
        {
            ["trackId"] = TrackId,
            ["section"] = Section,
            ["bypass"] = !Bypass
        });

    public void Reset() =>
        _owner.Execute("channel.reset", new JsonObject
        {
            ["trackId"] = TrackId,
            ["section"] = Section
        });
}
