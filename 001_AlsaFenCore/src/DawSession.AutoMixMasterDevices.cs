using System.Collections.Immutable;
using System.Globalization;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Mastering;
using AlsaFen.Core.Model;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AlsaFen.Engine;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    private AutoMixReference? MeasureAutoMixReference(System.Threading.CancellationToken cancel)
    {
        var paths = LoudnessMeterReferences();
        if (paths.Count == 0) return null;
        // The signature joins every reference path in order, so adding, removing or reordering a
        // meter's reference invalidates the averaged cache even when no file changed.
        var signature = string.Join('\n', paths);
        // Only the newest write time across all files is kept; touching any one file makes it
        // differ and forces the average to be rebuilt.
        var written = paths.Max(File.GetLastWriteTimeUtc);

        // Cache hit: same set of paths and no file newer than before, so the previous average is
        // returned without touching the files.
        if (_autoMixReference is { } cached && cached.Signature == signature && cached.Written == written) return cached.Reference;

        var parts = new List<AutoMixReference>();
        foreach (var path in paths)
        {
            var writtenPart = File.GetLastWriteTimeUtc(path);
            // Per-file cache keyed by path and write time; a file rewritten since it was last
            // measured is analysed again, the others are reused.
            if (_autoMixReferenceFiles.TryGetValue(path, out var cachedPart) && cachedPart.Written == writtenPart)
            {
                parts.Add(cachedPart.Reference);
                continue;
            }

            try
            {
                var (analysis, features, sampleRate) = AnalyzeFile(Samples, path, cancel);
                // A silent file contributes nothing and is not cached, so it is re-analysed on
                // every call until it stops being silent.
                if (analysis.IsSilent) continue;
                var reference = new AutoMixReference(Path.GetFileNameWithoutExtension(path), analysis.SpectrumDb)
                {
                    Lufs = analysis.IntegratedLufs,
                    TruePeakDb = analysis.TruePeakDb,
                    Correlation = analysis.Correlation,
                    Lra = analysis.LoudnessRange,
                    Features = features,
                    BandCorrelations = analysis.BandCorrelations,
                    FrameSeconds = 4096d / sampleRate,
                };
                _autoMixReferenceFiles[path] = (writtenPart, reference);
                parts.Add(reference);
            }
            catch (Exception exception) when (exception is IOException or ArgumentException or InvalidOperationException or EngineException)
            {
                // A part that cannot be read is simply not measured; the next one is.
            }
        }
        // Every file was silent or unreadable; nothing is cached, so the next call tries all of
        // them again.
        if (parts.Count == 0) return null;

        var measured = AutoMixTone.Average(parts);
        // The whole-set cache is written only after a successful average, keyed by the signature
        // and newest write time taken before the loop.
        _autoMixReference = (signature, written, measured);
        return measured;
    }

    /// <summary>The Loudness Meter hosting the project's reference — the one carrying a
    /// reference path whose file exists, first on the master bus and then track by track —
    /// with the track it sits on (0 = master) and its device ID. Null when there is none.</summary>
    public (ulong Track, ulong Id)? AutoMixReferenceMeter()
        => Project.Master.Devices.Select(d => (Track: 0UL, d))
            .Concat(Project.Tracks.Select(t => (Track: t.Id, t.Devices)).SelectMany(x => x.Devices.Select(d => (Track: x.Track, d))))
            .Where(x => x.d.Type == "loudnessmeter" && LoudnessMeterLayout.ReferencePath(x.d.State) is [_, ..]p && File.Exists(p))
            .Select(x => ((ulong Track, ulong Id)?)(x.Track, x.d.Id))
            .FirstOrDefault();

    /// <summary>Whether the project's reference is being heard right now.</summary>
    public bool AutoMixHearingReference
        => AutoMixReferenceMeter() is var (track, id) && GetDeviceParam(track, id, "reference") >= 0.5;

    /// <summary>Switches hearing the reference on or off. Turning it on from a `refpart:`
    /// finding (<paramref name="findingId"/>) first moves the cursor to that finding's time;
    /// any other finding leaves the cursor where it is.</summary>
    public void HearAutoMixReference(bool on, string? findingId = null)
    {
        // Throws when no Loudness Meter carries a reference whose file exists, before any cursor
        // move or parameter change.
        var (track, id) = AutoMixReferenceMeter() ?? throw new InvalidOperationException(
            "Load a reference track into a Loudness Meter of the project first.");
        // The text after "refpart:" is read as an invariant-culture number, so "refpart:12.5"
        // locates to 12.5 whatever the UI culture; a text that does not parse leaves the cursor
        // alone.
        if (on && findingId is not null && findingId.StartsWith("refpart:", StringComparison.Ordinal) &&
            double.TryParse(findingId["refpart:".Length..], NumberStyles.Float, CultureInfo.InvariantCulture, out var part))
            Locate(part);
        // The three parameter changes form one undo step; the cursor move above happens before the
        // group opens and is outside it.
        using var _ = BeginUndoGroup(HearReferenceLabel);
        // Match and sync are switched on both when turning the reference on and when turning it
        // off; only "reference" follows the flag.
        SetDeviceParam(track, id, "match", 1);
        SetDeviceParam(track, id, "sync", 1);
        SetDeviceParam(track, id, "reference", on ? 1 : 0);
    }

    private static (MixAnalysis Analysis, StemFeatures Features, uint SampleRate) AnalyzeFile(SampleLibrary samples, string path, System.Threading.CancellationToken cancel)
    {
        // Measures a loaded sample straight from the engine's copy of its frames.
        (MixAnalysis Analysis, StemFeatures Features, uint SampleRate) AnalyzeLoaded(ulong id, SampleInfo info)
        {
            uint rate = (uint)info.SampleRate;
            var (analysis, features) = StemFeatures.FromChannels(rate, (long)info.Frames, info.Channels,
                (channel, at, buffer) => samples.Engine.ReadFrames(id, channel, at, buffer), cancel);
            return (analysis, features, rate);
        }
        // A file already in the session's sample library is analysed in place and left loaded.
        if (samples.TryGet(path, out var loaded))
            return AnalyzeLoaded(loaded.Id, loaded.Info);

        // Otherwise the file is loaded only for this analysis and released in the finally block,
        // also when analysis throws.
        var id = samples.Engine.LoadSampleFile(Path.GetFullPath(path));
        try { return AnalyzeLoaded(id, samples.Engine.GetSampleInfo(id)); }
        finally { samples.Engine.ReleaseSample(id); }
    }

    /// <summary>The spectrum of the project's mixdown with a limiter appended to the master bus
    /// (gain clamped to 0–24 dB, ceiling −1 dB), rendered over Auto Mix's range; null when the
    /// render is silent.</summary>
    private async Task<double[]?> MasteredSpectrumAsync(Project project, double gainDb, System.Threading.CancellationToken cancel)
    {
        var device = new DeviceModel(project.Master.NextDeviceId, "limiter", "Auto Mix Reference Limiter")
        {
            Params = ImmutableDictionary<string, double>.Empty.Add("gain", Math.Clamp(gainDb, 0d, 24d)).Add("ceiling", -1d),
        };
        // The limiter is added to a copy of the project through a with-expression; the session's
        // own project stays unchanged and NextDeviceId is advanced so the new ID cannot be reused.
        var variant = project with { Master = project.Master with { Devices = project.Master.Devices.Add(device), NextDeviceId = project.Master.NextDeviceId + 1 } };
        var analysis = (await RenderAutoMixAsync(variant, Array.Empty<ulong>(), new Progress<double>(), 0,
            1, cancel, AutoMixRangeStart, AutoMixRangeEnd, 1d)).Item1;
        return analysis.IsSilent ? null : analysis.SpectrumDb;
    }

    /// <summary>Auto Mix's own stereo imager on the master bus, null when there is none.</summary>
    internal DeviceModel? AutoMixWidthDevice
        => Project.Master.Devices.FirstOrDefault(d => d.Name == "Auto Mix Width" && d.Type == "stereoimager");

    /// <summary>Sets Auto Mix's Width device on the master bus (added after the Tone device when
    /// missing) to a single band with mono bass below 120 Hz, at the side level
    /// <paramref name="sideDb"/>.</summary>
    private void SetAutoMixWidth(double sideDb)
    {
        const ulong track = 0;
        var balance = AutoMixToneDevice;
        // Right after Auto Mix's Tone device, or first in the chain.
        var indexAt = balance is not null ? Project.Master.Devices.IndexOf(balance) + 1 : 0;
        // An existing Width device is reused where it sits; the index is only used when a new one
        // is added.
        var device = AutoMixWidthDevice?.Id ?? AddDevice(track, "stereoimager", indexAt, "Auto Mix Width");
        // Zero bands puts the imager in single-band mode, as opposed to the three-band mode
        // SetAutoMixWidthBands sets.
        SetDeviceParam(track, device, "bands", 0);
        SetDeviceParam(track, device, "mono_bass", 1);
        SetDeviceParam(track, device, "mono_freq", 120d);
        SetDeviceParam(track, device, "out_side", sideDb);
    }

    /// <summary>The group tracks that can take glue: unmuted, enabled groups holding some but
    /// not all of the audible stems, each with the loudness range of the stems inside and
    /// outside it and the inside stems' summed level.</summary>
    private List<AutoMixImage.GlueGroup> AutoMixGlueGroups(AutoMixListening listening)
    {
        // Stems whose track no longer exists are dropped, so FindTrack inside the group loop below
        // never sees a stale ID.
        var tune = listening.Stems
            .Where(s => !s.Features.IsSilent && Project.FindTrack(s.TrackId) is not null)
            .ToList();

        var groups = new List<AutoMixImage.GlueGroup>();
        foreach (var group in Project.Tracks.Where(t => t.IsGroup && !t.Mute && !t.Disabled))
        {
            var inside = tune.Where(s => AutoMixParents(Project, Project.FindTrack(s.TrackId)).Any(p => p.Id == group.Id)).ToList();
            // A group holding none of the stems has nothing to glue, and one holding all of them
            // would leave the outside range empty.
            if (inside.Count == 0 || inside.Count == tune.Count) continue; // only a proper subset of the stems forms a group
            var outside = tune.Except(inside).ToList();

            groups.Add(new AutoMixImage.GlueGroup(group.Id, group.Name,
                AutoMixImage.RangeOf([.. inside.Select(s => s.Features)], listening.FrameSeconds),
                AutoMixImage.RangeOf([.. outside.Select(s => s.Features)], listening.FrameSeconds),
                10d * Math.Log10(inside.Sum(s => Math.Pow(10d, s.LevelLufs / 10d)))));
        }
        return groups;
    }

    /// <summary>Auto Mix's Tame device on a track (0 = master) and its threshold, null when there
    /// is none or the track is gone.</summary>
    private (ulong Id, double Threshold)? AutoMixTameOf(ulong trackId)
    {
        // Track 0 means the master bus, so only a non-zero ID is checked for a track that may have
        // been removed.
        var device = (trackId != 0 && Project.FindTrack(trackId) is null
            ? ImmutableList<DeviceModel>.Empty
            : DevicesOf(trackId)).FirstOrDefault(d => d.Name == "Auto Mix Tame" && d.Type == "dynamiceq");
        // A Tame device without a stored threshold reports −24 dB.
        return device is null ? null : (device.Id, device.Param("ds_thresh") ?? -24d);
    }

    /// <summary>Sets Auto Mix's Tame on the master bus — a dynamic-EQ band over 5–10 kHz —
    /// adding it when missing. Threshold clamped to −60..0 dB, range to 0..24 dB.</summary>
    private void SetAutoMixMasterTame(double thresholdDb, double rangeDb)
    {
        ulong track = 0;
        ulong id;
        if (AutoMixTameOf(0) is var (tameId, _))
        {
            id = tameId;
        }
        else
        {
            // Right after Auto Mix's Glue, else its Width, else its Tone device; first in the chain when there is none.
            var hint = AutoMixGlueDevice(0) ?? AutoMixWidthDevice ?? AutoMixToneDevice;
            // Added after the first of Glue, Width or Tone that exists on the master, keeping Auto
            // Mix's devices in that order.
            id = AddDevice(track, "dynamiceq", hint is not null ? Project.Master.Devices.IndexOf(hint) + 1 : 0, "Auto Mix Tame");
        }
        foreach (var (param, value) in new Dictionary<string, double>
        {
            ["mode"] = 1,
            ["ds_low"] = 5000,
            ["ds_high"] = 10000,
            ["ds_thresh"] = Math.Clamp(thresholdDb, -60d, 0d),
            ["ds_range"] = Math.Clamp(rangeDb, 0d, 24d),
            ["ds_release"] = 40,
            ["ds_wide"] = 0,
        })
            SetDeviceParam(track, id, param, value);
    }

    /// <summary>Auto Mix's own De-Ess on a track and its threshold, null when there is none or
    /// the track is gone.</summary>
    private (ulong Id, double Threshold)? AutoMixDeEssOf(ulong trackId)
    {
        var track = Project.FindTrack(trackId);
        var device = track?.Devices.FirstOrDefault(d => d.Name == "Auto Mix De-Ess" && d.Type == "dynamiceq");
        // Unlike Tame and Glue, ID 0 is looked up as an ordinary track here, so it does not
        // resolve to the master bus.
        return device is null ? null : (device.Id, device.Param("ds_thresh") ?? -24d);
    }

    /// <summary>Auto Mix's own Glue on a track (0 = master), null when there is none or the
    /// track is gone.</summary>
    internal DeviceModel? AutoMixGlueDevice(ulong trackId)
        => (trackId != 0 && Project.FindTrack(trackId) is null ? ImmutableList<DeviceModel>.Empty : DevicesOf(trackId)).FirstOrDefault(d => d.Name == "Auto Mix Glue" && d.Type == "glue");

    /// <summary>The current settings of Auto Mix's Glue on a track (0 = master): threshold,
    /// ratio, makeup and the bus's name; null when there is none.</summary>
    internal AutoMixImage.AutoMixGlueNow? AutoMixGlueNowOf(ulong trackId)
    {
        var glue = AutoMixGlueDevice(trackId);
        return glue is null ? null
            : new AutoMixImage.AutoMixGlueNow(glue.Param("threshold") ?? SpotlightDb, (int)Math.Round(glue.Param("ratio") ?? 1), trackId,
                glue.Param("makeup") ?? 0, trackId == 0 ? "the Master" : Project.FindTrack(trackId)!.Name);
    }

    /// <summary>The current settings of Auto Mix's Glue — the master's, else the first group
    /// track's that has one.</summary>
    internal AutoMixImage.AutoMixGlueNow? AutoMixGlueNow
        => AutoMixGlueNowOf(0)
           ?? Project.Tracks.Where(t => t.IsGroup).Select(t => AutoMixGlueNowOf(t.Id)).FirstOrDefault(g => g is not null);

    /// <summary>Sets Auto Mix's Glue on a track (0 = master): ratio, 6 ms attack and release,
    /// threshold clamped to −40..0 dB and, when given, makeup clamped to 0..20 dB. A missing one
    /// is added — on the master after Auto Mix's Width or Tone device, else first; on a track
    /// before its mix-space device, else last.</summary>
    private void SetAutoMixGlue(ulong trackId, double thresholdDb, int ratio, double? makeupDb = null)
    {
        var glue = AutoMixGlueDevice(trackId)?.Id;
        ulong id;
        if (glue is not null) id = glue.Value;
        else if (trackId == 0) id = AddDevice(0, "glue", (AutoMixWidthDevice ?? AutoMixToneDevice) is { } h ? Project.Master.Devices.IndexOf(h) + 1 : 0, "Auto Mix Glue");
        else id = AddDevice(trackId, "glue", MixSpaceDevice(trackId) is { } mix ? Project.FindTrack(trackId)!.Devices.IndexOf(mix) : Project.FindTrack(trackId)!.Devices.Count, "Auto Mix Glue");
        SetDeviceParam(trackId, id, "ratio", ratio);
        SetDeviceParam(trackId, id, "attack", 6);
        SetDeviceParam(trackId, id, "release", 6);
        SetDeviceParam(trackId, id, "threshold", Math.Clamp(thresholdDb, -40d, 0d));
        // Makeup is only written when given, so a previous makeup value is kept otherwise.
        if (makeupDb is double makeup) SetDeviceParam(trackId, id, "makeup", Math.Clamp(makeup, 0, 20d));
    }

    /// <summary>Sets Auto Mix's Width on the master bus to three bands split at the correlation
    /// splits, each band's width clamped to 0..2; the low band goes mono below 120 Hz when its
    /// width is 1 or less.</summary>
    private void SetAutoMixWidthBands(IReadOnlyList<double> widths)
    {
        const ulong track = 0;
        var balance = AutoMixToneDevice;
        var indexAt = balance is not null ? Project.Master.Devices.IndexOf(balance) + 1 : 0;
        var device = AutoMixWidthDevice?.Id ?? AddDevice(track, "stereoimager", indexAt, "Auto Mix Width");
        // Two splits give three bands, written below as b1_width to b3_width.
        SetDeviceParam(track, device, "bands", 2d);
        SetDeviceParam(track, device, "split1", MixAnalysis.CorrelationSplits[0]);
        SetDeviceParam(track, device, "split2", MixAnalysis.CorrelationSplits[1]);
        SetDeviceParam(track, device, "out_side", 0);
        // Fewer than three widths leave the remaining bands at their current values; extra widths
        // are ignored.
        for (var band = 0; band < 3 && band < widths.Count; band++)
            SetDeviceParam(track, device, $"b{band + 1}_width", Math.Clamp(widths[band], 0d, 2d));
        // The low band is made mono below 120 Hz only when it is not widened; an empty list turns
        // mono bass off.
        SetDeviceParam(track, device, "mono_bass", widths.Count > 0 && widths[0] <= 1d ? 1d : 0d);
        SetDeviceParam(track, device, "mono_freq", 120d);
    }

    /// <summary>The per-band widths of Auto Mix's Width device, null when there is none or it
    /// is not in band mode.</summary>
    internal double[]? AutoMixWidthBandsNow
    {
        get
        {
            var device = AutoMixWidthDevice;
            // A "bands" value of 2 marks band mode; below 1.5 counts as single-band, and a missing
            // value as 0.
            if (device is null || (device.Param("bands") ?? 0) < 1.5) return null;
            // A band without a stored width reads as 1.
            return Enumerable.Range(1, 3).Select(b => device.Param($"b{b}_width") ?? 1d).ToArray();
        }
    }

    /// <summary>Auto Mix's own Tone EQ on the master bus, null when there is none.</summary>
    internal DeviceModel? AutoMixToneDevice
        => Project.Master.Devices.FirstOrDefault(d => d.Name == "Auto Mix Tone" && d.Type == "eq8");

    /// <summary>Sets Auto Mix's Tone EQ on the master bus (added first in the chain when
    /// missing). A gain with an enabled automation lane has the lane's points shifted by the
    /// same change as its base.</summary>
    private void SetAutoMixTone(IReadOnlyDictionary<string, double> values)
    {
        const ulong track = 0;
        var id = AutoMixToneDevice?.Id ?? AddDevice(track, "eq8", 0, "Auto Mix Tone");
        foreach (var (param, value) in values)
        {
            // Only gain parameters have their automation moved; other parameters change just their
            // base value.
            if (param.EndsWith("_gain")
                && Project.Master.Automation.FirstOrDefault(l => l.Target == AutomationTarget.Device(id, param) && l.Enabled) is { } lane)
            {
                // The change is measured against the value still stored, before SetDeviceParam
                // below overwrites it; a missing value counts as 0.
                var drift = value - AutoMixToneDevice!.Param(param).GetValueOrDefault();
                // A change below 1e-9 dB leaves the automation points untouched.
                if (Math.Abs(drift) > 1e-9)
                    SetAutomationPoints(track, lane.Target, lane.Points.Select(p => p with { Value = p.Value + drift }), SectionToneLabel);
            }
            SetDeviceParam(track, id, param, value);
        }
    }

    /// <summary>Whether a track still has a generic default name such as "Audio 3" or
    /// "Track 12".</summary>
    public static bool HasDefaultTrackName(TrackModel track)
        => DefaultTrackNamePattern.IsMatch(track.Name.Trim());

    /// <summary>Whether a track still carries a name the app gave it: the generic template, a
    /// track role's name, its instrument's default name (drum racks excepted), or the name of an
    /// audio file it plays.</summary>
    public bool IsUnnamedTrack(TrackModel track)
    {
        var name = track.Name.Trim();
        // Role names and the generic pattern both count as default names.
        if (HasDefaultTrackName(track) || TrackRoles.FromRoleName(name) is not null) return true;
        var instrument = track.Instrument;
        // A drum rack is exempt, so a track named after the drum rack's default name still counts
        // as named.
        if (instrument is not null && instrument.Type != "drumrack"
            && string.Equals(DeviceTypes.DefaultName(instrument.Type), name, StringComparison.OrdinalIgnoreCase)) return true;
        return TrackSamplePaths(track).Any(p => string.Equals(Path.GetFileNameWithoutExtension(p), name, StringComparison.OrdinalIgnoreCase));
    }
}
