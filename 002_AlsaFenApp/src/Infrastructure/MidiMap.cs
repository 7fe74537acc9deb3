using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Infrastructure;

/// <summary>A device action button's target for MIDI mapping (its DataContext).</summary>
public sealed record DeviceActionRef(ulong TrackId, ulong DeviceId, string Action);

/// <summary>
/// A modular patch knob's target for MIDI mapping (its DataContext): the device parameter it is
/// exposed as, or <see cref="Expose"/> to expose it first.
/// </summary>
public sealed record ModularKnobRef(ulong TrackId, ulong DeviceId, int Module, string Param, string? ParamId, Func<string> Expose);

/// <summary>
/// Marks the controls MIDI Map Mode can map (attached <c>MidiMap.Control</c>: volume, pan, mute,
/// solo, arm, send, param, action or modular) and resolves a marked control to the track and
/// target a mapping is learnt for.
/// </summary>
public static class MidiMap
{
    public static readonly AttachedProperty<string?> ControlProperty =
        AvaloniaProperty.RegisterAttached<Control, string?>("Control", typeof(MidiMap));

    public static string? GetControl(Control control) => control.GetValue(ControlProperty);
    public static void SetControl(Control control, string? value) => control.SetValue(ControlProperty, value);

    /// <summary>The marked control at or above <paramref name="source"/>, if any.</summary>
    public static Control? FindMappable(Visual? source)
    {
        for (var v = source; v is not null; v = v.GetVisualParent())
            if (v is Control c && GetControl(c) is { Length: > 0 }) return c;
        return null;
    }

    /// <summary>The track and target a marked control maps, or null when its context does not name one.</summary>
    public static (ulong TrackId, MidiMapTarget Target)? TargetOf(Control control)
    {
        return (GetControl(control), control.DataContext) switch
        {
            ("volume", TrackViewModel t) => (t.Id, MidiMapTarget.Volume),
            ("pan", TrackViewModel t) => (t.Id, MidiMapTarget.Pan),
            ("mute", TrackViewModel t) => (t.Id, MidiMapTarget.Mute),
            ("solo", TrackViewModel t) => (t.Id, MidiMapTarget.Solo),
            ("arm", TrackViewModel t) => (t.Id, MidiMapTarget.Arm),
            ("send", SendViewModel s) => (s.TrackId, MidiMapTarget.Send(s.ReturnId)),
            ("param", ParamViewModel p) when p.Owner.ParamDevice is var (track, device) => (track, MidiMapTarget.Device(device, p.Info.Id)),
            ("action", DeviceActionRef a) => (a.TrackId, MidiMapTarget.Action(a.DeviceId, a.Action)),
            ("modular", ModularKnobRef k) => (k.TrackId, MidiMapTarget.Device(k.DeviceId, k.ParamId ?? k.Expose())),
            _ => null,
        };
    }

    /// <summary>Picks a marked control for learning: the next controller move maps to it.</summary>
    public static void Select(Control control, MainViewModel vm)
    {
        if (TargetOf(control) is var (trackId, target)) vm.StartMidiLearn(trackId, target);
    }
}
