using System;
using System.Collections.Generic;
using System.Linq;

namespace AlsaFen.Core.Model;

/// <summary>
/// Operations on MIDI clip messages: validate and sort, slice a half-open
/// range rebased to 0, and derive the state in force before a beat.
/// </summary>
public static partial class MidiClipMessages
{
    /// <summary>
    /// Upper bound on the number of messages that Normalize accepts.
    /// </summary>
    public const int MaxCount = 32768;

    /// <summary>
    /// Throws if any message is null or invalid, or if there are more than MaxCount messages;
    /// otherwise returns them sorted by beat, and an empty input gives an empty list.
    /// </summary>
    public static System.Collections.Immutable.ImmutableList<MidiClipMessage> Normalize(
        IEnumerable<MidiClipMessage> messages)
    {
        // The input is materialised once, so a lazy sequence is enumerated only one time for both
        // the check and the sort.
        var source = System.Collections.Immutable.ImmutableList.ToImmutableList(messages);
        if (source.Count > MaxCount
            || source.Any(m => m is null || !MidiClipMessage.Valid(m)))
        {
            throw new ArgumentException(
                "Invalid MIDI channel messages (A0..EF, bytes0..127, finite nonnegative beats).");
        }

        // Stable sort keeps the relative order of equal beats.
        return System.Collections.Immutable.ImmutableList.ToImmutableList(
            source.OrderBy(m => m.Beat));
    }

    /// <summary>
    /// Slice [from, to), rebased to 0, preceded at beat 0 by the state in
    /// force at from.
    /// </summary>
    public static System.Collections.Immutable.ImmutableList<MidiClipMessage> Slice(
        System.Collections.Immutable.ImmutableList<MidiClipMessage> messages, double from,
        double to) =>
        System.Collections.Immutable.ImmutableList.ToImmutableList(
            StateBefore(messages, from).Select(m => m with { Beat = 0 })
                .Concat(messages.Where(m => m.Beat >= from && m.Beat < to)
                    .Select(m => m with { Beat = m.Beat - from })));

    /// <summary>
    /// State in force before a beat, in original order: the last message of
    /// each lane, plus every parameter-number controller. CC120 and CC122-127
    /// carry no state, and on a channel with a reset-all-controllers (CC121)
    /// the earlier lane messages other than Program Change are dropped.
    /// </summary>
    public static IEnumerable<MidiClipMessage> StateBefore(
        IEnumerable<MidiClipMessage> messages, double beat)
    {
        // The order index is taken after filtering, so it matches the relative order of the
        // earlier messages and is used later to restore that order.
        var indexed = messages.Where(m => m.Beat < beat)
            .Select((m, i) => (Message: m, Order: i))
            .ToArray();
        // Only the last CC121 on each channel counts; lane messages on that channel from before it
        // are treated as cleared.
        var resets = indexed.Where(e =>
                (e.Message.Status & 0xF0) == 0xB0 && e.Message.Data1 == 121)
            .GroupBy(e => e.Message.Channel)
            .ToDictionary(g => g.Key, g => g.Last().Order);
        // CC120 and CC122-127 are left out because they are momentary commands rather than lasting
        // state; CC121 is kept so the reset itself is replayed.
        var states = indexed.Where(e =>
                (e.Message.Status & 0xF0) != 0xB0 || e.Message.Data1 < 120
                || e.Message.Data1 == 121)
            .Where(e => e.Message.IsParameterController
                || (e.Message.Status & 0xF0) == 0xC0
                || !resets.TryGetValue(e.Message.Channel, out var r) || e.Order >= r)
            .ToArray();
        // Parameter-number controllers are all kept in order, because RPN/NRPN select and
        // data-entry only make sense as a sequence; other lanes keep only their last message.
        return states.Where(e => !e.Message.IsParameterController)
            .GroupBy(e => MidiClipMessage.Key(e.Message))
            .Select(g => g.Last()).Concat(
                states.Where(e => e.Message.IsParameterController))
            .OrderBy(e => e.Order).Select(e => e.Message);
    }

}
