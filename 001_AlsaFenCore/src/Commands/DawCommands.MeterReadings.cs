/*
 * Reshapes offline analysis results and live engine readings into JSON for the assistant, and
 * registers raw MIDI2/SysEx8 and MIDI-routing commands. AnalysisJson rewrites an offline analysis
 * into rounded, finite numbers. MeasureAsync switches on the engine analyzers for the chosen
 * tracks and the master (id 0), then polls them for a set time. Each poll adds sums or band powers
 * into a MeterTrack through AddLevels or AddBands, and Reading then turns those totals into dB.
 * The MIDI commands check every field before handing the payload to the engine.
 */
namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    /// <summary>Numbers as the assistant reads them: dB to one decimal, clamped finite.</summary>
    private static System.Text.Json.Nodes.JsonArray Rounded(System.Collections.Generic.IEnumerable<double> values) => new(values.Select(v =>
        (System.Text.Json.Nodes.JsonNode?)Math.Round(Math.Clamp(double.IsFinite(v) ? v : -120, -120, 24), 1)).ToArray());

    /// <summary>The assistant-facing shape of an analysis.</summary>
    private static System.Text.Json.Nodes.JsonObject AnalysisJson(DawSession.OfflineAnalysis x, double beatsPerBar, bool trackSpectrum)
    {
        var m = x.Master;
        return new()
        {
            ["from"] = x.From,
            ["to"] = x.To,
            ["seconds"] = Math.Round(x.Seconds, 2),
            ["master"] = new System.Text.Json.Nodes.JsonObject
            {
                ["lufs"] = Lufs(m.IntegratedLufs),
                ["truePeakDb"] = Math.Round(Math.Max(-120, m.TruePeakDb), 1),
                ["lra"] = double.IsFinite(m.LoudnessRange) ? Math.Round(m.LoudnessRange, 1) : null,
                ["maxShortTermLufs"] = Lufs(x.MaxShortTermLufs),
                ["maxMomentaryLufs"] = Lufs(x.MaxMomentaryLufs),
                ["correlation"] = Math.Round(m.Correlation, 2),
                ["lowCorrelation"] = Math.Round(m.LowCorrelation, 2),
                ["bandsDb"] = Rounded(m.SpectrumDb),
            },
            ["centers"] = new System.Text.Json.Nodes.JsonArray(
                AlsaFen.Core.External.ThirdOctaveAnalyzer.Centers.Select(c => (System.Text.Json.Nodes.JsonNode?)c).ToArray()),
            ["bands"] = new System.Text.Json.Nodes.JsonArray(AlsaFen.Core.AutoMix.AutoMixBands.Names
                .Zip(AlsaFen.Core.AutoMix.AutoMixBands.Ranges)
                .Select(b => (System.Text.Json.Nodes.JsonNode?)($"{b.First} ({b.Second})")).ToArray()),
            ["tracks"] = new System.Text.Json.Nodes.JsonArray(x.Tracks.Select(t =>
            {
                // A silent track keeps only its id, its name, a null lufs and a silent flag, and
                // it returns early. So none of the peak, crest, correlation or band fields appear
                // for it.
                bool silent = t.Features.IsSilent;
                var node = new System.Text.Json.Nodes.JsonObject
                {
                    ["trackId"] = t.TrackId,
                    ["name"] = t.Name,
                    ["lufs"] = silent ? null : Lufs(t.Features.LevelLufs),
                };
                if (silent)
                {
                    node["silent"] = true;
                    return (System.Text.Json.Nodes.JsonNode?)node;
                }
                // These are filled only for audible tracks. Peak, crest and the band levels come
                // from Features, while true peak, correlation and the spectrum come from Audio.
                node["peakDb"] = Math.Round(t.Features.PeakDb, 1);
                node["truePeakDb"] = Math.Round(t.Audio.TruePeakDb, 1);
                node["crestDb"] = Math.Round(t.Features.CrestDb, 1);
                node["activeShare"] = Math.Round(t.Features.ActiveShare, 2);
                node["correlation"] = Math.Round(t.Audio.Correlation, 2);
                node["bandsDb"] = Rounded(t.Features.BandLevelDb);
                // bandsDb is written for every audible track, but the finer spectrumDb is added
                // only when trackSpectrum is set.
                if (trackSpectrum) node["spectrumDb"] = Rounded(t.Audio.SpectrumDb);
                return node;
            }).ToArray()),
            ["skipped"] = new System.Text.Json.Nodes.JsonArray(x.Skipped.Select(k => (System.Text.Json.Nodes.JsonNode?)new System.Text.Json.Nodes.JsonObject
            {
                // Skipped tracks carry their reason string through unchanged.
                ["trackId"] = k.TrackId, ["name"] = k.Name, ["why"] = k.Reason,
            }).ToArray()),
            ["conflicts"] = new System.Text.Json.Nodes.JsonArray(x.Conflicts.Take(16).Select(c => (System.Text.Json.Nodes.JsonNode?)new System.Text.Json.Nodes.JsonObject
            {
                // Only the first 16 conflicts are listed, in the order x.Conflicts yields them.
                ["a"] = c.A, ["b"] = c.B, ["nameA"] = c.NameA, ["nameB"] = c.NameB,
                ["band"] = c.BandName, ["range"] = c.BandRange,
                ["score"] = Math.Round(c.Score, 2), ["timeShare"] = Math.Round(c.TimeShare, 2),
            }).ToArray()),
            ["sections"] = new System.Text.Json.Nodes.JsonArray(x.Sections.Select(e => (System.Text.Json.Nodes.JsonNode?)new System.Text.Json.Nodes.JsonObject
            {
                // Section peaks are raised to MeterFloorDb before rounding, so silence never
                // becomes -inf. Energy turns into null when it is not finite.
                ["markerId"] = e.MarkerId, ["name"] = e.Name, ["start"] = e.Start, ["end"] = e.End,
                ["lufs"] = Lufs(e.Lufs), ["peakDb"] = Math.Round(Math.Max(MeterFloorDb, e.PeakDb), 1),
                ["maxShortTermLufs"] = Lufs(e.MaxShortTermLufs),
                ["energy"] = double.IsFinite(e.Energy) ? Math.Round(e.Energy, 2) : null,
                ["note"] = e.Note,
            }).ToArray()),
            ["bars"] = new System.Text.Json.Nodes.JsonArray(x.Bars.Select(e => (System.Text.Json.Nodes.JsonNode?)new System.Text.Json.Nodes.JsonObject
            {
                // Dividing Start by beatsPerBar gives a 1-based bar number. For example, Start 8
                // with 4 beats per bar gives floor(2) + 1 = bar 3. The 1e-9 keeps a quotient such
                // as 1.9999999999 from dropping to the previous bar.
                ["bar"] = (int)Math.Floor(e.Start / beatsPerBar + 1e-9) + 1,
                ["lufs"] = Lufs(e.Lufs), ["peakDb"] = Math.Round(Math.Max(MeterFloorDb, e.PeakDb), 1),
            }).ToArray()),
            ["notes"] = new System.Text.Json.Nodes.JsonArray(x.Notes.Select(n => (System.Text.Json.Nodes.JsonNode?)n).ToArray()),
        };
    }

    /// <summary>Live meters.</summary>
    private static async System.Threading.Tasks.Task<System.Text.Json.Nodes.JsonNode?> MeasureAsync(CommandArgs a, DawSession s, bool spectrum)
    {
        // The duration defaults to 1 second and must be finite and within 0.2–10. The IsFinite
        // test also rejects NaN, which would slip past both comparisons.
        double seconds = a.OptionalNumber("seconds") ?? 1.0;
        if (!double.IsFinite(seconds) || seconds < 0.2 || seconds > 10) throw new ArgumentException("seconds must be 0.2-10.");
        // Duplicate ids collapse in the set, so [5, 5] asks for a single track.
        HashSet<ulong>? wanted = a.Has("trackIds")
            ? a.Json("trackIds").AsArray().Select(n => n!.GetValue<ulong>()).ToHashSet()
            : null;
        var tracks = s.Project.Tracks.Where(t => wanted == null || wanted.Contains(t.Id))
            .Select(t => new MeterTrack(t.Id, t.Name)).ToList();
        // If any requested id matches no project track, fewer tracks are found than were asked
        // for, and the call fails.
        if (wanted != null && tracks.Count != wanted.Count) throw new ArgumentException("Unknown track id.");
        // The master uses id 0 and has no name. It goes last in the polling list but is reported
        // apart from the tracks.
        var master = new MeterTrack(0, null);
        var all = tracks.Append(master).ToList();
        var transport = s.GetTransportState();
        var result = new System.Text.Json.Nodes.JsonObject
        {
            ["playing"] = transport.Playing,
            ["beat"] = Math.Round(transport.Beat, 3),
            ["seconds"] = 0.0,
        };
        // Band centres appear only in spectrum mode, so that each bandsDb index can be matched to
        // a frequency.
        if (spectrum) result["centers"] = new System.Text.Json.Nodes.JsonArray(
            AlsaFen.Core.External.ThirdOctaveAnalyzer.Centers.Select(c => (System.Text.Json.Nodes.JsonNode?)c).ToArray());
        // When the transport is stopped, no analyzer is switched on. The result has empty tracks,
        // seconds 0 and no master entry.
        if (!transport.Playing)
        {
            result["tracks"] = new System.Text.Json.Nodes.JsonArray();
            result["note"] = "Nothing is playing: start the transport, then measure.";
            return result;
        }
        var engine = s.Engine;
        var analyzer = spectrum ? new AlsaFen.Core.External.ThirdOctaveAnalyzer() : null;
        // The sample buffers are shared by every track and every poll, and ReadTrackSignal reports
        // how many entries it filled.
        var left = new float[MaxMatrixCells];
        var right = new float[MaxMatrixCells];
        // This holds only the ids whose analyzer was switched on, so the finally block turns off
        // exactly those, even if enabling fails partway.
        var using_ = new List<ulong>();
        var watch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            foreach (var t in all)
            {
                engine.UseTrackAnalyzer(t.Id, true);
                using_.Add(t.Id);
            }
            // The stopwatch restarts after this pause, so the wait is not counted in the measured
            // time.
            await System.Threading.Tasks.Task.Delay(100).ConfigureAwait(true);
            if (!spectrum) s.TakeMeter(0); // Anything from before is stale.
            watch.Restart();
            // Each pass reads every track and then sleeps 90 or 40 ms. The loop checks the time
            // only between passes, so it can run past the requested duration, which is why the
            // elapsed time is reported rather than the request.
            while (watch.Elapsed.TotalSeconds < seconds)
            {
                foreach (var t in all)
                {
                    if (analyzer != null) AddBands(t, analyzer.Read(engine, t.Id));
                    else AddLevels(t, engine, left, right);
                }
                // In level mode the master true peak is the largest of the left and right readings
                // over every pass.
                if (!spectrum) master.TruePeak = Math.Max(master.TruePeak, MaxTruePeak(s));
                await System.Threading.Tasks.Task.Delay(spectrum ? 90 : 40).ConfigureAwait(true);
            }
        }
        finally
        {
            // Analyzers are switched off on every exit, including cancellation or an engine error
            // during the loop.
            foreach (var tid in using_) engine.UseTrackAnalyzer(tid, false);
        }
        result["seconds"] = Math.Round(watch.Elapsed.TotalSeconds, 2);
        result["tracks"] = new System.Text.Json.Nodes.JsonArray(
            tracks.Select(t => Reading(t, spectrum, withName: true)).ToArray()!);
        var summary = Reading(master, spectrum, withName: false);
        // The true peak is reported only in level mode, because spectrum mode never samples it.
        if (!spectrum) summary["truePeakDb"] = Db(master.TruePeak);
        result["master"] = summary;
        return result;
    }

    private static double MaxTruePeak(DawSession s)
    {
        // Each call takes the current master meter reading. The larger channel of the true peak is
        // returned as a linear value.
        var r = s.TakeMeter(0);
        return Math.Max(r.TruePeakLeft, r.TruePeakRight);
    }

    private static void AddLevels(MeterTrack t, AlsaFen.Engine.AudioEngine engine, float[] left, float[] right)
    {
        int n;
        // Engine, disposal and argument errors skip this read and leave the totals unchanged. Any
        // other exception ends the measurement.
        try { n = engine.ReadTrackSignal(t.Id, left, right); }
        catch (Exception ex) when (ex is AlsaFen.Engine.EngineException or ObjectDisposedException or ArgumentException)
        { return; }
        // The loop keeps the largest absolute sample, each channel's sum of squares and the sum of
        // L·R. Frames counts the samples so Reading can average them.
        for (int i = 0; i < n; i++)
        {
            double l = left[i], r = right[i];
            t.Peak = Math.Max(t.Peak, Math.Max(Math.Abs(l), Math.Abs(r)));
            t.Left += l * l;
            t.Right += r * r;
            t.Cross += l * r;
        }
        t.Frames += n;
    }

    private static void AddBands(MeterTrack t, double[]? bands)
    {
        if (bands is null) return;
        // The power array is sized on the first read that is not null.
        t.Bands ??= new double[bands.Length];
        for (int i = 0; i < bands.Length; i++)
            t.Bands[i] += Math.Pow(10.0, bands[i] / 10.0); // Average in power, report as dB.
        // Reads counts only reads that returned bands, and Reading divides by it to get the mean
        // power.
        t.Reads++;
    }

    private static System.Text.Json.Nodes.JsonObject Reading(MeterTrack t, bool spectrum, bool withName)
    {
        var node = new System.Text.Json.Nodes.JsonObject();
        if (withName)
        {
            node["trackId"] = t.Id;
            node["name"] = t.Name;
        }
        if (spectrum)
        {
            // The mean power is floored at 1e-12 (-120 dB) and then clamped to -90..6 dB. Using
            // the numbers above: (0.1 + 0.01) / 2 = 0.055, which gives -12.6 dB. A track that was
            // never read reports null.
            node["bandsDb"] = t.Bands is not null
                ? new System.Text.Json.Nodes.JsonArray(t.Bands.Select(b =>
                    (System.Text.Json.Nodes.JsonNode?)Math.Round(Math.Clamp(10.0 * Math.Log10(Math.Max(1e-12, b / t.Reads)), -90, 6), 1)).ToArray())
                : null;
            return node;
        }
        // Math.Max keeps the division safe when nothing was read. The sums are then zero, so RMS
        // drops to the floor and balance and correlation become null.
        long n = Math.Max(1, t.Frames);
        double dl = t.Left / n, dr = t.Right / n;
        node["peakDb"] = Db(t.Peak);
        // RMS is the square root of the two channels' mean squares averaged together. For example,
        // dl = dr = 0.01 gives 0.1, which is -20 dB.
        node["rmsDb"] = Db(Math.Sqrt((dl + dr) / 2.0));
        // A positive balance means the left channel is louder. It uses 10·log10 because dl and dr
        // are powers: dl = 0.02 and dr = 0.01 give +3.0 dB.
        node["balanceDb"] = dl > 0 && dr > 0 ? Math.Round(10.0 * Math.Log10(dl / dr), 1) : null;
        // Correlation is the normalised mean of L·R. It is 1 for identical channels, -1 for
        // inverted ones and near 0 for unrelated ones.
        node["correlation"] = dl > 0 && dr > 0 ? Math.Round(t.Cross / n / Math.Sqrt(dl * dr), 2) : null;
        return node;
    }

    /// <summary>Finite JSON number for a level; silence is the floor, not <c>-inf</c>.</summary>
    private static double Db(double linear) =>
        linear > 0 ? Math.Max(MeterFloorDb, Math.Round(20.0 * Math.Log10(linear), 1)) : MeterFloorDb;

    private static void RegisterMidiExtended(CommandRegistry r, DawSession s)
    {
        r.Register(new CommandInfo("midi.clearExtendedInput", "Clear MIDI2 / SysEx8 Input",
            "Discard queued and partial extended MIDI; notes and System input continue.",
            Array.Empty<CommandParameter>(), "null", false),
            _ => { s.ClearMidiExtendedInput(); return null; });
        r.Register(new CommandInfo("midi.sendSysEx8", "Send Hardware SysEx8",
            "Send complete binary payload to an explicit MIDI2 output; no F0/F7 framing or Undo.", new[]
            {
                Param("outputId", CommandParamType.String, "MIDI2 output ID from midi.listOutputs.", true),
                Param("bytes", CommandParamType.Json, "1..4096 integer bytes0..255.", true),
                Param("group", CommandParamType.Integer, "UMP group0..15, default0.", false),
                Param("streamId", CommandParamType.Integer, "Stream ID0..255, default0.", false),
            }, "{ sentBytes }", false) { AllowSyncInActionMacros = true }, a =>
            {
                // Group and stream default to 0. The bytes argument must be a JSON array of 1 to
                // MaxMatrixCells entries before its values are read.
                int group = a.Integer("group", 0), stream = a.Integer("streamId", 0);
                if (group is < 0 or > 15 || stream is < 0 or > 255 || (a.Json("bytes") is not System.Text.Json.Nodes.JsonArray array
                    || array.Count is < 1 or > DawCommands.MaxMatrixCells))
                    throw new ArgumentException("SysEx8 requires group0..15, stream0..255 and payload1..4096 bytes.");
                var values = a.IntegerList("bytes");
                // Each value is range-checked first, so the byte cast below never wraps. For
                // example, 256 is rejected rather than sent as 0.
                if (values.Any(v => v is < 0 or > 255)) throw new ArgumentException("Payload bytes must be integers0..255.");
                byte[] payload = values.Select(v => (byte)v).ToArray();
                s.Engine.SendMidiSysEx8(a.String("outputId"), payload, (byte)group, (byte)stream);
                return new System.Text.Json.Nodes.JsonObject { ["sentBytes"] = payload.Length };
            });
        r.Register(new CommandInfo("midi.sendMidi2", "Send Hardware MIDI2",
            "Send one raw64-bit Channel Voice UMP to an explicit MIDI2 output. No precision conversion or Undo.", new[]
            {
                Param("outputId", CommandParamType.String, "MIDI2 output ID from midi.listOutputs.", true),
                Param("words", CommandParamType.Json, "Exactly two unsigned32-bit integer words (MT4, status7 reserved).", true),
            }, "{ sentWords }", false) { AllowSyncInActionMacros = true }, a =>
            {
                // The input must be exactly two words, and each is read as a number.
                if (a.Json("words") is not System.Text.Json.Nodes.JsonArray array || array.Count != 2)
                    throw new ArgumentException("Exactly two MIDI2 words required.");
                uint[] words = new uint[2];
                for (int i = 0; i < 2; i++)
                {
                    double value = a.NumberOf(array[i], "UMP word");
                    // Fractions such as 1.5, negative numbers and anything above uint.MaxValue are
                    // rejected, so the uint cast is exact.
                    if (value != Math.Floor(value) || value is < 0 or > uint.MaxValue)
                        throw new ArgumentException("UMP words must be unsigned32-bit integers.");
                    words[i] = (uint)value;
                }
                s.Engine.SendMidi2(a.String("outputId"), words);
                return new System.Text.Json.Nodes.JsonObject { ["sentWords"] = 2 };
            });
    }

    private static void RegisterMidiFrom(CommandRegistry r, DawSession s)
    {
        r.Register(new(
            "device.setMidiFrom", "Set MIDI From",
            "Let an audio effect that plays notes (Harmonizer, Physical Resonator, Spectral Resonator, Spectral Time, Volume Shaper, Pitch Shifter — also inside a rack) play another MIDI track's notes (its clips and live input) instead of its own track's. sourceTrackId 0 returns to its own track.",
            new[] { TrackIdParam, DeviceIdParam, Param("sourceTrackId", CommandParamType.Integer, "MIDI track to take notes from (0 — its own track).", true) },
            "null", true),
            a =>
            {
                // Source id 0 is passed on as null, which returns the device to its own track's
                // notes.
                ulong sourceTrackId = a.Id("sourceTrackId");
                s.SetDeviceMidiFrom(a.Id("trackId"), a.Id("deviceId"), sourceTrackId == 0 ? null : sourceTrackId);
                return null;
            });
    }
}
