using System.Collections.Immutable;

namespace AlsaFen.Core.Model;

/// <summary>Follow action applied when a launched clip reaches Time: one fixed
/// action, or two actions chosen by ChanceA/(1-ChanceA) at that moment.</summary>
public sealed record FollowActionModel(
    double Time,
    Engine.FollowKind A,
    Engine.FollowKind B = Engine.FollowKind.None,
    double ChanceA = 1.0,
    ulong? JumpA = null,
    ulong? JumpB = null);

/// <summary>A clip placed in a session scene with playback behavior.</summary>
public sealed record SessionClipModel(ClipModel Clip)
{
    /// <summary>
    /// Playback settings default to looping with no follow action, automation or sends.
    /// </summary>
    public LaunchMode Mode { get; init; }
    public double? Quantization { get; init; }
    public bool Loop { get; init; } = true;
    /// <summary>
    /// Null means the clip keeps playing with no follow action.
    /// </summary>
    public FollowActionModel? Follow { get; init; }
    public ImmutableList<AutomationLane> Automation { get; init; } = ImmutableList<AutomationLane>.Empty;
    /// <summary>
    /// Send levels in dB keyed by target id; absent keys mean no send override.
    /// </summary>
    public ImmutableDictionary<ulong, double> SendsDb { get; init; } = ImmutableDictionary<ulong, double>.Empty;
}
