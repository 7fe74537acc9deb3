using System.Collections.Immutable;
using AlsaFen.Core.Editing;
using AlsaFen.Core.Model;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AlsaFen.Engine;

namespace AlsaFen.Core;

/// <summary>The editable DAW state: a project and the engine that plays it.</summary>
public sealed partial class DawSession : IDisposable
{
    // ------------------------- Slice & Shuffle -------------------------

    /// <summary>The boundaries a slice pass would cut at, in beats, ascending and
    /// strictly inside the clip — without cutting, so the caller can show them
    /// first. Grid, Bars and Equal are computed off the clip and Grid and Bars are
    /// empty when it is shorter than one of their slices; Transients are detected in
    /// the clip's audio. These are the points <see cref="SliceAndShuffle(ulong, ulong, SliceShuffleOptions)"/>
    /// cuts at.</summary>
    public IReadOnlyList<double> SlicePoints(ulong trackId, ulong clipId, SliceShuffleOptions options)
    {
        var clip = RequireClip(trackId, clipId);
        if (clip is not AudioClipModel audio)
            throw new ArgumentException("Slice & Shuffle needs an audio clip.");
        options = options.Validated();
        // A boundary this close to an edge or to the previous boundary would
        // leave a sliver-thin slice.
        const double minSliceBeats = 0.0625; // one 64th note

        IEnumerable<double> candidates;
        switch (options.Mode)
        {
            case SliceMode.Grid:
            case SliceMode.Bars:
                var step = options.Mode == SliceMode.Bars
                    ? options.Bars * Project.TimeSignature.BeatsPerBar
                    : options.GridBeats;
                if (!double.IsFinite(step) || step < 1.0 / 64.0)
                    throw new ArgumentException("Grid must be at least 1/64 beat.");
                // The first candidate is the first multiple of step strictly after the clip start,
                // so boundaries sit on the project grid rather than on the clip start. With Start
                // 1.5 and step 1, first is 2.
                var first = Math.Floor(audio.Start / step + 1) * step;
                // One step more than the clip length covers so the last grid line past the end is
                // still generated; the filter below discards anything outside the clip.
                candidates = Enumerable.Range(0, (int)Math.Ceiling(audio.Length / step) + 1)
                    .Select(n => first + n * step);
                break;
            case SliceMode.Equal:
                // Count equal slices need Count - 1 inner boundaries. With Length 8 and Count 4
                // they fall at Start + 2, 4 and 6.
                candidates = Enumerable.Range(1, options.Count - 1)
                    .Select(n => audio.Start + n * (audio.Length / options.Count));
                break;
            default:
                var (transientsId, info) = Samples.Load(audio);
                var spb = audio.SecondsPerBeat(Project.Tempo);
                var sourceA = audio.SourceSeconds(0, Project.Tempo);
                var sourceB = audio.SourceSeconds(audio.Length, Project.Tempo);
                double fromSource, toSource;
                // Unreversed, the source span can run either way depending on how SourceSeconds
                // maps time, so the two ends are ordered before detection.
                if (!audio.Reverse) { (fromSource, toSource) = (Math.Min(sourceA, sourceB), Math.Max(sourceA, sourceB)); }
                else { fromSource = audio.SourceStart; toSource = audio.SourceStart + audio.Length * spb; }
                candidates = Transients.Detect(Samples.Engine, transientsId, info, fromSource, toSource, options.Sensitivity)
                    .Select(s => TimeAtSource(audio, s, Project.Tempo));
                break;
        }
        var points = new List<double>();
        // Candidates are sorted first because the spacing check compares each one only to the last
        // kept point.
        foreach (var candidate in candidates.Order())
        {
            // The 1e-9 tolerance keeps a boundary that lands exactly minSliceBeats from an edge,
            // despite floating-point error.
            if (candidate <= audio.Start + minSliceBeats - 1e-9 ||
                candidate >= audio.End - minSliceBeats + 1e-9) continue;
            // A candidate closer than minSliceBeats to the previous kept point is dropped, so the
            // earlier of two close hits wins.
            if (points.Count == 0 || candidate - points[^1] >= minSliceBeats)
                points.Add(candidate);
        }
        return points;
    }

    /// <summary>The short form: Slice &amp; Shuffle with only the slicing mode, grid,
    /// seed and sensitivity set.</summary>
    public IReadOnlyList<ulong> SliceAndShuffle(
        ulong trackId,
        ulong clipId,
        SliceMode mode,
        double gridBeats = 0.25,
        int? seed = null,
        double sensitivity = 0.5) =>
        SliceAndShuffle(trackId, clipId, new SliceShuffleOptions
        {
            Mode = mode, GridBeats = gridBeats, Sensitivity = sensitivity, Seed = seed,
        });

    /// <summary>Cut <paramref name="clipId"/> into slices and lay them back over the
    /// clip's span in the order <paramref name="options"/> gives, with the drops,
    /// repeats, reverses, pitch and gain changes it rolls. Each edge is eased by
    /// SliceFadeSeconds so a cut never clicks, and it is one undo step with the new
    /// slices selected: the returned ids, in placement order.</summary>
    public IReadOnlyList<ulong> SliceAndShuffle(
        ulong trackId,
        ulong clipId,
        SliceShuffleOptions options)
    {
        options = options.Validated();
        var audio = (AudioClipModel)RequireClip(trackId, clipId);
        var slices = Slices(trackId, audio, options, out var nextId);

        // A fixed Seed reproduces the same order and the same drop, repeat, reverse, pitch and
        // gain rolls.
        var random = options.Seed is { } explicitSeed ? new Random(explicitSeed) : new Random();
        var order = SliceOrder(slices.Count, options, random);
        // Every cut eases by SliceFadeSeconds per edge.
        double fadeInBeats = SliceFadeSeconds / audio.SecondsPerBeat(Project.Tempo);

        var picked = new List<ClipModel>();
        var startTime = audio.Start;
        AudioClipModel? last = null;
        // Positions follow the original slice lengths in order, so the rearranged slices still
        // cover exactly the clip's span.
        for (int i = 0; i < order.Length; i++)
        {
            int sourceIndex = order[i];
            var slice = (AudioClipModel)slices[sourceIndex];
            var start = startTime;
            var length = slice.Length;
            // The cursor advances before the drop roll, so a dropped slice leaves a gap instead of
            // pulling later slices earlier.
            startTime += length;
            if (Roll(random, options.DropChance))
            {
                // A drop breaks the repeat chain: the slice after a gap cannot repeat the one
                // before it.
                last = null;
                continue;
            }
            if (last is not null && Roll(random, options.RepeatChance))
            {
                // A repeat replays the previous placed slice but is cut to this position's length
                // so it never overruns into the next position.
                slice = last with { Length = Math.Min(last.Length, length) };
            }
            if (Roll(random, options.ReverseChance)) slice = slice with { Reverse = !slice.Reverse };
            if (Roll(random, options.PitchChance))
            {
                var steps = (int)Math.Round(options.PitchRange);
                // Pitch moves by 1 to PitchRange semitones, up or down with equal chance, never by
                // zero.
                int delta = random.Next(1, steps + 1) * (random.Next(2) == 0 ? -1 : 1);
                slice = slice with
                {
                    PitchSemitones = Math.Clamp(slice.PitchSemitones + delta, -48, 48),
                };
            }
            if (Roll(random, options.GainChance))
            {
                slice = slice with
                {
                    GainDb = Math.Clamp(slice.GainDb - random.NextDouble() * options.GainRange, -70, 24),
                };
            }
            // The fade is capped at a quarter of the slice so both edge fades fit within a short
            // slice.
            var fade = Math.Min(fadeInBeats, slice.Length / 4);
            // A slice placed twice, through a repeat, would share an id with its earlier copy, so
            // the copy takes a fresh id.
            var reused = picked.Any(c => c.Id == slice.Id);
            slice = slice with
            {
                Id = reused ? nextId++ : slice.Id,
                Start = start,
                FadeIn = sourceIndex == 0 && !reused ? Math.Max(slice.FadeIn, fade)
                    : Math.Max(Math.Min(slice.FadeIn, slice.Length / 2), fade),
                FadeOut = Math.Max(Math.Min(slice.FadeOut, slice.Length / 2), fade),
            };
            picked.Add(slice);
            last = slice;
        }
        // Nothing is changed in the project when every slice was dropped.
        if (picked.Count == 0) throw new ArgumentException("Every slice was dropped; lower Drop.");

        Update(p => p with
        {
            Tracks = MapTracks(p.Tracks, t => t.Id == trackId
                ? t with { Clips = t.Clips.RemoveAll(c => c.Id == clipId).AddRange(picked).OrderBy(c => c.Start).ToImmutableList() }
                : t),
            NextClipId = nextId,
        }, "Slice and Shuffle");
        SelectClips(picked.Select(c => (trackId, c.Id)));
        return picked.Select(c => c.Id).ToList();
    }

    /// <summary>The audio clip cut at its slice points, in time order; <paramref name="nextId"/>
    /// is the next free clip id after the new pieces.</summary>
    private List<ClipModel> Slices(ulong trackId, AudioClipModel audio, SliceShuffleOptions options, out ulong nextId)
    {
        var points = SlicePoints(trackId, audio.Id, options);
        if (points.Count == 0)
            throw new ArgumentException(options.Mode == SliceMode.Transients
                ? "No transients found in the clip." : "The clip is shorter than one slice.");

        // Slice ids are handed out from the project's next free id; SliceAndShuffle continues from
        // the returned value for repeated copies.
        nextId = Project.NextClipId;
        var slices = new List<ClipModel>();
        ClipModel remainder = audio;
        foreach (var point in points)
        {
            var split = remainder.Split(point, nextId, Project.Tempo, Project.TempoMap);
            // A point where Split yields nothing is skipped without using an id, so ids stay
            // consecutive over the kept slices.
            if (split is (var head, var tail))
            {
                slices.Add(head);
                remainder = tail;
                nextId++;
            }
        }
        // The last remainder is the slice after the final boundary, so N points give N + 1 slices.
        slices.Add(remainder);
        return slices;
    }

    /// <summary>
    /// A zero chance never consumes a random draw, so turning one option off keeps the other rolls
    /// in the same seeded sequence.
    /// </summary>
    private static bool Roll(Random random, double chance) => chance > 0 && random.NextDouble() < chance;

    /// <summary>The permutation a shuffle applies to the slice indices: the identity when
    /// the Order is <see cref="ShuffleOrder.Linear"/> (or there is nothing to move),
    /// otherwise the movable slices rearranged by the Order, with every anchored slice
    /// (each AnchorEvery-th) and each slice the Amount leaves out back where it was.</summary>
    internal static int[] SliceOrder(int count, SliceShuffleOptions options, Random random)
    {
        var linear = Enumerable.Range(0, count).ToArray();
        // Linear order, or fewer than two slices, leaves everything in place.
        if (options.Order == ShuffleOrder.Linear || count < 2) return linear;
        var movable = Enumerable.Range(0, count)
            .Where(i => options.AnchorEvery <= 0 || i % options.AnchorEvery != 0)
            .Where(_ => options.Amount >= 1 || random.NextDouble() < options.Amount)
            .ToArray();
        // A single movable slice has nowhere to go, so the identity is returned.
        if (movable.Length < 2) return linear;
        var sitting = movable.ToArray();
        var arranged = options.Order switch
        {
            ShuffleOrder.Reverse => Enumerable.Reverse(sitting).ToArray(),
            ShuffleOrder.SwapPairs => SwapPairs(sitting),
            ShuffleOrder.Rotate => sitting.Skip(1).Append(sitting[0]).ToArray(),
            // Up to 16 redraws knock a shuffle that came out unchanged aside;
            // the last draw stands.
            _ => Shuffle(sitting),
        };
        var order = linear.ToArray();
        // Only the movable positions are rewritten; anchored and left-out slices keep their own
        // index.
        for (int i = 0; i < movable.Length; i++) order[movable[i]] = arranged[i];
        return order;

        int[] Shuffle(int[] source)
        {
            var shuffled = source.ToArray();
            for (int draw = 0; draw < 16; draw++)
            {
                random.Shuffle(shuffled);
                if (!shuffled.SequenceEqual(source)) return shuffled;
            }
            return shuffled;
        }

        // Neighbours trade places; the odd one out at the end is left alone.
        static int[] SwapPairs(int[] source)
        {
            var arranged = source.ToArray();
            for (int i = 0; i + 1 < arranged.Length; i += 2)
                (arranged[i], arranged[i + 1]) = (arranged[i + 1], arranged[i]);
            return arranged;
        }
    }

    // ------------------------- Slice to Sampler -------------------------

    /// <summary>
    /// Cut <paramref name="clipId"/> at its slice points into a new MIDI track right
    /// after its own, with a Sampler playing the clip's audible part: each slice is one
    /// key, slice N at pitch <c>base + N</c>. The new clip holds one note per slice
    /// position, at that position and for its length, playing the slice the order from
    /// <paramref name="options"/> puts there; drops and repeats roll as in
    /// <see cref="SliceAndShuffle(ulong, ulong, SliceShuffleOptions)"/>. One undo step;
    /// returns the new track and clip.
    /// </summary>
    public (ulong trackId, ulong clipId) SliceToSampler(
        ulong trackId,
        ulong clipId,
        SliceShuffleOptions options)
    {
        options = options.Validated();
        if (RequireClip(trackId, clipId) is not AudioClipModel audio)
            throw new ArgumentException("Slice to Sampler needs an audio clip.");
        if (audio.IsWarped || audio.Reverse)
            throw new ArgumentException("Slice to Sampler needs an unwarped clip that is not reversed.");
        // Slice points are capped at 31, giving at most 32 sampler keys.
        var points = SlicePoints(trackId, clipId, options).Take(31).ToList();
        if (points.Count == 0)
            throw new ArgumentException("The clip is shorter than one slice.");

        // The clip's audible bounds in the SAMPLE's 0..1: a strip cut from the
        // middle of a recording trims to the clip, not the whole file.
        var (_, info) = Samples.Load(audio);
        if (info.Duration <= 0) throw new ArgumentException("The clip's audio could not be read.");
        var spb = audio.SecondsPerBeat(Project.Tempo);
        // The region is the clip's start and end over the sample's duration, clamped to 0..1; the
        // end is kept at least 1e-6 past the start so the region is never empty.
        // The source second a timeline beat of the clip plays, never before the file's start.
        double NonZero(double beat) => Math.Max(0, audio.SourceSeconds(beat - audio.Start, Project.Tempo));
        var regionStart = Math.Clamp(NonZero(audio.Start) / info.Duration, 0, 1);
        var regionEnd = Math.Clamp(NonZero(audio.End) / info.Duration, regionStart + 1e-6, 1);

        // Cut points strictly inside the clip: their fraction for the sampler's
        // slices, their beat for the notes; the clip's start and end bound the
        // first and last slice.
        var cuts = points.Select(p => (At: p, Beat: (p - audio.Start) / audio.Length))
            .Where(x => x.Beat > 0 && x.Beat < 1).ToList();
        var sourceAnchors = cuts.Select(x => x.Beat).ToList();
        var clipAnchors = new List<double> { audio.Start };
        clipAnchors.AddRange(cuts.Select(x => x.At));
        // The clip's own start and end bracket the cuts, so N cuts give N + 1 note positions.
        clipAnchors.Add(audio.End);

        var random = options.Seed is { } explicitSeed ? new Random(explicitSeed) : new Random();
        var order = SliceOrder(clipAnchors.Count - 1, options, random);

        var sourceName = audio.Name;
        var sourceIndex = Project.Tracks.FindIndex(t => t.Id == trackId);
        // Every step until the group is disposed forms one undo step.
        using var undo = BeginUndoGroup("Slice to Sampler");
        var dest = CreateTrack(TrackType.Midi, sourceIndex + 1);
        RenameTrack(dest, $"{sourceName} Slices");
        SetInstrument(dest, "sampler");
        LoadSample(dest, audio.FilePath);
        SetDeviceParam(dest, 0, "start", regionStart); // the clip's audible portion, not the file
        SetDeviceParam(dest, 0, "end", regionEnd);
        // Turning slice play off and reading slice_base must follow SetSamplerSlices, since the
        // key layout comes from the slices it sets.
        SetSamplerSlices(dest, sourceAnchors);
        SetDeviceParam(dest, 0, "slice_play", 0);
        var slotBase = (int)GetDeviceParam(dest, 0, "slice_base");

        var clip = CreateMidiClip(dest, audio.Start, audio.Length, $"{sourceName} Slices");
        // Each slice position gets one note: the slice the order puts there, or the
        // last one again on a repeat; a drop leaves the position silent and breaks
        // the repeat chain.
        int? lastSlot = null;
        for (int i = 0; i < order.Length; i++)
        {
            // Note starts are relative to the MIDI clip, which begins at the audio clip's start.
            var start = clipAnchors[i] - audio.Start;
            var length = clipAnchors[i + 1] - clipAnchors[i];
            if (Roll(random, options.DropChance))
            {
                lastSlot = null;
                continue;
            }
            // A repeat replays the previous key; a drop resets lastSlot so the next position
            // cannot repeat across the gap.
            var slot = lastSlot is { } previous && Roll(random, options.RepeatChance) ? previous : order[i];
            // Keys are clamped to the 0..127 MIDI note range.
            AddNote(dest, clip, Math.Clamp(slotBase + slot, 0, 127), start, length, 100, 1, 0, 0);
            lastSlot = slot;
        }
        return (dest, clip);
    }

    // ------------------------- Intelligent Macros -------------------------

    /// <summary>The first macro rack among <paramref name="selected"/> that is active
    /// and not itself inside a rack.</summary>
    private DeviceModel? RackControllerCandidate(ulong trackId, ICollection<ulong> selected) =>
        DevicesOf(trackId).Find(d =>
            selected.Contains(d.Id) && d.Type == MacroRackType && !d.Bypass && RackOfDevice(trackId, d.Id) is null);

    /// <summary>What the smart macros work on, for a whole track or for one device or
    /// rack on it: the rack in play (if any), the devices in scope, those whose
    /// parameters may go under macros, and the device or rack whose macros carry them.</summary>
    private (ulong? RackId, IReadOnlyList<ulong> Scope, List<ulong> Candidates, ulong? Owner) SmartMacroSource(ulong trackId, ulong? deviceId)
    {
        if (trackId != 0 && Project.FindTrack(trackId) is null)
            throw new ArgumentException($"Unknown track id {trackId}.");
        var chain = ControllerDeviceChain(trackId);
        // A device whose parameters can go under macros: one that reports any, racks excluded.
        bool HasParameters(ulong id) =>
            RackById(trackId, id) is null && DeviceParameters(trackId, id).Count > 0;
        if (deviceId is null)
        {
            // For a whole track, the first rack on the chain both owns the macros and is the rack
            // in play; without one, an active top-level macro rack on the chain is looked for.
            var chainRack = chain.Count == 0 ? null : RacksOf(trackId).FirstOrDefault(r => chain.Contains(r.Id));
            return (chainRack?.Id, chain, chain.Where(HasParameters).ToList(),
                chainRack is not null ? chainRack.Id : RackControllerCandidate(trackId, chain)?.Id);
        }

        var id = deviceId.Value;
        var rack = RackById(trackId, id);
        if (rack is not null)
            return (rack.Id, rack.Devices, rack.Devices.Where(d => HasParameters(d)).ToList(), rack.Id);
        if (!chain.Contains(id))
            throw new ArgumentException($"Unknown device id {id}.");
        // A macro rack chosen directly controls the rest of the chain, so its own parameters are
        // not among the candidates.
        if (id != 0 && FindDeviceModel(trackId, id) is { } device && device.Type == MacroRackType)
            return (null, [id], chain.Where(d => d != id && HasParameters(d)).ToList(), RackControllerCandidate(trackId, [id])?.Id);
        if (!HasParameters(id))
            throw new ArgumentException("Modulators and CV devices have no parameters to put under macros.");
        // A plain device has no macro owner.
        return (null, [id], [id], null);
    }

    /// <summary>Every target the track automates: its lanes, its session clips' lanes
    /// and its clips' envelopes.</summary>
    private HashSet<AutomationTarget> SmartMacroAutomated(ulong trackId)
    {
        var automated = AutomationOf(trackId).Select(l => l.Target).ToHashSet();
        if (trackId != 0 && Project.FindTrack(trackId) is { } track)
        {
            automated.UnionWith(track.SessionClips.Values.SelectMany(c => c.Automation).Select(l => l.Target));
            automated.UnionWith(track.Clips.SelectMany(c => c.Envelopes).Select(l => l.Target));
        }
        return automated;
    }

    /// <summary>The scope a smart macro plan works in: the source, the macros not
    /// already automated, the existing mappings on those macros and the value each
    /// mapped parameter sounds at now.</summary>
    private SmartMacroScope SmartMacroScopeOf(ulong trackId, ulong? deviceId)
    {
        var (rackId, scope, candidates, owner) = SmartMacroSource(trackId, deviceId);
        var automated = SmartMacroAutomated(trackId);
        // Macros 1 to 8 are indexed 0 to 7; any macro whose owner automates it is not free.
        // Without an owner all eight count as free.
        var free = Enumerable.Range(0, 8)
            .Where(i => !owner.HasValue || !automated.Contains(AutomationTarget.Device(owner.Value, $"macro{i + 1}")))
            .ToList();
        var mappings = owner is { } own
            ? Project.Modulations
                .Where(m => m.IsMacroMapping && m.SourceTrackId == trackId && m.SourceDeviceId == own && free.Contains(m.SourceOutput))
                .ToList()
            : new List<ModulationModel>();
        var sounding = new Dictionary<(ulong, ulong, string), double>();
        foreach (var mapping in mappings)
        {
            try
            {
                var param = RequireParam(mapping.TargetTrackId, mapping.TargetDeviceId, mapping.Param, out _);
                // The macro position is clamped to 0..1 before it interpolates the mapping's
                // range.
                var macro = Math.Clamp(GetDeviceParam(trackId, owner!.Value, $"macro{mapping.SourceOutput + 1}"), 0, 1);
                var from = ParamScale.ToPosition(param, mapping.Min.Value);
                var to = ParamScale.ToPosition(param, mapping.Max.Value);
                // Interpolation happens in the parameter's position scale, not its raw value. With
                // Min at position 0.2, Max at 0.6 and macro 0.5, the position is 0.4.
                var value = Math.Clamp(ParamScale.FromPosition(param, from + macro * (to - from)), param.Min, param.Max);
                sounding[(mapping.TargetTrackId, mapping.TargetDeviceId, mapping.Param)] =
                    param.Kind == DeviceParamKind.Continuous ? value : Math.Round(value);
            }
            catch (ArgumentException)
            {
            }
        }
        return new SmartMacroScope(rackId, scope, candidates, owner, automated, free, mappings, sounding);
    }

    /// <summary>The value a parameter sounds at: through its macro mapping when it has
    /// one, else its own setting.</summary>
    private double SmartMacroCurrent(SmartMacroScope scope, ulong trackId, ulong deviceId, string param) =>
        scope.Sounding.TryGetValue((trackId, deviceId, param), out var value)
            ? value
            : GetDeviceParam(trackId, deviceId, param);

    /// <summary>
    /// Plans which parameters of a track's device chain - or of one device or rack on
    /// it - to put under the macros, returning up to <paramref name="count"/> picks.
    /// </summary>
    public IReadOnlyList<SmartMacroPick> PlanSmartMacros(ulong trackId, ulong? deviceId, int count = 8, bool includeStepped = true)
    {
        var scope = SmartMacroScopeOf(trackId, deviceId);
        return PlanSmartMacros(trackId, deviceId, scope, count, includeStepped);
    }
}
