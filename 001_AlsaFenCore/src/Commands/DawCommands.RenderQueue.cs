/*
 * Exposes the project's render queue as commands that list jobs by position, add, update, remove
 * and reorder them, and run a chosen set. Jobs are addressed by their index in
 * Project.RenderQueue, which renderQueue.get writes into each listed job. renderQueue.run resolves
 * the jobs it will run against a single snapshot of the queue, awaits the session's render, and
 * reports each job's files and its loudness figures when a report exists.
 */
using System.Collections.Immutable;
using System.Text.Json.Nodes;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    /// <summary>The project's render queue: list, add, update, remove, move and run jobs.</summary>
    static Dictionary<string, Func<DawSession, CommandArgs, Task<JsonNode?>>> RenderQueueDescriptors() => new()
    {
        ["renderQueue.get"] = (s, a) =>
        {
            // Adds each job's queue position as "index", the value that update, remove, move and
            // run take to address a job.
            var jobs = new JsonArray();
            for (int i = 0; i < s.Project.RenderQueue.Count; i++)
            {
                JsonObject json = RenderJobJson(s.Project.RenderQueue[i]);
                json["index"] = i;
                jobs.Add(json);
            }
            return Task.FromResult<JsonNode?>(new JsonObject { ["jobs"] = jobs });
        },
        ["renderQueue.add"] = (s, a) =>
        {
            // Passes null as the second argument, where update passes the job it is replacing.
            RenderJob job = ParseRenderJob(a.Json("job"), null);
            return Task.FromResult<JsonNode?>(new JsonObject { ["index"] = s.AddRenderJob(job) });
        },
        ["renderQueue.update"] = (s, a) =>
        {
            int index = a.Integer("index");
            // Update checks the index here, before reading the current job, so an out-of-range
            // index fails with "No render job" rather than an indexer exception.
            if (index < 0 || index >= s.Project.RenderQueue.Count) throw new ArgumentException($"No render job {index}.");
            s.UpdateRenderJob(index, ParseRenderJob(a.Json("job"), s.Project.RenderQueue[index]));
            return Task.FromResult<JsonNode?>(null);
        },
        ["renderQueue.remove"] = (s, a) =>
        {
            s.RemoveRenderJob(a.Integer("index"));
            return Task.FromResult<JsonNode?>(null);
        },
        ["renderQueue.move"] = (s, a) =>
        {
            s.MoveRenderJob(a.Integer("index"), a.Integer("to"));
            return Task.FromResult<JsonNode?>(null);
        },
        // `folder`, and optional `jobs`: indices into the queue, run in that order (else every
        // enabled job).
        ["renderQueue.run"] = async (s, a) =>
        {
            // Takes the queue once as an ImmutableList, so every index below is resolved against
            // the same list.
            ImmutableList<RenderJob> queue = s.Project.RenderQueue;
            // Listed indices must be integer JSON values inside the queue, or the run fails before
            // rendering; they keep their given order, may repeat and may name disabled jobs,
            // whereas without "jobs" only enabled jobs run, in queue order.
            IReadOnlyList<RenderJob> run = a.Has("jobs")
                ? (a.Json("jobs") as JsonArray ?? throw new ArgumentException("jobs must be an array of indices.")).Select(n =>
                    (n as JsonValue)?.TryGetValue(out int i) != true || i < 0 || i >= queue.Count
                        ? throw new ArgumentException("Unknown render job index.") : queue[i]).ToList()
                : queue.Where(j => j.Enabled).ToList();
            IReadOnlyList<RenderJobResult> results = await s.RunRenderJobsAsync(a.String("folder"), run);
            return new JsonObject
            {
                ["results"] = new JsonArray(results.Select(x =>
                {
                    var json = new JsonObject { ["job"] = x.Job, ["files"] = new JsonArray(x.Files.Select(f => (JsonNode?)f).ToArray()) };
                    // loudness is null when a result has no report; otherwise the integrated
                    // loudness, true peak and gain are each passed through Round.
                    json["loudness"] = x.Report is null ? null : new JsonObject { ["integrated"] = Round(x.Report.IntegratedLufs), ["truePeak"] = Round(x.Report.TruePeakDb), ["gain"] = Round(x.Report.GainDb) };
                    return json;
                }).ToArray()),
            };
        },
    };
}
