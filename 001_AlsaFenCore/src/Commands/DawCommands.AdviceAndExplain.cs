/*
 * Registers the arrangement energy-target commands and the explain-chain commands on a
 * CommandRegistry, and turns the session's results into JSON replies. Each handler is a lambda
 * over the same DawSession, so all state lives in the session. The arrangement handlers get their
 * genre through Profile: it either gives one genre for a single call or leaves the choice to the
 * project's profile. The advice, apply and report paths all use that same choice, so advice ids
 * and fixes line up. The explain handlers await the session's offline analysis and shape its cards
 * and listen state with helpers that round the measured values and replace non-finite levels.
 */
using System.Linq;
using System.Text.Json.Nodes;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    /// <summary>The energy targets (<see cref="EnergyTargets"/>): the advice on the arrangement against them (<see cref="ArrangementAdvice"/>), a section's own target, the genre profile, and the fixes of an advice.</summary>
    static void RegisterEnergyTarget(CommandRegistry r, DawSession s)
    {
        // The genre comes from Report, and AdviceJson then writes the sections and the advice
        // using the project's time signature.
        r.Register(new CommandInfo("arrangement.advice", "Arrangement Advice",
            "What the arrangement's form says against its energy target: each section's energy and target (the project's genre profile or the section's own value), and " +
            "advice with a bar number — a section off its target, a later drop not higher than the one before, a break with little contrast to its drop, an intro or outro much " +
            "longer than the genre's norm, a drop nothing leads into. Advice with a fix runs with arrangement.applyAdvice.",
            [Param("genre", CommandParamType.String,
                "A genre profile for this call instead of the project's: off, psytrance, techno, house, trance, bass, song or ambient (off — no profile).", false)],
            "{ profile, sections: [{ markerId, name, kind, bar, bars, energy, target, targetSource, normBars }], " +
            "advice: [{ id, kind, markerId, section, beat, bar, position, severity, text, fix: { kind, label, trackId, local } | null }] }", false),
            a => AdviceJson(s, Report(s, a)));

        r.Register(new CommandInfo("arrangement.setEnergyTarget", "Set Energy Target",
            "The energy a section should have, 0..1 on the scale of arrangement.energy; it stands over the genre profile. Without " +
            "target — the section's own target is cleared; without id and target — every section's. One Undo step.",
            [Param("id", CommandParamType.Integer, "Id of the section marker (arrangement.energy markerId).", false),
             Param("target", CommandParamType.Number, "0..1; omit to clear.", false)],
            "{ cleared }", Undoable: true),
            a =>
            {
                // With an id the call acts on one section. A missing target passes null to
                // SetEnergyTarget, which the description treats as clearing that section's own
                // target.
                if (a.Has("id"))
                {
                    s.SetEnergyTarget(a.Id("id"), a.OptionalNumber("target"));
                    // cleared is 1 when the target was omitted and 0 when one was set, so callers
                    // can tell a clear from a set on the same command.
                    return new JsonObject { ["cleared"] = a.Has("target") ? 0 : 1 };
                }
                // A target without an id is rejected rather than applied to every section, because
                // only clearing is defined for all sections at once.
                if (a.Has("target")) throw new System.ArgumentException("Give the id of the section the target is for.");
                // With neither id nor target, every section's own target is cleared, and the value
                // the session returns becomes the reply's cleared.
                return new JsonObject { ["cleared"] = s.ClearEnergyTargets() };
            });

        r.Register(new CommandInfo("arrangement.setEnergyProfile", "Set Energy Profile",
            "The genre whose layer matrix gives every section its energy target (the layers of the project that the genre lets play in a section of that kind) and the " +
            "usual length of an intro and outro; off — no profile. Kept in the project.",
            [Param("genre", CommandParamType.String, "off, psytrance, techno, house, trance, bass, song or ambient.", true)],
            "{ profile }", Undoable: false),
            a =>
            {
                // genre is a required parameter. ParseProfile turns the word, including off, into
                // the profile the session stores.
                s.SetEnergyProfile(EnergyTargets.ParseProfile(a.String("genre")));
                // The reply is read back from the session after setting it, so it names the
                // profile as stored rather than echoing the input word.
                return new JsonObject { ["profile"] = EnergyTargets.ProfileName(s.EnergyProfile) };
            });

        r.Register(new CommandInfo("arrangement.applyAdvice", "Apply Advice",
            "Run the fix of an advice from arrangement.advice: bring a layer into the section (its clips from another section repeat there), mute a layer in it (its clips there are " +
            "deactivated), shorten an intro or outro (the time is deleted on every track), or generate a riser into a drop. One Undo step. Answers the advice that is left.",
            [Param("id", CommandParamType.String, "Advice id (arrangement.advice).", true),
             Param("genre", CommandParamType.String, "A genre profile for this call instead of the project's: " +
                "off, psytrance, techno, house, trance, bass, song or ambient (off — no profile). Give the same one the advice was read with.", false),
             Param("generate", CommandParamType.Boolean,
                "Allow the fix that generates a transition track (default true; always false from scripts and remote control).", false)],
            "{ applied, text, advice: [{ id, kind, markerId, section, beat, bar, position, severity, text, fix: { kind, label, trackId, local } | null }] }", true),
            a =>
            {
                // Uses the same genre choice as arrangement.advice, so the advice id is looked up
                // against the report the caller read. This is why the genre parameter asks for the
                // same genre.
                var (profile, ask) = Profile(a);
                // generate defaults to true when omitted. The id parameter is registered as
                // required, so it is present here.
                var mark = s.ApplyAdvice(a.String("id")!, profile, ask, a.Boolean("generate", true));
                // The report is rebuilt after the fix with the same profile and ask values, so the
                // reply lists the advice left after the change.
                var report = s.ArrangementAdvice(profile, ask);
                return new JsonObject
                {
                    ["applied"] = mark.Fix.Label,
                    ["text"] = mark.Text,
                    ["advice"] = new JsonArray(report.Advice.Select(x => (JsonNode)AdviceItemJson(s, x)).ToArray()),
                };
            });
    }

    /// <summary>The genre an advice command takes — one genre (off, psytrance, techno, house, trance, bass, song, ambient) for this call instead of the project's; omitted — the project's.</summary>
    static (ArrangeGenre? Genre, bool Ask) Profile(CommandArgs a) => a.Has("genre") ? (EnergyTargets.ParseProfile(a.String("genre")), false) : (null, true);

    /// <summary>The advice report for the genre the command gives (<see cref="Profile"/>).</summary>
    static ArrangementAdviceReport Report(DawSession s, CommandArgs a)
    {
        // Profile returns the parsed genre with false when genre is given, and null with true when
        // it is omitted. Both parts go to the session unchanged.
        var (genre, ask) = Profile(a);
        return s.ArrangementAdvice(genre, ask);
    }

    /// <summary>One piece of advice as the commands answer it — its fix, where it has one, and its position by bar and beat in the project's signature.</summary>
    internal static JsonObject AdviceItemJson(DawSession s, ArrangementAdvice a)
    {
        // The beat is converted with the project's current signature, so position follows that
        // signature. It is written as the bar and the beat joined by a dot.
        var pos = MusicalPosition.FromBeats(a.Beat, s.Project.TimeSignature);
        // severity is rounded to two decimals. A fix whose trackId is 0 sends trackId as null, and
        // an advice without a fix sends fix as null.
        return new JsonObject
        {
            ["id"] = a.Id,
            ["kind"] = a.Kind,
            ["markerId"] = a.MarkerId,
            ["section"] = a.Section,
            ["beat"] = a.Beat,
            ["bar"] = a.Bar,
            ["position"] = $"{pos.Bar}.{pos.Beat}",
            ["severity"] = System.Math.Round(a.Severity, 2),
            ["text"] = a.Text,
            ["fix"] = a.Fix is { } fix ? new JsonObject
            {
                ["kind"] = FixKindName(fix.Kind),
                ["label"] = fix.Label,
                ["trackId"] = fix.TrackId == 0 ? null : (JsonNode)fix.TrackId,
                ["local"] = fix.Local
            } : null,
        };
    }

    /// <summary>The JSON word of a fix kind (see arrangement.applyAdvice).</summary>
    public static string FixKindName(AdviceFixKind kind) => kind switch
    {
        AdviceFixKind.AddLayer => "addLayer",
        AdviceFixKind.MuteLayer => "muteLayer",
        AdviceFixKind.Shorten => "shorten",
        _ => "transition"
    };

    /// <summary>The full advice reply (arrangement.advice): the profile, the sections with their targets, and the advice.</summary>
    internal static JsonObject AdviceJson(DawSession s, ArrangementAdviceReport report)
    {
        // One signature is read for all sections, so bar and bars use the same beats per bar
        // throughout the reply.
        var sig = s.Project.TimeSignature;
        return new JsonObject
        {
            ["profile"] = EnergyTargets.ProfileName(report.Genre),
            ["sections"] = new JsonArray(report.Sections.Select((e, i) => (JsonNode)new JsonObject
            {
                // Targets is indexed by the section's position i, so the report must hold one
                // target entry per section, in the same order. bars is Length divided by
                // BeatsPerBar, rounded to three places: 32 beats with four beats per bar gives 8.
                // target is null when the section has no target.
                ["markerId"] = e.MarkerId,
                ["name"] = e.Name,
                ["kind"] = e.Kind.ToString().ToLowerInvariant(),
                ["bar"] = MusicalPosition.FromBeats(e.Start, sig).Bar,
                ["bars"] = System.Math.Round(e.Length / sig.BeatsPerBar, 3),
                ["energy"] = System.Math.Round(e.Energy, 3),
                ["target"] = report.Targets[i].Target is { } t ? System.Math.Round(t, 3) : null,
                ["targetSource"] = report.Targets[i].Source.ToString().ToLowerInvariant(),
                ["normBars"] = report.Targets[i].NormBars
            }).ToArray()),
            ["advice"] = new JsonArray(report.Advice.Select(a => (JsonNode)AdviceItemJson(s, a)).ToArray()),
        };
    }

    /// <summary>device.explainChain and meter.explainBand (<see cref="ExplainCards"/>), their cancel, and listening with one device bypassed.</summary>
    static void RegisterExplainChain(CommandRegistry r, DawSession s)
    {
        // Optional from/to parameters shared by both explain commands through the spread. Omitted
        // values reach the session as null.
        var window = new[]
        {
            Param("from", CommandParamType.Number, "Start, beats (default: the loop when it is on, else 4 bars from the bar that plays).", false),
            Param("to", CommandParamType.Number, "End, beats; at most 16 bars are heard.", false)
        };
        // The handler awaits ExplainChainAsync and only formats its result. AllowInScripts is
        // false, so scripts cannot run this command.
        r.RegisterAsync(new CommandInfo("device.explainChain", "Explain Chain",
            "What each device of a track's chain (trackId 0 — the Master's) does to the material that plays: a few bars are rendered offline with the chain cut after each device in turn, and the renders are " +
            "compared — the six bands, loudness, crest and stereo width. One card per device, the most influential first, with its changes as phrases; a change smaller than two renders of " +
            "the same chain differ by is not reported. removed — what the whole chain loses with the device alone bypassed; matchDb — the gain Listen applies. The project does not change.",
            [Param("trackId", CommandParamType.Integer, "Track id (0 — the Master).", true), .. window],
            "{ trackId, track, method, from, to, renders, renderSeconds, bands, full: { lufs, crestDb, width, bandsDb }, " +
            "threshold: { bandsDb, lu, crestDb, width }, cards: [{ deviceId, name, type, index, state, text, phrases, influence, delta: { bandsDb, lu, crestDb, width }, " +
            "removed, matchDb, fix: { kind, label } | null }], notes }", false)
        { AllowInScripts = false, Category = "Mix" }, async a => ExplainChainJson(await s.ExplainChainAsync(a.Id("trackId"), a.OptionalNumber("from"), a.OptionalNumber("to"))));

        // maxTracks defaults to 8 when omitted. The 1…32 range in its text is not checked in this
        // handler.
        r.RegisterAsync(new CommandInfo("meter.explainBand", "Explain Band",
            "Who fills a band. On a track: its devices, ranked by how far the band falls with each one alone bypassed. On the Master (trackId 0): the tracks, each muted in turn in an offline render of the " +
            "Master — the maxTracks loudest in that band; the rest are listed as skipped. The project does not change.",
            [Param("band", CommandParamType.String, "sub, bass, lowMid, mid, presence or air (or 0…5).", true), Param("trackId", CommandParamType.Integer, "Track id (0 — the Master).", true), .. window,
             Param("maxTracks", CommandParamType.Integer, "On the Master: how many tracks are muted in turn, 1…32 (default 8).", false)],
            "{ trackId, track, band, bandName, range, bandDb, from, to, renders, renderSeconds, culprits: [{ id, name, lowersDb, significant, text }], skipped: [{ id, name, why }], notes }", false)
        { AllowInScripts = false, Category = "Mix" }, async a =>
        {
            // band is a required parameter, so the string is present.
            var b = a.String("band")!;
            // band accepts either an invariant-culture integer, so "2" gives 2, or a band word
            // looked up by ExplainCards.BandOf, such as "lowMid". The integer is passed on as
            // given, with no range check here.
            var band = int.TryParse(b, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var i) ? i : ExplainCards.BandOf(b);
            return ExplainBandJson(await s.ExplainBandAsync(band, a.Id("trackId"), a.OptionalNumber("from"), a.OptionalNumber("to"), a.Integer("maxTracks", 8)));
        });

        // Cancel is registered synchronously. It only asks the session to cancel and answers null,
        // with no Undo step.
        r.Register(new CommandInfo("device.cancelExplain", "Cancel Explain Chain", "Stop the running device.explainChain or meter.explainBand.", [], "null", Undoable: false)
        { Category = "Mix" }, _ => { s.CancelExplain(); return null; });

        // Listening: bypass one device without touching the project.
        r.Register(new CommandInfo("device.explainListen", "Listen Without Device",
            "Hear the chain with one device bypassed (on true) or as it is again (on false): for playback only, no Undo step, nothing saved. The fader of what plays carries the loudness difference device.explainChain measured (matched false — the chain was not explained since it changed, or the fader is automated). Ends by itself when playback stops.",
            [Param("trackId", CommandParamType.Integer, "Track id (0 — the Master).", true), DeviceIdParam,
             Param("on", CommandParamType.Boolean, "Bypassed for listening (true) or back (false).", true)],
            "{ listening, trackId, deviceId, name, matchDb, matched }", false)
        { Category = "Mix" }, a =>
        {
            // The reply is built from the session's listen state after the call, so it reports
            // what the session holds rather than echoing the arguments.
            s.SetExplainListen(a.Id("trackId"), a.Id("deviceId"), a.Boolean("on"));
            return ExplainListenJson(s);
        });
        // Reuses ExplainListenJson, so this command and device.explainListen answer in the same
        // shape.
        r.Register(new CommandInfo("device.explainListenState", "Listen Without Device State",
            "Whether a device is bypassed for listening (device.explainListen), and which.",
            [], "{ listening, trackId, deviceId, name, matchDb, matched }", false)
        { Category = "Mix" }, _ => ExplainListenJson(s));
    }

    /// <summary>The device.explainListen* replies: { listening, trackId, deviceId, name, matchDb, matched }.</summary>
    public static JsonObject ExplainListenJson(DawSession s)
    {
        // Without an active listen, only listening false is sent; the other fields are left out
        // rather than set to null.
        var l = s.ExplainListen;
        return l is null
            ? new JsonObject { ["listening"] = false }
            : new JsonObject
            {
                ["listening"] = true,
                ["trackId"] = l.TrackId,
                ["deviceId"] = l.DeviceId,
                ["name"] = l.Name,
                ["matchDb"] = System.Math.Round(l.MatchDb, 2),
                ["matched"] = l.Matched
            };
    }

    /// <summary>Numbers for commands — clamped, so a silent band ("no signal") does not send -Infinity.</summary>
    static JsonArray ExplainNumbers(System.Collections.Generic.IEnumerable<double> values) =>
        new([.. values.Select(v => (JsonNode)System.Math.Round(System.Math.Clamp(double.IsFinite(v) ? v : MeterFloorDb, -200, 200), 2))]);

    /// <summary>
    /// Used for both a card's delta and its removed value, while the threshold object below writes
    /// the same four fields inline. bandsDb goes through ExplainNumbers, so a silent band arrives
    /// as the clamped floor value and never as -Infinity.
    /// </summary>
    static JsonObject ExplainDeltaJson(ExplainDelta d) => new()
    {
        ["bandsDb"] = ExplainNumbers(d.BandDb),
        ["lu"] = System.Math.Round(d.LevelLu, 2),
        ["crestDb"] = System.Math.Round(d.CrestDb, 2),
        ["width"] = System.Math.Round(d.WidthPercent, 1),
    };

    /// <summary>The JSON word of a card state.</summary>
    public static string ExplainStateName(ExplainCardState state) => state switch
    {
        ExplainCardState.Changes => "changes",
        ExplainCardState.NoChange => "noChange",
        ExplainCardState.Off => "off",
        _ => "skipped"
    };

    /// <summary>What device.explainChain sends (<see cref="ExplainChainResult"/>).</summary>
    internal static JsonObject ExplainChainJson(ExplainChainResult x) => new()
    {
        ["trackId"] = x.TrackId,
        ["track"] = x.TrackName,
        ["method"] = x.Method,
        ["from"] = x.From,
        ["to"] = x.To,
        ["renders"] = x.Renders,
        ["renderSeconds"] = System.Math.Round(x.RenderSeconds, 2),
        ["bands"] = new JsonArray([.. AlsaFen.Core.AutoMix.AutoMixBands.Names.Select(n => (JsonNode)ExplainCards.BandId(n))]),
        ["full"] = new JsonObject
        {
            ["lufs"] = double.IsFinite(x.Full.Lufs) ? System.Math.Round(x.Full.Lufs, 1) : null,
            ["crestDb"] = System.Math.Round(x.Full.CrestDb, 1),
            ["width"] = System.Math.Round(x.Full.WidthPercent, 1),
            ["bandsDb"] = ExplainNumbers(x.Full.BandDb),
        },
        ["threshold"] = new JsonObject
        {
            ["bandsDb"] = ExplainNumbers(x.Threshold.BandDb),
            ["lu"] = System.Math.Round(x.Threshold.LevelLu, 2),
            ["crestDb"] = System.Math.Round(x.Threshold.CrestDb, 2),
            ["width"] = System.Math.Round(x.Threshold.WidthPercent, 1),
        },
        ["cards"] = new JsonArray([.. x.Cards.Select(c => (JsonNode)new JsonObject
        {
            // removed and matchDb are null when the card has none. A card's fix is always sent
            // with kind bypass and only its label.
            ["deviceId"] = c.DeviceId,
            ["name"] = c.Name,
            ["type"] = c.Type,
            ["index"] = c.Index,
            ["state"] = ExplainStateName(c.State),
            ["text"] = c.Text,
            ["phrases"] = new JsonArray([.. c.Phrases.Select(p => (JsonNode)p)]),
            ["influence"] = System.Math.Round(c.Influence, 2),
            ["delta"] = ExplainDeltaJson(c.Delta),
            ["removed"] = c.Removed is { } removed ? ExplainDeltaJson(removed) : null,
            ["matchDb"] = c.MatchDb is { } match ? System.Math.Round(match, 2) : null,
            ["fix"] = c.Fix is { } fix ? new JsonObject { ["kind"] = "bypass", ["label"] = fix.Label } : null,
        })]),
        ["notes"] = new JsonArray([.. x.Notes.Select(n => (JsonNode)n)]),
    };
}
