/*
 * Registers the Auto Mix commands, plus one project setting for the export tail, on a
 * CommandRegistry, and binds every handler to the one DawSession passed in. Each CommandInfo
 * carries an id, title, description, parameters and the shape of the answer, and the handler
 * beside it reads the call's values, calls one or a few session members and turns their result
 * into a JsonObject, a JsonArray or null. The handlers keep no state of their own: the last
 * analysis, the log, snapshots, previews and listening modes all live in the session and are read
 * back after a call. Every command registered with RegisterAsync sets AllowInScripts to false and
 * wraps its awaited session call in a try that turns OperationCanceledException into { cancelled:
 * true }. Argument checks that throw ArgumentException mostly run before that try, so they still
 * surface as errors.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using AlsaFen.Core.AutoMix;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    /// <summary>
    /// Only builds and registers commands; nothing runs here. Every lambda closes over this
    /// registry's session, so all the commands read and change the same DawSession. Short commands
    /// use Register with a lambda that returns at once. Commands that render or analyse use
    /// RegisterAsync with an async lambda whose await is wrapped for cancellation.
    /// </summary>
    private static void RegisterAutoMix(CommandRegistry r, DawSession s)
    {
        // --- Auto Mix ---
        r.RegisterAsync(new CommandInfo(
            "automix.analyze", "Analyze Auto Mix",
            "Render the stems of the arrangement in one pass on a copy of the project, tell each track's role by its names, spectrum and dynamics, and build a plan of faders, pans and Mix Space places from a genre template, with a report of the tracks that fight and in which band. The project does not change, except that a template chosen here is kept with it (one Undo step).",
            [Param("template", CommandParamType.String, "psytrance, techno, house or pop; default — the current template.", false),
             Param("from", CommandParamType.Number, "Listen only from this beat (with to); the renders after it keep the stretch.", false),
             Param("to", CommandParamType.Number, "Up to this beat.", false),
             Param("loop", CommandParamType.Boolean, "Listen only to the loop region.", false)],
            "{ template, stale, range, mix: { lufs, truePeak, headroom, lra }, tracks: [...], skipped: [...], plan: [...], roles: [...], conflicts: [...], conflictsAfterPlan: [...] } or { cancelled: true }", Undoable: false) { AllowInScripts = false, Category = "Mix" },
            async a =>
            {
                // The loop flag wins over from and to. OptionalBoolean is compared with true, so a
                // missing flag and false both fall through to the next case. If only 'from' is
                // given, the end becomes s.MasteringEnd; if only 'to' is given, the start becomes
                // 0. For example, from = 16 alone gives (16, MasteringEnd), and neither value
                // gives null, which hands the whole song to the analysis. The cast on null gives
                // the conditional a nullable tuple type.
                var range = a.OptionalBoolean("loop") == true ? (s.Project.Loop.Start, s.Project.Loop.End)
                    : a.Has("from") || a.Has("to") ? (a.OptionalNumber("from") ?? 0, a.OptionalNumber("to") ?? s.MasteringEnd)
                    : ((double, double)?)null;
                // The range is worked out before the try, so only a cancellation inside the
                // analysis becomes { cancelled: true }.
                try
                {
                    // A missing template is passed as null rather than an empty string. cancel is
                    // given as default, so the command supplies no token of its own. The finished
                    // analysis and the session both go to AutoMixAnalysisJson, which shapes the
                    // answer.
                    return AutoMixAnalysisJson(await s.AnalyzeAutoMixAsync(a.Has("template") ? a.String("template") : null, cancel: default, range: range),
                        s);
                }
                catch (OperationCanceledException)
                {
                    // A cancelled run answers with a plain object, not an error, so callers test
                    // for the cancelled key.
                    return new JsonObject { ["cancelled"] = true };
                }
            });

        // Read-only snapshot of the session's Auto Mix state. analysis and result are JSON null
        // when the session holds no analysis or no last result; templates holds only the ids of
        // the choices, while ownTemplates spells out each template of the user's own. roles and
        // planes list the ids of every member of AutoMixRoles.All and AutoMixPlanes.All.
        r.Register(new CommandInfo(
            "automix.state", "Auto Mix State",
            "The last Auto Mix analysis as it stands now (roles, plan, conflicts) and the last result; the templates and the roles to choose from.",
            [], "{ running, template, templates, ownTemplates, roles, planes, analysis, result, accepted }", false) { Category = "Mix" },
            _ => new JsonObject
            {
                ["running"] = s.IsAutoMixRunning,
                ["template"] = s.AutoMixTemplateId,
                ["templates"] = new JsonArray([.. s.AutoMixTemplateChoices.Select(t => (JsonNode)t.Id)]),
                ["ownTemplates"] = new JsonArray([.. s.AutoMixUserTemplates.Select(t => (JsonNode)new JsonObject
                {
                    // Each own template's Levels pairs become properties of one JsonObject, keyed
                    // by the pair's Key, with each value converted to a JsonNode.
                    ["id"] = t.Id, ["name"] = t.Name, ["base"] = t.Base, ["mixLufs"] = t.MixLufs,
                    ["headroomDb"] = t.HeadroomDb,
                    ["levels"] = new JsonObject(t.Levels.Select(l => KeyValuePair.Create(l.Key, (JsonNode)l.Value))),
                })]),
                ["roles"] = new JsonArray([.. AutoMixRoles.All.Select(role => (JsonNode)AutoMixRoles.Id(role))]),
                ["planes"] = new JsonArray([.. AutoMixPlanes.All.Select(plane => (JsonNode)AutoMixPlanes.Id(plane))]),
                ["analysis"] = s.AutoMix is { } mix ? AutoMixAnalysisJson(mix, s) : null,
                ["result"] = s.AutoMixLastResult is { } result ? AutoMixResultJson(result) : null,
                ["accepted"] = new JsonArray([.. s.AutoMixAcceptedNow.Select(AutoMixAcceptedJson)]),
            });
        // Sets or clears a track's role by hand; the command returns null after the session call.
        r.Register(new CommandInfo(
            "automix.setRole", "Set Mix Role",
            "Tell Auto Mix what a track is, instead of what it detected; the plan follows at once and the choice stays with the project.",
            [TrackIdParam,
             Param("role", CommandParamType.String, "kick, snare, hats, percussion, drums, bass, lead, vocal, music, pad, atmos, fx or other; auto — back to the detected role.", required: true)],
            "null", true) { Category = "Mix" },
            a =>
            {
                // The role is passed as given, and any check of its value is left to the session.
                var role = a.String("role");
                // The exact string "auto" becomes null, the value that clears the choice. The
                // comparison is case-sensitive, so "Auto" is passed through as a role id.
                s.SetAutoMixRole(a.Id("trackId"), role == "auto" ? null : role);
                return null;
            });
        // Same pattern as automix.setRole, for the plane a track stands on.
        r.Register(new CommandInfo(
            "automix.setPlane", "Set Mix Plane",
            "Stand a track on the near, middle or far plane instead of the one of its role: its level, distance, room, top end and attack follow at once in the plan, and the choice stays with the project.",
            [TrackIdParam,
             Param("plane", CommandParamType.String, "near, middle or far; auto — back to the plane of its role.", required: true)],
            "null", true) { Category = "Mix" },
            a =>
            {
                // The plane string is read once and reused in the call below.
                var plane = a.String("plane");
                // Only the exact string "auto" clears the plane; near, middle, far and anything
                // else go to the session unchanged.
                s.SetAutoMixPlane(a.Id("trackId"), plane == "auto" ? null : plane);
                return null;
            });
        // Chooses the template by its string id; the handler does no lookup of its own.
        r.Register(new CommandInfo(
            "automix.setTemplate", "Set Auto Mix Template",
            "Choose the genre template of the Auto Mix plan, kept with the project (one Undo step); the plan follows without a new render.",
            [Param("template", CommandParamType.String, "psytrance, techno, house, pop, or the id of a template of your own (automix.state ownTemplates).", required: true)],
            "null", true) { Category = "Mix" },
            a =>
            {
                // A built-in genre name and an own template id go through the same call.
                s.SetAutoMixTemplate(a.String("template"));
                return null;
            });
        // Saves the heard balance under a name and answers with the id the session gives it. The 1
        // to 60 character rule lives in the session call, not in this handler.
        r.Register(new CommandInfo(
            "automix.saveTemplate", "Save Mix Template",
            "Save the balance the analysis hears as a template of your own (role levels, mix loudness, headroom; places and rules from the genre it was planned with), kept in the settings for every project and chosen for this one (one Undo step). A template of the same name is replaced.",
            [Param("name", CommandParamType.String, "1 to 60 characters, not a genre's name.", required: true)],
            "{ id }", true) { Category = "Mix" },
            a => new JsonObject { ["id"] = s.SaveAutoMixTemplate(a.String("name")) });
        // Writes one own template to a file; both values are required strings passed straight
        // through.
        r.Register(new CommandInfo(
            "automix.exportTemplate", "Export Mix Template",
            "Write a template of your own to a file (.gasmix) to share it or carry it to another computer.",
            [Param("template", CommandParamType.String, "Its id (automix.state ownTemplates).", required: true),
             Param("path", CommandParamType.String, "The file to write.", required: true)],
            "null", false) { Category = "Mix" },
            a =>
            {
                // No extension is added here, unlike automix.exportReport.
                s.ExportAutoMixTemplate(a.String("template"), a.String("path"));
                return null;
            });
        // Writes the HTML report and answers with the path it reports.
        r.Register(new CommandInfo(
            "automix.exportReport", "Export Auto Mix Report",
            "Write the Auto Mix report to an HTML file: the mix at the start and now, against the reference (tone regions and both spectra), the suggestions accepted and open, the tracks with their roles, levels and places.",
            [Param("path", CommandParamType.String, "The file to write (.html).", required: true)],
            "{ path }", false) { Category = "Mix" },
            a =>
            {
                // The path is read once so the same string reaches the export and the answer.
                var path = a.String("path");
                // The raw path is handed to the session, which is the only place the file is
                // written.
                s.ExportAutoMixReport(path);
                // The answer adds ".html" only when the path lacks it, compared
                // case-insensitively. "mix" becomes "mix.html", while "Mix.HTML" stays as it is.
                return new JsonObject { ["path"] = path.EndsWith(".html", StringComparison.OrdinalIgnoreCase) ? path : path + ".html" };
            });
        // Reads a template file and answers with its id and the name it is listed under.
        r.Register(new CommandInfo(
            "automix.importTemplate", "Import Mix Template",
            "Add a template from a file to your own (a template of the same name is replaced); every value is checked.",
            [Param("path", CommandParamType.String, "The file to read.", required: true)],
            "{ id, name }", false) { Category = "Mix" },
            a =>
            {
                // The import returns the id it added or replaced; the name is then looked up by
                // that id.
                var id = s.ImportAutoMixTemplate(a.String("path"));
                // LINQ First throws InvalidOperationException if no own template carries the
                // returned id, so the answer needs the import to have listed it.
                return new JsonObject { ["id"] = id, ["name"] = s.AutoMixUserTemplates.First(t => t.Id == id).Name };
            });
        // Removes an own template by id from the settings.
        r.Register(new CommandInfo(
            "automix.deleteTemplate", "Delete Mix Template",
            "Remove a template of your own from the settings; a project that uses it keeps its copy.",
            [Param("template", CommandParamType.String, "Its id (automix.state ownTemplates).", required: true)],
            "null", false) { Category = "Mix" },
            a =>
            {
                // The id is passed through; unknown ids are left to the session.
                s.DeleteAutoMixTemplate(a.String("template"));
                return null;
            });
        // Applies the plan of faders and places. The options are built from three optional
        // parameters, and the whole result is shaped by AutoMixResultJson.
        r.RegisterAsync(new CommandInfo(
            "automix.apply", "Apply Auto Mix",
            "Apply the Auto Mix plan: faders, pans and Mix Space places, refined on renders of a copy, in one Undo step; then render again and report the mix before and after and the conflicts left. Tracks themselves are not processed.",
            [Param("levels", CommandParamType.Boolean, "Set the faders (default true).", false),
             Param("space", CommandParamType.Boolean, "Set the pans and Mix Space places (default true).", false),
             Param("trackIds", CommandParamType.Json, "Only these tracks (default all in the plan).", false)],
            "{ before, after, rolesBefore, rolesAfter, conflictsBefore, conflictsAfter, plan, renders } or { cancelled: true }", Undoable: false) { AllowInScripts = false, Category = "Mix" },
            async a =>
            {
                // trackIds must be a JSON array of numbers that fit a ulong. AsArray throws for
                // any other node, and GetValue<ulong> throws for a string, a negative number or a
                // fraction, all before anything is applied. If trackIds is omitted, null is passed
                // instead of a list.
                var ids = a.Has("trackIds") ? a.Json("trackIds").AsArray().Select(n => n.GetValue<ulong>()).ToList() : null;
                // levels and space default to true, so a bare call applies both faders and places
                // to the tracks in the plan.
                var options = new AutoMixApplyOptions(
                    a.OptionalBoolean("levels") ?? true,
                    a.OptionalBoolean("space") ?? true,
                    ids);
                // Only the awaited apply sits in the try; a parsing error above propagates as it
                // is.
                try
                {
                    // The apply returns a result object that AutoMixResultJson turns into before,
                    // after, roles, conflicts, plan and renders.
                    return AutoMixResultJson(await s.ApplyAutoMixAsync(options));
                }
                catch (OperationCanceledException)
                {
                    return new JsonObject { ["cancelled"] = true };
                }
            });
        // Accepts one suggestion by id, with an optional fix id.
        r.RegisterAsync(new CommandInfo(
            "automix.accept", "Accept Auto Mix Suggestion",
            "Accept one Auto Mix suggestion: its ready fix is one Undo step, then the project is rendered again and the suggestions and the report follow what was measured.",
            [Param("id", CommandParamType.String, "The suggestion's id (automix.state: analysis.findings).", required: true),
             Param("fix", CommandParamType.String, "Which of its fixes; default — the first.", false)],
            "{ id, title, fix, outcome, before, after } or { cancelled: true }", false) { AllowInScripts = false, Category = "Mix" },
            async a =>
            {
                try
                {
                    // A missing fix becomes null, so the session picks the default fix. The
                    // accepted record is shaped by AutoMixAcceptedJson, the same shaper used by
                    // automix.state, acceptMany and endPreview.
                    return AutoMixAcceptedJson(await s.AcceptAutoMixFindingAsync(a.String("id"), a.Has("fix") ? a.String("fix") : null));
                }
                catch (OperationCanceledException)
                {
                    return new JsonObject { ["cancelled"] = true };
                }
            });
        // Accepts several suggestions in one call and keeps the order the caller gave.
        r.RegisterAsync(new CommandInfo(
            "automix.acceptMany", "Accept Auto Mix Suggestions",
            "Accept several Auto Mix suggestions at once: their fixes in the order given are one Undo step, with one render after them all (then a glue's or a de-esser's fit on its own render, in the same step).",
            [Param("items", CommandParamType.Json, "[{ id, fix? }]: the suggestions (automix.state: analysis.findings) and which of their fixes (default — the first).", required: true)],
            "{ accepted: [{ id, title, fix, outcome, before, after }] } or { cancelled: true }", false) { AllowInScripts = false, Category = "Mix" },
            async a =>
            {
                // A missing value, a value that is not an array, and an empty array all throw
                // before any work begins; an empty list is never passed on.
                if (a.Json("items") is not JsonArray items || items.Count == 0)
                    throw new ArgumentException("'items' is a list of { id, fix? }.");
                // Each item must be an object whose id reads as a string, or the whole call
                // throws. fix is optional and becomes null when absent. ToList runs the checks on
                // every item before the await, so one bad item stops the call with nothing
                // accepted. Example: [{ "id": "a" }, { "id": "b", "fix": "x" }] becomes [("a",
                // null), ("b", "x")].
                var picked = items.Select(n => n is JsonObject o && o["id"]?.GetValue<string>() is string id
                    ? (id, o["fix"]?.GetValue<string>()) : throw new ArgumentException("Each item is { id, fix? }.")).ToList();
                // Validation above sits outside this try, so only a cancellation during the accept
                // returns { cancelled: true }.
                try
                {
                    // The session's accepted records come back in one list, each shaped by
                    // AutoMixAcceptedJson under accepted.
                    return new JsonObject { ["accepted"] = new JsonArray([.. (await s.AcceptAutoMixFindingsAsync(picked)).Select(AutoMixAcceptedJson)]) };
                }
                catch (OperationCanceledException)
                {
                    return new JsonObject { ["cancelled"] = true };
                }
            });
        // Compares the mix with the reference stem by stem; the command takes no parameters.
        r.RegisterAsync(new CommandInfo(
            "automix.compareStems", "Compare Stems with the Reference",
            "Compare the mix with the reference stem by stem: the reference (the first Loudness Meter's) is split by the stem model into Drums, Bass, Other and Vocals (kept in the stem cache), the project is rendered and summed by Auto Mix's roles into the same four, and each part's level, tone and width against its own mix is compared with the reference stem's. The differences become Auto Mix suggestions (refstem:…) with ready fixes. Needs an analysis that is not stale; the project does not change.",
            [], "{ reference, stems: [{ stem, ours, tracks, level, tone, width }] } or { cancelled: true }", false) { AllowInScripts = false, Category = "Mix" },
            async _ =>
            {
                try
                {
                    // The comparison result is shaped by AutoMixStemComparisonJson, defined
                    // alongside the other shapers in this partial class.
                    return AutoMixStemComparisonJson(await s.CompareAutoMixStemsAsync());
                }
                catch (OperationCanceledException)
                {
                    return new JsonObject { ["cancelled"] = true };
                }
            });
        // Switches between hearing the reference and the mix, optionally moving to a part first.
        r.Register(new CommandInfo(
            "automix.listenReference", "Hear the Reference",
            "A/B against the reference: the Loudness Meter holding it plays the reference in step with the song at the mix's loudness (on), or the mix again (off). With a part's suggestion id (refpart:…) the playhead goes to that part first.",
            [Param("on", CommandParamType.Boolean, "Hear the reference (true) or the mix (false).", required: true),
             Param("id", CommandParamType.String, "A suggestion whose part to go to.", false)],
            "{ hearing }", true) { Category = "Mix" },
            a =>
            {
                // on is required; id is passed as null when absent, so the playhead is not moved
                // for a part.
                s.HearAutoMixReference(a.Boolean("on"), a.Has("id") ? a.String("id") : null);
                // The answer reads the session's flag after the call rather than echoing on, so it
                // shows the state the session actually took.
                return new JsonObject { ["hearing"] = s.AutoMixHearingReference ? "reference" : "mix" };
            });
        // Hears a fix before accepting it; the preview is ended by automix.endPreview.
        r.Register(new CommandInfo(
            "automix.preview", "Preview Auto Mix Suggestion",
            "Hear a suggestion's fix before accepting it: applied as offered (a glue or a de-esser at its first guess), no render; automix.endPreview takes it back or accepts it.",
            [Param("id", CommandParamType.String, "The suggestion's id.", required: true),
             Param("fix", CommandParamType.String, "Which of its fixes; default — the first.", false)],
            "{ previewing }", true) { Category = "Mix" },
            a =>
            {
                // A missing fix becomes null, so the session uses the default fix, as in
                // automix.accept.
                s.PreviewAutoMixFix(a.String("id"), a.Has("fix") ? a.String("fix") : null);
                // previewing echoes the id argument rather than reading it back from the session.
                return new JsonObject { ["previewing"] = a.String("id") };
            });
        // Ends a preview either by taking the fix back or by accepting it; only the accept path
        // awaits.
        r.RegisterAsync(new CommandInfo(
            "automix.endPreview", "End Auto Mix Preview",
            "End hearing a fix: take it back (accept false), or accept it — taken back, then applied, rendered and fitted as automix.accept does.",
            [Param("accept", CommandParamType.Boolean, "Accept the fix (true) or take it back (false).", required: true)],
            "{ accepted: [...] } or { back }", false) { AllowInScripts = false, Category = "Mix" },
            async a =>
            {
                // Taking the fix back is synchronous, so it returns before the try with
                // EndAutoMixPreview's result under back.
                if (!a.Boolean("accept"))
                    return new JsonObject { ["back"] = s.EndAutoMixPreview() };
                // Only the accept path can be cancelled; note that the result shape then is {
                // cancelled: true }, not back.
                try
                {
                    // The accepted records are shaped one by one by AutoMixAcceptedJson.
                    return new JsonObject
                    {
                        ["accepted"] = new JsonArray([.. (await s.AcceptAutoMixPreviewAsync()).Select(AutoMixAcceptedJson)]),
                    };
                }
                catch (OperationCanceledException)
                {
                    return new JsonObject { ["cancelled"] = true };
                }
            });
        // Toggles hearing the mix as it was before Auto Mix first changed it.
        r.Register(new CommandInfo(
            "automix.compareBefore", "Compare Before Auto Mix",
            "Hear the mix as it was before Auto Mix first changed it, at the loudness of the mix now (on), or the mix now again (off). The analysis stays as it is.",
            [Param("on", CommandParamType.Boolean, "The mix before (true) or now (false).", required: true)],
            "{ before }", false) { Category = "Mix" },
            a =>
            {
                // on is required; the call only switches listening.
                s.CompareBeforeAutoMix(a.Boolean("on"));
                // before reports the session's ComparingBeforeAutoMix flag after the switch.
                return new JsonObject { ["before"] = s.ComparingBeforeAutoMix };
            });
        // Hears the mix as a streaming service would play it back.
        r.Register(new CommandInfo(
            "automix.streaming", "Hear as Streaming",
            "Hear the mix as a streaming service plays it back: spotify (−14 LUFS, turned up too, to −1 dBTP), apple (−16 LUFS) or youtube (−14 LUFS), from the last analysis's loudness; off — as it is. Playback only, no Undo step.",
            [Param("platform", CommandParamType.String, "spotify, apple, youtube or off.", required: true)],
            "{ platform, gainDb }", false) { Category = "Mix" },
            a =>
            {
                // The platform is read once as a required string.
                var platform = a.String("platform");
                // The exact strings "off" and "" both become null, the value for normal playback.
                // The match is case-sensitive, so "OFF" is passed to the session as a platform
                // name.
                s.HearAsStreaming(platform is "off" or "" ? null : platform);
                // Both values are read back from the session after the call, so the gain the
                // session worked out appears under gainDb.
                return new JsonObject { ["platform"] = s.AutoMixStreaming, ["gainDb"] = s.AutoMixStreamingGainDb };
            });
        // Bypasses or restores the devices Auto Mix put in, for listening only.
        r.Register(new CommandInfo(
            "automix.devicesOff", "Hear Without Auto Mix Devices",
            "Hear the mix with every device Auto Mix put in (its names begin \"Auto Mix\") bypassed, or back on: for playback only, no Undo step, nothing saved; faders and places stay.",
            [Param("off", CommandParamType.Boolean, "Bypassed (true) or heard again (false).", required: true)],
            "{ off, devices }", false) { Category = "Mix" },
            a =>
            {
                // off is required and passed straight through.
                s.SetAutoMixDevicesOff(a.Boolean("off"));
                // The answer carries the session's flag and its count of Auto Mix devices, both
                // read after the change.
                return new JsonObject { ["off"] = s.AutoMixDevicesOff, ["devices"] = s.AutoMixDeviceCount };
            });
        // Answers with the session's genre guess, or an empty object when AutoMixGenreGuess is
        // null. The reasons are copied into a JSON array of strings.
        r.Register(new CommandInfo(
            "automix.guessTemplate", "Guess Auto Mix Template",
            "The built-in genre template the last analysis sounds like — by the tempo, a kick on every beat, a rolling bass, a vocal, a backbeat — with how sure (0…1) and why. Nothing changes; automix.setTemplate takes it.",
            [], "{ template, confidence, reasons } or {}", false) { Category = "Mix" },
            _ => s.AutoMixGenreGuess is { } g
                ? new JsonObject { ["template"] = g.TemplateId, ["confidence"] = g.Confidence, ["reasons"] = new JsonArray([.. g.Reasons.Select(x => (JsonNode)x)]) }
                : new JsonObject());
        // Takes back accepted suggestions by their places in the accepted list, either as one
        // index or as several.
        r.RegisterAsync(new CommandInfo(
            "automix.withdraw", "Undo Auto Mix Suggestion",
            "Take one accepted suggestion back (with those accepted together with it), not only the last: the tracks it touched go back as they were before it, while nothing has changed them since; then a new render.",
            [Param("index", CommandParamType.Integer, "Its place in automix.state accepted (0 — the first).", required: false),
             Param("indices", CommandParamType.IntegerList, "Several places at once (0.7.39), one step.", required: false)],
            "{ withdrawn: [{ id, title }] } or { cancelled: true }", false) { AllowInScripts = false, Category = "Mix" },
            async a =>
            {
                // indices wins when it yields a list; otherwise index is used alone, and if
                // neither is given the call throws. The cast truncates, so an index of 2.7 becomes
                // 2. Select(i => i).ToList() copies the values into a new List<int>.
                var indices = a.IntegerList("indices")?.Select(i => i).ToList() ??
                    (a.Has("index") ? [(int)a.Number("index")] : throw new ArgumentException("Give an index or indices."));
                // The index parsing above is outside the try, so a missing index throws rather
                // than being reported as cancelled.
                try
                {
                    // Each withdrawn record comes back with only its finding id and title.
                    return new JsonObject
                    {
                        ["withdrawn"] = new JsonArray([.. (await s.WithdrawAutoMixAcceptedAsync(indices)).Select(x => (JsonNode)new JsonObject
                        {
                            // FindingId is sent under the key id, matching the ids used by
                            // automix.accept.
                            ["id"] = x.FindingId, ["title"] = x.Title,
                        })]),
                    };
                }
                catch (OperationCanceledException)
                {
                    return new JsonObject { ["cancelled"] = true };
                }
            });
        // Sets two analyses of the history side by side; a and b are positions in that history.
        r.Register(new CommandInfo(
            "automix.compareHistory", "Compare Auto Mix Analyses",
            "Two analyses of the history (automix.state history, 0 — the oldest) side by side: loudness, true peak, range, width, score and cards.",
            [Param("a", CommandParamType.Integer, "The first.", required: true),
             Param("b", CommandParamType.Integer, "The second.", required: true)],
            "{ a, b }", false) { Category = "Mix" },
            a =>
            {
                // Both positions are cast to int, so 1.9 becomes 1. Checking the range is left to
                // CompareAutoMixHistory.
                var comparison = s.CompareAutoMixHistory((int)a.Number("a"), (int)a.Number("b"));
                // Each side is null when the comparison has no analysis at that position.
                // Otherwise HeardSummary shapes it together with its own score and cards.
                return new JsonObject { ["a"] = comparison.A is { } heardA ? HeardSummary(heardA, comparison.ScoreA, comparison.CardsA) : null, ["b"] = comparison.B is { } heardB ? HeardSummary(heardB, comparison.ScoreB, comparison.CardsB) : null };
            });
        // Accepts every suggestion the session counts as safe in one step and reports the score
        // before and after.
        r.RegisterAsync(new CommandInfo(
            "automix.fixSafe", "Fix Safe Auto Mix Suggestions",
            "Analyze if needed, then accept every safe suggestion (it adds no track or group, and can be taken back alone) with its first fix, one step, one render after them.",
            [], "{ accepted, scoreBefore, scoreAfter } or { cancelled: true }", false) { AllowInScripts = false, Category = "Mix" },
            async _ =>
            {
                try
                {
                    // null and default are passed as the call's two arguments. The tuple's first
                    // item is the list of what was done.
                    var (done, before, after) = await s.ApplyAutoMixCleanCardsAsync(null, default);
                    // Only the number of accepted suggestions is reported, not their ids.
                    return new JsonObject { ["accepted"] = done.Count, ["scoreBefore"] = before, ["scoreAfter"] = after };
                }
                catch (OperationCanceledException)
                {
                    return new JsonObject { ["cancelled"] = true };
                }
            });
        // Compares two heard tracks. The answer is JSON null when CompareAutoMixTracks returns
        // null; otherwise Side shapes each of the pair's two items.
        r.Register(new CommandInfo(
            "automix.compareTracks", "Compare Auto Mix Tracks",
            "Two heard tracks side by side: loudness, peak, crest, range, width and six bands.",
            [Param("a", CommandParamType.Integer, "A track.", required: true), Param("b", CommandParamType.Integer, "Another.", required: true)],
            "{ a, b } or null", false) { Category = "Mix" },
            a => s.CompareAutoMixTracks(a.Id("a"), a.Id("b")) is { } pair
                ? new JsonObject { ["a"] = Side(pair.Item1), ["b"] = Side(pair.Item2) } : null);
        // Analyses only the busiest part of the song and reports that part's beats with the score.
        r.RegisterAsync(new CommandInfo(
            "automix.analyzeQuick", "Quick Auto Mix Analysis",
            "Analyze only the part of the song where the most tracks play (up to 32 beats): several times faster; the cards say they come from that part.",
            [], "{ score, cards, from, to } or { cancelled: true }", false) { AllowInScripts = false, Category = "Mix" },
            async _ =>
            {
                // Both the range lookup and the analysis sit in the try.
                try
                {
                    // The range is taken from the session before the analysis starts and is
                    // reported as it stood then.
                    var (from, to) = s.AutoMixQuickRange();
                    // The quick analysis is awaited; its score and its count of findings make up
                    // the answer.
                    var mix = await s.AnalyzeAutoMixQuickAsync();
                    // cards is a count of mix.Findings, not a list of ids.
                    return new JsonObject { ["score"] = mix.Score, ["cards"] = mix.Findings.Count, ["from"] = from, ["to"] = to };
                }
                catch (OperationCanceledException)
                {
                    return new JsonObject { ["cancelled"] = true };
                }
            });
        // Lists what changed between two log lines. When to is omitted, null is passed in its
        // place.
        r.Register(new CommandInfo(
            "automix.logChanges", "Auto Mix Log Changes",
            "What changed between the project before one log line and before a later one (or now): faders, pans, mutes, outputs, sends, devices (added, removed, bypassed, parameters, sidechain), the Master, tracks added or removed. Only for steps still in the Undo history; 300 lines at most.",
            [Param("from", CommandParamType.Integer, "The earlier log line, 0 — the oldest.", required: true),
             Param("to", CommandParamType.Integer, "A later log line; omit for now.", false)],
            "{ changes: [{ track, what, from, to }] }", false) { Category = "Mix" },
            a => new JsonObject
            {
                ["changes"] = new JsonArray([.. s.AutoMixLogChanges((int)a.Number("from"), a.Has("to") ? (int)a.Number("to") : null).Select(c => (JsonNode)new JsonObject
                {
                    // Each change is reported with its track, what changed, and the values before
                    // and after.
                    ["track"] = c.Track, ["what"] = c.What, ["from"] = c.From, ["to"] = c.To,
                })]),
            });
        // Lists the ids of the cards that AutoMixCardsLike returns for a card and an optional fix
        // id. A missing fix is passed as null.
        r.Register(new CommandInfo(
            "automix.cardsLike", "Auto Mix Cards Like",
            "The cards on the list of the same kind as this one (its id up to the first ':') that offer the same fix (default its first).",
            [Param("id", CommandParamType.String, "A card.", required: true),
             Param("fix", CommandParamType.String, "A fix id; default the card's first.", false)],
            "{ ids }", false) { Category = "Mix" },
            a => new JsonObject
            {
                ["ids"] = new JsonArray([.. s.AutoMixCardsLike(a.String("id"), a.Has("fix") ? a.String("fix") : null).Select(f => (JsonNode)f.Id)]),
            });
        // Accepts the same fix on every card like the given one and reports how many were
        // accepted.
        r.RegisterAsync(new CommandInfo(
            "automix.acceptLike", "Accept Auto Mix Cards Like This",
            "Accept the same fix on every card of this card's kind: one Undo step, one render after them all.",
            [Param("id", CommandParamType.String, "A card.", required: true),
             Param("fix", CommandParamType.String, "A fix id; default the card's first.", false)],
            "{ accepted } or { cancelled: true }", false) { AllowInScripts = false, Category = "Mix" },
            async a =>
            {
                try
                {
                    // A missing fix becomes null, as in automix.cardsLike, so both commands work
                    // from the same card and fix.
                    var done = await s.AcceptAutoMixLikeAsync(a.String("id"), a.Has("fix") ? a.String("fix") : null);
                    // Only the count of accepted cards is returned.
                    return new JsonObject { ["accepted"] = done.Count };
                }
                catch (OperationCanceledException)
                {
                    return new JsonObject { ["cancelled"] = true };
                }
            });
        // Hears the mix as it was before a log step, or stops doing so.
        r.Register(new CommandInfo(
            "automix.hearLog", "Hear Before Auto Mix Step",
            "Hear the mix as it was before a step of the log — faders, pans, sends, devices, automation and the Master then, the clips now — for playback only; the same line again, or none, plays the mix as it is. While the Undo history holds that state.",
            [Param("index", CommandParamType.Integer, "The log line, 0 — the oldest; omit to stop.", false)],
            "{ hearing }", false) { Category = "Mix" },
            a =>
            {
                // An omitted index becomes null, which asks the session to stop; a given index is
                // truncated to int.
                s.HearAutoMixLog(a.Has("index") ? (int)a.Number("index") : null);
                // hearing is read from the session after the call, so it reflects whether the
                // request took effect.
                return new JsonObject { ["hearing"] = s.HearingAutoMixLog };
            });
        // Writes or clears problem markers. The sign of markers tells which branch ran: a positive
        // or zero count after marking, and the negated return of ClearAutoMixProblemMarkers after
        // clearing, so clearing 5 answers -5. Boolean("clear") is read only when clear is present,
        // because of the short-circuit on Has.
        r.Register(new CommandInfo(
            "automix.markProblems", "Auto Mix Problem Markers",
            "A marker at each shown card's worst spot (as Hear the Problem finds it), named \"Auto Mix: \" and the card's title, the most severe first (32 at most); the ones written before go; not taken for the song's parts. clear — only take them away. One Undo step.",
            [Param("clear", CommandParamType.Boolean, "Only take the markers away.", false)],
            "{ markers }", true) { Category = "Mix" },
            a => new JsonObject
            {
                ["markers"] = !a.Has("clear") || !a.Boolean("clear") ? s.MarkAutoMixProblems() : -s.ClearAutoMixProblemMarkers(),
            });
        // Hears a card's problem where it is worst, or stops hearing it.
        r.Register(new CommandInfo(
            "automix.hearProblem", "Hear Auto Mix Problem",
            "Hear a card's problem where it is worst: the loop on the 4 bars where its tracks sound loudest in its band, the playhead there, its tracks alone (playback only). The same card again, or none, puts the loop back and everything heard.",
            [Param("id", CommandParamType.String, "The card; omit to stop.", false)],
            "{ hearing, from, to }", false) { Category = "Mix" },
            a =>
            {
                // An omitted id becomes null, which stops the hearing.
                var id = a.Has("id") ? a.String("id") : null;
                // The spot is looked up before HearAutoMixProblem runs, and no lookup is made when
                // stopping.
                var spot = id is null ? null : s.AutoMixProblemSpot(id);
                // HearAutoMixProblem returns whether the card is now being heard; that decides
                // which fields carry values.
                var hearing = s.HearAutoMixProblem(id);
                // from and to are filled only when hearing is true and a spot was found. Otherwise
                // all three fields are JSON null.
                return new JsonObject
                {
                    ["hearing"] = hearing ? id : null,
                    ["from"] = hearing && spot is { } p ? p.Item1 : null,
                    ["to"] = hearing && spot is { } q ? q.Item2 : null,
                };
            });
        // Sets how a listen across the parts is made, then reports the settings and the plan that
        // follows from them.
        r.Register(new CommandInfo(
            "automix.partsOptions", "Auto Mix Parts Options",
            "How a listen across the parts hears the song: bars of each part (4, 8 or 16) and which sections (their indexes; all — every one). For this sitting.",
            [Param("bars", CommandParamType.Number, "4, 8 or 16.", false),
             Param("sections", CommandParamType.IntegerList, "Section indexes, 0 — the first.", false),
             Param("all", CommandParamType.Boolean, "Every section.", false)],
            "{ bars, sections, plan }", false) { Category = "Mix" },
            a =>
            {
                // bars is passed as a nullable number. sections is passed only when present, and
                // all is true only when present and true. A missing value is handed on as null or
                // false, not as a change to an empty list.
                s.SetAutoMixPartsOptions(a.OptionalNumber("bars"),
                    a.Has("sections") ? a.IntegerList("sections")?.Select(i => i).ToList() : null,
                    a.Has("all") && a.Boolean("all"));
                // The answer reads everything back from the session after the change. Sections are
                // sorted with Order() and are null when the session holds no set.
                return new JsonObject
                {
                    ["bars"] = s.AutoMixPartBars,
                    ["sections"] = s.AutoMixPartSections is { } set
                        ? new JsonArray([.. set.Order().Select(i => (JsonNode)i)]) : null,
                    ["plan"] = new JsonArray([.. s.AutoMixPartsPlan().Select(p => (JsonNode)new JsonObject { ["from"] = p.Item1, ["to"] = p.Item2 })]),
                };
            });
        // Lists each part from the last listen across the parts.
        r.Register(new CommandInfo(
            "automix.partsTable", "Auto Mix Parts Table",
            "After a listen across the parts: each part's level, how far under the loudest, and its share of lows, mids and highs.",
            [], "{ parts: [{ from, to, name, levelDb, fromLoudestDb, lows, mids, highs }] }", false) { Category = "Mix" },
            _ => new JsonObject
            {
                ["parts"] = new JsonArray([.. s.AutoMixPartsTable().Select(p => (JsonNode)new JsonObject
                {
                    // JSON has no literal for NaN or infinity, so non-finite levels are sent as
                    // null. A part that was silent therefore shows null rather than a number.
                    ["from"] = p.Start, ["to"] = p.End, ["name"] = p.Name,
                    ["levelDb"] = double.IsFinite(p.LevelDb) ? p.LevelDb : null,
                    ["fromLoudestDb"] = double.IsFinite(p.FromLoudestDb) ? p.FromLoudestDb : null,
                    ["lows"] = p.Lows, ["mids"] = p.Mids, ["highs"] = p.Highs,
                })]),
            });
        // Adds a note of the user's own to the log and reports the new length of the log.
        r.Register(new CommandInfo(
            "automix.logNote", "Auto Mix Log Note",
            "Add a note of your own to the Auto Mix log (up to 200 characters), with the score now; kept with the project.",
            [Param("text", CommandParamType.String, "The note.", required: true)],
            "{ entries }", false) { Category = "Mix" },
            a =>
            {
                // The 200-character limit is not checked here; the text is passed to the session
                // as given.
                s.AddAutoMixLogNote(a.String("text"));
                // entries is the log's count after the note is added.
                return new JsonObject { ["entries"] = s.AutoMixLog.Count };
            });
        // Analyses a slice of each section and reports the score, the count of cards and the parts
        // heard.
        r.RegisterAsync(new CommandInfo(
            "automix.analyzeParts", "Auto Mix Analysis Across Parts",
            "Analyze 8 bars of each section (8 parts at most), each rendered on its own and spliced: every part of the song heard, several times faster than the whole on a long song.",
            [], "{ score, cards, parts } or { cancelled: true }", false) { AllowInScripts = false, Category = "Mix" },
            async _ =>
            {
                try
                {
                    // The analysis is awaited first, so the parts read below belong to this run.
                    var mix = await s.AnalyzeAutoMixPartsAsync();
                    // The parts come from s.AutoMixParts when the session has them. Otherwise they
                    // are the analysis's single listening range, and if that is null too, an empty
                    // list. Example: no parts and a range of (32, 64) gives one part from 32 to
                    // 64.
                    var parts = s.AutoMixParts ?? (mix.Listening.Range is { } range ? new[] { range } : []);
                    return new JsonObject
                    {
                        ["score"] = mix.Score,
                        ["cards"] = mix.Findings.Count,
                        ["parts"] = new JsonArray([.. parts.Select(p => (JsonNode)new JsonObject { ["from"] = p.Item1, ["to"] = p.Item2 })]),
                    };
                }
                catch (OperationCanceledException)
                {
                    return new JsonObject { ["cancelled"] = true };
                }
            });
        // Lists the cards that matter at a beat, together with the part that beat falls in.
        r.Register(new CommandInfo(
            "automix.cardsHere", "Auto Mix Cards Here",
            "The shown cards that matter at a beat (default the playhead): those about tracks that play in its section (else 8 beats either side), and those about the whole mix.",
            [Param("beat", CommandParamType.Number, "Beat; default the playhead.", false)],
            "{ part, from, to, cards }", false) { Category = "Mix" },
            a =>
            {
                // An omitted beat falls back to the transport's current beat.
                var beat = a.OptionalNumber("beat") ?? s.GetTransportState().Beat;
                // The part's name and bounds and the cards are looked up separately, both from the
                // same beat.
                var (part, from, to) = s.AutoMixPartAt(beat);
                return new JsonObject
                {
                    ["part"] = part,
                    ["from"] = from,
                    ["to"] = to,
                    ["cards"] = new JsonArray([.. s.AutoMixCardsHere(beat).Select(f => (JsonNode)f.Id)]),
                };
            });
        // Restores the whole project to before a log step and reports the log's length afterwards.
        r.Register(new CommandInfo(
            "automix.backToLog", "Back to Before Auto Mix Step",
            "Put the whole project back as it was before a step of the Auto Mix log (everything since goes with it), while the Undo history still holds it. One Undo step.",
            [Param("index", CommandParamType.Integer, "The log line, 0 — the oldest.", required: true)],
            "{ entries }", true),
            a =>
            {
                // The index is truncated to int; whether that state can still be reached is for
                // the session to decide.
                s.GoBackToAutoMixLog((int)a.Number("index"));
                return new JsonObject { ["entries"] = s.AutoMixLog.Count };
            });
        // Suggests names by role for the tracks the session lists. Each suggestion shows the track
        // id, its name now and the suggested name.
        r.Register(new CommandInfo(
            "automix.roleNames", "Auto Mix Names from Roles",
            "Tracks still called by a default name and the name their role gives them.",
            [], "{ names: [{ trackId, from, to }] }", false) { Category = "Mix" },
            _ => new JsonObject
            {
                ["names"] = new JsonArray([.. s.AutoMixRoleNames().Select(n => (JsonNode)new JsonObject
                {
                    // Name is the current name, sent under from, and Suggestion the new one, sent
                    // under to.
                    ["trackId"] = n.TrackId, ["from"] = n.Name, ["to"] = n.Suggestion,
                })]),
            });
        // Renames tracks after their roles. The IntegerList values are cast to ulong without
        // checks, so in C#'s default unchecked context -1 becomes 18446744073709551615. Omitting
        // trackIds passes null.
        r.Register(new CommandInfo(
            "automix.applyRoleNames", "Name Tracks by Role",
            "Rename the tracks given (default all of the plan) after their roles. One Undo step.",
            [Param("trackIds", CommandParamType.IntegerList, "The tracks; default — all.", false)],
            "{ renamed }", true) { Category = "Mix" },
            a => new JsonObject
            {
                ["renamed"] = s.ApplyAutoMixRoleNames(a.Has("trackIds") ? a.IntegerList("trackIds")?.Select(i => (ulong)i).ToList() : null),
            });
        // Sets or clears the project's score goal.
        r.Register(new CommandInfo(
            "automix.goal", "Auto Mix Score Goal",
            "The score this project aims for (1…100; omit to clear); Fix to Score takes it by default. One Undo step.",
            [Param("score", CommandParamType.Integer, "1…100; omit to clear.", false)],
            "{ goal }", true) { Category = "Mix" },
            a =>
            {
                // An omitted score becomes null, which clears the goal; a given one is truncated,
                // so 72.9 becomes 72. The 1…100 range is not checked here.
                s.SetAutoMixGoal(a.OptionalNumber("score") is { } v ? (int)v : null);
                // goal is read back from s.Project.MixGoal, so it reflects what the session
                // stored.
                return new JsonObject { ["goal"] = s.Project.MixGoal };
            });
        // Groups the points the shown cards take off the score by role, with each group's id,
        // label, points and cards.
        r.Register(new CommandInfo(
            "automix.scoreByRole", "Auto Mix Points by Role",
            "The points the shown cards take off the score, by the roles of the tracks they name (vocals, drums, bass, music, other tracks, the whole mix), biggest first.",
            [], "{ groups: [{ group, label, points, cards }] }", false) { Category = "Mix" },
            _ => new JsonObject
            {
                ["groups"] = new JsonArray([.. s.AutoMixScoreByRole().Select(g => (JsonNode)new JsonObject
                {
                    // The fields are copied as the session returns them; this handler does no
                    // ordering of its own.
                    ["group"] = g.Group, ["label"] = g.Label, ["points"] = g.Points, ["cards"] = g.Cards,
                })]),
            });
        // Returns the log as an array of entries, the same log as text, and a parallel back array
        // of flags.
        r.Register(new CommandInfo(
            "automix.log", "Auto Mix Log",
            "What Auto Mix did to this project, oldest first, with the score before and after; kept with the project.",
            [], "{ entries, back, text }", false) { Category = "Mix" },
            _ => new JsonObject
            {
                ["entries"] = new JsonArray([.. s.AutoMixLog.Select(l => (JsonNode)l)]),
                ["text"] = s.AutoMixLogText(),
                ["back"] = new JsonArray([.. s.AutoMixLog.Select((_, i) => (JsonNode)s.CanGoBackToAutoMixLog(i))]),
            });
        // Empties the log and reports zero entries.
        r.Register(new CommandInfo(
            "automix.clearLog", "Clear Auto Mix Log",
            "Empty this project's Auto Mix log (not an Undo step).",
            [], "{ entries }", false) { Category = "Mix" },
            _ =>
            {
                // The log is cleared through the session, not on Project directly.
                s.ClearAutoMixLog();
                // entries is a literal 0 rather than a read of the log's count after clearing.
                return new JsonObject { ["entries"] = 0 };
            });
        // Compares a track with and without its devices at matched loudness and reports the
        // matching gain.
        r.RegisterAsync(new CommandInfo(
            "automix.bypassTrackMatched", "Hear Track Without Devices, Matched",
            "Render the track alone with its devices and without, then hear it without them at the same loudness (no Undo step, nothing kept).",
            [TrackIdParam], "{ bypassed, matchDb } or { cancelled: true }", false) { AllowInScripts = false, Category = "Mix" },
            async a =>
            {
                try
                {
                    // The track id is read twice, once for the answer and once for the call. The
                    // answer's bypassed is the requested id, not a value read back.
                    return new JsonObject { ["bypassed"] = a.Id("trackId"), ["matchDb"] = await s.BypassTrackDevicesMatchedAsync(a.Id("trackId")) };
                }
                catch (OperationCanceledException)
                {
                    return new JsonObject { ["cancelled"] = true };
                }
            });
        // Hears a render-queue job's version, or the mix again when no job is named.
        r.Register(new CommandInfo(
            "automix.hearVersion", "Hear Render Version",
            "Hear a render-queue job's version (its mutes and gains) live instead of the mix; no job — the mix again. No Undo step, nothing exported.",
            [Param("job", CommandParamType.String, "The job's name; omit for the mix.", false)],
            "{ hearing }", false) { Category = "Mix" },
            a =>
            {
                // An omitted job becomes null, which returns to the mix.
                s.HearRenderVersion(a.Has("job") ? a.String("job") : null);
                // hearing is read back from the session after the switch.
                return new JsonObject { ["hearing"] = s.HearingRenderVersion };
            });
        // Sets the severity below which cards are folded away.
        r.Register(new CommandInfo(
            "automix.showFrom", "Auto Mix Card Threshold",
            "Fold away the cards under a severity in the window (0…1; 0 — show all). Kept with the project; one Undo step.",
            [Param("severity", CommandParamType.Number, "0…1.", required: true)],
            "{ severity }", true) { Category = "Mix" },
            a =>
            {
                // The severity is passed unchecked; the 0…1 range is left to the session.
                s.SetAutoMixShowFrom(a.Number("severity"));
                // The stored value is read back from s.Project.MixShowFrom, not echoed.
                return new JsonObject { ["severity"] = s.Project.MixShowFrom };
            });
        // Lists each suggestion's share of the score change since the analysis before, as its id,
        // title, points and kind of move.
        r.Register(new CommandInfo(
            "automix.scoreChange", "Auto Mix Score Change",
            "Each suggestion's share of the score's change since the analysis before: fixed, better, worse or new.",
            [], "{ moves: [{ id, title, points, what }] }", false) { Category = "Mix" },
            _ => new JsonObject
            {
                ["moves"] = new JsonArray([.. s.AutoMixScoreChange().Select(m =>
                    (JsonNode)new JsonObject { ["id"] = m.Id, ["title"] = m.Title, ["points"] = m.Points, ["what"] = m.What })]),
            });
        // Renders and measures each enabled render-queue job and reports every job's loudness,
        // peak, length and ceiling.
        r.RegisterAsync(new CommandInfo(
            "automix.checkDeliverables", "Check Auto Mix Deliverables",
            "Render every enabled render-queue job's Master into a temporary folder and measure it: loudness, true peak, length against its ceiling. Nothing is kept.",
            [], "{ jobs: [{ job, lufs, truePeak, seconds, ceiling, over }] } or { cancelled: true }", false) { AllowInScripts = false, Category = "Mix" },
            async _ =>
            {
                try
                {
                    // The whole check is awaited before any job is shaped.
                    var checks = await s.CheckDeliverablesAsync();
                    return new JsonObject
                    {
                        ["jobs"] = new JsonArray([.. checks.Select(j => (JsonNode)new JsonObject
                        {
                            // Loudness is rounded to 0.1 and true peak to 0.01, and either is sent
                            // as null when not finite. For example, -14.237 LUFS is reported as
                            // -14.2, and a silent render's negative infinity as null. seconds is
                            // rounded but never set to null.
                            ["job"] = j.Job,
                            ["lufs"] = double.IsFinite(j.Lufs) ? Math.Round(j.Lufs, 1) : null,
                            ["truePeak"] = double.IsFinite(j.TruePeakDb) ? Math.Round(j.TruePeakDb, 2) : null,
                            ["seconds"] = Math.Round(j.Seconds, 1),
                            ["ceiling"] = j.CeilingDb,
                            ["over"] = j.OverCeiling,
                        })]),
                    };
                }
                catch (OperationCanceledException)
                {
                    return new JsonObject { ["cancelled"] = true };
                }
            });
        // Bypasses a track's devices for listening, or none.
        r.Register(new CommandInfo(
            "automix.bypassTrack", "Hear Track Without Devices",
            "Bypass every device of a track for listening (not its Mix Space), or none again (omit trackId); no Undo step, nothing saved.",
            [Param("trackId", CommandParamType.Integer, "The track; omit for none.", false)],
            "{ bypassed }", false) { Category = "Mix" },
            a =>
            {
                // An omitted trackId becomes null, which puts every device back.
                s.BypassTrackDevices(a.Has("trackId") ? a.Id("trackId") : null);
                // bypassed reports the session's bypassed track after the call, or null when there
                // is none.
                return new JsonObject { ["bypassed"] = s.AutoMixBypassedTrack is { } id ? id : null };
            });
        // Returns the to-do list as a single Markdown string from the session.
        r.Register(new CommandInfo(
            "automix.todo", "Auto Mix To-Do",
            "The open suggestions as a Markdown checklist, the most serious first, with their first fixes and notes.",
            [], "{ text }", false) { Category = "Mix" },
            _ => new JsonObject { ["text"] = s.AutoMixTodoText() });
        // Hears the plan without renders, or the mix again.
        r.Register(new CommandInfo(
            "automix.previewPlan", "Hear Auto Mix Plan",
            "Hear the plan's faders and places as they would be, without renders, the Master at the mix's loudness (on), or the mix again (off); no Undo step.",
            [Param("on", CommandParamType.Boolean, "Hear the plan (true) or the mix (false).", required: true)],
            "{ previewing, matchDb }", false) { Category = "Mix" },
            a =>
            {
                // on is required and passed straight through.
                s.PreviewAutoMixPlan(a.Boolean("on"));
                // Both the preview flag and the matching gain are read back after the switch.
                return new JsonObject { ["previewing"] = s.PreviewingAutoMixPlan, ["matchDb"] = s.AutoMixPlanMatchDb };
            });
        // Sets which parts of a track Auto Mix leaves alone.
        r.Register(new CommandInfo(
            "automix.lockParts", "Lock Parts for Auto Mix",
            "Which parts of a track Auto Mix leaves alone: fader, devices and/or place (an empty list — none). Kept with the project; one Undo step.",
            [TrackIdParam,
             Param("parts", CommandParamType.Json, "[\"fader\", \"devices\", \"place\"].", required: true)],
            "{ parts }", true) { Category = "Mix" },
            a =>
            {
                // Folds the array of names into one MixLockPart value with a bitwise OR, starting
                // from None. An empty array gives None, and repeated names change nothing because
                // OR ignores duplicates. ["fader", "place"] gives Fader | Place. A name other than
                // the three, a null element, or a non-array value throws ArgumentException before
                // anything is stored.
                var parts = a.Json("parts") is JsonArray arr
                    ? arr.Select(n => n?.GetValue<string>()).Aggregate(DawSession.MixLockPart.None, (acc, p) => acc | p switch
                    {
                        "fader" => DawSession.MixLockPart.Fader,
                        "devices" => DawSession.MixLockPart.Devices,
                        "place" => DawSession.MixLockPart.Place,
                        _ => throw new ArgumentException($"Unknown part '{p}': fader, devices or place."),
                    }) : throw new ArgumentException("'parts' is a list.");
                // The lock is set for the track id read from the call.
                s.SetAutoMixLockedParts(a.Id("trackId"), parts);
                // The answer reads the locks back from the session and reports the enum's ToString
                // in lower case.
                return new JsonObject { ["parts"] = s.AutoMixLockedParts(a.Id("trackId")).ToString().ToLowerInvariant() };
            });
        // Moves one group's targets by a number of decibels.
        r.Register(new CommandInfo(
            "automix.tilt", "Auto Mix Balance",
            "Move a group's targets in the template: vocals, drums, bass or music, −3…3 dB; the plan and the suggestions follow. Kept with the project; one Undo step.",
            [Param("group", CommandParamType.String, "vocals, drums, bass or music.", required: true),
             Param("db", CommandParamType.Number, "−3…3.", required: true)],
            "{ group, db }", true) { Category = "Mix" },
            a =>
            {
                // The group and the dB are passed as given, so the −3…3 range is not checked here.
                s.SetAutoMixTilt(a.String("group"), a.Number("db"));
                // db is read back through s.AutoMixTilt rather than echoed, so it shows the value
                // the session holds for the group.
                return new JsonObject { ["group"] = a.String("group"), ["db"] = s.AutoMixTilt(a.String("group")) };
            });
        // Lists the learned kinds, each as its enum name in lower case.
        r.Register(new CommandInfo(
            "automix.learned", "Auto Mix Learned Kinds",
            "The kinds of suggestion you usually dismiss (shown at half their severity).",
            [], "{ kinds }", false) { Category = "Mix" },
            _ => new JsonObject { ["kinds"] = new JsonArray([.. s.AutoMixLearnedKinds.Select(k => (JsonNode)k.ToString().ToLowerInvariant())]) });
        // Clears what has been learned from accepted and dismissed suggestions.
        r.Register(new CommandInfo(
            "automix.resetLearning", "Reset Auto Mix Learning",
            "Forget which kinds of suggestion you accept and dismiss.",
            [], "null", false) { AllowInScripts = false, Category = "Mix" },
            _ =>
            {
                // A single session call; the command returns null.
                s.ResetAutoMixLearning();
                return null;
            });
        // Hides a suggestion by id.
        r.Register(new CommandInfo(
            "automix.snooze", "Snooze Auto Mix Suggestion",
            "Hide a suggestion until it gets worse (its severity 0.1 over what it is now).",
            [Param("id", CommandParamType.String, "The suggestion's id.", required: true)],
            "null", false) { Category = "Mix" },
            a =>
            {
                // Returns null after the call, so no severity threshold is reported.
                s.SnoozeAutoMixFinding(a.String("id"));
                return null;
            });
        // Lists each section's name, start, end, score and worst card as the session returns them.
        r.Register(new CommandInfo(
            "automix.sectionScores", "Auto Mix Scores by Section",
            "Each part of the song scored from the suggestions that sound in it, with the worst of them.",
            [], "{ sections: [{ name, start, end, score, worst }] }", false) { Category = "Mix" },
            _ => new JsonObject
            {
                ["sections"] = new JsonArray([.. s.AutoMixSectionScores().Select(x => (JsonNode)new JsonObject
                {
                    ["name"] = x.Name, ["start"] = x.Start, ["end"] = x.End, ["score"] = x.Score, ["worst"] = x.Worst,
                })]),
            });
        // Lists a suggestion's severity in each kept analysis, oldest first.
        r.Register(new CommandInfo(
            "automix.cardHistory", "Auto Mix Card History",
            "A suggestion's severity in each analysis kept, oldest first (null — not on that list).",
            [Param("id", CommandParamType.String, "The suggestion's id.", required: true)],
            "{ history: [{ index, severity }] }", false) { Category = "Mix" },
            a => new JsonObject
            {
                ["history"] = new JsonArray([.. s.AutoMixCardHistory(a.String("id")).Select(h => (JsonNode)new JsonObject
                {
                    // Listening is sent under the key index; Severity may be null for an analysis
                    // in which the card was not listed.
                    ["index"] = h.Listening, ["severity"] = h.Severity,
                })]),
            });
        // Accepts the most serious safe suggestions, one after another, until the target score is
        // reached.
        r.RegisterAsync(new CommandInfo(
            "automix.autoFix", "Auto Mix Fix to Score",
            "Accept the most serious safe suggestion, analyze again, and go on until the score reaches the target (or nothing safe is left, or the steps run out); a step that lowered the score is undone.",
            [Param("target", CommandParamType.Integer, "1…100; default the project's goal.", false),
             Param("steps", CommandParamType.Integer, "At most this many steps (1…12, default 12).", false)],
            "{ steps: [{ card, title, before, after, kept }], score } or { cancelled: true }", false) { AllowInScripts = false, Category = "Mix" },
            async a =>
            {
                try
                {
                    // An explicit target is truncated to int. Otherwise the project's goal is
                    // used, and when there is none the call throws ArgumentException. That throw
                    // is inside the try, but only OperationCanceledException is caught, so it
                    // still surfaces as an error.
                    var target = a.OptionalNumber("target") is { } t ? (int)t : s.Project.MixGoal ?? throw new ArgumentException("Give a target, or set the project's goal.");
                    // steps defaults to 12 and is truncated to int; the 1…12 range is not enforced
                    // here.
                    var done = await s.AutoFixToScoreAsync(target, (int)(a.OptionalNumber("steps") ?? 12));
                    // Each step is reported with its card, title, scores before and after, and
                    // whether it was kept.
                    return new JsonObject
                    {
                        ["steps"] = new JsonArray([.. done.Select(x => (JsonNode)new JsonObject
                        {
                            // ScoreBefore and ScoreAfter are sent under before and after.
                            ["card"] = x.Card, ["title"] = x.Title, ["before"] = x.ScoreBefore, ["after"] = x.ScoreAfter, ["kept"] = x.Kept,
                        })]),
                        ["score"] = s.AutoMix?.Score,
                    };
                }
                catch (OperationCanceledException)
                {
                    return new JsonObject { ["cancelled"] = true };
                }
            });
        // Estimates what a fader move would do. The answer is JSON null when AutoMixFaderWhatIf
        // returns null, and the −24…24 range is left to the session.
        r.Register(new CommandInfo(
            "automix.whatIf", "Auto Mix What If",
            "What moving a track's fader would do, from the analysis without a render: its level, the mix's loudness, and its distance from the plan's target before and after.",
            [TrackIdParam, Param("db", CommandParamType.Number, "The move, −24…24 dB.", required: true)],
            "{ levelNow, levelThen, target, mixNow, mixThen, offNow, offThen } or null", false) { Category = "Mix" },
            a => s.AutoMixFaderWhatIf(a.Id("trackId"), a.Number("db")) is { } w
                ? new JsonObject
                {
                    ["levelNow"] = w.LevelNow, ["levelThen"] = w.LevelThen, ["target"] = w.Target,
                    ["mixNow"] = w.MixNow, ["mixThen"] = w.MixThen, ["offNow"] = w.OffNow, ["offThen"] = w.OffThen,
                }
                : null);
        // Writes the analysis as JSON to a file.
        r.Register(new CommandInfo(
            "automix.exportJson", "Export Auto Mix Analysis",
            "Write the analysis as JSON: the mix, every heard track (role, level, fader, bands, width, target), the suggestions and the score.",
            [Param("path", CommandParamType.String, "The .json file.", required: true)],
            "{ path }", false) { AllowInScripts = false, Category = "Mix" },
            a =>
            {
                // The path is passed as given, with no extension added.
                s.ExportAutoMixJson(a.String("path"));
                // The answer echoes the given path, unlike automix.exportReport, which may add an
                // extension.
                return new JsonObject { ["path"] = a.String("path") };
            });
        // Lists a track's level per beat, sending each point's Lufs value under the key db.
        r.Register(new CommandInfo(
            "automix.loudnessCurve", "Auto Mix Track Loudness",
            "A track's level each beat as the last analysis heard it (silent beats left out).",
            [TrackIdParam], "{ points: [{ beat, db }] }", false) { Category = "Mix" },
            a => new JsonObject
            {
                ["points"] = new JsonArray([.. s.AutoMixLoudnessOverSong(a.Id("trackId")).Select(p => (JsonNode)new JsonObject { ["beat"] = p.Beat, ["db"] = p.Lufs })]),
            });
        // Runs the pre-flight checks and reports each one with the card that fixes it.
        r.Register(new CommandInfo(
            "automix.preflight", "Auto Mix Pre-flight",
            "What to look at before export: analyzed as it is, true peak under −1 dBTP, mono, mutes and solos, the export tail, serious suggestions, the limiter last; each with the card that fixes it.",
            [], "{ ready, checks: [{ id, title, ok, detail, card }] }", false) { Category = "Mix" },
            _ =>
            {
                // The checks are taken once and then used both for ready and for the list.
                var checks = s.AutoMixPreflight();
                return new JsonObject
                {
                    ["ready"] = checks.All(c => c.Ok),
                    ["checks"] = new JsonArray([.. checks.Select(c => (JsonNode)new JsonObject
                    {
                        // card names the suggestion tied to the check and is copied as returned.
                        ["id"] = c.Id, ["title"] = c.Title, ["ok"] = c.Ok, ["detail"] = c.Detail, ["card"] = c.Card,
                    })]),
                };
            });
        // Sets how strongly a suggestion's fix goes in.
        r.Register(new CommandInfo(
            "automix.setStrength", "Set Auto Mix Fix Strength",
            "How strongly a suggestion's fix goes in when it is accepted or heard: 0.5…1.5 (its fader steps, gains, sends and parameter steps scaled). Kept until another project opens.",
            [Param("id", CommandParamType.String, "The suggestion's id.", required: true),
             Param("strength", CommandParamType.Number, "0.5…1.5; 1 — as offered.", required: true)],
            "{ strength }", false) { Category = "Mix" },
            a =>
            {
                // The 0.5…1.5 range is not checked here.
                s.SetAutoMixFixStrength(a.String("id"), a.Number("strength"));
                // strength is read back from the session for the same id, so it reports the value
                // the session kept.
                return new JsonObject { ["strength"] = s.AutoMixFixStrength(a.String("id")) };
            });
        // Lists the reference library, each entry with its path, name and whether the file exists.
        r.Register(new CommandInfo(
            "automix.references", "Auto Mix Reference Library",
            "The references loaded so far, the latest first, and whether each file is still there.",
            [], "{ references: [{ path, name, exists }] }", false) { AllowInScripts = false, Category = "Mix" },
            _ => new JsonObject
            {
                ["references"] = new JsonArray([.. s.AutoMixReferenceLibrary.Select(x => (JsonNode)new JsonObject
                {
                    // Exists is copied from the library entry; this handler does not touch the
                    // file system.
                    ["path"] = x.Path, ["name"] = x.Name, ["exists"] = x.Exists,
                })]),
            });
        // Loads a reference from the library by path.
        r.Register(new CommandInfo(
            "automix.useReference", "Use Auto Mix Reference",
            "Load a reference from the library into Auto Mix (the meter holding the reference, else a Loudness Meter added at the end of the Master). One Undo step.",
            [Param("path", CommandParamType.String, "The reference file.", required: true)],
            "{ path }", true) { AllowInScripts = false, Category = "Mix" },
            a =>
            {
                // The path is passed as given.
                s.UseAutoMixReference(a.String("path"));
                // The answer echoes the path argument, not a value read back.
                return new JsonObject { ["path"] = a.String("path") };
            });
        // Takes a reference off the library and reports how many remain.
        r.Register(new CommandInfo(
            "automix.forgetReference", "Forget Auto Mix Reference",
            "Take a reference off the library (the file stays).",
            [Param("path", CommandParamType.String, "The reference file.", required: true)],
            "{ references }", false) { AllowInScripts = false, Category = "Mix" },
            a =>
            {
                // The count is read after the removal.
                s.ForgetAutoMixReference(a.String("path"));
                return new JsonObject { ["references"] = s.AutoMixReferenceLibrary.Count };
            });
        // Colours tracks by role and answers with the value ColorTracksByRole returns.
        r.Register(new CommandInfo(
            "automix.colorByRole", "Colour Tracks by Role",
            "Colour every track that has a role (chosen or heard) in its role's colour, as Mix Space draws them by role. One Undo step.",
            [], "{ changed }", true) { Category = "Mix" },
            _ => new JsonObject { ["changed"] = s.ColorTracksByRole() });
        // Adds deliverable versions to the render queue. A versions value that is not an array
        // turns into null through the 'as' cast, the same as omitting it. A null element becomes
        // "", and the result is a list of job names.
        r.Register(new CommandInfo(
            "automix.deliverables", "Add Auto Mix Deliverables",
            "Add the usual versions of the mix to the render queue from the analysis's roles: main, instrumental (vocals muted), acappella (only vocals and returns), vocalup / vocaldown (vocals ±1 dB), tv (the lead vocal muted). One Undo step.",
            [Param("versions", CommandParamType.Json, "[\"main\", \"instrumental\", …]; default all.", false)],
            "{ jobs }", true) { Category = "Mix" },
            a => new JsonObject
            {
                ["jobs"] = new JsonArray([.. s.AddAutoMixDeliverables(a.Has("versions") ? (a.Json("versions") as JsonArray)?.Select(n => n?.GetValue<string>() ?? "").ToList() : null).Select(n => (JsonNode)n)]),
            });
        // Breaks the score down by kind of suggestion, and answers null when there is no analysis
        // or it is stale.
        r.Register(new CommandInfo(
            "automix.scoreBreakdown", "Auto Mix Score Breakdown",
            "Where the mix score comes from: the points each kind of suggestion takes from 100, the most first, and how many there are.",
            [], "{ score, kinds: [{ kind, points, cards }] } or null", false) { Category = "Mix" },
            _ => s.AutoMix is not { Stale: false } mix ? null : new JsonObject
            {
                ["score"] = mix.Score,
                ["kinds"] = new JsonArray([.. DawSession.AutoMixScoreBreakdown(mix.Findings).Select(k => (JsonNode)new JsonObject
                {
                    // Each kind's enum name is lowercased, and the count is sent under cards.
                    ["kind"] = k.Kind.ToString().ToLowerInvariant(), ["points"] = k.Points, ["cards"] = k.Count,
                })]),
            });
        // Restores the mix as it was before Auto Mix first changed the project.
        r.Register(new CommandInfo(
            "automix.revert", "Revert to Before Auto Mix",
            "Go back to the mix as it was before Auto Mix first changed the project: every track there was then takes back its fader, pan, sends, devices, automation and output, the Master too; returns and groups Auto Mix made go; clips stay. One Undo step.",
            [], "{ reverted }", true) { Category = "Mix" },
            _ =>
            {
                // The revert runs synchronously.
                s.RevertToBeforeAutoMix();
                // reverted is always true once the call returns; a failure would surface as an
                // exception rather than as false.
                return new JsonObject { ["reverted"] = true };
            });
        // Accepts every suggestion of one kind, parsed from the enum's names.
        r.RegisterAsync(new CommandInfo(
            "automix.acceptKind", "Accept Auto Mix Suggestions by Kind",
            "Analyze if needed, then accept every suggestion of one kind (tone, edit, return, image, …) with its first fix, one step, one render after them.",
            [Param("kind", CommandParamType.String, "headroom, lowend, conflict, balance, depth, lowcut, widelows, space, section, tone, return, image, sibilance, bus or edit.", required: true)],
            "{ accepted } or { cancelled: true }", false) { AllowInScripts = false, Category = "Mix" },
            async a =>
            {
                // Enum.TryParse ignores case, so "LowEnd" and "lowend" both match. It also accepts
                // numeric strings such as "3", which map to the member with that value. Anything
                // else throws before the try.
                if (!Enum.TryParse<AutoMixFindingKind>(a.String("kind"), ignoreCase: true, out var kind))
                    throw new ArgumentException($"Unknown kind '{a.String("kind")}'.");
                try
                {
                    // Only the number of accepted suggestions is returned.
                    return new JsonObject { ["accepted"] = (await s.AcceptAutoMixKindAsync(kind)).Count };
                }
                catch (OperationCanceledException)
                {
                    return new JsonObject { ["cancelled"] = true };
                }
            });
        // Writes automation that glides between two snapshots.
        r.Register(new CommandInfo(
            "automix.glideSnapshots", "Glide Between Mix Snapshots",
            "Glide from one snapshot's faders, pans and sends to another's between two beats, eased in and out, as automation of the tracks they differ on. One Undo step.",
            [Param("from", CommandParamType.String, "The snapshot at the start.", required: true),
             Param("to", CommandParamType.String, "The snapshot at the end.", required: true),
             Param("start", CommandParamType.Number, "First beat.", required: true),
             Param("end", CommandParamType.Number, "Last beat.", required: true)],
            "{ lanes }", true) { Category = "Mix" },
            a =>
            {
                // The object is built first and its lanes property set from the session's return.
                var result = new JsonObject();
                // The four values are passed as given; start and end are not checked against each
                // other here.
                result["lanes"] = s.GlideMixSnapshots(a.String("from"), a.String("to"), a.Number("start"), a.Number("end"));
                return result;
            });
        // Shapes what the session knows of a track, or JSON null when there is nothing. Loudness
        // and fader are rounded to 0.1, band shares to 0.0001 and correlation to 0.01. The role is
        // sent as its id through AutoMixRoles.Id, and place is null when the track has none.
        r.Register(new CommandInfo(
            "automix.trackStory", "Auto Mix Track Story",
            "What Auto Mix knows of a track: its role and why, loudness, fader, six bands, width, place, the suggestions naming it and the fixes accepted on it.",
            [TrackIdParam], "{ name, role, roleByUser, why, lufs, faderDb, bands, correlation, place, locked, cards, accepted } or null", false) { Category = "Mix" },
            a => s.AutoMixTrackStoryOf(a.Id("trackId")) is { } story ? new JsonObject
            {
                ["name"] = story.Name,
                ["role"] = AutoMixRoles.Id(story.Role),
                ["roleByUser"] = story.RoleByUser,
                ["why"] = story.RoleWhy,
                ["lufs"] = Math.Round(story.LevelLufs, 1),
                ["faderDb"] = Math.Round(story.FaderDb, 1),
                ["bands"] = new JsonArray([.. story.BandShares.Select(v => (JsonNode)Math.Round(v, 4))]),
                ["correlation"] = Math.Round(story.Correlation, 2),
                ["place"] = story.Place is { } p ? new JsonObject { ["azimuth"] = p.Azimuth, ["distance"] = p.Distance, ["height"] = p.Height, ["width"] = p.Width } : null,
                ["locked"] = story.Locked,
                ["cards"] = new JsonArray([.. story.Cards.Select(c => (JsonNode)new JsonObject { ["id"] = c.Id, ["title"] = c.Title })]),
                ["accepted"] = new JsonArray([.. story.Accepted.Select(x => (JsonNode)new JsonObject { ["id"] = x.FindingId, ["fix"] = x.FixLabel })]),
            } : null);
        // Writes or removes a note on a suggestion.
        r.Register(new CommandInfo(
            "automix.setNote", "Note on Auto Mix Suggestion",
            "Write a note on a suggestion (by its id), kept with the project and shown on its card and in the report; no text — the note goes. One Undo step.",
            [Param("id", CommandParamType.String, "The suggestion's id.", required: true), Param("note", CommandParamType.String, "Up to 500 characters; omit to remove.", false)],
            "{ note }", true) { Category = "Mix" },
            a =>
            {
                // An omitted note becomes null, which removes it. The 500-character limit is not
                // checked here.
                s.SetAutoMixNote(a.String("id"), a.Has("note") ? a.String("note") : null);
                // The note is read back for the same id after the change.
                return new JsonObject { ["note"] = s.AutoMixNote(a.String("id")) };
            });
        // Renders stems by role into a folder and answers with the file names.
        r.RegisterAsync(new CommandInfo(
            "automix.exportStems", "Export Auto Mix Stems",
            "Render the mix as stems by role — Drums, Bass, Music, Vocals, FX and the Returns — into a folder (32-bit float WAVs, each starting at the same frame).",
            [Param("folder", CommandParamType.String, "Where to write them.", required: true)],
            "{ files }", false) { AllowInScripts = false, Category = "Mix" },
            async a =>
            {
                try
                {
                    // The returned file names are copied into the files array.
                    return new JsonObject { ["files"] = new JsonArray([.. (await s.ExportAutoMixStemsAsync(a.String("folder"))).Select(f => (JsonNode)f)]) };
                }
                catch (OperationCanceledException)
                {
                    return new JsonObject { ["cancelled"] = true };
                }
            });
        // Saves the mix under a name and answers with every snapshot name.
        r.Register(new CommandInfo(
            "automix.saveSnapshot", "Save Mix Snapshot",
            "Keep the whole mix as it is now under a name — faders, pans, sends, devices, automation, mutes and solos of every track and the Master, not the clips — to compare with others (kept until another project opens). The project does not change.",
            [Param("name", CommandParamType.String, "1–40 characters; the same name replaces it.", required: true)],
            "{ snapshots }", false) { Category = "Mix" },
            a =>
            {
                // The 1–40 character rule is not checked here, and an existing name goes to the
                // same call.
                s.SaveMixSnapshot(a.String("name"));
                // The list of snapshot names is read after saving.
                return new JsonObject { ["snapshots"] = new JsonArray([.. s.MixSnapshots.Select(n => (JsonNode)n)]) };
            });
        // Puts a snapshot back, optionally only for some tracks. Omitting trackIds passes null;
        // the ids are cast to ulong unchecked, as in automix.applyRoleNames.
        r.Register(new CommandInfo(
            "automix.recallSnapshot", "Recall Mix Snapshot",
            "Put a mix snapshot back: every track it knows takes its fader, pan, sends, devices, automation, mute and solo, the Master its own; clips and tracks made since stay. With trackIds only those tracks (the Master by its id). One Undo step.",
            [Param("name", CommandParamType.String, "The snapshot.", required: true),
             Param("trackIds", CommandParamType.IntegerList, "Only these tracks; default — all and the Master.", false)],
            "{ recalled }", true) { Category = "Mix" },
            a =>
            {
                // The name and the optional track list reach one call.
                s.RecallMixSnapshot(a.String("name"), a.Has("trackIds") ? a.IntegerList("trackIds")?.Select(i => (ulong)i).ToList() : null);
                return new JsonObject { ["recalled"] = a.String("name") };
            });
        // Hears a snapshot instead of the mix, or the mix again.
        r.Register(new CommandInfo(
            "automix.hearSnapshot", "Hear Mix Snapshot",
            "Hear a snapshot instead of the mix, at the loudness of the mix now when Auto Mix heard both (no Undo step, the project does not change); no name — the mix again.",
            [Param("name", CommandParamType.String, "The snapshot; omit for the mix.", false)],
            "{ hearing, matchDb }", false) { Category = "Mix" },
            a =>
            {
                // An omitted name becomes null, which returns to the mix.
                var name = a.Has("name") ? a.String("name") : null;
                // The switch happens before anything is read for the answer.
                s.HearMixSnapshot(name);
                // matchDb is asked for only when a name was given; otherwise it is JSON null.
                return new JsonObject { ["hearing"] = s.HearingMixSnapshot, ["matchDb"] = name is { } n ? s.HearSnapshotMatchDb(n) : null };
            });
        // Lists the differences between two snapshots, or between a snapshot and the mix now when
        // b is omitted, which passes null.
        r.Register(new CommandInfo(
            "automix.compareSnapshots", "Compare Mix Snapshots",
            "What differs between two snapshots, or a snapshot and the mix now: each track's fader, pan, sends, devices, device settings, automation, mute and solo, and the Master's.",
            [Param("a", CommandParamType.String, "A snapshot.", required: true), Param("b", CommandParamType.String, "Another; default — the mix now.", false)],
            "{ differences: [{ trackId, track, what, from, to }] }", false) { Category = "Mix" },
            a => new JsonObject
            {
                ["differences"] = new JsonArray([.. s.CompareMixSnapshots(a.String("a"), a.Has("b") ? a.String("b") : null).Select(d =>
                    (JsonNode)new JsonObject { ["trackId"] = d.TrackId, ["track"] = d.Track, ["what"] = d.What, ["from"] = d.From, ["to"] = d.To })]),
            });
        // Applies a snapshot to each named section as automation.
        r.Register(new CommandInfo(
            "automix.snapshotsToSections", "Mix Snapshots to Sections",
            "A snapshot for each part of the song: each item names a beat inside a section and a snapshot; the section takes the snapshot's faders, pans and sends as automation, with a short ramp in and out (devices stay). One Undo step.",
            [Param("parts", CommandParamType.Json, "[{ at, snapshot }]: a beat in the section and the snapshot's name.", required: true),
             Param("fade", CommandParamType.Number, "Beats of the ramp in and out (default 0.25).", false)],
            "{ sections: [{ start, end, snapshot }] }", true) { Category = "Mix" },
            a =>
            {
                // A missing, non-array or empty parts value throws before any work.
                if (a.Json("parts") is not JsonArray parts || parts.Count == 0)
                    throw new ArgumentException("'parts' is a list of { at, snapshot }.");
                // Each item needs a string snapshot and an at that parses as a number. at is read
                // through its JSON text with the invariant culture, so 32 and 32.5 pass. A quoted
                // "32" reaches TryParse with its quotes and fails, which throws for the whole
                // call.
                var picked = parts.Select(n => n is JsonObject o && o["snapshot"]?.GetValue<string>() is { } name
                    && o["at"] is JsonValue v && double.TryParse(v.ToJsonString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var at)
                    ? (at, name) : throw new ArgumentException("Each part is { at, snapshot }.")).ToList();
                // fade defaults to 0.25. Each section comes back as start, end and the snapshot's
                // name.
                return new JsonObject
                {
                    ["sections"] = new JsonArray([.. s.ApplyMixSnapshotsToSections(picked, a.OptionalNumber("fade") ?? 0.25)
                        .Select(x => (JsonNode)new JsonObject { ["start"] = x.Item1, ["end"] = x.Item2, ["snapshot"] = x.Item3 })]),
                };
            });
        // Sets the speaker to hear the mix on and reports the tracks that speaker loses most.
        r.Register(new CommandInfo(
            "automix.speaker", "Hear on a Speaker",
            "Hear the mix as a speaker plays it — phone, laptop, earbuds, car or club (mono) — by an EQ at the end of the Master for playback only (no Undo step, nothing saved); no speaker — as it is. Answers with the heard tracks that speaker takes 6 dB or more from, beyond the mix as a whole.",
            [Param("speaker", CommandParamType.String, "phone, laptop, earbuds, car or club; omit for none.", false)],
            "{ speaker, losses: [{ trackId, name, db }] }", false) { Category = "Mix" },
            a =>
            {
                // An omitted speaker becomes null, which means none.
                var speaker = a.Has("speaker") ? a.String("speaker") : null;
                // The speaker is set before the answer is built.
                s.SetMixSpeaker(speaker);
                // losses is an empty array when no speaker was asked for, without calling
                // MixSpeakerLosses.
                return new JsonObject
                {
                    ["speaker"] = s.HearingSpeaker,
                    ["losses"] = new JsonArray([.. (speaker is null ? Array.Empty<DawSession.MixSpeakerLoss>() : s.MixSpeakerLosses(speaker)).Select(l => (JsonNode)new JsonObject
                    {
                        // Each loss gives the track's id, its name and the decibels it loses.
                        ["trackId"] = l.TrackId,
                        ["name"] = l.Name,
                        ["db"] = l.Db,
                    })]),
                };
            });
        // Sets or clears the export tail on the project.
        r.Register(new CommandInfo(
            "project.setExportTail", "Set Export Tail",
            "Seconds an export runs past the last clip, for reverb and echo tails (0…60); omit for the export window's own 1 s. Saved with the project; one Undo step.",
            [Param("seconds", CommandParamType.Number, "0…60; omit to clear.", false)],
            "{ seconds }", true) { Category = "Mix" },
            a =>
            {
                // An omitted value passes null, which clears the tail; the 0…60 range is not
                // checked here.
                s.SetExportTail(a.OptionalNumber("seconds"));
                // seconds is read back from s.Project.ExportTail, so it is null after clearing.
                return new JsonObject { ["seconds"] = s.Project.ExportTail is { } t ? t : null };
            });
        // Forgets a snapshot and answers with the names that remain.
        r.Register(new CommandInfo(
            "automix.deleteSnapshot", "Delete Mix Snapshot",
            "Forget a mix snapshot.",
            [Param("name", CommandParamType.String, "The snapshot.", required: true)],
            "{ snapshots }", false) { Category = "Mix" },
            a =>
            {
                // The name is passed as given.
                s.DeleteMixSnapshot(a.String("name"));
                // The list is read after the deletion.
                return new JsonObject { ["snapshots"] = new JsonArray([.. s.MixSnapshots.Select(n => (JsonNode)n)]) };
            });
        // Locks or unlocks a track for Auto Mix.
        r.Register(new CommandInfo(
            "automix.lockTrack", "Lock Track for Auto Mix",
            "Lock a track from Auto Mix (no card about it, no move in its plan, no rack from Apply All), or unlock it. Kept with the project; one Undo step.",
            [TrackIdParam,
             Param("locked", CommandParamType.Boolean, "Locked (true) or not.", required: true)],
            "{ locked }", true) { Category = "Mix" },
            a =>
            {
                // Both values are required and passed straight through.
                s.SetAutoMixLocked(a.Id("trackId"), a.Boolean("locked"));
                // locked is read from the project's track after the change, so FindTrack must find
                // that id.
                return new JsonObject { ["locked"] = s.Project.FindTrack(a.Id("trackId")).MixLocked };
            });
        // Keeps a track's devices as a role chain.
        r.Register(new CommandInfo(
            "automix.saveRoleChain", "Save Auto Mix Role Chain",
            "Keep a track's devices (not its Mix Space, at most 16) as your own chain for a role (default the track's role): Apply All puts it on the tracks of that role in every project.",
            [TrackIdParam,
             Param("role", CommandParamType.String, "A role id; default — the track's.", false)],
            "{ devices, roles }", false) { AllowInScripts = false, Category = "Mix" },
            a =>
            {
                // A missing role becomes null, so the track's own role is used. The count returned
                // is reported as devices.
                var n = s.SaveAutoMixRoleChain(a.Id("trackId"), a.Has("role") ? a.String("role") : null);
                // roles lists every saved chain after this one is added.
                return new JsonObject { ["devices"] = n, ["roles"] = new JsonArray([.. s.AutoMixRoleChains.Select(x => (JsonNode)x)]) };
            });
        // Forgets the chain kept for a role.
        r.Register(new CommandInfo(
            "automix.deleteRoleChain", "Delete Auto Mix Role Chain",
            "Forget your own chain for a role: Apply All goes back to its own rack for it.",
            [Param("role", CommandParamType.String, "A role id.", required: true)],
            "{ roles }", false) { AllowInScripts = false, Category = "Mix" },
            a =>
            {
                // The role id is passed as given, and the remaining roles are listed after the
                // removal.
                s.DeleteAutoMixRoleChain(a.String("role"));
                return new JsonObject { ["roles"] = new JsonArray([.. s.AutoMixRoleChains.Select(x => (JsonNode)x)]) };
            });
        // Takes one suggestion off the list by id.
        r.Register(new CommandInfo(
            "automix.dismiss", "Dismiss Auto Mix Suggestion",
            "Take one suggestion off the list until the list is restored. The project does not change.",
            [Param("id", CommandParamType.String, "The suggestion's id.", required: true)],
            "null", false) { Category = "Mix" },
            a =>
            {
                // Returns null; the list itself is not reported.
                s.DismissAutoMixFinding(a.String("id"));
                return null;
            });
        // Brings every dismissed suggestion back.
        r.Register(new CommandInfo(
            "automix.restoreDismissed", "Restore Auto Mix Suggestions",
            "Bring the dismissed suggestions back.",
            [], "null", false) { Category = "Mix" },
            _ =>
            {
                // A single session call with no arguments.
                s.RestoreAutoMixFindings();
                return null;
            });
        // Builds its options from the same three parameters as automix.apply and calls the same
        // session method, ApplyAutoMixAsync.
        r.RegisterAsync(new CommandInfo(
            "automix.applyAll", "Apply All Auto Mix",
            "Mix the whole arrangement: the plan of faders, pans and Mix Space places, and on each track a rack \"Auto Mix\" (low cut and EQ, compression, sidechain giving way to other tracks) with its send into the room. Earlier Auto Mix devices are replaced. Levels are fitted on renders, one Undo step, then a new render reports before and after.",
            [Param("levels", CommandParamType.Boolean, "Set the faders (default true).", false),
             Param("space", CommandParamType.Boolean, "Set the pans, places and room sends (default true).", false),
             Param("trackIds", CommandParamType.Json, "Only these tracks (default all in the plan).", false)],
            "{ before, after, rolesBefore, rolesAfter, conflictsBefore, conflictsAfter, plan, renders, racks } or { cancelled: true }", Undoable: false) { AllowInScripts = false, Category = "Mix" },
            async a =>
            {
                // trackIds must be a JSON array of numbers that fit a ulong, or parsing throws
                // before the apply.
                var ids = a.Has("trackIds") ? a.Json("trackIds").AsArray().Select(n => n.GetValue<ulong>()).ToList() : null;
                var options = new AutoMixApplyOptions(
                    a.OptionalBoolean("levels") ?? true,
                    a.OptionalBoolean("space") ?? true,
                    ids);
                try
                {
                    // The result is shaped by AutoMixResultJson, as in automix.apply.
                    return AutoMixResultJson(await s.ApplyAutoMixAsync(options));
                }
                catch (OperationCanceledException)
                {
                    return new JsonObject { ["cancelled"] = true };
                }
            });
        // Turns the racks off or on.
        r.Register(new CommandInfo(
            "automix.compare", "Compare Auto Mix",
            "Turn every Auto Mix rack off to hear the tracks without them, at the same level, or on again. Faders and places stay.",
            [Param("off", CommandParamType.Boolean, "Racks off (true) or on.", required: true)],
            "null", true) { Category = "Mix" },
            a =>
            {
                // off is required; the command returns null.
                s.SetAutoMixRacksOff(a.Boolean("off"));
                return null;
            });
        // Removes the devices Auto Mix added.
        r.Register(new CommandInfo(
            "automix.remove", "Remove Auto Mix",
            "Delete every device Auto Mix added: racks and accepted suggestions. Faders and places stay.",
            [], "null", true) { Category = "Mix" },
            _ =>
            {
                // A single session call; the command returns null.
                s.RemoveAutoMix();
                return null;
            });
        // Asks the session to stop the running Auto Mix work.
        r.Register(new CommandInfo(
            "automix.cancel", "Cancel Auto Mix",
            "Stop the running Auto Mix analysis or render; the project stays as it was unless Apply has already changed it.",
            [], "null", false) { Category = "Mix" },
            _ =>
            {
                // Returns null at once. Async commands that were interrupted answer { cancelled:
                // true } from their own handlers when OperationCanceledException reaches them.
                s.CancelAutoMix();
                return null;
            });
    }
}
