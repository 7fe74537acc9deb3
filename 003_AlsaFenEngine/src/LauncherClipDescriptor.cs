/*
 * Immutable launcher clip settings plus a launcher state snapshot; every clip field after Length
 * and Loop is optional and defaults to null.
 */
using System.Collections.Generic;

namespace AlsaFen.Engine;

public sealed record LauncherClipDescriptor(
    double Length,
    bool Loop,
    IReadOnlyList<NoteEvent>? Notes = null,
    AudioClipDescriptor? Audio = null,
    FollowActionDescriptor? Follow = null,
    IReadOnlyDictionary<ulong, float>? Sends = null,
    IReadOnlyList<AutomationLaneDescriptor>? Automation = null,
    IReadOnlyList<TimedMidiMessage>? Messages = null,
    IReadOnlyList<NoteExpressionPoint>? Expression = null);

/// <summary>
/// Being a record struct, two states with equal field values compare equal.
/// </summary>
public readonly record struct LauncherState(
    int Playing,
    int Queued,
    double Position,
    bool Overriding);
