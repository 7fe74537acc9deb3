using System.Collections.Immutable;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    private ulong AddAutoMixDevice(AutoMixAddDevice add)
    {
        // Chain position: at the top when asked for, else just before the mix-space device when the chain has one,
        // else wherever AddDevice puts a device by default.
        var near = MixSpaceDevice(add.TrackId);
        var chain = Project.FindTrack(add.TrackId).Devices;
        var id = AddDevice(
            add.TrackId, add.Type,
            add.AtStart ? 0 : near is null ? null : chain.IndexOf(near),
            add.Name, false);
        // Parameters are set one by one after the device exists; the key is wired last, post-FX at
        // the given gain.
        foreach (var (name, value) in add.Params)
            SetDeviceParam(add.TrackId, id, name, value);
        if (add.Key is { } key)
            SetDeviceSidechain(add.TrackId, id,
                new SidechainModel(key, SidechainPoint.PostFx, add.KeyGainDb));
        return id;
    }

    /// <summary>Every Auto Mix rack, in track order — normally one per track that has stages.</summary>
    public IReadOnlyList<(ulong Track, DeviceRackModel Rack)> AutoMixRacks =>
        [.. Project.Tracks.SelectMany(t => t.Racks
            .Where(r => r.Name == AutoMixDevicePrefix && r.ParentRackId is null)
            .Select(r => (t.Id, r)))];

    /// <summary>True when Auto Mix has built racks and every one of them is off. No racks means nothing to show:
    /// Auto Mix hasn't run here, and a design with no processing at all must not sit there with the switch shut.</summary>
    public bool AutoMixRacksOff
    {
        get
        {
            var racks = AutoMixRacks;
            // An empty rack list reads as not off, so the switch is never shown shut when Auto Mix
            // built nothing.
            return racks is { Count: > 0 } && racks.All(r => r.Rack.Bypass);
        }
    }

    /// <summary>The switch: every Auto Mix rack off, or every one on again.</summary>
    public void SetAutoMixRacksOff(bool off)
    {
        var racks = AutoMixRacks;
        // Throws instead of doing nothing, so the switch cannot appear to act on a project with no
        // racks.
        if (racks.Count == 0)
            throw new InvalidOperationException("Auto Mix has built no racks in this project yet.");
        foreach (var (track, rack) in racks)
            SetRackBypass(track, rack.Id, off);
    }

    /// <summary>
    /// Takes Auto Mix out of this session's project: on every track, its racks and any device that landed straight on it.
    /// Throws when Auto Mix has added nothing. Does not touch <see cref="AutoMix"/> — the caller resets the preview.
    /// </summary>
    public void RemoveAutoMix()
    {
        if (!Project.Tracks.Any(t => HasAutoMixDevices(t.Id)))
            throw new InvalidOperationException("Auto Mix has added no devices to this project.");

        // Copied to a list first, because removing devices changes Project.Tracks while it is
        // being walked.
        foreach (var track in Project.Tracks.Where(t => HasAutoMixDevices(t.Id)).Select(t => t.Id).ToList())
            RemoveAutoMixDevices(track);
    }

    /// <summary>True when Auto Mix left a rack or a device on this track.</summary>
    private bool HasAutoMixDevices(ulong trackId)
    {
        var track = Project.FindTrack(trackId);
        // A null track still counts when Auto Mix racks are listed under its id.
        return track is not null && track.Devices.Any(d => AutoMixChains.IsOwnDevice(d.Name))
            || AutoMixRacks.Any(r => r.Track == trackId);
    }

    /// <summary>Removes, on one track, everything Auto Mix added: its racks and any device that landed straight on it.</summary>
    private void RemoveAutoMixDevices(ulong trackId)
    {
        // Racks first, then the devices left straight on the track.
        foreach (var (_, rack) in AutoMixRacks.Where(r => r.Track == trackId).ToList())
            DeleteRack(trackId, rack.Id);
        // Racks are deleted first, and the track is read again afterwards, so this sees the chain
        // left by those deletions.
        foreach (var device in Project.FindTrack(trackId).Devices.Where(d => AutoMixChains.IsOwnDevice(d.Name)).ToList())
            RemoveDevice(trackId, device.Id);
    }

    /// <summary>
    /// What a project looks like with Auto Mix taken off it — the same strip <see cref="RemoveAutoMix"/> applies per
    /// track, on a project value instead of the session's. <paramref name="tracks"/> names whose racks and own devices
    /// go; automation of the removed devices' parameters goes with them.
    /// </summary>
    internal static Project WithoutAutoMixDevices(Project project, IReadOnlySet<ulong> tracks) =>
        project with
        {
            Tracks = [.. project.Tracks.Select(t =>
            {
                if (!tracks.Contains(t.Id)) return t;
                // Top-level racks named with the Auto Mix prefix go, together with every rack nested
                // inside them.
                var racks = t.Racks.Where(r => r.Name == AutoMixDevicePrefix && r.ParentRackId is null).ToList();
                for (var i = 0; i < racks.Count; i++)
                    racks.AddRange(t.Racks.Where(r => r.ParentRackId == racks[i].Id));
                // The removal set holds rack ids as well as device ids, so automation aimed at
                // either is dropped.
                var gone = racks.SelectMany(r => r.Devices).Concat(racks.Select(r => r.Id)).ToHashSet();
                gone.UnionWith(t.Devices.Where(d => AutoMixChains.IsOwnDevice(d.Name)).Select(d => d.Id));
                // An unaffected track is returned as the same object, so the result shares it with
                // the input.
                if (gone.Count == 0) return t;
                return t with
                {
                    Devices = t.Devices.RemoveAll(d => gone.Contains(d.Id)),
                    Racks = t.Racks.RemoveAll(r => racks.Contains(r)),
                    Automation = t.Automation.RemoveAll(
                        l => l.Target.Kind == AutomationKind.DeviceParam && gone.Contains(l.Target.Id)),
                };
            })],
        };

    private void ApplyAutoMixRoomStyle(AutoMixStyle style)
    {
        // A style with no low cut asks nothing of the room, so the room track is not searched.
        if (style.RoomLowCutHz <= 0) return;

        if (MixSpaceRoomTrack is not { } mix) return;
        // Only the first spaceroom device on the mix-space room track is adjusted.
        if (mix.Devices.FirstOrDefault(d => d.Type == "spaceroom") is not { } room) return;
        foreach (var (name, value) in AutoMixRoomParams(room, style))
            SetDeviceParam(mix.Id, room.Id, name, value);
    }

    /// <summary>
    /// What <see cref="ApplyAutoMixRoomStyle"/> asks of the room, by parameter. Zero means "the style doesn't ask",
    /// so an unset value leaves the room's own setting alone; where the room already cuts higher or damps lower,
    /// it is kept.
    /// </summary>
    private static Dictionary<string, double> AutoMixRoomParams(DeviceModel room, AutoMixStyle style)
    {
        var changes = new Dictionary<string, double>();
        if (style.RoomLowCutHz <= 0) return changes;
        // The room's low cut only moves upward: an unset cut counts as 0 and is raised, while a
        // room already cutting higher keeps its setting.
        if ((room.Param("low_cut") ?? 0) < style.RoomLowCutHz)
            changes["low_cut"] = style.RoomLowCutHz;
        // Damping only moves downward: an unset value counts as MaxValue and is always lowered to
        // the style's value.
        if (style.RoomDampingHz > 0 && (room.Param("damping") ?? double.MaxValue) > style.RoomDampingHz)
            changes["damping"] = style.RoomDampingHz;
        return changes;
    }

    /// <summary>The project with the mix-space device bypassed on these tracks' chains, for listening to what it
    /// adds. Shares every other object with the original.</summary>
    private static Project WithMixSpaceBypassed(Project project, IReadOnlySet<ulong> tracks) =>
        project with
        {
            Tracks = [.. project.Tracks.Select(t => tracks.Contains(t.Id)
                ? t with { Devices = [.. t.Devices.Select(d => d.Type == "mixspace" ? d with { Bypass = true } : d)] }
                : t)],
        };

    /// <summary>One stem's levels in each plan group, in dB (bass, middle, high). NaN where there's no analysis
    /// to show, or the track isn't part of it.</summary>
    public double[] AutoMixBandsOf(ulong trackId)
    {
        var silence = new[] { double.NaN, double.NaN, double.NaN };
        // A listening from another project generation no longer matches the tracks, so nothing is
        // shown rather than stale levels.
        if (_autoMixListenings.Count == 0 || _autoMixGeneration != ProjectGeneration) return silence;
        // A fresh analysis wins; otherwise the newest stored listening is used.
        var listening = AutoMix is { Stale: false } analysis ? analysis.Listening : _autoMixListenings[^1];
        if (listening.Stems.FirstOrDefault(s => s.TrackId == trackId) is not { } stem
            || Project.FindTrack(trackId) is not { } track)
            return silence;
        // Shifted by how far the fader has moved since the listening, so the reading follows the track's current level.
        var trim = track.VolumeDb - stem.FaderDb;
        var bands = stem.Features.BandLevelDb;
        return
        [
            AutoMixPlanner.PowerSum(bands[..2]) + trim,
            AutoMixPlanner.PowerSum(bands[2..5]) + trim,
            bands[5] + trim,
        ];
    }

    /// <summary>Two stems' shared level in one band, in dB (0 bass, 1 middle, 2 high); NaN where the band is out of
    /// range or there's no analysis to show. Memoized by the stems' features and the band.</summary>
    public double AutoMixTogether(ulong a, ulong b, int band)
    {
        if (band is < 0 or > 2 || _autoMixListenings.Count == 0
            || _autoMixGeneration != ProjectGeneration) return double.NaN;
        var analysis = AutoMix;
        var listening = analysis is { Stale: false } ? analysis.Listening : _autoMixListenings[^1];
        if (listening.Stems.FirstOrDefault(s => s.TrackId == a) is not { } stemA
            || listening.Stems.FirstOrDefault(s => s.TrackId == b) is not { } stemB)
            return double.NaN;
        // Keyed on the feature objects themselves, so a new listening gives new keys and never
        // returns an old pair's value.
        var key = (stemA.Features, stemB.Features, band);
        // The lock is released during the computation, so two callers may compute the same key;
        // both store the same value.
        lock (_autoMixTogether)
            if (_autoMixTogether.TryGetValue(key, out var remembered)) return remembered;
        var value = StemFeatures.Together(stemA.Features, stemB.Features, MixSpaceBandGroups[band]);
        lock (_autoMixTogether)
        {
            // The whole memo is dropped once it passes MaxChords entries, which keeps its size
            // bounded without tracking use.
            if (_autoMixTogether.Count > MaxChords) _autoMixTogether.Clear();
            _autoMixTogether[key] = value;
        }
        return value;
    }

    private Func<double, double> AutoMixSecondsToBeat(AutoMixListening listening) =>
        seconds => Project.TempoMap.BeatAtSeconds(AutoMixSongSeconds(listening, seconds), Project.Tempo);

    /// <summary>Every active device in the project that Auto Mix drives — the master chain (as track 0) and every
    /// track's — as (track, device, purpose, parameter, dB): the glue compressor at its threshold, the ducks' at
    /// theirs. Values are read from the model, with a fixed default where a parameter is unset.</summary>
    private List<(ulong Track, ulong Device, string Purpose, string Param, double ValueDb)> AutoMixCompressionNow()
    {
        var found = new List<(ulong Track, ulong Device, string Purpose, string Param, double ValueDb)>();
        // The master chain is reported under id 0, alongside every track by its own id.
        var chains = new[] { (Id: 0UL, Devices: Project.Master.Devices) }
            .Concat(Project.Tracks.Select(t => (Id: t.Id, Devices: t.Devices)));
        foreach (var (chainId, devices) in chains)
        {
            // Bypassed devices are left out, so a rack switched off adds nothing here.
            foreach (var device in devices.Where(d => !d.Bypass))
            {
                if (device.Name == "Auto Mix Glue" && device.Type == "glue")
                    found.Add((chainId, device.Id, "glue", "threshold", device.Param("threshold") ?? SpotlightDb));
                else if (device.Name == "Auto Mix Duck" && device.Type == "compressor")
                    found.Add((chainId, device.Id, "duck-compressor", "threshold", device.Param("threshold") ?? -20.0));
                else if (device.Name == "Auto Mix Duck" && device.Type == "dynamiceq")
                {
                    // The duck's range parameter is the one named by layout slot 1, and an unset
                    // range reads as -6 dB.
                    var range = DynamicEqLayout.Param(1, "range");
                    found.Add((chainId, device.Id, "duck-eq", range, device.Param(range) ?? -6.0));
                }
            }
        }
        return found;
    }

    /// <summary>Auto Mix's own reading of the genre of the last pass, from its tempo, stems and roles.
    /// Null until Auto Mix has run on this session.</summary>
    public AutoMixGenre.Guess? AutoMixGenreGuess
    {
        get
        {
            var analysis = AutoMix;
            // Recomputed on each read from the current tempo, so a tempo change alters the guess
            // without a new pass.
            return analysis is null ? null : AutoMixGenre.Find(Project.Tempo, analysis.Listening.Stems, analysis.Roles);
        }
    }

    private void SetAutoMixInputTrim(ulong trackId, double gainDb)
    {
        var track = Project.FindTrack(trackId) ?? throw new ArgumentException($"Unknown track id {trackId}.");
        var trim = track.Devices.FirstOrDefault(d => d.Name == "Auto Mix Input Trim")?.Id
            ?? AddDevice(trackId, "utility", 0, "Auto Mix Input Trim", false);
        // Read after AddDevice has run, so a trim created just now is found in the current
        // project; an unset gain counts as 0 dB.
        var previous = Project.FindTrack(trackId).Devices.First(d => d.Id == trim).Param("gain") ?? 0;
        var target = Math.Clamp(gainDb, -24, 24);
        SetDeviceParam(trackId, trim, "gain", target);
        // The fader takes back the trim's own change, so the track's overall level stays where it was.
        SetTrackVolume(trackId, Decibels.Clamp(Project.FindTrack(trackId).VolumeDb - (target - previous)));
    }
}
