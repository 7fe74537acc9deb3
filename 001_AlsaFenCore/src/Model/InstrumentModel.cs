using System.Collections.Immutable;

namespace AlsaFen.Core.Model;

/// <summary>An instrument. Sound comes from one of three places: the synth, a sample playing pad by pad, or a plugin.</summary>
public sealed record InstrumentModel(
    string Type,
    ImmutableDictionary<string, double> Params,
    string? SamplePath = null)
{
    /// <summary>The device type of a drum rack.</summary>
    public const string DrumRackType = "drumrack";

    /// <summary>How many pads a drum rack has.</summary>
    public const int Pads = 16;

    /// <summary>The note the first pad of a drum rack plays on.</summary>
    public const int FirstPadNote = 36;

    /// <summary>A default subtractive synth — what a track holds before anything else is chosen.</summary>
    public static InstrumentModel Synth { get; } = new("synth", ImmutableDictionary<string, double>.Empty);

    /// <summary>The user's name for this instance, or null to show <see cref="DeviceTypes"/>' name for its type.</summary>
    public string? Name { get; init; }

    /// <summary>The plugin's own state blob, opaque to the host.</summary>
    public byte[]? State { get; init; }

    /// <summary>True for the devices that wrap somebody else's instrument.</summary>
    public bool IsPlugin => DeviceTypes.IsPlugin(Type);

    /// <summary>Where this instrument's side input comes from — null means it takes no sidechain.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public SidechainModel? Sidechain { get; init; }

    /// <summary>True when the user has asked this instrument to render out of process. Only a plugin can: loading an
    /// instrument in a worker is how a buggy one stops being able to take the audio engine with it, which the built-in
    /// instruments don't need — see <see cref="CanIsolate"/>.</summary>
    public bool Isolated { get; init; }

    /// <summary>True when this instrument can be run out of process — only a plugin can.</summary>
    public bool CanIsolate => IsPlugin;

    /// <summary>True when this instrument actually runs out of process: the user asked for it, and it's a plugin.</summary>
    public bool RunsIsolated => Isolated && IsPlugin;

    /// <summary>What to call this instrument anywhere it's listed.</summary>
    public string DisplayName => Name ?? DeviceTypes.DefaultName(Type);

    /// <summary>The value of a numeric instrument parameter, or null when it doesn't have one — a sampler has no pulse
    /// width for the synth's encoder to turn, for one.</summary>
    public double? Param(string id) => Params.TryGetValue(id, out var value) ? value : null;

    /// <summary>The sample each populated pad plays, keyed by pad.</summary>
    public ImmutableDictionary<int, string> PadSamples { get; init; } = ImmutableDictionary<int, string>.Empty;

    /// <summary>The sample for a pad, or null.</summary>
    public string? PadSample(int pad) => PadSamples.TryGetValue(pad, out var sample) ? sample : null;

    /// <summary>The name of the sound a note plays on this drum rack, or null: a drum-machine pad shows its own name,
    /// otherwise a sample pad shows its file name.</summary>
    public string? PadSoundName(int pitch)
    {
        // Pads map to consecutive notes from FirstPadNote, so with 16 pads note 36 is pad 0 and
        // note 51 is pad 15; any other note gives a pad outside 0..15.
        var pad = pitch - FirstPadNote;
        // The range check runs before any lookup, so a non-drum-rack instrument or an out-of-range
        // note never reaches the pad model or PadSamples.
        if (Type != DrumRackType || pad < 0 || pad >= Pads) return null;
        // A drum-machine pad's own name wins over any sample assigned to the same pad.
        if (DrumSynthLayout.PadModel(Param, pad) is { } model) return model.Name;
        // Only the file name is shown, so a sample at a full path such as a kick.wav file in some
        // folder displays as "kick".
        return PadSample(pad) is { } path ? System.IO.Path.GetFileNameWithoutExtension(path) : null;
    }

    /// <summary>The <see cref="Params"/> ids a drum-rack pad carries: ten per-pad params, then the drum machine's
    /// own under their prefix.</summary>
    public static readonly string[] PadParamNames = new List<string>
    {
        "vol", "pan", "tune",
        "start", "decay", "choke",
        "mode", "reverse", "mute", "solo",
    }.Concat(DrumSynthLayout.ParamIds.Select(id => "sy_" + id)).ToArray();
}
