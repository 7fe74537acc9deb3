using System.Collections.Generic;
using System.Linq;

namespace AlsaFen.Core.Model;

public static partial class MidiClipMessages
{
    /// <summary>
    /// Clip messages up to its length, moved to the clip start, with sustain,
    /// pitch bend and channel pressure reset at the clip end on every used
    /// channel.
    /// </summary>
    public static IEnumerable<MidiClipMessage> Audible(MidiClipModel clip)
    {
        // A disabled clip yields no messages at all, not even the end-of-clip resets.
        if (!clip.Enabled) yield break; // A disabled clip plays nothing.
        // Messages on the clip length itself are included, because the comparison is <=.
        var messages = clip.Messages.Where(m => m.Beat <= clip.Length).ToArray();
        foreach (var message in messages)
        {
            yield return message with { Beat = clip.Start + message.Beat };
        }
        // Resets go only to channels the clip uses, with sustain off, bend at centre (LSB 0, MSB
        // 64 = 8192) and pressure at 0, so no note keeps hanging or stays bent after clip.End.
        foreach (var channel in messages.Select(m => m.Channel).Distinct())
        {
            yield return new MidiClipMessage(clip.End, 0xB0 | channel, 0x40, 0);
            yield return new MidiClipMessage(clip.End, 0xE0 | channel, 0, 64);
            yield return new MidiClipMessage(clip.End, 0xD0 | channel, 0, 0);
        }
    }
}
