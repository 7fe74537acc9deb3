using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace AlsaFen.Core.Model;

/// <summary>
/// Typed target for one midi-map row: an automatable parameter
/// (<see cref="Volume"/>, <see cref="Pan"/>, a send or a device parameter),
/// one Track's mute/solo/arm state (<see cref="Mute"/>/<see cref="Solo"/>/
/// <see cref="Arm"/>), one client-transport button (<see cref="Play"/> /
/// <see cref="Record"/> / <see cref="Metronome"/> / <see cref="Loop"/>),
/// the tempo (<see cref="Tempo"/>), or a device action
/// (<see cref="Action"/>). Its text form is given by <see cref="ToString"/>
/// and read back by <see cref="TryParse"/>.
/// </summary>
public sealed record MidiMapTarget(
    MidiMapKind Kind,
    AutomationTarget? Param = null)
{
    /// <summary>The Volume parameter target.</summary>
    public static readonly MidiMapTarget Volume = new(
        MidiMapKind.Param, AutomationTarget.Volume);
    /// <summary>The Pan parameter target.</summary>
    public static readonly MidiMapTarget Pan = new(
        MidiMapKind.Param, AutomationTarget.Pan);
    /// <summary>Canonical Track mute state, Target "mute".</summary>
    public static readonly MidiMapTarget Mute = new(
        MidiMapKind.Mute, Param: null);
    /// <summary>Canonical Track solo state, Target "solo".</summary>
    public static readonly MidiMapTarget Solo = new(
        MidiMapKind.Solo, Param: null);
    /// <summary>Canonical Track arm/record-enable state, Target "arm".</summary>
    public static readonly MidiMapTarget Arm = new(
        MidiMapKind.Arm, Param: null);
    /// <summary>Canonical client tempo rotary, Target "tempo".</summary>
    public static readonly MidiMapTarget Tempo = new(
        MidiMapKind.Tempo, Param: null);
    /// <summary>Client-local play command, Target "play".</summary>
    public static readonly MidiMapTarget Play = new(
        MidiMapKind.Play, Param: null);
    /// <summary>Client-local record command, Target "record".</summary>
    public static readonly MidiMapTarget Record = new(
        MidiMapKind.Record, Param: null);
    /// <summary>Client-local metronome command, Target "metronome".</summary>
    public static readonly MidiMapTarget Metronome = new(
        MidiMapKind.Metronome, Param: null);
    /// <summary>Client-local loop command, Target "loop".</summary>
    public static readonly MidiMapTarget Loop = new(
        MidiMapKind.Loop, Param: null);

    /// <summary>Send target for a return.</summary>
    public static MidiMapTarget Send(ulong returnId) =>
        new(MidiMapKind.Param, AutomationTarget.Send(returnId));
    /// <summary>Device-parameter target.</summary>
    public static MidiMapTarget Device(ulong deviceId, string paramId) =>
        new(MidiMapKind.Param, AutomationTarget.Device(deviceId, paramId));
    /// <summary>Device action target.</summary>
    public static MidiMapTarget Action(ulong deviceId, string action) =>
        new(MidiMapKind.DeviceAction, AutomationTarget.Device(deviceId, action));

    /// <summary>True for the client-global targets: tempo and the transport buttons.</summary>
    public bool IsGlobal => Kind is MidiMapKind.Tempo or MidiMapKind.Play
        or MidiMapKind.Record or MidiMapKind.Metronome or MidiMapKind.Loop;

    /// <summary>
    /// Target text: the parameter's own text, action:&lt;id&gt;:&lt;action&gt;
    /// for a device action, or the lower-case kind name otherwise.
    /// </summary>
    public override string ToString() => Kind switch
    {
        MidiMapKind.Param => Param?.ToString() ?? "",
        // action:<id>:<action>, unescaped.
        MidiMapKind.DeviceAction =>
            "action:" + (Param is { } a ? a.Id.ToString(
                CultureInfo.InvariantCulture) : null) + ":" + Param?.Param,
        _ => Kind.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// The inverse of <see cref="ToString"/>: the words
    /// mute/solo/arm/tempo/play/record/metronome/loop,
    /// action:&lt;id&gt;:&lt;action&gt;, or a parameter target; null for
    /// any other text.
    /// </summary>
    public static MidiMapTarget? TryParse(string? text) => text switch
    {
        "mute" => Mute,
        "solo" => Solo,
        "arm" => Arm,
        "tempo" => Tempo,
        "play" => Play,
        "record" => Record,
        "metronome" => Metronome,
        "loop" => Loop,
        _ when text is not null && text.StartsWith("action:", StringComparison.Ordinal)
            => ParseAction(text),
        _ => AutomationTarget.TryParse(text) is { } p
            ? new MidiMapTarget(MidiMapKind.Param, p)
            : null,
    };

    /// <summary>
    /// The input must have exactly three colon-separated parts, so an action name that contains ':'
    /// cannot be read back even though ToString writes it unescaped.
    /// </summary>
    private static MidiMapTarget? ParseAction(string text)
    {
        var parts = text.Split(':');
        // NumberStyles.None accepts digits only, with no sign, whitespace or separators; a value
        // that overflows ulong fails.
        if (parts.Length != 3 || !ulong.TryParse(parts[1],
                NumberStyles.None, CultureInfo.InvariantCulture, out var trackId)
            || parts[2].Length == 0) return null;
        // The parsed number is passed as the device id of the Action.
        return Action(trackId, parts[2]);
    }
}
