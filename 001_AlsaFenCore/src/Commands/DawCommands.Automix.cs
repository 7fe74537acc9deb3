/*
 * Turns Auto-Mix results into JSON nodes for the mix commands. R1 rounds decibel and LUFS values
 * to one decimal and replaces non-finite values with -99, and every stats, conflict, role and move
 * helper uses it. AutoMixAnalysisJson builds one object from an analysis: it joins each stem with
 * its role guess, the plan's moves and stage report, the findings with any applied change, and the
 * session's loudness history. AutoMixAcceptedJson reports one accepted fix with mix stats from
 * before and after it.
 */
namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    /// <summary>Конверт: -99 — тишина/невычислимо (не бесконечность в JSON).</summary>
    private static double R1(double v) => double.IsFinite(v) ? System.Math.Round(v, 1) : -99;

    /// <summary>
    /// All four values go through R1, so a silent mix shows -99 instead of an infinite LUFS or
    /// peak.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject AutoMixStats(AutoMix.AutoMixMixStats m) => new()
    {
        ["lufs"] = R1(m.Lufs), ["truePeak"] = R1(m.TruePeakDb),
        ["headroom"] = R1(m.HeadroomDb), ["lra"] = R1(m.LoudnessRange),
    };

    /// <summary>
    /// Each conflict names a track pair and a band.
    /// </summary>
    private static System.Text.Json.Nodes.JsonArray AutoMixConflictsJson(IEnumerable<AutoMix.AutoMixConflict> conflicts) => new(
        conflicts.Select(c => (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonObject
        {
            // Score and time share are rounded to two places without R1, so only the two levels
            // are mapped to -99.
            ["a"] = c.A, ["b"] = c.B, ["nameA"] = c.NameA, ["nameB"] = c.NameB,
            ["band"] = c.BandName, ["range"] = c.BandRange,
            ["score"] = System.Math.Round(c.Score, 2), ["together"] = System.Math.Round(c.TimeShare, 2),
            ["levelA"] = R1(c.LevelA), ["levelB"] = R1(c.LevelB),
        }).ToArray());

    /// <summary>
    /// Each role is written as its AutoMixRoles id, with the measured and target levels.
    /// </summary>
    private static System.Text.Json.Nodes.JsonArray AutoMixRoleLevelsJson(IEnumerable<AutoMix.AutoMixRoleLevel> levels) => new(
        levels.Select(l => (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonObject
        {
            ["role"] = AutoMix.AutoMixRoles.Id(l.Role), ["level"] = R1(l.Level), ["target"] = R1(l.Target),
        }).ToArray());

    /// <summary>
    /// Each planned move becomes one object, in the order of plan.Moves.
    /// </summary>
    private static System.Text.Json.Nodes.JsonArray AutoMixMovesJson(AutoMix.AutoMixPlan plan) => new(
        plan.Moves.Select(m => (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonObject
        {
            // The fader is null when the plan leaves it unchanged. When Place is null, all four
            // placement fields are null through the null-conditional access. The three reasons are
            // joined with single spaces into one "why" string.
            ["trackId"] = m.TrackId, ["name"] = m.Name,
            ["role"] = AutoMix.AutoMixRoles.Id(m.Role), ["plane"] = AutoMix.AutoMixPlanes.Id(m.Plane),
            ["room"] = System.Math.Round(m.Room, 2),
            ["levelNow"] = R1(m.LevelNow), ["levelTarget"] = R1(m.LevelTarget),
            ["faderNow"] = R1(m.FaderNow), ["fader"] = m.Fader is { } f ? R1(f) : null,
            ["azimuth"] = m.Place?.Azimuth, ["distance"] = m.Place?.Distance,
            ["height"] = m.Place?.Height, ["width"] = m.Place?.Width,
            ["why"] = $"{m.LevelBecause} {m.PlaceBecause} {m.PlaneBecause}",
        }).ToArray());

    /// <summary>Фотографии АнализаМикса для MCP: без ненужных байт рендера.</summary>
    private static System.Text.Json.Nodes.JsonObject AutoMixAnalysisJson(AutoMix.AutoMixAnalysis a, DawSession s) => new()
    {
        ["template"] = a.TemplateId, ["stale"] = a.Stale,
        ["mix"] = AutoMixStats(a.Listening.Mix), ["mixEstimated"] = a.Listening.MixEstimated,
        ["range"] = a.Listening.Range is { } r ? new System.Text.Json.Nodes.JsonObject { ["from"] = r.Item1, ["to"] = r.Item2 } : null,
        ["mixTarget"] = a.Plan.MixLufs,
        ["headroomTarget"] = a.Plan.HeadroomDb,
        ["tracks"] = new System.Text.Json.Nodes.JsonArray(a.Listening.Stems.Select(j =>
        {
            // The guess, and the role below, are looked up by the stem's track id, so each stem is
            // expected to have an entry in both Guesses and Roles.
            var guess = a.Listening.Guesses[j.TrackId];
            return (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonObject
            {
                // "role" is the role in use and "detected" is the guessed one; they differ when
                // the id is in RolesByUser.
                ["trackId"] = j.TrackId, ["name"] = j.Name,
                ["role"] = AutoMix.AutoMixRoles.Id(a.Roles[j.TrackId]),
                ["byUser"] = a.RolesByUser.Contains(j.TrackId),
                ["detected"] = AutoMix.AutoMixRoles.Id(guess.Role),
                ["confidence"] = System.Math.Round(guess.Confidence, 2),
                ["reasons"] = new System.Text.Json.Nodes.JsonArray(guess.Reasons.Select(r => (System.Text.Json.Nodes.JsonNode)r).ToArray()),
                ["level"] = R1(j.LevelLufs),
                ["peak"] = R1(j.Features.PeakDb),
                ["crest"] = R1(j.Features.CrestDb),
            };
        }).ToArray()),
        ["skipped"] = new System.Text.Json.Nodes.JsonArray(a.Listening.Skipped.Select(l => (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonObject
        { ["trackId"] = l.TrackId, ["name"] = l.Name, ["reason"] = l.Reason }).ToArray()),
        ["plan"] = AutoMixMovesJson(a.Plan),
        ["stage"] = new System.Text.Json.Nodes.JsonArray(AutoMix.AutoMixStage.Report(a.Plan).Select(p => (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonObject
        {
            // The stage rows come from AutoMixStage.Report over the same plan as "plan", with each
            // level and the room value passed through R1.
            ["plane"] = AutoMix.AutoMixPlanes.Id(p.Plane), ["tracks"] = p.Tracks,
            ["levelNow"] = R1(p.LevelNow), ["levelTarget"] = R1(p.LevelTarget), ["room"] = R1(p.RoomDb),
        }).ToArray()),
        ["roles"] = AutoMixRoleLevelsJson(a.RoleLevels),
        ["conflicts"] = AutoMixConflictsJson(a.Conflicts),
        ["conflictsAfterPlan"] = AutoMixConflictsJson(a.ConflictsAfterPlan),
        ["findings"] = new System.Text.Json.Nodes.JsonArray(a.Findings.Select(f =>
        {
            // TryGetValue leaves the change unset when a finding has no recorded change, and
            // "change" is then written as null.
            var hasChange = a.Changes.TryGetValue(f.Id, out var change);
            return (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonObject
            {
                // The finding kind is lowercased, and severity is rounded to two places, so 0.876
                // becomes 0.88.
                ["id"] = f.Id, ["kind"] = f.Kind.ToString().ToLowerInvariant(), ["severity"] = System.Math.Round(f.Severity, 2),
                ["title"] = f.Title, ["why"] = f.Why,
                ["tracks"] = new System.Text.Json.Nodes.JsonArray(f.Tracks.Select(t => (System.Text.Json.Nodes.JsonNode)t).ToArray()),
                ["fixes"] = new System.Text.Json.Nodes.JsonArray(f.Fixes.Select(x => (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonObject
                { ["id"] = x.Id, ["label"] = x.Label, ["why"] = x.Why }).ToArray()),
                ["change"] = hasChange ? AutoMix.AutoMixReport.ChangeLabel(change) : null,
            };
        }).ToArray()),
        ["resolved"] = new System.Text.Json.Nodes.JsonArray(a.Resolved.Select(t => (System.Text.Json.Nodes.JsonNode)t).ToArray()),
        ["score"] = a.Score, ["scoreBefore"] = a.ScoreBefore, ["summary"] = a.Summary,
        ["history"] = new System.Text.Json.Nodes.JsonArray(s.AutoMixHistory.Select(h => (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonObject
        {
            // History values go through R1, so a non-finite LUFS, peak or range becomes -99.
            // Only a non-finite correlation becomes null.
            ["lufs"] = R1(h.Lufs), ["truePeak"] = R1(h.TruePeakDb),
            ["lra"] = R1(h.LoudnessRange),
            ["correlation"] = double.IsFinite(h.Correlation) ? System.Math.Round(h.Correlation, 2) : null,
            ["tracks"] = h.Tracks,
        }).ToArray()),
        ["dismissed"] = a.DismissedCount,
        ["racks"] = AutoMixChainsJson(a.Chains),
    };

    /// <summary>
    /// Before and after go through the same AutoMixStats as the analysis, so the two snapshots can
    /// be compared field by field.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject AutoMixAcceptedJson(AutoMix.AutoMixAccepted a) => new()
    {
        ["id"] = a.FindingId, ["title"] = a.Title, ["fix"] = a.FixLabel, ["outcome"] = a.Outcome,
        ["before"] = AutoMixStats(a.Before), ["after"] = AutoMixStats(a.After),
    };
}
