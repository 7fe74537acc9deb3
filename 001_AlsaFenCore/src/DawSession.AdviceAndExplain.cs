/*
 * Turns analysis results into undoable project edits and prepares Explain renders. Drums to Rack
 * reads an audio clip's detected hits and builds a drum-rack MIDI track, plus a separate kick
 * track when a kick fit is given. Energy profile and target members read and write transport
 * settings and section markers. Arrangement advice is recomputed on every call, and one piece's
 * Fix runs inside a single Atomically step. Exciter Auto Set reads learned values from the engine
 * and writes clamped parameters, while the Explain helpers choose a beat range, a chain and a
 * rendered view, and run one pass at a time in a temp folder deleted afterwards.
 */
using System.Collections.Immutable;
using AlsaFen.Core;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Model;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AlsaFen.Core.Stems;
using AlsaFen.Engine;
using System.Linq;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    /// <summary>Drums to Rack: the drum hits of an audio clip land as a MIDI clip on a new
    /// drum-rack track; with a kick fit the kick splits out to its own Kick Designer track.</summary>
    internal DrumRackResult ApplyDrums(ulong trackId, ulong clipId, DrumPlan plan, bool fromStem, bool cached, double seconds, int? index = null)
    {
        var current = RequireAudioClip(trackId, clipId);
        var tempo = Project.Tempo;
        var (analysis, files, kickFit, summary) = plan;
        // Each piece's loudest hit level ranks the whole piece: snare hits at -20 and -10 dB give
        // Snare -10.
        var loudest = analysis.Hits.GroupBy(h => h.Piece).ToDictionary(g => g.Key, g => g.Max(h => h.LevelDb));
        // Only hits whose piece has a sample file are kept, and only if the piece's loudest level
        // reaches MinimumPieceLevelDb; they are ordered quietest piece first.
        var order = analysis.Hits
            .Where(h => files.ContainsKey(h.Piece))
            .Select(h => (Hit: h, Level: loudest.GetValueOrDefault(h.Piece)))
            .Where(p => p.Level >= MinimumPieceLevelDb)
            .OrderBy(p => p.Level).ToList();
        // With a kick fit, the kick is left out of the rack and gets its own track further down.
        bool toKick = kickFit is not null;

        // Without an explicit index, the rack goes right after the last track of the source
        // track's subtree, so a group's children stay together.
        var track = CreateTrack(TrackType.Midi, index ?? Project.IndexOfTrack(Project.Subtree(trackId)[^1].Id) + 1);
        var pads = ImmutableDictionary<int, string>.Empty;
        var parameters = ImmutableDictionary<string, double>.Empty;
        var summaryPads = new List<DrumPad>();
        // Files are walked in pad-note order, so the rack's pads fill in note order.
        foreach (var (piece, path) in files.OrderBy(f => DrumKitExtractor.PadOf(f.Key)))
        {
            if (toKick && piece == DrumPiece.Kick)
            {
                continue;
            }
            // Pad keys are zero-based from note 36, while choke names are one-based: a piece on
            // note 38 gets key 2 and parameter p3_choke.
            var pad = DrumKitExtractor.PadOf(piece) - 36;
            pads = pads.Add(pad, path);
            if (piece is DrumPiece.ClosedHat or DrumPiece.OpenHat)
            {
                // Close choke: a closed hi-hat cuts the open one's tail.
                parameters = parameters.SetItem($"p{pad + 1}_choke", 1);
            }
            // The hit count covers every hit of the piece, including hits the level filters later
            // drop.
            summaryPads.Add(new DrumPad(DrumKitExtractor.NameOf(piece), DrumKitExtractor.PadOf(piece),
                analysis.Hits.Count(h => h.Piece == piece), path));
        }
        UpdateTrack(track, rackTrack => rackTrack with
        {
            Instrument = new InstrumentModel(InstrumentModel.DrumRackType, parameters) { PadSamples = pads },
        }, DrumsToRackLabel);

        // Level here is the piece's loudest level, so MinDrumLevelDb keeps or drops whole pieces,
        // not single hits.
        var notes = ExplodeStemHits(current, order.Where(p => p.Level >= MinDrumLevelDb).Select(p => p.Hit), tempo, DrumKitExtractor.PadOf).ToList();
        // The id is read before PlaceClip, so the rack clip and the selection at the end use the
        // same id.
        var drumClipId = Project.NextClipId;
        PlaceClip(track, new MidiClipModel(drumClipId, current.Name + " Drums", current.Start, current.Length,
            notes.ToImmutableList(), notes.Count + 1, null), DrumsToRackLabel);
        ulong? kickTrack = null;
        ulong? kickClip = null;
        int noteCount = notes.Count;

        // The kick splits OUT: its own track, its own Kick Designer per the fit, and a MIDI
        // clip that PLAYS that voice.
        if (toKick)
        {
            // The kick track sits directly after the rack track.
            var kickTrackId = CreateTrack(TrackType.Midi, Project.IndexOfTrack(track) + 1);
            SetInstrument(kickTrackId, "kick");
            RenameTrack(kickTrackId, current.Name + " Kick");
            ApplyKickFit(kickTrackId, 0, files[DrumPiece.Kick], kickFit!);
            // Every kick hit maps to the kick's pad note; these hits passed MinimumPieceLevelDb
            // but not the MinDrumLevelDb filter.
            var kickNotes = ExplodeStemHits(current, order.Where(p => p.Hit.Piece == DrumPiece.Kick).Select(p => p.Hit),
                tempo, _ => DrumKitExtractor.PadOf(DrumPiece.Kick)).ToList();
            var kickId = Project.NextClipId;
            PlaceClip(kickTrackId, new MidiClipModel(kickId, current.Name + " Kick", current.Start, current.Length,
                kickNotes.ToImmutableList(), kickNotes.Count + 1, null), DrumsToRackLabel);
            kickTrack = kickTrackId;
            kickClip = kickId;
            noteCount += kickNotes.Count;
            // The kick's summary entry goes first, and the kick fit's summary replaces the plan's
            // summary.
            summaryPads.Insert(0, new DrumPad("Kick (Kick Designer)", DrumKitExtractor.PadOf(DrumPiece.Kick),
                analysis.Hits.Count(h => h.Piece == DrumPiece.Kick), files[DrumPiece.Kick]));
            summary = kickFit!.Summary;
        }
        // The rack clip is selected even when a kick track was also made.
        SelectClip(track, drumClipId);

        return new DrumRackResult(track, drumClipId, kickTrack, kickClip, summaryPads, noteCount, fromStem, cached, seconds, summary);
    }

    /// <summary>The energy profile the user kept, or null when none is set or it no longer parses.</summary>
    public ArrangeGenre? EnergyProfile
    {
        get
        {
            try
            {
                // A stored name that no longer parses reads as no profile instead of throwing.
                return EnergyTargets.ParseProfile(_transportSettings.EnergyProfile);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }

    public void SetEnergyProfile(ArrangeGenre? genre)
    {
        // A null genre stores null and clears the profile.
        UpdateTransportSettings(_transportSettings with { EnergyProfile = genre is null ? null : EnergyTargets.ProfileName(genre.Value) });
    }

    public void SetEnergyTarget(ulong markerId, double? target)
    {
        var marker = Project.Markers.FirstOrDefault(m => m.Id == markerId) ?? throw new ArgumentException("Unknown marker.");
        if (!marker.IsSection)
        {
            throw new ArgumentException("An energy target belongs to a section: a marker with a length.");
        }
        // Null clears the target, and any other value must be finite and within 0..1: 1.2 and NaN
        // both throw.
        if (target is double value && (!double.IsFinite(value) || value < 0 || value > 1))
        {
            throw new ArgumentException("Energy target must be 0..1.");
        }
        // An unchanged value returns before Update, so no empty undo step is recorded.
        if (marker.EnergyTarget == target)
        {
            return;
        }
        Update(p => p with { Markers = p.Markers.Replace(marker, marker with { EnergyTarget = target }) },
            target is null ? "Clear Energy Target" : "Set Energy Target");
    }

    public int ClearEnergyTargets()
    {
        // Counted before clearing, so the result is how many markers had a target; with none, no
        // undo step is made.
        int count = Project.Markers.Count(m => m.EnergyTarget is not null);
        if (count > 0)
        {
            Update(p => p with { Markers = p.Markers.Select(m => m with { EnergyTarget = null }).ToImmutableList() }, "Clear Energy Targets");
        }
        return count;
    }

    public ArrangementAdviceReport ArrangementAdvice(ArrangeGenre? genre = null, bool useProfile = true)
    {
        // An explicit genre wins; otherwise the saved profile is used only when useProfile is
        // true.
        return ArrangementAdvisor.Advise(Project, t => ArrangeRole(t).Role, genre ?? (useProfile ? EnergyProfile : null));
    }

    /// <summary>Applies the Fix of one piece of arrangement advice as a single undo step.</summary>
    public ArrangementAdvice ApplyAdvice(string id, ArrangeGenre? genre = null, bool useProfile = true, bool generate = true)
    {
        // Fixes are refused while transport or slot recording runs.
        if (_recordingActive || _slotRecording is not null)
        {
            throw new ArgumentException("Stop recording before fixing the arrangement.");
        }
        // Advice is rebuilt with the same genre arguments, so ids match the list the caller read;
        // an id gone from the fresh list throws.
        var advice = ArrangementAdvice(genre, useProfile).Advice.FirstOrDefault(a => a.Id == id)
            ?? throw new ArgumentException("No such advice now: read the advice again (the arrangement changed or the problem is gone).");
        var fix = advice.Fix ?? throw new ArgumentException("This advice has no Fix: " + advice.Text);
        // A transition Fix runs only when the caller allows generation.
        if (fix.Kind == AdviceFixKind.Transition && !generate)
        {
            throw new ArgumentException("Generating a transition stays local: use Fix in the Arrangement Advice window of the app.");
        }

        var label = "Fix: " + fix.Label;
        Atomically(label, () =>
        {
            switch (fix.Kind)
            {
                case AdviceFixKind.AddLayer:
                    // A donor id of 0 means no donor section: the layer is switched back on in the
                    // range; otherwise it is copied from the donor.
                    if (fix.DonorMarkerId == 0)
                    {
                        SetLayerEnabled(fix.TrackId, fix.From, fix.To, true, label);
                    }
                    else
                    {
                        RepeatLayer(fix.TrackId, fix.DonorMarkerId, fix.From, fix.To, label);
                    }
                    break;
                case AdviceFixKind.MuteLayer:
                    SetLayerEnabled(fix.TrackId, fix.From, fix.To, false, label);
                    break;
                case AdviceFixKind.Shorten:
                    // Shorten removes the beat range From..To.
                    DeleteRange(fix.From, fix.To, null);
                    break;
                case AdviceFixKind.Transition:
                    // Transitions use the first effect name in TransitionFx.Names, sized by
                    // fix.Bars and placed at fix.From.
                    GenerateTransition(TransitionFx.Names[0], fix.Bars, fix.From, null, 1, false);
                    break;
            }
            return true;
        });
        return advice;
    }

    private void SetLayerEnabled(ulong trackId, double from, double to, bool enabled, string label)
    {
        // Checked before Update, so a stale Fix fails with an advice message.
        if (Project.FindTrack(trackId) is null)
        {
            throw new ArgumentException("The track of this Fix is gone: read the advice again.");
        }
        Update(p => ArrangementLayers.SetEnabled(p, trackId, from, to, enabled), label);
    }

    private void RepeatLayer(ulong trackId, ulong donorMarkerId, double from, double to, string label)
    {
        // The donor must still exist and still be a section marker.
        var donor = Project.Markers.FirstOrDefault(m => m.Id == donorMarkerId && m.IsSection)
            ?? throw new ArgumentException("The section this Fix copies from is gone: read the advice again.");
        if (Project.FindTrack(trackId) is null)
        {
            throw new ArgumentException("The track of this Fix is gone: read the advice again.");
        }
        Update(p => ArrangementLayers.Repeat(p, trackId, donor, from, to), label);
    }

    /// <summary>Exciter Auto Set: what the Exciter learned while the track played, turned
    /// into its settings for the chosen target, in one undo step.</summary>
    public AlsaFen.Core.Model.ExciterAutoSet.Result AutoSetExciter(ulong trackId, ulong deviceId)
    {
        var device = RequireDevice(trackId, deviceId);
        if (device.Type != "exciter")
        {
            throw new ArgumentException("The device is not an Exciter.");
        }
        // The device must have an engine slot, since the learned values are read from that slot.
        int slot = DeviceSlot(trackId, deviceId) ?? throw new InvalidOperationException("The Exciter is not loaded.");

        double Learned(int id) => _engine.GetDeviceParam(trackId, slot, id);

        // Written as a negated comparison, so NaN also counts as nothing learned.
        if (!(Learned(209) >= 1))
        {
            throw new InvalidOperationException("Nothing learned yet: switch Learn on and play the track for a few seconds.");
        }
        // The learned data is 64 spectrum values from ExciterLayout.Learned onward and 4 levels
        // from ExciterLayout.LearnedCrest onward.
        var spectrum = Enumerable.Range(0, 64).Select(i => Learned(ExciterLayout.Learned + i)).ToArray();
        var levels = Enumerable.Range(0, 4).Select(i => Learned(ExciterLayout.LearnedCrest + i)).ToArray();
        // The device's target parameter is rounded to an int, and an unset target counts as 1.
        var result = ExciterAutoSet.Compute(spectrum, levels, (int)Math.Round(device.Param("target") ?? 1));

        var values = device.Params.ToBuilder();
        // Only parameters that both the device declares and the result names are written, each
        // clamped to its declared range: 1.5 on a 0..1 parameter becomes 1.
        foreach (var param in DeviceParameters(trackId, deviceId).Where(p => result.Values.ContainsKey(p.Id)))
        {
            double value = Math.Clamp(result.Values[param.Id], param.Min, param.Max);
            TouchAutomated(trackId, AutomationTarget.Device(deviceId, param.Id), value);
            values[param.Id] = value;
        }
        var next = values.ToImmutable();
        // All new values land in one UpdateDevices call, so Auto Set is a single undo step.
        UpdateDevices(trackId, devices => devices.ConvertAll(d => d.Id == deviceId ? d with { Params = next } : d), "Exciter Auto Set");
        return result;
    }

    public bool IsExplaining { get; private set; }

    /// <summary>The progress of the Explain currently rendering, 0..1 - for the app
    /// status bar - or null when none is running.</summary>
    public double? ExplainProgress
    {
        get
        {
            // Read with Volatile because the running pass writes the field; the -1 written at its
            // end reads as null.
            double p = System.Threading.Volatile.Read(ref _explainProgress);
            return p >= 0 ? p : null;
        }
    }

    public void CancelExplain()
    {
        // Does nothing when no pass is running, because _explainCancel is null then.
        _explainCancel?.Cancel();
    }

    /// <summary>How many times this session rendered for an Explain Chain.</summary>
    internal int ExplainRendersForTests { get; private set; }
    internal Func<int, ExplainFeatures, ExplainFeatures>? ExplainMeasuredForTests { get; set; }

    /// <summary>The explain range: the explicit range when one is given, else the loop when
    /// it is on, else four bars from the play head (never inside the mastering block).
    /// A range above 16 bars is cut to its first 16 bars, and the cut is reported.</summary>
    internal (double From, double To, bool Cut) ExplainRange(double? from, double? to)
    {
        double bar = Project.TimeSignature.BeatsPerBar;
        double right;
        double end;
        if (from is not null || to is not null)
        {
            // A missing from defaults to beat 0, and a missing to defaults to four bars after
            // from: in 4/4, from 8 gives to 24.
            right = from ?? 0;
            end = to ?? (right + 4 * bar);
            if (!double.IsFinite(right) || !double.IsFinite(end) || right < 0)
            {
                throw new ArgumentException("from and to must be beats from 0.");
            }
            if (end <= right)
            {
                throw new ArgumentException("to must be after from.");
            }
        }
        else if (Project.Loop.Enabled)
        {
            (right, end) = (Project.Loop.Start, Project.Loop.End);
        }
        else
        {
            // The play head snaps down to its bar start, and 1e-9 absorbs rounding: beat
            // 7.9999999999 in 4/4 gives 8, not 4; a negative beat counts as 0.
            right = Math.Floor(Math.Max(0, _engine.GetTransportState().Beat) / bar + 1e-9) * bar;
            // A play head ON the mastering block would answer nothing but the
            // mastering block: step back to ITS last four bars, so "what is the
            // chain doing" reads the song it belongs to.
            if (MasteringEnd > 0 && right >= MasteringEnd)
            {
                // MasteringEnd is rounded up to a bar, then four bars are taken off, never below
                // 0: in 4/4, an end at 62 gives 64 - 16 = 48.
                right = Math.Max(0, Math.Ceiling(MasteringEnd / bar - 1e-9) * bar - 4 * bar);
            }
            end = right + 4 * bar;
        }

        // The loop range is not validated like an explicit one; any range over 16 bars is capped:
        // a 0–80 loop in 4/4 gives 0–64 with Cut true.
        bool cut = end - right > 16 * bar + 1e-9;
        return (right, cut ? right + 16 * bar : end, cut);
    }

    /// <summary>The chain an Explain walks: the master's (track id 0) or a track's
    /// devices and racks, under the name the answer shows.</summary>
    private (string Name, ImmutableList<DeviceModel> Devices, ImmutableList<DeviceRackModel> Racks)
        ExplainTarget(Project project, ulong trackId)
    {
        // Track id 0 stands for the master chain.
        if (trackId == 0)
            return ("Master", project.Master.Devices, project.Master.Racks);
        var track = project.FindTrack(trackId) ?? throw new ArgumentException($"Unknown track id {trackId}.");
        if (track.IsFrozen)
        {
            throw new ArgumentException("Unfreeze the track first: a frozen track plays its render, not its devices.");
        }
        return (track.Name, track.Devices, track.Racks);
    }

    /// <summary>The project as an Explain pass renders it: no track soloed, the given track
    /// muted, and the devices of the walked track (or the master) mapped when asked.</summary>
    private static AlsaFen.Core.Model.Project ExplainView(AlsaFen.Core.Model.Project project, ulong trackId,
        System.Func<AlsaFen.Core.Model.DeviceModel, AlsaFen.Core.Model.DeviceModel>? devices = null, ulong? muted = null)
    {
        // Solo is cleared on every track so a solo elsewhere cannot silence the render; the device
        // mapping touches only the walked track.
        var tracks = System.Collections.Immutable.ImmutableList.ToImmutableList(System.Linq.Enumerable.Select(project.Tracks, t =>
        {
            if (t.Solo)
            {
                t = t with { Solo = false };
            }
            if (muted != null && t.Id == muted)
            {
                t = t with { Mute = true };
            }
            return devices == null || t.Id != trackId ? t : t with
            {
                Devices = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(t.Devices, devices)).ToImmutableList()
            };
        }));
        // The master's devices are mapped only when the master itself is the walked chain.
        var master = devices == null || trackId != 0 ? project.Master : project.Master with
        {
            Devices = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(project.Master.Devices, devices)).ToImmutableList()
        };
        return project with { Tracks = tracks, Master = master };
    }

    /// <summary>The shared tail of every Explain pass: one pass at a time, a private temp
    /// folder the renders die in, and progress the app status bar reads through
    /// ExplainProgress.</summary>
    private async Task<T> ExplainAsync<T>(double from, double to, int renders, IProgress<double>? progress, CancellationToken cancel,
        Func<Project, ExplainRun, Task<T>> work)
    {
        // A second pass started while one runs throws, and the first keeps running.
        if (IsExplaining)
        {
            throw new InvalidOperationException("Explain Chain is already rendering.");
        }

        // Plugin states are captured before Project is read, and the work gets this one snapshot
        // even if the session changes while it renders.
        CapturePluginStates();
        var project = Project;
        // The sample rate falls back to 48000 when the engine reports 0.
        var format = new AudioExportOptions(from, to, Engine.SampleRate > 0 ? Engine.SampleRate : 48000u,
            AudioExportFormat.Wav, AudioExportEncoding.Float32, false, 0, false, AudioNormalization.None, -14);
        // A fresh Guid per pass keeps each pass's render files apart.
        var folder = Path.Combine(Path.GetTempPath(), $"gas-explain-{Guid.NewGuid():N}");
        Directory.CreateDirectory(folder);

        IsExplaining = true;
        Volatile.Write(ref _explainProgress, 0);
        // The linked source cancels on the caller's token or on CancelExplain; finally clears
        // _explainCancel, and the source is disposed when the method ends.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        try
        {
            _explainCancel = cts;
            // At least one render is assumed, even when the caller passes 0 or less.
            return await work(project, new ExplainRun(this, folder, format, Math.Max(1, renders), progress, cts.Token));
        }
        finally
        {
            IsExplaining = false;
            Volatile.Write(ref _explainProgress, -1);
            _explainCancel = null;
            try
            {
                // Deletes the folder with every render left in it.
                Directory.Delete(folder, true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A stray temp folder left is not worth failing an answer over.
            }
        }
    }

    private static string ExplainBars(Project project, double from, double to)
    {
        double bar = project.TimeSignature.BeatsPerBar;
        // Bar numbers are one-based, and the end bar is rounded up: in 4/4, 8..16 gives "bars 3–4"
        // and 8..12 gives "bar 3".
        int first = (int)Math.Floor(from / bar + 1e-9) + 1;
        int last = Math.Max(first, (int)Math.Ceiling(to / bar - 1e-9));
        return first == last ? $"bar {first}" : $"bars {first}–{last}";
    }
}
