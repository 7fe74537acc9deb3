using System.Text.Json.Nodes;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Commands;

/// <summary>Command wrapper for rendering stems.</summary>
public static partial class DawCommands
{
    /// <summary>Renders stems into a folder and lists the written files.</summary>
    public static async Task<JsonNode> RenderStemsAsync(DawSession s, CommandArgs a)
    {
        // Stems is forced on after parsing, so a job that turns stems off still renders them;
        // master defaults to off only when the job does not set it.
        var job = ParseRenderJob(a.Json("job"), new RenderJob("Stems") { Master = false, Stems = true }) with { Stems = true };
        // Only one job is submitted, so results[0] holds its files.
        var results = await s.RunRenderJobsAsync(a.String("folder"), [job]);
        return new JsonObject
        {
            ["files"] = new JsonArray(results[0].Files.Select(f => (JsonNode)f).ToArray())
        };
    }
}
