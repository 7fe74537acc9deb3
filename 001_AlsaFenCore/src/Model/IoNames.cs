using System.Globalization;

namespace AlsaFen.Core.Model;

/// Pair-first port sets (ls 1181): a stereo pair is its own slot with
/// one name and one enabled flag, not two independent channels.
public static class IoNames {
    public const int MaxName = 40;

    public static Persistence.IoPair Pair(Persistence.AudioIoConfig? config, bool input, int pair)
        => (input ? config?.Inputs : config?.Outputs) is { } pairs && pair >= 0
        && pair < pairs.Count ? pairs[pair] : new();

    /// Backend index → pair and half. Plain, never cached.
    public static bool IsEnabled(Persistence.AudioIoConfig? config, bool input, int first, int channels)
    {
        // A negative first index means no audio channel, so the source is always on.
        if (first < 0) return true;                  // synthetic (MIDI) source
        var pair = Pair(config, input, first / 2);
        // Stereo needs an even first channel; an odd channel with 2 channels reads as off. Mono
        // channels use half A on even and half B on odd.
        return channels == 2 ? first % 2 == 0 && pair.Stereo
            : first % 2 == 0 ? pair.MonoA : pair.MonoB;
    }

    public static string Name(Persistence.AudioIoConfig? config, bool input, int first, int channels)
    {
        var pair = Pair(config, input, first / 2);
        return (channels == 2 ? pair.StereoName : first % 2 == 0 ? pair.NameA : pair.NameB).Trim();
    }

    public static string Label(Persistence.AudioIoConfig? config, bool input, int first, int channels)
    {
        // Numbers are shown 1-based: stereo pair first=2 shows "3/4".
        string number = channels == 2 ? $"{first + 1}/{first + 2}" : $"{first + 1}";
        string named = Name(config, input, first, channels);
        // With no user name, the label becomes "In 3" or "Out 3/4".
        return (named.Length > 0 ? $"{number} {named}" : $"{(input ? "In" : "Out")} {number}");
    }

    /// Device/MIDI-port list labels (ls 1199): the backend's own name unless
    /// the user named the port this session.
    public static string PortLabel(
        IReadOnlyDictionary<string, Persistence.MidiPortNames>? names,
        string portId, string fallback)
        => names is not null && names.TryGetValue(portId, out var port)
           && port.Alias.Trim().Length > 0 ? port.Alias.Trim() : fallback;

    /// A channel's list label (ls 1224): its number, and its name when the
    /// session names it.
    public static string ChannelLabel(
        IReadOnlyDictionary<string, Persistence.MidiPortNames>? names, string portId, int channel)
    {
        string number = (channel + 1).ToString(CultureInfo.InvariantCulture);
        // A channel index the port has no entry for, or a blank name, shows just the number.
        return names is not null && names.TryGetValue(portId, out var port)
            && channel >= 0 && channel < port.Channels.Count
            && port.Channels[channel].Trim() is { Length: > 0 } named
            ? $"{number} {named}" : number;
    }

    /// Clean a user-entered name (ls 1182): trim, cap at 40.
    public static string Clean(string name)
    {
        string trimmed = (name ?? "").Trim();
        // Names over 40 characters are cut, not rejected.
        return trimmed.Length <= MaxName ? trimmed : trimmed[..MaxName];
    }
}
