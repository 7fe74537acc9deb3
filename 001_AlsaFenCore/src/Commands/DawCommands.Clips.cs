/*
 * Registers the clip commands on the registry, each mapping a command name to a handler that reads
 * its JSON arguments through j and calls one matching DawSession method on s. Handlers return null
 * for commands declared with NoOut, or build a JsonObject that holds new ids or report data. Most
 * registrations also carry a rollback, which is sometimes the name of another command that undoes
 * the edit and sometimes a plain sentence. Commands that create clips use clips.delete as their
 * rollback. The registry r and session s are captured by every handler, so all of them act on the
 * one session passed in.
 */
using System.Collections.Immutable;
using System.Text.Json.Nodes;
using AlsaFen.Core.Editing;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands {
    /// <summary>Clip lifecycle, editing, rename/color, enable.</summary>
    internal static void RegisterClips(CommandRegistry r, Json js, DawSession s) {
        // Takes the track id, the clip id and a required boolean, and returns nothing; its
        // rollback is a sentence, not a command name.
        r.Register("clips.setEnabled", "Enable or disable a clip",
            [I("trackId", "uint64"), I("clipId", "uint64"), B("enabled")], NoOut,
            j => {
                s.SetClipEnabled(j.Id("trackId"), j.Id("clipId"), j.Boolean("enabled"));
                return null;
            },
            rollback: "Enable the clip again");

        // The start is resolved through ClosestPositionOrPlayhead, which receives null when start
        // is omitted. An omitted length falls back to the project's beats per bar, so with 4 beats
        // per bar the new clip is 4 beats long. The name is passed only when present; otherwise
        // null is passed.
        r.Register("clips.create", "Create an empty MIDI clip on a track; returns its clipId",
            [I("trackId", "uint64"), I("start", "number?"), I("name", "string?"), I("length", "number?")],
            ReturnsId("clipId"),
            j => new JsonObject {
                ["clipId"] = s.CreateMidiClip(j.Id("trackId"), s.ClosestPositionOrPlayhead(j.OptionalNumber("start")),
                    j.Number("length", s.Project.TimeSignature.BeatsPerBar),
                    j.Has("name") ? j.String("name") : null)
            },
            rollback: "clips.delete");

        // Marked idempotent, and undone by the clips.restore command rather than described by a
        // sentence.
        r.Register("clips.delete", "Delete a clip",
            [I("trackId", "uint64"), I("clipId", "uint64")], NoOut,
            j => {
                s.DeleteClip(j.Id("trackId"), j.Id("clipId"));
                return null;
            },
            rollback: "clips.restore", idempotent: true);

        r.Register("clips.move", "Move a clip; omit toTrackId to keep its track",
            [I("trackId", "uint64"), I("clipId", "uint64"), I("start", "number"), I("toTrackId", "uint64?")], NoOut,
            j => {
                // An absent toTrackId becomes null, which is how MoveClip is told to keep the clip
                // on its current track.
                s.MoveClip(j.Id("trackId"), j.Id("clipId"), j.Number("start"),
                    j.Has("toTrackId") ? j.Id("toTrackId") : null);
                return null;
            },
            rollback: "Move the clip back to its previous start and track");

        r.Register("clips.moveMany", "Move several clips; omit each item's toTrackId to keep its track",
            [I("moves", "MoveClipItem[]")], NoOut,
            j => {
                // The whole moves array is parsed and checked before MoveClips runs. A non-array
                // value or any non-object item throws, so no clip moves when even one item is
                // malformed.
                if (j.Json("moves") is not JsonArray arr)
                    throw new CommandException("clips.move", "parameter 'moves' must be an array of objects");
                var moves = arr.Select(node => node as JsonObject
                        ?? throw new CommandException("clips.move", "moves items must be objects"))
                    .Select(o => (trackId: (ulong)j.NumberOf(o["trackId"], "trackId"),
                        clipId: (ulong)j.NumberOf(o["clipId"], "clipId"),
                        start: j.NumberOf(o["start"], "start"),
                        toTrackId: o.TryGetPropertyValue("toTrackId", out var node) && node is not null
                            ? (ulong)j.NumberOf(node, "toTrackId")
                            : (ulong?)null))
                    .ToList();
                // All moves reach the session in one call, not as one MoveClip call per item.
                s.MoveClips(moves);
                return null;
            },
            rollback: "Move the clips back to their previous starts and tracks");

        r.Register("clips.resize", "Resize a clip (length in beats)",
            [I("trackId", "uint64"), I("clipId", "uint64"), I("length", "number")], NoOut,
            j => {
                s.ResizeClip(j.Id("trackId"), j.Id("clipId"), j.Number("length"));
                return null;
            },
            rollback: "Resize the clip back to its previous length");

        r.Register("clips.trimStart", "Set a clip's start and length together",
            [I("trackId", "uint64"), I("clipId", "uint64"), I("start", "number")], NoOut,
            j => {
                // Only the new start is passed here; the joint change of start and length is left
                // to TrimClipStart.
                s.TrimClipStart(j.Id("trackId"), j.Id("clipId"), j.Number("start"));
                return null;
            },
            rollback: "Trim the clip back to its original bounds");

        r.Register("clips.sliceAndShuffle", "Slice drum audio at transients and shuffle the hit phrases",
            [I("trackId", "uint64"), I("clipId", "uint64"), D("fadeMs", "number?"), D("minimumHitMs"),
                D("transientStrictness")], R("clipIds", "uint64[]"),
            j => new JsonObject {
                ["clipIds"] = new JsonArray(s.SliceAndShuffle(j.Id("trackId"), j.Id("clipId"),
                        SliceOptionsOf(j)).Select(id => (JsonNode?)id).ToArray())
            },
            rollback: "clips.delete");

        r.Register("clips.sliceToSampler", "Build a drum pad sampler from an audio clip",
            [I("trackId", "uint64"), I("clipId", "uint64"), D("fadeMs", "number?"), D("minimumHitMs"),
                D("transientStrictness")], ReturnsId("trackId"),
            j => {
                // The reply carries both the new trackId and a clipId. The rollback is
                // track.remove, so undoing removes the whole built track.
                var (trackId, clipId) = s.SliceToSampler(j.Id("trackId"), j.Id("clipId"), SliceOptionsOf(j));
                return new JsonObject { ["trackId"] = trackId, ["clipId"] = clipId };
            },
            rollback: "track.remove");

        r.Register("clips.stripSilence", "Split a clip at silent gaps and keep the spoken parts",
            [I("trackIds", "uint64[]"), I("trackId", "uint64"), I("clipId", "uint64"), D("holdBeats"),
                D("thresholdDb"), D("fadeMs", "number?")], R("clipIds", "uint64[]"),
            j => new JsonObject {
                ["clipIds"] = new JsonArray(s.StripSilence(ClipList(j, s),
                    StripOptions(j)).Select(id => (JsonNode?)id).ToArray())
            },
            rollback: "clips.delete");

        r.Register("clips.analyzeSilence", "Find silent and kept regions of an audio clip without editing",
            [I("trackId", "uint64"), I("clipId", "uint64"), D("holdBeats"), D("thresholdDb")],
            new Json("{ regions: SilenceRegionDto[], keptBeats: number }"),
            j => {
                // This command only reads, so no rollback is registered. Each region tuple is
                // written as a two-element array; for example, the tuple (2, 3.5) becomes [2,
                // 3.5].
                var analysis = s.AnalyzeSilence(j.Id("trackId"), j.Id("clipId"),
                    StripOptions(j));
                return new JsonObject {
                    ["regions"] = new JsonArray(analysis.Regions
                        .Select(r => (JsonNode?)new JsonArray(r.Item1, r.Item2)).ToArray()),
                    ["keptBeats"] = analysis.KeptBeats
                };
            });

        r.Register("clips.slip", "Slip a clip's content by a number of beats",
            [I("trackId", "uint64"), I("clipId", "uint64"), D("beats")], NoOut,
            j => {
                s.SlipClip(j.Id("trackId"), j.Id("clipId"), j.Number("beats"));
                return null;
            },
            rollback: "Slip the clip's content back");

        // A copy of the optional trackId parameter with only its description replaced, made by a
        // with-expression; it is used by clips.setLevels.
        CommandParameter trackIdParam = I("trackId", "uint64?") with {
            Description =
                "Track for session scope; omit with scope=\"selected\" or \"import\""
        };
        r.Register("clips.setLevels", "Preview or set clip gains together to match a target gain density",
            [I("scope", "string"), trackIdParam, I("clipIds", "uint64[]?"), B("apply", "true"),
                D("target", "number?"), D("maxGainDb", "6")],
            new Json("{ clips: ClipLevelEntry[], summary: ClipLevelSummary, changed: integer, target: number }"), async j => {
                // When maxGainDb is absent, a fresh ClipLevelOptions supplies its default, so the
                // fallback stays in one place.
                var options = new ClipLevelOptions {
                    TargetDb = j.OptionalNumber("target"),
                    MaxGainDb = j.OptionalNumber("maxGainDb") ?? new ClipLevelOptions().MaxGainDb
                };
                // When trackId is present, targets come from ClipLevelTargets, and the session
                // flag defaults to false. Otherwise ClipList builds the targets from the request.
                var targets = j.Has("trackId")
                    ? s.ClipLevelTargets(j.Id("trackId"), j.OptionalBoolean("session") ?? false)
                    : ClipList(j, s);
                // An empty target list throws before MatchClipLevelsAsync is called, so neither a
                // preview nor an apply runs.
                if (targets.Count == 0)
                    throw new ArgumentException("The track has no clips.");
                // A preview (apply false) reports the planned gains and changes no clip.
                var report = await s.MatchClipLevelsAsync(targets, options, j.OptionalBoolean("apply") ?? true);
                // changed counts only the entries in report.Changed, not every clip in the report.
                return new JsonObject {
                    ["changed"] = report.Changed.Count(),
                    ["target"] = report.TargetDb,
                    ["summary"] = report.Summary,
                    ["clips"] = new JsonArray(report.Clips.Select(c => (JsonNode?)new JsonObject {
                        ["trackId"] = c.TrackId,
                        ["clipId"] = c.ClipId,
                        ["name"] = c.Name,
                        ["status"] = System.Text.Json.JsonNamingPolicy.CamelCase.ConvertName(c.Status.ToString()),
                        ["beforeDb"] = c.BeforeDb,
                        ["afterDb"] = c.AfterDb,
                        ["changeDb"] = c.ChangeDb,
                        ["gainDb"] = c.GainDb
                    }).ToArray())
                };
            });

        r.Register("clips.duplicate", "Duplicate a clip; returns the new clipId",
            [I("trackId", "uint64"), I("clipId", "uint64")], ReturnsId("clipId"),
            j => new JsonObject { ["clipId"] = s.DuplicateClip(j.Id("trackId"), j.Id("clipId")) },
            rollback: "clips.delete");

        r.Register("clips.split", "Split a clip at a beat; returns the tail clipId",
            [I("trackId", "uint64"), I("clipId", "uint64"), D("beat")], ReturnsId("clipId"),
            j => new JsonObject { ["clipId"] = s.SplitClip(j.Id("trackId"), j.Id("clipId"), j.Number("beat")) },
            rollback: "clips.delete");

        // from and to stay null when omitted, which the description ties to the loop range. No
        // rollback is registered for this command.
        r.Register("clips.consolidate", "Consolidate overlapping clips on a track (or the whole session); omit from/to for the loop",
            [I("trackId", "uint64"), I("from", "number?"), I("to", "number?")], ReturnsId("clipId"),
            j => new JsonObject {
                ["clipId"] = s.Consolidate(j.Id("trackId"), j.Has("from") ? j.Number("from") : null,
                    j.Has("to") ? j.Number("to") : null)
            });

        r.Register("clips.rename", "Rename a clip",
            [I("trackId", "uint64"), I("clipId", "uint64"), I("name", "string")], NoOut,
            j => {
                s.RenameClip(j.Id("trackId"), j.Id("clipId"), j.String("name"));
                return null;
            },
            rollback: "Rename the clip back");

        r.Register("clips.setColor", "Set a clip's color; empty or omitted color resets to default",
            [I("trackId", "uint64"), I("clipId", "uint64"), S("color", "string?")], NoOut,
            j => {
                string? raw = j.Has("color") ? j.String("color") : null;
                // An empty string and an absent color both reach SetClipColor as null, which is
                // the reset-to-default case.
                s.SetClipColor(j.Id("trackId"), j.Id("clipId"), string.IsNullOrEmpty(raw) ? null : raw);
                return null;
            },
            rollback: "Set the clip's color back");
    }
}
