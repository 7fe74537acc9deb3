/*
 * Registers the finish-checklist commands and provides handlers for the explain, Linear-Phase
 * Multiband and Maximizer commands, all of which act on one DawSession. The finish commands check
 * and normalize their arguments, then pass them to the session, and return either JSON or null.
 * The device handlers first check the device kind. They then read modulator outputs as meters, and
 * some write device parameters from those readings. The multi-parameter writes happen inside an
 * undo group that the session opens.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json.Nodes;
using AlsaFen.Engine;
using AlsaFen.Core.Editing;
using AlsaFen.Core.External;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    /// <summary>
    /// Every handler captures the same session. The finish.toNotes handler also passes the registry
    /// on to FinishToNotes.
    /// </summary>
    private static void RegisterFinish(CommandRegistry registry, DawSession session)
    {
        // Reads through Get and builds JSON from session.FinishStatus(). The optional open flag
        // defaults to false and is passed to FinishJson.
        registry.Register(new CommandSpec(
            "finish.status",
            "The finish checklist for today: items in order, each with a plain-language "
            + "reason. Finish blockers are Project Notes; 'Fraction open notes fixed' "
            + "tracks their count (target is zero), the rest are measurements.",
            Mutates: false,
            Get: a => FinishJson(session, session.FinishStatus(),
                a.Boolean("open", false))));

        registry.Register(new CommandSpec(
            "finish.setItemState",
            "A finish item's state for today: id (e.g. 'mastering.integratedLoudness'); "
            + "snooze until a date or for days, or mark notApplicable; clear drops the "
            + "cover; a provided value overwrites. Default target: a value that was never "
            + "entered.",
            Mutates: false,
            Invoke: a =>
            {
                // State words are trimmed and lowercased before matching, so " Snooze " and "NA"
                // both match. Clear or none give a null kind, and any other text throws before the
                // session is touched.
                var kind = a.String("state").Trim().ToLowerInvariant() switch
                {
                    "snoozed" or "snooze" => FinishMarkKind.Snoozed,
                    "notapplicable" or "na" => FinishMarkKind.NotApplicable,
                    "clear" or "none" => (FinishMarkKind?)null,
                    _ => throw new ArgumentException("state is snoozed, notApplicable or clear."),
                };

                DateOnly? until = null;
                // Until and days exclude each other, so giving both throws instead of picking one.
                if (a.Has("until") && a.Has("days")) throw new ArgumentException("Give until or days, not both.");
                if (a.Has("until")) until = ParseDay(a.String("until"));
                if (a.Has("days"))
                {
                    var days = a.Integer("days");
                    // Days must lie in 1–366. For example, days = 7 sets until to seven days after
                    // session.Today.
                    if (days is < 1 or > 366) throw new ArgumentException("days is 1-366.");
                    until = session.Today.AddDays(days);
                }

                // If neither until nor days is given, until stays null, and that null is passed
                // for snoozes too.
                session.SetFinishItemState(a.String("id"), kind, until);
                return null;
            }));

        registry.Register(new CommandSpec(
            "finish.setDeadline",
            "Commit to a date for today's free time: a YYYY-MM-DD date, an optional target "
            + "(an item id: when the session must be done, to become a Finish Time item), "
            + "clear:true to drop both.",
            Mutates: false,
            Invoke: a =>
            {
                // Every argument is optional: a missing date or target is passed as null, and
                // clear defaults to false. How they combine is decided by the session.
                session.SetFinishDeadline(
                    a.Has("date") ? ParseDay(a.String("date")) : null,
                    a.Has("target") ? a.Integer("target") : null,
                    a.Boolean("clear", false));
                return null;
            }));

        registry.Register(new CommandSpec(
            "finish.toNotes",
            "File one open finish item as a Project Note: id, origin (local|script|remote, "
            + "default local). Appends to an existing note for the same item and day instead "
            + "of stacking duplicates; files the item's own repair tool when there is one.",
            Mutates: true,
            Invoke: a =>
            {
                // Unlike the state words, origin matching is exact and case-sensitive, so "Local"
                // throws. A missing origin means Local.
                var origin = a.Has("origin")
                    ? a.String("origin") switch
                    {
                        "local" => AnnotationOrigin.Local,
                        "script" => AnnotationOrigin.Script,
                        "remote" => AnnotationOrigin.Remote,
                        _ => throw new ArgumentException("origin is local, script or remote."),
                    }
                    : AnnotationOrigin.Local;
                // The result of FinishToNotes becomes the command's result.
                return FinishToNotes(registry, session, a.String("id"), origin);
            }));
    }

    /// <summary>Explain a track's processing chain over an optional beat range.</summary>
    private static async Task<JsonNode> ExplainChainCommand(DawSession session, CommandArgs a) =>
        ExplainChainJson(await session.ExplainChainAsync(
            a.Id("trackId"), a.OptionalNumber("from"), a.OptionalNumber("to"), null, default, true));

    /// <summary>Explain one frequency band, given by number or by name.</summary>
    private static async Task<JsonNode> ExplainBandCommand(DawSession session, CommandArgs a)
    {
        var name = a.String("band");
        // Text that parses as an invariant-culture integer is used as the band number as given.
        // Any other text is resolved by ExplainCards.BandOf, so both "3" and a band name are
        // accepted.
        var band = int.TryParse(name, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
            ? number
            : ExplainCards.BandOf(name);
        // maxTracks defaults to 8. The trailing null and default are fixed arguments.
        return ExplainBandJson(await session.ExplainBandAsync(
            band, a.Id("trackId"), a.OptionalNumber("from"), a.OptionalNumber("to"),
            a.Integer("maxTracks", 8), null, default));
    }

    private static JsonNode? CancelExplainCommand(DawSession session, CommandArgs a)
    {
        // Cancels through the session and gives no result.
        session.CancelExplain();
        return null;
    }

    private static JsonNode SetExplainListenCommand(DawSession session, CommandArgs a)
    {
        // The on flag is null when absent. The reply is the current listen state, the same JSON
        // that ExplainListenCommand returns.
        session.SetExplainListen(a.Id("trackId"), a.Id("deviceId"), a.Boolean("on", null));
        return ExplainListenJson(session);
    }

    private static JsonNode ExplainListenCommand(DawSession session, CommandArgs a) =>
        ExplainListenJson(session);

    /// <summary>Per-band gain reduction and level of a Linear-Phase Multiband.</summary>
    private static JsonNode LinearMultibandMeters(DawSession session, CommandArgs a)
    {
        var track = a.Id("trackId");
        var id = a.Id("deviceId");
        // Checks the device kind before any output is read.
        RequireLinearMultiband(session, track, id);
        // A missing modulator output becomes NaN, and FiniteJson then decides how it is written.
        double Output(int index) => session.ModulatorOutput(track, id, index) ?? double.NaN;
        var bands = new JsonArray();
        // The band count comes from the device's current "bands" parameter. Bands are numbered
        // from 1, and the layout maps each band to its own reduction and level output index.
        for (var band = 1; band <= LinearMultibandLayout.BandCountOf(session.GetDeviceParam(track, id, "bands")); band++)
        {
            bands.Add(new JsonObject
            {
                ["band"] = band,
                ["reductionDb"] = FiniteJson(Output(LinearMultibandLayout.ReductionOutput(band))),
                ["levelDb"] = FiniteJson(Output(LinearMultibandLayout.LevelOutput(band))),
            });
        }
        return new JsonObject { ["bands"] = bands };
    }

    /// <summary>Set each band's threshold from its measured level, leaving headroom.</summary>
    private static JsonNode LearnLinearMultibandThresholds(DawSession session, CommandArgs a)
    {
        var track = a.Id("trackId");
        var id = a.Id("deviceId");
        RequireLinearMultiband(session, track, id);
        // headroomDb defaults to 6 and is clamped to 0–24, so 30 becomes 24 and -3 becomes 0.
        var headroom = Math.Clamp(a.OptionalNumber("headroomDb") ?? 6.0, 0.0, 24.0);
        var bandCount = LinearMultibandLayout.BandCountOf(session.GetDeviceParam(track, id, "bands"));
        // The levels array is zero-based, so band b's level sits at levels[b - 1].
        var levels = Enumerable.Range(1, bandCount)
            .Select(b => session.ModulatorOutput(track, id, LinearMultibandLayout.LevelOutput(b)) ?? double.NaN)
            .ToArray();
        // Throws only if every band is non-finite or at or below -80. If one band reads -20 and
        // the rest are NaN, learning goes ahead and the NaN levels are passed to LearnedThreshold
        // as they are.
        if (levels.All(l => !double.IsFinite(l) || l <= -80.0))
            throw new InvalidOperationException("No level measured yet: play the track through the Linear-Phase Multiband first.");
        var thresholds = new JsonArray();
        // All threshold writes happen inside one undo group. The using block ends the group on
        // exit, even if a write throws.
        using (session.BeginUndoGroup("Learn Multiband Thresholds"))
        {
            for (var band = 1; band <= bandCount; band++)
            {
                var param = LinearMultibandLayout.Param(band, "threshold");
                // Each band's new threshold is derived from its current threshold, its measured
                // level and the shared headroom.
                var threshold = LinearMultibandLayout.LearnedThreshold(
                    session.GetDeviceParam(track, id, param), levels[band - 1], headroom);
                session.SetDeviceParam(track, id, param, threshold);
                // The reply lists thresholds in band order, starting with band 1.
                thresholds.Add(threshold);
            }
        }
        return new JsonObject { ["thresholds"] = thresholds };
    }

    /// <summary>Reset one band's parameters to their defaults.</summary>
    private static JsonNode? ResetLinearMultibandBand(DawSession session, CommandArgs a)
    {
        var track = a.Id("trackId");
        var id = a.Id("deviceId");
        RequireLinearMultiband(session, track, id);
        var band = a.Integer("band");
        // The band is checked against the fixed range 1–5, not against the device's current band
        // count.
        if (band is < 1 or > 5) throw new ArgumentException("band must be 1…5.");
        var parameters = session.DeviceParameters(track, id);
        using (session.BeginUndoGroup("Reset Multiband Band"))
        {
            foreach (var field in LinearMultibandLayout.BandFields)
            {
                // Fields with no parameter of the matching id are skipped without error, so only
                // parameters that exist are reset to their DefaultValue.
                var param = parameters.FirstOrDefault(p => p.Id == LinearMultibandLayout.Param(band, field));
                if (param is not null)
                    session.SetDeviceParam(track, id, param.Id, param.DefaultValue);
            }
        }
        return null;
    }

    /// <summary>The Maximizer's meters; a meter without a finite reading is null.</summary>
    private static JsonNode MaximizerMeters(DawSession session, CommandArgs a)
    {
        var track = a.Id("trackId");
        var id = a.Id("deviceId");
        RequireMaximizer(session, track, id);
        // Rounds to three decimals. Yields null when the output is missing, NaN or infinite.
        JsonNode? Meter(int index) =>
            session.ModulatorOutput(track, id, index) is { } value && double.IsFinite(value)
                ? JsonValue.Create(Math.Round(value, 3))
                : null;
        // Output indices 0 to 7 map to fixed meter names in this order.
        return new JsonObject
        {
            ["reductionDb"] = Meter(0),
            ["levelerDb"] = Meter(1),
            ["clipDb"] = Meter(2),
            ["limiterDb"] = Meter(3),
            ["truePeakDb"] = Meter(4),
            ["shortTermLufs"] = Meter(5),
            ["loudnessLufs"] = Meter(6),
            ["inputPeakDb"] = Meter(7),
        };
    }

    /// <summary>Move the Maximizer's threshold so the measured loudness meets its target.</summary>
    private static JsonNode MatchMaximizerLoudness(DawSession session, CommandArgs a)
    {
        var track = a.Id("trackId");
        var id = a.Id("deviceId");
        RequireMaximizer(session, track, id);
        // Index 6 is the same output reported as loudnessLufs by MaximizerMeters.
        var loudness = session.ModulatorOutput(track, id, 6) ?? double.NaN;
        // A reading at or below -70 counts as unmeasured, just like a missing or non-finite one.
        if (!double.IsFinite(loudness) || loudness <= -70.0)
            throw new InvalidOperationException("No loudness measured yet: play the track through the Maximizer first.");
        var target = session.GetDeviceParam(track, id, "target");
        // The new threshold comes from the current threshold, the measured loudness and the
        // device's target parameter. It is one write, with no undo group.
        var threshold = MaximizerLayout.MatchedThreshold(session.GetDeviceParam(track, id, "threshold"), loudness, target);
        session.SetDeviceParam(track, id, "threshold", threshold);
        // Threshold and measured loudness are rounded to two decimals, while the target is
        // returned unrounded.
        return new JsonObject
        {
            ["threshold"] = Math.Round(threshold, 2),
            ["measuredLufs"] = Math.Round(loudness, 2),
            ["targetLufs"] = target,
        };
    }
}
