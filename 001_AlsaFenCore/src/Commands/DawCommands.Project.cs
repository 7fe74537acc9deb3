/*
 * Registers the project-level commands (audio export, collect-and-save, sample listing,
 * new/open/save, backups, imports from other DAW formats and DAWproject export) on a
 * CommandRegistry. Each handler reads its named arguments, fills in defaults for absent optional
 * ones, calls one method on the shared DawSession, and builds a JsonObject from the session's
 * return value or state, or returns null when there is nothing to report. Registration only stores
 * the handlers; they run later, against whatever project the session holds at that moment. All
 * five import commands share one result shape built from the report the session returns.
 */
using System.Text.Json.Nodes;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    /// <summary>
    /// The session s is captured by every handler closure, so each handler acts on the session's
    /// current project at call time, not on the one present during registration.
    /// </summary>
    private static void RegisterProject(CommandRegistry r, DawSession s)
    {
        // This is the only command here registered through RegisterAsync, because its handler
        // awaits the session's export.
        r.RegisterAsync(new CommandInfo("project.exportAudio", "Export Audio",
            "Render the stereo Master to WAV/AIFF/FLAC, offline or at playback speed, optionally " +
            "normalized to a peak or loudness target; external plug-ins render in an isolated worker.",
            new[]
            {
                Param("path", CommandParamType.String, "Output file.", true),
                Param("start", CommandParamType.Number, "Start beat.", true),
                Param("end", CommandParamType.Number, "End beat.", true),
                Param("sampleRate", CommandParamType.Integer, "Sample rate, 8000–192000 Hz.", false),
                Param("format", CommandParamType.String, "wav, aiff or flac (16/24-bit).", false),
                Param("encoding", CommandParamType.String, "pcm16, pcm24, pcm32 or float32 (WAV).", false),
                Param("realtime", CommandParamType.Boolean, "Render at playback speed.", false),
                Param("tail", CommandParamType.Number, "FX tail, 0–60 seconds.", false),
                Param("dither", CommandParamType.Boolean, "TPDF dither for PCM.", false),
                Param("normalize", CommandParamType.String, "none, peak (target dBTP) or loudness (target LUFS, held by the true-peak ceiling).", false),
                Param("target", CommandParamType.Number, "Normalization target: dBTP for peak (default −1), LUFS for loudness (default −14).", false),
                Param("ceiling", CommandParamType.Number, "True-peak ceiling for loudness normalization, dBTP (default −1).", false),
                Param("analyze", CommandParamType.Boolean, "Measure loudness (EBU R128) and true peak of the result.", false),
            },
            "{ path, loudness?: { integrated, range, maxMomentary, maxShortTerm, truePeak, samplePeak, gain, ceilingLimited } }", Undoable: false)
        { AllowAsyncInActionMacros = true }, async a =>
        {
            // Choice strings are lowercased first, so "FLAC" selects Flac; an absent format means
            // Wav, and an unknown one throws ArgumentException before any rendering starts.
            var format = a.Has("format")
                ? a.String("format").ToLowerInvariant() switch
                {
                    "wav" => AudioExportFormat.Wav,
                    "aiff" => AudioExportFormat.Aiff,
                    "flac" => AudioExportFormat.Flac,
                    _ => throw new ArgumentException("Format must be wav, aiff or flac."),
                }
                : AudioExportFormat.Wav;
            // An absent normalize means None; the chosen mode also decides the default target a
            // few lines below.
            var normalization = a.Has("normalize")
                ? a.String("normalize").ToLowerInvariant() switch
                {
                    "none" => AudioNormalization.None,
                    "peak" => AudioNormalization.Peak,
                    "loudness" => AudioNormalization.Loudness,
                    _ => throw new ArgumentException("Normalize must be none, peak or loudness."),
                }
                : AudioNormalization.None;
            // Encoding is parsed on its own, without reference to the chosen format; absent means
            // Pcm24.
            var encoding = a.Has("encoding")
                ? a.String("encoding").ToLowerInvariant() switch
                {
                    "pcm16" => AudioExportEncoding.Pcm16,
                    "pcm24" => AudioExportEncoding.Pcm24,
                    "pcm32" => AudioExportEncoding.Pcm32,
                    "float32" => AudioExportEncoding.Float32,
                    _ => throw new ArgumentException("Encoding must be pcm16, pcm24, pcm32 or float32."),
                }
                : AudioExportEncoding.Pcm24;
            // Arguments are positional, so their order must match the AudioExportOptions
            // constructor. Defaults for absent values: sample rate 48000, realtime false, tail
            // 1.0, dither true (the !Has || form turns an absent flag into true), ceiling -1.0 and
            // analyze false. The target default depends on the mode: "peak" gives -1.0, while
            // "loudness" and "none" both give -14.0.
            var options = new AudioExportOptions(
                a.Number("start"),
                a.Number("end"),
                (uint)(a.Has("sampleRate") ? a.Integer("sampleRate") : 48000),
                format,
                encoding,
                a.Has("realtime") && a.Boolean("realtime"),
                a.Has("tail") ? a.Number("tail") : 1.0,
                !a.Has("dither") || a.Boolean("dither"),
                normalization,
                a.Has("target") ? a.Number("target") : normalization == AudioNormalization.Peak ? -1.0 : -14.0,
                a.Has("ceiling") ? a.Number("ceiling") : -1.0,
                a.Has("analyze") && a.Boolean("analyze"));
            // The path is read again for the result and echoed exactly as given, without being
            // resolved to a full path.
            var loudness = await s.ExportAudioAsync(a.String("path"), options);
            var result = new JsonObject { ["path"] = a.String("path") };
            // When the session returns no loudness data, the "loudness" key is left out entirely,
            // matching the optional "loudness?" in the declared result shape.
            if (loudness is not null)
            {
                // The numeric measurements each pass through Val, while ceilingLimited is a bool
                // stored directly.
                result["loudness"] = new JsonObject
                {
                    ["integrated"] = Val(loudness.IntegratedLufs),
                    ["range"] = Val(loudness.LoudnessRange),
                    ["maxMomentary"] = Val(loudness.MaxMomentaryLufs),
                    ["maxShortTerm"] = Val(loudness.MaxShortTermLufs),
                    ["truePeak"] = Val(loudness.TruePeakDb),
                    ["samplePeak"] = Val(loudness.SamplePeakDb),
                    ["gain"] = Val(loudness.GainDb),
                    ["ceilingLimited"] = loudness.CeilingLimited,
                };
            }

            return result;
        });
        // The optional path becomes null when absent, leaving the choice of save location to the
        // session.
        r.Register(new CommandInfo("project.collectAndSave", "Collect All and Save",
                "Copy referenced audio, sampler/pad and frozen-source files into the project and save " +
                "with relative paths.",
                [Param("path", CommandParamType.String, "New project path (optional).", false)],
                "{ path }"),
            a =>
            {
                s.CollectAllAndSave(a.Has("path") ? a.String("path") : null);
                // ProjectPath is read after CollectAllAndSave returns, so the result reports the
                // path the session ended up with, including a new one passed in.
                return new JsonObject { ["path"] = s.ProjectPath };
            });
        r.Register(new CommandInfo("project.samples", "Project Samples",
                "List all audio sample files referenced in the project."),
            _ =>
            {
                // ToArray materialises the media paths once before the file checks run.
                var items = Persistence.ProjectMedia.Paths(s.Project).ToArray();
                var arr = new JsonArray();
                // Each path is checked on disk. A missing file is still listed, with exists false
                // and size 0; the 0L literal keeps both branches of the conditional typed as long.
                foreach (var it in items)
                    arr.Add(new JsonObject { ["path"] = it, ["name"] = Path.GetFileName(it), ["exists"] = File.Exists(it), ["size"] = File.Exists(it) ? new FileInfo(it).Length : 0L });
                return new JsonObject { ["samples"] = arr };
            });
        r.Register(new CommandInfo("project.new", "New Project",
                "Close the current project and start a new one."),
            _ =>
            {
                // The command returns null, so it gives no result object.
                s.NewProject();

                return null;
            });
        r.Register(new CommandInfo("project.open", "Open Project",
                "Open a project bundle (.ndproj).",
                [Param("path", CommandParamType.String, "Path to the project bundle.", true)]),
            a =>
            {
                // Like project.new, the command returns null after the session opens the bundle.
                s.Open(a.String("path"));

                return null;
            });
        r.Register(
            new CommandInfo("project.backups", "List Project Backups",
                    "Backups of a project (project.bak and the Backup folder, kept on every Save), " +
                    "newest first.",
                    [
                        Param("path", CommandParamType.String, "Project bundle; default: the current project.", false)
                    ],
                    "{ backups: [ { path, savedAt, bak } ] }")
                { AllowInScripts = false }, a =>
            {
                // Because ?? binds tighter than ?:, the throw applies only when no path argument
                // is given and the current project has no ProjectPath; an explicit path works even
                // for an unsaved project.
                var path = a.Has("path") ? a.String("path") : s.ProjectPath
                    ?? throw new InvalidOperationException("The project has not been saved yet.");
                // Entries keep the order in which ProjectBackups.List returns them; each is cast
                // to JsonNode so the array can be built from them.
                return new JsonObject
                {
                    ["backups"] = new JsonArray(Persistence.ProjectBackups.List(path)
                        .Select(e => (JsonNode)new JsonObject
                        {
                            // savedAt uses the "O" round-trip format, and bak carries the entry's
                            // IsBak flag.
                            ["path"] = e.Path,
                            ["savedAt"] = e.SavedAtUtc.ToString("O"),
                            ["bak"] = e.IsBak,
                        }).ToArray()),
                };
            });
        r.Register(
            new CommandInfo("project.openBackup", "Open Project Backup",
                    "Open a backup of a project in place of the project: it opens unsaved at the " +
                    "project's path, so Save replaces the project file.",
                    [
                        Param("path", CommandParamType.String, "Project bundle; default: the current project.", false),
                        Param("backup", CommandParamType.String,
                            "Backup file from project.backups; default: the newest one that opens.", false),
                    ],
                    "{ backup, savedAt }")
                { AllowInScripts = false }, a =>
            {
                // Absent arguments are passed as null, so choosing the project and the backup is
                // left to the session; the result describes the entry it actually opened.
                var entry = s.OpenBackup(
                    a.Has("path") ? a.String("path") : null,
                    a.Has("backup") ? a.String("backup") : null);
                return new JsonObject
                {
                    ["backup"] = entry.Path,
                    ["savedAt"] = entry.SavedAtUtc.ToString("O"),
                };
            });
        r.Register(new CommandInfo("project.importAbleton", "Import Ableton Live Set",
                "Replace the project with an Ableton Live set (.als): tracks, mixer, sends, groups, " +
                "returns, tempo, time signature, locators, Arrangement and Session clips, scenes, " +
                "mixer automation, Simpler and Drum Rack samples. The result is unsaved; the report " +
                "lists what was approximated or left out.",
                [Param("path", CommandParamType.String, "Path to the .als file.", true)],
                "{ name, tracks, clips, notes, missingFiles: [ path ], warnings: [ text ] }")
                { AllowInScripts = false },
            a =>
            {
                // name is read from the session after the import, so it is the imported project's
                // name. missingFiles and warnings are copied into JSON string arrays, and each
                // value is cast to JsonNode so the array can hold it.
                var report = s.ImportAbleton(a.String("path"));
                return new JsonObject
                {
                    ["name"] = s.ProjectName,
                    ["tracks"] = report.Tracks,
                    ["clips"] = report.Clips,
                    ["notes"] = report.Notes,
                    ["missingFiles"] = new JsonArray(report.MissingFiles.Select(f => (JsonNode)JsonValue.Create(f)!).ToArray()),
                    ["warnings"] = new JsonArray(report.Warnings.Select(w => (JsonNode)JsonValue.Create(w)!).ToArray()),
                };
            });
        r.Register(new CommandInfo("project.importDawProject", "Import DAWproject",
                "Replace the project with a .dawproject file (Bitwig, Studio One, Cubase, Reaper…): " +
                "tracks, groups, returns, mixer, sends, plug-ins with their state, EQ/compressor/gate/" +
                "limiter, clips with audio, markers, tempo, scenes, mixer automation. Audio inside the " +
                "file is extracted next to it. The result is unsaved.",
                [Param("path", CommandParamType.String, "Path to the .dawproject file.", true)],
                "{ name, tracks, clips, notes, missingFiles: [ path ], warnings: [ text ] }")
                { AllowInScripts = false },
            a =>
            {
                // Uses the same report-to-JSON mapping as the Ableton import, so the two results
                // have identical keys.
                var report = s.ImportDawProject(a.String("path"));
                return new JsonObject
                {
                    ["name"] = s.ProjectName,
                    ["tracks"] = report.Tracks,
                    ["clips"] = report.Clips,
                    ["notes"] = report.Notes,
                    ["missingFiles"] = new JsonArray(report.MissingFiles.Select(f => (JsonNode)JsonValue.Create(f)!).ToArray()),
                    ["warnings"] = new JsonArray(report.Warnings.Select(w => (JsonNode)JsonValue.Create(w)!).ToArray()),
                };
            });
        r.Register(new CommandInfo("project.importLogic", "Import Logic Pro Project",
                "Replace the project with a Logic Pro project (.logicx package, or a folder that " +
                "holds one): tempo, time signature, key, markers, cycle, tracks, audio regions with " +
                "fades, MIDI regions with notes, volume, pan, colours; installed Audio Units with " +
                "their state; Logic's own plug-ins become bypassed built-in devices. The result is " +
                "unsaved; the report lists what was left out.",
                [
                    Param("path", CommandParamType.String, "Path to the .logicx package or a folder with one.", true),
                    Param("alternative", CommandParamType.String,
                        "Project alternative (its name or folder); default: the most recently saved.", false),
                ],
                "{ name, tracks, clips, notes, missingFiles: [ path ], warnings: [ text ] }")
                { AllowInScripts = false },
            a =>
            {
                // An absent alternative is passed as null, which leaves the choice of alternative
                // to the session; the report is mapped like the other imports.
                var report = s.ImportLogic(a.String("path"), a.Has("alternative") ? a.String("alternative") : null);
                return new JsonObject
                {
                    ["name"] = s.ProjectName,
                    ["tracks"] = report.Tracks,
                    ["clips"] = report.Clips,
                    ["notes"] = report.Notes,
                    ["missingFiles"] = new JsonArray(report.MissingFiles.Select(f => (JsonNode)JsonValue.Create(f)!).ToArray()),
                    ["warnings"] = new JsonArray(report.Warnings.Select(w => (JsonNode)JsonValue.Create(w)!).ToArray()),
                };
            });
        r.Register(new CommandInfo("project.importBitwig", "Import Bitwig Project",
                "Replace the project with a Bitwig Studio project (.bwproject), read directly: tracks, " +
                "groups, FX channels, mixer, sends, tempo, Arrangement and launcher clips, notes, audio " +
                "events, scenes, Sampler and Drum Machine samples. Other devices and automation are " +
                "named in the report, not carried over. The result is unsaved.",
                [Param("path", CommandParamType.String, "Path to the .bwproject file.", true)],
                "{ name, tracks, clips, notes, missingFiles: [ path ], warnings: [ text ] }")
                { AllowInScripts = false },
            a =>
            {
                // The Bitwig report is mapped to the shared import result shape, with name taken
                // from the session after the import.
                var report = s.ImportBitwig(a.String("path"));
                return new JsonObject
                {
                    ["name"] = s.ProjectName,
                    ["tracks"] = report.Tracks,
                    ["clips"] = report.Clips,
                    ["notes"] = report.Notes,
                    ["missingFiles"] = new JsonArray(report.MissingFiles.Select(f => (JsonNode)JsonValue.Create(f)!).ToArray()),
                    ["warnings"] = new JsonArray(report.Warnings.Select(w => (JsonNode)JsonValue.Create(w)!).ToArray()),
                };
            });
        r.Register(new CommandInfo("project.importCubase", "Import Cubase Project",
                "Replace the project with a Cubase project (.cpr, read from the file itself): tempo, time " +
                "signature, tracks, folders, groups, FX channels, sends, volume, pan, audio events, MIDI " +
                "parts with notes, colours, markers, the cycle, installed VST3 plug-ins with their state. " +
                "The result is unsaved; the report lists what was approximated or left out. Cubase 14 and " +
                "later can also export DAWproject, which project.importDawProject reads.",
                [Param("path", CommandParamType.String, "Path to the .cpr file.", true)],
                "{ name, tracks, clips, notes, missingFiles: [ path ], warnings: [ text ] }")
                { AllowInScripts = false },
            a =>
            {
                // The Cubase report is mapped the same way as the other imports.
                var report = s.ImportCubase(a.String("path"));
                return new JsonObject
                {
                    ["name"] = s.ProjectName,
                    ["tracks"] = report.Tracks,
                    ["clips"] = report.Clips,
                    ["notes"] = report.Notes,
                    ["missingFiles"] = new JsonArray(report.MissingFiles.Select(f => (JsonNode)JsonValue.Create(f)!).ToArray()),
                    ["warnings"] = new JsonArray(report.Warnings.Select(w => (JsonNode)JsonValue.Create(w)!).ToArray()),
                };
            });
        r.Register(new CommandInfo("project.exportDawProject", "Export DAWproject",
            "Write the project as a .dawproject file for other DAWs: tracks, mixer, devices and plug-in " +
            "states, clips with their audio, markers, tempo, scenes.",
            [Param("path", CommandParamType.String, "Path of the .dawproject file to write.", true)],
            "{ path, tracks, clips, audioFiles, warnings: [ text ] }") { AllowInScripts = false },
            a =>
            {
                // The extension check ignores case, so "Song.DAWPROJECT" is kept as is, while
                // "song" becomes "song.dawproject".
                var path = a.String("path");
                if (!path.EndsWith(".dawproject", StringComparison.OrdinalIgnoreCase))
                    path += ".dawproject";
                // The same adjusted path is used both for writing and for the result, so the two
                // always match.
                var result = s.ExportDawProject(path);
                return new JsonObject
                {
                    ["path"] = Path.GetFullPath(path),
                    ["tracks"] = result.Tracks,
                    ["clips"] = result.Clips,
                    ["audioFiles"] = result.AudioFiles,
                    ["warnings"] = new JsonArray(result.Warnings.Select(w => (JsonNode)JsonValue.Create(w)!).ToArray()),
                };
            });
        r.Register(new CommandInfo("project.save", "Save Project",
                "Save the project; with a path — Save As.",
                [Param("path", CommandParamType.String, "New project path (Save As).", false)],
                "{ path }"),
            a =>
            {
                // A null path saves to the current location, while a given path acts as Save As.
                s.Save(a.Has("path") ? a.String("path") : null);
                // ProjectPath is read after Save, so a Save As reports the new path instead of the
                // old one.
                return new JsonObject { ["path"] = s.ProjectPath };
            });
    }
}
