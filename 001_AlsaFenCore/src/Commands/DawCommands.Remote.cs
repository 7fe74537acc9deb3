/*
 * Registers the rack, remote-helper and render-queue commands with a CommandRegistry. Each handler
 * reads its arguments from `a`, calls the captured DawSession `s`, and returns a JSON node or
 * null. The XY-pad and work-time commands build their replies with the public helpers XyPadsJson
 * and WorkTimeJson. Render jobs pass through RenderJobJson and ParseRenderJob in both directions.
 * render.addJob, render.updateJob and project.exportStems all build their RenderJob through
 * ParseRenderJob; only render.updateJob passes the current job as the base.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    // ---- Racks --------------------------------------------------------

    static void RegisterRacks(CommandRegistry r, DawSession s)
    {
        // Shared by every rack command that targets an existing rack, so the rack id is always
        // required and always described the same way.
        var rackParam = Param("rackId", CommandParamType.Integer,
            "Rack id (its Macro Rack controller).", true);

        // Lists each rack of the track with its chains and device ids. A chain whose MidiZone is
        // null is reported with the full range rather than null: keys 0 to 127, velocities 1 to
        // 127 and all fades 0.
        r.Register(
            new CommandInfo("rack.list", "List Racks", "Serial device groups on this channel.",
                [TrackIdParam]),
            a => new JsonArray(s.RacksOf(a.Id("trackId")).Select(x => (JsonNode)new JsonObject
            {
                ["rackId"] = x.Id, ["name"] = x.Name, ["bypass"] = x.Bypass,
                ["instrument"] = x.IsInstrument, ["parallel"] = x.IsParallel,
                ["parentRackId"] = x.ParentRackId,
                ["chains"] = new JsonArray(x.Chains.Select(c => (JsonNode)new JsonObject
                {
                    ["chainId"] = c.Id, ["name"] = c.Name,
                    ["midiZone"] = new JsonObject
                    {
                        ["keyLow"] = c.MidiZone?.KeyLow ?? 0,
                        ["keyHigh"] = c.MidiZone?.KeyHigh ?? 127,
                        ["velocityLow"] = c.MidiZone?.VelocityLow ?? 1,
                        ["velocityHigh"] = c.MidiZone?.VelocityHigh ?? 127,
                        ["keyFadeLow"] = c.MidiZone?.KeyFadeLow ?? 0,
                        ["keyFadeHigh"] = c.MidiZone?.KeyFadeHigh ?? 0,
                        ["velocityFadeLow"] = c.MidiZone?.VelocityFadeLow ?? 0,
                        ["velocityFadeHigh"] = c.MidiZone?.VelocityFadeHigh ?? 0,
                    },
                    ["deviceIds"] = new JsonArray(c.Devices.Select(id => (JsonNode)JsonValue.Create(id)!).ToArray()),
                }).ToArray()),
                ["deviceIds"] = new JsonArray(x.Devices.Select(id => (JsonNode)JsonValue.Create(id)!).ToArray()),
            }).ToArray()));

        // deviceIds must arrive as a JSON array, otherwise an ArgumentException is thrown before
        // CreateRack runs. Each element is read as an unsigned integer. When name is absent, null
        // is passed so the session chooses the name. The reply carries the id that CreateRack
        // returns.
        r.Register(
            new CommandInfo("rack.create", "Group Devices",
                "Group a consecutive range into a serial rack with eight macros.", new[]
                {
                    TrackIdParam,
                    Param("deviceIds", CommandParamType.Json, "Consecutive device ids; instrument is 0.", true),
                    Param("name", CommandParamType.String, "Rack name.", false),
                }, "{ rackId }", Undoable: true),
            a => new JsonObject
            {
                ["rackId"] = s.CreateRack(
                    a.Id("trackId"),
                    ((a.Json("deviceIds") as JsonArray ?? throw new ArgumentException("deviceIds must be an array."))
                        .Select(n => n!.GetValue<ulong>()).ToArray()),
                    a.Has("name") ? a.String("name") : null),
            });

        // The name is required and passed through as given.
        r.Register(
            new CommandInfo("rack.rename", "Rename Rack", "Set rack name.", new[]
            {
                TrackIdParam, rackParam, Param("name", CommandParamType.String, "Name.", true),
            }, Undoable: true),
            a => { s.RenameRack(a.Id("trackId"), a.Id("rackId"), a.String("name")); return null; });

        // Only the rack's own bypass flag is set here. Per-device flags are left to the session.
        r.Register(
            new CommandInfo("rack.setBypass", "Rack Bypass",
                "Bypass members without changing their individual flags.", new[]
                {
                    TrackIdParam, rackParam, Param("bypass", CommandParamType.Boolean, "Bypass.", true),
                }, Undoable: true),
            a => { s.SetRackBypass(a.Id("trackId"), a.Id("rackId"), a.Boolean("bypass")); return null; });

        // Takes only the track and rack ids and hands both to the session's UngroupRack.
        r.Register(
            new CommandInfo("rack.ungroup", "Ungroup Rack",
                "Retain devices, macros and mappings; remove common bypass/grouping.", [TrackIdParam, rackParam],
                Undoable: true),
            a => { s.UngroupRack(a.Id("trackId"), a.Id("rackId")); return null; });

        // Unlike rack.ungroup, this removes the member devices as well.
        r.Register(
            new CommandInfo("rack.delete", "Delete Rack", "Delete members and their automation/mappings.",
                [TrackIdParam, rackParam], Undoable: true),
            a => { s.DeleteRack(a.Id("trackId"), a.Id("rackId")); return null; });

        // The index is passed through unchanged. Per the parameter text, it is counted before the
        // group is taken out of the chain.
        r.Register(
            new CommandInfo("rack.move", "Move Rack", "Move group before a flat insert position; rack boundaries only.",
                new[] { TrackIdParam, rackParam, Param("index", CommandParamType.Integer, "Insertion boundary before removing the group.", true) },
                Undoable: true),
            a => { s.MoveRack(a.Id("trackId"), a.Id("rackId"), a.Integer("index")); return null; });

        // copy defaults to false, so leaving it out moves the rack. The reply holds the rack id
        // that TransferRack returns.
        r.Register(
            new CommandInfo("rack.transfer", "Transfer Rack",
                "Move/copy all members and mappings; instrument rack needs an empty MIDI channel.", new[]
                {
                    TrackIdParam, rackParam,
                    Param("toTrackId", CommandParamType.Integer, "Destination.", true),
                    Param("index", CommandParamType.Integer, "Insert position.", true),
                    Param("copy", CommandParamType.Boolean, "Copy instead of move.", false),
                }, "{ rackId }", Undoable: true),
            a => new JsonObject
            {
                ["rackId"] = s.TransferRack(
                    a.Id("trackId"), a.Id("rackId"), a.Id("toTrackId"),
                    a.Integer("index"), a.Boolean("copy", false)),
            });
    }

    // ---- Remote helpers -----------------------------------------------

    static void RegisterRemoteHelpers(CommandRegistry r, DawSession s)
    {
        // The XY-pad commands are registered together with the other remote helpers.
        RegisterXyPad(r, s);

        // Read-only and takes no parameters. The reply is built by WorkTimeJson from the session's
        // current work-time state.
        r.Register(
            new CommandInfo("project.workTime", "Project Work Time",
                "Active time spent in this project: today and in total (five minutes without input or playback pause it).",
                [], "{ todaySeconds, totalSeconds, today, total, active }"),
            _ => WorkTimeJson(s.WorkTime));

        r.Register(
            new CommandInfo("marker.locate", "Locate to Marker",
                "Move the play position to the start of an arrangement marker or section.",
                [Param("id", CommandParamType.Integer, "Marker id.", true)]),
            a =>
            {
                // Markers are looked up by id in the project. An unknown id throws before the play
                // position changes.
                var id = a.Id("id");
                var marker = s.Project.Markers.FirstOrDefault(m => m.Id == id)
                    ?? throw new ArgumentException("Marker not found.");
                // A negative marker start is clamped to 0. For example, a start of -2 locates to
                // 0.
                s.Locate(Math.Max(0, marker.Start));
                return null;
            });

        r.Register(
            new CommandInfo("track.toggleArmSelected", "Arm Selected Track",
                "Arm or disarm the selected audio or MIDI track (other tracks are disarmed).",
                [], Undoable: true),
            _ =>
            {
                // No selection, an id that FindTrack cannot resolve, or a track without clips
                // (HasClips false) all end in the same error.
                var selected = s.SelectedTrackId is { } id ? s.Project.FindTrack(id) : null;
                if (selected is null || !selected.HasClips)
                {
                    throw new ArgumentException("Select an audio or MIDI track.");
                }
                // Toggles the arm state. The description says the session's SetTrackArm also
                // disarms the other tracks.
                s.SetTrackArm(selected.Id, !selected.Arm);
                return new JsonObject { ["trackId"] = selected.Id, ["arm"] = !selected.Arm };
            });
    }

    static void RegisterXyPad(CommandRegistry r, DawSession s)
    {
        r.Register(
            new CommandInfo("device.setXy", "Move XY Pad",
                "Move the XY pad of a device that has one (Strata scene pad, Buffer Stutter): x and y 0…1, y = 1 at the top; see XyPadTargets.",
                [TrackIdParam, DeviceIdParam,
                    Param("x", CommandParamType.Number, "Pad X, 0…1.", true),
                    Param("y", CommandParamType.Number, "Pad Y, 0…1 (1 = top).", true)],
                Undoable: true),
            a =>
            {
                // x and y are handed to XyPadTargets.Apply unclamped. Any range handling for the
                // pad is up to Apply.
                XyPadTargets.Apply(s, a.Id("trackId"), a.Id("deviceId"), a.Number("x"), a.Number("y"));
                return null;
            });

        r.Register(
            new CommandInfo("device.xyPads", "XY Pads of a Track",
                "Devices of a track with an XY pad and their pad position.", [TrackIdParam],
                "[{ deviceId, type, name, x, y, xText, yText, xLabel, yLabel, corners }]"),
            a => XyPadsJson(s, a.Id("trackId")));
    }

    /// <summary>
    /// For each device from XyPadTargets.OnTrack, reads the device's values, then lets its target
    /// turn them into a pad position and display texts. Positions are clamped to 0…1 and rounded to
    /// four decimals, so a read of 1.2 reports 1 and 0.123456 reports 0.1235. corners is null when
    /// the target defines none.
    /// </summary>
    public static JsonArray XyPadsJson(DawSession s, ulong trackId) => new(
        [.. XyPadTargets.OnTrack(s, trackId).Select(d =>
        {
            var values = XyPadTargets.Values(s, trackId, d.id);
            var (x, y) = d.target.Read(values);
            var (xText, yText) = d.target.Describe(values);
            return (JsonNode)new JsonObject
            {
                ["deviceId"] = d.id, ["type"] = d.type, ["name"] = d.name,
                ["x"] = Math.Round(Math.Clamp(x, 0, 1), 4), ["y"] = Math.Round(Math.Clamp(y, 0, 1), 4),
                ["xText"] = xText, ["yText"] = yText,
                ["xLabel"] = d.target.XLabel, ["yLabel"] = d.target.YLabel,
                ["corners"] = d.target.Corners is { } c
                    ? new JsonArray([.. c.Select(n => (JsonNode)JsonValue.Create(n)!)]) : null,
            };
        })]);

    /// <summary>
    /// TodaySeconds is read once into a local so the numeric and formatted today fields come from
    /// the same value. Seconds are rounded with Math.Round's default to-even rule, so 90.5 gives 90
    /// and 91.5 gives 92.
    /// </summary>
    public static JsonObject WorkTimeJson(ProjectWorkTime time)
    {
        var today = time.TodaySeconds;
        return new JsonObject
        {
            ["todaySeconds"] = Math.Round(today), ["totalSeconds"] = Math.Round(time.TotalSeconds),
            ["today"] = ProjectWorkTime.Format(today), ["total"] = ProjectWorkTime.Format(time.TotalSeconds),
            ["active"] = time.Active,
        };
    }

    // ---- Render queue ---------------------------------------------------

    static void RegisterRenderQueue(CommandRegistry r, DawSession s)
    {
        // Each queue entry is converted with RenderJobJson, in queue order.
        r.Register(
            new CommandInfo("render.jobs", "Render Queue",
                "List the project's render queue: each job's settings and the files it writes.",
                [], $"{{ jobs: [{RenderJobShape} & {{ index }}] }}"),
            _ => new JsonArray([.. s.Project.RenderQueue.Select((job, i) => (JsonNode)RenderJobJson(job)!)]));

        // Parsed without a base job, so the JSON must contain a name or ParseRenderJob throws. The
        // reply holds the index returned by AddRenderJob.
        r.Register(
            new CommandInfo("render.addJob", "Add Render Job",
                "Add a job (a variant: Master and/or stems, range, muted tracks, format) to the render queue.",
                [Param("job", CommandParamType.Json, RenderJobShape, true)],
                "{ index }", Undoable: true),
            a => new JsonObject { ["index"] = s.AddRenderJob(ParseRenderJob(a.Json("job"), null)) });

        r.Register(
            new CommandInfo("render.updateJob", "Edit Render Job",
                "Change fields of a render job; fields left out keep their value.",
                new[]
                {
                    Param("index", CommandParamType.Integer, "Job index.", true),
                    Param("job", CommandParamType.Json, RenderJobShape, true),
                }, Undoable: true),
            a =>
            {
                // The index is validated through ParseIndex to fetch the current job. The raw
                // integer is then passed to UpdateRenderJob.
                var index = a.Integer("index");
                // The current job serves as the base for parsing, which is why omitted fields keep
                // their values.
                RenderJob current = s.Project.RenderQueue[ParseIndex(index)];
                s.UpdateRenderJob(index, ParseRenderJob(a.Json("job"), current));
                return null;
            });

        // The index goes straight to RemoveRenderJob without a lookup here.
        r.Register(
            new CommandInfo("render.removeJob", "Remove Render Job", "Remove a job from the render queue.",
                [Param("index", CommandParamType.Integer, "Job index.", true)], Undoable: true),
            a => { s.RemoveRenderJob(a.Integer("index")); return null; });

        // Both positions are passed unchanged to MoveRenderJob.
        r.Register(
            new CommandInfo("render.moveJob", "Move Render Job", "Move a render job to another position.",
                new[]
                {
                    Param("index", CommandParamType.Integer, "Job index.", true),
                    Param("to", CommandParamType.Integer, "New index.", true),
                }, Undoable: true),
            a => { s.MoveRenderJob(a.Integer("index"), a.Integer("to")); return null; });

        // Barred from scripts via AllowInScripts. If jobs is absent or not a JSON array, every
        // enabled job is rendered. Otherwise the listed indices are rendered in the order given,
        // whether or not those jobs are enabled. For example, [2, 0] renders job 2 and then job 0.
        r.RegisterAsync(
            new CommandInfo("render.run", "Render Queue",
                "Render the enabled jobs of the queue (or the given ones) into a folder, one after another; each job renders its Master and stems in one pass.",
                new[]
                {
                    Param("folder", CommandParamType.String, "Output folder.", true),
                    Param("jobs", CommandParamType.Json, "Job indices to render (default: the enabled jobs).", false),
                }, "{ results: [{ job, files: [path], loudness? }] }")
            { AllowInScripts = false },
            async a =>
            {
                IReadOnlyList<int>? only = a.Has("jobs") && a.Json("jobs") is JsonArray arr
                    ? [.. arr.Select(n => n!.GetValue<int>())]
                    : null;
                var queue = s.Project.RenderQueue;
                // Jobs are resolved from the queue before awaiting, so the list handed to
                // RunRenderJobsAsync is fixed at that point.
                var results = await s.RunRenderJobsAsync(a.String("folder"),
                    only is null ? [.. queue.Where(j => j.Enabled)] : [.. only.Select(i => queue[i])]);
                return new JsonObject
                {
                    ["results"] = new JsonArray([.. results.Select(res => (JsonNode)new JsonObject
                    {
                        // loudness is null when a result carries no report. Each figure passes
                        // through Round, so non-finite values become null rather than invalid JSON
                        // numbers.
                        ["job"] = res.Job,
                        ["files"] = new JsonArray([.. res.Files.Select(f => (JsonNode)f)]),
                        ["loudness"] = res.Report is { } l ? new JsonObject { ["integrated"] = Round(l.IntegratedLufs), ["truePeak"] = Round(l.TruePeakDb), ["gain"] = Round(l.GainDb) } : null,
                    })]),
                };
            });

        // Barred from scripts via AllowInScripts. Settings are parsed like render.addJob without a
        // base, so a name is still required. Output goes into a subfolder of the given folder,
        // named from the job name through SafeFileName with "Stems" as its fallback.
        r.RegisterAsync(
            new CommandInfo("project.exportStems", "Export Stems",
                "Render stems of the given tracks (default: tracks with clips and returns), optionally with the Master, into a folder in ONE pass of the graph. Post-fader stems add up to the Master's input.",
                new[]
                {
                    Param("folder", CommandParamType.String, "Output folder.", true),
                    Param("job", CommandParamType.Json,
                        "Settings as in render.addJob; name is used for the folder (default \"Stems\"), master defaults to false.", true),
                }, "{ files: [path] }")
            { AllowInScripts = false },
            async a =>
            {
                var job = ParseRenderJob(a.Json("job"), null);
                // The parsed job cannot tell an explicit master flag from the default, so the raw
                // JSON is checked for the key instead.
                if (a.Json("job") is JsonObject given && !given.ContainsKey("master"))
                {
                    // Master is off here unless the job asks for it.
                    job = job with { Master = false };
                }
                var folder = Path.Combine(a.String("folder"), DawSession.SafeFileName(job.Name, "Stems"));
                // Every job field is passed individually, so the queue itself is neither read nor
                // changed by this command.
                var files = await s.ExportStemsAsync(folder, job.StemTrackIds, job.Stems, job.Master,
                    job.Tap, job.Range, job.Start, job.End, job.SectionId, job.Muted,
                    job.Format, job.Encoding, job.SampleRate, job.TailSeconds, job.Dither, job.Realtime,
                    job.Normalize, job.Target, job.Ceiling);
                return new JsonObject { ["files"] = new JsonArray([.. files.Select(f => (JsonNode)f)]) };
            });
    }

    // ---- Shape conversions --------------------------------------------------

    // NaN/infinity are no valid JSON numbers.
    static JsonNode? Round(double v) => double.IsFinite(v) ? Math.Round(v, 2) : null;

    /// <summary>
    /// Uses the same field names that ParseRenderJob accepts. tap is written as "pre" or "post",
    /// and enum fields as lowercase names. tracks and mute are null when the job has no list.
    /// </summary>
    public static JsonObject RenderJobJson(RenderJob j) => new()
    {
        ["name"] = j.Name,
        ["enabled"] = j.Enabled,
        ["master"] = j.Master,
        ["stems"] = j.Stems,
        ["tracks"] = j.StemTrackIds is { } ts ? new JsonArray(ts.Select(id => (JsonNode)id).ToArray()) : null,
        ["tap"] = j.Tap == StemTap.PreFader ? "pre" : "post",
        ["mute"] = j.Muted is { } m ? new JsonArray(m.Select(id => (JsonNode)id).ToArray()) : null,
        ["range"] = j.Range.ToString().ToLowerInvariant(),
        ["start"] = j.Start,
        ["end"] = j.End,
        ["section"] = j.SectionId,
        ["format"] = j.Format.ToString().ToLowerInvariant(),
        ["encoding"] = j.Encoding.ToString().ToLowerInvariant(),
        ["sampleRate"] = j.SampleRate,
        ["tail"] = j.TailSeconds,
        ["dither"] = j.Dither,
        ["realtime"] = j.Realtime,
        ["normalize"] = j.Normalize.ToString().ToLowerInvariant(),
        ["target"] = j.Target,
        ["ceiling"] = j.Ceiling,
    };

    /// <summary>
    /// Requires a JSON object. Without a base job it also requires a name, used to seed a new
    /// RenderJob. Keys are applied one at a time, each with a `with` copy, and any unknown key
    /// throws.
    /// </summary>
    internal static RenderJob ParseRenderJob(JsonNode? node, RenderJob? baseJob)
    {
        var o = node as JsonObject ?? throw new ArgumentException("job must be an object.");
        RenderJob job = baseJob ?? new RenderJob(o["name"]?.GetValue<string>()
            ?? throw new ArgumentException("A render job needs a name."));
        foreach (var (key, v) in o)
        {
            // start and end switch the range to Custom, and section switches it to Section, but
            // only when the same object has no range key. An explicit range therefore wins
            // regardless of key order: {"start":4,"end":8} yields Custom, while adding "range"
            // keeps the given kind. A null name becomes an empty string. A missing or unknown tap
            // throws. sampleRate values below 0, above uint.MaxValue or NaN become 0, and
            // fractions are truncated, so 44100.7 gives 44100.
            job = key switch
            {
                "name" => job with { Name = v?.GetValue<string>() ?? "" },
                "enabled" => job with { Enabled = v!.GetValue<bool>() },
                "master" => job with { Master = v!.GetValue<bool>() },
                "stems" => job with { Stems = v!.GetValue<bool>() },
                "tracks" => job with { StemTrackIds = ReadTrackList(v) },
                "tap" => job with
                {
                    Tap = (v?.GetValue<string>()) switch
                    {
                        "pre" => StemTap.PreFader,
                        "post" => StemTap.PostFader,
                        var bad => throw new ArgumentException($"Unknown tap \"{bad}\" (post or pre)."),
                    },
                },
                "mute" => job with { Muted = ReadTrackList(v) },
                "range" => job with { Range = ReadEnum<RenderRangeKind>(v, "range") },
                "start" => job with { Start = ReadNumber(v), Range = o.ContainsKey("range") ? job.Range : RenderRangeKind.Custom },
                "end" => job with { End = ReadNumber(v), Range = o.ContainsKey("range") ? job.Range : RenderRangeKind.Custom },
                "section" => job with { SectionId = ReadId(v), Range = o.ContainsKey("range") ? job.Range : RenderRangeKind.Section },
                "format" => job with { Format = ReadEnum<AudioExportFormat>(v, "format") },
                "encoding" => job with { Encoding = ReadEnum<AudioExportEncoding>(v, "encoding") },
                "sampleRate" => job with
                {
                    SampleRate = ReadNumber(v) is var rate && rate >= 0 && rate <= uint.MaxValue ? (uint)rate : 0,
                },
                "tail" => job with { TailSeconds = ReadNumber(v) },
                "dither" => job with { Dither = v!.GetValue<bool>() },
                "realtime" => job with { Realtime = v!.GetValue<bool>() },
                "normalize" => job with { Normalize = ReadEnum<AudioNormalization>(v, "normalization") },
                "target" => job with { Target = ReadNumber(v) },
                "ceiling" => job with { Ceiling = ReadNumber(v) },
                _ => throw new ArgumentException($"Unknown render job field \"{key}\"."),
            };
        }
        // All parsed fields, merged with the base, pass through Validated before the job is
        // returned.
        return job.Validated();
    }
}
