namespace AlsaFen.Core.Model;

/// <summary>An interface (sound card) laid out for CV: input and output counts, channel groups,
/// the full-scale voltage, and a note about setup that the channel list cannot express.</summary>
/// <param name="Id">Stable identifier, matched case-insensitively by <see cref="CvInterfacePresets.Find"/>.</param>
/// <param name="Name">Display name.</param>
/// <param name="FullScale">The voltage a full-scale signal reaches at the jacks.</param>
/// <param name="Inputs">Total input channels of the interface.</param>
/// <param name="Outputs">Total output channels.</param>
/// <param name="InputGroups">Channel ranges with labels and kinds (audio/CV), covering all inputs.</param>
/// <param name="OutputGroups">Same, for every output.</param>
/// <param name="Notes">Setup text: which channels carry CV, what to measure, which hardware settings matter.</param>
public sealed record CvInterfacePreset(string Id,
                                       string Name,
                                       float FullScale,
                                       int Inputs,
                                       int Outputs,
                                       IReadOnlyList<CvChannelGroup> InputGroups,
                                       IReadOnlyList<CvChannelGroup> OutputGroups,
                                       string Notes)
{
    /// <summary>Output channels, 1-based, that belong to CV groups.</summary>
    public IEnumerable<int> CvOutputs => OutputGroups.Where(g => g.Cv).SelectMany(g => Enumerable.Range(g.First + 1, g.Count));

    /// <summary>Same for inputs.</summary>
    public IEnumerable<int> CvInputs => InputGroups.Where(g => g.Cv).SelectMany(g => Enumerable.Range(g.First + 1, g.Count));

    /// <summary>Collapses <paramref name="groups"/> into stereo pairs (covering <paramref name="channels"/>,
    /// two at a time), for the pair persistence format. Stereo groups name their pair; mono groups
    /// name each channel of the pairs they touch.</summary>
    public static List<Persistence.IoPair> Pairs(IReadOnlyList<CvChannelGroup> groups, int channels)
    {
        // One pair per two channels, rounded up, so an odd channel count still gets a pair for its
        // last channel; 16 channels give 8 pairs, 15 give 8 as well.
        List<Persistence.IoPair> pairs = [.. Enumerable.Range(0, (channels + 1) / 2)
            .Select(_ => new Persistence.IoPair { Stereo = false, MonoA = false, MonoB = false })];
        // Groups are applied in order, so a later group touching the same pair overwrites names
        // and flags set by an earlier one; the built-in presets keep their groups disjoint.
        foreach (CvChannelGroup g in groups)
        {
            if (g.Stereo)
            {
                // A stereo group marks only the pair holding its first channel, so its first
                // channel must be even and it must span exactly one pair; an odd First would mark
                // the pair that also holds the channel before it.
                Persistence.IoPair pair = pairs[g.First / 2];
                pair.Stereo = true;
                // A stereo group takes only its first name; a group without names gets an empty
                // name.
                pair.StereoName = g.Names.FirstOrDefault() ?? "";
            }
            else
            {
                for (int i = 0; i < g.Count; i++)
                {
                    // Channels are 0-based here, while CvOutputs and CvInputs report them 1-based.
                    int channel = g.First + i;
                    // Every channel must lie below the channel count passed in; a group reaching
                    // past it indexes beyond the list and throws.
                    Persistence.IoPair pair = pairs[channel / 2];
                    // Names shorter than the group leave the remaining channels with empty names
                    // instead of failing.
                    string name = i < g.Names.Count ? g.Names[i] : "";
                    // Even channels are the A side of their pair, odd channels the B side: channel
                    // 9 is pair 4, side B.
                    if (channel % 2 == 0) { pair.MonoA = true; pair.NameA = name; }
                    else { pair.MonoB = true; pair.NameB = name; }
                }
            }
        }
        // Pairs that no group touches stay with all three flags false.
        return pairs;
    }
}

/// <summary>The built-in CV layouts: Expert Sleepers cards, and generic profiles for an interface
/// that is not in the list.</summary>
public static class CvInterfacePresets
{
    /// <summary>The presets, first match via <see cref="Find"/>.</summary>
    public static IReadOnlyList<CvInterfacePreset> All { get; } =
    [
        new(
            Id: "es9",
            Name: "Expert Sleepers ES-9",
            FullScale: 10f,
            Inputs: 16,
            Outputs: 16,
            InputGroups:
            [
                new CvChannelGroup(First: 0, Count: 14, Stereo: false, Cv: true, Numbered("ES-9 In", 14)),
                new CvChannelGroup(First: 14, Count: 2, Stereo: true, Cv: false, ["S/PDIF In"]),
            ],
            OutputGroups:
            [
                new CvChannelGroup(First: 0, Count: 2, Stereo: true, Cv: false, ["Main"]),
                new CvChannelGroup(First: 2, Count: 2, Stereo: true, Cv: false, ["Phones (mix of 1/2 + 3/4)"]),
                new CvChannelGroup(First: 4, Count: 2, Stereo: true, Cv: false, ["S/PDIF Out"]),
                new CvChannelGroup(First: 6, Count: 2, Stereo: true, Cv: false, ["ES-5 (reserved)"]),
                new CvChannelGroup(First: 8, Count: 8, Stereo: false, Cv: true, Numbered("ES-9 Out", 8)),
            ],
            Notes: "Outputs 9–16 are the eight DC-coupled 3.5 mm jacks (±10 V), inputs 1–14 the DC-coupled inputs "
                   + "(turn their DC blocking filters off in the ES-9 configuration tool for CV). 1/2 main and 3/4 headphones "
                   + "carry audio; 7/8 drive an ES-5 and are not for CV."),
        new(
            Id: "es8",
            Name: "Expert Sleepers ES-8",
            FullScale: 10f,
            Inputs: 12,
            Outputs: 16,
            InputGroups:
            [
                new CvChannelGroup(First: 0, Count: 4, Stereo: false, Cv: true, Numbered("ES-8 In", 4)),
                new CvChannelGroup(First: 4, Count: 8, Stereo: false, Cv: false, Numbered("ADAT In", 8)),
            ],
            OutputGroups:
            [
                new CvChannelGroup(First: 0, Count: 8, Stereo: false, Cv: true, Numbered("ES-8 Out", 8)),
                new CvChannelGroup(First: 8, Count: 8, Stereo: false, Cv: true, Numbered("ADAT Out", 8)),
            ],
            Notes: "Outputs 1–8 are the DC-coupled 3.5 mm jacks (±10 V); 9–16 go to the ADAT output "
                   + "(an ES-3 there gives eight more DC outputs at ±10 V). Inputs 1–4 are DC-coupled, 5–12 "
                   + "come from ADAT. Audio returns on the inputs as usual; an ES-5 or ES-6 on the expansion "
                   + "headers changes the layout as described in the ES-8 manual."),
        new(
            Id: "generic10",
            Name: "Generic DC-coupled (±10 V)",
            FullScale: 10f,
            Inputs: 8,
            Outputs: 8,
            InputGroups:
            [
                new CvChannelGroup(First: 0, Count: 2, Stereo: true, Cv: false, ["Inputs 1/2"]),
                new CvChannelGroup(First: 2, Count: 6, Stereo: false, Cv: true, Numbered("CV In", 6)),
            ],
            OutputGroups:
            [
                new CvChannelGroup(First: 0, Count: 2, Stereo: true, Cv: false, ["Main"]),
                new CvChannelGroup(First: 2, Count: 6, Stereo: false, Cv: true, Numbered("CV Out", 6)),
            ],
            Notes: "1/2 for audio, 3–8 for CV at ±10 V. Measure one output with a voltmeter at full scale and "
                   + "set CV full scale to the reading."),
        new(
            Id: "generic5",
            Name: "Generic DC-coupled line outputs (±5 V)",
            FullScale: 5f,
            Inputs: 8,
            Outputs: 8,
            InputGroups:
            [
                new CvChannelGroup(First: 0, Count: 2, Stereo: true, Cv: false, ["Inputs 1/2"]),
                new CvChannelGroup(First: 2, Count: 6, Stereo: false, Cv: true, Numbered("CV In", 6)),
            ],
            OutputGroups:
            [
                new CvChannelGroup(First: 0, Count: 2, Stereo: true, Cv: false, ["Main"]),
                new CvChannelGroup(First: 2, Count: 6, Stereo: false, Cv: true, Numbered("CV Out", 6)),
            ],
            Notes: "Studio interfaces with DC-coupled line outputs usually reach about ±5 V (unbalanced, with a "
                   + "floating-ring TRS-to-TS cable). Measure an output at full scale and set CV full scale to the "
                   + "reading; calibrate pitch outputs with CV Calibrator."),
    ];

    /// <summary>The matching preset, or null when the id is unknown.</summary>
    public static CvInterfacePreset? Find(string id)
        => All.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary><c>Prefix 1</c> .. <c>Prefix <paramref name="count"/></c>.</summary>
    private static IReadOnlyList<string> Numbered(string prefix, int count)
    {
        // The names are built eagerly and wrapped read-only, so each preset holds a fixed list
        // that callers cannot cast back and change.
        List<string> names = [];
        names.AddRange(Enumerable.Range(1, count).Select(k => $"{prefix} {k}"));
        return names.AsReadOnly();
    }
}
